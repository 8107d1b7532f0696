/*
 * Host-authoritative text chat for a multiplayer session, wired into the transport, control,
 * broadcast and message-registry ports that Attach collects. A client turns UI text into a
 * ChatSendRequest and records it in a pending table keyed by request id. The host validates the
 * request, checks that the sender is a player, sanitizes the text, rate-limits it, takes the
 * display name from its ClientJoined roster, stamps an id and tick, broadcasts to players and
 * shows its own copy. Clients drop any echo that has no pending entry and any message id they have
 * already shown, so the sender sees each line once. Tick drives feed fading, resets on session
 * start, end or reconnect, and expires stale requests.
 */
using System;
using System.Collections.Generic;
using LanriZo.Net;
using LanriZo.Protocol;

namespace LanriZo.Modules
{
    /// <summary>
    /// 多人聊天模块：主机权威的全体（None）频道文字聊天；近距离（Nearby）频道是预留元数据，一律拒绝，
    /// 不得偷偷变成全体聊天。
    ///
    /// 设计：
    /// - 客户端发 <see cref="ChatSendRequest"/>（请求流程：客户端 → 主机），主机净化 → 限速 → 分配 message_id /
    ///   server_tick → 广播 <see cref="ChatMessage"/> 给所有玩家端（含发送者自己）；主机拒绝发
    ///   <see cref="ChatRejected"/> 给请求者（通道保留 type 84，不占广播）。
    /// - 本机聊天走完全相同的 accept 路径（clientId=0、不经网络）：主机不能靠"回显到自己"来看见自己说话。
    /// - 发送者只显示一次：客户端的回显按 request_id 匹配在途请求；一切未知 / 重复的回显丢弃并计数。
    /// - 主机的显示名来自 <c>ClientJoined</c>；载荷里的名字只是兜底提示，绝不信任。
    /// - 会话状态变化 / 重连 / 下线都直接清掉在途请求，绝不重放、绝不替旧连接续发。
    ///   调试端不是玩家端（<c>IPeerBroadcastPort.IsPlayerClient</c>），调试抓包连进来不能发言聊天。
    /// </summary>
    public sealed class ChatModule : IMultiplayerModule, IZalneRexMessageModule
    {
        /// <summary>
        /// Caps m_history: AppendFeed trims the oldest entries once the count passes 200, so the
        /// 201st append drops index 0. The constant also sets the list's initial capacity.
        /// </summary>
        public const int MaxHistoryEntries = 200;

        /// <summary>
        /// Throttles the periodic Summary line in Tick. The two millisecond constants are compared
        /// against clock seconds multiplied by 1000.
        /// </summary>
        private const int SummaryLogMs = 10_000;
        /// <summary>
        /// Dedup window per problem key in LogProblem. A key that was logged less than 10000 ms ago
        /// is suppressed.
        /// </summary>
        private const int ProblemLogMs = 10_000;
        /// <summary>
        /// A client request that gets neither an echo nor a ChatRejected within this many ms is
        /// failed by ExpirePendingRequests. For example, a request sent at 5.0 s expires on the
        /// first client tick at or after 17.0 s.
        /// </summary>
        private const int PendingTimeoutMs = 12_000;

        private readonly ModuleDescriptor m_descriptor;
        /// <summary>
        /// Optional providers for the local player's name and identity. If they are null or throw,
        /// SafeLocalName falls back to "Player" and SafeLocalIdentity to an empty string.
        /// </summary>
        private readonly Func<string> m_localName;
        private readonly Func<string> m_localIdentity;
        /// <summary>
        /// Clock in seconds. Every timestamp in this class (feed, rate limiter, pending requests,
        /// log throttles) comes from it, so tests can inject a fake clock.
        /// </summary>
        private readonly Func<double> m_clock;

        /// <summary>
        /// Filled by Attach. m_broadcast and m_messages may stay null while the module still
        /// attaches. m_transport and m_control must both be present before m_attached is set.
        /// </summary>
        private IModuleContext m_context;
        private ITransportPort m_transport;
        private ITransportControlPort m_control;
        private IPeerBroadcastPort m_broadcast;
        private IMessageRegistryPort m_messages;

        /// <summary>
        /// The exact delegate instances subscribed in Attach are kept so that Detach can
        /// unsubscribe those same instances.
        /// </summary>
        private Action<int, string, string, bool> m_clientJoinedHandler;
        private Action<int, string> m_clientLeftHandler;
        private Action<string> m_registryProblemHandler;
        /// <summary>
        /// Becomes true only when Attach has obtained both the transport and control ports. Tick,
        /// IsInSession and TrySendLocalText all return early while it is false.
        /// </summary>
        private bool m_attached;
        /// <summary>
        /// Last IsInSession value seen by Tick. A difference from the current value marks a session
        /// start or end and triggers ResetTransientState.
        /// </summary>
        private bool m_wasInSession;
        /// <summary>
        /// Starts at 0, so the first summary is logged once the clock reaches 10 s.
        /// </summary>
        private long m_lastSummaryMs;

        private readonly ChatFeed m_feed = new ChatFeed();
        private readonly List<ChatFeedEntry> m_history = new List<ChatFeedEntry>(MaxHistoryEntries);
        /// <summary>
        /// Keyed by client id. The host uses 0 for its own lines and the transport's ClientId for
        /// remote senders. A client keys its local pre-check by its own LocalClientId.
        /// </summary>
        private readonly ChatRateLimiter m_rateLimiter = new ChatRateLimiter();
        /// <summary>
        /// Host-side roster of sanitized names and identities, filled by ClientJoined.
        /// ResolveSender prefers it over names carried in the payload.
        /// </summary>
        private readonly Dictionary<int, ChatPeer> m_peers = new Dictionary<int, ChatPeer>();

        // 客户端在途请求：request_id -> 发送状态（超时 / 断线时明确失败，绝不静默累积）。
        private readonly Dictionary<long, PendingRequest> m_pending = new Dictionary<long, PendingRequest>();

        /// <summary>
        /// Every id is pre-incremented, so the first message, tick and request in a session are 1.
        /// ResetTransientState sets all three back to 0, so ids restart after each session change.
        /// Local notices use MessageId 0, which never collides with a host id.
        /// </summary>
        private long m_nextMessageId;
        private long m_serverTick;
        private long m_nextRequestId;
        /// <summary>
        /// int.MinValue never equals a real LocalClientId, so the first Tick after Attach always
        /// sees the id as changed.
        /// </summary>
        private int m_lastLocalClientId = int.MinValue;

