/*
 * Host side of a world download. Prepare or PrepareFromPak stores a pak, clamps the chunk size and
 * picks a fresh transfer id. The client drops chunks that arrive before a begin, so SendBegin goes
 * first; Tick is then called each tick until InProgress turns false, and SendEnd closes the run.
 * Resend answers the joiner's missing lists under the same id. Chunks are cut from the pak on the
 * fly, each with a checksum from WorldTransferReceiver.ComputeChecksum. IDownloadedWorldStore
 * describes where downloaded worlds and their sessions are recorded.
 */
namespace LanriZo.Transfer;

using System;
using System.Collections.Generic;
using System.Threading;
using LanriZo.Join;
using LanriZo.Protocol;

/// <summary>已下载世界的登记与会话存储。</summary>
public interface IDownloadedWorldStore {
    void Register(string directory);
    IReadOnlyList<string> Registered { get; }
    void SaveRegistry(IReadOnlyList<string> directories);
    bool Delete(string directory, out string reason);
    void RegisterSession(string directory, string sessionId, long baseSequence);
    bool TryGetSession(string directory, out string sessionId, out long baseSequence);
    void ForgetSession(string directory);
    /// <summary>
    /// Matches against Registered without regard to case; a null or empty name, or a null list,
    /// gives false.
    /// </summary>
    public bool IsDownloaded(string directory) {
        if (string.IsNullOrEmpty(directory)) {
            return false;
        }
        var list = Registered;
        if (list == null) {
            return false;
        }
        for (int i = 0; i < list.Count; i++) {
            if (string.Equals(list[i], directory, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// 主机侧：把世界打 pak，按 WorldChunk 流式发给单个加入者。
/// 每个 tick 至多发 ChunksPerTick 个分片，让可靠通道自己的发送队列消化，不在本类里建第二套队列。
/// </summary>
public sealed class WorldTransferHost {
    /// <summary>
    /// The starting point comes from Environment.TickCount with the sign bit cleared.
    /// </summary>
    private static int s_transferIdSeed = Environment.TickCount & 0x7fffffff;
    private static int NextTransferId() {
        // transferId 是运行期会话标识，而不是持久化字段；Interlocked 保证并发调用拿到不同的 ID。
        int value;
        do {
            // Masking keeps ids non-negative, and the loop skips 0, which AbortPendingSend uses to
            // mean no transfer. Example: a seed of 0x7fffffff increments to 0x80000000, masks to
            // 0, and the next pass returns 1.
            value = Interlocked.Increment(ref s_transferIdSeed) & 0x7fffffff;
        } while (value == 0);
        return value;
    }

    public WorldTransferHost(ITransferChannel channel) {
        m_channel = channel;
    }

    private readonly ITransferChannel m_channel;
    private byte[] m_pak;
    private int m_chunkCount;
    private int m_chunkBytes;
    private int m_transferId;
    private int m_nextIndex;

    public string WorldName { get; private set; } = string.Empty;
    public int ChunksPerTick { get; set; } = 8;
    public long ChunksSent { get; private set; }
    public long BytesSent { get; private set; }
    public bool InProgress => m_pak != null && m_nextIndex < m_chunkCount;

    private string m_directoryName = string.Empty;
    public string SessionId { get; private set; } = string.Empty;
    public IReadOnlyDictionary<string, long> RandomStates { get; private set; } = new Dictionary<string, long>(StringComparer.Ordinal);

    public bool Prepare(string worldDirectory, string worldName, string directoryName, string sessionId, long baseSequence, int chunkBytes = 49152, int randomSeed = 0, IReadOnlyDictionary<string, long> randomStates = null) {
        byte[] pak = WorldPack.Pack(worldDirectory, out int fileCount, out long worldBytes);
        // An empty pak leaves all previous state untouched and returns false.
        if (pak.Length == 0) {
            return false;
        }
        m_pak = pak;
        // Chunk size is clamped to 1024..61376, whose upper bound is the same one the client's
        // HandleBegin enforces. For example, 100 becomes 1024 and 70000 becomes 61376.
        m_chunkBytes = Math.Max(1024, Math.Min(chunkBytes, 61376));
        m_chunkCount = WorldTransferReceiver.PlanChunkCount(m_pak.Length, m_chunkBytes);
        m_nextIndex = 0;
        m_transferId = NextTransferId();
        ChunksSent = 0;
        BytesSent = 0;
        WorldName = worldName ?? string.Empty;
        m_directoryName = directoryName ?? string.Empty;
        SessionId = sessionId ?? string.Empty;
        BaseSequence = baseSequence;
        RandomSeed = randomSeed;
        // The states are copied into a new ordinal-keyed dictionary, so later changes to the
        // caller's dictionary do not reach the Begin message.
        RandomStates = randomStates == null ? new Dictionary<string, long>(StringComparer.Ordinal) : new Dictionary<string, long>(randomStates, StringComparer.Ordinal);
        WorldBytes = worldBytes;
        FileCount = fileCount;
        return true;
    }

    public long WorldBytes { get; private set; }
    public int FileCount { get; private set; }
    public int ChunkCount => m_chunkCount;
    public int TransferId => m_transferId;
    public long BaseSequence { get; private set; }
    public int RandomSeed { get; private set; }

    /// <summary>直接用一个已经打好的 pak 字节流发送，跳过 WorldPack.Pack 的目录枚举。</summary>
    public bool PrepareFromPak(byte[] pak, string worldName, string directoryName, string sessionId, long baseSequence, int chunkBytes = 49152, int randomSeed = 0, IReadOnlyDictionary<string, long> randomStates = null) {
        if (pak == null || pak.Length == 0) {
            return false;
        }
        // The caller's array is kept by reference, not copied, so it must not change while chunks
        // or resends are still being cut from it.
        m_pak = pak;
        m_chunkBytes = Math.Max(1024, Math.Min(chunkBytes, 61376));
        m_chunkCount = WorldTransferReceiver.PlanChunkCount(m_pak.Length, m_chunkBytes);
        m_nextIndex = 0;
        m_transferId = NextTransferId();
        ChunksSent = 0;
        BytesSent = 0;
        WorldName = worldName ?? string.Empty;
        m_directoryName = directoryName ?? string.Empty;
        SessionId = sessionId ?? string.Empty;
        BaseSequence = baseSequence;
        RandomSeed = randomSeed;
        RandomStates = randomStates == null ? new Dictionary<string, long>(StringComparer.Ordinal) : new Dictionary<string, long>(randomStates, StringComparer.Ordinal);
        WorldBytes = pak.Length;
        FileCount = 0;
        return true;
    }

    /// <summary>同一个加入者重新要这个世界时，用同一份 pak 重发一遍。</summary>
    public void Restart() {
        // The sent counters keep accumulating across restarts. The new id makes the client reject
        // chunks of the old run, so a fresh SendBegin is needed.
        m_nextIndex = 0;
        m_transferId = NextTransferId();
    }

    /// <summary>停止当前迁移并清空全部发送状态。</summary>
    public void AbortPendingSend() {
        // With the pak cleared, InProgress is false, and Tick and Resend send nothing.
        m_pak = null;
        m_chunkCount = 0;
        m_chunkBytes = 0;
        m_nextIndex = 0;
        m_transferId = 0;
        WorldName = string.Empty;
        m_directoryName = string.Empty;
        SessionId = string.Empty;
        BaseSequence = 0;
        RandomSeed = 0;
        RandomStates = new Dictionary<string, long>(StringComparer.Ordinal);
        WorldBytes = 0;
        FileCount = 0;
        ChunksSent = 0;
        BytesSent = 0;
    }

    /// <summary>每个 tick 至多发一小批，剩余由可靠通道自己的队列消化。返回本 tick 实际发出的分片数。</summary>
    public int Tick() {
        if (!InProgress || !m_channel.IsConnected) {
            return 0;
        }
        int sent = 0;
        // A ChunksPerTick of 0 or less sends nothing.
        int want = ChunksPerTick;
        while (want > 0 && m_nextIndex < m_chunkCount) {
            int offset = m_nextIndex * m_chunkBytes;
            // Only the last chunk is short: with a 100000-byte pak and 49152-byte chunks, index 2
            // starts at 98304 and carries 1696 bytes.
            int length = Math.Min(m_chunkBytes, m_pak.Length - offset);
            long checksum = WorldTransferReceiver.ComputeChecksum(m_pak, offset, length);
            byte[] payload = WorldTransferCodec.EncodeChunk(m_transferId, m_nextIndex, m_chunkCount, checksum, m_pak, offset, length);
            // On a refused send the index is not advanced, so the same chunk is tried first on the
            // next tick.
            if (!m_channel.TrySend(MessageType.WorldChunk, payload)) {
                break;
            }
            m_nextIndex++;
            want--;
            sent++;
            ChunksSent++;
            BytesSent += length;
        }
        return sent;
    }

    public bool SendBegin() {
        // Reports the whole pak length as total bytes. After AbortPendingSend this is 0, which the
        // client's HandleBegin rejects.
        return m_channel.TrySend(MessageType.WorldBegin, WorldTransferCodec.EncodeBegin(m_transferId, WorldName, m_directoryName, m_pak?.Length ?? 0, m_chunkCount, m_chunkBytes, SessionId, BaseSequence, RandomSeed, RandomStates));
    }

    public bool SendEnd(bool ok, string reason) {
        return m_channel.TrySend(MessageType.WorldEnd, WorldTransferCodec.EncodeEnd(m_transferId, ok, reason));
    }

    /// <summary>按加入者回报的缺片清单补发指定分片，不重开会话。</summary>
    public int Resend(IReadOnlyList<int> indexes) {
        if (m_pak == null || indexes == null) {
            return 0;
        }
        int sent = 0;
        for (int i = 0; i < indexes.Count; i++) {
            int index = indexes[i];
            // Out-of-range indexes are skipped. Resends neither advance m_nextIndex nor count in
            // ChunksSent or BytesSent, and the first refused send stops the batch.
            if (index < 0 || index >= m_chunkCount) {
                continue;
            }
            int offset = index * m_chunkBytes;
            int length = Math.Min(m_chunkBytes, m_pak.Length - offset);
            long checksum = WorldTransferReceiver.ComputeChecksum(m_pak, offset, length);
            if (!m_channel.TrySend(MessageType.WorldChunk, WorldTransferCodec.EncodeChunk(m_transferId, index, m_chunkCount, checksum, m_pak, offset, length))) {
                break;
            }
            sent++;
        }
        return sent;
    }
}
