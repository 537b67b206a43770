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
    static class Prompt { public static string Ask(IWin32Window owner, string text, string value, bool password) => throw new NotImplementedException(); }
}
