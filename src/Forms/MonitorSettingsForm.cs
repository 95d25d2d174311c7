/*
 * Shows a modal editor for the audio output settings: main and monitor devices, mix curve, auto
 * level and safety limiter. On SAVE it replaces Settings with a new MonitorSettings built from the
 * controls. When nothing is passed in, it falls back to MonitorSettings.Default() and to a single
 * Windows Default device with an empty Id. The device list is therefore never empty, and
 * devices[0] is always a usable fallback. SelectCurrentDevices turns the stored codes into
 * drop-down entries, and SaveClick turns the entries back into codes, writing underscores where
 * the display text has spaces. The audio engine is always saved as WINDOWS_SAFE, and the processor
 * fields pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AirRadioDemo.Audio;
using AirRadioDemo.Models;

namespace AirRadioDemo.Forms
{
    public sealed class MonitorSettingsForm : Form
    {
        private readonly ComboBox mainDeviceBox;
        private readonly ComboBox monitorDeviceBox;
        private readonly ComboBox audioEngineBox;
        private readonly ComboBox mixCurveBox;
        private readonly ComboBox autoLevelBox;
        private readonly CheckBox safetyLimiterBox;
        /// <summary>
        /// Backs both device drop-downs. The same instances go into each box, so
        /// SelectCurrentDevices can select an entry by passing the object found in this list.
        /// </summary>
        private readonly List<MonitorAudioDevice> devices;

        /// <summary>
        /// Until SAVE, this is the very object passed in, or the default, and not a copy. After a
        /// cancel it still refers to that object.
        /// </summary>
        public MonitorSettings Settings { get; private set; }

        public MonitorSettingsForm(MonitorSettings settings, IEnumerable<MonitorAudioDevice> availableDevices)
        {
            Settings = settings ?? MonitorSettings.Default();
            devices = availableDevices == null ? new List<MonitorAudioDevice>() : availableDevices.ToList();
            if (devices.Count == 0)
            {
                devices.Add(new MonitorAudioDevice { Id = string.Empty, Name = "Windows Default" });
            }

            Text = "AUDIO SETTINGS";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(620, 410);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            // Lays out nine rows with a fixed 150-pixel label column. The six settings use rows 0
            // to 5, the info line row 6 and the buttons row 8, and row 7 is left empty.
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 9, Padding = new Padding(16), BackColor = Theme.Window };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(grid);

            grid.Controls.Add(new Label { Text = "MAIN OUTPUT", Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.SectionFont }, 0, 0);
            mainDeviceBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.PanelAlt, ForeColor = Theme.Text };
            foreach (MonitorAudioDevice device in devices)
            {
                mainDeviceBox.Items.Add(device);
            }
            grid.Controls.Add(mainDeviceBox, 1, 0);

            grid.Controls.Add(new Label { Text = "MONITOR OUTPUT", Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.SectionFont }, 0, 1);
            monitorDeviceBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.PanelAlt, ForeColor = Theme.Text };
            foreach (MonitorAudioDevice device in devices)
            {
                monitorDeviceBox.Items.Add(device);
            }
            grid.Controls.Add(monitorDeviceBox, 1, 1);

            grid.Controls.Add(new Label { Text = "AUDIO ENGINE", Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.SectionFont }, 0, 2);
            audioEngineBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.PanelAlt, ForeColor = Theme.Text };
            // Only one engine entry is offered, so this box shows the fixed engine rather than a
            // real choice.
            audioEngineBox.Items.Add("WINDOWS SAFE");
            grid.Controls.Add(audioEngineBox, 1, 2);

            grid.Controls.Add(new Label { Text = "MIX CURVE", Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.SectionFont }, 0, 3);
            mixCurveBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.PanelAlt, ForeColor = Theme.Text };
            mixCurveBox.Items.Add("SMOOTH RADIO");
            mixCurveBox.Items.Add("CLASSIC LINEAR");
            grid.Controls.Add(mixCurveBox, 1, 3);

            grid.Controls.Add(new Label { Text = "AUTO LEVEL", Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.SectionFont }, 0, 4);
            autoLevelBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.PanelAlt, ForeColor = Theme.Text };
            autoLevelBox.Items.Add("OFF");
            autoLevelBox.Items.Add("CLASSIC");
            autoLevelBox.Items.Add("PROCESSOR LITE");
            autoLevelBox.Items.Add("RADIO");
            grid.Controls.Add(autoLevelBox, 1, 4);

            grid.Controls.Add(new Label { Text = "SAFETY LIMITER", Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.SectionFont }, 0, 5);
            // This starting value is overwritten from Settings.SafetyLimiter in
            // SelectCurrentDevices.
            safetyLimiterBox = new CheckBox { Dock = DockStyle.Fill, Text = "ON", ForeColor = Theme.Text, BackColor = Theme.Window, Checked = true };
            grid.Controls.Add(safetyLimiterBox, 1, 5);

            // Must run after every box has been created and filled, since it sets the selected
            // item of each one.
            SelectCurrentDevices();

            Label info = new Label { Text = "AUDIO ENGINE: WINDOWS SAFE", Dock = DockStyle.Fill, ForeColor = Theme.AccentOrange, TextAlign = ContentAlignment.MiddleLeft };
            grid.SetColumnSpan(info, 2);
            grid.Controls.Add(info, 0, 6);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.Window };
            Button save = CreateButton("SAVE", Theme.AccentGreen);
            save.Click += SaveClick;
            Button cancel = CreateButton("CANCEL", Theme.Danger);
            // Closes without replacing Settings.
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            buttons.Controls.Add(save);
            buttons.Controls.Add(cancel);
            // Sits in column 1 of the last row. The right-to-left flow puts SAVE, added first, at
            // the far right with CANCEL to its left.
            grid.Controls.Add(buttons, 1, 8);
        }

        private void SelectCurrentDevices()
        {
            // Device Ids are compared case-insensitively. A stored Id that matches no device in
            // the list selects the first device instead, and the monitor lookup below works the
            // same way.
            MonitorAudioDevice main = devices.FirstOrDefault(device => string.Equals(device.Id, Settings.MainDeviceId, StringComparison.OrdinalIgnoreCase));
            if (main == null) main = devices[0];
            mainDeviceBox.SelectedItem = main;

            MonitorAudioDevice monitor = devices.FirstOrDefault(device => string.Equals(device.Id, Settings.MonitorDeviceId, StringComparison.OrdinalIgnoreCase));
            if (monitor == null) monitor = devices[0];
            monitorDeviceBox.SelectedItem = monitor;
            audioEngineBox.SelectedItem = "WINDOWS SAFE";
            // Stored codes use underscores. Only CLASSIC_LINEAR, in any case, selects CLASSIC
            // LINEAR. Any other value, including null, falls back to SMOOTH RADIO.
            mixCurveBox.SelectedItem = string.Equals(Settings.MixCurve, "CLASSIC_LINEAR", StringComparison.OrdinalIgnoreCase) ? "CLASSIC LINEAR" : "SMOOTH RADIO";
            autoLevelBox.SelectedItem = NormalizeAutoLevelText(Settings.AutoLevelMode);
            safetyLimiterBox.Checked = Settings.SafetyLimiter;
        }

        /// <summary>
        /// Maps a stored code or display text onto one of the four auto-level entries. Input is
        /// trimmed and upper-cased, so " processor_lite " gives PROCESSOR LITE. SOFT is read as
        /// CLASSIC, and blank or unknown values also give CLASSIC.
        /// </summary>
        private static string NormalizeAutoLevelText(string value)
        {
            string normalized = string.IsNullOrWhiteSpace(value) ? "CLASSIC" : value.Trim().ToUpperInvariant();
            if (normalized == "OFF") return "OFF";
            if (normalized == "SOFT" || normalized == "CLASSIC") return "CLASSIC";
            if (normalized == "PROCESSOR_LITE" || normalized == "PROCESSOR LITE") return "PROCESSOR LITE";
            if (normalized == "RADIO") return "RADIO";
            return "CLASSIC";
        }

        private Button CreateButton(string text, Color color)
        {
            return new Button
            {
                Text = text,
                Width = 90,
                Height = 32,
                Margin = new Padding(6),
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
        }

        /// <summary>
        /// Builds a new MonitorSettings instead of editing the current one, so a caller holding the
        /// old object sees no change to it.
        /// </summary>
        private void SaveClick(object sender, EventArgs e)
        {
            MonitorAudioDevice main = mainDeviceBox.SelectedItem as MonitorAudioDevice;
            MonitorAudioDevice monitor = monitorDeviceBox.SelectedItem as MonitorAudioDevice;
            // Falls back to the first device when a box has no selection, so Id and Name are never
            // read from null.
            if (main == null) main = devices[0];
            if (monitor == null) monitor = devices[0];

            // Display text goes back to stored codes. CLASSIC LINEAR is saved as CLASSIC_LINEAR
            // and anything else as SMOOTH_RADIO. Auto level is normalised and then its spaces
            // become underscores, so PROCESSOR LITE is saved as PROCESSOR_LITE, which
            // NormalizeAutoLevelText accepts when the dialog opens again. ProcessorEnabled and
            // ProcessorPreset are copied from the current Settings because this dialog has no
            // controls for them.
            Settings = new MonitorSettings
            {
                MainDeviceId = main.Id,
                MainDeviceName = main.Name,
                MonitorDeviceId = monitor.Id,
                MonitorDeviceName = monitor.Name,
                AudioEngineMode = "WINDOWS_SAFE",
                MixCurve = string.Equals(Convert.ToString(mixCurveBox.SelectedItem), "CLASSIC LINEAR", StringComparison.OrdinalIgnoreCase) ? "CLASSIC_LINEAR" : "SMOOTH_RADIO",
                AutoLevelMode = NormalizeAutoLevelText(Convert.ToString(autoLevelBox.SelectedItem)).Replace(" ", "_"),
                SafetyLimiter = safetyLimiterBox.Checked,
                ProcessorEnabled = Settings.ProcessorEnabled,
                ProcessorPreset = Settings.ProcessorPreset
            };
            // Set only after Settings has been replaced, so an OK result always comes with the new
            // object.
            DialogResult = DialogResult.OK;
        }
    }
}
