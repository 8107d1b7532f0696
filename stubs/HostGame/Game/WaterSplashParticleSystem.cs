// Stand-in for the host game's WaterSplashParticleSystem (members the mods call): a splash where something fell into water.
using Engine;

namespace Game;

public class WaterSplashParticleSystem : ParticleSystem<Particle>
{
    public WaterSplashParticleSystem(SubsystemTerrain terrain, Vector3 position, bool large) : base(large ? 20 : 10)
    {
        Position = position;
    }

    public Vector3 Position { get; }

    public override bool Simulate(float dt) => true;
}
