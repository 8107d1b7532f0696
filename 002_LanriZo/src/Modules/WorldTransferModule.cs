/*
 * Runs both sides of a whole-world download. On the host, one exported world pak is cached and
 * sent to joining clients one at a time over a single WorldTransferHost. On a client, WorldBegin,
 * WorldChunk and WorldEnd are fed to WorldTransferClient and the assembled bytes are imported.
 * Transport join and leave events add or cancel per-client SendState entries. Tick then drives
 * PumpHostSend on the host, or missing-chunk requests and End retries on a client. Only one send
 * is active at a time, tracked by m_activeSendClientId and m_sendChannel.TargetClientId. Attach
 * must succeed before any of this does work; Detach undoes it.
 */
using System.Collections.Generic;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Transfer;
using LanriZo.Terrain;
using LanriZo.Transfer;

namespace LanriZo.Modules;

/// <summary>主机把一整份世界发给客户端（连接/加入流程里串起来）。
/// 每个客户端一条独立的 <see cref="SendState"/>（各自的 <c>TransferId</c>），共用同一份导出的 pak，
/// 按先到先服务顺序串行发送；任何事件都不取消别的客户端的传输。
/// 发送通道是 <see cref="TargetedChannel"/>，目标设成当前正在发的那个客户端，发送前经
/// <c>ITransportPort.IsClientSendable</c> 确认目标可达。
/// <see cref="HandleClientJoined"/> 用 <c>rejoin</c>（Hello 的 <c>AlreadyHasWorld</c>）区分首次加入与重连：
/// 首次加入发一次整图；重连不发整图，只恢复地形/位置同步。
/// </summary>
public sealed class WorldTransferModule : IMultiplayerModule, IZalneRexMessageModule, IWorldSnapshotInvalidatorPort
{
    // —— 消息注册。每条消息一条处理器。
    public void Register(MessageRegistry registry)
    {
        if (registry == null) throw new System.ArgumentNullException(nameof(registry));
        // 前一个会话（同一个模块 ID）留下的处理器按 owner 整体摘除后再重注册，幂等。
        registry.UnregisterOwner(ModuleId);
        // Each handler carries ModuleId as its owner, so a single UnregisterOwner call in Detach
        // or a later Register removes all four at once.
        registry.Register(MessageType.WorldBegin, WorldBegin.Parser,
            new DelegateMessageHandler<WorldBegin>(OnWorldBegin), ModuleId);
        registry.Register(MessageType.WorldChunk, WorldChunk.Parser,
            new DelegateMessageHandler<WorldChunk>(OnWorldChunk), ModuleId);
        registry.Register(MessageType.WorldEnd, WorldEnd.Parser,
            new DelegateMessageHandler<WorldEnd>(OnWorldEnd), ModuleId);
        // 缺片请求
        registry.Register(MessageType.WorldMissing, WorldMissing.Parser,
            new DelegateMessageHandler<WorldMissing>(OnWorldMissing), ModuleId);
    }

    /// <summary>客户端判定传输卡住后发的缺片请求。主机据此补发；不匹配的请求忽略。</summary>
    private void OnWorldMissing(MessageContext context, WorldMissing message)
    {
        // Only a hosting instance that has a host object answers; on a client, or before Attach
        // completes, the request is ignored.
        if (m_control?.IsHosting != true || m_host == null) return;

        // 「丢弃过期请求」只针对「请求它的那个客户端自己的传输」：
        // 各客户端的 TransferId 独立，一个客户端的缺片请求不会用来丢弃另一个客户端正在进行的传输。
        if (context.ClientId == m_activeSendClientId)
        {
            SendState? st = FindSend(context.ClientId);
            // For the active client the request must name that client's current TransferId of a
            // send whose End is not yet queued; for example, a request for transfer 7 while the
            // active send holds 8 is dropped.
            if (st == null || st.EndSent || st.TransferId != message.TransferId)
            {
                LogWarning($"clientId={context.ClientId} 的缺片请求 transferId={message.TransferId} 与活动传输不匹配"
                    + $"（当前={st?.TransferId ?? 0}）→ 丢弃过期请求");
                return;
            }
            // Resend returns how many chunks it actually re-queued, so nothing is logged when it
            // re-queued none.
            int resent = m_host.Resend(message.Indexes);
            if (resent > 0) Log($"clientId={context.ClientId} 请求缺片 {message.Indexes.Count} 片（transferId={message.TransferId}）→ 已重发 {resent} 片");
            return;
        }

        // 非活动传输：若它属于该客户端最近完成的那条，说明客户端在完整 End 之后仍缺片，
        // 按当前主机世界给这个客户端重排一次完整发送，不碰别人。
        if (m_completedTransferIds.TryGetValue(context.ClientId, out int completedTransferId) && completedTransferId == message.TransferId)
        {
            // QueueFullSendFor also removes the completed-id record, so repeats of the same late
            // request fall through to the drop branch below instead of queuing again.
            if (QueueFullSendFor(context.ClientId, $"客户端在完整 End 后仍缺片（transferId={message.TransferId}）"))
                LogWarning($"clientId={context.ClientId} 的已完成传输仍有缺片（transferId={message.TransferId}）"
                    + "→ 按当前主机世界重新排队整图");
            return;
        }
        // Reached by requests from queued clients, from clients with no record, or naming any id
        // other than the last completed one.
        LogWarning($"clientId={context.ClientId} 的缺片请求 transferId={message.TransferId} 不属于活动或最近完成的传输"
            + " → 丢弃过期请求");
    }

    // —— 客户端收世界：字节流交给 WorldTransferClient。
    private void OnWorldBegin(MessageContext context, WorldBegin message)
    {
        if (m_client == null) return;
        // 会话级标志。
        m_sessionActive = true;
        // Install returns early once InstalledOnce is set, so clearing it here lets the transfer
        // that this Begin starts be imported.
        InstalledOnce = false;
        // The result of HandleBegin only decides whether a log line is written.
        if (m_client.HandleBegin(message)) Log($"收到世界信息：{m_client.WorldName} · {m_client.Total} 片，开始接收");
    }

    private void OnWorldChunk(MessageContext context, WorldChunk message)
    {
        if (m_client == null) return;
        // No transfer-id or session checks happen here; the client object decides what to do with
        // the chunk.
        m_client.HandleChunk(message);
    }

    private void OnWorldEnd(MessageContext context, WorldEnd message)
    {
        if (m_client == null) return;
        // Recorded even for duplicate Ends; Tick treats a nonzero value as proof that an End
        // arrived and retries end handling once every chunk is in.
        m_lastEndMs = System.Environment.TickCount64;
        // 已完成时跳过重复 End
        if (m_client.Complete) return;
        // HandleEnd gets the same timestamp that was just stored; true means the bytes are
        // assembled and ready to import.
        if (m_client.HandleEnd(message, m_lastEndMs))
        {
            Log($"世界接收完成：{m_client.Received}/{m_client.Total} 片 · {m_client.Assembled?.Length ?? 0} B");
            Install();
        }
        else Log("世界接收未完成：" + (m_client.Error ?? string.Empty) + (message.Ok ? " → 已请求缺片重发" : string.Empty));
    }

