/*
 * Declares the shell COM interfaces and the command structure that ShellContextMenu passes to
 * native code. The runtime calls each method by its position in the vtable, so a missing, added or
 * reordered entry sends calls to the wrong slot. With PreserveSig, each call returns its HRESULT
 * as an int, leaving the caller to test it instead of catching an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obdara
{
    // Interfaces COM du shell utilisées par ShellContextMenu, dans l'ordre de leur vtable
    // (jusqu'à la dernière méthode appelée ; une interface dérivée reprend d'abord celles de sa base).

    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellFolder
    {
        /// <summary>
        /// Strings use LPWStr here because the shell folder interfaces take Unicode names.
        /// </summary>
        [PreserveSig] int ParseDisplayName(IntPtr owner, IntPtr bindCtx, [MarshalAs(UnmanagedType.LPWStr)] string name, out uint eaten, out IntPtr pidl, ref uint attributes);
        [PreserveSig] int EnumObjects(IntPtr owner, uint flags, out IntPtr enumIdList);
        [PreserveSig] int BindToObject(IntPtr pidl, IntPtr bindCtx, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int BindToStorage(IntPtr pidl, IntPtr bindCtx, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2);
        [PreserveSig] int CreateViewObject(IntPtr owner, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int GetAttributesOf(uint count, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] pidls, ref uint attributes);
        /// <summary>
        /// The pidls array is marshalled as a plain C array, and count must equal its length.
        /// </summary>
        [PreserveSig] int GetUIObjectOf(IntPtr owner, uint count, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] pidls, ref Guid riid, IntPtr reserved, out IntPtr ppv);
    }

    [ComImport, Guid("000214e4-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu
    {
        [PreserveSig] int QueryContextMenu(IntPtr menu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig] int GetCommandString(UIntPtr id, uint type, IntPtr reserved, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
    }

    /// <summary>
    /// A ComImport interface does not take its base's slots from C# inheritance, so the three
    /// IContextMenu methods are declared again ahead of HandleMenuMsg.
    /// </summary>
    [ComImport, Guid("000214f4-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu2
    {
        [PreserveSig] int QueryContextMenu(IntPtr menu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig] int GetCommandString(UIntPtr id, uint type, IntPtr reserved, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
        [PreserveSig] int HandleMenuMsg(int msg, IntPtr wParam, IntPtr lParam);
    }

    /// <summary>
    /// HandleMenuMsg2 adds an out result for messages whose return value the handler must supply.
    /// </summary>
    [ComImport, Guid("bcfce0a0-ec17-11d0-8d10-00a0c90f2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu3
    {
        [PreserveSig] int QueryContextMenu(IntPtr menu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig] int GetCommandString(UIntPtr id, uint type, IntPtr reserved, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
        [PreserveSig] int HandleMenuMsg(int msg, IntPtr wParam, IntPtr lParam);
        [PreserveSig] int HandleMenuMsg2(int msg, IntPtr wParam, IntPtr lParam, out IntPtr result);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X, Y; }

    /// <summary>
    /// Sequential layout must mirror the native structure field for field, and cbSize must hold
    /// Marshal.SizeOf of this type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CMINVOKECOMMANDINFOEX
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        /// <summary>
        /// As an IntPtr, lpVerb can carry either a string pointer or a small command offset.
        /// </summary>
        public IntPtr lpVerb;
        [MarshalAs(UnmanagedType.LPStr)] public string lpParameters, lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.LPStr)] public string lpTitle;
        /// <summary>
        /// The W fields are the Unicode counterparts of the ANSI fields above.
        /// </summary>
        public IntPtr lpVerbW;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpParametersW, lpDirectoryW, lpTitleW;
        public POINT ptInvoke;
    }
}
