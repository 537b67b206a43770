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
    static class SysIcons
    {
        public static IntPtr SmallImageList;
        public static string TypeName(string name, bool isDir) => throw new NotImplementedException();
        public static string DisplayName(string path) => throw new NotImplementedException();
        public static int FolderIcon(string path) => throw new NotImplementedException();
        public static int IconForPath(string path) => throw new NotImplementedException();
        public static Image Bitmap(int index) => throw new NotImplementedException();
        public static Image BitmapLarge(int index) => throw new NotImplementedException();
    }
}
