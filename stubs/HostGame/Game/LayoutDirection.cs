// Stand-in for the host game's LayoutDirection (members the mods call).
namespace Game;

public enum LayoutDirection
{
    Horizontal,
    Vertical
}
