using System;
using System.Collections.Generic;
using Engine;
using Game;

namespace LanriZo.Net;

/// <summary>
/// Client-side names for the server's explosion taxonomy integers.
/// Integers cross the wire; this holder names them for presentation only.
/// </summary>
public static class ExplosionKinds
{
    public const int Unspecified = 0;
    public const int Block = 1;
    public const int Chain = 2;
    public const int Throwable = 3;
    public const int Firework = 4;
    public const int Keg = 5;
    public const int Detonator = 6;
    public const int Lightning = 7;

    /// <summary>True for a taxonomy kind this client understands.</summary>
    public static bool IsKnown(int kind)
    {
        // Unspecified (0) and anything past Lightning are not known, so TryDecode rejects them.
        return kind >= Block && kind <= Lightning;
    }

    public static string Name(int kind)
    {
        return kind switch
        {
            Block => "block",
            Chain => "chain",
            Throwable => "throwable",
            Firework => "firework",
            Keg => "keg",
            Detonator => "detonator",
            Lightning => "lightning",
            _ => "kind-" + kind
        };
    }
}

/// <summary>
/// Pure presentation policy for block-explosion magnitude, kept free of
/// world state so it can be unit-tested on its own.
/// </summary>
public static class ExplosionVisualPolicy
{
    /// <summary>Presentation cap so one corrupt packet cannot turn a
    /// cosmetic blast into a map-sized effect.</summary>
    public const float MaxRadius = 16f;

    /// <summary>Floor so a valid but extremely small blast still produces
    /// a visible flash.</summary>
    public const float MinRadius = 0.5f;

    /// <summary>Maps pressure to a presentation radius using a
    /// <c>Pow(p, 0.4) * k - 1</c> curve, clamped to
    /// [<see cref="MinRadius"/>, <see cref="MaxRadius"/>]. Inputs are
    /// untrusted: non-finite or non-positive pressure yields the floor.</summary>
    public static float RadiusFromPressure(float pressure)
    {
        // Example: pressure 1000 gives 0.45 × 1000^0.4 − 1 ≈ 0.45 × 15.85 − 1 ≈ 6.13. Pressure
        // near 21 or below produces 0.5 or less and lands on the floor.
        if (!ExplosionEventCodec.IsFinite(pressure) || pressure <= 0f)
            return MinRadius;
        return MathUtils.Clamp(
            0.45f * MathUtils.Pow(pressure, 0.4f) - 1f,
            MinRadius, MaxRadius);
    }
}

/// <summary>Kinds of client explosion request: ignite or throw.</summary>
public static class ExplosionRequestKinds
{
    public const int Ignite = 1;
    public const int Throw = 2;

    public static bool IsKnown(int kind)
    {
        return kind == Ignite || kind == Throw;
    }
}

/// <summary>
/// Decoded explosion broadcast. Pressure and the incendiary flag travel in
/// the message's <c>ext</c> bytes: pressure as a <c>float32</c>, then one
/// flags byte with <c>bit0 = incendiary</c>.
/// </summary>
public readonly struct ExplosionEventData
{
    public ExplosionEventData(
        uint eventId,
        long serverTick,
        Vector3 position,
        int kind,
        float radius,
        uint blockValue,
        bool cosmeticOnly,
        float pressure,
        bool incendiary)
    {
        EventId = eventId;
        ServerTick = serverTick;
        Position = position;
        Kind = kind;
        Radius = radius;
        BlockValue = blockValue;
        CosmeticOnly = cosmeticOnly;
        Pressure = pressure;
        Incendiary = incendiary;
    }

    public uint EventId { get; }
    public long ServerTick { get; }
    public Vector3 Position { get; }
    public int Kind { get; }

    /// <summary>Server-shaped radius (blocks). Presentation guidance only,
    /// clamped by <see cref="ExplosionVisualPolicy"/> before effects use
    /// it.</summary>
    public float Radius { get; }

    /// <summary>Used only to decode replaced-block debris on the client.</summary>
    public uint BlockValue { get; }

    /// <summary>True for a firework burst: client presentation only.</summary>
    public bool CosmeticOnly { get; }

    public float Pressure { get; }
    public bool Incendiary { get; }

    public string Describe()
    {
        return "id=" + EventId + " tick=" + ServerTick + " "
            + ExplosionKinds.Name(Kind) + " pos=("
            + Position.X.ToString("F2") + "," + Position.Y.ToString("F2")
            + "," + Position.Z.ToString("F2") + ") r="
            + Radius.ToString("F2") + " p=" + Pressure.ToString("F2")
            + (CosmeticOnly ? " cosmetic" : string.Empty);
    }
}

