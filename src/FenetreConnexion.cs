using Microsoft.Web.WebView2.WinForms;

namespace SelroVel;

/// Fenêtre de connexion : le portail s'occupe de l'authentification Microsoft.
/// Quand le portail revient sur son domaine hors de /api/oauth, on récupère
/// les jetons dans les cookies.
internal sealed class FenetreConnexion : Form
{
    /// Session ouverte, ou null si l'utilisateur a fermé la fenêtre avant.
    public Session? Resultat { get; private set; }

    private readonly WebView2 vue = new() { Dock = DockStyle.Fill };
    private readonly Label attente = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Text = "Ouverture de la connexion Microsoft…",
        Font = Charte.Police(11),
        ForeColor = Charte.Gris,
    };

    public FenetreConnexion()
    {
        Text = "SelroVel — connexion";
        AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(520, 680);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        BackColor = Color.White;
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Controls.Add(vue);
        // Added last and brought to front, the label covers the web view until navigation starts.
        Controls.Add(attente);
        attente.BringToFront();
        // Started on Shown, so the form is already on screen when an error message box uses it as
        // owner.
        Shown += async (_, _) => await DemarrerAsync();
    }

    private async Task DemarrerAsync()
    {
        try
        {
            await vue.EnsureCoreWebView2Async(await Navigateur.EnvironnementAsync());
            vue.CoreWebView2.Settings.AreDevToolsEnabled = false;
            vue.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Subscribed before Navigate so the first completed navigation is not missed. The
            // handler runs for every navigation, including redirects.
            vue.CoreWebView2.NavigationCompleted += async (_, _) => await VerifierFinAsync();
            vue.CoreWebView2.Navigate(Envoyeur.Portail + "/api/oauth/auth/microsoft");
            attente.Visible = false;
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(this,
                "Le composant WebView2 de Microsoft est absent de ce poste. Installez « Microsoft Edge WebView2 Runtime », puis réessayez.",
                "SelroVel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
        }
        catch (Exception exc)
        {
            MessageBox.Show(this, "La fenêtre de connexion n'a pas pu s'ouvrir : " + exc.Message,
                "SelroVel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
        }
    }

    /// Après la connexion Microsoft, le portail revient sur son domaine
    /// avec les jetons déjà posés dans les cookies. On ignore les pages /api/oauth.
    private async Task VerifierFinAsync()
    {
        var source = vue.Source;
        if (source is null) return;
        // Only pages on the portal host count. Microsoft sign-in pages are skipped.
        var hote = new Uri(Envoyeur.Portail).Host;
        if (!source.Host.Equals(hote, StringComparison.OrdinalIgnoreCase)) return;
        // /api/oauth pages are skipped even on the portal host.
        if (source.AbsolutePath.StartsWith("/api/oauth", StringComparison.OrdinalIgnoreCase)) return;

        // Cookies posés par le portail pour ce domaine.
        var cookies = await vue.CoreWebView2.CookieManager.GetCookiesAsync(Envoyeur.Portail + "/api/auth/token");
        // Cookies are read for the token URL, so those scoped to /api/auth/token are included.
        var access = cookies.FirstOrDefault(c => c.Name == "access_token")?.Value;
        var refresh = cookies.FirstOrDefault(c => c.Name == "refresh_token")?.Value;

        // Both tokens are required. With one missing, the window stays open for the next
        // navigation unless the portal shows its error page.
        if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh))
        {
            // Le portail nous ramène à sa page de connexion après un refus de compte.
            if (source.AbsolutePath.StartsWith("/auth", StringComparison.OrdinalIgnoreCase) &&
                source.Query.Contains("error", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this,
                    "La connexion a été refusée. Seuls les comptes Microsoft 365 autorisés peuvent utiliser SelroVel.",
                    "SelroVel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
            }
            return;
        }

        Resultat = new Session { AccessToken = access, RefreshToken = refresh };
        // Set before Close so ShowDialog returns OK. Resultat stays null on every other exit.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// Retire la session du portail (si joignable), puis efface la session locale
    /// et le profil web.
    public static async Task DeconnecterAsync(HttpClient http, Session? s)
    {
        // The sign-out response is not checked and network errors are swallowed, so local data is
        // cleared in every case.
        if (s is not null)
        {
            try
            {
                using var requete = new HttpRequestMessage(HttpMethod.Post, "/api/auth/signOut");
                requete.Headers.Add("Cookie", "access_token=" + s.AccessToken);
                using var reponse = await http.SendAsync(requete);
            }
            catch { /* hors ligne : on efface localement quand même */ }
        }
        Session.Effacer();
        // Deleting the web profile also drops the browser cookies. Any failure here is ignored.
        try { Directory.Delete(Navigateur.Profil, recursive: true); } catch { }
    }
}
