/*
 * Shows a borderless, always-on-top splash window centred on the screen, with an optional logo
 * above a loading headline and a thin accent bar. The constructor builds a three-row table and
 * then loads the logo from the application's base directory. If that file is absent, the picture
 * box is left empty and the rest of the layout is unchanged. The form owns the bitmap it loaded
 * and disposes it when it closes.
 */
#nullable disable
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AirRadioDemo.Forms
{
    /// <summary>
    /// QuaraNo opening screen. The logo is loaded at runtime so the .cs build 
    /// does not depend on a .resources compiler path. If the PNG is 
    /// temporarily missing, the larger text headline still launches cleanly.
    /// </summary>
    public sealed class SplashForm : Form
    {
        /// <summary>
        /// Bitmap owned by this form, or null when the logo file was not found. It is released in
        /// OnFormClosed.
        /// </summary>
        private Image logo;

        public SplashForm()
        {
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(680, 430);
            BackColor = Color.FromArgb(6, 17, 31);
            ShowInTaskbar = false;
            TopMost = true;

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(28), BackColor = BackColor };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The logo row takes whatever height is left after the two fixed rows and the 28 px
            // padding. The logo therefore shrinks with the window while the headline and bar keep
            // their size.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            Controls.Add(root);

            logo = LoadLogo();
            // Zoom keeps the logo's aspect ratio inside its row, and a null Image leaves the row
            // blank.
            var pic = new PictureBox { Dock = DockStyle.Fill, Image = logo, SizeMode = PictureBoxSizeMode.Zoom, BackColor = BackColor, Margin = new Padding(0) };
            var text = new Label
            {
                Dock = DockStyle.Fill,
                Text = "QUARANO PRO LOADING",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 20f, FontStyle.Bold),
                BackColor = BackColor
            };
            // The wide side margins narrow the accent bar to the middle of the bottom row.
            var line = new Panel { Dock = DockStyle.Fill, Height = 3, BackColor = Color.FromArgb(46, 169, 223), Margin = new Padding(110, 7, 110, 14) };

            root.Controls.Add(pic, 0, 0);
            root.Controls.Add(text, 0, 1);
            root.Controls.Add(line, 0, 2);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The field is set to null after disposal, so a repeated close does not dispose the
            // same image twice.
            if (logo != null) { logo.Dispose(); logo = null; }
            base.OnFormClosed(e);
        }

        private static Image LoadLogo()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AIR-PLAY-LOGO.ico.png");
            if (!File.Exists(file)) return null;
            // Image.FromFile keeps the file open for the life of the image it returns. Copying it
            // into a new Bitmap lets the using block release the file straight away.
            using (var original = Image.FromFile(file)) return new Bitmap(original);
        }
    }
}
