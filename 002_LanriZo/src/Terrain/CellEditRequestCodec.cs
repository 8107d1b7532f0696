/*
 * Converts a cell edit command (sequence, cell coordinates, contents, data and an optional reach)
 * to and from protobuf CellEditRequest bytes. All three Encode overloads end in the field-based
 * one. A ClientCellEdit is therefore always sent without reach, while a ClientEditRequest passes
 * its own reach flag and value. TryDecode succeeds only when parsing works and the sequence is
 * positive, so sequence 0 never counts as a valid command.
 */
using System;
using Google.Protobuf;
using LanriZo.Protocol.Authority;

namespace LanriZo.Terrain
{
    /// <summary>Client-to-world-owner durable cell edit command.</summary>
    public static class CellEditRequestCodec
    {
        public static byte[] Encode(long sequence, int x, int y, int z,
            int contents, int data, bool hasReach = false, float reach = 0f)
        {
            CellEditRequest request = new CellEditRequest
            {
                Sequence = sequence,
                X = x,
                Y = y,
                Z = z,
                Contents = contents,
                Data = data
            };
            // Reach is assigned only when hasReach is true, so TryDecode can tell "no reach" apart
            // from a reach of 0 by reading HasReach.
            if (hasReach)
                request.Reach = reach;
            return request.ToByteArray();
        }

        /// <summary>
        /// ClientCellEdit carries no reach, so this overload always encodes hasReach as false.
        /// </summary>
        public static byte[] Encode(ClientCellEdit edit, long sequence)
            => Encode(sequence, edit.X, edit.Y, edit.Z, edit.Contents, edit.Data);

        public static byte[] Encode(ClientEditRequest request)
        {
            return Encode(request.Sequence, request.X, request.Y, request.Z,
                request.Contents, request.Data, request.HasReach, request.Reach);
        }

        /// <summary>
        /// This overload is for callers that do not need the reach outputs.
        /// </summary>
        public static bool TryDecode(byte[] payload, out long sequence,
            out int x, out int y, out int z, out int contents, out int data)
            => TryDecode(payload, out sequence, out x, out y, out z,
                out contents, out data, out _, out _);

        public static bool TryDecode(byte[] payload, out long sequence,
            out int x, out int y, out int z, out int contents, out int data,
            out bool hasReach, out float reach)
        {
            // On a null or empty payload, or when parsing throws, every output keeps these zero
            // defaults.
            sequence = 0L; x = y = z = 0; contents = data = 0;
            hasReach = false; reach = 0f;
            if (payload == null || payload.Length == 0) return false;
            try
            {
                CellEditRequest request = CellEditRequest.Parser.ParseFrom(payload);
                sequence = request.Sequence;
                x = request.X; y = request.Y; z = request.Z;
                contents = request.Contents; data = request.Data;
                hasReach = request.HasReach;
                reach = request.Reach;
                // A message that parses but has a sequence of 0 or less still fills the outputs
                // and returns false.
                return sequence > 0L;
            }
            catch (Exception) { return false; }
        }
    }
}
