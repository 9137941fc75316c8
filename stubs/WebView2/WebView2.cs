// Remplaçant du contrôle WebView2 de Microsoft (Microsoft.Web.WebView2.WinForms et .Core) pour
// lancer SelroVel hors de Windows, où le runtime WebView2 n'existe pas. Ce n'est pas un navigateur :
// il n'affiche aucune page. Navigate va chercher l'adresse en HTTP en suivant les redirections,
// garde les cookies que les réponses posent, met Source sur la page atteinte et lève
// NavigationCompleted sur le fil de l'interface. Seuls les membres qu'emploient FenetreConnexion et
// Navigateur sont là. Sous Windows, le projet prend le vrai paquet Microsoft.Web.WebView2.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class WebView2RuntimeNotFoundException(string message) : Exception(message);

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            // Comme le vrai runtime, le dossier du profil est créé à l'ouverture.
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs;

    public sealed class CoreWebView2Cookie
    {
        public string Name { get; internal set; } = "";
        public string Value { get; internal set; } = "";
    }

    public sealed class CoreWebView2CookieManager
    {
        internal readonly CookieContainer Cookies = new();

        /// Les cookies gardés pour cette adresse, leurs chemins respectés.
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) =>
            Task.FromResult(Cookies.GetCookies(new Uri(uri)).Cast<Cookie>()
                .Select(c => new CoreWebView2Cookie { Name = c.Name, Value = c.Value }).ToList());
    }

    public sealed class CoreWebView2
    {
        private readonly Action<Uri> arrivee;
        // Les redirections et les cookies sont suivis à la main, comme un navigateur : un cookie
        // posé pour un autre chemin que la page (refresh_token sur /api/auth/token) est gardé.
        private readonly HttpClient http = new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });

        internal CoreWebView2(Action<Uri> arrivee) => this.arrivee = arrivee;

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; } = new();
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public async void Navigate(string uri)
        {
            // Appelé depuis le fil de l'interface : la suite y revient, l'événement aussi.
            var page = new Uri(uri);
            try
            {
                for (var saut = 0; saut < 20; saut++)
                {
                    using var requete = new HttpRequestMessage(HttpMethod.Get, page);
                    requete.Headers.Add("Cookie", CookieManager.Cookies.GetCookieHeader(page));
                    using var reponse = await http.SendAsync(requete);
                    if (reponse.Headers.TryGetValues("Set-Cookie", out var poses))
                        foreach (string pose in poses)
                        {
                            string[] morceaux = pose.Split(';');
                            string[] nomValeur = morceaux[0].Split(new[] { '=' }, 2);
                            string chemin = morceaux.Skip(1).Select(m => m.Trim()).FirstOrDefault(m => m.StartsWith("Path=", StringComparison.OrdinalIgnoreCase))?.Substring(5) ?? "/";
                            CookieManager.Cookies.Add(new Cookie(nomValeur[0].Trim(), nomValeur.Length > 1 ? nomValeur[1].Trim() : "", chemin, page.Host));
                        }
                    if ((int)reponse.StatusCode is >= 300 and < 400 && reponse.Headers.Location is { } suite)
                    {
                        page = new Uri(page, suite);
                        continue;
                    }
                    break;
                }
            }
            catch (HttpRequestException) { }
            arrivee(page);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// Un simple contrôle WinForms vide : aucune page n'y est dessinée.
    public class WebView2 : System.Windows.Forms.Control
    {
        public Uri? Source { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(u => Source = u);
            return Task.CompletedTask;
        }
    }
}
