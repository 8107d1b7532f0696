// Stand-in for the host game's InventorySlotWidget (members the mods call; private fields written by name): one inventory slot on screen, with the drag host its drags go through;
// a click on a toolbar slot makes it the inventory's active slot; a drag from a slot carries its stack to the slot it is dropped on.
using Engine;

namespace Game;

public class InventorySlotWidget : CanvasWidget, IDragTargetWidget
{
    private DragHostWidget m_dragHostWidget = null!;

    /// <summary>The inventory and slot this widget shows (the toolbar's slots of the player's inventory).</summary>
    internal IInventory? Inventory;
    internal int SlotIndex;

    /// <summary>What the slot holds ("value x count"), marked when it is the active slot.</summary>
    public string Text => Inventory == null ? "" : $"{Inventory.GetSlotValue(SlotIndex)}x{Inventory.GetSlotCount(SlotIndex)}{(Inventory.ActiveSlotIndex == SlotIndex ? " (active)" : "")}";

    /// <summary>A click makes the slot the active one; a drag that starts on a slot holding items carries its whole stack through the game widget's drag host.</summary>
    public override void Update()
    {
        if (Inventory != null && Input?.Click is Engine.Segment2 click && HitTest(click.End)) Inventory.ActiveSlotIndex = SlotIndex;
        if (Inventory == null || Input?.Drag is not Vector2 point || !HitTest(point) || Inventory.GetSlotCount(SlotIndex) <= 0) return;
        if (m_dragHostWidget == null)
        {
            for (Widget? widget = ParentWidget; widget != null; widget = widget.ParentWidget)
                if (widget is GameWidget gameWidget) m_dragHostWidget = gameWidget.Children.Find<DragHostWidget>("DragHost", false);
        }
        if (m_dragHostWidget == null || m_dragHostWidget.IsDragInProgress) return;
        m_dragHostWidget.BeginDrag(new LabelWidget { Text = Text }, new InventoryDragData { Inventory = Inventory, SlotIndex = SlotIndex, DragMode = DragMode.AllItems }, null!);
    }

    /// <summary>Rows of slot widgets named PREFIX0, PREFIX1… for an inventory's slots (a window's grid).</summary>
    internal static Widget CreateGrid(string namePrefix, IInventory inventory, int columns)
    {
        var rows = new StackPanelWidget { Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center, Margin = new Vector2(0f, 8f) };
        for (int i = 0; i < inventory.SlotsCount; i++)
        {
            if (i % columns == 0) rows.Children.Add(new StackPanelWidget { Direction = LayoutDirection.Horizontal });
            ((ContainerWidget)rows.Children[rows.Children.Count - 1]).Children.Add(new InventorySlotWidget { Name = namePrefix + i, Size = new Vector2(48f), Inventory = inventory, SlotIndex = i });
        }
        return rows;
    }

    public void DragOver(Widget dragWidget, object data) { }

    /// <summary>Moves the dragged items into this slot, as many as it has room for, when it is empty or holds the same value.</summary>
    public void DragDrop(Widget dragWidget, object data)
    {
        if (Inventory == null || data is not InventoryDragData drag || drag.Inventory == null) return;
        if (ReferenceEquals(drag.Inventory, Inventory) && drag.SlotIndex == SlotIndex) return;
        int value = drag.Inventory.GetSlotValue(drag.SlotIndex);
        int count = drag.DragMode == DragMode.SingleItem ? Math.Min(1, drag.Inventory.GetSlotCount(drag.SlotIndex)) : drag.Inventory.GetSlotCount(drag.SlotIndex);
        if (Inventory.GetSlotCount(SlotIndex) > 0 && Inventory.GetSlotValue(SlotIndex) != value) return;
        count = Math.Min(count, Inventory.GetSlotCapacity(SlotIndex, value) - Inventory.GetSlotCount(SlotIndex));
        if (count > 0) Inventory.AddSlotItems(SlotIndex, value, drag.Inventory.RemoveSlotItems(drag.SlotIndex, count));
    }
}
