/*
 * Supplies the main form's private helper controls and the logic run from its periodic updates.
 * Spot tracks are matched by a key built from the normalized file path (or title, when there is no
 * path) plus an HH:mm time read from the track's Status text. These keys let the form remove
 * duplicate queued spots and check whether a schedule is already queued or playing. The schedule
 * checks compare the given time with state kept on the form (LastQueuedKey, lastScheduleHour,
 * lastScheduleSignature), so repeated calls act only once per window or change. Deck, meter and
 * banner updates recompute all of their display values on each call. Closing needs
 * exitLogoutConfirmed, and Dispose saves and waits for pending writes before it releases timers
 * and audio.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AirRadioDemo.Audio;
using AirRadioDemo.Controls;
using AirRadioDemo.Models;
using AirRadioDemo.Services;

namespace AirRadioDemo
{
    public sealed partial class MainForm : Form
    {
        private static readonly int BroadcastReturnStandbyLeadMilliseconds = 0;
        /// <summary>
        /// Record that pairs a file path with an action and a start time; it has no behaviour of
        /// its own.
        /// </summary>
        private sealed class DeferredAudioLoad
        {
            internal string File;
            internal Action Retry;
            internal DateTime Started;
        }
        private static readonly Color Blue = Color.FromArgb(18, 96, 151);
        private static readonly Color Green = Color.FromArgb(17, 126, 59);
        private static readonly Color Red = Color.FromArgb(163, 47, 40);
        private static readonly Color Gray = Color.FromArgb(65, 75, 88);
        private static readonly Color QueueDarkBlue = Color.FromArgb(4, 24, 47);
        private static readonly Color QueueDarkBlueAlt = Color.FromArgb(7, 32, 61);
        private static readonly Color QueueDarkBlueHeader = Color.FromArgb(7, 42, 78);
        /// <summary>
        /// Progress payload for one song: the song, its cue result, and its position Index out of
        /// Total.
        /// </summary>
        private sealed class AutoCueProgress
        {
            public Song Song { get; set; }
            public AutoCueResult Result { get; set; }
            public int Index { get; set; }
            public int Total { get; set; }
        }

        /// <summary>
        /// Totals of succeeded and failed cue operations, plus a reason text.
        /// </summary>
        private sealed class AutoCueSummary
        {
            public int Ok { get; set; }
            public int Failed { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// Button that handles the second click of a fast double-click as another press, so each
        /// click of a rapid pair goes through normal click handling instead of being taken as a
        /// double-click.
        /// </summary>
        private sealed class QueueMoveButton : Button
        {
            protected override void WndProc(ref Message message)
            {
                // Turn WM_LBUTTONDBLCLK into a plain WM_LBUTTONDOWN.
                if (message.Msg == 0x0203)
                {
                    message.Msg = 0x0201;
                }
                base.WndProc(ref message);
            }
        }

        /// <summary>
        /// Grid that is double-buffered and fully repainted on resize, which reduces flicker while
        /// rows change.
        /// </summary>
        private sealed class StableDataGridView : DataGridView
        {
            public StableDataGridView()
            {
                DoubleBuffered = true;
                SetStyle(
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
                // Applies the changed style bits to the control's existing window.
                UpdateStyles();
            }
        }

        /// <summary>
        /// Label that paints itself (UserPaint) instead of using the default label drawing; it is
        /// double-buffered and has a fixed size.
        /// </summary>
        private sealed class StableLabel : Label
        {
            public StableLabel()
            {
                SetStyle(
                    ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
                DoubleBuffered = true;
                // With AutoSize off the label keeps its laid-out size, and OnPaint cuts long text
                // with an ellipsis.
                AutoSize = false;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // The background is filled here because AllPaintingInWmPaint removes the separate
                // background-erase step.
                using (SolidBrush background = new SolidBrush(BackColor))
                {
                    e.Graphics.FillRectangle(background, ClientRectangle);
                }

                // The text area is the client area minus Padding, clamped to at least 1×1; for
                // example, Width 10 with left and right padding of 6 gives 10-12 = -2, which
                // becomes 1.
                Rectangle textRect = new Rectangle(
                    Padding.Left,
                    Padding.Top,
                    Math.Max(1, Width - Padding.Left - Padding.Right),
                    Math.Max(1, Height - Padding.Top - Padding.Bottom));
                // NoPrefix shows '&' literally instead of as a mnemonic underline; EndEllipsis
                // trims overflowing text with an ellipsis.
                TextRenderer.DrawText(
                    e.Graphics,
                    Text,
                    Font,
                    textRect,
                    ForeColor,
                    BackColor,
                    TextFormatFlagsFromAlignment(TextAlign) | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

                // FixedSingle draws a one-pixel white border, not the system border color.
                if (BorderStyle == BorderStyle.FixedSingle)
                {
                    ControlPaint.DrawBorder(e.Graphics, ClientRectangle, Color.White, ButtonBorderStyle.Solid);
                }
                else if (BorderStyle == BorderStyle.Fixed3D)
                {
                    ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, Border3DStyle.Sunken);
                }
            }

            /// <summary>
            /// Maps the nine ContentAlignment values to TextRenderer flags: the column picks the
            /// horizontal flag, and the vertical flag starts as center and is replaced for the top
            /// and bottom rows; BottomRight, for example, gives Right | Bottom.
            /// </summary>
            private static TextFormatFlags TextFormatFlagsFromAlignment(ContentAlignment alignment)
            {
                TextFormatFlags flags = TextFormatFlags.VerticalCenter;
                if (alignment == ContentAlignment.TopLeft ||
                    alignment == ContentAlignment.MiddleLeft ||
                    alignment == ContentAlignment.BottomLeft)
                {
                    flags |= TextFormatFlags.Left;
                }
                else if (alignment == ContentAlignment.TopRight ||
                    alignment == ContentAlignment.MiddleRight ||
                    alignment == ContentAlignment.BottomRight)
                {
                    flags |= TextFormatFlags.Right;
                }
                else
                {
                    flags |= TextFormatFlags.HorizontalCenter;
                }

                if (alignment == ContentAlignment.TopLeft ||
                    alignment == ContentAlignment.TopCenter ||
                    alignment == ContentAlignment.TopRight)
                {
                    // TextFormatFlags.Top is zero, so clearing VerticalCenter is what actually
                    // places the text at the top.
                    flags &= ~TextFormatFlags.VerticalCenter;
                    flags |= TextFormatFlags.Top;
                }
                else if (alignment == ContentAlignment.BottomLeft ||
                    alignment == ContentAlignment.BottomCenter ||
                    alignment == ContentAlignment.BottomRight)
                {
                    // VerticalCenter is cleared so that only one vertical flag remains next to
                    // Bottom.
                    flags &= ~TextFormatFlags.VerticalCenter;
                    flags |= TextFormatFlags.Bottom;
                }

                return flags;
            }
        }

        /// <summary>
        /// Decorative waveform built from a fixed mix of sines, not from audio data; bars left of
        /// the played position use the full Accent color, and a timer repaints the strip.
        /// </summary>
        private sealed class LiveWaveformStrip : Control
        {
            private readonly System.Windows.Forms.Timer repaintTimer;

            public ProgressBar PositionSource { get; set; }
            public Color Accent { get; set; }

            public LiveWaveformStrip()
            {
                DoubleBuffered = true;
                BackColor = Color.FromArgb(5, 20, 34);
                Accent = Color.DeepSkyBlue;
                // At 180 ms the strip repaints about five and a half times a second; a hidden
                // strip skips invalidation but the timer keeps ticking.
                repaintTimer = new System.Windows.Forms.Timer { Interval = 180 };
                repaintTimer.Tick += delegate
                {
                    if (Visible) Invalidate();
                };
                repaintTimer.Start();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Rectangle area = ClientRectangle;
                // Below 4 pixels there is no room for the 2-pixel margins on each side.
                if (area.Width < 4 || area.Height < 4) return;
                e.Graphics.Clear(BackColor);
                int center = area.Height / 2;
                // Played pixel = Width × Value / Maximum in integer math; for example, Width 300,
                // Value 250, Maximum 1000 gives 75. A null source or a Maximum of zero counts as
                // nothing played.
                int played = PositionSource == null || PositionSource.Maximum <= 0
                    ? 0
                    : area.Width * PositionSource.Value / PositionSource.Maximum;
                using (Pen basePen = new Pen(Color.FromArgb(70, Accent), 1f))
                using (Pen playedPen = new Pen(Accent, 1.4f))
                using (Pen markPen = new Pen(Color.White, 2f))
                {
                    // Bars are placed every 3 pixels, starting 2 pixels in and stopping 2 pixels
                    // before the right edge.
                    for (int x = 2; x < area.Width - 2; x += 3)
                    {
                        // The weights 0.55 + 0.30 + 0.15 add up to 1, so the absolute sum stays
                        // within 0..1 and bar height never exceeds center-3.
                        double wave = Math.Abs(
                            Math.Sin(x * 0.071) * 0.55 +
                            Math.Sin(x * 0.019) * 0.30 +
                            Math.Sin(x * 0.163) * 0.15);
                        // A minimum half-height of 2 keeps a visible bar where the sines nearly
                        // cancel.
                        int height = Math.Max(2, (int)(wave * (center - 3)));
                        e.Graphics.DrawLine(x <= played ? playedPen : basePen, x, center - height, x, center + height);
                    }
                    if (played > 0)
                    {
                        // The white playhead marker is drawn only once the played position is past
                        // x = 0.
                        e.Graphics.DrawLine(markPen, played, 2, played, area.Height - 3);
                    }
                }
            }

            protected override void Dispose(bool disposing)
            {
                // The control owns the repaint timer; disposing the timer ends the repaint ticks.
                if (disposing && repaintTimer != null) repaintTimer.Dispose();
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Draws the Logo image inside a black frame with a bordered edge, either stretched or
        /// fitted with its aspect ratio kept; without an image it draws gold placeholder text.
        /// </summary>
        private sealed class LogoBox : Control
        {
            public Image Logo { get; set; }
            public bool StretchLogo { get; set; }
            public string PlaceholderText { get; set; }

            public LogoBox()
            {
                BackColor = Color.Black;
                ForeColor = Color.Gold;
                PlaceholderText = "QUARANO PRO";
                DoubleBuffered = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Rectangle outer = ClientRectangle;
                using (SolidBrush blackFrame = new SolidBrush(Color.Black))
                {
                    e.Graphics.FillRectangle(blackFrame, outer);
                }
                ControlPaint.DrawBorder(
                    e.Graphics,
                    outer,
                    Color.FromArgb(95, 120, 145),
                    ButtonBorderStyle.Solid);
                // The inner area is inset by Padding plus one pixel for the border, and each side
                // is clamped to at least 1.
                Rectangle inner = new Rectangle(
                    Padding.Left + 1,
                    Padding.Top + 1,
                    Math.Max(1, Width - Padding.Left - Padding.Right - 2),
                    Math.Max(1, Height - Padding.Top - Padding.Bottom - 2));

                if (Logo == null)
                {
                    // Blank placeholder text falls back to the default caption.
                    string text = string.IsNullOrWhiteSpace(PlaceholderText)
                        ? "QUARANO PRO"
                        : PlaceholderText;
                    using (Font font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold))
                        TextRenderer.DrawText(e.Graphics, text, font, inner, Color.Gold, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    return;
                }
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                if (StretchLogo)
                {
                    e.Graphics.DrawImage(Logo, inner);
                }
                else
                {
                    // The fit scale is the smaller of the two ratios; for example, an inner area
                    // of 200×100 and a 400×100 logo give min(0.5, 1) = 0.5, so the logo is drawn
                    // at 200×50 with drawY = Top + 25.
                    float scale = Math.Min((float)inner.Width / Logo.Width, (float)inner.Height / Logo.Height);
                    int drawWidth = Math.Max(1, (int)Math.Round(Logo.Width * scale));
                    int drawHeight = Math.Max(1, (int)Math.Round(Logo.Height * scale));
                    int drawX = inner.Left + (inner.Width - drawWidth) / 2;
                    int drawY = inner.Top + (inner.Height - drawHeight) / 2;
                    e.Graphics.DrawImage(Logo, new Rectangle(drawX, drawY, drawWidth, drawHeight));
                }
            }

            /// <summary>
            /// The box takes ownership of whatever image is assigned to Logo and disposes it, so an
            /// image also used elsewhere is disposed here too.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && Logo != null)
                {
                    Logo.Dispose();
                    Logo = null;
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Parses the spot time from the track's Status into a time of day; returns false for a
        /// null track or empty status, and also when the status holds text that is not a time
        /// (NormalizeSpotTime then returns upper-cased raw text that fails to parse).
        /// </summary>
        private static bool TryGetSpotTrackTime(PlaylistTrack track, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            string statusTime = ExtractSpotStatusTime(track == null ? null : track.Status);
            if (string.IsNullOrWhiteSpace(statusTime)) return false;
            return TimeSpan.TryParse(statusTime, out time);
        }

        /// <summary>
        /// Keeps the first queued spot for each scheduled-time-plus-identity key and removes later
        /// ones, comparing without regard to case; non-spot tracks are untouched. Returns how many
        /// were removed.
        /// </summary>
        private int RemoveDuplicateScheduledSpotsFromQueue()
        {
            if (queue == null || queue.Count == 0) return 0;
            int removed = 0;
            HashSet<string> seenTimeSpotIdentity = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < queue.Count; i++)
            {
                PlaylistTrack track = queue[i];
                if (!IsSpotTrack(track)) continue;
                string scheduledTime = ExtractSpotStatusTime(track.Status);
                string identity = scheduledTime + "|" + SpotIdentity(track.FileName, track.Title);
                // "|" means both the time and the identity are empty, so there is nothing to
                // compare and such spots are kept.
                if (identity == "|") continue;
                if (seenTimeSpotIdentity.Contains(identity))
                {
                    queue.RemoveAt(i);
                    removed++;
                    // Steps back so the item that shifted into slot i is checked on the next pass.
                    i--;
                    continue;
                }
                seenTimeSpotIdentity.Add(identity);
            }
            return removed;
        }

        /// <summary>
        /// True when the current track or any queued track is a spot with the same identity and the
        /// same normalized time; for example, schedule Time "9:05" matches a status of "SPOT
        /// 09:05".
        /// </summary>
        private bool IsSpotAlreadyQueuedOrPlaying(SpotScheduleItem schedule)
        {
            string identity = SpotIdentity(schedule == null ? null : schedule.FileName, schedule == null ? null : schedule.SpotTitle);
            string scheduleTime = NormalizeSpotTime(schedule == null ? null : schedule.Time);
            // A schedule with no identity or no time cannot be matched, so it is reported as not
            // queued.
            if (identity.Length == 0 || scheduleTime.Length == 0) return false;
            if (IsMatchingScheduledSpot(currentTrack, identity, scheduleTime)) return true;
            if (queue == null) return false;
            foreach (PlaylistTrack track in queue)
            {
                if (IsMatchingScheduledSpot(track, identity, scheduleTime)) return true;
            }
            return false;
        }

        private static bool IsMatchingScheduledSpot(PlaylistTrack track, string identity, string scheduleTime)
        {
            if (!IsSpotTrack(track)) return false;
            string trackIdentity = SpotIdentity(track.FileName, track.Title);
            if (!string.Equals(trackIdentity, identity, StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals(ExtractSpotStatusTime(track.Status), scheduleTime, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds "dateKey|HH:mm|identity"; when there is no file or title, the identity becomes
        /// "id:" plus the schedule Id, and a null schedule gives "id:0".
        /// </summary>
        private static string SpotDueKey(SpotScheduleItem schedule, string dateKey)
        {
            string identity = SpotIdentity(schedule == null ? null : schedule.FileName, schedule == null ? null : schedule.SpotTitle);
            if (identity.Length == 0) identity = "id:" + (schedule == null ? 0 : schedule.Id);
            return (dateKey ?? string.Empty) + "|" + NormalizeSpotTime(schedule == null ? null : schedule.Time) + "|" + identity;
        }

        /// <summary>
        /// The path normalized by MusicImportService.NormalizePath is used first; the normalized
        /// title is used only when the path normalizes to empty.
        /// </summary>
        private static string SpotIdentity(string fileName, string title)
        {
            string normalizedFile = MusicImportService.NormalizePath(fileName);
            if (normalizedFile.Length > 0) return normalizedFile;
            return NormalizeScheduleText(title);
        }

        /// <summary>
        /// Removes a leading "SPOT" without regard to case and normalizes the rest; for example, "
        /// SPOT 9:5 " becomes "9:5", which parses as 09:05 and returns "09:05".
        /// </summary>
        private static string ExtractSpotStatusTime(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return string.Empty;
            string trimmed = status.Trim();
            if (trimmed.StartsWith("SPOT", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(4).Trim();
            }
            return NormalizeSpotTime(trimmed);
        }

        /// <summary>
        /// Times that parse become two-digit hh:mm, dropping seconds and the day part ("14:30:45"
        /// gives "14:30", "1.02:00" gives "02:00"). Text that does not parse is returned trimmed
        /// and upper-cased, so equal raw texts still compare equal.
        /// </summary>
        private static string NormalizeSpotTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            TimeSpan parsed;
            if (TimeSpan.TryParse(value.Trim(), out parsed))
            {
                return parsed.ToString(@"hh\:mm");
            }
            return value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Lower-cases the text, keeps letters and digits, turns whitespace into single spaces and
        /// drops punctuation; for example, "  Rock-FM   Promo! " becomes "rockfm promo".
        /// </summary>
        private static string NormalizeScheduleText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            StringBuilder builder = new StringBuilder(value.Length);
            string lower = value.Trim().ToLowerInvariant();
            foreach (char ch in lower)
            {
                if (char.IsLetterOrDigit(ch)) builder.Append(ch);
                else if (char.IsWhiteSpace(ch)) builder.Append(' ');
            }
            return string.Join(" ", builder.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Queues an active schedule's program list at the front once now falls within 30 seconds
        /// before to 90 seconds after ScheduledAt, then deactivates the schedule and records its
        /// key. The loop walks a copy of the list so changes made while queuing do not break it. A
        /// missing or empty program list deactivates the schedule without queuing or saving.
        /// </summary>
        private void CheckProgramSchedules(DateTime now)
        {
            if (programSchedules == null || programSchedules.Count == 0 || programLists == null || programLists.Count == 0) return;
            foreach (ProgramScheduleItem schedule in programSchedules.ToList())
            {
                if (!schedule.Active || schedule.ScheduledAt == DateTime.MinValue) continue;
                DateTime windowStart = schedule.ScheduledAt.AddSeconds(-30);
                DateTime windowEnd = schedule.ScheduledAt.AddSeconds(90);
                // The key combines Id with the scheduled minute; for example, Id 7 at 14:30 ends
                // in "1430", so a given schedule time is queued at most once.
                string queueKey = schedule.Id + "|" + schedule.ScheduledAt.ToString("yyyyMMddHHmm");
                if (now < windowStart || now > windowEnd) continue;
                if (string.Equals(schedule.LastQueuedKey, queueKey, StringComparison.OrdinalIgnoreCase)) continue;

                ProgramListItem programList = programLists.FirstOrDefault(item => item.Id == schedule.ProgramListId);
                if (programList == null || programList.Tracks == null || programList.Tracks.Count == 0)
                {
                    schedule.Active = false;
                    schedule.LastQueuedKey = queueKey;
                    continue;
                }
                // "CLOCK" is passed as the source label for the queued program tracks.
                QueueProgramListFirst(programList, "CLOCK");
                schedule.Active = false;
                schedule.LastQueuedKey = queueKey;
                // Saves after each queued schedule, so the deactivation and key persist.
                SaveLibrary();
            }
        }

        /// <summary>
        /// DaysOfWeek is a comma-separated list of DayOfWeek numbers (Sunday = 0 to Saturday = 6);
        /// for example, "1,3,5" means Monday, Wednesday and Friday. A blank list or a null schedule
        /// means every day, and entries that do not parse are ignored.
        /// </summary>
        private static bool IsSpotActiveForDay(SpotScheduleItem schedule, DayOfWeek day)
        {
            if (schedule == null || string.IsNullOrWhiteSpace(schedule.DaysOfWeek)) return true;
            string[] days = schedule.DaysOfWeek.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string item in days)
            {
                int number;
                if (int.TryParse(item.Trim(), out number) && number == (int)day) return true;
            }
            return false;
        }
        #region Scheduler / Timers

        /// <summary>
        /// In automatic mode only, rebuilds the automatic queue when the hour changes or the
        /// pattern signature from autoQueue changes. The first call only records the baseline
        /// (lastScheduleHour &lt; 0) and does not rebuild.
        /// </summary>
        private void CheckScheduleCycle(DateTime now)
        {
            if (!automatic || scheduleRules == null) return;
            string signature = autoQueue.GetPatternSignature(scheduleRules, now);
            if (lastScheduleHour < 0)
            {
                lastScheduleHour = now.Hour;
                lastScheduleSignature = signature;
                return;
            }
            // Returns when both the hour and the signature (compared without regard to case) are
            // unchanged.
            if (now.Hour == lastScheduleHour && string.Equals(signature, lastScheduleSignature, StringComparison.OrdinalIgnoreCase)) return;

            lastScheduleHour = now.Hour;
            lastScheduleSignature = signature;
            RebuildAutomaticQueueForSchedule();
            SaveLibrary();
            RefreshQueue();
            Say("Category hour schedule updated");
        }

        #endregion
        /// <summary>
        /// Refreshes one deck's time labels, on-air light, progress bar and VU meter from the audio
        /// engine; totalTime, remainingTime and onAir may be null, but time, position and meter
        /// must be set.
        /// </summary>
        private void UpdateDeck(string deck, Label time, Label totalTime, Label remainingTime, Label onAir, ProgressBar position, VuMeter meter)
        {
            int total = audio.GetEffectiveLengthMilliseconds(deck);
            int pos = audio.GetEffectivePositionMilliseconds(deck);
            int left = Math.Max(0, total - pos);
            time.Text = Format(pos) + " / " + Format(total);
            if (totalTime != null) totalTime.Text = "TOTAL " + Format(total);
            if (remainingTime != null)
            {
                remainingTime.Text = "LEFT " + Format(left);
                remainingTime.ForeColor = Color.White;
            }
            bool deckOnAir = IsDeckOnAir(deck);
            if (onAir != null)
            {
                // The light is bright during the first half of each second, so an on-air deck
                // flashes once per second.
                bool blink = deckOnAir && DateTime.Now.Millisecond < 500;
                onAir.Text = deckOnAir ? "ON AIR" : "STANDBY";
                onAir.ForeColor = deckOnAir ? Color.White : Color.FromArgb(210, 210, 210);
                onAir.BackColor = deckOnAir
                    ? (blink ? Color.FromArgb(235, 30, 38) : Color.FromArgb(112, 13, 18))
                    : Color.FromArgb(68, 20, 23);
            }
            // Position in thousandths of the total, computed in long so pos × 1000 cannot
            // overflow, and clamped to 0..1000; for example, 90000 of 180000 ms gives 500.
            position.Value = total > 0 ? (int)Math.Max(0L, Math.Min(1000L, (long)pos * 1000L / total)) : 0;
            // Uses measured left and right levels when the engine has them; otherwise a playing
            // deck shows a random level of 0.25–0.97 with the right channel 0.08 lower, and a
            // stopped deck shows zero.
            if (audio.HasMeasuredPlayback(deck))
            {
                float[] levels = audio.GetDeckLevels(deck);
                meter.SetLevels(levels[0], levels[1]);
            }
            else
            {
                float level = audio.IsPlaying(deck) ? random.Next(25, 98) / 100f : 0;
                meter.SetLevels(level, Math.Max(0f, level - 0.08f));
            }
        }

        /// <summary>
        /// Drives both broadcast meters (either may be null) from the same values: blinking and
        /// simulated levels while the BROADCAST channel plays, with left 0.45–0.97 and right equal
        /// to left ±0.12 clamped to 0.18..1; otherwise the meters are zeroed.
        /// </summary>
        private void UpdateBroadcastSignalMeter(DateTime now)
        {
            bool streaming = broadcasting && audio.IsPlaying("BROADCAST");
            if (broadcastMeter != null)
            {
                broadcastMeter.BlinkOn = streaming && (now.Millisecond < 500);
            }
            if (skinBroadcastMeter != null)
            {
                skinBroadcastMeter.BlinkOn = streaming && (now.Millisecond < 500);
            }
            if (streaming)
            {
                float left = random.Next(45, 98) / 100f;
                float right = Math.Max(0.18f, Math.Min(1f, left + random.Next(-12, 13) / 100f));
                if (broadcastMeter != null)
                {
                    broadcastMeter.SetLevels(left, right, true);
                }
                if (skinBroadcastMeter != null)
                {
                    skinBroadcastMeter.SetLevels(left, right, true);
                }
            }
            else
            {
                if (broadcastMeter != null)
                {
                    broadcastMeter.SetLevels(0f, 0f, false);
                }
                if (skinBroadcastMeter != null)
                {
                    skinBroadcastMeter.SetLevels(0f, 0f, false);
                }
            }
        }

        /// <summary>
        /// A deck is on air when it is the active deck and playing, or when a fade is running and
        /// it is the incoming next deck and playing, so both decks count as on air during a
        /// crossfade.
        /// </summary>
        private bool IsDeckOnAir(string deck)
        {
            if (string.IsNullOrWhiteSpace(deck)) return false;
            if (string.Equals(activeDeck, deck, StringComparison.OrdinalIgnoreCase) && audio.IsPlaying(deck)) return true;
            return fading &&
                string.Equals(nextDeck, deck, StringComparison.OrdinalIgnoreCase) &&
                audio.IsPlaying(deck);
        }

        /// <summary>
        /// Strips " sec" from the selected entry and parses the rest with the invariant culture, so
        /// "1.5" parses whatever the locale's decimal separator; text that does not parse leaves
        /// the setting unchanged and unsaved.
        /// </summary>
        private void UpdateMixTimeFromControl()
        {
            if (mixTimeBox == null || mixTimeBox.SelectedItem == null) return;
            string text = mixTimeBox.SelectedItem.ToString().Replace(" sec", string.Empty);
            double seconds;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                mixTimeSeconds = seconds;
                SaveLibrary();
                Say("Mix time " + FormatMixTime(mixTimeSeconds));
            }
        }

        private int GetMixMilliseconds()
        {
            // Seconds are rounded to milliseconds; for example, 1.5 becomes 1500.
            return (int)Math.Round(mixTimeSeconds * 1000d);
        }

        /// <summary>
        /// Lead is 0 when the mix time is off; otherwise it is the mix time plus
        /// CrossfadeCuePaddingMilliseconds, but at least 250 ms.
        /// </summary>
        private int GetCrossfadeLeadMilliseconds()
        {
            int mixMs = GetMixMilliseconds();
            if (mixMs <= 0) return 0;
            // Jingles overlap the next track for the plain mix time only.
            if (IsJingleTrack(currentTrack)) return mixMs;

            return Math.Max(250, mixMs + CrossfadeCuePaddingMilliseconds);
        }

        /// <summary>
        /// Labels match the list entries from 0 to 3 sec in half-second steps, each within 0.01;
        /// for example, 1.499 gives "1.5 sec". Any other value is shown as "2 sec".
        /// </summary>
        private static string FormatMixTime(double seconds)
        {
            if (Math.Abs(seconds - 0.0) < 0.01) return "0 sec";
            if (Math.Abs(seconds - 0.5) < 0.01) return "0.5 sec";
            if (Math.Abs(seconds - 1.0) < 0.01) return "1 sec";
            if (Math.Abs(seconds - 1.5) < 0.01) return "1.5 sec";
            if (Math.Abs(seconds - 2.0) < 0.01) return "2 sec";
            if (Math.Abs(seconds - 2.5) < 0.01) return "2.5 sec";
            if (Math.Abs(seconds - 3.0) < 0.01) return "3 sec";
            return "2 sec";
        }

        /// <summary>
        /// Prefixes the current mode to the message; nothing happens when the status control is
        /// null.
        /// </summary>
        private void Say(string text)
        {
            if (status != null) status.Text = StatusPrefix() + " | " + text;
        }

        /// <summary>
        /// Checked in priority order: a spot break blocking a requested broadcast, a live
        /// broadcast, fallback to automatic, and the standby states (ready or preparing, split by
        /// whether a broadcast is requested); otherwise manual or automatic mode.
        /// </summary>
        private string StatusPrefix()
        {
            if (broadcastRequested && IsSpotBreakBlockingBroadcast()) return "SPOTS PRIORITY";
            if (broadcastRequested && broadcasting) return "BROADCAST ACTIVE";
            if (broadcastRequested && broadcastFallbackToAuto) return "AUTO RELIEF 28";
            if (broadcastRequested && broadcastStandby && !broadcasting)
            {
                return IsBroadcastStandbyReady(DateTime.Now) ? "BROADCAST STANDBY" : "BROADCAST PREP";
            }
            if (!broadcastRequested && broadcastStandby && !broadcasting)
            {
                return IsBroadcastStandbyReady(DateTime.Now) ? "BROADCAST HOT STANDBY" : "BROADCAST WARMUP";
            }
            if (!automatic) return "MY STATION ACTIVE";
            return "AUTODJ ACTIVE";
        }

        /// <summary>
        /// Blank input gives an empty string; other input is lower-cased but not trimmed.
        /// </summary>
        private static string Safe(string value)
        {
            return String.IsNullOrWhiteSpace(value) ? String.Empty : value.ToLowerInvariant();
        }

        /// <summary>
        /// Builds "artist|title" from normalized parts; when both are empty it returns an empty
        /// string, so blank tracks never share a key. For example, ("The Band", "Song!") gives "the
        /// band|song".
        /// </summary>
        private static string TrackTitleKey(string artist, string title)
        {
            string key = NormalizeTitleText(artist) + "|" + NormalizeTitleText(title);
            return key == "|" ? String.Empty : key;
        }

        /// <summary>
        /// Applies the same rules as NormalizeScheduleText: lower case, letters and digits only,
        /// single spaces.
        /// </summary>
        private static string NormalizeTitleText(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return String.Empty;
            string lower = value.Trim().ToLowerInvariant();
            StringBuilder sb = new StringBuilder(lower.Length);
            foreach (char c in lower)
            {
                if (Char.IsLetterOrDigit(c)) sb.Append(c);
                else if (Char.IsWhiteSpace(c)) sb.Append(' ');
            }
            return String.Join(" ", sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Minutes come from TotalMinutes and can exceed 59 (3725000 ms gives "62:05"); negative
        /// input is clamped to "00:00".
        /// </summary>
        private static string Format(int milliseconds)
        {
            TimeSpan span = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
            return ((int)span.TotalMinutes).ToString("00") + ":" + span.Seconds.ToString("00");
        }

        /// <summary>
        /// Hides the banner unless the current track is a spot or a program; otherwise it blinks
        /// yellow for programs and green for spots.
        /// </summary>
        private void UpdateSpotOnAirBanner(DateTime now)
        {
            if (spotOnAirBanner == null) return;
            if (!IsSpotTrack(currentTrack) && !IsProgramTrack(currentTrack))
            {
                if (spotOnAirBanner.Visible) spotOnAirBanner.Visible = false;
                spotBlinkOn = false;
                return;
            }

            // Toggles only once nextSpotBlink has passed, so the blink rate stays 450 ms however
            // often this method runs.
            if (now >= nextSpotBlink)
            {
                spotBlinkOn = !spotBlinkOn;
                nextSpotBlink = now.AddMilliseconds(450);
            }
            spotOnAirBanner.Visible = true;
            if (IsProgramTrack(currentTrack))
            {
                string programName = ProgramNameFromStatus(currentTrack);
                spotOnAirBanner.Text = "ON AIR PROGRAM: " + programName;
                spotOnAirBanner.BackColor = spotBlinkOn ? Color.FromArgb(242, 198, 0) : Color.FromArgb(118, 96, 0);
                spotOnAirBanner.ForeColor = spotBlinkOn ? Color.Black : Color.White;
                return;
            }
            spotOnAirBanner.Text = "ON AIR SPOT: " + currentTrack.Title;
            spotOnAirBanner.BackColor = spotBlinkOn ? Color.FromArgb(0, 190, 86) : Color.FromArgb(0, 88, 42);
            spotOnAirBanner.ForeColor = spotBlinkOn ? Color.White : Color.Gold;
        }

        #region Lifecycle

        /// <summary>
        /// A user close is cancelled unless exitLogoutConfirmed is set; closes for other reasons go
        /// ahead. Before base handling, it stops audio and the processor and deletes the running
        /// marker file, ignoring any failure to delete it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!exitLogoutConfirmed && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Say("Use EXIT / LOG OUT to close QUARANO PRO");
                return;
            }

            ShutdownAudioForExit();
            if (processorHost != null) processorHost.Stop();
            try { if (File.Exists(runningMarkerPath)) File.Delete(runningMarkerPath); } catch { }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The library is saved and pending writes get up to 5000 ms before timers, monitor audio,
        /// decks and the processor are released, so the last save does not race with teardown.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Save the final state and wait for pending writes before releasing resources.
                SaveLibrary();
                store.WaitForPendingSaves(5000);
                if (timer != null) timer.Dispose();
                if (fadeTimer != null) fadeTimer.Dispose();
                if (monitorAudio != null) monitorAudio.Dispose();
                if (audio != null) audio.CloseAll();
                if (processorHost != null) processorHost.Dispose();
                if (windowIcon != null) windowIcon.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
        /// <summary>
        /// Without an activated license only the license overlay is shown and startup stops here.
        /// Otherwise the processor starts, the startup mode is applied, the AutoDJ settings are
        /// normalized and streaming begins, in that order.
        /// </summary>
        private void OnStartupReady(object sender, EventArgs e)
        {
            if (!licenseActivated)
            {
                ShowLicenseOverlay();
                return;
            }
            startupAppliedAfterLicense = true;
            // Start the audio processor before applying the startup mode.
            StartProcessorIfEnabled();
            ApplyStartupMode();
            autoDjSettings = NormalizeAutoDjSettings(autoDjSettings);
            StartLiveStreamingAtStartup();
        }
	}
}
