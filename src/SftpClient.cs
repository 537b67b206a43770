/*
 * Runs OpenSSH's sftp program once per operation: the commands go in as a batch on standard input,
 * and the output is parsed. Listing, folder creation, rename, delete, download and upload all
 * build command lines with Quote and Join and pass them to Run. Run sets up the AskPass
 * environment so the program can answer ssh's password prompt, and it turns a non-zero exit into
 * an IOException carrying sftp's error text. Address, Password, Program and AskPassProgram must be
 * set before any call, and cancelling the token kills the running process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obdara
{
    /// <summary>Client SFTP : chaque opération lance le programme sftp d'OpenSSH avec ses
    /// commandes en mode batch ; une erreur de sftp devient une exception portant son message.</summary>
    sealed class SftpClient
    {
        public SftpAddress Address;
        public string Password, Program, AskPassProgram;

        // Ligne de « ls -lan » : droits, liens, propriétaire, groupe, taille, date, nom
        static readonly Regex Line = new Regex(@"^(\S)\S{9}\S*\s+\S+\s+\S+\s+\S+\s+(\d+)\s+(\w{3} +\d+ +[\d:]+) (.*)$");

        /// <summary>
        /// Join("/", "a") gives "/a"; Join("/home", "a") gives "/home/a".
        /// </summary>
        public static string Join(string folder, string name) => folder.EndsWith("/") ? folder + name : folder + "/" + name;

        /// <summary>Variables d'environnement qui font répondre Obdara (AskPass) aux questions d'OpenSSH.</summary>
        internal static void AskPassEnvironment(Action<string, string> set, string program, string password)
        {
            set("SSH_ASKPASS", program);
            set("SSH_ASKPASS_REQUIRE", "force");
            set("OBDARA_ASKPASS", "1");
            set(AskPass.PasswordVariable, string.IsNullOrEmpty(password) ? null : password);
        }

        public (string Folder, List<SftpItem> Items) List(string folder, CancellationToken ct)
        {
            // An empty folder leaves an empty batch line instead of a cd. The pwd reply gives the
            // folder sftp actually reached, which is returned so callers get the resolved path.
            var lines = Run(new[] { folder.Length > 0 ? "cd " + Quote(folder) : "", "pwd", "ls -lan" }, ct).Split('\n');
            var items = new List<SftpItem>();
            foreach (var l in lines)
            {
                var m = Line.Match(l.TrimEnd('\r'));
                // Lines that do not fit the pattern, such as pwd's answer or other text in the
                // output, are skipped.
                if (!m.Success || m.Groups[4].Value == "." || m.Groups[4].Value == "..") continue;
                // The first permission character gives the type: "d" for a folder, "l" for a link.
                // Date keeps sftp's own text, such as "Jan 5 12:30".
                items.Add(new SftpItem { Name = m.Groups[4].Value, Size = long.Parse(m.Groups[2].Value), Date = m.Groups[3].Value,
                    IsDir = m.Groups[1].Value == "d", IsLink = m.Groups[1].Value == "l" });
            }
            const string pwd = "Remote working directory: ";
            // First throws if no pwd line came back.
            return (lines.First(l => l.StartsWith(pwd)).Substring(pwd.Length).TrimEnd('\r'), items);
        }

        public void MakeFolder(string folder, string name, CancellationToken ct) => Run(new[] { "mkdir " + Quote(Join(folder, name)) }, ct);

        public void Rename(string folder, string name, string newName, CancellationToken ct) =>
            Run(new[] { "rename " + Quote(Join(folder, name)) + " " + Quote(Join(folder, newName)) }, ct);

        public void Delete(string folder, List<SftpItem> items, CancellationToken ct)
        {
            var commands = new List<string>();
            Collect(folder, items, commands, ct);
            Run(commands, ct);
        }

        // Les dossiers sont vidés d'abord, leur contenu listé un niveau après l'autre
        void Collect(string folder, List<SftpItem> items, List<string> commands, CancellationToken ct)
        {
            // Each subfolder is listed with its own sftp run before its rmdir is queued. So for
            // a/b/f the commands come out as rm a/b/f, rmdir a/b, rmdir a, and all of them then
            // run in one batch.
            foreach (var it in items)
            {
                var path = Join(folder, it.Name);
                if (!it.IsDir) { commands.Add("rm " + Quote(path)); continue; }
                Collect(path, List(path, ct).Items, commands, ct);
                commands.Add("rmdir " + Quote(path));
            }
        }

        public void Download(string folder, List<string> names, string target, CancellationToken ct) =>
            Run(names.Select(n => "get -r " + Quote(Join(folder, n)) + " " + Quote(Local(target))), ct);

        /// <summary>
        /// The trailing backslash is trimmed so that "C:\dir\" uploads as "C:/dir" and not as a
        /// path ending in an empty name.
        /// </summary>
        public void Upload(string folder, string[] paths, CancellationToken ct) =>
            Run(paths.Select(p => "put -r " + Quote(Local(p.TrimEnd('\\'))) + " " + Quote(folder)), ct);

        // sftp lit \ comme un échappement : les chemins locaux passent avec des /
        static string Local(string path) => path.Replace('\\', '/');

        /// <summary>
        /// Backslashes are doubled and quotes escaped, so a"b becomes "a\"b".
        /// </summary>
        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>Lance sftp avec ces commandes ; s'arrête à la première erreur.</summary>
        string Run(IEnumerable<string> commands, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // BatchMode=no en premier : ssh garde la première valeur, -b n'empêche donc pas AskPass
            var si = new ProcessStartInfo(Program, (string.IsNullOrEmpty(Password) ? "" : "-oNumberOfPasswordPrompts=1 ")
                + "-oBatchMode=no -b - " + (Address.Port == 0 ? "" : "-P " + Address.Port + " ") + Address.Destination)
            {
                // Redirecting the streams needs UseShellExecute off. When a password is set, the
                // single password prompt makes a wrong one fail at once instead of being asked
                // again.
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // A null value removes the variable, so with no password the child does not inherit
            // one from this process.
            AskPassEnvironment((k, v) => { if (v == null) si.EnvironmentVariables.Remove(k); else si.EnvironmentVariables[k] = v; },
                AskPassProgram, Password);
            using (var p = System.Diagnostics.Process.Start(si))
            using (ct.Register(() => { try { p.Kill(); } catch { } }))
            {
                // Both output streams are drained asynchronously before the input is written, so a
                // full pipe cannot stall sftp while this thread writes or waits.
                var output = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEndAsync();
                var input = Encoding.UTF8.GetBytes(string.Join("\n", commands) + "\n");
                try { p.StandardInput.BaseStream.Write(input, 0, input.Length); p.StandardInput.Close(); }
                catch (IOException) { }   // sftp déjà terminé : son erreur suit
                p.WaitForExit();
                // A kill on cancellation ends the process with a failing code, so the token is
                // checked first to report it as a cancellation and not as an sftp error.
                ct.ThrowIfCancellationRequested();
                if (p.ExitCode != 0)
                    throw new IOException(error.Result.Trim().Length > 0 ? error.Result.Trim() : "sftp: " + p.ExitCode);
                return output.Result;
            }
        }
    }
}
