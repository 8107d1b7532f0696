// Stand-in for the host game's ChestWidget (members the mods call): the chest window, showing the player's inventory beside the chest's slots.
namespace Game;

public class ChestWidget : CanvasWidget
{
    public ChestWidget(IInventory inventory, ComponentChest chest)
    {
        Inventory = inventory;
        Chest = chest;
        HorizontalAlignment = WidgetAlignment.Center;
        VerticalAlignment = WidgetAlignment.Center;
        var panel = new StackPanelWidget { Direction = LayoutDirection.Vertical };
        panel.Children.Add(InventorySlotWidget.CreateGrid("ChestWidget.ChestSlot", chest, 8));
        panel.Children.Add(InventorySlotWidget.CreateGrid("ChestWidget.InventorySlot", inventory, 8));
        Children.Add(panel);
    }

    public IInventory Inventory { get; }
    public ComponentChest Chest { get; }
}
