// Stand-in for the host game's SubsystemGlow (members the mods call; private fields read by name): the glow points drawn in the world.
using GameEntitySystem;

namespace Game;

public class SubsystemGlow : Subsystem
{
    private Dictionary<GlowPoint, bool> m_glowPoints = new Dictionary<GlowPoint, bool>();
}
