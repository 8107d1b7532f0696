/*
 * Holds the authority's answer to a cell edit. ClientEditDecision is a mutable field holder for
 * one outcome. CellEditResultCodec converts a result (sequence, accepted flag, cell coordinates,
 * contents, data, reason text, has-value flag) to and from protobuf CellEditResult bytes. Encode
 * turns a null reason into an empty string. TryDecode succeeds only when parsing works and the
 * sequence is positive.
 */
using System;
using Google.Protobuf;
using LanriZo.Protocol.Authority;

namespace LanriZo.Terrain
{
    /// <summary>Authority-to-requester cell edit result.</summary>
    public sealed class ClientEditDecision
    {
        public long Sequence;
        public bool Accepted;
        public int X;
        public int Y;
        public int Z;
        public int Contents;
        public int Data;
        public bool Duplicate;
        public bool HasValue;
        /// <summary>
        /// Starts empty rather than null, the same rule the codec applies to reason text.
        /// </summary>
        public string Reason = string.Empty;
    }

    public static class CellEditResultCodec
    {
        /// <summary>
        /// hasValue defaults to true, so callers that leave it out report a value.
        /// </summary>
        public static byte[] Encode(long sequence, bool accepted,
            int x, int y, int z, int contents, int data, string reason,
            bool hasValue = true)
        {
            return new CellEditResult
            {
                Sequence = sequence,
                Accepted = accepted,
                X = x,
                Y = y,
                Z = z,
                Contents = contents,
                Data = data,
                Reason = reason ?? string.Empty,
                HasValue = hasValue
            }.ToByteArray();
        }

        public static bool TryDecode(byte[] payload, out long sequence, out bool accepted,
            out int x, out int y, out int z, out int contents, out int data,
            out string reason, out bool hasValue)
        {
            sequence = 0L; accepted = false; x = y = z = 0;
            // hasValue starts as true, matching the Encode default, so a failed decode still
            // reports true here.
            contents = data = 0; reason = string.Empty; hasValue = true;
            if (payload == null || payload.Length == 0) return false;
            try
            {
                CellEditResult result = CellEditResult.Parser.ParseFrom(payload);
                sequence = result.Sequence;
                accepted = result.Accepted;
                x = result.X;
                y = result.Y;
                z = result.Z;
                contents = result.Contents;
                data = result.Data;
                // The null fallback keeps reason non-null on every return path.
                reason = result.Reason ?? string.Empty;
                hasValue = result.HasValue;
                // A parsed result with sequence 0 or less returns false even though the outputs
                // are already filled.
                return sequence > 0L;
            }
            catch (Exception) { return false; }
        }
    }
}
