/*
 * License dialog that shows this machine's code, accepts a license key and reports the stored
 * license state through RuntimeGateService. On opening it loads the saved gate and fills in the
 * machine code. It shows the stored key only when the saved gate is valid. INSERT LICENSE passes
 * the typed key to SaveGate and shows the returned status in the label and in a message box.
 * LicenseChanged tells the caller whether the last attempt succeeded. CLOSE always returns OK, so
 * callers must check LicenseChanged rather than the dialog result.
 */
using System.Drawing;
using System.Windows.Forms;
using AirRadioDemo.Services;

namespace AirRadioDemo.Forms
{
    internal sealed class LicenseSettingsForm : Form
    {
        private readonly TextBox pc;
        private readonly TextBox key;
        private readonly Label status;
        /// <summary>
        /// Reflects only the most recent INSERT attempt. A valid save followed by a rejected one
        /// leaves it false.
        /// </summary>
        public bool LicenseChanged { get; private set; }

        public LicenseSettingsForm()
        {
            Text = "QUARANO PRO - LICENSE";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 340);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;

            Controls.Add(new Label
            {
                Text = "LICENSE",
                Left = 20,
                Top = 16,
                Width = 520,
                Height = 36,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold),
                ForeColor = Theme.Accent
            });

            Button find = Btn("FIND MY PC ID", 24, 82, Theme.Accent);
            Controls.Add(find);
            pc = new TextBox
            {
                Left = 192,
                Top = 86,
                Width = 340,
                ReadOnly = true,
                BackColor = Theme.PanelAlt,
                ForeColor = Theme.Text
            };
            Controls.Add(pc);
            // Re-reads the machine code, then selects and focuses it so it can be copied straight
            // from the read-only box.
            find.Click += delegate
            {
                pc.Text = RuntimeGateService.GetMachineCode();
                pc.SelectAll();
                pc.Focus();
            };

            Button insert = Btn("INSERT LICENSE", 24, 138, Theme.AccentGreen);
            Controls.Add(insert);
            key = new TextBox
            {
                Left = 192,
                Top = 142,
                Width = 340,
                BackColor = Color.White,
                ForeColor = Color.Black
            };
            Controls.Add(key);

            status = new Label
            {
                Left = 24,
                Top = 196,
                Width = 508,
                Height = 42,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = Theme.SectionFont
            };
            Controls.Add(status);

            Button close = Btn("CLOSE", 206, 270, Theme.PanelAlt);
            close.Click += delegate { DialogResult = DialogResult.OK; };
            Controls.Add(close);

            insert.Click += delegate
            {
                RuntimeGateInfo info = RuntimeGateService.SaveGate(key.Text);
                status.Text = info.Status;
                // Green marks a valid license and orange any other status. The same colouring is
                // applied when the form opens.
                status.ForeColor = info.IsValid ? Color.LightGreen : Theme.AccentOrange;
                LicenseChanged = info.IsValid;
                MessageBox.Show(this, info.IsValid ? "LICENSE OK" : info.Status, "QUARANO LICENSE");
            };

            RuntimeGateInfo current = RuntimeGateService.LoadGate();
            pc.Text = RuntimeGateService.GetMachineCode();
            // When the stored license is invalid or missing, the key box stays empty instead of
            // showing the rejected key.
            key.Text = current.IsValid ? current.LicenseKey : "";
            status.Text = current.Status;
            status.ForeColor = current.IsValid ? Color.LightGreen : Theme.AccentOrange;
        }

        /// <summary>
        /// All action buttons share one width and height. CLOSE at left 206 with width 148 sits
        /// centred in the 560-wide client area (206 + 74 = 280).
        /// </summary>
        private Button Btn(string text, int left, int top, Color color)
        {
            return new Button
            {
                Text = text,
                Left = left,
                Top = top,
                Width = 148,
                Height = 36,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = Theme.SectionFont
            };
        }
    }
}
