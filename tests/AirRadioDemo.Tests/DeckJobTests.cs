/*
 * Drives MainForm and its dialogs through Station's Get, Set and Call helpers, which look members
 * up by name. Each test writes tone WAV files into its own temp folder and then imports or queues
 * them. It runs the form's timer with TickUntil or Ticks, then reads the capture file of 16-bit
 * stereo frames and measures how loud each tone was with Level and Windows. Mark is taken just
 * before an action, so the windows counted from it begin at that action. The constructor sets the
 * capture variable before the form starts, and Dispose clears the variable and the shared state
 * again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AirRadioDemo.Forms;
using AirRadioDemo.Models;
using Xunit;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// The deck, NEXT, auto pilot, IMPORT SONG and jingle jobs, driven through MainForm's own
    /// handlers and timer, heard in what the stand-in sound card captures (44.1 kHz stereo).
    /// </summary>
    public class DeckJobTests : IDisposable
    {
        /// <summary>
        /// This must match the capture's frame rate. Level and Windows count time in frames, so
        /// Rate / 20 is 2205 frames, or 50 ms.
        /// </summary>
        private const int Rate = 44100;
        /// <summary>
        /// xUnit builds a new instance for each test, and the GUID gives each instance its own
        /// folder, form and capture file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "airradio-decks-" + Guid.NewGuid().ToString("N"));
        private readonly string capture;
        private MainForm form;

        public DeckJobTests()
        {
            Directory.CreateDirectory(folder);
            // The capture sits inside the test folder, so deleting the folder in Dispose also
            // removes it.
            capture = Path.Combine(folder, "on-air.raw");
            // The stand-in reads this when the programme bus opens, at the first deck load.
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_CAPTURE", capture);
            // The form is started only after the capture variable is set.
            form = Station.Start();
            // With auto pilot off, the timer starts nothing from the queue on its own. Tests that
            // want auto pilot switch it on with AutoMode or by setting this field.
            Station.Set(form, "automatic", false);
        }

        public void Dispose()
        {
            // The form is disposed before the folder is deleted. A failed delete, for example on a
            // file still held open, is ignored so that cleanup never fails a test.
            form.Dispose();
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_CAPTURE", null);
            Station.ClearState();
            try { Directory.Delete(folder, true); } catch { }
        }

        /// <summary>
        /// These accessors read the form's fields by name on every use, so they always see the
        /// current list, queue or track.
        /// </summary>
        private List<Song> Songs { get { return Station.Get<List<Song>>(form, "songs"); } }
        private BindingList<PlaylistTrack> Queue { get { return Station.Get<BindingList<PlaylistTrack>>(form, "queue"); } }
        private PlaylistTrack Current { get { return Station.Get<PlaylistTrack>(form, "currentTrack"); } }
        private T Field<T>(string name) { return Station.Get<T>(form, name); }
        /// <summary>
        /// The keys are deck names, as the deferred-load test shows by checking for "B".
        /// </summary>
        private System.Collections.IDictionary Deferred { get { return Field<System.Collections.IDictionary>("deferredAudioLoads"); } }
        private object Audio { get { return Station.Get<object>(form, "audio"); } }
        /// <summary>
        /// The deck name can be "A", "B" or a cart deck such as "CART2".
        /// </summary>
        private bool Playing(string deck) { return (bool)Station.Call(Audio, "IsPlaying", deck); }

        private string Tone(string name, double seconds, double frequency)
        {
            // Returns the path of the written tone, and the tests use that path as the track's
            // file name.
            return Station.Tone(Path.Combine(folder, name), seconds, frequency);
        }

        /// <summary>Runs the main timer (and the fade timer, through the message pump) until done.</summary>
        private bool TickUntil(Func<bool> done, int milliseconds)
        {
            // Returns false on timeout rather than throwing, so each caller can assert with its
            // own message. The condition is checked before any tick, so one that is already true
            // returns at once.
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.ElapsedMilliseconds > milliseconds) return false;
                // TimerTick is called directly. DoEvents then runs the fade timer and the other
                // queued messages, and the sleep lets real audio time pass between rounds.
                Station.Call(form, "TimerTick", null, EventArgs.Empty);
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// The condition is never true, so this always runs for the full time and its result is
        /// ignored.
        /// </summary>
        private void Ticks(int milliseconds) { TickUntil(() => false, milliseconds); }

        /// <summary>
        /// A frame is 4 bytes, two 16-bit channels, so 176400 bytes of capture is frame 44100, one
        /// second in. Before the capture exists the mark is 0.
        /// </summary>
        private long Mark() { return File.Exists(capture) ? new FileInfo(capture).Length / 4 : 0; }

        private short[] ReadCapture()
        {
            // FileShare.ReadWrite allows reading while the capture is still open for writing.
            using (FileStream stream = new FileStream(capture, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                byte[] bytes = reader.ReadBytes((int)stream.Length);
                // Samples are interleaved, with even indexes left and odd indexes right. An odd
                // trailing byte is dropped.
                short[] samples = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
                return samples;
            }
        }

        /// <summary>Amplitude of one frequency in the left channel over frames [start, start+count).</summary>
        private static double Level(short[] pcm, long start, int count, double frequency)
        {
            double re = 0, im = 0;
            for (int i = 0; i < count; i++)
            {
                // (start + i) * 2 picks the left sample of each frame, so start + count must stay
                // within the capture.
                double x = pcm[(start + i) * 2] / 32768.0, phase = 2 * Math.PI * frequency * i / Rate;
                re += x * Math.Cos(phase); im += x * Math.Sin(phase);
            }
            // This is one bin of a Fourier sum. Scaling by 2 / count turns the magnitude into the
            // sine's amplitude, so a 0.5-peak 440 Hz tone reads about 0.5, and about 0.25 at half
            // volume.
            return 2 * Math.Sqrt(re * re + im * im) / count;
        }

        /// <summary>Levels of each frequency in 50 ms windows from a frame on.</summary>
        private static List<double[]> Windows(short[] pcm, long from, params double[] frequencies)
        {
            List<double[]> result = new List<double[]>();
            int size = Rate / 20;
            // Only whole windows are kept. Window k begins k × 0.05 s after from, and its levels
            // follow the order of the frequencies passed in.
            for (long start = from; (start + size) * 2 <= pcm.Length; start += size)
                result.Add(frequencies.Select(f => Level(pcm, start, size, f)).ToArray());
            return result;
        }

        private void ImportFolder(string path, string category) { Station.Call(form, "ImportFiles", path, category, false); }

        [Fact]
        public void LoadPlayPauseStopVolumeSeekAndTheDeckDisplay()
        {
            // Only this one file is in the folder, so library row 0 is that song.
            ImportFolder(Path.GetDirectoryName(Tone("Alpha - One.wav", 4, 440)), "POP");
            DataGridView library = Field<DataGridView>("libraryGrid");
            library.ClearSelection();
            library.Rows[0].Selected = true;

            Station.Call(form, "LoadSelected", "A", null);
            // The load finishes over timer ticks, so the test waits for loadedA rather than
            // checking it at once.
            Assert.True(TickUntil(() => Field<Song>("loadedA") != null, 4000), "LOAD A never loaded the deck");
            Assert.Equal("Alpha - One", Field<Label>("songA").Text);
            Station.Call(form, "PlayA", null, EventArgs.Empty);
            Assert.True(TickUntil(() => Playing("A"), 4000), "PLAY A never started the deck");
            Assert.Equal("A", Field<string>("activeDeck"));
            long full = Mark();
            Ticks(500);
            // The tone lasts 4 s, so the total shows 00:04. About half a second later the
            // remaining time still starts with 00:03.
            Assert.Equal("TOTAL 00:04", Field<Label>("totalTimeA").Text);
            Assert.StartsWith("LEFT 00:03", Field<Label>("remainingTimeA").Text);
            Assert.Equal("ON AIR", Field<Label>("onAirA").Text);
            Assert.Equal("STANDBY", Field<Label>("onAirB").Text);
            Assert.True(Field<ProgressBar>("posA").Value > 0);
            // The VU meter shows the deck's measured level (the tone's peak, 0.5).
            object meter = Field<object>("meterA");
            Assert.InRange(Station.Get<float>(meter, "leftLevel"), 0.3f, 0.55f);

            // The volume slider (0..100) sets the deck's output, 50 = half level.
            Field<TrackBar>("volA").Value = 50;
            // Frames from this mark on are played at the slider's half level.
            long half = Mark();
            Ticks(400);

            // At the window's minimum size each deck's position bar lies wholly inside its deck.
            form.Size = form.MinimumSize;
            foreach (string name in new[] { "posA", "posB" })
            {
                Control shown = Field<ProgressBar>(name);
                Rectangle bounds = shown.Bounds;
                // Walks up from the bar to the form and shifts the bounds into each parent's
                // coordinates on the way. The bar must fit inside the client area at every level.
                for (Control parent = shown.Parent; parent != form; bounds.Offset(parent.Location), parent = parent.Parent)
                    Assert.True(parent.ClientRectangle.Contains(bounds), name + " is cut off by its " + parent.GetType().Name);
            }

            // A click in the middle of the position bar moves the deck to the middle of the track.
            ProgressBar bar = Field<ProgressBar>("posA");
            // A click at half the bar's width on a 4 s track seeks to about 2000 ms. The range
            // allows for playback between the click and the read.
            Station.Call(form, "SeekOnAirDeckFromBar", "A", bar, new MouseEventArgs(MouseButtons.Left, 1, bar.Width / 2, 5, 0));
            int position = (int)Station.Call(Audio, "GetPositionMilliseconds", "A");
            Assert.InRange(position, 1900, 2300);

            Station.Call(form, "PauseA", null, EventArgs.Empty);
            Assert.False(Playing("A"));
            Ticks(300);
            int held = (int)Station.Call(Audio, "GetPositionMilliseconds", "A");
            long paused = Mark();
            Ticks(300);
            // A paused deck keeps its position: it is the same after a further 300 ms.
            Assert.Equal(held, (int)Station.Call(Audio, "GetPositionMilliseconds", "A"));
            Station.Call(form, "PlayA", null, EventArgs.Empty);
            Assert.True(Playing("A"));
            Ticks(200);
            Station.Call(form, "StopA", null, EventArgs.Empty);
            Assert.False(Playing("A"));
            // Stop both halts the deck and rewinds it to 0.
            Assert.Equal(0, (int)Station.Call(Audio, "GetPositionMilliseconds", "A"));

            // LOAD B + PLAY B fades deck A down; PLAY A then brings it back at its slider level.
            Station.Call(form, "LoadSelected", "B", null);
            Assert.True(TickUntil(() => Field<Song>("loadedB") != null, 4000), "LOAD B never loaded the deck");
            Station.Call(form, "PlayB", null, EventArgs.Empty);
            // Waits for B to be playing and for the fade to be over, so A has been faded down
            // before it is stopped.
            Assert.True(TickUntil(() => Playing("B") && !Field<bool>("fading"), 6000), "PLAY B never faded over");
            Station.Call(form, "StopB", null, EventArgs.Empty);
            Station.Call(form, "PlayA", null, EventArgs.Empty);
            long again = Mark();
            Ticks(400);

            short[] pcm = ReadCapture();
            // Four checks on the capture. After the full mark the tone is about 0.5. After the
            // slider change it is about 0.25. While paused it is below 0.01. After PLAY A it is
            // back at the slider's 0.25 and not at full level.
            Assert.InRange(Level(pcm, full + Rate / 10, Rate / 5, 440), 0.45, 0.52);
            Assert.InRange(Level(pcm, half + Rate / 5, Rate / 10, 440), 0.22, 0.27);
            Assert.True(Level(pcm, paused + Rate / 10, Rate / 10, 440) < 0.01, "the paused deck is still heard");
            Assert.InRange(Level(pcm, again + Rate / 5, Rate / 10, 440), 0.22, 0.27);
        }

        private PlaylistTrack Track(string file, string category = "POP")
        {
            string name = Path.GetFileNameWithoutExtension(file);
            // The artist is the text before the first '-', so "Low - One" gives the artist "Low",
            // and the title keeps the whole name.
            return new PlaylistTrack { Artist = name.Split('-')[0].Trim(), Title = name, Category = category, Status = "MANUAL", FileName = file };
        }

        [Fact]
        public void NextCrossfadesToTheOtherDeckForTheMixTimeAndASpotCutsIn()
        {
            Queue.Add(Track(Tone("Low - One.wav", 6, 440)));
            Queue.Add(Track(Tone("High - Two.wav", 6, 1000)));
            Queue.Add(Track(Tone("Spot - Ad.wav", 2, 2500), "SPOTS"));
            ComboBox mix = Field<ComboBox>("mixTimeBox");
            // Sets a crossfade length of one second for NEXT.
            mix.SelectedItem = "1 sec";

            Station.Call(form, "NextMix", null, EventArgs.Empty);
            Assert.True(TickUntil(() => Current != null && Current.Title == "Low - One", 4000), "NEXT never started the first entry");
            Assert.Equal("A", Current.Player);
            Ticks(600);
            // The mark is taken before the second NEXT, so the capture windows from here cover the
            // crossfade from A to B.
            long mixStart = Mark();
            Station.Call(form, "NextMix", null, EventArgs.Empty);
            Assert.True(TickUntil(() => Current.Title == "High - Two", 4000), "NEXT never started the second entry");
            Assert.Equal("B", Current.Player);
            Assert.True(TickUntil(() => !Field<bool>("fading"), 4000), "the crossfade never ended");
            Assert.False(Playing("A"));
            Assert.Equal("B", Field<string>("activeDeck"));
            Ticks(300);
            // The mark is taken before the spot's NEXT. The spot lands back on deck A.
            long cutStart = Mark();
            Station.Call(form, "NextMix", null, EventArgs.Empty);
            Assert.True(TickUntil(() => Current.Title == "Spot - Ad", 4000), "NEXT never started the spot");
            Assert.Equal("A", Current.Player);
            // A spot cuts in rather than mixing: there is no fade, and deck B is already stopped.
            Assert.False(Field<bool>("fading"));
            Assert.False(Playing("B"));
            Ticks(400);

            short[] pcm = ReadCapture();
            // Both tones sound together for about the chosen second.
            List<double[]> fade = Windows(pcm, mixStart, 440, 1000);
            // first is the first window where the incoming 1000 Hz tone is heard, and last is the
            // last window where the outgoing 440 Hz tone is heard. Their gap × 0.05 s is the
            // length of the overlap.
            int first = fade.FindIndex(w => w[1] > 0.02), last = fade.FindLastIndex(w => w[0] > 0.02);
            Assert.True(first >= 0 && last > first, "no crossfade in the capture");
            Assert.InRange((last - first) * 0.05, 0.6, 1.6);
            // Five windows, a quarter second, after the overlap the incoming tone is at its full
            // level of about 0.5.
            Assert.InRange(fade[last + 5][1], 0.42, 0.52);
            // The incoming deck starts silent: no burst of it at full level over the outgoing one.
            double peak = 0;
            // Takes the peak of every raw sample, both channels, up to that point. If the incoming
            // deck started at full over the outgoing one, the two 0.5 tones would add toward 1.0,
            // well above 0.56.
            for (long i = mixStart * 2; i < (mixStart + (last + 5) * Rate / 20) * 2; i++) peak = Math.Max(peak, Math.Abs(pcm[i] / 32768.0));
            Assert.InRange(peak, 0.4, 0.56);
            // The spot cuts in: the song is gone within a window of the spot's start.
            List<double[]> cut = Windows(pcm, cutStart, 1000, 2500);
            int spot = cut.FindIndex(w => w[1] > 0.02), song = cut.FindLastIndex(w => w[0] > 0.02);
            Assert.True(spot >= 0, "the spot is not in the capture");
            // The last song window may be at most one window after the first spot window. A
            // negative value means the song had already stopped before the spot began.
            Assert.InRange(song - spot, -10, 1);
        }

        [Fact]
        public void AutoPilotFillsFromTheHourRulesAndPlaysOnWithCrossfadesUntilManual()
        {
            // Eight artists with two songs each in ROCK and in POP, each song its own pitch.
            string rock = Path.Combine(folder, "rock"), pop = Path.Combine(folder, "pop");
            for (int i = 0; i < 16; i++)
            {
                // Integer division gives artists Rock0 to Rock7 with two songs each. Pitches run
                // 300 to 900 Hz for ROCK and 1000 to 1600 Hz for POP, so a title maps back to its
                // pitch with no overlap.
                Station.Tone(Path.Combine(rock, "Rock" + i / 2 + " - R" + i + ".wav"), 4, 300 + 40 * i);
                Station.Tone(Path.Combine(pop, "Pop" + i / 2 + " - P" + i + ".wav"), 4, 1000 + 40 * i);
            }
            // The SLOW song's category is not in the rule, so it must never be queued.
            Station.Tone(Path.Combine(folder, "slow", "Slow - S.wav"), 4, 200);
            ImportFolder(rock, "ROCK");
            ImportFolder(pop, "POP");
            ImportFolder(Path.Combine(folder, "slow"), "SLOW");
            // Only one POP song is a new entry.
            foreach (Song song in Songs) song.DateAdded = DateTime.Now.AddDays(song.Title == "P9" ? -1 : -30);

            // SCHEDULE: a rule for this hour of this day, saved as the dialog's SAVE does.
            DateTime now = DateTime.Now;
            using (CategoryScheduleForm schedule = new CategoryScheduleForm(null))
            {
                // The day index is taken from DayOfWeek, where Sunday is 0.
                Station.Get<ComboBox>(schedule, "dayBox").SelectedIndex = (int)now.DayOfWeek;
                Station.Get<NumericUpDown>(schedule, "startHour").Value = now.Hour;
                Station.Get<NumericUpDown>(schedule, "endHour").Value = now.Hour + 1;
                Station.Get<TextBox>(schedule, "pattern").Text = "ROCK,POP";
                Station.Call(schedule, "AddRule", null, EventArgs.Empty);
                // The dialog's rules are given to the form, as its SAVE would do.
                Station.Set(form, "scheduleRules", schedule.Rules);
            }
            Field<ComboBox>("mixTimeBox").SelectedItem = "0.5 sec";

            // The empty refill at startup holds refills off for 5 s; a running station is past that.
            Station.Set(form, "nextAutoQueueRefillAt", DateTime.MinValue);
            // AutoMode fills the queue at once. The checks that follow require only ROCK and POP,
            // a change of category and of artist between neighbours, and no file twice.
            Station.Call(form, "AutoMode", null, EventArgs.Empty);
            Assert.Equal(28, Queue.Count);
            Assert.All(Queue, track => Assert.Contains(track.Category, new[] { "ROCK", "POP" }));
            for (int i = 1; i < Queue.Count; i++)
            {
                Assert.NotEqual(Queue[i - 1].Category, Queue[i].Category);
                Assert.NotEqual(Queue[i - 1].Artist, Queue[i].Artist);
            }
            Assert.Equal(Queue.Count, Queue.Select(track => track.FileName).Distinct().Count());
            PlaylistTrack firstPop = Queue.First(track => track.Category == "POP");
            // P9 is the only song dated one day back, while all the others are 30 days back. That
            // makes it the one new entry, and it is placed first among the POP tracks.
            Assert.Equal("P9", firstPop.Title);
            Assert.Equal("NEW ENTRY PRIORITY", firstPop.Status);

            Assert.True(TickUntil(() => Current != null, 4000), "auto pilot never started a track");
            PlaylistTrack first = Current;
            Assert.DoesNotContain(Queue, track => track.FileName == first.FileName);
            // Starting a track takes it out of the queue, and the queue is topped back up to 28.
            Assert.Equal(28, Queue.Count);
            DataGridView historyGrid = Field<DataGridView>("historyGrid");
            int historyBefore = historyGrid.Rows.Count;
            long mixStart = Mark();
            Assert.True(TickUntil(() => Current != first, 6000), "the next track never followed");
            PlaylistTrack second = Current;
            Assert.NotEqual(first.Player, second.Player);
            Assert.Equal(historyBefore + 1, historyGrid.Rows.Count);
            // The track that just ended is put at the top of the history, in row 0.
            Assert.Same(first, historyGrid.Rows[0].Tag);
            Assert.True(TickUntil(() => !Field<bool>("fading"), 3000));
            // Auto pilot keeps the on-air deck at its auto level under the limiter, not at full.
            Ticks(200);
            // The on-air deck's stored volume must equal what ApplyDeckAudioGuard returns for that
            // deck with 1000.
            Assert.Equal(Station.Call(form, "ApplyDeckAudioGuard", second.Player, 1000), Station.Get<Dictionary<string, int>>(Audio, "deckVolumes")[second.Player]);

            // The two songs overlap in the capture: a crossfade, not a gap.
            double from = 300 + 40 * int.Parse(first.Title.Substring(1)), to = 1000 + 40 * int.Parse(second.Title.Substring(1));
            List<double[]> fade = Windows(ReadCapture(), mixStart, from, to);
            int incoming = fade.FindIndex(w => w[1] > 0.05), outgoing = fade.FindLastIndex(w => w[0] > 0.05);
            Assert.True(incoming > 0 && outgoing > incoming, "no crossfade between the two auto pilot tracks");
            // incoming > 0 proves the outgoing track was heard before the mix. A summed level
            // above 0.3 in every shared window proves there is no dip between the two tracks.
            Assert.True(fade.Skip(incoming).Take(outgoing - incoming).All(w => w[0] + w[1] > 0.3), "a gap in the crossfade");

            // MANUAL: nothing takes over when the deck stops.
            Station.Call(form, "ManualMode", null, EventArgs.Empty);
            Station.Call(form, second.Player == "A" ? "StopA" : "StopB", null, EventArgs.Empty);
            // After 2.3 s of ticks with the deck stopped in MANUAL, no new track has started.
            Ticks(2300);
            Assert.Same(second, Current);
            Assert.False(Playing("A") || Playing("B"));

            // PLAY on a queue row, then a double-click on another row, play that row now.
            DataGridView queueGrid = Field<DataGridView>("queueGrid");
            PlaylistTrack third = Queue[3];
            // Setting CurrentCell selects row 3, which is the row PlaySelectedQueueTrack plays.
            queueGrid.CurrentCell = queueGrid.Rows[3].Cells[1];
            Station.Call(form, "PlaySelectedQueueTrack");
            Assert.True(TickUntil(() => Current.FileName == third.FileName, 4000), "PLAY on a queue row did not play it");
            Assert.DoesNotContain(third, Queue);
            // The played row has left the queue, so index 5 is read only after that removal.
            PlaylistTrack fifth = Queue[5];
            queueGrid.CurrentCell = queueGrid.Rows[5].Cells[1];
            // Calling OnCellDoubleClick raises the grid's CellDoubleClick event, just as a real
            // double-click would.
            Station.Call(queueGrid, "OnCellDoubleClick", new DataGridViewCellEventArgs(1, 5));
            Assert.True(TickUntil(() => Current.FileName == fifth.FileName, 4000), "a double-click on a queue row did not play it");
        }

        [Fact]
        public void ImportSongPutsTheChosenSongFirstInTheQueue()
        {
            ImportFolder(Path.GetDirectoryName(Tone("Alpha - One.wav", 1, 440)), "POP");
            Tone("Beta - Two.wav", 1, 550);
            // The whole folder is imported again, which adds Beta beside the file imported first.
            ImportFolder(folder, "POP");
            // A queued entry stands before the import, so the test can show the chosen song going
            // ahead of it.
            Queue.Add(new PlaylistTrack { Title = "Old", Status = "MANUAL", FileName = Songs[0].FileName });
            using (ImportSongForm dialog = new ImportSongForm(Songs))
            {
                Station.Get<ComboBox>(dialog, "categoryBox").SelectedItem = "POP";
                DataGridView grid = Station.Get<DataGridView>(dialog, "grid");
                // The song list starts below the Category bar, so its headers and first row show.
                dialog.PerformLayout();
                // The grid's top is the bottom of the bar that holds the category box.
                Assert.Equal(Station.Get<ComboBox>(dialog, "categoryBox").Parent.Bottom, grid.Top);
                grid.CurrentCell = grid.Rows[1].Cells[0];
                // Row 1 is current when ADD is clicked, so that row becomes SelectedSong and the
                // dialog result is OK.
                Station.Call(dialog, "AddClick", null, EventArgs.Empty);
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                // What OpenImportSong does with the dialog's choice.
                Station.Call(form, "AddSongsFirst", new List<Song> { dialog.SelectedSong }, "IMPORT SONG");
            }
            // The file "Beta - Two" gives the title "Two", and it now comes before "Old".
            Assert.Equal(new[] { "Two", "Old" }, Queue.Select(track => track.Title).ToArray());
            Assert.Equal("IMPORT SONG", Queue[0].Status);
            // Row 0 of the queue grid is tagged with the very same object as the queue's first
            // entry.
            Assert.Same(Queue[0], Field<DataGridView>("queueGrid").Rows[0].Tag);
        }

        [Fact]
        public void AJinglePlaysOnItsCartOverTheProgrammeWithTheStationLogo()
        {
            string logo = Path.Combine(folder, "logo.png");
            // The unusual 7 × 5 size lets the test recognise the logo later by its size alone.
            using (Bitmap bitmap = new Bitmap(7, 5)) bitmap.Save(logo);
            Station.Set(form, "stationLogoPath", logo);
            Queue.Add(Track(Tone("Song - One.wav", 6, 440)));
            Station.Call(form, "NextMix", null, EventArgs.Empty);
            Assert.True(TickUntil(() => Playing("A"), 4000));

            // What a file chosen with a right click (AssignInstant) sets.
            List<CartItem> carts = Field<List<CartItem>>("carts");
            carts[2].FileName = Tone("Jingle.wav", 1, 1500);
            carts[2].Name = "Jingle";
            // Saving and refreshing the labels make button 2 show the cart's name.
            Station.Call(form, "SaveLibrary");
            Station.Call(form, "RefreshInstantLabels");
            Button[] buttons = Field<Button[]>("instantButtons");
            Assert.Equal("Jingle", buttons[2].Text);

            long start = Mark();
            Station.Call(form, "InstantClick", buttons[2], EventArgs.Empty);
            // Cart 2 plays on its own deck, named "CART2", beside the programme decks.
            Assert.True(TickUntil(() => Playing("CART2"), 4000), "the jingle never played");
            Control artwork = Field<Control>("deckArtworkA");
            // Logo is read by reflection. While the jingle plays, deck A's artwork shows the
            // station logo.
            Image shown = (Image)artwork.GetType().GetProperty("Logo").GetValue(artwork);
            Assert.Equal(new Size(7, 5), shown.Size);
            Assert.True(Playing("A"));
            Assert.True(TickUntil(() => !Playing("CART2"), 3000));
            Ticks(200);
            // Once the jingle has ended, the flag for the jingle artwork is cleared again.
            Assert.False(Field<bool>("instantJingleArtworkActive"));
            List<double[]> heard = Windows(ReadCapture(), start, 440, 1500);
            // Some window must hold both the 440 Hz song and the 1500 Hz jingle above 0.4, so the
            // song kept playing under the jingle. On failure the message lists every window's
            // levels.
            Assert.True(heard.Any(w => w[0] > 0.4 && w[1] > 0.4), string.Join(" ", heard.Select(w => w[0].ToString("0.00") + "/" + w[1].ToString("0.00"))));

            // An unassigned button asks for a file.
            string asked = null;
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 300 };
            // Every 300 ms, any form other than the main one is noted by its title and closed, so
            // that InstantClick can return.
            closer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList()) { asked = open.Text; open.Close(); }
            };
            closer.Start();
            try { Station.Call(form, "InstantClick", buttons[5], EventArgs.Empty); }
            finally { closer.Dispose(); }
            // Button index 5 asks with a title numbered from 1, "Set Instant 6".
            Assert.Equal("Set Instant 6", asked);
        }

        [Fact]
        public void AnUnpreparedLoadIsDeferredAndRetriedOnceTheFileIsReady()
        {
            // The cue start makes the first call defer even when the preparation thread is quick:
            // a ready reader still has to seek to the cue and refill, and a retry that finds it so
            // defers again with itself, as the program's callers do.
            Song song = new Song { Artist = "Late", Title = "Load", FileName = Tone("Late - Load.wav", 1, 440), CueStartMilliseconds = 200 };
            int retries = 0;
            bool loaded = false;
            Action retry = null;
            // A retry only ever runs once the file is ready.
            retry = delegate { Assert.True((bool)Station.Call(Audio, "IsFileReady", song.FileName)); retries++; loaded = (bool)Station.Call(form, "TryLoadSong", "B", song, retry); };
            // The first try fails and records deck B among the deferred loads, together with the
            // retry.
            Assert.False((bool)Station.Call(form, "TryLoadSong", "B", song, retry));
            Assert.True(Deferred.Contains("B"));

            Stopwatch clock = Stopwatch.StartNew();
            while (!loaded && clock.ElapsedMilliseconds < 4000)
            {
                // Each call to PrepareUpcomingAudio may run the retry. The loop ends once the song
                // loads or after 4 s.
                Station.Call(form, "PrepareUpcomingAudio");
                Thread.Sleep(20);
            }
            Assert.True(loaded);
            // A retry that finds the reader ready may still defer again, so between one and three
            // retries are allowed.
            Assert.InRange(retries, 1, 3);
            Assert.Equal(0, Deferred.Count);
            int done = retries;
            Station.Call(form, "PrepareUpcomingAudio");
            // Once the load has succeeded nothing is deferred, and a further preparation pass runs
            // no retry.
            Assert.Equal(done, retries);
        }

        [Fact]
        public void AFileThatCannotBeDecodedIsSkippedUnderAutoPilotAndNotRetried()
        {
            string music = Path.Combine(folder, "music");
            Directory.CreateDirectory(music);
            string bad = Path.Combine(music, "Bad - Noise.wav");
            byte[] garbage = new byte[20000];
            // The fixed seed writes the same 20000 random bytes, which cannot be decoded as audio,
            // on every run.
            new Random(5).NextBytes(garbage);
            File.WriteAllBytes(bad, garbage);
            Station.Tone(Path.Combine(music, "Good - Song.wav"), 3, 440);
            ImportFolder(music, "POP");
            Queue.Add(Track(bad));
            Queue.Add(Track(Path.Combine(music, "Good - Song.wav")));
            // Auto pilot is switched on directly, so the queue holds only the two tracks added
            // above.
            Station.Set(form, "automatic", true);

            Assert.True(TickUntil(() => Current != null && Current.Title == "Good - Song", 5000), "the good song never followed the bad file");
            Ticks(1000);
            // The bad file has left the queue and is not deferred. It is marked unavailable and
            // left out of the songs auto pilot draws from.
            Assert.DoesNotContain(Queue, track => track.FileName == bad);
            Assert.Equal(0, Deferred.Count);
            Assert.True((bool)Station.Call(form, "IsUnavailableAutoFile", bad));
            Assert.DoesNotContain(bad, ((IList<Song>)Station.Call(form, "GetAutoQueueSongs")).Select(song => song.FileName));
            string log = Path.Combine(Station.Folder, "Logs", "QuaraNo-audio-files.log");
            // There is exactly one LOAD FAILED line for the bad file, which shows that it was
            // tried once and not retried.
            Assert.Single(File.ReadAllLines(log), line => line.Contains("LOAD FAILED") && line.Contains(bad));
        }
    }
}
