using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelroVel;

/// Session utilisateur (Microsoft 365 via Draletia IA). Les jetons sont stockés chiffrés
/// pour l'utilisateur courant Windows (DPAPI) : ils ne sont lisibles que sur ce poste,
/// par ce compte.
public sealed class Session
{
    // Même dossier que l'historique.
    private static string Fichier => Path.Combine(Historique.Dossier, "session.bin");

    /// <summary>
    /// Returns null on any failure: no file, data protected by another Windows account or other
    /// entropy, unreadable JSON, or an empty refresh token. Callers then ask for a new sign-in.
    /// </summary>
    public static Session? Charger()
    {
        try
        {
            if (!File.Exists(Fichier)) return null;
            var protege = File.ReadAllBytes(Fichier);
            var clair = ProtectedData.Unprotect(protege, Sel, DataProtectionScope.CurrentUser);
            var s = JsonSerializer.Deserialize<Session>(clair);
            return s is { RefreshToken.Length: > 0 } ? s : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites the whole file. Errors are swallowed, so callers cannot tell whether the save
    /// happened.
    /// </summary>
    public void Enregistrer()
    {
        try
        {
            Directory.CreateDirectory(Historique.Dossier);
            var clair = JsonSerializer.SerializeToUtf8Bytes(this);
            var protege = ProtectedData.Protect(clair, Sel, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(Fichier, protege);
        }
        catch
        {
            // Sans conséquence : la session sera simplement redemandée plus tard.
        }
    }

    public static void Effacer()
    {
        try
        {
            File.Delete(Fichier);
        }
        catch
        {
            // Déjà absente.
        }
    }

    /// Renouvelle le jeton d'accès à partir du jeton de renouvellement.
    public async Task<bool> RafraichirAsync(HttpClient http, CancellationToken ct)
    {
        // The wait sits outside the try so a cancelled wait never releases a slot it did not take.
        await verrou.WaitAsync(ct);
        try
        {
            // The URI is relative, so the HttpClient must have a BaseAddress.
            using var requete = new HttpRequestMessage(HttpMethod.Post, "/api/auth/token");
            requete.Headers.Add("Cookie", "refresh_token=" + RefreshToken);
            using var reponse = await http.SendAsync(requete, ct);
            // On any failure the stored tokens are left unchanged.
            if (!reponse.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync(ct));
            if (doc.RootElement.TryGetProperty("accessToken", out var jeton) &&
                jeton.GetString() is { Length: > 0 } nouveau)
            {
                AccessToken = nouveau;
                Enregistrer();
                return true;
            }
            return false;
        }
        finally
        {
            verrou.Release();
        }
    }

    /// Vérifie que la session est encore valable et remplit Nom/Email.
    /// On tente le renouvellement avant de demander une nouvelle connexion.
    public async Task<bool> VerifierAsync(HttpClient http, CancellationToken ct)
    {
        // At most two requests. The second runs only after a successful refresh on the first
        // attempt, and it uses the renewed access token.
        for (var essai = 0; essai < 2; essai++)
        {
            using var requete = new HttpRequestMessage(HttpMethod.Get, "/api/users/me");
            // Le jeton d'accès est transmis dans le cookie access_token.
            requete.Headers.Add("Cookie", "access_token=" + AccessToken);
            using var reponse = await http.SendAsync(requete, ct);
            if (reponse.IsSuccessStatusCode)
            {
                var texte = await reponse.Content.ReadAsStringAsync(ct);
                // Aucun utilisateur connecté : la réponse est vide ou « null ».
                if (string.IsNullOrWhiteSpace(texte) || texte.Trim() == "null")
                {
                    if (essai == 0 && await RafraichirAsync(http, ct)) continue;
                    return false;
                }
                using var doc = JsonDocument.Parse(texte);
                // displayName is used only when non-empty, then username, then an empty string.
                Nom = doc.RootElement.TryGetProperty("displayName", out var n) && n.GetString() is { Length: > 0 } nn
                    ? nn
                    : (doc.RootElement.TryGetProperty("username", out var u) ? u.GetString() ?? "" : "");
                Email = doc.RootElement.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "";
                Enregistrer();
                return true;
            }
            if (reponse.StatusCode == HttpStatusCode.Unauthorized && essai == 0 &&
                await RafraichirAsync(http, ct))
                continue;
            return false;
        }
        return false;
    }

    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string Nom { get; set; } = "";
    public string Email { get; set; } = "";

    // Un seul renouvellement à la fois.
    private readonly SemaphoreSlim verrou = new(1, 1);

    /// <summary>
    /// Changing this entropy makes every existing session.bin unreadable, so users must sign in
    /// again.
    /// </summary>
    private static readonly byte[] Sel = Encoding.UTF8.GetBytes("SelroVel/session/v1");
}
