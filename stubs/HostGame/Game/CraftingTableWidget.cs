// Stand-in for the host game's CraftingTableWidget (members the mods call): the craftingTable window, showing the player's inventory beside the craftingTable's slots.
namespace Game;

public class CraftingTableWidget : CanvasWidget
{
    public CraftingTableWidget(IInventory inventory, ComponentCraftingTable craftingTable)
    {
        Inventory = inventory;
        CraftingTable = craftingTable;
    }

    public IInventory Inventory { get; }
    public ComponentCraftingTable CraftingTable { get; }
}
