// Stand-in for the host game's KillParticleSystem (members the mods call): the puff where a creature died.
using Engine;

namespace Game;

public class KillParticleSystem : ParticleSystem<Particle>
{
    public KillParticleSystem(SubsystemTerrain terrain, Vector3 position, float size) : base(10)
    {
        Position = position;
        Size = size;
    }

    public Vector3 Position { get; }
    public float Size { get; }

    public override bool Simulate(float dt) => true;
}
