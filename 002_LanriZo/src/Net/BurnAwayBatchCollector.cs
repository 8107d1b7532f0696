using System;
using System.Collections;
using System.Collections.Generic;
using Engine;

namespace LanriZo.Net {
    /// <summary>
    /// Collects the cells that burned away during a fire simulation step:
    /// a bounded snapshot of the pending cells, taken only when the periodic
    /// branch ran, plus every candidate whose level change marks it as burned away.
    /// </summary>
    public sealed class BurnAwayBatchCollector {
        /// <summary>
        /// BurnAwayBatchAccumulator is a reusable buffer. Each step must call BeginBatch before
        /// collecting, or earlier cells carry over.
        /// </summary>
        public int Count { get { return m_batch.Count; } }
        public int PendingCount { get { return m_pending.Count; } }
        public int Dropped { get { return m_batch.Dropped + m_pendingDropped; } }

        public void BeginBatch() {
            m_batch.Reset();
            m_pending.Clear();
            m_pendingDropped = 0;
        }

        /// <summary>
        /// Keys that are not Point3 are skipped without counting. Only valid keys past maxTargets
        /// add to the dropped count.
        /// </summary>
        public void SnapshotPending(IDictionary table, int maxTargets = 256) {
            if (table == null) {
                return;
            }
            foreach (object key in table.Keys) {
                if (!(key is Point3)) {
                    continue;
                }
                var p = (Point3)key;   // unbox a struct key exactly once
                if (m_pending.Count >= maxTargets) {
                    m_pendingDropped++;
                    continue;
                }
                m_pending.Add(p);
            }
        }

        /// <summary>
        /// The pending snapshot is committed only when the periodic branch ran. Otherwise it is
        /// discarded at the next BeginBatch.
        /// </summary>
        public void CollectProcessedPending(bool periodicBranchRan) {
            if (!periodicBranchRan) {
                return;
            }
            for (int i = 0; i < m_pending.Count; i++) {
                Point3 p = m_pending[i];
                m_batch.Add(p.X, p.Y, p.Z, true);
            }
        }

        /// <summary>
        /// Adds every candidate whose before/after level pair is a burned-away
        /// change. Pure over the plain level arrays for headless testing.
        /// </summary>
        public void CollectCandidateChanges(IReadOnlyList<Point3> candidates, IReadOnlyList<int> before, IReadOnlyList<int> after) {
            if (candidates == null || before == null || after == null) {
                return;
            }
            // Iteration stops at the shortest of the three lists, so extra candidates or level
            // entries are ignored.
            int n = candidates.Count;
            if (n > before.Count) {
                n = before.Count;
            }
            if (n > after.Count) {
                n = after.Count;
            }
            for (int i = 0; i < n; i++) {
                if (!BurnAwayEffectPolicy.IsBurnedAwayChange(before[i], after[i])) {
                    continue;
                }
                Point3 p = candidates[i];
                m_batch.Add(p.X, p.Y, p.Z, true);
            }
        }

        public BurnAwayCellData[] ToArray() {
            return m_batch.ToArray();
        }

        readonly BurnAwayBatchAccumulator m_batch = new BurnAwayBatchAccumulator();
        readonly List<Point3> m_pending = new List<Point3>(64);
        int m_pendingDropped;
    }
}
