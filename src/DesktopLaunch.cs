using System;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Obdara
{
    /// <summary>
    /// Double-clic sur le Bureau pour ouvrir Obdara.
    ///
    /// Option explicite, désactivée par défaut : un agent inscrit au démarrage de
    /// session installe un hook souris (WH_MOUSE_LL) en écoute seule, qui ne consomme
    /// aucun clic.  Lorsqu'un double-clic gauche tombe sur la vue du Bureau
    /// (SHELLDLL_DefView\SysListView32 sous Progman ou WorkerW), on vérifie peu après
    /// s'il reste une sélection : si oui, l'Explorateur a traité le geste lui-même ;
    /// sinon, on ouvre Obdara.
    /// </summary>
    static class DesktopLaunch
    {
        public const string Argument = "--desktop";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "ObdaraDesktop";
        /// <summary>
        /// Without a Global prefix the mutex and the stop event are per session, so each signed-in
        /// user has at most one agent.
        /// </summary>
        private const string MutexName = "ObdaraDesktopAgent";
        private const string StopName = "ObdaraDesktopStop";

        /// <summary>Agent inscrit au démarrage de la session.</summary>
        public static bool Enabled
        {
            get
            {
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                    return run != null && run.GetValue(ValueName) != null;
            }
        }

        public static void Set(bool on)
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The executable path is quoted so a path with spaces stays one argument.
                if (on) run.SetValue(ValueName, "\"" + Application.ExecutablePath + "\" " + Argument);
                else run.DeleteValue(ValueName, false);
            }
            if (on) Start();
            else
            {
                // Arrêt immédiat de l'agent, pas seulement à la prochaine ouverture de session.
                EventWaitHandle stop;
                // This fails when no agent is running, and then there is nothing to stop.
                if (EventWaitHandle.TryOpenExisting(StopName, out stop))
                    using (stop) stop.Set();
            }
        }

        /// <summary>Lance l'agent tout de suite, sans attendre la prochaine ouverture de session.</summary>
        public static void Start()
        {
            Process.Start(Application.ExecutablePath, Argument)?.Dispose();
        }

        // -------------------------------------------------- agent

        /// <summary>Agent présent dans la session : hook souris compris, un seul à la fois.</summary>
        public static void RunAgent()
        {
            bool owned;
            // Only the first agent of the session owns the mutex. A later launch, such as Start()
            // while one already runs, returns at once.
            Mutex once = new Mutex(true, MutexName, out owned);
            try
            {
                if (!owned) return;
                using (EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.AutoReset, StopName))
                using (Control ui = new Control())
                {
                    // Reading Handle creates it on this thread, and the BeginInvoke issued from
                    // the pool wait below needs it.
                    IntPtr handle = ui.Handle;               // crée le handle utilisé par BeginInvoke
                    ApplicationContext app = new ApplicationContext();
                    // The stop event is waited on by a pool thread, with no timeout (-1) and only
                    // once. ExitThread is marshalled back to the thread running the loop.
                    RegisteredWaitHandle wait = ThreadPool.RegisterWaitForSingleObject(
                        stop, (s, t) => ui.BeginInvoke((Action)app.ExitThread), null, -1, true);
                    // Menu de l'icône de la zone de notification : ouvrir, ou désactiver l'agent.
                    ContextMenuStrip menu = new ContextMenuStrip();
                    menu.Items.Add(Lang.T("Ouvrir Obdara", "Open Obdara"), null,
                        delegate { Open(); });
                    // Set(false) also signals the stop event. ExitThread ends the loop without
                    // waiting for that signal.
                    menu.Items.Add(Lang.T("Désactiver le double-clic sur le Bureau", "Disable desktop double-click"), null,
                        delegate { Set(false); app.ExitThread(); });
                    NotifyIcon tray = new NotifyIcon();
                    tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                    tray.Text = Lang.T("Obdara : double-clic sur le Bureau", "Obdara: desktop double-click");
                    tray.ContextMenuStrip = menu;
                    tray.Visible = true;
                    using (tray)
                    {
                        tray.DoubleClick += delegate { Open(); };
                        IntPtr desktop = IntPtr.Zero;
                        // Delay after the second click before the selection is checked, so
                        // Explorer has already handled a double-click on an icon.
                        System.Windows.Forms.Timer check = new System.Windows.Forms.Timer { Interval = 120 };
                        try
                        {
                            check.Tick += delegate
                                {
                                    // One-shot: it stops at its first tick and the next desktop
                                    // double-click restarts it.
                                    check.Stop();            // la séquence est terminée
                                    if (NothingSelected(desktop)) Open();
                                };
                            int lastTime = 0;
                            Point lastPoint = Point.Empty;
                            HookProc proc = delegate(int code, IntPtr wParam, IntPtr lParam)
                            {
                                if (code >= 0 && wParam.ToInt32() == WM_LBUTTONDOWN)
                                {
                                    MouseHook h = (MouseHook)Marshal.PtrToStructure(lParam, typeof(MouseHook));
                                    Point at = new Point(h.X, h.Y);
                                    Size gap = SystemInformation.DoubleClickSize;
                                    // The second press must fall within the system double-click
                                    // time (milliseconds) and rectangle of the first.
                                    bool second = lastTime != 0
                                        && h.Time - lastTime <= SystemInformation.DoubleClickTime
                                        && Math.Abs(at.X - lastPoint.X) <= gap.Width
                                        && Math.Abs(at.Y - lastPoint.Y) <= gap.Height;
                                    // Resetting to 0 after a pair keeps a triple click from
                                    // counting as two double-clicks. 0 also means there was no
                                    // earlier press.
                                    lastTime = second ? 0 : h.Time;
                                    lastPoint = at;
                                    // desktop is captured here and read later by the timer tick.
                                    if (second && (desktop = DesktopAt(at)) != IntPtr.Zero)
                                        check.Start();
                                }
                                // The next hook's result is always returned, so no click is ever
                                // swallowed.
                                return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
                            };
                            // A low-level hook is called on this thread and only while it pumps
                            // messages, which Application.Run does below.
                            IntPtr hook = SetWindowsHookEx(WH_MOUSE_LL, proc, GetModuleHandle(null), 0);
                            // Without a hook there is nothing to do. The enclosing blocks still
                            // dispose the timer, icon, event and mutex.
                            if (hook == IntPtr.Zero) return;
                            // KeepAlive keeps the delegate reachable until after unhooking,
                            // because native code holds only a pointer to it. Unregistering waits
                            // for a stop callback already running, whose BeginInvoke needs ui
                            // alive. Hiding the icon removes it from the notification area at once.
                            try { Application.Run(app); }
                            finally
                            {
                                UnhookWindowsHookEx(hook); GC.KeepAlive(proc);
                                using (ManualResetEvent done = new ManualResetEvent(false)) { wait.Unregister(done); done.WaitOne(); }
                                tray.Visible = false;
                            }
                        }
                        finally { check.Dispose(); }
                    }
                }
            }
            finally { once.Close(); }
        }

        /// <summary>Fenêtre de Bureau visée, ou 0 ; vaut en temps réel, le Bureau pouvant être recréé.</summary>
        private static IntPtr DesktopAt(Point p)
        {
            IntPtr window = WindowFromPoint(p);
            // A click may land on the list view or directly on its SHELLDLL_DefView. Both are
            // accepted, but the window under the point is what gets returned.
            IntPtr view = ClassOf(window) == "SysListView32" ? GetParent(window) : window;
            if (ClassOf(view) != "SHELLDLL_DefView") return IntPtr.Zero;
            string owner = ClassOf(GetAncestor(view, 2));     // GA_ROOT : Progman ou WorkerW
            return owner == "Progman" || owner == "WorkerW" ? window : IntPtr.Zero;
        }

        /// <summary>Vrai si la vue du Bureau n'a aucun élément sélectionné.</summary>
        private static bool NothingSelected(IntPtr window)
        {
            // Any window other than the list view has no selection to query, so it counts as
            // empty.
            return ClassOf(window) != "SysListView32"
                || Native.SendMessage(window, 0x1032, IntPtr.Zero, IntPtr.Zero).ToInt32() == 0;  // LVM_GETSELECTEDCOUNT
        }

        /// <summary>Réutilise une fenêtre déjà ouverte plutôt que d'en lancer une autre.</summary>
        private static void Open()
        {
            using (Process self = Process.GetCurrentProcess())
                foreach (Process p in Process.GetProcessesByName(self.ProcessName))
                    using (p)
                    {
                        // The agent itself is skipped by Id. A process without a main window
                        // cannot be brought forward, so it is passed over.
                        if (p.Id == self.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                        SwitchToThisWindow(p.MainWindowHandle, true);
                        return;
                    }
            // Errors are reported rather than thrown, since this runs from menu, icon and timer
            // handlers.
            try { Process.Start(Application.ExecutablePath)?.Dispose(); }
            catch (Exception ex) { Program.Report(ex); }
        }

        private static string ClassOf(IntPtr w)
        {
            StringBuilder buf = new StringBuilder(64);
            // A zero handle or a failed call gives "", which matches none of the class names
            // compared.
            return w == IntPtr.Zero || GetClassName(w, buf, buf.Capacity) <= 0 ? "" : buf.ToString();
        }

        // -------------------------------------------------- API

        private const int WH_MOUSE_LL = 14;
        private const int WM_LBUTTONDOWN = 0x0201;

        private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Field order follows MSLLHOOKSTRUCT (point, mouse data, flags, time, extra info), as
        /// PtrToStructure reads it in sequence.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MouseHook
        {
            public int X, Y, Data, Flags, Time;
            public IntPtr Extra;
        }
        [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int id, HookProc proc,
            IntPtr module, uint thread);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code,
            IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point p);
        [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr w);
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr w, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr w, StringBuilder name, int max);
        [DllImport("user32.dll")] private static extern void SwitchToThisWindow(IntPtr w, bool altTab);
    }
}
