/*
 * Tests sign-in against the portal set up by Banc: a connected session verifies and carries the
 * user's name and email. Startup renews or drops a saved session depending on which tokens the
 * portal revokes. Sign-out revokes the tokens and deletes both the stored session and the browser
 * profile folder.
 */
using System.IO;

namespace SelroVel.Tests;

public class ConnexionTests
{
    /// <summary>
    /// Each test instance gets its own sender, whose Http client is also used to call the portal
    /// directly.
    /// </summary>
    private readonly Envoyeur envoyeur = Banc.NouvelEnvoyeur();

    [Fact]
    public async Task LaConnexionDonneLUtilisateurEtLaLimiteDuPortail()
    {
        Session s = Banc.Connecter();
        Assert.True(await s.VerifierAsync(envoyeur.Http, default));
        Assert.Equal(("Camille Martin", "camille.martin@draletia-ia.example"), (s.Nom, s.Email));
        Assert.Equal(Draletia.Portail.TailleMaxCompte, await envoyeur.TailleMaxAsync(default));
    }

    [Fact]
    public void AuDemarrageLaSessionEstRenouveleeOuAbandonnee()
    {
        Session s = Banc.Connecter();
        s.Enregistrer();
        // Opens a main window with no link on the UI thread and pumps it until the condition
        // holds, so each call is a fresh startup that reads the saved session.
        void Demarrer(Func<FenetrePrincipale, bool> fin) => Banc.Ui(() =>
        {
            using var f = new FenetrePrincipale(null);
            f.Show();
            Banc.Attendre(() => fin(f));
        });
        // Jeton d'accès refusé : il est renouvelé, la session reste.
        Banc.Portail.Revoquer(tout: false);
        Demarrer(_ => Session.Charger()?.AccessToken != s.AccessToken);
        Assert.NotNull(Session.Charger());
        // Jeton de renouvellement refusé aussi : la session est abandonnée.
        Banc.Portail.Revoquer(tout: true);
        Demarrer(f => Banc.Champ<Button>(f, "btConnexion").Visible);
        Assert.Null(Session.Charger());
    }

    [Fact]
    public async Task LaDeconnexionRevoqueLesJetonsEtEffaceLaSessionEtLeProfil()
    {
        Session s = Banc.Connecter();
        s.Enregistrer();
        Assert.True(Directory.Exists(Navigateur.Profil));
        await FenetreConnexion.DeconnecterAsync(envoyeur.Http, s);
        Assert.False(await s.VerifierAsync(envoyeur.Http, default));
        Assert.Null(Session.Charger());
        Assert.False(Directory.Exists(Navigateur.Profil));
    }
}
