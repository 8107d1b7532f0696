// Stand-in for the host game's FurnitureInteractionMode (members the mods call).
namespace Game;

public enum FurnitureInteractionMode
{
    None
}
