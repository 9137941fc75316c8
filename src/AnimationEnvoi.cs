using System.Windows.Forms.Integration;

namespace SelroVel;

/// <summary>
/// Animation « Envoi » — WPF embarqué par ElementHost.
///
/// Le cylindre est vitré : son contenu (eau, impacts, remplissage) s’y lit en
/// direct. Du poste, en bas, partent des fichiers (feuilles claires, lignes
/// teintées) qui montent en trajectoire courbe vers le cylindre ; en route
/// chacun se change en goutte. À l’impact l’eau ondule et quelques gouttelettes
/// sautent. Les tirs ne dépendent pas du pourcentage ; le pourcentage ne sert
/// qu’à remplir. La teinte suit la phase : bleu pendant l’envoi, vert une fois
/// terminé, rouge en cas d’erreur. Rendu : un cadre `CompositionTarget.Rendering`,
/// un même temps pour états, remplissage et ondulations, formes figées.
/// </summary>
public sealed class AnimationEnvoi : ElementHost
{
    private readonly VueAnimation vue = new();

    public AnimationEnvoi()
    {
        Child = vue;
    }

    public double Progression
    {
        get => vue.Cible;
        set => vue.Cible = Math.Clamp(value, 0, 1);
    }

    public PhaseAnimation Phase
    {
        get => vue.Phase;
        // The setter goes through ChangerPhase so that entering Termine also forces the fill to
        // 100 % and starts the seal clock.
        set => vue.ChangerPhase(value);
    }

    public void Reinitialiser() => vue.Reinitialiser();

    protected override void OnBackColorChanged(EventArgs e)
    {
        base.OnBackColorChanged(e);
        // Alpha is dropped, so the background is always opaque.
        vue.Fond = System.Windows.Media.Color.FromRgb(BackColor.R, BackColor.G, BackColor.B);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Frames are only requested while the host is visible; hiding it detaches from
        // CompositionTarget.Rendering.
        vue.Actif = Visible;
    }
}

internal sealed class VueAnimation : System.Windows.FrameworkElement
{
    // ------------------------------------------------------------------ palette
    private static readonly System.Windows.Media.Color Bleu = System.Windows.Media.Color.FromRgb(31, 107, 255);
    private static readonly System.Windows.Media.Color Cyan = System.Windows.Media.Color.FromRgb(25, 194, 255);
    private static readonly System.Windows.Media.Color Violet = System.Windows.Media.Color.FromRgb(140, 92, 255);
    private static readonly System.Windows.Media.Color Vert = System.Windows.Media.Color.FromRgb(18, 190, 120);
    private static readonly System.Windows.Media.Color Rouge = System.Windows.Media.Color.FromRgb(212, 68, 46);
    private static readonly System.Windows.Media.Color Orange = System.Windows.Media.Color.FromRgb(255, 140, 90);
    /// <summary>
    /// This is read once, when the type is first used.
    /// </summary>
    private static readonly bool MesurerFps = Environment.GetEnvironmentVariable("DRALETIA_FPS") == "1";

    public PhaseAnimation Phase { get; private set; } = PhaseAnimation.Preparation;
    public double Cible;
    public System.Windows.Media.Color Fond = System.Windows.Media.Color.FromRgb(8, 14, 32);

    public bool Actif
    {
        get => actif;
        set
        {
            // The guard keeps the handler from being attached twice, which would advance the
            // animation twice per frame, and keeps detaching balanced.
            if (actif == value) return;
            actif = value;
            if (value)
                System.Windows.Media.CompositionTarget.Rendering += Image;
            else
                System.Windows.Media.CompositionTarget.Rendering -= Image;
        }
    }

    private double t, affiche, prochainTir, lueur;
    private double dernierT = -1, tempsFin = -1;
    // Mesure du rythme réel (variable d’environnement DRALETIA_FPS=1).
    private int images;
    private double debutMesure, pire, fps, pireAffiche;
    private readonly Random hasard = new();
    private bool tirGauche, actif;

    // Chaque fichier suit une courbe de Bézier cubique du poste (bas) au cylindre
    // (haut) : elle sort d’abord vers l’extérieur puis revient au centre, comme un
    // arc en face avant. C est son point d’arrivée.
    private sealed class Goutte
    {
        /// <summary>
        /// A is the start and B and D are the control points.
        /// </summary>
        public System.Windows.Point A, B, D, C;
        /// <summary>
        /// Debut is the launch time and Duree the flight time in seconds (1–1.7).
        /// </summary>
        public double Debut, Duree, Taille, Rotation, Ampl, Freq, Phase;
        public bool Gauche;
    }

