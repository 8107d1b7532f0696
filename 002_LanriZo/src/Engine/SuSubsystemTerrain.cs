/*
 * Sits in place of the plain terrain subsystem and, once a terrain bridge has been seen, drives
 * each frame itself. It reads the base class's modified-cell dictionary through reflection and
 * gathers those cells, together with cells held by the HostCellCapture state, into one list. A
 * host publishes that list with season and leaves tags; a client replica filters it and submits it
 * as local edits. Fluid, fire and fuse windows, the evolution and pending-cell rescues, and the
 * season and circuit wrappers all work against that same shared dictionary. Writes made by client
 * circuit simulation and restored moving-group cells are taken out of the dictionary so they are
 * never submitted.
 */
using System.Collections.Generic;
using Engine;
using Game;
using LanriZo.Modules;
using LanriZo.Terrain;

namespace LanriZo.Engine;

/// <summary>
/// 多人专用的地形子系统（替换原版 SubsystemTerrain）。
///
/// 本类把「哪些格子被这一帧的模拟写过」暴露出来（m_modifiedCells 是
/// SubsystemTerrain 自己维护的变更格集合），TerrainBridge 在 Update 末尾接住
/// 这些格子：主机把它们下发给客户端，客户端副本把它们作为本地编辑交给地形桥。
/// 客户端副本里电路模拟写出的格子会被移出变更格集合，不作为本地编辑提交。
/// </summary>
public class SuSubsystemTerrain : SubsystemTerrain, IUpdateable, IClientMovingBlockWatchHost
{
    /// <summary>
    /// Points at the engine's own dictionary, not a copy, so adding or removing keys here changes
    /// what the base class processes. It stays null until EnsureModifiedCellsBound succeeds, and no
    /// shown path resets it once it is set.
    /// </summary>
    private Dictionary<global::Engine.Point3, bool>? m_modifiedCells;
    /// <summary>
    /// Mirrors whether binding has succeeded, so Update can skip the reflection attempt once the
    /// table is bound.
    /// </summary>
    private bool m_bound;
    /// <summary>
    /// Counts only frames that had both a bridge and a bound table.
    /// </summary>
    private long m_frames;

    /// <summary>
    /// Running total of cells that RunClientCircuitSimulation removed from the modified table.
    /// </summary>
    public long ClientCircuitCellsSuppressed { get; private set; }
    public HostCellCapture CaptureState => m_captureState;

    /// <summary>地形桥；由 TerrainBridge 在初始化时设置。</summary>
    public TerrainBridge? Bridge { get; set; }
    /// <summary>
    /// 本进程是不是客户端副本。默认不是；有地形桥的帧里跟随
    /// 地形桥给出的联机角色。
    /// </summary>
    public bool ClientReplica { get; set; } = false;

    /// <summary>客户端丢弃了多少条家具格本地编辑（设计索引不在主机已下发的副本表）。</summary>
    public long ClientFurnitureEditsDropped { get; private set; }

    /// <summary>
    /// 地形桥不可用或变更格表绑定失败时的计数，
    /// 方便判断联机是不是在悄悄落后。
    /// </summary>
    public long FramesWithoutBridge => m_framesWithoutBridge;
    public long FramesWithoutBinding => m_framesWithoutBinding;
    public long CaptureDroppedNoBridge => m_captureDroppedNoBridge;

    /// <summary>
    /// Its ClientReplica and CircuitPaused inputs are refreshed by AllowSimulation and by each
    /// bridged Update before it is consulted.
    /// </summary>
    public ReplicaSimulationGate Gate => m_gate;

    public CollapsingReplicaState CollapsingState { get; } = new CollapsingReplicaState();
    public PistonReplicaState PistonState { get; } = new PistonReplicaState();

    /// <summary>
    /// Reused each frame and cleared before Collect fills it; the 1024 capacity only avoids early
    /// regrowth.
    /// </summary>
    private readonly List<global::Engine.Point3> m_capture = new(1024);

    /// <summary>
    /// 本帧在受监督的天气 mutation 期间新增的变更格，下发时打成「季节格」。
    /// 由 <see cref="RunSeasonMutation"/> 在每次 mutation 期间精确收集。
    /// </summary>
    private readonly HashSet<global::Engine.Point3> m_seasonCaptureBaseline = new();
    /// <summary>
    /// Accumulates cells tagged by RunSeasonMutation and is handed to PublishHostCells together
    /// with the leaves set.
    /// </summary>
    private readonly HashSet<global::Engine.Point3> m_seasonMutationCells = new();

