/*
 * Keeps block interactions and container inventories in step between a host that owns the world
 * and its clients. A client stamps each use request with a sequence number, sends it, and tracks
 * it until a matching result or a timeout. The host re-checks each request through the block-use
 * port, sends the container snapshot before the accepted result, and records which container each
 * client has open. On each tick the host polls open containers and furnaces and sends any changes.
 * The client compares its replica panel against the last authoritative snapshot and submits edits
 * one at a time, rolling them back on rejection or timeout. Tick does nothing until Attach has
 * found both transport ports.
 */
using System;
using System.Collections.Generic;
using LanriZo.Net;
using LanriZo.Protocol;

#pragma warning disable CS1591

namespace LanriZo.Modules;

/// <summary>
/// 方块使用 / 容器同步（主机权威）：请求-回执闭环、打开容器时全量快照、容器
/// 变化广播、熔炉炉况下发、容器编辑请求 / 回执与客户端回滚。
/// <para>
/// 客户端只发请求、收到 accepted 回执后才打开副本面板；主机重新校验并执行引擎交互，
/// 再把权威状态发给打开者。`Detach` 解除引擎回调与消息处理器，
/// 客户端侧的在途编辑先回滚（不静默丢物品）。
/// </para>
/// </summary>
public sealed class BlockUseSyncModule : IMultiplayerModule, IZalneRexMessageModule, IBlockUseRequestSink, ICircuitUseAuthorityPort
{
    // ---- 限频上限 ----
    private const int SummaryLogMs = 10000;
    /// <summary>
    /// Throttle window for LogProblem, applied per key. For example, if "use-timeout" is logged at
    /// 1000 ms, a repeat at 4000 ms is dropped and one at 6000 ms is logged.
    /// </summary>
    private const int ProblemLogMs = 5000;

    // 主机侧轮询周期：把打开着的容器的权威变化广播给打开它的客户端。
    private const int HostPollIntervalMs = 200;

    // 主机侧熔炉炉况轮询周期（热量 / 进度 / 火焰不在 ContainerState 的槽位里）。
    private const int FurnacePollIntervalMs = 200;

    // 主机每次轮询最多同步的熔炉数。
    private const int MaxFurnaceTargets = 64;

    // 熔炉炉况缓存 / revision 表的上限：超过即清空，下一拍按现场重新收集。
    private const int MaxTrackedFurnaceStates = 256;

    // 收到炉况后多久内打开面板仍应用它（超过视为过期，不用来冒充"当前状态"）。
    private const int FurnaceStateMaxAgeMs = 2000;

    // 在途编辑 / 使用请求的最大等待时间：超时客户端回滚并明确报错（绝不无限
    // 挂住面板）。
    private const int RequestTimeoutMs = 5000;
    /// <summary>
    /// Used by PumpClientContainer. The check is inclusive, so an edit sent at 1000 ms times out on
    /// the first tick at or after 6000 ms. RequestTimeoutMs plays the same role for pending use
    /// requests in ExpirePendingUses.
    /// </summary>
    private const int EditTimeoutMs = 5000;

    // 在途请求 / 打开记录上限：恶意 / 坏客户端的反复发送不会把状态堆爆。
    private const int MaxPendingUses = 64;
    /// <summary>
    /// Caps the host's clientId → container map. A client that already has an entry can still
    /// replace it when the map is full; only a new client is refused.
    /// </summary>
    private const int MaxOpenContainers = 64;
    // ---- 状态 ----
    private readonly ModuleDescriptor m_descriptor;
    /// <summary>
    /// The engine-facing port. Every world read and write, every panel operation and every furnace
    /// capture goes through it. The constructor guarantees it is non-null.
    /// </summary>
    private readonly IBlockUsePort m_port;
    /// <summary>
    /// Returns seconds. Callers multiply by 1000 and truncate to long to get millisecond timestamps
    /// for throttling, pending uses and cache ages.
    /// </summary>
    private readonly Func<double> m_clock;

    /// <summary>
    /// Null until Attach runs. While it is null, Log and LogProblem still update throttle state but
    /// emit nothing.
    /// </summary>
    private IModuleContext? m_context;
    /// <summary>
    /// Attach resolves this and m_control before setting m_attached. If either is missing, Attach
    /// returns early and the module stays inert.
    /// </summary>
    private ITransportPort? m_transport;
    private ITransportControlPort? m_control;
    /// <summary>
    /// Optional. Without it no handlers are registered, so no block-use messages reach this module.
    /// Detach also skips unregistering in that case.
    /// </summary>
    private IMessageRegistryPort? m_messages;
    /// <summary>
    /// Optional. When present, each host-side execution is wrapped in Begin/EndRemoteAction so
    /// sounds can be placed at the action's position.
    /// </summary>
    private IRemoteAudioRelayPort? m_remoteAudio;
    /// <summary>
    /// The delegate instances are kept so Detach can unsubscribe exactly the same objects it added.
    /// </summary>
    private Action<int, string, string, bool>? m_clientJoinedHandler;
    private Action<int, string>? m_clientLeftHandler;
    /// <summary>
    /// Gates Tick and TrySubmitUse. It is true only after a successful Attach and becomes false
    /// again in Detach.
    /// </summary>
    private bool m_attached;
    /// <summary>
    /// The connection state from the previous tick. Tick uses it to detect the rising edge of a
    /// client connection.
    /// </summary>
    private bool m_wasConnected;

    // 客户端：请求序号（从 1 起，绝不为 0）。
    private readonly Dictionary<long, long> m_pendingUses = new(); // seq → sentMs
    /// <summary>
    /// The last issued use sequence. It is shared by use requests and close requests, so both draw
    /// from the same increasing series.
    /// </summary>
    private long m_nextUseSequence;
    /// <summary>
    /// A counter separate from the use sequence. An edit result is matched only against
    /// m_pendingEditSequence, so the two series never interfere.
    /// </summary>
    private long m_nextEditSequence;

    // 主机：每客户端当前打开的容器（clientId → 容器键）。
    // 轮询主机对这些容器的权威状态，有变化就广播。
    private readonly Dictionary<int, ContainerKey> m_openContainers = new();
    /// <summary>
    /// The last time Summary was logged, in the tick's millisecond clock.
    /// </summary>
    private long m_lastSummaryMs;
    /// <summary>
    /// The next due times for host polling, in milliseconds. Both start at 0, so the first hosting
    /// tick while connected polls immediately.
    /// </summary>
    private long m_nextHostPollMs;
    private long m_nextHostFurnacePollMs;

    // 客户端：当前打开（的副本）容器的键 / 主机权威 revision（乱序守卫：低于它的
    // 过期 `ContainerState` 丢弃）/ 权威内容快照。
    private ContainerKey? m_openKey;
    /// <summary>
    /// The revision of the last authoritative state applied to the open panel. It is 0 while no
    /// panel is open.
    /// </summary>
    private int m_openRevision;
    /// <summary>
    /// Private clones of the authoritative slot arrays. They are the baseline the captured panel is
    /// compared against and the base sent in each edit request.
    /// </summary>
    private int[]? m_openValues;
    private int[]? m_openCounts;

    // 客户端：本机玩家背包基线 —— 守恒账的起点。
    // 没有基线就绝不提交容器编辑（不猜背包内容）。
    private PlayerInventorySnapshot? m_playerBase;

    // 客户端：BlockUseResult(accepted) 到达前先到的 ContainerState（主机
    // 先发 ContainerState 再发结果）。超过 2s 视为过期丢弃。
    private ContainerStateData? m_pendingContainerState;
    /// <summary>
    /// The time m_pendingContainerState was cached. OnBlockUseResult rejects the cache once it is
    /// more than 2000 ms old.
    /// </summary>
    private long m_pendingContainerStateMs;

    // ---------------- ContainerEditRequest 在途编辑 ----------------

    private bool m_pendingEditActive;
    /// <summary>
    /// Set when an edit is sent. OnContainerEditResult accepts only a result carrying this exact
    /// sequence.
    /// </summary>
    private long m_pendingEditSequence;
    /// <summary>
    /// The send time of the pending edit, in the same milliseconds as Tick's now value. It drives
    /// the EditTimeoutMs check.
    /// </summary>
    private long m_pendingEditSentMs;
    /// <summary>
    /// The container the pending edit targeted. Rollback restores the panel only if the open key
    /// still equals it.
    /// </summary>
    private ContainerKey m_pendingEditKey;
    /// <summary>
    /// The panel revision when the edit was sent. While the edit is pending, states at or below
    /// this revision are deferred. A revision above it on timeout means the host applied the edit.
    /// </summary>
    private int m_pendingEditBaseRevision;
    private int[]? m_pendingEditBaseValues;
    private int[]? m_pendingEditBaseCounts;
    private int[]? m_pendingEditDesiredValues;
    private int[]? m_pendingEditDesiredCounts;
    /// <summary>
    /// The player inventory snapshot from before the edit. RollbackPendingEdit hands it back to the
    /// port to undo optimistic inventory changes.
    /// </summary>
    private PlayerInventorySnapshot? m_pendingEditPlayerBase;

    // 被拒绝编辑的抑制集：面板已收敛为权威状态后，同一 (key, baseRevision,
    // desired 槽位) 的再次提交会被抑制（防"回滚循环"）。
    // 收到新的权威状态会"解抑制"（那是另一次权威变化）。
    private bool m_lastRejectedValid;
    /// <summary>
    /// Together with the base revision and the fingerprint, this identifies the last rejected edit.
    /// PumpClientContainer compares all three before suppressing a resubmission.
    /// </summary>
    private ContainerKey m_lastRejectedKey;
    private int m_lastRejectedBaseRevision;
    private long m_lastRejectedFingerprint;

    // ---- 诊断 ----
    private long m_useSubmitted;
    private long m_useSent;
    private long m_useSendFailures;
    private long m_useReceived;
    private long m_useAccepted;
    private long m_useRejected;
    private long m_useTimeouts;
    private long m_useResultsReceived;
    private long m_useResultsAccepted;
    private long m_useResultsRejected;
    private long m_useResultsUnknown;
    private long m_useResultsMalformed;
    private long m_useDirectionErrors;
    private long m_containerStatesSent;
    private long m_containerStateSendFailures;
    private long m_containerStatesReceived;
    private long m_containerStatesApplied;
    private long m_containerStatesStale;
    private long m_containerStatesMalformed;
    private long m_containerStatesWithoutOpen;
    private long m_containerBroadcastPeers;
    private long m_furnaceStatesSent;
    private long m_furnaceStateSendFailures;
    private long m_furnaceStatesReceived;
    private long m_furnaceStatesApplied;
    private long m_furnaceStatesRejected;
    private long m_furnaceStatesStale;
    private long m_furnaceStatesMalformed;
    private long m_furnaceStateDirectionErrors;
    private long m_furnaceStateSkippedDistance;
    private long m_furnaceStateSkippedUnloaded;
    private long m_furnaceLitApplied;
    private long m_furnaceProgressApplied;
    private long m_furnaceOpenStateMissing;
    private long m_furnaceTargetsPolled;
    private long m_furnaceNearbyTargets;
    private long m_furnaceStatesSuppressed;
    private long m_editSubmitted;
    private long m_editSent;
    private long m_editSendFailures;
    private long m_editReceived;
    private long m_editApplied;
    private long m_editRejected;
    private long m_editTimeouts;
    private long m_editResultsReceived;
    private long m_editResultsRejected;
    private long m_editResultsUnknown;
    private long m_editResultsMalformed;
    private long m_editDirectionErrors;
    private long m_editReverts;
    private long m_editSuppressed;
    private long m_craftGridApplied;
    private long m_resultTaken;
    private long m_resultTakenItems;
    private long m_splitApplied;
    private long m_moveApplied;
    private long m_takeAndPlaceApplied;
    private long m_craftPredictionMismatch;
    private long m_creativeInventoryDetected;
    private long m_creativeTransferAllowed;
    private long m_creativeDataVariantAllowed;
    private long m_creativeInventoryMoveAllowed;
    private long m_playerLedgerRemoved;
    private long m_playerLedgerAdded;
    private long m_playerLedgerLeftover;
    private long m_containerStatesDeferred;
    /// <summary>
    /// The reason code of the most recent rollback, shown as "lastRevert" in Summary.
    /// </summary>
    private string? m_lastRevertReason;
    private long m_containerViewsOpened;
    private long m_containerViewsClosed;
    private long m_containerViewOpenFailures;
    private long m_containerViewStateMissing;
    private long m_craftingViewOpened;
    private long m_craftingViewItems;
    // 用于限频问题日志：某个键最近一次问题日志的毫秒时间戳。
    private readonly Dictionary<string, long> m_lastProblemMs = new(StringComparer.Ordinal);
    /// <summary>
    /// The sentinel int.MinValue means no id has been seen yet. The first id recorded therefore
    /// does not count as a reconnection and does not reset the session.
    /// </summary>
    private int m_lastLocalClientId = int.MinValue;

