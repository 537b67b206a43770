/*
 * Shows the Windows shell context menu for a set of paths or for a folder's background, then runs
 * the command chosen. Both entry points turn paths into PIDLs, bind to a parent IShellFolder and
 * ask it for an IContextMenu, then pass it to Run. Run fills a native popup menu and tracks it
 * while this NativeWindow is attached to the owner's handle. It then either gives the verb name to
 * VerbHandler or invokes the command through the shell. While the menu is open, WndProc forwards
 * draw and submenu messages to IContextMenu3 or IContextMenu2, and _cm2/_cm3 hold them for the
 * length of one Run call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Obdara
{
    /// <summary>Menu contextuel shell complet (IContextMenu) : apparence, sous-menus et verbes
    /// natifs du poste - copier/coller, partage, 7-Zip, applications du fichier - comme dans un
    /// Explorateur.</summary>
    internal sealed class ShellContextMenu : NativeWindow
    {
        private static Guid IID_IShellFolder = new Guid("000214E6-0000-0000-C000-000000000046");
        private static Guid IID_IContextMenu = new Guid("000214e4-0000-0000-c000-000000000046");
        /// <summary>
        /// The menu gets ids from CMD_FIRST to CMD_LAST. Starting at 1 keeps 0 free to mean that
        /// nothing was chosen.
        /// </summary>
        private const uint CMD_FIRST = 1, CMD_LAST = 0x7FFF;
        private const uint CMF_NORMAL = 0, CMF_EXPLORE = 0x4, CMF_CANRENAME = 0x10, CMF_EXTENDEDVERBS = 0x100;
        private const uint GCS_VERBW = 4;
        private const uint CMIC_MASK_UNICODE = 0x4000, CMIC_MASK_PTINVOKE = 0x20000000,
                           CMIC_MASK_SHIFT_DOWN = 0x10000000, CMIC_MASK_CONTROL_DOWN = 0x40000000;
        private const int WM_DRAWITEM = 0x2B, WM_MEASUREITEM = 0x2C, WM_INITMENUPOPUP = 0x117, WM_MENUCHAR = 0x120;

        /// <summary>
        /// Set in Run and cleared in its finally block, so WndProc forwards only while a menu is
        /// open.
        /// </summary>
        private IContextMenu2 _cm2;
        private IContextMenu3 _cm3;
        /// <summary>Appelé avant l'invocation avec le verbe choisi ; si elle renvoie true, le
        /// verbe est traité par l'application (renommer inline, etc.) et le menu shell s'efface.</summary>
        public Func<string, bool> VerbHandler;

        /// <summary>Affiche le menu pour une sélection de fichiers/dossiers.</summary>
        public void ShowForItems(IWin32Window owner, string folder, IList<string> paths, Point screenPt)
        {
            // Each absolute PIDL goes in abs so the finally block frees it. The child pointers
            // from SHBindToParent are not freed on their own.
            var abs = new List<IntPtr>();
            IntPtr folderPtr = IntPtr.Zero;
            try
            {
                var childPidls = new List<IntPtr>();
                foreach (string p in paths)
                {
                    IntPtr pidl; uint attrs;
                    // Paths that fail to parse are skipped without notice.
                    if (Native.SHParseDisplayName(p, IntPtr.Zero, out pidl, 0, out attrs) == 0 && pidl != IntPtr.Zero)
                    {
                        abs.Add(pidl);
                        IntPtr shf, child;
                        if (Native.SHBindToParent(pidl, ref IID_IShellFolder, out shf, out child) == 0)
                        {
                            // The first parent folder is kept and any later parent reference is
                            // released, so the menu is asked of the first folder found.
                            if (folderPtr == IntPtr.Zero) folderPtr = shf; else Marshal.Release(shf);
                            childPidls.Add(child);
                        }
                    }
                }
                // With nothing bound, no menu is shown, and the finally block still frees what was
                // parsed.
                if (folderPtr == IntPtr.Zero || childPidls.Count == 0) return;
                var iface = (IShellFolder)Marshal.GetObjectForIUnknown(folderPtr);
                IntPtr cmPtr;
                int hr = iface.GetUIObjectOf(owner.Handle, (uint)childPidls.Count, childPidls.ToArray(), ref IID_IContextMenu, IntPtr.Zero, out cmPtr);
                // Releases the wrapper's reference only; the raw folderPtr reference is released
                // in the finally block.
                Marshal.ReleaseComObject(iface);
                if (hr != 0 || cmPtr == IntPtr.Zero) return;
                // CMF_CANRENAME lets the item menu offer rename, which VerbHandler can then take
                // over.
                Run(owner, cmPtr, folder, screenPt, CMF_EXPLORE | CMF_CANRENAME);
            }
            finally
            {
                if (folderPtr != IntPtr.Zero) Marshal.Release(folderPtr);
                foreach (IntPtr p in abs) Native.ILFree(p);
            }
        }

        /// <summary>Affiche le menu pour l'arrière-plan de la vue (avec Coller...).</summary>
        public void ShowForBackground(IWin32Window owner, string folder, Point screenPt)
        {
            IntPtr absPidl = IntPtr.Zero, folderPtr = IntPtr.Zero;
            try
            {
                uint attrs;
                // The background menu comes from the folder itself. CreateViewObject is asked
                // rather than GetUIObjectOf.
                int hr = Native.SHParseDisplayName(folder, IntPtr.Zero, out absPidl, 0, out attrs);
                if (hr != 0) return;
                hr = Native.SHBindToObject(IntPtr.Zero, absPidl, IntPtr.Zero, ref IID_IShellFolder, out folderPtr);
                if (hr != 0) return;
                var iface = (IShellFolder)Marshal.GetObjectForIUnknown(folderPtr);
                IntPtr cmPtr;
                hr = iface.CreateViewObject(owner.Handle, ref IID_IContextMenu, out cmPtr);
                Marshal.ReleaseComObject(iface);
                if (hr != 0 || cmPtr == IntPtr.Zero) return;
                Run(owner, cmPtr, folder, screenPt, CMF_NORMAL | CMF_EXPLORE);
            }
            finally
            {
                if (folderPtr != IntPtr.Zero) Marshal.Release(folderPtr);
                if (absPidl != IntPtr.Zero) Native.ILFree(absPidl);
            }
        }

        private void Run(IWin32Window owner, IntPtr cmPtr, string folder, Point pt, uint extraFlags)
        {
            // The wrapper holds its own reference, so the raw pointer is released at once. The
            // last release is ReleaseComObject in the finally block.
            object cmObj = Marshal.GetObjectForIUnknown(cmPtr);
            Marshal.Release(cmPtr);
            var cm = cmObj as IContextMenu;
            _cm2 = cmObj as IContextMenu2;
            _cm3 = cmObj as IContextMenu3;
            IntPtr menu = Native.CreatePopupMenu();
            try
            {
                uint flags = CMF_NORMAL | extraFlags;
                // Holding Shift when the menu opens adds the extended verbs.
                if ((Control.ModifierKeys & Keys.Shift) != 0) flags |= CMF_EXTENDEDVERBS;
                cm.QueryContextMenu(menu, 0, CMD_FIRST, CMD_LAST, flags);
                // Attaching to the owner's handle routes menu messages through WndProc during
                // tracking. ReleaseHandle runs even if tracking throws.
                AssignHandle(owner.Handle);
                int cmd;
                try { cmd = Native.TrackPopupMenuEx(menu, 0x0002 | 0x100, pt.X, pt.Y, owner.Handle, IntPtr.Zero); }
                finally { ReleaseHandle(); }
                // Zero or less means the menu was dismissed.
                if (cmd <= 0) return;
                // Shell ids are offset by CMD_FIRST; for example, a returned 5 becomes id 4.
                uint id = (uint)cmd - CMD_FIRST;
                // nom du verbe (ex. "rename") pour permettre le renommage inline par l'application
                string verb = null;
                try
                {
                    var sb = new StringBuilder(256);
                    // The canonical verb is read into a 256-character buffer. A failed call or an
                    // exception leaves verb null, and the command is then invoked normally.
                    if (cm.GetCommandString(new UIntPtr(id), GCS_VERBW, IntPtr.Zero, sb, sb.Capacity) == 0)
                        verb = sb.ToString();
                }
                catch { }
                // The handler gets the verb in lower case. Returning true means the app has dealt
                // with it, so the shell command is not invoked.
                if (verb != null && VerbHandler != null && VerbHandler(verb.ToLowerInvariant())) return;

                // Modifiers are read again after the menu closes and passed on as Control and
                // Shift flags.
                var mods = Control.ModifierKeys;
                var ici = new CMINVOKECOMMANDINFOEX();
                ici.cbSize = Marshal.SizeOf(typeof(CMINVOKECOMMANDINFOEX));
                ici.fMask = CMIC_MASK_UNICODE | CMIC_MASK_PTINVOKE |
                            ((mods & Keys.Control) != 0 ? CMIC_MASK_CONTROL_DOWN : 0) |
                            ((mods & Keys.Shift) != 0 ? CMIC_MASK_SHIFT_DOWN : 0);
                ici.hwnd = owner.Handle;
                // The command is passed by its numeric id in both verb fields, not by name.
                ici.lpVerb = (IntPtr)id; ici.lpVerbW = (IntPtr)id;
                ici.lpDirectory = folder; ici.lpDirectoryW = folder;
                ici.nShow = 1;             // SW_SHOWNORMAL
                ici.ptInvoke = new POINT { X = pt.X, Y = pt.Y };
                cm.InvokeCommand(ref ici);
            }
            catch (Exception ex)
            {
                // Any failure in building, tracking or invoking ends in a warning box; the cleanup
                // below still runs.
                MessageBox.Show(owner, ex.Message, "Obdara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Native.DestroyMenu(menu);
                // Cleared before the menu object is released, so late messages fall through to
                // base.
                _cm2 = null; _cm3 = null;
                Marshal.ReleaseComObject(cmObj);
            }
        }

        // Les sous-menus shell (Envoyer vers, etc.) passent par cette fenêtre transitoire.
        protected override void WndProc(ref Message m)
        {
            // IContextMenu3 is tried first, since only HandleMenuMsg2 takes WM_MENUCHAR and
            // returns a result.
            if (_cm3 != null && (m.Msg == WM_MENUCHAR || m.Msg == WM_INITMENUPOPUP || m.Msg == WM_DRAWITEM || m.Msg == WM_MEASUREITEM))
            {
                IntPtr res;
                if (_cm3.HandleMenuMsg2(m.Msg, m.WParam, m.LParam, out res) == 0)
                {
                    // WM_MENUCHAR returns the handler's value, WM_INITMENUPOPUP returns 0, and
                    // draw and measure return 1.
                    m.Result = m.Msg == WM_MENUCHAR ? res : (m.Msg == WM_INITMENUPOPUP ? IntPtr.Zero : (IntPtr)1);
                    return;
                }
            }
            else if (_cm2 != null && (m.Msg == WM_INITMENUPOPUP || m.Msg == WM_DRAWITEM || m.Msg == WM_MEASUREITEM))
            {
                if (_cm2.HandleMenuMsg(m.Msg, m.WParam, m.LParam) == 0)
                {
                    m.Result = m.Msg == WM_INITMENUPOPUP ? IntPtr.Zero : (IntPtr)1;
                    return;
                }
            }
            // Messages the handlers leave, or any message when no menu is open, go to the default
            // processing.
            base.WndProc(ref m);
        }
    }
}