    /// <summary>
    /// 本帧被落叶行为记录的格子，下发时打成「叶子格」；
    /// 经 <see cref="NoteLeavesMutationCell"/> 记录。
    /// </summary>
    private readonly HashSet<global::Engine.Point3> m_leavesMutationCells = new();
    /// <summary>
    /// Snapshot of the modified-cell keys taken just before a client circuit simulation runs.
    /// </summary>
    private readonly HashSet<global::Engine.Point3> m_clientCircuitCaptureBaseline = new();
    /// <summary>
    /// Scratch list for the new keys, because removing keys from the dictionary while enumerating
    /// its Keys would throw.
    /// </summary>
    private readonly List<global::Engine.Point3> m_clientCircuitWrites = new();
    /// <summary>
    /// Receives the entries of a closing fluid window so EndFluidCapture can merge them into the
    /// modified table.
    /// </summary>
    private readonly List<HostCellCapture.FluidCapturedCell> m_fluidCaptured = new(512);
    private readonly HostCellCapture m_captureState = new HostCellCapture();
    /// <summary>
    /// Stays false, and installation is retried on every bridged frame, until TryInstall reports
    /// success.
    /// </summary>
    private bool m_blockEffectObserverInstalled;

    /// <summary>
    /// Both gate inputs are refreshed before Allow is asked, so calls made between Updates still
    /// see the current role and the current pause signal.
    /// </summary>
    public bool AllowSimulation(ReplicaMutationSource source)
    {
        m_gate.ClientReplica = ClientReplica;
        m_gate.CircuitPaused = CircuitSimulationPauseSignal.IsPaused;
        return m_gate.Allow(source);
    }

    /// <summary>
    /// On a host this simply runs the simulation. On a client it removes only the keys that
    /// appeared during the run. Example: table {A}; the simulation writes B and rewrites A. The new
    /// keys are {B}, so B is removed and the counter rises by 1, while A stays because it was
    /// already pending.
    /// </summary>
    public void RunClientCircuitSimulation(System.Action simulation)
    {
        if (simulation is null)
            throw new System.ArgumentNullException(nameof(simulation));
        if (!ClientReplica)
        {
            simulation();
            return;
        }
        // Throws rather than run unwatched: without the table, circuit writes could not be removed
        // and would be submitted as local edits.
        if (!EnsureModifiedCellsBound())
            throw new System.InvalidOperationException(
                "Client circuit simulation cannot run without the terrain modified-cell table.");

        m_clientCircuitCaptureBaseline.Clear();
        foreach (var cell in m_modifiedCells!.Keys)
            m_clientCircuitCaptureBaseline.Add(cell);
        // The finally block removes the circuit's cells even when the simulation throws.
        try
        {
            simulation();
        }
        finally
        {
            m_clientCircuitWrites.Clear();
            // New keys are listed first and removed afterwards, so the dictionary is never changed
            // while it is being enumerated.
            foreach (var cell in m_modifiedCells!.Keys)
                if (!m_clientCircuitCaptureBaseline.Contains(cell))
                    m_clientCircuitWrites.Add(cell);
            for (var i = 0; i < m_clientCircuitWrites.Count; i++)
                m_modifiedCells.Remove(m_clientCircuitWrites[i]);
            ClientCircuitCellsSuppressed += m_clientCircuitWrites.Count;
            m_clientCircuitWrites.Clear();
            m_clientCircuitCaptureBaseline.Clear();
        }
    }

    /// <summary>联机角色已知后打一次世界模拟覆盖度审计日志（角色可能在握手后变化）。</summary>
    private int m_coverageLoggedRole = -1;
    private const long CoverageLogIntervalMs = 60000;
    private long m_lastCoverageLogMs;

    /// <summary>
    /// 角色已知后把世界模拟子系统的投影状态打一次：哪些子系统被挡、
    /// 以及还没人接管的缺口。
    /// </summary>
    private void MaybeLogReplicaCoverage()
    {
        if (Bridge is null) return;
        var role = ClientReplica ? 1 : 0;
        var now = System.Environment.TickCount64;
        // Logs once per role. A new role waits until 60 s have passed since the previous log, and
        // it is checked again every frame until then. Example: host logged at t=1000 ms and the
        // role turns client at t=30000 ms, so the client line appears at the first frame from
        // t=61000 ms.
        if (m_coverageLoggedRole == role) return;
        // A timestamp of 0 means no log has happened yet, so the first log is never delayed.
        if (m_lastCoverageLogMs != 0 && now - m_lastCoverageLogMs < CoverageLogIntervalMs) return;
        m_coverageLoggedRole = role;
        m_lastCoverageLogMs = now;
        ModLog.Info("[ZalneRex] replicaGates role=" + (ClientReplica ? "client" : "authority")
            + " " + ClientReplicaCoverage.DescribeAudit());
        var gaps = ClientReplicaCoverage.DescribeGaps();
        if (!string.IsNullOrEmpty(gaps))
            ModLog.Warn("[ZalneRex] " + gaps
                + " → 世界模拟必须在 Plug/LanriZoMod.cs 注入外壳并在 Engine/ClientReplicaSubsystems.cs 加闸门");
    }

    /// <summary>捕获已建立（m_modifiedCells 绑通）。</summary>
    public bool BridgeBound => m_bound;

    public long Frames => m_frames;
    private readonly ReplicaSimulationGate m_gate = new ReplicaSimulationGate();

