using System;
using System.Drawing;
using System.Windows.Forms;

namespace AirRadioDemo.Forms
{
    /// <summary>
    /// Asks what the library REMOVE button should remove. Choice is "Track" for the selected
    /// library songs or "Folder" for every song in the selected song's category (MainForm's
    /// RemoveSelectedCategory); it is set only together with DialogResult.OK.
    /// </summary>
    public sealed class RemoveChoiceForm : Form
    {
        public const string TrackChoice = "Track";
        public const string FolderChoice = "Folder";

        /// <summary>
        /// Null until one of the two remove buttons is pressed; CANCEL and closing the window
        /// leave it null.
        /// </summary>
        public string Choice { get; private set; }

        public RemoveChoiceForm()
        {
            Text = "REMOVE FROM LIBRARY";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 270);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            Controls.Add(new Label
            {
                Text = "What do you want to remove?",
                Left = 20,
                Top = 14,
                Width = 400,
                Height = 30,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = Theme.SectionFont,
                ForeColor = Theme.Accent
            });

            Button tracks = CreateButton("SELECTED TRACKS", 54, Theme.AccentOrange);
            tracks.Click += ChooseTracks;
            Controls.Add(tracks);

            Button category = CreateButton("WHOLE CATEGORY (FOLDER)", 104, Theme.Danger);
            category.Click += ChooseCategory;
            Controls.Add(category);

            Controls.Add(new Label
            {
                // Removing a category leaves decks and queue alone, unlike removing tracks, and
                // the files on disk are never deleted by either choice.
                Text = "The whole category is the category of the first selected song, or the category filter when nothing is selected. Files on disk are not deleted.",
                Left = 40,
                Top = 150,
                Width = 360,
                Height = 48,
                ForeColor = Theme.Muted
            });

            Button cancel = new Button
            {
                Text = "CANCEL",
                Left = 160,
                Top = 212,
                Width = 120,
                Height = 40,
                BackColor = Theme.PanelAlt,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = Theme.SectionFont,
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(cancel);
            CancelButton = cancel;
        }

        /// <summary>Click handler of SELECTED TRACKS.</summary>
        internal void ChooseTracks(object sender, EventArgs e)
        {
            Choice = TrackChoice;
            DialogResult = DialogResult.OK;
        }

        /// <summary>Click handler of WHOLE CATEGORY (FOLDER).</summary>
        internal void ChooseCategory(object sender, EventArgs e)
        {
            Choice = FolderChoice;
            DialogResult = DialogResult.OK;
        }

        private static Button CreateButton(string text, int top, Color color)
        {
            return new Button
            {
                Text = text,
                Left = 40,
                Top = top,
                Width = 360,
                Height = 40,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = Theme.SectionFont
            };
        }
    }
}
