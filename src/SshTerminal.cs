using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Obdara
{
    /// <summary>Terminal SSH : ssh d'OpenSSH dans la pseudo-console, affiché par TerminalControl.</summary>
    sealed class SshTerminal : UserControl
    {
        private readonly SftpAddress _address;
        private readonly string _password;
        private Pty _pty;

        public TerminalControl Terminal { get; } = new TerminalControl { Dock = DockStyle.Fill };

        public SshTerminal(SftpAddress address, string password)
        {
            _address = address;
            _password = password ?? "";
            Controls.Add(Terminal);
        }

        /// <summary>Lance ssh à la taille du terminal.</summary>
        public void Start()
        {
            // Le dossier OpenSSH du système d'abord, comme pour sftp
            var ssh = Path.Combine(Environment.SystemDirectory, "OpenSSH\\ssh.exe");
            bool password = _password.Length > 0;
            // Le mot de passe passe par AskPass, dans l'environnement hérité par ssh le temps du lancement
            if (password)
                SftpClient.AskPassEnvironment(Environment.SetEnvironmentVariable, Application.ExecutablePath, _password);
            try
            {
                _pty = Pty.Start("\"" + (File.Exists(ssh) ? ssh : "ssh") + "\" " + _address.SshArguments(password),
                    Terminal.Cols, Terminal.Rows);
            }
            catch (Exception x)
            {
                Terminal.Feed(Encoding.UTF8.GetBytes(x.Message + "\r\n"));
                return;
            }
            finally
            {
                if (password) SftpClient.AskPassEnvironment((k, v) => Environment.SetEnvironmentVariable(k, null), null, null);
            }
            _pty.Data += Terminal.Feed;
            _pty.Exited += () => Terminal.Feed(Encoding.UTF8.GetBytes(
                Lang.T("\r\n[Session SSH terminée]\r\n", "\r\n[SSH session ended]\r\n")));
            Terminal.Send += _pty.Write;
            Terminal.GridChanged += _pty.Resize;
            _pty.Run();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _pty?.Dispose();
            base.Dispose(disposing);
        }
    }
}
