// Stand-in for the host game's SubsystemAudio (members the mods call; private fields read by name): world sounds queue up and are taken off the queue when due; the listeners are the players' positions.
using Engine;
using GameEntitySystem;

namespace Game;

public class SubsystemAudio : Subsystem, IUpdateable
{
    private struct SoundInfo
    {
        public double Time;
        public string Name;
        public float Volume;
        public float Pitch;
        public float Pan;
    }

    private List<Vector3> m_listenerPositions = new();
    private List<SoundInfo> m_queuedSounds = new();

    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public ReadOnlyList<Vector3> ListenerPositions => new(m_listenerPositions);

    private double GameTime => Project.FindSubsystem<SubsystemTime>()?.GameTime ?? 0.0;

    /// <summary>Distance to the nearest listener (infinite with no listener).</summary>
    public float CalculateListenerDistance(Vector3 p)
    {
        float best = float.PositiveInfinity;
        foreach (Vector3 listener in m_listenerPositions) best = MathF.Min(best, Vector3.Distance(listener, p));
        return best;
    }

    /// <summary>Full volume within minDistance, then falling off with the distance.</summary>
    public float CalculateVolume(float distance, float minDistance, float rolloffFactor = 2f)
    {
        if (distance <= minDistance) return 1f;
        return minDistance / (minDistance + MathF.Max(rolloffFactor, 0f) * (distance - minDistance));
    }

    public void PlaySound(string name, float volume, float pitch, Vector3 position, float minDistance, float delay)
    {
        float distance = CalculateListenerDistance(position);
        float loudness = volume * CalculateVolume(distance, minDistance);
        if (loudness <= 0f || float.IsNaN(loudness)) return;
        m_queuedSounds.Add(new SoundInfo { Time = GameTime + delay, Name = name, Volume = loudness, Pitch = pitch, Pan = 0f });
    }

    /// <summary>With autoDelay the sound is delayed by its travel time to the nearest listener (120 cells a second, as the mods reckon it back).</summary>
    public void PlaySound(string name, float volume, float pitch, Vector3 position, float minDistance, bool autoDelay)
    {
        float distance = CalculateListenerDistance(position);
        PlaySound(name, volume, pitch, position, minDistance, autoDelay && float.IsFinite(distance) ? distance / 120f : 0f);
    }

    /// <summary>Plays one sound of the named folder (the folder name itself stands for it here).</summary>
    public void PlayRandomSound(string directory, float volume, float pitch, Vector3 position, float minDistance, bool autoDelay)
    {
        PlaySound(directory, volume, pitch, position, minDistance, autoDelay);
    }

    /// <summary>Takes the due sounds off the queue and refreshes the listeners from the players' bodies.</summary>
    public virtual void Update(float dt)
    {
        double now = GameTime;
        m_queuedSounds.RemoveAll(s => s.Time <= now);
        m_listenerPositions.Clear();
        SubsystemPlayers? players = Project.FindSubsystem<SubsystemPlayers>();
        if (players == null) return;
        foreach (ComponentPlayer player in players.ComponentPlayers)
            if (player?.ComponentBody != null) m_listenerPositions.Add(player.ComponentBody.Position);
    }
}
