using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using AirRadioDemo.Forms;
using AirRadioDemo.Models;
using AirRadioDemo.Services;
using NAudio.Wave;

namespace AirRadioDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Walks the folder tree breadth-first with an explicit queue, so deep nesting cannot
        /// overflow the call stack. Results are lazy: nothing is scanned until the caller
        /// enumerates.
        /// </summary>
        private IEnumerable<string> EnumerateAudioFiles(string folder)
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
                    if (MusicImportService.IsSupportedAudioFile(file)) yield return file;
                }
            }
        }

        private IEnumerable<Song> SongsWithMissingFiles()
        {
            if (songs == null) yield break;
            foreach (Song song in songs)
            {
                // Spot-category songs are left out even when their file is gone.
                if (song == null || RadioCategories.IsSpots(song.Category) || SafeFileExists(song.FileName)) continue;
                yield return song;
            }
        }

        private IEnumerable<SpotItem> SpotsWithMissingFiles()
        {
            if (spots == null) yield break;
            foreach (SpotItem spot in spots)
            {
                if (spot == null || SafeFileExists(spot.FileName)) continue;
                yield return spot;
            }
        }

        private sealed partial class aw
        {
            internal sealed partial class ax
            {
                public void wl()
                {
                    // Deck names are matched case-insensitively; anything other than "B" is
                    // treated as deck A.
                    bool deckB = string.Equals(wk.deck, "B", StringComparison.OrdinalIgnoreCase);
                    int currentRequest = deckB ? wk.wi.deckArtworkRequestB : wk.wi.deckArtworkRequestA;
                    LogoBox box = deckB ? wk.wi.deckArtworkB : wk.wi.deckArtworkA;
                    // A newer artwork request for this deck has replaced this one, or the box is
                    // gone, so this image will never be shown and is disposed here.
                    if (wk.request != currentRequest || box == null)
                    {
                        if (image != null) image.Dispose();
                        return;
                    }
                    if (image == null) return;
                    Image previous = box.Logo;
                    box.Logo = image;
                    box.AccessibleDescription = source;
                    box.Invalidate();
                    // The old logo is disposed only after the box points at the new one, so the
                    // control never holds a disposed image.
                    if (previous != null) previous.Dispose();
                }
            }
        }
    }
}
