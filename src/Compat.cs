#if NETFRAMEWORK
namespace System.IO
{
    /// Options du parcours d'un dossier, comme dans les .NET récents.
    public class EnumerationOptions
    {
        public bool RecurseSubdirectories { get; set; }
        public bool IgnoreInaccessible { get; set; } = true;
        public FileAttributes AttributesToSkip { get; set; } = FileAttributes.Hidden | FileAttributes.System;
    }
}

namespace System.Runtime.CompilerServices
{
    /// Nécessaire aux records et aux accesseurs init.
    internal static class IsExternalInit { }
}

namespace SelroVel
{
    /// Membres que les fichiers emploient et que .NET Framework 4.8 n'a pas.
    internal static class Compat
    {
        extension(Math)
        {
            public static double Clamp(double valeur, double min, double max) => valeur < min ? min : valeur > max ? max : valeur;
        }

        extension(TextBox champ)
        {
            /// Sans effet : la zone de texte de .NET Framework n'a pas de texte d'invite.
            public string PlaceholderText { get => ""; set { } }
        }

        extension(FolderBrowserDialog dialogue)
        {
            /// Sans effet : le dialogue de .NET Framework n'a pas de titre réglable.
            public bool UseDescriptionForTitle { get => false; set { } }
        }

        public static bool Contains(this string texte, string valeur, StringComparison comparaison) =>
            texte.IndexOf(valeur, comparaison) >= 0;

        public static Task<string> ReadAsStringAsync(this HttpContent contenu, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return contenu.ReadAsStringAsync();
        }

        /// Parcourt le dossier, et ses sous-dossiers si demandé ; un dossier illisible est sauté
        /// si demandé, un élément qui porte l'un des attributs à sauter l'est toujours.
        public static IEnumerable<FileInfo> EnumerateFiles(this DirectoryInfo dossier, string motif, EnumerationOptions options)
        {
            var aVisiter = new Stack<DirectoryInfo>();
            aVisiter.Push(dossier);
            while (aVisiter.Count > 0)
            {
                var courant = aVisiter.Pop();
                FileInfo[] fichiers;
                DirectoryInfo[] sousDossiers;
                try
                {
                    fichiers = courant.GetFiles(motif);
                    sousDossiers = options.RecurseSubdirectories ? courant.GetDirectories() : [];
                }
                catch (Exception e) when (options.IgnoreInaccessible && e is UnauthorizedAccessException or IOException) { continue; }
                foreach (var d in sousDossiers)
                    if ((d.Attributes & options.AttributesToSkip) == 0) aVisiter.Push(d);
                foreach (var f in fichiers)
                    if ((f.Attributes & options.AttributesToSkip) == 0) yield return f;
            }
        }
    }
}
#endif
