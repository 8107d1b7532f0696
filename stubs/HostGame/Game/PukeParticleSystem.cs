// Stand-in for the host game's PukeParticleSystem (members the mods call): the puke of a sick creature until stopped.
using Engine;

namespace Game;

public class PukeParticleSystem : ParticleSystem<Particle>
{
    public PukeParticleSystem() : base(10) { }

    public Vector3 Position { get; set; }
    public Vector3 Direction { get; set; }
    public bool IsStopped { get; set; }

    public override bool Simulate(float dt) => IsStopped;
}
