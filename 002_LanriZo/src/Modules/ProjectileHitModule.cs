/*
 * Relays projectile hits from the host to connected clients, and presents received hits on
 * clients. On the host, the port raises HostProjectileHit; the hit is encoded once and the same
 * bytes go only to clients whose interest window covers the hit. On a client, the
 * registry-delivered message is decoded, gated by the orderer and handed to the port. Attach must
 * succeed before Tick does anything. Tick then pumps the port, resets the orderer on each new
 * connection and switches host capture on or off. Every drop path bumps a counter that Summary
 * reports.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Net;
using MP = LanriZo.Protocol.MessageType;
using PE = LanriZo.Protocol.Entities;

namespace LanriZo.Modules;

// 投射物命中伤害数字通道（proto `ProjectileHitEvent`，消息类型 111）。
//
// 主机：本地投射物命中上报后编码一次，再把同一份字节只发给兴趣窗口覆盖
// 命中点的玩家端连接（主机本地已自行生成伤害数字）。
//
// 客户端：收到事件后解码 → 排序去重 → 交给端口表现伤害数字。
//
// 方向错位防线：主机收到 proto 事件 = 错误（客户端绝不广播）；客户端副本
// 上报本地命中 = 错误。都明确计数，不静默。
public sealed class ProjectileHitModule : IMultiplayerModule, IZalneRexMessageModule
{
    /// <summary>
    /// Both intervals are in milliseconds: SummaryLogMs spaces Tick's periodic summary, and
    /// ProblemLogMs throttles repeated warnings per key in LogProblem.
    /// </summary>
    private const int SummaryLogMs = 10000;
    private const int ProblemLogMs = 10000;
    private readonly ModuleDescriptor m_descriptor;
    private readonly IProjectileHitPort m_port;
    private readonly IClientInterestWindowPort m_interest;
    private IModuleContext? m_context;
    private ITransportPort? m_transport;
    private ITransportControlPort? m_control;
    private IMessageRegistryPort? m_messages;
    /// <summary>
    /// Set only when Attach obtained both the transport and control ports; Tick returns immediately
    /// while this is false.
    /// </summary>
    private bool m_attached;
    /// <summary>
    /// Holds the previous tick's connection state, so a false-to-true edge is seen exactly once per
    /// new connection.
    /// </summary>
    private bool m_wasConnected;
    private long m_lastSummaryMs;
    // —— 主机侧：自身命中中继计数
    private long m_hostHits;            // 收到的本地命中上报总数
    private long m_hostRejected;        // 非主机模式下的本地上报 → 丢弃
    private long m_encoded;             // 编码成功数
    private long m_encodeFailures;      // 编码失败
    private long m_relayed;             // 至少发给一个玩家端的命中事件
    private long m_relayPeers;          // 逐玩家端 send 成功计数
    private long m_skippedNoWindow;     // 目标玩家未上报兴趣窗口 → 不发（显式计数；有问题才打日志）
    private long m_skippedOutsideWindow;// 命中点在目标玩家兴趣窗口外 → 不发（正常路径，不记异常日志）
    private long m_noRecipients;        // 本次没有任何玩家端连接
    private long m_sendFailures;        // 单玩家端 send 失败
    private long m_received;            // 收到 proto 事件总数
    private long m_malformed;           // 事件解码失败
    private long m_rejected;            // 主机收到事件（方向错误）→ 丢弃
    private long m_duplicates;          // 其中重复的重传
    private long m_outOfOrder;          // 过期 / 越序
    private long m_presentFailures;     // 收到、判定通过、但伤害数字挂载失败
    private long m_presented;           // 本端成功建的伤害数字
    private readonly ProjectileHitOrderer m_orderer = new(256);
    /// <summary>
    /// Last warning time per problem key, in milliseconds of Engine.Time.RealTime. Keys such as
    /// send:&lt;id&gt; make the throttle apply per client.
    /// </summary>
    private readonly Dictionary<string, long> m_lastProblemMs = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Connected client ids, with ids of zero or less kept out; the set makes a rejoin of the same
    /// id a no-op.
    /// </summary>
    private readonly HashSet<int> m_clients = new();
    /// <summary>
    /// Sorted scratch copy of m_clients, rebuilt for each hit so the send loop walks a stable
    /// ascending order.
    /// </summary>
    private readonly List<int> m_clientList = new();

    public ProjectileHitModule(IProjectileHitPort port, IClientInterestWindowPort interest)
    {
        m_port = port ?? throw new ArgumentNullException(nameof(port));
        m_interest = interest ?? throw new ArgumentNullException(nameof(interest));
        m_descriptor = new ModuleDescriptor("projectile-hit", "投射物命中伤害数字（主机按兴趣窗口中继 / 客户端只飘字）")
        {
            RequiresCapabilities = new[] { "transport" },
            ProvidesCapabilities = new[] { "effects.projectile-hit" },
            HotPluggable = true
        };
    }

    public ModuleDescriptor Descriptor => m_descriptor;
    public string ModuleId => m_descriptor.Id;

    public string StatusLine() => "projectile-hit: " + Summary() + " · " + m_port.Describe();

    public void Attach(IModuleContext context)
    {
        m_context = context;
        // A missing transport or control port returns before any event subscription, so m_attached
        // stays false and the module stays inert.
        if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport is null)
        {
            Log("没有拿到传输端口（transport 能力缺失）→ 投射物命中反馈不启用");
            return;
        }
        if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control is null)
        {
            // 不猜方向：拿不到 IsHosting 就不启用。
            Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，投射物命中反馈不启用（不猜方向）");
            return;
        }
        // The registry is optional: without it the host relay still works, but OnProjectileHit is
        // never called.
        if (context.TryGetPort<IMessageRegistryPort>(out m_messages) && m_messages is not null)
        {
            m_messages.Registry.RegisterModule(this);
        }
        else
        {
            Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到 ProjectileHitEvent");
        }
        m_transport.ClientJoined += OnClientJoined;
        m_transport.ClientLeft += OnClientLeft;
        m_port.HostProjectileHit += OnHostProjectileHit;
        m_attached = true;
        Log("投射物命中反馈模块就绪：主机 = 命中后只发给兴趣窗口覆盖命中点的玩家端；客户端 = 解码 / 排序去重 / 可见范围与区块载入双重过滤后建伤害数字");
    }

    public void Register(MessageRegistry registry)
    {
        if (registry is null)
        {
            throw new ArgumentNullException(nameof(registry));
        }
        // Clearing this owner's entries first means repeated Register calls replace the handler
        // instead of adding another.
        registry.UnregisterOwner(ModuleId);
        registry.Register<PE.ProjectileHitEvent>(
            (ushort)MP.ProjectileHitEvent,
            PE.ProjectileHitEvent.Parser,
            new DelegateMessageHandler<PE.ProjectileHitEvent>(OnProjectileHit),
            ModuleId);
    }

    public void Detach(ModuleDetachReason reason)
    {
        // The summary is taken before state is cleared. The counters themselves are not reset, so
        // a later attach keeps adding to them.
        string summary = Summary();
        m_port.HostProjectileHit -= OnHostProjectileHit;
        // Turned off explicitly because Tick, which normally sets it, stops doing work once
        // m_attached is false.
        m_port.WantHostCapture = false;
        if (m_transport is not null)
        {
            m_transport.ClientJoined -= OnClientJoined;
            m_transport.ClientLeft -= OnClientLeft;
        }
        if (m_messages is not null)
        {
            // Unregister errors are swallowed so teardown still clears the local state below.
            try { m_messages.Registry.UnregisterOwner(ModuleId); }
            catch (Exception) { }
            m_messages = null;
        }
        m_orderer.Reset();
        m_clients.Clear();
        m_clientList.Clear();
        m_lastProblemMs.Clear();
        m_attached = false;
        Log("投射物命中反馈模块下线（" + reason.ToString() + "）：" + summary);
    }

    public void Tick(in ModuleTickContext tick)
    {
        if (!m_attached)
        {
            return;
        }
        m_port.Pump();
        bool connected = m_transport is not null && m_transport.IsConnected;
        if (connected && !m_wasConnected)
        {
            // 新会话 → 事件闸门重置：旧会话学到的 last tick / id 不得闸住
            // 本会话重新从 1 开始的事件。
            m_orderer.Reset();
            Log("projectile-hit: 连接已建立 → 事件闸门已重置（旧会话的 event_id 不再复用）");
        }
        m_wasConnected = connected;
        // 要不要挂投射物命中采集钩子：
        // 条件 = 已连接 ∧ 主机模式 ∧ ≥1 玩家端已连接。
        m_port.WantHostCapture = connected && (m_control?.IsHosting ?? false)
            && m_clients.Count > 0;
        // tick.Now is scaled to milliseconds, so 12.5 becomes 12500. Because m_lastSummaryMs
        // starts at 0, the first summary appears once now reaches 10000.
        long now = (long)(tick.Now * 1000.0);
        if (now - m_lastSummaryMs >= SummaryLogMs)
        {
            m_lastSummaryMs = now;
            Log(Summary() + " · " + m_port.Describe());
        }
    }

    private void OnHostProjectileHit(ProjectileHitData data)
    {
        // 主机本地已生成伤害数字；这里只负责按兴趣窗口下发给玩家端。
        m_hostHits++;
        // Hosting being false, or the control port being unknown, marks this as a client replica.
        // The hit is then counted in both m_hostHits and m_hostRejected.
        if (m_control?.IsHosting != true)
        {
            m_hostRejected++;
            LogProblem("host-on-client", "客户端副本上报了投射物命中（" + data.Describe() + "）→ 丢弃（客户端绝不广播）");
            return;
        }
        // With no connected clients, no encoding work is done at all and only m_noRecipients
        // rises.
        if (m_clients.Count == 0)
        {
            m_noRecipients++;
            return;
        }
        if (!ProjectileHitCodec.TryEncode(in data, out PE.ProjectileHitEvent evt, out string encodeReason))
        {
            m_encodeFailures++;
            LogProblem("encode", "投射物命中 " + data.Describe() + " 编码失败（" + encodeReason + "）→ 本条不下发（不会静默）");
            return;
        }
        m_encoded++;
        // 同一份编码帧对每个目标都相同；每玩家端只判「命中点是否在其兴趣窗口内」。
        byte[] payload = evt.ToByteArray();
        RebuildClientList();
        int recipients = 0;
        for (int i = 0; i < m_clientList.Count; i++)
        {
            int id = m_clientList[i];
            // Each client lands in exactly one outcome: no window, outside window, send failure or
            // sent. Example: with clients 2, 5 and 7, where 2 has no window, 5 is out of range and
            // 7 sends, noWindow, outsideWindow and relayPeers each rise by 1, and relayed rises by
            // 1.
            if (!m_interest.TryGetClientRange(id, out int centerChunkX, out int centerChunkZ, out int radiusChunks))
            {
                m_skippedNoWindow++;
                LogProblem("no-window:" + id, "玩家端 clientId=" + id + " 还没上报兴趣窗口 → 命中 " + data.Describe() + " 不发给它（累计 projectileHitNoWindow=" + m_skippedNoWindow + "）");
                continue;
            }
            if (!ProjectileHitViewPolicy.IsCellInInterestWindow(data.Position, centerChunkX, centerChunkZ, radiusChunks))
            {
                m_skippedOutsideWindow++;
                continue;
            }
            if (!m_transport!.TrySendTo(id, MP.ProjectileHitEvent, payload))
            {
                m_sendFailures++;
                LogProblem("send:" + id, "投射物命中 " + data.Describe() + " 发给 clientId=" + id + " 失败（连接不可达 / 背压失败）");
                continue;
            }
            recipients++;
        }
        // relayed counts hits delivered to at least one client, while relayPeers counts per-client
        // deliveries, so relayPeers is never below relayed.
        if (recipients > 0)
        {
            m_relayed++;
            m_relayPeers += recipients;
        }
    }

    private void OnProjectileHit(MessageContext context, PE.ProjectileHitEvent message)
    {
        m_received++;
        // An unknown control port is treated as the client side here, so the message goes on to
        // decoding.
        if (m_control?.IsHosting ?? false)
        {
            m_rejected++;
            // 主机永远不该收到 proto 事件（投射物命中只由主机产生并逐玩家端
            // 下发）。收到了 = 中继侧 bug 或伪造 → 拒绝 + 记错。
            LogProblem("event-on-host", "主机收到了 ProjectileHitEvent（方向错误，clientId=" + context.ClientId + "）→ 丢弃");
            return;
        }
        if (!ProjectileHitCodec.TryDecode(message, out ProjectileHitData decoded, out string decodeReason))
        {
            m_malformed++;
            LogProblem("event-malformed", "ProjectileHitEvent 解码失败（" + decodeReason + "，clientId=" + context.ClientId + "）→ 整条丢弃");
            return;
        }
        // The orderer decides acceptance. Only the reason "duplicate" is split out; every other
        // rejection reason is counted as stale or out of order.
        if (!m_orderer.TryAccept(in decoded, out string reason))
        {
            if (reason == "duplicate")
            {
                m_duplicates++;
                LogProblem("event-duplicate", "重复的 ProjectileHitEvent " + decoded.Describe() + " → 只表现一次（deduped）");
                return;
            }
            m_outOfOrder++;
            LogProblem("event-stale", "过期/越序的 ProjectileHitEvent " + decoded.Describe() + "（last tick=" + m_orderer.LastTick + " id=" + m_orderer.LastEventId + "）→ 丢弃");
            return;
        }
        // Reached only for decoded, accepted events, so a Present failure is counted apart from
        // decode and ordering drops.
        if (!m_port.Present(in decoded, out string presentReason))
        {
            m_presentFailures++;
            LogProblem("event-present-failed", "投射物命中表现失败 " + decoded.Describe() + "（" + presentReason + "）→ 本条没有伤害数字（明确计数，不静默）");
            return;
        }
        m_presented++;
    }

    private void OnClientJoined(int clientId, string name, string identity, bool rejoin)
    {
        // Non-positive ids are ignored, matching the id > 0 filter in RebuildClientList.
        if (clientId <= 0)
        {
            return;
        }
        m_clients.Add(clientId);
    }

    private void OnClientLeft(int clientId, string reason)
    {
        m_clients.Remove(clientId);
        // Removing the id from the snapshot too keeps a departed client out of it until the next
        // rebuild.
        m_clientList.Remove(clientId);
    }

    // 复用 m_clientList 做按 clientId 升序快照（不在每次发射时分配）：
    // 清空 → 逐个加入 → 排序。
    private void RebuildClientList()
    {
        m_clientList.Clear();
        foreach (int id in m_clients)
        {
            if (id > 0)
            {
                m_clientList.Add(id);
            }
        }
        // Ascending order makes the send order, and the order of per-client warnings, the same for
        // every hit.
        m_clientList.Sort();
    }

    private void Log(string message) => m_context?.Diagnostics.Info(ModuleId, message);
    private void LogProblem(string key, string message)
    {
        // Uses Engine.Time.RealTime rather than the tick clock, scaled to milliseconds. Example: a
        // key warned at 5000 is suppressed at 12000 and logged again at 15000. Callers bump their
        // counters whether or not the warning is suppressed.
        long now = (long)(global::Engine.Time.RealTime * 1000.0);
        if (m_lastProblemMs.TryGetValue(key, out long last) && now - last < ProblemLogMs)
        {
            return;
        }
        m_lastProblemMs[key] = now;
        m_context?.Diagnostics.Warn(ModuleId, message);
    }
    /// <summary>
    /// Host relay counters come before the · separator, and client receive counters come after it.
    /// </summary>
    private string Summary() =>
        "hitRelayed=" + m_relayed + " relayPeers=" + m_relayPeers + " hostHits=" + m_hostHits + " hostRejected=" + m_hostRejected +
        " noWindow=" + m_skippedNoWindow + " outsideWindow=" + m_skippedOutsideWindow + " noRecipients=" + m_noRecipients +
        " sendFailed=" + m_sendFailures + " encodeFailed=" + m_encodeFailures +
        " · hitRecv=" + m_received + " presented=" + m_presented + " malformed=" + m_malformed + " rejected=" + m_rejected +
        " duplicate=" + m_duplicates + " stale=" + m_outOfOrder + " presentFailed=" + m_presentFailures;

    /// <summary>
    /// The explicit interface implementation forwards to the public Tick, so both call paths run
    /// the same per-tick logic.
    /// </summary>
    void IMultiplayerModule.Tick(in ModuleTickContext tick) => Tick(in tick);
}
