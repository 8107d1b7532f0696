/*
 * Holds at most one pending pair of positions under a single lock. Set stores the pair and Clear
 * discards it. TryTake hands it out once, returns whether one was set, and resets the slot to zero
 * either way.
 */
using Engine;

namespace LanriZo.Engine;

public static class ClientSpawnPlacement
{
    public static void Set(Vector3 position, Vector3 spawnPosition)
    {
        lock (Gate)
        {
            m_hasPlacement = true;
            m_position = position;
            m_spawnPosition = spawnPosition;
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            m_hasPlacement = false;
            m_position = Vector3.Zero;
            m_spawnPosition = Vector3.Zero;
        }
    }

    public static bool TryTake(out Vector3 position, out Vector3 spawnPosition)
    {
        lock (Gate)
        {
            // The out values are copied before the flag is read. When the result is false they
            // hold Vector3.Zero, left by the last reset or by default initialization.
            position = m_position;
            spawnPosition = m_spawnPosition;
            var has = m_hasPlacement;
            m_hasPlacement = false;
            m_position = Vector3.Zero;
            m_spawnPosition = Vector3.Zero;
            return has;
        }
    }

    private static readonly object Gate = new();
    private static bool m_hasPlacement;
    private static Vector3 m_position;
    private static Vector3 m_spawnPosition;
}