    /// <summary>
    /// In a bridged frame base.Update is not called. TerrainUpdater.Update runs, capture reads the
    /// table, and ProcessModifiedCells is called last, so capture always sees this frame's writes
    /// before the base class handles them.
    /// </summary>
    void IUpdateable.Update(float dt)
    {
        var bridge = Bridge;
        if (bridge is null)
        {
            // Until a bridge has ever been present, the subsystem behaves exactly as the base
            // class.
            if (!m_sawBridge) { base.Update(dt); return; }

            // 曾经桥在运行而现在没了：把目录里的格子接住，桥恢复后合并捕获；
            // 连续超过状态重试窗口没有桥 → 明确丢弃接住的格子并写进日志，
            // 不在本进程里堆无界目录。
            RescuePendingCells();
            m_framesWithoutBridge++;
            // Warns on the first bridgeless frame and then every 600th one.
            if (m_framesWithoutBridge == 1 || m_framesWithoutBridge % CaptureRetryLogFrames == 0)
                ModLog.Warn("[ZalneRex] captureRetry: no terrain bridge this frame -> held "
                    + m_captureState.PendingRescuedCount + " 格待捕获（连续 "
                    + m_framesWithoutBridge + " 帧）→ 桥恢复后合并捕获，不丢");
            // On the 121st consecutive bridgeless frame the held cells are cleared and counted as
            // dropped. Clearing m_sawBridge sends later bridgeless frames down the plain path
            // until a bridge appears again.
            if (m_framesWithoutBridge > CaptureRetryFrames)
            {
                var dropped = m_captureState.Clear();
                if (dropped > 0)
                {
                    m_captureDroppedNoBridge += dropped;
                    ModLog.Warn("[ZalneRex] captureDropped: consecutive " + m_framesWithoutBridge
                        + " 帧没有地形桥 → 明确丢弃 " + dropped + " 格已接住的本地写入"
                        + "（累计 " + m_captureDroppedNoBridge + " 格，原因 noBridge）");
                }
                m_framesWithoutBridge = 0;
                m_sawBridge = false;
            }
            base.Update(dt);
            return;
        }

        m_sawBridge = true;

        // m_modifiedCells 是 SubsystemTerrain 类的私有字段；通过
        // ModManager.ModParentField 反射拿引用。绑定失败时本帧读不到变更格，
        // 捕获不可用 —— 每帧重试，绑上后清账。
        if (!m_bound && !EnsureModifiedCellsBound())
        {
            // Counts consecutive frames without a bound table; the base update still runs so the
            // world keeps simulating.
            m_framesWithoutBinding++;
            if (m_framesWithoutBinding == 1 || m_framesWithoutBinding % CaptureRetryLogFrames == 0)
                ModLog.Warn("[ZalneRex] captureRetry: cannot read engine modified-cells table m_modifiedCells (consecutive "
                    + m_framesWithoutBinding + " 帧）→ 本帧无法捕获（不假装成功）");
            base.Update(dt);
            return;
        }
        // Both counters reset only after a bridge and a bound table are present in the same frame.
        m_framesWithoutBridge = 0;
        m_framesWithoutBinding = 0;
        m_frames++;

        // The role follows the bridge each frame, so the gate and the branch below agree with it.
        if (ClientReplica != bridge.ClientReplica)
            ClientReplica = bridge.ClientReplica;
        m_gate.ClientReplica = ClientReplica;
        m_gate.CircuitPaused = CircuitSimulationPauseSignal.IsPaused;
        MaybeLogReplicaCoverage();

        if (!m_blockEffectObserverInstalled)
            m_blockEffectObserverInstalled = BlockEffectObserverInstaller.TryInstall(this);

        // Deferred client edits are retried before the terrain update, so anything they write is
        // in the table when capture collects.
        if (ClientReplica) bridge.RetryDeferredClientEdits();
        TerrainUpdater.Update();
        // Windows still open after the terrain update are closed here. EndFluidCapture merges its
        // cells into the modified table before Collect reads it.
        if (m_captureState.FluidWindowActive) EndFluidCapture();
        if (m_captureState.FuseWindowActive) EndFuseCapture();

        m_capture.Clear();
        // Collect fills m_capture from the modified keys and the capture state's held cells; a
        // positive return is reported to the bridge as duplicates.
        var merged = m_captureState.Collect(m_modifiedCells!.Keys, m_capture);
        if (merged > 0) bridge.NoteHostCaptureDuplicates(merged);

        if (m_capture.Count > 0)
        {
            if (bridge.ClientReplica)
            {
                // Furniture cells whose design the host has not sent are removed before
                // submission.
                FilterUnsyncedFurnitureEdits(m_capture);
                bridge.CaptureClientEdits(m_capture);
            }
            else bridge.PublishHostCells(m_capture, m_seasonMutationCells, m_leavesMutationCells);
        }

        base.ProcessModifiedCells();
    }

