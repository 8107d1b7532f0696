/*
 * Converts water splash events between the in-game WaterSplashEventData struct and the
 * WaterSplashEvent protobuf message, with checks in both directions. Encoding runs TryValidate
 * first and only then builds the message; Encode is the throwing form. Decoding from bytes parses
 * with the generated parser and then hands the message to the message overload. That overload
 * checks the header fields, the splash count and every position before building the result. Every
 * failure path leaves the output at its default and sets a short reason string.
 */
using Engine;
using Google.Protobuf;
using LanriZo.Protocol.Effects;
using LanriZo.Protocol.Position;

namespace LanriZo.Net
{
    /// <summary>
    /// 水波事件报文的编解码与校验。一包最多 16 个落点。
    /// </summary>
    public static class WaterSplashCodec
    {
        public static bool TryEncode(in WaterSplashEventData data, out WaterSplashEvent message, out string reason)
        {
            message = null;
            // Validation runs before any message is built, so an invalid event never yields a
            // partially filled message.
            if (!TryValidate(in data, out reason))
                return false;
            WaterSplashEvent result = new WaterSplashEvent
            {
                ServerTickMs = data.ServerTickMs,
                EventId = data.EventId
            };
            // Splashes are copied in order, one WaterSplash per entry, with positions converted to
            // the protocol Vec3.
            for (int i = 0; i < data.Splashes.Length; i++)
            {
                WaterSplashData splash = data.Splashes[i];
                result.Splashes.Add(new WaterSplash
                {
                    Position = ToVec3(splash.Position),
                    Large = splash.Large,
                    Sound = splash.Sound
                });
            }
            message = result;
            return true;
        }

        public static byte[] Encode(in WaterSplashEventData data)
        {
            // Any validation failure becomes an InvalidOperationException carrying the reason.
            if (!TryEncode(in data, out WaterSplashEvent message, out string reason))
                throw new System.InvalidOperationException("水花事件编解码失败：" + reason);
            return message.ToByteArray();
        }

        /// <summary>
        /// 解码，同时做收端防护：负时刻、事件 ID 为 0、空载荷、超过 16 个落点、
        /// 空项，以及坐标非有限或任一分量绝对值超过 3e7。
        /// </summary>
        public static bool TryDecode(WaterSplashEvent message, out WaterSplashEventData data, out string reason)
        {
            data = default(WaterSplashEventData);
            reason = null;
            if (message == null)
            {
                reason = "splash-event-null";
                return false;
            }
            if (message.ServerTickMs < 0L)
            {
                reason = "splash-tick-" + message.ServerTickMs;
                return false;
            }
            if (message.EventId == 0u)
            {
                reason = "splash-event-id-zero";
                return false;
            }
            // A null Splashes collection is treated as empty and rejected as splash-empty.
            int count = message.Splashes == null ? 0 : message.Splashes.Count;
            if (count <= 0)
            {
                reason = "splash-empty";
                return false;
            }
            // The cap is WaterSplashPolicy.MaxSplashesPerEvent, the same limit TryValidate applies
            // on the sending side.
            if (count > WaterSplashPolicy.MaxSplashesPerEvent)
            {
                reason = "splash-count-" + count;
                return false;
            }
            // data is assigned only after every splash passes, so a failure at any index leaves it
            // at default.
            WaterSplashData[] result = new WaterSplashData[count];
            for (int i = 0; i < count; i++)
            {
                WaterSplash splash = message.Splashes[i];
                if (splash == null)
                {
                    reason = "splash-null-" + i;
                    return false;
                }
                Vector3 position;
                // Rejects a missing position, a non-finite coordinate, or any single component
                // beyond 3e7 in absolute value.
                if (!TryReadVec3(splash.Position, out position))
                {
                    reason = "splash-position-" + i;
                    return false;
                }
                result[i] = new WaterSplashData(position, splash.Large, splash.Sound);
            }
            data = new WaterSplashEventData(message.ServerTickMs, message.EventId, result);
            return true;
        }

        public static bool TryDecode(byte[] payload, out WaterSplashEventData data, out string reason)
        {
            data = default(WaterSplashEventData);
            reason = null;
            // Null or empty bytes are rejected before parsing.
            if (payload == null || payload.Length == 0)
            {
                reason = "splash-empty-payload";
                return false;
            }
            WaterSplashEvent message;
            try
            {
                // Parse exceptions are caught and reported by exception type name, so malformed
                // bytes give false rather than a throw.
                message = WaterSplashEvent.Parser.ParseFrom(payload);
            }
            catch (System.Exception ex)
            {
                reason = "splash-parse-" + ex.GetType().Name;
                return false;
            }
            return TryDecode(message, out data, out reason);
        }

        /// <summary>
        /// Sending-side checks: the tick is non-negative, the event id is non-zero, there are
        /// between one and MaxSplashesPerEvent splashes, and each position is finite.
        /// </summary>
        private static bool TryValidate(in WaterSplashEventData data, out string reason)
        {
            reason = null;
            if (data.ServerTickMs < 0L)
            {
                reason = "splash-tick-" + data.ServerTickMs;
                return false;
            }
            if (data.EventId == 0u)
            {
                reason = "splash-event-id-zero";
                return false;
            }
            if (data.Splashes == null || data.Splashes.Length == 0)
            {
                reason = "splash-empty";
                return false;
            }
            if (data.Splashes.Length > WaterSplashPolicy.MaxSplashesPerEvent)
            {
                reason = "splash-count-" + data.Splashes.Length;
                return false;
            }
            for (int i = 0; i < data.Splashes.Length; i++)
            {
                // 900000000000000 is 3e7 squared, so this bounds the length of the position vector
                // at 3e7.
                if (!IsFinite(data.Splashes[i].Position) ||
                    data.Splashes[i].Position.LengthSquared() > 900000000000000f)
                {
                    reason = "splash-position-" + i;
                    return false;
                }
            }
            return true;
        }

        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.X) && !float.IsInfinity(value.X)
                && !float.IsNaN(value.Y) && !float.IsInfinity(value.Y)
                && !float.IsNaN(value.Z) && !float.IsInfinity(value.Z);
        }

        private static Vec3 ToVec3(Vector3 value)
        {
            return new Vec3
            {
                X = value.X,
                Y = value.Y,
                Z = value.Z
            };
        }

        private static bool TryReadVec3(Vec3 message, out Vector3 value)
        {
            value = Vector3.Zero;
            if (message == null)
                return false;
            Vector3 raw = new Vector3(message.X, message.Y, message.Z);
            // Finiteness is checked first because comparisons with NaN are always false, so a NaN
            // would slip through the range test below.
            if (!IsFinite(raw))
                return false;
            // Each axis is bounded on its own. For example, X = 3.1e7 is rejected even when Y and
            // Z are 0.
            if (MathUtils.Abs(message.X) > 30000000f ||
                MathUtils.Abs(message.Y) > 30000000f ||
                MathUtils.Abs(message.Z) > 30000000f)
                return false;
            value = raw;
            return true;
        }
    }
}
