/*
 * Wraps the engine's collapsing-block behavior so that the host reports collapse motion and the
 * client's cells stay under host control. On the host, Update scans SubsystemMovingBlocks for sets
 * with Id "CollapsingBlock" and keys each one by its integer start cell in m_hostTracked. It sends
 * a start message through PistonReplicaEngine for each new set and an end message for each tracked
 * set that has left the list. On the client, Load and then every Update try to swap the engine's
 * Stopped and CollidedWithTerrain subscriptions for this class's handlers by reflection, until
 * success or 300 attempts. OnNeighborBlockChanged empties the engine's work tables while the gate
 * is closed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Engine;
using Game;
using TemplatesDatabase;
using LanriZo.Net;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>
    /// ClassicCollapsing 的客户端门禁+主机运动上报。
    ///
    /// 所有权契约：
    /// - 主机：引擎原样跑 + 每个塌落集合的启动/结束上报（本类 Update）。
    ///   新集合按起点格追踪；集合消失时位置到达目标报 "target"，否则报 "landed"。
    /// - 客户端：`OnNeighborBlockChanged` 门关时拒绝并清掉引擎的塌落工作表
    ///   （m_toMove / m_toCollapse / m_toUpdate / m_toRemove）。用反射摘掉
    ///   m_subsystemMovingBlocks 上引擎的 Stopped / CollidedWithTerrain 订阅，换上本类的
    ///   处理器：落地只移除集合、不写格，撞地按支撑块判定停下。客户端格子只由主机
    ///   CellChange 驱动。摘除失败明确记录，达到次数上限后停止重试。
    /// - 类别名取"CollapsingBlock"。
    /// </summary>
    public sealed class SuSubsystemCollapsingBlockBehavior :
        Game.SubsystemCollapsingBlockBehavior, Game.IUpdateable
    {
        /// <summary>
        /// Minimum gap, in milliseconds of Time.RealTime, between host warnings written by
        /// NoteHostProblem.
        /// </summary>
        private const long HostProblemLogMs = 10_000L;

        /// <summary>
        /// Cached by MovingBlocks after the first lookup that finds the subsystem. A null result is
        /// looked up again on the next access.
        /// </summary>
        private SubsystemMovingBlocks m_hostMovingBlocks;
        /// <summary>
        /// Host message sink, set from outside through Replica. While it is null,
        /// UpdateHostDetection does nothing.
        /// </summary>
        private PistonReplicaEngine m_replica;
        /// <summary>
        /// Per-kind failure totals. Each one increases even when NoteHostProblem suppresses the
        /// log, so a later message carries the full count.
        /// </summary>
        private long m_hostCellFailures, m_hostMotionFailures, m_hostStartReadFailures;
        private long m_hostInvalidMoves, m_hostEmitFailures;
        private long m_lastHostProblemLogMs;

        /// <summary>客户端订阅摘除状态。确定成功后缓存，失败时每帧重试。</summary>
        private bool m_clientMotionHandlersDetached;
        /// <summary>失败次数达到上限 → 明确失败后停止每帧重试。上限到达即置位，
        /// 绝不静默放行引擎。</summary>
        private bool m_clientDetachAbandoned;
        /// <summary>
        /// Retrying stops after this many attempts. One attempt is counted per call to
        /// EnsureClientHandlersDetached, including the call from Load.
        /// </summary>
        private const long ClientDetachMaxAttempts = 300;
        private const long ClientDetachFailureLogMs = 10_000L;
        private long m_clientDetachAttempts;
        private long m_lastClientDetachLogMs;
        /// <summary>
        /// Set only when the detach succeeds. Until then OnClientCollidingWithTerrain finds it null
        /// and takes the failure path.
        /// </summary>
        private MethodInfo m_isCollapseSupportBlock;
        private bool m_clientCollisionReflectionFailed;

        /// <summary>
        /// Host table of reported collapses, keyed by start cell. It holds one entry per cell, so a
        /// second set starting from the same cell replaces the first.
        /// </summary>
        private readonly Dictionary<Point3, TrackedCollapse> m_hostTracked =
            new Dictionary<Point3, TrackedCollapse>();
        /// <summary>
        /// Reused each frame for the new sets found in the scan, so start messages are sent only
        /// after the scan has finished.
        /// </summary>
        private readonly List<IMovingBlockSet> m_hostScratch = new List<IMovingBlockSet>();
        /// <summary>
        /// Keys of ended entries are collected first because m_hostTracked cannot be changed while
        /// it is being enumerated.
        /// </summary>
        private readonly List<Point3> m_hostEnded = new List<Point3>();
        /// <summary>
        /// Reads a set's start position and motion parameters; every host read goes through this
        /// one instance.
        /// </summary>
        private readonly MovingBlockSetMotion m_hostMotion = new MovingBlockSetMotion();

        /// <summary>
        /// Keeps the target with the set, so the end check can compare the set's last Position
        /// against it after the set is gone from SubsystemMovingBlocks.
        /// </summary>
        private sealed class TrackedCollapse
        {
            public IMovingBlockSet Set;
            public Vector3 Target;
        }

        public PistonReplicaEngine Replica
        {
            get { return m_replica; }
            set { m_replica = value; }
        }

        /// <summary>
        /// 更新时序：固定 -10。
        /// </summary>
        public UpdateOrder UpdateOrder { get { return (UpdateOrder)(-10); } }

        protected override void Load(ValuesDictionary valuesDictionary)
        {
            base.Load(valuesDictionary);
            // 客户端：加载时即尝试摘掉引擎的落地/碰撞订阅；未成功时每帧重试
            // （见 EnsureClientHandlersDetached）；失败只记明确日志，
            // 不把客户端静默放回引擎自跑。
            EnsureClientHandlersDetached();
        }

        /// <summary>
        /// Both steps run every frame. The detach step returns at once on the host or once it has
        /// finished, and host detection returns at once while the gate is closed.
        /// </summary>
        void IUpdateable.Update(float dt)
        {
            // 摘除未成功时每帧重试。
            EnsureClientHandlersDetached();
            UpdateHostDetection();
        }

        /// <summary>
        /// The lookup goes through Project with throwOnError false, so a missing subsystem gives
        /// null rather than an exception.
        /// </summary>
        private SubsystemMovingBlocks MovingBlocks
        {
            get
            {
                if (m_hostMovingBlocks != null) { return m_hostMovingBlocks; }
                m_hostMovingBlocks = Project?.FindSubsystem<SubsystemMovingBlocks>(throwOnError: false);
                return m_hostMovingBlocks;
            }
        }

        private void UpdateHostDetection()
        {
            // --- 状态门禁（Gate）。门关时跳过一切上报。
            if (!ReplicaGates.Allow(SubsystemTerrain,
                    ReplicaMutationSource.Collapsing))
            {
                return;
            }
            PistonReplicaEngine replica = m_replica;
            SubsystemMovingBlocks moving = MovingBlocks;
            // Without a sink or a moving-blocks subsystem nothing is scanned, and the tracking
            // table stays as it is until both exist.
            if (replica == null || moving == null) { return; }

            // 1) 新出现的塌落集合：读不到起点格时明确记账并跳过。
            m_hostScratch.Clear();
            for (int i = 0; i < moving.MovingBlockSets.Count; i++)
            {
                IMovingBlockSet set = moving.MovingBlockSets[i];
                // Only sets with Id "CollapsingBlock" are tracked; every other moving set is
                // ignored.
                if (set == null || !string.Equals(set.Id, "CollapsingBlock", StringComparison.Ordinal))
                {
                    continue;
                }
                Point3 cell;
                string cellReason;
                if (!TryReadSetCell(set, out cell, out cellReason))
                {
                    m_hostCellFailures++;
                    NoteHostProblem("塌落集合无法确定起点格（" + cellReason + "）→ 本次不广播（累计 " + m_hostCellFailures + "）");
                    continue;
                }
                TrackedCollapse existing;
                // A set counts as new when its cell is untracked or a different object is tracked
                // there. The same object seen on later frames is not reported again.
                if (!m_hostTracked.TryGetValue(cell, out existing) || !ReferenceEquals(existing.Set, set))
                {
                    m_hostScratch.Add(set);
                }
            }
            for (int i = 0; i < m_hostScratch.Count; i++)
            {
                EmitHostStarted(replica, m_hostScratch[i]);
            }
            m_hostScratch.Clear();

            // 2) 被移除的集合：位置已到目标 = 正常终止；未到 = 落地。
            if (m_hostTracked.Count > 0)
            {
                EmitHostEnded(replica, moving);
            }
        }

        /// <summary>
        /// Converts the start position to a cell with Terrain.ToCell and accepts it only when each
        /// axis is within 1e-3 of that integer. Start (3, 64, 7) gives cell (3, 64, 7). Start (3.5,
        /// 64, 7) gives X 3, off by 0.5, so the read fails with a start-not-integer reason.
        /// </summary>
        private bool TryReadSetCell(IMovingBlockSet set, out Point3 cell, out string reason)
        {
            cell = Point3.Zero;
            Vector3 start;
            if (!m_hostMotion.TryReadStartPosition(set, out start, out reason))
            {
                return false;
            }
            cell = new Point3(Game.Terrain.ToCell(start.X), Game.Terrain.ToCell(start.Y), Game.Terrain.ToCell(start.Z));
            if (Math.Abs(start.X - cell.X) > 1e-3f || Math.Abs(start.Y - cell.Y) > 1e-3f || Math.Abs(start.Z - cell.Z) > 1e-3f)
            {
                reason = "start-not-integer-(" + start.X + "," + start.Y + "," + start.Z + ")";
                return false;
            }
            reason = null;
            return true;
        }

        private void EmitHostStarted(PistonReplicaEngine replica, IMovingBlockSet set)
        {
            Point3 cell;
            string cellReason;
            // The cell and start position are read again even though the scan already read them.
            // Any failure here cancels this set's start message and is counted.
            if (!TryReadSetCell(set, out cell, out cellReason))
            {
                m_hostCellFailures++;
                NoteHostProblem("塌落集合无法确定起点格（" + cellReason + "）→ 本次不广播（累计 " + m_hostCellFailures + "）");
                return;
            }
            Vector3 startPosition;
            string startReason;
            if (!m_hostMotion.TryReadStartPosition(set, out startPosition, out startReason))
            {
                m_hostStartReadFailures++;
                NoteHostProblem("读不到塌落集合的 StartPosition（" + startReason + "）→ 本次不广播（累计 " + m_hostStartReadFailures + "）");
                return;
            }
            Vector3 target;
            float maxSpeed, acceleration, deceleration;
            Vector2 pivot;
            string readReason;
            // Target, speeds, acceleration, deceleration and pivot all come from the same reader;
            // without them nothing is sent for this set.
            if (!m_hostMotion.TryRead(set, out target, out maxSpeed, out acceleration, out deceleration, out pivot, out readReason))
            {
                m_hostMotionFailures++;
                NoteHostProblem("读不到引擎塌落集合的运动参数（" + readReason + "）→ 本次不广播（客户端看不到这一段；累计 " + m_hostMotionFailures + "）");
                return;
            }
            ReadOnlyList<MovingBlock> blocks = set.Blocks;
            // One PistonBlockData per moving block, keeping each block's offset and value in the
            // set's order.
            PistonBlockData[] contents = new PistonBlockData[blocks.Count];
            for (int index = 0; index < blocks.Count; index++)
            {
                contents[index] = new PistonBlockData(blocks[index].Offset, blocks[index].Value);
            }
            // Built with kind Collapsing, the start cell as the location and a zero second
            // coordinate triple.
            PistonMoveData d = new PistonMoveData(
                MovingBlockKind.Collapsing,
                cell.X, cell.Y, cell.Z,
                0, 0, 0,
                startPosition, target, maxSpeed, acceleration, deceleration, pivot,
                contents);
            // 线级校验：不合法的运动参数在此拒发。
            string validityReason;
            if (!PistonMoveCodec.TryValidateMove(in d, out validityReason))
            {
                // A rejected move is neither tracked nor sent, so no end message follows for it.
                m_hostInvalidMoves++;
                NoteHostProblem("主机塌落运动参数不合法（" + validityReason + "）：" + d.Describe() + " → 本次不广播（累计 " + m_hostInvalidMoves + "）");
                return;
            }
            TrackedCollapse previous;
            // If a different set is already tracked at this cell, that set gets its end message
            // before the new one starts. The message has reason "replaced" and is marked completed
            // when its position equals its stored target.
            if (m_hostTracked.TryGetValue(cell, out previous) && !ReferenceEquals(previous.Set, set))
            {
                // 同一格被新集合占用：先给旧集合确定终态，再开新集合。
                m_hostTracked.Remove(cell);
                EmitHostEnd(replica, cell, IsAtTarget(previous.Set.Position, previous.Target), "replaced");
            }
            // Tracking is recorded before the send, so if OnHostMoveStarted throws, the set still
            // gets an end message once it leaves the list.
            m_hostTracked[cell] = new TrackedCollapse { Set = set, Target = target };
            try
            {
                replica.OnHostMoveStarted(d);
            }
            catch (Exception ex)
            {
                m_hostEmitFailures++;
                NoteHostProblem("塌落运动开始上报异常（" + ex.GetType().Name + " " + ex.Message + "）；累计 " + m_hostEmitFailures);
            }
        }

        private void EmitHostEnded(PistonReplicaEngine replica, SubsystemMovingBlocks moving)
        {
            m_hostEnded.Clear();
            // A tracked set is alive only if the very same object is still in MovingBlockSets,
            // found by a linear search for each entry.
            foreach (KeyValuePair<Point3, TrackedCollapse> entry in m_hostTracked)
            {
                bool alive = false;
                for (int i = 0; i < moving.MovingBlockSets.Count; i++)
                {
                    if (ReferenceEquals(moving.MovingBlockSets[i], entry.Value.Set))
                    {
                        alive = true;
                        break;
                    }
                }
                if (!alive)
                {
                    m_hostEnded.Add(entry.Key);
                }
            }
            for (int i = 0; i < m_hostEnded.Count; i++)
            {
                Point3 cell = m_hostEnded[i];
                TrackedCollapse tracked = m_hostTracked[cell];
                m_hostTracked.Remove(cell);
                // Position is read from the removed set object; it matches the target only when
                // the set travelled its full path.
                bool completed = IsAtTarget(tracked.Set.Position, tracked.Target);
                EmitHostEnd(replica, cell, completed, completed ? "target" : "landed");
            }
            m_hostEnded.Clear();
        }

        /// <summary>
        /// Exceptions from the sink are counted and logged instead of propagating into the frame
        /// update.
        /// </summary>
        private void EmitHostEnd(PistonReplicaEngine replica, Point3 cell, bool completed, string reason)
        {
            PistonMoveEndData d = new PistonMoveEndData(
                MovingBlockKind.Collapsing,
                cell.X, cell.Y, cell.Z,
                completed, reason, 0);
            try
            {
                replica.OnHostMoveEnded(d);
            }
            catch (Exception ex)
            {
                m_hostEmitFailures++;
                NoteHostProblem("塌落运动结束上报异常（" + ex.GetType().Name + " " + ex.Message + "）；累计 " + m_hostEmitFailures);
            }
        }

        /// <summary>
        /// Uses a per-axis tolerance of 1e-4. For target (3, 60, 7), position (3, 60.00005, 7)
        /// counts as reached and reports "target", while position (3, 61, 7) reports "landed".
        /// </summary>
        private static bool IsAtTarget(Vector3 position, Vector3 target)
        {
            return Math.Abs(position.X - target.X) <= 1e-4f
                && Math.Abs(position.Y - target.Y) <= 1e-4f
                && Math.Abs(position.Z - target.Z) <= 1e-4f;
        }

        /// <summary>
        /// One throttle is shared by all host problem kinds and allows one warning per 10 s, so a
        /// different problem inside that window is counted but not logged. Problems at 1.0 s and
        /// 5.0 s produce one warning; the next one at 11.5 s is logged again.
        /// </summary>
        private void NoteHostProblem(string message)
        {
            long now = (long)(Time.RealTime * 1000.0);
            if (m_lastHostProblemLogMs != 0 && now - m_lastHostProblemLogMs < HostProblemLogMs)
            {
                return;
            }
            m_lastHostProblemLogMs = now;
            ModLog.Warn("[ZalneRex] collapsing(host): " + message);
        }

        /// <summary>
        /// Client-only setup, repeated until it succeeds or is abandoned. First the base class's
        /// own Stopped and CollidedWithTerrain handlers are removed. Then the piston shell removes
        /// its base handlers, or else handlers are removed by method name. Last, this class's two
        /// handlers are added if missing. Success needs both removals to succeed and both handlers
        /// to be present; the fallback count does not affect it.
        /// </summary>
        private void EnsureClientHandlersDetached()
        {
            if (m_clientMotionHandlersDetached)
            {
                return;
            }
            if (m_clientDetachAbandoned)
            {
                return;
            }
            if (!ReplicaGates.IsClient(SubsystemTerrain))
            {
                return;
            }
            // Reads the engine's SubsystemMovingBlocks from the base class's private field. A null
            // result makes both handler additions return false, so the attempt counts as failed.
            object engine = ReplicaGates.GetField(
                this, "m_subsystemMovingBlocks", typeof(SubsystemCollapsingBlockBehavior));
            m_clientDetachAttempts++;
            ClientEventDetachResult stopped = ClientReplicaEventDetach.DetachDeclaredHandlers(
                engine, "Stopped", typeof(SubsystemCollapsingBlockBehavior));
            ClientEventDetachResult collision = ClientReplicaEventDetach.DetachDeclaredHandlers(
                engine, "CollidedWithTerrain", typeof(SubsystemCollapsingBlockBehavior));
            // 先让 Piston 壳摘共享事件上的基类订阅；壳不可用或未摘成功时，本类兜底摘引擎派生方法。
            SuSubsystemPistonBlockBehavior pistonShell =
                Project.FindSubsystem<SubsystemPistonBlockBehavior>(throwOnError: false)
                    as SuSubsystemPistonBlockBehavior;
            // The name-based fallback is skipped only when the shell exists and reports success.
            // The fallback removes every subscriber whose method has the given name, whatever its
            // target.
            bool pistonShellDetached = pistonShell != null && pistonShell.EnsureClientBaseHandlersDetached();
            int foreignStoppedFallback = pistonShellDetached
                ? 0
                : DetachForeignEngineHandlers(engine, "Stopped", "MovingBlocksStopped")
                    + DetachForeignEngineHandlers(engine, "CollidedWithTerrain", "MovingBlocksCollidedWithTerrain");
            // 再装自己控制的处理器（幂等）；任一步失败都明确记录，达到次数上限后停止重试。
            bool collisionStopAdded = EnsureEventHandler(
                engine, "CollidedWithTerrain", "OnClientCollidingWithTerrain",
                new Action<IMovingBlockSet, Point3>(OnClientCollidingWithTerrain));
            bool stoppedCountAdded = EnsureEventHandler(
                engine, "Stopped", "OnClientMovingBlocksStopped",
                new Action<IMovingBlockSet>(OnClientMovingBlocksStopped));
            // If any part fails, the done flag stays unset and the next frame retries everything.
            // Handlers already added are not added twice, because EnsureEventHandler checks first.
            if (!(stopped.Succeeded && collision.Succeeded && collisionStopAdded && stoppedCountAdded))
            {
                NoteClientDetachFailure(stopped, collision, collisionStopAdded, stoppedCountAdded);
                // At 300 attempts retrying stops for good, and the subscriptions stay as the last
                // attempt left them.
                if (m_clientDetachAttempts >= ClientDetachMaxAttempts)
                {
                    m_clientDetachAbandoned = true;
                    Log.Error("[ZalneRex] collapsing: 客户端摘订阅连续失败 " + m_clientDetachAttempts + " 次"
                              + " → 停止每帧重试（明确失败，不再重试；客户端本地塌落仍可能写格，需按日志修反射/引擎版本差异）");
                }
                return;
            }
            // Looked up only after success. If the method is missing, this stays null and the
            // collision handler reports it once.
            m_isCollapseSupportBlock = typeof(SubsystemCollapsingBlockBehavior).GetMethod(
                "IsCollapseSupportBlock", BindingFlags.Instance | BindingFlags.NonPublic);
            m_clientMotionHandlersDetached = true;
            ModLog.VerboseInfo("[ZalneRex] collapsing client gate: local collapse = OnNeighborBlockChanged 拒绝 + 移动组落地订阅已摘（stopped="
                               + stopped.Removed + " collision=" + collision.Removed
                               + "）；引擎工作表 m_toMove=" + (typeof(SubsystemCollapsingBlockBehavior).GetField(
                                   "m_toMove", BindingFlags.Instance | BindingFlags.NonPublic) != null ? "存在" : "本版本不存在")
                               + "；Piston 引擎写格订阅：外壳自摘=" + pistonShellDetached
                               + " 兜底摘掉 " + foreignStoppedFallback + " 个；最终格只收主机 CellChange");
        }

        private void NoteClientDetachFailure(
            ClientEventDetachResult stopped, ClientEventDetachResult collision,
            bool collisionStopAdded, bool stoppedCountAdded)
        {
            // Uses Environment.TickCount64 rather than Time.RealTime. Failure logs are limited to
            // one per 10 s while attempts keep being counted.
            long now = Environment.TickCount64;
            if (m_lastClientDetachLogMs != 0 && now - m_lastClientDetachLogMs < ClientDetachFailureLogMs)
            {
                return;
            }
            m_lastClientDetachLogMs = now;
            Log.Error("[ZalneRex] collapsing: 客户端无法摘掉 SubsystemMovingBlocks 的落地/碰撞订阅"
                      + "（Stopped=" + DescribeDetach(stopped) + " CollidedWithTerrain=" + DescribeDetach(collision)
                      + " stopOnly=" + collisionStopAdded + " count=" + stoppedCountAdded
                      + "，第 " + m_clientDetachAttempts + " 次尝试）→ 本地塌落仍可能写格，明确失败而不是静默（下一帧继续重试，失败日志 10s 一条）");
        }

        /// <summary>
        /// Gives null, failed and succeeded results each a short text form for the failure log.
        /// </summary>
        private static string DescribeDetach(ClientEventDetachResult result)
        {
            if (result == null) { return "null"; }
            if (!result.Succeeded) { return "fail(" + result.Failure + ")"; }
            return "ok(removed=" + result.Removed + ")";
        }

        /// <summary>
        /// Adds a handler only if needed: an existing subscription of this instance's method with
        /// that name counts as success and no second one is added.
        /// </summary>
        private bool EnsureEventHandler(object owner, string eventName, string methodName, Delegate handler)
        {
            if (owner == null || handler == null)
            {
                return false;
            }
            if (ClientReplicaEventDetach.HasHandler(owner, eventName, this, methodName))
            {
                return true;
            }
            return AddEventHandler(owner, eventName, handler);
        }

        public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
        {
            // 门关时跳过原方法并清工作表；门开后照常执行并抢救演化格。
            if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Collapsing))
            {
                // Records the refusal in the counter on SuSubsystemTerrain, then empties all four
                // engine work tables so no queued collapse runs.
                NoteCollapsingGated();
                ClearClientWorkTables();
                return;
            }
            base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
            ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
        }

        /// <summary>门关记账：交给 SuSubsystemTerrain 的塌落状态计数。</summary>
        private void NoteCollapsingGated()
        {
            (SubsystemTerrain as SuSubsystemTerrain)?.CollapsingState.NoteGated();
        }

        /// <summary>
        /// 清工作表：门关时清掉引擎的塌落工作表（m_toMove / m_toCollapse / m_toUpdate /
        /// m_toRemove）；有表被清时记账清掉的表数。
        /// </summary>
        private void ClearClientWorkTables()
        {
            // Counts the tables for which ClearTable returned true. Clearing only m_toMove and
            // m_toUpdate gives 2; a count of 0 records nothing.
            int hitCount = 0;
            if (ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toMove", typeof(SubsystemCollapsingBlockBehavior)))
            {
                hitCount++;
            }
            if (ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toCollapse", typeof(SubsystemCollapsingBlockBehavior)))
            {
                hitCount++;
            }
            if (ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toUpdate", typeof(SubsystemCollapsingBlockBehavior)))
            {
                hitCount++;
            }
            if (ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toRemove", typeof(SubsystemCollapsingBlockBehavior)))
            {
                hitCount++;
            }
            if (hitCount > 0)
            {
                (SubsystemTerrain as SuSubsystemTerrain)?.CollapsingState.NoteTablesCleared(hitCount);
            }
        }

        /// <summary>
        /// 兜底摘：按方法名从事件的委托字段里摘掉引擎派生订阅，返回摘掉的个数。
        /// </summary>
        private int DetachForeignEngineHandlers(object owner, string eventName, string methodName)
        {
            if (owner == null)
            {
                return 0;
            }
            // Reads the private delegate field that has the event's name. If there is no such
            // field or no subscriber, nothing is removed and 0 is returned.
            FieldInfo field = owner.GetType().GetField(eventName,
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) { return 0; }
            Delegate current = field.GetValue(owner) as Delegate;
            if (current == null) { return 0; }
            Delegate updated = current;
            int removed = 0;
            Delegate[] handlers = current.GetInvocationList();
            for (int i = 0; i < handlers.Length; i++)
            {
                MethodInfo method = handlers[i].Method;
                // Matches on method name only, so handlers from any type with that method name are
                // removed.
                if (method == null || !string.Equals(method.Name, methodName, StringComparison.Ordinal))
                {
                    continue;
                }
                // Removals are applied to a running delegate, which is written back once and only
                // when at least one handler matched.
                updated = Delegate.Remove(updated, handlers[i]);
                removed++;
            }
            if (removed > 0)
            {
                field.SetValue(owner, updated);
            }
            return removed;
        }

        /// <summary>给 SubsystemMovingBlocks 的公开 CLR 事件添加处理器。事件不存在或
        /// 类型不符时返回 false。</summary>
        private bool AddEventHandler(object owner, string eventName, Delegate handler)
        {
            if (owner == null || handler == null)
            {
                return false;
            }
            // Only public instance events are found, and the delegate type must match exactly:
            // Action<IMovingBlockSet> for Stopped and Action<IMovingBlockSet, Point3> for
            // CollidedWithTerrain, as built in EnsureClientHandlersDetached.
            EventInfo info = owner.GetType().GetEvent(eventName, BindingFlags.Public | BindingFlags.Instance);
            if (info == null || info.EventHandlerType != handler.GetType())
            {
                return false;
            }
            info.AddEventHandler(owner, handler);
            return true;
        }

        /// <summary>
        /// 客户端落地处理：只把集合移出 SubsystemMovingBlocks，不改格子；
        /// 客户端格子由主机 CellChange 驱动。
        /// </summary>
        private void OnClientMovingBlocksStopped(IMovingBlockSet movingBlockSet)
        {
            if (movingBlockSet == null)
            {
                return;
            }
            // Only sets with Id "CollapsingBlock" are removed here; sets with any other Id,
            // including "CollapsingBlockReplica", are not removed by this handler.
            if (!string.Equals(movingBlockSet.Id, "CollapsingBlock", StringComparison.Ordinal))
            {
                return;
            }
            // RemoveMovingBlockSet 只去集合，不碰客户端格子。
            (SubsystemTerrain as SuSubsystemTerrain)?.CollapsingState.NoteLandingSkipped();
            // The engine subsystem is read again from the base field on each call, not taken from
            // m_hostMovingBlocks.
            SubsystemMovingBlocks moving =
                ReplicaGates.GetField(this, "m_subsystemMovingBlocks", typeof(SubsystemCollapsingBlockBehavior))
                    as SubsystemMovingBlocks;
            if (moving != null)
            {
                moving.RemoveMovingBlockSet(movingBlockSet);
            }
        }

        /// <summary>
        /// 客户端撞地处理：撞到的格是塌落支撑块时停下集合（反射调用 base 的私有
        /// IsCollapseSupportBlock）；不写格。
        /// </summary>
        private void OnClientCollidingWithTerrain(IMovingBlockSet movingBlockSet, Point3 p)
        {
            if (movingBlockSet == null)
            {
                return;
            }
            // Accepts both "CollapsingBlock" and "CollapsingBlockReplica" sets.
            if (!string.Equals(movingBlockSet.Id, "CollapsingBlock", StringComparison.Ordinal)
                && !string.Equals(movingBlockSet.Id, "CollapsingBlockReplica", StringComparison.Ordinal))
            {
                return;
            }
            if (m_isCollapseSupportBlock == null)
            {
                NoteCollisionReflectionFailure("引擎没有 IsCollapseSupportBlock");
                return;
            }
            // Passes the collided cell's value to the base's private check. Only a true result
            // stops the set, and the cell is never written.
            int cellValue = ReplicaGates.ReadCellValue(SubsystemTerrain, p);
            try
            {
                object result = m_isCollapseSupportBlock.Invoke(this, new object[] { cellValue });
                if (result is bool && (bool)result)
                {
                    movingBlockSet.Stop();
                }
            }
            catch (Exception ex)
            {
                NoteCollisionReflectionFailure(ex.GetType().Name + " " + ex.Message);
                return;
            }
        }

        /// <summary>客户端撞地判定不可用只记一条日志（连续记录会刷屏）。</summary>
        private void NoteCollisionReflectionFailure(string reason)
        {
            // The flag is never cleared, so after the first failure of either kind, later failures
            // go unlogged.
            if (m_clientCollisionReflectionFailed)
            {
                return;
            }
            m_clientCollisionReflectionFailed = true;
            ModLog.Warn("[ZalneRex] collapsing: client stop condition unavailable (" + reason
                        + "）→ 塌落组会一直走到目标点（只影响表现；本地仍然绝不写格）");
        }
    }
}
