/*
 * Shows the current location as a row of clickable crumbs and swaps in a text box when the user
 * wants to type a path. Assigning Path rebuilds the crumbs from Segments unless edit mode is on,
 * and FitCrumbs hides leading crumbs whenever the strip is rebuilt or resized. User choices only
 * leave the control through two events: NavigateRequested for crumb and menu clicks (and Escape),
 * and PathTyped for Enter and history entries. The control never sets Path from these events
 * itself. Every drop-down starts with a placeholder and is filled when it opens, and the _editing
 * flag decides both whether Rebuild runs and the border colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace Obdara
{
    /// Native-style Explorer address bar: a ToolStrip of breadcrumb buttons, each
    /// with its own drop-down arrow (jump to sibling), a click-to-edit mode, and
    /// automatic collapse when the path is too long to fit.
    internal sealed class AddressBar : Control
    {
        /// <summary>
        /// Segments returns no crumbs for these three values, and BeginEdit shows an empty text box
        /// for them instead of the marker text.
        /// </summary>
        public const string ThisPC = "::PC", Network = "::NET", Home = "::HOME";  // page bookmarks, not paths
        /// <summary>
        /// _crumbs fills the space left over after _history is docked on the right.
        /// </summary>
        readonly ToolStrip _crumbs, _history;                 // history sits separately on the right edge
        readonly TextBox _edit;
        /// <summary>
        /// True between BeginEdit and EndEdit; while set, Path changes are stored but not shown.
        /// </summary>
        bool _editing;
        public event Action<string> NavigateRequested;        // null = cancelled
        /// <summary>
        /// Raised with trimmed, quoted-stripped, environment-expanded text on Enter, and with the
        /// raw stored path when a history entry is picked.
        /// </summary>
        public event Action<string> PathTyped;

        public AddressBar()
        {
            // Painting is done entirely in OnPaint, which clears and draws a one-pixel border.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Back;
            Padding = new Padding(1);
            Cursor = Cursors.IBeam;

            _crumbs = new ToolStrip
            {
                Dock = DockStyle.Fill, GripStyle = ToolStripGripStyle.Hidden, Renderer = new ExplorerRenderer(),
                CanOverflow = false, BackColor = Ui.Back, Padding = new Padding(2, 0, 0, 0),
                Font = Ui.Font, ImageScalingSize = new Size(Ui.S(16), Ui.S(16)), Cursor = Cursors.Default,
            };
            // Only a press on empty strip space enters edit mode; presses on a crumb go to that
            // crumb.
            _crumbs.MouseDown += (s, e) => { if (_crumbs.GetItemAt(e.Location) == null) BeginEdit(); };
            _crumbs.Resize += (s, e) => FitCrumbs();

            _edit = new TextBox
            {
                BorderStyle = BorderStyle.None, Font = Ui.Font, BackColor = Ui.Back, ForeColor = Ui.Fore, Visible = false,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.FileSystemDirectories,
            };
            _edit.KeyDown += Edit_KeyDown;
            // EndEdit clears _editing before hiding the box, so a focus loss caused by the hiding
            // itself does not run EndEdit a second time. Losing focus leaves edit mode without
            // raising any event.
            _edit.LostFocus += (s, e) => { if (_editing) EndEdit(); };

            _history = new ToolStrip
            {
                Dock = DockStyle.Right, GripStyle = ToolStripGripStyle.Hidden, Renderer = new ExplorerRenderer(),
                CanOverflow = false, AutoSize = false, Width = Ui.S(26), BackColor = Ui.Back,
                Padding = Padding.Empty, ImageScalingSize = new Size(Ui.S(12), Ui.S(12)), Cursor = Cursors.Default,
            };
            var hist = new ToolStripDropDownButton(null, Ui.Glyph('\uE70D', Ui.Ink, 12))        // ChevronDown
            { ShowDropDownArrow = false, ToolTipText = Lang.T("Emplacements récents", "Recent locations") };
            hist.DropDown.Renderer = new ExplorerRenderer();
            hist.DropDownOpening += (s, e) => FillHistory(hist);
            hist.DropDownItems.Add("…");                  // lazy: loaded on first open
            _history.Items.Add(hist);

            Controls.Add(_edit); Controls.Add(_crumbs); Controls.Add(_history);
        }

        /// Fills the ▾ button with the app's typed-path history, most recent first.
        void FillHistory(ToolStripDropDownButton b)
        {
            // Rebuilt on every open, so history changes since the last open show up.
            b.DropDownItems.Clear();
            var items = PathHistory.Items;
            foreach (string p in items) b.DropDownItems.Add(new ToolStripMenuItem(p, null, (s, e) => PathTyped?.Invoke(p)));
            // With an empty history, only the disabled note is shown; the separator and Clear
            // entry are skipped by the early return.
            if (items.Count == 0) { b.DropDownItems.Add(new ToolStripMenuItem(Lang.T("(aucun emplacement saisi)", "(no typed locations)")) { Enabled = false }); return; }
            b.DropDownItems.Add(new ToolStripSeparator());
            b.DropDownItems.Add(Lang.T("Effacer l'historique", "Clear history"), null, (s, e) => PathHistory.Clear());
        }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); BeginEdit(); }      // click empty bar → type

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // Layout can already run inside the constructor, for example when Padding is assigned,
            // before the child controls exist.
            if (_edit == null || _history == null) return;
            int eh = _edit.PreferredHeight;
            // The text box is vertically centred and stops short of the history button on the
            // right.
            _edit.SetBounds(Ui.S(6), (Height - eh) / 2, Width - _history.Width - Ui.S(10), eh);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            // The accent border marks edit mode; otherwise the normal border colour is used.
            using (var pen = new Pen(_editing ? Ui.Accent : Ui.Border))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        /// <summary>
        /// Write-only: tints the bar and all three children together, then repaints.
        /// </summary>
        public bool Active { set { Color bar = value ? ExplorerRenderer.ActiveTint : Ui.Back; _crumbs.BackColor = _edit.BackColor = _history.BackColor = bar; BackColor = bar; Invalidate(); } }

        public string Path
        {
            get { return _path; }
            // While editing, the rebuild is deferred; EndEdit calls Rebuild and picks up the
            // latest value.
            set { _path = value; if (!_editing) Rebuild(); }
        }
        string _path = "";

        // ---- edit mode ----------------------------------------------------
        public void BeginEdit()
        {
            if (_editing) return;
            _editing = true;
            // The whole text is selected so that typing replaces it.
            _edit.Text = (_path == ThisPC || _path == Network || _path == Home) ? "" : _path;
            _crumbs.Visible = false; _edit.Visible = true; _edit.Focus(); _edit.SelectAll();
            Invalidate();
        }
        void EndEdit()
        {
            _editing = false; _edit.Visible = false; _crumbs.Visible = true; Rebuild(); Invalidate();
        }
        void Edit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                // Spaces and surrounding double quotes are removed first, so a pasted "C:\My Dir"
                // becomes C:\My Dir, and then %VAR% references are expanded.
                string t = _edit.Text.Trim().Trim('"');
                t = Environment.ExpandEnvironmentVariables(t);
                // Edit mode ends before the event is raised, so a handler that assigns Path gets
                // an immediate Rebuild. Empty text just closes the editor.
                EndEdit();
                if (t.Length > 0) PathTyped?.Invoke(t);
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // SuppressKeyPress stops the key from reaching the text box as a character.
                e.SuppressKeyPress = true;
                EndEdit(); NavigateRequested?.Invoke(null);
            }
        }

        // ---- breadcrumbs --------------------------------------------------
        static List<string> Segments(string path)
        {
            var segs = new List<string>();
            if (path == ThisPC || path == Network || path == Home || string.IsNullOrEmpty(path)) return segs;
            string p = path;
            // Walks upward and inserts each ancestor at the front. For example, C:\Users\a gives
            // C:\, C:\Users, C:\Users\a, because GetDirectoryName returns null at the root C:\ and
            // the loop stops there.
            while (!string.IsNullOrEmpty(p)) { segs.Insert(0, p); string up = System.IO.Path.GetDirectoryName(p); if (up == null || up == p) break; p = up; }
            return segs;
        }

        void Rebuild()
        {
            _crumbs.SuspendLayout();
            // Old items are disposed, not just removed, because each rebuild creates a full new
            // set.
            foreach (var old in _crumbs.Items.Cast<ToolStripItem>().ToArray()) { old.Dispose(); }
            _crumbs.Items.Clear();

            // This PC splits into Home (page bookmark), Network, and its roots.
            var pc = new ToolStripSplitButton(Lang.T("Ce PC", "This PC")) { Tag = ThisPC, Image = Ui.Glyph('\uE7F4', Color.FromArgb(0, 99, 177), 16), DisplayStyle = ToolStripItemDisplayStyle.Image, ToolTipText = Lang.T("Ce PC", "This PC") };
            pc.ButtonClick += (s, e) => NavigateRequested?.Invoke(ThisPC);
            pc.DropDownOpening += (s, e) => FillRoots(pc);
            // Placeholder that FillRoots replaces when the drop-down opens.
            pc.DropDownItems.Add("…");
            var home = new ToolStripButton(Lang.T("Accueil", "Home"), Ui.Glyph('\uE80F', Color.FromArgb(0, 99, 177), 16), (s, e) => NavigateRequested?.Invoke(Home))
            { DisplayStyle = _path == Home ? ToolStripItemDisplayStyle.ImageAndText : ToolStripItemDisplayStyle.Image, ToolTipText = Lang.T("Accueil (Alt+Origine)", "Home (Alt+Home)") };
            _crumbs.Items.Add(home);
            _crumbs.Items.Add(pc);
            // The Network crumb appears for the Network page and for UNC paths, which start with
            // two backslashes.
            if (_path == Network || _path.StartsWith("\\\\"))
                _crumbs.Items.Add(new ToolStripButton(Lang.T("Réseau", "Network"), null, (s, e) => NavigateRequested?.Invoke(Network)));

            foreach (string seg in Segments(_path))
            {
                string name = System.IO.Path.GetFileName(seg);
                // A root such as C:\ has an empty file name, so a display name is looked up
                // instead.
                if (string.IsNullOrEmpty(name)) name = SysIcons.DisplayName(seg);
                var b = new ToolStripSplitButton(name) { Tag = seg, DisplayStyle = ToolStripItemDisplayStyle.Text };
                b.ButtonClick += (s, e) => NavigateRequested?.Invoke(seg);
                b.DropDownOpening += (s, e) => FillChildren(b, seg);
                b.DropDownItems.Add("…");                      // placeholder, replaced on open
                _crumbs.Items.Add(b);
            }
            _crumbs.ResumeLayout();
            FitCrumbs();
        }

        /// Left-to-right collapse: when the path is long, keep Home and "This PC" and hide
        /// the *earliest* segments, leaving the rightmost visible.
        void FitCrumbs()
        {
            if (_crumbs.Items.Count == 0) return;
            // The space available is the strip's display width minus a small reserve of Ui.S(8).
            int avail = _crumbs.DisplayRectangle.Width - Ui.S(8);
            // Everything is made visible first so crumbs hidden at a narrower width come back when
            // there is room again.
            foreach (ToolStripItem i in _crumbs.Items) i.Visible = true;
            Func<ToolStripItem, int> w = i => i.GetPreferredSize(Size.Empty).Width + i.Margin.Horizontal;
            int total = _crumbs.Items.Cast<ToolStripItem>().Sum(w);
            // hide from the left, keeping the bookmarks and the final current-folder crumb
            for (int idx = 2; idx < _crumbs.Items.Count - 1 && total > avail; idx++)
            {
                var it = _crumbs.Items[idx];
                total -= w(it);
                it.Visible = false;
            }
        }

        /// Lists the sub-folders of a crumb into its drop-down so the user can jump
        /// to any sibling at that level.
        void FillChildren(ToolStripSplitButton b, string folder)
        {
            b.DropDownItems.Clear();
            // A segment that is not an existing directory gets a single disabled entry instead of
            // a listing.
            if (!Directory.Exists(folder)) { b.DropDownItems.Add(new ToolStripMenuItem(Lang.T("(archive)", "(archive)")) { Enabled = false }); return; }
            try
            {
                // Hidden and System subfolders are left out, and sorting is numeric-aware, so "2"
                // comes before "10". At most 300 entries are shown.
                var subs = Native.Enumerate(folder).Where(e => e.IsDirectory && (e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0).Select(e => e.Name).ToList();
                subs.Sort(Native.StrCmpLogicalW);
                // One folder icon is shared by all the menu entries.
                Image folderIcon = SysIcons.Bitmap(SysIcons.FolderIcon(null));
                foreach (string name in subs.Take(300))
                {
                    string full = System.IO.Path.Combine(folder, name);
                    var mi = new ToolStripMenuItem(name, folderIcon, (s, e) => NavigateRequested?.Invoke(full));
                    // Bold marks the child on the current path. The character check rejects a
                    // prefix that is not a full name: with current path C:\a\bc, the entry C:\a\b
                    // matches the prefix, but the next character is 'c', so it stays normal.
                    if (_path.StartsWith(full, StringComparison.OrdinalIgnoreCase) && (_path.Length == full.Length || _path[full.Length] == '\\'))
                        mi.Font = new Font(Ui.Font, FontStyle.Bold);
                    b.DropDownItems.Add(mi);
                }
                if (subs.Count == 0) b.DropDownItems.Add(new ToolStripMenuItem(Lang.T("(aucun sous-dossier)", "(no subfolders)")) { Enabled = false });
            }
            catch (Exception ex) { b.DropDownItems.Add(new ToolStripMenuItem(ex.Message) { Enabled = false }); }
        }

        void FillRoots(ToolStripDropDownItem b)
        {
            b.DropDownItems.Clear();
            // Quick access places come first, then a separator, then one entry per drive returned
            // by DriveInfo.GetDrives.
            foreach (var (name, path) in Places())
                b.DropDownItems.Add(new ToolStripMenuItem(name, SysIcons.Bitmap(SysIcons.IconForPath(path)),
                    (s, e) => NavigateRequested?.Invoke(path)));
            b.DropDownItems.Add(new ToolStripSeparator());
            foreach (var d in DriveInfo.GetDrives())
            {
                // Copied into a local so each menu handler keeps its own drive root, such as C:\.
                string root = d.Name;
                b.DropDownItems.Add(new ToolStripMenuItem(SysIcons.DisplayName(root), SysIcons.Bitmap(SysIcons.IconForPath(root)),
                    (s, e) => NavigateRequested?.Invoke(root)));
            }
        }

        /// Folders Explorer calls Quick access: known folders plus anything the user pinned.
        public static IEnumerable<(string Name, string Path)> Places()
        {
            var list = new List<(string, string)>
            {
                (Lang.T("Bureau", "Desktop"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
                (Lang.T("Téléchargements", "Downloads"), Native.KnownFolder(Native.FOLDERID_Downloads)),
                ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.Personal)),
                (Lang.T("Images", "Pictures"), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
                (Lang.T("Musique", "Music"), Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
                (Lang.T("Vidéos", "Videos"), Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
                (Environment.UserName, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
            };
            // Pins whose path matches a known folder, ignoring case, are dropped, so each folder
            // appears once.
            var have = new HashSet<string>(list.Select(p => p.Item2), StringComparer.OrdinalIgnoreCase);
            foreach (var pinned in ExplorerPins())
                if (have.Add(pinned.Path))
                    list.Add(pinned);
            // Empty or missing folders are filtered out. Because Where is lazy, the existence
            // checks run each time the result is enumerated.
            return list.Where(p => !string.IsNullOrEmpty(p.Item2) && Directory.Exists(p.Item2));
        }

        /// Pinned Quick access entries from Explorer's Home namespace.
        /// Best-effort: returns nothing if the Shell call fails.
        static List<(string Name, string Path)> ExplorerPins()
        {
            var pins = new List<(string Name, string Path)>();
            try
            {
                // The Shell object is used late-bound through dynamic, so any missing member or
                // COM failure surfaces as an exception at run time.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                dynamic folder = shell.NameSpace("shell:::{3936E9E4-D92C-4EEE-A85A-BC16D5EA0819}");
                foreach (dynamic item in folder.Items())
                    if (item.IsFolder && item.ExtendedProperty("System.Home.IsPinned") == true)
                        pins.Add(((string)item.Name, (string)item.Path));
            }
            catch (Exception) { }
            // If the call fails partway, entries added before the failure are still returned.
            return pins;
        }
    }
}
