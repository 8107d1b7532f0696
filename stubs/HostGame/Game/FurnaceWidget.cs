// Stand-in for the host game's FurnaceWidget (members the mods call): the furnace window, showing the player's inventory beside the furnace's slots, heat and progress.
using System.Globalization;

namespace Game;

public class FurnaceWidget : CanvasWidget
{
    private readonly LabelWidget m_heat = new() { Name = "FurnaceWidget.Heat" };
    private readonly LabelWidget m_progress = new() { Name = "FurnaceWidget.Progress" };

    public FurnaceWidget(IInventory inventory, ComponentFurnace furnace)
    {
        Inventory = inventory;
        Furnace = furnace;
        HorizontalAlignment = WidgetAlignment.Center;
        VerticalAlignment = WidgetAlignment.Center;
        var panel = new StackPanelWidget { Direction = LayoutDirection.Vertical };
        var row = new StackPanelWidget { Direction = LayoutDirection.Horizontal, HorizontalAlignment = WidgetAlignment.Center };
        string[] names = { "FurnaceWidget.IngredientSlot", "FurnaceWidget.FuelSlot", "FurnaceWidget.ResultSlot" };
        for (int i = 0; i < names.Length && i < furnace.SlotsCount; i++)
        {
            row.Children.Add(new InventorySlotWidget { Name = names[i], Size = new Engine.Vector2(48f), Inventory = furnace, SlotIndex = i });
        }
        panel.Children.Add(row);
        panel.Children.Add(m_heat);
        panel.Children.Add(m_progress);
        panel.Children.Add(InventorySlotWidget.CreateGrid("FurnaceWidget.InventorySlot", inventory, 8));
        Children.Add(panel);
        Update();
    }

    public IInventory Inventory { get; }
    public ComponentFurnace Furnace { get; }

    public override void Update()
    {
        m_heat.Text = "heat " + Furnace.HeatLevel.ToString(CultureInfo.InvariantCulture);
        m_progress.Text = "progress " + Furnace.SmeltingProgress.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
