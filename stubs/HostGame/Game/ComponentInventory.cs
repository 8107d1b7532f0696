// Stand-in for the host game's ComponentInventory (members the mods call): a player's own inventory, with the active slot and the visible toolbar slots.
namespace Game;

public class ComponentInventory : ComponentInventoryBase
{
    private int m_activeSlotIndex;
    private int m_visibleSlotsCount = 10;

    public override int ActiveSlotIndex
    {
        get => m_activeSlotIndex;
        set => m_activeSlotIndex = Math.Clamp(value, 0, Math.Max(VisibleSlotsCount - 1, 0));
    }

    public override int VisibleSlotsCount
    {
        get => m_visibleSlotsCount;
        set => m_visibleSlotsCount = Math.Clamp(value, 0, SlotsCount);
    }
}
