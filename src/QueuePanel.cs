/*
 * Shows a TransferQueue as a list of transfer jobs with a toolbar, a context menu and a summary
 * label. A 400 ms timer calls RefreshNow, which matches list rows to the queue's jobs by Id, keeps
 * their order, updates each job's smoothed speed and remaining time, and rebuilds the summary
 * text. Toolbar, menu and Delete-key actions go through ForSelected, which applies a queue method
 * to each selected job and then refreshes at once. The progress column is drawn by Lv_DrawSubItem
 * as a bar sized by Percent. The host reacts to CloseRequested and OpenFolderRequested and can
 * read OverallPercent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Obdara
{
    /// <summary>File de transferts (gestionnaire type S3 Browser) : liste + contrôles.</summary>
    sealed class QueuePanel : UserControl
    {
        /// <summary>
        /// The queue holds the job data; the panel only reads its Jobs and calls its methods, and
        /// keeps no job state of its own apart from the row map below.
        /// </summary>
        readonly TransferQueue _queue;
        readonly ListView _lv;
        readonly ToolStrip _bar;
        readonly ToolStripButton _btnPause;
        readonly ToolStripLabel _summary;
        readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Maps each job Id to its row, so a refresh edits existing rows in place instead of
        /// rebuilding the list; entries are added and removed together with _lv.Items.
        /// </summary>
        readonly Dictionary<int, ListViewItem> _items = new Dictionary<int, ListViewItem>();

        public QueuePanel(TransferQueue queue)
        {
            _queue = queue;
            Font = Ui.Font;
            BackColor = Ui.Back;

            // ── Barre d'outils ──────────────────────────────────────────────
            _bar = new ToolStrip
            {
                Dock = DockStyle.Top,
                GripStyle = ToolStripGripStyle.Hidden,
                Renderer = new ExplorerRenderer(),
                BackColor = Ui.Back,
                ImageScalingSize = new Size(Ui.S(16), Ui.S(16)),
                Padding = new Padding(Ui.S(6), Ui.S(2), Ui.S(4), Ui.S(2))
            };
            var lblTitle = new ToolStripLabel(Lang.T("File de transferts", "Transfer queue"))
            {
                Font = new Font(Ui.Font, FontStyle.Bold),
                Margin = new Padding(0, 0, Ui.S(12), 0),
            };
            // Pause acts on the whole queue, not on the selection; TogglePause swaps this button's
            // text and image to match the new state.
            _btnPause = new ToolStripButton(Lang.T("Pause", "Pause"), Ui.Glyph('\uE769', Ui.Ink, 16),
                (s, e) => TogglePause()) { ToolTipText = Lang.T("Mettre en pause / reprendre tous les transferts", "Pause / resume all transfers") };
            var btnCancel = new ToolStripButton(Lang.T("Annuler", "Cancel"), Ui.Glyph('\uE711', Color.FromArgb(0xC4, 0x2B, 0x1C), 16),
                (s, e) => ForSelected(j => _queue.Cancel(j)));
            var btnRetry = new ToolStripButton(Lang.T("Relancer", "Retry"), Ui.Glyph('\uE72C', Ui.Ink, 16),
                (s, e) => ForSelected(j => _queue.Retry(j)));
            // Up and down move each selected job by one position in the queue; the rows follow on
            // the refresh inside ForSelected, which re-inserts a row whenever its index differs
            // from the job's index.
            var btnUp = new ToolStripButton(null, Ui.Glyph('\uE70E', Ui.Ink, 16), (s, e) => ForSelected(j => _queue.MoveJob(j, -1))) { ToolTipText = Lang.T("Monter dans la file", "Move up") };
            var btnDown = new ToolStripButton(null, Ui.Glyph('\uE70D', Ui.Ink, 16), (s, e) => ForSelected(j => _queue.MoveJob(j, 1))) { ToolTipText = Lang.T("Descendre dans la file", "Move down") };
            var btnClear = new ToolStripButton(Lang.T("Effacer terminés", "Clear finished"), Ui.Glyph('\uE894', Ui.Ink, 16),
                (s, e) => { _queue.ClearFinished(); RefreshNow(); });
            var btnErrors = new ToolStripButton(Lang.T("Erreurs", "Errors"), Ui.Glyph('\uE7BA', Color.FromArgb(0xCA, 0x50, 0x10), 16),
                (s, e) => ShowErrors());
            // bouton "fermer le panneau" discret, aligné à droite
            var btnHide = new ToolStripButton(null, Ui.Glyph('\uE8BB', Ui.Ink, 12),
                (s, e) => CloseRequested?.Invoke()) { Alignment = ToolStripItemAlignment.Right, ToolTipText = Lang.T("Masquer (Ctrl+T)", "Hide (Ctrl+T)") };
            _summary = new ToolStripLabel("") { Alignment = ToolStripItemAlignment.Right, ForeColor = Ui.TextGray };
            _bar.Items.AddRange(new ToolStripItem[] { lblTitle, _btnPause, btnCancel, btnRetry, new ToolStripSeparator(), btnUp, btnDown, new ToolStripSeparator(), btnClear, btnErrors, btnHide, _summary });

            // ── Liste des transferts ────────────────────────────────────────
            _lv = new DoubleBufferedListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                OwnerDraw = true,
                ShowItemToolTips = true,
                BorderStyle = BorderStyle.None,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = Ui.Font,
                BackColor = Ui.Back,
                ForeColor = Ui.Fore,
            };
            _lv.Columns.Add(Lang.T("Opération", "Operation"), Ui.S(95));
            _lv.Columns.Add("Source", Ui.S(260));
            _lv.Columns.Add("Destination", Ui.S(220));
            _lv.Columns.Add(Lang.T("Progression", "Progress"), Ui.S(150));
            _lv.Columns.Add(Lang.T("Fichiers", "Files"), Ui.S(90), HorizontalAlignment.Right);
            _lv.Columns.Add(Lang.T("Taille", "Size"), Ui.S(140), HorizontalAlignment.Right);
            _lv.Columns.Add(Lang.T("Vitesse", "Speed"), Ui.S(80), HorizontalAlignment.Right);
            _lv.Columns.Add(Lang.T("Restant", "Remaining"), Ui.S(70), HorizontalAlignment.Right);
            _lv.Columns.Add(Lang.T("État", "Status"), Ui.S(130));
            _lv.DrawColumnHeader += (s, e) => e.DrawDefault = true;
            _lv.DrawItem += (s, e) => { };
            _lv.DrawSubItem += Lv_DrawSubItem;
            _lv.HandleCreated += (s, e) => Ui.ExplorerTheme(_lv);
            _lv.DoubleClick += (s, e) => ShowErrors();
            // Delete removes selected jobs that have finished and cancels the rest.
            _lv.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) { ForSelected(j => { if (j.IsFinished) _queue.Remove(j); else _queue.Cancel(j); }); RefreshNow(); } };

            var menu = new ContextMenuStrip { Renderer = new ExplorerRenderer() };
            menu.Items.Add(Lang.T("Annuler", "Cancel"), null, (s, e) => ForSelected(j => _queue.Cancel(j)));
            menu.Items.Add(Lang.T("Relancer", "Retry"), null, (s, e) => ForSelected(j => _queue.Retry(j)));
            menu.Items.Add(Lang.T("Retirer de la liste", "Remove from list"), null, (s, e) => { ForSelected(j => _queue.Remove(j)); RefreshNow(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Lang.T("Ouvrir la destination", "Open destination"), null, (s, e) =>
            {
                // Only the first selected job's destination is opened; with nothing selected the
                // menu item does nothing.
                var j = Selected().FirstOrDefault();
                if (j != null) OpenFolderRequested?.Invoke(j.DestDir);
            });
            menu.Items.Add(Lang.T("Voir les erreurs", "Show errors"), null, (s, e) => ShowErrors());
            _lv.ContextMenuStrip = menu;

            // filet sous la barre d'outils (séparation avec le volet du dessus)
            var topLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ui.Line };
            // Docking is applied from the last added control back to the first, so the one-pixel
            // line takes the top edge, the toolbar sits below it, and the list fills what is left.
            Controls.Add(_lv);
            Controls.Add(_bar);
            Controls.Add(topLine);

            // The panel polls the queue on this timer; RefreshNow is the only code that moves job
            // state into the list.
            _timer = new System.Windows.Forms.Timer { Interval = 400, Enabled = true };
            _timer.Tick += (s, e) => RefreshNow();
        }

        public event Action CloseRequested;
        public event Action<string> OpenFolderRequested;

        /// <summary>
        /// The selection is copied into a list so that callers can change the queue while looping
        /// over it; rows whose Tag is not a TransferJob are skipped.
        /// </summary>
        IEnumerable<TransferJob> Selected()
        {
            return _lv.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag as TransferJob).Where(j => j != null).ToList();
        }

        void ForSelected(Action<TransferJob> action)
        {
            foreach (var j in Selected()) action(j);
            RefreshNow();
        }

        void TogglePause()
        {
            // Paused is static on TransferQueue, so the button text and glyph are set from its
            // value read back after SetPaused.
            _queue.SetPaused(!TransferQueue.Paused);
            _btnPause.Text = TransferQueue.Paused ? Lang.T("Reprendre", "Resume") : Lang.T("Pause", "Pause");
            _btnPause.Image = Ui.Glyph(TransferQueue.Paused ? '\uE768' : '\uE769', Ui.Ink, 16);
            RefreshNow();
        }

        void ShowErrors()
        {
            // Shows the first selected job that has errors; if none, it falls back to the last job
            // in the queue that has any.
            var job = Selected().FirstOrDefault(j => j.Errors.Count > 0) ?? _queue.Jobs.LastOrDefault(j => j.Errors.Count > 0);
            if (job == null) { MessageBox.Show(FindForm(), Lang.T("Aucune erreur.", "No errors."), Lang.T("File de transferts", "Transfer queue"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (var f = new Form { Text = Lang.T("Erreurs — ", "Errors — ") + job.KindText + Lang.T(" vers ", " to ") + job.DestDir, Size = new Size(Ui.S(720), Ui.S(400)), StartPosition = FormStartPosition.CenterParent, Font = Ui.Font, ShowInTaskbar = false, MinimizeBox = false })
            {
                string[] errs;
                // The errors are copied under a lock on the list, so the dialog shows a fixed
                // snapshot while the job may still be running.
                lock (job.Errors) { errs = job.Errors.ToArray(); }
                f.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = string.Join(Environment.NewLine, errs), BackColor = Ui.Back, ForeColor = Ui.Fore });
                f.ShowDialog(FindForm());
            }
        }

        public void RefreshNow()
        {
            var jobs = _queue.Jobs;
            // enlever les items disparus
            var ids = new HashSet<int>(jobs.Select(j => j.Id));
            _lv.BeginUpdate();
            try
            {
                // The stale keys are copied with ToList because the dictionary is changed inside
                // the loop.
                foreach (var id in _items.Keys.Where(k => !ids.Contains(k)).ToList())
                {
                    _lv.Items.Remove(_items[id]);
                    _items.Remove(id);
                }
                long totalLeft = 0;
                double totalSpeed = 0;
                int active = 0, waiting = 0;
                var now = DateTime.Now;
                for (int idx = 0; idx < jobs.Length; idx++)
                {
                    var j = jobs[idx];
                    ListViewItem it;
                    if (!_items.TryGetValue(j.Id, out it))
                    {
                        // A new row gets nine empty sub-items, one per column, so Set can index
                        // any column directly.
                        it = new ListViewItem(new string[9]) { Tag = j };
                        _items[j.Id] = it;
                        // Math.Min keeps the index valid while rows later in the order are still
                        // missing.
                        _lv.Items.Insert(Math.Min(idx, _lv.Items.Count), it);
                    }
                    else if (it.Index != idx)
                    {
                        // ordre modifié par l'utilisateur
                        var sel = it.Selected;
                        // The row is moved by removing and re-inserting it, and its selection is
                        // saved before and restored after.
                        _lv.Items.Remove(it);
                        _lv.Items.Insert(Math.Min(idx, _lv.Items.Count), it);
                        it.Selected = sel;
                    }
                    // vitesse lissée
                    if (j.State == JobState.Running && !TransferQueue.Paused)
                    {
                        double dt = (now - j.LastTick).TotalSeconds;
                        if (j.LastTick == default(DateTime)) { j.LastTick = now; j.LastBytes = j.DoneBytes; }
                        else if (dt >= 0.8)
                        {
                            double inst = (j.DoneBytes - j.LastBytes) / dt;
                            j.Speed = j.Speed <= 0 ? inst : (j.Speed * 0.6 + inst * 0.4);
                            j.LastTick = now; j.LastBytes = j.DoneBytes;
                        }
                    }
                    else if (j.IsFinished) j.Speed = 0;

                    string remaining = "";
                    // Remaining time is bytes left divided by the smoothed speed, for example 300
                    // MB left at 6 MB/s gives 50 s. Finished jobs show the time they took instead.
                    if (j.State == JobState.Running && j.Speed > 1)
                        remaining = Fmt.Duration(TimeSpan.FromSeconds((j.TotalBytes - j.DoneBytes) / j.Speed));
                    else if (j.IsFinished && j.Finished > j.Started)
                        remaining = Fmt.Duration(j.Finished - j.Started);

                    // Set writes only text that changed, so unchanged cells are not redrawn on
                    // every tick.
                    Set(it, 0, j.KindText);
                    Set(it, 1, j.SourceText);
                    Set(it, 2, j.DestDir);
                    Set(it, ColProgress, Percent(j).ToString());
                    // Waiting jobs show blank file and size counts.
                    Set(it, 4, j.State == JobState.Waiting ? "" : (j.DoneFiles + " / " + j.TotalFiles));
                    Set(it, 5, j.State == JobState.Waiting ? "" : (Fmt.Size(j.DoneBytes) + " / " + Fmt.Size(j.TotalBytes)));
                    Set(it, 6, j.State == JobState.Running && j.Speed > 0 ? Fmt.Size((long)j.Speed) + "/s" : "");
                    Set(it, 7, remaining);
                    Set(it, 8, j.StateText);
                    it.ToolTipText = j.Current;

                    // Only running and scanning jobs add to the totals; waiting jobs are counted
                    // separately.
                    if (j.State == JobState.Running || j.State == JobState.Scanning)
                    {
                        active++; totalLeft += (j.TotalBytes - j.DoneBytes); totalSpeed += j.Speed;
                    }
                    if (j.State == JobState.Waiting) waiting++;
                }
                // barre de résumé
                string summary = "";
                // Parts are joined with " • " in a fixed order: bytes left and speed, then the
                // waiting count, and "Paused" is put in front of everything.
                if (active > 0)
                    summary = Fmt.Size(totalLeft) + Lang.T(" restants", " remaining") +
                              (totalSpeed > 0 ? " • " + Fmt.Size((long)totalSpeed) + "/s" : "");
                if (waiting > 0) summary += (summary.Length > 0 ? " • " : "") + waiting + Lang.T(" en attente", " waiting");
                if (TransferQueue.Paused)
                    summary = Lang.T("En pause", "Paused") + (summary.Length > 0 ? " • " + summary : "");
                _summary.Text = summary;
            }
            finally { _lv.EndUpdate(); }
        }

        static void Set(ListViewItem it, int col, string text)
        {
            // Comparing first avoids redrawing cells whose text is the same.
            if (it.SubItems[col].Text != text) it.SubItems[col].Text = text;
        }

        static int Percent(TransferJob j)
        {
            // Finished jobs show 100 even if their counters fall short. Otherwise the byte ratio
            // is used, capped at 100, for example 750 of 1000 bytes gives 75. If the total size is
            // unknown, the file ratio is used, and with neither the result is 0.
            if (j.State == JobState.Done || j.State == JobState.DoneWithErrors) return 100;
            if (j.TotalBytes > 0) return (int)Math.Min(100, j.DoneBytes * 100 / j.TotalBytes);
            if (j.TotalFiles > 0) return j.DoneFiles * 100 / j.TotalFiles;
            return 0;
        }

        /// <summary>
        /// Index of the Progress column, the only column that Lv_DrawSubItem draws itself.
        /// </summary>
        const int ColProgress = 3;

        public int OverallPercent()
        {
            // Counts running, scanning and waiting jobs. It returns -1 when there are none and 0
            // when their total size is zero. Example: 200/1000 and 300/1000 bytes give
            // 500×100/2000 = 25.
            var active = _queue.Jobs.Where(j => j.State == JobState.Running || j.State == JobState.Scanning || j.State == JobState.Waiting).ToList();
            if (active.Count == 0) return -1;
            long total = active.Sum(j => j.TotalBytes);
            long done = active.Sum(j => j.DoneBytes);
            return total > 0 ? (int)(done * 100 / total) : 0;
        }

        void Lv_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // Every other column is drawn by the default renderer.
            if (e.ColumnIndex != ColProgress) { e.DrawDefault = true; return; }
            var job = e.Item.Tag as TransferJob;
            var g = e.Graphics;
            var r = e.Bounds;
            // The selection background is painted here because default drawing is turned off for
            // this cell.
            if (e.Item.Selected)
                using (var selBrush = new SolidBrush(Ui.Pressed)) g.FillRectangle(selBrush, r);
            int pct = job == null ? 0 : Percent(job);
            // The bar is inset by 4 scaled pixels on each side horizontally and by 3 vertically.
            var bar = new Rectangle(r.X + Ui.S(4), r.Y + Ui.S(3), r.Width - Ui.S(8), r.Height - Ui.S(6));
            using (var backBrush = new SolidBrush(Ui.Line)) g.FillRectangle(backBrush, bar);
            var col = Color.FromArgb(0x06, 0xB0, 0x25);
            // The fill colour depends on the job's state: a running job while the queue is paused,
            // canceled or failed jobs, and jobs done with errors each get their own colour; all
            // other states keep the default.
            if (job != null)
            {
                if (job.State == JobState.Running && TransferQueue.Paused) col = Color.FromArgb(0xDA, 0xA5, 0x20);
                else if (job.State == JobState.Canceled || job.State == JobState.Failed) col = Color.FromArgb(0xDA, 0x3B, 0x01);
                else if (job.State == JobState.DoneWithErrors) col = Color.FromArgb(0xDA, 0xA5, 0x20);
            }
            // The fill width is bar.Width × pct / 100, for example a 142 px bar at 75 % fills 106
            // px.
            if (pct > 0)
                using (var fillBrush = new SolidBrush(col)) g.FillRectangle(fillBrush, new Rectangle(bar.X, bar.Y, bar.Width * pct / 100, bar.Height));
            using (var pen = new Pen(Color.FromArgb(0xBC, 0xBC, 0xBC))) g.DrawRectangle(pen, bar);
            TextRenderer.DrawText(g, pct + " %", Ui.Font, bar, Ui.Fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>ListView double-bufferisée ; la zone vide est effacée après chaque peinture.</summary>
        sealed class DoubleBufferedListView : ListView
        {
            public DoubleBufferedListView() { DoubleBuffered = true; }
            protected override void WndProc(ref Message m)
            {
                // The empty area is cleared only after the base handler has painted, so the
                // clearing is drawn over the control's own output.
                base.WndProc(ref m);
                if (m.Msg == 0x000F) Ui.ClearEmptyArea(this, Items.Count); // WM_PAINT
            }
        }
    }
}
