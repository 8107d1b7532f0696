/*
 * Validates voice packets arriving from the wire and holds the wire rules for them: the allowed
 * flag bits, the per-packet byte size and wrap-aware sequence ordering. TryValidate checks fields
 * in a fixed order and returns the first failure as a reason string. IsFormatFailure lets callers
 * tell format rejections apart from other ones.
 */
namespace LanriZo.Net
{
    using LanriZo.Protocol.Voice;
    using LanriZo.Voice;

    /// <summary>
    /// 一个 VoicePacket 从线上进来时必须先过这一道校验；拒绝时给出原因文本。
    /// </summary>
    public static class VoicePacketPolicy
    {
        /// <summary>
        /// fromClient 表示这包刚从某位客户端那边收到、正在被服务端转发。
        /// 那一侧的 SourceClientId 必须由收方按连接填写，不能让客户端自己报。
        /// </summary>
        public static bool TryValidate(VoicePacket packet, bool fromClient, out string reason)
        {
            reason = null;
            if (packet == null)
            {
                reason = "voice-packet-null";
                return false;
            }
            // A packet straight from a client must leave the source id at 0, because the receiver
            // assigns it per connection.
            if (fromClient && packet.SourceClientId != 0)
            {
                reason = "voice-source-nonzero-" + packet.SourceClientId;
                return false;
            }
            // Packets relayed by the server carry the real source id, which may be 0 or positive.
            if (!fromClient && packet.SourceClientId < 0)
            {
                reason = "voice-source-negative-" + packet.SourceClientId;
                return false;
            }
            // 序号从 1 起，0 表示「无记录」（见 IsNewer）。
            if (packet.Sequence == 0u)
            {
                reason = "voice-sequence-zero";
                return false;
            }
            // Only bits 1 and 2 may be set, which are the two flags BuildFlags produces. For
            // example, Flags 4 fails here.
            if ((packet.Flags & ~3u) != 0u)
            {
                reason = "voice-flags-" + packet.Flags;
                return false;
            }
            if (packet.Format == 0u)
            {
                reason = "voice-format-missing";
                return false;
            }
            VoiceQuality quality;
            if (!VoiceProfiles.TryFromWireId(packet.Format, out quality))
            {
                reason = "voice-format-unknown-" + packet.Format;
                return false;
            }
            // A missing Data array is reported as length -1 in the reason.
            int length = packet.Data == null ? -1 : packet.Data.Length;
            int expected = VoiceFormat.EncodedBytes(quality);
            if (length != expected)
            {
                reason = "voice-data-" + length + "-for-" + VoiceProfiles.Name(quality);
                return false;
            }
            return true;
        }

        public static bool IsFormatFailure(string reason)
        {
            // Matches both voice-format-missing and voice-format-unknown- reasons, compared
            // ordinally.
            return reason != null && reason.StartsWith("voice-format-", System.StringComparison.Ordinal);
        }

        public static uint BuildFlags(bool talkStart, bool talkEnd)
        {
            uint flags = 0u;
            if (talkStart)
                flags |= 1u;
            if (talkEnd)
                flags |= 2u;
            return flags;
        }

        /// <summary>
        /// 一包语音上线的字节数：载荷加 16 字节包头。
        /// </summary>
        public static int WireBytes(int payloadBytes)
        {
            return payloadBytes + 16;
        }

        public static int WireBytes(VoiceQuality quality)
        {
            return WireBytes(VoiceFormat.EncodedBytes(quality));
        }

        /// <summary>
        /// sequence 是无符号、回绕语义。32 位回绕在长会话里是正确行为，
        /// 直接比大小会把「回绕」和「乱序/重放」当成同一件事，所以按差值的
        /// 符号比较。last 为 0 表示还没有记录，任何序号都算更新。
        /// </summary>
        public static bool IsNewer(uint sequence, uint last)
        {
            // Example: last 0xFFFFFFFF and sequence 1 give a difference of 2, so sequence 1 counts
            // as newer after the wrap. An equal sequence gives 0 and is not newer, and anything up
            // to 2^31 behind comes out negative.
            return last == 0u || unchecked((int)(sequence - last)) > 0;
        }
    }
}
