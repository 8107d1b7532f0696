// Stand-in for the host game's BombBlock (members the mods call): the bomb.
namespace Game;

public class BombBlock : Block
{
    public const int Index = 201;
}
