/*
 * Converts mount requests and mount states between engine-side structs and protobuf messages, in
 * both directions. The encoders copy every field into a new message and serialize it, and the Vec
 * and Quat helpers are shared by both of them. The decoders reject a null or empty payload or one
 * that will not parse. They then check the required sub-messages and numeric sanity, and build the
 * data struct only if every check passes. Each Try method first sets its result to default and its
 * reason to null, so a false return always comes with a short reason string and a default result.
 */
using System;
using Google.Protobuf;
using LanriZo.Protocol.Mount;
using LanriZo.Protocol.Position;

namespace LanriZo.Net;

/// <summary>机械骑乘 wire 编解码。</summary>
public static class MountNetCodec
{
    /// <summary>
    /// NaN and both infinities fail. Every other float passes, including very large finite values.
    /// </summary>
    private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>
    /// A vector passes only when all three of its components are finite.
    /// </summary>
    private static bool Finite(global::Engine.Vector3 v) => IsFinite(v.X) && IsFinite(v.Y) && IsFinite(v.Z);

    private static Vec3 Vec(global::Engine.Vector3 v) => new() { X = v.X, Y = v.Y, Z = v.Z };

    private static Quat Quat(global::Engine.Quaternion q) => new() { X = q.X, Y = q.Y, Z = q.Z, W = q.W };

    /// <summary>
    /// Values are copied without any checks, so a non-finite pose is still encoded. Only the
    /// decoder refuses it.
    /// </summary>
    public static byte[] EncodeRequest(in MountRequestData request)
    {
        return new MountRequest
        {
            Sequence = request.Sequence,
            Mount = request.Mount,
            MountKey = request.MountKey,
            BodyPosition = Vec(request.BodyPosition),
            BodyRotation = Quat(request.BodyRotation),
            LookAngles = new Vec2 { X = request.LookAngles.X, Y = request.LookAngles.Y },
        }.ToByteArray();
    }

    /// <summary>
    /// Returns false, with a reason, in these cases: a null or empty payload, a parse failure, a
    /// sequence of 0 or less, a missing pose part, or any non-finite pose component.
    /// </summary>
    public static bool TryDecodeRequest(byte[] payload, out MountRequestData request, out string reason)
    {
        request = default;
        reason = null;
        if (payload == null || payload.Length == 0) { reason = "载荷为空"; return false; }

        MountRequest message;
        // A parser exception becomes a reason string that names only the exception type, not its
        // message.
        try { message = MountRequest.Parser.ParseFrom(payload); }
        catch (Exception ex) { reason = "载荷格式错误：" + ex.GetType().Name; return false; }

        // A sequence of 0 or below is refused. For example, -3 gives the reason "sequence--3".
        if (message.Sequence <= 0) { reason = "sequence-" + message.Sequence; return false; }
        // A message-typed field is null when it is absent from the payload, so this catches a
        // request that leaves out any of the three pose parts.
        if (message.BodyPosition == null || message.BodyRotation == null || message.LookAngles == null)
        {
            reason = "pose-missing";
            return false;
        }

        global::Engine.Vector3 bodyPosition = new(message.BodyPosition.X, message.BodyPosition.Y, message.BodyPosition.Z);
        global::Engine.Quaternion bodyRotation = new(message.BodyRotation.X, message.BodyRotation.Y, message.BodyRotation.Z, message.BodyRotation.W);
        global::Engine.Vector2 look = new(message.LookAngles.X, message.LookAngles.Y);
        // For the rotation, all four components are checked for finiteness.
        if (!Finite(bodyPosition) || !float.IsFinite(bodyRotation.X) || !float.IsFinite(bodyRotation.Y) ||
            !float.IsFinite(bodyRotation.Z) || !float.IsFinite(bodyRotation.W) ||
            !float.IsFinite(look.X) || !float.IsFinite(look.Y))
        {
            reason = "pose-nonfinite";
            return false;
        }

        // Mount and MountKey are passed through without any checks.
        request = new MountRequestData(message.Sequence, message.Mount, message.MountKey, bodyPosition, bodyRotation, look);
        return true;
    }

    /// <summary>
    /// Like EncodeRequest, this copies the values as they are, with no validation.
    /// </summary>
    public static byte[] EncodeState(in MountStateData state)
    {
        return new MountState
        {
            RiderClientId = state.RiderClientId,
            Sequence = state.Sequence,
            StateSequence = state.StateSequence,
            State = state.State,
            MountKey = state.MountKey,
            MountPosition = Vec(state.MountPosition),
            MountRotation = Quat(state.MountRotation),
        }.ToByteArray();
    }

    /// <summary>
    /// The checks differ from the request path. The sequence numbers are not tested, the rider id
    /// may be 0 but not negative, and the state must be a kind that MountStateKind recognises.
    /// </summary>
    public static bool TryDecodeState(byte[] payload, out MountStateData state, out string reason)
    {
        state = default;
        reason = null;
        if (payload == null || payload.Length == 0) { reason = "载荷为空"; return false; }

        MountState message;
        try { message = MountState.Parser.ParseFrom(payload); }
        catch (Exception ex) { reason = "载荷格式错误：" + ex.GetType().Name; return false; }

        if (message.RiderClientId < 0) { reason = "rider-" + message.RiderClientId; return false; }
        if (!MountStateKind.IsKnown(message.State)) { reason = "state-" + message.State; return false; }
        if (message.MountPosition == null || message.MountRotation == null)
        {
            reason = "mount-pose-missing";
            return false;
        }

        global::Engine.Vector3 position = new(message.MountPosition.X, message.MountPosition.Y, message.MountPosition.Z);
        global::Engine.Quaternion rotation = new(message.MountRotation.X, message.MountRotation.Y, message.MountRotation.Z, message.MountRotation.W);
        // Only the position is tested for finiteness. The rotation's components pass through as
        // received.
        if (!Finite(position))
        {
            reason = "mount-pose-nonfinite";
            return false;
        }

        state = new MountStateData(message.RiderClientId, message.Sequence, message.StateSequence, message.State, message.MountKey, position, rotation);
        return true;
    }
}
