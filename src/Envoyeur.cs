using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelroVel;

/// Dialogue avec le portail Draletia IA : limites, liens de dépôt et envois.
public sealed class Envoyeur
{
    /// Adresse du portail : la variable d'environnement DRALETIA_PORTAIL, sinon le vrai portail.
    public static string Portail => (Environment.GetEnvironmentVariable("DRALETIA_PORTAIL") is { Length: > 0 } p ? p : "https://portail.example").TrimEnd('/');

    // Les cookies partent à la main dans l'en-tête Cookie, et un envoi peut durer des heures.
    public HttpClient Http { get; } = new(new HttpClientHandler { UseCookies = false })
    {
        BaseAddress = new Uri(Portail), Timeout = Timeout.InfiniteTimeSpan
    };

    private static readonly Regex FormeLien = new(@"^https://transfert\.draletia-ia\.example/upload/([A-Za-z0-9_-]+)/?$", RegexOptions.IgnoreCase);

    /// Le jeton d'un lien de dépôt https://transfert.draletia-ia.example/upload/{jeton}, sinon null.
    public static string? JetonDe(string texte) => FormeLien.Match(texte.Trim()) is { Success: true } m ? m.Groups[1].Value : null;

    /// Le lien de dépôt tel que le portail le donne, ou null s'il ne le connaît plus.
    public async Task<LienDepot?> VerifierAsync(string jeton, CancellationToken ct)
    {
        using var reponse = await Http.GetAsync("/api/uploadLinks/" + Uri.EscapeDataString(jeton), ct);
        if (reponse.StatusCode == HttpStatusCode.NotFound) return null;
        using var doc = await LireAsync(reponse, ct);
        return Lien(doc.RootElement);
    }

    /// La limite de taille du compte, en octets.
    public async Task<long> TailleMaxAsync(CancellationToken ct)
    {
        using var reponse = await Http.GetAsync("/api/transfers/limits", ct);
        using var doc = await LireAsync(reponse, ct);
        return doc.RootElement.GetProperty("maxSize").GetInt64();
    }

    /// Les liens de dépôt du compte, utilisés ou non.
    public async Task<List<(LienDepot Lien, bool Utilise)>> EspacesAsync(Session session, CancellationToken ct)
    {
        using var reponse = await AppelerAsync(session, () => new HttpRequestMessage(HttpMethod.Get, "/api/uploadLinks"), ct);
        using var doc = await LireAsync(reponse, ct);
        return doc.RootElement.EnumerateArray().Select(e => (Lien(e), e.GetProperty("used").GetBoolean())).ToList();
    }

    /// Un nouveau lien de dépôt ; expiration vaut "7-days", "30-days" ou "90-days".
    public async Task<LienDepot> CreerEspaceAsync(Session session, string expiration, CancellationToken ct)
    {
        using var reponse = await AppelerAsync(session, () => Poster("/api/uploadLinks", new { expiration }), ct);
        using var doc = await LireAsync(reponse, ct);
        return Lien(doc.RootElement);
    }

