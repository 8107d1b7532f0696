using System;
using Engine;
using Google.Protobuf;

namespace LanriZo.Net;

/// <summary>
/// Converts the two server-authoritative generic-entity requests between
/// their field-based domain shape and protobuf wire messages.
///
/// Drop and projectile-fire travel as paired request/result frames. This
/// codec knows nothing about inventories, cooldowns, recipes,
/// <c>BlocksManager</c> or the mod, so its rules are testable without
/// launching the game.
///
/// Decoding is deliberately schematic and bounded, matching the other
/// codecs: it rejects out-of-range numbers and malformed enums but does
/// not judge gameplay (owned item, cooldown, cost) — that remains the
/// server's job against authoritative state. The fire request carries a
/// client-ASSERTED <see cref="ProjectileFireRequestData.Reach"/> that the
/// server must only ever tighten; nothing in the codec may treat it as an
/// authority to widen the server's own reach derivation.
/// </summary>
public static class EntityRequestCodec
{
    /// <summary>Largest accepted active-slot index; larger indices have
    /// no meaning.</summary>
    public const int MaxActiveSlot = 1024;

    /// <summary>Draw-charge ceiling.</summary>
    public const int MaxCharge = 15;

    // ---- Pickable drop --------------------------------------------

    public static Protocol.Entities.PickableDropRequest EncodeDrop(
        in PickableDropRequestData request)
    {
        var message = new Protocol.Entities.PickableDropRequest
        {
            Sequence = request.Sequence,
            ActiveSlot = request.ActiveSlot,
            ItemValue = request.ItemValue,
            Count = request.Count,
            Position = EntityCodec.ToVec3(request.Position),
            Direction = EntityCodec.ToVec3(request.Direction),
            Source = (Protocol.Entities.DropSource)request.Source
        };
        // Reach is set only when HasReach is true, so the wire presence bit tracks whether a reach
        // was asserted. Setting it unconditionally would make the decoder see reach 0 as asserted.
        if (request.HasReach)
            message.Reach = request.Reach;
        return message;
    }

    public static byte[] EncodeDropBytes(in PickableDropRequestData request) =>
        EncodeDrop(request).ToByteArray();

    /// <summary>Rejects malformed or hostile drop wire fields. Does NOT
    /// judge whether the named item/count is actually spendable — the
    /// server owns that check against its authoritative inventory.</summary>
    public static bool TryDecodeDrop(
        Protocol.Entities.PickableDropRequest message,
        out PickableDropRequestData request,
        out string? reason)
    {
        request = default;
        reason = null;
        if (message is null)
        {
            reason = "drop-request-null";
            return false;
        }
        // Sequence must be at least 1, so 0, which a default message carries, is refused.
        if (message.Sequence <= 0)
        {
            reason = "drop-sequence-" + message.Sequence;
            return false;
        }
        if (message.ActiveSlot < 0 || message.ActiveSlot > MaxActiveSlot)
        {
            reason = "drop-slot-" + message.ActiveSlot;
            return false;
        }
        // Item 0 and count 0 pass here; only negatives are malformed. The result decoder is what
        // requires both to be positive for an accepted drop.
        if (message.ItemValue < 0)
        {
            reason = "drop-item-" + message.ItemValue;
            return false;
        }
        if (message.Count < 0)
        {
            reason = "drop-count-" + message.Count;
            return false;
        }
        int source = (int)message.Source;
        if (!DropSources.IsKnown(source))
        {
            reason = "drop-source-" + source;
            return false;
        }
        // The helper sets reason itself, so failures pass it through unchanged.
        if (!EntityCodec.TryVector(message.Position, "drop-position",
                out var position, out reason))
            return false;
        if (!EntityCodec.TryDirection(message.Direction, "drop-direction",
                out var direction, out reason))
            return false;

        request = new PickableDropRequestData(
            message.Sequence, message.ActiveSlot, message.ItemValue,
            message.Count, position, direction, source,
            message.HasReach, message.Reach);
        return true;
    }

