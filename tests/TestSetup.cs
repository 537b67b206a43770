using System;
using System.IO;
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
}
