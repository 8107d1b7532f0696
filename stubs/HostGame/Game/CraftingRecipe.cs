// Stand-in for the host game's CraftingRecipe (members the mods call): what a set of ingredients crafts into.
namespace Game;

public class CraftingRecipe
{
    public int ResultValue;
    public int ResultCount;
    public int RemainsValue;
    public int RemainsCount;
    public string[] Ingredients = Array.Empty<string>();
}
