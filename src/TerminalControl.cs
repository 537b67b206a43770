/*
 * Turns host output into a character grid and turns keyboard and mouse input back into bytes for
 * the host. Feed decodes UTF-8 and runs each char through the Process state machine under _lock,
 * which writes cells into _scr, scrolls rows into _back and queues answers in _replies; these
 * answers go out through Send on a pool thread. A 33 ms UI timer repaints only when _dirty is set,
 * and OnPaint reads the same grid under the same lock, showing scrollback and live rows as one run
 * of absolute line indices that selection and copy also use. Resizes go from FitToControl to
 * SetSize, which refits both screens and raises GridChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Obdara
{
    // ANSI/xterm terminal emulator, drawn with GDI and fed through a pty. Targets what
    // Claude Code needs: cursor addressing, SGR colour (16/256/truecolor), alt screen,
    // scroll regions, and local scrollback by mouse wheel.
    internal sealed class TerminalControl : Control
    {
        /// <summary>
        /// Fg and Bg hold Def, a palette index 0-255, or a truecolor value tagged with bit 24
        /// (built in Sgr, unpacked in Resolve); At holds the Bold/Underline/Reverse bits.
        /// </summary>
        struct Cell { public char Ch; public int Fg; public int Bg; public byte At; }
        /// <summary>
        /// Ground prints text; Esc follows ESC; Csi and Osc collect into _buf; OscEsc means an ESC
        /// was seen inside an OSC string; Skip1 swallows the one char after a designator.
        /// </summary>
        enum St { Ground, Esc, Csi, Osc, OscEsc, Skip1 }
        /// <summary>
        /// Changed only through SetFont; Zoom keeps it between 6 and 40.
        /// </summary>
        public float FontPt { get; private set; } = 10f;
        // The client always reports the size of THIS control to the host: whole cells only,
        // with the remaining pixels left as gap below.
        public int Cols = 80, Rows = 24;
        /// <summary>
        /// A separate value from index 0, so a cell can mean "use FgColor/BgColor" rather than
        /// palette black.
        /// </summary>
        const int Def = -1; // default fg / bg
        /// <summary>
        /// Scrollback is trimmed only in ScrollUp, 256 rows at a time once it passes MaxBack + 256,
        /// so it can hold up to 5256 rows.
        /// </summary>
        const int MaxBack = 5000;
        const byte Bold = 1, Underline = 2, Reverse = 4;

        /// <summary>
        /// _scr always aliases _main or _alt, so writes through it land in whichever screen is
        /// active; scrolling moves row references, never cells.
        /// </summary>
        Cell[][] _scr, _main, _alt;
        /// <summary>
        /// Holds the same row arrays that left the top of _main, not copies.
        /// </summary>
        readonly List<Cell[]> _back = new List<Cell[]>();   // scrollback (main screen only)
        /// <summary>
        /// Cursor and saved cursor are zero-based; _top/_bot bound the scroll region, both
        /// inclusive.
        /// </summary>
        int _cx, _cy, _top, _bot, _sx, _sy;
        /// <summary>
        /// 0 is the live view; OnPaint starts drawing at absolute line _back.Count - _scroll.
        /// </summary>
        int _scroll;                           // lines scrolled back from bottom
        int _pf = Def, _pb = Def;              // current SGR colours
        byte _pa;                              // bold / underline / reverse
        /// <summary>
        /// After a write into the last column the cursor stays put, and the wrap happens only when
        /// the next printable char arrives.
        /// </summary>
        bool _pending;                         // wrap-pending (autowrap at right margin)
        /// <summary>
        /// _appCur is DEC mode 1; KeySeq uses it to send ESC O rather than ESC [ for unmodified
        /// cursor keys.
        /// </summary>
        bool _curVis = true, _autoWrap = true, _appCur;
        /// <summary>
        /// _bracket (mode 2004) makes Paste wrap text in markers; _altOn tells which screen _scr
        /// points to.
        /// </summary>
        bool _bracket, _altOn;
        /// <summary>
        /// Set by the feeder thread and by input, and cleared by the timer on the UI thread, hence
        /// volatile.
        /// </summary>
        volatile bool _dirty;
        readonly object _lock = new object();
        /// <summary>
        /// Keeps the state of a partial UTF-8 sequence between Feed calls.
        /// </summary>
        readonly Decoder _dec = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// Filled under _lock while parsing and drained once at the end of each Feed.
        /// </summary>
        readonly StringBuilder _replies = new StringBuilder();   // device-status / attribute answers
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so many Feed calls fold into at most one
        /// repaint per tick.
        /// </summary>
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 33 };

        /// <summary>
        /// Carries keystrokes and pastes from the UI thread, and terminal answers from a
        /// thread-pool thread.
        /// </summary>
        public event Action<byte[]> Send;
        /// <summary>
        /// Raised with the new column and row counts after the lock is released.
        /// </summary>
        public event Action<int, int> GridChanged;
        /// <summary>
        /// Raised on the UI thread through BeginInvoke with the text of OSC 0 or OSC 2.
        /// </summary>
        public event Action<string> TitleChanged;

        /// <summary>
        /// Used for Def cells and for the clear at the start of each paint; OnPaint skips filling
        /// runs whose background equals BgColor.
        /// </summary>
        public Color BgColor = Color.Black;
        public Color FgColor = Color.Silver;

        // Window palette up front (colors 0-15). Indices ≥ 16 use the standard cube/ramp.
        static readonly Color[] Ansi = {
            Color.FromArgb(0,0,0),       Color.FromArgb(205,49,49),   Color.FromArgb(13,188,121),  Color.FromArgb(229,229,16),
            Color.FromArgb(36,114,200),  Color.FromArgb(188,63,188),  Color.FromArgb(17,168,205),  Color.FromArgb(229,229,229),
            Color.FromArgb(102,102,102), Color.FromArgb(241,76,76),   Color.FromArgb(35,209,139),  Color.FromArgb(245,245,67),
            Color.FromArgb(59,142,234),  Color.FromArgb(214,112,214), Color.FromArgb(41,184,219),  Color.FromArgb(255,255,255) };
        /// <summary>
        /// Pixel size of one cell, used for layout, mouse mapping and painting.
        /// </summary>
        int _cw = 8, _ch = 16;
        Font _font, _fontBold;

        public TerminalControl()
        {
            // With double buffering and all painting in WM_PAINT, OnPaint draws the whole surface
            // into a buffer; Selectable lets the control take the focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            // EndOsc calls BeginInvoke from the feeder thread, which needs a window handle to
            // exist.
            var h = Handle;                     // create the window on the UI thread now
            SetFont(Settings.GetInt("TermFont", 10));
            _main = NewScreen(Cols, Rows);
            _scr = _main;
            _alt = NewScreen(Cols, Rows);
            // The scroll region starts out as the full screen.
            _top = 0; _bot = Rows - 1;
            // The tick clears the flag before invalidating, so output that lands during the paint
            // still schedules the next repaint.
            _timer.Tick += (s, e) => { if (_dirty) { _dirty = false; Invalidate(); } };
            _timer.Start();
        }

        /// <summary>
        /// The cell width is the average over 40 'W's, so per-glyph rounding cancels out: if 40
        /// glyphs measure 290 px, 290/40 = 7.25 rounds to 7. The height comes from "Wg" so it
        /// covers both ascender and descender. Max(1) keeps the later divisions in FitToControl and
        /// CellAt off zero.
        /// </summary>
        public void SetFont(float pt)
        {
            FontPt = pt;
            // The old fonts are disposed before they are replaced; on the first call both are
            // null.
            _font?.Dispose(); _fontBold?.Dispose();
            _font = new Font("Consolas", pt, FontStyle.Regular);
            _fontBold = new Font("Consolas", pt, FontStyle.Bold);
            const TextFormatFlags F = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            _cw = Math.Max(1, (int)Math.Round(TextRenderer.MeasureText(new string('W', 40), _font, new Size(int.MaxValue, 100), F).Width / 40.0));
            _ch = Math.Max(1, TextRenderer.MeasureText("Wg", _font, new Size(int.MaxValue, 100), F).Height);
            // Refits so the columns and rows follow the new cell size.
            if (IsHandleCreated) FitToControl();
            Invalidate();
        }

        // Shell blank: current background colour, no attributes (erase in that colour, per xterm).
        Cell BlankCell => new Cell { Ch = ' ', Fg = Def, Bg = _pb };

        static Cell[][] NewScreen(int c, int r)
        {
            var s = new Cell[r][];
            for (int i = 0; i < r; i++) s[i] = NewRow(c);
            return s;
        }
        /// <summary>
        /// bg lets rows that scroll in carry the current SGR background, the same as BlankCell.
        /// </summary>
        static Cell[] NewRow(int c, int bg = Def)
        {
            var row = new Cell[c];
            for (int i = 0; i < c; i++) row[i] = new Cell { Ch = ' ', Fg = Def, Bg = bg };
            return row;
        }
        /// <summary>
        /// Resizes one screen to c by r. When there are too many rows on the active screen, top
        /// rows are dropped while the cursor is below row 0, and _cy follows its line; after that,
        /// rows go from the bottom. Example: 24 rows with the cursor at 5, shrunk to 3: five rows
        /// leave from the top (_cy goes to 0), then sixteen from the bottom.
        /// </summary>
        Cell[][] Fit(Cell[][] src, int c, int r, bool active, bool main)
        {
            var l = new List<Cell[]>(src);
            while (l.Count > r)   // trim the top so the cursor line survives
            {
                // Rows dropped from the main screen go into scrollback here without the MaxBack
                // trim, which only ScrollUp applies.
                if (active && _cy > 0) { if (main) _back.Add(l[0]); l.RemoveAt(0); _cy--; }
                else l.RemoveAt(l.Count - 1);
            }
            while (l.Count < r) l.Add(NewRow(c));
            // Rows of the wrong width are copied into fresh rows; extra cells are cut off, and
            // missing cells are filled with default blanks.
            for (int i = 0; i < l.Count; i++) if (l[i].Length != c) { var n = NewRow(c); Array.Copy(l[i], n, Math.Min(c, l[i].Length)); l[i] = n; }
            return l.ToArray();
        }

        // _lock protects the screen buffer against the feeder thread.
        public void SetSize(int cols, int rows)
        {
            lock (_lock)
            {
                // Returns early when nothing changed, so repeated resize messages don't reset the
                // margins or the selection.
                if (cols == Cols && rows == Rows) return;
                _main = Fit(_main, cols, rows, !_altOn, true);
                _alt = Fit(_alt, cols, rows, _altOn, false);
                _scr = _altOn ? _alt : _main;
                // The scroll region is reset because the old bounds may lie beyond the new height.
                Cols = cols; Rows = rows; _top = 0; _bot = rows - 1;
                _cx = Math.Min(_cx, cols - 1); _cy = Math.Min(_cy, rows - 1);
                _sx = Math.Min(_sx, cols - 1); _sy = Math.Min(_sy, rows - 1);   // saved cursor too
                // The selection is dropped because its absolute coordinates may no longer point at
                // the same text.
                _pending = false; _scroll = Math.Min(_scroll, _back.Count); _sel = false;
            }
            // Raised outside the lock, so a handler never runs while the feeder thread is blocked
            // on it.
            GridChanged?.Invoke(cols, rows);
            _dirty = true;
        }
        /// <summary>
        /// Uses whole cells only: 645x400 px with 8x16 cells gives 80 columns and 25 rows. It skips
        /// areas smaller than two columns or one row, so SetSize never gets an empty grid.
        /// </summary>
        void FitToControl()
        {
            int h = ClientSize.Height;
            if (ClientSize.Width < _cw * 2 || h < _ch) return;
            SetSize(Math.Max(2, ClientSize.Width / _cw), Math.Max(1, h / _ch));
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); FitToControl(); }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); FitToControl(); }
        protected override void Dispose(bool disposing)
        {
            // Releases the timer and both fonts that SetFont created.
            if (disposing) { _timer.Dispose(); _font.Dispose(); _fontBold.Dispose(); }
            base.Dispose(disposing);
        }

        // Host output arrives here. Decoder is a field so a multi-byte sequence split
        // across reads survives; Feed must be called from a single thread — _lock
        // protects the screen buffer against the UI thread.
        public void Feed(byte[] data) { Feed(data, data.Length); }

        /// <summary>
        /// The char buffer is sized for the worst case of n bytes. Decoding, parsing and collecting
        /// replies all happen under the lock. The replies are then encoded and handed to the thread
        /// pool, so the feeder thread never waits on a Send handler.
        /// </summary>
        public void Feed(byte[] data, int n)
        {
            var chars = new char[Encoding.UTF8.GetMaxCharCount(n)];
            string reply = null;
            lock (_lock)
            {
                // May return fewer chars than there are bytes, since the decoder holds back an
                // unfinished trailing sequence.
                int m = _dec.GetChars(data, 0, n, chars, 0);
                for (int i = 0; i < m; i++) Process(chars[i]);
                if (_replies.Length > 0) { reply = _replies.ToString(); _replies.Clear(); }
            }
            // Set after the lock is released; the UI timer picks it up.
            _dirty = true;
            if (reply != null)
            {
                var b = Encoding.UTF8.GetBytes(reply);
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Send?.Invoke(b));
            }
        }

        // ---- parser ----

        St _st;
        readonly StringBuilder _buf = new StringBuilder();

        /// <summary>
        /// Handles one decoded char and advances _st. Every escape ends back in Ground, so an
        /// unknown sequence costs only a few chars.
        /// </summary>
        void Process(char c)
        {
            switch (_st)
            {
                case St.Ground:
                    if (c == '\x1b') { _st = St.Esc; return; }
                    // C0 controls and DEL go to Control, which ignores any it doesn't handle.
                    if (c < 0x20 || c == 0x7f) { Control(c); return; }
                    Put(c);
                    return;
                case St.Esc:
                    // Ground is set first, so an unrecognised escape just ends after this char.
                    _st = St.Ground;
                    switch (c)
                    {
                        case '[': _buf.Clear(); _st = St.Csi; return;
                        case ']': _buf.Clear(); _st = St.Osc; return;
                        // Charset designators and line-attribute escapes take one more char, which
                        // Skip1 drops.
                        case '#': case '(': case ')': case '*': case '+': _st = St.Skip1; return;
                        case '7': _sx = _cx; _sy = _cy; return;     // save cursor
                        // Only the position is restored, not the colours, and the pending wrap is
                        // cancelled.
                        case '8': _cx = _sx; _cy = _sy; _pending = false; return; // restore
                        case 'M':                                   // reverse index
                            // At the top margin the region scrolls down; elsewhere the cursor
                            // moves up and stops at row 0.
                            if (_cy == _top) ScrollDown(1); else if (_cy > 0) _cy--;
                            return;
                        case 'D': LineFeed(); return;               // index
                        case 'E': _cx = 0; LineFeed(); return;
                        case 'c': FullReset(); return;
                    }
                    return;
                case St.Skip1: _st = St.Ground; return;
                case St.Csi:
                    // A fixed 128-char parameter buffer: nothing a program sends (numbers,
                    // ';', ':', '?') is that long, but a malformed or hostile sequence with
                    // no final byte would otherwise grow it without bound.
                    if (c >= '@' && c <= '~') { _st = St.Ground; ExecCsi(c, _buf.ToString()); return; }
                    // An ESC inside a CSI abandons the collected parameters and starts a new
                    // escape.
                    if (c == '\x1b') { _st = St.Esc; return; }
                    // The sequence still ends at its final byte and runs with the truncated
                    // parameters.
                    if (_buf.Length < 128) _buf.Append(c); else break; // overflow: drop the character
                    return;
                case St.Osc:
                    // BEL ends an OSC string.
                    if (c == 7) { EndOsc(); return; }
                    if (c == '\x1b') { _st = St.OscEsc; return; }
                    // OSC text is capped at 1024 chars the same way.
                    if (_buf.Length < 1024) _buf.Append(c); else break;
                    return;
                case St.OscEsc:
                    // Whatever char follows the ESC ends the string and is consumed.
                    EndOsc();
                    return;
            }
        }

        /// <summary>
        /// Only OSC 0 and OSC 2 (window title) are acted on; all other OSC strings are dropped.
        /// "0;build" raises TitleChanged("build") on the UI thread.
        /// </summary>
        void EndOsc()
        {
            _st = St.Ground;
            var s = _buf.ToString();
            if (s.StartsWith("0;") || s.StartsWith("2;")) { var t = s.Substring(2); BeginInvoke((Action)(() => TitleChanged?.Invoke(t))); }
        }

        /// <summary>
        /// Handles CR, LF/VT/FF, BS and TAB; BEL and the other controls do nothing.
        /// </summary>
        void Control(char c)
        {
            switch (c)
            {
                case '\r': _cx = 0; _pending = false; return;
                case '\n': case '\x0b': case '\x0c': LineFeed(); _pending = false; return;
                // Backspace stops at column 0 and never wraps back to the previous line.
                case '\b': if (_cx > 0) _cx--; _pending = false; return;
                // Moves to the next multiple of 8, capped at the last column: column 13 goes to
                // 16, and column 78 of 80 goes to 79.
                case '\t': _cx = Math.Min(Cols - 1, (_cx / 8 + 1) * 8); _pending = false; return;
            }
        }

        /// <summary>
        /// With 80 columns, a char written at column 79 sets _pending; the next char first does
        /// CR+LF and then lands at column 0. With autowrap off, the last column just gets
        /// overwritten.
        /// </summary>
        void Put(char c)
        {
            if (_pending && _autoWrap) { _cx = 0; LineFeed(); }
            _pending = false;
            // The cell takes the current SGR colours and attributes.
            _scr[_cy][_cx] = new Cell { Ch = c, Fg = _pf, Bg = _pb, At = _pa };
            if (_cx == Cols - 1) _pending = true; else _cx++;
        }

        /// <summary>
        /// Scrolls only when the cursor sits on the bottom margin; below the region the cursor
        /// moves down to the last row and never scrolls.
        /// </summary>
        void LineFeed()
        {
            if (_cy == _bot) ScrollUp(1);
            else if (_cy < Rows - 1) _cy++;
        }

        /// <summary>
        /// Only a full-height region on the main screen feeds scrollback. The lost top row is kept
        /// by reference, and the new bottom row takes the current background.
        /// </summary>
        void ScrollUp(int n)
        {
            for (; n > 0; n--)
            {
                if (_top == 0 && !_altOn)
                {
                    _back.Add(_scr[0]);
                    // Dropping 256 old rows shifts every absolute index, so the selection is
                    // cleared.
                    if (_back.Count > MaxBack + 256) { _back.RemoveRange(0, 256); _sel = false; }
                    // While scrolled back, the offset grows with each new line, so the view stays
                    // on the same text.
                    if (_scroll > 0) _scroll = Math.Min(_scroll + 1, _back.Count);
                }
                for (int i = _top; i < _bot; i++) _scr[i] = _scr[i + 1];
                _scr[_bot] = NewRow(Cols, _pb);
            }
        }
        /// <summary>
        /// Unlike ScrollUp this never touches scrollback; the row pushed off the bottom margin is
        /// discarded.
        /// </summary>
        void ScrollDown(int n)
        {
            for (; n > 0; n--)
            {
                for (int i = _bot; i > _top; i--) _scr[i] = _scr[i - 1];
                _scr[_top] = NewRow(Cols, _pb);
            }
        }
        /// <summary>
        /// Scrollback, the saved cursor and the scroll offset are left as they are.
        /// </summary>
        void FullReset()
        {
            _pf = _pb = Def; _pa = 0; _top = 0; _bot = Rows - 1; _cx = _cy = 0;
            _autoWrap = true; _appCur = false; _curVis = true; _bracket = false;
            _scr = _main = NewScreen(Cols, Rows); _alt = NewScreen(Cols, Rows);
            _altOn = false; _pending = false;
        }

        // ---- CSI ----
        static int P(List<int> p, int i, int def) => i < p.Count && p[i] > 0 ? p[i] : def;

        /// <summary>
        /// A leading '?', '&gt;' or '!' marks a private sequence and is stripped. The rest is split
        /// on ';' and ':', and empty or unparseable fields become 0, which P then treats as the
        /// default. "5;10H" gives p = [5,10] and moves the cursor to row 4, column 9; "?1049h" is
        /// private with p = [1049].
        /// </summary>
        void ExecCsi(char f, string raw)
        {
            bool priv = raw.Length > 0 && (raw[0] == '?' || raw[0] == '>' || raw[0] == '!');
            string body = priv ? raw.Substring(1) : raw;
            var p = new List<int>();
            foreach (var tok in body.Split(new[] { ';', ':' }))
            { int v; p.Add(int.TryParse(tok.Trim(' ', '?'), out v) ? v : 0); }
            // Any CSI cancels a pending wrap.
            _pending = false;
            switch (f)
            {
                // Up and down moves are clamped to the scroll margins; left and right moves are
                // clamped to the screen edges.
                case 'A': _cy = Math.Max(_top, _cy - P(p, 0, 1)); break;
                case 'B': _cy = Math.Min(_bot, _cy + P(p, 0, 1)); break;
                case 'C': _cx = Math.Min(Cols - 1, _cx + P(p, 0, 1)); break;
                case 'D': _cx = Math.Max(0, _cx - P(p, 0, 1)); break;
                case 'E': _cy = Math.Min(_bot, _cy + P(p, 0, 1)); _cx = 0; break;
                case 'F': _cy = Math.Max(_top, _cy - P(p, 0, 1)); _cx = 0; break;
                // One-based to zero-based; P never returns less than 1, so the result is at least
                // 0.
                case 'G': case '`': _cx = Math.Min(Cols - 1, P(p, 0, 1) - 1); break;
                case 'd': _cy = Math.Min(Rows - 1, P(p, 0, 1) - 1); break;
                // Absolute positioning ignores the margins; a bare "H" goes to 0,0.
                case 'H': case 'f': _cy = Math.Min(Rows - 1, P(p, 0, 1) - 1); _cx = Math.Min(Cols - 1, P(p, 1, 1) - 1); break;
                // J and K read p[0] directly, because 0 is a real mode there rather than "use the
                // default".
                case 'J': EraseDisplay(p.Count > 0 ? p[0] : 0); break;
                case 'K': EraseLine(p.Count > 0 ? p[0] : 0); break;
                case 'L': // insert lines at cursor (only inside scroll region)
                    if (_cy >= _top && _cy <= _bot)
                        for (int k = P(p, 0, 1); k > 0; k--)
                        {
                            // Rows below the cursor shift down, and rows pushed past _bot are
                            // discarded.
                            for (int i = _bot; i > _cy; i--) _scr[i] = _scr[i - 1];
                            _scr[_cy] = NewRow(Cols, _pb);
                        }
                    break;
                case 'M': // delete lines at cursor
                    if (_cy >= _top && _cy <= _bot)
                        for (int k = P(p, 0, 1); k > 0; k--)
                        {
                            // Rows below the cursor shift up, and a blank row in the current
                            // background fills _bot.
                            for (int i = _cy; i < _bot; i++) _scr[i] = _scr[i + 1];
                            _scr[_bot] = NewRow(Cols, _pb);
                        }
                    break;
                case 'P': // delete chars
                    {
                        // n is capped at the columns left: with 80 columns, cursor at 75 and
                        // "10P", n = 5, nothing is copied and columns 75-79 are blanked.
                        int n = Math.Min(P(p, 0, 1), Cols - _cx);
                        var row = _scr[_cy];
                        Array.Copy(row, _cx + n, row, _cx, Cols - _cx - n);
                        for (int i = Cols - n; i < Cols; i++) row[i] = BlankCell;
                    }
                    break;
                case '@': // insert chars
                    {
                        int n = Math.Min(P(p, 0, 1), Cols - _cx);
                        var row = _scr[_cy];
                        // Array.Copy handles the overlapping shift correctly; cells pushed past
                        // the right edge are lost.
                        Array.Copy(row, _cx, row, _cx + n, Cols - _cx - n);
                        for (int i = _cx, e = _cx + n; i < e; i++) row[i] = BlankCell;
                    }
                    break;
                case 'X': // erase chars
                    {
                        int n = Math.Min(P(p, 0, 1), Cols - _cx);
                        // Blanks in place without shifting the rest of the line.
                        for (int i = 0; i < n; i++) _scr[_cy][_cx + i] = BlankCell;
                    }
                    break;
                // On the main screen with a full-height region, S also feeds scrollback through
                // ScrollUp.
                case 'S': ScrollUp(P(p, 0, 1)); break;
                case 'T': ScrollDown(P(p, 0, 1)); break;
                case 'm': if (!priv) Sgr(p); break;   // CSI > … m: key modifier mode, not SGR
                case 'r':
                    {
                        // "3;10r" sets rows 2-9, and a bare "r" restores the full screen. A region
                        // with top not above bottom, or bottom past the screen, is ignored, but
                        // the cursor is still homed.
                        int t = P(p, 0, 1) - 1, b = P(p, 1, Rows) - 1;
                        if (t < b && b < Rows) { _top = t; _bot = b; }
                        _cx = 0; _cy = 0; // DECSTBM homes the cursor
                        break;
                    }
                case 's': _sx = _cx; _sy = _cy; break;
                case 'u': if (raw.Length == 0) { _cx = _sx; _cy = _sy; } break;   // CSI ?/>/</= … u: keyboard protocol
                case 'n':
                    // Reports a one-based position: cursor at row 4, column 9 replies ESC[5;10R.
                    if (!priv && p.Count > 0 && p[0] == 6) _replies.Append("\x1b[").Append(_cy + 1).Append(';').Append(_cx + 1).Append('R'); // CPR
                    else if (!priv && p.Count > 0 && p[0] == 5) _replies.Append("\x1b[0n"); // status: ok
                    break;
                case 'c':
                    if (!priv) _replies.Append("\x1b[?1;2c"); // DA1: VT100 with advanced video
                    break;
                // Only private (DEC) modes are handled; a plain CSI h/l does nothing.
                case 'h': case 'l':
                    if (priv) foreach (var m in p) Mode(m, f == 'h');
                    break;
            }
        }

        void Mode(int m, bool on)
        {
            switch (m)
            {
                case 1: _appCur = on; break;
                case 7: _autoWrap = on; break;
                case 25: _curVis = on; break;
                case 2004: _bracket = on; break;
                // All three switch screens, but only 1049 also saves and restores the cursor.
                case 47: case 1047: case 1049:
                    SwitchAlt(on, m == 1049);
                    break;
            }
        }
        /// <summary>
        /// Entering always starts on a blank alternate screen and returns the view to live. Leaving
        /// shows _main as it was, since nothing wrote to it meanwhile. A request for the current
        /// state returns early, so a repeated 1049h doesn't overwrite the saved cursor.
        /// </summary>
        void SwitchAlt(bool on, bool saveCursor)
        {
            if (on == _altOn) return;
            if (on)
            {
                if (saveCursor) { _sx = _cx; _sy = _cy; }
                _alt = NewScreen(Cols, Rows); _scr = _alt; _altOn = true; _scroll = 0;
            }
            else
            {
                _scr = _main; _altOn = false;
                if (saveCursor) { _cx = _sx; _cy = _sy; }
            }
            _top = 0; _bot = Rows - 1; _sel = false;
        }

        /// <summary>
        /// Mode 0 erases from the cursor to the end of the line, mode 1 from the start through the
        /// cursor, and mode 2 the whole line; blanks take the current background.
        /// </summary>
        void EraseLine(int mode)
        {
            var row = _scr[_cy];
            int f = mode == 1 || mode == 2 ? 0 : _cx;
            int t = mode == 0 || mode == 2 ? Cols : _cx + 1;
            for (int i = f; i < Math.Min(t, Cols); i++) row[i] = BlankCell;
        }
        /// <summary>
        /// Mode 3 clears only scrollback and leaves the screen. Mode 0 replaces the rows below the
        /// cursor and then erases the rest of the cursor line; mode 1 does the same above; mode 2
        /// replaces every row. With the cursor on row 5, mode 0 renews rows 6 to the end.
        /// </summary>
        void EraseDisplay(int mode)
        {
            if (mode == 3) { _back.Clear(); _scroll = 0; return; }
            int f = mode == 0 ? _cy + 1 : 0;
            int t = mode == 1 ? _cy : Rows;
            for (int y = f; y < t; y++) _scr[y] = NewRow(Cols, _pb);
            if (mode == 0) EraseLine(0); else if (mode == 1) EraseLine(1);
        }

        /// <summary>
        /// Empty parameters mean reset. 38/48 take ";5;n" for a 256-colour index or ";2;r;g;b" for
        /// truecolor, packed with bit 24 set: 38;2;255;128;0 gives 0x1FF8000.
        /// </summary>
        void Sgr(List<int> p)
        {
            if (p.Count == 0) p.Add(0);
            for (int i = 0; i < p.Count; i++)
            {
                int v = p[i];
                if (v == 0) { _pf = _pb = Def; _pa = 0; }
                else if (v == 1) _pa |= Bold;
                else if (v == 4) _pa |= Underline;
                else if (v == 7) _pa |= Reverse;
                else if (v == 22) _pa &= unchecked((byte)~Bold);
                else if (v == 24) _pa &= unchecked((byte)~Underline);
                else if (v == 27) _pa &= unchecked((byte)~Reverse);
                else if (v >= 30 && v <= 37) _pf = v - 30;
                else if (v >= 40 && v <= 47) _pb = v - 40;
                else if (v >= 90 && v <= 97) _pf = v - 90 + 8;
                else if (v >= 100 && v <= 107) _pb = v - 100 + 8;
                else if (v == 39) _pf = Def;
                else if (v == 49) _pb = Def;
                else if (v == 38 || v == 48)
                {
                    // When neither extended form fits, the colour falls back to Def and the
                    // following parameters are still read as ordinary codes.
                    int col = Def;
                    if (i + 2 < p.Count && p[i + 1] == 5) { col = Math.Min(255, p[i + 2]); i += 2; }
                    else if (i + 4 < p.Count && p[i + 1] == 2) { col = (1 << 24) | Math.Min(255, p[i + 2]) << 16 | Math.Min(255, p[i + 3]) << 8 | Math.Min(255, p[i + 4]); i += 4; }
                    if (v == 38) _pf = col; else _pb = col;
                }
            }
        }
        /// <summary>
        /// Def maps to FgColor/BgColor, and a tagged value unpacks to RGB. Bold brightens
        /// foreground indices 0-7 to 8-15, indices 16-231 form the 6x6x6 cube, and 232-255 the grey
        /// ramp. Index 196 gives v = 180, r = 5, g = 0, b = 0, so (255,0,0); index 244 gives grey 8
        /// + 10*12 = 128.
        /// </summary>
        Color Resolve(int code, bool fg, bool bold)
        {
            if (code == Def) return fg ? FgColor : BgColor;
            if (code >= (1 << 24)) return Color.FromArgb((code >> 16) & 255, (code >> 8) & 255, code & 255);
            int idx = code;
            if (fg && bold && idx < 8) idx += 8;
            if (idx < 16) return Ansi[idx];
            if (idx < 232) // 6x6x6 cube
            {
                int v = idx - 16; int r = v / 36, g = (v / 6) % 6, b = v % 6;
                return Color.FromArgb(r == 0 ? 0 : 55 + 40 * r, g == 0 ? 0 : 55 + 40 * g, b == 0 ? 0 : 55 + 40 * b);
            }
            int gr = 8 + 10 * (idx - 232);
            return Color.FromArgb(gr, gr, gr);
        }

        // ---- drawing ----

        Cell[] LineAt(int abs) // abs: 0..back.Count-1 scroll, then screen rows
        {
            // Indices below _back.Count are scrollback rows; the next Rows indices are the live
            // screen; anything else returns null.
            if (abs < _back.Count) return abs >= 0 ? _back[abs] : null;
            int y = abs - _back.Count;
            return y < Rows ? _scr[y] : null;
        }
        /// <summary>
        /// _sel means a non-empty selection exists; _selecting means a left-button drag is in
        /// progress.
        /// </summary>
        bool _sel;
        bool _selecting;
        /// <summary>
        /// The end may come before the anchor; Selected and SelectionText put them in order.
        /// </summary>
        int _ar, _ac, _br, _bc; // anchor / end, in absolute (scrollback-inclusive) coords

        // A block cursor for the focused control and an outline otherwise shows
        // which terminal has the keyboard.
        protected override void OnPaint(PaintEventArgs e)
        {
            // Draws each row as runs of cells with the same colours, attributes and selection
            // state. Screen row y shows absolute line _back.Count - _scroll + y: with 100
            // scrollback rows scrolled back by 10, row 0 shows back[90] and row 10 shows live row
            // 0.
            var g = e.Graphics;
            g.Clear(BgColor);
            const TextFormatFlags F = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            lock (_lock)
            {
                for (int y = 0; y < Rows; y++)
                {
                    int abs = _back.Count - _scroll + y;
                    var row = LineAt(abs);
                    if (row == null) continue;
                    int py = y * _ch;
                    int x = 0;
                    while (x < Cols)
                    {
                        // group cells sharing attrs and selection state
                        var a = x < row.Length ? row[x] : BlankCell;
                        bool sel = Selected(abs, x);
                        int x0 = x;
                        var sb = new StringBuilder();
                        while (x < Cols)
                        {
                            var c = x < row.Length ? row[x] : BlankCell;
                            if (c.Fg != a.Fg || c.Bg != a.Bg || c.At != a.At || Selected(abs, x) != sel) break;
                            // Control chars stored in a cell are drawn as spaces.
                            sb.Append(c.Ch < 32 ? ' ' : c.Ch);
                            x++;
                        }
                        bool bold = (a.At & Bold) != 0;
                        Color fg = Resolve(a.Fg, true, bold), bg = Resolve(a.Bg, false, false);
                        // Reverse swaps the resolved colours, so default colours swap too.
                        if ((a.At & Reverse) != 0) { var t = fg; fg = bg; bg = t; }
                        // The selection highlight overrides both colours.
                        if (sel) { bg = SystemColors.Highlight; fg = SystemColors.HighlightText; }
                        var rect = new Rectangle(x0 * _cw, py, (x - x0) * _cw, _ch);
                        if (bg != BgColor) using (var brush = new SolidBrush(bg)) g.FillRectangle(brush, rect);
                        string s = sb.ToString();
                        // Runs made only of spaces get a background but no text call.
                        if (s.Trim().Length > 0)
                            TextRenderer.DrawText(g, s, bold ? _fontBold : _font, new Point(rect.X, py), fg, F);
                        if ((a.At & Underline) != 0)
                            using (var pen = new Pen(fg)) g.DrawLine(pen, rect.Left, py + _ch - 1, rect.Right, py + _ch - 1);
                    }
                }
                // The cursor shows only in the live view: a filled block with its char in the
                // background colour when focused, and an outline otherwise.
                if (_scroll == 0 && _curVis && _cy < Rows && _cx < Cols)
                {
                    var cur = new Rectangle(_cx * _cw, _cy * _ch, _cw, _ch);
                    if (Focused)
                    {
                        using (var b = new SolidBrush(FgColor)) g.FillRectangle(b, cur);
                        char ch = _scr[_cy][_cx].Ch;
                        if (ch > 32) TextRenderer.DrawText(g, ch.ToString(), _font, cur.Location, BgColor, F);
                    }
                    else using (var pen = new Pen(FgColor)) g.DrawRectangle(pen, cur.X, cur.Y, cur.Width - 1, cur.Height - 1);
                }
            }
        }

        bool Selected(int abs, int c)
        {
            if (!_sel) return false;
            int a0 = _ar, c0 = _ac, a1 = _br, c1 = _bc;
            // Puts the endpoints in order, so a drag in any direction works. The first line counts
            // from c0, the last line up to c1 inclusive, and the lines between count whole.
            if (a0 > a1 || (a0 == a1 && c0 > c1)) { int t = a0; a0 = a1; a1 = t; t = c0; c0 = c1; c1 = t; }
            if (abs < a0 || abs > a1) return false;
            if (abs == a0 && c < c0) return false;
            if (abs == a1 && c > c1) return false;
            return true;
        }

        // ---- input ----

        // WM_CHAR would otherwise be routed to keyboard accelerators and swallowed by the
        // enclosing forms before it ever became an OnKeyPress.
        protected override bool IsInputKey(Keys k) => true;
        protected override bool IsInputChar(char c) => true;

        /// <summary>
        /// Repaints so the cursor switches between its block and outline styles.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        /// <summary>
        /// Any input snaps the view back to live before the bytes are sent.
        /// </summary>
        void Emit(string s) { _scroll = 0; _dirty = true; Send?.Invoke(Encoding.UTF8.GetBytes(s)); }

        // Clipboard helpers reachable without the keyboard, so copy/paste works from
        // the mouse as well.
        public void Paste()
        {
            if (!Clipboard.ContainsText()) return;
            // Line breaks are sent as CR, the way a typed Enter is.
            string s = Clipboard.GetText().Replace("\r\n", "\r").Replace('\n', '\r');
            // In bracketed mode the end marker may only appear once, after the pasted text.
            if (_bracket)
                while (s.Contains("\x1b[201~")) s = s.Replace("\x1b[201~", "");
            // With mode 2004 on, "ls" goes out as ESC[200~ls ESC[201~; otherwise the text goes out
            // as is.
            Emit(_bracket ? "\x1b[200~" + s + "\x1b[201~" : s);
        }

        public void CopySelection()
        {
            string s = SelectionText();
            // A failure to set the clipboard is ignored.
            if (s.Length > 0) { try { Clipboard.SetText(s); } catch { } }
        }

        /// <summary>
        /// Builds the selected text line by line, with trailing blanks trimmed and lines joined by
        /// CRLF; lines that no longer exist are skipped.
        /// </summary>
        string SelectionText()
        {
            if (!_sel) return "";
            int a0 = _ar, c0 = _ac, a1 = _br, c1 = _bc;
            if (a0 > a1 || (a0 == a1 && c0 > c1)) { int t = a0; a0 = a1; a1 = t; t = c0; c0 = c1; c1 = t; }
            var sb = new StringBuilder();
            lock (_lock)
                for (int y = a0; y <= a1; y++)
                {
                    var row = LineAt(y); if (row == null) continue;
                    int x0 = y == a0 ? c0 : 0, x1 = y == a1 ? c1 : Cols - 1;
                    var ln = new StringBuilder();
                    for (int x = x0; x <= x1 && x < row.Length; x++) ln.Append(row[x].Ch < 32 ? ' ' : row[x].Ch);
                    sb.Append(ln.ToString().TrimEnd());
                    if (y < a1) sb.Append("\r\n");
                }
            return sb.ToString();
        }

        string KeySeq(Keys k, bool shift, bool alt, bool ctrl)
        {
            // xterm modifier parameter: 1 + Shift + 2*Alt + 4*Ctrl, so Ctrl+Shift+Up gives 6 and
            // sends ESC[1;6A. Application cursor mode only affects unmodified keys.
            int mod = 1 + (shift ? 1 : 0) + (alt ? 2 : 0) + (ctrl ? 4 : 0);
            string Csi(string letter) => mod == 1 ? (_appCur ? "\x1bO" : "\x1b[") + letter : "\x1b[1;" + mod + letter;
            string Tilde(int n) => mod == 1 ? "\x1b[" + n + "~" : "\x1b[" + n + ";" + mod + "~";
            switch (k)
            {
                case Keys.Up: return Csi("A");
                case Keys.Down: return Csi("B");
                case Keys.Right: return Csi("C");
                case Keys.Left: return Csi("D");
                case Keys.Home: return Csi("H");
                case Keys.End: return Csi("F");
                case Keys.PageUp: return Tilde(5);
                case Keys.PageDown: return Tilde(6);
                case Keys.Insert: return Tilde(2);
                case Keys.Delete: return Tilde(3);
                // F1-F4 always use the SS3 form and ignore modifiers.
                case Keys.F1: return "\x1bOP";
                case Keys.F2: return "\x1bOQ";
                case Keys.F3: return "\x1bOR";
                case Keys.F4: return "\x1bOS";
                case Keys.F5: return Tilde(15);
                case Keys.F6: return Tilde(17);
                case Keys.F7: return Tilde(18);
                case Keys.F8: return Tilde(19);
                case Keys.F9: return Tilde(20);
                case Keys.F10: return Tilde(21);
                case Keys.F11: return Tilde(23);
                case Keys.F12: return Tilde(24);
                // Plain Tab returns null, so OnKeyPress sends it as '\t'.
                case Keys.Tab: return shift ? "\x1b[Z" : null;
                // The key press is suppressed below, so Escape is sent only once.
                case Keys.Escape: return "\x1b";
                default: return null;
            }
        }

        /// <summary>
        /// Local shortcuts (paste, copy, scrollback, zoom) are checked before terminal keys.
        /// Setting SuppressKeyPress stops the matching char event, so a handled key is never sent
        /// twice.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if ((e.Control && e.Shift && e.KeyCode == Keys.V) || (e.Shift && e.KeyCode == Keys.Insert))
            { Paste(); e.SuppressKeyPress = e.Handled = true; return; }
            if ((e.Control && e.Shift && e.KeyCode == Keys.C) || (e.Control && e.KeyCode == Keys.Insert))
            { CopySelection(); e.SuppressKeyPress = e.Handled = true; return; }
            if (e.Shift && (e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown))
            { Scroll(e.KeyCode == Keys.PageUp ? Rows - 1 : -(Rows - 1)); e.SuppressKeyPress = e.Handled = true; return; }
            if (e.Control && !e.Alt && (e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add || e.KeyCode == Keys.OemMinus
                                        || e.KeyCode == Keys.Subtract || e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0))
            {
                // Ctrl+0 resets the size, plus zooms in and minus zooms out.
                Zoom(e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0 ? 0 : e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add ? 1 : -1);
                e.SuppressKeyPress = e.Handled = true; return;
            }
            string seq = KeySeq(e.KeyCode, e.Shift, e.Alt, e.Control);
            if (seq != null) { Emit(seq); e.SuppressKeyPress = e.Handled = true; }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            // Backspace is sent as DEL (0x7f); Ctrl-letter combinations already arrive here as
            // control chars.
            char ch = e.KeyChar == 8 ? (char)0x7f : e.KeyChar;
            Emit(ch.ToString());
            e.Handled = true;
        }

        // ---- scrollback / selection ----

        void Scroll(int lines)
        {
            // Clamped between the live view and the oldest scrollback line.
            lock (_lock) _scroll = Math.Max(0, Math.Min(_back.Count, _scroll + lines));
            _dirty = true;
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Exactly Ctrl zooms; with any other modifier the wheel scrolls.
            if (ModifierKeys == Keys.Control) { Zoom(e.Delta > 0 ? 1 : -1); return; }
            // Moves three lines per event whatever the wheel delta.
            Scroll(e.Delta > 0 ? 3 : -3);
        }

        // d == 0 resets to the default size; the chosen size is remembered.
        public void Zoom(int d)
        {
            // Zero resets to 10 pt; other steps stay within 6-40 pt.
            SetFont(d == 0 ? 10f : Math.Max(6f, Math.Min(40f, FontPt + d)));
            // Saved under the same "TermFont" key the constructor reads.
            Settings.Set("TermFont", (int)FontPt);
            Settings.Save();
        }

        /// <summary>
        /// Clamps to the grid, so a drag outside the control maps to the nearest edge cell; the
        /// absolute line uses the same mapping as OnPaint.
        /// </summary>
        void CellAt(MouseEventArgs e, out int abs, out int col)
        {
            col = Math.Max(0, Math.Min(Cols - 1, e.X / _cw));
            int row = Math.Max(0, Math.Min(Rows - 1, e.Y / _ch));
            abs = _back.Count - _scroll + row;
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Button == MouseButtons.Left)
            { CellAt(e, out _ar, out _ac); _br = _ar; _bc = _ac; _sel = false; _selecting = true; Invalidate(); }
            else if (e.Button == MouseButtons.Right)
            {
                if (_sel) { CopySelection(); _sel = false; Invalidate(); }
                else Paste();
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_selecting) return;
            CellAt(e, out _br, out _bc);
            // A plain click selects nothing; a selection exists only once the end moves off the
            // anchor.
            _sel = _br != _ar || _bc != _ac;
            Invalidate();
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_selecting)
            {
                _selecting = false;
                // Releasing the button copies the selection at once.
                if (_sel) CopySelection();
            }
        }
    }
}
