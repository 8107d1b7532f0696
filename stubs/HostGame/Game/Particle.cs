// Stand-in for the host game's Particle (members the mods call): one particle of a particle system.
using Engine;

namespace Game;

public class Particle
{
    public bool IsActive;
    public Vector3 Position;
    public Vector2 Size;
    public Color Color;
    public int TextureSlot;
    public bool FlipX;
    public bool FlipY;
}
