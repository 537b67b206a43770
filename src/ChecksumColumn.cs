using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;

namespace Obdara
{
    /// <summary>
    /// Hash calculé en arrière-plan pour la colonne "Checksum" en vue détaillée.
    /// La jauge et l'annulation passent par le travail de la file (TransferJob / TransferQueue).
    /// </summary>
    static class ChecksumColumn
    {
        /// <summary>
        /// Keyed by Key(), so a file whose size or modification time changes misses the cache and
        /// is hashed again. Both digests are stored, so switching Algo needs no new pass.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (string md5, string sha)> _cache =
            new ConcurrentDictionary<string, (string, string)>();
        /// <summary>
        /// Only one Run at a time. A second call waits here until the first one releases it.
        /// </summary>
        private static readonly SemaphoreSlim _one = new SemaphoreSlim(1);

        /// <summary>Algorithme utilisé par la colonne : MD5 ou SHA-256.</summary>
        public static string Algo = Md5;
        public const string Md5 = "MD5";
        public const string Sha256 = "SHA-256";

        /// <summary>
        /// The FileAttributes enum has no name for this flag, so the raw value is cast.
        /// </summary>
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

        /// <summary>Clé de cache : chemin + taille + date.</summary>
        static string Key(Entry e) { return e.FullPath + "|" + e.Size + "|" + e.Modified.Ticks; }

        /// <summary>Fichiers lisibles sans rapatriement : ni dossier, ni lecteur, ni en-tête, ni fichier hors ligne.</summary>
        public static bool CanRead(Entry e)
        {
            // Offline and recall-on-access files are skipped because reading their content would
            // bring the data back to disk.
            return !e.IsDir && !e.IsDrive && !e.IsHeader
                && (e.Attributes & (FileAttributes.Offline | RecallOnDataAccess)) == 0;
        }

        public static bool Has(Entry e) { return _cache.ContainsKey(Key(e)); }

        /// <summary>Hash demandé pour l'algorithme courant ; "" si non encore calculé.</summary>
        public static string Get(Entry e)
        {
            (string md5, string sha) v;
            if (e.IsDir || !_cache.TryGetValue(Key(e), out v)) return "";
            return Algo == Md5 ? v.md5 : v.sha;
        }

        /// <summary>
        /// Calcule le hash de chaque fichier de la liste dans le fil de travail.
        /// Renvoie le nombre de fichiers en erreur ; une annulation arrête la boucle
        /// et laisse le travail à l'état annulé.
        /// </summary>
        public static async Task<int> Run(List<Entry> files, TransferJob job,
                                          TransferQueue queue, Action ready)
        {
            // Acquired before the try so that the finally never releases a slot that was not
            // taken.
            await _one.WaitAsync();
            int failed = 0;
            var cts = new CancellationTokenSource();
            try
            {
                List<Entry> todo = files.Where(f => !Has(f)).ToList();
                // A job cancelled while it waited for the semaphore does no work. The finally
                // still marks it Cancelled.
                if (job.CancelRequested) return 0;
                job.Started = DateTime.Now;
                job.TotalFiles = todo.Count;
                job.TotalBytes = todo.Sum(f => Math.Max(0L, f.Size));
                job.State = JobState.Running;
                queue.Notify(job);                       // jauge : 0 %
                foreach (Entry f in todo)
                {
                    if (job.CancelRequested) break;
                    job.Current = f.FullPath;
                    long before = job.DoneBytes;
                    try
                    {
                        string md5 = null, sha = null;
                        await Task.Run(() => Checksum.Compute(f.FullPath, cts.Token,
                            out md5, out sha,
                            n =>
                            {
                                job.DoneBytes += n;
                                // Cancellation is relayed to the token from the progress callback,
                                // so a large file can stop part-way.
                                if (job.CancelRequested) cts.Cancel();
                            }));
                        _cache[Key(f)] = (md5, sha);
                    }
                    catch (OperationCanceledException)
                    {
                        job.DoneBytes = before;          // octets non lus : exclus de la jauge
                        break;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        job.AddError(f.FullPath + " : " + ex.Message);
                    }
                    // Failed files still count as processed, so DoneFiles reaches TotalFiles
                    // unless the run is cancelled.
                    job.DoneFiles++;
                    ready();                             // rafraîchit la colonne visible
                }
            }
            finally
            {
                _one.Release();
                job.Finished = DateTime.Now;
                // Cancellation takes precedence over failures when the final state is chosen.
                job.State = job.CancelRequested ? JobState.Canceled
                    : failed > 0 ? JobState.Failed : JobState.Done;
                queue.Notify(job);
            }
            return failed;
        }
    }
}