    // 编辑拒绝细分计数（仅诊断日志可见，不改协议）。
    private readonly Dictionary<string, long> m_editRejectedByReason = new(StringComparer.Ordinal);

    // 主机：每台熔炉上一次下发的炉况（值不变就不重发）。
    // 客户端：待打开面板时重放的炉况缓存与已应用 revision（只增）。
    private readonly Dictionary<ContainerKey, FurnaceStateData> m_lastFurnaceStates = new();
    /// <summary>
    /// Client side. Holds the latest applied furnace state per key with its receive time, so that
    /// opening a furnace panel can replay heat and progress.
    /// </summary>
    private readonly Dictionary<ContainerKey, PendingFurnaceState> m_furnacePending = new();
    /// <summary>
    /// Client side. Holds the highest applied furnace revision per key. A later state with a lower
    /// revision is dropped as out of order.
    /// </summary>
    private readonly Dictionary<ContainerKey, int> m_furnaceAppliedRevisions = new();

    /// <summary>
    /// Pairs a furnace state with the millisecond time it arrived. ApplyPendingFurnaceState can
    /// then refuse one older than FurnaceStateMaxAgeMs.
    /// </summary>
    private readonly struct PendingFurnaceState
    {
        public PendingFurnaceState(FurnaceStateData state, long receivedMs)
        {
            State = state;
            ReceivedMs = receivedMs;
        }

        public FurnaceStateData State { get; }
        public long ReceivedMs { get; }
    }

    /// <summary>
    /// A null port throws. A null clock falls back to the engine's real-time clock, so callers can
    /// inject a clock for deterministic timing.
    /// </summary>
    public BlockUseSyncModule(IBlockUsePort port, Func<double>? clock = null)
    {
        m_port = port ?? throw new ArgumentNullException(nameof(port));
        m_clock = clock ?? (() => global::Engine.Time.RealTime);
        // The descriptor declares that transport is required and block.use is provided.
        // HotPluggable allows the module to attach and detach at run time.
        m_descriptor = new ModuleDescriptor("block-use", "方块使用 / 容器同步（主机权威）")
        {
            RequiresCapabilities = new[] { "transport" },
            ProvidesCapabilities = new[] { "block.use" },
            HotPluggable = true,
        };
    }

    public ModuleDescriptor Descriptor => m_descriptor;
    public string ModuleId => m_descriptor.Id;

    /// <summary>
    /// Combines this module's counters with the port's own description for a one-line status
    /// display.
    /// </summary>
    public string StatusLine() => "block-use: " + Summary() + " · " + m_port.Describe();

    #region 生命周期

    /// <summary>
    /// The order matters. Transport and control are required and abort setup if missing. Message
    /// registration and the audio relay are optional. Event hooks, the request sink and m_attached
    /// come last, so an early return leaves nothing half-wired.
    /// </summary>
    public void Attach(IModuleContext context)
    {
        m_context = context;
        // An early return here leaves m_attached false, so Tick and TrySubmitUse stay inert.
        if (!context.TryGetPort(out m_transport) || m_transport is null)
        {
            Log("没有拿到传输端口（transport 能力缺失）→ 方块使用 / 容器同步不启用");
            return;
        }

        // Without the control port IsHosting would always read false, so the module refuses to run
        // rather than act as a client by default.
        if (!context.TryGetPort(out m_control) || m_control is null)
        {
            Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，方块使用 / 容器同步不启用（不猜方向）");
            return;
        }

        // 消息注册经注册表端口：本模块把自己的 Register 交给注册表。
        if (context.TryGetPort(out m_messages) && m_messages is not null)
            m_messages.Registry.RegisterModule(this);
        else
            Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到方块使用 / 容器消息");

        // On failure the out variable may already have been assigned, so the else branch clears
        // it. The ?. calls around remote actions then skip it.
        if (context.TryGetPort(out m_remoteAudio) && m_remoteAudio is not null)
            Log("远程动作声音中继已接入：主机执行远端交互期间捕获声音，请求者与附近客户端可听到");
        else
        {
            m_remoteAudio = null;
            Log("警告：没有远程动作声音中继端口（IRemoteAudioRelayPort）→ 客户端听不到主机执行交互的声音");
        }

        // The delegates are cached in fields so Detach can unsubscribe the same instances.
        m_clientJoinedHandler = HandleClientJoined;
        m_clientLeftHandler = HandleClientLeft;
        m_transport.ClientJoined += m_clientJoinedHandler;
        m_transport.ClientLeft += m_clientLeftHandler;

        // Hands the port this module as the sink for local use clicks, which arrive through
        // TrySubmitUse.
        m_port.SetRequestSink(this);

        // Resetting the sentinel means the first client tick after attaching records the id
        // without triggering a session reset.
        m_lastLocalClientId = int.MinValue;
        m_attached = true;
        Log("方块使用 / 容器同步就绪：客户端 = 请求 + 副本面板；主机 = 校验 + 引擎执行 + 权威库存");
    }

    /// <summary>
    /// 模块自己的消息注册：先清掉本模块旧的注册，再注册请求 / 回执 / 容器快照 /
    /// 炉况 / 编辑消息（方向在各处理器里校验）。
    /// </summary>
    public void Register(MessageRegistry registry)
    {
        // A null registry is a caller error and throws immediately.
        if (registry is null)
        {
            throw new ArgumentNullException(nameof(registry));
        }

        // Removing this owner's existing handlers first lets Register be called again without
        // duplicate handlers.
        registry.UnregisterOwner(ModuleId);
        registry.Register<BlockUseRequest>(MessageType.BlockUseRequest,
            BlockUseRequest.Parser,
            new DelegateMessageHandler<BlockUseRequest>(OnBlockUseRequest),
            ModuleId);
        registry.Register<BlockUseResult>(MessageType.BlockUseResult,
            BlockUseResult.Parser,
            new DelegateMessageHandler<BlockUseResult>(OnBlockUseResult),
            ModuleId);
        registry.Register<ContainerState>(MessageType.ContainerState,
            ContainerState.Parser,
            new DelegateMessageHandler<ContainerState>(OnContainerState),
            ModuleId);
        registry.Register<FurnaceState>(MessageType.FurnaceState,
            FurnaceState.Parser,
            new DelegateMessageHandler<FurnaceState>(OnFurnaceState),
            ModuleId);
        registry.Register<ContainerEditRequest>(MessageType.ContainerEditRequest,
            ContainerEditRequest.Parser,
            new DelegateMessageHandler<ContainerEditRequest>(OnContainerEditRequest),
            ModuleId);
        registry.Register<ContainerEditResult>(MessageType.ContainerEditResult,
            ContainerEditResult.Parser,
            new DelegateMessageHandler<ContainerEditResult>(OnContainerEditResult),
            ModuleId);
    }

    /// <summary>
    /// Tears down in reverse order of Attach: the request sink, transport events, then message
    /// handlers. After that the client session and all host tables are reset.
    /// </summary>
    public void Detach(ModuleDetachReason reason)
    {
        // The summary is captured before the reset, because rolling back a pending edit increments
        // the revert counter.
        var summary = Summary();
        // Detaching the sink first stops the port from submitting new requests while teardown is
        // in progress.
        m_port.SetRequestSink(null);
        if (m_transport is not null)
        {
            if (m_clientJoinedHandler is not null) m_transport.ClientJoined -= m_clientJoinedHandler;
            if (m_clientLeftHandler is not null) m_transport.ClientLeft -= m_clientLeftHandler;
        }

        if (m_messages is not null)
        {
            // Exceptions from a registry that may already be gone are swallowed, so the rest of
            // Detach still runs.
            try { m_messages.Registry.UnregisterOwner(ModuleId); }
            catch (Exception)
            { // 注册表可能已卸载 — 忽略
            }

            m_messages = null;
        }

        // This runs on the host too. It rolls back any pending client edit and asks the port to
        // close the replica panel.
        ResetClientSession("detach");
        m_openContainers.Clear();
        m_pendingUses.Clear();
        m_lastProblemMs.Clear();
        m_lastFurnaceStates.Clear();
        m_furnacePending.Clear();
        m_furnaceAppliedRevisions.Clear();
        m_furnaceTargets.Clear();
        m_openFurnaceKeys.Clear();
        m_attached = false;
        Log("方块使用 / 容器同步下线（" + reason + "）：" + summary);
    }

    #endregion

    #region 逐拍轮询

    /// <summary>
    /// Runs once per engine tick. The port is pumped first, then either the host polls or the
    /// client reconciles, and the periodic summary log comes last.
    /// </summary>
    public void Tick(in ModuleTickContext tick)
    {
        if (!m_attached)
        {
            return;
        }

        // 把端口收到的事件搬出来处理（单一入口）。
        m_port.Pump();

        // Converts tick seconds to truncated milliseconds, for example 12.3456 s becomes 12345 ms.
        var now = (long)(tick.Now * 1000d);
        var hosting = IsHosting;
        var connected = m_transport is not null && m_transport.IsConnected;

        if (hosting)
        {
            // 主机：按固定周期轮询打开的容器，有变化就广播权威快照。
            if (connected && now >= m_nextHostPollMs)
            {
                // The next due time is computed from now rather than from the previous due time. A
                // slow tick therefore delays later polls instead of bunching them together.
                m_nextHostPollMs = now + HostPollIntervalMs;
                PollHostContainers();
            }

            // 还要周期下发熔炉炉况：`ContainerState` 只覆盖堆叠槽位，
            // 热量 / 进度 / 火焰由炉况消息单独同步。
            if (connected && now >= m_nextHostFurnacePollMs)
            {
                m_nextHostFurnacePollMs = now + FurnacePollIntervalMs;
                PollHostFurnaces(now);
            }
        }
        else
        {
            // 客户端：clientId 变了说明重连过（新连接的主机
            // 状态是全新的）：丢掉在途请求 + 打开状态。
            var localId = m_transport?.LocalClientId ?? -1;
            // LocalClientId falls back to -1 without a transport, so losing the transport also
            // counts as an id change.
            if (localId != m_lastLocalClientId)
            {
                // The very first observation only records the id. Later changes discard requests
                // and edits keyed to the old connection.
                if (m_lastLocalClientId != int.MinValue)
                {
                    var droppedUses = m_pendingUses.Count;
                    var droppedEdit = m_pendingEditActive;
                    ResetClientSession("client-id-change");
                    LogProblem("client-id-change", $"客户端连接已更换（LocalClientId {m_lastLocalClientId} → {localId}）→ 作废在途使用请求 {droppedUses} 条 / 在途编辑={droppedEdit}（旧序号的回执不再匹配）");
                }

                // Recorded after the reset so that the log message can still show the old id.
                m_lastLocalClientId = localId;
            }

            // On the rising edge of a connection, both sequences restart so the next one issued is
            // 1. Pending uses are cleared and the in-flight edit flag is dropped.
            if (connected && !m_wasConnected)
            {
                m_nextUseSequence = 0;
                m_nextEditSequence = 0;
                m_pendingUses.Clear();
                m_pendingEditActive = false;
            }

            if (connected)
            {
                // Panel reconciliation runs only while connected, since it may send edit or close
                // requests.
                PumpClientContainer(now);
            }

            // This runs even while disconnected, so requests that are left waiting still time out
            // and get logged.
            ExpirePendingUses(now);
        }

        // Remembered for the rising-edge check on the next tick.
        m_wasConnected = connected;

        // Emits the full counter summary at most once every SummaryLogMs, measured in tick
        // milliseconds.
        if (now - m_lastSummaryMs >= SummaryLogMs)
        {
            m_lastSummaryMs = now;
            Log(Summary() + " · " + m_port.Describe());
        }
    }

    #endregion

    #region 客户端：发出使用请求

