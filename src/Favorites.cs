using System;
using System.Linq;
using System.Collections.Generic;

namespace Obdara
{
    /// <summary>
    /// Favoris du Filer.
    ///
    /// Manuels : liste de chemins conservée dans les réglages.
    ///
    /// Intelligents : chemin + nombre de visites, conservés dans les réglages
    /// au fil de l'eau, taille bornée.
    /// </summary>
    static class Favorites
    {
        /// <summary>
        /// Control characters cannot appear in Windows paths, so neither separator collides with
        /// path text.
        /// </summary>
        private const char Sep = '\x1F';                     // jamais dans un chemin
        private const char Kv = '\x1E';
        private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;

        /// <summary>Favoris manuels dans l'ordre d'ajout.</summary>
        public static List<string> Manual
        {
            get
            {
                string raw = Settings.Get("Favorites", null) ?? "";
                // Empty pieces are dropped, including the single one an empty setting yields.
                return raw.Split(Sep).Where(s => s.Length > 0).ToList();
            }
        }

        public static bool IsManual(string path) { return Manual.Contains(path, Cmp); }

        public static void Toggle(string path)
        {
            List<string> l = Manual;
            // Every case-insensitive match is removed, and the path is added only when none was
            // present.
            if (l.RemoveAll(p => Cmp.Equals(p, path)) == 0) l.Add(path);
            Settings.Set("Favorites", string.Join(Sep.ToString(), l));
        }

        // ---- intelligents ----

        private static Dictionary<string, int> Visits()
        {
            Dictionary<string, int> d = new Dictionary<string, int>(Cmp);
            string raw = Settings.Get("Visits", null) ?? "";
            foreach (string rec in raw.Split(Sep))
            {
                int x = rec.LastIndexOf(Kv);                 // path + sep + count
                int n;
                // x > 0 rejects records with no separator or an empty path. Zero, negative or
                // unreadable counts are dropped.
                if (x > 0 && int.TryParse(rec.Substring(x + 1), out n) && n > 0)
                    d[rec.Substring(0, x)] = n;
            }
            return d;
        }

        private static void Save(Dictionary<string, int> d)
        {
            Settings.Set("Visits", string.Join(Sep.ToString(), d.Select(kv => kv.Key + Kv + kv.Value)));
        }

        /// <summary>Tient le journal des visites a jour.  Borné : au-delà de
        /// <see cref="MaxTracked"/> dossiers, on ne garde que la moitié la plus visitée.</summary>
        private const int MaxTracked = 200;

        public static void Visit(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            Dictionary<string, int> d = Visits();
            int n;
            d.TryGetValue(path, out n);
            d[path] = n + 1;
            // At 201 entries only the 100 most visited are kept.
            if (d.Count > MaxTracked)
                d = d.OrderByDescending(kv => kv.Value).Take(MaxTracked / 2)
                     .ToDictionary(kv => kv.Key, kv => kv.Value, Cmp);
            // The folder just visited may have been trimmed away. It comes back with a count of 1
            // so it is not lost.
            if (!d.ContainsKey(path)) d[path] = 1;
            Save(d);
        }

        /// <summary>Les <paramref name="n"/> dossiers les plus visites, plus visites d'abord.</summary>
        public static List<KeyValuePair<string, int>> Top(int n)
        {
            // Equal counts are ordered by path, case-insensitively, so the order stays the same
            // between calls.
            return Visits().OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, Cmp)
                           .Take(n).ToList();
        }

        public static void ClearSmart() { Settings.Set("Visits", ""); }
    }
}
