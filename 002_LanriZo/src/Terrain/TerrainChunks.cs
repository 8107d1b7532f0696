/*
 * Shared terrain-sync types: two cell-reading delegates, enums for catch-up stage, digest verdict,
 * digest work and map view, and a stability query on digest readiness.
 */
using Engine;

namespace LanriZo.Terrain
{
    public delegate void ChunkCellSource(int x, int y, int z, out int contents, out int data);

    public delegate int ChunkPackedValueSource(int index);

    public enum CatchUpStage : byte
    {
        Request = 0,
        Begin = 1,
        Barrier = 2,
        Rejected = 3,
        Applied = 4,
    }

    public enum DigestVerdict : byte
    {
        NotReady = 0,
        Match = 1,
        Mismatch = 2,
    }

    public enum DigestWorkKind : byte
    {
        TopLayerInitial = 0,
        TopLayerConfirmation = 1,
        FullFinal = 2,
        FullExplicit = 3,
        TopLayerRefresh = 4,
    }

    public enum LiveMapView : byte
    {
        Window = 0,
        All = 1,
    }

    public interface IChunkStabilityWorld
    {
        bool IsStableForDigest(ChunkKey key, out string reason);

        /// <summary>
        /// Returns the engine stage as a plain int, not as ChunkContentStage.
        /// </summary>
        int EngineStageOf(ChunkKey key);
    }
}
