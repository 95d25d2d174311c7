/*
 * Fills a playlist queue by cycling through a category pattern. The pattern comes from the
 * schedule rule active at the current day and hour, or from the joined RadioCategories.MusicOnly
 * list when no rule applies. Refill walks that pattern and tries looser pickers in turn. It never
 * adds a file or an artist/title pair already in the queue, or the artist just queued. On its
 * strict pass it also skips songs and artists heard within the separation windows that
 * RememberPlayed feeds. The pattern position and the rotation counter persist between calls, so
 * each refill continues the earlier rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AirRadioDemo.Models;

namespace AirRadioDemo.Services
{
    public sealed class AutoQueueService
    {
        /// <summary>
        /// Songs added at most this many days before now, and not dated in the future, are
        /// preferred by PickByPriority and tagged as new entries.
        /// </summary>
        private const int NewEntryPriorityDays = 15;
        /// <summary>
        /// Keyed by the normalized artist|title key, or by the normalized file name when both are
        /// blank, so RememberPlayed and IsRecent build the same key.
        /// </summary>
        private readonly Dictionary<string, DateTime> recentAutoPlays;
        /// <summary>
        /// Last play time per normalized artist, read by IsArtistRecent.
        /// </summary>
        private readonly Dictionary<string, DateTime> recentArtistPlays;
        /// <summary>
        /// Mixing the tick count with a GUID hash keeps two instances created in the same tick from
        /// sharing a seed.
        /// </summary>
        private readonly Random random;
        private AutoDjSettings settings;
        /// <summary>
        /// Only ever incremented and read modulo the pattern length, so it keeps running across
        /// Refill calls even when the active pattern changes.
        /// </summary>
        private int sequenceIndex;
        /// <summary>
        /// Shared by all pickers, each pick advances it once, and it is taken modulo whichever
        /// candidate list is being used.
        /// </summary>
        private int songIndex;

        public AutoQueueService()
        {
            recentAutoPlays = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            recentArtistPlays = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            random = new Random(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
            settings = AutoDjSettings.Default();
        }

        public void ApplySettings(AutoDjSettings autoDjSettings)
        {
            settings = autoDjSettings ?? AutoDjSettings.Default();
        }

        /// <summary>
        /// The Math.Max keeps the exclusive upper bound at least 1, so a zero or negative count
        /// gives 0 instead of throwing; otherwise the start falls in 0..songCount-1.
        /// </summary>
        public void RandomizeSongStart(int songCount)
        {
            songIndex = random.Next(0, Math.Max(1, songCount));
        }

        public void ResetScheduleSequence()
        {
            sequenceIndex = 0;
        }

        public bool HasActiveSchedule(IList<ScheduleRule> rules, DateTime now)
        {
            return FindRule(rules, now) != null;
        }

        /// <summary>
        /// Appends until the queue reaches targetCount or the attempt budget runs out. An empty or
        /// null song list leaves the queue untouched.
        /// </summary>
        public void Refill(IList<PlaylistTrack> queue, IList<Song> songs, IList<ScheduleRule> rules, int targetCount, DateTime now)
        {
            if (songs == null || songs.Count == 0)
            {
                return;
            }

            ScheduleRule activeRule = FindRule(rules, now);
            bool hasRule = activeRule != null;
            string[] pattern = GetPattern(activeRule);
            // The two sets seed duplicate detection from what is already queued and are extended
            // as songs are added below.
            HashSet<string> queuedFiles = new HashSet<string>(queue.Select(track => NormalizeFile(track.FileName)), StringComparer.OrdinalIgnoreCase);
            HashSet<string> queuedTitles = new HashSet<string>(queue.Select(track => TrackTitleKey(track.Artist, track.Title)).Where(key => key.Length > 0), StringComparer.OrdinalIgnoreCase);
            // Takes the last non-spot artist already in the queue, so the first new pick cannot
            // repeat it across the boundary.
            string lastArtist = queue.Where(track => track != null && !RadioCategories.IsSpots(track.Category)).Select(track => NormalizeText(track.Artist)).Where(artist => artist.Length > 0).LastOrDefault() ?? string.Empty;
            int misses = 0;
            // Every loop pass counts against maxMisses, even a successful one. With 3 queued,
            // target 10 and a 3-item pattern, needed is 7, the factor is max(4,6)=6, and the
            // budget is max(32,42)=42.
            int needed = Math.Max(1, targetCount - queue.Count);
            int maxMisses = Math.Max(32, needed * Math.Max(4, pattern.Length * 2));

            while (queue.Count < targetCount && misses < maxMisses)
            {
                misses++;
                // The position advances even when nothing is found, so a category with no usable
                // song is skipped rather than retried.
                string category = pattern[sequenceIndex % pattern.Length];
                sequenceIndex++;

                Song song = PickSong(songs, category, queuedFiles, queuedTitles, lastArtist, now, true);
                if (song == null)
                {
                    // The second pass drops the separation windows but keeps the duplicate and
                    // adjacent-artist checks.
                    song = PickSong(songs, category, queuedFiles, queuedTitles, lastArtist, now, false);
                }
                // While a rule is active only songs of the requested category may be queued.
                // Without one, any non-spot song may fill in, first honoring separation and then
                // ignoring it.
                if (song == null && !hasRule)
                {
                    song = PickAnySong(songs, queuedFiles, queuedTitles, lastArtist, now);
                }
                if (song == null && !hasRule)
                {
                    song = PickFallbackSong(songs, queuedFiles, queuedTitles, lastArtist);
                }
                if (song == null)
                {
                    continue;
                }

                // A song counts as a new entry only if it matches the requested category; a song
                // found by the category-free fallbacks never gets the priority status.
                bool newEntry = RadioCategories.Same(song.Category, category) && IsNewEntry(song, now);
                queue.Add(new PlaylistTrack
                {
                    Position = queue.Count + 1,
                    StartTime = now.ToString("HH:mm:ss"),
                    Artist = song.Artist,
                    Title = song.Title,
                    Category = song.Category,
                    Duration = song.Duration,
                    Player = "AUTO",
                    Status = newEntry ? "NEW ENTRY PRIORITY" : "AUTO REFILL",
                    FileName = song.FileName
                });
                // Adding to the local sets keeps later picks in this same call from repeating the
                // song or placing the same artist back to back.
                queuedFiles.Add(NormalizeFile(song.FileName));
                string titleKey = TrackTitleKey(song.Artist, song.Title);
                if (titleKey.Length > 0)
                {
                    queuedTitles.Add(titleKey);
                }
                lastArtist = NormalizeText(song.Artist);
            }
        }

        /// <summary>
        /// Two calls return equal strings exactly when the resolved patterns match, for example
        /// "Pop,Rock,Pop".
        /// </summary>
        public string GetPatternSignature(IList<ScheduleRule> rules, DateTime now)
        {
            ScheduleRule rule = FindRule(rules, now);
            return string.Join(",", GetPattern(rule));
        }

        /// <summary>
        /// Null tracks are ignored. The key falls back to the file name the same way IsRecent does,
        /// so blank-titled tracks are still tracked.
        /// </summary>
        public void RememberPlayed(PlaylistTrack track, DateTime playedAt)
        {
            if (track == null)
            {
                return;
            }

            string titleKey = TrackTitleKey(track.Artist, track.Title);
            if (titleKey.Length == 0)
            {
                titleKey = NormalizeFile(track.FileName);
            }
            if (titleKey.Length > 0)
            {
                recentAutoPlays[titleKey] = playedAt;
            }

            string normalizedArtist = NormalizeText(track.Artist);
            if (normalizedArtist.Length > 0)
            {
                recentArtistPlays[normalizedArtist] = playedAt;
            }
        }

        /// <summary>
        /// Spot categories are always excluded, even if one is named in the pattern. With
        /// honorRecent false, only the two separation filters are lifted.
        /// </summary>
        private Song PickSong(IList<Song> songs, string category, ISet<string> queuedFiles, ISet<string> queuedTitles, string lastArtist, DateTime now, bool honorRecent)
        {
            List<Song> matches = songs
                .Where(s => RadioCategories.Same(s.Category, category))
                .Where(s => !RadioCategories.IsSpots(s.Category))
                .Where(s => !queuedFiles.Contains(NormalizeFile(s.FileName)))
                .Where(s => !queuedTitles.Contains(TrackTitleKey(s.Artist, s.Title)))
                .Where(s => !SameArtist(s.Artist, lastArtist))
                .Where(s => !honorRecent || !IsRecent(s, now))
                .Where(s => !honorRecent || !IsArtistRecent(s, now))
                .ToList();
            if (matches.Count == 0)
            {
                return null;
            }

            return PickByPriority(matches, now);
        }

        private Song PickAnySong(IList<Song> songs, ISet<string> queuedFiles, ISet<string> queuedTitles, string lastArtist, DateTime now)
        {
            List<Song> matches = songs
                .Where(s => !RadioCategories.IsSpots(s.Category))
                .Where(s => !queuedFiles.Contains(NormalizeFile(s.FileName)))
                .Where(s => !queuedTitles.Contains(TrackTitleKey(s.Artist, s.Title)))
                .Where(s => !SameArtist(s.Artist, lastArtist))
                .Where(s => !IsRecent(s, now))
                .Where(s => !IsArtistRecent(s, now))
                .ToList();
            if (matches.Count == 0)
            {
                return null;
            }

            return PickByRotation(matches);
        }

        private Song PickFallbackSong(IList<Song> songs, ISet<string> queuedFiles, ISet<string> queuedTitles, string lastArtist)
        {
            List<Song> matches = songs
                .Where(s => !RadioCategories.IsSpots(s.Category))
                .Where(s => !queuedFiles.Contains(NormalizeFile(s.FileName)))
                .Where(s => !queuedTitles.Contains(TrackTitleKey(s.Artist, s.Title)))
                .Where(s => !SameArtist(s.Artist, lastArtist))
                .ToList();
            return matches.Count == 0 ? null : PickByRotation(matches);
        }

        /// <summary>
        /// New entries take precedence over the rest. The same rotation counter picks within
        /// whichever list is used, so repeated calls walk through it.
        /// </summary>
        private Song PickByPriority(IList<Song> matches, DateTime now)
        {
            List<Song> newEntries = matches.Where(song => IsNewEntry(song, now)).ToList();
            if (newEntries.Count > 0)
            {
                return newEntries[songIndex++ % newEntries.Count];
            }

            return matches[songIndex++ % matches.Count];
        }

        private Song PickByRotation(IList<Song> matches)
        {
            return matches[songIndex++ % matches.Count];
        }

        /// <summary>
        /// The first rule in list order whose day and hour match wins. Hours are end-exclusive. If
        /// start is after end the window wraps midnight, so 22 to 6 covers 22, 23 and 0 through 5.
        /// Equal start and end never match.
        /// </summary>
        private static ScheduleRule FindRule(IList<ScheduleRule> rules, DateTime now)
        {
            if (rules == null)
            {
                return null;
            }

            int hour = now.Hour;
            foreach (ScheduleRule rule in rules)
            {
                if (!RuleAppliesToDay(rule, now.DayOfWeek))
                {
                    continue;
                }

                bool insideRule = rule.StartHour <= rule.EndHour
                    ? hour >= rule.StartHour && hour < rule.EndHour
                    : hour >= rule.StartHour || hour < rule.EndHour;
                if (insideRule)
                {
                    return rule;
                }
            }

            return null;
        }

        /// <summary>
        /// A null rule or blank day list applies every day. Tokens may be numbers in DayOfWeek
        /// numbering (0 is Sunday) or case-insensitive names, so "1,Tuesday" means Monday and
        /// Tuesday.
        /// </summary>
        internal static bool RuleAppliesToDay(ScheduleRule rule, DayOfWeek day)
        {
            if (rule == null || string.IsNullOrWhiteSpace(rule.DaysOfWeek))
            {
                return true;
            }

            string[] tokens = rule.DaysOfWeek.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in tokens)
            {
                int number;
                if (int.TryParse(token.Trim(), out number) && number == (int)day)
                {
                    return true;
                }

                DayOfWeek parsed;
                if (Enum.TryParse(token.Trim(), true, out parsed) && parsed == day)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Entries are split on commas and trimmed. A pattern with no non-empty entries falls back
        /// to the single category "Pop", so Refill always has at least one slot.
        /// </summary>
        private static string[] GetPattern(ScheduleRule rule)
        {
            string raw = rule == null ? string.Join(",", RadioCategories.MusicOnly) : rule.CategoryPattern;
            string[] parts = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim();
            }

            return parts.Length == 0 ? new[] { "Pop" } : parts;
        }

        /// <summary>
        /// The window is at least one minute even if the setting is zero or negative.
        /// </summary>
        private bool IsRecent(Song song, DateTime now)
        {
            string key = TrackTitleKey(song.Artist, song.Title);
            if (key.Length == 0)
            {
                key = NormalizeFile(song.FileName);
            }

            DateTime playedAt;
            return recentAutoPlays.TryGetValue(key, out playedAt) &&
                now.Subtract(playedAt).TotalMinutes < Math.Max(1, settings.SongSeparationMinutes);
        }

        private bool IsArtistRecent(Song song, DateTime now)
        {
            string normalizedArtist = NormalizeText(song == null ? null : song.Artist);
            if (normalizedArtist.Length == 0)
            {
                return false;
            }

            DateTime playedAt;
            return recentArtistPlays.TryGetValue(normalizedArtist, out playedAt) &&
                now.Subtract(playedAt).TotalMinutes < Math.Max(1, settings.ArtistSeparationMinutes);
        }

        private static bool SameArtist(string artist, string normalizedOther)
        {
            string normalized = NormalizeText(artist);
            return normalized.Length > 0 && normalizedOther.Length > 0 && string.Equals(normalized, normalizedOther, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// DateTime.MinValue marks an unknown date and never counts. A future date gives a negative
        /// age and is excluded; exactly 15.0 days still counts.
        /// </summary>
        private static bool IsNewEntry(Song song, DateTime now)
        {
            if (song == null || song.DateAdded == DateTime.MinValue)
            {
                return false;
            }

            double age = now.Subtract(song.DateAdded).TotalDays;
            return age >= 0 && age <= NewEntryPriorityDays;
        }

        /// <summary>
        /// An artist-only song gives "artist|". Only when both parts are blank does the key become
        /// empty, and callers then fall back to the file name or skip the key.
        /// </summary>
        private static string TrackTitleKey(string artist, string title)
        {
            string normalized = NormalizeText(artist) + "|" + NormalizeText(title);
            return normalized == "|" ? string.Empty : normalized;
        }

        /// <summary>
        /// Lowercases, drops punctuation and collapses whitespace runs, so "  AC/DC  Live!" becomes
        /// "acdc live".
        /// </summary>
        private static string NormalizeText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string normalized = value.Trim().ToLowerInvariant();
            StringBuilder clean = new StringBuilder(normalized.Length);
            foreach (char c in normalized)
            {
                if (char.IsLetterOrDigit(c))
                {
                    clean.Append(c);
                }
                else if (char.IsWhiteSpace(c))
                {
                    clean.Append(' ');
                }
            }
            return string.Join(" ", clean.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string NormalizeFile(string fileName)
        {
            return MusicImportService.NormalizePath(fileName);
        }
    }
}
