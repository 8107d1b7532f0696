/*
 * Provides three network-side helpers for piston moves. PistonMoveOrderer filters incoming event
 * ids so that each is accepted once and in (server tick, event id) order. PistonMoveAccumulator
 * collects outgoing moves, one per key, and hands them out in batches in first-arrival order.
 * PistonPresentationPolicy computes straight-line distances, view and peer range limits, and
 * clamped duration and watchdog estimates for a move. The classes share no state with one another;
 * the two stateful ones are not synchronised.
 */
using System.Collections.Generic;

namespace LanriZo.Net
{
    /// <summary>
    /// Accepts one authoritative PistonMoveEvent packet in `(tick,event-id)` order.
    /// Equal ticks are accepted when the event id increases.
    /// </summary>
    public sealed class PistonMoveOrderer
    {
        /// <summary>
        /// Maximum number of recent event ids kept for duplicate detection. A value of zero or less
        /// from the constructor becomes 512.
        /// </summary>
        private readonly int m_capacity;
        /// <summary>
        /// m_seen answers membership lookups, while m_seenOrder records insertion order so the
        /// oldest id can be evicted first. Both always hold the same ids.
        /// </summary>
        private readonly HashSet<uint> m_seen = new HashSet<uint>();
        private readonly Queue<uint> m_seenOrder = new Queue<uint>();
        /// <summary>
        /// long.MinValue marks the state in which nothing has been accepted, so the first valid
        /// event passes the ordering test.
        /// </summary>
        private long m_lastTick = long.MinValue;
        private uint m_lastEventId;

        public PistonMoveOrderer(int capacity = 512)
        {
            m_capacity = capacity <= 0 ? 512 : capacity;
        }

        public long Accepted { get; private set; }
        public long Duplicates { get; private set; }
        public long OutOfOrder { get; private set; }
        public long Resets { get; private set; }
        public long LastTick { get { return m_lastTick; } }
        public uint LastEventId { get { return m_lastEventId; } }

        /// <summary>
        /// Clears ordering and duplicate state so the next event is accepted unconditionally.
        /// Accepted, Duplicates and OutOfOrder are kept, and only Resets changes.
        /// </summary>
        public void Reset()
        {
            m_seen.Clear();
            m_seenOrder.Clear();
            m_lastTick = long.MinValue;
            m_lastEventId = 0;
            Resets++;
        }

        /// <summary>
        /// Event id 0 is always rejected. A repeat of a remembered id counts as a duplicate before
        /// ordering is considered. Anything not strictly after the last accepted (tick, id) pair
        /// counts as stale.
        /// </summary>
        public bool TryAccept(uint eventId, long serverTick, out string reason)
        {
            if (eventId == 0) { reason = "bad-id"; return false; }
            if (m_seen.Contains(eventId))
            {
                Duplicates++;
                reason = "duplicate";
                return false;
            }
            // Orders by tick first, then by id. After accepting (100, 7): (100, 8) is accepted;
            // (100, 7) is a duplicate; (100, 6) and (99, 50) are stale.
            if (m_lastTick != long.MinValue
                && (serverTick < m_lastTick
                    || (serverTick == m_lastTick && eventId <= m_lastEventId)))
            {
                OutOfOrder++;
                reason = "stale";
                return false;
            }
            m_seen.Add(eventId);
            // Once the window exceeds capacity, the oldest ids are forgotten. A forgotten id that
            // arrives again is then caught by the stale test instead of the duplicate test.
            m_seenOrder.Enqueue(eventId);
            while (m_seenOrder.Count > m_capacity) m_seen.Remove(m_seenOrder.Dequeue());
            m_lastTick = serverTick;
            m_lastEventId = eventId;
            Accepted++;
            reason = null;
            return true;
        }

        public string Describe()
        {
            return "accepted=" + Accepted + " duplicate=" + Duplicates + " stale=" + OutOfOrder
                + " resets=" + Resets;
        }
    }

    /// <summary>
    /// Later requests on the same cell replace the earlier pending request.
    /// </summary>
    public sealed class PistonMoveAccumulator
    {
        private readonly List<PistonMoveData> m_moves = new List<PistonMoveData>(32);
        private readonly Dictionary<MovingBlockKey, int> m_index = new Dictionary<MovingBlockKey, int>();

        public int Count { get { return m_moves.Count; } }
        public int Dropped { get; private set; }
        public int Replaced { get; private set; }

        public void Reset()
        {
            m_moves.Clear();
            m_index.Clear();
            Dropped = 0;
            Replaced = 0;
        }

