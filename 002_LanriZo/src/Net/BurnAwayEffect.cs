/*
 * Decides which cell writes count as burned away, collects those cells into bounded effect
 * batches, and checks the batches on both the send and receive side. BurnAwayEffectPolicy defines
 * the burn test on the low 10 bits of a cell value and sets the numeric limits.
 * BurnAwayBatchAccumulator gathers unique cells, up to 128 per batch. BurnAwayEffectRateLimiter
 * controls how often a batch may go out. BurnAwayEffectCodec validates each batch and converts
 * between the readonly structs and the protobuf BurnAwayEffect message. On receipt, TryDecode
 * rejects malformed messages, and BurnAwayEffectOrderer then drops repeated or older events by
 * (tick, event id). Encoding and decoding apply the same count, range and uniqueness rules.
 */
using System;
using System.Collections.Generic;
using Engine;
using LanriZo.Protocol.Effects;

namespace LanriZo.Net;

/// <summary>焚毁效果的服务端裁决：判定给谁发（距离）、批量多大（条数/预算）。</summary>
public sealed class BurnAwayEffectPolicy
{
    /// <summary>视觉粒子的最大距离（格）。</summary>
    public const float DebrisDistance = 24.0f;
    /// <summary>音效的最大距离（格）。</summary>
    public const float SoundDistance = 16.0f;
    /// <summary>一批最多播放碎屑粒子的格子数。</summary>
    public const int MaxDebrisPerBatch = 15;
    /// <summary>一批最多播放音效的格子数。</summary>
    public const int MaxSoundsPerBatch = 4;
    /// <summary>一条消息最多条数。</summary>
    public const int MaxCellsPerMessage = 128;
    /// <summary>服务端 pending 上限（不得无限涨）。</summary>
    public const int MaxPendingTargets = 256;
    /// <summary>合包窗口（毫秒）。</summary>
    public const int MinBatchIntervalMs = 100;
    /// <summary>坐标防脏值。</summary>
    public const int MaxCellCoordinate = 30000000;

    /// <summary>取出内容：`cellValue & 1023`。</summary>
    public static int ContentsOf(int cellValue) => cellValue & 1023;

    /// <summary>这次单元格写入是不是"烧没了"：写入前内容非空、写入后为空。</summary>
    public static bool IsBurnedAwayChange(int beforeValue, int afterValue)
        => ContentsOf(beforeValue) != 0 && ContentsOf(afterValue) == 0;
}

/// <summary>焚毁效果的载荷（一次广播）。</summary>
public readonly struct BurnAwayEffectData
{
    public BurnAwayEffectData(int clientId, long serverTick, uint eventId, BurnAwayCellData[] cells)
    {
        ClientId = clientId;
        ServerTick = serverTick;
        EventId = eventId;
        // A null array is replaced by an empty one, so Describe and the codec can read
        // Cells.Length safely. Encoding still refuses an empty batch with "cells-empty". A
        // default-constructed struct skips this constructor and leaves Cells null, which is why
        // TryValidate also tests for null.
        Cells = cells ?? Array.Empty<BurnAwayCellData>();
    }

    /// <summary>发起写入的客户端 ID。</summary>
    public int ClientId { get; }
    /// <summary>写入发生时的服务端 tick。</summary>
    public long ServerTick { get; }
    /// <summary>事件 ID，0=缺失。</summary>
    public uint EventId { get; }
    /// <summary>
    /// The array reference is stored as passed, not copied. The struct being readonly does not stop
    /// a holder of the same array from replacing its elements later.
    /// </summary>
    public BurnAwayCellData[] Cells { get; }

    public string Describe() => "id=" + EventId + " tick=" + ServerTick + " client=" + ClientId
        + " cells=" + Cells.Length;
}

/// <summary>单个焚毁单元格。</summary>
public readonly struct BurnAwayCellData
{
    public BurnAwayCellData(int x, int y, int z, bool sizzle)
    {
        X = x; Y = y; Z = z; Sizzle = sizzle;
    }
    public int X { get; }
    public int Y { get; }
    public int Z { get; }
    /// <summary>这个格子是否播放嘶嘶声。</summary>
    public bool Sizzle { get; }

    public string Describe() => "(" + X + "," + Y + "," + Z + ")" + (Sizzle ? "+sizzle" : "");
}