    // —— 当前状态（供其它组件只读查询）。
    /// <summary>已导入的世界总文件数。</summary>
    public int InstalledFiles { get; private set; }

    /// <summary>已导入的世界 pak 总字节数。</summary>
    public long InstalledBytes { get; private set; }

    /// <summary>已导入的世界目录路径。</summary>
    public string? InstalledDirectory { get; private set; }

    // —— 会话标识 / 增量同步。
    public string InstalledSessionId { get; private set; } = string.Empty;  // 本次接收的世界属于哪个会话（清单 SessionId；空=旧主机构建→每次重下）
    public long InstalledBaseSequence { get; private set; }                  // 主机导出这份快照时的现有变化序号
    /// <summary>
    /// Consumers poll this port with TryTake, which hands each published world out once.
    /// </summary>
    public IWorldReadyPort ReadyPort => m_ready;
    /// <summary>
    /// Routes cleanup, downloaded-world checks and session lookups back into this module and its
    /// store.
    /// </summary>
    public IDownloadedWorldPort DownloadedWorldPort => m_cleanup;
    private readonly ReadyPortImpl m_ready = new ReadyPortImpl();

    public WorldTransferModule(SyncConfig config, IWorldExportSource exporter, IWorldImporter importer, IDownloadedWorldStore store)
    {
        // Only config gets a fallback; a null store is tolerated later by logging a warning
        // instead of registering sessions.
        m_config = config ?? new SyncConfig();
        m_exporter = exporter;
        m_importer = importer;
        m_store = store;
        m_cleanup = new CleanupPortImpl(this);
        // The channel keeps a back-reference and reads m_transport on every send, so it follows
        // whatever transport Attach or Detach last set.
        m_sendChannel = new TargetedChannel(this);
        // The id "world-transfer" is also ModuleId, which is used as the handler owner and as the
        // diagnostics source.
        m_descriptor = new ModuleDescriptor("world-transfer", "世界传输")
        {
            RequiresCapabilities = new[] { "transport" },
            ProvidesCapabilities = new[] { "world.transfer" },
            HotPluggable = true
        };
    }

    // —— 发送侧：每客户端排队状态。
    //    每个客户端一条 <see cref="SendState"/>，共用同一份导出 pak，
    //    先到先服务、逐条整条发完才开始下一条（主机带宽是共享资源）。「活动传输」= 当前正在发分片的那一条
    //    （<c>m_activeSendClientId</c>，<c>m_host.TransferId</c> 就是它的值）；其余排在 <c>m_sendQueue</c> 里。

    /// <summary>一个客户端的一次世界下发状态（各自独立的 TransferId）。</summary>
    private sealed class SendState
    {
        public int ClientId;
        public int TransferId;      // 开始发送时分配
        /// <summary>
        /// Set only in TryStartNextSend after PrepareFromPak succeeds. Elsewhere Started &amp;&amp;
        /// !EndSent &amp;&amp; !Aborted is the test for a send in progress that must not be
        /// replaced.
        /// </summary>
        public bool Started;        // 已分配 TransferId、完整世界负载已准备（WorldBegin 可能暂未进队，BeginSent 追踪）
        public bool BeginSent;      // WorldBegin 已真正进发送队列
        public bool EndSent;        // WorldEnd 已进队（分片全部发完）
        /// <summary>
        /// Set before the entry leaves m_sends, so a loop still holding the object skips it.
        /// </summary>
        public bool Aborted;        // 已取消/失败（队列里陈旧的引用遇到就移除）
        /// <summary>
        /// Moves only when ChunksSent changes; ContinueSend fails the send once it is SendStallMs
        /// old.
        /// </summary>
        public long LastProgressMs;     // 最近一次「发送进度」时的时间戳（用于检测该条自己的卡住）
        public long LastProgressLogMs;  // 最近一次进度日志的时间戳
        public int LastSentChunks;      // 最后一次看到的进度值，用于检测是否有进展
        public string ClientName = string.Empty;
    }

    /// <summary>发送通道：目标在开始发送时设成「当前正在发的那个客户端」。
    /// <c>IsConnected</c> 只看 <c>IsClientSendable</c>。</summary>
    private sealed class TargetedChannel : ITransferChannel
    {
        /// <summary>
        /// Assigned in TryStartNextSend just before WorldBegin is sent, so Begin, chunks and End
        /// all go to the client being served.
        /// </summary>
        public int TargetClientId;   // 0 = 本次没有活动目标（此时直接丢弃并记一条告警）
        private readonly WorldTransferModule m_owner;
        public TargetedChannel(WorldTransferModule owner) { m_owner = owner; }
        /// <summary>
        /// Returns false rather than throwing when there is no target or no transport, so the host
        /// sees the message as not queued and can retry it.
        /// </summary>
        public bool TrySend(MessageType type, byte[] payload)
        {
            if (TargetClientId <= 0)
            {
                m_owner.LogWarning($"世界传输内部错误：发送目标未设置（clientId=0）→ 丢弃本次 {type}（绝不发给\"最后加入的那个\"）");
                return false;
            }
            if (m_owner.m_transport == null) return false;
            return m_owner.m_transport.TrySendTo(TargetClientId, type, payload);
        }
        /// <summary>
        /// False whenever no target is set, even if the transport is up.
        /// </summary>
        public bool IsConnected => TargetClientId > 0 && m_owner.m_transport != null && m_owner.m_transport.IsClientSendable(TargetClientId);
        public string StateText => $"target={TargetClientId}";
    }

    /// <summary>当前正在发送分片的那一条（<c>m_host.TransferId</c> 与它的 <see cref="SendState.TransferId"/> 一致）。
    /// 0 = 此刻没有一条正在发。</summary>
    private int m_activeSendClientId;
    /// <summary>尚未开始发送分片的客户端队列（先到先服务；不含正在发的那一条）。</summary>
    private readonly List<int> m_sendQueue = new List<int>();
    /// <summary>clientId → 本轮发送状态</summary>
    private readonly Dictionary<int, SendState> m_sends = new Dictionary<int, SendState>();
    /// <summary>clientId → 最近一次完成的 TransferId（用于核验迟到的缺片请求）</summary>
    private readonly Dictionary<int, int> m_completedTransferIds = new Dictionary<int, int>();

