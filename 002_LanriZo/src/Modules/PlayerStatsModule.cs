/*
 * Synchronizes per-player statistics and host-decided achievements between a host and its clients
 * using chunked snapshot and delta messages. Each tick takes one of two paths. The host path polls
 * the host's own stats, tracks clients by identity and record key, stores their reports in records
 * and broadcasts changes as revisioned deltas. The client path applies the host's restore snapshot
 * for this player once, then reports local stats on a throttle with a heartbeat. Incoming messages
 * are direction-checked and reassembled by generation and chunk index. Attach must find four ports
 * before anything runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using PlayerStatsSnapshot = LanriZo.Protocol.PlayerStatsSnapshot;

namespace LanriZo.Modules
{
    /// <summary>
    /// 玩家统计 / 成就同步模块（新模块，不改 Sources/ 文件）。
    ///
    /// ===================== 设计（统计是「app 真相」，绝不猜）=====================
    ///
    /// 统计（burned blocks、distance walked、最高血量、……）住在 Survivalcraft 的
    /// <c>PlayerData.PlayerStats</c>，**由每端自己的本地行为计算**（挖方块、走路、……）。
    /// 所以：
    ///   - **玩家端**：计算**自己角色的真实统计**（取本机 <c>PlayerSlot0/1</c> 自己的
    ///     PlayerData，绝不取带着主机统计进来的 ActiveSession），定期打包 <see cref="LanriZo.Protocol.PlayerStatsSnapshot"/>
    ///     上报主机（首帧定期重试，之后按节流 + 心跳）。绝不把主机值当自己的。
    ///   - **主机端**：收玩家端上报 → 按**稳定身份**（peer 身份 = UserId）绑定到联机角色
    ///     **记录**（不按临时 PlayerIndex）→ 存储每个身份的统计（和成就）→ 转发给其它端
    ///     并把增量变化写进**角色记录**；主机自己的统计则主机自己抓。
    /// 绑定规则（和 ServerPlayerStore 的「角色记录」语义一致）：身份优先；无身份 /
    /// 装配不出角色记录键时退化为名字绑定，退化原因走结构化日志，绝不静默猜。
    ///
    /// ===================== 跨版本降级（必须）=====================
    /// • 统计是**带类型标签的字符串属性集合**（PlayerStatSet），不是固定 protobuf
    ///   字段：主机发**它自己引擎版本才认识的全部统计**给旧客户端，客户端**只应用
    ///   它自己引擎认识的标签、跳过未知的并计数**（绝不显示 0），绝不因此破坏别的
    ///   统计显示；客户端发的的报按身份原样存储到 PlayerData，只把本机认识的标签
    ///   写回本机 PlayerStats。
    /// • 旧客户端 / 装 SAPI 内核之前的主机：对端没有本模块 → 消息注册表没收到它
    ///   解码 → 它完全不受影响（新增消息类型不会发给没装包的端）。
    ///
    /// ===================== 成就 =====================
    /// • 成就判定**只发生在主机**（录像 / 安全链的判据是确定性主机处理）：玩家端
    ///   **绝不**本地解锁——本地解锁会被下一份主机快照冲掉，属于「失败但报成功」。
    ///   主机对每个身份的统计用 <see cref="AchievementCatalog"/> 重新评估；新解锁者
    ///   写进该身份的账本 → 落盘（含录像 / 安全链）→ 经增量转发各端（UTC 时间戳）。
    /// • 主机本机的成就就是广播给所有端（包括主机自己）——不存在「第二个权威来源」。
    ///
    /// ===================== 加入 / 重连 / 离开 =====================
    /// • 加入：主机发该身份**最后一份记录统计**（角色记录里的那份）；没有就发空快照。
    /// • 重连：同一身份的 clientId 变了 → 主机把最后一份统计重发给新端（等效恢复），
    ///   全端集结下次增量仍只转发真实变化。
    /// • 离开：主机把该身份的统计 / 账本落盘后停止跟踪（不删记录，方便重连；
    ///   绝不静默删除）。
    ///
    /// ===================== 错误策略 =====================
    /// failfast（编码失败 0 发送） / reject（幂等重复拒绝、通道背压、统计项超重） /
    /// degrade（engine_unavailable、identity_unavailable、record_change_failed，
    /// 整次快照原子拒绝不写记录） / rate_limit（上报节流、心跳、重试周期）。
    ///
    /// ===================== 日志 =====================
    /// 同类型降级 10 秒内合并；身份退化原因和跨端同身份冲突必须警告一次，绝不静默。
    /// </summary>
    public sealed class PlayerStatsModule : IMultiplayerModule, IZalneRexMessageModule, ISyncedPlayerStatsView
    {
        /// <summary>
        /// Passed to the descriptor and used as the registry owner in Register and Detach, so every
        /// handler this module installs can be removed together.
        /// </summary>
        public const string ModuleIdText = "player-stats";

        /// <summary>
        /// Interval between StatusLine dumps from Tick, compared against milliseconds derived from
        /// tick time; with m_lastSummaryMs starting at 0, the first dump comes on the first tick at
        /// or after 10 s.
        /// </summary>
        private const int SummaryLogMs = 10000;
        /// <summary>同类异常 10 秒内合并日志。</summary>
        private const int ProblemLogMs = 10000;
        /// <summary>主机按节流抓自己的统计。</summary>
        private const int HostPollIntervalMs = 1000;
        /// <summary>客户端周期检查：连接 / 身份恢复 / 自己的变化。</summary>
        private const int ClientReconcileIntervalMs = 500;
        /// <summary>客户端统计上报节流（变化了才发，而且最频繁 1/s）。</summary>
        private const int ClientReportIntervalMs = 1000;
        /// <summary>客户端统计上报心跳：即便没变也定期发（主机重启后恢复用）。</summary>
        private const int ClientReportHeartbeatMs = 10000;
        /// <summary>
        /// 恢复快照没到之后多久发结构化警告（每次会话只报一次）。
        /// </summary>
        private const int SelfRestorePendingLogMs = 10000;
        /// <summary>UI 展示的玩家数量上限（顺手防御超大统计载荷）。</summary>
        private const int MaxDisplayPlayers = 8;
        /// <summary>报告里每个玩家展示的统计项上限。</summary>
        private const int MaxReportStats = 40;
        /// <summary>报告里每个玩家展示的成就上限。</summary>
        private const int MaxReportAchievements = 32;

        /// <summary>
        /// Host-side tracking entry for one connected player, keyed in m_hostPeers by clientId. An
        /// entry with ClientId 0 is the host's own: SnapshotPlayers marks it host and
        /// CollectClientRecipients skips it. LastSent is the baseline ChangedFrom diffs against, so
        /// it advances only after a send call reports success, while DisplayStats follows every
        /// capture or report whatever the send outcome.
        /// </summary>
        private sealed class HostPeerState
        {
            public int ClientId;
            public string Identity = string.Empty;      // 规范稳定身份（= record key）
            public string Name = string.Empty;          // 最近一次观测到的显示名（仅显示）
            public string RecordKey = string.Empty;     // 角色记录键（user:…）
            /// <summary>
            /// Chooses between a full snapshot and a delta in TickHost, and between resending
            /// LastSent and building a join snapshot in OnClientJoined; TickHost clears it after a
            /// failed delta so the next poll sends everything again.
            /// </summary>
            public bool SentSnapshot;
            public PlayerStatSet LastSent;              // 最后一份下发（转发）的统计
            public PlayerStatSet DisplayStats;          // UI 显示用（= 权威统计的副本）
            public PlayerStatSet RecordStats;           // 角色记录里读到的统计
            public readonly AchievementLedger Achievements = new AchievementLedger();
            /// <summary>
            /// Overwritten from ++m_generationCounter before every encode, so each snapshot or
            /// delta send carries a fresh batch number that receivers use to tell reassembly
            /// batches apart.
            /// </summary>
            public uint Generation;                     // 下一份下发快照用的分片批次号
        }

        /// <summary>客户端本地视图。权威统计；只读展示，不写回世界。</summary>
        private sealed class ClientViewState
        {
            /// <summary>
            /// Key in m_clientViews; CompleteSnapshot replaces the whole object for an identity,
            /// while OnDelta updates an existing one in place.
            /// </summary>
            public string Identity = string.Empty;
            public string Name = string.Empty;
            /// <summary>
            /// True when the message that created the view carried ClientId 0; SnapshotPlayers
            /// sorts on it and BuildReport tags on it.
            /// </summary>
            public bool IsHost;
            public PlayerStatSet Stats = new PlayerStatSet();
            public readonly AchievementLedger Achievements = new AchievementLedger();
        }

        /// <summary>
        /// Client-side reassembly buffer for one identity's snapshot. Received is indexed by chunk
        /// index and the batch completes when ReceivedCount reaches ChunkCount, e.g. three chunks
        /// arriving as 0, 2, 1 complete on the third; each chunk's stats and achievements are
        /// merged in as it arrives.
        /// </summary>
        private sealed class PendingSnapshot
        {
            public uint Generation;
            public uint ChunkCount;
            public bool[] Received;
            public int ReceivedCount;
            public bool IsHost;
            public string Name = string.Empty;
            public readonly PlayerStatSet Stats = new PlayerStatSet();
            public readonly AchievementLedger Achievements = new AchievementLedger();
        }

        /// <summary>
        /// Host-side counterpart of PendingSnapshot for one client's report, keyed by sender
        /// clientId; it holds no achievements because HandleClientReport refuses any report that
        /// has them.
        /// </summary>
        private sealed class PendingReport
        {
            public uint Generation;
            public uint ChunkCount;
            public bool[] Received;
            public int ReceivedCount;
            public readonly PlayerStatSet Stats = new PlayerStatSet();
        }

        /// <summary>加入时角色记录读取失败、等待下个轮询重试的加入事件。</summary>
        private sealed class PendingJoin
        {
            /// <summary>
            /// RetryPendingJoins replays Name and the trimmed identity claim into OnClientJoined;
            /// an empty Identity means the record key is rebuilt from the name again.
            /// </summary>
            public string Name = string.Empty;
            public string Identity = string.Empty;
        }

        private readonly ModuleDescriptor m_descriptor;
        // 注意：m_port **不是** readonly——Attach 用上下文里注册的统计引擎端口覆盖它
        // （context.TryGetPort + null 检查），组合根忘了注册时模块不启用。
        private IPlayerStatsPort m_port;
        /// <summary>
        /// Clock read as seconds: EvaluateAchievements floors it into unlock UTC seconds and
        /// Problem multiplies it by 1000 for log throttling, independently of the tick time that
        /// Tick uses.
        /// </summary>
        private readonly Func<double> m_now;
        private IModuleContext m_context;
        private ITransportPort m_transport;
        /// <summary>
        /// Its IsHosting flag is read on every tick and in every handler to choose the host or
        /// client path, so a role change takes effect on the next call.
        /// </summary>
        private ITransportControlPort m_control;
        private IMessageRegistryPort m_messages;
        /// <summary>
        /// Set only once Attach has found all four ports and hooked events; Tick, the join and
        /// leave handlers and both message handlers return early while it is false, and Detach
        /// clears it.
        /// </summary>
        private bool m_attached;

        /// <summary>主机发布的增量 revision（单调，重启主机后新局从 1 起）。</summary>
        private ulong m_revision;
        /// <summary>快照 / 增量编码共用的批次号计数器。</summary>
        private uint m_generationCounter;
        /// <summary>
        /// Starts at 0 and is set back to 0 when hosting starts, so the host polls on the first
        /// tick at least HostPollIntervalMs past it.
        /// </summary>
        private long m_lastHostPollMs;
        /// <summary>
        /// Previous tick's hosting flag; Tick compares it with the current one to detect a room
        /// opening (reset revision and batch counter) or closing (flush all peers).
        /// </summary>
        private bool m_wasHosting;

        /// <summary>
        /// GetOrCreateHostPeer refuses to add an entry whose record key another clientId already
        /// holds, so a record is not written from two connections at once through that path.
        /// </summary>
        private readonly Dictionary<int, HostPeerState> m_hostPeers = new Dictionary<int, HostPeerState>();
        /// <summary>
        /// Last log time in milliseconds per Problem key; keys usually embed a clientId or record
        /// key so each player's failures are throttled separately.
        /// </summary>
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>尚未收齐的上报分片（key = 发送者 clientId）。</summary>
        private readonly Dictionary<int, PendingReport> m_pendingReports = new Dictionary<int, PendingReport>();
        /// <summary>
        /// 加入时角色记录读取失败的端（key = clientId）：本次加入先不建立统计跟踪，
        /// 主机每个轮询按记下的名字 / 身份重试一次加入处理；离开时清除。
        /// </summary>
        private readonly Dictionary<int, PendingJoin> m_pendingJoins = new Dictionary<int, PendingJoin>();

        // ---- 客户端会话状态 ----
        private readonly Dictionary<string, ClientViewState> m_clientViews = new Dictionary<string, ClientViewState>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the snapshot's identity so chunks for different players reassemble
        /// independently; ResetClientSession clears it.
        /// </summary>
        private readonly Dictionary<string, PendingSnapshot> m_pendingSnapshots = new Dictionary<string, PendingSnapshot>(StringComparer.Ordinal);
        private PlayerStatSet m_desiredSelf;            // 主机记录里**本机身份**的统计（恢复基线）
        private bool m_selfRestoreReceived;             // 收到过本机身份的快照 / 增量
        private bool m_selfRestored;                    // 已应用本机身份的记录（此后本机说了算）
        private PlayerStatSet m_lastReportedSelf;       // 最后一次成功上报给主机的本机统计
        /// <summary>
        /// Time of the last successful capture in ReportSelf, limiting captures to one per
        /// ClientReportIntervalMs; zeroed after a restore so the next reconcile reports at once.
        /// </summary>
        private long m_lastReportMs;
        /// <summary>
        /// Time the last report was actually sent, which drives the heartbeat; also zeroed after a
        /// restore and on session reset.
        /// </summary>
        private long m_lastReportSentMs;
        /// <summary>第一次需要恢复却还没收到快照的时间起点（用来节流延迟告警）。</summary>
        private long m_selfRestoreWaitSinceMs;
        /// <summary>是否已经就「恢复快照迟迟没到」发过一次结构化警告。</summary>
        private bool m_selfRestorePendingLogged;
        private ulong m_lastRevision;                   // 已应用的最大增量 revision（旧增量丢弃）
        /// <summary>
        /// True while the transport was last seen connected; TrackClientSession uses its
        /// false-to-true edge to decide whether to reset the session.
        /// </summary>
        private bool m_clientWasConnected;
        /// <summary>
        /// Set when TickClient sees a disconnect, forcing a reset on the next connection even if
        /// host identity and clientId look unchanged.
        /// </summary>
        private bool m_sessionStale;
        /// <summary>
        /// Throttles TickClient's reconcile work to one pass per ClientReconcileIntervalMs;
        /// ResetClientSession leaves it alone.
        /// </summary>
        private long m_lastReconcileMs;

        /// <summary>上一次观测到的本端通道编号 / 主机身份（变化 → 重置会话）。</summary>
        private int m_lastLocalClientId = -1;
        /// <summary>
        /// Empty means no host identity has been seen yet, which TrackClientSession does not count
        /// as a change.
        /// </summary>
        private string m_lastHostIdentity = string.Empty;
        private readonly HashSet<string> m_unknownSelfNames = new HashSet<string>(StringComparer.Ordinal);   // 本机引擎不认识的记录统计名（只警告一次）

        // ---- 计数器 ----
        private long m_statsSent;                       // 发出的统计项数
        private long m_statsRecv;                       // 收到的统计项数
        private long m_statsApplied;                    // 应用到本机 PlayerStats 的项数
        private long m_statsRejected;                   // 整条消息额度 / 身份 / 结构拒绝
        private long m_statsSkipped;                    // 未知标签 / 身份 / 过期跳过
        private long m_statsMalformed;                  // 畸形统计文本
        /// <summary>
        /// Every counter in this block is only ever incremented and printed by StatusLine; neither
        /// Detach nor ResetClientSession resets them, so they accumulate across sessions.
        /// </summary>
        private long m_statsSendFailures;
        private long m_statsNoRecipients;
        private long m_statsApplyFailures;
        private long m_statsCaptureFailures;
        private long m_statsMessagesSent;               // 统计消息（块）总数
        private long m_statsMessagesRecv;

        private long m_achvSent;                        // 发出的成就条目数
        private long m_achvRecv;                        // 收到的成就条目数
        private long m_achvApplied;                     // 新解锁条数
        private long m_achvUnknown;                     // 未知成就 ID（跨版本，透传）
        private long m_achvMalformed;                   // 结构畸形成就
        private long m_achvEvaluateSkipped;             // 主机判定时「统计值无法解析」跳过条数
        private long m_achvRecordRejected;              // 角色记录里的成就条目被拒收

        private long m_encodeFailures;
        private long m_decodeFailures;
        private long m_staleDeltas;
        private long m_duplicateChunks;
        private long m_hostPolls;
        private long m_hostChanges;
        private long m_hostCaptureFailures;
        private long m_recordLoads;
        private long m_recordMissing;
        private long m_recordLoadFailures;
        private long m_recordStores;
        private long m_recordStoreFailures;
        private long m_identityDegraded;
        private long m_identityChanges;
        private long m_duplicateIdentities;
        private long m_snapshotsSent;
        private long m_deltasSent;
        private long m_snapshotsApplied;
        private long m_deltasApplied;
        private long m_statsApplyRuns;

        private long m_reportsSent;                     // 客户端发出的上报完整包数
        private long m_reportChunks;                    // 上报块数
        private long m_reportSendFailures;
        private long m_reportsSkipped;                  // 没变且没到心跳 → 没发
        private long m_reportsRecv;                     // 主机收到并接受的上报包
        private long m_reportChunksRecv;
        private long m_reportsApplied;                  // 主机解码上报并写进角色记录
        private long m_reportRejected;                  // 身份不匹配 / 错误来源 / 额度拒绝
        private long m_reportMalformed;
        private long m_reportIdentityMismatch;
        private long m_reportSenderUnknown;             // 发送端没有经过验证的身份
        private long m_reportUnchanged;                 // 解码出来和已记录的完全一样
        private long m_selfEchoStatsSkipped;            // 恢复后收到的本机身份增量：计数、不进基线
        private long m_reportIdentityMissing;
        private long m_selfSnapshotDuplicates;
        private long m_ownershipFailures;
        /// <summary>
        /// Counts Problem calls whose warning was swallowed by the per-key 10-second throttle.
        /// </summary>
        private long m_suppressedProblems;
        /// <summary>
        /// Millisecond tick time of the last StatusLine dump in Tick.
        /// </summary>
        private long m_lastSummaryMs;

        /// <summary>
        /// Both arguments are required. The port given here stays in use only until Attach, which
        /// overwrites m_port with the port registered in the module context.
        /// </summary>
        public PlayerStatsModule(IPlayerStatsPort port, Func<double> now)
        {
            m_port = port ?? throw new ArgumentNullException("port");
            m_now = now ?? throw new ArgumentNullException("now");
            m_descriptor = new ModuleDescriptor(ModuleIdText, "玩家统计 / 成就同步（各端统计自己的 + 主机存储 / 判定成就）");
            m_descriptor.RequiresCapabilities = new[] { "transport" };
            m_descriptor.ProvidesCapabilities = new[] { "player.stats" };
            m_descriptor.HotPluggable = true;
        }

        public ModuleDescriptor Descriptor { get { return m_descriptor; } }
        public string ModuleId { get { return ModuleIdText; } }

        /// <summary>
        /// Looks up ports in a fixed order and stops at the first missing one, logging an error and
        /// leaving m_attached false so every later entry point stays inert. Events and message
        /// handlers are hooked only after all four ports are found, so a partial attach receives no
        /// joins, leaves or messages.
        /// </summary>
        public void Attach(IModuleContext context)
        {
            m_context = context;
            if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
            {
                Error("没有拿到传输端口（transport 能力缺失）→ 玩家统计 / 成就同步不启用");
                return;
            }

            if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control == null)
            {
                Error("没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，统计 / 成就同步不启用（不猜方向）");
                return;
            }

            if (!context.TryGetPort<IPlayerStatsPort>(out m_port) || m_port == null)
            {
                Error("没有拿到统计引擎端口（IPlayerStatsPort）→ 统计 / 成就同步不启用（组合根必须注册 PlayerStatsStore；不拿本机 PlayerData 猜）");
                return;
            }

            if (!context.TryGetPort<IMessageRegistryPort>(out m_messages) || m_messages == null)
            {
                Error("没有拿到消息注册表（IMessageRegistryPort）→ 收不到统计快照 / 增量");
                return;
            }

            m_transport.ClientJoined += OnClientJoined;
            m_transport.ClientLeft += OnClientLeft;
            m_messages.Registry.RegisterModule(this);
            m_attached = true;
            Info("玩家统计 / 成就同步就绪：主机 = 按身份存储客户端上报的统计 + 自己的统计变化增量 + 角色记录落盘；客户端 = 先把下载世界的主机统计从本机槽位分离，再只应用**本机身份**的恢复快照，之后把本机统计上报给主机（每 " + ClientReconcileIntervalMs + " ms 检查）");
        }

        public void Register(MessageRegistry registry)
        {
            if (registry == null) { throw new ArgumentNullException("registry"); }
            // Removing this owner's handlers first makes a repeated Register replace the earlier
            // registration instead of duplicating it.
            registry.UnregisterOwner(ModuleId);
            // Snapshots are registered under id 91 and deltas under 92, both owned by this module
            // id so UnregisterOwner removes them together.
            registry.Register(91, PlayerStatsSnapshot.Parser,
                new DelegateMessageHandler<PlayerStatsSnapshot>(OnSnapshot), ModuleId);
            registry.Register(92, PlayerStatsDelta.Parser,
                new DelegateMessageHandler<PlayerStatsDelta>(OnDelta), ModuleId);
        }

        /// <summary>
        /// Captures the status line before any state is cleared so the final log reflects the live
        /// counts. Unhooking and unregistering swallow exceptions so a failing transport or
        /// registry cannot stop the flush and cleanup that follow.
        /// </summary>
        public void Detach(ModuleDetachReason reason)
        {
            string summary = Summary();
            if (m_transport != null)
            {
                try { m_transport.ClientJoined -= OnClientJoined; } catch (Exception) { }
                try { m_transport.ClientLeft -= OnClientLeft; } catch (Exception) { }
            }
            if (m_messages != null)
            {
                try { m_messages.Registry.UnregisterOwner(ModuleId); } catch (Exception) { }
            }

            // m_hostPeers is filled only on host paths, so only a host has tracked players to
            // persist; the check must run before m_control is cleared below.
            if (m_control?.IsHosting == true)
            {
                // 主机下线：按身份把最后的统计 / 账本写进角色记录并落盘（不丢）。
                FlushAllPeers("模块下线（主机）");
            }
            m_hostPeers.Clear();
            m_pendingReports.Clear();
            m_pendingJoins.Clear();
            m_clientViews.Clear();
            m_pendingSnapshots.Clear();
            m_desiredSelf = null;
            m_selfRestoreReceived = false;
            m_selfRestored = false;
            m_lastReportedSelf = null;
            m_unknownSelfNames.Clear();
            m_lastProblemMs.Clear();
            m_messages = null;
            m_control = null;
            m_transport = null;
            m_attached = false;
            // 计数器不清零。
            LogInfo("玩家统计 / 成就同步下线（" + reason + "）：" + summary);
        }

        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached) { return; }
            // tick.Now is in seconds and the cast truncates, e.g. 12.3456 becomes 12345 ms.
            long now = (long)(tick.Now * 1000.0);
            bool hosting = m_control != null && m_control.IsHosting;

            if (hosting && !m_wasHosting)
            {
                // 开新房：主机 revision 从头数。
                m_revision = 0;
                // The batch counter and poll timer restart too, so the next host tick polls as
                // soon as tick time is at least one poll interval.
                m_generationCounter = 0;
                m_lastHostPollMs = 0;
                Info("房间开始：增量 revision 已重置（本机世界与上一局无关）；已有的玩家跟踪项保留");
            }
            if (!hosting && m_wasHosting)
            {
                // Leaving host mode persists and drops every tracked player before the client path
                // runs on this same tick.
                FlushAllPeers("房间已关闭");
            }
            m_wasHosting = hosting;

            if (hosting) { TickHost(now); }
            else { TickClient(now); }

            if (now - m_lastSummaryMs >= SummaryLogMs)
            {
                m_lastSummaryMs = now;
                LogInfo(StatusLine());
            }
        }

        // ================= 主机 =================

        private void TickHost(long nowMs)
        {
            // Everything below, including pending-join retries and the host's own capture, runs at
            // most once per HostPollIntervalMs.
            if (nowMs - m_lastHostPollMs < HostPollIntervalMs) { return; }
            m_lastHostPollMs = nowMs;

            // 加入时角色记录读取失败的端：每个轮询重试一次。
            RetryPendingJoins();

            // 主机自己的统计：主机自己抓（不依赖网络）。
            PlayerStatsWorldView self;
            string captureReason;
            // A failed or empty capture ends the poll without touching tracking; hostPolls counts
            // captures the port reported as successful, including ones then rejected for a missing
            // stats object.
            if (!m_port.TryCaptureHost(out self, out captureReason))
            {
                m_hostCaptureFailures++;
                Problem("host-capture", "主机自己的统计抓取失败：" + (captureReason ?? "端口没有给原因"));
                return;
            }
            m_hostPolls++;
            if (self == null || self.Stats == null)
            {
                m_hostCaptureFailures++;
                Problem("host-view", "主机自己的统计视图缺少 PlayerData / 统计对象 → 本帧不同步");
                return;
            }

            // The host tracks itself under the same identity rules as clients; a null result (no
            // usable key, duplicate key or record read failure) skips this poll and the next poll
            // tries again.
            HostPeerState peer = GetOrCreateHostPeer(self);
            if (peer == null) { return; }
            peer.DisplayStats = self.Stats.Clone();   // 主机自己的统计必须能在 UI 显示（按身份）

            if (!peer.SentSnapshot)
            {
                // 首份快照：发主机自己的统计发给客户端；同时持久化（含空账本）。
                string reason;
                // With no connected clients SendSnapshotToAll still returns true, so the snapshot
                // counts as sent and later joiners get LastSent through SendKnownSnapshotsTo.
                if (!SendSnapshotToAll(peer, self.Stats, peer.Achievements, "主机首份统计快照", out reason))
                {
                    Problem("host-snapshot:" + peer.RecordKey, "主机首份统计快照下发失败（下个轮询重试，不假装成功）：" + reason);
                    return;   // 不假装已发送；下个轮询重试
                }
                peer.LastSent = self.Stats.Clone();
                peer.SentSnapshot = true;
                // Persisting only after a successful send means a failed first snapshot leaves the
                // record untouched until a later poll succeeds.
                PersistPeer(peer, self.Stats, "主机首份快照");
                return;
            }

            // Both checks run on every poll: ChangedFrom diffs against the last sent baseline, and
            // EvaluateAchievements writes new unlocks into the ledger immediately, before anything
            // is persisted or sent.
            IReadOnlyList<KeyValuePair<string, string>> changed = self.Stats.ChangedFrom(peer.LastSent);
            List<AchievementUnlock> unlocked = EvaluateAchievements(peer, self.Stats, "host");
            // No stat change and no unlock means nothing is written or sent, so an idle host costs
            // one capture and one diff per poll.
            if (changed.Count == 0 && unlocked.Count == 0)
            {
                return;
            }

            // The record is written before the delta goes out, so a send failure still leaves the
            // new stats and unlocks in the record.
            PersistPeer(peer, self.Stats, "主机统计 / 成就变化");
            string sendReason;
            if (!SendDeltaToAll(peer, changed, unlocked, out sendReason))
            {
                Problem("host-delta:" + peer.RecordKey, "统计增量下发失败（基线不前进，下个轮询重发完整变化集）：" + sendReason);
                peer.SentSnapshot = false;   // 新成就已进账本：下个轮询重发完整快照（含账本）
                return;
            }
            // The baseline advances only once every recipient accepted every chunk, so the next
            // diff is against what was delivered.
            peer.LastSent = self.Stats.Clone();
            m_hostChanges++;
            Info("主机统计变化已下发：身份 " + DescribeKey(peer.Identity) + " · 统计 " + changed.Count + " 项 · 新成就 " + unlocked.Count + " 项 · revision=" + m_revision);
        }

        /// <summary>把「统计变化 / 新快照」判定成新成就；新解锁的立刻写进该身份的账本。</summary>
        private List<AchievementUnlock> EvaluateAchievements(HostPeerState peer, PlayerStatSet stats, string source)
        {
            // AchievementCatalog.Evaluate gets the stats and the current ledger and fills ids;
            // TryUnlock's added flag then decides which are first-time unlocks, and only those are
            // returned and counted. Every unlock in one call shares a single timestamp, the floor
            // of m_now(), e.g. 1234.9 becomes 1234.
            List<AchievementUnlock> newlyUnlocked = new List<AchievementUnlock>();
            List<string> ids = new List<string>();
            int skipped;
            AchievementCatalog.Evaluate(stats, peer.Achievements, ids, out skipped);
            // Stat values the criteria cannot parse are counted and logged rather than read as
            // zero; the log lists up to 8 stat names.
            if (skipped > 0)
            {
                m_achvEvaluateSkipped += skipped;
                Problem("achv-eval:" + peer.RecordKey, "有 " + skipped + " 项成就判据的统计文本无法解析（跳过该判据，不当成 0）：" + stats.DescribeNames(8));
            }

            long nowUtc = (long)Math.Floor(m_now());
            foreach (string id in ids)
            {
                bool added;
                string reason;
                // A rejected id is counted as malformed and skipped; the remaining ids are still
                // tried.
                if (!peer.Achievements.TryUnlock(id, nowUtc, out added, out reason))
                {
                    m_achvMalformed++;
                    Problem("achv-unlock:" + id, "解锁成就 " + id + " 失败：" + reason + "（跳过该条）");
                    continue;
                }
                if (added)
                {
                    newlyUnlocked.Add(new AchievementUnlock(id, nowUtc));
                    m_achvApplied++;
                    Info("成就解锁：身份 " + DescribeKey(peer.Identity) + " · " + id + "（" + AchievementCatalog.DisplayName(id) + "）· UTC " + nowUtc + " · 来源=" + source);
                }
            }
            return newlyUnlocked;
        }

        /// <summary>找到 / 新建 clientId 对应的玩家状态；身份变化时处理重绑定。身份不可用 → null（不建跟踪，绝不按 clientId / PlayerIndex / 名字猜）。</summary>
        private HostPeerState GetOrCreateHostPeer(PlayerStatsWorldView view)
        {
            // Identity may fall back to the record key, but a record key is mandatory: identity
            // "u1" with an empty key is refused, while an empty identity with key "user:ab" binds
            // by key with a degradation warning.
            string identity = !string.IsNullOrEmpty(view.Identity) ? view.Identity : view.RecordKey;
            if (string.IsNullOrEmpty(identity) || string.IsNullOrEmpty(view.RecordKey))
            {
                m_identityDegraded++;
                Problem("peer-key:" + view.ClientId, "玩家 clientId=" + view.ClientId + " 既没有身份也没有记录键 → 不同步它的统计（绝不按 PlayerIndex / 名字猜身份）");
                return null;
            }
            if (string.IsNullOrEmpty(view.Identity))
            {
                m_identityDegraded++;
                Problem("peer-identity:" + view.ClientId, "玩家 clientId=" + view.ClientId + " 的身份不可用 → 按记录键 " + DescribeKey(view.RecordKey) + " 绑定（名字绑定；不能保证是同一个人）");
            }

            HostPeerState existing;
            // A clientId already tracked under the same identity and record key is reused,
            // refreshing only a non-empty name; any mismatch persists the old entry's display
            // stats and drops it so a fresh entry is built below.
            m_hostPeers.TryGetValue(view.ClientId, out existing);
            if (existing != null)
            {
                if (!string.Equals(existing.Identity, identity, StringComparison.Ordinal)
                    || !string.Equals(existing.RecordKey, view.RecordKey, StringComparison.Ordinal))
                {
                    // 同 clientId 绑到了新身份。
                    m_identityChanges++;
                    Info("玩家 clientId=" + view.ClientId + " 的身份变化：" + DescribeKey(existing.Identity) + " → " + DescribeKey(identity) + " → 重置该端的统计状态（旧记录已落盘）");
                    PersistPeer(existing, existing.DisplayStats, "身份变化前落盘");
                    m_hostPeers.Remove(view.ClientId);
                    existing = null;
                }
                else
                {
                    if (!string.IsNullOrEmpty(view.Name) && !string.Equals(existing.Name, view.Name, StringComparison.Ordinal)) { existing.Name = view.Name; }
                    return existing;
                }
            }

            // 防重复（确定性）：同一身份不会同时有两个联机角色跟踪 / 两条记录写入。
            foreach (HostPeerState other in m_hostPeers.Values)
            {
                // The scan compares record keys, the value StoreRecord writes under; a second
                // clientId holding the same key is refused for this poll.
                if (other.ClientId == view.ClientId) { continue; }
                if (string.Equals(other.RecordKey, view.RecordKey, StringComparison.Ordinal))
                {
                    m_duplicateIdentities++;
                    Problem("duplicate:" + view.ClientId, "拒绝同步统计：clientId=" + view.ClientId + " 的身份 " + DescribeKey(view.RecordKey) + " 已被 clientId=" + other.ClientId + " 占用（同一个身份只能有一个联机角色）");
                    return null;   // 该端本轮不同步，绝不覆盖别人的角色记录
                }
            }

            HostPeerState created = new HostPeerState();
            created.ClientId = view.ClientId;
            created.Identity = identity;
            created.Name = view.Name ?? string.Empty;
            created.RecordKey = view.RecordKey;
            // DisplayStats starts from the captured view so the UI has values before any record
            // has been merged.
            created.DisplayStats = view.Stats.Clone();

            string readFail;
            // Only a read failure aborts; a missing record still creates the entry, with
            // RecordStats null and an empty ledger.
            if (LoadPeerRecord(created, out readFail) == PlayerStatsRecordLoad.Failed)
            {
                Problem("record-load:" + created.RecordKey, "读取身份 " + DescribeKey(created.RecordKey) + " 的角色记录失败：" + readFail + "（本轮不建立统计跟踪，下个轮询重试；不覆盖记录）");
                return null;
            }

            m_hostPeers.Add(view.ClientId, created);
            Info("开始跟踪玩家统计：clientId=" + view.ClientId + " · 身份=" + DescribeKey(created.Identity) + " · 记录=" + DescribeKey(created.RecordKey)
                + " · 记录里已有 " + (created.RecordStats?.Count ?? 0) + " 项统计 / " + created.Achievements.Count + " 个成就");
            return created;
        }

        /// <summary>读取该身份的角色记录统计 + 成就（缺省 = 角色记录里还没有）。</summary>
        private PlayerStatsRecordLoad LoadPeerRecord(HostPeerState peer, out string reason)
        {
            AchievementLedger ledger;
            PlayerStatSet stats;
            int rejected;
            // The stored ledger is merged into the peer's ledger rather than replacing it, and
            // RecordStats is set only for a non-empty set, so an empty stored set leads to the
            // same join branch as a missing record; rejected counts ledger entries the port
            // refused.
            PlayerStatsRecordLoad result = m_port.TryLoadRecord(peer.RecordKey, out stats, out ledger, out rejected, out reason);
            switch (result)
            {
                case PlayerStatsRecordLoad.Loaded:
                    m_recordLoads++;
                    m_achvRecordRejected += rejected;
                    if (ledger != null) { peer.Achievements.TryMergeAll(ledger); }
                    if (stats != null && stats.Count > 0) { peer.RecordStats = stats.Clone(); }
                    break;
                case PlayerStatsRecordLoad.Missing:
                    m_recordMissing++;
                    Info("身份 " + DescribeKey(peer.RecordKey) + " 还没有角色记录里的统计（新玩家 / 旧记录）→ 等主机抓取到后发首份快照");
                    break;
                case PlayerStatsRecordLoad.Failed:
                    m_recordLoadFailures++;
                    break;
            }
            return result;
        }

        private void OnClientJoined(int clientId, string name, string identity, bool rejoin)
        {
            // Only the host handles joins, and clientId 0 or below is refused because 0 is the
            // host's own entry here. The record key comes from BuildRecordKey over the trimmed
            // claim and the name; an empty key means neither was usable and the join is dropped.
            if (!m_attached || m_control?.IsHosting != true) { return; }
            if (clientId <= 0) { m_statsRejected++; Problem("join-id", "收到非法 clientId=" + clientId + " 的加入事件 → 不同步统计"); return; }

            string claim = (identity ?? string.Empty).Trim();
            string recordKey = m_port.BuildRecordKey(claim, name);
            if (string.IsNullOrEmpty(recordKey))
            {
                m_identityDegraded++;
                Problem("join-key:" + clientId, "clientId=" + clientId + " 的加入事件既没有身份也没有名字 → 无法建立稳定的记录键，不同步它的统计（不猜）");
                return;
            }
            if (claim.Length == 0)
            {
                m_identityDegraded++;
                Problem("join-identity:" + clientId, "clientId=" + clientId + "（名字 " + (name ?? string.Empty) + "）的身份不可用 → 按名字绑定记录键 " + DescribeKey(recordKey) + "（不能保证是同一个人）");
            }

            string displayName = (name ?? string.Empty).Trim();
            HostPeerState peer;
            m_hostPeers.TryGetValue(clientId, out peer);
            // Same clientId with a different record key: the old player's stats are persisted and
            // the entry dropped before the new one is built, so the new player's data does not go
            // into the old record.
            if (peer != null && !string.Equals(peer.RecordKey, recordKey, StringComparison.Ordinal))
            {
                m_identityChanges++;
                PersistPeer(peer, peer.DisplayStats, "重新加入前落盘");
                m_hostPeers.Remove(clientId);
                peer = null;
            }

            if (peer == null)
            {
                peer = new HostPeerState();
                peer.ClientId = clientId;
                // Identity falls back to the record key when no claim was given, as in
                // GetOrCreateHostPeer.
                peer.Identity = claim.Length > 0 ? claim : recordKey;
                peer.Name = displayName;
                peer.RecordKey = recordKey;

                string readFail;
                // On a read failure the join is parked and the peer is not tracked, so its reports
                // are refused as from an unknown sender until a retry succeeds.
                if (LoadPeerRecord(peer, out readFail) == PlayerStatsRecordLoad.Failed)
                {
                    m_pendingJoins[clientId] = new PendingJoin { Name = displayName, Identity = claim };
                    Problem("record-load:" + recordKey, "读取 clientId=" + clientId + " 的角色记录失败：" + readFail + "（本次加入先不建立统计跟踪，下个轮询重试；不覆盖记录）");
                    return;
                }
                m_hostPeers.Add(clientId, peer);
            }
            else if (displayName.Length > 0)
            {
                peer.Name = displayName;
            }

            // Three cases in order: an entry that already sent a snapshot resends its last sent
            // stats; otherwise non-empty record stats are sent as the restore; otherwise an empty
            // snapshot tells the client there is nothing to restore and it should start reporting
            // its own values.
            if (peer.SentSnapshot && peer.LastSent != null)
            {
                // 重连：把该身份最后一份统计重发给新端。
                string resendReason;
                if (SendSnapshotToClient(clientId, peer, peer.LastSent, peer.Achievements, "重连重发", out resendReason))
                {
                    Info("clientId=" + clientId + (rejoin ? " 重连" : " 重复加入") + " → 已重发该身份统计的恢复快照（" + peer.LastSent.Count + " 项统计 / " + peer.Achievements.Count + " 个成就）");
                }
                else
                {
                    Problem("join-resend:" + clientId, "重连重发快照失败：" + resendReason);
                }
            }
            else if (peer.RecordStats != null && peer.RecordStats.Count > 0)
            {
                // 加入：按角色记录发该身份自己的统计。
                string snapshotReason;
                // Only a successful send copies the record into LastSent and DisplayStats and sets
                // SentSnapshot, so after a failure a later join takes this same branch again.
                if (SendSnapshotToClient(clientId, peer, peer.RecordStats, peer.Achievements, "加入快照（角色记录）", out snapshotReason))
                {
                    peer.LastSent = peer.RecordStats.Clone();
                    peer.DisplayStats = peer.LastSent.Clone();
                    peer.SentSnapshot = true;
                    Info("clientId=" + clientId + " 加入 → 已按角色记录发送**该身份自己**的统计恢复快照（" + peer.LastSent.Count + " 项统计 / " + peer.Achievements.Count + " 个成就）");
                }
                else
                {
                    Problem("join-snapshot:" + clientId, "加入恢复快照下发失败：" + snapshotReason);
                }
            }
            else
            {
                // 记录里没有统计：发空恢复快照，客户端从自己的当前统计开始。
                PlayerStatSet empty = new PlayerStatSet();
                string emptyReason;
                if (SendSnapshotToClient(clientId, peer, empty, peer.Achievements, "加入快照（记录里没有统计）", out emptyReason))
                {
                    peer.LastSent = empty;
                    peer.DisplayStats = new PlayerStatSet();
                    peer.SentSnapshot = true;
                    Info("clientId=" + clientId + " 加入时角色记录里还没有统计 → 已发空恢复快照（客户端从自己的当前统计开始，之后由它上报；主机不从联机化身抓统计）");
                }
                else
                {
                    Problem("join-empty-snapshot:" + clientId, "空恢复快照下发失败（客户端会等下一次重连；不假装已恢复）：" + emptyReason);
                }
            }

            // Removing the parked entry here covers retries that reach this point; the newcomer
            // then receives the last sent stats of every other tracked identity, the host's own
            // included, so its room list is complete.
            m_pendingJoins.Remove(clientId);
            SendKnownSnapshotsTo(clientId);
        }

        /// <summary>重试加入时角色记录读取失败的端；跟踪建立后移出等待表。</summary>
        private void RetryPendingJoins()
        {
            if (m_pendingJoins.Count == 0) { return; }
            // Iterates a copy because OnClientJoined adds to and removes from m_pendingJoins;
            // retries pass rejoin as true, and an entry stays parked until the peer is tracked or
            // the client leaves.
            foreach (KeyValuePair<int, PendingJoin> pending in new List<KeyValuePair<int, PendingJoin>>(m_pendingJoins))
            {
                OnClientJoined(pending.Key, pending.Value.Name, pending.Value.Identity, true);
                if (m_hostPeers.ContainsKey(pending.Key))
                {
                    m_pendingJoins.Remove(pending.Key);
                }
            }
        }

        /// <summary>
        /// Pending chunks and join retries are dropped before the tracked check, so they are
        /// cleared even for a client that was never tracked. The persisted DisplayStats become the
        /// RecordStats a later join loads for the same key.
        /// </summary>
        private void OnClientLeft(int clientId, string reason)
        {
            if (!m_attached) { return; }
            // 离开的端：丢弃未收齐的上报分片，不再重试它的加入。
            m_pendingReports.Remove(clientId);
            m_pendingJoins.Remove(clientId);

            HostPeerState peer;
            if (!m_hostPeers.TryGetValue(clientId, out peer)) { return; }

            // 统计 / 成就按身份写进角色记录并落盘，然后停止跟踪该 clientId（不删记录）。
            PersistPeer(peer, peer.DisplayStats, "玩家离开");
            m_hostPeers.Remove(clientId);

            Info("玩家离开：clientId=" + clientId + "（" + (reason ?? string.Empty) + "）→ 统计记录已落盘并停止跟踪（记录保留，重连按身份复用；不做静默删除）");
        }

        /// <summary>向当前所有已连接玩家端发统计快照（分片发送）。</summary>
        private bool SendSnapshotToAll(HostPeerState peer, PlayerStatSet stats, AchievementLedger achievements, string why, out string reason)
        {
            // Recipients are the tracked ids above 0 in ascending order. The snapshot is encoded
            // once and the same chunks go to every recipient; the first failed TrySendTo returns
            // false and skips the remaining sends.
            List<int> recipients = CollectClientRecipients();
            if (recipients.Count == 0)
            {
                m_statsNoRecipients++;
                Problem("no-recipients-snapshot", "主机有权威统计（身份 " + DescribeKey(peer.Identity) + "）但此刻没有在线玩家端 → " + why + "只写角色记录，不下发（不假装发成功）");
                // An empty recipient list returns true with no reason, so callers advance their
                // baseline and clients receive the data later through join snapshots.
                reason = null;
                return true;   // 不算发送失败：模块就绪，玩家此刻不在
            }

            List<PlayerStatsSnapshot> chunks;
            // The batch number is taken before encoding, so a failed encode still uses one up;
            // receivers only test generations for equality, so gaps do no harm.
            peer.Generation = ++m_generationCounter;
            if (!PlayerStatsWire.TryEncodeSnapshot(peer.ClientId, peer.Identity, peer.Name, peer.Generation, stats, AchievementList(achievements), out chunks, out reason))
            {
                m_encodeFailures++;
                return false;
            }

            foreach (int clientId in recipients)
            {
                foreach (PlayerStatsSnapshot chunk in chunks)
                {
                    if (!m_transport.TrySendTo(clientId, MessageType.PlayerStatsSnapshot, chunk.ToByteArray()))
                    {
                        m_statsSendFailures++;
                        reason = "TrySendTo 失败（clientId=" + clientId + "，" + why + "）";
                        return false;
                    }
                    m_statsMessagesSent++;
                    m_statsSent += chunk.Stats.Count;
                    m_achvSent += chunk.Achievements.Count;
                }
            }
            m_snapshotsSent++;
            return true;
        }

        /// <summary>把**某个身份**的统计快照发给单个客户端（重连重发 / 房间状态）。</summary>
        private bool SendSnapshotToClient(int clientId, HostPeerState peer, PlayerStatSet stats, AchievementLedger achievements, string why, out string reason)
        {
            // Same encode-and-send loop as SendSnapshotToAll but aimed at one client and without
            // the empty-recipient shortcut; it too assigns the peer a new Generation.
            List<PlayerStatsSnapshot> chunks;
            peer.Generation = ++m_generationCounter;
            if (!PlayerStatsWire.TryEncodeSnapshot(peer.ClientId, peer.Identity, peer.Name, peer.Generation, stats, AchievementList(achievements), out chunks, out reason))
            {
                m_encodeFailures++;
                return false;
            }
            foreach (PlayerStatsSnapshot chunk in chunks)
            {
                if (!m_transport.TrySendTo(clientId, MessageType.PlayerStatsSnapshot, chunk.ToByteArray()))
                {
                    m_statsSendFailures++;
                    reason = "TrySendTo 失败（clientId=" + clientId + "，" + why + "）";
                    return false;
                }
                m_statsMessagesSent++;
                m_statsSent += chunk.Stats.Count;
                m_achvSent += chunk.Achievements.Count;
            }
            m_snapshotsSent++;
            return true;
        }

        /// <summary>新客户端加入时，把**其它已知身份**的最后统计发给它（房间列表完整）。</summary>
        private void SendKnownSnapshotsTo(int clientId)
        {
            // Skips the newcomer's own entry and every entry that has not sent a snapshot yet,
            // such as the host's own entry before its first poll; a failure is logged and the loop
            // continues with the next identity.
            foreach (HostPeerState other in new List<HostPeerState>(m_hostPeers.Values))
            {
                if (other.ClientId == clientId) { continue; }   // 它自己的恢复快照已单独发
                if (other.LastSent == null) { continue; }
                string reason;
                if (!SendSnapshotToClient(clientId, other, other.LastSent, other.Achievements, "房间当前统计", out reason))
                {
                    Problem("room-snapshot:" + clientId, "把身份 " + DescribeKey(other.Identity) + " 的当前统计发给 clientId=" + clientId + " 失败：" + reason);
                }
            }
        }

        /// <summary>向当前所有已连接玩家端发统计增量。</summary>
        private bool SendDeltaToAll(HostPeerState peer, IReadOnlyList<KeyValuePair<string, string>> changedStats, IReadOnlyList<AchievementUnlock> newAchievements, out string reason)
        {
            // The revision is bumped only when there is someone to send to and is shared by all
            // chunks. Clients drop a delta whose revision is below the highest they applied, so
            // after revision 7 a late 6 is skipped while another 7 is still accepted.
            List<int> recipients = CollectClientRecipients();
            if (recipients.Count == 0)
            {
                m_statsNoRecipients++;
                Problem("no-recipients-delta", "主机统计有变化（身份 " + DescribeKey(peer.Identity) + "）但没有在线玩家端 → 只写角色记录（statsNoRecipients 计数，不假装发成功）");
                reason = null;
                return true;
            }

            m_revision++;  // 单调 revision
            List<PlayerStatsDelta> chunks;
            peer.Generation = ++m_generationCounter;
            if (!PlayerStatsWire.TryEncodeDelta(peer.ClientId, peer.Identity, peer.Name, peer.Generation, m_revision, changedStats, newAchievements, out chunks, out reason))
            {
                m_encodeFailures++;
                return false;
            }

            foreach (int clientId in recipients)
            {
                foreach (PlayerStatsDelta chunk in chunks)
                {
                    if (!m_transport.TrySendTo(clientId, MessageType.PlayerStatsDelta, chunk.ToByteArray()))
                    {
                        m_statsSendFailures++;
                        reason = "TrySendTo 失败（clientId=" + clientId + "，增量 revision=" + m_revision + "）";
                        return false;
                    }
                    m_statsMessagesSent++;
                    m_statsSent += chunk.Stats.Count;
                    m_achvSent += chunk.Achievements.Count;
                }
            }
            m_deltasSent++;
            return true;
        }

        /// <summary>
        /// Ascending order makes broadcasts visit clients in a stable order, e.g. tracked ids 5, 0,
        /// 2 yield 2, 5.
        /// </summary>
        private List<int> CollectClientRecipients()
        {
            List<int> recipients = new List<int>();
            foreach (HostPeerState state in m_hostPeers.Values)
            {
                if (state.ClientId > 0) { recipients.Add(state.ClientId); }   // 0 是主机本端，数据已在主机引擎
            }
            recipients.Sort();
            return recipients;
        }

        /// <summary>把某个身份的**当前统计 + 账本**写进角色记录并落盘。失败结构化记录，绝不静默。</summary>
        private void PersistPeer(HostPeerState peer, PlayerStatSet stats, string why)
        {
            // Stores the first non-null of the given stats, DisplayStats and LastSent. Store and
            // flush are separate port calls: a store failure skips the flush, both kinds of
            // failure count as recordStoreFailures, and each successful store triggers its own
            // FlushRecords.
            if (peer == null || string.IsNullOrEmpty(peer.RecordKey)) { return; }
            PlayerStatSet toStore = stats ?? peer.DisplayStats ?? peer.LastSent;
            if (toStore == null)
            {
                Problem("record-empty:" + peer.RecordKey, "身份 " + DescribeKey(peer.RecordKey) + " 没有可落盘的统计值（" + why + "）→ 跳过记录写入");
                return;
            }
            string reason;
            if (!m_port.StoreRecord(peer.RecordKey, toStore, peer.Achievements, out reason))
            {
                m_recordStoreFailures++;
                Problem("record-store:" + peer.RecordKey, "写角色记录失败（身份 " + DescribeKey(peer.RecordKey) + "，" + why + "）：" + reason);
                return;
            }
            m_recordStores++;
            string flushReason;
            if (!m_port.FlushRecords(out flushReason))
            {
                m_recordStoreFailures++;
                Problem("record-flush", "角色记录落盘失败（" + why + "）：" + flushReason);
            }
        }

        /// <summary>
        /// Iterates a copy, stores DisplayStats or else LastSent for each entry, then drops
        /// tracking together with pending reports and join retries.
        /// </summary>
        private void FlushAllPeers(string why)
        {
            foreach (HostPeerState peer in new List<HostPeerState>(m_hostPeers.Values))
            {
                PersistPeer(peer, peer.DisplayStats ?? peer.LastSent, why);
            }
            m_hostPeers.Clear();
            m_pendingReports.Clear();
            m_pendingJoins.Clear();
            Info("主机统计跟踪已清空（" + why + "）：所有身份的最后一份统计 / 成就已尝试落盘");
        }

        // ================= 收消息 =================

        private void OnSnapshot(MessageContext context, PlayerStatsSnapshot message)
        {
            // The same message type carries host-to-client snapshots and client-to-host reports,
            // so the role decides its meaning: a host treats anything from a clientId above 0 as a
            // report, and a client accepts only messages from clientId 0 or below.
            if (!m_attached) { return; }
            PlayerStatsChunk chunk;
            PlayerStatsWireError error;
            string reason;

            if (m_control?.IsHosting == true)
            {
                // 主机端：应只收到玩家端上报（clientId>0）；主机自己不会发快照给自己（ClientId=0）。
                if (context.ClientId <= 0) { m_statsRejected += message?.Stats?.Count ?? 0; Problem("snapshot-direction", "主机收到一份没有发送者编号的统计快照 → 整条拒绝（快照是玩家端上报 / 主机下发，主机不会收到自己的消息）"); return; }
                HandleClientReport(context.ClientId, message);
                return;
            }

            // 客户端端：应只收到主机下发的统计快照。
            if (context.ClientId > 0)
            {
                m_statsRejected += message?.Stats?.Count ?? 0;
                Problem("snapshot-direction", "客户端收到来自其它玩家端（clientId=" + context.ClientId + "）的统计快照 → 整条拒绝：客户端只接受主机下发的数据");
                return;
            }

            if (m_transport != null && m_transport.IsConnected) { TrackClientSession(); }
            m_statsMessagesRecv++;
            if (!PlayerStatsWire.TryDecodeSnapshot(message, out chunk, out error, out reason))
            {
                CountWireFailure(error);
                Problem("snapshot-decode", "统计快照解码失败（整条丢弃）：" + reason);
                return;
            }

            m_statsRecv += chunk.Stats.Count;
            m_achvRecv += chunk.Achievements.Count;
            // Unknown achievement ids are counted but still merged, so a host's newer achievements
            // remain in an older client's view.
            foreach (AchievementUnlock unlock in chunk.Achievements) { if (!AchievementCatalog.IsKnown(unlock.Id)) { m_achvUnknown++; } }

            PendingSnapshot pending;
            m_pendingSnapshots.TryGetValue(chunk.Identity, out pending);
            // A fresh buffer starts on the first chunk for an identity, on any chunk 0, or when
            // generation or chunk count differ, discarding a half-received batch; e.g. chunks 0
            // and 1 of generation 4 followed by chunk 0 of generation 5 restart from scratch.
            if (pending == null || chunk.ChunkIndex == 0 || pending.Generation != chunk.Generation || pending.ChunkCount != chunk.ChunkCount)
            {
                pending = new PendingSnapshot
                {
                    Generation = chunk.Generation,
                    ChunkCount = chunk.ChunkCount,
                    Received = new bool[chunk.ChunkCount],
                    Name = chunk.PlayerName,
                    IsHost = chunk.ClientId == 0
                };
                m_pendingSnapshots[chunk.Identity] = pending;
            }
            // Received is indexed by ChunkIndex, so chunk indexes must be below ChunkCount; a
            // repeated index is dropped without touching the merged data.
            if (pending.Received[chunk.ChunkIndex])
            {
                m_duplicateChunks++;
                m_statsSkipped += chunk.Stats.Count;
                Problem("snapshot-dup:" + chunk.Identity, "统计快照分片重复（身份 " + DescribeKey(chunk.Identity) + " chunk " + (chunk.ChunkIndex + 1u) + "/" + chunk.ChunkCount + "）→ 跳过该片");
                return;
            }
            pending.Received[chunk.ChunkIndex] = true;
            pending.ReceivedCount++;
            // Merging per chunk means the buffer already holds the union of all chunks when the
            // last one arrives.
            MergeStats(chunk, pending.Stats, "snapshot:" + chunk.Identity);
            MergeAchievements(chunk, pending.Achievements, "snapshot:" + chunk.Identity);
            if (pending.ReceivedCount < pending.ChunkCount) { return; }   // 等齐分片

            // The buffer is removed before completion so a new batch for the same identity starts
            // clean.
            m_pendingSnapshots.Remove(chunk.Identity);
            CompleteSnapshot(chunk.Identity, pending);
        }

        /// <summary>主机：收玩家端上报的本机状态 → 按发送端**验证过的身份**绑定 + 写进角色记录 + 转发。</summary>
        private void HandleClientReport(int senderClientId, PlayerStatsSnapshot message)
        {
            // Checks run in fixed order before anything is buffered: the sender must be tracked,
            // the message must decode, carry no achievements, have clientId 0 or the sender's, and
            // carry the identity bound at join. A failure drops only this message, so a
            // multi-chunk report missing a chunk stays incomplete until a later report restarts
            // the batch.
            HostPeerState peer;
            if (!m_hostPeers.TryGetValue(senderClientId, out peer))
            {
                m_reportSenderUnknown++;
                m_reportRejected++;
                Problem("report-no-peer:" + senderClientId, "收到 clientId=" + senderClientId + " 的统计上报，但本端没有跟踪这个玩家（还没加入 / 记录读取失败 / 已离开）→ 整条拒绝；客户端会周期重发");
                return;
            }

            PlayerStatsChunk chunk;
            PlayerStatsWireError error;
            string reason;
            if (!PlayerStatsWire.TryDecodeSnapshot(message, out chunk, out error, out reason))
            {
                m_reportMalformed++;
                CountWireFailure(error);
                Problem("report-decode:" + senderClientId, "客户端统计上报解码失败（整条丢弃）：" + reason);
                return;
            }
            // 成就只能由主机判定：上报里带成就 → 整条拒绝。
            if (chunk.Achievements.Count > 0)
            {
                m_reportRejected++;
                Problem("report-achievements:" + senderClientId, "客户端上报里带有 " + chunk.Achievements.Count + " 个成就 → 整条拒绝（成就只能由主机判定）");
                return;
            }
            // 身份绑定：上报身份 / clientId 必须与该 peer 先验记录一致（确定性，绝不猜）。
            if (chunk.ClientId != 0 && chunk.ClientId != senderClientId)
            {
                m_reportRejected++;
                Problem("report-client-id:" + senderClientId, "客户端上报里的 clientId=" + chunk.ClientId + " 与发送者 " + senderClientId + " 不一致 → 整条拒绝");
                return;
            }
            // When the join had no identity claim, peer.Identity holds the record key, so a report
            // must carry that same string to match.
            if (string.IsNullOrEmpty(peer.Identity) || !string.Equals(chunk.Identity, peer.Identity, StringComparison.Ordinal))
            {
                m_reportIdentityMismatch++;
                m_reportRejected++;
                Problem("report-identity:" + senderClientId, "客户端上报的身份 " + DescribeKey(chunk.Identity) + " 与加入握手里的身份 " + DescribeKey(peer.Identity) + " 不一致 → 整条拒绝（绝不把别人的统计写进这条记录）");
                return;
            }

            // These counters tick per accepted chunk, while reportsRecv ticks once per completed
            // report in ApplyClientReport.
            m_statsMessagesRecv++;
            m_statsRecv += chunk.Stats.Count;
            m_reportChunksRecv++;

            PendingReport pending;
            m_pendingReports.TryGetValue(senderClientId, out pending);
            // Same restart rules as the client's snapshot reassembly, keyed by sender clientId
            // instead of identity.
            if (pending == null || chunk.ChunkIndex == 0 || pending.Generation != chunk.Generation || pending.ChunkCount != chunk.ChunkCount)
            {
                pending = new PendingReport { Generation = chunk.Generation, ChunkCount = chunk.ChunkCount, Received = new bool[chunk.ChunkCount] };
                m_pendingReports[senderClientId] = pending;
            }
            if (pending.Received[chunk.ChunkIndex])
            {
                m_duplicateChunks++;
                Problem("report-dup:" + senderClientId, "客户端统计上报分片重复（clientId=" + senderClientId + " chunk " + (chunk.ChunkIndex + 1u) + "/" + chunk.ChunkCount + "）→ 跳过该片");
                return;
            }
            pending.Received[chunk.ChunkIndex] = true;
            pending.ReceivedCount++;
            MergeStats(chunk, pending.Stats, "report:" + senderClientId);
            if (pending.ReceivedCount < pending.ChunkCount) { return; }   // 等齐分片

            m_pendingReports.Remove(senderClientId);
            ApplyClientReport(peer, pending.Stats);
        }

        /// <summary>主机解码上报完成：写进角色记录 + 评估成就 + 转发。</summary>
        private void ApplyClientReport(HostPeerState peer, PlayerStatSet stats)
        {
            // DisplayStats takes the reported values unconditionally so the host UI shows the
            // latest report. The diff is against LastSent, what was last forwarded, so a report
            // equal to it counts as unchanged and is neither persisted nor forwarded.
            m_reportsRecv++;
            m_reportsApplied++;
            peer.DisplayStats = stats.Clone();

            IReadOnlyList<KeyValuePair<string, string>> changed = stats.ChangedFrom(peer.LastSent);
            List<AchievementUnlock> unlocked = EvaluateAchievements(peer, stats, "client-report");
            if (changed.Count == 0 && unlocked.Count == 0)
            {
                m_reportUnchanged++;   // 与已记录的完全一致：不写、不转发
                return;
            }

            // Persisting before forwarding keeps the record current even if the delta fails; on
            // failure LastSent stays put, so the next report diffs against the older baseline and
            // forwards those changes again.
            PersistPeer(peer, stats, "客户端上报");
            string reason;
            if (!SendDeltaToAll(peer, changed, unlocked, out reason))
            {
                Problem("report-delta:" + peer.RecordKey, "客户端上报后的统计增量下发失败（基线不前进，下次上报重发变化集）：" + reason);
                return;
            }
            peer.LastSent = stats.Clone();
            m_hostChanges++;
            Info("客户端统计已写进角色记录并转发：身份 " + DescribeKey(peer.Identity) + " · 统计 " + changed.Count + " 项 · 新成就 " + unlocked.Count + " 项 · revision=" + m_revision);
        }

        private bool IsSelfIdentity(string identity)
        {
            // An empty local identity matches nothing, so without one no snapshot or delta is
            // treated as this player's own.
            string mine = m_port?.LocalIdentity ?? string.Empty;
            return mine.Length > 0 && string.Equals(identity, mine, StringComparison.Ordinal);
        }

        /// <summary>完整快照收齐 → 替换该身份的本地视图；本机身份走一次记录恢复。</summary>
        private void CompleteSnapshot(string identity, PendingSnapshot pending)
        {
            // An empty snapshot is ignored for other identities. For this player's identity it
            // means the record had nothing to restore, so restoration is marked done with nothing
            // written and the report baselines are cleared so ReportSelf sends local values on its
            // next run.
            bool isSelf = IsSelfIdentity(identity);
            if (pending.Stats.Count == 0 && pending.Achievements.Count == 0)
            {
                // 空快照没有展示价值（但对本机身份表示「记录里没有可恢复的统计」）。
                if (!isSelf) { m_statsSkipped++; Problem("snapshot-empty:" + identity, "身份 " + DescribeKey(identity) + " 的完整快照既没有统计也没有成就 → 不建立视图（空快照没有展示价值）"); return; }
                if (m_selfRestored) { m_selfSnapshotDuplicates++; return; }   // 恢复只做一次
                m_selfRestoreReceived = true;
                m_selfRestored = true;
                m_desiredSelf = null;           // 主机没有值 → 不回写 PlayerStats
                m_lastReportedSelf = null;      // 马上向主机上报本机当前值
                m_lastReportMs = 0;
                m_lastReportSentMs = 0;
                m_snapshotsApplied++;
                Info("本机身份没有可恢复的统计（主机发的恢复快照为空）→ 本机统计保持当前值，之后由本机上报给主机");
                return;
            }

            // Only achievements missing from the previous view count as new, e.g. an old view with
            // A and B and a snapshot with A, B and C adds 1; a first snapshot for an identity
            // counts all its entries.
            ClientViewState old;
            m_clientViews.TryGetValue(identity, out old);
            int newAchievements = 0;
            if (old == null)
            {
                newAchievements = pending.Achievements.Count;   // 首次收到（含主机本机）
            }
            else
            {
                foreach (AchievementUnlock entry in pending.Achievements.Entries) { if (!old.Achievements.Contains(entry.Id)) { newAchievements++; } }   // 已有的成就不重复计数
            }
            // The view is rebuilt from the snapshot alone and replaces the old one, so stats
            // present only in the old view disappear; snapshots carry full state, deltas the
            // increments.
            ClientViewState view = new ClientViewState { Identity = identity, Name = pending.Name, IsHost = pending.IsHost };
            foreach (KeyValuePair<string, string> entry in pending.Stats.Entries) { string r; view.Stats.TrySet(entry.Key, entry.Value, out r); }
            view.Achievements.TryMergeAll(pending.Achievements);
            m_clientViews[identity] = view;
            m_snapshotsApplied++;
            m_achvApplied += newAchievements;

            Info("已应用统计快照视图：身份 " + DescribeKey(identity) + "（" + (pending.IsHost ? "主机" : "客户端") + "）· " + pending.Stats.Count + " 项统计 · " + pending.Achievements.Count + " 个成就（新 " + newAchievements + "）" + (isSelf ? " · 本机身份：作为恢复值写回本机 PlayerStats" : " · 只进视图，不碰本机 PlayerStats"));

            // Other identities stop here; only this player's own snapshot feeds the local restore.
            if (!isSelf) { return; }
            // 本机身份的恢复快照：作为恢复基线写回本机（失败时 TickClient 周期重试）。
            m_selfRestoreReceived = true;
            // A snapshot for an already restored identity still refreshes the view above but does
            // not overwrite local stats again; after the first restore, local play owns them.
            if (m_selfRestored)
            {
                m_selfSnapshotDuplicates++;
                return;
            }
            m_desiredSelf = pending.Stats.Clone();   // 权威恢复基线
            TryApplySelfRestore("快照");
        }

        /// <summary>尝试把权威统计应用到**本机身份**的 PlayerStats（成功则恢复一次）。</summary>
        private void TryApplySelfRestore(string why)
        {
            // Does nothing without a pending baseline. On a port failure the baseline stays set,
            // which TickClient takes as the signal to retry on every reconcile.
            if (m_desiredSelf == null) { return; }

            PlayerStatSet applied;
            string reason;
            if (!m_port.TryApplyLocal(m_desiredSelf, out applied, out reason))
            {
                m_statsApplyFailures++;
                Problem("client-apply", "把**本机身份**记录里的统计写回本机玩家失败（会每 " + ClientReconcileIntervalMs + " ms 重试，不假装成功）：" + reason);
                return;
            }

            m_statsApplyRuns++;

            // Requested stats the port did not apply are counted as unknown to this engine;
            // m_unknownSelfNames makes each name count and warn once per session, e.g. two
            // unapplied names on a first try and the same two on a retry give 2 then 0.
            int unknownCount = 0;
            foreach (KeyValuePair<string, string> requested in m_desiredSelf.Entries)
            {
                if (applied == null || !applied.Contains(requested.Key))
                {
                    if (m_unknownSelfNames.Add(requested.Key)) { unknownCount++; }
                }
            }
            if (unknownCount > 0)
            {
                m_statsSkipped += unknownCount;
                Problem("client-unknown-stats", "本机引擎不认识 " + unknownCount + " 项记录里的统计（跨版本）→ 已跳过并计数（统计面板不会显示这些字段）");
            }
            m_statsApplied += applied?.Count ?? 0;

            // 把视图里的自己替换成逐项校验后真正写回的值。
            ClientViewState mine;
            // The local view is patched with the values the port reports as applied, so the
            // display shows what the local game accepted rather than the requested baseline.
            m_clientViews.TryGetValue(m_port.LocalIdentity, out mine);
            if (mine != null && applied != null)
            {
                foreach (KeyValuePair<string, string> entry in applied.Entries)
                {
                    string r; mine.Stats.TrySet(entry.Key, entry.Value, out r);
                }
            }

            // Clearing the baseline and marking restored ends the restore phase; zeroing the
            // report timers and the last reported set makes ReportSelf send the restored values at
            // its next reconcile.
            m_desiredSelf = null;
            m_selfRestored = true;
            m_lastReportedSelf = null;    // 本机恢复到记录值了 → 继续自己累加
            m_lastReportMs = 0;
            m_lastReportSentMs = 0;
            Info("已按主机记录恢复**本机身份**的统计（" + (applied?.Count ?? 0) + " 项；" + why + "）→ 之后本机统计由本机行为继续累加并上报（不再被主机值回填）");
        }

        /// <summary>
        /// Deltas flow only from host to clients, so a host, or any message from a positive
        /// clientId, refuses them outright. Accepted deltas update the identity's view in place,
        /// creating it when no snapshot has arrived yet; a stale revision is dropped whole.
        /// </summary>
        private void OnDelta(MessageContext context, PlayerStatsDelta message)
        {
            if (!m_attached) { return; }
            PlayerStatsChunk chunk;
            PlayerStatsWireError error;
            string reason;

            if (m_control?.IsHosting == true)
            {
                m_statsRejected += message?.Stats?.Count ?? 0;
                Problem("delta-direction", "主机收到统计增量（clientId=" + context.ClientId + "）→ 整条拒绝：增量只由主机下发，玩家端只上报完整快照");
                return;
            }
            if (context.ClientId > 0)
            {
                m_statsRejected += message?.Stats?.Count ?? 0;
                Problem("delta-direction", "客户端收到来自其它玩家端（clientId=" + context.ClientId + "）的统计增量 → 整条拒绝：只接受主机下发的数据");
                return;
            }

            m_statsMessagesRecv++;
            if (!PlayerStatsWire.TryDecodeDelta(message, out chunk, out error, out reason))
            {
                CountWireFailure(error);
                Problem("delta-decode", "统计增量解码失败（整条丢弃）：" + reason);
                return;
            }

            m_statsRecv += chunk.Stats.Count;
            m_achvRecv += chunk.Achievements.Count;

            // 旧 revision 不覆盖新值。
            if (chunk.Revision < m_lastRevision)
            {
                m_statsSkipped += chunk.Stats.Count + chunk.Achievements.Count;
                m_staleDeltas++;
                Problem("delta-stale:" + chunk.Identity, "统计增量 revision=" + chunk.Revision + " < 已应用 " + m_lastRevision + "（身份 " + DescribeKey(chunk.Identity) + "）→ 跳过（旧增量不覆盖新值）");
                return;
            }
            // Equal revisions pass because all chunks of one delta share a revision, so every
            // chunk after the first arrives with revision equal to m_lastRevision.
            if (chunk.Revision > m_lastRevision) { m_lastRevision = chunk.Revision; }

            ClientViewState view;
            if (!m_clientViews.TryGetValue(chunk.Identity, out view))
            {
                view = new ClientViewState { Identity = chunk.Identity, Name = chunk.PlayerName, IsHost = chunk.ClientId == 0 };
                m_clientViews[chunk.Identity] = view;
            }
            else if (!string.IsNullOrEmpty(chunk.PlayerName))
            {
                view.Name = chunk.PlayerName;
            }

            int newAchievements = 0;
            // The merge reports whether each entry was new, so repeated deltas do not inflate
            // achvApplied.
            foreach (AchievementUnlock unlock in chunk.Achievements)
            {
                if (!AchievementCatalog.IsKnown(unlock.Id)) { m_achvUnknown++; }
                bool added;
                string r;
                if (!view.Achievements.TryMerge(unlock, out added, out r)) { m_achvMalformed++; Problem("delta-achv:" + chunk.Identity, "合并成就 " + unlock.Id + " 失败：" + r + "（跳过该条）"); continue; }
                if (added) { newAchievements++; }
            }
            m_achvApplied += newAchievements;

            // A stat merge failure skips only that entry; the rest of the delta still applies.
            foreach (KeyValuePair<string, string> entry in chunk.Stats.Entries)
            {
                string r;
                if (!view.Stats.TrySet(entry.Key, entry.Value, out r)) { m_statsMalformed++; Problem("delta-stat:" + chunk.Identity, "合并统计 " + entry.Key + " 失败：" + r + "（跳过该条）"); }
            }
            m_deltasApplied++;

            if (!IsSelfIdentity(chunk.Identity)) { return; }
            // 本机身份的增量：恢复后本机说了算，回显的增量只计数、丢弃；恢复前并入恢复基线。
            if (m_selfRestored) { m_selfEchoStatsSkipped += chunk.Stats.Count; return; }
            if (m_desiredSelf == null) { m_desiredSelf = new PlayerStatSet(); }
            foreach (KeyValuePair<string, string> entry in chunk.Stats.Entries)
            {
                string r; m_desiredSelf.TrySet(entry.Key, entry.Value, out r);
            }
            // The restore runs here only after a snapshot has set m_selfRestoreReceived; until
            // then the merged entries wait for a snapshot to arrive.
            if (m_selfRestoreReceived) { TryApplySelfRestore("增量（恢复前）"); }
        }

        /// <summary>
        /// Shared by snapshot and report reassembly; a bad entry is counted and logged under the
        /// given key while the remaining entries still merge.
        /// </summary>
        private void MergeStats(PlayerStatsChunk chunk, PlayerStatSet target, string key)
        {
            foreach (KeyValuePair<string, string> entry in chunk.Stats.Entries)
            {
                string reason;
                if (!target.TrySet(entry.Key, entry.Value, out reason)) { m_statsMalformed++; Problem("merge-stat:" + key, "合并统计 " + entry.Key + " 失败：" + reason); }
            }
        }

        /// <summary>
        /// The added flag is not used here because CompleteSnapshot counts new achievements itself
        /// against the previous view.
        /// </summary>
        private void MergeAchievements(PlayerStatsChunk chunk, AchievementLedger target, string key)
        {
            foreach (AchievementUnlock unlock in chunk.Achievements)
            {
                string reason;
                bool added;
                if (!target.TryMerge(unlock, out added, out reason)) { m_achvMalformed++; Problem("merge-achv:" + key, "合并成就 " + unlock.Id + " 失败：" + reason); }
            }
        }

        /// <summary>
        /// Malformed stats and malformed achievements each have their own counter; every other
        /// decoder error lands in decodeFailures.
        /// </summary>
        private void CountWireFailure(PlayerStatsWireError error)
        {
            switch (error)
            {
                case PlayerStatsWireError.StatsMalformed: m_statsMalformed++; break;
                case PlayerStatsWireError.AchievementMalformed: m_achvMalformed++; break;
                default: m_decodeFailures++; break;
            }
        }

        // ================= 客户端收尾 =================

        private void TickClient(long nowMs)
        {
            // While disconnected it only records the disconnect once, marking the session stale so
            // the next connection resets it. While connected, session tracking runs every tick,
            // but ownership, restore retries and reporting are throttled to the reconcile
            // interval.
            bool connected = m_transport != null && m_transport.IsConnected;
            if (!connected)
            {
                if (m_clientWasConnected)
                {
                    m_clientWasConnected = false;
                    m_sessionStale = true;
                    Info("统计同步：连接已断开 → 停止上报，本机统计留在本机（重连后主机会重发本机身份的恢复快照）");
                }
                return;
            }

            TrackClientSession();

            if (nowMs - m_lastReconcileMs < ClientReconcileIntervalMs) { return; }
            m_lastReconcileMs = nowMs;

            // 下载世界带着主机 PlayerData 进来：先把本机玩家槽位的统计与之分离。
            EnsureLocalStatsOwnership();

            // 还没恢复：按记录基线持续重试。
            if (m_desiredSelf != null && m_selfRestoreReceived)
            {
                // A restore still pending after a failed apply is retried and the rest of the
                // reconcile skipped, so nothing is reported until local stats hold the host's
                // record values.
                TryApplySelfRestore("重试");
                return;
            }
            if (!m_selfRestored)
            {
                // The wait clock starts on the first unrestored reconcile and the warning fires
                // once, e.g. starting at 3000 ms it comes on the first reconcile at or after 13000
                // ms. Reporting stays off until restoration, so unrestored local values cannot
                // overwrite the stored record.
                if (m_selfRestoreWaitSinceMs == 0) { m_selfRestoreWaitSinceMs = nowMs; }
                if (!m_selfRestorePendingLogged && nowMs - m_selfRestoreWaitSinceMs >= SelfRestorePendingLogMs)
                {
                    m_selfRestorePendingLogged = true;
                    Problem("self-restore-pending", "还没有收到主机按本机身份下发的统计恢复快照 → 本机统计只在本机显示，暂不上报（避免用未恢复的值覆盖记录里的旧进度；主机恢复后开始上报）");
                }
                return;
            }

            ReportSelf(nowMs);
        }

        /// <summary>下载世界时把主机 PlayerData 与本机玩家槽位的统计 / 会话解绑；失败结构化记录。</summary>
        private void EnsureLocalStatsOwnership()
        {
            // Called on every reconcile; only a Failed result is counted and logged, any other
            // result passes silently.
            if (m_port == null) { return; }
            string reason;
            if (m_port.EnsureLocalStatsOwnership(out reason) == LocalStatsOwnership.Failed)
            {
                m_ownershipFailures++;
                Problem("local-ownership", "无法把下载世界带来的主机统计从本机玩家槽位分离（统计面板会显示主机角色的数据）：" + reason);
            }
        }

        private void ReportSelf(long nowMs)
        {
            // Gating order: capture throttle, local identity, a successful capture, then change or
            // heartbeat. m_lastReportMs advances only after a successful capture, so a failed
            // capture is retried at the next reconcile; after a report at 1.0 s, a change at 1.4 s
            // goes out no earlier than 2.0 s, and unchanged stats still go out every 10 s.
            if (nowMs - m_lastReportMs < ClientReportIntervalMs) { return; }   // <= 1/s
            string identity = m_port.LocalIdentity ?? string.Empty;
            if (identity.Length == 0)
            {
                m_reportIdentityMissing++;
                Problem("report-identity-missing", "本机身份不可用（UserId.dat 为空）→ 无法把本机统计上报给主机（主机也无法按稳定身份绑定；本机统计仍在本机显示）");
                return;
            }

            PlayerStatsWorldView self;
            string reason;
            if (!m_port.TryCaptureLocal(out self, out reason) || self?.Stats == null)
            {
                m_statsCaptureFailures++;
                Problem("client-capture", "读取本机玩家统计失败（本机上报跳过）：" + reason);
                return;
            }
            m_lastReportMs = nowMs;

            bool changed = m_lastReportedSelf == null || !self.Stats.ContentEquals(m_lastReportedSelf);
            bool heartbeat = nowMs - m_lastReportSentMs >= ClientReportHeartbeatMs;
            if (!changed && !heartbeat) { m_reportsSkipped++; return; }

            int clientId = m_transport.LocalClientId;
            if (clientId < 0) { clientId = 0; }   // 还没分到编号时按 0 上报
            List<PlayerStatsSnapshot> chunks;
            string encodeReason;
            // Reports draw batch numbers from the same counter as the host path; only one role
            // runs at a time and the host only tests generations for equality.
            m_generationCounter++;
            // Reports carry an empty achievement list because the host refuses any report that
            // contains achievements.
            if (!PlayerStatsWire.TryEncodeSnapshot(clientId, identity, self.Name, m_generationCounter, self.Stats, System.Array.Empty<AchievementUnlock>(), out chunks, out encodeReason))
            {
                m_encodeFailures++;
                Problem("report-encode", "本机统计上报编码失败（下个周期重试）：" + encodeReason);
                return;
            }

            foreach (PlayerStatsSnapshot chunk in chunks)
            {
                // A failed send stops mid-report and leaves m_lastReportedSelf and
                // m_lastReportSentMs unchanged, so a later cycle sends again, either as a change
                // or because the heartbeat is still due, and its new generation restarts host
                // reassembly.
                if (!m_transport.TrySend(MessageType.PlayerStatsSnapshot, chunk.ToByteArray()))
                {
                    m_reportSendFailures++;
                    Problem("report-send", "本机统计上报发送失败（通道背压 / 未连接；下个周期重试，不假装成功）");
                    return;
                }
                m_statsMessagesSent++;
                m_statsSent += chunk.Stats.Count;
            }
            m_reportsSent++;
            m_reportChunks += chunks.Count;
            m_lastReportSentMs = nowMs;
            m_lastReportedSelf = self.Stats.Clone();
        }

        // The session-change check runs before a snapshot from the host is applied (OnSnapshot)
        // as well as each tick, so a rejoin's restore snapshot is never cleared by a late reset.
        private void TrackClientSession()
        {
            string hostIdentity = m_transport.HostIdentity ?? string.Empty;
            int localClientId = m_transport.LocalClientId;
            // On the first call after connecting, a reset happens if the last session was marked
            // stale or a previously known host identity or clientId differs, e.g. last id 3 and
            // now 5.
            if (!m_clientWasConnected)
            {
                m_clientWasConnected = true;
                bool hostChanged = m_lastHostIdentity.Length > 0 && !string.Equals(m_lastHostIdentity, hostIdentity, StringComparison.Ordinal);
                bool idChanged = m_lastLocalClientId >= 0 && localClientId != m_lastLocalClientId;
                if (m_sessionStale || hostChanged || idChanged) { ResetClientSession("重连 / 换了主机"); }
                m_sessionStale = false;
            }
            // Here too an unassigned id (-1) or empty host identity becoming known is not a change:
            // the id arrives after the new session's restore snapshot, which must survive it.
            else if ((m_lastLocalClientId >= 0 && localClientId != m_lastLocalClientId)
                || (m_lastHostIdentity.Length > 0 && !string.Equals(m_lastHostIdentity, hostIdentity, StringComparison.Ordinal)))
            {
                ResetClientSession("重连 / 通道编号或主机身份变化");
            }
            // The observed values are saved on every call so the next comparison is against the
            // latest connection state.
            m_lastLocalClientId = localClientId;
            m_lastHostIdentity = hostIdentity;
        }

        /// <summary>
        /// Clears every client-side copy of host data, the restore state and the revision floor so
        /// the new session's snapshots and deltas start from scratch; counters, m_lastReconcileMs
        /// and the batch counter are left as they are.
        /// </summary>
        private void ResetClientSession(string why)
        {
            m_clientViews.Clear();
            m_pendingSnapshots.Clear();
            m_desiredSelf = null;
            m_selfRestoreReceived = false;
            m_selfRestored = false;
            m_lastReportedSelf = null;
            m_lastReportMs = 0;
            m_lastReportSentMs = 0;
            m_selfRestoreWaitSinceMs = 0;
            m_selfRestorePendingLogged = false;
            m_lastRevision = 0;
            m_unknownSelfNames.Clear();
            Info("统计同步会话已重置（" + why + "）：清空上一轮主机的统计 / 成就副本；本机 PlayerStats 保持本机身份的值，等主机重发本机身份的恢复快照");
        }

        // ================= 展示接口 =================

        public IReadOnlyList<SyncedPlayerState> SnapshotPlayers()
        {
            // Reads host tracking when hosting and client views otherwise. The 8-player cap
            // applies while collecting, before sorting, so with more than 8 entries the ones shown
            // follow dictionary enumeration order; the sort then puts the host first, then this
            // player, then names in ordinal order.
            List<SyncedPlayerState> result = new List<SyncedPlayerState>();
            string mine = m_port?.LocalIdentity ?? string.Empty;

            if (m_control?.IsHosting == true)
            {
                foreach (HostPeerState state in m_hostPeers.Values)
                {
                    if (result.Count >= MaxDisplayPlayers) { break; }
                    // A host entry counts as self when its identity equals the local identity;
                    // DisplayStats is preferred and LastSent is the fallback.
                    result.Add(ToState(state.Identity, state.Name, state.ClientId == 0, string.Equals(state.Identity, mine, StringComparison.Ordinal),
                        state.DisplayStats ?? state.LastSent, state.Achievements));
                }
            }
            else
            {
                foreach (ClientViewState view in m_clientViews.Values)
                {
                    if (result.Count >= MaxDisplayPlayers) { break; }
                    result.Add(ToState(view.Identity, view.Name, view.IsHost, string.Equals(view.Identity, mine, StringComparison.Ordinal), view.Stats, view.Achievements));
                }
            }

            result.Sort(delegate (SyncedPlayerState a, SyncedPlayerState b)
            {
                if (a.IsHost != b.IsHost) { return a.IsHost ? -1 : 1; }
                if (a.IsSelf != b.IsSelf) { return a.IsSelf ? -1 : 1; }
                return string.CompareOrdinal(a.Name, b.Name);
            });
            return result;
        }

        /// <summary>
        /// Stats are cloned, with an empty set standing in for null, and ledger entries are copied
        /// into a fresh list.
        /// </summary>
        private static SyncedPlayerState ToState(string identity, string name, bool isHost, bool isSelf, PlayerStatSet stats, AchievementLedger achievements)
        {
            List<AchievementUnlock> entries = new List<AchievementUnlock>();
            if (achievements != null) { entries.AddRange(achievements.Entries); }
            return new SyncedPlayerState(identity, name, isSelf, isHost, stats?.Clone() ?? new PlayerStatSet(), entries);
        }

        /// <summary>
        /// 玩家自己的统计视图（统计面板「本人」段用）。
        /// </summary>
        /// <returns>
        /// true 当且仅当本轮拿到了一份可读出的视图：
        ///   • 主机：本机稳定身份已进入 <see cref="HostPeerState"/> 跟踪（主机抓到本机 PlayerData 之后）。
        ///   • 客户端：已经收到过主机按本机身份下发的快照。
        /// false（并给原因）= 这一轮没有可读的视图：未连接 / 身份不可用 /
        /// 恢复快照还没到 / 主机还没抓到本机。面板据此显示「等待主机」，不当成 0 展示。
        /// </returns>
        public bool TryGetSelf(out SyncedPlayerState self, out string reason)
        {
            self = null;
            string mine = m_port?.LocalIdentity ?? string.Empty;
            if (mine.Length == 0)
            {
                reason = "本机身份不可用（UserId.dat 为空）→ 无法对应主机的统计身份";
                return false;
            }
            // On a host the match is by identity alone, the first matching entry wins, and the
            // result is flagged both host and self.
            if (m_control?.IsHosting == true)
            {
                foreach (HostPeerState state in m_hostPeers.Values)
                {
                    if (string.Equals(state.Identity, mine, StringComparison.Ordinal))
                    {
                        self = ToState(state.Identity, state.Name, true, true,
                            state.DisplayStats ?? state.LastSent, state.Achievements);
                        reason = null;
                        return true;
                    }
                }
                reason = "主机本机角色还没有进入世界（等主机抓取到本机 PlayerData）";
                return false;
            }
            ClientViewState view;
            // Clients answer from the view map, so after a session reset this returns false until
            // a snapshot or delta for this identity recreates the view.
            if (!m_clientViews.TryGetValue(mine, out view))
            {
                reason = "还没有收到主机为本机身份下发的统计快照" +
                         (m_clientWasConnected ? string.Empty : "（当前没有连接）");
                return false;
            }
            self = ToState(view.Identity, view.Name, view.IsHost, true,
                view.Stats.Clone(), view.Achievements);
            reason = null;
            return true;
        }

        /// <summary>
        /// Builds plain text from SnapshotPlayers, so it shares that method's cap and order. Each
        /// player lists at most 40 stats and 32 achievements, e.g. 45 stats print 40 lines then "…
        /// (5 more)"; the status line closes the report whether or not any player is listed.
        /// </summary>
        public string BuildReport()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Statistics & achievements synced through the host.");
            builder.AppendLine("Each player's statistics are computed on that player's own client; the host stores them per identity and decides achievements.");
            builder.AppendLine();

            IReadOnlyList<SyncedPlayerState> players = SnapshotPlayers();
            if (players.Count == 0)
            {
                builder.AppendLine("No synced player data yet.");
                builder.AppendLine(m_control?.IsHosting == true
                    ? "The host has not captured its own or any client player yet."
                    : "Not connected to a room, or the host has not sent the first snapshot yet.");
                builder.AppendLine();
                builder.AppendLine(StatusLine());
                return builder.ToString();
            }

            foreach (SyncedPlayerState p in players)
            {
                // Host takes precedence over self in the tag, so a host reading its own report
                // sees [Host].
                string tag = p.IsHost ? "[Host]" : (p.IsSelf ? "[You]" : "[Client]");
                builder.AppendLine(tag + " " + (string.IsNullOrEmpty(p.Name) ? "(no name)" : p.Name) + "  (" + DescribeKey(p.Identity) + ")");
                builder.AppendLine("  Statistics:");
                int statsShown = 0;
                foreach (KeyValuePair<string, string> entry in p.Stats.Entries)
                {
                    if (statsShown++ >= MaxReportStats) { builder.AppendLine("    … (" + (p.Stats.Count - MaxReportStats) + " more)"); break; }
                    builder.AppendLine("    " + entry.Key + " = " + entry.Value);
                }
                if (p.Stats.Count == 0) { builder.AppendLine("    (none synced)"); }
                builder.AppendLine("  Achievements:");
                int achShown = 0;
                foreach (AchievementUnlock unlock in p.Achievements)
                {
                    if (achShown++ >= MaxReportAchievements) { builder.AppendLine("    …"); break; }
                    builder.AppendLine("    " + AchievementCatalog.Describe(unlock.Id) + " · " + FormatUtc(unlock.UnlockedUtcSeconds));
                }
                if (p.Achievements.Count == 0) { builder.AppendLine("    (none unlocked)"); }
                builder.AppendLine();
            }
            builder.AppendLine(StatusLine());
            return builder.ToString();
        }

        /// <summary>
        /// Seconds outside the range DateTimeOffset accepts fall back to the raw number instead of
        /// throwing.
        /// </summary>
        private static string FormatUtc(long utcSeconds)
        {
            try
            {
                DateTime utc = DateTimeOffset.FromUnixTimeSeconds(utcSeconds).UtcDateTime;
                return utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
            }
            catch (ArgumentOutOfRangeException)
            {
                return utcSeconds.ToString(CultureInfo.InvariantCulture) + " (raw UTC seconds)";
            }
        }

        /// <summary>
        /// One line with role, attachment, table sizes and every counter; Tick logs it every
        /// SummaryLogMs and Detach logs it on the way out.
        /// </summary>
        public string StatusLine()
        {
            return "player-stats: role=" + (m_control?.IsHosting == true ? "host" : "client") +
                " attached=" + m_attached + " peers=" + m_hostPeers.Count + " views=" + m_clientViews.Count +
                " statsSent=" + m_statsSent + " statsRecv=" + m_statsRecv +
                " statsApplied=" + m_statsApplied + " statsRejected=" + m_statsRejected +
                " statsSkipped=" + m_statsSkipped + " statsMalformed=" + m_statsMalformed +
                " statsSendFailures=" + m_statsSendFailures + " statsNoRecipients=" + m_statsNoRecipients +
                " statsApplyFailures=" + m_statsApplyFailures + " statsCaptureFailures=" + m_statsCaptureFailures +
                " statsMessagesSent=" + m_statsMessagesSent + " statsMessagesRecv=" + m_statsMessagesRecv +
                " reportsSent=" + m_reportsSent + " reportChunks=" + m_reportChunks + " reportSendFailures=" + m_reportSendFailures + " reportsSkipped=" + m_reportsSkipped +
                " reportsRecv=" + m_reportsRecv + " reportChunksRecv=" + m_reportChunksRecv + " reportsApplied=" + m_reportsApplied +
                " reportsUnchanged=" + m_reportUnchanged + " reportRejected=" + m_reportRejected + " reportMalformed=" + m_reportMalformed +
                " reportIdentityMismatch=" + m_reportIdentityMismatch + " reportSenderUnknown=" + m_reportSenderUnknown + " reportIdentityMissing=" + m_reportIdentityMissing +
                " selfEchoSkipped=" + m_selfEchoStatsSkipped + " selfSnapshotDuplicates=" + m_selfSnapshotDuplicates + " selfRestored=" + m_selfRestored + " ownershipFailures=" + m_ownershipFailures +
                " achvSent=" + m_achvSent + " achvRecv=" + m_achvRecv + " achvApplied=" + m_achvApplied + " achvUnknown=" + m_achvUnknown +
                " achvMalformed=" + m_achvMalformed + " achvEvaluateSkipped=" + m_achvEvaluateSkipped + " achvRecordRejected=" + m_achvRecordRejected +
                " snapshotsSent=" + m_snapshotsSent + " deltasSent=" + m_deltasSent +
                " snapshotsApplied=" + m_snapshotsApplied + " deltasApplied=" + m_deltasApplied +
                " staleDeltas=" + m_staleDeltas + " duplicateChunks=" + m_duplicateChunks + " encodeFailures=" + m_encodeFailures + " decodeFailures=" + m_decodeFailures +
                " hostPolls=" + m_hostPolls + " hostChanges=" + m_hostChanges + " hostCaptureFailures=" + m_hostCaptureFailures +
                " recordLoads=" + m_recordLoads + " recordMissing=" + m_recordMissing + " recordLoadFailures=" + m_recordLoadFailures +
                " recordStores=" + m_recordStores + " recordStoreFailures=" + m_recordStoreFailures +
                " identityDegraded=" + m_identityDegraded + " identityChanges=" + m_identityChanges + " duplicateIdentities=" + m_duplicateIdentities +
                " applyRuns=" + m_statsApplyRuns + " logSuppressed=" + m_suppressedProblems;
        }

        private string Summary() { return StatusLine(); }
        /// <summary>
        /// Info and Error do nothing until Attach has stored a context, so messages before then are
        /// dropped.
        /// </summary>
        private void Info(string message) { if (m_context != null) { m_context.Diagnostics.Info(m_descriptor.Id, message); } }
        private void Error(string message) { if (m_context != null) { m_context.Diagnostics.Error(m_descriptor.Id, message, null); } }
        private void LogInfo(string message) { Info(message); }

        /// <summary>问题性日志按 key 节流（10 s 合并）。</summary>
        private void Problem(string key, string message)
        {
            // Throttling uses the m_now clock rather than tick time and works per key, e.g. a key
            // logged at 5000 ms is suppressed at 12000 ms (7000 < 10000) and logged again at 15000
            // ms; callers have already bumped their counters, so only the warning is lost.
            long now = (long)(m_now() * 1000.0);
            long last;
            if (m_lastProblemMs.TryGetValue(key, out last) && now - last < ProblemLogMs) { m_suppressedProblems++; return; }
            m_lastProblemMs[key] = now;
            if (m_context != null) { m_context.Diagnostics.Warn(m_descriptor.Id, message + "（同类日志每 " + (ProblemLogMs / 1000) + " 秒最多一条）"); }
        }

        /// <summary>
        /// Copies the ledger's entries into a list for the encoder; a null ledger yields an empty
        /// list.
        /// </summary>
        private static List<AchievementUnlock> AchievementList(AchievementLedger ledger)
        {
            List<AchievementUnlock> list = new List<AchievementUnlock>();
            if (ledger != null) { list.AddRange(ledger.Entries); }
            return list;
        }

        /// <summary>记录键脱敏：user:&lt;hex前8&gt; → 只露前缀更省日志；其它原样。</summary>
        public static string DescribeKey(string key)
        {
            // Keys without the user prefix pass through unchanged; user keys keep at most 8
            // characters after the prefix, e.g. "user:abcdef0123" becomes "user:abcdef01..." while
            // "user:abc" stays as is.
            if (string.IsNullOrEmpty(key)) { return "(none)"; }
            if (!key.StartsWith("user:", StringComparison.Ordinal)) { return key; }
            string hex = key.Substring("user:".Length);
            return hex.Length > 8 ? "user:" + hex.Substring(0, 8) + "..." : key;
        }
    }
}
