using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

namespace Obdara;

internal static class Program
{
    // DLL incluses dans l'exécutable (ressources deps.*.dll compressées en
    // gzip) : SharpCompress est chargé dans le processus même
    private static readonly Dictionary<string, Assembly> _loaded = new Dictionary<string, Assembly>();

    [STAThread]
    private static int Main(string[] args)
    {
        // Résolveur posé d'abord : SharpCompress est lié paresseusement,
        // il ne charge que sur les chemins qui en ont besoin
        AppDomain.CurrentDomain.AssemblyResolve += LoadEmbedded;

        // Les exceptions non gérées (ex. sur un thread de travail) sont
        // signalées avant la sortie du processus
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Report(e.ExceptionObject as Exception);
        // This must be set before any window is created; it routes UI-thread exceptions to
        // ThreadException.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) => Report(e.Exception);
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The factor is read once, before any form is built: 144 dpi gives 1.5.
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
                Ui.Scale = g.DpiX / 96f;   // géométrie en pixels DIP
            Settings.Load();
            Lang.En = Settings.GetBool("English", false);
            if (Environment.GetEnvironmentVariable("OBDARA_ASKPASS") == "1")
            {
                // Fenêtre de mot de passe demandée par OpenSSH : ne charge
                // pas le reste du programme
                Ui.Dark = Settings.GetBool("Dark", false);
                // The arguments are joined with spaces into one string, and the result becomes the
                // exit code.
                return AskPass.Run(string.Join(" ", args));
            }
            if (args.Length == 1 && args[0] == "--desktop")
            {
                // Processus agent du lancement au bureau
                DesktopLaunch.RunAgent();
                return 0;
            }
            Archives.CleanTemp();
            FileSearch.SystemFilter = WindowsFilter.Contains;   // index de Windows pour la recherche
            if (DesktopLaunch.Enabled) DesktopLaunch.Start();
            Ui.Dark = Settings.GetBool("Dark", false);
            Ui.Explorer = Settings.Get("Look", null) == "Explorer"
                || Environment.GetEnvironmentVariable("OBDARA_LOOK") == "Explorer";
            Application.Run(new MainForm(args));
        }
        catch (Exception ex) { Report(ex); return 1; }
        return 0;
    }

    private static Assembly LoadEmbedded(object sender, ResolveEventArgs e)
    {
        // Only the simple name is used, so any requested version resolves to the one embedded
        // copy.
        string name = new AssemblyName(e.Name).Name;
        // The lock makes concurrent resolutions load each assembly once. Loading the same bytes
        // twice gives two distinct assemblies whose types don't match.
        lock (_loaded)
        {
            if (_loaded.TryGetValue(name, out var done)) return done;
            using (var stream = typeof(Program).Assembly.GetManifestResourceStream("deps." + name + ".dll"))
            {
                // Returning null lets the runtime report the load failure as usual.
                if (stream == null) return null;
                using (var gz = new GZipStream(stream, CompressionMode.Decompress))
                using (var ms = new MemoryStream())
                {
                    gz.CopyTo(ms);
                    return _loaded[name] = Assembly.Load(ms.ToArray());
                }
            }
        }
    }

    // Détail ajouté à un fichier du dossier temporaire, résumé à l'écran
    internal static void Report(Exception ex)
    {
        if (ex == null) return;
        string path = Path.Combine(Path.GetTempPath(), "Obdara-erreur.txt");
        try
        {
            File.AppendAllText(path, DateTime.Now.ToString() + Environment.NewLine + ex
                + Environment.NewLine + Environment.NewLine);
        }
        catch { }
        try
        {
            // The summary is shown even if the log write failed. Its own failure is ignored
            // because Report also runs from worker threads and during shutdown.
            MessageBox.Show(ex.GetType().Name + " : " + ex.Message
                + "\n\nDétails enregistrés dans :\n" + path,
                "Obdara — erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch { }
    }
}
