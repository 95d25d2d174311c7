namespace AirRadioDemo.Services
{
    /// <summary>
    /// Errors and Warnings count failed checks; Status is worked out from them each time it is
    /// read, so a count raised after the check still shows.
    /// </summary>
    public sealed class HealthCheckResult
    {
        public int Errors { get; set; }
        public int Warnings { get; set; }
        public string Report { get; set; }
        public string Status
        {
            get
            {
                if (Errors > 0) return "STATION NOT SAFE - " + Errors + " ERROR(S), " + Warnings + " WARNING(S)";
                if (Warnings > 0) return "STATION READY WITH " + Warnings + " WARNING(S)";
                return "STATION READY - ALL CHECKS PASSED";
            }
        }
    }
}
