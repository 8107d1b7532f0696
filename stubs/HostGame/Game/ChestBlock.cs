// Stand-in for the host game's ChestBlock (members the mods call): the chest; interacting with it opens its window.
namespace Game;

public class ChestBlock : Block
{
    public const int Index = 45;

    public override bool IsInteractive(SubsystemTerrain subsystemTerrain, int value) => true;
}
