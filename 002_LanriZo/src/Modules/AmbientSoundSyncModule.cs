/*
 * Keeps looping ambient sound volumes in step across a multiplayer session, with the host as the
 * only source of volume values. On the host, Tick runs at most one round per 200 ms. In each
 * round, PumpHost collects each client's avatar position through the port, asks the port for that
 * client's three volumes, and Send encodes and unicasts them when they differ meaningfully from
 * what the m_lastSent ledger says that client last received. On a client, OnAmbientSounds decodes
 * each state, drops wrong-target and non-increasing revisions, and hands the volumes to the port.
 * Attach must find both the transport and control ports before Tick does anything, and connection
 * edges and join/leave callbacks clear ledger entries so the next round resends. Counters feed
 * Summary, which is logged at most every 10 s and again on Detach.
 */
using Game;
using Engine;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Ambient;
using System.Collections.Generic;


namespace LanriZo.Modules;

/// <summary>
/// One client gathered in a host round: its id, whether an avatar position was found, and that
/// position, which PumpHost reads only when HasPosition is true.
/// </summary>
public readonly struct AmbientSoundPeer
{
    public AmbientSoundPeer(int clientId, bool hasPosition, Vector3 position)
    {
        ClientId = clientId;
        HasPosition = hasPosition;
        Position = position;
    }

    public int ClientId { get; }
    public bool HasPosition { get; }
    public Vector3 Position { get; }
}

/// <summary>
/// 循环环境音同步模块。
///
/// 主机是每个玩家端各自音量的权威：每个节流窗口内，主机按「每个客户端自己的化身位置」分别
/// 扫描附近的流体 / 火 / 营火，算出三条循环各自的音量，再单播到对应客户端。客户端用
/// 收到的音量驱动本机的 <see cref="Game.SubsystemAmbientSounds"/>。
///
/// 单一方向：
/// - 主机只发 `AmbientSoundsState`（msg 93），客户端只解码 / 施加，绝不发回去；
/// - 主机收到的 `AmbientSoundsState` 都当方向错误丢弃。
/// </summary>
public sealed class AmbientSoundSyncModule : IMultiplayerModule, IZalneRexMessageModule
{
    // 主机轮询间隔 200 ms（≈5 次 / s）。

    // ===== 诊断日志节流 =====
    private const int SummaryLogMs = 10000;   // ≤10 s 一行汇总
    /// <summary>
    /// Per-key window for LogProblem; warnings suppressed inside it still leave the diagnostic
    /// counters incremented.
    /// </summary>
    private const int ProblemLogMs = 10000;   // 同类问题 ≤10 s 一行

    private readonly ModuleDescriptor m_descriptor;
    /// <summary>
    /// Game-side port that does all world work: pumping, collecting clients, scanning volumes and
    /// applying them on a client. The constructor rejects null, so later calls skip null checks.
    /// </summary>
    private readonly IAmbientSoundPort m_port;

    private IModuleContext m_context;
    private ITransportPort m_transport;
    private ITransportControlPort m_control;
    private IMessageRegistryPort m_messages;
    private bool m_attached;
    /// <summary>
    /// Connection state seen on the previous Tick; comparing it with the current state makes each
    /// connect and disconnect edge run exactly once.
    /// </summary>
    private bool m_wasConnected;

    // 客户端端：首条状态日志与「无主机数据」诊断。
    private bool m_clientFirstApplyLogged;
    /// <summary>
    /// Latch so the no-host-data warning fires at most once per connection; it is cleared on both
    /// connect and disconnect edges.
    /// </summary>
    private bool m_clientNoDataWarned;
    /// <summary>
    /// Tick time of the last connect edge; zero means no edge has been seen since Attach, which
    /// keeps the no-data check off.
    /// </summary>
    private long m_connectedAtMs;

