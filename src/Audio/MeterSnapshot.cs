namespace AirRadioDemo.Audio
{
    /// <summary>
    /// Per-block peak levels (linear, 0..1) before and after processing, published as one
    /// immutable snapshot; a new instance reads as silence.
    /// </summary>
    internal sealed class MeterSnapshot
    {
        public float InputL { get; set; }
        public float InputR { get; set; }
        public float OutputL { get; set; }
        public float OutputR { get; set; }
        public float GainReduction { get; set; }
    }
}
