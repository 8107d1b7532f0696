// Stand-in for the host game's DispenserWidget (members the mods call): the dispenser window, showing the player's inventory beside the dispenser's slots.
namespace Game;

public class DispenserWidget : CanvasWidget
{
    public DispenserWidget(IInventory inventory, ComponentDispenser dispenser)
    {
        Inventory = inventory;
        Dispenser = dispenser;
    }

    public IInventory Inventory { get; }
    public ComponentDispenser Dispenser { get; }
}
