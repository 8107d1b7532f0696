// Stand-in for the host game's FluidBlock (members the mods call): the base of the fluid blocks (water, magma).
namespace Game;

public class FluidBlock : Block
{
}