    // —— 世界快照缓存（多人共用同一份）：首次需要发送时导出并缓存；多人加入直接复用，
    //    不重复导出（两份独立导出会导致分片不一致 / 文件锁冲突）。
    // 失败后 2s 内不重试；失败日志节流（10s 一次，避免刷屏）。
    private const int ExportRetryMs = 2000;
    /// <summary>
    /// Throttles repeats of the same export failure message; a different message is logged at once.
    /// </summary>
    private const int ExportFailureLogMs = 10000;
    /// <summary>
    /// Minimum gap between progress log lines for the active send.
    /// </summary>
    private const int SendProgressLogMs = 3000;
    /// <summary>
    /// Thirty seconds with no change in ChunksSent fails the active send.
    /// </summary>
    private const int SendStallMs = 30000;
    /// <summary>
    /// Starting far in the past means the first export attempt and the first failure log are never
    /// throttled. Halving long.MinValue keeps nowMs minus this value from overflowing.
    /// </summary>
    private long m_lastExportAttemptMs = long.MinValue / 2;
    private long m_lastExportFailureLogMs = long.MinValue / 2;
    private string m_lastExportFailure = string.Empty;
    /// <summary>
    /// Shared by every client; it is only cleared by a session change, an invalidation or a session
    /// reset.
    /// </summary>
    private byte[]? m_cachedPak;            // 缓存的世界 pak 整份字节
    private string m_cachedWorldName = string.Empty;
    private string m_cachedDirectory = string.Empty;
    /// <summary>
    /// Compared in EnsureWorldExport against the live session id; a mismatch throws the cached pak
    /// away.
    /// </summary>
    private string m_cachedSessionId = string.Empty;  // 缓存世界所属的会话标识（多人须一致 = 同一个世界）
    private long m_cachedBaseSequence;                // 缓存世界导出时主机的现有变化序号
    private int m_cachedRandomSeed;                   // 本次会话导出时的世界随机数种子（0 = 未装配随机数端口）
    /// <summary>
    /// Ordinal keys. Replaced with a fresh empty map rather than cleared, so a dictionary already
    /// handed to the host is not emptied.
    /// </summary>
    private Dictionary<string, long> m_cachedRandomStates = new Dictionary<string, long>(System.StringComparer.Ordinal);  // 本次会话导出时采集的 RNG 位置
    /// <summary>
    /// Set by InvalidateWorldSnapshot and only acted on while no send is active.
    /// </summary>
    private bool m_invalidateRequested;
    private string m_invalidateReason = string.Empty;

    // —— 会话复位（离开/连接变化时清掉上一轮的世界快照，下次加入重新导出）
    private long m_lastEndMs;   // 收到结束消息的时间（客户端）
    /// <summary>
    /// Stops a second Install of the same assembled bytes; OnWorldBegin and ResetSession clear it.
    /// </summary>
    private bool InstalledOnce; // 安装过一次
    /// <summary>
    /// Set when a transfer begins, a send starts or an install succeeds. While it is set, Tick
    /// resets everything as soon as the channel stops running.
    /// </summary>
    private bool m_sessionActive; // 会话是否进行中

    private readonly SyncConfig m_config;
    private readonly IWorldExportSource m_exporter;
    private readonly IWorldImporter m_importer;
    private readonly IDownloadedWorldStore m_store;
    private readonly CleanupPortImpl m_cleanup;
    private readonly TargetedChannel m_sendChannel;
    private IModuleContext? m_context;
    private ITransportPort? m_transport;
    private IMessageRegistryPort? m_messages;
    private ITransportControlPort? m_control;
    private IWorldSessionPort? m_session;
    private IWorldTransferBandwidthPort? m_bandwidth;
    private IRandomStatePort? m_rng;
    private bool m_rngMissingLogged;
    private WorldTransferHost? m_host;
    private WorldTransferClient? m_client;
    private readonly ModuleDescriptor m_descriptor;
    public ModuleDescriptor Descriptor => m_descriptor;
    public string ModuleId => m_descriptor.Id;

    public void Attach(IModuleContext context)
    {
        m_context = context;
        // Without a transport port, Attach leaves m_host and m_client null, so message handlers
        // and Tick all do nothing.
        if (!context.TryGetPort<ITransportPort>(out var transport))
        {
            Log("没有拿到传输端口（transport 能力缺失）→ 世界传输不启用"); return;
        }
        // Optional port. When it is missing, every IsHosting test is false, so this instance acts
        // only as a client.
        context.TryGetPort<ITransportControlPort>(out m_control);
        context.TryGetPort<IRandomStatePort>(out m_rng);
        // The flag outlives repeated Attach calls, so the missing-port warning appears once per
        // module instance.
        if (m_rng == null && !m_rngMissingLogged)
        {
            // 没有随机数状态端口 → 世界清单不带 RandomSeed/RandomStates；只告警一次。
            m_rngMissingLogged = true;
            LogWarning("没有拿到随机数状态端口（IRandomStatePort）→ 世界清单不带随机数种子/状态，客户端无法与主机 RNG 对齐（其余地形同步不受影响）");
        }
        m_transport = transport;
        // This early return comes after m_transport is set but before the events are hooked and
        // host and client are created, so transfers stay off.
        if (!context.TryGetPort<IWorldSessionPort>(out var session) || session == null)
        {
            // 没有会话端口 → 世界传输不启用。
            Log("错误：没有拿到会话标识端口（IWorldSessionPort）→ 世界传输不启用（否则下发的世界没有会话标识，每次加入都会被当成首次加入、整图重下）");
            return;
        }
        m_session = session;
        context.TryGetPort<IWorldTransferBandwidthPort>(out m_bandwidth);
        // Without the registry, the client side never sees transfer messages; the host side still
        // sends, because sending goes through the transport.
        if (context.TryGetPort<IMessageRegistryPort>(out var messages) && messages != null)
        {
            // 把世界传输的消息处理器注册进消息注册表。
            m_messages = messages;
            messages.Registry.RegisterModule(this);
        }
        else
        {
            LogWarning("没有拿到 IMessageRegistryPort（消息注册表）→ 世界传输收不到 WorldBegin/Chunk/End（主机侧发送不受影响；请组合根注册 IMessageRegistryPort）");
        }
        // 客户端加入/离开事件按 clientId 区分对端。
        m_transport.ClientJoined += HandleClientJoined;
        m_transport.ClientLeft += HandleClientLeft;
        // One host object serves every client in turn through the targeted channel; the client
        // object talks to the transport directly.
        m_host = new WorldTransferHost(m_sendChannel);
        m_client = new WorldTransferClient(transport);
        Log($"世界传输就绪（通道 {transport.StateText}；主机/客户端身份等玩家操作）");
    }

