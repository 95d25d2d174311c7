/*
 * Builds the main window's skinned chrome in two forms. One is a table shell that wraps the
 * existing content with a header and a sidebar of navigation buttons. The other is a picture-based
 * surface: an embedded PNG is shown stretched, with transparent hotspot buttons and live text
 * labels laid over it at coordinates measured in the image's own pixels. Each overlay control
 * keeps its design rectangle in Tag, and LayoutReferenceOverlay rescales every tagged control
 * whenever the surface resizes. The remaining factory methods build now-playing, tabbed
 * spots/schedule and broadcast views, and they assign the skin* fields.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using AirRadioDemo.Controls;


namespace AirRadioDemo
{
    public sealed partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Puts content in the bottom-right cell of a 2x2 table, with the header across the top row
        /// and the sidebar in the left column. The first column and the first row are sized
        /// Absolute 0, so the header and sidebar take no space and only the content shows until
        /// those styles are changed.
        /// </summary>
        private void InitializeSkinShell(Control content)
        {
            // BackColor = BackColor copies the form's current background colour into the shell.
            skinShell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2,
                Margin = Padding.Empty, Padding = Padding.Empty, BackColor = BackColor
            };
            // Column 0 (sidebar) and row 0 (header) get a fixed zero size, and the second column
            // and row take all remaining space.
            skinShell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0F));
            skinShell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            skinShell.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
            skinShell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            skinHeader = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 6, 18, 6), BackColor = Color.FromArgb(5,18,31) };
            skinTitle = new Label
            {
                Text = "QUARANO PRO", Dock = DockStyle.Left, Width = 360,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold),
                ForeColor = Color.DeepSkyBlue
            };
            skinStatus = new Label
            {
                Text = "●  LIVE RADIO AUTOMATION", Dock = DockStyle.Right, Width = 310,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(74,222,128)
            };
            // The title docks left and the status docks right, each with a fixed width, so
            // anything between them stays empty header background.
            skinHeader.Controls.Add(skinTitle);
            skinHeader.Controls.Add(skinStatus);

            // TopDown with WrapContents off keeps the buttons in a single column, in the order of
            // the AddSkinNavigation calls below; extra buttons past the bottom are not wrapped
            // into a new column.
            skinSidebar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(8,16,8,8), BackColor = Color.FromArgb(7,22,38)
            };
            AddSkinNavigation("ON AIR", FocusOnAirDeck, Color.FromArgb(220,38,38));
            AddSkinNavigation("DASHBOARD", FocusDashboard, Color.FromArgb(0,145,190));
            AddSkinNavigation("AUTO", AutoMode, Color.FromArgb(0,145,190));
            AddSkinNavigation("MANUAL", ManualMode, Color.FromArgb(82,74,160));
            // The grid focus delegates do nothing while the grid field is still null.
            AddSkinNavigation("PLAYLIST", delegate(object sender, EventArgs e) { if (queueGrid != null) { queueGrid.Focus(); } }, Color.FromArgb(14,116,144));
            AddSkinNavigation("MUSIC", delegate(object sender, EventArgs e) { if (libraryGrid != null) { libraryGrid.Focus(); } }, Color.FromArgb(14,116,144));
            AddSkinNavigation("SPOTS", OpenSpots, Color.FromArgb(190,84,24));
            AddSkinNavigation("SCHEDULE", OpenSchedule, Color.FromArgb(88,70,170));
            AddSkinNavigation("REPORTS", OpenLiveReports, Color.FromArgb(14,116,144));
            AddSkinNavigation("TOOLS", OpenSkinTools, Color.FromArgb(88,70,170));
            AddSkinNavigation("NOTIFICATIONS", OpenLiveNotifications, Color.FromArgb(88,70,170));
            AddSkinNavigation("SETTINGS", OpenStartupSettings, Color.FromArgb(88,70,170));

            // The header spans both columns so it sits above the sidebar and the content alike.
            skinShell.Controls.Add(skinHeader, 0, 0);
            skinShell.SetColumnSpan(skinHeader, 2);
            skinShell.Controls.Add(skinSidebar, 0, 1);
            // Adding content here takes it out of whatever parent it had before, as WinForms
            // allows a control only one parent.
            skinShell.Controls.Add(content, 1, 1);
            Controls.Add(skinShell);
        }
        /// <summary>
        /// Appends one fixed-size 142x46 flat button to skinSidebar, so skinSidebar must already
        /// exist. The accent colour is used only for the one-pixel border, and click is wired
        /// directly as the button's handler.
        /// </summary>
        private void AddSkinNavigation(string text, EventHandler click, Color accent)
        {
            Button b = new Button
            {
                Text = text, Width = 142, Height = 46,
                Margin = new Padding(0,0,0,8), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(13,34,54), ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12,0,0,0)
            };
            b.FlatAppearance.BorderColor = accent; b.FlatAppearance.BorderSize = 1;
            b.Click += click;
            skinSidebar.Controls.Add(b);
        }
        /// <summary>
        /// Replaces any current picture surface with a new one built from the embedded resource for
        /// pic. For example, "AIRFLOW PRO" becomes "AirRadioDemo.Skins.AIRFLOW-PRO.png". If no such
        /// resource exists, the method returns after the old surface is already gone and the label
        /// fields are cleared, which leaves no picture surface and makes RefreshReferenceNowPlaying
        /// a no-op.
        /// </summary>
        private void ShowReferenceSkinSurface(string pic)
        {
            if (referenceSkinSurface != null)
            {
                Controls.Remove(referenceSkinSurface);
                referenceSkinSurface.Dispose();
                referenceSkinSurface = null;
            }
            // The three label fields pointed into the panel just disposed, so they are cleared
            // before the refresh can write to them.
            referenceNowTime = null;
            referenceNowTitle = referenceNowArtist = null;
            string resourceName = "AirRadioDemo.Skins." + pic.Replace(" ", "-") + ".png";
            Image background = null;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    // Image.FromStream needs its stream to stay open for the image's lifetime, so
                    // the image is copied into a standalone Bitmap before the using blocks close
                    // the stream.
                    using (Image image = Image.FromStream(stream))
                        background = new Bitmap(image);
                }
            }
            // A missing resource leaves background null, and no surface is built.
            if (background == null) { return; }
            referenceSkinSurface = new Panel
            {
                Dock = DockStyle.Fill, Margin = Padding.Empty,
                BackgroundImage = background,
                BackgroundImageLayout = ImageLayout.Stretch
            };
            // The panel owns the bitmap and releases it when the panel itself is disposed, which
            // happens on the next call to this method.
            referenceSkinSurface.Disposed += delegate { if (background != null) { background.Dispose(); } };
            // The image's pixel size defines the design space that every hotspot and label
            // rectangle below is expressed in.
            Size design = background.Size;
            AddReferenceNavigation(pic, design);
            // Only the exact strings "AIRFLOW PRO" and "AIRWAVE PRO" are matched; any other name
            // gets the Aircast hotspots. AddReferenceNavigation branches the same way.
            if (pic == "AIRFLOW PRO")
            {
                AddAirflowHotspots(design);
            }
            else if (pic == "AIRWAVE PRO")
            {
                AddAirwaveHotspots(design);
            }
            else
            {
                AddAircastHotspots(design);
            }
            // The closure captures design, so each resize rescales the overlay against the same
            // image size.
            referenceSkinSurface.Resize += delegate { LayoutReferenceOverlay(design); };
            Controls.Add(referenceSkinSurface);
            // Brings the surface to the top of the form's z-order, so the docked panel covers
            // anything else docked there, such as the skin shell.
            referenceSkinSurface.BringToFront();
            // Hotspots and labels are created without real bounds, so they are laid out once now
            // rather than waiting for a resize.
            LayoutReferenceOverlay(design);
            RefreshReferenceNowPlaying();
        }

        /// <summary>
        /// Adds the left-edge navigation hotspots for each picture. All rectangles start at x = 0
        /// and are stacked so each one begins where the previous one ends; for instance, the
        /// AIRFLOW entries run at y 56, 107, 156 and onward.
        /// </summary>
        private void AddReferenceNavigation(string pic, Size design)
        {
            if (pic == "AIRFLOW PRO")
            {
                AddReferenceHotspot(new Rectangle(0,56,148,51), design, FocusDashboard, "BROADCAST");
                AddReferenceHotspot(new Rectangle(0,107,148,49), design, delegate { queueGrid.Focus(); }, "PLAYLISTS");
                AddReferenceHotspot(new Rectangle(0,156,148,48), design, delegate { libraryGrid.Focus(); }, "MEDIA");
                AddReferenceHotspot(new Rectangle(0,204,148,49), design, OpenSchedule, "SCHEDULE");
                AddReferenceHotspot(new Rectangle(0,253,148,48), design, OpenLiveReports, "REPORTS");
                AddReferenceHotspot(new Rectangle(0,301,148,50), design, OpenStartupSettings, "SETTINGS");
            }
            else if (pic == "AIRWAVE PRO")
            {
                AddReferenceHotspot(new Rectangle(0,28,82,51), design, FocusOnAirDeck, "ON AIR");
                AddReferenceHotspot(new Rectangle(0,79,82,50), design, delegate { queueGrid.Focus(); }, "PLAYLIST");
                AddReferenceHotspot(new Rectangle(0,129,82,50), design, OpenSpots, "SPOTS");
                AddReferenceHotspot(new Rectangle(0,179,82,51), design, OpenSchedule, "SCHEDULE");
                AddReferenceHotspot(new Rectangle(0,230,82,51), design, delegate { libraryGrid.Focus(); }, "MEDIA");
                AddReferenceHotspot(new Rectangle(0,281,82,50), design, delegate { libraryGrid.Focus(); }, "SEARCH");
                AddReferenceHotspot(new Rectangle(0,331,82,51), design, OpenLiveReports, "REPORTS");
                AddReferenceHotspot(new Rectangle(0,382,82,52), design, OpenStartupSettings, "SETTINGS");
            }
            else
            {
                AddReferenceHotspot(new Rectangle(0,87,136,42), design, FocusOnAirDeck, "ON AIR");
                AddReferenceHotspot(new Rectangle(0,129,136,42), design, FocusDashboard, "DASHBOARD");
                AddReferenceHotspot(new Rectangle(0,171,136,42), design, delegate { queueGrid.Focus(); }, "PLAYLISTS");
                AddReferenceHotspot(new Rectangle(0,213,136,42), design, delegate { libraryGrid.Focus(); }, "MUSIC LIBRARY");
                AddReferenceHotspot(new Rectangle(0,255,136,42), design, OpenSpots, "SPOTS");
                AddReferenceHotspot(new Rectangle(0,297,136,42), design, OpenSchedule, "SCHEDULE");
                AddReferenceHotspot(new Rectangle(0,339,136,42), design, OpenLiveReports, "REPORTS");
                AddReferenceHotspot(new Rectangle(0,381,136,42), design, OpenStartupSettings, "TOOLS / SETTINGS");
                AddReferenceHotspot(new Rectangle(0,423,136,42), design, OpenLiveNotifications, "NOTIFICATIONS");
            }
        }
        /// <summary>
        /// Adds the mode, transport and schedule hotspots plus the live labels for the AIRFLOW
        /// picture. The schedule hotspot covers a 395x265 area rather than a single button.
        /// </summary>
        private void AddAirflowHotspots(Size d)
        {
            AddReferenceHotspot(new Rectangle(1032,114,126,29), d, AutoMode, "AUTO");
            AddReferenceHotspot(new Rectangle(1158,114,126,29), d, ManualMode, "MANUAL");
            AddReferenceHotspot(new Rectangle(174,645,45,52), d, PlayA, "PLAY");
            AddReferenceHotspot(new Rectangle(222,645,44,52), d, PauseA, "PAUSE");
            AddReferenceHotspot(new Rectangle(270,645,44,52), d, StopA, "STOP");
            AddReferenceHotspot(new Rectangle(316,645,50,52), d, NextMix, "NEXT");
            AddReferenceHotspot(new Rectangle(899,369,395,265), d, OpenSchedule, "SCHEDULE");
            // The arguments are the title, artist and time rectangles, the design size, the label
            // fill colour and the time text colour.
            AddReferenceLiveLabels(new Rectangle(343,27,470,72), new Rectangle(343,61,470,40), new Rectangle(849,42,150,48), d, Color.FromArgb(3,17,29), Color.FromArgb(0,205,235));
        }
        /// <summary>
        /// Adds separate play/pause/stop hotspots for deck A on the left and deck B on the right,
        /// plus AUTO, schedule and the live labels for the AIRWAVE picture.
        /// </summary>
        private void AddAirwaveHotspots(Size d)
        {
            AddReferenceHotspot(new Rectangle(99,261,72,33), d, PlayA, "PLAY A");
            AddReferenceHotspot(new Rectangle(174,261,72,33), d, PauseA, "PAUSE A");
            AddReferenceHotspot(new Rectangle(249,261,62,33), d, StopA, "STOP A");
            AddReferenceHotspot(new Rectangle(765,261,72,33), d, PlayB, "PLAY B");
            AddReferenceHotspot(new Rectangle(840,261,72,33), d, PauseB, "PAUSE B");
            AddReferenceHotspot(new Rectangle(916,261,62,33), d, StopB, "STOP B");
            AddReferenceHotspot(new Rectangle(625,288,55,24), d, AutoMode, "AUTO");
            AddReferenceHotspot(new Rectangle(895,312,390,294), d, OpenSchedule, "SCHEDULE");
            AddReferenceLiveLabels(new Rectangle(218,67,285,44), new Rectangle(218,108,285,26), new Rectangle(463,75,78,55), d, Color.FromArgb(5,20,29), Color.FromArgb(25,211,198));
        }
        /// <summary>
        /// Adds the Aircast hotspots, including previous buttons that pass the deck letter to
        /// LoadPreviousForDeck. Both NEXT buttons and TAKE call the same NextMix handler.
        /// </summary>
        private void AddAircastHotspots(Size d)
        {
            AddReferenceHotspot(new Rectangle(160,267,39,39), d, delegate { LoadPreviousForDeck("A"); }, "PREVIOUS A");
            AddReferenceHotspot(new Rectangle(210,267,49,39), d, PlayA, "PLAY A");
            AddReferenceHotspot(new Rectangle(270,267,40,39), d, StopA, "STOP A");
            AddReferenceHotspot(new Rectangle(321,267,40,39), d, NextMix, "NEXT A");
            AddReferenceHotspot(new Rectangle(891,267,40,39), d, delegate { LoadPreviousForDeck("B"); }, "PREVIOUS B");
            AddReferenceHotspot(new Rectangle(944,267,49,39), d, PlayB, "PLAY B");
            AddReferenceHotspot(new Rectangle(1016,267,40,39), d, StopB, "STOP B");
            AddReferenceHotspot(new Rectangle(1074,267,40,39), d, NextMix, "NEXT B");
            AddReferenceHotspot(new Rectangle(13,474,116,45), d, AutoMode, "AUTO");
            AddReferenceHotspot(new Rectangle(13,525,116,45), d, ManualMode, "MANUAL");
            AddReferenceHotspot(new Rectangle(13,575,116,47), d, FocusDashboard, "BROADCAST");
            AddReferenceHotspot(new Rectangle(550,685,70,45), d, NextMix, "TAKE");
            // DROP stops whichever deck activeDeck names and does nothing while it is null or
            // empty.
            AddReferenceHotspot(new Rectangle(623,685,72,45), d, delegate { if (!string.IsNullOrEmpty(activeDeck)) { audio.Stop(activeDeck); } }, "DROP");
            AddReferenceHotspot(new Rectangle(1017,383,278,266), d, OpenSchedule, "SCHEDULE");
            AddReferenceLiveLabels(new Rectangle(625,149,220,42), new Rectangle(625,188,220,28), new Rectangle(625,215,150,38), d, Color.FromArgb(43, 24, 63), Color.FromArgb(247,42,83));
        }
        /// <summary>
        /// Creates an invisible, borderless button whose only visible effect is a translucent white
        /// wash on hover (alpha 35) and on press (alpha 65). Its empty Text is offset by
        /// AccessibleName, which gives it a readable name. The design rectangle goes into Tag so
        /// that LayoutReferenceOverlay can place it. The button is added to referenceSkinSurface,
        /// which must already exist.
        /// </summary>
        private void AddReferenceHotspot(Rectangle bounds, Size design, EventHandler action, string accessibleName)
        {
            Button b = new Button
            {
                Text = string.Empty, AccessibleName = accessibleName,
                FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent,
                Cursor = Cursors.Hand, TabStop = true, Tag = bounds
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(35,255,255,255);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(65,255,255,255);
            b.Click += action;
            referenceSkinSurface.Controls.Add(b);
        }

        /// <summary>
        /// Assigns all three live-label fields together, so RefreshReferenceNowPlaying can test
        /// just the title for null.
        /// </summary>
        private void AddReferenceLiveLabels(Rectangle title, Rectangle artist, Rectangle time, Size design, Color back, Color accent)
        {
            referenceNowTitle = ReferenceLabel(title, back, Color.White, 13F, FontStyle.Bold);
            referenceNowArtist = ReferenceLabel(artist, back, Color.LightGray, 9.5F, FontStyle.Regular);
            referenceNowTime = ReferenceLabel(time, back, accent, 15F, FontStyle.Bold);
        }
        /// <summary>
        /// Creates one overlay label that is positioned through its Tag like the hotspots. It uses
        /// AutoEllipsis so long text is cut with an ellipsis instead of overflowing its scaled box.
        /// </summary>
        private Label ReferenceLabel(Rectangle bounds, Color back, Color fore, float size, FontStyle style)
        {
            Label l = new Label
            {
                Tag = bounds, BackColor = back, ForeColor = fore,
                Font = new Font("Segoe UI", size, style),
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true
            };
            referenceSkinSurface.Controls.Add(l);
            // Newly added controls go to the bottom of the z-order, so BringToFront puts the label
            // above hotspot buttons that were added earlier and may overlap it.
            l.BringToFront();
            return l;
        }
        /// <summary>
        /// Maps each design rectangle onto the surface with separate X and Y factors, which matches
        /// the stretched background. For example, with a 1300x750 image in a 650x375 surface, both
        /// factors are 0.5, and (1032,114,126,29) becomes (516,57,63,14); the 14.5 height is
        /// truncated by the int cast.
        /// </summary>
        private void LayoutReferenceOverlay(Size design)
        {
            // A missing surface or a zero-sized design would leave nothing to place or make the
            // division meaningless, so the method returns early.
            if (referenceSkinSurface == null || design.Width <= 0 || design.Height <= 0) { return; }
            float scaleX = referenceSkinSurface.ClientSize.Width / (float)design.Width;
            float scaleY = referenceSkinSurface.ClientSize.Height / (float)design.Height;
            foreach (Control c in referenceSkinSurface.Controls)
            {
                // Only controls tagged with a Rectangle are overlay items; any other child keeps
                // its own bounds.
                if (!(c.Tag is Rectangle)) { continue; }
                Rectangle r = (Rectangle)c.Tag;
                // Width and height are clamped to at least 1 pixel, so a very small surface never
                // gives a control zero size.
                c.Bounds = new Rectangle((int)(r.X * scaleX), (int)(r.Y * scaleY), Math.Max(1, (int)(r.Width * scaleX)), Math.Max(1, (int)(r.Height * scaleY)));
            }
        }
        /// <summary>
        /// Copies the current track and remaining time into the picture surface's labels. It does
        /// nothing while no labels exist. A track with a null title shows "NO TITLE", and no track
        /// at all shows "NO TRACK LOADED".
        /// </summary>
        private void RefreshReferenceNowPlaying()
        {
            if (referenceNowTitle == null) { return; }
            referenceNowTitle.Text = currentTrack != null ? currentTrack.Title ?? "NO TITLE" : "NO TRACK LOADED";
            referenceNowArtist.Text = currentTrack != null ? currentTrack.Artist ?? string.Empty : "QUARANO";
            // Deck B's time is used when activeDeck is "B" in any case and remainingTimeB exists;
            // every other case uses deck A's time, or "00:00" if remainingTimeA is null. For
            // example, activeDeck "b" with remainingTimeB present shows deck B's text.
            referenceNowTime.Text = string.Equals(activeDeck, "B", StringComparison.OrdinalIgnoreCase) && remainingTimeB != null ? remainingTimeB.Text : (remainingTimeA == null ? "00:00" : remainingTimeA.Text);
        }

        /// <summary>
        /// Builds the now-playing panel and stores its title, artist and time labels in fields.
        /// WinForms docks the last-added control first, so the children are added bottom-up: the
        /// header lands topmost, then title, artist and time, with the action row along the bottom.
        /// </summary>
        private Control CreateSkinNowPlayingView()
        {
            Panel p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14), BackColor = Color.FromArgb(31,20,55) };
            Label label = new Label
            {
                Text = "NOW PLAYING", Dock = DockStyle.Top, Height = 38,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold),
                ForeColor = Color.White, BackColor = Color.FromArgb(211,36,82),
                Padding = new Padding(10,0,0,0)
            };
            skinNowTitle = new Label
            {
                Text = "NO TRACK LOADED", Dock = DockStyle.Top, Height = 54,
                TextAlign = ContentAlignment.BottomLeft,
                Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold),
                ForeColor = Color.White
            };
            skinNowArtist = new Label
            {
                Text = "QUARANO", Dock = DockStyle.Top, Height = 32,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 11F),
                ForeColor = Color.FromArgb(205,195,225)
            };
            skinNowTime = new Label
            {
                Text = "00:00", Dock = DockStyle.Top, Height = 48,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0,205,235)
            };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.Transparent };
            actions.Controls.Add(Btn("TAKE / NEXT", NextMix, Green, 120,40));
            // STOP acts on whichever deck activeDeck names and is ignored while that is null or
            // empty.
            actions.Controls.Add(Btn("STOP", delegate { if(!string.IsNullOrEmpty(activeDeck)) audio.Stop(activeDeck); }, Red, 90,40));
            p.Controls.Add(actions);
            p.Controls.Add(skinNowTime);
            p.Controls.Add(skinNowArtist);
            p.Controls.Add(skinNowTitle);
            p.Controls.Add(label);
            return p;
        }

        /// <summary>
        /// Builds a two-tab view of spots and schedule lists, storing each list in a field.
        /// Double-clicking a list opens the same dialog as the button under it.
        /// </summary>
        private Control CreateSkinAuxiliaryView()
        {
            TabControl tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9F) };
            TabPage spotsPage = new TabPage("SPOTS") { BackColor = Color.FromArgb(10,29,49), ForeColor = Color.White };
            TabPage schedulePage = new TabPage("SCHEDULE") { BackColor = Color.FromArgb(10,29,49), ForeColor = Color.White };
            skinSpotList = new ListBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(8,25,43), ForeColor = Color.White, BorderStyle = BorderStyle.None };
            skinScheduleList = new ListBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(8,25,43), ForeColor = Color.White, BorderStyle = BorderStyle.None };
            skinSpotList.DoubleClick += delegate { OpenSpots(this, EventArgs.Empty); };
            skinScheduleList.DoubleClick += delegate { OpenSchedule(this, EventArgs.Empty); };
            Button spotsButton = Btn("OPEN SPOTS", OpenSpots, Color.FromArgb(190,84,24), 140,34);
            spotsButton.Dock = DockStyle.Bottom;
            Button scheduleButton = Btn("OPEN SCHEDULE", OpenSchedule, Color.FromArgb(14,116,144), 140,34);
            scheduleButton.Dock = DockStyle.Bottom;
            // Each Fill list is added before its Bottom button because the first-added control is
            // docked last, so the list fills only the space the button leaves.
            spotsPage.Controls.Add(skinSpotList); spotsPage.Controls.Add(spotsButton);
            schedulePage.Controls.Add(skinScheduleList); schedulePage.Controls.Add(scheduleButton);
            tabs.TabPages.Add(spotsPage); tabs.TabPages.Add(schedulePage);
            return tabs;
        }

        /// <summary>
        /// Builds the on-air panel, with the signal meter between a top title bar and a bottom row
        /// of AUTO/MANUAL buttons.
        /// </summary>
        private Control CreateSkinBroadcastView()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Color.FromArgb(5,20,34) };
            Label label = new Label
            {
                Text = "ON AIR", Dock = DockStyle.Top, Height = 48,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold),
                ForeColor = Color.White, BackColor = Color.FromArgb(145,20,28)
            };
            skinBroadcastMeter = new BroadcastSignalMeter { Dock = DockStyle.Fill, Margin = new Padding(8) };
            FlowLayoutPanel modes = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.LeftToRight };
            modes.Controls.Add(Btn("AUTO", AutoMode, Color.FromArgb(0,145,190), 86,36));
            modes.Controls.Add(Btn("MANUAL", ManualMode, Color.FromArgb(82,74,160), 86,36));
            // The meter is added first so it is docked last and fills the space left after the
            // bottom mode row and the top label have taken theirs.
            panel.Controls.Add(skinBroadcastMeter);
            panel.Controls.Add(modes);
            panel.Controls.Add(label);
            return panel;
        }
    }
}
