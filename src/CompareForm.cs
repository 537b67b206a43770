/*
 * Lets the user compare two folders, review the differences and queue copies that bring them in
 * line. The Compare button runs FolderCompare.Run in the background and keeps only the items that
 * are not the same. Fill turns those items into list rows, and each row's arrow and default check
 * mark come from Direction, which reads the direction combo; changing the combo therefore refills
 * the rows. Synchronize copies the checked rows. It asks for confirmation, warns when newer files
 * would be replaced by older ones, enqueues one copy job per destination folder on the shared
 * TransferQueue, and then closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Obdara
{
    /// <summary>Compares two folders and copies the differences one way or both ways.</summary>
    sealed class CompareForm : ToolForm
    {
        private readonly string _left;
        private readonly string _right;
        private readonly ComboBox _direction;
        /// <summary>
        /// Holds only the differing items of the last comparison, and is emptied while a comparison
        /// runs so the list never shows stale rows.
        /// </summary>
        private List<DiffItem> _diff = new List<DiffItem>();

        public CompareForm(string left, string right, TransferQueue queue) : base(Lang.T("Comparer et synchroniser", "Compare and synchronize"), 1000, 600)
        {
            _left = left;
            _right = right;
            Caption(Lang.T("Gauche : ", "Left: ") + left); EndRow();
            Caption(Lang.T("Droite : ", "Right: ") + right); EndRow();
            var recurse = Check(Lang.T("Sous-dossiers", "Subfolders"), true);
            var content = Check(Lang.T("Comparer le contenu (plus lent)", "Compare contents (slower)"), false);
            // The entry order fixes the SelectedIndex values that Direction switches on: 0 is both
            // ways, 1 is left to right and 2 is right to left.
            _direction = Combo(Lang.T("Sens", "Direction"), 250, Lang.T("Les deux (le plus récent gagne)", "Both ways (newest wins)"),
                Lang.T("Gauche → droite", "Left → right"), Lang.T("Droite → gauche", "Right → left"));
            Button go = null;
            go = TopButton(Lang.T("Comparer", "Compare"), () =>
            {
                var errors = new List<string>();
                // The check boxes are read here on the UI thread, so the background work uses the
                // values from the moment Compare was clicked.
                bool r = recurse.Checked, c = content.Checked;
                _diff = new List<DiffItem>();
                Fill();
                Status.Text = Lang.T("Comparaison…", "Comparing…");
                Background(go, ct => FolderCompare.Run(_left, _right, r, c, errors, ct), result =>
                {
                    // Identical files are only counted for the status text and are never listed.
                    int same = result.Count(i => i.Status == DiffStatus.Same);
                    _diff = result.Where(i => i.Status != DiffStatus.Same).ToList();
                    Fill();
                    Status.Text = _diff.Count + Lang.T(" différence(s), ", " difference(s), ") + same + Lang.T(" fichier(s) identique(s)", " identical file(s)") + ErrorText(errors);
                });
            });
            List.CheckBoxes = true;
            Column(Lang.T("Élément", "Item"), 360, false);
            Column(Lang.T("État", "Status"), 140, false);
            Column(Lang.T("Gauche", "Left"), 180, false);
            Column("Action", 60, false);
            Column(Lang.T("Droite", "Right"), 180, false);
            // A row with no copy direction cannot be checked, whether by the user or by Fill. That
            // covers a type clash, an item missing on the source side in a one-way mode, and a
            // status with no winner.
            List.ItemCheck += (_, e) => { if (Direction((DiffItem)List.Items[e.Index].Tag) == 0) e.NewValue = CheckState.Unchecked; };
            _direction.SelectedIndexChanged += (_, __) => Fill();
            BottomButton(Lang.T("Copier les éléments cochés…", "Copy checked items…"), () => Synchronize(queue));
            BottomButton(Lang.T("Fermer", "Close"), Close);
            // The comparison starts as soon as the form appears, without a click.
            Shown += (_, __) => go.PerformClick();
        }

        /// <summary>1 = copy the left item onto the right, −1 = the other way, 0 = leave it (or a type clash, which has no single winner).</summary>
        private int Direction(DiffItem i)
        {
            if (i.TypeClash) return 0;
            switch (_direction.SelectedIndex)
            {
                // One-way modes copy whatever exists on the source side, even when the destination
                // is newer. An item that exists only on the destination side gets 0, so nothing is
                // ever deleted.
                case 1: return i.Left != null ? 1 : 0;
                case 2: return i.Right != null ? -1 : 0;
            }
            // Both-ways mode (index 0, or no selection) copies the newer or only copy. Any other
            // status, such as plain different contents, gets 0 and is left alone.
            if (i.Status == DiffStatus.OnlyLeft) return 1;
            if (i.Status == DiffStatus.LeftNewer) return 1;
            if (i.Status == DiffStatus.RightNewer || i.Status == DiffStatus.OnlyRight) return -1;
            return 0;
        }

        /// <summary>True when the copy replaces a file that is more recent than its source — the one
        /// case where accepting blindly loses data.</summary>
        private bool OverwritesNewer(DiffItem i)
        {
            var d = Direction(i);
            // Only one-way modes can make this true, because in both-ways mode a RightNewer item
            // already points left and a LeftNewer item points right.
            return (d > 0 && i.Status == DiffStatus.RightNewer) || (d < 0 && i.Status == DiffStatus.LeftNewer);
        }

        private static string Describe(FileSystemInfo f)
        {
            if (f == null) return "—";
            // Files show their size and last write time, while folders show only a word.
            return f is FileInfo fi ? Fmt.Size(fi.Length) + "  " + Fmt.Date(f.LastWriteTime)
                : Lang.T("dossier", "folder");
        }

        private void Fill()
        {
            List.BeginUpdate();
            List.Items.Clear();
            var items = _diff.Select(i =>
            {
                var d = Direction(i);
                var label = i.TypeClash ? Lang.T("fichier / dossier", "file / folder")
                    : i.Status == DiffStatus.OnlyLeft ? Lang.T("seulement à gauche", "left only")
                    : i.Status == DiffStatus.OnlyRight ? Lang.T("seulement à droite", "right only")
                    : i.Status == DiffStatus.LeftNewer ? Lang.T("gauche plus récent", "left newer")
                    : i.Status == DiffStatus.RightNewer ? Lang.T("droite plus récent", "right newer")
                    : Lang.T("différents", "different");
                return new ListViewItem(new[] { i.Relative + (i.IsDir ? "\\" : ""), label, Describe(i.Left), d > 0 ? "→" : d < 0 ? "←" : "", Describe(i.Right) }) { Tag = i };
            }).ToArray();
            // Rows are added before they are checked because the ItemCheck handler looks each row
            // up by its index in List.Items.
            List.Items.AddRange(items);
            foreach (var it in items)
            {
                var d = (DiffItem)it.Tag;
                // By default a row is checked only when it has a direction and would not replace a
                // newer file, so a risky one-way overwrite needs an explicit tick.
                it.Checked = Direction(d) != 0 && !OverwritesNewer(d);
            }
            List.EndUpdate();
        }

        private void Synchronize(TransferQueue queue)
        {
            // A non-null Cts is taken to mean background work is still in progress, so nothing is
            // copied then.
            if (Cts != null) return;
            // Rows with no direction are dropped here as well as by the ItemCheck handler.
            var todo = List.CheckedItems.Cast<ListViewItem>().Select(r => (DiffItem)r.Tag).Where(i => Direction(i) != 0).ToList();
            if (todo.Count == 0) return;

            // Items that exist on both sides will overwrite their counterpart; items on one side
            // only become new copies.
            int replaces = todo.Count(i => i.Left != null && i.Right != null);
            int older = todo.Count(OverwritesNewer);
            var text = todo.Count + Lang.T(" élément(s) à copier, dont ", " item(s) to copy, including ") + replaces + Lang.T(" qui remplacent un fichier existant.", " replacing an existing file.");
            if (older > 0) text += "\n\n" + Lang.T("Attention : ", "Warning: ") + older + Lang.T(" fichier(s) plus récent(s) seront écrasés par une version plus ancienne.", " newer file(s) will be overwritten by an older version.");
            // When there is a warning, the default button is Cancel, so pressing Enter does not
            // confirm the overwrite.
            if (MessageBox.Show(this, text, Text, MessageBoxButtons.OKCancel, older > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question, older > 0 ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) != DialogResult.OK) return;
            try
            {
                // Items are grouped by destination folder. For Relative "a\b.txt" copied left to
                // right, the key is the right root joined with "a". Keys are compared without
                // regard to case, so each folder gets one job.
                var groups = todo.GroupBy(i => Path.GetDirectoryName(Path.Combine(Direction(i) > 0 ? _right : _left, i.Relative)), StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var g in groups)
                {
                    // The destination folder is created first, so a file whose parent folder
                    // exists only on the source side has somewhere to land.
                    Directory.CreateDirectory(g.Key);
                    // Sources are the full paths on the winning side, and ConflictChoice.Replace
                    // lets each copy overwrite its existing counterpart.
                    queue.Enqueue(JobKind.Copy, g.Select(i => (Direction(i) > 0 ? i.Left : i.Right).FullName), g.Key, ConflictChoice.Replace);
                }
                // The form closes only after every group is queued. If a step throws, the groups
                // already enqueued stay queued and the error message is shown instead.
                Close();
            }
            catch (Exception ex) { Warn(ex.Message); }
        }
    }
}
