// Stand-in for the host game's SubsystemCactusBlockBehavior (members the mods call; private fields read by name).
namespace Game;

public class SubsystemCactusBlockBehavior : SubsystemBlockBehavior
{
}
