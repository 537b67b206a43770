using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Xunit;

// Les tests partagent l'état statique du programme (réglages, file, fenêtres) : un à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Obdara.Tests
{
    static class TestSetup
    {
        /// <summary>Un dossier de configuration (ApplicationData, ~/.config sous Mono) propre aux tests.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            string dir = Path.Combine(Path.GetTempPath(), "obdara-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            // Mono lit le chemin du registre une fois, à la première lecture (MainForm en fait une) :
            // celui de stubs/vlc (VlcTests) doit donc être choisi avant tout test
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
        }

        /// <summary>Un dossier temporaire vide pour un test.</summary>
        internal static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "obdara-t-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Fenêtre principale pilotée comme par l'utilisateur : touches, clics, attente bornée.</summary>
    static class Gui
    {
        internal static bool Pump(Func<bool> done)
        {
            var end = DateTime.Now.AddSeconds(15);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            return done();
        }

        internal static IEnumerable<Control> Descendants(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));

        internal static T Field<T>(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }

        internal static MainForm Main(params string[] paths)
        {
            Settings.Set("UpdateCheck", false);
            var form = new MainForm(paths);
            form.Show();
            Assert.True(Pump(() => Active(form)?.CurrentPath == paths[0]));
            return form;
        }

        internal static FilePane Active(MainForm form) => Field<FilePane>(form, "_active");

        /// <summary>Un raccourci, comme Windows le passe à la fenêtre.</summary>
        internal static void Key(MainForm form, Keys keys)
        {
            var msg = Message.Create(form.Handle, 0x100, IntPtr.Zero, IntPtr.Zero);
            typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { msg, keys });
        }

        /// <summary>Un clic gauche en un point du contrôle (WM_LBUTTONDOWN puis WM_LBUTTONUP).</summary>
        internal static void Click(Control c, Point p) => Mouse(c, p, 0x201, 0x202);

        /// <summary>Des messages de souris en un point du contrôle, bouton gauche enfoncé pour
        /// WM_LBUTTONDOWN (0x201) et WM_LBUTTONDBLCLK (0x203).</summary>
        internal static void Mouse(Control c, Point p, params int[] messages)
        {
            var wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            var at = (IntPtr)((p.Y << 16) | p.X);
            foreach (int m in messages)
                wndProc.Invoke(c, new object[] { Message.Create(c.Handle, m, (IntPtr)(m == 0x201 || m == 0x203 ? 1 : 0), at) });
        }
    }
}
