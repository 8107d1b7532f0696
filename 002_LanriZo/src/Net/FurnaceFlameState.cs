using System;
using System.Collections.Generic;
using Engine;    // Point3

namespace LanriZo.Net
{
    /// <summary>
    /// Server-side set of furnace cells currently tracked as burning.
    /// A cell is added when it starts burning and removed when it stops.
    /// The set is capped. An operator sweep drops tracked cells whose
    /// current value is no longer burning.
    /// </summary>
    public sealed class FurnaceFlameState
    {
        // At most 512 cells are tracked. An add at the cap is rejected, not
        // tracked, and counted in <see cref="CapHits"/>.
        private readonly HashSet<Point3> m_tracked = new HashSet<Point3>();
        /// <summary>
        /// Reused between sweeps to avoid a new allocation per call; refilled from the set each
        /// time, so it never outlives one sweep.
        /// </summary>
        private readonly List<Point3> m_sweepKeys = new List<Point3>(64);
        /// <summary>
        /// Index into the snapshot where the next sweep starts, so repeated sweeps with a small
        /// budget rotate through all cells.
        /// </summary>
        private int m_sweepCursor;

        public long Added { get; private set; }
        public long Removed { get; private set; }
        public long DuplicateSuppressed { get; private set; }
        public long CapHits { get; private set; }
        public long StaleSwept { get; private set; }

        /// <summary>Sweep calls, including those made while the tracked set is empty.</summary>
        public long SweepRuns { get; private set; }
        /// <summary>Tracked cells examined by the sweep cursor.</summary>
        public long SweepChecks { get; private set; }
        /// <summary>Sweep reads that returned no readable chunk value; cell kept.</summary>
        public long SweepSkippedUnreadable { get; private set; }

        public int TrackedCount { get { return m_tracked.Count; } }

        /// <summary>Returns true when the cell is in the tracked set.</summary>
        public bool IsTracked(Point3 cell)
        {
            return m_tracked.Contains(cell);
        }

        public void ClearTracked()
        {
            m_tracked.Clear();
            // The cursor is reset because it indexes a snapshot of the old set.
            m_sweepCursor = 0;
        }

        /// <summary>
        /// Updates the tracked set for the cell at (x, y, z) from its new
        /// burning state and tells the caller what to do with it.
        /// </summary>
        public FurnaceFlameAction Apply(bool burning, int x, int y, int z)
        {
            Point3 key = new Point3(x, y, z);
            if (burning)
            {
                // A repeated start is not counted as an add and does not use a slot toward the
                // cap.
                if (m_tracked.Contains(key))
                {
                    DuplicateSuppressed++;
                    return FurnaceFlameAction.Keep;
                }
                if (m_tracked.Count >= 512)
                {
                    CapHits++;
                    // Not tracked; a later call for this cell tries again.
                    return FurnaceFlameAction.Rejected;
                }
                m_tracked.Add(key);
                Added++;
                return FurnaceFlameAction.Add;
            }
            // Stop events for untracked cells, including ones rejected at the cap, return None and
            // change no counter.
            if (m_tracked.Remove(key))
            {
                Removed++;
                return FurnaceFlameAction.Remove;
            }
            // Not tracked, nothing to remove.
            return FurnaceFlameAction.None;
        }

        /// <summary>
        /// Drops (x, y, z) from the tracked set. Returns true when the cell
        /// was previously tracked.
        /// </summary>
        public bool Forget(int x, int y, int z)
        {
            // Unlike Apply, this leaves Removed unchanged.
            return m_tracked.Remove(new Point3(x, y, z));
        }

        /// <summary>
        /// Drops a tracked cell. Returns true when the cell was previously tracked.
        /// </summary>
        public bool Untrack(Point3 cell)
        {
            // Same as Forget, but takes a Point3; Removed is not counted.
            return m_tracked.Remove(cell);
        }

        /// <summary>
        /// Checks up to <paramref name="maxChecks"/> tracked cells, starting where
        /// the previous sweep stopped. A cell whose read returns a negative value
        /// is kept and counted in <see cref="SweepSkippedUnreadable"/>. A cell that
        /// is no longer burning is removed and added to <paramref name="staleCells"/>.
        /// </summary>
        public void Sweep(Func<int, int, int, int> readValue, List<Point3> staleCells, int maxChecks = 64)
        {
            if (readValue == null) throw new ArgumentNullException("readValue");
            if (staleCells == null) throw new ArgumentNullException("staleCells");
            SweepRuns++;
            // An empty set resets the cursor so a refilled set is swept from its first cell.
            if (m_tracked.Count == 0)
            {
                m_sweepCursor = 0;
                return;
            }
            // A zero or negative maxChecks still counts as a run but checks nothing and leaves the
            // cursor where it was.
            int budget = maxChecks <= 0 ? 0 : maxChecks;
            m_sweepKeys.Clear();
            foreach (Point3 cell in m_tracked)
            {
                m_sweepKeys.Add(cell);
            }
            if (m_sweepKeys.Count == 0)
            {
                return;
            }
            // The set may have shrunk since the last sweep, so the stored cursor is wrapped; with
            // 10 cells and cursor 13, the sweep starts at 3.
            int start = m_sweepCursor % m_sweepKeys.Count;
            int checks = 0;
            // Visits each snapshot entry at most once per call even when the budget exceeds the
            // count.
            for (int i = 0; i < m_sweepKeys.Count && checks < budget; i++)
            {
                Point3 cell = m_sweepKeys[(start + i) % m_sweepKeys.Count];
                checks++;
                // A negative read means no readable value; the cell stays tracked so an unloaded
                // chunk does not clear a live flame.
                int value = readValue(cell.X, cell.Y, cell.Z);
                if (value < 0)
                {
                    SweepSkippedUnreadable++;
                    continue;
                }
                int baseValue = FurnaceFlamePolicy.ContentsOf(value);
                // Only the contents part of the value is tested, with zero fuel and heat, so the
                // sweep removes a cell only by its stored block state.
                if (!FurnaceFlamePolicy.IsBurning(baseValue, 0f, 0f, false))
                {
                    // Removal is checked because the callback may have changed the set during the
                    // sweep; only cells actually removed are reported.
                    if (m_tracked.Remove(cell))
                    {
                        staleCells.Add(cell);
                        StaleSwept++;
                    }
                }
            }
            SweepChecks += checks;
            // The next sweep resumes after the last checked cell; with 100 cells, start 90 and 64
            // checks, the cursor becomes 54.
            m_sweepCursor = (start + checks) % m_sweepKeys.Count;
        }

        public string Describe()
        {
            return "furnaceFlameAdded=" + Added +
                   " furnaceFlameRemoved=" + Removed +
                   " duplicateSuppressed=" + DuplicateSuppressed +
                   " capHits=" + CapHits +
                   " active=" + m_tracked.Count +
                   " furnaceFlameStaleSweep=" + StaleSwept +
                   " sweepRuns=" + SweepRuns +
                   " sweepChecks=" + SweepChecks +
                   " sweepUnreadable=" + SweepSkippedUnreadable;
        }
    }
}
