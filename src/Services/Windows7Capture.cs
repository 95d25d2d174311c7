/*
 * Rewrites an encoder configuration text so it records from a Stereo Mix input found through
 * PortAudio. Configure calls Enumerate, which loads the PortAudio library from the given folder,
 * lists input-capable devices with host API name and default rate, then unloads it. Choose scores
 * those devices and throws when none qualifies. The winner's number, name and rate are spliced
 * into the config by literal string replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AirRadioDemo.Services
{
    // Windows 7 encoder input selector: picks a Stereo Mix recording device and
    // excludes the Breakaway and virtual cable inputs.
    internal static class Windows7Capture
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, int flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr library, string name);
        [DllImport("kernel32.dll")] static extern bool FreeLibrary(IntPtr library);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int PaInt();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr PaPointer(int index);
        /// <summary>
        /// Mirrors PortAudio's device info struct field for field; PtrToStructure reads fields in
        /// declaration order, so reordering or removing one would misread every value after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct DeviceInfo { public int Version; public IntPtr Name; public int HostApi; public int Inputs, Outputs; public double LowInput, LowOutput, HighInput, HighOutput, DefaultRate; }
        [StructLayout(LayoutKind.Sequential)] struct HostInfo { public int Version; public int Type; public IntPtr Name; public int Count, DefaultInput, DefaultOutput; }
        internal sealed class Device
        {
            internal int ButtIndex;
            internal string Name;
            internal string Host;
            internal double Rate;
        }

        internal static Device Choose(IEnumerable<Device> devices)
        {
            Device selected = null;
            int bestScore = -1;
            foreach (Device device in devices)
            {
                string name = (device.Name ?? "").ToLowerInvariant();
                bool mix = name.Contains("stereo mix") || name.Contains("στερεοφων") || name.Contains("stereomix") || name.Contains("what u hear");
                // A name must contain a mix keyword and neither excluded word, so "CABLE Stereo
                // Mix" is skipped despite matching.
                if (!mix || name.Contains("breakaway") || name.Contains("cable")) continue;
                int score = (name.Contains("realtek") ? 100 : 0) + (device.Host == "MME" ? 10 : 0);
                // Strict comparison keeps the first device on ties; Realtek on MME scores 110 and
                // beats Realtek on another host at 100, while a non-Realtek MME mix scores only
                // 10.
                if (score > bestScore) { selected = device; bestScore = score; }
            }
            if (selected == null) throw new InvalidOperationException("Enable Stereo Mix (Realtek) in Windows Recording devices. The encoder will not use the unprocessed Breakaway input.");
            return selected;
        }

        internal static string Configure(string config, string runtimeFolder)
        {
            Device selected = Choose(Enumerate(runtimeFolder));
            // Any default rate other than exactly 48000, such as 96000, becomes 44100.
            int rate = selected.Rate == 48000 ? 48000 : 44100;
            // Carriage returns and newlines are stripped from the name so it stays one config
            // entry.
            string patch = "device = " + selected.ButtIndex + "\ndevice2 = -1\ndev_remember = 0\ndev_name = " + selected.Name.Replace("\r", "").Replace("\n", "") + "\n";
            // Each Replace matches literal text: if the config has CRLF after [audio] or lacks a
            // key, that part of the config is left unchanged.
            return config.Replace("[audio]\n", "[audio]\n" + patch).Replace("samplerate = 44100", "samplerate = " + rate)
                .Replace("connect_at_startup = 1", "connect_at_startup = 1\nforce_reconnecting = 1\nreconnect_delay = 5");
        }

        static List<Device> Enumerate(string root)
        {
            IntPtr library = LoadLibraryEx(Path.Combine(root, "libportaudio-2.dll"), IntPtr.Zero, 0x0008);
            if (library == IntPtr.Zero) throw new InvalidOperationException("The Windows 7 encoder audio library could not be loaded.");
            var initialize = Function<PaInt>(library, "Pa_Initialize");
            var terminate = Function<PaInt>(library, "Pa_Terminate");
            try
            {
                if (initialize() != 0) throw new InvalidOperationException("PortAudio could not enumerate recording devices.");
                var count = Function<PaInt>(library, "Pa_GetDeviceCount");
                Function<PaInt>(library, "Pa_GetDefaultInputDevice");
                var info = Function<PaPointer>(library, "Pa_GetDeviceInfo");
                var host = Function<PaPointer>(library, "Pa_GetHostApiInfo");
                var devices = new List<Device>();
                int buttIndex = 1;
                // PortAudio devices 0 (output only), 1 and 2 (inputs) become ButtIndex 1 and 2,
                // since only input devices advance the counter.
                for (int i = 0; i < count(); i++)
                {
                    IntPtr p = info(i);
                    if (p == IntPtr.Zero) continue;
                    var d = (DeviceInfo)Marshal.PtrToStructure(p, typeof(DeviceInfo));
                    if (d.Inputs <= 0) continue;
                    var h = (HostInfo)Marshal.PtrToStructure(host(d.HostApi), typeof(HostInfo));
                    devices.Add(new Device { ButtIndex = buttIndex++, Name = ReadName(d.Name), Host = ReadName(h.Name), Rate = d.DefaultRate });
                }
                return devices;
            }
            finally
            {
                // Runs after success or failure, so PortAudio is terminated and the library
                // released before returning or throwing.
                terminate();
                FreeLibrary(library);
            }
        }

        static string ReadName(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) return "";
            // Counts bytes up to the terminating zero, capped at 4096.
            int length = 0;
            while (Marshal.ReadByte(pointer, length) != 0 && length < 4096) length++;
            var bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            try
            {
                // The strict decoder throws on invalid UTF-8, so such names fall back to the
                // system default code page.
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            catch
            {
                return Encoding.Default.GetString(bytes);
            }
        }

        static T Function<T>(IntPtr library, string name) where T : class
        {
            // The cast through object is needed because T is only constrained to class, not to
            // Delegate.
            return (T)(object)Marshal.GetDelegateForFunctionPointer(GetProcAddress(library, name), typeof(T));
        }
    }
}
