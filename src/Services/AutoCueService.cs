using System;
using System.Globalization;
using System.IO;
using AirRadioDemo.Models;
using NAudio.Wave;

namespace AirRadioDemo.Services
{
    /// <summary>
    /// Finds where a song's audio starts and ends and how loud it is, by decoding the whole file.
    /// The song is only read, never changed; the caller applies the result. A file that cannot
    /// be read gives Success = false with the reason in Message.
    /// </summary>
    internal sealed class AutoCueService
    {
        /// <summary>
        /// A 10 ms window counts as audio when its RMS is above this, about -48 dBFS.
        /// </summary>
        private const double SilenceThreshold = 0.004;
        private const int WindowMilliseconds = 10;

        public AutoCueService() { }

        /// <summary>
        /// CueStart is the start of the first window above the silence threshold, CueEnd the end
        /// of the last one (an absolute position), Total the decoded length. AverageRms is taken
        /// between the cues and PeakLevel over the whole file, both linear on a 0..1 scale.
        /// </summary>
        public AutoCueResult Scan(Song song)
        {
            string file = song == null ? null : song.FileName;
            if (string.IsNullOrWhiteSpace(file)) return Failed("NO FILE");
            if (!File.Exists(file)) return Failed("FILE NOT FOUND");
            try
            {
                using (WaveStream reader = Open(file))
                {
                    return Measure(reader as ISampleProvider ?? reader.ToSampleProvider());
                }
            }
            catch (Exception ex)
            {
                return Failed(ex.Message);
            }
        }

        /// <summary>
        /// AudioFileReader first; formats it cannot decode are retried through Media Foundation,
        /// which exists only on Windows.
        /// </summary>
        private static WaveStream Open(string file)
        {
            try { return new AudioFileReader(file); }
            catch (Exception primary)
            {
                if (string.Equals(Path.GetExtension(file), ".wav", StringComparison.OrdinalIgnoreCase)) throw;
                try { return new MediaFoundationReader(file); }
                catch (Exception) { throw primary; }
            }
        }

        private static AutoCueResult Measure(ISampleProvider samples)
        {
            WaveFormat format = samples.WaveFormat;
            int channels = Math.Max(1, format.Channels);
            int windowSamples = Math.Max(1, format.SampleRate * WindowMilliseconds / 1000) * channels;
            float[] buffer = new float[windowSamples * 10];
            long total = 0, windowStart = 0, firstLoud = -1, lastLoudEnd = -1;
            int inWindow = 0;
            double windowSum = 0, peak = 0, levelSum = 0, levelSumAtEnd = 0;
            long levelCount = 0, levelCountAtEnd = 0;
            int read;
            while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    double value = buffer[i];
                    double magnitude = Math.Abs(value);
                    if (magnitude > peak) peak = magnitude;
                    windowSum += value * value;
                    total++;
                    if (++inWindow == windowSamples)
                    {
                        CloseWindow(windowStart, total, inWindow, windowSum, ref firstLoud, ref lastLoudEnd, ref levelSum, ref levelCount, ref levelSumAtEnd, ref levelCountAtEnd);
                        windowStart = total;
                        inWindow = 0;
                        windowSum = 0;
                    }
                }
            }
            if (inWindow > 0) CloseWindow(windowStart, total, inWindow, windowSum, ref firstLoud, ref lastLoudEnd, ref levelSum, ref levelCount, ref levelSumAtEnd, ref levelCountAtEnd);

            double samplesPerMillisecond = format.SampleRate * channels / 1000.0;
            int totalMilliseconds = (int)Math.Round(total / samplesPerMillisecond);
            if (total == 0) return Failed("NO AUDIO DECODED");
            if (firstLoud < 0) return Failed("NO AUDIO ABOVE SILENCE");
            int start = (int)Math.Floor(firstLoud / samplesPerMillisecond);
            int end = Math.Min(totalMilliseconds, (int)Math.Ceiling(lastLoudEnd / samplesPerMillisecond));
            return new AutoCueResult
            {
                Success = true,
                CueStartMilliseconds = start,
                CueEndMilliseconds = end,
                TotalMilliseconds = totalMilliseconds,
                AverageRms = Math.Min(1.0, Math.Sqrt(levelSumAtEnd / Math.Max(1, levelCountAtEnd))),
                PeakLevel = Math.Min(1.0, peak),
                Message = "AUTO SCAN START/END OK - START " + Seconds(start) + " END " + Seconds(end)
            };
        }

        /// <summary>
        /// The level sums run from the first loud window on and are remembered at each loud
        /// window, so the RMS covers exactly the audio between the cues.
        /// </summary>
        private static void CloseWindow(long start, long end, int count, double sum, ref long firstLoud, ref long lastLoudEnd, ref double levelSum, ref long levelCount, ref double levelSumAtEnd, ref long levelCountAtEnd)
        {
            bool loud = Math.Sqrt(sum / count) > SilenceThreshold;
            if (loud && firstLoud < 0) firstLoud = start;
            if (firstLoud < 0) return;
            levelSum += sum;
            levelCount += count;
            if (!loud) return;
            lastLoudEnd = end;
            levelSumAtEnd = levelSum;
            levelCountAtEnd = levelCount;
        }

        private static string Seconds(int milliseconds)
        {
            return (milliseconds / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "s";
        }

        private static AutoCueResult Failed(string reason)
        {
            return new AutoCueResult { Success = false, Message = "AUTO SCAN FAILED - " + reason };
        }
    }
}