    public static Protocol.Entities.PickableDropResult EncodeDropResult(
        in PickableDropResultData result)
    {
        var message = new Protocol.Entities.PickableDropResult
        {
            Sequence = result.Sequence,
            Accepted = result.Accepted,
            Reason = result.Reason ?? string.Empty,
            ItemValue = result.ItemValue,
            Count = result.Count,
            InventoryVersion = result.InventoryVersion,
            PickableId = result.PickableId
        };
        // Position and velocity are written only for accepted drops. TryDecodeDropResult ignores
        // them on rejection.
        if (result.Accepted)
        {
            message.Position = EntityCodec.ToVec3(result.Position);
            message.Velocity = EntityCodec.ToVec3(result.Velocity);
        }
        // The Values and Counts arrays are indexed by Indices.Length, so all three must have the
        // same length or this throws.
        for (int i = 0; i < result.Indices.Length; i++)
        {
            message.Inventory.Add(new Protocol.Entities.InventorySlotDelta
            {
                Index = result.Indices[i],
                Value = result.Values[i],
                Count = result.Counts[i]
            });
        }
        return message;
    }

    /// <summary>Validates and rebuilds a domain drop result. Reason/
    /// identity pairing is enforced (an accepted drop has no rejection
    /// reason and vice versa); the gameplay verdict itself is the
    /// server's job.</summary>
    public static bool TryDecodeDropResult(
        Protocol.Entities.PickableDropResult message,
        out PickableDropResultData result,
        out string? reason)
    {
        result = null!;
        reason = null;
        if (message is null)
        {
            reason = "drop-result-null";
            return false;
        }
        if (message.Sequence <= 0)
        {
            reason = "drop-result-sequence-" + message.Sequence;
            return false;
        }
        // Verdict pairing is checked before the numeric fields, so a mismatched reason wins over a
        // bad item or count.
        if (!TryValidateVerdict(message.Accepted, message.Reason,
                "drop", out reason))
            return false;
        if (message.ItemValue < 0)
        {
            reason = "drop-result-item-" + message.ItemValue;
            return false;
        }
        if (message.Count < 0)
        {
            reason = "drop-result-count-" + message.Count;
            return false;
        }

        Vector3 position = Vector3.Zero, velocity = Vector3.Zero;
        int[] indices, values, counts;
        if (message.Accepted)
        {
            // An accepted drop must name a positive item and count, which is stricter than the
            // non-negative check above.
            if (message.ItemValue <= 0)
            {
                reason = "drop-result-item-" + message.ItemValue;
                return false;
            }
            if (message.Count <= 0)
            {
                reason = "drop-result-count-" + message.Count;
                return false;
            }
            if (!EntityCodec.TryVector(message.Position,
                    "drop-result-position", out position, out reason))
                return false;
            if (!EntityCodec.TryVector(message.Velocity,
                    "drop-result-velocity", out velocity, out reason))
                return false;
            if (!EntityCodec.TryDecodeInventorySlots(message.Inventory,
                    out indices, out values, out counts, out reason))
                return false;
            result = new PickableDropResultData(
                message.Sequence, true, string.Empty, message.ItemValue,
                message.Count, position, velocity, indices, values, counts,
                message.InventoryVersion, message.PickableId);
            return true;
        }

        // Rejections may still carry inventory correction slots, but never
        // position/velocity.
        if (!EntityCodec.TryDecodeInventorySlots(message.Inventory,
                out indices, out values, out counts, out reason))
            return false;
        // A rejection drops position, velocity, inventory version and pickable id, keeping only
        // the corrections and echoing item and count.
        result = new PickableDropResultData(
            message.Sequence, false, message.Reason, message.ItemValue,
            message.Count, Vector3.Zero, Vector3.Zero, indices, values,
            counts, 0, 0);
        return true;
    }

    // ---- Projectile fire ------------------------------------------

    public static Protocol.Entities.ProjectileFireRequest EncodeFire(
        in ProjectileFireRequestData request)
    {
        var message = new Protocol.Entities.ProjectileFireRequest
        {
            Sequence = request.Sequence,
            Kind = request.Kind,
            ItemValue = request.ItemValue,
            ActiveSlot = request.ActiveSlot,
            Origin = EntityCodec.ToVec3(request.Origin),
            Direction = EntityCodec.ToVec3(request.Direction),
            Charge = request.Charge
        };
        if (request.HasReach)
            message.Reach = request.Reach;
        return message;
    }

    public static byte[] EncodeFireBytes(in ProjectileFireRequestData request) =>
        EncodeFire(request).ToByteArray();

