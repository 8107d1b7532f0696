// Stand-in for the host game's WaterBlock (members the mods call): water, a fluid.
namespace Game;

public class WaterBlock : FluidBlock
{
    public const int Index = 18;
}
