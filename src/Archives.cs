/*
 * Turns archive files into browsable folders: Split finds where a real path enters an archive,
 * List reads every entry once into flat items, Children picks one level from them, and Extract
 * writes chosen entries to disk. Compressed tars are read as a forward-only stream, and other
 * formats are opened as random-access archives. List keeps only the most recent listing, keyed by
 * file path and UTC write time, in static fields shared across threads under one lock. Every inner
 * path goes through Norm, so keys stay comparable between List, Children and Extract.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Readers;

namespace Obdara
{
    /// <summary>
    /// One listed entry. Name is the text after the last '/', so a top-level key such as "a.txt"
    /// returns itself.
    /// </summary>
    internal sealed class ArchiveItem
    {
        public string Key;      // chemin interne, '/' séparateur, sans slash de fin
        public bool IsDir;
        public long Size = -1;  // -1 = taille inconnue
        public DateTime Modified;
        public string Name { get { return Key.Substring(Key.LastIndexOf('/') + 1); } }
    }

    internal static class Archives
    {
        // Archives lisibles comme un dossier.
        static readonly string[] TarCompressed = { ".tar.gz", ".tgz", ".tar.bz2", ".tbz2", ".tar.xz", ".txz" };
        static readonly string[] Plain = { ".zip", ".7z", ".rar", ".tar", ".gz" };

        public static bool IsArchive(string name)
        {
            // ".tar.gz" also ends in ".gz", so a name can match both lists; one match is enough.
            return TarCompressed.Concat(Plain).Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase));
        }

        static bool IsTarCompressed(string file)
        {
            return TarCompressed.Any(e => file.EndsWith(e, StringComparison.OrdinalIgnoreCase));
        }

        // Remonte le chemin : dès qu'un préfixe est une archive
        // et non un dossier, le reste est le chemin interne.
        static readonly char Sep = Path.DirectorySeparatorChar;

        /// <summary>
        /// Example: for "C:\x\a.zip\dir\f.txt", the loop walks up until "C:\x\a.zip" exists as a
        /// file with an archive extension, giving file = that path and inner = "dir/f.txt". The
        /// archive path itself gives inner = "".
        /// </summary>
        public static bool Split(string path, out string file, out string inner)
        {
            file = inner = null;
            for (string p = path; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            {
                // A real directory on the way up ends the search, so a folder named "x.zip" is
                // browsed as an ordinary folder.
                if (Directory.Exists(p)) return false;
                if (File.Exists(p) && IsArchive(p))
                {
                    file = p;
                    inner = path.Substring(p.Length).Trim(Sep).Replace(Sep, '/');
                    return true;
                }
            }
            return false;
        }

        // Cache de la dernière archive listée (fichier + date de modification).
        static readonly object _lock = new object();
        static string _cachedFile;
        static DateTime _cachedTime;
        static List<ArchiveItem> _cached;

        internal static string Norm(string key)
        {
            // Example: "./../a/b/" loses its trailing slash, then "./", then "../", leaving "a/b".
            // A lone "." or ".." becomes "", which List skips.
            string k = (key ?? "").Replace('\\', '/').TrimEnd('/');
            // Évasion d'archive : un lecteur tar naïf extrairait un tel
            // chemin hors de la destination.
            while (true)
            {
                if (k.StartsWith("/")) k = k.Substring(1);
                else if (k.StartsWith("./")) k = k.Substring(2);
                else if (k.StartsWith("../")) k = k.Substring(3);
                else break;
            }
            return k == "." || k == ".." ? "" : k;
        }

        public static List<ArchiveItem> List(string file)
        {
            // The write time is read before taking the lock. A listing is built outside the lock,
            // so two concurrent calls may both read the archive, and the last one stored wins.
            DateTime mtime = File.GetLastWriteTimeUtc(file);
            lock (_lock)
                if (_cachedFile == file && _cachedTime == mtime) return _cached;

            var items = new Dictionary<string, ArchiveItem>(StringComparer.Ordinal);
            // Adds one entry by normalized key. A duplicate key overwrites the earlier item, and
            // directories always get Size -1.
            Action<string, bool, long, DateTime> add = (key, dir, size, date) =>
            {
                if (key.Length == 0) return;
                items[key] = new ArchiveItem { Key = key, IsDir = dir, Size = dir ? -1 : size, Modified = date };
                // Dossiers intermédiaires, dont certains n'ont pas d'entrée.
                for (int s = key.LastIndexOf('/'); s > 0; s = key.LastIndexOf('/', s - 1))
                {
                    // Example: "a/b/c.txt" adds "a/b" and then "a". The loop stops at the first
                    // existing ancestor, because every key added earlier brought all of its
                    // ancestors with it.
                    string d = key.Substring(0, s);
                    if (items.ContainsKey(d)) break; // les ancêtres le sont déjà aussi
                    items[d] = new ArchiveItem { Key = d, IsDir = true, Modified = date };
                }
            };

            // Compressed tars go through a sequential reader. Every other format is opened through
            // ArchiveFactory. A missing date becomes DateTime.MinValue.
            if (IsTarCompressed(file))
                using (var fs = File.OpenRead(file))
                using (var reader = ReaderFactory.OpenReader(fs, null))
                    while (reader.MoveToNextEntry())
                        add(Norm(reader.Entry.Key), reader.Entry.IsDirectory, reader.Entry.Size,
                            reader.Entry.LastModifiedTime ?? DateTime.MinValue);
            else
                using (var arch = ArchiveFactory.OpenArchive(file, null))
                    foreach (var e in arch.Entries)
                        add(Norm(e.Key), e.IsDirectory, e.Size,
                            e.LastModifiedTime ?? DateTime.MinValue);

            var list = items.Values.ToList();
            lock (_lock) { _cachedFile = file; _cachedTime = mtime; _cached = list; }
            return list;
        }

        // Enfants directs d'un chemin interne (string.Empty = racine).
        public static List<ArchiveItem> Children(IEnumerable<ArchiveItem> all, string inner)
        {
            // Termine par '/' : un préfixe nu attraperait les frères
            // partageant le nom sans s'arrêter à la frontière.
            string prefix = inner.Length == 0 ? "" : inner + "/";
            // Example with inner "docs": "docs/a.txt" is kept, while "docs/sub/b.txt" (a '/' after
            // the prefix) and "docs2/x" (no "docs/" prefix) are not. At the root, every key
            // without a '/' is kept.
            return all.Where(i => i.Key.Length > prefix.Length
                               && i.Key.StartsWith(prefix, StringComparison.Ordinal)
                               && i.Key.IndexOf('/', prefix.Length) < 0).ToList();
        }

        // Extrait les chemins internes demandés (fichier ou dossier,
        // récursif) sous destDir. Renvoie les entrées de premier niveau
        // créées, pour pré-sélectionner le résultat.
        public static List<string> Extract(string file, IList<string> inners, string destDir)
        {
            // The trailing separator makes the StartsWith check below reject a sibling such as
            // "C:\out2" when root is "C:\out".
            string root = Path.GetFullPath(destDir).TrimEnd(Sep) + Sep;
            var top = new List<string>();

            Action<string, bool, DateTime?, Action<Stream>> write = (rawKey, isDir, date, copy) =>
            {
                string key = Norm(rawKey);
                // The first requested path that equals the key or is one of its ancestors decides
                // where the entry goes. Entries matching nothing are skipped without reading their
                // data.
                string pick = inners.FirstOrDefault(p => key == p || key.StartsWith(p + "/", StringComparison.Ordinal));
                if (pick == null) return;
                // Only the last segment of the pick is kept. With pick "docs/sub", key
                // "docs/sub/a.txt" gives strip 5 and writes "sub/a.txt" under root. With pick
                // "a.txt", strip is 0.
                int strip = pick.LastIndexOf('/') + 1; // "a.txt" ou "dossier/"
                string target = Path.GetFullPath(Path.Combine(root, key.Substring(strip).Replace('/', Sep)));
                // Any key that still resolves outside root aborts the whole extraction with an
                // exception.
                if (!target.StartsWith(root, StringComparison.Ordinal))
                    throw new IOException("Chemin interdit dans l'archive : " + rawKey);
                string tl = Path.Combine(root, pick.Substring(strip));
                if (!top.Contains(tl)) top.Add(tl);

                if (isDir) { Directory.CreateDirectory(target); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var outs = File.Create(target)) copy(outs);
                // A failure to set the date is ignored, and the file stays written.
                if (date.HasValue) try { File.SetLastWriteTime(target, date.Value); } catch { }
            };

            Action<IReader> readAll = r =>
            {
                // r.WriteEntryTo is handed over as the copy step. write calls it right away, while
                // the reader still sits on that entry.
                while (r.MoveToNextEntry())
                    write(r.Entry.Key, r.Entry.IsDirectory, r.Entry.LastModifiedTime, r.WriteEntryTo);
            };

            if (IsTarCompressed(file))
                using (var fs = File.OpenRead(file))
                using (var reader = ReaderFactory.OpenReader(fs, null))
                    readAll(reader);
            else
                using (var arch = ArchiveFactory.OpenArchive(file, null))
                {
                    // Solid archives, whose entries are compressed together, and 7z archives are
                    // read in one sequential pass. Other formats open each entry's stream
                    // separately.
                    if (arch.IsSolid || arch.Type == SharpCompress.Common.ArchiveType.SevenZip)
                        using (var reader = arch.ExtractAllEntries()) readAll(reader);
                    else foreach (var e in arch.Entries)
                        write(e.Key, e.IsDirectory, e.LastModifiedTime,
                              s => { using (Stream inS = e.OpenEntryStream()) inS.CopyTo(s); });
                }

            // A requested folder with no entry of its own still gets created, so every returned
            // path exists.
            foreach (string t in top)
                if (!File.Exists(t)) Directory.CreateDirectory(t);
            return top;
        }

        // Dossier temporaire jetable.
        public static string NewTempDir()
        {
            // Everything goes under one "Obdara" folder, so CleanTemp removes it in one call.
            string d = Path.Combine(Path.GetTempPath(), "Obdara", Guid.NewGuid().ToString("N").Substring(0, 8));
            // The 8-character name comes from a new GUID.
            Directory.CreateDirectory(d);
            return d;
        }

        public static void CleanTemp()
        {
            // Any error is swallowed, so files that cannot be deleted stay in place.
            try { Directory.Delete(Path.Combine(Path.GetTempPath(), "Obdara"), true); } catch { }
        }
    }
}
