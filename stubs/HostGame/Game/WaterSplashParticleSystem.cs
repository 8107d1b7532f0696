// Stand-in for the host game's WaterSplashParticleSystem (members the mods call; private fields read by name): a splash where something fell into water.
using Engine;

namespace Game;

public class WaterSplashParticleSystem : ParticleSystem<Particle>
{
    public WaterSplashParticleSystem(SubsystemTerrain terrain, Vector3 position, bool large) : base(large ? 20 : 10)
    {
        m_position = position;
    }

    private Vector3 m_position;

    public Vector3 Position => m_position;

    public override bool Simulate(float dt) => true;
}
