/*
 * Opens a centred window that lists the scheduler's default clock template in a grid filling the
 * form, styled by `Theme`.
 */
using System.Drawing;
using System.Windows.Forms;
using AirRadioDemo.Services;

namespace AirRadioDemo.Forms
{
    public sealed class SchedulerForm : Form
    {
        public SchedulerForm(SchedulerService scheduler)
        {
            Text = "Clock Template";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(760, 520);
            BackColor = Theme.Window;
            Font = Theme.BodyFont;

            DataGridView grid = new DataGridView { Dock = DockStyle.Fill };
            Theme.ApplyGrid(grid);
            // The template is fetched and bound once, when the form is built.
            grid.DataSource = scheduler.GetDefaultClockTemplate();
            Controls.Add(grid);
        }
    }
}
