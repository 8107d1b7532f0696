// Stand-in for the host game's InventoryDragData (members the mods call): what is dragged out of an inventory slot.
namespace Game;

public class InventoryDragData
{
    public IInventory Inventory = null!;
    public int SlotIndex;
    public DragMode DragMode;
}
