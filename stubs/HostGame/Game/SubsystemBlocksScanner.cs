// Stand-in for the host game's SubsystemBlocksScanner (members the mods call): walks loaded chunks and polls block behaviours.
using GameEntitySystem;

namespace Game;

public class SubsystemBlocksScanner : Subsystem, IUpdateable
{
    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>Raised when a scan pass over a chunk has finished.</summary>
    public event Action<TerrainChunk>? ScanningChunkCompleted;

    /// <summary>The stand-in world has no growth to poll.</summary>
    public void Update(float dt)
    {
    }
}
