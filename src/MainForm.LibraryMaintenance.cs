/*
 * Library maintenance for the main form: it relinks songs to files, drops tracks and categories,
 * opens the monitor, commercial, schedule and program dialogs, and runs auto cue and level scans.
 * Removal goes in a fixed order: decks playing the files are released first, then matching queue
 * entries and library songs are removed, and then the library is saved and the grids refreshed.
 * Auto cue work comes from manual, all-tracks or single-track triggers and goes through
 * StartAutoCueScan. That method removes duplicate files, scans on a BackgroundWorker thread and
 * applies each result on the form's thread. The autoCueScanning flag lets only one scan run at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AirRadioDemo.Audio;
using AirRadioDemo.Models;
using AirRadioDemo.Services;

namespace AirRadioDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Adds a file to the candidate list for a key in the relink index. Keys that are blank or
        /// end with the separator are ignored; for example "file|" with an empty name part never
        /// becomes a key. The list is created the first time a key is seen.
        /// </summary>
        private static void AddRelinkCandidate(Dictionary<string, List<string>> index, string key, string file)
        {
            if (string.IsNullOrWhiteSpace(key) || key.EndsWith("|", StringComparison.OrdinalIgnoreCase)) return;
            List<string> candidates;
            if (!index.TryGetValue(key, out candidates))
            {
                candidates = new List<string>();
                index[key] = candidates;
            }

            // Duplicates are detected by normalized path, ignoring case, so two spellings of the
            // same file add only one candidate. Each check rescans the list, so the cost grows
            // with the list length.
            var normalized = MusicImportService.NormalizePath(file);
            if (!candidates.Any(existing => string.Equals(MusicImportService.NormalizePath(existing), normalized, StringComparison.OrdinalIgnoreCase)))
            {
                candidates.Add(file);
            }
        }

        /// <summary>
        /// Tries three keys in a fixed order: artist plus title, then file name, then title alone.
        /// It returns a file only when the current key has exactly one candidate that is not
        /// already in usedFiles. If a key has no candidates, or two or more, the next key is tried.
        /// For example, two unused files under the track key fall through to the file-name key. The
        /// method returns null when no key is unambiguous.
        /// </summary>
        private string FindRelinkMatch(Song song, Dictionary<string, List<string>> index, HashSet<string> usedFiles)
        {
            var keyVariants = new[]
            {
                "track|" + TrackTitleKey(song.Artist, song.Title),
                "file|" + FileNameKey(song.FileName),
                "title|" + NormalizeTitleText(song.Title)
            };

            foreach (var key in keyVariants)
            {
                List<string> candidates;
                if (!index.TryGetValue(key, out candidates)) continue;
                // usedFiles is checked against normalized paths, while Distinct compares the raw
                // strings ignoring case. Candidates that differ only in letter case therefore
                // count as one.
                var available = candidates
                    .Where(file => !usedFiles.Contains(MusicImportService.NormalizePath(file)))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (available.Count == 1) return available[0];
            }

            return null;
        }

        /// <summary>
        /// Applies a song's new file and cue data to both the queue and the history, so entries
        /// already scheduled follow a relinked or rescanned song.
        /// </summary>
        private void UpdateTrackFileReferences(Song song, string oldFile)
        {
            UpdateTrackFileReferences(queue == null ? null : queue.Cast<PlaylistTrack>(), song, oldFile);
            UpdateTrackFileReferences(history, song, oldFile);
        }

        /// <summary>
        /// A track matches if its normalized path equals the old file, or if its artist and title
        /// key equals the song's key. An empty old path or an empty key disables that test, so
        /// blank values never match each other. Spot tracks are never changed.
        /// </summary>
        private void UpdateTrackFileReferences(IEnumerable<PlaylistTrack> tracks, Song song, string oldFile)
        {
            if (tracks == null || song == null) return;
            var oldNormalized = MusicImportService.NormalizePath(oldFile);
            var key = TrackTitleKey(song.Artist, song.Title);

            foreach (var track in tracks)
            {
                if (track == null || IsSpotTrack(track)) continue;
                var sameFile = !string.IsNullOrWhiteSpace(oldNormalized) && string.Equals(MusicImportService.NormalizePath(track.FileName), oldNormalized, StringComparison.OrdinalIgnoreCase);
                var sameTitle = !string.IsNullOrWhiteSpace(key) && string.Equals(TrackTitleKey(track.Artist, track.Title), key, StringComparison.OrdinalIgnoreCase);
                if (!sameFile && !sameTitle) continue;
                // The file name, duration and both cue points are copied together, so a matched
                // track never keeps the old duration with the new cues.
                track.FileName = song.FileName;
                track.Duration = song.Duration;
                track.CueStartMilliseconds = song.CueStartMilliseconds;
                track.CueEndMilliseconds = song.CueEndMilliseconds;
            }
        }

        /// <summary>
        /// Keys on the file name without folder or extension. If Path rejects the string, the raw
        /// string is normalized instead, so bad input still yields a key and no exception.
        /// </summary>
        private static string FileNameKey(string fileName)
        {
            try { return NormalizeTitleText(Path.GetFileNameWithoutExtension(fileName)); }
            catch { return NormalizeTitleText(fileName); }
        }

        /// <summary>
        /// Returns the full path with exactly one trailing separator. For example, "C:\Music\" and
        /// "C:\Music" both give "C:\Music\". A prefix test on this value then does not match a
        /// sibling such as "C:\Music2".
        /// </summary>
        private string NormalizeFolderPath(string folder)
        {
            var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The folder is used as a plain prefix that ignores case, so it should be in the
        /// NormalizeFolderPath form. Blank names and paths that GetFullPath rejects count as
        /// outside the folder.
        /// </summary>
        private bool IsFileInsideFolder(string fileName, string folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fileName)) return false;
                var full = Path.GetFullPath(fileName);
                return full.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stops and closes any deck whose loaded song, or whose current track on that player, is
        /// one of the given files, and clears that deck's label. This runs before the files are
        /// dropped from the library.
        /// </summary>
        private void ReleaseAudioReferencesForFiles(IEnumerable<string> fileNames)
        {
            var files = BuildNormalizedFileSet(fileNames);
            if (files.Count == 0) return;

            // Set only when the deck that was released is the active deck, so releasing just the
            // idle deck leaves playback state alone.
            bool stopUsed = false;
            if (IsSongFileInSet(loadedA, files) || IsTrackFileInSet(currentTrack, files, "A"))
            {
                // Errors from the audio engine are swallowed so that one deck failing does not
                // stop the other deck or the state reset below.
                try { audio.Stop("A"); audio.ClosePlayer("A"); } catch { }
                loadedA = null;
                if (songA != null) songA.Text = "No track loaded";
                if (string.Equals(activeDeck, "A", StringComparison.OrdinalIgnoreCase)) stopUsed = true;
            }

            if (IsSongFileInSet(loadedB, files) || IsTrackFileInSet(currentTrack, files, "B"))
            {
                try { audio.Stop("B"); audio.ClosePlayer("B"); } catch { }
                loadedB = null;
                if (songB != null) songB.Text = "No track loaded";
                if (string.Equals(activeDeck, "B", StringComparison.OrdinalIgnoreCase)) stopUsed = true;
            }

            // The current track is cleared whatever player it is on. The two checks above only
            // look at decks A and B.
            if (IsTrackFileInSet(currentTrack, files, null))
            {
                currentTrack = null;
                currentTrackStartedAt = DateTime.MinValue;
            }

            // With the active deck released, playback state is reset: no active deck, deck A next,
            // any crossfade stopped, and the auto watchdog restarted.
            if (stopUsed)
            {
                activeDeck = null;
                nextDeck = "A";
                fading = false;
                if (fadeTimer != null) fadeTimer.Stop();
                ResetAutoWatchdog();
            }
        }

        /// <summary>
        /// Walks the queue from the end so that RemoveAt does not shift entries that have not been
        /// visited yet. Returns how many entries were removed, and 0 for an empty set or no queue.
        /// </summary>
        private int RemoveQueueTracksForFiles(IEnumerable<string> fileNames)
        {
            var files = BuildNormalizedFileSet(fileNames);
            if (files.Count == 0 || queue == null) return 0;
            var removed = 0;
            for (var i = queue.Count - 1; i >= 0; i--)
            {
                if (!IsTrackFileInSet(queue[i], files, null)) continue;
                queue.RemoveAt(i);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Builds a set of normalized paths that ignores case. Entries that normalize to blank are
        /// left out, so a null or empty input gives an empty set, and callers treat that as nothing
        /// to do.
        /// </summary>
        private static HashSet<string> BuildNormalizedFileSet(IEnumerable<string> fileNames)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (fileNames == null) return result;
            foreach (var fileName in fileNames)
            {
                var normalized = MusicImportService.NormalizePath(fileName);
                if (!string.IsNullOrWhiteSpace(normalized)) result.Add(normalized);
            }
            return result;
        }

        private static bool IsSongFileInSet(Song song, ISet<string> files)
        {
            return song != null && files != null && files.Contains(MusicImportService.NormalizePath(song.FileName));
        }

        /// <summary>
        /// A null or blank player matches a track on any player. Otherwise only tracks whose Player
        /// equals the given player, ignoring case, are checked.
        /// </summary>
        private static bool IsTrackFileInSet(PlaylistTrack track, ISet<string> files, string player)
        {
            if (track == null || files == null) return false;
            if (!string.IsNullOrWhiteSpace(player) && !string.Equals(track.Player, player, StringComparison.OrdinalIgnoreCase)) return false;
            return files.Contains(MusicImportService.NormalizePath(track.FileName));
        }

        /// <summary>
        /// Order matters here. Decks are released and queue entries removed while the songs are
        /// still known, and only then are they taken out of the library and saved. The queue is
        /// renumbered after the removals so its positions have no gaps.
        /// </summary>
        private void RemoveSelectedTracks()
        {
            var selected = SelectedSongs().ToList();
            if (selected.Count == 0) return;

            var removedFiles = selected.Select(song => song.FileName).ToList();
            ReleaseAudioReferencesForFiles(removedFiles);
            var removedFromQueue = RemoveQueueTracksForFiles(removedFiles);

            foreach (var song in selected) songs.Remove(song);
            SaveLibrary();
            RefreshLibrary();
            RenumberQueue();
            RefreshQueue();
            Say("Removed " + selected.Count + " tracks from library" + (removedFromQueue > 0 ? " and " + removedFromQueue + " from queue" : ""));
        }

        /// <summary>
        /// The category comes from the first selected song. If there is none, it comes from the
        /// category filter, unless the filter shows ALL. Matching uses RadioCategories.Same. Unlike
        /// track removal, decks and the queue are left as they are.
        /// </summary>
        private void RemoveSelectedCategory()
        {
            var selected = SelectedSongs().FirstOrDefault();
            var category = selected == null ? null : selected.Category;
            if (string.IsNullOrWhiteSpace(category) && categoryFilter != null && categoryFilter.Text != "ALL") category = categoryFilter.Text;
            if (string.IsNullOrWhiteSpace(category)) return;
            // RemoveAll returns the number of songs removed, which is the count reported below.
            var before = songs.RemoveAll(song => RadioCategories.Same(song.Category, category));
            SaveLibrary();
            RefreshLibrary();
            Say("Removed " + before + " tracks from " + category);
        }

        private void OpenLocation(object sender, EventArgs e)
        {
            var song = SelectedSongs().FirstOrDefault();
            // Explorer's /select switch opens the folder with the file highlighted. The path is
            // quoted so that spaces in it survive.
            if (song != null) Process.Start("explorer.exe", "/select,\"" + song.FileName + "\"");
        }

        private void MonitorSelectedSong(object sender, EventArgs e)
        {
            var song = SelectedSongs().FirstOrDefault();
            if (song == null)
            {
                Say("Select a track first for monitor");
                return;
            }
            // The file is checked on disk before playing, so a stale library entry gives a status
            // message and not a monitor error.
            if (string.IsNullOrWhiteSpace(song.FileName) || !File.Exists(song.FileName))
            {
                Say("Monitor file not found");
                return;
            }

            // Settings are normalized before use and stored back, so later reads see the same
            // cleaned values.
            monitorSettings = NormalizeMonitorSettings(monitorSettings);
            monitorAudio.Play(song, monitorSettings.MonitorDeviceId);
            Say(monitorAudio.Status + " | " + (monitorSettings.MonitorDeviceName ?? "Windows Default"));
        }

        private void OpenMonitorSettings(object sender, EventArgs e)
        {
            monitorSettings = NormalizeMonitorSettings(monitorSettings);
            using (var form = new AirRadioDemo.Forms.MonitorSettingsForm(monitorSettings, monitorAudio.GetDevices()))
            {
                // Nothing is applied on cancel. On OK the main output device and engine mode go to
                // the audio engine and the monitor is stopped before the settings are saved with
                // the library.
                if (form.ShowDialog(this) != DialogResult.OK) return;
                monitorSettings = NormalizeMonitorSettings(form.Settings);
                audio.SetOutputDevice(monitorSettings.MainDeviceId, monitorSettings.MainDeviceName, monitorSettings.AudioEngineMode);
                monitorAudio.Stop();
                SaveLibrary();
                Say("Audio: " + AudioEngineLabel(monitorSettings.AudioEngineMode) + " | Output: " + (monitorSettings.MainDeviceName ?? "Windows Default") + " | Monitor: " + (monitorSettings.MonitorDeviceName ?? "Windows Default") + " | Mix: " + MixCurveLabel(monitorSettings.MixCurve) + " | Level: " + AutoLevelLabel(monitorSettings.AutoLevelMode) + (monitorSettings.SafetyLimiter ? " + limiter" : ""));
            }
        }

        private void OpenCommercials(object sender, EventArgs e)
        {
            // Returns without opening the dialog when EnsureFullEdition refuses the commercials
            // feature.
            if (!EnsureFullEdition("Commercials")) return;
            var currentSpotMode = NormalizeCommercialSpotMode(commercialSpotMode);
            using (var form = new AirRadioDemo.Forms.CommercialScheduleForm(spots, spotSchedules, currentSpotMode))
            {
                // The dialog result is not checked. A changed spot mode is saved and a play-now
                // request is acted on however the dialog closes.
                form.ShowDialog(this);
                var spotMode = NormalizeCommercialSpotMode(form.SpotMode);
                // The library is saved only when the normalized mode differs from the mode shown
                // on entry, so opening and closing the dialog writes nothing.
                if (!string.Equals(currentSpotMode, spotMode, StringComparison.OrdinalIgnoreCase))
                {
                    commercialSpotMode = spotMode;
                    SaveLibrary();
                    Say("SPOTS MODE: " + CommercialSpotModeLabel(commercialSpotMode));
                }

                if (form.PlayNowRequested)
                {
                    // Requested schedules are put at the front of the queue with the PLAY NOW
                    // label.
                    QueueSpotSchedulesFirst(form.PlayNowSchedules, "PLAY NOW");
                }
            }
        }

        /// <summary>
        /// Clears the search and resets the category filter to ALL and the sort to artist ascending
        /// before redrawing, so the grid shows the whole library.
        /// </summary>
        private void ReloadAllLibrary(object sender, EventArgs e)
        {
            if (search != null) search.Text = string.Empty;
            if (categoryFilter != null) categoryFilter.SelectedItem = "ALL";
            librarySort = "Artist";
            librarySortDescending = false;
            RefreshLibrary();
            Say("Library reloaded: ALL");
        }

        private void OpenScheduleInfo(object sender, EventArgs e)
        {
            using (var form = new AirRadioDemo.Forms.ScheduleInfoForm(scheduleRules, categories))
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Edits a copy of the program data. Lists and schedules are replaced and saved only when
        /// the dialog returns OK.
        /// </summary>
        private void OpenCreateProgram(object sender, EventArgs e)
        {
            var creatorSongs = GetProgramCreatorLibrarySongs();
            var creatorCategories = GetProgramCreatorCategories();
            using (var form = new AirRadioDemo.Forms.ProgramCreatorForm(creatorSongs, creatorCategories, programLists, programSchedules))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                programLists = form.ProgramLists;
                programSchedules = form.ProgramSchedules;
                SaveLibrary();
                Say("Program lists saved");
            }
        }

        private void StopMonitor(object sender, EventArgs e)
        {
            monitorAudio.Stop();
            Say("Monitor stopped");
        }

        /// <summary>
        /// Chooses the songs to scan. With no selection it takes the tracks still pending in the
        /// current filter and search, or the whole filtered set if none are pending. With a
        /// selection it narrows to the pending selected songs when any exist. For example, 5
        /// selected songs with 2 pending scan those 2, and with 0 pending all 5 are scanned again.
        /// </summary>
        private void ManualAutoCue(object sender, EventArgs e)
        {
            var selected = SelectedSongs().Where(song => !RadioCategories.IsSpots(song.Category)).ToList();
            var filtered = GetManualAutoCueScope().ToList();
            var pending = filtered.Where(NeedsAutoCueOrLevel).ToList();
            if (selected.Count == 0)
            {
                selected = pending.Count > 0 ? pending : filtered;
            }
            else
            {
                var selectedPending = selected.Where(NeedsAutoCueOrLevel).ToList();
                if (selectedPending.Count > 0) selected = selectedPending;
            }
            if (selected.Count == 0)
            {
                Say("AUTO CUE: no music tracks selected");
                return;
            }
            if (MessageBox.Show(this, "AUTO CUE / LEVEL will scan " + selected.Count + " tracks. Continue?", "AUTO CUE", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            var mode = NormalizeAutoCueMode(autoDjSettings == null ? null : autoDjSettings.AutoCueMode);
            // A manual request always scans. If the saved mode is off, auto mode is used for this
            // run.
            if (mode == AutoCueModeOff) mode = AutoCueModeAuto;
            StartAutoCueScan(selected, "manual", mode);
        }

        private void AutoCueAllTracks(object sender, EventArgs e)
        {
            var selected = songs.Where(song => song != null && !RadioCategories.IsSpots(song.Category)).ToList();
            if (selected.Count == 0)
            {
                Say("AUTO CUE ALL: no music tracks found");
                return;
            }
            // When the trigger is itself a window, it owns the confirmation prompt; otherwise the
            // form does.
            var owner = sender as IWin32Window ?? this;
            if (MessageBox.Show(owner, "AUTO SCAN START/END will check ALL " + selected.Count + " music tracks. Continue?", "AUTO CUE - ALL", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            StartAutoCueScan(selected, "all tracks", AutoCueModeAuto);
        }

        /// <summary>
        /// Lists every non-spot song in a picker and scans the one chosen in auto mode. Cancel or
        /// no choice does nothing.
        /// </summary>
        private void AutoCueOneTrack(object sender, EventArgs e)
        {
            var selected = songs.Where(song => song != null && !RadioCategories.IsSpots(song.Category)).ToList();
            var owner = sender as IWin32Window ?? this;
            using (var form = new AirRadioDemo.Forms.TrackAutoCueSelectionForm(selected))
            {
                if (form.ShowDialog(owner) != DialogResult.OK || form.SelectedSong == null) return;
                StartAutoCueScan(new List<Song> { form.SelectedSong }, "selected track", AutoCueModeAuto);
            }
        }

        private void SelectFirstMatchingLibraryTrack()
        {
            // Acts only while a search is typed, and selects the top row of the grid as already
            // filtered.
            if (libraryGrid == null || search == null || string.IsNullOrWhiteSpace(search.Text)) return;
            if (libraryGrid.Rows.Count == 0) return;

            libraryGrid.ClearSelection();
            var first = libraryGrid.Rows[0];
            first.Selected = true;
            if (first.Cells.Count > 0) libraryGrid.CurrentCell = first.Cells[0];
            // Setting the scroll row can throw when the grid cannot scroll to it. That error is
            // ignored because the selection has already been made.
            try { libraryGrid.FirstDisplayedScrollingRowIndex = first.Index; } catch { }
        }

        /// <summary>
        /// Builds the pending scan list in priority order: the current track first, then the queue
        /// in order, then the rest of the library. Because AddPendingAutoCueSong skips files
        /// already added, songs on air or queued come first and appear once.
        /// </summary>
        private List<Song> GetPendingAutoCueSongs()
        {
            var result = new List<Song>();
            if (songs == null) return result;

            AddPendingAutoCueSong(result, FindSongByFileName(currentTrack == null ? null : currentTrack.FileName));
            if (queue != null)
            {
                foreach (var track in queue)
                {
                    AddPendingAutoCueSong(result, FindSongByFileName(track.FileName));
                }
            }

            foreach (var song in songs)
            {
                AddPendingAutoCueSong(result, song);
            }

            return result;
        }

        /// <summary>
        /// Adds a song only if it is music, still needs a cue or level scan, has a file that
        /// exists, and is not already in the list by normalized path. Each duplicate check rescans
        /// the list.
        /// </summary>
        private void AddPendingAutoCueSong(IList<Song> result, Song song)
        {
            if (result == null || song == null) return;
            if (RadioCategories.IsSpots(song.Category)) return;
            if (!NeedsAutoCueOrLevel(song)) return;
            if (string.IsNullOrWhiteSpace(song.FileName) || !File.Exists(song.FileName)) return;

            var normalized = MusicImportService.NormalizePath(song.FileName);
            if (result.Any(existing => string.Equals(MusicImportService.NormalizePath(existing.FileName), normalized, StringComparison.OrdinalIgnoreCase))) return;
            result.Add(song);
        }

        /// <summary>
        /// Applies the same category and search narrowing as the grid. The New Entry filter selects
        /// songs by IsNewEntrySong instead of by category, and ALL or blank applies no category
        /// filter.
        /// </summary>
        private IEnumerable<Song> GetManualAutoCueScope()
        {
            IEnumerable<Song> selected = songs.Where(song => !RadioCategories.IsSpots(song.Category));
            var selectedCategory = categoryFilter == null ? "ALL" : categoryFilter.Text;
            if (IsNewEntryCategory(selectedCategory))
            {
                selected = selected.Where(IsNewEntrySong);
            }
            else if (!string.IsNullOrWhiteSpace(selectedCategory) && !string.Equals(selectedCategory, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                selected = selected.Where(song => RadioCategories.Same(song.Category, selectedCategory));
            }

            // The query is trimmed and lowercased before being matched against Safe(...) of the
            // artist, title and category.
            var query = search == null ? string.Empty : search.Text.Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(query))
            {
                selected = selected.Where(song => Safe(song.Artist).Contains(query) || Safe(song.Title).Contains(query) || Safe(song.Category).Contains(query));
            }

            return selected;
        }

        /// <summary>
        /// A song is pending while either its cue scan or its level scan has not been recorded.
        /// </summary>
        private static bool NeedsAutoCueOrLevel(Song song)
        {
            return song != null && (!song.AutoCueScanned || !song.AudioLevelScanned);
        }

        /// <summary>
        /// Uses the saved auto DJ mode after normalizing the settings, which are stored back.
        /// </summary>
        private void StartAutoCueScan(IList<Song> targets, string reason)
        {
            autoDjSettings = NormalizeAutoDjSettings(autoDjSettings);
            StartAutoCueScan(targets, reason, autoDjSettings.AutoCueMode);
        }

        private void StartAutoCueScan(IList<Song> targets, string reason, string mode)
        {
            if (targets == null) return;
            mode = NormalizeAutoCueMode(mode);
            // Spots and songs without a file are removed, and duplicates by normalized path are
            // merged, keeping the first. The worker therefore never scans the same file twice in
            // one run.
            targets = targets
                .Where(song => song != null && !RadioCategories.IsSpots(song.Category) && !string.IsNullOrWhiteSpace(song.FileName))
                .GroupBy(song => MusicImportService.NormalizePath(song.FileName), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            if (targets.Count == 0) return;
            // Off mode scans nothing. Songs are marked as full length and saved right away. This
            // happens before the running check, so it works even during a scan.
            if (mode == AutoCueModeOff)
            {
                MarkSongsImportedAsFullLength(targets);
                SaveLibrary();
                RefreshLibrary();
                RefreshQueue();
                Say("AUTO CUE OFF: kept " + targets.Count + " full songs");
                return;
            }
            // Only one scan runs at a time. The flag is cleared only in RunWorkerCompleted,
            // whether the run succeeded or failed.
            if (autoCueScanning)
            {
                Say("AUTO CUE already running");
                return;
            }

            autoCueScanning = true;
            Say("AUTO CUE " + AutoCueModeLabel(mode) + " started: " + targets.Count + " tracks");

            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            // The scans run on the worker thread. Each result is passed through ReportProgress,
            // and the percentage is always 0, so nothing here changes Song objects directly.
            worker.DoWork += (s, args) =>
            {
                int ok = 0;
                int skipped = 0;
                for (int i = 0; i < targets.Count; i++)
                {
                    var song = targets[i];
                    var result = autoCue.Scan(song);
                    // Any unsuccessful result counts as skipped, and these totals go into the
                    // final summary.
                    if (result.Success) ok++; else skipped++;
                    worker.ReportProgress(0, new AutoCueProgress { Song = song, Result = result, Index = i + 1, Total = targets.Count });
                }
                args.Result = new AutoCueSummary { Ok = ok, Failed = skipped, Reason = reason };
            };
            // BackgroundWorker raises this event through the context it was started from. When
            // started from the form, results are applied and status is shown on the UI thread, one
            // song at a time, as each scan ends.
            worker.ProgressChanged += (s, args) =>
            {
                var progress = args.UserState as AutoCueProgress;
                if (progress == null) return;
                ApplyAutoCueResult(progress.Song, progress.Result, mode);
                Say("AUTO CUE " + progress.Index + "/" + progress.Total + ": " + progress.Song.Title);
            };
            // If Scan throws, the loop ends and Error is set. Results already applied stay in
            // memory but are not saved in that case. A normal finish saves once and redraws both
            // grids.
            worker.RunWorkerCompleted += (s, args) =>
            {
                autoCueScanning = false;
                if (args.Error != null)
                {
                    Say("AUTO CUE stopped: " + args.Error.Message);
                    return;
                }
                SaveLibrary();
                RefreshLibrary();
                RefreshQueue();
                var summary = args.Result as AutoCueSummary;
                if (summary != null) Say("AUTO CUE finished: " + summary.Ok + " OK, " + summary.Failed + " skipped");
                else Say("AUTO CUE finished");
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Writes a scan result to the song. A successful but unsafe result keeps the whole song,
        /// with zero cues and the duration taken from the total length, and is marked for review. A
        /// safe result takes the cues and the effective length. A failure clears AutoCueScanned so
        /// the song stays pending and leaves the cues and level as they were. In every case the
        /// queue is then updated from the song.
        /// </summary>
        private void ApplyAutoCueResult(Song song, AutoCueResult result, string mode)
        {
            if (song == null || result == null) return;
            if (result.Success)
            {
                if (IsUnsafeAutoCueResult(result))
                {
                    song.CueStartMilliseconds = 0;
                    song.CueEndMilliseconds = 0;
                    song.AutoCueScanned = true;
                    song.AutoCueStatus = "NEEDS REVIEW - AUTO CUE KEPT FULL SONG";
                    ApplyAudioLevelResult(song, result);
                    // Durations are updated only from positive lengths, so a result without timing
                    // keeps the old duration.
                    if (result.TotalMilliseconds > 0) song.Duration = Format(result.TotalMilliseconds);
                }
                else
                {
                song.CueStartMilliseconds = result.CueStartMilliseconds;
                song.CueEndMilliseconds = result.CueEndMilliseconds;
                song.AutoCueScanned = true;
                song.AutoCueStatus = result.Message;
                ApplyAudioLevelResult(song, result);
                if (result.EffectiveMilliseconds > 0) song.Duration = Format(result.EffectiveMilliseconds);
                }
            }
            else
            {
                song.AutoCueScanned = false;
                song.AutoCueStatus = result.Message;
            }
            ApplyCueToExistingQueue(song);
        }

        private static void ApplyAudioLevelResult(Song song, AutoCueResult result)
        {
            if (song == null || result == null) return;
            // The level counts as scanned only if the RMS or the peak is positive. Negative values
            // are stored as zero.
            song.AudioLevelScanned = result.AverageRms > 0 || result.PeakLevel > 0;
            song.AudioLevelRms = Math.Max(0d, result.AverageRms);
            song.AudioPeakLevel = Math.Max(0d, result.PeakLevel);
        }

        /// <summary>
        /// Flags a cue result that trims too much. The check fails if the start cue is past 15 s,
        /// if more than 20 s is cut from the end (total minus the end cue), or if the effective
        /// length is below 85% of the total. For example, with a total of 200000 ms, an end cue at
        /// 175000 cuts 25000 ms and is unsafe, while an end cue at 195000 cuts 5000 ms and passes
        /// that check. Failed results or results with no total length are never unsafe.
        /// </summary>
        private static bool IsUnsafeAutoCueResult(AutoCueResult result)
        {
            if (result == null || !result.Success || result.TotalMilliseconds <= 0) return false;
            var start = Math.Max(0, result.CueStartMilliseconds);
            var end = Math.Max(0, result.TotalMilliseconds - result.CueEndMilliseconds);
            if (start > 15000) return true;
            if (end > 20000) return true;
            if (result.EffectiveMilliseconds < (int)Math.Round(result.TotalMilliseconds * 0.85)) return true;
            return false;
        }
    }
}
