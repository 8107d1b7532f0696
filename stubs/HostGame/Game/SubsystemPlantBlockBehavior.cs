// Stand-in for the host game's SubsystemPlantBlockBehavior (members the mods call): plants grow on poll (not simulated here).
namespace Game;

public class SubsystemPlantBlockBehavior : SubsystemBlockBehavior
{
}
