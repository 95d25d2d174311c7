// Tests of the stream relay: START STREAM, STOP STREAM, TEST STREAM, schedule slots, a lost mount and START AS BROADCAST,
// through MainForm's own handlers and timer tick, against a local icecast2 fed with an MP3 tone by a paced source client.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AirRadioDemo.Audio;
using AirRadioDemo.Models;
using AirRadioDemo.Services;
using Xunit;
using static AirRadioDemo.Tests.DialogAnswers;

namespace AirRadioDemo.Tests
{
    public class RelayJobTests : IDisposable
    {
        private const string Mount = "/relay";
        private readonly string folder = Path.Combine(Path.GetTempPath(), "airradio-relay-" + Guid.NewGuid().ToString("N"));
        private readonly string capture;
        private readonly LocalIcecast icecast = new LocalIcecast();
        private readonly DialogAnswers dialogs = new DialogAnswers();
        private readonly List<string> messages = new List<string>();
        private ToneSource source;
        private MainForm form;

        public RelayJobTests()
        {
            Directory.CreateDirectory(folder);
            capture = Path.Combine(folder, "on-air.raw");
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_CAPTURE", capture);
            foreach (string name in new[] { "Alpha - One", "Beta - Two", "Gamma - Three" })
                Station.Tone(Path.Combine(folder, "music", name + ".wav"), 30, 440);
            form = Station.Start();
            Station.Call(form, "ImportFiles", Path.Combine(folder, "music"), "POP", false);
        }

        public void Dispose()
        {
            dialogs.Dispose();
            Station.Call(form, "ShutdownAudioForExit");
            form.Dispose();
            if (source != null) source.Dispose();
            icecast.Dispose();
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_CAPTURE", null);
            Station.ClearState();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private string Url { get { return "http://127.0.0.1:" + icecast.Port + Mount; } }
        private BroadcastSettings Settings { get { return Station.Get<BroadcastSettings>(form, "broadcastSettings"); } }
        private AudioEngine Audio { get { return Station.Get<AudioEngine>(form, "audio"); } }
        private string Status { get { return Station.Get<Label>(form, "status").Text + " / player " + Audio.GetMode("BROADCAST"); } }
        private string Button { get { return Station.Get<Button>(form, "broadcastStartButton").Text; } }
        private bool Flag(string name) { return Station.Get<bool>(form, name); }
        private void Run(string handler) { Station.Call(form, handler, null, EventArgs.Empty); }

        /// <summary>The relay is on air: broadcasting, past buffering, the player playing at full volume.</summary>
        private bool Live { get { return Flag("broadcasting") && !Flag("broadcastWaitingForAudio") && Audio.IsPlaying("BROADCAST"); } }

        private bool MusicOnAir
        {
            get
            {
                string deck = Station.Get<string>(form, "activeDeck");
                return !Flag("broadcasting") && !string.IsNullOrEmpty(deck) && Audio.IsPlaying(deck);
            }
        }

        private bool TickUntil(Func<bool> condition, double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Station.Call(form, "TimerTick", null, EventArgs.Empty);
                if (condition()) return true;
                Thread.Sleep(40);
                Application.DoEvents();
            }
            return condition();
        }

        /// <summary>The main pitch of each quarter second captured while ticking for the given time (0 where quiet).</summary>
        private int[] Heard(double seconds)
        {
            long from = File.Exists(capture) ? new FileInfo(capture).Length : 0;
            TickUntil(() => false, seconds);
            return Station.Pitches(capture, from, 0.05);
        }

        /// <summary>Most of what went on air over the time was the pitch, and nothing was the other.</summary>
        private void AssertHeard(int pitch, int not, double seconds)
        {
            // The first half second still holds what the bus sent before, on its way through the sound card.
            int[] heard = Heard(seconds).Skip(2).ToArray();
            string text = string.Join(",", heard);
            Assert.True(heard.Count(p => p == pitch) >= heard.Length * 2 / 3, "pitches " + text);
            Assert.DoesNotContain(not, heard);
        }

