/*
 * Collects encoder server settings for live streaming, writes them into the settings object it was
 * given, and starts the stream through EmbeddedButtRuntime.Start. The constructor fills each input
 * from the stored values, using defaults for blanks and for numbers that are zero or below. The
 * START LIVE handler validates the inputs and copies them back. It closes with OK only when Start
 * returns without throwing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AirRadioDemo.Models;

namespace AirRadioDemo.Forms
{
    public sealed class LiveStreamingForm : Form
    {
        private readonly ComboBox serverType;
        private readonly TextBox host;
        private readonly NumericUpDown port;
        private readonly TextBox user;
        private readonly TextBox password;
        private readonly TextBox mount;
        private readonly NumericUpDown bitrate;

        /// <summary>
        /// The same object passed to the constructor, edited in place by StartLive, or a new
        /// default when null was passed.
        /// </summary>
        public BroadcastSettings Settings { get; private set; }

        public LiveStreamingForm(BroadcastSettings settings)
        {
            Settings = settings ?? BroadcastSettings.Default();

            Text = "QUARANO - LIVE STREAMING";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(620, 500);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;

            // Row 0 holds the spanning title, rows 1 to 7 the inputs and row 8 the buttons.
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 10,
                Padding = new Padding(20),
                BackColor = Theme.Window
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(table);

            Label title = new Label
            {
                Text = "📡  LIVE STREAMING",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Accent,
                Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold)
            };
            table.Controls.Add(title, 0, 0);
            table.SetColumnSpan(title, 2);
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

            serverType = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Theme.PanelAlt,
                ForeColor = Theme.Text
            };
            serverType.Items.AddRange(new object[] { "ICECAST", "SHOUTCAST" });
            // A stored type other than the two listed entries leaves nothing selected, and
            // StartLive then saves ICECAST.
            serverType.SelectedItem = String.IsNullOrWhiteSpace(Settings.EncoderType) ? "ICECAST" : Settings.EncoderType;

            host = Box(Settings.EncoderHost);
            // Stored values of zero or below fall back to port 8000 and bitrate 128; other values
            // are clamped into range by Number.
            port = Number(Settings.EncoderPort <= 0 ? 8000 : Settings.EncoderPort, 1, 65535);
            user = Box(String.IsNullOrWhiteSpace(Settings.EncoderUser) ? "source" : Settings.EncoderUser);
            password = Box(Settings.EncoderPassword);
            // Masks the password only on screen; it is saved as typed.
            password.UseSystemPasswordChar = true;
            mount = Box(String.IsNullOrWhiteSpace(Settings.EncoderMount) ? "/stream" : Settings.EncoderMount);
            bitrate = Number(Settings.EncoderBitrate <= 0 ? 128 : Settings.EncoderBitrate, 32, 320);

            AddRow(table, "SERVER TYPE", serverType, 1);
            AddRow(table, "SERVER / HOST", host, 2);
            AddRow(table, "PORT", port, 3);
            AddRow(table, "USER", user, 4);
            AddRow(table, "PASSWORD", password, 5);
            AddRow(table, "MOUNT / STREAM ID", mount, 6);
            AddRow(table, "MP3 BITRATE", bitrate, 7);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                BackColor = Theme.Window
            };

            Button start = Button("START LIVE", Theme.AccentGreen, 130);
            start.Click += StartLive;

            Button cancel = Button("CANCEL", Theme.Danger, 100);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };

            buttons.Controls.Add(start);
            buttons.Controls.Add(cancel);
            table.Controls.Add(buttons, 0, 8);
            table.SetColumnSpan(buttons, 2);
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
        }

        private static TextBox Box(string value)
        {
            return new TextBox
            {
                Dock = DockStyle.Fill,
                Text = value ?? String.Empty,
                BackColor = Theme.PanelAlt,
                ForeColor = Theme.Text
            };
        }

        /// <summary>
        /// Minimum and Maximum are assigned before Value, and the value is clamped first, because
        /// NumericUpDown throws when Value falls outside its range. With the default maximum of
        /// 100, a port of 8000 would fail. For example, a port of 70000 becomes 65535.
        /// </summary>
        private static NumericUpDown Number(int value, int min, int max)
        {
            return new NumericUpDown
            {
                Dock = DockStyle.Left,
                Width = 140,
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, value)),
                BackColor = Theme.PanelAlt,
                ForeColor = Theme.Text
            };
        }

        /// <summary>
        /// Appends a 43 pixel RowStyle per call, so calls must come in row order after the title
        /// row's style.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, string label, Control control, int row)
        {
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
            table.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.Muted,
                Font = Theme.SectionFont
            }, 0, row);
            table.Controls.Add(control, 1, row);
        }

        private static Button Button(string text, Color color, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 38,
                Margin = new Padding(6),
                FlatStyle = FlatStyle.Flat,
                BackColor = color,
                ForeColor = Color.White,
                Font = Theme.SectionFont
            };
        }

        /// <summary>
        /// Host and password must not be blank; otherwise a warning is shown and nothing changes.
        /// The inputs are then written into Settings before starting, so the caller's object holds
        /// the new values even if Start throws. Host, user and mount are trimmed, while the
        /// password is kept exactly as typed.
        /// </summary>
        private void StartLive(object sender, EventArgs e)
        {
            if (String.IsNullOrWhiteSpace(host.Text) || String.IsNullOrWhiteSpace(password.Text))
            {
                MessageBox.Show(this, "Συμπλήρωσε SERVER/HOST και PASSWORD.", "LIVE STREAMING", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Settings.EncoderType = serverType.SelectedItem == null ? "ICECAST" : serverType.SelectedItem.ToString();
            Settings.EncoderHost = host.Text.Trim();
            Settings.EncoderPort = (int)port.Value;
            Settings.EncoderUser = user.Text.Trim();
            Settings.EncoderPassword = password.Text;
            Settings.EncoderMount = mount.Text.Trim();
            Settings.EncoderBitrate = (int)bitrate.Value;

            try
            {
                // On success the dialog closes with OK; on any exception it stays open and shows
                // the exception's message.
                EmbeddedButtRuntime.Start(Settings);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Το LIVE STREAMING δεν ξεκίνησε.\r\n\r\n" + ex.Message, "LIVE STREAMING", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
