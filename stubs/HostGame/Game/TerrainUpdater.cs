// Stand-in for the host game's TerrainUpdater (members the mods call): keeps the chunks around each update location (and each player) generated and valid.
using Engine;

namespace Game;

public class TerrainUpdater
{
    /// <summary>Chunks within this many cells of a player are kept loaded.</summary>
    public const float DefaultDistance = 48f;

    private readonly SubsystemTerrain m_subsystemTerrain;
    /// <summary>An update location: its centre and how far around it chunks are kept.</summary>
    public class UpdateLocation
    {
        public Vector2 Center;
        public float VisibilityDistance;
        public float ContentDistance;
    }

    /// <summary>The update locations by index (read by name by the mods).</summary>
    public class UpdateParameters
    {
        public Dictionary<int, UpdateLocation> Locations = new();
    }

    private readonly UpdateParameters m_updateParameters = new();

    public TerrainUpdater(SubsystemTerrain subsystemTerrain)
    {
        m_subsystemTerrain = subsystemTerrain;
    }

    /// <summary>Raised when a chunk has been generated (and the world's changes applied to it).</summary>
    public event Action<TerrainChunk>? ChunkInitialized;

    public void SetUpdateLocation(int locationIndex, Vector2 center, float visibilityDistance, float contentDistance) =>
        m_updateParameters.Locations[locationIndex] = new UpdateLocation { Center = center, VisibilityDistance = visibilityDistance, ContentDistance = contentDistance };

    public void RemoveUpdateLocation(int locationIndex) => m_updateParameters.Locations.Remove(locationIndex);

    /// <summary>Lowers the state of the chunks around a chunk (at most to <paramref name="state"/>); Update brings them back to Valid.</summary>
    public void DowngradeChunkNeighborhoodState(Point2 coordinates, int radius, TerrainChunkState state, bool forceGeometryRegeneration)
    {
        for (int x = coordinates.X - radius; x <= coordinates.X + radius; x++)
        {
            for (int z = coordinates.Y - radius; z <= coordinates.Y + radius; z++)
            {
                TerrainChunk chunk = m_subsystemTerrain.Terrain.GetChunkAtCoords(x, z);
                if (chunk != null && chunk.State > state) chunk.State = state;
            }
        }
    }

    /// <summary>Generates the missing chunks around every location and player; chunks not yet valid become valid.</summary>
    public void Update()
    {
        var centers = m_updateParameters.Locations.Values.Select(location => (location.Center, MathF.Max(location.VisibilityDistance, location.ContentDistance))).ToList();
        SubsystemPlayers? players = m_subsystemTerrain.Project.FindSubsystem<SubsystemPlayers>();
        if (players != null)
        {
            foreach (ComponentPlayer player in players.ComponentPlayers) centers.Add((player.ComponentBody.Position.XZ, DefaultDistance));
        }
        foreach (var (center, distance) in centers) PrepareArea(center, distance);
        foreach (TerrainChunk chunk in m_subsystemTerrain.Terrain.AllocatedChunks)
        {
            if (chunk.State != TerrainChunkState.NotLoaded && chunk.State < TerrainChunkState.Valid) chunk.State = TerrainChunkState.Valid;
        }
    }

    /// <summary>Generates (with the world's saved changes applied) every chunk within a distance of a point.</summary>
    public void PrepareArea(Vector2 center, float distance)
    {
        int x0 = (int)MathF.Floor((center.X - distance) / 16f), x1 = (int)MathF.Floor((center.X + distance) / 16f);
        int z0 = (int)MathF.Floor((center.Y - distance) / 16f), z1 = (int)MathF.Floor((center.Y + distance) / 16f);
        for (int x = x0; x <= x1; x++)
        {
            for (int z = z0; z <= z1; z++)
            {
                TerrainChunk chunk = m_subsystemTerrain.Terrain.AllocateChunk(x, z);
                if (chunk.State != TerrainChunkState.NotLoaded) continue;
                m_subsystemTerrain.TerrainContentsGenerator.GenerateChunkContents(chunk);
                m_subsystemTerrain.Terrain.ApplyModifiedCells(chunk);
                chunk.State = TerrainChunkState.Valid;
                ChunkInitialized?.Invoke(chunk);
            }
        }
    }
}
