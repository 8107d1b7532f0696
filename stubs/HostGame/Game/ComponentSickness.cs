// Stand-in for the host game's ComponentSickness (members the mods call; private fields read and written by name): food poisoning and its puking.
using GameEntitySystem;

namespace Game;

public class ComponentSickness : Component, IUpdateable
{
    private float m_sicknessDuration;
    private float m_greenoutDuration;
    private float m_greenoutFactor;
    private double? m_lastNauseaTime;
    private double? m_lastPukeTime;
    private PukeParticleSystem m_pukeParticleSystem = null!;

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>The sickness lasts 15 minutes (the stand-in's own number).</summary>
    public void StartSickness() => m_sicknessDuration = MathF.Max(m_sicknessDuration, 900f);

    public void Update(float dt) => m_sicknessDuration = MathF.Max(m_sicknessDuration - dt, 0f);
}
