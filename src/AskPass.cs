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
    static class AskPass { public static int Run(string prompt) => throw new NotImplementedException(); }
}
