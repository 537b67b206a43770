/*
 * Searches for files by name and filters in one folder, a folder tree or every fixed drive, and
 * lists the matches as they arrive. Each change of query, scope or the similar box ends in
 * Restart, which cancels the previous search, parses the query and runs the walk and filter on a
 * worker thread. The worker feeds a locked queue that a UI timer drains into the list every 150
 * ms. Matches with similar names are kept apart and shown at the end. Whole-computer searches read
 * a static DiskIndex that is built once in the background; while it is incomplete the results are
 * partial, and a second timer searches again once it finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Obdara
{
    /// <summary>Searches for files by name or with filters.</summary>
    sealed class SearchForm : ToolForm
    {
        /// <summary>
        /// Cap on exact matches per search; reaching it stops the filter early and adds a note to
        /// the summary.
        /// </summary>
        private const int Limit = 5000;
        /// <summary>
        /// Caps both the number of similar matches kept and the number of frequent folders loaded
        /// to rank whole-computer results.
        /// </summary>
        private const int SimilarLimit = 500;

        /// <summary>Built once and shared by every search over the whole computer.</summary>
        static DiskIndex _index;
        /// <summary>
        /// The task that fills _index; EnsureIndex checks it so that a second build is not started
        /// while one is running.
        /// </summary>
        static Task _building;

        private readonly string _folder;
        private readonly TextBox _query;
        private readonly ComboBox _scope;
        private readonly CheckBox _similar;
        private readonly Timer _typing;
        private readonly Timer _indexing;
        /// <summary>
        /// The last status text without the indexing progress, which the indexing timer appends to
        /// it.
        /// </summary>
        private string _summary;

        /// <summary>
        /// These values match the entries' positions in the scope combo.
        /// </summary>
        public const int ScopeFolder = 0;
        public const int ScopeTree = 1;
        public const int ScopeComputer = 2;

        public SearchForm(string folder, int scope, Action<string> open)
            : base(Lang.T("Recherche", "Search"), 820, 560)
        {
            _folder = folder;
            _query = Box(Lang.T("Rechercher", "Search for"), 280);
            ActiveControl = _query;
            // The combo's index is the scope. Without a folder (from This PC) only the whole
            // computer can be searched.
            _scope = Combo(Lang.T("Où", "Where"), 220, Lang.T("Ce dossier", "This folder"),
                Lang.T("Ce dossier et ses sous-dossiers", "This folder and subfolders"), Lang.T("Tous les disques", "All drives"));
            // The scope argument is used directly as the combo index, so it should be one of the
            // Scope constants.
            _scope.SelectedIndex = folder == null ? ScopeComputer : scope;
            _scope.Enabled = folder != null;
            _similar = Check(Lang.T("Approchants ≈", "Similar matches ≈"));
            EndRow();
            Caption(Lang.T("Filtres : *.jpg  ext:pdf  type:image  size:>10mo  dm:semaine  content:texte  file:  folder:  dossier\\nom  'exact",
                "Filters: *.jpg  ext:pdf  type:image  size:>10mb  dm:week  content:text  file:  folder:  folder\\name  'exact"));
            Column(Lang.T("Nom", "Name"), 250);
            Column(Lang.T("Dossier", "Folder"), 320);
            Column(Lang.T("Taille", "Size"), 90, true);
            Column(Lang.T("Modifié le", "Modified"), 130);

            // Typing restarts the search once the keys pause.
            _typing = new Timer { Interval = 400 };
            _typing.Tick += delegate { Restart(); };
            // Each keystroke restarts the 400 ms count, so typing "report" quickly searches only
            // once, 400 ms after the last letter.
            _query.TextChanged += delegate { _typing.Stop(); _typing.Start(); };
            _scope.SelectedIndexChanged += delegate { Restart(); };
            _similar.CheckedChanged += delegate { Restart(); };
            // Started by Restart while the computer-wide index is still being built: shows its
            // progress, then searches again once it is complete.
            _indexing = new Timer { Interval = 1000 };
            _indexing.Tick += delegate
            {
                // Restart stops this timer, so a completed index triggers the new search only
                // once.
                if (_index.Complete) Restart();
                else Status.Text = _summary + Lang.T("   •   indexation… ", "   •   indexing… ") + _index.Count;
            };
            FormClosed += delegate { _typing.Dispose(); _indexing.Dispose(); };

            // Tag holds the full path; MainForm opens its folder with the file selected.
            void Open() { if (List.SelectedItems.Count > 0) open((string)List.SelectedItems[0].Tag); }
            List.DoubleClick += delegate { Open(); };
            List.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; Open(); } };
            BottomButton(Lang.T("Ouvrir l'emplacement", "Open location"), Open);
            BottomButton(Lang.T("Fermer", "Close"), Close);
        }

        private static void EnsureIndex()
        {
            // A build that ended without completing (_building finished but Complete is false)
            // falls through here and starts again from scratch.
            if (_index != null && (_index.Complete || (_building != null && !_building.IsCompleted)))
                return;                                        // already indexing, or already done
            _index = new DiskIndex();
            // The task captures this local, so it keeps building its own instance even if _index
            // is later replaced.
            var index = _index;
            // Only fixed drives that are ready are indexed; removable and network drives are left
            // out.
            var roots = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.Name).ToList();
            // Build yields as it goes and this loop just runs it to the end. No token is passed,
            // so the build continues after the form closes.
            _building = Task.Run(() => { foreach (var _ in index.Build(roots, null, CancellationToken.None)) { } });
        }

        private async void Restart()
        {
            // Both timers are stopped first, so a pending keystroke or index tick cannot start yet
            // another search.
            _typing.Stop();
            _indexing.Stop();
            // Cancelling and clearing Cts marks the old search as superseded, because its drain
            // and status updates all check Cts == cts.
            Cts?.Cancel();
            Cts = null;
            List.Items.Clear();
            _summary = "";

            SearchQuery q;
            // The current time is passed so that relative date filters such as dm:week are
            // measured from now.
            try { q = SearchQuery.Parse(_query.Text, DateTime.Now); }
            catch (FormatException ex) { Status.Text = Lang.T("Filtre incompris : ", "Unknown filter: ") + ex.Message; return; }
            if (q.IsEmpty) { Status.Text = ""; return; }

            int scope = _scope.SelectedIndex;
            var showSimilar = _similar.Checked;
            bool partial = false;

            Dictionary<string, int> often = null;
            if (scope == ScopeComputer)
            {
                EnsureIndex();
                // partial marks results drawn from an index that is still being built, and it
                // triggers the repeat search at the end.
                partial = !_index.Complete;
                // Which folders this user reaches most often.
                often = Favorites.Top(SimilarLimit).ToDictionary(k => k.Key, k => k.Value, StringComparer.OrdinalIgnoreCase);
            }
            // Captured so that the worker and the summary use the same index even if EnsureIndex
            // later replaces the static one.
            var index = _index;

            var cts = Cts = new CancellationTokenSource();
            // found is shared with the worker thread, so every access to it locks on it.
            var found = new Queue<FileRec>();
            var similar = new List<FileRec>();
            var errors = new List<string>();
            int count = 0;

            // The drain timer streams results while the worker runs, and the using block disposes
            // it on every exit, including early returns.
            using (var drain = new Timer { Interval = 150, Enabled = true })
            {
                // Each tick shows at most 1000 queued rows, so the list grows in steps instead of
                // in one long burst.
                drain.Tick += (_, __) => { if (Cts == cts) Show(found, false, 1000); };
                Status.Text = Lang.T("Recherche…", "Searching…");
                try
                {
                    await Task.Run(() =>
                    {
                        // Computer scope filters a snapshot of the index; other scopes walk the
                        // folder, recursing only for ScopeTree.
                        IEnumerable<FileRec> all = scope == ScopeComputer
                            ? index.Snapshot()
                            : FileSearch.Walk(_folder, scope == ScopeTree, errors, cts.Token);

                        var pool = new List<FileRec>();
                        foreach (var (f, kind) in FileSearch.Filter(all, q, errors, cts.Token))
                        {
                            if (kind == SearchMatch.Similar)
                            {
                                // Similar matches are neither counted toward Limit nor streamed.
                                if (similar.Count < SimilarLimit) similar.Add(f);
                                continue;
                            }
                            // On whole-computer searches without a content filter, matches are
                            // held back in pool and queued only after the filter ends, ranked by
                            // how often their folder is visited. Other searches stream matches
                            // straight into found.
                            if (often != null && q.Content.Length == 0) { pool.Add(f); }
                            else { lock (found) found.Enqueue(f); }
                            // count includes pooled matches, so the 5000 cap applies on both
                            // paths.
                            if (++count >= Limit) break;
                        }
                        // Folders not found in often rank as 0, and OrderByDescending keeps ties
                        // in filter order.
                        foreach (var f in pool.OrderByDescending(f => often.TryGetValue(f.Dir, out var n) ? n : 0))
                            lock (found) found.Enqueue(f);
                    }, cts.Token);
                }
                catch (OperationCanceledException) { if (Cts == cts && !IsDisposed) { Cts = null; Status.Text = Lang.T("Arrêté.", "Stopped."); } return; }
                catch (Exception ex) { if (Cts == cts && !IsDisposed) { Cts = null; Status.Text = ex.Message; } return; }
                // A search that was superseded, or whose form closed during the await, leaves the
                // list and status alone.
                if (Cts != cts || IsDisposed) return;
                drain.Stop();
                // Whatever the drain had not shown yet is flushed in full.
                Show(found, false, int.MaxValue);
                // Similar matches appear after the exact ones, marked with ≈. They are shown when
                // the box is ticked, or as a fallback when nothing matched exactly.
                if (showSimilar || count == 0) Show(new Queue<FileRec>(similar), true, int.MaxValue);

                Cts = null;
                // The index time is added only for a complete index.
                _summary = count + Lang.T(" résultat(s)", " result(s)") + (count >= Limit ? Lang.T(" (limite atteinte : précisez)", " (limit reached: narrow it down)") : "")
                         + (similar.Count > 0 ? "   •   " + similar.Count + Lang.T(" approchant(s) ≈", " similar ≈") : "")
                         + ErrorText(errors) + (scope == ScopeComputer && index.Complete ? Lang.T("   •   index de ", "   •   index from ") + index.Built.ToString("HH:mm") : "");
                Status.Text = _summary;
                if (partial) _indexing.Start(); // search again once the index is complete
            }
        }

        private void Show(Queue<FileRec> queue, bool similar, int max)
        {
            var items = new List<ListViewItem>();
            // The lock keeps the worker from enqueueing while rows are being taken out.
            lock (queue) while (items.Count < max && queue.Count > 0)
                {
                    var f = queue.Dequeue();
                    // Folders get an empty size cell, and Tag keeps the full path for Open.
                    items.Add(new ListViewItem(new[] { (similar ? "≈ " : "") + f.Name, f.Dir, f.IsDir ? "" : Fmt.Size(f.Size), Fmt.Date(f.Modified) }) { Tag = f.FullPath });
                }
            if (items.Count > 0) List.Items.AddRange(items.ToArray());
        }
    }
}
