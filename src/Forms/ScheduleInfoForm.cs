using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AirRadioDemo.Models;
using AirRadioDemo.Services;

namespace AirRadioDemo.Forms
{
    /// <summary>
    /// Read-only view of the hour rules the auto queue follows, in the order it checks them, next
    /// to the station's category list. Nothing here is edited or saved; CategoryScheduleForm is
    /// the editor.
    /// </summary>
    public sealed class ScheduleInfoForm : Form
    {
        internal readonly DataGridView RulesGrid;
        internal readonly ListBox CategoryList;
        internal readonly Label NowLabel;

        public ScheduleInfoForm(List<ScheduleRule> scheduleRules, List<string> categories)
        {
            Text = "SCHEDULE INFO";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 520);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;
            List<ScheduleRule> rules = (scheduleRules ?? new List<ScheduleRule>()).Where(rule => rule != null).ToList();

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 2, Padding = new Padding(12), BackColor = Theme.Window };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            Controls.Add(layout);

            NowLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.SectionFont, ForeColor = Theme.Accent, Text = DescribeNow(rules, DateTime.Now) };
            layout.Controls.Add(NowLabel, 0, 0);
            layout.Controls.Add(new Label { Text = "CATEGORIES", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.SectionFont, ForeColor = Theme.Muted }, 1, 0);

            RulesGrid = new DataGridView { Dock = DockStyle.Fill };
            Theme.ApplyGrid(RulesGrid);
            RulesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "#", FillWeight = 5 });
            RulesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "RULE", FillWeight = 22 });
            RulesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "HOURS", FillWeight = 24 });
            RulesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "DAYS", FillWeight = 20 });
            RulesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CATEGORIES", FillWeight = 29 });
            for (int index = 0; index < rules.Count; index++)
            {
                ScheduleRule rule = rules[index];
                RulesGrid.Rows.Add((index + 1).ToString(), rule.Name ?? string.Empty, DescribeHours(rule), DescribeDays(rule), DescribePattern(rule));
            }
            layout.Controls.Add(RulesGrid, 0, 1);

            CategoryList = new ListBox { Dock = DockStyle.Fill, BackColor = Theme.PanelAlt, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, SelectionMode = SelectionMode.None };
            foreach (string category in categories ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(category)) CategoryList.Items.Add(category);
            }
            layout.Controls.Add(CategoryList, 1, 1);
            layout.SetRowSpan(CategoryList, 2);

            layout.Controls.Add(new Label
            {
                Text = "Rules are checked from the top; the first one that fits the day and hour gives the category rotation. Outside every rule all music categories rotate.",
                Dock = DockStyle.Fill,
                ForeColor = Theme.Muted
            }, 0, 2);

            Button close = new Button { Text = "CLOSE", Dock = DockStyle.Right, Width = 150, BackColor = Theme.PanelAlt, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = Theme.SectionFont, DialogResult = DialogResult.Cancel };
            layout.Controls.Add(close, 1, 3);
            AcceptButton = close;
            CancelButton = close;
        }

        /// <summary>
        /// Uses AutoQueueService itself, so the line shows the rotation the auto queue would use
        /// at that moment.
        /// </summary>
        internal static string DescribeNow(IList<ScheduleRule> rules, DateTime now)
        {
            AutoQueueService service = new AutoQueueService();
            string when = "NOW " + now.DayOfWeek.ToString().ToUpperInvariant() + " " + now.ToString("HH:mm") + ": ";
            if (!service.HasActiveSchedule(rules, now)) return when + "no rule, all music categories rotate";
            try
            {
                return when + service.GetPatternSignature(rules, now).Replace(",", ", ");
            }
            catch (NullReferenceException)
            {
                // GetPattern splits the pattern without a null check, so an active rule saved
                // without a pattern throws there; this information view must still open.
                return when + "the active rule has no category pattern";
            }
        }

        /// <summary>
        /// Follows AutoQueueService.FindRule: the end hour is exclusive, an end before the start
        /// wraps past midnight and equal hours never match.
        /// </summary>
        internal static string DescribeHours(ScheduleRule rule)
        {
            string range = rule.StartHour.ToString("00") + ":00-" + rule.EndHour.ToString("00") + ":00";
            if (rule.StartHour == rule.EndHour) return range + " (never)";
            if (rule.StartHour > rule.EndHour) return range + " (overnight)";
            return range;
        }

        /// <summary>
        /// The days AutoQueueService.RuleAppliesToDay gives the rule, in week order: blank means
        /// every day, and a list with no valid day never applies.
        /// </summary>
        internal static string DescribeDays(ScheduleRule rule)
        {
            if (string.IsNullOrWhiteSpace(rule.DaysOfWeek)) return "EVERY DAY";
            List<string> names = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>()
                .Where(day => AutoQueueService.RuleAppliesToDay(rule, day))
                .Select(day => day.ToString().ToUpperInvariant())
                .ToList();
            if (names.Count == 0) return "NO VALID DAY (" + rule.DaysOfWeek.Trim() + ")";
            return names.Count == 7 ? "EVERY DAY" : string.Join(", ", names);
        }

        /// <summary>
        /// Follows AutoQueueService.GetPattern: an empty pattern falls back to a single Pop slot.
        /// </summary>
        internal static string DescribePattern(ScheduleRule rule)
        {
            string[] parts = (rule.CategoryPattern ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .ToArray();
            return parts.Length == 0 ? "Pop (empty pattern)" : string.Join(", ", parts);
        }
    }
}
