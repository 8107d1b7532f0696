/*
 * Tracks, for each pickable id, which client threw it and until when that same client may not pick
 * it back up. Register opens the window, CanAcquire answers queries and drops an expired entry
 * when it meets one, and Prune sweeps out all expired entries. The caller supplies the clock as
 * `now`, in seconds. Counters for registrations and blocks feed Describe.
 */
using System.Collections.Generic;
using System.Globalization;

namespace LanriZo.Net;

/// <summary>单客户端拾取保护表：防止投出者在 1.5s 内与自己碰撞。</summary>
public sealed class PickupGraceTable
{
    public const double DefaultGraceSeconds = 1.5;

    struct Entry
    {
        public int ClientId;
        public double Until;
    }

    readonly Dictionary<int, Entry> m_entries = new Dictionary<int, Entry>();

    public double GraceSeconds { get; set; } = DefaultGraceSeconds;

    public long Registered { get; private set; }

    public long Blocked { get; private set; }

    public int Count => m_entries.Count;

    public void Register(int pickableId, int clientId, double now)
    {
        // Non-positive ids are ignored. Registering the same pickable again overwrites the entry
        // and restarts its window.
        if (pickableId <= 0 || clientId <= 0) return;
        // For example, with now = 10.0 and the default grace, Until is 11.5. GraceSeconds is read
        // here, so changing it later does not affect existing entries.
        m_entries[pickableId] = new Entry { ClientId = clientId, Until = now + GraceSeconds };
        ++Registered;
    }

    /// <summary>投出者在保护期内拾取返回 false，并记录到 Blocked；对过期条目自动清理。</summary>
    public bool CanAcquire(int pickableId, int clientId, double now)
    {
        // Invalid ids are never blocked.
        if (pickableId <= 0 || clientId <= 0) return true;
        if (!m_entries.TryGetValue(pickableId, out Entry e)) return true;
        // At exactly Until the pickup is already allowed.
        if (now >= e.Until)
        {
            m_entries.Remove(pickableId);
            return true;
        }
        // Any other client may pick it up, and the entry stays for the thrower.
        if (e.ClientId != clientId)
        {
            return true;
        }
        ++Blocked;
        return false;
    }

    public int Prune(double now)
    {
        if (m_entries.Count == 0) return 0;
        List<int> stale = null;
        // Keys are collected first, because removing from a Dictionary while enumerating it
        // throws.
        foreach (KeyValuePair<int, Entry> kv in m_entries)
        {
            if (now >= kv.Value.Until)
            {
                if (stale == null) stale = new List<int>(4);
                stale.Add(kv.Key);
            }
        }
        if (stale == null) return 0;
        for (int i = 0; i < stale.Count; ++i) m_entries.Remove(stale[i]);
        return stale.Count;
    }

    public bool Remove(int pickableId) => m_entries.Remove(pickableId);

    public void Clear() => m_entries.Clear();

    public string Describe()
    {
        return "grace=" + GraceSeconds.ToString("F2", CultureInfo.InvariantCulture) +
               "s registered=" + Registered.ToString(CultureInfo.InvariantCulture) +
               " blocked=" + Blocked.ToString(CultureInfo.InvariantCulture) +
               " active=" + m_entries.Count.ToString(CultureInfo.InvariantCulture);
    }
}