/// <summary>
/// Client-intent request for an ignite-style or throw-style explosion.
/// </summary>
public readonly struct ExplosionRequestData
{
    public ExplosionRequestData(
        long sequence,
        int kind,
        Vector3 position,
        Vector3 direction,
        int itemValue,
        int activeSlot,
        bool hasReach = false,
        float reach = 0f)
    {
        Sequence = sequence;
        Kind = kind;
        Position = position;
        Direction = direction;
        ItemValue = itemValue;
        ActiveSlot = activeSlot;
        HasReach = hasReach;
        Reach = reach;
    }

    public long Sequence { get; }

    /// <summary>1 = ignite, 2 = throw.</summary>
    public int Kind { get; }

    public Vector3 Position { get; }
    public Vector3 Direction { get; }
    public int ItemValue { get; }
    public int ActiveSlot { get; }
    public bool HasReach { get; }
    public float Reach { get; }

    public string Describe()
    {
        return "seq=" + Sequence + " kind="
            + (Kind == ExplosionRequestKinds.Ignite ? "ignite" : Kind == ExplosionRequestKinds.Throw ? "throw" : "kind-" + Kind)
            + " item=" + ItemValue + " slot=" + ActiveSlot;
    }
}

/// <summary>Server verdict for an <see cref="ExplosionRequestData"/>.</summary>
public readonly struct ExplosionResultData
{
    public ExplosionResultData(
        long sequence,
        bool accepted,
        string reason,
        Vector3 position)
    {
        Sequence = sequence;
        Accepted = accepted;
        Reason = reason ?? string.Empty;
        Position = position;
    }

    public long Sequence { get; }
    public bool Accepted { get; }
    public string Reason { get; }
    public Vector3 Position { get; }
}

/// <summary>Informational per-player blast-damage event.</summary>
public readonly struct PlayerDamageData
{
    public PlayerDamageData(
        uint eventId,
        long serverTick,
        int clientId,
        string identity,
        string name,
        Vector3 position,
        float damage,
        float healthAfter)
    {
        EventId = eventId;
        ServerTick = serverTick;
        ClientId = clientId;
        Identity = identity ?? string.Empty;
        Name = name ?? string.Empty;
        Position = position;
        Damage = damage;
        HealthAfter = healthAfter;
    }

    public uint EventId { get; }
    public long ServerTick { get; }
    public int ClientId { get; }
    public string Identity { get; }
    public string Name { get; }
    public Vector3 Position { get; }

    /// <summary>Server context only — clients never derive health from
    /// this beyond reconciling to <see cref="HealthAfter"/>.</summary>
    public float Damage { get; }
    public float HealthAfter { get; }
}

public static class ExplosionEventCodec
{
    /// <summary>Fixed client ext contract: pressure as <c>float32</c> +
    /// 1 flags byte, bit0 = incendiary.</summary>
    public const int ExtBytes = 5;

    public static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    public static Protocol.Position.Vec3 ToVec3(Vector3 value)
    {
        return new Protocol.Position.Vec3
        {
            X = value.X,
            Y = value.Y,
            Z = value.Z
        };
    }

    /// <summary>Writes the pressure followed by the flags byte.</summary>
    public static byte[] EncodeExt(float pressure, bool incendiary)
    {
        byte[] ext = new byte[ExtBytes];
        // The first 4 bytes hold the float32 pressure and byte 4 holds the flags, giving the
        // 5-byte layout that TryDecodeExt expects.
        Buffer.BlockCopy(BitConverter.GetBytes(pressure), 0, ext, 0, 4);
        ext[4] = (byte)(incendiary ? 1 : 0);
        return ext;
    }

