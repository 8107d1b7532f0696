// Stand-in for the host game's SubsystemWoodBlockBehavior (members the mods call; private fields read by name).
using Engine;

namespace Game;

public class SubsystemWoodBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    private Dictionary<Point3, bool> m_leavesToCheck = new Dictionary<Point3, bool>();

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public virtual void Update(float dt)
    {
        m_leavesToCheck.Clear();
    }
}
