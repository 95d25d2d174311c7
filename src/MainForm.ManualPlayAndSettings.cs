/*
 * Drives the operator controls of a two-deck player: queue drag reordering, loading tracks onto
 * decks A and B, manual play, pause and stop, switching between automatic and manual mode, the
 * license lock, and the settings and health-check dialogs. A deck loaded by the operator is
 * flagged manual-loaded. The next play request prefers such a deck: the track goes on air, is
 * logged to history and the auto queue, its first queue duplicate is removed, and it either takes
 * over, cuts in after a spot or crossfades. Load, play and auto-mode actions first pass
 * EnsureLicenseForProtectedAction, which trusts a cached result and refreshes it in the
 * background. On failure it stops all audio and covers the window with an overlay. Shared state
 * includes loadedA/B, manualLoadedA/B, activeDeck, nextDeck, the broadcast flags and the queue
 * list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace AirRadioDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Every drag over the queue grid is accepted as a move whatever it carries; the payload is
        /// checked only on drop.
        /// </summary>
        private void QueueDragOver(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move;
        }

        private void QueueDragDrop(object sender, DragEventArgs e)
        {
            // Only drags that carry a boxed int, the source row index, are handled; any other drop
            // is ignored.
            if (!e.Data.GetDataPresent(typeof(int))) return;
            int from = (int)e.Data.GetData(typeof(int));
            // Drag coordinates arrive in screen space, so they are converted to grid client
            // coordinates before hit testing.
            Point p = queueGrid.PointToClient(new Point(e.X, e.Y));
            DataGridView.HitTestInfo hit = queueGrid.HitTest(p.X, p.Y);
            // A drop below the last row or on a header gives RowIndex -1, which sends the item to
            // the end: with 5 items, to becomes 4.
            int to = hit.RowIndex < 0 ? queue.Count - 1 : hit.RowIndex;
            MoveQueueItem(from, to);
            RefreshQueue();
            // The drag index goes back to -1 once the drop has been applied.
            queueDragIndex = -1;
        }

        /// <summary>
        /// Positions are 1-based and follow list order, so the first item gets 1. Call this after
        /// any insert, removal or move so the shown numbers match the list.
        /// </summary>
        private void RenumberQueue()
        {
            for (int i = 0; i < queue.Count; i++) queue[i].Position = i + 1;
        }

        /// <summary>
        /// Loads the given song, or else the first selected song, onto a deck and flags that deck
        /// manual-loaded, so the next play request picks it up through
        /// TryPlayManualLoadedDeckAsNext.
        /// </summary>
        private void LoadSelected(string deck, AirRadioDemo.Models.Song selectedSong = null)
        {
            if (!EnsureLicenseForProtectedAction("load deck")) return;
            var song = selectedSong ?? SelectedSongs().FirstOrDefault();
            if (song == null) { Say("Select a track first"); return; }
            // When TryLoadSong fails, nothing else changes. The callback it receives repeats this
            // load with the song already resolved, so a retry does not depend on the grid
            // selection at that time.
            if (!TryLoadSong(deck, song, delegate { LoadSelected(deck, song); })) return; PrepareDeckAudioLevel(deck, song, false);
            // Slider values are scaled by ten onto the output scale, where this file uses 1000 as
            // full level: a slider at 75 gives 750.
            if (deck == "A") { loadedA = song; manualLoadedA = true; songA.Text = FormatDeckSongText(song); SetDeckOutputVolume("A", volA.Value * 10); }
            else { loadedB = song; manualLoadedB = true; songB.Text = FormatDeckSongText(song); SetDeckOutputVolume("B", volB.Value * 10); }
            UpdateDeckArtwork(deck, song);
            Say("Loaded on Deck " + deck);
        }

        private void PlayA(object sender, EventArgs e) { ManualPlay("A"); }
        private void PlayB(object sender, EventArgs e) { ManualPlay("B"); }
        /// <summary>
        /// Pause and stop first remove the deck's entry from deferredAudioLoads, so a queued load
        /// for that deck is dropped along with the playback.
        /// </summary>
        private void PauseA(object sender, EventArgs e) { deferredAudioLoads.Remove("A"); audio.Pause("A"); Say(audio.Status); }
        private void PauseB(object sender, EventArgs e) { deferredAudioLoads.Remove("B"); audio.Pause("B"); Say(audio.Status); }
        private void StopA(object sender, EventArgs e) { deferredAudioLoads.Remove("A"); audio.Stop("A"); Say(audio.Status); }
        private void StopB(object sender, EventArgs e) { deferredAudioLoads.Remove("B"); audio.Stop("B"); Say(audio.Status); }

        /// <summary>
        /// Reloads the most recent history track whose file still exists onto the given deck and
        /// flags it manual-loaded.
        /// </summary>
        private void LoadPreviousForDeck(string deck)
        {
            if (!EnsureLicenseForProtectedAction("load previous")) return;
            // LastOrDefault scans the whole history, so entries with blank or missing files are
            // skipped and the latest playable one wins.
            var previous = history == null ? null : history.LastOrDefault(delegate(AirRadioDemo.Models.PlaylistTrack x) { return x != null && !string.IsNullOrWhiteSpace(x.FileName) && File.Exists(x.FileName); });
            if (previous == null) { Say("No previous track available"); return; }
            // A library song with the same file name (case-insensitive) is preferred, because it
            // carries the library's full song record.
            var song = songs == null ? null : songs.FirstOrDefault(delegate(AirRadioDemo.Models.Song x) { return x != null && string.Equals(x.FileName, previous.FileName, StringComparison.OrdinalIgnoreCase); });
            if (song == null)
            {
                // When the track is no longer in the library, a song is rebuilt from the history
                // fields only, so it has no audio-level data.
                song = new AirRadioDemo.Models.Song { Artist = previous.Artist, Title = previous.Title, Category = previous.Category, Duration = previous.Duration, FileName = previous.FileName, CueStartMilliseconds = previous.CueStartMilliseconds, CueEndMilliseconds = previous.CueEndMilliseconds };
            }
            // The retry callback reruns the whole lookup, so a later retry may pick a different
            // history entry. Unlike LoadSelected, this path does not set the deck's output volume.
            if (!TryLoadSong(deck, song, delegate { LoadPreviousForDeck(deck); })) return; PrepareDeckAudioLevel(deck, song, false);
            if (deck == "A") { loadedA = song; manualLoadedA = true; songA.Text = FormatDeckSongText(song); }
            else { loadedB = song; manualLoadedB = true; songB.Text = FormatDeckSongText(song); }
            UpdateDeckArtwork(deck, song);
            Say("Previous track loaded on Deck " + deck);
        }



        /// <summary>
        /// Returns true when it dealt with the request: played the track, reported a missing file,
        /// failed to load it, or was blocked by the license. It returns false only when no
        /// manual-loaded deck with a song exists, and then ManualPlay falls back to plain play.
        /// </summary>
        private bool TryPlayManualLoadedDeckAsNext(string requestedDeck)
        {
            // Returning true on a failed license check keeps the caller from falling through to
            // plain play.
            if (!EnsureLicenseForProtectedAction("manual loaded play")) return true;
            string manualDeck = PreferredManualLoadedDeck(requestedDeck);
            if (string.IsNullOrEmpty(manualDeck)) return false;

            AirRadioDemo.Models.Song loadedSong = manualDeck == "A" ? loadedA : loadedB;
            if (loadedSong == null) return false;
            // A missing file clears the deck's manual flag, so the next request does not choose it
            // again.
            if (string.IsNullOrWhiteSpace(loadedSong.FileName) || !File.Exists(loadedSong.FileName))
            {
                ClearManualLoadedDeck(manualDeck);
                Say("Loaded file not found on Deck " + manualDeck);
                return true;
            }

            // Read before currentTrack is replaced below; it decides later between a hard switch
            // and a crossfade.
            bool spotWasPlaying = IsSpotTrack(currentTrack);

            // Το dropdown LOAD είναι ρητή εντολή από τον χειριστή. Όταν υπάρχει manual loaded deck,
            // το PLAY παίρνει πάντα αυτό το deck ως επόμενο track, ακόμα και όταν το active deck παίζει.
            AirRadioDemo.Models.Song librarySong = FindSongByFileName(loadedSong.FileName);
            AirRadioDemo.Models.Song playSong = BuildLoadedPlaybackSong(manualDeck == "A" ? loadedA : loadedB, librarySong);
            // On a failed load the callback reruns ManualPlay with the originally requested deck,
            // so the deck choice is worked out again at retry time.
            if (!TryLoadSong(manualDeck, playSong, delegate { ManualPlay(requestedDeck); })) return true;

            monitorAudio.Stop();
            // Broadcasting is cleared unless a broadcast is waiting in standby for audio, so that
            // pending start survives.
            bool waitingStandbyStart = broadcasting && broadcastWaitingForAudio;
            if (!waitingStandbyStart) broadcasting = false;
            // History is written before currentTrack is replaced, so the outgoing track is the one
            // logged.
            AddCurrentToHistory();
            PrepareDeckAudioLevel(manualDeck, playSong, false);

            bool activeDeckSelected = string.Equals(activeDeck, manualDeck, StringComparison.OrdinalIgnoreCase);
            // Full level only when there is no active deck or the manual deck is already active.
            // Otherwise the deck starts at 0 and the fade or switch below brings it in: with A
            // active and B loaded, B starts silent.
            int outputVolume = string.IsNullOrEmpty(activeDeck) || activeDeckSelected ? 1000 : 0;
            SetDeckOutputVolume(manualDeck, outputVolume);
            audio.Play(manualDeck);
            SetDeckOutputVolume(manualDeck, outputVolume);
            // The deck now holds the on-air copy, so its manual flag is cleared and it no longer
            // counts as a pending load.
            if (manualDeck == "A") { loadedA = playSong; manualLoadedA = false; songA.Text = FormatDeckSongText(playSong); }
            else { loadedB = playSong; manualLoadedB = false; songB.Text = FormatDeckSongText(playSong); }
            UpdateDeckArtwork(manualDeck, playSong);
            ClearManualLoadedDeck(manualDeck);

            // The new current track has position 0 and a 24-hour start stamp such as 14:05:09,
            // taken from the same instant as currentTrackStartedAt.
            currentTrackStartedAt = DateTime.Now;
            currentTrack = new AirRadioDemo.Models.PlaylistTrack
            {
                Position = 0,
                StartTime = currentTrackStartedAt.ToString("HH:mm:ss"),
                Artist = playSong.Artist,
                Title = playSong.Title,
                Category = playSong.Category,
                Duration = playSong.Duration,
                Player = manualDeck,
                Status = "ON AIR",
                FileName = playSong.FileName,
                CueStartMilliseconds = playSong.CueStartMilliseconds,
                CueEndMilliseconds = playSong.CueEndMilliseconds
            };
            // The play is reported to the auto queue with the current time.
            autoQueue.RememberPlayed(currentTrack, DateTime.Now);

            // Αν το χειροκίνητο track υπήρχε στο λεπτό, το αφαιρούμε από το τακτικό next στάδιο ώστε να μη μπει δύο φορές.
            RemoveFirstQueueMatchForSong(playSong);
            // After the duplicate is removed, the queue is refilled and the grid redrawn.
            RefillQueue();
            RefreshQueue();

            // Three hand-overs: the manual deck simply becomes active when none was active or it
            // already was; after a spot it switches without a fade; otherwise it crossfades from
            // the current deck.
            if (string.IsNullOrEmpty(activeDeck) || activeDeckSelected)
            {
                activeDeck = manualDeck;
                // The other deck becomes next, so A active makes B next.
                nextDeck = (manualDeck == "A") ? "B" : "A";
                SetDeckOutputVolume(activeDeck, 1000);
            }
            else if (spotWasPlaying)
            {
                SwitchDeckWithoutFade(manualDeck);
            }
            else
            {
                StartFade(manualDeck);
            }
            ResetAutoWatchdog();
            UpdateMode();
            RestoreActiveDeckAudio();
            Say("ON AIR LOADED: " + playSong.Artist + " - " + playSong.Title);
            return true;
        }

        /// <summary>
        /// Picks a manual-loaded deck in this order: the requested deck, then nextDeck, then the
        /// deck opposite the active one, then A, then B. Returns empty when none is flagged.
        /// Example: A active, A not flagged, B flagged gives B.
        /// </summary>
        private string PreferredManualLoadedDeck(string requestedDeck)
        {
            string requested = NormalizeDeck(requestedDeck);
            if (!string.IsNullOrEmpty(requested) && IsManualLoadedDeck(requested)) return requested;

            string next = NormalizeDeck(nextDeck);
            if (!string.IsNullOrEmpty(next) && IsManualLoadedDeck(next)) return next;

            // When activeDeck is B, empty or anything else, the opposite deck is taken to be A.
            string opposite = string.Equals(activeDeck, "A", StringComparison.OrdinalIgnoreCase) ? "B" : "A";
            if (IsManualLoadedDeck(opposite)) return opposite;
            if (IsManualLoadedDeck("A")) return "A";
            if (IsManualLoadedDeck("B")) return "B";
            return string.Empty;
        }

        /// <summary>
        /// Case-insensitive: "a" gives "A"; null or any other text gives an empty string.
        /// </summary>
        private static string NormalizeDeck(string deck)
        {
            if (string.Equals(deck, "A", StringComparison.OrdinalIgnoreCase)) return "A";
            if (string.Equals(deck, "B", StringComparison.OrdinalIgnoreCase)) return "B";
            return string.Empty;
        }

        /// <summary>
        /// Needs both the manual flag and a loaded song. Deck names must already be uppercase,
        /// which is why callers normalize first.
        /// </summary>
        private bool IsManualLoadedDeck(string deck)
        {
            if (deck == "A") return manualLoadedA && loadedA != null;
            if (deck == "B") return manualLoadedB && loadedB != null;
            return false;
        }

        private void ClearManualLoadedDeck(string deck)
        {
            if (deck == "A") manualLoadedA = false;
            else if (deck == "B") manualLoadedB = false;
        }

        /// <summary>
        /// Builds a fresh song for playback from the library entry when there is one, else from the
        /// loaded song. Changing the result does not touch either source. The loaded song must be
        /// non-null.
        /// </summary>
        private AirRadioDemo.Models.Song BuildLoadedPlaybackSong(AirRadioDemo.Models.Song loaded, AirRadioDemo.Models.Song librarySong)
        {
            AirRadioDemo.Models.Song source = librarySong ?? loaded;
            var song = new AirRadioDemo.Models.Song
            {
                Artist = source.Artist,
                Title = source.Title,
                Category = source.Category,
                Duration = source.Duration,
                FileName = source.FileName,
                CueStartMilliseconds = source.CueStartMilliseconds,
                CueEndMilliseconds = source.CueEndMilliseconds,
                AudioLevelScanned = source.AudioLevelScanned,
                AudioLevelRms = source.AudioLevelRms,
                AudioPeakLevel = source.AudioPeakLevel
            };
            // An empty or inverted cue range from the source is replaced by the loaded song's
            // cues. A library entry with cues 0/0 and a loaded song with 1200/185000 gives
            // 1200/185000.
            if (song.CueEndMilliseconds <= song.CueStartMilliseconds)
            {
                song.CueStartMilliseconds = loaded.CueStartMilliseconds;
                song.CueEndMilliseconds = loaded.CueEndMilliseconds;
            }
            return song;
        }

        /// <summary>
        /// Removes only the first non-spot queue entry whose normalized path matches, compared
        /// case-insensitively. Spots are never removed, later duplicates stay, and a song with an
        /// empty path changes nothing.
        /// </summary>
        private void RemoveFirstQueueMatchForSong(AirRadioDemo.Models.Song song)
        {
            if (queue == null || song == null) return;
            string target = AirRadioDemo.Services.MusicImportService.NormalizePath(song.FileName);
            if (target.Length == 0) return;
            for (int i = 0; i < queue.Count; i++)
            {
                AirRadioDemo.Models.PlaylistTrack item = queue[i];
                if (IsSpotTrack(item)) continue;
                if (string.Equals(AirRadioDemo.Services.MusicImportService.NormalizePath(item.FileName), target, StringComparison.OrdinalIgnoreCase))
                {
                    queue.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Tries the manual-loaded path first. Otherwise it plays whatever the deck holds, leaving
        /// both broadcast and automatic mode, and makes that deck active.
        /// </summary>
        private void ManualPlay(string deck)
        {
            if (!EnsureLicenseForProtectedAction("manual play")) return;
            if (TryPlayManualLoadedDeckAsNext(deck)) return;
            var song = deck == "A" ? loadedA : loadedB;
            if (song == null) { Say("Load a track on this deck first"); return; }
            monitorAudio.Stop();
            broadcastRequested = false;
            broadcastScheduleControlled = false;
            // The current broadcast schedule slot is suppressed from now, so a manual play is not
            // taken over by the schedule.
            SuppressCurrentBroadcastSchedule(DateTime.Now);
            broadcastFallbackToAuto = false;
            broadcastFadeIn = false;
            broadcastWaitingForAudio = false;
            broadcastInterruptedForSpots = false;
            broadcasting = false;
            // A manual play always turns automatic mode off.
            automatic = false;
            KeepBroadcastHotStandbySilent(DateTime.Now);
            audio.Play(deck);
            // A crossfade may have left this deck's output at 0, so it plays at its slider level.
            SetDeckOutputVolume(deck, (deck == "A" ? volA : volB).Value * 10);
            activeDeck = deck;
            nextDeck = deck == "A" ? "B" : "A";
            UpdateMode();
            Say(audio.Status);
        }

        /// <summary>
        /// Clears the same broadcast state as ManualPlay but turns automatic mode on and refills
        /// the queue.
        /// </summary>
        private void AutoMode(object sender, EventArgs e)
        {
            if (!EnsureLicenseForProtectedAction("auto mode")) return;
            broadcastRequested = false;
            broadcastScheduleControlled = false;
            SuppressCurrentBroadcastSchedule(DateTime.Now);
            broadcastFallbackToAuto = false;
            broadcastFadeIn = false;
            broadcastWaitingForAudio = false;
            broadcastInterruptedForSpots = false;
            automatic = true;
            broadcasting = false;
            KeepBroadcastHotStandbySilent(DateTime.Now);
            RefillQueue();
            UpdateMode();
            // The next track starts only when no deck is active or the active deck is silent, so a
            // track already on air is not cut.
            if (string.IsNullOrEmpty(activeDeck) || !audio.IsPlaying(activeDeck)) PlayNext(false);
        }

        /// <summary>
        /// Has no license check and does not stop audio; it only clears the automatic flag and
        /// updates the mode display.
        /// </summary>
        private void ManualMode(object sender, EventArgs e)
        {
            automatic = false;
            UpdateMode();
            Say("Manual mode");
        }

        /// <summary>
        /// Calling again only brings the existing overlay to the front, so at most one overlay
        /// exists.
        /// </summary>
        private void ShowLicenseOverlay()
        {
            if (licenseOverlay != null) { licenseOverlay.BringToFront(); return; }
            var gate = AirRadioDemo.Services.RuntimeGateService.LoadGate();
            // The fill panel uses alpha 235 of 255, so the window behind shows only faintly.
            licenseOverlay = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(235, 3, 8, 12)
            };
            var card = new Panel
            {
                Width = 720,
                Height = 330,
                BackColor = Color.FromArgb(8, 26, 46)
            };
            // The 720x330 card is centred with at least a 20 px margin: a 1000x600 client area
            // puts it at left 140, top 135.
            card.Left = Math.Max(20, (ClientSize.Width - card.Width) / 2);
            card.Top = Math.Max(20, (ClientSize.Height - card.Height) / 2);
            // With no anchors the card keeps its relative place when the overlay is resized.
            card.Anchor = AnchorStyles.None;
            var title = new Label { Text = "QUARANO PRO LICENSE REQUIRED", Left = 20, Top = 22, Width = 680, Height = 42, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 20, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            var subtitle = new Label { Text = "Το πρόγραμμα ανοίγει, αλλά δεν λειτουργεί μέχρι να μπει σωστή άδεια για αυτό το PC.", Left = 35, Top = 78, Width = 650, Height = 38, ForeColor = Color.FromArgb(255, 226, 146), Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            // A read-only text box lets the PC id be selected and copied.
            var idBox = new TextBox { Left = 80, Top = 138, Width = 560, Height = 30, ReadOnly = true, BackColor = Color.FromArgb(16, 44, 72), ForeColor = Color.White, Text = gate.PcId, TextAlign = HorizontalAlignment.Center };
            var status = new Label { Text = gate.Status, Left = 35, Top = 178, Width = 650, Height = 30, ForeColor = Color.FromArgb(255, 226, 146), Font = new Font("Segoe UI Semibold", 10, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            var settingsButton = CreateLicenseOverlayButton("OPEN SETTINGS / LICENSE", 160, 230, Color.FromArgb(126, 63, 181));
            settingsButton.Click += new EventHandler(OpenStartupSettings);
            var exitButton = CreateLicenseOverlayButton("EXIT", 405, 230, Color.FromArgb(165, 42, 42));
            // The exit flag is set before Close so the closing path treats the exit as confirmed.
            exitButton.Click += delegate { exitLogoutConfirmed = true; Close(); };
            card.Controls.Add(title); card.Controls.Add(subtitle); card.Controls.Add(idBox); card.Controls.Add(status); card.Controls.Add(settingsButton); card.Controls.Add(exitButton);
            licenseOverlay.Controls.Add(card);
            this.Controls.Add(licenseOverlay);
            licenseOverlay.BringToFront();
        }

        private Button CreateLicenseOverlayButton(string text, int left, int top, Color color)
        {
            return new Button { Text = text, Left = left, Top = top, Width = 205, Height = 46, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 10, FontStyle.Bold), Cursor = Cursors.Hand };
        }

        /// <summary>
        /// Reloads the license after the settings dialog. If it is invalid, it locks and shows the
        /// overlay. If it is valid, it removes the overlay, and on the change from locked to active
        /// it restarts the queue, timers and mode.
        /// </summary>
        private void ApplyLicenseAfterSettings()
        {
            var gate = AirRadioDemo.Services.RuntimeGateService.LoadGate();
            if (!gate.IsValid)
            {
                licenseActivated = false;
                ShowLicenseOverlay();
                Say(gate.Status);
                return;
            }
            // True only on the change from locked to active; a second valid call only removes an
            // overlay.
            bool justActivated = !licenseActivated;
            licenseActivated = true;
            if (licenseOverlay != null)
            {
                this.Controls.Remove(licenseOverlay);
                licenseOverlay.Dispose();
                licenseOverlay = null;
            }
            if (justActivated)
            {
                RefillQueue();
                RefreshQueue();
                StartTimers();
                UpdateMode();
                // The startup mode is applied only once per run, even if the license is lost and
                // later regained.
                if (!startupAppliedAfterLicense)
                {
                    startupAppliedAfterLicense = true;
                    ApplyStartupMode();
                }
                Say("LICENSE OK - QUARANO PRO UNLOCKED");
            }
        }


        /// <summary>
        /// Demo builds always pass. While activated, it returns true at once and starts a
        /// background recheck at most every 8 seconds. The recheck's result is stored in
        /// pendingRuntimeGate and judged on the next call, so a revoked license locks one call
        /// later. When not activated, every call checks synchronously on the calling thread.
        /// </summary>
        private bool EnsureLicenseForProtectedAction(string action)
        {
            if (AirRadioDemo.Services.ProductBrand.IsDemo) return true;
            DateTime now = DateTime.Now;
            AirRadioDemo.Services.RuntimeGateInfo fresh = pendingRuntimeGate;
            // The pending result is taken and cleared, so each background result is judged exactly
            // once.
            if (fresh != null) pendingRuntimeGate = null;

            if (licenseActivated && fresh == null)
            {
                // CompareExchange moves the flag from 0 to 1 for only one caller, so two checks
                // never run together.
                if (now >= nextLicenseRuntimeCheck && Interlocked.CompareExchange(ref runtimeGateCheckRunning, 1, 0) == 0)
                {
                    nextLicenseRuntimeCheck = now.AddSeconds(8);
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try
                        {
                            pendingRuntimeGate = AirRadioDemo.Services.RuntimeGateService.LoadGate();
                        }
                        catch (Exception ex)
                        {
                            // A failed check counts as an invalid license whose status is the
                            // exception message.
                            pendingRuntimeGate = new AirRadioDemo.Services.RuntimeGateInfo { IsValid = false, Status = ex.Message };
                        }
                        finally
                        {
                            // The flag is reset in finally, so later rechecks can still start
                            // after an exception.
                            Interlocked.Exchange(ref runtimeGateCheckRunning, 0);
                        }
                    });
                }
                return true;
            }

            nextLicenseRuntimeCheck = now.AddSeconds(8);
            if (fresh == null) fresh = AirRadioDemo.Services.RuntimeGateService.LoadGate();
            if (fresh.IsValid)
            {
                licenseActivated = true;
                return true;
            }
            licenseActivated = false;
            // MinValue makes a background recheck due on the first call after the license becomes
            // active again.
            nextLicenseRuntimeCheck = DateTime.MinValue;
            // Errors while stopping the decks, the broadcast source and the monitor are swallowed,
            // so the overlay is still shown.
            try
            {
                audio.Stop("A");
                audio.Stop("B");
                audio.Stop(StartupModeBroadcast);
                monitorAudio.Stop();
            }
            catch { }
            ShowLicenseOverlay();
            Say("QUARANO PRO LOCKED - " + action + " blocked - " + fresh.Status);
            return false;
        }

        /// <summary>
        /// Theme and picture are previewed live through the callbacks, so their previous values are
        /// kept for a cancel.
        /// </summary>
        private void OpenStartupSettings(object sender, EventArgs e)
        {
            autoDjSettings = NormalizeAutoDjSettings(autoDjSettings);
            string previousSettingsTheme = quaraNoFormTheme;
            string previousSettingsPic = quaraNoPic;
            using (var form = new AirRadioDemo.Forms.StartupSettingsForm(startupMode, autoDjSettings.AutoCueMode, buttonLanguage, quaraNoFormTheme, quaraNoPic,
                new EventHandler(OpenBroadcastSettings),
                new EventHandler(CleanMissingSongs),
                new EventHandler(RelinkMissingSongs),
                new EventHandler(ManualAutoCue),
                new EventHandler(OpenMonitorSettings),
                new EventHandler(OpenMicSettings),
                new EventHandler(SelectStationLogo),
                new EventHandler(ClearStationLogo),
                new Action<string>(ApplyQuaraNoFormTheme),
                new Action<string>(ApplyQuaraNoPic),
                new EventHandler(OpenStationHealthCheck),
                new EventHandler(OpenEmergencyMusicFolder),
                new EventHandler(ToggleLufsLevel),
                new EventHandler(OpenAutomaticBackup),
                new EventHandler(ToggleCrashRecovery),
                new EventHandler(OpenEventLogSettings),
                new EventHandler(OpenEncoderSettings),
                new EventHandler(ToggleProcessor),
                new EventHandler(AutoCueAllTracks),
                new EventHandler(AutoCueOneTrack)))
            {
                var result = form.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    // On OK each chosen value is normalized before it is applied, then everything
                    // is saved with SaveLibrary.
                    startupMode = NormalizeStartupMode(form.SelectedMode);
                    autoDjSettings = NormalizeAutoDjSettings(autoDjSettings);
                    autoDjSettings.AutoCueMode = NormalizeAutoCueMode(form.SelectedAutoCueMode);
                    buttonLanguage = AirRadioDemo.Services.UiLanguageService.NormalizeLanguage(form.SelectedButtonLanguage);
                    quaraNoFormTheme = NormalizeQuaraNoFormTheme(form.SelectedTheme);
                    quaraNoPic = NormalizeQuaraNoPic(form.SelectedPic);
                    ApplyQuaraNoFormTheme(quaraNoFormTheme);
                    ApplyQuaraNoPic(quaraNoPic);
                    AirRadioDemo.Services.UiLanguageService.CurrentLanguage = buttonLanguage;
                    AirRadioDemo.Services.UiLanguageService.ApplyButtons(this);
                    autoQueue.ApplySettings(autoDjSettings);
                    SaveLibrary();
                    Say("Startup mode: " + StartupModeLabel(startupMode) + " | Auto cue: " + AutoCueModeLabel(autoDjSettings.AutoCueMode));
                }
                else
                {
                    // Cancel restores the theme and picture the dialog may have previewed.
                    quaraNoFormTheme = previousSettingsTheme;
                    quaraNoPic = previousSettingsPic;
                    ApplyQuaraNoFormTheme(quaraNoFormTheme);
                    ApplyQuaraNoPic(quaraNoPic);
                }
                // Repainting the theme restores the mode buttons' first colours, so their state
                // colours are set again.
                UpdateMode();
                // The license is rechecked whenever the dialog reports a change, whether it was
                // closed with OK or not.
                if (form.LicenseChanged) ApplyLicenseAfterSettings();
            }
        }

        private void OpenMicSettings(object sender, EventArgs e)
        {
            micSettings = NormalizeMicSettings(micSettings);
            using (var form = new AirRadioDemo.Forms.MicSettingsForm(micSettings, AirRadioDemo.Audio.AudioEngine.GetMicDevices()))
            {
                // Cancel leaves the stored mic settings untouched.
                if (form.ShowDialog(this) != DialogResult.OK) return;
                micSettings = NormalizeMicSettings(form.Settings);
                audio.SetMicSettings(micSettings);
                SaveLibrary();
                Say("MIC SETTINGS SAVED: " + (string.IsNullOrWhiteSpace(micSettings.DeviceName) ? "default input" : micSettings.DeviceName));
            }
        }

        /// <summary>
        /// Does nothing when the button does not exist; otherwise it flips the on-air state and
        /// repaints the button to match.
        /// </summary>
        private void ToggleMicOnAir(object sender, EventArgs e)
        {
            if (micOnAirButton == null) return;
            bool enable = !micOnAirEnabled;
            micOnAirEnabled = enable;
            micSettings = NormalizeMicSettings(micSettings);
            // The normalized settings are pushed to the engine before the mic is enabled or
            // disabled.
            audio.SetMicSettings(micSettings);
            audio.SetMicEnabled(enable);
            micOnAirButton.Text = enable ? "MIC ON AIR\r\nACTIVE" : "MIC ON AIR";
            micOnAirButton.BackColor = enable ? Color.FromArgb(36, 170, 88) : Color.FromArgb(194, 52, 52);
            micOnAirButton.ForeColor = Color.White;
            Say(enable ? "MIC ON AIR: TALKOVER ACTIVE" : "MIC ON AIR: OFF");
            UpdateMicVoiceMeter();
        }

        private void UpdateMicVoiceMeter()
        {
            if (micVoiceMeter == null || audio == null) return;
            float[] l = audio.GetMicLevels();
            // The first two values from GetMicLevels are passed on together with the voice-active
            // and on-air states.
            micVoiceMeter.SetLevels(l[0], l[1], audio.IsMicVoiceActive(), micOnAirEnabled);
        }

        /// <summary>
        /// Refuses a second check while one runs and asks for confirmation before a forced check
        /// that shows its report.
        /// </summary>
        private void OpenStationHealthCheck(object sender, EventArgs e)
        {
            if (healthCheckRunning)
            {
                MessageBox.Show(this, "HEALTH CHECK IS ALREADY RUNNING.", "STATION HEALTH CHECK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(this, "READY FOR CHECK?", "STATION HEALTH CHECK", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            UpdateHealthStatus(true, true);
        }

        /// <summary>
        /// Unless forced, it runs at most once per 60 seconds: after a check at 10:00:00, a call at
        /// 10:00:45 is skipped. The check runs on a BackgroundWorker, and its result is handled on
        /// completion.
        /// </summary>
        private void UpdateHealthStatus(bool force, bool showReport)
        {
            if (!force && lastHealthCheckAt != DateTime.MinValue && DateTime.Now.Subtract(lastHealthCheckAt).TotalSeconds < 60) return;
            if (healthCheckRunning) return;
            lastHealthCheckAt = DateTime.Now;
            healthCheckRunning = true;

            // Lists are copied with ToList and null lists become empty, so the worker does not
            // read the live collections.
            var songSnapshot = songs == null ? new List<AirRadioDemo.Models.Song>() : songs.ToList();
            var queueSnapshot = queue == null ? new List<AirRadioDemo.Models.PlaylistTrack>() : queue.ToList();
            var spotSnapshot = spots == null ? new List<AirRadioDemo.Models.SpotItem>() : spots.ToList();
            var scheduleSnapshot = spotSchedules == null ? new List<AirRadioDemo.Models.SpotScheduleItem>() : spotSchedules.ToList();
            var broadcastSnapshot = broadcastSettings;
            var safetySnapshot = NormalizeSafetySettings(safetySettings);

            if (healthButton != null)
            {
                healthButton.Text = "HEALTH CHECK";
                healthButton.BackColor = Gray;
            }

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object s, DoWorkEventArgs de)
            {
                de.Result = safetyService.Check(
                    songSnapshot,
                    queueSnapshot,
                    spotSnapshot,
                    scheduleSnapshot,
                    broadcastSnapshot,
                    safetySnapshot);
            };
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs de)
            {
                healthCheckRunning = false;
                // An error or a missing result is replaced by a failed result with one error.
                currentHealth = de.Error == null ? de.Result as AirRadioDemo.Services.HealthCheckResult : null;
                if (currentHealth == null)
                {
                    currentHealth = new AirRadioDemo.Services.HealthCheckResult();
                    currentHealth.Errors = 1;
                    currentHealth.Report = "Health check failed.";
                }

                // While emergency music is active, at least one error is reported and the report
                // gets a warning at the top.
                if (emergencyMusicActive)
                {
                    currentHealth.Errors = Math.Max(1, currentHealth.Errors);
                    currentHealth.Report = "EMERGENCY MUSIC IS ACTIVE - NORMAL PROGRAM QUEUE NEEDS ATTENTION.\r\n\r\n" + currentHealth.Report;
                }

                if (healthButton != null)
                {
                    healthButton.Text = "HEALTH";
                    // Errors colour the button as danger, warnings as orange, and a clean result
                    // as green.
                    healthButton.BackColor = currentHealth.Errors > 0 ? Theme.Danger : (currentHealth.Warnings > 0 ? Theme.AccentOrange : Theme.AccentGreen);
                    healthButton.ForeColor = Color.White;
                }

                if (showReport)
                {
                    // The result is written to the event log only when logging is enabled and the
                    // report is shown.
                    if (safetySettings != null && safetySettings.EventLogEnabled) safetyService.LogEvent("HEALTH CHECK", currentHealth.Status);
                    using (var form = new AirRadioDemo.Forms.StationHealthForm(currentHealth))
                    {
                        form.ShowDialog(this);
                    }
                }
            };
            worker.RunWorkerAsync();
        }

        private void OpenEmergencyMusicFolder(object sender, EventArgs e)
        {
            safetySettings = NormalizeSafetySettings(safetySettings);
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Select EMERGENCY MUSIC folder";
                // A stored folder that no longer exists opens the dialog with no preselected path.
                dialog.SelectedPath = Directory.Exists(safetySettings.EmergencyMusicFolder) ? safetySettings.EmergencyMusicFolder : string.Empty;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                safetySettings.EmergencyMusicFolder = dialog.SelectedPath;
                SaveLibrary();
                MessageBox.Show(this, "Emergency music folder saved. It will start automatically if the normal queue cannot supply a playable track.\n\n" + dialog.SelectedPath, "EMERGENCY MUSIC", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
