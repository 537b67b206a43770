/*
 * Starts a private sshd on a free loopback port for the SSH tests, with throwaway ed25519 keys and
 * its config in a temporary folder. nss_wrapper makes the ssh client take that folder as its home,
 * so it logs in with the generated key and skips host key checks. xUnit builds one instance for
 * the "sshd" collection. The constructor finishes keys, config and the port wait before any test
 * runs. Dispose clears the environment variables, stops the daemon and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Obdara.Tests
{
    /// <summary>Un sshd de Debian sur un port local, clés jetables dans un dossier temporaire.
    /// Le dossier personnel d'OpenSSH (clé, config) est pris dans ce dossier par nss_wrapper.</summary>
    public sealed class SshServer : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form keeps the folder name unique per run.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "obdara-sshd-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process _sshd;

        public SshServer()
        {
            var ssh = Path.Combine(Dir, "home", ".ssh");
            Directory.CreateDirectory(ssh);
            Directory.CreateDirectory("/run/sshd");
            Run("ssh-keygen", "-q -t ed25519 -N \"\" -f " + Dir + "/host");
            Run("ssh-keygen", "-q -t ed25519 -N \"\" -f " + ssh + "/id_ed25519");
            // Known hosts go to /dev/null, so the host key generated anew each run is never
            // compared with a stored one.
            File.WriteAllText(ssh + "/config", "Host *\n StrictHostKeyChecking no\n UserKnownHostsFile /dev/null\n LogLevel ERROR\n");
            // Copies the current user's passwd line with its home field (index 5) moved into the
            // temporary folder. First throws if the user has no line in /etc/passwd.
            var me = File.ReadLines("/etc/passwd").Select(l => l.Split(':')).First(f => f[0] == Environment.UserName);
            me[5] = Path.Combine(Dir, "home");
            File.WriteAllText(Dir + "/passwd", string.Join(":", me) + "\n");
            // AuthorizedKeysFile points at the client's own public key, so the one key pair serves
            // both sides.
            File.WriteAllText(Dir + "/sshd_config", "ListenAddress 127.0.0.1\nHostKey " + Dir + "/host\nAuthorizedKeysFile "
                + ssh + "/id_ed25519.pub\nStrictModes no\nUsePAM no\nPidFile " + Dir + "/sshd.pid\nSubsystem sftp internal-sftp\n");
            // Binding to port 0 lets the system pick a free port, which is released again for sshd
            // to take.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", "-D -f " + Dir + "/sshd_config -p " + Port)
                { UseShellExecute = false });
            // Polls up to 100 times, 50 ms apart (about 5 s), until sshd accepts a connection. If
            // it never does, the loop simply ends.
            for (int i = 0; i < 100; i++, Thread.Sleep(50))
                try { new TcpClient("127.0.0.1", Port).Close(); break; } catch (SocketException) { }
            // Set only after sshd has started, so the daemon runs without the preload. Processes
            // started later, such as ssh, inherit them.
            Environment.SetEnvironmentVariable("LD_PRELOAD", "libnss_wrapper.so");
            Environment.SetEnvironmentVariable("NSS_WRAPPER_PASSWD", Dir + "/passwd");
            Environment.SetEnvironmentVariable("NSS_WRAPPER_GROUP", "/etc/group");
            // Sans nss_wrapper, OpenSSH lirait /root/.ssh et les tests attendraient une boîte d'erreur
            using (var p = Process.Start(new ProcessStartInfo("ssh", "-G 127.0.0.1") { UseShellExecute = false, RedirectStandardOutput = true }))
                if (!p.StandardOutput.ReadToEnd().Contains("userknownhostsfile /dev/null"))
                    throw new InvalidOperationException("apt-get install libnss-wrapper: OpenSSH takes its home folder from the passwd file");
        }

        public string Address(string scheme, string folder = "") => scheme + "://127.0.0.1:" + Port + folder;

        static void Run(string program, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false })) p.WaitForExit();
        }

        public void Dispose()
        {
            // Clearing these keeps later processes started by the test run from loading
            // nss_wrapper.
            foreach (var v in new[] { "LD_PRELOAD", "NSS_WRAPPER_PASSWD", "NSS_WRAPPER_GROUP" })
                Environment.SetEnvironmentVariable(v, null);
            // Errors are swallowed so the folder is still deleted when sshd has already exited.
            try { _sshd.Kill(); _sshd.WaitForExit(); } catch { }
            Directory.Delete(Dir, true);
        }
    }

    [CollectionDefinition("sshd")]
    public sealed class SshdCollection : ICollectionFixture<SshServer> { }
}
