/*
 * Plain data models for a radio automation library, along with static Default factories that build
 * starting settings. LibraryState gathers every list and settings object into one root, and its
 * constructor fills each one so no member starts null. RadioCategories reduces category text to
 * one canonical form, so comparisons ignore case, spacing, punctuation and a few synonyms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AirRadioDemo.Models
{
    /// <summary>
    /// Default builds a new object on each call, so a caller can change it without affecting other
    /// defaults.
    /// </summary>
    public sealed class AutoDjSettings {public int ArtistSeparationMinutes {get;set;} public int SongSeparationMinutes {get;set;} public int CategoryRepeatLimit {get;set;} public string AutoCueMode {get;set;} public static AutoDjSettings Default() { return new AutoDjSettings {ArtistSeparationMinutes=10,SongSeparationMinutes=120,CategoryRepeatLimit=3,AutoCueMode="OFF"}; } }
    /// <summary>
    /// Default creates a new empty ScheduleSlots list and reads DateTime.Today at call time for
    /// both dates. EncoderAutoStart is a nullable bool, so it can also be null; Default sets it to
    /// true.
    /// </summary>
    public sealed class BroadcastSettings {public string StreamName {get;set;} public string StreamUrl {get;set;} public string StationWebsite {get;set;} public bool UseSchedule {get;set;} public DateTime StartDate {get;set;} public DateTime EndDate {get;set;} public string StartTime {get;set;} public string EndTime {get;set;} public List<BroadcastScheduleSlot> ScheduleSlots {get;set;} public string EncoderType {get;set;} public string EncoderHost {get;set;} public int EncoderPort {get;set;} public string EncoderUser {get;set;} public string EncoderPassword {get;set;} public string EncoderMount {get;set;} public int EncoderBitrate {get;set;} public bool? EncoderAutoStart {get;set;} public static BroadcastSettings Default() { return new BroadcastSettings { StreamName=string.Empty,StreamUrl=string.Empty,StationWebsite=string.Empty,UseSchedule=false,StartDate=DateTime.Today,EndDate=DateTime.Today,StartTime="00:00",EndTime="23:59",ScheduleSlots=new List<BroadcastScheduleSlot>(),EncoderType="ICECAST",EncoderHost=string.Empty,EncoderPort=8000,EncoderUser="source",EncoderPassword=string.Empty,EncoderMount="/stream",EncoderBitrate=128,EncoderAutoStart=true }; } }
    /// <summary>
    /// The constructor sets these values, so every new slot starts active for "EVERY DAY" from
    /// 00:00 to 23:59 until a caller changes it.
    /// </summary>
    public sealed class BroadcastScheduleSlot { public BroadcastScheduleSlot() { Active=true; Day="EVERY DAY"; StartTime="00:00"; EndTime="23:59"; } public bool Active {get;set;} public string Day {get;set;} public string StartTime {get;set;} public string EndTime {get;set;} }
    public sealed class CartItem
    {
        public int Number {get;set;} public string Name {get;set;} public string Category {get;set;} public string Hotkey {get;set;} public string FileName {get;set;}
    }

    public sealed class ClockTemplateItem
    {
        public int Position {get;set;} public string Offset {get;set;} public string ItemType {get;set;} public string Category {get;set;} public string Notes {get;set;}
    }

    /// <summary>
    /// Both lists are created in the constructor and have private setters, so callers add to them
    /// and cannot replace them with null. ScannedFiles is set on its own and is not derived from
    /// the two lists.
    /// </summary>
    public sealed class ImportResult
    {
        public ImportResult() { ImportedSongs = new List<Song>(); SkippedFiles = new List<string>(); }
        public IList<Song> ImportedSongs { get; private set; }
        public IList<string> SkippedFiles { get; private set; }
        public int ScannedFiles { get; set; }
    }

    public sealed class LibraryState
    {
        /// <summary>
        /// Each collection starts empty, not null. Categories is a new List copied from
        /// RadioCategories.All, so adding or removing a category here leaves the shared array
        /// unchanged. Each settings object comes from its Default factory.
        /// </summary>
        public LibraryState() { Songs=new List<Song>(); Carts=new List<CartItem>(); Playlist=new List<PlaylistTrack>(); History=new List<PlaylistTrack>(); ScheduleRules=new List<ScheduleRule>(); Spots=new List<SpotItem>(); SpotSchedules=new List<SpotScheduleItem>(); ProgramLists=new List<ProgramListItem>(); ProgramSchedules=new List<ProgramScheduleItem>(); Categories=new List<string>(RadioCategories.All); BroadcastSettings=BroadcastSettings.Default(); AutoDjSettings=AutoDjSettings.Default(); MonitorSettings=MonitorSettings.Default(); MicSettings=MicSettings.Default(); SafetySettings=SafetySettings.Default(); MixTimeSeconds=2.0; StartupMode="AUTO"; StationLogoPath=String.Empty; CommercialSpotMode="AFTER_SONG"; ButtonLanguage="EN"; QuaraNoFormTheme = "ORIGINAL"; QuaraNoPic = "VALMERIX"; }
        public List<Song> Songs {get;set;}
        public List<CartItem> Carts {get;set;}
        public List<PlaylistTrack> Playlist {get;set;}
        public List<PlaylistTrack> History {get;set;}
        public List<ScheduleRule> ScheduleRules {get;set;}
        public List<SpotItem> Spots {get;set;}
        public List<SpotScheduleItem> SpotSchedules {get;set;}
        public List<ProgramListItem> ProgramLists {get;set;}
        public List<ProgramScheduleItem> ProgramSchedules {get;set;}
        public List<string> Categories {get;set;}
        public BroadcastSettings BroadcastSettings {get;set;}
        public AutoDjSettings AutoDjSettings {get;set;}
        public MonitorSettings MonitorSettings {get;set;}
        public MicSettings MicSettings {get;set;}
        public SafetySettings SafetySettings {get;set;}
        public double MixTimeSeconds {get;set;}
        public string StartupMode{get;set;}
        public string StationLogoPath{get;set;}
        public string CommercialSpotMode{get;set;}
        public string ButtonLanguage{get;set;}
        public string QuaraNoFormTheme { get; set; }
        public string QuaraNoPic { get; set; }
    }

    /// <summary>
    /// Default leaves both device ids empty and names each device "Windows Default".
    /// </summary>
    public sealed class MonitorSettings {public string MainDeviceId {get;set;} public string MainDeviceName {get;set;} public string MonitorDeviceId {get;set;} public string MonitorDeviceName {get;set;} public string AudioEngineMode {get;set;} public string MixCurve {get;set;} public string AutoLevelMode {get;set;} public bool SafetyLimiter {get;set;} public bool ProcessorEnabled {get;set;} public string ProcessorPreset {get;set;} public static MonitorSettings Default() { return new MonitorSettings{MainDeviceId=string.Empty,MainDeviceName="Windows Default",MonitorDeviceId=string.Empty,MonitorDeviceName="Windows Default",AudioEngineMode="WINDOWS_SAFE",MixCurve="SMOOTH_RADIO",AutoLevelMode="CLASSIC",SafetyLimiter=true,ProcessorEnabled=false,ProcessorPreset="QUARANO CLEAN"}; } }
    /// <summary>
    /// VoiceBody (40) and VoiceClarity (25) are set in the constructor, not in Default's
    /// initializer, and Default still gets them because it calls the constructor. Clone copies all
    /// eight properties by hand, so any new property must be added to Clone or copies will silently
    /// lose it.
    /// </summary>
    public sealed class MicSettings {public MicSettings() { VoiceBody = 40; VoiceClarity = 25; } public int DeviceNumber {get;set;} public string DeviceName {get;set;} public float DuckingDb {get;set;} public float ThresholdDb {get;set;} public int AttackMs {get;set;} public int ReleaseMs {get;set;} public int VoiceBody {get;set;} public int VoiceClarity {get;set;} public static MicSettings Default() { return new MicSettings {DeviceNumber=-1,DeviceName=string.Empty,DuckingDb=-14f,ThresholdDb=-42f,AttackMs=35,ReleaseMs=180}; } public MicSettings Clone() { return new MicSettings {DeviceNumber=DeviceNumber,DeviceName=DeviceName,DuckingDb=DuckingDb,ThresholdDb=ThresholdDb,AttackMs=AttackMs,ReleaseMs=ReleaseMs,VoiceBody=VoiceBody,VoiceClarity=VoiceClarity}; } }

    public static class RadioCategories
    {
        /// <summary>
        /// Holds the canonical category names, each already in Normalize's form. LibraryState
        /// copies this array for its starting Categories.
        /// </summary>
        public static readonly string[] All = new string[] { "POP", "SLOW", "GREEK", "DANCE", "JINGLES", "ACOUSTIC", "BASS", "CLASSIC", "ROCK", "CURRENT1", "CURRENT2", "CURRENT3", "HOTCURRENT", "NOW", "OLDIES1", "OLDIES2", "OLDIES3", "SOUL", "SOUNDTRACK", "MUSIC", "OTHER", "SPOTS" };
        /// <summary>
        /// Static fields initialize in the order they are written, so All must stay above this
        /// line; if the two were swapped, All would be null here. The result is All without
        /// "SPOTS".
        /// </summary>
        public static readonly string[] MusicOnly = All.Where(category => !IsSpots(category)).ToArray();

        /// <summary>
        /// Works through Normalize, so "spot", "Commercials" and " Spots! " all count as spots, and
        /// null counts as not a spot.
        /// </summary>
        public static bool IsSpots(string category)
        {
            return string.Equals(Normalize(category), "SPOTS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// FormKC folds compatibility characters such as full-width letters into plain ones. After
        /// that, only letters and digits are kept, in upper case. For example, "Current 1" becomes
        /// "CURRENT1" and "hot-current" becomes "HOTCURRENT". The synonym checks run on this
        /// stripped text, so "jingle." becomes "JINGLES" and "Commercial" becomes "SPOTS". Null or
        /// whitespace input returns an empty string.
        /// </summary>
        public static string Normalize(string category)
        {
            if (string.IsNullOrWhiteSpace(category)) return String.Empty;
            string normalized = category.Normalize(NormalizationForm.FormKC);
            StringBuilder builder = new StringBuilder(normalized.Length);
            foreach (char value in normalized)
            {
                if (char.IsLetterOrDigit(value)) builder.Append(char.ToUpperInvariant(value));
            }
            string result = builder.ToString();
            if (string.Equals(result, "JINGLE", StringComparison.OrdinalIgnoreCase)) return "JINGLES";
            if (string.Equals(result, "SPOT", StringComparison.OrdinalIgnoreCase) || string.Equals(result, "COMMERCIAL", StringComparison.OrdinalIgnoreCase) || string.Equals(result, "COMMERCIALS", StringComparison.OrdinalIgnoreCase)) return "SPOTS";
            return result;
        }

        /// <summary>
        /// "pop" and "P.O.P" both normalize to "POP" and match. Two null or blank inputs both
        /// become empty and also match.
        /// </summary>
        public static bool Same(string left, string right)
        {
            return String.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a new list on each call, so a caller can edit it without changing All.
        /// </summary>
        public static IList<string> DefaultList()
        {
            return All.ToList();
        }

    }

    public sealed class ScheduleRule
    {
        public int Id {get;set;} public string Name {get;set;} public int StartHour {get;set;} public int EndHour {get;set;} public string CategoryPattern {get;set;} public string DaysOfWeek {get;set;}
    }

    public sealed class SafetySettings {public string EmergencyMusicFolder {get;set;} public bool AutomaticDailyBackup {get;set;} public int BackupRetentionDays {get;set;} public bool CrashRecovery {get;set;} public bool EventLogEnabled {get;set;} public bool LufsNormalizationEnabled {get;set;} public static SafetySettings Default(){return new SafetySettings{EmergencyMusicFolder=string.Empty,AutomaticDailyBackup=true,BackupRetentionDays=30,CrashRecovery=true,EventLogEnabled=true,LufsNormalizationEnabled=true};}}
    public sealed class PlaylistTrack
    {
        public PlaylistTrack() { }
        public int Position { get; set; }
        public string StartTime { get; set; }
        public string Artist { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string Duration { get; set; }
        public string Player { get; set; }
        public string Status { get; set; }
        public string FileName { get; set; }
        public int CueStartMilliseconds { get; set; }
        public int CueEndMilliseconds { get; set; }
    }

    public sealed class ProgramListItem
    {
        /// <summary>
        /// Tracks starts as an empty list, so a new program can be enumerated without a null check.
        /// </summary>
        public ProgramListItem() { Tracks=new List<ProgramTrackItem>(); }
        public int Id { get; set; }
        public string Name { get; set; }
        public List<ProgramTrackItem> Tracks { get; set; }

        /// <summary>
        /// A null or whitespace Name falls back to the id; for example, Id 7 shows as "PROGRAM 7".
        /// </summary>
        public override string ToString()
        {
            if (!String.IsNullOrWhiteSpace(Name)) return Name;
            return "PROGRAM " + Id;
        }
    }

    public sealed class ProgramScheduleItem
    {
        public int Id { get; set; }
        public int ProgramListId { get; set; }
        public string ProgramName { get; set; }
        public DateTime ScheduledAt { get; set; }
        public bool Active { get; set; }
        public string LastQueuedKey { get; set; }
    }

    public sealed class ProgramTrackItem
    {
        public int Position { get; set; }
        public string Artist { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string Duration { get; set; }
        public string FileName { get; set; }
        public int CueStartMilliseconds { get; set; }
        public int CueEndMilliseconds { get; set; }
    }

    /// <summary>
    /// SongsWithMissingFiles checks FileName and skips any song whose Category normalizes to SPOTS.
    /// </summary>
    public sealed class Song
    {
        public int Id { get; set; }
        public string Artist { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string Rotation { get; set; }
        public int Year { get; set; }
        public int BPM { get; set; }
        public string Duration { get; set; }
        public string FileName { get; set; }
        public int CueStartMilliseconds { get; set; }
        public int CueEndMilliseconds { get; set; }
        public bool AutoCueScanned { get; set; }
        public string AutoCueStatus { get; set; }
        public bool AudioLevelScanned { get; set; }
        public double AudioLevelRms { get; set; }
        public double AudioPeakLevel { get; set; }
        public DateTime DateAdded { get; set; }
    }

    /// <summary>
    /// SpotsWithMissingFiles reports a spot whose FileName cannot be found, regardless of Active.
    /// </summary>
    public sealed class SpotItem
    {
        public int Id { get; set; }
        public string Client { get; set; }
        public string Title { get; set; }
        public string FileName { get; set; }
        public string Duration { get; set; }
        public bool Active { get; set; }
    }

    public sealed class SpotScheduleItem
    {
        public int Id { get; set; }
        public int SpotId { get; set; }
        public string SpotTitle { get; set; }
        public string FileName { get; set; }
        public string Time { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string DaysOfWeek { get; set; }
        public bool Active { get; set; }
        public string LastQueuedDate { get; set; }
        public string PlayOrder { get; set; }
    }
}