/// <summary>线格式编解码（decode 不可信：坐标越界/条数超限一律拒绝）。</summary>
public static class BurnAwayEffectCodec
{
    /// <summary>编码（先做与解码相同的校验）。</summary>
    public static bool TryEncode(in BurnAwayEffectData data, out BurnAwayEffect message, out string reason)
    {
        message = null;
        // Validation runs before anything is built, so a failed call returns a null message and
        // never a partly filled one.
        if (!TryValidate(in data, out reason)) return false;
        var built = new BurnAwayEffect
        {
            ClientId = data.ClientId,
            ServerTick = data.ServerTick,
            EventId = data.EventId,
        };
        // Cells are copied in array order, so the wire order matches the order in which the
        // accumulator received them.
        for (int i = 0; i < data.Cells.Length; i++)
        {
            var cell = data.Cells[i];
            built.Cells.Add(new CellKey
            {
                X = cell.X,
                Y = cell.Y,
                Z = cell.Z,
                Sizzle = cell.Sizzle,
            });
        }
        message = built;
        reason = null;
        return true;
    }

    /// <summary>抛出异常的版本只适合本地构造的值。</summary>
    public static BurnAwayEffect Encode(in BurnAwayEffectData data)
    {
        if (!TryEncode(in data, out BurnAwayEffect message, out string reason))
            throw new InvalidOperationException("BurnAwayEffect 无法编码：" + reason);
        return message;
    }

    /// <summary>解码不可信数据：事件ID非零、服务器tick不能为负、客户端ID不能为负、计数 1..128、y 在 0..255、x/z 在 [-3000万,3000万]、同一包内 (x,y,z) 唯一。任一不满足即拒绝，不做静默修正。</summary>
    public static bool TryDecode(BurnAwayEffect message, out BurnAwayEffectData data, out string reason)
    {
        data = default;
        // The envelope checks run before any cell is examined. On any failure, data stays default
        // and reason names the first rule that failed.
        if (message == null) { reason = "null"; return false; }
        if (message.EventId == 0) { reason = "event-id-zero"; return false; }
        if (message.ServerTick < 0) { reason = "server-tick-negative"; return false; }
        if (message.ClientId < 0) { reason = "client-id-negative"; return false; }
        int count = message.Cells.Count;
        // An empty cell list is rejected, just as it is when encoding, so an accepted message
        // always carries 1 to 128 cells.
        if (count == 0) { reason = "cells-empty"; return false; }
        if (count > BurnAwayEffectPolicy.MaxCellsPerMessage)
        {
            reason = "cells-count-" + count;
            return false;
        }
        // The result array is built on the side and assigned to data only after every cell passes.
        // A failure part-way through therefore leaves the caller with default.
        var cells = new BurnAwayCellData[count];
        var seen = new HashSet<Point3>();
        for (int i = 0; i < count; i++)
        {
            var cell = message.Cells[i];
            if (cell == null) { reason = "cell-null-" + i; return false; }
            // The y range is inclusive at both ends. For example, y=255 passes, while y=256 fails
            // with reason "cell-y-256".
            if (cell.Y < 0 || cell.Y > 255) { reason = "cell-y-" + cell.Y; return false; }
            // Both x and z must lie in the inclusive range of -30,000,000 to 30,000,000. Either
            // one out of range rejects the whole message.
            if (cell.X < -BurnAwayEffectPolicy.MaxCellCoordinate || cell.X > BurnAwayEffectPolicy.MaxCellCoordinate
                || cell.Z < -BurnAwayEffectPolicy.MaxCellCoordinate || cell.Z > BurnAwayEffectPolicy.MaxCellCoordinate)
            {
                reason = "cell-xz-" + cell.X + "," + cell.Z; return false;
            }
            // The first occurrence of a coordinate is accepted and a repeat rejects the whole
            // message. For example, cells (1,2,3), (4,5,6), (1,2,3) fail at index 2 with
            // "cell-duplicate-1,2,3".
            if (!seen.Add(new Point3(cell.X, cell.Y, cell.Z)))
            { reason = "cell-duplicate-" + cell.X + "," + cell.Y + "," + cell.Z; return false; }
            cells[i] = new BurnAwayCellData(cell.X, cell.Y, cell.Z, cell.Sizzle);
        }
        data = new BurnAwayEffectData(message.ClientId, message.ServerTick, message.EventId, cells);
        reason = null;
        return true;
    }

