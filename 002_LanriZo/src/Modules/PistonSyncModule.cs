/*
 * Sends the motion animations of moving block groups (piston moves and collapses) from host to
 * players, and plays them back on each player. On the host, start and end notifications from the
 * piston port are queued. Each Tick flushes them in batches to every peer whose interest window
 * covers the batch. Each end goes out only if its matching start reached someone, and
 * m_sentStartIds links the two. On a player, each message is decoded, checked by the shared
 * orderer for duplicates and stale order, then handed to the port to present or cancel a local
 * animation. Nothing happens in Tick until Attach has found both transport and control ports, and
 * connection changes reset or clear the shared state.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Piston;
using MovingBlockKind = LanriZo.Net.MovingBlockKind;

namespace LanriZo.Modules
{
    /// <summary>
    /// <para>
    /// LanriZo 移动组运动表现（活塞 / 塌落）模块。
    /// </para>
    /// <para>
    ///   <b>主机侧</b>：订阅端口的"运动开始 / 结束"通知 → 排队到下一次 Tick → 每 tick 合批成
    ///   <c>PistonMoveEvent</c> / <c>PistonMoveEnd</c> → 按逐玩家兴趣窗口定向发给每个玩家端，不广播成全服。
    /// </para>
    /// <para>
    ///   <b>客户端侧（玩家端）</b>：接收 <c>PistonMoveEvent</c> / <c>PistonMoveEnd</c> → 解码 →
    ///   事件闸门排序 / 去重 → 交给本地端口表现或移除动画。<b>不改世界格、不生成实体</b>。
    /// </para>
    /// <para>
    /// 主机的格变化照常走 <c>CellChange</c>；本模块只负责运动动画的表现。
    /// 结束消息只移除本地动画，不替本地补最终状态。
    /// </para>
    /// </summary>
    public sealed class PistonSyncModule :
        IMultiplayerModule,
        IZalneRexMessageModule
    {
        // ------------------------------------------------------------------ 数值常量

        private const int SummaryLogMs = 10000;
        /// <summary>
        /// Minimum gap between two warnings with the same key in LogProblem. SummaryLogMs above is
        /// the interval between the periodic summary lines written by Tick.
        /// </summary>
        private const int ProblemLogMs = 5000;

        // ------------------------------------------------------------------ 注入的端口

        private readonly ModuleDescriptor m_descriptor;
        /// <summary>
        /// Used by both sides: the host listens to its start and end events, and the player calls
        /// Present, Cancel and AbortAll on it. Pump runs every attached tick.
        /// </summary>
        private readonly IPistonMovePort m_port;

        /// <summary>
        /// Stored before any port lookup in Attach, so Log and LogProblem can write diagnostics
        /// even when Attach returns early.
        /// </summary>
        private IModuleContext m_context;
        private global::LanriZo.Net.ITransportPort m_transport;
        /// <summary>
        /// IsHosting on this port decides direction. Host code paths queue and send, and player
        /// handlers reject messages while it is true.
        /// </summary>
        private ITransportControlPort m_control;
        private IPeerBroadcastPort m_broadcast;          // 可空
        private global::LanriZo.Net.IMessageRegistryPort m_messages;
        /// <summary>
        /// When null, PeerInRange returns true for every peer, so range filtering falls to the
        /// player's own Present outcome.
        /// </summary>
        private IPistonPeerViewportPort m_peerView;      // 可空（没有则全部照发，只靠客户端过滤）

        /// <summary>
        /// Set only at the end of an Attach that got both transport and control ports, and cleared
        /// by Detach. Tick returns at once while it is false.
        /// </summary>
        private bool m_attached;
        /// <summary>
        /// Previous tick's connection state. Comparing it with the current one finds the connect
        /// and disconnect edges handled in Tick.
        /// </summary>
        private bool m_wasConnected;
        /// <summary>
        /// Millisecond timestamp of the last periodic summary, measured from tick.Now. It starts at
        /// zero, so the first summary appears once Now reaches 10 seconds.
        /// </summary>
        private long m_lastSummaryMs;
        /// <summary>
        /// Last event id handed out. Start and end batches share this one sequence through
        /// NextEventId.
        /// </summary>
        private uint m_nextEventId;

        // ------------------------------------------------------------------ 事件闸门

        private readonly PistonMoveOrderer m_orderer = new PistonMoveOrderer(512);

        // ------------------------------------------------------------------ 计数器（供状态汇总）

        private long m_moveSent;
        /// <summary>
        /// Host-side counters shown by Summary. Detach does not reset them, so they add up across
        /// attach cycles.
        /// </summary>
        private long m_moveCells;
        private long m_peersSent;
        private long m_sendFailed;
        private long m_startMessages;
        private long m_endMessages;
        private long m_noRecipients;
        private long m_skippedPeers;
        private long m_peerUnknownPosition;
        private long m_peerUnknownWindow;
        private long m_peerViewUnavailable;
        private long m_pendingDropped;
        private long m_encodeFailed;
        private long m_hostRejected;
        private long m_hostIdle;
        private long m_endUnsent;

        /// <summary>
        /// Player-side counters for piston moves. The m_collapsing* group below mirrors them for
        /// collapsing moves, and both are counted per move inside a message, not per message.
        /// </summary>
        private long m_recvMessages;
        private long m_recvMoves;
        private long m_applied;
        private long m_presented;
        private long m_replaced;
        private long m_skippedDistance;
        private long m_skippedCap;
        private long m_skippedChunk;
        private long m_skippedCell;
        private long m_skippedNoPlayer;
        private long m_malformed;
        private long m_duplicate;
        private long m_stale;
        private long m_rejectedDirection;
        private long m_presentFailed;
        private long m_finished;
        private long m_aborted;
        private long m_endUnknown;

        // 塌落运动事件（主机发出 / 客户端收到）计数
        private long m_collapsingSent;
        private long m_collapsingEndSent;
        private long m_collapsingEndUnsent;
        private long m_collapsingRecv;
        private long m_collapsingEndRecv;
        private long m_collapsingApplied;
        private long m_collapsingPresented;
        private long m_collapsingReplaced;
        private long m_collapsingSkippedDistance;
        private long m_collapsingSkippedCap;
        private long m_collapsingSkippedChunk;
        private long m_collapsingSkippedCell;
        private long m_collapsingSkippedNoPlayer;
        private long m_collapsingPresentFailed;
        private long m_collapsingMalformed;
        private long m_collapsingDuplicate;
        private long m_collapsingStale;
        private long m_collapsingFinished;
        private long m_collapsingAborted;
        private long m_collapsingEndUnknown;
        /// <summary>
        /// Collapsing ends whose Completed flag was set, counted in addition to
        /// m_collapsingFinished.
        /// </summary>
        private long m_collapsingTarget;
        private long m_collapsingHostRejected;

        /// <summary>
        /// Starts reported this tick, waiting for FlushHostQueues. A failed TryAdd is counted in
        /// m_pendingDropped rather than dropped silently.
        /// </summary>
        private readonly PistonMoveAccumulator m_pendingStarts = new PistonMoveAccumulator();
        /// <summary>
        /// Ends waiting for the next flush, capped at PistonMovePolicy.MaxPendingMoves by
        /// OnHostMoveEnded. Each entry already carries the event id of its start batch.
        /// </summary>
        private readonly List<PistonMoveEndData> m_pendingEnds = new List<PistonMoveEndData>(32);
        /// <summary>
        /// Maps a moving group's key to the event id of the start batch that reached at least one
        /// peer. OnHostMoveEnded uses and removes the entry. A key missing here means its end is
        /// never sent.
        /// </summary>
        private readonly Dictionary<MovingBlockKey, uint> m_sentStartIds = new Dictionary<MovingBlockKey, uint>();

        /// <summary>
        /// Player ids added by ClientJoined and removed by ClientLeft. This set is the only
        /// recipient list SendToPeers uses.
        /// </summary>
        private readonly HashSet<int> m_peers = new HashSet<int>();
        /// <summary>
        /// Reused copy of m_peers. The send loop iterates this copy rather than the set, so changes
        /// to the set during sends do not disturb the loop.
        /// </summary>
        private readonly List<int> m_peerScratch = new List<int>();
        /// <summary>
        /// Last warning time per LogProblem key. Keys that embed a client id or error text are
        /// throttled on their own.
        /// </summary>
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);

        // ================================================================ 构造

        public PistonSyncModule(IPistonMovePort port)
        {
            // The port is needed for both directions, so a null one fails at construction rather
            // than on first use.
            if (port == null) throw new ArgumentNullException(nameof(port));
            m_port = port;
            // Declares a dependency on the "transport" capability and offers
            // "piston.presentation". It is marked hot-pluggable, which fits Detach clearing all
            // local state.
            m_descriptor = new ModuleDescriptor(
                "piston-sync",
                "移动组运动表现同步（活塞 / 塌落，主机权威 / 客户端表现）")
            {
                RequiresCapabilities = new[] { "transport" },
                ProvidesCapabilities = new[] { "piston.presentation" },
                HotPluggable = true
            };
        }

        public ModuleDescriptor Descriptor
        {
            get { return m_descriptor; }
        }

        public string ModuleId
        {
            get { return m_descriptor.Id; }
        }

        /// <summary>
        /// Joins the counter summary with the port's own description, the same pair Tick logs
        /// periodically.
        /// </summary>
        public string StatusLine()
        {
            return "piston-sync: " + Summary() + " · " + m_port.Describe();
        }

        // ================================================================ IMultiplayerModule

        public void Attach(IModuleContext context)
        {
            m_context = context;

            global::LanriZo.Net.ITransportPort transport;
            // Without transport the method returns before any event subscription, leaving
            // m_attached false. Tick then does nothing, and Detach only unhooks the port events.
            if (!context.TryGetPort(out transport) || transport == null)
            {
                Log("没有拿到传输端口（transport 能力缺失）→ 活塞运动同步不启用");
                return;
            }
            m_transport = transport;

            ITransportControlPort control;
            // Control is also required, because every host or player branch reads IsHosting.
            // Without it the module stays inert rather than picking a direction.
            if (!context.TryGetPort(out control) || control == null)
            {
                Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，活塞运动同步不启用（不猜方向）");
                return;
            }
            m_control = control;

            IPeerBroadcastPort broadcast;
            // Optional. It is only read for the online player count in the "no-peers" warning,
            // which shows -1 when the port is missing.
            if (context.TryGetPort(out broadcast) && broadcast != null)
            {
                m_broadcast = broadcast;
            }
            else
            {
                m_broadcast = null;
                Log("警告：没有拿到广播端口（IPeerBroadcastPort）→ 只能按 ClientJoined/ClientLeft 维护玩家端列表（拿不到在线人数诊断）");
            }

            global::LanriZo.Net.IMessageRegistryPort messages;
            // Hands this module to the message registry, which receives the two handlers declared
            // in Register. Without it the player side never sees PistonMoveEvent or PistonMoveEnd.
            if (context.TryGetPort(out messages) && messages != null)
            {
                m_messages = messages;
                messages.Registry.RegisterModule(this);
            }
            else
            {
                Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到活塞运动消息");
            }

            IPistonPeerViewportPort peerView;
            // Optional. Its absence sends every batch to every sendable peer, and each call counts
            // m_peerViewUnavailable.
            if (context.TryGetPort(out peerView) && peerView != null)
            {
                m_peerView = peerView;
            }
            else
            {
                m_peerView = null;
                Log("警告：没有拿到玩家端视图端口（IPistonPeerViewportPort）→ 无法按距离过滤，所有在线玩家端都会收到活塞运动（客户端仍按可见范围自行过滤并计数）");
            }

            // Subscriptions happen only after both required ports are present, and m_attached is
            // set last, so Tick never runs with a half-built module.
            m_port.HostPistonMoveStarted += OnHostMoveStarted;
            m_port.HostPistonMoveEnded += OnHostMoveEnded;
            m_port.ClientMoveAborted += OnClientMoveAborted;
            m_transport.ClientJoined += OnPeerJoined;
            m_transport.ClientLeft += OnPeerLeft;
            m_attached = true;

            Log("移动组运动同步模块就绪（活塞 / 塌落）：主机 = 每次运动开始 / 结束各一条（同 tick 合批，按兴趣窗口定向发送）；客户端 = 解码 / 排序去重 / 距离判定后在本地 SubsystemMovingBlocks 建只表现集合，结束消息移除（不写格 / 不生成实体）");
        }

        /// <summary>
        /// Clears any handlers already owned by this module id before adding the two new ones, so
        /// registering twice leaves one handler per message type.
        /// </summary>
        public void Register(MessageRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            registry.UnregisterOwner(ModuleId);

            registry.Register<PistonMoveEvent>(
                (int)MessageType.PistonMoveEvent,
                PistonMoveEvent.Parser,
                new DelegateMessageHandler<PistonMoveEvent>(OnPistonMoveEvent),
                ModuleId);

            registry.Register<PistonMoveEnd>(
                (int)MessageType.PistonMoveEnd,
                PistonMoveEnd.Parser,
                new DelegateMessageHandler<PistonMoveEnd>(OnPistonMoveEnd),
                ModuleId);
        }

        /// <summary>
        /// The summary is captured before AbortAll, so the closing log line shows counters without
        /// the animations abandoned by this detach.
        /// </summary>
        public void Detach(ModuleDetachReason reason)
        {
            string before = Summary();
            m_port.HostPistonMoveStarted -= OnHostMoveStarted;
            m_port.HostPistonMoveEnded -= OnHostMoveEnded;
            m_port.ClientMoveAborted -= OnClientMoveAborted;
            // m_transport stays null if Attach stopped at the first check. The try blocks keep a
            // throwing unsubscribe from stopping the rest of the teardown.
            if (m_transport != null)
            {
                try { m_transport.ClientJoined -= OnPeerJoined; } catch (Exception) { }
                try { m_transport.ClientLeft -= OnPeerLeft; } catch (Exception) { }
            }
            if (m_messages != null)
            {
                try { m_messages.Registry.UnregisterOwner(ModuleId); } catch (Exception) { }
                m_messages = null;
            }

            // 模块下线时放弃所有本地运动动画
            int alive, aliveDoor, aliveCollapsing;
            // Returns the total number of abandoned animations plus the piston and collapsing
            // shares, which feed the two abort counters.
            alive = m_port.AbortAll("detach", out aliveDoor, out aliveCollapsing);
            m_aborted += aliveDoor;
            m_collapsingAborted += aliveCollapsing;
            // All queues, start tracking, peers, ordering state and log throttles are cleared, so
            // a later Attach starts fresh apart from the counters.
            m_pendingStarts.Reset();
            m_pendingEnds.Clear();
            m_sentStartIds.Clear();
            m_peers.Clear();
            m_orderer.Reset();
            m_lastProblemMs.Clear();
            m_attached = false;
            Log("移动组运动同步模块下线（" + reason + "，放弃本地动画 " + alive + " 条：活塞 " + aliveDoor + " / 塌落 " + aliveCollapsing + "）：" + before);
        }

        // ================================================================ 每帧

        public void Tick(in ModuleTickContext tick)
        {
            // Covers both "never attached" and "attach found no transport or control".
            if (!m_attached)
            {
                return;
            }

            // 先驱动本地动画
            m_port.Pump();

            // A null transport counts as disconnected, which keeps the edge logic below
            // consistent.
            bool connected = m_transport != null && m_transport.IsConnected;
            if (connected && !m_wasConnected)
            {
                // 新连接：事件闸门 / 去重状态归零（新会话重新编号）。
                m_orderer.Reset();
                Log("活塞运动：连接已建立 → 事件闸门已重置（旧会话的 event_id 不再复用）");
            }
            else if (!connected && m_wasConnected)
            {
                // 断开：放弃本地动画并清空待发送队列。
                int alive, aliveDoor, aliveCollapsing;
                // On the falling edge, local animations are abandoned and all host queues and
                // start tracking are dropped. Ends for starts sent before the drop can no longer
                // be matched and are counted as unsent.
                alive = m_port.AbortAll("disconnected", out aliveDoor, out aliveCollapsing);
                m_aborted += aliveDoor;
                m_collapsingAborted += aliveCollapsing;
                m_peers.Clear();
                m_sentStartIds.Clear();
                m_pendingStarts.Reset();
                m_pendingEnds.Clear();
                Log("移动组运动：连接已断开 → 放弃 " + alive + " 条本地动画（活塞 " + aliveDoor + " / 塌落 " + aliveCollapsing + "）并清空待发送队列（最终状态等重新连上后由主机 CellChange 覆盖）");
            }
            m_wasConnected = connected;

            if (connected)
            {
                // Only the host flushes. Players do their work in the message handlers, and a
                // player's queues stay empty because OnHostMoveStarted does not enqueue there.
                if (m_control?.IsHosting == true)
                {
                    FlushHostQueues();
                }
            }

            // Converts seconds to milliseconds. For example, with m_lastSummaryMs at 10000 and Now
            // at 19.5, the gap is 9500, so nothing is logged until Now reaches 20.0.
            long nowMs = (long)(tick.Now * 1000d);
            if (nowMs - m_lastSummaryMs >= SummaryLogMs)
            {
                m_lastSummaryMs = nowMs;
                Log(Summary() + " · " + m_port.Describe());
            }
        }

        // ================================================================ 对端（玩家端）维护

        private void OnPeerJoined(int clientId, string name, string identity, bool rejoin)
        {
            // Ids of zero or below are ignored. A repeated join for an id already in the set adds
            // nothing and writes no log.
            if (clientId <= 0)
            {
                return;
            }
            if (m_peers.Add(clientId))
            {
                Log("活塞运动：玩家端 clientId=" + clientId + "（" + name + "）已加入 → 它开始收活塞运动" + (rejoin ? "（重连）" : string.Empty));
            }
        }

        private void OnPeerLeft(int clientId, string reason)
        {
            // The id is removed on either side, but the log line is written only on the host,
            // where the set is a recipient list.
            m_peers.Remove(clientId);
            if (m_control?.IsHosting != true)
            {
                return;
            }
            Log("活塞运动：玩家端 clientId=" + clientId + " 离开（" + reason + "）→ 不再向它发送（它的本地动画在它那一端按看门狗 / 断线放弃）");
        }

        // ================================================================ 主机侧：排队

        private void OnHostMoveStarted(PistonMoveData move)
        {
            // 移动组权威在主机；客户端副本不广播运动
            if (m_control?.IsHosting != true)
            {
                // When not hosting, a report from a client replica is counted as rejected by kind.
                // Any other non-host report only increments m_hostIdle.
                if (m_port.IsClientReplica)
                {
                    if (move.Kind == MovingBlockKind.Collapsing)
                    {
                        m_collapsingHostRejected++;
                    }
                    else
                    {
                        m_hostRejected++;
                    }
                    LogProblem("start-on-client", "客户端副本上的" + (move.Kind == MovingBlockKind.Collapsing ? "塌落" : "活塞") + "外壳上报了运动开始（" + move.Describe() + "）→ 丢弃（客户端绝不广播）");
                    return;
                }
                m_hostIdle++;
                return;
            }

            // Queued for the next host tick rather than sent at once, so all starts from one frame
            // can share a batch.
            if (!m_pendingStarts.TryAdd(in move))
            {
                m_pendingDropped++;
                LogProblem("pending-full", "移动组运动待发送队列已满（上限 " + PistonMovePolicy.MaxPendingMoves + "）→ 丢弃 " + move.Describe() + "（累计 " + m_pendingDropped + " 条，明确计数不静默）");
            }
        }

        private void OnHostMoveEnded(PistonMoveEndData end)
        {
            if (m_control?.IsHosting != true)
            {
                return;
            }

            uint startEventId;
            // Without a recorded start, no player can hold this animation, so the end is counted
            // as unsent by kind and never queued.
            if (!m_sentStartIds.TryGetValue(end.Key, out startEventId))
            {
                if (end.Kind == MovingBlockKind.Collapsing)
                {
                    m_collapsingEndUnsent++;
                }
                else
                {
                    m_endUnsent++;
                }
                // 起点没发出去 → 不发结束
                return;
            }
            // Removed before the queue-full check, so an end dropped for a full queue is lost too.
            // A second end for the same key then counts as unsent.
            m_sentStartIds.Remove(end.Key);

            if (m_pendingEnds.Count >= PistonMovePolicy.MaxPendingMoves)
            {
                m_pendingDropped++;
                LogProblem("pending-end-full", "移动组结束待发送队列已满（上限 " + PistonMovePolicy.MaxPendingMoves + "）→ 丢弃 " + end.Describe() + "（累计 " + m_pendingDropped + " 条，明确计数不静默）");
                return;
            }
            // Copies the end with the start batch's event id added, giving the player a link to
            // the start it came from.
            m_pendingEnds.Add(new PistonMoveEndData(end.Kind, end.X, end.Y, end.Z, end.Completed, end.Reason, startEventId));
        }

        /// <summary>每 tick 合批发送（先开始再结束）</summary>
        private void FlushHostQueues()
        {
            // ---------------- 开始
            while (m_pendingStarts.Count > 0)
            {
                // Takes at most MaxMovesPerMessage starts per message. The empty-batch check stops
                // the loop if Count stays positive but nothing can be taken.
                PistonMoveData[] batch = m_pendingStarts.Take(PistonMovePolicy.MaxMovesPerMessage);
                if (batch.Length == 0)
                {
                    break;
                }

                // An id is used up even if encoding then fails, so the player may see gaps in the
                // sequence.
                uint eventId = NextEventId();
                var start = new PistonMoveStartBatch(eventId, NowTick(), batch);
                PistonMoveEvent message;
                string error;
                // A batch that fails to encode has already left the accumulator and is lost. None
                // of its keys enter m_sentStartIds, so their ends will count as unsent.
                if (!PistonMoveCodec.TryEncodeStart(in start, out message, out error))
                {
                    m_encodeFailed++;
                    m_sendFailed++;
                    LogProblem("encode-start:" + error, "PistonMoveEvent 无法编码（" + error + "，本批 " + batch.Length + " 条）→ 本批不下发（不会静默）");
                    continue;
                }

                // Counts cells and collapsing moves in this batch to split m_moveSent and
                // m_collapsingSent. For example, 5 moves with 2 collapsing add 3 and 2.
                int totalCells = 0, collapsingCount = 0;
                for (int ia = 0; ia < batch.Length; ia++)
                {
                    totalCells += batch[ia].Blocks.Length;
                    if (batch[ia].Kind == MovingBlockKind.Collapsing)
                    {
                        collapsingCount++;
                    }
                }

                // Passing the moves enables per-peer range filtering. The return value is the
                // number of peers that actually got the message.
                int peersSent = SendToPeers(MessageType.PistonMoveEvent, message.ToByteArray(), batch);
                m_startMessages++;
                m_moveSent += batch.Length - collapsingCount;
                m_collapsingSent += collapsingCount;
                m_moveCells += totalCells;
                m_peersSent += peersSent;

                // 只要本批至少送达一个玩家端就记录起点 eventId
                if (peersSent > 0)
                {
                    for (int ib = 0; ib < batch.Length; ib++)
                    {
                        m_sentStartIds[batch[ib].Key] = eventId;
                    }
                    // 安全上限：跟踪表不能无限长
                    if (m_sentStartIds.Count > 4096)
                    {
                        m_sentStartIds.Clear();
                        LogProblem("sent-tracking-cap", "活塞运动开始记录表超过 4096 条（结束消息长期缺失？）→ 已清空，后续结束按 pistonMoveEndUnsent 计数（客户端由看门狗移除本地动画）");
                    }
                }
            }
            // Empties whatever is left in the accumulator after the loop, such as when Take
            // returned an empty batch.
            m_pendingStarts.Reset();

            // ---------------- 结束
            while (m_pendingEnds.Count > 0)
            {
                // Ends are batched in list order. With a hypothetical limit of 32, 70 pending ends
                // would go out as messages of 32, 32 and 6, each with a fresh event id.
                int take = Math.Min(m_pendingEnds.Count, PistonMovePolicy.MaxMovesPerMessage);
                var batch = new PistonMoveEndData[take];
                for (int i = 0; i < take; i++)
                {
                    batch[i] = m_pendingEnds[i];
                }
                m_pendingEnds.RemoveRange(0, take);

                uint eventId = NextEventId();
                var end = new PistonMoveEndBatch(eventId, NowTick(), batch);
                PistonMoveEnd message;
                string error;
                if (!PistonMoveCodec.TryEncodeEnd(in end, out message, out error))
                {
                    m_encodeFailed++;
                    m_sendFailed++;
                    LogProblem("encode-end:" + error, "PistonMoveEnd 无法编码（" + error + "，本批 " + batch.Length + " 条）→ 本批不下发（客户端由看门狗放弃本地动画）");
                    // A batch that fails to encode is already removed from the list and is not
                    // retried.
                    continue;
                }
                // Null moves skip the range filter, so every sendable peer receives ends,
                // including peers that were out of range for the start.
                int peersSent = SendToPeers(MessageType.PistonMoveEnd, message.ToByteArray(), null);
                m_endMessages++;
                m_peersSent += peersSent;
                // Only collapsing ends get a per-move sent counter here. Piston ends are reflected
                // only in m_endMessages.
                for (int i = 0; i < batch.Length; i++)
                {
                    if (batch[i].Kind == MovingBlockKind.Collapsing)
                    {
                        m_collapsingEndSent++;
                    }
                }
            }
        }

        /// <summary>
        /// 定向发送：按逐玩家兴趣窗口决定发给谁；任一条运动在窗口内即可。
        /// 不可发的玩家端各自丢弃这一条（不断线）。
        /// 返回成功发出的玩家端数量（0 表示这条没送达任何人）。
        /// </summary>
        private int SendToPeers(MessageType type, byte[] payload, PistonMoveData[] moves)
        {
            // Counted once per batch, not per peer. The zero return keeps the starts in this batch
            // out of m_sentStartIds.
            if (m_peers.Count == 0)
            {
                m_noRecipients++;
                LogProblem("no-peers", "活塞运动消息没有在线玩家端（" + type + "，本批 " + (moves == null ? 0 : moves.Length) + " 条）→ 没有下发目标（累计 " + m_noRecipients + " 条，明确计数；广播端在线玩家数=" + (m_broadcast == null ? -1 : m_broadcast.PlayerPeerCount) + "）");
                return 0;
            }

            m_peerScratch.Clear();
            foreach (int id in m_peers)
            {
                m_peerScratch.Add(id);
            }

            int sent = 0;
            for (int i = 0; i < m_peerScratch.Count; i++)
            {
                int clientId = m_peerScratch[i];
                // Sendability is checked before range, so a peer that cannot be sent to counts as
                // a send failure even if it is far away.
                if (!m_transport.IsClientSendable(clientId))
                {
                    m_sendFailed++;
                    LogProblem("not-sendable:" + clientId, "玩家端 clientId=" + clientId + " 此刻不可发（断线 / 队列满）→ 活塞运动 " + type + " 没发给它（累计 sendFailed=" + m_sendFailed + "）");
                    continue;
                }

                // Range is checked only for start batches, where moves is non-null.
                if (moves != null && !PeerInRange(clientId, moves))
                {
                    m_skippedPeers++;
                    LogProblem("peer-far", "玩家端 clientId=" + clientId + " 的兴趣窗口覆盖不到本批活塞（" + moves.Length + " 条）→ 不发给它（累计 skippedPeers=" + m_skippedPeers + "；它在远处看不到这些活塞）");
                    continue;
                }

                if (!m_transport.TrySendTo(clientId, type, payload))
                {
                    m_sendFailed++;
                    LogProblem("send-failed:" + clientId, "活塞运动 " + type + " 发送失败（clientId=" + clientId + "）→ 该端不会有这段动画（累计 sendFailed=" + m_sendFailed + "）");
                    continue;
                }
                // Counts only peers for which TrySendTo returned true.
                sent++;
            }
            return sent;
        }

        /// <summary>该玩家端是否应该收到本批（按兴趣窗口；读不到就发，由客户端自行过滤）</summary>
        private bool PeerInRange(int clientId, PistonMoveData[] moves)
        {
            // Every case where the view is missing or incomplete returns true, so a peer is only
            // skipped when its window is known and no move in the batch falls inside it.
            if (m_peerView == null)
            {
                m_peerViewUnavailable++;
                return true;
            }
            PistonPeerView view;
            if (!m_peerView.TryGetPeerView(clientId, out view))
            {
                m_peerViewUnavailable++;
                LogProblem("peer-view:" + clientId, "读不到玩家端 clientId=" + clientId + " 的位置 / 兴趣窗口 → 本批照发（客户端自行过滤）（累计 peerViewUnavailable=" + m_peerViewUnavailable + "）");
                return true;
            }
            if (!view.HasPosition)
            {
                m_peerUnknownPosition++;
                LogProblem("peer-no-position:" + clientId, "玩家端 clientId=" + clientId + " 的联机角色位置还读不到（" + view.Reason + "）→ 本批照发（客户端自行过滤）（累计 peerUnknownPosition=" + m_peerUnknownPosition + "）");
                return true;
            }
            if (!view.HasInterestWindow)
            {
                m_peerUnknownWindow++;
                LogProblem("peer-no-window:" + clientId, "玩家端 clientId=" + clientId + " 还没上报兴趣窗口 → 本批照发（客户端自行过滤）（累计 peerUnknownWindow=" + m_peerUnknownWindow + "）");
                return true;
            }

            // One move in range is enough to send the whole batch. For example, a batch where only
            // the third of four moves is within RadiusChunks of the peer still goes to that peer.
            for (int i = 0; i < moves.Length; i++)
            {
                float horizontalSq;
                if (PistonPresentationPolicy.IsPeerInRange(in moves[i], view.Position, view.RadiusChunks, out horizontalSq))
                {
                    return true;
                }
            }
            return false;
        }

        // ================================================================ 客户端侧（玩家端）接收

        private void OnPistonMoveEvent(MessageContext context, PistonMoveEvent message)
        {
            // Counts every incoming message, including ones rejected below for direction, decoding
            // or order.
            m_recvMessages++;
            // Starts flow only from host to player, so a host that receives one drops it without
            // decoding.
            if (m_control?.IsHosting == true)
            {
                // 主机收到开始 = 方向错误 → 丢弃
                m_rejectedDirection++;
                LogProblem("start-on-host", "主机收到了 PistonMoveEvent（方向错误，clientId=" + context.ClientId + "）→ 丢弃");
                return;
            }

            // Computed from the raw message before decoding, so a malformed message that contains
            // collapsing moves still adds to the collapsing malformed counter.
            bool mentionsCollapsing = MentionsCollapsing(message);
            PistonMoveStartBatch start;
            string error;
            if (!PistonMoveCodec.TryDecodeStart(message, out start, out error))
            {
                m_malformed++;
                if (mentionsCollapsing) m_collapsingMalformed++;
                LogProblem("start-malformed:" + error, "PistonMoveEvent 解码失败（" + error + "，clientId=" + context.ClientId + (mentionsCollapsing ? "，含塌落运动" : string.Empty) + "）→ 整条丢弃");
                return;
            }

            string rejectReason;
            // Starts and ends share one orderer, which matches the host's single id sequence. A
            // rejection drops the whole message.
            if (!m_orderer.TryAccept(start.EventId, start.ServerTick, out rejectReason))
            {
                // Any reject reason other than "duplicate" is treated as stale or out of order.
                if (rejectReason == "duplicate")
                {
                    m_duplicate++;
                    if (mentionsCollapsing) m_collapsingDuplicate++;
                    LogProblem("start-duplicate", "重复的 PistonMoveEvent " + start.Describe() + " → 只表现一次（deduped）");
                }
                else
                {
                    m_stale++;
                    if (mentionsCollapsing) m_collapsingStale++;
                    LogProblem("start-stale", "过期 / 越序的 PistonMoveEvent " + start.Describe() + "（last tick=" + m_orderer.LastTick + " id=" + m_orderer.LastEventId + "）→ 丢弃");
                }
                return;
            }

            for (int i = 0; i < start.Moves.Length; i++)
            {
                PistonMoveData move = start.Moves[i];
                bool isCollapsing = move.Kind == MovingBlockKind.Collapsing;
                if (isCollapsing)
                {
                    m_collapsingRecv++;
                }
                else
                {
                    m_recvMoves++;
                }

                string presentError;
                // The event id goes to the port with each move. Each move then updates only the
                // counters for its own kind.
                PistonPresentOutcome outcome = m_port.Present(start.EventId, in move, out presentError);
                // Every outcome except the default counts as applied. Only Presented and Replaced
                // also count as presented, and Replaced is counted in both.
                switch (outcome)
                {
                    case PistonPresentOutcome.Presented:
                        if (isCollapsing) { m_collapsingApplied++; m_collapsingPresented++; }
                        else { m_applied++; m_presented++; }
                        break;
                    case PistonPresentOutcome.Replaced:
                        if (isCollapsing) { m_collapsingApplied++; m_collapsingPresented++; m_collapsingReplaced++; }
                        else { m_applied++; m_presented++; m_replaced++; }
                        break;
                    case PistonPresentOutcome.SkippedDistance:
                        if (isCollapsing) { m_collapsingApplied++; m_collapsingSkippedDistance++; }
                        else { m_applied++; m_skippedDistance++; }
                        break;
                    case PistonPresentOutcome.SkippedCap:
                        if (isCollapsing) { m_collapsingApplied++; m_collapsingSkippedCap++; LogProblem("present-cap-collapsing", "本地表现集合已达上限 " + PistonMovePolicy.MaxConcurrentLocalMoves + " → 跳过塌落 " + move.Describe() + "（累计 collapsingSkippedCap=" + m_collapsingSkippedCap + "）"); }
                        else { m_applied++; m_skippedCap++; LogProblem("present-cap", "本地活塞表现集合已达上限 " + PistonMovePolicy.MaxConcurrentLocalMoves + " → 跳过 " + move.Describe() + "（累计 skippedCap=" + m_skippedCap + "）"); }
                        break;
                    case PistonPresentOutcome.SkippedChunk:
                        if (isCollapsing) { m_collapsingApplied++; m_collapsingSkippedChunk++; LogProblem("present-chunk-collapsing", "塌落列所在区块未加载 / 内容未定稿 → 跳过 " + move.Describe() + "（累计 collapsingSkippedChunk=" + m_collapsingSkippedChunk + "）"); }
                        else { m_applied++; m_skippedChunk++; LogProblem("present-chunk", "活塞所在区块未加载 / 内容未定稿 → 跳过 " + move.Describe() + "（累计 skippedChunk=" + m_skippedChunk + "）"); }
                        break;
                    case PistonPresentOutcome.SkippedCellMismatch:
                        if (isCollapsing) { m_collapsingApplied++; m_collapsingSkippedCell++; LogProblem("present-cell-collapsing", "本地起点格既不是空格（主机已清源格）也不是沙子 / 沙砾（主机的格变化还没到 / 世界不一致）→ 跳过 " + move.Describe() + "（累计 collapsingSkippedCell=" + m_collapsingSkippedCell + "）"); }
                        else { m_applied++; m_skippedCell++; LogProblem("present-cell", "本地该格不是活塞方块（主机的格变化还没到 / 世界不一致）→ 跳过 " + move.Describe() + "（累计 skippedCell=" + m_skippedCell + "）"); }
                        break;
                    case PistonPresentOutcome.SkippedNoPlayer:
                        if (isCollapsing) { m_collapsingApplied++; m_collapsingSkippedNoPlayer++; }
                        else { m_applied++; m_skippedNoPlayer++; }
                        // Both kinds share one throttle key, so piston and collapsing reports of
                        // this case suppress each other for the throttle interval.
                        LogProblem("present-no-player", "本机玩家 / 身体还没就绪 → 跳过 " + move.Describe() + "（累计 skippedNoPlayer=" + m_skippedNoPlayer + " / collapsingSkippedNoPlayer=" + m_collapsingSkippedNoPlayer + "）");
                        break;
                    // Any other outcome is a failure, and it is not counted as applied.
                    default:
                        if (isCollapsing) { m_collapsingPresentFailed++; LogProblem("present-failed-collapsing:" + presentError, "塌落表现失败 " + move.Describe() + "（" + presentError + "）→ 这次没有画面（累计 collapsingPresentFailed=" + m_collapsingPresentFailed + "）"); }
                        else { m_presentFailed++; LogProblem("present-failed:" + presentError, "活塞表现失败 " + move.Describe() + "（" + presentError + "）→ 这次没有画面（明确计数，不静默）"); }
                        break;
                }
            }
        }

        /// <summary>
        /// Mirrors the start handler: direction check, then decode, then the shared orderer, then
        /// one port call per entry.
        /// </summary>
        private void OnPistonMoveEnd(MessageContext context, PistonMoveEnd message)
        {
            m_recvMessages++;
            if (m_control?.IsHosting == true)
            {
                m_rejectedDirection++;
                LogProblem("end-on-host", "主机收到了 PistonMoveEnd（方向错误，clientId=" + context.ClientId + "）→ 丢弃");
                return;
            }

            bool mentionsCollapsing = MentionsCollapsing(message);
            PistonMoveEndBatch batch;
            string error;
            if (!PistonMoveCodec.TryDecodeEnd(message, out batch, out error))
            {
                m_malformed++;
                if (mentionsCollapsing) m_collapsingMalformed++;
                LogProblem("end-malformed:" + error, "PistonMoveEnd 解码失败（" + error + "，clientId=" + context.ClientId + (mentionsCollapsing ? "，含塌落运动" : string.Empty) + "）→ 整条丢弃");
                return;
            }

            string rejectReason;
            if (!m_orderer.TryAccept(batch.EventId, batch.ServerTick, out rejectReason))
            {
                if (rejectReason == "duplicate")
                {
                    m_duplicate++;
                    if (mentionsCollapsing) m_collapsingDuplicate++;
                    LogProblem("end-duplicate", "重复的 PistonMoveEnd " + batch.Describe() + " → 只应用一次（deduped）");
                }
                else
                {
                    m_stale++;
                    if (mentionsCollapsing) m_collapsingStale++;
                    LogProblem("end-stale", "过期 / 越序的 PistonMoveEnd " + batch.Describe() + "（last tick=" + m_orderer.LastTick + " id=" + m_orderer.LastEventId + "）→ 丢弃");
                }
                return;
            }

            for (int i = 0; i < batch.Moves.Length; i++)
            {
                PistonMoveEndData move = batch.Moves[i];
                bool isCollapsing = move.Kind == MovingBlockKind.Collapsing;
                if (isCollapsing)
                {
                    // Only collapsing ends have a per-move receive counter. Piston ends show up in
                    // m_recvMessages and the outcome counters below.
                    m_collapsingEndRecv++;
                }
                string cancelError;
                bool found;
                // A failed cancel is counted as a presentation failure for its kind, and the loop
                // moves on to the next entry.
                if (!m_port.Cancel(in move, out found, out cancelError))
                {
                    if (isCollapsing) { m_collapsingPresentFailed++; }
                    else { m_presentFailed++; }
                    LogProblem("cancel-failed:" + cancelError, "移除本地运动动画失败 " + move.Describe() + "（" + cancelError + "）→ 本地对象可能残留（明确计数，不静默）");
                    continue;
                }

                // The port found no local animation for this entry, for example when its start was
                // skipped by distance. The entry is counted and otherwise ignored.
                if (!found)
                {
                    if (isCollapsing) { m_collapsingEndUnknown++; } else { m_endUnknown++; }
                    LogProblem("end-unknown", "PistonMoveEnd 指向的本地动画不存在 " + move.Describe() + "（当时因距离 / 区块跳过，或已被新一轮替换）→ 忽略（累计 endUnknown=" + m_endUnknown + " / collapsingEndUnknown=" + m_collapsingEndUnknown + "）");
                    continue;
                }

                // A collapsing end always counts as finished, and Completed adds it to
                // m_collapsingTarget. For piston ends, Completed chooses finished or aborted.
                if (isCollapsing)
                {
                    m_collapsingFinished++;
                    if (move.Completed)
                    {
                        m_collapsingTarget++;
                        LogProblem("collapsing-target", "主机报告塌落列掉到目标点（没有撞到任何方块）：" + move.Describe() + " → 本地已移除表现集合（累计 collapsingMoveTarget=" + m_collapsingTarget + "）");
                    }
                }
                else if (move.Completed)
                {
                    m_finished++;
                }
                else
                {
                    m_aborted++;
                }
            }
        }

        /// <summary>
        /// Raised by the port when a local animation is given up. It only updates the abort counter
        /// for its kind and writes a throttled warning keyed by the reason.
        /// </summary>
        private void OnClientMoveAborted(MovingBlockKind kind, global::Engine.Point3 cell, string reason)
        {
            if (kind == MovingBlockKind.Collapsing)
            {
                m_collapsingAborted++;
            }
            else
            {
                m_aborted++;
            }
            LogProblem("abort:" + reason, "本地" + (kind == MovingBlockKind.Collapsing ? "塌落" : "活塞") + "动画被放弃（格 " + cell.X + "," + cell.Y + "," + cell.Z + "，原因 " + reason + "；累计 aborted=" + m_aborted + " / collapsingAborted=" + m_collapsingAborted + "）");
        }

        /// <summary>
        /// Inspects the undecoded message and treats any kind value other than 0 and 1 as
        /// collapsing, skipping null entries. It is used only to attribute counters.
        /// </summary>
        private static bool MentionsCollapsing(PistonMoveEvent message)
        {
            if (message == null) return false;
            for (int i = 0; i < message.Moves.Count; i++)
            {
                PistonMove move = message.Moves[i];
                if (move != null)
                {
                    int kind = (int)move.Kind;
                    if (kind != 0 && kind != 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same check over end entries, so malformed, duplicate and stale ends can be attributed to
        /// the collapsing counters.
        /// </summary>
        private static bool MentionsCollapsing(PistonMoveEnd message)
        {
            if (message == null) return false;
            for (int i = 0; i < message.Moves.Count; i++)
            {
                PistonMoveEndEntry move = message.Moves[i];
                if (move != null)
                {
                    int kind = (int)move.Kind;
                    if (kind != 0 && kind != 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // ================================================================ 杂项

        private uint NextEventId()
        {
            // Skips zero on wraparound. If m_nextEventId is uint.MaxValue, the increment yields 0,
            // the loop repeats, and 1 is returned.
            uint v;
            do
            {
                v = ++m_nextEventId;
            }
            while (v == 0);
            return v;
        }

        /// <summary>
        /// The frame index serves as the server tick in each batch, which the player's orderer uses
        /// together with the event id.
        /// </summary>
        private long NowTick()
        {
            return Time.FrameIndex;
        }

        /// <summary>
        /// Before Attach sets m_context, this writes nothing.
        /// </summary>
        private void Log(string message)
        {
            m_context?.Diagnostics.Info(ModuleId, message);
        }

        /// <summary>
        /// Warnings are throttled per key using real time. For example, with the key last logged at
        /// 12000 ms, a call at 15000 is suppressed (gap 3000, under 5000), and a call at 17000 logs
        /// and updates the stored time.
        /// </summary>
        private void LogProblem(string key, string message)
        {
            long nowMs = (long)(Time.RealTime * 1000d);
            long last;
            if (m_lastProblemMs.TryGetValue(key, out last) && nowMs - last < ProblemLogMs)
            {
                return;
            }
            m_lastProblemMs[key] = nowMs;
            m_context?.Diagnostics.Warn(ModuleId, message);
        }

        /// <summary>
        /// pistonMovePeerViewUnknown adds the three fallback counters from PeerInRange into one
        /// figure. All other values are shown as stored.
        /// </summary>
        private string Summary()
        {
            return "host pistonMoveSent=" + m_moveSent
                + " pistonMoveCells=" + m_moveCells
                + " pistonMovePeers=" + m_peersSent
                + " pistonMoveSendFailed=" + m_sendFailed
                + " pistonMoveStartMessages=" + m_startMessages
                + " pistonMoveEndMessages=" + m_endMessages
                + " pistonMoveNoRecipients=" + m_noRecipients
                + " pistonMoveSkippedPeers=" + m_skippedPeers
                + " pistonMovePeerViewUnknown=" + (m_peerViewUnavailable + m_peerUnknownPosition + m_peerUnknownWindow)
                + " pistonMovePendingDropped=" + m_pendingDropped
                + " pistonMoveEncodeFailed=" + m_encodeFailed
                + " pistonMoveHostRejected=" + m_hostRejected
                + " pistonMoveHostIdle=" + m_hostIdle
                + " pistonMoveEndUnsent=" + m_endUnsent
                + " · client pistonMoveRecv=" + m_recvMessages
                + " pistonMoveMoves=" + m_recvMoves
                + " pistonMoveApplied=" + m_applied
                + " pistonMovePresented=" + m_presented
                + " pistonMoveReplaced=" + m_replaced
                + " pistonMoveSkippedDistance=" + m_skippedDistance
                + " pistonMoveSkippedCap=" + m_skippedCap
                + " pistonMoveSkippedChunk=" + m_skippedChunk
                + " pistonMoveSkippedCell=" + m_skippedCell
                + " pistonMoveSkippedNoPlayer=" + m_skippedNoPlayer
                + " pistonMoveMalformed=" + m_malformed
                + " pistonMoveDuplicate=" + m_duplicate
                + " pistonMoveStale=" + m_stale
                + " pistonMoveRejected=" + m_rejectedDirection
                + " pistonMovePresentFailed=" + m_presentFailed
                + " pistonMoveFinished=" + m_finished
                + " pistonMoveAborted=" + m_aborted
                + " pistonMoveEndUnknown=" + m_endUnknown
                + " · collapsingMoveSent=" + m_collapsingSent
                + " collapsingMoveEndSent=" + m_collapsingEndSent
                + " collapsingMoveEndUnsent=" + m_collapsingEndUnsent
                + " collapsingMoveHostRejected=" + m_collapsingHostRejected
                + " · client collapsingMoveRecv=" + m_collapsingRecv
                + " collapsingMoveEndRecv=" + m_collapsingEndRecv
                + " collapsingMoveApplied=" + m_collapsingApplied
                + " collapsingMovePresented=" + m_collapsingPresented
                + " collapsingMoveReplaced=" + m_collapsingReplaced
                + " collapsingMoveSkippedDistance=" + m_collapsingSkippedDistance
                + " collapsingMoveSkippedCap=" + m_collapsingSkippedCap
                + " collapsingMoveSkippedChunk=" + m_collapsingSkippedChunk
                + " collapsingMoveSkippedCell=" + m_collapsingSkippedCell
                + " collapsingMoveSkippedNoPlayer=" + m_collapsingSkippedNoPlayer
                + " collapsingMoveMalformed=" + m_collapsingMalformed
                + " collapsingMoveDuplicate=" + m_collapsingDuplicate
                + " collapsingMoveStale=" + m_collapsingStale
                + " collapsingMovePresentFailed=" + m_collapsingPresentFailed
                + " collapsingMoveFinished=" + m_collapsingFinished
                + " collapsingMoveAborted=" + m_collapsingAborted
                + " collapsingMoveEndUnknown=" + m_collapsingEndUnknown
                + " collapsingMoveTarget=" + m_collapsingTarget;
        }

        /// <summary>
        /// Explicit interface entry point that forwards to the public Tick.
        /// </summary>
        void LanriZo.Modules.IMultiplayerModule.Tick(in ModuleTickContext tick)
        {
            Tick(in tick);
        }
    }
}
