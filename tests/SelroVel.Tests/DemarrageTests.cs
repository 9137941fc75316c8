/*
 * Covers main window startup: a link given at launch opens deposit mode, the demo runs to the
 * result screen, file counting skips symbolic links, and sizes and durations are written in French
 * style.
 */
using System.Diagnostics;
using System.IO;

namespace SelroVel.Tests;

public class DemarrageTests
{
    [Fact]
    public void UnLienDonneAuDemarrageOuvreLeModeDepot()
    {
        const string lien = "https://transfert.draletia-ia.example/upload/abc";
        // Reads Banc.Portail only so that the test portal is created before the window is built.
        _ = Banc.Portail;
        Banc.Ui(() =>
        {
            using var f = new FenetrePrincipale(lien);
            Assert.Equal(lien, Banc.Champ<TextBox>(f, "champLien").Text);
            var lienMode = Banc.Champ<LinkLabel>(f, "lienMode");
            Assert.Equal("Utiliser mon compte", lienMode.Text);
            // Le lien reste visible au-dessus de l'aide, sur la même ligne.
            Assert.True(f.Controls.GetChildIndex(lienMode) < f.Controls.GetChildIndex(Banc.Champ<Label>(f, "aideCompte")));
        });
    }

    [Fact]
    public void LaDemoFinitSurLeResultatEtCopierCopieLeLien()
    {
        _ = Banc.Portail;
        Banc.Ui(() =>
        {
            using var f = new FenetrePrincipale(null);
            f.LancerDemo();
            f.Show();
            Banc.Attendre(() => Banc.Champ<Label>(f, "etape").Text == "C'est envoyé !");
            Assert.Equal(6, Banc.Champ<Panel>(f, "panneauResultat").Controls.OfType<Button>().Count());
            Banc.Champ<Button>(f, "btCopier").PerformClick();
            Assert.Equal("https://transfert.draletia-ia.example/s/k7QxP2mWd9Lr4e", Clipboard.GetText());
        });
    }

    [Fact]
    public void ChoisirCompteLesFichiersSansSuivreLesLiens()
    {
        string plans = Banc.Plans();
        // Un lien vers le dossier parent ferait boucler le parcours s'il était suivi.
        Process.Start("ln", $"-s \"{Path.GetDirectoryName(plans)}\" \"{Path.Combine(plans, "sous", "boucle")}\"")!.WaitForExit();
        Banc.Ui(() =>
        {
            using var f = new FenetrePrincipale(null);
            Banc.Choisir(f, plans);
            var info = Banc.Champ<Label>(f, "infoSelection");
            Banc.Attendre(() => info.Text != "Comptage…");
            // Only the three real files are counted, 900 bytes together, so the loop link adds
            // nothing.
            Assert.Equal("Plans  ·  3 fichier(s)  ·  900 o", info.Text);
        });
    }

    [Fact]
    public void LesTaillesEtLesDureesSEcriventEnFrancais()
    {
        // Sizes use decimal units and a comma: 18 600 000 000 bytes give 18,6 Go, while below 1000
        // the exact byte count stays.
        Assert.Equal("18,6 Go", Format.Taille(18_600_000_000));
        Assert.Equal("84 Mo", Format.Taille(84_000_000));
        Assert.Equal("999 o", Format.Taille(999));
        // Durations are in seconds: 7500 is 125 min, written 2 h 05 with two-digit minutes.
        Assert.Equal("4 min", Format.Duree(240));
        Assert.Equal("2 h 05", Format.Duree(7500));
    }
}
