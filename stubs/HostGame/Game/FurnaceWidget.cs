// Stand-in for the host game's FurnaceWidget (members the mods call): the furnace window, showing the player's inventory beside the furnace's slots.
namespace Game;

public class FurnaceWidget : CanvasWidget
{
    public FurnaceWidget(IInventory inventory, ComponentFurnace furnace)
    {
        Inventory = inventory;
        Furnace = furnace;
    }

    public IInventory Inventory { get; }
    public ComponentFurnace Furnace { get; }
}
