// Stand-in for the host game's ComponentSleep (members the mods call; private fields read and written by name): a player falls asleep and wakes up.
using GameEntitySystem;

namespace Game;

public class ComponentSleep : Component, IUpdateable
{
    private double? m_sleepStartTime;
    private bool m_allowManualWakeUp;
    // Fade and message state (private in the host; the mods write them by name).
    private float m_sleepFactor;
    private float m_messageFactor;
    private float m_minWetness = float.MaxValue;

    public bool IsSleeping => m_sleepStartTime.HasValue;
    public float SleepFactor => IsSleeping ? 1f : 0f;

    /// <summary>A player can sleep when alive and not already asleep.</summary>
    public bool CanSleep(out string reason)
    {
        ComponentHealth? health = Entity.FindComponent<ComponentHealth>();
        if (health != null && health.Health <= 0f) { reason = "You are dead"; return false; }
        if (IsSleeping) { reason = "Already sleeping"; return false; }
        reason = null!;
        return true;
    }

    public void Sleep(bool allowManualWakeup)
    {
        if (IsSleeping) return;
        m_sleepStartTime = Project.FindSubsystem<SubsystemGameInfo>()?.TotalElapsedGameTime ?? 0.0;
        m_allowManualWakeUp = allowManualWakeup;
    }

    public void WakeUp()
    {
        m_sleepStartTime = null;
    }

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    /// <summary>A sleeping player that may wake up by itself wakes at a tap (any input on its game view, no dialog open).</summary>
    public void Update(float dt)
    {
        GameWidget? gameWidget = Entity.FindComponent<ComponentPlayer>()?.GameWidget;
        if (IsSleeping && m_allowManualWakeUp && gameWidget?.Input != null && gameWidget.Input.Any && !DialogsManager.HasDialogs(gameWidget.GuiWidget)) WakeUp();
    }
}
