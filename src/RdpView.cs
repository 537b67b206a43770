/*
 * Embeds the Windows Remote Desktop ActiveX control in a panel, sets it up from an address and
 * password, and connects when Start is called. After a successful Start, a one-second timer polls
 * the control's Connected value and raises Disconnected once it reads zero. Size changes after
 * Start are debounced through a 600 ms timer, which asks the live session to match the panel size.
 * Dispose stops both timers and disconnects a session that is still live.
 */
using System;
using System.Windows.Forms;

namespace Obdara
{
    // Hosts the Windows RDP ActiveX control (mstscax.dll).
    internal sealed class RdpView : Panel
    {
        /// <summary>
        /// AxHost's constructors are protected, so a subclass is needed to build the host from a
        /// CLSID string.
        /// </summary>
        private sealed class Host : AxHost
        {
            public Host(string clsid) : base(clsid) { }
        }

        private readonly Host _ax;
        private readonly SftpAddress _address;
        private readonly string _password;
        private readonly System.Windows.Forms.Timer _poll = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly System.Windows.Forms.Timer _resize = new System.Windows.Forms.Timer { Interval = 600 };
        private bool _started;

        public event Action Disconnected;

        public RdpView(SftpAddress address, string password)
        {
            Type t = Type.GetTypeFromProgID("MsTscAx.MsTscAx");
            if (t == null) throw new InvalidOperationException(Lang.T("Le client RDP de Windows (mstscax.dll) est introuvable.", "The Windows RDP client (mstscax.dll) was not found."));
            _address = address;
            _password = password;
            BackColor = Ui.Back;
            // The "B" format gives the braced GUID form that AxHost takes as its CLSID.
            _ax = new Host(t.GUID.ToString("B")) { Dock = DockStyle.Fill };
            Controls.Add(_ax);

            _poll.Tick += delegate
            {
                // State also returns 0 when reading the control fails, so an error stops polling
                // and raises Disconnected just as a dropped session does.
                if (State() == 0)
                {
                    _poll.Stop();
                    if (Disconnected != null) Disconnected();
                }
            };
            // Each SizeChanged restarts this timer, so only the size left after 600 ms of quiet is
            // sent, once per burst.
            _resize.Tick += delegate
            {
                _resize.Stop();
                // Skipped while minimized, so the session is not shrunk to the 200-pixel floor.
                if (FindForm() != null && FindForm().WindowState == FormWindowState.Minimized) return;
                try
                {
                    dynamic ocx = _ax.GetOcx();
                    // Each side is clamped to at least 200; for example 150x900 sends 200x900. The
                    // trailing 100s are the desktop and device scale percentages.
                    ocx.UpdateSessionDisplaySettings((uint)Math.Max(200, ClientSize.Width), (uint)Math.Max(200, ClientSize.Height),
                                                     0u, 0u, 0u, 100u, 100u);
                }
                catch { /* not connected yet, or UpdateSessionDisplaySettings unsupported: ignore */ }
            };
            SizeChanged += delegate
            {
                // Before Start there is no session, and the first size comes from DesktopWidth and
                // DesktopHeight.
                if (!_started) return;
                _resize.Stop();
                _resize.Start();
            };
        }

        private int State()
        {
            try { dynamic ocx = _ax.GetOcx(); return (short)ocx.Connected; }
            catch { return 0; }
        }

        public void Start()
        {
            // Swallows the failure of an optional setting, so a control version that lacks it
            // still connects.
            void Try(Action set)
            {
                try { set(); }
                catch { }
            }

            try
            {
                dynamic ocx = _ax.GetOcx();
                ocx.Server = _address.Host;
                if (_address.User.Length > 0) ocx.UserName = _address.User;
                if (_address.Port != 0) ocx.AdvancedSettings2.RDPPort = _address.Port;

                // Not wrapped in Try: a failure here aborts the connection through the catch
                // below.
                ocx.AdvancedSettings9.AuthenticationLevel = 2;                 // 2 = connect and warn on a certificate that cannot be verified
                Try(delegate { ocx.AdvancedSettings9.EnableCredSspSupport = true; });   // Windows Vista and later; harmless elsewhere
                Try(delegate { ocx.AdvancedSettings2.SmartSizing = true; });            // scale the picture to the view
                Try(delegate { ocx.ColorDepth = 32; });                        // 32 bits per pixel
                Try(delegate { ocx.AdvancedSettings9.RedirectClipboard = true; });      // share the clipboard with the session
                Try(delegate { ocx.SecuredSettings2.KeyboardHookMode = 1; });           // Windows keys and shortcuts reach the remote session
                // The initial desktop is at least 640x480, whatever the panel size.
                Try(delegate { ocx.DesktopWidth = Math.Max(640, ClientSize.Width); });
                Try(delegate { ocx.DesktopHeight = Math.Max(480, ClientSize.Height); });
                if (_password.Length > 0) ((IMsTscNonScriptable)_ax.GetOcx()).ClearTextPassword = _password;

                ocx.Connect();
                // Set only after Connect succeeds; this enables resize handling.
                _started = true;
                _poll.Start();
                _ax.Focus();
            }
            catch (Exception e)
            {
                // Raising Disconnected on failure lets the owner treat a failed start like a lost
                // session.
                MessageBox.Show(FindForm(), e.Message, "RDP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (Disconnected != null) Disconnected();
            }
        }

        public void FocusRemote() { _ax.Focus(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _poll.Dispose();
                _resize.Dispose();
                // Disconnect is called only while State is non-zero, and errors are ignored during
                // teardown.
                try { if (State() != 0) { dynamic ocx = _ax.GetOcx(); ocx.Disconnect(); } } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