    /// <summary>Rejects anything but a well-formed 5-byte ext (a bad ext
    /// rejects rather than defaulting to zero pressure). Any flag bit other
    /// than bit0 is rejected. Returns <c>false</c> with a human-readable
    /// <paramref name="reason"/> for the caller's drop counter.</summary>
    public static bool TryDecodeExt(
        Google.Protobuf.ByteString ext,
        out float pressure,
        out bool incendiary,
        out string? reason)
    {
        pressure = 0f;
        incendiary = false;
        // A missing or empty ext rejects outright instead of decoding as zero pressure.
        if (ext == null || ext.Length == 0)
        {
            reason = "ext-missing";
            return false;
        }
        // Only exactly ExtBytes (5) is accepted, so a shorter or longer ext is refused rather than
        // partly read.
        if (ext.Length != ExtBytes)
        {
            reason = "ext-length-" + ext.Length;
            return false;
        }

        byte[] bytes = ext.ToByteArray();
        // BitConverter reads in the host's byte order, which matches EncodeExt because that also
        // uses BitConverter.
        pressure = BitConverter.ToSingle(bytes, 0);
        // Pressure must be finite and within [0, 5000]. NaN, infinity and negative values all
        // reject rather than being clamped.
        if (!IsFinite(pressure) || pressure < 0f || pressure > 5000f)
        {
            reason = "ext-pressure-" + pressure;
            return false;
        }
        byte flags = bytes[4];
        // Every bit except bit0 must be clear. Example: flags 1 means incendiary, flags 0 means
        // not, and flags 2 or 3 are rejected.
        if ((flags & ~1) != 0)
        {
            reason = "ext-flags-" + flags;
            return false;
        }
        incendiary = (flags & 1) != 0;
        reason = null;
        return true;
    }

    public static Protocol.Explosion.ExplosionEvent Encode(in ExplosionEventData data)
    {
        return new Protocol.Explosion.ExplosionEvent
        {
            EventId = data.EventId,
            ServerTick = data.ServerTick,
            Position = ToVec3(data.Position),
            Kind = data.Kind,
            Radius = data.Radius,
            BlockValue = data.BlockValue,
            CosmeticOnly = data.CosmeticOnly,
            Ext = Google.Protobuf.ByteString.CopyFrom(
                EncodeExt(data.Pressure, data.Incendiary))
        };
    }

    /// <summary>Validates an inbound broadcast as untrusted host-provided
    /// data. Every rejection keeps a coarse reason so the caller counts by
    /// kind.</summary>
    public static bool TryDecode(
        Protocol.Explosion.ExplosionEvent message,
        out ExplosionEventData data,
        out string? reason)
    {
        data = default;
        if (message == null)
        {
            reason = "null";
            return false;
        }
        if (message.EventId == 0)
        {
            reason = "event-id-zero";
            return false;
        }
        if (!ExplosionKinds.IsKnown(message.Kind))
        {
            reason = "kind-" + message.Kind;
            return false;
        }
        if (message.Position == null)
        {
            reason = "position-missing";
            return false;
        }

        Vector3 position = new Vector3(
            message.Position.X,
            message.Position.Y,
            message.Position.Z);
        // Each coordinate must be finite and within ±100000. Out-of-range but finite values share
        // the "position-nonfinite" reason.
        if (!IsFinite(position.X) || !IsFinite(position.Y) || !IsFinite(position.Z)
            || MathUtils.Abs(position.X) > 100000f
            || MathUtils.Abs(position.Y) > 100000f
            || MathUtils.Abs(position.Z) > 100000f)
        {
            reason = "position-nonfinite";
            return false;
        }
        // Radius is only range-checked here, to [0, 5000]; effects clamp it further through
        // ExplosionVisualPolicy.
        if (!IsFinite(message.Radius) || message.Radius < 0f
            || message.Radius > 5000f)
        {
            reason = "radius-" + message.Radius;
            return false;
        }

        // TryDecodeExt sets reason itself on failure, so it is passed straight through.
        if (!TryDecodeExt(message.Ext, out float pressure, out bool incendiary, out reason))
            return false;

        // Only the firework kind may claim the cosmetic flag, and fireworks
        // must always claim it.
        bool cosmeticOnly = message.CosmeticOnly;
        // Firework and the cosmetic flag must agree in both directions, so a non-firework blast
        // can never be downgraded to cosmetic-only, nor a firework upgraded to a real one.
        if (cosmeticOnly && message.Kind != ExplosionKinds.Firework)
        {
            reason = "cosmetic-nonfirework";
            return false;
        }
        if (message.Kind == ExplosionKinds.Firework && !cosmeticOnly)
        {
            reason = "firework-not-cosmetic";
            return false;
        }

        data = new ExplosionEventData(message.EventId, message.ServerTick,
            position, message.Kind, message.Radius, message.BlockValue, cosmeticOnly,
            pressure, incendiary);
        reason = null;
        return true;
    }

