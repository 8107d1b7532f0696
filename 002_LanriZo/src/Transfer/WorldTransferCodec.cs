/*
 * Converts the four world-transfer messages (begin, chunk, missing and end) to and from protobuf
 * bytes. Encode methods replace null text with empty strings. Each TryDecode method first fills
 * every out parameter with a default, rejects null or empty payloads, and turns any parse
 * exception into a false result. Begin also carries the random seed and the named random states
 * through RandomStateCodec.
 */
namespace LanriZo.Transfer;

using System;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Protocol.Transfer;

/// <summary>
/// 世界下载信令的 protobuf 编解码。
/// </summary>
public static class WorldTransferCodec {

    public static byte[] EncodeBegin(int transferId, string worldName, string directoryName, int totalBytes, int chunkCount, int chunkBytes, string sessionId, long baseSequence) {
        // This short overload sends seed 0 and no random states.
        return EncodeBegin(transferId, worldName, directoryName, totalBytes, chunkCount, chunkBytes, sessionId, baseSequence, 0, null);
    }

    public static byte[] EncodeBegin(int transferId, string worldName, string directoryName, int totalBytes, int chunkCount, int chunkBytes, string sessionId, long baseSequence, int randomSeed, IReadOnlyDictionary<string, long> randomStates) {
        return new WorldBegin {
            TransferId = transferId,
            WorldName = worldName ?? string.Empty,
            DirectoryName = directoryName ?? string.Empty,
            TotalBytes = totalBytes,
            ChunkCount = chunkCount,
            ChunkBytes = chunkBytes,
            SessionId = sessionId ?? string.Empty,
            BaseSequence = baseSequence,
            Random = LanriZo.Terrain.RandomStateCodec.ToMessage(randomSeed, randomStates)
        }.ToByteArray();
    }

    public static bool TryDecodeBegin(byte[] payload, out int transferId, out string worldName, out string directoryName, out int totalBytes, out int chunkCount, out int chunkBytes, out string sessionId, out long baseSequence) {
        return TryDecodeBegin(payload, out transferId, out worldName, out directoryName, out totalBytes, out chunkCount, out chunkBytes, out sessionId, out baseSequence, out _, out _, out _);
    }

    public static bool TryDecodeBegin(byte[] payload, out int transferId, out string worldName, out string directoryName, out int totalBytes, out int chunkCount, out int chunkBytes, out string sessionId, out long baseSequence, out int randomSeed, out Dictionary<string, long> randomStates, out string randomReason) {
        transferId = 0; worldName = null; directoryName = null; totalBytes = 0; chunkCount = 0; chunkBytes = 0; sessionId = string.Empty; baseSequence = 0;
        randomSeed = 0; randomStates = new Dictionary<string, long>(StringComparer.Ordinal); randomReason = null;
        // On failure randomReason holds a reason text, including the exception type and message on
        // a parse error; on success it stays null.
        if (payload == null || payload.Length == 0) {
            randomReason = "载荷为空";
            return false;
        }
        WorldBegin message;
        try {
            message = WorldBegin.Parser.ParseFrom(payload);
        } catch (Exception ex) {
            randomReason = "载荷不是合法 protobuf：" + ex.GetType().Name + " " + ex.Message;
            return false;
        }
        transferId = message.TransferId;
        worldName = message.WorldName ?? string.Empty;
        directoryName = message.DirectoryName ?? string.Empty;
        totalBytes = message.TotalBytes;
        chunkCount = message.ChunkCount;
        chunkBytes = message.ChunkBytes;
        sessionId = message.SessionId ?? string.Empty;
        baseSequence = message.BaseSequence;
        randomSeed = message.Random?.Seed ?? 0;
        // The seed reported by FromMessage replaces the one read from message.Random just above.
        randomStates = LanriZo.Terrain.RandomStateCodec.FromMessage(message.Random, out int seed);
        randomSeed = seed;
        // A parsed message with chunkCount of 0 or less returns false, even though every out value
        // has been filled in.
        return chunkCount > 0;
    }

    public static byte[] EncodeChunk(int transferId, int index, int count, long checksum, byte[] data, int offset, int length) {
        return new WorldChunk {
            TransferId = transferId,
            Index = index,
            Count = count,
            Checksum = checksum,
            Data = Google.Protobuf.ByteString.CopyFrom(data, offset, length)
        }.ToByteArray();
    }

    public static bool TryDecodeChunk(byte[] payload, out int transferId, out int index, out int count, out long checksum, out byte[] data) {
        transferId = 0; index = 0; count = 0; checksum = 0; data = null;
        if (payload == null || payload.Length == 0) {
            return false;
        }
        try {
            var message = WorldChunk.Parser.ParseFrom(payload);
            transferId = message.TransferId;
            index = message.Index;
            count = message.Count;
            checksum = message.Checksum;
            // A message without data yields an empty array rather than null.
            data = message.Data?.ToByteArray() ?? Array.Empty<byte>();
            return true;
        } catch (Exception) {
            return false;
        }
    }

    public static byte[] EncodeMissing(int transferId, IReadOnlyList<int> missing) {
        var message = new WorldMissing { TransferId = transferId };
        // A null list encodes a message with only the transfer id, which decodes to an empty index
        // list.
        if (missing != null) {
            for (int i = 0; i < missing.Count; i++) {
                message.Indexes.Add(missing[i]);
            }
        }
        return message.ToByteArray();
    }

    public static bool TryDecodeMissing(byte[] payload, out int transferId, out List<int> missing) {
        transferId = 0;
        // missing is a fresh list, never null, even when decoding fails.
        missing = new List<int>();
        if (payload == null || payload.Length == 0) {
            return false;
        }
        try {
            var message = WorldMissing.Parser.ParseFrom(payload);
            transferId = message.TransferId;
            for (int i = 0; i < message.Indexes.Count; i++) {
                missing.Add(message.Indexes[i]);
            }
            return true;
        } catch (Exception) {
            return false;
        }
    }

    public static byte[] EncodeEnd(int transferId, bool ok, string reason) {
        return new WorldEnd { TransferId = transferId, Ok = ok, Reason = reason ?? string.Empty }.ToByteArray();
    }

    public static bool TryDecodeEnd(byte[] payload, out int transferId, out bool ok, out string reason) {
        transferId = 0;
        // ok defaults to false, so a payload that fails to decode never reads as success.
        ok = false;
        reason = string.Empty;
        if (payload == null || payload.Length == 0) {
            return false;
        }
        try {
            var message = WorldEnd.Parser.ParseFrom(payload);
            transferId = message.TransferId;
            ok = message.Ok;
            reason = message.Reason ?? string.Empty;
            return true;
        } catch (Exception) {
            return false;
        }
    }
}
