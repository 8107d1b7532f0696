// Stand-in for the host game's DetonatorBlock (members the mods call): the detonator.
namespace Game;

public class DetonatorBlock : Block
{
    public const int Index = 147;
}