        // counters（chat 段，diagnostics/snapshot 契约）
        private long m_sent;
        private long m_recv;          // chatRecv：本端收到消息类消息（ChatSendRequest/ChatMessage/ChatRejected）的总帧数
        private long m_broadcastCount; // chatBroadcast：主机 accept 并尝试广播的次数（本地发送者 + 远端发送者各一次）
        private long m_rejected;      // chatRejected：本端确认的聊天拒绝总数（本地净化/限速/非法 + 主机 ChatRejected）
        /// <summary>
        /// Keyed by ChatRejectText.Key with ordinal comparison. GetSnapshot copies it, and
        /// DescribeRejectedByReason sorts it for stable log output.
        /// </summary>
        private readonly Dictionary<string, long> m_rejectedByReason = new Dictionary<string, long>(StringComparer.Ordinal);
        private long m_malformed;      // chatMalformed：解析失败 / 字段非法 / 本地编码失败
        private long m_rateLimited;    // chatRateLimited：限速 / 洪水拒绝（服务端 + 客户端本地双计）
        private long m_bubblesShown;   // chatBubblesShown：进入消息流（非重复）的条目数
        // ---- 分项 ----
        private long m_sendFailures;       // chatSendFailures：请求 / 消息编码失败或 TrySend 失败
        private long m_broadcastPeers;     // chatBroadcastPeers：广播扇出排队的 peer 数合计
        private long m_noRecipients;       // chatNoRecipients：accept 了消息但没排到任何 peer
        private long m_duplicates;         // chatDuplicates：同一 message_id 的消息再次到达，只显示一次
        private long m_directionErrors;    // chatDirectionErrors：错方向的消息
        private long m_timeouts;           // chatTimeouts：客户端在途请求超时没有回显 / 拒绝
        private long m_rejectSendFailures; // chatRejectSendFailures：主机给客户端的拒绝没送达（各种原因累计）
        private long m_nameFallbacks;      // chatNameFallbacks：无可用名字 / 名字净化为空 → Player
        private long m_orphanEchoes;       // chatOrphanEchoes：本机回显但没有对应在途请求（丢弃）
        private long m_unknownRejects;     // chatUnknownRejects：客户端收到不认识的 request_id 的拒绝
        private long m_systemLines;        // chatSystemLines：本地运维提示（发送失败 / 超时 / 拒绝）

        // 结构化历史：feed 是气泡热路径；这里单独留一个最近 MaxHistoryEntries 条的列表，
        // 只存活在进程内、绝不写盘。
        public ChatFeed Feed { get { return m_feed; } }
        /// <summary>
        /// Returns the live list instance. Its contents change on every AppendFeed and are emptied
        /// by ResetTransientState.
        /// </summary>
        public IReadOnlyList<ChatFeedEntry> History { get { return m_history; } }

        // 只有真的处在"正在会话中并装配了可用的传输端口"时才算在线：主机算；客户端要等到连接
        // 真正建立（本地 clientId 已分配）才算，不能只看 IsConnected。
        public bool IsInSession
        {
            get
            {
                // Before Attach completes, or after Detach, the module is never in session,
                // whatever the transport reports.
                if (!m_attached || m_transport == null || m_control == null)
                {
                    return false;
                }
                // A host counts as in session as soon as the control port reports hosting. No
                // client id is required.
                if (m_control.IsHosting)
                {
                    return true;
                }
                // A client is in session only after the transport has assigned a non-negative
                // local id. IsConnected alone is not enough.
                return m_transport.IsConnected && m_transport.LocalClientId >= 0;
            }
        }

        /// <summary>
        /// Same counter text as Summary, prefixed with "chat: ", for status displays.
        /// </summary>
        public string StatusLine()
        {
            return "chat: " + Summary();
        }

        /// <summary>
        /// The name and identity providers are optional. Without a clock, the engine's real-time
        /// clock is used. The descriptor declares that chat requires the "transport" capability and
        /// provides "chat".
        /// </summary>
        public ChatModule(Func<string> localName = null, Func<string> localIdentity = null, Func<double> clock = null)
        {
            m_localName = localName;
            m_localIdentity = localIdentity;
            m_clock = clock ?? (() => global::Engine.Time.RealTime);
            m_descriptor = new ModuleDescriptor("chat", "多人聊天（主机权威 / 底部消息流）")
            {
                RequiresCapabilities = new[] { "transport" },
                ProvidesCapabilities = new[] { "chat" },
                HotPluggable = true,
            };
        }

        /// <summary>
        /// Static metadata built in the constructor. The same instance is returned on every call.
        /// </summary>
        public ModuleDescriptor Descriptor
        {
            get
            {
                return m_descriptor;
            }
        }

        /// <summary>
        /// The descriptor id is used as the owner key for registry registration and unregistration
        /// and as the source tag in diagnostics.
        /// </summary>
        public string ModuleId
        {
            get
            {
                return m_descriptor.Id;
            }
        }

        // 拿传输端口、拿控制端口（判方向：不猜）、拿广播端口（从 transport peer 身份解析发送者，
        // 服务端不信任客户端自报的名字）、拿消息注册表登记 82–84；ClientJoined / ClientLeft 订一次。
        public void Attach(IModuleContext context)
        {
            // The context is stored first so that Log can write even when Attach returns early
            // below.
            m_context = context;
            // Each early return leaves m_attached false, which disables the whole module, Tick and
            // sending included.
            if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
            {
                Log("没有拿到传输端口（transport 能力缺失）→ 聊天不启用");
                return;
            }

            if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control == null)
            {
                // 无法判断主/客方向时绝不猜——聊天不启用并留痕。
                Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，聊天不启用（不猜方向）");
                return;
            }

            // A missing broadcast port still allows attaching. The host then rejects every remote
            // request as "not player" (IsPlayerClient cannot be checked), and its own lines are
            // counted as having no recipients.
            if (!context.TryGetPort<IPeerBroadcastPort>(out m_broadcast) || m_broadcast == null)
            {
                // 不是致命的：客户端本地仍可构造请求（它们会被主机拒绝并给出明确原因）。
                m_broadcast = null;
                Log("警告：没有拿到广播端口（IPeerBroadcastPort）→ 主机无法把聊天发给客户端");
            }

            if (context.TryGetPort<IMessageRegistryPort>(out m_messages) && m_messages != null)
            {
                // Hands the module to the registry. Register below is the IZalneRexMessageModule
                // hook that binds the three chat message types to this module's handlers.
                m_messages.Registry.RegisterModule(this);
                // 线上载荷解析失败经 Problem 事件上报，不再静默消失。
                m_registryProblemHandler = HandleRegistryProblem;
                // Registry problems are filtered in HandleRegistryProblem, so only chat parse
                // failures reach chatMalformed.
                m_messages.Registry.Problem += m_registryProblemHandler;
            }
            else
            {
                m_messages = null;
                Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到任何聊天消息");
            }

