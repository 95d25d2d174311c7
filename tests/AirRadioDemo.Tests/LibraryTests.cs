/*
 * Calls the import, library store, auto cue and licence services directly, each test in a fresh
 * temp folder, and checks both their results and what they leave unchanged. WriteWav writes WAV
 * files with chosen spans of silence and tone, so durations and cue points are known in advance.
 * The store tests save asynchronously, wait for the pending saves, then load the file back. The
 * licence test deletes the key file in the app folder, whatever its outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using AirRadioDemo.Models;
using AirRadioDemo.Services;
using Xunit;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// The import, library file, auto cue and licence services, used the way MainForm uses them.
    /// Every test works in its own temp folder, removed afterwards.
    /// </summary>
    public class LibraryTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "airradio-tests-" + Guid.NewGuid().ToString("N"));

        public LibraryTests() { Directory.CreateDirectory(folder); }

        /// <summary>
        /// IO errors during deletion are swallowed, so cleanup cannot fail a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        // MusicImportService

        [Fact]
        public void NormalizePathGivesOneKeyPerFileAndEmptyForNull()
        {
            // The two paths differ only by x/../x, so their normalised forms must be equal,
            // ignoring case.
            string plain = Path.Combine(folder, "x", "a.wav");
            string roundabout = Path.Combine(folder, "x", "..", "x", "a.wav");
            Assert.Equal(MusicImportService.NormalizePath(plain), MusicImportService.NormalizePath(roundabout), StringComparer.OrdinalIgnoreCase);
            // Null gives an empty string rather than throwing.
            Assert.Equal("", MusicImportService.NormalizePath(null));
        }

        [Fact]
        public void ImportFolderSkipsKnownFilesKeepsTheCapAndLeavesTheLibraryAlone()
        {
            string[] files = new[] { "A - One.wav", "B - Two.wav", "C - Three.wav" }.Select(name => Path.Combine(folder, name)).ToArray();
            foreach (string file in files) WriteWav(file, 8000, 1, 0, 0);
            // The text file is never imported: only One and Three come back.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not audio");
            // B is known under a path containing "./", so matching it against the file on disk
            // depends on normalisation.
            Song known = new Song { Id = 7, FileName = Path.Combine(folder, ".", "B - Two.wav") };
            List<Song> songs = new List<Song> { known };
            MusicImportService importer = new MusicImportService();

            // The third argument is the first Id to hand out and the fourth is the cap; a cap of 1
            // imports only the first new file.
            ImportResult capped = importer.ImportFolder(folder, songs, 8, 1);
            ImportResult all = importer.ImportFolder(folder, songs, 8, int.MaxValue);

            Assert.Equal(new[] { "One" }, capped.ImportedSongs.Select(song => song.Title));
            Assert.Equal(new[] { "One", "Three" }, all.ImportedSongs.Select(song => song.Title));
            // With no cap, One and Three get Ids 8 and 9, and B is skipped.
            Assert.Equal(new[] { 8, 9 }, all.ImportedSongs.Select(song => song.Id));
            // A cap of 0 imports nothing.
            Assert.Empty(importer.ImportFolder(folder, songs, 8, 0).ImportedSongs);
            // The caller's list still holds only the known song, and its path is left as written.
            Assert.Same(known, Assert.Single(songs));
            Assert.Equal(Path.Combine(folder, ".", "B - Two.wav"), known.FileName);
        }

        [Fact]
        public void CreateSongFromFileReadsArtistTitleAndDuration()
        {
            string file = Path.Combine(folder, "Artist - Title.wav");
            // The file is 65 s of silence with no tone, so its duration reads 01:05 (65 s = 1 min
            // 5 s).
            WriteWav(file, 8000, 65, 0, 0);
            Song song = MusicImportService.CreateSongFromFile(file, 3);
            Assert.Equal(3, song.Id);
            Assert.Equal("Artist", song.Artist);
            Assert.Equal("Title", song.Title);
            Assert.Equal("01:05", song.Duration);
            // A newly created song is not yet marked as cue scanned.
            Assert.False(song.AutoCueScanned);
        }

        // LibraryStore

        [Fact]
        public void SavedLibraryLoadsBackWithCategoriesOnceAndTheQueueAsCopied()
        {
            string path = Path.Combine(folder, "AirRadioLibrary.xml");
            LibraryStore store = new LibraryStore(path);
            Assert.False(store.Exists());
            List<string> categories = new List<string> { "POP", "ROCK", "NOW" };
            store.SaveAsync(new LibraryState { Songs = new List<Song> { new Song { Id = 1, Title = "One" } }, Categories = categories, StartupMode = "MANUAL" });
            // LATER is added after SaveAsync, so it must not reach the file; the categories in
            // effect are those at the time of the save.
            categories.Add("LATER");
            BindingList<PlaylistTrack> queue = new BindingList<PlaylistTrack> { new PlaylistTrack { Position = 1, Title = "Queued" } };
            store.SavePlaylistAsync(queue);
            // Likewise, this track is added after SavePlaylistAsync, so the loaded playlist holds
            // only Queued.
            queue.Add(new PlaylistTrack { Position = 2, Title = "Added after the save" });
            // Waits up to 5000 ms for the background saves and must report that they finished.
            Assert.True(store.WaitForPendingSaves(5000));

            LibraryState loaded = store.Load();
            Assert.Equal(new[] { "POP", "ROCK", "NOW" }, loaded.Categories);
            Assert.Equal("One", Assert.Single(loaded.Songs).Title);
            Assert.Equal("Queued", Assert.Single(loaded.Playlist).Title);
            Assert.Equal("MANUAL", loaded.StartupMode);

            // Saving the loaded state again must not duplicate the categories, and no .tmp file
            // may be left beside the library file.
            store.SaveAsync(loaded);
            store.WaitForPendingSaves(5000);
            Assert.Equal(new[] { "POP", "ROCK", "NOW" }, new LibraryStore(path).Load().Categories);
            Assert.False(File.Exists(path + ".tmp"));
        }

        [Fact]
        public void LoadOfADamagedFileThrows()
        {
            string path = Path.Combine(folder, "AirRadioLibrary.xml");
            // The XML stops mid-element, so the file exists but Load must throw rather than return
            // part of the library.
            File.WriteAllText(path, "<?xml version=\"1.0\"?><LibraryState><Songs><Song><Id>1</Id>");
            LibraryStore store = new LibraryStore(path);
            Assert.True(store.Exists());
            Assert.ThrowsAny<Exception>(() => store.Load());
        }

        // AutoCueService

        [Fact]
        public void AutoCueFindsTheToneBetweenSilences()
        {
            string file = Path.Combine(folder, "tone.wav");
            // The file has 2 s of silence, 40 s of tone and a 3 s tail. The cue is expected near
            // 2000 ms and 42000 ms; the half-scale sine has RMS 0.5/√2 ≈ 0.354 and peak 0.5.
            WriteWav(file, 8000, 2, 40, 3);
            Song song = new Song { FileName = file, Duration = "00:45" };

            AutoCueResult result = new AutoCueService().Scan(song);

            Assert.True(result.Success, result.Message);
            Assert.InRange(result.CueStartMilliseconds, 1980, 2020);
            Assert.InRange(result.CueEndMilliseconds, 41980, 42020);
            // The total comes from the song's Duration of 00:45, which is 45000 ms.
            Assert.Equal(45000, result.TotalMilliseconds);
            Assert.InRange(result.AverageRms, 0.34, 0.37);
            Assert.InRange(result.PeakLevel, 0.49, 0.51);
            Assert.Contains("AUTO SCAN", result.Message);
            // Scan only reports its findings: the song's cue, duration and scanned flag are left
            // as they were.
            Assert.Equal(0, song.CueStartMilliseconds);
            Assert.Equal("00:45", song.Duration);
            Assert.False(song.AutoCueScanned);
        }

        [Fact]
        public void AutoCueReportsAMissingFileInTheResult()
        {
            // A missing file is reported as a failed result with a message, not as an exception.
            AutoCueResult result = new AutoCueService().Scan(new Song { FileName = Path.Combine(folder, "missing.wav") });
            Assert.False(result.Success);
            Assert.False(string.IsNullOrWhiteSpace(result.Message));
        }

        // Licence

        [Fact]
        public void TheLicenceRefusesAStoredKey()
        {
            string keyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuaraNo.license");
            try
            {
                // A saved key is refused: IsValid is false and the status text is not blank.
                RuntimeGateInfo info = RuntimeGateService.SaveGate("ANY-KEY");
                Assert.False(info.IsValid);
                Assert.False(string.IsNullOrWhiteSpace(info.Status));
            }
            finally
            {
                // The key file in the app base folder is deleted whether or not the assertions
                // pass.
                File.Delete(keyFile);
            }
        }

        /// <summary>
        /// A 16-bit mono PCM WAV: silence, then a 440 Hz sine at half scale, then silence, each
        /// given in seconds.
        /// </summary>
        private static void WriteWav(string path, int sampleRate, double leadSeconds, double toneSeconds, double tailSeconds)
        {
            // Sample counts are truncated to whole samples; at 8000 Hz, 2 s gives 16000 samples.
            int lead = (int)(leadSeconds * sampleRate), tone = (int)(toneSeconds * sampleRate), tail = (int)(tailSeconds * sampleRate);
            // Each 16-bit mono sample takes two bytes.
            int dataBytes = (lead + tone + tail) * 2;
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size counts everything after that field: 4 bytes for WAVE, 24 for the
                // fmt chunk, 8 for the data header, then the samples.
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + dataBytes); writer.Write("WAVE".ToCharArray());
                // The fmt chunk is 16 bytes long; format 1 is PCM, with one channel.
                writer.Write("fmt ".ToCharArray()); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
                // For one 16-bit channel, the byte rate is rate × 2 and the block align is 2.
                writer.Write(sampleRate); writer.Write(sampleRate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write("data".ToCharArray()); writer.Write(dataBytes);
                for (int i = 0; i < lead; i++) writer.Write((short)0);
                // An amplitude of 16384 is half of the 16-bit full scale of 32768.
                for (int i = 0; i < tone; i++) writer.Write((short)Math.Round(16384 * Math.Sin(2 * Math.PI * 440 * i / sampleRate)));
                for (int i = 0; i < tail; i++) writer.Write((short)0);
            }
        }
    }
}