    /// Envoie les fichiers et dossiers choisis, avec le compte (lien.Session) ou avec un lien de
    /// dépôt (lien.Jeton) : inventaire, création du transfert, compression en parties zip, envoi de
    /// chaque partie, puis clôture qui donne le lien à partager.
    public async Task<ResultatEnvoi> EnvoyerAsync(LienDepot lien, List<string> sources, string message,
        IProgress<EtatEnvoi> progres, string journal, CancellationToken ct)
    {
        string temporaire = Path.Combine(Path.GetTempPath(), "SelroVel-" + Guid.NewGuid().ToString("N"));
        void Noter(string texte)
        {
            try { File.AppendAllText(journal, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {texte}{Environment.NewLine}"); } catch { }
        }
        try
        {
            // ---------- Inventaire : parcouru comme le comptage de la fenêtre.
            progres.Report(new EtatEnvoi { Phase = "inventaire", Etape = "Inventaire des fichiers…" });
            var fichiers = new List<(string Chemin, string Nom, long Taille)>();
            var ignores = new List<string>();
            void Retenir(FileInfo f, string nom)
            {
                // Un fichier qui ne s'ouvre pas est laissé de côté et signalé à la fin.
                try { using (f.OpenRead()) fichiers.Add((f.FullName, nom.Replace('\\', '/'), f.Length)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    ignores.Add(f.FullName);
                    Noter("Illisible, non envoyé : " + f.FullName + " (" + e.Message + ")");
                }
            }
            foreach (string source in sources)
            {
                ct.ThrowIfCancellationRequested();
                string chemin = source.TrimEnd('\\', '/');
                if (Directory.Exists(chemin))
                {
                    // Les chemins partent du parent du dossier choisi : « Plans/… ».
                    string parent = Path.GetDirectoryName(chemin) ?? "";
                    foreach (FileInfo f in new DirectoryInfo(chemin).EnumerateFiles("*", new EnumerationOptions
                             { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
                        Retenir(f, f.FullName.Substring(parent.Length).TrimStart('\\', '/'));
                }
                else if (File.Exists(chemin)) Retenir(new FileInfo(chemin), Path.GetFileName(chemin));
            }
            long total = fichiers.Sum(f => f.Taille);
            if (total > lien.TailleMax)
                throw new ErreurEnvoi($"La sélection pèse {Format.Taille(total)}, plus que la limite de {Format.Taille(lien.TailleMax)}.");
            string nom = sources.Count == 1 ? Path.GetFileName(sources[0].TrimEnd('\\', '/')) : $"{sources.Count} éléments";
            Noter($"Envoi de « {nom} » : {fichiers.Count} fichier(s), {Format.Taille(total)}, vers {Portail}");

            // ---------- Création du transfert, avec le compte ou avec le lien de dépôt.
            HttpRequestMessage Creation() => Poster("/api/transfers", lien.Session is null
                ? new { name = nom, message, size = total, files = fichiers.Count, uploadToken = lien.Jeton }
                : new { name = nom, message, size = total, files = fichiers.Count, expiration = lien.Expiration });
            string id;
            long taillePartie;
            using (var reponse = lien.Session is { } session ? await AppelerAsync(session, Creation, ct) : await Http.SendAsync(Creation(), ct))
            using (var doc = await LireAsync(reponse, ct))
            {
                id = doc.RootElement.GetProperty("id").GetString()!;
                taillePartie = doc.RootElement.GetProperty("partSize").GetInt64();
            }
            Noter($"Transfert {id} créé, parties de {Format.Taille(taillePartie)} au plus.");

            // ---------- Compression : les parties sont remplies jusqu'à taillePartie ; un fichier
            // plus gros part seul dans la sienne.
            var parties = new List<List<(string Chemin, string Nom, long Taille)>>();
            long remplie = 0;
            foreach (var f in fichiers)
            {
                if (parties.Count == 0 || (remplie > 0 && remplie + f.Taille > taillePartie)) { parties.Add([]); remplie = 0; }
                parties[parties.Count - 1].Add(f);
                remplie += f.Taille;
            }
            Directory.CreateDirectory(temporaire);
            var archives = new List<string>();
            for (int i = 0; i < parties.Count; i++)
            {
                progres.Report(new EtatEnvoi { Phase = "compression", Etape = "Compression…", Detail = $"Partie {i + 1} sur {parties.Count}", TotalOctets = total });
                string archive = Path.Combine(temporaire, $"partie-{i + 1}.zip");
                using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                    foreach (var f in parties[i])
                    {
                        using var entree = zip.CreateEntry(f.Nom, CompressionLevel.Fastest).Open();
                        using var lu = File.OpenRead(f.Chemin);
                        await lu.CopyToAsync(entree, 1 << 16, ct);
                    }
                archives.Add(archive);
            }

            // ---------- Envoi des parties : la progression compte les octets des archives.
            long aEnvoyer = archives.Sum(a => new FileInfo(a).Length), envoyes = 0;
            for (int i = 0; i < archives.Count; i++)
            {
                string detail = $"Partie {i + 1} sur {archives.Count}";
                var contenu = new ContenuPartie(archives[i], n =>
                {
                    envoyes += n;
                    progres.Report(new EtatEnvoi { Phase = "envoi", Etape = "Envoi en cours…", Detail = detail, OctetsEnvoyes = envoyes, TotalOctets = aEnvoyer });
                }, ct);
                using var reponse = await Http.PutAsync($"/api/transfers/{id}/parts/{i + 1}", contenu, ct);
                Refuser(reponse);
                Noter($"Partie {i + 1} envoyée.");
            }

            // ---------- Clôture : le portail donne le lien à partager.
            using var fin = await Http.PostAsync($"/api/transfers/{id}/complete", Json(new { parts = archives.Count }), ct);
            using var resultat = await LireAsync(fin, ct);
            var r = new ResultatEnvoi
            {
                Nom = nom, Lien = resultat.RootElement.GetProperty("link").GetString()!,
                Expire = resultat.RootElement.GetProperty("expiresAt").GetDateTimeOffset().LocalDateTime,
                Octets = total, NbFichiers = fichiers.Count, NbParties = archives.Count, Ignores = ignores,
            };
            Noter("Terminé : " + r.Lien);
            return r;
        }
        catch (Exception e)
        {
            if (ct.IsCancellationRequested) { Noter("Envoi annulé."); throw new OperationCanceledException(ct); }
            Noter("Erreur : " + e);
            if (e is HttpRequestException) throw new ErreurEnvoi("Le portail ne répond pas : " + e.Message);
            throw;
        }
        finally
        {
            try { Directory.Delete(temporaire, true); } catch { }
        }
    }

    /// Requête faite au nom du compte ; sur un refus 401, le jeton est renouvelé une fois.
    private async Task<HttpResponseMessage> AppelerAsync(Session session, Func<HttpRequestMessage> requete, CancellationToken ct)
    {
        for (var essai = 0; ; essai++)
        {
            var demande = requete();
            demande.Headers.Add("Cookie", "access_token=" + session.AccessToken);
            var reponse = await Http.SendAsync(demande, ct);
            if (reponse.StatusCode != HttpStatusCode.Unauthorized || essai > 0 || !await session.RafraichirAsync(Http, ct))
                return reponse;
            reponse.Dispose();
        }
    }

    private static HttpRequestMessage Poster(string adresse, object corps) => new(HttpMethod.Post, adresse) { Content = Json(corps) };

    private static StringContent Json(object corps) => new(JsonSerializer.Serialize(corps), Encoding.UTF8, "application/json");

    private static LienDepot Lien(JsonElement e) => new(e.GetProperty("token").GetString()!,
        e.GetProperty("maxSize").GetInt64(), e.GetProperty("expiresAt").GetDateTimeOffset().LocalDateTime, null, null);

    /// Un refus du portail devient une ErreurEnvoi au message lisible.
    private static void Refuser(HttpResponseMessage reponse)
    {
        if (reponse.IsSuccessStatusCode) return;
        throw new ErreurEnvoi(reponse.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Votre session a expiré : reconnectez-vous.",
            HttpStatusCode.NotFound => "Le portail ne connaît pas cet envoi ou ce lien de dépôt (expiré, déjà utilisé ou supprimé).",
            HttpStatusCode.RequestEntityTooLarge => "La sélection dépasse la limite acceptée par le portail.",
            _ => $"Le portail a refusé l'envoi ({(int)reponse.StatusCode} {reponse.ReasonPhrase}).",
        });
    }

    private static async Task<JsonDocument> LireAsync(HttpResponseMessage reponse, CancellationToken ct)
    {
        Refuser(reponse);
        return JsonDocument.Parse(await reponse.Content.ReadAsStringAsync(ct));
    }

    /// Le corps d'une partie, lu par blocs : chaque bloc parti fait avancer la progression.
    private sealed class ContenuPartie(string chemin, Action<long> avance, CancellationToken ct) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream flux, TransportContext? contexte)
        {
            using var lu = File.OpenRead(chemin);
            var tampon = new byte[1 << 20];
            int n;
            while ((n = await lu.ReadAsync(tampon, 0, tampon.Length, ct)) > 0)
            {
                await flux.WriteAsync(tampon, 0, n, ct);
                avance(n);
            }
        }

        protected override bool TryComputeLength(out long longueur)
        {
            longueur = new FileInfo(chemin).Length;
            return true;
        }
    }
}

/// Où déposer : un lien de dépôt (Jeton, sans session) ou le compte ("" comme jeton, la session et
/// l'expiration choisie).
public sealed record LienDepot(string Jeton, long TailleMax, DateTime Expire, Session? Session, string? Expiration);

/// L'avancement d'un envoi ; Phase vaut "inventaire", "compression" ou "envoi".
public sealed class EtatEnvoi
{
    public string Phase { get; init; } = "";
    public string Etape { get; init; } = "";
    public string Detail { get; init; } = "";
    public long OctetsEnvoyes { get; init; }
    public long TotalOctets { get; init; }
}

public sealed class ResultatEnvoi
{
    public string Nom { get; init; } = "";
    public string Lien { get; init; } = "";
    public DateTime Expire { get; init; }
    public long Octets { get; init; }
    public int NbFichiers { get; init; }
    public int NbParties { get; init; }
    /// Les fichiers illisibles, non envoyés.
    public List<string> Ignores { get; init; } = [];
}

/// Un échec d'envoi dont le message, en français, est montré tel quel.
public sealed class ErreurEnvoi(string message) : Exception(message);
