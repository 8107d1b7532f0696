// Stand-in for the host game's SubsystemWaterBlockBehavior (members the mods call): the water fluid behaviour.
namespace Game;

public class SubsystemWaterBlockBehavior : SubsystemFluidBlockBehavior
{
    public override int[] HandledBlocks => new[] { WaterBlock.Index };
}
