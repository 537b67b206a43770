/*
 * Runs queued copy and move jobs one at a time on a single background thread, in list order.
 * Enqueue adds a job and wakes the worker, and Run first scans every source into a flat list of
 * operations, then carries them out. File copies go through CopyFileEx with a progress callback
 * that updates the byte counter, holds while paused and aborts on cancel. Pausing uses a static
 * gate, so it applies to every queue in the process. When a destination exists, CopyOne asks
 * ResolveConflict on the worker thread, and JobChanged is raised from both the worker and the
 * caller's thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Obdara
{
    sealed class TransferQueue
    {
        /// <summary>
        /// Handlers can run on the worker thread, so any UI they touch must be marshalled to the UI
        /// thread.
        /// </summary>
        public event Action<TransferJob> JobChanged;

        /// <summary>
        /// Every access takes a lock on this list, because the UI thread and the worker both use
        /// it.
        /// </summary>
        private readonly List<TransferJob> _jobs = new List<TransferJob>();
        /// <summary>
        /// An AutoResetEvent keeps one Set that arrives while nobody waits. A job enqueued just
        /// after the worker found nothing is therefore not missed.
        /// </summary>
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);

        /// <summary>Closed while the user has paused the queue. Shared by the whole app, not saved between sessions.</summary>
        private static readonly ManualResetEvent _runGate = new ManualResetEvent(true);

        /// <summary>True while the user has paused the queue. Shared by the whole app, not saved between sessions.</summary>
        private static volatile bool _paused;

        /// <summary>True while the queue is running nothing because the user paused it.</summary>
        public static bool Paused => _paused;

        /// <summary>Decides what to do when a destination file already exists (called from the background thread).</summary>
        public Func<TransferJob, ConflictInfo, ConflictChoice> ResolveConflict;

        public TransferQueue()
        {
            // Every instance starts its own thread, which loops for as long as the process lives.
            // Being a background thread, it does not keep the process alive.
            var thread = new Thread(Worker) { IsBackground = true, Name = "Obdara transferts" };
            thread.Start();
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while the worker changes the list.
        /// </summary>
        public TransferJob[] Jobs { get { lock (_jobs) return _jobs.ToArray(); } }

        public TransferJob Enqueue(JobKind kind, IEnumerable<string> sources, string destDir,
            ConflictChoice conflicts = ConflictChoice.Ask)
        {
            var job = new TransferJob { Kind = kind, Sources = sources.ToArray(), DestDir = destDir, Conflicts = conflicts };
            lock (_jobs) _jobs.Add(job);
            _signal.Set();
            JobChanged?.Invoke(job);
            return job;
        }

        /// <summary>
        /// A waiting job becomes Canceled at once. A job that is scanning or running only gets the
        /// flag and stops when the worker next checks it.
        /// </summary>
        public void Cancel(TransferJob job)
        {
            job.CancelRequested = true;
            if (job.State == JobState.Waiting)
            {
                job.State = JobState.Canceled;
                JobChanged?.Invoke(job);
            }
        }

        /// <summary>
        /// An unfinished job stays, so the worker never loses the job it is running.
        /// </summary>
        public void Remove(TransferJob job)
        {
            if (!job.IsFinished) return;
            lock (_jobs) _jobs.Remove(job);
        }

        public void ClearFinished()
        {
            lock (_jobs) _jobs.RemoveAll(j => j.IsFinished);
        }

        public void Track(TransferJob job)
        {
            // Unlike Enqueue, this does not wake the worker. The worker never picks checksum jobs
            // anyway.
            lock (_jobs) _jobs.Add(job);
            JobChanged?.Invoke(job);
        }

        public void Notify(TransferJob job) => JobChanged?.Invoke(job);

        /// <summary>Queues another copy or move with the same sources and destination as a finished job.</summary>
        public void Retry(TransferJob job)
        {
            if (!job.IsFinished || job.Kind == JobKind.Checksum) return;
            // Sources that no longer exist, for example because the earlier move already took
            // them, are left out. The new job goes back to asking on conflicts.
            var retry = Enqueue(job.Kind, job.Sources.Where(s => File.Exists(s) || Directory.Exists(s)),
                job.DestDir);
            lock (_jobs) _jobs.Remove(job);
            JobChanged?.Invoke(retry);
        }

        /// <summary>Moves a job one position up (-1) or down (+1) in the queue.</summary>
        public void MoveJob(TransferJob job, int delta)
        {
            lock (_jobs)
            {
                var i = _jobs.IndexOf(job);
                var j = i + delta;
                // Moving past either end, or a job that is not in the list, does nothing. Position
                // only matters for waiting jobs, since the worker takes the first waiting one.
                if (i < 0 || j < 0 || j >= _jobs.Count) return;
                _jobs[i] = _jobs[j];
                _jobs[j] = job;
            }
        }

        public void SetPaused(bool paused)
        {
            // The flag is set before the gate closes. The progress callback checks the flag first
            // and only then blocks on the gate.
            _paused = paused;
            if (paused) _runGate.Reset(); else _runGate.Set();
        }

        private void Worker()
        {
            while (true)
            {
                // A paused queue holds here, before the pick: the list order at the resume decides,
                // and a job canceled while paused is no longer waiting.
                _runGate.WaitOne();
                TransferJob job;
                // The first waiting copy or move in list order. Checksum jobs in the list are
                // skipped.
                lock (_jobs) job = _jobs.FirstOrDefault(j => j.State == JobState.Waiting && j.Kind != JobKind.Checksum);
                if (job == null)
                {
                    // Sleeps until Enqueue signals, then looks again from the top, including at
                    // the pause gate.
                    _signal.WaitOne();
                    continue;
                }

                // An exception that escapes Run marks the whole job Failed with the exception
                // message. Errors on single files are handled inside Run instead.
                try { Run(job); }
                catch (Exception ex)
                {
                    job.AddError(ex.Message);
                    job.State = JobState.Failed;
                }
                // Set for every ending, including canceled and failed jobs.
                job.Finished = DateTime.Now;
                JobChanged?.Invoke(job);
            }
        }

        /// <summary>
        /// Compares path roots without regard to case. For example, "C:\a" and "c:\b" count as the
        /// same volume.
        /// </summary>
        private static bool IsSameVolume(string a, string b) =>
            string.Equals(Path.GetPathRoot(a), Path.GetPathRoot(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// GetFileAttributes returns uint.MaxValue on any failure, so a path that cannot be queried
        /// also counts as free.
        /// </summary>
        private static bool Exists(string path) =>
            Native.GetFileAttributes(Native.LongPath(path)) != uint.MaxValue;

        /// <summary>A free name in the folder: "Name.ext", "Name (2).ext"… or the same with " - Copy".</summary>
        private static string Unique(string dir, string name, bool copySuffix)
        {
            // For "report.txt" with copySuffix, this tries "report - Copy.txt", then "report -
            // Copy (2).txt", "(3)" and so on. Without it, the second try is "report (2).txt".
            var stem = Path.GetFileNameWithoutExtension(name);
            var ext = Path.GetExtension(name);
            var baseName = copySuffix ? stem + Lang.T(" - Copie", " - Copy") : stem;
            var candidate = Path.Combine(dir, baseName + ext);
            var n = 2;
            while (Exists(candidate))
            {
                candidate = Path.Combine(dir, baseName + " (" + n + ")" + ext);
                n++;
            }
            return candidate;
        }

        /// <summary>
        /// In the first phase every source becomes MkDir, File or QuickMove operations and the
        /// totals are counted. In the second phase the operations run in order. Errors on single
        /// items are recorded, and the job goes on with the rest.
        /// </summary>
        private void Run(TransferJob job)
        {
            job.Started = DateTime.Now;
            job.State = JobState.Scanning;
            JobChanged?.Invoke(job);

            var ops = new List<Op>();
            var dirsToRemove = new List<string>();

            foreach (var source in job.Sources)
            {
                if (job.CancelRequested) break;
                // Trimming turns "C:\Dir\" into "C:\Dir" so that GetFileName returns "Dir". "C:\"
                // becomes "C:", which has no name, and is rejected as a whole drive.
                var path = source.TrimEnd('\\');
                var name = Path.GetFileName(path);
                if (string.IsNullOrEmpty(name))
                {
                    job.AddError(Lang.T("Impossible de transférer un lecteur entier : ", "Can't transfer a whole drive: ") + source);
                    continue;
                }
                var isDir = Directory.Exists(path);
                if (!isDir && !File.Exists(path))
                {
                    job.AddError(Lang.T("Introuvable : ", "Not found: ") + path);
                    continue;
                }

                var sameFolder = string.Equals(Path.GetDirectoryName(path)?.TrimEnd('\\'),
                    job.DestDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                if (sameFolder && job.Kind == JobKind.Move) continue; // moving in place does nothing

                // Pasting a copy of a file right next to the original: "Name - Copy.ext" instead of a conflict
                var destPath = sameFolder ? Unique(job.DestDir, name, true) : Path.Combine(job.DestDir, name);

                // Both paths end in a backslash, so "C:\Data2" is not taken for a subfolder of
                // "C:\Data". A destination equal to the source folder is caught as well.
                if (isDir && (job.DestDir.TrimEnd('\\') + "\\").StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    job.AddError(Lang.T("Le dossier de destination est un sous-dossier du dossier source : ", "The destination folder is a subfolder of the source folder: ") + path);
                    continue;
                }

                // A move within one volume to a free name is a single rename, counted as one file
                // with no bytes. For a folder, that means its contents are never enumerated.
                if (job.Kind == JobKind.Move && IsSameVolume(path, job.DestDir) && !Exists(destPath))
                {
                    ops.Add(new Op { Kind = OpKind.QuickMove, Src = path, Dst = destPath });
                    job.TotalFiles++;
                    continue;
                }

                if (!isDir)
                {
                    var fi = new FileInfo(path);
                    // The size and local write time are taken now. CopyOne compares them later for
                    // ReplaceIfNewer and for the conflict dialog.
                    ops.Add(new Op { Kind = OpKind.File, Src = path, Dst = destPath, Size = fi.Length, Date = fi.LastWriteTime });
                    job.TotalBytes += fi.Length;
                    job.TotalFiles++;
                    continue;
                }

                // A folder: recreate it and go through its contents
                var stack = new Stack<(string src, string dst)>();
                stack.Push((path, destPath));
                while (stack.Count > 0 && !job.CancelRequested)
                {
                    var (src, dst) = stack.Pop();
                    ops.Add(new Op { Kind = OpKind.MkDir, Src = src, Dst = dst });
                    // Folders are listed parents first, and the removal loop at the end goes
                    // backwards so children go before their parents.
                    if (job.Kind == JobKind.Move) dirsToRemove.Add(src);

                    try
                    {
                        foreach (var entry in Native.Enumerate(src))
                        {
                            var srcChild = Path.Combine(src, entry.Name);
                            var dstChild = Path.Combine(dst, entry.Name);
                            if (entry.IsDirectory)
                            {
                                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                                {
                                    job.AddError(Lang.T("Lien ignoré : ", "Link skipped: ") + srcChild); // don't follow links out of the folder
                                    continue;
                                }
                                stack.Push((srcChild, dstChild));
                            }
                            else
                            {
                                ops.Add(new Op { Kind = OpKind.File, Src = srcChild, Dst = dstChild, Size = entry.Size, Date = entry.Modified });
                                job.TotalBytes += entry.Size;
                                job.TotalFiles++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        job.CheckAccess(ex);
                        job.AddError(src + " : " + ex.Message);
                    }
                }
            }

            if (job.CancelRequested)
            {
                job.State = JobState.Canceled;
                return;
            }

            job.State = JobState.Running;
            JobChanged?.Invoke(job);

            long baseBytes = 0;
            // The transferred value counts bytes of the current file only. baseBytes, the total of
            // files already finished, is added on top. CopyOne updates baseBytes through its ref
            // parameter, which refers to the same captured variable. Returning 1 asks CopyFileEx
            // to cancel, and 0 lets it continue.
            var progress = new Native.CopyProgressRoutine((total, transferred, ss, sbt, sn, reason, hs, hd, data) =>
            {
                job.DoneBytes = baseBytes + transferred;
                if (_paused) _runGate.WaitOne(); // the copy waits right here when the user pauses it
                return job.CancelRequested ? 1u : 0u;
            });

            foreach (var op in ops)
            {
                // Checked before every operation, so a pause also holds between files, and between
                // directories, which never report progress.
                _runGate.WaitOne();
                if (job.CancelRequested) break;
                job.Current = op.Src;
                try
                {
                    switch (op.Kind)
                    {
                        case OpKind.MkDir:
                            if (!Native.CreateDirectory(Native.LongPath(op.Dst), IntPtr.Zero))
                            {
                                var err = Marshal.GetLastWin32Error();
                                if (err != 183) throw new Win32Exception(err); // ERROR_ALREADY_EXISTS is fine
                            }
                            break;
                        case OpKind.QuickMove:
                            // With no flags, the rename fails if something has appeared at the
                            // destination since the scan.
                            if (!Native.MoveFileEx(Native.LongPath(op.Src), Native.LongPath(op.Dst), 0))
                                throw new Win32Exception(Marshal.GetLastWin32Error());
                            job.DoneFiles++;
                            break;
                        case OpKind.File:
                            CopyOne(job, op, progress, ref baseBytes);
                            break;
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    job.CheckAccess(ex);
                    job.AddError(op.Src + " : " + ex.Message);
                    // A failed file still counts as processed, so the file count and progress bar
                    // keep moving.
                    if (op.Kind == OpKind.File)
                    {
                        baseBytes += op.Size; // don't count the failed file's bytes as missing
                        job.DoneBytes = baseBytes;
                        job.DoneFiles++;
                    }
                }
            }

            if (job.CancelRequested)
            {
                job.State = JobState.Canceled;
                return;
            }

            // Move: empty folders go away last so nothing is removed before it is copied
            for (var i = dirsToRemove.Count - 1; i >= 0; i--)
                Native.RemoveDirectory(Native.LongPath(dirsToRemove[i]));

            job.Current = "";
            // Bytes from quick moves and folders were never counted, so the total is forced to
            // full at the end.
            job.DoneBytes = job.TotalBytes;
            job.State = job.Errors.Count == 0 ? JobState.Done : JobState.DoneWithErrors;
        }

        /// <summary>
        /// Resolves a conflict with an existing destination if there is one, then either renames
        /// the file (a move within one volume) or copies it. A copy that is part of a move deletes
        /// the source afterwards. Skipped and finished files both add their scan-time size to
        /// baseBytes, so the progress reaches the total.
        /// </summary>
        private void CopyOne(TransferJob job, Op op, Native.CopyProgressRoutine progress, ref long baseBytes)
        {
            var destPath = op.Dst;
            uint destFlags = 0;

            if (Exists(destPath))
            {
                var choice = job.Conflicts;
                if (choice == ConflictChoice.Ask)
                {
                    var dest = new FileInfo(destPath);
                    var info = new ConflictInfo
                    {
                        Source = op.Src, Destination = destPath,
                        SourceSize = op.Size, SourceDate = op.Date,
                        DestSize = dest.Exists ? dest.Length : 0,
                        DestDate = dest.Exists ? dest.LastWriteTime : DateTime.MinValue
                    };
                    // With no handler set, the answer is Skip.
                    choice = ResolveConflict?.Invoke(job, info) ?? ConflictChoice.Skip;
                    // "Apply to all" stores the answer for the rest of the job. CancelJob is not
                    // stored, and ReplaceIfNewer is stored as it is, so it is worked out again for
                    // each later file.
                    if (info.ApplyToAll && choice != ConflictChoice.CancelJob) job.Conflicts = choice;
                }
                if (choice == ConflictChoice.ReplaceIfNewer)
                    choice = op.Date > File.GetLastWriteTime(destPath) ? ConflictChoice.Replace : ConflictChoice.Skip;

                switch (choice)
                {
                    case ConflictChoice.CancelJob:
                        job.CancelRequested = true;
                        throw new OperationCanceledException();
                    case ConflictChoice.Skip:
                        baseBytes += op.Size; // skipped, but counts so the bar reaches 100%
                        job.DoneBytes = baseBytes;
                        job.DoneFiles++;
                        return;
                    case ConflictChoice.KeepBoth:
                        destPath = Unique(Path.GetDirectoryName(destPath), Path.GetFileName(destPath), false);
                        break;
                    // Replace, and any other choice, ends here. MoveFileEx gets the replace flag.
                    // CopyFileEx, called without its fail-if-exists flag, overwrites by itself.
                    default:
                        destFlags = 1; // MOVEFILE_REPLACE_EXISTING
                        Native.SetFileAttributes(Native.LongPath(destPath), (uint)FileAttributes.Normal); // a read-only destination would block the replace
                        break;
                }
            }

            var src = Native.LongPath(op.Src);
            var dst = Native.LongPath(destPath);

            // This also covers files inside a folder being moved when the folder as a whole could
            // not be renamed because its destination already existed.
            if (job.Kind == JobKind.Move && IsSameVolume(op.Src, destPath))
            {
                if (!Native.MoveFileEx(src, dst, destFlags))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            else
            {
                var cancel = 0;
                // Big files are copied without system buffering
                var flags = op.Size > 256 * 1048576L ? 4096u : 0u;
                if (!Native.CopyFileEx(src, dst, progress, IntPtr.Zero, ref cancel, flags))
                {
                    var err = Marshal.GetLastWin32Error();
                    if (err == 1235 /*ERROR_REQUEST_ABORTED*/ || job.CancelRequested) throw new OperationCanceledException();
                    throw new Win32Exception(err);
                }
                // A move across volumes is a copy followed by a delete. If the delete fails, an
                // error is recorded, but the file still counts as done.
                if (job.Kind == JobKind.Move)
                {
                    Native.SetFileAttributes(src, (uint)FileAttributes.Normal); // read-only source would block the delete
                    if (!Native.DeleteFile(src))
                    {
                        var errno = Marshal.GetLastWin32Error();
                        job.CheckAccess(errno);
                        job.AddError(Lang.T("Copié mais non supprimé : ", "Copied but not deleted: ") + op.Src + " : " + new Win32Exception(errno).Message);
                    }
                }
            }

            baseBytes += op.Size;
            job.DoneBytes = baseBytes;
            job.DoneFiles++;
        }

        private enum OpKind { MkDir, File, QuickMove }

        /// <summary>
        /// Size and Date are filled only for File operations. MkDir and QuickMove leave them at
        /// their defaults.
        /// </summary>
        private sealed class Op
        {
            public OpKind Kind;
            public string Src, Dst;
            public long Size;
            public DateTime Date;
        }
    }
}
