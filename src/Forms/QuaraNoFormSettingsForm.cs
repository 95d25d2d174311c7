/*
 * Theme picker that maps a stored theme code to a list row and back. It also offers station-logo
 * load and clear actions through handlers the caller supplies. The caller passes in the current
 * code and receives SelectedTheme on APPLY. Logo changes are handled by the caller while the
 * dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AirRadioDemo.Forms
{
    internal sealed class QuaraNoFormSettingsForm : Form
    {
        private readonly ListBox list;
        /// <summary>
        /// Null unless APPLY was pressed. After APPLY it is one of ORIGINAL, OCEAN, SUNSET, NEON,
        /// FESTIVAL, SILVER, GOLD or DARK.
        /// </summary>
        public string SelectedTheme { get; private set; }

        public QuaraNoFormSettingsForm(string current, EventHandler loadLogo, EventHandler clearLogo)
        {
            Text = "QUARANO FORM";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 430);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Controls.Add(new Label { Text = "QUARANO FORM", Dock = DockStyle.Top, Height = 58, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold), ForeColor = Theme.Accent });
            list = new ListBox
            {
                Left = 70,
                Top = 90,
                Width = 380,
                Height = 164,
                BackColor = Theme.PanelAlt,
                ForeColor = Theme.Text,
                Font = new Font("Segoe UI Semibold", 10F)
            };
            // Row order is what ties a label to its code. The lookup below and the APPLY mapping
            // both rely on these positions, so adding or moving a row means changing both.
            list.Items.AddRange(new object[] { "ORIGINAL - QuaraNo Blue", "OCEAN - Blue / Cyan", "SUNSET - Purple / Orange", "NEON - Green / Purple Multicolor", "FESTIVAL - Blue / Pink Multicolor", "SILVER - Metallic Silver", "GOLD - Metallic Gold", "DARK - Black / Charcoal" });
            // The code is compared upper-cased, so "sunset" selects row 2. Null or any unknown
            // code selects row 0, ORIGINAL.
            string code = (current ?? "ORIGINAL").ToUpperInvariant();
            list.SelectedIndex = code == "OCEAN" ? 1 : code == "SUNSET" ? 2 : code == "NEON" ? 3 : code == "FESTIVAL" ? 4 : code == "SILVER" ? 5 : code == "GOLD" ? 6 : code == "DARK" ? 7 : 0;
            Controls.Add(list);

            Button load = CreateButton("LOAD STATION LOGO", 70, 275, Theme.Accent);
            // The logo handlers run without closing the dialog and are skipped when null.
            load.Click += delegate { if (loadLogo != null) loadLogo(this, EventArgs.Empty); };
            Controls.Add(load);
            Button clear = CreateButton("CLEAR STATION LOGO", 270, 275, Theme.Danger);
            clear.Click += delegate { if (clearLogo != null) clearLogo(this, EventArgs.Empty); };
            Controls.Add(clear);
            Button apply = CreateButton("APPLY", 70, 345, Theme.AccentGreen);
            apply.Click += delegate
            {
                // Reverses the constructor's mapping by row index. Index 0 and any other index,
                // including -1 when nothing is selected, give ORIGINAL.
                SelectedTheme = list.SelectedIndex == 1 ? "OCEAN" : list.SelectedIndex == 2 ? "SUNSET" : list.SelectedIndex == 3 ? "NEON" : list.SelectedIndex == 4 ? "FESTIVAL" : list.SelectedIndex == 5 ? "SILVER" : list.SelectedIndex == 6 ? "GOLD" : list.SelectedIndex == 7 ? "DARK" : "ORIGINAL";
                DialogResult = DialogResult.OK;
            };
            Controls.Add(apply);
            Button cancel = CreateButton("CANCEL", 270, 345, Theme.PanelAlt);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            Controls.Add(cancel);
        }

        private Button CreateButton(string text, int left, int top, Color color)
        {
            return new Button { Text = text, Left = left, Top = top, Width = 180, Height = 42, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = Theme.SectionFont };
        }
    }
}
