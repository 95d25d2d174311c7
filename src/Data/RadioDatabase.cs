/*
 * Supplies fixed in-memory data for a radio front end: a song library, an hour's playlist, 48 cart
 * items, and the SQLite schema as text. Each getter builds a new list on every call, so a caller
 * can change what it receives without affecting later calls. The private helpers `Song`, `Track`
 * and `GetHotkey` turn positional values into model objects and hotkey names. `ProviderStatus` is
 * fixed text set in the constructor.
 */
using System;
using System.Collections.Generic;
using AirRadioDemo.Models;

namespace AirRadioDemo.Data
{
    internal sealed class RadioDatabase
    {
        public string DatabasePath { get; private set; }
        public string ProviderStatus { get; private set; }

        public RadioDatabase(string databasePath)
        {
            DatabasePath = databasePath;
            ProviderStatus = "Demo data loaded. SQLite schema is ready for provider wiring.";
        }

        public IList<Song> GetSongs()
        {
            // The jingle row uses rotation "Jingle" and BPM 0, unlike the music rows.
            return new List<Song>
            {
                Song(1, "The Weeknight Drive", "City Lights", "Current 1", "A", 2026, 122, "03:24", @"Music\Current\city-lights.wav"),
                Song(2, "Neon Avenue", "Late Call", "Current 2", "A", 2025, 118, "03:12", @"Music\Current\late-call.wav"),
                Song(3, "Solar Channel", "Morning Rise", "Current 3", "A", 2026, 105, "03:31", @"Music\Current\morning-rise.wav"),
                Song(4, "Marina Vox", "On The Hour", "ReCurrent", "B", 2024, 101, "03:48", @"Music\ReCurrent\on-the-hour.wav"),
                Song(5, "Blue Signal", "Skyline FM", "Gold", "C", 1998, 96, "04:05", @"Music\Gold\skyline-fm.wav"),
                Song(6, "Pulse District", "Night Rotation", "Dance", "B", 2022, 126, "03:36", @"Music\Dance\night-rotation.wav"),
                Song(7, "North Tower", "Open Road", "Rock", "C", 2008, 142, "03:58", @"Music\Rock\open-road.wav"),
                Song(8, "Studio Three", "Good Morning", "Pop", "A", 2023, 110, "03:19", @"Music\Pop\good-morning.wav"),
                Song(9, "Athens Drive", "After Midnight", "Other", "C", 2019, 92, "03:44", @"Music\Other\after-midnight.wav"),
                Song(10, "Air Radio Imaging", "Top Of Hour Jingle", "Other", "Jingle", 2026, 0, "00:07", @"Jingles\top-of-hour.wav")
            };
        }

        public IList<PlaylistTrack> GetPlaylist()
        {
            // Each start time is the previous start plus its duration: 10:00:00 + 00:07 gives
            // 10:00:07, and 10:00:07 + 03:24 gives 10:03:31. Editing a duration therefore shifts
            // every later start. The spot break row has an empty file name.
            return new List<PlaylistTrack>
            {
                Track(1, "10:00:00", "Air Radio Imaging", "Top Of Hour Jingle", "Other", "00:07", "A", "Ready", @"Jingles\top-of-hour.wav"),
                Track(2, "10:00:07", "The Weeknight Drive", "City Lights", "Current 1", "03:24", "A", "Ready", @"Music\Current\city-lights.wav"),
                Track(3, "10:03:31", "Neon Avenue", "Late Call", "Current 2", "03:12", "B", "Ready", @"Music\Current\late-call.wav"),
                Track(4, "10:06:43", "Client Break", "Spot Set 01", "Spot Break", "01:30", "A", "Ready", string.Empty),
                Track(5, "10:08:13", "Marina Vox", "On The Hour", "ReCurrent", "03:48", "B", "Ready", @"Music\ReCurrent\on-the-hour.wav"),
                Track(6, "10:12:01", "Pulse District", "Night Rotation", "Dance", "03:36", "A", "Ready", @"Music\Dance\night-rotation.wav")
            };
        }

