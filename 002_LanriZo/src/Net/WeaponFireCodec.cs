/*
 * Converts weapon fire events between WeaponFireEventData and the protobuf WeaponFireEvent,
 * validating in both directions. Encoding rejects negative client ids or server ticks, a zero
 * event id, unknown kinds, non-finite or very distant positions, and non-finite or near-zero
 * directions, then normalizes the direction before writing it. Decoding, from a message or from
 * raw bytes, applies the same checks except the tick and distance limits, and normalizes the
 * direction again so receivers get a unit vector. Failures return a short reason string instead of
 * throwing, except in Encode.
 */
using System;
using Engine;
using Google.Protobuf;
using LanriZo.Protocol;
using LanriZo.Protocol.Entities;
using LanriZo.Protocol.Position;

namespace LanriZo.Net;

public static class WeaponFireCodec
{
    public static bool TryEncode(in WeaponFireEventData data, out WeaponFireEvent message, out string reason)
    {
        message = null;
        if (!TryValidate(in data, out reason)) return false;

        message = new WeaponFireEvent
        {
            ClientId = data.ClientId,
            ServerTick = data.ServerTick,
            EventId = data.EventId,
            Kind = data.Kind,
            Position = ToVec3(data.Position),
            Direction = ToVec3(Vector3.Normalize(data.Direction)),
            Misfire = data.Misfire,
        };
        return true;
    }

    /// <summary>
    /// Throwing variant for callers that treat invalid data as a programming error; the
    /// InvalidOperationException carries the validation reason.
    /// </summary>
    public static byte[] Encode(in WeaponFireEventData data)
    {
        if (!TryEncode(in data, out WeaponFireEvent message, out string reason))
            throw new InvalidOperationException("武器开火表现编解码失败：" + reason);
        return message.ToByteArray();
    }

    public static bool TryDecode(WeaponFireEvent message, out WeaponFireEventData data, out string reason)
    {
        data = default;
        reason = null;
        if (message == null) { reason = "weapon-fire-null"; return false; }
        if (message.ClientId < 0) { reason = "weapon-fire-client-" + message.ClientId; return false; }
        if (message.EventId == 0) { reason = "weapon-fire-event-id-zero"; return false; }
        if (!ProjectileFireKinds.IsKnown(message.Kind)) { reason = "weapon-fire-kind-" + message.Kind; return false; }
        if (!TryReadVec3(message.Position, out Vector3 position)) { reason = "weapon-fire-position"; return false; }
        // A squared length under 0.000001 means a length under 0.001; such vectors are refused
        // before Normalize is applied.
        if (!TryReadVec3(message.Direction, out Vector3 direction) || direction.LengthSquared() < 0.000001f) { reason = "weapon-fire-direction"; return false; }

        data = new WeaponFireEventData(
            message.ClientId,
            message.ServerTick,
            message.EventId,
            message.Kind,
            position,
            Vector3.Normalize(direction),
            message.Misfire);
        return true;
    }

    public static bool TryDecode(byte[] payload, out WeaponFireEventData data, out string reason)
    {
        data = default;
        reason = null;
        if (payload == null || payload.Length == 0) { reason = "weapon-fire-empty"; return false; }
        WeaponFireEvent message;
        // Parse errors are reported by exception type name, for example
        // weapon-fire-parse-InvalidProtocolBufferException.
        try { message = WeaponFireEvent.Parser.ParseFrom(payload); }
        catch (Exception ex) { reason = "weapon-fire-parse-" + ex.GetType().Name; return false; }
        return TryDecode(message, out data, out reason);
    }

    private static bool TryValidate(in WeaponFireEventData data, out string reason)
    {
        reason = null;
        if (data.ClientId < 0) { reason = "weapon-fire-client-" + data.ClientId; return false; }
        if (data.EventId == 0) { reason = "weapon-fire-event-id-zero"; return false; }
        if (data.ServerTick < 0) { reason = "weapon-fire-server-tick-" + data.ServerTick; return false; }
        if (!ProjectileFireKinds.IsKnown(data.Kind)) { reason = "weapon-fire-kind-" + data.Kind; return false; }
        // 1e10 bounds the squared length, so positions more than 100000 units from the origin are
        // refused.
        if (!IsFinite(data.Position) || data.Position.LengthSquared() > 1e10f)
        { reason = "weapon-fire-position"; return false; }
        if (!IsFinite(data.Direction) || data.Direction.LengthSquared() < 0.000001f)
        { reason = "weapon-fire-direction"; return false; }
        return true;
    }

    private static bool IsFinite(Vector3 value) =>
        !float.IsNaN(value.X) && !float.IsInfinity(value.X) &&
        !float.IsNaN(value.Y) && !float.IsInfinity(value.Y) &&
        !float.IsNaN(value.Z) && !float.IsInfinity(value.Z);

    private static bool TryReadVec3(Vec3 message, out Vector3 value)
    {
        // The out value is assigned on every path; a missing sub-message returns false instead of
        // being read as the origin.
        value = Vector3.Zero;
        if (message == null) return false;
        value = new Vector3(message.X, message.Y, message.Z);
        return IsFinite(value);
    }

    private static Vec3 ToVec3(Vector3 value) => new Vec3 { X = value.X, Y = value.Y, Z = value.Z };
}
