/*
 * Contracts through which chunk synchronization reads and writes the terrain world. ITerrainWorld
 * covers presence checks, per-cell reads through a ChunkCellSource delegate, batched cell edits,
 * single-chunk load requests and chunk enumeration. The smaller interfaces add packed reads, raw
 * and top-layer writes, and cell restore. TryRequestSingleChunkLoad pairs with
 * ReleaseSingleChunkLoad for the same key.
 */
using System.Collections.Generic;
using Engine;

namespace LanriZo.Terrain
{
    /// <summary>The terrain world as seen by chunk synchronization.</summary>
    public interface ITerrainWorld
    {
        bool HasContents(ChunkKey key);

        ChunkCellSource GetCellSource(ChunkKey key);

        void ApplyCells(ChunkKey key, IReadOnlyList<CellEdit> edits);

        /// <summary>Requests a single chunk load; false means the caller waits.</summary>
        bool TryRequestSingleChunkLoad(ChunkKey key, out string reason);

        /// <summary>Releases an earlier request.</summary>
        void ReleaseSingleChunkLoad(ChunkKey key);

        IEnumerable<ChunkKey> MemoryChunks { get; }

        IEnumerable<ChunkKey> LoadedChunks { get; }
    }

    public interface IPackedTerrainWorld
    {
        /// <summary>
        /// Returns a delegate that maps an index to one packed int, instead of mapping x, y, z to
        /// contents and data.
        /// </summary>
        ChunkPackedValueSource GetPackedCellSource(ChunkKey key);
    }

    public interface IRawCellTerrainWriter
    {
        int SetCellsRaw(ChunkKey key, IReadOnlyList<CellEdit> edits);
    }

    public interface ITopLayerTerrainWorld
    {
        bool TryGetChunkArrays(ChunkKey key, out int[] cells, out int[] shafts);
    }

    public interface ITopLayerTrimTerrainWriter
    {
        int ApplyTopLayerWithTrim(ChunkKey key, IReadOnlyList<CellEdit> cells);
    }

    public interface IClientMovingBlockWatchHost
    {
        int ReadCell(Point3 cell);

        bool RestoreCell(Point3 cell, int value);

        void NoteBaseWriteAttempt(string source, int count);
    }
}