    // Onde d’impact : crête initiale qui amortit, s’élargit et revient au plat.
    private sealed class Impact
    {
        public double X, T0, Force;
    }

    private sealed class Gouttelette
    {
        public double X, Y, Vx, Vy, Vie, Taille;
    }

    private readonly List<Goutte> gouttes = [];
    private readonly List<Impact> impacts = [];
    private readonly List<Gouttelette> gouttelettes = [];

    public VueAnimation()
    {
        // Tracé fin : ne pas aligner les bords sur la grille de pixels.
        SnapsToDevicePixels = false;
    }

    public void Reinitialiser()
    {
        Cible = affiche = 0;
        // t, dernierT and prochainTir are not reset, so the clock keeps running across resets.
        tempsFin = -1;
        Phase = PhaseAnimation.Preparation;
        gouttes.Clear();
        impacts.Clear();
        gouttelettes.Clear();
    }

    public void ChangerPhase(PhaseAnimation p)
    {
        if (Phase == p) return;
        Phase = p;
        if (p == PhaseAnimation.Termine)
        {
            Cible = 1;
            // tempsFin marks the start of the seal animation. Setting Termine again returns early
            // above, so the seal does not restart.
            tempsFin = t;
        }
    }

    // ------------------------------------------------------------------ cadre

    private void Image(object? _, EventArgs e)
    {
        var temps = ((System.Windows.Media.RenderingEventArgs)e).RenderingTime.TotalSeconds;
        // Rendering can fire more than once with the same RenderingTime; skipping repeats makes
        // the state advance only once per frame.
        if (temps == dernierT) return;
        // The first frame assumes about 60 Hz (0.016 s). Later steps are capped at 0.05 s, so a
        // stall or a pause while hidden (dernierT is kept) moves everything by at most one short
        // step instead of jumping.
        var dt = dernierT < 0 ? 0.016 : Math.Min(0.05, temps - dernierT);
        dernierT = temps;
        t += dt;
        if (MesurerFps)
        {
            images++;
            pire = Math.Max(pire, dt);
            if (temps - debutMesure >= 1)
            {
                fps = images / (temps - debutMesure);
                pireAffiche = pire * 1000;
                images = 0;
                pire = 0;
                debutMesure = temps;
            }
        }
        Avancer(dt);
        InvalidateVisual();
    }

    private (double, double, double) Geo()
    {
        // The radius is a quarter of the smaller side. The centre sits at 42 % of the height to
        // leave room for the terminal below.
        var r = Math.Min(ActualWidth, ActualHeight) * 0.25;
        return (ActualWidth / 2, ActualHeight * 0.42, r);
    }

    /// <summary>
    /// The bottom of the terminal's stand sits 44 px above the bottom edge.
    /// </summary>
    private System.Windows.Point Poste() => new(ActualWidth / 2, ActualHeight - 44);

    // Surface de l’eau. En préparation le niveau oscille doucement (légèrement
    // au-dessus du bas, comme démarrée) ; sinon il suit la progression.
    private double NiveauY(double cy, double r) =>
        cy + r - (Phase == PhaseAnimation.Preparation
            ? 0.07 + 0.03 * Math.Sin(t * 1.7)
            : affiche) * r * 2;

