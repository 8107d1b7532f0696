// Stand-in for the host game's SubsystemIvyBlockBehavior (members the mods call; private fields read by name).
using Engine;

namespace Game;

public class SubsystemIvyBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    private Dictionary<Point3, bool> m_toUpdate = new Dictionary<Point3, bool>();

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public virtual void Update(float dt)
    {
        m_toUpdate.Clear();
    }
}
