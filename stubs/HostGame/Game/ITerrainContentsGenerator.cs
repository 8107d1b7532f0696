// Stand-in for the host game's terrain generator interface (what SubsystemTerrain.TerrainContentsGenerator is typed as).
using Engine;

namespace Game;

public interface ITerrainContentsGenerator
{
    /// <summary>Highest water cell of the sea.</summary>
    int OceanLevel { get; }

    /// <summary>Fills a chunk's cells and its columns' temperature, humidity and top height.</summary>
    void GenerateChunkContents(TerrainChunk chunk);

    /// <summary>A spawn point on dry land.</summary>
    Vector3 FindCoarseSpawnPosition();
}
