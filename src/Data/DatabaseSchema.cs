/*
 * Holds one SQL script that creates eleven tables in a SQLite-style database (songs, artists,
 * spots, schedules, logs, settings and hour clock templates) when the script is run against a
 * connection. Each statement uses IF NOT EXISTS, so running it again leaves existing tables and
 * their rows untouched. For the same reason, column changes made here later never reach a table
 * that already exists. Several tables link to others only by text: Songs.Artist and Spots.Client
 * hold names rather than ids. Times such as StartTime and PlayedAt are stored as TEXT, so their
 * format is set by whichever code writes them.
 */
namespace AirRadioDemo.Data
{
    internal static class DatabaseSchema
    {
        /// <summary>
        /// Settings is a key/value store with Key as primary key, so there is at most one row per
        /// key. SpotSchedules holds one row per weekday/hour/minute slot for a spot.
        /// </summary>
        public const string CreateSql = @"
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
}
