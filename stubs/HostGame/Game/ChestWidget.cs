// Stand-in for the host game's ChestWidget (members the mods call): the chest window, showing the player's inventory beside the chest's slots.
namespace Game;

public class ChestWidget : CanvasWidget
{
    public ChestWidget(IInventory inventory, ComponentChest chest)
    {
        Inventory = inventory;
        Chest = chest;
    }

    public IInventory Inventory { get; }
    public ComponentChest Chest { get; }
}
