/*
 * Holds the server's per-player terrain sync state and a public snapshot of host-wide counters, as
 * plain data with no logic. PlayerSessionRecord tracks chunk keys in separate hash sets, per-key
 * verdicts and report records, and counters for multi-part client chunk uploads. It keeps two of
 * its keyed dictionaries next to queues of the same key type, with PendingReport and
 * StaleVerdictWatch as their value records. TerrainHostSnapshot exposes a flat set of long totals
 * and int counts, some sharing names and types with members of the record.
 */
using System.Collections.Generic;
using Engine;
using LanriZo.Net;

namespace LanriZo.Terrain;

/// <summary>
/// All members are public and mutable. The collections are readonly references, so callers can
/// clear them but never swap them for new instances.
/// </summary>
internal sealed class PlayerSessionRecord
{
    public string Identity = string.Empty;
    public string StableKey = string.Empty;
    public string DisplayName = string.Empty;
    /// <summary>
    /// Starts at -1 rather than 0, so a fresh record is distinguishable from one that holds client
    /// id 0.
    /// </summary>
    public int CurrentClientId = -1;
    public int Radius;
    /// <summary>
    /// Each chunk key state has its own HashSet, so adding the same key twice stores it once, and
    /// one key may sit in several sets at once.
    /// </summary>
    public readonly System.Collections.Generic.HashSet<ChunkKey> ReportedLoaded = new();
    public readonly System.Collections.Generic.HashSet<ChunkKey> TopLayerSyncPending = new();
    public readonly System.Collections.Generic.HashSet<ChunkKey> TopLayerSyncClients = new();
    public readonly System.Collections.Generic.HashSet<ChunkKey> TopLayerSyncConfirmedClients = new();
    public readonly System.Collections.Generic.HashSet<ChunkKey> ResyncAwaitingConfirmation = new();
    public readonly System.Collections.Generic.HashSet<ChunkKey> FootprintVerified = new();
    public readonly System.Collections.Generic.HashSet<ChunkKey> FootprintPendingConfirmation = new();
    public readonly System.Collections.Generic.HashSet<ChunkKey> DigestJobs = new();
    public readonly System.Collections.Generic.HashSet<ChunkKey> MemoryChunks = new();
    /// <summary>
    /// Defaults to -1 like CurrentClientId. The part indices and buffered keys are sets, so a
    /// repeated part index or key is counted once.
    /// </summary>
    public int ClientChunkFullSetId = -1;
    public readonly System.Collections.Generic.HashSet<int> ClientChunkFullParts = new();
    public readonly System.Collections.Generic.HashSet<ChunkKey> ClientChunkFullBuffer = new();
    /// <summary>
    /// These totals are long, so they keep growing without the overflow risk of an int over a long
    /// session.
    /// </summary>
    public long ClientChunkFullSets;
    public long ClientChunkDeltaMessages;
    public long ClientChunkRejects;
    public int ClientChunkFullExpectedParts;
    /// <summary>
    /// One byte per chunk key; assigning a new verdict for a key replaces the old one.
    /// </summary>
    public readonly System.Collections.Generic.Dictionary<ChunkKey, byte> Verdicts = new();
    /// <summary>
    /// A queue neither removes duplicates nor shrinks when a dictionary entry is removed, so
    /// PendingScan can hold keys no longer in Pending. PendingReports counts only the dictionary.
    /// </summary>
    public readonly System.Collections.Generic.Dictionary<ChunkKey, PendingReport> Pending = new();
    public readonly System.Collections.Generic.Queue<ChunkKey> PendingScan = new();
    /// <summary>
    /// StaleVerdicts and StaleVerdictScan pair up the same way as Pending and PendingScan, and
    /// PendingStaleVerdicts reads only the dictionary count.
    /// </summary>
    public readonly System.Collections.Generic.Dictionary<ChunkKey, StaleVerdictWatch> StaleVerdicts = new();
    public readonly System.Collections.Generic.Queue<ChunkKey> StaleVerdictScan = new();
    public readonly System.Collections.Generic.Dictionary<ChunkKey, int> TopLayerFixAttempts = new();

    /// <summary>
    /// Computed on each read, so the value always matches the current dictionary size.
    /// </summary>
    public int PendingStaleVerdicts => StaleVerdicts.Count;
    /// <summary>
    /// True exactly when Identity is the empty string, which is its initial value.
    /// </summary>
    public bool Degraded => Identity.Length == 0;
    public int PendingReports => Pending.Count;
}

