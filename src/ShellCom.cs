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
    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellFolder
    {
        int GetUIObjectOf(IntPtr owner, uint count, IntPtr[] pidls, ref Guid riid, IntPtr reserved, out IntPtr ppv);
        int CreateViewObject(IntPtr owner, ref Guid riid, out IntPtr ppv);
    }

    [ComImport, Guid("000214e4-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu
    {
        int QueryContextMenu(IntPtr menu, uint index, uint first, uint last, uint flags);
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        int GetCommandString(UIntPtr id, uint type, IntPtr reserved, StringBuilder name, int max);
    }

    [ComImport, Guid("000214f4-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu2 { int HandleMenuMsg(int msg, IntPtr wParam, IntPtr lParam); }

    [ComImport, Guid("bcfce0a0-ec17-11d0-8d10-00a0c90f2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu3 { int HandleMenuMsg2(int msg, IntPtr wParam, IntPtr lParam, out IntPtr result); }

    struct POINT { public int X, Y; }

    struct CMINVOKECOMMANDINFOEX
    {
        public int cbSize; public uint fMask; public IntPtr hwnd; public IntPtr lpVerb; public string lpParameters, lpDirectory; public int nShow; public int dwHotKey; public IntPtr hIcon;
        public string lpTitle; public IntPtr lpVerbW; public string lpParametersW, lpDirectoryW, lpTitleW; public POINT ptInvoke;
    }
}