    /// <summary>
    /// 客户端提交一次"方块使用请求"（不开面板、不执行、不动背包）。
    /// 返回 false = 这次没有提交（未就绪 / 主机侧 / 发送失败），reason 说明原因。
    /// true = 已发出，结果由回执或超时决定。
    /// </summary>
    public bool TrySubmitUse(in BlockUseRequestData request, out string? reason)
    {
        // Refuses on three grounds: the module is detached, this end is the host (which executes
        // locally), or there is no connected transport.
        reason = null;
        if (!m_attached) { reason = "module-detached"; return false; }
        if (IsHosting) { reason = "hosting"; return false; }
        var transport = m_transport;
        if (transport is null || !transport.IsConnected) { reason = "not-connected"; return false; }

        // Counts every attempt that passes the readiness checks, including ones whose send then
        // fails.
        m_useSubmitted++;
        // The sequence is used up even if the send fails. A failed number is simply never awaited.
        var sequence = NextUseSequence();
        // Sets the issued sequence on the request so the host echoes it in its result and
        // OnBlockUseResult can match it.
        var stamped = request.WithSequence(sequence);
        var payload = BlockUseCodec.EncodeRequestBytes(in stamped);
        if (!transport.TrySend(MessageType.BlockUseRequest, payload))
        {
            m_useSendFailures++;
            reason = "send-failed";
            LogProblem("use-send", $"方块使用请求发送失败（{stamped.Describe()}）→ 客户端**不执行**本地交互（本次点击无效果），累计失败 {m_useSendFailures}");
            return false;
        }

        m_useSent++;
        // The send time is recorded only after a successful send, using m_clock. ExpirePendingUses
        // compares it against the tick time.
        m_pendingUses[sequence] = (long)(m_clock() * 1000.0);
        // This can only be reached with 65 entries. A linear scan finds the smallest sequence,
        // which is the oldest while numbers keep increasing. For example, with 1 through 65
        // pending, entry 1 is dropped and counted as a timeout.
        if (m_pendingUses.Count > MaxPendingUses)
        {
            // 正常情况下超时清理会先把它们清掉；
            // 有界是为了坏 / 恶意使用下的状态表不会被堆爆。趁机显形。
            long oldestSeq = long.MaxValue;
            foreach (var kv in m_pendingUses)
            {
                if (kv.Key < oldestSeq) oldestSeq = kv.Key;
            }

            if (oldestSeq != long.MaxValue)
            {
                m_pendingUses.Remove(oldestSeq);
                m_useTimeouts++;
                LogProblem("use-timeout-overflow", $"在途使用请求超过 {MaxPendingUses} 条 → 最旧的一条按超时处理（不静默丢）");
            }
        }

        return true;
    }

    /// <summary>
    /// Runs on the host only. It executes a use for a circuit interaction on behalf of clientId and
    /// succeeds only if the port reports engine-native behavior. It opens no view and sends no
    /// result message.
    /// </summary>
    public bool TryExecuteCircuitUse(int clientId,
                                     in BlockUseRequestData request,
                                     out string? reason)
    {
        reason = null;
        // Client ids must be positive. The same rule applies to network requests in
        // OnBlockUseRequest.
        if (clientId <= 0)
        {
            reason = "invalid-circuit-client-id";
            return false;
        }
        // m_port cannot be null after the constructor. The real gate is that the control port
        // exists and reports hosting.
        if (m_port is null || m_control is null || !m_control.IsHosting)
        {
            reason = "circuit-use-authority-not-host";
            return false;
        }

        // Audio is anchored at the block coordinates carried by the request.
        var position = new global::Engine.Vector3(request.X, request.Y, request.Z);
        m_remoteAudio?.BeginRemoteAction(clientId, position, "circuit-use");
        try
        {
            // A port rejection passes its reason straight through to the caller.
            if (!m_port.TryExecuteUse(clientId, in request, out var outcome, out reason))
            {
                return false;
            }

            // Lever is the V1 native switch: do not open container views and do
            // not manufacture mass events here. Its native UpdateID advances the
            // existing circuit authority on the next world update.
            if (outcome is null || outcome.Kind != BlockUseTargetKind.Native)
            {
                // An outcome that opened a container, or no outcome at all, counts as a failure
                // for a circuit use.
                reason = "circuit-interaction-did-not-use-native-block-behavior";
                return false;
            }
            return true;
        }
        finally
        {
            // Runs in the finally block, so every Begin is paired with an End even if the port
            // throws.
            m_remoteAudio?.EndRemoteAction(clientId, "circuit-use");
        }
    }
    #endregion

    #region 客户端：通知主机关闭容器

    /// <summary>
    /// Tells the host that the local panel is closed. Without a connected transport nothing is
    /// sent, and the host keeps its record until the client leaves or opens something else.
    /// </summary>
    private void SendCloseRequest(ContainerKey key)
    {
        var transport = m_transport;
        if (transport is null || !transport.IsConnected)
        {
            return;
        }

        // Takes a use sequence but does not record it in m_pendingUses. The host's close
        // acknowledgement therefore finds no match and is counted as an unknown result.
        var seq = NextUseSequence();
        // Action=1（关闭）：只解开主机侧的打开记录，主机从此停止向本端广播该容器。
        var data = new BlockUseRequestData(
            seq,
            key.X,
            key.Y,
            key.Z,
            0,
            0,
            1,
            0f,
            0f,
            0f,
            0f,
            0f,
            0f,
            true,
            m_port.LocalReach);
        // Only the coordinates, the close action and the local reach are meaningful. The remaining
        // fields are zero or default placeholders for the encoder.
        var payload = BlockUseCodec.EncodeRequestBytes(in data);
        if (!transport.TrySend(MessageType.BlockUseRequest, payload))
        {
            // A failed close counts as a use send failure. No retry follows, because local panel
            // state has already been cleared.
            m_useSendFailures++;
            LogProblem("close-send", $"关闭容器请求发送失败（{key.Describe()}）→ 主机保留打开记录到该客户端断开/打开其它容器为止");
            return;
        }

        m_useSent++;
    }
    #endregion


    /// <summary>
    /// Pre-increments and jumps back to 1 if the value ever wraps to zero or below in an unchecked
    /// context. A result with sequence 0 is never sent (see SendUseResult), so 0 must never be
    /// issued.
    /// </summary>
    private long NextUseSequence()
    {
        m_nextUseSequence++;
        if (m_nextUseSequence <= 0)
        {
            m_nextUseSequence = 1;
        }

        return m_nextUseSequence;
    }

    /// <summary>
    /// Follows the same wrap rule as NextUseSequence, so edit sequences are always 1 or higher.
    /// </summary>
    private long NextEditSequence()
    {
        m_nextEditSequence++;
        if (m_nextEditSequence <= 0)
        {
            m_nextEditSequence = 1;
        }

        return m_nextEditSequence;
    }

    #region 主机：收请求并交引擎裁决

    /// <summary>
    /// Handles use requests on the host. It checks direction and source, decodes the request, and
    /// handles close requests. It then runs the use through the port and chooses a result:
    /// rejected, native, or container open. The container-open result is sent only after the
    /// container state.
    /// </summary>
    private void OnBlockUseRequest(MessageContext context, BlockUseRequest message)
    {
        m_useReceived++;
        if (!IsHosting)
        {
            m_useDirectionErrors++;
            LogProblem("use-request-on-client", "客户端收到了 BlockUseRequest（方向错误）→ 丢弃");
            return;
        }

        var clientId = context.ClientId;
        // A non-positive clientId or a message type that does not match the registration is
        // refused without any reply.
        if (clientId <= 0 || context.Type != MessageType.BlockUseRequest)
        {
            m_useRejected++;
            LogProblem("use-source", $"BlockUseRequest 来源非法（clientId={clientId}）→ 拒绝");
            return;
        }

        // A malformed request gets a result with sequence 0, which SendUseResult drops. The client
        // then sees its request time out.
        if (!BlockUseCodec.TryDecodeRequest(message, out var data, out var decodeReason))
        {
            m_useRejected++;
            LogProblem("use-malformed:" + decodeReason, $"BlockUseRequest 载荷非法（{decodeReason}，clientId={clientId}）→ 整条拒绝");
            var bad = new BlockUseResultData(0, false, "malformed:" + decodeReason,
                (int)message.Action, 0, message.X, message.Y, message.Z);
            SendUseResult(clientId, in bad);
            return;
        }

        // ---- 关闭（Action=1）：只解开本端的打开记录（面板已被玩家关掉）---
        if (data.Action == 1)
        {
            // The record is removed only when the client's open record matches the closing
            // coordinates. The container kind is not compared.
            var known = false;
            if (m_openContainers.TryGetValue(clientId, out var closedKey) &&
                closedKey.X == data.X && closedKey.Y == data.Y && closedKey.Z == data.Z)
            {
                m_openContainers.Remove(clientId);
                known = true;
            }

            if (known)
            {
                m_containerViewsClosed++;
            }

            // The acknowledgement is always accepted, whether or not a matching record existed.
            var closeAck = new BlockUseResultData(data.Sequence, true, string.Empty,
                1, 0, data.X, data.Y, data.Z);
            SendUseResult(clientId, in closeAck);
            return;
        }

        // Action=2：按世界射线坐标定位声音；其余按方块坐标。
        global::Engine.Vector3 actionChannelPosition =
            data.Action == 2
                ? new global::Engine.Vector3(data.RayX, data.RayY, data.RayZ)
                : new global::Engine.Vector3(data.X, data.Y, data.Z);
        // The remote action is opened before the port executes, so any sounds the engine plays
        // during the interaction are captured for relaying.
        m_remoteAudio?.BeginRemoteAction(clientId, actionChannelPosition, "block-use");
        bool accepted;
        BlockUseHostOutcome? outcome;
        string? rejectReason;
        try
        {
            // The port re-validates the request, for example its reach, and performs the engine
            // interaction.
            accepted = m_port.TryExecuteUse(clientId, in data, out outcome, out rejectReason);
        }
        finally
        {
            m_remoteAudio?.EndRemoteAction(clientId, "block-use");
        }
        if (!accepted)
        {
            // A rejection sends the port's reason back. On the client, a rejected result also
            // discards any cached container state.
            m_useRejected++;
            LogProblem(
                "use-rejected:" + InteractionReachGate.ReasonCode(rejectReason),
                $"主机拒绝 clientId={clientId} 的方块使用 {data.Describe()}（{rejectReason}）→ 客户端不产生任何本地效果");
            // Kind 0 marks a rejection with no container.
            var none = new BlockUseResultData(data.Sequence, false, rejectReason,
                data.Action, 0, data.X, data.Y, data.Z);
            SendUseResult(clientId, in none);
            return;
        }

        m_useAccepted++;
        // A null outcome is treated like a native interaction: an accepted result with container
        // kind 0, which the client reads as not opening anything.
        if (outcome is null || outcome.Kind == BlockUseTargetKind.Native)
        {
            // 主机执行引擎自己的交互：本机库存由引擎自己写，客户端什么都不补。
            var okNative = new BlockUseResultData(data.Sequence, true, string.Empty,
                data.Action, 0, data.X, data.Y, data.Z);
            SendUseResult(clientId, in okNative);
            return;
        }

        // The returned state must describe exactly the requested coordinates with the outcome's
        // kind. For example, a request at (5,10,7) with a furnace outcome requires state key
        // (5,10,7,3).
        var state = outcome.State;
        // A mismatched or missing state leads to a rejected result, so the client never opens a
        // panel without content.
        if (state is null || !state.Key.Equals(new ContainerKey(data.X, data.Y, data.Z, outcome.ContainerKind)))
        {
            m_useRejected++;
            LogProblem("use-state-missing",
                $"主机接受了 clientId={clientId} 的容器使用 {data.Describe()} 但没有拿到权威库存状态 → 按拒绝回执（客户端不打开面板）");
            var missing = new BlockUseResultData(data.Sequence, false, "container-state-unavailable",
                data.Action, outcome.ContainerKind, data.X, data.Y, data.Z);
            SendUseResult(clientId, in missing);
            return;
        }

        // A client that is already in the map may switch containers even at the limit. Only a new
        // client is refused when all 64 slots are taken.
        if (!m_openContainers.ContainsKey(clientId) &&
            m_openContainers.Count >= MaxOpenContainers)
        {
            m_useRejected++;
            LogProblem("open-limit",
                $"主机的容器打开记录已达上限 {MaxOpenContainers}（clientId={clientId}）→ 拒绝打开（客户端不会显示半同步面板）");
            var full = new BlockUseResultData(data.Sequence, false, "open-container-limit",
                data.Action, outcome.ContainerKind, data.X, data.Y, data.Z);
            SendUseResult(clientId, in full);
            return;
        }

        // 协议边界：先发权威库存，再发 accepted 回执。客户端缓存了最近一条
        // ContainerState，收到回执后才打开副本面板。
        if (!SendContainerStateTo(clientId, state))
        {
            // If the snapshot cannot be sent, the result becomes a rejection, because the client
            // cannot open a panel without it.
            m_useRejected++;
            var sendFail = new BlockUseResultData(data.Sequence, false, "container-state-send-failed",
                data.Action, outcome.ContainerKind, data.X, data.Y, data.Z);
            SendUseResult(clientId, in sendFail);
            return;
        }

        // Records the client's single open container, replacing any earlier one. Polls and edit
        // checks use this record from then on.
        if (m_openContainers.Count < MaxOpenContainers || m_openContainers.ContainsKey(clientId))
        {
            m_openContainers[clientId] = state.Key;
        }

        // 熔炉（kind 3）：库存的 ContainerState 之后立刻补发一次炉况，面板打开时
        // 火焰 / 进度已在位。
        if (state.ContainerKind == 3)
        {
            // The furnace state is sent after the container state and before the accepted result,
            // so the client has it cached by the time the panel opens.
            SendFurnaceStateForOpen(clientId, state.Key);
        }

        // The accepted result is sent last. The client opens the panel only when it arrives and a
        // matching cached state is present.
        var okBurn = new BlockUseResultData(data.Sequence, true, string.Empty,
            data.Action, outcome.ContainerKind, data.X, data.Y, data.Z);
        SendUseResult(clientId, in okBurn);
    }

