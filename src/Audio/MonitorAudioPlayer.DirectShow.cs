using System.Runtime.InteropServices;

namespace AirRadioDemo.Audio
{
    /// <summary>
    /// The DirectShow filter interface and the two COM classes MonitorAudioPlayer creates, with
    /// their DirectShow identifiers.
    /// </summary>
    internal sealed partial class MonitorAudioPlayer
    {
        [ComImport, Guid("56A86895-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IBaseFilter { }
        [ComImport, Guid("E436EBB3-524F-11CE-9F53-0020AF0BA770")]
        private class FilterGraph { }
        [ComImport, Guid("62BE5D10-60EB-11D0-BD3B-00A0C911CE86")]
        private class CreateDevEnum { }
    }
}
