// Stand-in for the host game's FurnitureSet (members the mods call): a named group of furniture designs.
namespace Game;

public class FurnitureSet
{
    public string Name = string.Empty;
    public string ImportedFrom = string.Empty;
}
