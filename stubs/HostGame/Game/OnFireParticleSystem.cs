// Stand-in for the host game's OnFireParticleSystem (members the mods call): flames around a burning creature until stopped.
using Engine;

namespace Game;

public class OnFireParticleSystem : ParticleSystem<Particle>
{
    public OnFireParticleSystem() : base(10) { }

    public Vector3 Position { get; set; }
    public float Radius { get; set; }
    public bool IsStopped { get; set; }

    public override bool Simulate(float dt) => IsStopped;
}