    /// <summary>
    /// 包住一段受监督的地形 mutation 并只分类这一段在该区块内新增的变更格。
    /// </summary>
    internal void RunSeasonMutation(TerrainChunk chunk, System.Action mutation)
    {
        if (chunk is null) throw new System.ArgumentNullException(nameof(chunk));
        if (mutation is null) throw new System.ArgumentNullException(nameof(mutation));
        // Throws instead of running the mutation untagged, since its cells could not be told apart
        // from other writes.
        if (!EnsureModifiedCellsBound())
            throw new System.InvalidOperationException(
                "Weather terrain mutation cannot be classified because SubsystemTerrain.m_modifiedCells is unavailable.");

        m_seasonCaptureBaseline.Clear();
        var originX = chunk.Origin.X;
        var originZ = chunk.Origin.Y;
        var maxX = originX + 16 - 1;
        var maxZ = originZ + 16 - 1;
        foreach (var cell in m_modifiedCells!.Keys)
            if (cell.X >= originX && cell.X <= maxX && cell.Z >= originZ && cell.Z <= maxZ)
                m_seasonCaptureBaseline.Add(cell);

        try
        {
            mutation();
        }
        finally
        {
            // This runs in finally, so cells written before an exception are still tagged.
            foreach (var cell in m_modifiedCells!.Keys)
                if (cell.X >= originX && cell.X <= maxX && cell.Z >= originZ && cell.Z <= maxZ
                    && !m_seasonCaptureBaseline.Contains(cell))
                    m_seasonMutationCells.Add(cell);
            m_seasonCaptureBaseline.Clear();
        }
    }

    /// <summary>
    /// 落叶行为的记录口：该格在本帧捕获收口时打成「叶子格」下发。
    /// </summary>
    internal void NoteLeavesMutationCell(int worldX, int worldY, int worldZ)
    {
        // Has no Y range check; the set stores repeated notes of the same cell only once.
        m_leavesMutationCells.Add(new global::Engine.Point3(worldX, worldY, worldZ));
    }

    // 接住候选窗口自己的状态重试上限，避免桥长期不在时队列随本地编辑增长。
    private const int CaptureRetryFrames = 120;
    // 约 10 秒一次（60fps 下 600 帧），足够让人知道联机在落后，又不刷屏。
    private const long CaptureRetryLogFrames = 600;
    private long m_framesWithoutBridge;
    private long m_framesWithoutBinding;
    private long m_captureDroppedNoBridge;
    /// <summary>只有这个地形子系统在运行过带桥的帧之后，无桥才算需要接住。</summary>
    private bool m_sawBridge;

    private long m_lastFurnitureEditLogMs;
    private long m_lastClientBaseWriteLogMs;
    private long m_lastClientBaseWriteNotRevertedLogMs;
    private const long ClientBaseWriteLogIntervalMs = 10000;

    /// <summary>
    /// Each summary keeps the totals from its last printed line and the time of that line. The
    /// baseline advances only when a line is printed, so each delta covers everything since the
    /// previous line.
    /// </summary>
    private long m_lastFluidSummaryMs;
    private long m_lastFluidSummaryBroadcasts;
    private long m_lastFluidSummarySkipped;
    private long m_lastFluidSummaryDuplicates;
    private const long FluidSummaryIntervalMs = 10000;
    private long m_lastFireSummaryMs;
    private long m_lastFireSummaryCaptured;
    private long m_lastFireSummarySkipped;
    private long m_lastFireSummaryDuplicates;
    private const long FireSummaryIntervalMs = 10000;
    private long m_lastFuseSummaryMs;
    private long m_lastFuseSummaryCaptured;
    private long m_lastFuseSummarySkipped;
    private long m_lastFuseSummaryDuplicates;
    private const long FuseSummaryIntervalMs = 10000;
    private long m_lastEvolutionSummaryMs;
    private long m_lastEvolutionSummaryCaptured;
    private long m_lastEvolutionSummaryDuplicates;
    private long m_lastEvolutionSummaryRescueCalls;
    private long m_lastEvolutionSummaryDropped;
    private const long EvolutionSummaryIntervalMs = 10000;

    /// <summary>
    /// 客户端的家具设计守卫；客户端提交本地编辑前用它过滤设计索引
    /// 不在主机已下发副本表里的家具格。
    /// </summary>
    public IClientFurnitureDesignGuard? ClientFurnitureGuard { get; set; }

    // 客户端拦截到移动组 base 回调改写格子时计数，并按间隔写日志。
    void IClientMovingBlockWatchHost.NoteBaseWriteAttempt(string source, int count)
    {
        if (count <= 0) return;
        PistonState.NoteClientShellBaseWriteAttempts(
            count, string.Equals(source, "piston", System.StringComparison.Ordinal));
        var now = System.Environment.TickCount64;
        if (m_lastClientBaseWriteLogMs != 0 && now - m_lastClientBaseWriteLogMs < ClientBaseWriteLogIntervalMs) return;
        m_lastClientBaseWriteLogMs = now;
        ModLog.Warn("[ZalneRex] Client intercepted the moving-group base cell-write callback " + count
            + " 次（来源 " + source + "）→ 已恢复原值并移出本地编辑捕获；clientShellBaseWriteAttempts 累计 "
            + PistonState.ClientShellBaseWriteAttempts + "（clientBasePistonWriteAttempt "
            + PistonState.ClientBasePistonWriteAttempts + " · notReverted "
            + PistonState.ClientShellBaseWriteNotReverted + "）");
    }

