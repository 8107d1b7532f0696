/*
 * Wraps several engine block and terrain subsystems so that each one asks ReplicaGates.Allow
 * before its base logic may run. When the gate refuses, each wrapper either drops the base class's
 * pending tables by reflection or does presentation-only work, so no queued base work survives.
 * After most allowed base runs, RescueEvolutionCells is called on the terrain. The cell change
 * queue snapshots the queued cells, invokes the base IUpdateable.Update through reflection, then
 * compares the values to note leaves season writes. The piston wrapper compares live "Piston"
 * moving sets against its tracked table to report move start and end to a PistonReplicaEngine;
 * when refused, it detaches base cell-write handlers, removes stray sets and refreshes rods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Engine;
using Game;
using LanriZo.Net;
using LanriZo.Terrain;
using TemplatesDatabase;

namespace LanriZo.Engine;

/// <summary>
/// Re-declares IUpdateable, so calls through the interface reach this Update rather than the base
/// one, and the gate sits in front of every frame's trap logic.
/// </summary>
public sealed class SuSubsystemGrassTrapBlockBehavior : SubsystemGrassTrapBlockBehavior, IUpdateable
{
    void IUpdateable.Update(float dt)
    {
        // While refused, the pending trap tables are emptied every frame, so nothing queued in
        // that time is still pending when the gate allows again.
        if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.GrassTrap))
        {
            ClearTables();
            return;
        }
        base.Update(dt);
        ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
    }
    public override void OnCollide(CellFace cellFace, float velocity, ComponentBody componentBody)
    {
        // Collisions are dropped outright when refused, so no trap entry is queued from them.
        if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.GrassTrap)) return;
        base.OnCollide(cellFace, velocity, componentBody);
    }
    /// <summary>
    /// Both fields are private to SubsystemGrassTrapBlockBehavior, so they are reached by name and
    /// declaring type; a name that no longer matches the base field leaves that table untouched.
    /// </summary>
    private void ClearTables()
    {
        ReplicaGates.ClearTable(SubsystemTerrain, this, "m_trapValues", typeof(SubsystemGrassTrapBlockBehavior));
        ReplicaGates.ClearTable(SubsystemTerrain, this, "m_toRemove", typeof(SubsystemGrassTrapBlockBehavior));
    }
}

public sealed class SuSubsystemWoodBlockBehavior : SubsystemWoodBlockBehavior, IUpdateable
{
    void IUpdateable.Update(float dt)
    {
        // Every entry point below clears m_leavesToCheck when refused, so leaves queued on one
        // path are not processed later through another.
        if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.WoodDecay))
        {
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_leavesToCheck", typeof(SubsystemWoodBlockBehavior));
            return;
        }
        base.Update(dt);
        ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
    }
    public override void OnBlockRemoved(int value, int newValue, int x, int y, int z)
    {
        if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.WoodDecay))
        {
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_leavesToCheck", typeof(SubsystemWoodBlockBehavior));
            return;
        }
        base.OnBlockRemoved(value, newValue, x, y, z);
        ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
    }
    public override void OnChunkDiscarding(TerrainChunk chunk)
    {
        if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.WoodDecay))
        {
            ReplicaGates.ClearTable(SubsystemTerrain, this, "m_leavesToCheck", typeof(SubsystemWoodBlockBehavior));
            return;
        }
        base.OnChunkDiscarding(chunk);
        ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
    }
}

public sealed class SuSubsystemTreasureGeneratorBlockBehavior : SubsystemTreasureGeneratorBlockBehavior
{
    public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
    {
        // There is no pending table to drop here, so a refused neighbour change is simply ignored.
        if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Treasure)) return;
        base.OnNeighborBlockChanged(x, y, z, neighborX, neighborY, neighborZ);
        ReplicaGates.RescueEvolutionCells(SubsystemTerrain);
    }
}

public sealed class SuSubsystemCellChangeQueue : SubsystemCellChangeQueue, IUpdateable
{
    /// <summary>
    /// Set in Load and used by the gate, which needs the terrain subsystem to decide.
    /// </summary>
    private SubsystemTerrain m_terrain;

    /// <summary>
    /// 引擎 Update 往返前记下的格子旧值。
    /// </summary>
    private readonly Dictionary<Point3, int> m_beforeValues = new Dictionary<Point3, int>();

    /// <summary>
    /// 基类显式接口实现 IUpdateable.Update 的 MethodInfo（Load 里经 GetInterfaceMap 解析）。
    /// </summary>
    private MethodInfo m_baseUpdate;

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);
        // The Project lookup throws when the subsystem is missing, so the gate never sees a null
        // terrain from here.
        m_terrain = Project.FindSubsystem<SubsystemTerrain>(throwOnError: true);
        m_baseUpdate = null;
        // The map is taken from SubsystemCellChangeQueue and not from this type, so TargetMethods
        // holds the base explicit implementation; this class's own Update would recurse into
        // itself if invoked instead.
        InterfaceMapping mapping = typeof(SubsystemCellChangeQueue).GetInterfaceMap(typeof(IUpdateable));
        for (int i = 0; i < mapping.InterfaceMethods.Length; i++)
        {
            if (mapping.InterfaceMethods[i].Name == "Update")
            {
                m_baseUpdate = mapping.TargetMethods[i];
                break;
            }
        }
        // Without the base method, Update returns early on every frame and queued cell changes are
        // never applied; the error is logged only here, once per load.
        if (m_baseUpdate == null)
        {
            Log.Error("[ZalneRex] cellChangeQueue: 找不到 IUpdateable.Update 的基类实现 → 主机不会应用延迟写格（明确失败，不静默）");
        }
    }

    void IUpdateable.Update(float dt)
    {
        // When refused, the queued changes are thrown away instead of kept, so a later allowed
        // frame does not apply stale writes.
        if (!ReplicaGates.Allow(m_terrain, ReplicaMutationSource.CellChangeQueue))
        {
            ReplicaGates.ClearTable(m_terrain, this, "m_toChange", typeof(SubsystemCellChangeQueue));
            return;
        }

        // A missing field or a value that is not an IDictionary yields null, and the frame ends
        // silently.
        IDictionary toChange = ReplicaGates.GetField(this, "m_toChange", typeof(SubsystemCellChangeQueue)) as IDictionary;
        if (toChange == null) return;
        if (toChange.Count == 0)            // 队列为空时直接返回
            return;
        if (m_baseUpdate == null)
            return;

        // 记下引擎 Update 往返前的格子旧值
        m_beforeValues.Clear();
        // Only Point3 keys are snapshotted; any other key type is still applied by the base method
        // but never compared afterwards.
        foreach (DictionaryEntry entry in toChange)
        {
            if (entry.Key is Point3 cell)
                m_beforeValues[cell] = ReadCellValue(cell);
        }
        try
        {
            // MethodInfo.Invoke wraps an exception thrown inside the base method in
            // TargetInvocationException, so the logged type name is usually that wrapper and not
            // the inner cause.
            m_baseUpdate.Invoke(this, new object[] { dt });    // 引擎 Update 原逻辑不动
        }
        catch (Exception ex)
        {
            Log.Error("[ZalneRex] cellChangeQueue: 调用引擎 Update 失败：" + ex.GetType().Name + " " + ex.Message + "（延迟写格未应用）");
            // The snapshot is dropped on failure so that no partial comparison runs against cells
            // that may or may not have been written.
            m_beforeValues.Clear();
            return;
        }

        // 变化了的格子里，树叶季节变化另行登记（判据见 SeasonLeavesChange）
        foreach (KeyValuePair<Point3, int> pair in m_beforeValues)
        {
            // Because ReadCellValue returns 0 on failure, a cell that fails to read both before
            // and after compares equal and is skipped, while a failure on one side only shows up
            // as a change to or from 0.
            int after = ReadCellValue(pair.Key);
            if (after == pair.Value) continue;
            // Only cells whose value actually changed are tested; for example, before 7 and after
            // 7 is skipped, and before 7 and after 9 is passed to IsLeavesSeasonWrite(7, 9).
            if (SeasonLeavesChange.IsLeavesSeasonWrite(pair.Value, after))
                SeasonLeavesChange.Note(m_terrain, pair.Key.X, pair.Key.Y, pair.Key.Z);
        }
        m_beforeValues.Clear();

        ReplicaGates.RescueEvolutionCells(m_terrain);
    }

    /// <summary>
    /// 读格子值；读取失败时返回 0。
    /// </summary>
    private int ReadCellValue(Point3 cell)
    {
        try
        {
            return ReplicaGates.ReadCellValue(m_terrain, cell);
        }
        catch (Exception)
        {
            return 0;
        }
    }
}

public sealed class SuSubsystemBlocksScanner : SubsystemBlocksScanner, IUpdateable
{
    private SubsystemTerrain m_terrain;
    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);
        m_terrain = Project.FindSubsystem<SubsystemTerrain>(throwOnError: true);
    }
    void IUpdateable.Update(float dt)
    {
        // A client-replica terrain runs the scanner without consulting the gate at all; any other
        // terrain, including a null one, falls through to the gate check.
        if (m_terrain is SuSubsystemTerrain { ClientReplica: true })
        {
            base.Update(dt);
            return;
        }
        if (!ReplicaGates.Allow(m_terrain, ReplicaMutationSource.BlocksScanner)) return;
        base.Update(dt);
    }
}

public sealed class SuSubsystemPistonBlockBehavior : SubsystemPistonBlockBehavior, IUpdateable
{
    /// <summary>
    /// Throttle window of ten seconds, shared by NoteProblem and NoteError, which keep separate
    /// timestamps.
    /// </summary>
    private const long ProblemLogMs = 10000;

    /// <summary>
    /// Maps each piston anchor cell to the last set reported as started there; at most one set per
    /// anchor is tracked.
    /// </summary>
    private readonly Dictionary<Point3, TrackedMove> m_tracked = new Dictionary<Point3, TrackedMove>();
    /// <summary>
    /// Reused list, filled with new sets on the allowed path and with rod sets on the refused path,
    /// and cleared before each use.
    /// </summary>
    private readonly List<IMovingBlockSet> m_scratch = new List<IMovingBlockSet>();
    private readonly List<Point3> m_ended = new List<Point3>();
    private readonly MovingBlockSetMotion m_motion = new MovingBlockSetMotion();
    private SubsystemMovingBlocks m_movingBlocks;
    private PistonReplicaEngine m_replica;
    /// <summary>
    /// These failure counters only feed the log messages; nothing reads them to change behaviour.
    /// </summary>
    private long m_motionFieldFailures;
    private long m_missingCellFailures;
    private long m_invalidMoveFailures;
    private long m_emitFailures;
    private long m_rodFailures;
    private long m_lastProblemLogMs;
    private long m_lastErrorLogMs;
    private long m_clientActionQueueFieldFailures;                  // 读不到 m_actions（base 停止队列）
    private bool m_loaded;
    private bool m_clientBaseHandlersDetached;                      // 客户端已成功摘掉 base 写格订阅（一次性）
    private long m_clientBaseDetachAttempts;                        // 连续摘除失败次数
    /// <summary>
    /// 摘除失败达到 ClientBaseDetachMaxAttempts 次后放弃每帧重试（明确失败，不再反射/打日志）。
    /// </summary>
    private bool m_clientBaseDetachAbandoned;
    private const long ClientBaseDetachMaxAttempts = 300;          // 之后进入明确失败并停止重试
    private bool m_clientStateMissingLogged;                       // SubsystemTerrain 不是 SuSubsystemTerrain（计数器读不到）只记一次
    private bool m_guardShellMissingLogged;                        // SubsystemMovingBlocks 不是 SuSubsystemMovingBlocks（防护窗口不可用）只记一次

    public PistonReplicaEngine Replica { get => m_replica; set => m_replica = value; }

    /// <summary>
    /// The refused branch works only on presentation; the allowed branch runs the base logic and
    /// then reports moves to the replica engine.
    /// </summary>
    void IUpdateable.Update(float dt)
    {
        SubsystemTerrain terrain = SubsystemTerrain;
        if (!ReplicaGates.Allow(terrain, ReplicaMutationSource.Piston))
        {
            EnsureClientBaseHandlersDetached();          // 客户端摘掉 base 写格订阅（一次性重试）
            UpdateClientPresentation(terrain);           // 杆表现继续刷新
            return;
        }

        PistonReplicaEngine replica = m_replica;
        SubsystemMovingBlocks moving = MovingBlocks;
        // With no replica engine or no moving-blocks subsystem, the base logic runs alone and
        // nothing is tracked or reported.
        if (replica == null || moving == null)
        {
            base.Update(dt);                             // 单人/未装配：引擎原逻辑不动
            return;
        }

        // Base runs first so that sets started during this frame are already visible to the scan
        // below.
        base.Update(dt);                                 // 引擎原逻辑先跑（可能启动新运动）
        m_scratch.Clear();
        // A set counts as new when its anchor is untracked or tracked with a different set
        // instance; for example, anchor (3,4,5) tracked with set A and now holding set B adds B,
        // and EmitStarted then reports A as ended with reason "replaced".
        for (int i = 0; i < moving.MovingBlockSets.Count; i++)
        {
            IMovingBlockSet set = moving.MovingBlockSets[i];
            if (set == null || set.Id != "Piston") continue;
            if (!(set.Tag is Point3 anchor)) continue;
            if (!m_tracked.TryGetValue(anchor, out TrackedMove old) || !ReferenceEquals(old.Set, set))
                m_scratch.Add(set);                      // 新开始的运动
        }

        for (int i = 0; i < m_scratch.Count; i++)
            EmitStarted(replica, terrain, m_scratch[i]);

        // Skipped when nothing is tracked, which avoids the nested liveness search.
        if (m_tracked.Count > 0)
            EmitEnded(replica, moving);
    }

    public override void OnChunkDiscarding(TerrainChunk chunk)
    {
        if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Piston))
        {
            // Chunk unloading on the refused path never reaches the base, so only the moving sets
            // are removed.
            RemovePresentationSetsInChunk(chunk);        // 客户端：卸载时清掉该区块的活塞集合
            return;
        }
        base.OnChunkDiscarding(chunk);
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        base.Load(valuesDictionary);
        // Subscribes on every side; OnPresentationStopped returns early when not a client.
        m_movingBlocks = Project.FindSubsystem<SubsystemMovingBlocks>(throwOnError: false);
        if (m_movingBlocks != null)
            m_movingBlocks.Stopped += OnPresentationStopped;        // 客户端：本地中途集合停了 → 摘掉（落地格等 CellChange）
        // EnsureClientBaseHandlersDetached returns false until this flag is set, so detaching can
        // only happen after Load.
        m_loaded = true;
        EnsureClientBaseHandlersDetached();
    }

    private SubsystemMovingBlocks MovingBlocks
    {
        get
        {
            // Lookup is lazy and cached; a null result is not cached, so later calls try the
            // lookup again.
            if (m_movingBlocks != null) return m_movingBlocks;
            m_movingBlocks = Project?.FindSubsystem<SubsystemMovingBlocks>(throwOnError: false);
            return m_movingBlocks;
        }
    }

    /// <summary>
    /// 客户端把继承自引擎的 base 写格订阅摘掉；
    /// 主机 / 未装配 / 订阅读不到时返回 false（明确失败，不静默；客户端下 Update 每帧自动重试，
    /// 次数上限见 ClientBaseDetachMaxAttempts）。
    /// 已成功摘除后永久 true（一次性）；已放弃后永久 false。
    /// </summary>
    internal bool EnsureClientBaseHandlersDetached()
    {
        // Checks run in this order: success stays permanent, abandonment stays permanent, and
        // not-loaded or non-client returns false without counting a failure.
        if (m_clientBaseHandlersDetached) return true;
        if (m_clientBaseDetachAbandoned) return false;   // 明确失败态：不再每帧反射/打日志
        if (!m_loaded) return false;                     // Load 还没跑过
        if (!ReplicaGates.IsClient(SubsystemTerrain)) return false;   // 主机留原引擎行为
        SubsystemMovingBlocks moving = MovingBlocks;
        if (moving == null)
        {
            NoteDetachFailure("SubsystemMovingBlocks 不可用");
            return false;
        }

        // 摘掉引擎活塞行为在 'Stopped' 与 'CollidedWithTerrain' 上的订阅；找不到就明确失败
        ClientEventDetachResult stopped = ClientReplicaEventDetach.DetachDeclaredHandlers(
            moving, "Stopped", typeof(SubsystemPistonBlockBehavior));
        ClientEventDetachResult landed = ClientReplicaEventDetach.DetachDeclaredHandlers(
            moving, "CollidedWithTerrain", typeof(SubsystemPistonBlockBehavior));
        // 本外壳的 OnPresentationStopped 必须还在：本地集合据此移除，不写格
        bool shellRemains = ClientReplicaEventDetach.HasHandler(
            moving, "Stopped", this, "OnPresentationStopped");
        // Runs on every attempt, failed ones included, so the base stop queue is emptied each time
        // detaching is retried.
        DropClientBaseActionQueue();                     // 客户端不推进本地写格：清空停止队列
        if (!stopped.Succeeded || !landed.Succeeded || !shellRemains)
        {
            // The reason reported is the first failure, in the order Stopped, CollidedWithTerrain,
            // then the missing shell handler.
            String reason = !stopped.Succeeded ? stopped.Failure
                : !landed.Succeeded ? landed.Failure
                : "事件 'Stopped' 上找不到本外壳的 OnPresentationStopped 委托";
            NoteDetachFailure(reason);
            m_clientBaseDetachAttempts++;
            // With a cap of 300, the attempt that reaches 300 consecutive failures sets the
            // abandoned flag, and every later call returns false at once.
            if (m_clientBaseDetachAttempts >= ClientBaseDetachMaxAttempts)
            {
                // 失败是稳态 → 不再每帧重试/重打日志
                m_clientBaseDetachAbandoned = true;
                Log.Error("[ZalneRex] piston: 客户端 base 写格订阅连续摘除失败 " + m_clientBaseDetachAttempts
                    + " 次 → 停止每帧重试（明确失败，不再重试；原因见上一条 Error，需修反射/引擎版本差异）");
            }
            return false;
        }

        m_clientBaseHandlersDetached = true;
        // A total of zero still counts as success, since both detach calls reported success and
        // the shell handler is present.
        int removed = stopped.Removed + landed.Removed;
        // The PistonState counter is updated only when the terrain is the SuSubsystemTerrain
        // shell; otherwise one error is logged, and only the first time.
        if (SubsystemTerrain is SuSubsystemTerrain clientState)
        {
            clientState.PistonState.NoteBaseSubscriptionsDetached(removed);
            ModLog.VerboseInfo("[ZalneRex] piston client gate: base cell-write subscription removed（Stopped="
                + stopped.Removed + " CollidedWithTerrain=" + landed.Removed
                + "，pistonBaseSubscriptionsDetached=" + clientState.PistonState.BaseSubscriptionsDetached + "）"
                + "· 本外壳 OnPresentationStopped 保留 · 残留 Piston 集合只移除不写格"
                + (removed == 0 ? "（本次 0 个 = 共享事件已被塌落外壳兜底摘掉 / 本引擎版本未订阅）" : ""));
        }
        else if (!m_clientStateMissingLogged)
        {
            m_clientStateMissingLogged = true;
            Log.Error("[ZalneRex] piston: 客户端已摘掉 base 写格订阅（" + removed + " 个），但 SubsystemTerrain 不是 SuSubsystemTerrain → 计数器无法登记（明确失败；闸门本身已生效）");
        }

        // 组合根没换成 SuSubsystemMovingBlocks 时防护窗口不可用 → 明确报
        if (!(moving is SuSubsystemMovingBlocks) && !m_guardShellMissingLogged)
        {
            m_guardShellMissingLogged = true;
            NoteError("SubsystemMovingBlocks 不是 SuSubsystemMovingBlocks → 客户端移动组 base 写格防护窗口不可用（事件摘除仍在生效；检查组合根是否注册了 Game.SubsystemMovingBlocks）");
        }
        return true;
    }

    private void NoteDetachFailure(String reason)
    {
        (SubsystemTerrain as SuSubsystemTerrain)?.PistonState.NoteDetachFailure();
        NoteError("客户端摘不掉 base 写格订阅：" + reason + " → 本地活塞落地仍可能写格（明确失败，下一帧重试；失败累计 "
            + (SubsystemTerrain is SuSubsystemTerrain s ? s.PistonState.DetachFailures : 0) + "）");
    }

    /// <summary>
    /// 客户端把 base 自己排队的停止清掉。
    /// </summary>
    private void DropClientBaseActionQueue()
    {
        // The base field is reached by name, so a missing field is counted and reported instead of
        // treated as an empty queue.
        object actions = ReplicaGates.GetField(this, "m_actions", typeof(SubsystemPistonBlockBehavior));
        if (actions == null)
        {
            // 字段缺失 = 队列清除这道防线失效 → 明确报警
            m_clientActionQueueFieldFailures++;
            NoteProblem("客户端读不到 base 停止队列表 m_actions（字段缺失）→ 无法确认队列为空（累计 " + m_clientActionQueueFieldFailures + "）");
            return;
        }
        // A value that is not a dictionary is treated like an empty queue and passes without a
        // report.
        if (!(actions is IDictionary dictionary) || dictionary.Count == 0) return;   // 空队列是正常态，不报
        int count = dictionary.Count;
        dictionary.Clear();
        NoteClientShellBaseWriteAttempt(count, "base 停止队列 m_actions");
    }

    /// <summary>
    /// 客户端拦下了 base 写格路径：进计数 + 带节流日志。count 不大于 0 时不记。
    /// </summary>
    private void NoteClientShellBaseWriteAttempt(int count, String reason)
    {
        // A count of zero or less records nothing, so callers can pass raw totals without checking
        // them first.
        if (count <= 0) return;
        SuSubsystemTerrain terrain = SubsystemTerrain as SuSubsystemTerrain;
        if (terrain == null)
        {
            NoteError("客户端拦下 base 写格路径（" + reason + "）" + count + " 次，但 SubsystemTerrain 不是 SuSubsystemTerrain → 计数无法登记");
            return;
        }
        terrain.PistonState.NoteClientShellBaseWriteAttempts(count);
        NoteProblem("客户端拦下 base 写格路径（" + reason + "）" + count + " 次；clientShellBaseWriteAttempts 累计 " + terrain.PistonState.ClientShellBaseWriteAttempts);
    }

    public override void OnBlockRemoved(int value, int newValue, int x, int y, int z)
    {
        if (!ReplicaGates.Allow(SubsystemTerrain, ReplicaMutationSource.Piston))
        {
            // 客户端：拆活塞不让 base 写格，只清掉对应的运动集合，最终格取主机 CellChange
            int removedContents = Game.Terrain.ExtractContents(value);
            if (removedContents != PistonBlock.Index && removedContents != PistonHeadBlock.Index) return;
            NoteClientShellBaseWriteAttempt(1, "OnBlockRemoved");
            // Counts as one blocked base write attempt before the matching sets are removed.
            RemovePresentationSetNear(value, new Point3(x, y, z));
            return;
        }
        base.OnBlockRemoved(value, newValue, x, y, z);
    }

    // ---------------- 客户端：纯表现（不写格） ----------------

    /// <summary>
    /// 把本地停下的活塞运动集合摘掉，落地/恢复格一律取主机 CellChange。
    /// </summary>
    private void OnPresentationStopped(IMovingBlockSet set)
    {
        if (set == null) return;
        if (!ReplicaGates.IsClient(SubsystemTerrain)) return;               // 主机是权威：base 正常落地写格
        // Only engine "Piston" sets are removed here; "PistonReplica" sets are handled by the
        // chunk and anchor removals.
        if (!String.Equals(set.Id, "Piston", StringComparison.Ordinal)) return;
        SubsystemMovingBlocks moving = MovingBlocks;
        if (moving == null) return;
        moving.RemoveMovingBlockSet(set);                                   // 只移除集合，不写格
        if (SubsystemTerrain is SuSubsystemTerrain stopped)
            stopped.PistonState.NoteStraySetsRemoved(1);
        NoteProblem("客户端移除下载世界里残留的活塞中途集合（不写格，最终格取主机 CellChange）；pistonStraySetsRemoved 累计 "
            + ((SubsystemTerrain as SuSubsystemTerrain)?.PistonState.StraySetsRemoved ?? 1));
    }

    /// <summary>
    /// 客户端区块丢弃：移除该区块（外扩 16 格）范围内 id 为 PistonReplica 或 Piston 的运动集合，不写格。
    /// </summary>
    private void RemovePresentationSetsInChunk(TerrainChunk chunk)
    {
        // The chunk box is widened by 16 on every axis; a box from (0,0,0) to (16,64,16) becomes
        // (-16,-16,-16) to (32,80,32), so sets spanning the chunk edge are also caught.
        SubsystemMovingBlocks moving = MovingBlocks;
        if (moving == null || chunk == null) return;
        BoundingBox chunkBox = chunk.BoundingBox;
        var search = new BoundingBox(chunkBox.Min - new Vector3(16f), chunkBox.Max + new Vector3(16f));
        var found = new DynamicArray<IMovingBlockSet>();
        moving.FindMovingBlocks(search, false, found);
        int removed = 0;
        int piston = 0;                                             // base 落地会写格的集合（id Piston）数量
        for (int i = 0; i < found.Count; i++)
        {
            IMovingBlockSet set = found.Array[i];
            if (set == null) continue;
            bool isPresentation = set.Id == "PistonReplica";
            bool isBaseShell = set.Id == "Piston";
            if (!isPresentation && !isBaseShell) continue;
            // Engine "Piston" sets are counted separately because base landing would write cells;
            // they are added to the blocked-write total as well as the stray total.
            if (set.Id == "Piston") piston++;
            moving.RemoveMovingBlockSet(set);
            removed++;
        }
        if (removed <= 0) return;
        SuSubsystemTerrain terrain = SubsystemTerrain as SuSubsystemTerrain;
        terrain?.PistonState.NoteStraySetsRemoved(removed);
        if (piston > 0)
            terrain?.PistonState.NoteClientShellBaseWriteAttempts(piston);
        NoteProblem("客户端区块卸载 → 移除 " + removed + " 条纯表现活塞集合（不写格；其中 base 会落地写格的 Piston 集合 " + piston
            + " 条已拦下）；pistonStraySetsRemoved 累计 " + (terrain?.PistonState.StraySetsRemoved ?? removed)
            + " clientShellBaseWriteAttempts 累计 " + (terrain?.PistonState.ClientShellBaseWriteAttempts ?? piston));
    }

    /// <summary>
    /// 按被拆格定位活塞锚点：拆的是活塞头时沿其朝向退回一格，再移除锚点上的运动集合。
    /// </summary>
    private void RemovePresentationSetNear(int removedValue, Point3 cell)
    {
        // A piston body is its own anchor; a head is offset from its anchor by one step along its
        // face.
        Point3 anchor = cell;
        if (Game.Terrain.ExtractContents(removedValue) == PistonHeadBlock.Index)              // 拆掉的是杆
        {
            Point3 off = CellFace.FaceToPoint3(PistonHeadBlock.GetFace(Game.Terrain.ExtractData(removedValue)));
            // The face offset is subtracted; for example, a head at (10,5,10) with offset (0,1,0)
            // gives anchor (10,4,10).
            anchor = new Point3(cell.X - off.X, cell.Y - off.Y, cell.Z - off.Z);
        }
        RemovePresentationSetsAt(anchor);
    }

    private int RemovePresentationSetsAt(Point3 anchor)
    {
        SubsystemMovingBlocks moving = MovingBlocks;
        if (moving == null) return 0;
        int removed = 0;
        // Iterates backwards so that removing a set does not shift later entries past the index.
        for (int i = moving.MovingBlockSets.Count - 1; i >= 0; i--)
        {
            IMovingBlockSet set = moving.MovingBlockSets[i];
            if (set == null) continue;
            if (set.Id != "PistonReplica" && set.Id != "Piston") continue;
            if (!(set.Tag is Point3 p)) continue;
            if (p != anchor) continue;
            moving.RemoveMovingBlockSet(set);
            removed++;
        }
        if (removed > 0)
        {
            (SubsystemTerrain as SuSubsystemTerrain)?.PistonState.NoteStraySetsRemoved(removed);
            NoteProblem("客户端移除已拆活塞的纯表现集合 " + removed + " 条（不写格）；pistonStraySetsRemoved 累计 " + ((SubsystemTerrain as SuSubsystemTerrain)?.PistonState.StraySetsRemoved ?? removed));
        }
        return removed;
    }

    private void EmitStarted(PistonReplicaEngine replica, SubsystemTerrain terrain, IMovingBlockSet set)
    {
        // Each early return below leaves the set untracked, so the Update scan sees it as new on
        // the next frame and retries it, with the counters growing and logs throttled.
        Point3 anchor;
        if (set.Tag is Point3 tagged) anchor = tagged;
        else
        {
            m_invalidMoveFailures++;
            NoteProblem("活塞集合的 Tag 不是 Point3 → 本次运动无法广播（累计 " + m_invalidMoveFailures + "）");
            return;
        }

        int value = terrain.Terrain.GetCellValue(anchor.X, anchor.Y, anchor.Z);
        // The anchor cell must still hold a piston body, because its data supplies the mode and
        // face sent in the move.
        if (Game.Terrain.ExtractContents(value) != PistonBlock.Index)
        {
            m_missingCellFailures++;
            NoteProblem("活塞格 (" + anchor.X + "," + anchor.Y + "," + anchor.Z + ") 不是活塞（contents="
                + Game.Terrain.ExtractContents(value) + "）→ 本次运动不广播（累计 " + m_missingCellFailures + "）");
            return;
        }

        if (!m_motion.TryRead(set, out Vector3 target, out var duration, out var pauseBegin, out var pauseEnd,
                out Vector2 box, out string failure))
        {
            // 失败 = 客户端看不到这段运动，节流记日志
            m_motionFieldFailures++;
            NoteProblem("读不到引擎 MovingBlockSet 的运动参数（" + failure + "）→ 本次运动不广播（客户端看不到这一段；累计 "
                + m_motionFieldFailures + "）");
            return;
        }

        int data = Game.Terrain.ExtractData(value);
        var mode = PistonBlock.GetMode(data);
        int face = PistonBlock.GetFace(data);

        ReadOnlyList<MovingBlock> raw = set.Blocks;
        // Copies each moving block's offset and value, so the move data holds an array of its own
        // instead of the engine's block list.
        var blocks = new PistonBlockData[raw.Count];
        for (int i = 0; i < raw.Count; i++)
            blocks[i] = new PistonBlockData(raw[i].Offset, raw[i].Value);

        var move = new PistonMoveData(
            anchor.X, anchor.Y, anchor.Z,
            value,
            (int)mode, face,
            set.Position, target, duration, pauseBegin, pauseEnd, box,
            blocks);

        // Moves that fail validation are neither tracked nor reported.
        if (!PistonMoveCodec.TryValidateMove(in move, out string validationFailure))
        {
            m_invalidMoveFailures++;          // 校验不通过的数据不广播
            NoteProblem("主机活塞运动参数不合法（" + validationFailure + "）：" + move.Describe() + " → 本次不广播（累计 "
                + m_invalidMoveFailures + "）");
            return;
        }

        // A different set already tracked at this anchor is closed first, with completion judged
        // by whether its position reached its stored target.
        if (m_tracked.TryGetValue(anchor, out TrackedMove previous) && !ReferenceEquals(previous.Set, set))
        {
            m_tracked.Remove(anchor);
            EmitEnd(replica, anchor, IsAtTarget(previous.Set.Position, previous.Target), "replaced");
        }
        // Tracked before reporting, so an exception in OnHostMoveStarted still leaves the set
        // tracked and its end is reported later.
        m_tracked[anchor] = new TrackedMove { Set = set, Target = target };

        try
        {
            replica.OnHostMoveStarted(in move);
        }
        catch (Exception ex)
        {
            m_emitFailures++;
            NoteProblem("活塞运动开始上报异常（" + ex.GetType().Name + " " + ex.Message + "）；累计 " + m_emitFailures);
        }
    }

    /// <summary>
    /// Reports an end for every tracked set that is no longer in the live list, compared by
    /// reference.
    /// </summary>
    private void EmitEnded(PistonReplicaEngine replica, SubsystemMovingBlocks moving)
    {
        m_ended.Clear();
        foreach (KeyValuePair<Point3, TrackedMove> pair in m_tracked)
        {
            bool alive = false;
            for (int i = 0; i < moving.MovingBlockSets.Count; i++)
            {
                if (ReferenceEquals(moving.MovingBlockSets[i], pair.Value.Set))
                {
                    alive = true;
                    break;
                }
            }
            // Anchors are collected first and removed afterwards, because a Dictionary cannot be
            // modified while it is being enumerated.
            if (!alive) m_ended.Add(pair.Key);
        }

        for (int i = 0; i < m_ended.Count; i++)
        {
            Point3 anchor = m_ended[i];
            TrackedMove tracked = m_tracked[anchor];
            m_tracked.Remove(anchor);
            // The last position of the stopped set decides the outcome: "target" when it reached
            // its target, "early" otherwise.
            bool atTarget = IsAtTarget(tracked.Set.Position, tracked.Target);
            // 按是否到达 target 判定正常结束还是提前结束
            EmitEnd(replica, anchor, atTarget, atTarget ? "target" : "early");
        }
    }

    private void EmitEnd(PistonReplicaEngine replica, Point3 cell, bool completed, string reason)
    {
        var end = new PistonMoveEndData(cell.X, cell.Y, cell.Z, completed, reason, 0);
        try
        {
            replica.OnHostMoveEnded(in end);
        }
        catch (Exception ex)
        {
            m_emitFailures++;
            NoteProblem("活塞运动结束上报异常（" + ex.GetType().Name + " " + ex.Message + "）；累计 " + m_emitFailures);
        }
    }

    private static bool IsAtTarget(Vector3 position, Vector3 target)
    {
        // Each axis must be within 0.0001 of the target; position (1, 2.00005, 3) against target
        // (1, 2, 3) counts as reached.
        return Math.Abs(position.X - target.X) <= 0.0001f
            && Math.Abs(position.Y - target.Y) <= 0.0001f
            && Math.Abs(position.Z - target.Z) <= 0.0001f;
    }

    private void UpdateClientPresentation(SubsystemTerrain terrain)
    {
        SubsystemMovingBlocks moving = MovingBlocks;
        if (moving == null || terrain?.Terrain == null) return;

        m_scratch.Clear();
        for (int i = 0; i < moving.MovingBlockSets.Count; i++)
        {
            IMovingBlockSet set = moving.MovingBlockSets[i];
            if (set == null) continue;
            // Both replica and engine piston sets get their rods updated; a "not-piston" failure
            // is skipped without counting or logging.
            if (set.Id != "PistonReplica" && set.Id != "Piston") continue;
            m_scratch.Add(set);
        }
        for (int i = 0; i < m_scratch.Count; i++)
        {
            if (!PistonReplicaPresentation.UpdateRod(terrain, m_scratch[i], out string failure))
            {
                if (failure == "not-piston") continue;
                m_rodFailures++;
                NoteProblem("活塞杆表现跳过（" + failure + "）；累计 " + m_rodFailures);
            }
        }
    }

    private void NoteProblem(string message)
    {
        // The first message always logs because the timestamp starts at 0; after a log at 5000 ms,
        // a message at 12000 ms is dropped (7000 is under 10000) and one at 15000 ms logs.
        long now = (long)(Time.RealTime * 1000.0);
        if (m_lastProblemLogMs != 0 && now - m_lastProblemLogMs < ProblemLogMs) return;
        m_lastProblemLogMs = now;
        ModLog.Warn("[ZalneRex] piston: " + message);
    }

    private void NoteError(string message)
    {
        // Uses its own timestamp, so errors are not suppressed by a recent warning, nor warnings
        // by a recent error.
        long now = (long)(Time.RealTime * 1000.0);
        if (m_lastErrorLogMs != 0 && now - m_lastErrorLogMs < ProblemLogMs) return;
        m_lastErrorLogMs = now;
        Log.Error("[ZalneRex] piston: " + message);
    }

    /// <summary>
    /// Holds the set instance, compared by reference for liveness, and the target read when the
    /// move started, used to judge completion at the end.
    /// </summary>
    private sealed class TrackedMove
    {
        public IMovingBlockSet Set;
        public Vector3 Target;
    }
}
