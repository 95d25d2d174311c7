using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AirRadioDemo.Audio;
using AirRadioDemo.Models;
using AirRadioDemo.Services;
using NAudio.Wave;
using Xunit;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// The safety jobs (watchdog, silence guard, emergency music, crash recovery) and the demo's
    /// countdown, track cap and exit, driven through MainForm's own handlers and timer tick, with
    /// what went on air read back from the stand-in sound card's capture.
    /// </summary>
    public class SafetyDemoJobTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "airradio-safety-" + Guid.NewGuid().ToString("N"));
        private readonly string capture;
        private MainForm form;

        public SafetyDemoJobTests()
        {
            Directory.CreateDirectory(folder);
            capture = Path.Combine(folder, "on-air.raw");
            // The stand-in sound card reads this when the programme bus opens its device.
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_CAPTURE", capture);
            form = Station.Start();
        }

        public void Dispose()
        {
            if (!form.IsDisposed) form.Dispose();
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_CAPTURE", null);
            Station.ClearState();
            try { Directory.Delete(folder, true); } catch { }
        }

        private BindingList<PlaylistTrack> Queue { get { return Station.Get<BindingList<PlaylistTrack>>(form, "queue"); } }
        private AudioEngine Audio { get { return Station.Get<AudioEngine>(form, "audio"); } }
        private PlaylistTrack Current { get { return Station.Get<PlaylistTrack>(form, "currentTrack"); } }
        private string ActiveDeck { get { return Station.Get<string>(form, "activeDeck"); } }
        private string Status { get { return Station.Get<Label>(form, "status").Text; } }
        private SafetySettings Safety { get { return Station.Get<SafetySettings>(form, "safetySettings"); } }
        private static string Marker { get { return Path.Combine(Station.Folder, "QuaraNo.running"); } }

        private string Tone(string name, double seconds, double frequency)
        {
            return Station.Tone(Path.Combine(folder, name), seconds, frequency);
        }

        private static PlaylistTrack Track(string file)
        {
            return new PlaylistTrack { Artist = "Test", Title = Path.GetFileNameWithoutExtension(file), Category = "POP", FileName = file, Status = "MANUAL" };
        }

        private void Tick() { Station.Call(form, "TimerTick", null, EventArgs.Empty); }

        /// <summary>
        /// Runs the 100 ms timer tick until the condition holds, at most for the given time.
        /// </summary>
        private bool TickUntil(Func<bool> condition, double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Tick();
                if (condition()) return true;
                Thread.Sleep(40);
                // The crossfade runs on its own WinForms timer.
                Application.DoEvents();
            }
            return condition();
        }

        private bool OnAir(string title)
        {
            return Current != null && Current.Title == title && !string.IsNullOrEmpty(ActiveDeck) && Audio.IsPlaying(ActiveDeck);
        }

        /// <summary>
        /// Hands every modal dialog that opens over the main window (message boxes included) to
        /// the answer, from a WinForms timer, which keeps ticking inside the dialog's own loop.
        /// </summary>
        private System.Windows.Forms.Timer OnDialogs(Action<Form> answer)
        {
            System.Windows.Forms.Timer answering = new System.Windows.Forms.Timer { Interval = 50 };
            answering.Tick += delegate
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    if (open != form && open.Modal && open.DialogResult == DialogResult.None) answer(open);
            };
            answering.Start();
            return answering;
        }

        private System.Windows.Forms.Timer AnswerDialogs(DialogResult result, List<string> captions, Action meanwhile = null)
        {
            return OnDialogs(open =>
            {
                captions.Add(open.Text);
                if (meanwhile != null) meanwhile();
                open.DialogResult = result;
            });
        }

        /// <summary>
        /// What the EMERGENCY MUSIC FOLDER tile stores once its folder browser returns a folder.
        /// </summary>
        private string ChooseEmergencyFolder()
        {
            string emergency = Path.Combine(folder, "emergency");
            Station.Tone(Path.Combine(emergency, "Rescue.wav"), 3, 880);
            Safety.EmergencyMusicFolder = emergency;
            return emergency;
        }

        /// <summary>
        /// The distinct tones in the order they went on air, each heard for at least two windows.
        /// </summary>
        private int[] ToneOrder()
        {
            int[] pitches = Station.Pitches(capture, 0, 0.1);
            List<int> order = new List<int>();
            for (int i = 1; i < pitches.Length; i++)
                if (pitches[i] > 0 && pitches[i] == pitches[i - 1] && (order.Count == 0 || order[order.Count - 1] != pitches[i])) order.Add(pitches[i]);
            return order.ToArray();
        }

        #region Watchdog, silence guard and emergency music

        [Fact]
        public void WatchdogSkipsAGoneFileAndPlaysEmergencyMusicWhenTheDeckStops()
        {
            ChooseEmergencyFolder();
            string gone = Path.Combine(folder, "Gone.wav");
            Queue.Add(Track(Tone("Lead.wav", 6, 440)));
            Queue.Add(Track(gone));
            Station.Call(form, "PlayNext", false);
            Assert.True(TickUntil(() => OnAir("Lead"), 5), "the queued track never went on air: " + Status);
            Thread.Sleep(500);

            // The deck stops mid-track: the watchdog moves on, skips the file that is gone and,
            // with nothing playable left, puts the emergency folder on air.
            Audio.Stop(ActiveDeck);
            Assert.True(TickUntil(() => OnAir("Rescue"), 5), "no emergency music after the stop: " + Status);
            Assert.Equal("EMERGENCY", Current.Category);
            Assert.Empty(Queue);
            Assert.True(Station.Get<bool>(form, "emergencyMusicActive"));
            Thread.Sleep(900);
            Assert.Equal(new[] { 440, 880 }, ToneOrder());

            // The gone file is kept out and not tried again.
            Assert.True((bool)Station.Call(form, "IsUnavailableAutoFile", gone));
            string events = File.ReadAllText(Directory.GetFiles(Path.Combine(Station.Folder, "Logs")).Single());
            Assert.Single(events.Split('\n'), line => line.Contains("\tSKIP\t"));
            Assert.Contains("\tWATCHDOG\tplayer stopped", events);
            Assert.Contains("\tEMERGENCY\tQueue empty - Rescue", events);
        }

        [Fact]
        public void AStalledDeckGoesToTheNextTrackAndSilenceAfterItBringsEmergencyMusic()
        {
            ChooseEmergencyFolder();
            Queue.Add(Track(Tone("Lead.wav", 8, 440)));
            Queue.Add(Track(Tone("Next.wav", 1, 660)));
            Station.Call(form, "PlayNext", false);
            Assert.True(TickUntil(() => OnAir("Lead"), 5), "the queued track never went on air: " + Status);
            Thread.Sleep(400);

            // The sound card stops taking audio: the deck still says it plays, but its position
            // freezes until the watchdog gives up on it.
            object bus = typeof(AudioEngine).GetField("programmeBus", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Audio);
            IWavePlayer device = (IWavePlayer)bus.GetType().GetField("output", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bus);
            device.Pause();
            Assert.True(TickUntil(() => OnAir("Next"), 6), "the stalled deck was not replaced: " + Status);
            Assert.Contains("player position stalled", File.ReadAllText(Directory.GetFiles(Path.Combine(Station.Folder, "Logs")).Single()));

            // Next ends with nothing queued: the silence guard brings the emergency folder in.
            Assert.True(TickUntil(() => OnAir("Rescue"), 5), "no emergency music after the silence: " + Status);
            Thread.Sleep(900);
            Assert.Equal(new[] { 440, 660, 880 }, ToneOrder());
        }

        [Fact]
        public void TheAudioGuardReplacesAPausedDeckWithEmergencyMusicWhenNothingIsQueued()
        {
            ChooseEmergencyFolder();
            Queue.Add(Track(Tone("Lead.wav", 8, 440)));
            Station.Call(form, "PlayNext", false);
            Assert.True(TickUntil(() => OnAir("Lead"), 5), "the queued track never went on air: " + Status);
            Thread.Sleep(400);

            // Held mid-track with an empty queue, the deck is not one the watchdog moves on from;
            // the auto audio guard restarts the audio, from the emergency folder.
            Audio.Pause(ActiveDeck);
            Assert.True(TickUntil(() => OnAir("Rescue"), 5), "no emergency music after the pause: " + Status);
            Thread.Sleep(900);
            Assert.Equal(new[] { 440, 880 }, ToneOrder());
        }

        [Fact]
        public void WithoutAnEmergencyFolderAnEmptyQueueSaysSoAndPlaysNothing()
        {
            Safety.EmergencyMusicFolder = Path.Combine(folder, "no-such-folder");
            Station.Call(form, "PlayNext", false);
            Assert.Contains("Queue is empty - emergency folder not ready", Status);
            Assert.Null(Current);
        }

        #endregion

        #region Crash recovery

        private void Restart(bool clean)
        {
            Station.Call(Station.Get<object>(form, "store"), "WaitForPendingSaves", 5000);
            form.Dispose();
            if (clean) File.Delete(Marker);
            form = new MainForm();
            // What the Shown handler runs: the AUTO startup mode.
            Station.Call(form, "ApplyStartupMode");
        }

        [Fact]
        public void AfterAnUncleanExitTheSavedQueueComesBackOnlyWithCrashRecoveryOn()
        {
            string library = Path.Combine(folder, "library");
            Station.Tone(Path.Combine(library, "Alpha.wav"), 4, 440);
            Station.Tone(Path.Combine(library, "Beta.wav"), 4, 550);
            string saved = Tone("Saved.wav", 4, 770);
            Station.Call(form, "ImportFiles", library, "POP", false);
            Queue.Insert(0, Track(saved));
            Assert.True(Safety.CrashRecovery);
            Assert.True(File.Exists(Marker));

            // The run ends without EXIT, so the marker stays and the saved queue plays first.
            Restart(false);
            Assert.True(TickUntil(() => OnAir("Saved"), 5), "the restored queue did not play: " + Status);

            // CRASH RECOVERY off: the next start after a crash builds a fresh queue.
            Queue.Insert(0, Track(saved));
            List<string> captions = new List<string>();
            using (AnswerDialogs(DialogResult.OK, captions)) Station.Call(form, "ToggleCrashRecovery", null, EventArgs.Empty);
            Assert.Equal(new[] { "CRASH RECOVERY" }, captions);
            Assert.False(Safety.CrashRecovery);
            Restart(false);
            Assert.False(Safety.CrashRecovery);
            Assert.NotEmpty(Queue);
            Assert.DoesNotContain(Queue, track => track.Title == "Saved");
            Assert.True(TickUntil(() => Current != null, 5));
            Assert.NotEqual("Saved", Current.Title);
        }

        #endregion

        #region Demo limits and exit

        [Fact]
        public void TheHistoryHeaderCountsDownAndTheSessionEndsAtZero()
        {
            Tick();
            DataGridView historyGrid = Station.Get<DataGridView>(form, "historyGrid");
            Assert.Matches(@"^HISTORY \| DEMO LEFT (59:5\d|60:00)$", historyGrid.Columns[0].HeaderText);
            Station.Set(form, "demoExpiresAt", DateTime.Now.AddSeconds(90.5));
            Tick();
            Assert.Equal("HISTORY | DEMO LEFT 01:30", historyGrid.Columns[0].HeaderText);

            Station.Set(form, "automatic", false);
            form.Show();
            Queue.Add(Track(Tone("Lead.wav", 6, 440)));
            Station.Call(form, "PlayNext", false);
            Assert.True(TickUntil(() => OnAir("Lead"), 5), "the track never went on air: " + Status);

            Station.Set(form, "demoExpiresAt", DateTime.Now);
            List<string> captions = new List<string>();
            string header = null;
            bool playingDuringMessage = true;
            // While the message shows, the countdown reads zero and the audio has already stopped.
            using (AnswerDialogs(DialogResult.OK, captions, () => { header = historyGrid.Columns[0].HeaderText; playingDuringMessage = Audio.IsPlaying("A"); })) Tick();
            Assert.Equal(new[] { "VALMERIX DEMO" }, captions);
            Assert.Equal("HISTORY | DEMO LEFT 00:00", header);
            Assert.False(playingDuringMessage);
            Assert.False(Station.Get<System.Windows.Forms.Timer>(form, "timer").Enabled);
            Assert.False(Audio.IsPlaying("A"));
            Assert.False(form.Visible);
            Assert.False(File.Exists(Marker));
        }

        [Fact]
        public void ImportsStopAtTheDemoTrackCap()
        {
            Station.Set(form, "automatic", false);
            string first = Path.Combine(folder, "first"), second = Path.Combine(folder, "second");
            for (int i = 0; i < 60; i++) Station.Tone(Path.Combine(first, "Song " + i.ToString("000") + ".wav"), 0.05, 440);
            for (int i = 0; i < 45; i++) Station.Tone(Path.Combine(second, "More " + i.ToString("000") + ".wav"), 0.05, 440);
            List<Song> songs = Station.Get<List<Song>>(form, "songs");
            songs.Add(new Song { Id = 1, Title = "Spot", Category = "SPOTS", FileName = Path.Combine(folder, "spot.wav") });

            Station.Call(form, "ImportFiles", first, "POP", false);
            Assert.Equal(60, songs.Count(song => song.Category == "POP"));
            Assert.DoesNotContain("DEMO LIMIT", Status);

            Station.Call(form, "ImportFiles", second, "ROCK", false);
            Assert.Equal(ProductBrand.DemoSongLimit, songs.Count(song => song.Category != "SPOTS"));
            Assert.Contains("DEMO LIMIT: maximum 100 music tracks", Status);

            // ADD SONGS adds file by file and stops at the same cap.
            Assert.Null(Station.Call(form, "AddSingleFile", Tone("Extra.wav", 0.05, 440), "POP"));
            Assert.Equal(101, songs.Count);
        }

        [Fact]
        public void ExitAsksThenStopsTheAudioAndClosesAndTheCloseBoxIsRefused()
        {
            Station.Set(form, "automatic", false);
            form.Show();
            Queue.Add(Track(Tone("Lead.wav", 6, 440)));
            Station.Call(form, "PlayNext", false);
            Assert.True(TickUntil(() => OnAir("Lead"), 5), "the track never went on air: " + Status);

            // The window's close box is refused.
            form.Close();
            Application.DoEvents();
            Assert.False(form.IsDisposed);
            Assert.True(form.Visible);
            Assert.Contains("Use EXIT / LOG OUT to close QUARANO PRO", Status);
            Assert.True(Audio.IsPlaying("A"));

            // EXIT / LOG OUT asks; NO keeps the station on air.
            List<string> captions = new List<string>();
            using (AnswerDialogs(DialogResult.No, captions)) Station.Call(form, "ConfirmExitLogout", null, EventArgs.Empty);
            Assert.Equal(new[] { "LOG OUT" }, captions);
            Assert.True(form.Visible);
            Assert.True(Audio.IsPlaying("A"));

            // YES stops the audio and closes; the clean exit removes the running marker.
            using (AnswerDialogs(DialogResult.Yes, captions)) Station.Call(form, "ConfirmExitLogout", null, EventArgs.Empty);
            Assert.Equal(new[] { "LOG OUT", "LOG OUT" }, captions);
            Assert.False(Audio.IsPlaying("A"));
            Assert.False(form.Visible);
            Assert.False(File.Exists(Marker));
            long heard = new FileInfo(capture).Length;
            Thread.Sleep(300);
            Assert.Equal(heard, new FileInfo(capture).Length);
        }

        #endregion
    }
}
