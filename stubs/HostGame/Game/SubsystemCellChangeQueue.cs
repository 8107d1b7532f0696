// Stand-in for the host game's SubsystemCellChangeQueue (members the mods call; private fields read by name): cell writes deferred to the next update.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class SubsystemCellChangeQueue : Subsystem, IUpdateable
{
    private Dictionary<Point3, int> m_toChange = new Dictionary<Point3, int>();
    private SubsystemTerrain m_subsystemTerrain = null!;

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>Implemented explicitly, as the host does: subclasses reach it only through the interface.</summary>
    void IUpdateable.Update(float dt)
    {
        if (m_toChange.Count == 0) return;
        var changes = new List<KeyValuePair<Point3, int>>(m_toChange);
        m_toChange.Clear();
        foreach (KeyValuePair<Point3, int> change in changes) m_subsystemTerrain.ChangeCell(change.Key.X, change.Key.Y, change.Key.Z, change.Value, true);
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        m_subsystemTerrain = Project.FindSubsystem<SubsystemTerrain>(true);
    }
}
