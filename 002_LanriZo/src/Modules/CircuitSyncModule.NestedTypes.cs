/*
 * Declares the private data shapes of the circuit sync module. PeerState groups per-peer
 * bookkeeping: chunk sets, per-chunk dictionaries and tables keyed by ulong ids. PeerSyncScope
 * pairs a client id with its PeerState and a chunk list, and PendingHostOperation holds one
 * request, its event and flags about its progress. The immutable boundary structs each carry a
 * step, terrain sequence, topology generation, committed event sequence and timeline generation,
 * and SnapshotBoundary wraps a HashBoundary with a chunk, a full flag and an optional
 * SnapshotReason.
 */
using System;
using System.Collections.Generic;
using Engine;
using Engine.Serialization;
using Google.Protobuf;
using LanriZo.Net;
using System.Collections.Concurrent;
using LanriZo.Terrain;
using LanriZo.Protocol.Circuit;

namespace LanriZo.Modules;

public sealed partial class CircuitSyncModule : IMultiplayerModule
{
    private sealed partial class PeerState
    {
        /// <summary>
        /// Every field is readonly, so each collection is created once per PeerState and can only
        /// be changed in place; emptying one means calling Clear, not assigning a new collection.
        /// </summary>
        public readonly HashSet<ChunkKey> PendingScopeTerrainChunks = new();
        public readonly HashSet<ChunkKey> CircuitScope = new();
        public readonly HashSet<ulong> PendingOperationIds = new();
        public readonly HashSet<ChunkKey> PauseBarrierChunks = new();
        public readonly HashSet<ChunkKey> PauseBarrierApplied = new();
        public readonly Dictionary<ulong, ChunkKey> PauseBarrierSnapshots = new();
        public readonly Dictionary<ulong, long> PauseBarrierSnapshotTimes = new();
        public readonly HashSet<ChunkKey> NeedsFullSnapshot = new();
        /// <summary>
        /// Shares its ChunkKey keys with NeedsFullSnapshot. A HashSet ignores a duplicate add, but
        /// on this dictionary the indexer overwrites an earlier reason and Add throws on a
        /// duplicate.
        /// </summary>
        public readonly Dictionary<ChunkKey, SnapshotReason> NeedsFullSnapshotReasons = new();
        /// <summary>
        /// Maps a chunk to string keys to byte arrays. Arrays are reference types, so a stored
        /// array is the caller's own object unless it was copied first.
        /// </summary>
        public readonly Dictionary<ChunkKey, Dictionary<string, byte[]>> LastStates = new();
        public readonly Dictionary<ChunkKey, Dictionary<string, uint>> LastElementTypes = new();
        public readonly HashSet<ChunkKey> RepairRequests = new();
        public readonly Dictionary<ChunkKey, SnapshotReason> RepairRequestReasons = new();
        public readonly Dictionary<ulong, CircuitOperationResult> OperationResults = new();
        /// <summary>
        /// A Dictionary does not promise any enumeration order, so a queue like this is what can
        /// keep the ulong ids of OperationResults in first-in order.
        /// </summary>
        public readonly Queue<ulong> OperationResultOrder = new();
        public readonly Queue<long> OperationTimes = new();
        public readonly Dictionary<ulong, SnapshotBoundary> SnapshotBoundaries = new();
    }
    private sealed class PeerSyncScope
    {
        public int ClientId;
        /// <summary>
        /// null! only silences nullable warnings; Peer stays null until it is assigned after
        /// construction.
        /// </summary>
        public PeerState Peer = null!;
        /// <summary>
        /// The capacity of 64 only preallocates storage: the list starts empty and still grows past
        /// 64 chunks.
        /// </summary>
        public readonly List<ChunkKey> Chunks = new(64);
    }
    private sealed class PendingHostOperation
    {
        public int ClientId;
        public int HostStep;
        public long TerrainSequenceBeforeApply;
        public int AuthoritativeCellValue;
        public bool HostUseExecuted;
        public bool WaitingForTerrainPublication;
        /// <summary>
        /// Like Event below, this is null until assigned; the null! initializer gives no value.
        /// </summary>
        public CircuitEventRequest Request = null!;
        public BlockUseRequestData UseRequest = default;
        public CircuitEvent Event = null!;
    }
    private readonly struct SnapshotBoundary
    {
        /// <summary>
        /// As a readonly struct, its values are fixed here and cannot change afterwards; copies are
        /// independent.
        /// </summary>
        public SnapshotBoundary(ChunkKey chunk, HashBoundary boundary, bool full, uint chunkCommittedEventSequence, SnapshotReason? reason, int stateCount)
        {
            Chunk = chunk;
            Boundary = boundary;
            Full = full;
            ChunkCommittedEventSequence = chunkCommittedEventSequence;
            Reason = reason;
            StateCount = stateCount;
        }

        public ChunkKey Chunk { get; }
        public HashBoundary Boundary { get; }
        public bool Full { get; }
        public uint ChunkCommittedEventSequence { get; }
        public SnapshotReason? Reason { get; }
        public int StateCount { get; }
    }
    private readonly struct HashBoundary
    {
        public HashBoundary(int step, long terrainSequence, long topologyGeneration, uint committedEventSequence, int timelineGeneration, uint hash)
        {
            Step = step;
            TerrainSequence = terrainSequence;
            TopologyGeneration = topologyGeneration;
            CommittedEventSequence = committedEventSequence;
            TimelineGeneration = timelineGeneration;
            Hash = hash;
        }

        public int Step { get; }
        public long TerrainSequence { get; }
        public long TopologyGeneration { get; }
        public uint CommittedEventSequence { get; }
        public int TimelineGeneration { get; }
        public uint Hash { get; }
    }
    private readonly struct AppliedBoundary : IEquatable<AppliedBoundary>
    {
        public AppliedBoundary(int step, long terrainSequence, long topologyGeneration, int committedEventSequence, int timelineGeneration)
        {
            Step = step;
            TerrainSequence = terrainSequence;
            TopologyGeneration = topologyGeneration;
            CommittedEventSequence = committedEventSequence;
            TimelineGeneration = timelineGeneration;
        }

        public int Step { get; }
        public long TerrainSequence { get; }
        public long TopologyGeneration { get; }
        /// <summary>
        /// This is an int here, while HashBoundary holds a uint. Moving a value between them needs
        /// an explicit cast, and uint values above int.MaxValue wrap to negative under an unchecked
        /// cast.
        /// </summary>
        public int CommittedEventSequence { get; }
        public int TimelineGeneration { get; }

        /// <summary>
        /// Compares all five fields. GetHashCode combines the same five, so equal values hash alike
        /// and the struct works as a dictionary or set key.
        /// </summary>
        public bool Equals(AppliedBoundary other)
            => Step == other.Step
               && TerrainSequence == other.TerrainSequence
               && CommittedEventSequence == other.CommittedEventSequence
               && TimelineGeneration == other.TimelineGeneration
               && TopologyGeneration == other.TopologyGeneration;

        public override bool Equals(object? obj) => obj is AppliedBoundary other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Step, TerrainSequence, TopologyGeneration, CommittedEventSequence, TimelineGeneration);
    }
    /// <summary>
    /// Backed by byte, with implicit values from 0 for InitialScope to 7 for SendFailureRecovery.
    /// Inserting or reordering members shifts these numbers wherever the numeric value is kept.
    /// </summary>
    private enum SnapshotReason : byte
    {
        InitialScope,
        HashMismatch,
        RepairAckMismatch,
        ClientRequest,
        NeedsFullRecovery,
        PauseBarrier,
        TopologyChange,
        SendFailureRecovery,
    }
    /// <summary>
    /// This struct is mutable, so assigning or passing it copies all three fields, and changing a
    /// copy leaves the original unchanged.
    /// </summary>
    private struct SnapshotVersion
    {
        public int TimelineGeneration;
        public int HostStep;
        public ulong SnapshotId;
    }
}
