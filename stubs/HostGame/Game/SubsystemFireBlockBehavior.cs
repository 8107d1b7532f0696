// Stand-in for the host game's SubsystemFireBlockBehavior (members the mods call; private fields read by name): fire cells and the blocks queued to burn away.
using Engine;

namespace Game;

public class SubsystemFireBlockBehavior : SubsystemBlockBehavior, IUpdateable
{
    /// <summary>The fire block's contents (the mods' own scanners count this value as fire).</summary>
    public const int FireIndex = 104;

    /// <summary>The stand-in's time a fire burns before the block under it burns away and the fire goes out.</summary>
    public const float FireDuration = 2f;

    private Dictionary<Point3, float> m_fireData = new();
    private Dictionary<Point3, float> m_toBurnAway = new();
    private Dictionary<Point3, float> m_toExpand = new();

    public override int[] HandledBlocks => new[] { FireIndex };

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public override void OnBlockAdded(int value, int oldValue, int x, int y, int z) => m_fireData[new Point3(x, y, z)] = FireDuration;

    public override void OnBlockGenerated(int value, int x, int y, int z, bool isLoaded) => m_fireData[new Point3(x, y, z)] = FireDuration;

    public override void OnBlockRemoved(int value, int newValue, int x, int y, int z) => m_fireData.Remove(new Point3(x, y, z));

    /// <summary>Burns away the queued blocks (they become air, with a sizzle) and forgets the other queues; then each fire whose time is up
    /// goes out (with a sizzle) and queues the block under it (unless air, fire or a fluid) to burn away on the next update.</summary>
    public virtual void Update(float dt)
    {
        SubsystemAudio? audio = Project.FindSubsystem<SubsystemAudio>();
        foreach (Point3 p in m_toBurnAway.Keys)
        {
            SubsystemTerrain.ChangeCell(p.X, p.Y, p.Z, 0, true);
            audio?.PlayRandomSound("Audio/Sizzles", 1f, 0f, new Vector3(p.X, p.Y, p.Z), 3f, true);
        }
        m_toBurnAway.Clear();
        m_toExpand.Clear();
        foreach (Point3 p in m_fireData.Keys.ToList())
        {
            if ((m_fireData[p] -= dt) > 0f) continue;
            m_fireData.Remove(p);
            int below = Terrain.ExtractContents(SubsystemTerrain.Terrain.GetCellValue(p.X, p.Y - 1, p.Z));
            if (below != 0 && below != FireIndex && BlocksManager.Blocks[below] is not FluidBlock) m_toBurnAway[new Point3(p.X, p.Y - 1, p.Z)] = 0f;
            SubsystemTerrain.ChangeCell(p.X, p.Y, p.Z, 0, true);
            audio?.PlayRandomSound("Audio/Sizzles", 1f, 0f, new Vector3(p.X, p.Y, p.Z), 3f, true);
        }
    }
}
