/*
 * A modal dialog that edits the station's safety and backup options. The constructor fills the
 * controls from the passed settings, or from SafetySettings.Default() when null. Only Save builds
 * a new SafetySettings from the controls' current values, stores it in Settings and closes with
 * OK; otherwise Settings stays null. The caller's backupNow handler is attached straight to the
 * BACKUP NOW button, so it runs while the dialog is open and does not go through Save.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AirRadioDemo.Models;

namespace AirRadioDemo.Forms
{
    public sealed class SafetySettingsForm : Form
    {
        private readonly TextBox folder;
        private readonly CheckBox backup;
        private readonly CheckBox recovery;
        private readonly CheckBox eventLog;
        private readonly NumericUpDown retention;
        public SafetySettings Settings { get; private set; }

        public SafetySettingsForm(SafetySettings settings, EventHandler backupNow)
        {
            // Falling back to defaults lets every later read of settings skip null checks.
            settings = settings ?? SafetySettings.Default();
            Text = "SAFETY & BACKUP";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(620, 380);
            BackColor = Theme.Window; ForeColor = Theme.Text; Font = Theme.BodyFont;

            Controls.Add(new Label { Text = "EMERGENCY MUSIC FOLDER", Left = 28, Top = 28, Width = 300, Height = 24, Font = Theme.SectionFont });
            folder = new TextBox { Left = 28, Top = 58, Width = 450, Text = settings.EmergencyMusicFolder ?? string.Empty };
            Button browse = Button("BROWSE", 488, 56, 100, Theme.Accent);
            browse.Click += Browse;
            Controls.Add(folder); Controls.Add(browse);

            backup = Check("AUTOMATIC DAILY BACKUP", 28, 112, settings.AutomaticDailyBackup);
            recovery = Check("CRASH RECOVERY", 28, 152, settings.CrashRecovery);
            eventLog = Check("EVENT LOG", 28, 192, settings.EventLogEnabled);
            Controls.Add(backup); Controls.Add(recovery); Controls.Add(eventLog);
            Controls.Add(new Label { Text = "KEEP BACKUPS (DAYS)", Left = 330, Top = 114, Width = 180, Height = 24 });
            // The stored value is clamped into 3..365 before assignment because NumericUpDown
            // throws when Value lies outside Minimum and Maximum; for example 0 becomes 3 and 1000
            // becomes 365.
            retention = new NumericUpDown { Left = 510, Top = 110, Width = 78, Minimum = 3, Maximum = 365, Value = Math.Max(3, Math.Min(365, settings.BackupRetentionDays)) };
            Controls.Add(retention);
            Button now = Button("BACKUP NOW", 330, 160, 258, Theme.AccentOrange);
            // The caller's handler receives this button as sender, and the edits on the form are
            // not passed to it.
            now.Click += backupNow; Controls.Add(now);

            Button save = Button("SAVE", 178, 300, 120, Theme.AccentGreen); save.Click += Save; Controls.Add(save);
            // Setting DialogResult on a modal form closes it, and Settings is left unset.
            Button cancel = Button("CANCEL", 320, 300, 120, Theme.PanelAlt); cancel.Click += delegate { DialogResult = DialogResult.Cancel; }; Controls.Add(cancel);
        }

        private void Browse(object sender, EventArgs e)
        {
            // The current text is used as the start path only when it names an existing directory;
            // otherwise the dialog opens at its own default location.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select emergency music folder", SelectedPath = Directory.Exists(folder.Text) ? folder.Text : string.Empty })
                if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
        }
        private void Save(object sender, EventArgs e)
        {
            // The folder text is only trimmed, so an empty path can be saved. The cast is lossless
            // because the control keeps the value a whole number between 3 and 365.
            Settings = new SafetySettings { EmergencyMusicFolder = folder.Text.Trim(), AutomaticDailyBackup = backup.Checked, BackupRetentionDays = (int)retention.Value, CrashRecovery = recovery.Checked, EventLogEnabled = eventLog.Checked };
            DialogResult = DialogResult.OK;
        }
        private static CheckBox Check(string text, int left, int top, bool value) { return new CheckBox { Text = text, Left = left, Top = top, Width = 260, Height = 28, Checked = value, ForeColor = Theme.Text }; }
        private static Button Button(string text, int left, int top, int width, Color color) { return new Button { Text = text, Left = left, Top = top, Width = width, Height = 38, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = Theme.SectionFont }; }
    }
}
