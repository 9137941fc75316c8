using System.IO;
using Microsoft.Web.WebView2.Core;

namespace SelroVel;

/// Le profil web de la fenêtre de connexion : ses cookies gardent la session Microsoft.
internal static class Navigateur
{
    public static string Profil => Path.Combine(Historique.Dossier, "profil-web");

    public static Task<CoreWebView2Environment> EnvironnementAsync() => CoreWebView2Environment.CreateAsync(null, Profil);
}
