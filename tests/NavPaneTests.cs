using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Obdara.Tests
{
    public class NavPaneTests
    {
        [Fact]
        public void TreeFollowsTheActivePaneAndAClickNavigatesIt()
        {
            var root = TestSetup.TempDir();
            var deep = Path.Combine(root, "a", "b", "c");
            Directory.CreateDirectory(deep);
            foreach (var name in new[] { "item 10", "item 2", ".hidden" }) Directory.CreateDirectory(Path.Combine(root, "a", name));
            using (var form = Gui.Main(deep, root))
            {
                var nav = Gui.Field<NavPane>(form, "_navPane");
                var tree = nav.Controls.OfType<TreeView>().Single();
                int raised = 0;
                nav.NavigateRequested += _ => raised++;
                Gui.Key(form, Keys.Control | Keys.B);
                Assert.True(nav.Visible);
                // le nœud du dossier du panneau actif, ses parents dépliés, sans renvoyer l'événement
                Assert.True(Gui.Pump(() => (string)tree.SelectedNode?.Tag == deep));
                Assert.True(tree.SelectedNode.Parent.Parent.IsExpanded);
                Assert.Equal(new[] { "b", "item 2", "item 10" }, tree.SelectedNode.Parent.Parent.Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(0, raised);

                // un clic sur "item 2" y mène le panneau actif, et l'arbre suit
                var target = tree.SelectedNode.Parent.Parent.Nodes[1];
                tree.SelectedNode.EnsureVisible();
                Application.DoEvents();
                Gui.Click(tree, new Point(target.Bounds.Left + 5, target.Bounds.Top + target.Bounds.Height / 2));
                Assert.True(Gui.Pump(() => Gui.Active(form).CurrentPath == (string)target.Tag));
                Assert.Equal(1, raised);
                Assert.Same(target, tree.SelectedNode);
            }
        }

        [Fact]
        public void TreeSelectsHomeAndStopsAtTheFolderHoldingAnArchive()
        {
            var root = TestSetup.TempDir();
            var zip = Path.Combine(root, "x.zip");
            using (var z = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
                z.CreateEntry("inner/f.txt");
            using (var form = Gui.Main(zip, root))
            {
                var tree = Gui.Field<NavPane>(form, "_navPane").Controls.OfType<TreeView>().Single();
                Assert.Equal(root, (string)tree.SelectedNode.Tag);
                Gui.Active(form).Navigate(AddressBar.Home, true);
                Assert.True(Gui.Pump(() => (string)tree.SelectedNode?.Tag == AddressBar.Home));
            }
        }
    }
}
