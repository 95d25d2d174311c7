/*
 * Lets the user keep a list of audio spot files and place each one in quarter-hour time slots,
 * working on copies of the spot and schedule lists passed in and exposing the edited copies
 * through Spots and Schedules. The left grid holds the spots, and its current row decides which
 * spot the editor and the time-slot grid act on. The editor's date, order, active and day controls
 * supply the values for new schedules and are written back into whichever schedule editorSchedule
 * points at. Most actions follow one sequence: commit the editor, change the lists, rebuild the
 * grids, then reload the editor with loadingEditor set so control events do not write half-loaded
 * values back. Play orders are stored as the English constants, and Greek words, digits and
 * re-encoded Greek text are mapped onto them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using AirRadioDemo.Models;
using AirRadioDemo.Services;

namespace AirRadioDemo.Forms
{
    public sealed class SpotSchedulerForm : Form
    {
        /// <summary>
        /// The six play-order values shown in the combo box and stored on schedules;
        /// NormalizePlayOrderSafe always returns one of these.
        /// </summary>
        private const string OrderFirst = "FIRST";
        private const string OrderSecond = "SECOND";
        private const string OrderThird = "THIRD";
        private const string OrderFourth = "FOURTH";
        private const string OrderLast = "LAST";
        private const string OrderRandom = "RANDOM";
        /// <summary>
        /// The Monday-first order fixes the position of each day check box and the order of numbers
        /// in the days CSV, while the stored numbers stay DayOfWeek values, where Sunday is 0.
        /// </summary>
        private static readonly DayOfWeek[] WeekDays = new[]
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
            DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
        };

        /// <summary>
        /// Working copies built in the constructor; every edit in this form goes to these lists.
        /// </summary>
        private readonly List<SpotItem> spots;
        private readonly List<SpotScheduleItem> schedules;
        private DataGridView spotGrid;
        private DataGridView weekGrid;
        /// <summary>
        /// Last time slot chosen, used when the week grid has no current cell, for example right
        /// after its rows were rebuilt.
        /// </summary>
        private string selectedTime;
        private DateTimePicker startDate;
        private DateTimePicker endDate;
        private ComboBox orderBox;
        private CheckBox activeBox;
        private CheckBox allWeekBox;
        /// <summary>
        /// One check box per entry of WeekDays, at the same index.
        /// </summary>
        private readonly CheckBox[] dayChecks;
        private Label selectedSpotLabel;
        /// <summary>
        /// Schedule the editor controls are bound to; CommitEditorSchedule writes the control
        /// values into it, and while it is null editor changes alter no schedule.
        /// </summary>
        private SpotScheduleItem editorSchedule;
        /// <summary>
        /// Set while code fills the editor controls, so their change handlers return early instead
        /// of committing half-loaded values.
        /// </summary>
        private bool loadingEditor;

        /// <summary>
        /// These return the working lists themselves, so they show every change made while the form
        /// is open.
        /// </summary>
        public List<SpotItem> Spots { get { return spots; } }
        public List<SpotScheduleItem> Schedules { get { return schedules; } }

        public SpotSchedulerForm(IEnumerable<SpotItem> existingSpots, IEnumerable<SpotScheduleItem> existingSchedules)
        {
            // Each incoming spot and schedule is copied field by field, so edits here never touch
            // the caller's objects; a null argument gives an empty list.
            spots = existingSpots == null ? new List<SpotItem>() : existingSpots.Select(CloneSpot).ToList();
            schedules = existingSchedules == null ? new List<SpotScheduleItem>() : existingSchedules.Select(CloneSchedule).ToList();
            dayChecks = new CheckBox[WeekDays.Length];

            Text = "SPOT SCHEDULER";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1320, 720);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            // Two columns: a fixed 380-pixel spot list, and the remaining width for the editor and
            // time slots.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.Window };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);

            // The grids come back through out parameters and are stored only after their panels
            // exist; RefreshWeek checks weekGrid for null so it can run before the week panel is
            // built.
            DataGridView createdSpotGrid;
            root.Controls.Add(CreateSpotPanel(out createdSpotGrid), 0, 0);
            spotGrid = createdSpotGrid;
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 2, BackColor = Theme.Window };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 390));
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.Controls.Add(right, 1, 0);
            right.Controls.Add(CreateEditorPanel(), 0, 0);
            DataGridView createdWeekGrid;
            right.Controls.Add(CreateWeekPanel(out createdWeekGrid), 1, 0);
            weekGrid = createdWeekGrid;

            // The spot grid is filled first so a current row exists, then the time slots, then the
            // first schedule of the selected spot is loaded into the editor.
            RefreshSpots();
            RefreshWeek();
            UpdateSelectedSpotLabel();
        }

        private Control CreateSpotPanel(out DataGridView grid)
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6), BackColor = Theme.Panel };
            Label title = new Label { Text = "SPOTS DATABASE", Dock = DockStyle.Top, Height = 32, Font = Theme.SectionFont, ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), BackColor = Theme.Header };
            DataGridView createdGrid = new DataGridView { Dock = DockStyle.Fill };
            Theme.ApplyGrid(createdGrid);
            createdGrid.ReadOnly = false;
            createdGrid.EditMode = DataGridViewEditMode.EditOnEnter;
            createdGrid.MultiSelect = false;
            // Column 0 is the only editable column and holds the delete tick; columns 1 and 2 show
            // the title and the bare file name.
            createdGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Pick", HeaderText = "DELETE", Width = 70, FillWeight = 18 });
            createdGrid.Columns.Add("Title", "SPOT");
            createdGrid.Columns.Add("File", "FILE");
            createdGrid.Columns[0].ReadOnly = false;
            createdGrid.Columns[1].ReadOnly = true;
            createdGrid.Columns[2].ReadOnly = true;
            createdGrid.Columns[1].FillWeight = 62;
            createdGrid.Columns[2].FillWeight = 20;
            createdGrid.Columns[2].Width = 80;
            // A click and a selection change both reload the editor for the current spot.
            createdGrid.CellClick += delegate { UpdateSelectedSpotLabel(); };
            createdGrid.SelectionChanged += delegate { UpdateSelectedSpotLabel(); };
            // Commits a check box edit as soon as it is toggled, so the cell's Value is already
            // true or false when CheckedSpots reads it.
            createdGrid.CurrentCellDirtyStateChanged += delegate
            {
                if (createdGrid.IsCurrentCellDirty)
                    createdGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            createdGrid.CellContentClick += delegate { createdGrid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            selectedSpotLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                ForeColor = Theme.AccentOrange,
                Font = Theme.SectionFont,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Theme.PanelAlt
            };
            Button deleteButton = CreateButton("DELETE-SPOT-FILE", DeleteCheckedSpots, Theme.Danger, 260, 34);
            deleteButton.Dock = DockStyle.Top;
            // The Fill grid is added first because later-added controls are docked earlier: the
            // title and button take the top, the label the bottom, and the grid gets what remains.
            panel.Controls.Add(createdGrid);
            panel.Controls.Add(selectedSpotLabel);
            panel.Controls.Add(deleteButton);
            panel.Controls.Add(title);
            grid = createdGrid;
            return panel;
        }

        private Control CreateEditorPanel()
        {
            Panel outer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(7), BackColor = Theme.Window };

            Panel content;
            Panel box = CreateCardBox("SPOT PROGRAMMING", out content);
            // RowCount 18 matches the 17 fixed rows plus the final percent row added by
            // AddEditorRowStyles.
            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 18, BackColor = Theme.Panel, Padding = new Padding(10) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddEditorRowStyles(body);
            content.Controls.Add(body);

            AddBoxLabel(body, "SPOT", 0);
            body.Controls.Add(new Label { Text = "Select a spot from the left list", Dock = DockStyle.Fill, Height = 26, ForeColor = Theme.AccentOrange, Font = Theme.SectionFont, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            AddBoxLabel(body, "START DATE", 2);
            // The pickers start at today and one month ahead, the same defaults
            // ResetEditorForNewSchedule and LoadScheduleIntoEditor use.
            startDate = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            startDate.ValueChanged += EditorValueChanged;
            body.Controls.Add(startDate, 0, 3);
            AddBoxLabel(body, "END DATE", 4);
            endDate = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddMonths(1) };
            endDate.ValueChanged += EditorValueChanged;
            body.Controls.Add(endDate, 0, 5);
            AddBoxLabel(body, "PLAY ORDER", 6);
            orderBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            orderBox.Items.AddRange(new object[] { OrderFirst, OrderSecond, OrderThird, OrderFourth, OrderLast, OrderRandom });
            // RANDOM is the default order, the same value SelectedPlayOrderSafe returns when
            // nothing is selected.
            orderBox.SelectedItem = OrderRandom;
            orderBox.SelectedIndexChanged += EditorValueChanged;
            body.Controls.Add(orderBox, 0, 7);
            activeBox = new CheckBox { Text = "ACTIVE SPOT", Dock = DockStyle.Fill, Height = 28, ForeColor = Theme.Text, Checked = true };
            activeBox.CheckedChanged += EditorValueChanged;
            body.Controls.Add(activeBox, 0, 8);
            AddBoxLabel(body, "DAYS - TICK ON/OFF", 9);
            TableLayoutPanel days = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Panel, ColumnCount = 4, RowCount = 2 };
            for (int i = 0; i < 4; i++) days.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            days.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            days.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // ALL and the seven days share a 4x2 grid: ALL takes cell 0 and day i takes cell i+1.
            allWeekBox = new CheckBox { Text = "ALL", Dock = DockStyle.Fill, ForeColor = Theme.Text, Checked = true };
            allWeekBox.CheckedChanged += AllWeekChanged;
            days.Controls.Add(allWeekBox, 0, 0);
            for (int i = 0; i < WeekDays.Length; i++)
            {
                dayChecks[i] = new CheckBox { Text = DayShortName(WeekDays[i]), Dock = DockStyle.Fill, ForeColor = Theme.Text, Checked = true };
                dayChecks[i].CheckedChanged += DayCheckChanged;
                // Cells run left to right and wrap after four: Monday (cell 1) lands at column 1
                // row 0, Thursday (cell 4) at column 0 row 1, Sunday (cell 7) at column 3 row 1.
                int cell = i + 1;
                days.Controls.Add(dayChecks[i], cell % 4, cell / 4);
            }
            body.Controls.Add(days, 0, 10);
            // Rows 11 to 16 each hold one 38-pixel button; the delete-spot button runs the same
            // handler as the one in the spot panel.
            body.Controls.Add(CreateButton("ADD SPOT", AddSpotFiles, Theme.Accent, 260, 34), 0, 11);
            body.Controls.Add(CreateButton("ADD SCHEDULE", AddSchedule, Theme.AccentGreen, 260, 34), 0, 12);
            body.Controls.Add(CreateButton("DELETE SCHEDULE", DeleteSelectedSchedule, Theme.Danger, 260, 34), 0, 13);
            body.Controls.Add(CreateButton("DELETE-SPOT-FILE", DeleteCheckedSpots, Theme.Danger, 260, 34), 0, 14);
            body.Controls.Add(CreateButton("REPLACE", ReplaceSelectedSpotFile, Color.FromArgb(0, 44, 88), 260, 34), 0, 15);
            body.Controls.Add(CreateButton("SAVE SPOTS", SaveAndClose, Theme.AccentGreen, 260, 34), 0, 16);
            outer.Controls.Add(box);
            return outer;
        }

        /// <summary>
        /// Builds a bordered box with a gold title strip; content is added before the title so the
        /// title docks at the top and content fills the rest.
        /// </summary>
        private Panel CreateCardBox(string title, out Panel content)
        {
            Panel box = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), Margin = new Padding(4), BackColor = Theme.Panel, BorderStyle = BorderStyle.FixedSingle };
            content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel };
            box.Controls.Add(content);
            box.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 34, ForeColor = Color.Gold, Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), BackColor = Theme.Header });
            return box;
        }

        private void AddEditorRowStyles(TableLayoutPanel body)
        {
            // Seventeen fixed heights for rows 0 to 16: labels 22, inputs 30, the day grid 86 and
            // each button row 38; the percent row added after them takes any leftover space.
            int[] sizes = { 22, 30, 22, 30, 22, 30, 22, 30, 30, 22, 86, 38, 38, 38, 38, 38, 38 };
            foreach (int size in sizes) body.RowStyles.Add(new RowStyle(SizeType.Absolute, size));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        }

        private void AddBoxLabel(TableLayoutPanel body, string text, int row)
        {
            body.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, Height = 22, ForeColor = Theme.Muted, Font = Theme.SectionFont, TextAlign = ContentAlignment.BottomLeft }, 0, row);
        }

        private Control CreateWeekPanel(out DataGridView grid)
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(7), BackColor = Theme.Window };
            Panel content;
            Panel box = CreateCardBox("TIME SLOTS", out content);
            grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.ApplyGrid(grid);
            grid.MultiSelect = false;
            grid.RowHeadersVisible = false;
            grid.AllowUserToResizeRows = false;
            // Single-cell selection lets CurrentCell stand for one time slot;
            // SelectedTimeForSchedule and SelectedScheduleFromWeek both read it.
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.RowTemplate.Height = 25;
            // Column 0 holds the slot's time string; column 1 holds the schedule titles and, in
            // its Tag, a schedule object.
            grid.Columns.Add("Time", "TIME");
            grid.Columns.Add("Spot", "SPOT");
            grid.Columns[0].Width = 70;
            grid.Columns[0].FillWeight = 18;
            grid.Columns[1].FillWeight = 82;
            grid.CellClick += WeekGridCellClick;
            content.Controls.Add(grid);
            panel.Controls.Add(box);
            return panel;
        }

        private Label EditorLabel(string text)
        {
            return new Label { Text = text, Width = 76, Height = 25, ForeColor = Theme.Muted, Font = Theme.SectionFont, TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// Shared factory for the flat buttons; each button gets exactly the one click handler
        /// passed in.
        /// </summary>
        private Button CreateButton(string text, EventHandler click, Color color, int width, int height)
        {
            Button button = new Button { Text = text, Width = width, Height = height, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = Theme.SectionFont };
            button.Click += click;
            return button;
        }

        private void AddSpotFiles(object sender, EventArgs e)
        {
            // Known files are skipped one by one inside AddSpotFile, so a selection mixing new and
            // known files adds only the new ones.
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, Filter = "Audio|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.wma" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                foreach (string file in dialog.FileNames)
                    AddSpotFile(file);
            }
            // The grid is rebuilt once after all files are added, and the editor is then reloaded
            // for whichever row is current after the rebuild.
            RefreshSpots();
            UpdateSelectedSpotLabel();
        }

        private void AddSpotFile(string file)
        {
            // Duplicates are found by comparing the NormalizePath form of both paths without case,
            // so the same file picked twice is added once.
            string normalized = MusicImportService.NormalizePath(file);
            if (spots.Any(spot => string.Equals(MusicImportService.NormalizePath(spot.FileName), normalized, StringComparison.OrdinalIgnoreCase)))
                return;
            // The new id is one past the largest existing id, not the count: ids 1 and 4 give 5.
            // The title comes from the file name without extension, and Duration starts at 00:00.
            spots.Add(new SpotItem { Id = spots.Count == 0 ? 1 : spots.Max(spot => spot.Id) + 1, Client = "SPOT", Title = Path.GetFileNameWithoutExtension(file), FileName = file, Duration = "00:00", Active = true });
        }

        private void ReplaceSelectedSpotFile(object sender, EventArgs e)
        {
            SpotItem spot = SelectedSpot();
            if (spot == null)
            {
                MessageBox.Show(this, "Select a spot first.", "SPOT SCHEDULER", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Kept so the dialog can open in the old file's folder and so schedules that referred
            // to the old file can be found.
            string oldFile = spot.FileName;
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = false, Filter = "Audio|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.wma" })
            {
                if (!string.IsNullOrWhiteSpace(oldFile))
                {
                    string folder = Path.GetDirectoryName(oldFile);
                    // Only a folder that still exists is used; otherwise the dialog opens at its
                    // default location.
                    if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)) dialog.InitialDirectory = folder;
                }

                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string newFile = dialog.FileName;
                string normalizedNew = MusicImportService.NormalizePath(newFile);
                // The spot being replaced is excluded, so choosing its own current file again
                // passes this check.
                SpotItem duplicate = spots.FirstOrDefault(item => !object.ReferenceEquals(item, spot) && string.Equals(MusicImportService.NormalizePath(item.FileName), normalizedNew, StringComparison.OrdinalIgnoreCase));
                if (duplicate != null)
                {
                    MessageBox.Show(this, "This audio file already exists in another spot.", "SPOT SCHEDULER", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Taken before FileName is overwritten, because the schedule loop below matches on
                // the old path.
                string oldKey = MusicImportService.NormalizePath(oldFile);
                spot.FileName = newFile;
                spot.Title = Path.GetFileNameWithoutExtension(newFile);
                spot.Duration = "00:00";

                // Schedules linked by id or by the old file path are all pointed at this spot and
                // given its new title and file. The blank check stops a spot without a file from
                // matching schedules that also have none.
                foreach (SpotScheduleItem schedule in schedules)
                {
                    bool sameSpot = schedule.SpotId == spot.Id;
                    bool sameOldFile = !string.IsNullOrWhiteSpace(oldKey) && string.Equals(MusicImportService.NormalizePath(schedule.FileName), oldKey, StringComparison.OrdinalIgnoreCase);
                    if (sameSpot || sameOldFile)
                    {
                        schedule.SpotId = spot.Id;
                        schedule.SpotTitle = spot.Title;
                        schedule.FileName = spot.FileName;
                    }
                }
            }

            // Rebuilding the rows can move the current row, so the spot is reselected before the
            // week grid and editor read SelectedSpot again.
            RefreshSpots();
            SelectSpotInGrid(spot);
            RefreshWeek();
            LoadFirstScheduleForSpot(spot);
            UpdateSelectedSpotLabel();
        }

        private void AddSchedule(object sender, EventArgs e)
        {
            SpotItem spot = SelectedSpot();
            if (spot == null)
            {
                MessageBox.Show(this, "Select a spot first.", "SPOT SCHEDULER", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The checks run in order and stop at the first missing piece: a spot, at least one
            // day, then a time slot.
            string days = SelectedDaysCsv();
            if (string.IsNullOrWhiteSpace(days))
            {
                MessageBox.Show(this, "Select at least one day.", "SPOT SCHEDULER", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string time = SelectedTimeForSchedule();
            if (string.IsNullOrWhiteSpace(time))
            {
                MessageBox.Show(this, "Select a time from TIME SLOTS first.", "SPOT SCHEDULER", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // One schedule per spot and time: an existing match is updated in place with the
            // editor values instead of a second entry being added.
            SpotScheduleItem schedule = FindScheduleForSpotTime(spot, time);
            if (schedule == null)
            {
                schedule = CreateSchedule(spot, time, days);
                schedules.Add(schedule);
            }
            else
            {
                schedule.SpotTitle = spot.Title;
                schedule.FileName = spot.FileName;
                schedule.StartDate = SafeStartDate();
                schedule.EndDate = SafeEndDate();
                schedule.DaysOfWeek = days;
                schedule.Active = activeBox.Checked;
                schedule.PlayOrder = SelectedPlayOrderSafe();
                // LastQueuedDate is cleared whenever a schedule is changed, as CreateSchedule and
                // CommitEditorSchedule also do.
                schedule.LastQueuedDate = null;
            }

            LoadScheduleIntoEditor(schedule);
            RefreshWeek();
        }

        private void DeleteSelectedSchedule(object sender, EventArgs e)
        {
            // When several schedules share a slot, the cell's Tag holds only the last one
            // RefreshWeek wrote there, so that one is removed.
            SpotScheduleItem schedule = SelectedScheduleFromWeek();
            if (schedule == null) return;
            schedules.Remove(schedule);
            // The editor then moves to the spot's earliest remaining schedule, or resets to
            // defaults if none is left.
            LoadFirstScheduleForSpot(SelectedSpot());
            RefreshWeek();
        }

        private void DeleteCheckedSpots(object sender, EventArgs e)
        {
            // Pending check box edits are committed first so a tick the user has just made is
            // counted.
            if (spotGrid.IsCurrentCellDirty) spotGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            spotGrid.EndEdit();
            List<SpotItem> checkedSpots = CheckedSpots().ToList();
            if (checkedSpots.Count == 0) return;
            if (MessageBox.Show(this, "Delete checked spots from the AIR RADIO list only?\nFiles stay on disk.", "SPOT SCHEDULER", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Only the list entries are removed; this method does nothing to files on disk.
            foreach (SpotItem spot in checkedSpots) spots.Remove(spot);
            // A schedule is dropped if it belongs to a removed spot by id, or by file name
            // compared without case.
            schedules.RemoveAll(schedule => checkedSpots.Any(spot => spot.Id == schedule.SpotId || string.Equals(spot.FileName, schedule.FileName, StringComparison.OrdinalIgnoreCase)));
            RefreshSpots();
            RefreshWeek();
            UpdateSelectedSpotLabel();
        }

        private void SaveAndClose(object sender, EventArgs e)
        {
            // The editor's last edits are written into its schedule before the form reports OK;
            // setting DialogResult closes a form shown with ShowDialog.
            CommitEditorSchedule();
            DialogResult = DialogResult.OK;
        }

        private void RefreshSpots()
        {
            // Rebuilding clears every delete tick. Each row's Tag keeps a reference to its
            // SpotItem, which SelectedSpot and CheckedSpots read back.
            spotGrid.Rows.Clear();
            // Rows are sorted by title, so grid order can differ from list order.
            foreach (SpotItem spot in spots.OrderBy(spot => spot.Title))
            {
                int rowIndex = spotGrid.Rows.Add(false, spot.Title, Path.GetFileName(spot.FileName));
                spotGrid.Rows[rowIndex].Tag = spot;
            }
        }

        private void RefreshWeek()
        {
            if (weekGrid == null) return;

            // The selected time and scroll position are captured before Rows.Clear so
            // RestoreWeekGridPosition can put them back.
            string keepTime = SelectedTimeForSchedule();
            int firstDisplayed = -1;
            try
            {
                // The read is wrapped in try with any exception ignored; -1 means there is no
                // scroll position to restore.
                if (weekGrid.Rows.Count > 0) firstDisplayed = weekGrid.FirstDisplayedScrollingRowIndex;
            }
            catch { }

            weekGrid.Rows.Clear();
            // BuildTimes yields 96 quarter-hour strings, and every row starts as an empty white
            // slot before schedules are painted in.
            foreach (string time in BuildTimes())
            {
                int rowIndex = weekGrid.Rows.Add();
                weekGrid.Rows[rowIndex].Cells[0].Value = time;
                weekGrid.Rows[rowIndex].Cells[0].Style.ForeColor = Theme.Text;
                weekGrid.Rows[rowIndex].Cells[0].Style.BackColor = Theme.PanelAlt;
                weekGrid.Rows[rowIndex].Cells[0].Style.SelectionBackColor = Theme.PanelAlt;

                weekGrid.Rows[rowIndex].Cells[1].Value = string.Empty;
                weekGrid.Rows[rowIndex].Cells[1].Tag = null;
                weekGrid.Rows[rowIndex].Cells[1].Style.BackColor = Color.White;
                weekGrid.Rows[rowIndex].Cells[1].Style.ForeColor = Color.Black;
                weekGrid.Rows[rowIndex].Cells[1].Style.SelectionBackColor = Color.White;
                weekGrid.Rows[rowIndex].Cells[1].Style.SelectionForeColor = Color.Black;
                weekGrid.Rows[rowIndex].Cells[1].ToolTipText = "Click to add this time for the selected spot";
            }

            // With a spot selected only its schedules show, matched by id or by file name; with
            // none selected, all schedules show.
            SpotItem selectedSpot = SelectedSpot();
            IEnumerable<SpotScheduleItem> visible = schedules;
            if (selectedSpot != null)
                visible = visible.Where(schedule => schedule.SpotId == selectedSpot.Id || string.Equals(schedule.FileName, selectedSpot.FileName, StringComparison.OrdinalIgnoreCase));

            // Sorted by time, then play-order rank, then title, so a slot holding several
            // schedules lists them as FIRST, SECOND and so on, with LAST after RANDOM.
            foreach (SpotScheduleItem schedule in visible.OrderBy(schedule => schedule.Time).ThenBy(schedule => OrderRank(schedule.PlayOrder)).ThenBy(schedule => schedule.SpotTitle))
            {
                // A schedule whose Time is not one of the quarter-hour strings has no row and is
                // not shown.
                int rowIndex = FindTimeRow(schedule.Time);
                if (rowIndex < 0) continue;
                DataGridViewCell cell = weekGrid.Rows[rowIndex].Cells[1];
                string currentText = Convert.ToString(cell.Value);
                string shortTitle = ShortTitle(schedule.SpotTitle);
                // Later schedules in the same slot are appended after " / " and overwrite the Tag
                // and colours, so both follow the last schedule in sort order.
                cell.Value = string.IsNullOrWhiteSpace(currentText) ? shortTitle : currentText + " / " + shortTitle;
                cell.Tag = schedule;
                // Active schedules use the danger colour; inactive ones use a darker red.
                cell.Style.BackColor = schedule.Active ? Theme.Danger : Color.FromArgb(90, 55, 55);
                cell.Style.ForeColor = Color.Gold;
                cell.Style.SelectionBackColor = schedule.Active ? Theme.Danger : Color.FromArgb(90, 55, 55);
                cell.Style.SelectionForeColor = Color.Gold;
                cell.Style.Font = Theme.SectionFont;
                cell.ToolTipText = schedule.SpotTitle + " | " + schedule.Time + " | " + schedule.StartDate.ToShortDateString() + "-" + schedule.EndDate.ToShortDateString() + " | " + NormalizePlayOrderSafe(schedule.PlayOrder);
            }

            RestoreWeekGridPosition(keepTime, firstDisplayed);
        }

        /// <summary>
        /// Linear scan over the rows comparing the time text without case; returns -1 when no row
        /// matches, including for a null time.
        /// </summary>
        private int FindTimeRow(string time)
        {
            for (int i = 0; i < weekGrid.Rows.Count; i++)
                if (string.Equals(Convert.ToString(weekGrid.Rows[i].Cells[0].Value), time, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        private void RestoreWeekGridPosition(string keepTime, int firstDisplayed)
        {
            if (weekGrid == null || weekGrid.Rows.Count == 0) return;

            // The kept time is reselected only if it still has a row, and selectedTime is set to
            // match.
            int row = FindTimeRow(keepTime);
            if (row >= 0)
            {
                selectedTime = keepTime;
                try { weekGrid.CurrentCell = weekGrid.Rows[row].Cells[1]; } catch { }
            }

            // Scrolling prefers the previous top row. With none, the selected row is placed two
            // rows below the top, e.g. 10:00 at row 40 gives top row 38. The value is clamped to
            // the last row.
            int scrollTo = firstDisplayed;
            if (scrollTo < 0 && row >= 0) scrollTo = Math.Max(0, row - 2);
            if (scrollTo < 0) return;
            if (scrollTo >= weekGrid.Rows.Count) scrollTo = weekGrid.Rows.Count - 1;
            try { weekGrid.FirstDisplayedScrollingRowIndex = scrollTo; } catch { }
        }

        private void WeekGridCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks have RowIndex -1 and are ignored.
            if (e.RowIndex < 0) return;
            // The editor is committed into its current schedule before anything switches, so edits
            // to the previous schedule are kept.
            CommitEditorSchedule();
            string time = Convert.ToString(weekGrid.Rows[e.RowIndex].Cells[0].Value);
            if (!string.IsNullOrWhiteSpace(time)) selectedTime = time;

            // A click on the time column only records the time; a click on the spot column also
            // loads or creates a schedule.
            if (e.ColumnIndex <= 0)
                return;

            SpotItem spot = SelectedSpot();
            if (spot == null)
            {
                MessageBox.Show(this, "Select a spot first.", "SPOT SCHEDULER", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Clicking a slot that already holds a schedule for this spot opens that schedule
            // instead of creating a duplicate.
            SpotScheduleItem schedule = FindScheduleForSpotTime(spot, time);
            if (schedule != null)
            {
                LoadScheduleIntoEditor(schedule);
                return;
            }

            string days = SelectedDaysCsv();
            if (string.IsNullOrWhiteSpace(days))
            {
                MessageBox.Show(this, "Select at least one day.", "SPOT SCHEDULER", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A new schedule takes its dates, days, order and active flag from the editor as it
            // currently stands.
            schedule = CreateSchedule(spot, time, days);
            schedules.Add(schedule);
            LoadScheduleIntoEditor(schedule);
            RefreshWeek();
        }

        private SpotItem SelectedSpot()
        {
            // The selected spot is the object stored in the current row's Tag, or null when there
            // is no current row.
            return spotGrid.CurrentRow == null ? null : spotGrid.CurrentRow.Tag as SpotItem;
        }

        private void SelectSpotInGrid(SpotItem spot)
        {
            if (spot == null || spotGrid == null) return;
            foreach (DataGridViewRow row in spotGrid.Rows)
            {
                // Matched by reference, since the rows hold the same SpotItem objects as the list.
                if (!ReferenceEquals(row.Tag, spot)) continue;
                row.Selected = true;
                // Setting CurrentCell makes this row the one SelectedSpot returns.
                spotGrid.CurrentCell = row.Cells[1];
                break;
            }
        }

        private SpotScheduleItem SelectedScheduleFromWeek()
        {
            if (weekGrid.CurrentCell == null) return null;
            SpotScheduleItem direct = weekGrid.CurrentCell.Tag as SpotScheduleItem;
            if (direct != null) return direct;
            if (weekGrid.CurrentCell.RowIndex < 0 || weekGrid.CurrentCell.RowIndex >= weekGrid.Rows.Count) return null;
            // When the current cell is in the time column, this falls back to the schedule stored
            // on the same row's spot cell.
            return weekGrid.Rows[weekGrid.CurrentCell.RowIndex].Cells[1].Tag as SpotScheduleItem;
        }

        private string SelectedTimeForSchedule()
        {
            // The grid's current row takes priority; selectedTime covers the case where no cell is
            // current.
            if (weekGrid != null && weekGrid.CurrentCell != null && weekGrid.CurrentCell.RowIndex >= 0 && weekGrid.CurrentCell.RowIndex < weekGrid.Rows.Count)
            {
                string time = Convert.ToString(weekGrid.Rows[weekGrid.CurrentCell.RowIndex].Cells[0].Value);
                if (!string.IsNullOrWhiteSpace(time)) return time;
            }
            return selectedTime;
        }

        private SpotScheduleItem FindScheduleForSpotTime(SpotItem spot, string time)
        {
            if (spot == null || string.IsNullOrWhiteSpace(time)) return null;
            foreach (SpotScheduleItem schedule in schedules)
            {
                // A spot owns a schedule if the ids match or the file names match without case;
                // the first such schedule at this time is returned.
                bool sameSpot = schedule.SpotId == spot.Id || string.Equals(schedule.FileName, spot.FileName, StringComparison.OrdinalIgnoreCase);
                if (sameSpot && string.Equals(schedule.Time, time, StringComparison.OrdinalIgnoreCase))
                    return schedule;
            }
            return null;
        }

        private SpotScheduleItem FirstScheduleForSpot(SpotItem spot)
        {
            if (spot == null) return null;
            // Sorted by earliest start date, then end date, then time. DateTime.MinValue dates are
            // ranked as MaxValue, so schedules without dates come last.
            return schedules
                .Where(schedule => schedule.SpotId == spot.Id || string.Equals(schedule.FileName, spot.FileName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(schedule => schedule.StartDate == DateTime.MinValue ? DateTime.MaxValue : schedule.StartDate)
                .ThenBy(schedule => schedule.EndDate == DateTime.MinValue ? DateTime.MaxValue : schedule.EndDate)
                .ThenBy(schedule => schedule.Time)
                .FirstOrDefault();
        }

        private void LoadFirstScheduleForSpot(SpotItem spot)
        {
            SpotScheduleItem first = FirstScheduleForSpot(spot);
            if (first == null)
            {
                ResetEditorForNewSchedule();
                return;
            }
            LoadScheduleIntoEditor(first);
        }

        private void LoadScheduleIntoEditor(SpotScheduleItem schedule)
        {
            if (schedule == null) return;
            // The flag is cleared in finally, so an exception while setting controls cannot leave
            // every editor handler disabled.
            loadingEditor = true;
            try
            {
                // Bound before the controls change, so later user edits write into this schedule.
                editorSchedule = schedule;
                if (!string.IsNullOrWhiteSpace(schedule.Time)) selectedTime = schedule.Time;
                // Unset dates fall back to today and one month ahead, and only the date part is
                // shown.
                startDate.Value = schedule.StartDate == DateTime.MinValue ? DateTime.Today : schedule.StartDate.Date;
                endDate.Value = schedule.EndDate == DateTime.MinValue ? DateTime.Today.AddMonths(1) : schedule.EndDate.Date;
                activeBox.Checked = schedule.Active;
                // The stored order is normalized, so Greek or numeric values still select one of
                // the combo box items.
                if (orderBox != null) orderBox.SelectedItem = NormalizePlayOrderSafe(schedule.PlayOrder);
                ApplyDaysToChecks(schedule);
            }
            finally
            {
                loadingEditor = false;
            }
        }

        private void ResetEditorForNewSchedule()
        {
            loadingEditor = true;
            try
            {
                // Unbinding comes first, so the default values shown afterwards are not written
                // into any schedule.
                editorSchedule = null;
                startDate.Value = DateTime.Today;
                endDate.Value = DateTime.Today.AddMonths(1);
                activeBox.Checked = true;
                if (orderBox != null) orderBox.SelectedItem = OrderRandom;
                foreach (CheckBox check in dayChecks) check.Checked = true;
                allWeekBox.Checked = true;
            }
            finally
            {
                loadingEditor = false;
            }
        }

        private SpotScheduleItem CreateSchedule(SpotItem spot, string time, string days)
        {
            // The id is one past the largest schedule id, or 1 for an empty list; every other
            // field comes from the spot, the chosen time and the editor.
            return new SpotScheduleItem
            {
                Id = schedules.Count == 0 ? 1 : schedules.Max(schedule => schedule.Id) + 1,
                SpotId = spot.Id,
                SpotTitle = spot.Title,
                FileName = spot.FileName,
                Time = time,
                StartDate = SafeStartDate(),
                EndDate = SafeEndDate(),
                DaysOfWeek = days,
                Active = activeBox.Checked,
                PlayOrder = SelectedPlayOrderSafe(),
                LastQueuedDate = null
            };
        }

        private string SelectedPlayOrder()
        {
            return orderBox == null || orderBox.SelectedItem == null ? "ΤΥΧΑΙΑ" : Convert.ToString(orderBox.SelectedItem);
        }

        private static string NormalizePlayOrder(string value)
        {
            if (string.Equals(value, "ΠΡΩΤΟ", StringComparison.OrdinalIgnoreCase)) return "ΠΡΩΤΟ";
            if (string.Equals(value, "ΔΕΥΤΕΡΟ", StringComparison.OrdinalIgnoreCase)) return "ΔΕΥΤΕΡΟ";
            if (string.Equals(value, "ΤΡΙΤΟ", StringComparison.OrdinalIgnoreCase)) return "ΤΡΙΤΟ";
            if (string.Equals(value, "ΤΕΤΑΡΤΟ", StringComparison.OrdinalIgnoreCase)) return "ΤΕΤΑΡΤΟ";
            if (string.Equals(value, "ΤΕΛΕΥΤΑΙΟ", StringComparison.OrdinalIgnoreCase)) return "ΤΕΛΕΥΤΑΙΟ";
            if (string.Equals(value, OrderFirst, StringComparison.OrdinalIgnoreCase)) return "ΠΡΩΤΟ";
            if (string.Equals(value, OrderSecond, StringComparison.OrdinalIgnoreCase)) return "ΔΕΥΤΕΡΟ";
            if (string.Equals(value, OrderThird, StringComparison.OrdinalIgnoreCase)) return "ΤΡΙΤΟ";
            if (string.Equals(value, OrderFourth, StringComparison.OrdinalIgnoreCase)) return "ΤΕΤΑΡΤΟ";
            if (string.Equals(value, OrderLast, StringComparison.OrdinalIgnoreCase)) return "ΤΕΛΕΥΤΑΙΟ";
            return "ΤΥΧΑΙΑ";
        }

        /// <summary>
        /// Returns one of the six constants; with nothing selected, RANDOM.
        /// </summary>
        private string SelectedPlayOrderSafe()
        {
            if (orderBox == null || orderBox.SelectedItem == null) return OrderRandom;
            return NormalizePlayOrderSafe(Convert.ToString(orderBox.SelectedItem));
        }

        /// <summary>
        /// First tries to turn the text into a known constant, directly or after re-encoding, and
        /// then NormalizePlayOrderCore maps whatever is left. Example: "2" is not a word
        /// RepairGreekMojibake knows, so it comes back as "2" and the core maps it to SECOND. Null
        /// or blank text ends as RANDOM.
        /// </summary>
        private static string NormalizePlayOrderSafe(string value)
        {
            return NormalizePlayOrderCore(RepairGreekMojibake(value));
        }

        private static string NormalizePlayOrderCore(string value)
        {
            // Input is trimmed and upper-cased with the invariant culture. The digits 1 to 5 and
            // the Greek words map to the same constants, and anything else becomes RANDOM.
            string raw = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
            if (raw == OrderFirst || raw == "1" || raw == "ΠΡΩΤΟ") return OrderFirst;
            if (raw == OrderSecond || raw == "2" || raw == "ΔΕΥΤΕΡΟ") return OrderSecond;
            if (raw == OrderThird || raw == "3" || raw == "ΤΡΙΤΟ") return OrderThird;
            if (raw == OrderFourth || raw == "4" || raw == "ΤΕΤΑΡΤΟ") return OrderFourth;
            if (raw == OrderLast || raw == "5" || raw == "ΤΕΛΕΥΤΑΙΟ") return OrderLast;
            return OrderRandom;
        }

        private static string RepairGreekMojibake(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string raw = value.Trim();
            // Text that already names an order, in English or Greek, is returned as its constant
            // without re-encoding.
            string direct = NormalizeSimpleOrder(raw);
            if (!string.IsNullOrEmpty(direct)) return direct;
            try
            {
                // Otherwise the text is encoded with code page 1253 and those bytes are read as
                // UTF-8. If that yields a known order word, its constant is used; if not, the
                // trimmed original is returned. If the code page cannot be loaded, the exception
                // is caught and the original is returned.
                byte[] bytes = System.Text.Encoding.GetEncoding(1253).GetBytes(raw);
                string repaired = System.Text.Encoding.UTF8.GetString(bytes);
                string normalized = NormalizeSimpleOrder(repaired);
                return string.IsNullOrEmpty(normalized) ? raw : normalized;
            }
            catch { return raw; }
        }

        private static string NormalizeSimpleOrder(string value)
        {
            // Returns the matching constant, or an empty string, which RepairGreekMojibake treats
            // as not recognised.
            string raw = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
            if (raw == OrderFirst || raw == OrderSecond || raw == OrderThird || raw == OrderFourth || raw == OrderLast || raw == OrderRandom) return raw;
            if (raw == "ΠΡΩΤΟ") return OrderFirst;
            if (raw == "ΔΕΥΤΕΡΟ") return OrderSecond;
            if (raw == "ΤΡΙΤΟ") return OrderThird;
            if (raw == "ΤΕΤΑΡΤΟ") return OrderFourth;
            if (raw == "ΤΕΛΕΥΤΑΙΟ") return OrderLast;
            if (raw == "ΤΥΧΑΙΑ") return OrderRandom;
            return string.Empty;
        }

        private static int OrderRank(string playOrder)
        {
            // FIRST to FOURTH rank 1 to 4, RANDOM ranks 5 and LAST ranks 99, so LAST sorts after
            // RANDOM.
            string value = NormalizePlayOrderSafe(playOrder);
            if (value == OrderFirst) return 1;
            if (value == OrderSecond) return 2;
            if (value == OrderThird) return 3;
            if (value == OrderFourth) return 4;
            if (value == OrderLast) return 99;
            return 5;
        }

        private DateTime SafeStartDate()
        {
            // Only the date part is kept, so schedules never store the picker's time of day.
            return startDate.Value.Date;
        }

        private DateTime SafeEndDate()
        {
            DateTime start = SafeStartDate();
            DateTime end = endDate.Value.Date;
            // An end before the start is raised to the start: a start on the 10th and an end on
            // the 5th give an end on the 10th. The picker itself is left unchanged.
            return end < start ? start : end;
        }

        private void CommitEditorSchedule()
        {
            // Does nothing until LoadScheduleIntoEditor has bound a schedule.
            if (editorSchedule == null) return;
            string days = SelectedDaysCsv();
            // With every day unticked the schedule keeps its previous days, so the editor never
            // stores an empty day list.
            if (string.IsNullOrWhiteSpace(days)) days = editorSchedule.DaysOfWeek;
            editorSchedule.StartDate = SafeStartDate();
            editorSchedule.EndDate = SafeEndDate();
            editorSchedule.DaysOfWeek = days;
            editorSchedule.Active = activeBox.Checked;
            editorSchedule.PlayOrder = SelectedPlayOrderSafe();
            editorSchedule.LastQueuedDate = null;
        }

        private void EditorValueChanged(object sender, EventArgs e)
        {
            // Changes made by the loaders are ignored; user changes are committed at once, and the
            // week grid and label are redrawn.
            if (loadingEditor) return;
            CommitEditorSchedule();
            RefreshWeek();
            UpdateSelectedSpotLabelText();
        }

        private IEnumerable<SpotItem> CheckedSpots()
        {
            foreach (DataGridViewRow row in spotGrid.Rows)
            {
                bool picked = false;
                object value = row.Cells[0].Value;
                // Accepts a bool value or text that parses as a bool; anything else counts as not
                // ticked.
                if (value is bool) picked = (bool)value;
                else if (value != null) bool.TryParse(Convert.ToString(value), out picked);
                if (!picked) continue;
                SpotItem spot = row.Tag as SpotItem;
                if (spot != null) yield return spot;
            }
        }

        private void UpdateSelectedSpotLabel()
        {
            // Commits the previous spot's edits before the editor is reloaded for the newly
            // selected spot.
            CommitEditorSchedule();
            var spot = SelectedSpot();
            var firstSchedule = FirstScheduleForSpot(spot);
            UpdateSelectedSpotLabelText(spot, firstSchedule);
            // The editor shows the spot's earliest schedule, or defaults when the spot has none.
            if (firstSchedule == null) ResetEditorForNewSchedule();
            else LoadScheduleIntoEditor(firstSchedule);
            RefreshWeek();
        }

        private void UpdateSelectedSpotLabelText()
        {
            UpdateSelectedSpotLabelText(SelectedSpot(), editorSchedule);
        }

        private void UpdateSelectedSpotLabelText(SpotItem spot, SpotScheduleItem schedule)
        {
            // Returns quietly while the label does not exist yet.
            if (selectedSpotLabel == null) return;
            if (spot == null)
            {
                selectedSpotLabel.Text = "No spot selected";
                return;
            }
            if (schedule == null)
            {
                selectedSpotLabel.Text = "Selected: " + spot.Title;
                return;
            }
            selectedSpotLabel.Text = "Selected: " + spot.Title + " | END: " + schedule.EndDate.ToShortDateString();
        }

        private void AllWeekChanged(object sender, EventArgs e)
        {
            if (loadingEditor) return;
            // Unticking ALL changes no day; only ticking it ticks all seven.
            if (!allWeekBox.Checked) return;
            // Each tick fires DayCheckChanged, which can briefly untick ALL while some days are
            // still off and ticks it again when the last one comes on, so ALL and all seven days
            // end ticked.
            foreach (CheckBox check in dayChecks) check.Checked = true;
            EditorValueChanged(sender, e);
        }

        private void DayCheckChanged(object sender, EventArgs e)
        {
            if (loadingEditor) return;
            // Keeps ALL in step with the days; unticking ALL here fires AllWeekChanged, which
            // returns early because ALL is now off.
            if (dayChecks.All(check => check.Checked)) { if (!allWeekBox.Checked) allWeekBox.Checked = true; }
            else if (allWeekBox.Checked) allWeekBox.Checked = false;
            EditorValueChanged(sender, e);
        }

        private string SelectedDaysCsv()
        {
            List<int> values = new List<int>();
            // The numbers are DayOfWeek values in WeekDays order: Monday and Sunday ticked give
            // "1,0", and nothing ticked gives an empty string.
            for (int i = 0; i < WeekDays.Length; i++) if (dayChecks[i].Checked) values.Add((int)WeekDays[i]);
            return string.Join(",", values.Select(day => day.ToString()).ToArray());
        }

        private void ApplyDaysToChecks(SpotScheduleItem schedule)
        {
            List<DayOfWeek> days = DaysForSchedule(schedule).ToList();
            // Called from LoadScheduleIntoEditor while loadingEditor is set, so these check
            // changes are not committed back.
            for (int i = 0; i < WeekDays.Length; i++) dayChecks[i].Checked = days.Contains(WeekDays[i]);
            allWeekBox.Checked = dayChecks.All(check => check.Checked);
        }

        private static IEnumerable<DayOfWeek> DaysForSchedule(SpotScheduleItem schedule)
        {
            // Missing or empty day text means every day.
            if (schedule == null || string.IsNullOrWhiteSpace(schedule.DaysOfWeek)) return WeekDays;
            List<DayOfWeek> days = new List<DayOfWeek>();
            string[] parts = schedule.DaysOfWeek.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                int value;
                // Only values 0 to 6 are kept, e.g. "1, x, 9" gives Monday alone; if nothing valid
                // remains, the whole week is returned.
                if (int.TryParse(part.Trim(), out value) && value >= 0 && value <= 6) days.Add((DayOfWeek)value);
            }
            return days.Count == 0 ? (IEnumerable<DayOfWeek>)WeekDays : days;
        }

        private static IEnumerable<string> BuildTimes()
        {
            // Four strings per hour, from 00:00 to 23:45, 96 in all; these are the texts
            // FindTimeRow matches schedule times against.
            for (int hour = 0; hour < 24; hour++)
            {
                yield return hour.ToString("00") + ":00";
                yield return hour.ToString("00") + ":15";
                yield return hour.ToString("00") + ":30";
                yield return hour.ToString("00") + ":45";
            }
        }

        private static string DayName(DayOfWeek day)
        {
            switch (day)
            {
                case DayOfWeek.Monday: return "MONDAY";
                case DayOfWeek.Tuesday: return "TUESDAY";
                case DayOfWeek.Wednesday: return "WEDNESDAY";
                case DayOfWeek.Thursday: return "THURSDAY";
                case DayOfWeek.Friday: return "FRIDAY";
                case DayOfWeek.Saturday: return "SATURDAY";
                default: return "SUNDAY";
            }
        }

        /// <summary>
        /// Any value not listed, which for DayOfWeek can only be Sunday, gives SUN.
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

        private static string ShortTitle(string title)
        {
            // Blank titles show as SPOT. Titles longer than 12 characters are cut to 12 plus
            // "...", so a 20-character title shows as 15 characters.
            if (string.IsNullOrWhiteSpace(title)) return "SPOT";
            return title.Length <= 12 ? title : title.Substring(0, 12) + "...";
        }

        private static SpotItem CloneSpot(SpotItem source)
        {
            // Field-by-field copy, so the form edits its own objects.
            return new SpotItem
            {
                Id = source.Id,
                Client = source.Client,
                Title = source.Title,
                FileName = source.FileName,
                Duration = source.Duration,
                Active = source.Active
            };
        }

        private static SpotScheduleItem CloneSchedule(SpotScheduleItem source)
        {
            // The play order is normalized while copying, so every working schedule holds one of
            // the six constants from the start.
            return new SpotScheduleItem
            {
                Id = source.Id,
                SpotId = source.SpotId,
                SpotTitle = source.SpotTitle,
                FileName = source.FileName,
                Time = source.Time,
                StartDate = source.StartDate,
                EndDate = source.EndDate,
                DaysOfWeek = source.DaysOfWeek,
                Active = source.Active,
                LastQueuedDate = source.LastQueuedDate,
                PlayOrder = NormalizePlayOrderSafe(source.PlayOrder)
            };
        }
    }
}