    // Met à jour positions et particules en fonction du temps écoulé.
    private void Avancer(double dt)
    {
        // The displayed fill eases toward Cible. Each frame covers dt*4 of the remaining gap, for
        // example 6.4 % at dt = 0.016. With dt capped at 0.05, the factor never exceeds 0.2, so it
        // cannot overshoot.
        affiche += (Cible - affiche) * Math.Min(1, dt * 4);
        var (cx, cy, r) = Geo();
        var niveau = NiveauY(cy, r);
        lueur = Math.Max(0, lueur - dt * 1.5);

        // Only Envoi and Preparation launch files. In Termine or Erreur the files already in
        // flight still land.
        if ((Phase == PhaseAnimation.Envoi || Phase == PhaseAnimation.Preparation) && t >= prochainTir)
        {
            // Un fichier part du poste, tantôt par la gauche, tantôt par la droite.
            prochainTir = t + (Phase == PhaseAnimation.Envoi ? 0.16 + hasard.NextDouble() * 0.08 : 0.55);
            // There is a 65 % chance of switching sides, so runs of launches from the same side
            // still happen.
            if (hasard.NextDouble() < 0.65) tirGauche = !tirGauche;
            var poste = Poste();
            var depart = new System.Windows.Point(poste.X + (hasard.NextDouble() * 2 - 1) * 8, poste.Y - 20);
            // Y grows downward, so Max keeps the landing point no higher than 0.6 r above the
            // centre, even when the water is above that. The target is fixed at launch, and the
            // water may move during the flight.
            var arr = new System.Windows.Point(cx + (hasard.NextDouble() * 2 - 1) * r * 0.45, Math.Max(cy - r * 0.6, niveau));
            var dir = tirGauche ? -1 : 1;
            // Deux points de contrôle jetés vers l’extérieur, à des hauteurs et
            // écarts aléatoires : l’arc varie à chaque envoi sans jamais toucher
            // le cylindre (d’où les limites de hauteur).
            var ctrl1 = new System.Windows.Point(cx + dir * r * (1.8 + hasard.NextDouble() * 0.9), poste.Y - 10 - hasard.NextDouble() * 60);
            // This control point lies 0.6–1.5 r above the top of the cylinder and 1.15–2 r to the
            // side, so the arc comes down into it from above.
            var ctrl2 = new System.Windows.Point(cx + dir * r * (1.15 + hasard.NextDouble() * 0.85), cy - r * (1.6 + hasard.NextDouble() * 0.9));
            gouttes.Add(new Goutte
            {
                A = depart, B = ctrl1, D = ctrl2, C = arr, Debut = t,
                Duree = 1.0 + hasard.NextDouble() * 0.7,
                Taille = 5 + hasard.NextDouble() * 3.5,
                Gauche = tirGauche,
                Rotation = (hasard.NextDouble() * 2 - 1) * 25,
                Ampl = r * (0.05 + hasard.NextDouble() * 0.18),
                Freq = 1 + hasard.NextDouble() * 2,
                Phase = hasard.NextDouble() * Math.PI * 2,
            });
            lueur = 1;
        }

        // The loop runs backward so RemoveAt does not skip the next item.
        for (var i = gouttes.Count - 1; i >= 0; i--)
        {
            var g = gouttes[i];
            var k = (t - g.Debut) / g.Duree;
            if (k >= 1)
            {
                // Taille is 5–8.5, which gives a Force of about 1.02–1.31.
                impacts.Add(new Impact { X = g.C.X, T0 = t, Force = 0.6 + g.Taille / 12 });
                // Quelques gouttelettes : elles montent puis retombent, tirées
                // par la gravité, et s’évanouissent après un court moment.
                for (var p = 0; p < 4; p++)
                    gouttelettes.Add(new Gouttelette
                    {
                        X = g.C.X, Y = niveau,
                        Vx = (hasard.NextDouble() * 2 - 1) * 55,
                        Vy = -(70 + hasard.NextDouble() * 70),
                        Vie = 1,
                        Taille = 1.6 + hasard.NextDouble() * 1.6,
                    });
                gouttes.RemoveAt(i);
            }
        }

        // After 1.6 s the decay exp(-3.2·age) is about 0.006, so dropping the impact causes no
        // visible jump.
        impacts.RemoveAll(m => t - m.T0 > 1.6);

        for (var i = gouttelettes.Count - 1; i >= 0; i--)
        {
            var p = gouttelettes[i];
            p.X += p.Vx * dt;
            p.Y += p.Vy * dt;
            // Gravity is 380 px/s². With an initial Vy of -70 to -140, a droplet peaks after
            // 0.18–0.37 s. Vie lasts at most 0.625 s.
            p.Vy += 380 * dt;
            p.Vie -= dt * 1.6;
            // A droplet is removed when it fades out or when it falls back more than 2 px below
            // the surface.
            if (p.Vie <= 0 || (p.Vy > 0 && p.Y > NiveauY(cy, r) + 2))
                gouttelettes.RemoveAt(i);
        }
    }

    // Hauteur de surface apparente : une onde au repos plus les crêtes de tous
    // les impacts, chacune amortissant avec le temps.
    private double Surface(double x, double niveau, double phase, double amplitude)
    {
        // Houle de surface : deux harmoniques désaccordées pour qu’elle ne se
        // répète pas comme une sinusoïde unique.
        var y = niveau
            + amplitude * Math.Sin(phase + x * 0.045)
            + amplitude * 0.4 * Math.Sin(phase * 1.7 + x * 0.09);
        foreach (var imp in impacts)
        {
            var age = t - imp.T0;
            var dx = (x - imp.X) / 22;
            // The crest spreads as a Gaussian about 22 px wide, with 7·Force px of initial height.
            // It oscillates with a period of about 0.48 s and decays at exp(-3.2·age).
            y += -imp.Force * 7 * Math.Exp(-dx * dx) * Math.Sin(age * 13) * Math.Exp(-age * 3.2);
        }
        return y;
    }

    // ------------------------------------------------------------------ dessin

    private static System.Windows.Media.Color A(System.Windows.Media.Color c, double a) =>
        System.Windows.Media.Color.FromArgb((byte)Math.Clamp(a * 255, 0, 255), c.R, c.G, c.B);

