/*
 * Drives the duplicates window from scan to trash: two files with the same text, one with other
 * text and a hard link to the first. After the scan it checks the listed rows, then checks the
 * copies while keeping the first, and moves the checked files to a trash folder. That folder is
 * placed under a temporary XDG_DATA_HOME, and the old value is put back at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace Obdara.Tests
{
    /// <summary>Find duplicates (Ctrl+Shift+D): groups of identical files, the same file counted
    /// once, and the checked copies sent to the trash.</summary>
    public class DuplicatesTests
    {
        /// <summary>
        /// Makes a hard link: a second name for the same file data, not a copy.
        /// </summary>
        [DllImport("libc")] private static extern int link(string target, string name);

        /// <summary>
        /// Finds the button by its label in the current language, so the test passes in French or
        /// English.
        /// </summary>
        private static void Click(Form form, string fr, string en) =>
            Gui.Descendants(form).OfType<Button>().First(b => b.Text == Lang.T(fr, en)).PerformClick();

        private static void Pump(Func<bool> until) => Assert.True(Gui.Pump(until));

        [Fact]
        public void CopiesAreGroupedOnceAndTheCheckedOneGoesToTheTrash()
        {
            var dir = TestSetup.TempDir();
            var trash = TestSetup.TempDir();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "same text");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "same text");
            File.WriteAllText(Path.Combine(dir, "other.txt"), "else text");
            link(Path.Combine(dir, "a.txt"), Path.Combine(dir, "hard.txt"));   // a.txt itself, under a second name
            var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", trash);
            using (var form = new DuplicatesForm(dir, null))
                try
                {
                    form.Show();
                    var list = Gui.Descendants(form).OfType<ListView>().First();
                    Click(form, "Analyser", "Scan");
                    // Rows appear only after the scan finishes, so messages are pumped until one
                    // shows.
                    Pump(() => list.Items.Count > 0);
                    var rows = list.Items.Cast<ListViewItem>().Select(r => Path.GetFileName(r.Text)).ToList();
                    // Exactly two rows: a.txt and hard.txt are one file and count once, so the
                    // group holds that file and b.txt, while other.txt has no twin.
                    Assert.Equal(2, rows.Count);
                    Assert.Contains("b.txt", rows);

                    Click(form, "Cocher les copies (garder la première)", "Check copies (keep the first)");
                    var copy = Path.Combine(dir, rows[1]);
                    Click(form, "Mettre les cochés à la corbeille", "Move checked to Recycle Bin");
                    Assert.False(File.Exists(copy));
                    // The trashed copy lands under Trash/files in the redirected data folder with
                    // its content unchanged.
                    Assert.Equal("same text", File.ReadAllText(Path.Combine(trash, "Trash", "files", rows[1])));
                    Assert.True(File.Exists(Path.Combine(dir, rows[0])));
                    Assert.Empty(list.Items);   // a group of one lists no duplicates
                }
                finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
        }
    }
}
