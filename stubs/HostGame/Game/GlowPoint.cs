// Stand-in for the host game's GlowPoint (members the mods call): a lit point drawn by SubsystemGlow.
using Engine;

namespace Game;

public class GlowPoint
{
    public Vector3 Position;
    public Color Color;
    public float Size;
}