    /// <summary>把一格记进 modified-cells，使它随本帧捕获一起处理。</summary>
    public void MarkCellModifiedForBroadcast(global::Engine.Point3 cell)
    {
        // Does nothing before binding or for Y outside 0..255. Assigning true adds the key or
        // overwrites it, so repeated marks leave one entry.
        if (m_modifiedCells is null || cell.Y < 0 || cell.Y > 255) return;
        m_modifiedCells[cell] = true;
    }

    public bool BeginFluidCapture()
    {
        // Windows exist only on a bridged host. A false return tells the caller that no window is
        // open.
        if (Bridge is null || ClientReplica) return false;
        m_captureState.BeginFluidWindow();
        return true;
    }

    public void NoteFluidCellChanged(global::Engine.Point3 cell, bool dataOnly)
    {
        if (Bridge is null || ClientReplica) return;
        if (cell.Y < 0 || cell.Y > 255) return;
        // With no open window the change goes straight into the modified table; inside a window
        // the capture state holds it until EndFluidCapture.
        if (!m_captureState.FluidWindowActive)
        {
            MarkCellModifiedForBroadcast(cell);
            return;
        }
        m_captureState.NoteFluidChange(cell, dataOnly);
    }

    public void NoteFluidCandidate(global::Engine.Point3 cell, int before, int after)
    {
        if (Bridge is null || ClientReplica) return;
        if (cell.Y < 0 || cell.Y > 255) return;
        if (!m_captureState.FluidWindowActive)
        {
            // Outside a window a candidate is marked only when the value actually changed.
            if (before != after) MarkCellModifiedForBroadcast(cell);
            return;
        }
        m_captureState.NoteFluidCandidate(cell, before, after);
    }

    /// <summary>
    /// Closes the fluid window and merges the held cells that are not already pending. Example: 3
    /// captured with 1 already in the table gives merged 2, duplicates 1, and a return value of 2.
    /// If the table cannot be bound, all 3 are counted as dropped and 0 is returned.
    /// </summary>
    public int EndFluidCapture()
    {
        if (!m_captureState.FluidWindowActive) return 0;
        m_fluidCaptured.Clear();
        var captured = m_captureState.EndFluidWindow(m_fluidCaptured);
        if (captured == 0)
        {
            MaybeLogFluidSummary();
            return 0;
        }
        if (!EnsureModifiedCellsBound())
        {
            m_captureState.NoteFluidDropped(captured);
            ModLog.Warn("[ZalneRex] fluidDataCapture: this fluid Update captured " + captured
                + " 格，但引擎改动表绑定失败 → 明确丢弃（不猜、不下发）；累计丢弃 "
                + m_captureState.FluidCellsDropped + " 格");
            MaybeLogFluidSummary();
            return 0;
        }
        var merged = 0;
        var mergedDataOnly = 0;
        var duplicates = 0;
        // A cell already in the table is only counted as a duplicate; its key is left as it is.
        for (var i = 0; i < m_fluidCaptured.Count; i++)
        {
            var entry = m_fluidCaptured[i];
            if (m_modifiedCells!.ContainsKey(entry.Cell))
            {
                duplicates++;
            }
            else
            {
                m_modifiedCells[entry.Cell] = true;
                merged++;
                if (entry.DataOnly) mergedDataOnly++;
            }
        }
        m_captureState.NoteFluidMergeStats(merged, mergedDataOnly, duplicates);
        MaybeLogFluidSummary();
        return merged;
    }

    public void NoteFluidCandidateCapHit(int skippedKeys)
    {
        m_captureState.NoteFluidCandidateCapHit(skippedKeys);
    }

    /// <summary>
    /// A fire window is closed only through EndFireCapture; Update closes the fluid and fuse
    /// windows but not this one.
    /// </summary>
    public bool BeginFireCapture()
    {
        if (Bridge is null || ClientReplica) return false;
        m_captureState.BeginFireWindow();
        return true;
    }

    public void NoteFireCellChanged(global::Engine.Point3 cell, bool dataOnly)
    {
        if (Bridge is null || ClientReplica) return;
        if (cell.Y < 0 || cell.Y > 255) return;
        // Unlike fluid, fire changes always go to the capture state, with or without an open
        // window.
        m_captureState.NoteFireChange(cell, dataOnly);
    }

    public void NoteFireCandidate(global::Engine.Point3 cell, int before, int after)
    {
        if (Bridge is null || ClientReplica) return;
        if (cell.Y < 0 || cell.Y > 255) return;
        m_captureState.NoteFireCandidate(cell, before, after);
    }

    /// <summary>
    /// Returns the count the capture state reports. Nothing is written into the modified table
    /// here; the cells stay with the capture state, reported as PendingFireCount in the summary.
    /// </summary>
    public int EndFireCapture()
    {
        if (!m_captureState.FireWindowActive) return 0;
        var captured = m_captureState.EndFireWindow();
        MaybeLogFireSummary();
        return captured;
    }