            // Roster events are subscribed even without a message registry, so the host roster
            // stays current.
            m_clientJoinedHandler = HandleClientJoined;
            m_clientLeftHandler = HandleClientLeft;
            m_transport.ClientJoined += m_clientJoinedHandler;
            m_transport.ClientLeft += m_clientLeftHandler;
            // 哨兵：使"Attach/Detach 重挂后的第一次 Tick"无条件进入会话分支并重置瞬态。
            m_lastLocalClientId = int.MinValue;
            m_wasInSession = false;

            // Set last, so Tick cannot run a half-wired module if Attach returned early.
            m_attached = true;
            Log("聊天就绪：客户端只发请求；主机净化 / 限速 / 分配 id 后广播给所有玩家端；消息流最近 8 条、8 秒淡出");
        }

        /// <summary>
        /// Unregistering this owner first makes repeated registration idempotent: calling Register
        /// twice leaves one handler per type, not two. A null registry throws
        /// ArgumentNullException.
        /// </summary>
        public void Register(MessageRegistry registry)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            registry.UnregisterOwner(ModuleId);
            registry.Register<ChatSendRequest>(MessageType.ChatSendRequest, ChatSendRequest.Parser, new DelegateMessageHandler<ChatSendRequest>(OnChatSendRequest), ModuleId);
            registry.Register<ChatMessage>(MessageType.ChatMessage, ChatMessage.Parser, new DelegateMessageHandler<ChatMessage>(OnChatMessage), ModuleId);
            registry.Register<ChatRejected>(MessageType.ChatRejected, ChatRejected.Parser, new DelegateMessageHandler<ChatRejected>(OnChatRejected), ModuleId);
        }

        /// <summary>
        /// Reverses Attach: it unsubscribes roster and problem events, unregisters the handlers,
        /// clears transient state and the problem-log dedup table, then logs the final counters.
        /// Counters are not reset, so they carry over into a later Attach.
        /// </summary>
        public void Detach(ModuleDetachReason reason)
        {
            string summary = Summary();
            if (m_transport != null)
            {
                if (m_clientJoinedHandler != null)
                {
                    m_transport.ClientJoined -= m_clientJoinedHandler;
                }

                if (m_clientLeftHandler != null)
                {
                    m_transport.ClientLeft -= m_clientLeftHandler;
                }
            }

            if (m_messages != null)
            {
                // Exceptions from registry teardown are swallowed so that Detach always goes on to
                // reset state and clear m_attached.
                try
                {
                    if (m_registryProblemHandler != null)
                    {
                        m_messages.Registry.Problem -= m_registryProblemHandler;
                    }

                    m_messages.Registry.UnregisterOwner(ModuleId);
                }
                catch (Exception)
                {
                }

                m_messages = null;
                m_registryProblemHandler = null;
            }

            ResetTransientState("detach");
            // Clearing the dedup table lets the first problem after a re-attach log at once
            // instead of waiting out an old window.
            m_lastProblemMs.Clear();

            m_attached = false;
            Log("聊天下线（" + reason + "）：" + summary);
        }

        /// <summary>
        /// Runs once per frame while attached. It advances the feed, handles session transitions
        /// and client reconnects, expires stale requests on clients, and logs a throttled summary.
        /// </summary>
        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached)
            {
                return;
            }

            double now = m_clock();
            // The feed advances even outside a session, so visible bubbles keep fading on
            // schedule.
            m_feed.Advance(now);

            bool inSession = IsInSession;
            int localId = m_transport.LocalClientId;
            // Session start and session end both wipe feed, history, pending requests, roster and
            // rate windows, so nothing from a previous session is replayed.
            if (inSession != m_wasInSession)
            {
                if (inSession)
                {
                    ResetTransientState("进入联机会话");
                    Log("聊天会话开始（" + (IsHosting ? "主机" : "客户端") + "）：消息流从空开始（聊天不重放历史）");
                }
                else
                {
                    ResetTransientState("离开联机会话");
                    Log("聊天会话结束：在途请求 / 消息流已清空（聊天不落盘、不重放）");
                }

                m_wasInSession = inSession;
            }
            else if (!IsHosting && localId != m_lastLocalClientId)
            {
                // 客户端重连后拿到新的本地分配 id：旧连接上的在途请求绝不替新连接续发；
                // 消息流清空（重连后也不重放）。
                ResetTransientState("客户端连接编号变化（重连）");
                // A client that stays in session but moves from id 3 to id 5 lands here. Its
                // pending requests are dropped instead of being re-sent over the new connection.
                // While a client is out of session, the first tick after Attach also lands here,
                // because of the int.MinValue sentinel.
                Log("chat: 客户端重连（clientId=" + m_lastLocalClientId + " → " + localId + "）→ 消息流 / 在途请求已清空，历史不重放");
                m_wasInSession = inSession;
            }

            // Updated on every tick, on host and client alike. The reconnect check therefore
            // compares against the id seen on the previous tick only.
            m_lastLocalClientId = localId;

            // 客户端超时扫描：没有回显 / 拒绝的请求不会永远滞留，到点明确失败并留痕。
            if (inSession && !IsHosting)
            {
                // Only a client in session holds pending requests worth expiring. The host never
                // adds to m_pending.
                ExpirePendingRequests(now);
            }

            // 按时钟节流的周期性摘要（每帧打印会淹没日志）。
            long nowMs = (long)(now * 1000.0);
            // Example: with the last summary at 20000 ms and now at 29.9 s, the difference of 9900
            // ms is too small; at 30.0 s it reaches 10000 and a summary is logged.
            if (nowMs - m_lastSummaryMs >= SummaryLogMs)
            {
                m_lastSummaryMs = nowMs;
                Log(Summary());
            }
        }

        // ------------------------------------------------------------- 端侧 UI 接口
        //
        // 端侧 UI 发送文字时走这条 accept 路径：主机净化 / 限速 / 分配后广播，玩家端等消息回显；
        // 返回 false 时原因已写入 <paramref name="reason"/>（UI 据此显示失败原因而不是静默吞掉）。

        public bool TrySendLocalText(string raw, out string reason)
        {
            // Entry point for UI text. It checks attachment and session, sanitizes, then takes the
            // host path (accept directly) or the client path (send a request). On false, reason
            // holds user-facing text.
            reason = null;
            if (!m_attached || m_transport == null || m_control == null)
            {
                // These early refusals are counted as not-in-room rejections but add no feed
                // notice. Only the caller sees the reason.
                RecordRejected(ChatRejectReason.ChatRejectNotInRoom);
                reason = ChatRejectText.Describe(ChatRejectReason.ChatRejectNotInRoom);
                LogProblem("send-not-attached", "发送聊天失败：模块未装配 / 传输端口缺失 → " + reason);
                return false;
            }
            if (!IsInSession)
            {
                RecordRejected(ChatRejectReason.ChatRejectNotInRoom);
                reason = ChatRejectText.Describe(ChatRejectReason.ChatRejectNotInRoom);
                LogProblem("send-not-in-session", "发送聊天失败：当前不在联机会话 → " + reason);
                return false;
            }

            string text;
            ChatRejectReason localReject;
            // Both the local path and the host path sanitize with the same policy. The host checks
            // remote text again because it cannot rely on the client having done so.
            if (!ChatTextPolicy.TrySanitize(raw, out text, out localReject))
            {
                RecordRejected(localReject);
                reason = ChatRejectText.Describe(localReject);
                LogProblem("send-local-" + ChatRejectText.Key(localReject), "本地聊天被拒绝（" + ChatRejectText.Key(localReject) + "）→ " + reason);
                // 明确反馈到消息流；空消息不走这条路（静默丢弃）。
                if (localReject != ChatRejectReason.ChatRejectEmpty)
                {
                    AppendLocalNotice(reason);
                }

                return false;
            }

            if (IsHosting)
            {
                return HostAcceptLocal(text, out reason);
            }

            return ClientSendRequest(text, out reason);
        }

        // 本地运维提示：明确失败 / 超时 / 本地拒绝都要在消息流里有可见反馈（走和远程消息同一条分配路径）。
        public void AppendLocalNotice(string text)
        {
            // Notices are sanitized like reject details, and whitespace-only text is dropped. The
            // entry uses sender id -1, which AppendFeed counts as a system line. It reuses the
            // current server tick without advancing it.
            string sanitized = ChatTextPolicy.SanitizeDetail(text);
            if (string.IsNullOrWhiteSpace(sanitized))
            {
                return;
            }

            AppendFeed(new ChatFeedEntry
            {
                MessageId = 0,
                SenderClientId = -1,
                SenderName = "System",
                SenderIdentity = string.Empty,
                Text = sanitized,
                ServerTick = m_serverTick,
                Channel = ChatChannel.All,
                RequestId = 0,
                IsSelf = false,
            }, countBubble: true);
        }

        // ------------------------------------------------------------- 客户端方向

        private bool ClientSendRequest(string text, out string reason)
        {
            reason = null;
            double now = m_clock();
            // 本地限速先行（客户端限速是体验优化，服务器限速是权威）。
            ChatRejectReason localReject;
            int retryAfterMs;
            // The client's pre-check uses its own rate limiter keyed by its local id. The host
            // applies its own limiter independently, so a request can pass here and still be
            // rejected there.
            if (!m_rateLimiter.TryAccept(m_transport.LocalClientId, now, out localReject, out retryAfterMs))
            {
                RecordRejected(localReject);
                // For example, if retryAfterMs is 800, the described reason is followed by a note
                // to retry in about 800 ms. If it is 0, no hint is added.
                reason = ChatRejectText.Describe(localReject) + (retryAfterMs > 0 ? "（约 " + retryAfterMs + " ms 后重试）" : string.Empty);
                LogProblem("client-" + ChatRejectText.Key(localReject), "客户端本地限速拒绝了聊天（" + ChatRejectText.Key(localReject) + "，" + retryAfterMs + " ms 后可重试）→ 未发送请求");
                AppendLocalNotice(reason);
                return false;
            }

            // Request ids rise monotonically within a session and restart at 1 after each reset.
            // ClientTick reuses the same number.
            long requestId = ++m_nextRequestId;
            var request = new ChatSendRequest
            {
                RequestId = requestId,
                Text = text,
                Channel = ChatChannel.All,
                SenderName = SafeLocalName(),   // 仅作兜底提示；主机以 ClientJoined 为准
                SenderIdentity = SafeLocalIdentity(),
                ClientTick = requestId,
            };

            byte[] payload;
            try
            {
                payload = ChatCodec.EncodeRequest(request);
            }
            catch (Exception ex)
            {
                // An encode failure counts as both a send failure and a malformed rejection. No
                // pending entry exists yet, so nothing is left behind to time out.
                m_sendFailures++;
                RecordRejected(ChatRejectReason.ChatRejectMalformed);
                reason = "聊天请求编码失败";
                LogProblem("client-encode", "客户端聊天请求编码失败（" + ex.GetType().Name + " " + ex.Message + "）→ 未发送");
                return false;
            }

            // The entry is added before the send. If queuing fails it is removed at once, so the
            // timeout scan never reports a request that was never sent.
            m_pending[requestId] = new PendingRequest(requestId, text, now);
            // 发送端预检：没成功排队就明确失败并撤账。
            if (!m_transport.TrySend(MessageType.ChatSendRequest, payload))
            {
                m_pending.Remove(requestId);
                m_sendFailures++;
                reason = "聊天请求发送失败（通道不可用 / 背压）";
                LogProblem("client-send-failed", "聊天请求发送失败（request=" + requestId + "，通道 " + m_transport.StateText + "）→ 消息未发出");
                return false;
            }

            // Counted only once the transport has accepted the frame. Whether it is later echoed
            // or rejected is tracked through m_pending.
            m_sent++;
            return true;
        }

        /// <summary>
        /// Client-side receipt of a host broadcast. It checks direction, validates fields, matches
        /// its own echo against pending requests, drops repeated message ids, and only then adds a
        /// bubble.
        /// </summary>
        private void OnChatMessage(MessageContext context, ChatMessage message)
        {
            m_recv++;
            if (IsHosting)
            {
                // 方向错误：ChatMessage 只会从主机流向客户端。
                m_directionErrors++;
                LogProblem("message-on-host", "主机收到了 ChatMessage（方向错误；只有主机能广播，clientId=" + context.ClientId + "）→ 丢弃");
                return;
            }

            string reason;
            if (!ChatCodec.TryValidateMessage(message, out reason))
            {
                m_malformed++;
                LogProblem("message-malformed:" + reason, "ChatMessage 字段非法（" + reason + "，clientId=" + context.ClientId + "）→ 整条丢弃");
                return;
            }

            bool self = message.SenderClientId == m_transport.LocalClientId;
            // Only the client's own messages with a positive request id must match a pending
            // entry. Messages from the host player carry request id 0 and are never treated as
            // echoes.
            if (self && message.RequestId > 0)
            {
                // The echo check runs before the duplicate check. If the same echo arrives twice,
                // the first copy removes the pending entry and shows the bubble; the second finds
                // no entry and is counted as an orphan echo, not as a duplicate.
                if (!m_pending.Remove(message.RequestId))
                {
                    // 本机回显但没有对应的在途请求（已经超时 / 被清掉 / 已处理过）：
                    // 绝不再加一条自己——发送者只显示一次。
                    m_orphanEchoes++;
                    LogProblem(
                        "echo-orphan:" + message.RequestId,
                        "收到本机聊天回显（request=" + message.RequestId + "，message=" + message.MessageId + "），但没有对应的在途请求（已超时 / 已处理过）→ 丢弃（保证发送者只显示一次）");
                    return;
                }
            }

            // Duplicates are found by looking the message id up in the feed. ResetTransientState
            // clears the feed, so the check only covers the current session.
            if (m_feed.ContainsMessageId(message.MessageId))
            {
                // 同一 message_id 再次送达：只显示一次，不再计一条新的。
                m_duplicates++;
                LogProblem("message-duplicate:" + message.MessageId, "重复的 ChatMessage（message_id=" + message.MessageId + "）→ 只显示一次");
                return;
            }

            AppendFeed(new ChatFeedEntry
            {
                MessageId = message.MessageId,
                SenderClientId = message.SenderClientId,
                SenderIdentity = message.SenderIdentity ?? string.Empty,
                SenderName = message.SenderName,
                Text = message.Text,
                ServerTick = message.ServerTick,
                Channel = message.Channel,
                RequestId = message.RequestId,
                IsSelf = self,
            }, countBubble: true);
        }

        /// <summary>
        /// Client-side receipt of a host rejection. A valid rejection consumes its pending entry,
        /// so a later echo for the same request is dropped as an orphan, and a timeout no longer
        /// fires for it.
        /// </summary>
        private void OnChatRejected(MessageContext context, ChatRejected message)
        {
            m_recv++;
            if (IsHosting)
            {
                m_directionErrors++;
                LogProblem("rejected-on-host", "主机收到了 ChatRejected（方向错误；拒绝只由主机发给请求者，clientId=" + context.ClientId + "）→ 丢弃");
                return;
            }

            string reason;
            if (!ChatCodec.TryValidateRejected(message, out reason))
            {
                m_malformed++;
                LogProblem("rejected-malformed:" + reason, "ChatRejected 字段非法（" + reason + "，clientId=" + context.ClientId + "）→ 丢弃");
                return;
            }

            // A rejection for a request that already timed out, was echoed or was cleared by a
            // reset ends here, without a feed notice.
            if (!m_pending.Remove(message.RequestId))
            {
                m_unknownRejects++;
                LogProblem(
                    "rejected-unknown:" + message.RequestId,
                    "收到不认识的聊天拒绝（request=" + message.RequestId + "）→ 丢弃");
                return;
            }

            RecordRejected(message.Reason);
            // Detail text from the host is preferred. If it is blank, the client's own description
            // of the reason code is used.
            string detail = string.IsNullOrWhiteSpace(message.Detail) ? ChatRejectText.Describe(message.Reason) : message.Detail;
            AppendLocalNotice("消息未发送：" + detail);
            LogProblem(
                "rejected-" + ChatRejectText.Key(message.Reason) + ":" + message.RequestId,
                "聊天被主机拒绝（request=" + message.RequestId + "，" + ChatRejectText.Key(message.Reason) + "）：" + detail);
        }

        // ------------------------------------------------------------- 主机方向

        private void OnChatSendRequest(MessageContext context, ChatSendRequest request)
        {
            m_recv++;
            if (!IsHosting)
            {
                m_directionErrors++;
                LogProblem("request-on-client", "客户端收到了 ChatSendRequest（方向错误，clientId=" + context.ClientId + "）→ 丢弃");
                return;
            }

            string reason;
            if (!ChatCodec.TryValidateRequest(request, out reason))
            {
                m_malformed++;
                LogProblem("request-malformed:" + reason, "ChatSendRequest 字段非法（" + reason + "，clientId=" + context.ClientId + "）→ 拒绝");
                // Math.Max clamps a negative request id to 0. SendReject then refuses to send,
                // because a rejection needs a positive id, and counts a rejection send failure
                // instead.
                SendReject(context.ClientId, Math.Max(request.RequestId, 0L), ChatRejectReason.ChatRejectMalformed,
                    "请求字段非法：" + reason, 0);
                return;
            }

            // 只有已加入的**玩家端**才能发言——调试端不是玩家端，不能广播聊天。
            // 缺广播端口时无法证明是玩家端，一律拒绝。
            if (m_broadcast == null || !m_broadcast.IsPlayerClient(context.ClientId))
            {
                m_directionErrors++;
                LogProblem("request-not-player:" + context.ClientId, "非玩家端请求聊天（clientId=" + context.ClientId + "；调试端只读）→ 拒绝");
                SendReject(context.ClientId, request.RequestId, ChatRejectReason.ChatRejectNotPlayer,
                    "只有已加入的玩家端可以发言", 0);
                return;
            }

            if (request.Channel != ChatChannel.All)
            {
                // nearby（近距离频道）是预留：不支持，绝不偷偷变成全体聊天。
                RecordRejected(ChatRejectReason.ChatRejectUnsupportedChannel);
                SendReject(context.ClientId, request.RequestId, ChatRejectReason.ChatRejectUnsupportedChannel,
                    "当前只支持全体频道（nearby 未启用）", 0);
                return;
            }

            string text;
            ChatRejectReason textReject;
            if (!ChatTextPolicy.TrySanitize(request.Text, out text, out textReject))
            {
                RecordRejected(textReject);
                SendReject(context.ClientId, request.RequestId, textReject,
                    ChatRejectText.Describe(textReject), 0);
                return;
            }

            double now = m_clock();
            ChatRejectReason limitReject;
            int retryAfterMs;
            // The rate limiter is keyed by the transport-assigned ClientId, never by a payload
            // field, and it is reached only by requests whose text already passed sanitizing.
            if (!m_rateLimiter.TryAccept(context.ClientId, now, out limitReject, out retryAfterMs))
            {
                RecordRejected(limitReject);
                SendReject(context.ClientId, request.RequestId, limitReject,
                    ChatRejectText.Describe(limitReject), retryAfterMs);
                LogProblem(
                    "host-" + ChatRejectText.Key(limitReject) + ":" + context.ClientId,
                    "客户端 " + context.ClientId + " 的聊天被限速（" + ChatRejectText.Key(limitReject) + "，" + retryAfterMs + " ms 后可重试）→ 已回 ChatRejected");
                return;
            }

            // The display name and identity come from the roster first. The payload values are
            // only fallback hints.
            ResolveSender(context.ClientId, request.SenderName, request.SenderIdentity, out var senderName, out var senderIdentity);

            string failure;
            AcceptAndBroadcast(context.ClientId, senderName, senderIdentity, text, ChatChannel.All, request.RequestId, out failure);
            // Only encoding or outbound validation failures reach this point. The requester gets a
            // malformed rejection carrying the failure text.
            if (failure != null)
            {
                SendReject(context.ClientId, request.RequestId, ChatRejectReason.ChatRejectMalformed, failure, 0);
            }
        }

        // 主机自己发的话：走和远程请求一模一样的限速 → 分配 → 广播路径（clientId=0，不经网络），
        // 这样主机也能看见自己说话。
        private bool HostAcceptLocal(string text, out string reason)
        {
            // The host's own line goes through the same limiter with key 0 and request id 0. It
            // therefore never enters m_pending and is never matched as an echo.
            reason = null;
            double now = m_clock();
            ChatRejectReason localReject;
            int retryAfterMs;
            if (!m_rateLimiter.TryAccept(0, now, out localReject, out retryAfterMs))
            {
                RecordRejected(localReject);
                reason = ChatRejectText.Describe(localReject) + (retryAfterMs > 0 ? "（约 " + retryAfterMs + " ms 后重试）" : string.Empty);
                LogProblem("host-local-" + ChatRejectText.Key(localReject), "主机本地聊天被限速（" + ChatRejectText.Key(localReject) + "）→ " + reason);
                AppendLocalNotice(reason);
                return false;
            }

            string senderName = SafeLocalName();
            string senderIdentity = SafeLocalIdentity();
            string failure;
            bool accepted = AcceptAndBroadcast(0, senderName, senderIdentity, text, ChatChannel.All, 0, out failure);
            // On failure the caller gets the reason, but no feed notice is added.
            if (!accepted)
            {
                reason = failure ?? "聊天广播失败";
                LogProblem("host-local-accept", "主机本地聊天失败：" + reason);
            }

            return accepted;
        }

        // 主机权威核心：分配 message_id / server_tick → 编码广播给所有玩家端（含发送者自己）→ 显示一次。
        private bool AcceptAndBroadcast(int senderClientId, string senderName, string senderIdentity,
            string text, ChatChannel channel, long requestId, out string error)
        {
            // Both counters are advanced before validation, so a message that fails validation or
            // encoding leaves a gap in message ids and server ticks.
            error = null;
            var message = new ChatMessage
            {
                MessageId = ++m_nextMessageId,
                SenderClientId = senderClientId,
                SenderIdentity = senderIdentity ?? string.Empty,
                SenderName = senderName,
                Text = text,
                ServerTick = ++m_serverTick,
                Channel = channel,
                RequestId = requestId,
            };

            // 出站前校验：绝不把自己都解析不回来的消息广播出去。
            string fieldReason;
            // The message is checked with the same validator clients apply on receipt, so anything
            // broadcast will pass their check.
            if (!ChatCodec.TryValidateMessage(message, out fieldReason))
            {
                m_malformed++;
                error = "聊天消息字段非法：" + fieldReason;
                LogProblem("accept-invalid", error);
                return false;
            }

            byte[] payload;
            try
            {
                payload = ChatCodec.EncodeMessage(message);
            }
            catch (Exception ex)
            {
                m_sendFailures++;
                error = "聊天消息编码失败";
                LogProblem("accept-encode", "聊天消息编码失败（" + ex.GetType().Name + " " + ex.Message + "）→ 未广播");
                return false;
            }

            // Counted once per accepted message, whatever the fan-out result. The number of peers
            // reached is added to m_broadcastPeers separately.
            m_sent++;
            m_broadcastCount++;
            // 广播给所有**玩家端**（含发送者自己）：消息顺序天然一致，发送者也看到自己的消息。
            // 广播端口不可用 / 没有玩家端时不静默吞，发送者本地至少可见。
            if (m_broadcast != null)
            {
                // When the host is alone, zero peers are queued and PlayerPeerCount is 0. The
                // message is counted as having no recipients but not logged. A warning is logged
                // only when players are online yet none were queued.
                int queued = m_broadcast.BroadcastToPlayers(MessageType.ChatMessage, payload);
                m_broadcastPeers += queued;
                if (queued <= 0)
                {
                    m_noRecipients++;
                    if (m_broadcast.PlayerPeerCount > 0)
                    {
                        LogProblem(
                            "broadcast-zero",
                            "聊天广播入队 0 个玩家端（在线 " + m_broadcast.PlayerPeerCount + "）→ 该消息只有本端可见（显式计数，不静默）");
                    }
                }
            }
            else
            {
                m_noRecipients++;
                LogProblem("no-broadcast-port", "主机接受了一条聊天，但没有广播端口 → 只有本端可见（显式计数）");
            }

            // The host shows its own copy directly, since OnChatMessage drops broadcasts on a
            // host. IsSelf is true only for lines typed by the host player.
            AppendFeed(new ChatFeedEntry
            {
                MessageId = message.MessageId,
                SenderClientId = message.SenderClientId,
                SenderIdentity = message.SenderIdentity,
                SenderName = message.SenderName,
                Text = message.Text,
                ServerTick = message.ServerTick,
                Channel = message.Channel,
                RequestId = message.RequestId,
                IsSelf = senderClientId == 0,
            }, countBubble: true);
            return true;
        }

        /// <summary>
        /// Sends one ChatRejected to a single client. A rejection is impossible without a transport
        /// or a positive request id. Detail text is sanitized, and the current server tick is used
        /// without advancing it.
        /// </summary>
        private void SendReject(int clientId, long requestId, ChatRejectReason reason, string detail, int retryAfterMs)
        {
            if (m_transport == null)
            {
                return;
            }

            if (requestId <= 0)
            {
                m_rejectSendFailures++;
                LogProblem(
                    "reject-no-request-id:" + clientId,
                    "要拒绝一条聊天请求，但 request_id 非法（" + requestId + "）→ 无法回执给 clientId=" + clientId);
                return;
            }

            var rejected = new ChatRejected
            {
                RequestId = requestId,
                Reason = reason,
                Detail = ChatTextPolicy.SanitizeDetail(detail),
                ServerTick = m_serverTick,
                RetryAfterMs = retryAfterMs,
            };

            byte[] payload;
            try
            {
                payload = ChatCodec.EncodeRejected(rejected);
            }
            catch (Exception ex)
            {
                m_rejectSendFailures++;
                LogProblem("reject-encode", "ChatRejected 编码失败（" + ex.GetType().Name + " " + ex.Message + "）");
                return;
            }

            // Unicast to the requester only. If this fails, the client's timeout scan eventually
            // reports the request as failed.
            if (!m_transport.TrySendTo(clientId, MessageType.ChatRejected, payload))
            {
                // 拒绝没送达要可见地留痕（chatRejectSendFailures），请求方靠客户端超时扫描明确失败。
                m_rejectSendFailures++;
                LogProblem(
                    "reject-send-failed:" + clientId,
                    "ChatRejected 发送失败（clientId=" + clientId + "，request=" + requestId + "，" + ChatRejectText.Key(reason) + "）→ 请求者收不到明确拒绝（计数 chatRejectSendFailures）");
            }
        }

        // ------------------------------------------------------------- peer 名册

        private void HandleClientJoined(int clientId, string name, string identity, bool rejoin)
        {
            string safeName;
            if (!ChatTextPolicy.TrySanitizeName(name, out safeName))
            {
                m_nameFallbacks++;
                safeName = string.Empty;
            }

            m_peers[clientId] = new ChatPeer(safeName, ChatTextPolicy.SanitizeIdentity(identity));
            Log("chat: 玩家端 " + clientId + " 加入（名字长度=" + safeName.Length + (rejoin ? "，重连" : string.Empty) + "）");
        }

        /// <summary>
        /// Also drops the client's rate-limit window, so a reconnecting client starts with a fresh
        /// budget.
        /// </summary>
        private void HandleClientLeft(int clientId, string reason)
        {
            // 清掉该 peer 的名册条目与限速状态。
            m_peers.Remove(clientId);
            m_rateLimiter.Remove(clientId);
            Log("chat: 玩家端 " + clientId + " 离开（" + reason + "）→ 名册 / 限速状态已清");
        }

        // 发送者显示名优先取主机的 ClientJoined 快照；载荷里的名字只作兜底提示。
        private void ResolveSender(int clientId, string hintName, string hintIdentity,
            out string senderName, out string senderIdentity)
        {
            senderName = string.Empty;
            senderIdentity = string.Empty;
            if (m_peers.TryGetValue(clientId, out var peer))
            {
                senderName = peer.Name;
                senderIdentity = peer.Identity;
            }

            if (string.IsNullOrEmpty(senderName) && ChatTextPolicy.TrySanitizeName(hintName, out var hint))
            {
                // 名册里没有可用名字：用过滤过的提示名兜底。
                senderName = hint;
            }

            if (string.IsNullOrEmpty(senderName))
            {
                // 没有可读名时不得静默丢弃：使用兜底名。
                m_nameFallbacks++;
                senderName = "Player";
                LogProblem(
                    "sender-name-fallback:" + clientId,
                    "玩家端 " + clientId + " 的聊天没有可用显示名（ClientJoined 与请求提示都为空）→ 使用 \"Player\"（显式计数 chatNameFallbacks）");
            }

            if (string.IsNullOrEmpty(senderIdentity))
            {
                senderIdentity = ChatTextPolicy.SanitizeIdentity(hintIdentity);
            }
        }

        /// <summary>
        /// Provider exceptions are caught and logged. Any null, throwing or unsanitizable result
        /// gives "Player" and counts a name fallback.
        /// </summary>
        private string SafeLocalName()
        {
            string raw = null;
            try
            {
                raw = m_localName?.Invoke();
            }
            catch (Exception ex)
            {
                LogProblem("local-name-fault", "取本机聊天显示名失败（" + ex.GetType().Name + " " + ex.Message + "）");
            }

            if (ChatTextPolicy.TrySanitizeName(raw, out var name))
            {
                return name;
            }

            m_nameFallbacks++;
            return "Player";
        }

        /// <summary>
        /// A missing provider passes null to SanitizeIdentity. A throwing provider gives an empty
        /// identity.
        /// </summary>
        private string SafeLocalIdentity()
        {
            try
            {
                return ChatTextPolicy.SanitizeIdentity(m_localIdentity?.Invoke());
            }
            catch (Exception ex)
            {
                LogProblem("local-identity-fault", "取本机身份失败（" + ex.GetType().Name + " " + ex.Message + "）");
                return string.Empty;
            }
        }

        /// <summary>
        /// Without a control port this reports false, so the module behaves as a client. Attach
        /// never marks the module attached in that state.
        /// </summary>
        private bool IsHosting
        {
            get
            {
                // 没有控制端口时绝不猜方向：判不出就退到"不是主机"。
                return m_control?.IsHosting ?? false;
            }
        }

        // ------------------------------------------------------------- 客户端超时

        private void ExpirePendingRequests(double now)
        {
            // Converts both times to whole milliseconds. For example, sent at 3.2 s is 3200 ms and
            // now at 15.2 s is 15200 ms; the difference of 12000 meets the timeout and the request
            // expires.
            long nowMs = (long)(now * 1000.0);
            // Expired keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws. The list is allocated only when something
            // has actually expired.
            List<long> expired = null;
            foreach (KeyValuePair<long, PendingRequest> entry in m_pending)
            {
                if (nowMs - (long)(entry.Value.SentAt * 1000.0) >= PendingTimeoutMs)
                {
                    (expired ?? (expired = new List<long>())).Add(entry.Key);
                }
            }

            if (expired == null)
            {
                return;
            }

            for (int i = 0; i < expired.Count; i++)
            {
                // Removal is checked so that each expired request is counted and announced exactly
                // once.
                if (!m_pending.Remove(expired[i]))
                {
                    continue;
                }

                m_timeouts++;
                LogProblem(
                    "pending-timeout:" + expired[i],
                    "聊天请求 " + expired[i] + " 超过 " + PendingTimeoutMs + " ms 没有收到主机回显 / 拒绝 → 明确失败（计数 chatTimeouts）");
                AppendLocalNotice("消息发送超时（主机没有回应）");
            }
        }

        // ------------------------------------------------------------- 内部记账

        private void AppendFeed(ChatFeedEntry entry, bool countBubble)
        {
            // The same entry goes to the feed (display and fading) and to the history list (last
            // 200 lines). Both are cleared together on reset.
            int dropped = m_feed.Append(entry, m_clock());
            // 结构化历史：独立保留最近 MaxHistoryEntries 条本端可见消息；会话结束后与 feed 一起清空、不重放。
            m_history.Add(entry);
            while (m_history.Count > MaxHistoryEntries)
            {
                m_history.RemoveAt(0);
            }

            if (countBubble)
            {
                m_bubblesShown++;
            }

            // Only local notices use a negative sender id, so this counts System lines.
            if (entry.SenderClientId < 0)
            {
                m_systemLines++;
            }
        }

        /// <summary>
        /// Adds to the total and the per-reason count. Rate-limited and flood reasons also add to
        /// m_rateLimited. For example, one flood rejection raises m_rejected, m_rateLimited and the
        /// flood key by 1 each.
        /// </summary>
        private void RecordRejected(ChatRejectReason reason)
        {
            m_rejected++;
            string key = ChatRejectText.Key(reason);
            if (!m_rejectedByReason.TryGetValue(key, out var current))
            {
                current = 0;
            }

            m_rejectedByReason[key] = current + 1;
            if (reason == ChatRejectReason.ChatRejectRateLimited || reason == ChatRejectReason.ChatRejectFlood)
            {
                m_rateLimited++;
            }
        }

        // 进入新会话 / 离开会话 / 重连 / 下线：消息流、在途请求、名册、限速窗口全部清零，
        // 绝不重放、绝不残留旧 peer 条目。
        private void ResetTransientState(string reason)
        {
            m_feed.Clear();
            m_history.Clear();
            m_pending.Clear();
            m_peers.Clear();
            m_rateLimiter.Reset();
            m_nextMessageId = 0;
            m_serverTick = 0;
            m_nextRequestId = 0;
            // reason 只用于调用点留痕（Log 已由调用方写过详细原因），这里不重复输出。
            _ = reason;
        }

        /// <summary>
        /// Silently does nothing before Attach has stored a context.
        /// </summary>
        private void Log(string message)
        {
            m_context?.Diagnostics.Info(ModuleId, message);
        }

        // 问题留痕带 10 秒去重（同一问题重复出现不刷屏；计数是真相源，日志看形状）。
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);

        // Registry.Problem 的处理：线上的聊天消息解析失败绝不能静默消失，计数进 chatMalformed 并记日志（去重）。
        private void HandleRegistryProblem(string message)
        {
            if (string.IsNullOrEmpty(message) || message.Contains("消息载荷解析失败") == false)
            {
                return;
            }

            if (!(message.Contains("type=" + MessageType.ChatSendRequest + "（")
                || message.Contains("type=" + MessageType.ChatMessage + "（")
                || message.Contains("type=" + MessageType.ChatRejected + "（")))
            {
                return;
            }

            m_malformed++;
            LogProblem("wire-malformed", "线上聊天载荷解析失败（整帧丢弃）：" + message);
        }

        /// <summary>
        /// Only logged occurrences update the timestamp. A problem repeating every second is
        /// therefore logged at 0 ms, then at 10000 ms, and so on, and is suppressed in between.
        /// </summary>
        private void LogProblem(string key, string message)
        {
            long nowMs = (long)(m_clock() * 1000.0);
            if (m_lastProblemMs.TryGetValue(key, out long last) && nowMs - last < ProblemLogMs)
            {
                return;
            }

            m_lastProblemMs[key] = nowMs;
            m_context?.Diagnostics.Warn(ModuleId, message);
        }

        /// <summary>
        /// The per-reason table is copied, so the snapshot does not change as counting continues.
        /// </summary>
        public ChatCountersSnapshot GetSnapshot()
        {
            var byReason = new Dictionary<string, long>(m_rejectedByReason, StringComparer.Ordinal);
            return new ChatCountersSnapshot(
                m_sent, m_recv, m_broadcastCount, m_rejected, byReason, m_malformed, m_rateLimited, m_bubblesShown,
                m_sendFailures, m_broadcastPeers, m_noRecipients, m_duplicates, m_directionErrors,
                m_timeouts, m_rejectSendFailures, m_nameFallbacks, m_orphanEchoes, m_unknownRejects, m_systemLines);
        }

        /// <summary>
        /// One line holding every counter plus the per-reason breakdown. Tick, StatusLine and
        /// Detach all use it.
        /// </summary>
        private string Summary()
        {
            return "chatSent=" + m_sent + " chatRecv=" + m_recv + " chatBroadcast=" + m_broadcastCount
                + " chatRejected=" + m_rejected + " chatMalformed=" + m_malformed + " chatRateLimited=" + m_rateLimited
                + " chatBubblesShown=" + m_bubblesShown
                + " broadcastPeers=" + m_broadcastPeers + " noRecipients=" + m_noRecipients
                + " duplicates=" + m_duplicates + " directionErrors=" + m_directionErrors
                + " timeouts=" + m_timeouts + " sendFailures=" + m_sendFailures
                + " rejectSendFailures=" + m_rejectSendFailures + " nameFallbacks=" + m_nameFallbacks
                + " orphanEchoes=" + m_orphanEchoes + " unknownRejects=" + m_unknownRejects
                + " systemLines=" + m_systemLines
                + " rejected[" + DescribeRejectedByReason() + "]";
        }

        /// <summary>
        /// Keys are sorted ordinally so that the same counts always print in the same order. With
        /// no rejections the text is "none".
        /// </summary>
        private string DescribeRejectedByReason()
        {
            if (m_rejectedByReason.Count == 0)
            {
                return "none";
            }

            var keys = new List<string>(m_rejectedByReason.Keys);
            keys.Sort(StringComparer.Ordinal);
            var parts = new List<string>(keys.Count);
            for (int i = 0; i < keys.Count; i++)
            {
                parts.Add(keys[i] + "=" + m_rejectedByReason[keys[i]]);
            }

            return string.Join(",", parts);
        }

        // 显式 IMultiplayerModule.Tick：转到公开的 Tick。
        void IMultiplayerModule.Tick(in ModuleTickContext tick)
        {
            Tick(in tick);
        }

        // 主机为玩家端记录的身份快照（名字来自 ClientJoined）。
        private sealed class ChatPeer
        {
            /// <summary>
            /// Null name or identity is stored as empty, so ResolveSender's IsNullOrEmpty checks
            /// treat missing and blank values alike.
            /// </summary>
            public ChatPeer(string name, string identity)
            {
                Name = name ?? string.Empty;
                Identity = identity ?? string.Empty;
            }

            public string Name { get; }
            public string Identity { get; }
        }

        // 客户端在途请求：request_id 单调递增；超时 / 重置时明确失败（绝不静默累积、绝不重放）。
        private readonly struct PendingRequest
        {
            /// <summary>
            /// SentAt is in clock seconds. ExpirePendingRequests compares it in milliseconds
            /// against PendingTimeoutMs.
            /// </summary>
            public PendingRequest(long requestId, string text, double sentAt)
            {
                RequestId = requestId;
                Text = text;
                SentAt = sentAt;
            }

            public long RequestId { get; }
            public string Text { get; }
            public double SentAt { get; }
        }
    }
}
