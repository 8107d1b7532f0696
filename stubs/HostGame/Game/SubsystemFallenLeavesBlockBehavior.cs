// Stand-in for the host game's SubsystemFallenLeavesBlockBehavior (members the mods call; private fields read by name).
namespace Game;

public class SubsystemFallenLeavesBlockBehavior : SubsystemBlockBehavior
{
    public override int[] HandledBlocks => new[] { FallenLeavesBlock.Index };
}
