// Stand-in for the host game's SubsystemWaterPlantBlockBehavior (members the mods call): a water-family behaviour updated with the fluids.
namespace Game;

public class SubsystemWaterPlantBlockBehavior : SubsystemFluidBlockBehavior
{
}
