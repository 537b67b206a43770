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
    sealed class SshTerminal : UserControl
    {
        public SshTerminal(SftpAddress address, string password) { }
        public TerminalControl Terminal => throw new NotImplementedException();
        public void Start() { }
    }
}