        public IList<CartItem> GetCartItems()
        {
            List<CartItem> items = new List<CartItem>();
            string[] categories = { "Jingles", "Spots", "Voice Tracks", "SFX" };
            // The loop is tied to the four categories: index/12 picks the category, so 48 is the
            // largest count that does not index past the array.
            for (int index = 0; index < 48; index++)
            {
                string category = categories[index / 12];
                // Index 13 gives Number 14, Name "SPO 02", Hotkey "CTRL+F2" and FileName
                // "Spots\cart-14.wav". The name prefix needs each category to be at least 3
                // characters long.
                items.Add(new CartItem
                {
                    Number = index + 1,
                    Name = category.Substring(0, 3).ToUpperInvariant() + " " + ((index % 12) + 1).ToString("00"),
                    Category = category,
                    Hotkey = GetHotkey(index),
                    FileName = category + @"\cart-" + (index + 1).ToString("00") + ".wav"
                });
            }
            return items;
        }

        public string GetSchemaPreview()
        {
            // Only returns the DDL text and executes nothing. `IF NOT EXISTS` lets the script run
            // again against a database that already has these tables.
            return @"
CREATE TABLE IF NOT EXISTS Artists (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS Songs (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Artist TEXT NOT NULL,
    Title TEXT NOT NULL,
    Category TEXT NOT NULL,
    Rotation TEXT NOT NULL,
    Year INTEGER,
    BPM INTEGER,
    FileName TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS PlaylistItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SongId INTEGER NOT NULL,
    Position INTEGER NOT NULL,
    StartTime TEXT,
    Player TEXT,
    FOREIGN KEY (SongId) REFERENCES Songs(Id)
);

CREATE TABLE IF NOT EXISTS Spots (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Client TEXT,
    Title TEXT NOT NULL,
    Category TEXT,
    FileName TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS PlayHistory (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SongId INTEGER NOT NULL,
    PlayedAt TEXT NOT NULL,
    Player TEXT,
    FOREIGN KEY (SongId) REFERENCES Songs(Id)
);

CREATE TABLE IF NOT EXISTS Settings (
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Clients (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Contact TEXT
);

CREATE TABLE IF NOT EXISTS SpotSchedules (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SpotId INTEGER NOT NULL,
    DayOfWeek INTEGER NOT NULL,
    Hour INTEGER NOT NULL,
    Minute INTEGER NOT NULL,
    FOREIGN KEY (SpotId) REFERENCES Spots(Id)
);

CREATE TABLE IF NOT EXISTS SpotLog (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SpotId INTEGER NOT NULL,
    PlayedAt TEXT NOT NULL,
    Status TEXT NOT NULL,
    FOREIGN KEY (SpotId) REFERENCES Spots(Id)
);

CREATE TABLE IF NOT EXISTS ClockTemplates (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Hour INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS ClockTemplateItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TemplateId INTEGER NOT NULL,
    Position INTEGER NOT NULL,
    ItemType TEXT NOT NULL,
    Category TEXT,
    FOREIGN KEY (TemplateId) REFERENCES ClockTemplates(Id)
);";
        }

        /// <summary>
        /// Named like the model type; it only maps positional arguments to a new `Song`.
        /// </summary>
        private static Song Song(int id, string artist, string title, string category, string rotation, int year, int bpm, string duration, string fileName)
        {
            return new Song { Id = id, Artist = artist, Title = title, Category = category, Rotation = rotation, Year = year, BPM = bpm, Duration = duration, FileName = fileName };
        }

        private static PlaylistTrack Track(int position, string startTime, string artist, string title, string category, string duration, string player, string status, string fileName)
        {
            return new PlaylistTrack { Position = position, StartTime = startTime, Artist = artist, Title = title, Category = category, Duration = duration, Player = player, Status = status, FileName = fileName };
        }

        /// <summary>
        /// Within each block of 12 the F-key number cycles 1-12, and the block picks the modifier:
        /// none, CTRL, SHIFT, then ALT. Index 40 gives "ALT+F5".
        /// </summary>
        private static string GetHotkey(int index)
        {
            int number = (index % 12) + 1;
            if (index < 12) return "F" + number;
            if (index < 24) return "CTRL+F" + number;
            if (index < 36) return "SHIFT+F" + number;
            return "ALT+F" + number;
        }
    }
}
