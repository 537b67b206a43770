/*
 * Plays a short clip made by ffmpeg in the preview pane through libvlc, and checks the time,
 * picture and mute state, plus the time format. The static constructor points the runtime's
 * registry at a folder beside the test binaries before any registry read, so Vlc can find libvlc
 * through HKLM. Clip builds the video. Pump pumps UI messages and runs an action on each tick
 * until a condition holds or 15 s pass. The test previews the same entry again on every tick.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Obdara.Tests
{
    public class VlcTests
    {
        /// <summary>
        /// Le registre de stubs/vlc, copié à côté d'Obdara.exe, doit être choisi avant la première
        /// lecture de HKLM.
        /// </summary>
        static VlcTests()
        {
            // Only set when not already given, so a registry path from outside wins.
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
        }

        /// <summary>Une vidéo de 4 s (mire et son) faite par ffmpeg.</summary>
        static string Clip()
        {
            string path = Path.Combine(TestSetup.TempDir(), "clip.mp4");
            // A 4 s test pattern at 160×120 and 25 fps plus a sine tone. -shortest ends the file
            // with the shorter stream.
            var psi = new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i testsrc=duration=4:size=160x120:rate=25"
                + " -f lavfi -i sine=duration=4 -c:v mpeg4 -c:a aac -shortest \"" + path + "\"") { UseShellExecute = false };
            try { using (var p = Process.Start(psi)) p.WaitForExit(); }
            catch (Win32Exception) { throw new InvalidOperationException("ffmpeg is needed for the test video: apt-get install ffmpeg"); }
            Assert.True(File.Exists(path), "ffmpeg made no video");
            return path;
        }

        static bool Pump(Func<bool> done, Action each)
        {
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 15000; Thread.Sleep(20))
            {
                Application.DoEvents();
                each();
                if (done()) return true;
            }
            return false;
        }

        [Fact]
        public void PreviewPanePlaysVideoMutedAndClickGivesSound()
        {
            string path = Clip();
            Assert.True(Vlc.Available, "no libvlc.dll through HKLM\\SOFTWARE\\VideoLAN\\VLC (stubs/vlc, MONO_REGISTRY_PATH)");
            using (var form = new Form { Width = 400, Height = 300 })
            {
                var panel = new PreviewPanel { Dock = DockStyle.Fill };
                form.Controls.Add(panel);
                form.Show();
                var fi = new FileInfo(path);
                // Comme la minuterie de MainForm : la même entrée revient toutes les 300 ms.
                Action again = () => panel.Preview(new Entry { Name = fi.Name, FullPath = path, Size = fi.Length,
                    Modified = fi.LastWriteTime, Type = "MP4" }, false);
                again();
                // The first Preview has created the video control and the bottom-docked label that
                // carries the information line.
                var video = panel.Controls.OfType<VlcView>().Single();
                var info = panel.Controls.OfType<Label>().Single(l => l.Dock == DockStyle.Bottom);
                // again runs on every tick, so the growing-time check also shows that previewing
                // the same entry again keeps playback going.
                Assert.True(Pump(() => video.Time > 0 && video.Length > 0, again), "the video does not play");
                long first = video.Time;
                Assert.True(Pump(() => video.Time > first + 500, again), "the time does not grow");
                // The clip is 4 s long; the 3500–4500 ms range allows for encoding.
                Assert.InRange(video.Length, 3500, 4500);
                // l'image de la mire est dans le contrôle (fenêtre donnée à libvlc_media_player_set_hwnd)
                using (var shot = new Bitmap(video.Width, video.Height))
                {
                    using (var g = Graphics.FromImage(shot))
                        g.CopyFromScreen(video.PointToScreen(Point.Empty), Point.Empty, video.Size);
                    // The centre pixel's channels must add up to more than 100, so a black or
                    // empty control fails.
                    Color c = shot.GetPixel(video.Width / 2, video.Height / 2);
                    Assert.True(c.R + c.G + c.B > 100, "no picture in the pane: " + c);
                }
                Assert.Contains(Vlc.Time(video.Length) + "   " + Lang.T("muet", "muted"), info.Text);

                // The player handle is private and is read through reflection, so libvlc can be
                // asked for the mute state directly.
                var mp = (IntPtr)typeof(VlcView).GetField("_mp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(video);
                Assert.Equal(1, Vlc.libvlc_audio_get_mute(mp));
                // OnMouseClick is invoked directly to stand for a click. The label changes at
                // once, but unmuting is awaited with Pump.
                typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(video, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
                Assert.Contains(Lang.T("son — clic pour couper", "sound — click to mute"), info.Text);
                Assert.True(Pump(() => Vlc.libvlc_audio_get_mute(mp) == 0, () => { }), "the sound stays muted");

                // Previewing nothing unloads the video.
                panel.Preview(null, false);
                Assert.False(video.Loaded);
            }
        }

        [Fact]
        public void TimesShowAsMinutesOrHours()
        {
            // une longueur encore inconnue (-1) s'affiche 0:00
            Assert.Equal("0:00", Vlc.Time(-1));
            // 75000 ms is 75 s, shown as 1:15.
            Assert.Equal("1:15", Vlc.Time(75000));
            // 3725000 ms is 3725 s, or 1 h 2 min 5 s. With an hour present, minutes get two
            // digits, as in 1:02:05.
            Assert.Equal("1:02:05", Vlc.Time(3725000));
        }
    }
}
