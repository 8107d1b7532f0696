/*
 * On the host, this runs the native fire update inside a terrain-shell capture so the cells it
 * changes can be registered. When a sink is set, it also collects burned-away cells into one batch
 * per tick and hands it over. Before the update it snapshots, by reflection, the keys of three
 * private fire tables with their face neighbours and those cells' values. After the update it
 * registers the changes and, for the sink, reads the values again to find burn-away cells. Block
 * callbacks run the native handlers through the gate's capture helpers. Where the gate refuses
 * fire mutations nothing runs, and on clients the three tables are emptied at most once per
 * second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Engine;
using Game;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>
    /// Emits bounded burn-away effect batches after fire simulation has mutated terrain.
    /// </summary>
    public sealed class SuSubsystemFireBlockBehavior : SubsystemFireBlockBehavior, IUpdateable
    {
        /// <summary>
        /// A single key budget is shared across all three fire tables in one snapshot.
        /// </summary>
        private const int FireCandidateKeyCap = 256;

        /// <summary>
        /// This is the real time at which a client may clear the fire tables again.
        /// </summary>
        private double m_nextClearTime;
        private readonly BurnAwayBatchCollector m_burnAwayCollector = new BurnAwayBatchCollector();
        private IBurnAwayEffectSink m_burnAwayReplica;
        private IDictionary m_burnAwayTable;
        /// <summary>
        /// These failure counters appear only in the rate-limited warning text.
        /// </summary>
        private long m_burnAwayTableFailures;
        private long m_burnAwaySinkFailures;
        /// <summary>
        /// This holds Time.RealTime in milliseconds at the last warning. Zero lets the first
        /// problem log immediately.
        /// </summary>
        private long m_lastBurnAwayProblemLogMs;

        /// <summary>Receiver of the host's burn-away batches; when unset no batch is collected.</summary>
        internal IBurnAwayEffectSink BurnAwayReplica
        {
            get { return m_burnAwayReplica; }
            set { m_burnAwayReplica = value; }
        }

        void IUpdateable.Update(float dt)
        {
            // When the gate refuses, the native fire update is skipped entirely, and
            // ClearFireTable decides whether the tables are emptied.
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Fire))
            {
                ClearFireTable();
                return;
            }

            SuSubsystemTerrain shell = SubsystemTerrain as SuSubsystemTerrain;
            // Capture and collection are independent. A sink without a capture still collects
            // processed pending entries, but not candidate changes; a capture without a sink only
            // registers changes.
            bool capture = shell != null && shell.BeginFireCapture();
            // The sink is read once, so the check and the emit in this tick use the same receiver
            // even if BurnAwayReplica is reassigned during base.Update.
            IBurnAwayEffectSink sink = m_burnAwayReplica;
            bool collectBurnAway = sink != null;
            if (collectBurnAway)
            {
                m_burnAwayCollector.BeginBatch();
                // Pending burn-away entries must be snapshotted before the native update consumes
                // them.
                m_burnAwayCollector.SnapshotPending(BurnAwayTable, FireCandidateKeyCap);
            }
            try
            {
                // Without a capture, empty arrays stand in, so the rest of the method needs no
                // extra branches.
                Point3[] candidates = capture ? SnapshotFireCandidates(FireCandidateKeyCap) : Array.Empty<Point3>();
                int[] before = capture ? ReplicaGates.ReadCellValues(SubsystemTerrain, candidates) : Array.Empty<int>();

                base.Update(dt);

                if (capture)
                {
                    ReplicaGates.RegisterFireChangedCells(SubsystemTerrain, candidates, before);
                }
                if (collectBurnAway)
                {
                    IDictionary burnAwayTable = BurnAwayTable;
                    // This is true when entries were pending before the update and the native
                    // table is now empty. For example, 5 pending and 0 left gives true, while 5
                    // pending and 2 left gives false.
                    bool completedPendingSet = burnAwayTable != null
                        && m_burnAwayCollector.PendingCount > 0 && burnAwayTable.Count == 0;
                    m_burnAwayCollector.CollectProcessedPending(completedPendingSet);
                    if (capture)
                    {
                        // The after values are read only when a capture exists, because candidates
                        // are empty otherwise. The collector compares them cell by cell against
                        // the before values.
                        int[] after = ReplicaGates.ReadCellValues(SubsystemTerrain, candidates);
                        m_burnAwayCollector.CollectCandidateChanges(candidates, before, after);
                    }
                }
            }
            finally
            {
                if (capture)
                {
                    // EndFireCapture runs only if BeginFireCapture succeeded, and it runs even
                    // when base.Update throws.
                    shell?.EndFireCapture();
                }
            }
            if (collectBurnAway && m_burnAwayCollector.Count > 0)
            {
                // The batch is emitted after the capture has closed, and only when at least one
                // cell was collected.
                EmitBurnAwayBatch(sink);
            }
        }

        /// <summary>Lazily resolve the private burn-out set; failure is explicit, not silent.</summary>
        private IDictionary BurnAwayTable
        {
            get
            {
                // A successful lookup is cached for good. A failed one is not cached, so every
                // access retries the reflection and adds to the failure count, while the warning
                // itself stays rate-limited.
                if (m_burnAwayTable != null)
                {
                    return m_burnAwayTable;
                }
                m_burnAwayTable = ReplicaGates.GetField(
                        this, "m_toBurnAway", typeof(SubsystemFireBlockBehavior)) as IDictionary;
                if (m_burnAwayTable == null)
                {
                    m_burnAwayTableFailures++;
                    LogBurnAwayProblem("读不到引擎私有表 m_toBurnAway → 主机无法上报烧尽批次（客户端不会有碎屑/声音；累计 "
                                       + m_burnAwayTableFailures + " 次，明确失败不静默）");
                }
                return m_burnAwayTable;
            }
        }

        private void EmitBurnAwayBatch(IBurnAwayEffectSink sink)
        {
            BurnAwayCellData[] batch = m_burnAwayCollector.ToArray();
            // The collector's dropped count is passed to the sink along with the batch.
            int dropped = m_burnAwayCollector.Dropped;
            try
            {
                // Sink exceptions are caught, counted and logged, so a failing receiver does not
                // break the fire update.
                sink.OnHostBurnAwayBatch(batch, dropped);
            }
            catch (Exception e)
            {
                m_burnAwaySinkFailures++;
                LogBurnAwayProblem("烧尽批次上报异常（" + batch.Length + " 格）：" + e.GetType().Name + " " + e.Message
                                   + " → 本批客户端没有碎屑/声音（累计 " + m_burnAwaySinkFailures + " 次，明确计数，不静默）");
            }
        }

        private void LogBurnAwayProblem(string message)
        {
            long now = (long)(Time.RealTime * 1000.0);
            // Warnings arriving within ten seconds of the last one are dropped, not queued.
            if (m_lastBurnAwayProblemLogMs != 0 && now - m_lastBurnAwayProblemLogMs < 10000)
            {
                return;
            }
            m_lastBurnAwayProblemLogMs = now;
            ModLog.Warn("[ZalneRex] burnAwayEffect: " + message);
        }

        /// <summary>
        /// Rebuild the keys Fire.Update started with, plus their six full-block neighbors.
        /// </summary>
        private Point3[] SnapshotFireCandidates(int maxKeys)
        {
            // This makes three reflective count lookups before anything is allocated. With all
            // three tables empty, it returns an empty array.
            if (!HasFireWork())
            {
                return Array.Empty<Point3>();
            }
            HashSet<Point3> seen = new HashSet<Point3>();
            List<Point3> cells = new List<Point3>(128);
            int keyBudget = maxKeys;
            int capHits = 0;
            // The tables share the budget in this order. For example, 256 keys in m_fireData use
            // it up, so every key of m_toBurnAway and m_toExpand becomes a cap hit.
            AddFireTableCells("m_fireData", ref keyBudget, ref capHits, seen, cells);
            AddFireTableCells("m_toBurnAway", ref keyBudget, ref capHits, seen, cells);
            AddFireTableCells("m_toExpand", ref keyBudget, ref capHits, seen, cells);
            if (capHits > 0)
            {
                (SubsystemTerrain as SuSubsystemTerrain)?.NoteFireCandidateCapHit(capHits);
            }
            return cells.ToArray();
        }

        private bool HasFireWork()
        {
            // Each call looks the field up again by reflection, and a missing table counts as
            // zero.
            return TableCount("m_fireData") + TableCount("m_toBurnAway") + TableCount("m_toExpand") > 0;
        }

        private int TableCount(string fieldName)
        {
            IDictionary table = ReplicaGates.GetField(this, fieldName, typeof(SubsystemFireBlockBehavior)) as IDictionary;
            return table == null ? 0 : table.Count;
        }

        private void AddFireTableCells(string fieldName, ref int keyBudget, ref int capHits,
                                       HashSet<Point3> seen, List<Point3> cells)
        {
            IDictionary table = ReplicaGates.GetField(this, fieldName, typeof(SubsystemFireBlockBehavior)) as IDictionary;
            if (table == null || table.Count == 0)
            {
                return;
            }
            foreach (object key in table.Keys)
            {
                // Keys that are not Point3 are skipped without spending budget.
                if (!(key is Point3))
                {
                    continue;
                }
                Point3 point = (Point3)key;
                if (keyBudget <= 0)
                {
                    capHits++;
                    continue;
                }
                keyBudget--;
                AddFireCandidateCell(point, seen, cells);
                AddFireCandidateCell(new Point3(point.X - 1, point.Y, point.Z), seen, cells);
                AddFireCandidateCell(new Point3(point.X + 1, point.Y, point.Z), seen, cells);
                AddFireCandidateCell(new Point3(point.X, point.Y - 1, point.Z), seen, cells);
                AddFireCandidateCell(new Point3(point.X, point.Y + 1, point.Z), seen, cells);
                AddFireCandidateCell(new Point3(point.X, point.Y, point.Z - 1), seen, cells);
                AddFireCandidateCell(new Point3(point.X, point.Y, point.Z + 1), seen, cells);
            }
        }

        private static void AddFireCandidateCell(Point3 cell, HashSet<Point3> seen, List<Point3> cells)
        {
            // Heights outside 0..255 are dropped, and HashSet.Add keeps each cell once.
            if (cell.Y < 0 || cell.Y > 255)
            {
                return;
            }
            if (seen.Add(cell))
            {
                cells.Add(cell);
            }
        }

        public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Fire))
            {
                return;
            }

            Point3 point = new Point3(x, y, z);
            // The cell value is read before the native handler, so the gate can note the cell as a
            // fire candidate only if the handler changed it.
            int before = ReplicaGates.ReadCellValue(SubsystemTerrain, point);
            base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
            ReplicaGates.NoteFireCandidateIfChanged(SubsystemTerrain, point, before);
        }

        public override void OnBlockAdded(int value, int oldValue, int x, int y, int z)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Fire))
            {
                return;
            }
            // Added, removed and modified all run their native handler through the gate's capture
            // helper for the cell; only OnBlockModified passes true as the final flag.
            ReplicaGates.RunAndCaptureFireCell(SubsystemTerrain, new Point3(x, y, z),
                () => base.OnBlockAdded(value, oldValue, x, y, z), true, false);
        }

        public override void OnBlockRemoved(int value, int newValue, int x, int y, int z)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Fire))
            {
                return;
            }
            ReplicaGates.RunAndCaptureFireCell(SubsystemTerrain, new Point3(x, y, z),
                () => base.OnBlockRemoved(value, newValue, x, y, z), true, false);
        }

        public override void OnBlockModified(int value, int oldValue, int x, int y, int z)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Fire))
            {
                return;
            }
            ReplicaGates.RunAndCaptureFireCell(SubsystemTerrain, new Point3(x, y, z),
                () => base.OnBlockModified(value, oldValue, x, y, z), true, true);
        }

        public override void OnBlockGenerated(int value, int x, int y, int z, bool isLoaded)
        {
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Fire))
            {
                return;
            }
            // Generation is gated but not captured, because it runs the native handler directly.
            base.OnBlockGenerated(value, x, y, z, isLoaded);
        }

        private void ClearFireTable()
        {
            // Only clients clear the tables. A host that the gate refuses leaves them untouched.
            if (!ReplicaGates.IsClient(SubsystemTerrain))
            {
                return;
            }
            double now = Time.RealTime;
            if (now < m_nextClearTime)
            {
                return;
            }
            // The three reflective clears run at most once per real-time second.
            m_nextClearTime = now + 1.0;
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_fireData", typeof(SubsystemFireBlockBehavior));
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toBurnAway", typeof(SubsystemFireBlockBehavior));
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toExpand", typeof(SubsystemFireBlockBehavior));
        }
    }
}
