// Stand-in for the host game's LeavesParticleSystem (members the mods call): falling leaves from a cell.
using Engine;

namespace Game;

public class LeavesParticleSystem : ParticleSystem<Particle>
{
    public LeavesParticleSystem(SubsystemTerrain terrain, Point3 point, int count, bool fadeIn, bool createFallenLeaves, int value) : base(count)
    {
        Point = point;
        Value = value;
    }

    public Point3 Point { get; }
    public int Value { get; }

    private float m_timeLeft = 3f;

    public override bool Simulate(float dt)
    {
        m_timeLeft -= dt;
        return m_timeLeft <= 0f;
    }
}