    /// <summary>显式安排某一个客户端在当前世界里重新接收整图。返回是否排队成功。</summary>
    private bool QueueFullSendFor(int clientId, string why)
    {
        // Refuses when not hosting or when the client id is not positive.
        if (m_control?.IsHosting != true || clientId <= 0) return false;
        // A client that is already active or queued is not added twice.
        if (m_activeSendClientId == clientId || m_sendQueue.Contains(clientId)) return false;
        // 已有状态：仍在进行中（已开始、未完成、未取消）的挡住排队，其余残余状态清掉。
        if (m_sends.TryGetValue(clientId, out var stale))
        {
            // A send in progress blocks re-queuing. Aborted, finished or not-yet-started leftovers
            // are dropped and replaced.
            if (!stale.Aborted && stale.Started && !stale.EndSent) return false;
            m_sends.Remove(clientId);
        }
        // No display name is known here, so the client id is used as the name in logs.
        m_sends[clientId] = new SendState { ClientId = clientId, ClientName = $"clientId={clientId}" };
        m_sendQueue.Add(clientId);
        // Removing the completed record means a later missing request for that old id can no
        // longer trigger another full send.
        m_completedTransferIds.Remove(clientId);
        Log($"世界传输：clientId={clientId} 重新排队整图（{why}）"
            + (m_activeSendClientId > 0 ? $"；当前正在发 clientId={m_activeSendClientId}" : $"；队列第 {m_sendQueue.Count} 位"));
        return true;
    }

    private void HandleClientJoined(int clientId, string name, string identity, bool rejoin)
    {
        // Done on every join, so a transfer id from an earlier connection cannot later be matched
        // by OnWorldMissing.
        m_completedTransferIds.Remove(clientId);   // 清理该客户端的完成记录
        if (rejoin)
        {
            // Hello 带 AlreadyHasWorld=true：重连/重进，它已经有这个会话的世界了 → 只取消它自己的整图发送，
            // 只恢复地形/位置同步。
            string cancelled = CancelSendFor(clientId);
            Log($"握手（role=host）：客户端 {name} clientId={clientId} 重连（Hello alreadyHasWorld=true：它正在游玩这个世界）"
                + $" · 世界传输：不导出、不发送整图{(cancelled.Length > 0 ? $"（已取消它自己的整图发送：{cancelled}；其它客户端的传输不受影响）" : string.Empty)} · 只恢复地形/位置同步");
            return;
        }

        // 首次加入：每个客户端在自己的 SendState 里排队一次整图，不取消别的客户端的传输。
        SendState? existing = FindSend(clientId);
        // A second handshake during this client's own send keeps that send going rather than
        // restarting it.
        if (existing != null && !existing.Aborted && existing.Started && !existing.EndSent)
        {
            // 重复握手：保持自己正在进行的那一次传输。
            Log($"握手（role=host）：客户端 {name} clientId={clientId} 重复握手（首次加入）→ 保持正在进行的整图发送（{ProgressText()}）");
            return;
        }
        // A leftover entry that was only queued is removed and re-added below, so the client moves
        // to the back of the queue.
        if (existing != null) RemoveSend(clientId, "同一客户端再次握手，重新开始整图发送");
        m_sends[clientId] = new SendState { ClientId = clientId, ClientName = name };
        // Queued even if the host has not loaded a world yet; TryStartNextSend keeps it at the
        // head until the export succeeds.
        m_sendQueue.Add(clientId);   // 每个客户端只发一次整图，按队列顺序串行
        string queueNote = (m_activeSendClientId > 0 && m_activeSendClientId != clientId)
            ? $"（当前正在向 clientId={m_activeSendClientId} 发送世界：{ProgressText()}。它排在第 {m_sendQueue.Count} 位，等那一条发完立即开始 —— 绝不取消/复位前一条传输，前一条也不会把它挡掉）"
            : string.Empty;
        Log($"握手（role=host）：客户端 {name} clientId={clientId} 首次加入（Hello alreadyHasWorld=false） · 世界传输：将在主机进入世界后**恰好发送一次**整图{queueNote}");
    }

    private void HandleClientLeft(int clientId, string reason)
    {
        // Client-side instances ignore leave events.
        if (m_control?.IsHosting != true) return;

        // 一个客户端离开：只收掉「它自己的」发送传输，不碰别人正在进行的那份。
        m_completedTransferIds.Remove(clientId);
        // An empty result means the client had no entry, was not active and was not queued.
        string cancelled = CancelSendFor(clientId);
        if (cancelled.Length == 0) return;    // 这个客户端没有发送中的传输
        Log($"世界发送已中止 clientId={clientId}（{reason}）：{cancelled} · 队列里还有 {m_sendQueue.Count} 个客户端，继续发送");
    }

    // —— 发送进度（主机侧；当前这一条发完立即接着发下一位排队的客户端）。
    private void PumpHostSend(long nowMs)
    {
        if (m_host == null) return;

        // 当前这一条还在进行 → 继续推它。
        if (m_activeSendClientId > 0)
        {
            SendState? active = FindSend(m_activeSendClientId);
            // The active id can point at an entry that is gone or aborted. The host's pending send
            // is then dropped and the next client can start in this same call.
            if (active == null || active.Aborted)
            {
                // 被取消的残留：直接收尾，轮到下一位。
                m_bandwidth?.SetClientDownloading(m_activeSendClientId, false);
                m_activeSendClientId = 0;
                m_host.AbortPendingSend();
            }
            else
            {
                ContinueSend(active, nowMs);
                // ContinueSend zeroes m_activeSendClientId on completion or failure. Then the next
                // queued client starts in the same tick; otherwise this tick ends here.
                if (m_activeSendClientId == active.ClientId) return;   // 仍在发 → 本轮不开始下一位
            }
        }

        TryStartNextSend(nowMs);
    }

