// Stand-in for the host game's ComponentFurnitureInventory (members the mods call; private fields read by name): the furniture pieces of the chosen set, as inventory slots.
using GameEntitySystem;

namespace Game;

public class ComponentFurnitureInventory : Component
{
    private List<int> m_slots = new List<int>();

    public FurnitureSet FurnitureSet { get; set; } = null!;
    public int SlotsCount => m_slots.Count;

    /// <summary>One slot per design of the chosen set (every design when no set is chosen).</summary>
    public void FillSlots()
    {
        m_slots.Clear();
        SubsystemFurnitureBlockBehavior? furniture = Project.FindSubsystem<SubsystemFurnitureBlockBehavior>(false);
        if (furniture == null) return;
        for (int i = 0; i < SubsystemFurnitureBlockBehavior.MaxFurnitureDesigns; i++)
        {
            FurnitureDesign design = furniture.GetDesign(i);
            if (design == null || (FurnitureSet != null && design.FurnitureSet != FurnitureSet)) continue;
            int data = FurnitureBlock.SetDesignIndex(0, design.Index, design.ShadowStrengthFactor, design.IsLightEmitter);
            m_slots.Add(Terrain.MakeBlockValue(FurnitureBlock.Index, 0, data));
        }
    }
}