    public static Protocol.Explosion.ExplosionRequest EncodeRequest(
        in ExplosionRequestData request)
    {
        var message = new Protocol.Explosion.ExplosionRequest
        {
            Sequence = request.Sequence,
            Kind = (Protocol.Explosion.ExplosionRequestKind)request.Kind,
            Position = ToVec3(request.Position),
            Direction = ToVec3(request.Direction),
            ItemValue = request.ItemValue,
            ActiveSlot = request.ActiveSlot
        };
        if (request.HasReach)
            message.Reach = request.Reach;
        return message;
    }

    public static bool TryDecodeRequest(
        Protocol.Explosion.ExplosionRequest message,
        out ExplosionRequestData request,
        out string reason)
    {
        request = default;
        if (message == null) { reason = "null"; return false; }
        if (message.Sequence <= 0)
        {
            reason = "sequence-" + message.Sequence;
            return false;
        }
        int kindValue = (int)message.Kind;
        if (!ExplosionRequestKinds.IsKnown(kindValue))
        {
            reason = "kind-" + kindValue;
            return false;
        }
        if (message.Position == null || message.Direction == null)
        {
            reason = "vector-missing";
            return false;
        }

        Vector3 position = new Vector3(message.Position.X, message.Position.Y, message.Position.Z);
        Vector3 direction = new Vector3(message.Direction.X, message.Direction.Y, message.Direction.Z);
        if (!IsFinite(position.X) || !IsFinite(position.Y) || !IsFinite(position.Z)
            || !IsFinite(direction.X) || !IsFinite(direction.Y) || !IsFinite(direction.Z))
        {
            reason = "vector-nonfinite";
            return false;
        }
        if (kindValue == ExplosionRequestKinds.Throw)
        {
            // A throw requires a real item and a non-zero direction.
            if (message.ItemValue == 0) { reason = "item-zero"; return false; }
            // Direction only needs length ≥ 0.5 and is not normalised here, so a direction of
            // length 3 is kept as given.
            if (direction.Length() < 0.5f) { reason = "direction-zero"; return false; }
        }
        // Slot -1 is accepted here. This range is narrower than EntityRequestCodec.MaxActiveSlot.
        if (message.ActiveSlot < -1 || message.ActiveSlot > 64)
        {
            reason = "active-slot-" + message.ActiveSlot;
            return false;
        }

        request = new ExplosionRequestData(message.Sequence, kindValue,
            position, direction, message.ItemValue, message.ActiveSlot,
            message.HasReach, message.Reach);
        reason = null;
        return true;
    }

    public static Protocol.Explosion.ExplosionResult EncodeResult(
        in ExplosionResultData result)
    {
        return new Protocol.Explosion.ExplosionResult
        {
            Sequence = result.Sequence,
            Accepted = result.Accepted,
            Reason = result.Reason ?? string.Empty,
            Position = ToVec3(result.Position)
        };
    }

