using System.Collections.Generic;

namespace LanriZo.Session
{
    /// <summary>
    /// The room list, keyed by <see cref="RoomEntry.Key"/>. Thread-safe: the beacon probe thread
    /// upserts while the game thread reads <see cref="View"/> and prunes.
    /// </summary>
    public sealed class RoomDirectory
    {
        /// <summary>
        /// A row not seen for this long is dropped by RemoveStale. LAN beacons answer every
        /// second and directory endpoints every 5 s, so several missed answers in a row are
        /// needed before a room fades out.
        /// </summary>
        private const long StaleAfterMs = 15000;

        private readonly object m_gate = new object();
        private readonly List<RoomEntry> m_entries = new List<RoomEntry>();

        public int Count { get { lock (m_gate) return m_entries.Count; } }

        /// <summary>A copy in first-seen order; later changes do not show in it.</summary>
        public IReadOnlyList<RoomEntry> View { get { lock (m_gate) return m_entries.ToArray(); } }

        /// <summary>Adds the row, or replaces the row with the same key in its place, and stamps it seen at <paramref name="nowMs"/>.</summary>
        public void Upsert(RoomEntry entry, long nowMs)
        {
            if (entry == null) return;
            entry.LastSeenMs = nowMs;
            lock (m_gate)
            {
                int index = IndexOfLocked(entry.Key);
                if (index >= 0) m_entries[index] = entry;
                else m_entries.Add(entry);
            }
        }

        public bool Remove(string key)
        {
            lock (m_gate)
            {
                int index = IndexOfLocked(key);
                if (index < 0) return false;
                m_entries.RemoveAt(index);
                return true;
            }
        }

        /// <summary>Drops non-persistent rows last seen more than <see cref="StaleAfterMs"/> ago; returns how many.</summary>
        public int RemoveStale(long nowMs)
        {
            lock (m_gate)
                return m_entries.RemoveAll(entry => !entry.Persistent && nowMs - entry.LastSeenMs > StaleAfterMs);
        }

        public void Clear()
        {
            lock (m_gate) m_entries.Clear();
        }

        private int IndexOfLocked(string key)
        {
            for (int i = 0; i < m_entries.Count; i++)
            {
                if (string.Equals(m_entries[i].Key, key, System.StringComparison.Ordinal)) return i;
            }
            return -1;
        }
    }
}
