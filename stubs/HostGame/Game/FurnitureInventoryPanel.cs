// Stand-in for the host game's FurnitureInventoryPanel (members the mods call; private fields written by name): the furniture tab of the inventory screen.
namespace Game;

public class FurnitureInventoryPanel : CanvasWidget
{
    private bool m_populateNeeded = true;

    public ComponentFurnitureInventory FurnitureInventory { get; }

    public FurnitureInventoryPanel(ComponentFurnitureInventory furnitureInventory)
    {
        FurnitureInventory = furnitureInventory;
    }

    public override void Update()
    {
        if (!m_populateNeeded) return;
        m_populateNeeded = false;
        FurnitureInventory?.FillSlots();
    }
}
