/*
 * Synchronizes burn-away effects with the host as the authority. On the host, batches raised by
 * the port's HostBurnAwayBatch event are first checked by encoding them. Each batch is then
 * trimmed to every client's interest window, re-encoded and sent to that client alone through
 * IWindowBroadcastPort. On a client, BurnAwayEffect messages from the message registry are
 * decoded, passed through an orderer and a rate limiter, and handed to the port's Present. Attach
 * must find the transport and control ports before m_attached is set, and m_attached gates Tick.
 * Tick pumps the port, resets the ordering and rate gates on each new connection, and logs the
 * counter summary periodically.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Engine;
using LanriZo.Net;
using LanriZo.Protocol;
using Protocol_Effects = LanriZo.Protocol.Effects;

namespace LanriZo.Modules
{
    /// <summary>
    /// 烧尽表现同步模块：主机权威的烧尽表现同步。
    ///
    ///   主机：业务核心交来烧尽批次 → 编码校验 → 按各客户端的兴趣窗口逐端裁剪格集、
    ///         逐端重新编码，经 IWindowBroadcastPort.SendToClient 点对点下发；
    ///         窗外 / 空批次明确计数不下发，绝不回退全体广播。
    ///   客户端：收 BurnAwayEffect → 解码 → 排序 / 去重 / 限速 → 交业务核心 Present
    ///         （碎屑粒子与声音，只表现）。
    /// </summary>
    public sealed class EffectsSyncModule : IMultiplayerModule, IZalneRexMessageModule
    {
        // 烧尽表现是瞬时事件——主机每 10 秒报一行心跳就够了；问题路径分类限速。
        private const int SummaryLogMs = 10000;
        /// <summary>
        /// Minimum gap between two warnings with the same key in LogProblem, so a problem that
        /// repeats every frame shows up at most once per 5 seconds.
        /// </summary>
        private const int ProblemLogMs = 5000;

        private readonly ModuleDescriptor m_descriptor;
        private readonly IBurnAwayEffectPort m_port;

        private IModuleContext m_context;
        private LanriZo.Net.ITransportPort m_transport;
        private ITransportControlPort m_control;
        private IWindowBroadcastPort m_window;
        private LanriZo.Net.IMessageRegistryPort m_messages;
        private bool m_attached;
        /// <summary>
        /// Connection state seen on the previous Tick; comparing it with the current state detects
        /// the disconnected-to-connected edge.
        /// </summary>
        private bool m_wasConnected;
        /// <summary>
        /// Starts at 0, so the first summary is logged once the tick clock reaches 10000 ms.
        /// </summary>
        private long m_lastSummaryMs;

        // 主机侧失败定账（批次到了但没能出网）
        private long m_hostBatches;
        /// <summary>
        /// Batches raised while not hosting on a client replica; m_hostBatchesIdle counts the same
        /// case when the port is not a client replica.
        /// </summary>
        private long m_hostBatchesRejected;
        private long m_hostBatchesIdle;
        private long m_hostCells;
        private long m_effectsSent;          // 至少下发给 1 个客户端的批次数
        private long m_effectsSentCells;     // 这些批次覆盖的逻辑格数
        private long m_sendFailures;         // 编码失败 / 没窗口端口（明确计数）
        // ---- 兴趣过滤（主机按各端兴趣窗口逐端裁剪）----
        private long m_clientsSent;          // 逐端下发成功数（一个批次可算多端）
        private long m_noWindowClients;      // 本批没有任何客户端窗口：不送
        private long m_windowedCellsDropped; // 在某客户端窗口外、没发给该端的格子
        private long m_clientBatchesOutside; // 过滤后空批：该客户端整批不送
        private long m_perClientEncodeFailures; // 逐端窗口过滤批次编码失败
        private long m_perClientSendFailures;   // 逐端下发失败（连接已不在线 / 背压拒绝）
        // 客户端侧
        private long m_effectsReceived;
        private long m_effectsMalformed;
        private long m_effectsRejected;      // 收到了但自己是主机（方向错误）
        private long m_effectsDuplicate;
        private long m_effectsOutOfOrder;    // 过期/越序
        private long m_rateSkipped;          // 限速丢弃
        private long m_presentFailures;
        private long m_effectsPresented;     // 真的出了表现的批次数
        private long m_cellsReceived;
        private long m_cellsPresented;
        private long m_debris;
        private long m_sounds;
        private long m_skippedDistance;
        private long m_skippedCap;
        private long m_missingAudio;

        // ---- 客户端侧：乱序 / 重复 / 限速 防护（core 的 BurnAwayEffectOrderer / Limiter）----
        private readonly BurnAwayEffectOrderer m_orderer = new BurnAwayEffectOrderer(256);
        /// <summary>
        /// Client-side pacing gate; the rate-skip warning reports its argument as 100 ms per batch.
        /// </summary>
        private readonly BurnAwayEffectRateLimiter m_rateLimiter = new BurnAwayEffectRateLimiter(100);
        /// <summary>
        /// Last warning time per problem key, keyed ordinally; keys that embed an error text get a
        /// separate throttle slot for each distinct error.
        /// </summary>
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);

        // 复用缓冲：主机逐端过滤用，避免每批分配。
        private readonly List<ClientWindowView> m_clientWindows = new List<ClientWindowView>();
        /// <summary>
        /// Reused per-client cell buffer; it is cleared before each client and copied out with
        /// ToArray before encoding, so clearing it later does not affect a batch already built.
        /// </summary>
        private readonly List<BurnAwayCellData> m_filteredCells = new List<BurnAwayCellData>(128);

        public EffectsSyncModule(IBurnAwayEffectPort port)
        {
            // The port is used unconditionally by StatusLine, Attach, Detach and Tick, so a null
            // port is refused at construction.
            if (port == null) throw new ArgumentNullException(nameof(port));
            m_port = port;

            // Declares that the module needs the transport capability, provides effects.burnaway,
            // and may be attached and detached at runtime.
            m_descriptor = new ModuleDescriptor("effects-sync", "烧尽表现同步（主机权威 / 客户端表现）")
            {
                RequiresCapabilities = new[] { "transport" },
                ProvidesCapabilities = new[] { "effects.burnaway" },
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

        public string StatusLine()
        {
            // Combines this module's counters with the port's own description.
            return "effects: " + Summary() + " · " + m_port.Describe();
        }

        public void Attach(IModuleContext context)
        {
            m_context = context;
            // Without a transport port Attach returns early: m_attached stays false, no event
            // subscription is made, and Tick does nothing.
            if (!context.TryGetPort(out m_transport) || m_transport == null)
            {
                Log("没有拿到传输端口（transport 能力缺失）→ 烧尽表现同步不启用");
                return;
            }

            // The control port is the only source of IsHosting; without it the module does not
            // start, rather than guess its direction.
            if (!context.TryGetPort(out m_control) || m_control == null)
            {
                Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，烧尽表现同步不启用（不猜方向）");
                return;
            }

            // A missing window port only produces a warning, and attach continues; every host
            // batch that reaches the send stage is then counted in m_sendFailures.
            if (!context.TryGetPort(out m_window) || m_window == null)
            {
                LogProblem("no-window-port", "警告：没有拿到兴趣窗口投递端口（IWindowBroadcastPort）→ 主机无法把烧尽批次按窗口下发给客户端（发送一律计失败，绝不回退全体广播）");
            }

            // 收端：订阅消息注册表。
            if (context.TryGetPort(out m_messages) && m_messages != null)
            {
                // Registration is how OnBurnAwayEffect gets wired to incoming messages; without
                // the registry this end still runs the host path but receives nothing.
                m_messages.Registry.RegisterModule(this);
            }
            else
            {
                Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到烧尽批次");
            }

            // 主机侧：业务核心把本端烧尽的逻辑格批次交进来。
            m_port.HostBurnAwayBatch += OnHostBurnAwayBatch;

            // Set last, after the host event subscription, so Tick starts pumping only on a fully
            // attached module.
            m_attached = true;
            Log("烧尽表现同步模块就绪：主机 = 引擎烧尽批次后按各端兴趣窗口逐端裁剪 / 重新编码后点对点下发；" +
                "客户端 = 解码 / 排序 / 去重 / 限速后只做碎屑粒子与嘶嘶声（距离 24 m / 16 m，每批 15 / 4）");
        }

        public void Register(MessageRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            // Removes any handlers already owned by this module id first, so calling Register
            // again leaves exactly one handler for BurnAwayEffect.
            registry.UnregisterOwner(ModuleId);
            registry.Register<Protocol_Effects.BurnAwayEffect>(
                (int)MessageType.BurnAwayEffect,
                Protocol_Effects.BurnAwayEffect.Parser,
                new DelegateMessageHandler<Protocol_Effects.BurnAwayEffect>(OnBurnAwayEffect),
                ModuleId);
        }

        public void Detach(ModuleDetachReason reason)
        {
            // Summary is taken before teardown so the detach log shows the totals at that moment;
            // the long counters themselves are never cleared and keep accumulating across attach
            // cycles.
            string before = Summary();
            m_port.HostBurnAwayBatch -= OnHostBurnAwayBatch;
            if (m_messages != null)
            {
                // Exceptions from unregistering are swallowed so detach always goes on to reset
                // the gates and clear m_attached.
                try { m_messages.Registry.UnregisterOwner(ModuleId); }
                catch (Exception) { }
                m_messages = null;
            }
            // 运行时状态清掉：下次 attach 从干净状态开始，
            // 不把死会话的 event_id 序列 / 限速时钟带进新会话。
            m_orderer.Reset();
            m_rateLimiter.Reset();
            m_lastProblemMs.Clear();
            m_attached = false;
            Log("烧尽表现同步模块下线（" + reason + "）：" + before);
        }

        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached)
            {
                return;
            }

            // Pump runs before the connection check on every attached tick, whether or not a
            // connection exists.
            m_port.Pump();
            bool connected = m_transport != null && m_transport.IsConnected;
            // True only on the first tick after a connection appears; later connected ticks see
            // m_wasConnected already true and skip the reset.
            if (connected && !m_wasConnected)
            {
                // 新连接：旧会话的序列号必须作废——否则新会话的首个 event_id 会被
                // 旧会话遗留的最后序号当成「过期」丢弃。
                m_orderer.Reset();
                m_rateLimiter.Reset();
                Log("effects: 连接已建立 → 事件闸门 / 限速已重置（旧会话的 event_id 不再复用）");
            }
            m_wasConnected = connected;
            // Tick time is in seconds; for example Now = 12.3456 gives nowMs = 12345.
            long nowMs = (long)(tick.Now * 1000.0);
            // With a 10000 ms interval, a summary logged at 12345 ms is followed by the next one
            // at the first tick with nowMs of 22345 or more.
            if (nowMs - m_lastSummaryMs >= SummaryLogMs)
            {
                m_lastSummaryMs = nowMs;
                Log(Summary() + " · " + m_port.Describe());
            }
        }

        /// <summary>主机侧：业务核心交来的烧尽批次 → 编码校验，
        /// 再逐端按兴趣窗口裁剪、重新编码、点对点下发（窗外 / 空批次明确计数不下发）。</summary>
        private void OnHostBurnAwayBatch(BurnAwayEffectData batch)
        {
            m_hostBatches++;
            // Empty or null batches are counted only in m_hostBatches and leave no other trace.
            if (batch.Cells == null || batch.Cells.Length == 0)
            {
                return;
            }

            m_hostCells += batch.Cells.Length;
            // Any end that is not hosting drops the batch here, so a client never sends; only
            // client replicas get a warning.
            if (m_control == null || !m_control.IsHosting)
            {
                // 安全：客户端绝不广播。
                if (m_port.IsClientReplica)
                {
                    m_hostBatchesRejected++;
                    LogProblem("batch-on-client",
                        "客户端副本上的火外壳上报了烧尽批次（" + batch.Describe() + "）" +
                        "→ 丢弃（客户端绝不广播）");
                }
                else
                {
                    m_hostBatchesIdle++;
                }
                return;
            }

            if (m_window == null)
            {
                m_sendFailures++;
                LogProblem("no-window-port",
                    "主机有烧尽批次 " + batch.Describe() + "，但没有兴趣窗口投递端口（IWindowBroadcastPort）" +
                    "→ 没有任何客户端能收到（明确计数，绝不回退全体广播）");
                return;
            }

            string error;
            Protocol_Effects.BurnAwayEffect effect;
            // Whole-batch encode acts as validation; an invalid batch is rejected once instead of
            // failing again for each client, and the encoded message itself is not sent.
            if (!BurnAwayEffectCodec.TryEncode(in batch, out effect, out error))
            {
                m_sendFailures++;
                LogProblem("encode:" + error,
                    "烧尽批次 " + batch.Describe() + " 编码失败（" + error + "）→ 本批不下发（不会静默）");
                return;
            }

            // 主机逐端按各端兴趣窗口判定——把格集按端裁切，各自重新编码并逐端点对点下发。
            if (m_window.CaptureClientWindows(m_clientWindows) <= 0)
            {
                m_noWindowClients++;
                LogProblem("no-window-clients",
                    "主机有烧尽批次 " + batch.Describe() + "，此刻没有任何在线玩家端上报兴趣窗口" +
                    " → 没有下发目标（计数 burnEffectNoWindowClients，绝不回退全体广播）");
                return;
            }

            int deliveredClients = 0;
            int deliveredCells = 0;
            for (int i = 0; i < m_clientWindows.Count; i++)
            {
                ClientWindowView window = m_clientWindows[i];
                m_filteredCells.Clear();
                for (int c = 0; c < batch.Cells.Length; c++)
                {
                    BurnAwayCellData cell = batch.Cells[c];
                    // Cell coordinates are tested at the cell's centre; for example cell (3, 4, 5)
                    // is tested at (3.5, 4.5, 5.5).
                    Vector3 cellCenter = new Vector3(
                        cell.X + 0.5f,
                        cell.Y + 0.5f,
                        cell.Z + 0.5f);
                    if (window.Contains(cellCenter, 0))
                    {
                        m_filteredCells.Add(cell);
                    }
                    else
                    {
                        // Counted for each client that misses the cell, so one cell outside two
                        // windows adds 2.
                        m_windowedCellsDropped++;
                    }
                }

                // Example: a 10-cell batch and two clients, where A's window holds 6 cells and B's
                // holds none. Dropped cells rise by 4 + 10 = 14, outside batches by 1, and only A
                // is sent 6 cells.
                if (m_filteredCells.Count == 0)
                {
                    m_clientBatchesOutside++;
                    LogProblem("client-batch-outside",
                        "烧尽批次 " + batch.Describe() + " 的全部格子都在客户端 " + window.ClientId +
                        " 的兴趣窗口外 → 这个端本批不下发（逐端过滤；计数 burnEffectClientBatchesOutside）");
                    continue;
                }

                // The original client id, server tick and event id are kept, so every client's
                // orderer sees the same event id for the same host batch.
                BurnAwayEffectData filteredBatch = new BurnAwayEffectData(
                    batch.ClientId,
                    batch.ServerTick,
                    batch.EventId,
                    m_filteredCells.ToArray());
                string filteredError;
                Protocol_Effects.BurnAwayEffect filteredEffect;
                if (!BurnAwayEffectCodec.TryEncode(
                        in filteredBatch,
                        out filteredEffect,
                        out filteredError))
                {
                    m_perClientEncodeFailures++;
                    LogProblem("client-encode:" + filteredError,
                        "烧尽批次 " + batch.Describe() + " 给客户端 " + window.ClientId +
                        " 的窗口过滤批次（" + m_filteredCells.Count + " 格）编码失败（" +
                        filteredError + "）→ 这个端本批不下发（明确计数，不静默）");
                    continue;
                }

                // Each client gets its own encoded payload; a false return is counted for that
                // client only and the loop moves on to the next.
                if (!m_window.SendToClient(
                        window.ClientId,
                        MessageType.BurnAwayEffect,
                        filteredEffect.ToByteArray()))
                {
                    m_perClientSendFailures++;
                    LogProblem("client-send-failed",
                        "烧尽批次 " + batch.Describe() + " 发给客户端 " + window.ClientId +
                        " 失败（连接已不在线 / 已不是玩家端 / 背压拒绝；过滤后 " +
                        m_filteredCells.Count + " 格）→ 这个端本批没收到（明确计数，不静默）");
                    continue;
                }

                m_clientsSent++;
                deliveredClients++;
                deliveredCells += m_filteredCells.Count;
            }

            // m_effectsSent and m_effectsSentCells grow only when at least one client received the
            // batch; in the example above they grow by 1 and 6.
            if (deliveredClients <= 0)
            {
                return;
            }

            m_effectsSent++;
            m_effectsSentCells += deliveredCells;
        }

        /// <summary>客户端侧：主机下发的烧尽批次 → 解码 → 排序 / 去重 / 限速 → 交业务核心 Present。</summary>
        private void OnBurnAwayEffect(MessageContext context, Protocol_Effects.BurnAwayEffect message)
        {
            m_effectsReceived++;

            // 只有客户端侧表现。「主机收到烧尽批次」= 方向错了。
            if (m_control != null && m_control.IsHosting)
            {
                m_effectsRejected++;
                LogProblem("effect-on-host",
                    "主机收到了 BurnAwayEffect（方向错误，clientId=" + context.ClientId + "）" +
                    "→ 丢弃");
                return;
            }

            BurnAwayEffectData batch;
            string error;
            // A failed decode drops the whole message, and none of its cells are presented.
            if (!BurnAwayEffectCodec.TryDecode(message, out batch, out error))
            {
                m_effectsMalformed++;
                LogProblem("effect-malformed:" + error,
                    "BurnAwayEffect 解码失败（" + error + "，clientId=" + context.ClientId + "）" +
                    "→ 整条丢弃");
                return;
            }

            string gate;
            // The gate string separates duplicates from everything else; any other rejection
            // reason is counted as stale or out of order.
            if (!m_orderer.TryAccept(in batch, out gate))
            {
                if (gate == "duplicate")
                {
                    m_effectsDuplicate++;
                    LogProblem("effect-duplicate",
                        "重复的 BurnAwayEffect " + batch.Describe() + " → 只表现一次（deduped）");
                }
                else
                {
                    m_effectsOutOfOrder++;
                    LogProblem("effect-stale",
                        "过期/越序的 BurnAwayEffect " + batch.Describe() + "（last tick=" +
                        m_orderer.LastTick + " id=" + m_orderer.LastEventId + "）→ 丢弃");
                }
                return;
            }

            // Cells count as received once past the orderer, so batches the rate limiter skips
            // next are still included here.
            m_cellsReceived += batch.Cells.Length;
            // The rate limiter runs on wall-clock milliseconds from Time.RealTime, not on the
            // module tick clock.
            long nowMs = (long)(Time.RealTime * 1000.0);
            if (!m_rateLimiter.TryAccept(nowMs))
            {
                m_rateSkipped++;
                LogProblem("effect-rate",
                    "BurnAwayEffect " + batch.Describe() + " 到达过快（限速 " + 100 +
                    " ms/批）→ 本批不表现（计数 burnEffectRateSkipped）");
                return;
            }

            BurnAwayPresentationResult presented;
            string presentError;
            // Only a successful Present adds its per-category counts (debris, sounds, distance and
            // cap skips, missing audio) to the running totals.
            if (!m_port.Present(in batch, out presented, out presentError))
            {
                m_presentFailures++;
                LogProblem("effect-present-failed:" + presentError,
                    "烧尽表现失败 " + batch.Describe() + "（" + presentError + "）→ 本次没有画面（明确计数，不静默）");
                return;
            }

            m_effectsPresented++;
            m_cellsPresented += presented.Presented;
            m_debris += presented.Debris;
            m_sounds += presented.Sounds;
            m_skippedDistance += presented.SkippedDistance;
            m_skippedCap += presented.SkippedCap;
            m_missingAudio += presented.MissingAudio;
        }

        // ------------------------------------------------------------------ 日志

        private void Log(string message)
        {
            // Messages are silently discarded before Attach has stored a context.
            if (m_context != null)
            {
                m_context.Diagnostics.Info(ModuleId, message);
            }
        }

        /// <summary>问题路径按 key 限速记录（防刷屏）。</summary>
        private void LogProblem(string key, string message)
        {
            // Uses Time.RealTime, like the client rate gate; a key seen for the first time always
            // logs.
            long nowMs = (long)(Time.RealTime * 1000.0);
            long lastMs;
            if (m_lastProblemMs.TryGetValue(key, out lastMs) && nowMs - lastMs < ProblemLogMs)
            {
                return;
            }
            // The timestamp is stored even when there is no context to log to, so the throttle
            // window still starts.
            m_lastProblemMs[key] = nowMs;
            if (m_context != null)
            {
                m_context.Diagnostics.Warn(ModuleId, message);
            }
        }

        private string Summary()
        {
            // The host counters come first, then the client counters after the dot separator; both
            // sets accumulate on every end, whichever side it is.
            return "host burnEffectSent=" + m_effectsSent + " burnEffectCells=" + m_effectsSentCells +
                   " burnEffectClientsSent=" + m_clientsSent +
                   " burnEffectSendFailed=" + m_sendFailures +
                   " burnEffectNoWindowClients=" + m_noWindowClients +
                   " burnEffectClientBatchesOutside=" + m_clientBatchesOutside +
                   " burnEffectWindowedCellsDropped=" + m_windowedCellsDropped +
                   " burnEffectPerClientSendFailed=" + m_perClientSendFailures +
                   " burnEffectPerClientEncodeFailed=" + m_perClientEncodeFailures +
                   " burnEffectHostBatches=" + m_hostBatches + " burnEffectHostCells=" + m_hostCells +
                   " burnEffectHostRejected=" + m_hostBatchesRejected +
                   " burnEffectHostIdle=" + m_hostBatchesIdle +
                   " · client burnEffectRecv=" + m_effectsReceived + " burnEffectCells=" + m_cellsReceived +
                   " burnEffectPresented=" + m_cellsPresented + " burnEffectDebris=" + m_debris +
                   " burnEffectSounds=" + m_sounds + " burnEffectSkippedDistance=" + m_skippedDistance +
                   " burnEffectSkippedCap=" + m_skippedCap +
                   " burnEffectMalformed=" + m_effectsMalformed +
                   " burnEffectRejected=" + m_effectsRejected +
                   " burnEffectDuplicate=" + m_effectsDuplicate +
                   " burnEffectStale=" + m_effectsOutOfOrder +
                   " burnEffectRateSkipped=" + m_rateSkipped +
                   " burnEffectPresentFailed=" + m_presentFailures +
                   " burnEffectMissingAudio=" + m_missingAudio +
                   " burnEffectBatches=" + m_effectsPresented;
        }

        void IMultiplayerModule.Tick(in ModuleTickContext tick)
        {
            // The explicit interface member forwards to the public Tick, so both entry points
            // behave the same.
            Tick(in tick);
        }

    }
}
