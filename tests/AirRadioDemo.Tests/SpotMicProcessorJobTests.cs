/*
 * Runs the whole MainForm, started through Station, and checks what it sends to the sound card by
 * reading back the raw capture file. The constructor sets the capture and autostart environment
 * variables and shows the form. Dispose disposes the form, calls Station.ClearState and removes
 * the folder. Tests reach MainForm's private members by name through Station.Get, Set and Call.
 * Run advances the automation by calling TimerTick directly, and WithDialog works modal dialogs
 * from a WinForms timer. The capture is analysed with Runs, which labels each 100 ms by its
 * strongest tone, and with a left-channel Goertzel Amplitude.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AirRadioDemo.Audio;
using AirRadioDemo.Forms;
using AirRadioDemo.Models;
using Xunit;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// Spots and commercials, MIC ON AIR and the processor, driven through MainForm's own handlers
    /// and dialogs. What goes on air is read back from the stand-in sound card's capture.
    /// </summary>
    public class SpotMicProcessorJobTests : IDisposable
    {
        private const int Rate = 44100;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "airradio-spots-" + Guid.NewGuid().ToString("N"));
        private readonly string capture;
        /// <summary>
        /// Restart replaces this form, which is why it is not readonly.
        /// </summary>
        private MainForm form;

        public SpotMicProcessorJobTests()
        {
            Directory.CreateDirectory(folder);
            capture = Path.Combine(folder, "on-air.raw");
            // The stand-in reads these when a device is opened.
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_CAPTURE", capture);
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_INPUT", null);
            Environment.SetEnvironmentVariable("QUARANO_DISABLE_STREAM_AUTOSTART", "1");
            form = Show(Station.Start());
        }

        /// <summary>Shows the window as Application.Run does, which runs its startup (Shown).</summary>
        private static MainForm Show(MainForm started)
        {
            started.Show();
            // Pumping messages for 300 ms lets the Shown handlers run, as they would under
            // Application.Run.
            Pump(300);
            return started;
        }

        public void Dispose()
        {
            form.Dispose();
            Station.ClearState();
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_CAPTURE", null);
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_INPUT", null);
            Environment.SetEnvironmentVariable("QUARANO_DISABLE_STREAM_AUTOSTART", null);
            try { Directory.Delete(folder, true); } catch { }
        }

        /// <summary>
        /// These are looked up anew on each access, so after Restart they read the new form.
        /// </summary>
        private AudioEngine Audio { get { return Station.Get<AudioEngine>(form, "audio"); } }
        private BindingList<PlaylistTrack> Queue { get { return Station.Get<BindingList<PlaylistTrack>>(form, "queue"); } }
        private PlaylistTrack Current { get { return Station.Get<PlaylistTrack>(form, "currentTrack"); } }
        private string Tone(string name, double seconds, double hz) { return Station.Tone(Path.Combine(folder, name), seconds, hz); }

        /// <summary>Imports one song and lets the automation put it on air.</summary>
        private void StartMusic(double seconds)
        {
            string music = Path.Combine(folder, "music");
            Station.Tone(Path.Combine(music, "Band - Song.wav"), seconds, 440);
            Station.Call(form, "ImportFiles", music, "POP", false);
            // The refill tried at the empty start waits 5 s before its next try; not here.
            Station.Set(form, "nextAutoQueueRefillAt", DateTime.MinValue);
            // The song must be current and at least 300 ms into deck A before the test continues.
            Run(() => Current != null && Current.Title == "Song" && Audio.GetPositionMilliseconds("A") > 300, 5000, "the song never went on air");
        }

        /// <summary>Drives MainForm's timer until the condition holds.</summary>
        private void Run(Func<bool> until, int milliseconds, string failure)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!until())
            {
                // The timeout is checked before each step, so a condition that never holds fails
                // with the given message.
                Assert.True(clock.ElapsedMilliseconds < milliseconds, failure);
                Thread.Sleep(20);
                Application.DoEvents();
                // TimerTick is called directly every 20 ms, so the automation advances without
                // waiting on the form's own timer interval.
                Station.Call(form, "TimerTick", null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The 1000 ms slack means the timeout is never reached while the elapsed time is still
        /// counting up, so no failure text is needed.
        /// </summary>
        private void Wait(int milliseconds) { Stopwatch clock = Stopwatch.StartNew(); Run(() => clock.ElapsedMilliseconds >= milliseconds, milliseconds + 1000, null); }

        /// <summary>
        /// Runs a MainForm handler that shows a modal dialog, and works the dialog from inside its
        /// own message loop as a user would; the dialog is closed if the work does not close it.
        /// </summary>
        private static void WithDialog<T>(Action open, Action<T> work) where T : Form
        {
            Exception error = null;
            bool seen = false;
            // A WinForms timer ticks on the UI thread, including inside the modal loop that open()
            // starts. The work therefore runs while ShowDialog is still blocking.
            using (System.Windows.Forms.Timer pump = new System.Windows.Forms.Timer { Interval = 50 })
            {
                pump.Tick += delegate
                {
                    T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(item => item.Visible);
                    if (dialog == null) return;
                    // The timer stops as soon as the dialog is found, so the work runs once.
                    pump.Stop();
                    seen = true;
                    // An exception from the work is held rather than thrown inside the modal loop,
                    // and is rethrown after open() returns.
                    try { work(dialog); } catch (Exception e) { error = e; }
                    // A dialog the work left open with no DialogResult is closed, so open() can
                    // return and the test does not hang.
                    if (dialog.Visible && dialog.DialogResult == DialogResult.None) dialog.Close();
                };
                pump.Start();
                open();
            }
            // The held exception is rewrapped with the dialog type's name and its original kept as
            // the inner exception.
            if (error != null) throw new Exception("dialog " + typeof(T).Name + ": " + error.Message, error);
            Assert.True(seen, typeof(T).Name + " was never shown");
        }

        private static void Pump(int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(15); }
        }

        /// <summary>
        /// The latest quarter-hour slot at least two minutes past, so the spot is due but the
        /// timer's own check (90 seconds from the slot) does not queue it by itself.
        /// </summary>
        private static DateTime PastSlot()
        {
            // For example, at 10:37 the time two minutes earlier is 10:35, which gives the 10:30
            // slot. At 10:31 it is 10:29, which gives 10:15. The slot is therefore 2 to 17 minutes
            // past.
            DateTime now = DateTime.Now.AddMinutes(-2);
            return now.Date.AddHours(now.Hour).AddMinutes(now.Minute / 15 * 15);
        }

        private void Restart()
        {
            form.Dispose();
            // The QuaraNo.running file in Station.Folder is removed before a new MainForm is
            // constructed and shown.
            File.Delete(Path.Combine(Station.Folder, "QuaraNo.running"));
            form = Show(new MainForm());
        }

        [Fact]
        public void SpotsScheduledInTheSchedulerWaitForTheSongAndPlayFirstToLastUnderTheBanner()
        {
            string first = Tone("ads/Spot First.wav", 0.6, 880), last = Tone("ads/Spot Last.wav", 0.6, 1320);
            DateTime slot = PastSlot();
            // SPOTS: add both files, give each the slot with its play order, SAVE SPOTS.
            WithDialog<SpotSchedulerForm>(() => Station.Call(form, "OpenSpots", null, EventArgs.Empty), dialog =>
            {
                // The LAST spot is added before the FIRST one, so list order cannot stand in for
                // play order.
                Station.Call(dialog, "AddSpotFile", last);
                Station.Call(dialog, "AddSpotFile", first);
                Station.Call(dialog, "RefreshSpots");
                DataGridView spots = Station.Get<DataGridView>(dialog, "spotGrid"), week = Station.Get<DataGridView>(dialog, "weekGrid");
                foreach (var pick in new[] { Tuple.Create("Spot Last", "LAST"), Tuple.Create("Spot First", "FIRST") })
                {
                    // Each row is found by its SpotItem tag, and cell 1 is made current before
                    // picking the order and the slot.
                    spots.CurrentCell = spots.Rows.Cast<DataGridViewRow>().Single(row => ((SpotItem)row.Tag).Title == pick.Item1).Cells[1];
                    Station.Get<ComboBox>(dialog, "orderBox").SelectedItem = pick.Item2;
                    // FindTimeRow maps the slot's HH:mm to its row in the week grid, and cell 0 of
                    // that row is selected.
                    week.CurrentCell = week.Rows[(int)Station.Call(dialog, "FindTimeRow", slot.ToString("HH:mm"))].Cells[0];
                    Station.Call(dialog, "AddSchedule", null, EventArgs.Empty);
                }
                Station.Call(dialog, "SaveAndClose", null, EventArgs.Empty);
            });
            List<SpotScheduleItem> schedules = Station.Get<List<SpotScheduleItem>>(form, "spotSchedules");
            // The schedules stay in the order they were added. The play order shows only in
            // PlayOrder.
            Assert.Equal(new[] { "LAST", "FIRST" }, schedules.Select(item => item.PlayOrder).ToArray());

            StartMusic(2.5);
            // Two minutes before the slot nothing is due. One second after it, both spots are
            // queued.
            Station.Call(form, "CheckScheduledSpots", slot.AddMinutes(-2));
            Assert.DoesNotContain(Queue, track => track.Artist == "SPOT");
            Station.Call(form, "CheckScheduledSpots", slot.AddSeconds(1));
            // FIRST is ahead of LAST at the head of the queue, whatever order the schedules were
            // saved in.
            Assert.Equal(new[] { "Spot First", "Spot Last" }, Queue.Take(2).Select(track => track.Title).ToArray());
            // AFTER SONG (the default): the song keeps the air until it ends.
            Assert.Equal("Song", Current.Title);
            Label banner = Station.Get<Label>(form, "spotOnAirBanner");
            Run(() => Current.Title == "Spot First", 5000, "the first spot never went on air");
            // A 150 ms wait gives the timer ticks time to update the banner.
            Wait(150);
            Assert.True(banner.Visible, "no ON AIR SPOT banner");
            Assert.Equal("ON AIR SPOT: Spot First", banner.Text);
            Run(() => Current.Title == "Spot Last", 3000, "the last spot never went on air");
            Wait(150);
            Assert.Equal("ON AIR SPOT: Spot Last", banner.Text);
            Run(() => !Audio.IsPlaying(Station.Get<string>(form, "activeDeck")), 3000, "the last spot never ended");

            // On air: the whole song, then the FIRST spot, then the LAST one.
            List<Tuple<double, int>> runs = Runs(ReadCapture(), 440, 880, 1320);
            Assert.Equal(new double[] { 440, 880, 1320 }, runs.Take(3).Select(run => run.Item1).ToArray());
            // 22 runs of 100 ms make 2.2 s of the 2.5 s song, so the song was not cut short.
            Assert.True(runs[0].Item2 >= 22, "the song was cut: " + Describe(runs));
            // 4 runs make 0.4 s of each 0.6 s spot.
            Assert.True(runs[1].Item2 >= 4 && runs[2].Item2 >= 4, "a spot was cut");
        }

        [Fact]
        public void CommercialExactTimeCutsInAndPlayNowPutsTheSlotsSpotsFirst()
        {
            DateTime slot = PastSlot();
            string first = Tone("ads/Spot First.wav", 0.6, 880), last = Tone("ads/Spot Last.wav", 0.6, 1320);
            // The spots and schedules are set directly, with each schedule's SpotId matching its
            // spot's Id and both using the same slot time.
            Station.Set(form, "spots", new List<SpotItem> { new SpotItem { Id = 1, Title = "Spot Last", FileName = last, Active = true }, new SpotItem { Id = 2, Title = "Spot First", FileName = first, Active = true } });
            Station.Set(form, "spotSchedules", new List<SpotScheduleItem>
            {
                new SpotScheduleItem { Id = 1, SpotId = 1, SpotTitle = "Spot Last", FileName = last, Time = slot.ToString("HH:mm"), Active = true, PlayOrder = "LAST" },
                new SpotScheduleItem { Id = 2, SpotId = 2, SpotTitle = "Spot First", FileName = first, Time = slot.ToString("HH:mm"), Active = true, PlayOrder = "FIRST" },
            });
            // COMMERCIAL: the SPOTS mode menu's EXACT TIME item, then OK.
            WithDialog<CommercialScheduleForm>(() => Station.Call(form, "OpenCommercials", null, EventArgs.Empty), dialog =>
            {
                // SpotMode is set through reflection, the same value the mode menu's EXACT TIME
                // item gives.
                typeof(CommercialScheduleForm).GetProperty("SpotMode").SetValue(dialog, "EXACT_TIME");
                Station.Call(dialog, "UpdateSpotModeButton");
                Assert.Equal("SPOTS\r\nEXACT TIME", Station.Get<Button>(dialog, "spotModeButton").Text);
            });
            Assert.Equal("EXACT_TIME", Station.Get<string>(form, "commercialSpotMode"));

            StartMusic(4);
            // The song again, on deck B, so the cut has to stop that deck.
            Station.Set(form, "mixTimeSeconds", 0.0);
            // The song's own file is placed at the head of the queue, and PlayNext then starts it
            // as "Again".
            Queue.Insert(0, new PlaylistTrack { Artist = "Band", Title = "Again", Category = "POP", Status = "MANUAL", FileName = Current.FileName });
            Station.Call(form, "PlayNext", false);
            Run(() => Current.Title == "Again" && Station.Get<string>(form, "activeDeck") == "B", 2000, "the song did not go to deck B");
            // After 500 ms the song is clearly playing on B before the spot is triggered.
            Wait(500);
            Station.Call(form, "CheckScheduledSpots", slot.AddSeconds(1));
            // EXACT TIME has to reach the first spot within 1 s instead of waiting for the 4 s
            // song to end.
            Run(() => Current.Title == "Spot First", 1000, "EXACT TIME did not cut in");
            Run(() => Current.Title == "Spot Last", 3000, "the last spot never went on air");
            Run(() => !Audio.IsPlaying(Station.Get<string>(form, "activeDeck")), 3000, "the last spot never ended");
            short[] onAir = ReadCapture();
            List<Tuple<double, int>> runs = Runs(onAir, 440, 880, 1320);
            Assert.Equal(new double[] { 440, 880, 1320 }, runs.Take(3).Select(run => run.Item1).ToArray());
            // At most 25 runs, or 2.5 s of 440 Hz across both plays, where the uncut song would
            // give more.
            Assert.True(runs[0].Item2 <= 25, "the song was not cut: " + Describe(runs));
            // Inside the first spot nothing of the song is left.
            Func<int, double, double> at = (index, hz) => Amplitude(onAir, index * Rate / 5, Rate / 10, hz);
            // Only steps whose own window and both neighbours carry 880 Hz above 0.3 are kept,
            // which keeps the check away from the spot's edges. The range stops two steps short of
            // the end so that index + 1 stays inside the capture.
            int[] spot = Enumerable.Range(1, onAir.Length / (Rate / 5) - 2).Where(index => at(index - 1, 880) > 0.3 && at(index, 880) > 0.3 && at(index + 1, 880) > 0.3).ToArray();
            Assert.NotEmpty(spot);
            // Within those steps the song's 440 Hz must be below 0.01.
            Assert.All(spot, index => Assert.True(at(index, 440) < 0.01, "the song kept playing under the spot"));

            // PLAY NOW on the slot queues its active spots first, in play order.
            WithDialog<CommercialScheduleForm>(() => Station.Call(form, "OpenCommercials", null, EventArgs.Empty), dialog =>
            {
                // The slot's HH:mm is selected in the list before PLAY NOW.
                Station.Get<ListBox>(dialog, "timeList").SelectedItem = slot.ToString("HH:mm");
                Station.Call(dialog, "PlayNowClick", null, EventArgs.Empty);
            });
            Assert.Equal(new[] { "Spot First", "Spot Last" }, Queue.Take(2).Select(track => track.Title).ToArray());
            // Both spots are marked PLAY NOW, and no other spot is found further down the queue.
            Assert.All(Queue.Take(2), track => Assert.Equal("PLAY NOW", track.Status));
            Assert.DoesNotContain(Queue.Skip(2), track => track.Artist == "SPOT");
        }

        [Fact]
        public void MicOnAirDucksTheMusicAsMicSettingsSaveWhileTheVoiceSpeaks()
        {
            // Speech level on the stand-in microphone: 0.8 s of voice at about -10 dBFS, then 1.2 s
            // of silence, looped.
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_INPUT", Station.Tone(Path.Combine(folder, "voice.wav"), 0.8, 300, 0.3, Rate, 1, 0, 1.2));
            WithDialog<MicSettingsForm>(() => Station.Call(form, "OpenMicSettings", null, EventArgs.Empty), dialog =>
            {
                // The device box must already show the sound card's microphone, which the saved
                // settings are later checked against.
                Assert.Equal("Stand-in Microphone", Convert.ToString(Station.Get<ComboBox>(dialog, "device").SelectedItem));
                Station.Get<NumericUpDown>(dialog, "ducking").Value = -10;
                Station.Call(dialog, "Save", null, EventArgs.Empty);
            });

            StartMusic(8);
            // The capture length at the moment MIC ON AIR is pressed splits the programme into
            // before and after.
            long micOn = new FileInfo(capture).Length;
            Station.Call(form, "ToggleMicOnAir", null, EventArgs.Empty);
            Assert.Equal("MIC ON AIR\r\nACTIVE", Station.Get<Button>(form, "micOnAirButton").Text);
            Control meter = Station.Get<Control>(form, "micVoiceMeter");
            // The meter's private active and left fields are read until the voice shows, for up to
            // 3 s.
            Run(() => Station.Get<bool>(meter, "active") && Station.Get<float>(meter, "left") > 0.5f, 3000, "the mic meter never moved");
            // 2300 ms covers more than one 2 s loop of voice and silence.
            Wait(2300);
            long micOff = new FileInfo(capture).Length;
            Station.Call(form, "ToggleMicOnAir", null, EventArgs.Empty);
            Assert.Equal("MIC ON AIR", Station.Get<Button>(form, "micOnAirButton").Text);

            short[] onAir = ReadCapture();
            // A window is Rate / 10 frames (100 ms). Steps of window * 2 samples also advance 100
            // ms in the stereo capture.
            int window = Rate / 10;
            // The undisturbed music level is taken from the 100 ms just before the mic went on
            // air.
            double music = Amplitude(onAir, (int)(micOn / 2) - window * 2, window, 440);
            Assert.InRange(music, 0.45, 0.55);
            List<int> voiced = new List<int>(), clear = new List<int>();
            for (int start = (int)(micOn / 2); start + window * 2 <= micOff / 2; start += window * 2)
            {
                double voice = Amplitude(onAir, start, window, 300);
                // A window counts as voiced only if the window before it also carries voice, which
                // leaves out windows at the voice's onset. Silent windows count as clear only once
                // some voice has been seen.
                if (voice > 0.2 && Amplitude(onAir, start - window * 2, window, 300) > 0.2) voiced.Add(start);
                else if (voice < 0.005 && voiced.Count > 0) clear.Add(start);
            }
            Assert.True(voiced.Count >= 3, "the voice did not reach the programme");
            // The loudest music among the voiced windows is compared with the level before the
            // mic. -10 dB should leave about 0.16 of 0.5, and the band allows ±1.5 dB.
            double ducked = 20 * Math.Log10(voiced.Select(start => Amplitude(onAir, start, window, 440)).Max() / music);
            Assert.True(ducked > -11.5 && ducked < -8.5, "ducked by " + ducked + " dB, not -10 dB");
            // At least one silent window must have music back above 0.45, which shows the duck
            // lets go between phrases.
            Assert.Contains(clear, start => Amplitude(onAir, start, window, 440) > 0.45);

            // After a restart, the saved ducking value and device name must load again.
            Restart();
            MicSettings saved = Station.Get<MicSettings>(form, "micSettings");
            Assert.Equal(-10f, saved.DuckingDb);
            Assert.Equal("Stand-in Microphone", saved.DeviceName);
        }

        [Fact]
        public void ProcessorOnWithAPresetShapesTheProgrammeOffBypassesItAndTheChoiceSurvivesARestart()
        {
            StartMusic(8);
            long[] on = new long[2], off = new long[2];
            float[] meters = null;
            WithDialog<ProcessorForm>(() => Station.Call(form, "ToggleProcessor", null, EventArgs.Empty), dialog =>
            {
                Station.Get<ComboBox>(dialog, "presets").SelectedItem = "QUARANO LOUD";
                Station.Call(dialog, "SetState", true);
                // Pumping messages lets the processor take effect and the dialog's meters update.
                Pump(1000);
                // Two capture lengths taken 400 ms apart bracket a stretch of processed output.
                // Half the first length is its sample index.
                on[0] = new FileInfo(capture).Length; Pump(400); on[1] = new FileInfo(capture).Length;
                // Each meter bar's Level property is read through reflection.
                meters = ((IEnumerable)Station.Get<Array>(dialog, "bars")).Cast<Control>().Select(bar => (float)bar.GetType().GetProperty("Level").GetValue(bar)).ToArray();
                Station.Call(dialog, "SetState", false);
                Pump(500);
                off[0] = new FileInfo(capture).Length; Pump(400); off[1] = new FileInfo(capture).Length;
                // Left on for the restart; SAVE & CLOSE.
                Station.Call(dialog, "SetState", true);
            });
            Assert.All(meters, level => Assert.True(level > 0.1f, "a processor meter did not move"));
            short[] onAir = ReadCapture();
            // A quarter of the byte difference gives stereo frames. For example, 70,560 bytes make
            // 17,640 frames, or 400 ms.
            double processed = Amplitude(onAir, (int)(on[0] / 2), (int)(on[1] - on[0]) / 4, 440);
            double bypassed = Amplitude(onAir, (int)(off[0] / 2), (int)(off[1] - off[0]) / 4, 440);
            // The processed level must be more than 1.5 dB from 0.5, outside roughly 0.42 to 0.59.
            Assert.True(Math.Abs(20 * Math.Log10(processed / 0.5)) > 1.5, "the processor left the level at " + processed);
            // Bypassed, the tone keeps the deck's limiter level: 0.5 x 0.95.
            Assert.InRange(bypassed, 0.455, 0.49);

            Restart();
            AudioEngine audio = Audio;
            // The processor state and the preset are read from the new form's engine.
            Assert.True(Station.Get<bool>(audio, "processorEnabled"), "the processor was not back on after the restart");
            Assert.Equal("QUARANO LOUD", Station.Get<string>(audio, "processorPreset"));
        }

        private short[] ReadCapture()
        {
            byte[] bytes = File.ReadAllBytes(capture);
            short[] samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
            return samples;
        }

        /// <summary>Which tone leads each 100 ms of the capture, run by run; silence is left out.</summary>
        private static List<Tuple<double, int>> Runs(short[] onAir, params double[] tones)
        {
            List<Tuple<double, int>> runs = new List<Tuple<double, int>>();
            // Each step is Rate / 5 interleaved samples (100 ms), measured over Rate / 10 frames,
            // the same 100 ms.
            for (int start = 0; start + Rate / 5 <= onAir.Length; start += Rate / 5)
            {
                // The tone with the largest amplitude in the step leads it.
                double tone = tones.OrderByDescending(hz => Amplitude(onAir, start, Rate / 10, hz)).First();
                // Steps whose leading tone is below 0.2 are skipped without ending the current
                // run, so the same tone on both sides of a silent gap joins into one run.
                if (Amplitude(onAir, start, Rate / 10, tone) < 0.2) continue;
                // A repeat of the last run's tone lengthens that run by one step.
                if (runs.Count > 0 && runs[runs.Count - 1].Item1 == tone) runs[runs.Count - 1] = Tuple.Create(tone, runs[runs.Count - 1].Item2 + 1);
                else runs.Add(Tuple.Create(tone, 1));
            }
            return runs;
        }

        private static string Describe(IEnumerable<Tuple<double, int>> runs) { return string.Join(", ", runs.Select(run => run.Item1 + " Hz x" + run.Item2)); }

        /// <summary>The amplitude of one frequency in the left channel over a window of frames (Goertzel).</summary>
        private static double Amplitude(short[] samples, int startSample, int frames, double hz)
        {
            // The window must fit whole frames inside the capture.
            Assert.True(startSample >= 0 && startSample + frames * 2 <= samples.Length, "window outside the capture");
            startSample -= startSample % 2;
            double coefficient = 2 * Math.Cos(2 * Math.PI * hz / Rate), s1 = 0, s2 = 0;
            for (int i = 0; i < frames; i++)
            {
                // Only the left sample of each frame, at startSample + i * 2, feeds the filter.
                double s0 = samples[startSample + i * 2] / 32768.0 + coefficient * s1 - s2;
                s2 = s1; s1 = s0;
            }
            // The squared magnitude becomes a sine peak amplitude, so a 0.5 tone measures about
            // 0.5.
            return 2 * Math.Sqrt(Math.Max(0, s1 * s1 + s2 * s2 - coefficient * s1 * s2)) / frames;
        }
    }
}
