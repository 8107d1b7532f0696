// Stand-in for the host game's LeavesBlock (members the mods call): the base of leaves blocks.
namespace Game;

public class LeavesBlock : Block
{
}
