// Stand-in for the host game's SubsystemSoilBlockBehavior (members the mods call; private fields read by name).
using Engine;

namespace Game;

public class SubsystemSoilBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    private Dictionary<Point3, bool> m_toDegrade = new Dictionary<Point3, bool>();
    private Dictionary<Point3, bool> m_toHydrate = new Dictionary<Point3, bool>();

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public virtual void Update(float dt)
    {
        m_toDegrade.Clear();
        m_toHydrate.Clear();
    }
}
