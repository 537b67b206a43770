/*
 * Checks the SSH terminal control against the shared sshd fixture, and checks the terminal
 * emulator on its own. Screen reads the private cell grid through reflection and flattens it into
 * text lines. WaitFor pumps the UI until some text appears. Type calls the private Emit as if keys
 * were pressed. Open docks a terminal into a form, shows the form and then starts the session.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Obdara.Tests
{
    /// <summary>
    /// Joining the "sshd" collection makes xUnit pass its single SshServer to the constructor.
    /// </summary>
    [Collection("sshd")]
    public class SshTests
    {
        private readonly SshServer _server;
        public SshTests(SshServer server) { _server = server; }

        // Texte de l'écran du terminal (ses cellules sont privées)
        static string Screen(TerminalControl t)
        {
            // _scr is an array of row arrays. The element type of its element type is the cell
            // type, whose Ch field holds the character.
            var rows = (Array)typeof(TerminalControl).GetField("_scr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(t);
            var ch = rows.GetType().GetElementType().GetElementType().GetField("Ch");
            return string.Join("\n", rows.Cast<Array>().Select(r => new string(r.Cast<object>().Select(c => (char)ch.GetValue(c)).ToArray())));
        }

        static string WaitFor(TerminalControl t, string text)
        {
            // Waits at most 600 × 25 ms, about 15 s. The screen is returned even on timeout, so
            // the failing assertion shows what was there.
            for (int i = 0; i < 600 && !Screen(t).Contains(text); i++) { Application.DoEvents(); Thread.Sleep(25); }
            return Screen(t);
        }

        static void Type(TerminalControl t, string keys) =>
            typeof(TerminalControl).GetMethod("Emit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(t, new object[] { keys });

        static string Ended => Lang.T("[Session SSH terminée]", "[SSH session ended]");

        SshTerminal Open(Form form, string address)
        {
            var ssh = new SshTerminal(SftpAddress.Parse(address, "ssh"), "") { Dock = DockStyle.Fill };
            form.Controls.Add(ssh);
            form.Show();
            ssh.Start();
            return ssh;
        }

        [Fact]
        public void TerminalRunsACommandOnTheServer()
        {
            using (var form = new Form { Width = 700, Height = 400 })
            {
                var ssh = Open(form, _server.Address("ssh"));
                // The width changes after the session has started. Cols and Rows are read after
                // the resize, so tput must report the new grid.
                form.Width = 500;   // la pseudo-console suit la grille du terminal
                // The typed line holds $((6*7)), not 42, so finding "obdara42" proves the remote
                // shell ran the command instead of just echoing the keys.
                Type(ssh.Terminal, "echo obdara$((6*7)) $(tput cols)x$(tput lines)\r");
                var expected = "obdara42 " + ssh.Terminal.Cols + "x" + ssh.Terminal.Rows;
                Assert.Contains(expected, WaitFor(ssh.Terminal, expected));
                Type(ssh.Terminal, "exit\r");
                Assert.Contains(Ended, WaitFor(ssh.Terminal, Ended));
            }
        }

        [Fact]
        public void TerminalKeepsItsCursorThroughKeyboardModesAndTheAltScreen()
        {
            using (var t = new TerminalControl())
            {
                // CSI > … u et CSI ? u (protocole clavier) ne restaurent pas le curseur
                t.Feed(Encoding.ASCII.GetBytes("ab\x1b[>1u\x1b[?uc"));
                // Neither keyboard-protocol sequence may move the cursor, so 'c' lands right after
                // "ab".
                Assert.StartsWith("abc", Screen(t));
                // curseur sauvé en bas à droite, écran alterné, grille rétrécie, retour : il reste dans la grille
                t.Feed(Encoding.ASCII.GetBytes("\x1b[24;80H\x1b[?1049h"));
                t.SetSize(40, 10);
                t.Feed(Encoding.ASCII.GetBytes("\x1b[?1049lx"));
                Assert.EndsWith("x", Screen(t));
            }
        }

        [Fact]
        public void TerminalShowsWhySshFails()
        {
            using (var form = new Form())
            {
                // Nothing listens on loopback port 1, so ssh's own refusal message must appear
                // before the end marker.
                var ssh = Open(form, "ssh://127.0.0.1:1");
                var screen = WaitFor(ssh.Terminal, Ended);
                Assert.Contains("Connection refused", screen);
            }
        }
    }
}
