/*
 * Runs the station's automation from a 100 ms WinForms timer. Each tick refreshes the clock and
 * deck displays, then calls a fixed chain of checks for broadcast windows, scheduled commercial
 * spots, watchdog recovery and queue refill, so the order of those calls decides which action wins
 * within a tick. Broadcast windows come from the active weekly schedule slots in
 * broadcastSettings, or from one start/end date range when no slot is active. Scheduled spots are
 * found by time window, kept to one per day key, inserted at the head of the queue, and started
 * either at once or after the current song ends. The recovery paths share activeDeck, nextDeck,
 * fading and the watchdog timestamps, and reset them together before calling PlayNext.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace AirRadioDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Active schedule slots take priority. The first active slot whose window contains now
        /// wins. If slots exist but none matches, the result is false with both bounds at MinValue,
        /// even when the date range would have matched. The single date-range window applies only
        /// when no slot is active.
        /// </summary>
        private bool TryGetBroadcastWindow(DateTime now, out DateTime start, out DateTime end)
        {
            // The field is replaced with the normalized settings before any schedule value is
            // read, so the later calls see the same object.
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (HasBroadcastScheduleSlots())
            {
                foreach (Models.BroadcastScheduleSlot slot in broadcastSettings.ScheduleSlots.Where(slot => slot != null && slot.Active))
                {
                    if (TryGetBroadcastSlotWindow(slot, now, out start, out end))
                    {
                        return true;
                    }
                }

                start = DateTime.MinValue;
                end = DateTime.MinValue;
                return false;
            }

            GetBroadcastWindow(out start, out end);
            return now >= start && now <= end;
        }

        /// <summary>
        /// Missing or unreadable slot times default to 00:00 and 23:59. An overnight slot, where
        /// the end is not after the start, is also tried from yesterday's date. Example: now
        /// Tuesday 01:00, Monday slot 22:00–02:00. Today's anchor gives Tue 22:00 to Wed 02:00,
        /// which does not match. Yesterday's anchor gives Mon 22:00 to Tue 02:00, which starts on
        /// Monday and contains now, so it returns true.
        /// </summary>
        private bool TryGetBroadcastSlotWindow(Models.BroadcastScheduleSlot slot, DateTime now, out DateTime start, out DateTime end)
        {
            TimeSpan from = ParseBroadcastTime(slot.StartTime, TimeSpan.Zero);
            TimeSpan to = ParseBroadcastTime(slot.EndTime, new TimeSpan(23, 59, 0));

            if (TryBuildBroadcastSlotWindow(slot, now.Date, from, to, now, out start, out end))
            {
                return true;
            }

            if (to <= from && TryBuildBroadcastSlotWindow(slot, now.Date.AddDays(-1), from, to, now, out start, out end))
            {
                return true;
            }

            start = DateTime.MinValue;
            end = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// The day is checked against the window's start, so an overnight window belongs to the day
        /// it begins. Both bounds are inclusive.
        /// </summary>
        private bool TryBuildBroadcastSlotWindow(Models.BroadcastScheduleSlot slot, DateTime date, TimeSpan from, TimeSpan to, DateTime now, out DateTime start, out DateTime end)
        {
            start = date.Add(from);
            end = date.Add(to);
            // Equal start and end times also roll forward, so 10:00–10:00 becomes a full 24-hour
            // window.
            if (end <= start)
            {
                end = end.AddDays(1);
            }

            if (!BroadcastScheduleDayMatches(slot.Day, start.DayOfWeek))
            {
                return false;
            }

            return now >= start && now <= end;
        }

        private bool HasBroadcastScheduleSlots()
        {
            // Null and inactive entries are ignored, so a list holding only inactive slots counts
            // as no schedule and the date range applies.
            return broadcastSettings != null && broadcastSettings.ScheduleSlots != null && broadcastSettings.ScheduleSlots.Any(slot => slot != null && slot.Active);
        }

        private static bool BroadcastScheduleDayMatches(string value, DayOfWeek day)
        {
            string normalized = NormalizeBroadcastScheduleDay(value);
            // The slot value is compared with the uppercased enum name, for example "TUESDAY".
            // EVERY DAY matches any day.
            return normalized == "EVERY DAY" || string.Equals(normalized, day.ToString().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank values, ALL, DAILY and any unrecognized text all become EVERY DAY. A misspelled
        /// day therefore makes the slot run daily rather than never.
        /// </summary>
        private static string NormalizeBroadcastScheduleDay(string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value) ? "EVERY DAY" : value.Trim().ToUpperInvariant();
            if (normalized == "ALL" || normalized == "DAILY")
            {
                return "EVERY DAY";
            }

            if (normalized == "MONDAY" || normalized == "TUESDAY" || normalized == "WEDNESDAY" || normalized == "THURSDAY" || normalized == "FRIDAY" || normalized == "SATURDAY" || normalized == "SUNDAY")
            {
                return normalized;
            }

            return "EVERY DAY";
        }

        private static string FormatBroadcastScheduleTime(TimeSpan value)
        {
            // Only hours and minutes are written, as HH:mm. Any days part and the seconds are
            // dropped.
            return value.Hours.ToString("00") + ":" + value.Minutes.ToString("00");
        }

        /// <summary>
        /// The start falls on StartDate at StartTime and the end on EndDate at EndTime. If the end
        /// is not after the start, the end moves one day later. For example, 20:00 to 06:00 on the
        /// same date becomes 20:00 to 06:00 the next day.
        /// </summary>
        private void GetBroadcastWindow(out DateTime start, out DateTime end)
        {
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            TimeSpan from = ParseBroadcastTime(broadcastSettings.StartTime, TimeSpan.Zero);
            TimeSpan to = ParseBroadcastTime(broadcastSettings.EndTime, new TimeSpan(23, 59, 0));
            start = broadcastSettings.StartDate.Date.Add(from);
            end = broadcastSettings.EndDate.Date.Add(to);

            if (end <= start)
            {
                end = end.AddDays(1);
            }
        }

        /// <summary>
        /// Only the hour and minute of a parsed value are kept, so "1.02:30:15" becomes 02:30 and
        /// "7:05:59" becomes 07:05. Null or unparsable text returns the fallback.
        /// </summary>
        private static TimeSpan ParseBroadcastTime(string value, TimeSpan fallback)
        {
            TimeSpan parsed;
            if (TimeSpan.TryParse(value, out parsed))
            {
                return new TimeSpan(parsed.Hours, parsed.Minutes, 0);
            }

            return fallback;
        }
        private void InstantClick(object sender, EventArgs e)
        {
            // The button's Tag holds the cart index. A cart with no file, or whose file no longer
            // exists, opens the assignment dialog instead of playing.
            int i = (int)((Button)sender).Tag;
            if (string.IsNullOrWhiteSpace(carts[i].FileName) || !File.Exists(carts[i].FileName))
            {
                AssignInstant(i);
                return;
            }

            // Each cart plays on its own deck named CART plus the index, apart from decks A and B.
            string jingleDeck = "CART" + i;
            Models.Song jingleSong = new Models.Song { Artist = "Instant", Title = carts[i].Name, FileName = carts[i].FileName };
            // The delegate passed to TryLoadSong repeats this same click. If loading fails,
            // nothing plays and the logo is not shown.
            if (!TryLoadSong(jingleDeck, jingleSong, delegate { InstantClick(sender, e); }))
            {
                return;
            }

            audio.Play(jingleDeck);
            ShowStationLogoForInstantJingle();
        }
        private void InstantMouseUp(object sender, MouseEventArgs e)
        {
            // A right click reassigns the cart even when it already has a working file.
            if (e.Button == MouseButtons.Right)
            {
                AssignInstant((int)((Button)sender).Tag);
            }
        }
        /// <summary>
        /// On OK, the path and a name taken from the file name are stored, the library is saved and
        /// the captions are refreshed. Cancel leaves the cart unchanged.
        /// </summary>
        private void AssignInstant(int index)
        {
            OpenFileDialog dialog = new OpenFileDialog { Title = "Set Instant " + (index + 1), Filter = "Audio|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.wma" };
            using (dialog)
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    carts[index].FileName = dialog.FileName;
                    carts[index].Name = Path.GetFileNameWithoutExtension(dialog.FileName);
                    SaveLibrary();
                    RefreshInstantLabels();
                }
            }
        }
        private void RefreshInstantLabels()
        {
            if (instantButtons == null || instantButtons.Length == 0) { return; }
            // This indexes carts by button position, so carts must have at least as many entries
            // as instantButtons. An empty cart shows a 1-based "JINGLE n" caption.
            for (int i = 0; i < instantButtons.Length; i++) { instantButtons[i].Text = string.IsNullOrWhiteSpace(carts[i].FileName) ? "JINGLE " + (i + 1) : carts[i].Name; }
        }
        private void UpdateMode()
        {
            if (autoButton != null)
            {
                autoButton.Text = automatic ? "AUTO PILOT ON" : "AUTO PILOT";
                autoButton.BackColor = automatic ? Color.Green : Color.FromArgb(148, 76, 12);
            }
            if (manualButton != null) { manualButton.BackColor = automatic ? Color.DimGray : Color.Green; }
        }
        private void StartTimers()
        {
            // The null check on timer makes repeat calls harmless; without it, a second Tick
            // handler would be attached. The fade timer is created here but not started; the
            // recovery paths stop it.
            if (timer != null) { return; }
            timer = new Timer { Interval = 100 };
            timer.Tick += TimerTick;
            timer.Start();
            fadeTimer = new Timer { Interval = 200 };
            fadeTimer.Tick += FadeTick;
        }
        /// <summary>
        /// Everything runs inside one try. When a step throws, the rest of that tick's chain is
        /// skipped, but the timer keeps firing and the next tick starts over.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            try
            {
            DateTime now = DateTime.Now;
            UpdateDemoCountdown(now);
            // Demo expiry is checked before the license and audio work, so nothing else runs once
            // time is up. Audio is shut down before the blocking message box appears.
            if (Services.ProductBrand.IsDemo && demoExpiresAt != DateTime.MinValue && now >= demoExpiresAt)
            {
                exitLogoutConfirmed = true;
                ShutdownAudioForExit();
                MessageBox.Show(this, "THE 60-MINUTE DEMO SESSION HAS ENDED.\n\nΗ ΔΟΚΙΜΗ ΤΩΝ 60 ΛΕΠΤΩΝ ΟΛΟΚΛΗΡΩΘΗΚΕ.", "VALMERIX DEMO", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }
            // A failed license check ends the tick before any audio preparation, display update or
            // scheduling.
            if (!EnsureLicenseForProtectedAction("runtime"))
            {
                return;
            }
            PrepareUpcomingAudio();
            RecoverFailedAudioVoices();
            string newClockText = now.ToString("HH:mm");
            // Labels are rewritten only when their text changes, so the 100 ms tick does not force
            // a repaint each time.
            if (clockLabel != null && !string.Equals(newClockText, lastClockText, StringComparison.Ordinal))
            {
                lastClockText = newClockText;
                clockLabel.Text = newClockText;
            }

            string newClockSecondsText = ":" + now.ToString("ss");
            if (clockSecondsLabel != null && !string.Equals(newClockSecondsText, lastClockSecondsText, StringComparison.Ordinal))
            {
                lastClockSecondsText = newClockSecondsText;
                clockSecondsLabel.Text = newClockSecondsText;
            }

            if (libraryDateLabel != null)
            {
                string englishDate = FormatEnglishLongDate(now);
                if (!string.Equals(libraryDateLabel.Text, englishDate, StringComparison.Ordinal))
                {
                    libraryDateLabel.Text = englishDate;
                }
            }
            UpdateDeck("A", timeA, totalTimeA, remainingTimeA, onAirA, posA, meterA);
            UpdateDeck("B", timeB, totalTimeB, remainingTimeB, onAirB, posB, meterB);
            RestoreArtworkAfterInstantJingle();
            // Skin views refresh at most every 2 seconds. The MinValue start makes the first tick
            // refresh at once.
            if (lastSkinRefreshAt == DateTime.MinValue || now.Subtract(lastSkinRefreshAt).TotalSeconds >= 2)
            {
                lastSkinRefreshAt = now;
                RefreshSkinLiveViews();
            }
            UpdateBroadcastSignalMeter(now);
            UpdateMicVoiceMeter();
            // Spots are queued before CheckDueSpotBreak tries to start them, and broadcast
            // handling runs before the queue is refilled and auto-advance runs.
            // EnsureAutoAudioOnAir comes after CheckAutoAdvance, so the silence guard only acts on
            // what advance left behind.
            CheckScheduledSpots(now);
            CheckPendingScheduledSpotBreak(now);
            CheckDueSpotBreak(now);
            MaintainBroadcastHotStandby(now);
            CheckBroadcastSchedule(now);
            CheckBroadcastGoLiveRequest(now);
            PrepareBroadcastStandbyDuringLastSpot(now);
            KeepCurrentSpotAudible();
            CheckBroadcastWatchdog(now);
            UpdateBroadcastFade(now);
            CheckProgramSchedules(now);
            CheckScheduleCycle(now);
            if (automatic && queue.Count < QueueTarget) { RefillQueue(); }
            CheckAutoAdvance();
            EnsureAutoAudioOnAir(now);
            UpdateSpotOnAirBanner(now);
            UpdateBroadcastButton(now);
            }
            catch (Exception ex)
            {
                DateTime now = DateTime.Now;
                // Errors are logged and announced at most once every 5 seconds. A fault that
                // repeats each tick therefore writes about one entry per 5 s instead of ten per
                // second.
                if (lastRuntimeErrorAt == DateTime.MinValue || now.Subtract(lastRuntimeErrorAt).TotalSeconds >= 5)
                {
                    lastRuntimeErrorAt = now;
                    WriteRuntimeLog("AirRadio-runtime-error.log", ex);
                    Say("Runtime recovered. Check AirRadio-runtime-error.log");
                }
            }
        }

        /// <summary>
        /// The remaining demo time appears in the first history column header as total minutes and
        /// seconds. For example, 75 min 5 s shows "75:05". A negative remainder is clamped to zero,
        /// showing "00:00".
        /// </summary>
        private void UpdateDemoCountdown(DateTime now)
        {
            if (!Services.ProductBrand.IsDemo || historyGrid == null || historyGrid.Columns.Count == 0 || demoExpiresAt == DateTime.MinValue)
            {
                return;
            }

            TimeSpan remaining = demoExpiresAt - now;
            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }

            int totalMinutes = Math.Max(0, (int)Math.Floor(remaining.TotalMinutes));
            string text = "HISTORY | DEMO LEFT " + totalMinutes.ToString("00") + ":" + remaining.Seconds.ToString("00");
            if (!string.Equals(historyGrid.Columns[0].HeaderText, text, StringComparison.Ordinal))
            {
                historyGrid.Columns[0].HeaderText = text;
                // Mono's grid does not repaint its header for a new HeaderText by itself.
                historyGrid.InvalidateColumn(0);
            }
        }

        /// <summary>
        /// Decides when automatic mode moves to the next queued item. One branch handles a deck
        /// that is playing, the other a deck that is stopped. In manual mode, or while a fade is
        /// running, the watchdog is reset so no stall or silence timer carries over.
        /// </summary>
        private void CheckAutoAdvance()
        {
            DateTime now = DateTime.Now;
            if (!automatic || fading) { ResetAutoWatchdog(); return; }
            // With no active deck, the final spot before a broadcast returns hands back to the
            // broadcast. Otherwise the queue is refilled if empty and the next item starts.
            if (string.IsNullOrEmpty(activeDeck))
            {
                if (IsLastSpotBeforeBroadcastReturn(now))
                {
                    ResumeBroadcastAfterLastSpot(now);
                    return;
                }

                if (queue.Count == 0) { RefillQueue(); }
                if (queue.Count > 0) { PlayNext(false); }
                return;
            }

            int durationMs = audio.GetPlaybackEndMilliseconds(activeDeck);
            int positionMs = audio.GetPositionMilliseconds(activeDeck);
            bool playing = audio.IsPlaying(activeDeck);
            // Playing branch. The not-playing timer is cleared, and the position is sampled so a
            // frozen player can be caught.
            if (playing)
            {
                deckNotPlayingSince = DateTime.MinValue;
                TrackPlaybackPosition(activeDeck, positionMs, now);
                if (deckPositionStalledSince != DateTime.MinValue)
                {
                    TimeSpan stalled = now.Subtract(deckPositionStalledSince);
                    // A position unchanged for WatchdogStalledSeconds while the deck still reports
                    // playing triggers a full recovery.
                    if (stalled.TotalSeconds >= WatchdogStalledSeconds) { AutoRecover("player position stalled"); return; }
                }

                // Without a known end time there is nothing to compare the position against, so a
                // playing deck is left alone.
                if (durationMs <= 0) { return; }
                int remainingMs = durationMs - positionMs;
                bool pendingSpotBreak = ShouldWaitForPendingScheduledSpotBreak();
                // The deck still reports playing past its end by the grace period. For example,
                // with a 180000 ms end, remainingMs reaches -grace once the position passes 180000
                // plus grace. A pending spot break goes first, then a due spot that was waiting.
                // Otherwise recovery is forced.
                if (remainingMs <= -WatchdogEndGraceMilliseconds && (queue.Count > 0 || pendingSpotBreak))
                {
                    if (pendingSpotBreak)
                    {
                        StartPendingScheduledSpotBreakAfterTrackEnd(now);
                        return;
                    }

                    if (ShouldWaitForCurrentTrackBeforeSpot()) { PlayNext(false); return; }
                    AutoRecover("track ended without advance");
                    return;
                }
                // Nothing advances while the final spot before the broadcast returns is playing.
                if (IsLastSpotBeforeBroadcastReturn(now)) { return; }
                bool waitForCommercialTrackEnd = ShouldWaitForCurrentTrackBeforeSpot();
                bool advanceWithoutMix = ShouldAdvanceWithoutMix();
                // The crossfade starts when the remaining time drops to the lead. For example,
                // with a 5000 ms lead on a 200000 ms track, PlayNext fires at position 195000. A
                // spot, or a song ahead of a due spot, instead plays to its end plus grace with no
                // lead.
                int leadMs = advanceWithoutMix ? 0 : GetCrossfadeLeadMilliseconds();
                if (pendingSpotBreak)
                {
                    if (remainingMs <= -WatchdogEndGraceMilliseconds)
                    {
                        StartPendingScheduledSpotBreakAfterTrackEnd(now);
                        return;
                    }
                }
                else if (positionMs > 0 && queue.Count > 0)
                {
                    if (waitForCommercialTrackEnd)
                    {
                        if (remainingMs <= -WatchdogEndGraceMilliseconds) { PlayNext(false); return; }
                    }
                    else if (advanceWithoutMix)
                    {
                        if (remainingMs <= -WatchdogEndGraceMilliseconds) { PlayNext(false); return; }
                    }
                    else if (remainingMs <= leadMs) { PlayNext(false); return; }
                }
            }
            else
            {
                // Stopped branch. The time since the deck was first seen stopped gates each
                // action, so a gap shorter than the thresholds (0.05 to 0.8 s) is ignored.
                if (deckNotPlayingSince == DateTime.MinValue) { deckNotPlayingSince = now; }
                double notPlayingSeconds = now.Subtract(deckNotPlayingSince).TotalSeconds;
                int remainingMs = durationMs > 0 ? durationMs - positionMs : 0;

                if (IsLastSpotBeforeBroadcastReturn(now))
                {
                    // The broadcast resumes only after 0.8 s of silence following the last spot.
                    if (notPlayingSeconds >= 0.8)
                    {
                        ResumeBroadcastAfterLastSpot(now);
                    }
                    return;
                }

                if (ShouldWaitForPendingScheduledSpotBreak() && notPlayingSeconds >= 0.05)
                {
                    StartPendingScheduledSpotBreakAfterTrackEnd(now);
                    return;
                }

                if (queue.Count > 0 && notPlayingSeconds >= 0.08)
                {
                    // The next item starts only if the track length is unknown or the track
                    // stopped within WatchdogSilenceRemainingMilliseconds of its end. A stop
                    // further from the end falls through to the checks below.
                    if (durationMs <= 0 || remainingMs <= WatchdogSilenceRemainingMilliseconds)
                    {
                        PlayNext(false);
                        return;
                    }
                }

                if ((ShouldAdvanceWithoutMix() || ShouldWaitForCurrentTrackBeforeSpot()) && queue.Count > 0 && notPlayingSeconds >= 0.05)
                {
                    PlayNext(false);
                    return;
                }

                // A stop that lasts WatchdogStoppedSeconds forces recovery. The logged reason
                // depends on whether the track stopped near its end.
                if (notPlayingSeconds >= WatchdogStoppedSeconds && (durationMs <= 0 || positionMs <= 0 || remainingMs <= WatchdogSilenceRemainingMilliseconds || queue.Count > 0))
                {
                    AutoRecover(remainingMs <= WatchdogSilenceRemainingMilliseconds ? "silence gap guarded" : "player stopped");
                }
            }
        }

        private bool ShouldAdvanceWithoutMix()
        {
            // Spot tracks hand over without a crossfade, so the next item starts only after the
            // spot ends.
            return IsSpotTrack(currentTrack);
        }

        private bool ShouldWaitForCurrentTrackBeforeSpot()
        {
            // True when the queue head is a spot that is due and the current track is not a spot.
            // The song then plays to its end instead of crossfading into the spot.
            return queue != null && queue.Count > 0 && IsSpotTrack(queue[0]) && IsQueuedSpotDueNow(queue[0], DateTime.Now) && !IsSpotTrack(currentTrack);
        }

        /// <summary>
        /// A change of deck or of position resets the stall clock, and an unchanged position starts
        /// it once. After ResetAutoWatchdog, watchdogDeck is empty, so the first sample always
        /// takes the deck-change path and records a baseline.
        /// </summary>
        private void TrackPlaybackPosition(string deck, int position, DateTime now) { if (!string.Equals(watchdogDeck, deck, StringComparison.OrdinalIgnoreCase)) { watchdogDeck = deck; watchdogPosition = position; deckPositionStalledSince = DateTime.MinValue; return; } if (position != watchdogPosition) { watchdogPosition = position; deckPositionStalledSince = DateTime.MinValue; return; } if (position >= 0 && deckPositionStalledSince == DateTime.MinValue) { deckPositionStalledSince = now; } }
        private void AutoRecover(string reason)
        {
            DateTime now = DateTime.Now;
            // lastAutoRecoveryAt is shared with ForceAutoAudioOnAir, so the two recovery paths
            // together restart playback at most once per 900 ms.
            if (lastAutoRecoveryAt != DateTime.MinValue && now.Subtract(lastAutoRecoveryAt).TotalMilliseconds < 900) { return; }
            lastAutoRecoveryAt = now;
            // Errors from stopping the deck are swallowed so the state reset below always runs.
            try { if (!string.IsNullOrEmpty(activeDeck)) { audio.Stop(activeDeck); } } catch { }
            fading = false;
            if (fadeTimer != null) { fadeTimer.Stop(); }
            activeDeck = null;
            nextDeck = "A";
            ResetAutoWatchdog();
            if (safetySettings != null && safetySettings.EventLogEnabled) { safetyService.LogEvent("WATCHDOG", reason); }
            if (queue.Count == 0) { RefillQueue(); }
            // PlayNext is called even with an empty queue; the message says it then checks for
            // emergency music.
            if (queue.Count > 0) { Say("WATCHDOG PRO: " + reason + " - next track"); PlayNext(false); }
            else { Say("WATCHDOG PRO: queue empty - checking emergency music"); PlayNext(false); }
        }

        /// <summary>
        /// Silence guard for automatic mode. The timer is cleared while a live broadcast or a fade
        /// owns the output, or while a broadcast is requested and neither the current nor the next
        /// item is a spot. The first silent tick only records the time; the hard restart follows
        /// after AutoSilentRestartSeconds.
        /// </summary>
        private void EnsureAutoAudioOnAir(DateTime now)
        {
            if (!automatic || broadcasting || fading) { autoSilentSince = DateTime.MinValue; return; }
            bool broadcastHasSpotNext = broadcastRequested && ((currentTrack != null && IsSpotTrack(currentTrack)) || (queue != null && queue.Count > 0 && IsSpotTrack(queue[0])));
            if (broadcastRequested && !broadcastHasSpotNext) { autoSilentSince = DateTime.MinValue; return; }

            if (!string.IsNullOrEmpty(activeDeck) && audio.IsPlaying(activeDeck))
            {
                // Audio is playing, so the active deck's audio is restored and the silence timer
                // is cleared.
                RestoreActiveDeckAudio();
                autoSilentSince = DateTime.MinValue;
                return;
            }

            if (queue.Count == 0) { RefillQueue(); }
            // With nothing queued and no deck, there is nothing to restart, so the guard stays
            // idle.
            if (queue.Count == 0 && string.IsNullOrEmpty(activeDeck)) { autoSilentSince = DateTime.MinValue; return; }
            if (autoSilentSince == DateTime.MinValue) { autoSilentSince = now; return; }

            if (now.Subtract(autoSilentSince).TotalSeconds >= AutoSilentRestartSeconds) { ForceAutoAudioOnAir("AUTO AUDIO GUARD"); }
        }

        /// <summary>
        /// Hard reset of playback state. Decks A and B are closed and the monitor output is
        /// stopped. The BROADCAST player and the schedule-related broadcast flags are cleared only
        /// when no broadcast is requested, so a requested broadcast keeps them.
        /// </summary>
        private void ForceAutoAudioOnAir(string reason)
        {
            DateTime now = DateTime.Now;
            if (lastAutoRecoveryAt != DateTime.MinValue && now.Subtract(lastAutoRecoveryAt).TotalMilliseconds < 900) { return; }
            lastAutoRecoveryAt = now;

            try
            {
                fading = false;
                if (fadeTimer != null) { fadeTimer.Stop(); }
                monitorAudio.Stop();
                if (!broadcastRequested) { audio.SetVolume("BROADCAST", 0); audio.Stop("BROADCAST"); audio.ClosePlayer("BROADCAST"); }
                audio.ClosePlayer("A");
                audio.ClosePlayer("B");
            }
            catch { }

            automatic = true;
            broadcasting = false;
            broadcastFallbackToAuto = false;
            broadcastFadeIn = false;
            broadcastWaitingForAudio = false;
            broadcastBufferAfterSpots = false;
            if (!broadcastRequested)
            {
                broadcastScheduleControlled = false;
                broadcastStandby = false;
                broadcastInterruptedForSpots = false;
            }
            activeDeck = null;
            nextDeck = "A";
            currentTrack = null;
            currentTrackStartedAt = DateTime.MinValue;
            // Both loaded-deck records are cleared together with the closed players, so no deck is
            // still recorded as holding a song.
            loadedA = null;
            loadedB = null;
            autoSilentSince = DateTime.MinValue;
            ResetAutoWatchdog();

            if (queue.Count == 0) { RefillQueue(); }
            if (queue.Count > 0) { Say(reason + ": restart audio"); PlayNext(false); RestoreActiveDeckAudio(); }
            else { Say(reason + ": queue empty - checking emergency music"); PlayNext(false); }
        }

        /// <summary>
        /// A position of -1 and an empty deck name mark the watchdog as having no baseline.
        /// </summary>
        private void ResetAutoWatchdog() { deckNotPlayingSince = DateTime.MinValue; deckPositionStalledSince = DateTime.MinValue; watchdogDeck = string.Empty; watchdogPosition = -1; }

        /// <summary>
        /// A spot is due from its time until 90 seconds later; 14:00:00 is due through 14:01:30
        /// inclusive. Inactive spots, dates outside StartDate/EndDate (MinValue leaves that side
        /// open), other weekdays and unparsable times are skipped. Each queued spot records two
        /// keys, Id|date and its due key, plus LastQueuedDate. Later ticks inside the same
        /// 90-second window therefore skip it.
        /// </summary>
        private void CheckScheduledSpots(DateTime now)
        {
            if (spotSchedules == null || spotSchedules.Count == 0) { return; }
            List<Models.SpotScheduleItem> due = new List<Models.SpotScheduleItem>();
            string dateKey = now.ToString("yyyyMMdd");
            foreach (Models.SpotScheduleItem schedule in spotSchedules)
            {
                if (!schedule.Active) { continue; }
                if (schedule.StartDate != DateTime.MinValue && now.Date < schedule.StartDate.Date) { continue; }
                if (schedule.EndDate != DateTime.MinValue && now.Date > schedule.EndDate.Date) { continue; }
                if (!IsSpotActiveForDay(schedule, now.DayOfWeek)) { continue; }
                TimeSpan timeOfDay;
                if (!TimeSpan.TryParse(schedule.Time, out timeOfDay)) { continue; }
                DateTime scheduleDate = now.Date.Add(timeOfDay);
                DateTime endWindow = scheduleDate.AddSeconds(90);
                string key = schedule.Id + "|" + dateKey;
                string dueKey = SpotDueKey(schedule, dateKey);
                // LastQueuedDate is matched as either the plain date or the due key, and this line
                // sets it to the due key.
                bool alreadyQueuedToday = string.Equals(schedule.LastQueuedDate, dateKey, StringComparison.OrdinalIgnoreCase) || string.Equals(schedule.LastQueuedDate, dueKey, StringComparison.OrdinalIgnoreCase);
                if (now < scheduleDate || now > endWindow || alreadyQueuedToday || queuedSpotKeys.Contains(key) || queuedSpotKeys.Contains(dueKey) || IsSpotAlreadyQueuedOrPlaying(schedule)) { continue; }
                due.Add(schedule);
                queuedSpotKeys.Add(key);
                queuedSpotKeys.Add(dueKey);
                schedule.LastQueuedDate = dueKey;
            }
            if (due.Count == 0) { return; }
            RemoveDuplicateScheduledSpotsFromQueue();
            // After ordering, spots that share a due key are reduced to the first one.
            List<Models.SpotScheduleItem> ordered = OrderSpotSchedules(due).GroupBy(schedule => SpotDueKey(schedule, dateKey), StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
            QueueScheduledSpotBreakNow(ordered, now);
        }

        /// <summary>
        /// The held break is released once the current song no longer holds it. The list is copied
        /// and cleared before queueing, so a later tick cannot queue the same break again.
        /// </summary>
        private void CheckPendingScheduledSpotBreak(DateTime now)
        {
            if (pendingScheduledSpotBreak.Count == 0) { return; }
            if (ShouldHoldScheduledSpotBreakForCurrentSong(now)) { return; }

            List<Models.SpotScheduleItem> ready = pendingScheduledSpotBreak.ToList();
            pendingScheduledSpotBreak.Clear();
            QueueScheduledSpotBreakNow(ready, now);
        }

        private bool ShouldWaitForPendingScheduledSpotBreak()
        {
            // A pending break waits only in pure automatic mode, with no broadcast requested,
            // running or interrupted for spots, and with a song (not a spot) playing.
            return pendingScheduledSpotBreak.Count > 0 && automatic && !broadcastRequested && !broadcasting && !broadcastInterruptedForSpots && !IsSpotTrack(currentTrack);
        }

        /// <summary>
        /// The current deck is stopped and dropped, so the hold check finds no active deck and
        /// returns false, and the held break is queued right away.
        /// </summary>
        private void StartPendingScheduledSpotBreakAfterTrackEnd(DateTime now)
        {
            if (pendingScheduledSpotBreak.Count == 0) { return; }
            try { if (!string.IsNullOrEmpty(activeDeck)) { audio.Stop(activeDeck); } } catch { }
            activeDeck = null;
            nextDeck = "A";
            ResetAutoWatchdog();
            CheckPendingScheduledSpotBreak(now);
        }

        /// <summary>
        /// While the song is fading or still playing it holds the break. When the deck has stopped
        /// short of its end minus the grace period, with both times known, it also holds. In every
        /// other case it does not hold.
        /// </summary>
        private bool ShouldHoldScheduledSpotBreakForCurrentSong(DateTime now)
        {
            if (!CommercialSpotsWaitForSong()) { return false; }
            if (!automatic || broadcastRequested || broadcasting || broadcastInterruptedForSpots) { return false; }
            if (IsSpotTrack(currentTrack)) { return false; }
            if (string.IsNullOrEmpty(activeDeck)) { return false; }
            if (fading) { return true; }
            if (audio.IsPlaying(activeDeck)) { return true; }
            int durationMs = audio.GetPlaybackEndMilliseconds(activeDeck);
            int positionMs = audio.GetPositionMilliseconds(activeDeck);
            return durationMs > 0 && positionMs > 0 && positionMs < durationMs - WatchdogEndGraceMilliseconds;
        }

        private void AddPendingScheduledSpots(IEnumerable<Models.SpotScheduleItem> schedulesToAdd, string dateKey)
        {
            if (schedulesToAdd == null) { return; }
            // Keys from breaks already pending are loaded first, so a spot is skipped both when it
            // is already pending and when it repeats within this batch.
            HashSet<string> pendingKeys = new HashSet<string>(pendingScheduledSpotBreak.Select(schedule => SpotDueKey(schedule, dateKey)), StringComparer.OrdinalIgnoreCase);
            foreach (Models.SpotScheduleItem schedule in schedulesToAdd)
            {
                string key = SpotDueKey(schedule, dateKey);
                if (pendingKeys.Contains(key)) { continue; }
                pendingScheduledSpotBreak.Add(schedule);
                pendingKeys.Add(key);
            }
        }

        /// <summary>
        /// Duplicates are removed both before and after insertion; only the second pass's count is
        /// reported.
        /// </summary>
        private void QueueScheduledSpotBreakNow(IList<Models.SpotScheduleItem> schedulesToQueue, DateTime now)
        {
            if (schedulesToQueue == null || schedulesToQueue.Count == 0) { return; }
            RemoveDuplicateScheduledSpotsFromQueue();

            List<Models.SpotScheduleItem> ordered = OrderSpotSchedules(schedulesToQueue).GroupBy(schedule => SpotDueKey(schedule, now.ToString("yyyyMMdd")), StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
            // Inserting from last to first at index 0 keeps the order. [S1, S2, S3] is inserted as
            // S3, then S2, then S1, leaving S1, S2, S3 ahead of the music.
            for (int index = ordered.Count - 1; index >= 0; index--) { queue.Insert(0, ToSpotTrack(ordered[index])); }
            int removed = RemoveDuplicateScheduledSpotsFromQueue();
            RenumberQueue();
            SaveLibrary();
            RefreshQueue();
            Say("SPOT SAFETY: queued " + ordered.Count + " scheduled spots" + (removed > 0 ? " | duplicates removed " + removed : ""));
            // The broadcast path is tried first. Only when it does not start the break does the
            // normal due-spot check run.
            if (!TryStartQueuedSpotBreakForBroadcast(now))
            {
                CheckDueSpotBreak(now);
            }
        }

        /// <summary>
        /// Starts the queue-head spot once it is due and no earlier spot is still playing. When a
        /// broadcast is requested, running or interrupted, the broadcast routine decides. In manual
        /// mode the spot waits.
        /// </summary>
        private void CheckDueSpotBreak(DateTime now)
        {
            if (queue == null || queue.Count == 0) { return; }

            Models.PlaylistTrack next = queue[0];
            if (!IsSpotTrack(next)) { return; }
            if (!IsQueuedSpotDueNow(next, now)) { return; }
            if (IsCurrentSpotStillPlaying(now)) { return; }

            if (broadcastRequested || broadcasting || broadcastInterruptedForSpots)
            {
                TryStartQueuedSpotBreakForBroadcast(now);
                return;
            }
            if (!automatic) { return; }
            if (ShouldHoldDueSpotUntilCurrentTrackEnds()) { return; }

            if (!string.IsNullOrEmpty(activeDeck) && !IsSpotTrack(currentTrack))
            {
                // The current song is stopped and its deck dropped, so PlayNext treats the song
                // as finished and starts the spot now.
                audio.Stop(activeDeck);
                activeDeck = null;
                nextDeck = "A";
                ResetAutoWatchdog();
            }

            // The queue head is checked again before PlayNext starts it.
            if (queue.Count > 0 && IsSpotTrack(queue[0]))
            {
                Say("SPOT SAFETY: scheduled spot on time");
                PlayNext(false);
            }
        }

        private bool ShouldHoldDueSpotUntilCurrentTrackEnds()
        {
            if (queue == null || queue.Count == 0) { return false; }
            return ShouldHoldSpotUntilCurrentTrackEnds(queue[0], false);
        }


        /// <summary>
        /// A spot with no readable time counts as due at once. Otherwise it is due from 250 ms
        /// before its time on today's date; a 09:30:00 spot is due from 09:29:59.750, and a time
        /// already past today is due immediately.
        /// </summary>
        private bool IsQueuedSpotDueNow(Models.PlaylistTrack track, DateTime now)
        {
            TimeSpan time;
            if (!TryGetSpotTrackTime(track, out time))
            {
                return true;
            }

            DateTime dueAt = now.Date.Add(time);
            if (now < dueAt.AddMilliseconds(-250))
            {
                return false;
            }

            return true;
        }
    }
}
