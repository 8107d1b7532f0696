/*
 * Validates projectile hit data and converts it to and from the ProjectileHitEvent wire message,
 * then gives receivers an ordering and duplicate filter plus view-range tests. TryEncode runs
 * TryValidate before building the message. TryDecode checks the message field by field and builds
 * ProjectileHitData only when every check passes, so both directions return false with a short
 * reason string instead of throwing. ProjectileHitOrderer keeps state across calls: a bounded set
 * of recent event ids plus the last accepted (tick, id) pair, which together reject repeats and
 * anything not strictly newer. ProjectileHitViewPolicy is stateless distance and 16-unit chunk
 * math.
 */
using System;
using Engine;
using MathUtils = Engine.MathUtils;
using LanriZo.Protocol.Entities;
using LanriZo.Protocol.Position;

namespace LanriZo.Net
{
    /// <summary>
    /// Pure codec/range guard for authoritative projectile hit events.
    /// The caller supplies/reads the explicit server tick; it is carried
    /// through unchanged.
    /// </summary>
    public static class ProjectileHitCodec
    {
        /// <summary>
        /// Returns false with message left null whenever validation fails. On success the event id,
        /// server tick and damage are copied as they are, and the three vectors are converted field
        /// by field.
        /// </summary>
        public static bool TryEncode(in ProjectileHitData data,
                                     out ProjectileHitEvent message,
                                     out string reason)
        {
            message = null;
            if (!TryValidate(in data, out reason)) return false;
            message = new ProjectileHitEvent
            {
                EventId = data.EventId,
                ServerTick = data.ServerTick,
                Position = ToVec3(data.Position),
                Direction = ToVec3(data.Direction),
                Velocity = ToVec3(data.Velocity),
                Damage = data.Damage
            };
            reason = null;
            return true;
        }

        /// <summary>
        /// Each check sets its own reason and returns at once, so the first failing field decides
        /// the reason. Vector reasons get a field prefix, so a null Velocity gives velocity-null.
        /// data stays default on every failure.
        /// </summary>
        public static bool TryDecode(ProjectileHitEvent message,
                                     out ProjectileHitData data,
                                     out string reason)
        {
            data = default;
            if (message == null) { reason = "null"; return false; }
            if (message.EventId == 0) { reason = "event-id-zero"; return false; }
            if (message.ServerTick < 0) { reason = "server-tick-negative"; return false; }
            if (!TryReadVec3(message.Position, out var pos, out reason))
            { reason = "position-" + reason; return false; }
            if (!TryReadVec3(message.Direction, out var dir, out reason))
            { reason = "direction-" + reason; return false; }
            if (!TryReadVec3(message.Velocity, out var vel, out reason))
            { reason = "velocity-" + reason; return false; }
            // Damage must lie in (0, MaxDamage]. NaN and infinity are caught first, so the
            // comparisons that follow never see them.
            if (!IsFinite(message.Damage) || message.Damage <= 0f || message.Damage > ProjectileHitPolicy.MaxDamage)
            { reason = "damage-" + message.Damage.ToString("F3"); return false; }
            data = new ProjectileHitData(message.ServerTick, message.EventId, pos,
                                         dir, vel, message.Damage);
            reason = null;
            return true;
        }

        /// <summary>
        /// Sender-side checks run by TryEncode. Reasons here are single words, unlike the prefixed
        /// reasons TryDecode reports.
        /// </summary>
        private static bool TryValidate(in ProjectileHitData data, out string reason)
        {
            if (data.EventId == 0) { reason = "event-id-zero"; return false; }
            if (data.ServerTick < 0) { reason = "server-tick-negative"; return false; }
            // Each axis must be finite and at most 30,000,000 in magnitude, the same per-axis
            // bound that TryReadVec3 applies on decode.
            if (!IsFinite(data.Position) || MathUtils.Abs(data.Position.X) > 30000000f ||
                MathUtils.Abs(data.Position.Y) > 30000000f ||
                MathUtils.Abs(data.Position.Z) > 30000000f)
            { reason = "position"; return false; }
            // A direction whose squared length is at most 0.000001, that is a length of at most
            // 0.001, counts as having no direction and is rejected.
            if (!IsFinite(data.Direction) || data.Direction.LengthSquared() <= 0.000001f)
            { reason = "direction"; return false; }
            if (!IsFinite(data.Velocity)) { reason = "velocity"; return false; }
            if (!IsFinite(data.Damage) || data.Damage <= 0f || data.Damage > ProjectileHitPolicy.MaxDamage)
            { reason = "damage-" + data.Damage.ToString("F3"); return false; }
            reason = null;
            return true;
        }

        private static Vec3 ToVec3(Vector3 value)
        {
            return new Vec3 { X = value.X, Y = value.Y, Z = value.Z };
        }

