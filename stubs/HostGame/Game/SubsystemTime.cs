// Stand-in for the host game's SubsystemTime (members the mods call; private fields written by name): the world's game clock, its speed and delayed actions.
using GameEntitySystem;

namespace Game;

public class SubsystemTime : Subsystem, IUpdateable
{
    private float m_gameTimeFactor = 1f;
    private readonly List<(double Time, Action Action)> m_delayedExecutionsRequests = new();

    public double GameTime { get; private set; }
    public float GameTimeFactor
    {
        get => m_gameTimeFactor;
        set => m_gameTimeFactor = MathF.Max(value, 0f);
    }
    /// <summary>A fixed game-time step per frame, or null for the frame's own duration.</summary>
    public float? FixedTimeStep { get; set; }

    public UpdateOrder UpdateOrder => UpdateOrder.Reset;

    /// <summary>Runs the action once the game time reaches the given time.</summary>
    public void QueueGameTimeDelayedExecution(double gameTime, Action action) => m_delayedExecutionsRequests.Add((gameTime, action));

    public virtual void Update(float dt)
    {
        GameTime += (FixedTimeStep ?? dt) * m_gameTimeFactor;
        foreach (var request in m_delayedExecutionsRequests.Where(r => r.Time <= GameTime).ToList())
        {
            m_delayedExecutionsRequests.Remove(request);
            request.Action();
        }
    }
}
