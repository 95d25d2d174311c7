/*
 * Modal settings hub that holds the chosen start mode, auto-cue mode, button language, theme and
 * picture, plus a license-changed flag, for the caller to read after the dialog closes. The caller
 * passes starting values and callbacks. Mode, cue, theme and picture are normalised on entry and
 * again whenever a sub-dialog returns. Tiles in a scrollable two-column grid either open a
 * sub-dialog that updates one of those properties or invoke a stored callback at once, and null
 * callbacks are ignored. The footer buttons only set DialogResult, so the caller decides whether
 * to keep the Selected values.
 */
#nullable disable
using System;
using System.Drawing;
using System.Windows.Forms;
using AirRadioDemo.Services;

namespace AirRadioDemo.Forms
{
    public sealed class StartupSettingsForm : Form
    {
        /// <summary>
        /// Callbacks supplied by the caller; any of them may be null. Run skips null ones, so the
        /// short constructor yields a form whose action tiles do nothing.
        /// </summary>
        private readonly EventHandler broadcastHandler, cleanHandler, relinkHandler, cueHandler, audioHandler, micHandler;
        private readonly EventHandler loadLogoHandler, clearLogoHandler, healthHandler, emergencyHandler;
        private readonly EventHandler lufsHandler, backupHandler, recoveryHandler, eventLogHandler;
        private readonly EventHandler encoderHandler, processorHandler, autoCueAllHandler, autoCueTrackHandler;
        /// <summary>
        /// These receive the normalised theme or picture name after a sub-dialog confirms a change.
        /// </summary>
        private readonly Action<string> themeHandler, picHandler;

        public string SelectedMode { get; private set; }
        /// <summary>
        /// Holds only OFF or AUTO. The scan choices in OpenPlayMode run callbacks without changing
        /// this value.
        /// </summary>
        public string SelectedAutoCueMode { get; private set; }
        public string SelectedButtonLanguage { get; private set; }
        public string SelectedTheme { get; private set; }
        public string SelectedPic { get; private set; }
        /// <summary>
        /// Set once any license dialog reports a change, and never cleared while this form exists.
        /// </summary>
        public bool LicenseChanged { get; private set; }

        /// <summary>
        /// Short overload: English buttons, default theme and picture, and every callback null.
        /// </summary>
        public StartupSettingsForm(string mode, string cue)
            : this(mode, cue, "EN", "ORIGINAL", "VALMERIX", null, null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null)
        {
        }

        public StartupSettingsForm(string mode, string cue, string language, string theme, string pic,
            EventHandler broadcast, EventHandler clean, EventHandler relink, EventHandler autoCue,
            EventHandler audio, EventHandler micSettings, EventHandler loadLogo, EventHandler clearLogo,
            Action<string> applyTheme, Action<string> applyPic, EventHandler health, EventHandler emergency,
            EventHandler lufs, EventHandler backup, EventHandler recovery, EventHandler eventLog,
            EventHandler encoder, EventHandler processor, EventHandler autoCueAll, EventHandler autoCueTrack)
        {
            // Each incoming value passes through the same normaliser used when a sub-dialog
            // returns, so the properties start out in the same form they are later kept in.
            SelectedMode = ModeName(mode);
            SelectedAutoCueMode = CueModeName(cue);
            SelectedButtonLanguage = UiLanguageService.NormalizeLanguage(language);
            SelectedTheme = ThemeName(theme);
            SelectedPic = PicName(pic);
            broadcastHandler = broadcast;
            cleanHandler = clean;
            relinkHandler = relink;
            cueHandler = autoCue;
            audioHandler = audio;
            micHandler = micSettings;
            loadLogoHandler = loadLogo;
            clearLogoHandler = clearLogo;
            themeHandler = applyTheme;
            picHandler = applyPic;
            healthHandler = health;
            emergencyHandler = emergency;
            lufsHandler = lufs;
            backupHandler = backup;
            recoveryHandler = recovery;
            eventLogHandler = eventLog;
            encoderHandler = encoder;
            processorHandler = processor;
            autoCueAllHandler = autoCueAll;
            autoCueTrackHandler = autoCueTrack;
            Text = "QUARANO PRO - SETTINGS";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            MinimumSize = new Size(460, 390);
            // Client size is fitted to the working area of the current screen. The width is the
            // screen width minus 40, clamped between 440 and 650. The height is the screen height
            // minus 80, clamped between 350 and 790. For example, a 1366x728 working area gives
            // 650x648.
            var screen = Screen.FromControl(this).WorkingArea;
            ClientSize = new Size(Math.Min(650, Math.Max(440, screen.Width - 40)),
                Math.Min(790, Math.Max(350, screen.Height - 80)));
            BackColor = Theme.Window; ForeColor = Theme.Text; Font = Theme.BodyFont;

            // Rows are a 52 px title, a 50 px processor shortcut, a stretching middle row for the
            // tile grid, and a 56 px footer.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(14, 6, 14, 8) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
            Controls.Add(layout);

            var title = new Label { Text = "QUARANO SETTINGS", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold), ForeColor = Theme.Accent };
            layout.Controls.Add(title, 0, 0);