        /// <summary>
        /// Checks null first, then finiteness, then the per-axis 30,000,000 bound, so a NaN
        /// coordinate reports not-finite rather than out-of-range.
        /// </summary>
        private static bool TryReadVec3(Vec3 message, out Vector3 value, out string reason)
        {
            value = Vector3.Zero;
            if (message == null) { reason = "null"; return false; }
            value = new Vector3(message.X, message.Y, message.Z);
            if (!IsFinite(value)) { reason = "not-finite"; return false; }
            if (MathUtils.Abs(message.X) > 30000000f || MathUtils.Abs(message.Y) > 30000000f ||
                MathUtils.Abs(message.Z) > 30000000f)
            { reason = "out-of-range"; return false; }
            reason = null;
            return true;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);
        }
    }

    /// <summary>
    /// Ordering and duplicate window. Uses explicit server ticks and
    /// event ids, never projectile life/age or wall-clock receive times.
    /// </summary>
    public sealed class ProjectileHitOrderer
    {
        /// <summary>
        /// Upper bound on how many recent event ids are remembered for duplicate detection.
        /// </summary>
        private readonly int m_capacity;
        /// <summary>
        /// m_seen answers membership tests. m_seenOrder records insertion order so the oldest id
        /// can be evicted from m_seen once capacity is exceeded; the two always hold the same ids.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<uint> m_seen =
            new System.Collections.Generic.HashSet<uint>();
        private readonly System.Collections.Generic.Queue<uint> m_seenOrder =
            new System.Collections.Generic.Queue<uint>();
        /// <summary>
        /// long.MinValue means nothing has been accepted since construction or Reset, which turns
        /// off the staleness check for the next event.
        /// </summary>
        private long m_lastTick = long.MinValue;
        private uint m_lastEventId;

        public ProjectileHitOrderer(int capacity = 256)
        {
            // A zero or negative capacity falls back to 256.
            m_capacity = capacity <= 0 ? 256 : capacity;
        }

        public long Accepted { get; private set; }
        public long Duplicates { get; private set; }
        public long OutOfOrder { get; private set; }
        public long Resets { get; private set; }
        public long LastTick { get { return m_lastTick; } }
        public uint LastEventId { get { return m_lastEventId; } }

        /// <summary>
        /// Forgets all ids and the last (tick, id) pair, so the next valid event is accepted
        /// whatever its tick. The counters keep their totals and only Resets grows.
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
        /// Accepts an event only if its id is non-zero, not in the recent-id window, and strictly
        /// after the last accepted (tick, id) pair. Example: after (100, 7), both (100, 5) and (99,
        /// 9) are stale, while (100, 8) and (101, 1) pass.
        /// </summary>
        public bool TryAccept(in ProjectileHitData data, out string reason)
        {
            if (data.EventId == 0) { reason = "bad-id"; return false; }
            // The duplicate test runs before the stale test, so a repeated id still in the window
            // counts under Duplicates, not OutOfOrder.
            if (m_seen.Contains(data.EventId)) { Duplicates++; reason = "duplicate"; return false; }
            if (m_lastTick != long.MinValue && (
                    data.ServerTick < m_lastTick ||
                    (data.ServerTick == m_lastTick && data.EventId <= m_lastEventId)))
            {
                OutOfOrder++;
                reason = "stale";
                return false;
            }
            m_seen.Add(data.EventId);
            m_seenOrder.Enqueue(data.EventId);
            // Evicts the oldest ids first, so with capacity 256 the 257th accepted id pushes out
            // the first. An evicted id that reappears with its original tick is still rejected as
            // stale, because it is no newer than the last accepted pair.
            while (m_seenOrder.Count > m_capacity)
                m_seen.Remove(m_seenOrder.Dequeue());
            m_lastTick = data.ServerTick;
            m_lastEventId = data.EventId;
            Accepted++;
            reason = null;
            return true;
        }

        public string Describe()
        {
            return "accepted=" + Accepted + " duplicate=" + Duplicates +
                   " stale=" + OutOfOrder + " resets=" + Resets;
        }
    }

    /// <summary>
    /// Pure view-range and chunk interest-window policy for projectile hits.
    /// </summary>
    public static class ProjectileHitViewPolicy
    {
        /// <summary>
        /// distance is always set, even when the result is false. A zero or negative range clamps
        /// to 0, so only a point exactly at the observer counts as visible.
        /// </summary>
        public static bool IsWithinClientView(Vector3 position, Vector3 observer,
                                              float visibilityRange, out float distance)
        {
            distance = (position - observer).Length();
            float range = visibilityRange > 0f ? visibilityRange : 0f;
            return distance <= range;
        }

        /// <summary>
        /// Compares chunk coordinates, not world distance. The window is a square of 2·radius+1
        /// chunks per side on X and Z, and Y is ignored. Example: radius 2 around chunk (0,0)
        /// covers chunks -2 to 2 on both axes.
        /// </summary>
        public static bool IsCellInInterestWindow(Vector3 position,
                                                  int centerChunkX,
                                                  int centerChunkZ,
                                                  int radiusChunks)
        {
            int x = ChunkOf(position.X);
            int z = ChunkOf(position.Z);
            int radius = radiusChunks < 0 ? 0 : radiusChunks;
            return Math.Abs(x - centerChunkX) <= radius &&
                   Math.Abs(z - centerChunkZ) <= radius;
        }

        public static int ChunkOf(float coordinate)
        {
            // Math.Floor keeps negative coordinates in the correct chunk: -1 gives floor(-0.0625)
            // = -1 and 17 gives 1, whereas a plain int cast would put -1 in chunk 0.
            return (int)Math.Floor(coordinate / 16f);
        }
    }
}
