// Stand-in for the host game's SubsystemCampfireBlockBehavior (members the mods call): campfires whose fuel (the cell data) burns down.
using Engine;

namespace Game;

public class SubsystemCampfireBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    /// <summary>Campfire cells whose fuel goes down by one on the next update.</summary>
    private Dictionary<Point3, bool> m_toReduce = new();

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public virtual void Update(float dt)
    {
        foreach (Point3 p in m_toReduce.Keys)
        {
            int value = SubsystemTerrain.Terrain.GetCellValue(p.X, p.Y, p.Z);
            int data = Terrain.ExtractData(value);
            if (data > 0) SubsystemTerrain.ChangeCell(p.X, p.Y, p.Z, Terrain.ReplaceData(value, data - 1), true);
        }
        m_toReduce.Clear();
    }
}