    // 主机端：下一个发出去的 revision。
    private uint m_nextRevision;
    // 客户端端：最近一次施加的主机 revision（只施加更大的）。
    private uint m_lastClientRevision = 0u;

    // 节流：主机每 200 ms 扫一轮。
    private long m_lastRoundMs;

    // ===== 诊断计数（节流输出 + 每轮摘要）=====
    private long m_lastSummaryMs;
    /// <summary>
    /// Peers collected in the latest host round, set to zero when collection fails.
    /// </summary>
    private int m_lastClientCount;
    /// <summary>
    /// Running totals shown by Summary; neither Attach nor Detach resets them, so they accumulate
    /// across reattachments. m_skipped counts both unchanged host sends and client-side target or
    /// revision drops.
    /// </summary>
    private long m_sent, m_recv, m_applied, m_skipped, m_noAvatar, m_scanFailures, m_malformed;
    private long m_sendFailures, m_encodeFailures, m_applyFailures, m_directionErrors;
    private long m_idleRounds, m_rounds, m_resyncs;
    private long m_noHostData;              // 客户端连接 5 s 后仍未收到首条状态（明确日志，不伪造本地值）
    private long m_earlyBeforeWorld;        // 客户端在世界副本未就绪时收到的状态数

    // 主机端：每个 clientId 一份「上次发出去的三音量」（没变就不发，省包）。
    private readonly Dictionary<int, AmbientVolumes> m_lastSent = new();

    // 每轮收集到的玩家端。
    private readonly List<AmbientSoundPeer> m_peers = new List<AmbientSoundPeer>(8);
    /// <summary>
    /// Scratch list for PruneLastSent, because keys cannot be removed from m_lastSent while it is
    /// being enumerated.
    /// </summary>
    private readonly List<int> m_staleClients = new List<int>(8);

    // 异常 key→上次日志时间（RealTime ms），10 s 节流。
    private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(System.StringComparer.Ordinal);

    /// <summary>
    /// Builds a descriptor declaring that the module needs the transport capability, provides
    /// effects.ambient-sound and is marked hot-pluggable.
    /// </summary>
    public AmbientSoundSyncModule(IAmbientSoundPort port)
    {
        m_port = port ?? throw new System.ArgumentNullException(nameof(port));
        m_descriptor = new ModuleDescriptor(
            "ambient-sound",
            "循环环境音同步（主机按客户端位置计算 / 客户端施加）")
        {
            RequiresCapabilities = new[] { "transport" },
            ProvidesCapabilities = new[] { "effects.ambient-sound" },
            HotPluggable = true,
        };
    }

    public ModuleDescriptor Descriptor => m_descriptor;
    public string ModuleId => m_descriptor.Id;

    /// <summary>状态行：精简摘要 + 端口描述。</summary>
    public string StatusLine() => "ambient-sound: " + Summary() + " · " + m_port.Describe();

    /// <summary>
    /// A missing transport or control port returns before m_attached is set, so Tick exits at once
    /// and nothing is sent or applied. A missing message registry still attaches, but no state can
    /// arrive. The method then subscribes to join/leave events and resets per-session ledger,
    /// revision, latch and timer state.
    /// </summary>
    public void Attach(IModuleContext context)
    {
        m_context = context;
        if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
        {
            Log("没有拿到传输端口（transport 能力缺失）→ 环境音同步不启用");
            return;
        }
        if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control == null)
        {
            // 没有主机 / 客户端控制端口就无法判断本端方向 → 绝不盲发，安静停用。
            Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，环境音同步不启用（不猜方向）");
            return;
        }

        if (context.TryGetPort<IMessageRegistryPort>(out m_messages) && m_messages != null)
        {
            m_messages.Registry.RegisterModule(this);
        }
        else
        {
            // 没有消息注册就收不到任何环境状态。
            Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到环境音状态");
        }

        // 会话身份回调：加入 / 离开时更新已发账本。
        m_transport.ClientJoined += OnClientJoined;
        m_transport.ClientLeft += OnClientLeft;

