// Stand-in for the host game's SubsystemFireBlockBehavior (members the mods call; private fields read by name): fire cells and the blocks queued to burn away.
using Engine;

namespace Game;

public class SubsystemFireBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    private Dictionary<Point3, float> m_fireData = new();
    private Dictionary<Point3, float> m_toBurnAway = new();
    private Dictionary<Point3, float> m_toExpand = new();

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>Burns away the queued blocks (they become air) and forgets the other queues.</summary>
    public virtual void Update(float dt)
    {
        foreach (Point3 p in m_toBurnAway.Keys)
            SubsystemTerrain.ChangeCell(p.X, p.Y, p.Z, 0, true);
        m_toBurnAway.Clear();
        m_toExpand.Clear();
    }
}