    /// <summary>Rejects malformed or hostile fire wire fields. The
    /// asserted reach is passed through as-is; it is never authority to
    /// widen the server's own derivation.</summary>
    public static bool TryDecodeFire(
        Protocol.Entities.ProjectileFireRequest message,
        out ProjectileFireRequestData request,
        out string? reason)
    {
        request = default;
        reason = null;
        if (message is null)
        {
            reason = "fire-request-null";
            return false;
        }
        if (message.Sequence <= 0)
        {
            reason = "fire-sequence-" + message.Sequence;
            return false;
        }
        int kind = message.Kind;
        if (!ProjectileFireKinds.IsKnown(kind))
        {
            reason = "fire-kind-" + kind;
            return false;
        }
        // Unlike a drop, a fire request needs a positive item value.
        if (message.ItemValue <= 0)
        {
            reason = "fire-item-" + message.ItemValue;
            return false;
        }
        if (message.ActiveSlot < 0 || message.ActiveSlot > MaxActiveSlot)
        {
            reason = "fire-slot-" + message.ActiveSlot;
            return false;
        }
        // Charge is bounded to [0, MaxCharge], inclusive of 15.
        if (message.Charge < 0 || message.Charge > MaxCharge)
        {
            reason = "fire-charge-" + message.Charge;
            return false;
        }
        if (!EntityCodec.TryVector(message.Origin, "fire-origin",
                out var origin, out reason))
            return false;
        if (!EntityCodec.TryDirection(message.Direction, "fire-direction",
                out var direction, out reason))
            return false;

        // The asserted reach is copied through unchanged; only the server may tighten it.
        request = new ProjectileFireRequestData(
            message.Sequence, kind, message.ItemValue, message.ActiveSlot,
            origin, direction, message.Charge,
            message.HasReach, message.Reach);
        return true;
    }

    public static Protocol.Entities.ProjectileFireResult EncodeFireResult(
        in ProjectileFireResultData result)
    {
        var message = new Protocol.Entities.ProjectileFireResult
        {
            Sequence = result.Sequence,
            Accepted = result.Accepted,
            Reason = result.Reason ?? string.Empty,
            Kind = result.Kind,
            ItemValue = result.ItemValue,
            Spawned = result.Spawned,
            InventoryVersion = result.InventoryVersion
        };
        if (result.Accepted)
        {
            message.Position = EntityCodec.ToVec3(result.Position);
            message.Velocity = EntityCodec.ToVec3(result.Velocity);
        }
        for (int i = 0; i < result.Indices.Length; i++)
        {
            message.Inventory.Add(new Protocol.Entities.InventorySlotDelta
            {
                Index = result.Indices[i],
                Value = result.Values[i],
                Count = result.Counts[i]
            });
        }
        return message;
    }

