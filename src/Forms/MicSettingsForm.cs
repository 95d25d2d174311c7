/*
 * Edits a microphone configuration: input device, music ducking, voice threshold, attack and
 * release times, and voice body and clarity. The constructor takes current.Clone(), or
 * MicSettings.Default() when current is null, as its baseline. It then selects the matching
 * recording device and fills range-clamped numeric boxes. Save starts again from initial.Clone(),
 * overwrites only the fields edited here and closes with OK. Settings stays null unless SAVE was
 * pressed, so callers read it only after an OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AirRadioDemo.Audio;
using AirRadioDemo.Models;

namespace AirRadioDemo.Forms
{
    internal sealed class MicSettingsForm : Form
    {
        private readonly ComboBox device;
        private readonly NumericUpDown ducking;
        private readonly NumericUpDown threshold;
        private readonly NumericUpDown attack;
        private readonly NumericUpDown release;
        private readonly NumericUpDown voiceBody;
        private readonly NumericUpDown voiceClarity;
        private readonly List<MicDeviceInfo> devices;
        private readonly MicSettings initial;
        public MicSettings Settings { get; private set; }

        public MicSettingsForm(MicSettings current, List<MicDeviceInfo> available)
        {
            initial = current == null ? MicSettings.Default() : current.Clone();
            devices = available ?? new List<MicDeviceInfo>();
            Text = "MIC SETTINGS";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(540, 500);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;

            Controls.Add(new Label
            {
                Text = "MIC SETTINGS",
                Dock = DockStyle.Top,
                Height = 54,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold),
                ForeColor = Theme.Accent
            });

            Label("MIC INPUT DEVICE", 26, 78);
            device = new ComboBox
            {
                Left = 220,
                Top = 76,
                Width = 290,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Theme.PanelAlt,
                ForeColor = Theme.Text
            };
            foreach (MicDeviceInfo info in devices) device.Items.Add(info);
            Controls.Add(device);
            // With no devices, a text entry is added so the box has something to show. Save does
            // not see it as a MicDeviceInfo and stores device -1 with an empty name.
            if (device.Items.Count == 0) device.Items.Add("No recording device found");

            // A device matches on its number or, when a saved name exists, on its name ignoring
            // case. The first match wins. With devices [0 "USB Mic", 1 "Line In"], saved number 5
            // and saved name "line in", index 1 is chosen. When nothing matches, index 0 is used.
            int selected = -1;
            for (int i = 0; i < devices.Count; i++)
                if (devices[i].DeviceNumber == initial.DeviceNumber || (!string.IsNullOrWhiteSpace(initial.DeviceName) && string.Equals(devices[i].Name, initial.DeviceName, StringComparison.OrdinalIgnoreCase)))
                { selected = i; break; }
            device.SelectedIndex = selected >= 0 ? selected : 0;

            Label("DUCK MUSIC (dB)", 26, 126);
            // Each box gets its own range and step. For example, ducking runs from -30 to -3 dB in
            // 1 dB steps.
            ducking = Number(220, 124, -30, -3, 1, initial.DuckingDb);
            Label("VOICE THRESHOLD (dB)", 26, 174);
            threshold = Number(220, 172, -70, -10, 1, initial.ThresholdDb);
            Label("MIC ATTACK (ms)", 26, 222);
            attack = Number(220, 220, 5, 500, 5, initial.AttackMs);
            Label("MIC RELEASE (ms)", 26, 270);
            release = Number(220, 268, 20, 2000, 10, initial.ReleaseMs);
            Label("VOICE BODY (%)", 26, 318);
            voiceBody = Number(220, 316, 0, 100, 5, initial.VoiceBody);
            Label("VOICE CLARITY (%)", 26, 366);
            voiceClarity = Number(220, 364, 0, 100, 5, initial.VoiceClarity);
            Controls.Add(new Label { Text = "Warm / fuller bass", Left = 342, Top = 320, Width = 170, Height = 24, ForeColor = Color.LightGray });
            Controls.Add(new Label { Text = "Speech definition", Left = 342, Top = 368, Width = 170, Height = 24, ForeColor = Color.LightGray });
            Label label = new Label
            {
                Text = "Voice uses the selected station processor preset.\r\nBody and clarity shape the voice, with volume compensation.",
                Left = 26,
                Top = 410,
                Width = 484,
                Height = 38,
                ForeColor = Color.LightGray,
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(label);

            Button save = Button("SAVE", 110, 454, Theme.AccentGreen);
            save.Click += Save;
            Controls.Add(save);
            Button cancel = Button("CANCEL", 285, 454, Theme.PanelAlt);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            Controls.Add(cancel);
        }

        private void Save(object sender, EventArgs e)
        {
            MicDeviceInfo chosen = device.SelectedItem as MicDeviceInfo;
            Settings = initial.Clone();
            // A null chosen item means the text entry shown when no device exists. It is recorded
            // as device -1 with an empty name.
            Settings.DeviceNumber = chosen == null ? -1 : chosen.DeviceNumber;
            Settings.DeviceName = chosen == null ? string.Empty : chosen.Name;
            Settings.DuckingDb = (float)ducking.Value;
            Settings.ThresholdDb = (float)threshold.Value;
            // The decimal box values are cast back to the float and int fields of MicSettings. The
            // boxes show no decimal places.
            Settings.AttackMs = (int)attack.Value;
            Settings.ReleaseMs = (int)release.Value;
            Settings.VoiceBody = (int)voiceBody.Value;
            Settings.VoiceClarity = (int)voiceClarity.Value;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Places the caption 3 pixels below the top passed in. A caption given 126 therefore sits
        /// at 129, level with the box at 124 beside it.
        /// </summary>
        private void Label(string text, int left, int top)
        {
            Controls.Add(new Label { Text = text, Left = left, Top = top + 3, Width = 185, Height = 24, ForeColor = Theme.Text });
        }

        /// <summary>
        /// Minimum and Maximum are set before Value in the initializer. Value is clamped into that
        /// range because NumericUpDown throws on an out-of-range value. A saved ducking of -40 dB
        /// therefore opens as -30.
        /// </summary>
        private NumericUpDown Number(int left, int top, int min, int max, int step, float value)
        {
            NumericUpDown box = new NumericUpDown
            {
                Left = left,
                Top = top,
                Width = 110,
                Minimum = min,
                Maximum = max,
                Increment = step,
                Value = Math.Max(min, Math.Min(max, (decimal)value)),
                DecimalPlaces = 0
            };
            Controls.Add(box);
            return box;
        }

        private Button Button(string text, int left, int top, Color color)
        {
            return new Button
            {
                Text = text,
                Left = left,
                Top = top,
                Width = 140,
                Height = 34,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = Theme.SectionFont
            };
        }
    }
}