    /// <summary>起下一位排队的客户端。
    /// 队列里不可达的客户端记一条失败并跳过，继续往后找。</summary>
    private void TryStartNextSend(long nowMs)
    {
        // Dead entries and unreachable clients are consumed from the head. At most one send starts
        // per call, because the success path returns.
        while (m_sendQueue.Count > 0)
        {
            int clientId = m_sendQueue[0];
            SendState? st = FindSend(clientId);
            if (st == null || st.Aborted) { m_sendQueue.RemoveAt(0); continue; }
            if (!CanSendToClient(clientId))
            {
                // FailSend removes the client from m_sendQueue, so continue moves on to the next
                // one.
                FailSend(st, "排队等待期间通道已不可达（对端已断开）");
                continue;
            }

            // 负载已在缓存里就直接用；没有缓存 → EnsureWorldExport 尝试导出（失败/尚未加载世界 → 留在队列里，下一 tick 再试）。
            if (!EnsureWorldExport(nowMs)) return;

            // Every client is prepared from the same cached pak, session id, baseline and RNG
            // state, so all of them receive the same snapshot.
            if (!m_host!.PrepareFromPak(m_cachedPak!, m_cachedWorldName, m_cachedDirectory,
                m_cachedSessionId, m_cachedBaseSequence, 49152,
                m_cachedRandomSeed, m_cachedRandomStates))
            {
                FailSend(st, "准备世界分片失败（导出的 pak 为空）");
                continue;
            }
            // The client leaves the queue only after preparation succeeds.
            m_sendQueue.RemoveAt(0);
            m_host.Restart();                       // 这条的分片传输独立复位
            // Read after Restart, so the recorded id is the one the host uses for this client's
            // messages.
            st.TransferId = m_host.TransferId;       // 后续用 st.TransferId 做"这是不是当前这一条"的核验
            m_completedTransferIds.Remove(clientId);
            // The target is set before SendBegin, so WorldBegin reaches this client and not the
            // previous one.
            m_sendChannel.TargetClientId = clientId;
            m_activeSendClientId = clientId;
            m_bandwidth?.SetClientDownloading(clientId, true);

            st.Started = true;
            st.LastProgressMs = nowMs;
            st.LastProgressLogMs = nowMs;
            st.LastSentChunks = 0;
            // A false result leaves BeginSent unset, and ContinueSend retries Begin without
            // restarting the transfer.
            st.BeginSent = m_host.SendBegin();
            m_sessionActive = true;
            Log($"开始发送世界 clientId={clientId}（{st.ClientName}）：{m_host.ChunkCount} 片 · {m_cachedPak!.Length} B · 会话 {SessionIdentity.Short(m_cachedSessionId)}"
                + $" · 基线序号 {m_cachedBaseSequence} · 复用本次会话导出的同一份世界快照"
                + (m_sendQueue.Count > 0 ? $" · 队列里还有 {m_sendQueue.Count} 个客户端等待" : string.Empty));
            // WorldBegin 发不出去时：下一 tick 在 ContinueSend 里用同一个 TransferId 重试。
            if (!st.BeginSent)
                LogWarning($"clientId={clientId} 的 WorldBegin 还没进队：下一 tick 用同一个 transferId 重试"
                    + "（绝不重新导出，也绝不改投别的客户端）");
            return;
        }
    }

    /// <summary>确保下一个发送用的世界负载缓存是当前主机会话的快照。
    /// 快照按「主机世界」而不是按「某个客户端」拍，所有客户端共用这一份。
    /// 会话标识不同（比如主机换了世界）→ 缓存作废、重新导出。
    /// 导出失败后按 ExportRetryMs 节流重试；主机世界真的变了走 InvalidateWorldSnapshot（显式作废）。</summary>
    private bool EnsureWorldExport(long nowMs)
    {
        // An empty session id blocks every export, because clients rely on the id to recognise the
        // world later.
        string sessionId = m_session?.SessionId ?? string.Empty;
        if (string.IsNullOrEmpty(sessionId))
        {
            // 主机会话标识为空 → 本次不发送世界。
            LogExportFailure(nowMs, "主机会话标识为空（IWorldSessionPort 没有可用会话）→ 本次不发送世界");
            return false;
        }
        // A cached pak from another session is never reused; it is cleared before the check below.
        if (m_cachedPak != null && !string.Equals(m_cachedSessionId, sessionId, System.StringComparison.Ordinal))
        {
            Log($"主机会话已变化（缓存世界属于 {SessionIdentity.Short(m_cachedSessionId)}，当前 {SessionIdentity.Short(sessionId)}）"
                + "→ 丢弃缓存的世界，重新导出");
            ClearCachedWorld();
        }
        if (m_cachedPak != null) return true;
        // Example: an attempt at 10000 ms fails; calls before 12000 ms return false at once. The
        // timestamp is taken before exporting, so only failures are ever throttled.
        if (nowMs - m_lastExportAttemptMs < ExportRetryMs) return false;    // 限制重试频率
        m_lastExportAttemptMs = nowMs;
        // 导出这份快照前记下世界的现有变化序号，作为客户端对账的基线。
        long baseSeq = m_session!.CurrentChangeSequence;
        if (!m_exporter.TryExport(out byte[] pak, out string worldName, out string directory, out string failure))
        {
            // 尚未加载世界属于正常等待态：静默等下一 tick。
            if (failure != null && failure.Contains("尚未加载世界")) return false;
            LogExportFailure(nowMs, $"世界导出失败：{failure}");
            return false;
        }
        m_cachedPak = pak;
        m_cachedWorldName = worldName;
        m_cachedDirectory = directory;
        m_cachedBaseSequence = baseSeq;
        m_cachedSessionId = sessionId;
        // RNG state is taken together with the pak. Without the port, seed 0 and an empty map are
        // sent, which a receiving client treats as "no RNG state".
        if (m_rng != null)
        {
            // 随机数状态在导出那一刻采集（权威 = 主机）。
            m_cachedRandomSeed = m_rng.SessionSeed;
            m_cachedRandomStates = m_rng.CaptureHostStates();
        }
        else
        {
            m_cachedRandomSeed = 0;
            m_cachedRandomStates = new Dictionary<string, long>(System.StringComparer.Ordinal);
        }
        m_lastExportFailure = string.Empty;
        Log($"世界已导出：{worldName} · {pak.Length} B（目录 {directory} · 会话 {SessionIdentity.Short(sessionId)} · 基线序号 {baseSeq} · RNG {RandomStateCodec.Describe(m_cachedRandomSeed, m_cachedRandomStates)}）");
        return true;
    }

    /// <summary>推进单个客户端的一轮发送并测它自己的进度。</summary>
    private void ContinueSend(SendState send, long nowMs)
    {
        // Reachability is checked every tick, so a disconnected target fails immediately instead
        // of waiting out the stall timer.
        if (!CanSendToClient(send.ClientId)) { FailSend(send, "通道已不可达（WorldBegin/分片发不出去）"); return; }   // 没有可发送目标 → 立即止损
        if (!send.BeginSent)
        {
            // WorldBegin 之前没进队：用同一个 TransferId 重发，不复位传输。
            send.BeginSent = m_host!.SendBegin();
            if (send.BeginSent) Log($"世界发送已开始 clientId={send.ClientId}（WorldBegin 已入队）");
        }
        // 分片只在 WorldBegin 进队之后发送。
        if (send.BeginSent) m_host!.Tick();
        // End is sent only when chunks exist, the host is no longer in progress and the sent count
        // has reached ChunkCount. If SendEnd fails, the next tick tries again.
        if (!send.EndSent && m_host!.ChunkCount > 0 && !m_host.InProgress && m_host.ChunksSent >= m_host.ChunkCount)
        {
            send.EndSent = m_host.SendEnd(true, "ok");
            if (send.EndSent)
            {
                CompleteSend(send);
                return;
            }
        }
        int sent = (int)m_host!.ChunksSent;
        // Any change in the sent count, including a drop after a restart, counts as progress.
        if (sent != send.LastSentChunks)
        {
            send.LastSentChunks = sent;
            send.LastProgressMs = nowMs;   // 这个客户端标记活性
        }
        else if (nowMs - send.LastProgressMs >= SendStallMs)
        {
            FailSend(send, $"已经 {SendStallMs / 1000}s 没有任何分片进展（对端不消费 / 链路卡死），已发 {sent}/{m_host.ChunkCount} 片");
            return;
        }
        // Progress logging stops once End has been queued.
        if (nowMs - send.LastProgressLogMs >= SendProgressLogMs && m_host.ChunkCount > 0 && !send.EndSent)
        {
            send.LastProgressLogMs = nowMs;
            Log($"世界发送进度 clientId={send.ClientId}（{send.ClientName}）· {sent}/{m_host.ChunkCount} 片 · "
                + $"{m_host.BytesSent}/{m_cachedPak?.Length ?? 0} B");
        }
    }

