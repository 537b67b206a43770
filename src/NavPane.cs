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
    sealed class NavPane : UserControl
    {
        public event Action<string> NavigateRequested;
        public void SetCurrent(string path) { NavigateRequested?.Invoke(path); }
    }
}
