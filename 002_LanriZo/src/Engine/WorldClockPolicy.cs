namespace LanriZo.Engine
{
    /// <summary>When the client's game clock is moved to the host's.</summary>
    public static class WorldClockPolicy
    {
        /// <summary>
        /// True when the two clocks are further apart than the tolerance, in either direction;
        /// a gap of exactly the tolerance is left to run.
        /// </summary>
        public static bool NeedsSnap(double host, double local, double tolerance)
        {
            return System.Math.Abs(host - local) > tolerance;
        }
    }
}
