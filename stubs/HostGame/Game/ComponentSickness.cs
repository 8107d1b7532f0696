// Stand-in for the host game's ComponentSickness (members the mods call; private fields read and written by name): food poisoning and its puking.
using GameEntitySystem;

namespace Game;

public class ComponentSickness : Component
{
    private float m_sicknessDuration;
    private float m_greenoutDuration;
    private float m_greenoutFactor;
    private double? m_lastNauseaTime;
    private double? m_lastPukeTime;
    private PukeParticleSystem m_pukeParticleSystem = null!;
}