    public static bool TryDecodeResult(
        Protocol.Explosion.ExplosionResult message,
        out ExplosionResultData result,
        out string reason)
    {
        result = default;
        if (message == null) { reason = "null"; return false; }
        if (message.Sequence <= 0)
        {
            reason = "sequence-" + message.Sequence;
            return false;
        }
        // Only the rejection side is checked. Unlike TryValidateVerdict, an accepted result may
        // still carry a reason, and whitespace-only text counts as missing.
        if (!message.Accepted && string.IsNullOrWhiteSpace(message.Reason))
        {
            reason = "rejection-without-reason";
            return false;
        }

        // A missing position decodes as the origin rather than being rejected.
        Vector3 position = message.Position == null
            ? Vector3.Zero
            : new Vector3(message.Position.X, message.Position.Y, message.Position.Z);
        result = new ExplosionResultData(message.Sequence,
            message.Accepted, message.Reason, position);
        reason = null;
        return true;
    }

    public static Protocol.Explosion.PlayerDamaged EncodeDamage(in PlayerDamageData damage)
    {
        return new Protocol.Explosion.PlayerDamaged
        {
            EventId = damage.EventId,
            ServerTick = damage.ServerTick,
            ClientId = damage.ClientId,
            Identity = damage.Identity ?? string.Empty,
            Name = damage.Name ?? string.Empty,
            Position = ToVec3(damage.Position),
            Damage = damage.Damage,
            HealthAfter = damage.HealthAfter
        };
    }

    public static bool TryDecodeDamage(
        Protocol.Explosion.PlayerDamaged message,
        out PlayerDamageData damage,
        out string reason)
    {
        damage = default;
        if (message == null) { reason = "null"; return false; }
        if (message.EventId == 0) { reason = "event-id-zero"; return false; }
        if (message.ClientId < 0) { reason = "client-id-" + message.ClientId; return false; }
        // Damage must be strictly positive and HealthAfter must lie in [0, 1], so health is read
        // as a fraction of full.
        if (!IsFinite(message.Damage) || message.Damage <= 0f
            || !IsFinite(message.HealthAfter) || message.HealthAfter < 0f
            || message.HealthAfter > 1f)
        {
            reason = "damage-value";
            return false;
        }
        // A missing position becomes zero, so this event decodes even without one.
        Vector3 position = message.Position == null
            ? Vector3.Zero
            : new Vector3(message.Position.X, message.Position.Y, message.Position.Z);
        damage = new PlayerDamageData(message.EventId, message.ServerTick,
            message.ClientId, message.Identity, message.Name, position,
            message.Damage, message.HealthAfter);
        reason = null;
        return true;
    }
}

/// <summary>
/// Tracks accepted <c>EventId</c>s for bounded duplicate suppression and
/// (server-tick, event-id) monotonicity. Bounded FIFO eviction; the first
/// event after a local reset anchors the new baseline rather than being
/// treated as stale.
/// </summary>
public sealed class ExplosionEventOrderer
{
    private readonly int m_capacity;
    private uint m_lastEventId;

    private readonly HashSet<uint> m_seen = new HashSet<uint>();
    private readonly Queue<uint> m_seenOrder = new Queue<uint>();
    private long m_lastTick = long.MinValue;

    public ExplosionEventOrderer(int capacity = 512)
    {
        // A zero or negative capacity falls back to 512 so eviction always keeps at least one id.
        m_capacity = capacity > 0 ? capacity : 512;
    }

    public long Accepted { get; private set; }
    public long Duplicates { get; private set; }
    public long OutOfOrder { get; private set; }
    public long Resets { get; private set; }
    public long LastTick => m_lastTick;
    public uint LastEventId => m_lastEventId;

    /// <summary>Clears the expected baseline so the next event anchors
    /// fresh; call on local world/connection reset so server tick 0
    /// cannot be treated as stale after a new session restarts its
    /// counter.</summary>
    public void Reset(string reason)
    {
        // Both collections are cleared together because eviction relies on the queue and the set
        // holding exactly the same ids.
        m_seen.Clear();
        m_seenOrder.Clear();
        m_lastTick = long.MinValue;
        m_lastEventId = 0;
        Resets++;
    }

