/*
 * Builds each dialog that MainForm opens, shows it without a modal loop, and calls the internal
 * handlers and properties its buttons use, then asserts on the choice, the grid cells, the
 * category list and the lists it returns. The schedule tests pass rules with mixed day strings, a
 * window that wraps past midnight and empty fields, then check how each is rendered and which rule
 * DescribeNow picks for a given time. The programme creator test walks through filtering, the
 * pending tracks, saving, scheduling and deleting, then checks that the caller's lists still hold
 * their original objects. Each form lives in a using block, so it is disposed once its checks are
 * done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AirRadioDemo.Forms;
using AirRadioDemo.Models;
using Xunit;

namespace AirRadioDemo.Tests
{
    /// <summary>
    /// Builds the dialogs MainForm opens and drives them through the same internal methods their
    /// buttons call. Needs a display (xvfb-run).
    /// </summary>
    public class DialogFormTests
    {
        [Fact]
        public void RemoveChoiceFormSetsChoiceFromItsButtons()
        {
            // Show returns at once, so the handler can be called directly. Each button gets a
            // fresh form, so the second check does not start from the first one's Choice.
            using (RemoveChoiceForm form = new RemoveChoiceForm())
            {
                form.Show();
                // Choice stays null until one of the button handlers runs.
                Assert.Null(form.Choice);
                // The handler is called the way a click event would call it, with the form as
                // sender.
                form.ChooseTracks(form, EventArgs.Empty);
                Assert.Equal("Track", form.Choice);
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            using (RemoveChoiceForm form = new RemoveChoiceForm())
            {
                form.Show();
                form.ChooseCategory(form, EventArgs.Empty);
                Assert.Equal("Folder", form.Choice);
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
        }

        [Fact]
        public void ScheduleInfoFormListsRulesAndCategories()
        {
            // MORNING's days mix a number with a day name, and the expected cell shows both as
            // upper-case names, so "1" reads as Monday. NIGHT ends at an hour earlier than its
            // start, and its days and pattern are empty.
            List<ScheduleRule> rules = new List<ScheduleRule>
            {
                new ScheduleRule { Id = 1, Name = "MORNING", StartHour = 7, EndHour = 10, CategoryPattern = "POP, ROCK", DaysOfWeek = "1,Friday" },
                new ScheduleRule { Id = 2, Name = "NIGHT", StartHour = 22, EndHour = 2, CategoryPattern = "", DaysOfWeek = "" }
            };
            List<string> categories = new List<string> { "POP", "ROCK", "SLOW" };
            using (ScheduleInfoForm form = new ScheduleInfoForm(rules, categories))
            {
                form.Show();
                // Cells 1 to 4 hold the name, the hour window as HH:00-HH:00, the days and the
                // pattern; cell 0 is not checked.
                Assert.Equal(2, form.RulesGrid.Rows.Count);
                Assert.Equal("MORNING", form.RulesGrid.Rows[0].Cells[1].Value);
                Assert.Equal("07:00-10:00", form.RulesGrid.Rows[0].Cells[2].Value);
                Assert.Equal("MONDAY, FRIDAY", form.RulesGrid.Rows[0].Cells[3].Value);
                Assert.Equal("POP, ROCK", form.RulesGrid.Rows[0].Cells[4].Value);
                // The window from 22 to 2 wraps past midnight, which the text marks with the
                // overnight suffix.
                Assert.Equal("22:00-02:00 (overnight)", form.RulesGrid.Rows[1].Cells[2].Value);
                // An empty DaysOfWeek is shown as every day.
                Assert.Equal("EVERY DAY", form.RulesGrid.Rows[1].Cells[3].Value);
                // The list shows all three categories passed in, whatever the rules' patterns
                // name.
                Assert.Equal(3, form.CategoryList.Items.Count);
            }
            // Monday 08:00 falls in MORNING; Tuesday 23:00 in NIGHT, whose empty pattern is Pop.
            Assert.Contains("POP, ROCK", ScheduleInfoForm.DescribeNow(rules, new DateTime(2024, 1, 1, 8, 0, 0)));
            // Tuesday at 23:00 misses MORNING on both its days (Monday and Friday) and its hours,
            // so only NIGHT can match.
            Assert.Contains("Pop", ScheduleInfoForm.DescribeNow(rules, new DateTime(2024, 1, 2, 23, 0, 0)));
            // Noon lies outside 07-10 and outside the 22-02 wrap, so no rule applies.
            Assert.Contains("no rule", ScheduleInfoForm.DescribeNow(rules, new DateTime(2024, 1, 2, 12, 0, 0)));
        }

        [Fact]
        public void ScheduleInfoFormOpensWithNoRules()
        {
            // Null rules and null categories are accepted, and the grid then has no rows.
            using (ScheduleInfoForm form = new ScheduleInfoForm(null, null))
            {
                form.Show();
                Assert.Equal(0, form.RulesGrid.Rows.Count);
            }
        }

        [Fact]
        public void ProgramCreatorFormBuildsAndSchedulesAListWithoutTouchingTheOriginals()
        {
            // Song 3 has no cue values. The cue points on songs 1 and 2 must be carried onto the
            // tracks built from them.
            List<Song> songs = new List<Song>
            {
                new Song { Id = 1, Artist = "A1", Title = "T1", Category = "POP", Duration = "03:10", FileName = "/music/a1.wav", CueStartMilliseconds = 100, CueEndMilliseconds = 190000 },
                new Song { Id = 2, Artist = "B2", Title = "T2", Category = "ROCK", Duration = "04:00", FileName = "/music/b2.wav", CueStartMilliseconds = 0, CueEndMilliseconds = 240000 },
                new Song { Id = 3, Artist = "C3", Title = "T3", Category = "ROCK", Duration = "02:30", FileName = "/music/c3.wav" }
            };
            // The existing list and schedule go into fresh lists, so the end of the test can check
            // that neither those lists nor these objects were changed.
            ProgramListItem existingList = new ProgramListItem { Id = 4, Name = "OLD", Tracks = new List<ProgramTrackItem> { new ProgramTrackItem { Position = 1, FileName = "/music/x.wav" } } };
            ProgramScheduleItem existingSchedule = new ProgramScheduleItem { Id = 7, ProgramListId = 4, ProgramName = "OLD", ScheduledAt = DateTime.Today.AddDays(1), Active = true, LastQueuedKey = string.Empty };
            List<ProgramListItem> lists = new List<ProgramListItem> { existingList };
            List<ProgramScheduleItem> schedules = new List<ProgramScheduleItem> { existingSchedule };
            // The time is captured once, so it can be compared exactly with ScheduledAt.
            DateTime at = DateTime.Now.AddMinutes(5);

            using (ProgramCreatorForm form = new ProgramCreatorForm(songs, new[] { "POP", "ROCK" }, lists, schedules))
            {
                form.Show();
                // With no category and no search chosen, all three songs are visible.
                Assert.Equal(3, form.VisibleSongs.Count);
                form.CategoryBox.SelectedItem = "ROCK";
                // Selecting ROCK narrows VisibleSongs at once, with no refresh call, to songs 2
                // and 3.
                Assert.Equal(new[] { 2, 3 }, form.VisibleSongs.Select(song => song.Id));
                form.SearchBox.Text = "c3";
                // The lower-case "c3" still finds artist C3, so the search ignores case.
                Assert.Equal(new[] { 3 }, form.VisibleSongs.Select(song => song.Id));

                // Songs are added in the order given, B2 before A1. That order, not the library
                // order, becomes positions 1 and 2.
                form.AddSongs(new[] { songs[1], songs[0] });
                Assert.Equal(2, form.PendingTracks.Count);
                // The name is passed with spaces around it, and the saved list's name comes back
                // trimmed. Saving also empties the pending tracks.
                ProgramListItem list = form.SaveList(" EVENING SHOW ");
                Assert.Empty(form.PendingTracks);
                ProgramScheduleItem schedule = form.ScheduleList(list, at);

                Assert.Equal("EVENING SHOW", list.Name);
                // The new list gets an Id other than the existing list's 4.
                Assert.NotEqual(existingList.Id, list.Id);
                Assert.Equal(new[] { 1, 2 }, list.Tracks.Select(track => track.Position));
                ProgramTrackItem first = list.Tracks[0];
                Assert.Equal("B2", first.Artist);
                Assert.Equal("T2", first.Title);
                Assert.Equal("ROCK", first.Category);
                Assert.Equal("04:00", first.Duration);
                Assert.Equal("/music/b2.wav", first.FileName);
                Assert.Equal(240000, first.CueEndMilliseconds);
                // The second track comes from song 1, and its 100 ms cue start is copied over.
                Assert.Equal(100, list.Tracks[1].CueStartMilliseconds);

                List<ProgramListItem> resultLists = form.ProgramLists;
                List<ProgramScheduleItem> resultSchedules = form.ProgramSchedules;
                // Each result list holds the existing entry plus the new one, two in all.
                Assert.Equal(2, resultLists.Count);
                Assert.Contains(existingList, resultLists);
                Assert.Equal(2, resultSchedules.Count);
                Assert.Contains(schedule, resultSchedules);
                // No two schedules share an Id, so the new schedule did not reuse 7.
                Assert.Equal(resultSchedules.Count, resultSchedules.Select(item => item.Id).Distinct().Count());
                Assert.Equal(list.Id, schedule.ProgramListId);
                Assert.Equal("EVENING SHOW", schedule.ProgramName);
                Assert.Equal(at, schedule.ScheduledAt);
                Assert.True(schedule.Active);
                // A new schedule starts active, with an empty LastQueuedKey.
                Assert.Equal(string.Empty, schedule.LastQueuedKey);

                // Deleting a list takes its clock times with it.
                form.DeleteList(existingList);
                // Deleting OLD (Id 4) also drops schedule 7, which pointed at it, leaving only the
                // new list and its schedule.
                Assert.Single(form.ProgramLists);
                Assert.Single(form.ProgramSchedules);
            }

            // After the form is disposed, the caller's lists still hold exactly their original
            // objects: OLD with its one track, and schedule 7 still active.
            Assert.Single(lists);
            Assert.Same(existingList, lists[0]);
            Assert.Single(existingList.Tracks);
            Assert.Single(schedules);
            Assert.Same(existingSchedule, schedules[0]);
            Assert.True(existingSchedule.Active);
        }

        [Fact]
        public void ProgramCreatorFormOpensEmpty()
        {
            // All four inputs may be null. Saving with no pending tracks returns null, and both
            // result lists stay empty.
            using (ProgramCreatorForm form = new ProgramCreatorForm(null, null, null, null))
            {
                form.Show();
                Assert.Null(form.SaveList("NOTHING"));
                Assert.Empty(form.ProgramLists);
                Assert.Empty(form.ProgramSchedules);
            }
        }
    }
}
