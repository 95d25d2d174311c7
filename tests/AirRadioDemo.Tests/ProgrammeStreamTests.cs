/*
 * Plays ProgrammeStream against a one-shot local HTTP server and against a closed port. Serve
 * hands an MP3 from the Data folder to the first connection, then closes. The tests poll Mode
 * through WaitForMode and read float samples to check muting, gain, peak level, and the move to
 * "stopped". In the other test, a URL whose port was freed must lead to "error", and Read must
 * still fill its buffer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AirRadioDemo.Audio;
using Xunit;

namespace AirRadioDemo.Tests
{
    public class ProgrammeStreamTests
    {
        /// <summary>
        /// The server sends the file once, like an Icecast mount that ends after it. Mono 32 kHz
        /// exercises the upmix and the resampler.
        /// </summary>
        [Theory]
        [InlineData("tone-44k-stereo.mp3")]
        [InlineData("tone-32k-mono.mp3")]
        public void StreamPlaysServedMp3(string file)
        {
            TcpListener listener = Serve(file);
            try
            {
                ProgrammeStream stream = new ProgrammeStream(UrlOf(listener), ProgrammeStream.CreateDecoder());
                float[] buffer = new float[4096];
                using (stream)
                {
                    // Muting before playback starts lets the first read check that a volume of
                    // zero silences the samples without stalling the stream.
                    stream.Volume = 0f;
                    Assert.True(WaitForMode(stream, "playing"), "Mode stayed " + stream.Mode);
                    // Muted, the stream is still consumed and still counts as playing.
                    Assert.Equal(buffer.Length, stream.Read(buffer, 0, buffer.Length));
                    Assert.All(buffer, sample => Assert.Equal(0f, sample));
                    Assert.Equal("playing", stream.Mode);
                    // ControlGain follows Volume: 0 here, and 1 after Volume is set to 1.
                    Assert.Equal(0f, stream.ControlGain);

                    stream.Volume = 1f;
                    Assert.Equal(1f, stream.ControlGain);
                    float peak = 0;
                    for (int pass = 0; pass < 20; pass++)
                    {
                        Assert.Equal(buffer.Length, stream.Read(buffer, 0, buffer.Length));
                        foreach (float sample in buffer) peak = Math.Max(peak, Math.Abs(sample));
                    }
                    // Twenty reads of 4096 samples must peak between 0.2 and 1, so the tone is
                    // audible after upmixing and resampling and stays within full scale.
                    Assert.InRange(peak, 0.2f, 1f);

                    // Reading faster than real time can run dry and go back to buffering; once the
                    // server has closed and the rest has drained, the stream is stopped.
                    for (int pass = 0; pass < 500 && stream.Mode != "stopped"; pass++) { stream.Read(buffer, 0, buffer.Length); Thread.Sleep(10); }
                    Assert.Equal("stopped", stream.Mode);
                }
                // After disposal, Read hands back no samples.
                Assert.Equal(0, stream.Read(buffer, 0, buffer.Length));
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void UnansweredUrlGivesError()
        {
            // Reserving a port and then freeing it gives a port with nothing listening, so the
            // connection is refused.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = UrlOf(probe);
            probe.Stop();
            using (ProgrammeStream stream = new ProgrammeStream(url, ProgrammeStream.CreateDecoder()))
            {
                Assert.True(WaitForMode(stream, "error"), "Mode stayed " + stream.Mode);
                float[] buffer = new float[256];
                // Even in "error", Read returns the full length asked for.
                Assert.Equal(buffer.Length, stream.Read(buffer, 0, buffer.Length));
            }
        }

        private static bool WaitForMode(ProgrammeStream stream, string mode)
        {
            // At most 200 waits of 50 ms each, about 10 s, before the current Mode is compared one
            // last time.
            for (int wait = 0; wait < 200 && stream.Mode != mode; wait++) Thread.Sleep(50);
            return stream.Mode == mode;
        }

        private static string UrlOf(TcpListener listener) { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/live"; }

        /// <summary>Answers one request on a free loopback port with an HTTP/1.0 audio/mpeg body, then closes.</summary>
        private static TcpListener Serve(string file)
        {
            byte[] body = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", file));
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A background thread cannot keep the test process alive if no client ever connects.
            new Thread(() =>
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream network = client.GetStream())
                    {
                        StringBuilder request = new StringBuilder();
                        // The request is read byte by byte only up to the blank line that ends its
                        // headers, and its content is ignored. A client that closes early gets no
                        // reply.
                        while (!request.ToString().EndsWith("\r\n\r\n"))
                        {
                            int next = network.ReadByte();
                            if (next < 0) return;
                            request.Append((char)next);
                        }
                        // An HTTP/1.0 reply without Content-Length ends its body by closing the
                        // connection, which the using blocks do once the file is written.
                        byte[] header = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg\r\nicy-name: Test\r\n\r\n");
                        network.Write(header, 0, header.Length);
                        network.Write(body, 0, body.Length);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
