/*
 * Decides client-side campfire particle actions from cell values and keeps a per-cell record of
 * which campfires currently show particles. CampfirePresentationPolicy splits a cell value into
 * contents and data and says whether it is a burning campfire; CampfireReplicaState.Apply turns
 * each changed value into None, Add, Keep, Replace, Remove or Rejected, and Sweep rechecks tracked
 * cells through a caller-supplied reader in bounded batches, handing back cells that no longer
 * burn so the caller can drop their particles.
 */
using System.Collections.Generic;

namespace LanriZo.Net;

/// <summary>
/// 篝火表现策略：方块值 bit0-9 = contents，bit14 起 = data。
/// </summary>
public static class CampfirePresentationPolicy
{
    /// <summary>SubsystemTerrain.Load 注册顺序稳定：同服客户端方块表必须一致。</summary>
    public const int CampfireBlockIndex = 209;

    /// <summary>CampfireBlock.SetFireToBlock 校验 data ∈ [1,15]。</summary>
    public const int MaxFuelData = 15;

    /// <summary>相机到 cell 的欧氏距离上限（格）；超出则客户端跳过实例化。</summary>
    public const float MaxVisibilityDistance = 256f;

    /// <summary>本地跟踪的篝火粒子总数上限。</summary>
    public const int MaxTrackedParticles = 4096;

    /// <summary>单次 grace 扫描最多复核多少个跟踪项。</summary>
    public const int MaxSweepChecksPerRun = 64;

    public static int ContentsOf(int value)
    {
        // Low ten bits. Example: value 65745 (0x100D1) gives contents 209, the campfire index.
        return value & 0x3FF;
    }

    public static int DataOf(int value)
    {
        // Unsigned shift, so a value with the top bit set still yields non-negative data; for
        // 0x100D1 this gives 4.
        return value >>> 14;
    }

    public static bool IsCampfire(int contents)
    {
        return contents == CampfireBlockIndex;
    }

    /// <summary>篝火 + data&gt;0；data=0 是熄灭/未窃取火，不得生成火焰粒子。</summary>
    public static bool IsBurning(int contents, int data)
    {
        return IsCampfire(contents) && data > 0;
    }

    /// <summary>从全局火源槽提取 contents/data 判断是否有火焰表现。</summary>
    public static bool IsBurningValue(int value)
    {
        return IsBurning(ContentsOf(value), DataOf(value));
    }

    /// <summary>粒子相对 cell 原点的偏移。</summary>
    public static global::Engine.Vector3 ParticleOffset
    {
        get { return new global::Engine.Vector3(0.5f, 0.15f, 0.5f); }
    }

    /// <summary>size1 = 0.2 + 0.3f*(MathUtils.Min(data,15)/15f)。</summary>
    public static float ParticleSize(int data)
    {
        // Data is clamped into 0 to 15 before scaling: data 6 gives 0.2 + 0.3 × 0.4 = 0.32, data
        // 20 gives 0.5, and negative data gives 0.2.
        int clamped = data < 0 ? 0 : (data > MaxFuelData ? MaxFuelData : data);
        return 0.2f + 0.3f * (clamped / 15f);
    }
}

/// <summary>
/// 客户端篝火<b>粒子复制状态</b>（纯逻辑；禁止引用原版 Subsystem）。
///
/// 按 <b>cell 去重</b>，重复表现收敛；主机<b>不</b>链 SubsystemTerrain，权威粒子不变。
/// </summary>
public sealed class CampfireReplicaState
{
    /// <summary>
    /// Cell to the data value last accepted for it; one entry per cell is what collapses repeated
    /// notifications.
    /// </summary>
    private readonly Dictionary<global::Engine.Point3, int> m_tracked = new Dictionary<global::Engine.Point3, int>();
    /// <summary>
    /// Reused scratch list so each Sweep can snapshot keys without allocating.
    /// </summary>
    private readonly List<global::Engine.Point3> m_sweepKeys = new List<global::Engine.Point3>(CampfirePresentationPolicy.MaxSweepChecksPerRun);
    /// <summary>
    /// Position in the key snapshot where the next Sweep resumes.
    /// </summary>
    private int m_sweepCursor;

    public long Added { get; private set; }
    public long Removed { get; private set; }
    public long Replaced { get; private set; }
    public long DuplicateSuppressed { get; private set; }
    public long CapHits { get; private set; }
    public long StaleSwept { get; private set; }
    public long SweepRuns { get; private set; }
    public long SweepChecks { get; private set; }
    public long SweepSkippedUnreadable { get; private set; }

    public int TrackedCount
    {
        get { return m_tracked.Count; }
    }

    public bool IsTracked(global::Engine.Point3 cell)
    {
        return m_tracked.ContainsKey(cell);
    }

