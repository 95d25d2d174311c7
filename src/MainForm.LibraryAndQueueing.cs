/*
 * Drives the music library grid and the play queue from the shared `songs`, `categories` and
 * `queue` lists. Library refreshes filter out spots, apply the search text and the category or
 * new-entry filter, sort by the chosen column and cap the rows shown. Manual additions, forced
 * spots and program lists are inserted at the head of the queue in reverse so they keep their own
 * order, and each is followed by renumbering and a queue refresh. Automatic refills and schedule
 * rebuilds hand the non-spot, available songs to `autoQueue`, and the refill timing is throttled
 * through `nextAutoQueueRefillAt`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AirRadioDemo.Models;
using AirRadioDemo.Services;

namespace AirRadioDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Copies a library song's edited cue points and duration onto every queued track for the
        /// same file, so copies already waiting in the queue play with the new values. Paths are
        /// compared after normalization and without regard to case.
        /// </summary>
        private void ApplyCueToExistingQueue(Song song)
        {
            if (song == null || queue == null) return;
            string normalized = MusicImportService.NormalizePath(song.FileName);
            foreach (PlaylistTrack track in queue)
            {
                if (!string.Equals(MusicImportService.NormalizePath(track.FileName), normalized, StringComparison.OrdinalIgnoreCase)) continue;
                track.CueStartMilliseconds = song.CueStartMilliseconds;
                track.CueEndMilliseconds = song.CueEndMilliseconds;
                track.Duration = song.Duration;
            }
        }

        /// <summary>
        /// Does a linear scan and returns the first song whose normalized path matches, or null
        /// when the name is blank, the library is absent or nothing matches.
        /// </summary>
        private Song FindSongByFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || songs == null) return null;
            string normalized = MusicImportService.NormalizePath(fileName);
            return songs.FirstOrDefault(song => string.Equals(MusicImportService.NormalizePath(song.FileName), normalized, StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Rebuilds the filter list in this order: "ALL", the new-entry pseudo-category, saved
        /// categories, then categories found on songs. The previous selection is restored by its
        /// text.
        /// </summary>
        private void RefreshCategoryFilter()
        {
            if (categoryFilter == null) return;
            string selected = categoryFilter.Text;
            categoryFilter.Items.Clear();
            categoryFilter.Items.Add("ALL");
            categoryFilter.Items.Add(NewEntryCategory);
            foreach (string category in categories)
            {
                if (!IsNewEntryCategory(category)) categoryFilter.Items.Add(category);
            }
            // A song category is added only when no existing item matches it under
            // `RadioCategories.Same`, so spelling variants are not listed twice.
            foreach (string category in songs.Select(song => song.Category).Where(category => !string.IsNullOrWhiteSpace(category)).Distinct())
            {
                if (!IsNewEntryCategory(category) && !categoryFilter.Items.Cast<object>().Any(item => RadioCategories.Same(item.ToString(), category))) categoryFilter.Items.Add(category);
            }
            // Falls back to "ALL" when the previously selected category no longer exists after the
            // rebuild.
            categoryFilter.SelectedItem = categoryFilter.Items.Cast<object>().FirstOrDefault(item => string.Equals(item.ToString(), selected, StringComparison.OrdinalIgnoreCase)) ?? "ALL";
        }

        private void RefreshLibrary()
        {
            if (libraryGrid == null) return;
            // The query is trimmed and lowercased before it is tested with `Contains` against
            // artist, title and category.
            string query = search == null ? string.Empty : search.Text.Trim().ToLowerInvariant();
            string selectedCategory = categoryFilter == null ? "ALL" : categoryFilter.Text;
            // Spot items never appear in the music library grid.
            var view = songs.Where(song => !RadioCategories.IsSpots(song.Category));
            if (!string.IsNullOrWhiteSpace(query)) view = view.Where(s => Safe(s.Artist).Contains(query) || Safe(s.Title).Contains(query) || Safe(s.Category).Contains(query));
            // The new-entry filter tests each song's date added rather than its category text.
            if (IsNewEntryCategory(selectedCategory)) view = view.Where(IsNewEntrySong);
            else if (!string.IsNullOrWhiteSpace(selectedCategory) && selectedCategory != "ALL") view = view.Where(song => RadioCategories.Same(song.Category, selectedCategory));
            // Sorting runs before the row cap, so the grid shows the first `LibraryGridRowLimit`
            // songs in the current sort order.
            var displayedSongs = SortLibrary(view).Take(LibraryGridRowLimit).ToList();
            libraryGrid.Rows.Clear();
            foreach (Song s in displayedSongs)
            {
                int index = libraryGrid.Rows.Add(s.Artist, s.Title, s.Category, s.AudioLevelScanned ? "OK" : "-");
                // The row's `Tag` holds the `Song` itself, so handlers that read the selection get
                // the object without looking it up again.
                libraryGrid.Rows[index].Tag = s;
                LockGridRowHeight(libraryGrid.Rows[index]);
            }
            if (libraryTitle != null)
            {
                // The totals count the whole library, not the capped view; only "SHOWN" reflects
                // the cap.
                int total = songs.Count(song => !RadioCategories.IsSpots(song.Category));
                libraryTitle.Text = "MUSIC DATABASE";
                string categoryText;
                if (IsNewEntryCategory(selectedCategory))
                {
                    int newCount = songs.Count(song => !RadioCategories.IsSpots(song.Category) && IsNewEntrySong(song));
                    categoryText = "NEW ENTRY: " + newCount + " TRACKS";
                }
                else if (!string.IsNullOrWhiteSpace(selectedCategory) && !string.Equals(selectedCategory, "ALL", StringComparison.OrdinalIgnoreCase))
                {
                    int categoryCount = songs.Count(song => !RadioCategories.IsSpots(song.Category) && RadioCategories.Same(song.Category, selectedCategory));
                    categoryText = selectedCategory.ToUpperInvariant() + ": " + categoryCount + " TRACKS";
                }
                else
                {
                    categoryText = "TOTAL: " + total + " TRACKS";
                }
                // For example, with 1200 matching tracks and a cap of 500, the label reads "...:
                // 1200 TRACKS  |  SHOWN: 500 (SEARCH TO FIND MORE)".
                categoryText += "  |  SHOWN: " + displayedSongs.Count + " (SEARCH TO FIND MORE)";
                if (libraryCountLabel != null) libraryCountLabel.Text = categoryText;
            }
        }

        private static bool IsNewEntryCategory(string category)
        {
            return string.Equals(category, NewEntryCategory, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNewEntrySong(Song song)
        {
            return IsNewEntrySong(song, DateTime.Now);
        }

        /// <summary>
        /// A song counts as new when its age in days falls in the range 0 to `NewEntryDays`,
        /// inclusive. `DateTime.MinValue` means the date is unknown, and a future date gives a
        /// negative age; both return false. For example, a song added 2.5 days before `now` is new
        /// whenever `NewEntryDays` is at least 2.5.
        /// </summary>
        private static bool IsNewEntrySong(Song song, DateTime now)
        {
            if (song == null || song.DateAdded == DateTime.MinValue) return false;
            double ageDays = now.Subtract(song.DateAdded).TotalDays;
            return ageDays >= 0 && ageDays <= NewEntryDays;
        }

        /// <summary>
        /// Sorts by the column name stored in `librarySort`, with any unrecognized name falling
        /// back to artist then title. Each other key breaks ties by artist. For "Level", ascending
        /// order puts unscanned songs (false) before scanned ones.
        /// </summary>
        private IEnumerable<Song> SortLibrary(IEnumerable<Song> view)
        {
            if (librarySort == "Title")
                return librarySortDescending ? view.OrderByDescending(s => s.Title).ThenBy(s => s.Artist) : view.OrderBy(s => s.Title).ThenBy(s => s.Artist);
            if (librarySort == "Category")
                return librarySortDescending ? view.OrderByDescending(s => s.Category).ThenBy(s => s.Artist) : view.OrderBy(s => s.Category).ThenBy(s => s.Artist);
            if (librarySort == "Level")
                return librarySortDescending ? view.OrderByDescending(s => s.AudioLevelScanned).ThenBy(s => s.Artist) : view.OrderBy(s => s.AudioLevelScanned).ThenBy(s => s.Artist);
            return librarySortDescending ? view.OrderByDescending(s => s.Artist).ThenBy(s => s.Title) : view.OrderBy(s => s.Artist).ThenBy(s => s.Title);
        }

        private void LibraryHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // A negative index is the row-header column, which has no sort key.
            if (e.ColumnIndex < 0) return;
            string sortKey = libraryGrid.Columns[e.ColumnIndex].Name;
            // Clicking the column that is already sorted toggles the direction, while any other
            // column starts ascending. For example: Artist ascending, then Artist gives
            // descending, then Artist gives ascending again, then Title gives ascending.
            librarySortDescending = librarySort == sortKey && !librarySortDescending;
            librarySort = sortKey;
            RefreshLibrary();
        }


        private void AddSelectedToQueue()
        {
            var selectedSongs = SelectedSongs().ToList();
            AddSongsFirst(selectedSongs, "MANUAL");
            Say("Added " + selectedSongs.Count + " tracks first in queue");
        }

        /// <summary>
        /// Inserting from last to first at index 0 keeps the selection's order at the head. For
        /// example, [A,B,C] inserts C, then B, then A, leaving A,B,C first.
        /// </summary>
        private void AddSongsFirst(IList<Song> selected, string state)
        {
            if (selected == null || selected.Count == 0) return;
            for (int i = selected.Count - 1; i >= 0; i--) queue.Insert(0, ToTrack(selected[i], state));
            RenumberQueue();
            RefreshQueue();
        }

        /// <summary>
        /// `Position` is only provisional here, because it is taken from the count before
        /// insertion; `RenumberQueue` sets the final positions.
        /// </summary>
        private PlaylistTrack ToTrack(Song song, string state)
        {
            return new PlaylistTrack
            {
                Position = queue.Count + 1,
                StartTime = DateTime.Now.ToString("HH:mm:ss"),
                Artist = song.Artist,
                Title = song.Title,
                Category = song.Category,
                Duration = song.Duration,
                Player = "AUTO",
                Status = state,
                FileName = song.FileName,
                CueStartMilliseconds = song.CueStartMilliseconds,
                CueEndMilliseconds = song.CueEndMilliseconds
            };
        }

        /// <summary>
        /// When a library song exists for the same file, its cue points and duration override the
        /// values stored on the program item, so later library edits still apply.
        /// </summary>
        private PlaylistTrack ToTrack(ProgramTrackItem track, string state)
        {
            Song matched = FindSongByFileName(track.FileName);
            int cueStart = matched == null ? track.CueStartMilliseconds : matched.CueStartMilliseconds;
            int cueEnd = matched == null ? track.CueEndMilliseconds : matched.CueEndMilliseconds;
            string duration = matched == null ? track.Duration : matched.Duration;
            return new PlaylistTrack
            {
                Position = queue.Count + 1,
                StartTime = DateTime.Now.ToString("HH:mm:ss"),
                Artist = track.Artist,
                Title = track.Title,
                Category = track.Category,
                Duration = duration,
                Player = "AUTO",
                Status = state,
                FileName = track.FileName,
                CueStartMilliseconds = cueStart,
                CueEndMilliseconds = cueEnd
            };
        }

        /// <summary>
        /// Builds a scheduled spot entry whose status carries the schedule time. The duration text
        /// is fixed at "00:00" and no cue points are set.
        /// </summary>
        private PlaylistTrack ToSpotTrack(SpotScheduleItem schedule)
        {
            return new PlaylistTrack
            {
                Position = 1,
                StartTime = DateTime.Now.ToString("HH:mm:ss"),
                Artist = "SPOT",
                Title = schedule.SpotTitle,
                Category = "SPOTS",
                Duration = "00:00",
                Player = "AUTO",
                Status = "SPOT " + schedule.Time,
                FileName = schedule.FileName
            };
        }



        /// <summary>
        /// Identical to `ToSpotTrack` except that the status is "PLAY NOW".
        /// </summary>
        private PlaylistTrack ToPlayNowSpotTrack(SpotScheduleItem schedule)
        {
            return new PlaylistTrack
            {
                Position = 1,
                StartTime = DateTime.Now.ToString("HH:mm:ss"),
                Artist = "SPOT",
                Title = schedule.SpotTitle,
                Category = "SPOTS",
                Duration = "00:00",
                Player = "AUTO",
                Status = "PLAY NOW",
                FileName = schedule.FileName
            };
        }

        /// <summary>
        /// Orders the spots and inserts them at the head, then drops duplicate scheduled spots from
        /// the queue. After that it renumbers, saves and refreshes, and reports how many spots were
        /// queued and how many duplicates were removed.
        /// </summary>
        private void QueueSpotSchedulesFirst(IList<SpotScheduleItem> schedulesToQueue, string reason)
        {
            if (schedulesToQueue == null || schedulesToQueue.Count == 0) { Say("No commercials selected"); return; }
            List<SpotScheduleItem> ordered = OrderSpotSchedules(schedulesToQueue).ToList();
            for (int i = ordered.Count - 1; i >= 0; i--) queue.Insert(0, ToPlayNowSpotTrack(ordered[i]));
            int removed = RemoveDuplicateScheduledSpotsFromQueue();
            RenumberQueue();
            SaveLibrary();
            RefreshQueue();
            Say(reason + ": queued " + ordered.Count + " spots first" + (removed > 0 ? " | duplicates removed " + removed : ""));
        }

        /// <summary>
        /// Tracks are sorted by `Position` and inserted at the head in reverse. Tracks with no file
        /// name are skipped, and each queued track's status names the program.
        /// </summary>
        private void QueueProgramListFirst(ProgramListItem list, string reason)
        {
            if (list == null || list.Tracks == null || list.Tracks.Count == 0) return;
            List<ProgramTrackItem> orderedTracks = list.Tracks.OrderBy(track => track.Position).ToList();
            for (int i = orderedTracks.Count - 1; i >= 0; i--)
            {
                if (string.IsNullOrWhiteSpace(orderedTracks[i].FileName)) continue;
                queue.Insert(0, ToTrack(orderedTracks[i], "PROGRAM " + list.Name));
            }
            RenumberQueue();
            SaveLibrary();
            RefreshQueue();
            Say(reason + ": queued program " + list.Name);
        }

        /// <summary>
        /// Returns three groups in order. Ranks 1–4 come first in rank order with ties broken by
        /// title, then rank 5 is shuffled by a random key, then rank 99 is sorted by title. For
        /// example, FIRST X, LAST Y and two unranked Z and W produce X, then Z and W in random
        /// order, then Y.
        /// </summary>
        private IEnumerable<SpotScheduleItem> OrderSpotSchedules(IEnumerable<SpotScheduleItem> schedulesToOrder)
        {
            var ordered = schedulesToOrder.Where(schedule => SpotOrderRank(schedule) < 5).OrderBy(schedule => SpotOrderRank(schedule)).ThenBy(schedule => schedule.SpotTitle).ToList();
            var random = schedulesToOrder.Where(schedule => SpotOrderRank(schedule) == 5).OrderBy(schedule => this.random.Next()).ToList();
            var lastOnes = schedulesToOrder.Where(schedule => SpotOrderRank(schedule) > 5).OrderBy(schedule => schedule.SpotTitle).ToList();
            return ordered.Concat(random).Concat(lastOnes);
        }

        /// <summary>
        /// Each rank accepts either a Greek ordinal word or its English equivalent, ignoring case.
        /// A null schedule or an unrecognized word gets 5, the random middle group.
        /// </summary>
        private static int SpotOrderRank(SpotScheduleItem schedule)
        {
            string order = schedule == null ? string.Empty : schedule.PlayOrder;
            if (string.Equals(order, "ΠΡΩΤΟ", StringComparison.OrdinalIgnoreCase) || string.Equals(order, "FIRST", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(order, "ΔΕΥΤΕΡΟ", StringComparison.OrdinalIgnoreCase) || string.Equals(order, "SECOND", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(order, "ΤΡΙΤΟ", StringComparison.OrdinalIgnoreCase) || string.Equals(order, "THIRD", StringComparison.OrdinalIgnoreCase)) return 3;
            if (string.Equals(order, "ΤΕΤΑΡΤΟ", StringComparison.OrdinalIgnoreCase) || string.Equals(order, "FOURTH", StringComparison.OrdinalIgnoreCase)) return 4;
            if (string.Equals(order, "ΤΕΛΕΥΤΑΙΟ", StringComparison.OrdinalIgnoreCase) || string.Equals(order, "LAST", StringComparison.OrdinalIgnoreCase)) return 99;
            return 5;
        }

        private void RefillQueue()
        {
            if (!automatic) return;
            if (ShouldSuppressMusicQueueForBroadcast()) return;
            DateTime now = DateTime.Now;
            // Throttles refills so that `autoQueue.Refill` is not called on every tick.
            if (now < nextAutoQueueRefillAt) return;
            int before = queue.Count;
            autoQueue.Refill(queue, GetAutoQueueSongs(), scheduleRules, QueueTarget, now);
            if (queue.Count == before)
            {
                // When nothing was added, the next attempt waits 5 seconds.
                nextAutoQueueRefillAt = now.AddSeconds(5);
            }
            else
            {
                // After a successful fill, the next attempt comes in 1 second while the queue is
                // still short of `QueueTarget`. Otherwise `MinValue` lets the next call run at
                // once.
                nextAutoQueueRefillAt = queue.Count < QueueTarget ? now.AddSeconds(1) : DateTime.MinValue;
                lastScheduleHour = now.Hour;
                // The hour and pattern signature are recorded so later checks can tell when the
                // schedule has changed.
                lastScheduleSignature = autoQueue.GetPatternSignature(scheduleRules, now);
                RenumberQueue();
                // The playlist save is started but not awaited, so the refresh below does not wait
                // for it.
                store.SavePlaylistAsync(queue);
                RefreshQueue();
            }
        }

        private IList<Song> GetAutoQueueSongs()
        {
            if (songs == null) return new List<Song>();
            // Nulls, spots and files marked unavailable are excluded from automatic selection.
            return songs.Where(song => song != null && !RadioCategories.IsSpots(song.Category) && !IsUnavailableAutoFile(song.FileName)).ToList();
        }

        /// <summary>
        /// Returns true when the queue changed. It neither saves nor refreshes, which is left to
        /// the caller. Without an active schedule it only runs a normal refill.
        /// </summary>
        private bool RebuildAutomaticQueueForSchedule()
        {
            if (!automatic) return false;
            if (ShouldSuppressMusicQueueForBroadcast()) return false;
            DateTime now = DateTime.Now;
            if (!autoQueue.HasActiveSchedule(scheduleRules, now))
            {
                int beforeWithoutSchedule = queue.Count;
                RefillQueue();
                return queue.Count != beforeWithoutSchedule;
            }
            bool removedGeneratedContent = false;
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                PlaylistTrack t = queue[i];
                if (IsAutoGeneratedQueueTrack(t) && !IsSpotTrack(t))
                {
                    queue.RemoveAt(i);
                    removedGeneratedContent = true;
                }
            }
            int beforeFill = queue.Count;
            // The schedule sequence is reset so the refill starts the pattern over instead of
            // continuing from where it stopped.
            autoQueue.ResetScheduleSequence();
            autoQueue.Refill(queue, GetAutoQueueSongs(), scheduleRules, QueueTarget, now);
            bool changed = removedGeneratedContent || queue.Count != beforeFill;
            if (!changed) return false;
            lastScheduleHour = now.Hour;
            lastScheduleSignature = autoQueue.GetPatternSignature(scheduleRules, now);
            RenumberQueue();
            return true;
        }

        private IEnumerable<Song> GetProgramCreatorLibrarySongs()
        {
            if (songs == null) return Enumerable.Empty<Song>();
            return songs.Where(song => song != null && !RadioCategories.IsSpots(song.Category)).ToList();
        }

        private IEnumerable<string> GetProgramCreatorCategories()
        {
            IEnumerable<string> savedCategories = categories ?? Enumerable.Empty<string>();
            IEnumerable<string> songCategories = songs == null ? Enumerable.Empty<string>() : songs.Where(song => song != null && !RadioCategories.IsSpots(song.Category)).Select(song => song.Category);
            // Merges built-in music categories, saved categories and song categories, then drops
            // blanks. The case-insensitive `Distinct` keeps the first spelling seen, and the
            // result is sorted.
            return RadioCategories.MusicOnly
                .Concat(savedCategories)
                .Concat(songCategories)
                .Where(category => !string.IsNullOrWhiteSpace(category))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(category => category)
                .ToList();
        }

        private void MarkNewEntriesForAutoPriority(IEnumerable<Song> importedSongs)
        {
            if (importedSongs == null) return;
            DateTime now = DateTime.Now;
            foreach (Song song in importedSongs.Where(song => song != null && !RadioCategories.IsSpots(song.Category)))
            {
                // Only an unset date is stamped, so re-importing a song keeps its original date
                // added.
                if (song.DateAdded == DateTime.MinValue) song.DateAdded = now;
                string normalized = MusicImportService.NormalizePath(song.FileName);
                // Removing the path from `unavailableAutoFiles` makes the file eligible for
                // automatic selection again.
                if (!string.IsNullOrWhiteSpace(normalized)) unavailableAutoFiles.Remove(normalized);
            }
        }

        private void QueueNewEntriesFirst(IEnumerable<Song> importedSongs)
        {
            // Marking runs before the rebuild so that the rebuild sees the updated dates and
            // availability.
            MarkNewEntriesForAutoPriority(importedSongs);
            RebuildAutomaticQueueForSchedule();
            SaveLibrary();
            RefreshQueue();
        }
    }
}
