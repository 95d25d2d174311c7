/*
 * Persists processor settings as XML and mixes a live microphone over a music stream.
 * MicTalkoverSource captures 16-bit mono audio from a WaveIn device into a byte queue under a
 * shared lock. Its Read drains that queue as stereo floats and updates a level and a voice-detect
 * flag. TalkoverOutputProvider pulls the music, then pulls the mic through MicVoiceProcessor: a
 * high-pass filter, then PlaybackProcessor, then a crossfaded tone stage. It lowers the music
 * toward the ducking gain while voice is detected and limits the sum. Capture starts only while
 * armed, and settings changes restart it when the device changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using NAudio.Dsp;
using NAudio.Wave;
using AirRadioDemo.Models;

namespace AirRadioDemo.Audio
{
    /// <summary>
    /// Plain property bag round-tripped through XmlSerializer, so each persisted setting needs a
    /// public getter and setter, and the type needs its parameterless constructor.
    /// </summary>
    public sealed class ProcessorSettings
    {
        public string InputDeviceId { get; set; }
        public int OutputDevice { get; set; }
        public int StreamOutputDevice { get; set; }
        public string Preset { get; set; }
        public float InputGainDb { get; set; }
        public float OutputGainDb { get; set; }
        public float AgcTargetDb { get; set; }
        public float Compression { get; set; }
        public float OutputTargetDb { get; set; }
        public float BandDriveDb { get; set; }
        public float BandMakeup { get; set; }
        public float Fullness { get; set; }
        public float AttackMs { get; set; }
        public float ReleaseMs { get; set; }
        public float LookAheadMs { get; set; }
        public float LimiterDb { get; set; }
        public int StereoWidth { get; set; }
        public float LowDb { get; set; }
        public float Eq31Db { get; set; }
        public float Eq125Db { get; set; }
        public float LowMidDb { get; set; }
        public float Eq500Db { get; set; }
        public float MidDb { get; set; }
        public float Eq2kDb { get; set; }
        public float HighMidDb { get; set; }
        public float HighDb { get; set; }
        public float Eq16kDb { get; set; }
        public bool EqEnabled { get; set; }
        public int LatencyMs { get; set; }
        public bool StartWithWindows { get; set; }
        public bool AutoStartProcessing { get; set; }
        /// <summary>
        /// These defaults apply to a new install and are the starting values that XmlSerializer
        /// overwrites; any element absent from the file keeps its value from here.
        /// </summary>
        public ProcessorSettings() { Preset = "QUARANO CLEAN"; OutputGainDb = -3f; AgcTargetDb = -14f; OutputTargetDb = -15f; Compression = 20f; Fullness = 45f; AttackMs = 3f; ReleaseMs = 180f; LookAheadMs = 5f; LimiterDb = -3f; StereoWidth = 102; LatencyMs = 60; OutputDevice = -1; StreamOutputDevice = -1; AutoStartProcessing = true; EqEnabled = true; }
        /// <summary>
        /// Creates the folder under local application data on every access, so Save can write on
        /// first run.
        /// </summary>
        public static string FilePath { get { string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUARANO-DEMO", "BroadcastProcessor"); Directory.CreateDirectory(d); return Path.Combine(d, "settings.xml"); } }
        public static ProcessorSettings Load()
        {
            // Any failure, such as a missing, unreadable or malformed file, falls through to fresh
            // defaults. After reading, non-positive attack, release and look-ahead times are
            // replaced (attack becomes 8 ms), and EqEnabled and Fullness are reset when their
            // element names do not occur anywhere in the text.
            try { if (File.Exists(FilePath)) { string x = File.ReadAllText(FilePath); using (StringReader r = new StringReader(x)) { ProcessorSettings s = (ProcessorSettings)new XmlSerializer(typeof(ProcessorSettings)).Deserialize(r); if (s.AttackMs <= 0f) s.AttackMs = 8f; if (s.ReleaseMs <= 0f) s.ReleaseMs = 180f; if (s.LookAheadMs <= 0f) s.LookAheadMs = 5f; if (!x.Contains("EqEnabled")) s.EqEnabled = true; if (!x.Contains("Fullness")) s.Fullness = 45f; return s; } } } catch { }
            return new ProcessorSettings();
        }
        /// <summary>
        /// Overwrites the whole file. Unlike Load, this method does not catch serialization or I/O
        /// errors, so they reach the caller.
        /// </summary>
        public void Save() { using (FileStream f = File.Create(FilePath)) { new XmlSerializer(typeof(ProcessorSettings)).Serialize(f, this); } }
    }
}
namespace AirRadioDemo.Audio
{
    /// <summary>
    /// The WaveIn callback thread fills pending and the audio thread drains it in Read; sync guards
    /// the queue, the capture device and the settings.
    /// </summary>
    internal sealed class MicTalkoverSource : IDisposable, IMicProgrammeSource, ISampleProvider
    {
        private readonly object sync = new object();
        /// <summary>
        /// Raw little-endian 16-bit mono capture bytes waiting for Read, capped at one second by
        /// CaptureDataAvailable.
        /// </summary>
        private readonly Queue<byte> pending = new Queue<byte>();
        private MicSettings settings = MicSettings.Default();
        private WaveInEvent capture;
        /// <summary>
        /// Volatile because Read, the capture callback and outside callers read these flags without
        /// taking sync.
        /// </summary>
        private volatile bool armed, voiceActive;
        private volatile float lastLevel;
        private bool disposed;
        private int bytesPerSecond;
        /// <summary>
        /// Lists WaveIn devices by index. A failure partway through enumeration returns the devices
        /// found so far, which may be an empty list.
        /// </summary>
        public static List<MicDeviceInfo> GetDevices() { var result = new List<MicDeviceInfo>(); try { int count = WaveInEvent.DeviceCount; for (int i=0;i<count;i++) { var caps = WaveIn.GetCapabilities(i); result.Add(new MicDeviceInfo { DeviceNumber=i, Name=caps.ProductName }); } } catch {} return result; }
        public bool Armed { get { return armed; } }
        /// <summary>
        /// Advertises 44.1 kHz stereo float, matching how Read writes each 44.1 kHz mono capture
        /// sample to both channels.
        /// </summary>
        public WaveFormat WaveFormat { get { return WaveFormat.CreateIeeeFloatWaveFormat(44100, 2); } }
        public bool VoiceActive { get { return voiceActive; } }
        public float LastLevel { get { return lastLevel; } }
        /// <summary>
        /// Returns a clone, so callers cannot change the live settings without going through
        /// ApplySettings.
        /// </summary>
        public MicSettings Settings { get { lock(sync) return settings.Clone(); } }
        /// <summary>
        /// Normalizes the new settings and swaps them in under the lock. Capture restarts, outside
        /// the lock, only when a device is open and its number or name changed (the name comparison
        /// ignores case).
        /// </summary>
        public void ApplySettings(MicSettings value)
        {
            MicSettings normalized = Normalize(value);
            bool restart = false;
            lock(sync)
            {
                restart = capture != null && (settings.DeviceNumber != normalized.DeviceNumber || !string.Equals(settings.DeviceName, normalized.DeviceName, StringComparison.OrdinalIgnoreCase));
                settings = normalized;
            }
            if (restart) { StopCapture(); if (armed) StartCapture(); }
        }
        /// <summary>
        /// Sets armed before starting capture, because CaptureDataAvailable discards buffers while
        /// armed is false.
        /// </summary>
        public void SetArmed(bool value) { armed = value; if (value) StartCapture(); else StopCapture(); }
        /// <summary>
        /// Opens the configured device and writes the chosen index and name back into settings.
        /// Returns without opening anything after Dispose, when a device is already open, or when
        /// no device exists.
        /// </summary>
        private void StartCapture()
        {
            if (disposed) return;
            lock(sync)
            {
                if (capture != null) return;
                MicSettings settingsCopy = settings;
                List<MicDeviceInfo> devices = GetDevices();
                int device = settingsCopy.DeviceNumber;
                // An out-of-range index falls back to the first device whose name contains, or is
                // contained in, the stored name, ignoring case. If no name matches, device 0 is
                // used.
                if (device < 0 || device >= devices.Count)
                {
                    device = devices.Count == 0 ? -1 : 0;
                    if (!string.IsNullOrWhiteSpace(settingsCopy.DeviceName))
                    {
                        foreach (var candidate in devices)
                            if (candidate.Name.IndexOf(settingsCopy.DeviceName, StringComparison.OrdinalIgnoreCase) >= 0 || settingsCopy.DeviceName.IndexOf(candidate.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                            { device = candidate.DeviceNumber; break; }
                    }
                }
                if (device < 0) return;
                try
                {
                    pending.Clear(); voiceActive=false; lastLevel=0f;
                    // At 44,100 Hz 16-bit mono, a 30 ms buffer is 1,323 samples, or 2,646 bytes
                    // per callback, with three buffers in rotation.
                    capture = new WaveInEvent { DeviceNumber=device, WaveFormat=new WaveFormat(44100,16,1), BufferMilliseconds=30, NumberOfBuffers=3 };
                    bytesPerSecond = 44100 * 2;
                    capture.DataAvailable += CaptureDataAvailable;
                    capture.RecordingStopped += CaptureStopped;
                    capture.StartRecording();
                    // Only reached when StartRecording succeeded. It records the device actually
                    // opened; if that index is missing from the list, the stored name is kept.
                    settings.DeviceNumber=device;
                    settings.DeviceName = devices.Find(x=>x.DeviceNumber==device) != null ? devices.Find(x=>x.DeviceNumber==device).Name : settingsCopy.DeviceName;
                }
                catch { try { if (capture != null) capture.Dispose(); } catch {} capture=null; }
            }
        }
        private void StopCapture()
        {
            WaveInEvent old;
            // Clearing the queue and the level here means a restarted capture begins from silence.
            lock(sync) { old=capture; capture=null; pending.Clear(); voiceActive=false; lastLevel=0f; }
            if (old != null) { try { old.StopRecording(); } catch {} try { old.Dispose(); } catch {} }
        }
        /// <summary>
        /// Runs on the capture thread. Buffers that arrive after disarming, or after the device was
        /// detached, are dropped.
        /// </summary>
        private void CaptureDataAvailable(object sender, WaveInEventArgs e)
        {
            if (e == null || e.BytesRecorded <= 0) return;
            lock(sync)
            {
                if (capture == null || !armed) return;
                for (int i=0;i<e.BytesRecorded;i++) pending.Enqueue(e.Buffer[i]);
                // max(88,200 / 2, 88,200) = 88,200 bytes, which is one second of audio. The oldest
                // bytes go first, so Read stays at most a second behind the microphone.
                int maxBytes = Math.Max(bytesPerSecond / 2, 44100 * 2);
                while (pending.Count > maxBytes) pending.Dequeue();
            }
        }
        /// <summary>
        /// Only clears and disposes the field if the stopped device is still current, so an older
        /// instance stopping late cannot drop a newer capture; StopCapture disposes the ones it stops.
        /// </summary>
        private void CaptureStopped(object sender, StoppedEventArgs e) { bool current; lock(sync) { current = object.ReferenceEquals(sender, capture); if (current) capture=null; } if (current) { try { ((WaveInEvent)sender).Dispose(); } catch {} } }
        /// <summary>
        /// Always returns count, so the mix never sees end of stream. Frames that pending cannot
        /// supply are zero-filled.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            if (buffer == null || count <= 0) return 0;
            MicSettings cfg = settings;
            // count is in floats across two channels, so a request for 1,024 floats takes 512 mono
            // samples, which is 1,024 bytes.
            int frames = count / 2;
            float sum=0f; int actual=0;
            lock(sync)
            {
                if (armed)
                {
                    for (; actual<frames && pending.Count>=2; actual++)
                    {
                        // The low byte comes first, and the cast to short restores the sign: bytes
                        // 0x00 then 0x80 give -32768, which scales to -1.0.
                        short s = (short)(pending.Dequeue() | (pending.Dequeue() << 8));
                        float value = s / 32768f;
                        sum += value * value;
                        buffer[offset + actual*2] = value;
                        buffer[offset + actual*2+1] = value;
                    }
                }
            }
            for (int i=actual*2;i<count;i++) buffer[offset+i]=0f;
            // RMS covers only the decoded frames and excludes the zero padding. An empty read
            // reports zero.
            float rms = actual == 0 ? 0f : (float)Math.Sqrt(sum / actual);
            lastLevel = rms;
            float threshold = (float)Math.Pow(10.0, cfg.ThresholdDb / 20f);
            // With a -42 dB threshold (the value Normalize substitutes for out-of-range input),
            // 10^(-42/20) ≈ 0.0079. The 0.0005 floor only takes over for thresholds below about
            // -66 dB.
            voiceActive = armed && rms >= Math.Max(0.0005f, threshold);
            return count;
        }
        /// <summary>
        /// Out-of-range values are replaced with a fixed fallback rather than clamped; for example,
        /// a ducking of -40 dB becomes -14 dB, not -30. Body and clarity are the exception and
        /// clamp to 0..100.
        /// </summary>
        private static MicSettings Normalize(MicSettings value)
        {
            MicSettings n = value == null ? MicSettings.Default() : value.Clone();
            if (n.DeviceName == null) n.DeviceName = string.Empty;
            if (n.DuckingDb > -3f || n.DuckingDb < -30f) n.DuckingDb = -14f;
            if (n.ThresholdDb > -10f || n.ThresholdDb < -70f) n.ThresholdDb = -42f;
            if (n.AttackMs < 5 || n.AttackMs > 500) n.AttackMs = 35;
            if (n.ReleaseMs < 20 || n.ReleaseMs > 2000) n.ReleaseMs = 180;
            n.VoiceBody = Math.Max(0, Math.Min(100, n.VoiceBody));
            n.VoiceClarity = Math.Max(0, Math.Min(100, n.VoiceClarity));
            return n;
        }
        /// <summary>
        /// Once disposed is set, later StartCapture calls return without opening a device.
        /// </summary>
        public void Dispose() { disposed=true; armed=false; StopCapture(); }
    }
    /// <summary>
    /// Final mix stage. The music is scaled by a smoothed duck gain, the processed mic is added on
    /// top, and a peak limiter holds the sum at or below 0.98. Both sources are treated as
    /// interleaved stereo.
    /// </summary>
    internal sealed class TalkoverOutputProvider : ISampleProvider
    {
        private readonly ISampleProvider music;
        private readonly IMicProgrammeSource mic;
        private readonly MicVoiceProcessor voiceProcessor;
        private volatile float voicePeak;
        private int lastRead;
        private float[] musicBuffer = new float[4096];
        private float[] micBuffer = new float[4096];
        private float duckGain = 1f, limiterGain = 1f;
        public TalkoverOutputProvider(ISampleProvider music, IMicProgrammeSource mic, string preset, bool enabled) { this.music=music; this.mic=mic; voiceProcessor=new MicVoiceProcessor(mic, preset, enabled, mic.Settings); }
        /// <summary>
        /// Reports zero once the last Read is more than 450 ms old by TickCount, so the meter does
        /// not stick when the stream stops.
        /// </summary>
        public float VoicePeak { get { return Environment.TickCount - lastRead <= 450 ? voicePeak : 0f; } }
        public void SetPreset(string preset) { voiceProcessor.SetPreset(preset); }
        public void SetEnabled(bool enabled) { voiceProcessor.Enabled = enabled; }
        public void SetMicSettings(MicSettings settings) { voiceProcessor.SetSettings(settings); }
        public WaveFormat WaveFormat { get { return music.WaveFormat; } }
        /// <summary>
        /// The music read sets the length: the mic is read for exactly as many floats as the music
        /// returned. A zero or negative music result is passed back unchanged.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            EnsureBuffers(count);
            int read = music.Read(musicBuffer, 0, count);
            if (read <= 0) return read;
            bool micArmed = mic.Armed;
            // While disarmed the mic chain is not read at all, so its filters and tone fades do
            // not advance, and silence is mixed instead.
            if (micArmed) voiceProcessor.Read(micBuffer, 0, read); else Array.Clear(micBuffer, 0, read);
            MicSettings cfg = mic.Settings;
            // A ducking value of -14 dB gives 10^(-0.7) ≈ 0.20 of the music level. With no voice
            // detected, the target is unity.
            float target = micArmed && mic.VoiceActive ? (float)Math.Pow(10.0, cfg.DuckingDb / 20f) : 1f;
            float sampleRate = WaveFormat.SampleRate;
            // One-pole coefficients, advanced once per stereo frame. For example, 35 ms at 44,100
            // Hz is a time constant of about 1,544 frames, giving a step of roughly 0.00065.
            float attack = 1f - (float)Math.Exp(-1.0 / (Math.Max(5, cfg.AttackMs) * 0.001 * sampleRate));
            float release = 1f - (float)Math.Exp(-1.0 / (Math.Max(20, cfg.ReleaseMs) * 0.001 * sampleRate));
            // The limiter recovers with a fixed 90 ms time constant.
            float limiterRecovery = 1f - (float)Math.Exp(-1.0 / (sampleRate * 0.09));
            float localPeak = 0f;
            for (int i=0;i+1<read;i+=2)
            {
                // Uses attack while moving down toward the duck level and release while returning
                // toward unity.
                duckGain += (target - duckGain) * (target < duckGain ? attack : release);
                float left = musicBuffer[i] * duckGain + micBuffer[i];
                float right = musicBuffer[i+1] * duckGain + micBuffer[i+1];
                float peak = Math.Max(Math.Abs(left), Math.Abs(right));
                float needed = peak > 0.98f ? 0.98f / peak : 1f;
                // Gain drops at once to whatever keeps this frame's peak at 0.98 (a peak of 1.4
                // needs 0.7). Otherwise it climbs back toward 1 at the recovery rate, never rising
                // above what the current frame requires.
                limiterGain = Math.Min(needed, limiterGain + (1f - limiterGain) * limiterRecovery);
                buffer[offset+i] = left * limiterGain;
                buffer[offset+i+1] = right * limiterGain;
                // The meter shows the mic's share of the output after limiting, not the full mix.
                localPeak = Math.Max(localPeak, Math.Max(Math.Abs(micBuffer[i]), Math.Abs(micBuffer[i+1])) * limiterGain);
            }
            voicePeak = localPeak;
            lastRead = Environment.TickCount;
            return read;
        }
        /// <summary>
        /// Grows the scratch buffers to the largest request seen; they are never shrunk.
        /// </summary>
        private void EnsureBuffers(int count) { if (musicBuffer.Length < count) musicBuffer = new float[count]; if (micBuffer.Length < count) micBuffer = new float[count]; }
    }

    /// <summary>
    /// Voice chain for the mic. The enabled switch and tone changes are ramped rather than switched
    /// instantly.
    /// </summary>
    internal sealed class MicVoiceProcessor : ISampleProvider
    {
        /// <summary>
        /// Never retuned after construction: a settings change builds a new Tone, which
        /// MicVoiceProcessor crossfades in.
        /// </summary>
        internal sealed class Tone
        {
            private readonly BiQuadFilter[][] filters;
            private readonly float compensation;
            internal Tone(WaveFormat format, MicSettings settings)
            {
                MicSettings cfg = settings ?? MicSettings.Default();
                float body = Math.Max(0, Math.Min(100, cfg.VoiceBody)) / 100f;
                float clarity = Math.Max(0, Math.Min(100, cfg.VoiceClarity)) / 100f;
                // Each channel gets its own filter chain because BiQuadFilter keeps sample
                // history. The channel passed to Process must be below format.Channels.
                filters = new BiQuadFilter[format.Channels][];
                for (int ch = 0; ch < filters.Length; ch++)
                {
                    filters[ch] = new[]
                    {
                        BiQuadFilter.LowShelf(format.SampleRate, 180f, 0.7f, body * 6f),
                        BiQuadFilter.PeakingEQ(format.SampleRate, 380f, 0.8f, body * -1.8f),
                        BiQuadFilter.PeakingEQ(format.SampleRate, 2700f, 0.8f, clarity * 3.0f),
                        BiQuadFilter.HighShelf(format.SampleRate, 7000f, 0.7f, body * -1.2f)
                    };
                }
                // Trims the level to offset the boosts. At full body and clarity the exponent is
                // -2.4 dB, giving a factor of about 0.76; with both at zero it is 1.
                compensation = (float)Math.Pow(10.0, (-body * 1.8f - clarity * 0.6f) / 20f);
            }
            internal float Process(float value, int channel)
            {
                foreach (BiQuadFilter f in filters[channel]) value = f.Transform(value);
                return value * compensation;
            }
        }

        /// <summary>
        /// Removes content below 65 Hz with one Butterworth-Q high-pass filter per channel.
        /// </summary>
        private sealed class VoiceInputFilter : ISampleProvider
        {
            private readonly ISampleProvider source;
            private readonly BiQuadFilter[] highPass;
            public VoiceInputFilter(ISampleProvider source)
            {
                this.source = source;
                highPass = new BiQuadFilter[source.WaveFormat.Channels];
                for (int ch = 0; ch < highPass.Length; ch++) highPass[ch] = BiQuadFilter.HighPassFilter(source.WaveFormat.SampleRate, 65f, 0.707f);
            }
            public WaveFormat WaveFormat { get { return source.WaveFormat; } }
            public int Read(float[] buffer, int offset, int count)
            {
                int read = source.Read(buffer, offset, count);
                // The channel comes from the position within this read, so each read must start on
                // a frame boundary for every filter to stay on its own channel.
                for (int i=0;i<read;i++) buffer[offset+i] = highPass[i % highPass.Length].Transform(buffer[offset+i]);
                return read;
            }
        }

        private readonly PlaybackProcessor processor;
        private readonly int channels;
        /// <summary>
        /// currentTone is always applied. previousTone is non-null only during a crossfade.
        /// pendingTone is the hand-off slot that SetSettings writes from another thread.
        /// </summary>
        private Tone currentTone, previousTone, pendingTone;
        private int toneFade;
        private readonly int toneFadeFrames;
        private float enabledBlend = 1f;
        /// <summary>
        /// The crossfade lasts 1/20 s, which is 2,205 frames at 44,100 Hz. enabledBlend starts at
        /// its final value, so construction does not ramp.
        /// </summary>
        internal MicVoiceProcessor(ISampleProvider source, string preset, bool enabled, MicSettings settings)
        { channels=source.WaveFormat.Channels; processor=new PlaybackProcessor(new VoiceInputFilter(source), preset, enabled); currentTone=new Tone(source.WaveFormat, settings); toneFadeFrames=Math.Max(1, source.WaveFormat.SampleRate / 20); enabledBlend=enabled ? 1f : 0f; }
        public WaveFormat WaveFormat { get { return processor.WaveFormat; } }
        internal bool Enabled { get { return processor.Enabled; } set { processor.Enabled=value; } }
        internal void SetPreset(string preset) { processor.SetPreset(preset); }
        /// <summary>
        /// Builds the Tone on the caller's thread. If several calls arrive before the next Read,
        /// only the last one is applied.
        /// </summary>
        internal void SetSettings(MicSettings settings) { Interlocked.Exchange(ref pendingTone, new Tone(WaveFormat, settings)); }
        public int Read(float[] buffer, int offset, int count)
        {
            Tone replacement = Interlocked.Exchange(ref pendingTone, null);
            // A swap during an unfinished fade restarts the fade from the tone that was current,
            // dropping the older previousTone.
            if (replacement != null) { previousTone=currentTone; currentTone=replacement; toneFade=toneFadeFrames; }
            int read = processor.Read(buffer, offset, count);
            bool wanted = Enabled;
            // Enable toggles ramp over 40 ms; at 44,100 Hz, each frame moves the blend by 1/1,764.
            float blendStep = 1f / Math.Max(1f, WaveFormat.SampleRate * 0.04f);
            for (int frame=0; frame+channels<=read; frame+=channels)
            {
                enabledBlend = wanted ? Math.Min(1f, enabledBlend + blendStep) : Math.Max(0f, enabledBlend - blendStep);
                // fade rises from 0 to just under 1 across the crossfade, weighting the new tone
                // more with each frame.
                float fade = toneFade > 0 ? 1f - toneFade / (float)toneFadeFrames : 1f;
                for (int ch=0; ch<channels; ch++)
                {
                    int index=offset+frame+ch;
                    float dry=buffer[index];
                    float wet=currentTone.Process(dry, ch);
                    if (toneFade>0 && previousTone!=null) { float old=previousTone.Process(dry, ch); wet=old + (wet-old)*fade; }
                    // An enabledBlend of 0 passes the PlaybackProcessor output through untouched;
                    // 1 gives the full tone result.
                    float output=dry + (wet-dry)*enabledBlend;
                    // Non-finite samples are silenced, so one bad value cannot carry into the
                    // filters' output or the mix.
                    buffer[index]=float.IsNaN(output) || float.IsInfinity(output) ? 0f : output;
                }
                // Releasing previousTone when the fade completes stops the extra filtering.
                if (toneFade>0 && --toneFade==0) previousTone=null;
            }
            return read;
        }
    }
}
