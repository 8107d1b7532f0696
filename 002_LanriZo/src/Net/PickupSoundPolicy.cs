/*
 * Holds rate, distance and coordinate limits for pickup sound events, a position check, and the
 * immutable event record those limits apply to.
 */
using Engine;

namespace LanriZo.Net;

public static class PickupSoundPolicy
{
    public const float MaxDistance = 16f;
    public const int MaxEventsPerSecond = 12;
    public const int MaxReceiveEventsPerSecond = 30;
    public const float MaxPositionCoordinate = 30000000f;

    /// <summary>
    /// Rejects NaN or infinite components and any point farther than 30000000 units from the
    /// origin, since 9E14 is that distance squared; MaxPositionCoordinate therefore acts as a
    /// radius, not a per-axis bound.
    /// </summary>
    public static bool IsValidPosition(Vector3 position)
    {
        return IsFinite(position.X)
            && IsFinite(position.Y)
            && IsFinite(position.Z)
            && position.LengthSquared() <= 9E14f;
    }

    public static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}

/// <summary>
/// Event record whose Describe method formats it for logs, with the position rounded to two
/// decimals.
/// </summary>
public readonly struct PickupSoundEventData
{
    public PickupSoundEventData(int sourceClientId, long serverTickMs, uint eventId,
        Vector3 position)
    {
        SourceClientId = sourceClientId;
        ServerTickMs = serverTickMs;
        EventId = eventId;
        Position = position;
    }

    public int SourceClientId { get; }
    public long ServerTickMs { get; }
    public uint EventId { get; }
    public Vector3 Position { get; }

    public string Describe()
    {
        return "id=" + EventId + " tick=" + ServerTickMs + " source=" + SourceClientId
            + " pos=(" + Position.X.ToString("F2") + ','
            + Position.Y.ToString("F2") + ','
            + Position.Z.ToString("F2") + ')';
    }
}