    /// <summary>当前这一条客户端发送完成（WorldEnd 已进队）：记下它的完成编号（迟到的缺片请求用它核验），
    /// 摘掉它的发送条目；快照<b>不删</b>（缓存给下一个客户端复用）。</summary>
    private void CompleteSend(SendState send)
    {
        int chunks = (int)m_host!.ChunksSent;
        int total = m_host.ChunkCount;
        // An id of 0 means no id was ever assigned, so nothing is recorded for late missing
        // requests.
        if (send.TransferId != 0) m_completedTransferIds[send.ClientId] = send.TransferId;
        m_sends.Remove(send.ClientId);             // 这一条发完了：从队列里摘掉
        m_sendQueue.Remove(send.ClientId);
        m_bandwidth?.SetClientDownloading(send.ClientId, false);
        m_activeSendClientId = 0;
        // Clears the host's pending send but keeps the cached pak, so the next client reuses the
        // same snapshot.
        m_host.AbortPendingSend();
        Log($"世界发送完成 clientId={send.ClientId}（{send.ClientName}）：{chunks}/{total} 片 · 本次会话导出 {m_cachedPak?.Length ?? 0} B · "
            + (m_sendQueue.Count > 0 ? $"队列里还有 {m_sendQueue.Count} 个客户端，立即接着发" : "队列已空（这条传输不会重发）"));
    }

    /// <summary>单个客户端的一轮发送失败（不可达/卡住/准备失败）。只影响它自己的条目 —— 绝不复位别人的。</summary>
    private void FailSend(SendState send, string reason)
    {
        long sent = m_host?.ChunksSent ?? 0L;
        int total = m_host?.ChunkCount ?? 0;
        // Only a failure of the active client resets the host. A queued client's failure leaves
        // the running send alone.
        bool wasActive = m_activeSendClientId == send.ClientId;
        send.Aborted = true;
        m_sends.Remove(send.ClientId);
        m_sendQueue.Remove(send.ClientId);
        if (wasActive)
        {
            m_bandwidth?.SetClientDownloading(send.ClientId, false);
            m_activeSendClientId = 0;
            m_host?.AbortPendingSend();
        }
        LogWarning($"世界发送失败 clientId={send.ClientId}（{send.ClientName}）：{reason} · 已发 {sent}/{total} 片"
            + (m_sendQueue.Count > 0 ? $" · 队列里还有 {m_sendQueue.Count} 个客户端，继续发送" : " · 该客户端需要重新加入（或重连）才能再收到世界"));
    }

    /// <summary>单个客户端的离开/重连善后：只影响它自己的发送条目。
    /// 返回取消描述（空 = 没影响任何东西）。</summary>
    private string CancelSendFor(int clientId)
    {
        bool wasActive = m_activeSendClientId == clientId;
        string what = string.Empty;
        var st = FindSend(clientId);
        int queuedPos = m_sendQueue.IndexOf(clientId);
        // Returns an empty string when the client has no entry, is not active and is not queued;
        // callers use that to skip logging.
        if (st == null && !wasActive && queuedPos < 0) return what;
        // The description prefers "active" over "queued" over "started elsewhere", in that order.
        if (wasActive) what = $"正在发送 {ProgressText()}";
        else if (queuedPos >= 0) what = $"还在发送队列里（第 {queuedPos + 1} 位，尚未开始）";
        else what = "已开始但未完成";
        if (st != null) st.Aborted = true;
        m_sends.Remove(clientId);
        m_completedTransferIds.Remove(clientId);
        m_sendQueue.Remove(clientId);
        if (wasActive)
        {
            m_bandwidth?.SetClientDownloading(clientId, false);
            m_activeSendClientId = 0;
            m_host?.AbortPendingSend();
        }
        return what;
    }

    /// <summary>移除某客户端的发送条目（不碰别的客户端的进行中传输）。</summary>
    private void RemoveSend(int clientId, string why)
    {
        m_sends.Remove(clientId);
        m_completedTransferIds.Remove(clientId);
        m_sendQueue.Remove(clientId);
        if (m_activeSendClientId == clientId)
        {
            m_bandwidth?.SetClientDownloading(clientId, false);
            m_activeSendClientId = 0;
            m_host?.AbortPendingSend();
            Log($"世界发送已取消 clientId={clientId}（{why}）");
        }
    }

    /// <summary>取消全部发送状态（会话复位 / 插件下线）。返回取消条目数。</summary>
    private int ClearAllSends()
    {
        // Counts every entry, plus the active client when its entry is already gone, so each
        // cancelled client is counted once.
        int cancelled = m_sends.Count;
        if (m_activeSendClientId > 0)
        {
            if (!m_sends.ContainsKey(m_activeSendClientId)) cancelled++;
            m_bandwidth?.SetClientDownloading(m_activeSendClientId, false);
        }
        m_sends.Clear();
        m_sendQueue.Clear();
        m_completedTransferIds.Clear();
        m_activeSendClientId = 0;
        // Called even with no active send, so the host never keeps a half-finished transfer after
        // a reset.
        m_host?.AbortPendingSend();
        return cancelled;
    }

    private SendState? FindSend(int clientId)
    {
        return m_sends.TryGetValue(clientId, out SendState? state) ? state : null;
    }

    /// <summary>发送目标能不能收分片（只看传输端口的 IsClientSendable）。</summary>
    private bool CanSendToClient(int clientId)
    {
        return clientId > 0 && m_transport != null && m_transport.IsClientSendable(clientId);
    }

    private string ProgressText()
    {
        if (m_host == null || m_host.ChunkCount <= 0)
            return "not started";
        return $"{m_host.ChunksSent}/{m_host.ChunkCount} 片";
    }

    private string PendingClientsText()
    {
        if (m_sendQueue.Count == 0) return "(无)";
        List<string> ids = new List<string>();
        for (int i = 0; i < m_sendQueue.Count; i++) ids.Add($"clientId={m_sendQueue[i]}");
        return string.Join(",", ids);
    }

