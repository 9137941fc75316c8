/*
 * Checks the spaces window: it lists the account's deposit links with their state, marks a link
 * used after an upload, creates a new available link and copies it, and asks for sign-in when no
 * session is saved.
 */
namespace SelroVel.Tests;

public class EspacesTests
{
    [Fact]
    public async Task LesEspacesSontListesCreesEtMarquesUtilises()
    {
        var envoyeur = Banc.NouvelEnvoyeur();
        Session s = Banc.Connecter();
        // The window reads the saved session, so it must be written first.
        s.Enregistrer();
        LienDepot servi = await envoyeur.CreerEspaceAsync(s, "90-days", default);
        await envoyeur.EnvoyerAsync((await envoyeur.VerifierAsync(servi.Jeton, default))!, [Banc.Plans()], "",
            new Banc.Releve(_ => { }), System.IO.Path.Combine(Banc.Dossier, "espaces.log"), default);
        Banc.Ui(() =>
        {
            using var f = new FenetreEspaces(null);
            f.Show();
            var liste = Banc.Champ<ListView>(f, "liste");
            // The state is the fourth column of the row whose text is the full upload address.
            string Etat(string lien) => liste.Items.Cast<ListViewItem>().Single(i => i.Text == lien).SubItems[3].Text;
            Banc.Attendre(() => liste.Items.Count > 0);
            Assert.Equal("utilisé", Etat("https://transfert.draletia-ia.example/upload/" + servi.Jeton));
            Banc.Champ<Button>(f, "btCreer").PerformClick();
            Banc.Attendre(() => Banc.Champ<Label>(f, "info").Text.StartsWith("Nouveau lien copié"));
            Assert.Equal("disponible", Etat(Clipboard.GetText()));
        });
    }

    [Fact]
    public void SansSessionLaFenetreDemandeDeSeConnecter()
    {
        _ = Banc.Portail;
        Session.Effacer();
        Banc.Ui(() =>
        {
            using var f = new FenetreEspaces(null);
            Assert.StartsWith("Connectez-vous d'abord", Banc.Champ<Label>(f, "info").Text);
        });
    }
}