            var processorButton = new Button {
                Name = "SettingsProcessorShortcut", Text = "PROCESSOR - ON/OFF, PRESETS & METERS", Dock = DockStyle.Fill,
                Margin = new Padding(7, 3, 7, 5), BackColor = Color.FromArgb(0, 132, 120), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold)
            };
            // The processor gets its own full-width button above the grid rather than a tile, and
            // it only runs the stored callback.
            processorButton.Click += delegate { Run(processorHandler); };
            layout.Controls.Add(processorButton, 0, 1);
            var scroll = new Panel { Name = "SettingsMenuScroll", Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
            // The grid is docked to the top with a fixed height rather than filling the panel.
            // This lets AutoScroll on the parent panel scroll it when the middle row is shorter.
            // The eight 72 px rows take 576 px of that height.
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 592, ColumnCount = 2, RowCount = 8, Padding = new Padding(5) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            for (int i = 0; i < 8; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 72f));
            // AddMenuTile takes the column before the row, so each pair of calls fills the left
            // cell and then the right cell of one row. Tiles that open sub-dialogs keep their
            // result on this form; the others call the matching stored callback directly.
            AddMenuTile(grid, "START AS", "Auto / Manual / Broadcast", 0, 0, OpenStart, Theme.AccentOrange);
            AddMenuTile(grid, "PLAY MODE", "Existing play choices", 1, 0, OpenPlayMode, Theme.AccentGreen);
            AddMenuTile(grid, "BUTTON LANGUAGE", "English / Greek", 0, 1, OpenLanguage, Theme.Accent);
            AddMenuTile(grid, "LICENSE", "Find PC / Insert License", 1, 1, OpenLicense, Color.FromArgb(126, 63, 181));
            AddMenuTile(grid, "BROADCAST SETTINGS", "Stream and schedule", 0, 2, delegate { Run(broadcastHandler); }, Color.FromArgb(198, 70, 155));
            AddMenuTile(grid, "SET MUSIC", "Clean / Relink / Auto Cue", 1, 2, OpenMusic, Color.FromArgb(88, 47, 150));
            AddMenuTile(grid, "AUDIO SETTINGS", "Output / Monitor / Mix", 0, 3, delegate { Run(audioHandler); }, Color.FromArgb(0, 132, 120));
            AddMenuTile(grid, "QUARANO FORM", "5 forms and station logo", 1, 3, OpenForm, Color.FromArgb(18, 96, 151));
            AddMenuTile(grid, "STATION HEALTH CHECK", "Pre-air safety report", 0, 4, delegate { Run(healthHandler); }, Color.FromArgb(190, 50, 45));
            AddMenuTile(grid, "EMERGENCY MUSIC FOLDER", "Automatic silence protection", 1, 4, delegate { Run(emergencyHandler); }, Theme.Danger);
            AddMenuTile(grid, "LUFS LEVEL ON/OFF", "Non-destructive loudness control", 0, 5, delegate { Run(lufsHandler); }, Color.FromArgb(142, 82, 34));
            AddMenuTile(grid, "AUTOMATIC BACKUP", "Daily backup / restore", 1, 5, delegate { Run(backupHandler); }, Color.FromArgb(36, 118, 76));
            AddMenuTile(grid, "CRASH RECOVERY", "Resume after interruption", 0, 6, delegate { Run(recoveryHandler); }, Color.FromArgb(67, 86, 143));
            AddMenuTile(grid, "EVENT LOG", "Playback and fault history", 1, 6, delegate { Run(eventLogHandler); }, Color.FromArgb(92, 65, 135));
            AddMenuTile(grid, "MIC SETTINGS", "Input / ducking / voice gate", 0, 7, delegate { Run(micHandler); }, Color.FromArgb(0, 112, 140));
            AddMenuTile(grid, "ENCODER ON/OFF", "Start and stop with QuaraNo", 1, 7, delegate { Run(encoderHandler); }, Color.FromArgb(0, 112, 140));
            scroll.Controls.Add(grid);
            layout.Controls.Add(scroll, 0, 2);

