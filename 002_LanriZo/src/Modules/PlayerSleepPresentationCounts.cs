/*
 * Immutable tally of sleep presentation outcomes: eight integer counts, set once through the
 * constructor and exposed read-only, so a snapshot can be passed around without being changed.
 */
namespace LanriZo.Modules
{
    public readonly struct PlayerSleepPresentationCounts
    {
        public int Applied { get; }
        public int Zzz { get; }
        public int Blackout { get; }
        public int Forced { get; }
        public int ManualWakeDisabled { get; }
        public int Legacy { get; }
        public int Missing { get; }
        public int Failures { get; }

        public PlayerSleepPresentationCounts(int applied, int zzz, int blackout, int forced,
            int manualWakeDisabled, int legacy, int missing, int failures)
        {
            Applied = applied;
            Zzz = zzz;
            Blackout = blackout;
            Forced = forced;
            ManualWakeDisabled = manualWakeDisabled;
            Legacy = legacy;
            Missing = missing;
            Failures = failures;
        }

        /// <summary>
        /// Creates a fresh all-zero instance on each access; it equals
        /// default(PlayerSleepPresentationCounts) field by field.
        /// </summary>
        public static PlayerSleepPresentationCounts Empty =>
            new PlayerSleepPresentationCounts(0, 0, 0, 0, 0, 0, 0, 0);
    }
}
