// Stand-in for the host game's SubsystemParticles (members the mods call; private fields read by name): the running particle systems.
using GameEntitySystem;

namespace Game;

public class SubsystemParticles : Subsystem, IUpdateable
{
    private Dictionary<ParticleSystemBase, bool> m_particleSystems = new Dictionary<ParticleSystemBase, bool>();

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>The running systems (the stand-in's "particles" command prints them).</summary>
    internal IEnumerable<ParticleSystemBase> ParticleSystems => m_particleSystems.Keys;

    public void AddParticleSystem(ParticleSystemBase particleSystem)
    {
        if (particleSystem.SubsystemParticles != null) throw new InvalidOperationException("Particle system is already added.");
        particleSystem.SubsystemParticles = this;
        m_particleSystems.Add(particleSystem, true);
    }

    public void RemoveParticleSystem(ParticleSystemBase particleSystem)
    {
        if (particleSystem.SubsystemParticles != this) throw new InvalidOperationException("Particle system is not added.");
        particleSystem.SubsystemParticles = null!;
        m_particleSystems.Remove(particleSystem);
    }

    public bool ContainsParticleSystem(ParticleSystemBase particleSystem) => particleSystem.SubsystemParticles == this;

    /// <summary>Simulates every system; one whose Simulate returns true is removed.</summary>
    public void Update(float dt)
    {
        foreach (ParticleSystemBase particleSystem in m_particleSystems.Keys.ToList())
        {
            if (particleSystem.Simulate(dt) && m_particleSystems.ContainsKey(particleSystem)) RemoveParticleSystem(particleSystem);
        }
    }
}