    /// <summary>
    /// Results with sequence 0 are never sent. That value marks replies to requests that were too
    /// malformed to carry a usable sequence.
    /// </summary>
    private void SendUseResult(int clientId, in BlockUseResultData result)
    {
        var transport = m_transport;
        if (transport is null || result.Sequence == 0)
        {
            return;
        }

        var payload = BlockUseCodec.EncodeResultBytes(in result);
        if (!transport.TrySendTo(clientId, MessageType.BlockUseResult, payload))
        {
            LogProblem("use-result-send", $"BlockUseResult 发送失败（clientId={clientId} seq={result.Sequence} accepted={result.Accepted}）→ 客户端会按请求超时处理（不猜结果）");
        }
    }
    #endregion

    #region 客户端：收回执 + 容器快照

    /// <summary>
    /// Handles results on the client. It matches the result to a pending sequence, then stops on
    /// rejection or on an accepted result that opens nothing. Otherwise it opens the panel from the
    /// cached container state.
    /// </summary>
    private void OnBlockUseResult(MessageContext context, BlockUseResult message)
    {
        m_useResultsReceived++;
        if (IsHosting)
        {
            m_useDirectionErrors++;
            LogProblem("use-result-on-host", "主机收到了 BlockUseResult（方向错误）→ 丢弃");
            return;
        }

        // The converter's reason is part of the throttle key, so each distinct decode failure is
        // logged separately.
        if (!BlockUseCodec.TryConvertResult(message, out var data, out var converter))
        {
            m_useResultsMalformed++;
            LogProblem("use-result-malformed:" + converter, $"BlockUseResult 载荷非法（{converter}）→ 丢弃");
            return;
        }

        // 只认识自己发过的序号（TrySend 成功那次）。未知序号的回执（连接更换 /
        // 重复 / 主机重启）绝不应用。
        if (!m_pendingUses.Remove(data.Sequence))
        {
            m_useResultsUnknown++;
            LogProblem("use-result-unknown", $"收到未知序号的使用回执 seq={data.Sequence}（重连 / 重复 / 主机重启）→ 不应用");
            return;
        }

        // A rejection counts against both the result counters and the overall use counters.
        if (!data.Accepted)
        {
            m_useResultsRejected++;
            m_useRejected++;
            // 被拒的回执：面板不开，缓存的容器状态也作废。
            m_pendingContainerState = null;
            LogProblem("use-denied:" + data.Reason,
                $"方块使用被主机拒绝 seq={data.Sequence} @ {data.X},{data.Y},{data.Z}（{data.Reason}）→ 客户端没有本地效果");
            return;
        }

        // An accepted native use needs nothing more on the client, because the host performed the
        // interaction.
        m_useResultsAccepted++;
        if (!data.OpensContainer)
        {
            return;
        }

        // 主机先发 ContainerState 再发回执。仍要求"缓存的容器状态"对得上且
        // 近期（超 2s 视为过期，不用来打开）。
        var state = m_pendingContainerState;
        // The staleness window is 2000 ms. For example, a state cached at 10000 ms and a result at
        // 12500 ms gives an age of 2500 ms, so the cache is discarded and no panel opens.
        var now = (long)(m_clock() * 1000.0);
        if (state is null || now - m_pendingContainerStateMs > 2000L)
        {
            m_pendingContainerState = null;
            state = null;
        }

        // Kind and all three coordinates must match the result. A state cached for a different
        // container opens nothing.
        if (state is null ||
            state.ContainerKind != data.ContainerKind ||
            state.X != data.X || state.Y != data.Y || state.Z != data.Z)
        {
            // 明确失败：绝不用过期 / 错位的状态打开面板。
            m_containerViewStateMissing++;
            m_containerViewOpenFailures++;
            LogProblem("open-state-missing",
                $"主机接受了打开容器 seq={data.Sequence} @ {data.X},{data.Y},{data.Z} kind={ContainerKinds.Name(data.ContainerKind)}，但没有收到对应的 ContainerState（或坐标不符）→ 本次不打开面板（明确失败）");
            m_pendingContainerState = null;
            return;
        }

        // The cache is consumed before opening, so it can be used only once.
        m_pendingContainerState = null;
        OpenContainerView(state);
    }

    /// <summary>
    /// 开（副本）面板：开后经端口采集本机玩家背包基线（守恒账的起点）；
    /// 之后的编辑走"本地乐观副本 + 编辑请求 / 回执，主机权威"。
    /// </summary>
    private void OpenContainerView(ContainerStateData state)
    {
        // If the port cannot open the panel, none of the open fields are set, so later ticks
        // behave as if no panel exists.
        if (!m_port.TryOpenContainerView(state, out var openError))
        {
            m_containerViewOpenFailures++;
            LogProblem("open-failed:" + openError,
                $"打开容器副本面板失败 {state.Describe()}（{openError}）→ 客户端没有面板（明确失败）");
            return;
        }

        // The arrays are cloned so that later changes to the state object cannot move the
        // comparison baseline.
        m_openKey = state.Key;
        m_openRevision = state.Revision;
        m_openValues = (int[])state.Values.Clone();
        m_openCounts = (int[])state.Counts.Clone();
        // A freshly opened panel starts with no suppressed edit.
        m_lastRejectedValid = false;
        m_containerViewsOpened++;
        // 工作台（kind 1）。
        if (state.ContainerKind == 1)
        {
            m_craftingViewOpened++;
            // Adds the number of non-empty slots in the crafting grid at open time.
            m_craftingViewItems += state.NonEmptySlots;
        }

        // 本机玩家背包基线：基线缺失 → 编辑提交被拒绝并显形（绝不猜）。
        if (m_port.TryCapturePlayerInventory(out var playerBase, out var playerError))
        {
            // This baseline is the player side of the conservation ledger sent with each edit.
            m_playerBase = playerBase;
        }
        else
        {
            m_playerBase = null;
            LogProblem("open-player-base", $"打开容器后取不到本机玩家背包（{playerError}）→ 仍显示权威内容，但槽位编辑会因缺少守恒基线被拒绝（不猜背包）");
        }

        Log("客户端打开容器面板 " + state.Describe() + "（" + ContainerKinds.Name(state.ContainerKind) + "）· 主机权威库存");

        // 熔炉（kind 3）：炉况先于这次受理结果到达 → 打开即贴火焰 / 进度。
        if (state.ContainerKind == 3)
        {
            // The cached furnace state, received before the accepted result, is replayed now that
            // the panel exists.
            ApplyPendingFurnaceState(state.Key);
        }
    }

    /// <summary>
    /// Handles container snapshots on the client. With no panel open it caches the state for the
    /// next accepted result. Otherwise it applies the state only if the key matches, the revision
    /// has not gone backwards, and any pending edit has been overtaken.
    /// </summary>
    private void OnContainerState(MessageContext context, ContainerState message)
    {
        m_containerStatesReceived++;
        if (IsHosting)
        {
            m_useDirectionErrors++;
            LogProblem("state-on-host", "主机收到了 ContainerState（方向错误）→ 丢弃");
            return;
        }

        if (!BlockUseCodec.TryConvertContainerState(message, out var data, out var converter))
        {
            m_containerStatesMalformed++;
            LogProblem("state-malformed:" + converter, $"ContainerState 载荷非法（{converter}）→ 丢弃");
            return;
        }

        // 面板还没开：缓存起来，等 BlockUseResult(accepted) 到达时用它打开。
        if (m_openKey is null)
        {
            // Only one state is cached. A newer one replaces the older and refreshes its
            // timestamp.
            m_pendingContainerState = data;
            m_pendingContainerStateMs = (long)(m_clock() * 1000.0);
            m_containerStatesWithoutOpen++;
            return;
        }

        // A state for a container other than the open one is dropped, for example a broadcast that
        // arrives after switching containers.
        if (!m_openKey.Value.Equals(data.Key))
        {
            m_containerStatesWithoutOpen++;
            LogProblem("state-key", $"收到非当前打开容器的 ContainerState {data.Describe()}（当前 {m_openKey.Value.Describe()}）→ 丢弃");
            return;
        }

        // An equal revision is accepted and reapplied. For example, with revision 7 open, an
        // incoming 7 applies and an incoming 6 is dropped.
        if (data.Revision < m_openRevision)
        {
            m_containerStatesStale++;
            LogProblem("state-stale", $"丢弃过期 ContainerState rev={data.Revision} < 已应用 rev={m_openRevision}（{data.Describe()}）");
            return;
        }

        // 在途编辑期间，不比编辑基线更新的状态先不应用（等回执）。
        if (m_pendingEditActive && data.Revision <= m_pendingEditBaseRevision)
        {
            // With an edit based on revision 7 pending, an incoming 7 is deferred and an incoming
            // 8 is applied. Deferred states are not stored; rollback restores the panel from
            // m_openValues and m_openCounts.
            m_containerStatesDeferred++;
            return;
        }

        // Reached only for the open key, a non-decreasing revision, and no conflicting pending
        // edit.
        ApplyAuthoritativeState(data);
    }

    /// <summary>
    /// Pushes the state into the replica panel, then adopts its revision and cloned arrays as the
    /// new baseline and re-captures the player inventory. Any suppressed edit is cleared, because
    /// its base revision is now outdated.
    /// </summary>
    private void ApplyAuthoritativeState(ContainerStateData state)
    {
        // The view is updated first, so the panel and the stored baseline agree by the next
        // capture.
        m_port.ApplyContainerStateView(state);
        m_openRevision = state.Revision;
        m_openValues = (int[])state.Values.Clone();
        m_openCounts = (int[])state.Counts.Clone();
        m_containerStatesApplied++;
        // A new authoritative revision makes any earlier rejection fingerprint irrelevant.
        m_lastRejectedValid = false;

        // 权威状态变了 → 守恒基线随之重取。
        if (m_port.TryCapturePlayerInventory(out var playerBase, out var playerError))
        {
            m_playerBase = playerBase;
            return;
        }

        m_playerBase = null;
        LogProblem("apply-player-base", $"应用容器权威状态后取不到本机玩家背包（{playerError}）→ 下一次槽位编辑会被拒绝（不猜背包）");
    }

    #endregion

    #region 主机：权威全量快照（打开时）+ 变化广播

    /// <summary>
    /// Returns false on failure. OnBlockUseRequest depends on this to turn a failed snapshot into a
    /// rejected result.
    /// </summary>
    private bool SendContainerStateTo(int clientId, ContainerStateData state)
    {
        var transport = m_transport;
        if (transport is null || state is null)
        {
            return false;
        }

        var payload = BlockUseCodec.EncodeContainerStateBytes(state);
        if (!transport.TrySendTo(clientId, MessageType.ContainerState, payload))
        {
            m_containerStateSendFailures++;
            LogProblem("state-send:" + clientId, $"ContainerState 发送失败（clientId={clientId} {state.Describe()}）");
            return false;
        }

        m_containerStatesSent++;
        return true;
    }

