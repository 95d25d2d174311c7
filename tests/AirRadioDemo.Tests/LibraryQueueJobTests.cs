/*
 * Drives MainForm's private handlers by member name through Station's Call, Get and Set helpers,
 * and checks the library grid, the queue and the state that survives a restart. Each test starts
 * with three tone files in its own temp folder, two at the top and one in sub, and a form started
 * with automatic off. Tests import those files, select rows, call handlers, and read the private
 * fields back through the properties below. Dispose closes the form, clears Station's state and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AirRadioDemo.Models;
using Xunit;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// The library, queue, history and programme jobs, driven through MainForm's own handlers.
    /// </summary>
    public class LibraryQueueJobTests : IDisposable
    {
        private readonly string music = Path.Combine(Path.GetTempPath(), "airradio-library-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This field is not readonly, because the restart test swaps in a new MainForm.
        /// </summary>
        private MainForm form;

        public LibraryQueueJobTests()
        {
            // The names follow the Artist - Title pattern. Gamma sits in sub, so three library
            // rows after a folder import show that the import went into subfolders.
            Station.Tone(Path.Combine(music, "Alpha - One.wav"), 1, 440);
            Station.Tone(Path.Combine(music, "Beta - Two.wav"), 1, 550);
            Station.Tone(Path.Combine(music, "sub", "Gamma - Three.wav"), 1, 660);
            form = Station.Start();
            Station.Set(form, "automatic", false);
        }

        public void Dispose()
        {
            form.Dispose();
            Station.ClearState();
            Directory.Delete(music, true);
        }

        /// <summary>
        /// Each property reads the form's current object on every use, so it stays correct after
        /// the form is replaced.
        /// </summary>
        private List<Song> Songs { get { return Station.Get<List<Song>>(form, "songs"); } }
        private BindingList<PlaylistTrack> Queue { get { return Station.Get<BindingList<PlaylistTrack>>(form, "queue"); } }
        private DataGridView LibraryGrid { get { return Station.Get<DataGridView>(form, "libraryGrid"); } }
        private DataGridView QueueGrid { get { return Station.Get<DataGridView>(form, "queueGrid"); } }

        /// <summary>
        /// Imports the whole music folder, sub included, into POP with the third argument false.
        /// </summary>
        private void Import() { Station.Call(form, "ImportFiles", music, "POP", false); }

        private void SelectLibraryRows(params int[] rows)
        {
            LibraryGrid.ClearSelection();
            foreach (int row in rows) LibraryGrid.Rows[row].Selected = true;
        }

        private string[] QueueTitles() { return Queue.Select(track => track.Title).ToArray(); }

        [Fact]
        public void AddFolderImportsIntoTheCategoryAndSearchAndFilterNarrowTheList()
        {
            Import();
            // Three rows means the file in sub was found as well.
            Assert.Equal(3, LibraryGrid.Rows.Count);
            Assert.All(Songs, song => Assert.Equal("POP", song.Category));
            Assert.Contains("TOTAL: 3 TRACKS", Station.Get<Label>(form, "libraryCountLabel").Text);

            // Typing alone does not filter the grid; RefreshLibrary applies the search, and the
            // lower-case "beta" matches artist Beta.
            Station.Get<TextBox>(form, "search").Text = "beta";
            Station.Call(form, "RefreshLibrary");
            Assert.Equal("Two", ((Song)LibraryGrid.Rows.Cast<DataGridViewRow>().Single().Tag).Title);

            Station.Get<TextBox>(form, "search").Text = string.Empty;
            ComboBox filter = Station.Get<ComboBox>(form, "categoryFilter");
            filter.SelectedItem = "ROCK";
            Station.Call(form, "RefreshLibrary");
            // Every imported song is POP, so the ROCK filter leaves no rows.
            Assert.Equal(0, LibraryGrid.Rows.Count);
            filter.SelectedItem = "POP";
            Station.Call(form, "RefreshLibrary");
            Assert.Equal(3, LibraryGrid.Rows.Count);
        }

        [Fact]
        public void AddFirstQueueButtonsAndDragReorderTheQueue()
        {
            Import();
            // A manual track queued first shows where newly added tracks are placed.
            Queue.Add(new PlaylistTrack { Title = "Old", Status = "MANUAL", FileName = Songs[0].FileName });
            SelectLibraryRows(0, 1);
            Station.Call(form, "AddSelectedToQueue");
            string first = (string)LibraryGrid.Rows[0].Cells[1].Value, second = (string)LibraryGrid.Rows[1].Cells[1].Value;
            // The two selected rows go in ahead of the existing track, in grid order.
            Assert.Equal(new[] { first, second, "Old" }, QueueTitles());
            Assert.Equal(3, QueueGrid.Rows.Count);
            // Each queue grid row carries its queue object itself in Tag.
            Assert.Same(Queue[0], QueueGrid.Rows[0].Tag);

            // The current cell on row 2 decides which track moves, and it follows the track.
            // First, second, Old becomes first, Old, second, then Old, first, second;
            // MoveQueueDown then moves Old back down one place.
            QueueGrid.CurrentCell = QueueGrid.Rows[2].Cells[0];
            Station.Call(form, "MoveQueueUp", null, EventArgs.Empty);
            Assert.Equal(new[] { first, "Old", second }, QueueTitles());
            Station.Call(form, "MoveQueueUp", null, EventArgs.Empty);
            Assert.Equal(new[] { "Old", first, second }, QueueTitles());
            Station.Call(form, "MoveQueueDown", null, EventArgs.Empty);
            Assert.Equal(new[] { first, "Old", second }, QueueTitles());

            // A drop below the last row moves the dragged row to the end.
            DataObject data = new DataObject(typeof(int).FullName, 0);
            // The data carries source row 0 under the Int32 type name, and the point -10000,-10000
            // lands on no row. From first, Old, second, moving row 0 to the end gives Old, second,
            // first.
            Station.Call(form, "QueueDragDrop", null, new DragEventArgs(data, 0, -10000, -10000, DragDropEffects.Move, DragDropEffects.Move));
            Assert.Equal(new[] { "Old", second, first }, QueueTitles());
            // Positions are renumbered from 1 after the drop.
            Assert.Equal(new[] { 1, 2, 3 }, Queue.Select(track => track.Position).ToArray());

            QueueGrid.ClearSelection();
            QueueGrid.Rows[0].Selected = true;
            QueueGrid.Rows[2].Selected = true;
            // Rows 0 and 2, Old and first, are removed together, leaving only second.
            Station.Call(form, "RemoveQueueRows", null, EventArgs.Empty);
            Assert.Equal(new[] { second }, QueueTitles());
            Assert.Equal(1, QueueGrid.Rows.Count);
        }

        [Fact]
        public void MoveQueueItemReachesBothEndsAndIgnoresIndicesOutsideTheQueue()
        {
            foreach (string title in new[] { "A", "B", "C" }) Queue.Add(new PlaylistTrack { Title = title });
            // Moving index 0 to 2 takes A out and puts it back at the last index, giving B, C, A;
            // moving 2 to 0 undoes this.
            Station.Call(form, "MoveQueueItem", 0, 2);
            Assert.Equal(new[] { "B", "C", "A" }, QueueTitles());
            Station.Call(form, "MoveQueueItem", 2, 0);
            Assert.Equal(new[] { "A", "B", "C" }, QueueTitles());
            // A target of -1 and a source of 3, one past the end, leave the queue unchanged and do
            // not throw.
            Station.Call(form, "MoveQueueItem", 0, -1);
            Station.Call(form, "MoveQueueItem", 3, 0);
            Assert.Equal(new[] { "A", "B", "C" }, QueueTitles());
        }

        [Fact]
        public void RemoveTakesSelectedTracksOrTheirWholeCategory()
        {
            Import();
            // Gamma is already in the library from the first import, so this import adds nothing,
            // and removing one row leaves 2 of the 3 songs.
            Station.Call(form, "ImportFiles", Path.Combine(music, "sub"), "ROCK", false);
            SelectLibraryRows(0);
            Song removed = (Song)LibraryGrid.Rows[0].Tag;
            Station.Call(form, "RemoveSelectedTracks");
            Assert.DoesNotContain(removed, Songs);
            Assert.Equal(2, Songs.Count);

            Song pop = Songs.First(song => song.Category == "POP");
            // The row is found by its Tag object, since the test does not fix the row order.
            SelectLibraryRows(LibraryGrid.Rows.Cast<DataGridViewRow>().First(row => row.Tag == pop).Index);
            Station.Call(form, "RemoveSelectedCategory");
            // Removing the category takes out every POP song, not just the one selected.
            Assert.DoesNotContain(Songs, song => song.Category == "POP");
        }

        [Fact]
        public void TheLibraryAndQueueSurviveARestart()
        {
            Import();
            SelectLibraryRows(0);
            Station.Call(form, "AddSelectedToQueue");
            form.Dispose();
            // Between the two forms, only the .running file in the app folder is removed. The
            // library and the queue must come back from what the first form left on disk.
            File.Delete(Path.Combine(Station.Folder, "QuaraNo.running"));
            form = new MainForm();
            Assert.Equal(3, Songs.Count);
            Assert.Equal(3, LibraryGrid.Rows.Count);
            // The queued track comes back still marked MANUAL.
            Assert.Contains(Queue, track => track.Status == "MANUAL");
        }

        [Fact]
        public void AProgrammeIsQueuedFirstAtItsTime()
        {
            Import();
            Queue.Add(new PlaylistTrack { Title = "Waiting", Status = "MANUAL" });
            // CheckProgramSchedules takes the time to test against, so the test can probe before,
            // at and after the due time without waiting.
            DateTime at = DateTime.Now.AddMinutes(3);
            ProgramListItem list = new ProgramListItem { Id = 1, Name = "MORNING", Tracks = Songs.Take(2).Select((song, i) => new ProgramTrackItem { Position = i + 1, Artist = song.Artist, Title = song.Title, FileName = song.FileName, Category = song.Category }).ToList() };
            Station.Set(form, "programLists", new List<ProgramListItem> { list });
            Station.Set(form, "programSchedules", new List<ProgramScheduleItem> { new ProgramScheduleItem { Id = 1, ProgramListId = 1, ProgramName = "MORNING", ScheduledAt = at, Active = true } });

            // Two minutes early, nothing is queued, and only Waiting is in the queue.
            Station.Call(form, "CheckProgramSchedules", at.AddMinutes(-2));
            Assert.Single(Queue);
            // At the due time, both list tracks go ahead of Waiting, in list order.
            Station.Call(form, "CheckProgramSchedules", at);
            Assert.Equal(new[] { Songs[0].Title, Songs[1].Title, "Waiting" }, QueueTitles());
            Assert.All(Queue.Take(2), track => Assert.Equal("PROGRAM MORNING", track.Status));
            // Thirty seconds later, the same schedule is not queued a second time.
            Station.Call(form, "CheckProgramSchedules", at.AddSeconds(30));
            Assert.Equal(3, Queue.Count);
        }

        [Fact]
        public void TrackKindsFollowTheMarkersTheQueueWrites()
        {
            PlaylistTrack spot = new PlaylistTrack { Artist = "SPOT", Category = "SPOTS", Status = "SPOT 10:00" };
            PlaylistTrack playNow = new PlaylistTrack { Artist = "SPOT", Category = "SPOTS", Status = "PLAY NOW" };
            PlaylistTrack program = new PlaylistTrack { Artist = "A", Category = "POP", Status = "PROGRAM MORNING SHOW" };
            PlaylistTrack refill = new PlaylistTrack { Artist = "A", Category = "POP", Status = "AUTO REFILL" };
            PlaylistTrack priority = new PlaylistTrack { Artist = "A", Category = "POP", Status = "NEW ENTRY PRIORITY" };
            PlaylistTrack manual = new PlaylistTrack { Artist = "A", Category = "POP", Status = "MANUAL" };
            PlaylistTrack jingle = new PlaylistTrack { Artist = "A", Category = "Jingle", Status = "MANUAL" };

            // IsSpotTrack is static, so it is called on the type; the other checks are called on
            // the form.
            Assert.True((bool)Station.Call(typeof(MainForm), "IsSpotTrack", spot));
            Assert.True((bool)Station.Call(typeof(MainForm), "IsSpotTrack", playNow));
            Assert.False((bool)Station.Call(typeof(MainForm), "IsSpotTrack", program));
            Assert.True((bool)Station.Call(form, "IsPlayNowSpotTrack", playNow));
            Assert.False((bool)Station.Call(form, "IsPlayNowSpotTrack", spot));
            Assert.True((bool)Station.Call(form, "IsProgramTrack", program));
            // The programme name is the status without its PROGRAM prefix and the space after it.
            Assert.Equal("MORNING SHOW", Station.Call(form, "ProgramNameFromStatus", program));
            Assert.True((bool)Station.Call(form, "IsJingleTrack", jingle));
            Assert.False((bool)Station.Call(form, "IsJingleTrack", manual));
            Assert.True((bool)Station.Call(form, "IsAutoGeneratedQueueTrack", refill));
            Assert.True((bool)Station.Call(form, "IsAutoGeneratedQueueTrack", priority));
            Assert.False((bool)Station.Call(form, "IsAutoGeneratedQueueTrack", manual));
            Assert.False((bool)Station.Call(form, "IsAutoGeneratedQueueTrack", program));
            // Each check returns false for a null track. The null is wrapped in an object array,
            // so it is passed as the single argument.
            foreach (string kind in new[] { "IsPlayNowSpotTrack", "IsProgramTrack", "IsJingleTrack", "IsAutoGeneratedQueueTrack" })
                Assert.False((bool)Station.Call(form, kind, new object[] { null }));
            Assert.False((bool)Station.Call(typeof(MainForm), "IsSpotTrack", new object[] { null }));
        }

        [Fact]
        public void SkipUnavailableTrackTakesItOutAndKeepsItFromTheAutoQueue()
        {
            Import();
            Song song = Songs[0];
            // This path goes into sub and back up with .., so it names the same file through a
            // different string. Skipping the track must still mark the library song's own path as
            // unavailable, which keeps that song out of the auto queue.
            PlaylistTrack track = new PlaylistTrack { Title = song.Title, FileName = song.FileName.Replace(music, music + "/sub/..") };
            Queue.Add(track);
            Station.Call(form, "SkipUnavailableTrack", track);
            Assert.Empty(Queue);
            Assert.True((bool)Station.Call(form, "IsUnavailableAutoFile", song.FileName));
            Assert.DoesNotContain(song, (IList<Song>)Station.Call(form, "GetAutoQueueSongs"));
            Assert.False((bool)Station.Call(form, "IsPlayableTrackFile", new PlaylistTrack { FileName = song.FileName }));
        }
    }
}
