// Stand-in for the host game's InventorySlotWidget (members the mods call; private fields written by name): one inventory slot on screen, with the drag host its drags go through;
// a click on a toolbar slot makes it the inventory's active slot.
namespace Game;

public class InventorySlotWidget : CanvasWidget, IDragTargetWidget
{
    private DragHostWidget m_dragHostWidget = null!;

    /// <summary>The inventory and slot this widget shows (the toolbar's slots of the player's inventory).</summary>
    internal IInventory? Inventory;
    internal int SlotIndex;

    /// <summary>What the slot holds ("value x count"), marked when it is the active slot.</summary>
    public string Text => Inventory == null ? "" : $"{Inventory.GetSlotValue(SlotIndex)}x{Inventory.GetSlotCount(SlotIndex)}{(Inventory.ActiveSlotIndex == SlotIndex ? " (active)" : "")}";

    public override void Update()
    {
        if (Inventory != null && Input?.Click is Engine.Segment2 click && HitTest(click.End)) Inventory.ActiveSlotIndex = SlotIndex;
    }

    public void DragOver(Widget dragWidget, object data) { }

    public void DragDrop(Widget dragWidget, object data) { }
}
