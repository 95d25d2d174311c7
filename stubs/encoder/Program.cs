// Stand-in for the BUTT encoder (butt.exe) off Windows: streams the sound-card input as MP3 (made by Debian's lame) to the Icecast server its config names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AirRadioDemo.EncoderStandIn
{
    /// <summary>
    /// Started as "butt.exe -c CONFIG" by EmbeddedButtRuntime. Reads the [main], [audio] and server
    /// sections of the config, takes its input from the 16-bit PCM WAV named by AIRRADIO_WINMM_INPUT
    /// (looped, as the sound-card stand-in does) or silence, paced in real time, pipes it through
    /// "lame -r ... - -" and sends the MP3 to Icecast as a source (HTTP PUT, basic auth). Like BUTT it
    /// reconnects every 2 s while the server refuses or drops it. It ends when it is stopped (lame ends
    /// with it, as its input closes) or when the program that started it is gone.
    /// </summary>
    internal static class Program
    {
        [DllImport("libc")]
        private static extern int getppid();

        private static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "-c");
            if (at < 0 || at + 1 >= args.Length || !File.Exists(args[at + 1]))
            {
                Console.Error.WriteLine("butt stand-in: usage: butt.exe -c CONFIG");
                return 2;
            }
            Dictionary<string, Dictionary<string, string>> config = ReadConfig(args[at + 1]);
            Dictionary<string, string> server = Section(config, Value(config, "main", "server", string.Empty));
            // A server section whose type is not 1 ends the run with exit code 2 in this stub,
            // unlike BUTT, which can also stream to Shoutcast servers.
            if (Value(server, "type", "1") != "1")
            {
                Console.Error.WriteLine("butt stand-in: only Icecast servers (type = 1) are supported");
                return 2;
            }

            int parent = getppid();
            new Thread(() => { while (getppid() == parent) Thread.Sleep(500); Environment.Exit(0); }) { IsBackground = true }.Start();

            while (true)
            {
                try { Stream(config, server); }
                catch (Exception error) { Console.Error.WriteLine("butt stand-in: " + error.Message); }
                Thread.Sleep(2000);
            }
        }

        private static void Stream(Dictionary<string, Dictionary<string, string>> config, Dictionary<string, string> server)
        {
            string host = Value(server, "address", "127.0.0.1");
            int port = int.Parse(Value(server, "port", "8000"));
            string mount = Value(server, "mount", "/stream");
            if (!mount.StartsWith("/", StringComparison.Ordinal)) mount = "/" + mount;
            string bitrate = Value(config, "audio", "bitrate", "128");
            int outputRate = int.Parse(Value(config, "audio", "samplerate", "48000"));
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(Value(server, "usr", "source") + ":" + Value(server, "password", string.Empty)));

            using (TcpClient client = new TcpClient(host, port))
            {
                NetworkStream network = client.GetStream();
                string request = "PUT " + mount + " HTTP/1.1\r\nHost: " + host + ":" + port + "\r\n" +
                                 "Authorization: Basic " + credentials + "\r\nContent-Type: audio/mpeg\r\n" +
                                 "Ice-Name: " + Value(config, "main", "server", "butt") + "\r\nIce-Public: 0\r\nIce-Bitrate: " + bitrate + "\r\n\r\n";
                byte[] head = Encoding.UTF8.GetBytes(request);
                network.Write(head, 0, head.Length);
                network.ReadTimeout = 5000;
                string status = ReadLine(network);
                if (!status.Contains(" 200") && !status.Contains(" 100"))
                    throw new IOException("server refused the source: " + status);
                while (ReadLine(network).Length > 0) { }

                AudioInput input = new AudioInput(Environment.GetEnvironmentVariable("AIRRADIO_WINMM_INPUT"), outputRate);
                // This stub always encodes MP3 through lame and never reads a codec setting from
                // the [audio] section, unlike BUTT, which can also send Ogg Vorbis, Opus, AAC or
                // FLAC.
                ProcessStartInfo lame = new ProcessStartInfo("lame",
                    "-r -s " + Khz(input.Rate) + " --bitwidth 16 --signed --little-endian -m " + (input.Channels == 1 ? "m" : "j") +
                    " --resample " + Khz(outputRate) + " -b " + bitrate + " --cbr --flush --quiet - -")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                using (Process encoder = Process.Start(lame))
                {
                    Stream pcm = encoder.StandardInput.BaseStream;
                    Thread feeder = new Thread(() => input.Feed(pcm)) { IsBackground = true };
                    feeder.Start();
                    try
                    {
                        byte[] buffer = new byte[4096];
                        int read;
                        while ((read = encoder.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                            network.Write(buffer, 0, read);
                    }
                    finally
                    {
                        try { encoder.Kill(); } catch { }
                    }
                }
            }
        }

        private static string Khz(int rate)
        {
            return (rate / 1000.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string ReadLine(NetworkStream network)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = network.ReadByte()) >= 0 && b != '\n')
                if (b != '\r') line.Append((char)b);
            return line.ToString();
        }

        private static Dictionary<string, Dictionary<string, string>> ReadConfig(string path)
        {
            Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    sections[line.Substring(1, line.Length - 2)] = current = new Dictionary<string, string>();
                else if (current != null && line.IndexOf('=') > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                    current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return sections;
        }

        private static Dictionary<string, string> Section(Dictionary<string, Dictionary<string, string>> config, string name)
        {
            Dictionary<string, string> section;
            return config.TryGetValue(name, out section) ? section : new Dictionary<string, string>();
        }

        private static string Value(Dictionary<string, Dictionary<string, string>> config, string section, string key, string fallback)
        {
            return Value(Section(config, section), key, fallback);
        }

        private static string Value(Dictionary<string, string> section, string key, string fallback)
        {
            string value;
            return section.TryGetValue(key, out value) && value.Length > 0 ? value : fallback;
        }
    }

    /// <summary>
    /// 16-bit PCM from a WAV file, looped, or stereo silence at the fallback rate; written out at
    /// real-time pace in 100 ms blocks.
    /// </summary>
    internal sealed class AudioInput
    {
        private readonly byte[] pcm;
        public int Rate { get; private set; }
        public int Channels { get; private set; }

        public AudioInput(string wavPath, int fallbackRate)
        {
            Rate = fallbackRate;
            Channels = 2;
            if (string.IsNullOrEmpty(wavPath) || !File.Exists(wavPath)) return;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(wavPath)))
            {
                reader.ReadBytes(12);
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    long next = reader.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        reader.ReadInt16();
                        Channels = reader.ReadInt16();
                        Rate = reader.ReadInt32();
                    }
                    else if (id == "data")
                    {
                        pcm = reader.ReadBytes(size);
                        break;
                    }
                    reader.BaseStream.Position = next;
                }
            }
            if (pcm == null || pcm.Length < Channels * 2) { pcm = null; Rate = fallbackRate; Channels = 2; }
        }

        public void Feed(Stream output)
        {
            int frame = Channels * 2;
            byte[] block = new byte[Rate / 10 * frame];
            int position = 0;
            long sent = 0;
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                while (true)
                {
                    for (int i = 0; pcm != null && i < block.Length; i++)
                    {
                        block[i] = pcm[position];
                        position = (position + 1) % (pcm.Length - pcm.Length % frame);
                    }
                    output.Write(block, 0, block.Length);
                    output.Flush();
                    sent += block.Length / frame;
                    long ahead = sent * 1000 / Rate - clock.ElapsedMilliseconds;
                    if (ahead > 0) Thread.Sleep((int)ahead);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
