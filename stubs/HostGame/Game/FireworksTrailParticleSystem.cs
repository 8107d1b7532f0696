// Stand-in for the host game's FireworksTrailParticleSystem (members the mods call): the trail behind a rising firework.
using Engine;

namespace Game;

public class FireworksTrailParticleSystem : ParticleSystem<Particle>, ITrailParticleSystem
{
    public FireworksTrailParticleSystem() : base(10) { }

    public Vector3 Position { get; set; }
    public bool IsStopped { get; set; }

    public override bool Simulate(float dt) => IsStopped;
}