    /// <summary>
    /// k = 0 gives a and k = 1 gives b, for example 0.5 gives the midpoint of each channel.
    /// </summary>
    private static System.Windows.Media.Color Mel(System.Windows.Media.Color a, System.Windows.Media.Color b, double k) =>
        System.Windows.Media.Color.FromArgb((byte)(a.A + (b.A - a.A) * k),
            (byte)(a.R + (b.R - a.R) * k), (byte)(a.G + (b.G - a.G) * k), (byte)(a.B + (b.B - a.B) * k));

    // Pinceaux et stylos figés (Freeze).
    private static System.Windows.Media.SolidColorBrush B(System.Windows.Media.Color c)
    {
        var b = new System.Windows.Media.SolidColorBrush(c);
        // Frozen brushes and pens skip change tracking, which matters because new ones are built
        // every frame.
        b.Freeze();
        return b;
    }

    private static System.Windows.Media.Pen P(System.Windows.Media.Brush b, double e)
    {
        var stylo = new System.Windows.Media.Pen(b, e)
        {
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round,
            LineJoin = System.Windows.Media.PenLineJoin.Round,
        };
        stylo.Freeze();
        return stylo;
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        var L = ActualWidth;
        var H = ActualHeight;
        // Nothing is drawn below 10 px on either side.
        if (L < 10 || H < 10) return;

        dc.DrawRectangle(B(Fond), null, new System.Windows.Rect(0, 0, L, H));

        var (cx, cy, r) = Geo();
        var termine = Phase == PhaseAnimation.Termine;
        var erreur = Phase == PhaseAnimation.Erreur;
        var m = erreur ? Rouge : termine ? Vert : Bleu;
        var m2 = erreur ? Orange : termine ? Cyan : Violet;

        var centre = new System.Windows.Point(cx, cy);

        // Halo.
        var halo = r * 1.8 * (1 + 0.05 * Math.Sin(t * 2.2));
        var gHalo = new System.Windows.Media.RadialGradientBrush(A(Mel(m, Cyan, 0.5), 0.28), A(Fond, 0));
        dc.DrawEllipse(gHalo, null, centre, halo, halo);

        // Le cylindre est vitré : tout son contenu (eau, impacts, remplissage)
        // s’y lit.
        dc.DrawEllipse(B(System.Windows.Media.Color.FromRgb(18, 28, 56)), null, centre, r, r);
        var niveau = NiveauY(cy, r);
        // Everything up to the matching Pop is clipped to the disc.
        dc.PushClip(new System.Windows.Media.EllipseGeometry(centre, r, r));

        // Deux vagues paisibles au repos ; les impacts les rident.
        DessinerVague(dc, cx, r, niveau, t * 2.4, 6, A(m2, 0.6), A(Cyan, 0.6));
        DessinerVague(dc, cx, r, niveau + 4, t * 3.3 + 1.7, 8, A(m, 1), A(Mel(m, Cyan, 0.6), 1));

        // Bulles qui montent (sous la ligne d’eau, donc sur le fond).
        for (var i = 0; i < 9; i++)
        {
            // Each bubble cycles at its own rate (0.25 + 0.05 i per second) with an offset. e goes
            // from 0 at the bottom to 1 at the water line.
            var e = (t * (0.25 + i * 0.05) + i * 0.37) % 1;
            var bx = cx + Math.Sin(i * 2.1 + t) * r * 0.55;
            var by = cy + r - e * (cy + r - niveau);
            // Bubbles within 8 px of the surface are hidden, so they vanish under the waves.
            if (by <= niveau + 8) continue;
            dc.DrawEllipse(B(A(System.Windows.Media.Colors.White, 0.22)), null, new System.Windows.Point(bx, by), 2.4, 2.4);
        }

        // Cercles d’impact sur l’eau teintée.
        foreach (var imp in impacts)
        {
            var age = t - imp.T0;
            // Rings show only for the first 0.6 s. The radius grows from 4 to 40 px while the
            // opacity fades from 0.6 to 0. They are flattened to 0.28 in height for perspective.
            if (age > 0.6) continue;
            var r0 = 4 + age * 60;
            var op = (1 - age / 0.6) * 0.6;
            // The ring sits on the front wave; the phase and amplitude match its DessinerVague
            // call.
            dc.DrawEllipse(null, P(B(A(System.Windows.Media.Colors.White, op)), 1.4), new System.Windows.Point(imp.X, Surface(imp.X, niveau + 4, t * 3.3 + 1.7, 8)), r0, r0 * 0.28);
        }

        // Gouttelettes.
        foreach (var p in gouttelettes)
            dc.DrawEllipse(B(A(Mel(Cyan, System.Windows.Media.Colors.White, 0.4), p.Vie * 0.9)), null, new System.Windows.Point(p.X, p.Y), p.Taille, p.Taille);

        // Arc réfléchissant dans le verre.
        dc.DrawGeometry(null, P(B(A(System.Windows.Media.Colors.White, 0.28)), Math.Max(2, r * 0.035)), Arc(cx, cy, r * 0.78, 200, 55));

        dc.Pop();

        // Anneau.
        var rr = r + 14;
        dc.DrawEllipse(null, P(B(System.Windows.Media.Color.FromArgb(46, 120, 150, 220)), 6), centre, rr, rr);
        // In preparation a fixed 70° arc spins at 240°/s. Otherwise the sweep follows the fill,
        // with at least 0.4° so the arc is never empty.
        var balayage = Phase == PhaseAnimation.Preparation ? 70.0 : Math.Max(0.4, affiche * 360);
        // -90° starts the arc at the top. Angles run clockwise because y points down.
        var debut = Phase == PhaseAnimation.Preparation ? t * 240 % 360 : -90.0;
        // An arc whose end equals its start draws nothing, so a full circle stops at 359.9°.
        if (balayage >= 359.9) balayage = 359.9;
        var arc = Arc(cx, cy, rr, debut, balayage);
        // These are glow passes, drawn widest first: widths 24, 18 and 12 with alpha 0.04, 0.07
        // and 0.10.
        for (var i = 3; i >= 1; i--)
            dc.DrawGeometry(null, P(B(A(Mel(m, m2, 0.5), 0.13 - i * 0.03)), 6 + i * 6), arc);
        // The gradient turns at 60°/s.
        var gAnneau = new System.Windows.Media.LinearGradientBrush(m, m2, t * 60 % 360);
        dc.DrawGeometry(null, P(gAnneau, 6), arc);
        // Point lumineux en bout de progression.
        var fin = (debut + balayage) * Math.PI / 180;
        var bout = new System.Windows.Point(cx + rr * Math.Cos(fin), cy + rr * Math.Sin(fin));
        dc.DrawEllipse(B(A(Cyan, 0.35)), null, bout, 11, 11);
        dc.DrawEllipse(B(System.Windows.Media.Colors.White), null, bout, 5, 5);

        // Fichiers en trajet : chacun suit son arc, bascule dans l’axe, change
        // d’échelle, puis se change en goutte avant d’atteindre l’eau.
        foreach (var g in gouttes)
        {
            var k = Math.Clamp((t - g.Debut) / g.Duree, 0, 1);
            var pos = Bezier(g.A, g.B, g.D, g.C, k);
            var tg = Tangente(g.A, g.B, g.D, g.C, k);
            // The minimum length prevents a division by zero if the tangent vanishes.
            var norme = Math.Max(1e-6, tg.Length);
            // The sin(kπ) factor cancels the wobble at both ends, so each file leaves the terminal
            // and lands exactly on its points.
            var oscillation = g.Ampl * Math.Sin(k * Math.PI * g.Freq + g.Phase) * Math.Sin(k * Math.PI);
            // The offset is applied along the unit normal (-tg.Y, tg.X).
            pos = new System.Windows.Point(pos.X - tg.Y / norme * oscillation, pos.Y + tg.X / norme * oscillation);

            // Entrée : le fichier grandit au départ.
            var entree = Math.Clamp(k / 0.14, 0, 1);

            // Phase de transit (jusqu’à 62 %) : le fichier reste visible pendant
            // le trajet ; de 62 à 92 % il cède la place à une goutte, sans saut.
            var p = Math.Clamp((k - 0.62) / 0.3, 0, 1);
            // This is a smoothstep. From k = 0.62 to 0.92 the file fades by 1 - w while the drop
            // scales up by w, so both are drawn in the overlap.
            var w = p * p * (3 - 2 * p);

            // Phase transit / pré-impact : visible, rotation + échelle légère.
            if (w < 1)
            {
                // The file shrinks to 40 % of its size as the drop takes over.
                var sT = (g.Taille + 3.5) * (1 - w * 0.6) * (0.45 + 0.55 * entree);
                dc.PushTransform(new System.Windows.Media.TranslateTransform(pos.X, pos.Y));
                // The file turns up to 40° over the trip, in a direction that depends on its side.
                dc.PushTransform(new System.Windows.Media.RotateTransform(g.Rotation + (g.Gauche ? -1 : 1) * k * 40));
                dc.PushOpacity(1 - w);
                DessinerFichier(dc, sT, m);
                // There is one Pop for each of the three pushes above.
                dc.Pop(); dc.Pop(); dc.Pop();
            }

            // Phase goutte : orientée dans le sens du vol, elle grandit.
            if (w > 0)
            {
                // The drop's round end points along +y, so rotating by heading - 90° puts the
                // round end in front and the tip behind.
                var cap = Math.Atan2(tg.Y, tg.X) * 180 / Math.PI - 90;
                dc.PushTransform(new System.Windows.Media.TranslateTransform(pos.X, pos.Y));
                dc.PushTransform(new System.Windows.Media.RotateTransform(cap));
                dc.PushTransform(new System.Windows.Media.ScaleTransform(w, w));
                dc.DrawGeometry(new System.Windows.Media.LinearGradientBrush(A(Mel(Cyan, System.Windows.Media.Colors.White, 0.35), 1), A(m, 1), 90), null, FormeGoutte(g.Taille));
                dc.DrawEllipse(B(A(System.Windows.Media.Colors.White, 0.75)), null, new System.Windows.Point(-g.Taille * 0.32, g.Taille * 0.05), g.Taille * 0.2, g.Taille * 0.3);
                dc.Pop(); dc.Pop(); dc.Pop();
            }
        }

        DessinerPoste(dc, Poste(), lueur, m);

        // Rythme réel, uniquement pour mesurer (DRALETIA_FPS=1).
        if (MesurerFps)
        {
            // The readout uses a fixed culture so it looks the same on every machine.
            var chiffres = new System.Windows.Media.FormattedText(
                $"{fps:0} img/s  ·  pire intervalle {pireAffiche:0} ms",
                System.Globalization.CultureInfo.GetCultureInfo("fr-FR"),
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface("Consolas"), 13,
                B(System.Windows.Media.Color.FromRgb(120, 230, 180)), 1.0);
            dc.DrawText(chiffres, new System.Windows.Point(10, 8));
        }

        // État principal.
        if (termine)
        {
            // Sceau de validation : des ondes, des étincelles et une coche qui se
            // dessine en deux temps (descente puis remontée).
            var âge = t - tempsFin;

            // Ondes concentriques qui s’élargissent et s’effacent.
            for (var i = 0; i < 3; i++)
            {
                // Each ring takes 1.25 s. The three rings are staggered by a third of a cycle,
                // growing from rr to rr + 0.5 r as they fade.
                var e = (âge * 0.8 + i / 3.0) % 1;
                var rr2 = rr + e * r * 0.5;
                dc.DrawEllipse(null, P(B(A(Vert, 0.6 * (1 - e))), 2.5), centre, rr2, rr2);
            }

            // Étincelles qui tournent sur l’anneau en palpitant.
            for (var i = 0; i < 12; i++)
            {
                // Twelve sparks sit 30° apart and turn at 0.9 rad/s.
                var angle = i * Math.PI / 6 + âge * 0.9;
                var dist = 3 + 2.5 * Math.Abs(Math.Sin(âge * 3 + i));
                var tete = new System.Windows.Point(cx + rr * Math.Cos(angle), cy + rr * Math.Sin(angle));
                var losange = new System.Windows.Media.StreamGeometry();
                using (var ctx = losange.Open())
                {
                    ctx.BeginFigure(new System.Windows.Point(tete.X, tete.Y - dist * 1.8), true, true);
                    ctx.PolyLineTo([new System.Windows.Point(tete.X + dist * 0.5, tete.Y), new System.Windows.Point(tete.X, tete.Y + dist * 1.8), new System.Windows.Point(tete.X - dist * 0.5, tete.Y)], isStroked: true, isSmoothJoin: true);
                }
                losange.Freeze();
                dc.DrawGeometry(B(A(i % 2 == 0 ? System.Windows.Media.Colors.White : Cyan, 0.85)), null, losange);
            }

            // Coche : segment descendant puis segment montant.
            var progr = Math.Clamp(âge / 0.55, 0, 1);
            // This is a cubic ease-out over 0.55 s. The first 40 % of the eased progress draws the
            // down stroke, and the rest draws the up stroke.
            var progr2 = 1 - Math.Pow(1 - progr, 3);
            var p1 = new System.Windows.Point(cx - r * 0.38, cy + r * 0.02);
            var p2 = new System.Windows.Point(cx - r * 0.1, cy + r * 0.3);
            var p3 = new System.Windows.Point(cx + r * 0.42, cy - r * 0.28);
            var stylo = P(B(System.Windows.Media.Colors.White), r * 0.13);
            if (progr2 < 0.4)
                dc.DrawLine(stylo, p1, Lerp(p1, p2, progr2 / 0.4));
            else
            {
                dc.DrawLine(stylo, p1, p2);
                dc.DrawLine(stylo, p2, Lerp(p2, p3, (progr2 - 0.4) / 0.6));
            }
        }
        else
        {
            // A dark translucent copy is drawn 2 px right and 3 px down as a shadow. The same text
            // is then recoloured white and drawn on top.
            var pc = new System.Windows.Media.FormattedText(
                Phase == PhaseAnimation.Preparation ? "…" : erreur ? "!" : $"{Math.Floor(affiche * 100):0}%",
                System.Globalization.CultureInfo.GetCultureInfo("fr-FR"),
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal),
                r * 0.34,
                B(System.Windows.Media.Color.FromArgb(80, 0, 0, 30)), 1.0);
            dc.DrawText(pc, new System.Windows.Point(cx - pc.Width / 2 + 2, cy - pc.Height / 2 + 3));
            pc.SetForegroundBrush(B(System.Windows.Media.Colors.White));
            dc.DrawText(pc, new System.Windows.Point(cx - pc.Width / 2, cy - pc.Height / 2));
        }
    }

    // Le terminal : un écran teinté sur pied, qui s’éclaire à chaque envoi. Il
    // reste exactement au même endroit tout le long de l’envoi (pas de saut).
    private void DessinerPoste(System.Windows.Media.DrawingContext dc, System.Windows.Point bas, double lueur, System.Windows.Media.Color teinte)
    {
        var corps = new System.Windows.Rect(bas.X - 26, bas.Y - 36, 52, 34);
        dc.DrawRoundedRectangle(B(System.Windows.Media.Color.FromRgb(30, 44, 84)), P(B(System.Windows.Media.Color.FromRgb(70, 96, 160)), 1.4), corps, 5, 5);
        var ecran = new System.Windows.Rect(corps.X + 4, corps.Y + 4, corps.Width - 8, corps.Height - 8);
        var idle = new System.Windows.Media.LinearGradientBrush(
            Mel(teinte, System.Windows.Media.Colors.White, 0.15 + 0.12 * lueur), Mel(Cyan, teinte, 0.3), 90);
        dc.DrawRoundedRectangle(idle, null, ecran, 2.5, 2.5);
        dc.DrawRectangle(B(System.Windows.Media.Color.FromRgb(70, 96, 160)), null, new System.Windows.Rect(bas.X - 3, bas.Y - 2, 6, 7));
        dc.DrawRoundedRectangle(B(System.Windows.Media.Color.FromRgb(70, 96, 160)), null, new System.Windows.Rect(bas.X - 15, bas.Y + 4, 30, 4), 2, 2);
    }

    // Une image de fichier, dessinée sur son axe : feuille à coin corné et trois
    // lignes de la teinte choisie. `s` est l’échelle, l’origine étant le centre
    // de l’image.
    private void DessinerFichier(System.Windows.Media.DrawingContext dc, double s, System.Windows.Media.Color teinte)
    {
        // The sheet is 1.5 s wide and 2 s tall, centred on the origin, with its dog-ear at the top
        // right.
        var L = s * 1.5;
        var H = s * 2.0;
        var corne = s * 0.55;

        var feuille = new System.Windows.Media.StreamGeometry();
        using (var ctx = feuille.Open())
        {
            ctx.BeginFigure(new System.Windows.Point(-L / 2, -H / 2), true, true);
            ctx.PolyLineTo([
                new System.Windows.Point(L / 2 - corne, -H / 2),
                new System.Windows.Point(L / 2, -H / 2 + corne),
                new System.Windows.Point(L / 2, H / 2),
                new System.Windows.Point(-L / 2, H / 2),
            ], isStroked: true, isSmoothJoin: true);
        }
        feuille.Freeze();
        dc.DrawGeometry(B(System.Windows.Media.Color.FromRgb(234, 242, 255)), P(B(A(Cyan, 0.6)), 1), feuille);

        var coin = new System.Windows.Media.StreamGeometry();
        using (var ctx = coin.Open())
        {
            ctx.BeginFigure(new System.Windows.Point(L / 2 - corne, -H / 2), true, true);
            ctx.PolyLineTo([new System.Windows.Point(L / 2 - corne, -H / 2 + corne), new System.Windows.Point(L / 2, -H / 2 + corne)], isStroked: true, isSmoothJoin: true);
        }
        coin.Freeze();
        dc.DrawGeometry(B(System.Windows.Media.Color.FromRgb(170, 200, 245)), null, coin);

        // Trois lignes teintées, la dernière plus courte.
        var marque = B(A(teinte, 0.85));
        for (var i = 0; i < 3; i++)
        {
            dc.DrawRoundedRectangle(marque, null,
                new System.Windows.Rect(-L * 0.32, -H * 0.12 + i * H * 0.20, L * (i == 2 ? 0.40 : 0.64), Math.Max(1.2, H * 0.07)), 1, 1);
        }
    }

    // Vague : de la surface jusqu’en bas (restée dans le cylindre grâce au clip
    // appliqué avant l’appel), remplie d’un dégradé.
    private void DessinerVague(System.Windows.Media.DrawingContext dc, double cx, double r, double niveau, double phase, double amplitude, System.Windows.Media.Color haut, System.Windows.Media.Color bas)
    {
        var geo = new System.Windows.Media.StreamGeometry();
        var xGauche = cx - r - 4;
        var xDroite = cx + r + 4;
        // The fill runs 4 px past each side and 2 r + 10 below the surface, so it always covers
        // the bottom of the disc. The clip trims the excess.
        var basY = niveau + r * 2 + 10;
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new System.Windows.Point(xGauche, basY), true, true);
            var pts = new List<System.Windows.Point>();
            // The surface is sampled every 3 px.
            for (var x = xGauche; x <= xDroite; x += 3)
                pts.Add(new System.Windows.Point(x, Surface(x, niveau, phase, amplitude)));
            pts.Add(new System.Windows.Point(xDroite, basY));
            ctx.PolyLineTo(pts, isStroked: true, isSmoothJoin: true);
        }
        geo.Freeze();
        var g = new System.Windows.Media.LinearGradientBrush(haut, bas, 90);
        dc.DrawGeometry(g, null, geo);
    }

    // Goutte d’eau étirée dans le sens du vol (pointe en haut, bord avant rond).
    private static System.Windows.Media.Geometry FormeGoutte(double s)
    {
        var geo = new System.Windows.Media.StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The tip is at -2.1 s, the sides come down through the Béziers, and a large arc of
            // radius s closes the round bottom.
            ctx.BeginFigure(new System.Windows.Point(0, -s * 2.1), isFilled: true, isClosed: true);
            ctx.BezierTo(new System.Windows.Point(s * 0.35, -s * 1.2), new System.Windows.Point(s, -s * 0.4), new System.Windows.Point(s, s * 0.25), isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(new System.Windows.Point(-s, s * 0.25), new System.Windows.Size(s, s), 0, isLargeArc: true, System.Windows.Media.SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
            ctx.BezierTo(new System.Windows.Point(-s, -s * 0.4), new System.Windows.Point(-s * 0.35, -s * 1.2), new System.Windows.Point(0, -s * 2.1), isStroked: true, isSmoothJoin: true);
        }
        geo.Freeze();
        return geo;
    }

    // ------------------------------------------------------------------ géométrie

    private static System.Windows.Media.Geometry Arc(double cx, double cy, double rr, double debutDeg, double balayageDeg)
    {
        // Angles are in degrees, measured clockwise from +x. isLargeArc is set when the sweep
        // exceeds 180°.
        var d1 = debutDeg * Math.PI / 180;
        var d2 = (debutDeg + balayageDeg) * Math.PI / 180;
        var geo = new System.Windows.Media.StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new System.Windows.Point(cx + rr * Math.Cos(d1), cy + rr * Math.Sin(d1)), false, false);
            ctx.ArcTo(new System.Windows.Point(cx + rr * Math.Cos(d2), cy + rr * Math.Sin(d2)),
                new System.Windows.Size(rr, rr), 0, balayageDeg > 180, System.Windows.Media.SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        geo.Freeze();
        return geo;
    }

    // Point d’une courbe de Bézier cubique (trajet d’un fichier).
    private static System.Windows.Point Bezier(System.Windows.Point a, System.Windows.Point b, System.Windows.Point d, System.Windows.Point c, double k)
    {
        var u = 1 - k;
        var p = u * u * u;
        var m = 3 * u * u * k;
        var n = 3 * u * k * k;
        var q = k * k * k;
        return new System.Windows.Point(p * a.X + m * b.X + n * d.X + q * c.X,
                                        p * a.Y + m * b.Y + n * d.Y + q * c.Y);
    }

    private static System.Windows.Vector Tangente(System.Windows.Point a, System.Windows.Point b, System.Windows.Point d, System.Windows.Point c, double k)
    {
        var u = 1 - k;
        // This is the derivative of the cubic Bézier at k, used for heading and for the normal
        // offset.
        return 3 * u * u * (b - a) + 6 * u * k * (d - b) + 3 * k * k * (c - d);
    }

    private static System.Windows.Point Lerp(System.Windows.Point a, System.Windows.Point b, double k) =>
        new(a.X + (b.X - a.X) * k, a.Y + (b.Y - a.Y) * k);
}
