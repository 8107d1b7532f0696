using LanriZo.Protocol.Effects;

namespace LanriZo.Net;

/// <summary>
/// Converts campfire extinguish snapshots to and from the CampfireExtinguishEvent protocol message,
/// applying the same bounds in both directions so neither side builds or accepts an out-of-range
/// event. TryEncode validates before building the message, Encode wraps it and throws on failure,
/// and TryDecode repeats the checks on the received fields before building the snapshot.
/// </summary>
public static class CampfireExtinguishCodec
{
    public static bool TryEncode(in global::LanriZo.Net.CampfireExtinguishData data, out CampfireExtinguishEvent? message, out string? reason)
    {
        message = null;
        // On failure message stays null and reason names the first rule broken, for example
        // "cell-y-300" for Y = 300.
        if (!TryValidate(in data, out reason))
        {
            return false;
        }
        message = new CampfireExtinguishEvent
        {
            ClientId = data.ClientId,
            ServerTick = data.ServerTick,
            EventId = data.EventId,
            X = data.X,
            Y = data.Y,
            Z = data.Z
        };
        reason = null;
        return true;
    }

    public static CampfireExtinguishEvent Encode(in global::LanriZo.Net.CampfireExtinguishData data)
    {
        if (!TryEncode(in data, out var message, out var reason))
        {
            // Turns a validation failure into InvalidOperationException, so callers that cannot
            // guarantee valid data should use TryEncode.
            throw new System.InvalidOperationException("CampfireExtinguishEvent 无法编码：" + reason);
        }
        return message!;
    }

    public static bool TryDecode(CampfireExtinguishEvent? message, out global::LanriZo.Net.CampfireExtinguishData data, out string? reason)
    {
        data = default;
        if (message == null)
        {
            reason = "null"; return false;
        }
        // Checks run in the same order as TryValidate: zero event id, negative tick, negative
        // client id, Y outside 0 to 255, then X or Z beyond 30,000,000 either way; the first
        // failure wins and data stays default.
        if (message.EventId == 0u) { reason = "event-id-zero"; return false; }
        if (message.ServerTick < 0) { reason = "server-tick-negative"; return false; }
        if (message.ClientId < 0) { reason = "client-id-negative"; return false; }
        if (message.Y < 0 || message.Y > 255) { reason = "cell-y-" + message.Y; return false; }
        if (message.X < -30_000_000 || message.X > 30_000_000
            || message.Z < -30_000_000 || message.Z > 30_000_000)
        {
            reason = "cell-xz-" + message.X + "," + message.Z; return false;
        }
        data = new global::LanriZo.Net.CampfireExtinguishData(message.ClientId, message.ServerTick, message.EventId, message.X, message.Y, message.Z);
        reason = null;
        return true;
    }

    private static bool TryValidate(in global::LanriZo.Net.CampfireExtinguishData data, out string? reason)
    {
        if (data.EventId == 0u) { reason = "event-id-zero"; return false; }
        if (data.ServerTick < 0) { reason = "server-tick-negative"; return false; }
        if (data.ClientId < 0) { reason = "client-id-negative"; return false; }
        if (data.Y < 0 || data.Y > 255) { reason = "cell-y-" + data.Y; return false; }
        if (data.X < -30_000_000 || data.X > 30_000_000
            || data.Z < -30_000_000 || data.Z > 30_000_000)
        {
            reason = "cell-xz-" + data.X + "," + data.Z; return false;
        }
        reason = null;
        return true;
    }
}
