/*
 * Settings menu handlers and the skin and colour-theme code for the main form. Each settings
 * handler normalizes the settings object it touches, changes it through a dialog, a message box or
 * a plain toggle, and then calls SaveLibrary; the backup handlers call safetyService for forced or
 * daily backups. For themes, the form's original colours are captured into dictionaries the first
 * time a theme is applied and restored before each palette, so palettes never stack on one
 * another. Skins rebuild the mainRoot table from the same view objects, and ApplyQuaraNoPic
 * reapplies the current theme before the new layout.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using AirRadioDemo.Audio;
using AirRadioDemo.Forms;
using AirRadioDemo.Models;
using AirRadioDemo.Services;

namespace AirRadioDemo
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Shows an ON/OFF choice with the current state preselected. On OK it writes the LUFS flag
        /// and sets the monitor auto-level mode to match, radio when ON and off when OFF. Cancel
        /// leaves both settings unchanged and saves nothing.
        /// </summary>
        private void ToggleLufsLevel(object sender, EventArgs e)
        {
            // The field is replaced by the normalizer's result before any property is read, so
            // every later step works on the normalized object.
            safetySettings = NormalizeSafetySettings(safetySettings);
            string current = safetySettings.LufsNormalizationEnabled ? "ON" : "OFF";
            using (var dialog = new ChoiceSettingsForm("LUFS LEVEL", "Choose loudness control: ON / OFF", new[] { "ON", "OFF" }, current))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The match ignores case, so any other value, including null, counts as OFF.
                bool enabled = string.Equals(dialog.SelectedValue, "ON", StringComparison.OrdinalIgnoreCase);
                safetySettings.LufsNormalizationEnabled = enabled;
                // monitorSettings is normalized here as well, because one of its fields is written
                // on the next line.
                monitorSettings = NormalizeMonitorSettings(monitorSettings);
                monitorSettings.AutoLevelMode = enabled ? AutoLevelRadio : AutoLevelOff;
                SaveLibrary();
                MessageBox.Show(this, "LUFS loudness control saved: " + (enabled ? "ON" : "OFF") + ".\n\nPlayback gain is adjusted without changing the original audio files.", "LUFS LEVEL", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void OpenAutomaticBackup(object sender, EventArgs e)
        {
            safetySettings = NormalizeSafetySettings(safetySettings);
            // The buttons map as Yes = toggle, No = back up now, Cancel = stage yesterday's
            // backup. Closing the box with the window button also returns Cancel, so staging asks
            // once more and goes ahead only on Yes.
            var answer = MessageBox.Show(this, "Automatic daily backup is " + (safetySettings.AutomaticDailyBackup ? "ON" : "OFF") + ".\n\nYES: turn it " + (safetySettings.AutomaticDailyBackup ? "OFF" : "ON") + "\nNO: create a backup now\nCANCEL: restore the previous day on next start", "AUTOMATIC BACKUP", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Yes)
            {
                // After a toggle, RunAutomaticBackup runs at once. It returns early when the flag
                // is now off, so only switching it ON makes an immediate non-forced backup and
                // prunes old backups.
                safetySettings.AutomaticDailyBackup = !safetySettings.AutomaticDailyBackup;
                SaveLibrary();
                RunAutomaticBackup();
                return;
            }
            if (answer == DialogResult.No)
            {
                // This reuses the manual handler, which saves, waits for pending saves, makes a
                // forced backup and shows its own result box.
                ManualBackupNow(sender, e);
                return;
            }
            if (MessageBox.Show(this, "Restore the previous day on next start?", "RESTORE BACKUP", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // A null or empty path means nothing was staged, and both the message text and the
            // icon switch on that.
            string path = safetyService.StagePreviousDayBackup();
            MessageBox.Show(this, string.IsNullOrEmpty(path) ? "No previous-day backup was found." : "Previous-day backup selected. Close and reopen QuaraNo to load it.\n\n" + path, "RESTORE BACKUP", MessageBoxButtons.OK, string.IsNullOrEmpty(path) ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Flips the flag with no confirmation, saves, and then reports the new state.
        /// </summary>
        private void ToggleCrashRecovery(object sender, EventArgs e)
        {
            safetySettings = NormalizeSafetySettings(safetySettings);
            safetySettings.CrashRecovery = !safetySettings.CrashRecovery;
            SaveLibrary();
            MessageBox.Show(this, "Crash recovery is now " + (safetySettings.CrashRecovery ? "ON" : "OFF") + ".", "CRASH RECOVERY", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OpenEventLogSettings(object sender, EventArgs e)
        {
            safetySettings = NormalizeSafetySettings(safetySettings);
            // Yes opens the log folder, No toggles logging, and Cancel does nothing. Only the No
            // branch changes a setting and saves.
            var answer = MessageBox.Show(this, "Event log is " + (safetySettings.EventLogEnabled ? "ON" : "OFF") + ".\n\nYES: open log folder\nNO: turn logging " + (safetySettings.EventLogEnabled ? "OFF" : "ON"), "EVENT LOG", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.No)
            {
                safetySettings.EventLogEnabled = !safetySettings.EventLogEnabled;
                SaveLibrary();
                return;
            }
            if (answer == DialogResult.Yes)
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                // CreateDirectory succeeds when the folder already exists, so Explorer can open
                // the folder even before any log has been written.
                Directory.CreateDirectory(folder);
                Process.Start("explorer.exe", folder);
            }
        }

        private void OpenEncoderSettings(object sender, EventArgs e)
        {
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            // Only an explicit false shows OFF in the dialog. Every other value is presented as
            // ON.
            var current = broadcastSettings.EncoderAutoStart == false ? "OFF" : "ON";
            using (var dialog = new ChoiceSettingsForm("ENCODER", "Start encoder automatically with QuaraNo", new[] { "ON", "OFF" }, current))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                broadcastSettings.EncoderAutoStart = string.Equals(dialog.SelectedValue, "ON", StringComparison.OrdinalIgnoreCase);
                SaveLibrary();
                // The choice takes effect at once as well as being stored. OFF stops the embedded
                // runtime, and ON goes through the same streaming start used at startup.
                if (broadcastSettings.EncoderAutoStart == false)
                {
                    EmbeddedButtRuntime.Stop();
                    Say("ENCODER AUTO START OFF");
                }
                else
                {
                    StartLiveStreamingAtStartup();
                    Say("ENCODER AUTO START ON");
                }
            }
        }

        /// <summary>
        /// The stored preset is pushed into the audio engine before the dialog opens, so the dialog
        /// and the engine start out in agreement. The dialog gets callbacks for on/off, preset
        /// changes and level polling, so its changes apply live. Its result is ignored and the save
        /// always runs after it closes.
        /// </summary>
        private void ToggleProcessor(object sender, EventArgs e)
        {
            monitorSettings = NormalizeMonitorSettings(monitorSettings);
            audio.SetProcessorPreset(monitorSettings.ProcessorPreset);
            using (var dialog = new ProcessorForm(processorHost.IsRunning, monitorSettings.ProcessorPreset, ApplyProcessorState, ApplyProcessorPreset, audio.GetProcessorLevels))
                dialog.ShowDialog(sender as IWin32Window ?? this);
            SaveLibrary();
        }

        /// <summary>
        /// Updates the audio flag, starts or stops the processor host, and records the state in the
        /// settings. It does not save; ToggleProcessor saves after its dialog closes.
        /// </summary>
        private void ApplyProcessorState(bool enabled)
        {
            audio.SetProcessorEnabled(enabled);
            if (enabled) processorHost.Start(); else processorHost.Stop();
            monitorSettings.ProcessorEnabled = enabled;
        }

        private void ApplyProcessorPreset(string preset)
        {
            // The stored preset is the Preset of the profile built from the input, not the raw
            // string the dialog passed.
            monitorSettings.ProcessorPreset = ProcessorProfiles.Create(preset).Preset;
            audio.SetProcessorPreset(monitorSettings.ProcessorPreset);
        }
        /// <summary>
        /// Startup path: the preset is always pushed to the audio engine, but the host is started
        /// only when the saved flag is on. When the flag is off the host is left untouched.
        /// </summary>
        private void StartProcessorIfEnabled()
        {
            monitorSettings = NormalizeMonitorSettings(monitorSettings);
            audio.SetProcessorPreset(monitorSettings.ProcessorPreset);
            if (!monitorSettings.ProcessorEnabled) return;
            ApplyProcessorState(true);
        }

        private void OpenSafetySettings(object sender, EventArgs e)
        {
            // The dialog gets a normalized copy of the settings and the manual backup handler, so
            // it can trigger a backup itself.
            using (var dialog = new SafetySettingsForm(NormalizeSafetySettings(safetySettings), ManualBackupNow))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // On OK the whole settings object is replaced by the dialog's result. The
                // automatic backup then runs straight away, so a newly enabled daily backup
                // happens without waiting.
                safetySettings = NormalizeSafetySettings(dialog.Settings);
                SaveLibrary();
                RunAutomaticBackup();
                Say("Safety settings saved");
            }
        }

        private void ManualBackupNow(object sender, EventArgs e)
        {
            // Saving and then waiting up to the 5000 limit for pending store writes comes first,
            // so the forced backup reflects current data. A null or empty result is reported as
            // failure.
            SaveLibrary();
            store.WaitForPendingSaves(5000);
            string result = safetyService.CreateBackup(force: true);
            if (string.IsNullOrEmpty(result)) MessageBox.Show(this, "Backup could not be created.", "BACKUP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else MessageBox.Show(this, "Backup saved:\n" + result, "BACKUP", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Makes a non-forced backup, then removes backups older than the retention setting. Any
        /// exception from either step is written to the backup error log instead of being thrown,
        /// so callers never see a failure box. If CreateBackup throws, no expired backups are
        /// removed.
        /// </summary>
        private void RunAutomaticBackup()
        {
            safetySettings = NormalizeSafetySettings(safetySettings);
            if (!safetySettings.AutomaticDailyBackup) return;
            try { safetyService.CreateBackup(force: false); safetyService.RemoveExpiredBackups(safetySettings.BackupRetentionDays); }
            catch (Exception ex) { WriteRuntimeLog("AirRadio-backup-error.log", ex); }
        }

        /// <summary>
        /// Trims and uppercases the input, so " ocean " becomes OCEAN. Null, blank or unknown names
        /// such as "blue" become ORIGINAL. Seven names besides ORIGINAL are recognized.
        /// </summary>
        private static string NormalizeQuaraNoFormTheme(string value)
        {
            string text = string.IsNullOrWhiteSpace(value) ? "ORIGINAL" : value.Trim().ToUpperInvariant();
            return text == "OCEAN" || text == "SUNSET" || text == "NEON" || text == "FESTIVAL" || text == "SILVER" || text == "GOLD" || text == "DARK" ? text : "ORIGINAL";
        }

        private bool IsMetallicQuaraNoTheme()
        {
            // The comparison is against uppercase names, so it relies on the field holding a
            // normalized value.
            return quaraNoFormTheme == "SILVER" || quaraNoFormTheme == "GOLD";
        }

        private static string NormalizeQuaraNoPic(string value)
        {
            // The result is VALMERIX whatever the input, so ApplyQuaraNoPic always lays out the
            // classic arrangement.
            return "VALMERIX";
        }

        private void ApplyQuaraNoPic(string selectedPic)
        {
            // The current theme is reapplied first: captured colours are restored and the palette
            // is repainted. Then the layout for the skin is built, and the whole form and its
            // children are invalidated.
            string pic = NormalizeQuaraNoPic(selectedPic);
            string theme = quaraNoFormTheme;
            ApplyQuaraNoFormTheme(theme);
            // This writes back the value read before the call, overriding the normalized name set
            // inside ApplyQuaraNoFormTheme.
            quaraNoFormTheme = theme;
            quaraNoPic = pic;
            ApplyQuaraNoLayout(pic);
            Invalidate(true);
        }

        private void ApplyQuaraNoLayout(string pic)
        {
            // Returns with no change while any core view is still null. SuspendLayout is paired
            // with ResumeLayout in the finally block, so layout resumes even if a step throws.
            if (mainRoot == null || deckAView == null || deckBView == null || queueView == null || libraryView == null || bottomView == null || status == null) return;
            SuspendLayout();
            try
            {
                // Only VALMERIX uses the classic layout. Every other skin name counts as
                // modern.
                bool modern = pic != "VALMERIX";
                foreach (Control control in modernSkinOnlyControls) control.Visible = modern;
                // The two volume controls are visible only in the classic layout, the reverse of
                // the modern-only controls above.
                if (volA != null) volA.Visible = !modern;
                if (volB != null) volB.Visible = !modern;
                // Modern skins use narrower fixed columns. For example, deck A's second column is
                // 78 in a modern skin and 220 in the classic one.
                if (deckALayout != null && deckALayout.ColumnStyles.Count > 1) deckALayout.ColumnStyles[1].Width = modern ? 78F : 220F;
                if (deckBLayout != null && deckBLayout.ColumnStyles.Count > 1) deckBLayout.ColumnStyles[1].Width = modern ? 72F : 188F;
                foreach (var header in deckHeaderLayouts) if (header.ColumnStyles.Count > 1) header.ColumnStyles[1].Width = modern ? 96F : 158F;
                if (libraryWorkspaceLayout != null && libraryWorkspaceLayout.ColumnStyles.Count > 1) libraryWorkspaceLayout.ColumnStyles[1].Width = modern ? 156F : 252F;
                // In the classic layout the shell's sidebar column and header row collapse to 0,
                // so only the main area shows.
                if (skinShell != null) { skinShell.ColumnStyles[0].Width = modern ? 160F : 0F; skinShell.RowStyles[0].Height = modern ? 58F : 0F; }
                if (skinSidebar != null) skinSidebar.Visible = modern;
                if (skinHeader != null) skinHeader.Visible = modern;
                if (skinTitle != null) skinTitle.Text = pic;
                // AIRFLOW PRO shows the aux view's second tab, and every other skin shows the
                // first.
                if (skinAuxView is TabControl tabs && tabs.TabPages.Count > 1) tabs.SelectedIndex = pic == "AIRFLOW PRO" ? 1 : 0;
                ApplySkinChrome(pic);
                // Removing the views from Controls does not dispose them. The same objects are
                // added back below in the new cells.
                mainRoot.Controls.Clear();
                mainRoot.ColumnStyles.Clear();
                mainRoot.RowStyles.Clear();
                // The three PRO layouts share one shape: three percent columns adding up to 100
                // (34/32/34 here), and four rows. The rows are a fixed top, a 100 percent row that
                // takes the remaining height, a fixed bottom strip and a fixed status row. The
                // bottom view and the status bar span all three columns.
                if (pic == "AIRFLOW PRO")
                {
                    mainRoot.ColumnCount = 3; mainRoot.RowCount = 4; mainRoot.Padding = new Padding(8);
                    mainRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F)); mainRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F)); mainRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
                    mainRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 255F)); mainRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); mainRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 132F)); mainRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
                    mainRoot.Controls.Add(deckAView, 0, 0); mainRoot.Controls.Add(skinBroadcastView, 1, 0); mainRoot.Controls.Add(deckBView, 2, 0);
                    mainRoot.Controls.Add(queueView, 0, 1); mainRoot.Controls.Add(libraryView, 1, 1); mainRoot.Controls.Add(skinAuxView, 2, 1);
                    mainRoot.Controls.Add(bottomView, 0, 2); mainRoot.SetColumnSpan(bottomView, 3);
                    mainRoot.Controls.Add(status, 0, 3); mainRoot.SetColumnSpan(status, 3);
                }
                else if (pic == "AIRWAVE PRO")
                {
                    mainRoot.ColumnCount = 3; mainRoot.RowCount = 4; mainRoot.Padding = new Padding(5);
                    mainRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37F)); mainRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26F)); mainRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37F));
                    mainRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 285F)); mainRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); mainRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 140F)); mainRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
                    mainRoot.Controls.Add(deckAView, 0, 0); mainRoot.Controls.Add(skinBroadcastView, 1, 0); mainRoot.Controls.Add(deckBView, 2, 0);
                    mainRoot.Controls.Add(queueView, 0, 1); mainRoot.Controls.Add(libraryView, 1, 1); mainRoot.Controls.Add(skinAuxView, 2, 1);
                    mainRoot.Controls.Add(bottomView, 0, 2); mainRoot.SetColumnSpan(bottomView, 3);
                    mainRoot.Controls.Add(status, 0, 3); mainRoot.SetColumnSpan(status, 3);
                }
                else if (pic == "AIRCAST PRO")
                {
                    mainRoot.ColumnCount = 3; mainRoot.RowCount = 4; mainRoot.Padding = new Padding(12);
                    mainRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F)); mainRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F)); mainRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
                    mainRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 255F)); mainRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); mainRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 175F)); mainRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
                    // AIRCAST PRO puts the now-playing view in the middle top cell, where the
                    // other two PRO layouts use the broadcast view.
                    mainRoot.Controls.Add(deckAView, 0, 0); mainRoot.Controls.Add(skinNowPlayingView, 1, 0); mainRoot.Controls.Add(deckBView, 2, 0);
                    mainRoot.Controls.Add(queueView, 0, 1); mainRoot.Controls.Add(libraryView, 1, 1); mainRoot.Controls.Add(skinAuxView, 2, 1);
                    mainRoot.Controls.Add(bottomView, 0, 2); mainRoot.SetColumnSpan(bottomView, 3);
                    mainRoot.Controls.Add(status, 0, 3); mainRoot.SetColumnSpan(status, 3);
                }
                else
                {
                    // The fallback, which VALMERIX uses, is two equal columns with no middle or
                    // aux view, so the spans cover two columns.
                    mainRoot.ColumnCount = 2; mainRoot.RowCount = 4; mainRoot.Padding = new Padding(7);
                    mainRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); mainRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                    mainRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 230F)); mainRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); mainRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 165F)); mainRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
                    mainRoot.Controls.Add(deckAView, 0, 0); mainRoot.Controls.Add(deckBView, 1, 0);
                    mainRoot.Controls.Add(queueView, 0, 1); mainRoot.Controls.Add(libraryView, 1, 1);
                    mainRoot.Controls.Add(bottomView, 0, 2); mainRoot.SetColumnSpan(bottomView, 2);
                    mainRoot.Controls.Add(status, 0, 3); mainRoot.SetColumnSpan(status, 2);
                }
                if (skinShell != null) skinShell.Visible = true;
                // The reference surface is removed from the form and disposed, and every field
                // pointing into it is nulled, so later code finds nulls instead of disposed
                // controls.
                if (referenceSkinSurface != null) { Controls.Remove(referenceSkinSurface); referenceSkinSurface.Dispose(); referenceSkinSurface = null; referenceNowTitle = referenceNowArtist = null; referenceNowTime = null; }
            }
            finally { ResumeLayout(true); }
        }

        private void ApplySkinChrome(string pic)
        {
            // Picks body, sidebar, accent and danger colours for the skin. In the fallback the
            // sidebar colour equals the body colour.
            if (skinHeader == null || skinSidebar == null || skinTitle == null || skinStatus == null) return;
            Color body, sidebar, accent, danger;
            if (pic == "AIRFLOW PRO") { body = Color.FromArgb(3, 17, 29); sidebar = Color.FromArgb(5, 24, 40); accent = Color.FromArgb(0, 202, 232); danger = Color.FromArgb(248, 50, 60); }
            else if (pic == "AIRWAVE PRO") { body = Color.FromArgb(7, 17, 25); sidebar = Color.FromArgb(8, 24, 35); accent = Color.FromArgb(20, 211, 198); danger = Color.FromArgb(235, 70, 38); }
            else if (pic == "AIRCAST PRO") { body = Color.FromArgb(25, 16, 52); sidebar = Color.FromArgb(27, 20, 58); accent = Color.FromArgb(145, 80, 255); danger = Color.FromArgb(247, 42, 83); }
            else { body = Color.FromArgb(6, 17, 31); sidebar = body; accent = Color.DeepSkyBlue; danger = Color.FromArgb(220, 38, 38); }
            skinHeader.BackColor = body; skinSidebar.BackColor = sidebar; skinTitle.ForeColor = accent; skinStatus.ForeColor = danger;
            foreach (Control control in skinSidebar.Controls) if (control is Button button)
            {
                // Sidebar buttons are the sidebar colour lightened by (8, 12, 16), each capped at
                // 255. AIRFLOW PRO's (5, 24, 40) becomes (13, 36, 56).
                button.BackColor = Color.FromArgb(Math.Min(255, sidebar.R + 8), Math.Min(255, sidebar.G + 12), Math.Min(255, sidebar.B + 16));
                button.FlatAppearance.BorderColor = accent;
            }
            // The recursive modern styling runs only for non-classic skins, with body as the
            // window colour and sidebar as the panel colour.
            if (pic != "VALMERIX") ApplyModernControlStyle(mainRoot, body, sidebar, accent);
        }

        /// <summary>
        /// Walks the whole tree depth-first, styling grids, buttons, group boxes, tab controls and
        /// dark container panels. The grid line colour is a 3:1 integer blend of panel and accent.
        /// With AIRFLOW PRO's (5, 24, 40) and (0, 202, 232) that gives (15/4, 274/4, 352/4) = (3,
        /// 68, 88).
        /// </summary>
        private void ApplyModernControlStyle(Control parent, Color window, Color panel, Color accent)
        {
            if (parent == null) return;
            foreach (Control child in parent.Controls)
            {
                if (child is DataGridView grid)
                {
                    grid.BackgroundColor = window;
                    grid.GridColor = Color.FromArgb((panel.R * 3 + accent.R) / 4, (panel.G * 3 + accent.G) / 4, (panel.B * 3 + accent.B) / 4);
                    grid.DefaultCellStyle.BackColor = panel;
                    grid.DefaultCellStyle.ForeColor = Color.FromArgb(230, 236, 244);
                    // An alpha of 110 lets the cell background show through the accent colour on
                    // selected cells.
                    grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(110, accent);
                    grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(Math.Min(255, panel.R + 6), Math.Min(255, panel.G + 7), Math.Min(255, panel.B + 9));
                    grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(Math.Min(255, panel.R + 12), Math.Min(255, panel.G + 18), Math.Min(255, panel.B + 24));
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = accent;
                }
                else if (child is Button button)
                {
                    button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 1;
                    var backColor = button.BackColor;
                    // Only dark buttons, with brightness below .28, get the accent border. Lighter
                    // buttons keep their existing border colour.
                    if (backColor.GetBrightness() < .28F) button.FlatAppearance.BorderColor = Color.FromArgb(150, accent);
                    // The new font keeps the button's style and is never smaller than 8 points.
                    button.Font = new Font("Segoe UI Semibold", Math.Max(8F, button.Font.Size), button.Font.Style);
                }
                else if (child is GroupBox group) { group.ForeColor = accent; group.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold); }
                else if (child is TabControl tabs) { tabs.BackColor = panel; tabs.ForeColor = accent; }
                else if (child is Panel || child is TableLayoutPanel || child is FlowLayoutPanel) { if (child.BackColor.GetBrightness() < .22F) child.BackColor = panel; }
                // The recursion runs for every child whatever its type, so controls nested inside
                // grids' or buttons' parents are reached too.
                ApplyModernControlStyle(child, window, panel, accent);
            }
        }

        /// <summary>
        /// The theme name is normalized and stored before any palette is applied. ORIGINAL stops
        /// after restoring the captured colours and refreshing the queue rows and cards.
        /// </summary>
        private void ApplyQuaraNoFormTheme(string selectedTheme)
        {
            var theme = NormalizeQuaraNoFormTheme(selectedTheme);
            // Capture happens only while the dictionary is empty, that is on the first call.
            // Restoring before every palette means each theme starts from the captured colours
            // rather than from the previous theme.
            if (originalBackColors.Count == 0) CaptureOriginalColors(this);
            RestoreOriginalColors(this);
            quaraNoFormTheme = theme;
            if (theme == "ORIGINAL")
            {
                RefreshQueueRowColors();
                ResizeQueueCards();
                Invalidate(true);
                return;
            }

            Color appBg, panelBg, controlBg, text;
            // Accent arrays hold two colours for most themes and four for NEON and for the final
            // branch. After the ORIGINAL return, FESTIVAL is the only name that reaches the final
            // branch.
            Color[] accents;
            if (theme == "DARK")
            {
                appBg = Color.FromArgb(10, 10, 12); panelBg = Color.FromArgb(23, 23, 26); controlBg = Color.FromArgb(36, 36, 40); text = Color.FromArgb(240, 240, 242);
                accents = new[] { Color.FromArgb(54, 54, 60), Color.FromArgb(81, 93, 47) };
            }
            else if (theme == "OCEAN")
            {
                appBg = Color.FromArgb(4, 22, 38); panelBg = Color.FromArgb(7, 43, 67); controlBg = Color.FromArgb(10, 63, 88); text = Color.FromArgb(231, 250, 255);
                accents = new[] { Color.FromArgb(0, 132, 180), Color.FromArgb(0, 165, 170) };
            }
            else if (theme == "SUNSET")
            {
                appBg = Color.FromArgb(31, 15, 43); panelBg = Color.FromArgb(61, 27, 72); controlBg = Color.FromArgb(91, 42, 82); text = Color.FromArgb(255, 241, 232);
                accents = new[] { Color.FromArgb(151, 55, 139), Color.FromArgb(221, 104, 55) };
            }
            else if (theme == "NEON")
            {
                appBg = Color.FromArgb(7, 18, 20); panelBg = Color.FromArgb(17, 38, 42); controlBg = Color.FromArgb(32, 50, 61); text = Color.FromArgb(239, 255, 245);
                accents = new[] { Color.FromArgb(0, 168, 93), Color.FromArgb(121, 58, 183), Color.FromArgb(0, 145, 210), Color.FromArgb(220, 73, 151) };
            }
            else if (theme == "SILVER")
            {
                // SILVER is the one light palette: light backgrounds with dark text.
                appBg = Color.FromArgb(226, 230, 235); panelBg = Color.FromArgb(199, 205, 212); controlBg = Color.FromArgb(244, 246, 248); text = Color.FromArgb(28, 34, 41);
                accents = new[] { Color.FromArgb(93, 105, 118), Color.FromArgb(145, 157, 169) };
            }
            else if (theme == "GOLD")
            {
                appBg = Color.FromArgb(52, 39, 17); panelBg = Color.FromArgb(91, 66, 18); controlBg = Color.FromArgb(126, 91, 23); text = Color.FromArgb(255, 247, 214);
                accents = new[] { Color.FromArgb(186, 140, 23), Color.FromArgb(226, 184, 55) };
            }
            else
            {
                appBg = Color.FromArgb(12, 18, 45); panelBg = Color.FromArgb(25, 38, 78); controlBg = Color.FromArgb(52, 34, 88); text = Color.FromArgb(255, 245, 255);
                accents = new[] { Color.FromArgb(31, 118, 210), Color.FromArgb(220, 55, 151), Color.FromArgb(0, 166, 145), Color.FromArgb(235, 139, 36) };
            }

            ApplyPalette(this, appBg, panelBg, controlBg, text, accents);
            RefreshQueueRowColors();
            ResizeQueueCards();
            Invalidate(true);
        }

        /// <summary>
        /// Recursively records each control's back and fore colours. The ContainsKey checks keep
        /// the first value recorded for a control. For grids it stores clones of the three cell
        /// styles, so later palette edits to the live styles leave the saved copies unchanged.
        /// </summary>
        private void CaptureOriginalColors(Control root)
        {
            if (!originalBackColors.ContainsKey(root)) originalBackColors[root] = root.BackColor;
            if (!originalForeColors.ContainsKey(root)) originalForeColors[root] = root.ForeColor;
            if (root is DataGridView dataGrid && !originalGridStyles.ContainsKey(dataGrid))
            {
                originalGridStyles[dataGrid] = new[]
                {
                    dataGrid.DefaultCellStyle.Clone(),
                    dataGrid.AlternatingRowsDefaultCellStyle.Clone(),
                    dataGrid.ColumnHeadersDefaultCellStyle.Clone()
                };
            }
            foreach (Control child in root.Controls)
                CaptureOriginalColors(child);
        }

        /// <summary>
        /// Reapplies the row style to every queue row, passing each row's Tag as a PlaylistTrack. A
        /// Tag of any other type arrives as null. It returns quietly before the grid exists.
        /// </summary>
        private void RefreshQueueRowColors()
        {
            if (queueGrid == null)
            {
                return;
            }
            foreach (DataGridViewRow row in queueGrid.Rows)
                ApplyQueueRowStyle(row, row.Tag as PlaylistTrack);
        }
    }
}
