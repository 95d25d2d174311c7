using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AirRadioDemo.Models;
using NAudio.Wave;

namespace AirRadioDemo.Services
{
    /// <summary>
    /// Builds library songs from audio files. A song's artist and title come from its file name
    /// ("Artist - Title"), its duration from the audio where it decodes; cues stay at zero (full
    /// song) and the scan flags stay unset until a scan runs.
    /// </summary>
    public sealed class MusicImportService
    {
        private static readonly string[] SupportedExtensions = { ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".wma" };

        /// <summary>
        /// The full path with one separator style; blank or unusable input gives "".
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            string trimmed = path.Trim();
            try { return Path.GetFullPath(trimmed).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch (Exception) { return trimmed; }
        }

        public static bool IsSupportedAudioFile(string file)
        {
            if (string.IsNullOrWhiteSpace(file)) return false;
            string extension;
            try { extension = Path.GetExtension(file); }
            catch (ArgumentException) { return false; }
            return SupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        public static Song CreateSongFromFile(string file, int id)
        {
            string name = string.Empty;
            try { name = Path.GetFileNameWithoutExtension(file) ?? string.Empty; }
            catch (ArgumentException) { }
            string artist = string.Empty;
            string title = name.Trim();
            int separator = name.IndexOf(" - ", StringComparison.Ordinal);
            if (separator > 0)
            {
                artist = name.Substring(0, separator).Trim();
                title = name.Substring(separator + 3).Trim();
            }
            return new Song { Id = id, FileName = file, Artist = artist, Title = title, Category = "MUSIC", Rotation = string.Empty, Duration = ReadDuration(file), AutoCueStatus = string.Empty };
        }

        /// <summary>
        /// The supported files below the folder that the library does not hold yet, at most limit
        /// of them, with ids counting from nextId. The library itself is left unchanged.
        /// </summary>
        public ImportResult ImportFolder(string folder, IEnumerable<Song> songs, int nextId, int limit)
        {
            ImportResult result = new ImportResult();
            HashSet<string> known = new HashSet<string>((songs ?? Enumerable.Empty<Song>()).Where(song => song != null).Select(song => NormalizePath(song.FileName)), StringComparer.OrdinalIgnoreCase);
            // Sorted, so the ids and the cap follow the file names.
            foreach (string file in EnumerateAudioFiles(folder).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                result.ScannedFiles++;
                if (!known.Add(NormalizePath(file)) || result.ImportedSongs.Count >= limit)
                {
                    result.SkippedFiles.Add(file);
                    continue;
                }
                result.ImportedSongs.Add(CreateSongFromFile(file, nextId++));
            }
            return result;
        }

        /// <summary>
        /// Walks the folder tree breadth-first with an explicit queue, so deep nesting cannot
        /// overflow the call stack. Results are lazy: nothing is scanned until the caller
        /// enumerates.
        /// </summary>
        public static IEnumerable<string> EnumerateAudioFiles(string folder)
        {
            Queue<string> pending = new Queue<string>();
            pending.Enqueue(folder);
            while (pending.Count > 0)
            {
                string current = pending.Dequeue();
                string[] files = new string[0];
                string[] directories = new string[0];
                // A folder that cannot be read contributes no files and no subfolders, and the
                // walk carries on with the rest of the queue instead of failing the whole import.
                try
                {
                    // Both lists are read before either is used, so if reading the subfolders
                    // throws, the files already listed for this folder are still yielded.
                    files = Directory.GetFiles(current);
                    directories = Directory.GetDirectories(current);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                foreach (string directory in directories) pending.Enqueue(directory);
                foreach (string file in files)
                {
                    if (IsSupportedAudioFile(file)) yield return file;
                }
            }
        }

        /// <summary>
        /// "mm:ss" in total minutes, or "00:00" when the file does not decode.
        /// </summary>
        private static string ReadDuration(string file)
        {
            try
            {
                using (AudioFileReader reader = new AudioFileReader(file))
                {
                    TimeSpan length = reader.TotalTime;
                    return ((int)length.TotalMinutes).ToString("00") + ":" + length.Seconds.ToString("00");
                }
            }
            catch (Exception) { return "00:00"; }
        }
    }
}
