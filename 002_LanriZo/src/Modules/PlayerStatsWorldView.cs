/*
 * Holds a read-only view of one player's stats alongside their client id, identity, name and
 * record key.
 */
using LanriZo.Players;

namespace LanriZo.Modules;

public sealed class PlayerStatsWorldView(int clientId, string identity, string name, string recordKey, PlayerStatSet stats)
{
    public int ClientId { get; } = clientId;
    public string Identity { get; } = identity ?? string.Empty;
    public string Name { get; } = name ?? string.Empty;
    public string RecordKey { get; } = recordKey ?? string.Empty;
    /// <summary>
    /// Unlike the strings, this is not defaulted when null.
    /// </summary>
    public PlayerStatSet Stats { get; } = stats;
}
