/*
 * Checks that the history window lists entries newest first and copies the selected entry's link.
 */
namespace SelroVel.Tests;

public class HistoriqueTests
{
    [Fact]
    public void LesEnvoisSontListesDuPlusRecentAuPlusAncienEtUnLienSeCopie()
    {
        _ = Banc.Portail;
        Historique.Ajouter(new EntreeHistorique { Nom = "Récent", Lien = "http://portail/s/2", Date = DateTime.Now });
        Historique.Ajouter(new EntreeHistorique { Nom = "Ancien", Lien = "http://portail/s/1", Date = DateTime.Now.AddDays(-1) });
        Banc.Ui(() =>
        {
            using var f = new FenetreHistorique();
            f.Show();
            var liste = Banc.Champ<ListView>(f, "liste");
            // The saved history may already hold other entries, so only the two added here are
            // compared, in display order.
            Assert.Equal(["Récent", "Ancien"], liste.Items.Cast<ListViewItem>().Select(i => i.Text).Where(n => n is "Récent" or "Ancien"));
            liste.Items[0].Selected = true;
            Banc.Champ<Button>(f, "btCopier").PerformClick();
            Assert.Equal("http://portail/s/2", Clipboard.GetText());
        });
    }
}
