/*
 * Turns a list of received burned-away cells into a bounded, listener-relative presentation plan.
 * Plan scans the cells once in their given order, so which cells win the debris and sound caps
 * depends only on that order and on squared distance to the listener. The result struct carries
 * the chosen cells and counters of what was presented or skipped.
 */
using System.Collections.Generic;
using Engine;

namespace LanriZo.Net {
    /// <summary>Deterministic client-local cap over received authoritative BurnAway cells.</summary>
    public readonly struct BurnAwayPresentationPlan {
        public BurnAwayPresentationPlan(BurnAwayCellData[] debrisCells, BurnAwayCellData[] soundCells, int presented,
                                        int skippedDistance, int skippedCap) {
            // Null arrays are replaced with empty ones, so a plan built through this constructor
            // can be iterated without null checks, as the empty-input return in Plan relies on.
            DebrisCells = debrisCells ?? System.Array.Empty<BurnAwayCellData>();
            SoundCells = soundCells ?? System.Array.Empty<BurnAwayCellData>();
            Presented = presented;
            SkippedDistance = skippedDistance;
            SkippedCap = skippedCap;
        }

        public BurnAwayCellData[] DebrisCells { get; }
        public BurnAwayCellData[] SoundCells { get; }
        public int Presented { get; }
        public int SkippedDistance { get; }
        public int SkippedCap { get; }
    }

    public static class BurnAwayPresentationPolicy {
        /// <summary>First fifteen visible debris cells plus first four audible sizzle cells within range.</summary>
        public static BurnAwayPresentationPlan Plan(IReadOnlyList<BurnAwayCellData> cells, Vector3 listener) {
            if (cells == null || cells.Count == 0) {
                return new BurnAwayPresentationPlan(null, null, 0, 0, 0);
            }
            var debris = new List<BurnAwayCellData>(15);
            var sounds = new List<BurnAwayCellData>(4);
            // Both ranges are kept squared, 24*24 = 576 and 16*16 = 256, so they can be compared
            // with the squared distance below without a square root.
            const float visibleRange = 24f * 24f;
            const float soundRange = 16f * 16f;
            int presented = 0;
            int skippedDistance = 0;
            int skippedCap = 0;
            for (int i = 0; i < cells.Count; i++) {
                BurnAwayCellData cell = cells[i];
                float dx = cell.X - listener.X;
                float dy = cell.Y - listener.Y;
                float dz = cell.Z - listener.Z;
                // Squared distance: a cell at (10,10,10) with the listener at the origin gives
                // 300, which is inside the debris range but outside the sound range.
                float distance = dx * dx + dy * dy + dz * dz;
                // Set when this cell takes a debris or sound slot; it decides whether the cell
                // counts as presented.
                bool consumedCap = false;
                if (distance < visibleRange) {
                    if (debris.Count < 15) {
                        debris.Add(cell);
                        consumedCap = true;
                    }
                    else {
                        skippedCap++;
                    }
                }
                else {
                    skippedDistance++;
                }
                // The sound range is smaller than the visible range, so a cell skipped for
                // distance above can never reach the sound list.
                if (cell.Sizzle && distance < soundRange) {
                    if (sounds.Count < 4) {
                        sounds.Add(cell);
                        consumedCap = true;
                    }
                    else if (!consumedCap) {
                        skippedCap++;
                    }
                }
                if (consumedCap) {
                    presented++;
                }
            }
            return new BurnAwayPresentationPlan(debris.ToArray(), sounds.ToArray(), presented, skippedDistance, skippedCap);
        }
    }
}
