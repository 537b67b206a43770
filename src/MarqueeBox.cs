/*
 * Draws a one-line status strip: a coloured dot, an optional fixed label cut with an ellipsis, and
 * a text that scrolls sideways when it is wider than the space left for it. SetState stores the
 * strings, measures them once and resets the scroll. A 40 ms timer moves the offset by one scaled
 * pixel, but only while the text overflows. OnPaint draws the text into a cached bitmap the size
 * of the text area, so scrolled copies are clipped at its edges, and it paints the dot column
 * last.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Obdara
{
    /// Le titre courant, défilant comme au cinéma quand il dépasse de sa place.
    internal sealed class MarqueeBox : Control
    {
        /// <summary>
        /// Chooses the colours: foreground or gray for both texts, and a green or red dot.
        /// </summary>
        private bool _online;
        private string _text = "", _fixed = "";
        /// <summary>
        /// Pixel widths measured by SetState and cached here; they are zero for empty strings.
        /// </summary>
        private int _fixedW;
        private readonly Timer _tick = new Timer { Interval = 40 };
        /// <summary>
        /// Scroll offset in pixels. The timer grows it and OnPaint wraps it modulo the cycle.
        /// </summary>
        private float _off;
        private int _textW;
        /// <summary>
        /// Off-screen buffer, kept between paints while its size stays the same.
        /// </summary>
        private Bitmap _bmp;
        public MarqueeBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Font = Ui.Font; BackColor = Ui.Back; ForeColor = Ui.Fore; Size = new Size(Ui.S(360), Ui.S(24));
            // Repaints happen only while the text overflows, so a text that fits costs no ticks.
            _tick.Tick += delegate { if (_textW > TextArea.Width) { _off += Ui.S(1); Invalidate(); } };
            _tick.Start();
        }
        /// <summary>
        /// The label gets at most 60% of the width left after S(26). For example, with Width 360
        /// and S(26) at 26, the cap is 334*6/10 = 200, so a 300-pixel label is cut to 200.
        /// </summary>
        private int FixedWidth { get { return Math.Min(_fixedW, (Width - Ui.S(26)) * 6 / 10); } }
        private Rectangle TextArea
        {
            get
            {
                // The text starts after the S(22) dot column and the label, with an S(14) gap only
                // when there is text. The width is kept at least 1 so the Bitmap built from it is
                // valid.
                int left = Ui.S(22) + FixedWidth + (_textW > 0 ? Ui.S(14) : 0);
                return new Rectangle(left, 0, Math.Max(1, Width - left - Ui.S(4)), Height);
            }
        }
        private int TextWidth(string s)
        {
            // The unbounded width makes MeasureText return the full single-line width rather than
            // a wrapped one.
            return TextRenderer.MeasureText(s, Font, new Size(Int32.MaxValue, Height),
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        }
        public void SetState(bool online, string fixedText, string text)
        {
            // A repeated call with the same values leaves the scroll where it is instead of
            // restarting it.
            if (online == _online && fixedText == _fixed && text == _text) return;
            // Any change resets the offset, so new text starts from its beginning.
            _online = online; _fixed = fixedText; _text = text; _off = 0;
            _fixedW = fixedText.Length > 0 ? TextWidth(fixedText) : 0;
            _textW = text.Length > 0 ? TextWidth(text) : 0;
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Rectangle text = TextArea;
            TextFormatFlags f = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            if (_fixed.Length > 0)
                TextRenderer.DrawText(g, _fixed, Font, new Rectangle(Ui.S(22), 0, FixedWidth, Height),
                    _online ? Ui.Fore : Ui.TextGray, f | TextFormatFlags.EndEllipsis);
            Color col = _online ? Ui.Fore : Ui.TextGray;
            // The buffer is rebuilt only when the text area or height changes, and the old one is
            // disposed first.
            if (_bmp == null || _bmp.Width != text.Width || _bmp.Height != Height)
            {
                if (_bmp != null) _bmp.Dispose();
                _bmp = new Bitmap(text.Width, Math.Max(1, Height));
            }
            using (Graphics bg = Graphics.FromImage(_bmp))
            {
                bg.Clear(BackColor);
                // Text that fits is drawn once, unscrolled.
                if (_textW <= text.Width)
                    TextRenderer.DrawText(bg, _text, Font, new Rectangle(0, 0, text.Width, Height), col, f);
                else
                {
                    // Two copies one cycle apart make the loop seamless. For example, _textW 400
                    // with gap 60 gives cycle 460, and _off wraps back into 0..459.
                    int gap = Ui.S(60), cycle = _textW + gap;
                    _off %= cycle;
                    int x = -(int)_off;
                    TextRenderer.DrawText(bg, _text, Font, new Rectangle(x, 0, _textW + 4, Height), col, f);
                    TextRenderer.DrawText(bg, _text, Font, new Rectangle(x + cycle, 0, _textW + 4, Height), col, f);
                }
                // The buffer is placed at the text area's left edge. Copies scrolled past either
                // end were already clipped by the bitmap.
                g.DrawImageUnscaled(_bmp, text.Left, 0);
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The dot column is cleared, then a dot S(9) across is drawn at x S(6), centred
            // vertically and antialiased.
            using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, 0, 0, Ui.S(22), Height);
            int d = Ui.S(9);
            using (var dot = new SolidBrush(_online ? Color.FromArgb(16, 160, 70) : Color.FromArgb(200, 60, 50)))
                g.FillEllipse(dot, Ui.S(6), (Height - d) / 2, d, d);
        }
        protected override void Dispose(bool disposing)
        {
            // Disposing the timer stops further ticks from touching a disposed control.
            if (disposing) { _tick.Dispose(); if (_bmp != null) _bmp.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
