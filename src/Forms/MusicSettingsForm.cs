/*
 * Action dialog with three wide buttons, CLEAN MISSING, RELINK FOLDER and AUTO CUE SCAN, each
 * running a handler the caller supplies, plus a CLOSE button. The form only forwards clicks and
 * does no work itself. It stays open after each action, so several actions can run before it is
 * closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AirRadioDemo.Forms
{
    internal sealed class MusicSettingsForm : Form
    {
        public MusicSettingsForm(EventHandler clean, EventHandler relink, EventHandler cue)
        {
            Text = "SET MUSIC";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(450, 330);
            BackColor = Theme.Window;
            Controls.Add(new Label
            {
                Text = "SET MUSIC",
                Dock = DockStyle.Top,
                Height = 60,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold),
                ForeColor = Theme.Accent
            });
            // Rows sit 60 pixels apart: 46-pixel buttons separated by 14-pixel gaps.
            AddActionButton("CLEAN MISSING", 76, Color.FromArgb(165, 78, 22), clean);
            AddActionButton("RELINK FOLDER", 136, Color.FromArgb(88, 47, 150), relink);
            AddActionButton("AUTO CUE SCAN", 196, Color.FromArgb(0, 132, 120), cue);
            Button close = new Button
            {
                Text = "CLOSE",
                Left = 165,
                Top = 268,
                Width = 120,
                Height = 38,
                BackColor = Theme.PanelAlt,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // CLOSE returns OK whichever actions ran.
            close.Click += delegate { DialogResult = DialogResult.OK; };
            Controls.Add(close);
        }

        private void AddActionButton(string text, int top, Color color, EventHandler handler)
        {
            Button button = new Button
            {
                Text = text,
                Left = 38,
                Top = top,
                Width = 374,
                Height = 46,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = Theme.SectionFont
            };
            // The handler is checked for null at click time, so a null handler gives a button that
            // does nothing. When present, it receives this form as sender and empty event args.
            button.Click += delegate { if (handler != null) handler(this, EventArgs.Empty); };
            Controls.Add(button);
        }
    }
}
