/*
 * A modal picker that lets the user search songs by artist or title and return one of them. The
 * constructor takes a snapshot of the non-null songs, and each change to the search box rebuilds
 * the list from that snapshot through RefreshResults. Double-clicking the list or pressing the
 * scan button calls AcceptSelection, which stores the highlighted song in SelectedSong and closes
 * with OK. Cancel closes through the button's DialogResult and leaves SelectedSong null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AirRadioDemo.Models;

namespace AirRadioDemo.Forms
{
    public sealed class TrackAutoCueSelectionForm : Form
    {
        private readonly List<Song> songs;
        private readonly TextBox search;
        private readonly ListBox results;
        public Song SelectedSong { get; private set; }

        public TrackAutoCueSelectionForm(IEnumerable<Song> source)
        {
            // The list is copied once, so later changes to the source do not appear, and a null
            // source gives an empty list.
            songs = (source ?? Enumerable.Empty<Song>()).Where(song => song != null).ToList();
            Text = "AUTO SCAN START/END TRACK";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(620, 430);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            Controls.Add(new Label { Text = "Search artist or title", Left = 20, Top = 18, Width = 580, Height = 26, ForeColor = Theme.Accent, Font = Theme.SectionFont });
            search = new TextBox { Left = 20, Top = 48, Width = 580, Height = 28 };
            search.TextChanged += delegate { RefreshResults(); };
            Controls.Add(search);

            results = new ListBox { Left = 20, Top = 86, Width = 580, Height = 270, BackColor = Theme.PanelAlt, ForeColor = Theme.Text, Font = new Font("Segoe UI", 10F) };
            results.DoubleClick += delegate { AcceptSelection(); };
            Controls.Add(results);

            Button ok = new Button { Text = "SCAN SELECTED TRACK", Left = 278, Top = 372, Width = 200, Height = 40, BackColor = Theme.AccentGreen, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            ok.Click += delegate { AcceptSelection(); };
            Controls.Add(ok);

            Button cancel = new Button { Text = "CANCEL", Left = 488, Top = 372, Width = 112, Height = 40, BackColor = Theme.PanelAlt, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            // With an empty query every song matches, so the dialog opens showing the first songs
            // in source order.
            RefreshResults();
        }

        private void RefreshResults()
        {
            // Both the query and the song fields are lowercased, so matching ignores case; typing
            // "BEAT" finds the title "Beat It".
            string query = (search.Text ?? string.Empty).Trim().ToLowerInvariant();
            results.BeginUpdate();
            results.Items.Clear();
            // Category is not searched. Take(500) caps the list, so 2,000 matches show only the
            // first 500 in snapshot order.
            foreach (Song song in songs.Where(song => query.Length == 0 || Safe(song.Artist).Contains(query) || Safe(song.Title).Contains(query)).Take(500))
                results.Items.Add(new SongChoice(song));
            results.EndUpdate();
            // Selecting the first row lets the scan button work without a click; an empty list
            // leaves nothing selected.
            if (results.Items.Count > 0) results.SelectedIndex = 0;
        }

        private void AcceptSelection()
        {
            SongChoice choice = results.SelectedItem as SongChoice;
            // With no selection the dialog stays open.
            if (choice == null) return;
            SelectedSong = choice.Song;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Null or whitespace-only fields become empty, so they never match a non-empty query.
        /// </summary>
        private static string Safe(string value) { return string.IsNullOrWhiteSpace(value) ? string.Empty : value.ToLowerInvariant(); }

        private sealed class SongChoice
        {
            public readonly Song Song;
            public SongChoice(Song song) { Song = song; }
            public override string ToString() { return (Song.Artist ?? "Unknown Artist") + "  -  " + (Song.Title ?? "Unknown Title") + "  [" + (Song.Category ?? string.Empty) + "]"; }
        }
    }
}
