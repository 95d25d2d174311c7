/*
 * Plays decoded programme audio files. ProgrammeFileReader decodes a file and, if the first
 * decoder fails, falls back to Media Foundation or to an MP3 frame-by-frame rebuild into a
 * temporary WAV. In buffered mode a background thread keeps a four-second ring filled.
 * PreparedAudioFiles opens up to eight readers ahead of time on the thread pool and hands one over
 * once it is at its cue with audio ready. ProgrammeVoice turns a reader into 44.1 kHz stereo with
 * a smoothed volume and a peak meter for its owning bus. PlaybackProcessor crossfades between an
 * input and its processed form, with its own volume ramp and meters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
namespace AirRadioDemo.Audio {
    /// <summary>
    /// Acts as both the player control and the sample source the owning bus pulls from. Read, Seek
    /// and Dispose serialise on sync. The volatile state is also read without the lock, so a Read
    /// can return 0 at once for a voice that is not playing.
    /// </summary>
    internal sealed class ProgrammeVoice : NAudio.Wave.IWavePlayer, IDisposable, NAudio.Wave.ISampleProvider {
        private readonly ProgrammeFileReader reader;
        private readonly ProgrammeBus owner;
        private readonly object sync = new object();
        private NAudio.Wave.ISampleProvider source;
        private volatile NAudio.Wave.PlaybackState state;
        private volatile float volume = 1;
        /// <summary>
        /// The gain actually applied, moved a little toward volume on every frame by Read, so level
        /// changes never step.
        /// </summary>
        private float currentVolume = 1;
        private bool disposed;
        private int lastRead;
        private Exception failure;
        private volatile MeterSnapshot meter = new MeterSnapshot();
        public event EventHandler<NAudio.Wave.StoppedEventArgs> PlaybackStopped;
        /// <summary>
        /// The reader is owned from here on and is disposed by Dispose.
        /// </summary>
        internal ProgrammeVoice(ProgrammeFileReader reader, ProgrammeBus owner) { this.reader = reader; this.owner = owner; source = Normalize(reader); }
        /// <summary>
        /// Mono is upmixed before the channel check, so only sources with more than two channels
        /// are rejected; the rate conversion then sees stereo input.
        /// </summary>
        internal static NAudio.Wave.ISampleProvider Normalize(NAudio.Wave.ISampleProvider reader) {
            NAudio.Wave.ISampleProvider result = reader;
            if (result.WaveFormat.Channels == 1) result = new NAudio.Wave.SampleProviders.MonoToStereoSampleProvider(result);
            if (result.WaveFormat.Channels != 2) throw new NotSupportedException("Programme files must be mono or stereo.");
            if (result.WaveFormat.SampleRate != 44100) result = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(result, 44100);
            return result;
        }
        public NAudio.Wave.WaveFormat WaveFormat { get { return source.WaveFormat; } }
        public NAudio.Wave.PlaybackState PlaybackState { get { return state; } }
        /// <summary>
        /// A voice that is not playing takes the new volume at once, so a deck loaded at volume 0
        /// starts silent instead of ramping down from full level.
        /// </summary>
        public float Volume { get { return volume; } set { volume = Math.Max(0f, Math.Min(1f, value)); if (state != NAudio.Wave.PlaybackState.Playing) currentVolume = volume; } }
        /// <summary>
        /// Reports the higher of target and applied gain, so a voice fading out still counts as
        /// audible until its ramp has fallen.
        /// </summary>
        internal float ControlGain { get { return Math.Max(volume, currentVolume); } }
        /// <summary>
        /// A snapshot older than 450 ms, or from a voice that is not playing, is replaced by an
        /// empty one, so meters fall to zero instead of freezing on the last peak.
        /// </summary>
        internal MeterSnapshot Meter { get { return state == NAudio.Wave.PlaybackState.Playing && Environment.TickCount - lastRead <= 450 ? meter : new MeterSnapshot(); } }
        internal int PositionMilliseconds { get { lock (sync) return (int)Math.Max(0, reader.CurrentTime.TotalMilliseconds); } }
        internal void Seek(int milliseconds) {
            lock (sync) {
                // Rebuilding the chain after the jump discards the upmix and resampler objects
                // used before the seek. A failed seek stores the error and stops the voice instead
                // of throwing.
                try { reader.CurrentTime = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds)); source = Normalize(reader); }
                catch (Exception error) { Fail(error); }
            }
        }
        /// <summary>
        /// Returns the stored error and clears it in one step; until it is cleared, Play refuses to
        /// start.
        /// </summary>
        internal Exception TakeFailure() { return Interlocked.Exchange(ref failure, null); }
        /// <summary>
        /// Only the first error is kept. Later failures leave the stored one unchanged but still
        /// stop the voice and clear the meter.
        /// </summary>
        private void Fail(Exception error) { Interlocked.CompareExchange(ref failure, error, null); state = NAudio.Wave.PlaybackState.Stopped; meter = new MeterSnapshot(); }
        public void Init(NAudio.Wave.IWaveProvider provider) { throw new NotSupportedException(); }
        /// <summary>
        /// The state changes under the lock, but the bus is told to play after the lock is
        /// released.
        /// </summary>
        public void Play() { lock (sync) { if (disposed || failure != null) return; state = NAudio.Wave.PlaybackState.Playing; } owner.EnsurePlaying(); }
        public void Pause() { state = NAudio.Wave.PlaybackState.Paused; }
        public void Stop() { state = NAudio.Wave.PlaybackState.Stopped; }
        public int Read(float[] buffer, int offset, int count) {
            if (state != NAudio.Wave.PlaybackState.Playing) return 0;
            lock (sync) {
                if (disposed || state != NAudio.Wave.PlaybackState.Playing) return 0;
                // A decoder exception must not escape onto the audio thread; it is stored, the
                // voice stops, and 0 is returned.
                int read; try { read = source.Read(buffer, offset, count); } catch (Exception error) { Fail(error); return 0; }
                // A zero-length read means the source has ended, so the voice stops itself.
                if (read == 0) { state = NAudio.Wave.PlaybackState.Stopped; meter = new MeterSnapshot(); return 0; }
                float left = 0, right = 0;
                for (int i = 0; i < read; i += 2) {
                    // One-pole ramp stepped once per stereo frame. From 1 toward 0 the gain halves
                    // after about 92 frames, roughly 2 ms at 44100 Hz.
                    currentVolume += (volume - currentVolume) * 0.00753f;
                    for (int c = 0; c < 2 && i + c < read; c++) {
                        float sample = buffer[offset + i + c] * currentVolume; buffer[offset + i + c] = sample;
                        if (c == 0) left = Math.Max(left, Math.Abs(sample)); else right = Math.Max(right, Math.Abs(sample));
                    }
                }
                // No processing happens here, so input and output peaks are the same values.
                meter = new MeterSnapshot { InputL = left, InputR = right, OutputL = left, OutputR = right };
                lastRead = Environment.TickCount;
                return read;
            }
        }
        /// <summary>
        /// The voice is removed from its bus before the reader is disposed, and disposal happens
        /// under the lock so it cannot overlap a running Read.
        /// </summary>
        public void Dispose() { owner.Remove(this); lock (sync) { disposed = true; state = NAudio.Wave.PlaybackState.Stopped; reader.Dispose(); } }
    }
}
namespace AirRadioDemo.Audio {
    internal sealed class AudioFileLoadException : IOException {
        internal readonly string FileName;
        /// <summary>
        /// The message carries both the file name and the inner error's message, and the inner
        /// error is kept as the cause.
        /// </summary>
        internal AudioFileLoadException(string fileName, Exception error) : base("Could not decode audio file: " + fileName + ". " + error.Message, error) { FileName = fileName; }
    }
    internal sealed class AudioPlaybackFailure { internal string Player; internal string FileName; internal Exception Error; }
}
namespace AirRadioDemo.Audio {
    /// <summary>
    /// Decodes one programme file in its native format. When unbuffered it reads straight from the
    /// decoder. When buffered, a producer thread fills a ring that Read drains under bufferSync,
    /// and the producer owns and finally disposes the decoder.
    /// </summary>
    internal sealed class ProgrammeFileReader : NAudio.Wave.ISampleProvider, IDisposable {
        private readonly object bufferSync = new object();
        private readonly bool buffered;
        /// <summary>
        /// head is the read index. bufferedSamples counts interleaved samples waiting in the ring.
        /// generation increases on every seek, so a decode started before the seek is dropped.
        /// </summary>
        private float[] ring; private int head, bufferedSamples, generation;
        /// <summary>
        /// position is the last seek target and consumedSamples counts samples read since then;
        /// together they give CurrentTime.
        /// </summary>
        private TimeSpan position, requestedSeek; private long consumedSamples;
        private bool seekPending, ended;
        private volatile bool disposed;
        private Exception decodeFailure;
        private Thread producer;
        private NAudio.Wave.WaveFormat format; private NAudio.Wave.WaveStream decoder; private NAudio.Wave.ISampleProvider samples;
        private string temporaryWave;
        internal readonly string FileName;
        internal readonly bool UsedFallback;
        internal readonly string PrimaryError;
        internal TimeSpan TotalTime { get; private set; }
        /// <summary>
        /// An unbuffered reader always reports ready. A buffered one reports ready once it holds
        /// samples or has reached the end.
        /// </summary>
        internal bool HasBufferedAudio { get { lock (bufferSync) return !buffered || bufferedSamples > 0 || ended; } }
        internal int BufferedSampleCount { get { lock (bufferSync) return bufferedSamples; } }
        public NAudio.Wave.WaveFormat WaveFormat { get { return format ?? samples.WaveFormat; } }
        internal TimeSpan CurrentTime {
            // Samples read since the last seek are converted to ticks. At 44100 Hz stereo, 88200
            // consumed samples add exactly one second to position.
            get { if (!buffered) return decoder.CurrentTime; lock (bufferSync) return TimeSpan.FromTicks(position.Ticks + consumedSamples * 10000000L / (format.SampleRate * format.Channels)); }
            set {
                if (!buffered) { decoder.CurrentTime = value; return; }
                // A seek empties the ring, clears the end and failure flags, and wakes the
                // producer, which repositions the decoder on its own thread.
                lock (bufferSync) { position = requestedSeek = value < TimeSpan.Zero ? TimeSpan.Zero : value; consumedSamples = 0; generation++; seekPending = true; head = bufferedSamples = 0; ended = false; decodeFailure = null; Monitor.PulseAll(bufferSync); }
            }
        }
        internal ProgrammeFileReader(string fileName) : this(fileName, true) { }
        /// <summary>
        /// AudioFileReader is tried first. Its error message is kept in PrimaryError so a second
        /// failure can report both causes.
        /// </summary>
        internal ProgrammeFileReader(string fileName, bool buffered) {
            this.buffered = buffered; FileName = fileName;
            try { var decoder = new NAudio.Wave.AudioFileReader(fileName); this.decoder = decoder; samples = decoder; Probe(); StartProducer(); return; }
            catch (Exception error) { PrimaryError = error.Message; DisposeDecoder(); }
            try {
                // MP3 files that AudioFileReader rejects are rebuilt into a temporary float WAV.
                // Other formats go to Media Foundation.
                if (string.Equals(Path.GetExtension(fileName), ".mp3", StringComparison.OrdinalIgnoreCase)) {
                    temporaryWave = Mp3FrameRecovery.CreateNormalizedWave(fileName);
                    var decoder = new NAudio.Wave.AudioFileReader(temporaryWave); this.decoder = decoder; samples = decoder;
                } else {
                    decoder = new NAudio.Wave.MediaFoundationReader(fileName);
                    samples = NAudio.Wave.WaveExtensionMethods.ToSampleProvider(decoder);
                }
                Probe(); UsedFallback = true; StartProducer();
            } catch (Exception error) { DisposeDecoder(); throw new AudioFileLoadException(fileName, new AggregateException("Both audio decoders failed. Primary: " + PrimaryError, error)); }
        }
        /// <summary>
        /// Rejects files with more than two channels or with no readable samples. It then rewinds,
        /// since the probe read consumed audio.
        /// </summary>
        private void Probe() {
            if (samples.WaveFormat.Channels < 1 || samples.WaveFormat.Channels > 2) throw new NotSupportedException("Programme files must be mono or stereo.");
            TotalTime = decoder.TotalTime;
            var probe = new float[4096]; if (samples.Read(probe, 0, probe.Length) == 0) throw new InvalidDataException("The file contains no decodable audio.");
            decoder.CurrentTime = TimeSpan.Zero;
        }
        /// <summary>
        /// In buffered mode this never blocks on decoding; it takes only what the ring already
        /// holds.
        /// </summary>
        public int Read(float[] buffer, int offset, int count) {
            if (!buffered) return samples.Read(buffer, offset, count);
            lock (bufferSync) {
                if (disposed) return 0;
                // A decoder failure is raised only after the samples decoded before it have all
                // been played.
                if (decodeFailure != null && bufferedSamples == 0) throw new IOException("Audio decoder failed.", decodeFailure);
                int take = Math.Min(count, bufferedSamples), first = Math.Min(take, ring.Length - head);
                Array.Copy(ring, head, buffer, offset, first);
                if (first < take) Array.Copy(ring, 0, buffer, offset + first, take - first);
                // The wait loop in Produce is pulsed because space has been freed.
                head = (head + take) % ring.Length; bufferedSamples -= take; consumedSamples += take;
                Monitor.PulseAll(bufferSync);
                // After the end, a short count is returned so the consumer sees end-of-stream and
                // gets 0 once the ring is empty.
                if (ended) return take;
                // Before the end, an underrun is padded with silence and reported as a full read,
                // so a slow decoder causes a gap instead of ending playback.
                if (take < count) Array.Clear(buffer, offset + take, count - take);
                return count;
            }
        }
        private void StartProducer() {
            format = samples.WaveFormat;
            if (!buffered) return;
            // The ring holds four seconds of audio. The synchronous prefill of a quarter second,
            // 22050 samples at 44100 Hz stereo, means playback can start before the thread has
            // run. It is a whole number of frames, since the decoder reads complete blocks only.
            ring = new float[format.SampleRate * format.Channels * 4];
            bufferedSamples = samples.Read(ring, 0, Math.Min(ring.Length, format.SampleRate / 4 * format.Channels));
            // A background thread, so an undisposed reader does not keep the process alive.
            producer = new Thread(Produce) { IsBackground = true, Name = "QuaraNo file decoder" }; producer.Start();
        }
        /// <summary>
        /// Producer loop. It waits under the lock for a pending seek or for a scratch block of free
        /// space, decodes outside the lock so Read is never held up, then writes into the ring
        /// under the lock. The decoder is disposed when the loop exits.
        /// </summary>
        private void Produce() {
            var scratch = new float[Math.Min(8192, ring.Length)];
            try {
                while (!disposed) {
                    int read, localGeneration; bool seeking; TimeSpan target;
                    lock (bufferSync) {
                        while (!disposed && !seekPending && (ended || ring.Length - bufferedSamples < scratch.Length)) Monitor.Wait(bufferSync, 100);
                        if (disposed) break;
                        // A pending seek is taken here, and the generation is noted so the block
                        // can be discarded if another seek arrives during decoding.
                        localGeneration = generation; seeking = seekPending; target = requestedSeek; seekPending = false;
                        read = Math.Min(scratch.Length, ring.Length - bufferedSamples);
                    }
                    int got = 0; Exception error = null;
                    try { if (seeking) decoder.CurrentTime = target; got = samples.Read(scratch, 0, read); }
                    catch (Exception caught) { error = caught; }
                    lock (bufferSync) {
                        // A seek happened while decoding, so this block belongs to the old
                        // position and is thrown away.
                        if (localGeneration != generation) continue;
                        // The failure is recorded as the end of the stream; Read raises it once
                        // the ring is empty.
                        if (error != null) { decodeFailure = error; ended = true; continue; }
                        if (got == 0) { ended = true; continue; }
                        // Writes the block at the tail, wrapping once. With a 16-slot ring, head
                        // 14, 4 buffered and 6 new samples, the tail is 2 and the block fits
                        // without wrapping.
                        int tail = (head + bufferedSamples) % ring.Length, first = Math.Min(got, ring.Length - tail);
                        Array.Copy(scratch, 0, ring, tail, first);
                        if (first < got) Array.Copy(scratch, first, ring, 0, got - first);
                        bufferedSamples += got;
                    }
                }
            } finally { DisposeDecoder(); }
        }
        /// <summary>
        /// Safe to call more than once. Dispose errors are ignored, and the temporary WAV from MP3
        /// recovery is deleted with the decoder.
        /// </summary>
        private void DisposeDecoder() {
            if (decoder != null) { try { decoder.Dispose(); } catch { } }
            decoder = null; samples = null;
            if (temporaryWave != null) { try { File.Delete(temporaryWave); } catch { } temporaryWave = null; }
        }
        public void Dispose() {
            // Unbuffered readers release the decoder at once. Buffered ones only signal the
            // producer, which releases it on its own thread.
            if (!buffered || producer == null) { DisposeDecoder(); return; }
            lock (bufferSync) { disposed = true; Monitor.PulseAll(bufferSync); }
        }
    }
    /// <summary>
    /// Re-decodes an MP3 that the normal reader rejected. Consecutive frames with the same sample
    /// rate and channel count form a run; each run is decoded separately and converted to 44.1 kHz
    /// stereo float in one temporary WAV.
    /// </summary>
    internal static class Mp3FrameRecovery {
        internal static string CreateNormalizedWave(string fileName) {
            string folder = Path.Combine(Path.GetTempPath(), "QuaraNo-decoded-audio"); Directory.CreateDirectory(folder);
            string output = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".wav");
            try {
                // measured is the duration implied by the frame headers; decodedSamples counts
                // interleaved floats written, so the two can be compared at the end.
                double measured = 0; long decodedSamples = 0; int frames = 0, changes = 0;
                using (var file = File.OpenRead(fileName))
                using (var writer = new NAudio.Wave.WaveFileWriter(output, NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)))
                using (var run = new MemoryStream()) {
                    int runRate = 0, runChannels = 0;
                    for (NAudio.Wave.Mp3Frame frame; (frame = NAudio.Wave.Mp3Frame.LoadFromStream(file)) != null;) {
                        int channels = frame.ChannelMode == NAudio.Wave.ChannelMode.Mono ? 1 : 2;
                        // A format change closes the current run. More than 256 changes rejects
                        // the file.
                        if (runRate != 0 && (frame.SampleRate != runRate || channels != runChannels)) {
                            decodedSamples += DecodeRun(run, writer); run.SetLength(0); run.Position = 0;
                            if (++changes > 256) throw new InvalidDataException("Too many MP3 format changes.");
                        }
                        runRate = frame.SampleRate; runChannels = channels;
                        run.Write(frame.RawData, 0, frame.RawData.Length);
                        // A single run may not exceed 1 << 26 bytes, 64 MiB.
                        if (run.Length > 1 << 26) throw new InvalidDataException("MP3 recovery segment exceeds the safe limit.");
                        measured += frame.SampleCount / (double)frame.SampleRate; frames++;
                    }
                    if (run.Length > 0) decodedSamples += DecodeRun(run, writer);
                    if (frames < 2 || decodedSamples == 0) throw new InvalidDataException("No complete MP3 audio frames.");
                    // 88200 is 44100 frames times two channels, so 882000 written samples make 10
                    // seconds.
                    double decodedSeconds = decodedSamples / 88200d;
                    // The tolerance is the larger of 0.25 s and 2 percent. A file measured at 100
                    // s may differ by 2 s; one measured at 5 s by only 0.25 s. Any failure deletes
                    // the partial WAV and rethrows.
                    if (Math.Abs(decodedSeconds - measured) > Math.Max(0.25, measured * 0.02)) throw new InvalidDataException("Recovered MP3 duration does not match its audio frames.");
                }
                return output;
            } catch { try { File.Delete(output); } catch { } throw; }
        }
        /// <summary>
        /// Decodes one run from a copy of its bytes and returns the number of interleaved float
        /// samples written.
        /// </summary>
        private static long DecodeRun(MemoryStream run, NAudio.Wave.WaveFileWriter writer) {
            run.Position = 0;
            using (var raw = new NAudio.Wave.Mp3FileReader(new MemoryStream(run.ToArray(), false))) {
                NAudio.Wave.ISampleProvider src = NAudio.Wave.WaveExtensionMethods.ToSampleProvider(raw);
                if (src.WaveFormat.Channels == 1) src = new NAudio.Wave.SampleProviders.MonoToStereoSampleProvider(src);
                if (src.WaveFormat.SampleRate != 44100) src = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(src, 44100);
                float[] chunk = new float[8192]; long count = 0; int n;
                while ((n = src.Read(chunk, 0, chunk.Length)) != 0) { writer.WriteSamples(chunk, 0, n); count += n; }
                return count;
            }
        }
    }
}
namespace AirRadioDemo.Audio {
    internal sealed class AudioPreparationPendingException : Exception { }
    /// <summary>
    /// A cache of readers opened ahead of use, keyed by path without regard to case. It holds at
    /// most eight, and at most two open at the same time.
    /// </summary>
    internal sealed class PreparedAudioFiles : IDisposable {
        private sealed class Entry { internal ProgrammeFileReader Reader; internal Exception Error; internal bool Ready; internal long Order; }
        private readonly object sync = new object(); private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly Semaphore loaders = new Semaphore(2, 2);
        private long order; private bool disposed;
        internal void Request(string path) {
            if (string.IsNullOrWhiteSpace(path)) return;
            Entry entry;
            lock (sync) {
                if (disposed || entries.ContainsKey(path)) return;
                // When full, the oldest finished entry is evicted. If every entry is still
                // loading, the request is dropped.
                if (entries.Count >= 8) {
                    string old = null; long oldest = long.MaxValue;
                    foreach (var item in entries) if (item.Value.Ready && item.Value.Order < oldest) { old = item.Key; oldest = item.Value.Order; }
                    if (old == null) return;
                    if (entries[old].Reader != null) entries[old].Reader.Dispose();
                    entries.Remove(old);
                }
                // Order grows with each new request and drives the oldest-first eviction.
                entry = new Entry { Order = ++order }; entries[path] = entry;
            }
            ThreadPool.QueueUserWorkItem(delegate {
                loaders.WaitOne(); ProgrammeFileReader reader = null; Exception error = null;
                // The return on dispose still runs the finally, so the semaphore slot is released.
                // A reader finished after disposal is disposed instead of stored.
                try { lock (sync) if (disposed) return; reader = new ProgrammeFileReader(path); } catch (Exception caught) { error = caught; } finally {
                    lock (sync) {
                        if (disposed) { if (reader != null) reader.Dispose(); }
                        else { entry.Reader = reader; entry.Error = error; entry.Ready = true; }
                    }
                    loaders.Release();
                }
            });
        }
        /// <summary>
        /// Ready means the load failed or the reader already has audio buffered.
        /// </summary>
        internal bool IsReady(string path) { lock (sync) { Entry entry; return entries.TryGetValue(path, out entry) && entry.Ready && (entry.Error != null || entry.Reader.HasBufferedAudio); } }
        /// <summary>
        /// Meant to be polled. AudioPreparationPendingException means "try again later", and a
        /// request is started if none exists.
        /// </summary>
        internal ProgrammeFileReader Take(string path, int cueMilliseconds) {
            Request(path);
            lock (sync) {
                Entry entry;
                if (!entries.TryGetValue(path, out entry) || !entry.Ready) throw new AudioPreparationPendingException();
                // A failed entry is removed, so a later call tries the load again.
                if (entry.Error != null) { entries.Remove(path); throw new AudioFileLoadException(path, entry.Error); }
                var cue = TimeSpan.FromMilliseconds(Math.Max(0, cueMilliseconds));
                // A reader not yet at the cue is seeked, which empties its ring. The caller is
                // told to retry until the producer has refilled it at the new position.
                if (entry.Reader.CurrentTime != cue) { entry.Reader.CurrentTime = cue; throw new AudioPreparationPendingException(); }
                if (!entry.Reader.HasBufferedAudio) throw new AudioPreparationPendingException();
                // The reader leaves the cache here, so the caller now owns it and must dispose it.
                entries.Remove(path); return entry.Reader;
            }
        }
        /// <summary>
        /// Every cached reader is disposed. Loads still running see disposed and dispose their own
        /// result.
        /// </summary>
        public void Dispose() { lock (sync) { disposed = true; foreach (var entry in entries.Values) if (entry.Reader != null) entry.Reader.Dispose(); entries.Clear(); } }
    }
}
namespace AirRadioDemo.Audio {
    /// <summary>
    /// Applies a switchable processor to an input, fading between dry and processed sound over 40
    /// ms rather than cutting. A smoothed volume, scaled by the input's programme gain, and peak
    /// meters are applied in the same pass.
    /// </summary>
    internal sealed class PlaybackProcessor : NAudio.Wave.ISampleProvider {
        /// <summary>
        /// InputTap copies each block it passes on into Dry, indexed from 0, and grows Dry when a
        /// read is larger. Inputs that do not supply a programme gain get 1.
        /// </summary>
        private sealed class InputTap : NAudio.Wave.ISampleProvider { private readonly NAudio.Wave.ISampleProvider input; public float[] Dry = new float[32768]; public InputTap(NAudio.Wave.ISampleProvider input) { this.input = input; } public NAudio.Wave.WaveFormat WaveFormat { get { return input.WaveFormat; } } public float ProgrammeGain { get { var source = input as IProgrammeGainSource; return source == null ? 1f : source.ProgrammeGain; } } public int Read(float[] buffer, int offset, int count) { int read = input.Read(buffer, offset, count); if (Dry.Length < read) Dry = new float[read]; Array.Copy(buffer, offset, Dry, 0, read); return read; } } private readonly InputTap source; private readonly IntegratedProcessor processor; private volatile float volume = 1f; private float currentVolume = 1f;
        private IntegratedProcessor.PreparedSettings pending; private volatile bool enabled; private float blend; private int lastRead;
        private volatile MeterSnapshot meter = new MeterSnapshot();
        public PlaybackProcessor(NAudio.Wave.ISampleProvider input, string preset, bool enabled) { source = new InputTap(input); processor = new IntegratedProcessor(source, ProcessorProfiles.Create(preset), null); this.enabled = enabled; blend = enabled ? 1f : 0f; }
        public NAudio.Wave.WaveFormat WaveFormat { get { return source.WaveFormat; } }
        public bool Enabled { get { return enabled; } set { enabled = value; } }
        public float Volume { get { return volume; } set { volume = Math.Max(0f, Math.Min(1f, value)); } }
        /// <summary>
        /// Settings are prepared on the calling thread and handed over atomically; only the latest
        /// preset set before the next Read is applied.
        /// </summary>
        public void SetPreset(string value) { Interlocked.Exchange(ref pending, processor.Prepare(ProcessorProfiles.Create(value))); }
        public MeterSnapshot Meter { get { return Environment.TickCount - lastRead <= 450 ? meter : new MeterSnapshot(); } }
        public int Read(float[] buffer, int offset, int count) {
            // Taking the pending settings at the start of a block means a preset never changes in
            // the middle of a block.
            var prepared = Interlocked.Exchange(ref pending, null); if (prepared != null) processor.ApplyPrepared(prepared);
            // Once fully bypassed, the processor is skipped and the tap is read directly, so
            // buffer and Dry hold the same samples.
            int read = (enabled || blend > 0f) ? processor.Read(buffer, offset, count) : source.Read(buffer, offset, count);
            float targetGain = volume * source.ProgrammeGain;
            float inL = 0, inR = 0, outL = 0, outR = 0;
            int channels = WaveFormat.Channels;
            // At 44100 Hz, blendStep is 1/1764 per frame. Smoothing is a 3 ms one-pole, 1 -
            // e^(-1/132.3), about 0.00753 per frame.
            float blendStep = 1f / Math.Max(1f, WaveFormat.SampleRate * 0.040f), volumeSmoothing = 1f - (float)Math.Exp(-1.0 / (WaveFormat.SampleRate * 0.003));
            for (int i = 0; i < read; i += channels) {
                blend = enabled ? Math.Min(1f, blend + blendStep) : Math.Max(0f, blend - blendStep);
                currentVolume += (targetGain - currentVolume) * volumeSmoothing;
                for (int c = 0; c < channels && i + c < read; c++) {
                    int j = offset + i + c; float dry = source.Dry[i + c];
                    // A NaN or infinite dry or processed sample is replaced with silence so it
                    // cannot pass into the mix or the meters.
                    if (float.IsNaN(dry) || float.IsInfinity(dry)) dry = 0f;
                    if (float.IsNaN(buffer[j]) || float.IsInfinity(buffer[j])) buffer[j] = 0f;
                    // Linear crossfade, then volume. With blend 0.25, dry 0.4 and processed 0.8
                    // the result is 0.5 before gain.
                    float sample = (dry + (buffer[j] - dry) * blend) * currentVolume; buffer[j] = sample;
                    if (c == 0) { inL = Math.Max(inL, Math.Abs(dry)); outL = Math.Max(outL, Math.Abs(sample)); }
                    else if (c == 1) { inR = Math.Max(inR, Math.Abs(dry)); outR = Math.Max(outR, Math.Abs(sample)); }
                }
            }
            // Mono input shows the same level on both meter sides. Channels beyond the second are
            // processed but not metered.
            if (channels == 1) { inR = inL; outR = outL; }
            meter = new MeterSnapshot { InputL = inL, InputR = inR, OutputL = outL, OutputR = outR };
            lastRead = Environment.TickCount;
            return read;
        }
    }
}
namespace AirRadioDemo.Audio {
    /// <summary>
    /// ToString returns Name so the object can be shown directly in a list of devices.
    /// </summary>
    internal sealed class MicDeviceInfo { public int DeviceNumber; public string Name; public override string ToString() { return Name; } }
}
