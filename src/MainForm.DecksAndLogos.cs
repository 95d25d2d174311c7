/*
 * Builds the two playback deck panels and the logo boxes, and keeps the deck artwork in step with
 * what each deck is playing. CreateDeck assembles one deck and passes its labels, bar, slider and
 * meter back through out parameters, while recording its layouts and artwork box in shared form
 * fields. UpdateDeckArtwork first shows the product logo. For jingles it then shows the station
 * logo; for ordinary songs it starts an asynchronous ArtworkService lookup, and per-deck request
 * counters make sure only the newest result is shown. Whenever a LogoBox gets a new image, the
 * previous one is disposed afterwards, so each box owns its current Logo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using NAudio.Wave;
using AirRadioDemo.Models;
using AirRadioDemo.Services;

namespace AirRadioDemo
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Copies the current track, the active deck's remaining time and the first 12 spots and
        /// programs into the skin views; each block runs only when its skin control exists.
        /// </summary>
        private void RefreshSkinLiveViews()
        {
            RefreshReferenceNowPlaying();
            if (skinNowTitle != null)
            {
                skinNowTitle.Text = currentTrack == null ? "NO TRACK LOADED" : (currentTrack.Title ?? "NO TITLE");
                skinNowArtist.Text = currentTrack == null ? "QUARANO" : (currentTrack.Artist ?? string.Empty);
                // Deck B's remaining-time text is used only when activeDeck matches "B" in any
                // case and its label exists; otherwise deck A's label is used, or "00:00" if that
                // is missing too.
                skinNowTime.Text = string.Equals(activeDeck, "B", StringComparison.OrdinalIgnoreCase) && remainingTimeB != null ? remainingTimeB.Text : (remainingTimeA == null ? "00:00" : remainingTimeA.Text);
            }
            if (skinSpotList != null)
            {
                // BeginUpdate/EndUpdate hold off repainting while the list is cleared and
                // refilled, so it does not flicker item by item.
                skinSpotList.BeginUpdate();
                skinSpotList.Items.Clear();
                // Spots keep their stored order and are not sorted; a null list gives an empty
                // view.
                foreach (var spot in (spotSchedules ?? new List<SpotScheduleItem>()).Take(12))
                    skinSpotList.Items.Add(spot.Time + "   " + spot.SpotTitle);
                skinSpotList.EndUpdate();
            }
            if (skinScheduleList != null)
            {
                skinScheduleList.BeginUpdate();
                skinScheduleList.Items.Clear();
                // Programs are sorted by ScheduledAt ascending, so the 12 earliest are shown
                // whatever order the list is in.
                foreach (var program in (programSchedules ?? new List<ProgramScheduleItem>()).OrderBy(x => x.ScheduledAt).Take(12))
                    skinScheduleList.Items.Add(program.ScheduledAt.ToString("HH:mm") + "   " + program.ProgramName);
                skinScheduleList.EndUpdate();
            }
        }
        private void FocusOnAirDeck(object sender, EventArgs e)
        {
            // Focuses whichever deck is on air; Invalidate(true) repaints its child controls as
            // well.
            Control deckView = string.Equals(activeDeck, "B", StringComparison.OrdinalIgnoreCase) ? deckBView : deckAView;
            if (deckView != null)
            {
                deckView.Focus();
                deckView.Invalidate(true);
            }
        }

        private void FocusDashboard(object sender, EventArgs e)
        {
            if (mainRoot != null)
            {
                mainRoot.Focus();
                mainRoot.Invalidate(true);
            }
        }
        private void OpenLiveReports(object sender, EventArgs e)
        {
            // The locals shadow the fields of the same name, which is why the fields are reached
            // through "this"; a null collection counts as 0.
            int history = this.history == null ? 0 : this.history.Count;
            int library = songs == null ? 0 : songs.Count;
            int spots = this.spots == null ? 0 : this.spots.Count;
            string message = "LIVE QUARANO REPORT" + Environment.NewLine + Environment.NewLine +
                             "SONGS IN LIBRARY: " + library + Environment.NewLine +
                             "SPOTS: " + spots + Environment.NewLine +
                             "PLAYED HISTORY: " + history + Environment.NewLine +
                             "QUEUE: " + (queue == null ? 0 : queue.Count) + Environment.NewLine +
                             "MODE: " + StartupModeLabel(startupMode);
            MessageBox.Show(this, message, "QUARANO PRO - REPORTS", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OpenSkinTools(object sender, EventArgs e)
        {
            // Skin tools open the monitor settings, passing the same sender and arguments through.
            OpenMonitorSettings(sender, e);
        }

        private void OpenLiveNotifications(object sender, EventArgs e)
        {
            // The status bar text serves as the notification; null or blank status shows the
            // fallback text.
            string message = status == null || string.IsNullOrWhiteSpace(status.Text) ? "NO ACTIVE NOTIFICATIONS" : status.Text;
            MessageBox.Show(this, message, "QUARANO PRO - NOTIFICATIONS", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Builds one deck. showMixControl set means deck A: the root goes to deckALayout, the
        /// artwork to deckArtworkA, the right column is 220 px, the accent is cyan and the mix-time
        /// control sits under the meter. Otherwise it builds deck B with 188 px and orange. The
        /// caller supplies play, pause and stop handlers; NEXT is always wired to NextMix.
        /// </summary>
        private GroupBox CreateDeck(string title, bool showMixControl, out Label song, out Label time, out Label totalTime, out Label remainingTime, out Label onAir, out ProgressBar position, out TrackBar volume, out AirRadioDemo.Controls.VuMeter meter, EventHandler play, EventHandler pause, EventHandler stop)
        {
            GroupBox box = new GroupBox
            {
                Text = title,
                Dock = DockStyle.Fill,
                ForeColor = Color.DeepSkyBlue,
                Padding = new Padding(10)
            };

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2
            };
            if (showMixControl)
                deckALayout = root;
            else
                deckBLayout = root;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Left column takes all remaining width, right column holding artwork and meter stays
            // fixed.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, showMixControl ? 220 : 188));

            TableLayoutPanel left = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Rows: 96 px header, waveform takes the rest, 20 px time line, 72 px transport strip.
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));

            TableLayoutPanel metaHeader = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 96,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = Color.FromArgb(7, 24, 41),
                Padding = new Padding(2)
            };
            // The header is appended to the shared deckHeaderLayouts list, so each call to
            // CreateDeck adds one more entry.
            deckHeaderLayouts.Add(metaHeader);
            metaHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            metaHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 158F));
            metaHeader.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
            metaHeader.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            onAir = new Label
            {
                Dock = DockStyle.Fill,
                Height = 23,
                Text = "ON AIR",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(90, 21, 22),
                AutoSize = false,
                Margin = new Padding(0, 0, 0, 2)
            };

            song = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI Semibold", 12F),
                ForeColor = Color.White,
                Text = "No track loaded",
                TextAlign = ContentAlignment.MiddleLeft
            };

            TableLayoutPanel timerPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.FromArgb(13, 39, 64),
                Padding = new Padding(4, 1, 4, 3),
                Margin = new Padding(4, 0, 0, 0)
            };
            timerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            timerPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 38F));
            timerPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 62F));

            totalTime = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold),
                ForeColor = Color.LightSkyBlue,
                Text = "TOTAL 00:00",
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Padding = new Padding(0)
            };

            remainingTime = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold),
                ForeColor = Color.White,
                Text = "LEFT 00:00",
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Padding = new Padding(0)
            };

            timerPanel.Controls.Add(totalTime, 0, 0);
            timerPanel.Controls.Add(remainingTime, 0, 1);
            metaHeader.Controls.Add(onAir, 0, 0);
            // Row 0 is the ON AIR banner across both columns; row 1 holds the title on the left
            // and the timer panel in the fixed 158 px column.
            metaHeader.SetColumnSpan(onAir, 2);
            metaHeader.Controls.Add(song, 0, 1);
            metaHeader.Controls.Add(timerPanel, 1, 1);

            time = new Label
            {
                Dock = DockStyle.Fill,
                Height = 20,
                ForeColor = Color.LightGray,
                Text = "00:00 / 00:00"
            };

            // The bar runs from 0 to 1000; the waveform strip reads it through PositionSource, and
            // clicks on it seek the deck.
            position = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Height = 13,
                Maximum = 1000,
                Value = 0,
                Cursor = Cursors.Hand
            };

            LiveWaveformStrip liveWaveform = new LiveWaveformStrip
            {
                Dock = DockStyle.Fill,
                PositionSource = position,
                Accent = showMixControl ? Color.FromArgb(0, 205, 235) : Color.FromArgb(245, 166, 35),
                Margin = new Padding(0, 3, 0, 3)
            };
            // The waveform is recorded in modernSkinOnlyControls, the shared list this file adds
            // skin-specific controls to.
            modernSkinOnlyControls.Add(liveWaveform);
            // The target deck comes from the title: any "B", in any case, picks deck B. "DECK B"
            // gives B and "DECK A" gives A, but a title such as "Deck A Backup" would also give B.
            string seekDeck = title.IndexOf("B", StringComparison.OrdinalIgnoreCase) >= 0 ? "B" : "A";
            // C# forbids using an out parameter inside an anonymous method, so the bar is copied
            // to a local for the click handler to capture.
            ProgressBar seekPosition = position;
            position.MouseClick += delegate(object sender, MouseEventArgs e)
            {
                SeekOnAirDeckFromBar(seekDeck, seekPosition, e);
            };

            TableLayoutPanel bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.FromArgb(6, 17, 31),
                Margin = Padding.Empty,
                Padding = new Padding(0)
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Transport strip: 55 px for buttons and slider, 15 px for the position bar beneath
            // them.
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F));
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 15F));

            TableLayoutPanel buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Height = 55,
                ColumnCount = 5,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(1)
            };
            // Four 16% columns for the buttons and 36% for the volume slider, 100% in total.
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F));

            Button playButton = Btn("PLAY", play, Green, 72, 39);
            playButton.Dock = DockStyle.Fill;
            Button pauseButton = Btn("PAUSE", pause, Color.DarkGoldenrod, 72, 39);
            pauseButton.Dock = DockStyle.Fill;
            Button stopButton = Btn("STOP", stop, Red, 72, 39);
            stopButton.Dock = DockStyle.Fill;
            Button nextButton = Btn("NEXT", NextMix, Blue, 72, 39);
            nextButton.Dock = DockStyle.Fill;
            // Overrides Btn's font and spacing so the labels fit the narrow docked cells.
            foreach (Button b in new[] { playButton, pauseButton, stopButton, nextButton })
            {
                b.Margin = new Padding(1);
                b.Padding = Padding.Empty;
                b.Font = new Font("Segoe UI Semibold", 7F, FontStyle.Bold);
                b.UseCompatibleTextRendering = false;
            }
            buttons.Controls.Add(playButton, 0, 0);
            buttons.Controls.Add(pauseButton, 1, 0);
            buttons.Controls.Add(stopButton, 2, 0);
            buttons.Controls.Add(nextButton, 3, 0);
            // Volume runs 0–100 and starts at 80, with a tick every 20.
            volume = new TrackBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 80,
                TickFrequency = 20,
                Dock = DockStyle.Fill,
                Margin = new Padding(1)
            };
            buttons.Controls.Add(volume, 4, 0);

            bottom.Controls.Add(buttons, 0, 0);
            bottom.Controls.Add(position, 0, 1);

            left.Controls.Add(metaHeader, 0, 0);
            left.Controls.Add(liveWaveform, 0, 1);
            left.Controls.Add(time, 0, 2);
            left.Controls.Add(bottom, 0, 3);
            meter = new AirRadioDemo.Controls.VuMeter { Dock = DockStyle.Fill };
            root.Controls.Add(left, 0, 0);

            TableLayoutPanel rightDeckContainer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                BackColor = Color.FromArgb(7, 24, 41),
                Padding = new Padding(2)
            };
            rightDeckContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Artwork fills the right container; the meter column is fixed at 86 px for deck A,
            // which also holds the mix control, and 62 px for deck B.
            rightDeckContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, showMixControl ? 86 : 62));

            // CreateLogoBox returns Control, so a cast is needed; the box starts with the product
            // logo.
            LogoBox art = (LogoBox)CreateLogoBox(DockStyle.Fill, new Padding(5));
            art.StretchLogo = true;
            art.PlaceholderText = "QUARANO PRO";
            if (showMixControl) deckArtworkA = art; else deckArtworkB = art;
            rightDeckContainer.Controls.Add(art, 0, 0);
            // On deck A the mix panel docks to the bottom of a shared column and the fill-docked
            // meter takes the height that is left.
            if (showMixControl)
            {
                Panel meterColumn = new Panel { Dock = DockStyle.Fill };
                meterColumn.Controls.Add(meter);
                meterColumn.Controls.Add(CreateMixControl());
                rightDeckContainer.Controls.Add(meterColumn, 1, 0);
            }
            else
                rightDeckContainer.Controls.Add(meter, 1, 0);
            root.Controls.Add(rightDeckContainer, 1, 0);

            box.Controls.Add(root);
            return box;
        }

        private Control CreateLogoBox(DockStyle dock, Padding padding)
        {
            // Overload that does not stretch the logo.
            return CreateLogoBox(dock, padding, false);
        }

        private Control CreateLogoBox(DockStyle dock, Padding padding, bool stretchLogo)
        {
            return new LogoBox
            {
                Dock = dock,
                Padding = padding,
                Margin = Padding.Empty,
                Logo = LoadProductLogoImage(),
                StretchLogo = stretchLogo
            };
        }

        /// <summary>
        /// Copies the file into a new Bitmap so the file is not held open by Image.FromFile and the
        /// caller owns the result. Returns null if the file is missing or cannot be read.
        /// </summary>
        private Image LoadProductLogoImage()
        {
            string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AIR-PLAY-LOGO.ico.png");
            try
            {
                if (File.Exists(logoPath))
                    using (Image source = Image.FromFile(logoPath)) return new Bitmap(source);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Resets the deck's artwork and, where applicable, starts a lookup. The caller passes "A"
        /// or "B", and any value other than "B" means deck A.
        /// </summary>
        private void UpdateDeckArtwork(string deck, Song song)
        {
            LogoBox target = string.Equals(deck, "B", StringComparison.OrdinalIgnoreCase) ? deckArtworkB : deckArtworkA;
            if (target == null) return;
            // Incrementing the deck's counter makes any lookup still pending for this deck stale;
            // its callback compares against the counter and discards its image.
            int requestId = string.Equals(deck, "B", StringComparison.OrdinalIgnoreCase) ? ++deckArtworkRequestB : ++deckArtworkRequestA;

            // Shows the default logo first so the previous song's artwork never stays visible
            // while the new lookup runs.
            Image oldLogo = target.Logo;
            target.Logo = LoadProductLogoImage();
            target.AccessibleDescription = "QUARANO default artwork";
            target.Invalidate();
            if (oldLogo != null) oldLogo.Dispose();

            // Jingles must always display the configured station logo instead
            // of searching the internet or using the cover image of the audio
            // file.
            if (song != null && RadioCategories.Same(song.Category, "JINGLES"))
            {
                // If no station logo is set or it cannot be loaded, the product logo set above
                // stays.
                Image logo = LoadStationLogoImage();
                if (logo != null)
                {
                    Image previousLogo = target.Logo;
                    target.Logo = logo;
                    target.AccessibleDescription = "Station logo for jingle";
                    target.Invalidate();
                    if (previousLogo != null) previousLogo.Dispose();
                }
                return;
            }

            // Null songs and spots, by category or by artist "SPOT", keep the product logo and
            // start no lookup.
            if (song == null || string.Equals(song.Category, "SPOTS", StringComparison.OrdinalIgnoreCase) || string.Equals(song.Artist, "SPOT", StringComparison.OrdinalIgnoreCase)) return;
            ArtworkService.FindAsync(song, delegate(Image foundImage, string provider)
            {
                // Without a live window handle BeginInvoke cannot be used, so the found image is
                // disposed and dropped.
                if (target.IsDisposed || !target.IsHandleCreated) { if (foundImage != null) foundImage.Dispose(); return; }
                target.BeginInvoke((MethodInvoker)delegate
                {
                    // The counter is read on the UI thread, where it is also incremented, so the
                    // comparison sees the latest request.
                    int currentRequest = string.Equals(deck, "B", StringComparison.OrdinalIgnoreCase) ? deckArtworkRequestB : deckArtworkRequestA;
                    // A stale request, no image, or a result tagged QUARANO all leave the current
                    // logo as it is, because the default logo has already been set above; an
                    // image not used is disposed, since this callback owns it.
                    if (currentRequest != requestId || foundImage == null || string.Equals(provider, "QUARANO", StringComparison.OrdinalIgnoreCase)) { if (foundImage != null) foundImage.Dispose(); return; }

                    Image previousLogo = target.Logo;
                    target.Logo = foundImage;
                    // The provider name becomes the accessible description, with a generic text if
                    // it is blank.
                    target.AccessibleDescription = string.IsNullOrWhiteSpace(provider) ? "Artwork loaded" : provider;
                    target.Invalidate();
                    if (previousLogo != null) previousLogo.Dispose();
                });
            });
        }

        /// <summary>
        /// Puts the station logo on the on-air deck while an instant jingle plays. Bumping the
        /// counter discards any pending lookup for that deck, and the deck is remembered so
        /// RestoreArtworkAfterInstantJingle can restore it.
        /// </summary>
        private void ShowStationLogoForInstantJingle()
        {
            string deck = string.Equals(activeDeck, "B", StringComparison.OrdinalIgnoreCase) ? "B" : "A";
            LogoBox target = deck == "B" ? deckArtworkB : deckArtworkA;
            if (target == null) return;
            if (deck == "B") deckArtworkRequestB++; else deckArtworkRequestA++;
            // Falls back to the product logo when no station logo can be loaded.
            Image logo = LoadStationLogoImage() ?? LoadProductLogoImage();
            Image previous = target.Logo;
            target.Logo = logo;
            target.AccessibleDescription = "Station logo for instant jingle";
            target.Invalidate();
            if (previous != null) previous.Dispose();
            instantJingleArtworkActive = true;
            instantJingleArtworkDeck = deck;
        }

        /// <summary>
        /// Does nothing unless an instant-jingle logo is showing. Restores the deck's artwork only
        /// once none of the 12 cart players, "CART0" to "CART11", is still playing.
        /// </summary>
        private void RestoreArtworkAfterInstantJingle()
        {
            if (!instantJingleArtworkActive) return;
            bool stillPlaying = false;
            for (int index = 0; index < 12; index++)
            {
                if (audio.IsPlaying("CART" + index)) { stillPlaying = true; break; }
            }
            if (stillPlaying) return;
            instantJingleArtworkActive = false;
            string deck = instantJingleArtworkDeck;
            instantJingleArtworkDeck = null;
            // Rebuilds the artwork from the song loaded on the remembered deck, as if it had just
            // been loaded.
            UpdateDeckArtwork(deck, string.Equals(deck, "B", StringComparison.OrdinalIgnoreCase) ? loadedB : loadedA);
        }

        private static Image CreateSatelliteIcon()
        {
            // Draws an 18×18 icon on a transparent bitmap that the caller then owns.
            Bitmap icon = new Bitmap(18, 18);
            using (Graphics g = Graphics.FromImage(icon))
            using (SolidBrush white = new SolidBrush(Color.White))
            using (Pen edge = new Pen(Color.FromArgb(110, 235, 255), 1.5F))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                g.FillRectangle(white, 7, 7, 5, 5);
                g.DrawRectangle(edge, 1, 5, 5, 7);
                g.DrawRectangle(edge, 13, 5, 4, 7);
                g.DrawLine(edge, 9, 12, 6, 16);
                g.DrawArc(edge, 9, 1, 7, 7, 185, 90);
                g.DrawArc(edge, 11, 0, 7, 9, 175, 100);
            }
            return icon;
        }

        /// <summary>
        /// Reads the embedded STREAM.png and scales it to 24×24. Returns null if the resource is
        /// missing or cannot be decoded.
        /// </summary>
        private static Image LoadStreamButtonImage()
        {
            try
            {
                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("AirRadioDemo.Resources.STREAM.png"))
                {
                    if (stream == null) return null;
                    using (Image raw = Image.FromStream(stream))
                    {
                        Bitmap icon = new Bitmap(24, 24);
                        using (Graphics g = Graphics.FromImage(icon))
                        {
                            g.Clear(Color.Transparent);
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(raw, new Rectangle(0, 0, 24, 24));
                        }
                        return icon;
                    }
                }
            }
            catch { return null; }
        }

        private Control CreateStationLogoPanel()
        {
            // The box is kept in stationLogoBox so ReloadStationLogo can swap its image later.
            stationLogoBox = new LogoBox
            {
                Name = "CustomerStationLogo",
                Dock = DockStyle.Fill,
                Padding = new Padding(3),
                Margin = new Padding(2),
                Logo = LoadStationLogoImage(),
                StretchLogo = false,
                PlaceholderText = "STATION LOGO"
            };
            return stationLogoBox;
        }

        private Control CreatePermanentBrandLogo()
        {
            Image branded = null;
            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("AirRadioDemo.Resources.QUARANO-BRAND.png"))
            {
                // Copies the resource into a Bitmap so the image stays usable after the stream is
                // disposed; a missing resource leaves Logo null.
                if (stream != null) using (Image raw = Image.FromStream(stream)) branded = new Bitmap(raw);
            }
            return new LogoBox
            {
                Name = "PermanentQuaraNoLogo",
                Dock = DockStyle.Fill,
                Margin = new Padding(2),
                Padding = new Padding(1),
                Logo = branded,
                StretchLogo = false
            };
        }

        private Image LoadStationLogoImage()
        {
            string path = ResolveStationLogoPath();
            // Returns null for no configured path or a missing file, and, below, for a file that
            // cannot be decoded; a successful load is a fresh Bitmap the caller owns.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                using (Image source = Image.FromFile(path)) return new Bitmap(source);
            }
            catch { return null; }
        }

        private string ResolveStationLogoPath()
        {
            // An unset path gives an empty string. A relative path is resolved against the
            // application folder, for example "StationLogo.png" becomes
            // BaseDirectory\StationLogo.png, and a path that cannot be parsed also gives empty.
            if (string.IsNullOrWhiteSpace(stationLogoPath)) return string.Empty;
            try
            {
                if (Path.IsPathRooted(stationLogoPath)) return stationLogoPath;
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, stationLogoPath);
            }
            catch { return string.Empty; }
        }

        private void SelectStationLogo(object sender, EventArgs e)
        {
            // The sender becomes the dialog's owner when it is a window; otherwise this form is
            // used.
            SelectStationLogoWithOwner(sender as IWin32Window ?? this);
        }

        private void SelectStationLogoWithOwner(IWin32Window owner)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Select station logo";
                dialog.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                try
                {
                    // Opens and disposes the image only to confirm it decodes; a bad file throws
                    // and is handled by the catch below.
                    using (Image.FromFile(dialog.FileName)) { }
                    string extension = Path.GetExtension(dialog.FileName);
                    if (string.IsNullOrWhiteSpace(extension)) extension = ".png";
                    // Keeping one stable application-managed file avoids users
                    // losing their selected logo after restarting QuaraNo.
                    string stableName = "StationLogo" + extension.ToLowerInvariant();
                    // For example, a file Logo.JPG is stored as StationLogo.jpg in the application
                    // folder.
                    string managedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, stableName);
                    // Copying a file onto itself throws, so the copy is skipped when the chosen
                    // file already is the stored one.
                    if (!string.Equals(MusicImportService.NormalizePath(dialog.FileName), MusicImportService.NormalizePath(managedPath), StringComparison.OrdinalIgnoreCase))
                        File.Copy(dialog.FileName, managedPath, true);
                    // Only the file name is stored, so ResolveStationLogoPath resolves it against
                    // the application folder.
                    stationLogoPath = stableName;
                    // Reloads the box before saving, so it shows the new logo; SaveLibrary then
                    // stores the new path.
                    ReloadStationLogo();
                    SaveLibrary();
                    Say("Station logo updated");
                }
                catch (Exception ex) { WriteRuntimeLog("AirRadio-station-logo-error.log", ex); Say("Station logo could not be loaded"); }
            }
        }

        private void ClearStationLogo(object sender, EventArgs e)
        {
            // With the path emptied, LoadStationLogoImage returns null and the box gets no logo.
            stationLogoPath = string.Empty;
            ReloadStationLogo();
            SaveLibrary();
            Say("Station logo cleared");
        }

        private void ReloadStationLogo()
        {
            if (stationLogoBox == null) return;
            Image previousLogo = stationLogoBox.Logo;
            // The new image is assigned before the old one is disposed, so the box never holds a
            // disposed image.
            stationLogoBox.Logo = LoadStationLogoImage();
            if (previousLogo != null) previousLogo.Dispose();
            stationLogoBox.Invalidate();
        }

        /// <summary>
        /// Turns the product logo into a 16×16 window icon; if the file is missing or loading
        /// fails, the icon is left unchanged.
        /// </summary>
        private void ApplyWindowIcon()
        {
            string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AIR-PLAY-LOGO.ico.png");
            if (!File.Exists(logoPath)) return;
            IntPtr iconHandle = IntPtr.Zero;
            try
            {
                using (Image source = Image.FromFile(logoPath))
                using (Bitmap resized = new Bitmap(16, 16))
                {
                    using (Graphics graphics = Graphics.FromImage(resized))
                    {
                        graphics.Clear(Color.Transparent);
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(source, new Rectangle(0, 0, 16, 16));

                        // The cloned Icon owns its resources, so the native
                        // handle can be destroyed afterwards.
                        iconHandle = resized.GetHicon();
                        using (Icon shellIcon = Icon.FromHandle(iconHandle))
                        {
                            windowIcon = (Icon)shellIcon.Clone();
                            // The clone is kept in windowIcon and then set as the form's icon.
                            Icon = windowIcon;
                        }
                    }
                }
            }
            catch { }
            finally { if (iconHandle != IntPtr.Zero) DestroyIcon(iconHandle); }
        }

        /// <summary>
        /// Builds the mix-time selector, stored in mixTimeBox. It offers seven values from 0 to 3
        /// seconds in 0.5 s steps, sets no initial selection, and calls UpdateMixTimeFromControl
        /// whenever the selection changes.
        /// </summary>
        private Control CreateMixControl()
        {
            Panel mix = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 54,
                BackColor = Color.FromArgb(10, 29, 49)
            };
            mix.Controls.Add(new Label
            {
                Text = "MIX TIME",
                Dock = DockStyle.Top,
                Height = 20,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI Semibold", 8F)
            });
            mixTimeBox = new ComboBox
            {
                Dock = DockStyle.Bottom,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            mixTimeBox.Items.AddRange(new object[] { "0 sec", "0.5 sec", "1 sec", "1.5 sec", "2 sec", "2.5 sec", "3 sec" });
            mixTimeBox.SelectedIndexChanged += delegate { UpdateMixTimeFromControl(); };
            mix.Controls.Add(mixTimeBox);
            return mix;
        }
        private Panel Section(string title, out Panel body)
        {
            // Overload for callers that do not need the section's title label; it is discarded.
            Label ignored;
            return Section(title, out body, out ignored);
        }
    }
}
