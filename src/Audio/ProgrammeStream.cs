using System;

namespace AirRadioDemo.Audio
{
    // SKELETON: to be written (issue 2).
    internal sealed class ProgrammeStream : IDisposable
    {
        public ProgrammeStream(string url, object decoder) { }
        public static object EnsureDecoder() { return null; }
        public float Volume { get; set; }
        public string Mode { get { return "error"; } }
        public float ControlGain { get { return 0f; } }
        public int Read(float[] buffer, int offset, int count) { return 0; }
        public void Dispose() { }
    }
}
