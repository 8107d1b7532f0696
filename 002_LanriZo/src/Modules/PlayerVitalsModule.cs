/*
 * Keeps player health, vitals, sleep, death and respawn state in step across a networked session,
 * with the host as the only simulator and clients applying what it sends. The engine is reached
 * only through the vitals and sleep ports obtained in Attach. On the host, each Tick polls
 * authoritative slots for death and respawn edges, queues reliable events, flushes polled one-shot
 * effects, and then sends each client its own entries plus observer entries that pass the interest
 * window and distance throttling. On a client, the message handlers apply entries by revision, and
 * Tick refreshes the HUD and sleep presentation, reads death-screen and sleep input, and replays
 * an approved respawn once the engine has spawned the new entity. Shared tables (host character
 * records, client key states, respawn gate, epochs, windows) are cleared together on every
 * hosting, connection or world transition.
 */
using System;
using System.Collections.Generic;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using LanriZo.Protocol.Respawn;
using LanriZo.Protocol.Vitals;
using PlayerVitalEventKind = LanriZo.Net.PlayerVitalEventKind;

namespace LanriZo.Modules
{
    /// <summary>
    /// 玩家生命 / 体征 / 睡眠 / 病程 / 火焰 / 死亡 / 复活模块：主机是唯一模拟者，
    /// 所有客户端只保存主机下发的状态，不再各自结算。
    /// 线格式：
    ///   PlayerVitalsReport（95）：主机 → 各玩家端的状态上报；变化即发（≤ 5 Hz）+ 最长 1 秒心跳；
    ///     每端必收自己的 owner 条目，观察者条目按兴趣窗口与距离节流。
    ///   PlayerVitalsEvents（96）：死亡 / 复活边沿事件，立刻发，发送失败保留重试。
    ///   PlayerEffectEvents（109）：主机轮询到的一次性表现事件（咳嗽 / 呕吐 / 着火）。
    ///   PlayerRespawnRequest（101）：客户端 → 主机；主机验证通过后**直接**调用 <see cref="IPlayerVitalsPort.TryRespawnAvatar"/>，
    ///     用 PlayerRespawnResult（102）回执落点，并排队 Respawn 事件。
    ///   PlayerWakeRequest（103）：客户端点击已睡角色 → 主机；主机按权威睡眠记录验证后调用引擎 WakeUp()，
    ///     下一拍权威 sleeping=false。
    ///   PlayerSleepRequest（104）/ PlayerSleepResult（105）：客户端入睡请求与主机回执。
    /// 玩家键 key = (client_id, slot) 是唯一寻址。引擎数据面由 <see cref="IPlayerVitalsPort"/> /
    /// <see cref="IPlayerSleepPort"/> 在组合根内实现，模块层只依赖端口，不直接读写 Game 组件。
    /// </summary>
    public sealed class PlayerVitalsModule : IMultiplayerModule, IZalneRexMessageModule
    {
        /// <summary>模块标识（关闭开关等效于不 Attach）。</summary>
        public const string ModuleIdText = "player-vitals";

        /// <summary>主机下发节流间隔（≤ 5 Hz）。</summary>
        private const int ReportIntervalMs = 200;

        /// <summary>心跳最长间隔（防丢包）。</summary>
        private const int HeartbeatMs = 1000;

        /// <summary>兴趣窗口三档（近）。</summary>
        private const float ObserverNearRangeM = 32f;

        /// <summary>兴趣窗口三档（中）。</summary>
        private const float ObserverMidRangeM = 64f;

        /// <summary>客户端本机角色模拟关停复查间隔（角色建立有时间差）。</summary>
        private const int LocalSimIntervalMs = 500;

        /// <summary>远端角色模拟抑制复查间隔。</summary>
        private const int SuppressIntervalMs = 1000;

        /// <summary>主机：死亡边沿之后多久才接受复活请求。</summary>
        private const int HostRespawnGuardMs = 1500;

        /// <summary>主机：同一角色两次复活请求的最短间隔。</summary>
        private const int HostRespawnRequestGapMs = 250;

        /// <summary>主机：同一睡眠期两次唤醒请求的最短间隔。</summary>
        private const int HostWakeRequestGapMs = 250;

        /// <summary>客户端：入睡请求等待裁决的最长时间。</summary>
        private const int SleepEntryPendingTimeoutMs = 3000;

        /// <summary>摘要日志最短间隔。</summary>
        private const int SummaryLogMs = 10000;

        /// <summary>同一问题最短重复输出间隔。</summary>
        private const int ProblemLogMs = 10000;

        /// <summary>单条死亡 / 复活事件消息最多携带的事件数。</summary>
        private const int MaxEventsPerMessage = 8;

        private readonly ModuleDescriptor m_descriptor;
        /// <summary>
        /// Clock in seconds supplied by the caller. NowMs and Problem scale it to milliseconds,
        /// while Tick uses tick.Now for its own timings, so the two sources only line up if the
        /// caller feeds both from the same time base.
        /// </summary>
        private readonly Func<double> m_now;
        /// <summary>
        /// The ports below are filled in by Attach and set back to null by Detach. Only
        /// m_windowPort may stay null while the module is attached, and when it does, observer
        /// entries are never sent.
        /// </summary>
        private IModuleContext m_context;
        private ITransportPort m_transport;
        private ITransportControlPort m_control;
        private IMessageRegistryPort m_messages;
        private IPeerBroadcastPort m_broadcastPort;
        private IWindowBroadcastPort m_windowPort;
        private IPlayerVitalsPort m_port;
        private IPlayerSleepPort m_sleepPort;
        /// <summary>
        /// Set only once every required port has been found. Tick and every message handler return
        /// at once while it is false, so a failed Attach leaves the module inert but registered for
        /// nothing.
        /// </summary>
        private bool m_attached;
        /// <summary>
        /// Previous-tick role and channel flags. Tick compares them with the current values to fire
        /// BeginHosting, EndHosting, OnConnectionEstablished and OnConnectionLost exactly once per
        /// change.
        /// </summary>
        private bool m_wasHosting;
        private bool m_wasConnected;
        /// <summary>
        /// Client-only flag that gates every inbound handler. It is raised by OnClientWorldReady
        /// and lowered when the engine leaves the world, the connection drops, or local simulation
        /// is restored.
        /// </summary>
        private bool m_worldReady;
        /// <summary>
        /// Built in the constructor with NowMs, so its cooldowns read the constructor's clock. It
        /// holds one pending entry per dead local key and decides whether a tap may become a
        /// request.
        /// </summary>
        private readonly PlayerRespawnGate m_respawnGate;
        /// <summary>
        /// Client request counters. The next value is always current + 1, but it is committed only
        /// when a gate answers SendRequest, so suppressed taps do not consume sequence numbers.
        /// </summary>
        private long m_respawnRequestSequence;
        private long m_sleepRequestSequence;
        private long m_sleepEntrySequence;
        /// <summary>
        /// Outgoing wire sequences for effects, reports and events. Each is advanced with
        /// NextRevision, so after the first message it is never 0. Receivers drop any message whose
        /// sequence is not greater than the last one seen.
        /// </summary>
        private uint m_effectSequence;
        private uint m_reportSequence;
        private uint m_eventSequence;
        /// <summary>
        /// Two separate host timers. The attempt time drives the 200 ms throttle and moves even
        /// when nothing is sent. The sent time drives the 1000 ms heartbeat and moves only when at
        /// least one client accepted a report.
        /// </summary>
        private long m_lastReportAttemptMs;
        private long m_lastReportSentMs;
        private long m_lastSummaryMs;
        /// <summary>
        /// Client re-check timers for disabling local simulation and suppressing remote avatars.
        /// Both are compared against the tick-derived nowMs.
        /// </summary>
        private long m_lastLocalSimMs;
        private long m_lastSuppressMs;

        /// <summary>自动复活路径已移除（状态行固定报告 1）；复活只走 <see cref="PlayerRespawnGate"/> 的一次一请求路径。</summary>
        private const int AutoRespawnRemoved = 1;
        /// <summary>
        /// Raised by every death or respawn edge, client join, accepted respawn, sleep or wake
        /// request, and by BeginHosting. It bypasses the report throttle and observer distance
        /// throttling. It is cleared at the end of TickHostReport only when no per-client encode
        /// failed.
        /// </summary>
        private bool m_forceSend;
        /// <summary>
        /// From here the long fields are diagnostic counters read only by StatusLine and its
        /// helpers. The exceptions that do steer behaviour are m_clientLocalSimDisabled,
        /// m_nextLocalSimRestoreRetryMs, m_sleepEntryPendingSequence and m_sleepEntryPendingAtMs.
        /// </summary>
        private long m_vitalsSent;
        private long m_vitalsApplied;
        private long m_broadcast;
        private long m_deathEventsSent;
        private long m_respawnEventsSent;
        private long m_reportsSent;
        private long m_sendFailures;
        private long m_captureFailures;
        private long m_pollFailures;
        private long m_encodeFailures;
        private long m_eventSendFailures;
        private long m_observerFilteredByWindow;
        private long m_observerThrottled;
        private long m_observerWindowUnknown;
        private long m_observerOwnerPositionUnknown;
        private long m_observerUrgent;
        private long m_ownerEntriesSent;
        private long m_perClientEncodeFailures;
        private long m_perClientEmptyReports;
        private long m_fluEffectCaptured;
        private long m_fluEffectSent;
        private long m_fluEffectSendFailures;
        private long m_fluEffectEncodeFailures;
        private long m_fluEffectDropped;
        private long m_fluEffectOverflow;
        private long m_fluEffectNoRecipients;
        private long m_effectPollFailures;
        private long m_fluEffectRecv;
        private long m_fluEffectPresented;
        private long m_fluEffectRejected;
        private long m_fluEffectDuplicate;
        private long m_fluEffectStale;
        private long m_fluEffectNoAvatar;
        private long m_fluEffectNonOwner;
        private long m_fluEffectMalformed;
        private long m_fluEffectWrongDirection;
        private long m_hostRespawnFailures;
        private long m_noRecipients;
        private long m_vitalsRecv;
        private long m_clientVitalsApplied;
        private long m_vitalsStale;
        private long m_vitalsMalformed;
        private long m_vitalsUnchanged;
        private long m_vitalsNoAvatar;
        private long m_applyFailures;
        private long m_deathApplied;
        private long m_respawnApplied;
        /// <summary>
        /// Last total reported by DisableLocalSimulation. A non-zero value is what makes Tick and
        /// TryEnableLocalSimulation try to hand the local character back to its own simulation
        /// after the host is gone.
        /// </summary>
        private long m_clientLocalSimDisabled;
        /// <summary>
        /// Retry deadline on Environment.TickCount64, not on the module clock. It is set 250 ms
        /// ahead after a failed restore and reset to 0 once a restore succeeds.
        /// </summary>
        private long m_nextLocalSimRestoreRetryMs;
        private long m_notReadyDrops;
        private long m_decodeFailures;
        private long m_suppressNew;
        private long m_suppressedTotal;
        private long m_suppressFailures;
        private long m_hudRefreshes;
        private long m_hudRefreshFailures;
        private long m_clientReportRejected;
        private long m_deathScreensShown;
        private long m_respawnTapCaptured;
        private long m_respawnSamePress;
        private long m_respawnReqSent;
        private long m_respawnReqSendFailures;
        private long m_respawnReqTimeouts;
        private long m_respawnResultRecv;
        private long m_respawnAccepted;
        private long m_respawnRejected;
        private long m_respawnSuppressed;
        private long m_respawnResultSendFailures;
        private long m_respawnRetryArmed;
        private long m_engineRespawnExecuted;
        private long m_engineRespawnFailures;
        private long m_respawnReplayApplied;
        private long m_respawnReplayFailures;
        private long m_respawnReplayWaitFrames;
        private long m_respawnStaleDeadDropped;
        private long m_respawnStaleDeathDropped;
        private long m_respawnEventBeforeResult;
        private long m_respawnExecutedWithoutResult;
        private long m_respawnWindowOpened;
        private long m_respawnWindowDeadSuppressed;
        private long m_respawnWindowClosed;
        private long m_respawnWindowStaleDrops;
        private long m_respawnWindowCleanupFailures;
        private long m_respawnWindowNewDeath;
        private long m_respawnReqRecv;
        private long m_respawnReqAccepted;
        private long m_respawnReqRejected;
        private long m_respawnReqMalformed;
        private long m_respawnReqWrongDirection;
        private long m_sleepOverlayApplied;
        private long m_sleepZzz;
        private long m_sleepBlackout;
        private long m_sleepForced;
        private long m_sleepManualWakeDisabled;
        private long m_sleepLegacy;
        private long m_sleepTapCaptured;
        private long m_sleepSuppressed;
        private long m_sleepMissing;
        private long m_sleepPresentationFailures;
        private long m_sleepWakeReqSent;
        private long m_sleepWakeReqSendFailures;
        private long m_sleepWakeConfirmed;
        private long m_sleepWakeReqRecv;
        private long m_sleepWakeReqAccepted;
        private long m_sleepWakeReqRejected;
        private long m_sleepWakeReqMalformed;
        private long m_sleepWakeReqWrongDirection;
        private long m_sleepEntryTapCaptured;
        private long m_sleepEntrySent;
        private long m_sleepEntrySendFailures;
        private long m_sleepEntrySuppressed;
        private long m_sleepEntryRecv;
        private long m_sleepEntryAccepted;
        private long m_sleepEntryRejected;
        private long m_sleepEntryMalformed;
        private long m_sleepEntryWrongDirection;
        private long m_sleepEntryResultRecv;
        private long m_sleepEntryResultStale;
        private long m_sleepEntryResultSendFailures;
        /// <summary>
        /// Sequence of the one outstanding sleep-entry request, or 0 when none is pending. It is
        /// shared by all local slots, so a newer request replaces an older one. It is cleared by a
        /// sleeping=true report, a matching result, or the 3000 ms timeout.
        /// </summary>
        private long m_sleepEntryPendingSequence;
        private long m_sleepEntryPendingAtMs;
        private long m_sleepEntryTimeouts;

        /// <summary>玩家键 → 主机权威角色状态 & 主机发送端的内容状态 / 去重序列。</summary>
        private readonly HashSet<int> m_clients = new HashSet<int>();
        /// <summary>
        /// Sorted copy of m_clients rebuilt by CollectClients before each send loop. Ids of 0 or
        /// below are left out, and the sort gives a fixed send order per tick.
        /// </summary>
        private readonly List<int> m_clientList = new List<int>(4);
        /// <summary>
        /// Host-side record per key: last death state, content revision, last sent snapshot and
        /// request timestamps. Entries are created on first sight in polling or capture and removed
        /// when their client leaves or a transition clears the table.
        /// </summary>
        private readonly Dictionary<PlayerKey, HostCharacterState> m_hostCharacters
            = new Dictionary<PlayerKey, HostCharacterState>();
        /// <summary>
        /// Per-tick buffers reused to avoid allocation. m_sendEntries and m_sendEntryUrgent are
        /// filled in lockstep, so index i of the flag list belongs to index i of the entry list.
        /// </summary>
        private readonly List<PlayerVitalsSnapshot> m_authorityCapture = new List<PlayerVitalsSnapshot>(24);
        private readonly List<PlayerVitalsSnapshot> m_sendEntries = new List<PlayerVitalsSnapshot>(24);
        private readonly List<bool> m_sendEntryUrgent = new List<bool>(24);
        /// <summary>
        /// Rebuilt for each destination client inside TickHostReport. The entry list holds what
        /// will be encoded for that client, and the position list holds that client's own character
        /// positions for distance checks.
        /// </summary>
        private readonly List<PlayerVitalsSnapshot> m_clientSendEntries = new List<PlayerVitalsSnapshot>(24);
        private readonly List<global::Engine.Vector3> m_ownerPositions = new List<global::Engine.Vector3>(4);
        private readonly List<ClientWindowView> m_clientWindows = new List<ClientWindowView>(4);
        /// <summary>
        /// Observer client id → observed key → number of send opportunities skipped since that
        /// entry was last sent to that client. NextObserverOpportunity and ResetObserverOpportunity
        /// maintain it to give the 2 and 4 tick cadences.
        /// </summary>
        private readonly Dictionary<int, Dictionary<PlayerKey, uint>> m_observerSendCounts
            = new Dictionary<int, Dictionary<PlayerKey, uint>>();
        private readonly List<PlayerVitalsSlotSample> m_samples = new List<PlayerVitalsSlotSample>(24);

        /// <summary>玩家键 → 客户端已应用的权威状态。</summary>
        private readonly Dictionary<PlayerKey, ClientKeyState> m_clientCharacters
            = new Dictionary<PlayerKey, ClientKeyState>();

        /// <summary>不可复活模式下已处理过终止点击的玩家键（每次死亡只处理一次）。</summary>
        private readonly HashSet<PlayerKey> m_terminalDeathHandled = new HashSet<PlayerKey>();

        /// <summary>死亡屏点击扫描缓存。</summary>
        private readonly List<PlayerKey> m_respawnKeys = new List<PlayerKey>(4);

        /// <summary>出生 / 死亡期重放状态：玩家键 → 主机权威落点 + 重放进度。
        /// 独立于死亡屏状态机，重放在引擎新实体建立之后的后续帧执行。</summary>
        private readonly Dictionary<PlayerKey, LocalRespawnState> m_localRespawns = new Dictionary<PlayerKey, LocalRespawnState>();
        /// <summary>
        /// Key snapshot for TickLocalRespawnReplay, because entries are removed from
        /// m_localRespawns while it is being walked.
        /// </summary>
        private readonly List<PlayerKey> m_localRespawnKeys = new List<PlayerKey>(4);

        /// <summary>每个玩家键的复活 epoch：主机下发的复活裁决 revision。独立于逐键体征应用状态
        /// （m_clientCharacters 会被重置），用来挡住复活之前的旧死亡状态。</summary>
        private readonly Dictionary<PlayerKey, uint> m_localRespawnEpoch = new Dictionary<PlayerKey, uint>();
        /// <summary>睡眠表现状态：槽位 → 睡眠期 / 点击门槛；点击唤醒的请求门控（每次睡眠 ≤ 1 个请求）。</summary>
        private readonly PlayerSleepGate m_sleepGate = new PlayerSleepGate();

        /// <summary>入睡按钮的请求门控（每次入睡 ≤ 1 个请求）。</summary>
        private readonly PlayerSleepRequestGate m_sleepRequestGate = new PlayerSleepRequestGate();

        /// <summary>睡眠表现扫描缓存（避免每拍分配）。</summary>
        private readonly List<PlayerKey> m_sleepKeys = new List<PlayerKey>(4);

        /// <summary>排队中的 Death / Respawn 事件（可靠发送的保留窗口）。</summary>
        private readonly List<PlayerVitalEventSnapshot> m_pendingEvents = new List<PlayerVitalEventSnapshot>(4);
        /// <summary>
        /// Scratch batch of at most MaxEventsPerMessage events handed to the encoder per message.
        /// </summary>
        private readonly List<PlayerVitalEventSnapshot> m_eventBatch = new List<PlayerVitalEventSnapshot>(MaxEventsPerMessage);
        /// <summary>
        /// Last accepted report and event sequence per sender. On a client only key 0, the host, is
        /// ever looked up, and a clear lets the next sequence from a fresh host start low again.
        /// </summary>
        private readonly Dictionary<int, uint> m_senderSequences = new Dictionary<int, uint>();
        private readonly Dictionary<int, uint> m_senderEventSequences = new Dictionary<int, uint>();
        /// <summary>排队中的一次性表现事件（主机已轮询到、等待下发）。</summary>
        private readonly List<PlayerEffectEventSnapshot> m_pendingEffects = new List<PlayerEffectEventSnapshot>(16);
        /// <summary>
        /// m_effectPoll receives one poll's results before they join the pending queue.
        /// m_effectBatch holds the up-to-16 effects of one outgoing message.
        /// </summary>
        private readonly List<PlayerEffectEventSnapshot> m_effectPoll = new List<PlayerEffectEventSnapshot>(16);
        private readonly List<PlayerEffectEventSnapshot> m_effectBatch = new List<PlayerEffectEventSnapshot>(16);
        /// <summary>客户端每个发送端的单调 sequence（陈旧 / 重复丢弃）。</summary>
        private readonly Dictionary<int, uint> m_senderEffectSequences = new Dictionary<int, uint>();

        /// <summary>问题去重。</summary>
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Keys already logged by LogOnce. It is cleared only on Detach, so each such message
        /// appears once per attachment.
        /// </summary>
        private readonly HashSet<string> m_reportedOnce = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Reason-code counters filled through Bump and printed by FormatReasons in the status
        /// line, one dictionary per kind of rejection or suppression.
        /// </summary>
        private readonly Dictionary<string, long> m_fluEffectRejectReasons = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> m_respawnRejectReasons = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> m_respawnSuppressedReasons = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>玩家键 → 复活窗口：第一份权威存活快照之前拒绝一切死亡状态（respawnInProgress 期）。</summary>
        private readonly Dictionary<PlayerKey, PlayerRespawnWindow> m_respawnWindows = new Dictionary<PlayerKey, PlayerRespawnWindow>();
        private readonly Dictionary<string, long> m_hostRespawnRejectReasons = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> m_sleepSuppressedReasons = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> m_sleepWakeRejectReasons = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> m_sleepEntrySuppressedReasons = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> m_sleepEntryRejectReasons = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> m_sleepEntryObservedRejectReasons = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>主机端入睡请求去重：(clientId, slot, seq) → 已处理（重复投递只执行一次）。</summary>
        private readonly Dictionary<string, bool> m_sleepEntryHandled = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Takes the clock every time-based rule reads. A null clock throws at once, because NowMs,
        /// Problem and the respawn gate all call it.
        /// </summary>
        public PlayerVitalsModule(Func<double> now)
        {
            m_now = now ?? throw new ArgumentNullException(nameof(now));
            // The gate is given NowMs, so its timings share the clock used by the host respawn
            // guard and sleep cooldowns.
            m_respawnGate = new PlayerRespawnGate(NowMs);
            // The descriptor declares a dependence on the "transport" capability, offers
            // "player.vitals", and marks the module as attachable and detachable at run time.
            m_descriptor = new ModuleDescriptor(ModuleIdText, "玩家生命 / 体征 / 死亡状态同步（主机模拟并下发，客户端只跟随）")
            {
                RequiresCapabilities = new[] { "transport" },
                ProvidesCapabilities = new[] { "player.vitals" },
                HotPluggable = true,
            };
        }

        /// <inheritdoc />
        public ModuleDescriptor Descriptor { get { return m_descriptor; } }

        /// <inheritdoc />
        public string ModuleId { get { return ModuleIdText; } }

