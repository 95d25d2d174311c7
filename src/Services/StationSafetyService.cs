/*
 * Inspects the station's library, queue, spots and settings and turns the findings into an
 * error/warning tally plus a plain-text report. It also manages dated copies of
 * AirRadioLibrary.xml under a Backups folder beside the base directory. Those copies can be
 * created, pruned by age, copied straight back over the library, or staged as a separate restore
 * file. Restore, staging and explicit callers append tab-separated lines to a monthly event log
 * under Logs. All file paths hang off the baseDirectory given at construction. An emergency folder
 * can be drawn from at random to build a stand-by queue entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AirRadioDemo.Models;

namespace AirRadioDemo.Services
{
    public sealed class StationSafetyService
    {
        /// <summary>
        /// Root for the library file, Backups and Logs folders; it also picks which drive the
        /// free-space check reads.
        /// </summary>
        private readonly string baseDirectory;

        public StationSafetyService(string baseDirectory)
        {
            this.baseDirectory = baseDirectory;
        }

        /// <summary>
        /// Every check reads the file system live, so the result reflects disk state at call time.
        /// Null lists become empty and null safety settings become defaults, while a null broadcast
        /// simply counts as streaming not ready. Errors and Warnings count failed condition groups,
        /// not individual items: three missing songs and two missing spots still add one warning.
        /// </summary>
        public HealthCheckResult Check(IList<Song> songs, IList<PlaylistTrack> queue, IList<SpotItem> spots, IList<SpotScheduleItem> spotSchedules, BroadcastSettings broadcast, SafetySettings safety)
        {
            songs = songs ?? new List<Song>();
            queue = queue ?? new List<PlaylistTrack>();
            spots = spots ?? new List<SpotItem>();
            spotSchedules = spotSchedules ?? new List<SpotScheduleItem>();
            safety = safety ?? SafetySettings.Default();

            // Entries with a blank FileName are not counted as missing, and they are also excluded
            // from playable below.
            int missingMusic = songs.Count(song => song != null && !string.IsNullOrWhiteSpace(song.FileName) && !File.Exists(song.FileName));
            // A cue range is flagged when an end is set but is not after the start, or the gap is
            // under 30 s. Example: start 10000 ms and end 35000 ms give 25000 ms, which is
            // flagged. An end of 0 means no end set and is ignored.
            int badCue = songs.Count(song => song != null && song.CueEndMilliseconds > 0 && (song.CueEndMilliseconds <= song.CueStartMilliseconds || song.CueEndMilliseconds - song.CueStartMilliseconds < 30000));
            // Spot-category items are exempt from the auto-cue scan count, as they are from
            // playable.
            int unscannedCue = songs.Count(song => song != null && !RadioCategories.IsSpots(song.Category) && !song.AutoCueScanned);
            int missingSpots = spots.Count(spot => spot != null && !string.IsNullOrWhiteSpace(spot.FileName) && !File.Exists(spot.FileName));
            int missingQueue = queue.Count(track => track != null && !string.IsNullOrWhiteSpace(track.FileName) && !File.Exists(track.FileName));
            // Paths are made absolute and compared case-insensitively, so "a.mp3" and
            // "C:\Music\A.MP3" in the same folder group together. The figure counts duplicated
            // files, not the extra entries.
            int duplicateFileCount = songs
                .Where(song => song != null && !string.IsNullOrWhiteSpace(song.FileName))
                .GroupBy(song => Path.GetFullPath(song.FileName), StringComparer.OrdinalIgnoreCase)
                .Count(group => group.Count() > 1);
            // No playable non-spot music is the only library condition that raises an error.
            int playable = songs.Count(song => song != null && !RadioCategories.IsSpots(song.Category) && !string.IsNullOrWhiteSpace(song.FileName) && File.Exists(song.FileName));
            // Ready only when the folder exists and holds at least one file with a recognised
            // audio extension somewhere beneath it.
            bool emergencyReady = Directory.Exists(safety.EmergencyMusicFolder) && EnumerateAudio(safety.EmergencyMusicFolder).Any();
            // Streaming counts as configured when an encoder host is set and the port is positive;
            // the host is not contacted.
            bool streamingReady = broadcast != null && !string.IsNullOrWhiteSpace(broadcast.EncoderHost) && broadcast.EncoderPort > 0;
            long freeMb = 0;
            bool driveRead = false;
            // Any failure to read the drive leaves freeMb at 0 and driveRead false, which skips the
            // under-100 MB error below but still trips the under-1024 MB warning; a full drive reads 0 too.
            try { freeMb = new DriveInfo(Path.GetPathRoot(baseDirectory)).AvailableFreeSpace / 1024 / 1024; driveRead = true; } catch { }

            HealthCheckResult result = new HealthCheckResult();
            if (playable == 0) result.Errors++;
            if (driveRead && freeMb < 100) result.Errors++;
            if (missingMusic > 0 || missingSpots > 0 || missingQueue > 0) result.Warnings++;
            if (!emergencyReady) result.Warnings++;
            if (!streamingReady) result.Warnings++;
            // All four quality issues share a single warning.
            if (badCue > 0 || unscannedCue > 0 || duplicateFileCount > 0 || freeMb < 1024) result.Warnings++;

            StringBuilder report = new StringBuilder();
            report.AppendLine("STATION HEALTH CHECK");
            report.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            report.AppendLine();
            report.AppendLine(result.Status);
            report.AppendLine();
            report.AppendLine("Music tracks: " + songs.Count);
            report.AppendLine("Playable music tracks: " + playable);
            report.AppendLine("Missing music files: " + missingMusic);
            report.AppendLine("Pending START/END scan: " + unscannedCue);
            report.AppendLine("Suspicious START/END points: " + badCue);
            report.AppendLine("Duplicate file entries: " + duplicateFileCount);
            report.AppendLine("Missing spot files: " + missingSpots);
            report.AppendLine("Missing files in queue: " + missingQueue);
            report.AppendLine("Emergency folder: " + (emergencyReady ? "READY" : "NOT READY"));
            report.AppendLine("Streaming settings: " + (streamingReady ? "READY" : "INCOMPLETE"));
            report.AppendLine("Free disk space: " + freeMb + " MB");
            report.AppendLine("Automatic backup: " + (safety.AutomaticDailyBackup ? "ON" : "OFF"));
            report.AppendLine("Crash recovery: " + (safety.CrashRecovery ? "ON" : "OFF"));
            result.Report = report.ToString();
            return result;
        }

        /// <summary>
        /// Makes at most one backup per calendar day: a second call on the same day keeps the
        /// existing copy unless force is set. Returns an empty string when there is no library
        /// file, otherwise the target path even if nothing was copied.
        /// </summary>
        public string CreateBackup(bool force)
        {
            string source = Path.Combine(baseDirectory, "AirRadioLibrary.xml");
            if (!File.Exists(source)) return string.Empty;
            string folder = Path.Combine(baseDirectory, "Backups");
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, "AirRadioLibrary-" + DateTime.Now.ToString("yyyy-MM-dd") + ".xml");
            if (force || !File.Exists(target)) File.Copy(source, target, true);
            return target;
        }

        /// <summary>
        /// Age is judged by last write time, and retention is never shorter than three days: a
        /// value of 1 or 0 keeps three days. Files that cannot be read or deleted are skipped
        /// silently.
        /// </summary>
        public void RemoveExpiredBackups(int retentionDays)
        {
            string folder = Path.Combine(baseDirectory, "Backups");
            if (!Directory.Exists(folder)) return;
            DateTime cutoff = DateTime.Now.AddDays(-Math.Max(3, retentionDays));
            foreach (string file in Directory.GetFiles(folder, "AirRadioLibrary-*.xml"))
            {
                try { if (File.GetLastWriteTime(file) < cutoff) File.Delete(file); } catch { }
            }
        }

        /// <summary>
        /// Overwrites the live library with the most recently written backup and logs the restore.
        /// Returns false when there is no folder, no backup, or the copy fails.
        /// </summary>
        public bool TryRestoreLatestBackup()
        {
            string folder = Path.Combine(baseDirectory, "Backups");
            string target = Path.Combine(baseDirectory, "AirRadioLibrary.xml");
            if (!Directory.Exists(folder)) return false;
            string latest = Directory.GetFiles(folder, "AirRadioLibrary-*.xml").OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
            if (string.IsNullOrEmpty(latest)) return false;
            try
            {
                File.Copy(latest, target, true);
                LogEvent("CRASH RECOVERY", "Library restored from " + Path.GetFileName(latest));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ignores anything written today, so it picks the newest backup from an earlier day. That
        /// file is copied to AirRadioLibrary.restore.xml instead of over the live library, leaving
        /// the swap to whatever reads that file at start-up. Returns the source backup path, or
        /// empty on failure.
        /// </summary>
        public string StagePreviousDayBackup()
        {
            string folder = Path.Combine(baseDirectory, "Backups");
            if (!Directory.Exists(folder)) return string.Empty;
            string latest = Directory.GetFiles(folder, "AirRadioLibrary-*.xml")
                .Where(file => File.GetLastWriteTime(file).Date < DateTime.Today)
                .OrderByDescending(File.GetLastWriteTime)
                .FirstOrDefault();
            if (string.IsNullOrEmpty(latest)) return string.Empty;
            try
            {
                File.Copy(latest, Path.Combine(baseDirectory, "AirRadioLibrary.restore.xml"), true);
                LogEvent("BACKUP RESTORE", "Staged " + Path.GetFileName(latest) + " for next start");
                return latest;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Never throws: any I/O failure drops the entry. Each line is time, type and details
        /// separated by tabs, in a file named for the current year and month.
        /// </summary>
        public void LogEvent(string eventType, string details)
        {
            try
            {
                string folder = Path.Combine(baseDirectory, "Logs");
                Directory.CreateDirectory(folder);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + Safe(eventType) + "\t" + Safe(details) + Environment.NewLine;
                File.AppendAllText(Path.Combine(folder, "QuaraNo-events-" + DateTime.Now.ToString("yyyy-MM") + ".log"), line, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the folder is missing, unreadable or holds no audio. Ordering by fresh
        /// GUIDs picks one file at random.
        /// </summary>
        public PlaylistTrack CreateEmergencyTrack(string folder)
        {
            string file = EnumerateAudio(folder).OrderBy(value => Guid.NewGuid()).FirstOrDefault();
            if (string.IsNullOrEmpty(file)) return null;
            return new PlaylistTrack
            {
                Artist = "EMERGENCY",
                Title = Path.GetFileNameWithoutExtension(file),
                Category = "EMERGENCY",
                FileName = file,
                Status = "EMERGENCY BACKUP",
                Player = "AUTO",
                StartTime = DateTime.Now.ToString("HH:mm:ss")
            };
        }

        /// <summary>
        /// Searches subfolders too and materialises the list inside the try, so an access error
        /// while walking yields an empty result rather than failing later during enumeration. The
        /// extension match ignores case.
        /// </summary>
        private static IEnumerable<string> EnumerateAudio(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return Enumerable.Empty<string>();
            string[] extensions = { ".mp3", ".wav", ".wma", ".m4a", ".aac" };
            try
            {
                return Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories)
                    .Where(file => extensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    .ToList();
            }
            catch
            {
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Tabs and line breaks become spaces so one event always stays one tab-separated log line.
        /// </summary>
        private static string Safe(string value)
        {
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
        }
    }
}
