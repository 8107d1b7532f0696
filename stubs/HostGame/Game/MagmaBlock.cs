// Stand-in for the host game's MagmaBlock (members the mods call): magma, a fluid.
namespace Game;

public class MagmaBlock : Block
{
    public const int Index = 92;
}
