// Stand-in for the host game's GravelBlock (members the stand-in's collapsing blocks use): gravel, which falls when nothing holds it up.
namespace Game;

public class GravelBlock : Block
{
    public const int Index = 6;
}