/// <summary>
/// Stores a client-supplied key, hashes, change sequence, purpose and revision, plus the
/// wait-tracking fields below.
/// </summary>
internal sealed class PendingReport
{
    public ChunkKey Key;
    public uint ClientHash;
    public uint ClientTopHeightHash;
    public uint ClientTopBlockHash;
    public long ClientChangeSequence;
    public uint Purpose;
    public int Revision;

    // How long this report has been waiting unanswered, and whether the
    // stall has already been logged for it.
    public long FirstSeenMs;
    public bool StalledLogged;
}

/// <summary>
/// All times are long millisecond values. LastReason starts empty and never null.
/// </summary>
internal sealed class StaleVerdictWatch
{
    public ChunkKey Key;
    public long FirstSeenMs;
    public long NextRequestMs;
    public int Requests;
    public long LastRequestMs;
    public long LastLogMs;
    public string LastReason = string.Empty;
}

/// <summary>
/// Lists start empty through collection expressions, so a new snapshot never exposes null lists.
/// </summary>
public sealed class TerrainHostSnapshot
{
    public List<ClientView> Clients = [];
    public List<ChunkKey> Interest = [];
    public List<ChunkKey> Loaded = [];
    public long DigestReports;
    public long ResyncBytes;
    public long ResyncRuns;
    public long ResyncExpandedCells;
    public long ResyncDiagnosticBytes;
    public double ResyncEncodeMs;
    public long ResyncCoalesced;
    public long TopLayerFixFromMismatch;
    public long TopLayerFixesSent;
    public long LeavesMarked;
    public long LeavesMarkedUnroutable;
    public long LeavesOnlyJobs;
    public long LeavesOnlyRuns;
    public long LeavesOnlyBytes;
    public long LeavesZeroRunFallback;
    public long LeavesRecalcDeferred;
    public long LeavesTopLayerSkipped;
    public long LeavesFixSendFailures;
    public long LeavesPendingMarks;
    public long TopLayerFixSendFailures;
    public long TopLayerFixAttemptExceeded;
    public long TopLayerFixSkippedNotTopLayer;
    public long ClientHashZeroVerdicts;
    public long TopLayerFixSkippedNoClientHash;
    public long ResyncEmptySkipped;
    public long CellChangesBroadcast;
    public long CellChangesDeliveryFailed;
    /// <summary>
    /// An int, matching the type of PlayerSessionRecord.PendingReports.
    /// </summary>
    public int PendingReports;
    public int PendingMarks;
    public int PendingClients;
    public long OnDemandLoadRequests;
    public long OnDemandLoadChunks;
    public long OnDemandLoadServed;
    public long OnDemandLoadTimeouts;
    public long OnDemandLoadRejected;
    public long OnDemandLoadRejectedCap;
    public long OnDemandLoadRejectedCooldown;
    public long OnDemandLoadRejectedEngine;
    public long OnDemandLoadReleased;
    public int PendingOnDemand;
    public int OnDemandQueued;
    public int OnDemandActive;
    public int OnDemandHeld;
    public long OnDemandHeldReleasedUnderPressure;
    public long OnDemandDeferred;
    public long OnDemandReportsDropped;
    public long OnDemandReportsTimedOut;
    public int MemoryChunkCount;
    /// <summary>
    /// These three share names and the long type with the matching PlayerSessionRecord counters.
    /// </summary>
    public long ClientChunkFullSets;
    public long ClientChunkDeltaMessages;
    public long ClientChunkRejects;
    public long ChangeSequence;
    public int ChangeJournalCount;
    public long ChangeJournalOldestSequence;
    public long ChangeJournalEvictions;
    public long IdentityTakeovers;
    public long RejoinAccepted;
    public long RejoinRejected;
    public long CatchUpRejected;
    public long CatchUpRounds;
    public long CatchUpChangesSent;
    public int CatchUpActive;
    public long CatchUpSendDeferrals;
    public long CatchUpAckTimeouts;
    public long CellChangesMemoryRecipients;
    public long CellChangesMemoryOnly;
    public long CellChangesOutsideWindow;
    public long CellChangeDeferrals;
    public long CellChangeRepairs;
    public long CellChangeRepairDeferrals;
    public long CellChangeRepairUnavailable;
    public long OwedSnapshotsQueued;
    public long OwedSnapshotsSkippedNoContent;
    public long VerifyRequestsSent;
    public long VerifyRequestSendFailures;
    public long StaleVerdictRefreshRequested;
    public long StaleVerdictRefreshed;
    public long StaleVerdictCleared;
    public long StaleVerdictRefreshDeferred;
    /// <summary>
    /// Shares its name and int type with PlayerSessionRecord.PendingStaleVerdicts.
    /// </summary>
    public int PendingStaleVerdicts;

}
