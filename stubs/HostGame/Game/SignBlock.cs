// Stand-in for the host game's SignBlock (members the mods call): the base of the sign blocks.
namespace Game;

public class SignBlock : Block
{
}
