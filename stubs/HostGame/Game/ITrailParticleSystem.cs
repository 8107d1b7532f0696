// Stand-in for the host game's ITrailParticleSystem (members the mods call): a particle trail that follows a projectile.
using Engine;

namespace Game;

public interface ITrailParticleSystem
{
    Vector3 Position { get; set; }
    bool IsStopped { get; set; }
}
