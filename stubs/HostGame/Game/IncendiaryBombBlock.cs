// Stand-in for the host game's IncendiaryBombBlock (members the mods call): the incendiary bomb.
namespace Game;

public class IncendiaryBombBlock : Block
{
    public const int Index = 202;
}
