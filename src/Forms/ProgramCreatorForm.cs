/*
 * Data flows one way from the library grid to the saved lists. RefreshSongs filters the library
 * into the grid, ADD copies the selected songs into pending as numbered tracks, SAVE LIST moves
 * pending into a new ProgramListItem with a fresh Id, and SET CLOCK asks ProgramClockForm for a
 * time and adds a ProgramScheduleItem that points at that list's Id. The internal methods do the
 * editing, and the click handlers only read the current selection and check it. After each edit
 * the matching Refresh method rebuilds its box from the backing list, so the boxes never hold
 * state of their own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AirRadioDemo.Models;

namespace AirRadioDemo.Forms
{
    /// <summary>
    /// Builds programme lists from library songs and sets clock times for them. The form works
    /// on its own copies of the two lists it is given, so CANCEL leaves the caller's lists as
    /// they were; ProgramLists and ProgramSchedules hold the result for SAVE. Each clock time
    /// becomes a one-shot ProgramScheduleItem that MainForm.CheckProgramSchedules queues at
    /// that minute.
    /// </summary>
    public sealed class ProgramCreatorForm : Form
    {
        /// <summary>
        /// The first CategoryBox entry means "no category filter". Any incoming category that
        /// equals it, ignoring case, is dropped, so it shows only once.
        /// </summary>
        private const string AllCategories = "ALL";

        /// <summary>
        /// Holds only non-null songs, so the filter lambdas in RefreshSongs can read song fields
        /// without checks.
        /// </summary>
        private readonly List<Song> library;
        private readonly List<ProgramListItem> lists;
        private readonly List<ProgramScheduleItem> schedules;
        /// <summary>
        /// Track Positions stay 1-based and gapless; AddSongs and RemoveTrackClick both keep that
        /// rule.
        /// </summary>
        private readonly List<ProgramTrackItem> pending = new List<ProgramTrackItem>();

        /// <summary>
        /// Changing CategoryBox's selection or SearchBox's text re-runs RefreshSongs through the
        /// handlers attached at the end of the constructor.
        /// </summary>
        internal readonly ComboBox CategoryBox;
        internal readonly TextBox SearchBox;
        internal readonly TextBox NameBox;
        private readonly DataGridView songGrid;
        private readonly ListBox trackList;
        private readonly ListBox listBox;
        private readonly ListBox scheduleBox;

        /// <summary>Library songs that pass the category filter and search text.</summary>
        internal List<Song> VisibleSongs { get; private set; }

        /// <summary>Tracks of the list being built, in play order, not yet saved as a list.</summary>
        internal IList<ProgramTrackItem> PendingTracks { get { return pending.AsReadOnly(); } }

        /// <summary>
        /// Returns a new list on each call, so the caller can change it without touching the form's
        /// list; the items inside are the same objects.
        /// </summary>
        public List<ProgramListItem> ProgramLists { get { return lists.ToList(); } }

        /// <summary>
        /// Sorted by time, ascending. OrderBy is stable, so clock times set for the same minute
        /// keep the order they were added in.
        /// </summary>
        public List<ProgramScheduleItem> ProgramSchedules { get { return schedules.OrderBy(item => item.ScheduledAt).ToList(); } }

        public ProgramCreatorForm(IEnumerable<Song> songs, IEnumerable<string> categories, List<ProgramListItem> programLists, List<ProgramScheduleItem> programSchedules)
        {
            // A null songs argument gives an empty library, and null entries are skipped.
            library = (songs ?? Enumerable.Empty<Song>()).Where(song => song != null).ToList();
            // New outer lists, so adding or deleting here never touches the caller's lists. The
            // items themselves are shared and never edited here: MainForm's clock may mark a
            // schedule as queued while this dialog is open, and SAVE must keep that mark.
            lists = programLists == null ? new List<ProgramListItem>() : programLists.Where(item => item != null).ToList();
            schedules = programSchedules == null ? new List<ProgramScheduleItem>() : programSchedules.Where(item => item != null).ToList();

            Text = "CREATE PROGRAM";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1120, 660);
            MinimumSize = new Size(900, 520);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            // The four rows are the filter and name bars (40 px), the main lists (the rest), the
            // button bars (44 px) and SAVE/CANCEL (50 px). The columns split the width 44/28/28
            // percent.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 3, Padding = new Padding(12), BackColor = Theme.Window };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            Controls.Add(layout);

            // Library column: category filter, search, songs, ADD.
            FlowLayoutPanel filterBar = CreateBar();
            filterBar.Controls.Add(CreateLabel("CATEGORY", 80));
            // DropDownList allows only the listed entries, so SelectedItem is always one of the
            // strings added here.
            CategoryBox = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            CategoryBox.Items.Add(AllCategories);
            // Distinct ignores case and keeps the first spelling, so "Pop" followed by "POP" gives
            // one "Pop" entry. Blank names are dropped.
            foreach (string category in (categories ?? Enumerable.Empty<string>())
                .Where(category => !string.IsNullOrWhiteSpace(category) && !string.Equals(category, AllCategories, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                CategoryBox.Items.Add(category);
            }
            filterBar.Controls.Add(CategoryBox);
            filterBar.Controls.Add(CreateLabel("SEARCH", 64));
            SearchBox = new TextBox { Width = 150 };
            filterBar.Controls.Add(SearchBox);
            layout.Controls.Add(filterBar, 0, 0);

            // Columns are not generated, so only the four columns below are shown, each bound
            // through DataPropertyName.
            songGrid = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false };
            Theme.ApplyGrid(songGrid);
            songGrid.MultiSelect = true;
            songGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Artist", HeaderText = "ARTIST", FillWeight = 32 });
            songGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Title", HeaderText = "TITLE", FillWeight = 38 });
            songGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Category", HeaderText = "CATEGORY", FillWeight = 18 });
            songGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Duration", HeaderText = "TIME", FillWeight = 12 });
            // RowIndex is -1 when the header is double-clicked, and that is ignored. Otherwise the
            // whole current selection is added, not just the row that was clicked.
            songGrid.CellDoubleClick += (sender, e) => { if (e.RowIndex >= 0) AddSelectedClick(sender, e); };
            layout.Controls.Add(songGrid, 0, 1);

            FlowLayoutPanel libraryButtons = CreateBar();
            Button add = CreateButton("ADD >", Theme.AccentGreen, 110);
            add.Click += AddSelectedClick;
            libraryButtons.Controls.Add(add);
            layout.Controls.Add(libraryButtons, 0, 2);

            // Middle column: the list being built.
            FlowLayoutPanel nameBar = CreateBar();
            nameBar.Controls.Add(CreateLabel("NAME", 50));
            NameBox = new TextBox { Width = 200 };
            nameBar.Controls.Add(NameBox);
            layout.Controls.Add(nameBar, 1, 0);

            trackList = CreateList();
            layout.Controls.Add(trackList, 1, 1);

            FlowLayoutPanel trackButtons = CreateBar();
            Button removeTrack = CreateButton("REMOVE", Theme.Danger, 90);
            removeTrack.Click += RemoveTrackClick;
            trackButtons.Controls.Add(removeTrack);
            Button saveList = CreateButton("SAVE LIST >", Theme.Accent, 120);
            saveList.Click += SaveListClick;
            trackButtons.Controls.Add(saveList);
            layout.Controls.Add(trackButtons, 1, 2);

            // Right column: saved lists and their clock times.
            layout.Controls.Add(new Label { Text = "PROGRAM LISTS / CLOCK", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Muted, Font = Theme.SectionFont }, 2, 0);
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Margin = Padding.Empty, BackColor = Theme.Window };
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            listBox = CreateList();
            right.Controls.Add(listBox, 0, 0);
            FlowLayoutPanel listButtons = CreateBar();
            Button deleteList = CreateButton("DELETE", Theme.Danger, 90);
            deleteList.Click += DeleteListClick;
            listButtons.Controls.Add(deleteList);
            Button clock = CreateButton("SET CLOCK", Theme.AccentOrange, 110);
            clock.Click += SetClockClick;
            listButtons.Controls.Add(clock);
            right.Controls.Add(listButtons, 0, 1);
            right.Controls.Add(new Label { Text = "CLOCK TIMES", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Muted, Font = Theme.SectionFont }, 0, 2);
            scheduleBox = CreateList();
            right.Controls.Add(scheduleBox, 0, 3);
            layout.Controls.Add(right, 2, 1);

            FlowLayoutPanel scheduleButtons = CreateBar();
            Button removeSchedule = CreateButton("REMOVE TIME", Theme.Danger, 120);
            removeSchedule.Click += RemoveScheduleClick;
            scheduleButtons.Controls.Add(removeSchedule);
            layout.Controls.Add(scheduleButtons, 2, 2);

            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Theme.Window };
            // CANCEL closes the dialog through its DialogResult with no handler. SAVE has none, so
            // SaveClick decides whether the dialog closes.
            Button cancel = new Button { Text = "CANCEL", Width = 130, Height = 40, BackColor = Theme.PanelAlt, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = Theme.SectionFont, DialogResult = DialogResult.Cancel };
            Button save = new Button { Text = "SAVE", Width = 130, Height = 40, BackColor = Theme.AccentGreen, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = Theme.SectionFont };
            save.Click += SaveClick;
            bottom.Controls.Add(cancel);
            bottom.Controls.Add(save);
            layout.Controls.Add(bottom, 0, 3);
            // The SAVE/CANCEL bar spans all three columns, and RightToLeft puts CANCEL at the far
            // right.
            layout.SetColumnSpan(bottom, 3);
            // The Esc key acts as CANCEL.
            CancelButton = cancel;

            // The handlers are attached after the boxes are filled, and the first refresh is
            // done by hand, so the grid is bound once while the form is built.
            CategoryBox.SelectedIndex = 0;
            CategoryBox.SelectedIndexChanged += delegate { RefreshSongs(); };
            SearchBox.TextChanged += delegate { RefreshSongs(); };
            RefreshSongs();
            // No list is selected at first.
            RefreshPending();
            RefreshLists(null);
            RefreshSchedules();
        }

        /// <summary>
        /// Appends the songs to the list being built, in the order given. A song may be added
        /// more than once.
        /// </summary>
        internal void AddSongs(IEnumerable<Song> songs)
        {
            if (songs == null) return;
            foreach (Song song in songs)
            {
                if (song == null) continue;
                // Position is read before the Add, so the first song gets 1, and with two tracks
                // pending the next gets 3. The fields are copied into a new track item, so the
                // track does not refer to the Song object.
                pending.Add(new ProgramTrackItem
                {
                    Position = pending.Count + 1,
                    Artist = song.Artist,
                    Title = song.Title,
                    Category = song.Category,
                    Duration = song.Duration,
                    FileName = song.FileName,
                    CueStartMilliseconds = song.CueStartMilliseconds,
                    CueEndMilliseconds = song.CueEndMilliseconds
                });
            }
            // The box is rebuilt once after the whole batch, not once per song.
            RefreshPending();
        }

        /// <summary>
        /// Saves the list being built as a new programme list and empties the builder. A blank
        /// name becomes "PROGRAM " plus the new Id. Returns null when there is nothing to save.
        /// </summary>
        internal ProgramListItem SaveList(string name)
        {
            // Both UI paths check pending first; this guard covers other callers.
            if (pending.Count == 0) return null;
            int id = NextListId();
            ProgramListItem list = new ProgramListItem
            {
                Id = id,
                Name = string.IsNullOrWhiteSpace(name) ? "PROGRAM " + id : name.Trim(),
                Tracks = pending.ToList()
            };
            lists.Add(list);
            pending.Clear();
            // Clearing the name means the next list starts blank and gets the default "PROGRAM n"
            // name unless one is typed.
            NameBox.Text = string.Empty;
            RefreshPending();
            // Selecting the new list lets SET CLOCK be pressed straight away.
            RefreshLists(list);
            return list;
        }

        /// <summary>
        /// Deletes a programme list together with its clock times, so a later list that gets the
        /// same Id does not inherit them.
        /// </summary>
        internal void DeleteList(ProgramListItem list)
        {
            if (list == null) return;
            lists.Remove(list);
            // Clock times are found by Id, not by reference, so every time pointing at this list
            // goes.
            schedules.RemoveAll(item => item.ProgramListId == list.Id);
            RefreshLists(null);
            RefreshSchedules();
        }

        /// <summary>
        /// Adds an active one-shot clock time for the list. CheckProgramSchedules queues it
        /// between 30 seconds before and 90 seconds after scheduledAt.
        /// </summary>
        internal ProgramScheduleItem ScheduleList(ProgramListItem list, DateTime scheduledAt)
        {
            if (list == null) return null;
            ProgramScheduleItem item = new ProgramScheduleItem
            {
                Id = schedules.Count == 0 ? 1 : schedules.Max(schedule => schedule.Id) + 1,
                ProgramListId = list.Id,
                ProgramName = list.ToString(),
                ScheduledAt = scheduledAt,
                Active = true,
                LastQueuedKey = string.Empty
            };
            schedules.Add(item);
            RefreshSchedules();
            return item;
        }

        internal void RemoveSchedule(ProgramScheduleItem item)
        {
            if (item == null) return;
            schedules.Remove(item);
            RefreshSchedules();
        }

        private void AddSelectedClick(object sender, EventArgs e)
        {
            // SelectedRows comes in selection order, so the rows are sorted by grid index to add
            // songs top to bottom. Rows not bound to a Song give null, which AddSongs skips.
            AddSongs(songGrid.SelectedRows.Cast<DataGridViewRow>()
                .OrderBy(row => row.Index)
                .Select(row => row.DataBoundItem as Song)
                .ToList());
        }

        private void RemoveTrackClick(object sender, EventArgs e)
        {
            int index = trackList.SelectedIndex;
            if (index < 0 || index >= pending.Count) return;
            pending.RemoveAt(index);
            // Renumbering keeps Positions gapless: removing track 2 of 4 leaves 1, 2, 3.
            for (int i = 0; i < pending.Count; i++) pending[i].Position = i + 1;
            RefreshPending();
            // The selection stays at the same index, or moves to the last item, so pressing REMOVE
            // again walks down the list.
            if (pending.Count > 0) trackList.SelectedIndex = Math.Min(index, pending.Count - 1);
        }

        private void SaveListClick(object sender, EventArgs e)
        {
            if (pending.Count == 0)
            {
                MessageBox.Show(this, "Add songs to the list first.", "CREATE PROGRAM", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SaveList(NameBox.Text);
        }

        private void DeleteListClick(object sender, EventArgs e)
        {
            DeleteList(listBox.SelectedItem as ProgramListItem);
        }

        private void SetClockClick(object sender, EventArgs e)
        {
            ProgramListItem list = listBox.SelectedItem as ProgramListItem;
            if (list == null)
            {
                MessageBox.Show(this, "Select a program list first.", "SET CLOCK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The dialog opens on the next quarter hour as its default.
            using (ProgramClockForm clock = new ProgramClockForm(NextQuarterHour(DateTime.Now)))
            {
                if (clock.ShowDialog(this) != DialogResult.OK) return;
                // A time whose queueing window has already closed would never fire.
                if (clock.ScheduledAt.AddSeconds(90) < DateTime.Now)
                {
                    MessageBox.Show(this, "That time has already passed.", "SET CLOCK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // A time chosen at 10:01:20 for 10:00 is still accepted, because its queueing
                // window runs until 10:01:30.
                ScheduleList(list, clock.ScheduledAt);
            }
        }

        private void RemoveScheduleClick(object sender, EventArgs e)
        {
            // The box holds ScheduleEntry wrappers, so the schedule item is taken from the entry.
            ScheduleEntry entry = scheduleBox.SelectedItem as ScheduleEntry;
            if (entry != null) RemoveSchedule(entry.Item);
        }

        private void SaveClick(object sender, EventArgs e)
        {
            // If a list is still being built, Cancel keeps the dialog open, No closes it and drops
            // the unsaved tracks, and Yes saves them as a list first.
            if (pending.Count > 0)
            {
                DialogResult answer = MessageBox.Show(this, "The list being built is not saved yet. Save it as a program list?", "CREATE PROGRAM", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (answer == DialogResult.Cancel) return;
                if (answer == DialogResult.Yes) SaveList(NameBox.Text);
            }
            // Setting DialogResult on a modal form closes it and reports OK to ShowDialog.
            DialogResult = DialogResult.OK;
        }

        private void RefreshSongs()
        {
            // Convert.ToString turns a null selection into an empty string, and that disables the
            // category filter like "ALL".
            string category = Convert.ToString(CategoryBox.SelectedItem);
            string search = SearchBox.Text.Trim();
            // The search matches a case-insensitive substring of the artist or the title. Both
            // filters must pass.
            VisibleSongs = library
                .Where(song => string.IsNullOrEmpty(category) || category == AllCategories || RadioCategories.Same(song.Category, category))
                .Where(song => search.Length == 0 || Contains(song.Artist, search) || Contains(song.Title, search))
                .ToList();
            songGrid.DataSource = VisibleSongs;
        }

        private void RefreshPending()
        {
            trackList.Items.Clear();
            foreach (ProgramTrackItem track in pending)
                trackList.Items.Add(track.Position.ToString("00") + ". " + track.Artist + " - " + track.Title + (string.IsNullOrWhiteSpace(track.Duration) ? "" : "  [" + track.Duration + "]"));
        }

        private void RefreshLists(ProgramListItem select)
        {
            listBox.Items.Clear();
            foreach (ProgramListItem list in lists) listBox.Items.Add(list);
            // When a list is passed in, it is reselected after the box is rebuilt;
            // RefreshLists(null) leaves nothing selected.
            if (select != null) listBox.SelectedItem = select;
        }

        private void RefreshSchedules()
        {
            scheduleBox.Items.Clear();
            // Clock times are shown in time order, whatever order they were added in.
            foreach (ProgramScheduleItem item in schedules.OrderBy(schedule => schedule.ScheduledAt))
                scheduleBox.Items.Add(new ScheduleEntry(item));
        }

        /// <summary>
        /// Also counts the list Ids that clock times still point at, so a new list never picks
        /// up an older list's clock times.
        /// </summary>
        private int NextListId()
        {
            int max = 0;
            foreach (ProgramListItem list in lists) max = Math.Max(max, list.Id);
            // For example, lists 1 and 3 plus a clock time pointing at list 5 give 6, not 4.
            foreach (ProgramScheduleItem item in schedules) max = Math.Max(max, item.ProgramListId);
            return max + 1;
        }

        /// <summary>
        /// The next quarter hour after now, because ProgramClockForm offers only quarter hours;
        /// for example 14:07 gives 14:15 and 23:50 gives 00:00 the next day.
        /// </summary>
        private static DateTime NextQuarterHour(DateTime now)
        {
            // Seconds are dropped and an exact quarter moves on to the next one. 14:45 gives
            // (45/15 + 1) * 15 = 60 minutes added to 14:00, which is 15:00.
            return now.Date.AddHours(now.Hour).AddMinutes((now.Minute / 15 + 1) * 15);
        }

        private static bool Contains(string text, string part)
        {
            // Integer division cannot happen here; this is a null-safe, case-insensitive substring
            // test, and a null text never matches.
            return text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Shows a clock time as "dd/MM HH:mm  NAME", with "(done)" once MainForm has queued or
        /// skipped it.
        /// </summary>
        private sealed class ScheduleEntry
        {
            public ScheduleEntry(ProgramScheduleItem item) { Item = item; }
            public ProgramScheduleItem Item { get; private set; }

            /// <summary>
            /// The ListBox shows this text, and Active turning false is what adds "(done)".
            /// </summary>
            public override string ToString()
            {
                return Item.ScheduledAt.ToString("dd/MM HH:mm") + "  " + Item.ProgramName + (Item.Active ? "" : "  (done)");
            }
        }

        private static FlowLayoutPanel CreateBar()
        {
            // Every bar fills its cell and does not wrap, so controls that do not fit are clipped
            // rather than pushed onto a second line.
            return new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Theme.Panel, Padding = new Padding(4, 6, 4, 4), Margin = new Padding(0, 0, 6, 0) };
        }

        private static ListBox CreateList()
        {
            // IntegralHeight off lets the list fill its cell exactly, instead of snapping to whole
            // rows.
            return new ListBox { Dock = DockStyle.Fill, BackColor = Theme.PanelAlt, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, IntegralHeight = false, Margin = new Padding(0, 0, 6, 0) };
        }

        private static Label CreateLabel(string text, int width)
        {
            return new Label { Text = text, Width = width, Height = 26, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.SectionFont };
        }

        private static Button CreateButton(string text, Color color, int width)
        {
            // All action buttons share this look and differ only in text, colour and width.
            return new Button { Text = text, Width = width, Height = 30, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = Theme.SectionFont, Margin = new Padding(0, 0, 6, 0) };
        }
    }
}
