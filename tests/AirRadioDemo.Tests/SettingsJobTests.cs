/*
 * Exercises the SETTINGS dialogs and the library upkeep jobs by calling MainForm's private
 * handlers by name through Station. Each test queues the answers for the dialogs a handler will
 * open, runs the handler, and then reads the form's private fields back. Several tests recreate
 * the form with Restart to check that a setting survived a save and reload. Every test instance
 * gets its own folder of generated tones. Dispose undoes the state that outlives a form: the
 * static UI language, the copied station logo and the station's saved files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AirRadioDemo.Models;
using AirRadioDemo.Services;
using Xunit;
using static AirRadioDemo.Tests.DialogAnswers;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// The SETTINGS tiles and the library upkeep dialogs, driven through MainForm's own handlers.
    /// The dialogs a handler opens are answered in order from a timer that ticks inside their
    /// modal loops.
    /// </summary>
    public class SettingsJobTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance, so parallel or repeated runs never share files; Dispose
        /// deletes it recursively.
        /// </summary>
        private readonly string music = Path.Combine(Path.GetTempPath(), "airradio-settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Answers queued with Answer are taken in order, one per dialog opened. Dispose stops it
        /// before the form is disposed.
        /// </summary>
        private readonly DialogAnswers dialogs = new DialogAnswers();
        private MainForm form;

        public SettingsJobTests()
        {
            // One second of silence on each side of the 20 s tone puts Alpha's START and END cues
            // near 1000 and 21000 ms, the ranges the cue scan tests expect.
            Station.Tone(Path.Combine(music, "Alpha - One.wav"), 20, 440, leadSilence: 1, tailSilence: 1);
            Station.Tone(Path.Combine(music, "Beta - Two.wav"), 3, 550);
            // Gamma sits in a subfolder that Import still brings in. The same subfolder serves
            // later as the emergency folder and as the folder that RemoveFolder drops.
            Station.Tone(Path.Combine(music, "sub", "Gamma - Three.wav"), 3, 660);
            form = Station.Start();
            // Tests start with the automatic mode off. The start-mode test turns it on itself.
            Station.Set(form, "automatic", false);
        }

        public void Dispose()
        {
            // Pending saves get up to 5 s before the form goes, so the library file is complete
            // before Station.ClearState runs.
            dialogs.Dispose();
            Store().WaitForPendingSaves(5000);
            form.Dispose();
            // The language is static, so a test that switches to Greek would otherwise leak into
            // the tests after it.
            UiLanguageService.CurrentLanguage = "EN";
            Station.ClearState();
            // SelectStationLogo copies the picture here, and a later form would load it again.
            File.Delete(Path.Combine(Station.Folder, "StationLogo.png"));
            Directory.Delete(music, true);
        }

        private List<Song> Songs { get { return Station.Get<List<Song>>(form, "songs"); } }
        private BindingList<PlaylistTrack> Queue { get { return Station.Get<BindingList<PlaylistTrack>>(form, "queue"); } }
        private SafetySettings Safety { get { return Station.Get<SafetySettings>(form, "safetySettings"); } }
        private Song Song(string title) { return Songs.Single(song => song.Title == title); }
        private LibraryStore Store() { return Station.Get<LibraryStore>(form, "store"); }
        private void Import() { Station.Call(form, "ImportFiles", music, "POP", false); }
        private void Run(string handler) { Station.Call(form, handler, null, EventArgs.Empty); }

        /// <summary>
        /// Deleting the running marker makes the new form see a clean exit, so crash recovery does
        /// not bring a saved queue back. ApplyStartupMode is not called here; tests that need it
        /// call it themselves.
        /// </summary>
        private void Restart()
        {
            Store().WaitForPendingSaves(5000);
            form.Dispose();
            File.Delete(Path.Combine(Station.Folder, "QuaraNo.running"));
            form = new MainForm();
        }

        /// <summary>
        /// Answers a folder browser by setting SelectedPath on the FolderBrowserDialog that Mono's
        /// tree view holds in a private field, then pressing OK.
        /// </summary>
        private static Action<Form> Folder(string path)
        {
            return dialog =>
            {
                // Mono's folder tree knows its dialog; OK returns the dialog's SelectedPath.
                Control tree = All(dialog).First(control => control.GetType().Name == "FolderBrowserTreeView");
                ((FolderBrowserDialog)tree.GetType().GetField("parentDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tree)).SelectedPath = path;
                Press("OK")(dialog);
            };
        }

        /// <summary>
        /// Types into the editable file-name combo, first the folder and then the full path,
        /// pressing Open after each.
        /// </summary>
        private static Action<Form> PickFile(string path)
        {
            return dialog =>
            {
                // The folder is opened first: Mono's dialog starts in the folder it last showed, or
                // on its Desktop where that folder is gone, and refuses a file while it shows a
                // folder that does not exist.
                ComboBox name = All(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown);
                name.Text = Path.GetDirectoryName(path);
                Press("Open")(dialog);
                name.Text = path;
                Press("Open")(dialog);
            };
        }

        /// <summary>
        /// Pumps messages for at most 400 rounds of 25 ms, about 10 s, so dialogs and posted work
        /// can finish. A timeout then fails the assert.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            for (int i = 0; i < 400 && !done(); i++) { Application.DoEvents(); Thread.Sleep(25); }
            Assert.True(done());
        }

        [Fact]
        public void StartAsPlayModeAndButtonLanguageAreSavedAndAppliedAtTheNextStart()
        {
            // AutoDJ is switched on and the mode buttons are refreshed first, so the later colour
            // check shows that saving does not turn it off.
            Station.Set(form, "automatic", true);
            Station.Call(form, "UpdateMode");
            // Opens START AS and picks MANUAL, sets PLAY MODE to AUTO SCAN START/END, sets BUTTON
            // LANGUAGE to GREEK, then SAVE closes the settings window.
            dialogs.Answer(Press("START AS"), Choose("MANUAL"), Press("PLAY MODE"), Choose("AUTO SCAN START/END"),
                Press("BUTTON LANGUAGE"), Choose("GREEK"), Press("SAVE"));
            Run("OpenStartupSettings");
            // An empty queue means every expected dialog really opened.
            Assert.Empty(dialogs.Pending);
            // The Greek SETTINGS caption shows that the language applies before any restart.
            Assert.Contains(All(form).OfType<Button>(), button => button.Text == "ΡΥΘΜΙΣΕΙΣ");
            // Saving the settings repaints the theme; the mode buttons still show AutoDJ on.
            Assert.Equal(Color.Green, Station.Get<Button>(form, "autoButton").BackColor);

            Restart();
            Assert.Equal("MANUAL", Station.Get<string>(form, "startupMode"));
            // The AUTO SCAN START/END choice is stored as the mode "AUTO".
            Assert.Equal("AUTO", Station.Get<AutoDjSettings>(form, "autoDjSettings").AutoCueMode);
            Assert.Equal("EL", Station.Get<string>(form, "buttonLanguage"));
            Assert.Contains(All(form).OfType<Button>(), button => button.Text == "ΡΥΘΜΙΣΕΙΣ");
            // With a saved MANUAL start, ApplyStartupMode turns the automatic mode off even when
            // it was on.
            Station.Set(form, "automatic", true);
            Station.Call(form, "ApplyStartupMode");
            Assert.False(Station.Get<bool>(form, "automatic"));

            dialogs.Answer(Press("BUTTON LANGUAGE"), Choose("ENGLISH"), Press("SAVE"));
            Run("OpenStartupSettings");
            Assert.Contains(All(form).OfType<Button>(), button => button.Text == "SETTINGS");
        }

        [Fact]
        public void PlayModeAllSingleTrackAndSetMusicScansSetCuesAndLevelAndKeepUnsafeResultsWhole()
        {
            // Seventeen seconds of silence before a 2 s tone gives a scan result the code refuses.
            // Late keeps zero cues and a status saying the full song is kept.
            Station.Tone(Path.Combine(music, "Delta - Late.wav"), 2, 330, leadSilence: 17);
            Import();
            // Yes confirms the scan of the whole library. Pump then waits for the scanning flag to
            // drop.
            dialogs.Answer(Press("Yes"));
            Run("AutoCueAllTracks");
            Pump(() => !Station.Get<bool>(form, "autoCueScanning"));
            Song alpha = Song("One"), late = Song("Late");
            // A tolerance of 50 ms on either side of the 1 s lead silence.
            Assert.InRange(alpha.CueStartMilliseconds, 950, 1050);
            Assert.InRange(alpha.CueEndMilliseconds, 20950, 21050);
            Assert.True(alpha.AutoCueScanned && alpha.AudioLevelScanned);
            Assert.Equal(0, late.CueStartMilliseconds);
            Assert.Equal(0, late.CueEndMilliseconds);
            Assert.Contains("KEPT FULL SONG", late.AutoCueStatus);
            DataGridView grid = Station.Get<DataGridView>(form, "libraryGrid");
            // The level scan that runs with the cue scan marks every library row OK.
            Assert.All(grid.Rows.Cast<DataGridViewRow>(), row => Assert.Equal("OK", row.Cells["Level"].Value));

            // Alpha is reset to unscanned, so the single-track scan has work to do and its flag
            // shows when it finishes.
            alpha.CueStartMilliseconds = alpha.CueEndMilliseconds = 0;
            alpha.AutoCueScanned = alpha.AudioLevelScanned = false;
            dialogs.Answer(dialog =>
            {
                ListBox list = All(dialog).OfType<ListBox>().First();
                // Selects the first list entry whose text contains "One", which is Alpha's entry.
                list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(item => item.ToString().Contains("One"));
                Press("SCAN SELECTED TRACK")(dialog);
            });
            Run("AutoCueOneTrack");
            Pump(() => alpha.AutoCueScanned && !Station.Get<bool>(form, "autoCueScanning"));
            Assert.InRange(alpha.CueStartMilliseconds, 950, 1050);

            // SET MUSIC's AUTO CUE SCAN takes the unscanned tracks when nothing is selected.
            Song beta = Song("Two");
            // Beta is reset and the grid selection is cleared, so ManualAutoCue takes the
            // unscanned-track path. Its 3 s tone puts END near 3000 ms.
            beta.AutoCueScanned = beta.AudioLevelScanned = false;
            beta.CueEndMilliseconds = 0;
            grid.ClearSelection();
            dialogs.Answer(Press("OK"));
            Run("ManualAutoCue");
            Pump(() => beta.AutoCueScanned && !Station.Get<bool>(form, "autoCueScanning"));
            Assert.InRange(beta.CueEndMilliseconds, 2950, 3050);
        }

        [Fact]
        public void LicenseShowsThisPcIdAndRefusesAnyKeyWhileTheDemoRuns()
        {
            string pcId = null, status = null;
            // Inside the license dialog: read the PC ID, type a key, try it, read the result from
            // the last label, then close. OK and CANCEL close the dialogs that follow.
            dialogs.Answer(Press("LICENSE"), dialog =>
            {
                Press("FIND MY PC ID")(dialog);
                pcId = All(dialog).OfType<TextBox>().First(box => box.ReadOnly).Text;
                All(dialog).OfType<TextBox>().First(box => !box.ReadOnly).Text = "ABCD-1234-EFGH-5678";
                Press("INSERT LICENSE")(dialog);
                status = All(dialog).OfType<Label>().Last().Text;
                Press("CLOSE")(dialog);
            }, Press("OK"), Press("CANCEL"));
            Run("OpenStartupSettings");
            Assert.Equal(RuntimeGateService.GetMachineCode(), pcId);
            Assert.Equal("LICENSE KEY IS NOT VALID FOR THIS PC", status);
            // The rejected key leaves the stored gate invalid.
            Assert.False(RuntimeGateService.LoadGate().IsValid);
            Assert.True(Station.Get<bool>(form, "licenseActivated"));
        }

        [Fact]
        public void RelinkFolderFindsMovedFilesAndCleanMissingRemovesWhatIsGone()
        {
            Import();
            Song beta = Song("Two"), gamma = Song("Three");
            // Queue entries for Beta and Gamma, plus a spot and its schedule that point at a file
            // that was never written, give CleanMissingSongs one of each kind to remove.
            Queue.Add(new PlaylistTrack { Title = "Two", FileName = beta.FileName, Status = "MANUAL" });
            Queue.Add(new PlaylistTrack { Title = "Three", FileName = gamma.FileName, Status = "MANUAL" });
            string spotFile = Path.Combine(music, "gone-spot.wav");
            Station.Get<List<SpotItem>>(form, "spots").Add(new SpotItem { Id = 7, Title = "Gone", FileName = spotFile, Active = true });
            Station.Get<List<SpotScheduleItem>>(form, "spotSchedules").Add(new SpotScheduleItem { Id = 1, SpotId = 7, FileName = spotFile });
            string moved = Path.Combine(music, "moved");
            Directory.CreateDirectory(moved);
            // Beta moves with its name unchanged, and Gamma is deleted outright, so only Beta can
            // be relinked.
            File.Move(beta.FileName, Path.Combine(moved, "Beta - Two.wav"));
            File.Delete(gamma.FileName);

            // Relinking against the moved folder updates both the library song and its queue
            // entry.
            dialogs.Answer(Folder(moved));
            Run("RelinkMissingSongs");
            Assert.Equal(Path.Combine(moved, "Beta - Two.wav"), beta.FileName);
            Assert.Equal(beta.FileName, Queue.Single(track => track.Title == "Two").FileName);

            // Yes confirms the clean-up. Gamma leaves the library and the queue, and the missing
            // spot and its schedule go as well.
            dialogs.Answer(Press("Yes"));
            Run("CleanMissingSongs");
            Assert.DoesNotContain(gamma, Songs);
            Assert.Equal(new[] { "Two" }, Queue.Select(track => track.Title).ToArray());
            Assert.Empty(Station.Get<List<SpotItem>>(form, "spots"));
            Assert.Empty(Station.Get<List<SpotScheduleItem>>(form, "spotSchedules"));
            // After the restart the saved library holds only Alpha and Beta.
            Restart();
            Assert.Equal(2, Songs.Count);
        }

        [Fact]
        public void QuaraNoFormThemeRecoloursAtOnceIsKeptAndTheStationLogoLoadsAndClears()
        {
            // Picks the second theme in the list, APPLY, then SAVE. The expected back colour
            // matches the OCEAN theme checked after the restart.
            dialogs.Answer(Press("QUARANO FORM"), dialog => { All(dialog).OfType<ListBox>().First().SelectedIndex = 1; Press("APPLY")(dialog); }, Press("SAVE"));
            Run("OpenStartupSettings");
            Assert.Equal(Color.FromArgb(4, 22, 38), form.BackColor);
            // Themes applied directly take effect at once but are not saved. The restart brings
            // back OCEAN, the theme saved through the dialog.
            Station.Call(form, "ApplyQuaraNoFormTheme", "GOLD");
            Assert.Equal(Color.FromArgb(52, 39, 17), form.BackColor);
            Station.Call(form, "ApplyQuaraNoFormTheme", "OCEAN");

            string picture = Path.Combine(music, "logo.png");
            // A blank 40×20 PNG is enough for a logo.
            using (Bitmap bitmap = new Bitmap(40, 20)) bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
            dialogs.Answer(PickFile(picture));
            Run("SelectStationLogo");
            // The chosen picture is copied into the station folder under a fixed name.
            Assert.True(File.Exists(Path.Combine(Station.Folder, "StationLogo.png")));
            // Logo is read by reflection, because the logo box is only known here as a Control.
            Func<Image> logo = () => (Image)Station.Get<Control>(form, "stationLogoBox").GetType().GetProperty("Logo").GetValue(Station.Get<Control>(form, "stationLogoBox"));
            Assert.NotNull(logo());

            Restart();
            Assert.Equal("OCEAN", Station.Get<string>(form, "quaraNoFormTheme"));
            Assert.Equal(Color.FromArgb(4, 22, 38), form.BackColor);
            Assert.NotNull(logo());
            // Clearing removes the picture shown and empties the stored path.
            Run("ClearStationLogo");
            Assert.Null(logo());
            Assert.Equal(string.Empty, Station.Get<string>(form, "stationLogoPath"));
        }

        [Fact]
        public void HealthCheckReportsTheStationAndColoursTheButton()
        {
            Import();
            // One song whose file is missing, and one second entry for Alpha's file, give counts
            // of 1 each. The sub folder holds a WAV, so the emergency folder reads READY.
            Songs.Add(new Song { Artist = "Lost", Title = "Gone", Category = "POP", FileName = Path.Combine(music, "lost.wav") });
            Songs.Add(new Song { Artist = "Alpha", Title = "Again", Category = "POP", FileName = Song("One").FileName });
            Safety.EmergencyMusicFolder = Path.Combine(music, "sub");
            string report = null;
            int reportTop = 0, bannerBottom = -1;
            // Yes starts the check. The report dialog's text, its top edge and the banner's bottom
            // edge are then captured before CLOSE.
            dialogs.Answer(Press("Yes"), dialog =>
            {
                TextBox box = All(dialog).OfType<TextBox>().First();
                report = box.Text;
                reportTop = box.Top;
                bannerBottom = All(dialog).OfType<Label>().First().Bottom;
                Press("CLOSE")(dialog);
            });
            Run("OpenStationHealthCheck");
            Pump(() => report != null);
            // The report starts below the banner, not under it.
            Assert.Equal(bannerBottom, reportTop);
            foreach (string line in new[] { "Missing music files: 1", "Duplicate file entries: 1", "Emergency folder: READY", "Streaming settings:", "Free disk space:", "Pending START/END scan:", "Suspicious START/END points:" })
                Assert.Contains(line, report);
            // The button takes this orange while the check finds problems.
            Assert.Equal(Color.FromArgb(238, 161, 64), Station.Get<Button>(form, "healthButton").BackColor);
        }

        [Fact]
        public void EmergencyFolderLufsCrashRecoveryAndEventLogSaveTheirSettings()
        {
            Import();
            // Choose the sub folder, then acknowledge with OK. LUFS set to OFF clears
            // LufsNormalizationEnabled, and one OK toggles crash recovery off from its default on.
            dialogs.Answer(Folder(Path.Combine(music, "sub")), Press("OK"));
            Run("OpenEmergencyMusicFolder");
            dialogs.Answer(Choose("OFF"), Press("OK"));
            Run("ToggleLufsLevel");
            Assert.Equal("OFF", Station.Get<MonitorSettings>(form, "monitorSettings").AutoLevelMode);
            dialogs.Answer(Press("OK"));
            Run("ToggleCrashRecovery");

            // Events go to a monthly file named by year and month.
            string log = Path.Combine(Station.Folder, "Logs", "QuaraNo-events-" + DateTime.Now.ToString("yyyy-MM") + ".log");
            Station.Call(form, "SkipUnavailableTrack", new PlaylistTrack { FileName = Song("One").FileName });
            Assert.Contains("SKIP", File.ReadAllText(log));
            // No turns the event log off. A later skip then writes no file at all.
            dialogs.Answer(Press("No"));
            Run("OpenEventLogSettings");
            File.Delete(log);
            Station.Call(form, "SkipUnavailableTrack", new PlaylistTrack { FileName = Song("Two").FileName });
            Assert.False(File.Exists(log));

            // All four settings come back the same from the saved file.
            Restart();
            Assert.Equal(Path.Combine(music, "sub"), Safety.EmergencyMusicFolder);
            Assert.False(Safety.LufsNormalizationEnabled);
            Assert.False(Safety.CrashRecovery);
            Assert.False(Safety.EventLogEnabled);
        }

        [Fact]
        public void AutomaticBackupBacksUpTogglesAndStagesTheDayBeforeForTheNextStart()
        {
            Import();
            string backups = Path.Combine(Station.Folder, "Backups");
            // No, then OK: this first visit writes today's backup of the library.
            dialogs.Answer(Press("No"), Press("OK"));
            Run("OpenAutomaticBackup");
            string today = Path.Combine(backups, "AirRadioLibrary-" + DateTime.Now.ToString("yyyy-MM-dd") + ".xml");
            Assert.Contains("Alpha", File.ReadAllText(today));

            string yesterday = Path.Combine(backups, "AirRadioLibrary-" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") + ".xml");
            // A backup dated the day before, with the saved theme changed to GOLD and its write
            // time moved back a day, so it can be told apart when restored.
            File.WriteAllText(yesterday, File.ReadAllText(today).Replace("<QuaraNoFormTheme>ORIGINAL<", "<QuaraNoFormTheme>GOLD<"));
            File.SetLastWriteTime(yesterday, DateTime.Now.AddDays(-1));
            // Closed with the window button, the box stages nothing; CANCEL asks once more.
            Action<Form> close = box => box.DialogResult = DialogResult.Cancel;
            dialogs.Answer(close, close);
            Run("OpenAutomaticBackup");
            Assert.False(File.Exists(Path.Combine(Station.Folder, "AirRadioLibrary.restore.xml")));
            // Cancel asks once more, Yes agrees, and OK acknowledges, which stages the restore
            // file.
            dialogs.Answer(Press("Cancel"), Press("Yes"), Press("OK"));
            Run("OpenAutomaticBackup");
            Assert.True(File.Exists(Path.Combine(Station.Folder, "AirRadioLibrary.restore.xml")));

            // Yes turns the daily backup off. The staged file still holds it on, as the check
            // after the restore shows.
            dialogs.Answer(Press("Yes"));
            Run("OpenAutomaticBackup");
            Assert.False(Safety.AutomaticDailyBackup);

            Store().WaitForPendingSaves(5000);
            form.Dispose();
            File.Delete(Path.Combine(Station.Folder, "QuaraNo.running"));
            // Runs the staged restore as a start of the program would, before the new form loads.
            // It applies the day-before copy and removes the staged file.
            Station.Call(typeof(MainForm).Assembly.GetType("AirRadioDemo.Program"), "ApplyStagedRestore");
            form = new MainForm();
            Assert.Equal("GOLD", Station.Get<string>(form, "quaraNoFormTheme"));
            Assert.True(Safety.AutomaticDailyBackup);
            Assert.False(File.Exists(Path.Combine(Station.Folder, "AirRadioLibrary.restore.xml")));
        }

        [Fact]
        public void RemoveFolderReloadAllAndColumnSortsShapeTheLibrary()
        {
            Import();
            Song gamma = Song("Three");
            Queue.Add(new PlaylistTrack { Title = "Three", FileName = gamma.FileName, Status = "MANUAL" });
            // Dropping the sub folder takes Gamma out of the library and the queue but leaves the
            // file on disk.
            dialogs.Answer(Folder(Path.Combine(music, "sub")), Press("Yes"));
            Run("RemoveFolder");
            Assert.DoesNotContain(gamma, Songs);
            Assert.Empty(Queue);
            Assert.True(File.Exists(gamma.FileName));

            DataGridView grid = Station.Get<DataGridView>(form, "libraryGrid");
            Func<string[]> titles = () => grid.Rows.Cast<DataGridViewRow>().Select(row => ((Song)row.Tag).Title).ToArray();
            // A left click on the header of column 1 (row -1). The first click sorts titles
            // ascending, and a second click reverses them.
            DataGridViewCellMouseEventArgs title = new DataGridViewCellMouseEventArgs(1, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Station.Call(form, "LibraryHeaderMouseClick", grid, title);
            Assert.Equal(new[] { "One", "Two" }, titles());
            Station.Call(form, "LibraryHeaderMouseClick", grid, title);
            Assert.Equal(new[] { "Two", "One" }, titles());

            // Reload all clears the search text and returns the sort to Artist, which puts Alpha
            // before Beta.
            Station.Get<TextBox>(form, "search").Text = "beta";
            Run("ReloadAllLibrary");
            Assert.Equal(string.Empty, Station.Get<TextBox>(form, "search").Text);
            Assert.Equal("Artist", Station.Get<string>(form, "librarySort"));
            Assert.Equal(new[] { "One", "Two" }, titles());
        }
    }
}