    public void NoteFireCandidateCapHit(int skippedKeys)
    {
        m_captureState.NoteFireCandidateCapHit(skippedKeys);
    }

    private void MaybeLogFireSummary()
    {
        var captured = m_captureState.FireCellCaptured;
        var skipped = m_captureState.FireCellSkipped;
        var duplicates = m_captureState.FireCellDuplicates;
        // Returns when nothing changed since the last printed line, so idle counters never log;
        // otherwise lines are spaced at least 10 s apart. Example: captured was 40 at the last
        // line and is now 55, so the line shows +15 with a total of 55.
        if (captured == m_lastFireSummaryCaptured && skipped == m_lastFireSummarySkipped
            && duplicates == m_lastFireSummaryDuplicates) return;
        var now = System.Environment.TickCount64;
        if (m_lastFireSummaryMs != 0 && now - m_lastFireSummaryMs < FireSummaryIntervalMs) return;
        var capturedDelta = captured - m_lastFireSummaryCaptured;
        var skippedDelta = skipped - m_lastFireSummarySkipped;
        var duplicatesDelta = duplicates - m_lastFireSummaryDuplicates;
        m_lastFireSummaryCaptured = captured;
        m_lastFireSummarySkipped = skipped;
        m_lastFireSummaryDuplicates = duplicates;
        m_lastFireSummaryMs = now;
        ModLog.Info("[ZalneRex] fireDataCapture: fireCellCaptured +" + capturedDelta + "（累计 " + captured
            + "） · fireCellSkipped +" + skippedDelta + "（累计 " + skipped
            + "） · fireCellDuplicates +" + duplicatesDelta + "（累计 " + duplicates
            + "） · 候选格 " + m_captureState.FireCandidateCells
            + "（上限命中 " + m_captureState.FireCandidateCapHits + " 键）· 窗口 "
            + m_captureState.FireCaptureWindows + " 次 · 待下发 " + m_captureState.PendingFireCount
            + " 格 · 丢弃 " + m_captureState.FireCellsDropped + " 格");
    }

    public bool BeginFuseCapture()
    {
        if (Bridge is null || ClientReplica) return false;
        m_captureState.BeginFuseWindow();
        return true;
    }

    public void NoteFuseCellChanged(global::Engine.Point3 cell, bool dataOnly)
    {
        if (Bridge is null || ClientReplica) return;
        if (cell.Y < 0 || cell.Y > 255) return;
        // Fuse changes, like fire, always go to the capture state; the matching window is closed
        // by Update or by EndFuseCapture.
        m_captureState.NoteFuseChange(cell, dataOnly);
    }

    public void NoteFuseCandidate(global::Engine.Point3 cell, int before, int after)
    {
        if (Bridge is null || ClientReplica) return;
        if (cell.Y < 0 || cell.Y > 255) return;
        m_captureState.NoteFuseCandidate(cell, before, after);
    }

    public int EndFuseCapture()
    {
        if (!m_captureState.FuseWindowActive) return 0;
        // Like EndFireCapture, this leaves the cells with the capture state rather than merging
        // them into the modified table.
        var captured = m_captureState.EndFuseWindow();
        MaybeLogFuseSummary();
        return captured;
    }

    public void NoteFuseCandidateCapHit(int skippedKeys)
    {
        m_captureState.NoteFuseCandidateCapHit(skippedKeys);
    }

    private void MaybeLogFuseSummary()
    {
        var captured = m_captureState.FuseCellCaptured;
        var skipped = m_captureState.FuseCellSkipped;
        var duplicates = m_captureState.FuseCellDuplicates;
        if (captured == m_lastFuseSummaryCaptured && skipped == m_lastFuseSummarySkipped
            && duplicates == m_lastFuseSummaryDuplicates) return;
        var now = System.Environment.TickCount64;
        if (m_lastFuseSummaryMs != 0 && now - m_lastFuseSummaryMs < FuseSummaryIntervalMs) return;
        var capturedDelta = captured - m_lastFuseSummaryCaptured;
        var skippedDelta = skipped - m_lastFuseSummarySkipped;
        var duplicatesDelta = duplicates - m_lastFuseSummaryDuplicates;
        m_lastFuseSummaryCaptured = captured;
        m_lastFuseSummarySkipped = skipped;
        m_lastFuseSummaryDuplicates = duplicates;
        m_lastFuseSummaryMs = now;
        ModLog.Info("[ZalneRex] fuseDataCapture: fuseCellCaptured +" + capturedDelta + "（累计 " + captured
            + "） · fuseCellSkipped +" + skippedDelta + "（累计 " + skipped
            + "） · fuseCellDuplicates +" + duplicatesDelta + "（累计 " + duplicates
            + "） · 候选格 " + m_captureState.FuseCandidateCells
            + "（上限命中 " + m_captureState.FuseCandidateCapHits + " 键）· 窗口 "
            + m_captureState.FuseCaptureWindows + " 次 · 待下发 " + m_captureState.PendingFuseCount
            + " 格 · 丢弃 " + m_captureState.FuseCellsDropped + " 格");
    }

