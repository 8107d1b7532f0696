// Stand-in for the host game's SubsystemRotBlockBehavior (members the mods call; private fields read by name).
namespace Game;

public class SubsystemRotBlockBehavior : SubsystemBlockBehavior
{
}
