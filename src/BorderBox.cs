/*
 * Hosts one TextBox inside a panel and draws a one-pixel border around it, in the accent color
 * while the box has focus and the border color otherwise. Setting Inner adds the box as a child,
 * hooks its focus events to repaint, and lays it out; a click on the panel passes focus to the
 * box.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Obdara
{
    // Rectangular bordered host for a TextBox; border is accent while focused.
    internal sealed class BorderBox : Panel
    {
        private TextBox _inner;

        public BorderBox()
        {
            BackColor = Ui.Back;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public TextBox Inner
        {
            get { return _inner; }
            set
            {
                _inner = value;
                Controls.Add(value);
                // Focus changes happen on the child, so the panel must invalidate itself to redraw
                // its border color.
                value.GotFocus += delegate { Invalidate(); };
                value.LostFocus += delegate { Invalidate(); };
                PerformLayout();
            }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            if (_inner != null)
            {
                int h = _inner.PreferredHeight;
                // Centers the box vertically; for example, a panel height of 30 and a preferred
                // height of 20 give a top of 5.
                _inner.SetBounds(Ui.S(6), (Height - h) / 2, Width - Ui.S(10), h);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen p = new Pen(_inner != null && _inner.Focused ? Ui.Accent : Ui.Border))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (_inner != null) _inner.Focus();
        }
    }
}
