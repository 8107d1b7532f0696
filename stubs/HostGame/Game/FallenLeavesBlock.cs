// Stand-in for the host game's FallenLeavesBlock (members the mods call): fallen leaves on the ground.
namespace Game;

public class FallenLeavesBlock : Block
{
    public const int Index = 261;
}
