// Stand-in for the host game's BurntDebrisParticleSystem (members the mods call): debris of a block that burned away.
using Engine;

namespace Game;

public class BurntDebrisParticleSystem : ParticleSystem<Particle>
{
    public BurntDebrisParticleSystem(SubsystemTerrain terrain, int x, int y, int z) : base(15)
    {
        Point = new Point3(x, y, z);
    }

    public Point3 Point { get; }

    private float m_timeLeft = 2f;

    public override bool Simulate(float dt)
    {
        m_timeLeft -= dt;
        return m_timeLeft <= 0f;
    }
}
