/*
 * A dialog for viewing commercial spot schedules one quarter-hour slot at a time, choosing how
 * spots are played, and asking for immediate playback. The constructor takes the given spots and
 * schedules, builds the layout, and finally selects the slot for the current clock time. Each
 * selection change runs RefreshCommercials, which matches schedules by their exact time string,
 * links each one to a spot by id or file name, fills the grid and adds up the durations. PLAY NOW
 * stores the active matches and closes the dialog with OK, and the caller then reads
 * PlayNowRequested, PlayNowSchedules and SpotMode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AirRadioDemo.Models;

namespace AirRadioDemo.Forms
{
    public sealed class CommercialScheduleForm : Form
    {
        /// <summary>
        /// These are the only two mode values the form keeps; NormalizeSpotMode maps any other
        /// input to AFTER_SONG.
        /// </summary>
        private const string SpotModeAfterSong = "AFTER_SONG";
        private const string SpotModeExactTime = "EXACT_TIME";
        /// <summary>
        /// Built once in the constructor and only read afterwards, by the lookups in
        /// RefreshCommercials.
        /// </summary>
        private readonly List<SpotItem> spots;
        /// <summary>
        /// Every slot lookup filters this list by its Time string.
        /// </summary>
        private readonly List<SpotScheduleItem> schedules;
        private readonly ListBox timeList;
        private readonly DataGridView grid;
        private readonly Label dateLabel;
        private readonly Label exactLabel;
        private readonly Label durationLabel;
        private readonly Button spotModeButton;

        public bool PlayNowRequested { get; private set; }
        public string SpotMode { get; private set; }
        /// <summary>
        /// Replaced on each PLAY NOW click, so after a click that finds no active spots it holds an
        /// empty list.
        /// </summary>
        private List<SpotScheduleItem> playNowSchedules;
        public IList<SpotScheduleItem> PlayNowSchedules { get { return playNowSchedules ?? new List<SpotScheduleItem>(); } }

        public CommercialScheduleForm(IEnumerable<SpotItem> spotItems, IEnumerable<SpotScheduleItem> scheduleItems, string spotMode)
        {
            // A null sequence becomes an empty list, so the grid shows the NO COMMERCIALS row
            // instead of throwing.
            spots = spotItems == null ? new List<SpotItem>() : spotItems.ToList();
            schedules = scheduleItems == null ? new List<SpotScheduleItem>() : scheduleItems.ToList();
            playNowSchedules = new List<SpotScheduleItem>();
            // For example, " exact_time " becomes EXACT_TIME, while null or "xyz" becomes
            // AFTER_SONG.
            SpotMode = NormalizeSpotMode(spotMode);

            Text = "COMMERCIAL";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 660);
            BackColor = Color.FromArgb(48, 55, 57);
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(12),
                BackColor = BackColor
            };
            // The top row is a fixed 225 px for the slot list and arrows, the grid takes the
            // remaining height, and the bottom row is a fixed 120 px for the labels and buttons.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 225));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
            Controls.Add(root);

            var top = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                BackColor = BackColor
            };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 500));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            root.Controls.Add(top, 0, 0);

            var timePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 10, 8)
            };
            var timeHeader = new Label
            {
                Text = "Ωρα μετάδοσης",
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.Gainsboro,
                ForeColor = Color.FromArgb(75, 86, 92),
                Font = new Font("Segoe UI Semibold", 24, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            timeList = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(65, 80, 86),
                Font = new Font("Segoe UI", 28, FontStyle.Regular),
                IntegralHeight = false
            };
            // Adds 96 slot strings, "00:00" through "23:45". A schedule's Time must equal one of
            // them apart from case, so "9:00" never matches "09:00".
            foreach (var item in BuildTimes()) timeList.Items.Add(item);
            // The handler is attached before SelectNearestTime runs, so the first selection
            // already fills the grid. Arrow-button moves refresh it the same way.
            timeList.SelectedIndexChanged += delegate { RefreshCommercials(); };
            // The header is added after the fill-docked list so that it is docked first and the
            // list fills the space below it; in the other order the list would cover the header.
            timePanel.Controls.Add(timeList);
            timePanel.Controls.Add(timeHeader);
            top.Controls.Add(timePanel, 0, 0);

            var moveButtons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = BackColor,
                Margin = new Padding(0, 0, 0, 8)
            };
            moveButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            moveButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Each button moves the slot selection by one row, and the selection change refreshes
            // the grid.
            moveButtons.Controls.Add(CreateMoveButton("▲\r\nΕπάνω:", MoveTimeUp), 0, 0);
            moveButtons.Controls.Add(CreateMoveButton("▼\r\nΚάτω", MoveTimeDown), 0, 1);
            top.Controls.Add(moveButtons, 1, 0);

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 0, 8)
            };
            Theme.ApplyGrid(grid);
            grid.BackgroundColor = Color.White;
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.ForeColor = Color.FromArgb(65, 80, 86);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(65, 185, 222);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(244, 248, 250);
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(235, 235, 235);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(75, 86, 92);
            grid.GridColor = Color.LightGray;
            // A read-only grid with single-row selection; each schedule row keeps its
            // SpotScheduleItem in Tag.
            grid.ReadOnly = true;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.Columns.Add("Client", "CLIENT");
            grid.Columns.Add("Spot", "SPOT");
            grid.Columns.Add("File", "FILE");
            grid.Columns.Add("Days", "DAYS");
            grid.Columns.Add("Order", "ΣΕΙΡΑ");
            grid.Columns.Add("Active", "ACTIVE");
            grid.Columns[0].FillWeight = 18;
            grid.Columns[1].FillWeight = 26;
            grid.Columns[2].FillWeight = 24;
            grid.Columns[3].FillWeight = 16;
            grid.Columns[4].FillWeight = 12;
            grid.Columns[5].FillWeight = 8;
            root.Controls.Add(grid, 0, 1);

            var bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                BackColor = BackColor
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430));
            root.Controls.Add(bottom, 0, 2);

            var labels = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                BackColor = BackColor
            };
            labels.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
            labels.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
            labels.RowStyles.Add(new RowStyle(SizeType.Percent, 34));
            dateLabel = InfoLabel();
            exactLabel = InfoLabel();
            durationLabel = InfoLabel();
            labels.Controls.Add(dateLabel, 0, 0);
            labels.Controls.Add(exactLabel, 0, 1);
            labels.Controls.Add(durationLabel, 0, 2);
            bottom.Controls.Add(labels, 0, 0);

            var buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                BackColor = BackColor,
                Margin = new Padding(4, 20, 4, 20)
            };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            var playNow = new Button
            {
                Text = "PLAY NOW",
                Dock = DockStyle.Fill,
                Margin = new Padding(4),
                BackColor = Color.FromArgb(0, 132, 23),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 12, FontStyle.Bold)
            };
            playNow.Click += PlayNowClick;
            buttons.Controls.Add(playNow, 0, 0);
            spotModeButton = new Button
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(4),
                BackColor = Color.FromArgb(190, 24, 24),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 10, FontStyle.Bold)
            };
            spotModeButton.Click += SpotModeClick;
            buttons.Controls.Add(spotModeButton, 1, 0);
            var ok = new Button
            {
                Text = "OK",
                Dock = DockStyle.Fill,
                Margin = new Padding(4),
                BackColor = Color.FromArgb(28, 45, 210),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 13, FontStyle.Bold)
            };
            // Closes without setting PlayNowRequested, so the caller sees false and gets an empty
            // PlayNowSchedules.
            ok.Click += delegate { Close(); };
            buttons.Controls.Add(ok, 2, 0);
            bottom.Controls.Add(buttons, 1, 0);

            // The mode button is created without text, so its label is set here from the
            // normalized SpotMode.
            UpdateSpotModeButton();
            // Must come last because changing the selection runs RefreshCommercials, which writes
            // to the grid and all three labels.
            SelectNearestTime();
        }

        private Button CreateMoveButton(string text, EventHandler click)
        {
            var button = new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(0, 132, 23),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 18, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 10)
            };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// A new menu is built on each click. A choice changes SpotMode only on this form, and the
        /// caller reads it after the dialog closes.
        /// </summary>
        private void SpotModeClick(object sender, EventArgs e)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("AFTER SONG - wait for song to finish", null, delegate
            {
                SpotMode = SpotModeAfterSong;
                UpdateSpotModeButton();
            });
            menu.Items.Add("EXACT TIME - play on scheduled time", null, delegate
            {
                SpotMode = SpotModeExactTime;
                UpdateSpotModeButton();
            });
            // The menu is disposed once it has closed and its item has run.
            menu.Closed += delegate { BeginInvoke((MethodInvoker)menu.Dispose); };
            menu.Show(spotModeButton, new Point(0, spotModeButton.Height));
        }

        private void UpdateSpotModeButton()
        {
            // Guards against a call made before the button exists.
            if (spotModeButton == null) return;
            spotModeButton.Text = "SPOTS\r\n" + SpotModeLabel(SpotMode);
        }

        private static string NormalizeSpotMode(string mode)
        {
            // Blank input defaults to AFTER_SONG. Other input is trimmed and upper-cased before
            // the comparison, so the match ignores case and surrounding spaces.
            var value = string.IsNullOrWhiteSpace(mode) ? SpotModeAfterSong : mode.Trim().ToUpperInvariant();
            return value == SpotModeExactTime ? SpotModeExactTime : SpotModeAfterSong;
        }

        private static string SpotModeLabel(string mode)
        {
            // Normalizes first, so any unknown value shows as AFTER SONG.
            return NormalizeSpotMode(mode) == SpotModeExactTime ? "EXACT TIME" : "AFTER SONG";
        }

        private Label InfoLabel()
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(208, 222, 224),
                BackColor = BackColor,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold)
            };
        }

        private void SelectNearestTime()
        {
            // Uses local time. NearestQuarter always produces a string that BuildTimes created, so
            // the fallback to the first slot applies only if that list changes.
            var nearest = NearestQuarter(DateTime.Now);
            int index = timeList.Items.IndexOf(nearest);
            timeList.SelectedIndex = index < 0 ? 0 : index;
            if (timeList.SelectedIndex >= 0)
                timeList.TopIndex = Math.Max(0, timeList.SelectedIndex - 2);
        }

        private void MoveTimeUp(object sender, EventArgs e)
        {
            // Stops at the first slot and does not wrap to 23:45.
            if (timeList.SelectedIndex > 0) timeList.SelectedIndex--;
        }

        private void MoveTimeDown(object sender, EventArgs e)
        {
            // Stops at 23:45 and does not wrap to 00:00.
            if (timeList.SelectedIndex < timeList.Items.Count - 1) timeList.SelectedIndex++;
        }

        private void RefreshCommercials()
        {
            // Returns early if a selection change fires while either control is still unassigned.
            if (grid == null || timeList == null) return;
            // With nothing selected this gives an empty string, which matches no schedule and
            // leads to the placeholder row.
            var selectedTime = Convert.ToString(timeList.SelectedItem);
            grid.Rows.Clear();
            var matches = SelectedSchedulesForTime(selectedTime).ToList();
            var total = TimeSpan.Zero;
            foreach (var schedule in matches)
            {
                // Links the schedule to a spot by id or by file name, ignoring case. The first
                // such spot in list order wins, and the result may be null.
                var item = spots.FirstOrDefault(x => x.Id == schedule.SpotId || string.Equals(x.FileName, schedule.FileName, StringComparison.OrdinalIgnoreCase));
                // The title falls back from the schedule's own title to the linked spot's title,
                // then to "SPOT".
                var title = !string.IsNullOrWhiteSpace(schedule.SpotTitle) ? schedule.SpotTitle : item == null ? "SPOT" : item.Title;
                var file = !string.IsNullOrWhiteSpace(schedule.FileName) ? schedule.FileName : item == null ? string.Empty : item.FileName;
                var client = item == null || string.IsNullOrWhiteSpace(item.Client) ? "SPOT" : item.Client;
                // An unlinked spot, or a duration that cannot be parsed, adds zero to the total,
                // so the total can be less than the real airtime.
                total = total.Add(ParseDuration(item == null ? string.Empty : item.Duration));
                // Only the file name is shown, without its directory, and Active is shown as "1"
                // or "0".
                int rowIndex = grid.Rows.Add(client, title, Path.GetFileName(file), DaysText(schedule), OrderText(schedule), schedule.Active ? "1" : "0");
                grid.Rows[rowIndex].Tag = schedule;
            }
            // The placeholder row has no Tag, so code that reads Tag must allow for null.
            if (grid.Rows.Count == 0)
            {
                int rowIndex = grid.Rows.Add("NO COMMERCIALS", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                grid.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.FromArgb(100, 110, 115);
            }

            var exact = DateTime.Today;
            TimeSpan exactTime;
            // Slot "14:45" gives today plus 14:45, shown as 2:45:00 PM. If parsing fails, the
            // label shows midnight today.
            if (TimeSpan.TryParse(selectedTime, out exactTime)) exact = exact.Add(exactTime);
            // Day and month names come from the current culture.
            dateLabel.Text = DateTime.Today.ToString("dddd, d MMMM yyyy");
            exactLabel.Text = "Ακριβής ώρα μετάδοσης: " + exact.ToString("d/M/yyyy h:mm:ss tt");
            durationLabel.Text = "Διάρκεια: " + FormatDuration(total);
}
        private void PlayNowClick(object sender, EventArgs e)
        {
            var selectedTime = Convert.ToString(timeList.SelectedItem);
            // Inactive schedules are dropped, and the order from SelectedSchedulesForTime (rank,
            // then title) is kept.
            playNowSchedules = SelectedSchedulesForTime(selectedTime).Where(item => item.Active).ToList();
            if (playNowSchedules.Count == 0)
            {
                // The dialog stays open and PlayNowRequested keeps its previous value.
                MessageBox.Show(this, "No active spots for selected time.", "COMMERCIAL", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            PlayNowRequested = true;
            // Setting DialogResult on a modal form closes it and returns OK to the caller.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Returns a lazy query that runs again on each enumeration. OrderBy is stable, so
        /// schedules with the same rank and title keep their list order.
        /// </summary>
        private IEnumerable<SpotScheduleItem> SelectedSchedulesForTime(string selectedTime)
        {
            return schedules
                .Where(item => string.Equals(item.Time, selectedTime, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => OrderRank(item))
                .ThenBy(item => item.SpotTitle);
        }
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
        /// <summary>
        /// Rounds down and never up, so the result is always a slot in BuildTimes: 14:59 gives
        /// "14:45" and 00:07 gives "00:00".
        /// </summary>
        private static string NearestQuarter(DateTime value)
        {
            int minute = (value.Minute / 15) * 15;
            return value.Hour.ToString("00") + ":" + minute.ToString("00");
        }

        private static TimeSpan ParseDuration(string duration)
        {
            // A missing duration counts as zero.
            if (String.IsNullOrWhiteSpace(duration)) return TimeSpan.Zero;
            TimeSpan value;
            // For example, "00:00:30" gives 30 seconds; text that cannot be parsed gives zero,
            // which the total simply skips.
            return TimeSpan.TryParse(duration, out value) ? value : TimeSpan.Zero;
        }

        private static string OrderText(SpotScheduleItem schedule)
        {
            // An empty play order is shown with the fixed fallback label; OrderRank gives it rank
            // 5.
            if (schedule == null || String.IsNullOrWhiteSpace(schedule.PlayOrder)) return "ΤΥΧΑΙΑ";
            return schedule.PlayOrder;
        }

        private static int OrderRank(SpotScheduleItem schedule)
        {
            var order = schedule == null ? string.Empty : schedule.PlayOrder;
            // The Greek and English ordinal names rank 1 to 4. The "last" names rank 99, and
            // anything else, including empty, ranks 5, which places unnamed orders after fourth
            // and before last.
            if (String.Equals(order, "ΠΡΩΤΟ", StringComparison.OrdinalIgnoreCase) || String.Equals(order, "FIRST", StringComparison.OrdinalIgnoreCase)) return 1;
            if (String.Equals(order, "ΔΕΥΤΕΡΟ", StringComparison.OrdinalIgnoreCase) || String.Equals(order, "SECOND", StringComparison.OrdinalIgnoreCase)) return 2;
            if (String.Equals(order, "ΤΡΙΤΟ", StringComparison.OrdinalIgnoreCase) || String.Equals(order, "THIRD", StringComparison.OrdinalIgnoreCase)) return 3;
            if (String.Equals(order, "ΤΕΤΑΡΤΟ", StringComparison.OrdinalIgnoreCase) || String.Equals(order, "FOURTH", StringComparison.OrdinalIgnoreCase)) return 4;
            if (String.Equals(order, "ΤΕΛΕΥΤΑΙΟ", StringComparison.OrdinalIgnoreCase) || String.Equals(order, "LAST", StringComparison.OrdinalIgnoreCase)) return 99;
            return 5;
        }

        private static string FormatDuration(TimeSpan duration)
        {
            // Uses TotalHours, so hours do not wrap at 24; for example, 1 day, 1 hour, 3 minutes
            // and 10 seconds is shown as 25:03:10.
            int hours = (int)duration.TotalHours;
            return hours.ToString("00") + ":" + duration.Minutes.ToString("00") + ":" + duration.Seconds.ToString("00");
        }

        private static string DaysText(SpotScheduleItem schedule)
        {
            // An empty day list means the schedule runs on all days.
            if (schedule == null || string.IsNullOrWhiteSpace(schedule.DaysOfWeek)) return "ALL WEEK";
            var dayNames = new List<string>();
            // Expects comma-separated numbers from 0 to 6 read as DayOfWeek, where 0 is Sunday.
            // Entries out of range or not numbers are skipped.
            var parts = schedule.DaysOfWeek.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                int day;
                if (int.TryParse(part.Trim(), out day) && day >= 0 && day <= 6) dayNames.Add(DayShortName((DayOfWeek)day));
            }
            // "1,3,5" gives "MON, WED, FRI" in the order given; seven or more valid entries, or
            // none, give ALL WEEK.
            if (dayNames.Count == 0 || dayNames.Count >= WeekDays.Length) return "ALL WEEK";
            return string.Join(", ", dayNames.ToArray());
        }

        /// <summary>
        /// Only the length of this array (7) is used, as the ALL WEEK threshold in DaysText.
        /// </summary>
        private static readonly DayOfWeek[] WeekDays = new[]
        {
            DayOfWeek.Monday,
            DayOfWeek.Tuesday,
            DayOfWeek.Wednesday,
            DayOfWeek.Thursday,
            DayOfWeek.Friday,
            DayOfWeek.Saturday,
            DayOfWeek.Sunday
        };

        /// <summary>
        /// The default case also covers Sunday; DaysText passes only values from 0 to 6.
        /// </summary>
        private static string DayShortName(DayOfWeek day)
        {
            switch (day)
            {
                case DayOfWeek.Monday: return "MON";
                case DayOfWeek.Tuesday: return "TUE";
                case DayOfWeek.Wednesday: return "WED";
                case DayOfWeek.Thursday: return "THU";
                case DayOfWeek.Friday: return "FRI";
                case DayOfWeek.Saturday: return "SAT";
                default: return "SUN";
            }
        }
    }
}
