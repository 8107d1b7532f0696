// Stand-in for the host game's SubsystemCarpetBlockBehavior (members the mods call; private fields read by name).
namespace Game;

public class SubsystemCarpetBlockBehavior : SubsystemBlockBehavior
{
}
