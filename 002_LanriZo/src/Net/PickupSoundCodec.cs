/*
 * Converts pickup sound events between the in-memory PickupSoundEventData struct and the protobuf
 * PickupSoundEvent message. Both directions apply the same checks: a positive source client, a
 * non-negative tick, a nonzero event id and a position accepted by PickupSoundPolicy. TryEncode
 * and the message TryDecode report a failure as a short reason string. Encode turns a failed
 * TryEncode into an exception. The byte TryDecode parses the payload first and then hands the
 * message to the message TryDecode.
 */
using System;
using Google.Protobuf;
using LanriZo.Protocol.Entities;
using LanriZo.Protocol.Position;

namespace LanriZo.Net
{
    public static class PickupSoundCodec
    {
        public static bool TryEncode(in PickupSoundEventData data,
                                     out PickupSoundEvent message,
                                     out string reason)
        {
            // message is set to null before validation, so a false return always leaves it null.
            message = null;
            if (!TryValidate(in data, out reason))
            {
                return false;
            }

            message = new PickupSoundEvent
            {
                SourceClientId = data.SourceClientId,
                ServerTickMs = data.ServerTickMs,
                EventId = data.EventId,
                Position = new Vec3
                {
                    X = data.Position.X,
                    Y = data.Position.Y,
                    Z = data.Position.Z,
                },
            };
            return true;
        }

        public static byte[] Encode(in PickupSoundEventData data)
        {
            if (!TryEncode(in data, out PickupSoundEvent message, out string reason))
            {
                // The reason from TryValidate is appended, so a zero event id gives a message
                // ending in pickup-sound-event-id-zero.
                throw new InvalidOperationException("拾取声音事件编码失败：" + reason);
            }

            return message.ToByteArray();
        }

        public static bool TryDecode(PickupSoundEvent message,
                                     out PickupSoundEventData data,
                                     out string reason)
        {
            data = default(PickupSoundEventData);
            reason = null;
            if (message == null)
            {
                reason = "pickup-sound-null";
                return false;
            }

            // These checks run in the same order and with the same reason texts as TryValidate, so
            // an invalid event fails the same way whether it is encoded or decoded; for example
            // SourceClientId -3 gives pickup-sound-source--3.
            if (message.SourceClientId <= 0)
            {
                reason = "pickup-sound-source-" + message.SourceClientId;
                return false;
            }
            if (message.ServerTickMs < 0L)
            {
                reason = "pickup-sound-tick-" + message.ServerTickMs;
                return false;
            }
            if (message.EventId == 0u)
            {
                reason = "pickup-sound-event-id-zero";
                return false;
            }

            // An absent Position submessage becomes NaN on all three axes instead of the origin,
            // so PickupSoundPolicy.IsValidPosition decides whether such a message passes, as it
            // does for any other position.
            global::Engine.Vector3 position = new global::Engine.Vector3(
                message.Position == null ? float.NaN : message.Position.X,
                message.Position == null ? float.NaN : message.Position.Y,
                message.Position == null ? float.NaN : message.Position.Z);
            if (!PickupSoundPolicy.IsValidPosition(position))
            {
                reason = "pickup-sound-position";
                return false;
            }

            data = new PickupSoundEventData(
                message.SourceClientId,
                message.ServerTickMs,
                message.EventId,
                position);
            return true;
        }

        public static bool TryDecode(byte[] payload,
                                     out PickupSoundEventData data,
                                     out string reason)
        {
            data = default(PickupSoundEventData);
            reason = null;
            // Empty input is rejected here, before the parser sees it, with its own reason.
            if (payload == null || payload.Length == 0)
            {
                reason = "pickup-sound-empty-payload";
                return false;
            }

            PickupSoundEvent message;
            try
            {
                message = PickupSoundEvent.Parser.ParseFrom(payload);
            }
            catch (Exception ex)
            {
                // Any parser exception becomes a reason that carries only the exception type name,
                // such as pickup-sound-parse-InvalidProtocolBufferException, so malformed bytes
                // return false instead of throwing.
                reason = "pickup-sound-parse-" + ex.GetType().Name;
                return false;
            }

            return TryDecode(message, out data, out reason);
        }

        /// <summary>
        /// Called only by TryEncode. It stops at the first failing check, so reason names one
        /// problem even when several fields are bad.
        /// </summary>
        private static bool TryValidate(in PickupSoundEventData data, out string reason)
        {
            reason = null;
            if (data.SourceClientId <= 0)
            {
                reason = "pickup-sound-source-" + data.SourceClientId;
                return false;
            }
            if (data.ServerTickMs < 0L)
            {
                reason = "pickup-sound-tick-" + data.ServerTickMs;
                return false;
            }
            if (data.EventId == 0u)
            {
                reason = "pickup-sound-event-id-zero";
                return false;
            }
            if (!PickupSoundPolicy.IsValidPosition(data.Position))
            {
                reason = "pickup-sound-position";
                return false;
            }

            return true;
        }
    }
}
