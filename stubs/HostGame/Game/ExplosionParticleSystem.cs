// Stand-in for the host game's ExplosionParticleSystem (members the mods call): the flash and smoke of an explosion over its cells.
using Engine;

namespace Game;

public class ExplosionParticleSystem : ParticleSystem<Particle>
{
    private readonly Dictionary<Point3, float> m_cells = new Dictionary<Point3, float>();

    public ExplosionParticleSystem() : base(1000)
    {
    }

    public IReadOnlyDictionary<Point3, float> Cells => m_cells;

    public void SetExplosionCell(Point3 point, float strength) => m_cells[point] = strength;

    private float m_timeLeft = 1.5f;

    public override bool Simulate(float dt)
    {
        m_timeLeft -= dt;
        return m_timeLeft <= 0f;
    }
}
