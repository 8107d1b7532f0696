using System;
using LanriZo.Protocol;

namespace LanriZo.Net
{
    /// <summary>
    /// Framing of the TCP link: a fixed 16-byte header, then the payload. The header holds, all
    /// little-endian, the payload length (int32, offset 0), the sequence (int64, offset 4) and the
    /// message type id (int32, offset 12). Type ids must lie in the registry's id space (1..1999).
    /// </summary>
    public static class TerrainFrame
    {
        public const int HeaderBytes = 16;
        /// <summary>
        /// Largest payload a header may announce. A header above it is a protocol violation, so a
        /// corrupt or hostile length never makes the receiver allocate an unbounded buffer.
        /// </summary>
        public const int MaxPayloadBytes = 16 * 1024 * 1024;

        public static bool TryReadHeader(byte[] header, int offset, out int length, out long sequence, out MessageType type)
        {
            length = 0; sequence = 0; type = default;
            if (header == null || offset < 0 || offset + HeaderBytes > header.Length) return false;
            int len = ReadInt32(header, offset);
            int typeId = ReadInt32(header, offset + 12);
            if (len < 0 || len > MaxPayloadBytes || !MessageRegistry.IsValidId(typeId)) return false;
            length = len;
            sequence = ReadInt64(header, offset + 4);
            type = (MessageType)typeId;
            return true;
        }

        /// <summary>Throws when the frame could not be read back by <see cref="TryReadHeader"/>.</summary>
        public static void Validate(MessageType type, byte[] payload)
        {
            if (!MessageRegistry.IsValidId((int)type))
                throw new ArgumentOutOfRangeException(nameof(type), "帧类型 id " + (int)type + " 不在 1.." + MessageRegistry.ThirdPartyMax + " 内");
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (payload.Length > MaxPayloadBytes)
                throw new ArgumentOutOfRangeException(nameof(payload), "帧负载 " + payload.Length + " 字节超过上限 " + MaxPayloadBytes);
        }

        public static byte[] Encode(long sequence, MessageType type, byte[] payload)
        {
            payload = payload ?? Array.Empty<byte>();
            Validate(type, payload);
            byte[] frame = new byte[HeaderBytes + payload.Length];
            EncodeTo(frame, sequence, type, payload);
            return frame;
        }

        /// <summary>Writes header and payload at the start of <paramref name="buffer"/> (16 + payload bytes).</summary>
        public static void EncodeTo(byte[] buffer, long sequence, MessageType type, byte[] payload)
        {
            payload = payload ?? Array.Empty<byte>();
            if (buffer == null || buffer.Length < HeaderBytes + payload.Length)
                throw new ArgumentException("帧缓冲不足 " + (HeaderBytes + payload.Length) + " 字节", nameof(buffer));
            WriteInt32(buffer, 0, payload.Length);
            WriteInt64(buffer, 4, sequence);
            WriteInt32(buffer, 12, (int)type);
            Buffer.BlockCopy(payload, 0, buffer, HeaderBytes, payload.Length);
        }

        public static void WriteInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        public static void WriteInt64(byte[] buffer, int offset, long value)
        {
            WriteInt32(buffer, offset, (int)value);
            WriteInt32(buffer, offset + 4, (int)(value >> 32));
        }

        public static int ReadInt32(byte[] buffer, int offset)
        {
            return buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24);
        }

        public static long ReadInt64(byte[] buffer, int offset)
        {
            return (uint)ReadInt32(buffer, offset) | ((long)ReadInt32(buffer, offset + 4) << 32);
        }
    }
}
