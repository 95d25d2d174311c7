using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace AirRadioDemo.Services
{
    internal sealed class RuntimeGateInfo
    {
        public bool IsValid { get; set; }
        public string Status { get; set; }
        public string LicenseKey { get; set; }
        public string PcId { get; set; }
    }

    /// <summary>
    /// The licence gate. The key the user types is kept beside the program; no key is accepted by
    /// this build, so every stored key is refused.
    /// </summary>
    internal static class RuntimeGateService
    {
        private static readonly object gate = new object();

        private static string KeyPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuaraNo.license"); } }

        /// <summary>
        /// A stable id of this PC from its name, user domain and processor count, without WMI.
        /// </summary>
        public static string GetMachineCode()
        {
            string source = Environment.MachineName + "|" + Environment.UserDomainName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.Platform;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source.ToUpperInvariant()));
                StringBuilder id = new StringBuilder();
                for (int i = 0; i < 10; i++)
                {
                    if (i > 0 && i % 2 == 0) id.Append('-');
                    id.Append(hash[i].ToString("X2"));
                }
                return id.ToString();
            }
        }

        public static RuntimeGateInfo SaveGate(string key)
        {
            lock (gate) File.WriteAllText(KeyPath, (key ?? string.Empty).Trim());
            return LoadGate();
        }

        public static RuntimeGateInfo LoadGate()
        {
            string key;
            lock (gate) key = File.Exists(KeyPath) ? File.ReadAllText(KeyPath).Trim() : string.Empty;
            RuntimeGateInfo info = new RuntimeGateInfo { IsValid = false, LicenseKey = key, PcId = GetMachineCode() };
            info.Status = key.Length == 0 ? "NO LICENSE INSTALLED" : "LICENSE KEY IS NOT VALID FOR THIS PC";
            return info;
        }

        /// <summary>
        /// Empty when the audio library the start needs loads (beside the program or from the
        /// embedded copy); otherwise a message naming what is missing.
        /// </summary>
        public static string VerifyRuntimeShape()
        {
            try { return LoadAudioLibrary() == null ? "NAudio is missing." : string.Empty; }
            catch (Exception ex) { return "NAudio could not be loaded: " + ex.Message; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string LoadAudioLibrary()
        {
            return typeof(NAudio.Wave.WaveFormat).Assembly.FullName;
        }
    }
}
