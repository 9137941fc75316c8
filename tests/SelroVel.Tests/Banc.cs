using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelroVel.Tests;

/// Le portail de remplacement, lancé une fois pour tous les tests, et un dossier de SelroVel à part.
internal static class Banc
{
    public static readonly string Dossier = Path.Combine(Path.GetTempPath(), "selrovel-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly Draletia.Portail Portail;

    static Banc()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dossier, "donnees"));
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        int port = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        // Parties de 400 octets : trois fichiers de 300 octets donnent trois parties.
        Portail = new Draletia.Portail(port, Path.Combine(Dossier, "portail"), 400);
        Environment.SetEnvironmentVariable("DRALETIA_PORTAIL", Portail.Adresse);
        var fil = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var (action, fin) in AFaire.GetConsumingEnumerable())
                try { action(); fin.SetResult(true); } catch (Exception e) { fin.SetException(e); }
        }) { IsBackground = true };
        fil.SetApartmentState(ApartmentState.STA);
        fil.Start();
    }

    /// Un Envoyeur tourné vers le portail de remplacement.
    public static Envoyeur NouvelEnvoyeur() => Portail is null ? null! : new Envoyeur();

    // WinForms sous Mono n'a qu'un fil d'interface : toutes les actions des tests y passent, dans l'ordre.
    private static readonly BlockingCollection<(Action Action, TaskCompletionSource<bool> Fin)> AFaire = new();

    /// Exécute l'action sur le fil d'interface des tests, comme le programme.
    public static void Ui(Action action)
    {
        var fin = new TaskCompletionSource<bool>();
        AFaire.Add((action, fin));
        fin.Task.GetAwaiter().GetResult();
    }

    /// Fait tourner la boucle de l'interface jusqu'à ce que la condition tienne (30 s au plus).
    public static void Attendre(Func<bool> condition)
    {
        var fin = DateTime.Now.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.Now < fin, "délai dépassé");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static T Attendre<T>(Task<T> tache)
    {
        Attendre(() => tache.IsCompleted);
        return tache.GetAwaiter().GetResult();
    }

    /// Connexion par la fenêtre de connexion, comme « Se connecter avec Microsoft 365 ».
    public static Session Connecter()
    {
        Session? session = null;
        Ui(() =>
        {
            using var fenetre = new FenetreConnexion();
            Assert.Equal(DialogResult.OK, fenetre.ShowDialog());
            session = fenetre.Resultat;
        });
        return session!;
    }

    public static T Champ<T>(object objet, string nom) =>
        (T)objet.GetType().GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(objet)!;

    /// Comme un dossier ou des fichiers choisis dans la fenêtre.
    public static void Choisir(FenetrePrincipale f, string chemin) =>
        typeof(FenetrePrincipale).GetMethod("Choisir", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(f, [new List<string> { chemin }]);

    /// La progression relevée sur le fil de l'envoi, sans délai.
    public sealed class Releve(Action<EtatEnvoi> action) : IProgress<EtatEnvoi>
    {
        public void Report(EtatEnvoi etat) => action(etat);
    }

    /// Un dossier « Plans » : a.txt et sous/b.txt, sous/c.txt, de 300 octets chacun.
    public static string Plans()
    {
        string plans = Path.Combine(Dossier, Guid.NewGuid().ToString("N"), "Plans");
        Directory.CreateDirectory(Path.Combine(plans, "sous"));
        foreach (string f in new[] { "a.txt", "sous/b.txt", "sous/c.txt" })
            File.WriteAllText(Path.Combine(plans, f), new string(f[0], 300));
        return plans;
    }
}
