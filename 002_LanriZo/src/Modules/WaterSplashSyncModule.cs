/*
 * Relays water splash effects from the host to nearby clients and rebuilds them on the client
 * side. On the host, the port's HostSplash event appends splashes to a bounded pending list. Each
 * Tick turns capture on while players are connected, then FlushHost sends at most one rate-limited
 * batch, split per recipient by a 48-unit relay plan under one shared event id. On a client,
 * OnWaterSplashEvent decodes, orders and dedupes, rate-limits and hands the batch to the port to
 * present. Every drop path bumps a counter shown by Summary and warns through a 10-second throttle
 * per key.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Effects;

namespace LanriZo.Modules;

/// <summary>
/// 水花表现事件同步：主机在连上客户端时开启水花捕获，把新增水花按客户端距离分批下发
/// （<see cref="Net.WaterSplashRelayPolicy"/>）；客户端解码 / 校验 / 去重 / 限速后交给端口重建
/// 同一个粒子系统与声音。客户端绝不广播。
/// </summary>
public sealed class WaterSplashSyncModule : IMultiplayerModule, IZalneRexMessageModule
{
    /// <summary>
    /// Tick logs Summary() at most once per this many milliseconds of tick time.
    /// </summary>
    private const int SummaryLogMs = 10000;
    /// <summary>
    /// This is the minimum gap per problem key between two warnings in LogProblem. Repeats inside
    /// the window are not logged, but their counters still grow.
    /// </summary>
    private const int ProblemLogMs = 10000;

    private readonly ModuleDescriptor m_descriptor;
    private readonly IWaterSplashPort m_port;
    private IModuleContext m_context;
    private ITransportPort m_transport;
    private ITransportControlPort m_control;
    private IMessageRegistryPort m_messages;
    /// <summary>
    /// This is set only at the end of an Attach that found transport and control. Tick returns at
    /// once while it is false.
    /// </summary>
    private bool m_attached;
    /// <summary>
    /// Holds the connection state from the previous Tick, used to detect the moment a connection is
    /// first established.
    /// </summary>
    private bool m_wasConnected;
    /// <summary>
    /// Records that capture was switched on through the port, so it is switched off again on
    /// disconnect, on losing the host role, or on Detach.
    /// </summary>
    private bool m_captureEnabled;
    /// <summary>
    /// The last event id handed out. NextEventId increments it before use.
    /// </summary>
    private uint m_nextEventId;
    private long m_lastSummaryMs;
    /// <summary>
    /// Host-side counters. They are cumulative: Detach does not reset them, and they feed Summary
    /// and the public properties.
    /// </summary>
    private long m_hostSplashes, m_hostIdle, m_hostRejected, m_pendingOverflow, m_rateSkipped;
    private long m_eventSent, m_eventSendFailed, m_skippedDistance, m_skippedNoPosition, m_noRecipients;
    private long m_peerFailures, m_captureFailures, m_encodeFailures;
    /// <summary>
    /// Client-side receive counters, which are also never reset.
    /// </summary>
    private long m_eventRecv, m_eventApplied, m_eventMalformed, m_eventDuplicate, m_eventStale;
    private long m_eventRateSkipped, m_directionErrors, m_presentFailures;
    private long m_particlesCreated, m_soundsPlayed, m_clientSkippedDistance, m_missingAudio;
    /// <summary>
    /// Judges each decoded batch as new, duplicate or stale. It is reset on each new connection and
    /// on Detach.
    /// </summary>
    private readonly WaterSplashOrderer m_orderer = new();
    /// <summary>
    /// Both limiters are built with 20, which the warnings report as events per second. On the send
    /// side, one accepted call covers one flush, not one splash.
    /// </summary>
    private readonly WaterSplashRateLimiter m_sendLimiter = new(20);
    private readonly WaterSplashRateLimiter m_recvLimiter = new(20);
    /// <summary>
    /// Holds the time of the last warning for each key, in Engine.Time.RealTime milliseconds. Keys
    /// embed error text or client ids, so each distinct error gets its own window.
    /// </summary>
    private readonly Dictionary<string, long> m_lastProblemMs = new(StringComparer.Ordinal);
    /// <summary>
    /// Host splashes waiting to be sent, oldest first. OnHostSplash keeps the list at or below
    /// WaterSplashPolicy.MaxPendingSplashes.
    /// </summary>
    private readonly List<WaterSplashData> m_pending = new(64);
    /// <summary>
    /// A list reused on every flush for the peers that TryCollectPeers reports, passed straight on
    /// to the relay plan.
    /// </summary>
    private readonly List<RemoteSoundPeer> m_peerScratch = new(16);

    /// <summary>水花状态端口；生产实例来自 <see cref="WaterSplashTerrainPort"/>。</summary>
    public WaterSplashSyncModule(IWaterSplashPort port)
    {
        m_port = port ?? throw new ArgumentNullException(nameof(port));
        m_descriptor = new ModuleDescriptor("water-splash", "水花表现同步（主机捕获 / 客户端重建）")
        {
            RequiresCapabilities = new[] { "transport" },
            ProvidesCapabilities = new[] { "effects.water-splash" },
            HotPluggable = true,
        };
    }

    /// <summary>模块描述符；供策略面索引或页面展示。</summary>
    public ModuleDescriptor Descriptor => m_descriptor;

    /// <summary>状态页模块标识；不在这里参与协议分派。</summary>
    public string ModuleId => m_descriptor.Id;

    /// <summary>状态页一行：模块计数 + 端口描述。</summary>
    public string StatusLine() => "water-splash: " + Summary() + " · " + m_port.Describe();

    /// <summary>主机侧已下发的批次数。</summary>
    public long SplashEventSent => m_eventSent;

    /// <summary>客户端收到的批次数。</summary>
    public long SplashEventRecv => m_eventRecv;

    /// <summary>客户端已重建的批次数。</summary>
    public long SplashEventApplied => m_eventApplied;

    /// <summary>被客户端距离 / 位置闸门剔除的水花数；<c>发送端 + 接收端</c> 之和（两个闸门独立）。</summary>
    public long SplashEventSkippedDistance => m_skippedDistance + m_clientSkippedDistance;

    /// <summary>校验失败的批次数。</summary>
    public long SplashEventMalformed => m_eventMalformed;

    /// <summary>主机发送失败的批次数。</summary>
    public long SplashEventSendFailed => m_eventSendFailed;

    /// <summary>客户端创建的粒子数。</summary>
    public long SplashParticlesCreated => m_particlesCreated;

    /// <summary>客户端实际触发的声音数。</summary>
    public long SplashSoundsPlayed => m_soundsPlayed;

    /// <summary>模块挂载；主机绑定引擎 HostSplash 通知并允许开启捕获。</summary>
    public void Attach(IModuleContext context)
    {
        // The context is stored before any check, so Log can still reach diagnostics when Attach
        // gives up early.
        m_context = context;
        if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
        {
            Log("没有拿到传输端口（transport 能力缺失）→ 水花表现同步不启用");
            return;
        }
        if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control == null)
        {
            Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，水花表现同步不启用（不猜方向）");
            return;
        }
        // Unlike transport and control, the registry is optional here. Without it the module still
        // attaches and can send as host, but it never receives events.
        if (context.TryGetPort<IMessageRegistryPort>(out m_messages) && m_messages != null)
        {
            m_messages.Registry.RegisterModule(this);
        }
        else
        {
            Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到水花事件");
        }
        // The module subscribes only after both required ports were found. An early return above
        // leaves it unsubscribed and not attached.
        m_port.HostSplash += OnHostSplash;
        // Every attach starts from a clean send state: nothing queued, event ids restarting at 1,
        // and capture marked off.
        m_pending.Clear();
        m_nextEventId = 0;
        m_captureEnabled = false;
        m_wasConnected = false;
        m_attached = true;
        Log($"水花表现同步就绪：主机 = 两个子系统外壳的 Update 窗口内捕获粒子差集，按客户端距离（{WaterSplashPolicy.MaxRelayDistance:F0} m）分批下发（≤{WaterSplashPolicy.MaxSplashesPerEvent} 个/事件，{WaterSplashPolicy.MaxEventsPerSecond} 事件/秒）；" +
            "客户端 = 解码 / 去重 / 限速 / 距离裁剪后重建同一粒子系统与声音");
    }

    /// <summary>消息注册：绑定水花事件的处理器。</summary>
    public void Register(MessageRegistry registry)
    {
        if (registry == null)
            throw new ArgumentNullException(nameof(registry));

        // This drops whatever this module id registered earlier, so calling Register again leaves
        // a single binding.
        registry.UnregisterOwner(ModuleId);
        registry.Register(
            MessageType.WaterSplashEvent,
            WaterSplashEvent.Parser,
            new DelegateMessageHandler<WaterSplashEvent>(OnWaterSplashEvent),
            ModuleId);
    }

    /// <summary>模块下线：退订捕获回调并释放资源。</summary>
    public void Detach(ModuleDetachReason reason)
    {
        var summary = Summary();
        m_port.HostSplash -= OnHostSplash;
        // Capture is switched off only if this module had switched it on.
        if (m_captureEnabled)
        {
            m_port.SetHostCaptureEnabled(false, out _);
            m_captureEnabled = false;
        }
        if (m_messages != null)
        {
            // Any exception from unregistering is swallowed, so Detach always reaches the resets
            // below.
            try
            {
                m_messages.Registry.UnregisterOwner(ModuleId);
            }
            catch (Exception)
            {
            }
            m_messages = null;
        }
        m_pending.Clear();
        m_orderer.Reset();
        m_sendLimiter.Reset();
        m_recvLimiter.Reset();
        m_lastProblemMs.Clear();
        m_attached = false;
        Log("水花表现同步模块下线（" + reason + "）：" + summary);
    }

    /// <summary>模块接口的每帧回调，转到 <see cref="Tick(in ModuleTickContext)"/>。</summary>
    void IMultiplayerModule.Tick(in ModuleTickContext tick) => Tick(tick);

    /// <summary>每帧：取队列 → 主机且有客户端连入则开启捕获并下发；客户端只做状态跟踪。</summary>
    public void Tick(in ModuleTickContext tick)
    {
        if (!m_attached)
            return;
        m_port.Pump();
        // The send limiter and the summary timer run on tick.Now in milliseconds. The receive
        // limiter and LogProblem use Engine.Time.RealTime instead.
        var now = (long)(tick.Now * 1000);
        if (m_control != null && m_control.IsHosting)
        {
            // 开关按"有人连上来"：没人连线时开捕获 = 白跑一遍差集快照。断开后下一帧自动关。
            if (m_control.ConnectedPlayerCount > 0)
            {
                // While players are connected this call is repeated every tick, not only once. If
                // it fails, m_captureEnabled keeps its previous value.
                if (m_port.SetHostCaptureEnabled(true, out var captureError))
                {
                    m_captureEnabled = true;
                }
                else
                {
                    m_captureFailures++;
                    LogProblem("capture:" + captureError,
                        "主机开启水花捕获失败（" + captureError + "）→ 本帧继续按未捕获运行（客户端看不到水花；计数 splashCaptureFailures=" + m_captureFailures + "）");
                }
            }
            else if (m_captureEnabled)
            {
                m_port.SetHostCaptureEnabled(false, out _);
                m_captureEnabled = false;
            }
            // FlushHost runs on every hosting tick, whether or not anyone is connected.
            FlushHost(now);
        }
        else
        {
            if (m_captureEnabled)
            {
                m_port.SetHostCaptureEnabled(false, out _);
                m_captureEnabled = false;
            }
            // A non-host never sends, so anything that was queued is discarded.
            m_pending.Clear();
        }
        var connected = m_transport != null && m_transport.IsConnected;
        // When a connection is first established, the dedupe state is reset so a new session's
        // event ids are not judged against the previous session's last id. Splashes queued before
        // the connection are dropped rather than replayed.
        if (connected && !m_wasConnected)
        {
            m_orderer.Reset();
            m_recvLimiter.Reset();
            m_pending.Clear();
            Log("water-splash: 连接已建立 → 去重闸门 / 限速已重置，待发水花已清空（不重放）");
        }
        m_wasConnected = connected;
        if (now - m_lastSummaryMs >= SummaryLogMs)
        {
            m_lastSummaryMs = now;
            Log(Summary() + " · " + m_port.Describe());
        }
    }

    /// <summary>
    /// This handles the port's HostSplash event. Every call is counted, but the splash is queued
    /// only while this side is hosting.
    /// </summary>
    private void OnHostSplash(WaterSplashData splash)
    {
        m_hostSplashes++;
        // When not hosting, a splash from a client replica is rejected with a warning. Any other
        // non-host splash is counted as idle and dropped without a warning.
        if (m_control?.IsHosting != true)
        {
            if (m_port.IsClientReplica)
            {
                // 绝不广播：客户端副本自己创建的水花绝不能回流。
                m_hostRejected++;
                LogProblem("splash-on-client", "客户端副本上报了水花（" + splash.Describe() + "）→ 丢弃（客户端绝不广播）");
                return;
            }
            m_hostIdle++;
            return;
        }
        // The oldest entry is dropped when the list is full: at the cap, the first entry is
        // removed before the new one is added, so Count never exceeds MaxPendingSplashes.
        if (m_pending.Count >= WaterSplashPolicy.MaxPendingSplashes)
        {
            m_pendingOverflow++;
            LogProblem("pending-overflow", "主机待发水花超过上限 " + WaterSplashPolicy.MaxPendingSplashes + " → 丢弃最早的水花（累计 splashPendingOverflow=" + m_pendingOverflow + "）");
            m_pending.RemoveAt(0);
        }
        m_pending.Add(splash);
    }

    /// <summary>
    /// Sends at most one event per call. Splashes beyond MaxSplashesPerEvent stay queued for later
    /// ticks.
    /// </summary>
    private void FlushHost(long nowMs)
    {
        if (m_pending.Count == 0)
            return;
        // When the limiter refuses, the whole pending list is dropped, not just one batch. For
        // example, 50 queued splashes add 50 to m_rateSkipped.
        if (!m_sendLimiter.TryAccept(nowMs))
        {
            // 限速器按批计数；超限的整批丢弃并计数（水花是显示层尽力同步）。
            var dropped = m_pending.Count;
            m_rateSkipped += dropped;
            m_pending.Clear();
            LogProblem("send-rate", "水花发送限速 " + 20 + " 事件/秒：" + dropped + " 个水花本拍不发（累计 splashRateSkipped=" + m_rateSkipped + "）");
            return;
        }
        // The oldest splashes are taken first. If the cap were 16, 30 pending would send 16 now
        // and leave 14 queued.
        var take = Math.Min(m_pending.Count, WaterSplashPolicy.MaxSplashesPerEvent);
        var splashes = new WaterSplashData[take];
        for (var i = 0; i < take; i++)
            splashes[i] = m_pending[i];
        m_pending.RemoveRange(0, take);

        // These splashes are already removed from pending, so a peer failure loses them for good.
        // They are counted under m_noRecipients.
        if (!m_port.TryCollectPeers(m_peerScratch, out var peerError))
        {
            m_peerFailures++;
            m_noRecipients += take;
            LogProblem("peers:" + peerError, "主机有 " + take + " 个水花但收集不到玩家端（" + peerError + "）→ 本批不下发（累计 splashPeerFailures=" + m_peerFailures + "）");
            return;
        }
        // The plan splits the splashes per client using a 48-unit distance gate. Its skip counts
        // are client-and-splash pairs, as the warning text reports.
        var plan = WaterSplashRelayPolicy.Plan(m_peerScratch, splashes, 48f);
        m_skippedDistance += plan.SkippedDistance;
        m_skippedNoPosition += plan.SkippedNoPosition;
        if (plan.Recipients.Length == 0)
        {
            m_noRecipients += take;
            LogProblem("no-recipients", "本批 " + take + " 个水花没有客户端在 " + 48f.ToString("F0") +
                " m 内（超出 " + plan.SkippedDistance + " 对 / 无位置 " + plan.SkippedNoPosition + " 对）→ 不下发（累计 splashNoRecipients=" + m_noRecipients + "）");
            return;
        }
        // One id is drawn per flush and shared by every recipient's batch in that flush.
        var eventId = NextEventId();
        foreach (var recipient in plan.Recipients)
        {
            var batch = new WaterSplashEventData(nowMs, eventId, recipient.Splashes);
            // A failure for one recipient, in encoding or sending, is counted and skipped, and the
            // other recipients are still served. m_eventSent counts successful recipients, not
            // flushes.
            if (!WaterSplashCodec.TryEncode(batch, out var message, out var encodeError))
            {
                m_encodeFailures++;
                LogProblem("encode:" + encodeError,
                    "水花事件 " + batch.Describe() + " 编码失败（" + encodeError + "）→ 本端不下发（不会静默）");
                continue;
            }
            if (!m_transport.TrySendTo(recipient.ClientId, MessageType.WaterSplashEvent, message.ToByteArray()))
            {
                m_eventSendFailed++;
                LogProblem("send:" + recipient.ClientId,
                    "水花事件 " + batch.Describe() + " 发给 clientId=" + recipient.ClientId + " 失败（传输未入队）");
                continue;
            }
            m_eventSent++;
        }
    }

    /// <summary>
    /// Never returns 0. After uint.MaxValue the counter wraps to 0 and is bumped to 1.
    /// </summary>
    private uint NextEventId()
    {
        m_nextEventId++;
        if (m_nextEventId == 0)
            m_nextEventId = 1;
        return m_nextEventId;
    }

    /// <summary>
    /// The client checks run in this order: direction, decode, orderer, rate limit, present. Each
    /// rejection increments its own counter and returns.
    /// </summary>
    private void OnWaterSplashEvent(MessageContext context, WaterSplashEvent message)
    {
        m_eventRecv++;
        if (m_control?.IsHosting == true)
        {
            m_directionErrors++;
            LogProblem("event-on-host", "主机收到了 WaterSplashEvent（方向错误，clientId=" + context.ClientId + "）→ 丢弃");
            return;
        }
        if (!WaterSplashCodec.TryDecode(message, out var events, out var decodeError))
        {
            m_eventMalformed++;
            LogProblem("malformed:" + decodeError,
                "WaterSplashEvent 解码失败（" + decodeError + "，clientId=" + context.ClientId + "）→ 整条丢弃");
            return;
        }
        // Only the orderer error text "duplicate" is told apart. Any other refusal is counted as
        // stale or out of order.
        if (!m_orderer.TryAccept(events, out var orderError))
        {
            if (orderError == "duplicate")
            {
                m_eventDuplicate++;
                LogProblem("duplicate", "重复的 WaterSplashEvent " + events.Describe() + " → 只表现一次（deduped）");
                return;
            }
            m_eventStale++;
            LogProblem("stale", "过期/越序的 WaterSplashEvent " + events.Describe() + "（last id=" + m_orderer.LastEventId + "）→ 丢弃");
            return;
        }
        // 客户端限速用 Engine.Time 的墙钟。
        var nowMs = (long)(global::Engine.Time.RealTime * 1000);
        if (!m_recvLimiter.TryAccept(nowMs))
        {
            // 已接受（orderer 占位）的批次本批被限速：宁可丢弃也不无限重建。
            m_eventRateSkipped++;
            LogProblem("recv-rate", "WaterSplashEvent " + events.Describe() + " 到达过快（限速 " + 20 + " 事件/秒）→ 本事件不表现（计数 splashEventRateSkipped=" + m_eventRateSkipped + "）");
            return;
        }
        // The port's counts are added only when Present succeeds. A failure adds nothing beyond
        // m_presentFailures.
        if (!m_port.Present(events, out var result, out var presentError))
        {
            m_presentFailures++;
            LogProblem("present:" + presentError,
                "水花表现失败 " + events.Describe() + "（" + presentError + "）→ 本次没有画面 / 声音（明确计数，不静默）");
            return;
        }
        m_particlesCreated += result.ParticlesCreated;
        m_soundsPlayed += result.SoundsPlayed;
        m_clientSkippedDistance += result.SkippedDistance;
        m_missingAudio += result.MissingAudio;
        // A batch counts as applied only if at least one splash was presented. A batch that is
        // fully culled by distance on the client adds to the skip count but not to m_eventApplied.
        if (result.Presented > 0)
            m_eventApplied++;
    }

    private void Log(string message) => m_context?.Diagnostics.Info(ModuleId, message);

    /// <summary>
    /// Throttles by key. For example, a key first logged at 1000 ms stays silent until 11000 ms,
    /// while the first occurrence of any key always logs.
    /// </summary>
    private void LogProblem(string key, string message)
    {
        var now = (long)(global::Engine.Time.RealTime * 1000);
        if (m_lastProblemMs.TryGetValue(key, out var last) && now - last < ProblemLogMs)
            return;
        m_lastProblemMs[key] = now;
        m_context?.Diagnostics.Warn(ModuleId, message);
    }

    /// <summary>
    /// Summary lists every counter, host side first and then client side. Tick, StatusLine and
    /// Detach all use it.
    /// </summary>
    private string Summary() =>
        $"host splashEventSent={m_eventSent} splashEventSendFailed={m_eventSendFailed} " +
        $"splashEventSkippedDistance={m_skippedDistance} splashSkippedNoPosition={m_skippedNoPosition} " +
        $"splashNoRecipients={m_noRecipients} splashHostSplashes={m_hostSplashes} " +
        $"splashHostIdle={m_hostIdle} splashHostRejected={m_hostRejected} splashPendingOverflow={m_pendingOverflow} " +
        $"splashRateSkipped={m_rateSkipped} splashPeerFailures={m_peerFailures} " +
        $"splashCaptureFailures={m_captureFailures} splashEncodeFailures={m_encodeFailures} · " +
        $"client splashEventRecv={m_eventRecv} splashEventApplied={m_eventApplied} " +
        $"splashEventMalformed={m_eventMalformed} splashEventDuplicate={m_eventDuplicate} splashEventStale={m_eventStale} " +
        $"splashEventRateSkipped={m_eventRateSkipped} splashEventDirectionErrors={m_directionErrors} " +
        $"splashPresentFailures={m_presentFailures} splashParticlesCreated={m_particlesCreated} " +
        $"splashSoundsPlayed={m_soundsPlayed} splashClientSkippedDistance={m_clientSkippedDistance} " +
        $"splashMissingAudio={m_missingAudio}";
}
