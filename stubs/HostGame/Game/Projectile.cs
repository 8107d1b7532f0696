// Stand-in for the host game's Projectile (members the mods call): a flying item (value, position, velocity, spin, owner, trail).
using Engine;

namespace Game;

public class Projectile
{
    public int Value;
    public Vector3 Position;
    public Vector3 Velocity;
    /// <summary>Axis times angle.</summary>
    public Vector3 Rotation;
    public Vector3 AngularVelocity;
    public ComponentCreature Owner = null!;
    public bool ToRemove;
    public double CreationTime;
    public bool IsIncendiary;
    public ProjectileStoppedAction ProjectileStoppedAction;
    public ITrailParticleSystem TrailParticleSystem = null!;
    public Vector3 TrailOffset;
}
