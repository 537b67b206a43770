using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Obdara
{
    /// <summary>Taille accumulée d'un dossier (résultat provisoire ou complet).</summary>
    sealed class DirSize
    {
        public long Bytes;
        public long Files;
        public long Folders;
        public bool Complete;
        public int Errors;
    }

    /// <summary>
    /// Cache de calcul de taille des dossiers du Filer :
    ///   - pile au lieu de la récursion (les arborescences profondes ne font pas déborder la pile) ;
    ///   - on ne suit pas les liens symboliques / jonctions (risque de boucle infinie) ;
    ///   - les dossiers inaccessibles sont comptés en erreur et ignorés ;
    ///   - résultat provisoire publié régulièrement pendant le calcul ;
    ///   - résultat complet mis en cache et réutilisé jusqu'à invalidation ;
    ///   - annulable : le résultat incomplet du dossier en cours est retiré du cache.
    /// </summary>
    static class DirSizes
    {
        /// <summary>
        /// Keys are normalized by Norm and compared case-insensitively, like Windows paths.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DirSize> _cache =
            new ConcurrentDictionary<string, DirSize>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Entrée en cache, même partielle (calcul en cours) ; null si absente.</summary>
        public static DirSize Get(string path)
        {
            DirSize d;
            return _cache.TryGetValue(Norm(path), out d) ? d : null;
        }

        /// <summary>
        /// "C:\Users\" and "C:\Users" share one entry. A drive root "C:\" becomes "C:".
        /// </summary>
        private static string Norm(string p) { return p.TrimEnd('\\'); }

        /// <summary>Élimine les entrées susceptibles de concerner ce chemin (même dossier,
        /// parent, ou dossier plus profond qui passait par lui).</summary>
        public static void Invalidate(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            string root = Norm(path);
            // Keys returns a snapshot, so removing entries inside the loop is allowed. Example:
            // invalidating C:\Users\a drops C:\Users, C:\Users\a and C:\Users\a\b, but not
            // C:\Users\ab, thanks to the trailing separator.
            foreach (string k in _cache.Keys)
                if (root.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase)
                    || root.Equals(k, StringComparison.OrdinalIgnoreCase)
                    || k.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    DirSize dropped;
                    _cache.TryRemove(k, out dropped);
                }
        }

        /// <summary>Calcule la taille de chaque dossier de la liste (sauf en cache complet).</summary>
        public static void Compute(IList<string> folders, bool force,
                                   CancellationToken ct, Action<string, DirSize> progress)
        {
            foreach (string top in folders)
            {
                if (ct.IsCancellationRequested) return;
                string root = Norm(top);
                DirSize cached;
                // force recomputes even a complete entry. An incomplete one is always recomputed.
                if (!force && _cache.TryGetValue(root, out cached) && cached.Complete)
                    { progress(top, cached); continue; }

                DirSize acc = new DirSize();
                // Stored before the walk so that Get sees the running total. The counters use
                // Interlocked because other threads read them meanwhile.
                _cache[root] = acc;
                DateTime lastReport = DateTime.UtcNow;
                Stack<string> pending = new Stack<string>();
                // The path as given is enumerated, not the trimmed key, so a drive root keeps its
                // backslash.
                pending.Push(top);
                while (pending.Count > 0)
                {
                    if (ct.IsCancellationRequested)
                    {
                        // Résultat incomplet : on ne l'expose pas comme un calcul terminé.
                        // Les dossiers déjà publiés via progress() le restent.
                        DirSize dropped;
                        _cache.TryRemove(root, out dropped);
                        return;
                    }
                    string d = pending.Pop();
                    try
                    {
                        // Fichiers et dossiers en un seul passage.
                        foreach (Native.FindEntry fe in Native.Enumerate(d))
                        {
                            if (fe.IsDirectory)
                            {
                                Interlocked.Increment(ref acc.Folders);
                                // Reparse-point folders are counted but never entered.
                                if ((fe.Attributes & FileAttributes.ReparsePoint) == 0)
                                    pending.Push(Path.Combine(d, fe.Name));
                                continue;
                            }
                            Interlocked.Add(ref acc.Bytes, fe.Size);
                            Interlocked.Increment(ref acc.Files);
                        }
                    }
                    catch { acc.Errors++; }   // accès refusé : dossier ignoré, on continue

                    // Provisional totals reach progress at most about every 250 ms, checked after
                    // each folder.
                    if ((DateTime.UtcNow - lastReport).TotalMilliseconds > 250)
                    {
                        lastReport = DateTime.UtcNow;
                        progress(top, acc);
                    }
                }
                acc.Complete = true;
                progress(top, acc);
            }
        }
    }
}
