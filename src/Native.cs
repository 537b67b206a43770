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
    static class Native
    {
        public delegate uint CopyProgressRoutine(long total, long transferred, long streamSize, long streamTransferred, uint streamNumber, uint reason, IntPtr sourceFile, IntPtr destinationFile, IntPtr data);
        public struct FindEntry { public string Name; public bool IsDirectory; public System.IO.FileAttributes Attributes; public long Size; public DateTime Modified; }
        public struct HDITEM { public int mask, fmt; }
        public struct LVITEM { public int stateMask, state; }
        public struct RECT { public int Left, Top, Right, Bottom; }
        public const int WM_KEYDOWN = 0x0100, WM_CONTEXTMENU = 0x007B, LVM_SETIMAGELIST = 0x1003, LVM_GETHEADER = 0x101F,
            LVM_GETTOPINDEX = 0x1027, LVM_SETITEMSTATE = 0x102B, LVSIL_SMALL = 1, HDM_GETITEM = 0x120B, HDM_SETITEM = 0x120C,
            HDI_FORMAT = 0x0004, HDF_SORTUP = 0x0400, HDF_SORTDOWN = 0x0200;
        public static Guid FOLDERID_Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        public static IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam) => throw new NotImplementedException();
        public static IntPtr SendMessageHDItem(IntPtr hwnd, int msg, IntPtr wParam, ref HDITEM item) => throw new NotImplementedException();
        public static IntPtr SendMessageLVItem(IntPtr hwnd, int msg, IntPtr wParam, ref LVITEM item) => throw new NotImplementedException();
        public static bool GetWindowRect(IntPtr hwnd, out RECT rect) => throw new NotImplementedException();
        public static int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size) => throw new NotImplementedException();
        public static IntPtr CreatePopupMenu() => throw new NotImplementedException();
        public static bool DestroyMenu(IntPtr menu) => throw new NotImplementedException();
        public static int TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr hwnd, IntPtr tpm) => throw new NotImplementedException();
        public static int SHParseDisplayName(string name, IntPtr bindCtx, out IntPtr pidl, uint sfgaoIn, out uint sfgaoOut) => throw new NotImplementedException();
        public static int SHBindToParent(IntPtr pidl, ref Guid riid, out IntPtr ppv, out IntPtr pidlLast) => throw new NotImplementedException();
        public static int SHBindToObject(IntPtr folder, IntPtr pidl, IntPtr bindCtx, ref Guid riid, out IntPtr ppv) => throw new NotImplementedException();
        public static void ILFree(IntPtr pidl) { }
        public static int StrCmpLogicalW(string a, string b) => throw new NotImplementedException();
        public static string KnownFolder(Guid id) => throw new NotImplementedException();
        public static string LongPath(string path) => throw new NotImplementedException();
        public static IEnumerable<FindEntry> Enumerate(string folder) => throw new NotImplementedException();
        public static uint GetFileAttributes(string path) => throw new NotImplementedException();
        public static bool SetFileAttributes(string path, uint attributes) => throw new NotImplementedException();
        public static bool CreateDirectory(string path, IntPtr security) => throw new NotImplementedException();
        public static bool RemoveDirectory(string path) => throw new NotImplementedException();
        public static bool DeleteFile(string path) => throw new NotImplementedException();
        public static bool MoveFileEx(string from, string to, uint flags) => throw new NotImplementedException();
        public static bool CopyFileEx(string from, string to, CopyProgressRoutine progress, IntPtr data, ref int cancel, uint flags) => throw new NotImplementedException();
        public static bool ShellTransfer(IntPtr owner, IList<string> sources, string destination, bool move) => throw new NotImplementedException();
        public static void ShellDelete(IntPtr owner, IList<string> paths, bool permanent) { }
    }
}
