using System.Globalization;

namespace SelroVel;

/// Tailles et durées écrites en français : « 18,6 Go », « 84 Mo », « 4 min ».
internal static class Format
{
    private static readonly CultureInfo Francais = CultureInfo.GetCultureInfo("fr-FR");
    private static readonly string[] Unites = ["o", "Ko", "Mo", "Go", "To"];

    /// Unités décimales : 1 Go = 1 000 000 000 octets.
    public static string Taille(double octets)
    {
        int i = 0;
        while (octets >= 1000 && i < Unites.Length - 1) { octets /= 1000; i++; }
        return octets.ToString(i > 0 && octets < 100 ? "0.#" : "0", Francais) + " " + Unites[i];
    }

    public static string Duree(double secondes)
    {
        if (secondes < 60) return $"{Math.Max(1, Math.Ceiling(secondes))} s";
        if (secondes < 3600) return $"{Math.Round(secondes / 60)} min";
        var t = TimeSpan.FromSeconds(secondes);
        return $"{(int)t.TotalHours} h {t.Minutes:00}";
    }
}
