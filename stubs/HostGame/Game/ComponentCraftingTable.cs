// Stand-in for the host game's ComponentCraftingTable (members the mods call; private fields read by name): a square crafting grid plus a result slot and a remains slot after it.
namespace Game;

public class ComponentCraftingTable : ComponentInventoryBase
{
    private CraftingRecipe m_matchedRecipe = null!;
    private string[] m_matchedIngredients = new string[9];

    public int ResultSlotIndex => SlotsCount - 2;
    public int RemainsSlotIndex => SlotsCount - 1;
}
