// Stand-in for the host game's FireworksParticleSystem (members the mods call): a firework burst.
using Engine;

namespace Game;

public class FireworksParticleSystem : ParticleSystem<Particle>
{
    public FireworksParticleSystem(Vector3 position, Color color, FireworksBlock.Shape shape, float flickering, float particleSize) : base(300)
    {
        Position = position;
        Color = color;
        Shape = shape;
    }

    public Vector3 Position { get; }
    public Color Color { get; }
    public FireworksBlock.Shape Shape { get; }

    private float m_timeLeft = 3f;

    public override bool Simulate(float dt)
    {
        m_timeLeft -= dt;
        return m_timeLeft <= 0f;
    }
}
