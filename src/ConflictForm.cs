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
    static class ConflictForm { public static ConflictChoice Ask(IWin32Window owner, TransferJob job, ConflictInfo info) => throw new NotImplementedException(); }
}
