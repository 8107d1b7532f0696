// Stand-in for the host game's ParticleSystemBase (members the mods call): a visual effect simulated by SubsystemParticles until Simulate returns true.
namespace Game;

public class ParticleSystemBase
{
    public SubsystemParticles SubsystemParticles { get; internal set; } = null!;

    /// <summary>Returns true when the system is finished and should be removed.</summary>
    public virtual bool Simulate(float dt) => true;
}
