using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using AirRadioDemo.Models;

namespace AirRadioDemo.Services
{
    /// <summary>
    /// Keeps the whole LibraryState, playlist included, in one XML file written by XmlSerializer,
    /// so the backups and the staged restore, which copy that one file, stay self-contained.
    /// Saves run one after another off the calling thread; each writes a temp file beside the
    /// library and then replaces the library with it, so the file is never left half-written.
    /// </summary>
    internal sealed class LibraryStore
    {
        private const string SaveErrorLog = "AirRadio-save-error.log";
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(LibraryState));

        private readonly string path;
        private readonly object sync = new object();
        private Task pending = Task.FromResult(0);
        // The state last written (or read back for a playlist save). Touched only by the queued
        // saves, which run one at a time.
        private LibraryState current;

        public LibraryStore(string path)
        {
            this.path = path;
        }

        public bool Exists()
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Reads the file again on every call. A missing, unreadable or damaged file throws, so
        /// the caller can fall back to a backup.
        /// </summary>
        public LibraryState Load()
        {
            return Read();
        }

        /// <summary>
        /// Queues a write of the state. The lists are copied here, on the calling thread, so later
        /// edits to them do not change what is written; the items in them are shared.
        /// </summary>
        public Task SaveAsync(LibraryState state)
        {
            if (state == null) throw new ArgumentNullException("state");
            LibraryState snapshot = Copy(state);
            return Enqueue(() => Write(snapshot));
        }

        /// <summary>
        /// Copies the queue before returning, then queues a rewrite of the last known full state
        /// with only its playlist replaced. With no state saved yet the file is read first. With no
        /// file the playlist waits for the next full save, which carries it too; a damaged file is
        /// not overwritten (the failure is logged), so a backup can still replace it.
        /// </summary>
        public Task SavePlaylistAsync(IEnumerable<PlaylistTrack> queue)
        {
            List<PlaylistTrack> playlist = queue == null ? new List<PlaylistTrack>() : queue.ToList();
            return Enqueue(() =>
            {
                if (current == null && !Exists()) return;
                LibraryState basis = current ?? Read();
                LibraryState snapshot = Copy(basis);
                snapshot.Playlist = playlist;
                Write(snapshot);
            });
        }

        /// <summary>
        /// Blocks until every save queued so far is on disk or the timeout passes. True when they
        /// all finished in time.
        /// </summary>
        public bool WaitForPendingSaves(int timeoutMilliseconds)
        {
            Task last;
            lock (sync) last = pending;
            return last.Wait(Math.Max(0, timeoutMilliseconds));
        }

        private Task Enqueue(Action save)
        {
            lock (sync)
            {
                pending = pending.ContinueWith(previous => Run(save), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                return pending;
            }
        }

        /// <summary>
        /// A failed save is logged beside the library and does not stop the saves queued after it.
        /// </summary>
        private void Run(Action save)
        {
            try { save(); }
            catch (Exception ex)
            {
                try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), SaveErrorLog), ex.ToString()); }
                catch (Exception) { }
            }
        }

        private LibraryState Read()
        {
            LibraryState state;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                state = serializer.Deserialize(stream) as LibraryState;
            }
            if (state == null) throw new InvalidDataException("The library file holds no library: " + path);
            state.Categories = RemoveConstructorCategories(state.Categories);
            return state;
        }

        private void Write(LibraryState state)
        {
            string temp = path + ".tmp";
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.Serialize(stream, state);
                stream.Flush(true);
            }
            if (File.Exists(path))
            {
                try { File.Replace(temp, path, null); }
                catch (IOException)
                {
                    // Some file systems refuse Replace; an overwriting copy still never leaves the
                    // library without a complete file.
                    File.Copy(temp, path, true);
                    File.Delete(temp);
                }
            }
            else
            {
                File.Move(temp, path);
            }
            current = state;
        }

        /// <summary>
        /// LibraryState's constructor fills Categories with RadioCategories.All and XmlSerializer
        /// appends the saved entries to that list, so a loaded list starts with one copy of the
        /// defaults. Removing that leading copy gives the list exactly as saved. When nothing is
        /// left (no saved categories) the defaults stay, as for any element missing from the file.
        /// </summary>
        private static List<string> RemoveConstructorCategories(List<string> loaded)
        {
            string[] defaults = RadioCategories.All;
            if (loaded == null || loaded.Count <= defaults.Length) return loaded;
            for (int i = 0; i < defaults.Length; i++)
            {
                if (!string.Equals(loaded[i], defaults[i], StringComparison.Ordinal)) return loaded;
            }
            return loaded.Skip(defaults.Length).ToList();
        }

        /// <summary>
        /// A state with its own copy of every top-level list; items and settings objects are shared.
        /// </summary>
        private static LibraryState Copy(LibraryState state)
        {
            return new LibraryState
            {
                Songs = CopyList(state.Songs),
                Carts = CopyList(state.Carts),
                Playlist = CopyList(state.Playlist),
                History = CopyList(state.History),
                ScheduleRules = CopyList(state.ScheduleRules),
                Spots = CopyList(state.Spots),
                SpotSchedules = CopyList(state.SpotSchedules),
                ProgramLists = CopyList(state.ProgramLists),
                ProgramSchedules = CopyList(state.ProgramSchedules),
                Categories = CopyList(state.Categories),
                BroadcastSettings = state.BroadcastSettings,
                AutoDjSettings = state.AutoDjSettings,
                MonitorSettings = state.MonitorSettings,
                MicSettings = state.MicSettings,
                SafetySettings = state.SafetySettings,
                MixTimeSeconds = state.MixTimeSeconds,
                StartupMode = state.StartupMode,
                StationLogoPath = state.StationLogoPath,
                CommercialSpotMode = state.CommercialSpotMode,
                ButtonLanguage = state.ButtonLanguage,
                QuaraNoFormTheme = state.QuaraNoFormTheme,
                QuaraNoPic = state.QuaraNoPic
            };
        }

        private static List<T> CopyList<T>(List<T> list)
        {
            return list == null ? null : new List<T>(list);
        }
    }
}
