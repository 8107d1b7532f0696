/*
 * Carries one client's terrain verification figures as a plain public data class with no behavior.
 * It mixes long running totals, int per-tick and per-second counts with matching per-tick budgets,
 * a few flags, and lists of chunk keys. Each value is whatever code filling the snapshot assigns,
 * and a new instance starts from zeros, false, an empty reason string and empty lists.
 */
using System.Collections.Generic;
using Engine;
using LanriZo.Net;
using LanriZo.Session;
using GameEntitySystem;
using TemplatesDatabase;

namespace LanriZo.Terrain;

/// <summary>
/// Every field is public and writable, and nothing here checks that counts stay consistent with one
/// another.
/// </summary>
public sealed class TerrainClientSnapshot
{
    public ChunkKey Center;
    /// <summary>
    /// An int, like PlayerSessionRecord.Radius.
    /// </summary>
    public int Radius;
    public long ReportsSent;
    public long Match;
    public long Mismatch;
    public long ResyncApplied;
    public long LeavesFixApplied;
    public long LeavesFixCells;
    public long ResyncVerified;
    public long CellChangesApplied;
    public long Retries;
    public long ReReports;
    public long Abandoned;
    public long TopLayerChecks;
    public long TopLayerMatches;
    public long TopLayerReportsSent;
    public long TopLayerFixesReceived;
    public long TopLayerFixCellsApplied;
    public long TopLayerTrimmedCells;
    public long TopLayerTrimUnavailable;
    public long TopLayerFixEscalations;
    public long TopLayerUnavailable;
    public long TopLayerConvergeUnreported;
    public long StaleHealed;
    public long ReportsDeferredNotStable;
    public long ClientHashZero;
    public long DigestsDeferredNotStable;
    public long VerdictsStaleSkipped;
    /// <summary>
    /// Stored as a pair of milliseconds: the most recent verification time and the largest one
    /// seen.
    /// </summary>
    public long LastVerifyMs;
    public long MaxVerifyMs;
    /// <summary>
    /// Until assigned, this holds the default value of ChannelState.
    /// </summary>
    public ChannelState State;
    public long BytesReceived;
    public int QueuedDigests;
    public int QueuedResyncParts;
    public int QueuedHashRefreshes;
    /// <summary>
    /// Each ThisTick count has a matching BudgetPerTick field (digests, reports, resync, client
    /// chunk messages), so comparing the two shows how much of a tick's budget was used.
    /// </summary>
    public int DigestsThisTick;
    public int ReportsThisTick;
    public int ResyncAppliedThisTick;
    public int DigestBudgetPerTick;
    public int ResyncBudgetPerTick;
    public int HashRefreshBudgetPerTick;
    public int ReportBudgetPerTick;
    public long DigestsComputed;
    public long ReportEntriesSent;
    public long DigestsDroppedUnloaded;
    public long ReportsDroppedUnloaded;
    public long HashRefreshesDroppedUnloaded;
    public long ResyncDroppedUnloaded;
    public long ResyncDecodeFailures;
    public long ReportSendDeferrals;
    public long ReportsDeferredNotReady;
    public int MemoryChunkCount;
    public long ClientChunkFullSetsSent;
    public long ClientChunkMessagesSent;
    public long ClientChunkEntriesSent;
    public long ClientChunkDeltaMessagesSent;
    public int QueuedClientChunkMessages;
    public int ClientChunkMessagesThisTick;
    public int ClientChunkBudgetPerTick;
    public long ClientChunkSendDeferrals;
    public long LastAppliedChangeSequence;
    public long CatchUpTargetSequence;
    public long CatchUpAppliedChanges;
    public long CatchUpMessages;
    /// <summary>
    /// Two independent flags, both false on a new snapshot, so neither flag alone tells whether
    /// catch-up was never started or has finished.
    /// </summary>
    public bool CatchUpActive;
    public bool CatchUpCompleted;
    public long CellChangeBatchesWithoutSequence;
    public long CellChangeSequenceMalformed;
    public long LastDeliveryIndex;
    public long DeliveryGaps;
    public long OutOfOrderChanges;
    public int HeldLiveChanges;
    public long HeldLiveChangesDropped;
    public long CellChangesDroppedNotReady;
    public long CellChangesSkippedNotHeld;
    public long MemoryVerificationsSent;
    public long MemoryVerificationsDeferred;
    public long MemoryVerificationsDroppedUnloaded;
    public long MemoryVerificationsSkipped;
    public int QueuedMemoryVerifications;
    public int MemoryVerificationsThisTick;
    public long ResyncDroppedSuperseded;
    public long ResyncDiscardedSuperseded;
    public long ResyncRefreshedAfterDiscard;
    public long ResyncDeferredNotReady;
    public long ResyncEmptySnapshots;
    public long MismatchRetryExhausted;
    public long MismatchRetrySuppressedVerifications;
    public int MismatchRetryChunks;
    public int MaxMismatchRetryCount;
    public long ConvergedChunks;
    public long DiscardRefreshDeferred;
    public long DiscardRefreshSkipped;
    public long ReportHashesRefreshed;
    public long NotReadyRetriesDeferred;
    public long VerifyRequestsReceived;
    public long VerifyRequestChunks;
    public long VerifyRequestMalformed;
    public long ResidentRequeues;
    public long ResidentRequeuedChunks;
    public int LastResidentRequeueCount;
    public long ResidentRequeueSkipped;
    public long ResidentRequeueDeferred;
    /// <summary>
    /// Starts empty rather than null, so it can be displayed without a null check.
    /// </summary>
    public string LastResidentRequeueReason = string.Empty;
    /// <summary>
    /// A current rate alongside its peak, both int.
    /// </summary>
    public int ReportsPerSecond;
    public int ReportsPerSecondPeak;
    public int MatchPerSecond;
    public int MismatchPerSecond;
    public int ResyncReceivedPerSecond;
    public int ResyncAppliedPerSecond;
    public int MismatchChunkCount;
    public int MismatchRepeatChunkCount;
    public long VerifyNotStarted;
    public long WorldReplaceClearedWork;
    // Loaded chunks bucketed by the last verdict this client received.
    public List<ChunkKey> Loaded = new List<ChunkKey>();
    /// <summary>
    /// Each bucket is its own list, created empty so it is never null on a new snapshot.
    /// </summary>
    public List<ChunkKey> Fresh = new List<ChunkKey>();
    public List<ChunkKey> Stale = new List<ChunkKey>();
    public List<ChunkKey> Unverified = new List<ChunkKey>();
}
