/*
 * Runs MainForm handlers that reach out through COM to DirectShow and to an explorer program,
 * using the native library and program that sit beside the tests, and checks what those wrote to
 * their logs. The static constructor loads libole32.so and puts the explorer folder first on PATH
 * before any test runs. Each instance then writes a tone file into its own temp folder, points the
 * two log variables at files there, and starts the form with automatic off; Dispose undoes all of
 * this. Dialogs opened modally by a handler are answered by a timer that is set up before the
 * handler call, because the call only returns once the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using AirRadioDemo.Forms;
using AirRadioDemo.Models;
using Xunit;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// The jobs that reach Windows hosts, run against the stand-ins in stubs/: DirectShow
    /// (libole32.so) for MONITOR, STOP MONITOR and AUDIO SETTINGS, and Explorer
    /// (explorer/explorer.exe) for OPEN LOCATION and EVENT LOG.
    /// </summary>
    public class HostStandInTests : IDisposable
    {
        /// <summary>
        /// This is dlopen from the C library, used here to load a shared object into the process by
        /// its full path.
        /// </summary>
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        /// <summary>
        /// Mono's COM activation calls ole32.dll from mscorlib, so it looks in mscorlib's folder
        /// and then asks for libole32.so by bare name; the start command gives it
        /// LD_LIBRARY_PATH, here the stand-in beside the tests is loaded first so the bare name
        /// finds it. The explorer stand-in goes on PATH.
        /// </summary>
        static HostStandInTests()
        {
            // Mode 2 is RTLD_NOW, so every symbol is resolved at load time. A zero handle means
            // the file could not be loaded, and throwing here fails every test in the class.
            if (dlopen(Path.Combine(Station.Folder, "libole32.so"), 2) == IntPtr.Zero)
                throw new InvalidOperationException("The ole32 stand-in is not beside the tests.");
            // Prepending the folder puts this explorer ahead of any other program of that name on
            // PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Station.Folder, "explorer") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Each test instance gets a new folder name, so runs stay apart; Dispose deletes the
        /// folder recursively.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "airradio-host-" + Guid.NewGuid().ToString("N"));
        private readonly string directShowLog, explorerLog;
        private readonly MainForm form;

        public HostStandInTests()
        {
            directShowLog = Path.Combine(work, "directshow.log");
            explorerLog = Path.Combine(work, "explorer.log");
            // The import finds exactly this one file, and the status text expected later takes its
            // artist and title from the name.
            Station.Tone(Path.Combine(work, "music", "Alpha - One.wav"), 1, 440);
            // These variables name the log files the tests read later. Dispose clears them, so
            // later tests do not inherit them.
            Environment.SetEnvironmentVariable("AIRRADIO_DIRECTSHOW_LOG", directShowLog);
            Environment.SetEnvironmentVariable("AIRRADIO_EXPLORER_LOG", explorerLog);
            form = Station.Start();
            // The private automatic field is set to false before any handler call; the tests then
            // trigger every action themselves.
            Station.Set(form, "automatic", false);
        }

        public void Dispose()
        {
            // Cleanup runs in this order: the form, then the environment, then Station's state,
            // and last the temp folder with everything written into it.
            form.Dispose();
            Environment.SetEnvironmentVariable("AIRRADIO_DIRECTSHOW_LOG", null);
            Environment.SetEnvironmentVariable("AIRRADIO_EXPLORER_LOG", null);
            Station.ClearState();
            Directory.Delete(work, true);
        }

        /// <summary>
        /// This is the text of the private status label, where the handlers report their results.
        /// </summary>
        private string Status { get { return Station.Get<Label>(form, "status").Text; } }

        private Song ImportAndSelect()
        {
            // Imports the music folder into POP with the last flag false, then selects only the
            // first row. The Song returned is the one stored in that row's Tag.
            Station.Call(form, "ImportFiles", Path.Combine(work, "music"), "POP", false);
            DataGridView grid = Station.Get<DataGridView>(form, "libraryGrid");
            grid.ClearSelection();
            grid.Rows[0].Selected = true;
            return (Song)grid.Rows[0].Tag;
        }

        /// <summary>
        /// Acts on the dialog a handler shows, from a timer that ticks inside the dialog's modal
        /// loop; a dialog that does not match within 5 s is cancelled so the test cannot hang.
        /// </summary>
        private void WhenDialogShows(Func<Form, bool> match, Action<Form> act)
        {
            // An interval of 50 ms with a limit of 100 ticks gives the 5 s wait.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            int ticks = 0;
            timer.Tick += delegate
            {
                // The main form is excluded, so match only ever sees other open forms.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form && match(open));
                // While nothing matches and fewer than 100 ticks have passed, the timer keeps
                // waiting. A match or the 100th tick stops it for good.
                if (dialog == null && ++ticks < 100) return;
                timer.Stop();
                // The timer is disposed as well as stopped, so act runs at most once.
                timer.Dispose();
                if (dialog != null) act(dialog);
                else foreach (Form open in Application.OpenForms.Cast<Form>().Where(open => open != form && open.Modal).ToList()) open.DialogResult = DialogResult.Cancel;
            };
            // The timer is started before the handler call, so its ticks run inside the dialog's
            // modal loop.
            timer.Start();
        }

        /// <summary>The lines the explorer stand-in wrote; it runs as its own process.</summary>
        private string[] ExplorerCalls()
        {
            // The explorer program runs as a separate process, so its log may appear late. The
            // loop checks up to 100 times, 50 ms apart. If the log never appears, an empty array
            // is returned and the assertion fails instead of the read throwing.
            for (int i = 0; i < 100 && !File.Exists(explorerLog); i++) Thread.Sleep(50);
            return File.Exists(explorerLog) ? File.ReadAllLines(explorerLog) : new string[0];
        }

        [Fact]
        public void AudioSettingsOpensListsTheStandInDevicesAndSavesAChoice()
        {
            // These are filled inside the timer callback and stay null if the dialog never
            // matched.
            List<string> mainDevices = null, monitorDevices = null;
            WhenDialogShows(dialog => dialog is MonitorSettingsForm, dialog =>
            {
                mainDevices = Station.Get<ComboBox>(dialog, "mainDeviceBox").Items.Cast<object>().Select(item => item.ToString()).ToList();
                ComboBox monitor = Station.Get<ComboBox>(dialog, "monitorDeviceBox");
                monitorDevices = monitor.Items.Cast<object>().Select(item => item.ToString()).ToList();
                // Picks the last monitor device; with only Windows Default listed, that is index
                // 0.
                monitor.SelectedIndex = monitorDevices.Count - 1;
                // The curve is picked by its caption; the saved settings hold it as
                // CLASSIC_LINEAR.
                Station.Get<ComboBox>(dialog, "mixCurveBox").SelectedItem = "CLASSIC LINEAR";
                AllButtons(dialog).First(button => button.Text == "SAVE").PerformClick();
            });

            // This call returns only after the dialog has closed, by which time the timer has
            // answered it.
            Station.Call(form, "OpenMonitorSettings", null, EventArgs.Empty);

            Assert.Equal(new[] { "Windows Default" }, mainDevices);
            Assert.Equal(new[] { "Windows Default" }, monitorDevices);
            MonitorSettings saved = Station.Get<MonitorSettings>(form, "monitorSettings");
            Assert.Equal("CLASSIC_LINEAR", saved.MixCurve);
            // Windows Default is saved as an empty device id.
            Assert.Equal(string.Empty, saved.MonitorDeviceId);
            Assert.Contains("Monitor: Windows Default", Status);
        }

        private static IEnumerable<Button> AllButtons(Control parent)
        {
            // Depth first: a button is yielded, then anything nested in it, then the next sibling.
            foreach (Control child in parent.Controls)
            {
                if (child is Button) yield return (Button)child;
                foreach (Button inner in AllButtons(child)) yield return inner;
            }
        }

        [Fact]
        public void MonitorPlaysTheSelectedSongOnTheChosenDeviceAndStopMonitorStopsIt()
        {
            Song song = ImportAndSelect();

            Station.Call(form, "MonitorSelectedSong", null, EventArgs.Empty);
            // The status ends with the song's artist and title, then the device name.
            Assert.EndsWith("Monitor playing: Alpha - One | Windows Default", Status);

            Station.Call(form, "StopMonitor", null, EventArgs.Empty);
            Assert.EndsWith("Monitor stopped", Status);
            // Each log line is cut after its first space, dropping whatever comes before it, so
            // only the calls themselves are compared.
            string[] calls = File.ReadAllLines(directShowLog).Select(line => line.Substring(line.IndexOf(' ') + 1)).ToArray();
            // The expected calls, in order and each exactly once, are: the file is rendered, the
            // graph runs, then it stops.
            Assert.Equal(new[] { "RenderFile accepted " + song.FileName, "Run: graph stopped -> running", "Stop: graph running -> stopped" }, calls);
        }

        [Fact]
        public void OpenLocationShowsTheSongInExplorer()
        {
            Song song = ImportAndSelect();

            Station.Call(form, "OpenLocation", null, EventArgs.Empty);

            // Explorer receives a single argument: the /select, switch joined to the song's path.
            Assert.Equal(new[] { "/select," + song.FileName }, ExplorerCalls());
            // The form is still open after the handler returns.
            Assert.False(form.IsDisposed);
        }

        [Fact]
        public void EventLogYesOpensTheLogsFolderInExplorer()
        {
            // The dialog is matched by its title and answered Yes by setting DialogResult, which
            // closes a modal dialog.
            WhenDialogShows(dialog => dialog.Text == "EVENT LOG", dialog => dialog.DialogResult = DialogResult.Yes);

            Station.Call(form, "OpenEventLogSettings", null, EventArgs.Empty);

            // Answering Yes opens the Logs folder in the app folder, and that folder exists
            // afterwards.
            string logs = Path.Combine(Station.Folder, "Logs");
            Assert.Equal(new[] { logs }, ExplorerCalls());
            Assert.True(Directory.Exists(logs));
        }
    }
}
