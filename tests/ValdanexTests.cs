/*
 * Tests ValdanexLink against a real Valdanex player process. The live test starts the player on a
 * free loopback port with three tracks given as arguments. It waits for the link to report the
 * player, then sends commands and watches the reported state change. Finally it kills the player
 * and checks that the link notices. The second test checks which version strings Supported
 * accepts. Until polls a condition up to 100 times, 50 ms apart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Obdara.Tests
{
    public class ValdanexTests
    {
        static bool Until(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
            // The condition is evaluated once more after the loop, so its final value is what the
            // caller asserts on.
            return done();
        }

        [Fact]
        public void LinkFollowsThePlayerAndItsNextButton()
        {
            // Port 0 gives a free port, which is released and stored in Settings for the link to
            // use.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Settings.Set("ValdanexPort", port);
            // un crochet et un guillemet dans un titre ne coupent pas la liste des suivants
            var player = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Valdanex.exe"),
                port + " \"Ana Moura|Desfado|Desfado\" \"Zaz|Live [2019] \\\"bis\\\"|Zaz\" \"Stromae|Papaoutai|Racine carrée\"") { UseShellExecute = false });
            try
            {
                ValdanexLink.Start();
                // The first track argument is reported as the current one once the link sees the
                // player.
                Assert.True(Until(() => ValdanexLink.Available && ValdanexLink.Title == "Desfado"));
                Assert.Equal("0.15.30A", ValdanexLink.AppVersion);
                Assert.True(ValdanexLink.Playing);
                Assert.Equal("Ana Moura", ValdanexLink.Artist);
                // Upcoming tracks are joined as "artist – title", separated by "  ·  ".
                Assert.Equal("Zaz – Live [2019] \"bis\"  ·  Stromae – Papaoutai", ValdanexLink.NextText);
                ValdanexLink.Send("next");
                Assert.True(Until(() => ValdanexLink.Title == "Live [2019] \"bis\""));
                // After "next", only the third track is left to come.
                Assert.Equal("Stromae – Papaoutai", ValdanexLink.NextText);
                ValdanexLink.Send("playpause");
                // playpause toggles playback off, which the link reports as not playing.
                Assert.True(Until(() => !ValdanexLink.Playing));
            }
            finally { player.Kill(); player.WaitForExit(); }
            // lecteur fermé : le lien le tient pour absent
            ValdanexLink.Send("prev");
            // Sending to the closed player makes the link mark it unavailable and clear the title.
            Assert.True(Until(() => !ValdanexLink.Available));
            Assert.Equal("", ValdanexLink.Title);
        }

        [Fact]
        public void OnlyVersionsFromTheMinimumAreSupported()
        {
            Assert.True(ValdanexLink.Supported("0.15.30A"));
            Assert.True(ValdanexLink.Supported("0.15.30b"));
            Assert.True(ValdanexLink.Supported("0.16.2"));
            Assert.True(ValdanexLink.Supported("1.0.0"));
            // A plain 0.15.30 without a letter is below the minimum 0.15.30A.
            Assert.False(ValdanexLink.Supported("0.15.30"));
            // 0.9.99Z is rejected because 9 is less than 15 as a number, although "9" sorts after
            // "1" as text.
            Assert.False(ValdanexLink.Supported("0.9.99Z"));
            Assert.False(ValdanexLink.Supported("0.15"));
            Assert.False(ValdanexLink.Supported(null));
        }
    }
}
