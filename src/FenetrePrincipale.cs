/*
 * Builds the main window of a file-sending app. The user either works through a saved account
 * session or pastes a received drop link, then picks a folder or files, adds an optional message
 * and starts an upload through one shared Envoyeur. Choosing sources counts their files on a
 * background task and posts the result back to the UI thread, and a 600 ms timer waits for typing
 * to pause before checking a pasted link. During an upload a dark overlay panel covers the form,
 * and progress reports are stored in a volatile field that a 250 ms timer reads to redraw the
 * animation and text. The annulation token source doubles as the in-progress flag: button states,
 * drag-and-drop, clipboard reading, the back button and closing all branch on whether it is null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelroVel;

public sealed class FenetrePrincipale : Form
{
    /// <summary>
    /// Dark background for the upload overlay; AmbianceSombre also gives it to the form and footer
    /// while the overlay shows.
    /// </summary>
    private static readonly Color FondSombre = Color.FromArgb(8, 14, 32);
    /// <summary>
    /// One sender serves link checks, the size query and the upload, and its Http client is passed
    /// to session checks and sign-out.
    /// </summary>
    private readonly Envoyeur envoyeur = new();
    /// <summary>
    /// Set only when VerifierLienAsync gets a server answer for the current token, and cleared on
    /// every edit of the link field. In drop mode Send stays disabled until a check for the current
    /// text succeeds.
    /// </summary>
    private LienDepot? lienValide;

    /// <summary>
    /// May be null; the header paint then starts the tagline at x = 18 instead of after the logo.
    /// </summary>
    private readonly Image? logo = Charte.Image("logo-sombre.png");
    // Contrôles
    private readonly TextBox champLien = new();
    private readonly Label infoLien = new();
    private readonly Label infoSelection = new();
    private readonly TextBox champMessage = new();
    private readonly CarteLien champResultat = new();
    private Label pied = new();
    private readonly Label etape = new(), detail = new(), titreResultat = new();
    private readonly Panel zoneDepot = new(), panneauResultat = new(), vueEnvoi = new();
    private readonly Button btDossier = new(), btFichiers = new(), btEnvoyer = new(), btCopier = new();
    private readonly Button btOuvrir = new(), btCourriel = new(), btTeams = new(), btWhatsApp = new(), btQr = new(), btRetour = new();
    private readonly AnimationEnvoi anim = new();
    /// <summary>
    /// Debounce timer: each edit of the link field restarts it, so the check runs once, 600 ms
    /// after typing stops.
    /// </summary>
    private readonly System.Windows.Forms.Timer minuterieLien = new() { Interval = 600 };
    /// <summary>
    /// Polls dernierEtat during an upload, so controls are redrawn at most four times a second
    /// however often progress is reported.
    /// </summary>
    private readonly System.Windows.Forms.Timer minuterieEtat = new() { Interval = 250 };
    /// <summary>
    /// Size ceiling for account uploads, put into the LienDepot built in EnvoyerOuAnnulerAsync;
    /// replaced by the server's value after a successful session check.
    /// </summary>
    private long tailleMaxCompte = 32_000_000_000L;

    // Connexion
    private readonly Button btConnexion = new();
    private readonly Label infoCompte = new(), aideCompte = new(), libelleExpiration = new();
    private readonly LinkLabel lienDeconnexion = new(), lienMode = new();
    private readonly ComboBox choixExpiration = new();
    /// <summary>
    /// Null means signed out; AppliquerMode and MajBoutons read it to choose visible controls and
    /// whether sending is allowed.
    /// </summary>
    private Session? session;

    // État
    private bool modeDepot;
    /// <summary>
    /// Replaced as a whole list by each selection and after a successful upload, never edited in
    /// place.
    /// </summary>
    private List<string> sources = new();
    private long tailleSelection;
    private int nbSelection;
    /// <summary>
    /// Non-null only from the start of an upload until its finally block.
    /// </summary>
    private CancellationTokenSource? annulation;
    /// <summary>
    /// Written by the Progress callback and read by the timer tick; volatile so the tick sees the
    /// latest reference.
    /// </summary>
    private volatile EtatEnvoi? dernierEtat;
    private DateTime debutEnvoi;
    /// <summary>
    /// Last successful result, read by the share message and the e-mail body; null before the first
    /// success.
    /// </summary>
    private ResultatEnvoi? dernierResultat;
    /// <summary>
    /// Kept so a second click brings back the open spaces window instead of opening another.
    /// </summary>
    private FenetreEspaces? espaces;

    /// <summary>
    /// A non-empty lienInitial switches to drop mode and fills the link field, whose TextChanged
    /// handler starts the debounced check.
    /// </summary>
    public FenetrePrincipale(string? lienInitial)
    {
        Text = "SelroVel";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(700, 760);
        MinimumSize = new Size(716, 799);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Charte.Fond;
        Font = Charte.Police(10F);
        AllowDrop = true;
        // If extraction fails the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // ---------- En-tête ----------
        var entete = new Panel { Bounds = new Rectangle(0, 0, 700, 108) };
        entete.Paint += (_, e) =>
        {
            Graphics g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(Charte.Nuit);
            int texteX = 18;
            if (logo is not null)
            {
                int h = 88;
                // Logo scaled to 88 px height keeping its proportions: a 400×200 image gives l =
                // 400 * 88 / 200 = 176, so the tagline starts at 12 + 176 + 14 = 202.
                int l = logo.Width * h / logo.Height;
                g.DrawImage(logo, 12, 8, l, h);
                texteX = 12 + l + 14;
            }
            using var blanc = new SolidBrush(Color.FromArgb(200, 214, 245));
            g.DrawString("Envoyez un dossier, même très volumineux, et obtenez un lien à partager.", Charte.Police(10F),
                blanc, new RectangleF(texteX, 30, 690 - texteX - 100, 50));
            // A 3 px strip along the bottom edge of the header, filled with a horizontal
            // blue-to-cyan gradient.
            var barre = new Rectangle(0, entete.Height - 3, entete.Width, 3);
            using var pinceau = new LinearGradientBrush(barre, Charte.Bleu, Charte.Cyan, 0F);
            g.FillRectangle(pinceau, barre);
        };
        var lienHistorique = new LinkLabel
        {
            Text = "Historique", AutoSize = true, Location = new Point(608, 12),
            LinkColor = Color.FromArgb(160, 200, 255), ActiveLinkColor = Color.White, BackColor = Charte.Nuit,
            Font = Charte.Police(9.5F, FontStyle.Bold)
        };
        // Modal history window, disposed as soon as it closes.
        lienHistorique.LinkClicked += (_, _) => { using var f = new FenetreHistorique(); f.ShowDialog(this); };
        entete.Controls.Add(lienHistorique);
        var lienEspaces = new LinkLabel
        {
            Text = "Mes espaces", AutoSize = true, Location = new Point(510, 12),
            LinkColor = Color.FromArgb(160, 200, 255), ActiveLinkColor = Color.White, BackColor = Charte.Nuit,
            Font = Charte.Police(9.5F, FontStyle.Bold)
        };
        lienEspaces.LinkClicked += (_, _) => OuvrirEspaces();
        entete.Controls.Add(lienEspaces);
        Controls.Add(entete);

        // ---------- 1 · Compte Microsoft 365 ----------
        Titre("1", "Votre compte SelroVel", 126);
        aideCompte.SetBounds(46, 152, 620, 20);
        aideCompte.Font = Charte.Police(9F);
        aideCompte.ForeColor = Charte.Gris;
        Controls.Add(aideCompte);
        Bouton(btConnexion, "Se connecter avec Microsoft 365", true);
        btConnexion.SetBounds(46, 174, 290, 36);
        btConnexion.Click += async (_, _) => await ConnecterAsync();
        Controls.Add(btConnexion);
        infoCompte.SetBounds(46, 178, 460, 26);
        infoCompte.Font = Charte.Police(10.5F, FontStyle.Bold);
        infoCompte.ForeColor = Charte.Vert;
        Controls.Add(infoCompte);
        lienDeconnexion.Text = "Se déconnecter";
        lienDeconnexion.AutoSize = true;
        lienDeconnexion.Location = new Point(560, 183);
        lienDeconnexion.LinkColor = Charte.Bleu;
        // The server sign-out is awaited before the session is dropped locally; AppliquerMode then
        // shows the sign-in button again.
        lienDeconnexion.LinkClicked += async (_, _) =>
        {
            await FenetreConnexion.DeconnecterAsync(envoyeur.Http, session);
            session = null;
            AppliquerMode();
        };
        Controls.Add(lienDeconnexion);
        libelleExpiration.Text = "Le lien expirera dans";
        libelleExpiration.SetBounds(46, 216, 140, 22);
        libelleExpiration.ForeColor = Charte.Gris;
        libelleExpiration.Font = Charte.Police(9.5F);
        Controls.Add(libelleExpiration);
        choixExpiration.DropDownStyle = ComboBoxStyle.DropDownList;
        choixExpiration.Items.AddRange(new object[] { "7 jours", "30 jours", "90 jours" });
        // Index 1 is 30 days, which is also the default arm of the switch in
        // EnvoyerOuAnnulerAsync.
        choixExpiration.SelectedIndex = 1;
        choixExpiration.SetBounds(188, 213, 110, 26);
        Controls.Add(choixExpiration);

        lienMode.AutoSize = true;
        lienMode.Location = new Point(480, 217);
        lienMode.LinkColor = Charte.Bleu;
        // Toggles between account and drop modes; AppliquerMode also moves this link to a position
        // that suits each mode.
        lienMode.LinkClicked += (_, _) => { modeDepot = !modeDepot; AppliquerMode(); };
        Controls.Add(lienMode);
        // Above aideCompte, whose row it shares in drop mode.
        lienMode.BringToFront();
        // Placed over the same area as the sign-in button and account label; AppliquerMode shows
        // only one of these sets.
        champLien.SetBounds(46, 176, 616, 30);
        champLien.Font = Charte.Police(10.5F);
        champLien.PlaceholderText = "https://transfert.draletia-ia.example/upload/…";
        // Any edit drops the last verified link and restarts the debounce, so a verification of
        // older text can never enable Send.
        champLien.TextChanged += (_, _) => { lienValide = null; minuterieLien.Stop(); minuterieLien.Start(); MajBoutons(); };
        Controls.Add(champLien);
        infoLien.SetBounds(46, 208, 616, 20);
        infoLien.Font = Charte.Police(9F);
        infoLien.ForeColor = Charte.GrisClair;
        Controls.Add(infoLien);
        // The timer is stopped first so one pause leads to one check, not a check every 600 ms.
        minuterieLien.Tick += async (_, _) => { minuterieLien.Stop(); await VerifierLienAsync(); };

        // ---------- 2 · Ce que vous envoyez ----------
        Titre("2", "Ce que vous envoyez", 238);
        zoneDepot.SetBounds(46, 266, 616, 96);
        zoneDepot.BackColor = Color.White;
        zoneDepot.Paint += (_, e) =>
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var trait = new Pen(Charte.Bleu, 1.5F) { DashStyle = DashStyle.Dash };
            using GraphicsPath c = Barre.Arrondi(new Rectangle(1, 1, zoneDepot.Width - 3, zoneDepot.Height - 3), 12);
            g.DrawPath(trait, c);
            TextRenderer.DrawText(g, "Glissez un dossier ou des fichiers ici", Charte.Police(10.5F, FontStyle.Bold),
                new Rectangle(0, 14, zoneDepot.Width, 24), Charte.Encre, TextFormatFlags.HorizontalCenter);
        };
        Bouton(btDossier, "Choisir un dossier…", false);
        btDossier.SetBounds(150, 46, 150, 34);
        Bouton(btFichiers, "Choisir des fichiers…", false);
        btFichiers.SetBounds(316, 46, 150, 34);
        zoneDepot.Controls.Add(btDossier);
        zoneDepot.Controls.Add(btFichiers);
        Controls.Add(zoneDepot);
        infoSelection.SetBounds(46, 366, 616, 20);
        infoSelection.Font = Charte.Police(9.5F);
        infoSelection.ForeColor = Charte.GrisClair;
        infoSelection.Text = "Rien de choisi pour l'instant.";
        Controls.Add(infoSelection);
        btDossier.Click += (_, _) =>
        {
            using var d = new FolderBrowserDialog { Description = "Choisissez le dossier à envoyer (avec tout ce qu'il contient)", UseDescriptionForTitle = true };
            // A folder is kept as a single entry; Choisir counts its contents recursively.
            if (d.ShowDialog(this) == DialogResult.OK) Choisir(new List<string> { d.SelectedPath });
        };
        btFichiers.Click += (_, _) =>
        {
            using var d = new OpenFileDialog { Multiselect = true, Title = "Choisissez les fichiers à envoyer" };
            if (d.ShowDialog(this) == DialogResult.OK) Choisir(d.FileNames.ToList());
        };
        DragEnter += (_, e) =>
        {
            // A drop is accepted only while no upload runs; without the Copy effect, DragDrop is
            // not raised.
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true && annulation is null) e.Effect = DragDropEffects.Copy;
        };
        DragDrop += (_, e) =>
        {
            // A dropped list goes through Choisir, like a dialog selection.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] liste && liste.Length > 0) Choisir(liste.ToList());
        };

        // ---------- 3 · Message + envoi ----------
        Titre("3", "Un mot pour le destinataire (facultatif)", 396);
        champMessage.SetBounds(46, 424, 616, 28);
        champMessage.MaxLength = 400;
        champMessage.PlaceholderText = "Ex. : les plans du chantier, comme convenu.";
        Controls.Add(champMessage);
        Bouton(btEnvoyer, "Envoyer", true);
        btEnvoyer.SetBounds(46, 466, 616, 46);
        btEnvoyer.Font = Charte.Police(12F, FontStyle.Bold);
        // The same button starts an upload or, while one runs, cancels it.
        btEnvoyer.Click += async (_, _) => await EnvoyerOuAnnulerAsync();
        Controls.Add(btEnvoyer);

        // ---------- Vue d'envoi et de résultat ----------
        vueEnvoi.SetBounds(0, 108, 700, 620);
        vueEnvoi.BackColor = FondSombre;
        vueEnvoi.Visible = false;
        anim.SetBounds(0, 0, 700, 400);
        anim.BackColor = FondSombre;
        etape.SetBounds(30, 396, 640, 30);
        etape.Font = Charte.Police(14F, FontStyle.Bold);
        etape.ForeColor = Color.White;
        etape.TextAlign = ContentAlignment.MiddleCenter;
        etape.BackColor = FondSombre;
        detail.SetBounds(30, 426, 640, 40);
        detail.Font = Charte.Police(10F);
        detail.ForeColor = Color.FromArgb(170, 186, 225);
        detail.TextAlign = ContentAlignment.TopCenter;
        detail.BackColor = FondSombre;
        panneauResultat.SetBounds(50, 458, 600, 112);
        panneauResultat.BackColor = FondSombre;
        panneauResultat.Visible = false;
        titreResultat.SetBounds(0, 0, 600, 22);
        titreResultat.Font = Charte.Police(10F, FontStyle.Bold);
        titreResultat.ForeColor = Color.FromArgb(120, 230, 180);
        titreResultat.TextAlign = ContentAlignment.MiddleCenter;
        titreResultat.Text = "Voici le lien à transmettre à votre destinataire :";
        champResultat.SetBounds(0, 26, 600, 38);
        champResultat.Font = Charte.Police(12F, FontStyle.Bold);
        champResultat.BackColor = FondSombre;
        // Clicking the link card copies it, like the Copier button.
        champResultat.Click += (_, _) => { Clipboard.SetText(champResultat.Text); btCopier.Text = "Copié ✓"; };

        (Button b, string t)[] lesBoutons =
        {
            (btCopier, "Copier"), (btCourriel, "E-mail"), (btTeams, "Teams"), (btWhatsApp, "WhatsApp"), (btQr, "QR code"), (btOuvrir, "Ouvrir")
        };
        // Six buttons on a 101 px pitch: button i sits at x = i * 101, so the last one spans
        // 505–599 inside the 600 px panel. Only the first one, Copier, gets the primary style.
        for (int i = 0; i < lesBoutons.Length; i++)
        {
            Button b = lesBoutons[i].b;
            BoutonSombre(b, lesBoutons[i].t, i == 0);
            b.SetBounds(i * 101, 74, 94, 36);
        }
        btCopier.Click += (_, _) => { Clipboard.SetText(champResultat.Text); btCopier.Text = "Copié ✓"; };
        btOuvrir.Click += (_, _) => Ouvrir(champResultat.Text);
        btCourriel.Click += (_, _) => EnvoyerParCourriel();
        // The link and the share message are escaped separately as query values of the Teams share
        // address.
        btTeams.Click += (_, _) => Ouvrir("https://teams.microsoft.com/share?href="
            + Uri.EscapeDataString(champResultat.Text) + "&msgText=" + Uri.EscapeDataString(MessagePartage()) + "&preview=true");
        // The share message and the link are joined by a space and escaped as one text value.
        btWhatsApp.Click += (_, _) => Ouvrir("https://wa.me/?text=" + Uri.EscapeDataString(MessagePartage() + " " + champResultat.Text));
        btQr.Click += (_, _) => { using var f = new FenetreQr(champResultat.Text); f.ShowDialog(this); };
        panneauResultat.Controls.AddRange(new Control[] { titreResultat, champResultat, btCopier, btCourriel, btTeams, btWhatsApp, btQr, btOuvrir });
        BoutonSombre(btRetour, "Annuler", false);
        btRetour.SetBounds(260, 576, 180, 36);
        // While an upload runs this cancels it; otherwise it closes the overlay, resets the
        // animation and restores the light background.
        btRetour.Click += async (_, _) =>
        {
            if (annulation is not null) await EnvoyerOuAnnulerAsync();
            else { vueEnvoi.Visible = false; anim.Reinitialiser(); AmbianceSombre(false); }
        };
        vueEnvoi.Controls.AddRange(new Control[] { anim, etape, detail, panneauResultat, btRetour });
        Controls.Add(vueEnvoi);

        // ---------- Pied de page ----------
        pied = new Label
        {
            Bounds = new Rectangle(24, 734, 652, 18),
            Font = Charte.Police(8F),
            ForeColor = Charte.GrisClair,
            Text = $"SelroVel {Application.ProductVersion.Split('+')[0]}  ·  transfert.draletia-ia.example  ·  aucun mot de passe n'est demandé ni enregistré"
        };
        Controls.Add(pied);

        minuterieEtat.Tick += (_, _) => AfficherEtat();
        // Each time the window gains focus, LirePressePapiers looks for a drop link in the
        // clipboard.
        Activated += (_, _) => LirePressePapiers();
        FormClosing += Fermeture;
        // Set before AppliquerMode below, so the first layout already matches drop mode.
        if (!string.IsNullOrEmpty(lienInitial))
        {
            modeDepot = true;
            champLien.Text = lienInitial;
        }
        // The saved session is loaded without a network call; it is checked only once the window
        // is shown, so opening does not wait on the network.
        session = Session.Charger();
        AppliquerMode();
        Shown += async (_, _) => await ReprendreSessionAsync();
    }

    // ------------------------------------------------------------------ décor
    private void Titre(string n, string texte, int y)
    {
        // Section number in blue at x = 22, with the heading at x = 46, in line with the controls
        // below.
        Controls.Add(new Label { Text = n, Bounds = new Rectangle(22, y, 20, 24), Font = Charte.Police(11F, FontStyle.Bold), ForeColor = Charte.Bleu });
        Controls.Add(new Label { Text = texte, Bounds = new Rectangle(46, y, 600, 24), Font = Charte.Police(11F, FontStyle.Bold), ForeColor = Charte.Encre });
    }

    private void Aide(string texte, int y)
    {
        Controls.Add(new Label { Text = texte, Bounds = new Rectangle(46, y, 620, 20), Font = Charte.Police(9F), ForeColor = Charte.Gris });
    }

    internal static void Bouton(Button b, string texte, bool principal)
    {
        // Shared by other windows of the assembly since it is internal and static. Primary buttons
        // are filled blue, borderless and bold; others are white with a Charte.Bord outline.
        b.Text = texte;
        b.FlatStyle = FlatStyle.Flat;
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
        if (principal)
        {
            b.BackColor = Charte.Bleu;
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderSize = 0;
            b.Font = Charte.Police(10F, FontStyle.Bold);
        }
        else
        {
            b.BackColor = Color.White;
            b.ForeColor = Charte.Encre;
            b.FlatAppearance.BorderColor = Charte.Bord;
        }
    }

    // ------------------------------------------------------------------ état
    private void AppliquerMode()
    {
        // Visibility matrix: drop mode shows only the link field and its hint; account mode shows
        // the sign-in button when signed out, or the account label, sign-out link and expiry
        // choice when signed in.
        bool connecte = session is not null;
        champLien.Visible = infoLien.Visible = modeDepot;
        btConnexion.Visible = !modeDepot && !connecte;
        infoCompte.Visible = lienDeconnexion.Visible = !modeDepot && connecte;
        libelleExpiration.Visible = choixExpiration.Visible = !modeDepot && connecte;
        // The name is shown, or the e-mail if the name is empty, and the e-mail is added only when
        // both exist: Nom "Anne" and an e-mail give "✓ Connecté : Anne  ·  e-mail", while an empty
        // name gives just the e-mail.
        if (connecte)
            infoCompte.Text = "✓ Connecté : " + (session!.Nom.Length > 0 ? session.Nom : session.Email)
                + (session.Email.Length > 0 && session.Nom.Length > 0 ? "  ·  " + session.Email : "");
        aideCompte.Text = modeDepot
            ? "Collez le lien de dépôt que l'on vous a transmis : il est repéré automatiquement."
            : connecte
                ? "Vos envois arrivent dans « Mes partages » sur transfert.draletia-ia.example."
                : "Une seule fois : l'application garde ensuite votre session, chiffrée sur ce poste.";
        lienMode.Text = modeDepot ? "Utiliser mon compte" : "J'ai reçu un lien de dépôt";
        // In drop mode the link moves up to the hint row at the top right, which is why it is
        // brought in front of aideCompte.
        lienMode.Location = modeDepot ? new Point(540, 152) : new Point(connecte ? 480 : 360, connecte ? 217 : 184);
        // Readiness depends on mode and session, so the buttons are refreshed after each mode
        // change.
        MajBoutons();
    }

    private async Task ConnecterAsync()
    {
        using var fenetre = new FenetreConnexion();
        // Cancelling the dialog, or closing it without a result, leaves the current state
        // untouched.
        if (fenetre.ShowDialog(this) != DialogResult.OK || fenetre.Resultat is not { } s) return;
        btConnexion.Enabled = false;
        btConnexion.Text = "Connexion…";
        try
        {
            // A session is kept only after the server accepts it, and the account size limit is
            // fetched right away.
            if (await s.VerifierAsync(envoyeur.Http, CancellationToken.None))
            {
                session = s;
                tailleMaxCompte = await envoyeur.TailleMaxAsync(CancellationToken.None);
            }
            else MessageBox.Show(this, "La connexion n'a pas abouti. Réessayez.", "SelroVel",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex) { MessageBox.Show(this, "SelroVel ne répond pas : " + ex.Message, "SelroVel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { btConnexion.Enabled = true; btConnexion.Text = "Se connecter avec Microsoft 365"; AppliquerMode(); }
    }

    private async Task ReprendreSessionAsync()
    {
        // Runs once, when the window is first shown. A rejected session is wiped from disk and
        // memory; an exception, such as no network, keeps it.
        if (session is null) return;
        try
        {
            if (await session.VerifierAsync(envoyeur.Http, CancellationToken.None))
                tailleMaxCompte = await envoyeur.TailleMaxAsync(CancellationToken.None);
            else { Session.Effacer(); session = null; }
        }
        catch { /* hors-ligne : on reste connecté */ }
        AppliquerMode();
    }

    private void LirePressePapiers()
    {
        // Nothing happens during an upload, when the link field already holds text, or when signed
        // in in account mode, so gaining focus never overwrites the user's input.
        if (annulation is not null || champLien.TextLength > 0 || (session is not null && !modeDepot)) return;
        try
        {
            string texte = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : "";
            // Only text that starts with the drop-link prefix and is shorter than 200 characters
            // is taken.
            if (texte.StartsWith("https://transfert.draletia-ia.example/upload/", StringComparison.OrdinalIgnoreCase) && texte.Length < 200)
            {
                // The mode is switched before the field is filled; filling it raises TextChanged,
                // which starts the debounced check.
                modeDepot = true;
                AppliquerMode();
                champLien.Text = texte;
                infoLien.Text = "Lien collé depuis le presse-papiers, vérification…";
            }
        }
        catch { /* presse-papiers indisponible */ }
    }

    private async Task VerifierLienAsync()
    {
        // The token is read before the await so the answer can be matched against the field's text
        // afterwards.
        string? jeton = Envoyeur.JetonDe(champLien.Text);
        if (champLien.TextLength == 0) { infoLien.Text = ""; return; }
        if (jeton is null)
        {
            infoLien.ForeColor = Charte.Rouge;
            infoLien.Text = "Ce n'est pas un lien de dépôt SelroVel (il ressemble à https://transfert.draletia-ia.example/upload/…).";
            return;
        }
        infoLien.ForeColor = Charte.GrisClair;
        infoLien.Text = "Vérification du lien…";
        try
        {
            // The check is limited to 20 seconds; a timeout ends up in the catch below as a red
            // message.
            using var délai = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            LienDepot? verifie = await envoyeur.VerifierAsync(jeton, délai.Token);
            if (Envoyeur.JetonDe(champLien.Text) != jeton) return; // l'utilisateur a changé entre-temps
            // Null from the server means the link is unusable; only a non-null answer sets
            // lienValide.
            if (verifie is null)
            {
                infoLien.ForeColor = Charte.Rouge;
                infoLien.Text = "Ce lien de dépôt n'est plus valable (expiré, déjà utilisé ou supprimé). Créez-en un nouveau.";
            }
            else
            {
                lienValide = verifie;
                infoLien.ForeColor = Charte.Vert;
                infoLien.Text = $"✓ Lien valable : jusqu'à {Format.Taille(verifie.TailleMax)}, le partage expirera le {verifie.Expire:dddd d MMMM yyyy à HH:mm}.";
            }
        }
        catch (Exception ex)
        {
            infoLien.ForeColor = Charte.Rouge;
            infoLien.Text = "SelroVel ne répond pas : vérifiez la connexion Internet. (" + ex.Message + ")";
        }
        // The early returns above skip this; the TextChanged handler has already refreshed the
        // buttons with lienValide set to null.
        MajBoutons();
    }

    private void Choisir(List<string> liste)
    {
        sources = liste;
        // Counts are reset and the buttons refreshed at once, so Send can be enabled as soon as
        // sources is non-empty, before counting ends.
        nbSelection = 0;
        tailleSelection = 0;
        infoSelection.ForeColor = Charte.GrisClair;
        infoSelection.Text = "Comptage…";
        MajBoutons();
        // Le comptage de milliers de fichiers peut durer : on le fait hors de la boucle de l'interface.
        var copie = liste.ToList();
        Task.Run(() =>
        {
            int n = 0;
            long t = 0;
            foreach (string s in copie)
            {
                if (Directory.Exists(s))
                {
                    // Recursive walk that skips inaccessible entries and reparse points, so linked
                    // folders are neither entered nor counted.
                    foreach (FileInfo f in new DirectoryInfo(s).EnumerateFiles("*", new EnumerationOptions
                             { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
                    { n++; t += f.Length; }
                }
                else if (File.Exists(s)) { n++; t += new FileInfo(s).Length; }
            }
            return (n, t);
        }).ContinueWith(r =>
        {
            // A faulted count also returns here, leaving the label at "Comptage…" and the counts
            // at zero.
            if (!ReferenceEquals(copie.FirstOrDefault(), sources.FirstOrDefault()) || r.IsFaulted) return; // sélection changée entre-temps
            (int n, long t) = r.Result;
            nbSelection = n;
            tailleSelection = t;
            // One item shows its own name and several show a count; trailing backslashes are
            // trimmed so D:\Plans\ yields "Plans" rather than an empty name.
            string nom = copie.Count == 1 ? Path.GetFileName(copie[0].TrimEnd('\\')) : $"{copie.Count} éléments";
            infoSelection.ForeColor = Charte.Encre;
            infoSelection.Text = $"{nom}  ·  {nbSelection:N0} fichier(s)  ·  {Format.Taille(tailleSelection)}";
            MajBoutons();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void MajBoutons()
    {
        // While uploading, Send stays enabled, since it acts as cancel, and turns grey; otherwise
        // it needs a ready mode and at least one source.
        bool envoiEnCours = annulation is not null;
        bool pret = modeDepot ? lienValide is not null : session is not null;
        btEnvoyer.Enabled = envoiEnCours || (pret && sources.Count > 0);
        btEnvoyer.BackColor = btEnvoyer.Enabled ? (envoiEnCours ? Charte.Gris : Charte.Bleu) : Color.FromArgb(170, 190, 230);
        // Inputs are locked during an upload so the selection, message, link and expiry cannot
        // change under it.
        champLien.Enabled = champMessage.Enabled = btDossier.Enabled = btFichiers.Enabled = choixExpiration.Enabled = !envoiEnCours;
        btConnexion.Enabled = lienMode.Enabled = !envoiEnCours;
    }

    // ------------------------------------------------------------------ envoi
    private async Task EnvoyerOuAnnulerAsync()
    {
        // Started from the Send button and from the overlay button; with an upload running it only
        // signals cancellation.
        if (annulation is not null) // bouton « Annuler » pendant l'envoi
        {
            // Cancel only signals; the awaited upload then ends in the OperationCanceledException
            // branch below, which restores the view.
            annulation.Cancel();
            btRetour.Enabled = false;
            btRetour.Text = "Arrêt en cours…";
            return;
        }
        // Index to days: 0 → 7, 2 → 90, and anything else, including 1, → 30.
        int jours = choixExpiration.SelectedIndex switch { 0 => 7, 2 => 90, _ => 30 };
        // Account mode builds a link with an empty token, the account size limit, an expiry
        // counted from local time and a tag such as "30-days"; drop mode reuses the verified link.
        LienDepot? lien = modeDepot ? lienValide
            : session is not null ? new LienDepot("", tailleMaxCompte, DateTime.Now.AddDays(jours), session, $"{jours}-days") : null;
        if (lien is null || sources.Count == 0) return;
        Directory.CreateDirectory(Historique.Dossier);
        // One log file per upload, named from the current time to the second.
        string journal = Path.Combine(Historique.Dossier, "envoi-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".log");
        // Set before MajBoutons so the buttons switch to their in-progress state.
        annulation = new CancellationTokenSource();
        panneauResultat.Visible = false;
        etape.ForeColor = Color.White;
        etape.Text = "Préparation…";
        detail.Text = "";
        anim.Reinitialiser();
        vueEnvoi.Visible = true;
        vueEnvoi.BringToFront();
        AmbianceSombre(true);
        btRetour.Text = "Annuler";
        btRetour.Enabled = true;
        btRetour.Top = 576;
        MajBoutons();
        debutEnvoi = DateTime.Now;
        dernierEtat = null;
        minuterieEtat.Start();
        // The callback only stores the latest state; the timer does the drawing.
        var progres = new Progress<EtatEnvoi>(e => dernierEtat = e);
        try
        {
            // The list and the message are copied on the UI thread before Task.Run, so the
            // background work touches no control and no later selection.
            List<string> aEnvoyer = sources.ToList();
            string message = champMessage.Text;
            ResultatEnvoi r = await Task.Run(() => envoyeur.EnvoyerAsync(lien, aEnvoyer, message, progres, journal, annulation.Token));
            minuterieEtat.Stop();
            // One last redraw, so the final reported state shows before the success text replaces
            // it.
            AfficherEtat();
            dernierResultat = r;
            anim.Phase = PhaseAnimation.Termine;
            etape.ForeColor = Color.FromArgb(120, 230, 180);
            etape.Text = "C'est envoyé !";
            double minutes = (DateTime.Now - debutEnvoi).TotalMinutes;
            // Minutes rounded and never below 1: 0.4 gives 1 min and 2.6 gives 3 min.
            detail.Text = $"{Format.Taille(r.Octets)} envoyés en {Math.Max(1, Math.Round(minutes))} min. Le lien expire le {r.Expire:dddd d MMMM yyyy}."
                + (r.Ignores.Count > 0 ? $"\n{r.Ignores.Count} fichier(s) illisible(s) non envoyés : voir {Historique.Dossier}" : "");
            // Unreadable files are listed in a separate text file, also named from the current
            // time.
            if (r.Ignores.Count > 0)
                File.WriteAllLines(Path.Combine(Historique.Dossier, "fichiers-non-envoyes-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".txt"), r.Ignores);
            champResultat.Text = r.Lien;
            btCopier.Text = "Copier";
            panneauResultat.Visible = true;
            btRetour.Text = "Nouvel envoi";
            btRetour.Top = 576;
            // The selection and message are cleared, so the next upload needs a fresh choice.
            sources = new();
            infoSelection.Text = "Rien de choisi pour l'instant.";
            infoSelection.ForeColor = Charte.GrisClair;
            champMessage.Text = "";
            Historique.Ajouter(new EntreeHistorique { Nom = r.Nom, Lien = r.Lien, Date = DateTime.Now, Expire = r.Expire, Octets = r.Octets, NbFichiers = r.NbFichiers });
            if (modeDepot)
            {
                // Clearing the field raises TextChanged, which restarts the debounce timer.
                champLien.Text = "";
                // No check of the emptied field may run later and erase the hint below.
                minuterieLien.Stop();
                lienValide = null;
                infoLien.ForeColor = Charte.GrisClair;
                infoLien.Text = "Ce lien de dépôt a servi. Pour un autre envoi, créez-en un nouveau.";
            }
        }
        catch (OperationCanceledException)
        {
            minuterieEtat.Stop();
            anim.Phase = PhaseAnimation.Erreur;
            etape.ForeColor = Color.White;
            etape.Text = "Envoi annulé.";
            // In drop mode the user is told the link can still be used, since cancelling shared
            // nothing.
            detail.Text = modeDepot ? "Rien n'a été partagé. Le lien de dépôt reste utilisable." : "Rien n'a été partagé.";
            btRetour.Text = "Retour";
        }
        catch (Exception ex)
        {
            minuterieEtat.Stop();
            anim.Phase = PhaseAnimation.Erreur;
            etape.ForeColor = Color.FromArgb(255, 150, 130);
            etape.Text = "L'envoi n'a pas abouti.";
            // ErreurEnvoi messages are shown as they are, others get a prefix; the log path is
            // added in both cases.
            detail.Text = (ex is ErreurEnvoi ? ex.Message : "Erreur inattendue : " + ex.Message) + "\nJournal : " + journal;
            btRetour.Text = "Retour";
        }
        finally
        {
            // On every outcome the token source is disposed and nulled, which ends the in-progress
            // state and, through MajBoutons, unlocks the inputs.
            annulation?.Dispose();
            annulation = null;
            btRetour.Enabled = true;
            MajBoutons();
        }
    }

    private void AfficherEtat()
    {
        // The volatile field is read once, so every value below comes from the same report.
        EtatEnvoi? e = dernierEtat;
        if (e is null) return;
        etape.Text = e.Etape;
        // At least 1 byte, so the ratio and remaining time never divide by zero when the total is
        // still unknown.
        long total = Math.Max(1, e.TotalOctets);
        // The animation enters its sending phase with the first byte sent.
        if (e.OctetsEnvoyes > 0) anim.Phase = PhaseAnimation.Envoi;
        anim.Progression = (double)e.OctetsEnvoyes / total;
        double secondes = (DateTime.Now - debutEnvoi).TotalSeconds;
        // Preparation phases show the reported detail; rate and remaining time appear only after 3
        // s with bytes sent.
        if (e.Phase == "compression" || e.Phase == "inventaire")
            detail.Text = e.Detail;
        else if (e.OctetsEnvoyes > 0 && secondes > 3)
        {
            // Rate is measured from the start of the whole upload, preparation included: 600 MB
            // after 10 s gives 60 MB/s, and with 1.8 GB in total the remaining 1.2 GB gives about
            // 20 s.
            double debit = e.OctetsEnvoyes / secondes;
            double reste = (total - e.OctetsEnvoyes) / Math.Max(1, debit);
            detail.Text = $"{Format.Taille(e.OctetsEnvoyes)} envoyés sur {Format.Taille(total)}  ·  {Format.Taille(debit)}/s  ·  reste environ {Format.Duree(reste)}"
                + (string.IsNullOrEmpty(e.Detail) ? "" : "\n" + e.Detail);
        }
    }

    /// <summary>Démonstration visuelle.</summary>
    public void LancerDemo()
    {
        // Scripted run after the window is shown, with fixed figures and no network: 1.5 s of
        // preparation, then 160 steps of 45 ms, about 7.2 s.
        Shown += async (_, _) =>
        {
            panneauResultat.Visible = false;
            anim.Reinitialiser();
            vueEnvoi.Visible = true;
            vueEnvoi.BringToFront();
            AmbianceSombre(true);
            btRetour.Text = "Annuler";
            etape.ForeColor = Color.White;
            etape.Text = "Préparation de l'envoi…";
            detail.Text = "Chantier Les Tilleuls  ·  12 480 fichiers  ·  18,6 Go";
            await Task.Delay(1500);
            anim.Phase = PhaseAnimation.Envoi;
            etape.Text = "Envoi en cours…";
            for (int i = 1; i <= 160; i++)
            {
                double p = i / 160d;
                anim.Progression = p;
                // Remaining minutes are (1 − p) × 4 rounded, at least 1: p = 0.5 gives 2.
                detail.Text = $"{18.6 * p:N1} Go envoyés sur {18.6:N1} Go  ·  84 Mo/s  ·  reste environ {Math.Max(1, Math.Round((1 - p) * 4))} min";
                await Task.Delay(45);
            }
            anim.Phase = PhaseAnimation.Termine;
            etape.ForeColor = Color.FromArgb(120, 230, 180);
            etape.Text = "C'est envoyé !";
            detail.Text = "18,6 Go envoyés en 4 min. Le lien expire le samedi 8 novembre 2026.";
            champResultat.Text = "https://transfert.draletia-ia.example/s/k7QxP2mWd9Lr4e";
            panneauResultat.Visible = true;
            btRetour.Text = "Nouvel envoi";
        };
    }

    /// <summary>
    /// Generic wording before any success; afterwards it names the last upload, its size and its
    /// expiry date.
    /// </summary>
    private string MessagePartage()
        => dernierResultat is null
            ? "Voici les fichiers à télécharger :"
            : $"Voici les fichiers « {dernierResultat.Nom} » ({Format.Taille(dernierResultat.Octets)}), à télécharger jusqu'au {dernierResultat.Expire:d MMMM yyyy} :";

    // ------------------------------------------------------------------ décor sombre
    private static void BoutonSombre(Button b, string texte, bool principal)
    {
        // Dark-theme counterpart of Bouton: primary buttons in blue, others in dark blue with a
        // lighter outline, each with its own hover color.
        b.Text = texte;
        b.FlatStyle = FlatStyle.Flat;
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
        b.Font = Charte.Police(9.5F, FontStyle.Bold);
        b.ForeColor = Color.White;
        b.BackColor = principal ? Charte.Bleu : Color.FromArgb(24, 36, 70);
        b.FlatAppearance.BorderColor = principal ? Charte.Bleu : Color.FromArgb(58, 80, 135);
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.MouseOverBackColor = principal ? Color.FromArgb(60, 130, 255) : Color.FromArgb(34, 52, 98);
    }

    private void AmbianceSombre(bool sombre)
    {
        // The form, not the overlay, is switched, so the area around the overlay matches its
        // background; the footer is dimmed to stay readable.
        BackColor = sombre ? FondSombre : Charte.Fond;
        pied.BackColor = sombre ? FondSombre : Charte.Fond;
        pied.ForeColor = sombre ? Color.FromArgb(90, 105, 145) : Charte.GrisClair;
    }

    private void EnvoyerParCourriel()
    {
        // Does nothing until an upload has succeeded.
        if (dernierResultat is null) return;
        string sujet = "Fichiers à télécharger : " + dernierResultat.Nom;
        // The instruction to fetch and unpack every part is added only when the result has more
        // than one part.
        string corps = $"Bonjour,\n\nVoici le lien pour télécharger les fichiers ({Format.Taille(dernierResultat.Octets)}) :\n{dernierResultat.Lien}\n\n"
            + (dernierResultat.NbParties > 1 ? $"Téléchargez les {dernierResultat.NbParties} parties, puis décompressez-les toutes dans le même dossier.\n\n" : "")
            + $"Le lien est valable jusqu'au {dernierResultat.Expire:dddd d MMMM yyyy}.\n\nBonne journée";
        // Subject and body are escaped separately into a mailto address handed to the default mail
        // handler.
        Ouvrir("mailto:?subject=" + Uri.EscapeDataString(sujet) + "&body=" + Uri.EscapeDataString(corps));
    }

    private void OuvrirEspaces()
    {
        // A new window is created when none exists or the last one was closed; otherwise the open
        // one is restored from minimized and activated.
        if (espaces is null || espaces.IsDisposed) { espaces = new FenetreEspaces(null); espaces.Show(); }
        else
        {
            if (espaces.WindowState == FormWindowState.Minimized) espaces.WindowState = FormWindowState.Normal;
            espaces.Activate();
        }
    }

    private static void Ouvrir(string cible)
    {
        // Shell execution hands addresses to their default handler; any failure is silently
        // ignored.
        try { Process.Start(new ProcessStartInfo(cible) { UseShellExecute = true }); } catch { }
    }

    private void Fermeture(object? sender, FormClosingEventArgs e)
    {
        // With no upload running, closing goes ahead without a question.
        if (annulation is null) return;
        // Yes cancels the upload and lets closing go on; any other answer keeps the window open.
        if (MessageBox.Show(this, "Un envoi est en cours. L'arrêter et fermer SelroVel ?", "SelroVel",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            e.Cancel = true;
        else annulation.Cancel();
    }
}
