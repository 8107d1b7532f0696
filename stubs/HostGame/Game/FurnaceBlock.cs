// Stand-in for the host game's FurnaceBlock and LitFurnaceBlock (members the mods call): the furnace, unlit and burning; interacting with it opens its window.
namespace Game;

public class FurnaceBlock : Block
{
    public const int Index = 64;

    public override bool IsInteractive(SubsystemTerrain subsystemTerrain, int value) => true;
}

public class LitFurnaceBlock : FurnaceBlock
{
    public new const int Index = 65;
}
