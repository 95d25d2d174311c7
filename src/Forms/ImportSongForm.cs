/*
 * Shows a modal picker that lists the songs of one category at a time and returns the chosen song
 * through SelectedSong. The constructor copies the library into a list and fills the category
 * drop-down, then selects the first category, which triggers the first RefreshSongs. Each grid row
 * keeps its Song in Tag. AddClick, reached from the ADD FIRST button or a double-click, reads that
 * Tag from the current row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AirRadioDemo.Models;

namespace AirRadioDemo.Forms
{
    public sealed class ImportSongForm : Form
    {
        private readonly IList<Song> songs;
        private readonly ComboBox categoryBox;
        private readonly DataGridView grid;
        public Song SelectedSong { get; private set; }

        public ImportSongForm(IEnumerable<Song> library)
        {
            // Copies the library into a list so that each refresh filters the same fixed set of
            // songs. A null library gives an empty grid.
            songs = library == null ? new List<Song>() : library.ToList();

            Text = "IMPORT SONG";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 480);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, BackColor = Theme.Panel, Padding = new Padding(8) };
            top.Controls.Add(new Label { Text = "Category", Width = 72, Height = 24, ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft });
            categoryBox = new ComboBox { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
            categoryBox.Items.AddRange(RadioCategories.All);
            // The handler must be attached before the SelectedIndex assignment at the end of the
            // constructor, or the grid would start empty.
            categoryBox.SelectedIndexChanged += delegate { RefreshSongs(); };
            top.Controls.Add(categoryBox);
            Controls.Add(top);

            grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.ApplyGrid(grid);
            grid.MultiSelect = false;
            grid.Columns.Add("Artist", "ARTIST");
            grid.Columns.Add("Title", "TITLE");
            grid.Columns.Add("Category", "CATEGORY");
            // Double-clicking a cell does the same as ADD FIRST, including the message when no row
            // is current.
            grid.CellDoubleClick += delegate { AddClick(null, EventArgs.Empty); };
            Controls.Add(grid);
            // The Fill grid is docked last, inside the space the top and bottom bars leave.
            grid.BringToFront();

            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.Panel, Padding = new Padding(8) };
            Button add = new Button { Text = "ADD FIRST", Width = 105, Height = 32, BackColor = Theme.AccentGreen, ForeColor = Color.White };
            add.Click += AddClick;
            // Because the button's DialogResult is Cancel, clicking it closes the modal form
            // without a handler.
            Button cancel = new Button { Text = "CANCEL", Width = 90, Height = 32, BackColor = Theme.Danger, ForeColor = Color.White, DialogResult = DialogResult.Cancel };
            bottom.Controls.Add(add);
            bottom.Controls.Add(cancel);
            Controls.Add(bottom);

            // This selection fires the first RefreshSongs. It needs RadioCategories.All to have at
            // least one entry, because selecting index 0 in an empty list throws.
            categoryBox.SelectedIndex = 0;
        }

        private void RefreshSongs()
        {
            // The grid is rebuilt from scratch on every category change, so it only ever holds
            // songs of the selected category.
            grid.Rows.Clear();
            // Songs are matched through RadioCategories.Same rather than plain string equality,
            // then sorted by artist and, for the same artist, by title.
            foreach (Song song in songs.Where(song => RadioCategories.Same(song.Category, categoryBox.Text)).OrderBy(song => song.Artist).ThenBy(song => song.Title))
            {
                int index = grid.Rows.Add(song.Artist, song.Title, song.Category);
                // The Tag links the row back to its Song object. AddClick relies on it, because
                // the visible cells hold only text.
                grid.Rows[index].Tag = song;
            }
        }

        private void AddClick(object sender, EventArgs e)
        {
            // CurrentRow is null when the filtered grid is empty. A row whose Tag is not a Song
            // also gives null, and both cases keep the dialog open.
            SelectedSong = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as Song;
            if (SelectedSong == null)
            {
                MessageBox.Show(this, "Select a song first.", "IMPORT SONG", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult = DialogResult.OK;
        }
    }
}
