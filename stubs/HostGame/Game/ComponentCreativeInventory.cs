// Stand-in for the host game's ComponentCreativeInventory (members the mods call): the creative inventory; every slot holds an endless stack, so taking items does not use them up.
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentCreativeInventory : Component, IInventory
{
    private List<int> m_slots = new();

    public int CategoryIndex { get; set; }
    public int PageIndex { get; set; }
    /// <summary>The slots the player can put items in (the rest list the catalogue).</summary>
    public int OpenSlotsCount { get; private set; }
    public int SlotsCount => m_slots.Count;
    public int VisibleSlotsCount { get; set; } = 10;
    public int ActiveSlotIndex { get; set; }

    public int GetSlotValue(int slotIndex) => slotIndex >= 0 && slotIndex < m_slots.Count ? m_slots[slotIndex] : 0;
    public int GetSlotCount(int slotIndex) => GetSlotValue(slotIndex) != 0 ? 9999 : 0;
    public int GetSlotCapacity(int slotIndex, int value) => slotIndex >= 0 && slotIndex < OpenSlotsCount ? 9999 : 0;

    public void AddSlotItems(int slotIndex, int value, int count)
    {
        if (count > 0 && slotIndex >= 0 && slotIndex < OpenSlotsCount) m_slots[slotIndex] = value;
    }

    /// <summary>Taking from a creative slot leaves it as it was.</summary>
    public int RemoveSlotItems(int slotIndex, int count) => GetSlotValue(slotIndex) != 0 ? count : 0;

    /// <summary>"OpenSlotsCount" open slots first, each "Slot{i}" holding a value.</summary>
    protected override void Load(ValuesDictionary valuesDictionary)
    {
        OpenSlotsCount = valuesDictionary.GetValue("OpenSlotsCount", 10);
        m_slots.Clear();
        ValuesDictionary slots = valuesDictionary.GetValue("Slots", new ValuesDictionary());
        for (int i = 0; i < OpenSlotsCount; i++) m_slots.Add(slots.GetValue("Slot" + i, 0));
    }

    protected override void Save(ValuesDictionary valuesDictionary)
    {
        var slots = new ValuesDictionary();
        for (int i = 0; i < OpenSlotsCount; i++) slots.SetValue("Slot" + i, m_slots[i]);
        valuesDictionary.SetValue("Slots", slots);
    }
}
