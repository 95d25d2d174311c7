/*
 * Drives the playback decks of a radio player through several Windows audio paths and keeps each
 * deck's state in case-insensitive per-player dictionaries. File decks play either through MCI
 * aliases opened with winmm's mciSendString or, once the processor, managed playback or async
 * preparation is on, as voices mixed on one shared ProgrammeBus that also carries microphone
 * talkover and the rebroadcast stream. Other stream decks use a late-bound WMPlayer.OCX COM object
 * with an MCI fallback, while the BROADCAST player feeds a ProgrammeStream into the bus. Play,
 * Pause, Seek, Stop, SetVolume and GetMode each check these registries in a fixed order, act on
 * the first that holds the player, and report through Status. Changing the output device or the
 * processor tears decks down and reloads them from snapshots, queueing any reload failure for
 * DrainPlaybackFailures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using AirRadioDemo.Models;
using NAudio.Wave;
using System.Runtime.InteropServices;
using System.Text;

namespace AirRadioDemo.Audio
{
    internal sealed class AudioEngine
    {
        /// <summary>
        /// Added to a song's cue end so playback runs on past it; GetSafeCueEnd caps the result at
        /// the file length, so a cue end of 180000 on a 200000 ms file gives 181800.
        /// </summary>
        private const int CuePlaybackEndSafetyMilliseconds = 1800;
        /// <summary>
        /// MCI command-string entry point; a non-zero return is an MCI error code, and when
        /// returnValue is given the reply text is written into it up to returnLength characters.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr winHandle);

        /// <summary>
        /// Player name to the MCI alias opened for it; all dictionaries here ignore case, so "a"
        /// and "A" are the same deck.
        /// </summary>
        private readonly Dictionary<string, string> deckAliases;
        /// <summary>
        /// Song last loaded on each player, whatever path it uses; snapshots, cue lookups and
        /// GetMode-driven logic rely on it, and Close removes the entry.
        /// </summary>
        private readonly Dictionary<string, Song> loadedSongs;
        /// <summary>
        /// Requested volume per player on a 0 to 1000 scale, clamped on write; it outlives a closed
        /// deck so Load and SetProcessorEnabled can apply it to the reopened one.
        /// </summary>
        private readonly Dictionary<string, int> deckVolumes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-player COM player objects with their controls and settings objects; the three are
        /// filled together in TryLoadStreamWithWindowsMediaPlayer and released together in Close.
        /// </summary>
        private readonly Dictionary<string, object> streamPlayers;
        private readonly Dictionary<string, object> streamControls;
        private readonly Dictionary<string, object> streamSettings;
        /// <summary>
        /// Decks played as voices on the programme bus; when a player is here, this entry wins over
        /// any MCI alias in every control method.
        /// </summary>
        private readonly Dictionary<string, ProcessedDeck> processedDecks;
        /// <summary>
        /// Reload failures caught during device or processor switches, held until
        /// DrainPlaybackFailures hands them out.
        /// </summary>
        private readonly Queue<AudioPlaybackFailure> loadFailures = new Queue<AudioPlaybackFailure>();
        /// <summary>
        /// Null when built through the public constructor; it is passed to each ProgrammeBus, and
        /// its absence also chooses an argument of ProgrammeFileReader and enables the
        /// missing-device check in LoadStream.
        /// </summary>
        private readonly Func<IWavePlayer> outputFactory;
        private BroadcastHelperClient broadcastHelper;
        /// <summary>
        /// Last live volume of the helper on a 0 to 100 scale; 0 means the helper is held in
        /// standby.
        /// </summary>
        private int broadcastHelperVolume;
        private string processorPreset = "QUARANO CLEAN";
        /// <summary>
        /// Stays -1 when no device name matched in SetOutputDevice; this number is handed to each
        /// new ProgrammeBus.
        /// </summary>
        private int outputDeviceNumber = -1;
        private string outputDeviceName = "Windows Default";
        private bool processorEnabled;
        /// <summary>
        /// Turns true once any deck or the rebroadcast has gone through the bus; from then on
        /// processor toggles only switch the bus instead of reloading decks.
        /// </summary>
        private bool managedPlayback;
        /// <summary>
        /// Remembered so a bus created later in Load or EnsureRebroadcastBus starts with talkover
        /// already on.
        /// </summary>
        private bool micEnabled;
        private MicSettings micSettings = MicSettings.Default();
        /// <summary>
        /// Created on demand by the first bus-path Load or by EnsureRebroadcastBus and shared by
        /// all processed decks, the mic and the rebroadcast; disposing it means every voice has to
        /// be loaded again.
        /// </summary>
        private ProgrammeBus programmeBus;
        private ProgrammeStream rebroadcast;
        /// <summary>
        /// Replaced with a fresh instance in CloseAll, so pending preparations do not carry over.
        /// </summary>
        private PreparedAudioFiles preparedFiles = new PreparedAudioFiles();

        /// <summary>
        /// When true, Load always takes the bus path and pulls its reader from preparedFiles
        /// instead of opening the file itself.
        /// </summary>
        internal bool AsyncFilePreparation { get; set; }

        /// <summary>
        /// Starts preparing a file ahead of Load; it does nothing unless AsyncFilePreparation is
        /// on.
        /// </summary>
        internal void PrepareFile(string path)
        {
            if (AsyncFilePreparation) preparedFiles.Request(path);
        }

        internal bool IsFileReady(string path) { return preparedFiles.IsReady(path); }

        public string Status { get; private set; }

        internal static List<MicDeviceInfo> GetMicDevices()
        {
            return MicTalkoverSource.GetDevices();
        }

        /// <summary>
        /// Converts the talkover voice peak to a 0 to 1 meter reading over a 60 dB range: a peak of
        /// 0.1 is 20 * log10(0.1) = -20 dB, and (-20 + 60) / 60 is about 0.67. Peaks at or below
        /// 0.001, which is -60 dB, read as 0, both channels get the same value, and without a bus
        /// both are 0.
        /// </summary>
        internal float[] GetMicLevels()
        {
            if (programmeBus == null) return new float[2];
            float peak = programmeBus.Talkover.VoicePeak;
            float level = peak <= 0.001f ? 0f : Math.Max(0f, Math.Min(1f, (20f * (float)Math.Log10(peak) + 60f) / 60f));
            return new float[] { level, level };
        }

        internal bool IsMicVoiceActive()
        {
            return programmeBus != null && programmeBus.Mic.VoiceActive;
        }

        /// <summary>
        /// Keeps a copy so later changes to the caller's object do not reach the engine; null
        /// restores defaults, and a bus created later receives the stored settings in its
        /// constructor.
        /// </summary>
        public void SetMicSettings(MicSettings value)
        {
            micSettings = value == null ? MicSettings.Default() : value.Clone();
            if (programmeBus != null) programmeBus.SetMicSettings(micSettings);
            Status = "Microphone settings saved.";
        }

        /// <summary>
        /// With a bus present the change applies at once. Without one, turning the mic on switches
        /// the processor on unless it or managed playback already is, so decks move to the bus,
        /// which picks up micEnabled when it is created; if that switch throws, the flag is reset
        /// and Status reports the failure.
        /// </summary>
        public void SetMicEnabled(bool enabled)
        {
            micEnabled = enabled;
            if (programmeBus != null)
            {
                programmeBus.SetMicEnabled(enabled);
                Status = enabled ? "MIC ON AIR: microphone talkover active." : "MIC ON AIR: microphone talkover off.";
                return;
            }
            if (enabled)
            {
                try { if (!processorEnabled && !managedPlayback) SetProcessorEnabled(true); }
                catch { micEnabled = false; Status = "Microphone could not start."; }
            }
        }

        public AudioEngine() : this(null) { }

        internal AudioEngine(Func<IWavePlayer> outputFactory)
        {
            this.outputFactory = outputFactory;
            deckAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            loadedSongs = new Dictionary<string, Song>(StringComparer.OrdinalIgnoreCase);
            streamPlayers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            streamControls = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            streamSettings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            processedDecks = new Dictionary<string, ProcessedDeck>(StringComparer.OrdinalIgnoreCase);
            Status = "Windows audio player ready.";
        }

        /// <summary>
        /// Picks the first WaveOut device whose product name contains the requested name or is
        /// contained in it, so matching works in either direction; with no match, or if enumeration
        /// throws, the number stays -1.
        /// </summary>
        public void SetOutputDevice(string deviceId, string deviceName, string engineMode)
        {
            int previous = outputDeviceNumber;
            outputDeviceName = string.IsNullOrWhiteSpace(deviceName) ? "Windows Default" : deviceName;
            outputDeviceNumber = -1;
            try
            {
                for (int i = 0; i < WaveOut.DeviceCount; i++)
                {
                    string product = WaveOut.GetCapabilities(i).ProductName;
                    if (product.IndexOf(outputDeviceName, StringComparison.OrdinalIgnoreCase) >= 0 || outputDeviceName.IndexOf(product, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        outputDeviceNumber = i;
                        break;
                    }
                }
            }
            catch { outputDeviceNumber = -1; }

            // Only bus decks are rebuilt, because a ProgrammeBus takes its device number when it
            // is created. Snapshots are taken before Close removes the deck entries, and the old
            // bus is set to null so the first reload builds a new bus on the new device.
            if (programmeBus != null && previous != outputDeviceNumber)
            {
                List<PlaybackSnapshot> snapshots = new List<PlaybackSnapshot>();
                foreach (KeyValuePair<string, ProcessedDeck> pair in processedDecks)
                    snapshots.Add(new PlaybackSnapshot(pair.Key, pair.Value.Song, IsPlaying(pair.Key), GetPositionMilliseconds(pair.Key)));
                foreach (PlaybackSnapshot snapshot in snapshots)
                    Close(snapshot.Player);
                programmeBus.Dispose();
                programmeBus = null;
                // Each deck is reloaded, moved back and restarted if it was playing, and Load
                // reapplies the stored volume. A file that no longer loads is queued as a failure
                // and skipped, so the other decks still come back.
                foreach (PlaybackSnapshot snapshot in snapshots)
                {
                    try { Load(snapshot.Player, snapshot.Song); }
                    catch (AudioFileLoadException error) { QueueLoadFailure(snapshot.Player, snapshot.Song, error); continue; }
                    Seek(snapshot.Player, snapshot.Position);
                    if (snapshot.Playing) Play(snapshot.Player);
                }

                // Reattaches the rebroadcast to the new bus and starts it.
                if (rebroadcast != null) EnsureRebroadcastBus();
            }
            Status = "Audio output: " + outputDeviceName + ".";
        }

        /// <summary>
        /// Once playback is managed by the bus, the processor is just a bus setting and no deck has
        /// to be reloaded.
        /// </summary>
        public void SetProcessorEnabled(bool enabled)
        {
            if (processorEnabled == enabled) return;
            if (managedPlayback)
            {
                if (programmeBus != null) programmeBus.SetProcessorEnabled(enabled);
                processorEnabled = enabled;
                return;
            }
            // Otherwise decks are on MCI and must be reopened on the other path. Stream players
            // and BROADCAST are left out as they are not file decks, and the key list is copied
            // because Load and Close change loadedSongs.
            List<PlaybackSnapshot> snapshots = new List<PlaybackSnapshot>();
            foreach (string player in new List<string>(loadedSongs.Keys))
            {
                if (!streamPlayers.ContainsKey(player) && !string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase))
                {
                    Song song;
                    if (loadedSongs.TryGetValue(player, out song))
                        snapshots.Add(new PlaybackSnapshot(player, song, IsPlaying(player), GetPositionMilliseconds(player)));
                }
            }

            // Set before reloading, because Load reads processorEnabled to choose the bus path.
            processorEnabled = enabled;
            try
            {
                foreach (PlaybackSnapshot snapshot in snapshots)
                {
                    int volume;
                    // Defaults to 1000, the top of the scale, when no volume was stored; it is
                    // applied after Load since the MCI open does not set a volume.
                    if (!deckVolumes.TryGetValue(snapshot.Player, out volume)) volume = 1000;
                    try { Load(snapshot.Player, snapshot.Song); }
                    catch (AudioFileLoadException error) { QueueLoadFailure(snapshot.Player, snapshot.Song, error); continue; }
                    SetVolume(snapshot.Player, volume);
                    Seek(snapshot.Player, snapshot.Position);
                    if (snapshot.Playing) Play(snapshot.Player);
                }
                managedPlayback = enabled;
            }
            catch
            {
                // On any other error the flag goes back to false, every snapshot is reloaded and
                // resumed, and the original exception is rethrown.
                processorEnabled = false;
                foreach (PlaybackSnapshot snapshot in snapshots)
                {
                    Load(snapshot.Player, snapshot.Song);
                    Seek(snapshot.Player, snapshot.Position);
                    if (snapshot.Playing) Play(snapshot.Player);
                }
                throw;
            }
            Status = enabled ? "QUARANO PROCESSOR ON: internal audio path active." : "QUARANO PROCESSOR OFF: standard audio path active.";
        }

        /// <summary>
        /// Blank input falls back to the default preset name; an unchanged name, compared
        /// case-sensitively, returns early without touching the bus or Status.
        /// </summary>
        public void SetProcessorPreset(string preset)
        {
            string value = string.IsNullOrWhiteSpace(preset) ? "QUARANO CLEAN" : preset.Trim();
            if (string.Equals(processorPreset, value, StringComparison.Ordinal)) return;
            processorPreset = value;
            if (programmeBus != null) programmeBus.SetProcessorPreset(processorPreset);
            Status = "Processor preset: " + processorPreset + ".";
        }

        /// <summary>
        /// Reads the shared processor meter of the bus, so the result is non-zero only while at
        /// least one processed deck is playing; every playing deck yields the same reading. The
        /// order is input left, input right, output left, output right, and all four are 0 when
        /// nothing plays.
        /// </summary>
        public float[] GetProcessorLevels()
        {
            float inputL = 0, inputR = 0, outputL = 0, outputR = 0;
            foreach (ProcessedDeck deck in processedDecks.Values)
            {
                if (deck.Output.PlaybackState != PlaybackState.Playing) continue;
                MeterSnapshot meter = programmeBus == null ? new MeterSnapshot() : programmeBus.Processor.Meter;
                inputL = Math.Max(inputL, meter.InputL);
                inputR = Math.Max(inputR, meter.InputR);
                outputL = Math.Max(outputL, meter.OutputL);
                outputR = Math.Max(outputR, meter.OutputR);
            }
            return new float[] { inputL, inputR, outputL, outputR };
        }

        /// <summary>
        /// Output levels of one processed deck's voice, or zeros when the player is not on the bus
        /// or not playing.
        /// </summary>
        public float[] GetDeckLevels(string player)
        {
            ProcessedDeck deck;
            if (!processedDecks.TryGetValue(player, out deck) || deck.Output.PlaybackState != PlaybackState.Playing)
                return new float[2];
            MeterSnapshot meter = deck.Voice.Meter;
            return new float[] { meter.OutputL, meter.OutputR };
        }

        /// <summary>
        /// True only for bus decks, the only ones that can be metered here.
        /// </summary>
        public bool HasMeasuredPlayback(string player) { return processedDecks.ContainsKey(player); }

        /// <summary>
        /// Validates the song, then opens it on one of two paths; a missing file name or a file
        /// that does not exist throws AudioFileLoadException before either path is tried.
        /// </summary>
        public void Load(string player, Song song)
        {
            if (song == null || string.IsNullOrWhiteSpace(song.FileName))
                throw new AudioFileLoadException(song == null ? "" : song.FileName, new InvalidDataException("No audio file selected for deck " + player + "."));
            if (!File.Exists(song.FileName))
                throw new AudioFileLoadException(song.FileName, new FileNotFoundException("File not found.", song.FileName));

            // Bus path: the new voice is fully built before Close(player) removes the old deck, so
            // most failures leave the previous deck in place.
            if (processorEnabled || managedPlayback || AsyncFilePreparation)
            {
                ProgrammeFileReader reader = null;
                IWavePlayer output = null;
                try
                {
                    // With async preparation the reader comes from preparedFiles, positioned at
                    // the song's safe cue start; otherwise the file is opened here.
                    reader = AsyncFilePreparation
                        ? preparedFiles.Take(song.FileName, GetSafeCueStart(song))
                        : new ProgrammeFileReader(song.FileName, outputFactory == null);
                    if (programmeBus == null)
                    {
                        programmeBus = new ProgrammeBus(outputDeviceNumber, processorPreset, processorEnabled, outputFactory, micSettings);
                        if (micEnabled) programmeBus.SetMicEnabled(true);
                    }
                    ProgrammeVoice voice = programmeBus.Add(reader);
                    output = voice;
                    int storedVolume;
                    // The stored volume is on a 0 to 1000 scale, so 500 becomes 0.5; without a
                    // stored value the voice keeps its own default.
                    if (deckVolumes.TryGetValue(player, out storedVolume)) voice.Volume = storedVolume / 1000f;
                    Close(player);
                    processedDecks[player] = new ProcessedDeck(reader, voice, song);
                    managedPlayback = true;
                    // Set again after Close, which removed the player's song entry.
                    loadedSongs[player] = song;
                    Status = "Loaded processed deck " + player + ": " + song.Artist + " - " + song.Title;
                    // A reader that had to use a fallback decoder is logged with the first
                    // decoder's error, and the load still counts as successful.
                    if (reader.UsedFallback) LogAudioFileEvent("DECODER FALLBACK", song.FileName, reader.PrimaryError);
                }
                catch (Exception error)
                {
                    // Disposes the partly built voice and reader.
                    if (output != null) output.Dispose();
                    if (reader != null) reader.Dispose();
                    // Load errors and AudioPreparationPendingException pass through unchanged;
                    // anything else is wrapped in InvalidOperationException with the original as
                    // inner exception.
                    if (error is AudioFileLoadException || error is AudioPreparationPendingException) throw;
                    throw new InvalidOperationException("Could not prepare the programme audio output: " + error.Message, error);
                }
                return;
            }

            // MCI path: each alias gets a new GUID so it cannot clash with the alias still open
            // for this player until Close runs below; slashes are replaced, as in the combined
            // player name A/B.
            string alias = "airradio_" + player.Replace("/", "_") + "_" + Guid.NewGuid().ToString("N");
            string command = "open \"" + song.FileName + "\" alias " + alias;
            int errorCode = mciSendString(command, null, 0, IntPtr.Zero);
            // A failed open is closed by alias and reported with the MCI error code.
            if (errorCode != 0)
            {
                mciSendString("close " + alias, null, 0, IntPtr.Zero);
                throw new AudioFileLoadException(song.FileName, new InvalidDataException("Windows audio error " + errorCode));
            }
            // Makes MCI positions and lengths for this alias milliseconds, which all cue
            // arithmetic in this class assumes.
            mciSendString("set " + alias + " time format milliseconds", null, 0, IntPtr.Zero);
            Close(player);
            deckAliases[player] = alias;
            loadedSongs[player] = song;
            Status = "Loaded deck " + player + ": " + song.Artist + " - " + song.Title;
        }

        /// <summary>
        /// Empties the queue of load failures, then adds any failure that a processed deck's voice
        /// hands over through TakeFailure, tagged with that deck's player and file.
        /// </summary>
        internal List<AudioPlaybackFailure> DrainPlaybackFailures()
        {
            var result = new List<AudioPlaybackFailure>();
            while (loadFailures.Count > 0) result.Add(loadFailures.Dequeue());
            foreach (var pair in processedDecks)
            {
                var error = pair.Value.Voice.TakeFailure();
                if (error != null) result.Add(new AudioPlaybackFailure { Player = pair.Key, FileName = pair.Value.Song.FileName, Error = error });
            }
            return result;
        }

        /// <summary>
        /// Closes the player so a deck whose reload failed ends up empty instead of staying on its
        /// old path, then queues the error for DrainPlaybackFailures.
        /// </summary>
        private void QueueLoadFailure(string player, Song song, AudioFileLoadException error)
        {
            Close(player);
            loadFailures.Enqueue(new AudioPlaybackFailure { Player = player, FileName = song.FileName, Error = error });
        }

        /// <summary>
        /// Appends one tab-separated line of local time, kind, file name and detail to a log under
        /// a Logs folder next to the application; line breaks in the detail become spaces so each
        /// event stays on one line, and any error while writing is swallowed.
        /// </summary>
        internal static void LogAudioFileEvent(string kind, string fileName, string detail)
        {
            try
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(folder);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + kind + "\t" + fileName + "\t" + detail.Replace('\r',' ').Replace('\n',' ') + Environment.NewLine;
                File.AppendAllText(Path.Combine(folder, "QuaraNo-audio-files.log"), line);
            }
            catch { }
        }

        /// <summary>
        /// Opens a stream on a player after closing whatever it held. BROADCAST goes to the
        /// rebroadcast stream on the programme bus; other players try a COM player object first,
        /// then MCI.
        /// </summary>
        public void LoadStream(string player, string streamUrl, string streamName)
        {
            if (string.IsNullOrWhiteSpace(streamUrl))
            {
                Status = "No broadcast stream URL configured.";
                return;
            }
            Close(player);
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // With a real output device and a named device other than the default that
                    // matched nothing, rebroadcast is refused with a message naming that device.
                    if (outputFactory == null && outputDeviceNumber < 0 && !string.Equals(outputDeviceName, "Windows Default", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("The selected programme output was not found: " + outputDeviceName);
                    rebroadcast = new ProgrammeStream(streamUrl, ProgrammeStream.CreateDecoder());
                    EnsureRebroadcastBus();
                    loadedSongs[player] = new Song { Artist = "Broadcast", Title = streamName, FileName = streamUrl };
                    Status = "Rebroadcast buffering to " + outputDeviceName + ".";
                }
                catch (Exception error)
                {
                    // Close disposes a partly started rebroadcast and detaches it from the bus.
                    Close(player);
                    Status = "Rebroadcast could not start: " + error.Message;
                }
                return;
            }

            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && TryLoadStreamWithHelper(streamUrl, streamName))
            {
                Status = "Loaded broadcast hot standby stream: " + streamName;
                return;
            }

            if (TryLoadStreamWithWindowsMediaPlayer(player, streamUrl, streamName))
            {
                Status = "Loaded broadcast stream: " + streamName;
                return;
            }

            // Stream aliases are fixed per player with no GUID, as Close above already released
            // any earlier one. The open is tried first with the mpegvideo device type, then again
            // letting MCI choose the type.
            string alias = "airradio_" + player.Replace("/", "_");
            string command = "open \"" + streamUrl + "\" type mpegvideo alias " + alias;
            int errorCode = mciSendString(command, null, 0, IntPtr.Zero);
            if (errorCode != 0)
            {
                command = "open \"" + streamUrl + "\" alias " + alias;
                errorCode = mciSendString(command, null, 0, IntPtr.Zero);
            }
            if (errorCode != 0)
            {
                Status = "Could not open broadcast stream. Error " + errorCode + ": " + streamUrl;
                return;
            }
            deckAliases[player] = alias;
            loadedSongs[player] = new Song { Artist = "Broadcast", Title = streamName, FileName = streamUrl };
            Status = "Loaded broadcast stream: " + streamName;
        }

        /// <summary>
        /// Checks targets in order: rebroadcast, processed deck, broadcast helper, COM stream, then
        /// MCI alias.
        /// </summary>
        public void Play(string player)
        {
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && rebroadcast != null)
            {
                // For the rebroadcast, playing means ensuring it is attached to a bus that is
                // running.
                EnsureRebroadcastBus();
                return;
            }
            ProcessedDeck deck;
            if (processedDecks.TryGetValue(player, out deck))
            {
                // A processed deck sitting before the cue start, such as one just stopped at 0,
                // jumps to the cue start before output resumes.
                int start = GetSafeCueStart(deck.Song);
                if (deck.Voice.PositionMilliseconds < start) deck.Voice.Seek(start);
                deck.Output.Play();
                Status = "Playing processed deck " + player + " to " + outputDeviceName + ".";
                return;
            }
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && broadcastHelper != null && broadcastHelper.IsLoaded)
            {
                // The helper has no separate play state: a remembered volume of 0 keeps it in
                // standby, otherwise it goes live at that volume.
                if (broadcastHelperVolume <= 0)
                    broadcastHelper.Standby();
                else
                    broadcastHelper.Live(broadcastHelperVolume);
                Status = "Broadcast hot standby stream active.";
                return;
            }
            object controls;
            if (streamControls.TryGetValue(player, out controls))
            {
                bool ok = InvokeComMethod(controls, "play");
                Status = ok ? "Playing broadcast stream." : "Could not play broadcast stream.";
                return;
            }

            string alias;
            if (!deckAliases.TryGetValue(player, out alias))
            {
                Status = "Deck " + player + " is empty. Load a song first.";
                return;
            }

            Song song;
            loadedSongs.TryGetValue(player, out song);
            int cueStart = GetSafeCueStart(song);
            int cueEnd = GetSafeCueEnd(player, song);
            // Worked case: cue start 5000, cue end 181800 and position 0 give "play alias from
            // 5000 to 181800"; at position 60000 the command is "play alias to 181800".
            string command = "play " + alias;
            // A cue start is passed only when it lies before the cue end and the deck sits before
            // it. Otherwise play runs from the current position, up to the cue end when that is known.
            if (cueStart > 0 && cueEnd > cueStart && GetStatusInt(player, "position") < cueStart)
                command += " from " + cueStart + " to " + cueEnd;
            else if (cueEnd > 0)
                command += " to " + cueEnd;
            int errorCode = mciSendString(command, null, 0, IntPtr.Zero);
            Status = errorCode == 0 ? "Playing deck " + player + "." : "Could not play deck " + player + ". Error " + errorCode + ".";
        }

        /// <summary>
        /// Stores the clamped 0 to 1000 value first, so it survives reloads, then applies it to the
        /// first target that holds the player, each on its own scale.
        /// </summary>
        public void SetVolume(string player, int volume)
        {
            deckVolumes[player] = Math.Max(0, Math.Min(1000, volume));
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && rebroadcast != null)
            {
                // The rebroadcast takes the stored value as 0 to 1, so 750 becomes 0.75.
                rebroadcast.Volume = deckVolumes[player] / 1000f;
                return;
            }
            ProcessedDeck processedDeck;
            if (processedDecks.TryGetValue(player, out processedDeck))
            {
                processedDeck.Voice.Volume = Math.Max(0f, Math.Min(1f, volume / 1000f));
                return;
            }
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && broadcastHelper != null && broadcastHelper.IsLoaded)
            {
                // The helper uses 0 to 100, so 755 becomes 75; any value at or below 0 puts it in
                // standby instead.
                broadcastHelperVolume = Math.Max(0, Math.Min(100, volume / 10));
                if (volume <= 0)
                    broadcastHelper.Standby();
                else
                    broadcastHelper.Live(broadcastHelperVolume);
                return;
            }
            object settings;
            if (streamSettings.TryGetValue(player, out settings))
            {
                // The COM player's volume runs 0 to 100; positive values map to at least 1, so 5
                // becomes 1 rather than silence, while 0 sets the volume to 0.
                if (volume <= 0)
                {
                    SetComProperty(settings, "mute", false);
                    SetComProperty(settings, "volume", 0);
                }
                else
                {
                    int comVolume = Math.Max(1, Math.Min(100, volume / 10));
                    SetComProperty(settings, "volume", comVolume);
                    SetComProperty(settings, "mute", false);
                }
                return;
            }

            string alias;
            if (!deckAliases.TryGetValue(player, out alias)) return;
            // MCI setaudio takes the same 0 to 1000 scale, so the clamped value is passed on
            // unchanged.
            int value = Math.Max(0, Math.Min(1000, volume));
            mciSendString("setaudio " + alias + " volume to " + value, null, 0, IntPtr.Zero);
        }

        public void Pause(string player)
        {
            // Pausing the rebroadcast only silences it; the stream keeps running on the bus.
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && rebroadcast != null)
            {
                rebroadcast.Volume = 0f;
                return;
            }
            ProcessedDeck deck;
            if (processedDecks.TryGetValue(player, out deck))
            {
                deck.Output.Pause();
                Status = "Paused processed deck " + player + ".";
                return;
            }
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && broadcastHelper != null && broadcastHelper.IsLoaded)
            {
                broadcastHelper.Standby();
                // Zeroing the remembered volume means a later Play keeps the helper in standby
                // until SetVolume raises it again.
                broadcastHelperVolume = 0;
                Status = "Broadcast hot standby stream muted.";
                return;
            }
            object controls;
            if (streamControls.TryGetValue(player, out controls))
            {
                bool ok = InvokeComMethod(controls, "pause");
                Status = ok ? "Paused broadcast stream." : "Could not pause broadcast stream.";
                return;
            }

            string alias;
            if (!deckAliases.TryGetValue(player, out alias))
            {
                Status = "Deck " + player + " is empty.";
                return;
            }
            int errorCode = mciSendString("pause " + alias, null, 0, IntPtr.Zero);
            Status = errorCode == 0 ? "Paused deck " + player + "." : "Could not pause deck " + player + ". Error " + errorCode + ".";
        }

        /// <summary>
        /// Positions below 0 become 0, and positions past the safe cue end are clamped to it, so a
        /// request for 190000 with a cue end of 181800 lands at 181800. Streams cannot seek.
        /// </summary>
        public void Seek(string player, int milliseconds)
        {
            ProcessedDeck processedDeck;
            if (processedDecks.TryGetValue(player, out processedDeck))
            {
                int processedPosition = Math.Max(0, milliseconds);
                int end = GetSafeCueEnd(player, processedDeck.Song);
                if (end > 0) processedPosition = Math.Min(processedPosition, end);
                processedDeck.Voice.Seek(processedPosition);
                Status = "Processed deck " + player + " moved to " + processedPosition + " ms.";
                return;
            }
            if (streamPlayers.ContainsKey(player))
            {
                Status = "Seek is not available for broadcast streams.";
                return;
            }

            string alias;
            if (!deckAliases.TryGetValue(player, out alias))
            {
                Status = "Deck " + player + " is empty.";
                return;
            }

            Song song;
            loadedSongs.TryGetValue(player, out song);
            int cueEnd = GetSafeCueEnd(player, song);
            int position = Math.Max(0, milliseconds);
            if (cueEnd > 0) position = Math.Min(position, cueEnd);
            bool wasPlaying = IsPlaying(player);
            string command;
            if (wasPlaying)
            {
                // Mci can ignore a position change while the sound is playing.
                // Stop, seek, and resume with the cue end that was chosen.
                mciSendString("stop " + alias, null, 0, IntPtr.Zero);
                mciSendString("seek " + alias + " to " + position, null, 0, IntPtr.Zero);
                command = "play " + alias;
                // When the position is already at the cue end, play runs without a to clause.
                if (cueEnd > position) command += " to " + cueEnd;
            }
            else
            {
                command = "seek " + alias + " to " + position;
            }
            int errorCode = mciSendString(command, null, 0, IntPtr.Zero);
            Status = errorCode == 0 ? "Deck " + player + " moved to " + position + " ms." : "Could not seek deck " + player + ". Error " + errorCode + ".";
        }

        public void Stop(string player)
        {
            // Stopping the rebroadcast, like pausing it, only sets its volume to 0.
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && rebroadcast != null)
            {
                rebroadcast.Volume = 0f;
                return;
            }
            // A/B stops both A and B; this comparison is exact, unlike the case-insensitive
            // dictionary lookups.
            if (player == "A/B")
            {
                Stop("A");
                Stop("B");
                Status = "Stopped all decks.";
                return;
            }
            ProcessedDeck deck;
            if (processedDecks.TryGetValue(player, out deck))
            {
                deck.Output.Stop();
                // Processed decks rewind to 0; Play later moves them on to the cue start.
                deck.Voice.Seek(0);
                Status = "Stopped processed deck " + player + ".";
                return;
            }
            object controls;
            if (streamControls.TryGetValue(player, out controls))
            {
                InvokeComMethod(controls, "stop");
                Status = "Stopped broadcast stream.";
                return;
            }
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && broadcastHelper != null && broadcastHelper.IsLoaded)
            {
                broadcastHelper.Standby();
                broadcastHelperVolume = 0;
                Status = "Broadcast hot standby stream muted.";
                return;
            }

            string alias;
            if (!deckAliases.TryGetValue(player, out alias))
            {
                Status = "Deck " + player + " is empty.";
                return;
            }
            // MCI decks are rewound to the start of the file; Play then adds the from clause
            // because the position lies before the cue start.
            mciSendString("stop " + alias, null, 0, IntPtr.Zero);
            mciSendString("seek " + alias + " to start", null, 0, IntPtr.Zero);
            Status = "Stopped deck " + player + ".";
        }

        /// <summary>
        /// Only reports the advance; no deck is touched.
        /// </summary>
        public void Next()
        {
            Status = "Advanced to next playlist item.";
        }

        /// <summary>
        /// Length comes from the reader for processed decks and from MCI status otherwise, and is 0
        /// when the player has neither.
        /// </summary>
        public int GetLengthMilliseconds(string player) {
            ProcessedDeck deck;
            if (processedDecks.TryGetValue(player, out deck))
                return (int)Math.Max(0, deck.Reader.TotalTime.TotalMilliseconds);
            return GetStatusInt(player, "length");
        }
        public int GetPositionMilliseconds(string player) {
            ProcessedDeck deck;
            if (processedDecks.TryGetValue(player, out deck)) return deck.Voice.PositionMilliseconds;
            return GetStatusInt(player, "position");
        }
        public int GetPlaybackStartMilliseconds(string player) { Song song; loadedSongs.TryGetValue(player, out song); return GetSafeCueStart(song); }
        public int GetPlaybackEndMilliseconds(string player) { Song song; loadedSongs.TryGetValue(player, out song); return GetSafeCueEnd(player, song); }
        /// <summary>
        /// The effective pair is measured from the safe cue start: with start 5000 and end 181800
        /// the effective length is 176800, and at position 7000 the effective position is 2000.
        /// Both floor at 0.
        /// </summary>
        public int GetEffectiveLengthMilliseconds(string player) { int start=GetPlaybackStartMilliseconds(player); int end=GetPlaybackEndMilliseconds(player); return Math.Max(0,end-start); }
        public int GetEffectivePositionMilliseconds(string player) { return Math.Max(0, GetPositionMilliseconds(player)-GetPlaybackStartMilliseconds(player)); }

        /// <summary>
        /// Returns a mode word decided by the first registry holding the player, "empty" when none
        /// does, and "error" when MCI status fails; MCI replies are passed through as MCI gives
        /// them.
        /// </summary>
        public string GetMode(string player)
        {
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && rebroadcast != null)
                return rebroadcast.Mode;
            ProcessedDeck processedDeck;
            if (processedDecks.TryGetValue(player, out processedDeck))
            {
                if (processedDeck.Output.PlaybackState == PlaybackState.Playing) return "playing";
                if (processedDeck.Output.PlaybackState == PlaybackState.Paused) return "paused";
                // A processed deck reads "stopped" only when its reader has reached a non-zero
                // total length; otherwise an idle deck reads "loaded".
                if (processedDeck.Reader.CurrentTime >= processedDeck.Reader.TotalTime && processedDeck.Reader.TotalTime > TimeSpan.Zero) return "stopped";
                return "loaded";
            }
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && broadcastHelper != null && broadcastHelper.IsLoaded)
                return broadcastHelper.GetMode();
            object controls;
            if (streamPlayers.TryGetValue(player, out controls))
            {
                // playState codes are mapped as written here; any other code reads as the generic
                // "stream".
                int playState = GetComIntProperty(controls, "playState");
                if (playState == 3) return "playing";
                if (playState == 6 || playState == 9) return "buffering";
                if (playState == 2) return "paused";
                if (playState == 1 || playState == 8 || playState == 10) return "stopped";
                return "stream";
            }

            string alias;
            if (!deckAliases.TryGetValue(player, out alias)) return "empty";
            StringBuilder returnValue = new StringBuilder(64);
            int errorCode = mciSendString("status " + alias + " mode", returnValue, returnValue.Capacity, IntPtr.Zero);
            if (errorCode != 0) return "error";
            return returnValue.ToString();
        }

        /// <summary>
        /// Used by snapshots and Seek, so it follows the same precedence as GetMode.
        /// </summary>
        public bool IsPlaying(string player)
        {
            string mode = GetMode(player);
            return string.Equals(mode, "playing", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops pending file preparations, closes every loaded player from a copy of the key list
        /// since Close edits loadedSongs, disposes the bus and clears the mic flag so a later bus
        /// starts without talkover.
        /// </summary>
        public void CloseAll()
        {
            preparedFiles.Dispose();
            preparedFiles = new PreparedAudioFiles();
            foreach (string player in new List<string>(loadedSongs.Keys))
                Close(player);
            if (programmeBus != null)
            {
                programmeBus.Dispose();
                programmeBus = null;
            }
            micEnabled = false;
        }
        public void ClosePlayer(string player) { Close(player); }

        /// <summary>
        /// Runs every cleanup branch instead of stopping at the first, so a player found in more
        /// than one registry is cleared from all of them; the MCI alias comes last and its absence
        /// ends the method.
        /// </summary>
        private void Close(string player)
        {
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && rebroadcast != null)
            {
                if (programmeBus != null) programmeBus.SetRebroadcast(null);
                rebroadcast.Dispose();
                rebroadcast = null;
                loadedSongs.Remove(player);
            }
            ProcessedDeck processedDeck;
            if (processedDecks.TryGetValue(player, out processedDeck))
            {
                processedDecks.Remove(player);
                loadedSongs.Remove(player);
                processedDeck.Dispose();
            }
            if (string.Equals(player, "BROADCAST", StringComparison.OrdinalIgnoreCase) && broadcastHelper != null)
            {
                broadcastHelper.Dispose();
                broadcastHelper = null;
                broadcastHelperVolume = 0;
                loadedSongs.Remove(player);
            }
            object streamPlayer;
            if (streamPlayers.TryGetValue(player, out streamPlayer))
            {
                object controls;
                if (streamControls.TryGetValue(player, out controls))
                    InvokeComMethod(controls, "stop");
                SetComProperty(streamPlayer, "URL", string.Empty);
                object settings;
                streamSettings.TryGetValue(player, out settings);
                ReleaseComObject(controls);
                ReleaseComObject(settings);
                ReleaseComObject(streamPlayer);
                streamControls.Remove(player);
                streamSettings.Remove(player);
                streamPlayers.Remove(player);
                loadedSongs.Remove(player);
            }

            string alias;
            if (!deckAliases.TryGetValue(player, out alias)) return;
            mciSendString("stop " + alias, null, 0, IntPtr.Zero);
            mciSendString("close " + alias, null, 0, IntPtr.Zero);
            deckAliases.Remove(player);
            loadedSongs.Remove(player);
        }

        /// <summary>
        /// Reads a numeric MCI status item; a missing alias, an MCI error or a non-numeric reply
        /// all give 0, which GetSafeCueEnd treats as an unknown length.
        /// </summary>
        private int GetStatusInt(string player, string statusName)
        {
            string alias;
            if (!deckAliases.TryGetValue(player, out alias)) return 0;
            StringBuilder returnValue = new StringBuilder(64);
            int errorCode = mciSendString("status " + alias + " " + statusName, returnValue, returnValue.Capacity, IntPtr.Zero);
            int value;
            if (errorCode != 0 || !int.TryParse(returnValue.ToString(), out value)) return 0;
            return value;
        }

        /// <summary>
        /// Creates the bus on first use with the current device, preset, processor state and mic
        /// settings, attaches the rebroadcast, marks playback as managed and makes sure the bus
        /// plays; later calls only reattach and ensure playing.
        /// </summary>
        private void EnsureRebroadcastBus()
        {
            if (programmeBus == null)
            {
                programmeBus = new ProgrammeBus(outputDeviceNumber, processorPreset, processorEnabled, outputFactory, micSettings);
                if (micEnabled) programmeBus.SetMicEnabled(true);
            }
            programmeBus.SetRebroadcast(rebroadcast);
            managedPlayback = true;
            programmeBus.EnsurePlaying();
        }

        /// <summary>
        /// Holds what is needed to rebuild a deck: its song, whether it was playing, and its
        /// position in milliseconds.
        /// </summary>
        private sealed class PlaybackSnapshot
        {
            public string Player;
            public Song Song;
            public bool Playing;
            public int Position;
            public PlaybackSnapshot(string player, Song song, bool playing, int position) { Player = player; Song = song; Playing = playing; Position = position; }
        }

        /// <summary>
        /// Wraps one processed deck; Output and Voice are the same ProgrammeVoice object, kept as
        /// IWavePlayer for play state and transport calls.
        /// </summary>
        private sealed class ProcessedDeck : IDisposable
        {
            public readonly ProgrammeFileReader Reader;
            public readonly ProgrammeVoice Voice;
            public readonly IWavePlayer Output;
            public readonly Song Song;

            public ProcessedDeck(ProgrammeFileReader reader, ProgrammeVoice voice, Song song)
            {
                Reader = reader;
                Voice = voice;
                Output = voice;
                Song = song;
            }

            /// <summary>
            /// Stop and dispose errors are ignored, so closing a deck does not throw.
            /// </summary>
            public void Dispose()
            {
                try { Output.Stop(); } catch { }
                try { Output.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Drives an external helper executable through its standard input with one text command
        /// per line, and reads its mode back from a status file in the helper's folder.
        /// </summary>
        private sealed class BroadcastHelperClient : IDisposable
        {
            private readonly string helperPath;
            private readonly string statusPath;
            private Process process;
            private StreamWriter input;

            /// <summary>
            /// The process starts as soon as the client is built.
            /// </summary>
            public BroadcastHelperClient(string helperPath)
            {
                this.helperPath = helperPath;
                statusPath = Path.Combine(Path.GetDirectoryName(helperPath) ?? AppDomain.CurrentDomain.BaseDirectory, "BroadcastHotStandby.status");
                Start();
            }

            public bool IsLoaded
            {
                get { return process != null && !process.HasExited; }
            }

            /// <summary>
            /// Both fields are Base64 of their UTF-8 bytes, so spaces in a URL or name cannot split
            /// the space-separated command.
            /// </summary>
            public void Load(string streamUrl, string streamName)
            {
                EnsureRunning();
                Send("LOAD " + Encode(streamUrl) + " " + Encode(streamName));
            }

            public void Standby()
            {
                EnsureRunning();
                Send("STANDBY");
            }

            /// <summary>
            /// Volume is clamped to 1 through 100; silence is requested with Standby instead.
            /// </summary>
            public void Live(int volume)
            {
                EnsureRunning();
                Send("LIVE " + Math.Max(1, Math.Min(100, volume)).ToString());
            }

            /// <summary>
            /// Looks for the first line starting with mode= in the status file; a missing file, no
            /// such line, an empty value or a read error all give "stream", and an exited process
            /// gives "empty".
            /// </summary>
            public string GetMode()
            {
                if (!IsLoaded) return "empty";
                try
                {
                    if (!File.Exists(statusPath)) return "stream";
                    foreach (string line in File.ReadAllLines(statusPath))
                    {
                        if (line.StartsWith("mode=", StringComparison.OrdinalIgnoreCase))
                        {
                            string mode = line.Substring(5).Trim();
                            return string.IsNullOrWhiteSpace(mode) ? "stream" : mode;
                        }
                    }
                }
                catch { }
                return "stream";
            }

            /// <summary>
            /// Asks the helper to exit, waits up to 700 ms, then releases the pipe and the process
            /// handle; each step ignores its own errors so disposal runs to the end.
            /// </summary>
            public void Dispose()
            {
                try { Send("EXIT"); } catch { }
                try { if (process != null && !process.HasExited) process.WaitForExit(700); } catch { }
                try { if (input != null) input.Dispose(); } catch { }
                try { if (process != null) process.Dispose(); } catch { }
                input = null;
                process = null;
            }

            /// <summary>
            /// Starts a new helper process when the old one exited or has no input pipe.
            /// </summary>
            private void EnsureRunning()
            {
                if (IsLoaded && input != null) return;
                Start();
            }

            /// <summary>
            /// Starts the helper hidden, without the shell, with standard input redirected for
            /// Send.
            /// </summary>
            private void Start()
            {
                DisposeDeadProcess();
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = helperPath,
                    WorkingDirectory = Path.GetDirectoryName(helperPath) ?? AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                process = Process.Start(startInfo);
                input = process == null ? null : process.StandardInput;
            }

            private void DisposeDeadProcess()
            {
                try { if (input != null) input.Dispose(); } catch { }
                try { if (process != null) process.Dispose(); } catch { }
                input = null;
                process = null;
            }

            /// <summary>
            /// Commands are dropped silently when no pipe exists; each is flushed so the helper
            /// receives it at once.
            /// </summary>
            private void Send(string command)
            {
                if (input == null) return;
                input.WriteLine(command);
                input.Flush();
            }

            private static string Encode(string value)
            {
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
            }
        }

        /// <summary>
        /// Creates a late-bound COM player by ProgID, sets it not to auto-start, unmuted and at
        /// volume 0, then assigns the URL and registers all three objects. Returns false when the
        /// ProgID is not registered or any step throws, releasing whatever was created.
        /// </summary>
        private bool TryLoadStreamWithWindowsMediaPlayer(string player, string streamUrl, string streamName)
        {
            object wmp = null;
            object controls = null;
            object settings = null;
            try
            {
                Type type = Type.GetTypeFromProgID("WMPlayer.OCX");
                if (type == null) return false;
                wmp = Activator.CreateInstance(type);
                settings = GetComProperty(wmp, "settings");
                controls = GetComProperty(wmp, "controls");
                if (settings != null)
                {
                    SetComProperty(settings, "autoStart", false);
                    SetComProperty(settings, "mute", false);
                    SetComProperty(settings, "volume", 0);
                }
                SetComProperty(wmp, "URL", streamUrl);
                streamPlayers[player] = wmp;
                streamControls[player] = controls;
                streamSettings[player] = settings;
                loadedSongs[player] = new Song { Artist = "Broadcast", Title = streamName, FileName = streamUrl };
                return true;
            }
            catch
            {
                ReleaseComObject(controls);
                ReleaseComObject(settings);
                ReleaseComObject(wmp);
                return false;
            }
        }
        /// <summary>
        /// Prepares the helper executable, starts it, loads the stream and leaves it in standby at
        /// volume 0; any failure disposes the helper and returns false.
        /// </summary>
        private bool TryLoadStreamWithHelper(string streamUrl, string streamName)
        {
            try
            {
                string helperPath = GetBroadcastHelperRuntimePath();
                if (!EnsureBroadcastHelperExecutable(helperPath)) return false;
                broadcastHelper = new BroadcastHelperClient(helperPath);
                broadcastHelper.Load(streamUrl, streamName);
                broadcastHelper.Standby();
                broadcastHelperVolume = 0;
                loadedSongs["BROADCAST"] = new Song { Artist = "Broadcast", Title = streamName, FileName = streamUrl };
                return true;
            }
            catch
            {
                if (broadcastHelper != null)
                {
                    broadcastHelper.Dispose();
                    broadcastHelper = null;
                }
                return false;
            }
        }

        /// <summary>
        /// Gives each running process its own folder named by process id under local application
        /// data, or under the temp folder when that path is empty, so instances do not share one
        /// copy of the helper.
        /// </summary>
        private static string GetBroadcastHelperRuntimePath()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(folder)) folder = Path.GetTempPath();
            string instanceFolder = Path.Combine(Path.Combine(folder, "ValmeRix"), "Runtime");
            instanceFolder = Path.Combine(instanceFolder, Process.GetCurrentProcess().Id.ToString());
            Directory.CreateDirectory(instanceFolder);
            return Path.Combine(instanceFolder, "BroadcastHotStandbyHelper.exe");
        }


        /// <summary>
        /// Copies the helper embedded as a manifest resource, found by its name suffix, to
        /// helperPath when no file is there or the file's length differs from the resource. Without
        /// the resource, or on any error, the result is just whether a file already exists at that
        /// path.
        /// </summary>
        private static bool EnsureBroadcastHelperExecutable(string helperPath)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = null;
                string[] names = assembly.GetManifestResourceNames();
                foreach (string name in names)
                {
                    if (name.EndsWith(".BroadcastHotStandbyHelper.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        resourceName = name;
                        break;
                    }
                }
                if (resourceName == null) return File.Exists(helperPath);

                using (Stream input = assembly.GetManifestResourceStream(resourceName))
                {
                    if (input == null) return File.Exists(helperPath);
                    bool needCopy = true;
                    if (File.Exists(helperPath))
                    {
                        FileInfo existing = new FileInfo(helperPath);
                        needCopy = existing.Length != input.Length;
                    }
                    if (needCopy)
                    {
                        input.Position = 0;
                        using (FileStream output = new FileStream(helperPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            input.CopyTo(output);
                        }
                    }
                }
                return File.Exists(helperPath);
            }
            catch
            {
                return File.Exists(helperPath);
            }
        }
        /// <summary>
        /// Late-bound property read; unlike the setter and method call below, it lets exceptions
        /// through to its callers, which catch them.
        /// </summary>
        private static object GetComProperty(object target, string propertyName)
        {
            if (target == null) return null;
            return target.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, target, null);
        }

        /// <summary>
        /// Reports failure as false instead of throwing; a null target also gives false.
        /// </summary>
        private static bool SetComProperty(object target, string propertyName, object value)
        {
            if (target == null) return false;
            try
            {
                target.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, target, new object[] { value });
                return true;
            }
            catch { return false; }
        }

        private static bool InvokeComMethod(object target, string methodName)
        {
            if (target == null) return false;
            try
            {
                target.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, target, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns 0 for a null target, a null value or any read or conversion error.
        /// </summary>
        private static int GetComIntProperty(object target, string propertyName)
        {
            try
            {
                object value = GetComProperty(target, propertyName);
                if (value == null) return 0;
                return Convert.ToInt32(value);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Fully releases a COM wrapper; null and non-COM values are ignored, as are errors.
        /// </summary>
        private static void ReleaseComObject(object value)
        {
            try
            {
                if (value != null && Marshal.IsComObject(value))
                    Marshal.FinalReleaseComObject(value);
            }
            catch { }
        }

        /// <summary>
        /// A missing song or a negative cue start means playing from 0.
        /// </summary>
        private static int GetSafeCueStart(Song song)
        {
            if (song == null || song.CueStartMilliseconds < 0) return 0;
            return song.CueStartMilliseconds;
        }

        /// <summary>
        /// Picks where playback should stop. No song or no cue end gives the full length, and an
        /// unknown length of 0 trusts the cue end as it is. A cue end before 85% of the length is
        /// ignored: on a 200000 ms file the tail point is 170000, so a cue end of 100000 returns
        /// 200000. A later cue end gets the safety margin capped at the length, so 180000 becomes
        /// 181800 and 199000 becomes 200000.
        /// </summary>
        private int GetSafeCueEnd(string player, Song song)
        {
            int length = GetLengthMilliseconds(player);
            if (song == null || song.CueEndMilliseconds <= 0) return length;
            if (length <= 0) return song.CueEndMilliseconds;

            int meaningfulTailPoint = (int)Math.Round(length * 0.85);
            if (song.CueEndMilliseconds < meaningfulTailPoint) return length;
            return Math.Min(length, song.CueEndMilliseconds + CuePlaybackEndSafetyMilliseconds);
        }


    }
}
