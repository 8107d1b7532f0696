// Stand-in for the host game's HitValueParticleSystem (members the mods call): a floating damage number.
using Engine;

namespace Game;

public class HitValueParticleSystem : ParticleSystem<Particle>
{
    public HitValueParticleSystem(Vector3 position, Vector3 velocity, Color color, string text) : base(1)
    {
        Position = position;
        Velocity = velocity;
        Color = color;
        Text = text;
    }

    public Vector3 Position { get; private set; }
    public Vector3 Velocity { get; }
    public Color Color { get; }
    public string Text { get; }

    private float m_timeLeft = 1f;

    public override bool Simulate(float dt)
    {
        m_timeLeft -= dt;
        return m_timeLeft <= 0f;
    }
}