    /// <summary>导出失败日志（按消息去重、节流）：同一条失败每 10s 打一次，附带等待中的客户端。</summary>
    private void LogExportFailure(long nowMs, string message)
    {
        // Example: the same message at 0 ms and 4000 ms is logged once; at 11000 ms it is logged
        // again. A new message is logged immediately.
        if (string.Equals(message, m_lastExportFailure, System.StringComparison.Ordinal)
            && nowMs - m_lastExportFailureLogMs < ExportFailureLogMs)
            return;
        m_lastExportFailure = message;
        m_lastExportFailureLogMs = nowMs;
        LogWarning($"{message} · 等待中的客户端：{PendingClientsText()}");
    }

    private void Install()
    {
        // Skips when there is no importer, nothing assembled, or this transfer was already
        // installed.
        if (m_importer == null || m_client?.Assembled == null || InstalledOnce) return;
        if (m_importer.TryImport(m_client.Assembled, out string directory, out string failure))
        {
            InstalledOnce = true; InstalledDirectory = directory;
            InstalledBytes = m_client.Assembled.Length;
            // 记下服务器世界的会话标识，并与下载世界一起登记到世界存储。
            InstalledSessionId = m_client.SessionId ?? string.Empty;
            InstalledBaseSequence = m_client.BaseSequence;
            m_sessionActive = true;   // 安装成功 → 客户端正式进入世界
            if (string.IsNullOrEmpty(InstalledSessionId))
                LogWarning("世界清单没有主机会话标识（旧主机构建？）→ 世界已导入，但之后每次加入都按首次加入处理（整图重下）");
            if (m_store == null)
                LogWarning("没有下载世界存储适配器 → 无法把会话标识与下载世界登记在一起；之后每次加入都会按首次加入处理（整图重下）");
            else
                m_store.RegisterSession(directory, InstalledSessionId, InstalledBaseSequence);
            Log($"世界已导入：{directory}（pak {InstalledBytes} B · 会话 {SessionIdentity.Short(InstalledSessionId)} · 基线序号 {InstalledBaseSequence}）");
            // The session port learns the directory, session and baseline of the downloaded world.
            m_session?.OnClientWorldInstalled(directory, InstalledSessionId, InstalledBaseSequence);
            if (m_rng != null)
            {
                // 只有清单带了非零种子和非空状态才应用 RNG 状态。
                if (m_client.RandomSeed != 0 && m_client.RandomStates != null && m_client.RandomStates.Count > 0)
                {
                    m_rng.ApplyClientStates(m_client.RandomSeed, m_client.RandomStates);
                    Log($"随机数状态已登记：seed={m_client.RandomSeed} · 字段 {m_client.RandomStates!.Count}（进入世界后每个 Project 应用一次）");
                }
                else
                {
                    LogWarning($"世界清单没有随机数状态（seed={m_client.RandomSeed}，字段={m_client.RandomStates?.Count ?? 0}）"
                        + "→ 客户端不应用 RNG 状态"
                        + (string.IsNullOrEmpty(m_client.RandomStateProblem)
                            ? "（旧主机 / 未装配随机数端口）"
                            : $"（解码原因：{m_client.RandomStateProblem}）"));
                }
            }
            // Published last, after every record is written, so a consumer that takes it sees a
            // fully registered world.
            m_ready.Publish(directory, m_client.WorldName);
            Log($"已通知界面：下载来的世界就绪（{m_client.WorldName} → {directory}）");
        }
        else
        {
            Log($"世界导入失败：{failure}");
        }
    }

    // —— 显式作废：主机世界发生了真正改变时调用；下一次发送重新导出。
    //    正在发送时只标记，发完再清缓存。
    public void InvalidateWorldSnapshot(string reason)
    {
        // With no cached pak there is nothing to discard; the next export reads the host's world
        // as it is then.
        if (m_cachedPak == null) return;   // 没缓存着 = 等下一次导出按当时主机世界拿新的
        m_invalidateRequested = true;
        m_invalidateReason = reason ?? string.Empty;
        TryFlushWorldInvalidation();
    }

    private void TryFlushWorldInvalidation()
    {
        if (!m_invalidateRequested) return;
        // The cached pak is never discarded during a send. Tick calls this every frame, so the
        // request is carried out as soon as the active id returns to 0.
        if (m_activeSendClientId != 0) return;   // 正在对外发送分片 → 等它发完再作废
        m_invalidateRequested = false;
        if (m_cachedPak == null) return;
        ClearCachedWorld();
        Log($"世界快照缓存已作废（{m_invalidateReason}）→ 下一次客户端加入时重新导出（导出前先保存联机角色记录）");
        m_invalidateReason = string.Empty;
    }

    private void ClearCachedWorld()
    {
        m_cachedPak = null;
        m_cachedWorldName = string.Empty;
        m_cachedDirectory = string.Empty;
        m_cachedBaseSequence = 0;
        m_cachedSessionId = string.Empty;
        m_cachedRandomSeed = 0;
        m_cachedRandomStates = new Dictionary<string, long>(System.StringComparer.Ordinal);
    }

    // —— 插件生命周期
    public void Tick(in ModuleTickContext tick)
    {
        // tick.Now is in seconds; every timer in this class is in milliseconds.
        long nowMs = (long)(tick.Now * 1000.0);
        TryFlushWorldInvalidation();   // 之前标记过作废且当时忙于发送 → 发送结束后在这里补执行
        // A session that saw any transfer activity is fully reset once the channel stops running,
        // on both host and client.
        if (m_sessionActive && m_control?.IsChannelRunning != true)
            ResetSession("通道已关闭（已离开房间）");
        // 主机侧：推进发送队列。
        if (m_host != null && (m_control?.IsHosting ?? false)) PumpHostSend(nowMs);
        // Runs whenever this instance is not hosting, including when no control port is present.
        if (m_client != null && m_control?.IsHosting != true)
        {
            // 客户端：请求缺片直到传输收齐；分片已收齐、End 已到但未完成时补一次 End 处理。
            m_client.RequestMissing(nowMs);
            // Covers an End that came before the last chunk: once every chunk is in, an Ok End
            // with the client's own transfer id is rebuilt and handled again.
            if (m_client.Total > 0 && m_client.Received >= m_client.Total && m_lastEndMs > 0 && !m_client.Complete && !InstalledOnce)
            {
                m_client.HandleEnd(new WorldEnd { TransferId = m_client.TransferId, Ok = true }, nowMs);
                if (m_client.Complete) Install();
            }
        }
    }

    public void Detach(ModuleDetachReason reason)
    {
        if (m_transport != null)
        {
            m_transport.ClientJoined -= HandleClientJoined;
            m_transport.ClientLeft -= HandleClientLeft;
        }
        if (m_messages != null)
        {
            m_messages.Registry.UnregisterOwner(ModuleId);
            m_messages = null;
        }
        // Runs before m_host is nulled, so AbortPendingSend still reaches the host.
        ClearAllSends();
        m_transport = null;
        m_control = null;
        m_host = null;
        m_client = null;
        Log($"世界传输下线（{reason}）");
    }

