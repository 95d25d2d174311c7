/*
 * Builds and runs the main window of a radio automation program. The constructor styles the
 * window, creates the SQLite database, XML library store, audio engine and helper services beside
 * the executable, and leaves a marker file that shows this run has started. It then loads library
 * data, builds and themes the UI, and either starts the timers or shows a license overlay. The
 * fields hold the state the rest of the partial class shares: library lists, the play queue, deck
 * A/B controls, broadcast and watchdog timestamps, and string-coded mode settings. Work that needs
 * a visible window runs in the Shown handler, and only after the license check has passed.
 */
using AirRadioDemo.Audio;
using AirRadioDemo.Data;
using AirRadioDemo.Controls;
using AirRadioDemo.Models;
using AirRadioDemo.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace AirRadioDemo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Set as the window caption in the constructor.
        /// </summary>
        private const string VersionTitle = "VALMERIX 1.0.8 DEMO VERSION";
        private const int QueueTarget = 28;
        private const string NewEntryCategory = "NEW ENTRY";
        private const int NewEntryDays = 15;
        private const int BroadcastSpotPriorityLeadSeconds = 120;
        private const int BroadcastStandbyWarmupMilliseconds = 700;
        private const int BroadcastReturnStandbyMinimumSpotAgeMilliseconds = 1800;
        private const double BroadcastWarmupGraceSeconds = 5;
        private const double BroadcastLostAudioSeconds = 2;
        /// <summary>
        /// Modes are stored as these upper-case string codes, not enums. The startupMode and
        /// commercialSpotMode fields below start at the AUTO and AFTER_SONG codes.
        /// </summary>
        private const string StartupModeAuto = "AUTO";
        private const string StartupModeManual = "MANUAL";
        private const string StartupModeBroadcast = "BROADCAST";
        private const string AutoCueModeOff = "OFF";
        private const string AutoCueModeAuto = "AUTO";
        private const string MixCurveSmoothRadio = "SMOOTH_RADIO";
        private const string MixCurveClassicLinear = "CLASSIC_LINEAR";
        private const string AutoLevelOff = "OFF";
        private const string AutoLevelClassic = "CLASSIC";
        private const string AutoLevelProcessorLite = "PROCESSOR_LITE";
        private const string AutoLevelRadio = "RADIO";
        private const string AudioEngineDirectShow = "DIRECTSHOW_HQ";
        private const string AudioEngineWindowsSafe = "WINDOWS_SAFE";
        private const string CommercialSpotModeAfterSong = "AFTER_SONG";
        private const string CommercialSpotModeExactTime = "EXACT_TIME";
        private const int CrossfadeCuePaddingMilliseconds = 1700;
        private const double WatchdogStoppedSeconds = 1.1;
        private const double WatchdogStalledSeconds = 3.2;
        private const int WatchdogEndGraceMilliseconds = 650;
        private const int WatchdogSilenceRemainingMilliseconds = 2200;
        private const double AutoSilentRestartSeconds = 1.8;
        private const int MinimumSongSeparationMinutes = 120;
        private const int FixedGridRowHeight = 24;
        private const int LibraryGridRowLimit = 500;
        /// <summary>
        /// 0x000B is the Win32 WM_SETREDRAW message. Sent through SendMessage, a wParam of zero
        /// stops a window from repainting and a nonzero wParam lets it repaint again.
        /// </summary>
        private const int WmSetRedraw = 0x000B;
        /// <summary>
        /// Marked volatile, so reads and writes of this reference are not cached or reordered
        /// across threads.
        /// </summary>
        private volatile RuntimeGateInfo pendingRuntimeGate;
        private int runtimeGateCheckRunning;
        /// <summary>
        /// Uses the default case-sensitive string comparer, unlike the case-insensitive sets and
        /// dictionary declared below.
        /// </summary>
        private readonly Dictionary<string, DeferredAudioLoad> deferredAudioLoads = new Dictionary<string, DeferredAudioLoad>();
        private readonly RadioDatabase database;
        private readonly AudioEngine audio;
        private readonly MonitorAudioPlayer monitorAudio;
        private readonly MusicImportService importer;
        private readonly AutoCueService autoCue;
        private readonly LibraryStore store;
        private readonly AutoQueueService autoQueue;
        private readonly StationSafetyService safetyService;
        private readonly ProcessorHost processorHost;
        private readonly Random random = new Random();
        /// <summary>
        /// Compares keys with OrdinalIgnoreCase, so two keys that differ only in letter case count
        /// as the same entry.
        /// </summary>
        private readonly HashSet<string> queuedSpotKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> unavailableAutoFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed case-insensitively, so a deck name looks up the same factor whether it is written
        /// "A" or "a".
        /// </summary>
        private readonly Dictionary<string, double> deckLevelFactors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly List<SpotScheduleItem> pendingScheduledSpotBreak = new List<SpotScheduleItem>();
        private readonly List<Button> musicOnlyFeatureButtons = new List<Button>();
        /// <summary>
        /// These three dictionaries are keyed by control reference and hold one entry per control
        /// or grid.
        /// </summary>
        private readonly Dictionary<Control, Color> originalBackColors = new Dictionary<Control, Color>();
        private readonly Dictionary<Control, Color> originalForeColors = new Dictionary<Control, Color>();
        private readonly Dictionary<DataGridView, DataGridViewCellStyle[]> originalGridStyles = new Dictionary<DataGridView, DataGridViewCellStyle[]>();
        private readonly List<Control> modernSkinOnlyControls = new List<Control>();
        private readonly List<TableLayoutPanel> deckHeaderLayouts = new List<TableLayoutPanel>();
        private List<Song> songs;
        private List<CartItem> carts;
        private List<ScheduleRule> scheduleRules;
        private List<SpotItem> spots;
        private List<SpotScheduleItem> spotSchedules;
        private List<ProgramListItem> programLists;
        private List<ProgramScheduleItem> programSchedules;
        private List<string> categories;
        private List<PlaylistTrack> history;
        /// <summary>
        /// A BindingList raises ListChanged when items are added, removed or replaced, so controls
        /// bound to it can follow the queue's changes.
        /// </summary>
        private BindingList<PlaylistTrack> queue;
        private AutoDjSettings autoDjSettings;
        private BroadcastSettings broadcastSettings;
        private MonitorSettings monitorSettings;
        private MicSettings micSettings;
        private SafetySettings safetySettings;
        private string startupMode = StartupModeAuto;
        private string stationLogoPath = string.Empty;
        private string commercialSpotMode = CommercialSpotModeAfterSong;
        private string buttonLanguage = "EN";
        private string quaraNoFormTheme = "ORIGINAL";
        private string quaraNoPic = "VALMERIX";
        private bool exitLogoutConfirmed;
        private bool licenseActivated;
        private bool startupAppliedAfterLicense;
        private bool musicOnlyEdition;
        private bool micOnAirEnabled;
        private DataGridView libraryGrid;
        private DataGridView queueGrid;
        private DataGridView historyGrid;
        private Font queueCardFont;
        private TableLayoutPanel mainRoot;
        private Control deckAView;
        private Control deckBView;
        private Control queueView;
        private Control libraryView;
        private Control bottomView;
        private Control skinAuxView;
        private Control skinNowPlayingView;
        private Control skinBroadcastView;
        private TableLayoutPanel skinShell;
        private FlowLayoutPanel skinSidebar;
        private Panel skinHeader;
        private Label skinTitle;
        private Label skinStatus;
        private Label skinNowTitle;
        private Label skinNowArtist;
        private Label skinNowTime;
        private ListBox skinSpotList;
        private ListBox skinScheduleList;
        private BroadcastSignalMeter skinBroadcastMeter;
        private Panel referenceSkinSurface;
        private Label referenceNowTitle;
        private Label referenceNowArtist;
        private Label referenceNowTime;
        private TableLayoutPanel deckALayout;
        private TableLayoutPanel deckBLayout;
        private TableLayoutPanel libraryWorkspaceLayout;
        private TextBox search;
        private ComboBox categoryFilter;
        private ComboBox mixTimeBox;
        private Label libraryTitle;
        private Label libraryCountLabel;
        private Label libraryDateLabel;
        private Button healthButton;
        private Label status;
        private Label clockLabel;
        private Label clockSecondsLabel;
        private string lastClockText = string.Empty;
        private string lastClockSecondsText = string.Empty;
        private Label spotOnAirBanner;
        private Label songA;
        private Label songB;
        private Label timeA;
        private Label timeB;
        private Label totalTimeA;
        private Label totalTimeB;
        private Label remainingTimeA;
        private Label remainingTimeB;
        private Label onAirA;
        private Label onAirB;
        private ProgressBar posA;
        private ProgressBar posB;
        private TrackBar volA;
        private TrackBar volB;
        private VuMeter meterA;
        private VuMeter meterB;
        private BroadcastSignalMeter broadcastMeter;
        private LogoBox stationLogoBox;
        private LogoBox deckArtworkA;
        private LogoBox deckArtworkB;
        private int deckArtworkRequestA;
        private int deckArtworkRequestB;
        private bool instantJingleArtworkActive;
        private string instantJingleArtworkDeck;
        private Panel licenseOverlay;
        private Button autoButton;
        private Button manualButton;
        private Button broadcastStartButton;
        private Button broadcastStopButton;
        private Button micOnAirButton;
        private MicVoiceMeter micVoiceMeter;
        private Button[] instantButtons;
        /// <summary>
        /// Windows Forms timers raise Tick on the UI thread, so their handlers can update controls
        /// without marshalling.
        /// </summary>
        private System.Windows.Forms.Timer timer;
        private System.Windows.Forms.Timer fadeTimer;
        private Song loadedA;
        private Song loadedB;
        private bool manualLoadedA;
        private bool manualLoadedB;
        private PlaylistTrack currentTrack;
        /// <summary>
        /// Starts as null, meaning no deck is active yet. nextDeck starts at "A".
        /// </summary>
        private string activeDeck;
        private string nextDeck = "A";
        private string librarySort = "Artist";
        private string lastScheduleSignature = string.Empty;
        private bool automatic = true;
        private bool fading;
        private bool broadcasting;
        private bool broadcastRequested;
        private bool broadcastFallbackToAuto;
        private bool broadcastBlinkOn;
        private bool broadcastFadeIn;
        private bool broadcastWaitingForAudio;
        private bool broadcastBufferAfterSpots;
        private bool broadcastStandby;
        private bool broadcastInterruptedForSpots;
        private bool broadcastScheduleControlled;
        private bool autoCueScanning;
        private int fadeStep;
        private int fadeTotalSteps = 10;
        /// <summary>
        /// Starts at -1, which lies outside any valid row index.
        /// </summary>
        private int queueDragIndex = -1;
        /// <summary>
        /// Starts at -1, which lies outside the 0–23 range of an hour of the day.
        /// </summary>
        private int lastScheduleHour = -1;
        private bool librarySortDescending;
        private double mixTimeSeconds = 2.0;
        private bool spotBlinkOn;
        /// <summary>
        /// DateTime.MinValue is the "not set" value for these timestamps. It is earlier than any
        /// real time, so a test such as "now &gt;= field" is true at once.
        /// </summary>
        private DateTime nextSpotBlink = DateTime.MinValue;
        private DateTime deckNotPlayingSince = DateTime.MinValue;
        private DateTime deckPositionStalledSince = DateTime.MinValue;
        private DateTime broadcastNotPlayingSince = DateTime.MinValue;
        private DateTime broadcastRetryAt = DateTime.MinValue;
        private DateTime broadcastLastStart = DateTime.MinValue;
        private DateTime nextBroadcastBlink = DateTime.MinValue;
        private DateTime nextBroadcastFadeStep = DateTime.MinValue;
        private DateTime currentTrackStartedAt = DateTime.MinValue;
        private DateTime broadcastStandbyStartedAt = DateTime.MinValue;
        private DateTime broadcastStandbyRetryAt = DateTime.MinValue;
        private DateTime broadcastScheduleSuppressedUntil = DateTime.MinValue;
        private DateTime lastRuntimeErrorAt = DateTime.MinValue;
        private DateTime lastSkinRefreshAt = DateTime.MinValue;
        private DateTime lastHealthCheckAt = DateTime.MinValue;
        private DateTime nextAutoQueueRefillAt = DateTime.MinValue;
        private HealthCheckResult currentHealth;
        private bool healthCheckRunning;
        private bool emergencyMusicActive;
        private DateTime lastAutoRecoveryAt = DateTime.MinValue;
        private DateTime autoSilentSince = DateTime.MinValue;
        private DateTime nextLicenseRuntimeCheck = DateTime.MinValue;
        private DateTime demoExpiresAt = DateTime.MinValue;
        private string watchdogDeck = string.Empty;
        /// <summary>
        /// Starts at -1 with an empty watchdogDeck, so neither holds a real deck or playback
        /// position at first.
        /// </summary>
        private int watchdogPosition = -1;
        private string broadcastFadeOutDeck = string.Empty;
        private string lastQueueRenderSignature = string.Empty;
        private Icon windowIcon;
        /// <summary>
        /// Both fields are readonly and are set only in the constructor.
        /// </summary>
        private readonly string runningMarkerPath;
        private readonly bool previousRunUnclean;

        /// <summary>
        /// Native user32 SendMessage import; it pairs with the WmSetRedraw constant above.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error report why releasing an icon handle
        /// failed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// The order below matters. Services exist before LoadLibrary, data is loaded before the
        /// layout is built, and the layout exists before the themes, button language and settings
        /// are applied to its controls.
        /// </summary>
        public MainForm()
        {
            Text = VersionTitle;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1100, 680);
            BackColor = Color.FromArgb(6, 17, 31);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9F);
            // DoubleBuffered together with these paint styles draws each frame off screen and
            // repaints the whole form on resize, which reduces flicker on this large, busy form.
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            ApplyWindowIcon();

            // The database, library store, safety service and marker file all live in the
            // application base directory, not in a per-user folder.
            database = new RadioDatabase(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "airradio.sqlite"));
            audio = new AudioEngine();
            // Turns on the engine's AsyncFilePreparation option before any files are loaded.
            audio.AsyncFilePreparation = true;
            monitorAudio = new MonitorAudioPlayer();
            importer = new MusicImportService();
            autoCue = new AutoCueService();
            store = new LibraryStore(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AirRadioLibrary.xml"));
            autoQueue = new AutoQueueService();
            safetyService = new StationSafetyService(AppDomain.CurrentDomain.BaseDirectory);
            processorHost = new ProcessorHost();
            // The marker must be checked before it is written below. Otherwise File.Exists would
            // always find it and previousRunUnclean would always be true.
            runningMarkerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuaraNo.running");
            previousRunUnclean = File.Exists(runningMarkerPath);
            // The "O" format writes a round-trip ISO 8601 timestamp. Any write failure is ignored,
            // so a read-only folder does not stop startup; only the marker is lost.
            try { File.WriteAllText(runningMarkerPath, DateTime.Now.ToString("O")); }
            catch { }
            musicOnlyEdition = ProductBrand.IsMusicOnly;
            // Demo builds count as activated without reading the gate. Other builds are activated
            // only if the saved gate loads as valid.
            licenseActivated = ProductBrand.IsDemo || RuntimeGateService.LoadGate().IsValid;
            if (ProductBrand.IsDemo)
            {
                // The demo deadline counts from construction. With a DemoMinutes of 30, for
                // example, a form built at 10:00 expires at 10:30.
                demoExpiresAt = DateTime.Now.AddMinutes(ProductBrand.DemoMinutes);
            }
            // The library is loaded first, and the backup runs right after it, before any UI is
            // built.
            LoadLibrary();
            RunAutomaticBackup();
            InitializeLayout();
            ApplyEditionUi();
            // Theme, picture and button language are applied after InitializeLayout, because they
            // work on controls that only exist once the layout is built.
            ApplyQuaraNoFormTheme(quaraNoFormTheme);
            ApplyQuaraNoPic(quaraNoPic);
            UiLanguageService.ApplyButtons(this);
            // Loaded settings are pushed into the controls before the first library, queue and
            // instant-button refresh and before UpdateMode.
            ApplyLoadedSettingsToUi();
            RefreshLibrary();
            RefreshQueue();
            RefreshInstantLabels();
            UpdateMode();
            // Only a licensed run rebuilds the queue, refreshes it and starts the timers. An
            // unlicensed run stays idle behind the overlay.
            if (licenseActivated)
            {
                // The library is saved only when the rebuild reports a change. RefreshQueue runs
                // afterwards either way, so the grid shows the rebuilt queue.
                if (RebuildAutomaticQueueForSchedule()) SaveLibrary();
                RefreshQueue();
                StartTimers();
            }
            else
            {
                ShowLicenseOverlay();
                Say("QUARANO PRO LOCKED - open Settings and insert license key");
            }
            // Shown is raised when the form is first displayed. An unlicensed run shows the
            // overlay again and returns, so processor start, startup mode and streaming never run
            // for it.
            Shown += delegate {
                if (!licenseActivated)
                {
                    ShowLicenseOverlay();
                    return;
                }
                // Set before the startup steps run. It records that the startup mode was applied
                // on a licensed run.
                startupAppliedAfterLicense = true;
                StartProcessorIfEnabled();
                ApplyStartupMode();
                // AutoDJ settings are normalized after the startup mode is applied and before live
                // streaming starts.
                autoDjSettings = NormalizeAutoDjSettings(autoDjSettings);
                StartLiveStreamingAtStartup();
            };
        }
    }
}
