/*
 * Switches the air between the automated decks "A"/"B" and a live stream played on a separate
 * "BROADCAST" player, driven by periodic checks that receive the current time. Shared flags on the
 * form act as a state machine: broadcastRequested, broadcasting, broadcastStandby,
 * broadcastFallbackToAuto and broadcastInterruptedForSpots, plus the timestamps beside them. The
 * schedule, go-live, watchdog and fade checks each read and advance this state. The stream is kept
 * loaded at volume 0 as a hot standby, so going live only raises its volume. Queued spots take
 * priority over the broadcast: they silence the stream, and the broadcast resumes after the last
 * spot. Deck volumes are scaled per song and capped by a limiter taken from the monitor settings.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using NAudio.Wave;
using AirRadioDemo.Models;

namespace AirRadioDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Takes the broadcast off air and gives the air back to automation. With
        /// keepBroadcastRequest true (stream failure), the request stays, broadcastFallbackToAuto
        /// is set and the player is closed, so CheckBroadcastWatchdog can retry later. With false
        /// (a deliberate end), the request and schedule control are cleared and the stream is kept
        /// loaded but silent as a hot standby.
        /// </summary>
        private void StartAutoReliefAfterBroadcast(string reason, bool keepBroadcastRequest)
        {
            broadcasting = false;
            broadcastFallbackToAuto = keepBroadcastRequest;
            broadcastFadeIn = false;
            broadcastWaitingForAudio = false;
            broadcastBufferAfterSpots = false;
            broadcastStandby = false;
            broadcastStandbyStartedAt = DateTime.MinValue;
            broadcastStandbyRetryAt = DateTime.MinValue;
            broadcastInterruptedForSpots = false;
            broadcastFadeOutDeck = string.Empty;
            broadcastNotPlayingSince = DateTime.MinValue;
            // Example: a failure at 12:00:00 allows the watchdog to call BeginBroadcastNow on the
            // first tick at or after 12:00:15, if IsBroadcastRetryAllowed also passes.
            broadcastRetryAt = keepBroadcastRequest ? DateTime.Now.AddSeconds(15) : DateTime.MinValue;
            if (!keepBroadcastRequest)
            {
                broadcastRequested = false;
                broadcastScheduleControlled = false;
            }

            monitorAudio.Stop();
            if (keepBroadcastRequest)
            {
                // On failure the player is closed rather than kept warm, so a retry starts from a
                // fresh load, and the standby fields stay cleared to match.
                audio.Stop("BROADCAST");
                audio.ClosePlayer("BROADCAST");
                broadcastStandby = false;
                broadcastStandbyStartedAt = DateTime.MinValue;
                broadcastStandbyRetryAt = DateTime.MinValue;
            }
            else
            {
                KeepBroadcastHotStandbySilent(DateTime.Now);
            }
            // Deck selection is reset so that PlayNext starts on deck "A" with automation on.
            audio.Stop("A/B");
            automatic = true;
            activeDeck = null;
            nextDeck = "A";
            // The queue is refilled before PlayNext so relief has something to play; if it is
            // still empty, no deck starts.
            RefillQueue();
            UpdateMode();
            if (queue.Count > 0) PlayNext(false);
            // The deck just started may have been silenced by an earlier fade or by broadcast
            // handling, so its guarded volume is set back to full.
            RestoreActiveDeckAudio();
            UpdateBroadcastButton(DateTime.Now);
            Say("AUTO RELIEF 28 - " + reason);
        }

        /// <summary>
        /// Follows the broadcast schedule when scheduling is enabled and a stream URL is set. The
        /// order is suppression first, then the end of the window, then the start of the window.
        /// </summary>
        private void CheckBroadcastSchedule(DateTime now)
        {
            if (broadcastSettings == null || !broadcastSettings.UseSchedule) return;
            if (string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl)) return;
            // While the window is suppressed, the schedule cannot raise a request and the stream
            // stays a silent standby. A broadcast already on air is not stopped here; only its
            // request flags are cleared.
            if (IsBroadcastScheduleSuppressed(now))
            {
                broadcastRequested = false;
                broadcastScheduleControlled = false;
                broadcastFallbackToAuto = false;
                if (!broadcasting) KeepBroadcastHotStandbySilent(now);
                return;
            }
            // Only a request the schedule itself made (broadcastScheduleControlled) is ended when
            // the window closes, so a manual request outlives the window.
            if (broadcastRequested && broadcastScheduleControlled && HasBroadcastScheduleEnded(now))
            {
                broadcastRequested = false;
                broadcastScheduleControlled = false;
                if (broadcasting)
                {
                    StartAutoReliefAfterBroadcast("scheduled broadcast ended", false);
                }
                else
                {
                    KeepBroadcastHotStandbySilent(now);
                    broadcastFallbackToAuto = false;
                    broadcastInterruptedForSpots = false;
                    UpdateBroadcastButton(now);
                }
                return;
            }
            // The request is raised once when the window opens. A request that already exists,
            // such as a manual one, is left as is and is not marked as schedule-controlled.
            if (!broadcastRequested && IsBroadcastInSchedule(now))
            {
                broadcastRequested = true;
                broadcastScheduleControlled = true;
                broadcastInterruptedForSpots = false;
            }
            if (broadcastRequested && IsBroadcastInSchedule(now) && !broadcasting)
            {
                // A queued spot at the head of the queue goes first; while a spot is playing or
                // due, the start waits for a later tick. The reason text tells a return after
                // spots apart from a plain scheduled start.
                if (TryStartQueuedSpotBreakForBroadcast(now)) return;
                if (IsSpotBreakBlockingBroadcast()) return;
                BeginBroadcastNow(broadcastInterruptedForSpots ? "resume after spots" : "scheduled start");
            }
        }

        private void CheckBroadcastGoLiveRequest(DateTime now)
        {
            // Handles any pending request, scheduled or manual. It is skipped while a failure
            // retry is pending, because CheckBroadcastWatchdog owns that retry.
            if (!broadcastRequested || broadcasting || broadcastFallbackToAuto) return;
            if (broadcastInterruptedForSpots && IsSpotBreakBlockingBroadcast()) return;
            if (TryStartQueuedSpotBreakForBroadcast(now)) return;
            if (IsSpotBreakBlockingBroadcast()) return;
            BeginBroadcastNow(broadcastInterruptedForSpots ? "resume after spots" : "standby ready");
        }

        /// <summary>
        /// Guards a requested broadcast. It ends schedule-controlled requests whose window is over,
        /// turns lasting silence on air into auto relief, and retries a failed stream once the
        /// retry time is reached.
        /// </summary>
        private void CheckBroadcastWatchdog(DateTime now)
        {
            if (!broadcastRequested) return;
            if (broadcastSettings != null && broadcastSettings.UseSchedule && broadcastScheduleControlled && HasBroadcastScheduleEnded(now))
            {
                broadcastRequested = false;
                broadcastScheduleControlled = false;
                if (broadcasting)
                {
                    StartAutoReliefAfterBroadcast("scheduled broadcast ended", false);
                }
                else
                {
                    KeepBroadcastHotStandbySilent(now);
                    broadcastFallbackToAuto = false;
                    broadcastInterruptedForSpots = false;
                    broadcastWaitingForAudio = false;
                    UpdateBroadcastButton(now);
                }
                return;
            }
            // While a spot break holds the broadcast off, the watchdog does nothing; the return
            // comes through ResumeBroadcastAfterLastSpot or CheckBroadcastGoLiveRequest.
            if (broadcastInterruptedForSpots && !broadcasting) return;

            if (broadcasting)
            {
                if (audio.IsPlaying("BROADCAST"))
                {
                    // Any tick on which the stream is heard resets the silence timer, so only
                    // continuous silence counts.
                    broadcastNotPlayingSince = DateTime.MinValue;
                    return;
                }
                // Gives 8 seconds after the last start for buffering, then needs 3 seconds of
                // continuous silence. Example: start 10:00:00, audio stops at 10:00:05; the tick
                // at 10:00:08 records the silence, and relief fires on the first tick at or after
                // 10:00:11.
                if (now.Subtract(broadcastLastStart).TotalSeconds < 8) return;
                if (broadcastNotPlayingSince == DateTime.MinValue) broadcastNotPlayingSince = now;
                if (now.Subtract(broadcastNotPlayingSince).TotalSeconds >= 3)
                    StartAutoReliefAfterBroadcast("broadcast audio lost", true);
                return;
            }

            if (broadcastFallbackToAuto && now >= broadcastRetryAt && IsBroadcastRetryAllowed(now))
            {
                BeginBroadcastNow("retry");
            }
        }

        /// <summary>
        /// While waiting for stream audio, keeps automation playing until the BROADCAST player
        /// reports playing, then cuts live. Otherwise, once broadcastFadeIn is set and
        /// nextBroadcastFadeStep has passed, StartBroadcastFade raises the stream to full volume in
        /// one step.
        /// </summary>
        private void UpdateBroadcastFade(DateTime now)
        {
            if (!broadcasting) return;
            if (broadcastWaitingForAudio)
            {
                if (!audio.IsPlaying("BROADCAST"))
                {
                    KeepProgramAliveDuringBroadcastBuffer();
                    return;
                }
                CutToBroadcastLive(now);
                return;
            }
            if (!broadcastFadeIn) return;
            if (now < nextBroadcastFadeStep) return;

            StartBroadcastFade(now);
        }

        /// <summary>
        /// Puts the stream at full volume and stops only the deck named in broadcastFadeOutDeck.
        /// Unlike CutToBroadcastLive, it leaves the other deck, the mode display and the button
        /// unchanged.
        /// </summary>
        private void StartBroadcastFade(DateTime now)
        {
            broadcastWaitingForAudio = false;
            broadcastBufferAfterSpots = false;
            broadcastFadeIn = false;
            nextBroadcastFadeStep = now;
            audio.SetVolume("BROADCAST", 1000);
            if (!string.IsNullOrEmpty(broadcastFadeOutDeck))
            {
                audio.Stop(broadcastFadeOutDeck);
                broadcastFadeOutDeck = string.Empty;
            }
            activeDeck = null;
            nextDeck = "A";
        }

        /// <summary>
        /// Makes the stream the only audible source: full volume, both decks stopped and deck
        /// selection reset. It then refreshes the mode and the button and announces the stream
        /// name, or an empty name when no settings exist.
        /// </summary>
        private void CutToBroadcastLive(DateTime now)
        {
            broadcastWaitingForAudio = false;
            broadcastBufferAfterSpots = false;
            broadcastFadeIn = false;
            nextBroadcastFadeStep = now;
            audio.SetVolume("BROADCAST", 1000);
            audio.Stop("A/B");
            activeDeck = null;
            nextDeck = "A";
            UpdateMode();
            UpdateBroadcastButton(now);
            Say("BROADCAST LIVE - " + (broadcastSettings == null ? string.Empty : broadcastSettings.StreamName));
        }

        /// <summary>
        /// Prevents dead air while the stream buffers by restarting automation when no deck is
        /// playing. It does nothing when the buffering follows a spot break
        /// (broadcastBufferAfterSpots), so automation does not cut in at that point.
        /// </summary>
        private void KeepProgramAliveDuringBroadcastBuffer()
        {
            if (!broadcastWaitingForAudio) return;
            if (broadcastBufferAfterSpots) return;
            if (!string.IsNullOrEmpty(activeDeck) && audio.IsPlaying(activeDeck)) return;
            automatic = true;
            UpdateMode();
            if (queue.Count == 0) RefillQueue();
            if (queue.Count > 0) PlayNext(false);
        }

        /// <summary>
        /// Applies saved broadcast settings at once. It reloads the standby player, which may use a
        /// new URL, and then follows the schedule: inside the window it requests and starts the
        /// broadcast, outside it ends a schedule-controlled broadcast. Clearing the suppression
        /// lets the new schedule take effect right away.
        /// </summary>
        private void ApplyBroadcastSettingsNow(DateTime now)
        {
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            broadcastScheduleSuppressedUntil = DateTime.MinValue;
            // PrepareBroadcastStandby returns early while broadcastStandby is true, so the standby
            // is closed first to force the next step to load the current URL. While broadcasting,
            // MaintainBroadcastHotStandby does nothing.
            CloseBroadcastStandby();
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                UpdateBroadcastButton(now);
                return;
            }

            MaintainBroadcastHotStandby(now);

            if (!broadcastSettings.UseSchedule)
            {
                UpdateBroadcastButton(now);
                return;
            }

            if (HasBroadcastScheduleEnded(now) || !IsBroadcastInSchedule(now))
            {
                if (broadcasting && broadcastScheduleControlled)
                {
                    broadcastRequested = false;
                    broadcastScheduleControlled = false;
                    StartAutoReliefAfterBroadcast("broadcast settings applied", false);
                    return;
                }
                // Only a schedule-controlled request is dropped outside the window; a manual
                // request that is not on air stays pending.
                if (broadcastScheduleControlled) broadcastRequested = false;
                broadcastFallbackToAuto = false;
                broadcastInterruptedForSpots = false;
                broadcastWaitingForAudio = false;
                UpdateBroadcastButton(now);
                return;
            }

            broadcastRequested = true;
            broadcastScheduleControlled = true;
            broadcastFallbackToAuto = false;
            if (!broadcasting)
            {
                BeginBroadcastNow("settings applied");
                return;
            }
            UpdateBroadcastButton(now);
        }

        /// <summary>
        /// Same reload as ApplyBroadcastSettingsNow, but this method never starts a broadcast.
        /// Inside the window and off air it clears the request, so on its next tick
        /// CheckBroadcastSchedule sees no request during the window and raises one that is
        /// schedule-controlled.
        /// </summary>
        private void ApplyBroadcastSettingsAfterSave(DateTime now)
        {
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            broadcastScheduleSuppressedUntil = DateTime.MinValue;
            CloseBroadcastStandby();
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                UpdateBroadcastButton(now);
                return;
            }

            MaintainBroadcastHotStandby(now);

            if (!broadcastSettings.UseSchedule)
            {
                UpdateBroadcastButton(now);
                return;
            }

            if (!IsBroadcastInSchedule(now))
            {
                if (broadcasting && broadcastScheduleControlled)
                {
                    broadcastRequested = false;
                    broadcastScheduleControlled = false;
                    StartAutoReliefAfterBroadcast("broadcast schedule saved", false);
                    return;
                }
                // Here a schedule-controlled broadcast on air has already returned, so this test
                // holds only when off air. A manual broadcast on air therefore survives saving a
                // schedule.
                if (!broadcasting || broadcastScheduleControlled)
                {
                    broadcastRequested = false;
                    broadcastScheduleControlled = false;
                    broadcastFallbackToAuto = false;
                    broadcastInterruptedForSpots = false;
                    broadcastWaitingForAudio = false;
                }
                UpdateBroadcastButton(now);
                return;
            }

            // A broadcast already on air inside the window is left untouched.
            if (broadcasting)
            {
                UpdateBroadcastButton(now);
                return;
            }

            broadcastRequested = false;
            broadcastScheduleControlled = false;
            broadcastFallbackToAuto = false;
            broadcastInterruptedForSpots = false;
            broadcastWaitingForAudio = false;
            UpdateBroadcastButton(now);
        }

        private int GetBroadcastFadeMilliseconds()
        {
            // A fixed fade length of 800 ms.
            return 800;
        }

        /// <summary>
        /// Keeps the stream warm while off air. With no URL, any standby player is closed;
        /// otherwise the health check runs.
        /// </summary>
        private void MaintainBroadcastHotStandby(DateTime now)
        {
            if (broadcasting) return;
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                CloseBroadcastStandby();
                return;
            }
            MaintainBroadcastStandby(now);
        }

        /// <summary>
        /// Checks the standby player each tick. "playing" and "buffering" count as healthy.
        /// "stream" is given 5 seconds after the load. Any other mode is nudged with Play, and if
        /// the player is still unhealthy 2 seconds after the first nudge, it is reloaded. Example:
        /// first nudge at 10:00:00 sets the retry to 10:00:02, a tick at 10:00:01 nudges again, and
        /// a tick at 10:00:02 reloads.
        /// </summary>
        private void MaintainBroadcastStandby(DateTime now)
        {
            if (broadcasting) return;
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl)) return;
            if (!broadcastStandby)
            {
                PrepareBroadcastStandby(now);
                return;
            }
            // Volume is set to 0 both before and after Play, so nudging the standby keeps it at
            // zero volume.
            audio.SetVolume("BROADCAST", 0);
            string mode = audio.GetMode("BROADCAST");
            if (IsBroadcastStandbyReadyMode(mode))
            {
                broadcastStandbyRetryAt = DateTime.MinValue;
                return;
            }
            if (string.Equals(mode, "buffering", StringComparison.OrdinalIgnoreCase))
            {
                broadcastStandbyRetryAt = DateTime.MinValue;
                return;
            }
            if (string.Equals(mode, "stream", StringComparison.OrdinalIgnoreCase) &&
                broadcastStandbyStartedAt != DateTime.MinValue &&
                now.Subtract(broadcastStandbyStartedAt).TotalSeconds < 5)
            {
                return;
            }
            audio.Play("BROADCAST");
            audio.SetVolume("BROADCAST", 0);
            if (broadcastStandbyRetryAt == DateTime.MinValue)
            {
                broadcastStandbyRetryAt = now.AddSeconds(2);
                return;
            }
            if (now >= broadcastStandbyRetryAt)
            {
                broadcastStandby = false;
                broadcastStandbyStartedAt = DateTime.MinValue;
                broadcastStandbyRetryAt = DateTime.MinValue;
                PrepareBroadcastStandby(now);
            }
        }

        /// <summary>
        /// Does a fresh load of the stream: close, load the URL, volume 0, play. The load time is
        /// recorded for the warmup check in IsBroadcastStandbyReady. It is a no-op while
        /// broadcasting or already in standby, so callers clear broadcastStandby to force a reload.
        /// </summary>
        private void PrepareBroadcastStandby(DateTime now)
        {
            if (broadcasting || broadcastStandby) return;
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl)) return;
            audio.ClosePlayer("BROADCAST");
            audio.LoadStream("BROADCAST", broadcastSettings.StreamUrl, broadcastSettings.StreamName);
            audio.SetVolume("BROADCAST", 0);
            audio.Play("BROADCAST");
            broadcastStandby = true;
            broadcastStandbyStartedAt = now;
            broadcastStandbyRetryAt = DateTime.MinValue;
            broadcastWaitingForAudio = false;
            broadcastFadeIn = false;
            UpdateBroadcastButton(now);
        }

        /// <summary>
        /// Reuses a player that is already loaded instead of reloading it; "loaded" means any mode
        /// other than blank, "empty" or "error". A loaded player that is not playing is restarted
        /// at volume 0. A player with no usable load gets a fresh PrepareBroadcastStandby.
        /// </summary>
        private void KeepBroadcastHotStandbySilent(DateTime now)
        {
            if (broadcasting) return;
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl)) return;

            audio.SetVolume("BROADCAST", 0);
            string mode = audio.GetMode("BROADCAST");
            if (IsBroadcastPlayerLoadedMode(mode))
            {
                if (!IsBroadcastStandbyReadyMode(mode))
                {
                    audio.Play("BROADCAST");
                    audio.SetVolume("BROADCAST", 0);
                }
                broadcastStandby = true;
                // Backdating a player that is already playing by the warmup makes
                // IsBroadcastStandbyReady pass at once. With a warmup of W ms, now minus startedAt
                // equals W, which is not below W.
                if (IsBroadcastStandbyReadyMode(mode))
                    broadcastStandbyStartedAt = now.AddMilliseconds(-BroadcastStandbyWarmupMilliseconds);
                else if (broadcastStandbyStartedAt == DateTime.MinValue)
                    broadcastStandbyStartedAt = now;
                broadcastStandbyRetryAt = DateTime.MinValue;
                broadcastWaitingForAudio = false;
                broadcastFadeIn = false;
                UpdateBroadcastButton(now);
                return;
            }

            broadcastStandby = false;
            broadcastStandbyStartedAt = DateTime.MinValue;
            broadcastStandbyRetryAt = DateTime.MinValue;
            PrepareBroadcastStandby(now);
        }

        /// <summary>
        /// Pre-rolls the stream near the end of the last spot so the return to broadcast finds it
        /// running. A standby that is not playing gets a 1-second grace period before it is
        /// reloaded.
        /// </summary>
        private void PrepareBroadcastStandbyDuringLastSpot(DateTime now)
        {
            if (!ShouldPrepareBroadcastReturnStandby(now)) return;
            if (!broadcastStandby)
            {
                PrepareBroadcastStandby(now);
                return;
            }

            audio.SetVolume("BROADCAST", 0);
            if (audio.IsPlaying("BROADCAST"))
            {
                broadcastStandbyRetryAt = DateTime.MinValue;
                return;
            }
            if (broadcastStandbyRetryAt == DateTime.MinValue)
            {
                broadcastStandbyRetryAt = now.AddSeconds(1);
                return;
            }
            if (now >= broadcastStandbyRetryAt)
            {
                broadcastStandby = false;
                broadcastStandbyStartedAt = DateTime.MinValue;
                broadcastStandbyRetryAt = DateTime.MinValue;
                PrepareBroadcastStandby(now);
            }
        }

        /// <summary>
        /// True only for the final spot before a broadcast return, when the spot has played at
        /// least the minimum age and its remaining time is within the lead. Example: end 30000 and
        /// position 26500 leave 3500 ms, which passes with a lead of 4000 and fails with a lead of
        /// 3000. A spot next in the queue defers the pre-roll to that spot.
        /// </summary>
        private bool ShouldPrepareBroadcastReturnStandby(DateTime now)
        {
            if (BroadcastReturnStandbyLeadMilliseconds <= 0) return false;
            if (!broadcastRequested || broadcasting || broadcastFallbackToAuto) return false;
            if (!broadcastInterruptedForSpots && !IsBroadcastSpotPriorityWindow(now)) return false;
            if (!IsBroadcastRetryAllowed(now)) return false;
            if (!IsSpotTrack(currentTrack)) return false;
            if (!IsCurrentSpotStillPlaying(now)) return false;
            if (string.IsNullOrEmpty(activeDeck) || !audio.IsPlaying(activeDeck)) return false;

            // An unknown start time counts as age 0.
            int currentSpotAge = currentTrackStartedAt == DateTime.MinValue ? 0 : (int)now.Subtract(currentTrackStartedAt).TotalMilliseconds;
            if (currentSpotAge < BroadcastReturnStandbyMinimumSpotAgeMilliseconds) return false;

            int endPosition = audio.GetPlaybackEndMilliseconds(activeDeck);
            int position = audio.GetPositionMilliseconds(activeDeck);
            // An end or position of zero or less is treated as unknown, and no pre-roll happens.
            if (endPosition <= 0 || position <= 0) return false;
            if (endPosition - position > BroadcastReturnStandbyLeadMilliseconds) return false;
            return queue == null || queue.Count == 0 || !IsSpotTrack(queue[0]);
        }

        /// <summary>
        /// Raises the current spot's deck to full volume through SetDeckOutputVolume, so the level
        /// factor and limiter still apply.
        /// </summary>
        private void KeepCurrentSpotAudible()
        {
            if (!IsSpotTrack(currentTrack)) return;
            if (string.IsNullOrEmpty(activeDeck)) return;
            if (audio.IsPlaying(activeDeck))
            {
                SetDeckOutputVolume(activeDeck, 1000);
            }
        }

        private void PrepareDeckAudioLevel(string deck, Song song, bool isSpot)
        {
            if (string.IsNullOrWhiteSpace(deck)) return;
            // The factor is stored per deck and read later by ApplyDeckAudioGuard whenever that
            // deck's volume is set.
            deckLevelFactors[deck] = CalculateDeckLevelFactor(song, isSpot);
        }

        private void SetDeckOutputVolume(string deck, int volume)
        {
            if (string.IsNullOrWhiteSpace(deck)) return;
            // Only decks "A" and "B" (in any letter case) get the level factor and limiter; other
            // players, such as "BROADCAST", receive the volume unchanged.
            if (!String.Equals(deck, "A", StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(deck, "B", StringComparison.OrdinalIgnoreCase))
            {
                audio.SetVolume(deck, volume);
                return;
            }
            audio.SetVolume(deck, ApplyDeckAudioGuard(deck, volume));
        }

        private void RestoreActiveDeckAudio()
        {
            if (String.IsNullOrEmpty(activeDeck)) return;
            if (!audio.IsPlaying(activeDeck)) return;
            SetDeckOutputVolume(activeDeck, 1000);
        }

        /// <summary>
        /// Clamps the volume to 0–1000, scales it by the deck's stored factor (1.0 if none is
        /// stored), clamps again, then caps it at the limiter ceiling if the limiter is on.
        /// Example: 1000 × 1.06 = 1060 → 1000 → 950 in the default mode, 920 in the radio mode or
        /// 980 in the processor-lite mode.
        /// </summary>
        private int ApplyDeckAudioGuard(string deck, int volume)
        {
            monitorSettings = NormalizeMonitorSettings(monitorSettings);
            int safeVolume = Math.Max(0, Math.Min(1000, volume));
            double factor;
            if (!deckLevelFactors.TryGetValue(deck, out factor)) factor = 1.0;
            int guarded = Math.Max(0, Math.Min(1000, (int)Math.Round(safeVolume * factor)));
            if (monitorSettings.SafetyLimiter)
            {
                string mode = NormalizeAutoLevelMode(monitorSettings.AutoLevelMode);
                int limiterCeiling = 950;
                if (mode == AutoLevelRadio)
                {
                    limiterCeiling = 920;
                }
                else if (mode == AutoLevelProcessorLite)
                {
                    limiterCeiling = 980;
                }
                guarded = Math.Min(guarded, limiterCeiling);
            }
            return guarded;
        }

        /// <summary>
        /// Returns 1.0 for spots, for the off mode, and for songs that are missing, unscanned or
        /// have an RMS of zero or less. Otherwise the factor is target RMS divided by song RMS,
        /// clamped, limited by the peak ceiling and clamped again. Example (default mode): RMS 0.12
        /// gives 1.5, clamped to 1.06; with the limiter on and a peak of 0.98, the cap 0.96/0.98 ≈
        /// 0.98 gives about 0.98.
        /// </summary>
        private double CalculateDeckLevelFactor(Song song, bool isSpot)
        {
            monitorSettings = NormalizeMonitorSettings(monitorSettings);
            string mode = NormalizeAutoLevelMode(monitorSettings.AutoLevelMode);
            if (isSpot || mode == AutoLevelOff || song == null || !song.AudioLevelScanned || song.AudioLevelRms <= 0)
            {
                return 1.0;
            }

            double targetRms = 0.18;
            double minFactor = 0.82;
            double maxFactor = 1.06;
            double peakCeiling = 0.96;
            double minimumDeckFactor = 0.55;
            double maximumDeckFactor = 1.15;
            if (mode == AutoLevelRadio)
            {
                targetRms = 0.16;
                minFactor = 0.70;
                maxFactor = 1.12;
                peakCeiling = 0.94;
            }
            else if (mode == AutoLevelProcessorLite)
            {
                targetRms = 0.20;
                minFactor = 0.78;
                maxFactor = 1.20;
                peakCeiling = 0.90;
                minimumDeckFactor = 0.60;
                maximumDeckFactor = 1.25;
            }

            double factor = targetRms / song.AudioLevelRms;
            factor = Math.Max(minFactor, Math.Min(maxFactor, factor));
            if (monitorSettings.SafetyLimiter && song.AudioPeakLevel > peakCeiling)
            {
                factor = Math.Min(factor, peakCeiling / song.AudioPeakLevel);
            }
            // The outer range is applied last, so it can raise a factor that the peak cap pushed
            // below minimumDeckFactor.
            return Math.Max(minimumDeckFactor, Math.Min(maximumDeckFactor, factor));
        }

        /// <summary>
        /// Maps a fade step to a volume from 0 to 1000, linear by default. The smooth radio curve
        /// uses 3r² − 2r³. Example: step 1 of 4 gives r = 0.25, so 250 linear or 156 smooth for a
        /// fade-in, and 750 or 844 for a fade-out. A totalSteps of zero or less jumps straight to
        /// the end value.
        /// </summary>
        private int CalculateFadeVolume(int step, int totalSteps, bool fadeIn)
        {
            if (totalSteps <= 0) return fadeIn ? 1000 : 0;
            double ratio = Math.Max(0.0, Math.Min(1.0, step / (double)totalSteps));
            if (NormalizeMixCurve(monitorSettings == null ? null : monitorSettings.MixCurve) == MixCurveSmoothRadio)
            {
                ratio = ratio * ratio * (3.0 - (2.0 * ratio));
            }
            double value = fadeIn ? ratio : (1.0 - ratio);
            return Math.Max(0, Math.Min(1000, (int)Math.Round(value * 1000.0)));
        }

        private void CloseBroadcastStandby()
        {
            // Acts only while the standby flag is set.
            if (!broadcastStandby) return;
            broadcastStandby = false;
            broadcastStandbyStartedAt = DateTime.MinValue;
            broadcastStandbyRetryAt = DateTime.MinValue;
            broadcastWaitingForAudio = false;
            broadcastFadeIn = false;
            audio.Stop("BROADCAST");
            audio.ClosePlayer("BROADCAST");
        }

        /// <summary>
        /// Ready means the warmup time since the standby started has passed and the player reports
        /// "playing".
        /// </summary>
        private bool IsBroadcastStandbyReady(DateTime now)
        {
            if (!broadcastStandby || broadcastStandbyStartedAt == DateTime.MinValue) return false;
            if (now.Subtract(broadcastStandbyStartedAt).TotalMilliseconds < BroadcastStandbyWarmupMilliseconds) return false;
            string mode = audio.GetMode("BROADCAST");
            return IsBroadcastStandbyReadyMode(mode);
        }

        private static bool IsBroadcastStandbyReadyMode(string mode)
        {
            return String.Equals(mode, "playing", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsBroadcastPlayerLoadedMode(string mode)
        {
            return !String.IsNullOrWhiteSpace(mode)
                && !String.Equals(mode, "empty", StringComparison.OrdinalIgnoreCase)
                && !String.Equals(mode, "error", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ignores the rest of the current schedule window by storing its end time. It does nothing
        /// when scheduling is off or no window contains now.
        /// </summary>
        private void SuppressCurrentBroadcastSchedule(DateTime now)
        {
            if (broadcastSettings == null || !broadcastSettings.UseSchedule) return;

            DateTime start;
            DateTime end;
            if (!TryGetBroadcastWindow(now, out start, out end)) return;
            broadcastScheduleSuppressedUntil = end;
        }

        private bool IsBroadcastScheduleSuppressed(DateTime now)
        {
            if (broadcastScheduleSuppressedUntil == DateTime.MinValue) return false;
            // Suppression holds up to and including the stored end, and it clears itself on the
            // first check after that.
            if (now <= broadcastScheduleSuppressedUntil) return true;
            broadcastScheduleSuppressedUntil = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Same dead-air guard as KeepProgramAliveDuringBroadcastBuffer, but it applies whenever
        /// the program is off air, without checking the buffering flags.
        /// </summary>
        private void KeepProgramAliveDuringBroadcastWarmup()
        {
            if (broadcasting) return;
            if (!string.IsNullOrEmpty(activeDeck) && audio.IsPlaying(activeDeck)) return;
            automatic = true;
            UpdateMode();
            if (queue.Count == 0) RefillQueue();
            if (queue.Count > 0) PlayNext(false);
        }

        private bool IsBroadcastSpotPriorityWindow(DateTime now)
        {
            // Without a schedule, any request, live broadcast or spot interruption counts as the
            // priority window; with a schedule, only the time inside a window counts.
            if (broadcastSettings == null || !broadcastSettings.UseSchedule)
                return broadcastRequested || broadcasting || broadcastInterruptedForSpots;
            return IsBroadcastInSchedule(now);
        }

        private bool IsSpotBreakBlockingBroadcast()
        {
            // Reads the clock itself instead of taking it from the caller.
            DateTime now = DateTime.Now;
            if (IsCurrentSpotStillPlaying(now)) return true;
            return queue != null && queue.Count > 0 && IsSpotTrack(queue[0]) && IsQueuedSpotDueNow(queue[0], now);
        }

        /// <summary>
        /// Debounces a spot's end. A running fade counts as playing. The first silent tick records
        /// the time and still returns true, and silence counts only after 800 ms. Failing that, the
        /// spot counts as playing for 2 seconds after it started. Example: silent ticks at +0 ms
        /// and +500 ms return true; at +900 ms the result depends on the start-time fallback.
        /// </summary>
        private bool IsCurrentSpotStillPlaying(DateTime now)
        {
            if (!IsSpotTrack(currentTrack)) return false;
            if (fading) return true;
            if (!string.IsNullOrEmpty(activeDeck))
            {
                if (audio.IsPlaying(activeDeck))
                {
                    deckNotPlayingSince = DateTime.MinValue;
                    return true;
                }
                if (deckNotPlayingSince == DateTime.MinValue)
                {
                    deckNotPlayingSince = now;
                    return true;
                }
                TimeSpan gap = now.Subtract(deckNotPlayingSince);
                if (gap.TotalMilliseconds < 800) return true;
            }
            if (currentTrackStartedAt != DateTime.MinValue)
                return now.Subtract(currentTrackStartedAt).TotalSeconds < 2;
            return false;
        }

        /// <summary>
        /// Uses the same gates as ShouldPrepareBroadcastReturnStandby, without the position and age
        /// checks.
        /// </summary>
        private bool IsLastSpotBeforeBroadcastReturn(DateTime now)
        {
            if (!broadcastRequested || broadcasting || broadcastFallbackToAuto) return false;
            if (!broadcastInterruptedForSpots && !IsBroadcastSpotPriorityWindow(now)) return false;
            if (!IsBroadcastRetryAllowed(now)) return false;
            if (!IsSpotTrack(currentTrack)) return false;
            return queue == null || queue.Count == 0 || !IsSpotTrack(queue[0]);
        }

        private void ResumeBroadcastAfterLastSpot(DateTime now)
        {
            if (!IsLastSpotBeforeBroadcastReturn(now)) return;
            // The flag is set before BeginBroadcastNow so the broadcast start is treated as a
            // return after spots.
            broadcastInterruptedForSpots = true;
            BeginBroadcastNow("resume after spots");
        }

        /// <summary>
        /// When the queue head is a spot, no spot is playing and a broadcast is wanted, this
        /// silences the stream but keeps it as standby, cancels fades and fallback, and gives the
        /// air to automation to play the spot. It returns true when it takes over, and callers then
        /// skip starting the broadcast.
        /// </summary>
        private bool TryStartQueuedSpotBreakForBroadcast(DateTime now)
        {
            if (queue == null || queue.Count == 0 || !IsSpotTrack(queue[0])) return false;
            if (IsCurrentSpotStillPlaying(now)) return false;

            bool shouldPreserveBroadcast = broadcastRequested || broadcasting || broadcastInterruptedForSpots;
            if (!shouldPreserveBroadcast) return false;

            if (broadcasting)
            {
                audio.SetVolume("BROADCAST", 0);
                broadcastStandby = true;
                // A stream that was live is already running, so its start is backdated by the
                // warmup and it counts as ready for the return.
                broadcastStandbyStartedAt = now.AddMilliseconds(-BroadcastStandbyWarmupMilliseconds);
                broadcastStandbyRetryAt = DateTime.MinValue;
            }
            else if (broadcastStandby)
            {
                audio.SetVolume("BROADCAST", 0);
                if (broadcastStandbyStartedAt == DateTime.MinValue) broadcastStandbyStartedAt = now;
                broadcastStandbyRetryAt = DateTime.MinValue;
            }

            // Records whether to come back to the broadcast after the break: yes if it was
            // requested or the priority window is open.
            broadcastInterruptedForSpots = broadcastRequested || IsBroadcastSpotPriorityWindow(now);
            broadcasting = false;
            broadcastFallbackToAuto = false;
            broadcastFadeIn = false;
            broadcastWaitingForAudio = false;
            broadcastBufferAfterSpots = false;
            broadcastFadeOutDeck = string.Empty;
            broadcastNotPlayingSince = DateTime.MinValue;
            broadcastRetryAt = DateTime.MinValue;
            // Any deck fade in progress is cancelled, because the decks are stopped and restarted
            // just below.
            fading = false;
            if (fadeTimer != null) fadeTimer.Stop();

            monitorAudio.Stop();
            audio.Stop("A/B");
            automatic = true;
            activeDeck = null;
            nextDeck = "A";
            UpdateMode();
            PlayNext(false);
            KeepCurrentSpotAudible();
            UpdateBroadcastButton(now);
            Say("SPOTS PRIORITY - scheduled spots");
            return true;
        }

        /// <summary>
        /// Picks the button text and colour from the broadcast state, in priority order:
        /// unrequested standby, pending retry, requested standby, on air (live or buffering),
        /// waiting for spots, and idle. The blink phase flips on a call made 420 ms or more after
        /// the last flip.
        /// </summary>
        private void UpdateBroadcastButton(DateTime now)
        {
            if (broadcastStartButton == null) return;
            if (now >= nextBroadcastBlink)
            {
                broadcastBlinkOn = !broadcastBlinkOn;
                nextBroadcastBlink = now.AddMilliseconds(420);
            }

            if (!broadcastRequested && broadcastStandby && !broadcasting)
            {
                bool ready = IsBroadcastStandbyReady(now);
                broadcastStartButton.Text = ready ? (broadcastBlinkOn ? "STREAM READY" : "HOT STANDBY") : (broadcastBlinkOn ? "STREAM WARMUP" : "HOT STANDBY");
                broadcastStartButton.BackColor = ready ? (broadcastBlinkOn ? Color.FromArgb(0, 132, 120) : Color.FromArgb(0, 96, 80)) : (broadcastBlinkOn ? Color.FromArgb(48, 92, 128) : Color.FromArgb(28, 60, 92));
                broadcastStartButton.ForeColor = Color.White;
                return;
            }

            if (broadcastRequested && broadcastFallbackToAuto)
            {
                broadcastStartButton.Text = broadcastBlinkOn ? "BROADCAST RETRY" : "AUTO RELIEF 28";
                broadcastStartButton.BackColor = broadcastBlinkOn ? Color.FromArgb(212, 84, 42) : Color.FromArgb(148, 76, 12);
                broadcastStartButton.ForeColor = Color.White;
                return;
            }

            if (broadcastRequested && broadcastStandby && !broadcasting)
            {
                bool ready = IsBroadcastStandbyReady(now);
                broadcastStartButton.Text = ready ? (broadcastBlinkOn ? "BROADCAST STANDBY" : "STREAM READY") : (broadcastBlinkOn ? "BROADCAST PREP" : "STREAM WARMUP");
                broadcastStartButton.BackColor = broadcastBlinkOn ? Color.FromArgb(0, 132, 120) : Color.FromArgb(48, 92, 128);
                broadcastStartButton.ForeColor = Color.White;
                return;
            }

            if (broadcastRequested && broadcasting)
            {
                bool live = audio.IsPlaying("BROADCAST");
                broadcastStartButton.Text = live ? (broadcastBlinkOn ? "BROADCAST ON AIR" : "AUDIO LIVE") : "BROADCAST BUFFER";
                broadcastStartButton.BackColor = live ? (broadcastBlinkOn ? Color.FromArgb(0, 205, 92) : Color.FromArgb(0, 112, 62)) : Color.FromArgb(170, 124, 0);
                broadcastStartButton.ForeColor = live && !broadcastBlinkOn ? Color.Gold : Color.White;
                return;
            }

            if (broadcastRequested && IsSpotBreakBlockingBroadcast())
            {
                broadcastStartButton.Text = broadcastBlinkOn ? "SPOTS PRIORITY" : "BROADCAST WAIT";
                broadcastStartButton.BackColor = broadcastBlinkOn ? Color.FromArgb(0, 138, 64) : Color.FromArgb(0, 96, 120);
                broadcastStartButton.ForeColor = Color.White;
                return;
            }

            broadcastStartButton.Text = "START STREAM";
            broadcastStartButton.BackColor = Color.FromArgb(0, 132, 120);
            broadcastStartButton.ForeColor = Color.White;
        }

        private bool IsBroadcastRetryAllowed(DateTime now)
        {
            // Without a schedule, retries are always allowed; with one, only inside a window that
            // has not ended.
            if (broadcastSettings == null || !broadcastSettings.UseSchedule) return true;
            return IsBroadcastInSchedule(now) && !HasBroadcastScheduleEnded(now);
        }

        private bool IsBroadcastInSchedule(DateTime now)
        {
            DateTime start;
            DateTime end;
            return TryGetBroadcastWindow(now, out start, out end);
        }

        /// <summary>
        /// With schedule slots, being outside every slot counts as ended, even between two slots.
        /// Without slots, the schedule has ended only after the end given by GetBroadcastWindow.
        /// </summary>
        private bool HasBroadcastScheduleEnded(DateTime now)
        {
            DateTime start;
            DateTime end;
            if (HasBroadcastScheduleSlots()) return !TryGetBroadcastWindow(now, out start, out end);
            DateTime scheduleStart;
            DateTime scheduleEnd;
            GetBroadcastWindow(out scheduleStart, out scheduleEnd);
            return now > scheduleEnd;
        }
    }
}
