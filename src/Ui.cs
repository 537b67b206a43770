using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Obdara
{
    static class Ui
    {
        public static float Scale = 1;
        public static bool Dark, Explorer;
        public static Font Font = SystemFonts.MessageBoxFont;
        public static Color Back, Fore, Ink, TextGray, Splitter, Line, Border, Accent, Chrome, Pressed, Hover;
        public static int CmdIcon = 16;
        public static int S(int px) => px;
        public static Image Glyph(char glyph, Color color, int size) => throw new NotImplementedException();
        public static void ExplorerTheme(ListView list) { }
        public static void ClearEmptyArea(ListView list, int itemCount) { }
    }

    class ExplorerRenderer : ToolStripProfessionalRenderer { public static Color ActiveTint; }
}
