// Stand-in for the host game's MatchBlock (members the mods call): the match.
namespace Game;

public class MatchBlock : Block
{
    public const int Index = 108;
}
