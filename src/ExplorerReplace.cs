using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Obdara
{
    /// <summary>
    /// Double-cliquer un dossier ou un lecteur ouvre Obdara au lieu d'une fenêtre de
    /// l'Explorateur.
    ///
    /// Les verbes « open » des dossiers et des lecteurs reçoivent notre ligne de commande,
    /// dans HKCU seulement.  La désactivation supprime ces verbes de HKCU, ce qui rend la
    /// main au réglage de Windows.
    /// </summary>
    static class ExplorerReplace
    {
        public static bool Enabled
        {
            get
            {
                // Only the Directory key is checked, and only for the text "Obdara" in its
                // command.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Roots[0] + @"\command"))
                    return ((k == null ? null : k.GetValue(null)) as string ?? "").Contains("Obdara");
            }
        }

        public static void Set(bool on)
        {
            // "%1" is quoted so paths with spaces arrive as one argument. Disabling removes the
            // whole open key under HKCU, and a missing key is not an error.
            foreach (string root in Roots)
                if (on)
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(root + @"\command"))
                        k.SetValue(null, "\"" + Application.ExecutablePath + "\" \"%1\"");
                else
                    Registry.CurrentUser.DeleteSubKeyTree(root, false);
        }

        private static readonly string[] Roots =
        {
            @"Software\Classes\Directory\shell\open",
            @"Software\Classes\Drive\shell\open",
        };
    }
}
