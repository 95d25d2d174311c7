/*
 * Edits stream identity and a list of rebroadcast time slots in a modal dialog. On SAVE it builds
 * a fresh settings object, which the caller reads from Settings after DialogResult OK. The
 * constructor works on a normalized copy of the incoming slots, so the caller's list is untouched
 * until save. Adding and removing go through the slots list and then RefreshScheduleGrid, which
 * sorts and redraws the grid and rewrites the list in row order; each row's Tag points back at its
 * slot. The static helpers normalize day names and HH:mm times, so loosely stored text still
 * displays and sorts.
 */
using AirRadioDemo.Models;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Net;

namespace AirRadioDemo.Forms
{
    public sealed class BroadcastSettingsForm : Form
    {
        private readonly TextBox nameBox;
        private readonly TextBox urlBox;
        private readonly TextBox websiteBox;
        private readonly CheckBox scheduleBox;
        private readonly ComboBox dayBox;
        private readonly DateTimePicker startTimePicker;
        private readonly DateTimePicker endTimePicker;
        private readonly DataGridView scheduleGrid;
        /// <summary>
        /// Working copy of the slots; each grid row's Tag holds its slot, and after every
        /// RefreshScheduleGrid the list order matches the grid rows until a header click re-sorts them.
        /// </summary>
        private readonly List<BroadcastScheduleSlot> slots;
        /// <summary>
        /// True while the only slot is the one the constructor made from the flat StartTime/EndTime
        /// fields rather than one the user added; AddSlotClick and RemoveSlotClick clear it.
        /// </summary>
        private bool generatedLegacySlot;

        /// <summary>
        /// Holds the incoming settings, or the default when null was passed, until SaveClick
        /// replaces it with a new object; CANCEL leaves it as it was.
        /// </summary>
        public BroadcastSettings Settings { get; private set; }

        public BroadcastSettingsForm(BroadcastSettings settings)
        {
            Settings = settings ?? BroadcastSettings.Default();
            slots = CloneSlots(Settings.ScheduleSlots);
            // Settings without a slot list keep one window in StartTime/EndTime; this turns that
            // window into an EVERY DAY slot so the grid shows it. For example, StartTime "9:5" and
            // EndTime "17:30" become a slot from 09:05 to 17:30.
            if(slots.Count == 0 && Settings.UseSchedule && !String.IsNullOrWhiteSpace(Settings.StartTime) && !String.IsNullOrWhiteSpace(Settings.EndTime))
            {
                slots.Add(new BroadcastScheduleSlot { Active = true, Day = "EVERY DAY", StartTime = SafeTimeText(Settings.StartTime, "00:00"), EndTime = SafeTimeText(Settings.EndTime, "23:59") });
                generatedLegacySlot = true;
            }
            Text = "BROADCAST SETTINGS";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(760, 555);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 8,
                Padding = new Padding(16),
                BackColor = Theme.Window
            };
            // RowStyles are matched to rows by position, so rows 0 to 7 get their styles in the
            // order the controls below are added; adding a row out of order would give another row
            // its height.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(table);

            // Rows 0, 1 and 2, each 40 pixels high via AddText.
            nameBox = AddText(table, "Stream Name", 0, Settings.StreamName);
            urlBox = AddText(table, "Stream URL", 1, Settings.StreamUrl);
            websiteBox = AddText(table, "Station Website", 2, Settings.StationWebsite);

            scheduleBox = new CheckBox
            {
                Text = "ENABLE SCHEDULED REBROADCAST",
                Dock = DockStyle.Fill,
                ForeColor = Theme.Text,
                Checked = Settings.UseSchedule
            };
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            table.Controls.Add(Label("Schedule"), 0, 3);
            table.Controls.Add(scheduleBox, 1, 3);

            FlowLayoutPanel timePanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Height = 42,
                BackColor = Theme.Window,
                WrapContents = false
            };

            dayBox = new ComboBox
            {
                Width = 150,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Theme.PanelAlt,
                ForeColor = Theme.Text
            };
            dayBox.Items.AddRange(new object[] { "EVERY DAY", "MONDAY", "TUESDAY", "WEDNESDAY", "THURSDAY", "FRIDAY", "SATURDAY", "SUNDAY" });
            // Index 0 is EVERY DAY, the same day NormalizeDay falls back to.
            dayBox.SelectedIndex = 0;

            startTimePicker = TimePicker("00:00");
            endTimePicker = TimePicker("23:59");

            Button addButton = CreateButton("ADD SLOT", Theme.AccentGreen);
            addButton.Width = 94;
            addButton.Click += AddSlotClick;

            Button removeButton = CreateButton("REMOVE SLOT", Theme.Danger);
            removeButton.Width = 112;
            removeButton.Click += RemoveSlotClick;

