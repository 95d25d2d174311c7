// TEMPORARY: removed when the real classes arrive.
using System.Collections.Generic;
using AirRadioDemo.Models;
namespace AirRadioDemo.Services
{
    internal sealed class LibraryStore
    {
        public LibraryStore(string path) { }
        public bool Exists() { return false; }
        public LibraryState Load() { return new LibraryState(); }
        public void SaveAsync(LibraryState state) { }
        public void SavePlaylistAsync(IEnumerable<PlaylistTrack> queue) { }
        public void WaitForPendingSaves(int timeoutMilliseconds) { }
    }
    internal sealed class AutoCueService
    {
        public AutoCueResult Scan(Song song) { return new AutoCueResult(); }
    }
}