    /// <summary>编码前校验（前几条规则属于 envelope，后几条属于批次内容）。</summary>
    private static bool TryValidate(in BurnAwayEffectData data, out string reason)
    {
        if (data.EventId == 0) { reason = "event-id-zero"; return false; }
        if (data.ServerTick < 0) { reason = "server-tick-negative"; return false; }
        if (data.ClientId < 0) { reason = "client-id-negative"; return false; }
        if (data.Cells == null || data.Cells.Length == 0) { reason = "cells-empty"; return false; }
        if (data.Cells.Length > BurnAwayEffectPolicy.MaxCellsPerMessage)
        { reason = "cells-count-" + data.Cells.Length; return false; }
        var seen = new HashSet<Point3>();
        for (int i = 0; i < data.Cells.Length; i++)
        {
            var cell = data.Cells[i];
            if (cell.Y < 0 || cell.Y > 255) { reason = "cell-y-" + cell.Y; return false; }
            if (cell.X < -BurnAwayEffectPolicy.MaxCellCoordinate || cell.X > BurnAwayEffectPolicy.MaxCellCoordinate
                || cell.Z < -BurnAwayEffectPolicy.MaxCellCoordinate || cell.Z > BurnAwayEffectPolicy.MaxCellCoordinate)
            { reason = "cell-xz-" + cell.X + "," + cell.Z; return false; }
            // This applies the same uniqueness rule as decoding, but the reason omits the
            // coordinates.
            if (!seen.Add(new Point3(cell.X, cell.Y, cell.Z))) { reason = "cell-duplicate"; return false; }
        }
        reason = null;
        return true;
    }
}

/// <summary>乱序/重复防护：按事件ID去重，并要求 (tick, 事件ID) 严格递增；不可靠通道上的重排和重发都要主动拒绝。</summary>
public sealed class BurnAwayEffectOrderer
{
    /// <summary>
    /// This is the number of recent event ids kept for duplicate detection; the oldest ids are
    /// evicted first once the count is exceeded.
    /// </summary>
    private readonly int m_capacity; // 滑窗尾部大小：够覆盖"重排的旧包迟到"的时间窗
    private uint m_lastEventId;
    private readonly HashSet<uint> m_seen = new HashSet<uint>();
    private readonly Queue<uint> m_seenOrder = new Queue<uint>();
    /// <summary>
    /// long.MinValue is the marker for "nothing accepted yet". While it is set, the ordering check
    /// is skipped, so the first event is accepted whatever its tick.
    /// </summary>
    private long m_lastTick = long.MinValue;

    /// <summary>
    /// A capacity of zero or less falls back to 256.
    /// </summary>
    public BurnAwayEffectOrderer(int capacity = 256) { m_capacity = capacity <= 0 ? 256 : capacity; }

    public long Accepted { get; private set; }
    public long Duplicates { get; private set; }
    public long OutOfOrder { get; private set; }
    public long Resets { get; private set; }

    public long LastTick => m_lastTick;
    public uint LastEventId => m_lastEventId;

    /// <summary>清空去重与顺序状态。</summary>
    public void Reset()
    {
        m_seen.Clear();
        m_seenOrder.Clear();
        // After Reset, the next event is accepted regardless of its tick. The counters other than
        // Resets keep their totals.
        m_lastTick = long.MinValue;
        m_lastEventId = 0;
        Resets++;
    }