            var footer = new FlowLayoutPanel { Name = "SettingsFooter", Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false, Padding = new Padding(0, 5, 7, 0), Margin = Padding.Empty };
            // Assigning DialogResult on a modal form ends ShowDialog with that result, so neither
            // button needs to call Close.
            var ok = CreateBottomButton("SAVE & CLOSE", 0, Theme.AccentGreen); ok.Click += delegate { DialogResult = DialogResult.OK; };
            var cancel = CreateBottomButton("CANCEL", 0, Theme.PanelAlt); cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            // A right-to-left flow places the first control added at the far right, so CANCEL ends
            // up to the right of SAVE & CLOSE.
            footer.Controls.Add(cancel);
            footer.Controls.Add(ok);
            layout.Controls.Add(footer, 0, 3);
            // This runs after the whole control tree has been built, so every button and tile
            // already exists when it is called.
            UiLanguageService.ApplyButtons(this);
        }

        private Button AddMenuTile(TableLayoutPanel grid, string title, string sub, int col, int row, EventHandler click, Color color)
        {
            // Tile text is a title line followed by a subtitle line.
            var tile = new Button { Text = title + Environment.NewLine + sub, Dock = DockStyle.Fill,
                Margin = new Padding(7), BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold) };
            tile.Click += click;
            grid.Controls.Add(tile, col, row);
            return tile;
        }

        private Button CreateBottomButton(string text, int left, Color color)
        {
            // Docked flow-button margins already reserve horizontal space; avoid double offsetting.
            return new Button { Text = text, Width = 132, Height = 40, Margin = new Padding(5, 0, 5, 0),
                BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = Theme.SectionFont };
        }

        /// <summary>
        /// Runs once the form is visible. It clamps size and position into the working area of the
        /// owner's screen, or of this form's own screen when there is no owner. Width and height
        /// are first capped at the working area minus 20 px. The position is then pulled back
        /// inside the area: with a 728 px tall area at the origin, a height of 840 becomes 708, and
        /// a Top of 100 becomes 20.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            var work = Screen.FromControl(Owner ?? this).WorkingArea;
            Size = new Size(Math.Min(Width, work.Width - 20), Math.Min(Height, work.Height - 20));
            Location = new Point(Math.Max(work.Left, Math.Min(Left, work.Right - Width)),
                Math.Max(work.Top, Math.Min(Top, work.Bottom - Height)));
            base.OnShown(e);
        }

        /// <summary>
        /// Single null check shared by every optional callback. This form is passed as the sender.
        /// </summary>
        private void Run(EventHandler handler) { if (handler != null) handler(this, EventArgs.Empty); }

        private void OpenStart(object s, EventArgs e)
        {
            // In music-only builds the BROADCAST start choice is not offered. A stored BROADCAST
            // mode is still passed to the dialog as the current value.
            string[] choices = ProductBrand.IsMusicOnly ? new[] { "AUTO", "MANUAL" }
                : new[] { "AUTO", "MANUAL", "BROADCAST" };
            // The returned value goes through ModeName again, so any unexpected selection falls
            // back to AUTO.
            using (var dlg = new ChoiceSettingsForm("START AS", "Choose how QuaraNo starts", choices, SelectedMode))
                if (dlg.ShowDialog(this) == DialogResult.OK) SelectedMode = ModeName(dlg.SelectedValue);
        }

        private void OpenPlayMode(object s, EventArgs e)
        {
            // The two-state cue mode maps onto the first two choices. ALL and the per-track scan
            // are one-off actions, not stored states.
            string current = SelectedAutoCueMode == "OFF" ? "OFF" : "AUTO SCAN START/END";
            using (var dlg = new ChoiceSettingsForm("PLAY MODE", "Choose play mode or run a scan",
                new[] { "OFF", "AUTO SCAN START/END", "ALL", "AUTO SCAN START END TRACK" }, current))
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // Only the first two choices change SelectedAutoCueMode. The others fire the
                    // matching scan callback and leave the mode as it was.
                    if (dlg.SelectedValue == "OFF") SelectedAutoCueMode = "OFF";
                    else if (dlg.SelectedValue == "AUTO SCAN START/END") SelectedAutoCueMode = "AUTO";
                    else if (dlg.SelectedValue == "ALL") Run(autoCueAllHandler);
                    else if (dlg.SelectedValue == "AUTO SCAN START END TRACK") Run(autoCueTrackHandler);
                }
        }

        private void OpenLanguage(object s, EventArgs e)
        {
            // Language codes map to display names and back, and any code other than EL is shown as
            // English.
            string current = SelectedButtonLanguage == "EL" ? "GREEK" : "ENGLISH";
            using (var dlg = new ChoiceSettingsForm("BUTTON LANGUAGE", "Choose button language",
                new[] { "ENGLISH", "GREEK" }, current))
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    SelectedButtonLanguage = dlg.SelectedValue == "GREEK" ? "EL" : "EN";
        }

        private void OpenLicense(object s, EventArgs e)
        {
            // The dialog's own result is ignored; only its LicenseChanged flag matters. Because
            // the flag here is latched, a later dialog that changes nothing does not clear it.
            using (var dlg = new LicenseSettingsForm())
            {
                dlg.ShowDialog(this);
                if (dlg.LicenseChanged) LicenseChanged = true;
            }
        }

        private void OpenMusic(object s, EventArgs e)
        {
            // Music tools act only through the clean, relink and cue callbacks passed down, and
            // nothing is stored back on this form.
            using (var dlg = new MusicSettingsForm(cleanHandler, relinkHandler, cueHandler))
                dlg.ShowDialog(this);
        }

        private void OpenForm(object s, EventArgs e)
        {
            // On OK the theme callback runs immediately. The new theme therefore takes effect even
            // if this settings form is cancelled afterwards.
            using (var dlg = new QuaraNoFormSettingsForm(SelectedTheme, loadLogoHandler, clearLogoHandler))
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    SelectedTheme = ThemeName(dlg.SelectedTheme);
                    if (themeHandler != null) themeHandler(SelectedTheme);
                }
        }

        private void OpenPic(object s, EventArgs e)
        {
            // Unlike the other sub-dialogs, confirming a picture here also closes this form with
            // OK after the callback has run.
            using (var dlg = new QuaraNoPicSettingsForm(SelectedPic))
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    SelectedPic = PicName(dlg.SelectedPic);
                    if (picHandler != null) picHandler(SelectedPic);
                    DialogResult = DialogResult.OK; Close();
                }
        }

        private static string ModeName(string v)
        {
            // Null is treated as AUTO, and matching ignores case and surrounding spaces. For
            // example, " manual " becomes MANUAL, while "auto-play" becomes AUTO.
            v = (v ?? "AUTO").Trim().ToUpperInvariant();
            return v == "MANUAL" || v == "BROADCAST" ? v : "AUTO";
        }

        private static string CueModeName(string v)
        {
            // Spaces become underscores before the check, but only an exact OFF is kept. For
            // example, "auto scan" becomes "AUTO_SCAN" and then AUTO, while null becomes OFF.
            v = (v ?? "OFF").Trim().ToUpperInvariant().Replace(" ", "_");
            return v == "OFF" ? "OFF" : "AUTO";
        }

        private static string ThemeName(string v)
        {
            // Unknown or null theme names collapse to ORIGINAL. For example, " ocean " becomes
            // OCEAN, and "blue" becomes ORIGINAL.
            v = (v ?? "ORIGINAL").Trim().ToUpperInvariant();
            return v == "OCEAN" || v == "SUNSET" || v == "NEON" || v == "FESTIVAL" ||
                   v == "SILVER" || v == "GOLD" || v == "DARK" ? v : "ORIGINAL";
        }

        private static string PicName(string v)
        {
            // Trimming and upper-casing happen before the alias checks, so " pic 2 " resolves the
            // same way as PIC 2.
            v = (v ?? "VALMERIX").Trim().ToUpperInvariant();
            // The numbered aliases PIC 1 to PIC 3 map to named pictures, and anything unrecognised
            // falls back to VALMERIX.
            if (v == "PIC 1") return "AIRFLOW PRO";
            if (v == "PIC 2") return "AIRWAVE PRO";
            if (v == "PIC 3") return "AIRCAST PRO";
            return v == "AIRFLOW PRO" || v == "AIRWAVE PRO" || v == "AIRCAST PRO" ? v : "VALMERIX";
        }
    }
}
