// Stand-in for the host game's ComponentFlu (members the mods call; private fields read and written by name): a flu with coughs, sneezes and blackouts.
using GameEntitySystem;

namespace Game;

public class ComponentFlu : Component
{
    private float m_fluOnset;
    private float m_fluDuration;
    private float m_coughDuration;
    private float m_sneezeDuration;
    private float m_blackoutDuration;
    private float m_blackoutFactor;
}
