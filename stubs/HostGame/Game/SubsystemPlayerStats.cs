// Stand-in for the host game's SubsystemPlayerStats (members the mods call): the statistics of each player slot.
using GameEntitySystem;

namespace Game;

public class SubsystemPlayerStats : Subsystem
{
    private readonly Dictionary<int, PlayerStats> m_playerStats = new();

    public PlayerStats GetPlayerStats(int playerIndex)
    {
        if (!m_playerStats.TryGetValue(playerIndex, out PlayerStats? stats)) m_playerStats[playerIndex] = stats = new PlayerStats();
        return stats;
    }
}
