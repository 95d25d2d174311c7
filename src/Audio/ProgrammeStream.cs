using System;
using System.IO;
using System.Net;
using System.Threading;
using NLayer;

namespace AirRadioDemo.Audio
{
    /// <summary>
    /// Relays a network MP3 stream (Icecast or Shoutcast over HTTP) onto the programme bus as
    /// 44.1 kHz stereo float. A background thread connects, decodes with NLayer and fills a ring
    /// buffer; Read only copies out of that buffer, so the audio thread never waits on the network.
    /// </summary>
    internal sealed class ProgrammeStream : IDisposable
    {
        /// <summary>One second of audio must be buffered before the stream reports "playing".</summary>
        private const int Prebuffer = 44100 * 2;
        private readonly float[] ring = new float[44100 * 2 * 5];
        private readonly object sync = new object();
        private readonly string url;
        private readonly MpegFrameDecoder decoder;
        private readonly Thread thread;
        private int start, buffered;
        private bool flowing, ended, failed;
        private volatile bool disposed;
        private HttpWebRequest request;
        private volatile float volume = 1;
        private float currentVolume;

        /// <summary>Returns at once; the connection is made on a background thread.</summary>
        public ProgrammeStream(string url, MpegFrameDecoder decoder)
        {
            this.url = url;
            this.decoder = decoder ?? CreateDecoder();
            thread = new Thread(Run) { IsBackground = true, Name = "Rebroadcast stream" };
            thread.Start();
        }

        /// <summary>
        /// Gives each stream its own NLayer frame decoder. NLayer is fully managed, so MP3 decodes
        /// without Windows ACM; a missing NLayer.dll fails here, inside LoadStream's try.
        /// </summary>
        public static MpegFrameDecoder CreateDecoder() { return new MpegFrameDecoder(); }

        public float Volume { get { return volume; } set { volume = Math.Max(0f, Math.Min(1f, value)); } }

        /// <summary>
        /// "buffering" while connecting or refilling, "playing" while decoded audio flows (at any
        /// volume), "stopped" once the stream has ended and drained, "error" if it failed.
        /// </summary>
        public string Mode { get { lock (sync) return failed ? "error" : disposed ? "stopped" : flowing ? "playing" : ended ? "stopped" : "buffering"; } }

        /// <summary>Reports the larger of the target and the ramped gain, as ProgrammeVoice does.</summary>
        public float ControlGain { get { return Math.Max(volume, currentVolume); } }

        /// <summary>
        /// Always fills the whole request: buffered audio first, silence for the rest. An underrun
        /// goes back to buffering until a second is queued again. After Dispose it returns 0.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            lock (sync)
            {
                if (disposed) return 0;
                int copied = 0;
                if (flowing)
                {
                    copied = Math.Min(count, buffered) & ~1;
                    int first = Math.Min(copied, ring.Length - start);
                    Array.Copy(ring, start, buffer, offset, first);
                    Array.Copy(ring, 0, buffer, offset + first, copied - first);
                    start = (start + copied) % ring.Length;
                    buffered -= copied;
                    if (copied < count) flowing = false;
                }
                Array.Clear(buffer, offset + copied, count - copied);
                // The same 3 ms one-pole ramp as ProgrammeVoice, once per stereo frame.
                for (int i = 0; i + 1 < count; i += 2)
                {
                    currentVolume += (volume - currentVolume) * 0.00753f;
                    buffer[offset + i] *= currentVolume;
                    buffer[offset + i + 1] *= currentVolume;
                }
                return count;
            }
        }

        /// <summary>
        /// Aborting the request ends a blocked connect or read, so the thread finishes promptly.
        /// </summary>
        public void Dispose()
        {
            HttpWebRequest pending;
            lock (sync) { disposed = true; pending = request; }
            if (pending != null) pending.Abort();
            thread.Join(1000);
        }

        private void Run()
        {
            try
            {
                HttpWebRequest web = (HttpWebRequest)WebRequest.Create(url);
                web.Headers["Icy-MetaData"] = "0";
                web.UserAgent = "AirRadio";
                web.Timeout = 10000;
                web.ReadWriteTimeout = 10000;
                lock (sync) { if (disposed) return; request = web; }
                using (WebResponse response = web.GetResponse())
                using (Stream body = response.GetResponseStream())
                {
                    Stream input = new CountingStream(body);
                    FrameAdapter frame = new FrameAdapter();
                    byte[] pcm = new byte[1152 * 2 * 4];
                    float[] work = new float[4096];
                    NAudio.Wave.BufferedWaveProvider decoded = null;
                    NAudio.Wave.ISampleProvider output = null;
                    NAudio.Wave.Mp3Frame mp3;
                    while (!disposed && (mp3 = NAudio.Wave.Mp3Frame.LoadFromStream(input)) != null)
                    {
                        int channels = mp3.ChannelMode == NAudio.Wave.ChannelMode.Mono ? 1 : 2;
                        if (decoded == null || decoded.WaveFormat.SampleRate != mp3.SampleRate || decoded.WaveFormat.Channels != channels)
                        {
                            decoded = new NAudio.Wave.BufferedWaveProvider(NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(mp3.SampleRate, channels)) { ReadFully = false };
                            output = ProgrammeVoice.Normalize(new NAudio.Wave.SampleProviders.WaveToSampleProvider(decoded));
                        }
                        int bytes;
                        // A false sync inside a damaged frame is skipped rather than ending the relay.
                        try { frame.Frame = mp3; bytes = decoder.DecodeFrame(frame, pcm, 0); }
                        catch (Exception) { decoder.Reset(); continue; }
                        decoded.AddSamples(pcm, 0, bytes);
                        int read;
                        while ((read = output.Read(work, 0, work.Length)) > 0) Append(work, read);
                    }
                }
                End();
            }
            catch (EndOfStreamException) { End(); }
            catch (Exception) { lock (sync) if (!disposed) failed = true; }
        }

