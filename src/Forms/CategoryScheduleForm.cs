/*
 * Edits a weekly set of category schedule rules, one day at a time, and hands the result back
 * through Rules. The constructor splits each incoming rule into one copy per day it names, so the
 * working list holds only single-day rules, each with its own Id. The day combo chooses which
 * day's rules the grid binds to, and every change (add, remove, copy) edits the working list and
 * then rebuilds the grid's bound list from it. Copying a day replaces the target day's rules with
 * fresh clones of the source day's rules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AirRadioDemo.Models;

namespace AirRadioDemo.Forms
{
    public sealed class CategoryScheduleForm : Form
    {
        /// <summary>
        /// Working list of single-day rules. After NormalizeExisting, each rule's DaysOfWeek is one
        /// numeric day such as "3". The grid shows a filtered view of these same objects.
        /// </summary>
        private readonly List<ScheduleRule> rules;
        private readonly DataGridView grid;
        private readonly ComboBox dayBox;
        private readonly ComboBox copyDayBox;
        private readonly NumericUpDown startHour;
        private readonly NumericUpDown endHour;
        private readonly TextBox pattern;
        /// <summary>
        /// Rebuilt by every LoadDayRules call. It holds the same rule objects as the working list,
        /// filtered to the selected day.
        /// </summary>
        private BindingList<ScheduleRule> visibleRules;
        /// <summary>
        /// Combo order and sort order. The position of each day equals its DayOfWeek value, so
        /// Sunday is 0 and Saturday is 6.
        /// </summary>
        private static readonly DayOfWeek[] WeekDays =
        {
            DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
            DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday
        };

        /// <summary>
        /// Returns a sorted copy rather than the working list: by day position, then start hour,
        /// then end hour. Reading it twice gives two separate lists.
        /// </summary>
        public List<ScheduleRule> Rules
        {
            get
            {
                return rules
                    .OrderBy(rule => DaySort(rule))
                    .ThenBy(rule => rule.StartHour)
                    .ThenBy(rule => rule.EndHour)
                    .ToList();
            }
        }

        /// <summary>
        /// Rules must be normalized before the combos are built. Setting dayBox.SelectedIndex at
        /// the end raises LoadDayRules, which reads that list.
        /// </summary>
        public CategoryScheduleForm(IEnumerable<ScheduleRule> existing)
        {
            Text = "Category Day Schedule";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(860, 540);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;
            rules = NormalizeExisting(existing);

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                Padding = new Padding(12),
                BackColor = Theme.Window
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            Controls.Add(layout);

            FlowLayoutPanel copyBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Panel,
                Padding = new Padding(8, 8, 8, 4),
                WrapContents = false
            };
            copyBar.Controls.Add(CreateLabel("DAY", 44));
            dayBox = CreateDayCombo();
            // The handler can fire before the grid is created below, which is why LoadDayRules
            // checks grid for null.
            dayBox.SelectedIndexChanged += delegate { LoadDayRules(); };
            copyBar.Controls.Add(dayBox);
            copyBar.Controls.Add(CreateLabel("COPY TO", 70));
            copyDayBox = CreateDayCombo();
            // Index 1 makes Monday the default copy target, so it differs from the default source
            // day, Sunday.
            copyDayBox.SelectedIndex = 1;
            copyBar.Controls.Add(copyDayBox);
            Button copy = CreateButton("COPY DAY", Theme.AccentOrange, 105);
            copy.Click += CopyDay;
            copyBar.Controls.Add(copy);
            layout.Controls.Add(copyBar, 0, 0);

            // Only the four columns below are shown. Each one binds to a rule property through its
            // DataPropertyName.
            grid = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false };
            Theme.ApplyGrid(grid);
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "DAY / TIME", FillWeight = 28 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "StartHour", HeaderText = "START", FillWeight = 13 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "EndHour", HeaderText = "END", FillWeight = 13 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "CategoryPattern", HeaderText = "CATEGORIES", FillWeight = 46 });
            layout.Controls.Add(grid, 0, 1);

            FlowLayoutPanel editor = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Panel,
                Padding = new Padding(8, 15, 8, 8),
                WrapContents = false
            };
            editor.Controls.Add(CreateLabel("START", 50));
            // Start runs 0–23 but end runs up to 24, so a rule can run to midnight, for example
            // 22–24.
            startHour = new NumericUpDown { Minimum = 0, Maximum = 23, Width = 60, Value = 17 };
            editor.Controls.Add(startHour);
            editor.Controls.Add(CreateLabel("END", 42));
            endHour = new NumericUpDown { Minimum = 0, Maximum = 24, Width = 60, Value = 19 };
            editor.Controls.Add(endHour);
            editor.Controls.Add(CreateLabel("CATEGORIES", 88));
            pattern = new TextBox { Width = 270, Text = "POP,JINGLES" };
            editor.Controls.Add(pattern);
            Button add = CreateButton("ADD", Theme.AccentGreen, 78);
            add.Click += AddRule;
            editor.Controls.Add(add);
            Button remove = CreateButton("REMOVE", Theme.Danger, 92);
            remove.Click += RemoveRule;
            editor.Controls.Add(remove);
            layout.Controls.Add(editor, 0, 2);

            // DialogResult.OK closes a modal dialog when clicked, and AcceptButton lets Enter do
            // the same. The caller then reads Rules.
            Button save = new Button
            {
                Text = "SAVE SCHEDULE",
                Dock = DockStyle.Right,
                Width = 150,
                BackColor = Theme.Accent,
                ForeColor = Color.White,
                DialogResult = DialogResult.OK,
                FlatStyle = FlatStyle.Flat,
                Font = Theme.SectionFont
            };
            layout.Controls.Add(save, 0, 3);
            AcceptButton = save;
            // Selecting Sunday fills the grid for that day; the direct call below repeats the
            // load.
            dayBox.SelectedIndex = 0;
            LoadDayRules();
        }

        /// <summary>
        /// Adds a rule for the day shown in dayBox, using the editor values. For example, Monday
        /// 17–19 gets the name "MONDAY 17:00-19:00" and DaysOfWeek "1".
        /// </summary>
        private void AddRule(object sender, EventArgs e)
        {
            DayOfWeek day = SelectedDay(dayBox);
            int start = (int)startHour.Value;
            int end = (int)endHour.Value;
            // The category text is stored trimmed, with no further parsing here.
            rules.Add(new ScheduleRule
            {
                Id = NextId(),
                Name = BuildRuleName(day, start, end),
                StartHour = start,
                EndHour = end,
                CategoryPattern = pattern.Text.Trim(),
                DaysOfWeek = ((int)day).ToString()
            });
            LoadDayRules();
        }

        /// <summary>
        /// Deletes the rule on the grid's current row. With no current row, or no bound rule on it,
        /// nothing happens.
        /// </summary>
        private void RemoveRule(object sender, EventArgs e)
        {
            ScheduleRule selected = grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as ScheduleRule;
            if (selected == null) return;
            // The bound item is one of the objects taken from rules, so removing it here deletes
            // the rule itself.
            rules.Remove(selected);
            LoadDayRules();
        }

        /// <summary>
        /// Overwrites the target day with copies of the source day's rules. It stops with a message
        /// if both days are the same or the source day has no rules.
        /// </summary>
        private void CopyDay(object sender, EventArgs e)
        {
            DayOfWeek sourceDay = SelectedDay(dayBox);
            DayOfWeek targetDay = SelectedDay(copyDayBox);
            if (sourceDay == targetDay)
            {
                MessageBox.Show(this, "Choose a different target day.", "COPY DAY", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // ToList takes a snapshot before rules changes below. Without it, adding to rules
            // while enumerating it would throw.
            List<ScheduleRule> sourceRules = rules
                .Where(rule => AppliesToDay(rule, sourceDay))
                .OrderBy(rule => rule.StartHour)
                .ThenBy(rule => rule.EndHour)
                .ToList();
            if (sourceRules.Count == 0)
            {
                MessageBox.Show(this, "Selected day has no rules to copy.", "COPY DAY", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Walking backwards keeps the remaining indexes valid after each RemoveAt.
            for (int index = rules.Count - 1; index >= 0; index--)
            {
                if (AppliesToDay(rules[index], targetDay))
                    rules.RemoveAt(index);
            }

            // NextId is read again for each clone. Each Add raises the maximum Id, so the new Ids
            // run consecutively.
            foreach (ScheduleRule source in sourceRules)
                rules.Add(CloneForDay(source, targetDay, NextId()));

            // Switching the day combo to the target shows the result of the copy.
            dayBox.SelectedIndex = IndexOfDay(targetDay);
            LoadDayRules();
        }

        /// <summary>
        /// Binds the grid to a new list: the selected day's rules, sorted by start hour and then
        /// end hour.
        /// </summary>
        private void LoadDayRules()
        {
            // Skips the load when no day is selected or the grid does not exist yet, as can happen
            // while the constructor runs.
            if (dayBox.SelectedItem == null || grid == null) return;
            DayOfWeek day = SelectedDay(dayBox);
            visibleRules = new BindingList<ScheduleRule>(
                rules
                    .Where(rule => AppliesToDay(rule, day))
                    .OrderBy(rule => rule.StartHour)
                    .ThenBy(rule => rule.EndHour)
                    .ToList());
            grid.DataSource = visibleRules;
        }

        /// <summary>
        /// Expands each incoming rule into one clone per day and renumbers Ids from 1. A null input
        /// gives an empty list. For example, days "1,3" become two rules with Ids 1 and 2.
        /// </summary>
        private static List<ScheduleRule> NormalizeExisting(IEnumerable<ScheduleRule> existing)
        {
            List<ScheduleRule> normalized = new List<ScheduleRule>();
            if (existing == null) return normalized;

            int id = 1;
            foreach (ScheduleRule rule in existing)
            {
                foreach (DayOfWeek day in DaysForRule(rule))
                    normalized.Add(CloneForDay(rule, day, id++));
            }
            return normalized;
        }

        /// <summary>
        /// A null source gives an all-day rule (0–24) with an empty pattern. The name is always
        /// rebuilt from the given day and hours.
        /// </summary>
        private static ScheduleRule CloneForDay(ScheduleRule source, DayOfWeek day, int id)
        {
            int start = source == null ? 0 : source.StartHour;
            int end = source == null ? 24 : source.EndHour;
            return new ScheduleRule
            {
                Id = id,
                Name = BuildRuleName(day, start, end),
                StartHour = start,
                EndHour = end,
                CategoryPattern = source == null ? string.Empty : source.CategoryPattern,
                DaysOfWeek = ((int)day).ToString()
            };
        }

        /// <summary>
        /// Parses DaysOfWeek as a comma list of numbers or day names, either case. For example, "1,
        /// friday" gives Monday and Friday.
        /// </summary>
        private static IEnumerable<DayOfWeek> DaysForRule(ScheduleRule rule)
        {
            // A null rule or a blank day list counts as every day of the week.
            if (rule == null || string.IsNullOrWhiteSpace(rule.DaysOfWeek))
                return WeekDays;

            List<DayOfWeek> days = new List<DayOfWeek>();
            string[] parts = rule.DaysOfWeek.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                int number;
                DayOfWeek day;
                // Numbers must be 0–6. The IsDefined check on the name path stops Enum.TryParse
                // from taking an out-of-range number such as "9".
                if (int.TryParse(part.Trim(), out number) && Enum.IsDefined(typeof(DayOfWeek), number))
                    days.Add((DayOfWeek)number);
                else if (Enum.TryParse(part.Trim(), true, out day) && Enum.IsDefined(typeof(DayOfWeek), day))
                    days.Add(day);
            }
            // If no part parses, the rule counts as every day. Duplicates such as "1,monday"
            // collapse to one day.
            return days.Count == 0 ? (IEnumerable<DayOfWeek>)WeekDays : days.Distinct().ToList();
        }

        /// <summary>
        /// Once rules are normalized, this is a match on each rule's single day.
        /// </summary>
        private static bool AppliesToDay(ScheduleRule rule, DayOfWeek day)
        {
            return DaysForRule(rule).Contains(day);
        }

        /// <summary>
        /// One more than the largest Id in the list, or 1 when the list is empty. Ids freed by
        /// removed rules are not reused.
        /// </summary>
        private int NextId()
        {
            return rules.Count == 0 ? 1 : rules.Max(rule => rule.Id) + 1;
        }

        /// <summary>
        /// Sorts by the first parsed day. DaysForRule never returns an empty list, so
        /// FirstOrDefault always gets a real day.
        /// </summary>
        private static int DaySort(ScheduleRule rule)
        {
            DayOfWeek day = DaysForRule(rule).FirstOrDefault();
            return IndexOfDay(day);
        }

        /// <summary>
        /// Returns the day's position in WeekDays, falling back to 0 (Sunday).
        /// </summary>
        private static int IndexOfDay(DayOfWeek day)
        {
            for (int index = 0; index < WeekDays.Length; index++)
                if (WeekDays[index] == day) return index;
            return 0;
        }

        /// <summary>
        /// Hours are padded to two digits. For example, Friday 7–24 gives "FRIDAY 07:00-24:00".
        /// </summary>
        private static string BuildRuleName(DayOfWeek day, int start, int end)
        {
            return DayName(day) + " " + start.ToString("00") + ":00-" + end.ToString("00") + ":00";
        }

        private static string DayName(DayOfWeek day)
        {
            return day.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Returns Sunday when the combo has no DayOption selected.
        /// </summary>
        private static DayOfWeek SelectedDay(ComboBox combo)
        {
            DayOption option = combo.SelectedItem as DayOption;
            return option == null ? DayOfWeek.Sunday : option.Day;
        }

        /// <summary>
        /// Combo item that pairs a day with its display text. The combo shows whatever ToString
        /// returns.
        /// </summary>
        private sealed class DayOption
        {
            public DayOfWeek Day { get; set; }
            public string Name { get; set; }

            /// <summary>
            /// A blank Name falls back to the upper-cased day name.
            /// </summary>
            public override string ToString()
            {
                return string.IsNullOrWhiteSpace(Name) ? CategoryScheduleForm.DayName(Day) : Name;
            }
        }

        private static ComboBox CreateDayCombo()
        {
            // DropDownList allows only the seven listed days, so SelectedDay always gets a
            // DayOption once an item is selected.
            ComboBox combo = new ComboBox { Width = 138, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (DayOfWeek day in WeekDays)
                combo.Items.Add(new DayOption { Day = day, Name = DayName(day) });
            return combo;
        }

        private static Label CreateLabel(string text, int width)
        {
            return new Label { Text = text, Width = width, Height = 28, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleCenter, Font = Theme.SectionFont };
        }

        private static Button CreateButton(string text, Color color, int width)
        {
            return new Button { Text = text, Width = width, Height = 30, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = Theme.SectionFont, Margin = new Padding(6, 0, 0, 0) };
        }
    }
}
