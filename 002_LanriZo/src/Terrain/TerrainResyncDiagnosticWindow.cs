/*
 * Collects resync timing and volume counters over one bounded window. Begin resets every counter
 * and sets a deadline, and each Record method adds only while IsActive. TryTake returns a sample
 * once the deadline has passed, then disarms the window until the next Begin. Elapsed values are
 * Stopwatch ticks, turned into milliseconds when the sample is taken, and negative inputs count as
 * zero.
 */
using System;
using System.Diagnostics;

namespace LanriZo.Terrain;

public sealed class TerrainResyncDiagnosticWindow
{
    /// <summary>
    /// Begin refuses zero, so a sample carries the nonzero id of the request that opened it.
    /// </summary>
    private ulong m_requestId;
    private uint m_windowMs;
    /// <summary>
    /// Deadline in milliseconds; 0 means no window is armed.
    /// </summary>
    private long m_untilMs;
    private long m_shardBytes;
    private long m_rleRuns;
    private long m_expandedCells;
    private long m_appliedParts;
    private long m_noPendingSixFaceRollbacks;
    /// <summary>
    /// This field and the other *Ticks fields hold Stopwatch ticks.
    /// </summary>
    private long m_decodeTicks;
    private long m_applyTicks;
    private long m_circuitCallbackTicks;
    private long m_finalDigestTicks;
    private long m_noPendingSixFaceRollbackTicks;
    private long m_hashChecks;
    private long m_hashMatches;
    private long m_hashMismatches;
    private long m_hashTicks;
    private long m_hashMaxTicks;
    private long m_chunkLoadEvents;
    private long m_chunkUnloadEvents;
    private long m_resyncChangedCells;
    private long m_resyncUnchangedCells;
    private long m_terrainInvalidations;

    /// <summary>
    /// IsActive reads Environment.TickCount64 itself, while TryTake compares against the nowMs its
    /// caller passes; both check against the deadline built from Begin's nowMs.
    /// </summary>
    public bool IsActive => m_untilMs != 0 && Environment.TickCount64 < m_untilMs;

    public void Begin(ulong requestId, uint windowMs, long nowMs)
    {
        if (requestId == 0) throw new ArgumentOutOfRangeException(nameof(requestId));
        // The window must be 1..10000 ms; the checked add throws OverflowException instead of
        // wrapping if nowMs is near long.MaxValue.
        if (windowMs == 0 || windowMs > 10000) throw new ArgumentOutOfRangeException(nameof(windowMs), "Diagnostic window must be 1..10000 ms.");
        m_requestId = requestId; m_windowMs = windowMs; m_untilMs = checked(nowMs + windowMs);
        // Calling Begin during a live window restarts it and drops what was counted so far.
        m_shardBytes = m_rleRuns = m_expandedCells = m_appliedParts = 0;
        m_noPendingSixFaceRollbacks = 0;
        m_decodeTicks = m_applyTicks = m_circuitCallbackTicks = 0;
        m_finalDigestTicks = m_noPendingSixFaceRollbackTicks = 0;
        m_hashChecks = m_hashMatches = m_hashMismatches = 0;
        m_hashTicks = m_hashMaxTicks = 0;
        m_chunkLoadEvents = m_chunkUnloadEvents = 0;
        m_resyncChangedCells = m_resyncUnchangedCells = m_terrainInvalidations = 0;
    }

    public void RecordChunkLoaded() { if (IsActive) m_chunkLoadEvents++; }
    public void RecordChunkUnloaded() { if (IsActive) m_chunkUnloadEvents++; }

    public void RecordHash(long elapsedTicks)
    {
        if (!IsActive) return;
        // Negative time is clamped first, so it cannot lower the total or the maximum.
        elapsedTicks = Math.Max(0, elapsedTicks);
        m_hashChecks++;
        m_hashTicks += elapsedTicks;
        if (elapsedTicks > m_hashMaxTicks) m_hashMaxTicks = elapsedTicks;
    }

