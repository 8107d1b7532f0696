// Stand-in for the host game's HammerBlock (members the mods call): the furniture hammer.
namespace Game;

public class HammerBlock : Block
{
    public const int Index = 127;
}
