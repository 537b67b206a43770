/*
 * Wraps the Win32 calls the program needs: list-view and header messages, popup menus, shell
 * parsing and binding, known folders, shell file operations and plain file-system calls, plus a
 * few managed helpers built on them. LongPath is the shared step that gives an over-long path its
 * extended-length form, and Enumerate runs its search pattern through it before FindFirstFileEx.
 * Enumerate then turns each native find record into a FindEntry. KnownFolder, ShellDelete and
 * ShellTransfer handle the native buffers: the CoTaskMem string is always freed, and path lists
 * are packed into the double-null-terminated form SHFileOperation reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Obdara
{
    /// <summary>Appels Win32 du programme (kernel32, user32, shell32, shlwapi, dwmapi) et les
    /// quelques aides qui les enveloppent.</summary>
    static class Native
    {
        /// <summary>LPPROGRESS_ROUTINE de CopyFileEx : 0 = continuer, 1 = annuler.</summary>
        public delegate uint CopyProgressRoutine(long total, long transferred, long streamSize, long streamTransferred,
            uint streamNumber, uint reason, IntPtr sourceFile, IntPtr destinationFile, IntPtr data);

        /// <summary>Un élément d'un dossier, tel que FindFirstFileEx le décrit.</summary>
        public struct FindEntry
        {
            public string Name;
            public bool IsDirectory;
            public FileAttributes Attributes;
            /// <summary>
            /// Built by Enumerate from the two 32-bit halves of the find record; Modified is the
            /// last-write time, converted to local time by DateTime.FromFileTime.
            /// </summary>
            public long Size;
            public DateTime Modified;
        }

        /// <summary>
        /// Field order and widths copy the native header item, so SendMessageHDItem can pass it by
        /// reference and HDM_GETITEM can write the result back into it. Reordering fields would
        /// break that.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct HDITEM
        {
            public int mask, cxy;
            public IntPtr pszText, hbm;
            public int cchTextMax, fmt;
            public IntPtr lParam;
            public int iImage, iOrder;
            public uint type;
            public IntPtr pvFilter;
            public uint state;
        }

        /// <summary>
        /// Field order copies the native list-view item, so SendMessageLVItem can hand it by
        /// reference to messages such as LVM_SETITEMSTATE, which reads state and stateMask.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LVITEM
        {
            public int mask, iItem, iSubItem, state, stateMask;
            public IntPtr pszText;
            public int cchTextMax, iImage;
            public IntPtr lParam;
            public int iIndent, iGroupId, cColumns;
            public IntPtr puColumns, piColFmt;
            public int iGroup;
        }

        /// <summary>
        /// GetWindowRect fills this in screen coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>Ressource réseau des appels WNet (mpr) : une classe, pour passer null.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public sealed class NETRESOURCE
        {
            public int dwScope, dwType, dwDisplayType, dwUsage;
            public string lpLocalName, lpRemoteName, lpComment, lpProvider;
        }

        /// <summary>
        /// The two names are inline fixed-size character buffers, so the managed layout matches the
        /// native size that FindFirstFileEx and FindNextFile fill in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            public FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
            public uint nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string cAlternateFileName;
        }

        /// <summary>
        /// pFrom and pTo are marshalled as pointers to Unicode strings. The marshaller adds one
        /// terminator after the extra \0 that callers append, which gives the double-null list.
        /// Because the struct is passed by ref, fAnyOperationsAborted is copied back after the
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom, pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        /// <summary>
        /// HDF_SORTUP and HDF_SORTDOWN belong in a header item's fmt field, which is read and
        /// written under the HDI_FORMAT mask.
        /// </summary>
        public const int WM_KEYDOWN = 0x0100, WM_CONTEXTMENU = 0x007B, LVM_SETIMAGELIST = 0x1003, LVM_GETHEADER = 0x101F,
            LVM_GETTOPINDEX = 0x1027, LVM_SETITEMSTATE = 0x102B, LVSIL_SMALL = 1, HDM_GETITEM = 0x120B, HDM_SETITEM = 0x120C,
            HDI_FORMAT = 0x0004, HDF_SORTUP = 0x0400, HDF_SORTDOWN = 0x0200;
        private const uint FO_MOVE = 1, FO_COPY = 2, FO_DELETE = 3;
        /// <summary>
        /// FOF_ALLOWUNDO sends deleted items to the Recycle Bin, and FOF_WANTNUKEWARNING warns when
        /// an item would be removed permanently instead. FOF_NOCONFIRMMKDIR lets a transfer create
        /// missing destination folders without asking.
        /// </summary>
        private const ushort FOF_ALLOWUNDO = 0x40, FOF_NOCONFIRMMKDIR = 0x200, FOF_WANTNUKEWARNING = 0x4000;
        /// <summary>
        /// KnownFolder takes this by value and passes its own copy by reference to
        /// SHGetKnownFolderPath.
        /// </summary>
        public static Guid FOLDERID_Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Uses the same SendMessageW entry point, declared again so that an HDITEM travels by
        /// reference and comes back filled after HDM_GETITEM.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessageHDItem(IntPtr hwnd, int msg, IntPtr wParam, ref HDITEM item);
        /// <summary>
        /// Same entry point again, declared for an LVITEM passed by reference.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessageLVItem(IntPtr hwnd, int msg, IntPtr wParam, ref LVITEM item);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr CreatePopupMenu();
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyMenu(IntPtr menu);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern int TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr hwnd, IntPtr tpm);
        /// <summary>
        /// The pidl returned here is allocated by the shell and is released with ILFree.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHParseDisplayName(string name, IntPtr bindCtx, out IntPtr pidl, uint sfgaoIn, out uint sfgaoOut);
        /// <summary>
        /// pidlLast points inside the pidl passed in, so ILFree on that pidl alone releases both.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHBindToParent(IntPtr pidl, ref Guid riid, out IntPtr ppv, out IntPtr pidlLast);
        [DllImport("shell32.dll")]
        public static extern int SHBindToObject(IntPtr folder, IntPtr pidl, IntPtr bindCtx, ref Guid riid, out IntPtr ppv);
        [DllImport("shell32.dll")]
        public static extern void ILFree(IntPtr pidl);
        /// <summary>
        /// Compares runs of digits by their numeric value, so "file2" sorts before "file10".
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern int StrCmpLogicalW(string a, string b);
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

        /// <summary>
        /// On failure this returns INVALID_FILE_ATTRIBUTES (all bits set), and the reason is in the
        /// last Win32 error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetFileAttributes(string path);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetFileAttributes(string path, uint attributes);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateDirectory(string path, IntPtr security);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool RemoveDirectory(string path);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DeleteFile(string path);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool MoveFileEx(string from, string to, uint flags);
        /// <summary>
        /// CopyFileEx reads cancel by reference while it copies. The progress delegate must stay
        /// referenced until the call returns, or the callback could run on a collected delegate.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CopyFileEx(string from, string to, CopyProgressRoutine progress, IntPtr data, ref int cancel, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFileEx(string name, int infoLevel, out WIN32_FIND_DATA data, int searchOp, IntPtr filter, int flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextFile(IntPtr find, out WIN32_FIND_DATA data);
        [DllImport("kernel32.dll")]
        private static extern bool FindClose(IntPtr find);

        /// <summary>
        /// Le chemin tel quel s'il tient dans MAX_PATH, sinon sa forme "\\?\C:\…" ou "\\?\UNC\serveur\partage\…".
        /// </summary>
        public static string LongPath(string path)
        {
            // 248 : la limite de CreateDirectory (MAX_PATH moins un nom 8.3).
            if (path.Length < 248 || path.StartsWith(@"\\?\")) return path;
            // The cut-off is 248 characters: a 247-character path is returned unchanged and a
            // 248-character one gets the prefix. A UNC path drops its two leading backslashes, so
            // "\\srv\share\x" becomes "\\?\UNC\srv\share\x". A drive path is only prefixed.
            return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
        }

        /// <summary>
        /// Le contenu d'un dossier, sans "." ni ".." ; un dossier illisible lève une Win32Exception
        /// (à la première lecture de la séquence).
        /// </summary>
        public static IEnumerable<FindEntry> Enumerate(string folder)
        {
            // FindExInfoBasic (1) sans nom court, FIND_FIRST_EX_LARGE_FETCH (2)
            var h = FindFirstFileEx(LongPath(Path.Combine(folder, "*")), 1, out var data, 0, IntPtr.Zero, 2);
            // The last error is read at once, before any other call can overwrite it.
            if (h == new IntPtr(-1))
            {
                var err = Marshal.GetLastWin32Error();
                if (err == 2 || err == 18) yield break; // ERROR_FILE_NOT_FOUND, ERROR_NO_MORE_FILES : dossier vide
                throw new Win32Exception(err);
            }
            // The finally closes the find handle when the loop ends, and also when the caller
            // stops enumerating early, because disposing the iterator runs it.
            try
            {
                do
                {
                    // In a do-while, continue jumps to the FindNextFile condition, so skipping "."
                    // and ".." still moves on to the next entry.
                    if (data.cFileName == "." || data.cFileName == "..") continue;
                    var attrs = (FileAttributes)data.dwFileAttributes;
                    // Example: high 1 and low 5 give a Size of 4294967301. The low FILETIME half
                    // is cast to uint first so that a value with its top bit set is not
                    // sign-extended over the high half.
                    yield return new FindEntry
                    {
                        Name = data.cFileName,
                        IsDirectory = (attrs & FileAttributes.Directory) != 0,
                        Attributes = attrs,
                        Size = (long)data.nFileSizeHigh << 32 | data.nFileSizeLow,
                        Modified = DateTime.FromFileTime((long)data.ftLastWriteTime.dwHighDateTime << 32 | (uint)data.ftLastWriteTime.dwLowDateTime)
                    };
                }
                while (FindNextFile(h, out data));
            }
            finally { FindClose(h); }
        }

        /// <summary>Chemin d'un dossier connu (FOLDERID_…), null s'il n'existe pas.</summary>
        public static string KnownFolder(Guid id)
        {
            // La chaîne est allouée par CoTaskMemAlloc, même en cas d'échec : libérée dans tous les cas.
            var hr = SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out var path);
            // 0 is S_OK. FreeCoTaskMem does nothing on IntPtr.Zero, so the finally is harmless if
            // no string came back.
            try { return hr == 0 ? Marshal.PtrToStringUni(path) : null; }
            finally { Marshal.FreeCoTaskMem(path); }
        }

        /// <summary>Supprime par le shell : vers la Corbeille, ou définitivement.</summary>
        public static void ShellDelete(IntPtr owner, IList<string> paths, bool permanent)
        {
            // Paths ["a","b"] join to "a\0b\0", and the marshalled terminator completes the list.
            // permanent sets no flags, so the shell deletes outright and shows its own
            // confirmation.
            var op = new SHFILEOPSTRUCT
            {
                hwnd = owner, wFunc = FO_DELETE, pFrom = string.Join("\0", paths) + "\0",
                fFlags = permanent ? (ushort)0 : (ushort)(FOF_ALLOWUNDO | FOF_WANTNUKEWARNING)
            };
            SHFileOperation(ref op);
        }

        /// <summary>
        /// Copie ou déplace par le shell (qui demande l'élévation si besoin) ; false en cas d'échec ou
        /// d'annulation.
        /// </summary>
        public static bool ShellTransfer(IntPtr owner, IList<string> sources, string destination, bool move)
        {
            // The destination is a single folder, double-null-terminated like the source list.
            var op = new SHFILEOPSTRUCT
            {
                hwnd = owner, wFunc = move ? FO_MOVE : FO_COPY, pFrom = string.Join("\0", sources) + "\0",
                pTo = destination + "\0", fFlags = FOF_NOCONFIRMMKDIR
            };
            // A non-zero result, or a cancel reported through fAnyOperationsAborted, both give
            // false.
            return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted;
        }
    }
}
