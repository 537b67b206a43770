/*
 * Wraps a ListView into an Explorer-like file list. It owner-draws headers and Details rows and
 * sizes rows from the font, with Ctrl+wheel zoom. It stretches the last visible column over any
 * spare width. WndProc intercepts context-menu, key and mouse messages: it raises menu events,
 * moves the focus cursor by keyboard, and replaces native drag selection with a hand-drawn rubber
 * band whose rectangle is painted after each native paint. Sort and drop-target state is pushed to
 * the native header and items through Native messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Obdara
{
    // ListView that also surfaces context-menu requests (item/blank area and
    // header right-click, for the Details columns menu).
    internal sealed class ExplorerListView : ListView
    {

        /// <summary>
        /// _wheelAcc keeps the leftover wheel delta between Ctrl+wheel events; _sortCol is -1 while
        /// no column shows a sort chevron.
        /// </summary>
        int _fontSize = 9, _wheelAcc, _sortCol = -1;
        ImageList _rowSpacer;
        bool _sortAsc;
        /// <summary>
        /// _autoCol is the column currently stretched to fill the view and _autoBase its width
        /// before stretching; _filling stops width changes made by FillLastColumn from re-entering
        /// it.
        /// </summary>
        ColumnHeader _autoCol; int _autoBase; bool _filling;
        /// <summary>
        /// Band state: _banding while a rubber-band drag is live, _bandMoved once it has passed the
        /// drag threshold; _bandBase is the selection kept from a Ctrl-start, and _bandSel is the
        /// set last applied.
        /// </summary>
        bool _banding, _bandMoved;
        Point _bandStart;
        Rectangle _bandLast;
        List<int> _bandBase, _bandSel = new List<int>();
        int _dropHilite = -1;   // item tinted as a drop target, -1 = none
        /// <summary>
        /// Static, so it applies to every instance; each instance only picks up a change when its
        /// ApplyRowSelect runs.
        /// </summary>
        public static bool RowSelect = true;

        /// <summary>
        /// Gets the screen point and whether the menu came from the keyboard rather than the mouse.
        /// </summary>
        public event Action<Point, bool> ShellMenuRequested;
        public event Action<Point> HeaderMenuRequested;

        public ExplorerListView()
        {
            DoubleBuffered = true;
            View = View.Details;
            ApplyRowSelect();
            Font = new Font(Ui.Font.FontFamily, _fontSize);
        }
        public int FontSize
        {
            get { return _fontSize; }
            set
            {
                // Clamped to 6..32, so setting 40 gives 32; an unchanged value returns early and
                // skips rebuilding the font and rows.
                value = Math.Max(6, Math.Min(32, value));
                if (value == _fontSize) return;
                _fontSize = value;
                // The old font is disposed only after the new one is assigned, so the control
                // never holds a disposed font.
                var f = Font; Font = new Font(Ui.Font.FontFamily, value); f.Dispose();
                // Row height follows IconPx, which depends on Font.Height, so the spacer list is
                // rebuilt.
                ApplyRowImages();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if ((ModifierKeys & Keys.Control) == 0) { base.OnMouseWheel(e); return; }
            // Deltas are summed so that partial notches add up: two deltas of 60 reach 120 and
            // give one step.
            _wheelAcc += e.Delta;
            // Integer division truncates toward zero: -240 gives -2 steps, while -60 gives 0 and
            // stays in the accumulator.
            int steps = _wheelAcc / 120;
            if (steps == 0) return;
            _wheelAcc -= steps * 120;
            FontSize += steps;
        }

        /// <summary>
        /// Owner drawing only happens in Details view, and only when name-only selection or
        /// Explorer mode needs the custom rows; otherwise the native control paints.
        /// </summary>
        public void ApplyRowSelect() { FullRowSelect = RowSelect; OwnerDraw = (!RowSelect || Ui.Explorer) && View == View.Details; Invalidate(); }

        // --- owner-drawn header: sort chevron + rules, consistent both themes ---
        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            var g = e.Graphics; var r = e.Bounds;
            // Zero-width columns are hidden ones, so nothing is drawn for them.
            if (e.Header.Width == 0) return;
            using (var bg = new SolidBrush(Ui.Back)) g.FillRectangle(bg, r);
            using (var pen = new Pen(Ui.Line))
            {
                g.DrawLine(pen, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
                g.DrawLine(pen, r.Right - 1, r.Top + 4, r.Right - 1, r.Bottom - 5);
            }
            var fmt = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | (e.Header.TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right : TextFormatFlags.Left);
            // On the sorted column the text rectangle leaves room on the right for the chevron.
            var tr = Rectangle.FromLTRB(r.Left + 6, r.Top, r.Right - 6 - (e.ColumnIndex == _sortCol ? Ui.S(14) : 0), r.Bottom);
            TextRenderer.DrawText(g, e.Header.Text, Font, tr, Ui.TextGray, fmt);
            if (e.ColumnIndex == _sortCol)
            {
                int cx = r.Right - Ui.S(12), cy = r.Top + r.Height / 2, s = Ui.S(3);
                // Ascending puts the apex above the centre (cy - s), so it points up; descending
                // mirrors it downward.
                var pts = _sortAsc
                    ? new[] { new Point(cx - s, cy + s / 2), new Point(cx + s, cy + s / 2), new Point(cx, cy - s) }
                    : new[] { new Point(cx - s, cy - s / 2), new Point(cx + s, cy - s / 2), new Point(cx, cy + s) };
                using (var b = new SolidBrush(Ui.TextGray)) g.FillPolygon(b, pts);
            }
        }

        /// <summary>
        /// Icons are 1.6 times the font height, with Ui.S(12) as a floor: a Font.Height of 15 gives
        /// 24.
        /// </summary>
        int IconPx => Math.Max(Ui.S(12), (int)Math.Round(Font.Height * 1.6));

        // Row height tracks the font: ListView rows are icon-height driven, so a
        // blank ImageList of the icon size gives font-linear rows like Explorer.
        void ApplyRowImages()
        {
            if (!Ui.Explorer || !IsHandleCreated) return;
            var old = _rowSpacer;
            // ListView row height comes from the small image size, so a square blank image of icon
            // size plus Ui.S(2) sets the row height.
            int px = IconPx + Ui.S(2);
            _rowSpacer = new ImageList { ImageSize = new Size(px, px) };
            // Reading Handle makes the native image list exist before its handle is sent to the
            // control.
            _ = _rowSpacer.Handle;
            // The new list is installed before the old one is disposed, so the control never
            // points at a freed list.
            Native.SendMessage(Handle, Native.LVM_SETIMAGELIST, (IntPtr)Native.LVSIL_SMALL, _rowSpacer.Handle);
            old?.Dispose();
            Invalidate();
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing) _rowSpacer?.Dispose();   // the control never frees a shared list
        }

        // The last column soaks up any leftover width (as in File Explorer).
        // Width of column c at its natural breadth, i.e. without the fill.
        public int NaturalWidth(ColumnHeader c) { return (c == _autoCol && c.Width > 0) ? _autoBase : c.Width; }

        /// <summary>
        /// Picks the right-most visible column by DisplayIndex and widens it to the client width
        /// left by the others, never below its own base width. Example: client 800, others 500,
        /// base 150 gives 300; at client 600, 100 is below base, so it stays 150.
        /// </summary>
        void FillLastColumn()
        {
            // Setting Width below raises OnColumnWidthChanged, which calls back here; the flag
            // breaks that loop.
            if (_filling || View != View.Details || !IsHandleCreated) return;
            _filling = true;
            try
            {
                var visible = Columns.Cast<ColumnHeader>().Where(c => c.Width > 0).OrderBy(c => c.DisplayIndex).ToList();
                var last = visible.LastOrDefault();
                if (last != _autoCol)
                {
                    // When a different column becomes last, the previous one shrinks back to its
                    // base, provided it is still visible and attached to a list.
                    if (_autoCol != null && _autoCol.Width > 0 && _autoCol.ListView != null) _autoCol.Width = _autoBase;
                    _autoCol = last; _autoBase = last?.Width ?? 0;
                }
                if (last == null) return;
                int rest = visible.Where(c => c != last).Sum(c => c.Width);
                int want = Math.Max(_autoBase, ClientSize.Width - rest);
                if (last.Width != want) last.Width = want;
            }
            finally { _filling = false; }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); FillLastColumn(); }
        protected override void OnColumnWidthChanged(ColumnWidthChangedEventArgs e)
        {
            base.OnColumnWidthChanged(e);
            if (_filling) return;
            // A user resize of the stretched column becomes its new base, so later fills don't
            // undo the drag.
            if (Columns[e.ColumnIndex] == _autoCol && _autoCol.Width > 0) _autoBase = _autoCol.Width;
            FillLastColumn();
        }
        protected override void OnColumnReordered(ColumnReorderedEventArgs e)
        {
            base.OnColumnReordered(e);
            // ColumnReordered is raised before the new order takes effect, so the fill is queued
            // to run after DisplayIndex values update.
            BeginInvoke(new Action(FillLastColumn));
        }

        // --- owner-drawn rows ---
        // Column 0 bounds are clipped to the column width, so rows don't run
        // into the next column.
        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            var g = e.Graphics;
            var col = Columns[e.ColumnIndex];
            var bounds = e.Bounds;
            if (col.Width == 0) return;   // don't bleed a hidden column
            if (e.ColumnIndex == 0 && bounds.Width > col.Width) bounds.Width = col.Width;
            // Every visible cell is painted with the background first, so stale selection tint is
            // cleared.
            using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, bounds);
            var fore = e.Item.ForeColor;
            var tf = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            // A row is tinted when it is selected or is the current drop target.
            bool hot = SelectedIndices.Contains(e.ItemIndex) || e.ItemIndex == _dropHilite;
            // The tint is stronger while the list has focus, with separate colours for dark and
            // light themes.
            var selBack = Focused
                ? (Ui.Dark ? Color.FromArgb(4, 57, 94) : Color.FromArgb(204, 232, 255))
                : (Ui.Dark ? Color.FromArgb(55, 55, 55) : Color.FromArgb(217, 217, 217));
            if (hot)
                using (var brush = new SolidBrush(selBack)) g.FillRectangle(brush, bounds);

            if (e.ColumnIndex == 0)
            {
                var iconBounds = e.Item.GetBounds(ItemBoundsPortion.Icon);
                var labelBounds = e.Item.GetBounds(ItemBoundsPortion.Label);
                if (Ui.Explorer)
                {
                    // Explorer mode scales the large system bitmap to IconPx and centres it in the
                    // icon cell; otherwise the small bitmap is drawn at natural size, centred
                    // vertically.
                    var lg = SysIcons.BitmapLarge(e.Item.ImageIndex);
                    int px = IconPx;
                    if (lg != null) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(lg, iconBounds.Left + (iconBounds.Width - px) / 2, iconBounds.Top + (iconBounds.Height - px) / 2, px, px); }
                }
                else
                {
                    var icon = SysIcons.Bitmap(e.Item.ImageIndex);
                    if (icon != null) g.DrawImage(icon, iconBounds.Left, iconBounds.Top + (iconBounds.Height - icon.Height) / 2, icon.Width, icon.Height);
                }
                // The name runs from the label's left edge to the end of the (clipped) first
                // column.
                var labelRect = Rectangle.FromLTRB(labelBounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
                TextRenderer.DrawText(g, e.Item.Text, Font, labelRect, fore, tf);
            }
            else
            {
                var textRect = Rectangle.FromLTRB(bounds.Left + 6, bounds.Top, bounds.Right - 6, bounds.Bottom);
                var alignRight = col.TextAlign == HorizontalAlignment.Right;
                TextRenderer.DrawText(g, e.SubItem.Text, Font, textRect, fore, tf | (alignRight ? TextFormatFlags.Right : TextFormatFlags.Default));
            }
        }

        protected override CreateParams CreateParams
        {
            // With shared image lists the native control does not destroy its lists, which is why
            // Dispose frees the row spacer itself.
            get { var cp = base.CreateParams; cp.Style |= 0x40; return cp; }   // LVS_SHAREIMAGELISTS
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Ui.ExplorerTheme(this);
            // Explorer mode uses the blank spacer for row height and draws icons itself; otherwise
            // the shared small system icon list is attached directly.
            if (Ui.Explorer) ApplyRowImages(); else Native.SendMessage(Handle, Native.LVM_SETIMAGELIST, (IntPtr)Native.LVSIL_SMALL, SysIcons.SmallImageList);
            Native.SendMessage(Handle, 0x127, (IntPtr)0x10001, IntPtr.Zero);   // WM_CHANGEUISTATE: UIS_SET, UISF_HIDEFOCUS
        }

        // arrows/page keys always move the cursor and scroll it into view
        // (Explorer), instead of only scrolling the view
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_CONTEXTMENU)
            {
                // By the context-menu message convention, an lParam of -1 means the menu was
                // opened from the keyboard.
                long l = m.LParam.ToInt64();
                bool keyboard = (int)l == -1;
                Point p;
                if (keyboard)
                {
                    // A keyboard menu opens just below the focused item, offset right, or near the
                    // top-left corner if there is none.
                    var b = FocusedItem != null ? FocusedItem.Bounds : new Rectangle(0, 0, 10, 10);
                    p = PointToScreen(new Point(b.Left + Ui.S(20), b.Bottom));
                }
                else
                {
                    // Casting through short sign-extends each word, so negative screen coordinates
                    // on monitors left of or above the primary one survive.
                    p = new Point((short)(l & 0xFFFF), (short)((l >> 16) & 0xFFFF));
                    var hwnd = Native.SendMessage(Handle, Native.LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
                    // A right-click inside the header window's screen rectangle raises only the
                    // header menu and skips the shell menu.
                    if (View == View.Details && hwnd != IntPtr.Zero && Native.GetWindowRect(hwnd, out var hr)
                        && p.X >= hr.Left && p.X < hr.Right && p.Y >= hr.Top && p.Y < hr.Bottom)
                    { HeaderMenuRequested?.Invoke(p); return; }
                }
                ShellMenuRequested?.Invoke(p, keyboard);
                return;
            }
            // Only handled for virtual lists without modifiers, so Shift/Ctrl/Alt navigation keeps
            // the native behaviour.
            if (View == View.Details && m.Msg == Native.WM_KEYDOWN && VirtualListSize > 0 && (ModifierKeys & (Keys.Shift | Keys.Control | Keys.Alt)) == 0)
            {
                int key = (int)m.WParam, cur = FocusedItem?.Index ?? 0, target = 0; bool move = true;
                // A page is one row fewer than the visible count, at least 1, so one row of
                // context stays on screen: 20 visible rows give 19.
                int page = Math.Max(1, (int)Native.SendMessage(Handle, 0x1000 + 40, IntPtr.Zero, IntPtr.Zero) - 1);   // LVM_GETCOUNTPERPAGE
                if (key == 38) target = cur - 1; else if (key == 40) target = cur + 1;
                else if (key == 33) target = cur - page; else if (key == 34) target = cur + page;
                else if (key == 36) target = 0; else if (key == 35) target = VirtualListSize - 1; else move = false;
                if (move)
                {
                    // The target is clamped to the list: at row 3, paging up by 19 gives -16,
                    // which becomes 0.
                    target = Math.Max(0, Math.Min(VirtualListSize - 1, target));
                    // Only the focus moves; the key is swallowed so the native handler cannot just
                    // scroll instead.
                    FocusedItem = Items[target];
                    EnsureVisible(target);
                    Invalidate();
                    return;
                }
            }
            // Decoded from lParam the same way for every message, but only used by the
            // mouse-message branches below.
            var pt = new Point((short)(m.LParam.ToInt64() & 0xFFFF), (short)((m.LParam.ToInt64() >> 16) & 0xFFFF));
            // While banding, the control captures the mouse and the band code takes its messages;
            // the first case extends the band, the other two end it, and only the first of those
            // counts as a release.
            if (_banding)
            {
                if (m.Msg == 0x200) { MoveBand(pt); return; }
                if (m.Msg == 0x202 || m.Msg == 0x215) { EndBand(pt, m.Msg == 0x202); return; }
            }
            if (View != View.Details && m.Msg == 0x203 && HitTest(pt).Item == null)
            {
                // double-click on blank space
                EmptyDoubleClick?.Invoke(); return;
            }
            if (View == View.Details && (m.Msg == 0x201 || m.Msg == 0x203))
            {
                // only the name text acts (as Explorer); short cells fall through ON their text
                // to the name — only a genuinely empty cell goes to the sweep below
                if (!RowSelect && !OverName(pt) && OverCellText(pt, out var namePt))
                {
                    pt = namePt;
                    // Repacked with Y in the high word and X in the low word, matching how it was
                    // decoded.
                    m.LParam = (IntPtr)((pt.Y << 16) | (pt.X & 0xFFFF));
                }
                // A band starts on a press anywhere except a row-select click on an item or a
                // click on a name; a double-click there raises EmptyDoubleClick instead.
                if (!(RowSelect && m.Msg == 0x201 && HitTest(pt).Item != null) && !OverName(pt))
                {
                    if (m.Msg == 0x203) { EmptyDoubleClick?.Invoke(); return; }
                    Focus();
                    _banding = true; _bandMoved = false; _bandStart = pt; _bandLast = Rectangle.Empty; _bandBase = null;
                    // Holding Ctrl keeps the current selection as the base that the band adds to.
                    if ((ModifierKeys & Keys.Control) != 0) _bandBase = SelectedIndices.Cast<int>().ToList();
                    // Capture keeps mouse messages coming while the drag leaves the control.
                    Capture = true;
                    return;   // swallow: the band is drawn by hand
                }
            }
            base.WndProc(ref m);
            // These overlays are drawn with CreateGraphics after the native paint, so they must be
            // redrawn after each one or the native paint covers them.
            if (m.Msg == 0x0F)
            {
                Ui.ClearEmptyArea(this, VirtualListSize);   // Details views: blank to the right of the right-most column
                DrawCursor();
            }
            if (m.Msg == 0x0F && _banding && _bandLast.Width > 0 && _bandLast.Height > 0)
                using (var g = CreateGraphics())
                using (var fill = new SolidBrush(Color.FromArgb(50, Ui.Accent)))
                using (var pen = new Pen(Ui.Accent))
                {
                    g.FillRectangle(fill, _bandLast);
                    g.DrawRectangle(pen, _bandLast.X, _bandLast.Y, _bandLast.Width - 1, _bandLast.Height - 1);
                }
        }
        // Explorer-style cursor on the focused row when it isn't selected — painted
        // after the native paint (drawing into the Details item body glitches).
        void DrawCursor()
        {
            if (View != View.Details || !Focused || VirtualListSize == 0) return;
            // The cursor outline only marks a focused row that is not selected, since selected
            // rows already show a tint.
            var f = FocusedItem; if (f == null || f.Index >= VirtualListSize || SelectedIndices.Contains(f.Index)) return;
            // Rows above the top visible index are scrolled out of view and get no outline.
            if (f.Index < (int)Native.SendMessage(Handle, Native.LVM_GETTOPINDEX, IntPtr.Zero, IntPtr.Zero)) return;
            var b = f.GetBounds(ItemBoundsPortion.ItemOnly);
            if (!RowSelect)
            {
                // cursor hugs the name text only, not the whole column
                var icon = f.GetBounds(ItemBoundsPortion.Icon);
                var label = f.GetBounds(ItemBoundsPortion.Label);
                // In name-only mode the outline spans from just left of the icon to the end of the
                // text, capped at the first column's edge.
                b = Rectangle.FromLTRB(icon.Left - 2, b.Top,
                    Math.Min(Columns[0].Width - 1, label.Left + TextRenderer.MeasureText(f.Text, Font).Width + 2),
                    b.Bottom - 1);
            }
            if (b.Width <= 0 || b.Top >= ClientSize.Height) return;
            using (var g = CreateGraphics())
            using (var pen = new Pen(Ui.Dark ? Color.FromArgb(120, 120, 120) : Color.FromArgb(140, 190, 235)))
                g.DrawRectangle(pen, b.X, b.Y, b.Width - 1, b.Height - 1);
        }

        void DrawBand(Rectangle client)
        {   // remember the band and repaint; the paint message draws it
            _bandLast = client;
            Invalidate();
        }

        void MoveBand(Point p)
        {
            // Moves within 4 pixels of the start are ignored until the drag first passes that
            // threshold, so a plain click does not start a band.
            if (!_bandMoved && Math.Abs(p.X - _bandStart.X) < 4 && Math.Abs(p.Y - _bandStart.Y) < 4) return;
            _bandMoved = true;
            var client = Rectangle.Intersect(Rectangle.FromLTRB(Math.Min(_bandStart.X, p.X), Math.Min(_bandStart.Y, p.Y),
                Math.Max(_bandStart.X, p.X), Math.Max(_bandStart.Y, p.Y)), ClientRectangle);
            DrawBand(client);
            // Begins from the Ctrl base selection, then adds each row whose rectangle overlaps the
            // band vertically.
            var hit = new List<int>(_bandBase ?? new List<int>());
            int top = (int)Native.SendMessage(Handle, Native.LVM_GETTOPINDEX, IntPtr.Zero, IntPtr.Zero);
            // The scan starts at the top visible row and stops at the first row below the band, so
            // off-screen rows are never tested.
            for (int i = top; i < VirtualListSize; i++)
            {
                var r = GetItemRect(i);
                if (r.Top > client.Bottom) break;
                if (r.Bottom < client.Top) continue;
                if (!RowSelect)
                {   // name-only: band must cover the name text, not just the icon column
                    var icon = GetItemRect(i, ItemBoundsPortion.Icon);
                    var label = GetItemRect(i, ItemBoundsPortion.Label);
                    if (client.Right < icon.Left) continue;
                    // In name-only mode the band must reach horizontally between the icon's left
                    // edge and the text end plus 8.
                    if (client.Left > label.Left + TextRenderer.MeasureText(Items[i].Text, Font).Width + 8) continue;
                }
                if (!hit.Contains(i)) hit.Add(i);
            }
            // If the hit set is unchanged, the selection is left alone, avoiding a
            // clear-and-reselect on every mouse move.
            if (hit.SequenceEqual(_bandSel)) return;
            _bandSel = hit;
            SelectedIndices.Clear();
            foreach (int i in hit) SelectedIndices.Add(i);
        }

        void EndBand(Point p, bool released)
        {
            DrawBand(Rectangle.Empty);
            _banding = false;
            if (Capture) Capture = false;
            // After a real drag, or when capture is lost, the selection already matches the band,
            // so only the band state is reset.
            if (_bandMoved || !released) { _bandSel = new List<int>(); return; }   // band already left the state correct
            // A plain click on empty space clears the selection unless Ctrl was held; in
            // row-select mode, a release over a row then selects that row.
            if (_bandBase == null) SelectedIndices.Clear();
            var clicked = RowSelect ? HitTest(p).Item : null;
            if (clicked != null) SelectedIndices.Add(clicked.Index);
            _bandSel = new List<int>();
        }

        bool OverName(Point p)
        {
            var item = HitTest(p).Item;
            if (item == null) return false;
            var ir = item.GetBounds(ItemBoundsPortion.Icon);
            var lr = item.GetBounds(ItemBoundsPortion.Label);
            // The name area runs from the icon's left edge to the measured text end plus 8 pixels
            // of slack.
            return p.X >= ir.Left && p.X <= lr.Left + TextRenderer.MeasureText(item.Text, Font).Width + 8;
        }

        bool OverCellText(Point p, out Point onName)
        {
            onName = p;
            var info = HitTest(p);
            if (info.Item == null || info.SubItem == null) return false;
            int col = info.Item.SubItems.IndexOf(info.SubItem);
            // Column 0 is the name itself, and empty cells have no text to redirect, so both
            // return false.
            if (col <= 0 || string.IsNullOrEmpty(info.SubItem.Text)) return false;
            var r = info.SubItem.Bounds;
            int tw = TextRenderer.MeasureText(info.SubItem.Text, Font).Width;
            // The text extent follows the column alignment: right-aligned, with Left 300, Right
            // 400 and text 40 wide, the span is 354..394, and clicks within 350..398 count.
            int left = Columns[col].TextAlign == HorizontalAlignment.Right ? Math.Max(r.Left + 6, r.Right - 6 - tw) : r.Left + 6;
            int right = Math.Min(r.Right - 6, left + tw);
            if (p.X < left - 4 || p.X > right + 4) return false;   // true empty cell
            var lr = info.Item.GetBounds(ItemBoundsPortion.Label);
            // The redirected point lands 2 pixels inside the name label, on the same row.
            onName = new Point(lr.Left + 2, p.Y);
            return true;
        }

        public event Action EmptyDoubleClick;

        // --- column sort indicator (header owner-draw + this) ---
        public void SetSortIcon(int column, bool ascending)
        {
            // The column is stored for the owner-drawn header, and the native header sort flags
            // are also set so the native header shows the arrow when not owner-drawn.
            _sortCol = column; _sortAsc = ascending;
            if (OwnerDraw) Invalidate(true);
            var hwnd = Native.SendMessage(Handle, Native.LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
            for (int i = 0; i < Columns.Count; i++)
            {
                var hd = new Native.HDITEM { mask = Native.HDI_FORMAT };
                Native.SendMessageHDItem(hwnd, Native.HDM_GETITEM, (IntPtr)i, ref hd);
                // Sort flags are cleared on every column, so only the requested column keeps one.
                hd.fmt &= ~(Native.HDF_SORTUP | Native.HDF_SORTDOWN);
                if (i == column) hd.fmt |= ascending ? Native.HDF_SORTUP : Native.HDF_SORTDOWN;
                Native.SendMessageHDItem(hwnd, Native.HDM_SETITEM, (IntPtr)i, ref hd);
            }
        }

        // Item tint for drag-over-folder.
        public void SetDropHighlight(int index)
        {
            // Passing -1 clears the highlight; the previous row is cleared before the new one is
            // marked, so at most one row is tinted.
            if (index == _dropHilite) return;
            if (_dropHilite >= 0) SetState(_dropHilite, 0);
            _dropHilite = index;
            if (index >= 0) SetState(index, 8);   // LVIS_DROPHILITED
        }
        void SetState(int index, int state)
        {
            // stateMask limits the change to the drop-highlight bit, so selection and focus states
            // are untouched.
            var it = new Native.LVITEM { stateMask = 8, state = state };   // LVIS_DROPHILITED
            Native.SendMessageLVItem(Handle, Native.LVM_SETITEMSTATE, (IntPtr)index, ref it);
        }
    }
}
