// Test helper: runs Debian's icecast2 on 127.0.0.1 on a free port with a config written to a temp dir, and reads its status and mounts.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// Owns one icecast2 child process and its temp folder. The constructor returns only once the
    /// status page answers, and Dispose kills the process and deletes the folder, so each instance
    /// must be disposed.
    /// </summary>
    internal sealed class LocalIcecast : IDisposable
    {
        public const string Password = "hackme-test";
        /// <summary>
        /// A fresh GUID per instance keeps the config and logs of instances that run at the same
        /// time apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "airradio-icecast-" + Guid.NewGuid().ToString("N"));
        private readonly Process server;

        public int Port { get; private set; }

        public LocalIcecast()
        {
            // Binding port 0 lets the OS pick a free loopback port. The listener is stopped at
            // once so that icecast2 can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // As root, icecast2 runs only when told to change to another user, who must be able to
            // write its logs.
            Directory.CreateDirectory(folder);
            // The root check decides both the chmod below and whether the config gets a
            // changeowner block.
            bool root = Environment.UserName == "root";
            // Opening the folder to all users lets nobody:nogroup write error.log there after
            // icecast2 drops to that user.
            if (root) Process.Start("chmod", "777 \"" + folder + "\"").WaitForExit();
            string config = Path.Combine(folder, "icecast.xml");
            File.WriteAllText(config,
                "<icecast><hostname>127.0.0.1</hostname><limits><sources>4</sources></limits>" +
                "<authentication><source-password>" + Password + "</source-password><admin-password>" + Password + "</admin-password></authentication>" +
                "<listen-socket><port>" + Port + "</port><bind-address>127.0.0.1</bind-address></listen-socket>" +
                "<paths><logdir>" + folder + "</logdir><webroot>/usr/share/icecast2/web</webroot><adminroot>/usr/share/icecast2/admin</adminroot></paths>" +
                "<logging><errorlog>error.log</errorlog><loglevel>3</loglevel></logging>" +
                "<security><chroot>0</chroot>" + (root ? "<changeowner><user>nobody</user><group>nogroup</group></changeowner>" : "") + "</security></icecast>");
            server = Process.Start(new ProcessStartInfo("icecast2", "-c \"" + config + "\"") { UseShellExecute = false });
            // Polls every 200 ms for up to 10 s. On timeout, Dispose runs here because the caller
            // never receives an instance to dispose.
            if (!WaitFor(() => Status() != null, 10000))
            {
                Dispose();
                throw new InvalidOperationException("icecast2 did not start on port " + Port);
            }
        }

        public string Status()
        {
            // Any WebException, such as a refused connection or an HTTP error, becomes null, which
            // the callers read as "not up yet".
            try { using (WebClient client = new WebClient()) return client.DownloadString("http://127.0.0.1:" + Port + "/status-json.xsl"); }
            catch (WebException) { return null; }
        }

        /// <summary>The status page lists the mount only while a source feeds it.</summary>
        public bool HasSource(string mount)
        {
            string status = Status();
            return status != null && status.Contains("\"listenurl\":\"http://127.0.0.1:" + Port + mount + "\"");
        }

        /// <summary>The first bytes a listener of the mount receives, within ten seconds.</summary>
        public byte[] Listen(string mount, int count)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + mount);
            // Timeout bounds GetResponse, and ReadWriteTimeout bounds each Read of the body.
            request.Timeout = request.ReadWriteTimeout = 10000;
            using (WebResponse response = request.GetResponse())
            using (Stream body = response.GetResponseStream())
            {
                byte[] data = new byte[count];
                int total = 0, read;
                while (total < count && (read = body.Read(data, total, count - total)) > 0) total += read;
                // Trims to what arrived. For example, count 4096 on a mount that ended after 1000
                // bytes gives a 1000-byte array.
                Array.Resize(ref data, total);
                // A live mount never ends by itself, so the connection is dropped here.
                request.Abort();
                return data;
            }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is tested before the deadline, so it runs at least once even with
                // 0 ms. The wait can overrun by up to one 200 ms sleep.
                if (clock.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            // An InvalidOperationException from HasExited or Kill is swallowed so that disposal
            // still reaches the folder.
            try { if (!server.HasExited) { server.Kill(); server.WaitForExit(5000); } } catch (InvalidOperationException) { }
            server.Dispose();
            // Delete errors are ignored and leave the folder behind.
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
