// Stand-in for the host game's SubsystemGrassBlockBehavior (members the mods call; private fields read by name): grass cells queued for spreading or dying.
using Engine;

namespace Game;

public class SubsystemGrassBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    private Dictionary<Point3, int> m_toUpdate = new();

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>Writes the queued values (no spreading is simulated here).</summary>
    public virtual void Update(float dt)
    {
        foreach (KeyValuePair<Point3, int> pair in m_toUpdate)
            SubsystemTerrain.ChangeCell(pair.Key.X, pair.Key.Y, pair.Key.Z, pair.Value, true);
        m_toUpdate.Clear();
    }
}
