// Stand-in for the host game's ClothingSlot (members the mods call): where a piece of clothing is worn.
namespace Game;

public enum ClothingSlot
{
    Head,
    Torso,
    Legs,
    Feet
}
