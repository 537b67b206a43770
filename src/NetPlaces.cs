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
    static class NetPlaces
    {
        public static Func<FilePane> ActivePane;
        public static Action<FilePane, SftpAddress, string, string> StartSession;
        public static IEnumerable<(string Name, string Address)> All => throw new NotImplementedException();
        public static bool IsValid(string address) => throw new NotImplementedException();
        public static void Put(string name, string address) { }
        public static void Remove(string address) { }
        public static void Open(Form owner, string address) { }
        public static void OpenSftp(Form owner, string address) { }
        public static void OpenSession(Form owner, string address, string scheme) { }
        public static Task<bool> Connect(Form owner, string address, string letter, int flags) => throw new NotImplementedException();
    }

    static class NetShare
    {
        public static bool Is(string path) => throw new NotImplementedException();
        public static bool Answers(string path) => throw new NotImplementedException();
    }

    static class WebDav { public static string ToUnc(string url) => throw new NotImplementedException(); }
}
