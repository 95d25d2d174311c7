/*
 * Provides a processor control window and a monitor player built on DirectShow. The form switches
 * the processor on or off and chooses its preset through callbacks given by its creator. A 75 ms
 * timer polls the meter callback and feeds four LevelBar controls, which draw a decaying dB meter.
 * MonitorAudioPlayer lists audio renderers by friendly name. It plays a song's file through a
 * filter graph, either on a chosen renderer or on the default one. Each Play call first tears down
 * the previous graph through Stop, so only one graph exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Windows.Forms;
using NAudio.Wave;

namespace AirRadioDemo.Forms
{
    /// <summary>
    /// The dialog holds no processor state beyond the enabled flag. Every change goes out through
    /// the callbacks, and the UI is redrawn from that flag by RefreshStatus.
    /// </summary>
    internal sealed class ProcessorForm : Form
    {
        /// <summary>
        /// The callbacks are supplied by the caller. readMeters may be null, and RefreshMeters
        /// checks for that before calling it.
        /// </summary>
        private readonly Action<bool> changeState; private readonly Action<string> changePreset; private readonly Func<float[]> readMeters;
        /// <summary>
        /// enabled mirrors the processor state as last confirmed by a change that did not throw. It
        /// starts from the constructor argument.
        /// </summary>
        private readonly Timer timer; private bool enabled; private readonly Button on = new Button(), off = new Button(); private readonly ComboBox presets = new ComboBox(); private readonly Label status = new Label();
        /// <summary>
        /// The four bars are indexed 0 to 3 in the same order as the names array and the meter
        /// values array: input L, input R, output L, output R.
        /// </summary>
        private readonly LevelBar[] bars = new LevelBar[4];
        /// <summary>
        /// The initial preset is selected if it is in the profile list; otherwise the first entry
        /// is used. No callback fires during construction because the selection handler is attached
        /// after the selection is set.
        /// </summary>
        public ProcessorForm(bool enabled, string preset, Action<bool> changeState, Action<string> changePreset, Func<float[]> readMeters)
        {
            this.enabled=enabled; this.changeState=changeState; this.changePreset=changePreset; this.readMeters=readMeters;
            Text="VALMERIX - PROCESSOR"; Name="ProcessorWindow"; StartPosition=FormStartPosition.CenterParent; ClientSize=new Size(720,480); MinimumSize=new Size(650,440); BackColor=Theme.Window; ForeColor=Theme.Text; Font=Theme.BodyFont;
            AutoScaleMode=AutoScaleMode.Dpi;
            MaximizeBox=false; var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=6};
            // Six rows: title, ON/OFF buttons, preset row, meter panel taking the remaining
            // height, status line and close button.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,48)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,58)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,60)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,30)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,48)); Controls.Add(root);
            root.Controls.Add(new Label{Text="PROCESSOR",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",20,FontStyle.Bold),ForeColor=Theme.Accent},0,0);
            var header=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(0,4,0,4)};
            ConfigureButton(on,"ON","ProcessorOn"); ConfigureButton(off,"OFF","ProcessorOff"); on.Click+=delegate{SetState(true);}; off.Click+=delegate{SetState(false);};
            header.Controls.Add(on); header.Controls.Add(off); root.Controls.Add(header,0,1);
            var presetRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(0,10,0,10)}; presetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,100)); presetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            presetRow.Controls.Add(new Label{Text="PRESET",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=Theme.SectionFont},0,0);
            // SelectedItem is set to a name that is not in the list, so SelectedIndex stays -1.
            // The fallback then picks index 0, which assumes the profile list is not empty.
            presets.Name="ProcessorPreset"; presets.Dock=DockStyle.Fill; presets.DropDownStyle=ComboBoxStyle.DropDownList; presets.Font=Theme.SectionFont; presets.Items.AddRange(Audio.ProcessorProfiles.Names); presets.SelectedItem=preset; if(presets.SelectedIndex<0) presets.SelectedIndex=0;
            // A selection change is pushed to the processor only while it is on. While off,
            // RefreshStatus also disables the combo box. A failure from the callback is shown in a
            // message box, and the combo keeps the new selection.
            presets.SelectedIndexChanged+=delegate{ if(!this.enabled) return; try{ this.changePreset(Convert.ToString(presets.SelectedItem)); RefreshStatus(); }catch(Exception ex){ MessageBox.Show(this,ex.Message,"PROCESSOR",MessageBoxButtons.OK,MessageBoxIcon.Error); } };
            presetRow.Controls.Add(presets,1,0); root.Controls.Add(presetRow,0,2);
            var meters=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=4,BackColor=Theme.Panel,Padding=new Padding(12)}; meters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,100)); meters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            string[] names={"INPUT L","INPUT R","OUTPUT L","OUTPUT R"};
            // Each meter row takes 25 percent of the panel height. Bars are named Meter0 to Meter3
            // and placed in column 1 beside their label.
            for(int i=0;i<4;i++){ meters.RowStyles.Add(new RowStyle(SizeType.Percent,25)); meters.Controls.Add(new Label{Text=names[i],Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Color.LightBlue},0,i); bars[i]=new LevelBar{Name="Meter"+i,Dock=DockStyle.Fill,Margin=new Padding(2,4,2,4)}; meters.Controls.Add(bars[i],1,i);}
            root.Controls.Add(meters,0,3);
            status.Dock=DockStyle.Fill; status.TextAlign=ContentAlignment.MiddleLeft; root.Controls.Add(status,0,4);
            var close=new Button(); ConfigureButton(close,"SAVE & CLOSE","ProcessorClose"); close.Width=170; close.Dock=DockStyle.Right; close.Click+=delegate{Close();}; root.Controls.Add(close,0,5);
            // The meters start polling at about 13 ticks per second as soon as the form is built,
            // before it is shown. RefreshStatus paints the initial ON/OFF colours and the status
            // text.
            timer=new Timer{Interval=75}; timer.Tick+=delegate{RefreshMeters();}; timer.Start(); RefreshStatus();
        }
        private static void ConfigureButton(Button button,string text,string name){ button.Text=text; button.Name=name; button.Size=new Size(120,42); button.FlatStyle=FlatStyle.Flat; button.BackColor=Theme.PanelAlt; button.ForeColor=Color.White; button.Font=Theme.SectionFont; }
        /// <summary>
        /// Does nothing when the requested state is already current. When switching on, the
        /// selected preset is sent before the state change, so the processor starts on the preset
        /// shown. enabled is updated only if both callbacks return without throwing.
        /// </summary>
        private void SetState(bool value)
        {
            if(enabled==value) return;
            // Both buttons stay disabled while the callbacks run. The finally block re-enables
            // them and refreshes the UI even when a callback throws.
            on.Enabled=off.Enabled=false;
            try{ if(value) changePreset(Convert.ToString(presets.SelectedItem)); changeState(value); enabled=value; }
            catch(Exception ex){ MessageBox.Show(this,ex.Message,"PROCESSOR",MessageBoxButtons.OK,MessageBoxIcon.Error); }
            finally{ on.Enabled=off.Enabled=true; RefreshStatus(); }
        }
        /// <summary>
        /// The button colours, the combo's enabled state and the status text are all derived from
        /// enabled. Example: when enabled, the status reads "ON  |  " followed by the selected
        /// preset name.
        /// </summary>
        private void RefreshStatus(){ on.BackColor=enabled?Theme.AccentGreen:Theme.PanelAlt; off.BackColor=enabled?Theme.PanelAlt:Theme.Danger; presets.Enabled=enabled; status.Text=enabled?"ON  |  "+Convert.ToString(presets.SelectedItem):"OFF  |  BYPASS"; status.ForeColor=enabled?Color.LimeGreen:Theme.Muted; }
        /// <summary>
        /// A null result, or an array shorter than four, feeds 0 to the missing meters. The decay
        /// in Level then lets those bars fall rather than drop at once.
        /// </summary>
        private void RefreshMeters(){ var values=readMeters==null?null:readMeters(); for(int i=0;i<4;i++) bars[i].Level=values!=null&&values.Length>i?values[i]:0; }
        /// <summary>
        /// The timer is stopped and disposed with the form, so Tick no longer calls readMeters
        /// after the form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing){ if(disposing&&timer!=null){ timer.Stop(); timer.Dispose(); } base.Dispose(disposing); }
        private sealed class LevelBar : Control
        {
            private float level; public LevelBar(){DoubleBuffered=true;}
            /// <summary>
            /// The setter keeps the larger of the new value and 76 percent of the old one, giving a
            /// falling peak. Example: from 1.0, two readings of 0 give 0.76 and then 0.5776.
            /// </summary>
            public float Level { get { return level; } set { level=Math.Max(value,level*0.76f); Invalidate(); } }
            protected override void OnPaint(PaintEventArgs e)
            {
                // Levels below 0.00001 are treated as -60 dB, and anything else is clamped at -60.
                // The -60..0 dB range maps onto 36 cells. Example: level 0.1 is -20 dB, which
                // lights round(40/60*36) = 24 cells. The right 75 pixels are kept for the text.
                e.Graphics.Clear(Color.FromArgb(5,15,25)); double db=level<0.00001f?-60:Math.Max(-60,20*Math.Log10(level)); int lit=(int)Math.Round((db+60)/60*36); float cellWidth=Math.Max(1f,(Width-75f)/36f);
                // Cells 34 and 35 are red and cells 30 to 33 are gold; other lit cells are green.
                // Widths and heights are floored at 1 and 2 pixels so very small controls still
                // draw.
                for(int i=0;i<36;i++) using(var brush=new SolidBrush(i<lit?((i>=34)?Color.Red:(i>=30)?Color.Gold:Color.LimeGreen):Color.FromArgb(22,43,43))) e.Graphics.FillRectangle(brush,i*cellWidth+2,5,Math.Max(1,cellWidth-2),Math.Max(2,Height-10));
                // At -60 dB or below the readout shows "-inf dB". The text is drawn 70 pixels from
                // the right edge and centred vertically.
                using(var text=new SolidBrush(Color.White)) e.Graphics.DrawString(db<=-60?"-inf dB":db.ToString("0.0")+" dB",Font,text,Width-70,Math.Max(0,(Height-Font.Height)/2));
            }
        }
    }
}
namespace AirRadioDemo.Audio
{
    public sealed class MonitorAudioDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// An empty or whitespace Name displays as "Windows Default". This matches the default
        /// entry that GetDevices puts first.
        /// </summary>
        public override string ToString() { return string.IsNullOrWhiteSpace(Name) ? "Windows Default" : Name; }
    }
    internal sealed partial class MonitorAudioPlayer : IDisposable
    {
        /// <summary>
        /// Pairs a renderer's friendly name with its moniker. CreateRenderer later binds the
        /// moniker to create the filter.
        /// </summary>
        private sealed class DeviceMoniker { public string Name { get; set; } public IMoniker Moniker { get; set; } }
        private static class DirectShowGuids { public static readonly Guid AudioRendererCategory = new Guid("E0F158E1-CB04-11D0-BD4E-00A0C911CE86"); }
        /// <summary>
        /// A COM import: the method order must match the native vtable, because calls are
        /// dispatched by slot position.
        /// </summary>
        [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICreateDevEnum
        {
            [PreserveSig] int CreateClassEnumerator(ref Guid pType, out IEnumMoniker ppEnumMoniker, int dwFlags);
        }
        [ComImport, Guid("56A868A9-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IGraphBuilder
        {
            [PreserveSig] int AddFilter(IBaseFilter pFilter, [MarshalAs(UnmanagedType.LPWStr)] string pName);
            [PreserveSig] int RemoveFilter(IBaseFilter pFilter);
            [PreserveSig] int EnumFilters(out IntPtr ppEnum);
            [PreserveSig] int FindFilterByName([MarshalAs(UnmanagedType.LPWStr)] string pName, out IBaseFilter ppFilter);
            [PreserveSig] int ConnectDirect(IntPtr ppinOut, IntPtr ppinIn, IntPtr pmt);
            [PreserveSig] int Reconnect(IntPtr ppin);
            [PreserveSig] int Disconnect(IntPtr ppin);
            [PreserveSig] int SetDefaultSyncSource();
            [PreserveSig] int Connect(IntPtr ppinOut, IntPtr ppinIn);
            [PreserveSig] int Render(IntPtr ppinOut);
            [PreserveSig] int RenderFile([MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFile, [MarshalAs(UnmanagedType.LPWStr)] string lpcwstrPlayList);
            [PreserveSig] int AddSourceFilter([MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFileName, [MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFilterName, out IBaseFilter ppFilter);
            [PreserveSig] int SetLogFile(IntPtr hFile);
            [PreserveSig] int Abort();
            [PreserveSig] int ShouldOperationContinue();
        }
        /// <summary>
        /// Declared dual, so the same vtable order rules apply. Play obtains it by casting the
        /// graph object.
        /// </summary>
        [ComImport, Guid("56A868B1-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IMediaControl
        {
            [PreserveSig] int Run();
            [PreserveSig] int Pause();
            [PreserveSig] int Stop();
            [PreserveSig] int GetState(int msTimeout, out int pfs);
            [PreserveSig] int RenderFile([MarshalAs(UnmanagedType.BStr)] string strFilename);
            [PreserveSig] int AddSourceFilter([MarshalAs(UnmanagedType.BStr)] string strFilename, [MarshalAs(UnmanagedType.IDispatch)] out object ppUnk);
            [PreserveSig] int get_FilterCollection([MarshalAs(UnmanagedType.IDispatch)] out object ppUnk);
            [PreserveSig] int get_RegFilterCollection([MarshalAs(UnmanagedType.IDispatch)] out object ppUnk);
            [PreserveSig] int StopWhenReady();
        }
        [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyBag
        {
            [PreserveSig] int Read([MarshalAs(UnmanagedType.LPWStr)] string pszPropName, [MarshalAs(UnmanagedType.Struct)] out object pVar, IntPtr pErrorLog);
            [PreserveSig] int Write([MarshalAs(UnmanagedType.LPWStr)] string pszPropName, [MarshalAs(UnmanagedType.Struct)] ref object pVar);
        }
        /// <summary>
        /// Together these three fields are the live playback state. Stop releases and nulls all
        /// three.
        /// </summary>
        private object graphObject;
        private IMediaControl mediaControl;
        private IBaseFilter audioRenderer;
        public string Status { get; private set; }
        public MonitorAudioPlayer ()
        {
            Status = "Monitor ready.";
        }
        /// <summary>
        /// The list always starts with the default entry, whose Id is empty. Renderers follow in
        /// enumeration order. A renderer whose friendly name matches an existing Id, compared
        /// case-insensitively, is skipped, so a duplicate name appears only once.
        /// </summary>
        public List<MonitorAudioDevice> GetDevices ()
        {
            List<MonitorAudioDevice> devices = new List<MonitorAudioDevice> ();
            devices.Add (new MonitorAudioDevice { Id = string.Empty, Name = "Windows Default" });
            foreach (DeviceMoniker device in EnumerateAudioRenderers ())
            {
                if (!devices.Any (existing => string.Equals (existing.Id, device.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    devices.Add (new MonitorAudioDevice { Id = device.Name, Name = device.Name });
                }
            }
            return devices;
        }
        /// <summary>
        /// Every outcome is reported through Status instead of by throwing. Any failure after the
        /// graph is created calls Stop, which releases the partly built graph.
        /// </summary>
        public void Play (Models.Song song, string deviceId)
        {
            // Stopping first releases any previous graph, even when the new song then turns out to
            // be invalid.
            Stop ();
            if (song == null || string.IsNullOrWhiteSpace (song.FileName))
            {
                Status = "No monitor track selected.";
                return;
            }
            if (!File.Exists (song.FileName))
            {
                Status = "Monitor file not found: " + song.FileName;
                return;
            }
            try
            {
                graphObject = new FilterGraph ();
                IGraphBuilder graph = (IGraphBuilder)graphObject;
                // An empty deviceId, as from the default entry, adds no renderer and leaves the
                // choice to RenderFile. Otherwise the chosen renderer is added to the graph before
                // RenderFile builds the playback chain.
                if (!string.IsNullOrWhiteSpace (deviceId))
                {
                    audioRenderer = CreateRenderer (deviceId);
                    if (audioRenderer == null)
                    {
                        Status = "Monitor sound card not found. Open MONITOR SETTINGS.";
                        Stop ();
                        return;
                    }
                    int add = graph.AddFilter (audioRenderer, "AIR RADIO Monitor Output");
                    // Negative HRESULTs are failures. The raw code is put into Status.
                    if (add < 0)
                    {
                        Status = "Monitor could not use selected sound card. Error " + add + ".";
                        Stop ();
                        return;
                    }
                }
                // A negative result from RenderFile is reported in Status and ends the attempt.
                int result = graph.RenderFile (song.FileName, null);
                if (result < 0)
                {
                    Status = "Monitor could not open file. Error " + result + ".";
                    Stop ();
                    return;
                }
                // Casting the same graph object to a second COM interface performs a
                // QueryInterface on it.
                mediaControl = (IMediaControl)graphObject;
                int playResult = mediaControl.Run ();
                Status = playResult < 0 ? "Monitor could not start. Error " + playResult + "." : "Monitor playing: " + song.Artist + " - " + song.Title;
            }
            catch (Exception ex)
            {
                Status = "Monitor could not start: " + ex.Message;
                Stop ();
            }
        }
        /// <summary>
        /// Errors from stopping the graph are ignored, so the release steps always run. Because the
        /// fields are nulled at the end, repeat calls find nothing to release.
        /// </summary>
        public void Stop ()
        {
            try
            {
                if (mediaControl != null)
                {
                    mediaControl.Stop ();
                }
            }
            catch
            {
            }
            ReleaseCom (audioRenderer);
            ReleaseCom (graphObject);
            audioRenderer = null;
            mediaControl = null;
            graphObject = null;
        }
        /// <summary>
        /// Disposal only tears down the current graph.
        /// </summary>
        public void Dispose ()
        {
            Stop ();
        }
        /// <summary>
        /// Matches the device by friendly name, case-insensitively, and binds the first match.
        /// BindToObject throws on failure, and Play catches that. Returns null when no renderer has
        /// that name.
        /// </summary>
        private IBaseFilter CreateRenderer (string deviceId)
        {
            foreach (DeviceMoniker device in EnumerateAudioRenderers ())
            {
                if (!string.Equals (device.Name, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                object filter = null;
                Guid iid = typeof (IBaseFilter).GUID;
                device.Moniker.BindToObject (null, null, ref iid, out filter);
                return filter as IBaseFilter;
            }
            return null;
        }
        /// <summary>
        /// Each call builds a fresh list by querying the system again. The enumerator objects are
        /// released in the finally block, even on an early return.
        /// </summary>
        private static IEnumerable<DeviceMoniker> EnumerateAudioRenderers ()
        {
            ICreateDevEnum enumerator = null;
            IEnumMoniker enumMoniker = null;
            List<DeviceMoniker> devices = new List<DeviceMoniker> ();
            try
            {
                enumerator = (ICreateDevEnum)new CreateDevEnum ();
                Guid category = DirectShowGuids.AudioRendererCategory;
                int result = enumerator.CreateClassEnumerator (ref category, out enumMoniker, 0);
                // Any result other than 0, including S_FALSE for an empty category, is treated as
                // having no devices.
                if (result != 0 || enumMoniker == null)
                {
                    return devices;
                }
                IMoniker[] monikers = new IMoniker[1];
                // Next returns 0 only when it fetched a moniker. The one-element array is reused
                // each loop, and each moniker is stored before it is overwritten.
                while (enumMoniker.Next (1, monikers, IntPtr.Zero) == 0)
                {
                    string name = ReadFriendlyName (monikers[0]);
                    if (!string.IsNullOrWhiteSpace (name))
                    {
                        devices.Add (new DeviceMoniker { Name = name, Moniker = monikers[0] });
                    }
                }
            }
            finally
            {
                ReleaseCom (enumMoniker);
                ReleaseCom (enumerator);
            }
            return devices;
        }
        /// <summary>
        /// Reads the FriendlyName property from the moniker's property bag. Any failure gives an
        /// empty string, so the enumeration skips that device.
        /// </summary>
        private static string ReadFriendlyName (IMoniker moniker)
        {
            object bag = null;
            try
            {
                Guid iid = typeof (IPropertyBag).GUID;
                moniker.BindToStorage (null, null, ref iid, out bag);
                IPropertyBag propertyBag = (IPropertyBag)bag;
                object value;
                int result = propertyBag.Read ("FriendlyName", out value, IntPtr.Zero);
                return result == 0 && value != null ? value.ToString () : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                ReleaseCom (bag);
            }
        }
        /// <summary>
        /// Null or non-COM values are ignored, and errors from the release are swallowed.
        /// </summary>
        private static void ReleaseCom (object value)
        {
            try
            {
                if (value != null && Marshal.IsComObject (value))
                {
                    Marshal.ReleaseComObject (value);
                }
            }
            catch
            {
            }
        }
    }
}
