// Stand-in for the host game's SubsystemFurnaceBlockBehavior (members the mods call): the furnace block's behaviour.
namespace Game;

public class SubsystemFurnaceBlockBehavior : SubsystemBlockBehavior
{
}
