namespace SelroVel;

/// Les envois passés, du plus récent au plus ancien ; un envoi choisi redonne son lien.
internal sealed class FenetreHistorique : Form
{
    private readonly ListView liste = new()
    {
        View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
        BorderStyle = BorderStyle.FixedSingle,
    };
    private readonly Label info = new() { Font = Charte.Police(9F), ForeColor = Charte.Gris };
    private readonly Button btCopier = new();

    public FenetreHistorique()
    {
        Text = "SelroVel — historique des envois";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(680, 420);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        BackColor = Charte.Fond;
        Font = Charte.Police(9.5F);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Controls.Add(new Label
        {
            Text = "Vos envois", Bounds = new Rectangle(20, 14, 400, 26),
            Font = Charte.Police(12F, FontStyle.Bold), ForeColor = Charte.Encre,
        });
        liste.SetBounds(20, 48, 640, 310);
        liste.Columns.Add("Envoi", 210);
        liste.Columns.Add("Date", 130);
        liste.Columns.Add("Taille", 80);
        liste.Columns.Add("Fichiers", 70);
        liste.Columns.Add("Expire le", 130);
        List<EntreeHistorique> entrees = Historique.Lire();
        foreach (EntreeHistorique e in entrees)
            liste.Items.Add(new ListViewItem(new[] { e.Nom, e.Date.ToString("g"), Format.Taille(e.Octets), e.NbFichiers.ToString("N0"), e.Expire.ToString("d") }) { Tag = e });
        liste.DoubleClick += (_, _) => Copier();
        liste.SelectedIndexChanged += (_, _) => btCopier.Enabled = liste.SelectedItems.Count > 0;
        Controls.Add(liste);

        FenetrePrincipale.Bouton(btCopier, "Copier le lien", true);
        btCopier.SetBounds(500, 370, 160, 34);
        btCopier.Enabled = false;
        btCopier.Click += (_, _) => Copier();
        Controls.Add(btCopier);
        info.SetBounds(20, 378, 470, 22);
        info.Text = entrees.Count == 0 ? "Aucun envoi pour l'instant." : "Choisissez un envoi pour copier son lien.";
        Controls.Add(info);
    }

    private void Copier()
    {
        if (liste.SelectedItems.Count == 0 || liste.SelectedItems[0].Tag is not EntreeHistorique e) return;
        Clipboard.SetText(e.Lien);
        info.Text = "Lien copié : " + e.Lien;
    }
}
