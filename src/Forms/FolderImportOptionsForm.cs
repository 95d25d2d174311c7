/*
 * Shows a modal dialog that asks for a music folder and whether start/end points should be scanned
 * after import, and hands both back through its two public properties. The folder is either typed
 * into the text box or chosen in a folder browser that fills the box. The import button accepts
 * only a trimmed path that names an existing directory, then copies the checkbox state and closes
 * with OK. On cancel, SelectedFolder stays null and the scan flag keeps the value passed to the
 * constructor.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;


namespace AirRadioDemo.Forms
{
    public sealed class FolderImportOptionsForm : Form
    {
        private readonly TextBox folderBox;
        private readonly CheckBox scanBox;
        /// <summary>
        /// Null until an import is accepted, so callers should read it only after the dialog has
        /// returned OK.
        /// </summary>
        public string SelectedFolder { get; private set; }
        public bool ScanStartEndAfterImport { get; private set; }

        public FolderImportOptionsForm(bool scanByDefault)
        {
            // Seeded here so the property already holds the default if the dialog is cancelled,
            // because SaveClick is the only other place that writes it.
            ScanStartEndAfterImport = scanByDefault;
            Text = "ADD FOLDER";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(570, 210);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            Controls.Add(new Label
            {
                Text = "Folder",
                Left = 18,
                Top = 18,
                Width = 120,
                Height = 28,
                ForeColor = Theme.Text,
                Font = Theme.SectionFont,
                TextAlign = ContentAlignment.MiddleLeft
            });
            folderBox = new TextBox { Left = 18, Top = 50, Width = 420, Height = 28, BackColor = Theme.PanelAlt, ForeColor = Theme.Text };
            Controls.Add(folderBox);
            // Placed right after the 420-wide text box that starts at 18, leaving a 10-pixel gap:
            // 18 + 420 + 10 = 448.
            Button browse = CreateButton("BROWSE", 448, 48, 96, Theme.Accent);
            browse.Click += BrowseClick;
            Controls.Add(browse);

            scanBox = new CheckBox
            {
                Text = "Scan start/end after import",
                Left = 18,
                Top = 96,
                Width = 280,
                Height = 28,
                Checked = scanByDefault,
                ForeColor = Theme.Text,
                BackColor = Theme.Window,
                Font = Theme.SectionFont
            };
            Controls.Add(scanBox);
            Controls.Add(new Label
            {
                Text = "Unchecked imports songs quickly and keeps full audio.",
                Left = 42,
                Top = 124,
                Width = 480,
                Height = 24,
                ForeColor = Theme.AccentOrange,
                TextAlign = ContentAlignment.MiddleLeft
            });

            Button save = CreateButton("IMPORT", 322, 160, 104, Theme.AccentGreen);
            save.Click += SaveClick;
            Button cancel = CreateButton("CANCEL", 438, 160, 104, Theme.Danger);
            // Setting DialogResult on a modal form closes it, and both properties are left
            // untouched.
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            Controls.Add(save);
            Controls.Add(cancel);
            // Enter goes through the same folder check as clicking IMPORT, and Escape behaves like
            // CANCEL.
            AcceptButton = save;
            CancelButton = cancel;
        }

        private void BrowseClick(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Select music folder";
                // With this form as owner, the browser stays modal over the dialog. A cancelled
                // browse leaves whatever was already typed.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    folderBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void SaveClick(object sender, EventArgs e)
        {
            // Whitespace around a typed path is dropped before it is checked and stored.
            string path = folderBox.Text == null ? string.Empty : folderBox.Text.Trim();
            // An empty path, or one that names no existing directory at the time of the check,
            // keeps the dialog open with a message. OK is therefore only returned together with a
            // folder that passed this check.
            if (path.Length == 0 || !Directory.Exists(path))
            {
                MessageBox.Show(this, "Select an existing folder.", "ADD FOLDER", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SelectedFolder = path;
            ScanStartEndAfterImport = scanBox.Checked;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Gives the three action buttons a shared style. The fixed height of 34 puts the row at
        /// top 160 at its bottom edge of 194, inside the 210-high client area.
        /// </summary>
        private static Button CreateButton(string text, int left, int top, int width, Color color)
        {
            return new Button
            {
                Text = text,
                Left = left,
                Top = top,
                Width = width,
                Height = 34,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = Theme.SectionFont,
                Cursor = Cursors.Hand
            };
        }
    }
}
