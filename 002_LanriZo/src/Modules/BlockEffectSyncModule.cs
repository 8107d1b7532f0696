/*
 * Relays block-destruction visuals between multiplayer peers without writing cells or disk. On the
 * host, the engine's HostBlockDestroyed event is packed once into a type-119 message. That message
 * goes to each client whose reported interest window contains the block centre, skipping the
 * reporting client. On a client, the received message is validated and handed to the engine's
 * Present. Attach must obtain the transport port before the event is subscribed and the handler
 * registered, and Detach reverses both. Counters on every path feed the summary shown by
 * StatusLine and logged by Tick at most every ten seconds, while LogProblem limits warnings to one
 * per five seconds.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using Game;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Protocol;

namespace LanriZo.Modules
{
    /// <summary>
    /// 方块破坏**表现同步**：多人里别人破坏方块时，本端也显示碎屑和落叶粒子。
    ///
    /// **纯表现：不写格子、不写磁盘，也不成为权威。**
    ///
    /// **主机端**订阅 <see cref="BlockEffectReplicaEngine"/> 的 <c>HostBlockDestroyed</c> 事件，把它打包成一条
    /// <c>BlockDestroyEffect</c>（type 119），再经 <c>IWindowBroadcastPort.SendToClient</c> 只发给兴趣窗口包含该方块的
    /// 在线客户端。报告者本人会被跳过。
    ///
    /// **客户端端**收到后交给 <c>BlockEffectReplicaEngine.Present</c>，按 old_value 在本端重建表现。
    /// 如果本机是主机却收到了这条消息，就丢弃它。
    ///
    /// 本模块不做 IO。
    /// </summary>
    public sealed class BlockEffectSyncModule : IMultiplayerModule, IZalneRexMessageModule
    {
        /// <summary>
        /// Minimum gap between periodic summaries in Tick, measured in milliseconds of tick time.
        /// </summary>
        private const int SummaryLogMs = 10000;
        /// <summary>
        /// Minimum gap between warnings from LogProblem, in milliseconds of
        /// Environment.TickCount64; one window is shared by every problem key.
        /// </summary>
        private const int ProblemLogMs = 5000;

        private readonly ModuleDescriptor m_descriptor;
        private readonly BlockEffectReplicaEngine m_engine;
        private IModuleContext m_context;
        private ITransportPort m_transport;
        private ITransportControlPort m_control;
        private IWindowBroadcastPort m_window;
        private IMessageRegistryPort m_messages;
        private bool m_attached;
        /// <summary>
        /// Pre-incremented and cast to uint for EventId, so the first message carries 1; Detach
        /// does not reset it, so ids keep rising across re-attaches of the same instance.
        /// </summary>
        private long m_nextEventId;

        // —— 自适应日志节流。
        private long m_lastSummaryMs;
        /// <summary>
        /// Zero means no problem has been logged yet, which lets the first warning through
        /// immediately.
        /// </summary>
        private long m_lastProblemMs;

        // —— 自检计数器。
        // —— 主机侧（经常驻事件发出去）
        private long m_hostEvents;            // 有方块破坏表现
        /// <summary>
        /// Advanced by the per-event reported total after the loop, so it grows by the same amount
        /// as m_hostClientsSent.
        /// </summary>
        private long m_hostCellsSent;         // 投递给了某个客户端（按客户端计）
        private long m_hostClientsSent;       // 打包发送的客户端实例数
        private long m_hostOutsideWindow;     // 在兴趣窗口之外（逐端，未投递）
        private long m_hostNoWindowClients;   // 有方块破坏表现但当前没有任何客户端上报窗口 → 无人收到
        /// <summary>
        /// Also counted when the window port is missing, not only when SendToClient returns false.
        /// </summary>
        private long m_hostSendFailed;        // SendToClient 返回 false（客户端离线/背压）
        /// <summary>
        /// Incremented after m_hostEvents, so ignored events are still part of the event total.
        /// </summary>
        private long m_hostIdle;              // 非主机（在线客户端）本就不走此路、事件被忽略
        // —— 客户端侧
        private long m_clientReceived;        // 收到 BlockDestroyEffect
        private long m_clientPresented;       // Present 成功
        private long m_clientRejected;        // 消息当错方向收到（主机侧录到）
        private long m_clientMalformed;       // 载荷非法
        private long m_clientPresentFailed;   // Present 返回 false

        // 复用缓冲：兴趣窗口快照（逐端判定过滤用）。
        private readonly List<ClientWindowView> m_windows = new List<ClientWindowView>(4);

        /// <summary>
        /// Both the host event and the client Present go through the engine, so it is mandatory;
        /// the descriptor declares transport as a required capability.
        /// </summary>
        public BlockEffectSyncModule(BlockEffectReplicaEngine engine)
        {
            if (engine == null) throw new ArgumentNullException(nameof(engine));
            m_engine = engine;
            m_descriptor = new ModuleDescriptor(
                "block-effect-sync",
                "方块破坏表现同步（碎屑/落叶粒子，纯表现）")
            {
                RequiresCapabilities = new[] { "transport" },
                ProvidesCapabilities = new[] { "effects.blockdestroy" },
                HotPluggable = true,
            };
        }

        public ModuleDescriptor Descriptor => m_descriptor;
        public string ModuleId => m_descriptor.Id;

        /// <summary>
        /// Without a transport port the module stays unattached: no event subscription, no message
        /// registration, and Tick stays silent. Control and window ports are optional; without
        /// control the machine is treated as non-hosting, and without a window port host events
        /// fail.
        /// </summary>
        public void Attach(IModuleContext context)
        {
            m_context = context;
            if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
            {
                Log("没有拿到传输端口 → 方块破坏表现同步不启用");
                return;
            }
            context.TryGetPort<ITransportControlPort>(out m_control);
            context.TryGetPort<IWindowBroadcastPort>(out m_window);
            if (context.TryGetPort<IMessageRegistryPort>(out var messages) && messages != null)
            {
                // Kept so Detach can unregister this module's handlers by owner id.
                m_messages = messages;
                messages.Registry.RegisterModule(this);
            }
            // Subscribed only after all ports are captured, so the host handler sees the final
            // port set.
            m_engine.HostBlockDestroyed += OnHostBlockDestroyed;
            m_attached = true;
            Log("方块破坏表现同步就绪：主机 = 按各端兴趣窗口逐端投递；客户端 = 按 old_value 重建碎屑/落叶粒子（不写格）");
        }

        public void Register(MessageRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            // Clears earlier handlers owned by this module id first, so calling Register again
            // does not stack a second type-119 handler under the same owner.
            registry.UnregisterOwner(ModuleId);
            registry.Register(
                119,
                BlockDestroyEffect.Parser,
                new DelegateMessageHandler<BlockDestroyEffect>(OnBlockDestroyEffect),
                ModuleId);
        }

        public void Detach(ModuleDetachReason reason)
        {
            // Summary is captured before teardown; counters are not reset. Unsubscribing is
            // harmless even if Attach returned early, and unregister errors are swallowed so
            // detach always completes.
            var summary = Summary();
            m_engine.HostBlockDestroyed -= OnHostBlockDestroyed;
            if (m_messages != null)
            {
                try { m_messages.Registry.UnregisterOwner(ModuleId); } catch { }
                m_messages = null;
            }
            m_attached = false;
            Log("方块破坏表现同步下线（" + reason + "）：" + summary);
        }

        /// <summary>周期摘要日志（自适应：尚无任何事件就不刷）；Tick 热路径不做阻塞操作。</summary>
        /// <param name="tick">引擎 Tick 上下文。</param>
        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached) return;
            // Now is scaled by 1000 into milliseconds, e.g. 12.5 becomes 12500; with
            // m_lastSummaryMs starting at 0 the first summary can appear once tick time reaches
            // 10000.
            long now = (long)(tick.Now * 1000d);
            if (now - m_lastSummaryMs < SummaryLogMs) return;
            if (m_hostEvents == 0 && m_clientReceived == 0) return; // 自适应：尚无任何事件就不刷
            m_lastSummaryMs = now;
            Log(Summary());
        }

        public string StatusLine() => "block-effect: " + Summary();

        // ------------------------------------------------------------ 主机端投递

        private void OnHostBlockDestroyed(BlockDestroyEffectRecord record)
        {
            m_hostEvents++;
            // Without a control port the machine never counts as host, so every event is counted
            // idle.
            bool hosting = m_control != null && m_control.IsHosting;
            if (!hosting)
            {
                // 非主机（在线客户端）：不把方块破坏表现发出去。
                m_hostIdle++;
                return;
            }
            if (m_window == null)
            {
                m_hostSendFailed++;
                LogProblem("no-window", "有方块破坏表现但没有兴趣窗口投递端口 → 无人收到（明确失败）");
                return;
            }

            // 打包（逐端相同，只打一次）。
            var message = new BlockDestroyEffect
            {
                EventId = (uint)++m_nextEventId,
                X = record.X, Y = record.Y, Z = record.Z,
                OldValue = (uint)record.OldValue,
                NewValue = (uint)record.NewValue,
                Flags = record.Flags,
            };
            // Serialised once; the same byte array is reused for every recipient.
            byte[] payload = Google.Protobuf.MessageExtensions.ToByteArray(message);

            // 逐端：投递给附近的在线客户端（逐端按其兴趣窗口过滤；落在窗口外的不发）；报告者本人跳过（它已经本地表现过了）。
            m_windows.Clear();
            // Zero or a negative count means nobody to send to, counted once per event rather than
            // per client.
            int capturedClients = m_window.CaptureClientWindows(m_windows);
            if (capturedClients <= 0)
            {
                m_hostNoWindowClients++;
                LogProblem("no-clients", "方块破坏表现 (" + record.X + "," + record.Y + "," + record.Z + ")：此刻没有在线玩家端上报兴趣窗口 → 无法下发表现");
                return;
            }
            // The window test uses the block centre: block (10,64,-3) becomes (10.5,64.5,-2.5),
            // checked with zero margin.
            var blockCenter = new global::Engine.Vector3(record.X + 0.5f, record.Y + 0.5f, record.Z + 0.5f);
            int reported = 0;
            for (int index = 0; index < m_windows.Count; index++)
            {
                var view = m_windows[index];
                // A SourceClientId of 0 or less skips no window.
                if (record.SourceClientId > 0 && view.ClientId == record.SourceClientId) continue; // 报告者本人不下发
                if (!view.Contains(blockCenter, 0))
                {
                    m_hostOutsideWindow++; // 逐端，方块在窗口外当前端不会收到
                    continue;
                }
                // A failed send is counted and logged, but the loop continues so the remaining
                // clients still get the effect.
                if (!m_window.SendToClient(view.ClientId, MessageType.BlockDestroyEffect, payload))
                {
                    m_hostSendFailed++;
                    LogProblem("send", "方块破坏表现发给客户端 " + view.ClientId + " 失败（离线/背压）→ 这个端没有收到");
                    continue;
                }
                reported++;
                m_hostClientsSent++;
            }
            m_hostCellsSent += reported;
        }

        // ------------------------------------------------------------ 客户端端收表现

        private void OnBlockDestroyEffect(MessageContext context, BlockDestroyEffect message)
        {
            // Every arrival is counted first, and each path below bumps exactly one of rejected,
            // malformed, presentFailed or presented, so received equals their sum.
            m_clientReceived++;
            if (m_control != null && m_control.IsHosting)
            {
                m_clientRejected++; // 这台机器本机是主机却在收纯表现下行 → 方向不对，丢弃
                LogProblem("on-host", "主机收到了 BlockDestroyEffect（方向错误，clientId=" + context.ClientId + "）→ 丢弃");
                return;
            }
            // Zero OldValue, zero Flags and any Y outside 1..255 are dropped before Present, e.g.
            // Y = 0 or 256.
            if (message == null || message.OldValue == 0 || message.Flags == 0 || message.Y < 1 || message.Y > 255)
            {
                m_clientMalformed++;
                LogProblem("malformed", "BlockDestroyEffect 载荷非法（old=" + (message == null ? 0 : message.OldValue) + " flags=" + (message == null ? 0 : message.Flags) + "）→ 丢弃");
                return;
            }
            string reason;
            // Present reports its refusal reason through the out parameter, which is also folded
            // into the log key.
            if (!m_engine.Present(message.X, message.Y, message.Z, (int)message.OldValue, message.Flags, out reason))
            {
                m_clientPresentFailed++;
                LogProblem("present:" + reason, "BlockDestroyEffect (" + message.X + "," + message.Y + "," + message.Z + ") 未表现：" + reason);
                return;
            }
            m_clientPresented++;
        }

        // ------------------------------------------------------------ 日志

        private void Log(string message) => m_context?.Diagnostics.Info(ModuleId, message);
        private void LogProblem(string key, string message)
        {
            // Process uptime rather than tick time, so throttling works even between Ticks.
            long now = Environment.TickCount64;
            // With the 5000 ms window, a problem at 1000 is logged, one at 4000 is dropped, and
            // one at 6000 is logged; dropped warnings are still counted by their counters.
            if (m_lastProblemMs != 0 && now - m_lastProblemMs < ProblemLogMs) return;
            m_lastProblemMs = now;
            m_context?.Diagnostics.Warn(ModuleId, message);
        }
        private string Summary()
        {
            return "host blockEffectEvents=" + m_hostEvents + " clientsSent=" + m_hostClientsSent + " cellsSent=" + m_hostCellsSent +
                   " outsideWindow=" + m_hostOutsideWindow + " noWindowClients=" + m_hostNoWindowClients + " sendFailed=" + m_hostSendFailed +
                   " idle=" + m_hostIdle +
                   " · client received=" + m_clientReceived + " presented=" + m_clientPresented +
                   " rejected=" + m_clientRejected + " malformed=" + m_clientMalformed + " presentFailed=" + m_clientPresentFailed;
        }

        /// <summary>
        /// The explicit interface member forwards to the public Tick, so both routes share one
        /// throttle.
        /// </summary>
        void IMultiplayerModule.Tick(in ModuleTickContext tick) => Tick(in tick);
    }
}