        /// <inheritdoc />
        public void Attach(IModuleContext context)
        {
            // The context is kept before any check so that Error and Info can log the reason for a
            // failed Attach. Each required port that is missing ends Attach before any event
            // subscription or registry call, leaving m_attached false.
            m_context = context;
            if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
            {
                Error("没有拿到传输端口（transport 能力缺失）→ 玩家生命 / 体征同步不启用");
                return;
            }
            if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control == null)
            {
                Error("没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端角色，不启用（不猜方向）");
                return;
            }
            if (!context.TryGetPort<IMessageRegistryPort>(out m_messages) || m_messages == null)
            {
                Error("没有拿到消息注册表（IMessageRegistryPort）→ 收不到主机下发的生命 / 体征");
                return;
            }
            if (!context.TryGetPort<IPlayerVitalsPort>(out m_port) || m_port == null)
            {
                Error("没有拿到生命 / 体征引擎端口（IPlayerVitalsPort）→ 不启用（组合根必须注册 PlayerVitalsReplica；不直接读写 Game 组件）");
                return;
            }
            if (!context.TryGetPort<IPlayerSleepPort>(out m_sleepPort) || m_sleepPort == null)
            {
                Error("没有拿到睡眠引擎端口（IPlayerSleepPort）→ 睡眠表现 / 点击唤醒不启用（组合根必须用 PlayerVitalsReplica 同时注册 IPlayerVitalsPort 与 IPlayerSleepPort；模块层不直接读写 Game 组件）");
                return;
            }
            if (!context.TryGetPort<IPeerBroadcastPort>(out m_broadcastPort) || m_broadcastPort == null)
            {
                Error("没有拿到玩家端广播端口（IPeerBroadcastPort）→ 无法核对在线玩家端人数，生命 / 体征同步不启用（不猜发送目标）");
                return;
            }
            // The interest-window port is the only optional one. Without it Attach still
            // completes, but every observer entry is filtered out and counted as window-unknown,
            // while owner entries still go out.
            if (!context.TryGetPort<IWindowBroadcastPort>(out m_windowPort) || m_windowPort == null)
            {
                m_windowPort = null;
                Problem("window-port", "没有拿到兴趣窗口端口（IWindowBroadcastPort）→ 观察者条目一律不下发（只发每端自己的 owner 条目；被拦下的条目计 observerWindowUnknown，绝不改回发给全体）");
            }
            // Transport events are hooked first and the message handlers registered next.
            // m_attached is raised last, so the handlers ignore any message that arrives before
            // the module is ready.
            m_transport.ClientJoined += OnClientJoined;
            m_transport.ClientLeft += OnClientLeft;
            m_messages.Registry.RegisterModule(this);
            m_attached = true;
            Info("玩家生命 / 体征同步就绪：主机模拟全部角色并 5 Hz 变化 / 1 Hz 心跳下发（冻结进度 / 阶段随 95，死亡与复活立刻），客户端只应用、本机生命 / 体征 / 睡眠 / 病程 / 火焰模拟被摘掉；主机每帧轮询客户端化身的咳嗽 / 呕吐 / 着火表现并按 109 广播，客户端不再上报；复活：主机批准 PLAYER_RESPAWN_REQUEST 后立即 TryRespawnAvatar，回执 + Respawn 事件 + 权威状态");
        }

        /// <inheritdoc />
        public void Register(MessageRegistry registry)
        {
            // Earlier registrations owned by this module are removed first, so calling Register
            // again replaces the handlers instead of adding a second set.
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            registry.UnregisterOwner(ModuleId);
            // Eight message ids are bound, each with its parser and a handler on this instance: 95
            // report, 96 events, 109 effects, 101 and 102 respawn request and result, 103 wake
            // request, 104 and 105 sleep request and result.
            registry.Register(95, PlayerVitalsReport.Parser,
                new DelegateMessageHandler<PlayerVitalsReport>(OnReportMessage), ModuleId);
            registry.Register(96, PlayerVitalsEvents.Parser,
                new DelegateMessageHandler<PlayerVitalsEvents>(OnEventsMessage), ModuleId);
            registry.Register(109, PlayerEffectEvents.Parser,
                new DelegateMessageHandler<PlayerEffectEvents>(OnEffectEventsMessage), ModuleId);
            registry.Register(101, PlayerRespawnRequest.Parser,
                new DelegateMessageHandler<PlayerRespawnRequest>(OnRespawnRequestMessage), ModuleId);
            registry.Register(102, PlayerRespawnResult.Parser,
                new DelegateMessageHandler<PlayerRespawnResult>(OnRespawnResultMessage), ModuleId);
            registry.Register(103, PlayerWakeRequest.Parser,
                new DelegateMessageHandler<PlayerWakeRequest>(OnWakeRequestMessage), ModuleId);
            registry.Register(104, PlayerSleepRequest.Parser,
                new DelegateMessageHandler<PlayerSleepRequest>(OnSleepRequestMessage), ModuleId);
            registry.Register(105, PlayerSleepResult.Parser,
                new DelegateMessageHandler<PlayerSleepResult>(OnSleepResultMessage), ModuleId);
        }

        /// <inheritdoc />
        public void Detach(ModuleDetachReason reason)
        {
            // The summary is captured before the counters' context is torn down, so the detach log
            // shows the final totals.
            var summary = StatusLine();
            if (m_transport != null)
            {
                // Each teardown call has its own try/catch so that one failing step cannot stop
                // the remaining unsubscribes, the registry cleanup or the return of local
                // simulation.
                try { m_transport.ClientJoined -= OnClientJoined; } catch (Exception) { }
                try { m_transport.ClientLeft -= OnClientLeft; } catch (Exception) { }
            }
            if (m_messages != null)
            {
                try { m_messages.Registry.UnregisterOwner(ModuleId); } catch (Exception) { }
            }
            if (m_port != null)
            {
                // Local simulation is handed back so that a detached module never leaves the local
                // character frozen under a host it no longer follows.
                try { string none; m_port.EnableLocalSimulation(out none); } catch (Exception) { }
            }
            // Every state table, gate and sequence map is emptied. A later Attach therefore starts
            // with no remembered revisions, and a first report with any sequence is accepted.
            m_clients.Clear();
            m_hostCharacters.Clear();
            m_clientCharacters.Clear();
            m_pendingEvents.Clear();
            m_effectPoll.Clear();
            m_pendingEffects.Clear();
            m_effectBatch.Clear();
            m_senderEffectSequences.Clear();
            ResetLocalRespawns("模块下线");
            m_respawnGate.Clear();
            m_terminalDeathHandled.Clear();
            m_sleepGate.Clear();
            m_sleepRequestGate.Clear();
            m_sleepEntryHandled.Clear();
            m_sleepEntryPendingSequence = 0;
            m_sleepEntryPendingAtMs = 0;
            m_sleepKeys.Clear();
            m_senderSequences.Clear();
            m_senderEventSequences.Clear();
            m_clientWindows.Clear();
            m_clientSendEntries.Clear();
            m_sendEntryUrgent.Clear();
            m_ownerPositions.Clear();
            m_observerSendCounts.Clear();
            m_lastProblemMs.Clear();
            m_reportedOnce.Clear();
            // Ports are dropped and m_attached lowered, so handlers still wired elsewhere return
            // immediately.
            m_messages = null;
            m_port = null;
            m_sleepPort = null;
            m_broadcastPort = null;
            m_windowPort = null;
            m_control = null;
            m_transport = null;
            m_attached = false;
            LogInfo(string.Format("玩家生命 / 体征同步下线（{0}）：{1}", reason, summary));
        }

        /// <inheritdoc />
        public void Tick(in ModuleTickContext tick)
        {
            // Without a full Attach there is nothing to drive, so the tick returns before touching
            // any state.
            if (!m_attached)
            {
                return;
            }
            // Tick timings come from tick.Now in seconds, converted to milliseconds. NowMs()
            // elsewhere reads the constructor clock instead.
            long nowMs = (long)(tick.Now * 1000.0);
            bool hosting = m_control != null && m_control.IsHosting;
            bool connected = m_transport != null && m_transport.IsConnected;
            // The tick's IsConnected flag is used as "engine world exists", which is separate from
            // the transport's own connected state read just above.
            bool worldReady = tick.IsConnected;
            // Role changes are handled before connection changes. On the first hosting tick,
            // BeginHosting runs and then OnConnectionEstablished(true) clears the host tables and
            // m_clients again.
            if (hosting && !m_wasHosting)
            {
                BeginHosting();
            }
            if (!hosting && m_wasHosting)
            {
                EndHosting(connected);
            }
            if (connected && !m_wasConnected)
            {
                OnConnectionEstablished(hosting);
            }
            if (!connected && m_wasConnected)
            {
                OnConnectionLost(hosting);
            }
            // The flags are stored only after every transition handler has run, so each handler
            // sees the edge exactly once.
            m_wasHosting = hosting;
            m_wasConnected = connected;

            // 客户端：通道已连通、世界已建好、本端编号有效 → 进入一次 WorldReady。
            if (!hosting && connected && worldReady && !m_worldReady && m_transport != null && m_transport.LocalClientId >= 0)
            {
                OnClientWorldReady();
            }

            // 引擎离开世界 → 作废本端未完成的复活状态机。
            if (!worldReady)
            {
                m_worldReady = false;
                ResetLocalRespawns("离开世界");
            }

            // Host ticks run whether or not a world is loaded. Client ticks need both a channel
            // and a world, and every other case falls through to the restore branch.
            if (hosting)
            {
                TickHost(nowMs);
            }
            else if (connected && worldReady)
            {
                TickClient(nowMs, tick.DeltaTime);
            }
            else if (!hosting && m_port != null)
            {
                // 与主机断开 → 回到本机私有模拟（不能把角色永久冻住）。
                if (worldReady || (!connected && m_clientLocalSimDisabled > 0))
                {
                    // After a failed restore, m_nextLocalSimRestoreRetryMs holds the next attempt
                    // 250 ms later on TickCount64. Otherwise it is 0 and the restore is tried at
                    // once.
                    if (Environment.TickCount64 >= m_nextLocalSimRestoreRetryMs)
                    {
                        TryEnableLocalSimulation(connected ? "没有主机可跟随" : "与主机断开");
                    }
                }
            }
            // The summary runs for every role and state, at most once per SummaryLogMs.
            LogSummaryIfDue(nowMs);
        }

        /// <summary>主机侧每拍：检测死亡 / 复活边沿（立刻排队事件）+ 发送事件、表现事件与状态。</summary>
        private void TickHost(long nowMs)
        {
            // With no tracked clients there is nobody to send to. Queued death and respawn events
            // are discarded outright, and pending effects are counted as having no recipients
            // before being cleared.
            if (m_clients.Count == 0)
            {
                // Peers the broadcast port knows about but that never raised ClientJoined here
                // cannot be addressed, so the mismatch is logged once and nothing is guessed.
                if (m_broadcastPort != null && m_broadcastPort.PlayerPeerCount > 0)
                {
                    LogOnce("clients-untracked",
                        string.Format("主机有 {0} 个在线玩家端，但模块没有它们的 clientId（加入事件早于模块装配）→ 生命 / 体征本轮不下发（不猜目标）", m_broadcastPort.PlayerPeerCount));
                }
                // 没有任何玩家端：丢弃排队的事件。
                m_pendingEvents.Clear();
                if (m_pendingEffects.Count > 0)
                {
                    m_fluEffectNoRecipients += m_pendingEffects.Count;
                    m_pendingEffects.Clear();
                }
                return;
            }
            // Edges are detected first so that the death and respawn events queued this tick are
            // flushed before the report. The report then carries a higher revision for the same
            // key, because queuing cleared HasSent.
            TickHostEdges(nowMs);
            FlushPendingEvents();
            TickHostEffects();
            TickHostReport(nowMs);
        }

        /// <summary>客户端每拍：刷新本机 HUD / 睡眠表现、扫描点击死亡屏与睡眠、执行复活重放。</summary>
        private void TickClient(long nowMs, float deltaTime)
        {
            // Client work waits for OnClientWorldReady, because applying state, reading taps and
            // replaying respawns all need the local character to exist.
            if (!m_worldReady)
            {
                return;
            }
            // 本机角色的健康模拟可能被引擎重新激活 —— 定期复查；远端角色模拟慢周期抑制（绝不隐藏 / 删除角色）。
            if (nowMs - m_lastLocalSimMs >= LocalSimIntervalMs)
            {
                m_lastLocalSimMs = nowMs;
                EnsureLocalSimulationDisabled();
            }
            if (nowMs - m_lastSuppressMs >= SuppressIntervalMs)
            {
                m_lastSuppressMs = nowMs;
                TickRemoteSuppression();
            }
            // The HUD refresh returns the number of slots refreshed and may still report an error.
            // The count is added either way, and the error is logged through the throttled Problem
            // channel.
            int hudCount = m_port.RefreshLocalPresentation(deltaTime, out string hudError);
            m_hudRefreshes += hudCount;
            if (!string.IsNullOrEmpty(hudError))
            {
                m_hudRefreshFailures++;
                Problem("hud-refresh", string.Format("本机体征 HUD 刷新失败：{0}（本拍刷新 {1} 个槽位；不静默跳过）", hudError, hudCount));
            }
            // Sleep presentation counts are accumulated before the error check, so the partial
            // work done on a failing tick still appears in the status line.
            var sleepPresentation = m_sleepPort.RefreshSleepPresentation(deltaTime, out string sleepError);
            AccumulateSleepCounts(in sleepPresentation);
            if (!string.IsNullOrEmpty(sleepError))
            {
                m_sleepPresentationFailures++;
                Problem("sleep-refresh", string.Format("本机睡眠表现刷新失败：{0}（本拍应用 {1} 个槽位；不静默跳过）", sleepError, sleepPresentation.Applied));
            }
            // Sleep input is handled before respawn taps, and the respawn replay runs last, so a
            // respawn executed by a tap or result this tick can start replaying in the same tick.
            TickClientSleep(nowMs);
            TickClientRespawn(nowMs);
            TickLocalRespawnReplay(nowMs);
        }

        // ------------------------------ 主机：边沿检测 ------------------------------

        /// <summary>每拍轮询主机权威角色，判定死亡 / 复活边沿并排队事件。</summary>
        private void TickHostEdges(long nowMs)
        {
            // A poll that returns zero or fewer slots counts as a failure even when nothing is
            // wrong in the world. Edge detection is skipped for that tick, and the next tick
            // compares against the old state.
            m_samples.Clear();
            if (m_port.PollAuthoritySlots(m_samples, out string error) <= 0)
            {
                m_pollFailures++;
                Problem("poll", string.Format("主机角色轮询失败：{0} → 本帧不检测死亡 / 复活边沿", error ?? "端口没有给原因"));
                return;
            }
            for (int i = 0; i < m_samples.Count; i++)
            {
                var sample = m_samples[i];
                // 无效玩家键跳过；玩家端的角色只在该端仍登记在线时处理。
                if (!sample.Key.IsValid || (sample.Key.ClientId > 0 && !m_clients.Contains(sample.Key.ClientId)))
                {
                    continue;
                }
                var state = GetOrCreateHostCharacter(sample.Key);

                // Samples without health change nothing. Death and respawn edges are read only
                // from samples that carry a health value.
                if (sample.HasHealth)
                {
                    // The first health sample only records the baseline. If it already shows a
                    // client's character dead, a death event is queued at once so the client
                    // learns of it. A dead host-owned character is recorded silently.
                    if (!state.HasSample)
                    {
                        // 首次建立记录：只在本帧就是死亡（且是玩家端角色）时补发死亡事件。
                        state.HasSample = true;
                        state.Dead = sample.Dead;
                        state.Token = sample.EntityToken;
                        if (sample.Dead && sample.Key.ClientId > 0)
                        {
                            QueueHostDeath(sample, state, nowMs);
                            continue;
                        }
                        if (!sample.Dead)
                        {
                            state.DeathAtMs = 0;
                        }
                        continue;
                    }

                    // Edges come from comparing with the recorded state. For example, recorded
                    // Dead=false and a sample with Dead=true is a death edge, while the reverse is
                    // a respawn edge. The record is updated before either is queued.
                    bool deathEdge = sample.Dead && !state.Dead;
                    bool respawnEdge = !sample.Dead && state.Dead;
                    state.Dead = sample.Dead;
                    state.Token = sample.EntityToken;
                    if (deathEdge)
                    {
                        QueueHostDeath(sample, state, nowMs);
                        continue;
                    }
                    if (respawnEdge)
                    {
                        QueueHostRespawn(sample, state);
                    }
                }
            }
        }

        /// <summary>主机发现角色死亡 → 推进 revision，排入死亡事件，立刻发送。</summary>
        private void QueueHostDeath(in PlayerVitalsSlotSample sample, HostCharacterState state, long nowMs)
        {
            // The revision is bumped so that the event and every later report supersede anything
            // the client has seen. DeathAtMs starts the 1500 ms respawn guard, and LastRequestAtMs
            // is cleared so the gap from an earlier death does not block this one.
            state.Revision = NextRevision(state.Revision);
            state.DeathAtMs = nowMs;
            state.LastRequestAtMs = 0;
            string cause = sample.CauseOfDeath;
            // A death event carries the cause text, which may be empty, and no position.
            m_pendingEvents.Add(new PlayerVitalEventSnapshot(sample.Key, state.Revision,
                PlayerVitalEventKind.Death, cause, false, global::Engine.Vector3.Zero));
            state.HasSent = false; // 下一份上报也会带上 dead=true
            m_deathEventsSent++;
            // The report path then runs this same tick: HasSent=false makes it bump the revision
            // again. For example, the event goes out at rev 8 and the report at rev 9.
            m_forceSend = true;
            Info(string.Format("主机角色 {0} 死亡（rev={1}，死因={2}）→ 立刻发死亡事件" +
                (sample.Key.ClientId > 0 ? "；主机**不再自动复活**，等待该玩家端点击后发 PLAYER_RESPAWN_REQUEST" : "（主机本机角色由引擎 PlayerData 死亡 / 点击复活流程处理）"),
                sample.Key, state.Revision, string.IsNullOrEmpty(cause) ? "未记录" : cause));
        }

        /// <summary>主机发现角色复活 → 清除死亡记录 + 排队复活事件（带落点）。</summary>
        private void QueueHostRespawn(in PlayerVitalsSlotSample sample, HostCharacterState state)
        {
            // The death timestamps are cleared even when no event can be sent, so a later death
            // starts its guard from a clean record.
            state.DeathAtMs = 0;
            state.LastRequestAtMs = 0;
            // Without a finite position no event is queued and the revision is not bumped here.
            // The forced report still bumps it and carries the alive state.
            if (!sample.HasFinitePosition)
            {
                Problem("respawn-no-position:" + sample.Key,
                    string.Format("主机角色 {0} 复活了，但 ComponentBody.Position 不可用 → 不发复活事件（不拿零/旧位置顶替；随后那份 revision 更大的上报仍会把活着带给客户端）", sample.Key));
                state.HasSent = false;
                m_forceSend = true;
                return;
            }
            // The Respawn event carries its position and a fresh revision. Clients use that
            // revision as the respawn epoch.
            state.Revision = NextRevision(state.Revision);
            m_pendingEvents.Add(new PlayerVitalEventSnapshot(sample.Key, state.Revision,
                PlayerVitalEventKind.Respawn, string.Empty, true, sample.Position));
            state.HasSent = false;
            m_respawnEventsSent++;
            m_forceSend = true;
            Info(string.Format("主机角色 {0} 复活（rev={1} · 落点 {2}）→ 立刻发复活事件",
                sample.Key, state.Revision, sample.Position));
        }

        /// <summary>
        /// Effects are polled every host tick, independently of the 5 Hz report throttle.
        /// </summary>
        private void TickHostEffects()
        {
            if (m_port == null)
            {
                return;
            }
            m_effectPoll.Clear();
            // A poll error is logged and counted, but any effects returned alongside it are still
            // queued.
            int polled = m_port.PollAuthorityEffects(m_effectPoll, out string pollError);
            if (!string.IsNullOrEmpty(pollError))
            {
                m_effectPollFailures++;
                Problem("effect-poll", string.Format("主机表现事件轮询失败：{0}（本拍没有新的表现事件；扣血仍由体征上报下发）", pollError));
            }
            if (polled > 0 && m_effectPoll.Count > 0)
            {
                m_fluEffectCaptured += m_effectPoll.Count;
                m_pendingEffects.AddRange(m_effectPoll);
            }
            // 积压上限：淘汰最旧的（客户端本来也会按 TTL 丢弃）。
            int limit = 64;
            if (m_pendingEffects.Count > limit)
            {
                int over = m_pendingEffects.Count - limit;
                m_pendingEffects.RemoveRange(0, over);
                m_fluEffectOverflow += over;
                Problem("effect-overflow", string.Format("表现事件积压 {0} 条超过上限 {1} → 丢弃最旧 {2} 条（客户端本来也会按 TTL 丢弃过期事件）",
                    m_pendingEffects.Count, limit, over));
            }
            // Effects with no registered client are counted and dropped instead of kept for later.
            if (m_clients.Count == 0)
            {
                if (m_pendingEffects.Count > 0)
                {
                    m_fluEffectNoRecipients += m_pendingEffects.Count;
                    m_pendingEffects.Clear();
                }
                return;
            }
            FlushPendingEffects();
        }

        private void FlushPendingEffects()
        {
            if (m_pendingEffects.Count == 0)
            {
                return;
            }
            // Pending effects go out in batches of 16, each with its own fresh sequence, and every
            // batch is sent to every client. For example, 20 effects and 2 clients make two
            // messages and four sends.
            int index = 0;
            int splitSends = 0;
            int failures = 0;
            int sentEntries = 0;
            while (index < m_pendingEffects.Count)
            {
                int take = Math.Min(16, m_pendingEffects.Count - index);
                m_effectBatch.Clear();
                for (int i = 0; i < take; i++)
                {
                    m_effectBatch.Add(m_pendingEffects[index + i]);
                }
                m_effectSequence = NextRevision(m_effectSequence);
                byte[] payload = PlayerVitalsCodec.EncodeEffects(m_effectSequence, m_effectBatch,
                    out int entriesDropped, out string encodeError);
                if (payload == null)
                {
                    m_fluEffectEncodeFailures++;
                    Problem("encode-effects", string.Format("表现事件编码失败（{0}）→ 本批丢弃，计数 {1}",
                        encodeError ?? "未知", m_fluEffectEncodeFailures));
                    // An encode failure stops the loop. Whether the queue survives is then decided
                    // by the totals below: earlier delivered batches clear it, no deliveries drop
                    // it as no-recipients.
                    break;
                }
                if (entriesDropped > 0)
                {
                    m_fluEffectDropped += entriesDropped;
                    Problem("effects-overflow", string.Format(
                        "表现事件超过单条上限 {0} → 丢弃 {1} 条（不静默截断）", 16, entriesDropped));
                }
                CollectClients();
                int delivered = 0;
                for (int i = 0; i < m_clientList.Count; i++)
                {
                    int clientId = m_clientList[i];
                    if (!m_transport.TrySendTo(clientId, MessageType.PlayerEffectEvents, payload))
                    {
                        failures++;
                        m_fluEffectSendFailures++;
                        continue;
                    }
                    splitSends++;
                    delivered++;
                }
                // A batch counts as sent once at least one client took it, so sentEntries counts
                // effects, not sends.
                if (delivered > 0)
                {
                    sentEntries += take;
                }
                index += take;
            }
            // Any send failure keeps the whole queue, including batches other clients already
            // received. A resend gets a new message sequence, so clients are left to report
            // repeated effects as Duplicate through ApplyEffect.
            if (failures > 0)
            {
                Problem("effects-send", string.Format("表现事件有 {0} 个玩家端发送失败 → 保留并下一帧重试（客户端按每键 sequence 去重）", failures));
                return;
            }
            if (sentEntries > 0)
            {
                m_fluEffectSent += sentEntries;
                m_pendingEffects.Clear();
                return;
            }
            // 有事件要发但没有任何端点收到：计入无接收端并清空（不留着重发）。
            m_fluEffectNoRecipients += m_pendingEffects.Count;
            m_pendingEffects.Clear();
        }

