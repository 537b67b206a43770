/*
 * Shows a modal dialog that asks how to resolve one destination file that already exists during a
 * transfer job, and returns the ConflictChoice picked. Each button made by the local Choice helper
 * records its own choice and closes the dialog with OK. The checkbox state is copied into
 * info.ApplyToAll after the dialog closes, however it was closed.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Obdara
{
    /// <summary>Fenêtre ouverte par la file quand un fichier de destination existe déjà.</summary>
    static class ConflictForm
    {
        /// <summary>Le choix de l'utilisateur ; la case « appliquer au reste » fixe
        /// info.ApplyToAll.</summary>
        public static ConflictChoice Ask(IWin32Window owner, TransferJob job, ConflictInfo info)
        {
            // Starts as CancelJob so that closing the window without pressing any button still
            // cancels the job.
            var choice = ConflictChoice.CancelJob;
            using (var f = new Form
            {
                Text = Lang.T("Le fichier existe déjà", "The file already exists") + " — " + job.KindText,
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.None,
                BackColor = Ui.Back, ForeColor = Ui.Fore, Font = Ui.Font
            })
            {
                // A DateTime.MinValue date marks a side with no known details, so only a dash
                // follows the label and the size is left out too, giving "Source:   —".
                string Describe(string label, long size, System.DateTime date) => label + "   "
                    + (date == System.DateTime.MinValue ? "—" : Fmt.Size(size) + "   " + Fmt.Date(date));
                // UseMnemonic is off so that an ampersand in a file name is shown as is, not as an
                // underlined access key.
                var text = new Label
                {
                    AutoSize = true, UseMnemonic = false, Margin = new Padding(Ui.S(4), Ui.S(4), Ui.S(4), Ui.S(10)),
                    Text = Lang.T("Le dossier de destination contient déjà « ", "The destination folder already holds \"")
                        + Path.GetFileName(info.Destination) + Lang.T(" ».", "\".") + "\n\n"
                        + Describe(Lang.T("Source :", "Source:"), info.SourceSize, info.SourceDate) + "\n"
                        + Describe(Lang.T("Destination :", "Destination:"), info.DestSize, info.DestDate)
                };
                var all = new CheckBox { Text = Lang.T("Appliquer au reste du travail", "Apply to the rest of the job"),
                    AutoSize = true, UseMnemonic = false };
                var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.S(10), 0, 0) };
                // Each call appends a button to the flow panel, so the buttons appear in the order
                // of the calls below. The click handler captures c and sets DialogResult, which
                // ends ShowDialog.
                Button Choice(string label, ConflictChoice c)
                {
                    var b = new Button { Text = label, AutoSize = true, MinimumSize = new Size(Ui.S(90), Ui.S(28)),
                        UseVisualStyleBackColor = true };
                    b.Click += delegate { choice = c; f.DialogResult = DialogResult.OK; };
                    buttons.Controls.Add(b);
                    return b;
                }
                Choice(Lang.T("Remplacer", "Replace"), ConflictChoice.Replace);
                Choice(Lang.T("Remplacer si plus récent", "Replace if newer"), ConflictChoice.ReplaceIfNewer);
                Choice(Lang.T("Ignorer", "Skip"), ConflictChoice.Skip);
                Choice(Lang.T("Garder les deux", "Keep both"), ConflictChoice.KeepBoth);
                // Échap ou la fermeture annulent le travail
                f.CancelButton = Choice(Lang.T("Annuler le travail", "Cancel the job"), ConflictChoice.CancelJob);
                var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                    AutoSize = true, Padding = new Padding(Ui.S(12)) };
                layout.Controls.AddRange(new Control[] { text, all, buttons });
                f.Controls.Add(layout);
                // Sized only after every control is in place, so the fixed-size dialog fits the
                // full autosized layout.
                f.ClientSize = layout.PreferredSize;
                f.ShowDialog(owner);
                // Read after ShowDialog returns, so it holds the box's final state whichever
                // button closed the dialog, including cancel.
                info.ApplyToAll = all.Checked;
            }
            return choice;
        }
    }
}
