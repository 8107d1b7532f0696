// Stand-in for the host game's DragMode (members the mods call): whether a drag carries the whole stack or one item.
namespace Game;

public enum DragMode
{
    AllItems,
    SingleItem
}