    /// <summary>Validates and rebuilds a domain fire result. Reason/
    /// identity pairing is enforced and a rejection may not report spawned
    /// projectiles; the gameplay verdict itself is the server's job.</summary>
    public static bool TryDecodeFireResult(
        Protocol.Entities.ProjectileFireResult message,
        out ProjectileFireResultData result,
        out string? reason)
    {
        result = null!;
        reason = null;
        if (message is null)
        {
            reason = "fire-result-null";
            return false;
        }
        if (message.Sequence <= 0)
        {
            reason = "fire-result-sequence-" + message.Sequence;
            return false;
        }
        int kind = message.Kind;
        // An accepted fire's kind must be a known kind; a rejection may
        // still carry kind 0.
        if (message.Accepted && !ProjectileFireKinds.IsKnown(kind))
        {
            reason = "fire-result-kind-" + kind;
            return false;
        }
        if (!TryValidateVerdict(message.Accepted, message.Reason,
                "fire", out reason))
            return false;
        if (message.ItemValue < 0)
        {
            reason = "fire-result-item-" + message.ItemValue;
            return false;
        }
        if (message.Spawned < 0)
        {
            reason = "fire-result-spawned-" + message.Spawned;
            return false;
        }

        if (message.Accepted)
        {
            // Position and velocity are decoded only when something spawned. An accepted result
            // with zero spawned carries neither.
            if (message.Spawned > 0)
            {
                if (!EntityCodec.TryVector(message.Position,
                        "fire-result-position", out var position, out reason))
                    return false;
                if (!EntityCodec.TryVector(message.Velocity,
                        "fire-result-velocity", out var velocity, out reason))
                    return false;
                if (!EntityCodec.TryDecodeInventorySlots(message.Inventory,
                        out var indices, out var values, out var counts,
                        out reason))
                    return false;
                result = new ProjectileFireResultData(
                    message.Sequence, true, string.Empty, kind,
                    message.ItemValue, message.Spawned, position, velocity,
                    indices, values, counts, message.InventoryVersion);
                return true;
            }

            // Accepted with no spawn: the item decrement, when one
            // happened, rides here; no position/velocity.
            if (!EntityCodec.TryDecodeInventorySlots(message.Inventory,
                    out var blockIndices, out var blockValues,
                    out var blockCounts, out reason))
                return false;
            result = new ProjectileFireResultData(
                message.Sequence, true, string.Empty, kind,
                message.ItemValue, 0, Vector3.Zero, Vector3.Zero,
                blockIndices, blockValues, blockCounts,
                message.InventoryVersion);
            return true;
        }

        // Rejection: decode the corrections and require that nothing was
        // spawned.
        if (!EntityCodec.TryDecodeInventorySlots(message.Inventory,
                out var rejIndices, out var rejValues, out var rejCounts,
                out reason))
            return false;
        // The corrections decode first, so a malformed slot list is reported before a spawned
        // count on a rejection.
        if (message.Spawned != 0)
        {
            reason = "fire-rejected-with-spawned-" + message.Spawned;
            return false;
        }
        // A rejection keeps only the sequence, reason and corrections; kind, item, spawned and
        // inventory version are all zeroed.
        result = new ProjectileFireResultData(
            message.Sequence, false, message.Reason, 0, 0, 0,
            Vector3.Zero, Vector3.Zero, rejIndices, rejValues, rejCounts, 0);
        return true;
    }

    private static bool TryValidateVerdict(bool accepted, string reason,
        string kind, out string? error)
    {
        error = null;
        // The empty string and null both count as "no reason", the null case arising from the
        // domain side.
        if (!accepted && string.IsNullOrEmpty(reason))
        {
            error = kind + "-rejection-without-reason";
            return false;
        }
        if (accepted && !string.IsNullOrEmpty(reason))
        {
            error = kind + "-accepted-with-reason";
            return false;
        }
        return true;
    }
}

/// <summary>
/// Counts entity-request outcomes by reason string so silent rejection
/// rates are observable at client debug level. Reasons are the server's
/// own rejection taxonomy (e.g. "drop-rate", "projectile-cost"); totals
/// and per-reason tallies are exposed for the debug readout and log lines.
/// </summary>
public sealed class RequestReasonTally
{
    private readonly System.Collections.Generic.Dictionary<string, long> m_counts
        = new System.Collections.Generic.Dictionary<string, long>(
            System.StringComparer.Ordinal);

    /// <summary>Total outcomes recorded.</summary>
    public long Total { get; private set; }

    public void Add(string reason)
    {
        // A null or empty reason is tallied under "unspecified", and Get maps it the same way so
        // lookups match.
        string key = string.IsNullOrEmpty(reason) ? "unspecified" : reason;
        // A missing key leaves count at 0, so the first Add stores 1.
        m_counts.TryGetValue(key, out long count);
        m_counts[key] = count + 1;
        Total++;
    }

    public long Get(string reason)
    {
        if (string.IsNullOrEmpty(reason))
            reason = "unspecified";
        return m_counts.TryGetValue(reason, out long count) ? count : 0;
    }

    public void Clear()
    {
        m_counts.Clear();
        Total = 0;
    }

    /// <summary>"reason=count" pairs joined by commas, for log lines and
    /// the debug readout; "none" when nothing was recorded.</summary>
    public string Describe()
    {
        if (m_counts.Count == 0)
            return "none";
        var keys = new System.Collections.Generic.List<string>(m_counts.Keys);
        // Ordinal sort makes the output order stable regardless of insertion order, which keeps
        // log lines comparable.
        keys.Sort(System.StringComparer.Ordinal);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < keys.Count; i++)
        {
            if (i > 0)
                sb.Append(',');
            sb.Append(keys[i]).Append('=').Append(m_counts[keys[i]]);
        }
        return sb.ToString();
    }
}
