// Stand-in for the host game's ParticleSystem<T> (members the mods call): a particle system with a fixed pool of particles.
using Engine.Graphics;

namespace Game;

public class ParticleSystem<T> : ParticleSystemBase where T : Particle, new()
{
    public ParticleSystem(int particlesCount)
    {
        Particles = new T[particlesCount];
        for (int i = 0; i < particlesCount; i++) Particles[i] = new T();
    }

    public T[] Particles { get; }
    public Texture2D Texture { get; set; } = null!;
    public int TextureSlotsCount { get; set; } = 1;
}
