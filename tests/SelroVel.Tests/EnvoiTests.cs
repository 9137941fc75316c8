/*
 * Exercises uploads through Envoyeur. An account upload skips an unreadable file, and its zip
 * parts, downloaded from the share page, rebuild the folder tree. A deposit link works once and is
 * then refused. A cancelled upload leaves the link unused and no temp folder behind. An oversized
 * selection and an unreachable portal raise readable ErreurEnvoi messages.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace SelroVel.Tests;

public class EnvoiTests
{
    private readonly Envoyeur envoyeur = Banc.NouvelEnvoyeur();
    /// <summary>
    /// Each test logs to its own unique file under Banc.Dossier, so the unreachable-portal test
    /// reads only its own entries.
    /// </summary>
    private readonly string journal = Path.Combine(Banc.Dossier, Guid.NewGuid().ToString("N") + ".log");
    private static readonly IProgress<EtatEnvoi> Rien = new Banc.Releve(_ => { });

    [Fact]
    public async Task UnEnvoiAvecLeCompteRebatitLArborescenceSansLeFichierIllisible()
    {
        Session s = Banc.Connecter();
        string plans = Banc.Plans();
        string illisible = Path.Combine(plans, "sous", "verrou.txt");
        // FileShare.None keeps the file locked while the using is alive, so the upload cannot read
        // it and must list it in Ignores.
        using var verrou = File.Open(illisible, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        // Jeton d'accès périmé : la création du transfert le renouvelle une fois.
        Banc.Portail.Revoquer(tout: false);
        // Built by hand with an empty token and the session, at the account size limit.
        var lien = new LienDepot("", Draletia.Portail.TailleMaxCompte, DateTime.Now.AddDays(30), s, "30-days");

        ResultatEnvoi r = await envoyeur.EnvoyerAsync(lien, [plans], "Les plans", Rien, journal, default);

        // Three readable files of 900 bytes in all give three parts; the locked file counts in
        // neither.
        Assert.Equal((3, 3, 900L), (r.NbFichiers, r.NbParties, r.Octets));
        Assert.Equal([illisible], r.Ignores);
        // Les parties téléchargées depuis la page du lien, décompressées ensemble, redonnent l'arborescence.
        string arrivee = Path.Combine(Banc.Dossier, Guid.NewGuid().ToString("N"));
        string page = await envoyeur.Http.GetStringAsync(r.Lien);
        foreach (Match m in Regex.Matches(page, "href=\"([^\"]+)\""))
        {
            string zip = Path.Combine(Banc.Dossier, Guid.NewGuid().ToString("N") + ".zip");
            // Every part is extracted into the same folder; ExtractToDirectory throws if a file
            // already exists, so two parts may not hold the same path.
            File.WriteAllBytes(zip, await envoyeur.Http.GetByteArrayAsync(m.Groups[1].Value));
            ZipFile.ExtractToDirectory(zip, arrivee);
        }
        foreach (string f in new[] { "a.txt", "sous/b.txt", "sous/c.txt" })
            Assert.Equal(File.ReadAllText(Path.Combine(plans, f)), File.ReadAllText(Path.Combine(arrivee, "Plans", f)));
        Assert.Equal(3, Directory.GetFiles(arrivee, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public async Task UnLienDeDepotSertUneFoisPuisEstRefuse()
    {
        LienDepot cree = await envoyeur.CreerEspaceAsync(Banc.Connecter(), "7-days", default);
        string adresse = "https://transfert.draletia-ia.example/upload/" + cree.Jeton;
        // JetonDe takes the token out of the upload address; a deposit link is then given the
        // deposit size limit, not the account limit.
        LienDepot valable = (await envoyeur.VerifierAsync(Envoyeur.JetonDe(adresse)!, default))!;
        Assert.Equal(Draletia.Portail.TailleMaxDepot, valable.TailleMax);
        // Envoi par la fenêtre avec le lien ; l'avis du lien servi reste sous le champ vidé.
        Banc.Ui(() =>
        {
            using var f = new FenetrePrincipale(adresse);
            f.Show();
            var info = Banc.Champ<Label>(f, "infoLien");
            Banc.Attendre(() => info.Text.StartsWith("✓ Lien valable"));
            Banc.Choisir(f, Banc.Plans());
            Banc.Attendre(() => Banc.Champ<Button>(f, "btEnvoyer").Enabled);
            Banc.Champ<Button>(f, "btEnvoyer").PerformClick();
            Banc.Attendre(() => Banc.Champ<Label>(f, "etape").Text == "C'est envoyé !");
            // Keeps pumping the UI for one more second so the info label has time to switch to the
            // used-link notice.
            var fin = DateTime.Now.AddSeconds(1);
            Banc.Attendre(() => DateTime.Now > fin);
            Assert.Equal("Ce lien de dépôt a servi. Pour un autre envoi, créez-en un nouveau.", info.Text);
            // La fenêtre dit d'un lien servi, puis d'un lien d'une autre forme, qu'ils ne valent rien.
            Banc.Champ<TextBox>(f, "champLien").Text = adresse;
            Banc.Attendre(() => info.Text.StartsWith("Ce lien de dépôt n'est plus valable"));
            Banc.Champ<TextBox>(f, "champLien").Text = "https://ailleurs.example/upload/" + cree.Jeton;
            Banc.Attendre(() => info.Text.StartsWith("Ce n'est pas un lien de dépôt SelroVel"));
        });
        // The link that was valid before the upload is now refused by the sender as well, not just
        // by the window.
        await Assert.ThrowsAsync<ErreurEnvoi>(() => envoyeur.EnvoyerAsync(valable, [Banc.Plans()], "", Rien, journal, default));
    }

    [Fact]
    public async Task UnEnvoiAnnuleNeTermineRienEtNeLaissePasDeFichier()
    {
        LienDepot cree = await envoyeur.CreerEspaceAsync(Banc.Connecter(), "7-days", default);
        LienDepot lien = (await envoyeur.VerifierAsync(cree.Jeton, default))!;
        var avant = Directory.GetDirectories(Path.GetTempPath(), "SelroVel-*");
        using var annulation = new CancellationTokenSource();
        // Cancels as soon as progress reports the envoi phase, so the upload is stopped after
        // sending has begun.
        var annuler = new Banc.Releve(e => { if (e.Phase == "envoi") annulation.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => envoyeur.EnvoyerAsync(lien, [Banc.Plans()], "", annuler, journal, annulation.Token));

        // The link still verifies as valid, and the set of SelroVel-* temp folders is unchanged.
        Assert.NotNull(await envoyeur.VerifierAsync(cree.Jeton, default));
        Assert.Equal(avant, Directory.GetDirectories(Path.GetTempPath(), "SelroVel-*"));
    }

    [Fact]
    public async Task UneSelectionTropLourdeNommeLesDeuxTailles()
    {
        // A hand-made link limited to 500 bytes, below the 900-byte selection, so the size check
        // fails.
        var lien = new LienDepot("jeton", 500, DateTime.Now.AddDays(7), null, null);
        var e = await Assert.ThrowsAsync<ErreurEnvoi>(() => envoyeur.EnvoyerAsync(lien, [Banc.Plans()], "", Rien, journal, default));
        Assert.Equal("La sélection pèse 900 o, plus que la limite de 500 o.", e.Message);
    }

    [Fact]
    public async Task UnPortailInjoignableDonneUneErreurLisibleEtJournalisee()
    {
        // The sender is built while the variable points at a closed local port, and the variable
        // is restored right after for the other tests.
        Environment.SetEnvironmentVariable("DRALETIA_PORTAIL", "http://localhost:1");
        var horsLigne = new Envoyeur();
        Environment.SetEnvironmentVariable("DRALETIA_PORTAIL", Banc.Portail.Adresse);
        var lien = new LienDepot("jeton", 10_000, DateTime.Now.AddDays(7), null, null);
        var e = await Assert.ThrowsAsync<ErreurEnvoi>(() => horsLigne.EnvoyerAsync(lien, [Banc.Plans()], "", Rien, journal, default));
        Assert.StartsWith("Le portail ne répond pas", e.Message);
        Assert.Contains("Erreur", File.ReadAllText(journal));
    }
}
