/*
 * A borderless form owned by the main window sits over its title bar. It shows a MarqueeBox with
 * the current and next tracks, plus three buttons that send commands through ValdanexLink.
 * SetState records whether the strip is wanted, shows or hides the buttons, swaps the play glyph
 * and tooltip, and passes the text to the marquee. Place then works out the bounds from the main
 * window's frame. The strip hides when the main window has no handle, is hidden or minimized,
 * leaves too little room, or is not wanted. Place also runs on each move, resize, show and
 * visibility change of the main window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Obdara
{
    /// Bandeau posé dans la barre de titre de la fenêtre principale : piste Valdanex en cours et
    /// pistes suivantes, avec les boutons précédent, lecture/pause et suivant.
    internal sealed class TitleStrip : Form
    {
        private readonly Form _main;
        private readonly Button _prev, _play, _next;
        /// <summary>
        /// False until SetState is first called, so the strip starts hidden.
        /// </summary>
        private bool _wanted;
        private readonly MarqueeBox _box = new MarqueeBox();
        private readonly ToolTip _tip = new ToolTip();
        public TitleStrip(Form main)
        {
            _main = main;
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual; Owner = main;
            BackColor = Ui.Dark ? Color.FromArgb(32, 32, 32) : Color.FromArgb(243, 243, 243);
            _box.BackColor = BackColor; _box.Dock = DockStyle.Fill; Controls.Add(_box);
            // A double-click toggles maximize, as a double-click on the title bar would.
            _box.DoubleClick += delegate
            {
                _main.WindowState = _main.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            };
            // All three dock left and are added after the Fill box, so they dock before it. The
            // last one added, prev, ends up leftmost, giving prev, play, next from left to right.
            _next = Btn('\uE893', Lang.T("Valdanex : morceau suivant", "Valdanex: next track"), "next");
            _play = Btn('\uE768', "", "playpause");
            _prev = Btn('\uE892', Lang.T("Valdanex : morceau précédent", "Valdanex: previous track"), "prev");
            main.Move += delegate { Place(); };
            main.Resize += delegate { Place(); };
            main.Shown += delegate { Place(); };
            main.VisibleChanged += delegate { Place(); };
        }
        private Button Btn(char glyph, string tip, string cmd)
        {
            var b = new Button
            {
                Dock = DockStyle.Left, Width = Ui.S(24), FlatStyle = FlatStyle.Flat,
                TabStop = false, Image = Ui.Glyph(glyph, Ui.Ink, 12), BackColor = BackColor,
                Visible = false
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Ui.Dark ? Color.FromArgb(60, 60, 60) : Color.FromArgb(225, 225, 225);
            // The command word becomes the last segment of the player URL.
            b.Click += delegate { ValdanexLink.Send(cmd); };
            _tip.SetToolTip(b, tip);
            Controls.Add(b);
            return b;
        }
        /// <summary>
        /// Showing the strip does not take activation from the main window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x8000000 | 0x80; return cp; }
        }
        public void SetState(bool wanted, bool controls, bool online, bool playing, string fixedText, string nextText)
        {
            _wanted = wanted;
            _prev.Visible = _play.Visible = _next.Visible = controls;
            _play.Image = Ui.Glyph(playing ? '\uE769' : '\uE768', Ui.Ink, 12);
            // Trim drops the joining newline when one of the two texts is empty.
            _tip.SetToolTip(_play, (fixedText + "\n" + nextText).Trim());
            _box.SetState(online, fixedText, nextText);
            Place();
        }
        private void Place()
        {
            if (!_main.IsHandleCreated || !_main.Visible || _main.WindowState == FormWindowState.Minimized || !_wanted)
            {
                if (Visible) Hide();
                return;
            }
            bool max = _main.WindowState == FormWindowState.Maximized;
            Rectangle b = _main.Bounds;
            // The margin from the frame's edge is S(8) when maximized and 1 otherwise.
            int m = max ? Ui.S(8) : 1;
            int top = b.Top + m;
            // The height runs from the frame's top margin down to the top of the client area.
            int height = _main.PointToScreen(Point.Empty).Y - top;
            // Leaves three S(46) widths plus S(6) free at the right. Unscaled, with Left 100 and
            // Right 1300 (not maximized), right is 1155, width is min(600, 1155-280) = 600, and
            // the strip starts at 555.
            int right = b.Right - m - 3 * Ui.S(46) - Ui.S(6);
            int width = Math.Min(Ui.S(600), right - (b.Left + Ui.S(180)));
            // If the title area is too short or too narrow, the strip is hidden rather than
            // squeezed.
            if (height < Ui.S(16) || width < Ui.S(120))
            {
                if (Visible) Hide();
                return;
            }
            SetBounds(right - width, top, width, height);
            // Follows the main window's opacity so the strip fades with it.
            Opacity = _main.Opacity;
            if (!Visible) Show(_main);
        }
    }
}