        // ------------------------------ 主机：事件队列（可靠） ------------------------------

        /// <summary>把死亡 / 复活事件立刻发给全部玩家端（发送失败保留到下一帧）。</summary>
        private void FlushPendingEvents()
        {
            if (m_pendingEvents.Count == 0)
            {
                return;
            }
            // Events stay queued while there is no client. TickHost already empties the queue in
            // that case before this runs.
            if (m_clients.Count == 0)
            {
                return;
            }
            int index = 0;
            int failures = 0;
            int successCount = 0;
            // Events go out in batches of MaxEventsPerMessage. For example, 10 events become one
            // message of 8 and one of 2, each with its own sequence, sent to every client.
            while (index < m_pendingEvents.Count)
            {
                int take = Math.Min(MaxEventsPerMessage, m_pendingEvents.Count - index);
                m_eventBatch.Clear();
                for (int i = 0; i < take; i++)
                {
                    m_eventBatch.Add(m_pendingEvents[index + i]);
                }
                m_eventSequence = NextRevision(m_eventSequence);
                byte[] payload = PlayerVitalsCodec.EncodeEvents(m_eventSequence, m_eventBatch,
                    out int entriesDropped, out string encodeError);
                if (payload == null)
                {
                    m_encodeFailures++;
                    Problem("encode-events", string.Format("死亡 / 复活事件编码失败（{0}）→ 本批丢弃，计数 {1}",
                        encodeError ?? "未知", m_encodeFailures));
                    // An encode failure stops the loop. If no batch reached anyone before it,
                    // successCount stays 0 and the queue is kept for the next tick.
                    break;
                }
                if (entriesDropped > 0)
                {
                    Problem("events-overflow", string.Format(
                        "死亡 / 复活事件超过单条上限 {0} → 丢弃 {1} 条（不静默截断）", 24, entriesDropped));
                }
                CollectClients();
                for (int i = 0; i < m_clientList.Count; i++)
                {
                    int clientId = m_clientList[i];
                    if (!m_transport.TrySendTo(clientId, MessageType.PlayerVitalsEvents, payload))
                    {
                        failures++;
                        m_eventSendFailures++;
                    }
                    else
                    {
                        successCount++;
                    }
                }
                index += take;
            }

            // One failed send keeps the entire queue for the next tick. Clients that already
            // applied an event drop the resend because its revision is not above their
            // LastEventRevision.
            if (failures > 0)
            {
                Problem("events-send", string.Format("死亡 / 复活事件有 {0} 个玩家端发送失败 → 保留并下一帧重试（客户端按 revision 去重，不重复应用）", failures));
                return;
            }
            if (successCount > 0)
            {
                m_pendingEvents.Clear();
            }
        }

        // ------------------------------ 主机：批量发送（观察者过滤） ------------------------------

        /// <summary>生成本拍的权威上报 → 按每端生成 owner 条目 + 兴趣窗口过滤的观察者条目，逐端发送。</summary>
        private void TickHostReport(long nowMs)
        {
            // A report runs when forced, when 200 ms have passed since the last attempt, or when
            // 1000 ms have passed since the last successful send. For example, with the last
            // attempt at 1000 ms and nothing forced, 1150 ms is skipped and 1200 ms runs.
            bool force = m_forceSend;
            bool attemptDue = !(nowMs - m_lastReportAttemptMs < ReportIntervalMs);
            bool heartbeatDue = nowMs - m_lastReportSentMs >= HeartbeatMs;
            if (!force && !attemptDue && !heartbeatDue)
            {
                return;
            }

            // 权威捕获：抓不到 → 整拍跳过，绝不发空值。
            m_authorityCapture.Clear();
            // The capture is treated as failed only when it both returns 0 or less and fills
            // nothing. The attempt time still moves, so a failing capture retries at the throttle
            // rate rather than every tick.
            int captured = m_port.CaptureAuthorityVitals(m_authorityCapture, out string captureError);
            if (captured <= 0 && m_authorityCapture.Count == 0)
            {
                m_captureFailures++;
                Problem("capture", string.Format("主机角色生命 / 体征抓取失败：{0} → 本拍不下发（绝不发空值 / 别的角色的值）", captureError ?? "端口没有给原因"));
                m_lastReportAttemptMs = nowMs;
                return;
            }

            // 刷新每角色权威状态 + 分类发送条目（脏 / 立即边沿 / 心跳）。
            m_sendEntries.Clear();
            m_sendEntryUrgent.Clear();
            bool dirty = false;
            for (int c = 0; c < m_authorityCapture.Count; c++)
            {
                var authority = m_authorityCapture[c];
                // Captured characters of clients that are not registered are left out, so their
                // records are neither created nor advanced.
                if (authority.Key.ClientId > 0 && !m_clients.Contains(authority.Key.ClientId))
                {
                    continue;
                }
                var state = GetOrCreateHostCharacter(authority.Key);
                // 统计“刚进入强制睡眠”的一次，避免每拍重复累加。
                bool forcedNow = authority.Sleeping && authority.ForcedSleep;
                if (forcedNow && !state.WasForcedSleep)
                {
                    m_sleepForced++;
                }
                state.WasForcedSleep = forcedNow;

                // Urgency is judged against LastSent before it is replaced. A key not yet sent is
                // always urgent, so its first appearance ignores distance throttling.
                bool firstSample = !state.HasSent;
                bool unthrottled = firstSample || IsUnthrottledEdge(authority, state.LastSent);
                // Only the first send or a meaningful change creates a new revision and new
                // LastSent. For example, rev 4 with an unchanged snapshot stays rev 4, and a
                // change makes it rev 5.
                if (firstSample || authority.HasMeaningfulChangeFrom(state.LastSent, out _))
                {
                    state.Revision = NextRevision(state.Revision);
                    state.HasSent = true;
                    state.LastSent = authority.WithRevision(state.Revision);
                    dirty = true;
                    m_vitalsApplied++;
                }
                // 无实质改变：仍以当前 revision 出现在本拍单中以满足心跳（客户端同 revision 幂等）。
                var entry = authority.WithRevision(state.Revision);
                m_sendEntries.Add(entry);
                m_sendEntryUrgent.Add(unthrottled);
            }
            if (m_sendEntries.Count == 0)
            {
                m_lastReportAttemptMs = nowMs;
                return;
            }
            // With no change, no heartbeat and no force, only the attempt time moves. For example,
            // nothing changing for 800 ms gives four silent attempts, then at 1000 ms since the
            // last send the heartbeat resends every entry.
            if (!dirty && !heartbeatDue && !force)
            {
                m_lastReportAttemptMs = nowMs;
                return;
            }
            m_lastReportAttemptMs = nowMs;
            // One sequence is shared by every per-client payload this tick. Each client therefore
            // sees increasing sequences even when it missed some ticks.
            m_reportSequence = NextRevision(m_reportSequence);

            // 兴趣窗口快照：观察者条目只发给窗口能盖到它的端；没有窗口 → 观察者条目一律不发。
            if (m_windowPort != null)
            {
                m_windowPort.CaptureClientWindows(m_clientWindows);
            }
            else
            {
                m_clientWindows.Clear();
            }
            // A heartbeat or forced report turns off distance throttling, so every observer entry
            // inside a window goes out on that tick.
            bool forcedSend = heartbeatDue || m_forceSend;

            int sentTo = 0;
            int failures = 0;
            int encodeFailures = 0;
            CollectClients();
            for (int c = 0; c < m_clientList.Count; c++)
            {
                int clientId = m_clientList[c];
                bool haveWindow = TryGetClientWindow(clientId, out ClientWindowView window);
                bool reportedUnknown = false;
                bool reportedOwnerUnknown = false;
                m_clientSendEntries.Clear();
                m_ownerPositions.Clear();
                // Owner entries are gathered in a first pass so their positions are known before
                // any observer entry's distance is measured.
                for (int i = 0; i < m_sendEntries.Count; i++)
                {
                    var e = m_sendEntries[i];
                    if (e.Key.ClientId == clientId)
                    {
                        // owner 条目：永远发给它自己（保证 HUD 同步）
                        m_clientSendEntries.Add(e);
                        m_ownerPositions.Add(e.Position);
                    }
                }
                for (int i = 0; i < m_sendEntries.Count; i++)
                {
                    var e = m_sendEntries[i];
                    if (e.Key.ClientId == clientId)
                    {
                        continue;
                    }
                    // 观察者条目：必须能证明其兴趣窗口覆盖此条目
                    if (!haveWindow || !window.Contains(e.Position, 0))
                    {
                        if (!haveWindow)
                        {
                            m_observerWindowUnknown++;
                            if (!reportedUnknown)
                            {
                                reportedUnknown = true;
                                Problem("observer-window-unknown:" + clientId, string.Format(
                                    "玩家端 clientId={0} 还没有可用的兴趣窗口 → 本拍观察者条目全部不下发（owner 条目照发；窗口端口{1}）",
                                    clientId, m_windowPort == null ? "缺失" : "在线，等它上报窗口"));
                            }
                        }
                        else
                        {
                            m_observerFilteredByWindow++;
                        }
                        continue;
                    }
                    // Distance throttling applies only to entries that are neither urgent nor part
                    // of a heartbeat or forced report.
                    if (!forcedSend && !m_sendEntryUrgent[i])
                    {
                        // 非心跳、非立即边沿：距最近的 owner 越远越不常发（2 / 4 拍一次）。
                        bool ownerKnown;
                        // With no owner position known, the distance comes back as 0, which falls
                        // in the nearest band, so the entry is sent every tick.
                        float distance = ClosestOwnerDistance(e.Position, out ownerKnown);
                        if (!ownerKnown)
                        {
                            m_observerOwnerPositionUnknown++;
                            if (!reportedOwnerUnknown)
                            {
                                reportedOwnerUnknown = true;
                                Problem("observer-owner-unknown:" + clientId, string.Format(
                                    "玩家端 clientId={0} 没有 owner 条目（主机还没抓到它的角色位置）→ 观察者条目按最近一档下发（每拍都发，宁可多发也不能把状态卡住）", clientId));
                            }
                        }
                        // Opportunities are counted per client and key. At 50 m the interval is 2:
                        // the first opportunity counts 1 and is skipped, the next counts 2 and is
                        // sent and reset. At 100 m three are skipped and the fourth is sent.
                        var interval = ObserverSendInterval(distance);
                        if (interval > 1 && NextObserverOpportunity(clientId, e.Key) < interval)
                        {
                            m_observerThrottled++;
                            continue;
                        }
                        ResetObserverOpportunity(clientId, e.Key);
                    }
                    else
                    {
                        // Urgent observer entries outside forced reports are counted. Either way
                        // the entry's counter is reset, so throttling restarts from zero after it
                        // is sent.
                        if (!forcedSend)
                        {
                            m_observerUrgent++;
                        }
                        ResetObserverOpportunity(clientId, e.Key);
                    }
                    m_clientSendEntries.Add(e);
                }
                // A client with nothing to send is skipped instead of getting an empty report. Its
                // owner entry is missing until the host captures its avatar.
                if (m_clientSendEntries.Count == 0)
                {
                    m_perClientEmptyReports++;
                    Problem("report-client-empty:" + clientId, string.Format(
                        "玩家端 clientId={0} 本拍没有任何可发条目（没有它的 owner 条目：主机还没抓到它的化身）→ 跳过该端（不编码空上报；下一拍重试）", clientId));
                    continue;
                }
                // Each client gets its own encoding of its filtered list. A failed encode skips
                // only that client and marks the tick as needing a forced retry.
                byte[] payload = PlayerVitalsCodec.EncodeReport(m_reportSequence, m_clientSendEntries,
                    out int entriesDropped, out string encodeError);
                if (payload == null)
                {
                    encodeFailures++;
                    m_perClientEncodeFailures++;
                    m_encodeFailures++;
                    Problem("encode-report:" + clientId, string.Format(
                        "玩家端 clientId={0} 的生命 / 体征上报编码失败（{1}）→ 只跳过该端（其它端照发；绝不夹紧 / 补默认值）", clientId, encodeError ?? "未知"));
                    continue;
                }
                if (entriesDropped > 0)
                {
                    Problem("report-overflow:" + clientId, string.Format(
                        "玩家端 clientId={0} 的上报条目超过单份上限 {1} → 丢弃 {2} 条", clientId, 24, entriesDropped));
                }
                if (!m_transport.TrySendTo(clientId, MessageType.PlayerVitalsReport, payload))
                {
                    failures++;
                    m_sendFailures++;
                    continue;
                }
                sentTo++;
                // Counters are split by owner and observer entries only after the transport
                // accepted the payload.
                for (int i = 0; i < m_clientSendEntries.Count; i++)
                {
                    var e = m_clientSendEntries[i];
                    if (e.Key.ClientId == clientId) { m_vitalsSent++; m_ownerEntriesSent++; }
                    else { m_broadcast++; }
                }
            }

            // The heartbeat timer moves only if some client received the report. A tick where
            // every send failed leaves heartbeatDue true, so the next attempt is again a full
            // report.
            if (sentTo > 0)
            {
                m_reportsSent++;
                m_lastReportSentMs = nowMs;
            }
            else
            {
                m_noRecipients++;
            }
            if (failures > 0)
            {
                Problem("send-report", string.Format("生命 / 体征上报有 {0} 个玩家端发送失败 → 下一拍（≤5 Hz）重试（不缓存陈旧值）", failures));
            }
            // 有端编码失败时保留强制发送，下一拍重发。
            if (encodeFailures == 0)
            {
                m_forceSend = false;
            }
        }

        /// <summary>这份权威状态是否要跳出节流立刻发送（死亡、死因变化、强制睡眠开始）。</summary>
        private static bool IsUnthrottledEdge(in PlayerVitalsSnapshot current, in PlayerVitalsSnapshot previous)
        {
            // Death changes are always urgent, in either direction.
            if (current.Dead != previous.Dead)
            {
                return true;
            }
            // A changed cause of death is urgent even if Dead itself did not change, compared by
            // ordinal string equality.
            if (!string.Equals(current.CauseOfDeath, previous.CauseOfDeath, StringComparison.Ordinal))
            {
                return true;
            }
            // Only entering forced sleep is urgent. For example, previous Sleeping=true,
            // ForcedSleep=false and current both true gives true, while leaving forced sleep gives
            // false.
            bool nowForcedSleep = current.Sleeping && current.ForcedSleep;
            bool wasForcedSleep = previous.Sleeping && previous.ForcedSleep;
            return nowForcedSleep && !wasForcedSleep;
        }

        /// <summary>从 <see cref="m_clientWindows"/> 里按 clientId 取兴趣窗口。</summary>
        private bool TryGetClientWindow(int clientId, out ClientWindowView window)
        {
            // Linear search over the captured windows. The first window whose ClientId matches
            // wins, and no match returns false with a default window.
            for (int i = 0; i < m_clientWindows.Count; i++)
            {
                if (m_clientWindows[i].ClientId == clientId)
                {
                    window = m_clientWindows[i];
                    return true;
                }
            }
            window = default;
            return false;
        }

        /// <summary>观察者条目距本轮各 owner 条目的最近水平距离（无 owner 条目 → <paramref name="ownerKnown"/> 置 false，返回 0）。</summary>
        private float ClosestOwnerDistance(global::Engine.Vector3 position, out bool ownerKnown)
        {
            // Only X and Z are compared, so height differences do not count. Squared distances are
            // compared and the root taken once. For example, an owner at (0, y, 0) and an entry at
            // (30, y, 40) give 50 m.
            ownerKnown = m_ownerPositions.Count > 0;
            if (!ownerKnown)
            {
                return 0f;
            }
            float closest = float.MaxValue;
            for (int i = 0; i < m_ownerPositions.Count; i++)
            {
                var owner = m_ownerPositions[i];
                float dx = position.X - owner.X;
                float dz = position.Z - owner.Z;
                float d2 = dx * dx + dz * dz;
                if (d2 < closest)
                {
                    closest = d2;
                }
            }
            return (float)Math.Sqrt(closest);
        }

        /// <summary>距离 → 发送节拍（1 = 每拍）。</summary>
        private static uint ObserverSendInterval(float distance)
        {
            // Bands are inclusive at their upper edge: 32 m or less every tick, over 32 up to 64 m
            // every 2nd opportunity, anything farther every 4th. For example, exactly 64 m gives 2
            // and 64.1 m gives 4.
            if (distance <= ObserverNearRangeM)
            {
                return 1;
            }
            return distance <= ObserverMidRangeM ? 2u : 4u;
        }

        /// <summary>记一次观察者节拍计数并返回它。</summary>
        private uint NextObserverOpportunity(int clientId, PlayerKey key)
        {
            // The per-client dictionary is created lazily. The counter for a key starts from 0 on
            // first use and is stored after incrementing, so the returned value is the count
            // including this opportunity.
            Dictionary<PlayerKey, uint> counts;
            if (!m_observerSendCounts.TryGetValue(clientId, out counts))
            {
                counts = new Dictionary<PlayerKey, uint>(8);
                m_observerSendCounts[clientId] = counts;
            }
            counts.TryGetValue(key, out uint value);
            value++;
            counts[key] = value;
            return value;
        }

        /// <summary>这条观察者条目被发了 → 把它的节拍计数归零。</summary>
        private void ResetObserverOpportunity(int clientId, PlayerKey key)
        {
            // An observer with no counter dictionary yet has nothing to reset. A zero counter is
            // left as is to avoid a needless write.
            Dictionary<PlayerKey, uint> counts;
            if (!m_observerSendCounts.TryGetValue(clientId, out counts))
            {
                return;
            }
            if (counts.TryGetValue(key, out uint value) && value != 0)
            {
                counts[key] = 0;
            }
        }

        /// <summary>玩家端离开 → 把它的角色在全部观察者处的节拍计数一并清掉。</summary>
        private void DropObservedSendCounts(int observedClientId)
        {
            if (m_observerSendCounts.Count == 0)
            {
                return;
            }
            // Matching keys are collected first and removed afterwards, because a dictionary
            // cannot be changed while its keys are being enumerated.
            var empty = new List<PlayerKey>();
            foreach (var perPeer in m_observerSendCounts.Values)
            {
                empty.Clear();
                foreach (var key in perPeer.Keys)
                {
                    if (key.ClientId == observedClientId)
                    {
                        empty.Add(key);
                    }
                }
                for (int i = 0; i < empty.Count; i++)
                {
                    perPeer.Remove(empty[i]);
                }
            }
        }

        // ------------------------------ 客户端：接收并应用 ------------------------------

