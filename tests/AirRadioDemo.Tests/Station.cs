using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// Starts MainForm as the program builds it, with the station's files beside the test
    /// assembly cleared first, and reaches its private members by name.
    /// </summary>
    internal static class Station
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static string Folder { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static void ClearState()
        {
            foreach (string name in new[] { "AirRadioLibrary.xml", "AirRadioLibrary.restore.xml", "QuaraNo.running", "StationLogo.jpg", "QuaraNo.license" })
                File.Delete(Path.Combine(Folder, name));
            foreach (string log in Directory.GetFiles(Folder, "AirRadio-*.log")) File.Delete(log);
            foreach (string folder in new[] { "Backups", "Logs" })
                if (Directory.Exists(Path.Combine(Folder, folder))) Directory.Delete(Path.Combine(Folder, folder), true);
        }

        public static MainForm Start()
        {
            ClearState();
            // Mono's WindowsFormsSynchronizationContext posts through one control, made on the
            // thread of the first control; xunit may run a later test class on another pool thread,
            // where a BackgroundWorker's results would then never arrive, so it is made anew here.
            FieldInfo poster = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", Members);
            if (((Control)poster.GetValue(null)).InvokeRequired)
            {
                Control control = new Control();
                control.CreateControl();
                poster.SetValue(null, control);
            }
            return new MainForm();
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethods(Members).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            try { return method.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        public static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, Members).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, Members).SetValue(target, value);
        }

        /// <summary>
        /// Writes a 16-bit PCM WAV: silence, then a sine tone, then silence.
        /// </summary>
        public static string Tone(string path, double seconds, double frequency, double amplitude = 0.5, int sampleRate = 8000, int channels = 2, double leadSilence = 0, double tailSilence = 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int lead = (int)(leadSilence * sampleRate), body = (int)(seconds * sampleRate), tail = (int)(tailSilence * sampleRate);
            int frames = lead + body + tail;
            using (BinaryWriter writer = new BinaryWriter(File.Create(path), Encoding.ASCII))
            {
                int dataBytes = frames * channels * 2;
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + dataBytes); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16); writer.Write((short)1); writer.Write((short)channels); writer.Write(sampleRate);
                writer.Write(sampleRate * channels * 2); writer.Write((short)(channels * 2)); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(dataBytes);
                for (int i = 0; i < frames; i++)
                {
                    double value = i >= lead && i < lead + body ? amplitude * Math.Sin(2 * Math.PI * frequency * (i - lead) / sampleRate) : 0;
                    for (int c = 0; c < channels; c++) writer.Write((short)(value * short.MaxValue));
                }
            }
            return path;
        }

        /// <summary>
        /// The main frequency of each quarter second of a 44.1 kHz stereo capture from the byte
        /// offset on (left channel, zero crossings, to 10 Hz), or 0 where its RMS is at or below
        /// the loudness.
        /// </summary>
        public static int[] Pitches(string capture, long from, double loudness)
        {
            byte[] bytes = File.ReadAllBytes(capture);
            short[] samples = new short[(bytes.Length - from) / 2];
            Buffer.BlockCopy(bytes, (int)from, samples, 0, samples.Length * 2);
            List<int> pitches = new List<int>();
            const int window = 44100 / 4;
            for (int start = 0; (start + window) * 2 <= samples.Length; start += window)
            {
                double sum = 0; int crossings = 0;
                for (int i = 0; i < window; i++)
                {
                    short value = samples[(start + i) * 2];
                    sum += (double)value * value;
                    if (i > 0 && (samples[(start + i - 1) * 2] < 0) != (value < 0)) crossings++;
                }
                pitches.Add(Math.Sqrt(sum / window) / short.MaxValue > loudness ? (int)Math.Round(crossings * 2.0 / 10) * 10 : 0);
            }
            return pitches.ToArray();
        }
    }
}
