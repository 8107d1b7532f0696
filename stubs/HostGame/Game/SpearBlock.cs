// Stand-in for the host game's SpearBlock (members the mods call): a spear (a throwable weapon).
namespace Game;

public class SpearBlock : Block
{
}
