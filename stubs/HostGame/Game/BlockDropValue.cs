// Stand-in for the host game's BlockDropValue (members the mods call): one item a dug block drops.
namespace Game;

public struct BlockDropValue
{
    public int Value;
    public int Count;
}
