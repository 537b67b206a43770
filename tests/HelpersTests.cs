/*
 * Checks small shared helpers in turn: settings surviving a save and reload, size and duration
 * formatting in both languages, and parsing and comparison of update versions. The size-formatting
 * test also has the search size filter read a French size back. The last test takes the conflict
 * dialog's answer from a timer that clicks once the dialog is shown.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Obdara.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void SettingsComeBackAfterSaveAndLoad()
        {
            Settings.Set("History", "C:\\a\u001fD:\\b");
            Settings.Set("Visits", "C:\\a\u001e3\u001fD:\\b\u001e1");
            Settings.Set("Panes", 3);
            Settings.Set("Dark", true);
            Settings.Set("Gone", "x");
            // Setting null removes the key, so after the reload Get returns null.
            Settings.Set("Gone", null);
            Settings.Save();
            // Changed after Save, so the reload proves Load brings back the saved 3.
            Settings.Set("Panes", 1);
            Settings.Load();
            Assert.Equal("C:\\a\u001fD:\\b", Settings.Get("History"));
            Assert.Equal("C:\\a\u001e3\u001fD:\\b\u001e1", Settings.Get("Visits"));
            Assert.Equal(3, Settings.GetInt("Panes", 2));
            Assert.True(Settings.GetBool("Dark", false));
            Assert.Null(Settings.Get("Gone"));
            Assert.Equal("def", Settings.Get("NoSuchKey", "def"));
            // A value that isn't a number falls back to the given default.
            Assert.Equal(7, Settings.GetInt("History", 7));
        }

        [Fact]
        public void SizesReadBackBySearchFiltersInBothLanguages()
        {
            try
            {
                Lang.En = false;
                // French units are o, Ko and Go with a decimal comma: 1536 bytes is 1.5 times
                // 1024, shown as 1,5 Ko, and 2L << 30 is exactly 2 Go.
                Assert.Equal("512 o", Fmt.Size(512));
                Assert.Equal("1,5 Ko", Fmt.Size(1536));
                Assert.Equal("2 Go", Fmt.Size(2L << 30));
                // le filtre size: de la recherche relit l'unité affichée
                Assert.Equal(1536, SearchQuery.Parse("size:>=" + Fmt.Size(1536).Replace(" ", ""), DateTime.Now).MinSize);
                Lang.En = true;
                Assert.Equal("1.5 MB", Fmt.Size(1536 * 1024));
                Assert.Equal("1:05", Fmt.Duration(TimeSpan.FromSeconds(65)));
                // Hours don't roll over into days: 26 h 5 s prints as 26:00:05.
                Assert.Equal("26:00:05", Fmt.Duration(TimeSpan.FromHours(26).Add(TimeSpan.FromSeconds(5))));
            }
            finally { Lang.En = false; }
        }

        [Fact]
        public void UpdateCheckReadsTheWindowsVersionAndOffersOnlyANewerOne()
        {
            Assert.Equal("1.4.2", UpdateCheck.Parse("linux=9.9.9\r\nwindows=1.4.2\n", "windows"));
            // A four-part version is not accepted and gives null.
            Assert.Null(UpdateCheck.Parse("windows=1.4.2.7", "windows"));
            // Parts compare as numbers, so 1.10.0 is newer than 1.9.3 though it sorts before it as
            // text.
            Assert.True(UpdateCheck.IsNewer("1.10.0", "1.9.3"));
            Assert.False(UpdateCheck.IsNewer(null, UpdateCheck.Current));
        }

        [Fact]
        public void ConflictDialogGivesTheChosenAnswerAndApplyToAll()
        {
            var info = new ConflictInfo { Source = "/a/x.txt", Destination = "/b/x.txt", SourceSize = 3, DestSize = 5,
                SourceDate = DateTime.Now, DestDate = DateTime.Now.AddDays(-1) };
            // Ask doesn't return until the dialog is answered, so this timer ticks until the
            // dialog is visible, stops itself, ticks Apply to all and clicks Keep both.
            var click = new Timer { Interval = 100 };
            click.Tick += delegate
            {
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault();
                if (dialog == null || !dialog.Visible) return;
                click.Stop();
                Gui.Descendants(dialog).OfType<CheckBox>().Single().Checked = true;
                Gui.Descendants(dialog).OfType<Button>().Single(b => b.Text == Lang.T("Garder les deux", "Keep both")).PerformClick();
            };
            click.Start();
            Assert.Equal(ConflictChoice.KeepBoth, ConflictForm.Ask(null, new TransferJob { Kind = JobKind.Copy }, info));
            Assert.True(info.ApplyToAll);
        }
    }
}