    /// <summary>
    /// Encodes once and sends to every client whose open record equals key, skipping
    /// exceptClientId. Recorded ids are always positive, so -1 excludes nobody.
    /// </summary>
    private void BroadcastContainerState(ContainerKey key, ContainerStateData state, int exceptClientId)
    {
        var transport = m_transport;
        if (transport is null || state is null)
        {
            return;
        }

        var payload = BlockUseCodec.EncodeContainerStateBytes(state);
        foreach (var kv in m_openContainers)
        {
            if (kv.Key == exceptClientId)
            {
                continue;
            }

            if (!kv.Value.Equals(key))
            {
                continue;
            }

            if (!transport.TrySendTo(kv.Key, MessageType.ContainerState, payload))
            {
                m_containerStateSendFailures++;
                LogProblem("state-broadcast:" + kv.Key, $"ContainerState 广播失败（clientId={kv.Key} {state.Describe()}）");
            }
            else
            {
                m_containerStatesSent++;
                m_containerBroadcastPeers++;
            }
        }
    }

    /// <summary>
    /// Runs on the host each poll period. It collects the distinct open container keys and asks the
    /// port which states changed. Each changed state is broadcast to all of its openers.
    /// </summary>
    private void PollHostContainers()
    {
        if (m_openContainers.Count == 0)
        {
            return;
        }

        // The list is reused across polls to avoid allocating on every tick.
        m_pollKeys.Clear();
        // 去重同一容器键（多客户端开同一个容器等情形）。
        foreach (var kv in m_openContainers)
        {
            // Duplicates are removed by a linear scan, which is enough for at most 64 records.
            var dup = false;
            for (var i = 0; i < m_pollKeys.Count; i++)
            {
                if (m_pollKeys[i].Equals(kv.Value))
                {
                    dup = true;
                    break;
                }
            }

            if (!dup)
            {
                m_pollKeys.Add(kv.Value);
            }
        }

        m_pollStates.Clear();
        // The port fills m_pollStates and returns a count. Zero or less, or an empty list, means
        // nothing changed this poll.
        if (m_port.PollContainerStates(m_pollKeys, m_pollStates) <= 0 || m_pollStates.Count == 0)
        {
            return;
        }

        for (var i = 0; i < m_pollStates.Count; i++)
        {
            // 端口只产出与上次记录不同的容器状态；逐个广播给打开者。
            var state = m_pollStates[i];
            // -1 excludes no client, so every opener, including the one that last edited, receives
            // the change.
            BroadcastContainerState(state.Key, state, exceptClientId: -1);
        }
    }

    // 主机轮询里用过的熔炉候选集（每拍复用）。
    private readonly List<ContainerKey> m_openFurnaceKeys = new(8);
    private readonly List<FurnacePollTarget> m_furnaceTargets = new(16);

    /// <summary>
    /// Runs on the host each furnace poll. Targets are open furnaces first, each with its opening
    /// clients as recipients, topped up by the port with nearby furnaces up to MaxFurnaceTargets.
    /// Each target is captured and its state sent only when the values differ from the last sent
    /// state.
    /// </summary>
    private void PollHostFurnaces(long nowMs)
    {
        // Reused list. Kind 3 identifies a furnace throughout this module.
        m_openFurnaceKeys.Clear();
        // 1) 打开容器里的熔炉（kind 3），去重。
        foreach (var kv in m_openContainers)
        {
            if (kv.Value.Kind != 3)
            {
                continue;
            }

            bool dup = false;
            for (int i = 0; i < m_openFurnaceKeys.Count; i++)
            {
                if (m_openFurnaceKeys[i].Equals(kv.Value)) { dup = true; break; }
            }

            if (!dup)
            {
                m_openFurnaceKeys.Add(kv.Value);
            }
        }

        // The target list is rebuilt every poll. Recipient lists are never carried over between
        // polls.
        m_furnaceTargets.Clear();
        // 打开的熔炉作为目标先铺好（最多 MaxFurnaceTargets 个）。
        for (int i = 0; i < m_openFurnaceKeys.Count && i < MaxFurnaceTargets; i++)
        {
            m_furnaceTargets.Add(new FurnacePollTarget(m_openFurnaceKeys[i]));
        }

        // 把打开它的客户端记为接收者。
        foreach (var kv in m_openContainers)
        {
            if (kv.Value.Kind != 3)
            {
                continue;
            }

            // Find returns null for a key that did not get a target slot, and the client is then
            // skipped.
            FurnacePollTarget.Find(m_furnaceTargets, kv.Value)?.AddClient(kv.Key);
        }

        // The count before the port adds targets, so the number of nearby targets added can be
        // computed afterwards.
        int beforeNearby = m_furnaceTargets.Count;
        // 2) 剩余额度由端口补上联机角色附近的熔炉；返回因距离跳过的数量。
        int skippedDistance = m_port.AddNearbyFurnaceTargets(m_furnaceTargets, MaxFurnaceTargets);
        // For example, 3 open furnaces plus 5 nearby ones gives a final count of 8, so 5 were
        // added.
        int added = m_furnaceTargets.Count - beforeNearby;
        if (added > 0)
        {
            m_furnaceNearbyTargets += added;
        }

        // The port also reports burning furnaces it skipped for distance. These are only counted
        // and logged.
        if (skippedDistance > 0)
        {
            m_furnaceStateSkippedDistance += skippedDistance;
            LogProblem("furnace-skip-distance",
                $"主机本拍有 {skippedDistance} 个燃烧熔炉不在任何联机角色附近且没有客户端打开 → 不下发炉况（外观 / 火焰只在本端；累计跳过 {m_furnaceStateSkippedDistance} 个·拍）");
        }

        if (m_furnaceTargets.Count == 0)
        {
            return;
        }

        // A running total of targets examined across all polls.
        m_furnaceTargetsPolled += m_furnaceTargets.Count;

        for (int i = 0; i < m_furnaceTargets.Count; i++)
        {
            var target = m_furnaceTargets[i];
            if (!m_port.TryCaptureFurnaceState(target.Key, out var reading, out var captureReason))
            {
                // 抓不到：本拍跳过，并忘掉上次下发的值（恢复后会重新下发）。
                m_furnaceStateSkippedUnloaded++;
                // Forgetting the last sent state guarantees a send once capture works again, even
                // if the values are unchanged.
                m_lastFurnaceStates.Remove(target.Key);
                LogProblem("furnace-capture:" + captureReason + ":" + target.Key.Describe(),
                    $"主机抓不到熔炉炉况 {target.Key.Describe()}（{captureReason}）→ 本拍不下发（累计 {m_furnaceStateSkippedUnloaded} 次；区块恢复后会重新下发）");
                continue;
            }

            // 值没变就不重发。
            if (m_lastFurnaceStates.TryGetValue(target.Key, out var sent) && sent.SameValues(reading))
            {
                // A target whose values equal the last sent state sends nothing to any of its
                // recipients this poll.
                m_furnaceStatesSuppressed++;
            }
            else
            {
                // The cache is updated before sending, so a failed send is not retried until the
                // values change or the panel is reopened.
                m_lastFurnaceStates[target.Key] = reading;
                for (int r = 0; r < target.ClientIds.Count; r++)
                {
                    SendFurnaceStateTo(target.ClientIds[r], reading);
                }
            }
        }

        // 防缓存无界：超限就清空，下一拍按当前状态重发一次。
        if (m_lastFurnaceStates.Count > MaxTrackedFurnaceStates)
        {
            // Clearing the whole table makes the next poll resend every target once. This keeps
            // the table bounded without tracking age.
            var dropped = m_lastFurnaceStates.Count;
            m_lastFurnaceStates.Clear();
            Log("主机熔炉炉况缓存超过 " + MaxTrackedFurnaceStates + " 项（" + dropped + "）→ 清空（下一拍按当前状态重发一次）");
        }
    }

    /// <summary>
    /// 客户端打开熔炉时由主机补发一次炉况；之后的数值变化由 PollHostFurnaces 周期下发。
    /// </summary>
    private void SendFurnaceStateForOpen(int clientId, ContainerKey key)
    {
        // Captures the furnace immediately for a newly opening client. If capture fails, the open
        // still proceeds with slot contents only.
        if (!m_port.TryCaptureFurnaceState(key, out var reading, out var captureReason))
        {
            m_furnaceOpenStateMissing++;
            LogProblem("furnace-open-capture:" + captureReason + ":" + key.Describe(),
                $"主机打开熔炉 {key.Describe()} 但抓不到炉况（{captureReason}）→ 客户端面板只剩槽位，火焰/进度保持默认值（明确失败，等轮询恢复）；累计 {m_furnaceOpenStateMissing} 次");
            return;
        }

        // 记下以免下一拍重发同样数值。
        m_lastFurnaceStates[key] = reading;
        // The state goes only to the opening client, even if other clients have the same furnace
        // open.
        SendFurnaceStateTo(clientId, reading);
    }

    /// <summary>
    /// Returns false only if there is no transport, the state is null, or the send fails. Failures
    /// are counted and logged.
    /// </summary>
    private bool SendFurnaceStateTo(int clientId, FurnaceStateData state)
    {
        var transport = m_transport;
        if (transport is null || state is null)
        {
            return false;
        }

        var payload = BlockUseCodec.EncodeFurnaceStateBytes(state);
        if (!transport.TrySendTo(clientId, MessageType.FurnaceState, payload))
        {
            m_furnaceStateSendFailures++;
            LogProblem("furnace-send:" + clientId,
                $"FurnaceState 发送失败（clientId={clientId} {state.Describe()}）→ 客户端火焰/进度会停在旧值，下一次数值变化或重开面板会补发；累计失败 {m_furnaceStateSendFailures}");
            return false;
        }

        m_furnaceStatesSent++;
        return true;
    }

    /// <summary>
    /// 主机权威 FurnaceState 到达：按容器键用已应用 revision 做乱序守卫（更低 = 过期丢弃）
    /// → 交端口应用数值与燃烧外观 → 记已应用 revision 与待打开缓存。
    /// </summary>
    private void OnFurnaceState(MessageContext context, FurnaceState message)
    {
        // Handles furnace states on the client: direction check, decode, revision guard, then the
        // port applies the state. It records the applied revision and caches the state for the
        // next time the panel opens.
        m_furnaceStatesReceived++;
        if (IsHosting)
        {
            m_furnaceStateDirectionErrors++;
            m_furnaceStatesRejected++;
            LogProblem("furnace-state-on-host", "主机收到了 FurnaceState（方向错误）→ 丢弃（客户端不能向主机发炉况）");
            return;
        }

        if (!BlockUseCodec.TryConvertFurnaceState(message, out var data, out var converter))
        {
            m_furnaceStatesMalformed++;
            m_furnaceStatesRejected++;
            LogProblem("furnace-state-malformed:" + converter,
                $"FurnaceState 载荷非法（{converter} @{message.X},{message.Y},{message.Z}）→ 整条拒绝");
            return;
        }

        // ContainerKey is the dictionary key in both furnace tables, so the guard works per
        // furnace.
        var key = data.Key;
        // 乱序守卫：低于已应用 revision = 过期。
        if (m_furnaceAppliedRevisions.TryGetValue(key, out var appliedRevision) &&
            data.Revision < appliedRevision)
        {
            // An equal revision passes the guard and is reapplied. For example, with 4 applied, 4
            // is reapplied and 3 is dropped.
            m_furnaceStatesStale++;
            m_furnaceStatesRejected++;
            LogProblem("furnace-state-stale:" + key.Describe(),
                $"丢弃过期 FurnaceState rev={data.Revision} < 已应用 rev={appliedRevision}（{data.Describe()}）");
            return;
        }

        // 端口：改数值 + 燃烧外观；失败则不推进 revision。
        if (!m_port.ApplyFurnacePresentation(
                data, out var furnaceValuesApplied, out var progressApplied, out var detail))
        {
            // The revision is not advanced here, so a retry with the same revision is still
            // accepted.
            m_furnaceStatesRejected++;
            LogProblem("furnace-state-apply:" + key.Describe(),
                $"应用 FurnaceState 失败（{detail}）→ {data.Describe()}；不推进 revision，等主机下一次状态");
            return;
        }

        // Success counters are split: one for furnace values landing and one for progress reaching
        // an open panel component.
        m_furnaceStatesApplied++;
        if (furnaceValuesApplied)
        {
            m_furnaceLitApplied++;
        }

        if (progressApplied)
        {
            m_furnaceProgressApplied++;
        }

        // The state is cached even when the panel is open, so a later reopen within
        // FurnaceStateMaxAgeMs can replay it.
        RememberFurnaceState(key, data, (long)(m_clock() * 1000.0));
        // Written after RememberFurnaceState, which may have just cleared this table, so the
        // current key always survives.
        m_furnaceAppliedRevisions[key] = data.Revision;

        // A partial application gets a warning. A missing progress component while the panel is
        // closed only gets throttled info.
        if (!furnaceValuesApplied)
        {
            LogProblem("furnace-lit-partial:" + key.Describe(), $"FurnaceState 已应用但燃烧外观格子没落地（{detail}）→ {data.Describe()}");
        }
        else if (!progressApplied)
        {
            // 还没有熔炉面板组件（面板未打开）：炉况已缓存，打开面板时重放。
            LogThrottledInfo("furnace-progress-pending:" + key.Describe(),
                $"客户端收到炉况但还没有熔炉副本组件（面板未打开）→ 热量/进度暂存，打开面板时重放；燃烧外观已落地（{data.Describe()}）");
        }
    }