        /// <summary>
        /// When the ring is full the oldest audio is dropped, so a bus that is not pulling does not
        /// build up latency beyond the ring's five seconds.
        /// </summary>
        private void Append(float[] samples, int count)
        {
            lock (sync)
            {
                int overflow = buffered + count - ring.Length;
                if (overflow > 0) { start = (start + overflow) % ring.Length; buffered -= overflow; }
                int end = (start + buffered) % ring.Length;
                int first = Math.Min(count, ring.Length - end);
                Array.Copy(samples, 0, ring, end, first);
                Array.Copy(samples, first, ring, 0, count - first);
                buffered += count;
                if (buffered >= Prebuffer) flowing = true;
            }
        }

        /// <summary>What is still buffered plays out before the mode turns to "stopped".</summary>
        private void End() { lock (sync) { ended = true; if (buffered > 0) flowing = true; } }

        /// <summary>
        /// Mp3Frame.LoadFromStream reads Position and expects each Read to be filled completely,
        /// which a network stream does not do. This counts bytes and reads until the request is met.
        /// </summary>
        private sealed class CountingStream : Stream
        {
            private readonly Stream inner;
            private long position;
            internal CountingStream(Stream inner) { this.inner = inner; }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { return position; } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count)
            {
                int total = 0, read;
                while (total < count && (read = inner.Read(buffer, offset + total, count - total)) > 0) total += read;
                position += total;
                return total;
            }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Presents an NAudio Mp3Frame to NLayer's frame decoder. Bits are read after the 4-byte
        /// header and the optional 2-byte CRC.
        /// </summary>
        private sealed class FrameAdapter : IMpegFrame
        {
            private NAudio.Wave.Mp3Frame frame;
            private int readOffset, bitsRead;
            private ulong bitBucket;
            internal NAudio.Wave.Mp3Frame Frame { set { frame = value; Reset(); } }
            public int SampleRate { get { return frame.SampleRate; } }
            public int SampleRateIndex { get { return (frame.RawData[2] >> 2) & 3; } }
            public int FrameLength { get { return frame.FrameLength; } }
            public int BitRate { get { return frame.BitRate; } }
            public int BitRateIndex { get { return frame.BitRateIndex; } }
            public MpegVersion Version
            {
                get
                {
                    switch (frame.MpegVersion)
                    {
                        case NAudio.Wave.MpegVersion.Version1: return MpegVersion.Version1;
                        case NAudio.Wave.MpegVersion.Version2: return MpegVersion.Version2;
                        case NAudio.Wave.MpegVersion.Version25: return MpegVersion.Version25;
                        default: return MpegVersion.Unknown;
                    }
                }
            }
            public MpegLayer Layer
            {
                get
                {
                    switch (frame.MpegLayer)
                    {
                        case NAudio.Wave.MpegLayer.Layer1: return MpegLayer.LayerI;
                        case NAudio.Wave.MpegLayer.Layer2: return MpegLayer.LayerII;
                        case NAudio.Wave.MpegLayer.Layer3: return MpegLayer.LayerIII;
                        default: return MpegLayer.Unknown;
                    }
                }
            }
            public MpegChannelMode ChannelMode
            {
                get
                {
                    switch (frame.ChannelMode)
                    {
                        case NAudio.Wave.ChannelMode.Mono: return MpegChannelMode.Mono;
                        case NAudio.Wave.ChannelMode.JointStereo: return MpegChannelMode.JointStereo;
                        case NAudio.Wave.ChannelMode.DualChannel: return MpegChannelMode.DualChannel;
                        default: return MpegChannelMode.Stereo;
                    }
                }
            }
            public int ChannelModeExtension { get { return frame.ChannelExtension; } }
            public int SampleCount { get { return frame.SampleCount; } }
            public bool IsCopyrighted { get { return frame.Copyright; } }
            public bool HasCrc { get { return frame.CrcPresent; } }
            public bool IsCorrupted { get { return false; } }
            public void Reset() { readOffset = frame == null ? 0 : (frame.CrcPresent ? 6 : 4); bitsRead = 0; bitBucket = 0; }
            public int ReadBits(int bitCount)
            {
                if (bitCount < 1 || bitCount > 32) throw new ArgumentOutOfRangeException("bitCount");
                while (bitsRead < bitCount)
                {
                    if (readOffset >= frame.FrameLength) throw new EndOfStreamException();
                    bitBucket = (bitBucket << 8) | frame.RawData[readOffset++];
                    bitsRead += 8;
                }
                int value = (int)((bitBucket >> (bitsRead - bitCount)) & ((1UL << bitCount) - 1));
                bitsRead -= bitCount;
                return value;
            }
        }
    }
}
