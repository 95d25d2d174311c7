// Tests of LIVE STREAMING and ENCODER ON/OFF: the embedded encoder stand-in feeding a local icecast2 through MainForm's own handlers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AirRadioDemo.Audio;
using AirRadioDemo.Forms;
using AirRadioDemo.Models;
using AirRadioDemo.Services;
using Xunit;
using static AirRadioDemo.Tests.DialogAnswers;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// Every fact gets a fresh instance. The constructor sets up a new MainForm with cleared
    /// station files, a private data folder and a LocalIcecast server, and Dispose tears them down
    /// so nothing carries into the next test.
    /// </summary>
    public class StreamingTests : IDisposable
    {
        private const string Mount = "/studio";
        /// <summary>
        /// A per-instance temporary folder, unique through the GUID, that holds the generated input
        /// tone and the encoder's unpacked files; Dispose deletes it recursively.
        /// </summary>
        private readonly string data = Path.Combine(Path.GetTempPath(), "airradio-streaming-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the prior value of each variable changed through SetEnvironment, so Dispose can
        /// put it back; a variable that was unset is saved as null and is removed again.
        /// </summary>
        private readonly Dictionary<string, string> savedEnvironment = new Dictionary<string, string>();
        private readonly LocalIcecast icecast = new LocalIcecast();
        /// <summary>
        /// A Windows Forms timer, so its Tick runs on the UI thread and fires only while that
        /// thread pumps messages, for example inside a modal dialog's loop.
        /// </summary>
        private readonly Timer watchdog = new Timer { Interval = 20000 };
        private MainForm form;

        public StreamingTests()
        {
            // The encoder unpacks under LocalApplicationData, which Mono takes from XDG_DATA_HOME.
            SetEnvironment("XDG_DATA_HOME", data);
            // At the default 8000 Hz in stereo, the 2-second 440 Hz tone is 16000 frames of 4
            // bytes, or 64000 data bytes; like the other variables, it is set before Station.Start
            // builds the form.
            SetEnvironment("AIRRADIO_WINMM_INPUT", Station.Tone(Path.Combine(data, "input.wav"), 2, 440));
            // A null value removes the variable for the length of the test; Dispose restores
            // whatever was there before.
            SetEnvironment("QUARANO_DISABLE_STREAM_AUTOSTART", null);
            form = Station.Start();
            // A dialog no test answers (an error message) is closed, so a failing test cannot hang.
            watchdog.Tick += delegate
            {
                // ToList takes a copy first, because setting DialogResult ends that form's
                // ShowDialog and changes OpenForms while it would still be enumerated.
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(open => open.Modal).ToList())
                    open.DialogResult = DialogResult.Cancel;
            };
            watchdog.Start();
        }

        public void Dispose()
        {
            watchdog.Dispose();
            // The audio is shut down while the form still exists, and only then are the form and
            // the server disposed.
            Station.Call(form, "ShutdownAudioForExit");
            form.Dispose();
            icecast.Dispose();
            Station.ClearState();
            foreach (KeyValuePair<string, string> variable in savedEnvironment)
                Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            Directory.Delete(data, true);
        }

        private void SetEnvironment(string name, string value)
        {
            savedEnvironment[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        /// <summary>
        /// Read anew from the form's private field on each use, so after the second test replaces
        /// the form it returns the new form's settings.
        /// </summary>
        private BroadcastSettings Settings { get { return Station.Get<BroadcastSettings>(form, "broadcastSettings"); } }

        /// <summary>Runs the action on the first visible dialog of type T once it is open.</summary>
        private static void Answer<T>(Action<T> action) where T : Form
        {
            Answer(open => open is T, open => action((T)open));
        }

        private static void Answer(Func<Form, bool> match, Action<Form> action)
        {
            // Polls every 100 ms on the UI thread; it keeps ticking inside the modal loop of a
            // dialog opened later, which lets the action run while the caller is blocked in
            // ShowDialog.
            Timer timer = new Timer { Interval = 100 };
            Stopwatch clock = Stopwatch.StartNew();
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Visible && match(open));
                // Keeps polling until a match appears or 10 seconds pass; after that the timer is
                // disposed and the action is skipped, leaving any dialog to the watchdog.
                if (dialog == null && clock.ElapsedMilliseconds < 10000) return;
                timer.Dispose();
                if (dialog != null) action(dialog);
            };
            timer.Start();
        }

        private static void Click(Form dialog, string text)
        {
            // Single throws unless exactly one button among the controls from All has this text.
            All(dialog).OfType<Button>().Single(button => button.Text == text).PerformClick();
        }

        private void LiveStreaming()
        {
            // Both answers are queued before OpenLiveStreaming is called, because that call blocks
            // in its dialogs; the message box, matched by class name, gets Yes.
            Answer(open => open.GetType().Name == "MessageBoxForm", notice => notice.DialogResult = DialogResult.Yes);
            Answer<LiveStreamingForm>(dialog =>
            {
                Station.Get<TextBox>(dialog, "host").Text = "127.0.0.1";
                Station.Get<NumericUpDown>(dialog, "port").Value = icecast.Port;
                Station.Get<TextBox>(dialog, "password").Text = LocalIcecast.Password;
                Station.Get<TextBox>(dialog, "mount").Text = Mount;
                Click(dialog, "START LIVE");
            });
            Station.Call(form, "OpenLiveStreaming", (object)null, EventArgs.Empty);
        }

        private void Encoder(string choice)
        {
            Answer<ChoiceSettingsForm>(dialog =>
            {
                Station.Get<ListBox>(dialog, "list").SelectedItem = choice;
                Click(dialog, "SAVE");
            });
            Station.Call(form, "OpenEncoderSettings", (object)null, EventArgs.Empty);
        }

        /// <summary>Field 4 of /proc/PID/stat is the parent; field 3 the state (Z: exited, not reaped).</summary>
        private static string[] Stat(int pid)
        {
            // DirectoryNotFoundException and FileNotFoundException derive from IOException, so a
            // process that has vanished yields null.
            try
            {
                string stat = File.ReadAllText("/proc/" + pid + "/stat");
                // The command name in field 2 sits in parentheses and may hold spaces, so the
                // split starts two characters past the last ')'; index 0 is then the state and
                // index 1 the parent PID.
                return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            }
            catch (IOException) { return null; }
        }

        private static int[] Children(int parent)
        {
            // Scans every numeric /proc entry and keeps only direct children, whose parent field
            // equals the given PID.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit)).Select(int.Parse)
                .Where(pid => { string[] stat = Stat(pid); return stat != null && stat[1] == parent.ToString(); }).ToArray();
        }

        private static bool Alive(int pid)
        {
            string[] stat = Stat(pid);
            return stat != null && stat[0] != "Z";
        }

        /// <summary>MPEG-1 layer III frames at 128 kbps and 48 kHz, one after another.</summary>
        private static void AssertMp3(byte[] stream)
        {
            // 0xFF 0xFB is the MPEG-1 layer III sync with no CRC; masked with 0xFC, 0x94 gives
            // bitrate index 1001 (128 kbps) and sample-rate index 01 (48 kHz), ignoring the
            // padding and private bits.
            int start = Enumerable.Range(0, stream.Length - 4).First(i => stream[i] == 0xFF && stream[i + 1] == 0xFB && (stream[i + 2] & 0xFC) == 0x94);
            for (int at = start, frames = 0; frames < 5; frames++)
            {
                Assert.True(stream[at] == 0xFF && stream[at + 1] == 0xFB && (stream[at + 2] & 0xFC) == 0x94, "frame " + frames + " at " + at);
                // 144 × 128000 / 48000 = 384 bytes per frame, plus one byte when the padding bit
                // (bit 1 of the third byte) is set.
                at += 384 + ((stream[at + 2] >> 1) & 1);
            }
        }

        [Fact]
        public void LiveStreamingFeedsTheLocalServerAndEncoderOffTakesTheSourceAway()
        {
            LiveStreaming();
            Assert.True(LocalIcecast.WaitFor(() => icecast.HasSource(Mount), 15000), icecast.Status());
            Assert.Equal("127.0.0.1", Settings.EncoderHost);
            AssertMp3(icecast.Listen(Mount, 8192));

            // The encoder's PID and its children are captured before switching it OFF, so that
            // afterwards they can be checked for exit.
            int encoder = ((Process)typeof(EmbeddedButtRuntime).GetField("encoderProcess", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Id;
            int[] lame = Children(encoder);
            Assert.NotEmpty(lame);

            Encoder("OFF");
            Assert.False(Settings.EncoderAutoStart);
            Assert.True(LocalIcecast.WaitFor(() => !icecast.HasSource(Mount), 10000), icecast.Status());
            // A zombie counts as exited, so waiting for reaping is not required.
            Assert.True(LocalIcecast.WaitFor(() => !lame.Concat(new[] { encoder }).Any(Alive), 5000));
        }

        [Fact]
        public void WithEncoderAutoStartOnTheNextStartStreamsByItself()
        {
            BroadcastSettings settings = Settings;
            settings.EncoderHost = "127.0.0.1";
            settings.EncoderPort = icecast.Port;
            settings.EncoderPassword = LocalIcecast.Password;
            settings.EncoderMount = Mount;
            Encoder("ON");
            Assert.True(LocalIcecast.WaitFor(() => icecast.HasSource(Mount), 15000), icecast.Status());
            // This mirrors an exit. The source must disappear and the pending saves must finish,
            // so that the next MainForm loads the stored settings.
            Station.Call(form, "ShutdownAudioForExit");
            Assert.True(LocalIcecast.WaitFor(() => !icecast.HasSource(Mount), 10000), icecast.Status());
            Assert.True(Station.Get<LibraryStore>(form, "store").WaitForPendingSaves(10000));
            form.Dispose();

            // Built directly rather than through Station.Start, so the state files saved a moment
            // ago are not cleared.
            form = new MainForm();
            Assert.True(Settings.EncoderAutoStart);
            Assert.Equal(icecast.Port, Settings.EncoderPort);
            form.Show();
            // DoEvents inside the wait pumps the messages the shown form needs for its startup
            // work on this thread.
            Assert.True(LocalIcecast.WaitFor(() => { Application.DoEvents(); return icecast.HasSource(Mount); }, 15000), icecast.Status());
            AssertMp3(icecast.Listen(Mount, 8192));
        }

        [Fact]
        public void TheRelayPlaysTheLiveStreamFromTheLocalServer()
        {
            LiveStreaming();
            Assert.True(LocalIcecast.WaitFor(() => icecast.HasSource(Mount), 15000), icecast.Status());

            Settings.StreamUrl = "http://127.0.0.1:" + icecast.Port + Mount;
            Station.Call(form, "StartBroadcast", (object)null, EventArgs.Empty);
            AudioEngine audio = Station.Get<AudioEngine>(form, "audio");
            // DoEvents lets the UI-thread callbacks of the broadcast start run while waiting for
            // the mode to become "playing".
            Assert.True(LocalIcecast.WaitFor(() => { Application.DoEvents(); return audio.GetMode("BROADCAST") == "playing"; }, 15000), audio.GetMode("BROADCAST"));
        }
    }
}
