// Stand-in for the host game's SubsystemTreasureGeneratorBlockBehavior (members the mods call; private fields read by name).
namespace Game;

public class SubsystemTreasureGeneratorBlockBehavior : SubsystemBlockBehavior
{
}
