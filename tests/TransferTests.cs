/*
 * Exercises TransferQueue directly with real files in two temporary folders. Each test enqueues a
 * job through Run, which polls until the job finishes, then checks the files on disk and the job's
 * state and counters. Conflicts are answered through the queue's ResolveConflict callback, while
 * pausing, reordering and canceling use the queue's own methods. xUnit builds a new instance for
 * each test, so each one gets its own queue and folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Obdara.Tests
{
    /// <summary>Copies and moves through the queue (F5/F6), as MainForm hands them to it.</summary>
    public class TransferTests
    {
        /// <summary>POSIX modes stand for Windows rights here (the stand-in applies them even to root).</summary>
        [DllImport("libc")] internal static extern int chmod(string path, int mode);

        private readonly TransferQueue _queue = new TransferQueue();
        /// <summary>
        /// Both folders are made per test instance, so no test sees another's files.
        /// </summary>
        private readonly string _src = TestSetup.TempDir(), _dst = TestSetup.TempDir();

        private TransferJob Run(JobKind kind, string dest, params string[] sources)
        {
            var job = _queue.Enqueue(kind, sources, dest);
            // Polls at most 1000 × 20 ms, about 20 s. The assertion message shows the state the
            // job was left in.
            for (var i = 0; i < 1000 && !job.IsFinished; i++) Thread.Sleep(20);
            Assert.True(job.IsFinished, "job still " + job.State);
            return job;
        }

        private static string Make(string dir, string name, string text)
        {
            var path = Path.Combine(dir, name);
            // Parent folders are created first, so names such as "docs/sub/b.txt" work.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>A folder with subfolders and a file, as on a pane: all of it arrives, dates kept.</summary>
        private string Tree()
        {
            Make(_src, "docs/a.txt", "aaa");
            Make(_src, "docs/sub/b.txt", "bb");
            Make(_src, "docs/sub/deep/c.txt", "c");
            // Only b.txt gets a fixed date, which the copy test then finds unchanged at the
            // destination.
            File.SetLastWriteTime(Path.Combine(_src, "docs/sub/b.txt"), new DateTime(2020, 5, 1, 12, 0, 0));
            // Returns the path of top.txt. The docs folder is passed to the job separately.
            return Make(_src, "top.txt", "top");
        }

        [Fact]
        public void CopyTakesFilesAndFoldersWithSubfolders()
        {
            var top = Tree();
            // Totals cover all four files: a.txt 3 + b.txt 2 + c.txt 1 + top.txt 3 = 9 bytes.
            var job = Run(JobKind.Copy, _dst, Path.Combine(_src, "docs"), top);
            Assert.Equal(JobState.Done, job.State);
            Assert.Equal("bb", File.ReadAllText(Path.Combine(_dst, "docs/sub/b.txt")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(_dst, "docs/sub/deep/c.txt")));
            Assert.Equal(new DateTime(2020, 5, 1, 12, 0, 0), File.GetLastWriteTime(Path.Combine(_dst, "docs/sub/b.txt")));
            // A copy leaves the source tree in place.
            Assert.True(File.Exists(Path.Combine(_src, "docs/sub/deep/c.txt")));
            Assert.Equal((4, 9L), (job.DoneFiles, job.DoneBytes));
            Assert.Equal((4, 9L), (job.TotalFiles, job.TotalBytes));
        }

        [Fact]
        public void MoveTakesFilesAndFoldersAway()
        {
            var top = Tree();
            var job = Run(JobKind.Move, _dst, Path.Combine(_src, "docs"), top);
            Assert.Equal(JobState.Done, job.State);
            Assert.Equal("c", File.ReadAllText(Path.Combine(_dst, "docs/sub/deep/c.txt")));
            Assert.Equal("top", File.ReadAllText(Path.Combine(_dst, "top.txt")));
            // After the move the source folder is empty, so the docs folder itself has gone too.
            Assert.Empty(Directory.GetFileSystemEntries(_src));
        }

        [Fact]
        public void MovingOntoAnExistingFolderMergesAndRemovesTheSource()
        {
            // The destination folder exists: no quick rename, the files move one by one.
            Tree();
            // A docs folder already at the destination forces the file-by-file merge.
            Make(_dst, "docs/old.txt", "old");
            var job = Run(JobKind.Move, _dst, Path.Combine(_src, "docs"));
            Assert.Equal(JobState.Done, job.State);
            // The moved a.txt now sits beside the old.txt that was already there.
            Assert.Equal(new[] { "a.txt", "old.txt" }, Directory.GetFiles(Path.Combine(_dst, "docs")).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("c", File.ReadAllText(Path.Combine(_dst, "docs/sub/deep/c.txt")));
            Assert.False(Directory.Exists(Path.Combine(_src, "docs")));
        }

        [Fact]
        public void ConflictsFollowTheAnswer()
        {
            var a = Make(_src, "a.txt", "new a");
            var b = Make(_src, "b.txt", "new b");
            var c = Make(_src, "c.txt", "new c");
            Make(_dst, "a.txt", "old a");
            Make(_dst, "b.txt", "old b");
            var readOnly = Make(_dst, "c.txt", "old c");
            // The read-only flag checks that Replace still overwrites such a file.
            new FileInfo(readOnly).IsReadOnly = true;
            ConflictInfo seen = null;
            _queue.ResolveConflict = (job, info) =>
            {
                var name = Path.GetFileName(info.Source);
                if (name == "a.txt") seen = info;
                // Each file gets its own answer: a.txt is skipped, b.txt kept beside the old one,
                // c.txt replaced.
                return name == "a.txt" ? ConflictChoice.Skip : name == "b.txt" ? ConflictChoice.KeepBoth : ConflictChoice.Replace;
            };
            var done = Run(JobKind.Copy, _dst, a, b, c);
            Assert.Equal(JobState.Done, done.State);
            // "new a" and "old a" are 5 bytes each, so the conflict reports both sizes.
            Assert.Equal((5L, 5L), (seen.SourceSize, seen.DestSize));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(_dst, "a.txt")));
            Assert.Equal("old b", File.ReadAllText(Path.Combine(_dst, "b.txt")));
            // KeepBoth writes the incoming file under the " (2)" name and leaves the old one
            // untouched.
            Assert.Equal("new b", File.ReadAllText(Path.Combine(_dst, "b (2).txt")));
            Assert.Equal("new c", File.ReadAllText(readOnly));
            // The skipped a.txt still counts: three files of 5 bytes give 15.
            Assert.Equal((3, 15L), (done.DoneFiles, done.DoneBytes));
        }

        [Fact]
        public void ConflictAppliedToAllOrCancelingTheJob()
        {
            var files = new[] { "a.txt", "b.txt" }.Select(n => Make(_src, n, "new")).ToArray();
            foreach (var n in new[] { "a.txt", "b.txt" }) Make(_dst, n, "old");
            // « si plus récent », gardé pour le reste du travail, se juge fichier par fichier
            File.SetLastWriteTime(Path.Combine(_dst, "a.txt"), DateTime.Now.AddHours(-1));
            File.SetLastWriteTime(Path.Combine(_dst, "b.txt"), DateTime.Now.AddHours(1));
            var asked = 0;
            // ApplyToAll is set inside the callback, so the same answer covers b.txt and the
            // question is asked once.
            _queue.ResolveConflict = (job, info) => { asked++; info.ApplyToAll = true; return ConflictChoice.ReplaceIfNewer; };
            Run(JobKind.Copy, _dst, files);
            Assert.Equal(1, asked);
            Assert.Equal("new", File.ReadAllText(Path.Combine(_dst, "a.txt")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(_dst, "b.txt")));

            // The first conflict cancels the whole move, so every source file must still exist.
            _queue.ResolveConflict = (job, info) => ConflictChoice.CancelJob;
            var canceled = Run(JobKind.Move, _dst, files);
            Assert.Equal(JobState.Canceled, canceled.State);
            Assert.True(files.All(File.Exists));
        }

        [Fact]
        public void WhilePausedTheListOrderDecidesAndACanceledJobNeverRuns()
        {
            var started = new List<TransferJob>();
            // Jobs enter Scanning when they start, so this records the start order. The lock is
            // there because the event can arrive from the queue's worker.
            _queue.JobChanged += j => { if (j.State == JobState.Scanning) lock (started) started.Add(j); };
            TransferJob s1, s2, s3;
            _queue.SetPaused(true);
            try
            {
                s1 = _queue.Enqueue(JobKind.Copy, new[] { Make(_src, "s1.txt", "1") }, _dst);
                s2 = _queue.Enqueue(JobKind.Copy, new[] { Make(_src, "s2.txt", "2") }, _dst);
                s3 = _queue.Enqueue(JobKind.Copy, new[] { Make(_src, "s3.txt", "3") }, _dst);
                Thread.Sleep(200); // the worker has seen the jobs and holds at the pause
                // Moving s2 up by one puts it ahead of s1 while the queue is paused.
                _queue.MoveJob(s2, -1);
                _queue.Cancel(s3);
            }
            finally { _queue.SetPaused(false); }
            // Only s1 and s2 are awaited, since s3 was canceled before it could start.
            for (var i = 0; i < 1000 && !(s1.IsFinished && s2.IsFinished); i++) Thread.Sleep(20);
            lock (started) Assert.Equal(new[] { s2, s1 }, started);
            Assert.Equal(JobState.Canceled, s3.State);
            Assert.False(File.Exists(Path.Combine(_dst, "s3.txt")));
        }

        [Fact]
        public void CancelStopsTheCopyAndLeavesNoPartialFile()
        {
            var big = Path.Combine(_src, "big.bin");
            // SetLength makes a 1 GiB file without writing it, large enough that the cancel
            // arrives mid-copy.
            using (var f = File.Create(big)) f.SetLength(1L << 30);
            var job = _queue.Enqueue(JobKind.Copy, new[] { big }, _dst);
            // Waits until the first bytes have been copied, polling every 5 ms.
            for (var i = 0; i < 1000 && job.DoneBytes == 0; i++) Thread.Sleep(5);
            _queue.Cancel(job);
            for (var i = 0; i < 1000 && !job.IsFinished; i++) Thread.Sleep(20);
            Assert.Equal(JobState.Canceled, job.State);
            // Fewer bytes than the total were copied, and the half-written destination file has
            // been removed.
            Assert.True(job.DoneBytes < job.TotalBytes);
            Assert.False(File.Exists(Path.Combine(_dst, "big.bin")));
            File.Delete(big);
        }

        [Fact]
        public void ReadOnlyDestinationFailsAsAccessDenied()
        {
            var a = Make(_src, "a.txt", "aaa");
            Make(_src, "docs/b.txt", "b");
            var locked = Path.Combine(_dst, "locked");
            Directory.CreateDirectory(locked);
            // 0x140 is octal 0500: the owner may read and enter the folder but not write to it.
            chmod(locked, 0x140); // r-x------
            try
            {
                var job = Run(JobKind.Copy, locked, a, Path.Combine(_src, "docs"));
                Assert.Equal(JobState.DoneWithErrors, job.State);
                Assert.True(job.NeedsAdmin); // MainForm then offers the elevated retry
                Assert.Empty(Directory.GetFileSystemEntries(locked));
                // Both files count as done even though nothing was written: 3 + 1 = 4 bytes.
                Assert.Equal((2, 4L), (job.DoneFiles, job.DoneBytes));
            }
            finally { chmod(locked, 0x1ff); }
        }

        [Fact]
        public void MoveInPlaceDoesNothing()
        {
            var a = Make(_src, "a.txt", "a");
            var job = Run(JobKind.Move, _src, a);
            // Moving a file into its own folder counts no files and leaves it where it was.
            Assert.Equal((JobState.Done, 0), (job.State, job.TotalFiles));
            Assert.Equal(new[] { a }, Directory.GetFiles(_src));
        }

        [Fact]
        public void CopyBesideItselfGetsCopySuffix()
        {
            var a = Make(_src, "a.txt", "a");
            // The first copy gets the " - Copy" suffix, and the second adds " (2)" after it, as
            // the expected names show.
            Run(JobKind.Copy, _src, a);
            Run(JobKind.Copy, _src, a);
            var copy = Lang.T(" - Copie", " - Copy");
            Assert.Equal(new[] { "a" + copy + " (2).txt", "a" + copy + ".txt", "a.txt" },
                Directory.GetFiles(_src).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void FolderIntoItsOwnSubfolderIsRefused()
        {
            // The rule is written for Windows paths, so the destination is given with '\' as the pane
            // would on Windows; the stand-in takes '\' as a separator.
            Make(_src, "docs/sub/b.txt", "b");
            var docs = Path.Combine(_src, "docs");
            // The docs folder is copied into its own sub folder, which the job refuses.
            var job = Run(JobKind.Copy, docs + "\\sub", docs);
            Assert.Equal(JobState.DoneWithErrors, job.State);
            Assert.Single(job.Errors);
            // The refusal leaves the sub folder as it was, holding only b.txt.
            Assert.Equal(new[] { "b.txt" }, Directory.GetFileSystemEntries(Path.Combine(docs, "sub")).Select(Path.GetFileName));
        }

        [Fact]
        public void MissingSourceIsAnError()
        {
            var a = Make(_src, "a.txt", "a");
            // The missing source comes first, and the file after it is still copied.
            var job = Run(JobKind.Copy, _dst, Path.Combine(_src, "gone.txt"), a);
            Assert.Equal(JobState.DoneWithErrors, job.State);
            Assert.Contains(Path.Combine(_src, "gone.txt"), job.Errors.Single());
            Assert.True(File.Exists(Path.Combine(_dst, "a.txt")));
        }

        [Fact]
        public void TotalsAddUpWhenAFileFails()
        {
            var a = Make(_src, "a.txt", "aaaa");
            var b = Make(_src, "b.txt", "bb");
            // Mode 0 removes every right, so b.txt cannot be read.
            chmod(b, 0); // unreadable, as a file the user may not read
            var job = Run(JobKind.Copy, _dst, a, b);
            Assert.Equal(JobState.DoneWithErrors, job.State);
            // The unreadable file still counts in the totals, 4 + 2 = 6 bytes, and is counted as
            // done although it never arrives.
            Assert.Equal((2, 6L), (job.TotalFiles, job.TotalBytes));
            Assert.Equal((2, 6L), (job.DoneFiles, job.DoneBytes));
            Assert.False(File.Exists(Path.Combine(_dst, "b.txt")));
        }
    }
}