        /// <summary>客户端：解码 <see cref="PlayerVitalsReport"/>，按玩家键去重应用到对应角色。</summary>
        private void OnReportMessage(MessageContext context, PlayerVitalsReport message)
        {
            if (!m_attached)
            {
                return;
            }
            // A host never accepts reports. Any that arrive are rejected whole and counted,
            // because only the host may produce vitals.
            if (m_control != null && m_control.IsHosting)
            {
                m_clientReportRejected++;
                Problem("client-report", string.Format("主机收到 clientId={0} 的生命 / 体征上报（客户端不得上报自己的状态）→ 整条拒绝，共 {1} 条", context.ClientId, CountEntries(message)));
                return;
            }
            // On a client only messages from id 0, the host, are trusted.
            if (context.ClientId != 0)
            {
                m_clientReportRejected++;
                Problem("client-report-sender", string.Format("客户端收到来自 clientId={0} 的生命 / 体征上报（只有主机能下发）→ 整条拒绝，共 {1} 条", context.ClientId, CountEntries(message)));
                return;
            }
            // Reports arriving before the world is ready are dropped without recording their
            // sequence, so the next report after world-ready is not seen as stale.
            if (!m_worldReady)
            {
                m_notReadyDrops++;
                return;
            }
            if (!PlayerVitalsCodec.TryConvertReport(message, out var sequence, out var entries, out var decodeError))
            {
                m_decodeFailures++;
                m_vitalsMalformed++;
                Problem("malformed-report", string.Format("主机下发的生命 / 体征上报解码失败：{0}（整条丢弃）", decodeError));
                return;
            }
            // The sequence check runs before entries are validated, and the sequence is recorded
            // even if every entry then fails. For example, with 41 recorded, another 41 is dropped
            // whole and 42 is taken.
            int senderClientId = 0;
            if (m_senderSequences.TryGetValue(senderClientId, out uint lastSequence) && sequence <= lastSequence)
            {
                m_vitalsStale += entries.Count;
                Problem("stale-report", string.Format("丢弃主机的陈旧上报（sequence={0} ≤ 已处理 {1}，共 {2} 条）", sequence, lastSequence, entries.Count));
                return;
            }
            m_senderSequences[senderClientId] = sequence;

            for (int i = 0; i < entries.Count; i++)
            {
                m_vitalsRecv++;
                var entry = entries[i];
                if (!entry.TryValidate(out string entryError))
                {
                    m_vitalsMalformed++;
                    Problem("malformed-entry:" + entry.Key, string.Format("主机下发的第 {0} 条状态非法：{1} → 丢弃该条", i + 1, entryError));
                    continue;
                }
                var state = GetOrCreateClientCharacter(entry.Key);
                // Local keys are this client's own characters. Their simulation is re-disabled on
                // every local entry in case the engine turned it back on.
                bool isLocal = IsLocalKey(entry.Key);
                if (isLocal)
                {
                    // 本机角色模拟若被引擎重新激活 → 再摘掉。
                    EnsureLocalSimulationDisabled();
                }
                // The respawn window is checked before revisions, so during an active window even
                // a death with a newer revision is rejected unless the window recognises it as a
                // death after the respawn.
                if (isLocal && entry.Dead && TrySuppressRespawnWindowDeath(
                        entry.Key, entry.Revision, "权威死亡状态", entry.CauseOfDeath, isEvent: false))
                {
                    // 复活窗口内的旧死亡状态：不写引擎、不挂死亡屏。
                    continue;
                }
                // An older revision than the last applied is dropped. When the key already has a
                // respawn epoch and the entry is a death, the drop is also counted against the
                // respawn window.
                if (state.LastRevision > 0 && entry.Revision < state.LastRevision)
                {
                    m_vitalsStale++;
                    if (isLocal && entry.Dead && LocalEpoch(entry.Key) != 0)
                    {
                        m_respawnWindowStaleDrops++;
                    }
                    Problem("stale-entry:" + entry.Key, string.Format("丢弃玩家键 {0} 的陈旧状态（revision={1} < 已应用 {2}）", entry.Key, entry.Revision, state.LastRevision));
                    continue;
                }
                // The sleep note is recorded before the same-revision check, so heartbeat repeats
                // of an unchanged entry still reach the sleep port.
                if (isLocal && m_sleepPort != null && !m_sleepPort.NoteLocalSleepReport(entry.Key, in entry, out string noteError))
                {
                    Problem("sleep-note:" + entry.Key, string.Format("记录本机睡眠状态失败：{0} → 本拍睡眠表现不跟随这一条（计数后继续）", noteError ?? "端口没有给原因"));
                }
                // Equal revisions are heartbeat repeats and are not applied again.
                if (state.LastRevision > 0 && entry.Revision == state.LastRevision)
                {
                    m_vitalsUnchanged++;
                    if (isLocal && entry.Dead && LocalEpoch(entry.Key) != 0)
                    {
                        m_respawnWindowStaleDrops++;
                    }
                    continue;
                }
                // A death at or below the respawn epoch predates the respawn. Writing it into the
                // new entity would kill it again, so it is dropped.
                if (isLocal && entry.Dead
                    && PlayerRespawnEpoch.IsStaleDead(LocalEpoch(entry.Key), entry.Revision))
                {
                    m_respawnStaleDeadDropped++;
                    m_respawnWindowStaleDrops++;
                    Problem("respawn-stale-dead:" + entry.Key, string.Format(
                        "丢弃玩家键 {0} 的陈旧死亡状态（revision={1} <= 复活 epoch {2}）：它是复活之前的状态，写进新实体会被引擎再判一次死（已丢弃 {3} 条）",
                        entry.Key, entry.Revision, LocalEpoch(entry.Key), m_respawnStaleDeadDropped));
                    continue;
                }

                // Whether this entry will close the window is decided before applying it, but the
                // window is closed only after the port accepts the entry.
                PlayerRespawnWindow closingWindow = null;
                bool closedRespawn = isLocal && !entry.Dead && TryGetActiveRespawnWindow(entry.Key, out closingWindow)
                    && closingWindow.CanCloseOnAlive(entry.Revision, entry.Health);
                string applyError;
                var status = isLocal ? m_port.ApplyLocalVitals(entry.Key, entry, out applyError) : m_port.ApplyRemoteVitals(entry.Key, entry, out applyError);
                // With no avatar, the key's revision is not recorded, so the next heartbeat
                // carrying the same revision is applied once the avatar exists.
                if (status == PlayerVitalsApplyStatus.NoAvatar)
                {
                    m_vitalsNoAvatar++;
                    Problem("no-avatar:" + entry.Key,
                        string.Format("收到玩家键 {0} 的生命 / 体征，但本机没有它的{1}（{2}）→ 丢弃该条（不拿别的角色顶替；角色就绪后会按下一拍心跳重新接收）",
                            entry.Key, isLocal ? "本机角色" : "联机角色", applyError));
                    continue;
                }
                // A rejected apply also leaves the revision unrecorded. If it was meant to close
                // the respawn window, the window stays open and the next alive entry retries.
                if (status == PlayerVitalsApplyStatus.Rejected)
                {
                    m_applyFailures++;
                    Problem("apply-rejected:" + entry.Key, string.Format("应用玩家键 {0} 的生命 / 体征被拒绝：{1}", entry.Key, applyError ?? "端口没有给原因"));
                    if (closedRespawn)
                    {
                        // 复活窗口保持打开，下一拍重试清理死亡表现。
                        m_respawnWindowCleanupFailures++;
                        Problem("respawn-window-cleanup:" + entry.Key, string.Format(
                            "复活窗口关闭失败：清理死亡表现被端口拒绝（玩家键 {0} rev={1}）：{2} → 保持窗口并下一拍重试（累计 {3} 次；挡门框 / 死亡屏可能仍在）",
                            entry.Key, entry.Revision, applyError ?? "端口没有给原因", m_respawnWindowCleanupFailures));
                    }
                    continue;
                }
                // Whether the key was sleeping is read from the previous applied snapshot before
                // it is overwritten, to detect the start of forced sleep.
                bool wasSleeping = state.HasApplied && state.LastApplied.Sleeping;
                state.HasApplied = true;
                state.LastApplied = entry;
                state.LastRevision = entry.Revision;
                m_clientVitalsApplied++;
                if (closedRespawn)
                {
                    CloseRespawnWindow(entry.Key, closingWindow, entry.Revision);
                }
                if (isLocal)
                {
                    if (entry.Sleeping)
                    {
                        // 确认入睡后释放入睡请求门控。
                        m_sleepRequestGate.OnSleepConfirmed(entry.Key);
                        // Any applied sleeping report counts as the answer to a pending
                        // sleep-entry request and clears its timeout, even without a
                        // PlayerSleepResult.
                        if (m_sleepEntryPendingSequence != 0)
                        {
                            m_sleepEntryPendingSequence = 0;
                            m_sleepEntryPendingAtMs = 0;
                        }
                        // OnSleep returns true only for a sleep episode it did not already know,
                        // so the log line appears once per episode.
                        if (m_sleepGate.OnSleep(entry.Key, entry.SleepStartTime))
                        {
                            Info(string.Format("本机角色 {0} 进入睡眠（主机权威：start={1:0.##} · {2}）→ 开始睡眠表现",
                                entry.Key, entry.SleepStartTime, entry.ForcedSleep ? "强制 / 昏迷：不提供唤醒路径" : "允许手动唤醒：>10 s 点击可唤醒"));
                        }
                        if (entry.ForcedSleep && !wasSleeping)
                        {
                            m_sleepForced++;
                        }
                    }
                    else
                    {
                        // A non-sleeping report ends the episode. A true return means the gate had
                        // an episode open, which is counted as a confirmed wake.
                        if (m_sleepGate.OnWake(entry.Key))
                        {
                            m_sleepWakeConfirmed++;
                            Info(string.Format("主机已接受本机角色 {0} 的唤醒请求（权威上报 sleeping=false）→ 黑屏淡出", entry.Key));
                        }
                    }
                    // 主机已经判死：停睡眠表现门。
                    if (entry.Dead)
                    {
                        m_sleepGate.OnWake(entry.Key);
                    }
                    // Every applied dead report arms the local death and leaves de-duplication to
                    // the respawn gate. Every applied alive report releases the gate and the
                    // terminal-tap mark.
                    if (entry.Dead)
                    {
                        ArmLocalDeath(entry.Key, entry.Revision, entry.CauseOfDeath, NowMs(), false);
                    }
                    else
                    {
                        ClearLocalDeath(entry.Key, "权威状态显示已复活");
                    }
                }
            }
        }

        /// <summary>客户端：解码 <see cref="PlayerVitalsEvents"/>，按 revision 去重后应用死亡 / 复活。</summary>
        private void OnEventsMessage(MessageContext context, PlayerVitalsEvents message)
        {
            if (!m_attached)
            {
                return;
            }
            // The same direction, sender and world-ready checks as for reports, with a separate
            // sequence table, so reports and events do not supersede each other.
            if (m_control != null && m_control.IsHosting)
            {
                m_clientReportRejected++;
                Problem("client-events", string.Format("主机收到 clientId={0} 的死亡 / 复活事件（客户端不得上报状态）→ 整条拒绝，共 {1} 条", context.ClientId, CountEvents(message)));
                return;
            }
            if (context.ClientId != 0)
            {
                m_clientReportRejected++;
                Problem("client-events-sender", string.Format("客户端收到来自 clientId={0} 的死亡 / 复活事件（只有主机能下发）→ 整条拒绝，共 {1} 条", context.ClientId, CountEvents(message)));
                return;
            }
            if (!m_worldReady)
            {
                m_notReadyDrops++;
                return;
            }
            if (!PlayerVitalsCodec.TryConvertEvents(message, out var sequence, out var events, out var decodeError))
            {
                m_decodeFailures++;
                m_vitalsMalformed++;
                Problem("malformed-events", string.Format("主机下发的死亡 / 复活事件解码失败：{0}（整条丢弃）", decodeError));
                return;
            }
            int senderClientId = 0;
            if (m_senderEventSequences.TryGetValue(senderClientId, out uint lastSequence) && sequence <= lastSequence)
            {
                m_vitalsStale += events.Count;
                Problem("stale-events", string.Format("丢弃主机的陈旧死亡 / 复活事件（sequence={0} ≤ 已处理 {1}，共 {2} 条）", sequence, lastSequence, events.Count));
                return;
            }
            m_senderEventSequences[senderClientId] = sequence;

            for (int i = 0; i < events.Count; i++)
            {
                var evt = events[i];
                if (!evt.TryValidate(out string eventError))
                {
                    m_vitalsMalformed++;
                    Problem("malformed-event:" + evt.Key, string.Format("主机下发的第 {0} 条事件非法：{1} → 丢弃该条", i + 1, eventError));
                    continue;
                }
                var state = GetOrCreateClientCharacter(evt.Key);
                bool isLocal = IsLocalKey(evt.Key);
                if (isLocal)
                {
                    EnsureLocalSimulationDisabled();
                }
                // The window check comes first here too, so a pre-respawn Death event cannot reach
                // the death screen or HUD.
                if (isLocal && evt.IsDeath && TrySuppressRespawnWindowDeath(
                        evt.Key, evt.Revision, "Death 事件", evt.CauseOfDeath, isEvent: true))
                {
                    // 复活窗口内的 Death 事件：不得进入死亡屏 / HUD。
                    continue;
                }
                // Events are de-duplicated on LastEventRevision, which is separate from the report
                // revision. Equal means a resend after a partial send failure and is counted as
                // unchanged.
                if (state.LastEventRevision > 0 && evt.Revision <= state.LastEventRevision)
                {
                    if (evt.Revision < state.LastEventRevision)
                    {
                        m_vitalsStale++;
                    }
                    else
                    {
                        m_vitalsUnchanged++;
                    }
                    if (isLocal && evt.IsDeath && LocalEpoch(evt.Key) != 0)
                    {
                        m_respawnWindowStaleDrops++;
                    }
                    continue;
                }
                // A stale death is dropped but its revision is still recorded, so later resends of
                // it are discarded by the check above without another warning.
                if (isLocal && evt.IsDeath
                    && PlayerRespawnEpoch.IsStaleDead(LocalEpoch(evt.Key), evt.Revision))
                {
                    // 复活之前的那次死亡迟到 / 乱序到达：丢弃，但记下 revision。
                    m_respawnStaleDeathDropped++;
                    m_respawnWindowStaleDrops++;
                    state.LastEventRevision = evt.Revision;
                    Problem("respawn-stale-death:" + evt.Key, string.Format(
                        "丢弃玩家键 {0} 的陈旧 Death 事件（rev={1} <= 复活 epoch {2}）：它属于复活之前的那次死亡（已丢弃 {3} 条）",
                        evt.Key, evt.Revision, LocalEpoch(evt.Key), m_respawnStaleDeathDropped));
                    continue;
                }
                // A local respawn event does not touch the engine. It records the position and
                // raises both revisions so reports at or below the respawn are ignored. For
                // example, respawn rev 6 makes a late dead report at rev 6 an unchanged drop.
                if (isLocal && !evt.IsDeath)
                {
                    // 本机复活裁决：只推进 epoch、记下落点，执行等复活结果 / 出生后重放。
                    state.LastEventRevision = evt.Revision;
                    if (evt.Revision > state.LastRevision)
                    {
                        state.LastRevision = evt.Revision;
                    }
                    RecordLocalRespawnEvent(evt);
                    m_respawnApplied++;
                    Info(string.Format("主机裁决玩家键 {0} 复活（rev={1} · 落点={2}）→ 落点已记下，等引擎新实体出生后整体重放",
                        evt.Key, evt.Revision, evt.HasPosition ? evt.Position.ToString() : "未提供"));
                    continue;
                }
                string error;
                // Remote events and local deaths go to the port. Remote respawns reposition the
                // avatar there.
                var status = isLocal
                    ? m_port.ApplyLocalVitalEvent(evt, out error)
                    : m_port.ApplyVitalEvent(evt, out error);
                if (status == PlayerVitalsApplyStatus.NoAvatar)
                {
                    m_vitalsNoAvatar++;
                    Problem("event-no-avatar:" + evt.Key, string.Format("收到玩家键 {0} 的 {1} 事件，但本机没有它的{2}（{3}）→ 丢弃（不猜目标）",
                        evt.Key, evt.Kind, isLocal ? "本机角色" : "联机角色", error));
                    continue;
                }
                if (status == PlayerVitalsApplyStatus.Rejected)
                {
                    m_applyFailures++;
                    Problem("event-rejected:" + evt.Key, string.Format("应用玩家键 {0} 的 {1} 事件被拒绝：{2}", evt.Key, evt.Kind, error ?? "端口没有给原因"));
                    continue;
                }
                // Revisions are recorded only after a successful apply. A rejected or no-avatar
                // event leaves LastEventRevision as it was.
                state.LastEventRevision = evt.Revision;
                if (evt.Revision > state.LastRevision)
                {
                    state.LastRevision = evt.Revision;
                }
                if (evt.IsDeath)
                {
                    m_deathApplied++;
                    if (isLocal)
                    {
                        // 主机已经判死：停睡眠表现门。
                        m_sleepGate.OnWake(evt.Key);
                    }
                    // A local death event arms the death screen with isEventEdge set, which the
                    // gate may treat differently from a death seen only in a report.
                    if (isLocal)
                    {
                        ArmLocalDeath(evt.Key, evt.Revision, evt.CauseOfDeath, NowMs(), isEventEdge: true);
                    }
                    Info(string.Format("主机裁决玩家键 {0} 死亡（rev={1}，死因={2}）→ 客户端显示死亡提示{3}",
                        evt.Key, evt.Revision, string.IsNullOrEmpty(evt.CauseOfDeath) ? "未记录" : evt.CauseOfDeath,
                        isLocal ? "（本机玩家，不删实体）" : "（化身姿势）"));
                }
                else
                {
                    m_respawnApplied++;
                    Info(string.Format("主机裁决玩家键 {0} 复活（rev={1} · 落点={2}）→ 远端化身按主机落点复位（本机角色的复活走出生后权威重放）",
                        evt.Key, evt.Revision, evt.HasPosition ? evt.Position.ToString() : "未提供"));
                }
            }
        }

        /// <summary>客户端应用主机下发的一次性表现事件。</summary>
        private void OnEffectEventsMessage(MessageContext context, PlayerEffectEvents message)
        {
            if (!m_attached)
            {
                return;
            }
            // Effects follow the same trust rules: a host rejects them and a client accepts only
            // sender 0, with its own effect sequence table.
            if (m_control != null && m_control.IsHosting)
            {
                m_fluEffectWrongDirection++;
                Problem("client-effects", string.Format("主机收到 clientId={0} 的表现事件（客户端不得上报表现）→ 整条拒绝，共 {1} 条", context.ClientId, CountEffectEntries(message)));
                return;
            }
            if (context.ClientId != 0)
            {
                m_fluEffectWrongDirection++;
                Problem("client-effects-sender", string.Format("客户端收到来自 clientId={0} 的表现事件（只有主机能下发）→ 整条拒绝，共 {1} 条", context.ClientId, CountEffectEntries(message)));
                return;
            }
            if (!m_worldReady)
            {
                m_notReadyDrops++;
                return;
            }
            // When the whole message fails to decode, every entry in it is counted as malformed,
            // not just one.
            if (!PlayerVitalsCodec.TryConvertEffects(message, out uint sequence, out var effects, out string decodeError))
            {
                m_decodeFailures++;
                m_fluEffectMalformed += CountEffectEntries(message);
                Problem("malformed-effects", string.Format("主机下发的表现事件解码失败：{0}（整条丢弃）", decodeError));
                return;
            }
            int senderClientId = 0;
            if (m_senderEffectSequences.TryGetValue(senderClientId, out uint lastSequence) && sequence <= lastSequence)
            {
                m_fluEffectStale += effects.Count;
                Problem("stale-effects", string.Format("丢弃主机的陈旧表现事件（sequence={0} ≤ 已处理 {1}，共 {2} 条）", sequence, lastSequence, effects.Count));
                return;
            }
            m_senderEffectSequences[senderClientId] = sequence;
            for (int i = 0; i < effects.Count; i++)
            {
                var snapshot = effects[i];
                m_fluEffectRecv++;
                if (!snapshot.TryValidate(out string entryError))
                {
                    m_fluEffectMalformed++;
                    Problem("malformed-effect:" + snapshot.Key, string.Format("主机下发的第 {0} 条表现事件非法：{1} → 丢弃该条", i + 1, entryError));
                    continue;
                }
                // Effects are presented only on this client's own characters. Entries for other
                // keys are counted and skipped.
                if (!IsLocalKey(snapshot.Key))
                {
                    // 表现只落在本机自己的化身上。
                    m_fluEffectNonOwner++;
                    continue;
                }
                // The port reports how each effect landed. Anything other than Applied, Duplicate,
                // Stale or NoAvatar is a rejection counted under its error text.
                var status = m_port.ApplyEffect(in snapshot, out string applyError);
                switch (status)
                {
                    case PlayerEffectApplyStatus.Applied:
                        m_fluEffectPresented++;
                        break;
                    case PlayerEffectApplyStatus.Duplicate:
                        m_fluEffectDuplicate++;
                        break;
                    case PlayerEffectApplyStatus.Stale:
                        m_fluEffectStale++;
                        Problem("effect-stale:" + snapshot.Key, string.Format(
                            "丢弃过期的表现事件（{0}）：{1}", snapshot.Describe(), applyError ?? "端口没有给原因"));
                        break;
                    case PlayerEffectApplyStatus.NoAvatar:
                        m_fluEffectNoAvatar++;
                        Problem("effect-no-avatar:" + snapshot.Key, string.Format(
                            "收到玩家键 {0} 的表现事件，但本机没有它的本机角色（{1}）→ 丢弃（不猜目标）",
                            snapshot.Key, applyError ?? "端口没有给原因"));
                        break;
                    default:
                        m_fluEffectRejected++;
                        Bump(m_fluEffectRejectReasons, applyError);
                        Problem("effect-rejected:" + snapshot.Key, string.Format(
                            "播放玩家键 {0} 的表现事件失败：{1}", snapshot.Key, applyError ?? "端口没有给原因"));
                        break;
                }
            }
        }

        private static int CountEffectEntries(PlayerEffectEvents message)
        {
            // Null-safe counts for log messages: a null message or a null entry list gives 0.
            return message?.Entries?.Count ?? 0;
        }

        private static int CountEntries(PlayerVitalsReport message)
        {
            return message?.Entries?.Count ?? 0;
        }

        private static int CountEvents(PlayerVitalsEvents message)
        {
            return message?.Entries?.Count ?? 0;
        }

        // ------------------------------ 客户端：死亡 / 复活状态 ------------------------------

        /// <summary>主机判死 → 开启本机死亡状态（由复活门控去重）：作废上一轮未完成的复活状态，
        /// 重置本次死亡的复活记录，等待玩家点击发请求。</summary>
        private void ArmLocalDeath(PlayerKey key, uint revision, string cause, long nowMs, bool isEventEdge)
        {
            // The world respawn mode is read on every arming call. Unknown is only warned about
            // and still handed to the gate, which decides what a tap may do.
            if (m_port == null)
            {
                return;
            }
            var mode = m_port.GetRespawnMode(out string modeError);
            if (mode == PlayerRespawnMode.Unknown)
            {
                Problem("respawn-mode:" + key, string.Format("读不到世界复活模式（{0}）→ 死亡不提供请求路径（不猜模式）", modeError ?? "端口没有给原因"));
            }
            // The gate refuses duplicates of a death it already holds. When it does, nothing else
            // in the local respawn state changes.
            if (!m_respawnGate.OnDeath(key, revision, mode, nowMs, isEventEdge))
            {
                return;
            }
            LocalRespawnState previous;
            // A previous round that had made progress (approved, executed or replayed) is
            // discarded along with its window, so a new death always starts a fresh request and
            // approval cycle.
            if (m_localRespawns.TryGetValue(key, out previous)
                && (previous.Executed || previous.AcceptedAtMs != 0 || previous.ReplayApplied))
            {
                m_localRespawns.Remove(key);
                m_respawnWindows.Remove(key);
                Info(string.Format("玩家键 {0} 的新死亡作废上一轮未完成的复活状态（Executed={1}，AcceptedAt={2}，ReplayApplied={3}）→ 本次死亡重新走请求 / 批准",
                    key, previous.Executed, previous.AcceptedAtMs, previous.ReplayApplied));
            }

            var state = GetOrCreateLocalRespawn(key);
            // DeathRevision is moved forward through PlayerRespawnEpoch.Advance rather than
            // overwritten. Every field tied to the previous respawn is then reset.
            state.DeathRevision = PlayerRespawnEpoch.Advance(state.DeathRevision, revision);
            state.RespawnRevision = 0;
            state.HasPosition = false;
            state.Position = global::Engine.Vector3.Zero;
            state.AcceptedAtMs = 0;
            state.Executed = false;
            state.ReplayApplied = false;
            state.WaitingSinceMs = 0;
            state.WaitFrames = 0;
            // Removing the terminal mark lets a non-respawnable death be handled once more after
            // this new death.
            m_terminalDeathHandled.Remove(key);
            m_deathScreensShown++;
            Info(string.Format("本机角色 {0} 死亡（rev={1}，模式={2}，死因={3}）→ 引擎原生死亡画面；1.5 秒门槛后{4}",
                key, revision, PlayerRespawnRules.Describe(mode), string.IsNullOrEmpty(cause) ? "未记录" : cause,
                PlayerRespawnRules.AllowsRequest(mode)
                    ? "玩家点击发一次复活请求，主机批准后才由 mod 执行 RemoveEntity"
                    : "点击走不可复活模式的终止路径，不发复活请求"));
        }

        /// <summary>清除本机死亡状态（权威状态显示已复活 / 复活重放完成）。</summary>
        private void ClearLocalDeath(PlayerKey key, string why)
        {
            // Only the gate entry and the terminal mark are released. Pending replay state and
            // respawn windows are left as they are.
            m_respawnGate.OnRespawn(key);
            m_terminalDeathHandled.Remove(key);
        }

        /// <summary>键的复活 epoch；没见过返 0。</summary>
        private uint LocalEpoch(PlayerKey key)
        {
            // Keys never given a respawn epoch return 0, which callers read as "no respawn seen
            // yet".
            uint epoch;
            return m_localRespawnEpoch.TryGetValue(key, out epoch) ? epoch : 0;
        }

        /// <summary>取 / 建键的复活窗口。</summary>
        private PlayerRespawnWindow GetOrCreateRespawnWindow(PlayerKey key)
        {
            PlayerRespawnWindow window;
            if (!m_respawnWindows.TryGetValue(key, out window))
            {
                window = new PlayerRespawnWindow();
                m_respawnWindows[key] = window;
            }
            return window;
        }