        /// <summary>
        /// A move whose Key is already pending overwrites the earlier move in place. It keeps the
        /// original queue position and always succeeds, even when the buffer is full. A new key is
        /// refused and counted in Dropped once PistonMovePolicy.MaxPendingMoves moves are pending.
        /// </summary>
        public bool TryAdd(in PistonMoveData move)
        {
            int existing;
            if (m_index.TryGetValue(move.Key, out existing))
            {
                m_moves[existing] = move;
                Replaced++;
                return true;
            }
            if (m_moves.Count >= PistonMovePolicy.MaxPendingMoves)
            {
                Dropped++;
                return false;
            }
            m_index[move.Key] = m_moves.Count;
            m_moves.Add(move);
            return true;
        }

        /// <summary>
        /// Removes and returns up to count moves from the front, in first-arrival order. A negative
        /// count behaves like 0 and returns an empty array without changing anything.
        /// </summary>
        public PistonMoveData[] Take(int count)
        {
            int available = System.Math.Min(System.Math.Max(0, count), m_moves.Count);
            var batch = new PistonMoveData[available];
            for (int i = 0; i < available; i++) batch[i] = m_moves[i];
            if (available == 0) return batch;
            m_moves.RemoveRange(0, available);
            // Removing from the front shifts every remaining position, so the key-to-index map
            // must be rebuilt or later replacements would overwrite the wrong move.
            RebuildIndex();
            return batch;
        }

        public PistonMoveData[] ToArray()
        {
            return m_moves.ToArray();
        }

        private void RebuildIndex()
        {
            m_index.Clear();
            for (int i = 0; i < m_moves.Count; i++) m_index[m_moves[i].Key] = i;
        }
    }

    /// <summary>
    /// Distance and duration limits for presenting piston moves.
    /// </summary>
    public static class PistonPresentationPolicy
    {
        /// <summary>
        /// Measures from the integer cell coordinates themselves rather than the cell centre, using
        /// plain Euclidean distance.
        /// </summary>
        public static float DistanceToCell(int x, int y, int z, global::Engine.Vector3 observer)
        {
            float dx = x - observer.X;
            float dy = y - observer.Y;
            float dz = z - observer.Z;
            return (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static float DistanceToCell(in PistonMoveData move, global::Engine.Vector3 observer)
        {
            return DistanceToCell(move.X, move.Y, move.Z, observer);
        }

        public static float ClientViewLimit(float visibilityRange)
        {
            // The observer's range is raised to at least PistonMovePolicy.MinViewDistance before
            // the presentation margin is added.
            return System.Math.Max(PistonMovePolicy.MinViewDistance, visibilityRange) + PistonMovePolicy.PresentationMargin;
        }

        public static float PeerRangeLimit(int radiusChunks)
        {
            // Chunk radius is converted at 16 units per chunk after being raised to the policy
            // minimum, then the margin is added.
            return System.Math.Max(PistonMovePolicy.MinPeerRadiusChunks, radiusChunks) * 16f + PistonMovePolicy.PresentationMargin;
        }

        public static bool IsWithinClientView(in PistonMoveData move,
            global::Engine.Vector3 observer, float visibilityRange, out float distance)
        {
            distance = DistanceToCell(in move, observer);
            return distance <= ClientViewLimit(visibilityRange);
        }

        public static bool IsPeerInRange(in PistonMoveData move,
            global::Engine.Vector3 peerPosition, int radiusChunks, out float distance)
        {
            distance = DistanceToCell(in move, peerPosition);
            return distance <= PeerRangeLimit(radiusChunks);
        }

        /// <summary>
        /// Estimates travel time as (distance / speed) × 1.5 + 0.25 seconds, clamped to 250..30000
        /// ms. Speed is floored at 0.01 because collapsing moves may have speed 0. Example:
        /// distance 1 at speed 2 gives 0.5 × 1.5 + 0.25 = 1.0 s, or 1000 ms.
        /// </summary>
        public static long EstimateDurationMs(in PistonMoveData move)
        {
            float distance = global::Engine.Vector3.Distance(move.Start, move.Target);
            float speed = move.Speed > 0.01f ? move.Speed : 0.01f;
            double seconds = (distance / speed) * 1.5 + 0.25;
            double ms = seconds * 1000.0;
            if (ms < 250.0) ms = 250.0;
            if (ms > 30000.0) ms = 30000.0;
            return (long)ms;
        }

        public static long WatchdogMs(in PistonMoveData move)
        {
            // Allows three times the estimated duration plus fixed slack, so with the 1000 ms
            // example the watchdog is 3000 ms plus PistonMovePolicy.WatchdogSlackMs.
            return EstimateDurationMs(move) * 3 + PistonMovePolicy.WatchdogSlackMs;
        }
    }
}
