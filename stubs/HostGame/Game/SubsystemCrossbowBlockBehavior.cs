// Stand-in for the host game's SubsystemCrossbowBlockBehavior (members the mods call): the weapon's aim handling (nothing is fired here by default).
namespace Game;

public class SubsystemCrossbowBlockBehavior : SubsystemBlockBehavior
{
    public override int[] HandledBlocks => new[] { CrossbowBlock.Index };
}