        /// <summary>取键当前处于激活状态的复活窗口（只查不建）。</summary>
        private bool TryGetActiveRespawnWindow(PlayerKey key, out PlayerRespawnWindow window)
        {
            // Windows that exist but are no longer active count as absent.
            if (m_respawnWindows.TryGetValue(key, out window) && window.Active)
            {
                return true;
            }
            window = null;
            return false;
        }

        /// <summary>复活窗口内收到的死亡状态：比复活裁决更新的按真实新死亡放行（并关闭窗口），其余一律拒绝。</summary>
        /// <returns>true = 这份死亡状态被窗口拒绝；调用方必须跳过。</returns>
        private bool TrySuppressRespawnWindowDeath(PlayerKey key, uint revision, string kind, string cause, bool isEvent)
        {
            // There are three outcomes. No active window returns false and the caller applies
            // normally. A death newer than the respawn closes the window and also returns false.
            // Anything else returns true and must be skipped.
            PlayerRespawnWindow window;
            if (!TryGetActiveRespawnWindow(key, out window))
            {
                return false;
            }
            if (window.IsDeathAfterRespawn(revision))
            {
                // 比复活裁决更新的死亡 = 复活后的真死亡：窗口就此关闭
                m_respawnWindowNewDeath++;
                window.Close();
                m_respawnWindows.Remove(key);
                Problem("respawn-window-new-death:" + key, string.Format(
                    "复活窗口内收到**比复活裁决更新**的{0}（玩家键 {1} rev={2} > respawn={3}，死因={4}）= 复活后真正的新死亡 → 结束窗口并按真实新死亡应用（旧死亡 rev ≤ respawn 仍然一条都进不来；累计 {5} 次）",
                    kind, key, revision, window.RespawnRevision,
                    string.IsNullOrEmpty(cause) ? "未记录" : cause, m_respawnWindowNewDeath));
                return false;
            }

            m_respawnWindowDeadSuppressed++;
            // The rejection is classed as stale when the revision is at or below the epoch.
            // Otherwise the respawn ruling has not arrived yet and the death cannot be shown to be
            // newer.
            bool stale = window.IsStale(revision);
            if (stale)
            {
                m_respawnWindowStaleDrops++;
                if (isEvent) m_respawnStaleDeathDropped++; else m_respawnStaleDeadDropped++;
            }
            Problem("respawn-window-dead:" + key, string.Format(
                "复活窗口拒绝{0}（玩家键 {1} rev={2}{3}）：{4}{5} → 不写引擎、绝不挂挡门框 / 死亡屏（累计拒绝 {6} 条）",
                kind, key, revision, string.IsNullOrEmpty(cause) ? "" : "，死因=" + cause, window.Describe(),
                stale ? "；rev ≤ 复活 epoch（复活之前的旧死亡）" : "；复活裁决未到 / 无法证明比裁决新 → 按旧死亡拒绝",
                m_respawnWindowDeadSuppressed));
            return true;
        }

        /// <summary>复活窗口正常关闭：主机权威存活状态已应用 → 死亡表现由端口清除。</summary>
        private void CloseRespawnWindow(PlayerKey key, PlayerRespawnWindow window, uint revision)
        {
            // The window is closed before it is removed so that the log line can still read its
            // epoch and death revision.
            window.Close();
            m_respawnWindows.Remove(key);
            m_respawnWindowClosed++;
            Info(string.Format("玩家键 {0} 的复活窗口关闭（respawnInProgress 结束）：主机权威存活 rev={1} > 复活 epoch={2}（死亡 rev={3}）→ 已确认存活，死亡表现由端口清除",
                key, revision, window.Epoch, window.DeathRevision));
        }

        private LocalRespawnState GetOrCreateLocalRespawn(PlayerKey key)
        {
            LocalRespawnState state;
            if (!m_localRespawns.TryGetValue(key, out state))
            {
                state = new LocalRespawnState { Key = key };
                m_localRespawns[key] = state;
            }
            return state;
        }

        /// <summary>主机已裁决复活 → 执行一次引擎复活流程（Game.RemoveEntity）。幂等：只执行一次。</summary>
        private void ExecuteLocalRespawn(PlayerKey key, long nowMs)
        {
            // AcceptedAtMs is set only on the first call. Executed makes later calls no-ops, so
            // the frame-by-frame retries and the timeout path never run the engine respawn twice.
            if (m_port == null)
            {
                return;
            }
            var state = GetOrCreateLocalRespawn(key);
            if (state.AcceptedAtMs == 0)
            {
                state.AcceptedAtMs = nowMs;
            }
            if (state.Executed)
            {
                return;
            }
            // On failure Executed stays false while AcceptedAtMs is already set, so
            // TickLocalRespawnReplay calls back here every frame until the engine accepts.
            if (!m_port.TryExecuteLocalRespawn(key, out string error))
            {
                m_engineRespawnFailures++;
                Problem("respawn-execute:" + key, string.Format(
                    "主机已批准复活，但执行引擎复活流程失败（玩家键 {0}）：{1} → 保持死亡屏并每帧重试（已失败 {2} 次）",
                    key, error ?? "端口没有给原因", m_engineRespawnFailures));
                return; // 幂等：下一帧再试
            }
            state.Executed = true;
            m_engineRespawnExecuted++;
            // 执行成功即开启复活窗口：先以已知死亡 revision 为下界，迟到的 Respawn 裁决再推进 epoch。
            {
                var windowOpen = GetOrCreateRespawnWindow(key);
                // The window opens with the revisions known at execution. If the respawn event has
                // not arrived, the respawn revision is 0 and the death revision is the lower bound
                // until NoteRespawnRevision moves it.
                windowOpen.Open(state.DeathRevision, state.RespawnRevision);
                m_respawnWindowOpened++;
                Info(string.Format(
                    "玩家键 {0} 进入复活窗口（respawnInProgress）：死亡 rev={1} / 复活 rev={2} / epoch={3} → 第一份权威存活快照之前拒绝任何死亡状态（旧死亡不得再挂死亡屏）",
                    key, state.DeathRevision,
                    state.RespawnRevision != 0 ? state.RespawnRevision.ToString() : "0（复活裁决事件未到，先以死亡 revision 为下界）",
                    windowOpen.Epoch));
            }
            // Releasing the gate stops the death-screen scan for this key. The replay now drives
            // the remaining steps.
            m_respawnGate.OnRespawn(key);
            m_terminalDeathHandled.Remove(key);
            Info(string.Format("主机批准玩家键 {0} 复活 → 已执行引擎 RemoveEntity，引擎开始原生 PrepareSpawn → SpawnDialog → WaitForTerrain → SpawnPlayer（出生后由本模块按主机权威数据整体重放）", key));
        }

        /// <summary>记录主机复活边沿事件（落点 + revision）；执行等复活结果到达后进行。</summary>
        private void RecordLocalRespawnEvent(in PlayerVitalEventSnapshot evt)
        {
            // No pending replay and no gate entry mean the respawn already completed. Only the
            // epoch and any active window advance, so no fresh pending state is left behind.
            if (!m_localRespawns.ContainsKey(evt.Key) && !m_respawnGate.TryGet(evt.Key, out var gateState))
            {
                // 没有待重放状态也没有死亡门卡：属于已完成的复活期，只推进 epoch。
                m_localRespawnEpoch[evt.Key] = PlayerRespawnEpoch.Advance(LocalEpoch(evt.Key), evt.Revision);
                PlayerRespawnWindow idleWindow;
                if (m_respawnWindows.TryGetValue(evt.Key, out idleWindow) && idleWindow.Active
                    && idleWindow.NoteRespawnRevision(evt.Revision))
                {
                    Info(string.Format("玩家键 {0} 迟到的复活裁决 rev={1} → 窗口 epoch={2}（复活已执行 / 重放完成，只推进 epoch）",
                        evt.Key, evt.Revision, idleWindow.Epoch));
                }
                m_sleepGate.OnWake(evt.Key);
                m_respawnApplied++;
                Info(string.Format("主机复活事件 rev={0}（玩家键 {1}）属于已完成的复活期 → 只推进 epoch，不创建待重放状态（避免 respawnPending 残留 + 误报『事件比结果先到』）",
                    evt.Revision, evt.Key));
                return;
            }
            // The respawn revision only moves forward, and the position is replaced only when the
            // event carries one, so a position already taken from the result survives an event
            // without one.
            var state = GetOrCreateLocalRespawn(evt.Key);
            state.RespawnRevision = PlayerRespawnEpoch.Advance(state.RespawnRevision, evt.Revision);
            if (evt.HasPosition)
            {
                state.HasPosition = true;
                state.Position = evt.Position;
            }
            // The epoch follows the respawn revision, so every dead state at or below it is
            // treated as pre-respawn from now on.
            m_localRespawnEpoch[evt.Key] = PlayerRespawnEpoch.Advance(LocalEpoch(evt.Key), state.RespawnRevision);
            // 已打开的复活窗口同步推进 epoch。
            PlayerRespawnWindow eventWindow;
            if (m_respawnWindows.TryGetValue(evt.Key, out eventWindow) && eventWindow.Active
                && eventWindow.NoteRespawnRevision(evt.Revision))
            {
                Info(string.Format("玩家键 {0} 的复活窗口收到主机复活裁决 rev={1} → epoch={2}（死亡 rev={3}）；窗口内死亡状态继续拒绝，等第一份权威存活快照",
                    evt.Key, evt.Revision, eventWindow.Epoch, eventWindow.DeathRevision));
            }
            m_sleepGate.OnWake(evt.Key);

            // An event that beats the result is remembered but not acted on. Execution still waits
            // for an accepted result or the request timeout.
            if (state.AcceptedAtMs == 0 && !state.Executed)
            {
                m_respawnEventBeforeResult++;
                Info(string.Format("主机下发玩家键 {0} 的复活事件（rev={1}，落点={2}）比复活结果先到 → 落点先记下，执行仍等主机结果（不猜）",
                    evt.Key, evt.Revision, evt.HasPosition ? evt.Position.ToString() : "未提供"));
            }
        }

        /// <summary>出生后权威重放：引擎新实体建立后按主机数据整体还原落点 → 状态 → 血量。</summary>
        private void TickLocalRespawnReplay(long nowMs)
        {
            // Keys are copied first because finished or no-longer-pending entries are removed
            // during the loop.
            if (m_localRespawns.Count == 0)
            {
                return;
            }
            m_localRespawnKeys.Clear();
            foreach (var key in m_localRespawns.Keys)
            {
                m_localRespawnKeys.Add(key);
            }
            for (int i = 0; i < m_localRespawnKeys.Count; i++)
            {
                var key = m_localRespawnKeys[i];
                LocalRespawnState state;
                if (!m_localRespawns.TryGetValue(key, out state))
                {
                    continue;
                }
                // Unexecuted entries are retried only once approved. Entries created by a respawn
                // event alone wait for the result.
                if (!state.Executed)
                {
                    if (state.AcceptedAtMs > 0)
                    {
                        ExecuteLocalRespawn(key, nowMs);
                    }
                    continue;
                }
                if (state.ReplayApplied || m_port == null)
                {
                    continue;
                }
                // The replay epoch combines death and respawn revisions and is stored before the
                // port call, so stale-dead filtering already uses it while the replay is waiting.
                var epoch = PlayerRespawnEpoch.Advance(LocalEpoch(key), PlayerRespawnEpoch.ForRespawn(state.DeathRevision, state.RespawnRevision));
                m_localRespawnEpoch[key] = epoch;
                var request = new PlayerRespawnReplayRequest(state.DeathRevision, state.RespawnRevision, state.HasPosition, state.Position, epoch);
                var status = m_port.TryReplayLocalRespawn(key, in request, out string error);
                // Waiting means the engine is still preparing the spawn, so this is a wait, not
                // an error. WaitingSinceMs keeps the first wait time, and only the first waiting
                // frame is logged.
                if (status == PlayerRespawnReplayStatus.Waiting)
                {
                    if (state.WaitingSinceMs == 0)
                    {
                        state.WaitingSinceMs = nowMs;
                    }
                    state.WaitFrames++;
                    m_respawnReplayWaitFrames++;
                    if (state.WaitFrames == 1)
                    {
                        Info(string.Format("玩家键 {0} 的复活重放：等引擎新实体出生（PrepareSpawn / WaitForTerrain 中，落点={1}）",
                            key, state.HasPosition ? state.Position.ToString() : "未提供"));
                    }
                    continue;
                }
                // NoPending means the port has nothing left to replay for this key. It is treated
                // as completion and the pending state is dropped.
                if (status == PlayerRespawnReplayStatus.NoPending)
                {
                    state.ReplayApplied = true;
                    m_localRespawns.Remove(key);
                    Info(string.Format("玩家键 {0} 的复活重放已经由端口完成过（重复调用返回 NoPending）→ 清掉死亡期状态", key));
                    continue;
                }
                // Any other non-Applied status keeps the pending state, and the replay is retried
                // next frame.
                if (status != PlayerRespawnReplayStatus.Applied)
                {
                    m_respawnReplayFailures++;
                    Problem("respawn-replay:" + key, string.Format(
                        "出生后权威重放失败（玩家键 {0}）：{1} → 保留死亡期状态，下一帧重试（已失败 {2} 次）",
                        key, error ?? "端口没有给原因", m_respawnReplayFailures));
                    continue;
                }
                // After a successful replay the last authoritative vitals are written into the new
                // entity, the epoch is advanced, and the death gate is released before the pending
                // state is dropped.
                state.ReplayApplied = true;
                m_respawnReplayApplied++;
                ReapplyAuthoritativeVitals(key);
                m_localRespawnEpoch[key] = PlayerRespawnEpoch.Advance(LocalEpoch(key), epoch);
                ClearLocalDeath(key, "复活重放完成");
                m_localRespawns.Remove(key);
                Info(string.Format("玩家键 {0} 复活重放完成（落点={1}，等待 {2} 帧，死亡 rev={3} / 复活 rev={4} / 复活 epoch={5}）",
                    key, state.HasPosition ? state.Position.ToString() : "未提供", state.WaitFrames, state.DeathRevision,
                    state.RespawnRevision != 0 ? state.RespawnRevision.ToString() 
                    : "0（事件未到）", LocalEpoch(key)));
            }
        }

        private void ReapplyAuthoritativeVitals(PlayerKey key)
        {
            if (m_port == null)
            {
                return;
            }
            ClientKeyState state;
            // Without an applied snapshot there is nothing to restore. The next host report fills
            // the new entity in.
            if (!m_clientCharacters.TryGetValue(key, out state) || !state.HasApplied)
            {
                Info(string.Format("玩家键 {0} 复活重放：还没有可用的主机权威快照 → 等主机下一拍上报（端口已完成落点 / 模拟闸门；背包由引擎死亡掉落，不在重放中恢复）", key));
                return;
            }
            var snapshot = state.LastApplied;
            // 快照本身是复活之前的死亡状态 → 不写进新实体；等主机下一拍的复活后上报。
            if (snapshot.Dead || PlayerRespawnEpoch.IsStaleDead(LocalEpoch(key), snapshot.Revision))
            {
                Info(string.Format("玩家键 {0} 复活重放：最近一条快照是复活之前的死亡状态（rev={1} ≤ epoch {2}）→ 不写进新实体，等主机下一拍复活后的权威上报",
                    key, snapshot.Revision, LocalEpoch(key)));
                // 清掉旧快照门控，让主机下一份上报重新应用。
                state.HasApplied = false;
                state.LastRevision = 0;
                return;
            }
            // The restored snapshot goes through the same local apply path as a live report.
            // Anything but Applied waits for the next report.
            var vitalsStatus = m_port.ApplyLocalVitals(key, snapshot, out string vitalsError);
            if (vitalsStatus != PlayerVitalsApplyStatus.Applied)
            {
                m_applyFailures++;
                Problem("respawn-replay-vitals:" + key, string.Format("复活重放时应用主机权威体征失败（玩家键 {0}）：{1} → 等主机下一拍上报补齐", key, vitalsError ?? ("端口返回 " + vitalsStatus)));
                return;
            }
            m_clientVitalsApplied++;
        }

        /// <summary>清掉全部死亡 / 复活状态机状态（通道重建 / 世界切换 / 模块下线）。</summary>
        private void ResetLocalRespawns(string why)
        {
            // Returning early when everything is already empty keeps repeated resets, such as
            // every tick out of the world, from logging.
            if (m_localRespawns.Count == 0 && m_localRespawnEpoch.Count == 0 && m_localRespawnKeys.Count == 0 && m_respawnWindows.Count == 0)
            {
                return;
            }
            Info(string.Format("清空本机死亡 / 复活状态表（{0}）：待重放 {1} 项，死亡 epoch {2} 项，复活窗口 {3} 项",
                why, m_localRespawns.Count, m_localRespawnEpoch.Count, m_respawnWindows.Count));
            m_localRespawns.Clear();
            m_localRespawnEpoch.Clear();
            m_localRespawnKeys.Clear();
            m_respawnWindows.Clear();
        }

