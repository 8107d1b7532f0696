// Stand-in for the host game's SubsystemFurnitureBlockBehavior (members the mods call; private fields read by name): the world's furniture designs (1024 slots) and furniture sets.
using Engine;

namespace Game;

/// <summary>
/// Keeps the world's furniture designs in a fixed table of slots, where each stored design's Index
/// is its slot. Placing, removing, changing or generating a furniture block passes +1 or -1 to the
/// AddTerrainUse of the design that block names. TryAddDesign reuses an equal unlinked design
/// before it takes a free slot. GarbageCollectDesigns empties the slots whose designs have no
/// terrain use left and belong to no set.
/// </summary>
public class SubsystemFurnitureBlockBehavior : SubsystemBlockBehavior
{
    public const int MaxFurnitureDesigns = 1024;

    private FurnitureDesign[] m_furnitureDesigns = new FurnitureDesign[MaxFurnitureDesigns];
    private List<FurnitureSet> m_furnitureSets = new List<FurnitureSet>();

    public override int[] HandledBlocks => new[] { FurnitureBlock.Index };

    public ReadOnlyList<FurnitureSet> FurnitureSets => new ReadOnlyList<FurnitureSet>(m_furnitureSets);

    public FurnitureDesign GetDesign(int index) => index >= 0 && index < m_furnitureDesigns.Length ? m_furnitureDesigns[index] : null!;

    public FurnitureDesign FindMatchingDesign(FurnitureDesign design) =>
        m_furnitureDesigns.FirstOrDefault(d => d != null && d.Compare(design) && d.LinkedDesign == null && design.LinkedDesign == null)!;

    /// <summary>Returns the existing design with the same content, or stores the design in a free slot; null when full.</summary>
    public FurnitureDesign TryAddDesign(FurnitureDesign design)
    {
        FurnitureDesign existing = FindMatchingDesign(design);
        if (existing != null) return existing;
        for (int i = 0; i < m_furnitureDesigns.Length; i++)
        {
            if (m_furnitureDesigns[i] != null) continue;
            design.Index = i;
            m_furnitureDesigns[i] = design;
            return design;
        }
        return null!;
    }

    /// <summary>Adds the design and the designs linked after it; returns the stored first one, or null.</summary>
    public FurnitureDesign TryAddDesignChain(FurnitureDesign design, bool garbageCollectIfNeeded)
    {
        var chain = new List<FurnitureDesign>();
        for (FurnitureDesign? d = design; d != null && !chain.Contains(d); d = d.LinkedDesign) chain.Add(d);
        if (garbageCollectIfNeeded && m_furnitureDesigns.Count(d => d == null) < chain.Count) GarbageCollectDesigns();
        FurnitureDesign? first = null;
        foreach (FurnitureDesign d in chain)
        {
            FurnitureDesign stored = TryAddDesign(d);
            if (stored == null) return null!;
            first ??= stored;
        }
        return first!;
    }

    public FurnitureSet NewFurnitureSet(string name, string importedFrom)
    {
        var set = new FurnitureSet { Name = name, ImportedFrom = importedFrom };
        m_furnitureSets.Add(set);
        return set;
    }

    public void DeleteFurnitureSet(FurnitureSet furnitureSet)
    {
        foreach (FurnitureDesign design in m_furnitureDesigns)
            if (design != null && design.FurnitureSet == furnitureSet) design.FurnitureSet = null!;
        m_furnitureSets.Remove(furnitureSet);
    }

    public void AddToFurnitureSet(FurnitureDesign design, FurnitureSet furnitureSet) => design.FurnitureSet = furnitureSet;

    /// <summary>Frees the slots of designs no block uses and no set holds.</summary>
    public void GarbageCollectDesigns()
    {
        for (int i = 0; i < m_furnitureDesigns.Length; i++)
        {
            FurnitureDesign design = m_furnitureDesigns[i];
            if (design != null && design.TerrainUseCount <= 0 && design.FurnitureSet == null) m_furnitureDesigns[i] = null!;
        }
    }

    public override void OnBlockAdded(int value, int oldValue, int x, int y, int z) => CountUse(value, 1);

    public override void OnBlockRemoved(int value, int newValue, int x, int y, int z) => CountUse(value, -1);

    public override void OnBlockModified(int value, int oldValue, int x, int y, int z)
    {
        CountUse(oldValue, -1);
        CountUse(value, 1);
    }

    public override void OnBlockGenerated(int value, int x, int y, int z, bool isLoaded) => CountUse(value, 1);

    private void CountUse(int value, int delta)
    {
        if (Terrain.ExtractContents(value) != FurnitureBlock.Index) return;
        FurnitureDesign design = GetDesign(FurnitureBlock.GetDesignIndex(Terrain.ExtractData(value)));
        if (design == null) return;
        design.AddTerrainUse(delta);
    }
}
