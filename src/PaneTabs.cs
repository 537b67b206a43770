/*
 * Keeps a list of FilePane instances hosted in one panel, shows only the selected one, and
 * rebuilds a bottom ToolStrip of tab buttons from that list. NewTab builds a pane with the
 * supplied factory, inserts it after the current one and can select it. Select toggles visibility
 * and raises CurrentChanged only when the current pane really changes. CloseTab refuses to remove
 * the last pane and moves the selection to a neighbour. Each selection and each path change
 * rebuilds the buttons, whose mouse handlers call back into Select, CloseTab and the tab menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Obdara
{
    /// Les onglets des panneaux de fichiers : un bouton par onglet, plus un bouton d'ajout.
    /// Double-clic ou clic du milieu ferme l'onglet, clic droit ouvre son menu.
    internal sealed class PaneTabs : UserControl
    {
        /// <summary>
        /// Null until a pane is first selected, and briefly during CloseTab.
        /// </summary>
        public FilePane Current { get; private set; }
        public IReadOnlyList<FilePane> Panes { get { return _panes; } }
        public event Action<FilePane> CurrentChanged;

        private readonly List<FilePane> _panes = new List<FilePane>();
        private readonly ToolStrip _strip;
        private readonly Panel _host;
        private readonly ToolStripButton _add;
        /// <summary>
        /// Called once for each new tab.
        /// </summary>
        private readonly Func<FilePane> _factory;

        public PaneTabs(Func<FilePane> factory)
        {
            _factory = factory;
            BackColor = Ui.Chrome;
            _strip = new ToolStrip {
                Dock = DockStyle.Bottom, GripStyle = ToolStripGripStyle.Hidden, Renderer = new ExplorerRenderer(),
                BackColor = Ui.Chrome, Padding = new Padding(Ui.S(2)), ImageScalingSize = new Size(Ui.S(12), Ui.S(12)),
                ShowItemToolTips = true
            };
            // Opens a tab on the current path, or a blank pane when there is none (Navigate is
            // skipped for null), and focuses it.
            _add = new ToolStripButton(null, Ui.Glyph('\uE710', Ui.Ink, 12), delegate { NewTab(Current == null ? null : Current.CurrentPath).FocusList(); }) {
                ToolTipText = Lang.T("Nouvel onglet (Ctrl+N)", "New tab (Ctrl+N)"), DisplayStyle = ToolStripItemDisplayStyle.Image
            };
            _strip.Items.Add(_add);
            // The host is added before the strip, so the strip takes its bottom band first and the
            // Fill panel takes the rest.
            _host = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Back };
            Controls.Add(_host);
            Controls.Add(_strip);
        }

        public FilePane NewTab(string path, bool select = true)
        {
            FilePane p = _factory();
            p.Dock = DockStyle.Fill;
            p.Visible = false;
            // A path change renames the tab buttons.
            p.PathChanged += delegate { UpdateStrip(); };
            // A selected tab goes right after the current one; otherwise it goes at the end. For
            // example, with panes [A,B,C] and B current, the new pane goes in at index 2, giving
            // [A,B,new,C].
            _panes.Insert(Current == null || !select ? _panes.Count : _panes.IndexOf(Current) + 1, p);
            _host.Controls.Add(p);
            if (path != null) p.Navigate(path, true, null);
            if (select) Select(p);
            return p;
        }

        public void Select(FilePane p)
        {
            if (p == null) return;
            // Only the selected pane stays visible; all the others are hidden.
            foreach (FilePane x in _panes) x.Visible = ReferenceEquals(x, p);
            bool changed = !ReferenceEquals(Current, p);
            Current = p;
            UpdateStrip();
            // Selecting the current pane again still refreshes the strip, but it does not raise
            // the event.
            if (changed && CurrentChanged != null) CurrentChanged(p);
        }

        public void CloseTab(FilePane p)
        {
            // The last tab is never closed, and null is ignored.
            if (_panes.Count <= 1 || p == null) return;
            int i = _panes.IndexOf(p);
            _panes.Remove(p);
            if (ReferenceEquals(Current, p))
            {
                Current = null;
                // Current is cleared first so Select sees a change and raises CurrentChanged. The
                // neighbour keeps the same index, clamped to the end. For example, closing index 2
                // of [A,B,C] picks index 1 (B), while closing index 0 picks the former B, now at
                // index 0.
                Select(_panes[Math.Min(i, _panes.Count - 1)]);
                // The keyboard moves while p still holds it: once p is out of the host, the window
                // no longer has the focus to give.
                if (p.ContainsFocus) Current.FocusList();
            }
            else UpdateStrip();
            // The pane leaves the host and is disposed only after the selection has moved away
            // from it.
            _host.Controls.Remove(p);
            p.Dispose();
        }

        public void Cycle(int delta)
        {
            if (_panes.Count < 2) return;
            // Adding Count keeps the index positive when moving back. For example, with 3 panes,
            // index 0 and delta -1, (0-1+3)%3 gives 2, the last tab.
            Select(_panes[(_panes.IndexOf(Current) + delta + _panes.Count) % _panes.Count]);
            Current.FocusList();
        }

        /// <summary>
        /// Checks in a fixed order: session title, an ellipsis when there is no path, localized
        /// names for home, network and This PC, then the last path segment. A drive root such as
        /// C:\ has an empty file name, so the whole path is shown.
        /// </summary>
        public static string Title(FilePane p)
        {
            if (p.HasSession) return p.SessionTitle;
            if (p.CurrentPath == null) return "…";
            if (p.IsHome) return Lang.T("Accueil", "Home");
            if (p.CurrentPath == AddressBar.Network) return Lang.T("Réseau", "Network");
            if (p.IsThisPC) return Lang.T("Ce PC", "This PC");
            string n = Path.GetFileName(p.CurrentPath);
            if (!string.IsNullOrEmpty(n)) return n;
            return p.CurrentPath;
        }

        private void UpdateStrip()
        {
            _strip.SuspendLayout();
            // The buttons are copied into a list before removal, since the collection cannot
            // change while it is being enumerated. The add button is kept.
            foreach (ToolStripItem i in new List<ToolStripItem>(_strip.Items.Cast<ToolStripItem>().Where(x => !ReferenceEquals(x, _add))))
            {
                _strip.Items.Remove(i);
                i.Dispose();
            }
            int at = 0;
            foreach (FilePane p in _panes)
            {
                var tb = new ToolStripButton(Title(p)) {
                    Checked = ReferenceEquals(p, Current), Padding = new Padding(Ui.S(6), 0, Ui.S(6), 0),
                    ToolTipText = p.IsThisPC ? Title(p) : p.CurrentPath, AutoToolTip = false, Tag = "tab"
                };
                // Long titles are cut to 28 characters. A 40-character title keeps 27 characters
                // plus the ellipsis, and the tooltip still shows the full path.
                if (tb.Text.Length > 28) tb.Text = tb.Text.Substring(0, 27) + "…";
                tb.MouseDown += delegate(object s, MouseEventArgs e) {
                    // BeginInvoke runs the close after this handler returns. CloseTab rebuilds the
                    // strip, which disposes this very button.
                    if (e.Button == MouseButtons.Left && e.Clicks == 2) BeginInvoke(new Action(delegate { CloseTab(p); }));
                };
                // A left release selects even on the first click of a double-click. A release that
                // comes after its tab was closed (the second one of a double-click) changes nothing.
                tb.MouseUp += delegate(object s, MouseEventArgs e) {
                    if (!_panes.Contains(p)) return;
                    if (e.Button == MouseButtons.Middle) CloseTab(p);
                    else if (e.Button == MouseButtons.Right) TabMenu(p).Show(Cursor.Position);
                    else { Select(p); p.FocusList(); }
                };
                // Tabs are inserted in list order ahead of the add button, which stays last.
                _strip.Items.Insert(at++, tb);
            }
            _strip.ResumeLayout();
        }

        /// <summary>
        /// A new menu is built for each right-click. After it closes, it disposes itself once the
        /// Closed handler has returned.
        /// </summary>
        private ContextMenuStrip TabMenu(FilePane p)
        {
            var m = new ContextMenuStrip { Renderer = new ExplorerRenderer() };
            m.Items.Add(Lang.T("Nouvel onglet", "New tab"), null, delegate { NewTab(p.CurrentPath).FocusList(); });
            // Enabled only when more than one pane exists, matching CloseTab's own guard.
            m.Items.Add(new ToolStripMenuItem(Lang.T("Fermer l'onglet", "Close tab"), null, delegate { CloseTab(p); }) { Enabled = _panes.Count > 1, ShortcutKeyDisplayString = "Ctrl+W" });
            m.Items.Add(new ToolStripMenuItem(Lang.T("Fermer les autres onglets", "Close other tabs"), null, delegate {
                // The other panes are first copied into a list, because CloseTab removes them from
                // _panes.
                foreach (FilePane o in _panes.Where(x => !ReferenceEquals(x, p)).ToList()) CloseTab(o);
            }) { Enabled = _panes.Count > 1 });
            m.Closed += delegate(object s, ToolStripDropDownClosedEventArgs e) { BeginInvoke(new Action(m.Dispose)); };
            return m;
        }
    }
}
