/*
 * Mutable per-client record of terrain sync state: identity, the chunk window being tracked, and
 * running counters of digest results, resync traffic and client chunk messages; it has no
 * behaviour of its own.
 */
using System.Collections.Generic;
using Engine;
using LanriZo.Net;

namespace LanriZo.Terrain;

public sealed class ClientView
{
    public int Id;
    public string Name = string.Empty;
    public string StableKey = string.Empty;
    public int CurrentClientId = -1;
    public ClientKind Kind;
    public ChunkKey Center;
    public int Radius;
    public int WindowChunks;
    public int Tracked;
    public int PendingParts;
    public long Match;
    public long Mismatch;
    public long NotReady;
    public long ResyncPartsSent;
    public long ResyncCoalesced;
    public long ResyncEmptySkipped;
    public long CellChangesSent;
    public ChannelState State;
    public int PendingReports;
    /// <summary>
    /// These are readonly references, so callers change the lists in place and cannot swap them.
    /// </summary>
    public readonly List<ChunkKey> ReportedLoaded = new List<ChunkKey>();
    public readonly List<ChunkKey> MemoryChunks = new List<ChunkKey>();
    public long ClientChunkFullSets;
    public long ClientChunkDeltaMessages;
    public long ClientChunkRejects;
}
