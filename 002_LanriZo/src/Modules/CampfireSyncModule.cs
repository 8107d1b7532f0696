/*
 * Relays campfire burn-out sounds from the host to clients. On the host, the effect port's
 * HostCampfireExtinguished event is handled only while hosting. The event is encoded and queued
 * only to peers whose interest window contains the burned cell's center. On a client, inbound
 * events registered through the message registry are decoded, passed through the orderer and then
 * the rate limiter, and finally handed to the port's Present. Attach must resolve its ports before
 * Tick or the event hook do anything. Counters from both sides feed Summary, which Tick logs every
 * 10 s and StatusLine reports.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using SuAPICore;
using LanriZo.Net;
using LanriZo.Protocol;

namespace LanriZo.Modules;

/// <summary>
/// 模块：effects.campfire —— 营火熄灭的火声同步。
///
/// 仅主机：Pump 出营火烧尽事件（CampfireExtinguishData），编码为 CampfireExtinguishEvent，
/// 按兴趣窗口只下发给加载了该格中心的远端端，绝不全体广播。
/// 客户端：解码 → 排序 / 去重 → 限速（200 ms 每条）→ 只播放 Audio/Sizzles 火声。
/// </summary>
public sealed class CampfireSyncModule : IMultiplayerModule, IZalneRexMessageModule
{
    /// <summary>
    /// Interval between the periodic summary logs in Tick.
    /// </summary>
    private const int SummaryLogMs = 10_000;
    /// <summary>
    /// Minimum gap between two warnings that share the same problem key.
    /// </summary>
    private const int ProblemLogMs = 10_000;

    private readonly ModuleDescriptor m_descriptor;
    private readonly ICampfireEffectPort m_port;
    private IModuleContext? m_context;
    private ITransportPort? m_transport;
    private ITransportControlPort? m_control;
    private IWindowBroadcastPort? m_window;
    private IMessageRegistryPort? m_messages;
    private bool m_attached;
    private bool m_wasConnected;
    private long m_lastSummaryMs;

    // 主机侧
    private long m_hostEvents;
    private long m_hostRejected;
    private long m_hostIdle;
    private long m_relayed;
    private long m_relayPeers;
    private long m_sendFailures;
    private long m_encodeFailures;
    private long m_noWindowClients;
    private long m_outOfRange;

    // 客户端侧
    private readonly CampfireExtinguishOrderer m_orderer = new(256);
    private readonly CampfireExtinguishRateLimiter m_rateLimiter = new(200);
    private long m_received;
    private long m_malformed;
    private long m_rejected;
    private long m_duplicates;
    private long m_outOfOrder;
    private long m_rateSkipped;
    private long m_presentFailures;
    private long m_presented;

    /// <summary>
    /// Last warning time per key; keys that embed a failure reason are throttled separately for
    /// each reason.
    /// </summary>
    private readonly Dictionary<string, long> m_lastProblemMs = new(StringComparer.Ordinal);

    public CampfireSyncModule(ICampfireEffectPort port)
    {
        m_port = port ?? throw new ArgumentNullException(nameof(port));
        m_descriptor = new ModuleDescriptor("campfire-sync", $"营火熄灭火声同步（主机权威 / 客户端表现）")
        {
            RequiresCapabilities = new[] { "transport" },
            ProvidesCapabilities = new[] { "effects.campfire" },
            HotPluggable = true,
        };
    }

    public ModuleDescriptor Descriptor => m_descriptor;
    public string ModuleId => m_descriptor.Id;

    public string StatusLine()
    {
        return $"campfire: {Summary()} · {m_port.Describe()}";
    }

    public void Attach(IModuleContext context)
    {
        m_context = context;
        // Each early return below leaves m_attached false and the host event unhooked, so Tick and
        // the host path stay inert.
        if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
        {
            Log($"没有拿到传输端口（transport 能力缺失）→ 营火熄灭火声同步不启用");
            return;
        }

        if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control == null)
        {
            Log($"警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，营火熄灭火声同步不启用（不猜方向）");
            return;
        }

        // A missing window port does not abort Attach: the host still hooks events, but every one
        // is then counted in m_sendFailures.
        if (!context.TryGetPort<IWindowBroadcastPort>(out m_window) || m_window == null)
        {
            LogProblem("no-window-port", $"警告：没有拿到兴趣窗口投递端口（IWindowBroadcastPort）→ 主机无法把营火烧尽事件按窗口下发给客户端（发送一律计失败，绝不回退全体广播）");
        }

        if (context.TryGetPort<IMessageRegistryPort>(out m_messages) && m_messages != null)
        {
            m_messages.Registry.RegisterModule(this);
        }
        else
        {
            Log($"警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到营火烧尽事件");
        }

        // Subscribing only after the required ports resolve means the host handler can rely on
        // m_control being set.
        m_port.HostCampfireExtinguished += OnHostCampfireExtinguished;
        m_attached = true;
        Log($"营火熄灭火声同步模块就绪：主机 = 营火烧尽后按兴趣窗口投递（只有加载了该格的端才收到）；客户端 = 解码 / 排序去重 / 限速后只播 Audio/Sizzles（200 ms 限速）");
    }

    public void Register(MessageRegistry registry)
    {
        if (registry == null)
        {
            throw new ArgumentNullException(nameof(registry));
        }

        // Entries owned by this module id are dropped first, so a repeated Register replaces its
        // handler rather than adding a second one.
        registry.UnregisterOwner(ModuleId);
        registry.Register(
            (int)MessageType.CampfireExtinguishEvent,
            LanriZo.Protocol.Effects.CampfireExtinguishEvent.Parser,
            new DelegateMessageHandler<LanriZo.Protocol.Effects.CampfireExtinguishEvent>(OnCampfireExtinguish),
            ModuleId);
    }

    public void Detach(ModuleDetachReason reason)
    {
        // Counters are not reset here, so a later Attach keeps accumulating from these totals.
        var summary = Summary();
        m_port.HostCampfireExtinguished -= OnHostCampfireExtinguished;
        if (m_messages != null)
        {
            // Exceptions are swallowed so the rest of the teardown always runs.
            try { m_messages.Registry.UnregisterOwner(ModuleId); } catch (Exception) { }
            m_messages = null;
        }

        m_orderer.Reset();
        m_rateLimiter.Reset();
        m_lastProblemMs.Clear();
        m_attached = false;
        Log($"营火熄灭火声同步模块下线（{reason}）：{summary}");
    }

    public void Tick(in ModuleTickContext tick)
    {
        if (!m_attached)
        {
            return;
        }

        // Per the class summary, Pump is what emits burn-out events, so OnHostCampfireExtinguished
        // runs inside this call.
        m_port.Pump();
        var connected = m_transport != null && m_transport.IsConnected;
        // Only a false-to-true edge resets the gates; since m_wasConnected starts false, the first
        // connected tick after Attach also resets them.
        if (connected && !m_wasConnected)
        {
            // 客户端在一次新连接成立时丢弃旧会话的闸门 / 限速状态（event_id 不跨会话复用）
            m_orderer.Reset();
            m_rateLimiter.Reset();
            Log($"营火熄灭火声：连接已建立 → 事件闸门 / 限速已重置（旧会话的 event_id 不再复用）");
        }

        m_wasConnected = connected;

        // Seconds become whole milliseconds, e.g. Now=12.3456 gives 12345; m_lastSummaryMs starts
        // at 0, so the first summary appears once nowMs reaches 10000.
        var nowMs = (long)(tick.Now * 1000d);
        if (nowMs - m_lastSummaryMs >= SummaryLogMs)
        {
            m_lastSummaryMs = nowMs;
            Log($"{Summary()} · {m_port.Describe()}");
        }
    }

    private void OnHostCampfireExtinguished(CampfireExtinguishData data)
    {
        m_hostEvents++;
        // A null control port counts as not hosting here, because null != true.
        if (m_control?.IsHosting != true)
        {
            // 客户端副本上报的事件一律丢弃（客户端绝不广播）
            if (m_port.IsClientReplica)
            {
                m_hostRejected++;
                LogProblem("host-on-client", $"客户端副本上报了营火烧尽事件（{data.Describe()}）→ 丢弃（客户端绝不广播）");
                return;
            }

            // Not hosting and not a replica: the event is counted but dropped without a warning.
            m_hostIdle++;
            return;
        }

        if (m_window == null)
        {
            m_sendFailures++;
            LogProblem("no-window-port", $"主机有营火烧尽事件 {data.Describe()}，但没有兴趣窗口投递端口（IWindowBroadcastPort）→ 没有任何客户端能听到（明确计数，绝不回退全体广播）");
            return;
        }

        if (!CampfireExtinguishCodec.TryEncode(data, out var payload, out var failure))
        {
            m_encodeFailures++;
            LogProblem($"encode:{failure}", $"营火烧尽事件 {data.Describe()} 编码失败（{failure}）→ 本条不下发（不会静默）");
            return;
        }

        // 只下发给加载了落点格的端 —— 绝不全体广播
        var center = new global::Engine.Vector3(data.X + 0.5f, data.Y + 0.5f, data.Z + 0.5f);
        var sent = m_window.BroadcastToPlayersAt(MessageType.CampfireExtinguishEvent, payload.ToByteArray(), center, chunkMargin: 0, out var eligible);
        // sent ≤ 0 is split by eligible: zero eligible means no peer has a window, while a
        // positive count means every window missed the center.
        if (sent <= 0)
        {
            if (eligible <= 0)
            {
                m_noWindowClients++;
                LogProblem("no-window-clients", $"主机有营火烧尽事件 {data.Describe()}，此刻没有任何在线玩家端上报兴趣窗口 → 没有下发目标（计数 campfireSoundNoWindowClients，绝不回退全体广播）");
            }
            else
            {
                m_outOfRange++;
                LogProblem("out-of-range", $"主机有营火烧尽事件 {data.Describe()}，有 {eligible} 个端上报了兴趣窗口但都不包含该格中心 → 入队 0（计数 campfireSoundOutOfRange，绝不回退全体广播）");
            }

            return;
        }

        // sent 只是成功「入队」的端数，不是「下发成功」的承诺
        m_relayed++;
        m_relayPeers += sent;
    }

    private void OnCampfireExtinguish(MessageContext context, LanriZo.Protocol.Effects.CampfireExtinguishEvent message)
    {
        m_received++;
        // On this side a null control port is treated as a client, because null == true is false.
        if (m_control?.IsHosting == true)
        {
            m_rejected++;
            LogProblem("event-on-host", $"主机收到了 CampfireExtinguishEvent（方向错误，clientId={context.ClientId}）→ 丢弃");
            return;
        }

        if (!CampfireExtinguishCodec.TryDecode(message, out var data, out var failure))
        {
            m_malformed++;
            LogProblem($"event-malformed:{failure}", $"CampfireExtinguishEvent 解码失败（{failure}，clientId={context.ClientId}）→ 整条丢弃");
            return;
        }

        // Only the exact reason "duplicate" is counted as a duplicate; any other rejection reason
        // is counted as stale or out-of-order.
        if (!m_orderer.TryAccept(data, out var reason))
        {
            if (reason == "duplicate")
            {
                m_duplicates++;
                LogProblem("event-duplicate", $"重复的 CampfireExtinguishEvent {data.Describe()} → 只播一次（deduped）");
            }
            else
            {
                m_outOfOrder++;
                LogProblem("event-stale", $"过期/越序的 CampfireExtinguishEvent {data.Describe()}（last tick={m_orderer.LastTick} id={m_orderer.LastEventId}）→ 丢弃");
            }

            return;
        }

        // The rate limit is checked after ordering, so duplicates and stale events never consume
        // rate budget; it uses Engine.Time.RealTime rather than the tick clock.
        var nowMs = (long)(global::Engine.Time.RealTime * 1000d);
        if (!m_rateLimiter.TryAccept(nowMs))
        {
            m_rateSkipped++;
            LogProblem("event-rate", $"CampfireExtinguishEvent {data.Describe()} 到达过快（限速 200 ms/条）→ 本条不播（计数 campfireSoundRateSkipped）");
            return;
        }

        // Events that fail to play have already passed both gates, so they are not retried.
        if (!m_port.Present(data, out var presentFailure))
        {
            m_presentFailures++;
            LogProblem($"event-present-failed:{presentFailure}", $"营火熄灭火声播放失败 {data.Describe()}（{presentFailure}）→ 本条没有声音（明确计数，不静默）");
            return;
        }

        m_presented++;
    }

    private void Log(string message)
    {
        m_context?.Diagnostics.Info(ModuleId, message);
    }

    private void LogProblem(string key, string message)
    {
        // The first warning for a key always logs. For example, a key seen at 5000 ms is
        // suppressed at 12000 ms (a 7000 ms gap, under 10000) and logged again at 15000 ms.
        // Callers still count suppressed cases.
        var nowMs = (long)(global::Engine.Time.RealTime * 1000d);
        if (m_lastProblemMs.TryGetValue(key, out var seenMs) && nowMs - seenMs < ProblemLogMs)
        {
            return;
        }

        m_lastProblemMs[key] = nowMs;
        m_context?.Diagnostics.Warn(ModuleId, message);
    }

    private string Summary()
    {
        // Host-side counters come first, then client-side counters, separated by "·".
        return
            $"campfireSoundRelayed={m_relayed} relayPeers={m_relayPeers} hostEvents={m_hostEvents} hostIdle={m_hostIdle} hostRejected={m_hostRejected} sendFailed={m_sendFailures} noWindowClients={m_noWindowClients} outOfRange={m_outOfRange} encodeFailed={m_encodeFailures} · " +
            $"campfireSoundRecv={m_received} presented={m_presented} malformed={m_malformed} rejected={m_rejected} duplicate={m_duplicates} stale={m_outOfOrder} rateSkipped={m_rateSkipped} presentFailed={m_presentFailures}";
    }
}
