namespace AirRadioDemo.Services
{
    /// <summary>
    /// The edition this build is: the demo, with a session limit and a music track cap.
    /// </summary>
    internal static class ProductBrand
    {
        public const bool IsDemo = true;
        public const bool IsMusicOnly = false;
        public const int DemoMinutes = 60;
        public const int DemoSongLimit = 100;
    }
}
