// Stand-in for the host game's SubsystemDeciduousLeavesBlockBehavior (members the mods call; private methods called by name).
namespace Game;

public class SubsystemDeciduousLeavesBlockBehavior : SubsystemBlockBehavior
{
    /// <summary>Falling-leaf particles for the leaves at the cell; the stand-in draws nothing.</summary>
    private void QueueLeafParticles(int value, int x, int y, int z)
    {
    }
}
