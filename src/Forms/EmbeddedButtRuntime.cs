/*
 * Starts and stops an external streaming encoder bundled as resources in this assembly. Start
 * checks the connection settings and refuses to start if an encoder is already running. It then
 * extracts the encoder files for the OS architecture into a folder under LocalApplicationData,
 * writes a config built from the settings, and launches the encoder. Stop ends the launched
 * process, then also ends leftover encoder processes whose executable sits inside the
 * application's folder. A static field holds the launched process handle, guarded by a lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using AirRadioDemo.Models;

namespace AirRadioDemo.Forms
{
    internal static class EmbeddedButtRuntime
    {
        /// <summary>
        /// Guards encoderProcess only. The extraction and process-name checks in Start run outside
        /// the lock.
        /// </summary>
        private static readonly object ProcessSync = new object();
        private static Process encoderProcess;

        /// <summary>
        /// Host and password must be non-blank and the port must be 1–65535. User and mount are
        /// optional, since BuildConfig supplies defaults for both.
        /// </summary>
        public static bool HasCompleteCredentials(BroadcastSettings settings)
        {
            return settings != null &&
                   !string.IsNullOrWhiteSpace(settings.EncoderHost) &&
                   !string.IsNullOrWhiteSpace(settings.EncoderPassword) &&
                   settings.EncoderPort > 0 &&
                   settings.EncoderPort <= 65535;
        }

        /// <summary>
        /// Returns false when an encoder is already running and true after launching one. It throws
        /// when the settings are incomplete or the executable is missing after extraction.
        /// </summary>
        public static bool Start(BroadcastSettings settings)
        {
            if (!HasCompleteCredentials(settings))
                throw new InvalidOperationException("Λείπουν τα στοιχεία σύνδεσης του LIVE STREAMING.");

            // Under Mono the encoder runs as "mono", so the name check misses it; the encoder this
            // program started and that still runs blocks a start as well.
            lock (ProcessSync)
            {
                if (encoderProcess != null && !encoderProcess.HasExited)
                    return false;
            }

            // Every returned Process holds a handle, so the array is disposed whether or not the
            // method returns here.
            Process[] existing = Process.GetProcessesByName("butt");
            try
            {
                if (existing.Length > 0)
                    return false;
            }
            finally
            {
                foreach (Process existingProcess in existing)
                    existingProcess.Dispose();
            }

            bool x64 = Environment.Is64BitOperatingSystem;
            // Resource names carry an architecture prefix. Stripping it gives the file name
            // written to disk.
            string executableResourceName = x64 ? "BUTT64." : "BUTT32.";
            string versionFolderName = x64 ? "EmbeddedBUTT-1.47.0-x64" : "EmbeddedBUTT-0.1.18-x86";
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QUARANO-DEMO",
                versionFolderName);
            // Each architecture gets its own folder. File.Create below overwrites files left there
            // by an earlier start.
            Directory.CreateDirectory(root);

            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                if (!resourceName.StartsWith(executableResourceName, StringComparison.Ordinal))
                    continue;

                string fileName = resourceName.Substring(executableResourceName.Length);
                string target = Path.Combine(root, fileName);
                using (Stream source = assembly.GetManifestResourceStream(resourceName))
                using (FileStream destination = File.Create(target))
                    source.CopyTo(destination);
            }

            // Notice files are extracted the same way, under their own prefix, into the same
            // folder.
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                if (!resourceName.StartsWith("BUTTNOTICE.", StringComparison.Ordinal))
                    continue;

                string fileName = resourceName.Substring("BUTTNOTICE.".Length);
                string target = Path.Combine(root, fileName);
                using (Stream source = assembly.GetManifestResourceStream(resourceName))
                using (FileStream destination = File.Create(target))
                    source.CopyTo(destination);
            }

            string executable = Path.Combine(root, "butt.exe");
            if (!File.Exists(executable))
                throw new FileNotFoundException("Ο ενσωματωμένος encoder BUTT δεν βρέθηκε.");

            string configPath = Path.Combine(root, "quarano-live.buttrc");
            // AppendLine writes Environment.NewLine, so line endings are converted to LF. The
            // UTF-8 encoding passed below writes no byte-order mark, so the file begins with its
            // comment line.
            string config = BuildConfig(settings).Replace("\r\n", "\n").Replace("\r", "\n");
            File.WriteAllText(configPath, config, new UTF8Encoding(false));

            // The config path is quoted so a folder path with spaces stays one argument.
            // UseShellExecute false launches the executable directly.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = "-c \"" + configPath + "\"",
                WorkingDirectory = root,
                UseShellExecute = false
            };
            Process started = Process.Start(startInfo);

            // Any earlier handle is disposed before the new process replaces it as the tracked
            // encoder.
            lock (ProcessSync)
            {
                if (encoderProcess != null)
                    encoderProcess.Dispose();

                encoderProcess = started;
            }

            return true;
        }

        /// <summary>
        /// Clears the tracked process under the lock first, so a later Start or Stop sees no
        /// tracked encoder.
        /// </summary>
        public static void Stop()
        {
            Process process;

            lock (ProcessSync)
            {
                process = encoderProcess;
                encoderProcess = null;
            }

            // Reading Id can throw. In that case it stays -1, and no leftover is skipped in the
            // sweep below.
            int processId = -1;
            try
            {
                if (process != null)
                    processId = process.Id;
            }
            catch
            {
            }

            StopProcess(process);

            // Remove only QUARANO-owned encoders left by an older app instance.
            // Never touch a user-installed BUTT process outside this directory.
            string encoderDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QUARANO-DEMO");
            // Every process with the encoder's name is inspected. Only those whose executable path
            // lies under the application folder are stopped.
            Process[] leftovers = Process.GetProcessesByName("butt");
            foreach (Process candidate in leftovers)
            {
                try
                {
                    if (candidate.Id == processId)
                        continue;

                    // MainModule can throw, for example when access is denied. The catch below
                    // then leaves that process alone.
                    string path = candidate.MainModule == null ? string.Empty : candidate.MainModule.FileName;
                    // The trailing separator keeps a sibling folder such as "QUARANO-DEMO2" from
                    // matching the prefix.
                    string prefix = encoderDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        StopProcess(candidate);
                }
                catch
                {
                }
                finally
                {
                    try { candidate.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Tries CloseMainWindow first and waits up to 1.5 s, then kills the process and waits up
        /// to 1.5 s more. All errors are swallowed and the process is always disposed, so callers
        /// must not use it afterwards.
        /// </summary>
        private static void StopProcess(Process process)
        {
            if (process == null)
                return;

            try
            {
                if (!process.HasExited)
                {
                    try { process.CloseMainWindow(); } catch { }
                    if (!process.WaitForExit(1500))
                    {
                        process.Kill();
                        process.WaitForExit(1500);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                try { process.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Builds the encoder's key = value config for one server. Connect-at-startup is on, so the
        /// encoder connects as soon as it is launched.
        /// </summary>
        private static string BuildConfig(BroadcastSettings settings)
        {
            // Any type other than SHOUTCAST (in any case), including null, is treated as Icecast.
            bool icecast = !string.Equals(settings.EncoderType, "SHOUTCAST", StringComparison.OrdinalIgnoreCase);
            string mount = Clean(settings.EncoderMount);
            // A blank mount defaults to "/stream". SHOUTCAST ignores it and writes "(none)"
            // instead.
            if (string.IsNullOrEmpty(mount))
                mount = "/stream";

            StringBuilder text = new StringBuilder();
            text.AppendLine("# QUARANO embedded BUTT configuration");
            text.AppendLine("[main]");
            text.AppendLine("server = QUARANO LIVE");
            text.AppendLine("srv_ent = QUARANO LIVE");
            text.AppendLine("icy = ");
            text.AppendLine("icy_ent = ");
            text.AppendLine("num_of_srv = 1");
            text.AppendLine("num_of_icy = 0");
            text.AppendLine("connect_at_startup = 1");
            text.AppendLine("check_for_update = 0");
            text.AppendLine();
            text.AppendLine("[audio]");
            text.AppendLine("device = 0");
            text.AppendLine("device2 = -1");
            text.AppendLine("dev_remember = 1");
            text.AppendLine("samplerate = 48000");
            // Bitrate and port go in unchanged. Only string values pass through Clean.
            text.AppendLine("bitrate = " + settings.EncoderBitrate);
            text.AppendLine("channel = 2");
            text.AppendLine("codec = mp3");
            text.AppendLine("resample_mode = 1");
            text.AppendLine("buffer_ms = 50");
            text.AppendLine();
            // The section header repeats the server name given under [main].
            text.AppendLine("[QUARANO LIVE]");
            text.AppendLine("address = " + Clean(settings.EncoderHost));
            text.AppendLine("port = " + settings.EncoderPort);
            text.AppendLine("password = " + Clean(settings.EncoderPassword));
            text.AppendLine("type = " + (icecast ? "1" : "0"));
            text.AppendLine("tls = 0");
            text.AppendLine("custom_listener_url = ");
            text.AppendLine("custom_listener_mount = ");
            text.AppendLine("cert_hash = ");
            text.AppendLine("mount = " + (icecast ? mount : "(none)"));
            // An Icecast user defaults to "source" when blank. SHOUTCAST writes "(none)".
            text.AppendLine("usr = " + (icecast ? Clean(string.IsNullOrWhiteSpace(settings.EncoderUser) ? "source" : settings.EncoderUser) : "(none)"));
            text.AppendLine("protocol = 0");
            return text.ToString();
        }

        /// <summary>
        /// Removes CR and LF so a value cannot start a new config line. For example, a password
        /// "ab\ncd" is written as "abcd".
        /// </summary>
        private static string Clean(string value)
        {
            return (value ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
        }
    }
}
