/*
 * Holds host-side cells captured outside the engine's own modified-cell list in four pending sets
 * (rescued, fire, fuse, evolution) and in a separate ordered fluid window. Fire and fuse cells
 * come in through Note calls and stay pending after their window closes. Collect later merges all
 * four sets with the frame's modified cells into one deduplicated list and empties them. Fluid
 * cells follow their own Begin/Note/End cycle and leave only through EndFluidWindow, which hands
 * them out in first-seen order with a data-only flag. PendingCap bounds every set, and the long
 * counters record captures, duplicates, skips and drops.
 */
using System.Collections.Generic;

namespace LanriZo.Engine;

/// <summary>
/// 主机端「模拟写格」捕获账本（SuSubsystemTerrain 持有）。
///
/// 接住没有地形桥时的变更格（Rescue）、流体/火/引信更新窗口里的候选格、
/// 以及方块演化回调写出的格子；Collect 在每帧收口时把它们与引擎变更格表合并，
/// 由地形桥一起下发。各类计数供周期日志和 TerrainSyncModule 报告使用。
/// </summary>
public sealed class HostCellCapture
{
    /// <summary>流体窗口里捕获的一格；DataOnly 表示只有 data 位变了（内容相同）。</summary>
    public struct FluidCapturedCell
    {
        public global::Engine.Point3 Cell;
        public bool DataOnly;
    }

    /// <summary>每类待下发格的上限；超出的格子明确丢弃并计数，不让账本无界增长。</summary>
    public const int PendingCap = 65536;

    private readonly HashSet<global::Engine.Point3> m_rescued = new();
    private readonly HashSet<global::Engine.Point3> m_fire = new();
    private readonly HashSet<global::Engine.Point3> m_fuse = new();
    private readonly HashSet<global::Engine.Point3> m_evolution = new();
    /// <summary>
    /// Maps each cell to its data-only flag for the open fluid window. m_fluidOrder holds the same
    /// cells in the order they were first noted, because the dictionary does not keep that order.
    /// </summary>
    private readonly Dictionary<global::Engine.Point3, bool> m_fluidWindow = new();
    private readonly List<global::Engine.Point3> m_fluidOrder = new();
    /// <summary>
    /// Scratch set that Collect and Drain share to spot a cell already handed out in the current
    /// Collect call. It is empty between calls.
    /// </summary>
    private readonly HashSet<global::Engine.Point3> m_collected = new();
    /// <summary>
    /// Counts cells newly added during the current fire window. BeginFireWindow resets it and
    /// EndFireWindow returns it; the fuse counter below works the same way.
    /// </summary>
    private int m_fireWindowCaptured;
    private int m_fuseWindowCaptured;

    public bool FluidWindowActive { get; private set; }
    public bool FireWindowActive { get; private set; }
    public bool FuseWindowActive { get; private set; }

    public int PendingRescuedCount => m_rescued.Count;
    public int PendingFireCount => m_fire.Count;
    public int PendingFuseCount => m_fuse.Count;
    public int PendingEvolutionCount => m_evolution.Count;

    /// <summary>Collect 交出的格子总数。</summary>
    public long Captured { get; private set; }
    /// <summary>Rescue 新接住的格子总数。</summary>
    public long Rescued { get; private set; }

    public long FireCellCaptured { get; private set; }
    public long FireCellSkipped { get; private set; }
    public long FireCellDuplicates { get; private set; }
    public long FireCandidateCells { get; private set; }
    public long FireCandidateCapHits { get; private set; }
    public long FireCaptureWindows { get; private set; }
    public long FireCellsDropped { get; private set; }

    public long FuseCellCaptured { get; private set; }
    public long FuseCellSkipped { get; private set; }
    public long FuseCellDuplicates { get; private set; }
    public long FuseCandidateCells { get; private set; }
    public long FuseCandidateCapHits { get; private set; }
    public long FuseCaptureWindows { get; private set; }
    public long FuseCellsDropped { get; private set; }

    public long FluidDataBroadcasts { get; private set; }
    public long FluidDataSkipped { get; private set; }
    public long FluidDataDuplicates { get; private set; }
    public long FluidCandidateCells { get; private set; }
    public long FluidCandidateCapHits { get; private set; }
    public long FluidCaptureWindows { get; private set; }
    public long FluidCellsMerged { get; private set; }
    public long FluidCellsDropped { get; private set; }

    public long EvolutionCellCaptured { get; private set; }
    public long EvolutionCellDuplicates { get; private set; }
    public long EvolutionRescueCalls { get; private set; }
    public long EvolutionCellsDropped { get; private set; }

