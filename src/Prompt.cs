/*
 * Shows a fixed modal dialog with a label, one text box and OK and Cancel buttons, and returns the
 * text only when OK closes it. The form is disposed by the using block once ShowDialog returns, so
 * the text is read before leaving.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Obdara
{
    /// <summary>Petite fenêtre modale de saisie d'une ligne de texte.</summary>
    static class Prompt
    {
        /// <summary>Le texte saisi, ou null si l'utilisateur annule ; password masque la saisie.</summary>
        public static string Ask(IWin32Window owner, string text, string value, bool password)
        {
            // With no owner, the dialog centres on the screen and gets its own taskbar button.
            using (var f = new Form
            {
                Text = "Obdara", StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                ShowInTaskbar = owner == null, BackColor = Ui.Back, ForeColor = Ui.Fore, Font = Ui.Font,
                AutoScaleMode = AutoScaleMode.None, ClientSize = new Size(Ui.S(420), Ui.S(120))
            })
            {
                // UseMnemonic off shows an "&" in the prompt as is, instead of underlining the
                // next letter.
                var label = new Label { Text = text, AutoEllipsis = true, UseMnemonic = false, ForeColor = Ui.Fore,
                    Location = new Point(Ui.S(14), Ui.S(12)), Size = new Size(Ui.S(392), Ui.S(20)) };
                var box = new TextBox { Text = value ?? "", UseSystemPasswordChar = password, BackColor = Ui.Back,
                    ForeColor = Ui.Fore, BorderStyle = BorderStyle.FixedSingle,
                    Location = new Point(Ui.S(14), Ui.S(38)), Width = Ui.S(392) };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(Ui.S(90), Ui.S(28)),
                    Location = new Point(Ui.S(220), Ui.S(80)) };
                var cancel = new Button { Text = Lang.T("Annuler", "Cancel"), DialogResult = DialogResult.Cancel,
                    Size = new Size(Ui.S(90), Ui.S(28)), Location = new Point(Ui.S(316), Ui.S(80)) };
                f.Controls.AddRange(new Control[] { label, box, ok, cancel });
                // Enter presses OK and Esc presses Cancel; each button's DialogResult closes the
                // form.
                f.AcceptButton = ok; f.CancelButton = cancel;
                // Closing the window from its title bar gives Cancel, hence null.
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
