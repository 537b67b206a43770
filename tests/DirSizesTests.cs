/*
 * Runs DirSizes.Compute on a fresh temporary root through a helper that keeps only the last size
 * reported. The tests then check the byte, file, folder and error counts, the entry DirSizes.Get
 * returns afterwards, and when a complete result is reused or dropped.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Obdara.Tests
{
    /// <summary>Folder sizes (F3), as the pane asks DirSizes for them.</summary>
    public class DirSizesTests
    {
        /// <summary>
        /// Creates symbolic links through the C library, so these tests need a Unix host.
        /// </summary>
        [DllImport("libc")] private static extern int symlink(string target, string link);

        private readonly string _root = TestSetup.TempDir();

        /// <summary>
        /// The callback may fire more than once; only the last DirSize it receives is returned, or
        /// null if it never fires.
        /// </summary>
        private DirSize Compute(bool force)
        {
            DirSize last = null;
            DirSizes.Compute(new List<string> { _root }, force, CancellationToken.None, (path, size) => last = size);
            return last;
        }

        private void Write(string name, int bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, name)));
            File.WriteAllBytes(Path.Combine(_root, name), new byte[bytes]);
        }

        [Fact]
        public void SizeCountsEveryFileBelowWithoutEnteringLinks()
        {
            Write("a.bin", 300);
            Write(".hidden", 40);
            Write("sub/b.bin", 20);
            Write("sub/deep/c.bin", 1);
            symlink(_root, Path.Combine(_root, "sub", "loop"));   // would never end if followed
            var size = Compute(false);
            Assert.True(size.Complete);
            // 361 is 300 + 40 + 20 + 1 over four files, the dot-named one included.
            Assert.Equal((361L, 4L, 3L, 0), (size.Bytes, size.Files, size.Folders, size.Errors));
            // A lookup with a trailing backslash must give back the very same object, so the
            // stored entry ignores that separator.
            Assert.Same(size, DirSizes.Get(_root + "\\"));
        }

        [Fact]
        public void UnreadableFolderIsAnErrorAndTheRestCounts()
        {
            Write("a.bin", 5);
            Write("locked/b.bin", 7);
            // Mode 0 removes every permission so the folder can't be listed; 0x1ff gives read,
            // write and execute back to all so cleanup can remove it.
            TransferTests.chmod(Path.Combine(_root, "locked"), 0);
            try
            {
                var size = Compute(false);
                // Only a.bin's 5 bytes count, the locked folder adds one error, and the result is
                // still marked complete.
                Assert.Equal((5L, 1, true), (size.Bytes, size.Errors, size.Complete));
            }
            finally { TransferTests.chmod(Path.Combine(_root, "locked"), 0x1ff); }
        }

        [Fact]
        public void CompleteSizeIsKeptUntilForcedOrInvalidated()
        {
            Write("a.bin", 5);
            Compute(false);
            Write("b.bin", 7);
            // The unforced call returns the kept 5 bytes although b.bin now exists; forcing
            // rescans and finds 5 + 7 = 12.
            Assert.Equal(5L, Compute(false).Bytes);
            Assert.Equal(12L, Compute(true).Bytes);
            DirSizes.Invalidate(_root);
            Assert.Null(DirSizes.Get(_root));
        }
    }
}