    /// <summary>判定并登记。false 时 reason：bad-id / duplicate / stale。</summary>
    public bool TryAccept(in BurnAwayEffectData data, out string reason)
    {
        if (data.EventId == 0) { reason = "bad-id"; return false; }
        // The duplicate test runs before the ordering test, so a repeated id that is still inside
        // the window counts as a Duplicate rather than as stale.
        if (m_seen.Contains(data.EventId))
        {
            Duplicates++;
            reason = "duplicate";
            return false;
        }
        // This requires a strictly increasing (tick, id) pair. For example, if the last accepted
        // pair is (10, 5): (9, 100) is stale, (10, 4) is stale, (10, 6) is accepted, and (11, 1)
        // is accepted.
        if (m_lastTick != long.MinValue
            && (data.ServerTick < m_lastTick || (data.ServerTick == m_lastTick && data.EventId <= m_lastEventId)))
        {
            OutOfOrder++;
            reason = "stale";
            return false;
        }
        m_seen.Add(data.EventId);
        m_seenOrder.Enqueue(data.EventId);
        while (m_seenOrder.Count > m_capacity) m_seen.Remove(m_seenOrder.Dequeue());
        m_lastTick = data.ServerTick;
        m_lastEventId = data.EventId;
        Accepted++;
        reason = null;
        return true;
    }

    public string Describe()
        => "accepted=" + Accepted + " duplicate=" + Duplicates + " stale=" + OutOfOrder + " resets=" + Resets;
}

/// <summary>节流（发射端用：时间窗口内最多放一批）。时间倒流时直接放行。</summary>
public sealed class BurnAwayEffectRateLimiter
{
    private readonly long m_minIntervalMs;
    private bool m_hasLast;
    private long m_lastMs;

    public BurnAwayEffectRateLimiter(int minIntervalMs = BurnAwayEffectPolicy.MinBatchIntervalMs)
    {
        m_minIntervalMs = minIntervalMs <= 0 ? BurnAwayEffectPolicy.MinBatchIntervalMs : minIntervalMs;
    }

    public long Skipped { get; private set; }

    /// <summary>
    /// Skipped is not cleared, so it keeps a running total across resets.
    /// </summary>
    public void Reset() { m_hasLast = false; m_lastMs = 0L; }

    /// <summary>nowMs 是"可以发这一批了"吗？</summary>
    public bool TryAccept(long nowMs)
    {
        // The batch is allowed through on the first call, when the clock has gone backwards, or
        // when the interval has passed. For example, with a 100 ms interval and a last time of
        // 1000, a call at 1050 is skipped, 1100 passes, and 900 passes and becomes the new last
        // time.
        if (!m_hasLast || nowMs < m_lastMs || nowMs - m_lastMs >= m_minIntervalMs)
        {
            m_hasLast = true;
            m_lastMs = nowMs;
            return true;
        }
        Skipped++;
        return false;
    }
}

/// <summary>发射端的批次累积器：同一格去重，一批最多 MaxCellsPerMessage 条，攒齐再发。</summary>
public sealed class BurnAwayBatchAccumulator
{
    private readonly HashSet<Point3> m_seen = new HashSet<Point3>();
    private readonly List<BurnAwayCellData> m_cells = new List<BurnAwayCellData>(BurnAwayEffectPolicy.MaxCellsPerMessage);

    public int Count => m_cells.Count;
    public int Dropped { get; private set; }

    public void Reset()
    {
        m_seen.Clear();
        m_cells.Clear();
        Dropped = 0;
    }

    /// <summary>加一个单元格；整批已满返回 false（调用方先发已攒的，再 Reset 后再加）。</summary>
    public bool Add(int x, int y, int z, bool sizzle)
    {
        // A y outside 0..255 is counted in Dropped, unlike a duplicate.
        if (y < 0 || y > 255) { Dropped++; return false; }
        var key = new Point3(x, y, z);
        // The key is recorded before the capacity test. A cell refused because the batch is full
        // is therefore treated as a duplicate on any later Add, until Reset is called.
        if (!m_seen.Add(key)) return false; // 同一格重复，静默合并
        if (m_cells.Count >= BurnAwayEffectPolicy.MaxCellsPerMessage)
        { Dropped++; return false; }
        m_cells.Add(new BurnAwayCellData(x, y, z, sizzle));
        return true;
    }

    /// <summary>
    /// This returns a fresh array, so the accumulator can be Reset and reused while the returned
    /// batch is still being encoded.
    /// </summary>
    public BurnAwayCellData[] ToArray() => m_cells.ToArray();
}
