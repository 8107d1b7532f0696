/*
 * Replicates explosions between a host, which runs them, and player clients, which only present
 * them. When the replica port reports an executed explosion or player damage, the host encodes it
 * and sends it to clients through the interest-window port or a targeted send. A client checks its
 * role, decodes each incoming event, and passes it through an orderer before asking the port to
 * present it. For requests, the client stamps a sequence number and keeps a pending entry with a
 * send time; the host checks the peer, rejects repeated sequences, executes the request and
 * replies with a result. Tick drives the port, resets session state on each new connection and
 * expires pending requests.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Explosion;

namespace LanriZo.Modules;

internal static class PickableStateDataExtensions
{
    /// <summary>
    /// Returns a new value with only the count replaced; every other field is passed through in
    /// constructor order.
    /// </summary>
    public static PickableStateData WithCount(this PickableStateData data, int count)
    {
        return new PickableStateData(
            data.Id,
            data.Action,
            data.Value,
            count,
            data.Position,
            data.Velocity,
            data.HasStuckMatrix,
            data.StuckPosition,
            data.StuckRotation,
            data.HasFlyTo,
            data.FlyTo,
            data.CollectorClientId);
    }
}

/// <summary>
/// Explosion replication module.
///
/// - Host → client (authority): after the host executes an explosion, the replica port raises
///   HostExplosionExecuted; this module sends an ExplosionEvent to the player clients whose
///   interest window covers the explosion. The client orders / dedups the event and then asks
///   the replica port to present it (IExplosionReplicaPort.Present). There is no fallback to a
///   broadcast to every player.
///
/// - Client → host (submission only): a client-side request is stamped with a sequence number
///   and sent to the host, which re-validates and executes it through
///   IExplosionReplicaPort.TryExecuteRequest and answers with an ExplosionResult. A rejected
///   request executes nothing; duplicates replay the recorded decision.
///
/// - Player damage: the host forwards damage to the hit player's client, which only presents it.
/// </summary>
public sealed class ExplosionSyncModule : IMultiplayerModule, IZalneRexMessageModule
{
    /// <summary>
    /// Tick logs the summary once at least this many milliseconds have passed since the last one.
    /// m_lastSummaryMs starts at 0, so the first summary appears once tick.Now reaches 10 seconds.
    /// </summary>
    private const int SummaryLogMs = 10000;
    /// <summary>
    /// Throttle window per LogProblem key: a key that logged at 1000 ms stays silent until 6000 ms.
    /// </summary>
    private const int ProblemLogMs = 5000;
    /// <summary>
    /// When the client's pending table already holds this many entries, the entry with the lowest
    /// sequence is evicted before a new one is added.
    /// </summary>
    private const int MaxPendingRequests = 32;
    /// <summary>
    /// ExpirePendingRequests drops any pending request whose age, measured against its SentMs,
    /// reaches this value.
    /// </summary>
    private const long RequestTimeoutMs = 5000;
    /// <summary>
    /// Appears only in the out-of-window log text; it is not passed to the broadcast call.
    /// </summary>
    private const int ExplosionPresentationRadiusMeters = 96;

    // Interest window margin in chunks around the explosion position.
    const int ExplosionWindowChunkMargin = 6;

    private readonly ModuleDescriptor m_descriptor;
    /// <summary>
    /// Source of host-side events and client-side requests, and the only path for executing,
    /// presenting and consuming items.
    /// </summary>
    private readonly IExplosionReplicaPort m_port;

    /// <summary>
    /// Each of these ports is fetched in Attach and stays null when the context lacks it. Every use
    /// checks for null first.
    /// </summary>
    private IModuleContext m_context;
    private ITransportPort m_transport;
    private ITransportControlPort m_control;
    private IPeerBroadcastPort m_broadcast;
    private IWindowBroadcastPort m_window;
    private IMessageRegistryPort m_messages;
    /// <summary>
    /// The delegates are stored so that Detach can unsubscribe the same instances it subscribed.
    /// </summary>
    private Action<int, string, string, bool> m_clientJoinedHandler;
    private Action<int, string> m_clientLeftHandler;
    /// <summary>
    /// Set only at the end of a successful Attach and cleared by Detach. While it is false, Tick
    /// does nothing.
    /// </summary>
    private bool m_attached;
    /// <summary>
    /// Connection state from the previous tick, used to detect the moment a connection comes up.
    /// </summary>
    private bool m_wasConnected;
    /// <summary>
    /// Pre-incremented before use, so the first request of a session gets sequence 1. It is reset
    /// to 0 on each new connection.
    /// </summary>
    private long m_nextRequestSequence;
    private long m_lastSummaryMs;

    // Host-side counters
    private long m_explosionsExecuted;
    private long m_explosionsSent;      // events with ≥1 window recipient
    private long m_explosionsSentPeers; // total recipients across all events
    /// <summary>
    /// Incremented in each of the three not-sent paths below, so it always equals their sum.
    /// </summary>
    private long m_explosionsWithoutRecipients;
    private long m_explosionsNoWindowPort;   // IWindowBroadcastPort missing → event NOT sent
    private long m_explosionsNoWindowPeers;  // no interested peer → event NOT sent
    private long m_explosionsOutOfWindow;    // interested peers but nothing enqueued → event NOT sent
    private long m_cosmeticSent;

    // Client-side counters
    private long m_eventsReceived;
    private long m_eventsApplied;
    private long m_eventsDeduped;
    private long m_eventsOutOfOrder;
    private long m_eventsMalformed;
    private long m_eventsRejected;
    private long m_cosmeticPresented;
    private long m_presentFailures;

    // Request-side counters
    private long m_requestsSubmitted;
    private long m_requestsSent;
    private long m_requestSendFailures;
    private long m_requestsReceived;
    private long m_requestsAccepted;
    private long m_requestsRejected;
    private long m_requestsDuplicate;
    private long m_resultsReceived;
    private long m_resultsAccepted;
    private long m_resultsRejected;
    private long m_resultsUnknown;
    private long m_resultSendFailures;
    private long m_requestTimeouts;
    private long m_itemConsumed;        // request accepted by host and item consumed on the client
    private long m_itemConsumeFailures; // host accepted but local consumption failed
    private long m_playerDamagesSent;
    private long m_playerDamagesReceived;
    private long m_playerDamagesPresented;
    private long m_playerDamageSendFailures;
    private long m_playerDamagesLocalHost;
    /// <summary>
    /// Limits the self-damage info log to the first occurrence. Nothing shown resets it, not even
    /// Detach.
    /// </summary>
    private bool m_loggedSelfDamage;

    /// <summary>
    /// Explosion events and player damage use separate orderer instances, so each stream is
    /// deduplicated and ordered independently.
    /// </summary>
    private readonly ExplosionEventOrderer m_eventOrderer = new(512);
    private readonly ExplosionEventOrderer m_damageOrderer = new(512);
    // Client side: requests awaiting the host's result
    private readonly Dictionary<long, PendingRequest> m_pendingRequests = new();
    // Host side: last accepted requestSeq per client (duplicate detection)
    private readonly Dictionary<int, long> m_lastRequestSequence = new();
    /// <summary>
    /// Host side: up to the eight most recent results per client, keyed by sequence, which are
    /// replayed when a client repeats a request.
    /// </summary>
    private readonly Dictionary<int, Dictionary<long, ExplosionResultData>> m_recentResults = new();
    /// <summary>
    /// Last warning time per problem key. Ordinal comparison keeps keys that differ only by case or
    /// culture distinct.
    /// </summary>
    private readonly Dictionary<string, long> m_lastProblemMs = new(StringComparer.Ordinal);

    public ExplosionSyncModule(IExplosionReplicaPort port)
    {
        // A null port is rejected at construction, so later code uses m_port without null checks.
        m_port = port ?? throw new ArgumentNullException(nameof(port));
        m_descriptor = new ModuleDescriptor(
            "explosion-sync",
            "爆炸同步（主机权威 / 客户端表现）")
        {
            RequiresCapabilities = new[] { "transport" },
            ProvidesCapabilities = new[] { "explosion.sync" },
            HotPluggable = true,
        };
    }

    public ModuleDescriptor Descriptor => m_descriptor;

    public string ModuleId => m_descriptor.Id;

    public string StatusLine()
    {
        return "explosion-sync: " + Summary() + " · " + m_port.Describe();
    }

    /// <summary>
    /// Transport and control ports are required: if either is missing, Attach returns before
    /// subscribing and m_attached stays false. Broadcast, window and message ports are optional and
    /// only produce warnings. m_context is assigned first so those early logs still reach
    /// diagnostics.
    /// </summary>
    public void Attach(IModuleContext context)
    {
        m_context = context;
        if (!context.TryGetPort(out m_transport) || m_transport == null)
        {
            Log("没有拿到传输端口（transport 能力缺失）→ 爆炸同步不启用");
            return;
        }

        if (!context.TryGetPort(out m_control) || m_control == null)
        {
            // 没有控制端口就不知道自己是主机还是客户端，爆炸同步不启用（不猜方向）。
            Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，爆炸同步不启用（不猜方向）");
            return;
        }

        if (!context.TryGetPort(out m_broadcast) || m_broadcast == null)
        {
            Log("警告：没有拿到广播端口（IPeerBroadcastPort）→ 主机无法校验爆炸请求的玩家端身份（ExplosionRequest 一律按 not-player-peer 拒绝）");
        }

        if (!context.TryGetPort(out m_window) || m_window == null)
        {
            // There is no global broadcast fallback: without the interest-window port every
            // explosion send is skipped (counted as explosionsNoWindowPort).
            LogProblem("no-window-port", "警告：没有拿到兴趣窗口广播端口（IWindowBroadcastPort）→ 爆炸表现无法按客户端兴趣窗口投递（每次发送计入 explosionsNoWindowPort，绝不退回发给全体玩家端）");
        }

        // Handlers are registered only when the message registry port exists. Without it, the
        // module still sends host events but receives nothing.
        if (context.TryGetPort(out m_messages) && m_messages != null)
        {
            m_messages.Registry.RegisterModule(this);
        }
        else
        {
            Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到爆炸事件 / 请求");
        }

        // Port and transport subscriptions are made only after every required port is present.
        // Detach reverses them.
        m_port.HostExplosionExecuted += OnHostExplosion;
        m_port.HostPlayerDamaged += OnHostPlayerDamaged;
        m_port.ClientRequestSubmitted += OnClientRequestSubmitted;
        m_clientJoinedHandler = HandleClientJoined;
        m_clientLeftHandler = HandleClientLeft;
        m_transport.ClientJoined += m_clientJoinedHandler;
        m_transport.ClientLeft += m_clientLeftHandler;
        m_attached = true;

        Log("爆炸同步模块就绪：主机 = 引擎执行后广播；客户端 = 排序 / 去重后只做表现（投掷 / 点燃引信走请求，拒绝不放本地爆炸）");
    }

    /// <summary>
    /// Drops any registrations already owned by ModuleId before adding the four handlers, so
    /// registering again does not stack them.
    /// </summary>
    public void Register(MessageRegistry registry)
    {
        if (registry == null)
        {
            throw new ArgumentNullException(nameof(registry));
        }

        registry.UnregisterOwner(ModuleId);
        registry.Register((ushort)MessageType.ExplosionEvent, ExplosionEvent.Parser, new DelegateMessageHandler<ExplosionEvent>(OnExplosionEvent), ModuleId);
        registry.Register((ushort)MessageType.ExplosionRequest, ExplosionRequest.Parser, new DelegateMessageHandler<ExplosionRequest>(OnExplosionRequest), ModuleId);
        registry.Register((ushort)MessageType.ExplosionResult, ExplosionResult.Parser, new DelegateMessageHandler<ExplosionResult>(OnExplosionResult), ModuleId);
        registry.Register((ushort)MessageType.PlayerDamaged, PlayerDamaged.Parser, new DelegateMessageHandler<PlayerDamaged>(OnPlayerDamaged), ModuleId);
    }

    /// <summary>
    /// The summary is captured before the tables are cleared and logged at the end. Counters are
    /// not reset, and the port fields other than m_messages stay assigned.
    /// </summary>
    public void Detach(ModuleDetachReason reason)
    {
        string summary = Summary();
        m_port.HostExplosionExecuted -= OnHostExplosion;
        m_port.HostPlayerDamaged -= OnHostPlayerDamaged;
        m_port.ClientRequestSubmitted -= OnClientRequestSubmitted;
        if (m_transport != null)
        {
            if (m_clientJoinedHandler != null) { m_transport.ClientJoined -= m_clientJoinedHandler; }
            if (m_clientLeftHandler != null) { m_transport.ClientLeft -= m_clientLeftHandler; }
        }

        if (m_messages != null)
        {
            // An exception from unregistering is swallowed so the remaining cleanup still runs.
            try
            {
                m_messages.Registry.UnregisterOwner(ModuleId);
            }
            catch (Exception)
            {
                // Detach must not fail because the module already accepted shutdown.
            }
            m_messages = null;
        }

        m_pendingRequests.Clear();
        m_lastRequestSequence.Clear();
        m_recentResults.Clear();
        // Orderers are reset so a later Attach does not reject new events against ticks or ids
        // from the old session.
        m_eventOrderer.Reset("detach");
        m_damageOrderer.Reset("detach");
        m_attached = false;

        Log("爆炸同步模块下线（" + reason + "）：" + summary);
    }

    public void Tick(in ModuleTickContext tick)
    {
        if (!m_attached)
        {
            return;
        }

        // The port is pumped on every attached tick, before the connection and timeout checks.
        m_port.Pump();

        bool connected = m_transport != null && m_transport.IsConnected;
        // Runs only when the connection goes from down to up, whether this end is host or client.
        // Sequences from an earlier session then cannot be mistaken for duplicates or matched to
        // stale results.
        if (connected && !m_wasConnected)
        {
            // New session on either side: client re-syncs ordering, host drops pending.
            m_eventOrderer.Reset("connect");
            m_damageOrderer.Reset("connect");
            m_pendingRequests.Clear();
            m_lastRequestSequence.Clear();
            m_recentResults.Clear();
            m_nextRequestSequence = 0;
            Log("explosion-sync: 连接已建立 → 事件闸门 / 请求表已重置（旧会话的序号不再复用）");
        }
        m_wasConnected = connected;

        // Seconds are converted to whole milliseconds: tick.Now = 12.3456 gives 12345.
        long nowMs = (long)(tick.Now * 1000.0);
        ExpirePendingRequests(nowMs);
        if (nowMs - m_lastSummaryMs >= SummaryLogMs)
        {
            m_lastSummaryMs = nowMs;
            Log(Summary() + " · " + m_port.Describe());
        }
    }

    // ------------------------------------------------------------- host: broadcast

    private void OnHostExplosion(ExplosionEventData explosion)
    {
        // Every executed explosion is counted, cosmetic ones included, before the window port is
        // checked. A cosmetic explosion that reaches nobody still counts in m_cosmeticSent.
        m_explosionsExecuted++;
        if (explosion.CosmeticOnly)
        {
            m_cosmeticSent++;
        }

        if (m_window == null)
        {
            // Window port missing → do NOT send anywhere; no broadcast fallback.
            m_explosionsWithoutRecipients++;
            m_explosionsNoWindowPort++;
            LogProblem("no-window-port", "主机执行了爆炸 " + explosion.Describe() + "，但没有兴趣窗口广播端口（IWindowBroadcastPort）→ 没有下发目标（计数 explosionsNoWindowPort；不退回全体广播）");
            return;
        }

        // The event is encoded once and the same bytes go to every window recipient.
        byte[] bytes = ExplosionEventCodec.Encode(in explosion).ToByteArray();
        // Returns how many peers the event was queued to. candidates reports how many peers had an
        // interest window, which separates the two failure cases below.
        int sent = m_window.BroadcastToPlayersAt(
            MessageType.ExplosionEvent,
            bytes,
            explosion.Position,
            ExplosionWindowChunkMargin,
            out int candidates);
        if (sent > 0)
        {
            m_explosionsSent++;
            m_explosionsSentPeers += sent;
            return;
        }

        // No peer accepted the payload — either no interested candidates or every
        // interested peer was rejected.
        m_explosionsWithoutRecipients++;
        // With candidates = 0 nobody had a window. With candidates = 3 and sent = 0, peers existed
        // but none was queued, so the event counts as out of window.
        if (candidates <= 0)
        {
            m_explosionsNoWindowPeers++;
            LogProblem("no-window-peers", "爆炸事件 " + explosion.Describe() + " 没有投递目标：此刻没有已上报兴趣窗口的在线玩家端（candidates=0）→ 计数 explosionsNoWindowPeers（不退回全体广播）");
            return;
        }

        m_explosionsOutOfWindow++;
        LogProblem("explosion-out-of-window", "爆炸事件 " + explosion.Describe() + " 有 " + candidates + " 个已上报兴趣窗口的端，但入队 0（窗口全部在 " + ExplosionPresentationRadiusMeters + " m 覆盖范围外，或连接背压拒绝入队）→ 计数 explosionsOutOfWindow（不退回全体广播）");
    }

    private void OnHostPlayerDamaged(PlayerDamageData damage)
    {
        // Client id 0 is the host's own player, which has no network recipient. This case is
        // counted separately from failures.
        if (damage.ClientId == 0)
        {
            // The host's own player has no network recipient; the engine presents it locally.
            m_playerDamagesLocalHost++;
            LogProblem("damage-local-host", "玩家受伤 clientId=0（主机本机玩家）→ 没有网络收件人（本机表现由引擎本地完成；计数 playerDamagesLocalHost，不是失败）");
            return;
        }

        if (m_transport == null)
        {
            m_playerDamageSendFailures++;
            LogProblem("damage-no-transport", $"玩家受伤事件 clientId={damage.ClientId} 无法投递：没有传输端口 → 计数 playerDamageSendFailures");
            return;
        }

        byte[] bytes = ExplosionEventCodec.EncodeDamage(in damage).ToByteArray();
        // The damage goes only to the hit player's client. A failed send is counted and dropped,
        // with no broadcast fallback.
        if (!m_transport.TrySendTo(damage.ClientId, MessageType.PlayerDamaged, bytes))
        {
            m_playerDamageSendFailures++;
            LogProblem("damage-send-failed", $"玩家受伤事件 clientId={damage.ClientId} name={damage.Name} damage={damage.Damage:F3} 定向发送失败（连接不可达 / 非玩家端 / 背压拒绝入队）→ 计数 playerDamageSendFailures（不退回全体广播）");
            return;
        }

        m_playerDamagesSent++;
    }

    // ------------------------------------------------------------- client: receive

    private void OnExplosionEvent(MessageContext context, ExplosionEvent message)
    {
        // Counted before any check, so received includes rejected, malformed, deduped and stale
        // events.
        m_eventsReceived++;
        // A missing control port counts as not hosting, so the event is handled as a client.
        if (m_control?.IsHosting ?? false)
        {
            m_eventsRejected++;
            LogProblem("event-on-host", $"主机收到了 ExplosionEvent（方向错误，clientId={context.ClientId}）→ 丢弃");
            return;
        }

        if (!ExplosionEventCodec.TryDecode(message, out ExplosionEventData explosion, out string error))
        {
            m_eventsMalformed++;
            LogProblem("event-malformed:" + error, $"ExplosionEvent 解码失败（{error}，clientId={context.ClientId}）→ 整条丢弃");
            return;
        }

        // Only the reason "duplicate" is counted as deduped. Any other rejection reason from the
        // orderer is counted as stale or out of order.
        if (!m_eventOrderer.TryAccept(in explosion, out string reason))
        {
            if (reason == "duplicate")
            {
                m_eventsDeduped++;
                LogProblem("event-duplicate", $"重复的 ExplosionEvent id={explosion.EventId} → 只播一次（deduped）");
                return;
            }

            m_eventsOutOfOrder++;
            LogProblem("event-stale", $"过期/越序的 ExplosionEvent {explosion.Describe()}（last tick={m_eventOrderer.LastTick} id={m_eventOrderer.LastEventId}）→ 丢弃");
            return;
        }

        // Applied and cosmetic-presented counters increase only after the port reports a
        // successful presentation.
        if (!m_port.Present(in explosion, out string failure))
        {
            m_presentFailures++;
            LogProblem("present-failed:" + failure, $"爆炸表现失败 {explosion.Describe()}（{failure}）→ 本次没有画面（明确计数，不静默）");
            return;
        }

        m_eventsApplied++;
        if (explosion.CosmeticOnly)
        {
            m_cosmeticPresented++;
        }
    }

    private void OnPlayerDamaged(MessageContext context, PlayerDamaged message)
    {
        // As with explosion events, this is counted before the role and decode checks.
        m_playerDamagesReceived++;
        if (m_control?.IsHosting ?? false)
        {
            LogProblem("damage-on-host", "主机收到了 PlayerDamaged（方向错误）→ 丢弃");
            return;
        }

        if (!ExplosionEventCodec.TryDecodeDamage(message, out PlayerDamageData damage, out string error))
        {
            LogProblem("damage-malformed:" + error, "PlayerDamaged 解码失败（" + error + "）→ 整条丢弃");
            return;
        }

        var orderer = m_damageOrderer;
        var orderEvent = new ExplosionEventData(damage.EventId, damage.ServerTick, damage.Position, 1, 0f, 0u, false, 0f, false);
        if (!orderer.TryAccept(in orderEvent, out string orderReject))
        {
            LogProblem("damage-order", "PlayerDamaged eventId=" + damage.EventId + " → " + orderReject);
            return;
        }

        if (!m_port.PresentPlayerDamage(in damage, out string failure))
        {
            LogProblem("damage-present-failed:" + failure, $"PlayerDamaged clientId={damage.ClientId} 表现失败（{failure}）");
            return;
        }

        m_playerDamagesPresented++;
        // Damage is presented whichever client it targets. Only damage to the local player
        // triggers the one-time info log.
        if (m_transport != null && damage.ClientId == m_transport.LocalClientId && !m_loggedSelfDamage)
        {
            m_loggedSelfDamage = true;
            Log("本机玩家收到主机爆炸伤害事件 clientId=" + damage.ClientId + " damage=" + damage.Damage.ToString("F3") + " healthAfter=" + damage.HealthAfter.ToString("F3") + " → 只做记录（血量同步是后续项；客户端绝不本地扣血）");
        }
    }

    // ------------------------------------------------------------- request plane

    /// <summary>
    /// A client-side action wants a network explosion. The client never explodes locally;
    /// the request is stamped with a sequence number, sent to the host and the host decides.
    /// </summary>
    private void OnClientRequestSubmitted(ExplosionRequestData request)
    {
        // The message layer is checked before the hosting check, so a host without it also counts
        // a send failure.
        if (m_messages == null)
        {
            m_requestSendFailures++;
            LogProblem("no-message-layer", "客户端要提交爆炸请求 " + request.Describe() + "，但没有消息层 → 请求没有发出（不本地放爆炸）");
            return;
        }

        // A host returns here without counting the request as submitted.
        if (m_control?.IsHosting ?? false)
        {
            return; // host never submits a request to itself
        }

        // The sequence is consumed even if the send fails below, so failed requests leave gaps in
        // the numbering.
        long sequence = ++m_nextRequestSequence;
        // Copies every request field but replaces the sequence with the one just stamped.
        var stamped = new ExplosionRequestData(
            sequence, request.Kind, request.Position, request.Direction,
            request.ItemValue, request.ActiveSlot, request.HasReach, request.Reach);
        m_requestsSubmitted++;

        // Evicts the lowest sequence, which is the oldest stamped: with sequences 5 to 36 pending,
        // 5 is removed. A later result for it is then counted as unknown.
        if (m_pendingRequests.Count >= MaxPendingRequests)
        {
            long oldest = long.MaxValue;
            foreach (var key in m_pendingRequests.Keys)
            {
                if (key < oldest) { oldest = key; }
            }

            if (oldest != long.MaxValue)
            {
                m_pendingRequests.Remove(oldest);
            }

            LogProblem("request-table-full", "爆炸请求表已满（" + MaxPendingRequests + "）→ 丢弃最旧的在途请求 seq=" + oldest);
        }

        // The send time comes from Time.RealTime in milliseconds, and ExpirePendingRequests
        // compares it against the tick time.
        m_pendingRequests[sequence] = new PendingRequest(stamped, (long)(Time.RealTime * 1000.0));

        // Client 0 is the host.
        if (!m_messages.Sender.Send(0, ExplosionEventCodec.EncodeRequest(in stamped)))
        {
            m_requestSendFailures++;
            m_pendingRequests.Remove(sequence);
            LogProblem("request-send-failed", "爆炸请求 " + stamped.Describe() + " 发送失败（通道不可用 / 未注册）→ 客户端不放本地爆炸");
            return;
        }

        m_requestsSent++;
    }

    private void OnExplosionResult(MessageContext context, ExplosionResult message)
    {
        m_resultsReceived++;
        if (m_control?.IsHosting ?? false)
        {
            LogProblem("result-on-host", "主机收到了 ExplosionResult（方向错误）→ 丢弃");
            return;
        }

        if (!ExplosionEventCodec.TryDecodeResult(message, out ExplosionResultData result, out string error))
        {
            LogProblem("result-malformed:" + error, "ExplosionResult 解码失败（" + error + "）→ 整条丢弃");
            return;
        }

        // A sequence that is not pending (expired, evicted, cleared on connect, or already
        // answered) is counted as unknown and ignored.
        if (!m_pendingRequests.TryGetValue(result.Sequence, out PendingRequest pending))
        {
            m_resultsUnknown++;
            LogProblem("result-unknown", "收到未知请求序号 " + result.Sequence + " 的 ExplosionResult（" + (result.Accepted ? "accepted" : "rejected: " + result.Reason) + "）→ 不应用");
            return;
        }

        // The entry is removed before the accepted check, so each sequence is applied at most
        // once. A replayed result for the same sequence lands in the unknown branch.
        m_pendingRequests.Remove(result.Sequence);
        if (!result.Accepted)
        {
            m_resultsRejected++;
            LogProblem("request-rejected:" + InteractionReachGate.ReasonCode(result.Reason), "主机拒绝了爆炸请求 seq=" + result.Sequence + "（" + pending.Request.Describe() + "）→ " + result.Reason + "；客户端不放本地爆炸");
            return;
        }

        m_resultsAccepted++;

        // Only after the host accepted is the local item consumed (once).
        var request = pending.Request;
        // The item is consumed only after the host accepted, using the copy of the request stored
        // when it was submitted.
        if (!m_port.TryConsumeRequestItem(in request, out string consumeFailure))
        {
            m_itemConsumeFailures++;
            LogProblem("item-consume-failed:" + consumeFailure, "主机接受了请求 seq=" + result.Sequence + "，但本机扣道具失败（" + consumeFailure + "）→ 道具可能未被扣除（明确计数）");
            return;
        }

        m_itemConsumed++;
    }

    /// <summary>
    /// Host side: a client submitted an explosion request. Only genuine player clients may
    /// request; the host re-validates and executes it through the replica port and answers the
    /// client with a recorded result either way. Strict reject = no execution.
    /// </summary>
    private void OnExplosionRequest(MessageContext context, ExplosionRequest message)
    {
        // Host side. Every rejection below sends a result back so the client can clear its pending
        // entry instead of waiting for the timeout.
        m_requestsReceived++;
        if (!(m_control?.IsHosting ?? false))
        {
            m_requestsRejected++;
            LogProblem("request-on-client", "客户端收到了 ExplosionRequest（方向错误）→ 丢弃");
            return;
        }

        // Peer identity: only genuine player clients may request explosions
        if (m_broadcast == null || !m_broadcast.IsPlayerClient(context.ClientId))
        {
            m_requestsRejected++;
            int peer = context.ClientId;
            var reject = new ExplosionResultData(message.Sequence, false, "not-player-peer", Vector3.Zero);
            SendResult(peer, in reject);
            LogProblem("request-not-player", "拒绝非玩家端 clientId=" + context.ClientId + " 的爆炸请求 seq=" + message.Sequence + "（not-player-peer）");
            return;
        }

        // A request that fails to decode is rejected and not recorded, so the client can reuse its
        // sequence.
        if (!ExplosionEventCodec.TryDecodeRequest(message, out ExplosionRequestData request, out string error))
        {
            m_requestsRejected++;
            int peer = context.ClientId;
            var reject = new ExplosionResultData(message.Sequence, false, "malformed:" + error, Vector3.Zero);
            SendResult(peer, in reject);
            LogProblem("request-malformed:" + error, "爆炸请求解码失败（" + error + "，clientId=" + context.ClientId + "）→ 拒绝");
            return;
        }

        // Duplicate / replay: same sequence from same client → replay the recorded decision,
        // never execute a second time
        if (m_lastRequestSequence.TryGetValue(context.ClientId, out long lastSeq)
            && request.Sequence <= lastSeq)
        {
            m_requestsDuplicate++;
            if (m_recentResults.TryGetValue(context.ClientId, out var byClient)
                && byClient.TryGetValue(request.Sequence, out var prior))
            {
                SendResult(context.ClientId, in prior);
            }
            else
            {
                int peer = context.ClientId;
                var duplicate = new ExplosionResultData(request.Sequence, false, "duplicate", Vector3.Zero);
                SendResult(peer, in duplicate);
            }

            LogProblem("request-duplicate", "重复的爆炸请求 clientId=" + context.ClientId + " seq=" + request.Sequence + "（上次 " + lastSeq + "）→ 回放上次裁决，不重复执行");
            return;
        }

        // The sequence is recorded before execution, so even a rejected or throwing request cannot
        // be retried under the same number.
        m_lastRequestSequence[context.ClientId] = request.Sequence;

        bool accepted;
        Vector3 resultPosition;
        string rejectReason;
        // An exception from the port becomes an ordinary rejection whose reason includes the
        // exception type name.
        try
        {
            accepted = m_port.TryExecuteRequest(context.ClientId, in request, out resultPosition, out rejectReason);
        }
        catch (Exception executeError)
        {
            // Execution failure must not escape into the host transport.
            resultPosition = Vector3.Zero;
            accepted = false;
            rejectReason = "execution-exception:" + executeError.GetType().Name;
            LogProblem("request-execute-exception:" + executeError.GetType().Name,
                "主机执行爆炸请求 clientId=" + context.ClientId + " " + request.Describe() + " 异常："
                + executeError.GetType().Name + " " + executeError.Message);
        }

        // Rejections are remembered as well, so a repeat of this sequence replays the same
        // rejection.
        if (!accepted)
        {
            m_requestsRejected++;
            var reject = new ExplosionResultData(request.Sequence, false, rejectReason, Vector3.Zero);
            RememberResult(context.ClientId, in reject);
            SendResult(context.ClientId, in reject);
            LogProblem("request-rejected:" + InteractionReachGate.ReasonCode(rejectReason),
                "拒绝爆炸请求 clientId=" + context.ClientId + " " + request.Describe() + " → " + rejectReason);
            return;
        }

        m_requestsAccepted++;
        // The position from the port's execution is returned only for accepted results; rejections
        // carry Vector3.Zero.
        var accept = new ExplosionResultData(request.Sequence, true, string.Empty, resultPosition);
        RememberResult(context.ClientId, in accept);
        SendResult(context.ClientId, in accept);
    }

    /// <summary>
    /// Stores the result under its sequence, then trims the client's map back to eight entries by
    /// removing the lowest sequence. For example, with sequences 1 to 9 stored, 1 is dropped.
    /// </summary>
    private void RememberResult(int clientId, in ExplosionResultData result)
    {
        if (!m_recentResults.TryGetValue(clientId, out var byClient))
        {
            byClient = new Dictionary<long, ExplosionResultData>();
            m_recentResults[clientId] = byClient;
        }

        byClient[result.Sequence] = result;
        if (byClient.Count <= 8)
        {
            return;
        }

        long oldest = long.MaxValue;
        foreach (var key in byClient.Keys)
        {
            if (key < oldest) { oldest = key; }
        }

        if (oldest != long.MaxValue)
        {
            byClient.Remove(oldest);
        }
    }

    /// <summary>
    /// Failures are only counted and logged. The client's pending entry then ends by timeout.
    /// </summary>
    private void SendResult(int clientId, in ExplosionResultData result)
    {
        if (m_messages == null)
        {
            m_resultSendFailures++;
            LogProblem("no-message-layer-result", "无法发送爆炸回执 seq=" + result.Sequence + "（没有消息层）");
            return;
        }

        if (!m_messages.Sender.Send(clientId, ExplosionEventCodec.EncodeResult(in result)))
        {
            m_resultSendFailures++;
            LogProblem("result-send-failed", "爆炸回执 seq=" + result.Sequence + " 发送失败（clientId=" + clientId + "）→ 客户端会按超时处理");
        }
    }

    /// <summary>
    /// Clears per-client repeat state on join or rejoin. A client's sequences start again at 1
    /// after its connection resets, so old values would otherwise reject them.
    /// </summary>
    private void HandleClientJoined(int clientId, string name, string identity, bool rejoin)
    {
        m_lastRequestSequence.Remove(clientId);
        m_recentResults.Remove(clientId);
    }

    private void HandleClientLeft(int clientId, string reason)
    {
        m_lastRequestSequence.Remove(clientId);
        m_recentResults.Remove(clientId);
    }

    /// <summary>
    /// Expired keys are collected first and removed afterwards, because the dictionary cannot
    /// change while it is being enumerated. For example, SentMs = 1000 and nowMs = 6000 gives an
    /// age of 5000, which reaches the timeout.
    /// </summary>
    private void ExpirePendingRequests(long nowMs)
    {
        if (m_pendingRequests.Count == 0)
        {
            return;
        }

        List<long> expired = null;
        foreach (var pair in m_pendingRequests)
        {
            if (nowMs - pair.Value.SentMs >= RequestTimeoutMs)
            {
                expired ??= new List<long>();
                expired.Add(pair.Key);
            }
        }

        if (expired == null)
        {
            return;
        }

        for (int i = 0; i < expired.Count; i++)
        {
            m_pendingRequests.Remove(expired[i]);
            m_requestTimeouts++;
            LogProblem("request-timeout", "爆炸请求 seq=" + expired[i] + " 超过 " + RequestTimeoutMs + " ms 没有回执 → 放弃（客户端不放本地爆炸）");
        }
    }

    /// <summary>
    /// Messages are dropped while m_context is null, that is, before Attach.
    /// </summary>
    private void Log(string message)
    {
        m_context?.Diagnostics.Info(ModuleId, message);
    }

    /// <summary>
    /// Throttles warnings per key. A suppressed call does not move the timestamp. Callers append
    /// error or failure text to some keys, so each distinct reason gets its own throttle.
    /// </summary>
    private void LogProblem(string key, string message)
    {
        long nowMs = (long)(Time.RealTime * 1000.0);
        if (m_lastProblemMs.TryGetValue(key, out long lastMs) && nowMs - lastMs < ProblemLogMs)
        {
            return;
        }

        m_lastProblemMs[key] = nowMs;
        m_context?.Diagnostics.Warn(ModuleId, message);
    }

    /// <summary>
    /// The results field is printed as received/accepted/rejected.
    /// </summary>
    private string Summary()
    {
        return "host executed=" + m_explosionsExecuted
            + " eventsSent=" + m_explosionsSent
            + "/peers=" + m_explosionsSentPeers
            + " noRecipients=" + m_explosionsWithoutRecipients
            + " noWindowPort=" + m_explosionsNoWindowPort
            + " noWindowPeers=" + m_explosionsNoWindowPeers
            + " outOfWindow=" + m_explosionsOutOfWindow
            + " cosmetic=" + m_cosmeticSent
            + " · client recv=" + m_eventsReceived
            + " applied=" + m_eventsApplied
            + " deduped=" + m_eventsDeduped
            + " stale=" + m_eventsOutOfOrder
            + " malformed=" + m_eventsMalformed
            + " rejected=" + m_eventsRejected
            + " cosmeticPresented=" + m_cosmeticPresented
            + " presentFailed=" + m_presentFailures
            + " · requests submitted=" + m_requestsSubmitted
            + " sent=" + m_requestsSent
            + " sendFailed=" + m_requestSendFailures
            + " received=" + m_requestsReceived
            + " accepted=" + m_requestsAccepted
            + " rejected=" + m_requestsRejected
            + " duplicate=" + m_requestsDuplicate
            + " timeouts=" + m_requestTimeouts
            + " results=" + m_resultsReceived + "/" + m_resultsAccepted + "/" + m_resultsRejected
            + " unknown=" + m_resultsUnknown
            + " itemConsumed=" + m_itemConsumed
            + " itemFailed=" + m_itemConsumeFailures
            + " · damage sent=" + m_playerDamagesSent
            + " sendFailed=" + m_playerDamageSendFailures
            + " localHost=" + m_playerDamagesLocalHost
            + " recv=" + m_playerDamagesReceived
            + " presented=" + m_playerDamagesPresented;
    }

    /// <summary>
    /// The explicit interface method forwards to the public Tick so both entry points share the
    /// same logic.
    /// </summary>
    void IMultiplayerModule.Tick(in ModuleTickContext tick)
    {
        Tick(in tick);
    }

    /// <summary>
    /// A pending client request: the stamped copy used for item consumption and the real-time send
    /// stamp used for expiry.
    /// </summary>
    private readonly struct PendingRequest
    {
        public PendingRequest(in ExplosionRequestData request, long sentMs)
        {
            Request = request;
            SentMs = sentMs;
        }

        public ExplosionRequestData Request { get; }

        public long SentMs { get; }
    }
}
