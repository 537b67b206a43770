/*
 * Runs the search dialog end to end on a temporary folder tree whose names, sizes, dates and
 * contents are chosen so that each query matches a known set of files. The dialog is opened by its
 * shortcut, and Search types a query into the private box. Results then waits until the delayed
 * search has both started and ended, and reads the sorted names from the list. One dialog instance
 * serves every query, so each assertion depends only on the latest text and scope. The test ends
 * by opening a result and by reopening the dialog from This PC.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Obdara.Tests
{
    /// <summary>The search dialog as MainForm opens it (Ctrl+Shift+F), on a folder tree made here.</summary>
    public class SearchTests
    {
        static string[] Search(SearchForm form, string text)
        {
            // Setting Text is enough to start a search: nothing is submitted, and the dialog
            // reacts to the change after its typing pause.
            Gui.Field<TextBox>(form, "_query").Text = text;
            return Results(form);
        }

        // la saisie relance la recherche après une pause ; fini quand plus rien n'attend ni ne tourne
        static string[] Results(SearchForm form)
        {
            // Both conditions are needed. The timer being off alone could pass before the pause
            // has started a search, and a null Cts alone could pass while the timer still waits.
            // Gui.Pump returns false if they never hold, so the test fails instead of hanging.
            Assert.True(Gui.Pump(() => !Gui.Field<System.Windows.Forms.Timer>(form, "_typing").Enabled
                                       && Gui.Field<CancellationTokenSource>(form, "Cts") == null));
            // Ordinal sorting makes the expected arrays independent of the order the search found
            // files in; "plage.png" sorts before "vacances.JPG".
            return Gui.Field<ListView>(form, "List").Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        static SearchForm Open(MainForm main)
        {
            Gui.Key(main, Keys.Control | Keys.Shift | Keys.F);
            // Last picks the dialog just opened, since an earlier one may still be among the owned
            // forms when the test reopens it from This PC.
            return main.OwnedForms.OfType<SearchForm>().Last();
        }

        [Fact]
        public void FindsByWordsWildcardsFiltersContentAndSimilarityAndOpensAResult()
        {
            var root = TestSetup.TempDir();
            Directory.CreateDirectory(Path.Combine(root, "photos"));
            Directory.CreateDirectory(Path.Combine(root, "docs"));
            File.WriteAllText(Path.Combine(root, "Rapport annuel 2024.txt"), "Le bilan des ventes");
            // Only the sizes matter here: 2000 bytes stays under size:>10kb and the 50000-byte png
            // passes it.
            File.WriteAllBytes(Path.Combine(root, "photos", "vacances.JPG"), new byte[2000]);
            File.WriteAllBytes(Path.Combine(root, "photos", "plage.png"), new byte[50000]);
            File.WriteAllText(Path.Combine(root, "docs", "notes.md"), "rien");
            File.WriteAllText(Path.Combine(root, "old.log"), "x");
            // The old modification date is what dm: matches. Every other file keeps the time it
            // was written.
            File.SetLastWriteTime(Path.Combine(root, "old.log"), new DateTime(2020, 5, 1));
            var docx = Path.Combine(root, "docs", "lettre.docx");
            // A minimal docx: a zip holding only word/document.xml. The phrase is split across two
            // runs, the second keeping its leading space, so "chère amie" is found only if the
            // runs' text is joined.
            using (var z = new ZipArchive(File.Create(docx), ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("word/document.xml").Open()))
                w.Write("<w:document><w:body><w:p><w:r><w:t>Chère</w:t></w:r><w:r><w:t xml:space=\"preserve\"> amie</w:t></w:r></w:p></w:body></w:document>");

            using (var main = Gui.Main(root, root))
            {
                var form = Open(main);
                Assert.Equal(new[] { "Rapport annuel 2024.txt" }, Search(form, "rapport 2024"));
                // The pattern *.jpg matches vacances.JPG, so wildcard matching ignores case.
                Assert.Equal(new[] { "plage.png", "vacances.JPG" }, Search(form, "*.jpg;*.png"));
                Assert.Equal(new[] { "notes.md" }, Search(form, "ext:md"));
                Assert.Equal(new[] { "plage.png" }, Search(form, "size:>10kb"));
                Assert.Equal(new[] { "old.log" }, Search(form, "dm:2020"));
                Assert.Equal(new[] { "Rapport annuel 2024.txt" }, Search(form, "content:ventes"));
                Assert.Equal(new[] { "lettre.docx" }, Search(form, "content:\"chère amie\""));
                // With no exact match, a misspelled query comes back as a similar name, marked by
                // the ≈ prefix in the item text.
                Assert.Equal(new[] { "≈ vacances.JPG" }, Search(form, "vcnces"));
                // An unknown filter yields an empty list, and the status label names the filter it
                // could not read.
                Assert.Empty(Search(form, "type:bogus"));
                Assert.Equal(Lang.T("Filtre incompris : ", "Unknown filter: ") + "type:bogus", Gui.Field<Label>(form, "Status").Text);

                // "this folder" leaves the subfolders out
                Assert.Equal(new[] { "notes.md", "old.log" }, Search(form, "ext:log;md"));
                // Changing the scope reruns the search without new text, and Results waits for
                // that rerun. From the root folder only old.log is left, because notes.md sits in
                // docs.
                Gui.Field<ComboBox>(form, "_scope").SelectedIndex = SearchForm.ScopeFolder;
                Assert.Equal(new[] { "old.log" }, Results(form));

                // Enter on a result: the active pane opens its folder with the file selected
                Gui.Field<ComboBox>(form, "_scope").SelectedIndex = SearchForm.ScopeTree;
                // Results is called for its wait only, so the list again holds the whole-tree
                // results before one is selected.
                Results(form);
                var list = Gui.Field<ListView>(form, "List");
                list.Items.Cast<ListViewItem>().Single(i => i.Text == "notes.md").Selected = true;
                // WndProc is called with WM_KEYDOWN (0x100) carrying Enter, so the key reaches the
                // list as if typed, without the window needing focus.
                typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(list, new object[] { Message.Create(list.Handle, 0x100, (IntPtr)Keys.Enter, IntPtr.Zero) });
                var pane = Gui.Active(main);
                // Navigation in the pane completes later, so the folder is polled for rather than
                // checked at once.
                Assert.True(Gui.Pump(() => pane.CurrentPath == Path.Combine(root, "docs")));
                Assert.Equal(new[] { Path.Combine(root, "docs", "notes.md") }, pane.SelectedPaths());
                form.Close();

                // from This PC there is no folder: only all drives can be searched
                pane.Navigate(AddressBar.ThisPC, true);
                Assert.True(Gui.Pump(() => pane.IsThisPC));
                // The dialog is opened again after the first one was closed, now with This PC
                // shown in the active pane.
                var scope = Gui.Field<ComboBox>(Open(main), "_scope");
                Assert.Equal(SearchForm.ScopeComputer, scope.SelectedIndex);
                Assert.False(scope.Enabled);
            }
        }
    }
}