    private void MaybeLogFluidSummary()
    {
        var broadcasts = m_captureState.FluidDataBroadcasts;
        var skipped = m_captureState.FluidDataSkipped;
        var duplicates = m_captureState.FluidDataDuplicates;
        if (broadcasts == m_lastFluidSummaryBroadcasts && skipped == m_lastFluidSummarySkipped
            && duplicates == m_lastFluidSummaryDuplicates) return;
        var now = System.Environment.TickCount64;
        if (m_lastFluidSummaryMs != 0 && now - m_lastFluidSummaryMs < FluidSummaryIntervalMs) return;
        var broadcastsDelta = broadcasts - m_lastFluidSummaryBroadcasts;
        var skippedDelta = skipped - m_lastFluidSummarySkipped;
        var duplicatesDelta = duplicates - m_lastFluidSummaryDuplicates;
        m_lastFluidSummaryBroadcasts = broadcasts;
        m_lastFluidSummarySkipped = skipped;
        m_lastFluidSummaryDuplicates = duplicates;
        m_lastFluidSummaryMs = now;
        ModLog.Info("[ZalneRex] fluidDataCapture: fluidDataBroadcasts +" + broadcastsDelta + "（累计 " + broadcasts
            + "） · fluidDataSkipped +" + skippedDelta + "（累计 " + skipped
            + "） · fluidDataDuplicates +" + duplicatesDelta + "（累计 " + duplicates
            + "） · 候选格 " + m_captureState.FluidCandidateCells
            + "（上限命中 " + m_captureState.FluidCandidateCapHits + " 键）· 窗口 "
            + m_captureState.FluidCaptureWindows + " 次/并入 " + m_captureState.FluidCellsMerged
            + " 格 · 丢弃 " + m_captureState.FluidCellsDropped + " 格");
    }

    public int RescueEvolutionCells()
    {
        // Host only. Pending keys are passed when the table is bound and non-empty, otherwise
        // null, and the capture state's rescue count is returned.
        if (ClientReplica) return 0;
        IEnumerable<global::Engine.Point3>? pending = null;
        if (EnsureModifiedCellsBound() && m_modifiedCells!.Count > 0)
            pending = m_modifiedCells.Keys;
        var rescued = m_captureState.RescueEvolution(pending);
        MaybeLogEvolutionSummary();
        return rescued;
    }

    private void MaybeLogEvolutionSummary()
    {
        var captured = m_captureState.EvolutionCellCaptured;
        var duplicates = m_captureState.EvolutionCellDuplicates;
        var rescueCalls = m_captureState.EvolutionRescueCalls;
        var dropped = m_captureState.EvolutionCellsDropped;
        // A change in dropped alone also triggers a line, but only the total for dropped is
        // printed, not a delta.
        if (captured == m_lastEvolutionSummaryCaptured && duplicates == m_lastEvolutionSummaryDuplicates
            && rescueCalls == m_lastEvolutionSummaryRescueCalls && dropped == m_lastEvolutionSummaryDropped) return;
        var now = System.Environment.TickCount64;
        if (m_lastEvolutionSummaryMs != 0 && now - m_lastEvolutionSummaryMs < EvolutionSummaryIntervalMs) return;
        var capturedDelta = captured - m_lastEvolutionSummaryCaptured;
        var duplicatesDelta = duplicates - m_lastEvolutionSummaryDuplicates;
        var rescueCallsDelta = rescueCalls - m_lastEvolutionSummaryRescueCalls;
        m_lastEvolutionSummaryCaptured = captured;
        m_lastEvolutionSummaryDuplicates = duplicates;
        m_lastEvolutionSummaryRescueCalls = rescueCalls;
        m_lastEvolutionSummaryDropped = dropped;
        m_lastEvolutionSummaryMs = now;
        ModLog.Info("[ZalneRex] evolutionDataCapture: evolutionCellCaptured +" + capturedDelta + "（累计 " + captured
            + "） · evolutionCellDuplicates +" + duplicatesDelta + "（累计 " + duplicates
            + "） · evolutionRescueCalls +" + rescueCallsDelta + "（累计 " + rescueCalls
            + "） · 待下发 " + m_captureState.PendingEvolutionCount + " 格 · 丢弃 " + dropped
            + " 格（evolutionCellsDropped）");
    }

    /// <summary>
    /// Hands the current modified keys to the capture state; it does nothing when the table is
    /// unbound or empty.
    /// </summary>
    public void RescuePendingCells()
    {
        if (!EnsureModifiedCellsBound()) return;
        if (m_modifiedCells!.Count == 0) return;
        m_captureState.Rescue(m_modifiedCells.Keys);
    }

