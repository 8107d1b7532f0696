// Stand-in for the host game's PaintParticleSystem (members the mods call): a short splash of paint on a face.
using Engine;

namespace Game;

public class PaintParticleSystem : ParticleSystem<Particle>
{
    public PaintParticleSystem(SubsystemTerrain terrain, Vector3 position, Vector3 normal, Color color) : base(20)
    {
        Position = position;
        Normal = normal;
        Color = color;
    }

    public Vector3 Position { get; }
    public Vector3 Normal { get; }
    public Color Color { get; }

    private float m_timeLeft = 1f;

    public override bool Simulate(float dt)
    {
        m_timeLeft -= dt;
        return m_timeLeft <= 0f;
    }
}
