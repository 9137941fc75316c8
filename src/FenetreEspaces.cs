namespace SelroVel;

/// « Mes espaces » : les liens de dépôt du compte. On y voit ceux qui existent et on en crée un
/// nouveau, dont le lien est copié pour être transmis.
internal sealed class FenetreEspaces : Form
{
    /// Forme canonique d'un lien de dépôt : seul le jeton change.
    private const string Depot = "https://transfert.draletia-ia.example/upload/";
    private readonly Envoyeur envoyeur = new();
    private readonly Session? session;
    private readonly ListView liste = new()
    {
        View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
        BorderStyle = BorderStyle.FixedSingle,
    };
    private readonly ComboBox choixExpiration = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button btCreer = new();
    private readonly Label info = new() { Font = Charte.Police(9F), ForeColor = Charte.Gris };

    /// Sans session donnée, la session enregistrée sur ce poste est reprise.
    public FenetreEspaces(Session? session)
    {
        this.session = session ?? Session.Charger();
        Text = "SelroVel — mes espaces de dépôt";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(700, 440);
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        BackColor = Charte.Fond;
        Font = Charte.Police(9.5F);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Controls.Add(new Label
        {
            Text = "Mes espaces de dépôt", Bounds = new Rectangle(20, 14, 400, 26),
            Font = Charte.Police(12F, FontStyle.Bold), ForeColor = Charte.Encre,
        });
        Controls.Add(new Label
        {
            Text = "Transmettez un lien de dépôt : votre correspondant vous envoie ses fichiers avec, une seule fois.",
            Bounds = new Rectangle(20, 42, 660, 20), Font = Charte.Police(9F), ForeColor = Charte.Gris,
        });
        liste.SetBounds(20, 70, 660, 280);
        liste.Columns.Add("Lien de dépôt", 330);
        liste.Columns.Add("Jusqu'à", 70);
        liste.Columns.Add("Expire le", 150);
        liste.Columns.Add("État", 90);
        // Un double-clic copie le lien de la ligne.
        liste.DoubleClick += (_, _) =>
        {
            if (liste.SelectedItems.Count == 0) return;
            Clipboard.SetText(liste.SelectedItems[0].Text);
            info.Text = "Lien copié : " + liste.SelectedItems[0].Text;
        };
        Controls.Add(liste);

        Controls.Add(new Label { Text = "Nouveau lien, valable", Bounds = new Rectangle(20, 366, 140, 22), ForeColor = Charte.Gris });
        choixExpiration.Items.AddRange(new object[] { "7 jours", "30 jours", "90 jours" });
        choixExpiration.SelectedIndex = 1;
        choixExpiration.SetBounds(162, 363, 110, 26);
        Controls.Add(choixExpiration);
        FenetrePrincipale.Bouton(btCreer, "Créer et copier le lien", true);
        btCreer.SetBounds(480, 358, 200, 34);
        btCreer.Click += async (_, _) => await CreerAsync();
        Controls.Add(btCreer);
        info.SetBounds(20, 404, 660, 22);
        Controls.Add(info);

        if (this.session is null)
        {
            info.ForeColor = Charte.Rouge;
            info.Text = "Connectez-vous d'abord dans la fenêtre principale (« Se connecter avec Microsoft 365 »).";
            liste.Enabled = choixExpiration.Enabled = btCreer.Enabled = false;
        }
        else Shown += async (_, _) => await ChargerAsync();
    }

    private async Task ChargerAsync()
    {
        try
        {
            var espaces = await envoyeur.EspacesAsync(session!, CancellationToken.None);
            liste.Items.Clear();
            foreach (var (lien, utilise) in espaces)
                liste.Items.Add(new ListViewItem(new[]
                {
                    Depot + lien.Jeton, Format.Taille(lien.TailleMax),
                    lien.Expire.ToString("g"), utilise ? "utilisé" : "disponible",
                }));
            info.ForeColor = Charte.Gris;
            info.Text = espaces.Count == 0 ? "Aucun espace de dépôt pour l'instant." : "Double-cliquez sur un lien pour le copier.";
        }
        catch (Exception ex)
        {
            info.ForeColor = Charte.Rouge;
            info.Text = "SelroVel ne répond pas : " + ex.Message;
        }
    }

    private async Task CreerAsync()
    {
        // Les mêmes durées que pour un envoi : 7, 30 ou 90 jours.
        int jours = choixExpiration.SelectedIndex switch { 0 => 7, 2 => 90, _ => 30 };
        btCreer.Enabled = false;
        try
        {
            LienDepot lien = await envoyeur.CreerEspaceAsync(session!, $"{jours}-days", CancellationToken.None);
            string adresse = Depot + lien.Jeton;
            await ChargerAsync();
            Clipboard.SetText(adresse);
            info.ForeColor = Charte.Vert;
            info.Text = "Nouveau lien copié : " + adresse;
        }
        catch (Exception ex)
        {
            info.ForeColor = Charte.Rouge;
            info.Text = "Le lien n'a pas pu être créé : " + ex.Message;
        }
        finally { btCreer.Enabled = true; }
    }
}
