/*
 * Shows one page of items in a virtual list view with an address bar, a text filter and a status
 * line. Keyboard, mouse, drag-and-drop and clipboard actions become navigation, shell operations
 * or jobs on the shared transfer queue. LoadPage reads a page (drives, home places, network,
 * archive contents or a folder) through Read, usually on a worker thread, and stores the items in
 * _all. Refill filters and sorts them into _shown, which Retrieve turns into list rows on demand.
 * The generation counter _load lets late results from a superseded load, thumbnail request or size
 * pass be dropped. A session view can temporarily replace the whole content panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Obdara
{
    /// <summary>Panneau de fichiers : barre d'adresse, filtre, liste virtuelle et ligne d'état.
    /// Chaque onglet de chaque côté de la fenêtre en est un. Pages : un dossier, Ce PC (::PC),
    /// Accueil (::HOME), Réseau (::NET), les partages d'une machine, l'intérieur d'une archive.</summary>
    internal sealed class FilePane : UserControl
    {
        /// <summary>
        /// Static, so they apply to every pane at once: Read consults ShowHidden and LoadPage
        /// consults AutoSizes.
        /// </summary>
        public static bool ShowHidden, AutoSizes;
        public event Action<FilePane> Activated, PathChanged;
        /// <summary>
        /// Used by the middle-click handler to reach the opposite pane; it may be unset, which that
        /// handler checks.
        /// </summary>
        public Func<FilePane> OtherPane;
        /// <summary>
        /// Paste, drop and checksum calls use it without a null check, so it has to be assigned
        /// before those actions happen.
        /// </summary>
        public TransferQueue Queue;

        // largeurs par défaut : Nom, Date, Type, Taille, Checksum (masquée au départ)
        static readonly int[] Widths = { 240, 130, 110, 90, 260 };
        /// <summary>
        /// Thumb passes whether any of these bits is set on an entry as a flag to
        /// Thumbnails.Request.
        /// </summary>
        static readonly FileAttributes Cloud = (FileAttributes)0x00442400;   // comme l'aperçu : fichier dans le nuage
        readonly AddressBar _address = new AddressBar { Dock = DockStyle.Fill };
        readonly TextBox _filter = new TextBox { BorderStyle = BorderStyle.None, BackColor = Ui.Back, ForeColor = Ui.Fore, Font = Ui.Font };
        /// <summary>
        /// In virtual mode no rows are stored: RetrieveVirtualItem builds each row from _shown when
        /// the control asks for it.
        /// </summary>
        readonly ExplorerListView _list = new ExplorerListView
        {
            Dock = DockStyle.Fill, VirtualMode = true, BorderStyle = BorderStyle.None, HideSelection = false,
            AllowColumnReorder = true, AllowDrop = true, BackColor = Ui.Back, ForeColor = Ui.Fore
        };
        readonly Label _status = new Label
        {
            Dock = DockStyle.Bottom, Height = Ui.S(22), ForeColor = Ui.TextGray, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(Ui.S(6), 0, 0, 0), AutoEllipsis = true, UseMnemonic = false
        };
        readonly Panel _content = new Panel { Dock = DockStyle.Fill };
        readonly ShellContextMenu _shellMenu = new ShellContextMenu();
        /// <summary>
        /// Holds every thumbnail of the current page; LoadPage clears it on each load.
        /// </summary>
        readonly ImageList _thumbs = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(Ui.S(96), Ui.S(96)) };
        /// <summary>
        /// Maps both full paths and "#"+icon keys to image list indexes, so all entries with the
        /// same icon share one placeholder bitmap.
        /// </summary>
        readonly Dictionary<string, int> _thumbIndex = new Dictionary<string, int>();
        /// <summary>
        /// Folders whose size pass is still running; SizeText shows an ellipsis for them.
        /// Comparison ignores case.
        /// </summary>
        readonly HashSet<string> _counting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// _all is the unfiltered page; _shown is the filtered, sorted list with group headers, and
        /// its indexes are the list view's row indexes.
        /// </summary>
        List<Entry> _all = new List<Entry>(), _shown = new List<Entry>();
        string _path, _archive, _inner;      // page ; fichier et chemin interne dans une archive
        int _load;                           // génération : un chargement dépassé est ignoré
        int _sortCol; bool _sortAsc = true;
        /// <summary>
        /// The current folder-size pass, cancelled by each new load, each new pass and Dispose;
        /// Sizes also compares against it to drop callbacks from replaced passes.
        /// </summary>
        CancellationTokenSource _sizing;
        /// <summary>
        /// One-shot action run after the next successful load, then cleared; NewFolder uses it to
        /// start renaming.
        /// </summary>
        Action _afterLoad;
        TextBox _rename; Entry _renaming;
        Panel _sessionHost; Action _sessionFocus;
        /// <summary>
        /// _media is the status text for the media file under the cursor; _mediaFor is the path it
        /// describes, used to drop late results.
        /// </summary>
        string _media = "", _mediaFor;
        string _error; Entry _errorAt;       // échec d'un chargement, affiché tant que le curseur reste là
        /// <summary>
        /// Set while a status refresh is already posted, so bursts of events post only one.
        /// </summary>
        bool _statusPending;

        public FilePane()
        {
            BackColor = Ui.Back;
            var filterBox = new BorderBox { Dock = DockStyle.Right, Width = Ui.S(200), Inner = _filter };
            var top = new Panel { Dock = DockStyle.Top, Height = Ui.S(34), Padding = new Padding(Ui.S(4)) };
            top.Controls.Add(_address);
            top.Controls.Add(new Panel { Dock = DockStyle.Right, Width = Ui.S(4) });
            top.Controls.Add(filterBox);
            // Added first so that, under WinForms docking order, the Fill list takes only the
            // space left after the top bar and the status line.
            _content.Controls.Add(_list);
            _content.Controls.Add(top);
            _content.Controls.Add(_status);
            Controls.Add(_content);

            string[] names = { Lang.T("Nom", "Name"), Lang.T("Date de modification", "Date modified"), "Type", Lang.T("Taille", "Size"), "Checksum" };
            // The Checksum column (index 4) starts at width 0, that is hidden, and the Size column
            // is right-aligned.
            for (int i = 0; i < names.Length; i++)
                _list.Columns.Add(names[i], i == 4 ? 0 : Ui.S(Widths[i]), i == 3 ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            _list.LargeImageList = _thumbs;
            _list.RetrieveVirtualItem += Retrieve;
            _list.KeyDown += ListKeyDown;
            // EntryAt returns null on headers and empty space, and Open ignores null.
            _list.MouseDoubleClick += (s, e) => { if (e.Button == MouseButtons.Left) Open(EntryAt(e.Location)); };
            _list.MouseDown += (s, e) =>
            {
                // clic du milieu sur un dossier : l'ouvrir dans l'autre panneau
                var en = e.Button == MouseButtons.Middle ? EntryAt(e.Location) : null;
                var other = OtherPane?.Invoke();
                // Only folders are sent, and the other pane treats them as a fresh navigation.
                if (en != null && en.IsDir && other != null) other.Navigate(en.FullPath, true);
            };
            _list.EmptyDoubleClick += Up;
            // Clicking the column already sorted ascending switches to descending; any other click
            // sorts ascending.
            _list.ColumnClick += (s, e) => SortTo(e.Column, e.Column != _sortCol || !_sortAsc);
            _list.HeaderMenuRequested += ColumnMenu;
            _list.ShellMenuRequested += ShellMenu;
            _list.HandleCreated += (s, e) => _list.SetSortIcon(_sortCol, _sortAsc);
            // These events only schedule a status refresh; StatusSoon merges them into one.
            _list.SelectedIndexChanged += (s, e) => StatusSoon();
            _list.VirtualItemsSelectionRangeChanged += (s, e) => StatusSoon();
            _list.KeyUp += (s, e) => StatusSoon();
            _list.MouseUp += (s, e) => StatusSoon();
            _list.ItemDrag += (s, e) =>
            {
                // Inside an archive, MaterializeSelection extracts the selection to a temporary
                // folder first, and only Copy is offered there.
                var files = MaterializeSelection();
                if (files.Count > 0)
                    _list.DoDragDrop(new DataObject(DataFormats.FileDrop, files.ToArray()),
                        IsArchive ? DragDropEffects.Copy : DragDropEffects.Copy | DragDropEffects.Move);
            };
            _list.DragOver += (s, e) =>
            {
                // Maj : déplacer ; sinon copier
                e.Effect = DropTarget(e) == null ? DragDropEffects.None
                    : (e.KeyState & 4) != 0 && (e.AllowedEffect & DragDropEffects.Move) != 0 ? DragDropEffects.Move : DragDropEffects.Copy;
            };
            _list.DragLeave += (s, e) => _list.SetDropHighlight(-1);
            // The drop queues a move or a copy of the dropped paths into the folder DropTarget
            // chose.
            _list.DragDrop += (s, e) =>
            {
                string target = DropTarget(e);
                _list.SetDropHighlight(-1);
                if (target != null)
                    Queue.Enqueue(e.Effect == DragDropEffects.Move ? JobKind.Move : JobKind.Copy, (string[])e.Data.GetData(DataFormats.FileDrop), target);
            };
            // The shell's "rename" verb opens the in-place editor instead; returning false leaves
            // every other verb to the shell.
            _shellMenu.VerbHandler = verb => { if (verb != "rename") return false; BeginRename(); return true; };

            // A null path only moves focus back to the list.
            _address.NavigateRequested += p => { if (p != null) Navigate(p, true); FocusList(); };
            // A typed path is added to the history only when LoadPage reports the page was read
            // and applied.
            _address.PathTyped += async p =>
            {
                FocusList();
                if (await LoadPage(p, true, null, false)) PathHistory.Add(p);
            };
            // Rebuilds the rows keeping the current selection and cursor; index 0 is the fallback
            // when the cursor entry is filtered out.
            _filter.TextChanged += (s, e) => Refill(SelectedPaths(), CursorEntry?.FullPath, 0);
            _filter.KeyDown += (s, e) =>
            {
                // Escape clears the filter; Escape, Return or Down then hand focus back to the
                // list, the last two keeping the filter.
                if (e.KeyCode == Keys.Escape) _filter.Text = "";
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return || e.KeyCode == Keys.Down) { e.SuppressKeyPress = true; FocusList(); }
            };
            Enter += (s, e) => Activated?.Invoke(this);
        }

        // ---- état ----------------------------------------------------------
        public string CurrentPath => _path;
        /// <summary>
        /// True for every special page whose path starts with "::", such as Home and Network, not
        /// only This PC.
        /// </summary>
        public bool IsThisPC => _path != null && _path.StartsWith("::");
        public bool IsHome => _path == AddressBar.Home;
        public bool IsArchive => _archive != null;
        /// <summary>
        /// Pages outside the "::" pages and archives; renaming, deleting, pasting, dropping and
        /// size passes require it.
        /// </summary>
        bool IsFolder => _path != null && !IsThisPC && !IsArchive;
        public bool IsActive { set { _address.Active = value; } }
        public bool IsEditing => _rename != null || _address.ContainsFocus || _filter.Focused;
        public bool InContent => _list.Focused;
        public bool InSession => _sessionHost != null && _sessionHost.ContainsFocus;
        public bool HasSession => _sessionHost != null;
        public string SessionTitle { get; private set; }
        public ListView List => _list;
        public int SortColumn => _sortCol;
        public bool SortAscending => _sortAsc;
        public int FontSize { get { return _list.FontSize; } set { _list.FontSize = value; } }

        public Entry CursorEntry
        {
            // Null when nothing has focus, when the focused index is past the end of _shown, or on
            // a group header.
            get { var it = _list.FocusedItem; return it != null && it.Index < _shown.Count && !_shown[it.Index].IsHeader ? _shown[it.Index] : null; }
        }

        /// <summary>Largeurs des colonnes, "300,150,…" (0 = masquée).</summary>
        public string ColumnWidths
        {
            // Comma-separated widths in column order; a hidden column gives 0.
            get { return string.Join(",", _list.Columns.Cast<ColumnHeader>().Select(c => _list.NaturalWidth(c))); }
            set
            {
                // Values that fail to parse are skipped, extra values are ignored and missing ones
                // leave widths as they are: "300,x,110" sets only columns 0 and 2.
                var w = (value ?? "").Split(',');
                for (int i = 0; i < w.Length && i < _list.Columns.Count; i++)
                    if (int.TryParse(w[i], out int n)) _list.Columns[i].Width = n;
            }
        }

        /// <summary>Position affichée de chaque colonne, "0,1,2,3,4".</summary>
        public string ColumnOrder
        {
            get { return string.Join(",", _list.Columns.Cast<ColumnHeader>().Select(c => c.DisplayIndex)); }
            set
            {
                var o = (value ?? "").Split(',').Select(x => int.TryParse(x, out int n) ? n : -1).ToArray();
                // Applied only when there is one value per column and the sorted values are
                // exactly 0..n-1; "0,1,1,3,4" sorts to a 1 at place 2 and is rejected whole, as is
                // any unparsable value turned into -1.
                if (o.Length != _list.Columns.Count || o.OrderBy(x => x).Where((x, i) => x != i).Any()) return;
                // posées de la première place à la dernière, chacune reste où on l'a mise
                foreach (int i in Enumerable.Range(0, o.Length).OrderBy(i => o[i])) _list.Columns[i].DisplayIndex = o[i];
            }
        }

        /// <summary>Vue en vignettes (Ctrl+G) ou détails.</summary>
        public bool ThumbnailView
        {
            get { return _list.View == View.LargeIcon; }
            set { _list.View = value ? View.LargeIcon : View.Details; _list.ApplyRowSelect(); }
        }

        // ---- chargement ------------------------------------------------------
        /// <summary>Charge une page hors du fil de l'interface. fresh = nouvelle page ; false =
        /// la même relue, sélection et curseur gardés. select : l'élément à sélectionner.</summary>
        public void Navigate(string path, bool fresh, string select = null) { Go(path, fresh, select, false); }

        /// <summary>Relit la page ; force recalcule aussi la taille des dossiers.</summary>
        public void Reload(bool force) { if (_path != null) Go(_path, false, null, force); }

        // les erreurs d'après le chargement remontent au fil de l'interface
        async void Go(string path, bool fresh, string select, bool force) { await LoadPage(path, fresh, select, force); }

        /// <summary>
        /// Returns true only when this call's page was read and applied, not when reading failed or
        /// a newer load took over.
        /// </summary>
        async Task<bool> LoadPage(string path, bool fresh, string select, bool force)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Any later call increments _load, so this call's results are dropped by the
            // generation check after the read.
            int gen = ++_load;
            // The old page's folder-size pass is stopped before the new page replaces it.
            _sizing?.Cancel();
            // An explicit select wins; a fresh page starts with no selection; a reload keeps the
            // current selection by path.
            var keep = select != null ? new[] { select } : fresh ? new string[0] : SelectedPaths().ToArray();
            string focus = select ?? (fresh ? null : CursorEntry?.FullPath);
            // The previous cursor index is the fallback when the focused path is gone after a
            // reload.
            int focusAt = fresh ? 0 : _list.FocusedItem?.Index ?? 0;
            (List<Entry> Items, string Archive, string Inner) r;
            // la première page d'un onglet se lit tout de suite (au démarrage, MainForm ne compte
            // pas la visite des onglets restaurés) ; les suivantes hors du fil de l'interface
            try { r = _path == null ? Read(path) : await Task.Run(() => Read(path)); }
            catch (Exception ex)
            {
                // l'erreur reste affichée : une lecture de média en cours ne la remplace pas
                if (gen == _load) { _mediaFor = null; _error = _status.Text = ex.Message; _errorAt = CursorEntry; }
                return false;
            }
            // Also checks IsDisposed, since the pane can be closed while the read is awaited.
            if (gen != _load || IsDisposed) return false;
            // A pending rename is dropped without committing, because the entry it edits is being
            // replaced.
            EndRename(false);
            bool moved = path != _path;
            _error = null;
            _path = path; _archive = r.Archive; _inner = r.Inner; _all = r.Items;
            _address.Path = path;
            // Thumbnails belong to one page, so both the images and their index map are reset.
            _thumbs.Images.Clear(); _thumbIndex.Clear();
            // Only a fresh navigation clears the filter; clearing it fires the filter's own
            // refill, and the Refill below then applies the intended selection and cursor.
            if (fresh && _filter.Text.Length > 0) _filter.Text = "";
            Refill(keep, focus, focusAt);
            // une relecture de la même page n'est pas une visite
            if (moved) PathChanged?.Invoke(this);
            // Automatic size passes run only on folder pages, for every subfolder of the page.
            if (AutoSizes && IsFolder) Sizes(_all.Where(e => e.IsDir).Select(e => e.FullPath).ToList(), force);
            // Cleared before it runs, so a callback that starts another load cannot run twice.
            var after = _afterLoad; _afterLoad = null;
            after?.Invoke();
            return true;
        }

        // Lecture d'une page (fil de travail)
        static (List<Entry>, string, string) Read(string path)
        {
            // Runs on a worker thread for every page but a tab's first, so it touches no control;
            // it returns the items plus the archive file and inner path, both null outside an
            // archive.
            var list = new List<Entry>();
            if (path == AddressBar.ThisPC)
                foreach (var d in DriveInfo.GetDrives())
                {
                    var e = new Entry { Name = SysIcons.DisplayName(d.Name), FullPath = d.Name, IsDir = true, IsDrive = true };
                    e.Type = d.DriveType == DriveType.Network ? Lang.T("Lecteur réseau", "Network drive")
                        : d.DriveType == DriveType.Removable ? Lang.T("Disque amovible", "Removable disk")
                        : d.DriveType == DriveType.CDRom ? Lang.T("Lecteur de CD", "CD drive") : Lang.T("Disque local", "Local disk");
                    // Reading a drive's sizes can throw IOException; that drive is then listed
                    // without sizes.
                    try { if (d.IsReady) { e.Size = d.TotalSize; e.Free = d.AvailableFreeSpace; } } catch (IOException) { }
                    list.Add(e);
                }
            else if (path == AddressBar.Home)
            {
                // Places stay in group 0; saved network locations go to group 1, named by their
                // address when their name is empty.
                foreach (var (name, p) in AddressBar.Places()) list.Add(new Entry { Name = name, FullPath = p, IsDir = true });
                // les emplacements réseau enregistrés forment le second groupe
                foreach (var (name, a) in NetPlaces.All)
                    list.Add(new Entry { Name = name.Length > 0 ? name : a, FullPath = a, IsDir = true, Group = 1, Type = Lang.T("Emplacement réseau", "Network location") });
            }
            else if (path == AddressBar.Network || IsServer(path))
            {
                var found = new List<string>();
                // From the Network page it starts at the top of the network (null); for a server
                // it starts at that machine, trailing backslashes removed.
                NetWalk(path == AddressBar.Network ? null : new Native.NETRESOURCE { dwScope = 2, dwUsage = 2, lpRemoteName = path.TrimEnd('\\') }, found);
                foreach (string n in found)
                    list.Add(new Entry { Name = n.Substring(n.LastIndexOf('\\') + 1), FullPath = n, IsDir = true, Type = IsServer(n) ? Lang.T("Ordinateur", "Computer") : null });
            }
            else if (Archives.Split(path, out string file, out string inner))
            {
                var all = Archives.List(file);
                // un dossier absent de l'archive échoue comme un dossier absent du disque
                if (inner.Length > 0 && !all.Any(i => i.IsDir && i.Key == inner)) throw new Win32Exception(3);   // ERROR_PATH_NOT_FOUND
                // Folders go to group 0 and files to group 1; each FullPath is the page path
                // combined with the entry name.
                foreach (var i in Archives.Children(all, inner))
                    list.Add(new Entry { Name = i.Name, FullPath = Path.Combine(path, i.Name), IsDir = i.IsDir, Group = i.IsDir ? 0 : 1, Size = i.Size, Modified = i.Modified });
                return (list, file, inner);
            }
            else
                foreach (var f in Native.Enumerate(path))
                    if (ShowHidden || (f.Attributes & FileAttributes.Hidden) == 0)
                        list.Add(new Entry { Name = f.Name, FullPath = Path.Combine(path, f.Name), IsDir = f.IsDirectory, Group = f.IsDirectory ? 0 : 1,
                            Size = f.Size, Modified = f.Modified, Attributes = f.Attributes });
            return (list, null, null);
        }

        /// <summary>
        /// True for "\\host" or "\\host\" but not "\\host\share": "\\nas\" trims to "\\nas", which
        /// has no backslash at index 2 or later.
        /// </summary>
        static bool IsServer(string p) => p.StartsWith(@"\\") && p.Length > 2 && p.TrimEnd('\\').IndexOf('\\', 2) < 0;

        // Filtre, tri (dossiers d'abord) et en-têtes de groupe, puis sélection et curseur.
        void Refill(IEnumerable<string> select, string focus, int focusAt)
        {
            var chosen = new HashSet<string>(select);
            string f = _filter.Text.Trim();
            // Case-insensitive substring match on the name, with the filter trimmed; an empty
            // filter keeps every item.
            var items = _all.Where(e => f.Length == 0 || e.Name.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            items.Sort(Compare);
            // Group headers appear only in Explorer mode and never on "::" pages: [dirA, dirB,
            // file1] becomes [Folders, dirA, dirB, Files, file1].
            if (Ui.Explorer && !IsThisPC)
                for (int g = 1; g >= 0; g--)
                {
                    int at = items.FindIndex(e => e.Group == g);
                    if (at >= 0) items.Insert(at, new Entry { Name = g == 0 ? Lang.T("Dossiers", "Folders") : Lang.T("Fichiers", "Files"), IsHeader = true, Group = g, Type = "" });
                }
            // The selection is cleared before the list size changes, so old indexes never mark
            // rows of the new list.
            _list.SelectedIndices.Clear();
            _shown = items;
            _list.VirtualListSize = items.Count;
            int cursor = -1;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].IsHeader) continue;
                if (chosen.Contains(items[i].FullPath)) _list.SelectedIndices.Add(i);
                if (items[i].FullPath == focus) cursor = i;
            }
            // Fallback cursor: the old index clamped to the last row, so index 7 with 5 rows gives
            // 4; an empty list gives -1 and no cursor.
            if (cursor < 0) cursor = Math.Min(focusAt, items.Count - 1);
            if (cursor >= 0) { _list.FocusedItem = _list.Items[cursor]; _list.EnsureVisible(cursor); }
            _list.Invalidate();
            // Refreshes the status line for the new rows and cursor.
            CursorMoved();
        }

        /// <summary>
        /// Group order and header placement return before the direction is applied, so folders stay
        /// above files even in descending order. Column 0 leaves c at 0, so the name decides. Ties
        /// use StrCmpLogicalW, which orders "file2" before "file10".
        /// </summary>
        int Compare(Entry a, Entry b)
        {
            if (a.Group != b.Group) return a.Group - b.Group;
            if (a.IsHeader != b.IsHeader) return a.IsHeader ? -1 : 1;
            int c = 0;
            switch (_sortCol)
            {
                case 1: c = a.Modified.CompareTo(b.Modified); break;
                case 2: c = string.Compare(a.Type, b.Type, StringComparison.CurrentCultureIgnoreCase); break;
                case 3: c = a.SortSize.CompareTo(b.SortSize); break;
                case 4: c = string.CompareOrdinal(ChecksumColumn.Get(a), ChecksumColumn.Get(b)); break;
            }
            if (c == 0) c = Native.StrCmpLogicalW(a.Name, b.Name);
            return _sortAsc ? c : -c;
        }

        /// <summary>
        /// Only stores the order and updates the header arrow; SortTo also rebuilds the rows.
        /// Before the handle exists, the HandleCreated handler sets the arrow.
        /// </summary>
        public void SetSort(int column, bool ascending)
        {
            _sortCol = column; _sortAsc = ascending;
            if (_list.IsHandleCreated) _list.SetSortIcon(_sortCol, _sortAsc);
        }

        public void SortTo(int column, bool ascending)
        {
            SetSort(column, ascending);
            Refill(SelectedPaths(), CursorEntry?.FullPath, 0);
        }

        // ---- liste virtuelle -------------------------------------------------
        void Retrieve(object sender, RetrieveVirtualItemEventArgs a)
        {
            var e = _shown[a.ItemIndex];
            // Header rows use the accent colour and leave every other cell empty.
            if (e.IsHeader) { a.Item = new ListViewItem(new[] { e.Name, "", "", "", "" }) { ForeColor = Ui.Accent }; return; }
            // The icon is looked up once and cached in the entry; folder icons inside an archive
            // are requested without a path, since those entries are not on disk.
            if (e.Icon < 0) e.Icon = e.IsDir && !e.IsDrive ? SysIcons.FolderIcon(IsArchive ? null : e.FullPath) : SysIcons.IconForPath(e.FullPath);
            a.Item = new ListViewItem(new[] { e.Name, e.Modified > DateTime.MinValue ? Fmt.Date(e.Modified) : "", e.Type, SizeText(e), ChecksumColumn.Get(e) })
            {
                ImageIndex = ThumbnailView ? Thumb(e) : e.Icon,
                ForeColor = e.Hidden ? Ui.TextGray : Ui.Fore
            };
        }

        /// <summary>
        /// Drives show "free of total"; files show their size, or nothing when it is negative;
        /// folders show a complete cached size, "…" while a size is partial or being counted, and
        /// nothing otherwise.
        /// </summary>
        string SizeText(Entry e)
        {
            if (e.IsDrive) return e.Free < 0 ? "" : string.Format(Lang.T("{0} libres sur {1}", "{0} free of {1}"), Fmt.Size(e.Free), Fmt.Size(e.Size));
            if (!e.IsDir) return e.Size < 0 ? "" : Fmt.Size(e.Size);
            var d = DirSizes.Get(e.FullPath);
            return d != null && d.Complete ? Fmt.Size(d.Bytes) : d != null || _counting.Contains(e.FullPath) ? "…" : "";
        }

        // Vignette d'un élément : son icône en attendant le shell, qui la remplace s'il en a une.
        int Thumb(Entry e)
        {
            if (_thumbIndex.TryGetValue(e.FullPath, out int i)) return i;
            // The placeholder is keyed by icon index, so entries with the same icon share one
            // bitmap.
            string key = "#" + e.Icon;
            if (!_thumbIndex.TryGetValue(key, out i)) { i = AddThumb(key, SysIcons.BitmapLarge(e.Icon)); }
            _thumbIndex[e.FullPath] = i;
            // Real thumbnails are requested only on folder pages.
            if (!IsFolder) return i;
            // The condition delegate lets Thumbnails skip work once the page changed or the view
            // left thumbnails. A result is posted back to the UI thread and added only if the
            // generation is unchanged. AddThumb then points the path at the new image, which the
            // next Retrieve picks up.
            var ui = SynchronizationContext.Current;
            int gen = _load;
            Thumbnails.Request(e.FullPath, _thumbs.ImageSize.Width, (e.Attributes & Cloud) != 0, () => gen == _load && ThumbnailView,
                bmp => { if (bmp != null) ui.Post(_ => { if (gen == _load) { AddThumb(e.FullPath, bmp); _list.Invalidate(); } }, null); });
            return i;
        }

        /// <summary>
        /// Draws the image onto a square the size of the list's images, scaled down proportionally
        /// but never up, and centred. With px 96, a 192×96 image gives k 0.5 and is drawn 96×48 at
        /// (0,24). A null image gives a blank square. The new index is recorded under key.
        /// </summary>
        int AddThumb(string key, Image image)
        {
            int px = _thumbs.ImageSize.Width;
            var sq = new Bitmap(px, px);
            if (image != null)
                using (var g = Graphics.FromImage(sq))
                {
                    // centrée, réduite si plus grande que la case
                    float k = Math.Min(1f, Math.Min((float)px / image.Width, (float)px / image.Height));
                    int w = (int)(image.Width * k), h = (int)(image.Height * k);
                    g.DrawImage(image, (px - w) / 2, (px - h) / 2, w, h);
                }
            _thumbs.Images.Add(sq);
            return _thumbIndex[key] = _thumbs.Images.Count - 1;
        }

        Entry EntryAt(Point p)
        {
            var it = _list.HitTest(p).Item;
            return it != null && !_shown[it.Index].IsHeader ? _shown[it.Index] : null;
        }

        // ---- ligne d'état ------------------------------------------------------
        void StatusSoon()
        {
            // regroupe les rafales de changements de sélection (Ctrl+A)
            if (_statusPending || !IsHandleCreated) return;
            _statusPending = true;
            // Posting delays the refresh until the current burst of events is handled; it needs a
            // window handle, so nothing is posted before one exists.
            BeginInvoke(new Action(() => { _statusPending = false; CursorMoved(); }));
        }

        void CursorMoved()
        {
            var e = CursorEntry;
            // A load error stays on the status line while the cursor is on the entry it happened
            // at; moving the cursor clears it.
            if (_error != null && e == _errorAt) { _status.Text = _error; return; }
            _error = null;
            // Media details are only for files on disk pages that Vlc.IsMedia recognises, and a
            // read starts only when that path changes.
            string media = e != null && !e.IsDir && !IsArchive && !IsThisPC && Vlc.IsMedia(e.Name) ? e.FullPath : null;
            if (media != _mediaFor) { _mediaFor = media; _media = ""; if (media != null) ReadMedia(media); }
            var sel = SelectedEntries();
            // The count excludes headers; the size sums only selected files, with negative sizes
            // counted as 0.
            string s = _shown.Count(x => !x.IsHeader) + Lang.T(" élément(s)", " item(s)");
            if (sel.Count > 0) s += "    " + sel.Count + Lang.T(" sélectionné(s)", " selected")
                + (sel.Any(x => !x.IsDir) ? "  " + Fmt.Size(sel.Where(x => !x.IsDir).Sum(x => Math.Max(0, x.Size))) : "");
            _status.Text = s + (_media.Length > 0 ? "    " + _media : "");
        }

        // Conteneur, durée et pistes du fichier média sous le curseur
        async void ReadMedia(string path)
        {
            MediaDetails d = null;
            // Any failure leaves d null and the status line unchanged.
            try { d = await Task.Run(() => MediaDetails.Read(path)); } catch (Exception) { }
            // A result for a file the cursor has already left is dropped.
            if (d == null || path != _mediaFor) return;
            var parts = new List<string> { d.Container };
            if (d.Seconds > 0) parts.Add(Fmt.Duration(TimeSpan.FromSeconds(d.Seconds)));
            // Video reads "codec W×H fps", audio "codec N ch R kHz", so a 48000 sample rate shows
            // as 48 kHz; blank parts are dropped below.
            foreach (var t in d.Tracks)
                parts.Add(t.Kind == 'v' ? (t.Codec + " " + t.Width + "×" + t.Height + (t.Fps > 0 ? " " + t.Fps.ToString("0.##") + Lang.T(" i/s", " fps") : ""))
                    : t.Kind == 'a' ? (t.Codec + (t.Channels > 0 ? " " + t.Channels + " ch" : "") + (t.SampleRate > 0 ? " " + t.SampleRate / 1000.0 + " kHz" : ""))
                    : t.Codec);
            _media = string.Join("  ·  ", parts.Where(p => p.Trim().Length > 0));
            CursorMoved();
        }

        // ---- clavier et ouverture -----------------------------------------------
        void ListKeyDown(object sender, KeyEventArgs e)
        {
            // KeyData includes the modifiers, so each case matches one exact combination; other
            // keys return before being marked handled.
            switch (e.KeyData)
            {
                case Keys.Return: Open(CursorEntry); break;
                case Keys.Alt | Keys.Return: ShowProperties(); break;
                case Keys.Back: Up(); break;
                case Keys.F2: BeginRename(); break;
                case Keys.Delete: DeleteSelected(false); break;
                case Keys.Shift | Keys.Delete: DeleteSelected(true); break;
                case Keys.Control | Keys.C: CopyToClipboard(false); break;
                case Keys.Control | Keys.X: CopyToClipboard(true); break;
                case Keys.Control | Keys.V: Paste(); break;
                case Keys.Control | Keys.A: SelectAll(); break;
                case Keys.Control | Keys.L: _address.BeginEdit(); break;
                case Keys.Control | Keys.F: _filter.Focus(); break;
                case Keys.Control | Keys.R: Reload(true); break;
                default: return;
            }
            e.Handled = e.SuppressKeyPress = true;
        }

        // Dossier ou archive : on y entre ; fichier : son programme (extrait d'abord d'une archive).
        void Open(Entry e)
        {
            if (e == null) return;
            // On Home, group-1 entries are saved network locations, opened through NetPlaces
            // instead of navigation.
            if (IsHome && e.Group == 1) { NetPlaces.Open(FindForm(), e.FullPath); return; }
            // Archive files are entered as pages, but only from outside an archive.
            if (e.IsDir || !IsArchive && Archives.IsArchive(e.Name)) { Navigate(e.FullPath, true); return; }
            try
            {
                // Inside an archive the single entry is extracted to a new temporary folder, then
                // started from there with its folder as working directory.
                string file = IsArchive ? Archives.Extract(_archive, new[] { Inner(e) }, Archives.NewTempDir())[0] : e.FullPath;
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(file) });
            }
            catch (Exception ex) { Warn(ex.Message); }
        }

        // Parent : dossier au-dessus (l'ancien sélectionné) ; d'une racine, Ce PC ; d'une machine, Réseau.
        void Up()
        {
            // The old path is passed as the item to select in the parent. "C:\Data\Pics" goes to
            // "C:\Data"; "C:\" has no directory name and goes to This PC; "\\nas\music" has none
            // either and goes to "\\nas", which in turn goes to Network.
            string p = _path;
            if (p == null || IsThisPC) return;
            string parent = IsServer(p) ? AddressBar.Network
                : Path.GetDirectoryName(p) ?? (p.StartsWith(@"\\") ? p.Substring(0, p.IndexOf('\\', 2)) : AddressBar.ThisPC);
            Navigate(parent, true, p);
        }

        /// <summary>
        /// Path inside the archive, joined with "/"; at the archive root it is just the name.
        /// </summary>
        string Inner(Entry e) => _inner.Length == 0 ? e.Name : _inner + "/" + e.Name;

        void Warn(string text) => MessageBox.Show(FindForm(), text, "Obdara", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        public void FocusList()
        {
            // While a session is shown, focus goes to it through its callback instead.
            if (_sessionHost != null) { _sessionFocus?.Invoke(); return; }
            // contrôle actif de la fenêtre, qui le garde aussi quand elle n'est pas encore affichée
            if (FindForm() is Form f) f.ActiveControl = _list; else _list.Focus();
            if (_list.FocusedItem == null && _shown.Count > 0) _list.FocusedItem = _list.Items[0];
        }

        // ---- sélection --------------------------------------------------------
        public List<Entry> SelectedEntries() =>
            _list.SelectedIndices.Cast<int>().Select(i => _shown[i]).Where(e => !e.IsHeader).ToList();

        /// <summary>
        /// With nothing selected, every row except headers is returned, folders included.
        /// </summary>
        public List<Entry> SelectionOrFiles()
        {
            var sel = SelectedEntries();
            return sel.Count > 0 ? sel : _shown.Where(e => !e.IsHeader).ToList();
        }

        public IEnumerable<string> SelectedPaths() => SelectedEntries().Select(e => e.FullPath);

        public void SelectAll()
        {
            // Headers are skipped so they never become selected.
            for (int i = 0; i < _shown.Count; i++) if (!_shown[i].IsHeader) _list.SelectedIndices.Add(i);
        }

        public void InvertSelection()
        {
            var was = new HashSet<int>(_list.SelectedIndices.Cast<int>());
            _list.SelectedIndices.Clear();
            for (int i = 0; i < _shown.Count; i++) if (!was.Contains(i) && !_shown[i].IsHeader) _list.SelectedIndices.Add(i);
        }

        /// <summary>Chemins réels de la sélection ; dans une archive, extraite d'abord dans un
        /// dossier temporaire.</summary>
        public List<string> MaterializeSelection()
        {
            // Outside an archive the real paths are returned. Inside, each call extracts to a new
            // temporary folder; on failure a warning is shown and an empty list returned, so
            // callers act as if nothing was selected.
            if (!IsArchive) return SelectedPaths().ToList();
            var inners = SelectedEntries().Select(Inner).ToList();
            if (inners.Count == 0) return new List<string>();
            try { return Archives.Extract(_archive, inners, Archives.NewTempDir()); }
            catch (Exception ex) { Warn(ex.Message); return new List<string>(); }
        }

        // ---- opérations ----------------------------------------------------------
        public void BeginRename()
        {
            var e = CursorEntry ?? SelectedEntries().FirstOrDefault();
            // Only on folder pages, and only one rename at a time.
            if (e == null || !IsFolder || _rename != null) return;
            int i = _shown.IndexOf(e);
            _list.EnsureVisible(i);
            var r = _list.GetItemRect(i, ItemBoundsPortion.Label);
            _renaming = e;
            _rename = new TextBox { Text = e.Name, Font = _list.Font, BackColor = Ui.Back, ForeColor = Ui.Fore };
            // In details view the box runs to the end of the Name column, at least 120 scaled
            // pixels wide.
            _rename.SetBounds(r.Left, r.Top, ThumbnailView ? r.Width : Math.Max(Ui.S(120), _list.Columns[0].Width - r.Left), r.Height);
            _rename.KeyDown += (s, k) =>
            {
                if (k.KeyCode != Keys.Return && k.KeyCode != Keys.Escape) return;
                k.SuppressKeyPress = true;
                EndRename(k.KeyCode == Keys.Return);
                _list.Focus();
            };
            // Losing focus commits, so clicking elsewhere keeps the typed name. Enter or Escape
            // call EndRename first, which clears _rename, so the later LostFocus does nothing.
            _rename.LostFocus += (s, k) => EndRename(true);
            _list.Controls.Add(_rename);
            _rename.Focus();
            // le nom sans l'extension, comme l'Explorateur
            int dot = e.IsDir ? -1 : e.Name.LastIndexOf('.');
            // dot > 0 makes a name starting with a dot, such as ".profile", select whole.
            _rename.Select(0, dot > 0 ? dot : e.Name.Length);
        }

        void EndRename(bool commit)
        {
            var box = _rename; var e = _renaming;
            if (box == null) return;
            // Cleared before the box is removed and disposed, so a LostFocus raised meanwhile
            // returns early.
            _rename = null;
            string name = box.Text.Trim();
            _list.Controls.Remove(box); box.Dispose();
            // Cancelled, empty or unchanged names do nothing.
            if (!commit || name.Length == 0 || name == e.Name) return;
            string to = Path.Combine(Path.GetDirectoryName(e.FullPath), name);
            if (!Native.MoveFileEx(e.FullPath, to, 0)) { Warn(new Win32Exception(Marshal.GetLastWin32Error()).Message); return; }
            // Drops the cached size under the old path; the reload then puts the cursor on the new
            // name.
            DirSizes.Invalidate(e.FullPath);
            Go(_path, false, to, false);
        }

        /// <summary>Crée un dossier sous un nom libre, puis le renomme sur place.</summary>
        public void NewFolder()
        {
            if (!IsFolder) return;
            string name = Lang.T("Nouveau dossier", "New folder"), full = Path.Combine(_path, name);
            // Tries "New folder", then "New folder (2)", "(3)" and so on, skipping names used by
            // either a folder or a file.
            for (int n = 2; Directory.Exists(full) || File.Exists(full); n++) full = Path.Combine(_path, name + " (" + n + ")");
            try { Directory.CreateDirectory(full); }
            catch (Exception ex) { Warn(ex.Message); return; }
            // Renaming starts only after the reload shows the new folder, through _afterLoad.
            _afterLoad = BeginRename;
            Go(_path, false, full, false);
        }

        public void DeleteSelected(bool permanent)
        {
            // Deletes only on folder pages; Shift+Delete passes permanent. The current folder's
            // cached size is dropped and the page reloaded, keeping the selection.
            var paths = IsFolder ? SelectedPaths().ToList() : new List<string>();
            if (paths.Count == 0) return;
            Native.ShellDelete(FindForm().Handle, paths, permanent);
            DirSizes.Invalidate(_path);
            Reload(false);
        }

        /// <summary>Presse-papiers au format de l'Explorateur : liste de fichiers et effet
        /// préféré (2 = couper, 5 = copier).</summary>
        public void CopyToClipboard(bool cut)
        {
            var files = MaterializeSelection();
            if (files.Count == 0) return;
            var data = new DataObject(DataFormats.FileDrop, files.ToArray());
            // Archive content is always offered as a copy, since what goes on the clipboard is
            // extracted temporary files.
            data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut && !IsArchive ? 2 : 5)));
            Clipboard.SetDataObject(data, true);
        }

        /// <summary>Colle par la file de transferts : déplacement si les fichiers ont été coupés.</summary>
        public void Paste()
        {
            var data = Clipboard.GetDataObject();
            if (!IsFolder || data == null || !(data.GetData(DataFormats.FileDrop) is string[] files)) return;
            // Reads the first four bytes as an int and moves when bit 2 is set: 2 (cut) moves, 5
            // (copy) gives 5 & 2 = 0 and copies.
            bool move = data.GetData("Preferred DropEffect") is MemoryStream ms && ms.Length >= 4 && (new BinaryReader(ms).ReadInt32() & 2) != 0;
            Queue.Enqueue(move ? JobKind.Move : JobKind.Copy, files, _path);
        }

        // Dossier de dépôt sous le pointeur (dossier de la liste, ou la page), null s'il n'y en a pas.
        string DropTarget(DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Only folder pages accept drops, and only file-list data; the target is the folder
            // row under the pointer, else the page itself.
            var en = IsFolder && files != null ? EntryAt(_list.PointToClient(new Point(e.X, e.Y))) : null;
            string target = en != null && en.IsDir ? en.FullPath : IsFolder && files != null ? _path : null;
            _list.SetDropHighlight(target != null && en != null && en.IsDir ? _shown.IndexOf(en) : -1);
            // ni sur lui-même, ni dans le dossier d'où il vient
            return target == null || files.Any(f => f == target || Path.GetDirectoryName(f) == target) ? null : target;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern bool SHObjectProperties(IntPtr hwnd, uint type, string name, string page);

        public void ShowProperties()
        {
            // The first selected path, else the current folder; nothing inside archives or on
            // special pages with no selection.
            string p = IsArchive ? null : SelectedPaths().FirstOrDefault() ?? (IsFolder ? _path : null);
            if (p != null) SHObjectProperties(FindForm().Handle, 2, p, null);   // SHOP_FILEPATH
        }

        void ShellMenu(Point p, bool keyboard)
        {
            if (_path == null || IsArchive) return;
            var sel = SelectedPaths().ToList();
            // On "::" pages the items menu gets no parent folder; with no selection, only folder
            // pages get a background menu.
            if (sel.Count > 0) _shellMenu.ShowForItems(FindForm(), IsThisPC ? null : _path, sel, p);
            else if (IsFolder) _shellMenu.ShowForBackground(FindForm(), _path, p);
            else return;
            // un verbe du shell a pu changer le dossier
            Reload(false);
        }

        void ColumnMenu(Point p)
        {
            // The Name column is left out so it can never be hidden; each item toggles a column
            // between width 0 and its default width.
            var m = new ContextMenuStrip { Renderer = new ExplorerRenderer() };
            foreach (var c in _list.Columns.Cast<ColumnHeader>().Skip(1))
                m.Items.Add(new ToolStripMenuItem(c.Text, null, (s, e) => c.Width = c.Width > 0 ? 0 : Ui.S(Widths[c.Index])) { Checked = c.Width > 0 });
            // Disposal is posted so it happens after the Closed event has returned.
            m.Closed += (s, e) => BeginInvoke(new Action(m.Dispose));
            m.Show(p);
        }

        // ---- tailles et sommes de contrôle ----------------------------------------
        /// <summary>F3 : taille des dossiers sélectionnés, sinon de tous.</summary>
        public void ComputeSizes(bool force)
        {
            if (!IsFolder) return;
            // Selected folders if any, else every folder of the page.
            var dirs = SelectedEntries().Where(e => e.IsDir).ToList();
            Sizes((dirs.Count > 0 ? dirs : _all.Where(e => e.IsDir)).Select(e => e.FullPath).ToList(), force);
        }

        void Sizes(List<string> folders, bool force)
        {
            // The previous pass is cancelled, and the new source becomes the identity that
            // callbacks compare against.
            _sizing?.Cancel();
            var cts = _sizing = new CancellationTokenSource();
            var ui = SynchronizationContext.Current;
            _counting.Clear(); _counting.UnionWith(folders);
            _list.Invalidate();
            // Callbacks are posted to the UI thread; those from a replaced pass are ignored. A
            // folder leaves _counting only when its result is complete, but partial results still
            // repaint the list.
            Task.Run(() => DirSizes.Compute(folders, force, cts.Token, (f, d) => ui.Post(_ =>
            {
                if (cts != _sizing) return;
                if (d.Complete) _counting.Remove(f);
                RefreshSizesDisplay();
            }, null)));
        }

        public void RefreshSizesDisplay() => _list.Invalidate();

        /// <summary>Colonne Checksum : hache la sélection (sinon tous les fichiers) dans un
        /// travail de la file, qui en montre la jauge et permet de l'annuler.</summary>
        public void ComputeChecksums(string algo)
        {
            // Sets the algorithm shared by every pane, shows the column if hidden, and hashes the
            // readable files of the selection or of all rows. The hashing runs as a tracked queue
            // job whose task is not awaited here; each update repaints the list.
            ChecksumColumn.Algo = algo;
            if (_list.Columns[4].Width == 0) _list.Columns[4].Width = Ui.S(Widths[4]);
            _list.Invalidate();
            var files = IsFolder ? SelectionOrFiles().Where(ChecksumColumn.CanRead).ToList() : new List<Entry>();
            if (files.Count == 0) return;
            var job = new TransferJob { Kind = JobKind.Checksum, Sources = files.Select(f => f.FullPath).ToArray(), DestDir = _path };
            Queue.Track(job);
            _ = ChecksumColumn.Run(files, job, Queue, () => _list.Invalidate());
        }

        // ---- sessions ----------------------------------------------------------
        /// <summary>Met une vue (RDP, ou SFTP + terminal) à la place de la liste, avec un titre et
        /// un bouton de fermeture.</summary>
        public void ShowSession(string title, Control view, Action focus, Action close)
        {
            // Any previous session is closed first. The content panel is hidden, not removed, so
            // the page and its selection are intact on close. PathChanged lets listeners read
            // SessionTitle.
            CloseSession();
            var bar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, Renderer = new ExplorerRenderer(), BackColor = Ui.Chrome };
            bar.Items.Add(new ToolStripLabel(title));
            bar.Items.Add(new ToolStripButton(null, Ui.Glyph('\uE711', Ui.Ink, 12), (s, e) => close())
                { Alignment = ToolStripItemAlignment.Right, ToolTipText = Lang.T("Fermer la session", "Close the session") });
            view.Dock = DockStyle.Fill;
            _sessionHost = new Panel { Dock = DockStyle.Fill };
            _sessionHost.Controls.Add(view);
            _sessionHost.Controls.Add(bar);
            SessionTitle = title; _sessionFocus = focus;
            _content.Visible = false;
            Controls.Add(_sessionHost);
            PathChanged?.Invoke(this);
        }

        public void CloseSession()
        {
            if (_sessionHost == null) return;
            var host = _sessionHost;
            _sessionHost = null; _sessionFocus = null; SessionTitle = null;
            // Removes and disposes the session host, shows the list again and raises PathChanged
            // so listeners see the title cleared.
            Controls.Remove(host);
            host.Dispose();
            _content.Visible = true;
            PathChanged?.Invoke(this);
        }

        protected override void Dispose(bool disposing)
        {
            // Stops a running size pass so its callbacks don't reach a disposed pane.
            if (disposing) _sizing?.Cancel();
            base.Dispose(disposing);
        }

        // ---- réseau (mpr) -----------------------------------------------------------
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetOpenEnumW(int scope, int type, int usage, Native.NETRESOURCE resource, out IntPtr handle);
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetEnumResourceW(IntPtr handle, ref int count, IntPtr buffer, ref int size);
        [DllImport("mpr.dll")]
        static extern int WNetCloseEnum(IntPtr handle);

        // Machines du réseau (depuis la racine) ou partages d'une machine : on descend dans les
        // conteneurs (fournisseur, domaine) jusqu'aux serveurs et aux partages.
        static void NetWalk(Native.NETRESOURCE from, List<string> found)
        {
            // Recursive: from null it walks the whole network; a failed open returns with nothing
            // added.
            if (WNetOpenEnumW(2, 1, 0, from, out IntPtr h) != 0) return;   // RESOURCE_GLOBALNET, RESOURCETYPE_DISK
            const int Bytes = 16384;
            IntPtr buf = Marshal.AllocHGlobal(Bytes);
            try
            {
                // One buffer is reused for every batch; count -1 asks for as many entries as fit,
                // and count and size are reset before each call since the call changes them. The
                // loop ends when the call returns anything other than 0.
                for (int count = -1, size = Bytes; WNetEnumResourceW(h, ref count, buf, ref size) == 0; count = -1, size = Bytes)
                    for (int i = 0; i < count; i++)
                    {
                        var r = Marshal.PtrToStructure<Native.NETRESOURCE>(buf + i * Marshal.SizeOf<Native.NETRESOURCE>());
                        // Servers and shares are collected; other entries flagged as containers
                        // are walked in turn. The buffer is freed and the handle closed even if an
                        // exception is thrown.
                        if (r.dwDisplayType == 2 || r.dwDisplayType == 3) found.Add(r.lpRemoteName);   // SERVER, SHARE
                        else if ((r.dwUsage & 2) != 0) NetWalk(r, found);                            // RESOURCEUSAGE_CONTAINER
                    }
            }
            finally { Marshal.FreeHGlobal(buf); WNetCloseEnum(h); }
        }
    }
}
