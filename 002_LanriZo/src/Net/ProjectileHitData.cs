using Engine;

namespace LanriZo.Net;

/// <summary>Normalized mechanics fact for one imported projectile hit.
/// Values describe the terminal impact, not a selected-item input or resulting damage state.</summary>
public readonly struct ProjectileHitData
{
    /// <summary>
    /// All values are stored as given, with no checks; Direction and Velocity are kept separately
    /// as they were passed in.
    /// </summary>
    public ProjectileHitData(
        long serverTick,
        uint eventId,
        Vector3 position,
        Vector3 direction,
        Vector3 velocity,
        float damage)
    {
        ServerTick = serverTick;
        EventId = eventId;
        Position = position;
        Direction = direction;
        Velocity = velocity;
        Damage = damage;
    }

    public long ServerTick { get; }

    public uint EventId { get; }

    public Vector3 Position { get; }

    public Vector3 Direction { get; }

    public Vector3 Velocity { get; }

    public float Damage { get; }

    /// <summary>
    /// Position is printed with two decimals and damage with three; direction and velocity are left
    /// out of the text.
    /// </summary>
    public string Describe()
        => "id=" + EventId +
           " tick=" + ServerTick +
           " pos=(" + Position.X.ToString("F2") + "," +
           Position.Y.ToString("F2") + "," +
           Position.Z.ToString("F2") + ") damage=" +
           Damage.ToString("F3");
}
