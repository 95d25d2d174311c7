/*
 * Finds cover art for a song on a thread-pool thread and passes it to a callback with a short
 * label naming its source. FindAsync first checks three lock-guarded collections: a memory cache
 * of images, a set of keys known to have no art, and a set of keys whose lookup is still running.
 * On a miss it tries the Windows shell thumbnail, then an APIC/PIC frame in an MP3's ID3v2 tag,
 * then a public-domain Wikimedia Commons image found by artist name, which is cached on disk per
 * artist. Callers get their own Bitmap and must dispose it, while the memory cache keeps a
 * separate copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using AirRadioDemo.Models;

namespace AirRadioDemo.Services
{
    internal static class ArtworkService
    {
        /// <summary>
        /// When 64 images are cached, the oldest inserted keys are evicted and their images
        /// disposed before a new one is stored.
        /// </summary>
        private const int CacheLimit = 64;
        /// <summary>
        /// Guards memoryCache, pending, unavailable and cacheOrder; the code touches them only
        /// inside lock(cacheLock).
        /// </summary>
        private static readonly object cacheLock = new object();
        /// <summary>
        /// Keys compare case-insensitively, so paths that differ only in letter case share one
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, Image> memoryCache =
            new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys whose lookup is running; a second request for such a key polls for the result
        /// instead of starting another lookup.
        /// </summary>
        private static readonly HashSet<string> pending =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys whose lookup found nothing; these are answered with null at once until the set is
        /// cleared at 512 entries.
        /// </summary>
        private static readonly HashSet<string> unavailable =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys in the order they were first stored; eviction is first-in first-out, not least
        /// recently used.
        /// </summary>
        private static readonly Queue<string> cacheOrder = new Queue<string>();

        /// <summary>
        /// PreserveSig makes GetImage return its HRESULT as an int, so a failure is a nonzero value
        /// rather than an exception.
        /// </summary>
        [ComImport]
        [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            [PreserveSig]
            int GetImage(NativeSize size, ShellImageFlags flags, out IntPtr bitmapHandle);
        }

        /// <summary>
        /// Fields are laid out in declaration order, width then height, to match the native size
        /// pair passed by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSize
        {
            public int Width;
            public int Height;
        }

        /// <summary>
        /// ThumbnailOnly asks for a real thumbnail rather than an icon, and BiggerSizeOk lets the
        /// shell return more than 400 pixels, which LimitImage later scales down.
        /// </summary>
        [Flags]
        private enum ShellImageFlags
        {
            BiggerSizeOk = 0x00000001,
            ThumbnailOnly = 0x00000008
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            IntPtr bindingContext,
            ref Guid iid,
            out IShellItemImageFactory factory);

        /// <summary>
        /// Frees the HBITMAP handed out by GetImage once its pixels have been copied into a managed
        /// Bitmap.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr objectHandle);

        /// <summary>
        /// Scales so the longer side is 400 while keeping the aspect ratio, then disposes the
        /// source, so callers must use the return value. Example: 1200x800 gives a scale of 1/3 and
        /// a 400x266 result. For 2000x3, the height 0.6 truncates to 0, and Math.Max raises it to
        /// 1.
        /// </summary>
        private static Image LimitImage(Image source)
        {
            if (source == null || Math.Max(source.Width, source.Height) <= 400)
            {
                return source;
            }

            double scale = 400.0 / Math.Max(source.Width, source.Height);
            Bitmap resized = new Bitmap(
                Math.Max(1, (int)(source.Width * scale)),
                Math.Max(1, (int)(source.Height * scale)));
            using (Graphics g = Graphics.FromImage(resized))
            {
                g.DrawImage(source, 0, 0, resized.Width, resized.Height);
            }
            source.Dispose();
            return resized;
        }

        /// <summary>
        /// Cache hits and known-missing keys invoke the callback on the caller's thread while
        /// cacheLock is held; other paths invoke it on a pool thread. A null image with an empty
        /// label means no art was found.
        /// </summary>
        public static void FindAsync(Song song, Action<Image, string> completed)
        {
            string key = CacheKey(song);
            lock (cacheLock)
            {
                Image cached;
                if (memoryCache.TryGetValue(key, out cached))
                {
                    // A copy is passed so the caller can dispose it without touching the cached
                    // instance.
                    if (completed != null) completed(new Bitmap(cached), "Prepared artwork");
                    return;
                }
                if (unavailable.Contains(key))
                {
                    if (completed != null) completed(null, string.Empty);
                    return;
                }
                if (pending.Contains(key))
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate
                    {
                        // Polls up to 25 times, 120 ms apart, about three seconds. If the running
                        // lookup takes longer, this caller gets null even though art may arrive
                        // later.
                        for (int i = 0; i < 25; i++)
                        {
                            System.Threading.Thread.Sleep(120);
                            lock (cacheLock)
                            {
                                Image ready;
                                if (memoryCache.TryGetValue(key, out ready))
                                {
                                    if (completed != null)
                                        completed(new Bitmap(ready), "Prepared artwork");
                                    return;
                                }
                                // The key has left pending without a cached image, so the lookup
                                // found nothing, and waiting ends with null.
                                if (!pending.Contains(key)) break;
                            }
                        }
                        if (completed != null) completed(null, string.Empty);
                    });
                    return;
                }
                // The key is added before the lock is released, so concurrent calls for the same
                // key wait instead of starting duplicate lookups.
                pending.Add(key);
            }

            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                Image image = null;
                string source = string.Empty;
                try
                {
                    // Each later source runs only when the earlier ones returned null.
                    image = ReadWindowsThumbnail(song == null ? null : song.FileName);
                    if (image != null) source = "Windows media artwork";
                    if (image == null)
                        image = ReadEmbeddedArtwork(song == null ? null : song.FileName);
                    if (image != null && string.IsNullOrEmpty(source))
                        source = "Embedded artwork";
                    // An exception from any source is caught below and leaves image null, so a
                    // network timeout ends with the key marked unavailable.
                    if (image == null && song != null && !string.IsNullOrWhiteSpace(song.Artist))
                        image = FindFreeCommonsArtwork(song.Artist, out source);
                }
                catch
                {
                }
                // Scaling happens outside the lock so slow image work does not block other
                // callers.
                image = LimitImage(image);

                lock (cacheLock)
                {
                    // Removing the key from pending and storing the image happen under one lock,
                    // so a polling waiter never sees the key gone before the image is cached.
                    pending.Remove(key);
                    if (image != null && !memoryCache.ContainsKey(key))
                    {
                        // Keys whose image is already gone are simply dequeued. Example: with 64
                        // entries, the first stored key is dequeued and disposed, which leaves 63
                        // and room for this one.
                        while (memoryCache.Count >= CacheLimit && cacheOrder.Count > 0)
                        {
                            string oldKey = cacheOrder.Dequeue();
                            Image old;
                            if (memoryCache.TryGetValue(oldKey, out old))
                            {
                                memoryCache.Remove(oldKey);
                                old.Dispose();
                            }
                        }
                        // The cache keeps its own copy because the original image goes to the
                        // callback.
                        memoryCache[key] = new Bitmap(image);
                        cacheOrder.Enqueue(key);
                    }
                    else if (image == null)
                    {
                        // The whole set is cleared at 512 entries, which bounds its size and gives
                        // every forgotten key another lookup.
                        if (unavailable.Count >= 512) unavailable.Clear();
                        unavailable.Add(key);
                    }
                }

                // The callback takes ownership of the image; when there is no callback, it is
                // disposed here.
                if (completed != null) completed(image, source);
                else if (image != null) image.Dispose();
            });
        }

        /// <summary>
        /// Warms the cache by discarding the caller copy; the cache keeps its own image.
        /// </summary>
        public static void Prefetch(Song song)
        {
            if (song == null) return;
            FindAsync(song, delegate(Image image, string unused)
            {
                if (image != null) image.Dispose();
            });
        }

        /// <summary>
        /// A null song maps to "empty" and null fields to empty strings. Example:
        /// "a.mp3|Artist|Title".
        /// </summary>
        private static string CacheKey(Song song)
        {
            if (song == null) return "empty";
            return (song.FileName ?? string.Empty) + "|" +
                   (song.Artist ?? string.Empty) + "|" +
                   (song.Title ?? string.Empty);
        }

        /// <summary>
        /// Returns null when the file is missing or any step fails; the finally block deletes the
        /// HBITMAP and releases the COM object on every path.
        /// </summary>
        private static Image ReadWindowsThumbnail(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            IShellItemImageFactory factory = null;
            IntPtr bitmap = IntPtr.Zero;
            try
            {
                Guid iid = typeof(IShellItemImageFactory).GUID;
                int hr = SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out factory);
                if (hr != 0 || factory == null) return null;
                NativeSize size = new NativeSize { Width = 400, Height = 400 };
                hr = factory.GetImage(
                    size,
                    ShellImageFlags.ThumbnailOnly | ShellImageFlags.BiggerSizeOk,
                    out bitmap);
                if (hr != 0 || bitmap == IntPtr.Zero) return null;
                // new Bitmap detaches the result from the temporary image before the finally block
                // deletes the handle.
                using (Image temp = Image.FromHbitmap(bitmap))
                {
                    return new Bitmap(temp);
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
                if (factory != null) Marshal.ReleaseComObject(factory);
            }
        }

        /// <summary>
        /// Reads only .mp3 files and walks the ID3v2 frames until the first picture frame yields
        /// image bytes. FileShare.ReadWrite lets the file open while another process has it open
        /// for writing.
        /// </summary>
        private static Image ReadEmbeddedArtwork(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            string extension = Path.GetExtension(path) ?? string.Empty;
            if (!extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                return null;

            using (FileStream file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BinaryReader reader = new BinaryReader(file))
            {
                byte[] header = reader.ReadBytes(10);
                // The header holds "ID3", a version byte, a revision byte, a flags byte and a
                // four-byte syncsafe size. The size excludes the 10 header bytes, so the tag end
                // is 10 + tagSize, clipped to the file length.
                if (header.Length != 10 || header[0] != 'I' || header[1] != 'D' || header[2] != '3')
                    return null;
                int version = header[3];
                int tagSize = SyncSafe(header, 6);
                long end = Math.Min(file.Length, 10L + tagSize);

                // Frame headers are 6 bytes in version 2 and 10 bytes otherwise; the loop stops
                // when a full header no longer fits before the tag end.
                while (file.Position + (version == 2 ? 6 : 10) <= end)
                {
                    string id;
                    int size;
                    if (version == 2)
                    {
                        id = Encoding.ASCII.GetString(reader.ReadBytes(3));
                        byte[] sizeBytes = reader.ReadBytes(3);
                        // Version 2 sizes are 24-bit big-endian. Example: bytes 00 01 00 give 256.
                        size = sizeBytes.Length == 3
                            ? (sizeBytes[0] << 16) | (sizeBytes[1] << 8) | sizeBytes[2]
                            : 0;
                    }
                    else
                    {
                        id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                        byte[] sizeBytes = reader.ReadBytes(4);
                        // Version 4 sizes are syncsafe, and version 3 sizes are plain 32-bit
                        // big-endian. Example: bytes 00 00 02 01 give 513 in version 3 and 257 in
                        // version 4.
                        size = sizeBytes.Length == 4
                            ? (version == 4
                                ? SyncSafe(sizeBytes, 0)
                                : (sizeBytes[0] << 24) | (sizeBytes[1] << 16) | (sizeBytes[2] << 8) | sizeBytes[3])
                            : 0;
                        // Skips the two frame flag bytes.
                        reader.ReadBytes(2);
                    }
                    // A zero size, usually the start of padding, or a frame running past the tag
                    // end stops the walk.
                    if (size <= 0 || file.Position + size > end) break;
                    byte[] frame = reader.ReadBytes(size);
                    if (id == "APIC" || id == "PIC")
                    {
                        byte[] imageBytes = ExtractPicture(frame, id == "PIC");
                        if (imageBytes != null)
                        {
                            using (MemoryStream memory = new MemoryStream(imageBytes))
                            using (Image temp = Image.FromStream(memory))
                            {
                                return new Bitmap(temp);
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The layout is an encoding byte, then a 3-char format (version 2) or a zero-terminated
        /// MIME string, then a picture-type byte, then a description ending in a terminator. The
        /// remaining bytes are the image. Encodings 1 and 2 are UTF-16, so their terminator is two
        /// zero bytes.
        /// </summary>
        private static byte[] ExtractPicture(byte[] data, bool version2)
        {
            if (data == null || data.Length < 8) return null;
            int encoding = data[0];
            // In version 2, position 4 is just past the encoding byte and the 3-byte format.
            int pos = version2 ? 4 : 1;
            if (!version2)
            {
                while (pos < data.Length && data[pos] != 0) pos++;
                pos++;
            }
            // Skips the picture-type byte.
            pos++;
            int terminatorBytes = encoding == 1 || encoding == 2 ? 2 : 1;
            // Steps one terminator width at a time and stops just past the first zero unit.
            // Example: with encoding 0 and description bytes 'A','B',0, pos ends right after the
            // 0.
            while (pos + terminatorBytes <= data.Length)
            {
                bool empty = data[pos] == 0 && (terminatorBytes == 1 || data[pos + 1] == 0);
                pos += terminatorBytes;
                if (empty) break;
            }
            // Nothing is left after the description, so there is no image.
            if (pos >= data.Length) return null;
            byte[] raw = new byte[data.Length - pos];
            Buffer.BlockCopy(data, pos, raw, 0, raw.Length);
            return raw;
        }

        /// <summary>
        /// Uses the artist's disk-cached file when it loads; otherwise it searches Commons
        /// (namespace 6 is files, 20 results, 400-pixel thumbnails with license metadata). The
        /// first result with a public-domain-style license that downloads is returned. Network and
        /// parse exceptions reach the caller.
        /// </summary>
        private static Image FindFreeCommonsArtwork(string artist, out string source)
        {
            source = string.Empty;
            string cache = CachePath(artist);
            if (File.Exists(cache))
            {
                try
                {
                    using (Image image = Image.FromFile(cache))
                    {
                        return new Bitmap(image);
                    }
                }
                catch
                {
                }
            }

            // This assignment sets the protocol process-wide for every later request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string terms = Uri.EscapeDataString(artist.Trim());
            string url = "https://commons.wikimedia.org/w/api.php?action=query&generator=search&gsrsearch=" + terms +
                "&gsrnamespace=6&gsrlimit=20&prop=imageinfo&iiprop=url%7Cextmetadata&iiurlwidth=400&format=xml";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "QUARANO/1.0.1PLUS (free artwork lookup)";
            request.Timeout = 4500;
            request.ReadWriteTimeout = 4500;
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, the document resolves no external DTDs or entities while
                // loading.
                doc.XmlResolver = null;
                doc.Load(stream);
                foreach (XmlNode page in doc.SelectNodes("//imageinfo/ii"))
                {
                    XmlNode licenseNode = page.SelectSingleNode("extmetadata/LicenseShortName");
                    string license = licenseNode == null || licenseNode.Attributes["value"] == null
                        ? string.Empty : licenseNode.Attributes["value"].Value;
                    if (!IsPublicDomainLicense(license)) continue;
                    // Uses the 400-pixel thumbnail URL when present and falls back to the full
                    // file URL.
                    XmlAttribute thumb = page.Attributes["thumburl"] ?? page.Attributes["url"];
                    if (thumb == null || string.IsNullOrWhiteSpace(thumb.Value)) continue;
                    Image image = DownloadImage(thumb.Value, cache);
                    if (image != null)
                    {
                        source = "Wikimedia Commons - " + license;
                        return image;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive match. Example: "cc0 1.0" and "Public domain" pass, "PD" passes only as
        /// the whole value, and "CC BY-SA 4.0" fails.
        /// </summary>
        private static bool IsPublicDomainLicense(string name)
        {
            string value = (name ?? string.Empty).Trim().ToUpperInvariant();
            return value.Contains("CC0") || value.Contains("PUBLIC DOMAIN") || value == "PD";
        }

        /// <summary>
        /// Buffers the whole response so the same bytes can be decoded and written to the disk
        /// cache. A failed cache write is ignored, but a failed decode throws.
        /// </summary>
        private static Image DownloadImage(string url, string cache)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "QUARANO/1.0.1PLUS (free artwork lookup)";
            request.Timeout = 4500;
            request.ReadWriteTimeout = 4500;
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                byte[] bytes = memory.ToArray();
                using (MemoryStream inputStream = new MemoryStream(bytes))
                using (Image image = Image.FromStream(inputStream))
                {
                    Image copy = new Bitmap(image);
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(cache));
                        File.WriteAllBytes(cache, bytes);
                    }
                    catch
                    {
                    }
                    return copy;
                }
            }
        }

        /// <summary>
        /// Invalid file-name characters become '_', and the name is cut to 80 characters. Example:
        /// "AC/DC" maps to AC_DC.img. Artists that match in their first 80 sanitized characters
        /// share one file.
        /// </summary>
        private static string CachePath(string artist)
        {
            string safe = artist ?? "unknown";
            foreach (char invalid in Path.GetInvalidFileNameChars()) safe = safe.Replace(invalid, '_');
            if (safe.Length > 80) safe = safe.Substring(0, 80);
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QUARANO",
                "ArtworkCache",
                safe + ".img");
        }

        /// <summary>
        /// Builds a 28-bit value from four 7-bit groups, ignoring each byte's high bit. Example: 00
        /// 00 02 01 gives 2*128 + 1 = 257.
        /// </summary>
        private static int SyncSafe(byte[] bytes, int offset)
        {
            return ((bytes[offset] & 0x7F) << 21) |
                   ((bytes[offset + 1] & 0x7F) << 14) |
                   ((bytes[offset + 2] & 0x7F) << 7) |
                   (bytes[offset + 3] & 0x7F);
        }
    }
}