    /// <summary>
    /// A table is cleared only when a new key would push it past capacity. Updating an existing key
    /// never clears it. For example, 256 entries plus a new key clears the table and leaves just
    /// that key.
    /// </summary>
    private void RememberFurnaceState(ContainerKey key, FurnaceStateData state, long nowMs)
    {
        // 两张表都有上限：超限清空，之后重新累积。
        if (!m_furnacePending.ContainsKey(key) && m_furnacePending.Count >= MaxTrackedFurnaceStates)
        {
            var dropped = m_furnacePending.Count;
            m_furnacePending.Clear();
            Log("客户端熔炉待打开炉况缓存超过 " + MaxTrackedFurnaceStates + " 项（" + dropped + "）→ 清空（之后再收到状态会重新缓存，不会把旧值当当前值）");
        }
        // After this table is cleared, the next state for any furnace passes the revision guard
        // whatever its revision.
        if (!m_furnaceAppliedRevisions.ContainsKey(key) && m_furnaceAppliedRevisions.Count >= MaxTrackedFurnaceStates)
        {
            var dropped = m_furnaceAppliedRevisions.Count;
            m_furnaceAppliedRevisions.Clear();
            Log("客户端熔炉 revision 表超过 " + MaxTrackedFurnaceStates + " 项（" + dropped + "）→ 清空（之后的同 revision 状态按幂等重放，不丢内容）");
        }

        // Overwrites any earlier cached state for the key with the newest state and its receive
        // time.
        m_furnacePending[key] = new PendingFurnaceState(state, nowMs);
    }

    /// <summary>
    /// 熔炉面板打开时应用主机下发并缓存的炉况——打开即贴火焰 / 进度；
    /// 过期（> FurnaceStateMaxAgeMs）则弃用并显形。主机在 BlockUseResult 之前
    /// 已下发，所以正常路径这里总是命中。
    /// </summary>
    private void ApplyPendingFurnaceState(ContainerKey key)
    {
        // Called when a furnace panel opens. A cache miss is counted and logged, and the panel
        // keeps its defaults.
        if (!m_furnacePending.TryGetValue(key, out var pending))
        {
            m_furnaceOpenStateMissing++;
            LogProblem("open-furnace-state-missing:" + key.Describe(),
                $"打开熔炉 {key.Describe()} 前没有收到对应的 FurnaceState → 面板热量/进度/火焰保持默认值（明确失败；主机应在 BlockUseResult 之前下发）；累计 {m_furnaceOpenStateMissing}");
            return;
        }

        // The entry is removed before the age check, so a stale cache is not used again on a later
        // open.
        m_furnacePending.Remove(key);
        // For example, a state received at 5000 ms and opened at 6500 ms is 1500 ms old, which is
        // within the 2000 ms limit, so it is applied.
        var ageMs = (long)(m_clock() * 1000.0) - pending.ReceivedMs;
        if (ageMs > FurnaceStateMaxAgeMs)
        {
            m_furnaceOpenStateMissing++;
            LogProblem("open-furnace-state-stale:" + key.Describe(),
                $"打开熔炉 {key.Describe()} 时缓存的 FurnaceState 已过期（{ageMs}ms > {FurnaceStateMaxAgeMs}ms）→ 不用它冒充当前值（明确失败）；累计 {m_furnaceOpenStateMissing}");
            return;
        }

        bool lit, progress;
        string? detail;
        // The lit and progress flags are counted even when the port reports overall failure.
        bool ok = m_port.ApplyFurnacePresentation(pending.State, out lit, out progress, out detail);
        if (lit)
        {
            m_furnaceLitApplied++;
        }

        if (progress)
        {
            m_furnaceProgressApplied++;
        }

        if (!ok)
        {
            m_furnaceStatesRejected++;
            LogProblem("open-furnace-apply:" + key.Describe(), $"打开熔炉后应用缓存炉况失败（{detail}）→ {pending.State.Describe()}");
            return;
        }

        // Only a successful replay advances the revision guard.
        m_furnaceAppliedRevisions[key] = pending.State.Revision;
        Log("客户端打开熔炉时应用权威炉况 " + pending.State.Describe() + (ageMs > 0 ? $"（{ageMs}ms 前收到）" : "（随打开一起收到）"));
    }
    #endregion

    #region 客户端：提交容器编辑 / 收结果 / 乐观回滚

    /// <summary>
    /// 每拍：① 面板已关闭 → 通知主机解除打开记录 + 清空本地编辑状态；
    /// ② 在途编辑超时（5s 无回执）→ 权威 revision 已前进则按已应用处理，否则回滚；
    /// ③ 面板开着、没有在途编辑且槽位与权威不同 → 提交编辑（与最近被拒绝的
    /// 那条完全相同则抑制，防"回滚循环"）。
    /// </summary>
    private void PumpClientContainer(long nowMs)
    {
        // Has no effect while no panel is open. Each call does at most one of three things: handle
        // a closed panel, wait on or time out a pending edit, or capture the panel and maybe
        // submit one edit.
        if (m_openKey is null)
        {
            return;
        }

        // ① 面板没了 → 通知主机解除打开记录（否则它会一直向本端广播）。
        if (!m_port.IsContainerViewOpen)
        {
            // The key is saved before clearing, because the close request needs its coordinates.
            var oldKey = m_openKey.Value;
            m_openKey = null;
            m_playerBase = null;
            m_openValues = null;
            m_openCounts = null;
            m_openRevision = 0;
            m_pendingEditActive = false;
            m_pendingEditPlayerBase = null;
            m_pendingContainerState = null;
            m_lastRejectedValid = false;
            m_containerViewsClosed++;
            // Only furnace keys have furnace caches to drop.
            if (oldKey.Kind == 3)
            {
                // 熔炉：下次打开时按主机重新下发的炉况应用，不沿用旧 revision / 缓存。
                m_furnaceAppliedRevisions.Remove(oldKey);
                m_furnacePending.Remove(oldKey);
            }
            // Sent after local state is cleared. A failed send leaves the host's record until the
            // client leaves or opens another container.
            SendCloseRequest(oldKey);
            return;
        }

        // ② 在途编辑超时。
        if (m_pendingEditActive)
        {
            // For example, an edit sent at 3000 ms times out on the first tick at or after 8000
            // ms.
            if (nowMs - m_pendingEditSentMs >= EditTimeoutMs)
            {
                m_editTimeouts++;
                // 如果主机已经应用了这次编辑（revision 已增长），只是回执丢了，
                // 绝不回滚背包（否则玩家背包会重复物品）。
                if (m_openRevision > m_pendingEditBaseRevision)
                {
                    // Treated as applied: the pending flag is cleared with no rollback and the
                    // newer authoritative state is already shown.
                    m_pendingEditActive = false;
                    m_pendingEditPlayerBase = null;
                    LogProblem("edit-timeout-applied",
                        $"容器编辑回执超时 seq={m_pendingEditSequence}，但权威 revision {m_pendingEditBaseRevision} → {m_openRevision} 已前进 → 按已应用处理（不回滚背包，避免物品重复）");
                }
                else
                {
                    // Rollback restores the panel from the current snapshot and, if a baseline
                    // exists, the player inventory.
                    RollbackPendingEdit("timeout");
                }
            }

            // Whether or not the edit timed out, no new edit is captured on the same tick.
            return;
        }

        // ③ 采集副本面板当前槽位。
        if (!m_port.TryCaptureOpenContainer(out var values, out var counts, out var captureReason))
        {
            // Without a panel capture there is nothing to compare, so the tick ends.
            LogProblem("capture-container:" + captureReason, $"取不到本地副本面板槽位（{captureReason}）→ 本拍不提交编辑");
            return;
        }

        // 面板没变：只刷新玩家背包基线。
        if (ContainerStateData.SameArrays(values, m_openValues) &&
            ContainerStateData.SameArrays(counts, m_openCounts))
        {
            // With no panel difference the baseline is refreshed silently. It then reflects
            // player-only inventory changes before the next edit.
            if (m_port.TryCapturePlayerInventory(out var samePlayer, out _))
            {
                m_playerBase = samePlayer;
            }
            return;
        }

        // 当前玩家背包（编辑后的一侧）。
        if (!m_port.TryCapturePlayerInventory(out var player, out var playerReason))
        {
            // The current player inventory is the after side of the ledger. An edit is never sent
            // without it.
            LogProblem("capture-player:" + playerReason, $"取不到本机玩家背包（{playerReason}）→ 本拍不提交容器编辑");
            return;
        }

        // A missing baseline, from a failed capture at open or apply time, blocks every edit until
        // an authoritative state recaptures it.
        if (m_playerBase is null)
        {
            LogProblem("no-player-base", "没有玩家背包守恒基线 → 拒绝提交容器编辑（先打开一次容器让主机下发权威状态）");
            return;
        }

        // 抑制：同一 (key, baseRevision, desired 槽位) 已被主机拒绝过 → 不重发。
        var fp = Fingerprint(values, counts);
        // Suppression requires the same container, the same base revision and the same slot
        // fingerprint as the last rejection.
        if (m_lastRejectedValid &&
            m_lastRejectedKey.Equals(m_openKey.Value) &&
            m_lastRejectedBaseRevision == m_openRevision &&
            m_lastRejectedFingerprint == fp)
        {
            m_editSuppressed++;
            LogProblem("edit-suppressed:" + m_openKey.Value.Describe(), $"容器编辑与刚被主机拒绝的那条完全相同 @{m_openKey.Value.Describe()}（base rev={m_openRevision}）→ 抑制重发（防回滚死循环；改动面板后自动重试）");
            return;
        }

        // 面板内容变了 → 允许重新提交（不抑制本次）。
        if (m_lastRejectedValid && m_lastRejectedFingerprint != fp)
        {
            // A different fingerprint clears the suppression, so a later identical edit can still
            // be submitted.
            m_lastRejectedValid = false;
        }

        // The sequence is used up even if the send fails. The next attempt gets a new number.
        var sequence = NextEditSequence();
        // The request carries the base revision and snapshot, the desired slots, and the player's
        // before and after inventories. The host needs all of them to check the move against its
        // own state and the conservation ledger.
        var request = new ContainerEditRequestData(
            sequence,
            m_openKey.Value.X,
            m_openKey.Value.Y,
            m_openKey.Value.Z,
            m_openKey.Value.Kind,
            m_openRevision,
            m_openValues!,
            m_openCounts!,
            values,
            counts,
            m_playerBase.Values,
            m_playerBase.Counts,
            player.Values,
            player.Counts,
            true,
            m_port.LocalReach);
        // Encoded before the submit counter is incremented. Encoding problems would surface from
        // the codec.
        var payload = BlockUseCodec.EncodeContainerEditBytes(in request);

        m_editSubmitted++;
        // PumpClientContainer is only called while connected, so m_transport is non-null here.
        if (!m_transport!.TrySend(MessageType.ContainerEditRequest, payload))
        {
            // 发送失败：下一拍再试（槽位与权威仍不同；只有"已被主机拒绝"才抑制）。
            m_editSendFailures++;
            LogProblem("edit-send", $"容器编辑发送失败（{request.Describe()}）→ 下一拍重试（本地副本保持乐观显示，主机仍是权威）");
            return;
        }

        // The edit becomes pending only after a successful send, which also blocks new edits until
        // a result arrives or the edit times out.
        m_editSent++;
        m_pendingEditActive = true;
        m_pendingEditSequence = sequence;
        m_pendingEditSentMs = nowMs;
        m_pendingEditKey = m_openKey.Value;
        m_pendingEditBaseRevision = m_openRevision;
        // Stores the current snapshot and desired arrays. The desired arrays are fingerprinted if
        // the host rejects the edit.
        m_pendingEditBaseValues = m_openValues;
        m_pendingEditBaseCounts = m_openCounts;
        m_pendingEditDesiredValues = values;
        m_pendingEditDesiredCounts = counts;
        m_pendingEditPlayerBase = m_playerBase;
    }

