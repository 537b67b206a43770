/*
 * Exercises work that the main window starts. A first window's tabs, folders and sort order are
 * saved on close and restored by a second window opened with no paths. A folder visited after
 * start counts toward automatic favourites. The compare form lists only differing files with a
 * direction, and the checksum and batch-rename forms act on the active pane's files.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Obdara.Tests
{
    /// <summary>Les travaux que la fenêtre principale lance sans fenêtre propre à chaque panneau :
    /// reprise au démarrage suivant, favoris automatiques, outils (comparer, renommer, sommes).</summary>
    public class JobsTests
    {
        private static string Put(string dir, string name, string text)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Gui.Field fetches the member named List from the form: the ListView each tool form
        /// fills.
        /// </summary>
        private static ListView Rows(Form f) => Gui.Field<ListView>(f, "List");

        [Fact]
        public void WindowPanesAndTabsComeBackAtTheNextStart()
        {
            string a = TestSetup.TempDir(), b = TestSetup.TempDir(), c = TestSetup.TempDir();
            using (var form = Gui.Main(a, b))
            {
                // Ctrl+N : un onglet de plus à gauche, mené ailleurs et trié autrement
                Gui.Key(form, Keys.Control | Keys.N);
                // Gui.Active returns the new tab, which is the one moved to c; the first left tab
                // stays on a.
                var tab = Gui.Active(form);
                tab.Navigate(c, true);
                Assert.True(Gui.Pump(() => tab.CurrentPath == c));
                // une relecture (Ctrl+R) n'est pas une visite
                Put(c, "new.txt", "");
                tab.Reload(true);
                Assert.True(Gui.Pump(() => tab.List.VirtualListSize > 0));
                tab.SortTo(3, false);
                // un dossier visité après le démarrage compte pour les favoris automatiques
                Assert.Contains(Favorites.Top(10), kv => kv.Key == c && kv.Value == 1);
                Assert.DoesNotContain(Favorites.Top(10), kv => kv.Key == b);
                form.Close();
            }
            // Reloading settings from storage shows what closing the window saved, not what stayed
            // in memory.
            Settings.Load();
            // With no paths given, the window must rebuild its panes and tabs from the saved
            // settings.
            using (var form = new MainForm(new string[0]))
            {
                form.Show();
                Assert.True(Gui.Pump(() => Gui.Active(form)?.CurrentPath == c));
                var active = Gui.Active(form);
                var tabs = (PaneTabs)active.Parent.Parent;
                // The left side keeps both tabs in order, the first on a and the Ctrl+N tab on c,
                // which is the active one.
                Assert.Equal(new[] { a, c }, tabs.Panes.Select(p => p.CurrentPath));
                Assert.Equal(b, active.OtherPane().CurrentPath);
                // Column 3 descending, set by SortTo(3, false), comes back for that tab.
                Assert.Equal(3, active.SortColumn);
                Assert.False(active.SortAscending);
                form.Close();
            }
        }

        [Fact]
        public void CompareListsTheDifferencesAndChecksOnlySafeCopies()
        {
            string a = TestSetup.TempDir(), b = TestSetup.TempDir();
            Put(a, "same.txt", "x"); Put(b, "same.txt", "x");
            Put(a, "left.txt", "l");
            // The left old.txt is a day older and shorter than b's, so b's newer copy is the one
            // that should win.
            File.SetLastWriteTime(Put(a, "old.txt", "1"), DateTime.Now.AddDays(-1));
            Put(b, "old.txt", "22");
            using (var f = new CompareForm(a, b, new TransferQueue()))
            {
                f.Show();
                // Two rows only: same.txt matches on both sides and isn't listed.
                Assert.True(Gui.Pump(() => Rows(f).Items.Count == 2));
                var rows = Rows(f).Items.Cast<ListViewItem>().ToDictionary(i => i.Text);
                // Column 3 holds the direction: left.txt exists only on the left and goes right.
                Assert.Equal("→", rows["left.txt"].SubItems[3].Text);
                Assert.True(rows["left.txt"].Checked);
                // la droite, plus récente, gagne dans les deux sens : la copie n'écrase rien
                Assert.Equal("←", rows["old.txt"].SubItems[3].Text);
                Assert.True(rows["old.txt"].Checked);
            }
        }

        [Fact]
        public void BatchRenameAndChecksumsActOnThePaneSelection()
        {
            string a = TestSetup.TempDir(), b = TestSetup.TempDir();
            Put(a, "x.txt", "abc"); Put(a, "y.txt", "abc");
            using (var form = Gui.Main(a, b))
            {
                var pane = Gui.Active(form);
                // Nothing is selected, so SelectionOrFiles gives both files once the listing has
                // arrived.
                Assert.True(Gui.Pump(() => pane.SelectionOrFiles().Count == 2));
                // Directories are filtered out before hashing.
                using (var f = new ChecksumForm(pane.SelectionOrFiles().Where(e => !e.IsDir)))
                {
                    f.Show();
                    Assert.True(Gui.Pump(() => Rows(f).Items.Cast<ListViewItem>().All(i => i.SubItems[2].Text.Length > 0)));
                    // Both files hold "abc"; the digest is lowercased first, so the case the form
                    // uses doesn't matter.
                    Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Rows(f).Items[0].SubItems[2].Text.ToLowerInvariant());
                }
                using (var f = new RenameForm(pane.SelectionOrFiles()))
                {
                    f.Show();
                    // Replaces the default [N] pattern; [C] numbers the files with two digits, so
                    // x.txt and y.txt become doc 01.txt and doc 02.txt, keeping their extensions.
                    Gui.Descendants(f).OfType<TextBox>().First(t => t.Text == "[N]").Text = "doc [C]";
                    Gui.Descendants(f).OfType<Button>().First(x => x.Text == Lang.T("Renommer", "Rename")).PerformClick();
                }
                // Sorted so the check doesn't depend on the order GetFiles returns.
                Assert.Equal(new[] { "doc 01.txt", "doc 02.txt" }, Directory.GetFiles(a).Select(Path.GetFileName).OrderBy(n => n));
                form.Close();
            }
        }
    }
}
