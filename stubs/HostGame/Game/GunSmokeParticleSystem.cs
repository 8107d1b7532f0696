// Stand-in for the host game's GunSmokeParticleSystem (members the mods call): the smoke of a fired gun.
using Engine;

namespace Game;

public class GunSmokeParticleSystem : ParticleSystem<Particle>
{
    public GunSmokeParticleSystem(SubsystemTerrain terrain, Vector3 position, Vector3 direction) : base(10)
    {
        Position = position;
        Direction = direction;
    }

    public Vector3 Position { get; }
    public Vector3 Direction { get; }

    public override bool Simulate(float dt) => true;
}
