using System.Runtime.InteropServices;

namespace Obdara
{
    /// <summary>Interface non scriptable du contrôle Bureau à distance (mstscax) : ClearTextPassword est
    /// la première méthode de sa vtable, après IUnknown.</summary>
    [ComImport, Guid("C1E6743A-41C1-4A74-832A-0DD06C1C7A0E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMsTscNonScriptable
    {
        string ClearTextPassword { [param: MarshalAs(UnmanagedType.BStr)] set; }
    }
}
