// Remplaçant du portail de transfert Draletia IA, qu'on ne peut pas avoir ici. Il joue aussi la
// connexion Microsoft 365 : son unique utilisateur de test est connecté d'emblée. Il sert l'API de
// PROTOCOLE.md avec un vrai travail : jetons émis, renouvelés et révoqués, liens de dépôt,
// transferts dont les parties sont gardées sur disque, pages de téléchargement. Jetons, liens et
// transferts restent en mémoire. Démarrage : Portail [port] [dossier des données] [taille de partie].
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Draletia;

public sealed class Portail : IDisposable
{
    /// Limite du compte de test et des liens de dépôt, en octets.
    public const long TailleMaxCompte = 100_000_000_000, TailleMaxDepot = 50_000_000_000;

    private readonly HttpListener ecoute = new();
    private readonly string dossier;
    private readonly long taillePartie;
    private readonly object verrou = new();
    // Jeton d'accès → jeton de renouvellement dont il vient ; jetons de renouvellement valides.
    private readonly Dictionary<string, string> acces = new();
    private readonly HashSet<string> renouvellements = new();
    private readonly Dictionary<string, LienDepot> liens = new();
    private readonly Dictionary<string, Transfert> transferts = new();

    public string Adresse { get; }

    public Portail(int port, string dossier, long taillePartie)
    {
        Adresse = $"http://localhost:{port}";
        this.dossier = dossier;
        this.taillePartie = taillePartie;
        Directory.CreateDirectory(dossier);
        ecoute.Prefixes.Add(Adresse + "/");
        ecoute.Start();
        _ = Task.Run(EcouterAsync);
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        string dossier = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "portail-draletia");
        long taille = args.Length > 2 ? long.Parse(args[2]) : 2_000_000_000;
        using var portail = new Portail(port, dossier, taille);
        Console.WriteLine($"Portail de remplacement sur {portail.Adresse} (données : {dossier}, parties de {taille} octets).");
        Console.WriteLine("Commandes : « revoquer acces » révoque les jetons d'accès, « revoquer tout » aussi ceux de renouvellement.");
        while (Console.ReadLine() is { } ligne)
            if (ligne.Trim().StartsWith("revoquer")) portail.Revoquer(ligne.Contains("tout"));
        Thread.Sleep(Timeout.Infinite);
    }

    /// Révoque tous les jetons d'accès émis, et ceux de renouvellement si tout est vrai.
    public void Revoquer(bool tout)
    {
        lock (verrou)
        {
            acces.Clear();
            if (tout) renouvellements.Clear();
        }
    }

    public void Dispose() => ecoute.Close();

    private async Task EcouterAsync()
    {
        while (ecoute.IsListening)
        {
            HttpListenerContext contexte;
            try { contexte = await ecoute.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() =>
            {
                try { Traiter(contexte.Request, contexte.Response); }
                catch (Exception e) { Repondre(contexte.Response, 500, new { error = e.Message }); }
            });
        }
    }

    private void Traiter(HttpListenerRequest requete, HttpListenerResponse reponse)
    {
        string[] p = requete.Url!.AbsolutePath.Trim('/').Split('/');
        // Le modèle « api/transfers/*/complete » : * prend n'importe quel segment.
        bool Route(string methode, string modele) => requete.HttpMethod == methode &&
            modele.Split('/') is var m && m.Length == p.Length && m.Zip(p, (a, b) => a == "*" || a == b).All(x => x);
        switch (p)
        {
            case var _ when Route("GET", "api/oauth/auth/microsoft"):
                Rediriger(reponse, "/api/oauth/callback/microsoft");
                return;
            case var _ when Route("GET", "api/oauth/callback/microsoft"):
                string jetonAcces = Jeton(), jetonRenouvellement = Jeton();
                lock (verrou) { acces[jetonAcces] = jetonRenouvellement; renouvellements.Add(jetonRenouvellement); }
                reponse.Headers.Add("Set-Cookie", $"access_token={jetonAcces}; Path=/");
                reponse.Headers.Add("Set-Cookie", $"refresh_token={jetonRenouvellement}; Path=/api/auth/token");
                Rediriger(reponse, "/");
                return;
            case var _ when Route("GET", ""):
                Page(reponse, "<h1>Draletia IA — transfert</h1><p>Vous êtes connecté.</p>");
                return;
            case var _ when Route("POST", "api/auth/token"):
                string? ancien = Cookie(requete, "refresh_token");
                lock (verrou)
                {
                    if (ancien is null || !renouvellements.Contains(ancien)) { Repondre(reponse, 401, null); return; }
                    string nouveau = Jeton();
                    acces[nouveau] = ancien;
                    Repondre(reponse, 200, new { accessToken = nouveau });
                }
                return;
            case var _ when Route("GET", "api/users/me"):
                if (Cookie(requete, "access_token") is null) { Repondre(reponse, 200, null); return; }
                if (!Connecte(requete)) { Repondre(reponse, 401, null); return; }
                Repondre(reponse, 200, new { displayName = "Camille Martin", username = "cmartin", email = "camille.martin@draletia-ia.example" });
                return;
            case var _ when Route("POST", "api/auth/signOut"):
                lock (verrou)
                    if (Cookie(requete, "access_token") is { } jeton && acces.TryGetValue(jeton, out var source))
                    {
                        renouvellements.Remove(source);
                        foreach (var j in acces.Where(a => a.Value == source).Select(a => a.Key).ToList()) acces.Remove(j);
                    }
                Repondre(reponse, 204, null);
                return;
            case var _ when Route("GET", "api/transfers/limits"):
                Repondre(reponse, 200, new { maxSize = TailleMaxCompte });
                return;
            case var _ when Route("GET", "api/uploadLinks/*"):
                lock (verrou)
                    if (liens.TryGetValue(p[2], out var lien) && lien.Valable) Repondre(reponse, 200, lien.Json());
                    else Repondre(reponse, 404, null);
                return;
            case var _ when Route("GET", "api/uploadLinks"):
                if (!Connecte(requete)) { Repondre(reponse, 401, null); return; }
                lock (verrou) Repondre(reponse, 200, liens.Values.Select(l => new { token = l.Jeton, maxSize = l.TailleMax, expiresAt = l.Expire, used = l.Utilise }).ToList());
                return;
            case var _ when Route("POST", "api/uploadLinks"):
                if (!Connecte(requete)) { Repondre(reponse, 401, null); return; }
                if (Jours(Corps(requete).GetProperty("expiration").GetString()) is not { } jours) { Repondre(reponse, 400, null); return; }
                var nouveauLien = new LienDepot(Jeton(), TailleMaxDepot, DateTime.UtcNow.AddDays(jours));
                lock (verrou) liens[nouveauLien.Jeton] = nouveauLien;
                Repondre(reponse, 201, nouveauLien.Json());
                return;
            case var _ when Route("POST", "api/transfers"):
                CreerTransfert(requete, reponse);
                return;
            case var _ when Route("PUT", "api/transfers/*/parts/*"):
                Transfert? t;
                lock (verrou) transferts.TryGetValue(p[2], out t);
                if (t is null || !int.TryParse(p[4], out int n) || n < 1) { Repondre(reponse, 404, null); return; }
                Directory.CreateDirectory(Path.Combine(dossier, t.Id));
                using (var fichier = File.Create(Path.Combine(dossier, t.Id, n + ".zip"))) requete.InputStream.CopyTo(fichier);
                Repondre(reponse, 204, null);
                return;
            case var _ when Route("POST", "api/transfers/*/complete"):
                Terminer(p[2], requete, reponse);
                return;
            case var _ when Route("GET", "s/*") || Route("GET", "s/*/*"):
                Telecharger(p, reponse);
                return;
            default:
                Repondre(reponse, 404, null);
                return;
        }
    }

    private void CreerTransfert(HttpListenerRequest requete, HttpListenerResponse reponse)
    {
        JsonElement corps = Corps(requete);
        long taille = corps.GetProperty("size").GetInt64();
        DateTime expire;
        string? jetonDepot = corps.TryGetProperty("uploadToken", out var u) ? u.GetString() : null;
        lock (verrou)
        {
            if (jetonDepot is not null)
            {
                // Un envoi par lien de dépôt : le lien doit être connu, inutilisé et non expiré.
                if (!liens.TryGetValue(jetonDepot, out var lien) || !lien.Valable) { Repondre(reponse, 404, null); return; }
                if (taille > lien.TailleMax) { Repondre(reponse, 413, null); return; }
                expire = lien.Expire;
            }
            else
            {
                if (!Connecte(requete)) { Repondre(reponse, 401, null); return; }
                if (taille > TailleMaxCompte) { Repondre(reponse, 413, null); return; }
                if (Jours(corps.TryGetProperty("expiration", out var e) ? e.GetString() : null) is not { } jours) { Repondre(reponse, 400, null); return; }
                expire = DateTime.UtcNow.AddDays(jours);
            }
            var t = new Transfert(Jeton(), corps.GetProperty("name").GetString() ?? "", corps.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "", expire, jetonDepot);
            transferts[t.Id] = t;
            Repondre(reponse, 201, new { id = t.Id, partSize = taillePartie });
        }
    }

    private void Terminer(string id, HttpListenerRequest requete, HttpListenerResponse reponse)
    {
        int parties = Corps(requete).GetProperty("parts").GetInt32();
        lock (verrou)
        {
            if (!transferts.TryGetValue(id, out var t)) { Repondre(reponse, 404, null); return; }
            // Toutes les parties annoncées doivent être arrivées.
            if (Enumerable.Range(1, parties).Any(n => !File.Exists(Path.Combine(dossier, id, n + ".zip")))) { Repondre(reponse, 400, null); return; }
            if (t.JetonDepot is { } jeton && liens.TryGetValue(jeton, out var lien)) lien.Utilise = true;
            t.Parties = parties;
            Repondre(reponse, 200, new { link = Adresse + "/s/" + id, expiresAt = t.Expire });
        }
    }

    private void Telecharger(string[] p, HttpListenerResponse reponse)
    {
        Transfert? t;
        lock (verrou) transferts.TryGetValue(p[1], out t);
        if (t is not { Parties: > 0 }) { Repondre(reponse, 404, null); return; }
        if (p.Length == 2)
        {
            var liste = string.Concat(Enumerable.Range(1, t.Parties).Select(n => $"<li><a href=\"/s/{t.Id}/{n}\">Partie {n}</a></li>"));
            Page(reponse, $"<h1>{WebUtility.HtmlEncode(t.Nom)}</h1><p>{WebUtility.HtmlEncode(t.Message)}</p><ul>{liste}</ul>");
            return;
        }
        string chemin = Path.Combine(dossier, t.Id, (int.TryParse(p[2], out int n) ? n : 0) + ".zip");
        if (!File.Exists(chemin)) { Repondre(reponse, 404, null); return; }
        reponse.ContentType = "application/zip";
        using (var fichier = File.OpenRead(chemin))
        {
            reponse.ContentLength64 = fichier.Length;
            fichier.CopyTo(reponse.OutputStream);
        }
        reponse.Close();
    }

    // ------------------------------------------------------------------ outils

    private bool Connecte(HttpListenerRequest requete)
    {
        lock (verrou) return Cookie(requete, "access_token") is { } jeton && acces.ContainsKey(jeton);
    }

    private static int? Jours(string? expiration) => expiration switch { "7-days" => 7, "30-days" => 30, "90-days" => 90, _ => null };

    private static string Jeton()
    {
        var octets = new byte[18];
        using (var hasard = RandomNumberGenerator.Create()) hasard.GetBytes(octets);
        return Convert.ToBase64String(octets).Replace('+', '-').Replace('/', '_');
    }

    private static string? Cookie(HttpListenerRequest requete, string nom) =>
        (requete.Headers["Cookie"] ?? "").Split(';').Select(c => c.Trim().Split(new[] { '=' }, 2))
            .FirstOrDefault(c => c.Length == 2 && c[0] == nom)?[1];

    private static JsonElement Corps(HttpListenerRequest requete)
    {
        using var lecteur = new StreamReader(requete.InputStream, Encoding.UTF8);
        return JsonDocument.Parse(lecteur.ReadToEnd()).RootElement;
    }

    private static void Rediriger(HttpListenerResponse reponse, string adresse)
    {
        reponse.StatusCode = 302;
        reponse.RedirectLocation = adresse;
        reponse.Close();
    }

    private static void Page(HttpListenerResponse reponse, string corps) =>
        Ecrire(reponse, 200, "text/html; charset=utf-8", $"<!doctype html><meta charset=\"utf-8\"><title>Draletia IA</title>{corps}");

    private static void Repondre(HttpListenerResponse reponse, int code, object? json) =>
        Ecrire(reponse, code, "application/json", code == 204 ? null : JsonSerializer.Serialize(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    private static void Ecrire(HttpListenerResponse reponse, int code, string type, string? texte)
    {
        reponse.StatusCode = code;
        if (texte is not null)
        {
            byte[] octets = Encoding.UTF8.GetBytes(texte);
            reponse.ContentType = type;
            reponse.ContentLength64 = octets.Length;
            reponse.OutputStream.Write(octets, 0, octets.Length);
        }
        reponse.Close();
    }

    private sealed class LienDepot(string jeton, long tailleMax, DateTime expire)
    {
        public string Jeton => jeton;
        public long TailleMax => tailleMax;
        public DateTime Expire => expire;
        public bool Utilise { get; set; }
        public bool Valable => !Utilise && Expire > DateTime.UtcNow;
        public object Json() => new { token = jeton, maxSize = tailleMax, expiresAt = expire };
    }

    private sealed class Transfert(string id, string nom, string message, DateTime expire, string? jetonDepot)
    {
        public string Id => id;
        public string Nom => nom;
        public string Message => message;
        public DateTime Expire => expire;
        public string? JetonDepot => jetonDepot;
        public int Parties { get; set; }
    }
}
