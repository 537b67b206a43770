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
    static class Fmt
    {
        public static string Size(long bytes) => throw new NotImplementedException();
        public static string Date(DateTime time) => throw new NotImplementedException();
        public static string Duration(TimeSpan span) => throw new NotImplementedException();
    }
}
