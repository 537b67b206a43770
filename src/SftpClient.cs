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
    sealed class SftpClient
    {
        public SftpAddress Address;
        public string Password, Program, AskPassProgram;
        public static string Join(string folder, string name) => throw new NotImplementedException();
        public (string Folder, List<SftpItem> Items) List(string folder, CancellationToken ct) => throw new NotImplementedException();
        public void MakeFolder(string folder, string name, CancellationToken ct) { }
        public void Rename(string folder, string name, string newName, CancellationToken ct) { }
        public void Delete(string folder, List<SftpItem> items, CancellationToken ct) { }
        public void Download(string folder, List<string> names, string target, CancellationToken ct) { }
        public void Upload(string folder, string[] paths, CancellationToken ct) { }
    }
}
