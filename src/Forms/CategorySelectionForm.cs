/*
 * Modal dialog that asks which radio category imported songs should go into. It reports the choice
 * through SelectedCategory once IMPORT is clicked.
 */
using System.Drawing;
using System.Windows.Forms;
using AirRadioDemo.Models;

namespace AirRadioDemo.Forms
{
    public sealed class CategorySelectionForm : Form
    {
        private readonly ComboBox categoryBox;
        /// <summary>
        /// Returns the selected entry's text. The combo is DropDownList, so it can only be one of
        /// the listed categories.
        /// </summary>
        public string SelectedCategory { get { return categoryBox.Text; } }

        public CategorySelectionForm()
        {
            Text = "Select Import Category";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(390, 145);
            BackColor = Theme.Window;
            Controls.Add(new Label { Text = "Category for imported songs", Left = 18, Top = 18, Width = 340, ForeColor = Theme.Text, Font = Theme.SectionFont });
            categoryBox = new ComboBox { Left = 18, Top = 48, Width = 340, DropDownStyle = ComboBoxStyle.DropDownList };
            categoryBox.Items.AddRange(RadioCategories.All);
            // Pre-selects the first category. This requires RadioCategories.All to be non-empty,
            // because selecting index 0 of an empty list throws.
            categoryBox.SelectedIndex = 0;
            Controls.Add(categoryBox);
            Button ok = new Button { Text = "IMPORT", Left = 178, Top = 92, Width = 86, BackColor = Theme.AccentGreen, ForeColor = Color.White, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "CANCEL", Left = 272, Top = 92, Width = 86, BackColor = Theme.Danger, ForeColor = Color.White, DialogResult = DialogResult.Cancel };
            // The buttons' DialogResult values close the dialog; Enter acts as IMPORT and Escape
            // as CANCEL.
            Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
        }
    }
}
