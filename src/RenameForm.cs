/*
 * Builds a batch-rename dialog from a list of entries, turning each entry into a RenameItem with a
 * grid row at the same index. Any edit to the mask, find/replace, case or counter controls copies
 * every control value into the one shared RenameRule and reruns the preview. The preview fills the
 * new-name and problem columns and decides whether Rename is enabled. Rename recomputes the
 * preview, then passes the items to BatchRename.Apply: on success it closes with OK, and on an
 * exception it warns and refreshes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Obdara
{
    // Renommage en masse : masque, rechercher/remplacer, casse et numéro
    internal sealed class RenameForm : ToolForm
    {
        private readonly List<RenameItem> _items;
        private readonly Button _apply;
        private readonly RenameRule _rule = new RenameRule();

        public RenameForm(IEnumerable<Entry> entries)
            : base(Lang.T("Renommage en masse", "Batch rename"), 900, 560)
        {
            // The list order is the row order, so _items[i] always pairs with List.Items[i] in
            // UpdatePreview.
            _items = entries.Select(e => new RenameItem { Path = e.FullPath, IsDir = e.IsDir,
                Modified = e.Modified }).ToList();

            // Adds a caption and then a spinner. The initializer sets Minimum and Maximum before
            // Value because NumericUpDown rejects a Value outside its current range, so a start
            // above the default maximum of 100 would throw if assigned first.
            NumericUpDown Number(string label, int value, int min, int max)
            {
                Caption(label);
                return Add(new NumericUpDown { Minimum = min, Maximum = max, Value = value,
                    Width = Ui.S(70), BackColor = Ui.Back, ForeColor = Ui.Fore });
            }

            TextBox mask = Box(Lang.T("Nom", "Name"), 220, "[N]");
            TextBox ext = Box("Extension", 80, "[E]");
            Caption(Lang.T("[N] nom  [E] extension  [C] compteur  [D] date", "[N] name  [E] extension  [C] counter  [D] date"));
            EndRow();
            TextBox find = Box(Lang.T("Chercher", "Find"), 220);
            TextBox replace = Box(Lang.T("Remplacer par", "Replace with"), 220);
            CheckBox regex = Check(Lang.T("Expression régulière ($1…)", "Regular expression ($1…)"));
            EndRow();
            CheckBox ignore = Check(Lang.T("Ignorer la casse", "Ignore case"), true);
            CheckBox whole = Check(Lang.T("Chercher aussi dans l'extension", "Search the extension too"));
            ComboBox casing = Combo(Lang.T("Casse", "Case"), 110,
                Lang.T("inchangée", "unchanged"), Lang.T("minuscules", "lowercase"), Lang.T("MAJUSCULES", "UPPERCASE"), Lang.T("Initiales", "Title Case"));
            EndRow();
            // Start runs from 0 to 1,000,000, step from -1000 to 1000 (so it may count down), and
            // digits from 1 to 10; Changed casts each value to int.
            NumericUpDown start = Number(Lang.T("Compteur : début", "Counter: start"), 1, 0, 1000000);
            NumericUpDown step = Number(Lang.T("pas", "step"), 1, -1000, 1000);
            NumericUpDown digits = Number(Lang.T("chiffres", "digits"), 2, 1, 10);

            Column(Lang.T("Nom actuel", "Current name"), 320);
            Column(Lang.T("Nouveau nom", "New name"), 320);
            Column(Lang.T("Problème", "Problem"), 200);
            foreach (RenameItem item in _items)
                List.Items.Add(new ListViewItem(new[] { item.OldName, "", "" }));

            _apply = BottomButton(Lang.T("Renommer", "Rename"), Apply);
            BottomButton(Lang.T("Fermer", "Close"), Close);

            // Every field of the rule is rewritten in one pass, so the preview never runs on a mix
            // of old and new settings.
            void Changed()
            {
                _rule.Mask = mask.Text; _rule.ExtMask = ext.Text; _rule.Find = find.Text; _rule.Replace = replace.Text;
                _rule.UseRegex = regex.Checked; _rule.IgnoreCase = ignore.Checked; _rule.WholeName = whole.Checked;
                _rule.Case = casing.SelectedIndex; _rule.Start = (int)start.Value; _rule.Step = (int)step.Value;
                _rule.Digits = (int)digits.Value;
                UpdatePreview();
            }
            foreach (TextBox box in new[] { mask, ext, find, replace }) box.TextChanged += delegate { Changed(); };
            foreach (CheckBox box in new[] { regex, ignore, whole }) box.CheckedChanged += delegate { Changed(); };
            casing.SelectedIndexChanged += delegate { Changed(); };
            foreach (NumericUpDown box in new[] { start, step, digits }) box.ValueChanged += delegate { Changed(); };

            // Runs once before the form is shown, so the new names and the Rename button state are
            // ready without waiting for an edit.
            Changed();
        }

        private void UpdatePreview()
        {
            BatchRename.Preview(_items, _rule);
            List.BeginUpdate();
            for (int i = 0; i < _items.Count; i++)
            {
                RenameItem item = _items[i];
                ListViewItem row = List.Items[i];
                row.SubItems[1].Text = item.NewName;
                // Any error code other than regex, name or duplicate is reported as already
                // exists.
                row.SubItems[2].Text = item.Error == null ? "" : item.Error == "regex" ? Lang.T("expression invalide", "invalid expression") : item.Error == "name" ? Lang.T("nom interdit", "invalid name") : item.Error == "duplicate" ? Lang.T("nom en double", "duplicate name") : Lang.T("existe déjà", "already exists");
                // Red marks a problem, normal text a name that changes, and gray a name left as
                // is.
                row.ForeColor = item.Error != null ? Color.FromArgb(220, 70, 50) : item.Changed ? Ui.Fore : Ui.TextGray;
            }
            List.EndUpdate();
            int changed = _items.Count(i => i.Changed), errors = _items.Count(i => i.Error != null);
            Status.Text = changed + Lang.T(" à renommer", " to rename") + (errors > 0 ? "   •   " + errors + Lang.T(" problème(s) à corriger", " problem(s) to fix") : "");
            // Rename needs at least one change and no problem. For example, 3 changed items and 1
            // error show "3 to rename • 1 problem(s) to fix" and leave the button disabled.
            _apply.Enabled = changed > 0 && errors == 0;
        }

        private void Apply()
        {
            // The enable test is redone on a fresh preview instead of relying on the state left by
            // the last edit.
            UpdatePreview();
            if (!_apply.Enabled) return;
            try
            {
                BatchRename.Apply(_items);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception x)
            {
                Warn(Lang.T("Renommage annulé, les noms d'origine sont rétablis :\n", "Rename canceled, original names restored:\n") + x.Message);
                UpdatePreview();
            }
        }
    }
}