    /// <summary>
    /// 把接住的格（rescued、火、引信、演化）和本帧的变更格合并进 output，每格一次；
    /// 交出后账本清空。返回重复（同一格出现在多处）的次数。
    /// </summary>
    public int Collect(IEnumerable<global::Engine.Point3> modified, List<global::Engine.Point3> output)
    {
        // Output order is rescued, fire, fuse, evolution, then modified, and the first source of a
        // cell wins. Example: a cell pending in fire and also listed in modified goes out once and
        // adds 1 to the returned count. output is appended to, not cleared.
        m_collected.Clear();
        var duplicates = 0;
        duplicates += Drain(m_rescued, output);
        duplicates += Drain(m_fire, output);
        duplicates += Drain(m_fuse, output);
        duplicates += Drain(m_evolution, output);
        if (modified != null)
            foreach (var cell in modified)
            {
                if (m_collected.Add(cell)) output.Add(cell);
                else duplicates++;
            }
        // Captured grows by this call's unique cells, so it must be read before the scratch set is
        // emptied.
        Captured += m_collected.Count;
        m_collected.Clear();
        return duplicates;
    }

    private int Drain(HashSet<global::Engine.Point3> pending, List<global::Engine.Point3> output)
    {
        var duplicates = 0;
        foreach (var cell in pending)
        {
            if (m_collected.Add(cell)) output.Add(cell);
            else duplicates++;
        }
        // The pending set is emptied even of cells that turned out to be duplicates, so nothing
        // carries over to the next frame.
        pending.Clear();
        return duplicates;
    }

    /// <summary>明确丢弃全部接住的格；返回丢弃的格数（按类记入各自的丢弃计数）。</summary>
    public int Clear()
    {
        // Rescued cells are part of the returned total. Only fire, fuse and evolution drops go
        // into per-kind counters.
        var dropped = m_rescued.Count + m_fire.Count + m_fuse.Count + m_evolution.Count;
        FireCellsDropped += m_fire.Count;
        FuseCellsDropped += m_fuse.Count;
        EvolutionCellsDropped += m_evolution.Count;
        m_rescued.Clear();
        m_fire.Clear();
        m_fuse.Clear();
        m_evolution.Clear();
        return dropped;
    }

    /// <summary>接住引擎变更格表里的格子（无桥帧里 base 会消费它们）。</summary>
    public void Rescue(IEnumerable<global::Engine.Point3> cells)
    {
        if (cells == null) return;
        foreach (var cell in cells)
        {
            // Once the set holds PendingCap cells the loop stops, so the rest of the sequence is
            // neither added nor counted. Rescued grows only for cells that were not already
            // pending.
            if (m_rescued.Count >= PendingCap) break;
            if (m_rescued.Add(cell)) Rescued++;
        }
    }

    /// <summary>
    /// 接住方块演化回调写出的格子；pending 为 null 时只记一次调用。
    /// 返回新接住的格数。
    /// </summary>
    public int RescueEvolution(IEnumerable<global::Engine.Point3>? pending)
    {
        EvolutionRescueCalls++;
        if (pending == null) return 0;
        var rescued = 0;
        foreach (var cell in pending)
        {
            // The duplicate test runs before the cap test, so a repeated cell at the cap counts as
            // a duplicate, not a drop.
            if (m_evolution.Contains(cell))
            {
                EvolutionCellDuplicates++;
                continue;
            }
            if (m_evolution.Count >= PendingCap)
            {
                EvolutionCellsDropped++;
                continue;
            }
            m_evolution.Add(cell);
            EvolutionCellCaptured++;
            rescued++;
        }
        return rescued;
    }

    // ---------------------------------------------------------------- fluid

    public void BeginFluidWindow()
    {
        // Clearing here throws away cells left over from a window that was never ended.
        m_fluidWindow.Clear();
        m_fluidOrder.Clear();
        FluidWindowActive = true;
        FluidCaptureWindows++;
    }

    public void NoteFluidChange(global::Engine.Point3 cell, bool dataOnly)
    {
        // When no window is open, fluid notes are ignored completely and not even counted.
        if (!FluidWindowActive) return;
        AddFluid(cell, dataOnly);
    }

    public void NoteFluidCandidate(global::Engine.Point3 cell, int before, int after)
    {
        if (!FluidWindowActive) return;
        FluidCandidateCells++;
        // Identical before and after values mean nothing changed, so the cell is skipped.
        // Otherwise the change is data-only when the contents part of both values is equal.
        if (before == after)
        {
            FluidDataSkipped++;
            return;
        }
        AddFluid(cell, Game.Terrain.ExtractContents(before) == Game.Terrain.ExtractContents(after));
    }

    private void AddFluid(global::Engine.Point3 cell, bool dataOnly)
    {
        // A repeated cell keeps its original slot in m_fluidOrder and only ANDs its flag. True
        // followed by false gives false, and the flag can never go back to true.
        if (m_fluidWindow.TryGetValue(cell, out var wasDataOnly))
        {
            FluidDataDuplicates++;
            // A cell whose contents changed once in the window is not data-only.
            m_fluidWindow[cell] = wasDataOnly && dataOnly;
            return;
        }
        // The cap applies only to new cells. Repeats of cells already captured still merge their
        // flag.
        if (m_fluidWindow.Count >= PendingCap)
        {
            FluidCellsDropped++;
            return;
        }
        m_fluidWindow[cell] = dataOnly;
        m_fluidOrder.Add(cell);
    }

