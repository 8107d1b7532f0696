// Stand-in for the host game's FireParticleSystem (members the mods call): flames at a point until stopped.
using Engine;

namespace Game;

public class FireParticleSystem : ParticleSystem<Particle>
{
    public FireParticleSystem(Vector3 position, float size, float maxVisibilityDistance) : base(10)
    {
        Position = position;
        Size = size;
        MaxVisibilityDistance = maxVisibilityDistance;
    }

    public Vector3 Position { get; set; }
    public float Size { get; }
    public float MaxVisibilityDistance { get; }
    public bool IsStopped { get; set; }

    public override bool Simulate(float dt) => IsStopped;
}
