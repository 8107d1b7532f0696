/*
 * Wraps the moving-blocks update. On a client whose terrain is loaded and is a SuSubsystemTerrain,
 * it gathers the piston and collapsing-block sets with their position and offset bounds, opens a
 * write guard over them, runs base.Update and closes the guard in finally. In every other case
 * base runs unchanged. Sets the guard could not snapshot are counted and reported at most once per
 * GuardProblemLogMs of real time.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using LanriZo.Terrain;

namespace LanriZo.Engine;

/// <summary>
/// 活塞 / 塌落方块子系统外壳。客户端上（terrain 已就绪且是 <see cref="SuSubsystemTerrain"/>）时，
/// 在 base.Update 前按当前移动组（活塞 / 塌落方块）的几何宣告写格防护窗口
/// （<see cref="ClientMovingBlockWriteGuard.Begin"/>），base.Update 结束后在 finally 中关闭；
/// 非客户端、terrain 未就绪或类型不匹配时 base 原样执行。
/// </summary>
public sealed class SuSubsystemMovingBlocks : SubsystemMovingBlocks, IUpdateable
{
    /// <summary>
    /// Milliseconds of real time between two guard-problem warnings.
    /// </summary>
    private const long GuardProblemLogMs = 10000;
    private SubsystemTerrain m_terrain;
    private readonly ClientMovingBlockWriteGuard m_clientWriteGuard = new();
    private readonly List<ClientMovingBlockSetRef> m_guardSets = new(4);
    private long m_lastGuardProblemLogMs;
    private long m_guardSkippedTotal;
    private bool m_missingShellLogged;

    void IUpdateable.Update(float dt)
    {
        // The terrain is cached after the first successful lookup. A null result is looked up
        // again on the next update, because ?? re-evaluates.
        var terrain = m_terrain ?? (m_terrain = Project?.FindSubsystem<SubsystemTerrain>(throwOnError: false));
        if (!ReplicaGates.IsClient(terrain) || terrain.Terrain == null)
        {
            base.Update(dt);
            return;
        }
        if (terrain is not SuSubsystemTerrain shell)
        {
            // The missing-shell error is logged once per instance, not every frame.
            if (!m_missingShellLogged)
            {
                m_missingShellLogged = true;
                Log.Error("[ZalneRex] movingBlocks: SubsystemTerrain 不是 SuSubsystemTerrain → 客户端移动组 base 写格防护窗口不可用（明确失败；活塞/塌落外壳的事件摘除仍在生效）");
            }
            base.Update(dt);
            return;
        }

        // 按收到 dt 时的移动组几何宣告防护窗口，base.Update 结束后关闭。
        BeginClientWriteGuard(shell);
        // The finally block makes End run even if base.Update throws, so the window opened by
        // Begin is always closed for this frame.
        try { base.Update(dt); }
        finally { m_clientWriteGuard.End(shell); }
    }

    private void BeginClientWriteGuard(SuSubsystemTerrain shell)
    {
        // The list is reused across frames and cleared, so only this frame's sets are passed to
        // Begin.
        m_guardSets.Clear();
        var fromMovingBlockSets = MovingBlockSets;
        for (var i = 0; i < fromMovingBlockSets.Count; i++)
        {
            var source = fromMovingBlockSets[i];
            if (source == null) continue;
            string kind;
            // Ids are compared ordinally. Sets with any other id get no guard.
            if (string.Equals(source.Id, "Piston", StringComparison.Ordinal)) kind = "piston";
            else if (string.Equals(source.Id, "CollapsingBlock", StringComparison.Ordinal)) kind = "collapsing";
            else continue;
            var blocks = source.Blocks;
            if (blocks.Count == 0) continue;
            // The bounds are taken relative to source.Position. For example, offsets (0,0,0),
            // (0,1,0) and (0,2,-1) give min (0,0,-1) and max (0,2,0).
            var min = blocks[0].Offset; var max = min;
            for (var j = 1; j < blocks.Count; j++)
            {
                var o = blocks[j].Offset;
                min = Point3.Min(min, o); max = Point3.Max(max, o);
            }
            m_guardSets.Add(new ClientMovingBlockSetRef(kind, source.Position, min, max));
        }
        // With no qualifying sets, Begin is skipped and no skip count is read.
        if (m_guardSets.Count == 0) return;
        m_clientWriteGuard.Begin(m_guardSets, shell);
        if (m_clientWriteGuard.LastSkippedSets <= 0) return;
        m_guardSkippedTotal += m_clientWriteGuard.LastSkippedSets;
        NoteGuardProblem($"移动组几何超出防护窗口上限 → {m_clientWriteGuard.LastSkippedSets} 条未快照（累计 {m_guardSkippedTotal}；这些集合的 base 写格未被窗口兜底，事件摘除仍然是主防线）");
    }

    private void NoteGuardProblem(string message)
    {
        var now = (long)(Time.RealTime * 1000);
        // Zero means nothing has been logged yet. For example, after a log at 5000 ms, a problem
        // at 12000 ms is suppressed (7000 < 10000), while one at 15000 ms is logged.
        if (m_lastGuardProblemLogMs != 0 && now - m_lastGuardProblemLogMs < GuardProblemLogMs) return;
        m_lastGuardProblemLogMs = now;
        ModLog.Warn($"[ZalneRex] movingBlocks: {message}");
    }
}
