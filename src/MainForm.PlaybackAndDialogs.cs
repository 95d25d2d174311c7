/*
 * Drives the main form's on-air playback and its settings dialogs, and recolors the form for the
 * chosen theme. PlayNext picks a queue entry and hands it to PlayTrack. PlayTrack loads the entry
 * onto deck A or B, swaps the decks with a hard cut or a timed crossfade (StartFade then
 * FadeTick), and updates the queue, history and current-track state. Spot tracks can be held until
 * the current song ends, or skipped over while they are not yet due. The broadcast methods reset a
 * shared set of broadcast flags before BeginBroadcastNow connects the BROADCAST player.
 * BeginBroadcastNow either cuts to the stream at once or leaves it buffering at zero volume. The
 * dialog handlers save the library after accepted changes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using AirRadioDemo.Forms;
using AirRadioDemo.Models;
using AirRadioDemo.Services;
using Microsoft.Win32;
using NAudio.Wave;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AirRadioDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Walks the control tree and puts back the colors saved in originalBackColors and
        /// originalForeColors. Controls with no saved entry keep their current color. Grids get
        /// fresh clones of their three saved styles (default, alternating, header). Cloning matters
        /// because ApplyPalette edits the live grid styles in place, so handing out the saved
        /// objects would let the next palette overwrite the originals.
        /// </summary>
        private void RestoreOriginalColors(Control root)
        {
            Color color;
            if (originalBackColors.TryGetValue(root, out color))
            {
                root.BackColor = color;
            }
            if (originalForeColors.TryGetValue(root, out color))
            {
                root.ForeColor = color;
            }

            DataGridView grid = root as DataGridView;
            DataGridViewCellStyle[] styles;
            if (grid != null && originalGridStyles.TryGetValue(grid, out styles))
            {
                grid.DefaultCellStyle = styles[0].Clone();
                grid.AlternatingRowsDefaultCellStyle = styles[1].Clone();
                grid.ColumnHeadersDefaultCellStyle = styles[2].Clone();
                // The library grid and the other grids get different fixed backgrounds, and only
                // the queue grid gets its own line color.
                grid.BackgroundColor = grid == libraryGrid ? Color.FromArgb(7, 24, 41) : QueueDarkBlue;
                grid.GridColor = grid == queueGrid ? Color.FromArgb(25, 145, 190) : Color.FromArgb(8, 32, 55);
            }

            foreach (Control child in root.Controls)
            {
                RestoreOriginalColors(child);
            }
        }

        /// <summary>
        /// Recursively colors each control by its kind, so the caller passes the form itself as
        /// root. accents must hold at least one color, because it is indexed by a modulo of its
        /// length and at index 0. The second if-chain is separate from the first, so a GroupBox
        /// gets both the panel background and the text color.
        /// </summary>
        private void ApplyPalette(Control root, Color window, Color panel, Color panelAlt, Color text, Color[] accents)
        {
            if (root == this)
            {
                root.BackColor = window;
            }
            else if (root is TableLayoutPanel || root is FlowLayoutPanel || root is GroupBox || root is Panel)
            {
                root.BackColor = panel;
            }

            if (root is ButtonBase)
            {
                string buttonText = root.Text ?? string.Empty;
                bool playButton = string.Equals(buttonText.Trim(), "PLAY", StringComparison.OrdinalIgnoreCase);
                // The mic button shows its live on/off state in every theme, so this check comes
                // before any theme branch.
                bool micButton = root == micOnAirButton || buttonText.StartsWith("MIC ON AIR", StringComparison.OrdinalIgnoreCase);
                if (micButton)
                {
                    root.BackColor = micOnAirEnabled ? Color.FromArgb(36, 170, 88) : Color.FromArgb(194, 52, 52);
                    root.ForeColor = Color.White;
                }
                else if (quaraNoFormTheme == "DARK")
                {
                    // In the DARK theme, PLAY is green, and STOP or the broadcast stop button is
                    // red. Every other button gets the same dark gray.
                    root.BackColor = playButton ? Green : buttonText.Trim() == "STOP" || root == broadcastStopButton ? Red : Color.FromArgb(48, 48, 53);
                    root.ForeColor = Color.White;
                }
                else if (IsMetallicQuaraNoTheme())
                {
                    if (playButton)
                    {
                        root.BackColor = Color.FromArgb(38, 172, 88);
                    }
                    else
                    {
                        root.BackColor = quaraNoFormTheme == "SILVER" ? Color.FromArgb(154, 164, 174) : Color.FromArgb(186, 140, 23);
                    }
                    root.ForeColor = quaraNoFormTheme == "SILVER" && !playButton ? Color.FromArgb(20, 26, 32) : Color.White;
                }
                else
                {
                    // With no fixed theme, the accent is chosen from the hash of the button text,
                    // so buttons with the same text get the same accent within a run.
                    int hash = Math.Abs(buttonText.GetHashCode());
                    root.BackColor = accents[hash % accents.Length];
                    root.ForeColor = Color.White;
                }
            }
            else if (root is TextBox || root is ComboBox || root is ListBox)
            {
                root.BackColor = panelAlt;
                root.ForeColor = text;
            }
            else if (root is Label || root is GroupBox)
            {
                root.ForeColor = text;
                // Only opaque labels are repainted, so transparent labels keep showing their
                // parent. The on-air labels, the library date and the spot banner keep their own
                // status colors.
                if (quaraNoFormTheme == "DARK" && root is Label
                    && root.BackColor.A != 0
                    && root != onAirA && root != onAirB && root != libraryDateLabel && root != spotOnAirBanner)
                {
                    root.BackColor = panel;
                }
            }

            DataGridView grid = root as DataGridView;
            if (grid != null)
            {
                grid.BackgroundColor = panel;
                grid.GridColor = panelAlt;
                grid.ColumnHeadersDefaultCellStyle.BackColor = accents[0];
                grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
                grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = accents[0];
                grid.DefaultCellStyle.BackColor = panel;
                grid.DefaultCellStyle.ForeColor = text;
                // The selection color uses the second accent when there is one. With a single
                // accent, Math.Min falls back to index 0.
                grid.DefaultCellStyle.SelectionBackColor = accents[Math.Min(1, accents.Length - 1)];
                grid.DefaultCellStyle.SelectionForeColor = Color.White;
                grid.AlternatingRowsDefaultCellStyle.BackColor = panelAlt;
            }

            foreach (Control child in root.Controls)
            {
                ApplyPalette(child, window, panel, panelAlt, text, accents);
            }
        }

        /// <summary>
        /// Runs the normalized startup mode exactly once per call. Manual mode clears the auto and
        /// broadcast flags and arms deck A. Broadcast mode needs a stream URL and clears the
        /// broadcast state flags before connecting. Any other mode goes to AutoStartup. Exceptions
        /// are logged to a file instead of stopping startup.
        /// </summary>
        private void ApplyStartupMode()
        {
            try
            {
                startupMode = NormalizeStartupMode(startupMode);
                // Setting activeDeck to null makes the next PlayTrack load deck A at full volume
                // with no fade.
                if (startupMode == StartupModeManual)
                {
                    automatic = false;
                    broadcasting = false;
                    broadcastRequested = false;
                    broadcastScheduleControlled = false;
                    activeDeck = null;
                    nextDeck = "A";
                    UpdateMode();
                    Say("Manual mode");
                    return;
                }

                if (startupMode == StartupModeBroadcast)
                {
                    broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
                    // Without a stream URL the method only reports the problem and returns. It
                    // does not fall back to AutoDJ.
                    if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
                    {
                        Say("Broadcast startup needs stream settings");
                        return;
                    }
                    broadcastRequested = true;
                    broadcastScheduleControlled = false;
                    broadcastScheduleSuppressedUntil = DateTime.MinValue;
                    broadcastFallbackToAuto = false;
                    broadcastInterruptedForSpots = false;
                    broadcastRetryAt = DateTime.MinValue;
                    // The reason text is not "manual start", so BeginBroadcastNow may still put
                    // the stream in standby if spots are on air.
                    BeginBroadcastNow("startup broadcast");
                    return;
                }

                AutoStartup();
            }
            catch (Exception ex)
            {
                WriteRuntimeLog("AirRadio-startup-error.log", ex);
                Say("Startup recovered. Check AirRadio-startup-error.log");
            }
        }

        /// <summary>
        /// Order matters here: the queue is prepared or cleared first, then refilled, and only then
        /// is the first entry played. forceSpotBreak is false, so a due spot at the head can still
        /// be held.
        /// </summary>
        private void AutoStartup()
        {
            try
            {
                automatic = true;
                broadcasting = false;
                PrepareFreshAutoStartupQueue();
                RefillQueue();
                UpdateMode();
                if (queue.Count > 0)
                {
                    activeDeck = null;
                    nextDeck = "A";
                    PlayNext(false);
                }
                // Reports the queue size against QueueTarget, for example "queue 12/15", even when
                // nothing could be played.
                Say("AutoDJ started with queue " + queue.Count + "/" + QueueTarget);
            }
            catch (Exception ex)
            {
                WriteRuntimeLog("AirRadio-startup-error.log", ex);
                Say("Startup recovered. Check AirRadio-startup-error.log");
            }
        }

        /// <summary>
        /// Builds the list of usable non-spot songs only to size the random start offset of
        /// autoQueue. Then it decides the fate of the saved queue. An empty queue is left alone. A
        /// queue saved by a run that did not end cleanly is kept when crash recovery is on. Any
        /// other saved queue is cleared, renumbered, saved and redrawn, so AutoStartup rebuilds it
        /// fresh.
        /// </summary>
        private void PrepareFreshAutoStartupQueue()
        {
            List<Song> availableSongs = songs == null
                ? new List<Song>()
                : songs
                    .Where(song => !RadioCategories.IsSpots(song.Category))
                    .Where(song => !IsUnavailableAutoFile(song == null ? null : song.FileName))
                    .ToList();
            if (autoQueue != null)
            {
                autoQueue.RandomizeSongStart(availableSongs.Count);
            }

            if (queue == null || queue.Count == 0)
            {
                return;
            }

            if (safetySettings != null && safetySettings.CrashRecovery && previousRunUnclean)
            {
                Say("CRASH RECOVERY: saved queue restored");
                return;
            }

            queue.Clear();
            // The emptied queue is refilled at once, not after a hold left by an earlier refill
            // that found the saved queue already full.
            nextAutoQueueRefillAt = DateTime.MinValue;
            RenumberQueue();
            SaveLibrary();
            RefreshQueue();
        }

        /// <summary>
        /// A deck the user loaded by hand goes on air first. Otherwise PlayNext runs with
        /// forceSpotBreak true, so a due spot is not held back behind the current song.
        /// </summary>
        private void NextMix(object sender, EventArgs e)
        {
            if (TryPlayManualLoadedDeckAsNext(null))
            {
                return;
            }
            PlayNext(true);
        }

        private void PlaySelectedQueueTrack()
        {
            // The queue row's Tag holds the PlaylistTrack. With no current row or no track there,
            // nothing happens.
            PlaylistTrack track = queueGrid.CurrentRow == null ? null : queueGrid.CurrentRow.Tag as PlaylistTrack;
            if (track == null)
            {
                return;
            }
            PlayTrack(track, true);
        }

        /// <summary>
        /// Lets a left click on a deck's progress bar jump within the song on air. The guards
        /// refuse the jump while a broadcast is requested, running or paused for spots. They also
        /// refuse it when the deck is not the active, playing deck of the current track, or when a
        /// spot is on air.
        /// </summary>
        private void SeekOnAirDeckFromBar(string deck, ProgressBar position, MouseEventArgs e)
        {
            if (e == null || e.Button != MouseButtons.Left)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(deck) || position == null || position.Width <= 0)
            {
                return;
            }
            if (broadcasting || broadcastRequested || broadcastInterruptedForSpots)
            {
                return;
            }
            if (!string.Equals(activeDeck, deck, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (!audio.IsPlaying(deck))
            {
                return;
            }
            if (IsSpotTrack(currentTrack))
            {
                return;
            }
            if (currentTrack == null || !string.Equals(currentTrack.Player, deck, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            int start = audio.GetPlaybackStartMilliseconds(deck);
            int end = audio.GetPlaybackEndMilliseconds(deck);
            if (end <= start)
            {
                return;
            }

            // The click X is clamped to the range 0 to 1 of the bar width and mapped into the cue
            // window. With width 200 and X 50 the ratio is 0.25; for start 10000 and end 190000
            // the target is 10000 + 45000 = 55000 ms.
            double ratio = Math.Max(0, Math.Min(1, (double)e.X / Math.Max(1, position.Width)));
            int target = start + (int)Math.Round((end - start) * ratio);
            audio.Seek(deck, target);
            // The deck is forced to full output volume after the jump, and the auto watchdog is
            // restarted.
            SetDeckOutputVolume(deck, 1000);
            ResetAutoWatchdog();
            // The time shown is measured from the cue start, so the example above shows 45000 ms,
            // not 55000.
            Say("LIVE SEEK " + deck + ": " + Format(Math.Max(0, target - start)));
        }

        /// <summary>
        /// Tries to put the head of the queue on air, with at most 56 attempts. An attempt is used
        /// up only when an entry turns out to be unplayable and is skipped. A PlayTrack failure on
        /// a track that is still playable returns at once. That covers a held spot or a load that
        /// did not succeed, and it avoids burning through the queue.
        /// </summary>
        private void PlayNext(bool forceSpotBreak = false)
        {
            if (!EnsureLicenseForProtectedAction("next/mix"))
            {
                return;
            }

            int attempts = 0;
            while (attempts < 56)
            {
                if (queue.Count == 0)
                {
                    RefillQueue();
                }
                if (queue.Count == 0)
                {
                    // When even a refill leaves the queue empty, a track from the emergency music
                    // folder is played. If none can be made, the method only reports and returns.
                    PlaylistTrack emergencyTrack = safetyService.CreateEmergencyTrack(safetySettings == null ? null : safetySettings.EmergencyMusicFolder);
                    if (emergencyTrack != null)
                    {
                        safetyService.LogEvent("EMERGENCY", "Queue empty - " + emergencyTrack.Title);
                        PlayTrack(emergencyTrack, true);
                        return;
                    }
                    Say("Queue is empty - emergency folder not ready");
                    return;
                }
                PlaylistTrack candidate = queue[0];
                if (ShouldHoldSpotUntilCurrentTrackEnds(candidate, forceSpotBreak))
                {
                    Say("SPOT SAFETY: waiting current song to finish");
                    return;
                }
                // A spot at the head that is not yet due stays in place. The first playable
                // non-spot behind it is played instead, so the spot remains first for its due
                // time.
                if (IsSpotTrack(candidate) && !IsQueuedSpotDueNow(candidate, DateTime.Now))
                {
                    PlaylistTrack playableAfterSpot = FindPlayableNonSpotAfterQueuedSpot();
                    if (playableAfterSpot == null)
                    {
                        return;
                    }
                    if (PlayTrack(playableAfterSpot, false))
                    {
                        return;
                    }
                    if (IsPlayableTrackFile(playableAfterSpot))
                    {
                        return;
                    }
                    attempts++;
                }
                else if (IsPlayableTrackFile(candidate))
                {
                    if (PlayTrack(candidate, forceSpotBreak))
                    {
                        return;
                    }
                    if (IsPlayableTrackFile(candidate))
                    {
                        return;
                    }
                    attempts++;
                }
                else
                {
                    SkipUnavailableTrack(candidate);
                    attempts++;
                }
            }
            Say("AUTO RECOVERY: no playable tracks found");
        }

        /// <summary>
        /// Loads a queue entry onto the idle deck, starts it, and makes it the current track. The
        /// deck is A when no deck is active, otherwise nextDeck. It returns false, without changing
        /// the on-air state, when the license check fails, when the track is null or a held spot,
        /// when its file is unavailable (the track is skipped), or when TryLoadSong fails.
        /// </summary>
        private bool PlayTrack(PlaylistTrack track, bool forceSpotBreak = false)
        {
            if (!EnsureLicenseForProtectedAction("play track"))
            {
                return false;
            }

            if (track == null)
            {
                return false;
            }
            if (ShouldHoldSpotUntilCurrentTrackEnds(track, forceSpotBreak))
            {
                Say("SPOT SAFETY: waiting current song to finish");
                return false;
            }
            if (!IsPlayableTrackFile(track))
            {
                SkipUnavailableTrack(track);
                return false;
            }
            emergencyMusicActive = string.Equals(track.Category, "EMERGENCY", StringComparison.OrdinalIgnoreCase);
            if (emergencyMusicActive && healthButton != null)
            {
                healthButton.Text = "HEALTH";
                healthButton.BackColor = Theme.Danger;
                healthButton.ForeColor = Color.White;
            }
            bool currentSpotTrack = IsSpotTrack(currentTrack);
            bool newTrackSpot = IsSpotTrack(track);
            string target = string.IsNullOrEmpty(activeDeck) ? "A" : nextDeck;
            Song songInfo = FindSongByFileName(track.FileName);
            int cueStart = track.CueStartMilliseconds;
            int cueEnd = track.CueEndMilliseconds;
            string trackDuration = track.Duration;
            // A valid cue window from the library song (end after start) overrides the cue and
            // duration stored in the queue entry.
            if (songInfo != null && songInfo.CueEndMilliseconds > songInfo.CueStartMilliseconds)
            {
                cueStart = songInfo.CueStartMilliseconds;
                cueEnd = songInfo.CueEndMilliseconds;
                trackDuration = songInfo.Duration;
            }
            // Jingles always play whole: a 0/0 cue means no trimming.
            if (IsJingleTrack(track))
            {
                cueStart = 0;
                cueEnd = 0;
            }
            Song song = new Song
            {
                Artist = track.Artist,
                Title = track.Title,
                Category = track.Category,
                Duration = trackDuration,
                FileName = track.FileName,
                CueStartMilliseconds = cueStart,
                CueEndMilliseconds = cueEnd
            };
            if (songInfo != null)
            {
                song.AudioLevelScanned = songInfo.AudioLevelScanned;
                song.AudioLevelRms = songInfo.AudioLevelRms;
                song.AudioPeakLevel = songInfo.AudioPeakLevel;
            }
            // The callback re-enters PlayTrack for the same track only while it is still queued or
            // is an emergency track, so a track that was removed or already played is not started
            // again.
            if (!TryLoadSong(target, song, () =>
            {
                if (queue.Contains(track) || string.Equals(track.Category, "EMERGENCY", StringComparison.OrdinalIgnoreCase))
                {
                    PlayTrack(track, forceSpotBreak);
                }
            }))
            {
                return false;
            }

            monitorAudio.Stop();
            // While a broadcast is still waiting for stream audio, broadcasting stays true so the
            // deck can bridge the gap. Otherwise starting a deck ends broadcast mode.
            bool bootstrapBroadcastTransition = broadcasting && broadcastWaitingForAudio;
            if (!bootstrapBroadcastTransition)
            {
                broadcasting = false;
            }
            // History must take the old current track before currentTrack is replaced below.
            AddCurrentToHistory();
            PrepareDeckAudioLevel(target, song, newTrackSpot);
            // The first track starts at full volume. A following track starts silent and is raised
            // by StartFade or SwitchDeckWithoutFade. The volume is applied both before and after
            // Play.
            int startVolume = string.IsNullOrEmpty(activeDeck) ? 1000 : 0;
            SetDeckOutputVolume(target, startVolume);
            audio.Play(target);
            SetDeckOutputVolume(target, startVolume);
            if (target == "A")
            {
                loadedA = song;
                songA.Text = FormatDeckSongText(song);
            }
            else
            {
                loadedB = song;
                songB.Text = FormatDeckSongText(song);
            }
            UpdateDeckArtwork(target, song);

            // Spots are not recorded as played, so they do not affect the song rotation.
            if (!IsSpotTrack(track))
            {
                autoQueue.RememberPlayed(track, DateTime.Now);
            }
            // The track is removed from the queue only after a successful load and start. The copy
            // stored in currentTrack has Position 0 and the actual deck, cue and start time.
            queue.Remove(track);
            string displayStatus = IsProgramTrack(track) ? track.Status : "ON AIR";
            currentTrackStartedAt = DateTime.Now;
            currentTrack = new PlaylistTrack
            {
                Position = 0,
                StartTime = currentTrackStartedAt.ToString("HH:mm:ss"),
                Artist = track.Artist,
                Title = track.Title,
                Category = track.Category,
                Duration = trackDuration,
                Player = target,
                Status = displayStatus,
                FileName = track.FileName,
                CueStartMilliseconds = cueStart,
                CueEndMilliseconds = cueEnd
            };
            if (safetySettings != null && safetySettings.EventLogEnabled)
            {
                safetyService.LogEvent("ON AIR", song.Artist + " - " + song.Title + " | " + song.Category);
            }
            if (ShouldHoldMusicQueueForBroadcast(track))
            {
                ClearQueuedSongsForBroadcast(false);
            }
            else
            {
                RefillQueue();
            }
            RefreshQueue();

            // Three cases: no active deck takes the target directly, a transition into or out of a
            // spot is a hard cut, and song to song is a crossfade.
            if (string.IsNullOrEmpty(activeDeck))
            {
                activeDeck = target;
                nextDeck = target == "A" ? "B" : "A";
            }
            else if (currentSpotTrack || newTrackSpot)
            {
                SwitchDeckWithoutFade(target);
            }
            else
            {
                StartFade(target);
            }

            ResetAutoWatchdog();
            UpdateMode();
            RestoreActiveDeckAudio();
            Say("ON AIR: " + song.Artist + " - " + song.Title);
            return true;
        }

        /// <summary>
        /// Looks for a substitute while the head is a spot that is not yet due. The scan starts at
        /// index 1, so a queue shorter than two entries yields null. Spots and unplayable entries
        /// are skipped.
        /// </summary>
        private PlaylistTrack FindPlayableNonSpotAfterQueuedSpot()
        {
            if (queue == null || queue.Count < 2)
            {
                return null;
            }
            for (int i = 1; i < queue.Count; i++)
            {
                PlaylistTrack candidate = queue[i];
                if (!IsSpotTrack(candidate) && IsPlayableTrackFile(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// True only when a due spot should wait for the current song. That requires auto mode, no
        /// forced break, and a play-now spot or the commercial wait setting. It also requires no
        /// broadcast state, a non-spot track on an active deck, and that deck still fading,
        /// playing, or short of its end by more than WatchdogEndGraceMilliseconds. For example,
        /// with end 180000 and grace 2000, position 100000 holds and position 179000 does not.
        /// </summary>
        private bool ShouldHoldSpotUntilCurrentTrackEnds(PlaylistTrack spotTrack, bool forceSpotBreak)
        {
            if (forceSpotBreak)
            {
                return false;
            }
            if (!automatic)
            {
                return false;
            }
            if (!IsSpotTrack(spotTrack))
            {
                return false;
            }
            if (!IsPlayNowSpotTrack(spotTrack) && !CommercialSpotsWaitForSong())
            {
                return false;
            }
            if (!IsQueuedSpotDueNow(spotTrack, DateTime.Now))
            {
                return false;
            }
            if (broadcastRequested || broadcasting || broadcastInterruptedForSpots)
            {
                return false;
            }
            if (IsSpotTrack(currentTrack))
            {
                return false;
            }
            if (string.IsNullOrEmpty(activeDeck))
            {
                return false;
            }
            if (fading)
            {
                return true;
            }
            if (audio.IsPlaying(activeDeck))
            {
                return true;
            }
            int end = audio.GetPlaybackEndMilliseconds(activeDeck);
            int position = audio.GetPositionMilliseconds(activeDeck);
            return end > 0 && position > 0 && position < end - WatchdogEndGraceMilliseconds;
        }

        /// <summary>
        /// Stops the old deck at once, unless it is the target, and gives the target full volume.
        /// Used when a spot is involved so spots neither overlap nor fade.
        /// </summary>
        private void SwitchDeckWithoutFade(string target)
        {
            string oldDeck = activeDeck;
            if (!string.IsNullOrEmpty(oldDeck) && oldDeck != target)
            {
                audio.Stop(oldDeck);
            }
            activeDeck = target;
            nextDeck = target == "A" ? "B" : "A";
            SetDeckOutputVolume(activeDeck, 1000);
        }

        /// <summary>
        /// A second call while a fade runs is ignored. With no mix time or no active deck it falls
        /// back to a hard switch.
        /// </summary>
        private void StartFade(string target)
        {
            if (fading)
            {
                return;
            }
            int mixMs = GetMixMilliseconds();
            if (mixMs <= 0 || string.IsNullOrEmpty(activeDeck))
            {
                string previousDeck = activeDeck;
                if (!string.IsNullOrEmpty(previousDeck) && previousDeck != target)
                {
                    audio.Stop(previousDeck);
                }
                activeDeck = target;
                nextDeck = target == "A" ? "B" : "A";
                SetDeckOutputVolume(activeDeck, 1000);
                return;
            }

            // activeDeck keeps the outgoing deck until FadeTick finishes. Only nextDeck points at
            // the incoming one.
            nextDeck = target;
            fadeStep = 0;
            // The fade is split into mixMs / 50 steps, clamped to 10..80. The interval is mixMs /
            // steps, but never below 25 ms. 3000 ms gives 60 steps of 50 ms, and 8000 ms gives 80
            // steps of 100 ms. 200 ms gives 10 steps of 25 ms, so the real fade lasts 250 ms.
            fadeTotalSteps = Math.Max(10, Math.Min(80, mixMs / 50));
            fadeTimer.Interval = Math.Max(25, mixMs / fadeTotalSteps);
            fading = true;
            fadeTimer.Start();
        }

        /// <summary>
        /// Each tick raises nextDeck and lowers activeDeck by the curve from CalculateFadeVolume.
        /// On the last step it stops the old deck, swaps the two deck names and pins the new active
        /// deck at full volume.
        /// </summary>
        private void FadeTick(object sender, EventArgs e)
        {
            fadeStep++;
            int newVolume = CalculateFadeVolume(fadeStep, fadeTotalSteps, true);
            int oldVolume = CalculateFadeVolume(fadeStep, fadeTotalSteps, false);
            SetDeckOutputVolume(nextDeck, newVolume);
            SetDeckOutputVolume(activeDeck, oldVolume);
            if (fadeStep >= fadeTotalSteps)
            {
                fadeTimer.Stop();
                fading = false;
                audio.Stop(activeDeck);
                string oldActive = activeDeck;
                activeDeck = nextDeck;
                nextDeck = oldActive;
                SetDeckOutputVolume(activeDeck, 1000);
            }
        }

        /// <summary>
        /// Accepted schedule rules take effect at once: the queue is cleared and refilled under the
        /// new rules before saving.
        /// </summary>
        private void OpenSchedule(object sender, EventArgs e)
        {
            using (CategoryScheduleForm form = new CategoryScheduleForm(scheduleRules))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    scheduleRules = form.Rules;
                    queue.Clear();
                    RefillQueue();
                    SaveLibrary();
                    Say("Schedule saved");
                }
            }
        }

        private void OpenImportSong(object sender, EventArgs e)
        {
            // Spots are excluded from the import list. The chosen song is put at the front of the
            // queue.
            using (ImportSongForm form = new ImportSongForm(songs.Where(song => !RadioCategories.IsSpots(song.Category))))
            {
                if (form.ShowDialog(this) == DialogResult.OK && form.SelectedSong != null)
                {
                    AddSongsFirst(new List<Song> { form.SelectedSong }, "IMPORT SONG");
                    Say("Imported first in queue: " + form.SelectedSong.Title);
                }
            }
        }

        private void OpenSpots(object sender, EventArgs e)
        {
            if (!EnsureFullEdition("Spots"))
            {
                return;
            }

            // Spot file paths are normalized and compared without case before and after the
            // dialog. This finds the files whose spots were deleted.
            HashSet<string> filesBefore = new HashSet<string>((spots ?? new List<SpotItem>()).Select(spot =>
                MusicImportService.NormalizePath(spot == null ? null : spot.FileName)), StringComparer.OrdinalIgnoreCase);
            using (SpotSchedulerForm form = new SpotSchedulerForm(spots, spotSchedules))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    spots = form.Spots;
                    spotSchedules = form.Schedules;
                    HashSet<string> filesAfter = new HashSet<string>((spots ?? new List<SpotItem>()).Select(spot =>
                        MusicImportService.NormalizePath(spot == null ? null : spot.FileName)), StringComparer.OrdinalIgnoreCase);
                    // Blank paths are ignored. Each removed file has its audio references released
                    // and its queue entries removed, and the queue is then renumbered.
                    List<string> removedFiles = filesBefore.Where(file => !string.IsNullOrWhiteSpace(file) && !filesAfter.Contains(file)).ToList();
                    if (removedFiles.Count > 0)
                    {
                        ReleaseAudioReferencesForFiles(removedFiles);
                        RemoveQueueTracksForFiles(removedFiles);
                        RenumberQueue();
                        RefreshQueue();
                    }
                    SaveLibrary();
                    Say("Spot scheduler saved");
                }
            }
        }

        private void OpenBroadcastSettings(object sender, EventArgs e)
        {
            if (!EnsureFullEdition("Broadcast"))
            {
                return;
            }

            using (BroadcastSettingsForm form = new BroadcastSettingsForm(broadcastSettings))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    // The settings are normalized before saving and are applied at once against
                    // the current time.
                    broadcastSettings = NormalizeBroadcastSettings(form.Settings);
                    SaveLibrary();
                    ApplyBroadcastSettingsNow(DateTime.Now);
                    Say("Broadcast settings saved - waiting for schedule");
                }
            }
        }

        private void OpenLiveStreaming(object sender, EventArgs e)
        {
            // A bilingual third-party notice must be confirmed first. No is the default button,
            // and any answer but Yes cancels.
            if (MessageBox.Show(this, "ΕΛΛΗΝΙΚΑ\r\nΤο LIVE STREAMING χρησιμοποιεί το ανεξάρτητο, δωρεάν/open-source BUTT του Alex Rivera και συντελεστών (GNU GPL v2), χωρίς σύνδεση ή υποστήριξη από αυτούς. Παρέχεται χωρίς εγγύηση. Ο σταθμός είναι υπεύθυνος για άδειες περιεχομένου και μετάδοσης.\r\n\r\nENGLISH\r\nLIVE STREAMING uses the independent, free/open-source BUTT project by Alex Rivera and contributors (GNU GPL v2), without affiliation or endorsement. Provided without warranty. The station is responsible for content and broadcasting licences.\r\n\r\nbutt-author.example/butt/  |  github.com/example-user/butt\r\n\r\nΣυνέχεια / Continue?",
                "LIVE STREAMING - ΕΝΗΜΕΡΩΣΗ ΤΡΙΤΟΥ ΛΟΓΙΣΜΙΚΟΥ",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            // The settings are normalized both going into the streaming dialog and coming back
            // from it. Only OK saves them.
            using (LiveStreamingForm form = new LiveStreamingForm(NormalizeBroadcastSettings(broadcastSettings)))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                broadcastSettings = NormalizeBroadcastSettings(form.Settings);
                SaveLibrary();
                Say("LIVE STREAMING STARTED");
            }
        }

        /// <summary>
        /// Starts the embedded encoder at launch unless the QUARANO_DISABLE_STREAM_AUTOSTART
        /// variable is exactly "1". It also needs auto start to be enabled and complete
        /// credentials. A start failure is logged to its own file and reported without stopping
        /// launch.
        /// </summary>
        private void StartLiveStreamingAtStartup()
        {
            if (string.Equals(Environment.GetEnvironmentVariable("QUARANO_DISABLE_STREAM_AUTOSTART"), "1", StringComparison.Ordinal))
            {
                return;
            }
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings.EncoderAutoStart == false)
            {
                return;
            }
            if (!EmbeddedButtRuntime.HasCompleteCredentials(broadcastSettings))
            {
                return;
            }
            try
            {
                if (EmbeddedButtRuntime.Start(broadcastSettings))
                {
                    Say("LIVE STREAMING AUTO STARTED");
                }
            }
            catch (Exception ex)
            {
                WriteRuntimeLog("AirRadio-live-streaming-startup-error.log", ex);
                Say("LIVE STREAMING AUTO START FAILED");
            }
        }

        /// <summary>
        /// A manual start clears the schedule, fallback, spot-pause and retry state so old
        /// broadcast conditions do not affect it. It may open the settings dialog when no stream
        /// URL exists. The "manual start" reason also skips the spot-break wait in
        /// BeginBroadcastNow.
        /// </summary>
        private void StartBroadcast(object sender, EventArgs e)
        {
            if (!EnsureFullEdition("Broadcast"))
            {
                return;
            }
            if (!EnsureLicenseForProtectedAction("broadcast"))
            {
                return;
            }
            if (!EnsureBroadcastSettings(sender, e))
            {
                return;
            }
            broadcastRequested = true;
            broadcastScheduleControlled = false;
            broadcastScheduleSuppressedUntil = DateTime.MinValue;
            broadcastFallbackToAuto = false;
            broadcastInterruptedForSpots = false;
            broadcastRetryAt = DateTime.MinValue;
            BeginBroadcastNow("manual start");
        }

        /// <summary>
        /// Suppresses the broadcast schedule now in force so it does not start the broadcast again.
        /// It then drops any broadcast request and hands the air back to the station through
        /// StartAutoReliefAfterBroadcast.
        /// </summary>
        private void StartMyStation(object sender, EventArgs e)
        {
            if (!EnsureFullEdition("Broadcast"))
            {
                return;
            }
            SuppressCurrentBroadcastSchedule(DateTime.Now);
            broadcastRequested = false;
            broadcastScheduleControlled = false;
            StartAutoReliefAfterBroadcast("REBROADCAST STOP", false);
        }

        /// <summary>
        /// When no stream URL is set, the settings dialog opens once and the settings are checked
        /// again. Cancelling leaves the result false.
        /// </summary>
        private bool EnsureBroadcastSettings(object sender, EventArgs e)
        {
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                OpenBroadcastSettings(sender, e);
                broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            }
            return broadcastSettings != null && !string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl);
        }

        /// <summary>
        /// Connects the BROADCAST player and switches the form into broadcast mode. A non-manual
        /// start during a spot break only readies standby, marks the broadcast as interrupted for
        /// spots, and returns.
        /// </summary>
        private void BeginBroadcastNow(string reason)
        {
            if (!EnsureFullEdition("Broadcast"))
            {
                return;
            }
            if (!EnsureLicenseForProtectedAction("broadcast stream"))
            {
                return;
            }
            DateTime now = DateTime.Now;
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                return;
            }
            // The start counts as a resume after spots either from the flag or from the reason
            // text.
            bool resumingAfterSpots = broadcastInterruptedForSpots
                || string.Equals(reason, "resume after spots", StringComparison.OrdinalIgnoreCase);
            if (!string.Equals(reason, "manual start", StringComparison.OrdinalIgnoreCase)
                && IsSpotBreakBlockingBroadcast())
            {
                PrepareBroadcastStandbyDuringLastSpot(now);
                broadcastInterruptedForSpots = true;
                UpdateBroadcastButton(now);
                Say("BROADCAST WAIT - spots on air");
                return;
            }
            // wasStandby must be read before broadcastStandby is cleared below. It decides whether
            // the existing stream player can be reused.
            bool wasStandby = broadcastStandby;
            bool standbyReady = IsBroadcastStandbyReady(now);
            ClearQueuedSongsForBroadcast(true);
            automatic = false;
            broadcasting = true;
            broadcastStandby = false;
            broadcastStandbyStartedAt = DateTime.MinValue;
            broadcastStandbyRetryAt = DateTime.MinValue;
            broadcastFallbackToAuto = false;
            broadcastInterruptedForSpots = false;
            broadcastNotPlayingSince = DateTime.MinValue;
            broadcastRetryAt = DateTime.MinValue;
            broadcastLastStart = now;
            broadcastFadeIn = false;
            // While this is true, PlayTrack keeps broadcasting set, so decks can still play during
            // buffering.
            broadcastWaitingForAudio = !standbyReady;
            broadcastBufferAfterSpots = resumingAfterSpots && !standbyReady;
            nextBroadcastFadeStep = now;
            fading = false;
            if (fadeTimer != null)
            {
                fadeTimer.Stop();
            }
            monitorAudio.Stop();
            broadcastFadeOutDeck = string.Empty;
            AddCurrentToHistory();
            // Without ready standby audio, the stream plays at volume 0 so it can buffer. A
            // standby player is reused; otherwise it is reloaded from the URL. The program keeps
            // running underneath, except when resuming after spots.
            if (!standbyReady)
            {
                if (wasStandby)
                {
                    audio.SetVolume("BROADCAST", 0);
                    audio.Play("BROADCAST");
                }
                else
                {
                    audio.ClosePlayer("BROADCAST");
                    audio.LoadStream("BROADCAST", broadcastSettings.StreamUrl, broadcastSettings.StreamName);
                    audio.SetVolume("BROADCAST", 0);
                    audio.Play("BROADCAST");
                    audio.SetVolume("BROADCAST", 0);
                }
                if (!broadcastBufferAfterSpots)
                {
                    KeepProgramAliveDuringBroadcastBuffer();
                }
            }
            else
            {
                // Ready standby audio is raised to full volume and cut live at once. Otherwise
                // UpdateBroadcastFade handles the handover later.
                audio.Play("BROADCAST");
                audio.SetVolume("BROADCAST", 1000);
            }
            UpdateMode();
            UpdateBroadcastButton(now);
            if (standbyReady)
            {
                CutToBroadcastLive(now);
            }
            else
            {
                UpdateBroadcastFade(now);
                Say("BROADCAST CONNECTING - " + broadcastSettings.StreamName);
            }
        }
    }
}