    /// <summary>
    /// 回滚在途编辑：副本面板回到当前权威快照；有编辑前的玩家背包快照则一并恢复；
    /// 明确显形 revertCount / reason。
    /// </summary>
    private void RollbackPendingEdit(string reason)
    {
        // Does nothing without a pending edit. It clears every pending field before touching the
        // panel or the player inventory.
        if (!m_pendingEditActive)
        {
            return;
        }

        // The key and player snapshot are copied to locals before the fields are cleared.
        var key = m_pendingEditKey;
        var playerBase = m_pendingEditPlayerBase;
        m_pendingEditActive = false;
        m_pendingEditPlayerBase = null;
        m_pendingEditBaseValues = null;
        m_pendingEditBaseCounts = null;
        m_pendingEditDesiredValues = null;
        m_pendingEditDesiredCounts = null;

        // 副本面板复位
        if (m_openValues is not null && m_openCounts is not null && m_openKey is not null)
        {
            // The panel is reset only if it still shows the container that was edited. A panel
            // switched in the meantime is left alone.
            if (m_openKey.Value.Equals(key))
            {
                // 副本恢复权威快照（快照数组保持不变）。
                var back = new ContainerStateData(
                    key.X,
                    key.Y,
                    key.Z,
                    key.Kind,
                    m_openRevision,
                    m_openValues,
                    m_openCounts);
                // The panel is reset to m_openValues and m_openCounts at m_openRevision, the last
                // snapshot the client accepted.
                m_port.ApplyContainerStateView(back);
            }
        }

        // Without a pre-edit snapshot the player inventory is left as it is, and the log message
        // says so.
        if (playerBase is not null)
        {
            m_port.RestorePlayerInventory(playerBase, reason);
        }

        // The revert count and last reason appear in Summary as revertCount and lastRevert.
        m_editReverts++;
        m_lastRevertReason = ContainerEditPolicy.ReasonCode(reason);
        LogProblem("edit-rollback:" + reason,
            $"容器编辑未获主机确认（{reason}）→ 已回滚到主机权威库存"
            + (playerBase is null ? "（玩家背包基线缺失，未回滚背包）" : "并把玩家背包恢复到编辑前快照") + $" @ {key.Describe()} · 累计回滚 {m_editReverts}");
    }

    /// <summary>
    /// Mixes each slot's value and count, in slot order, into a 64-bit hash using multiply steps
    /// that wrap on overflow. Only the shorter array's length is hashed, and null arrays yield the
    /// seed. Order matters, so swapping two slots changes the result.
    /// </summary>
    private static long Fingerprint(int[] values, int[] counts)
    {
        // FNV 式散列：足够抑制重复提交即可（不是安全指纹）。
        long hash = 1469598103934665603L;
        // For example, 9 values and 9 counts hash 9 slot pairs, and a null counts array hashes
        // none.
        int n = System.Math.Min(values != null ? values.Length : 0, counts != null ? counts.Length : 0);
        for (int i = 0; i < n; i++)
        {
            // The unchecked context makes overflow wrap instead of throw, whatever the project's
            // checked setting.
            hash = unchecked((hash ^ values[i]) * 0x100000001b3L);
            hash = unchecked((hash ^ counts[i]) * 0x100000001b3L);
        }

        return hash;
    }

    /// <summary>
    /// 主机收编辑请求：必须是那个 clientId 当前打开着的容器（否则拒绝）；
    /// 前置 revision、守恒账等校验与执行都在端口里。
    /// </summary>
    private void OnContainerEditRequest(MessageContext context, ContainerEditRequest message)
    {
        // Handles edits on the host: direction and source checks, decode, and a check that the
        // container is this client's open one. The port then validates and applies the edit. On
        // rejection the host sends the current state and a rejected result. On success it sends
        // the new state to the editor, broadcasts it to other openers, then sends the accepted
        // result.
        m_editReceived++;
        if (!IsHosting)
        {
            m_editDirectionErrors++;
            LogProblem("edit-on-client", "客户端收到了 ContainerEditRequest（方向错误）→ 丢弃");
            return;
        }

        var clientId = context.ClientId;
        // Non-positive ids are refused with no reply, because there is no valid client to answer.
        if (clientId <= 0)
        {
            m_editRejected++;
            LogProblem("edit-source", $"ContainerEditRequest 来源非法（clientId={clientId}）→ 拒绝");
            return;
        }


        // A malformed edit's result carries sequence 0, so SendEditResult drops it. The client
        // reaches its edit timeout and rolls back.
        if (!BlockUseCodec.TryConvertContainerEdit(message, out var data, out var converter))
        {
            m_editRejected++;
            NoteEditRejection("malformed:" + converter);
            LogProblem("edit-malformed:" + converter, $"ContainerEditRequest 载荷非法（{converter}）→ 拒绝");
            SendEditResult(clientId, new ContainerEditResultData(0, false, "malformed:" + converter, 0, (int)message.ContainerKind));
            return;
        }

        // 编辑必须发在它自己打开着的容器上（打开记录）；否则明确拒绝，客户端回滚。
        if (!m_openContainers.TryGetValue(clientId, out var openKey) || !openKey.Equals(data.Key))
        {
            // An edit on a container the client did not open, or has since closed, is refused
            // before reaching the port.
            m_editRejected++;
            NoteEditRejection("container-not-open: 编辑者不是该容器的打开者（或已关闭）");
            LogProblem("edit-not-open",
                $"clientId={clientId} 的容器编辑没有对应的打开记录（{data.Describe()}）→ 拒绝");
            SendEditResult(clientId, new ContainerEditResultData(data.Sequence, false,
                "container-not-open: 编辑者不是该容器的打开者（或已关闭）", 0, data.ContainerKind));
            return;
        }

        // Edit sounds are anchored at the container block.
        global::Engine.Vector3 editPosition = new(
            data.Key.X, data.Key.Y, data.Key.Z);
        m_remoteAudio?.BeginRemoteAction(clientId, editPosition, "container-edit");
        bool accepted;
        ContainerEditOutcome? outcome;
        string? rejectReason;
        try
        {
            // The port checks the base revision and conservation ledger and applies the slot
            // changes.
            accepted = m_port.TryApplyContainerEdit(clientId, in data, out outcome, out rejectReason);
        }
        finally
        {
            m_remoteAudio?.EndRemoteAction(clientId, "container-edit");
        }
        // The reason is counted by code, logged, and returned to the client.
        if (!accepted)
        {
            m_editRejected++;
            NoteEditRejection(rejectReason);
            LogProblem("edit-reject:" + ContainerEditPolicy.ReasonCode(rejectReason),
                $"主机拒绝 clientId={clientId} 的容器编辑 {data.Describe()}（{rejectReason}）→ 下发权威状态供客户端回滚");
            // 拒绝后回一份权威状态，让客户端副本收敛。
            if (m_port.TryCaptureContainerState(data.Key, out var current, out var captureReason))
            {
                // The current state is sent before the rejected result. A client with the edit
                // still pending defers a revision at or below its base, and rollback then uses its
                // own snapshot.
                SendContainerStateTo(clientId, current);
                SendEditResult(clientId, new ContainerEditResultData(
                    data.Sequence, false, rejectReason, current.Revision, current.ContainerKind));
                return;
            }

            // If the current state cannot be captured, the capture reason is appended to the
            // rejection reason and revision 0 is reported.
            SendEditResult(clientId, new ContainerEditResultData(data.Sequence, false,
                rejectReason + ";" + captureReason, 0, data.ContainerKind));
            return;
        }
        // An accepted edit without a resulting state is reported as a rejection, so the client
        // rolls back instead of trusting an unknown result.
        if (outcome?.State is null)
        {
            m_editRejected++;
            NoteEditRejection("outcome-missing: 主机端口接受了编辑却没有返回权威状态");
            LogProblem("edit-outcome-missing",
                $"主机接受了 clientId={clientId} 的容器编辑但没有返回权威状态 → 按拒绝回执（客户端回滚）");
            SendEditResult(clientId, new ContainerEditResultData(
                data.Sequence, false, "outcome-missing: 主机端口接受了编辑却没有返回权威状态", 0, data.ContainerKind));
            return;
        }

        var newState = outcome.State;
        m_editApplied++;
        // Creative-inventory edits add to the allowed-transfer counters. The outcome supplies the
        // numeric parts.
        if (outcome.CreativeInventory)
        {
            m_creativeInventoryDetected++;
            m_creativeTransferAllowed++;
            m_creativeDataVariantAllowed += outcome.CreativeDataVariantAllowed;
            m_creativeInventoryMoveAllowed += outcome.CreativeInventoryMoveAllowed;
        }

        if (outcome.CraftGridApplied)
        {
            m_craftGridApplied++;
        }

        if (outcome.ResultTakenCount > 0)
        {
            m_resultTaken++;
            m_resultTakenItems += outcome.ResultTakenCount;
        }

        if (outcome.ResultPredictionMismatch)
        {
            m_craftPredictionMismatch++;
        }

        if (outcome.SplitApplied)
        {
            m_splitApplied++;
        }

        if (outcome.MoveApplied)
        {
            m_moveApplied++;
        }

        if (outcome.TakeAndPlaceApplied)
        {
            m_takeAndPlaceApplied++;
        }

        // Player ledger totals accumulate the removed, added and leftover amounts the port reports
        // per edit.
        m_playerLedgerRemoved += outcome.PlayerRemoved;
        m_playerLedgerAdded += outcome.PlayerAdded;
        m_playerLedgerLeftover += outcome.PlayerLeftover;

        // 编辑方收权威新状态，其他打开者收广播。
        SendContainerStateTo(clientId, newState);
        // The editor already received its copy, so it is excluded from the broadcast.
        BroadcastContainerState(newState.Key, newState, exceptClientId: clientId);
        // The accepted result follows the state. The client applies the new revision (above its
        // base) first, then clears its pending edit.
        SendEditResult(clientId, new ContainerEditResultData(
            data.Sequence, true, string.Empty, newState.Revision, newState.ContainerKind));
    }



    /// <summary>
    /// 按原因码累计编辑拒绝次数（诊断日志可见）；创造模式相关的原因另计一次。
    /// </summary>
    private void NoteEditRejection(string? reason)
    {
        // The raw reason is reduced to a code, so rejections with different details share one
        // counter.
        var code = ContainerEditPolicy.ReasonCode(reason);
        if (m_editRejectedByReason.TryGetValue(code, out var cur))
        {
            m_editRejectedByReason[code] = cur + 1;
        }
        else
        {
            m_editRejectedByReason[code] = 1;
        }

        // Codes starting with "creative-" also count as detecting a creative inventory.
        if (code.StartsWith("creative-", StringComparison.Ordinal))
        {
            m_creativeInventoryDetected++;
        }
    }

    /// <summary>
    /// Sequence 0 marks a reply to an undecodable edit and is never sent. A failed send leaves the
    /// client to time out.
    /// </summary>
    private void SendEditResult(int clientId, in ContainerEditResultData result)
    {
        var transport = m_transport;
        if (transport is null || result.Sequence == 0)
        {
            return;
        }

        var payload = BlockUseCodec.EncodeContainerEditResultBytes(in result);
        if (!transport.TrySendTo(clientId, MessageType.ContainerEditResult, payload))
        {
            LogProblem("edit-result-send", $"ContainerEditResult 发送失败（clientId={clientId} seq={result.Sequence} accepted={result.Accepted}）→ 客户端会按编辑超时回滚");
        }
    }

