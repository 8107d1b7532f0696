/*
 * Connects a network-facing terrain module to the game's SubsystemTerrain and keeps every
 * engine-touching step on the thread that constructed the bridge. Worker threads hand frames to
 * PostFrame, which only enqueues them. Pump runs once per frame on the main thread: it caches the
 * subsystem, compares the engine's allocated chunks against the residency tracker and raises
 * lifecycle events, then drains up to 256 queued frames into FrameArrived. Authoritative writes
 * enter through ApplyCells, SetCellsRaw, ApplyTopLayerWithTrim and TryApplyHostChange; each
 * compares values with light cleared, writes, downgrades the chunk neighbourhood and, on a client
 * replica, notifies electricity and the presenters. Local edits travel the other way: a host reads
 * changed cells back in PublishHostCells, while a replica stages positions in a capture queue and
 * retries delivery until their chunk content is final.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using Engine;
using Game;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Terrain;

namespace LanriZo.Engine;

/// <summary>
/// 游戏内地形引擎的接缝层实现，一个类站在另一侧连通两个世界。
/// <para>
/// 地形模块<b>不依赖主模块</b>（依赖方向反转）：它只依赖一个叫 <c>ITerrainWorld</c> 的抽象端口。
/// 本类就是那个端口在主模块的实现，<c>SubsystemTerrain</c> 的 API 集中出现在这一个文件里。
/// </para>
///
/// <para>
/// <b>线程模型（最关键的约束）</b>：<c>Terrain.GetCellValueFast</c> / <c>SetCellValueFast</c>、
/// <c>TerrainChunk</c> 读表、<c>ChangeCell</c>、区块状态流水线都是<b>游戏引擎主线程</b>的——
/// 从任何别的线程写一个 <c>int[]</c> 虽然不立即崩，但会跟引擎主线程的读写并发，
/// 产生撕裂的区块和丢失的状态升级。
/// 因此：网络接收线程 <b>绝不</b>直接进地形，一律 <see cref="PostFrame"/> 入队，
/// 由每帧 <see cref="Pump"/> 在主线程消费。
/// </para>
/// </summary>
public sealed class TerrainBridge : ITerrainWorld, IPackedTerrainWorld, ITopLayerTerrainWorld, IChunkStabilityWorld,
    ITerrainResyncDiagnosticWorld, IRawCellTerrainWriter, ITopLayerTrimTerrainWriter
{
    /// <summary>
    /// Soft backlog limit checked by PostFrame. IsDroppableWhenCongested returns false for every
    /// type, so frames past the limit are still enqueued and the queue can grow beyond 4096; only
    /// the counters and the throttled warnings react.
    /// </summary>
    private const int InboxCapacity = 4096;
    /// <summary>
    /// Number of frames that were enqueued while the backlog was already at or over the limit;
    /// exposed as InboxCriticalRetained.
    /// </summary>
    private long m_inboxCriticalRetained;
    private long m_inboxDropped;
    /// <summary>
    /// Tick time of the last backlog warning, shared by both warning branches in PostFrame. A value
    /// of 0 means no warning yet, which lets the first one through at once.
    /// </summary>
    private long m_lastInboxWarnMs;

    /// <summary>
    /// Hand-off between producer threads, which call Enqueue in PostFrame, and the main thread,
    /// which calls TryDequeue in Pump. Apart from the counters and the warning timestamp, it is the
    /// only state PostFrame touches.
    /// </summary>
    private readonly ConcurrentQueue<ReceivedFrame> m_inbox = new ConcurrentQueue<ReceivedFrame>();
    /// <summary>
    /// Captured in the constructor, so the bridge must be constructed on the engine's main thread.
    /// EnsureMainThread compares every guarded call against this id.
    /// </summary>
    private readonly int m_mainThreadId;
    /// <summary>
    /// Decides from each frame's observations which chunks are allocated, resident, stalled or
    /// freed. CheckResidency feeds it, and DispatchResidencyChanges turns its Changes list into
    /// events.
    /// </summary>
    private readonly ChunkResidencyTracker m_residency = new ChunkResidencyTracker(30000);
    /// <summary>
    /// Cached subsystem, assigned only by Pump. Before the first Pump, some methods fall back to a
    /// fresh FindSubsystem lookup, while the neighbourhood downgrade calls are simply skipped while
    /// this is null.
    /// </summary>
    private SubsystemTerrain m_subsystem;
    private bool m_reportedWrongThread;

    /// <summary>
    /// On-demand slot ids run from 1000 to 1000 + 4096 − 1 = 5095, and TryAllocateOnDemandSlot
    /// cycles through that range.
    /// </summary>
    private const int OnDemandSlotBase = 1000;
    private const int OnDemandSlotCount = 4096;
    /// <summary>
    /// Passed as both distance arguments of SetUpdateLocation for every on-demand slot, which is
    /// centred on the middle of the requested chunk.
    /// </summary>
    private const float OnDemandContentDistance = 8f;
    /// <summary>
    /// Chunk-to-slot map plus the set of slot ids in use. Every add, remove and clear updates both
    /// together, so allocation can test membership by id alone.
    /// </summary>
    private readonly Dictionary<ChunkKey, int> m_onDemandSlots = new Dictionary<ChunkKey, int>();
    private readonly HashSet<int> m_onDemandSlotIds = new HashSet<int>();
    /// <summary>
    /// Next id TryAllocateOnDemandSlot will try. It advances past occupied ids as well, so
    /// allocation rotates through the range instead of reusing the lowest free slot.
    /// </summary>
    private int m_nextOnDemandSlot = OnDemandSlotBase;
    private long m_lastOnDemandSlotLogMs;

    /// <summary>
    /// Reflection handles into TerrainUpdater's non-public update-location data.
    /// CaptureUpdateLocations resolves them lazily and keeps them for later frames.
    /// </summary>
    private FieldInfo m_updateParametersField;
    private FieldInfo m_updateLocationsField;
    private FieldInfo m_locationCenterField;
    private FieldInfo m_locationContentDistanceField;
    /// <summary>
    /// Set on the first failed coverage read, so CoverageUnavailable logs only that first failure.
    /// </summary>
    private bool m_coverageUnavailableLogged;
    /// <summary>
    /// Per-frame snapshot of update-location centres and content distances, index-aligned with each
    /// other. CaptureUpdateLocations refills both lists and CoversChunk reads them.
    /// </summary>
    private readonly List<Vector2> m_locationCenters = new List<Vector2>(8);
    private readonly List<float> m_locationDistances = new List<float>(8);

    /// <summary>
    /// Stall reports are throttled to one warning per 10 s, and each warning details at most 6
    /// chunks. m_stallRecords is a reusable buffer that TakeNewlyStalled fills.
    /// </summary>
    private long m_lastStallWarningMs;
    private const long StallWarningIntervalMs = 10000L;
    private const int StallRecordsPerWarning = 6;
    private readonly List<ChunkStallRecord> m_stallRecords = new List<ChunkStallRecord>(64);

    /// <summary>
    /// Pending local edits on a client replica. Stage adds positions tagged with the current
    /// capture frame, Complete removes a delivered position, and Expire returns how many entries it
    /// dropped for age.
    /// </summary>
    private readonly ClientEditCaptureQueue m_clientCapture = new ClientEditCaptureQueue();
    /// <summary>
    /// Scratch copy of the pending positions, so FlushClientCapture can call Complete on the queue
    /// while it iterates.
    /// </summary>
    private readonly List<Point3> m_clientCaptureScan = new List<Point3>(64);
    /// <summary>
    /// Capture frame counter. Both CaptureClientEdits and RetryDeferredClientEdits increment it, so
    /// Expire sees time pass even when no new edits arrive.
    /// </summary>
    private long m_captureFrame;
    private long m_clientCaptureDroppedTotal;
    private long m_clientCaptureApplyFailures;
    /// <summary>
    /// Deferral logs use m_lastClientCaptureLogMs. Drop logs and delivery-failure logs share
    /// m_lastClientCaptureDropLogMs, so a message of one of those two kinds suppresses the other
    /// for 5 s.
    /// </summary>
    private long m_lastClientCaptureLogMs;
    private long m_lastClientCaptureDropLogMs;
    private const long ClientCaptureLogIntervalMs = 5000L;

    private long m_lastHostMissLogMs;
    private const long HostMissLogIntervalMs = 10000L;

    /// <summary>
    /// Static reflection handles for TerrainChunk's Cells and Shafts fields. All bridge instances
    /// share them, and TryGetChunkArrays resolves them on first use.
    /// </summary>
    private static FieldInfo s_cellsField;
    private static FieldInfo s_shaftsField;

    public TerrainBridge() => m_mainThreadId = Thread.CurrentThread.ManagedThreadId;

    /// <summary>
    /// Diagnostics window currently in scope. ApplyCellsCore temporarily replaces it with a window
    /// supplied by the caller and restores the previous one in a finally block.
    /// </summary>
    public TerrainResyncDiagnosticWindow ResyncDiagnostics { get; set; }

    public FuseReplicaPresentation FusePresenter { get; set; }

    public CampfireReplicaPresentation CampfirePresenter { get; set; }

    public FurnaceReplicaPresentation FurnacePresenter { get; set; }

    public PistonReplicaEngine PistonPresenter { get; set; }

    public EditableBlockBridge EditableBlocks { get; set; }

    public EditableItemBridge EditableItems { get; set; }

    /// <summary>
    /// The residency events are raised only from DispatchResidencyChanges inside Pump, so their
    /// handlers run on the main thread.
    /// </summary>
    public event Action<ChunkKey> ChunkLoaded;
    public event Action<ChunkKey> ChunkUnloaded;
    public event Action<ChunkKey> ChunkAllocated;
    public event Action<ChunkKey> ChunkFreed;
    public event Action<ChunkKey, string> ChunkWireExcluded;
    public event Action<ChunkKey> ChunkWireIncluded;
    /// <summary>
    /// Raised by Pump on the main thread once for each dequeued frame; the bridge itself does not
    /// interpret the frame.
    /// </summary>
    public event Action<ReceivedFrame> FrameArrived;

    /// <summary>
    /// 把一帧地形帧交给主线程（可能来自网络线程或本地管线线程）。线程安全，不接触任何引擎对象。
    /// <para>
    /// <b>积压上限 + 区分丢弃</b>：消费方一旦停顿，无界队列会无声吃光内存。超过 <see cref="InboxCapacity"/>
    /// 时，<b>只丢弃"就算丢了也无害"</b>的帧（它们都是补偿或重传产生的冗余数据）；
    /// 发生丢弃本身必须在日志里看得见、在诊断数字里数得清。
    /// 其余帧（有序号、下游会靠它判缺口）<b>绝不丢弃</b>，即便超过上限也照单全收，
    /// 只计数并限流告警。
    /// </para>
    /// </summary>
    public void PostFrame(ReceivedFrame frame)
    {
        if (m_inbox.Count >= InboxCapacity)
        {
            if (IsDroppableWhenCongested(frame.Type))
            {
                m_inboxDropped++;
                // 限流告警：一旦扔帧，"补偿重发"的假设对这一段时间就不再成立，调用方必须知道。
                long nowWarn = Environment.TickCount64;
                if (m_lastInboxWarnMs == 0 || nowWarn - m_lastInboxWarnMs >= 10_000L)
                {
                    m_lastInboxWarnMs = nowWarn;
                    ModLog.Warn($"[ZalneRex][terrain] Network frame backlog exceeded the limit {InboxCapacity} 条 → 丢弃**无序号语义**的帧（{frame.Type} seq={frame.Sequence}）；已累计丢弃 {m_inboxDropped} 帧、因是关键帧而保留 {m_inboxCriticalRetained} 次。持续出现说明主线程消费跟不上网络入流");
                }
                return;
            }
            // ★ 关键帧绝不丢弃——见方法注释。
            m_inboxCriticalRetained++;
            long nowCrit = Environment.TickCount64;
            if (m_lastInboxWarnMs == 0 || nowCrit - m_lastInboxWarnMs >= 10_000L)
            {
                m_lastInboxWarnMs = nowCrit;
                ModLog.Warn($"[ZalneRex][terrain] Network frame backlog exceeded the limit {InboxCapacity} 条，但到的是**关键帧**（{frame.Type} seq={frame.Sequence}）→ 保留不丢（丢它会触发全部内存块强制核对，反而加重同步压力）。当前队列 {m_inbox.Count} 条，累计已保留 {m_inboxCriticalRetained} 次。持续出现需排查主线程单帧处理耗时");
            }
        }
        // Reached below the limit and also for every frame that is not droppable. A backlog above
        // 4096 therefore keeps growing until Pump, taking up to 256 frames per call, catches up.
        m_inbox.Enqueue(frame);
    }

    /// <summary>
    /// 积压满时<b>可以</b>扔掉的地形帧——它们全都是<b>补偿或重传</b>产生的，
    /// 还在路上的下一轮核对、补发或重传会覆盖到同一批格子。
    /// 协议里已没有这类帧型（CellDelta/ResyncChunk/BlockPickup* 等都不在 MessageType 中），所以一帧都不丢。
    /// </summary>
    private static bool IsDroppableWhenCongested(MessageType type) => false;

    /// <summary>出现过的<b>关键帧</b>保留总次数（非丢弃，仅提示背压程度）。</summary>
    public long InboxCriticalRetained => m_inboxCriticalRetained;

    /// <summary>因积压过深而被丢弃的地形帧总数。</summary>
    public long InboxDroppedFrames => m_inboxDropped;

    /// <summary>当前积压帧数。</summary>
    public int InboxCount => m_inbox.Count;

    // ---------------------------------------------------------- ITerrainWorld

    public bool HasContents(ChunkKey key)
    {
        // Looks the chunk up by chunk coordinates and returns true only when it exists and its
        // State passes IsContentValid. With no world loaded, every key reads as absent.
        Game.Terrain terrain = CurrentTerrain;
        if (terrain is null)
        {
            return false;
        }
        TerrainChunk chunk = terrain.GetChunkAtCoords(key.X, key.Z);
        return chunk is not null && ChunkContentStages.IsContentValid((int)chunk.State);
    }

    /// <summary>
    /// Returns a reader that takes chunk-local x and z, converts them to world coordinates (key.X =
    /// 3 and x = 5 give 53), and splits each value into contents and data, dropping light. The
    /// terrain object is captured when the reader is created, and chunk state is not checked. With
    /// no world, the returned reader yields zeros.
    /// </summary>
    public ChunkCellSource GetCellSource(ChunkKey key)
    {
        Game.Terrain terrain = CurrentTerrain;
        if (terrain is null)
        {
            return (int x, int y, int z, out int contents, out int data) =>
            {
                contents = 0;
                data = 0;
            };
        }
        int baseX = key.X * 16;
        int baseZ = key.Z * 16;
        return (int x, int y, int z, out int contents, out int data) =>
        {
            int value = terrain.GetCellValueFast(baseX + x, y, baseZ + z);
            contents = Game.Terrain.ExtractContents(value);
            data = Game.Terrain.ExtractData(value);
        };
    }

    /// <summary>
    /// 逐格读包含 Light 的<b>原始方块值</b>。值格式不在这里猜测，只做原样拷贝。
    /// <para>区块取不到或内容未定稿时返回全 0。</para>
    /// </summary>
    public ChunkPackedValueSource GetPackedCellSource(ChunkKey key)
    {
        // Unlike GetCellSource, the returned delegate is bound to this chunk object, so it keeps
        // reading that instance for as long as the caller holds the delegate.
        TerrainChunk chunk = CurrentTerrain?.GetChunkAtCoords(key.X, key.Z);
        if (chunk is null || !ChunkContentStages.IsContentValid((int)chunk.State))
        {
            return _ => 0;
        }
        return chunk.GetCellValueFast;
    }

    /// <summary>
    /// 暴露区块底层<b>原始数组</b>的活引用（<c>Cells</c> / <c>Shafts</c>，通过反射读取）。
    /// <para>
    /// ⚠️ 这两个数组可能随区块释放、重建被引擎复用改写，
    /// 因此<b>不能缓存、不能跨帧持有</b>——调用方必须每次核对前重取，且核对必须在主线程执行完。
    /// </para>
    /// </summary>
    public bool TryGetChunkArrays(ChunkKey key, out int[] cells, out int[] shafts)
    {
        // Both outputs stay null on the early false return. After that point, a missing field or
        // an undersized array throws instead of returning false.
        cells = null;
        shafts = null;
        EnsureMainThread(nameof(TryGetChunkArrays));
        TerrainChunk chunk = CurrentTerrain?.GetChunkAtCoords(key.X, key.Z);
        if (chunk is null || !ChunkContentStages.IsContentValid((int)chunk.State))
        {
            return false;
        }
        // Resolved once per process and shared. Both public and non-public instance fields are
        // accepted.
        s_cellsField ??= typeof(TerrainChunk).GetField("Cells", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        s_shaftsField ??= typeof(TerrainChunk).GetField("Shafts", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (s_cellsField is null)
        {
            throw new InvalidOperationException("TerrainChunk.Cells field was not found.");
        }
        if (s_shaftsField is null)
        {
            throw new InvalidOperationException("TerrainChunk.Shafts field was not found.");
        }
        // The `as int[]` cast yields null if the field holds some other type, and the size checks
        // below turn that null into an exception. 65536 is 16 × 16 × 256 and 256 is 16 × 16.
        cells = s_cellsField.GetValue(chunk) as int[];
        shafts = s_shaftsField.GetValue(chunk) as int[];
        // 数组按 16×16×256 与 16×16 的口径读；若引擎换了数据布局，
        // 这里直接失败并带上实际大小，而不是默默按错列读。
        if (cells is null || cells.Length < 65536)
        {
            throw new InvalidOperationException($"TerrainChunk.Cells is null or smaller than one chunk ({(cells is null ? "null" : cells.Length)}).");
        }
        if (shafts is null || shafts.Length < 256)
        {
            throw new InvalidOperationException($"TerrainChunk.Shafts is null or smaller than 256 ({(shafts is null ? "null" : shafts.Length)}).");
        }
        return true;
    }

    /// <summary>
    /// Tells block behaviours about cells overwritten on a client replica. ApplyCellsCore calls it
    /// with the pre-write value, including its light bits.
    /// </summary>
    public ClientBlockBehaviorNotifier BlockBehaviorNotify { get; } = new();

    // ---------------------------------------------------------- 区块生命周期稳定性

    /// <summary>
    /// 内存区块是否处于可做摘要的稳定状态：<c>State</c> 与填充线程的 <c>ThreadState</c> 都必须已定稿
    /// （见 <see cref="ChunkContentStages.IsContentValid"/>），否则填充线程可能正在改写 <c>Cells</c>。
    /// </summary>
    public bool IsStableForDigest(ChunkKey key, out string reason)
    {
        // Checks run in a fixed order, and the first failure supplies reason: no world, chunk not
        // in memory, State not final, then ThreadState not final. reason is empty only when every
        // check passes.
        EnsureMainThread(nameof(IsStableForDigest));
        Game.Terrain terrain = CurrentTerrain;
        if (terrain is null)
        {
            reason = "世界未加载";
            return false;
        }
        TerrainChunk chunk = terrain.GetChunkAtCoords(key.X, key.Z);
        if (chunk is null)
        {
            reason = "块不在内存";
            return false;
        }
        int state = (int)chunk.State;
        if (!ChunkContentStages.IsContentValid(state))
        {
            reason = $"内容未定稿（State={ChunkContentStages.DescribeEngineState(state)}）";
            return false;
        }
        int threadState = (int)chunk.ThreadState;
        if (!ChunkContentStages.IsContentValid(threadState))
        {
            reason = $"填充线程未定稿（ThreadState={ChunkContentStages.DescribeEngineState(threadState)}）";
            return false;
        }
        reason = string.Empty;
        return true;
    }

    /// <summary>引擎把区块算到的阶段——只读 <c>TerrainChunk.State</c>；区块不在内存时为 0。</summary>
    public int EngineStageOf(ChunkKey key) => CurrentTerrain?.GetChunkAtCoords(key.X, key.Z)?.State is { } state ? (int)state : 0;

    /// <summary>
    /// Plain apply: it uses the bridge's current diagnostics window and invalidates the chunk at
    /// once whenever any cell changed.
    /// </summary>
    public void ApplyCells(ChunkKey key, IReadOnlyList<CellEdit> edits) => ApplyCellsCore(key, edits, null, false);

    /// <summary>
    /// 带诊断窗口的重建写入。窗口是活动核对的局部上下文，写完立即恢复原来的上下文；
    /// 区块失效推迟到 <see cref="CompleteResyncChunk"/>。
    /// </summary>
    public int ApplyResyncCells(ChunkKey key, IReadOnlyList<CellEdit> edits, TerrainResyncDiagnosticWindow diagnostics)
        => ApplyCellsCore(key, edits, diagnostics, deferInvalidation: true);

    /// <summary>
    /// 改写顶层：每格写成给定的顶面值，并把其上方（Y+1..255）的非空气格清成空气。
    /// </summary>
    public int ApplyTopLayerWithTrim(ChunkKey key, IReadOnlyList<CellEdit> cells)
    {
        EnsureMainThread(nameof(ApplyTopLayerWithTrim));
        Game.Terrain terrain = CurrentTerrain;
        if (terrain is null || cells is null || cells.Count == 0)
        {
            return 0;
        }
        // The chunk is found through its centre cell and must have reached at least InvalidLight.
        // Otherwise nothing is written and 0 is returned, the same gate SetCellsRaw and
        // ApplyCellsCore use.
        int baseX = key.X * 16;
        int baseZ = key.Z * 16;
        TerrainChunk chunk = terrain.GetChunkAtCell(baseX + 8, baseZ + 8);
        if (chunk is null || (int)chunk.State < (int)TerrainChunkState.InvalidLight)
        {
            return 0;
        }
        int writes = 0;
        // 每格指定顶面内容/数据，其上 Y+1..255 一律写成空气。
        // 这与 ApplyCells（只写给出的那几格）及 SetCellsRaw 的语义都不同，在此清顶是有意为之。
        for (int i = 0; i < cells.Count; i++)
        {
            CellEdit e = cells[i];
            if (e.X < 0 || e.X >= 16 || e.Z < 0 || e.Z >= 16 || e.Y < 0 || e.Y > 255)
            {
                continue;
            }
            // 先清上方（Y+1 …）。
            for (int y = e.Y + 1; y < 256; y++)
            {
                // A cell counts as non-air when its value with light zeroed is nonzero, so cells
                // holding only light bits are left alone. For an edit at Y = 60, cells 61 to 255
                // are scanned, and each one cleared adds 1 to writes.
                if (Game.Terrain.ReplaceLight(chunk.GetCellValueFast(e.X, y, e.Z), 0) != 0)
                {
                    chunk.SetCellValueFast(e.X, y, e.Z, 0);
                    writes++;
                }
            }
            // 顶面写成授权值。
            int value = Game.Terrain.MakeBlockValue(e.Contents, 0, e.Data);
            // The top cell is rewritten only when its light-free value differs. When two edits
            // share a column, a later edit with a lower Y clears the earlier edit's top cell.
            if (Game.Terrain.ReplaceLight(chunk.GetCellValueFast(e.X, e.Y, e.Z), 0) != value)
            {
                chunk.SetCellValueFast(e.X, e.Y, e.Z, value);
                writes++;
            }
        }
        // The downgrade runs once per call, after all edits, and only if something was written.
        // Re-sending identical data returns 0 and causes no downgrade.
        if (writes > 0)
        {
            m_subsystem?.TerrainUpdater?.DowngradeChunkNeighborhoodState(
                chunk.Coords, 1, TerrainChunkState.InvalidLight, false);
        }
        return writes;
    }

    /// <summary>
    /// Writes the given cells straight into the chunk. It fires no electricity, behaviour,
    /// presenter or diagnostics callbacks and does not touch AppliedCells or AppliedBatches. Cells
    /// outside 0–15 horizontally or 0–255 vertically are skipped without notice.
    /// </summary>
    public int SetCellsRaw(ChunkKey key, IReadOnlyList<CellEdit> edits)
    {
        EnsureMainThread(nameof(SetCellsRaw));
        Game.Terrain terrain = CurrentTerrain;
        if (terrain is null || edits is null || edits.Count == 0)
        {
            return 0;
        }
        int baseX = key.X * 16;
        int baseZ = key.Z * 16;
        // 16 / 2 selects the chunk's centre column, so the lookup also lands inside the chunk for
        // negative keys (key.X = −1 gives cell −8, which lies in chunk −1).
        TerrainChunk chunk = terrain.GetChunkAtCell(baseX + 16 / 2, baseZ + 16 / 2);
        if (chunk is null || (int)chunk.State < (int)TerrainChunkState.InvalidLight)
        {
            return 0;
        }
        int writes = 0;
        for (int i = 0; i < edits.Count; i++)
        {
            CellEdit e = edits[i];
            if (e.X < 0 || e.X >= 16 || e.Z < 0 || e.Z >= 16 || e.Y < 0 || e.Y > 255)
            {
                continue;
            }
            int value = Game.Terrain.MakeBlockValue(e.Contents, 0, e.Data);
            int existing = chunk.GetCellValueFast(e.X, e.Y, e.Z);
            // Compare with the light bits cleared: the target value carries no lighting,
            // so comparing full values would rewrite every cell that differs only in light.
            if (Game.Terrain.ReplaceLight(existing, 0) != value)
            {
                chunk.SetCellValueFast(e.X, e.Y, e.Z, value);
                writes++;
            }
        }

        if (writes > 0)
        {
            // 写入后降级邻域状态，让引擎重算光照与网格。
            m_subsystem?.TerrainUpdater?.DowngradeChunkNeighborhoodState(chunk.Coords, 1, TerrainChunkState.InvalidLight, false);
        }

        return writes;
    }

    /// <summary>
    /// Shared by ApplyCells and ApplyResyncCells. It writes every in-range edit whose light-free
    /// value differs and counts the changes. On a client replica it fires electricity and
    /// block-behaviour notifications for each changed cell, then runs the fuse and piston
    /// presenters once for the whole batch. The diagnostics branch does the same work, but also
    /// times each edit and subtracts circuit callback time from the apply time.
    /// </summary>
    private int ApplyCellsCore(ChunkKey key, IReadOnlyList<CellEdit> edits, TerrainResyncDiagnosticWindow diagnostics, bool deferInvalidation)
    {
        // Both entry points report under the name ApplyCells in the off-thread warning.
        EnsureMainThread(nameof(ApplyCells));
        Game.Terrain terrain = CurrentTerrain;
        if (terrain is null || edits is null || edits.Count == 0)
        {
            return 0;
        }
        int baseX = key.X * 16;
        int baseZ = key.Z * 16;
        TerrainChunk chunk = terrain.GetChunkAtCell(baseX + 16 / 2, baseZ + 16 / 2);
        if (chunk is null || (int)chunk.State < (int)TerrainChunkState.InvalidLight)
        {
            // 区块没在内存里（或还没到可改阶段）：这里不预读，随便硬写会被引擎加载覆盖。
            return 0;
        }

        // Resolved before the loop because BlockBehaviorNotify needs a subsystem even before the
        // first Pump has cached one.
        var subsystem = m_subsystem ?? GameManager.Project?.FindSubsystem<SubsystemTerrain>();
        // The caller's window replaces the bridge's window for the duration of the loop. The
        // finally block below restores the previous window even if a callback throws.
        TerrainResyncDiagnosticWindow scopeDiagnostics = ResyncDiagnostics;
        if (diagnostics is not null)
        {
            ResyncDiagnostics = diagnostics;
        }
        // Decided once per batch: a missing or inactive window selects the untimed loop.
        bool diagnosticsActive = ResyncDiagnostics is { IsActive: true };
        int changed = 0;
        try
        {
            if (!diagnosticsActive)
            {
                for (int i = 0; i < edits.Count; i++)
                {
                    CellEdit e = edits[i];
                    if (e.X < 0 || e.X >= 16 || e.Z < 0 || e.Z >= 16 || e.Y < 0 || e.Y > 255)
                    {
                        continue;
                    }
                    int x = baseX + e.X;
                    int z = baseZ + e.Z;
                    int value = Game.Terrain.MakeBlockValue(e.Contents, 0, e.Data);
                    int oldCellValue = terrain.GetCellValueFast(x, e.Y, z);
                    int existing = Game.Terrain.ReplaceLight(oldCellValue, 0);
                    if (existing != value)
                    {
                        terrain.SetCellValueFast(x, e.Y, z, value);
                        changed++;
                        // IsElectricCell and NotifyElectricTopologyChanged throw when the block
                        // database is missing or contents fall outside it. A throw ends the batch:
                        // cells already written stay, diagnostics are restored, and the counters,
                        // presenters and invalidation below are skipped.
                        bool electricCell = ClientReplica && IsElectricCell(existing, value);
                        // SubsystemElectricity is told about the change right after the write, so
                        // handlers of the events below run after it has been notified.
                        bool topologyChanged = electricCell && NotifyElectricTopologyChanged(existing, value, x, e.Y, z);
                        if (ClientReplica && existing != value)
                        {
                            BlockBehaviorNotify.Notify(subsystem, oldCellValue, value, x, e.Y, z);
                        }
                        if (electricCell)
                        {
                            // For each electric cell, the events fire in this order:
                            // ReplicaCellApplied, then ReplicaElectricTopologyChanged if the
                            // wiring changed, then ReplicaElectricCellChanged.
                            ReplicaCellApplied?.Invoke(key, e);
                        }
                        if (topologyChanged)
                        {
                            ReplicaElectricTopologyChanged?.Invoke(key, e);
                        }
                        if (electricCell)
                        {
                            ReplicaElectricCellChanged?.Invoke(key, e);
                        }
                    }
                }
            }
            else
            {
                for (int editIndex = 0; editIndex < edits.Count; editIndex++)
                {
                    // Timing for each edit starts here. circuitElapsed collects the time spent in
                    // electricity work and callbacks, so RecordApplyCell receives only the terrain
                    // part. Example: an edit taking 900 ticks, 700 of them in callbacks, records
                    // 200; Math.Max stops the recorded value from going negative.
                    long editStarted = Stopwatch.GetTimestamp();
                    long circuitElapsed = 0;
                    CellEdit edit = edits[editIndex];
                    if (edit.X < 0 || edit.X >= 16 || edit.Z < 0 || edit.Z >= 16 || edit.Y < 0 || edit.Y > 255)
                    {
                        // Out-of-range edits record an apply sample but no resync cell, so the
                        // number of apply samples always equals the number of edits.
                        ResyncDiagnostics.RecordApplyCell(Stopwatch.GetTimestamp() - editStarted);
                        continue;
                    }
                    int x = baseX + edit.X;
                    int z = baseZ + edit.Z;
                    int value = Game.Terrain.MakeBlockValue(edit.Contents, 0, edit.Data);
                    int oldCellValue = terrain.GetCellValueFast(x, edit.Y, z);
                    int existing = Game.Terrain.ReplaceLight(oldCellValue, 0);
                    if (existing == value)
                    {
                        ResyncDiagnostics.RecordResyncCell(false);
                        ResyncDiagnostics.RecordApplyCell(Stopwatch.GetTimestamp() - editStarted);
                        continue;
                    }

                    terrain.SetCellValueFast(x, edit.Y, z, value);
                    changed++;
                    ResyncDiagnostics.RecordResyncCell(true);
                    bool electricCell = ClientReplica && IsElectricCell(existing, value);
                    bool topologyChanged = false;
                    if (ClientReplica)
                    {
                        // Circuit time is recorded for every changed cell on a replica, including
                        // non-electric cells, for which only the timing itself is measured.
                        long circuitStarted = Stopwatch.GetTimestamp();
                        if (electricCell)
                        {
                            topologyChanged = NotifyElectricTopologyChanged(existing, value, x, edit.Y, z);
                        }
                        long circuitCompletedElapsed = Stopwatch.GetTimestamp() - circuitStarted;
                        circuitElapsed += circuitCompletedElapsed;
                        ResyncDiagnostics.RecordCircuitCallback(circuitCompletedElapsed);
                    }
                    if (ClientReplica)
                    {
                        BlockBehaviorNotify.Notify(subsystem, oldCellValue, value, x, edit.Y, z);
                    }
                    if (electricCell)
                    {
                        // InvokeResyncCallback both records and returns the elapsed ticks, so
                        // circuitElapsed grows by the duration of each callback.
                        circuitElapsed += InvokeResyncCallback(() =>
                        {
                            ReplicaCellApplied?.Invoke(key, edit);
                        });
                    }
                    if (topologyChanged)
                    {
                        circuitElapsed += InvokeResyncCallback(() =>
                        {
                            ReplicaElectricTopologyChanged?.Invoke(key, edit);
                        });
                    }
                    if (electricCell)
                    {
                        circuitElapsed += InvokeResyncCallback(() =>
                        {
                            ReplicaElectricCellChanged?.Invoke(key, edit);
                        });
                    }
                    long editCompletedElapsed = Stopwatch.GetTimestamp() - editStarted;
                    ResyncDiagnostics.RecordApplyCell(Math.Max(0, editCompletedElapsed - circuitElapsed));
                }
            }
        }
        finally
        {
            ResyncDiagnostics = scopeDiagnostics;
        }
        // Counts every submitted edit, including skipped and unchanged ones, so AppliedCells can
        // exceed the sum of the returned change counts.
        AppliedCells += edits.Count;
        AppliedBatches++;
        if (ClientReplica)
        {
            // The presenters receive the full edit list, not only the cells that changed.
            FusePresenter?.Apply(key, edits);
            PistonPresenter?.OnAuthoritativeCellsApplied(key, edits);
        }
        // Resync callers pass deferInvalidation and call CompleteResyncChunk themselves, which
        // lets several batches for one chunk end in a single downgrade.
        if (!deferInvalidation)
        {
            CompleteResyncChunk(key, changed > 0, diagnostics);
        }
        return changed;
    }

    /// <summary>
    /// Downgrades the chunk's neighbourhood once, and only when something changed and the chunk is
    /// still in memory. The chunk is located by its centre cell, as in the writers above.
    /// </summary>
    public void CompleteResyncChunk(ChunkKey key,
        bool changed, TerrainResyncDiagnosticWindow diagnostics)
    {
        if (!changed)
        {
            return;
        }
        TerrainChunk chunk = CurrentTerrain?.GetChunkAtCell(
            key.X * 16 + 16 / 2,
            key.Z * 16 + 16 / 2);
        if (chunk is null)
        {
            return;
        }
        m_subsystem?.TerrainUpdater?.DowngradeChunkNeighborhoodState(
            chunk.Coords, 1, TerrainChunkState.InvalidLight, false);
        diagnostics?.RecordTerrainInvalidation();
    }

    /// <summary>
    /// Without a diagnostics window the callback runs untimed and 0 is returned. The window is read
    /// once beforehand, so the sample goes to the same window that was active when timing began.
    /// </summary>
    private long InvokeResyncCallback(Action callback)
    {
        TerrainResyncDiagnosticWindow scopeDiagnostics = ResyncDiagnostics;
        if (scopeDiagnostics is null)
        {
            callback();
            return 0;
        }
        long started = Stopwatch.GetTimestamp();
        callback();
        long elapsed = Stopwatch.GetTimestamp() - started;
        scopeDiagnostics.RecordCircuitCallback(elapsed);
        return elapsed;
    }

    /// <summary>
    /// Computes the topology result first, then notifies SubsystemElectricity. Same contents means
    /// a modify; otherwise a remove for an electric old block followed by an add for an electric
    /// new one. Replacing an electric block with a non-electric one calls only Removed, and the
    /// reverse calls only Added; both return true because electric status changed.
    /// </summary>
    private bool NotifyElectricTopologyChanged(int oldValue, int newValue, int x, int y, int z)
    {
        Block[] blocks = BlocksManager.Blocks
            ?? throw new InvalidOperationException("Block database is unavailable while applying an authoritative electric cell.");
        int oldContents = Game.Terrain.ExtractContents(oldValue);
        int newContents = Game.Terrain.ExtractContents(newValue);
        if (oldContents >= blocks.Length || newContents >= blocks.Length)
        {
            throw new InvalidOperationException("Block contents are outside the loaded block database while applying an authoritative electric cell.");
        }
        bool oldIsElectric = blocks[oldContents] is IElectricElementBlock;
        bool newIsElectric = blocks[newContents] is IElectricElementBlock;
        if (!oldIsElectric && !newIsElectric)
        {
            return false;
        }

        bool topologyChanged = IsElectricTopologyChange(oldValue, newValue, x, y, z, blocks, oldContents, newContents);
        SubsystemElectricity subsystem = GameManager.Project?.FindSubsystem<SubsystemElectricity>()
            ?? throw new InvalidOperationException("SubsystemElectricity is unavailable while applying an authoritative electric cell.");
        if (oldContents == newContents)
        {
            subsystem.OnElectricElementBlockModified(x, y, z);
            return topologyChanged;
        }
        if (oldIsElectric)
        {
            subsystem.OnElectricElementBlockRemoved(x, y, z);
        }
        if (newIsElectric)
        {
            subsystem.OnElectricElementBlockAdded(x, y, z);
        }
        return topologyChanged;
    }

    /// <summary>
    /// Public entry point: it validates both contents against the loaded block database, then
    /// applies the same rules as the private overload.
    /// </summary>
    public bool IsElectricTopologyChange(int oldValue, int newValue, int x, int y, int z)
    {
        Block[] blocks = BlocksManager.Blocks
            ?? throw new InvalidOperationException("Block database is unavailable while comparing electric topology.");
        int oldContents = Game.Terrain.ExtractContents(oldValue);
        int newContents = Game.Terrain.ExtractContents(newValue);
        if (oldContents < 0 || oldContents >= blocks.Length || newContents < 0 || newContents >= blocks.Length)
        {
            throw new InvalidOperationException("Block contents are outside the loaded database while comparing electric topology.");
        }
        return IsElectricTopologyChange(oldValue, newValue, x, y, z, blocks, oldContents, newContents);
    }

    /// <summary>
    /// Checks run from cheapest to costliest. An identical value is no change, and two non-electric
    /// blocks never count. Gaining or losing electric status always counts, as do different block
    /// types or connection masks. Otherwise, for each face, all six connection indices are compared
    /// by connector type, and for wire blocks the connected-face mask is compared too. The first
    /// difference returns true.
    /// </summary>
    private static bool IsElectricTopologyChange(int oldValue, int newValue, int x, int y, int z,
        Block[] blocks, int oldContents, int newContents)
    {
        if (oldContents == newContents && oldValue == newValue)
        {
            return false;
        }
        Block oldBlock = blocks[oldContents];
        Block newBlock = blocks[newContents];
        bool oldIsElectric = oldBlock is IElectricElementBlock;
        bool newIsElectric = newBlock is IElectricElementBlock;
        if (!oldIsElectric && !newIsElectric)
        {
            return false;
        }
        if (oldIsElectric != newIsElectric)
        {
            return true;
        }
        IElectricElementBlock oldElectric = (IElectricElementBlock)oldBlock;
        IElectricElementBlock newElectric = (IElectricElementBlock)newBlock;
        if (oldContents != newContents || oldElectric.GetConnectionMask(oldValue) != newElectric.GetConnectionMask(newValue))
        {
            return true;
        }
        // Only the per-face comparison needs the terrain subsystem, and it throws rather than
        // returning a result when none is loaded.
        SubsystemTerrain terrain = GameManager.Project?.FindSubsystem<SubsystemTerrain>()
            ?? throw new InvalidOperationException("Terrain subsystem is unavailable while comparing electric topology.");
        for (int face = 0; face < 6; face++)
        {
            for (int connectionIndex = 0; connectionIndex < 6; connectionIndex++)
            {
                if (oldElectric.GetConnectorType(terrain, oldValue, face, connectionIndex, x, y, z) !=
                    newElectric.GetConnectorType(terrain, newValue, face, connectionIndex, x, y, z))
                {
                    return true;
                }
            }
            int oldWireFaces = oldBlock is IElectricWireElementBlock oldWire ? oldWire.GetConnectedWireFacesMask(oldValue, face) : 0;
            int newWireFaces = newBlock is IElectricWireElementBlock newWire ? newWire.GetConnectedWireFacesMask(newValue, face) : 0;
            if (oldWireFaces != newWireFaces)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when either the old or the new block is an electric element, so placing and removing
    /// electric blocks both count.
    /// </summary>
    private static bool IsElectricCell(int oldValue, int newValue)
    {
        Block[] blocks = BlocksManager.Blocks
            ?? throw new InvalidOperationException("Block database is unavailable while classifying an electric cell edit.");
        int oldContents = Game.Terrain.ExtractContents(oldValue);
        int newContents = Game.Terrain.ExtractContents(newValue);
        if (oldContents < 0 || oldContents >= blocks.Length || newContents < 0 || newContents >= blocks.Length)
        {
            throw new InvalidOperationException("Block contents are outside the loaded database while classifying an electric cell edit.");
        }
        return blocks[oldContents] is IElectricElementBlock || blocks[newContents] is IElectricElementBlock;
    }

    /// <summary>
    /// Returns true at once, without creating a slot, when the chunk already has final content.
    /// Otherwise any earlier slot for the key is removed and a fresh one allocated, so repeated
    /// requests re-register the location rather than stacking slots. Failure comes from a missing
    /// updater or all 4096 slots being taken.
    /// </summary>
    public bool TryRequestSingleChunkLoad(ChunkKey key, out string reason)
    {
        reason = null;
        EnsureMainThread(nameof(TryRequestSingleChunkLoad));
        var subsystem = m_subsystem ?? GameManager.Project?.FindSubsystem<SubsystemTerrain>();
        var updater = subsystem?.TerrainUpdater;
        if (updater is null || subsystem.Terrain is null)
        {
            reason = "找不到 SubsystemTerrain.TerrainUpdater（世界未加载 / 正在卸载）";
            return false;
        }

        if (HasContents(key))
        {
            return true;
        }

        if (m_onDemandSlots.TryGetValue(key, out int oldSlot))
        {
            updater.RemoveUpdateLocation(oldSlot);
            m_onDemandSlots.Remove(key);
            m_onDemandSlotIds.Remove(oldSlot);
        }

        if (!TryAllocateOnDemandSlot(out int slot))
        {
            reason = $"临时单块加载位置已满（上限 {OnDemandSlotCount}）";
            return false;
        }

        // Centred on the middle of the chunk: key (2, −1) gives (2.5 × 16, −0.5 × 16) = (40, −8).
        Vector2 center = new Vector2((key.X + 0.5f) * 16f, (key.Z + 0.5f) * 16f);
        updater.SetUpdateLocation(slot, center, OnDemandContentDistance, OnDemandContentDistance);
        m_onDemandSlots[key] = slot;
        m_onDemandSlotIds.Add(slot);
        OnDemandLoadLocationsCreated++;
        return true;
    }

    /// <summary>
    /// Unknown keys are ignored. The ledger entry is removed before the engine call, so the slot
    /// counts as free even when no subsystem can be found to remove the location.
    /// </summary>
    public void ReleaseSingleChunkLoad(ChunkKey key)
    {
        EnsureMainThread(nameof(ReleaseSingleChunkLoad));
        if (!m_onDemandSlots.TryGetValue(key, out int slot))
        {
            return;
        }

        m_onDemandSlots.Remove(key);
        m_onDemandSlotIds.Remove(slot);
        SubsystemTerrain terrain = m_subsystem ?? GameManager.Project?.FindSubsystem<SubsystemTerrain>();
        terrain?.TerrainUpdater?.RemoveUpdateLocation(slot);
    }

    /// <summary>
    /// Clears the ledger without any engine calls, counting the entries first so the log can report
    /// how many were lost. Only the log is throttled to one per 10 s; the clearing always happens.
    /// </summary>
    private void DropOnDemandSlots(string reason)
    {
        int dropped = m_onDemandSlots.Count;
        m_onDemandSlots.Clear();
        m_onDemandSlotIds.Clear();
        // 限流告警：世界没了意味着这些位置已随之消失，登记表同步清空。
        long now = Environment.TickCount64;
        if (m_lastOnDemandSlotLogMs != 0 && now - m_lastOnDemandSlotLogMs < 10_000L)
        {
            return;
        }
        m_lastOnDemandSlotLogMs = now;
        ModLog.Warn($"[ZalneRex] onDemandLoad: {dropped} 条临时单块地形更新位置随世界一起丢失（{reason}）→ 账本已同步清空（不当作还挂着）；累计创建 {OnDemandLoadLocationsCreated} 条");
    }

    /// <summary>
    /// Tries at most 4096 ids, starting from m_nextOnDemandSlot and wrapping within the range. If
    /// every id is in use, it fails with slot 0.
    /// </summary>
    private bool TryAllocateOnDemandSlot(out int slot)
    {
        for (int attempt = 0; attempt < OnDemandSlotCount; attempt++)
        {
            int candidate = m_nextOnDemandSlot;
            // Wraps back to the base: candidate 5095 gives 1000 + ((4095 + 1) % 4096) = 1000.
            m_nextOnDemandSlot = OnDemandSlotBase + (((candidate - OnDemandSlotBase) + 1) % OnDemandSlotCount);
            if (!m_onDemandSlotIds.Contains(candidate))
            {
                slot = candidate;
                return true;
            }
        }
        slot = 0;
        return false;
    }

    /// <summary>
    /// Stages the touched positions, not their values, and immediately attempts delivery. Values
    /// are read from the engine at delivery time, so each delivery carries the cell's value at that
    /// moment.
    /// </summary>
    public void CaptureClientEdits(ICollection<Point3> cells)
    {
        EnsureMainThread(nameof(CaptureClientEdits));
        if (cells is null || cells.Count == 0)
        {
            return;
        }
        m_captureFrame++;
        m_clientCapture.Stage(cells, m_captureFrame);
        FlushClientCapture();
    }

    /// <summary>
    /// 每帧推进积压：没有新的本地编辑时，也要把滞留的编辑<b>重新读引擎确认</b>后交付，
    /// 使积压不依赖新编辑的到来也能被冲走。
    /// </summary>
    public void RetryDeferredClientEdits()
    {
        EnsureMainThread(nameof(RetryDeferredClientEdits));
        // With nothing pending, the capture frame counter is not advanced.
        if (m_clientCapture.PendingCount == 0)
        {
            return;
        }
        m_captureFrame++;
        FlushClientCapture();
    }

    /// <summary>
    /// 把待交付的客户端本地写入从引擎读回并交给已装配的编辑模块。
    /// <para>
    /// 只有所在区块内容已定稿的格子才读回交付；其余格子保留到后续帧重试，
    /// 连续多帧无法交付的由 <see cref="ClientEditCaptureQueue"/> 过期并计入丢弃。
    /// </para>
    /// </summary>
    private void FlushClientCapture()
    {
        if (m_clientCapture.PendingCount == 0)
        {
            return;
        }
        // When the terrain cannot be read, the outcome depends on Project. With no Project, the
        // world is gone and everything pending is reset and counted as dropped. Otherwise the
        // entries are kept and aged by Expire.
        Game.Terrain terrain = CurrentTerrain;
        if (terrain is null)
        {
            if (GameManager.Project is null)
            {
                // 世界真的没了（回主菜单 / 换世界）：这些待交付的编辑指向一个不会再出现的世界，
                // 清空并计入丢弃。
                NoteClientCaptureDrop("世界已卸载（Project == null）",
                    m_clientCapture.Reset(ClientCaptureDropReason.WorldUnloaded));
            }
            else
            {
                // 世界还在、地形暂时读不到：保留待读的位置等下一帧。
                m_clientCapture.NoteDeferredFrame();
                LogClientCaptureDeferred("读不到当前地形（Project 还在 → 下一帧重试）");
            }
            m_clientCapture.Expire(m_captureFrame);
            return;
        }
        // The delegate is read once into a local, so the whole loop uses the same invocation list.
        Action<ClientCellEdit> capture = ClientCellEdited;
        if (capture is null)
        {
            // 联机编辑模块还没装配好（正在下线 / 初始化中）：保留待交付的编辑，下一帧重试。
            m_clientCapture.NoteDeferredFrame();
            LogClientCaptureDeferred("没有本地编辑订阅者（模块未装配 / 正在下线 → 下一帧重试）");
            NoteClientCaptureExpired(m_clientCapture.Expire(m_captureFrame));
            return;
        }
        m_clientCaptureScan.Clear();
        m_clientCapture.CopyPending(m_clientCaptureScan);
        bool deferred = false;
        // 先交付已经就绪的那一批；没就绪的留给后面几轮。
        for (int i = 0; i < m_clientCaptureScan.Count; i++)
        {
            Point3 position = m_clientCaptureScan[i];
            // Readiness is checked for each position, because the staged positions can span
            // several chunks.
            TerrainChunk chunk = terrain.GetChunkAtCell(position.X, position.Z);
            if (chunk is null || !ChunkContentStages.IsContentValid((int)chunk.State))
            {
                // 区块还没把终值算出来：现在读到的值不可信，等它定稿。
                deferred = true;
                continue;
            }
            int value = terrain.GetCellValueFast(position.X, position.Y, position.Z);
            int contents = Game.Terrain.ExtractContents(value);
            int data = Game.Terrain.ExtractData(value);
            try
            {
                // Complete is reached only after the subscriber returns normally. A subscriber
                // that throws leaves the position pending for the next flush.
                capture(new ClientCellEdit(position.X, position.Y, position.Z, contents, data));
            }
            catch (Exception ex)
            {
                // 交付失败：该格保留在积压里重试，限流记日志。
                m_clientCaptureApplyFailures++;
                long failNow = Environment.TickCount64;
                if (m_lastClientCaptureDropLogMs == 0 || failNow - m_lastClientCaptureDropLogMs >= 5_000L)
                {
                    m_lastClientCaptureDropLogMs = failNow;
                    ModLog.Warn($"[ZalneRex] clientCaptureApplyFailed: {position.X},{position.Y},{position.Z} 交付模块异常（{ex.GetType().Name} {ex.Message}）→ 该格保留重试；累计 {m_clientCaptureApplyFailures} 次");
                }
                continue;
            }
            m_clientCapture.Complete(position);
        }
        if (deferred)
        {
            m_clientCapture.NoteDeferredFrame();
            LogClientCaptureDeferred("区块内容未定稿（保留重试，不猜 0=空气）");
        }
        // Expire runs after every flush attempt, including fully successful ones, so stale entries
        // age out on each frame the queue is flushed.
        NoteClientCaptureExpired(m_clientCapture.Expire(m_captureFrame));
    }

    /// <summary>
    /// 积压条目过期（连续 120 帧无法交付）时计入丢弃并记日志。
    /// </summary>
    private void NoteClientCaptureExpired(int expired)
    {
        // Nothing is counted or logged when no entries expired.
        if (expired <= 0)
        {
            return;
        }
        NoteClientCaptureDrop($"连续 {120} 帧无法交付（读不到地形 / 区块未定稿 / 无订阅者）",
            expired);
    }

    /// <summary>记录被丢弃的本地编辑（累计计数 + 限流日志，不静默）。</summary>
    private void NoteClientCaptureDrop(string reason, int count)
    {
        // The drop total always increases; only the warning is throttled to one per 5 s.
        if (count <= 0)
        {
            return;
        }
        m_clientCaptureDroppedTotal += count;
        long nowDrop = Environment.TickCount64;
        if (m_lastClientCaptureDropLogMs != 0 && nowDrop - m_lastClientCaptureDropLogMs < ClientCaptureLogIntervalMs)
        {
            return;
        }
        m_lastClientCaptureDropLogMs = nowDrop;
        ModLog.Warn($"[ZalneRex] clientCaptureDropped: {count} 格本地写入没能上报（{reason}）→ 累计丢弃 {m_clientCaptureDroppedTotal} 格；{m_clientCapture.Describe()}");
    }

    /// <summary>推迟交付时的日志（限流；推迟本身不是事故，但要看得见）。</summary>
    private void LogClientCaptureDeferred(string reason)
    {
        // Deferral changes no counters here; the queue records it through NoteDeferredFrame.
        long now = Environment.TickCount64;
        if (m_lastClientCaptureLogMs != 0 && now - m_lastClientCaptureLogMs < ClientCaptureLogIntervalMs)
        {
            return;
        }
        m_lastClientCaptureLogMs = now;
        ModLog.Warn($"[ZalneRex] clientCaptureDeferred: {reason}；{m_clientCapture.Describe()}");
    }

    /// <summary>
    /// Takes world coordinates and rejects y outside 0–255 before asking IsCellValid. Unlike
    /// HasContents, it does not require the chunk content to be final.
    /// </summary>
    public bool TryReadCell(int x, int y, int z, out int contents, out int data)
    {
        contents = 0;
        data = 0;
        Game.Terrain terrain = CurrentTerrain;
        if (terrain is null || y < 0 || y > 255)
        {
            return false;
        }
        if (!terrain.IsCellValid(x, y, z))
        {
            return false;
        }
        int value = terrain.GetCellValueFast(x, y, z);
        contents = Game.Terrain.ExtractContents(value);
        data = Game.Terrain.ExtractData(value);
        return true;
    }

    /// <summary>
    /// Same rule as HasContents: the chunk must be in memory with final content.
    /// </summary>
    public bool IsChunkLoaded(int chunkX, int chunkZ) => HasContents(new ChunkKey(chunkX, chunkZ));

    public IHostBlockDropSink HostBlockDrops { get; set; }

    /// <summary>
    /// Resolves item data for a client's placement. TryApplyHostChange calls it only for placements
    /// into a cell whose old contents are 0.
    /// </summary>
    public delegate bool HostPlacementItemDataResolver(int clientId, int contents, out int data);

    /// <summary>
    /// PublishHostCells raises these for each captured cell in the order HostCellClassified,
    /// HostCellChanged, HostCellPublished. Without a HostCellChanged subscriber, nothing is
    /// published.
    /// </summary>
    public event Action<ChunkKey, LanriZo.Terrain.CellEdit> HostCellChanged;
    public event Action<ChunkKey, CellEdit, ChunkMutationKind> HostCellClassified;
    public event Action<ChunkKey, CellEdit> HostCellPublished;

    public HostPlacementItemDataResolver HostPlacementItemData { get; set; }

    /// <summary>
    /// Invoked after a successful write, with the item data id the resolver returned for that
    /// placement.
    /// </summary>
    public delegate void HostPlacedBlockDataHandler(int x, int y, int z, int contents, int itemDataId);

    public HostPlacedBlockDataHandler HostPlacedBlockData { get; set; }

    public IBlockEffectSink BlockEffects { get; set; }

    /// <summary>
    /// 客户端副本上，一个电路相关格被权威值改写后触发。
    /// </summary>
    public event Action<ChunkKey, CellEdit> ReplicaCellApplied;

    public event Action<ChunkKey, CellEdit> ReplicaElectricTopologyChanged;

    public event Action<ChunkKey, CellEdit> ReplicaElectricCellChanged;

    public event System.Action<ClientCellEdit> ClientCellEdited;

    private bool m_clientReplica;

    /// <summary>
    /// 是否作为客户端副本（另一台机器作权威）。只有副本上本地编辑才有意义——
    /// 那会反向上报给权威；主机自己改既是权威也无需上报。
    /// </summary>
    public bool ClientReplica
    {
        get => m_clientReplica;
        set
        {
            if (m_clientReplica == value)
            {
                return;
            }
            // Setting the same role again returns early and keeps pending edits. An actual change
            // resets the capture queue.
            m_clientReplica = value;
            // 角色变化：之前捕获的本地编辑属于旧角色的世界，清空并计入丢弃。
            int roleDropped = m_clientCapture.Reset(ClientCaptureDropReason.RoleChanged);
            if (roleDropped > 0)
            {
                // Added to the total directly rather than through NoteClientCaptureDrop, so this
                // warning is not throttled.
                m_clientCaptureDroppedTotal += roleDropped;
                ModLog.Warn($"[ZalneRex] clientCapture: character switch cleared {roleDropped} 格待捕获的本地写入（已计入 captureDropped[roleChanged]，不静默）");
            }
        }
    }

    // ---------------------------------------------------------- 本地编辑捕获（客户端）

    public string ClientCaptureStats =>
        m_clientCapture.Describe() + $" captureApplyFailed={m_clientCaptureApplyFailures}";

    /// <summary>累计被丢弃的本地编辑捕获条目。</summary>
    public long ClientCaptureDropped => m_clientCaptureDroppedTotal;

    /// <summary>
    /// Running counters: HostCellsCaptured counts published host cells, HostCellMisses counts
    /// skipped ones, AppliedCells counts every submitted edit, and PumpedFrames counts frames
    /// dequeued by Pump.
    /// </summary>
    public long HostCellsCaptured;
    public long HostCellMisses;
    public long HostCellDuplicates;
    public long AppliedCells;
    public long PumpedFrames;
    public long AppliedBatches;

    /// <summary>已在内存且已定稿的区块数量。</summary>
    public long ResidentCount => m_residency.ResidentCount;

    /// <summary>当前在内存中的区块数量（见 <see cref="ChunkResidencyTracker"/>）。</summary>
    public long AllocatedCount => m_residency.MemoryCount;

    /// <summary>当前内存中但本接缝仍认作未定稿的区块数。</summary>
    public int MemoryNotResident => m_residency.MemoryNotResident;

    /// <summary>运行期间曾定稿进入内存的区块数（<see cref="ChunkResidencyTracker.ResidentFinalized"/>）。</summary>
    public long ResidentFinalized => m_residency.ResidentFinalized;

    /// <summary>内存区块按原因/阶段分类的体检行（见 <see cref="ChunkResidencyTracker.Describe"/>）。</summary>
    public string DescribeResidency() => m_residency.Describe();

    /// <summary>
    /// 当前挂着的<b>临时单块加载</b>位置数。
    /// </summary>
    public int OnDemandLoadLocations => m_onDemandSlots.Count;

    /// <summary>累计创建过的临时单块加载位置数（含已经释放的）。</summary>
    public long OnDemandLoadLocationsCreated { get; private set; }

    /// <summary>
    /// Reads each changed host cell back from the engine and publishes it as a chunk-local edit.
    /// Cells whose chunk content is not final, and whole batches with no world, are counted as
    /// misses instead. A published cell is removed from leavesCells first and, only if it was not
    /// there, from seasonCells; a match in either set marks it Season, otherwise Content.
    /// </summary>
    public void PublishHostCells(ICollection<Point3> cells, ISet<Point3> seasonCells = null, ISet<Point3> leavesCells = null)
    {
        if (cells is null || cells.Count == 0)
        {
            return;
        }
        Action<ChunkKey, LanriZo.Terrain.CellEdit> publish = HostCellChanged;
        // With no subscriber, the whole batch counts as missed, and both sets are still pruned of
        // these cells. The no-terrain path below leaves the sets untouched.
        if (publish is null)
        {
            NoteHostCaptureMiss(cells.Count, "没有主机广播订阅者（地形模块未装配 / 正在下线）");
            if (seasonCells is not null)
            {
                foreach (Point3 cell in cells)
                {
                    seasonCells.Remove(cell);
                }
            }
            if (leavesCells is not null)
            {
                foreach (Point3 cell in cells)
                {
                    leavesCells.Remove(cell);
                }
            }
            return;
        }
        Game.Terrain terrain = CurrentTerrain;
        if (terrain is null)
        {
            NoteHostCaptureMiss(cells.Count, "当前没有地形（世界卸载中）");
            return;
        }
        foreach (Point3 point in cells)
        {
            // Cells with Y outside 0–255 are skipped without counting as misses.
            if (point.Y < 0 || point.Y > 255)
            {
                continue;
            }
            // 逐格现取区块：同帧内跨区块时必须每格重新判定，绝不共享缓存。
            TerrainChunk chunk = terrain.GetChunkAtCell(point.X, point.Z);
            if (chunk is null || !ChunkContentStages.IsContentValid((int)chunk.State))
            {
                // 区块还没把终值算出来：读出来的值不可信，只计数，不猜值。
                NoteHostCaptureMiss(1, $"区块内容未定稿 ({(chunk is not null ? chunk.Coords.X : point.X >> 4)},{(chunk is not null ? chunk.Coords.Y : point.Z >> 4)}) state={ChunkContentStages.DescribeEngineState(chunk is not null ? (int)chunk.State : 0)}");
                continue;
            }
            int value = terrain.GetCellValueFast(point.X, point.Y, point.Z);
            // Arithmetic shift and mask split negative world coordinates correctly too: x = −1
            // gives chunk −1, local 15; x = 33 gives chunk 2, local 1.
            ChunkKey key = new ChunkKey(point.X >> 4, point.Z >> 4);
            CellEdit cellEdit = new CellEdit(point.X & 15, point.Y, point.Z & 15, Game.Terrain.ExtractContents(value), Game.Terrain.ExtractData(value));
            HostCellsCaptured++;

            bool isSeason = leavesCells is not null && leavesCells.Remove(point) || seasonCells is not null && seasonCells.Remove(point);
            HostCellClassified?.Invoke(key, cellEdit, isSeason ? ChunkMutationKind.Season : ChunkMutationKind.Content);
            publish(key, cellEdit);
            HostCellPublished?.Invoke(key, cellEdit);
        }
    }

    /// <summary>
    /// Only positive counts are added.
    /// </summary>
    public void NoteHostCaptureDuplicates(int duplicates)
    {
        if (duplicates > 0)
        {
            HostCellDuplicates += duplicates;
        }
    }

    /// <summary>
    /// Misses are always counted. Only the log is throttled, to one per 10 s across all reasons.
    /// </summary>
    private void NoteHostCaptureMiss(int count, string reason)
    {
        HostCellMisses += count;
        long now = Environment.TickCount64;
        if (m_lastHostMissLogMs != 0 && now - m_lastHostMissLogMs < HostMissLogIntervalMs)
        {
            return;
        }
        m_lastHostMissLogMs = now;
        ModLog.Warn($"[ZalneRex] hostCellMissed: host had {count} 格改动没能捕获（{reason}）→ 跳过（不猜值）；累计 {HostCellMisses} 格（同原因限流 {HostMissLogIntervalMs / 1000}s；加载后由摘要核对 / 整块回传收敛）");
    }

    // ---------------------------------------------------------- 主机侧方块变更

    public void NotifyHostBlockDestroyed(int x, int y, int z, int oldValue, int newValue)
    {
        // 只在主机自己的世界里有意义；客户端副本不主动报告。
        if (ClientReplica)
        {
            return;
        }
        IBlockEffectSink sink = BlockEffects;
        if (sink is null)
        {
            return;
        }
        // The client reported is whatever TryApplyHostChange has installed in
        // m_activeHostEditClientId at this moment, which is 0 outside such an edit.
        sink.OnHostBlockDestroyed(x, y, z, oldValue, newValue, ActiveHostEditClientId);
    }

    /// <summary>正在由主机代为落地编辑的客户端；用于掉落等效果的归属。</summary>
    public int ActiveHostEditClientId => m_activeHostEditClientId;

    private int m_activeHostEditClientId;

    /// <summary>
    /// Applies one client-requested edit on the host. It reads the old value, builds the requested
    /// value, optionally prepares drops for the block being replaced, writes through ChangeCell,
    /// then reads the result back into outcome. It returns false only when the subsystem is
    /// missing, the cell is invalid, or the read or the write throws; every other path returns
    /// true, with SkipReason telling whether drops were spawned.
    /// </summary>
    public bool TryApplyHostChange(
        int clientId,
        int x,
        int y,
        int z,
        int contents,
        int data,
        int toolLevel,
        bool hasToolLevel,
        out EditApplyOutcome outcome,
        out string reason)
    {
        EnsureMainThread(nameof(TryApplyHostChange));
        outcome = default;
        reason = null;
        var subsystem = m_subsystem ?? GameManager.Project?.FindSubsystem<SubsystemTerrain>();
        if (subsystem is null || subsystem.Terrain is null)
        {
            reason = "主机地形子系统不可用";
            return false;
        }
        if (!subsystem.Terrain.IsCellValid(x, y, z))
        {
            reason = "坐标越界";
            return false;
        }
        int oldValue;
        try
        {
            oldValue = subsystem.Terrain.GetCellValueFast(x, y, z);
        }
        catch (Exception ex)
        {
            reason = $"读改格前值失败：{ex.GetType().Name} {ex.Message}";
            return false;
        }
        int oldContents = Game.Terrain.ExtractContents(oldValue);
        int requestedValue = Game.Terrain.MakeBlockValue(contents, 0, data);
        // 放置这两种方块时，数据的高位由主机按物品信息补齐。
        if (oldContents == 0 && HostPlacementItemData is not null
            && (contents == 142
                || contents == 141))
        {
            if (HostPlacementItemData(clientId, contents, out int itemData))
            {
                int originalData = Game.Terrain.ExtractData(requestedValue);
                // For contents 142 the low 3 data bits come from the request and the rest from the
                // item data; for 141 the low 4 bits. Example for 142: request data 5 and item data
                // 40 give (5 & 7) | (40 & ~7) = 5 | 40 = 45.
                int mergedData = contents == 142
                    ? (originalData & 7) | (itemData & ~7)
                    : (originalData & 15) | (itemData & ~15);
                requestedValue = Game.Terrain.MakeBlockValue(contents, 0, mergedData);
            }
        }
        // The resolver is asked again here for any placement into air, not only for 142 and 141.
        // Its result, when it returns one, is reported through HostPlacedBlockData after the
        // write.
        int itemDataId = -1;
        if (oldContents == 0 && HostPlacementItemData is not null
            && HostPlacementItemData(clientId, contents, out int resolvedItemData))
        {
            itemDataId = resolvedItemData;
        }
        // Drop preparation uses oldValue read before the write. Any failure below leaves dropPlan
        // null and sets SkipReason, but the edit still goes ahead.
        bool shouldDestroy = EditDropPolicy.DestroysOldBlock(oldContents, contents);
        HostBlockDropPlan dropPlan = null;
        if (shouldDestroy)
        {
            if (!hasToolLevel)
            {
                outcome.SkipReason = EditDropSkipReason.NoToolLevel;
            }
            else if (HostBlockDrops is not IHostBlockDropSink dropSink)
            {
                outcome.SkipReason = EditDropSkipReason.NoHostDrops;
                NoteHostDropSinkMissing();
            }
            else if (!dropSink.TryPrepareBlockDrops(clientId, x, y, z, oldValue, requestedValue, toolLevel,
                out dropPlan, out string prepareSkip) || dropPlan is null)
            {
                dropPlan = null;
                outcome.SkipReason = EditDropSkipReason.SpawnFailed;
                long nowDrop = Environment.TickCount64;
                if (m_lastDropPrepareLogMs == 0 || nowDrop - m_lastDropPrepareLogMs >= DropPrepareLogIntervalMs)
                {
                    m_lastDropPrepareLogMs = nowDrop;
                    ModLog.Warn($"[ZalneRex] editDropPrepareFailed: cell={x},{y},{z} value={oldValue} → {prepareSkip ?? "unknown"}（编辑照常落地，但这一格没有补生成掉落；已计入 dropFromEditSkipped[spawn-failed]，同原因限流 {DropPrepareLogIntervalMs / 1000}s）");
                }
            }
        }
        // A prepared plan can substitute the value that is actually written.
        int nextValue = dropPlan?.NewValue ?? requestedValue;
        int previous = m_activeHostEditClientId;
        // The client id is installed only for the duration of ChangeCell and restored in finally,
        // so nested calls unwind to the outer client id.
        m_activeHostEditClientId = clientId;
        try
        {
            subsystem.ChangeCell(x, y, z, nextValue, true);
        }
        catch (Exception ex)
        {
            reason = $"{ex.GetType().Name} {ex.Message}";
            return false;
        }
        finally
        {
            m_activeHostEditClientId = previous;
        }
        // The cell is read back rather than assuming nextValue landed. ResultDiffersFromRequest
        // compares it against requestedValue, not against nextValue.
        int resultValue = subsystem.Terrain.GetCellValueFast(x, y, z);
        if (itemDataId >= 0)
        {
            HostPlacedBlockData?.Invoke(x, y, z, contents, itemDataId);
        }
        outcome.ResultContents = Game.Terrain.ExtractContents(resultValue);
        outcome.ResultData = Game.Terrain.ExtractData(resultValue);
        outcome.ResultDiffersFromRequest = resultValue != requestedValue;
        // The old block counts as destroyed only when it was not air and the resulting contents
        // differ; keeping the same contents with different data is not a destruction.
        outcome.DestroyedOldBlock = oldContents != 0 && outcome.ResultContents != oldContents;

        // SkipReason is settled in priority order: no destruction under the policy; block not
        // actually destroyed; no prepared plan (keeping a reason set earlier); missing sink; then
        // the spawn result.
        if (!shouldDestroy)
        {
            outcome.SkipReason = EditDropPolicy.NoDestructionReason(oldContents);
            return true;
        }
        if (!outcome.DestroyedOldBlock)
        {
            outcome.SkipReason = EditDropSkipReason.NotDestroyed;
            return true;
        }
        if (dropPlan is null)
        {
            if (outcome.SkipReason == EditDropSkipReason.None)
            {
                outcome.SkipReason = EditDropSkipReason.SpawnFailed;
            }
            return true;
        }
        if (HostBlockDrops is not IHostBlockDropSink sink)
        {
            outcome.SkipReason = EditDropSkipReason.NoHostDrops;
            NoteHostDropSinkMissing();
            return true;
        }
        // On success, zero spawned pickables map to NoDropValues. On failure, engine-spawned drops
        // take precedence over the skip string.
        if (sink.TrySpawnPreparedDrops(dropPlan, out int spawned, out bool engineSpawned, out string skip))
        {
            outcome.HostSpawnedDrops = spawned > 0;
            outcome.SpawnedPickables = spawned;
            outcome.SkipReason = spawned > 0 ? EditDropSkipReason.None : EditDropSkipReason.NoDropValues;
        }
        else
        {
            outcome.EngineSpawnedPickables = engineSpawned;
            outcome.SkipReason = engineSpawned
                ? EditDropSkipReason.EngineSpawned
                : skip == "no-drop-values" ? EditDropSkipReason.NoDropValues : EditDropSkipReason.SpawnFailed;
        }
        return true;
    }

    /// <summary>
    /// A missing drop sink is logged once per bridge; later occurrences only set SkipReason.
    /// </summary>
    private bool m_hostDropSinkMissingLogged;

    private long m_lastDropPrepareLogMs;
    private const long DropPrepareLogIntervalMs = 5000;

    private void NoteHostDropSinkMissing()
    {
        if (m_hostDropSinkMissingLogged)
        {
            return;
        }
        m_hostDropSinkMissingLogged = true;
        ModLog.Warn("[ZalneRex] Host did not inject the block-drop engine port (TerrainBridge.HostBlockDrops == null) -> 客户端编辑造成的方块销毁不会补生成拾取物（已计入 dropFromEditSkipped[no-host-drops]）；请检查组合根装配");
    }

    /// <summary>
    /// Sends one world-coordinate value through ApplyCells, using the cell's chunk key and local
    /// offsets. Only y from 1 to 254 is accepted, and true means the edit was submitted, not that
    /// the cell changed.
    /// </summary>
    public bool TryApplyReplicaValue(int x, int y, int z, int contents, int data)
    {
        EnsureMainThread(nameof(TryApplyReplicaValue));
        if (y is <= 0 or >= 255)
        {
            return false;
        }
        ApplyCells(
            new ChunkKey(x >> 4, z >> 4),
            [new CellEdit(x & 15, y, z & 15, contents, data)]);
        return true;
    }

    /// <summary>
    /// Both views reflect the tracker's state as of the last Pump, not a live engine query.
    /// </summary>
    public IEnumerable<ChunkKey> LoadedChunks => m_residency.ResidentChunks;

    public IEnumerable<ChunkKey> MemoryChunks => m_residency.WireChunks;

    /// <summary>
    /// 枚举引擎当前分配的所有区块坐标。
    /// </summary>
    public List<ChunkKey> EnumerateAllocatedChunks()
    {
        EnsureMainThread(nameof(EnumerateAllocatedChunks));
        var result = new List<ChunkKey>();
        Game.Terrain terrain = CurrentTerrain;
        if (terrain is null)
        {
            return result;
        }
        // Live engine query, unlike LoadedChunks: it lists every non-null allocated chunk
        // regardless of state. Coords.Y holds the chunk's Z coordinate.
        TerrainChunk[] loaded = terrain.AllocatedChunks;
        if (loaded is null)
        {
            return result;
        }
        foreach (TerrainChunk chunk in loaded)
        {
            if (chunk is not null)
            {
                result.Add(new ChunkKey(chunk.Coords.X, chunk.Coords.Y));
            }
        }
        return result;
    }

    /// <summary>
    /// 为实时地图派生只读顶面快照：
    /// 先读 GetTopHeight，顶格为空气时退回全列计算最高格，再按高度读顶格内容。
    /// </summary>
    public LiveMapChunk BuildLiveMapChunk(ChunkKey key)
    {
        EnsureMainThread(nameof(BuildLiveMapChunk));
        var chunk = new LiveMapChunk { X = key.X, Z = key.Z };
        Game.Terrain terrain = CurrentTerrain;
        if (terrain is null)
        {
            return chunk;
        }
        int originX = key.X * 16;
        int originZ = key.Z * 16;
        for (int localX = 0; localX < 16; localX++)
        {
            for (int localZ = 0; localZ < 16; localZ++)
            {
                int cellX = originX + localX;
                int cellZ = originZ + localZ;
                // GetTopHeight is trusted only when its cell holds a block. If that cell is air,
                // CalculateTopmostCellHeight recomputes the top. Columns whose top is 0 or above
                // 255 record contents 0.
                int top = terrain.GetTopHeight(cellX, cellZ);
                int contents = 0;
                if (top > 0 && top <= 255)
                {
                    contents = terrain.GetCellContentsFast(cellX, top, cellZ);
                    if (contents == 0)
                    {
                        top = terrain.CalculateTopmostCellHeight(cellX, cellZ);
                        contents = top > 0 ? terrain.GetCellContentsFast(cellX, top, cellZ) : 0;
                    }
                }
                // Row-major by Z: localX 3 and localZ 2 land at 3 + 32 = 35. Contents and top are
                // clamped to the ranges of their storage types.
                int index = localX + 16 * localZ;
                chunk.Contents[index] = (ushort)Math.Max(0, Math.Min(contents, ushort.MaxValue));
                chunk.Top[index] = (byte)Math.Max(0, Math.Min(top, 255));
            }
        }
        return chunk;
    }
    /// <summary>
    /// 主线程每帧调用：先做区块存在性体检，再消费积压的入站帧。
    /// </summary>
    public void Pump(SubsystemTerrain subsystem = null)
    {
        EnsureMainThread(nameof(Pump));
        if (subsystem is not null)
        {
            m_subsystem = subsystem;
        }
        // Residency runs before the frames, so chunk events for this frame are dispatched before
        // any FrameArrived handler runs.
        CheckResidency();
        // 单帧上限防止网络风暴把主线程卡死；剩余的留到下一帧消费。
        int budget = 256;
        // budget is tested before TryDequeue, so at most 256 frames are taken, and no frame is
        // dequeued and then left unhandled when the budget runs out.
        while (budget-- > 0 && m_inbox.TryDequeue(out ReceivedFrame frame))
        {
            PumpedFrames++;
            FrameArrived?.Invoke(frame);
        }
    }

    /// <summary>
    /// 区块存在性体检：<b>枚举已分配区块，交给 <see cref="ChunkResidencyTracker"/> 仲裁，再派发变化</b>。
    /// <para>
    /// 游戏不通知区块的加载与换出，只是改变 <c>Terrain.AllocatedChunks</c> 的内容，
    /// 所以存在性必须由我方从每帧的枚举结果推断出来。
    /// </para>
    /// </summary>
    private void CheckResidency()
    {
        // The tracker is driven in a fixed order: BeginFrame, one Observe per allocated chunk,
        // EndFrame, then dispatch and stall warnings. With no world, the frame is still begun and
        // ended, just with no observations.
        long now = Environment.TickCount64;
        m_residency.BeginFrame(now);
        Game.Terrain terrain = CurrentTerrain;
        if (terrain is null && m_onDemandSlots.Count > 0)
        {
            // 世界没加载 = 引擎已经把这些位置一起丢掉了，登记表同步清空。
            DropOnDemandSlots("当前没有地形（世界卸载 / 正在换世界）");
        }
        TerrainChunk[] loaded = terrain?.AllocatedChunks;
        // 更新位置读不到时，覆盖情况记为未知（null），不拿猜测当结论。
        bool coverageCaptured = loaded is not null && CaptureUpdateLocations();
        if (loaded is not null)
        {
            for (int i = 0; i < loaded.Length; i++)
            {
                TerrainChunk chunk = loaded[i];
                if (chunk is null)
                {
                    continue;
                }
                ChunkKey key = new ChunkKey(chunk.Coords.X, chunk.Coords.Y);
                ChunkContentStage stage = ChunkContentStages.OfEngineState((int)chunk.State);
                // A chunk is covered when its centre lies within the content distance of at least
                // one update location.
                bool? covered = coverageCaptured ? CoversChunk(chunk.Center) : null;
                m_residency.Observe(key, stage, covered);
            }
        }
        m_residency.EndFrame();
        DispatchResidencyChanges();
        WarnAboutStalledChunks(now);
    }

    /// <summary>把本帧的存在性仲裁结果派给上层（各事件的触发条件见 <see cref="ChunkResidencyTracker"/>）。</summary>
    private void DispatchResidencyChanges()
    {
        // Each tracker event maps to exactly one public event, and events fire in the order the
        // tracker listed the changes.
        IReadOnlyList<ChunkResidencyChange> changes = m_residency.Changes;
        for (int i = 0; i < changes.Count; i++)
        {
            ChunkResidencyChange change = changes[i];
            switch (change.Event)
            {
                case ChunkResidencyEvent.Allocated:
                    ChunkAllocated?.Invoke(change.Key);
                    break;
                case ChunkResidencyEvent.BecameResident:
                    ChunkLoaded?.Invoke(change.Key);
                    break;
                case ChunkResidencyEvent.BecameNotResident:
                    ChunkUnloaded?.Invoke(change.Key);
                    break;
                case ChunkResidencyEvent.WireExcluded:
                    ChunkWireExcluded?.Invoke(change.Key, DescribeStall(change));
                    break;
                case ChunkResidencyEvent.WireRestored:
                    ChunkWireIncluded?.Invoke(change.Key);
                    break;
                case ChunkResidencyEvent.Freed:
                    ChunkFreed?.Invoke(change.Key);
                    break;
            }
        }
    }

    /// <summary>区块因长时间未定稿而不再上报时的说明文字。</summary>
    private static string DescribeStall(in ChunkResidencyChange change) =>
        $"已在内存 {change.AgeMs / 1000.0:0.0}s 仍未定稿（State={ChunkContentStages.DescribeEngineState((byte)change.Stage)}，原因={ChunkStallReasonNames.Of(change.Reason)}）";

    /// <summary>
    /// 把"已入内存却未定稿"的阻塞块列出来（限流）。
    /// </summary>
    private void WarnAboutStalledChunks(long nowMs)
    {
        // The throttle is checked before records are taken. The timestamp moves only when
        // something is reported, so an empty check does not delay the next real warning.
        if (m_lastStallWarningMs != 0 && nowMs - m_lastStallWarningMs < StallWarningIntervalMs)
        {
            return;
        }

        m_stallRecords.Clear();
        int count = m_residency.TakeNewlyStalled(m_stallRecords);
        if (count == 0)
        {
            return;
        }
        m_lastStallWarningMs = nowMs;

        var sb = new StringBuilder(256);
        sb.Append("[ZalneRex] memoryChunkNotResident: ").Append(count)
          .Append(" 块在内存里超过 ").Append(m_residency.GraceMs / 1000).Append("s 仍未定稿")
          .Append(" → 不再作为\"内存区块\"上报（实时地图不再挂无法裁决的灰框）；累计 ")
          .Append(m_residency.WireExcludedTotal)
          .Append(" · 当前 memoryNotResident ").Append(m_residency.MemoryNotResident)
          .Append('（').Append(m_residency.Describe()).Append("）· 明细：");
        // At most 6 records are detailed: with 9 stalled chunks, 6 are listed and a closing note
        // covers the other 3.
        int shown = Math.Min(count, StallRecordsPerWarning);
        for (int i = 0; i < shown; i++)
        {
            ChunkStallRecord record = m_stallRecords[i];
            if (i > 0)
            {
                sb.Append("；");
            }
            sb.Append(record.Key).Append(' ')
              .Append(ChunkStallReasonNames.Of(record.Reason))
              .Append(" state=").Append(ChunkContentStages.DescribeEngineState((byte)record.Stage))
              .Append(" age=").Append((record.AgeMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture)).Append('s');
        }
        if (count > shown)
        {
            sb.Append("；还有 ").Append(count - shown).Append(" 块（同原因限流）");
        }
        ModLog.Warn(sb.ToString());
    }

    /// <summary>枚举当前的地形更新位置（通过反射读取 TerrainUpdater 的私有字段）。</summary>
    private bool CaptureUpdateLocations()
    {
        // Prefers the current Project's subsystem over the cached one. Field handles are cached
        // after they are first found, and Locations is looked up on the runtime type of the
        // parameters object. Any failure returns false through CoverageUnavailable, and the lists
        // are not used when false is returned.
        m_locationCenters.Clear();
        m_locationDistances.Clear();
        SubsystemTerrain subsystem = GameManager.Project?.FindSubsystem<SubsystemTerrain>() ?? m_subsystem;
        TerrainUpdater updater = subsystem?.TerrainUpdater;
        if (updater is null)
        {
            return false;
        }
        try
        {
            m_updateParametersField ??= typeof(TerrainUpdater).GetField("m_updateParameters",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            object parameters = m_updateParametersField?.GetValue(updater);
            if (parameters is null)
            {
                return CoverageUnavailable("TerrainUpdater.m_updateParameters 读不到");
            }

            Type parametersType = parameters.GetType();
            m_updateLocationsField ??= parametersType.GetField("Locations",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            var locations = m_updateLocationsField?.GetValue(parameters) as IDictionary;
            if (locations is null)
            {
                return CoverageUnavailable("TerrainUpdater.m_updateParameters.Locations 不是字典");
            }

            if (m_locationCenterField is null || m_locationContentDistanceField is null)
            {
                Type locationType = typeof(TerrainUpdater).GetNestedType("UpdateLocation",
                    BindingFlags.NonPublic | BindingFlags.Public);
                if (locationType is null)
                {
                    return CoverageUnavailable("TerrainUpdater+UpdateLocation 嵌套类型找不到");
                }
                m_locationCenterField = locationType.GetField("Center",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                m_locationContentDistanceField = locationType.GetField("ContentDistance",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            }
            if (m_locationCenterField is null || m_locationContentDistanceField is null)
            {
                return CoverageUnavailable("UpdateLocation.Center / ContentDistance 字段找不到");
            }

            foreach (object location in locations.Values)
            {
                if (location is null)
                {
                    continue;
                }
                // Values are unboxed by exact type, so a field of another type throws, and the
                // catch below reports it.
                m_locationCenters.Add((Vector2)m_locationCenterField.GetValue(location));
                m_locationDistances.Add((float)m_locationContentDistanceField.GetValue(location));
            }
            return true;
        }
        catch (Exception ex)
        {
            return CoverageUnavailable($"{ex.GetType().Name} {ex.Message}");
        }
    }

    /// <summary>
    /// Always returns false, so callers can return its result directly; only the first failure is
    /// logged.
    /// </summary>
    private bool CoverageUnavailable(string reason)
    {
        if (m_coverageUnavailableLogged)
        {
            return false;
        }
        m_coverageUnavailableLogged = true;
        ModLog.Warn($"[ZalneRex] Cannot read TerrainUpdater terrain-update position ({reason}）→ 未定稿块的停滞原因只能记 locations-unknown（无法判定\"引擎还会不会推进它\"；不拿猜测当原因）");
        return false;
    }

    /// <summary>
    /// Compares squared distances: a centre 6 units from a location with distance 8 gives 36 ≤ 64,
    /// so the chunk is covered.
    /// </summary>
    private bool CoversChunk(Vector2 chunkCenter)
    {
        for (int i = 0; i < m_locationCenters.Count; i++)
        {
            float distance = m_locationDistances[i];
            if (Vector2.DistanceSquared(chunkCenter, m_locationCenters[i]) <= distance * distance)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Looked up fresh from the current Project each time rather than read from m_subsystem, so a
    /// world switch is seen without waiting for Pump.
    /// </summary>
    private static Game.Terrain CurrentTerrain =>
        GameManager.Project?.FindSubsystem<SubsystemTerrain>()?.Terrain;

    /// <summary>
    /// Only the first off-thread call in the bridge's lifetime is logged, and the call proceeds
    /// either way; later off-thread calls are not reported.
    /// </summary>
    private void EnsureMainThread(string what)
    {
        if (m_reportedWrongThread || Thread.CurrentThread.ManagedThreadId == m_mainThreadId)
        {
            return;
        }
        // 一次性告警而非抛异常：抛出只会让调用线程崩溃，情况更糟。
        m_reportedWrongThread = true;
        ModLog.Warn($"[ZalneRex] TerrainBridge.{what} 从非主线程调用（应为引擎线程）");
    }
}
