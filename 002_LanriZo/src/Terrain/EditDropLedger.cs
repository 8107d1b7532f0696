/*
 * Counts, on the host, what happened to the drops of applied client edits, and turns the counts
 * into log text. Note takes each EditApplyOutcome, bumps the running totals and at most one
 * per-reason skip slot. Describe renders the totals and the non-zero skip slots. TryTakeSummary
 * wraps Describe so it yields at most one line per interval, and only when new edits arrived.
 */
using System.Globalization;
using System.Text;

namespace LanriZo.Terrain
{
    /// <summary>
    /// Host-side tally of what happened to the drops of blocks that client edits destroyed:
    /// spawned by the host, spawned by the engine, or skipped and why (dropFromEditSkipped[reason]).
    /// </summary>
    public sealed class EditDropLedger
    {
        /// <summary>A summary line is offered at most once per this many milliseconds.</summary>
        public const long SummaryIntervalMs = 10000;

        /// <summary>
        /// One slot per EditDropSkipReason value below Count; Note never increments slot 0, and
        /// Describe starts at 1.
        /// </summary>
        private readonly long[] m_skipped = new long[(int)EditDropSkipReason.Count];
        private long m_edits;
        private long m_destroyed;
        private long m_hostSpawnedEdits;
        private long m_pickablesSpawned;
        private long m_engineSpawned;
        private long m_lastSummaryMs;
        private long m_editsAtLastSummary;

        public long Edits { get { return m_edits; } }
        public long Destroyed { get { return m_destroyed; } }
        public long HostSpawnedEdits { get { return m_hostSpawnedEdits; } }
        public long PickablesSpawned { get { return m_pickablesSpawned; } }
        public long EngineSpawned { get { return m_engineSpawned; } }

        public long Skipped(EditDropSkipReason reason)
        {
            int index = (int)reason;
            // Out-of-range reasons, including Count itself, read as 0 rather than throwing.
            return index >= 0 && index < m_skipped.Length ? m_skipped[index] : 0;
        }

        /// <summary>Records one applied edit.</summary>
        public void Note(in EditApplyOutcome outcome)
        {
            m_edits++;
            if (outcome.DestroyedOldBlock) m_destroyed++;
            if (outcome.HostSpawnedDrops) m_hostSpawnedEdits++;
            // Adds the pickable count, not 1, so PickablesSpawned totals pickables while
            // HostSpawnedEdits counts edits.
            if (outcome.SpawnedPickables > 0) m_pickablesSpawned += outcome.SpawnedPickables;
            if (outcome.EngineSpawnedPickables) m_engineSpawned++;
            int index = (int)outcome.SkipReason;
            // None means drops were spawned; it is not a skip.
            if (index > 0 && index < m_skipped.Length) m_skipped[index]++;
        }

        /// <summary>
        /// Hands out a summary when the interval has passed and edits arrived since the last one;
        /// otherwise false and the summary is empty.
        /// </summary>
        public bool TryTakeSummary(long nowMs, out string summary)
        {
            summary = string.Empty;
            // With no edits since the last summary there is nothing new to report, even if the
            // interval has passed.
            if (m_edits == m_editsAtLastSummary) return false;
            // An m_lastSummaryMs of 0 means no summary was taken yet, so the first one passes at
            // once; later, with the last summary at 20000 and now at 29000, 9000 < 10000 and it
            // waits.
            if (m_lastSummaryMs != 0 && nowMs - m_lastSummaryMs < SummaryIntervalMs) return false;
            m_lastSummaryMs = nowMs;
            // The equality check above compares against this edit count on the next call.
            m_editsAtLastSummary = m_edits;
            summary = "[ZalneRex] client edit drops: " + Describe();
            return true;
        }

        public string Describe()
        {
            var builder = new StringBuilder();
            builder.Append("edits=").Append(m_edits.ToString(CultureInfo.InvariantCulture))
                .Append(" destroyed=").Append(m_destroyed.ToString(CultureInfo.InvariantCulture))
                .Append(" dropFromEditHost=").Append(m_hostSpawnedEdits.ToString(CultureInfo.InvariantCulture))
                .Append(" dropFromEditPickables=").Append(m_pickablesSpawned.ToString(CultureInfo.InvariantCulture))
                .Append(" dropFromEditEngine=").Append(m_engineSpawned.ToString(CultureInfo.InvariantCulture));
            for (int i = 1; i < m_skipped.Length; i++)
            {
                // Zero skip counters are left out, so the line lists only reasons that occurred.
                if (m_skipped[i] == 0) continue;
                builder.Append(" dropFromEditSkipped[").Append(ReasonName((EditDropSkipReason)i)).Append("]=")
                    .Append(m_skipped[i].ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        public static string ReasonName(EditDropSkipReason reason)
        {
            switch (reason)
            {
                case EditDropSkipReason.None: return "none";
                case EditDropSkipReason.AirBefore: return "air-before";
                case EditDropSkipReason.NotDestroyed: return "not-destroyed";
                case EditDropSkipReason.EngineSpawned: return "engine-spawned";
                case EditDropSkipReason.NoToolLevel: return "no-tool-level";
                case EditDropSkipReason.NoDropValues: return "no-drop-values";
                case EditDropSkipReason.NoHostDrops: return "no-host-drops";
                case EditDropSkipReason.SpawnFailed: return "spawn-failed";
                // Values without a name, such as Count, print their number.
                default: return "reason-" + ((int)reason).ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
