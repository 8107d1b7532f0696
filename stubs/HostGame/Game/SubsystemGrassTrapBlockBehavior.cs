// Stand-in for the host game's SubsystemGrassTrapBlockBehavior (members the mods call; private fields read by name).
using Engine;

namespace Game;

public class SubsystemGrassTrapBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    private Dictionary<Point3, int> m_trapValues = new Dictionary<Point3, int>();
    private List<Point3> m_toRemove = new List<Point3>();

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public virtual void Update(float dt)
    {
        foreach (Point3 point in m_toRemove) m_trapValues.Remove(point);
        m_toRemove.Clear();
    }
}
