using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Obdara
{
    /// <summary>Échelle, palette claire / sombre, police et glyphes communs à toutes les fenêtres.</summary>
    static class Ui
    {
        /// <summary>Facteur d'échelle de l'écran (144 dpi donne 1,5).</summary>
        public static float Scale = 1f;
        /// <summary>Aspect de l'Explorateur Windows (sinon aspect standard).</summary>
        public static bool Explorer;
        public static Font Font = new Font("Segoe UI", 9f);
        /// <summary>Taille des icônes de la barre de commandes, avant mise à l'échelle.</summary>
        public static int CmdIcon = 16;

        public static Color Back, Fore, Ink, TextGray, Splitter, Line, Border, Accent, Chrome, Pressed, Hover;

        private static bool _dark;
        /// <summary>Mode sombre : choisit la palette.</summary>
        public static bool Dark
        {
            get { return _dark; }
            set
            {
                _dark = value;
                Back = value ? Color.FromArgb(32, 32, 32) : Color.White;
                Fore = value ? Color.FromArgb(230, 230, 230) : Color.FromArgb(30, 30, 30);
                Ink = value ? Color.FromArgb(215, 215, 215) : Color.FromArgb(60, 60, 60);
                TextGray = value ? Color.FromArgb(160, 160, 160) : Color.FromArgb(110, 110, 110);
                Splitter = value ? Color.FromArgb(45, 45, 45) : Color.FromArgb(240, 240, 240);
                Line = value ? Color.FromArgb(60, 60, 60) : Color.FromArgb(229, 229, 229);
                Border = value ? Color.FromArgb(85, 85, 85) : Color.FromArgb(200, 200, 200);
                Accent = value ? Color.FromArgb(96, 176, 240) : Color.FromArgb(0, 120, 215);
                Chrome = value ? Color.FromArgb(32, 32, 32) : Color.FromArgb(243, 243, 243);
                Pressed = value ? Color.FromArgb(70, 70, 70) : Color.FromArgb(204, 232, 255);
                Hover = value ? Color.FromArgb(55, 55, 55) : Color.FromArgb(229, 243, 255);
            }
        }

        static Ui() { Dark = false; }

        public static int S(int px) => (int)Math.Round(px * Scale);

        // police d'icônes de Windows : Segoe Fluent Icons (11), sinon Segoe MDL2 Assets (10)
        private static readonly FontFamily _icons = new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" }
            .Select(n => new InstalledFontCollection().Families.FirstOrDefault(f => f.Name == n))
            .FirstOrDefault(f => f != null);

        /// <summary>Un glyphe de la police d'icônes, centré dans un carré de size pixels mis à
        /// l'échelle ; sans police d'icônes, le carré reste vide.</summary>
        public static Image Glyph(char glyph, Color color, int size)
        {
            int px = S(size);
            var bmp = new Bitmap(px, px);
            if (_icons == null) return bmp;
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(_icons, px * 0.8f, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(color))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.DrawString(glyph.ToString(), font, brush, new RectangleF(0, 0, px, px), format);
            }
            return bmp;
        }

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

        /// <summary>Thème Explorateur du système sur une liste (variante sombre en mode sombre).</summary>
        public static void ExplorerTheme(ListView list)
        {
            SetWindowTheme(list.Handle, Dark ? "DarkMode_Explorer" : "Explorer", null);
        }

        /// <summary>Peint en Back la zone que la liste native laisse vide : à droite de la
        /// dernière colonne et sous la dernière ligne.</summary>
        public static void ClearEmptyArea(ListView list, int itemCount)
        {
            if (list.View != View.Details) return;
            // la première ligne donne le décalage du défilement horizontal
            int right = itemCount > 0 ? list.GetItemRect(0).Left : 0;
            foreach (ColumnHeader c in list.Columns) right += c.Width;
            int bottom = itemCount > 0 ? list.GetItemRect(itemCount - 1).Bottom : list.ClientSize.Height;
            using (var g = list.CreateGraphics())
            using (var brush = new SolidBrush(Back))
            {
                var size = list.ClientSize;
                if (right < size.Width) g.FillRectangle(brush, right, 0, size.Width - right, size.Height);
                if (itemCount > 0 && bottom < size.Height) g.FillRectangle(brush, 0, bottom, size.Width, size.Height - bottom);
            }
        }
    }

    /// <summary>Rendu des barres d'outils et des menus aux couleurs du thème.</summary>
    sealed class ExplorerRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>Teinte de la barre d'adresse du panneau actif.</summary>
        public static Color ActiveTint => Ui.Dark ? Color.FromArgb(25, 50, 75) : Color.FromArgb(229, 241, 251);

        public ExplorerRenderer() : base(new Colors()) { RoundedEdges = false; }

        // les barres gardent leur BackColor, les menus le fond du thème
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var b = new SolidBrush(e.ToolStrip is ToolStripDropDown ? Ui.Back : e.BackColor))
                e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            if (e.ToolStrip is ToolStripDropDown) base.OnRenderToolStripBorder(e);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // un texte coloré par l'appelant (ex. le résumé de la file) garde sa couleur
            if (e.Item.Enabled && e.Item.ForeColor == Control.DefaultForeColor) e.TextColor = Ui.Fore;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Ui.Fore;
            base.OnRenderArrow(e);
        }

        private sealed class Colors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground => Ui.Back;
            public override Color ImageMarginGradientBegin => Ui.Back;
            public override Color ImageMarginGradientMiddle => Ui.Back;
            public override Color ImageMarginGradientEnd => Ui.Back;
            public override Color MenuBorder => Ui.Border;
            public override Color MenuItemBorder => Ui.Hover;
            public override Color MenuItemSelected => Ui.Hover;
            public override Color MenuItemSelectedGradientBegin => Ui.Hover;
            public override Color MenuItemSelectedGradientEnd => Ui.Hover;
            public override Color MenuItemPressedGradientBegin => Ui.Pressed;
            public override Color MenuItemPressedGradientMiddle => Ui.Pressed;
            public override Color MenuItemPressedGradientEnd => Ui.Pressed;
            public override Color ButtonSelectedHighlight => Ui.Hover;
            public override Color ButtonSelectedBorder => Ui.Hover;
            public override Color ButtonSelectedGradientBegin => Ui.Hover;
            public override Color ButtonSelectedGradientMiddle => Ui.Hover;
            public override Color ButtonSelectedGradientEnd => Ui.Hover;
            public override Color ButtonPressedBorder => Ui.Pressed;
            public override Color ButtonPressedGradientBegin => Ui.Pressed;
            public override Color ButtonPressedGradientMiddle => Ui.Pressed;
            public override Color ButtonPressedGradientEnd => Ui.Pressed;
            public override Color ButtonCheckedGradientBegin => Ui.Pressed;
            public override Color ButtonCheckedGradientMiddle => Ui.Pressed;
            public override Color ButtonCheckedGradientEnd => Ui.Pressed;
            public override Color CheckBackground => Ui.Pressed;
            public override Color CheckSelectedBackground => Ui.Pressed;
            public override Color CheckPressedBackground => Ui.Pressed;
            public override Color SeparatorDark => Ui.Line;
            public override Color SeparatorLight => Ui.Back;
        }
    }
}
