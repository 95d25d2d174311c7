/*
 * Defines the application's dark blue colour palette and four fonts as shared static values. It
 * also offers one helper that restyles a DataGridView as a read-only, single-row-selection list in
 * those colours. The fonts are single shared instances used by every caller, so disposing one
 * would break every control that uses it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AirRadioDemo
{
    internal static class Theme
    {
        /// <summary>
        /// Backgrounds run from Window (darkest) through Panel, PanelAlt and Grid; accents mark
        /// state such as selection (Accent) and faults (Danger).
        /// </summary>
        public static readonly Color Window = Color.FromArgb(8, 18, 33);
        public static readonly Color Panel = Color.FromArgb(13, 31, 55);
        public static readonly Color PanelAlt = Color.FromArgb(19, 43, 74);
        public static readonly Color Grid = Color.FromArgb(15, 35, 62);
        public static readonly Color Header = Color.FromArgb(28, 72, 119);
        public static readonly Color Accent = Color.FromArgb(46, 169, 223);
        public static readonly Color AccentGreen = Color.FromArgb(58, 185, 126);
        public static readonly Color AccentOrange = Color.FromArgb(238, 161, 64);
        public static readonly Color Danger = Color.FromArgb(224, 74, 74);
        public static readonly Color Text = Color.FromArgb(232, 242, 252);
        public static readonly Color Muted = Color.FromArgb(145, 170, 195);
        public static readonly Font TitleFont = new Font("Segoe UI Semibold", 13F, FontStyle.Bold);
        public static readonly Font SectionFont = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
        public static readonly Font BodyFont = new Font("Segoe UI", 9F, FontStyle.Regular);
        public static readonly Font MonoFont = new Font("Consolas", 12F, FontStyle.Bold);

        /// <summary>
        /// Also turns off row headers, user add/delete and multi-select, and stretches columns to
        /// fill the width. Header visual styles are switched off because otherwise the header
        /// colours set here are ignored.
        /// </summary>
        public static void ApplyGrid(DataGridView grid)
        {
            grid.BackgroundColor = Grid;
            grid.BorderStyle = BorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            // Grid line and alternating row colours are set inline rather than taken from the
            // palette above.
            grid.GridColor = Color.FromArgb(35, 67, 100);
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            grid.Font = BodyFont;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Header;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Text;
            grid.ColumnHeadersDefaultCellStyle.Font = SectionFont;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Header;
            grid.DefaultCellStyle.BackColor = Grid;
            grid.DefaultCellStyle.ForeColor = Text;
            grid.DefaultCellStyle.SelectionBackColor = Accent;
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            // Alternate rows are a slightly lighter blue than Grid, giving a striped list.
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(18, 40, 70);
        }
    }
}
