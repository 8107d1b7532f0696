/*
 * Runs the client and host halves of a request/answer exchange that lets a player damage its own
 * avatar, with both halves living in one instance and the role picked at runtime from the
 * transport control port. Tick drives the client half: each local slot is polled, the press gate
 * decides whether the press becomes a request, and a sent request is kept as pending until a
 * matching result arrives or the sweep releases it. The host half runs inside the message
 * handlers: a request passes source, decode, ownership and cooldown checks, the port applies the
 * damage, and SendResult answers over the transport. Attach must find all three ports before
 * anything runs, because every entry point checks m_attached. Detach undoes the subscriptions and
 * clears all per-session maps but keeps the lifetime counters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.SelfDamage;

namespace LanriZo.Modules
{
    /// <summary>
    /// "Self damage" module (the skull button in the character-info panel).
    ///
    /// <para>The client never decides damage itself: a confirmed button press on a local slot
    /// sends <see cref="PlayerSelfDamageRequest"/> (106). The host checks the sender owns the
    /// request, applies a per-key cooldown, and asks the port to injure the matching avatar.
    /// The host answers with <see cref="PlayerSelfDamageResult"/> (107); every rejection
    /// carries a reason code.</para>
    ///
    /// <para>On the client a 107 is only applied when it matches an outstanding request for
    /// the same player key and sequence. An accepted result replays the hurt feedback; a
    /// rejected one restores the last host-authority health. Unanswered requests are released
    /// after a timeout and never re-sent.</para>
    /// </summary>
    public sealed class PlayerSelfDamageModule : IMultiplayerModule, IZalneRexMessageModule
    {
        /// <summary>The module id string ("self-damage").</summary>
        public const string ModuleIdText = "self-damage";

        // 10 s summary + 10 s per-key problem cadence: worst case one line per 10 s.
        private const int SummaryLogMs = 10000;
        /// <summary>
        /// Problem uses this window separately for each problem key, so different keys can each
        /// warn once per 10 s in the same period.
        /// </summary>
        private const int ProblemLogMs = 10000;
        /// <summary>5 s pending timeout: an unanswered request is dropped and the key may be
        /// re-requested.</summary>
        private const int PendingTimeoutMs = 5000;
        /// <summary>Client-side pending sweep throttle (at most every 250 ms).</summary>
        private const int PendingSweepMs = 250;

        private readonly ModuleDescriptor m_descriptor;
        private readonly IPlayerSelfDamagePort m_port;
        /// <summary>
        /// The clock returns seconds. Each user multiplies by 1000 and truncates to whole
        /// milliseconds, so 12.3456 s becomes 12345 ms.
        /// </summary>
        private readonly Func<double> m_now;
        private IModuleContext m_context;
        private ITransportPort m_transport;
        private ITransportControlPort m_control;
        private IMessageRegistryPort m_messages;
        /// <summary>
        /// This is set only at the end of a fully successful Attach. Tick, OnRequestMessage and
        /// OnResultMessage all return at once while it is false.
        /// </summary>
        private bool m_attached;
        /// <summary>
        /// This is true while the client path is active, so ClearClientState runs once on the tick
        /// the module leaves that state and not on every idle tick.
        /// </summary>
        private bool m_worldReady;
        /// <summary>
        /// This holds the last sequence committed to a send attempt. It starts at 0, so the first
        /// request carries 1. ClearClientState does not reset it, so sequences keep rising across
        /// sessions.
        /// </summary>
        private long m_nextSequence;
        /// <summary>
        /// This starts at 0, so the first sweep with pending requests is never throttled.
        /// </summary>
        private long m_lastPendingSweepMs;
        private long m_lastSummaryMs;
        /// <summary>
        /// This holds the slots whose last poll succeeded. A poll failure is counted and warned
        /// only when a slot drops out of this set, not on every failing frame.
        /// </summary>
        private readonly HashSet<int> m_localSlots = new HashSet<int>();
        /// <summary>
        /// The gate turns each button sample into one action. TickClient only acts on SendRequest
        /// and counts the suppression variants.
        /// </summary>
        private readonly PlayerSelfDamagePressGate m_gate = new PlayerSelfDamagePressGate();

        // --- Client result state ------------------------------------------------------
        // Victim identity is the PlayerKey (= the slot of the human roster).
        private sealed class PendingRequest { public long Sequence; public long SentAtMs; }
        /// <summary>
        /// This holds at most one request per player key. TickClient refuses a new send while the
        /// key is present, and OnResultMessage and SweepPending are the only places that remove
        /// entries.
        /// </summary>
        private readonly Dictionary<Players.PlayerKey, PendingRequest> m_pending = new Dictionary<Players.PlayerKey, PendingRequest>();
        /// <summary>
        /// This is a scratch list shared by SweepPending and OnClientLeft. Keys are copied into it
        /// so the dictionaries are never changed while they are being enumerated.
        /// </summary>
        private readonly List<Players.PlayerKey> m_pendingKeys = new List<Players.PlayerKey>(4);

        /// <summary>
        /// These lifetime counters are only read by StatusLine and the public properties. Detach
        /// leaves them untouched.
        /// </summary>
        private long m_sent;
        private long m_sendFailures;
        private long m_pollFailures;
        private long m_localSlotAppears;
        private long m_suppressedSamePress;
        private long m_suppressedDead;
        private long m_suppressedAlreadySent;
        private long m_suppressedNoAuthority;
        private long m_suppressedInvalidSequence;
        private long m_suppressedPending;
        private long m_timeouts;
        private long m_resultRecv;
        private long m_resultDecodeFailures;
        private long m_staleResults;
        private long m_clientAccepted;
        private long m_clientRejected;
        private long m_applyFailures;
        private long m_rollbacks;
        private long m_rollbackFailures;
        private long m_feedbackSound;
        private long m_redoutArmed;
        private long m_redoutFrames;
        private long m_redoutRefreshFailures;
        /// <summary>
        /// The keys often embed the player key, as in "timeout:" + key, so each player key
        /// throttles its own warnings.
        /// </summary>
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);

        // --- Host-side counters -------------------------------------------------------
        private readonly HashSet<int> m_clients = new HashSet<int>();
        // Host-apply cooldown keyed by victim key.
        private readonly Dictionary<Players.PlayerKey, long> m_lastHostApplyMs = new Dictionary<Players.PlayerKey, long>();
        /// <summary>
        /// These host counters are bumped in OnRequestMessage and SendResult. HostRejected sums
        /// only part of them.
        /// </summary>
        private long m_received;
        private long m_requestsMalformed;
        private long m_wrongOwner;
        private long m_wrongDirection;
        private long m_notAlive;
        private long m_unknownPlayer;
        private long m_invalid;
        private long m_cooldown;
        private long m_applyFailed;
        private long m_hostAccepted;
        private long m_resultsSent;
        private long m_resultSendFailures;
        private long m_resultEncodeFailures;
        private long m_requestsOnClient;
        private long m_resultsOnHost;
        /// <summary>
        /// These maps count rejections by reason code. Bump stores empty or null codes as
        /// "unknown", and Detail renders the maps in the status line.
        /// </summary>
        private readonly Dictionary<string, long> m_hostRejectedByReason = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> m_clientRejectedByReason = new Dictionary<string, long>(StringComparer.Ordinal);

        /// <summary>
        /// <paramref name="port"/> carries the engine seams this module drives: the local
        /// button poll, the host-side injure, and the client-side result presentation.
        /// </summary>
        public PlayerSelfDamageModule(IPlayerSelfDamagePort port, Func<double> now)
        {
            // Both dependencies are required; a null port or clock throws at construction.
            m_port = port ?? throw new ArgumentNullException(nameof(port));
            m_now = now ?? throw new ArgumentNullException(nameof(now));
            // The module declares that it needs the "transport" capability and provides
            // "player.selfdamage". HotPluggable lets it be attached and detached while running.
            m_descriptor = new ModuleDescriptor(ModuleIdText, "自我伤害（骷髅按钮）：客户端只发请求，主机裁决后在主机侧 Injure，结果驱动表现")
            {
                RequiresCapabilities = new[] { "transport" },
                ProvidesCapabilities = new[] { "player.selfdamage" },
                HotPluggable = true,
            };
        }

        /// <summary>Clock (seconds) used by the module.</summary>
        public Func<double> Now { get { return m_now; } }

        /// <inheritdoc />
        public ModuleDescriptor Descriptor { get { return m_descriptor; } }

        /// <summary>Module id string.</summary>
        public string ModuleId { get { return ModuleIdText; } }

        /// <summary>Lifetime requests sent (client).</summary>
        public long Sent { get { return m_sent; } }

        /// <summary>Lifetime requests received and decoded (host).</summary>
        public long Received { get { return m_received; } }

        /// <summary>Lifetime accepted results committed on the host.</summary>
        public long HostAccepted { get { return m_hostAccepted; } }

        /// <summary>Lifetime host-side rejections.</summary>
        public long HostRejected
        {
            // This adds six counters: wrong owner, not alive, unknown player, invalid, cooldown
            // and apply failed. Malformed requests, wrong-direction requests and requests seen on
            // a client are counted elsewhere and are not part of this total.
            get { return m_wrongOwner + m_notAlive + m_unknownPlayer + m_invalid + m_cooldown + m_applyFailed; }
        }

        /// <summary>Lifetime accepted results applied on the client.</summary>
        public long ClientAccepted { get { return m_clientAccepted; } }

        /// <summary>Lifetime rejected results applied on the client.</summary>
        public long ClientRejected { get { return m_clientRejected; } }

        /// <summary>Lifetime client health-feedback sounds replayed.</summary>
        public long FeedbackSound { get { return m_feedbackSound; } }

        /// <summary>Lifetime red-screen overlays armed on the client.</summary>
        public long RedoutArmed { get { return m_redoutArmed; } }

        /// <summary>Outstanding (unanswered) client requests.</summary>
        public long Pending { get { return m_pending.Count; } }

        /// <summary>Lifetime pending timeouts on the client.</summary>
        public long Timeouts { get { return m_timeouts; } }

        // === Attach / reset =========================================================

        /// <inheritdoc />
        public void Attach(IModuleContext context)
        {
            // The context is stored before the checks so that Error can log through it when a port
            // is missing.
            m_context = context;
            // Each failed lookup returns early and leaves m_attached false. A port found earlier
            // may stay assigned, which Detach handles through its null checks.
            if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
            {
                Error("没有拿到传输端口（transport 能力缺失）→ 自我伤害同步不启用");
                return;
            }
            if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control == null)
            {
                Error("没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端角色，自我伤害同步不启用（不猜方向）");
                return;
            }
            if (!context.TryGetPort<IMessageRegistryPort>(out m_messages) || m_messages == null)
            {
                Error("没有拿到消息注册表（IMessageRegistryPort）→ 收不到主机裁决 / 无法发送请求");
                return;
            }
            // Join and leave events are hooked before registering, so host cooldown cleanup is
            // active as soon as messages can arrive.
            m_transport.ClientJoined += OnClientJoined;
            m_transport.ClientLeft += OnClientLeft;
            m_messages.Registry.RegisterModule(this);
            m_attached = true;
            Info("自我伤害同步就绪：客户端只发 PLAYER_SELF_DAMAGE_REQUEST（106），主机校验归属 / 存活 / 数值 / 冷却后在主机侧客户端化身上执行 ComponentHealth.Injure 0.1f, null, ignoreInvulnerability: true, \"Choked\")；107 结果驱动受伤音效 + 红屏；客户端本地预测由 SubsystemUpdate 守卫在 PlayerData.Update 之前回滚");
        }

        /// <inheritdoc />
        public void Register(MessageRegistry registry)
        {
            // A null registry is a caller error and throws rather than being skipped.
            if (registry == null)
            {
                throw new ArgumentNullException(nameof(registry));
            }
            // Drop any earlier registration owned by this module before registering again.
            registry.UnregisterOwner(ModuleId);
            // Both message types are registered on every peer. Which side may handle each one is
            // checked at receive time from IsHosting, so a role change needs no re-registration.
            registry.Register(106, PlayerSelfDamageRequest.Parser, new DelegateMessageHandler<PlayerSelfDamageRequest>(OnRequestMessage), ModuleId);
            registry.Register(107, PlayerSelfDamageResult.Parser, new DelegateMessageHandler<PlayerSelfDamageResult>(OnResultMessage), ModuleId);
        }

        /// <inheritdoc />
        public void Detach(ModuleDetachReason reason)
        {
            // Stats are captured before anything is cleared, so the detach log reports the final
            // state, including pending and slot counts.
            string stats = StatusLine();
            if (m_transport != null)
            {
                // Each teardown step has its own try block, so one throwing unsubscribe does not
                // skip the registry or port cleanup that follows.
                try { m_transport.ClientJoined -= OnClientJoined; }
                catch (Exception) { }
                try { m_transport.ClientLeft -= OnClientLeft; }
                catch (Exception) { }
            }
            if (m_messages != null)
            {
                try { m_messages.Registry.UnregisterOwner(ModuleId); }
                catch (Exception) { }
            }
            if (m_port != null)
            {
                try { m_port.DetachSelfDamage(); }
                catch (Exception) { }
            }
            // Only per-session state is cleared here. The lifetime counters and m_nextSequence
            // survive a detach and re-attach.
            m_localSlots.Clear();
            m_gate.Clear();
            m_pending.Clear();
            m_pendingKeys.Clear();
            m_clients.Clear();
            m_lastHostApplyMs.Clear();
            m_hostRejectedByReason.Clear();
            m_clientRejectedByReason.Clear();
            m_lastProblemMs.Clear();
            m_messages = null;
            m_transport = null;
            m_control = null;
            m_worldReady = false;
            m_attached = false;
            Info("自我伤害同步下线（" + reason + "）：" + stats);
        }

        // === Per-frame tick ===========================================================

        /// <inheritdoc />
        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached)
            {
                return;
            }
            // The clock is read once per tick and shared by the sweep, the pending timestamps and
            // the summary throttle.
            long now = (long)(m_now() * 1000.0);
            bool hosting = m_control != null && m_control.IsHosting;
            bool connected = m_transport != null && m_transport.IsConnected;
            // The client path runs only when this peer is not hosting and both the transport and
            // the tick context report a connection. A host never polls the button through this
            // module.
            bool clientReady = !hosting && connected && tick.IsConnected;
            if (!clientReady)
            {
                // m_worldReady makes the cleanup run once on the transition, for example when this
                // peer starts hosting or disconnects.
                if (m_worldReady)
                {
                    ClearClientState(hosting ? "本端成为主机" : "离开世界 / 断线");
                }
                // The summary is still logged while idle or hosting, so host counters keep
                // appearing every 10 s.
                LogSummaryIfDue(now, hosting, connected);
                return;
            }
            m_worldReady = true;
            TickClient(now, tick.DeltaTime);
            LogSummaryIfDue(now, hosting, connected);
        }

        // === Client side: button bits → gate → request 106 ============================

        private void TickClient(long nowMs, float deltaTime)
        {
            // The sweep runs before polling, so a key released by timeout can send a new request
            // in the same tick.
            SweepPending(nowMs);
            // Keys are built with a first component of 0 for slots 0–3. OnResultMessage builds its
            // key the same way, which is how results find their pending entry.
            for (int slot = 0; slot < 4; slot++)
            {
                Players.PlayerKey key = new Players.PlayerKey(0, slot);
                PlayerSelfDamagePressState state;
                string pollFailure;
                // A failed poll skips this slot for the frame, so no press is judged from missing
                // input.
                if (!m_port.TryPollLocalSelfDamageClick(key, out state, out pollFailure))
                {
                    // A failure is only reported for a slot that was visible before.
                    if (m_localSlots.Remove(slot))
                    {
                        m_pollFailures++;
                        Problem("poll:" + key, "读取本机槽位 " + slot + " 的骷髅按钮失败：" + (pollFailure ?? "端口没有给原因") + " → 本帧不判定点击（不猜输入）");
                    }
                    continue;
                }

                // HashSet.Add returns true only when the slot was absent, so the counter counts
                // each appearance, including a reappearance after a failure.
                if (m_localSlots.Add(slot))
                {
                    m_localSlotAppears++;
                }

                // The gate sees the candidate sequence, but it is only committed when a send is
                // actually attempted. Suppressed samples consume no number; with m_nextSequence at
                // 4, a suppressed press leaves it at 4.
                long candidateSequence = m_nextSequence + 1;
                string gateReason;
                PlayerSelfDamageGateAction action = m_gate.OnSample(key, in state, candidateSequence, out gateReason);
                switch (action)
                {
                    case PlayerSelfDamageGateAction.None:
                        continue;
                    case PlayerSelfDamageGateAction.SendRequest:
                        // This check runs after the gate has approved the press. A press while the
                        // key is still pending is counted and dropped, not queued.
                        if (m_pending.ContainsKey(key))
                        {
                            // One outstanding request per key: no queueing, no re-send.
                            m_suppressedPending++;
                            Problem("pending:" + key, "玩家键 " + key + " 的上一次自我伤害请求还没收到 107 → 本次按下不发（等待裁决或 5 s 超时；不重发）");
                            continue;
                        }
                        // The sequence is committed before the send, so a failed send still uses
                        // it up and the next attempt carries the next number.
                        m_nextSequence = candidateSequence;
                        string sendFailure;
                        if (SendRequest(key, candidateSequence, out sendFailure))
                        {
                            // A pending entry exists only after a successful send. After a failed
                            // send the key stays free and the next new press can try again.
                            m_pending[key] = new PendingRequest { Sequence = candidateSequence, SentAtMs = nowMs };
                        }
                        else
                        {
                            // The same press is never retried automatically.
                            Problem("send:" + key, "自我伤害请求发送失败（玩家键 " + key + " seq=" + candidateSequence + "）：" + sendFailure + " → 同一次按下不重发（重新点一次即可）");
                        }
                        continue;
                    case PlayerSelfDamageGateAction.SuppressedSamePress:
                        m_suppressedSamePress++;
                        continue;
                    case PlayerSelfDamageGateAction.SuppressedDead:
                        m_suppressedDead++;
                        continue;
                    case PlayerSelfDamageGateAction.SuppressedAlreadySent:
                        m_suppressedAlreadySent++;
                        continue;
                    case PlayerSelfDamageGateAction.SuppressedNoAuthority:
                        m_suppressedNoAuthority++;
                        Problem("no-authority:" + key, "本机槽位 " + slot + " 按了骷髅按钮，但还没有主机权威生命 → 不发 106（不能证明本地预测能回滚；客户端不自行判死）");
                        continue;
                    case PlayerSelfDamageGateAction.SuppressedInvalidSequence:
                        m_suppressedInvalidSequence++;
                        // The limit is long.MaxValue − 1, the same upper bound the host uses when
                        // salvaging a malformed request.
                        Problem("invalid-sequence:" + key, "自我伤害请求序号 " + candidateSequence + " 非法 → 不发（序列上限 " + 9223372036854775806L + "）");
                        continue;
                    default:
                        continue;
                }
            }

            // Red-screen refresh for the local slots.
            string refreshFailure;
            // The presentation refresh runs on every client tick, even when no slot was polled.
            // The returned count of slots refreshed is added to the frame total.
            int redAlive = m_port.RefreshLocalSelfDamagePresentation(deltaTime, out refreshFailure);
            m_redoutFrames += redAlive;
            if (!string.IsNullOrEmpty(refreshFailure))
            {
                m_redoutRefreshFailures++;
                Problem("redout-refresh", "本机自我伤害红屏刷新失败：" + refreshFailure + "（本拍应用 " + redAlive + " 个槽位；不静默跳过）");
            }
        }

        /// <summary>
        /// This clears only client session state. Counters and the sequence counter are kept, so
        /// the next session continues numbering from where this one stopped.
        /// </summary>
        private void ClearClientState(string why)
        {
            m_worldReady = false;
            int pending = m_pending.Count;
            m_pending.Clear();
            m_pendingKeys.Clear();
            m_localSlots.Clear();
            m_gate.Clear();
            if (pending > 0)
            {
                Info("清空自我伤害未决请求（" + why + "）：" + pending + " 条没有等到 107（不重发；下一局重新点击）");
            }
        }

        /// <summary>
        /// Timeouts are checked at most every 250 ms, so a request can stay pending up to about one
        /// sweep interval, plus a frame, past its 5 s limit.
        /// </summary>
        private void SweepPending(long nowMs)
        {
            // When nothing is pending, the sweep timestamp is not updated, so the first sweep
            // after a new send may run at once.
            if (m_pending.Count == 0 || nowMs - m_lastPendingSweepMs < PendingSweepMs)
            {
                return;
            }
            m_lastPendingSweepMs = nowMs;
            m_pendingKeys.Clear();
            // Keys are copied first because removing from a Dictionary while enumerating it
            // throws.
            foreach (KeyValuePair<Players.PlayerKey, PendingRequest> pair in m_pending)
            {
                m_pendingKeys.Add(pair.Key);
            }
            for (int i = 0; i < m_pendingKeys.Count; i++)
            {
                Players.PlayerKey key = m_pendingKeys[i];
                PendingRequest request;
                if (!m_pending.TryGetValue(key, out request))
                {
                    continue;
                }
                // The comparison is strictly greater. A request sent at 1000 ms expires at the
                // first sweep where now exceeds 6000 ms, for example at 6001 ms or at the next 250
                // ms sweep after that.
                if (nowMs - request.SentAtMs > PendingTimeoutMs)
                {
                    m_pending.Remove(key);
                    m_timeouts++;
                    Problem("timeout:" + key, "自我伤害请求 " + request.Sequence + " 在 " + PendingTimeoutMs + " ms 内没有收到 107（玩家键 " + key + "）→ 释放本次请求；本地生命由守卫 / 95 上报覆盖（不重发）");
                }
            }
        }

        private bool SendRequest(Players.PlayerKey key, long sequence, out string reason)
        {
            reason = null;
            // With no transport the id is −1. Any id of 0 or below means the host has not assigned
            // one yet, so nothing is sent.
            int clientId = m_transport != null ? m_transport.LocalClientId : -1;
            if (clientId <= 0)
            {
                m_sendFailures++;
                reason = "本端传输编号=" + clientId + "（还没拿到主机分配的 clientId）";
                return false;
            }
            // Every request carries the fixed cause "choked" and the amount 0.1. The slot comes
            // from the key, and the host re-checks all fields.
            PlayerSelfDamageRequestData data = new PlayerSelfDamageRequestData(clientId, key.Slot, sequence, "choked", 0.1f);
            PlayerSelfDamageRequest message;
            try
            {
                // An encode exception becomes a failure reason instead of propagating into Tick.
                message = PlayerSelfDamageCodec.Encode(in data);
            }
            catch (Exception ex)
            {
                m_sendFailures++;
                reason = "请求编码失败：" + ex.GetType().Name + " " + ex.Message;
                return false;
            }
            bool sent;
            try
            {
                // Requests are addressed to client id 0. OnResultMessage accepts results only from
                // that same id.
                sent = m_messages.Sender.Send(0, message);
            }
            catch (Exception ex)
            {
                m_sendFailures++;
                reason = "请求发送异常：" + ex.GetType().Name + " " + ex.Message;
                return false;
            }
            if (!sent)
            {
                m_sendFailures++;
                reason = "消息层返回发送失败（通道不可用 / 队列满）";
                return false;
            }
            m_sent++;
            Info("角色信息界面点击骷髅按钮 → 已发送自我伤害请求 " + data.Describe() + "（主机裁决；本地预测由守卫回滚）");
            return true;
        }

        // === Host side: receive 106 → ownership / cooldown checks → apply ================

        private void OnRequestMessage(MessageContext context, PlayerSelfDamageRequest message)
        {
            if (!m_attached)
            {
                return;
            }
            // Only the host may answer a request.
            if (m_control == null || !m_control.IsHosting)
            {
                m_requestsOnClient++;
                Problem("request-on-client", "客户端收到来自 clientId=" + context.ClientId + " 的 PLAYER_SELF_DAMAGE_REQUEST（只有客户端能发）→ 整条拒绝");
                return;
            }
            // The source comes from the transport context, not from the payload. Ids of 0 or below
            // have no peer to answer, so nothing is sent back.
            int source = context.ClientId;
            if (source <= 0)
            {
                m_wrongDirection++;
                Problem("request-no-source", "主机收到 sourceClientId=" + source + " 的自我伤害请求 → 没有可回复/可归属的玩家端，整条拒绝");
                return;
            }
            PlayerSelfDamageRequestData request;
            string decodeReason;
            // On decode failure the host still tries to send a "malformed" result, so the client's
            // pending entry can be released before its timeout.
            if (!PlayerSelfDamageCodec.TryDecode(message, out request, out decodeReason))
            {
                m_requestsMalformed++;
                Problem("malformed-request", "自我伤害请求解码失败（source=" + source + "）：" + decodeReason + " → 整条拒绝");
                SendMalformedReject(source, message);
                return;
            }
            m_received++;
            // The client id inside the payload must equal the transport source, so a peer can only
            // target avatars of its own device.
            if (request.ClientId != source)
            {
                m_wrongOwner++;
                Reject(source, request.Slot, request.Sequence, request.Cause, "wrong-owner",
                    "message.client_id=" + request.ClientId + " 与 sourceClientId=" + source + " 不一致（只能请求自己那台设备的角色）");
                return;
            }
            // Cooldown per victim key, measured only from a successful apply.
            long now = (long)(m_now() * 1000.0);
            long lastOk;
            if (m_lastHostApplyMs.TryGetValue(request.Key, out lastOk) && now - lastOk < PendingSweepMs)
            {
                m_cooldown++;
                Reject(source, request.Slot, request.Sequence, request.Cause, "cooldown",
                    "距上一次成功施加只有 " + (now - lastOk) + " ms（门槛 " + PendingSweepMs + " ms）");
                return;
            }
            float healthAfter;
            string applyReason;
            // The port decides whether the damage lands. healthAfter is only used when the status
            // is Applied.
            PlayerSelfDamageApplyStatus status = m_port.TryApplyAuthoritySelfDamage(request.Key, request.Amount, request.Cause, out healthAfter, out applyReason);
            switch (status)
            {
                case PlayerSelfDamageApplyStatus.Applied:
                    m_hostAccepted++;
                    // The stamp is written before the reply is sent, so the cooldown holds even if
                    // sending the result fails.
                    m_lastHostApplyMs[request.Key] = now;
                    // The reply goes to the transport source. request.ClientId, which SendAccepted
                    // echoes, equals source here because of the owner check above.
                    SendAccepted(source, in request, healthAfter);
                    Info("主机裁决自我伤害 " + request.Describe() + " → 接受；主机侧角色 " + request.Key + " 权威生命=" + healthAfter.ToString("0.###") + "（由既有 5 Hz 体征上报下发）");
                    return;
                case PlayerSelfDamageApplyStatus.NoAvatar:
                    m_unknownPlayer++;
                    Reject(source, request.Slot, request.Sequence, request.Cause, "unknown-player", applyReason ?? "主机上找不到这个玩家键的化身");
                    return;
                case PlayerSelfDamageApplyStatus.NotAlive:
                    m_notAlive++;
                    Reject(source, request.Slot, request.Sequence, request.Cause, "not-alive", applyReason ?? "角色已经死亡");
                    return;
                case PlayerSelfDamageApplyStatus.Invalid:
                    m_invalid++;
                    Reject(source, request.Slot, request.Sequence, request.Cause, "invalid", applyReason ?? "数值 / cause 非法");
                    return;
                // Any status not listed above, including values added later to the enum, is
                // reported as "apply-failed" with the status in the detail.
                default:
                    m_applyFailed++;
                    Reject(source, request.Slot, request.Sequence, request.Cause, "apply-failed", applyReason ?? "端口返回 " + status);
                    return;
            }
        }

        private void OnResultMessage(MessageContext context, PlayerSelfDamageResult message)
        {
            if (!m_attached)
            {
                return;
            }
            // Results are handled only on a client. A host receiving one counts it and drops it.
            if (m_control != null && m_control.IsHosting)
            {
                m_resultsOnHost++;
                Problem("result-on-host", "主机收到来自 clientId=" + context.ClientId + " 的 PLAYER_SELF_DAMAGE_RESULT（只有主机能下发）→ 整条拒绝");
                return;
            }
            // Only messages from client id 0, where requests are sent, are treated as host
            // answers.
            if (context.ClientId != 0)
            {
                m_wrongDirection++;
                Problem("result-sender", "客户端收到来自 clientId=" + context.ClientId + " 的自我伤害结果（只有主机能下发）→ 整条拒绝");
                return;
            }
            PlayerSelfDamageResultData result;
            string decodeReason;
            if (!PlayerSelfDamageCodec.TryDecodeResult(message, out result, out decodeReason))
            {
                m_resultDecodeFailures++;
                Problem("malformed-result", "自我伤害结果解码失败：" + decodeReason + " → 整条丢弃");
                return;
            }
            m_resultRecv++;
            // A result naming another client id, or arriving before this peer has an id, is
            // dropped so it is never applied to another device's avatar.
            int clientId = m_transport != null ? m_transport.LocalClientId : -1;
            if (clientId <= 0 || result.ClientId != clientId)
            {
                m_staleResults++;
                Problem("result-owner", "自我伤害结果的 client_id=" + result.ClientId + " 不是本端 " + clientId + " → 丢弃（不应用到别的角色）");
                return;
            }
            // The result is matched against this client's own outstanding request for the key.
            Players.PlayerKey key = new Players.PlayerKey(0, result.Slot);
            PendingRequest pending;
            if (!m_pending.TryGetValue(key, out pending))
            {
                m_staleResults++;
                Problem("result-unsolicited:" + key, "收到玩家键 " + key + " 的自我伤害结果 " + result.Sequence + "，但没有对应的未决请求 → 丢弃（不猜是哪次点击）");
                return;
            }
            // On a sequence mismatch the pending entry is kept, so the real answer or the timeout
            // can still release it.
            if (result.Sequence != pending.Sequence)
            {
                m_staleResults++;
                Problem("result-sequence:" + key, "自我伤害结果序号 " + result.Sequence + " 与未决请求 " + pending.Sequence + " 不一致 → 丢弃");
                return;
            }
            // The entry is removed before the port is called, so a failing apply does not leave
            // the key blocked until the timeout.
            m_pending.Remove(key);
            if (result.Accepted)
            {
                m_clientAccepted++;
                bool soundPlayed;
                bool redoutArmed;
                string applyFailure;
                // The sound and red-screen flags are counted even when the apply reports failure,
                // because the port may have done part of the feedback.
                if (!m_port.TryApplyLocalSelfDamageResult(key, in result, out soundPlayed, out redoutArmed, out applyFailure))
                {
                    m_applyFailures++;
                    Problem("apply-result:" + key, "应用主机接受的自我伤害结果失败（玩家键 " + key + "）：" + (applyFailure ?? "端口没有给原因"));
                }
                if (soundPlayed)
                {
                    m_feedbackSound++;
                }
                if (redoutArmed)
                {
                    m_redoutArmed++;
                }
                Info("主机接受自我伤害（" + result.Describe() + "）→ 客户端按权威生命回写，" + (soundPlayed ? "已播放受伤音效 / 红屏" : "数值已由 95 上报先行写入（不重复表现）"));
                return;
            }
            m_clientRejected++;
            // The reason is normalised through PlayerSelfDamageReasons.Key, and Bump files an
            // empty result under "unknown".
            Bump(m_clientRejectedByReason, PlayerSelfDamageReasons.Key(result.Reason));
            // Rollback: restore this device's last host-authority health.
            float healthTaken;
            string rollbackFailure;
            // healthTaken is logged whether or not the restore succeeded; its value is whatever
            // the port reported.
            if (m_port.TryRestoreLocalAuthorityHealth(key, out healthTaken, out rollbackFailure))
            {
                m_rollbacks++;
            }
            else
            {
                m_rollbackFailures++;
                Problem("rollback:" + key, "主机拒绝自我伤害后回滚本地生命失败（玩家键 " + key + "）：" + (rollbackFailure ?? "端口没有给原因") + " → 等下一份 95 上报考正");
            }
            Info("主机拒绝自我伤害（" + result.Describe() + "）→ 按权威生命回滚（" + healthTaken.ToString("0.###") + "）；原因已计数");
        }

        private void SendAccepted(int targetClientId, in PlayerSelfDamageRequestData request, float healthAfter)
        {
            // An accepted result echoes the request's client id, slot, sequence, cause and amount,
            // so the client can match it against its pending entry.
            PlayerSelfDamageResultData result = new PlayerSelfDamageResultData(request.ClientId, request.Slot, request.Sequence, true, "accepted", request.Cause, request.Amount, healthAfter);
            SendResult(targetClientId, in result);
        }

        /// <summary>Host-side rejection: counts the reason and answers the sender with a
        /// reason-carrying 107.</summary>
        private void Reject(int targetClientId, int slot, long sequence, string cause, string reasonCode, string detail)
        {
            // The reason is counted before sending, so the per-reason map includes rejections
            // whose 107 never left the host.
            Bump(m_hostRejectedByReason, reasonCode);
            // A rejection carries zero amount and zero health. The client id is the target itself,
            // which passes the client's own-id check on arrival.
            PlayerSelfDamageResultData result = new PlayerSelfDamageResultData(targetClientId, slot, sequence, false, reasonCode, cause ?? string.Empty, 0f, 0f);
            bool sent = SendResult(targetClientId, in result);
            Info("主机拒绝自我伤害（clientId=" + targetClientId + " slot=" + slot + " seq=" + sequence + " reason=" + reasonCode + "）：" + detail + (sent ? " → 已回 107" : " → 107 发送失败（已计数）"));
        }

        /// <summary>Answers an undecodable request with a "malformed" 107 when its slot and
        /// sequence are still usable for matching.</summary>
        private void SendMalformedReject(int source, PlayerSelfDamageRequest message)
        {
            if (message == null)
            {
                Problem("malformed-null", "自我伤害请求为空，无法回执");
                return;
            }
            // Fields are read raw from the undecodable message. A result is sent only when the
            // slot is 0–3 and the sequence is between 1 and long.MaxValue − 1, the same ranges the
            // client would match on.
            ulong sequence = message.Sequence;
            if (message.Slot > 3u || sequence == 0ul || sequence > 9223372036854775806ul)
            {
                Problem("malformed-fields", "自我伤害请求的 slot / sequence 也非法（slot=" + message.Slot + " seq=" + sequence + "）→ 无法回一条可匹配的 107");
                return;
            }
            string cause = message.Cause ?? string.Empty;
            // A cause longer than 32 characters is replaced by an empty string instead of being
            // echoed back.
            if (cause.Length > 32)
            {
                cause = string.Empty;
            }
            // The casts cannot overflow because both values were range-checked above.
            PlayerSelfDamageResultData result = new PlayerSelfDamageResultData(source, (int)message.Slot, (long)sequence, false, "malformed", cause, 0f, 0f);
            SendResult(source, in result);
        }

        /// <summary>Host result send helper: best-effort. A failed send never disturbs host
        /// state; the client's pending request simply times out.</summary>
        private bool SendResult(int targetClientId, in PlayerSelfDamageResultData result)
        {
            // A missing transport counts as a send failure; host decision state is left unchanged.
            if (m_transport == null)
            {
                m_resultSendFailures++;
                return false;
            }
            byte[] payload;
            try
            {
                // Results are encoded to bytes and sent directly through the transport with an
                // explicit message type, not through the registry's sender used for requests.
                payload = PlayerSelfDamageCodec.EncodeResultBytes(in result);
            }
            catch (Exception ex)
            {
                m_resultEncodeFailures++;
                Problem("result-encode", "自我伤害结果编码失败（" + result.Describe() + "）：" + ex.GetType().Name + " " + ex.Message);
                return false;
            }
            bool sent;
            try
            {
                sent = m_transport.TrySendTo(targetClientId, MessageType.PlayerSelfDamageResult, payload);
            }
            catch (Exception ex)
            {
                // A throwing send is treated like a refused send, so both cases reach the failure
                // counter below.
                sent = false;
                Problem("result-send-exception", "自我伤害结果发送异常（" + result.Describe() + "）：" + ex.GetType().Name + " " + ex.Message);
            }
            if (!sent)
            {
                m_resultSendFailures++;
                Problem("result-send", "自我伤害结果发送失败（" + result.Describe() + "，目标 clientId=" + targetClientId + "）");
                return false;
            }
            m_resultsSent++;
            return true;
        }

        // === Link lifecycle ==============================================================

        private void OnClientJoined(int clientId, string name, string identity, bool rejoin)
        {
            // Host-side only.
            if (clientId <= 0 || m_control == null || !m_control.IsHosting)
            {
                return;
            }
            // Only join events seen while hosting are recorded. The set only feeds the client
            // count in logs and in StatusLine.
            m_clients.Add(clientId);
            Info("自我伤害：玩家端 clientId=" + clientId + (rejoin ? "（重连）" : "") + " 上线（主机接受其自我伤害请求；" + m_clients.Count + " 个玩家端）");
        }

        /// <summary>
        /// This runs in either role. It removes the leaving peer from the client set and drops
        /// every host cooldown stamped for its player keys.
        /// </summary>
        private void OnClientLeft(int clientId, string reason)
        {
            m_clients.Remove(clientId);
            // Drop the apply cooldowns of the leaving client.
            m_pendingKeys.Clear();
            // Matching keys are collected into the scratch list first because removing entries
            // while enumerating Keys would throw.
            foreach (Players.PlayerKey key in m_lastHostApplyMs.Keys)
            {
                if (key.ClientId == clientId)
                {
                    m_pendingKeys.Add(key);
                }
            }
            for (int i = 0; i < m_pendingKeys.Count; i++)
            {
                m_lastHostApplyMs.Remove(m_pendingKeys[i]);
            }
            m_pendingKeys.Clear();
            Info("自我伤害：玩家端 clientId=" + clientId + " 离开（" + reason + "）→ 清掉它的施加冷却");
        }

        // === Small helpers ==========================================================

        private static void Bump(Dictionary<string, long> counters, string key)
        {
            // Bump adds one to the entry for the key, creating it from 0 when absent because
            // TryGetValue leaves current at 0.
            if (counters == null)
            {
                return;
            }
            string normalized = string.IsNullOrEmpty(key) ? "unknown" : key;
            long current;
            counters.TryGetValue(normalized, out current);
            counters[normalized] = current + 1;
        }

        /// <summary>
        /// Detail renders the map as "{a=1,b=2}" in dictionary enumeration order, and as "{}" when
        /// the map is null or empty.
        /// </summary>
        private static string Detail(Dictionary<string, long> counters)
        {
            if (counters == null || counters.Count == 0)
            {
                return "{}";
            }
            StringBuilder builder = new StringBuilder("{");
            bool first = true;
            foreach (KeyValuePair<string, long> pair in counters)
            {
                if (!first)
                {
                    builder.Append(',');
                }
                first = false;
                builder.Append(pair.Key).Append('=').Append(pair.Value);
            }
            builder.Append('}');
            return builder.ToString();
        }

        // === Diagnostics ============================================================

        /// <summary>Status line shared by the 10 s summary and detach.</summary>
        public string StatusLine()
        {
            // The role is "host" when hosting, otherwise "client" if connected, otherwise "idle".
            string role = m_control != null && m_control.IsHosting
                ? "host"
                : m_transport != null && m_transport.IsConnected ? "client" : "idle";
            // selfDamageAccepted and selfDamageRejected add host and client totals together. Some
            // counters appear twice under two field names, such as the feedback sound and
            // red-screen counts.
            return "selfDamage[" + role + "]: selfDamageSent=" + m_sent
                + " selfDamageSendFail=" + m_sendFailures
                + " selfDamagePollFail=" + m_pollFailures
                + " selfDamageLocalSlots=" + m_localSlots.Count
                + " selfDamageSlotAppears=" + m_localSlotAppears
                + " selfDamageSuppressedSamePress=" + m_suppressedSamePress
                + " selfDamageSuppressedDead=" + m_suppressedDead
                + " selfDamageSuppressedAlreadySent=" + m_suppressedAlreadySent
                + " selfDamageSuppressedNoAuthority=" + m_suppressedNoAuthority
                + " selfDamageSuppressedInvalidSequence=" + m_suppressedInvalidSequence
                + " selfDamageSuppressedPending=" + m_suppressedPending
                + " selfDamagePending=" + m_pending.Count
                + " selfDamageTimeouts=" + m_timeouts
                + " selfDamageRecv=" + m_received
                + " selfDamageMalformed=" + m_requestsMalformed
                + " selfDamageWrongOwner=" + m_wrongOwner
                + " selfDamageWrongDirection=" + m_wrongDirection
                + " selfDamageNotAlive=" + m_notAlive
                + " selfDamageUnknownPlayer=" + m_unknownPlayer
                + " selfDamageInvalid=" + m_invalid
                + " selfDamageCooldown=" + m_cooldown
                + " selfDamageApplyFailed=" + m_applyFailed
                + " selfDamageHostAccepted=" + m_hostAccepted
                + " selfDamageAccepted=" + (m_hostAccepted + m_clientAccepted)
                + " selfDamageRejected=" + (HostRejected + m_clientRejected)
                + " selfDamageRejectedBy=" + HostRejectedDetail()
                + " selfDamageHostRejectedBy=" + Detail(m_hostRejectedByReason)
                + " selfDamageResultsSent=" + m_resultsSent
                + " selfDamageResultSendFail=" + m_resultSendFailures
                + " selfDamageResultEncodeFail=" + m_resultEncodeFailures
                + " selfDamageResultRecv=" + m_resultRecv
                + " selfDamageResultDecodeFail=" + m_resultDecodeFailures
                + " selfDamageStaleResults=" + m_staleResults
                + " selfDamageRequestsOnClient=" + m_requestsOnClient
                + " selfDamageResultsOnHost=" + m_resultsOnHost
                + " selfDamageClientAccepted=" + m_clientAccepted
                + " selfDamageClientRejected=" + m_clientRejected
                + " selfDamageClientRejectedBy=" + Detail(m_clientRejectedByReason)
                + " selfDamageApplyFail=" + m_applyFailures
                + " selfDamageRollbacks=" + m_rollbacks
                + " selfDamageRollbackFail=" + m_rollbackFailures
                + " selfDamageFeedbackSound=" + m_feedbackSound
                + " selfDamageClientFeedbackSound=" + m_feedbackSound
                + " selfDamageRedoutArmed=" + m_redoutArmed
                + " selfDamageRedoutApplied=" + m_redoutArmed
                + " selfDamageRedoutFrames=" + m_redoutFrames
                + " selfDamageRedoutRefreshFail=" + m_redoutRefreshFailures
                + " selfDamageClients=" + m_clients.Count
                + " engine=" + (m_port != null ? m_port.DescribeSelfDamage() : "none");
        }

        /// <summary>
        /// HostRejectedDetail nests both per-reason maps, for example
        /// {host:{cooldown=2},client:{}}.
        /// </summary>
        private string HostRejectedDetail()
        {
            return "{host:" + Detail(m_hostRejectedByReason) + ",client:" + Detail(m_clientRejectedByReason) + "}";
        }

        /// <summary>
        /// The summary throttle uses the module clock. With m_lastSummaryMs at 0, the first summary
        /// can appear once the clock reaches 10 000 ms.
        /// </summary>
        private void LogSummaryIfDue(long nowMs, bool hosting, bool connected)
        {
            if (nowMs - m_lastSummaryMs < SummaryLogMs)
            {
                return;
            }
            m_lastSummaryMs = nowMs;
            // An idle solo client has nothing to say every 10 s.
            if (!hosting && !connected && m_sent == 0 && m_received == 0 && m_resultRecv == 0)
            {
                return;
            }
            Info(StatusLine());
        }

        /// <summary>
        /// Logging is skipped when no context has been attached yet.
        /// </summary>
        private void Info(string message)
        {
            IModuleContext context = m_context;
            context?.Diagnostics.Info(ModuleId, message);
        }

        private void Problem(string key, string message)
        {
            // The throttle uses Environment.TickCount64, not the module clock. A suppressed call
            // does not refresh the stamp, so a key first warned at t can warn again at t + 10 000
            // ms.
            long nowMs = Environment.TickCount64;
            long last;
            if (m_lastProblemMs.TryGetValue(key, out last) && nowMs - last < ProblemLogMs)
            {
                return;
            }
            m_lastProblemMs[key] = nowMs;
            IModuleContext context = m_context;
            context?.Diagnostics.Warn(ModuleId, message);
        }

        /// <summary>
        /// Errors are logged with no exception attached. Only Attach uses this, for missing ports.
        /// </summary>
        private void Error(string message)
        {
            IModuleContext context = m_context;
            context?.Diagnostics.Error(ModuleId, message, null);
        }
    }
}
