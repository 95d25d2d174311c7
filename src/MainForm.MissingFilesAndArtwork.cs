/*
 * Finds library songs and spots whose audio files cannot be found, and places loaded artwork on
 * deck A or B. Both finders are lazy iterators, so the `songs` or `spots` collection is read only
 * as the caller enumerates. Show drops an image whose request number is no longer the deck's
 * current one, so a slow lookup cannot replace newer artwork.
 */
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
        /// Skips null entries and songs whose category normalizes to SPOTS, so spot files are
        /// reported only by SpotsWithMissingFiles. A null `songs` field yields an empty sequence.
        /// </summary>
        private IEnumerable<Song> SongsWithMissingFiles()
        {
            if (songs == null) yield break;
            foreach (Song song in songs)
            {
                if (song == null || RadioCategories.IsSpots(song.Category) || SafeFileExists(song.FileName)) continue;
                yield return song;
            }
        }

        /// <summary>
        /// Yields each non-null spot for which SafeFileExists returns false. A null `spots` field
        /// gives an empty sequence.
        /// </summary>
        private IEnumerable<SpotItem> SpotsWithMissingFiles()
        {
            if (spots == null) yield break;
            foreach (SpotItem spot in spots)
            {
                if (spot == null || SafeFileExists(spot.FileName)) continue;
                yield return spot;
            }
        }

        private sealed partial class ArtworkLookup
        {
            internal sealed partial class FoundArtwork
            {
                /// <summary>
                /// A stale request or a missing box disposes the image, because nothing else will
                /// own it. Otherwise the new image is assigned before the previous logo is
                /// disposed, so the box never holds a disposed image.
                /// </summary>
                public void Show()
                {
                    bool deckB = string.Equals(lookup.deck, "B", StringComparison.OrdinalIgnoreCase);
                    int currentRequest = deckB ? lookup.form.deckArtworkRequestB : lookup.form.deckArtworkRequestA;
                    LogoBox box = deckB ? lookup.form.deckArtworkB : lookup.form.deckArtworkA;
                    if (lookup.request != currentRequest || box == null)
                    {
                        if (image != null) image.Dispose();
                        return;
                    }
                    if (image == null) return;
                    Image previous = box.Logo;
                    box.Logo = image;
                    box.AccessibleDescription = source;
                    box.Invalidate();
                    if (previous != null) previous.Dispose();
                }
            }
        }
    }
}
