/*
 * Builds one hour of AutoDJ playlist entries by walking a fixed sequence of categories and
 * choosing one song per slot. Each pick must avoid recently played artists and titles and may not
 * extend a same-category run past the configured limit, with fallbacks when no song fits. A time
 * cursor starting at the hour start gives each track its start time and advances by that track's
 * duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AirRadioDemo.Models;

namespace AirRadioDemo.Services
{
    internal sealed class AutoDjService
    {
        private readonly AutoDjSettings settings;
        public AutoDjService(AutoDjSettings settings) { this.settings = settings; }

        public IList<PlaylistTrack> GenerateHour(IEnumerable<Song> library, DateTime hourStart)
        {
            // If nothing is left after dropping jingles, every slot yields null and the hour comes
            // back empty.
            var eligible = library.Where(s => s.Rotation != "Jingle").ToList();
            var tracks = new List<PlaylistTrack>();
            var recentArtists = new Queue<string>();
            var recentTitles = new Queue<string>();
            var clock = CategoryClock();
            string lastCategory = string.Empty;
            int run = 0;
            var cursor = hourStart;
            int position = 1;

            foreach (var category in clock)
            {
                var song = SelectSong(eligible, category, recentArtists, recentTitles, lastCategory, run);
                // Only reachable when the eligible list is empty, because the last fallback in
                // SelectSong takes any song.
                if (song == null) continue;
                // Counts consecutive picks of one category, which SelectSong compares with
                // CategoryRepeatLimit.
                if (song.Category == lastCategory) run++; else { lastCategory = song.Category; run = 1; }

                tracks.Add(new PlaylistTrack {
                    Position = position,
                    StartTime = cursor.ToString("HH:mm:ss"),
                    Artist = song.Artist,
                    Title = song.Title,
                    Category = song.Category,
                    Duration = song.Duration,
                    Player = "AIR",
                    Status = "AutoDJ",
                    FileName = song.FileName
                });
                cursor = cursor.Add(ParseDuration(song.Duration));
                // Separation minutes become queue sizes, so an ArtistSeparationMinutes of 60 keeps
                // the last 20 artists.
                Remember(recentArtists, song.Artist, settings.ArtistSeparationMinutes / 3);
                Remember(recentTitles, song.Title, settings.SongSeparationMinutes / 5);
                position++;
            }
            return tracks;
        }

        private Song SelectSong(IList<Song> songs, string category, Queue<string> recentArtists, Queue<string> recentTitles, string lastCategory, int categoryRun)
        {
            // The first query applies every rule. The second ignores separation and run limits,
            // and the third ignores category too.
            return songs.FirstOrDefault(song => song.Category == category
                && !recentArtists.Contains(song.Artist)
                && !recentTitles.Contains(song.Title)
                && (song.Category != lastCategory || categoryRun < settings.CategoryRepeatLimit))
                ?? songs.FirstOrDefault(song => song.Category == category)
                ?? songs.FirstOrDefault();
        }

        private IEnumerable<string> CategoryClock()
        {
            return new[] { "Current 1", "Current 2", "ReCurrent", "Current 3", "Gold", "Current 1", "Dance", "Pop", "Current 2", "Rock", "ReCurrent", "Other", "Current 1", "Gold", "Dance" };
        }

        private static void Remember(Queue<string> queue, string value, int maxItems)
        {
            // Drops the oldest entries so the queue never holds more than max(1, maxItems) values.
            queue.Enqueue(value);
            while (queue.Count > Math.Max(1, maxItems)) queue.Dequeue();
        }

        private static TimeSpan ParseDuration(string duration)
        {
            TimeSpan parsed;
            // Durations are read as minutes and seconds, so "03:45" becomes "00:03:45", which is
            // 3m45s. Unparseable text counts as 3 minutes.
            return TimeSpan.TryParse("00:" + duration, out parsed) ? parsed : TimeSpan.FromMinutes(3);
        }
    }

    public sealed class AutoCueResult
    {
        public bool Success { get; set; }
        public int CueStartMilliseconds { get; set; }
        public int CueEndMilliseconds { get; set; }
        public int TotalMilliseconds { get; set; }
        public double AverageRms { get; set; }
        public double PeakLevel { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Clamped to zero when the cue end comes before the cue start.
        /// </summary>
        public int EffectiveMilliseconds { get { return Math.Max(0, CueEndMilliseconds - CueStartMilliseconds); } }
    }
}