    int IClientMovingBlockWatchHost.ReadCell(global::Engine.Point3 cell)
    {
        // Returns 0 when terrain is missing or Y is outside 0..255.
        if (Terrain is null || cell.Y < 0 || cell.Y > 255) return 0;
        return Terrain.GetCellValueFast(cell.X, cell.Y, cell.Z);
    }

    bool IClientMovingBlockWatchHost.RestoreCell(global::Engine.Point3 cell, int value)
    {
        // Only a client replica restores cells; the host's writes are authoritative and are left
        // alone.
        if (!ClientReplica || Terrain is null || cell.Y < 0 || cell.Y > 255) return false;
        var chunk = Terrain.GetChunkAtCell(cell.X, cell.Z);
        // 没加载的区块：无区块可写；视为未恢复。
        if (chunk is null || chunk.State < TerrainChunkState.InvalidLight)
        {
            NoteClientBaseWriteNotReverted("chunk-not-loaded", cell);
            return false;
        }
        // The write happens before the table check. If the table is unbound the cell is still
        // restored, true is returned, and the failure to remove it is logged.
        Terrain.SetCellValueFast(cell.X, cell.Y, cell.Z, value);
        // 恢复的格若已被登记为修改格，把它移出，使它不作为本地编辑提交。
        if (EnsureModifiedCellsBound())
            m_modifiedCells!.Remove(cell);
        else
            NoteClientBaseWriteNotReverted("modified-cells-unbound", cell);
        // 把该格所在区块及邻近区块降级，补上本次的重照明。
        TerrainUpdater?.DowngradeChunkNeighborhoodState(
            chunk.Coords, 1, TerrainChunkState.InvalidLight, false);
        return true;
    }

    private void NoteClientBaseWriteNotReverted(string reason, global::Engine.Point3 cell)
    {
        // The counter rises on every call, while the error line is limited to one every 10 s.
        PistonState.NoteClientShellBaseWriteNotReverted();
        var now = System.Environment.TickCount64;
        if (m_lastClientBaseWriteNotRevertedLogMs != 0
            && now - m_lastClientBaseWriteNotRevertedLogMs < ClientBaseWriteLogIntervalMs) return;
        m_lastClientBaseWriteNotRevertedLogMs = now;
        global::Engine.Log.Error("[ZalneRex] 客户端无法恢复被移动组 base 回调改写的格 ("
            + cell.X + "," + cell.Y + "," + cell.Z + ")：" + reason
            + " → 该格可能作为本地编辑提交（明确失败）；clientShellBaseWriteNotReverted 累计 "
            + PistonState.ClientShellBaseWriteNotReverted);
    }

    private void FilterUnsyncedFurnitureEdits(List<global::Engine.Point3> cells)
    {
        var guard = ClientFurnitureGuard;
        // Filtering happens only once a guard exists and reports itself synced; before that,
        // furniture edits pass through unchanged.
        if (guard is null || !guard.IsSynced || cells.Count == 0) return;
        var dropped = 0;
        // Walks backwards so RemoveAt does not shift cells that have not been checked yet.
        for (var i = cells.Count - 1; i >= 0; i--)
        {
            var cell = cells[i];
            if (cell.Y < 0 || cell.Y > 255) continue;
            int value;
            try
            {
                value = Terrain.GetCellValueFast(cell.X, cell.Y, cell.Z);
            }
            catch (System.Exception)
            {
                // A cell whose value cannot be read is kept, not dropped.
                continue;
            }
            // Only furniture cells are checked; every other content passes through.
            if (Game.Terrain.ExtractContents(value) != FurnitureBlock.Index) continue;
            var designIndex = FurnitureBlock.GetDesignIndex(Game.Terrain.ExtractData(value));
            if (!guard.IsReplicaDesign(designIndex))
            {
                cells.RemoveAt(i);
                dropped++;
            }
        }
        if (dropped <= 0) return;
        ClientFurnitureEditsDropped += dropped;
        var now = System.Environment.TickCount64;
        if (m_lastFurnitureEditLogMs != 0 && now - m_lastFurnitureEditLogMs < 10000) return;
        m_lastFurnitureEditLogMs = now;
        ModLog.Warn("[ZalneRex] Client discarded " + dropped
            + " 条家具格编辑：data 里的设计索引不在主机已下发的副本表（clientFurnitureEditsDropped 累计 "
            + ClientFurnitureEditsDropped + "）→ 该格不会提交给主机");
    }

    /// <summary>
    /// Returns at once when bound. Otherwise it reads SubsystemTerrain's private field by
    /// reflection, and any exception leaves the table unbound, so each caller retries on its next
    /// call.
    /// </summary>
    private bool EnsureModifiedCellsBound()
    {
        if (m_modifiedCells is not null) return true;
        try
        {
            m_modifiedCells = Program.ModManager.ModParentField.GetParentField<Dictionary<global::Engine.Point3, bool>>(
                this, "m_modifiedCells", typeof(SubsystemTerrain));
            m_bound = m_modifiedCells is not null;
        }
        catch (System.Exception)
        {
            m_modifiedCells = null;
            m_bound = false;
        }
        return m_modifiedCells is not null;
    }
}
