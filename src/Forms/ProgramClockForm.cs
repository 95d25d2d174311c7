/*
 * Shows a modal dialog for picking a date and a quarter-hour time, and returns the two combined as
 * ScheduledAt. The constructor seeds the date picker with the date part of the given value and the
 * time list with its HH:mm text. DateTime.MinValue counts as no value and is replaced by today's
 * date and the current time. SAVE CLOCK parses the chosen entry back into a TimeSpan and adds it
 * to the picked date.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AirRadioDemo.Forms
{
    public sealed class ProgramClockForm : Form
    {
        private readonly DateTimePicker datePicker;
        private readonly ComboBox timeBox;

        /// <summary>
        /// Remains default(DateTime) unless SAVE CLOCK was used.
        /// </summary>
        public DateTime ScheduledAt { get; private set; }

        public ProgramClockForm(DateTime current)
        {
            Text = "PROGRAM CLOCK";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(330, 155);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            Controls.Add(new Label { Text = "DATE", Left = 18, Top = 16, Width = 90, ForeColor = Theme.Muted, Font = Theme.SectionFont });
            datePicker = new DateTimePicker { Left = 115, Top = 12, Width = 185, Format = DateTimePickerFormat.Short, Value = current == DateTime.MinValue ? DateTime.Today : current.Date };
            Controls.Add(datePicker);

            Controls.Add(new Label { Text = "TIME", Left = 18, Top = 54, Width = 90, ForeColor = Theme.Muted, Font = Theme.SectionFont });
            timeBox = new ComboBox { Left = 115, Top = 50, Width = 185, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (string item in BuildTimes())
            {
                timeBox.Items.Add(item);
            }
            // Only times that fall exactly on a quarter hour match an entry. For example, 14:30 is
            // selected, while 14:37 falls back to 00:00, as does the current clock time when it is
            // off a quarter hour.
            string currentTime = (current == DateTime.MinValue ? DateTime.Now : current).ToString("HH:mm");
            timeBox.SelectedItem = timeBox.Items.Contains(currentTime) ? currentTime : "00:00";
            Controls.Add(timeBox);

            Button save = new Button { Text = "SAVE CLOCK", Left = 106, Top = 102, Width = 110, Height = 32, BackColor = Theme.AccentGreen, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            save.Click += SaveClick;
            Controls.Add(save);
            Button cancel = new Button { Text = "CANCEL", Left = 224, Top = 102, Width = 76, Height = 32, BackColor = Theme.Danger, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = save;
            CancelButton = cancel;
        }

        private void SaveClick(object sender, EventArgs e)
        {
            TimeSpan time;
            // Entries have the form HH:mm, which TimeSpan reads as hours and minutes. A missing or
            // unreadable selection counts as midnight.
            if (!TimeSpan.TryParse(Convert.ToString(timeBox.SelectedItem), out time)) time = TimeSpan.Zero;
            // Only the date part of the picker is used, so a picked day plus the 14:30 entry gives
            // that day at 14:30:00.
            ScheduledAt = datePicker.Value.Date.Add(time);
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Yields 96 entries in order, from 00:00 to 23:45 in 15-minute steps.
        /// </summary>
        private static IEnumerable<string> BuildTimes()
        {
            for (int hour = 0; hour < 24; hour++)
            {
                yield return hour.ToString("00") + ":00";
                yield return hour.ToString("00") + ":15";
                yield return hour.ToString("00") + ":30";
                yield return hour.ToString("00") + ":45";
            }
        }
    }
}
