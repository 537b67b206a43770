/*
 * Builds a table with one row per given file, fills its MD5 and SHA-256 columns on a background
 * pass started when the form first appears, and recolours rows whose hash matches the text in the
 * compare box. The file path travels in each row's Tag and is read back by the worker. Results
 * reach the list through BeginInvoke, and each one re-runs Highlight so matches show up as soon as
 * they are known. Copy reads the finished cells back out of the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Obdara
{
    /// <summary>Computes MD5 and SHA-256 for the selected file(s); can compare against a known value.</summary>
    sealed class ChecksumForm : ToolForm
    {
        private readonly TextBox _expected;

        public ChecksumForm(IEnumerable<Entry> files) : base(Lang.T("Sommes de contrôle MD5 et SHA-256", "MD5 and SHA-256 checksums"), 1000, 420)
        {
            List.FullRowSelect = true;
            Column(Lang.T("Fichier", "File"), 260, false);
            Column(Lang.T("Taille", "Size"), 80, true);
            Column("MD5", 250, false);
            Column("SHA-256", 450, false);
            foreach (var f in files) List.Items.Add(new ListViewItem(new[] { f.Name, Fmt.Size(f.Size), "", "" }) { Tag = f.FullPath });
            _expected = Box(Lang.T("Comparer à", "Compare to"), 520);
            _expected.TextChanged += (_, __) => Highlight();
            EndRow();
            // go starts as null so the lambda passed to TopButton can capture the button that
            // TopButton itself returns.
            Button go = null;
            go = TopButton(Lang.T("Calculer", "Compute"), () => Run(go));
            BottomButton(Lang.T("Copier", "Copy"), Copy);
            BottomButton(Lang.T("Fermer", "Close"), Close);
            // Clicking the button on Shown starts the computation as soon as the form opens.
            Shown += (_, __) => go.PerformClick();
        }

        private void Run(Button go)
        {
            // The rows are copied to a list on the UI thread, so the worker never enumerates
            // List.Items itself.
            var items = List.Items.Cast<ListViewItem>().ToList();
            int errors = 0;
            Status.Text = Lang.T("Calcul…", "Computing…");
            // The delegate's return value, the error count, is what the completion callback
            // receives as bad.
            Background<int>(go, ct =>
            {
                foreach (var item in items)
                {
                    ct.ThrowIfCancellationRequested();
                    var path = (string)item.Tag;
                    string md5, sha;
                    try
                    {
                        // Online-only files would be downloaded in full just to hash them —
                        // a computation that opens a file must never be what causes the download.
                        if (FileWalk.IsCloud(new FileInfo(path))) { md5 = sha = Lang.T("(fichier en ligne seulement)", "(online-only file)"); }
                        else Checksum.Compute(path, ct, out md5, out sha);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { errors++; md5 = sha = ex.Message; }
                    // Cell updates are queued to the form's thread; the worker keeps hashing
                    // without waiting for them.
                    BeginInvoke((Action)(() =>
                    {
                        item.SubItems[2].Text = md5;
                        item.SubItems[3].Text = sha;
                        Highlight();
                    }));
                }
                return errors;
            }, bad => Status.Text = items.Count + Lang.T(" fichier(s)", " file(s)") + (bad > 0 ? "   •   " + bad + Lang.T(" erreur(s)", " error(s)") : ""));
        }

        private void Highlight()
        {
            string match = null;
            foreach (ListViewItem item in List.Items)
            {
                var m = Checksum.Matches(_expected.Text, item.SubItems[2].Text, item.SubItems[3].Text);
                item.ForeColor = m != null ? Color.FromArgb(40, 170, 70) : Ui.Fore;
                if (m != null) match = item.Text + " : " + m;
            }
            // The status text changes only when the box is non-blank and Cts is null, so the
            // progress message stays in place otherwise.
            if (_expected.Text.Trim().Length > 0 && Cts == null)
                Status.Text = match != null ? Lang.T("Correspond — ", "Match — ") + match : Lang.T("Aucune correspondance.", "No match.");
        }

        private void Copy()
        {
            var rows = List.SelectedItems.Count > 0 ? List.SelectedItems.Cast<ListViewItem>() : List.Items.Cast<ListViewItem>();
            var text = string.Join("\r\n", rows.Select(r => r.Text + "\r\nMD5: " + r.SubItems[2].Text + "\r\nSHA-256: " + r.SubItems[3].Text));
            // With no rows the text is empty, and Clipboard.SetText rejects an empty string.
            if (text.Length > 0) Clipboard.SetText(text);
        }
    }
}