            timePanel.Controls.Add(dayBox);
            timePanel.Controls.Add(startTimePicker);
            timePanel.Controls.Add(endTimePicker);
            timePanel.Controls.Add(addButton);
            timePanel.Controls.Add(removeButton);

            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            table.Controls.Add(Label("Add Time"), 0, 4);
            table.Controls.Add(timePanel, 1, 4);

            scheduleGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Theme.Grid,
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false
            };
            scheduleGrid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Header;
            scheduleGrid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Text;
            scheduleGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.Header;
            scheduleGrid.DefaultCellStyle.BackColor = Theme.Grid;
            scheduleGrid.DefaultCellStyle.ForeColor = Theme.Text;
            scheduleGrid.DefaultCellStyle.SelectionBackColor = Theme.Accent;
            scheduleGrid.DefaultCellStyle.SelectionForeColor = Color.White;
            // Three text columns; header clicks can re-sort the rows, so slots are found through
            // row Tags rather than by index.
            scheduleGrid.Columns.Add("Day", "DAY");
            scheduleGrid.Columns.Add("From", "FROM");
            scheduleGrid.Columns.Add("To", "TO");
            // The grid row is the only percentage row, so it takes whatever height the fixed rows
            // leave.
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.Controls.Add(Label("Times"), 0, 5);
            table.Controls.Add(scheduleGrid, 1, 5);

            Label hint = new Label
            {
                Text = "Add as many rebroadcast windows as needed. End time can be after midnight.",
                Dock = DockStyle.Fill,
                ForeColor = Theme.Muted,
                TextAlign = ContentAlignment.MiddleLeft
            };
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            // An empty label fills column 0 so the hint lines up with the inputs.
            table.Controls.Add(new Label(), 0, 6);
            table.Controls.Add(hint, 1, 6);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                BackColor = Theme.Window
            };
            Button saveButton = CreateButton("SAVE", Theme.AccentGreen);
            saveButton.Click += SaveClick;
            Button testButton = CreateButton("TEST STREAM", Theme.Accent);
            testButton.Width = 110;
            testButton.Click += TestClick;
            Button cancelButton = CreateButton("CANCEL", Theme.Danger);
            cancelButton.Click += delegate { DialogResult = DialogResult.Cancel; };
            buttons.Controls.Add(saveButton);
            buttons.Controls.Add(testButton);
            buttons.Controls.Add(cancelButton);

            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            table.Controls.Add(buttons, 1, 7);

            // Fills the grid and puts slots in display order before the form is shown.
            RefreshScheduleGrid();
        }

        /// <summary>
        /// Adds one labelled text row at the given index and appends its 40 pixel RowStyle, so
        /// callers must pass rows in increasing order. A null value shows as empty text.
        /// </summary>
        private TextBox AddText(TableLayoutPanel table, string label, int row, string value)
        {
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            table.Controls.Add(Label(label), 0, row);
            TextBox box = new TextBox
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.PanelAlt,
                ForeColor = Theme.Text,
                Text = value ?? String.Empty
            };
            table.Controls.Add(box, 1, row);
            return box;
        }

        private Label Label(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                ForeColor = Theme.Muted,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = Theme.SectionFont
            };
        }

        /// <summary>
        /// Builds a time-only up/down picker. The date part is today, and only HH:mm is shown and
        /// later read back. An unparsable value starts at 00:00.
        /// </summary>
        private DateTimePicker TimePicker(string value)
        {
            DateTimePicker picker = new DateTimePicker
            {
                Width = 88,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm",
                ShowUpDown = true,
                Margin = new Padding(6, 4, 6, 4)
            };
            picker.Value = DateTime.Today.Add(SafeTime(value, "00:00"));
            return picker;
        }

        private Button CreateButton(string text, Color color)
        {
            return new Button
            {
                Text = text,
                Width = 86,
                Height = 32,
                Margin = new Padding(6),
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
        }

        /// <summary>
        /// Appends a slot from the day box and pickers, then re-sorts. If the only slot is still
        /// the synthesized one covering EVERY DAY from 00:00 to 23:59, it is dropped first, so the
        /// new window replaces it instead of sitting beside an all-day slot. A synthesized slot
        /// with other times, say 09:00 to 17:00, is kept.
        /// </summary>
        private void AddSlotClick(object sender, EventArgs e)
        {
            if(generatedLegacySlot && slots.Count == 1 && IsWholeDaySlot(slots[0]))
            {
                slots.Clear();
                generatedLegacySlot = false;
            }
            slots.Add(new BroadcastScheduleSlot
            {
                Active = true,
                Day = dayBox.SelectedItem == null ? "EVERY DAY" : dayBox.SelectedItem.ToString(),
                StartTime = startTimePicker.Value.ToString("HH:mm"),
                EndTime = endTimePicker.Value.ToString("HH:mm")
            });
            RefreshScheduleGrid();
        }

        /// <summary>
        /// Removes the slot held in the selected row's Tag, so a header click that re-sorted the
        /// rows still removes the selected slot; removing anything also ends the synthesized-slot state.
        /// </summary>
        private void RemoveSlotClick(object sender, EventArgs e)
        {
            if(scheduleGrid.CurrentRow == null) return;
            // Guards against a row that holds no slot after the grid was rebuilt.
            if(!slots.Remove(scheduleGrid.CurrentRow.Tag as BroadcastScheduleSlot)) return;
            generatedLegacySlot = false;
            RefreshScheduleGrid();
        }

        /// <summary>
        /// Clears and refills the grid, sorted by day rank (EVERY DAY, then MONDAY through SUNDAY)
        /// and then by start text. The text sorts by time because SafeTimeText gives zero-padded
        /// HH:mm. For example, MONDAY 18:00, EVERY DAY 20:00 and MONDAY 07:30 show as EVERY DAY
        /// 20:00, MONDAY 07:30, MONDAY 18:00.
        /// </summary>
        private void RefreshScheduleGrid()
        {
            scheduleGrid.Rows.Clear();
            // ToList fixes the sorted order before any rows are added.
            foreach(BroadcastScheduleSlot slot in slots.OrderBy(SlotDayRank).ThenBy(delegate(BroadcastScheduleSlot item) { return SafeTimeText(item.StartTime, "00:00"); }).ToList())
            {
                int row = scheduleGrid.Rows.Add(NormalizeDay(slot.Day), SafeTimeText(slot.StartTime, "00:00"), SafeTimeText(slot.EndTime, "23:59"));
                scheduleGrid.Rows[row].Tag = slot;
            }
            // Rebuilds the list from the row Tags so its order matches the rows. The slot objects
            // stay the same, so the Tag references stay valid for RemoveSlotClick.
            slots.Clear();
            foreach(DataGridViewRow row in scheduleGrid.Rows)
            {
                slots.Add((BroadcastScheduleSlot)row.Tag);
            }
        }

        /// <summary>
        /// Builds a new settings object from the boxes and slots and closes the dialog with OK.
        /// Slots are cloned, so the saved list is separate from the working list. If scheduling is
        /// checked and no slot exists, the pickers' current values become the one slot, so an
        /// enabled schedule is not saved without one.
        /// </summary>
        private void SaveClick(object sender, EventArgs e)
        {
            List<BroadcastScheduleSlot> validSlots = CloneSlots(slots).Where(delegate(BroadcastScheduleSlot slot)
            {
                return !String.IsNullOrWhiteSpace(slot.StartTime) && !String.IsNullOrWhiteSpace(slot.EndTime);
            }).ToList();
            if(scheduleBox.Checked && validSlots.Count == 0)
            {
                validSlots.Add(new BroadcastScheduleSlot
                {
                    Active = true,
                    Day = dayBox.SelectedItem == null ? "EVERY DAY" : dayBox.SelectedItem.ToString(),
                    StartTime = startTimePicker.Value.ToString("HH:mm"),
                    EndTime = endTimePicker.Value.ToString("HH:mm")
                });
            }
            // The first slot in grid order also fills the flat StartTime/EndTime fields; with no
            // slots they get 00:00 and 23:59.
            BroadcastScheduleSlot first = validSlots.FirstOrDefault();
            // The encoder fields are read from the old Settings inside the initializer, before the
            // property is reassigned, so values already held there carry over unchanged. Both
            // dates are set to today.
            Settings = new BroadcastSettings
            {
                StreamName = nameBox.Text.Trim(),
                StreamUrl = urlBox.Text.Trim(),
                StationWebsite = websiteBox.Text.Trim(),
                UseSchedule = scheduleBox.Checked,
                StartDate = DateTime.Today,
                EndDate = DateTime.Today,
                StartTime = first == null ? "00:00" : first.StartTime,
                EndTime = first == null ? "23:59" : first.EndTime,
                ScheduleSlots = validSlots,
                EncoderType = Settings.EncoderType,
                EncoderHost = Settings.EncoderHost,
                EncoderPort = Settings.EncoderPort,
                EncoderUser = Settings.EncoderUser,
                EncoderPassword = Settings.EncoderPassword,
                EncoderMount = Settings.EncoderMount,
                EncoderBitrate = Settings.EncoderBitrate,
                EncoderAutoStart = Settings.EncoderAutoStart
            };
            // Setting DialogResult closes the modal form.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Runs the check synchronously in the click handler, so the dialog waits up to the request
        /// timeout before a message appears.
        /// </summary>
        private void TestClick(object sender, EventArgs e)
        {
            if(TestStream(urlBox.Text.Trim()))
            {
                MessageBox.Show(this, "Stream responded successfully.", "TEST STREAM", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(this, "The stream did not respond. Check the URL or internet connection.", "TEST STREAM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sends a GET that follows redirects, with a 5 second timeout; a status from 200 to 399
        /// counts as success. Any exception gives false, including a malformed URL, a timeout or
        /// the WebException that GetResponse throws for error statuses. The response is disposed
        /// without reading the body.
        /// </summary>
        private static bool TestStream(string url)
        {
            if(String.IsNullOrWhiteSpace(url)) return false;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.AllowAutoRedirect = true;
                request.Timeout = 5000;
                request.UserAgent = "AIR RADIO";
                using(HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int status = (int)response.StatusCode;
                    return status >= 200 && status < 400;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies slots into new objects with the day and times normalized and null entries
        /// skipped; a null source gives an empty list. Because these are copies, edits here do not
        /// change the caller's list.
        /// </summary>
        private static List<BroadcastScheduleSlot> CloneSlots(IEnumerable<BroadcastScheduleSlot> source)
        {
            List<BroadcastScheduleSlot> list = new List<BroadcastScheduleSlot>();
            if(source == null) return list;
            foreach(BroadcastScheduleSlot slot in source)
            {
                if(slot == null) continue;
                list.Add(new BroadcastScheduleSlot
                {
                    Active = slot.Active,
                    Day = NormalizeDay(slot.Day),
                    StartTime = SafeTimeText(slot.StartTime, "00:00"),
                    EndTime = SafeTimeText(slot.EndTime, "23:59")
                });
            }
            return list;
        }

        /// <summary>
        /// Sort key for RefreshScheduleGrid: 0 for EVERY DAY and 1 to 7 for MONDAY to SUNDAY, after
        /// normalizing the day.
        /// </summary>
        private static int SlotDayRank(BroadcastScheduleSlot slot)
        {
            string day = NormalizeDay(slot == null ? null : slot.Day);
            if(day == "EVERY DAY") return 0;
            if(day == "MONDAY") return 1;
            if(day == "TUESDAY") return 2;
            if(day == "WEDNESDAY") return 3;
            if(day == "THURSDAY") return 4;
            if(day == "FRIDAY") return 5;
            if(day == "SATURDAY") return 6;
            if(day == "SUNDAY") return 7;
            return 8;
        }

        /// <summary>
        /// Trims and upper-cases the day and maps ALL and DAILY to EVERY DAY. The seven weekday
        /// names are kept, and blank or unknown text becomes EVERY DAY. For example, " monday "
        /// becomes MONDAY and "Mon" becomes EVERY DAY.
        /// </summary>
        private static string NormalizeDay(string value)
        {
            string day = String.IsNullOrWhiteSpace(value) ? "EVERY DAY" : value.Trim().ToUpperInvariant();
            if(day == "ALL" || day == "DAILY") return "EVERY DAY";
            if(day == "MONDAY" || day == "TUESDAY" || day == "WEDNESDAY" || day == "THURSDAY" || day == "FRIDAY" || day == "SATURDAY" || day == "SUNDAY") return day;
            return "EVERY DAY";
        }

        /// <summary>
        /// Formats the time as zero-padded HH:mm; for example, "7:5" becomes "07:05", and text that
        /// does not parse becomes the fallback.
        /// </summary>
        private static string SafeTimeText(string value, string fallback)
        {
            TimeSpan time = SafeTime(value, fallback);
            return time.Hours.ToString("00") + ":" + time.Minutes.ToString("00");
        }

        /// <summary>
        /// True only for an EVERY DAY slot from 00:00 to 23:59 after normalization; AddSlotClick
        /// uses it to spot an untouched synthesized slot.
        /// </summary>
        private static bool IsWholeDaySlot(BroadcastScheduleSlot slot)
        {
            if(slot == null) return false;
            return NormalizeDay(slot.Day) == "EVERY DAY" && SafeTimeText(slot.StartTime, "00:00") == "00:00" && SafeTimeText(slot.EndTime, "23:59") == "23:59";
        }

        /// <summary>
        /// Parses with TimeSpan.TryParse and keeps only hours and minutes, dropping days and
        /// seconds, so "1.02:30:45" gives 02:30. The fallback is parsed the same way; if it also
        /// fails, the result is zero, shown as 00:00.
        /// </summary>
        private static TimeSpan SafeTime(string value, string fallback)
        {
            TimeSpan parsed;
            if(TimeSpan.TryParse(value, out parsed))
            {
                return new TimeSpan(parsed.Hours, parsed.Minutes, 0);
            }
            TimeSpan.TryParse(fallback, out parsed);
            return new TimeSpan(parsed.Hours, parsed.Minutes, 0);
        }
    }
}