    /// <summary>根据变化后的全局火源值决定篝火粒子动作（篝火 + data&gt;0 才表现）。</summary>
    public CampfirePresentationAction Apply(int value, int x, int y, int z)
    {
        // Cases: not burning and untracked gives None; not burning and tracked gives Remove;
        // burning with the same data gives Keep; burning with new data gives Replace and stores
        // it; untracked and burning gives Add, or Rejected once the cap is reached.
        global::Engine.Point3 cell = new global::Engine.Point3(x, y, z);
        bool burning = CampfirePresentationPolicy.IsBurningValue(value);
        int existingData;
        bool tracked = m_tracked.TryGetValue(cell, out existingData);

        if (!burning)
        {
            if (!tracked)
            {
                return CampfirePresentationAction.None;
            }
            m_tracked.Remove(cell);
            Removed++;
            return CampfirePresentationAction.Remove;
        }

        int data = CampfirePresentationPolicy.DataOf(value);
        if (tracked)
        {
            if (existingData == data)
            {
                DuplicateSuppressed++;
                return CampfirePresentationAction.Keep;
            }
            m_tracked[cell] = data;
            Replaced++;
            return CampfirePresentationAction.Replace;
        }

        // The cap applies only to new cells; Keep and Replace still work on a full table, and a
        // Rejected cell is not remembered, so a later notification can add it once space frees up.
        if (m_tracked.Count >= CampfirePresentationPolicy.MaxTrackedParticles)
        {
            CapHits++;
            return CampfirePresentationAction.Rejected;
        }
        m_tracked[cell] = data;
        Added++;
        return CampfirePresentationAction.Add;
    }

    public bool Forget(global::Engine.Point3 cell)
    {
        // Counts toward Removed like Apply's Remove path, whereas Untrack removes without touching
        // any counter.
        if (!m_tracked.Remove(cell))
        {
            return false;
        }
        Removed++;
        return true;
    }

    /// <summary>静默移除跟踪项（外部 Particle.Remove 由上层调度一次渐隐）。</summary>
    public bool Untrack(global::Engine.Point3 cell)
    {
        return m_tracked.Remove(cell);
    }

    public void ClearTracked()
    {
        // Counters are kept; only the tracked cells and the sweep position reset.
        m_tracked.Clear();
        m_sweepKeys.Clear();
        m_sweepCursor = 0;
    }

    /// <summary>
    /// 单调游标（默认最多每 run 64）复核全局火源值与跟踪表。
    /// 读不到的 cell（返回负值）跳过；仅当值明确不是燃烧的篝火时清陈项。
    /// </summary>
    public void Sweep(global::System.Func<int, int, int, int> readValue, List<global::Engine.Point3> staleCells, int maxChecks = CampfirePresentationPolicy.MaxSweepChecksPerRun)
    {
        if (staleCells == null)
        {
            throw new global::System.ArgumentNullException("staleCells");
        }
        if (readValue == null)
        {
            throw new global::System.ArgumentNullException("readValue");
        }
        SweepRuns++;
        if (m_tracked.Count == 0)
        {
            m_sweepCursor = 0;
            return;
        }
        // A zero or negative maxChecks gives a budget of zero, so the run only counts itself and
        // checks nothing.
        int budget = maxChecks <= 0 ? 0 : maxChecks;
        m_sweepKeys.Clear();
        // Keys are copied first because the loop below removes from m_tracked, and changing a
        // Dictionary while enumerating it throws.
        foreach (global::Engine.Point3 key in m_tracked.Keys)
        {
            m_sweepKeys.Add(key);
        }
        if (m_sweepKeys.Count == 0)
        {
            return;
        }
        // Taken modulo the current key count because entries may have been added or removed since
        // the last run.
        int start = m_sweepCursor % m_sweepKeys.Count;
        int checks = 0;
        for (int offset = 0; offset < m_sweepKeys.Count && checks < budget; offset++)
        {
            global::Engine.Point3 cell = m_sweepKeys[(start + offset) % m_sweepKeys.Count];
            checks++;
            int value = readValue(cell.X, cell.Y, cell.Z);
            if (value < 0)
            {
                SweepSkippedUnreadable++;
                continue;
            }
            if (CampfirePresentationPolicy.IsBurningValue(value))
            {
                continue;
            }
            if (m_tracked.Remove(cell))
            {
                staleCells.Add(cell);
                StaleSwept++;
            }
        }
        SweepChecks += checks;
        // Example: 10 tracked cells, cursor 0, budget 4 checks positions 0 to 3 and sets the
        // cursor to 4; with 3 cells and budget 64 only 3 checks happen and the cursor wraps to 0.
        m_sweepCursor = (start + checks) % m_sweepKeys.Count;
    }

    public string Describe()
    {
        return "campfireParticleAdded=" + Added
            + " campfireParticleRemoved=" + Removed
            + " replaced=" + Replaced
            + " duplicateSuppressed=" + DuplicateSuppressed
            + " capHits=" + CapHits
            + " active=" + m_tracked.Count
            + " campfireStaleSweep=" + StaleSwept
            + " sweepRuns=" + SweepRuns
            + " sweepChecks=" + SweepChecks
            + " sweepUnreadable=" + SweepSkippedUnreadable;
    }
}
