using System.Collections.Generic;
using Engine;

namespace LanriZo.Terrain
{
    /// <summary>
    /// Client-local network protection for authored moving-block windows.
    ///
    /// The shared PistonBlock behaviour still names itself as the sole writer of
    /// its moving blocks. The approved wrap-around exception is intentionally
    /// wider: CollapsingBehaviour may also finalize an old moving block whose
    /// column has an invalid support. A connected client does not need to know
    /// which shared behaviour started that authored batch. If something tries to
    /// change one watched base cell while the batch is running, the client
    /// restores that cell locally and never sends a block edit. The human/base
    /// placement captured after the batch is a fresh value and is not part of
    /// this watch set.
    /// </summary>
    public sealed class ClientMovingBlockWriteGuard
    {
        public const string PistonSource = "piston";
        public const string CollapsingSource = "collapsing";

        private const int Expand = 2;
        private const int MaxCellsPerSet = 20000;

        private readonly Dictionary<Point3, GuardCell> m_cells = new();

        public int WatchedCells => m_cells.Count;
        public long TotalWatched { get; private set; }
        public int LastReverted { get; private set; }
        public int LastRestoreFailures { get; private set; }
        public int LastPistonAttempts { get; private set; }
        public int LastCollapsingAttempts { get; private set; }
        public int LastSkippedSets { get; private set; }

        /// <summary>
        /// Snapshots every cell in each set's padded box so End can compare against it. Any earlier
        /// watch set is discarded, and null, empty or host-less input leaves nothing watched.
        /// </summary>
        public int Begin(IReadOnlyList<ClientMovingBlockSetRef> sets, IClientMovingBlockWatchHost host)
        {
            m_cells.Clear();
            LastRestoreFailures = LastReverted = LastPistonAttempts = LastCollapsingAttempts = LastSkippedSets = 0;
            if (sets == null || host == null || sets.Count == 0)
                return 0;

            for (int i = 0; i < sets.Count; i++)
            {
                ClientMovingBlockSetRef set = sets[i];
                if (string.IsNullOrEmpty(set.Source))
                    continue;

                // Floor/ceiling plus a two-cell margin on each side. Example: position X 10.5 with
                // offsets -1..1 gives 9-2=7 through 12+2=14.
                long minX = (long)MathUtils.Floor(set.Position.X + set.MinOffset.X) - Expand;
                long maxX = (long)MathUtils.Ceiling(set.Position.X + set.MaxOffset.X) + Expand;
                long minY = (long)MathUtils.Floor(set.Position.Y + set.MinOffset.Y) - Expand;
                long maxY = (long)MathUtils.Ceiling(set.Position.Y + set.MaxOffset.Y) + Expand;
                long minZ = (long)MathUtils.Floor(set.Position.Z + set.MinOffset.Z) - Expand;
                long maxZ = (long)MathUtils.Ceiling(set.Position.Z + set.MaxOffset.Z) + Expand;
                // Y is clamped to the terrain height range 0..255, so a set lying wholly outside
                // it ends up with min above max and is skipped.
                if (minY < 0L)
                    minY = 0L;
                if (maxY > 255L)
                    maxY = 255L;
                if (maxX < minX || maxY < minY || maxZ < minZ)
                {
                    LastSkippedSets++;
                    continue;
                }

                // Computed in long so a huge box cannot overflow int before the cap check. A box
                // 21x21x50 is 22050 cells and is skipped whole rather than truncated.
                long count = (maxX - minX + 1L) * (maxY - minY + 1L) * (maxZ - minZ + 1L);
                if (count <= 0L || count > MaxCellsPerSet)
                {
                    LastSkippedSets++;
                    continue;
                }

                for (long x = minX; x <= maxX; x++)
                {
                    for (long y = minY; y <= maxY; y++)
                    {
                        for (long z = minZ; z <= maxZ; z++)
                        {
                            Point3 cell = new Point3((int)x, (int)y, (int)z);
                            // Overlapping sets keep the first snapshot and the first set's source,
                            // so later sets never overwrite a cell's baseline.
                            if (m_cells.ContainsKey(cell))
                                continue;
                            m_cells.Add(cell, new GuardCell(host.ReadCell(cell), set.Source));
                        }
                    }
                }
            }

            TotalWatched += m_cells.Count;
            return m_cells.Count;
        }

        /// <summary>
        /// Restores every watched cell whose value drifted during the batch and counts the attempts
        /// per source. The watch set is always emptied afterwards, even when a restore fails.
        /// </summary>
        public int End(IClientMovingBlockWatchHost host)
        {
            LastReverted = LastRestoreFailures = LastPistonAttempts = LastCollapsingAttempts = 0;
            if (host == null || m_cells.Count == 0)
                return 0;

            foreach (KeyValuePair<Point3, GuardCell> kv in m_cells)
            {
                if (host.ReadCell(kv.Key) == kv.Value.Value)
                    continue;

                if (host.RestoreCell(kv.Key, kv.Value.Value))
                    LastReverted++;
                else
                    LastRestoreFailures++;

                // Any source other than the piston tag is counted as collapsing.
                if (string.Equals(kv.Value.Source, PistonSource, System.StringComparison.Ordinal))
                    LastPistonAttempts++;
                else
                    LastCollapsingAttempts++;
            }

            if (LastPistonAttempts > 0)
                host.NoteBaseWriteAttempt(PistonSource, LastPistonAttempts);
            if (LastCollapsingAttempts > 0)
                host.NoteBaseWriteAttempt(CollapsingSource, LastCollapsingAttempts);

            m_cells.Clear();
            return LastReverted;
        }

        private readonly struct GuardCell
        {
            public GuardCell(int value, string source)
            {
                Value = value;
                Source = source;
            }

            public int Value { get; }
            public string Source { get; }
        }
    }
}
