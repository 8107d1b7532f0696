// Stand-in for the host game's SubsystemFluidBlockBehavior (members the mods call): the base of the fluid behaviours, with its private work tables.
using Engine;

namespace Game;

public class SubsystemFluidBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    private Dictionary<Point3, bool> m_toUpdate = new();
    private Dictionary<Point3, int> m_toSet = new();
    private Dictionary<Point3, bool> m_visited = new();

    public virtual UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>Queues a cell for the next fluid update.</summary>
    public void UpdateIsTop(int x, int y, int z) => m_toUpdate[new Point3(x, y, z)] = true;

    /// <summary>Writes the queued values and forgets the queued cells (no flow is simulated here).</summary>
    public virtual void Update(float dt)
    {
        foreach (KeyValuePair<Point3, int> pair in m_toSet)
            SubsystemTerrain.ChangeCell(pair.Key.X, pair.Key.Y, pair.Key.Z, pair.Value, true);
        m_toSet.Clear();
        m_toUpdate.Clear();
        m_visited.Clear();
    }

    public override void OnNeighborBlockChanged(int x, int y, int z, int neighborX, int neighborY, int neighborZ)
    {
        m_toUpdate[new Point3(x, y, z)] = true;
    }
}
