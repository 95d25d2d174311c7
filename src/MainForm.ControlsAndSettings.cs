/*
 * Builds the main form's reusable controls, handles exit and logout, and loads and saves the
 * persisted library state. Section, CreateGrid, Btn and its wrappers build the styled panels,
 * grids and buttons; the "MUSIC DATABASE" section also gets a title bar with the exit and health
 * buttons, a date label and a clock. LoadLibrary reads a LibraryState from the store, falls back
 * to a restored backup or to CreateDefaultState, then runs each settings object through its
 * Normalize* method before the form's fields and the audio and auto-queue services use them.
 * SaveLibrary builds the same shape of state from the live fields and passes it to the store's
 * async save, normalizing again on the way out. Buttons registered as music-only are disabled
 * later by ApplyEditionUi when the music-only edition is active.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NAudio.Wave;
using AirRadioDemo.Forms;
using AirRadioDemo.Models;
using AirRadioDemo.Services;

namespace AirRadioDemo {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// Returns an outer panel holding a fill-docked body panel and a title label, both handed
        /// back through out parameters. Only a title equal to "MUSIC DATABASE" (case-insensitive)
        /// gets the full title bar. That branch also assigns the libraryDateLabel and healthButton
        /// fields, so building that section again replaces them.
        /// </summary>
        private Panel Section(string title, out Panel body, out Label titleLabel) {
            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4), BackColor = Color.FromArgb(10, 29, 49) };
            body = new Panel { Dock = DockStyle.Fill };
            titleLabel = new StableLabel { Text = title, Dock = DockStyle.Fill, Height = 27, Font = new Font("Segoe UI Semibold", 10), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, BackColor = Color.FromArgb(10, 29, 49) };
            root.Controls.Add(body);
            // Dock layout runs from the last added control to the first. Right-docked controls
            // added later therefore sit further right: from the right edge the order is clock,
            // date label, HEALTH, then EXIT, and the title label fills what is left.
            if (string.Equals(title, "MUSIC DATABASE", StringComparison.OrdinalIgnoreCase)) {
                var titleBar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(10, 29, 49), Padding = new Padding(0, 0, 0, 3) };
                libraryDateLabel = CreateLibraryDateLabel();
                var exitButton = Btn("EXIT / LOG OUT", ConfirmExitLogout, Color.FromArgb(242, 198, 0), 142, 29);
                exitButton.Dock = DockStyle.Right;
                exitButton.ForeColor = Color.Black;
                exitButton.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
                exitButton.Margin = new Padding(4, 0, 4, 0);

                healthButton = Btn("HEALTH", OpenStationHealthCheck, Gray, 108, 29);
                healthButton.Dock = DockStyle.Right;
                healthButton.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
                healthButton.Margin = new Padding(4, 0, 4, 0);
                

                var clock = CreateClockControl();
                // The fill-docked title label is added first so that it is laid out last and only
                // takes the space the right-docked controls leave.
                titleBar.Controls.Add(titleLabel);
      titleBar.Controls.Add(exitButton);
                titleBar.Controls.Add(healthButton);
                titleBar.Controls.Add(libraryDateLabel);
                
                titleBar.Controls.Add(clock);
                // The title bar is added after the fill-docked body so that it is docked to the
                // top first and the body fills the area below it.
                root.Controls.Add(titleBar);
            } else {
                // Without the title bar the label itself docks to the top. Because it is added
                // after the body, it keeps its 27-pixel strip above the body.
                titleLabel.Dock = DockStyle.Top;
                root.Controls.Add(titleLabel);
            }
            return root;
        }

        /// <summary>
        /// The text is set once from the current date when the label is created. Nothing in this
        /// method refreshes it later.
        /// </summary>
        private Label CreateLibraryDateLabel() {
            return new StableLabel {
                Dock = DockStyle.Right,
                Width = 255,
                Text = FormatEnglishLongDate(DateTime.Now),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = MainForm.Red,
                BorderStyle = BorderStyle.FixedSingle,
              
                AutoSize = false,
                Margin = new Padding(4, 0, 0, 0),
                UseCompatibleTextRendering = false
            };
        }

        /// <summary>
        /// Returns without changing anything unless the user picks Yes. After Yes, it sets the
        /// confirmation flag, stops all audio and closes the form, in that order.
        /// </summary>
        private void ConfirmExitLogout(object sender, EventArgs e) {
            DialogResult result = MessageBox.Show(
                this,
                "LOG OUT",
                "LOG OUT",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result != DialogResult.Yes) {
                return;
            }

            // Set before Close so the flag already holds when the form's closing events run.
            exitLogoutConfirmed = true;
            ShutdownAudioForExit();
            Close();
        }

        private void ShutdownAudioForExit() {
            // Runs outside the try block, so an exception here reaches the caller before any timer
            // or audio is stopped.
            EmbeddedButtRuntime.Stop();
            // The timers are stopped first so neither can tick and start playback while the
            // players are being stopped and closed. The empty catch lets Close go ahead even if
            // one of these calls throws.
            try {
                if (timer != null) {
                    timer.Stop();
                }

                if (fadeTimer != null) {
                    fadeTimer.Stop();
                }

                // Clearing the flag together with stopping fadeTimer leaves no fade marked as in
                // progress after shutdown.
                fading = false;
                monitorAudio.Stop();
                audio.Stop("A/B");
                audio.Stop("BROADCAST");
                audio.CloseAll();
            } catch {
            }
        }

        /// <summary>
        /// Works the same way as FormatEnglishLongDate, using upper-case Greek day and month names.
        /// </summary>
        private static string FormatGreekLongDate(DateTime date) {
            string[] days = { "ΚΥΡΙΑΚΗ", "ΔΕΥΤΕΡΑ", "ΤΡΙΤΗ", "ΤΕΤΑΡΤΗ", "ΠΕΜΠΤΗ", "ΠΑΡΑΣΚΕΥΗ", "ΣΑΒΒΑΤΟ" };
            string[] months = { "ΙΑΝΟΥΑΡΙΟΥ", "ΦΕΒΡΟΥΑΡΙΟΥ", "ΜΑΡΤΙΟΥ", "ΑΠΡΙΛΙΟΥ", "ΜΑΙΟΥ", "ΙΟΥΝΙΟΥ", "ΙΟΥΛΙΟΥ", "ΑΥΓΟΥΣΤΟΥ", "ΣΕΠΤΕΜΒΡΙΟΥ", "ΟΚΤΩΒΡΙΟΥ", "ΝΟΕΜΒΡΙΟΥ", "ΔΕΚΕΜΒΡΙΟΥ" };
            // Month is always 1 to 12, so the clamp leaves the index unchanged. March gives index
            // 2.
            int monthIndex = Math.Max(0, Math.Min(11, date.Month - 1));
            return days[(int)date.DayOfWeek] + " " + date.Day + " " + months[monthIndex] + " " + date.Year;
        }


        /// <summary>
        /// Formats as day name, day number without zero padding, month name, then year. The days
        /// array starts on Sunday because DayOfWeek.Sunday is 0. A Tuesday on the 5th of March
        /// gives "TUESDAY 5 MARCH" followed by the year.
        /// </summary>
        private static string FormatEnglishLongDate(DateTime date) {
            string[] days = { "SUNDAY", "MONDAY", "TUESDAY", "WEDNESDAY", "THURSDAY", "FRIDAY", "SATURDAY" };
            string[] months = { "JANUARY", "FEBRUARY", "MARCH", "APRIL", "MAY", "JUNE", "JULY", "AUGUST", "SEPTEMBER", "OCTOBER", "NOVEMBER", "DECEMBER" };
            int monthIndex = Math.Max(0, Math.Min(11, date.Month - 1));
            return days[(int)date.DayOfWeek] + " " + date.Day + " " + months[monthIndex] + " " + date.Year;
        }

        /// <summary>
        /// Creates a read-only, full-row, multi-select grid with columns that fill its width. Rows
        /// and headers cannot be resized by the user.
        /// </summary>
        private DataGridView CreateGrid() {
            var grid = new StableDataGridView {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                BackgroundColor = Color.FromArgb(7, 24, 41),
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false
            };
            // Only rows created from the template get this fixed height. Rows added any other way
            // can be pinned with LockGridRowHeight.
            grid.RowTemplate.Height = FixedGridRowHeight;
            grid.RowTemplate.Resizable = DataGridViewTriState.False;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(22, 68, 105);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.DefaultCellStyle.BackColor = Color.FromArgb(10, 31, 52);
            grid.DefaultCellStyle.ForeColor = Color.White;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(17, 101, 157);
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            grid.AlternatingRowsDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(13, 39, 64);
            grid.GridColor = Color.FromArgb(8, 32, 55);
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            
            
            return grid;
        }

        /// <summary>
        /// Replaces the colors set by CreateGrid with the queue palette. A null grid is ignored.
        /// </summary>
        private static void ApplyQueueGridTheme(DataGridView grid) {
            if (grid == null) {
                return;
            }

            grid.BackgroundColor = QueueDarkBlue;
            grid.GridColor = Color.FromArgb(3, 18, 36);
            grid.DefaultCellStyle.BackColor = QueueDarkBlue;
            grid.DefaultCellStyle.ForeColor = Color.White;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(15, 82, 137);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = QueueDarkBlueAlt;
            grid.ColumnHeadersDefaultCellStyle.BackColor = QueueDarkBlueHeader;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = QueueDarkBlueHeader;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        }

        /// <summary>
        /// Forces a single row to the shared fixed height and makes it non-resizable, matching the
        /// grid's row template. A null row is ignored.
        /// </summary>
        private static void LockGridRowHeight(DataGridViewRow row) {
            if (row == null) {
                return;
            }

            row.Height = FixedGridRowHeight;
            row.Resizable = DataGridViewTriState.False;
        }

        /// <summary>
        /// The caption alone decides the button class: exactly "MOVE UP", "MOVE DOWN" or "REMOVE"
        /// (case-sensitive) gives a QueueMoveButton, and anything else gives a plain Button. The
        /// click handler is attached here, so callers must not attach it again.
        /// </summary>
        private Button Btn(string text, EventHandler click, Color color, int width, int height) {
            Button b = text == "MOVE UP" || text == "MOVE DOWN" || text == "REMOVE" ? new QueueMoveButton() : new Button();
            b.Text = text;
            b.Width = width;
            b.Height = height;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = color;
            b.ForeColor = Color.White;
            b.Cursor = Cursors.Hand;
            b.Font = new Font("Segoe UI Semibold", 8.5f);
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Shorthand for a 115 by 34 pixel button.
        /// </summary>
        private Button Btn(string text, EventHandler click, Color color) {
            return Btn(text, click, color, 115, 34);
        }

        /// <summary>
        /// Builds a button that fills a single table cell, with a bold 8-point font and a 2-pixel
        /// margin, and places it at the given column and row.
        /// </summary>
        private Button AddButtonCell(TableLayoutPanel table, string text, EventHandler click, Color color, int column, int row) {
            Button b = Btn(text, click, color, 100, 28);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(2);
            b.Font = new Font("Segoe UI Semibold", 8, FontStyle.Bold);
            table.Controls.Add(b, column, row);
            return b;
        }

        /// <summary>
        /// Same as AddButtonCell, but the button then spans columnSpan columns starting at column.
        /// </summary>
        private Button AddButtonCellSpan(TableLayoutPanel table, string text, EventHandler click, Color color, int column, int row, int columnSpan) {
            Button b = Btn(text, click, color, 100, 28);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(2);
            b.Font = new Font("Segoe UI Semibold", 8, FontStyle.Bold);
            table.Controls.Add(b, column, row);
            // The span can only be set after the button is in the table's Controls collection.
            table.SetColumnSpan(b, columnSpan);
            return b;
        }

        /// <summary>
        /// Same styling as the table-cell buttons but 32 pixels high. It is not added to any
        /// container, so the caller places it.
        /// </summary>
        private Button ModeButton(string text, EventHandler click, Color color) {
            Button b = Btn(text, click, color, 100, 32);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(2);
            b.Font = new Font("Segoe UI Semibold", 8, FontStyle.Bold);
            return b;
        }

        /// <summary>
        /// ApplyEditionUi reads this list only when it runs, so a button registered after that call
        /// stays enabled. Null buttons are skipped.
        /// </summary>
        private void RegisterMusicOnlyFeature(Button button) {
            if (button == null) {
                return;
            }

            musicOnlyFeatureButtons.Add(button);
        }

        /// <summary>
        /// Does nothing in the full edition. In the music-only edition it greys out and disables
        /// every registered button, moves a broadcast startup mode to "AUTO", and shows a status
        /// message.
        /// </summary>
        private void ApplyEditionUi() {
            if (!musicOnlyEdition) {
                return;
            }

            foreach (Button button in musicOnlyFeatureButtons) {
                if (button != null) {
                    button.Enabled = false;
                    button.BackColor = Gray;
                }
            }

            // NormalizeStartupMode maps any string other than the manual or broadcast constant to
            // StartupModeAuto, so "AUTO" is read as auto when normalized.
            if (startupMode == StartupModeBroadcast) {
                startupMode = "AUTO";
            }

            Say("QUARANO PRO MUSIC edition - spots and broadcast are locked");
        }

        /// <summary>
        /// Returns true in the full edition. Otherwise it reports the feature as locked and returns
        /// false, so callers should stop when the result is false.
        /// </summary>
        private bool EnsureFullEdition(string feature) {
            if (!musicOnlyEdition) {
                return true;
            }

            Say(feature + " is available in the FULL edition");
            return false;
        }

        /// <summary>
        /// Builds a two-column clock: hours and minutes right-aligned in a stretching column,
        /// seconds left-aligned in a fixed 47-pixel column, so both read as one time string.
        /// </summary>
        private Control CreateClockControl() {
            DateTime now = DateTime.Now;
            // Seeds the last-shown text fields with the 24-hour time at creation. The clock labels
            // start from these same values.
            lastClockText = now.ToString("HH:mm");
            lastClockSecondsText = ":" + now.ToString("ss");

            var clockPanel = new Panel {
                Dock = DockStyle.Right,
                Width = 142,
                BackColor = Color.FromArgb(7, 24, 41),
                Margin = new Padding(4, 0, 0, 0),
                Padding = new Padding(0)
            };

            var clockTable = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.FromArgb(7, 24, 41),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            clockTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // A fixed width for the seconds column keeps it from moving as the digits change.
            clockTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 47));
            clockTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            clockLabel = new StableLabel {
                Dock = DockStyle.Fill,
                Text = lastClockText,
                ForeColor = Color.DeepSkyBlue,
                Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(7, 24, 41),
                Margin = new Padding(0),
                Padding = new Padding(0, 2, 0, 2),
                AutoSize = false,
                UseCompatibleTextRendering = false,
                FlatStyle = FlatStyle.Flat
            };

            clockSecondsLabel = new StableLabel {
                Dock = DockStyle.Fill,
                Text = lastClockSecondsText,
                ForeColor = Color.DeepSkyBlue,
                Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(7, 24, 41),
                Margin = new Padding(0),
                Padding = new Padding(0, 2, 0, 2),
                AutoSize = false,
                UseCompatibleTextRendering = false,
                FlatStyle = FlatStyle.Flat
            };

            clockTable.Controls.Add(clockLabel, 0, 0);
            clockTable.Controls.Add(clockSecondsLabel, 1, 0);
            clockPanel.Controls.Add(clockTable);
            return clockPanel;
        }

        /// <summary>
        /// Loads state from the store, or uses defaults when no store file exists. It then fills
        /// every collection field, normalizing nulls to empty lists, and applies the normalized
        /// settings to the audio engine, the UI language and the auto queue.
        /// </summary>
        private void LoadLibrary() {
            LibraryState state;
            try {
                // If loading throws, the error is logged and the latest backup is restored and
                // loaded. If the restore fails, or the second load also throws, defaults are used,
                // so state is never left unassigned.
                state = store.Exists() ? store.Load() : CreateDefaultState();
            } catch (Exception ex) {
                WriteRuntimeLog("AirRadio-library-load-error.log", ex);
                if (safetyService.TryRestoreLatestBackup()) {
                    try {
                        state = store.Load();
                    } catch {
                        state = CreateDefaultState();
                    }
                } else {
                    state = CreateDefaultState();
                }
            }

            songs = state.Songs ?? new List<Song>();
            carts = state.Carts ?? new List<CartItem>();
            // Wrapped in a BindingList so that changes to the queue can raise list-change
            // notifications.
            queue = new BindingList<PlaylistTrack>(state.Playlist ?? new List<PlaylistTrack>());
            // Keeps only the first HistoryLimit entries in stored order.
            history = (state.History ?? new List<PlaylistTrack>()).Take(HistoryLimit).ToList();
            scheduleRules = state.ScheduleRules ?? new List<ScheduleRule>();
            spots = state.Spots ?? new List<SpotItem>();
            spotSchedules = state.SpotSchedules ?? new List<SpotScheduleItem>();
            programLists = state.ProgramLists ?? new List<ProgramListItem>();
            programSchedules = state.ProgramSchedules ?? new List<ProgramScheduleItem>();
            // A missing or empty category list is replaced by a fresh copy of the built-in
            // categories, so later edits do not change RadioCategories.All.
            categories = state.Categories == null || state.Categories.Count == 0 ? new List<string>(RadioCategories.All) : state.Categories;
            // Has to run after categories is assigned, because it inserts into that list.
            EnsureNowCategory();
            broadcastSettings = NormalizeBroadcastSettings(state.BroadcastSettings);
            autoDjSettings = NormalizeAutoDjSettings(state.AutoDjSettings);
            monitorSettings = NormalizeMonitorSettings(state.MonitorSettings);
            micSettings = NormalizeMicSettings(state.MicSettings);
            safetySettings = NormalizeSafetySettings(state.SafetySettings);
            // Runs after monitorSettings is normalized, so the device id, name and engine mode
            // come from a settings object that is never null.
            audio.SetOutputDevice(monitorSettings.MainDeviceId, monitorSettings.MainDeviceName, monitorSettings.AudioEngineMode);
            audio.SetMicSettings(micSettings);
            startupMode = NormalizeStartupMode(state.StartupMode);
            stationLogoPath = state.StationLogoPath ?? string.Empty;
            commercialSpotMode = NormalizeCommercialSpotMode(state.CommercialSpotMode);
            buttonLanguage = UiLanguageService.NormalizeLanguage(state.ButtonLanguage);
            quaraNoFormTheme = NormalizeQuaraNoFormTheme(state.QuaraNoFormTheme);
            quaraNoPic = NormalizeQuaraNoPic(state.QuaraNoPic);
            // The shared language is set from the normalized value, so later UI text lookups use
            // the saved language.
            UiLanguageService.CurrentLanguage = buttonLanguage;
            // Only 0 to 3 seconds are kept. For example, 3 stays 3, while -1 or 5 becomes 2.
            mixTimeSeconds = state.MixTimeSeconds < 0 || state.MixTimeSeconds > 3 ? 2 : state.MixTimeSeconds;
            // Pads the carts to at least 12, numbered by position. Six default carts gain carts 7
            // to 12 named "JINGLE 7" to "JINGLE 12". A list already longer than 12 is left as it
            // is.
            while (carts.Count < 12) {
                carts.Add(new CartItem { Number = carts.Count + 1, Name = "JINGLE " + (carts.Count + 1), Category = "JINGLES" });
            }
           
            // Settings are applied before the recent history is seeded, after the history and
            // settings fields have both been filled above.
            autoQueue.ApplySettings(autoDjSettings);
            SeedAutoQueueRecentHistory();
        }

        /// <summary>
        /// Builds a LibraryState from the current fields and hands it to the store's async save.
        /// </summary>
        private void SaveLibrary() {
            try {
                // ToList gives each collection a new list, so later edits to the live collections
                // do not change the lists in the state being saved. The settings go through the
                // same Normalize* methods as on load. Those methods change the objects they are
                // given, so the live settings are normalized too.
                store.SaveAsync(new LibraryState {
                    Songs = songs == null ? new List<Song>() : songs.ToList(),
                    Carts = carts == null ? new List<CartItem>() : carts.ToList(),
                    Playlist = queue == null ? new List<PlaylistTrack>() : queue.ToList(),
                    History = history == null ? new List<PlaylistTrack>() : history.ToList(),
                    ScheduleRules = scheduleRules == null ? new List<ScheduleRule>() : scheduleRules.ToList(),
                    Spots = spots == null ? new List<SpotItem>() : spots.ToList(),
                    SpotSchedules = spotSchedules == null ? new List<SpotScheduleItem>() : spotSchedules.ToList(),
                    ProgramLists = programLists == null ? new List<ProgramListItem>() : programLists.ToList(),
                    ProgramSchedules = programSchedules == null ? new List<ProgramScheduleItem>() : programSchedules.ToList(),
                    Categories = categories ?? new List<string>(RadioCategories.All),
                    BroadcastSettings = NormalizeBroadcastSettings(broadcastSettings),
                    AutoDjSettings = NormalizeAutoDjSettings(autoDjSettings),
                    MonitorSettings = NormalizeMonitorSettings(monitorSettings),
                    MicSettings = NormalizeMicSettings(micSettings),
                    SafetySettings = NormalizeSafetySettings(safetySettings),
                    StartupMode = NormalizeStartupMode(startupMode),
                    StationLogoPath = stationLogoPath ?? string.Empty,
                    CommercialSpotMode = NormalizeCommercialSpotMode(commercialSpotMode),
                    ButtonLanguage = UiLanguageService.NormalizeLanguage(buttonLanguage),
                    QuaraNoFormTheme = NormalizeQuaraNoFormTheme(quaraNoFormTheme),
                    QuaraNoPic = NormalizeQuaraNoPic(quaraNoPic),
                    MixTimeSeconds = mixTimeSeconds
                });
            } catch (Exception ex) {
                // Catches only what is thrown while the snapshot is built or the async save is
                // started, and logs it without telling the user.
                WriteRuntimeLog("AirRadio-save-error.log", ex);
            }

        }

        /// <summary>
        /// Default state for a first run or an unreadable store: empty collections, the built-in
        /// categories, default settings objects, English buttons and a 2-second mix time. Only six
        /// carts come from the database, and LoadLibrary pads the rest.
        /// </summary>
        private LibraryState CreateDefaultState() {
            return new LibraryState {
                Songs = new List<Song>(),
                Carts = database.GetCartItems().Take(6).ToList(),
                Playlist = new List<PlaylistTrack>(),
                History = new List<PlaylistTrack>(),
                ScheduleRules = new List<ScheduleRule>(),
                Spots = new List<SpotItem>(),
                SpotSchedules = new List<SpotScheduleItem>(),
                ProgramLists = new List<ProgramListItem>(),
                ProgramSchedules = new List<ProgramScheduleItem>(),
                Categories = new List<string>(RadioCategories.All),
                BroadcastSettings = BroadcastSettings.Default(),
                AutoDjSettings = AutoDjSettings.Default(),
                MonitorSettings = MonitorSettings.Default(),
                MicSettings = MicSettings.Default(),
                SafetySettings = SafetySettings.Default(),
                StartupMode = StartupModeAuto,
                StationLogoPath = string.Empty,
                ButtonLanguage = "EN",
                QuaraNoFormTheme = "ORIGINAL",
                QuaraNoPic = "VALMERIX",
                MixTimeSeconds = 2
            };
        }
        /// <summary>
        /// Adds "NOW" to the category list unless it is already there, creating the list if it is
        /// null.
        /// </summary>
        private void EnsureNowCategory() {
            if (categories == null) {
                categories = new List<string>();
            }

            // Uses RadioCategories.Same to check for an existing entry, rather than a plain string
            // comparison.
            bool alreadyExists = categories.Any(category => RadioCategories.Same(category, "NOW"));
            if (alreadyExists) {
                return;
            }

            // "NOW" goes just before the first spots category. For example, POP, ROCK, SPOTS
            // becomes POP, ROCK, NOW, SPOTS. Without a spots category it is added at the end.
            int spotsIndex = categories.FindIndex(category => RadioCategories.IsSpots(category));
            if (spotsIndex >= 0) {
                categories.Insert(spotsIndex, "NOW");
            } else {
                categories.Add("NOW");
            }
        }

        /// <summary>
        /// Changes the given object in place and returns it; only a null input gives a new default
        /// object. Each field that is missing or out of range is set to a default, so callers
        /// always get a usable schedule and encoder setup.
        /// </summary>
        private static BroadcastSettings NormalizeBroadcastSettings(BroadcastSettings settings) {
            BroadcastSettings result = settings ?? BroadcastSettings.Default();
            // An unset start date becomes today. An unset end date becomes the start date, which
            // gives a one-day range.
            if (result.StartDate == DateTime.MinValue) {
                result.StartDate = DateTime.Today;
            }
            if (result.EndDate == DateTime.MinValue) {
                result.EndDate = result.StartDate;
            }
            // An end date before the start date is set back to the start date. Only the date parts
            // are compared, so times of day are ignored.
            if (result.EndDate.Date < result.StartDate.Date) {
                result.EndDate = result.StartDate;
            }
            if (string.IsNullOrWhiteSpace(result.StartTime)) {
                result.StartTime = "00:00";
            }
            if (string.IsNullOrWhiteSpace(result.EndTime)) {
                result.EndTime = "23:59";
            }
            if (result.ScheduleSlots == null) {
                result.ScheduleSlots = new List<BroadcastScheduleSlot>();
            }
            if (string.IsNullOrWhiteSpace(result.EncoderType)) {
                result.EncoderType = "ICECAST";
            }
            // The port must be 1 to 65535. For example, 0 or 70000 becomes 8000.
            if (result.EncoderPort <= 0 || result.EncoderPort > 65535) {
                result.EncoderPort = 8000;
            }
            if (string.IsNullOrWhiteSpace(result.EncoderUser)) {
                result.EncoderUser = "source";
            }
            if (string.IsNullOrWhiteSpace(result.EncoderMount)) {
                result.EncoderMount = "/stream";
            }
            // The bitrate must be 32 to 320. For example, 256 stays, while 16 or 0 becomes 128.
            if (result.EncoderBitrate < 32 || result.EncoderBitrate > 320) {
                result.EncoderBitrate = 128;
            }
            // Null slots are skipped. For the others, the day is normalized and each time is
            // parsed and formatted back, with 00:00 as the fallback start and 23:59 as the
            // fallback end.
            foreach (BroadcastScheduleSlot slot in result.ScheduleSlots) {
                if (slot == null) {
                    continue;
                }
                slot.Day = NormalizeBroadcastScheduleDay(slot.Day);
                slot.StartTime = FormatBroadcastScheduleTime(ParseBroadcastTime(slot.StartTime, new TimeSpan(0, 0, 0)));
                slot.EndTime = FormatBroadcastScheduleTime(ParseBroadcastTime(slot.EndTime, new TimeSpan(23, 59, 0)));
            }
            return result;
        }

        /// <summary>
        /// Trims and upper-cases the input, then compares it with the constants, so a constant only
        /// matches if it is itself upper-case. Blank or unrecognized input gives StartupModeAuto.
        /// </summary>
        private static string NormalizeStartupMode(string mode) {
            string upper = string.IsNullOrWhiteSpace(mode) ? StartupModeAuto : mode.Trim().ToUpperInvariant();
            if (upper == StartupModeManual) {
                return StartupModeManual;
            }
            if (upper == StartupModeBroadcast) {
                return StartupModeBroadcast;
            }
            return StartupModeAuto;
        }

        /// <summary>
        /// Manual and broadcast modes are shown under their own names. Auto, including any
        /// unrecognized value, is shown with a fixed longer label.
        /// </summary>
        private static string StartupModeLabel(string mode) {
            string normalized = NormalizeStartupMode(mode);
            if (normalized == StartupModeManual) {
                return StartupModeManual;
            }
            if (normalized == StartupModeBroadcast) {
                return StartupModeBroadcast;
            }
            return "AUTO RELIEF 28";
        }

        /// <summary>
        /// Only the exact-time mode is recognized. Anything else, including blank input, gives the
        /// after-song mode.
        /// </summary>
        private static string NormalizeCommercialSpotMode(string mode) {
            string upper = string.IsNullOrWhiteSpace(mode) ? CommercialSpotModeAfterSong : mode.Trim().ToUpperInvariant();
            if (upper == CommercialSpotModeExactTime) {
                return CommercialSpotModeExactTime;
            }
            return CommercialSpotModeAfterSong;
        }

        private static string CommercialSpotModeLabel(string mode) {
            string normalized = NormalizeCommercialSpotMode(mode);
            return normalized == CommercialSpotModeExactTime ? "EXACT TIME" : "AFTER SONG";
        }

        /// <summary>
        /// Normalizes the stored field first, so a differently cased or blank value still gives the
        /// correct answer.
        /// </summary>
        private bool CommercialSpotsWaitForSong() {
            return NormalizeCommercialSpotMode(commercialSpotMode) == CommercialSpotModeAfterSong;
        }

        /// <summary>
        /// Changes the given object in place, or starts from defaults when it is null. For example,
        /// a category repeat limit of -1 becomes 3, while 5 stays 5.
        /// </summary>
        private static AutoDjSettings NormalizeAutoDjSettings(AutoDjSettings settings) {
            AutoDjSettings result = settings ?? AutoDjSettings.Default();
            if (result.ArtistSeparationMinutes <= 0) {
                result.ArtistSeparationMinutes = 10;
            }
            // Song separation is raised to the minimum rather than replaced. Values at or above
            // MinimumSongSeparationMinutes are kept.
            if (result.SongSeparationMinutes < MinimumSongSeparationMinutes) {
                result.SongSeparationMinutes = MinimumSongSeparationMinutes;
            }
            if (result.CategoryRepeatLimit <= 0) {
                result.CategoryRepeatLimit = 3;
            }
            result.AutoCueMode = NormalizeAutoCueMode(result.AutoCueMode);
            return result;
        }

    }
}
