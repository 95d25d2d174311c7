/*
 * Builds the main window's whole control tree in code. A two-column root table holds two playback
 * decks across the top, the playlist queue with its history on the left and the music library on
 * the right in the middle, a footer with mode buttons, logos, schedule and jingle buttons, and a
 * status line at the bottom. Controls that other parts of the partial class need later are kept in
 * fields, and their events go to handlers defined elsewhere. Both decks come from the same
 * CreateDeck call. The two calls differ only in title, a boolean flag, the fields they fill and
 * their transport handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NAudio.Wave;
using AirRadioDemo.Controls;

namespace AirRadioDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Assigns every control field used by the wired handlers, including the grids, deck
        /// outputs, buttons, meters and views, so those fields are only populated once this method
        /// has run.
        /// </summary>
        private void InitializeLayout()
        {
            // The table is kept in mainRoot, and the local alias root is used for the rest of the
            // method.
            mainRoot = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(7),
                ColumnCount = 2,
                RowCount = 4
            };
            var root = mainRoot;
            // Two equal columns give decks A and B the same width, and later the queue and the
            // library.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Row heights top to bottom: decks fixed at 230 px, so the group box holds the deck's
            // 188 px of fixed rows down to its position bar; the middle row takes all leftover
            // height, the footer is fixed at 165 px and the status line at 28 px. Only the middle
            // row grows when the window is resized.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 230));
            // This is the only percent row, so it takes all height left after the three fixed
            // rows.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 165));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            // The skin shell gets the root table before any child control is placed in it.
            InitializeSkinShell(root);
            // CreateDeck returns the deck's view and fills the title, time, on-air, position,
            // volume and meter fields through its out parameters. The deck's own Play, Pause and
            // Stop handlers are passed in last.
            deckAView = CreateDeck("PLAYER A", true, out songA, out timeA, out totalTimeA, out remainingTimeA, out onAirA, out posA, out volA, out meterA, PlayA, PauseA, StopA);
            deckBView = CreateDeck("PLAYER B", false, out songB, out timeB, out totalTimeB, out remainingTimeB, out onAirB, out posB, out volB, out meterB, PlayB, PauseB, StopB);
            // Deck A goes in column 0 and deck B in column 1, both in the fixed top row.
            root.Controls.Add(deckAView, 0, 0); root.Controls.Add(deckBView, 1, 0);
            Panel queueInner;
            // Section returns the outer panel and hands back its inner content panel. Both are
            // painted QueueDarkBlue.
            var queuePanel = Section("QUARANO PRO - PLAYLIST ON AIR", out queueInner); queuePanel.BackColor = QueueDarkBlue; queueInner.BackColor = QueueDarkBlue;
            queueGrid = CreateGrid();
            ApplyQueueGridTheme(queueGrid);
            // Later lines address these four columns by position: 0 is "#", 1 artist, 2 title, 3
            // category.
            queueGrid.Columns.Add("No", "#"); queueGrid.Columns.Add("Artist", "ARTIST"); queueGrid.Columns.Add("Title", "TITLE"); queueGrid.Columns.Add("Category", "CATEGORY");
            queueGrid.ColumnHeadersDefaultCellStyle.BackColor = QueueDarkBlueHeader;
            queueGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = QueueDarkBlueHeader;
            // The first width of 28 is overwritten by the next line. What matters is that
            // AutoSizeMode is None, so the "#" column keeps a fixed 38 px and the fill weight
            // below doesn't stretch it.
            queueGrid.Columns[0].Width = 28; queueGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            queueGrid.Columns[0].Width = 38;
            // Fill weights split width in proportion. With column 0 fixed, the other columns share
            // what is left in the ratio 27:46:20. For example, 930 px of spare width gives about
            // 270, 460 and 200 px.
            queueGrid.Columns[0].FillWeight = 7;
            queueGrid.Columns[1].FillWeight = 27;
            queueGrid.Columns[2].FillWeight = 46;
            queueGrid.Columns[3].FillWeight = 20;
            // The minimum of 30 sits below the fixed 38 px, so it only applies if the width is
            // later reduced.
            queueGrid.Columns[0].MinimumWidth = 30;
            // Wrapping is set on both the default and the alternating style, so long titles wrap
            // on every row and not just every other one.
            queueGrid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            queueGrid.AlternatingRowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            queueGrid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            queueGrid.DefaultCellStyle.Padding = new Padding(5, 3, 5, 3);
            queueGrid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            queueGrid.GridColor = Color.FromArgb(25, 145, 190);
            queueGrid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(88, 47, 150);
            // Only a vertical scroll bar is shown. Wide text wraps instead of scrolling sideways.
            queueGrid.ScrollBars = ScrollBars.Vertical;
            foreach (DataGridViewColumn column in queueGrid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable; // drag-and-drop owns the order
            // The card sizing is recalculated on every size change of the queue grid.
            queueGrid.SizeChanged += delegate { ResizeQueueCards(); };
            historyGrid = CreateGrid();
            ApplyQueueGridTheme(historyGrid);
            historyGrid.Columns.Add("History", "HISTORY");
            historyGrid.Columns[0].SortMode = DataGridViewColumnSortMode.NotSortable;
            historyGrid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(88, 47, 150);
            historyGrid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            historyGrid.ScrollBars = ScrollBars.Vertical;
            // The queue takes 70% of the width and the history list 30%.
            var queueTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = QueueDarkBlue };
            queueTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70)); queueTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30)); queueTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The 4 px left margin on the history grid is the only gap between the two lists.
            queueGrid.Margin = Padding.Empty; historyGrid.Margin = new Padding(4, 0, 0, 0);
            queueTable.Controls.Add(queueGrid, 0, 0); queueTable.Controls.Add(historyGrid, 1, 0);
            queueGrid.CellDoubleClick += delegate { PlaySelectedQueueTrack(); };
            // Press, move, drag-over and drop together implement reordering by dragging. AllowDrop
            // must be true for DragOver and DragDrop to fire at all.
            queueGrid.MouseDown += QueueMouseDown; queueGrid.MouseMove += QueueMouseMove; queueGrid.DragOver += QueueDragOver; queueGrid.DragDrop += QueueDragDrop; queueGrid.AllowDrop = true;
            // The banner is hidden until something shows it. Its 28 px height
            // lines up with the library search header.
            spotOnAirBanner = new Label { Dock = DockStyle.Top, Height = 28, Visible = false, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 10, FontStyle.Bold), ForeColor = Color.White, BackColor = Green };
            // A 44 px bar docked to the bottom of the queue section, with one row of seven cells.
            var queueBar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 44, ColumnCount = 7, RowCount = 1, BackColor = QueueDarkBlue, Padding = Padding.Empty, Margin = Padding.Empty };
            // Six cells of 13.666667% make about 82%, and the seventh cell takes 18%, for 100% in
            // total. That wider last cell holds the microphone meter.
            for (int qi = 0; qi < 7; qi++) queueBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, qi == 6 ? 18 : 13.666667f));
            queueBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // AddButtonCell places each button at the given column and row of the bar.
            AddButtonCell(queueBar, "PLAY", delegate { PlaySelectedQueueTrack(); }, Green, 0, 0);
            AddButtonCell(queueBar, "REMOVE", RemoveQueueRows, Red, 1, 0);
            AddButtonCell(queueBar, "MOVE UP", MoveQueueUp, Blue, 2, 0);
            AddButtonCell(queueBar, "MOVE DOWN", MoveQueueDown, Blue, 3, 0);
            AddButtonCell(queueBar, "NEXT", NextMix, Blue, 4, 0);
            // Btn is used here so the button can be kept in micOnAirButton. Docking to Fill then
            // overrides its 108×39 size.
            micOnAirButton = Btn("MIC ON AIR", ToggleMicOnAir, Color.FromArgb(194, 52, 52), 108, 39);
            micOnAirButton.Dock = DockStyle.Fill; micOnAirButton.Margin = new Padding(2);
            queueBar.Controls.Add(micOnAirButton, 5, 0);
            // Clearing MinimumSize lets the meter shrink to whatever the last cell allows.
            micVoiceMeter = new MicVoiceMeter(); micVoiceMeter.Dock = DockStyle.Fill; micVoiceMeter.MinimumSize = Size.Empty; queueBar.Controls.Add(micVoiceMeter, 6, 0);
            queueInner.Controls.Add(queueTable);
            queueInner.Controls.Add(spotOnAirBanner);
            // Docking is laid out from the back of the z-order forward. Moving the fill table to
            // the front lets the top banner and bottom bar claim their edges first, and the grids
            // take the rest.
            queueInner.Controls.Add(queueBar); queueTable.BringToFront();
            root.Controls.Add(queuePanel, 0, 1); queueView = queuePanel;
            Panel libInner;
            // This overload of Section also returns the header label into libraryTitle.
            var libPanel = Section("MUSIC DATABASE", out libInner, out libraryTitle);
            // The 56 px filter bar holds the 28 px category header at the top and the 26 px search
            // bar at the bottom.
            var filterBar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(10, 29, 49) };
            var searchHeader = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.White };
            // Each keystroke refreshes the library first and then selects the first match, so
            // selection runs against the refreshed rows.
            search = new TextBox { Dock = DockStyle.Fill, Height = 26, BorderStyle = BorderStyle.FixedSingle }; search.TextChanged += delegate { RefreshLibrary(); SelectFirstMatchingLibraryTrack(); };
            // The count label is fixed at 280 px on the right. The category box, docked Fill, gets
            // the rest of the header.
            libraryCountLabel = new StableLabel { Dock = DockStyle.Right, Width = 280, Height = 28, BackColor = Color.White, ForeColor = Color.FromArgb(10, 29, 49), TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(4, 0, 10, 0), Font = new Font("Segoe UI Semibold", 9, FontStyle.Bold) };
            var searchBar = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = Color.FromArgb(10, 29, 49) };
            var reloadButton = Btn("RELOAD ALL", ReloadAllLibrary, Color.FromArgb(0, 132, 120), 105, 26); reloadButton.Dock = DockStyle.Right; reloadButton.Margin = Padding.Empty;
            // Changing the category refreshes the list but does not move the selection.
            categoryFilter = new ComboBox { Dock = DockStyle.Fill, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList }; categoryFilter.SelectedIndexChanged += delegate { RefreshLibrary(); };
            // The combo box is added before the label. Docking therefore places the right-docked
            // label first, and the fill box takes the remaining width.
            searchHeader.Controls.Add(categoryFilter);
            searchHeader.Controls.Add(libraryCountLabel);
            filterBar.Controls.Add(searchHeader);
            // Same ordering as the header: the reload button is docked right first and the search
            // box fills the rest.
            searchBar.Controls.Add(search);
            searchBar.Controls.Add(reloadButton);
            filterBar.Controls.Add(searchBar);
            // The library grid's columns are later addressed by name, not by index.
            libraryGrid = CreateGrid(); libraryGrid.Columns.Add("Artist", "ARTIST"); libraryGrid.Columns.Add("Title", "TITLE"); libraryGrid.Columns.Add("Category", "CATEGORY"); libraryGrid.Columns.Add("Level", "LEVEL");
            libraryGrid.Columns["Artist"].FillWeight = 28; libraryGrid.Columns["Title"].FillWeight = 46; libraryGrid.Columns["Category"].FillWeight = 18; libraryGrid.Columns["Level"].FillWeight = 8;
            // The level column keeps at least 48 px with centred values, however narrow the grid
            // gets.
            libraryGrid.Columns["Level"].MinimumWidth = 48; libraryGrid.Columns["Level"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // Double-clicking a library row does the same thing as the ADD FIRST button.
            libraryGrid.CellDoubleClick += delegate { AddSelectedToQueue(); };
            libraryGrid.ColumnHeaderMouseClick += LibraryHeaderMouseClick;
            var libraryWorkspace = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.FromArgb(10, 29, 49) };
            libraryWorkspaceLayout = libraryWorkspace;
            libraryWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The button column is fixed at 252 px, so only the grid widens with the window.
            libraryWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 252));
            var tableArea = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(10, 29, 49) };
            var buttonArea = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(10, 29, 49), Padding = new Padding(4, 2, 2, 2) };
            // Two columns and six rows of equal size. The cells are filled below by (column, row).
            var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, BackColor = Color.FromArgb(10, 29, 49), Padding = Padding.Empty };
            for (int i = 0; i < 2; i++) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int i = 0; i < 6; i++) buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 16.666666f));
            AddButtonCell(buttons, "ADD FOLDER", AddFolder, Blue, 0, 0);
            AddButtonCell(buttons, "REMOVE FOLDER", RemoveFolder, Color.FromArgb(165, 78, 22), 1, 0);
            AddButtonCell(buttons, "REMOVE", RemoveSongs, Red, 0, 1);
            AddButtonCell(buttons, "ADD SONGS", AddSongs, Blue, 1, 1);
            AddButtonCell(buttons, "OPEN LOCATION", OpenLocation, Gray, 0, 2);
            AddButtonCell(buttons, "ADD FIRST", delegate { AddSelectedToQueue(); }, Green, 1, 2);
            AddButtonCell(buttons, "LOAD A", delegate { LoadSelected("A", null); }, Blue, 0, 3);
            AddButtonCell(buttons, "LOAD B", delegate { LoadSelected("B", null); }, Blue, 1, 3);
            AddButtonCell(buttons, "IMPORT SONG", OpenImportSong, Green, 0, 4);
            // AddButtonCell returns the created button, which is passed straight to
            // RegisterMusicOnlyFeature.
            RegisterMusicOnlyFeature(AddButtonCell(buttons, "SPOTS", OpenSpots, Color.FromArgb(148, 76, 12), 1, 4));
            broadcastStartButton = AddButtonCell(buttons, "START STREAM", StartBroadcast, Color.FromArgb(0, 132, 120), 0, 5);
            // Both stream buttons show the same image to the left of their text, in a smaller 7.5
            // pt font.
            broadcastStartButton.Image = LoadStreamButtonImage(); broadcastStartButton.ImageAlign = ContentAlignment.MiddleLeft; broadcastStartButton.TextImageRelation = TextImageRelation.ImageBeforeText; broadcastStartButton.Font = new Font("Segoe UI Semibold", 7.5f, FontStyle.Bold); RegisterMusicOnlyFeature(broadcastStartButton);
            broadcastStopButton = AddButtonCell(buttons, "STOP STREAM", StartMyStation, Red, 1, 5);
            broadcastStopButton.Image = LoadStreamButtonImage(); broadcastStopButton.ImageAlign = ContentAlignment.MiddleLeft; broadcastStopButton.TextImageRelation = TextImageRelation.ImageBeforeText; broadcastStopButton.Font = new Font("Segoe UI Semibold", 7.5f, FontStyle.Bold); RegisterMusicOnlyFeature(broadcastStopButton);
            // Six columns by four rows. Rows 0 and 1 hold schedule and monitor buttons, and rows 2
            // and 3 hold the jingles.
            var scheduleJinglePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 4, BackColor = Color.FromArgb(10, 29, 49), Padding = new Padding(2) };
            for (int i = 0; i < 6; i++) scheduleJinglePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666666f));
            for (int i = 0; i < 4; i++) scheduleJinglePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            AddButtonCell(scheduleJinglePanel, "SCHEDULE", OpenSchedule, Color.FromArgb(148, 76, 12), 0, 0);
            // Spans fill row 0 exactly: 1 + 2 + 2 + 1 = 6 columns.
            AddButtonCellSpan(scheduleJinglePanel, "SCHEDULE INFO", OpenScheduleInfo, Color.FromArgb(0, 132, 120), 1, 0, 2);
            AddButtonCellSpan(scheduleJinglePanel, "CREATE PROGRAM", OpenCreateProgram, Color.FromArgb(88, 47, 150), 3, 0, 2);
            AddButtonCell(scheduleJinglePanel, "LIVE STREAMING", OpenLiveStreaming, Color.FromArgb(126, 63, 181), 5, 0);
            // MONITOR and STOP MONITOR each span three columns, filling row 1.
            AddButtonCellSpan(scheduleJinglePanel, "MONITOR", MonitorSelectedSong, Color.FromArgb(46, 169, 223), 0, 1, 3);
            AddButtonCellSpan(scheduleJinglePanel, "STOP MONITOR", StopMonitor, Red, 3, 1, 3);
            instantButtons = new Button[12];
            // Twelve jingles fill the two bottom rows of scheduleJinglePanel, six per row. Index i goes to
            // column i % 6 and row 2 + i / 6, so jingle 7 (i = 6) lands at column 0, row 3. Tag
            // holds the 0-based index for InstantClick and InstantMouseUp.
            for (int i = 0; i < instantButtons.Length; i++) { var b = Btn("JINGLE " + (i + 1), InstantClick, Color.FromArgb(88, 47, 150), 90, 34); b.Dock = DockStyle.Fill; b.Margin = new Padding(2); b.Tag = i; b.MouseUp += InstantMouseUp; instantButtons[i] = b; scheduleJinglePanel.Controls.Add(b, i % 6, 2 + i / 6); }
            // The grid is added before the filter bar, so the top-docked bar is placed first and
            // the grid fills the space below it.
            tableArea.Controls.Add(libraryGrid); tableArea.Controls.Add(filterBar);
            buttonArea.Controls.Add(buttons);
            libraryWorkspace.Controls.Add(tableArea, 0, 0);
            libraryWorkspace.Controls.Add(buttonArea, 1, 0);
            libInner.Controls.Add(libraryWorkspace);
            root.Controls.Add(libPanel, 1, 1); libraryView = libPanel;
            // The footer is split in half: station commands on the left and the schedule and
            // jingle panel on the right.
            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(3), BackColor = Color.FromArgb(10, 29, 49) }; bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var commands = new TableLayoutPanel { Name = "StationFooter", Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.FromArgb(10, 29, 49), Padding = new Padding(2), Margin = Padding.Empty };
            // Column widths are 50% for the mode controls, 12% for the brand logo and 38% for the
            // station logos.
            commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12)); commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38)); commands.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // nested panel with 4 buttons
            var modeControls = new TableLayoutPanel { Name = "ModeControls", ColumnCount = 4, RowCount = 2, BackColor = commands.BackColor, Margin = Padding.Empty, Padding = Padding.Empty };
            for (int i = 0; i < 4; i++) modeControls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            modeControls.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            modeControls.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            autoButton = ModeButton("AUTO PILOT", AutoMode, Color.FromArgb(148, 76, 12));
            // Columns are not in call order: auto is in column 0, commercial in 1, manual in 2 and
            // settings in 3.
            manualButton = ModeButton("MANUAL", ManualMode, Green);
            modeControls.Controls.Add(autoButton, 0, 0);
            modeControls.Controls.Add(manualButton, 2, 0);
            var cmdButton = ModeButton("COMMERCIAL", OpenCommercials, Color.FromArgb(148, 76, 12));
            RegisterMusicOnlyFeature(cmdButton);
            modeControls.Controls.Add(cmdButton, 1, 0);
            var settingsButton = ModeButton("SETTINGS", OpenStartupSettings, Color.FromArgb(126, 63, 181));
            settingsButton.ForeColor = Color.White;
            modeControls.Controls.Add(settingsButton, 3, 0);
            // Caps each of the four mode buttons at a quarter of the panel width minus 4 px. For
            // example, 400 px gives 96 px. Math.Max keeps the cap at least 1 on tiny sizes, and a
            // height of 0 leaves height unlimited.
            modeControls.SizeChanged += delegate { int width = Math.Max(1, modeControls.ClientSize.Width / 4 - 4); foreach (var button in new[] { autoButton, cmdButton, manualButton, settingsButton }) button.MaximumSize = new Size(width, 0); };
            broadcastMeter = new BroadcastSignalMeter { Dock = DockStyle.Fill, Margin = new Padding(2), MinimumSize = new Size(150, 44) };
            modeControls.Controls.Add(broadcastMeter, 0, 1);
            // The signal meter spans all four columns of the second row, under the buttons.
            modeControls.SetColumnSpan(broadcastMeter, 4);
            var modeHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = commands.BackColor };
            modeHost.Controls.Add(modeControls);
            // The mode panel is at most 96 px tall and centred vertically in the host. A 140 px
            // host gives y = (140 − 96) / 2 = 22. A host under 96 px gets its full height at y =
            // 0.
            modeHost.SizeChanged += delegate { int modeHeight = Math.Min(96, modeHost.ClientSize.Height); modeControls.SetBounds(0, Math.Max(0, (modeHost.ClientSize.Height - modeHeight) / 2), modeHost.ClientSize.Width, modeHeight); };
            commands.Controls.Add(modeHost, 0, 0);
            commands.Controls.Add(CreatePermanentBrandLogo(), 1, 0);
            var logos = CreateStationLogoPanel(); commands.Controls.Add(logos, 2, 0);
            // The footer spans both root columns in the fixed 165 px row and is kept as
            // bottomView.
            bottom.Controls.Add(commands, 0, 0); bottom.Controls.Add(scheduleJinglePanel, 1, 0); root.SetColumnSpan(bottom, 2); root.Controls.Add(bottom, 0, 2); bottomView = bottom;
            // The three skin views are created after the main layout and are not added to root
            // here.
            skinAuxView = CreateSkinAuxiliaryView();
            skinNowPlayingView = CreateSkinNowPlayingView();
            skinBroadcastView = CreateSkinBroadcastView();
            // The status label spans both columns in the 28 px last row.
            status = new Label { Dock = DockStyle.Fill, Text = "AUTODJ ACTIVE", ForeColor = Color.LightGreen, TextAlign = ContentAlignment.MiddleLeft }; root.SetColumnSpan(status, 2); root.Controls.Add(status, 0, 3);
            // Both decks are subscribed only now, after both exist. Each slider value is
            // multiplied by 10 before it is passed on, so a slider at 7 sends 70.
            volA.ValueChanged += delegate { SetDeckOutputVolume("A", volA.Value * 10); };
            volB.ValueChanged += delegate { SetDeckOutputVolume("B", volB.Value * 10); };
        }
    }
}
