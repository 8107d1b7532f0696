/*
 * Immutable per-player vitals reading, keyed by a player key: health presence, death flag, entity
 * token, position and cause of death.
 */
using Engine;
using LanriZo.Net;

namespace LanriZo.Modules;

public readonly struct PlayerVitalsSlotSample
{
    /// <summary>
    /// The slot-only form builds a key with 0 as its first part and passes a null cause, which the
    /// main constructor turns into an empty string.
    /// </summary>
    public PlayerVitalsSlotSample(int slot, bool hasHealth, bool dead, int entityToken, Vector3 position) : this(new Players.PlayerKey(0, slot), hasHealth, dead, entityToken, position, null!)
    {
    }

    public PlayerVitalsSlotSample(Players.PlayerKey key, bool hasHealth, bool dead, int entityToken, Vector3 position, string causeOfDeath)
    {
        Key = key;
        HasHealth = hasHealth;
        Dead = dead;
        EntityToken = entityToken;
        Position = position;
        CauseOfDeath = causeOfDeath ?? string.Empty;
    }

    public Players.PlayerKey Key { get; }
    public int Slot => Key.Slot;
    public bool HasHealth { get; }
    public bool Dead { get; }
    public int EntityToken { get; }
    public Vector3 Position { get; }
    public string CauseOfDeath { get; }
    /// <summary>
    /// True only when all three coordinates pass PlayerVitalsSnapshot.IsFiniteValue.
    /// </summary>
    public bool HasFinitePosition =>
        PlayerVitalsSnapshot.IsFiniteValue(Position.X) &&
        PlayerVitalsSnapshot.IsFiniteValue(Position.Y) &&
        PlayerVitalsSnapshot.IsFiniteValue(Position.Z);
}
