/*
 * Design picker with a live preview. The list offers four named designs, and each selection change
 * loads a matching PNG from the application folder or from an embedded resource. The constructor
 * maps the caller's current name, also accepting the PIC 1 to PIC 3 aliases, to a row. APPLY
 * returns that row's text in SelectedPic. The form disposes whatever preview image it holds, both
 * on replacement and on disposal.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace AirRadioDemo.Forms
{
    internal sealed class QuaraNoPicSettingsForm : Form
    {
        private readonly ListBox list;
        private readonly PictureBox preview;
        /// <summary>
        /// Null unless APPLY was pressed. It holds the display name, so an incoming "PIC 2" comes
        /// back as "AIRWAVE PRO".
        /// </summary>
        public string SelectedPic { get; private set; }

        public QuaraNoPicSettingsForm(string current)
        {
            Text = "QUARANO PIC";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(980, 680);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Controls.Add(new Label { Text = "QUARANO PIC - SELECT DESIGN", Dock = DockStyle.Top, Height = 54, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold), ForeColor = Theme.Accent });

            list = new ListBox
            {
                Left = 22,
                Top = 72,
                Width = 190,
                Height = 500,
                BackColor = Theme.PanelAlt,
                ForeColor = Theme.Text,
                Font = new Font("Segoe UI Semibold", 11F),
                ItemHeight = 42
            };
            list.Items.AddRange(new object[] { "VALMERIX", "AIRFLOW PRO", "AIRWAVE PRO", "AIRCAST PRO" });
            Controls.Add(list);

            preview = new PictureBox
            {
                Left = 230,
                Top = 72,
                Width = 725,
                Height = 500,
                BackColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            Controls.Add(preview);

            string name = (current ?? "VALMERIX").Trim().ToUpperInvariant();
            // Input is trimmed and upper-cased first, so " pic 1 " selects row 1. Null or unknown
            // names select VALMERIX at row 0.
            int selected = (name == "AIRFLOW PRO" || name == "PIC 1") ? 1 : (name == "AIRWAVE PRO" || name == "PIC 2") ? 2 : (name == "AIRCAST PRO" || name == "PIC 3") ? 3 : 0;
            // The handler is attached before SelectedIndex is set, so the initial assignment
            // already fires it and fills the preview. On a fresh list, even row 0 counts as a
            // change from -1.
            list.SelectedIndexChanged += delegate { LoadPreview(); };
            list.SelectedIndex = selected;

            Button apply = Button("APPLY", 340, Theme.AccentGreen);
            apply.Click += delegate
            {
                SelectedPic = list.SelectedItem == null ? "VALMERIX" : list.SelectedItem.ToString();
                DialogResult = DialogResult.OK;
            };
            Controls.Add(apply);
            Button cancel = Button("CANCEL", 530, Theme.PanelAlt);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            Controls.Add(cancel);
        }

        private void LoadPreview()
        {
            // The old image is detached before disposal, so the PictureBox never holds a disposed
            // image.
            if (preview.Image != null)
            {
                Image old = preview.Image;
                preview.Image = null;
                old.Dispose();
            }
            string selected = list.SelectedItem == null ? "VALMERIX" : list.SelectedItem.ToString();
            // VALMERIX and any unknown name load the CURRENT file from the application folder.
            string file = selected == "AIRFLOW PRO" ? "QUARANO-PIC-1.png" : selected == "AIRWAVE PRO" ? "QUARANO-PIC-2.png" : selected == "AIRCAST PRO" ? "QUARANO-PIC-3.png" : "QUARANO-PIC-CURRENT.png";
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            if (File.Exists(path))
            {
                // Image.FromFile keeps the file locked while the image lives. The pixels are
                // therefore copied into a new Bitmap and the loaded image is disposed at once,
                // leaving the PNG free to be replaced.
                using (Image img = Image.FromFile(path)) preview.Image = new Bitmap(img);
            }
            // Embedded-resource fallback. Spaces become dashes, so "AIRFLOW PRO" looks up
            // "AirRadioDemo.Skins.AIRFLOW-PRO.png". VALMERIX has no fallback and shows black if
            // its file is absent.
            if (preview.Image == null && selected != "VALMERIX")
            {
                string resource = "AirRadioDemo.Skins." + selected.Replace(" ", "-") + ".png";
                // GDI+ needs the source stream for the whole life of an image made from it. The
                // resource image is therefore also copied into a Bitmap before the stream closes.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                if (stream != null) using (Image img = Image.FromStream(stream)) preview.Image = new Bitmap(img);
            }
        }

        private Button Button(string text, int left, Color color)
        {
            return new Button { Text = text, Left = left, Top = 602, Width = 160, Height = 44, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = Theme.SectionFont };
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the last preview image, which the form created itself, before the base
            // class disposes the controls.
            if (disposing && preview != null && preview.Image != null) preview.Image.Dispose();
            base.Dispose(disposing);
        }
    }
}
