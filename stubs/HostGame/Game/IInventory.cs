// Stand-in for the host game's IInventory (members the mods call): slots of (value, count).
namespace Game;

public interface IInventory
{
    int SlotsCount { get; }
    int VisibleSlotsCount { get; set; }
    int ActiveSlotIndex { get; set; }

    int GetSlotValue(int slotIndex);
    int GetSlotCount(int slotIndex);
    int GetSlotCapacity(int slotIndex, int value);
    void AddSlotItems(int slotIndex, int value, int count);
    int RemoveSlotItems(int slotIndex, int count);
}