        private void StartSource(double lead = 2)
        {
            if (source != null) source.Dispose();
            source = new ToneSource(icecast.Port, Mount, folder, lead);
            Assert.True(LocalIcecast.WaitFor(() => icecast.HasSource(Mount), 10000), icecast.Status());
        }

        #region Dialogs

        /// <summary>Types the URL into BROADCAST SETTINGS and presses TEST STREAM.</summary>
        private static Action<Form> TestStream(string url)
        {
            return dialog => { Station.Get<TextBox>(dialog, "urlBox").Text = url; Press("TEST STREAM")(dialog); };
        }

        /// <summary>Notes the message box's text and closes it.</summary>
        private Action<Form> Note()
        {
            return box => { messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box)); box.DialogResult = DialogResult.OK; };
        }

        #endregion

        [Fact]
        public void TestStreamAnswersOkForALiveMountAndFailsForAPortNothingListensOn()
        {
            StartSource();
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int deadPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            dialogs.Answer(TestStream(Url), Note(), TestStream("http://127.0.0.1:" + deadPort + Mount), Note(), dialog => { Station.Get<TextBox>(dialog, "urlBox").Text = Url; Press("SAVE")(dialog); });
            Stopwatch clock = Stopwatch.StartNew();
            Run("OpenBroadcastSettings");
            Assert.Empty(dialogs.Pending);
            Assert.True(clock.Elapsed.TotalSeconds < 12, "TEST STREAM took " + clock.Elapsed);
            Assert.Equal(new[] { "Stream responded successfully.", "The stream did not respond. Check the URL or internet connection." }, messages);
            Assert.Equal(Url, Settings.StreamUrl);
        }

        [Fact]
        public void StartStreamPutsTheToneOnAirAndStopStreamHandsBackToAutoPilot()
        {
            // Sent just in real time, the stream takes a second to buffer, while auto pilot (its
            // queue free to refill) keeps music on air.
            StartSource(0);
            Settings.StreamUrl = Url;
            Settings.StreamName = "Relay Test";
            Station.Set(form, "nextAutoQueueRefillAt", DateTime.MinValue);
            Run("StartBroadcast");
            Assert.True(TickUntil(() => Audio.IsPlaying("BROADCAST"), 10), "no stream: " + Status);
            object relay = Station.Get<object>(Audio, "rebroadcast");
            Assert.True(TickUntil(() => Live, 5), "not live: " + Status);
            Assert.Contains("BROADCAST LIVE - Relay Test", Station.Get<Label>(form, "status").Text);
            Assert.Contains(Button, new[] { "BROADCAST ON AIR", "AUDIO LIVE" });
            AssertHeard(1000, 440, 2);
            // The music that filled the buffering left nothing queued to play over the relay.
            Assert.NotNull(Station.Get<PlaylistTrack>(form, "currentTrack"));
            Assert.Empty(Station.Get<System.ComponentModel.BindingList<PlaylistTrack>>(form, "queue"));
            Assert.Same(relay, Station.Get<object>(Audio, "rebroadcast"));

            // STOP STREAM: auto pilot takes the air back and the stream stays loaded, silent.
            Run("StartMyStation");
            Assert.Contains("AUTO RELIEF 28 - REBROADCAST STOP", Status);
            Assert.True(Flag("automatic") && !Flag("broadcasting") && !Flag("broadcastRequested"));
            Assert.True(TickUntil(() => MusicOnAir, 5), "no music after STOP STREAM: " + Status);
            AssertHeard(440, 1000, 2);
            Assert.Contains(Button, new[] { "STREAM READY", "HOT STANDBY", "STREAM WARMUP" });
        }

        [Fact]
        public void AScheduleSlotCoveringNowStartsTheRelayAndItsEndHandsBackToAutoPilot()
        {
            StartSource();
            DateTime now = DateTime.Now;
            dialogs.Answer(dialog =>
            {
                Station.Get<TextBox>(dialog, "urlBox").Text = Url;
                Station.Get<CheckBox>(dialog, "scheduleBox").Checked = true;
                Station.Get<DateTimePicker>(dialog, "startTimePicker").Value = now.AddMinutes(-2);
                Station.Get<DateTimePicker>(dialog, "endTimePicker").Value = now.AddMinutes(3);
                Press("ADD SLOT")(dialog);
                // A MONDAY slot, sorted first by a DAY header click, is the one REMOVE SLOT takes.
                Station.Get<ComboBox>(dialog, "dayBox").SelectedItem = "MONDAY";
                Press("ADD SLOT")(dialog);
                DataGridView grid = Station.Get<DataGridView>(dialog, "scheduleGrid");
                grid.Sort(grid.Columns[0], System.ComponentModel.ListSortDirection.Descending);
                grid.CurrentCell = grid.Rows[0].Cells[0];
                Press("REMOVE SLOT")(dialog);
                Press("SAVE")(dialog);
            });
            Run("OpenBroadcastSettings");
            Assert.Empty(dialogs.Pending);
            BroadcastScheduleSlot slot = Settings.ScheduleSlots.Single();
            Assert.Equal("EVERY DAY", slot.Day);
            Assert.True(Settings.UseSchedule);
            Assert.True(TickUntil(() => Live, 10), "the slot did not go live: " + Status);
            Assert.True(Flag("broadcastScheduleControlled"));
            AssertHeard(1000, 440, 1.5);

            // The slot's end: the next tick hands back to auto pilot.
            slot.StartTime = now.AddMinutes(-3).ToString("HH:mm");
            slot.EndTime = now.AddMinutes(-1).ToString("HH:mm");
            Assert.True(TickUntil(() => !Flag("broadcasting"), 2), Status);
            // Not a lost stream: no retry is kept (the status text may already be the next track's).
            Assert.False(Flag("broadcastRequested") || Flag("broadcastFallbackToAuto"));
            Assert.True(TickUntil(() => MusicOnAir, 5), "no music after the slot: " + Status);
            AssertHeard(440, 1000, 1.5);

            // A slot covering now again: the timer starts the relay by itself.
            slot.StartTime = now.AddMinutes(-2).ToString("HH:mm");
            slot.EndTime = now.AddMinutes(3).ToString("HH:mm");
            Assert.True(TickUntil(() => Live, 10), "the timer did not start the slot: " + Status);
            Assert.True(Flag("broadcastRequested") && Flag("broadcastScheduleControlled"));
        }

        [Fact]
        public void AMountThatGoesAwayFallsBackToAutoPilotAndIsRetried()
        {
            StartSource();
            Settings.StreamUrl = Url;
            Run("StartBroadcast");
            Assert.True(TickUntil(() => Live, 10), "not live: " + Status);

            // The source leaves: once the buffer has played out, the relay falls back to auto
            // pilot and keeps the request for a retry 15 s later (the 8 s start grace is skipped).
            source.Dispose();
            source = null;
            Station.Set(form, "broadcastLastStart", DateTime.Now.AddSeconds(-8));
            Assert.True(TickUntil(() => Flag("broadcastFallbackToAuto"), 12), "no fallback: " + Status);
            // The next track may already have said "ON AIR" in the same tick; the prefix stays.
            Assert.StartsWith("AUTO RELIEF 28 | ", Status);
            Assert.True(Flag("broadcastRequested") && !Flag("broadcasting"));
            DateTime retryAt = Station.Get<DateTime>(form, "broadcastRetryAt");
            Assert.InRange((retryAt - DateTime.Now).TotalSeconds, 13, 15.5);
            Assert.True(TickUntil(() => MusicOnAir, 5), "no music in the fallback: " + Status);
            Assert.Contains(Button, new[] { "BROADCAST RETRY", "AUTO RELIEF 28" });

            // The mount is back: the silent standby picks it up, and at the retry time (brought
            // forward) the relay goes live again.
            StartSource();
            Assert.True(TickUntil(() => Audio.IsPlaying("BROADCAST"), 10), "the standby did not reconnect: " + Status);
            Assert.False(Flag("broadcasting"));
            Station.Set(form, "broadcastRetryAt", DateTime.Now);
            Assert.True(TickUntil(() => Live, 10), "the retry did not go live: " + Status);
            AssertHeard(1000, 440, 1.5);
        }

        [Fact]
        public void StartAsBroadcastGoesLiveAtTheNextStart()
        {
            StartSource();
            Settings.StreamUrl = Url;
            dialogs.Answer(Press("START AS"), Choose("BROADCAST"), Press("SAVE"));
            Run("OpenStartupSettings");
            Assert.Empty(dialogs.Pending);
            Assert.Equal("BROADCAST", Station.Get<string>(form, "startupMode"));

            Station.Call(form, "ShutdownAudioForExit");
            Assert.True(Station.Get<LibraryStore>(form, "store").WaitForPendingSaves(5000));
            form.Dispose();
            File.Delete(Path.Combine(Station.Folder, "QuaraNo.running"));
            form = new MainForm();
            form.Show();
            Assert.True(TickUntil(() => Live, 10), "START AS BROADCAST did not go live: " + Status);
            Assert.True(Flag("broadcastRequested"));
            AssertHeard(1000, 440, 1.5);
        }

        /// <summary>
        /// An Icecast source client: HTTP PUT of a 1 kHz MP3 tone (made once with lame), sent at its
        /// 128 kbps in real time, the lead in seconds ahead, looped until disposed.
        /// </summary>
        private sealed class ToneSource : IDisposable
        {
            private static byte[] mp3;
            private readonly TcpClient client;
            private readonly Thread thread;
            private volatile bool stopped;

            public ToneSource(int port, string mount, string folder, double lead)
            {
                if (mp3 == null)
                {
                    string wav = Station.Tone(Path.Combine(folder, "tone.wav"), 10, 1000, 0.5, 44100);
                    using (Process lame = Process.Start(new ProcessStartInfo("lame", "-t -b 128 --cbr --quiet \"" + wav + "\" \"" + wav + ".mp3\"") { UseShellExecute = false }))
                        Assert.True(lame.WaitForExit(20000));
                    mp3 = File.ReadAllBytes(wav + ".mp3");
                }
                client = new TcpClient("127.0.0.1", port);
                NetworkStream network = client.GetStream();
                string credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes("source:" + LocalIcecast.Password));
                byte[] head = Encoding.ASCII.GetBytes("PUT " + mount + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nAuthorization: Basic " + credentials +
                    "\r\nContent-Type: audio/mpeg\r\nIce-Name: tone\r\nIce-Public: 0\r\n\r\n");
                network.Write(head, 0, head.Length);
                network.ReadTimeout = 5000;
                StringBuilder status = new StringBuilder();
                for (int b; (b = network.ReadByte()) >= 0 && b != '\n';) status.Append((char)b);
                Assert.Contains(" 200", status.ToString());
                thread = new Thread(() => Feed(network, lead)) { IsBackground = true };
                thread.Start();
            }

            private void Feed(NetworkStream network, double lead)
            {
                Stopwatch clock = Stopwatch.StartNew();
                long sent = 0;
                int at = 0;
                try
                {
                    while (!stopped)
                    {
                        for (long due = (long)(16000 * (clock.Elapsed.TotalSeconds + lead)); sent < due; )
                        {
                            int count = Math.Min(4096, mp3.Length - at);
                            network.Write(mp3, at, count);
                            at = (at + count) % mp3.Length;
                            sent += count;
                        }
                        Thread.Sleep(50);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }

            public void Dispose()
            {
                stopped = true;
                client.Close();
                thread.Join(2000);
            }
        }
    }
}
