// Stand-in for the host game's FuseParticleSystem (members the mods call): the smoke of a burning fuse until stopped.
using Engine;

namespace Game;

public class FuseParticleSystem : ParticleSystem<Particle>
{
    public FuseParticleSystem(Vector3 position) : base(15)
    {
        Position = position;
    }

    public Vector3 Position { get; set; }
    public bool IsStopped { get; set; }

    public override bool Simulate(float dt) => IsStopped;
}