    /// <summary>
    /// Handles edit results on the client. Only a result for the one pending sequence is used: a
    /// rejection records suppression data and rolls back, and an acceptance just clears the pending
    /// edit.
    /// </summary>
    private void OnContainerEditResult(MessageContext context, ContainerEditResult message)
    {
        m_editResultsReceived++;
        if (IsHosting)
        {
            m_editDirectionErrors++;
            LogProblem("edit-result-on-host", "主机收到了 ContainerEditResult（方向错误）→ 丢弃");
            return;
        }

        // The converter's reason is part of the throttle key, so each distinct decode failure is
        // logged separately.
        if (!BlockUseCodec.TryConvertContainerEditResult(message, out var editResult, out var converter))
        {
            m_editResultsMalformed++;
            LogProblem("edit-result-malformed:" + converter, $"ContainerEditResult 载荷非法（{converter}）→ 丢弃");
            return;
        }

        // 连接更换过（新连接没有在途编辑）或这个序号不是当前在途的那条 → 未知/过期。
        if (!m_pendingEditActive || editResult.Sequence != m_pendingEditSequence)
        {
            // Covers a result arriving after a timeout or session reset, a duplicate, and a
            // sequence from an earlier connection.
            m_editResultsUnknown++;
            LogProblem("edit-result-unknown", $"收到未知序号的容器编辑回执 seq={editResult.Sequence}（重连 / 重复）→ 不应用");
            return;
        }

        if (!editResult.Accepted)
        {
            // A rejection counts against both the result counters and the overall edit rejections.
            m_editResultsRejected++;
            m_editRejected++;
            NoteEditRejection(editResult.Reason);
            // 记下抑制集。
            m_lastRejectedValid = true;
            // Uses the same fingerprint formula as PumpClientContainer, so capturing the same
            // desired panel again at the same base revision is suppressed.
            m_lastRejectedKey = m_pendingEditKey;
            m_lastRejectedBaseRevision = m_pendingEditBaseRevision;
            m_lastRejectedFingerprint = Fingerprint(m_pendingEditDesiredValues!, m_pendingEditDesiredCounts!);
            LogProblem("edit-denied:" + ContainerEditPolicy.ReasonCode(editResult.Reason),
                $"容器编辑被主机拒绝 seq={editResult.Sequence}（{editResult.Reason}）→ 回滚到主机权威库存（同一条编辑不会重发） @{m_pendingEditKey.Describe()}");
            // Rollback runs after the suppression data is recorded, while the pending fields it
            // needs are still set.
            RollbackPendingEdit("rejected:" + editResult.Reason);
            return;
        }

        // 接受：回执只确认序号；副本面板随主机发来的权威 ContainerState 收敛。
        m_pendingEditActive = false;
        // The panel is not touched. It converges through the ContainerState the host sent before
        // this result.
        m_pendingEditPlayerBase = null;
        m_pendingEditBaseValues = null;
        m_pendingEditBaseCounts = null;
        m_pendingEditDesiredValues = null;
        m_pendingEditDesiredCounts = null;
        // An accepted edit lifts any earlier suppression.
        m_lastRejectedValid = false;
    }
    #endregion


    #region 超时清理

    /// <summary>
    /// Called every client tick. It removes pending use requests older than RequestTimeoutMs; each
    /// one removed counts as a timeout and is logged.
    /// </summary>
    private void ExpirePendingUses(long nowMs)
    {
        if (m_pendingUses.Count == 0)
        {
            return;
        }

        // 枚举中不许删 → 候选键先收集
        List<long>? expired = null;
        // A dictionary cannot be changed while it is being enumerated, so keys are collected first
        // and removed afterwards.
        foreach (var kv in m_pendingUses)
        {
            // For example, a request stamped at 1000 ms and checked at 6000 ms is exactly 5000 ms
            // old, so it expires.
            if (nowMs - kv.Value >= RequestTimeoutMs)
            {
                (expired ??= new List<long>(4)).Add(kv.Key);
            }
        }

        if (expired is null)
        {
            return;
        }

        // Each expired sequence gets its own log call, but the shared throttle key limits the
        // output to one warning per window.
        for (var i = 0; i < expired.Count; i++)
        {
            m_pendingUses.Remove(expired[i]);
            m_useTimeouts++;
            LogProblem("use-timeout", $"方块使用请求超时 seq={expired[i]}（{RequestTimeoutMs}ms 没有回执）→ 客户端没有执行任何本地交互");
        }
    }

    /// <summary>
    /// 客户端会话复位（重连 / 模块卸载）：在途请求 / 打开状态 / 编辑状态全部作废
    /// （序号从 1 起；旧序号的回执不再匹配任何在途项）；已打开的副本面板关闭——
    /// 在途编辑先走回滚并显形。
    /// </summary>
    private void ResetClientSession(string reason)
    {
        // The pending edit is rolled back before the open fields are cleared, because rollback
        // needs m_openKey, m_openValues and m_openCounts to reset the panel.
        m_pendingUses.Clear();
        if (m_pendingEditActive)
        {
            RollbackPendingEdit("session-reset:" + reason);
        }

        m_openKey = null;
        m_openRevision = 0;
        m_openValues = null;
        m_openCounts = null;
        m_playerBase = null;
        m_pendingContainerState = null;
        m_nextUseSequence = 0;
        m_nextEditSequence = 0;
        m_lastRejectedValid = false;
        m_furnaceAppliedRevisions.Clear();
        m_furnacePending.Clear();
        // The port closes the panel last. On the next pump it no longer reports a panel as open.
        m_port.CloseContainerView(reason);
    }

    #endregion

    #region 连接事件


    /// <summary>
    /// On the host, a joining client starts without an open container. This clears any record left
    /// under a reused id.
    /// </summary>
    private void HandleClientJoined(int clientId, string name, string identity, bool rejoin)
    {
        if (!IsHosting)
        {
            return;
        }

        m_openContainers.Remove(clientId);
    }

    /// <summary>
    /// On the host, a departing client's record is removed so polls and broadcasts stop targeting
    /// it. Only an actual removal is logged.
    /// </summary>
    private void HandleClientLeft(int clientId, string reason)
    {
        if (!IsHosting)
        {
            return;
        }

        if (m_openContainers.Remove(clientId))
        {
            LogProblem("client-left:" + clientId, $"clientId={clientId} 离开（{reason}）→ 移除它的容器打开记录（库存本身留在主机世界里）");
        }
    }

    /// <summary>
    /// Without a control port this reads as not hosting. Attach refuses to start in that case
    /// anyway.
    /// </summary>
    private bool IsHosting => m_control?.IsHosting ?? false;

    #endregion

    #region 工具
    /// <summary>
    /// Writes an info line through the context's diagnostics. Nothing is written before Attach sets
    /// the context.
    /// </summary>
    private void Log(string message)
    {
        m_context?.Diagnostics.Info(ModuleId, message);
    }

    /// <summary>
    /// Logs a warning at most once per ProblemLogMs for each key. Keys often include coordinates or
    /// reasons, so distinct problems are throttled separately.
    /// </summary>
    private void LogProblem(string key, string message)
    {
        var now = (long)(m_clock() * 1000.0);
        if (m_lastProblemMs.TryGetValue(key, out var last) && now - last < ProblemLogMs)
        {
            return;
        }

        m_lastProblemMs[key] = now;
        m_context?.Diagnostics.Warn(ModuleId, message);
    }

    /// <summary>
    /// 按键限频的 info 级通知（10s 一次）：可恢复的"稍后重放"信号
    /// 不当警告刷屏。
    /// </summary>
    private void LogThrottledInfo(string key, string message)
    {
        // Shares the throttle table with LogProblem but uses a fixed 10000 ms window. A key used
        // by both would throttle them together.
        var now = (long)(m_clock() * 1000.0);
        if (m_lastProblemMs.TryGetValue(key, out var last) && now - last < 10000L)
        {
            return;
        }

        m_lastProblemMs[key] = now;
        m_context?.Diagnostics.Info(ModuleId, message);
    }

    /// <summary>
    /// Builds the status text from every counter, grouped into use, container sync, furnace, edit
    /// and view sections. Under containerSync, "rejected" prints the edit rejection count.
    /// </summary>
    private string Summary()
    {
        return "useRequest(sent=" + m_useSent +
               " accepted=" + m_useAccepted +
               " rejected=" + m_useRejected +
               " timeout=" + m_useTimeouts +
               " recv=" + m_useReceived +
               " results=" + m_useResultsReceived + "/" + m_useResultsAccepted + "/" + m_useResultsRejected +
               " unknown=" + m_useResultsUnknown +
               " malformed=" + m_useResultsMalformed +
               " submit=" + m_useSubmitted +
               " sendFailed=" + m_useSendFailures +
               " dirErr=" + m_useDirectionErrors + ") · containerSync(sent=" +
               m_containerStatesSent + " recv=" + m_containerStatesReceived +
               " applied=" + m_containerStatesApplied +
               " rejected=" + m_editRejected +
               " stale=" + m_containerStatesStale +
               " deferred=" + m_containerStatesDeferred +
               " malformed=" + m_containerStatesMalformed +
               " noOpen=" + m_containerStatesWithoutOpen +
               " broadcastPeers=" + m_containerBroadcastPeers +
               " sendFailed=" + m_containerStateSendFailures + ") · furnaceState(furnaceStateSent=" + m_furnaceStatesSent +
               " furnaceStateRecv=" + m_furnaceStatesReceived +
               " furnaceStateApplied=" + m_furnaceStatesApplied +
               " furnaceStateRejected=" + m_furnaceStatesRejected +
               " furnaceStateStale=" + m_furnaceStatesStale +
               " furnaceStateMalformed=" + m_furnaceStatesMalformed +
               " furnaceStateSkippedDistance=" + m_furnaceStateSkippedDistance +
               " furnaceStateSkippedUnloaded=" + m_furnaceStateSkippedUnloaded +
               " furnaceLitApplied=" + m_furnaceLitApplied +
               " furnaceProgressApplied=" + m_furnaceProgressApplied +
               " furnaceStateOpenMissing=" + m_furnaceOpenStateMissing +
               " furnaceStateTargets=" + m_furnaceTargetsPolled +
               " furnaceStateNearby=" + m_furnaceNearbyTargets +
               " furnaceStateSuppressed=" + m_furnaceStatesSuppressed +
               " furnaceStateSendFailed=" + m_furnaceStateSendFailures +
               " furnaceStateDirErr=" + m_furnaceStateDirectionErrors + ") · containerEdit(sent=" +
               m_editSent + " recv=" + m_editReceived +
               " applied=" + m_editApplied +
               " rejected=" + m_editRejected +
               " rejected[" + RejectedReasons() + "]" +
               " timeout=" + m_editTimeouts +
               " results=" + m_editResultsReceived + "/" + m_editResultsRejected +
               " unknown=" + m_editResultsUnknown +
               " malformed=" + m_editResultsMalformed +
               " submit=" + m_editSubmitted +
               " sendFailed=" + m_editSendFailures +
               " dirErr=" + m_editDirectionErrors +
               " revertCount=" + m_editReverts +
               " suppressed=" + m_editSuppressed +
               " lastRevert=" + (m_lastRevertReason ?? "none") +
               " craftGridApplied=" + m_craftGridApplied +
               " resultTaken=" + m_resultTaken + "/" + m_resultTakenItems +
               " predMismatch=" + m_craftPredictionMismatch +
               " splitApplied=" + m_splitApplied +
               " moveApplied=" + m_moveApplied +
               " takeAndPlaceApplied=" + m_takeAndPlaceApplied +
               " creativeInventoryDetected=" + m_creativeInventoryDetected +
               " creativeTransferAllowed=" + m_creativeTransferAllowed +
               " creativeDataVariantAllowed=" + m_creativeDataVariantAllowed +
               " creativeInventoryMoveAllowed=" + m_creativeInventoryMoveAllowed +
               " playerLedger=" + m_playerLedgerRemoved + "/" + m_playerLedgerAdded +
               " leftover=" + m_playerLedgerLeftover + ") · craftingView(opened=" +
               m_craftingViewOpened + " items=" + m_craftingViewItems +
               " views=" + m_containerViewsOpened + " closed=" + m_containerViewsClosed +
               " openFailed=" + m_containerViewOpenFailures +
               " stateMissing=" + m_containerViewStateMissing + ")";
    }

    /// <summary>
    /// Lists each reason code with its count, comma-separated, or "none" before any rejection.
    /// </summary>
    private string RejectedReasons()
    {
        if (m_editRejectedByReason.Count == 0)
        {
            return "none";
        }

        var sb = new System.Text.StringBuilder();
        foreach (var kv in m_editRejectedByReason)
        {
            if (sb.Length > 0)
            {
                sb.Append(',');
            }

            sb.Append(kv.Key).Append('=').Append(kv.Value);
        }

        return sb.ToString();
    }

    // 显式接口实现：转发到同名公开方法。
    void IMultiplayerModule.Tick(in ModuleTickContext tick) => Tick(in tick);

    /// <summary>
    /// Local clicks from the port arrive here through the sink registered in Attach.
    /// </summary>
    bool IBlockUseRequestSink.TrySubmitUse(in BlockUseRequestData request, out string? reason) =>
        TrySubmitUse(in request, out reason);

    bool ICircuitUseAuthorityPort.TryExecuteCircuitUse(
        int clientId,
        in BlockUseRequestData request,
        out string? reason) =>
        TryExecuteCircuitUse(clientId, in request, out reason);

    /// <summary>
    /// Scratch buffers for PollHostContainers. They are cleared and refilled on each poll to avoid
    /// allocating on every tick.
    /// </summary>
    private readonly List<ContainerKey> m_pollKeys = new(16);
    private readonly List<ContainerStateData> m_pollStates = new(16);
    #endregion
}
