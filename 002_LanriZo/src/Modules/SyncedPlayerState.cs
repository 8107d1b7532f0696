/*
 * Carries one player's identity, name, self and host flags, stats and achievements, all fixed at
 * construction.
 */
using LanriZo.Players;

namespace LanriZo.Modules;

public sealed class SyncedPlayerState(string identity,
    string name,
    bool isSelf,
    bool isHost,
    PlayerStatSet stats,
    System.Collections.Generic.IReadOnlyList<AchievementUnlock> achievements)
{
    public string Identity { get; } = identity ?? string.Empty;
    public string Name { get; } = name ?? string.Empty;
    public bool IsSelf { get; } = isSelf;
    public bool IsHost { get; } = isHost;
    public PlayerStatSet Stats { get; } = stats;
    /// <summary>
    /// A null list becomes an empty array, so readers can enumerate without a null check.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<AchievementUnlock> Achievements { get; } =
        achievements ?? System.Array.Empty<AchievementUnlock>();
}
