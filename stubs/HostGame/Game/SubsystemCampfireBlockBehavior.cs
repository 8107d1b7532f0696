// Stand-in for the host game's SubsystemCampfireBlockBehavior (members the mods call): campfires whose fuel (the cell data) burns down.
using Engine;

namespace Game;

public class SubsystemCampfireBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    /// <summary>The campfire block's contents (the mods' own scanners count this value as a campfire).</summary>
    public const int CampfireIndex = 209;

    /// <summary>The stand-in's time in which a campfire burns one unit of its fuel.</summary>
    public const float FuelDuration = 5f;

    /// <summary>Campfire cells whose fuel goes down by one on the next update.</summary>
    private Dictionary<Point3, bool> m_toReduce = new();

    /// <summary>Burning campfires and the time left until they burn one unit of fuel.</summary>
    private Dictionary<Point3, float> m_campfires = new();

    public override int[] HandledBlocks => new[] { CampfireIndex };

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public override void OnBlockAdded(int value, int oldValue, int x, int y, int z) => OnBlockGenerated(value, x, y, z, true);

    public override void OnBlockModified(int value, int oldValue, int x, int y, int z) => OnBlockGenerated(value, x, y, z, true);

    /// <summary>A campfire with fuel (data above 0) burns; one without is out.</summary>
    public override void OnBlockGenerated(int value, int x, int y, int z, bool isLoaded)
    {
        var point = new Point3(x, y, z);
        if (Terrain.ExtractData(value) == 0) m_campfires.Remove(point);
        else if (!m_campfires.ContainsKey(point)) m_campfires[point] = FuelDuration;
    }

    public override void OnBlockRemoved(int value, int newValue, int x, int y, int z) => m_campfires.Remove(new Point3(x, y, z));

    /// <summary>Takes one unit of fuel from the queued campfires (one at 0 is out), then queues each burning campfire whose time is up.</summary>
    public virtual void Update(float dt)
    {
        foreach (Point3 p in m_toReduce.Keys)
        {
            int value = SubsystemTerrain.Terrain.GetCellValue(p.X, p.Y, p.Z);
            int data = Terrain.ExtractData(value);
            if (data > 0) SubsystemTerrain.ChangeCell(p.X, p.Y, p.Z, Terrain.ReplaceData(value, data - 1), true);
        }
        m_toReduce.Clear();
        foreach (Point3 p in m_campfires.Keys.ToList())
        {
            if ((m_campfires[p] -= dt) > 0f) continue;
            m_campfires[p] = FuelDuration;
            m_toReduce[p] = true;
        }
    }
}
