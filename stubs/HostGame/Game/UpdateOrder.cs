// Stand-in for the host game's UpdateOrder (members the mods call): lower values update first.
namespace Game;

public enum UpdateOrder
{
    Reset = -100,
    Default = 0
}
