/*
 * Opens the main window on a folder holding one file, shows the preview pane with Ctrl+P and waits
 * for the pane's private picture or text box to be filled. One test checks that an image arrives
 * at its own size with its colours in place. The other checks that a text file in code page 1252
 * without a BOM is shown with its accented letter.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Obdara.Tests
{
    /// <summary>L'aperçu (Ctrl+P) d'une image, décodée par le shell (Thumbnails), et d'un texte.</summary>
    public class ThumbnailTests
    {
        [Fact]
        public void PreviewPaneShowsAPicture()
        {
            // 40×20 : rouge à gauche, bleu à droite
            string dir = TestSetup.TempDir();
            using (var png = new Bitmap(40, 20))
            {
                // The left half is red and the right half blue, so the pixels at (5,10) and
                // (35,10) fall in each.
                using (var g = Graphics.FromImage(png)) { g.Clear(Color.Red); g.FillRectangle(Brushes.Blue, 20, 0, 20, 20); }
                png.Save(Path.Combine(dir, "two.png"), ImageFormat.Png);
            }
            using (var form = Gui.Main(dir, dir))
            {
                Gui.Key(form, Keys.Control | Keys.P);
                var picture = Gui.Field<PictureBox>(Gui.Field<PreviewPanel>(form, "_preview"), "_picture");
                // The picture is filled later, so it is polled for. The message names what is
                // missing if it never appears.
                Assert.True(Gui.Pump(() => picture.Image != null), "no picture in the preview pane");
                var shown = (Bitmap)picture.Image;
                Assert.Equal(new Size(40, 20), shown.Size);
                Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(5, 10).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), shown.GetPixel(35, 10).ToArgb());
            }
        }

        [Fact]
        public void PreviewPaneReadsAnsiText()
        {
            // « café » en page de code 1252, sans BOM, l'accent à la fin : ce n'est pas de l'UTF-8
            string dir = TestSetup.TempDir();
            // In code page 1252 'é' is a single byte that is not valid UTF-8 on its own, so read
            // as UTF-8 the last letter would not come back as 'é'.
            File.WriteAllBytes(Path.Combine(dir, "ansi.txt"), Encoding.GetEncoding(1252).GetBytes("café"));
            using (var form = Gui.Main(dir, dir))
            {
                Gui.Key(form, Keys.Control | Keys.P);
                var text = Gui.Field<TextBox>(Gui.Field<PreviewPanel>(form, "_preview"), "_text");
                Assert.True(Gui.Pump(() => text.Visible), "no text in the preview pane");
                Assert.Equal("café", text.Text);
            }
        }
    }
}
