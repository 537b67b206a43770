/*
 * Runs a console command line inside a Windows pseudo-console and passes bytes both ways through
 * two anonymous pipes. Start creates the pipes and the console, gives the console to the child
 * through a process attribute list, and returns the object. Run must then be called to start two
 * background threads. ReadLoop raises Data for each chunk the console emits, and WaitLoop waits
 * for the child to end, closes its handle, pauses, closes the console and raises Exited. Dispose
 * can run at the same time as WaitLoop, so _procLock and _closed make the handle close and the
 * console close happen once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Obdara;

// Console virtuelle Windows (ConPTY) pour les programmes en console
// (scp, sftp, ssh.exe). Windows 10 1809+ : 17763 ou plus grand.
internal sealed class Pty : IDisposable
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle r, out SafeFileHandle w,
        IntPtr attrs, uint size);
    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(COORD size, SafeFileHandle input,
        SafeFileHandle output, uint flags, out IntPtr hPC);
    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr hPC, COORD size);
    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr hPC);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(
        IntPtr list, int count, int flags, ref IntPtr size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags,
        IntPtr attr, IntPtr value, IntPtr size, IntPtr prev, IntPtr ret);
    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string app, StringBuilder cmd,
        IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string cwd,
        ref STARTUPINFOEX si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr h, uint code);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [StructLayout(LayoutKind.Sequential)] private struct COORD { public short X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }
    [StructLayout(LayoutKind.Sequential)]
    private struct STARTUPINFO
    {
        public int cb; public IntPtr lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars,
            dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct STARTUPINFOEX { public STARTUPINFO StartupInfo; public IntPtr lpAttributeList; }

    /// <summary>
    /// _hPC is the pseudo-console handle and _hProc the child's process handle, which WaitLoop sets
    /// to zero after closing it.
    /// </summary>
    private IntPtr _hPC, _hProc;
    private FileStream _in, _out;
    /// <summary>
    /// 0 while the console is open; CloseConsole sets it to 1 atomically.
    /// </summary>
    private int _closed;
    private readonly object _procLock = new object();   // the process handle's close against Dispose's terminate
    /// <summary>
    /// Set to false from the WaitLoop thread or by Dispose, so it is volatile.
    /// </summary>
    public volatile bool Alive = true;
    /// <summary>
    /// The array is one buffer reused for every read, and only its first n bytes are valid, so a
    /// handler must copy whatever it keeps before returning.
    /// </summary>
    public event Action<byte[], int> Data;
    public event Action Exited;

    /// <summary>
    /// cols and rows are cast to short, so values above 32767 wrap.
    /// </summary>
    public static Pty Start(string cmdline, int cols, int rows)
    {
        var pty = new Pty();
        // ConPTY travaille sur des tuyaux : ce qu'on écrit dans inWrite
        // arrive à la console par inRead, sa sortie repart par outWrite
        // et se lit dans outRead.
        if (!CreatePipe(out var inRead, out var inWrite, IntPtr.Zero, 0)
            || !CreatePipe(out var outRead, out var outWrite, IntPtr.Zero, 0))
            throw new Exception("CreatePipe");
        int hr = CreatePseudoConsole(new COORD { X = (short)cols, Y = (short)rows },
            inRead, outWrite, 0, out pty._hPC);
        // The console holds its own ends of the pipes, so the parent drops these copies; keeping
        // outWrite open would stop the output pipe from ending when the console closes.
        inRead.Dispose(); outWrite.Dispose();
        if (hr != 0) throw new Exception(Lang.T(
            "Pseudo-console indisponible (Windows 10 1809 ou plus requis).",
            "Pseudo-console unavailable (Windows 10 1809 or later required)."));
        // From here _in and _out own the parent's remaining pipe ends, and Dispose closes them.
        pty._in = new FileStream(inWrite, FileAccess.Write, 4096, false);
        pty._out = new FileStream(outRead, FileAccess.Read, 4096, false);

        IntPtr size = IntPtr.Zero;
        // With a null list, this first call only writes the needed size into size; its false
        // result is expected and not checked.
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        IntPtr attrs = Marshal.AllocHGlobal(size);
        try
        {
            if (!InitializeProcThreadAttributeList(attrs, 1, 0, ref size))
                throw new Exception("InitializeProcThreadAttributeList");
            if (!UpdateProcThreadAttribute(attrs, 0,
                    (IntPtr)PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, pty._hPC,
                    (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new Exception("UpdateProcThreadAttribute");
            var si = new STARTUPINFOEX();
            // cb is the size of the extended struct; together with EXTENDED_STARTUPINFO_PRESENT
            // this makes CreateProcessW read lpAttributeList.
            si.StartupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFOEX));
            si.StartupInfo.dwFlags = STARTF_USESTDHANDLES;   // handles nuls : pas ceux du parent
            si.lpAttributeList = attrs;
            var pi = new PROCESS_INFORMATION();
            // CreateProcessW may write into the command line buffer, which is why it gets a
            // StringBuilder and not the string.
            if (!CreateProcessW(null, new StringBuilder(cmdline), IntPtr.Zero, IntPtr.Zero, false,
                    EXTENDED_STARTUPINFO_PRESENT, IntPtr.Zero, null,
                    ref si, out pi))
                throw new Exception(Lang.T("Impossible de lancer : ", "Cannot start: ") + cmdline
                    + " (" + Marshal.GetLastWin32Error().ToString() + ")");
            // Only the process handle is kept; the thread handle is not needed and is closed at
            // once.
            pty._hProc = pi.hProcess; CloseHandle(pi.hThread);
        }
        // A failed launch closes the console and the pipes already made.
        catch { pty.Dispose(); throw; }
        finally { DeleteProcThreadAttributeList(attrs); Marshal.FreeHGlobal(attrs); }
        return pty;
    }

    private const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
    private const int STARTF_USESTDHANDLES = 0x00000100;
    private const int PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

    /// <summary>
    /// Call once, after Start and after attaching Data and Exited, because reading and waiting
    /// begin at once.
    /// </summary>
    public void Run()
    {
        new Thread(ReadLoop) { IsBackground = true }.Start();
        new Thread(WaitLoop) { IsBackground = true }.Start();
    }
    private void ReadLoop()
    {
        var buf = new byte[8192];
        try { int n; while ((n = _out.Read(buf, 0, buf.Length)) > 0) Data?.Invoke(buf, n); }
        catch { /* pipe fermé à la fin */ }
    }
    private void WaitLoop()
    {
        // 0xFFFFFFFF is INFINITE, so this thread blocks until the child ends.
        WaitForSingleObject(_hProc, 0xFFFFFFFF);
        Alive = false;
        // The process handle is closed once the process has ended, whether on its own or by Dispose.
        lock (_procLock) { CloseHandle(_hProc); _hProc = IntPtr.Zero; }
        Thread.Sleep(200);   // laisser le temps de lire les derniers octets
        CloseConsole();
        Exited?.Invoke();
    }
    // Une seule fermeture, que la demande vienne de WaitLoop ou de Dispose
    private void CloseConsole()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and closes the
        // console.
        if (Interlocked.Exchange(ref _closed, 1) == 0) ClosePseudoConsole(_hPC);
    }
    /// <summary>
    /// Failures, such as writing after the pipe has closed, are swallowed, so writing to a finished
    /// console does nothing.
    /// </summary>
    public void Write(byte[] b) { try { _in.Write(b, 0, b.Length); _in.Flush(); } catch { } }
    public void Resize(int cols, int rows)
    { try { ResizePseudoConsole(_hPC, new COORD { X = (short)cols, Y = (short)rows }); } catch { } }
    public void Dispose()
    {
        Alive = false;
        // Under the lock, terminate sees either the live handle or zero, never a handle WaitLoop
        // is closing.
        lock (_procLock) { try { TerminateProcess(_hProc, 0); } catch { } }
        CloseConsole();
        try { _in?.Dispose(); _out?.Dispose(); } catch { }
    }
}
