// Stand-in for the host game's ComponentInventoryBase (members the mods call; private fields read by name): an entity's item slots.
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentInventoryBase : Component, IInventory
{
    /// <summary>One slot; a class, so a slot read through the private list can be written in place.</summary>
    public class Slot
    {
        public int Value;
        public int Count;
    }

    private List<Slot> m_slots = new();

    public int SlotsCount => m_slots.Count;
    public bool IsAddedToProject => Entity?.IsAddedToProject ?? false;
    public virtual int VisibleSlotsCount { get => SlotsCount; set { } }
    public virtual int ActiveSlotIndex { get => -1; set { } }

    public virtual int GetSlotValue(int slotIndex) => slotIndex >= 0 && slotIndex < m_slots.Count ? m_slots[slotIndex].Value : 0;
    public virtual int GetSlotCount(int slotIndex) => slotIndex >= 0 && slotIndex < m_slots.Count ? m_slots[slotIndex].Count : 0;

    /// <summary>A slot takes up to a block's stack of one value.</summary>
    public virtual int GetSlotCapacity(int slotIndex, int value)
    {
        if (slotIndex < 0 || slotIndex >= m_slots.Count) return 0;
        int contents = Terrain.ExtractContents(value);
        return contents < BlocksManager.Blocks.Length ? BlocksManager.Blocks[contents].MaxStacking : 0;
    }

    public virtual void AddSlotItems(int slotIndex, int value, int count)
    {
        if (count <= 0 || slotIndex < 0 || slotIndex >= m_slots.Count) return;
        Slot slot = m_slots[slotIndex];
        if (slot.Count > 0 && slot.Value != value) throw new InvalidOperationException("Slot holds a different value.");
        slot.Value = value;
        slot.Count += count;
    }

    public virtual int RemoveSlotItems(int slotIndex, int count)
    {
        if (count <= 0 || slotIndex < 0 || slotIndex >= m_slots.Count) return 0;
        Slot slot = m_slots[slotIndex];
        int removed = Math.Min(count, slot.Count);
        slot.Count -= removed;
        if (slot.Count == 0) slot.Value = 0;
        return removed;
    }

    /// <summary>The first slot that already holds this value and has room, else the first empty slot; -1 when none.</summary>
    public static int FindAcquireSlotForItem(IInventory inventory, int value)
    {
        for (int i = 0; i < inventory.SlotsCount; i++)
            if (inventory.GetSlotCount(i) > 0 && inventory.GetSlotValue(i) == value && inventory.GetSlotCount(i) < inventory.GetSlotCapacity(i, value))
                return i;
        for (int i = 0; i < inventory.SlotsCount; i++)
            if (inventory.GetSlotCount(i) == 0 && inventory.GetSlotCapacity(i, value) > 0)
                return i;
        return -1;
    }

    /// <summary>Puts count items of value into the inventory (stacks with room first, then empty slots); returns how many did not fit.</summary>
    public static int AcquireItems(IInventory inventory, int value, int count)
    {
        while (count > 0)
        {
            int slot = FindAcquireSlotForItem(inventory, value);
            if (slot < 0) break;
            int take = Math.Min(count, inventory.GetSlotCapacity(slot, value) - inventory.GetSlotCount(slot));
            if (take <= 0) break;
            inventory.AddSlotItems(slot, value, take);
            count -= take;
        }
        return count;
    }

    /// <summary>"SlotsCount" gives the number of slots; "Slots" holds "Slot{i}" values of "Contents" and "Count".</summary>
    protected override void Load(ValuesDictionary valuesDictionary)
    {
        int count = valuesDictionary.GetValue("SlotsCount", 0);
        m_slots.Clear();
        ValuesDictionary slots = valuesDictionary.GetValue("Slots", new ValuesDictionary());
        for (int i = 0; i < count; i++)
        {
            ValuesDictionary slotValues = slots.GetValue("Slot" + i, new ValuesDictionary());
            m_slots.Add(new Slot { Value = slotValues.GetValue("Contents", 0), Count = slotValues.GetValue("Count", 0) });
        }
    }

    protected override void Save(ValuesDictionary valuesDictionary)
    {
        var slots = new ValuesDictionary();
        for (int i = 0; i < m_slots.Count; i++)
        {
            var slotValues = new ValuesDictionary();
            slotValues.SetValue("Contents", m_slots[i].Value);
            slotValues.SetValue("Count", m_slots[i].Count);
            slots.SetValue("Slot" + i, slotValues);
        }
        valuesDictionary.SetValue("Slots", slots);
    }
}
