using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Obdara;

// Le panneau d'aperçu : texte, image ou vidéo de l'entrée choisie, fermé
// par ✕.
internal sealed class PreviewPanel : UserControl
{
    private const int TextLimit = 64*1024;   // un aperçu n'ouvre pas un roman
    private const int ImageSize = 1024;

    /// <summary>
    /// These extensions skip the text read even when they begin with printable bytes, and go to the
    /// thumbnail instead.
    /// </summary>
    private static readonly string[] NotText = { ".pdf", ".svg", ".ps", ".eps" };
    private readonly Label _title, _info;
    private readonly TextBox _text;
    private readonly PictureBox _picture;
    private string _key = "";
    private string _baseInfo = "";
    /// <summary>
    /// This is read from thumbnail callbacks off the UI thread.
    /// </summary>
    private volatile int _generation;
    public event Action CloseRequested;

    private readonly VlcView _video;

    public PreviewPanel()
    {
        Font = Ui.Font; BackColor = Ui.Back; ForeColor = Ui.Fore;

        var head = new Panel { Dock = DockStyle.Top, Height = Ui.S(28) };
        // With mnemonics off, an ampersand in a file name shows as itself.
        _title = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(Ui.S(8), 0, 0, 0),
            Font = new Font(Ui.Font, FontStyle.Bold) };
        var close = new Label { Dock = DockStyle.Right, Width = Ui.S(28), Text = "✕",
            TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
        close.Click += (s, e) => CloseRequested?.Invoke();
        head.Controls.Add(_title); head.Controls.Add(close);

        _info = new Label
        {
            Dock = DockStyle.Bottom, Height = Ui.S(40), ForeColor = Ui.TextGray,
            AutoEllipsis = true, UseMnemonic = false,
            Padding = new Padding(Ui.S(8), Ui.S(2), Ui.S(8), 0),
        };
        _text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            WordWrap = false, ScrollBars = ScrollBars.Both, BorderStyle = BorderStyle.None,
            BackColor = Ui.Back, ForeColor = Ui.Fore,
            Font = new Font("Consolas", 9), Visible = false,
            MaxLength = 0 };
        _picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.CenterImage };
        _picture.SizeChanged += (s, e) => FitPicture();
        _video = new VlcView { Dock = DockStyle.Fill, Visible = false, Cursor = Cursors.Hand };
        _video.MouseClick += (s, e) => { _video.Mute = !_video.Mute; UpdateVideoInfo(); };
        _video.Tick += UpdateVideoInfo;
        // Docking runs from the last added control back, so head and _info take their edges first.
        // The three Fill views then share the rest, and only one of them is visible at a time.
        Controls.Add(_video); Controls.Add(_text); Controls.Add(_picture);
        Controls.Add(_info); Controls.Add(head);
    }

    private void UpdateVideoInfo()
    {
        _info.Text = _baseInfo + "\n" + Vlc.Time(_video.Time) + " / " +
            Vlc.Time(_video.Length) + "   " +
            (_video.Mute ? Lang.T("muet — clic pour le son", "muted — click for sound")
                         : Lang.T("son — clic pour couper", "sound — click to mute"));
    }

    private void FitPicture()
    {
        // Une image plus petite que le panneau s'affiche à sa taille vraie
        // (CenterImage) ; une plus grande est réduite au panneau (Zoom)
        var img = _picture.Image;
        if (img != null)
            _picture.SizeMode = img.Width > _picture.Width || img.Height > _picture.Height
                ? PictureBoxSizeMode.Zoom : PictureBoxSizeMode.CenterImage;
    }

    // Libère l'image précédente : un PictureBox ne le fait pas seul
    private void SetPicture(Image image)
    {
        var old = _picture.Image;
        // The new image is set before the old one is disposed, so the control never paints a
        // disposed image.
        _picture.Image = image; old?.Dispose();
        FitPicture();
    }

    // Change d'entrée : annule l'éventuelle lecture en cours. La même entrée
    // (chemin, taille, date) n'est pas rechargée.
    public void Preview(Entry entry, bool inArchive)
    {
        // Size and modification time are part of the key, so the same path rewritten in place is
        // previewed again.
        string key = entry == null ? "" : entry.FullPath + "|" + entry.Size + "|" + entry.Modified.Ticks;
        // This returns before _generation is bumped, so a pending load for the same entry still
        // lands.
        if (key == _key) return;   // simple mise à jour du panneau
        _key = key;
        // Each bump makes every pending read or thumbnail callback from an earlier entry drop its
        // result.
        var gen = ++_generation;
        _title.Text = entry?.Name ?? "";
        _info.Text = entry == null ? ""
            : (entry.IsDir ? entry.Type : entry.Type + "  •  " + Fmt.Size(entry.Size))
              + (entry.IsDrive ? "" : "\n" + Fmt.Date(entry.Modified));
        SetPicture(null);
        _video.Close();
        _video.Visible = false; _text.Visible = false; _picture.Visible = true;
        if (entry == null) return;
        if (inArchive)
        {
            _info.Text += Lang.T("  —  pas d'aperçu dans une archive", "  —  no preview inside an archive");
            return;
        }
        var path = entry.FullPath;
        // Lire le début d'un fichier dans le nuage le ferait télécharger
        bool cloud = (entry.Attributes & (FileAttributes)0x00442400) != 0;

        // Une vidéo se LIT, le cache de miniatures n'en sait rien d'utile
        bool file = !entry.IsDir;
        if (file && !cloud && Vlc.IsVideo(entry.Name) && Vlc.Available)
        {
            _baseInfo = entry.Type + "  •  " + Fmt.Size(entry.Size);
            _picture.Visible = false; _video.Visible = true;
            _video.Mute = true;        // un survol ne doit pas faire du bruit
            if (_video.Open(path, true))
            {
                UpdateVideoInfo();
                return;
            }
            _video.Visible = false; _picture.Visible = true;   // échec : miniature
        }

        // Directories and cloud files return null without being read, which sends them to the
        // thumbnail request. The continuation uses the current synchronization context, so Preview
        // must be called on the UI thread.
        _ = Task.Run(() => file && !cloud ? ReadText(path) : null)
            .ContinueWith(t =>
            {
                if (gen != _generation || IsDisposed) return;
                // A read that faulted also falls back to the thumbnail.
                if (t.Status == TaskStatus.RanToCompletion && t.Result != null)
                { _text.Text = t.Result; _picture.Visible = false; _text.Visible = true; }
                else Thumbnails.Request(path, ImageSize, cloud, () => gen == _generation,
                    bmp =>
                    {
                        // The bitmap callback is marshalled to the UI thread. BeginInvoke throws
                        // once the handle is gone, and the bitmap is disposed then so it is not
                        // leaked.
                        try
                        {
                            BeginInvoke(new Action(() =>
                            {
                                // A bitmap arriving after the entry changed is never shown, so it
                                // is disposed here.
                                if (gen == _generation && !IsDisposed) SetPicture(bmp);
                                else bmp?.Dispose();
                            }));
                        }
                        catch (InvalidOperationException) { bmp?.Dispose(); }
                    });
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    // Début du fichier décodé en texte ; null pour un binaire ou un fichier
    // illisible.
    private static string ReadText(string path)
    {
        // The extension is lowered so that uppercase forms match too.
        if (Array.IndexOf(NotText, Path.GetExtension(path).ToLowerInvariant()) >= 0)
            return null;
        try
        {
            var data = new byte[TextLimit]; int n = 0;
            // Sharing ReadWrite and Delete lets a file open for writing elsewhere still be read,
            // without the preview blocking its deletion.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
                while (n < data.Length)
                {
                    // Read may return fewer bytes than asked, so this loops until the buffer is
                    // full or the file ends.
                    int r = fs.Read(data, n, data.Length - n);
                    if (r == 0) break;
                    n += r;
                }
            // An empty file gives null and goes to the thumbnail.
            if (n == 0) return null;

            // BOM d'abord ; sans lui, un octet de contrôle signale un binaire
            Encoding enc = null; int skip = 0;
            if (n >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                { enc = Encoding.UTF8; skip = 3; }
            else if (n >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                { enc = Encoding.Unicode; skip = 2; }
            else if (n >= 2 && data[0] == 0xFE && data[1] == 0xFF)
                { enc = Encoding.BigEndianUnicode; skip = 2; }
            string text;
            if (enc != null)
                text = enc.GetString(data, skip, n - skip);
            else
            {
                // Tab, LF, form feed, CR and ESC are allowed. Any other byte below 0x20, including
                // zero, marks the file as binary.
                for (int i = 0; i < n; i++)   // octet nul / de contrôle : binaire
                    if (data[i] < 0x20 && data[i] != 9 && data[i] != 10
                        && data[i] != 12 && data[i] != 13 && data[i] != 27) return null;
                // UTF-8 sans BOM, avec secours sur la page de code ANSI
                text = new UTF8Encoding(false).GetString(data, 0, n);
                // Replacement characters are tolerated only at the very end of a full buffer: the
                // 65,536-byte cut can split a multibyte character. For example, a 3-byte character
                // starting at byte 65,535 decodes as a trailing U+FFFD. One anywhere else, or at the
                // end of a shorter file, means the text is not UTF-8, so the ANSI code page of the
                // user's culture is used: Encoding.Default is UTF-8 itself under Mono or Windows'
                // UTF-8 option.
                if ((n == data.Length ? text.TrimEnd('\uFFFD') : text).IndexOf('\uFFFD') >= 0)
                    text = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage).GetString(data, 0, n);
            }
            // CRLF is first folded to LF so existing pairs don't become CR CR LF. Every LF then
            // becomes CRLF for the multiline TextBox. A lone CR is left as is.
            text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // The note is added whenever the buffer fills, so a file of exactly 65,536 bytes also
            // gets it.
            return n == data.Length
                ? text + "\r\n\r\n" + Lang.T("[… début du fichier seulement]", "[… beginning of the file only]")
                : text;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        { return null; }
    }
}
