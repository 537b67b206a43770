/*
 * Provides the shared layout for tool windows: a details ListView in the middle, a flow row of
 * controls on top, and a status label and button bar at the bottom. Subclasses add top controls in
 * display order through Caption, Box, Check, Combo, TopButton or Add, and call EndRow to start a
 * new line. They declare grid columns with Column and add actions with BottomButton. After
 * showing, the last column stretches to the free width. Background runs long work off the UI
 * thread, storing its token source in Cts so that Escape and closing can cancel it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Obdara
{
    // Base commune des outils : une grille, une rangée de contrôles en haut
    // et une barre de boutons en bas.

    internal abstract class ToolForm : Form
    {
        protected readonly ListView List;
        protected readonly Label Status;

        private readonly FlowLayoutPanel _top;
        private readonly FlowLayoutPanel _bottom;
        /// <summary>
        /// Set only while a Background task runs; Escape, closing and a second click all cancel
        /// through it.
        /// </summary>
        protected CancellationTokenSource Cts;

        private sealed class BufferedList : ListView
        {
            public BufferedList() { DoubleBuffered = true; }
        }

        protected ToolForm(string title, int width, int height)
        {
            Text = title + " — Obdara";
            Font = Ui.Font;
            BackColor = Ui.Back;
            ForeColor = Ui.Fore;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            KeyPreview = true;
            Size = new Size(Ui.S(width), Ui.S(height));
            MinimumSize = new Size(Ui.S(560), Ui.S(360));
            if (Application.OpenForms.Count > 0) Icon = Application.OpenForms[0].Icon;

            // OwnerDraw is enabled only so the header can be painted in theme colours; items and
            // subitems fall back to default drawing below.
            List = new BufferedList { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                HideSelection = false, OwnerDraw = true, BorderStyle = BorderStyle.None,
                BackColor = Ui.Back, ForeColor = Ui.Fore, ShowItemToolTips = true };
            List.DrawColumnHeader += delegate (object s, DrawListViewColumnHeaderEventArgs e)
            {
                using (var brush = new SolidBrush(Ui.Splitter))
                    e.Graphics.FillRectangle(brush, e.Bounds);
                TextRenderer.DrawText(e.Graphics, e.Header.Text, Font,
                    Rectangle.Inflate(e.Bounds, -4, 0), Ui.TextGray,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
            List.DrawItem += delegate (object s, DrawListViewItemEventArgs e) { e.DrawDefault = true; };
            List.DrawSubItem += delegate (object s, DrawListViewSubItemEventArgs e) { e.DrawDefault = true; };
            List.HandleCreated += delegate { Ui.ExplorerTheme(List); };

            _top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                Padding = new Padding(Ui.S(8), Ui.S(8), Ui.S(8), Ui.S(4)) };
            _bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(Ui.S(8)) };
            Status = new Label { Dock = DockStyle.Bottom, Height = Ui.S(22), ForeColor = Ui.TextGray,
                AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(Ui.S(8), 0, 0, 0) };

            // Add dans l'ordre décroissant de DockIndex : chaque Fill repose sur la
            // zone encore libre
            Controls.Add(List);
            Controls.Add(_top);
            Controls.Add(Status);
            // The last control added docks first: the button bar takes the bottom edge, the status
            // label sits above it, the top row takes the top, and the list fills what remains.
            Controls.Add(_bottom);

            KeyDown += delegate (object s, KeyEventArgs e)
            {
                // While a task runs, Escape only cancels it; otherwise it closes a top-level form.
                // SuppressKeyPress keeps the key from reaching the focused control.
                if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    if (Cts != null) Cts.Cancel();       // Echap arrête une tâche
                    else if (TopLevel) Close();
                }
            };
            FormClosed += delegate { if (Cts != null) Cts.Cancel(); };
        }

        // ---- colonnes : la dernière prend la place restante ---------------

        protected void Column(string text, int width, bool right = false)
        {
            ColumnHeader column = List.Columns.Add(text, Ui.S(width), right ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            column.Tag = Ui.S(width);   // largeur minimale, déjà mise à l'échelle
        }

        /// <summary>
        /// Gives the last column the width the other columns leave, but never less than its Tag
        /// minimum. With a 900-pixel client and 320+320 before it, the column gets 260; with a
        /// 700-pixel client, the 60 left falls below a 200 minimum, so it stays at 200. This
        /// requires every column to come from Column, since Tag is cast to int.
        /// </summary>
        private void FillLastColumn()
        {
            int last = List.Columns.Count - 1;
            if (last < 0) return;
            int used = List.ClientSize.Width;
            for (int i = 0; i < last; i++) used -= List.Columns[i].Width;
            int width = Math.Max((int)List.Columns[last].Tag, used);
            if (List.Columns[last].Width != width) List.Columns[last].Width = width;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            FillLastColumn();
            // Hooked after the first layout so that later resizes keep the last column filled.
            List.ClientSizeChanged += delegate { FillLastColumn(); };
        }

        // ---- ligne des controles / barre des boutons ---------------------

        protected void EndRow()
        {
            // Breaks the line after the most recently added control; with no controls yet, it does
            // nothing.
            if (_top.Controls.Count > 0) _top.SetFlowBreak(_top.Controls[_top.Controls.Count - 1], true);
        }

        protected T Add<T>(T c) where T : Control
        {
            _top.Controls.Add(c);
            return c;
        }

        protected Label Caption(string text)
        {
            return Add(new Label { Text = text, AutoSize = true, UseMnemonic = false,
                Margin = new Padding(Ui.S(4), Ui.S(7), Ui.S(2), 0) });
        }

        protected TextBox Box(string label, int width, string value = "")
        {
            Caption(label);
            return Add(new TextBox { Width = Ui.S(width), Text = value, BackColor = Ui.Back,
                ForeColor = Ui.Fore, BorderStyle = BorderStyle.FixedSingle });
        }

        protected CheckBox Check(string text, bool value = false)
        {
            return Add(new CheckBox { Text = text, Checked = value, AutoSize = true,
                UseMnemonic = false, Margin = new Padding(Ui.S(6), Ui.S(5), Ui.S(2), 0) });
        }

        protected ComboBox Combo(string label, int width, params string[] values)
        {
            Caption(label);
            var combo = Add(new ComboBox { Width = Ui.S(width), DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Ui.Back, ForeColor = Ui.Fore });
            combo.Items.AddRange(values);
            // values must hold at least one item, because index 0 is selected; DropDownList
            // restricts the choice to these values.
            combo.SelectedIndex = 0;
            return combo;
        }

        // Boutons : à plat, aux couleurs du thème, en mode sombre
        private static Button MakeButton(string text, Action click)
        {
            var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(Ui.S(90), Ui.S(28)),
                UseVisualStyleBackColor = true };
            // In dark mode the button is flat with theme colours; otherwise it keeps the system
            // visual style.
            if (Ui.Dark)
            {
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = Ui.Splitter;
                b.ForeColor = Ui.Fore;
                b.FlatAppearance.BorderColor = Ui.Border;
            }
            b.Click += delegate { click(); };
            return b;
        }

        protected Button TopButton(string text, Action click)
        {
            return Add(MakeButton(text, click));
        }

        protected Button BottomButton(string text, Action click)
        {
            Button b = MakeButton(text, click);
            _bottom.Controls.Add(b);
            return b;
        }

        // ---- dialogues ----------------------------------------------------

        protected void Warn(string text)
        {
            MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        protected static string ErrorText(ICollection<string> errors)
        {
            // Returns an empty string when nothing failed; otherwise it returns a count suffix to
            // append to a status line.
            return errors.Count == 0 ? "" : "   •   " + errors.Count + Lang.T(" élément(s) illisible(s), ignoré(s)", " unreadable item(s) skipped");
        }

        // ---- une tache longue, annulable : le bouton devient Arrêter ------

        protected async void Background<T>(Button button, Func<CancellationToken, T> work, Action<T> done)
        {
            // Only one task runs at a time. A call while Cts is set cancels the running task
            // instead of starting another, which is how the same button acts as Stop.
            if (Cts != null) { Cts.Cancel(); return; }       // un second clic annule
            var cts = Cts = new CancellationTokenSource();
            string label = button.Text;
            button.Text = Lang.T("Arrêter", "Stop");
            try
            {
                // work runs on the thread pool with the token, and the await resumes on the
                // calling UI thread, where done, Status and Warn use the controls.
                T result = await Task.Run(delegate { return work(cts.Token); });
                if (!IsDisposed) done(result);
            }
            catch (OperationCanceledException)
            {
                // Stop only takes effect if work observes the token and throws
                // OperationCanceledException; that case shows Stopped, and any other exception
                // becomes a warning.
                if (!IsDisposed) Status.Text = Lang.T("Arrêté.", "Stopped.");
            }
            catch (Exception x)
            {
                if (!IsDisposed) Warn(x.Message);
            }
            finally
            {
                // Clears Cts only if it still holds this run's source. The local source is
                // disposed either way and the original button label is restored.
                if (Cts == cts) Cts = null;
                cts.Dispose();
                if (!IsDisposed) button.Text = label;
            }
        }
    }
}
