using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Obdara.Tests
{
    /// <summary>The file pane as the main window shows it: MainForm started on two folders, the
    /// left pane active, the right one its other pane.</summary>
    public class FilePaneTests : IDisposable
    {
        private readonly string _a = TestSetup.TempDir(), _b = TestSetup.TempDir();
        private MainForm _form;
        private FilePane _left, _right;

        private static void Pump(Func<bool> until) => Assert.True(Gui.Pump(until));

        private void Start(string left = null)
        {
            Settings.Set("UpdateCheck", false);
            Settings.Set("LeftTabs", null);   // un seul onglet à gauche, quoi qu'une autre fenêtre ait laissé
            _form = new MainForm(new[] { left ?? _a, _b });
            _form.Show();
            Pump(() => NetPlaces.ActivePane()?.CurrentPath == (left ?? _a) && NetPlaces.ActivePane().OtherPane()?.CurrentPath == _b);
            _left = NetPlaces.ActivePane();
            _right = _left.OtherPane();
            _left.SortTo(0, true);   // le tri est gardé d'une fenêtre à l'autre
        }

        private string Put(string dir, string name, string text = "")
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>The rows as the list shows them.</summary>
        private static string[] Rows(FilePane p, int column = 0) =>
            Enumerable.Range(0, p.List.VirtualListSize).Select(i => p.List.Items[i].SubItems[column].Text).ToArray();

        private static void Select(FilePane p, string name)
        {
            p.List.SelectedIndices.Clear();
            p.List.SelectedIndices.Add(Array.IndexOf(Rows(p), name));
        }

        private static Label Status(FilePane p) => p.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Label>().Single();

        /// <summary>Un chemin tapé dans la barre d'adresse (Ctrl+L), validé par Entrée.</summary>
        private static void Type(FilePane p, string path) => Gui.Field<Action<string>>(Gui.Field<AddressBar>(p, "_address"), "PathTyped")(path);

        /// <summary>The pages reload themselves when a job ends: waits for the files and the row.</summary>
        private static void Arrives(FilePane p, string file) =>
            Pump(() => File.Exists(Path.Combine(p.CurrentPath, file)) && Rows(p).Contains(file));

        public void Dispose()
        {
            FilePane.ShowHidden = true;
            _form?.Close();
            _form?.Dispose();
        }

        [Fact]
        public void FolderListsSortsHidesRenamesCreatesAndDeletes()
        {
            Directory.CreateDirectory(Path.Combine(_a, "Zdir"));
            Put(_a, "sub/in.txt", "12345");
            Put(_a, "a.txt", "aaa");
            Put(_a, "file10.txt", "10");
            Put(_a, "file2.txt", "2");
            File.SetAttributes(Put(_a, ".h", "h"), FileAttributes.Hidden);
            Start();
            Assert.True(_left.InContent);   // le clavier va à la liste dès le démarrage
            // un onglet fermé (Ctrl+W) rend le clavier à la liste de celui qui reste
            Gui.Key(_form, Keys.Control | Keys.N);
            Gui.Key(_form, Keys.Control | Keys.W);
            Assert.True(Gui.Active(_form) == _left && _left.InContent);
            // un double-clic ferme l'onglet (le premier, toujours dans la bande) ; le relâchement
            // venu après la fermeture ne change rien
            Gui.Key(_form, Keys.Control | Keys.N);
            var tabs = (PaneTabs)_left.Parent.Parent;
            var strip = Gui.Field<ToolStrip>(tabs, "_strip");
            var tab = strip.Items[0].Bounds;
            var at = new System.Drawing.Point(tab.Left + tab.Width / 2, tab.Top + tab.Height / 2);
            Gui.Mouse(strip, at, 0x200, 0x201, 0x202, 0x203);
            Pump(() => !tabs.Panes.Contains(_left));
            Gui.Mouse(strip, at, 0x202);
            _left = tabs.Panes.Single();   // l'onglet de Ctrl+N, sur le même dossier et le même tri
            Assert.True(Gui.Active(_form) == _left && _left.InContent);
            // dossiers d'abord, noms dans l'ordre de StrCmpLogicalW ; tailles des dossiers calculées
            Assert.Equal(new[] { "sub", "Zdir", ".h", "a.txt", "file2.txt", "file10.txt" }, Rows(_left));
            Pump(() => Rows(_left, 3)[0] == Fmt.Size(5));

            FilePane.ShowHidden = false;
            _left.Reload(true);
            Pump(() => !Rows(_left).Contains(".h"));
            _left.SortTo(3, false);
            Assert.Equal(new[] { "sub", "Zdir", "a.txt", "file10.txt", "file2.txt" }, Rows(_left));

            // nouveau dossier : nom libre, puis renommé sur place
            Directory.CreateDirectory(Path.Combine(_a, Lang.T("Nouveau dossier", "New folder")));
            _left.NewFolder();
            Pump(() => _left.IsEditing);
            var box = _left.List.Controls.OfType<TextBox>().Single();
            Assert.Equal(Lang.T("Nouveau dossier", "New folder") + " (2)", box.Text);
            box.Text = "Made";
            _left.FocusList();   // quitter la case valide le nom, comme Entrée
            Pump(() => Rows(_left).Contains("Made") && _left.SelectedEntries().Single().Name == "Made");
            Assert.True(Directory.Exists(Path.Combine(_a, "Made")));

            _left.DeleteSelected(true);
            Pump(() => !Rows(_left).Contains("Made"));
            Assert.False(Directory.Exists(Path.Combine(_a, "Made")));
        }

        [Theory]
        [InlineData("pack.zip")]
        [InlineData("pack.tar.gz")]
        public void ArchiveSubfolderIsListedAndAnEntryCopiedOut(string name)
        {
            var content = TestSetup.TempDir();
            Put(content, "docs/a.txt", "alpha");
            Put(content, "docs/inner/b.txt", "b");
            Put(content, "top.txt", "t");
            string archive = Path.Combine(_a, name);
            if (name.EndsWith(".zip"))
                using (var zip = new ZipArchive(File.Create(archive), ZipArchiveMode.Create))
                    foreach (var f in new[] { "docs/a.txt", "docs/inner/b.txt", "top.txt" })
                        using (var s = zip.CreateEntry(f).Open()) using (var i = File.OpenRead(Path.Combine(content, f))) i.CopyTo(s);
            else
                Process.Start(new ProcessStartInfo("tar", "czf \"" + archive + "\" -C \"" + content + "\" docs top.txt") { UseShellExecute = false }).WaitForExit();
            Start(Path.Combine(archive, "docs"));
            Assert.True(_left.IsArchive);
            Assert.Equal(new[] { "inner", "a.txt" }, Rows(_left));

            // un dossier absent de l'archive échoue comme un dossier absent : message, page gardée, pas d'historique
            Type(_left, Path.Combine(archive, "nope"));
            Pump(() => !Status(_left).Text.Contains(Lang.T("élément", "item")));
            Assert.Equal(Path.Combine(archive, "docs"), _left.CurrentPath);
            Assert.DoesNotContain(Path.Combine(archive, "nope"), PathHistory.Items);

            // F5 : extrait dans un dossier temporaire, puis la file copie vers l'autre panneau
            Select(_left, "a.txt");
            _form.Controls.OfType<ToolStrip>().SelectMany(s => s.Items.OfType<ToolStripButton>()).First(b => b.Text?.StartsWith("F5") == true).PerformClick();
            Arrives(_right, "a.txt");
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_b, "a.txt")));
        }

        [Fact]
        public void ThisPcHomeAndNetworkPages()
        {
            Start();
            _left.Navigate("::PC", true);
            Pump(() => _left.IsThisPC && _left.CurrentPath == "::PC");
            var root = _left.SelectionOrFiles().First(e => e.FullPath == Path.GetPathRoot(_a));
            Assert.True(root.IsDrive && root.Size > 0 && root.Free >= 0);
            Assert.Contains(Fmt.Size(root.Free), Rows(_left, 3)[_left.SelectionOrFiles().IndexOf(root)]);

            _left.Navigate("::HOME", true);
            Pump(() => _left.IsHome);
            Assert.Contains(_left.SelectionOrFiles(), e => e.FullPath == Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

            _left.Navigate("::NET", true);
            Pump(() => _left.CurrentPath == "::NET" && _left.IsThisPC && !_left.IsHome);
            Assert.Contains(_left.SelectionOrFiles(), e => e.FullPath == @"\\" + Environment.MachineName && e.IsDir);
        }

        [Fact]
        public void ClipboardCopyAndCutGoThroughTheQueue()
        {
            Put(_a, "copied.txt", "c");
            Put(_a, "cut.txt", "x");
            Start();
            Select(_left, "copied.txt");
            _left.CopyToClipboard(false);
            _right.Paste();
            Arrives(_right, "copied.txt");
            Assert.True(File.Exists(Path.Combine(_a, "copied.txt")));

            Select(_left, "cut.txt");
            _left.CopyToClipboard(true);
            _right.Paste();
            Arrives(_right, "cut.txt");
            Pump(() => !File.Exists(Path.Combine(_a, "cut.txt")) && !Rows(_left).Contains("cut.txt"));
            Assert.Equal(JobKind.Move, _left.Queue.Jobs.Last().Kind);

            // ni dans Ce PC ni dans une archive
            int jobs = _left.Queue.Jobs.Length;
            _right.Navigate("::PC", true);
            Pump(() => _right.IsThisPC);
            _right.Paste();
            Assert.Equal(jobs, _left.Queue.Jobs.Length);
        }

        [Fact]
        public void ChecksumColumnIsFilledByAQueueJob()
        {
            Put(_a, "one.txt", "abc");
            Put(_a, "two.txt", "abcd");
            Start();
            Select(_left, "one.txt");
            _left.ComputeChecksums(ChecksumColumn.Md5);
            var job = _left.Queue.Jobs.Last();
            Assert.Equal(JobKind.Checksum, job.Kind);
            Pump(() => job.IsFinished);
            Assert.Equal(JobState.Done, job.State);
            // seule la sélection est hachée
            Assert.Equal(new[] { "900150983cd24fb0d6963f7d28e17f72", "" }, Rows(_left, 4));
        }

        [Fact]
        public void MissingFolderKeepsThePageAndMediaDetailsShowInTheStatusLine()
        {
            var movie = Path.Combine(_a, "clip.mp4");
            Process.Start(new ProcessStartInfo("ffmpeg", "-v quiet -f lavfi -i testsrc=duration=2:size=64x48:rate=10 -c:v mpeg4 \"" + movie + "\"") { UseShellExecute = false }).WaitForExit();
            Start();
            var status = Status(_left);
            Type(_left, Path.Combine(_a, "gone"));
            Pump(() => !status.Text.Contains(Lang.T("élément", "item")));
            Assert.Equal(_a, _left.CurrentPath);
            // la touche Entrée relâchée rafraîchit la ligne d'état : le message reste
            string error = status.Text;
            typeof(FilePane).GetMethod("StatusSoon", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_left, null);
            Pump(() => !Gui.Field<bool>(_left, "_statusPending"));
            Assert.Equal(error, status.Text);

            _left.List.FocusedItem = _left.List.Items[Array.IndexOf(Rows(_left), "clip.mp4")];
            _left.Reload(false);
            Pump(() => status.Text.Contains("64×48"));
            Assert.Contains(Fmt.Duration(TimeSpan.FromSeconds(2)), status.Text);
        }
    }
}