    /// <summary>Admits an event into the dedupe set. Duplicates of any
    /// retained id and events not strictly after the expected
    /// (server-tick, event-id) pair are rejected and counted separately.</summary>
    public bool TryAccept(in ExplosionEventData data, out string reason)
    {
        // Id 0 is rejected without touching any counter, matching TryDecode, which never produces
        // it.
        if (data.EventId == 0) { reason = "bad-id"; return false; }

        // The duplicate check runs before the ordering check, so a repeated id counts as a
        // duplicate, not as stale.
        if (m_seen.Contains(data.EventId))
        {
            Duplicates++;
            reason = "duplicate";
            return false;
        }
        // long.MinValue marks "no baseline yet", so the first event after construction or Reset is
        // accepted at any tick, even tick 0.
        if (m_lastTick != long.MinValue)
        {
            // Ordering is lexicographic on (tick, id): a lower tick is stale, and within the same
            // tick the id must strictly increase. Example: after (100, 7), (100, 7) and (99, 50)
            // are stale while (100, 8) and (101, 1) pass.
            if (data.ServerTick < m_lastTick
                || (data.ServerTick == m_lastTick && data.EventId <= m_lastEventId))
            {
                OutOfOrder++;
                reason = "stale";
                return false;
            }
        }

        m_seen.Add(data.EventId);
        m_seenOrder.Enqueue(data.EventId);
        // Oldest ids are evicted first once the queue exceeds capacity, so a duplicate older than
        // the last capacity accepted ids is no longer caught here and falls to the tick/id
        // ordering check instead.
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
        return "accepted=" + Accepted + " duplicate=" + Duplicates
            + " stale=" + OutOfOrder + " resets=" + Resets;
    }
}

/// <summary>
/// Pure furnace-flame presentation policy, kept free of live UI/world
/// state so it can be tested on its own, mirroring
/// <see cref="ExplosionVisualPolicy"/>.
/// </summary>
public static class FurnaceFlamePolicy
{
    /// <summary>Counter key for particles swept because their furnace cell
    /// was already gone.</summary>
    public const string StaleSweepCounter = "furnaceFlameStaleSweep";

    /// <summary>Tracked-particle ceiling: bounds both per-tick sweep cost
    /// and concurrent visible flames.</summary>
    public const int MaxTrackedParticles = 512;

    /// <summary>Furnace-presence probes per sweep run.</summary>
    public const int MaxSweepChecksPerRun = 64;

    /// <summary>Flame particle size.</summary>
    public const float ParticleSize = 0.15f;

    /// <summary>Distance beyond which flames are not shown.</summary>
    public const float MaxVisibilityDistance = 16f;

    /// <summary>Flame start offset from the furnace cell origin.</summary>
    public static readonly Vector3 ParticleOffset = new Vector3(0.5f, 0.2f, 0.5f);

    /// <summary>True for the unlit (64) or lit (65) furnace contents.</summary>
    public static bool IsFurnaceContents(int contents)
    {
        return contents == 64 || contents == 65;
    }

    public static int ContentsOf(int cellValue)
    {
        return Game.Terrain.ExtractContents(cellValue);
    }

    /// <summary>True when the contents are a lit furnace and, where the
    /// authoritative furnace state is known, it still has heat or fire time
    /// left. Without authoritative state a lit furnace counts as burning.</summary>
    public static bool IsBurning(int contents, float heatLevel,
        float fireTimeRemaining, bool hasAuthoritativeState)
    {
        // Only contents 65 can burn. The unlit value 64 always returns false, whatever the heat.
        if (contents != 65)
            return false;
        if (!hasAuthoritativeState)
            return true;
        // Either remaining heat or remaining fire time keeps the flame visible. Both must reach
        // zero or below for it to go out.
        return heatLevel > 0f || fireTimeRemaining > 0f;
    }
}
