// Stand-in for the host game's SubsystemMagmaBlockBehavior (members the mods call): the magma fluid behaviour.
namespace Game;

public class SubsystemMagmaBlockBehavior : SubsystemFluidBlockBehavior
{
    public override int[] HandledBlocks => new[] { MagmaBlock.Index };
}
