/*
 * Builds the default hour clock as a fixed, time-ordered list of seventeen slots: two station IDs,
 * twelve music slots drawn from different categories, and two spot breaks. Each call to
 * GetDefaultClockTemplate builds a new list, so changing one caller's list leaves every later
 * result unchanged.
 */
using System.Collections.Generic;
using AirRadioDemo.Models;

namespace AirRadioDemo.Services
{
    /// <summary>
    /// Gives the default hour clock: a station jingle at the top, music slots and a spot break.
    /// </summary>
    public sealed class SchedulerService
    {
        public List<ClockTemplateItem> GetDefaultClockTemplate()
        {
            // Each row holds four fields: the offset text, the item type, the category and the
            // notes, in that order. Row order decides playing order, because Position is taken
            // from the row index.
            string[][] slots =
            {
                new[] { "00:00", "JINGLE", "JINGLES", "Station ID" },
                new[] { "00:01", "SONG", "CURRENT1", "" },
                new[] { "04:00", "SONG", "POP", "" },
                new[] { "08:00", "SONG", "OLDIES1", "" },
                new[] { "12:00", "SONG", "CURRENT2", "" },
                new[] { "16:00", "SONG", "GREEK", "" },
                new[] { "20:00", "SONG", "DANCE", "" },
                new[] { "24:00", "SONG", "CURRENT3", "" },
                new[] { "28:00", "SPOT", "SPOTS", "Commercial break" },
                new[] { "30:00", "JINGLE", "JINGLES", "Station ID" },
                new[] { "31:00", "SONG", "CURRENT1", "" },
                new[] { "35:00", "SONG", "ROCK", "" },
                new[] { "39:00", "SONG", "OLDIES2", "" },
                new[] { "43:00", "SONG", "HOTCURRENT", "" },
                new[] { "47:00", "SONG", "SOUL", "" },
                new[] { "51:00", "SONG", "CURRENT2", "" },
                new[] { "55:00", "SPOT", "SPOTS", "Commercial break" }
            };
            List<ClockTemplateItem> items = new List<ClockTemplateItem>();
            for (int i = 0; i < slots.Length; i++)
            {
                // Position is 1-based, so the first spot row at index 8 gets Position 9.
                items.Add(new ClockTemplateItem { Position = i + 1, Offset = slots[i][0], ItemType = slots[i][1], Category = slots[i][2], Notes = slots[i][3] });
            }
            return items;
        }
    }
}
