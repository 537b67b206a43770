/*
 * Keeps a most-recent-first list of up to 25 paths in one settings string, joined by the '\x1F'
 * character. Each read parses that string again, and Add removes an existing copy of the path
 * before putting it at the front.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obdara
{
    // Historique persistant des chemins, le plus récent en tête.
    internal static class PathHistory
    {
        const char Sep = '\x1F';
        const int Max = 25;

        static StringComparison Cmp
        {
            // Paths compare case-insensitively when the separator is a backslash.
            get { return Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; }
        }

        public static List<string> Items
        {
            get
            {
                return (Settings.Get("History", null) ?? "").Split(new[] { Sep }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        public static void Add(string path)
        {
            List<string> l = Items;
            l.RemoveAll(p => string.Equals(p, path, Cmp));
            l.Insert(0, path);
            // Example: a 26th entry drops the oldest path.
            if (l.Count > Max) l.RemoveRange(Max, l.Count - Max);
            Settings.Set("History", string.Join(Sep.ToString(), l));
        }

        public static void Clear() { Settings.Set("History", ""); }
    }
}
