using System.IO;
using System.Text.Json;

namespace SelroVel;

/// Historique des envois, gardé en JSON dans le dossier de SelroVel (avec la session, les journaux
/// d'envoi et les listes de fichiers non envoyés).
public static class Historique
{
    public static string Dossier => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelroVel");

    private static string Fichier => Path.Combine(Dossier, "historique.json");

    /// Les envois passés, du plus récent au plus ancien ; vide si le fichier manque ou est illisible.
    public static List<EntreeHistorique> Lire()
    {
        try
        {
            return JsonSerializer.Deserialize<List<EntreeHistorique>>(File.ReadAllText(Fichier))?
                .OrderByDescending(e => e.Date).ToList() ?? [];
        }
        catch
        {
            return [];
        }
    }

    public static void Ajouter(EntreeHistorique entree)
    {
        try
        {
            var entrees = Lire();
            entrees.Insert(0, entree);
            Directory.CreateDirectory(Dossier);
            File.WriteAllText(Fichier, JsonSerializer.Serialize(entrees));
        }
        catch
        {
            // Sans conséquence pour l'envoi, qui a abouti : seul l'historique n'en garde pas trace.
        }
    }
}

public sealed class EntreeHistorique
{
    public string Nom { get; set; } = "";
    public string Lien { get; set; } = "";
    public DateTime Date { get; set; }
    public DateTime Expire { get; set; }
    public long Octets { get; set; }
    public int NbFichiers { get; set; }
}
