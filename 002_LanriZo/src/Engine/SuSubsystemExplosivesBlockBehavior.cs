/*
 * On the host, this runs the native explosives update inside a terrain-shell fuse capture.
 * Afterwards it copies each lit gunpowder keg's remaining fuse time into that keg's cell data,
 * reading the time by reflection from the base class's private table. Before the update it
 * snapshots table keys, tracked lit cells and their face neighbours along with their values; after
 * the writes, that snapshot goes to the gate. m_litFuseCells carries lit kegs across ticks, so a
 * keg that leaves the table, or whose chunk is discarded, gets its lit marker cleared. On clients
 * the native update never runs: the table is emptied at most once per second and block callbacks
 * feed cell values to the fuse presenter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Engine;
using Game;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>
    /// Mutation gate for <see cref="SubsystemExplosivesBlockBehavior"/>.
    ///
    /// On the host, the remaining fuse time of each lit gunpowder keg is read from the behavior's
    /// private `m_explosiveDataByPoint` table after the native update and written into the keg's
    /// cell data (data-only; contents are unchanged). Kegs that drop out of the table have their lit
    /// state cleared. The key cells and their six face neighbours are captured before the update so
    /// the terrain shell can report changed cells. Detonator records are counted but never written.
    ///
    /// On clients the native table is cleared periodically and block callbacks drive the fuse
    /// presentation from the replicated cell values.
    /// </summary>
    public sealed class SuSubsystemExplosivesBlockBehavior : SubsystemExplosivesBlockBehavior, IUpdateable
    {
        /// <summary>Keep the per-tick envelope bounded even if a malformed fuse table is encountered.</summary>
        private const int FuseCandidateKeyCap = 256;

        /// <summary>Fuse decode failures and fuse activity are surfaced through one rate-limited stream.</summary>
        private const long FuseWarningIntervalMs = 10000;
        /// <summary>
        /// This is the minimum real-time gap between reflection attempts while the fuse table
        /// cannot be resolved. A missing field therefore costs one lookup every five seconds
        /// instead of one per tick.
        /// </summary>
        private const double FuseTableRetrySeconds = 5.0;

        // Authoritative write layer for bounded data-only fuse synchronisation.
        private readonly Dictionary<Point3, int> m_currentFuse = new Dictionary<Point3, int>();
        /// <summary>
        /// These are keg cells this behavior has written or found already lit. The set survives
        /// across ticks, so a keg that leaves the native table is still visited and cleared, and
        /// its position stays in the capture set.
        /// </summary>
        private readonly HashSet<Point3> m_litFuseCells = new HashSet<Point3>();
        /// <summary>
        /// This scratch list is reused for removals, because a HashSet cannot be modified while it
        /// is being enumerated. Every use starts by clearing it.
        /// </summary>
        private readonly List<Point3> m_staleFuseCells = new List<Point3>(16);

        /// <summary>Detonator cells currently present in the fuse table; tracked for counting only.</summary>
        private readonly HashSet<Point3> m_detonatorCells = new HashSet<Point3>();
        /// <summary>
        /// These are detonator points found in this tick's table. They are compared with
        /// m_detonatorCells so that a detonator counts as an ignition only on the first tick it
        /// appears.
        /// </summary>
        private readonly List<Point3> m_detonatorSeen = new List<Point3>(4);
        private long m_detonatorIgnitions;   // count of detonator records first seen
        /// <summary>
        /// The m_lastLogged* fields hold each counter's value at the last log. MaybeLogFuseActivity
        /// logs only when at least one counter differs from them.
        /// </summary>
        private long m_lastLoggedDetonator;

        /// <summary>
        /// These are reflected fields of the nested ExplosiveData type, resolved in EnsureFuseTable
        /// together with the table.
        /// </summary>
        private FieldInfo m_fusePointField;
        private FieldInfo m_fuseTimeField;
        /// <summary>
        /// This is null until EnsureFuseTable resolves it. It is also reset to null whenever the
        /// table or either field lookup fails, so a non-null value means all three are usable.
        /// </summary>
        private IDictionary m_fuseTable;
        /// <summary>
        /// This is the Time.RealTime before which EnsureFuseTable will not retry a failed lookup.
        /// </summary>
        private double m_nextFuseTableRetry;
        private long m_fuseTableFailures;
        private long m_fuseWrites;                  // count of keg writes
        private long m_fuseClears;                  // count of extinguished-keg clears
        private long m_fuseDiscardClears;           // count of lit cells cleared at chunk discard
        /// <summary>
        /// This holds Environment.TickCount64 at the last log. Zero means nothing has been logged
        /// yet, so the first change is logged immediately.
        /// </summary>
        private long m_lastWarningMs;
        private long m_lastLoggedWrites;
        private long m_lastLoggedClears;
        private long m_lastLoggedDiscardClears;
        private long m_lastLoggedFailures;
        /// <summary>
        /// This is the real time at which a client may clear the native table again. Each clear
        /// moves it one second ahead.
        /// </summary>
        private double m_nextClientTableClear;

        void IUpdateable.Update(float dt)
        {
            // When the gate refuses fuse mutations, the native update does not run at all; only
            // the native table is emptied, so base code cannot count fuses down locally.
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Fuse))
            {
                ClearClientFuseTable();
                return;
            }

            SuSubsystemTerrain shell = SubsystemTerrain as SuSubsystemTerrain;
            // No capture was begun on this path, so it returns before the try block and
            // EndFuseCapture is correctly not called. Explosives still tick natively, but no cell
            // data is written and nothing is registered.
            if (shell == null || !shell.BeginFuseCapture())
            {
                // Without the terrain shell's capture the native update runs unreplicated.
                base.Update(dt);
                return;
            }

            try
            {
                // Keys and values must be read before base.Update, because the native update
                // removes records and edits cells; afterwards the old keys would be gone and the
                // before values lost.
                Point3[] candidates = SnapshotFuseCandidates(FuseCandidateKeyCap);
                int[] before = ReplicaGates.ReadCellValues(SubsystemTerrain, candidates);
                base.Update(dt);
                // The sync sits inside the try, so the capture is ended even if a write or the
                // native update throws.
                SyncFuseCells(shell, candidates, before);
            }
            finally
            {
                // This pairs with the successful BeginFuseCapture above. Here shell is known to be
                // non-null.
                shell?.EndFuseCapture();
            }
        }

        /// <summary>Snapshot bounded source keys and their six neighbours before native fuse mutation.</summary>
        private Point3[] SnapshotFuseCandidates(int maxKeys)
        {
            // While the table is unresolved or waiting for its retry time, nothing is captured;
            // the native update still runs afterwards.
            if (!EnsureFuseTable())
            {
                return System.Array.Empty<Point3>();
            }

            // With no fuse records and no tracked lit cells, the idle tick returns early without
            // allocating the sets.
            if (m_fuseTable.Count == 0 && m_litFuseCells.Count == 0)
            {
                return System.Array.Empty<Point3>();
            }
            HashSet<Point3> seen = new HashSet<Point3>();
            List<Point3> cells = new List<Point3>(64);
            int keyBudget = maxKeys;
            int capHits = 0;
            // Records whose fields cannot be read are skipped and do not spend key budget.
            foreach (object data in m_fuseTable.Values)
            {
                Point3 point;
                float time;
                if (TryReadFuse(data, out point, out time))
                {
                    AddFuseCandidateKey(point, ref keyBudget, ref capHits, seen, cells);
                }
            }
            // Tracked lit cells come after table keys, so under budget pressure table keys win. A
            // point present in both is deduplicated into the cells once, but still spends two
            // budget slots.
            foreach (Point3 point in m_litFuseCells)
            {
                // A lit keg removed by terrain editing may no longer be in the native fuse table.
                // Its old key must still be captured so the stale contents/data marker is cleared.
                AddFuseCandidateKey(point, ref keyBudget, ref capHits, seen, cells);
            }
            // capHits counts keys that did not fit. For example, 300 readable records and no
            // tracked cells against the cap of 256 give 44 hits, reported once for the tick.
            if (capHits > 0)
            {
                (SubsystemTerrain as SuSubsystemTerrain)?.NoteFuseCandidateCapHit(capHits);
            }
            // The cells come back in first-seen order. Update reads a before value for each of
            // them in that same order.
            return cells.ToArray();
        }

        /// <summary>
        /// Each call spends one key from the shared budget, even if the key cell was already seen,
        /// and adds up to seven cells. For example, a keg at (10,64,10) adds seven cells. A second
        /// keg at (11,64,10) then adds only five, because (10,64,10) and (11,64,10) are already
        /// present.
        /// </summary>
        private static void AddFuseCandidateKey(Point3 point, ref int keyBudget, ref int capHits,
                                                HashSet<Point3> seen, List<Point3> cells)
        {
            // Once the budget is exhausted, each further key is only counted and adds no cells.
            if (keyBudget <= 0)
            {
                capHits++;
                return;
            }
            keyBudget--;
            AddFuseCandidateCell(point, seen, cells);
            // The key cell plus its six face neighbours.
            AddFuseCandidateCell(new Point3(point.X - 1, point.Y, point.Z), seen, cells);
            AddFuseCandidateCell(new Point3(point.X + 1, point.Y, point.Z), seen, cells);
            AddFuseCandidateCell(new Point3(point.X, point.Y - 1, point.Z), seen, cells);
            AddFuseCandidateCell(new Point3(point.X, point.Y + 1, point.Z), seen, cells);
            AddFuseCandidateCell(new Point3(point.X, point.Y, point.Z - 1), seen, cells);
            AddFuseCandidateCell(new Point3(point.X, point.Y, point.Z + 1), seen, cells);
        }

        private static void AddFuseCandidateCell(Point3 cell, HashSet<Point3> seen, List<Point3> cells)
        {
            // Heights outside 0..255 are dropped. A key at Y = 255 therefore contributes six
            // cells, because its upper neighbour at 256 is discarded.
            if (cell.Y < 0 || cell.Y > 255)
            {
                return;
            }
            // HashSet.Add returns false for a repeat, which keeps each cell in the list exactly
            // once.
            if (seen.Add(cell))
            {
                cells.Add(cell);
            }
        }

        /// <summary>Write only true keg fuse changes and clear cells whose records disappeared.</summary>
        private void SyncFuseCells(SuSubsystemTerrain shell, Point3[] candidates, int[] before)
        {
            // When the table cannot be resolved, sync stops here after a possible counter log, and
            // no cell is written this tick.
            if (!EnsureFuseTable())
            {
                MaybeLogFuseActivity();
                return;
            }

            // Pass one rebuilds this tick's keg and detonator sets from the native table. It reads
            // the block at each record's point as it stands after the native update.
            m_currentFuse.Clear();
            m_detonatorSeen.Clear();
            foreach (object data in m_fuseTable.Values)
            {
                Point3 point;
                float time;
                // Null records, unreadable records and records outside the 0..255 height range are
                // skipped.
                if (data == null || !TryReadFuse(data, out point, out time) || point.Y < 0 || point.Y > 255)
                {
                    continue;
                }
                // BlockOf returns null for air or an unknown id, so such points match neither
                // branch and are ignored.
                Block block = BlockAt(point);
                if (block is GunpowderKegBlock)
                {
                    // Later duplicate records for the same point intentionally overwrite, matching
                    // the native dictionary keyed by Point3.
                    m_currentFuse[point] = FuseCellState.TicksFromSeconds(time);
                }
                else if (block is DetonatorBlock)
                {
                    m_detonatorSeen.Add(point);
                }
            }

            // Pass two writes ticks into each keg's data, working from a fresh read of the cell
            // value, because the value itself is needed to replace the data.
            int writes = 0;
            foreach (KeyValuePair<Point3, int> entry in m_currentFuse)
            {
                Point3 point = entry.Key;
                int value = ReplicaGates.ReadCellValue(SubsystemTerrain, point);
                int contents = Game.Terrain.ExtractContents(value);
                if (!(BlockOf(contents) is GunpowderKegBlock))
                {
                    // A record whose cell is no longer a keg is skipped.
                    continue;
                }

                int data = Game.Terrain.ExtractData(value);
                // WithTicks folds the tick count into the existing data. If the result equals the
                // old data, nothing is written, but the cell is still tracked as lit so its later
                // disappearance is noticed.
                int nextData = FuseCellState.WithTicks(data, entry.Value);
                if (nextData == data)
                {
                    m_litFuseCells.Add(point);
                    continue;
                }

                // Data-only: contents stay unchanged.
                SubsystemTerrain.ChangeCell(point.X, point.Y, point.Z,
                                            Game.Terrain.ReplaceData(value, nextData), true);
                // The shell is told about each written cell in addition to the ChangeCell call.
                shell.NoteFuseCellChanged(point, true);
                m_litFuseCells.Add(point);
                writes++;
            }

            // A lit cell that has disappeared from the fuse table is extinguished.
            m_staleFuseCells.Clear();
            // Pass three drops every tracked cell that has no record this tick. Its lit marker is
            // cleared only if the cell still holds a keg showing lit, so a cell that became
            // another block is simply forgotten.
            foreach (Point3 point in m_litFuseCells)
            {
                if (m_currentFuse.ContainsKey(point))
                {
                    continue;
                }
                int value = ReplicaGates.ReadCellValue(SubsystemTerrain, point);
                int contents = Game.Terrain.ExtractContents(value);
                int data = Game.Terrain.ExtractData(value);
                if (BlockOf(contents) is GunpowderKegBlock && FuseCellState.IsLit(data))
                {
                    SubsystemTerrain.ChangeCell(point.X, point.Y, point.Z,
                                                Game.Terrain.ReplaceData(value, FuseCellState.Clear(data)), true);
                    shell.NoteFuseCellChanged(point, true);
                    m_fuseClears++;
                }
                // A cell is marked stale whether or not a clear was written, so tracking never
                // outlives the cell's record.
                m_staleFuseCells.Add(point);
            }
            // Removal is deferred until enumeration of m_litFuseCells has finished.
            for (int index = 0; index < m_staleFuseCells.Count; index++)
            {
                m_litFuseCells.Remove(m_staleFuseCells[index]);
            }
            // This runs after all writes and clears above, so whatever it reads for the candidates
            // already includes them.
            ReplicaGates.RegisterFuseChangedCells(SubsystemTerrain, candidates, before);
            m_fuseWrites += writes;

            // A detonator counts as one ignition on the first tick its record appears. It stays in
            // m_detonatorCells while the record stays, and is dropped when the record goes, so a
            // later reappearance counts again. No cell is ever written for detonators.
            int ignitions = 0;
            for (int index = 0; index < m_detonatorSeen.Count; index++)
            {
                if (m_detonatorCells.Add(m_detonatorSeen[index]))
                {
                    ignitions++;
                }
            }
            // The scratch list is reused for detonator removals. m_detonatorSeen.Contains is a
            // linear scan of that list.
            m_staleFuseCells.Clear();
            foreach (Point3 tracked in m_detonatorCells)
            {
                if (!m_detonatorSeen.Contains(tracked))
                {
                    m_staleFuseCells.Add(tracked);
                }
            }
            for (int index = 0; index < m_staleFuseCells.Count; index++)
            {
                m_detonatorCells.Remove(m_staleFuseCells[index]);
            }
            m_staleFuseCells.Clear();
            m_detonatorIgnitions += ignitions;
            // Called on both the success path and the table-failure path, so counter changes from
            // either path can reach the log.
            MaybeLogFuseActivity();
        }

        /// <summary>Clear lit bits before native chunk-discard keg cleanup can strand a stale marker.</summary>
        public override void OnChunkDiscarding(TerrainChunk chunk)
        {
            // Clients only drop presenter state for the chunk. The host clears lit markers first.
            // In both cases base.OnChunkDiscarding runs afterwards.
            if (ReplicaGates.IsClient(SubsystemTerrain))
            {
                Presentation?.ForgetChunk(chunk);
            }
            else
            {
                ClearFuseBitsInChunk(chunk);
            }
            base.OnChunkDiscarding(chunk);
        }

        /// <summary>
        /// This writes directly into the chunk with SetCellValueFast rather than ChangeCell, and
        /// makes no shell notification. These clears are counted separately as discard clears.
        /// </summary>
        private void ClearFuseBitsInChunk(TerrainChunk chunk)
        {
            if (m_litFuseCells.Count == 0)
            {
                return;
            }
            m_staleFuseCells.Clear();
            int originX = chunk.Origin.X;
            // The chunk origin is two-dimensional, and its Y component is used as the world Z. For
            // example, origin (32,48) covers X 32..47 and Z 48..63, so a keg at (40,70,50) maps to
            // local (8,70,2).
            int originZ = chunk.Origin.Y;
            foreach (Point3 point in m_litFuseCells)
            {
                // Tracked cells outside this 16×16 column are left tracked.
                if (point.X < originX || point.X >= originX + 16
                    || point.Z < originZ || point.Z >= originZ + 16)
                {
                    continue;
                }
                int localX = point.X - originX;
                int localZ = point.Z - originZ;
                int value = chunk.GetCellValueFast(localX, point.Y, localZ);
                int contents = Game.Terrain.ExtractContents(value);
                int data = Game.Terrain.ExtractData(value);
                if (BlockOf(contents) is GunpowderKegBlock && FuseCellState.IsLit(data))
                {
                    chunk.SetCellValueFast(localX, point.Y, localZ,
                                           Game.Terrain.ReplaceData(value, FuseCellState.Clear(data)));
                    m_fuseDiscardClears++;
                }
                // Every tracked cell inside the chunk stops being tracked, whether or not its data
                // needed a clear.
                m_staleFuseCells.Add(point);
            }
            for (int index = 0; index < m_staleFuseCells.Count; index++)
            {
                m_litFuseCells.Remove(m_staleFuseCells[index]);
            }
            m_staleFuseCells.Clear();
        }

        /// <summary>Mirror host-authored fuse state on late-join/chunk-generation events.</summary>
        public override void OnBlockGenerated(int value, int x, int y, int z, bool isLoaded)
        {
            // Base runs first on both sides. Only on clients are the generated cell's contents and
            // data passed to the presenter.
            base.OnBlockGenerated(value, x, y, z, isLoaded);
            if (!ReplicaGates.IsClient(SubsystemTerrain))
            {
                return;
            }
            Presentation?.Present(x, y, z, Game.Terrain.ExtractContents(value), Game.Terrain.ExtractData(value));
        }

        public override void OnBlockAdded(int value, int oldValue, int x, int y, int z)
        {
            base.OnBlockAdded(value, oldValue, x, y, z);
            if (!ReplicaGates.IsClient(SubsystemTerrain))
            {
                return;
            }
            // An added block on a client is presented from its new value, just as a generated one
            // is.
            Presentation?.Present(x, y, z, Game.Terrain.ExtractContents(value), Game.Terrain.ExtractData(value));
        }

        public override void OnBlockModified(int value, int oldValue, int x, int y, int z)
        {
            base.OnBlockModified(value, oldValue, x, y, z);
            if (!ReplicaGates.IsClient(SubsystemTerrain))
            {
                return;
            }
            // A data-only change, such as a fuse write from the host, reaches the client presenter
            // through this callback.
            Presentation?.Present(x, y, z, Game.Terrain.ExtractContents(value), Game.Terrain.ExtractData(value));
        }

        public override void OnBlockRemoved(int value, int newValue, int x, int y, int z)
        {
            base.OnBlockRemoved(value, newValue, x, y, z);
            if (!ReplicaGates.IsClient(SubsystemTerrain))
            {
                return;
            }
            // A removed cell's presentation state is forgotten rather than re-presented.
            Presentation?.Forget(x, y, z);
        }

        private FuseReplicaPresentation Presentation
        {
            // This is null when the terrain is not the shell or no bridge or presenter is set; the
            // client callbacks then do nothing.
            get { return (SubsystemTerrain as SuSubsystemTerrain)?.Bridge?.FusePresenter; }
        }

        private void ClearClientFuseTable()
        {
            double now = Time.RealTime;
            if (now < m_nextClientTableClear)
            {
                return;
            }
            // The reflective clear runs at most once per real-time second instead of every frame.
            m_nextClientTableClear = now + 1.0;
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_explosiveDataByPoint",
                                    typeof(SubsystemExplosivesBlockBehavior));
        }

        /// <summary>
        /// The table and both ExplosiveData fields are resolved together, and once resolved the
        /// table is kept for the object's lifetime. After a failure, retries wait five seconds: a
        /// failure at 12.0 s makes every call before 17.0 s return false without any reflection.
        /// </summary>
        private bool EnsureFuseTable()
        {
            if (m_fuseTable != null)
            {
                return true;
            }
            double now = Time.RealTime;
            if (now < m_nextFuseTableRetry)
            {
                return false;
            }
            // The retry time is advanced before the attempt, so even a successful resolution
            // leaves it set, which is harmless because m_fuseTable is then non-null.
            m_nextFuseTableRetry = now + FuseTableRetrySeconds;

            object table = ReplicaGates.GetField(this, "m_explosiveDataByPoint",
                                                 typeof(SubsystemExplosivesBlockBehavior));
            m_fuseTable = table as IDictionary;
            Type dataType = typeof(SubsystemExplosivesBlockBehavior).GetNestedType(
                "ExplosiveData", BindingFlags.NonPublic);
            if (dataType != null)
            {
                m_fusePointField = dataType.GetField("Point",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m_fuseTimeField = dataType.GetField("TimeToExplosion",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            // If any one of the three lookups fails, the table is discarded, so callers never see
            // a table without both readers.
            if (m_fuseTable == null || m_fusePointField == null || m_fuseTimeField == null)
            {
                m_fuseTable = null;
                m_fuseTableFailures++;
                MaybeLogFuseActivity();
                return false;
            }
            return true;
        }

        /// <summary>
        /// The boxed values must be exactly Point3 and float, or the record is rejected. The
        /// outputs are assigned only after both reads succeed, so a false result always leaves them
        /// at their defaults.
        /// </summary>
        private bool TryReadFuse(object data, out Point3 point, out float time)
        {
            point = default(Point3);
            time = 0.0f;
            if (data == null || m_fusePointField == null || m_fuseTimeField == null)
            {
                return false;
            }
            try
            {
                object rawPoint = m_fusePointField.GetValue(data);
                Point3 readPoint;
                if (rawPoint is Point3)
                {
                    readPoint = (Point3)rawPoint;
                }
                else
                {
                    return false;
                }
                object rawTime = m_fuseTimeField.GetValue(data);
                float readTime;
                if (rawTime is float)
                {
                    readTime = (float)rawTime;
                }
                else
                {
                    return false;
                }
                point = readPoint;
                time = readTime;
                return true;
            }
            catch (Exception)
            {
                // A decode failure skips this record without blocking native behavior.
                return false;
            }
        }

        private Block BlockAt(Point3 cell)
        {
            // This reads the cell's current value through the gate and maps its contents to a
            // block type.
            return BlockOf(Game.Terrain.ExtractContents(ReplicaGates.ReadCellValue(SubsystemTerrain, cell)));
        }

        private static Block BlockOf(int contents)
        {
            // Contents 0 and indices outside the block table give null. Null fails every `is` test
            // in the callers, so air and unknown ids count as neither keg nor detonator.
            return contents > 0 && BlocksManager.Blocks != null && contents < BlocksManager.Blocks.Length
                ? BlocksManager.Blocks[contents]
                : null;
        }

        /// <summary>
        /// This logs only when some counter has moved since the last log, and then at most once per
        /// ten seconds. Counts accumulated during the quiet window show up in the next log, because
        /// the snapshot fields are updated only when a log is written.
        /// </summary>
        private void MaybeLogFuseActivity()
        {
            if (m_fuseWrites == m_lastLoggedWrites
                && m_fuseClears == m_lastLoggedClears
                && m_fuseDiscardClears == m_lastLoggedDiscardClears
                && m_detonatorIgnitions == m_lastLoggedDetonator
                && m_fuseTableFailures == m_lastLoggedFailures)
            {
                return;
            }
            long now = Environment.TickCount64;
            if (m_lastWarningMs != 0 && now - m_lastWarningMs < FuseWarningIntervalMs)
            {
                return;
            }
            m_lastWarningMs = now;
            m_lastLoggedWrites = m_fuseWrites;
            m_lastLoggedClears = m_fuseClears;
            m_lastLoggedDiscardClears = m_fuseDiscardClears;
            m_lastLoggedDetonator = m_detonatorIgnitions;
            m_lastLoggedFailures = m_fuseTableFailures;
            ModLog.VerboseInfo("[ZalneRex] fuseCellCapture: gunpowder barrel cell write " + m_fuseWrites
                               + " 次（data-only，剩余 tick 写入格子）"
                               + "· 熄火清位 " + m_fuseClears + " 次"
                               + " · 区块丢弃清位 " + m_fuseDiscardClears + " 次"
                               + " · 起爆器点火 " + m_detonatorIgnitions
                               + " 次（DetonatorBlock 的 data 0..5 是挂载面、引擎无引信粒子 ⇒ 不写格子，"
                               + "客户端只在爆炸事件里看到结果；不伪造状态）"
                               + "· 引信表读取失败 " + m_fuseTableFailures + " 次");
        }
    }
}
