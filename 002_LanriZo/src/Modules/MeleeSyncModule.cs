/*
 * Carries melee attacks between a local world port and the network. On a peer that is connected
 * but not hosting, each captured attack is sent at once as a request. On the host, local attacks
 * are queued and run in Tick, remote requests are checked and run as they arrive, and each outcome
 * is handed to a broadcast to player clients. Clients decode results, drop repeats by attacker and
 * sequence, and pass the rest to the port. Attach wires nothing unless all four ports are found;
 * it then installs shared combat random-stream state, which the host keeps in step by sending seed
 * and index snapshots that Tick retries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Melee;

namespace LanriZo.Modules;

/// <summary>
/// <b>近战攻击同步模块（可热插拔）</b>：玩家端发起攻击请求，主机裁决命中 / 伤害 / 剩余生命，
/// 并把裁决广播给攻击者和其它观测端。
///
/// <para>两端行为</para>
/// <list type="bullet">
/// <item>玩家端：本机攻击意图直接发成请求；用同一条共享战斗随机流在攻击当帧预测命中 / Miss，
/// 收到结果后确认或回滚；发送失败立刻回滚预测，绝不本地扣血。</item>
/// <item>主机：本机攻击意图进队列，在 Tick 里执行；远端请求经校验（来源、调试端、格式、流位置）后执行，
/// 结果广播给所有玩家端。</item>
/// </list>
/// </summary>
public sealed class MeleeSyncModule : IMultiplayerModule, IZalneRexMessageModule {
    /// <summary>
    /// Serves as the module id, the owner key for message registration and unregistration, and the
    /// tag on every diagnostics line.
    /// </summary>
    public const string ModuleIdText = "melee-sync";

    /// <summary>汇总日志最短周期（毫秒）。</summary>
    private const int SummaryLogMs = 10000;

    /// <summary>问题日志最短周期（毫秒）——近战不逐拍刷屏。</summary>
    private const int ProblemLogMs = 5000;

    /// <summary>本地攻击意图队列上限。</summary>
    private const int MaxPendingLocalAttacks = 64;

    private readonly ModuleDescriptor m_descriptor;
    /// <summary>
    /// Engine-facing adapter that receives the combat stream state, the sequence allocator and the
    /// Active flag, and executes, applies or rolls back attacks.
    /// </summary>
    private readonly IMeleeWorldPort m_port;

    /// <summary>
    /// Both stream states are created in Attach whatever the current role, because hosting is
    /// re-read on every tick and message; both are null before Attach and after Detach.
    /// </summary>
    private CombatRngHostState? m_hostRng;
    private CombatRngClientState? m_clientRng;
    /// <summary>
    /// The stored delegates let Detach unsubscribe only what Attach actually subscribed, since
    /// Attach can return before it reaches the subscription step.
    /// </summary>
    private Action<int, string, string, bool>? m_clientJoinedHandler;
    private Action<int, string>? m_clientLeftHandler;

    private IModuleContext? m_context;
    private ITransportPort? m_transport;
    private ITransportControlPort? m_control;
    private IPeerBroadcastPort? m_broadcast;
    private IMessageRegistryPort? m_messages;

    /// <summary>
    /// Set only once Attach has found every port; Tick and OnLocalAttackCaptured do nothing while
    /// it is false.
    /// </summary>
    private bool m_attached;
    /// <summary>
    /// Holds the last sequence handed out; starting from 0, the first value returned is 1.
    /// </summary>
    private long m_nextSequence;
    private long m_lastSummaryMs;

    /// <summary>
    /// The counters only ever increase and are never cleared in Detach, so Summary totals carry
    /// across a Detach and a later Attach.
    /// </summary>
    private long m_requestsSent;
    private long m_requestSendFailures;
    private long m_requestsReceived;
    private long m_requestsMalformed;
    private long m_requestsFromNonPlayer;
    private long m_requestsOnClient;
    private long m_hostExecuted;
    private long m_hostExecuteFailures;
    private long m_accepted;
    private long m_rejected;
    private long m_hits;
    private long m_misses;
    private long m_airSwings;
    private long m_resultsSent;
    private long m_resultsSentPeers;
    private long m_resultEncodeFailures;
    private long m_resultsReceived;
    private long m_resultDecodeFailures;
    private long m_resultsOnHost;
    private long m_resultsAccepted;
    private long m_resultsRejected;
    private long m_resultsDuplicate;
    private long m_resultApplyFailures;

    private long m_observed;
    private long m_localOverflow;
    private long m_predictionNotSent;
    private long m_outOfReach;
    private long m_cooldown;
    private long m_targetMissing;

    /// <summary>
    /// Filters incoming results by attacker client id and sequence on the client side; it is reset
    /// in Detach.
    /// </summary>
    private readonly MeleeResultDedupe m_dedupe = new();
    /// <summary>
    /// Filled only while hosting and capped at MaxPendingLocalAttacks; Tick drains it in full.
    /// </summary>
    private readonly Queue<MeleeLocalAttack> m_localAttacks = new();
    /// <summary>
    /// Counts rejections by the key that MeleeReasons.Key returns, so reason strings that share a
    /// key are counted together.
    /// </summary>
    private readonly Dictionary<string, long> m_rejectedByReason = new(StringComparer.Ordinal);

    /// <summary>问题日志去重：同一 key 在 <see cref="ProblemLogMs"/> 内只打一条。</summary>
    private readonly Dictionary<string, long> m_lastProblemMs = new(StringComparer.Ordinal);

    // 共享战斗随机流：主机的 seed 来源、遥测与待补发同步的玩家端。
    private readonly CombatRngTelemetry m_combatTelemetry = new();
    /// <summary>
    /// Read only by NextCombatSeed.
    /// </summary>
    private readonly global::Engine.Random m_seedRandom = new();
    /// <summary>
    /// Client ids still owed a stream sync. An id is added on join, on a failed send and on an
    /// index mismatch, and removed on a successful send or when the client leaves.
    /// </summary>
    private readonly HashSet<int> m_pendingSync = [];
    /// <summary>
    /// int.MinValue means no positive local client id has been seen yet.
    /// </summary>
    private int m_lastLocalClientId = int.MinValue;

    /// <summary>
    /// Both arguments are required; a null port or clock throws at once instead of failing later
    /// inside Tick.
    /// </summary>
    public MeleeSyncModule(IMeleeWorldPort port, Func<double> now) {
        m_port = port ?? throw new ArgumentNullException(nameof(port));
        // The clock returns seconds; Tick and Problem multiply by 1000 and truncate to whole
        // milliseconds.
        Now = now ?? throw new ArgumentNullException(nameof(now));
        m_descriptor = new ModuleDescriptor(ModuleIdText, "近战攻击（主机裁决命中 / 伤害，客户端只做预测表现并回滚）") {
            RequiresCapabilities = ["transport"],
            ProvidesCapabilities = ["player.melee"],
            HotPluggable = true
        };
    }

    /// <summary>时间源（秒，用于问题日志去重窗口）。</summary>
    public Func<double> Now { get; }

    public ModuleDescriptor Descriptor => m_descriptor;

    public string ModuleId => ModuleIdText;

    // ------------------------------------------------------------------ 汇总

    public long RequestsSent => m_requestsSent;
    public long RequestsReceived => m_requestsReceived;
    public long Accepted => m_accepted;
    public long Rejected => m_rejected;
    public long Hits => m_hits;
    public long Misses => m_misses;
    public long Observed => m_observed;
    public long ResultsReceived => m_resultsReceived;
    public long ResultsAccepted => m_resultsAccepted;
    public long ResultsRejected => m_resultsRejected;
    public long ResultsDuplicate => m_resultsDuplicate;
    public long ResultDecodeFailures => m_resultDecodeFailures;
    public long RequestsMalformed => m_requestsMalformed;

    /// <summary>拒绝原因逐项细分。</summary>
    public string RejectedReasonDetail() {
        // With counts cooldown=2 and out-of-reach=1 the result is "cooldown=2,out-of-reach=1",
        // listed in dictionary enumeration order.
        if (m_rejectedByReason.Count == 0) {
            return "none";
        }
        StringBuilder sb = new();
        foreach (KeyValuePair<string, long> entry in m_rejectedByReason) {
            if (sb.Length > 0) {
                sb.Append(',');
            }
            sb.Append(entry.Key).Append('=').Append(entry.Value);
        }
        return sb.ToString();
    }

    /// <summary>一行汇总。</summary>
    public string Summary() {
        return
            $"meleeReqSent={m_requestsSent} meleeReqSendFailed={m_requestSendFailures} meleeReqRecv={m_requestsReceived} meleeReqMalformed={m_requestsMalformed} meleeReqFromNonPlayer={m_requestsFromNonPlayer} meleeHostExecuted={m_hostExecuted} meleeHostFailed={m_hostExecuteFailures} meleeAccepted={m_accepted} meleeRejected={m_rejected} meleeRejected({RejectedReasonDetail()}) meleeHit={m_hits} meleeMiss={m_misses} meleeAirSwing={m_airSwings} meleeResultsSent={m_resultsSent} meleeResultsSentPeers={m_resultsSentPeers} meleeResultEncodeFailed={m_resultEncodeFailures} meleeResultsRecv={m_resultsReceived} meleeResultDecodeFailed={m_resultDecodeFailures} meleeResultOnHost={m_resultsOnHost} meleeResultAccepted={m_resultsAccepted} meleeResultRejected={m_resultsRejected} meleeResultDuplicate={m_resultsDuplicate} meleeResultApplyFailed={m_resultApplyFailures} meleeObserved={m_observed} meleeOutOfReach={m_outOfReach} meleeCooldown={m_cooldown} meleeTargetMissing={m_targetMissing} meleePredictionNotSent={m_predictionNotSent} meleeLocalOverflow={m_localOverflow}"
            + $" · {m_combatTelemetry.Describe()}";
    }

    public string StatusLine() => $"melee: {Summary()} · {m_port.Describe()}";

    // ------------------------------------------------------------------ IMultiplayerModule

    public void Attach(IModuleContext context) {
        // The context is stored before any port lookup so that Error can still log when a lookup
        // fails.
        m_context = context;
        // Each failed lookup returns with m_attached still false, so the module stays inert. Ports
        // found before the failure stay assigned.
        if (!context.TryGetPort<ITransportPort>(out m_transport)
            || m_transport == null) {
            Error("没有拿到传输端口（transport 能力缺失）→ 近战攻击不启用（两端都走原生）");
            return;
        }

        if (!context.TryGetPort<ITransportControlPort>(out m_control)
            || m_control == null) {
            Error("没有拿到通道控制端口（ITransportControlPort）→ 不启用在近战（不猜方向）");
            return;
        }

        if (!context.TryGetPort<IMessageRegistryPort>(out m_messages)
            || m_messages == null) {
            Error("没有拿到消息注册表（IMessageRegistryPort）→ 收不到攻击请求 / 结果");
            return;
        }

        // 主机必须能广播（裁决要送达玩家端 + 观测端）。
        if (!context.TryGetPort<IPeerBroadcastPort>(out m_broadcast)
            || m_broadcast == null) {
            Error("没有拿到玩家端广播端口（IPeerBroadcastPort）→ 主机无法把裁决广播给观测端，近战不启用（不猜发送目标）");
            return;
        }

        // The host state is given NextCombatSeed to draw seeds for new streams. Both states share
        // one telemetry object, so Summary reports host and client counts together.
        m_hostRng = new CombatRngHostState(NextCombatSeed, m_combatTelemetry);
        m_clientRng = new CombatRngClientState(m_combatTelemetry);
        m_port.CombatRngHost = m_hostRng;
        m_port.CombatRngClient = m_clientRng;
        m_port.CombatTelemetry = m_combatTelemetry;

        m_clientJoinedHandler = OnCombatClientJoined;
        m_clientLeftHandler = OnCombatClientLeft;
        // Join and leave events drive the host's per-client streams; the handlers return early
        // unless this peer is hosting.
        m_transport.ClientJoined += m_clientJoinedHandler;
        m_transport.ClientLeft += m_clientLeftHandler;

        // Tick reinstalls this allocator whenever it finds the property null.
        m_port.SequenceAllocator = AllocateSequence;
        m_port.LocalAttackCaptured += OnLocalAttackCaptured;
        m_messages.Registry.RegisterModule(this);

        // Set last, so no tick or captured attack is handled against a partly wired module.
        m_attached = true;
        Info($"近战攻击就绪：主机裁决命中 / 伤害 / 剩余生命并广播给攻击者 + 观测端；客户端用**同一条战斗随机流**在攻击当帧预测命中 / Miss（结果确认或回滚）；距离 = min(请求 reach + 0.5 m, {Fmt(m_port.ServerMaxReach)} m 配置上限, {Fmt(m_port.HostEngineReach)} m 引擎 reach)；共享战斗随机流 = 每 (clientId, slot) 一条 LCG（append-only id 99）");
    }

    public void Register(MessageRegistry registry) {
        if (registry == null) {
            throw new ArgumentNullException(nameof(registry));
        }

        // Removing everything this owner registered first means a repeated Register call replaces
        // the three handlers instead of leaving old ones behind.
        registry.UnregisterOwner(ModuleId);
        registry.Register((int)MessageType.MeleeAttackRequest, MeleeAttackRequest.Parser,
            new DelegateMessageHandler<MeleeAttackRequest>(OnRequestMessage), ModuleId);
        registry.Register((int)MessageType.MeleeAttackResult, MeleeAttackResult.Parser,
            new DelegateMessageHandler<MeleeAttackResult>(OnResultMessage), ModuleId);
        // 共享战斗随机流消息——append-only id 99。
        registry.Register((int)MessageType.CombatRngSync, CombatRngSync.Parser,
            new DelegateMessageHandler<CombatRngSync>(OnCombatRngSyncMessage), ModuleId);
    }

    public void Detach(ModuleDetachReason reason) {
        // The status is captured before teardown so the final log line shows the module's state
        // before its ports and streams are cleared.
        string lastStatus = StatusLine();
        // 先从传输端口卸掉玩家端加入 / 离开订阅
        if (m_transport != null) {
            if (m_clientJoinedHandler != null) {
                m_transport.ClientJoined -= m_clientJoinedHandler;
            }
            if (m_clientLeftHandler != null) {
                m_transport.ClientLeft -= m_clientLeftHandler;
            }
        }
        if (m_port != null) {
            // Each port write has its own try, so a throwing setter cannot stop the remaining
            // teardown steps.
            try {
                m_port.LocalAttackCaptured -= OnLocalAttackCaptured;
            } catch (Exception) {
            }
            try {
                m_port.SequenceAllocator = null;
            } catch (Exception) {
            }
            try {
                m_port.CombatRngClient = null;
                m_port.CombatRngHost = null;
                m_port.CombatTelemetry = null;
            } catch (Exception) {
            }
            try {
                m_port.Active = false;
            } catch (Exception) {
            }
        }

        if (m_messages != null) {
            try {
                m_messages.Registry.UnregisterOwner(ModuleId);
            } catch (Exception) {
            }
        }

        // Queued attacks, the dedupe window, reason counts, log throttles and pending syncs are
        // discarded; the plain counters are kept.
        m_localAttacks.Clear();
        m_dedupe.Reset();
        m_rejectedByReason.Clear();
        m_lastProblemMs.Clear();
        m_pendingSync.Clear();
        // Streams are reset before the references are dropped, so any other holder of these
        // objects also sees them emptied.
        m_hostRng?.Reset();
        m_clientRng?.Reset();
        m_hostRng = null;
        m_clientRng = null;
        m_lastLocalClientId = int.MinValue;
        m_messages = null;
        m_broadcast = null;
        m_control = null;
        m_transport = null;
        m_attached = false;
        Info($"近战攻击下线（{reason}）：{lastStatus}");
    }

    public void Tick(in ModuleTickContext tick) {
        if (!m_attached) {
            return;
        }

        try {
            // If Pump throws, the port is switched off and the rest of the tick is skipped,
            // including the attack queue, which waits for a later tick.
            m_port.Pump();
        } catch (Exception ex) {
            Problem("pump", $"近战引擎适配器 Pump 异常（{ex.GetType().Name} {ex.Message}）→ 本帧不接管攻击输入");
            m_port.Active = false;
            return;
        }

        bool hosting = m_control != null && m_control.IsHosting;
        bool connected = m_transport != null && m_transport.IsConnected;

        // Active needs the tick to report connected and this peer to be either hosting or
        // connected on its transport.
        m_port.Active = tick.IsConnected && (hosting || connected);

        if (m_port.SequenceAllocator == null) {
            m_port.SequenceAllocator = AllocateSequence;
        }

        // 主机补发待发的战斗随机流同步；玩家端跟踪本机传输编号的变化。
        if (hosting) {
            // Only the host sends stream syncs; a non-host instead watches its local client id so
            // it can drop streams when that id changes.
            FlushPendingSync();
        } else {
            PumpClientRngIdentity(connected);
        }

        // 主机执行本机排队的攻击意图。
        while (m_localAttacks.Count > 0) {
            MeleeLocalAttack localAttack = m_localAttacks.Dequeue();
            MeleeAttackRequestData request = localAttack.Request;
            if (hosting) {
                HandleHostAttack(0, in request);
            } else {
                m_predictionNotSent++;
                Problem("not-hosted", $"本端在排队期间不再是主机 → 攻击 {request.Describe()} 没有执行（不本地扣血、不伪造结果）");
                m_port.NoteRequestNotSent(in request, "not-hosted");
            }
        }

        // m_lastSummaryMs starts at 0, so the first status line appears once the clock passes 10
        // s. After that it appears at most every 10 s, and only while this peer is active or has
        // traffic.
        long nowMs = (long)(Now() * 1000.0);
        if (nowMs - m_lastSummaryMs >= SummaryLogMs) {
            m_lastSummaryMs = nowMs;
            if (hosting || connected || m_requestsSent > 0 || m_requestsReceived > 0 || m_resultsSent > 0 || m_resultsReceived > 0) {
                Info(StatusLine());
            }
        }
    }

    // ------------------------------------------------------------------ 战斗随机流（append-only id 99）

    /// <summary>主机为新的战斗随机流拉一个 seed。</summary>
    private ulong NextCombatSeed() {
        // Each 32-bit draw is cast to uint first so a negative int does not sign-extend into the
        // upper half. Draws 1 and 2 give 0x0000000100000002.
        ulong hi = (uint)m_seedRandom.Int();
        ulong lo = (uint)m_seedRandom.Int();
        return (hi << 32) | lo;
    }

    private void OnCombatClientJoined(int clientId, string name, string identity, bool rejoin) {
        // Only the host builds streams, and only for positive client ids.
        if (clientId <= 0 || m_control == null || !m_control.IsHosting) {
            return;
        }
        if (m_hostRng == null) {
            return;
        }
        // The client is marked pending before the send; a successful send clears the mark, and a
        // failure leaves it for FlushPendingSync. The rejoin flag becomes the sync's reset flag.
        int streams = m_hostRng.EnsureClient(clientId);
        m_pendingSync.Add(clientId);
        bool sent = SendCombatRngSync(clientId, rejoin);
        Info($"共享战斗随机流：玩家端 clientId={clientId}{(rejoin ? "（重连）" : "")} 建立 {streams} 条流 → {(sent ? "已发送 seed+index" : "发送失败，将在下一拍重试")}");
    }

    private void OnCombatClientLeft(int clientId, string reason) {
        if (m_hostRng == null) {
            return;
        }
        // The removal count is used only to decide whether to log.
        int removed = m_hostRng.RemoveClient(clientId);
        m_pendingSync.Remove(clientId);
        if (removed > 0) {
            Info($"共享战斗随机流：玩家端 clientId={clientId} 离开（{reason}）→ 丢弃它的 {removed} 条会话流");
        }
    }

    private void FlushPendingSync() {
        if (m_pendingSync.Count == 0 || m_transport == null) {
            return;
        }
        // The set is copied because SendCombatRngSync adds to and removes from m_pendingSync
        // during the loop. Clients that are not sendable yet stay pending.
        List<int> pending = new(m_pendingSync);
        for (int i = 0; i < pending.Count; i++) {
            int clientId = pending[i];
            if (m_transport.IsClientSendable(clientId)) {
                SendCombatRngSync(clientId, false);
            }
        }
    }

    private bool SendCombatRngSync(int clientId, bool reset) {
        if (m_transport == null || m_hostRng == null) {
            Problem("rng-sync-no-port", "共享战斗随机流：没有传输 / 主机流状态 → 无法发送同步");
            return false;
        }
        // An empty snapshot returns false without changing the pending set, so a client already
        // pending is tried again next tick.
        CombatRngSyncEntry[] streams = m_hostRng.SnapshotClient(clientId);
        if (streams.Length == 0) {
            Problem("rng-sync-empty", $"共享战斗随机流：clientId={clientId} 没有任何流 → 不发送空同步（明确失败）");
            return false;
        }
        // Each sync is stamped with the port's authoritative tick.
        CombatRngSyncData data = new(ServerTickNow(), reset, streams);
        byte[] payload;
        bool sent;
        try {
            payload = CombatRngCodec.Encode(in data);
        } catch (Exception ex) {
            Problem("rng-sync-encode", $"共享战斗随机流编码失败（{ex.GetType().Name} {ex.Message}）→ 玩家端继续用旧流（下一拍重试）");
            return false;
        }
        try {
            sent = m_transport.TrySendTo(clientId, MessageType.CombatRngSync, payload);
        } catch (Exception ex) {
            sent = false;
            Problem("rng-sync-exception", $"共享战斗随机流发送异常（{ex.GetType().Name} {ex.Message}）");
        }
        if (!sent) {
            // Re-adding covers the call from OnRequestMessage as well as retries, so every failed
            // send is tried again on the next hosting tick.
            m_pendingSync.Add(clientId);
            Problem("rng-sync-send", $"共享战斗随机流没有发给 clientId={clientId}（连接不可达 / 背压）→ 保留待发，下一拍重试");
            return false;
        }
        m_pendingSync.Remove(clientId);
        m_combatTelemetry.CombatRngSyncSent++;
        return true;
    }

    private void PumpClientRngIdentity(bool connected) {
        // A missing transport counts as id -1, the same as an id not yet assigned.
        int localClientId = m_transport?.LocalClientId ?? -1;
        // Losing the id resets streams once and clears the throttle for the reset warning, so the
        // next id change is logged at once. For ids -1, 5, 5, 7: -1 does nothing, 5 is recorded,
        // the second 5 is ignored, and 7 resets streams and counts a resync.
        if (localClientId <= 0) {
            if (m_lastLocalClientId != int.MinValue) {
                m_clientRng?.Reset();
                m_lastLocalClientId = int.MinValue;
                m_lastProblemMs.Remove("rng-client-reset");
            }
            return;
        }
        if (localClientId == m_lastLocalClientId) {
            return;
        }
        if (m_lastLocalClientId != int.MinValue) {
            m_clientRng?.Reset();
            m_combatTelemetry.CombatRngResync++;
            Problem("rng-client-reset", $"客户端传输编号已更换（{m_lastLocalClientId} → {localClientId}）→ 丢弃旧战斗随机流，等待主机重发 seed+index（不重放缺失结果）");
        }
        m_lastLocalClientId = localClientId;
    }

    private void OnCombatRngSyncMessage(MessageContext context, CombatRngSync message) {
        m_combatTelemetry.CombatRngSyncRecv++;
        // Syncs flow only from host to client, so a host ignores any it receives.
        if (m_control != null && m_control.IsHosting) {
            Problem("rng-sync-on-host", "主机收到了 COMBAT_RNG_SYNC（方向错误）→ 忽略");
            return;
        }
        if (!CombatRngCodec.TryDecode(message, out CombatRngSyncData data, out string error)) {
            Problem("rng-sync-malformed", $"共享战斗随机流同步畸形（{error}）→ 整条拒绝");
            return;
        }
        int localClientId = m_transport?.LocalClientId ?? -1;
        if (localClientId <= 0) {
            Problem("rng-sync-no-client", $"收到共享战斗随机流同步，但本地传输编号还没分配（{localClientId}）→ 丢弃，等握手完成");
            return;
        }
        if (m_clientRng == null) {
            Problem("rng-sync-no-state", "收到共享战斗随机流同步，但客户端流状态不存在 → 丢弃");
            return;
        }
        // The slot 0 index is captured first so the log line can show it before and after the
        // sync.
        long previousIndex = m_clientRng.IndexOf(0);
        // If the sync cannot be applied, the client keeps its old streams unchanged.
        if (!m_clientRng.ApplySync(localClientId, data.Streams, data.Reset, out int applied, out string? applyError)) {
            Problem("rng-sync-apply", $"共享战斗随机流同步无法应用：{applyError ?? "端口没有给原因"} → 保持旧流");
            return;
        }
        if (data.Reset) {
            m_combatTelemetry.CombatRngResync++;
        }
        Info($"共享战斗随机流：收到主机同步 clientId={localClientId} 流={applied}{(data.Reset ? "（重连重建）" : "")} index0 {previousIndex}→{m_clientRng.IndexOf(0)} · {m_clientRng.Describe()}");
    }

    // ------------------------------------------------------------------ 请求 / 结果

    private void SendRequest(in MeleeAttackRequestData request) {
        if (m_messages == null) {
            m_requestSendFailures++;
            m_predictionNotSent++;
            Problem("no-message-layer", $"攻击请求 {request.Describe()} 没有消息层可发 → 回滚预测（客户端绝不本地扣血）");
            m_port.NoteRequestNotSent(in request, "no-message-layer");
            return;
        }
        // Counted before the attempt, so a failed send appears in both the sent and the
        // send-failed totals.
        m_requestsSent++;
        bool sent;
        try {
            // The request is sent with destination 0.
            sent = m_messages.Sender.Send<MeleeAttackRequest>(0, MeleeCodec.EncodeRequest(in request));
        } catch (Exception ex) {
            sent = false;
            Problem("send-exception", $"攻击请求 {request.Describe()} 发送异常（{ex.GetType().Name} {ex.Message}）");
        }
        if (!sent) {
            m_requestSendFailures++;
            m_predictionNotSent++;
            Problem("send-failed", $"攻击请求 {request.Describe()} 发送失败（通道不可用 / 未注册）→ 立刻回滚预测，不本地扣血");
            m_port.NoteRequestNotSent(in request, "send-failed");
        }
    }

    private void OnRequestMessage(MessageContext context, MeleeAttackRequest message) {
        m_requestsReceived++;
        // The checks run in order: direction, then positive sender id, then player status, then
        // decode. Each failure returns before any execution.
        if (m_control == null || !m_control.IsHosting) {
            m_requestsOnClient++;
            Problem("request-on-client", "客户端收到了近战请求（方向错误）→ 忽略");
            return;
        }
        if (context.ClientId <= 0) {
            m_requestsFromNonPlayer++;
            Problem("request-source", $"近战请求的发送方 clientId={context.ClientId} 不是玩家端连接 → 拒绝（不猜发起者）");
            return;
        }
        // When no broadcast port is present, the check for a debug client is skipped.
        if (m_broadcast != null && !m_broadcast.IsPlayerClient(context.ClientId)) {
            m_requestsFromNonPlayer++;
            Problem("request-debug-peer", $"clientId={context.ClientId} 是调试端（只读）→ 拒绝它的近战请求");
            return;
        }
        if (!MeleeCodec.TryDecode(message, out MeleeAttackRequestData request, out string error)) {
            m_requestsMalformed++;
            Problem("request-malformed", $"近战请求畸形（{error}）→ 整条拒绝，不执行");
            return;
        }
        bool resync = false;
        // The expected index comes from NextIndex for the key (sender client id, attacker slot). A
        // mismatch does not block the attack: it still runs, and the client is flagged for a
        // resync.
        if (m_hostRng != null) {
            CombatRngKey key = new(context.ClientId, request.AttackerSlot);
            long hostIndex = m_hostRng.NextIndex(in key);
            if (request.AttackIndex != hostIndex) {
                resync = true;
                m_combatTelemetry.CombatRngMismatch++;
                Problem("rng-index-mismatch", $"近战请求的 attack_index={request.AttackIndex} 与主机流位置 {hostIndex} 不一致（attacker={context.ClientId}:{request.AttackerSlot}）→ 主机按自己的 index 结算，并给该客户端补发 seed+index");
            }
        }
        HandleHostAttack(context.ClientId, in request);
        // The resync is sent after HandleHostAttack, so the result broadcast is attempted before
        // the new seed and index.
        if (resync && context.ClientId > 0) {
            m_pendingSync.Add(context.ClientId);
            SendCombatRngSync(context.ClientId, false);
        }
    }

    /// <summary>
    /// sourceClientId is 0 for attacks raised on the host itself and the sender id for remote
    /// requests.
    /// </summary>
    private void HandleHostAttack(int sourceClientId, in MeleeAttackRequestData request) {
        m_hostExecuted++;
        MeleeAttackResultData result;
        string? failure;
        bool executed;
        try {
            executed = m_port.TryExecuteAuthoritative(sourceClientId, in request, out result, out failure);
        } catch (Exception ex) {
            executed = false;
            result = default;
            failure = "host-execute-exception-" + ex.GetType().Name;
            Problem("execute-exception", $"主机执行近战 {request.Describe()} 抛异常（{ex.GetType().Name} {ex.Message}）");
        }
        // A failed or throwing execution still produces an explicit rejected result, so the
        // attacker always gets an answer. The reason falls back to "host-unavailable" when the
        // port gives none.
        if (!executed) {
            m_hostExecuteFailures++;
            result = MeleeResults.Rejected(in request, sourceClientId, request.AttackerSlot,
                string.IsNullOrEmpty(failure) ? "host-unavailable" : failure, ServerTickNow(), 0f, 0f,
                m_port.ServerMaxReach, m_port.HostEngineReach, request.EyePosition, request.LookDirection, -1f, 0L, -1L);
            Problem("host-execute", $"主机未能执行近战 {request.Describe()}：{failure ?? "端口没有给原因"} → 回执明确拒绝");
        }
        // An accepted attack on an air target counts as an air swing whatever its Hit flag; other
        // accepted attacks count as a hit or a miss.
        if (result.Accepted) {
            m_accepted++;
            if (result.Target.IsAir) {
                m_airSwings++;
            } else if (result.Hit) {
                m_hits++;
            } else {
                m_misses++;
            }
        } else {
            m_rejected++;
            BumpReason(result.Reason);
        }
        BroadcastResult(in result);
    }

    /// <summary>
    /// This counter also counts a missing broadcast port and broadcast exceptions, not only
    /// encoding errors.
    /// </summary>
    private void BroadcastResult(in MeleeAttackResultData result) {
        if (m_broadcast == null) {
            m_resultEncodeFailures++;
            Problem("no-broadcast", $"近战结果 seq={result.Sequence} 没有广播端口 → 攻击者 / 观测端收不到（明确失败）");
            return;
        }
        byte[] payload;
        int peers;
        try {
            payload = MeleeCodec.Encode(in result);
        } catch (Exception ex) {
            m_resultEncodeFailures++;
            Problem("result-encode", $"近战结果 {result.Describe()} 编码失败（{ex.GetType().Name} {ex.Message}）→ 本拍不广播");
            return;
        }
        try {
            peers = m_broadcast.BroadcastToPlayers(MessageType.MeleeAttackResult, payload);
        } catch (Exception ex) {
            m_resultEncodeFailures++;
            Problem("result-broadcast", $"近战结果 seq={result.Sequence} 广播异常（{ex.GetType().Name} {ex.Message}）");
            return;
        }
        m_resultsSent++;
        // Adds the number of players the broadcast reached, so resultsSentPeers / resultsSent
        // gives the average fan-out.
        m_resultsSentPeers += peers;
    }

    private void OnResultMessage(MessageContext context, MeleeAttackResult message) {
        m_resultsReceived++;
        // Results flow only from host to clients, so a host ignores any it receives.
        if (m_control != null && m_control.IsHosting) {
            m_resultsOnHost++;
            Problem("result-on-host", "主机收到了近战结果（方向错误）→ 忽略");
            return;
        }
        if (!MeleeCodec.TryDecode(message, out MeleeAttackResultData result, out string error)) {
            m_resultDecodeFailures++;
            Problem("result-malformed", $"近战结果畸形（{error}）→ 整条拒绝，不做表现");
            return;
        }
        // Duplicates are filtered before the accepted and rejected counts, so repeats do not
        // inflate them or reach the port a second time.
        if (!m_dedupe.TryAccept(result.AttackerClientId, result.Sequence)) {
            m_resultsDuplicate++;
            Problem("result-duplicate", $"近战结果重复 / 陈旧（attacker={result.AttackerClientId} seq={result.Sequence}）→ 忽略，不重放");
            return;
        }
        if (result.Accepted) {
            m_resultsAccepted++;
        } else {
            m_resultsRejected++;
            BumpReason(result.Reason);
        }
        // Results for attacks made by other clients count as observed; this peer's own results
        // confirm or roll back its prediction.
        if (m_transport != null && result.AttackerClientId != m_transport.LocalClientId) {
            m_observed++;
        }
        try {
            if (!m_port.ApplyResult(in result, out string? applyError)) {
                m_resultApplyFailures++;
                Problem("result-apply", $"近战结果 {result.Describe()} 表现失败：{applyError ?? "端口没有给原因"}");
            }
        } catch (Exception ex) {
            m_resultApplyFailures++;
            Problem("result-apply-exception", $"近战结果 {result.Describe()} 表现异常（{ex.GetType().Name} {ex.Message}）");
        }
    }

    private long AllocateSequence() {
        m_nextSequence++;
        // If the counter ever steps past long.MaxValue in an unchecked context, it wraps negative
        // and restarts at 1, so sequences stay positive.
        if (m_nextSequence <= 0) {
            m_nextSequence = 1;
        }
        return m_nextSequence;
    }

    private void OnLocalAttackCaptured(MeleeLocalAttack attack) {
        if (!m_attached) {
            return;
        }
        // Hosting and connection are read at capture time. A connected non-host sends at once, a
        // host queues the attack for Tick, and anything else is reported to the port as not sent.
        bool hosting = m_control != null && m_control.IsHosting;
        bool connected = m_transport != null && m_transport.IsConnected;
        if (!hosting) {
            MeleeAttackRequestData request = attack.Request;
            if (connected) {
                SendRequest(in request);
                return;
            }
            m_predictionNotSent++;
            Problem("not-connected", $"本端既不是主机也没有连接 → 攻击 {request.Describe()} 没有发出（不本地扣血、不伪造结果）");
            m_port.NoteRequestNotSent(in request, "not-connected");
            return;
        }
        // When the queue already holds 64 attacks, the new attack is dropped and reported as not
        // sent, so its prediction is rolled back.
        if (m_localAttacks.Count >= MaxPendingLocalAttacks) {
            m_localOverflow++;
            Problem("local-overflow", $"本地攻击意图队列已满（{MaxPendingLocalAttacks}）→ 丢弃 {attack.Request.Describe()}（回滚它的预测）");
            m_predictionNotSent++;
            MeleeAttackRequestData dropped = attack.Request;
            m_port.NoteRequestNotSent(in dropped, "local-queue-full");
            return;
        }
        m_localAttacks.Enqueue(attack);
    }

    private long ServerTickNow() => m_port.AuthoritativeTick;

    private void BumpReason(string reason) {
        // A key of "cooldown" adds one to both m_rejectedByReason["cooldown"] and m_cooldown;
        // other keys update only the dictionary.
        string key = MeleeReasons.Key(reason);
        m_rejectedByReason.TryGetValue(key, out long count);
        m_rejectedByReason[key] = count + 1;
        switch (key) {
            case "out-of-reach":
                m_outOfReach++;
                break;
            case "cooldown":
                m_cooldown++;
                break;
            case "target-missing":
                m_targetMissing++;
                break;
        }
    }

    private static string Fmt(float value) {
        // NaN and both infinities all print as "NaN"; finite values keep up to two decimals with
        // invariant culture, so 3.14159 prints as "3.14" and 3 as "3".
        if (!float.IsFinite(value)) {
            return "NaN";
        }
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private void Info(string message) {
        m_context?.Diagnostics.Info(ModuleId, message);
    }

    private void Error(string message) {
        m_context?.Diagnostics.Error(ModuleId, message, null);
    }

    private void Problem(string key, string message) {
        long nowMs = (long)(Now() * 1000.0);
        // A suppressed call does not update the timestamp. For key "pump", calls at 1.0 s, 3.0 s
        // and 6.0 s log the first, skip the second and log the third.
        if (m_lastProblemMs.TryGetValue(key, out long lastMs) && nowMs - lastMs < ProblemLogMs) {
            return;
        }
        m_lastProblemMs[key] = nowMs;
        m_context?.Diagnostics.Warn(ModuleId, message);
    }

    /// <summary>
    /// The explicit interface member forwards to the public Tick, so both call paths run the same
    /// code.
    /// </summary>
    void IMultiplayerModule.Tick(in ModuleTickContext tick) {
        Tick(in tick);
    }
}
