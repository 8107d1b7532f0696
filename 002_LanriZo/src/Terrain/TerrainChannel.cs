/*
 * Contracts for sending terrain payloads and measuring resync. ITerrainChannel reports one of
 * three states and raises StateChanged. ITerrainResyncDiagnosticWorld applies resync cells and
 * completes a chunk with a changed flag, and both calls record into a diagnostic window. The
 * sample struct holds that window's totals.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Terrain
{
    public enum TerrainChannelState : byte
    {
        Connected = 0,
        Backpressured = 1,
        Failed = 2,
    }

    /// <summary>Transport for terrain payloads to a client.</summary>
    public interface ITerrainChannel
    {
        TerrainChannelState State { get; }

        /// <summary>
        /// The length travels separately from the array, so the buffer may be longer than the
        /// payload it carries.
        /// </summary>
        bool TrySend(int clientId, byte[] payload, int length);

        event Action<int, TerrainChannelState> StateChanged;
    }

    public interface ITerrainResyncDiagnosticWorld
    {
        int ApplyResyncCells(ChunkKey key, IReadOnlyList<CellEdit> edits, TerrainResyncDiagnosticWindow diagnostics);

        void CompleteResyncChunk(ChunkKey key, bool changed, TerrainResyncDiagnosticWindow diagnostics);
    }

    /// <summary>Counters and timings gathered over one resync diagnostic window.</summary>
    public struct TerrainResyncDiagnosticSample
    {
        public ulong RequestId;
        public uint WindowMs;
        public ulong ShardBytes;
        public ulong RleRuns;
        public ulong ExpandedCells;
        /// <summary>
        /// Fields ending in Ms are doubles, apart from the uint WindowMs, and every other field is
        /// a ulong.
        /// </summary>
        public double DecodeMs;
        public double ApplyMs;
        public double CircuitCallbackMs;
        public double FinalDigestMs;
        public ulong AppliedParts;
        public ulong NoPendingSixFaceRollbacks;
        public double NoPendingSixFaceRollbackMs;
        public ulong ChunkLoadEvents;
        public ulong ChunkUnloadEvents;
        public ulong HashChecks;
        public ulong HashMatches;
        public ulong HashMismatches;
        public double HashMs;
        public double HashMaxMs;
        public ulong ResyncChangedCells;
        public ulong ResyncUnchangedCells;
        public ulong TerrainInvalidations;
    }
}