    public string StatusLine()
    {
        // Host status shows the cached pak size, the session, the baseline, the active client with
        // its progress and the queue length.
        if (m_control?.IsHosting ?? false)
        {
            string active = m_activeSendClientId <= 0
                ? "none"
                : $"clientId={m_activeSendClientId} {m_host?.ChunksSent ?? 0L}/{m_host?.ChunkCount ?? 0}";
            return $"world-transfer: host cached={(m_cachedPak != null ? m_cachedPak.Length + "B" : "none")}"
                + $" session={SessionIdentity.Short(m_cachedSessionId)} base={m_cachedBaseSequence} active={active} queued={m_sendQueue.Count}";
        }
        if (m_client != null)
        {
            return $"world-transfer: client {m_client.Received}/{m_client.Total} session={SessionIdentity.Short(m_client.SessionId)} base={m_client.BaseSequence}"
                + (InstalledOnce ? " 已导入 " + InstalledDirectory : m_client.Complete ? " 已收齐待安装" : " 接收中");
        }
        return "world-transfer: 未启用";
    }

    private void ResetSession(string why)
    {
        m_sessionActive = false;
        InstalledOnce = false;
        // Clears the receiving side as well as every send and the cached pak, so the next join
        // exports or downloads from scratch.
        m_client?.Reset();
        m_lastEndMs = 0;
        int cancelled = ClearAllSends();
        ClearCachedWorld();
        InstalledDirectory = null;
        InstalledSessionId = string.Empty;
        InstalledBaseSequence = 0;
        Log($"世界传输会话已复位（{why}）：下次加入会重新导出/接收世界"
            + (cancelled > 0 ? $"（已取消 {cancelled} 个客户端的待发世界）" : string.Empty));
    }

    private sealed class CleanupPortImpl : IDownloadedWorldPort
    {
        private readonly WorldTransferModule m_owner;

        public CleanupPortImpl(WorldTransferModule owner)
        {
            m_owner = owner;
        }

        public bool TryCleanup(out string note)
        {
            return m_owner.TryCleanupDownloadedWorlds(out note);
        }

        public bool IsDownloadedWorld(string worldDirectory)
        {
            return m_owner.IsDownloadedWorld(worldDirectory);
        }

        public bool TryGetWorldSession(string worldDirectory, out string sessionId, out long baseSequence)
        {
            // The out values are set first, so callers get empty defaults on every false return.
            sessionId = string.Empty;
            baseSequence = 0;
            if (m_owner.m_store == null)
            {
                // 没有存储适配器 → 读不到会话标识。
                m_owner.Log("没有世界存储适配器 → 读不到下载世界的会话标识（本次 Hello 按首次加入处理）");
                return false;
            }
            return m_owner.m_store.TryGetSession(worldDirectory, out sessionId, out baseSequence);
        }

        public void ForgetWorldSession(string worldDirectory)
        {
            if (m_owner.m_store == null)
            {
                m_owner.LogWarning("没有世界存储适配器 → 无法作废下载世界的会话标识（之后的重连仍会带着旧会话，由主机判定后整图重下）");
                return;
            }
            m_owner.m_store.ForgetSession(worldDirectory);
            m_owner.Log($"已作废下载世界的会话标识：{worldDirectory}（之后以首次加入身份重连，等主机下发整图）");
        }
    }

    private sealed class ReadyPortImpl : IWorldReadyPort
    {
        /// <summary>
        /// One lock guards both fields, so TryTake always reads a matched directory and world name
        /// and clears them together.
        /// </summary>
        private readonly object m_gate = new object();
        private string? m_directory;
        private string? m_worldName;

        public void Publish(string directory, string worldName)
        {
            lock (m_gate) { m_directory = directory; m_worldName = worldName; }
        }

        public bool TryTake(out string directory, out string worldName)
        {
            lock (m_gate)
            {
                directory = m_directory;
                worldName = m_worldName;
                // Take-once: a second TryTake returns false until the next Publish.
                m_directory = null; m_worldName = null;
                return !string.IsNullOrEmpty(directory);
            }
        }
    }

    /// <summary>
    /// 清理已登记的下载来的世界。
    /// 正在接收世界时不清理；删不掉的目录继续留在登记表里。
    /// </summary>
    private bool TryCleanupDownloadedWorlds(out string note)
    {
        note = null!;
        if (m_store == null)
        {
            note = "没有世界存储适配器，无法清理下载来的世界";
            return false;
        }
        // 正在接收世界 → 不清理（否则会把正在写入的世界目录删掉）。
        if (m_client != null && m_client.Active && !m_client.Complete)
        {
            note = "正在接收世界，暂不清理下载来的世界";
            return false;
        }
        var registered = m_store.Registered;
        if (registered == null || registered.Count == 0)
        {
            note = "没有需要清理的下载世界";
            return false;
        }
        var remaining = new List<string>();
        int deleted = 0;
        // Each registered directory is tried; the ones that fail are kept and logged.
        for (int i = 0; i < registered.Count; i++)
        {
            string d = registered[i];
            if (m_store.Delete(d, out string? err))
            {
                deleted++;
                continue;
            }
            remaining.Add(d);
            Log($"删除下载来的世界失败：{d} → {err}");
        }
        // The registry is rewritten to hold only the failures. Example: 3 registered and 2 deleted
        // leaves 1, and the method returns true.
        m_store.SaveRegistry(remaining);
        note = $"已清理 {deleted} 个下载来的世界（失败 {remaining.Count} 个）";
        Log(note);
        return deleted > 0;
    }

    /// <summary>这个目录是不是下载来的联机世界（没有存储适配器时按「不是下载世界」处理）。</summary>
    private bool IsDownloadedWorld(string worldDirectory)
    {
        // An empty path is never treated as downloaded and is not passed to the store.
        if (string.IsNullOrEmpty(worldDirectory)) return false;
        if (m_store == null)
        {
            // 没有存储适配器 → 无法判断当前世界是不是下载来的联机世界
            Log("没有世界存储适配器，无法判断当前世界是不是下载来的联机世界（不会建主机角色）");
            return false;
        }
        return m_store.IsDownloaded(worldDirectory);
    }

    private void Log(string message)
    {
        // Before Attach supplies a context, messages go to ModLog with a fixed prefix instead.
        if (m_context != null)
        {
            m_context.Diagnostics.Info(m_descriptor.Id, message);
            return;
        }
        ModLog.Info("[ZalneRex] " + message);
    }

    private void LogWarning(string message)
    {
        if (m_context != null)
        {
            m_context.Diagnostics.Warn(m_descriptor.Id, message);
            return;
        }
        ModLog.Warn("[ZalneRex] " + message);
    }

    /// <summary>
    /// The explicit interface member forwards to the public Tick, so both ways of calling it behave
    /// the same.
    /// </summary>
    void IMultiplayerModule.Tick(in ModuleTickContext tick) { this.Tick(in tick); }
}
