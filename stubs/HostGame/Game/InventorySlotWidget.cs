// Stand-in for the host game's InventorySlotWidget (members the mods call; private fields written by name): one inventory slot on screen, with the drag host its drags go through.
using Engine;

namespace Game;

public class InventorySlotWidget : CanvasWidget, IDragTargetWidget
{
    private DragHostWidget m_dragHostWidget = null!;
    private IInventory? m_inventory;
    private int m_slotIndex;

    public InventorySlotWidget()
    {
        Size = new Vector2(48f, 48f);
    }

    /// <summary>The slot's contents as the screen shows them, "VALUExCOUNT"; empty when the slot is.</summary>
    public string Text => m_inventory != null && m_inventory.GetSlotCount(m_slotIndex) > 0 ? m_inventory.GetSlotValue(m_slotIndex) + "x" + m_inventory.GetSlotCount(m_slotIndex) : "";

    public void AssignInventorySlot(IInventory inventory, int slotIndex)
    {
        m_inventory = inventory;
        m_slotIndex = slotIndex;
    }

    /// <summary>A drag that starts on a slot holding items carries its whole stack through the game widget's drag host.</summary>
    public override void Update()
    {
        if (m_inventory == null || Input?.Drag is not Vector2 point || !HitTest(point) || m_inventory.GetSlotCount(m_slotIndex) <= 0) return;
        if (m_dragHostWidget == null)
        {
            for (Widget? widget = ParentWidget; widget != null; widget = widget.ParentWidget)
                if (widget is GameWidget gameWidget) m_dragHostWidget = gameWidget.Children.Find<DragHostWidget>("DragHost", false);
        }
        if (m_dragHostWidget == null || m_dragHostWidget.IsDragInProgress) return;
        m_dragHostWidget.BeginDrag(new LabelWidget { Text = Text }, new InventoryDragData { Inventory = m_inventory, SlotIndex = m_slotIndex, DragMode = DragMode.AllItems }, null!);
    }

    /// <summary>Rows of slot widgets named PREFIX0, PREFIX1… for an inventory's slots (a window's grid).</summary>
    internal static Widget CreateGrid(string namePrefix, IInventory inventory, int columns)
    {
        var rows = new StackPanelWidget { Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center, Margin = new Vector2(0f, 8f) };
        for (int i = 0; i < inventory.SlotsCount; i++)
        {
            if (i % columns == 0) rows.Children.Add(new StackPanelWidget { Direction = LayoutDirection.Horizontal });
            var slot = new InventorySlotWidget { Name = namePrefix + i };
            slot.AssignInventorySlot(inventory, i);
            ((ContainerWidget)rows.Children[rows.Children.Count - 1]).Children.Add(slot);
        }
        return rows;
    }

    public void DragOver(Widget dragWidget, object data) { }

    /// <summary>Moves the dragged items into this slot, as many as it has room for, when it is empty or holds the same value.</summary>
    public void DragDrop(Widget dragWidget, object data)
    {
        if (m_inventory == null || data is not InventoryDragData drag || drag.Inventory == null) return;
        if (ReferenceEquals(drag.Inventory, m_inventory) && drag.SlotIndex == m_slotIndex) return;
        int value = drag.Inventory.GetSlotValue(drag.SlotIndex);
        int count = drag.DragMode == DragMode.SingleItem ? Math.Min(1, drag.Inventory.GetSlotCount(drag.SlotIndex)) : drag.Inventory.GetSlotCount(drag.SlotIndex);
        if (m_inventory.GetSlotCount(m_slotIndex) > 0 && m_inventory.GetSlotValue(m_slotIndex) != value) return;
        count = Math.Min(count, m_inventory.GetSlotCapacity(m_slotIndex, value) - m_inventory.GetSlotCount(m_slotIndex));
        if (count > 0) m_inventory.AddSlotItems(m_slotIndex, value, drag.Inventory.RemoveSlotItems(drag.SlotIndex, count));
    }
}
