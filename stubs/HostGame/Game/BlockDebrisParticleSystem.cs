// Stand-in for the host game's BlockDebrisParticleSystem (members the mods call): pieces of a destroyed block.
using Engine;

namespace Game;

public class BlockDebrisParticleSystem : ParticleSystem<Particle>
{
    public BlockDebrisParticleSystem(SubsystemTerrain terrain, Vector3 position, float strength) : base(16)
    {
        Position = position;
        Strength = strength;
    }

    public Vector3 Position { get; }
    public float Strength { get; }

    private float m_timeLeft = 2f;

    public override bool Simulate(float dt)
    {
        m_timeLeft -= dt;
        return m_timeLeft <= 0f;
    }
}