        // Clearing on reattach matters because stale ledger entries would otherwise suppress the
        // first send to clients whose volumes have not changed.
        m_lastSent.Clear();
        m_peers.Clear();
        m_staleClients.Clear();
        m_lastClientRevision = 0u;
        m_clientFirstApplyLogged = false;
        m_clientNoDataWarned = false;
        m_connectedAtMs = 0;
        m_nextRevision = 0u;
        m_lastRoundMs = 0;

        m_lastSummaryMs = 0;
        // Starting false makes an already-live connection register as a connect edge on the first
        // Tick, which triggers the resync path.
        m_wasConnected = false;
        m_attached = true;
        Log("循环环境音同步就绪：主机 = 每 200 ms 按每个客户端化身位置扫描"
            + "（流体 8 格 / 火与营火 12 格，变化 >"
            + 0.01f.ToString("F2") + " 才发）；客户端 = 解码 / 防重放 / 施加到本机 SubsystemAmbientSounds（不跑方块行为、不写格）");
    }

    /// <summary>
    /// Clears any handlers owned by ModuleId, then maps the AmbientSoundsState type to
    /// OnAmbientSounds under the same owner, which Detach uses to remove it. A null registry
    /// throws.
    /// </summary>
    public void Register(MessageRegistry registry)
    {
        if (registry == null) throw new System.ArgumentNullException(nameof(registry));
        registry.UnregisterOwner(ModuleId);
        registry.Register<AmbientSoundsState>(
            (ushort)MessageType.AmbientSoundsState,
            AmbientSoundsState.Parser,
            new DelegateMessageHandler<AmbientSoundsState>(OnAmbientSounds),
            owner: ModuleId);
    }

    /// <summary>
    /// Each teardown step is wrapped in its own try/catch, so a failing unsubscribe, reset or
    /// unregister cannot stop the later steps. Clearing m_attached makes later Ticks return
    /// immediately.
    /// </summary>
    public void Detach(ModuleDetachReason reason)
    {
        var summary = Summary();
        try
        {
            if (m_transport != null)
            {
                m_transport.ClientJoined -= OnClientJoined;
                m_transport.ClientLeft -= OnClientLeft;
            }
        }
        catch (System.Exception) { }
        // 客户端下线：把循环清零，避免脱钩后仍残留非零音量。
        if (m_port.IsClientReplica)
        {
            try { m_port.ResetClientVolumes("module-detach:" + reason); } catch (System.Exception) { }
        }
        if (m_messages != null)
        {
            try { m_messages.Registry.UnregisterOwner(ModuleId); } catch (System.Exception) { }
            m_messages = null;
        }
        m_lastSent.Clear();
        m_peers.Clear();
        m_staleClients.Clear();
        m_lastProblemMs.Clear();
        m_attached = false;
        Log("循环环境音同步下线（" + reason + "）：" + summary);
    }

    /// <summary>
    /// The explicit interface member forwards to the public Tick, so interface calls and direct
    /// calls share one path.
    /// </summary>
    void IMultiplayerModule.Tick(in ModuleTickContext tick)
    {
        Tick(in tick);
    }

    // ===== 每帧驱动：连接边沿 + 主机扫描 =====

    public void Tick(in ModuleTickContext tick)
    {
        if (!m_attached) return;
        // Pump runs on every attached frame, before any connection check, on the host and on
        // clients alike.
        m_port.Pump();

        bool connected = m_transport != null && m_transport.IsConnected;
        bool hosting = m_control != null && m_control.IsHosting;

        // tick.Now is in seconds; for example, 12.345 s becomes 12345 ms.
        long nowMs = (long)(tick.Now * 1000.0);

        // —— 连接边沿 ——
        if (connected && !m_wasConnected)
        {
            // 新连接：主机清空已发账本，本轮重新同步所有玩家端；客户端等待主机首条状态。
            m_lastSent.Clear();
            // Resetting the counter makes the first Send of this session carry revision 1.
            m_nextRevision = 0u;
            m_clientFirstApplyLogged = false;
            m_clientNoDataWarned = false;
            m_connectedAtMs = nowMs;
            m_lastRoundMs = nowMs - 200;  // 让主机尽快下发一条初始 / 重连状态
            if (!hosting)
            {
                // A nonzero revision means a state was already applied in this session before Tick
                // saw the edge, so the loops are left playing.
                if (m_lastClientRevision == 0u)
                {
                    m_port.ResetClientVolumes("connected");
                    Log("ambient-sound: 连接已建立 → 等待主机首条状态（旧会话音量已清零）");
                }
                else
                {
                    Log("ambient-sound: 连接已建立且已收到首条音量（revision=" + m_lastClientRevision + "）→ 保留本会话状态，等待后续变化");
                }
            }
            else
            {
                Log("ambient-sound: 连接已建立 → 所有玩家端将在本轮重新同步");
            }
        }
        else if (!connected && m_wasConnected)
        {
            // On the client the revision goes back to 0 so that the next session's states, which
            // the host numbers from 1 again, are not rejected as stale.
            m_lastSent.Clear();
            if (!hosting)
            {
                m_lastClientRevision = 0u;
                m_clientFirstApplyLogged = false;
                m_clientNoDataWarned = false;
                m_port.ResetClientVolumes("disconnected");
                Log("ambient-sound: 连接断开 → 客户端三条循环清零 / 暂停");
            }
            else
                Log("ambient-sound: 连接断开 → 主机待发状态清空（重连后逐端重发）");
        }
        // Updated after both edge checks so each edge is handled once.
        m_wasConnected = connected;

        // —— 主机：节流扫一轮（客户端什么也不发）——
        if (hosting && connected)
        {
            // PumpHost applies its own 200 ms throttle, so this call is cheap on most frames.
            PumpHost(nowMs);
        }

        // —— 客户端：若连接后 5 s 仍未收到主机首条状态，明确记录一条「无主机数据」——绝不伪造本地音量。
        if (!hosting && connected && m_port.IsClientReplica
            && !m_clientNoDataWarned && m_lastClientRevision == 0u
            && m_connectedAtMs > 0 && nowMs - m_connectedAtMs >= 5000)
        {
            // m_connectedAtMs > 0 excludes the time before any connect edge. For example, after
            // connecting at 3000 ms with nothing applied, the warning fires on the first tick at
            // or after 8000 ms.
            m_clientNoDataWarned = true;
            m_noHostData++;
            LogProblem("client-no-data",
                "客户端已连接 5 s 仍未收到主机环境音状态（主机版本较旧 / ambient-sound 模块未装配）→ 三条循环保持静音（明确计数 ambientNoHostData；不伪造本地音量）");
        }

        // —— 每 10 s 汇总一行 ——
        if (nowMs - m_lastSummaryMs >= SummaryLogMs)
        {
            // Because m_lastSummaryMs starts at 0, the first summary appears on the first tick at
            // or after 10 s of tick time.
            m_lastSummaryMs = nowMs;
            Log(Summary() + " · " + m_port.Describe());
        }
    }

    // ===== 会话回调 =====

    private void OnClientJoined(int clientId, string name, string identity, bool rejoin)
    {
        // 把「上次发出去的」从账本里抹掉，下一轮扫描必会再下发一帧（即便与旧状态几乎一样）。
        m_lastSent.Remove(clientId);
        // Counted for both first joins and rejoins.
        m_resyncs++;
        Log("ambient-sound: clientId=" + clientId + "（" + name + "）" + (rejoin ? "重连" : "加入") + " → 下一轮无条件重发该端音量（resync）");
    }

    /// <summary>
    /// PruneLastSent would also drop this id on the next round; removing it here just does so
    /// immediately.
    /// </summary>
    private void OnClientLeft(int clientId, string reason)
    {
        // 离会话：把它在账本里的已发状态一并清掉。
        m_lastSent.Remove(clientId);
        Log("ambient-sound: clientId=" + clientId + " 离开（" + reason + "）→ 清掉它的已发状态");
    }

    // ===== 主机端扫描与发送 =====

    private void PumpHost(long nowMs)
    {
        // For example, with the last round at 1000 ms, a tick at 1150 returns, while a tick at
        // 1210 runs and records 1210.
        if (nowMs - m_lastRoundMs < 200) return;
        m_lastRoundMs = nowMs;
        m_rounds++;

        m_peers.Clear();
        // On failure the ledger is pruned against whatever the port left in m_peers, so unlisted
        // clients lose their entries and get an unconditional send on the next successful round.
        // "no-clients" counts as idle, not as a problem.
        if (!m_port.TryCollectClients(m_peers, out string fail))
        {
            PruneLastSent();
            m_lastClientCount = 0;
            if (fail == "no-clients")
            {
                m_idleRounds++;
            }
            else
            {
                m_noAvatar++;
                LogProblem("collect:" + fail, "收集玩家端位置失败（" + fail + "）→ 本轮不扫描 / 不发送（累计 " + m_noAvatar + " 次；不会往原点猜位置）");
            }
            return;
        }
        m_lastClientCount = m_peers.Count;
        // Pruning before the scan keeps entries for departed ids from building up.
        PruneLastSent();

        for (int i = 0; i < m_peers.Count; i++)
        {
            AmbientSoundPeer pos = m_peers[i];
            // m_noAvatar counts both whole-round collection failures and individual peers without
            // a position.
            if (!pos.HasPosition)
            {
                m_noAvatar++;
                SendZeroIfNeeded(pos.ClientId, "no-avatar");
                continue;
            }
            if (!m_port.TryComputeVolumes(pos.ClientId, pos.Position, out AmbientVolumes volumes, out string scanFail))
            {
                m_scanFailures++;
                LogProblem("scan-failed:" + scanFail, "环境音扫描失败（clientId=" + pos.ClientId + " pos=("
                    + pos.Position.X.ToString("F1") + "," + pos.Position.Y.ToString("F1") + "," + pos.Position.Z.ToString("F1")
                    + "）：" + scanFail + "）→ 该端本轮按 0 发送（累计 " + m_scanFailures + " 次，不静默保留旧音量）");
                SendZeroIfNeeded(pos.ClientId, "scan-failed");
                continue;
            }
            // A client with no ledger entry always gets a send attempt. Otherwise the comparison
            // is against the last sent value, not the last computed one, so small drifts add up
            // until they pass the 0.01 threshold.
            if (m_lastSent.TryGetValue(pos.ClientId, out AmbientVolumes oldV)
                && !volumes.IsMeaningfulChange(in oldV, 0.01f))
            {
                m_skipped++;
                continue;
            }
            Send(pos.ClientId, in volumes, nowMs);
        }
    }

    /// <summary>
    /// 循环本身没有终止概念，所以漏发 / 静默会把上一帧环境永远留在那个客户端。
    /// 扫描失败也按 0 发送；只有账本里本来就是静音时才跳过发送，避免网络噪声。
    /// </summary>
    private void SendZeroIfNeeded(int clientId, string why)
    {
        // A client absent from the ledger gets no zero frame.
        if (!m_lastSent.TryGetValue(clientId, out AmbientVolumes last)) return;
        if (last.IsZero) return;
        AmbientVolumes zero = AmbientVolumes.Zero;
        // Engine real time is used because no tick time is passed in; the value only feeds the
        // message timestamp.
        if (Send(clientId, in zero, (long)(global::Engine.Time.RealTime * 1000d)))
        {
            LogProblem("zero:" + why + ":" + clientId, "ambient-sound: clientId=" + clientId + " 因 " + why + " 无法计算 → 已下发 0 音量（三条循环暂停，不保留旧音量）");
        }
    }

    private bool Send(int clientId, in AmbientVolumes volumes, long nowMs)
    {
        uint rev = ++m_nextRevision;
        // Revision 0 is skipped on wraparound: after 4294967295 the increment yields 0, which is
        // bumped to 1. Clients drop any revision not above their last, and they start at 0.
        if (rev == 0) rev = ++m_nextRevision;
        // (uint)nowMs keeps only the low 32 bits of the millisecond time for the timestamp field.
        if (!AmbientSoundCodec.TryEncode((uint)clientId, rev, (uint)nowMs, in volumes, out AmbientSoundsState msg, out string encFail))
        {
            // 编码失败是实现 bug，单端级记录，绝不掩盖。
            m_encodeFailures++;
            LogProblem("encode:" + encFail, "环境音状态编码失败（clientId=" + clientId + " " + volumes.Describe()
                + "）：" + encFail + " → 该端本轮没有更新（累计 " + m_encodeFailures + " 次）");
            return false;
        }
        byte[] payload = msg.ToByteArray();
        if (!m_transport.TrySendTo(clientId, MessageType.AmbientSoundsState, payload))
        {
            // 不记账 ⇒ 下一轮会重试。
            m_sendFailures++;
            LogProblem("send:" + clientId, "环境音状态发送失败（clientId=" + clientId + " " + volumes.Describe()
                + "）→ 该端听不到本次变化（下一轮会重试，累计 " + m_sendFailures + " 次）");
            return false;
        }

        m_sent++;
        // The ledger changes only after a successful send, so it always holds what the client was
        // last sent.
        m_lastSent[clientId] = volumes;
        return true;
    }

    /// <summary>
    /// Removes ledger entries whose id is not in m_peers by scanning the peer list once for each
    /// entry.
    /// </summary>
    private void PruneLastSent()
    {
        if (m_lastSent.Count == 0) return;
        m_staleClients.Clear();
        foreach (KeyValuePair<int, AmbientVolumes> kv in m_lastSent)
        {
            bool present = false;
            for (int i = 0; i < m_peers.Count; i++)
            {
                if (m_peers[i].ClientId == kv.Key)
                {
                    present = true;
                    break;
                }
            }
            if (!present)
                m_staleClients.Add(kv.Key);
        }
        for (int i = 0; i < m_staleClients.Count; i++)
            m_lastSent.Remove(m_staleClients[i]);
    }

    // ===== 客户端端接收与施加 =====

    private void OnAmbientSounds(MessageContext context, AmbientSoundsState message)
    {
        // Counted before any check, so ambientRecv includes messages dropped below.
        m_recv++;
        if (m_control?.IsHosting == true)
        {
            m_directionErrors++;
            LogProblem("event-on-host", "主机收到了 AMBIENT_SOUNDS_STATE（方向错误，clientId=" + context.ClientId + "）→ 丢弃（主机音频由本地 setter 驱动）");
            return;
        }
        // 世界副本尚未建立时只记账，状态照常交给端口。
        if (!m_port.IsClientReplica)
        {
            m_earlyBeforeWorld++;
            LogProblem("event-before-world", "客户端在世界副本建立前收到 AMBIENT_SOUNDS_STATE → 先缓存，世界建立后施加（累计 " + m_earlyBeforeWorld + " 条）");
        }
        if (!AmbientSoundCodec.TryDecode(message, out AmbientVolumes volumes, out string fail))
        {
            m_malformed++;
            LogProblem("malformed:" + fail, "AMBIENT_SOUNDS_STATE 载荷非法（" + fail + "，clientId=" + context.ClientId + "）→ 整条丢弃");
            return;
        }

        // 目的校验：目的 id 非 0 且与本机不符就丢（不应用别人的状态）；目的 id 为 0 ⇒ 当作「给我的」照常施加。
        int localId = m_transport?.LocalClientId ?? -1;
        if (message.TargetClientId != 0 && localId > 0 && (int)message.TargetClientId != localId)
        {
            m_skipped++;
            LogProblem("target-mismatch", "AMBIENT_SOUNDS_STATE 目标 clientId=" + message.TargetClientId + " 与本机 " + localId + " 不一致 → 丢弃（不施加别人的环境音）");
            return;
        }

        // revision 防重放 / 越序：只施加比上次更大的。
        if (message.Revision <= m_lastClientRevision)
        {
            // Equal revisions are rejected too, so a duplicate of the last applied state is
            // dropped.
            m_skipped++;
            LogProblem("stale", "AMBIENT_SOUNDS_STATE revision=" + message.Revision + " 不大于上次 " + m_lastClientRevision + " → 丢弃（重复 / 越序 / 重放）");
            return;
        }

        // The revision is recorded only after a successful apply, so a failed state is not treated
        // as stale if it arrives again.
        if (!m_port.ApplyClientVolumes(message.Revision, in volumes, out string applyFail))
        {
            m_applyFailures++;
            LogProblem("apply:" + applyFail, "环境音施加失败（revision=" + message.Revision + " " + volumes.Describe() + "）：" + applyFail
                + " → 本机三条循环保持上一状态（累计 " + m_applyFailures + " 次）");
            return;
        }

        m_lastClientRevision = message.Revision;
        m_applied++;
        // Logged once per connection; the flag is cleared on connect and disconnect edges.
        if (!m_clientFirstApplyLogged)
        {
            m_clientFirstApplyLogged = true;
            Log("ambient-sound: 已收到主机首条音量 " + volumes.Describe() + " → 本机 SubsystemAmbientSounds 每帧施加");
        }
    }

    // ===== 辅助 =====

    private void Log(string message) => m_context?.Diagnostics.Info(ModuleId, message);

    /// <summary>异常日志 10 s 节流（同一 key 10 秒内只出一行；不影响诊断计数）。</summary>
    private void LogProblem(string key, string message)
    {
        // Uses real time rather than tick time, because callers include message and session
        // callbacks that have no tick.
        long nowMs = (long)(Time.RealTime * 1000.0);
        // For example, a key logged at 20000 ms drops a repeat at 25000, while one at 30000 is
        // written and restarts the window. Keys embed reasons or client ids, so each combination
        // throttles separately.
        if (m_lastProblemMs.TryGetValue(key, out long lastMs) && nowMs - lastMs < ProblemLogMs)
            return;
        m_lastProblemMs[key] = nowMs;
        m_context?.Diagnostics.Warn(ModuleId, message);
    }

    /// <summary>每 ≤10 s / 模块下线时打印一次：卡住 / 无声一眼能看出在哪一段断了线。</summary>
    private string Summary() =>
        "ambientSent=" + m_sent + " ambientRecv=" + m_recv + " ambientApplied=" + m_applied
        + " ambientSkipped=" + m_skipped + " ambientNoAvatar=" + m_noAvatar + " ambientScanFailures=" + m_scanFailures
        + " ambientMalformed=" + m_malformed + " ambientSendFailures=" + m_sendFailures + " ambientEncodeFailures=" + m_encodeFailures
        + " ambientApplyFailures=" + m_applyFailures + " ambientDirectionErrors=" + m_directionErrors
        + " ambientIdleRounds=" + m_idleRounds + " ambientRounds=" + m_rounds
        + " ambientClients=" + m_lastClientCount + " ambientResyncs=" + m_resyncs
        + " ambientNoHostData=" + m_noHostData + " ambientEarlyBeforeWorld=" + m_earlyBeforeWorld
        + " ambientScanCapped=" + m_port.ScanCapped;
}