        /// <summary>扫描每个死亡键：推进请求超时 → 读死亡屏输入 → 新按下时按门控发复活请求。</summary>
        private void TickClientRespawn(long nowMs)
        {
            // Only keys currently held by the respawn gate are scanned, and they are copied first
            // because gate calls below can change that list.
            if (m_respawnGate.Count == 0)
            {
                return;
            }
            m_respawnKeys.Clear();
            var keys = m_respawnGate.Keys;
            for (int k = 0; k < keys.Count; k++)
            {
                m_respawnKeys.Add(keys[k]);
            }
            for (int k = 0; k < m_respawnKeys.Count; k++)
            {
                var key = m_respawnKeys[k];
                PlayerRespawnPending state;
                if (!m_respawnGate.TryGet(key, out state))
                {
                    continue;
                }

                // (1) 推进请求超时
                string gateError;
                // On timeout a late result is no longer awaited. If the host's Respawn event
                // already arrived, that ruling is executed without the result. The 5000 literal
                // appears only in the log text.
                switch (m_respawnGate.OnTick(key, nowMs, out gateError))
                {
                    case PlayerRespawnGateAction.Timeout:
                        m_respawnReqTimeouts++;
                        Problem("respawn-timeout:" + key, string.Format(
                            "复活请求 {0} 在 {1} ms 内没有收到主机结果（{2}）→ 本次死亡不再重发（每次死亡最多一个请求）",
                            state.RequestSequence, 5000, gateError));
                        // 结果没到但主机的 Respawn 事件已到 → 按主机已裁决的状态执行引擎复活流程
                        {
                            LocalRespawnState lostState;
                            if (m_localRespawns.TryGetValue(key, out lostState) && lostState.RespawnRevision > 0 && !lostState.Executed)
                            {
                                m_respawnExecutedWithoutResult++;
                                Info(string.Format("玩家键 {0} 的复活请求超时，但主机 Respawn 事件已到达（rev={1}）→ 按主机已裁决的状态执行引擎复活流程",
                                    key, lostState.RespawnRevision));
                                ExecuteLocalRespawn(key, nowMs);
                            }
                        }
                        break;
                }

                // (2) 读死亡屏输入并更新门控
                bool tapDown;
                string pollError;
                // When input cannot be read, this key is skipped for the frame instead of guessing
                // a tap.
                if (!m_port.TryPollLocalDeathTap(key, out tapDown, out pollError))
                {
                    Problem("respawn-tap-poll:" + key, string.Format("读取死亡屏输入失败：{0} → 本帧不判定点击（不猜输入）",
                        pollError ?? "端口没有给原因"));
                    continue;
                }
                // NoteInput returns true only for a new press. A held button or key repeat is not
                // a new tap.
                bool freshPress = m_respawnGate.NoteInput(key, tapDown);

                if (!tapDown)
                {
                    continue;
                }
                if (!freshPress)
                {
                    m_respawnSamePress++;
                    Problem("respawn-same-press:" + key, string.Format(
                        "玩家键 {0} 的死亡屏输入仍是**同一个按下**（没有松手 / 键盘自动重复）→ 不当作点击、不发复活请求（累计 {1} 帧）；必须松手后再按下",
                        key, m_respawnSamePress));
                    continue;
                }

                m_respawnTapCaptured++;
                // The sequence is advanced only if the gate answers SendRequest, so suppressed
                // taps do not use numbers.
                long nextSequence = m_respawnRequestSequence + 1;
                var action = m_respawnGate.OnTap(key, nowMs, nextSequence, out string tapError);
                switch (action)
                {
                    case PlayerRespawnGateAction.SendRequest:
                        m_respawnRequestSequence = nextSequence;
                        // A failed send hands the gate back its slot, so the next tap can try
                        // again.
                        if (!SendRespawnRequest(key, nextSequence, state.DeathRevision, state.DeathAtMs))
                        {
                            // 发送失败 → 释放门控（下一次点击可重试）。
                            m_respawnGate.OnSendFailed(key);
                        }
                        break;
                    case PlayerRespawnGateAction.SuppressedEarly:
                        Bump(m_respawnSuppressedReasons, tapError);
                        m_respawnSuppressed++;
                        break;
                    case PlayerRespawnGateAction.SuppressedMode:
                        Bump(m_respawnSuppressedReasons, tapError);
                        m_respawnSuppressed++;
                        // Cruel mode is left to the engine's own death-screen handling. Other
                        // non-respawnable modes get one terminal handling per death, because the
                        // HashSet Add fails after the first tap.
                        if (state.Mode == PlayerRespawnMode.Cruel)
                        {
                            // Cruel 模式交给引擎原生分支，不发请求、不处理点击。
                            Info(string.Format("玩家键 {0} 在 Cruel 模式点击死亡屏：交给引擎原生分支（GameMenuDialog，PlayerData.cs:308-311），mod 不重复处理、不发请求",
                                key));
                        }
                        else if (m_terminalDeathHandled.Add(key))
                        {
                            string terminalError;
                            if (!m_port.TryHandleTerminalDeathTap(key, state.Mode, out terminalError))
                            {
                                Problem("respawn-terminal:" + key, string.Format("不可复活模式的点击处理失败（{0}）：{1}",
                                    PlayerRespawnRules.Describe(state.Mode), terminalError ?? "端口没有给原因"));
                            }
                            else
                            {
                                Info(string.Format("不可复活模式 {0} 的点击已按引擎等价路径处理（玩家键 {1}）{2}",
                                    PlayerRespawnRules.Describe(state.Mode), key, string.IsNullOrEmpty(terminalError) ? "" : "：" + terminalError));
                            }
                        }
                        break;
                    case PlayerRespawnGateAction.SuppressedAlreadyRequested:
                    case PlayerRespawnGateAction.SuppressedResolved:
                        Bump(m_respawnSuppressedReasons, tapError);
                        m_respawnSuppressed++;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>发送 PlayerRespawnRequest（101）。返回 false = 门控必须回到“可重试”。</summary>
        private bool SendRespawnRequest(PlayerKey key, long sequence, uint deathRevision, long deathAtMs)
        {
            // Client ids must be positive to send. 0 is the host and negative is not assigned.
            int localClientId = m_transport != null ? m_transport.LocalClientId : -1;
            if (localClientId <= 0 || m_messages == null)
            {
                m_respawnReqSendFailures++;
                Problem("respawn-send-nochannel",
                    "无法发送复活请求（玩家键 " + key + "）：" + (m_messages == null ? "没有消息层" : "本端传输编号=" + localClientId) + " → 已释放本次请求（下一次点击可重试）");
                return false;
            }
            // The death time is sent in seconds. For example, 12345 ms becomes 12.345.
            var clientData = new PlayerRespawnRequestData(localClientId, key.Slot, deathRevision, sequence, deathAtMs / 1000.0);
            PlayerRespawnRequest message;
            try
            {
                message = PlayerRespawnCodec.EncodeRequest(in clientData);
            }
            catch (Exception ex)
            {
                m_respawnReqSendFailures++;
                Problem("respawn-send-encode", string.Format("复活请求编码失败（{0}）：{1} {2}", clientData.Describe(), ex.GetType().Name, ex.Message));
                return false;
            }
            bool sent;
            try
            {
                // Requests go to id 0, the host. A thrown exception is treated as a failed send so
                // the gate can release the request.
                sent = m_messages.Sender.Send<PlayerRespawnRequest>(0, message);
            }
            catch (Exception ex)
            {
                sent = false;
                Problem("respawn-send-exception", string.Format("复活请求发送异常（{0}）：{1} {2}", clientData.Describe(), ex.GetType().Name, ex.Message));
            }
            if (!sent)
            {
                m_respawnReqSendFailures++;
                Problem("respawn-send-failed", string.Format("复活请求发送失败（{0}）→ 已释放本次请求（下一次点击可重试；通道恢复前不会假装成功）", clientData.Describe()));
                return false;
            }
            m_respawnReqSent++;
            Info(string.Format("死亡屏点击 → 已发送复活请求 {0}（每次死亡最多一次；等待主机 PLAYER_RESPAWN_RESULT）", clientData.Describe()));
            string pendingError;
            // A failure to show the pending hint is only logged. The request itself has already
            // been sent.
            if (!m_port.TryShowLocalRespawnPending(key, out pendingError))
            {
                Problem("respawn-pending-ui:" + key, string.Format("显示\"已请求复活\"提示失败（玩家键 {0}）：{1} → 请求本身已发送，不影响裁决",
                    key, pendingError ?? "端口没有给原因"));
            }
            return true;
        }

        private void OnRespawnRequestMessage(MessageContext context, PlayerRespawnRequest message)
        {
            if (!m_attached)
            {
                return;
            }
            // Receipt is counted before any check, so malformed and misdirected requests show up
            // in the received total too.
            m_respawnReqRecv++;
            // 主机侧裁决。方向错误 / 畸形 / 非主机 → 忽略或拒绝，绝不返回 accepted。
            if (m_control == null || !m_control.IsHosting)
            {
                m_respawnReqWrongDirection++;
                Problem("respawn-req-client", "客户端收到了 PLAYER_RESPAWN_REQUEST（方向错误，来源 clientId=" + context.ClientId + "）→ 忽略");
                return;
            }
            PlayerRespawnRequestData request;
            string decodeError;
            if (!PlayerRespawnCodec.TryDecodeRequest(message, out request, out decodeError))
            {
                m_respawnReqMalformed++;
                Problem("respawn-req-malformed", string.Format("复活请求畸形（{0}，来源 clientId={1}）→ 整条拒绝", decodeError, context.ClientId));
                return;
            }
            // The id inside the request must match the connection's id, so one client cannot
            // respawn another client's character.
            if (request.ClientId != context.ClientId)
            {
                // 请求里声明的 client_id 与连接身份不一致 → 拒绝（绝不复活别的玩家）。
                RejectRespawnRequest(context.ClientId, request.Key, request.RequestSequence, "wrong-owner",
                    "请求里的 client_id=" + request.ClientId + " 与连接 " + context.ClientId + " 不一致");
                return;
            }
            if (context.ClientId <= 0 || !m_clients.Contains(context.ClientId))
            {
                RejectRespawnRequest(context.ClientId, request.Key, request.RequestSequence, "unknown-player",
                    "连接没有登记为在线玩家端（clientId=" + context.ClientId + "）");
                return;
            }
            var key = request.Key;
            HostCharacterState state;
            // The host must already hold a record for the key. Records exist only for characters
            // it has polled or captured.
            if (!m_hostCharacters.TryGetValue(key, out state))
            {
                RejectRespawnRequest(context.ClientId, key, request.RequestSequence, "unknown-player",
                    "主机没有这个玩家键的角色状态（可能已离开 / 从未建立）");
                return;
            }
            if (!state.Dead)
            {
                RejectRespawnRequest(context.ClientId, key, request.RequestSequence, "not-dead", "该角色当前不是死亡状态");
                return;
            }
            string modeError;
            var mode = m_port.GetRespawnMode(out modeError);
            // Only TapToRespawn mode allows an approval. Every other mode, including Unknown, is
            // rejected with the mode's description.
            if (mode != PlayerRespawnMode.TapToRespawn)
            {
                RejectRespawnRequest(context.ClientId, key, request.RequestSequence, "respawn-forbidden",
                    "世界模式不允许复活（" + PlayerRespawnRules.Describe(mode) + "：" + (modeError ?? "主机模式规则拒绝") + "）");
                return;
            }
            long nowMs = NowMs();
            // A 1500 ms guard follows the death edge. For example, a death at 10000 ms makes a
            // request at 11200 ms a cooldown rejection, while 11600 ms passes. A zero DeathAtMs
            // skips the guard.
            if (state.DeathAtMs > 0 && nowMs - state.DeathAtMs < HostRespawnGuardMs)
            {
                RejectRespawnRequest(context.ClientId, key, request.RequestSequence, "cooldown",
                    "距死亡边沿 " + (nowMs - state.DeathAtMs) + " ms < 门槛 " + HostRespawnGuardMs + " ms");
                return;
            }
            // The 250 ms request gap uses LastRequestAtMs, which is set before the engine respawn
            // is tried, so a failed attempt also starts the gap.
            if (state.LastRequestAtMs > 0 && nowMs - state.LastRequestAtMs < HostRespawnRequestGapMs)
            {
                RejectRespawnRequest(context.ClientId, key, request.RequestSequence, "cooldown",
                    "距上一次请求 " + (nowMs - state.LastRequestAtMs) + " ms < " + HostRespawnRequestGapMs + " ms");
                return;
            }
            state.LastRequestAtMs = nowMs;
            // 主机侧直接调用 port.TryRespawnAvatar 执行引擎复活流程
            global::Engine.Vector3 position;
            string respawnMsg;
            if (!m_port.TryRespawnAvatar(key, out position, out respawnMsg))
            {
                m_hostRespawnFailures++;
                RejectRespawnRequest(context.ClientId, key, request.RequestSequence, "respawn-failed",
                    respawnMsg ?? "端口没有给原因");
                return;
            }
            // 主机记录解除死亡；同时广播 Respawn 事件（客户端走出生后权威重放流程）
            state.Dead = false;
            state.DeathAtMs = 0;
            state.LastRequestAtMs = 0;
            state.Revision = NextRevision(state.Revision);
            m_pendingEvents.Add(new PlayerVitalEventSnapshot(key, state.Revision,
                PlayerVitalEventKind.Respawn, string.Empty, true, position));
            state.HasSent = false;
            m_respawnEventsSent++;
            m_respawnReqAccepted++;
            m_forceSend = true;
            // The result is sent directly while the Respawn event waits in the queue, so a client
            // may receive them in either order. RecordLocalRespawnEvent and the gate handle both
            // orders.
            SendRespawnResult(context.ClientId, key, request.RequestSequence, true, "accepted", true, position);
            Info(string.Format("主机接受复活请求（{0}，模式={1}）→ 已按 SpawnPosition 复活玩家键 {2}，落点 {3}；立刻发 Respawn 事件 + 权威状态",
                request.Describe(), PlayerRespawnRules.Describe(mode), key, position.ToString()));
        }

        private void RejectRespawnRequest(int clientId, PlayerKey key, long sequence, string reasonCode, string detail)
        {
            m_respawnReqRejected++;
            // Reasons are bucketed through PlayerRespawnReasons.Key, and every rejection is
            // answered with a result carrying no position.
            Bump(m_hostRespawnRejectReasons, PlayerRespawnReasons.Key(reasonCode));
            Problem("respawn-reject:" + PlayerRespawnReasons.Key(reasonCode),
                string.Format("拒绝复活请求（clientId={0} 玩家键={1} seq={2}）：{3} —— {4}",
                    clientId, key, sequence, reasonCode, detail));
            SendRespawnResult(clientId, key, sequence, false, reasonCode, false, global::Engine.Vector3.Zero);
        }

        private void SendRespawnResult(int clientId, PlayerKey key, long sequence, bool accepted, string reason, bool hasPosition, global::Engine.Vector3 position)
        {
            // Encoding is wrapped because the codec may throw. A failed encode or send is not
            // retried, and the client falls back to its request timeout.
            byte[] payload;
            try
            {
                var resultData = new PlayerRespawnResultData(clientId, key.Slot, sequence, accepted, reason, hasPosition, position);
                payload = PlayerRespawnCodec.EncodeResultBytes(in resultData);
            }
            catch (Exception ex)
            {
                m_respawnResultSendFailures++;
                Problem("respawn-result-encode", string.Format(
                    "复活结果编码失败（clientId={0} 玩家键={1} seq={2}）：{3} {4}",
                    clientId, key, sequence, ex.GetType().Name, ex.Message));
                return;
            }
            if (m_transport == null || !m_transport.TrySendTo(clientId, MessageType.PlayerRespawnResult, payload))
            {
                m_respawnResultSendFailures++;
                Problem("respawn-result-send", string.Format(
                    "复活结果发送失败（clientId={0} 玩家键={1} seq={2} reason={3}）→ 客户端会在 {4} ms 后超时（不假装已回执）",
                    clientId, key, sequence, reason, 5000));
            }
        }

        private void OnRespawnResultMessage(MessageContext context, PlayerRespawnResult message)
        {
            if (!m_attached)
            {
                return;
            }
            // Receipt is counted before the direction, sender and world-ready checks.
            m_respawnResultRecv++;
            // 方向 / 来源校验：主机回的结果必须来自主机（封包 client_id=0）。
            if (m_control != null && m_control.IsHosting)
            {
                m_respawnReqWrongDirection++;
                Problem("respawn-result-host", string.Format("主机收到了 PLAYER_RESPAWN_RESULT（方向错误，来源 clientId={0}）→ 忽略", context.ClientId));
                return;
            }
            if (context.ClientId != 0)
            {
                m_respawnReqWrongDirection++;
                Problem("respawn-result-sender", string.Format("客户端收到来自 clientId={0} 的复活结果（只有主机能回）→ 忽略", context.ClientId));
                return;
            }
            if (!m_worldReady)
            {
                m_notReadyDrops++;
                return;
            }
            PlayerRespawnResultData result;
            if (!PlayerRespawnCodec.TryDecodeResult(message, out result, out var decodeError))
            {
                m_vitalsMalformed++;
                Problem("respawn-result-malformed", string.Format("主机下发的复活结果畸形（{0}）→ 整条丢弃", decodeError));
                return;
            }
            int localClientId = m_transport != null ? m_transport.LocalClientId : -1;
            // Results addressed to another client id are ignored.
            if (result.ClientId != localClientId)
            {
                Problem("respawn-result-owner", string.Format("复活结果不属于本端（result clientId={0}，本端={1}）→ 忽略", result.ClientId, localClientId));
                return;
            }
            // The gate matches the result against its outstanding request. A result for an old
            // sequence or for a key with no recorded death is dropped as stale.
            var gateAction = m_respawnGate.OnResult(result.Key, result.RequestSequence, result.Accepted, result.Reason, out var resultError);
            if (gateAction == PlayerRespawnGateAction.ResultStale ||
                gateAction == PlayerRespawnGateAction.IgnoredNoDeath)
            {
                Problem("respawn-result-stale", string.Format("丢弃陈旧 / 不匹配的复活结果（玩家键 {0} seq={1}）：{2}", result.Key, result.RequestSequence, resultError));
                return;
            }
            if (gateAction == PlayerRespawnGateAction.ResultAccepted)
            {
                // An accepted result is the execution signal. The position it carries replaces any
                // earlier one, and the engine respawn runs at once.
                m_respawnAccepted++;
                // 批准的结果 = 执行信号（执行 + 出生后重放）
                var grand = GetOrCreateLocalRespawn(result.Key);
                grand.AcceptedAtMs = NowMs();
                if (result.HasPosition)
                {
                    grand.HasPosition = true;
                    grand.Position = result.Position;
                }
                Info(string.Format("主机接受复活请求（玩家键 {0} seq={1} · 落点={2}）→ 由 mod 执行引擎 RemoveEntity，出生后按主机权威数据整体重放",
                    result.Key, result.RequestSequence, result.HasPosition ? result.Position.ToString() : "未提供"));
                ExecuteLocalRespawn(result.Key, NowMs());
                return;
            }
            m_respawnRejected++;
            Bump(m_respawnRejectReasons, PlayerRespawnReasons.Key(result.Reason));
            Problem("respawn-rejected", string.Format("主机拒绝复活请求（玩家键 {0} seq={1}）：{2}", result.Key, result.RequestSequence, result.Reason));
            string error;
            if (!m_port.TryShowLocalRespawnRejected(result.Key, result.Reason, out error))
            {
                Problem("respawn-rejected-ui", "显示复活拒绝原因失败：" + (error ?? "端口没有给原因"));
            }
            long retryDelay;
            string retryDenial;
            // A rejection may re-arm one more tap, per the gate's retry rules. The log reports the
            // rule's delay and the gate's own delay separately.
            if (m_respawnGate.OnRejected(result.Key, NowMs(), out retryDelay, out retryDenial))
            {
                m_respawnRetryArmed++;
                Info(string.Format("玩家键 {0} 的复活请求被主机以 cooldown 拒绝 → 已重新允许一次点击（{1} ms 后，最早 {2} ms）：{3}",
                    result.Key, PlayerRespawnRules.RetryAfterRejectMs, retryDelay, retryDenial));
            }
            else if (!string.IsNullOrEmpty(retryDenial))
            {
                Info(string.Format("玩家键 {0} 的复活请求被拒绝且不重试：{1}", result.Key, retryDenial));
            }
        }

        // ------------------------------ 客户端：睡眠表现 + 点击唤醒 ------------------------------

        /// <summary>把本拍表现统计并入累计计数。</summary>
        private void AccumulateSleepCounts(in PlayerSleepPresentationCounts counts)
        {
            // Per-tick presentation counts are added to running totals. Failures counted by the
            // port are added on top of those counted when the port returns an error.
            m_sleepOverlayApplied += counts.Applied;
            m_sleepZzz += counts.Zzz;
            m_sleepBlackout += counts.Blackout;
            m_sleepForced += counts.Forced;
            m_sleepManualWakeDisabled += counts.ManualWakeDisabled;
            m_sleepLegacy += counts.Legacy;
            m_sleepMissing += counts.Missing;
            m_sleepPresentationFailures += counts.Failures;
        }

        /// <summary>客户端一拍：处理入睡按钮，再扫描睡着的本机角色、按点击发唤醒请求。</summary>
        private void TickClientSleep(long nowMs)
        {
            if (m_sleepPort == null)
            {
                return;
            }
            // Sleep entry is processed first, then taps on keys the sleep gate knows to be asleep.
            TickClientSleepEntry(nowMs);
            if (m_sleepGate.Count == 0)
            {
                return;
            }
            // Keys are copied into a reusable buffer because OnWake below can remove them from the
            // gate.
            m_sleepGate.CopyKeys(m_sleepKeys);
            for (int i = 0; i < m_sleepKeys.Count; i++)
            {
                var key = m_sleepKeys[i];
                if (!m_sleepPort.TryReadLocalSleep(key, out PlayerSleepViewState view, out string readError))
                {
                    Problem("sleep-read:" + key, "读取本机睡眠状态失败：" + (readError ?? "端口没有给原因") + " → 本帧不判定点击（不猜状态）");
                    continue;
                }
                // A local view that is no longer sleeping closes the episode, counted as a
                // confirmed wake when the gate still had it open.
                if (!view.Sleeping)
                {
                    if (m_sleepGate.OnWake(key))
                    {
                        m_sleepWakeConfirmed++;
                        Info(string.Format("主机已接受本机角色 {0} 的唤醒请求（本机状态已醒）→ 黑屏淡出", key));
                    }
                    continue;
                }
                if (!m_sleepPort.TryPollLocalSleepTap(key, out bool tapDown, out string tapError))
                {
                    Problem("sleep-tap:" + key, "读取睡眠输入失败：" + (tapError ?? "端口没有给原因") + " → 本帧不判定点击（不猜输入）");
                    continue;
                }
                if (!tapDown)
                {
                    continue;
                }
                m_sleepTapCaptured++;
                long nextSequence = m_sleepRequestSequence + 1;
                // Unlike the respawn path there is no press-edge check here. Repeated requests
                // within one episode are refused by the gate as already requested.
                var action = m_sleepGate.OnTap(key, in view, nextSequence, 0.35f, out string denial);
                switch (action)
                {
                    case PlayerSleepGateAction.SendRequest:
                        m_sleepRequestSequence = nextSequence;
                        // A successful send consumes the sleep input so the same press is not read
                        // again next frame. A failed send releases the gate.
                        if (!SendWakeRequest(key, nextSequence, in view))
                        {
                            m_sleepGate.OnSendFailed(key);
                            break;
                        }
                        if (!m_sleepPort.TryConsumeLocalSleepInput(key, out string consumeError))
                        {
                            Problem("sleep-input-clear:" + key, "清睡眠输入失败：" + (consumeError ?? "端口没有给原因"));
                        }
                        break;
                    case PlayerSleepGateAction.SuppressedForced:
                        m_sleepManualWakeDisabled++;
                        Bump(m_sleepSuppressedReasons, denial);
                        m_sleepSuppressed++;
                        break;
                    case PlayerSleepGateAction.SuppressedNotSleeping:
                    case PlayerSleepGateAction.SuppressedEarly:
                    case PlayerSleepGateAction.SuppressedAlreadyRequested:
                    case PlayerSleepGateAction.SuppressedDead:
                    case PlayerSleepGateAction.SuppressedNoPresentation:
                    case PlayerSleepGateAction.SuppressedNoEpisode:
                    case PlayerSleepGateAction.SuppressedInvalidSequence:
                        Bump(m_sleepSuppressedReasons, denial);
                        m_sleepSuppressed++;
                        break;
                }
            }
        }

        /// <summary>发送 PlayerWakeRequest（103）。返回 false = 门控必须回到“可重试”。</summary>
        private bool SendWakeRequest(PlayerKey key, long sequence, in PlayerSleepViewState state)
        {
            int localClientId = m_transport != null ? m_transport.LocalClientId : -1;
            if (localClientId <= 0 || m_messages == null)
            {
                m_sleepWakeReqSendFailures++;
                Problem("sleep-send-nochannel", string.Format("无法发送唤醒请求（玩家键 {0}）：{1} → 已释放本次请求（下一次点击可重试）",
                    key, m_messages == null ? "没有消息层" : "本端传输编号=" + localClientId));
                return false;
            }
            // The local elapsed time and start time are sent, but the host judges only from its
            // own records and uses the start time to key its cooldown.
            var clientData = new PlayerWakeRequestData(localClientId, key.Slot, sequence, state.ElapsedSeconds, state.SleepStartTime);
            PlayerWakeRequest message;
            try
            {
                message = PlayerWakeRequestCodec.Encode(in clientData);
            }
            catch (Exception ex)
            {
                m_sleepWakeReqSendFailures++;
                Problem("sleep-send-encode", string.Format("唤醒请求编码失败（{0}）：{1} {2}", clientData.Describe(), ex.GetType().Name, ex.Message));
                return false;
            }
            bool sent;
            try
            {
                sent = m_messages.Sender.Send<PlayerWakeRequest>(0, message);
            }
            catch (Exception ex)
            {
                sent = false;
                Problem("sleep-send-exception", string.Format("唤醒请求发送异常（{0}）：{1} {2}", clientData.Describe(), ex.GetType().Name, ex.Message));
            }
            if (!sent)
            {
                m_sleepWakeReqSendFailures++;
                Problem("sleep-send-failed", string.Format("唤醒请求发送失败（{0}）→ 已释放本次请求（下一次点击可重试；通道恢复前不会假装成功）", clientData.Describe()));
                return false;
            }
            m_sleepWakeReqSent++;
            Info(string.Format("睡眠点击 → 已发送唤醒请求 {0}（每次睡眠只发一次；等待主机权威上报 sleeping=false）", clientData.Describe()));
            return true;
        }

        /// <summary>客户端一拍：登记本机睡眠槽位、轮询入睡按钮、发入睡请求并处理请求超时。</summary>
        private void TickClientSleepEntry(long nowMs)
        {
            // Local keys are registered every tick. While none exist, the rest of the tick is
            // skipped, including the pending-request timeout below.
            if (!TryRegisterLocalSleepKeys(out string reason))
            {
                Problem("sleep-entry-keys", "登记本机睡眠槽位失败：" + (reason ?? "端口没有给原因") + " → 本帧不判定入睡申请");
                return;
            }
            if (m_sleepRequestGate.Count == 0)
            {
                return;
            }
            m_sleepRequestGate.CopyKeys(m_sleepKeys);
            for (int i = 0; i < m_sleepKeys.Count; i++)
            {
                var key = m_sleepKeys[i];
                if (!m_sleepPort.TryPollLocalSleepRequest(key, out var view, out bool requestDown, out var inputError))
                {
                    Problem("sleep-entry-poll:" + key, "读取本机入睡状态失败：" + (inputError ?? "端口没有给原因") + " → 本帧不判定入睡申请");
                    continue;
                }
                // The input is noted before the press is checked, so the gate sees releases as
                // well as presses.
                m_sleepRequestGate.NoteInput(key, requestDown);
                if (!requestDown)
                {
                    continue;
                }
                m_sleepEntryTapCaptured++;
                long nextSequence = m_sleepEntrySequence + 1;
                var action = m_sleepRequestGate.OnTap(key, in view, nextSequence, out string denial);
                switch (action)
                {
                    case PlayerSleepRequestAction.SendRequest:
                        m_sleepEntrySequence = nextSequence;
                        if (!SendSleepRequest(key, nextSequence))
                        {
                            m_sleepRequestGate.OnSendFailed(key);
                            break;
                        }
                        // 请求已发出：记下未决序号并清掉入睡输入。
                        m_sleepEntryPendingSequence = nextSequence;
                        m_sleepEntryPendingAtMs = nowMs;
                        if (!m_sleepPort.TryConsumeLocalSleepRequestInput(key, out var consumeError))
                        {
                            Problem("sleep-entry-input-clear:" + key, "清入睡输入失败：" + (consumeError ?? "端口没有给原因"));
                        }
                        break;
                    case PlayerSleepRequestAction.SuppressedDead:
                    case PlayerSleepRequestAction.SuppressedInvalidSequence:
                    case PlayerSleepRequestAction.SuppressedSleeping:
                    case PlayerSleepRequestAction.SuppressedAlreadyRequested:
                        Bump(m_sleepEntrySuppressedReasons, denial);
                        m_sleepEntrySuppressed++;
                        break;
                }
            }
            // 请求超时：主机没有任何裁决 → 释放门控，下一次点击可重试
            if (m_sleepEntryPendingSequence > 0 && nowMs - m_sleepEntryPendingAtMs >= SleepEntryPendingTimeoutMs)
            {
                m_sleepEntryTimeouts++;
                Problem("sleep-entry-timeout", string.Format(
                    "入睡请求 seq={0} 超过 {1} ms 没有任何裁决（既没收到 PLAYER_SLEEP_RESULT，权威上报也没变成 sleeping=true）→ 释放门控，下一次点击可重试",
                    m_sleepEntryPendingSequence, SleepEntryPendingTimeoutMs));
                ReleaseSleepEntryRequests();
            }
        }

        /// <summary>登记本机角色的睡眠槽位（只登记本端 clientId，绝不登记远端槽位）；
        /// 已登记的不重复。无本机角色 → 失败（调用方丢弃这一拍）。</summary>
        private bool TryRegisterLocalSleepKeys(out string reason)
        {
            reason = null;
            int localClientId = m_transport != null ? m_transport.LocalClientId : -1;
            if (localClientId <= 0)
            {
                reason = "本端传输编号=" + localClientId + " 非法（客户端入睡键的 clientId 必须 > 0）";
                return false;
            }
            // Only slots 0 to 3 of the local client are considered. Each is registered the first
            // time the sleep port can describe it.
            for (int slot = 0; slot < 4; slot++)
            {
                var key = new PlayerKey(localClientId, slot);
                if (m_sleepRequestGate.Contains(key))
                {
                    continue;
                }
                // 只登记本机确有角色的槽位。
                if (m_sleepPort.TryDescribeLocalSleep(key, out _))
                {
                    m_sleepRequestGate.Register(key);
                }
            }
            if (m_sleepRequestGate.Count == 0)
            {
                reason = "本机没有任何可用的睡眠槽位（角色还没建好 / 不在世界）";
                return false;
            }
            return true;
        }

        /// <summary>发送 PlayerSleepRequest（104）。客户端只求睡眠，绝不本地 Sleep()。</summary>
        private bool SendSleepRequest(PlayerKey key, long sequence)
        {
            int localClientId = m_transport != null ? m_transport.LocalClientId : -1;
            if (localClientId <= 0 || m_messages == null)
            {
                m_sleepEntrySendFailures++;
                Problem("sleep-entry-nochannel", string.Format("无法发送入睡请求（玩家键 {0}）：{1} → 已释放本次请求（下一次点击可重试）",
                    key, m_messages == null ? "没有消息层" : "本端传输编号=" + localClientId));
                return false;
            }
            // Entry requests always ask for manual wake to be allowed. The host decides with its
            // own engine checks.
            var clientData = new PlayerSleepRequestData(localClientId, key.Slot, sequence, true);
            PlayerSleepRequest message;
            try
            {
                message = PlayerSleepRequestCodec.Encode(in clientData);
            }
            catch (Exception ex)
            {
                m_sleepEntrySendFailures++;
                Problem("sleep-entry-encode", string.Format("入睡请求编码失败（{0}）：{1} {2}", clientData.Describe(), ex.GetType().Name, ex.Message));
                return false;
            }
            bool sent;
            try
            {
                sent = m_messages.Sender.Send<PlayerSleepRequest>(0, message);
            }
            catch (Exception ex)
            {
                sent = false;
                Problem("sleep-entry-exception", string.Format("入睡请求发送异常（{0}）：{1} {2}", clientData.Describe(), ex.GetType().Name, ex.Message));
            }
            if (!sent)
            {
                m_sleepEntrySendFailures++;
                Problem("sleep-entry-send", string.Format("入睡请求发送失败（{0}）→ 已释放本次请求（下一次点击可重试；通道恢复前不会假装睡着）", clientData.Describe()));
                return false;
            }
            m_sleepEntrySent++;
            Info(string.Format("睡眠按钮 → 已发送入睡请求 {0}（主机用引擎 CanSleep 复检后 Sleep(true)；客户端不本地入睡）", clientData.Describe()));
            return true;
        }

        /// <summary>释放全部入睡请求门控。</summary>
        private void ReleaseSleepEntryRequests()
        {
            // Every registered key is released, not just the pending one, because the pending
            // sequence is not tied to a key.
            m_sleepEntryPendingSequence = 0;
            m_sleepEntryPendingAtMs = 0;
            m_sleepRequestGate.CopyKeys(m_sleepKeys);
            for (int i = 0; i < m_sleepKeys.Count; i++)
            {
                m_sleepRequestGate.OnTimeout(m_sleepKeys[i]);
            }
        }

        private void OnSleepRequestMessage(MessageContext context, PlayerSleepRequest message)
        {
            if (!m_attached)
            {
                return;
            }
            // Receipt is counted before the direction check, so misdirected requests appear in the
            // total.
            m_sleepEntryRecv++;
            // 主机侧裁决。方向错误 / 畸形 / 非主机 → 忽略或拒绝（绝不假装已睡着）。
            if (m_control == null || !m_control.IsHosting)
            {
                m_sleepEntryWrongDirection++;
                Problem("sleep-entry-client", "客户端收到了 PLAYER_SLEEP_REQUEST（方向错误，来源 clientId=" + context.ClientId + "）→ 忽略");
                return;
            }
            PlayerSleepRequestData request;
            if (!PlayerSleepRequestCodec.TryDecode(message, out request, out var decodeError))
            {
                m_sleepEntryMalformed++;
                Problem("sleep-entry-malformed", string.Format("入睡请求畸形（{0}，来源 clientId={1}）→ 整条拒绝", decodeError, context.ClientId));
                return;
            }
            // The same ownership and registration rules as respawn requests apply, so one client
            // cannot put another's character to sleep.
            if (request.ClientId != context.ClientId)
            {
                // 请求 clientId 与连接身份不一致 → 拒绝（绝不让另一个角色睡着）。
                RejectSleepRequest(context.ClientId, in request, "wrong-owner",
                    "请求里的 client_id=" + request.ClientId + " 与连接 " + context.ClientId + " 不一致");
                return;
            }
            if (context.ClientId <= 0 || !m_clients.Contains(context.ClientId))
            {
                RejectSleepRequest(context.ClientId, in request, "unknown-player",
                    "连接没有登记为在线玩家端（clientId=" + context.ClientId + "）");
                return;
            }
            if (m_sleepPort == null)
            {
                RejectSleepRequest(context.ClientId, in request, "sleep-failed", "睡眠端口未接（组合根没有注册）");
                return;
            }
            // 请求按 (clientId, slot, seq) 去重，防止重复包造成多次 Sleep()。
            var dedupSlot = context.ClientId + ":" + request.Slot;
            // The dedupe key has the form "clientId:slot:seq", for example "3:0:17". A repeat is
            // answered as already-sleeping without calling Sleep again.
            var dedupKey = dedupSlot + ":" + request.RequestSequence;
            if (m_sleepEntryHandled.TryGetValue(dedupKey, out var handled) && handled)
            {
                RejectSleepRequest(context.ClientId, in request, "already-sleeping",
                    "序号 seq=" + request.RequestSequence + " 已经处理过（重复投递，不重复 Sleep()）");
                return;
            }
            m_sleepEntryHandled[dedupKey] = true;
            // Past 64 entries the whole table is cleared, after which earlier keys are forgotten.
            if (m_sleepEntryHandled.Count > 64)
            {
                m_sleepEntryHandled.Clear();
            }
            string failureCode;
            string hudText;
            // The port gives a failure code, HUD text and a message. A missing code becomes
            // "sleep-failed", and the HUD text, when present, replaces the detail sent to the
            // client.
            if (!m_sleepPort.TrySleepAuthorityPlayer(request.Key, request.AllowManualWake, out failureCode, out hudText, out var sleepMsg))
            {
                RejectSleepRequest(context.ClientId, in request, failureCode ?? "sleep-failed", sleepMsg ?? "端口没有给原因", hudText);
                return;
            }
            // 主机立刻下发权威入睡上报。
            var state = GetOrCreateHostCharacter(request.Key);
            state.HasSent = false;
            state.WasForcedSleep = false;
            m_forceSend = true;
            m_sleepEntryAccepted++;
            SendSleepResult(context.ClientId, in request, true, "accepted", string.Empty);
            Info(string.Format("主机接受入睡请求（{0} · 玩家键 {1}）：已调用引擎 ComponentSleep.Sleep({2}) → 立刻下发 sleeping=true（客户端躺下）{3}",
                request.Describe(), request.Key, request.AllowManualWake,
                string.IsNullOrEmpty(dedupSlot) ? "" : ""));
        }

        private void RejectSleepRequest(int clientId, in PlayerSleepRequestData request, string reasonCode, string detail, string hudText = null)
        {
            m_sleepEntryRejected++;
            Bump(m_sleepEntryRejectReasons, PlayerSleepReasons.Key(reasonCode));
            Problem("sleep-entry-reject:" + PlayerSleepReasons.Key(reasonCode),
                string.Format("拒绝入睡请求（clientId={0} 玩家键={1} seq={2}）：{3} —— {4}",
                    clientId, request.Key, request.RequestSequence, reasonCode, detail));
            // The client sees the HUD text when one was given, otherwise the log detail.
            SendSleepResult(clientId, in request, false, reasonCode, hudText ?? detail);
        }

        private void SendSleepResult(int clientId, in PlayerSleepRequestData request, bool accepted, string reason, string detail)
        {
            // Without transport or message layer the result cannot go out, and the client's 3000
            // ms timeout releases its gate.
            if (m_transport == null || m_messages == null)
            {
                m_sleepEntryResultSendFailures++;
                Problem("sleep-entry-result-channel", string.Format(
                    "无法发送入睡结果（clientId={0} 玩家键={1}）：没有传输 / 消息层 → 客户端会在 {2} ms 后超时（不假装已回执）",
                    clientId, request.Key, SleepEntryPendingTimeoutMs));
                return;
            }
            byte[] payload;
            try
            {
                var resultData = new PlayerSleepResultData(clientId, request.Slot, request.RequestSequence, accepted, reason, detail);
                payload = PlayerSleepRequestCodec.EncodeResultBytes(in resultData);
            }
            catch (Exception ex)
            {
                m_sleepEntryResultSendFailures++;
                Problem("sleep-entry-result-encode", string.Format(
                    "入睡结果编码失败（clientId={0} 玩家键={1}）：{2} {3}",
                    clientId, request.Key, ex.GetType().Name, ex.Message));
                return;
            }
            if (!m_transport.TrySendTo(clientId, MessageType.PlayerSleepResult, payload))
            {
                m_sleepEntryResultSendFailures++;
                Problem("sleep-entry-result-send", string.Format(
                    "入睡结果发送失败（clientId={0} 玩家键={1} seq={2}）→ 客户端会在 {3} ms 后超时",
                    clientId, request.Key, request.RequestSequence, SleepEntryPendingTimeoutMs));
            }
        }

        private void OnSleepResultMessage(MessageContext context, PlayerSleepResult message)
        {
            if (!m_attached)
            {
                return;
            }
            // Receipt is counted before the direction, sender and world-ready checks.
            m_sleepEntryResultRecv++;
            if (m_control != null && m_control.IsHosting)
            {
                m_sleepEntryWrongDirection++;
                Problem("sleep-entry-result-host", "主机收到了 PLAYER_SLEEP_RESULT（方向错误，来源 clientId=" + context.ClientId + "）→ 忽略");
                return;
            }
            if (context.ClientId != 0)
            {
                m_sleepEntryWrongDirection++;
                Problem("sleep-entry-result-sender", "客户端收到来自 clientId=" + context.ClientId + " 的入睡结果（只有主机能回）→ 忽略");
                return;
            }
            if (!m_worldReady)
            {
                m_notReadyDrops++;
                return;
            }
            PlayerSleepResultData result;
            if (!PlayerSleepRequestCodec.TryDecodeResult(message, out result, out var decodeError))
            {
                m_sleepEntryMalformed++;
                Problem("sleep-entry-result-malformed", string.Format("主机下发的入睡结果畸形（{0}）→ 整条丢弃", decodeError));
                return;
            }
            int localClientId = m_transport != null ? m_transport.LocalClientId : -1;
            if (result.ClientId != localClientId)
            {
                Problem("sleep-entry-result-owner", string.Format("入睡结果不属于本端（result clientId={0}，本端={1}）→ 忽略", result.ClientId, localClientId));
                return;
            }
            // A result is stale only when a request is pending under a different sequence. With
            // nothing pending, for example after a timeout, any result for this client is
            // accepted.
            if (m_sleepEntryPendingSequence != 0 && result.RequestSequence != m_sleepEntryPendingSequence)
            {
                m_sleepEntryResultStale++;
                Problem("sleep-entry-result-stale", string.Format(
                    "丢弃陈旧的入睡结果（玩家键 {0} seq={1}，当前未决 seq={2}）",
                    result.Key, result.RequestSequence, m_sleepEntryPendingSequence));
                return;
            }
            m_sleepEntryPendingSequence = 0;
            m_sleepEntryPendingAtMs = 0;
            // Acceptance only releases the gate. Lying down is driven by the sleeping report that
            // follows.
            if (result.Accepted)
            {
                // 主机已接受入睡：释放门控，等权威上报驱动躺下。
                m_sleepRequestGate.OnSleepConfirmed(result.Key);
                Info(string.Format("主机接受入睡请求（玩家键 {0} seq={1}）→ 等待权威上报 sleeping=true 驱动躺下",
                    result.Key, result.RequestSequence));
                return;
            }
            // A rejection releases the gate for a later tap and shows the host's detail text.
            m_sleepRequestGate.OnRejected(result.Key);
            Bump(m_sleepEntryObservedRejectReasons, PlayerSleepReasons.Key(result.Reason));
            Problem("sleep-entry-rejected", string.Format("主机拒绝入睡请求（玩家键 {0} seq={1}）：{2}{3}",
                result.Key, result.RequestSequence, result.Reason, string.IsNullOrEmpty(result.Detail) ? "" : "（" + result.Detail + "）"));
            string hudError;
            if (!m_sleepPort.TryShowLocalSleepRejected(result.Key, result.Detail, out hudError))
            {
                Problem("sleep-entry-rejected-ui", "显示入睡被拒原因失败：" + (hudError ?? "端口没有给原因"));
            }
        }

        private void RejectWakeRequest(int clientId, in PlayerWakeRequestData request, string reasonCode, string detail)
        {
            // Unlike sleep entry, a rejected wake request sends nothing back. The client keeps
            // sleeping until a report says otherwise.
            m_sleepWakeReqRejected++;
            Bump(m_sleepWakeRejectReasons, PlayerSleepReasons.Key(reasonCode));
            Problem("sleep-reject:" + PlayerSleepReasons.Key(reasonCode),
                string.Format("拒绝唤醒请求（clientId={0} 玩家键={1} seq={2}）：{3} —— {4}",
                    clientId, request.Key, request.RequestSequence, reasonCode, detail));
        }

        private void OnWakeRequestMessage(MessageContext context, PlayerWakeRequest message)
        {
            if (!m_attached)
            {
                return;
            }
            // Receipt is counted before the direction check.
            m_sleepWakeReqRecv++;
            // 主机侧裁决。方向错误 / 畸形 → 拒绝。
            if (m_control == null || !m_control.IsHosting)
            {
                m_sleepWakeReqWrongDirection++;
                Problem("sleep-req-client", "客户端收到了 PLAYER_WAKE_REQUEST（方向错误，来源 clientId=" + context.ClientId + "）→ 忽略");
                return;
            }
            PlayerWakeRequestData request;
            if (!PlayerWakeRequestCodec.TryDecode(message, out request, out var decodeError))
            {
                m_sleepWakeReqMalformed++;
                Problem("sleep-req-malformed", string.Format("唤醒请求畸形（{0}，来源 clientId={1}）→ 整条拒绝", decodeError, context.ClientId));
                return;
            }
            if (request.ClientId != context.ClientId)
            {
                RejectWakeRequest(context.ClientId, in request, "wrong-owner",
                    "请求里的 client_id=" + request.ClientId + " 与连接 " + context.ClientId + " 不一致");
                return;
            }
            if (context.ClientId <= 0 || !m_clients.Contains(context.ClientId))
            {
                RejectWakeRequest(context.ClientId, in request, "unknown-player",
                    "连接没有登记为在线玩家端（clientId=" + context.ClientId + "）");
                return;
            }
            // A missing sleep port is reported with the unknown-player reason code.
            if (m_sleepPort == null)
            {
                RejectWakeRequest(context.ClientId, in request, "unknown-player", "睡眠端口未接（组合根没有注册）");
                return;
            }
            // 同一睡眠期内唤醒请求冷却 —— 防重复包造成多次 WakeUp()
            var state = GetOrCreateHostCharacter(request.Key);
            // Requests for the same sleep start time within 250 ms of the last accepted one are
            // refused, so duplicate packets cannot call WakeUp twice. The timestamps move only on
            // acceptance.
            if (state.LastWakeRequestAtMs > 0 && state.LastWakeRequestStartTime.Equals(request.SleepStartTime) &&
                NowMs() - state.LastWakeRequestAtMs < HostWakeRequestGapMs)
            {
                RejectWakeRequest(context.ClientId, in request, "cooldown", "距同一睡眠期的上一次请求 " + (NowMs() - state.LastWakeRequestAtMs) + " ms < " + HostWakeRequestGapMs + " ms（sleep_start_time=" + request.SleepStartTime.ToString("0.##") + "）");
                return;
            }
            // 判定依据只能是主机权威睡眠记录，不采信客户端本地值。
            PlayerSleepAuthorityState authority;
            string readError;
            // The decision rests solely on the host's authoritative sleep record. The client's
            // elapsed estimate appears only in the rejection text.
            if (!m_sleepPort.TryReadAuthoritySleep(request.Key, out authority, out readError))
            {
                RejectWakeRequest(context.ClientId, in request, "unknown-player",
                    "主机没有这个玩家键的睡眠权威（" + (readError ?? "端口没有给原因") + "）");
                return;
            }
            string reasonCode;
            if (!PlayerSleepRules.ValidateWakeAuthority(in authority, out reasonCode))
            {
                RejectWakeRequest(context.ClientId, in request, reasonCode,
                    "主机权威：" + authority.ToString() + "（客户端估算 elapsed=" + request.SleepElapsed.ToString("0.##") + "）");
                return;
            }
            string wakeError;
            if (!m_sleepPort.TryWakeAuthorityPlayer(request.Key, out wakeError))
            {
                RejectWakeRequest(context.ClientId, in request, "wake-failed", wakeError ?? "端口没有给原因");
                return;
            }
            // 主机立刻下发一份醒来的上报（不等下一个心跳）
            state.LastWakeRequestAtMs = NowMs();
            state.LastWakeRequestStartTime = request.SleepStartTime;
            m_sleepWakeReqAccepted++;
            state.HasSent = false;
            state.WasForcedSleep = false;
            m_forceSend = true;
            Info(string.Format("主机接受唤醒请求（{0}）：已调用引擎 ComponentSleep.WakeUp() → 立刻下发 sleeping=false（客户端淡出黑屏）",
                request.Describe()));
        }

        /// <summary>当前计数摘要（调试面板 / 定期摘要日志）。</summary>
        public string StatusLine()
        {
            // The role is read at call time, so the host or client set of counters is chosen by
            // the current hosting flag, not by how the counters were filled.
            bool hosting = m_control != null && m_control.IsHosting;
            string role = hosting
                ? $"vitalsSent={m_vitalsSent} vitalsApplied={m_vitalsApplied} DeathEvents={m_deathEventsSent} RespawnEvents={m_respawnEventsSent} respawnReqRecv={m_respawnReqRecv} respawnReqAccepted={m_respawnReqAccepted} respawnReqRejected={m_respawnReqRejected} respawnReqRejectedBy={FormatReasons(m_hostRespawnRejectReasons)} respawnReqMalformed={m_respawnReqMalformed} respawnReqWrongDirection={m_respawnReqWrongDirection} autoRespawnRemoved={AutoRespawnRemoved} Broadcast={m_broadcast} clientReportRejected={m_clientReportRejected} reports={m_reportsSent} clients={m_clients.Count} noRecipients={m_noRecipients} ownerEntriesSent={m_ownerEntriesSent} observerFilteredByWindow={m_observerFilteredByWindow} observerThrottled={m_observerThrottled} observerWindowUnknown={m_observerWindowUnknown} observerOwnerPositionUnknown={m_observerOwnerPositionUnknown} observerUrgent={m_observerUrgent} perClientEncodeFailures={m_perClientEncodeFailures} perClientEmptyReports={m_perClientEmptyReports} fails={{send:{m_sendFailures} event:{m_eventSendFailures} encode:{m_encodeFailures} capture:{m_captureFailures} poll:{m_pollFailures} respawn:{m_hostRespawnFailures} result:{m_respawnResultSendFailures}}}"
                : $"vitalsRecv={m_vitalsRecv} vitalsApplied={m_clientVitalsApplied} vitalsStale={m_vitalsStale} vitalsMalformed={m_vitalsMalformed} DeathApplied={m_deathApplied} RespawnApplied={m_respawnApplied} deathScreenShown={m_deathScreensShown} respawnTapCaptured={m_respawnTapCaptured} respawnSamePress={m_respawnSamePress} respawnReqSent={m_respawnReqSent} respawnReqSendFail={m_respawnReqSendFailures} respawnReqTimeout={m_respawnReqTimeouts} respawnResultRecv={m_respawnResultRecv} respawnAccepted={m_respawnAccepted} respawnRejected={m_respawnRejected} respawnRejectedBy={FormatReasons(m_respawnRejectReasons)} respawnSuppressed={m_respawnSuppressed} respawnSuppressedBy={FormatReasons(m_respawnSuppressedReasons)} respawnRetryArmed={m_respawnRetryArmed} engineRespawnExec={m_engineRespawnExecuted} engineRespawnFail={m_engineRespawnFailures} respawnReplayApplied={m_respawnReplayApplied} respawnReplayFail={m_respawnReplayFailures} respawnReplayWaitFrames={m_respawnReplayWaitFrames} respawnStaleDead={m_respawnStaleDeadDropped} respawnStaleDeath={m_respawnStaleDeathDropped} respawnWindowOpened={m_respawnWindowOpened} respawnWindowDeadSuppressed={m_respawnWindowDeadSuppressed} respawnWindowClosed={m_respawnWindowClosed} respawnWindowStaleDrops={m_respawnWindowStaleDrops} respawnWindowCleanupFailures={m_respawnWindowCleanupFailures} respawnWindowNewDeath={m_respawnWindowNewDeath} respawnWindowActive={m_respawnWindows.Count} respawnEventBeforeResult={m_respawnEventBeforeResult} respawnExecNoResult={m_respawnExecutedWithoutResult} respawnPending={m_localRespawns.Count} respawnEpochs={m_localRespawnEpoch.Count} autoRespawnRemoved={AutoRespawnRemoved} clientLocalSimDisabled={m_clientLocalSimDisabled} clientReportRejected={m_clientReportRejected} unchanged={m_vitalsUnchanged} noAvatar={m_vitalsNoAvatar} notReady={m_notReadyDrops} suppressed={m_suppressedTotal} suppressNew={m_suppressNew} hudRefresh={m_hudRefreshes} hudFail={m_hudRefreshFailures} fails={{apply:{m_applyFailures} decode:{m_decodeFailures} suppress:{m_suppressFailures} result:{m_respawnResultSendFailures}}}";
            return "player-vitals[" + (hosting ? "host" : "client") + "]：" + role + " " + SleepStatusCounters() + " " + FeedbackStatusCounters() + " · " + (m_port != null ? m_port.Describe() : "端口未接");
        }

        private string FeedbackStatusCounters()
        {
            return $"fluEffectCaptured={m_fluEffectCaptured} fluEffectSent={m_fluEffectSent} fluEffectSendFail={m_fluEffectSendFailures} fluEffectEncodeFail={m_fluEffectEncodeFailures} fluEffectDropped={m_fluEffectDropped} fluEffectOverflow={m_fluEffectOverflow} fluEffectNoRecipients={m_fluEffectNoRecipients} fluEffectPollFail={m_effectPollFailures} fluEffectRecv={m_fluEffectRecv} fluEffectPresented={m_fluEffectPresented} fluEffectRejected={m_fluEffectRejected} fluEffectRejectedBy={FormatReasons(m_fluEffectRejectReasons)} fluEffectDuplicate={m_fluEffectDuplicate} fluEffectStale={m_fluEffectStale} fluEffectNoAvatar={m_fluEffectNoAvatar} fluEffectNonOwner={m_fluEffectNonOwner} fluEffectMalformed={m_fluEffectMalformed} fluEffectWrongDirection={m_fluEffectWrongDirection}";
        }

        private string SleepStatusCounters()
        {
            return $"sleepOverlayApplied={m_sleepOverlayApplied} sleepZzz={m_sleepZzz} sleepBlackout={m_sleepBlackout} sleepForced={m_sleepForced} sleepManualWakeDisabled={m_sleepManualWakeDisabled} sleepWakeReqSent={m_sleepWakeReqSent} sleepWakeReqSendFail={m_sleepWakeReqSendFailures} sleepWakeReqRecv={m_sleepWakeReqRecv} sleepWakeReqAccepted={m_sleepWakeReqAccepted} sleepWakeReqRejected={m_sleepWakeReqRejected} sleepWakeReqRejectedBy={FormatReasons(m_sleepWakeRejectReasons)} sleepWakeReqMalformed={m_sleepWakeReqMalformed} sleepWakeReqWrongDirection={m_sleepWakeReqWrongDirection} sleepWakeConfirmed={m_sleepWakeConfirmed} sleepTapCaptured={m_sleepTapCaptured} sleepSuppressed={m_sleepSuppressed} sleepSuppressedBy={FormatReasons(m_sleepSuppressedReasons)} sleepLegacy={m_sleepLegacy} sleepMissing={m_sleepMissing} sleepFail={m_sleepPresentationFailures} sleepEntryTapCaptured={m_sleepEntryTapCaptured} sleepEntrySent={m_sleepEntrySent} sleepEntrySendFail={m_sleepEntrySendFailures} sleepEntrySuppressed={m_sleepEntrySuppressed} sleepEntrySuppressedBy={FormatReasons(m_sleepEntrySuppressedReasons)} sleepEntryRecv={m_sleepEntryRecv} sleepEntryAccepted={m_sleepEntryAccepted} sleepEntryRejected={m_sleepEntryRejected} sleepEntryRejectedBy={FormatReasons(m_sleepEntryRejectReasons)} sleepEntryMalformed={m_sleepEntryMalformed} sleepEntryWrongDirection={m_sleepEntryWrongDirection} sleepEntryResultRecv={m_sleepEntryResultRecv} sleepEntryResultStale={m_sleepEntryResultStale} sleepEntryResultSendFail={m_sleepEntryResultSendFailures} sleepEntryObservedRejectedBy={FormatReasons(m_sleepEntryObservedRejectReasons)} sleepEntryTimeouts={m_sleepEntryTimeouts}";
        }

        // ------------------------------ 主机 / 客户端过渡 ------------------------------

        private bool IsLocalKey(PlayerKey key)
        {
            // A key is local when its client id matches a non-negative local transport id.
            return m_transport != null && m_transport.LocalClientId >= 0 && key.ClientId == m_transport.LocalClientId;
        }

        private void EnsureLocalSimulationDisabled()
        {
            if (m_port == null)
            {
                return;
            }
            // On error, nothing is recorded and the stored total keeps its previous value. On
            // success the total is stored, and only newly stopped characters are logged.
            int stopped = m_port.DisableLocalSimulation(out int total, out string error);
            if (error != null)
            {
                Problem("local-sim", string.Format("摘掉本机角色的生命 / 体征 / 睡眠 / 病程 / 火焰模拟失败：{0}（本机角色可能仍在本地模拟）", error));
                return;
            }
            m_clientLocalSimDisabled = total;
            if (stopped > 0)
            {
                Info(string.Format("已摘掉 {0} 个本机角色的生命 / 体征 / 睡眠 / 病程 / 火焰模拟（累计 {1} 个）：客户端只跟随主机下发的值", stopped, total));
            }
        }

        private void TickRemoteSuppression()
        {
            if (m_port == null)
            {
                return;
            }
            // Suppression reports how many were newly suppressed and the current total. Only the
            // total is stored, while the new ones accumulate into m_suppressNew.
            int newlySuppressed = m_port.SuppressRemoteAvatars(out int total, out string error);
            if (error != null)
            {
                m_suppressFailures++;
                Problem("suppress", string.Format("抑制远端化身的生命 / 体征模拟失败：{0} → 本端可能仍会按自己的环境伤害远端化身（计数 {1}）", error, m_suppressFailures));
                return;
            }
            m_suppressedTotal = total;
            if (newlySuppressed > 0)
            {
                m_suppressNew += newlySuppressed;
                Info(string.Format("已抑制 {0} 个远端化身的生命 / 体征 / 睡眠模拟（当前 {1} 个）：客户端不再模拟它们的伤害 / 饥饿 / 窒息", newlySuppressed, total));
            }
        }

        private void TryEnableLocalSimulation(string why)
        {
            if (m_port == null)
            {
                return;
            }
            // Nothing is restored when local simulation was never recorded as disabled.
            if (m_clientLocalSimDisabled == 0)
            {
                return;
            }
            if (!m_port.EnableLocalSimulation(out string error))
            {
                // A failed restore schedules the next attempt 250 ms later on TickCount64, which
                // Tick checks before calling again.
                m_nextLocalSimRestoreRetryMs = Environment.TickCount64 + 250;
                Problem("local-sim-enable", string.Format("恢复本机角色的生命 / 体征模拟失败（{0}）：{1}", why, error ?? "端口没有给原因"));
                return;
            }
            if (m_clientLocalSimDisabled > 0)
            {
                Info(string.Format("已恢复本机角色的生命 / 体征 / 睡眠 / 病程 / 火焰模拟（{0}）", why));
            }
            m_clientLocalSimDisabled = 0;
            m_nextLocalSimRestoreRetryMs = 0;
            // After a restore, m_worldReady is lowered so that reconnecting to a host runs
            // OnClientWorldReady again and disables simulation once more.
            m_worldReady = false;
        }

        private void BeginHosting()
        {
            // Becoming host wipes every client-side and host-side table and sequence, including
            // the report and event sequences, so clients accept the new host's numbering from its
            // first message.
            m_clients.Clear();
            m_hostCharacters.Clear();
            m_clientCharacters.Clear();
            m_pendingEvents.Clear();
            m_pendingEffects.Clear();
            m_effectBatch.Clear();
            m_senderEffectSequences.Clear();
            m_effectSequence = 0;
            ResetLocalRespawns("关闭主持的房间");
            m_respawnGate.Clear();
            m_sleepGate.Clear();
            m_sleepRequestGate.Clear();
            m_sleepEntryHandled.Clear();
            m_sleepEntryPendingSequence = 0;
            m_sleepEntryPendingAtMs = 0;
            m_sleepKeys.Clear();
            m_terminalDeathHandled.Clear();
            m_senderSequences.Clear();
            m_senderEventSequences.Clear();
            m_observerSendCounts.Clear();
            m_reportSequence = 0;
            m_eventSequence = 0;
            m_lastReportSentMs = 0;
            m_lastReportAttemptMs = 0;
            m_forceSend = true;
            // The host simulates its own characters, so local simulation is re-enabled and the
            // disabled count reset without checking the result.
            m_port?.EnableLocalSimulation(out _);
            m_clientLocalSimDisabled = 0;
            Info("开始主持房间：主机接管每个角色的生命 / 体征模拟与下发（本机角色模拟已恢复），客户端上报一律拒绝");
        }

        private void EndHosting(bool connected)
        {
            // Ending hosting clears host records and request state. Client-side applied state and
            // respawn tables are not touched here, and the outgoing sequences are not reset.
            m_clients.Clear();
            m_hostCharacters.Clear();
            m_pendingEvents.Clear();
            m_respawnGate.Clear();
            m_sleepGate.Clear();
            m_sleepRequestGate.Clear();
            m_sleepEntryHandled.Clear();
            m_sleepEntryPendingSequence = 0;
            m_sleepEntryPendingAtMs = 0;
            m_sleepKeys.Clear();
            m_terminalDeathHandled.Clear();
            m_senderSequences.Clear();
            m_senderEventSequences.Clear();
            m_observerSendCounts.Clear();
            m_forceSend = false;
            Info("房间已关闭：主机权威状态表已清空" + (connected ? "" : "（通道未连接）"));
        }

        private void OnConnectionEstablished(bool hosting)
        {
            // A new channel clears both sides' records and all request state, and forces the first
            // report. As host, m_clients is emptied too, so only clients that join afterwards are
            // served.
            m_clientCharacters.Clear();
            m_hostCharacters.Clear();
            m_pendingEvents.Clear();
            ResetLocalRespawns("通道重新建立");
            m_respawnGate.Clear();
            m_sleepGate.Clear();
            m_sleepRequestGate.Clear();
            m_sleepEntryHandled.Clear();
            m_sleepEntryPendingSequence = 0;
            m_sleepEntryPendingAtMs = 0;
            m_sleepKeys.Clear();
            m_terminalDeathHandled.Clear();
            m_senderSequences.Clear();
            m_senderEventSequences.Clear();
            m_observerSendCounts.Clear();
            m_forceSend = true;
            m_lastReportAttemptMs = 0;
            m_lastReportSentMs = 0;
            if (hosting)
            {
                m_clients.Clear();
                Info("通道已就绪（主机）：等待玩家端加入；加入时立刻重发当前权威状态");
            }
            else
            {
                Info("已连上主机：客户端清空接收状态；等世界就绪后应用主机下发的状态（本机角色不再上报）");
            }
        }

        private void OnConnectionLost(bool hosting)
        {
            // A lost channel clears the same state and lowers world-ready. A client then hands its
            // characters back to local simulation.
            m_clientCharacters.Clear();
            m_hostCharacters.Clear();
            m_pendingEvents.Clear();
            ResetLocalRespawns("与主机断开");
            m_respawnGate.Clear();
            m_sleepGate.Clear();
            m_sleepRequestGate.Clear();
            m_sleepEntryHandled.Clear();
            m_sleepEntryPendingSequence = 0;
            m_sleepEntryPendingAtMs = 0;
            m_sleepKeys.Clear();
            m_terminalDeathHandled.Clear();
            m_senderSequences.Clear();
            m_senderEventSequences.Clear();
            m_observerSendCounts.Clear();
            m_worldReady = false;
            m_forceSend = false;
            m_lastSuppressMs = 0;
            if (!hosting)
            {
                TryEnableLocalSimulation("与主机断开");
            }
            Info("通道断开：本端状态表已清空" + (hosting ? "（主机侧等待玩家端重连）" : "（本机角色恢复本地模拟，等待重连）"));
        }

        private void OnClientWorldReady()
        {
            // Entering a world resets everything tied to the previous world before the handlers
            // may apply state. Simulation is disabled at once instead of waiting for the 500 ms
            // check.
            m_worldReady = true;
            m_clientCharacters.Clear();
            ResetLocalRespawns("进入新世界");
            m_respawnGate.Clear();
            m_sleepGate.Clear();
            m_sleepRequestGate.Clear();
            m_sleepEntryHandled.Clear();
            m_sleepEntryPendingSequence = 0;
            m_sleepEntryPendingAtMs = 0;
            m_sleepKeys.Clear();
            m_terminalDeathHandled.Clear();
            m_senderSequences.Clear();
            m_senderEventSequences.Clear();
            m_lastSuppressMs = 0;
            EnsureLocalSimulationDisabled();
            Info("客户端世界已就绪：开始应用主机下发的生命 / 体征状态（重连时主机会重发当前状态，1 Hz 心跳补齐漏包）");
        }

        // ------------------------------ 传输事件 / 主机记录 ------------------------------

        private void OnClientJoined(int clientId, string name, string identity, bool rejoin)
        {
            if (!m_attached)
            {
                return;
            }
            // A joining id is registered, any stale state under the same id from an earlier
            // session is dropped, and a forced report sends it the current state at once.
            m_clients.Add(clientId);
            DropClientState(clientId);
            m_forceSend = true;
            Info(string.Format("玩家端 clientId={0}（{1}）加入{2}：立刻重发当前权威状态（主机模拟它的角色）",
                clientId, name ?? "无名字", rejoin ? "（重连）" : ""));
        }

        private void OnClientLeft(int clientId, string reason)
        {
            if (!m_attached)
            {
                return;
            }
            m_clients.Remove(clientId);
            // Effects whose key belongs to the leaving client are removed from the queue and
            // counted as having no recipients.
            int droppedEffects = m_pendingEffects.RemoveAll(evt => evt.Key.ClientId == clientId);
            if (droppedEffects > 0)
            {
                m_fluEffectNoRecipients += droppedEffects;
                Problem("effects-client-left", string.Format(
                    "玩家端 clientId={0} 离开 → 丢弃 {1} 条发给它的待发表情事件（不再广播给别的端）",
                    clientId, droppedEffects));
            }
            DropClientState(clientId);
            Info(string.Format("玩家端 clientId={0} 离开（{1}）：它的角色状态（含死亡标记）已随化身一起从主机权威表里移除（现有 ClientLeft 行为 = 立即摘化身，没有断线宽限期；重连按新加入处理）",
                clientId, reason));
        }

        /// <summary>移除该玩家端的全部角色状态与序列 / 节拍记录。</summary>
        private void DropClientState(int clientId)
        {
            // Keys are collected before removal because the dictionary cannot change during
            // enumeration. The client is removed both as an observer and as an observed party in
            // the throttle counters.
            var removing = new List<PlayerKey>();
            foreach (var key in m_hostCharacters.Keys)
            {
                if (key.ClientId == clientId)
                {
                    removing.Add(key);
                }
            }
            for (int i = 0; i < removing.Count; i++)
            {
                m_hostCharacters.Remove(removing[i]);
            }
            m_senderSequences.Remove(clientId);
            m_senderEventSequences.Remove(clientId);
            m_observerSendCounts.Remove(clientId);
            DropObservedSendCounts(clientId);
        }

        // ------------------------------ 工具 ------------------------------

        private void CollectClients()
        {
            // Ids of 0 or below are skipped, and sorting gives a stable send order across ticks.
            m_clientList.Clear();
            foreach (int value in m_clients)
            {
                if (value <= 0)
                {
                    continue;
                }
                m_clientList.Add(value);
            }
            m_clientList.Sort();
        }

        /// <summary>取 / 建主机角色记录（边沿检测 + 重发缓存）。</summary>
        private HostCharacterState GetOrCreateHostCharacter(PlayerKey key)
        {
            if (m_hostCharacters.TryGetValue(key, out var state))
            {
                return state;
            }
            state = new HostCharacterState();
            m_hostCharacters[key] = state;
            return state;
        }

        private ClientKeyState GetOrCreateClientCharacter(PlayerKey key)
        {
            if (m_clientCharacters.TryGetValue(key, out var state))
            {
                return state;
            }
            state = new ClientKeyState();
            m_clientCharacters[key] = state;
            return state;
        }

        /// <summary>
        /// Revisions and sequences skip 0, which means "nothing yet". For example, 7 becomes 8 and
        /// uint.MaxValue wraps to 1.
        /// </summary>
        private static uint NextRevision(uint current)
        {
            // 0 是 "还没应用"，回绕时仍然返回 ≥ 1。
            return current == uint.MaxValue ? 1u : current + 1u;
        }

        private long NowMs()
        {
            // The constructor clock's seconds are scaled to whole milliseconds by truncation.
            return (long)(m_now() * 1000.0);
        }

        private static void Bump(Dictionary<string, long> counters, string key)
        {
            // Empty or null reasons are counted under "unknown" so they still show in the status
            // line.
            string name = string.IsNullOrEmpty(key) ? "unknown" : key;
            counters.TryGetValue(name, out long value);
            counters[name] = value + 1;
        }

        private static string FormatReasons(Dictionary<string, long> counters)
        {
            // Keys are sorted ordinally for stable output. For example, counts cooldown=2 and
            // not-dead=1 print as {cooldown:2,not-dead:1}, and an empty or null table prints {}.
            if (counters == null || counters.Count == 0)
            {
                return "{}";
            }
            var keys = new List<string>(counters.Count);
            foreach (var key in counters.Keys)
            {
                keys.Add(key);
            }
            keys.Sort(StringComparer.Ordinal);
            var builder = new System.Text.StringBuilder();
            builder.Append('{');
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(',');
                }
                builder.Append(keys[i]).Append(':').Append(counters[keys[i]]);
            }
            builder.Append('}');
            return builder.ToString();
        }

        private void LogSummaryIfDue(long nowMs)
        {
            // The summary log is throttled by the tick-derived clock, at most one every
            // SummaryLogMs.
            if (nowMs - m_lastSummaryMs < SummaryLogMs)
            {
                return;
            }
            m_lastSummaryMs = nowMs;
            Info(StatusLine());
        }

        private void Info(string message)
        {
            // Without a context, log calls are silently dropped. This covers use before Attach.
            m_context?.Diagnostics.Info(ModuleIdText, message);
        }

        private void Error(string message)
        {
            m_context?.Diagnostics.Error(ModuleIdText, message, null);
        }

        private void LogInfo(string message)
        {
            m_context?.Diagnostics.Info(ModuleIdText, message);
        }

        private void LogOnce(string key, string message)
        {
            // Only the first call for a key logs. Later calls return until Detach clears the set.
            if (!m_reportedOnce.Add(key))
            {
                return;
            }
            Info(message);
        }

        /// <summary>
        /// Each key is throttled to one warning per ProblemLogMs. For example, a first warning at
        /// 5000 ms is logged, one at 9000 ms is dropped, and one at 15000 ms is logged. Keys that
        /// include a player key throttle each player separately.
        /// </summary>
        private void Problem(string key, string message)
        {
            long nowMs = (long)(m_now() * 1000.0);
            if (m_lastProblemMs.TryGetValue(key, out long lastMs) && nowMs - lastMs < ProblemLogMs)
            {
                return;
            }
            m_lastProblemMs[key] = nowMs;
            m_context?.Diagnostics.Warn(ModuleIdText, message);
        }

        /// <summary>
        /// Client-side progress of one respawn: from death, through approval and engine execution,
        /// to the replay into the new entity. Entries are removed once the replay completes.
        /// </summary>
        private sealed class LocalRespawnState
        {
            public PlayerKey Key;
            public uint DeathRevision; // 本次死亡的权威 revision
            public uint RespawnRevision; // 主机裁决复活的 revision（0 = 复活事件未到）
            public bool HasPosition; // 落点
            public global::Engine.Vector3 Position;
            public long AcceptedAtMs; // 主机批准复活的时间（0 = 未批准）
            public bool Executed; // 已执行引擎复活流程
            /// <summary>
            /// Set once the port confirmed the replay, either Applied or NoPending. The entry is
            /// removed right after.
            /// </summary>
            public bool ReplayApplied;
            /// <summary>
            /// WaitingSinceMs keeps the first frame the port reported Waiting. WaitFrames counts
            /// every such frame and is used only to log the first wait and the total.
            /// </summary>
            public long WaitingSinceMs;
            public long WaitFrames;

            public LocalRespawnState()
            { }
        }

        /// <summary>主机权威记录：每个角色的最近状态。</summary>
        private sealed class HostCharacterState
        {
            /// <summary>
            /// Set by the first health sample seen in edge polling. Until then the next sample only
            /// sets the baseline instead of producing an edge.
            /// </summary>
            public bool HasSample;

            /// <summary>最近一次轮询到的死亡状态（复活批准后由主机清除）。</summary>
            public bool Dead;

            public int Token; // 上次抓到的 entity token
            public uint Revision; // 内容 revision（只增不减）
            /// <summary>
            /// False forces the next report to treat the key as first sent, bumping its revision
            /// and marking it urgent. Edges and accepted requests clear it for exactly that reason.
            /// </summary>
            public bool HasSent;
            public PlayerVitalsSnapshot LastSent; // 最近一次下发的权威状态（重发 / 心跳用）
            public long DeathAtMs; // 死亡边沿时间（复活守卫用）
            public long LastRequestAtMs; // 最近一次接受复活请求的时间（请求间隔用）
            public long LastWakeRequestAtMs; // 最近一次接受唤醒请求的时间
            public double LastWakeRequestStartTime; // 最近一次接受唤醒请求对应的睡眠开始时间
            /// <summary>
            /// Remembers whether the last captured state was forced sleep, so the forced-sleep
            /// counter rises only on entry.
            /// </summary>
            public bool WasForcedSleep;

            public HostCharacterState()
            {
            }
        }

        /// <summary>客户端每个玩家键已应用的状态（去重 + 死亡状态）。</summary>
        private sealed class ClientKeyState
        {
            /// <summary>
            /// LastRevision of 0 means nothing has been applied, and every revision passes the
            /// stale and unchanged checks. ReapplyAuthoritativeVitals sets it back to 0 to accept
            /// the next report after a respawn.
            /// </summary>
            public uint LastRevision;
            public bool HasApplied;
            public PlayerVitalsSnapshot LastApplied;

            /// <summary>最近一次已应用的死亡 / 复活事件 revision（只用来去重重发的同一 / 更旧的事件）。</summary>
            public uint LastEventRevision;

            public ClientKeyState()
            { }
        }
    }
}
