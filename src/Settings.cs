using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Obdara
{
    /// <summary>
    /// Réglages du programme : une ligne « clé=valeur » par réglage, dans un fichier texte du
    /// dossier de configuration (ApplicationData\Obdara). Les valeurs sont gardées en texte.
    /// </summary>
    static class Settings
    {
        private static readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obdara", "settings.txt");

        public static void Load()
        {
            lock (_values)
            {
                _values.Clear();
                // Fichier absent ou illisible : les valeurs par défaut s'appliquent
                try
                {
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) _values[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        public static void Save()
        {
            var lines = new List<string>();
            lock (_values)
                foreach (var kv in _values) lines.Add(kv.Key + "=" + kv.Value);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, lines);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>Valeur texte, ou def (null par défaut) quand la clé manque.</summary>
        public static string Get(string key, string def = null)
        {
            lock (_values) return _values.TryGetValue(key, out string v) ? v : def;
        }

        public static bool GetBool(string key, bool def) => bool.TryParse(Get(key), out bool b) ? b : def;

        public static int GetInt(string key, int def) =>
            int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : def;

        /// <summary>Une valeur null retire la clé.</summary>
        public static void Set(string key, object value)
        {
            lock (_values)
            {
                if (value == null) _values.Remove(key);
                else _values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
