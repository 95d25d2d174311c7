/*
 * Plays generated WAV tones through AudioEngine and checks what reached the sound card by reading
 * back the raw capture file named by AIRRADIO_WINMM_CAPTURE. The constructor gives each test its
 * own temp folder and environment, and Dispose clears them again. WriteTone builds the input
 * files. LoadDeck retries PrepareFile and IsFileReady until Load accepts the song. After CloseAll,
 * the capture is read as interleaved 16-bit stereo samples and measured: FirstLoud finds where
 * sound begins, and Amplitude, a Goertzel filter, measures one frequency in one channel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AirRadioDemo.Audio;
using AirRadioDemo.Models;
using Xunit;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// Drives AudioEngine the way MainForm does, through NAudio's WaveOutEvent and WaveInEvent.
    /// Off Windows these reach the stand-in sound card (stubs/winmm), which writes what went on
    /// air to AIRRADIO_WINMM_CAPTURE and records from AIRRADIO_WINMM_INPUT.
    /// </summary>
    public class SoundCardTests : IDisposable
    {
        private const int Rate = 44100;
        /// <summary>
        /// A new Guid per instance gives each test its own folder and capture file, because xUnit
        /// creates a fresh class instance for every test.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "airradio-soundcard-" + Guid.NewGuid().ToString("N"));
        private readonly string capture;

        public SoundCardTests()
        {
            Directory.CreateDirectory(folder);
            capture = Path.Combine(folder, "on-air.raw");
            // The stand-in reads these with getenv when a device is opened.
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_CAPTURE", capture);
            // Environment variables are process-wide, so a microphone file set by another test is
            // cleared here before the device is opened.
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_INPUT", null);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_CAPTURE", null);
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_INPUT", null);
            // Deletion errors are swallowed, so a file still held open cannot fail the test after
            // its asserts have passed.
            try { Directory.Delete(folder, true); } catch { }
        }

        [Fact]
        public void DeckPlaysPausesAndStopsOnTheSoundCard()
        {
            string tone = WriteTone("tone.wav", 2, 440, 0.5, 4);
            AudioEngine engine = NewEngine();
            try
            {
                LoadDeck(engine, "A", tone);
                engine.SetVolume("A", 500);
                engine.Play("A");
                Assert.True(engine.IsPlaying("A"));

                // Playback runs for 400 ms before measuring, so the rate check starts past the
                // first buffers.
                Thread.Sleep(400);
                int before = engine.GetPositionMilliseconds("A");
                Stopwatch clock = Stopwatch.StartNew();
                float[] levels = engine.GetDeckLevels("A");
                Thread.Sleep(600);
                int after = engine.GetPositionMilliseconds("A");
                // The sound card takes the audio at the pace of real time (give or take a buffer).
                Assert.InRange(after - before - clock.ElapsedMilliseconds, -250, 250);
                // The deck meter should read about 0.25: the 0.5 tone at volume 500 of 1000.
                Assert.InRange(levels[0], 0.22f, 0.28f);
                Assert.InRange(levels[1], 0.22f, 0.28f);

                engine.Pause("A");
                Assert.False(engine.IsPlaying("A"));
                // A short settle after Pause comes before the held position is sampled; the
                // position must then stay unchanged for 400 ms.
                Thread.Sleep(100);
                int held = engine.GetPositionMilliseconds("A");
                Thread.Sleep(400);
                Assert.Equal(held, engine.GetPositionMilliseconds("A"));

                engine.Play("A");
                Thread.Sleep(300);
                Assert.True(engine.GetPositionMilliseconds("A") > held);
                engine.Stop("A");
                Assert.False(engine.IsPlaying("A"));
                // Stop both halts the deck and rewinds it, so the position reads 0.
                Assert.Equal(0, engine.GetPositionMilliseconds("A"));
            }
            finally { engine.CloseAll(); }

            // What went on air: the 440 Hz tone at half its level (deck volume 500 of 1000).
            short[] onAir = ReadCapture();
            // Rate * 2 interleaved stereo samples make 44,100 frames, which is one second.
            Assert.True(onAir.Length > Rate * 2, "less than a second reached the sound card");
            int start = FirstLoud(onAir, 0.1);
            // At least one second of audio must follow the first loud sample, or FirstLoud
            // returned -1.
            Assert.True(start >= 0 && start + Rate * 2 <= onAir.Length, "tone not found in the capture");
            // The programme processor's gain settles over the first output buffers, so the level
            // is read from the third buffer on (150 ms).
            double peak = 0;
            // Rate / 5 * 2 is 17,640 interleaved samples, or 8,820 frames past the tone's start.
            // The peak is then taken over the rest of the capture.
            for (int i = start + Rate / 5 * 2; i < onAir.Length; i++) peak = Math.Max(peak, Math.Abs(onAir[i] / 32768.0));
            Assert.InRange(peak, 0.23, 0.27);
            // Each channel is measured separately over Rate / 2 frames (half a second) at the same
            // offset; both must show the halved tone.
            Assert.InRange(Amplitude(onAir, start + Rate / 5 * 2, Rate / 2, 0, 440), 0.23, 0.27);
            Assert.InRange(Amplitude(onAir, start + Rate / 5 * 2, Rate / 2, 1, 440), 0.23, 0.27);
        }

        [Fact]
        public void MicrophoneDucksTheProgrammeAsSet()
        {
            string music = WriteTone("music.wav", 2, 1000, 0.5, 6);
            // Speech level on the microphone: a 300 Hz tone at about -10 dBFS.
            Environment.SetEnvironmentVariable("AIRRADIO_WINMM_INPUT", WriteTone("voice.wav", 1, 300, 0.3, 2));
            AudioEngine engine = NewEngine();
            MicSettings settings = MicSettings.Default();
            // A duck of -12 dB should scale the music by 10^(-12/20), about 0.25.
            settings.DuckingDb = -12f;
            long withoutMic, withMic;
            try
            {
                engine.SetMicSettings(settings);
                LoadDeck(engine, "A", music);
                engine.Play("A");
                Thread.Sleep(1200);
                // The capture's byte length at this moment marks how much programme had reached
                // the card before the mic was enabled.
                withoutMic = new FileInfo(capture).Length;

                engine.SetMicSettings(settings);
                engine.SetMicEnabled(true);
                Stopwatch wait = Stopwatch.StartNew();
                bool heard = false;
                // The test polls for up to 3 s until voice activity is detected and the mic's left
                // meter passes 0.5.
                while (!heard && wait.ElapsedMilliseconds < 3000)
                {
                    heard = engine.IsMicVoiceActive() && engine.GetMicLevels()[0] > 0.5f;
                    Thread.Sleep(20);
                }
                Assert.True(heard, "the microphone voice never showed on the mic meter");
                Thread.Sleep(1000);
                withMic = new FileInfo(capture).Length;
                engine.SetMicEnabled(false);
            }
            finally { engine.CloseAll(); }

            short[] onAir = ReadCapture();
            int window = Rate / 2;
            // Dividing bytes by 2 gives a sample index. Subtracting window * 2 samples steps back
            // half a second. For example, 211,680 bytes gives 105,840 samples, and the window then
            // starts at 61,740.
            int beforeStart = (int)(withoutMic / 2) - window * 2;
            int duringStart = (int)(withMic / 2) - window * 2;
            double musicBefore = Amplitude(onAir, beforeStart, window, 0, 1000);
            double musicDuring = Amplitude(onAir, duringStart, window, 0, 1000);
            double voiceDuring = Amplitude(onAir, duringStart, window, 0, 300);
            Assert.InRange(musicBefore, 0.45, 0.55);
            // The music's ratio during and before the mic is converted to dB. A ratio of 0.25
            // gives about -12.0, and the accepted band is ±1.5 dB.
            double ducking = 20 * Math.Log10(musicDuring / musicBefore);
            Assert.True(ducking > -13.5 && ducking < -10.5, "the programme was ducked by " + ducking + " dB, not -12 dB");
            Assert.True(voiceDuring > 0.1, "the microphone did not reach the programme: " + voiceDuring);
        }

        private static AudioEngine NewEngine()
        {
            // With AsyncFilePreparation on, Load can throw AudioPreparationPendingException until
            // preparation finishes, which LoadDeck handles.
            return new AudioEngine { AsyncFilePreparation = true };
        }

        /// <summary>Prepares and loads a deck as MainForm does with AsyncFilePreparation on.</summary>
        private static void LoadDeck(AudioEngine engine, string deck, string file)
        {
            Song song = new Song { Artist = "Test", Title = Path.GetFileNameWithoutExtension(file), FileName = file };
            Stopwatch wait = Stopwatch.StartNew();
            // The loop polls every 20 ms and gives up after 5 s. A pending exception from Load
            // only leads to another pass.
            while (true)
            {
                engine.PrepareFile(file);
                if (engine.IsFileReady(file))
                {
                    try { engine.Load(deck, song); return; }
                    catch (AudioPreparationPendingException) { }
                }
                Assert.True(wait.ElapsedMilliseconds < 5000, "the file was never ready");
                Thread.Sleep(20);
            }
        }

        /// <summary>A 16-bit PCM sine at 44.1 kHz, the same in every channel.</summary>
        private string WriteTone(string name, int channels, double hz, double amplitude, int seconds)
        {
            string path = Path.Combine(folder, name);
            // For example, 2 channels for 4 s give 176,400 frames and 705,600 data bytes.
            int frames = Rate * seconds, dataBytes = frames * channels * 2;
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                // This is the canonical 44-byte WAV header: the RIFF size is 36 header bytes plus
                // the data, and the fmt chunk is 16 bytes with format tag 1 (PCM).
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + dataBytes); writer.Write("WAVE".ToCharArray());
                writer.Write("fmt ".ToCharArray()); writer.Write(16); writer.Write((short)1); writer.Write((short)channels);
                // The byte rate is Rate * channels * 2, and the block align is channels * 2 bytes
                // per frame.
                writer.Write(Rate); writer.Write(Rate * channels * 2); writer.Write((short)(channels * 2)); writer.Write((short)16);
                writer.Write("data".ToCharArray()); writer.Write(dataBytes);
                for (int i = 0; i < frames; i++)
                {
                    // The sine is scaled to 32767, so an amplitude of 0.5 peaks at about 16,384.
                    // The same sample is written to each channel.
                    short sample = (short)Math.Round(amplitude * 32767 * Math.Sin(2 * Math.PI * hz * i / Rate));
                    for (int c = 0; c < channels; c++) writer.Write(sample);
                }
            }
            return path;
        }

        /// <summary>The captured programme: 16-bit stereo samples, interleaved.</summary>
        private short[] ReadCapture()
        {
            Assert.True(File.Exists(capture), "the sound card stand-in wrote no capture");
            byte[] bytes = File.ReadAllBytes(capture);
            short[] samples = new short[bytes.Length / 2];
            // Integer division drops an odd trailing byte, so only whole 16-bit samples are
            // copied.
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
            return samples;
        }

        private static int FirstLoud(short[] samples, double level)
        {
            // The index is rounded down to an even value, so it points at the left sample of its
            // frame. -1 means nothing reached the level.
            for (int i = 0; i < samples.Length; i++) if (Math.Abs(samples[i] / 32768.0) >= level) return i - i % 2;
            return -1;
        }

        /// <summary>The amplitude of one frequency in one channel over a window of frames (Goertzel).</summary>
        private static double Amplitude(short[] samples, int startSample, int frames, int channel, double hz)
        {
            Assert.True(startSample >= 0 && startSample + frames * 2 <= samples.Length, "window outside the capture");
            // The start is aligned to a frame boundary, so channel 0 is left and channel 1 is
            // right.
            startSample -= startSample % 2;
            // The Goertzel coefficient is 2·cos(2πf/Rate). s1 and s2 hold the two previous filter
            // outputs.
            double coefficient = 2 * Math.Cos(2 * Math.PI * hz / Rate), s1 = 0, s2 = 0;
            for (int i = 0; i < frames; i++)
            {
                // Only every second sample, offset by channel, is fed in, so the filter sees a
                // single channel.
                double s0 = samples[startSample + i * 2 + channel] / 32768.0 + coefficient * s1 - s2;
                s2 = s1; s1 = s0;
            }
            double power = s1 * s1 + s2 * s2 - coefficient * s1 * s2;
            // The squared magnitude is turned into a sine peak: 2·sqrt(power)/frames returns about
            // 0.5 for a 0.5 tone. Max guards against a tiny negative from rounding.
            return 2 * Math.Sqrt(Math.Max(0, power)) / frames;
        }
    }
}