    public void RecordHashVerdict(DigestVerdict verdict)
    {
        if (!IsActive) return;
        // Verdicts other than Match and Mismatch are ignored.
        if (verdict == DigestVerdict.Match) m_hashMatches++;
        else if (verdict == DigestVerdict.Mismatch) m_hashMismatches++;
    }

    public void RecordResyncCell(bool changed)
    {
        if (!IsActive) return;
        if (changed) m_resyncChangedCells++;
        else m_resyncUnchangedCells++;
    }

    public void RecordTerrainInvalidation() { if (IsActive) m_terrainInvalidations++; }

    public void RecordDecode(int bytes, int runs, int cells, long elapsedTicks)
    {
        if (!IsActive) return;
        m_shardBytes += Math.Max(0, bytes);
        m_rleRuns += Math.Max(0, runs);
        m_expandedCells += Math.Max(0, cells);
        m_decodeTicks += Math.Max(0, elapsedTicks);
    }

    public void RecordAppliedPart() { if (IsActive) m_appliedParts++; }
    public void RecordApplyCell(long elapsedTicks) { if (IsActive) m_applyTicks += Math.Max(0, elapsedTicks); }
    public void RecordCircuitCallback(long elapsedTicks) { if (IsActive) m_circuitCallbackTicks += Math.Max(0, elapsedTicks); }
    public void RecordFinalDigest(long elapsedTicks) { if (IsActive) m_finalDigestTicks += Math.Max(0, elapsedTicks); }

    public void RecordNoPendingSixFaceRollback(long elapsedTicks)
    {
        if (!IsActive) return;
        m_noPendingSixFaceRollbacks++;
        m_noPendingSixFaceRollbackTicks += Math.Max(0, elapsedTicks);
    }

    /// <summary>
    /// Returns false while the window is still running or when nothing is armed; after a window
    /// ends, its counters stay frozen until this is called.
    /// </summary>
    public bool TryTake(long nowMs, out TerrainResyncDiagnosticSample sample)
    {
        sample = default;
        // Between the deadline and TryTake, IsActive is already false, so late Record calls are
        // dropped.
        if (m_untilMs == 0 || nowMs < m_untilMs) return false;
        sample = new TerrainResyncDiagnosticSample
        {
            RequestId = m_requestId, WindowMs = m_windowMs,
            ShardBytes = (ulong)Math.Max(0, m_shardBytes), RleRuns = (ulong)Math.Max(0, m_rleRuns),
            ExpandedCells = (ulong)Math.Max(0, m_expandedCells), DecodeMs = ToMilliseconds(m_decodeTicks),
            ApplyMs = ToMilliseconds(m_applyTicks), CircuitCallbackMs = ToMilliseconds(m_circuitCallbackTicks),
            FinalDigestMs = ToMilliseconds(m_finalDigestTicks), AppliedParts = (ulong)Math.Max(0, m_appliedParts),
            NoPendingSixFaceRollbacks = (ulong)Math.Max(0, m_noPendingSixFaceRollbacks),
            NoPendingSixFaceRollbackMs = ToMilliseconds(m_noPendingSixFaceRollbackTicks),
            ChunkLoadEvents = (ulong)Math.Max(0, m_chunkLoadEvents),
            ChunkUnloadEvents = (ulong)Math.Max(0, m_chunkUnloadEvents),
            HashChecks = (ulong)Math.Max(0, m_hashChecks), HashMatches = (ulong)Math.Max(0, m_hashMatches),
            HashMismatches = (ulong)Math.Max(0, m_hashMismatches), HashMs = ToMilliseconds(m_hashTicks),
            HashMaxMs = ToMilliseconds(m_hashMaxTicks),
            ResyncChangedCells = (ulong)Math.Max(0, m_resyncChangedCells),
            ResyncUnchangedCells = (ulong)Math.Max(0, m_resyncUnchangedCells),
            TerrainInvalidations = (ulong)Math.Max(0, m_terrainInvalidations),
        };
        // Disarming makes a second TryTake return false until Begin runs again.
        m_untilMs = 0;
        return true;
    }

    /// <summary>
    /// Example: 5,000,000 ticks at a frequency of 10,000,000 per second gives 500 ms.
    /// </summary>
    private static double ToMilliseconds(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
}
