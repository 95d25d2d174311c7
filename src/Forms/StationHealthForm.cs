using System.Drawing;
using System.Windows.Forms;
using AirRadioDemo.Services;

namespace AirRadioDemo.Forms
{
    public sealed class StationHealthForm : Form
    {
        public StationHealthForm(HealthCheckResult result)
        {
            // A null result is shown as a failed check with one error, so the banner turns red
            // instead of green.
            result = result ?? new HealthCheckResult { Errors = 1, Report = "Health check failed." };
            Text = "STATION HEALTH CHECK"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(680, 560); BackColor = Theme.Window; ForeColor = Theme.Text; Font = Theme.BodyFont;
            // Severity order: any error shows red, otherwise any warning shows orange, otherwise
            // green.
            Color color = result.Errors > 0 ? Theme.Danger : result.Warnings > 0 ? Theme.AccentOrange : Theme.AccentGreen;
            Controls.Add(new Label { Text = result.Status, Dock = DockStyle.Top, Height = 58, TextAlign = ContentAlignment.MiddleCenter, BackColor = color, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold) });
            TextBox report = new TextBox { Text = result.Report, Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(10,29,49), ForeColor = Color.White, Font = new Font("Consolas", 10F), BorderStyle = BorderStyle.FixedSingle };
            // Dock order matters: controls dock in reverse add order, so the Fill text box is
            // brought to the front to dock last and fill only the space left by the top banner and
            // the bottom button.
            Controls.Add(report); report.BringToFront();
            Button close = new Button { Text = "CLOSE", Dock = DockStyle.Bottom, Height = 46, BackColor = Theme.PanelAlt, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            close.Click += delegate { Close(); }; Controls.Add(close);
        }
    }
}
