// Stand-in for the host game's SubsystemExplosions (members the mods call; private fields and methods used by name): queued explosions run once per update.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

/// <summary>
/// Queued explosions wait for the next update, which handles them all as one batch. Each blast adds
/// its full pressure to its own cell and half of it to each of the six neighbouring cells. Every
/// cell whose summed pressure reaches 1 becomes air. Each body with health is injured by the summed
/// pressure, weighted by distance. One sound is played, picked by the highest cell pressure, and
/// the pressure maps are kept only while ShowExplosionPressure is set.
/// </summary>
public class SubsystemExplosions : Subsystem, IUpdateable
{
    /// <summary>One queued explosion; the mods read its fields by name.</summary>
    public struct ExplosionData
    {
        public int X;
        public int Y;
        public int Z;
        public float Pressure;
        public bool IsIncendiary;
        public bool NoExplosionSound;
    }

    private List<ExplosionData> m_queuedExplosions = new List<ExplosionData>();
    private SparseSpatialArray<float>? m_pressureByPoint;
    private SparseSpatialArray<float>? m_surroundingPressureByPoint;
    private int m_projectilesCount;
    private Dictionary<Projectile, bool> m_generatedProjectiles = new Dictionary<Projectile, bool>();

    public bool ShowExplosionPressure;

    public SubsystemTerrain SubsystemTerrain { get; private set; } = null!;

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public void AddExplosion(int x, int y, int z, float pressure, bool isIncendiary, bool noExplosionSound)
    {
        if (pressure <= 0f) return;
        m_queuedExplosions.Add(new ExplosionData { X = x, Y = y, Z = z, Pressure = pressure, IsIncendiary = isIncendiary, NoExplosionSound = noExplosionSound });
    }

    public void Update(float dt)
    {
        m_projectilesCount = 0;
        m_generatedProjectiles.Clear();
        if (m_queuedExplosions.Count == 0) return;
        ExplosionData first = m_queuedExplosions[0];
        m_pressureByPoint = new SparseSpatialArray<float>(first.X, first.Y, first.Z, 0f);
        m_surroundingPressureByPoint = new SparseSpatialArray<float>(first.X, first.Y, first.Z, 0f);
        bool playSound = false;
        List<ExplosionData> batch = new List<ExplosionData>(m_queuedExplosions);
        m_queuedExplosions.Clear();
        foreach (ExplosionData explosion in batch)
        {
            SimulateExplosion(explosion.X, explosion.Y, explosion.Z, explosion.Pressure, explosion.IsIncendiary);
            playSound |= !explosion.NoExplosionSound;
        }
        PostprocessExplosions(playSound);
        if (!ShowExplosionPressure)
        {
            m_pressureByPoint = null;
            m_surroundingPressureByPoint = null;
        }
    }

    /// <summary>Records the blast's pressure at its cell and on the six cells around it.</summary>
    private void SimulateExplosion(int x, int y, int z, float pressure, bool isIncendiary)
    {
        m_pressureByPoint?.Set(x, y, z, (m_pressureByPoint?.Get(x, y, z) ?? 0f) + pressure);
        for (int face = 0; face < 6; face++)
        {
            Point3 p = new Point3(x, y, z) + CellFace.FaceToPoint3(face);
            m_surroundingPressureByPoint?.Set(p.X, p.Y, p.Z, (m_surroundingPressureByPoint?.Get(p.X, p.Y, p.Z) ?? 0f) + pressure / 2f);
        }
    }

    /// <summary>Cells that took pressure of at least 1 are cleared; each body with health is injured by the pressure around it
    /// (pressure / (60 (1 + d²)) per cell at distance d from the body's centre, so a keg's blast takes 0.1 from a body 3 cells off);
    /// the strongest blast is heard.</summary>
    private void PostprocessExplosions(bool playExplosionSound)
    {
        Terrain? terrain = SubsystemTerrain?.Terrain;
        if (terrain == null || m_pressureByPoint == null) return;
        foreach (KeyValuePair<Point3, float> entry in m_pressureByPoint.Entries)
        {
            if (entry.Value >= 1f && terrain.IsCellValid(entry.Key.X, entry.Key.Y, entry.Key.Z)) SubsystemTerrain.ChangeCell(entry.Key.X, entry.Key.Y, entry.Key.Z, 0, true);
        }
        foreach (ComponentBody body in Project.FindSubsystem<SubsystemBodies>()?.Bodies ?? Array.Empty<ComponentBody>())
        {
            ComponentHealth? health = body.Entity.FindComponent<ComponentHealth>();
            if (health == null) continue;
            Vector3 center = body.Position + new Vector3(0f, body.StanceBoxSize.Y / 2f, 0f);
            float damage = 0f;
            foreach (KeyValuePair<Point3, float> entry in m_pressureByPoint.Entries)
                damage += entry.Value / (60f * (1f + Vector3.DistanceSquared(center, new Vector3(entry.Key.X + 0.5f, entry.Key.Y + 0.5f, entry.Key.Z + 0.5f))));
            if (damage >= 0.01f) health.Injure(damage, null!, false, "Blasted by an explosion");
        }
        if (!playExplosionSound || !m_pressureByPoint.Entries.Any()) return;
        KeyValuePair<Point3, float> loudest = m_pressureByPoint.Entries.MaxBy(e => e.Value);
        float pressure = loudest.Value;
        (string sound, float minDistance) = pressure > 3000f ? ("Audio/Explosion7", 53f) : pressure > 1500f ? ("Audio/Explosion6", 45f) : pressure > 600f ? ("Audio/Explosion5", 38f)
            : pressure > 250f ? ("Audio/Explosion4", 32f) : pressure > 100f ? ("Audio/Explosion3", 27f) : pressure > 30f ? ("Audio/Explosion2", 23f) : ("Audio/Explosion1", 20f);
        Project.FindSubsystem<SubsystemAudio>()?.PlaySound(sound, 1f, 0f, new Vector3(loudest.Key.X + 0.5f, loudest.Key.Y + 0.5f, loudest.Key.Z + 0.5f), minDistance, true);
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        SubsystemTerrain = Project.FindSubsystem<SubsystemTerrain>(false);
    }
}
