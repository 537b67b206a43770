using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Obdara.Tests
{
    [Collection("sshd")]
    public class NetworkTests
    {
        private readonly SshServer _server;
        public NetworkTests(SshServer server) { _server = server; }

        string NewFolder()
        {
            var d = Path.Combine(_server.Dir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        SftpClient Client() => new SftpClient
        {
            Address = SftpAddress.Parse(_server.Address("sftp")),
            Password = "",
            Program = "sftp",
            AskPassProgram = typeof(SftpClient).Assembly.Location
        };

        [Fact]
        public void SftpDialogListsTheRemoteFolder()
        {
            var remote = NewFolder();
            File.WriteAllText(Path.Combine(remote, "a b.txt"), "12345");
            Directory.CreateDirectory(Path.Combine(remote, "sub"));
            using (var form = new SftpForm(_server.Address("sftp", remote)))
            {
                form.Show();
                form.Connect();
                var list = Gui.Descendants(form).OfType<ListView>().First();
                for (int i = 0; i < 400 && list.Items.Count < 2; i++) { Application.DoEvents(); Thread.Sleep(25); }
                var items = list.Items.Cast<ListViewItem>().OrderBy(it => it.Text).ToList();
                Assert.Equal(new[] { "a b.txt", "sub/" }, items.Select(it => it.Text));
                Assert.Equal(5, ((SftpItem)items[0].Tag).Size);
            }
        }

        [Fact]
        public void SftpClientChangesFollowTheServer()
        {
            var remote = NewFolder();
            var local = NewFolder();
            Directory.CreateDirectory(Path.Combine(local, "up", "in"));
            File.WriteAllText(Path.Combine(local, "up", "in", "f.txt"), "payload");
            var c = Client();
            var ct = CancellationToken.None;
            c.MakeFolder(remote, "new", ct);
            c.Rename(remote, "new", "renamed", ct);
            c.Upload(SftpClient.Join(remote, "renamed"), new[] { Path.Combine(local, "up") }, ct);
            Assert.Equal("payload", File.ReadAllText(Path.Combine(remote, "renamed", "up", "in", "f.txt")));

            // le téléchargement fusionne avec un dossier local existant
            var target = NewFolder();
            Directory.CreateDirectory(Path.Combine(target, "renamed"));
            File.WriteAllText(Path.Combine(target, "renamed", "kept.txt"), "");
            c.Download(remote, new System.Collections.Generic.List<string> { "renamed" }, target, ct);
            Assert.Equal("payload", File.ReadAllText(Path.Combine(target, "renamed", "up", "in", "f.txt")));
            Assert.True(File.Exists(Path.Combine(target, "renamed", "kept.txt")));

            var listed = c.List(remote, ct);
            Assert.Equal(remote, listed.Folder);
            Assert.True(listed.Items.Single().IsDir);
            c.Delete(remote, listed.Items, ct);
            Assert.Empty(Directory.GetFileSystemEntries(remote));
        }

        [Fact]
        public void SftpClientFailsWithSftpsMessageOrOnCancel()
        {
            var c = Client();
            var e = Assert.Throws<IOException>(() => c.List("/no/such/folder", CancellationToken.None));
            Assert.Contains("/no/such/folder", e.Message);
            Assert.Throws<OperationCanceledException>(() => c.List("/", new CancellationToken(true)));
            // un lien vers un dossier est supprimé comme lien, sans toucher à son contenu
            var remote = NewFolder();
            var kept = NewFolder();
            File.WriteAllText(Path.Combine(kept, "k"), "");
            Run("ln", "-s " + kept + " " + remote + "/link");
            c.Delete(remote, c.List(remote, CancellationToken.None).Items, CancellationToken.None);
            Assert.True(File.Exists(Path.Combine(kept, "k")));
            Assert.Empty(Directory.GetFileSystemEntries(remote));
        }

        static void Run(string program, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false })) p.WaitForExit();
        }

        [Fact]
        public void PlacesAreSavedListedAndRemoved()
        {
            NetPlaces.Put("Docs", @"\\srv\docs");
            NetPlaces.Put("", "sftp://me@host/x");
            NetPlaces.Put("Docs 2", @"\\srv\docs");
            Assert.Contains(("Docs 2", @"\\srv\docs"), NetPlaces.All);
            Assert.Contains(("sftp://me@host/x", "sftp://me@host/x"), NetPlaces.All);
            Assert.Single(NetPlaces.All, p => p.Address == @"\\srv\docs");
            NetPlaces.Remove(@"\\srv\docs");
            NetPlaces.Remove("sftp://me@host/x");
            Assert.DoesNotContain(NetPlaces.All, p => p.Address == @"\\srv\docs" || p.Address == "sftp://me@host/x");
        }

        [Fact]
        public void IsValidTakesWhatOpenOpensAndNoPassword()
        {
            foreach (var a in new[] { @"\\srv\share", @"Z:\", @"C:\Users", "sftp://me@host:22/dir", "ssh://host", "rdp://me@host", "https://host/dav" })
                Assert.True(NetPlaces.IsValid(a), a);
            foreach (var a in new[] { "sftp://me:secret@host", "https://me:secret@host/dav", @"\\srv", "ftp://host", "host/dir", @"\\?\C:\x" })
                Assert.False(NetPlaces.IsValid(a), a);
        }

        [Fact]
        public void WebDavAddressesBecomeUncPaths()
        {
            Assert.Equal(@"\\host@SSL\DavWWWRoot\a b\c", WebDav.ToUnc("https://host/a%20b/c/"));
            Assert.Equal(@"\\host@8080\DavWWWRoot", WebDav.ToUnc("http://host:8080"));
            Assert.Equal(@"\\host@SSL@8443\DavWWWRoot\d", WebDav.ToUnc("https://host:8443/d"));
            Assert.Null(WebDav.ToUnc("ftp://host/d"));
            Assert.Null(WebDav.ToUnc(@"\\srv\share"));
        }

        [Fact]
        public void AskPassPrintsTheHandedDownPassword()
        {
            var si = new ProcessStartInfo("mono", "\"" + typeof(AskPass).Assembly.Location + "\" \"me@host's password: \"")
                { UseShellExecute = false, RedirectStandardOutput = true };
            SftpClient.AskPassEnvironment((k, v) => si.EnvironmentVariables[k] = v, "unused", "s3cret pass");
            using (var p = Process.Start(si))
            {
                var output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
                Assert.Equal("s3cret pass\n", output);
            }
        }
    }
}
