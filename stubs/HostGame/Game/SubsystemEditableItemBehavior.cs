// Stand-in for the host game's SubsystemEditableItemBehavior<T> (members the mods call; private fields read by name): data of editable blocks by cell and of editable items by id.
using Engine;

namespace Game;

public class SubsystemEditableItemBehavior<T> : SubsystemBlockBehavior where T : IEditableItemData, new()
{
    private readonly int m_contents;
    private Dictionary<int, T> m_itemsData = new Dictionary<int, T>();
    private Dictionary<Point3, T> m_blocksData = new Dictionary<Point3, T>();

    public SubsystemEditableItemBehavior(int contents)
    {
        m_contents = contents;
    }

    public override int[] HandledBlocks => new[] { m_contents };

    public T GetBlockData(Point3 point) => m_blocksData.TryGetValue(point, out T? data) ? data : default!;

    public void SetBlockData(Point3 point, T t)
    {
        if (t == null) m_blocksData.Remove(point);
        else m_blocksData[point] = t;
    }

    public T GetItemData(int id) => m_itemsData.TryGetValue(id, out T? data) ? data : default!;

    /// <summary>Stores the data under a new id (one above the largest) and returns the id.</summary>
    public int StoreItemDataAtUniqueId(T t)
    {
        int id = m_itemsData.Count == 0 ? 1 : m_itemsData.Keys.Max() + 1;
        m_itemsData[id] = t;
        return id;
    }

    /// <summary>Interacting with the block edits it.</summary>
    public override bool OnInteract(TerrainRaycastResult raycastResult, ComponentMiner componentMiner) =>
        OnEditBlock(raycastResult.CellFace.X, raycastResult.CellFace.Y, raycastResult.CellFace.Z, raycastResult.Value, componentMiner.ComponentPlayer);

    /// <summary>A removed block takes its data along.</summary>
    public override void OnBlockRemoved(int value, int newValue, int x, int y, int z) => m_blocksData.Remove(new Point3(x, y, z));
}
