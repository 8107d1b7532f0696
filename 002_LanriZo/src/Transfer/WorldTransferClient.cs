/*
 * Client side of a world download. HandleBegin validates the announced sizes and creates a
 * receiver, HandleChunk forwards chunks that carry the current transfer id, and HandleEnd
 * assembles the pak or records how many chunks are missing. After an ok end with gaps,
 * RequestMissing is called each tick and asks the host for up to 256 missing indexes at most once
 * per second. Reset returns every field to its idle value, and a host-reported failure resets the
 * client while keeping only the error text.
 */
namespace LanriZo.Transfer;

using System;
using System.Collections.Generic;
using LanriZo.Join;
using LanriZo.Protocol;
using LanriZo.Protocol.Transfer;

/// <summary>
/// 客户端：收 WorldBegin 启动接收，收 WorldChunk 落分片，收 WorldEnd 后若有缺失就发 WorldMissing 讨补发。
/// </summary>
public sealed class WorldTransferClient {
    public WorldTransferClient(ITransferChannel channel) {
        m_channel = channel;
    }

    private readonly ITransferChannel m_channel;
    private WorldTransferReceiver m_receiver;
    private int m_transferId;
    private long m_missingRequestedMs;
    private bool m_endReceived;
    private string m_worldName = string.Empty;
    private string m_directoryName = string.Empty;
    public string SessionId { get; private set; } = string.Empty;
    public IReadOnlyDictionary<string, long> RandomStates { get; private set; } = new Dictionary<string, long>(StringComparer.Ordinal);
    public string RandomStateProblem { get; private set; } = string.Empty;

    public bool Active { get; private set; }
    public int TransferId => m_transferId;
    public string WorldName => m_worldName;
    public string DirectoryName => m_directoryName;
    public long BaseSequence { get; private set; }
    public int Received => m_receiver?.ReceivedCount ?? 0;
    public int Total => m_receiver?.ChunkCount ?? 0;
    public double ProgressPercent => m_receiver?.ProgressPercent ?? 0;
    /// <summary>已收齐时暴露 pak 字节流，供调用方后续解包。</summary>
    public byte[] Assembled { get; private set; }
    public bool Complete { get; private set; }
    public string Error { get; private set; }
    public int RandomSeed { get; private set; }

    public void Reset() {
        m_receiver = null;
        m_transferId = 0;
        m_worldName = string.Empty;
        m_directoryName = string.Empty;
        m_missingRequestedMs = 0;
        m_endReceived = false;
        Assembled = null;
        Complete = false;
        Active = false;
        Error = null;
        SessionId = string.Empty;
        BaseSequence = 0;
        RandomSeed = 0;
        RandomStates = new Dictionary<string, long>(StringComparer.Ordinal);
        RandomStateProblem = string.Empty;
    }

    public bool HandleBegin(WorldBegin message) {
        if (message == null) {
            return false;
        }
        int chunkCount = message.ChunkCount;
        int chunkBytes = message.ChunkBytes;
        int totalBytes = message.TotalBytes;
        if (chunkCount <= 0 || chunkBytes <= 0 || totalBytes <= 0) {
            return false;
        }
        // 主机把分片大小限制在 61376 字节以内，分片数由总字节数与分片大小推出。
        if (chunkBytes > 61376 || chunkCount != WorldTransferReceiver.PlanChunkCount(totalBytes, chunkBytes)) {
            return false;
        }
        m_transferId = message.TransferId;
        m_worldName = message.WorldName ?? string.Empty;
        m_directoryName = message.DirectoryName ?? string.Empty;
        SessionId = message.SessionId ?? string.Empty;
        BaseSequence = message.BaseSequence;
        RandomSeed = message.Random?.Seed ?? 0;
        RandomStates = LanriZo.Terrain.RandomStateCodec.FromMessage(message.Random, out _);
        RandomStateProblem = string.Empty;
        // A new Begin replaces any earlier receiver, which discards chunks already received.
        m_receiver = new WorldTransferReceiver(chunkCount, chunkBytes);
        m_receiver.MaxChunkBytes = chunkBytes;
        m_endReceived = false;
        Assembled = null;
        Complete = false;
        Error = null;
        Active = true;
        return true;
    }

    public bool HandleChunk(WorldChunk message) {
        if (m_receiver == null || message == null) {
            return false;
        }
        // Rejects chunks from another transfer id or with a different total count, such as chunks
        // left over from before the host picked a new id.
        if (message.TransferId != m_transferId || message.Count != m_receiver.ChunkCount) {
            return false;
        }
        byte[] data = message.Data?.ToByteArray() ?? Array.Empty<byte>();
        // Returns true once the header matches; this method does not report whether the receiver
        // kept the chunk.
        m_receiver.Accept(message.Index, data, message.Checksum);
        return true;
    }

    public bool HandleEnd(WorldEnd message, long nowMs) {
        if (m_receiver == null || message == null || message.TransferId != m_transferId) {
            return false;
        }
        // 主机标记传输失败：按取消处理（不再讨补发），只留下主机给的原因。
        if (!message.Ok) {
            Reset();
            // Error is assigned after Reset so that it survives the reset.
            Error = "主机传输失败：" + message.Reason;
            return false;
        }
        m_endReceived = true;
        // 收齐后立刻完成；缺失时由 RequestMissing 按节流发 WorldMissing，主机按清单补发。
        if (Assembled == null) {
            Assembled = m_receiver.Assemble();
            if (Assembled == null) {
                // m_endReceived stays set and the receiver is kept, which lets RequestMissing
                // start asking for the gaps. Assembly is tried again only by a later HandleEnd.
                Error = "分片不齐：" + m_receiver.ReceivedCount + "/" + m_receiver.ChunkCount;
                return false;
            }
        }
        Complete = true;
        Active = false;
        return true;
    }

    /// <summary>每个 tick 调用一次：缺片非空且未在冷却时发 WorldMissing。返回本次请求补发的条数。</summary>
    public int RequestMissing(long nowMs) {
        if (m_receiver == null || m_receiver.IsComplete || !m_endReceived) {
            return 0;
        }
        // The timestamp is updated even when nothing goes out. With calls at 5000 ms and 5600 ms
        // only the first can send, and the next attempt comes at 6000 ms or later.
        if (nowMs - m_missingRequestedMs < 1000) {
            return 0;
        }
        m_missingRequestedMs = nowMs;
        // At most 256 indexes go in one request, so a longer gap list is drained over several
        // rounds.
        var missing = m_receiver.MissingChunks(256);
        if (missing.Count == 0) {
            return 0;
        }
        if (!m_channel.TrySend(MessageType.WorldMissing, WorldTransferCodec.EncodeMissing(m_transferId, missing))) {
            return 0;
        }
        return missing.Count;
    }
}
