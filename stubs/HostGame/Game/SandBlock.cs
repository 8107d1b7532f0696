// Stand-in for the host game's SandBlock (members the stand-in's collapsing blocks use): sand, which falls when nothing holds it up.
namespace Game;

public class SandBlock : Block
{
    public const int Index = 7;
}
