/*
 * Shows a real address bar in a form and points it at a temporary folder holding numbered,
 * lettered and spaced subfolders, a dot-named folder and a file. It then opens that folder's crumb
 * drop-down and checks which names it lists and in what order.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Obdara.Tests
{
    /// <summary>The address bar's folder drop-downs list the subfolders as Explorer sorts them.</summary>
    public class AddressBarTests
    {
        [Fact]
        public void FolderDropDownSortsNumbersAsNumbersAndHidesHiddenFolders()
        {
            var dir = TestSetup.TempDir();
            foreach (var name in new[] { "10", "2", "b", "A", "file 1", ".hidden" }) Directory.CreateDirectory(Path.Combine(dir, name));
            File.WriteAllText(Path.Combine(dir, "z.txt"), "");
            using (var form = new Form())
            {
                var bar = new AddressBar { Dock = DockStyle.Top };
                form.Controls.Add(bar);
                form.Show();
                bar.Path = dir;
                // The crumb for the folder itself is the split button whose Tag is its full path;
                // Single fails if none or several match.
                var crumb = bar.Controls.OfType<ToolStrip>().SelectMany(s => s.Items.OfType<ToolStripSplitButton>())
                    .Single(b => (string)b.Tag == dir);
                crumb.ShowDropDown();
                Application.DoEvents();
                // "2" comes before "10" as a number, "A" before "b" whatever the case; ".hidden"
                // and z.txt must be absent.
                Assert.Equal(new[] { "2", "10", "A", "b", "file 1" }, crumb.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                crumb.HideDropDown();
            }
        }
    }
}