    /// <summary>关闭流体窗口，把捕获的格按记入顺序交给 output；返回格数。</summary>
    public int EndFluidWindow(List<FluidCapturedCell> output)
    {
        // Returns 0 and leaves output unchanged when no window is open, so calling End a second
        // time adds nothing.
        if (!FluidWindowActive) return 0;
        FluidWindowActive = false;
        // Emits cells in the order they were first noted and reads each cell's flag from
        // m_fluidWindow.
        for (var i = 0; i < m_fluidOrder.Count; i++)
            output.Add(new FluidCapturedCell { Cell = m_fluidOrder[i], DataOnly = m_fluidWindow[m_fluidOrder[i]] });
        var captured = m_fluidOrder.Count;
        FluidDataBroadcasts += captured;
        m_fluidWindow.Clear();
        m_fluidOrder.Clear();
        return captured;
    }

    public void NoteFluidCandidateCapHit(int skippedKeys)
    {
        if (skippedKeys > 0) FluidCandidateCapHits += skippedKeys;
    }

    public void NoteFluidDropped(int cells)
    {
        if (cells > 0) FluidCellsDropped += cells;
    }

    public void NoteFluidMergeStats(int merged, int mergedDataOnly, int duplicates)
    {
        FluidCellsMerged += merged;
        FluidDataDuplicates += duplicates;
    }

    // ----------------------------------------------------------------- fire

    public void BeginFireWindow()
    {
        FireWindowActive = true;
        FireCaptureWindows++;
        m_fireWindowCaptured = 0;
    }

    public void NoteFireChange(global::Engine.Point3 cell, bool dataOnly)
    {
        // There is no window check here. The cell goes into the pending fire set and stays there
        // until Collect or Clear.
        AddPending(m_fire, cell, ref m_fireWindowCaptured, 1);
    }

    public void NoteFireCandidate(global::Engine.Point3 cell, int before, int after)
    {
        FireCandidateCells++;
        // An unchanged value is counted as skipped and is not captured.
        if (before == after)
        {
            FireCellSkipped++;
            return;
        }
        AddPending(m_fire, cell, ref m_fireWindowCaptured, 1);
    }

    /// <summary>关闭火窗口；返回本窗口新捕获的格数（格子留在待下发里由 Collect 交出）。</summary>
    public int EndFireWindow()
    {
        if (!FireWindowActive) return 0;
        FireWindowActive = false;
        // The cells are not handed out here. They stay in m_fire until Collect takes them.
        return m_fireWindowCaptured;
    }

    public void NoteFireCandidateCapHit(int skippedKeys)
    {
        if (skippedKeys > 0) FireCandidateCapHits += skippedKeys;
    }

    // ----------------------------------------------------------------- fuse

    public void BeginFuseWindow()
    {
        FuseWindowActive = true;
        FuseCaptureWindows++;
        m_fuseWindowCaptured = 0;
    }

    public void NoteFuseChange(global::Engine.Point3 cell, bool dataOnly)
    {
        // Uses the same pending path as fire; kind 2 routes the counts to the fuse counters.
        AddPending(m_fuse, cell, ref m_fuseWindowCaptured, 2);
    }

    public void NoteFuseCandidate(global::Engine.Point3 cell, int before, int after)
    {
        FuseCandidateCells++;
        if (before == after)
        {
            FuseCellSkipped++;
            return;
        }
        AddPending(m_fuse, cell, ref m_fuseWindowCaptured, 2);
    }

    public int EndFuseWindow()
    {
        if (!FuseWindowActive) return 0;
        FuseWindowActive = false;
        return m_fuseWindowCaptured;
    }

    public void NoteFuseCandidateCapHit(int skippedKeys)
    {
        if (skippedKeys > 0) FuseCandidateCapHits += skippedKeys;
    }

    /// <summary>kind 1 = 火，2 = 引信：重复、捕获、丢弃记入对应计数。</summary>
    private void AddPending(HashSet<global::Engine.Point3> pending, global::Engine.Point3 cell, ref int windowCaptured, int kind)
    {
        // Duplicates are checked before the cap, so a cell already pending never counts as
        // dropped. windowCaptured grows only for cells that are newly added.
        if (pending.Contains(cell))
        {
            if (kind == 1) FireCellDuplicates++; else FuseCellDuplicates++;
            return;
        }
        if (pending.Count >= PendingCap)
        {
            if (kind == 1) FireCellsDropped++; else FuseCellsDropped++;
            return;
        }
        pending.Add(cell);
        windowCaptured++;
        if (kind == 1) FireCellCaptured++; else FuseCellCaptured++;
    }
}
