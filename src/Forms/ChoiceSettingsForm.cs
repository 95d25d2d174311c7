/*
 * Modal picker that lists the given strings, opens on the entry matching the current value and
 * returns the user's choice through SelectedValue. The caller should read SelectedValue only after
 * the dialog returns OK. On Cancel, or when the dialog is closed any other way, SelectedValue
 * stays null because only SAVE sets it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AirRadioDemo.Forms
{
    internal sealed class ChoiceSettingsForm : Form
    {
        private readonly ListBox list;
        public string SelectedValue { get; private set; }

        public ChoiceSettingsForm(string title, string sub, string[] values, string selected)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 330);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Controls.Add(new Label
            {
                Text = sub,
                Left = 20,
                Top = 18,
                Width = 400,
                Height = 40,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = Theme.SectionFont,
                ForeColor = Theme.Accent
            });
            list = new ListBox
            {
                Left = 40,
                Top = 74,
                Width = 360,
                Height = 150,
                BackColor = Theme.PanelAlt,
                ForeColor = Theme.Text,
                Font = new Font("Segoe UI Semibold", 10F)
            };
            list.Items.AddRange(values);
            // Array.IndexOf gives -1 when selected is absent, and Math.Max turns that into the
            // first entry. For values {"A","B"} with selected "C", the list opens on "A". The
            // match is exact and case-sensitive.
            list.SelectedIndex = Math.Max(0, Array.IndexOf(values, selected));
            Controls.Add(list);

            Button save = CreateButton("SAVE", 80, Theme.AccentGreen);
            save.Click += delegate
            {
                // A row is selected from construction on, so SelectedItem is the highlighted
                // entry. Assigning DialogResult then closes the modal dialog.
                SelectedValue = list.SelectedItem.ToString();
                DialogResult = DialogResult.OK;
            };
            Controls.Add(save);
            Button cancel = CreateButton("CANCEL", 240, Theme.PanelAlt);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            Controls.Add(cancel);
        }

        /// <summary>
        /// Both buttons share row 252 and the same size. Only the caption, horizontal position and
        /// colour differ.
        /// </summary>
        private Button CreateButton(string text, int left, Color color)
        {
            return new Button
            {
                Text = text,
                Left = left,
                Top = 252,
                Width = 120,
                Height = 40,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = Theme.SectionFont
            };
        }
    }
}
