/*
 * Keeps editable block content in step between one host and its clients, deciding its role on
 * every call from the control port's IsHosting flag. A client's TrySubmitBlockEdit validates,
 * numbers and sends a request and parks it in m_pending. That entry ends when a matching result
 * arrives, when Tick expires it, when it overflows, or when a session change clears it. Incoming
 * states are handed to the port on clients. On the host, OnEditableEditRequest lets the port
 * decide, replies with content plus a verdict and fans content out to nearby clients, while
 * HandleHostStateChanged pushes the host's own edits the same way. Counters feed a summary logged
 * every ten seconds, and warnings are throttled per key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LanriZo.Net;
using LanriZo.Protocol;

namespace LanriZo.Modules
{
    /// <summary>
    /// 可编辑方块（真值表 / 内存条）内容在多人里的同步（主机权威）。
    /// - 客户端在对话框提交 → EditableEditRequest → 主机；客户端副本**不写本地 data**，等主机权威内容。
    /// - 主机校验并落地权威内容 → 给提交者发 EditableState + EditableEditResult，并广播给附近客户端；
    ///   拒绝时下发主机权威内容供客户端回退，再发拒绝回执。
    /// - 客户端只应用主机下发的内容；过期 / 方块已变 / 应用失败分别计数，载荷非法整条拒绝。
    /// - 在途请求超时或超过容量按超时处理，会话更换时整体作废。
    /// </summary>
    public sealed class EditableSyncModule : IMultiplayerModule, IZalneRexMessageModule, IEditableRequestSink
    {
        /// <summary>
        /// All durations are milliseconds, compared against clock seconds multiplied by 1000.
        /// </summary>
        private const int SummaryLogMs = 10000;
        private const int ProblemLogMs = 10000;
        /// <summary>
        /// A client request still pending this long at a Tick is treated as timed out and reported
        /// to the port as rejected.
        /// </summary>
        private const int RequestTimeoutMs = 5000;
        /// <summary>
        /// Checked after each insert: at nine entries the lowest sequence is evicted, so at most
        /// eight stay pending.
        /// </summary>
        private const int MaxPendingRequests = 8;
        /// <summary>
        /// Limits successful sends per broadcast; failed sends do not use up the allowance.
        /// </summary>
        private const int MaxRecipients = 64;

        private readonly ModuleDescriptor m_descriptor;
        private readonly IEditableBlockPort m_port;
        /// <summary>
        /// Returns seconds; used for request send times and problem-log throttling, while Tick uses
        /// tick.Now, so expiry assumes both share one time base.
        /// </summary>
        private readonly Func<double> m_clock;

        private IModuleContext m_context;
        private ITransportPort m_transport;
        private ITransportControlPort m_control;
        private IMessageRegistryPort m_messages;
        /// <summary>
        /// The exact delegate that was subscribed is kept so Detach can unsubscribe that same
        /// instance.
        /// </summary>
        private Action<EditableStateData> m_hostStateHandler;
        private bool m_attached;
        /// <summary>
        /// Connection state seen at the previous Tick; a false-to-true change restarts request
        /// numbering.
        /// </summary>
        private bool m_wasConnected;

        /// <summary>
        /// Last sequence handed out; 0 means none yet, so the first request gets 1.
        /// </summary>
        private long m_nextSequence;

        private long m_lastSummaryMs;

        /// <summary>
        /// Diagnostic counters only read by Summary; Detach does not reset them, so they accumulate
        /// across re-attachments.
        /// </summary>
        private long m_reqSent;
        private long m_reqSendFailures;
        private long m_reqLocalRejected;
        private long m_reqReceived;
        private long m_reqAccepted;
        private long m_reqRejected;
        private long m_reqTimeout;
        private long m_reqMalformed;
        private long m_reqDirectionErrors;
        private long m_reqResultsReceived;
        private long m_reqResultsRejected;
        private long m_reqResultsMalformed;
        private long m_reqResultsUnknown;
        private long m_reqResultSendFailures;
        private long m_reqSessionDropped;

        private long m_stateSent;
        private long m_stateSendFailures;
        private long m_stateReceived;
        private long m_stateApplied;
        private long m_stateStale;
        private long m_stateMalformed;
        private long m_stateApplyFailures;
        private long m_stateDirectionErrors;
        private long m_stateSkippedDistance;
        private long m_stateSkippedBlockChanged;
        private long m_stateBroadcastPeers;
        private long m_stateRecipientCapHits;
        private long m_stateHostLocalIdle;
        private long m_stateHostLocalNoPeers;

        /// <summary>
        /// Client-side requests awaiting a host verdict, keyed by sequence.
        /// </summary>
        private readonly Dictionary<long, PendingRequest> m_pending = new Dictionary<long, PendingRequest>();
        /// <summary>
        /// Scratch list shared by both broadcast paths and cleared before each use; the port fills
        /// it with recipient client ids.
        /// </summary>
        private readonly List<int> m_recipients = new List<int>(8);
        /// <summary>
        /// Last warning time per problem key, used by LogProblem's throttle; cleared on Detach.
        /// </summary>
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Rejection counts keyed by the reason code from EditableCodec.ReasonCode, not the full
        /// reason text.
        /// </summary>
        private readonly Dictionary<string, long> m_rejectedByReason = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// int.MinValue means no client id observed yet, so the first observation records it
        /// without dropping anything.
        /// </summary>
        private int m_lastLocalClientId = int.MinValue;

        /// <summary>
        /// The port is required; without a clock the engine's real time is used.
        /// </summary>
        public EditableSyncModule(IEditableBlockPort port, Func<double> clock = null)
        {
            m_port = port ?? throw new ArgumentNullException(nameof(port));
            m_clock = clock ?? (() => global::Engine.Time.RealTime);
            m_descriptor = new ModuleDescriptor(
                "editable-sync",
                "可编辑方块内容同步（真值表 / 内存条；主机权威）")
            {
                RequiresCapabilities = new[] { "transport" },
                ProvidesCapabilities = new[] { "editable.sync" },
                HotPluggable = true,
            };
        }

        public ModuleDescriptor Descriptor => m_descriptor;

        public string ModuleId => m_descriptor.Id;

        public string StatusLine() => "editable: " + Summary() + " · " + m_port.Describe();

        /// <summary>
        /// Needs both the transport and control ports, tried in that order; if either is missing it
        /// returns early, m_attached stays false, and Tick and submissions do nothing or reject.
        /// </summary>
        public void Attach(IModuleContext context)
        {
            m_context = context;

            if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
            {
                Log("没有拿到传输端口（transport 能力缺失）→ 可编辑方块内容同步不启用");
                return;
            }

            if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control == null)
            {
                Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，可编辑方块内容同步不启用（不猜方向）");
                return;
            }

            // The registry is optional: without it the module still attaches and can send, but
            // never receives the three message types.
            if (context.TryGetPort<IMessageRegistryPort>(out m_messages) && m_messages != null)
            {
                m_messages.Registry.RegisterModule(this);
            }
            else
            {
                Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到可编辑方块内容消息");
            }

            // Subscribing and installing the request sink happen only after both required ports
            // are present.
            m_hostStateHandler = HandleHostStateChanged;
            m_port.HostStateChanged += m_hostStateHandler;
            m_port.SetRequestSink(this);
            // Reset so the first client Tick after attaching records the id instead of treating it
            // as a session change.
            m_lastLocalClientId = int.MinValue;
            m_attached = true;
            Log("可编辑方块内容同步就绪：客户端 = 对话框提交请求 + 只应用主机内容；主机 = 校验 + 落地权威内容 + 广播");
        }

        /// <summary>
        /// Anything already registered under this module id is removed first, so repeated calls
        /// leave exactly one handler per message type.
        /// </summary>
        public void Register(MessageRegistry registry)
        {
            if (registry == null)
            {
                throw new ArgumentNullException(nameof(registry));
            }

            registry.UnregisterOwner(ModuleId);
            registry.Register(
                MessageType.EditableEditRequest,
                EditableEditRequest.Parser,
                new DelegateMessageHandler<EditableEditRequest>(OnEditableEditRequest),
                ModuleId);
            registry.Register(
                MessageType.EditableEditResult,
                EditableEditResult.Parser,
                new DelegateMessageHandler<EditableEditResult>(OnEditableEditResult),
                ModuleId);
            registry.Register(
                MessageType.EditableState,
                EditableState.Parser,
                new DelegateMessageHandler<EditableState>(OnEditableState),
                ModuleId);
        }

        /// <summary>
        /// The summary is taken before anything is reset, so the final log line shows the counts as
        /// they stood.
        /// </summary>
        public void Detach(ModuleDetachReason reason)
        {
            var summary = Summary();

            if (m_hostStateHandler != null)
            {
                m_port.HostStateChanged -= m_hostStateHandler;
                m_hostStateHandler = null;
            }

            m_port.SetRequestSink(null);
            if (m_messages != null)
            {
                // Unregistration errors are swallowed so the rest of Detach still runs.
                try
                {
                    m_messages.Registry.UnregisterOwner(ModuleId);
                }
                catch (Exception)
                {
                }

                m_messages = null;
            }

            // Pending requests are dropped without notifying the port and are counted as
            // session-dropped.
            ResetClientSession("detach:" + reason);
            m_lastProblemMs.Clear();
            m_attached = false;

            Log("可编辑方块内容同步下线（" + reason + "）：" + summary);
        }

        /// <summary>
        /// Does nothing until Attach has succeeded; otherwise it pumps the port every tick and does
        /// client bookkeeping.
        /// </summary>
        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached)
            {
                return;
            }

            // HotPluggable：端口的 Pump 由本模块的 Tick 驱动。
            m_port.Pump();

            // Tick time is seconds; 1.5 s becomes 1500 ms.
            var nowMs = (long)(tick.Now * 1000);
            var connected = m_transport != null && m_transport.IsConnected;

            if (!IsHosting)
            {
                // 会话更换 / 重连（LocalClientId 变化）→ 在途请求整体作废。
                var currentClientId = m_transport?.LocalClientId ?? -1;
                if (currentClientId != m_lastLocalClientId)
                {
                    // Only a change from a previously seen id drops pending requests; the very
                    // first observation just records it.
                    if (m_lastLocalClientId != int.MinValue)
                    {
                        ResetClientSession("client-id-change " + m_lastLocalClientId + " → " + currentClientId);
                    }

                    m_lastLocalClientId = currentClientId;
                }

                // On the tick a connection comes up, numbering restarts so the next request gets
                // sequence 1.
                if (connected && !m_wasConnected)
                {
                    m_nextSequence = 0;
                }

                ExpirePending(nowMs);
            }

            // Updated on hosts too, so switching to the client role later starts from the true
            // previous state.
            m_wasConnected = connected;

            // m_lastSummaryMs starts at 0, so the first summary appears once tick time reaches 10
            // s.
            if (nowMs - m_lastSummaryMs >= SummaryLogMs)
            {
                m_lastSummaryMs = nowMs;
                Log(Summary() + " · " + m_port.Describe());
            }
        }

        /// <summary>
        /// Client-only entry point; true means the request was sent and is pending, not that the
        /// host accepted it. Checks run in a fixed order and stop at the first failure, which is
        /// returned in reason and counted as a local rejection; a send failure has its own counter.
        /// </summary>
        public bool TrySubmitBlockEdit(in EditableEditRequestData request, out string reason)
        {
            reason = null;
            if (!m_attached)
            {
                m_reqLocalRejected++;
                reason = "module-detached";
                return false;
            }

            if (IsHosting)
            {
                m_reqLocalRejected++;
                LogProblem("submit-on-host", "主机收到了本机对话框提交（方向错误）→ 拒绝（主机编辑走 TryApplyHostLocalEdit）");
                reason = "hosting";
                return false;
            }

            if (m_transport == null || !m_transport.IsConnected)
            {
                m_reqLocalRejected++;
                LogProblem("submit-not-connected", "编辑提交失败：通道未连接（" + EditableKinds.Name(request.Kind) + " @" + request.X + "," + request.Y + "," + request.Z + "）→ 客户端不写本地副本（明确失败）");
                reason = "not-connected";
                return false;
            }

            // The cell is checked against the block contents expected for the request's kind
            // before any content checks.
            if (!EditableCodec.ValidateCell(request.X, request.Y, request.Z, request.Contents, EditableKinds.BlockContents(request.Kind), out var cellError))
            {
                m_reqLocalRejected++;
                LogProblem("submit-cell:" + cellError, "编辑提交的格子非法（" + cellError + "）→ 不发送（客户端不写本地副本）");
                reason = cellError;
                return false;
            }

            // base_data is checked before data, and only the first error found is reported.
            string contentError = null;
            if (!EditableCodec.ValidateContent(request.Kind, request.BaseData, "base_data", out var baseError))
            {
                contentError = baseError;
            }
            else if (!EditableCodec.ValidateContent(request.Kind, request.Data, "data", out var dataError))
            {
                contentError = dataError;
            }

            if (contentError != null)
            {
                m_reqLocalRejected++;
                LogProblem("submit-content:" + contentError, "编辑提交的内容形状非法（" + contentError + "）→ 不发送（客户端不写本地副本）");
                reason = contentError;
                return false;
            }

            // The number is consumed before sending, so a failed send leaves a gap rather than
            // reusing it.
            var sequence = NextSequence();
            var sequenced = request.WithSequence(sequence);
            var payload = EditableCodec.EncodeRequestBytes(in sequenced);
            if (!m_transport.TrySend(MessageType.EditableEditRequest, payload))
            {
                m_reqSendFailures++;
                reason = "send-failed";
                LogProblem("req-send", "可编辑内容提交发送失败（" + sequenced.Describe() + "）→ 客户端不写本地副本（明确失败；累计 " + m_reqSendFailures + "）");
                return false;
            }

            m_reqSent++;
            var sentMs = (long)(m_clock() * 1000);
            // Kind and position are stored because timeout, overflow and rejection notifications
            // to the port need them.
            m_pending[sequence] = new PendingRequest(request.Kind, request.X, request.Y, request.Z, sentMs);
            Log("客户端提交可编辑内容 " + sequenced.Describe() + "（等主机权威内容）");

            // Sequences rise, so the lowest key is the oldest: with keys 1 to 9 pending, key 1 is
            // removed, counted as a timeout and reported to the port.
            if (m_pending.Count > MaxPendingRequests)
            {
                var oldest = long.MaxValue;
                foreach (var pair in m_pending)
                {
                    if (pair.Key < oldest)
                    {
                        oldest = pair.Key;
                    }
                }

                if (oldest != long.MaxValue && m_pending.TryGetValue(oldest, out var evicted))
                {
                    m_pending.Remove(oldest);
                    m_reqTimeout++;
                    LogProblem("req-pending-overflow", "在途可编辑内容提交超过 " + MaxPendingRequests + " 条 → 最旧的一条 seq=" + oldest + "（" + EditableKinds.Name(evicted.Kind) + " @" + evicted.X + "," + evicted.Y + "," + evicted.Z + "）按超时处理（不静默丢）");
                    m_port.NotifyEditRejected(evicted.Kind, evicted.X, evicted.Y, evicted.Z, "timeout: 在途请求过多，最旧的一条按超时处理");
                }
            }

            return true;
        }

        /// <summary>
        /// Skips 0 and negatives: after long.MaxValue the increment wraps negative and is forced
        /// back to 1. Sequence 0 must never be issued because SendEditResult silently drops results
        /// with sequence 0.
        /// </summary>
        private long NextSequence()
        {
            m_nextSequence++;
            if (m_nextSequence <= 0)
            {
                m_nextSequence = 1;
            }

            return m_nextSequence;
        }

        /// <summary>
        /// Collects expired keys first and removes them in a second pass, because a Dictionary
        /// cannot be modified while it is being enumerated. A request sent at 1000 ms expires at a
        /// tick of 6000 ms or later.
        /// </summary>
        private void ExpirePending(long nowMs)
        {
            if (m_pending.Count == 0)
            {
                return;
            }

            List<long> expired = null;
            foreach (var pair in m_pending)
            {
                if (nowMs - pair.Value.SentMs >= RequestTimeoutMs)
                {
                    if (expired == null)
                    {
                        expired = new List<long>(2);
                    }

                    expired.Add(pair.Key);
                }
            }

            if (expired == null)
            {
                return;
            }

            foreach (var sequence in expired)
            {
                if (!m_pending.TryGetValue(sequence, out var pending))
                {
                    continue;
                }

                m_pending.Remove(sequence);
                m_reqTimeout++;
                LogProblem("req-timeout", "可编辑内容提交超时 seq=" + sequence + "（" + RequestTimeoutMs + "ms 没有回执）@" + pending.X + "," + pending.Y + "," + pending.Z + " · " + EditableKinds.Name(pending.Kind) + " → 客户端没有本地写入（副本保持最后一帧权威内容）");
                m_port.NotifyEditRejected(pending.Kind, pending.X, pending.Y, pending.Z, "timeout: " + RequestTimeoutMs + "ms 没有收到主机裁决");
            }
        }

        /// <summary>
        /// Clears every pending request and restarts numbering; the port is not told about the
        /// dropped edits, only the counter and a warning record them.
        /// </summary>
        private void ResetClientSession(string reason)
        {
            var dropped = m_pending.Count;
            m_pending.Clear();
            m_nextSequence = 0;
            if (dropped > 0)
            {
                m_reqSessionDropped += dropped;
                LogProblem("req-session-drop", "会话更换（" + reason + "）→ 作废在途可编辑内容提交 " + dropped + " 条（旧序号的回执不再匹配；客户端不写本地副本）");
            }
        }

        /// <summary>
        /// Host side of a client submission: validate the source, decode, let the port apply it,
        /// then answer the sender. Results for sequence 0 are never sent.
        /// </summary>
        private void OnEditableEditRequest(MessageContext context, EditableEditRequest message)
        {
            m_reqReceived++;
            if (!IsHosting)
            {
                m_reqDirectionErrors++;
                LogProblem("req-on-client", "客户端收到了 EditableEditRequest（方向错误）→ 丢弃");
                return;
            }

            var clientId = context.ClientId;
            // Non-positive client ids are rejected without any reply.
            if (clientId <= 0 || context.Type != MessageType.EditableEditRequest)
            {
                m_reqRejected++;
                NoteRejection("bad-source");
                LogProblem("req-source", "EditableEditRequest 来源非法（clientId=" + clientId + "）→ 拒绝");
                return;
            }

            if (!EditableCodec.TryConvertRequest(message, out var request, out var convertError))
            {
                m_reqMalformed++;
                m_reqRejected++;
                NoteRejection("malformed:" + convertError);
                LogProblem("req-malformed:" + convertError, "EditableEditRequest 载荷非法（" + convertError + "，clientId=" + clientId + "）→ 整条拒绝");
                // The decode failed, so the reply echoes the raw message's sequence, kind and
                // position, with revision 0.
                var malformedResult = new EditableEditResultData(message.Sequence, false, "malformed:" + convertError, (int)message.Kind, message.X, message.Y, message.Z, 0);
                SendEditResult(clientId, in malformedResult);
                return;
            }

            // On rejection, current content goes out before the verdict so the client has
            // authoritative content when the rejection arrives. If capture fails, only the verdict
            // is sent, with revision 0.
            if (!m_port.TryApplyEditableEdit(clientId, in request, out var outcome, out var rejectReason))
            {
                m_reqRejected++;
                NoteRejection(rejectReason);
                var code = EditableCodec.ReasonCode(rejectReason);
                LogProblem("req-reject:" + code, "主机拒绝 clientId=" + clientId + " 的可编辑内容提交 " + request.Describe() + "（" + rejectReason + "）→ 下发权威内容供客户端回退");
                var revision = 0;
                if (m_port.TryCaptureEditableState(request.X, request.Y, request.Z, request.Kind, out var current, out var captureError))
                {
                    revision = current.Revision;
                    SendStateTo(clientId, current);
                }
                else
                {
                    LogProblem("req-reject-no-state:" + captureError, "主机拒绝后可编辑内容无法抓取（" + captureError + "）@" + request.X + "," + request.Y + "," + request.Z + " → 只发拒绝回执" + (code == "block-changed" ? "（客户端会丢弃该格副本内容）" : "（客户端副本保持最后一帧权威内容）"));
                }

                var rejectResult = new EditableEditResultData(request.Sequence, false, rejectReason, request.Kind, request.X, request.Y, request.Z, revision);
                SendEditResult(clientId, in rejectResult);
                return;
            }

            // An acceptance without returned state is turned into a rejection, so the client is
            // never told accepted without content to show.
            if (outcome?.State == null)
            {
                const string missingReason = "outcome-missing: 主机端口接受了提交却没有返回权威内容";
                m_reqRejected++;
                NoteRejection(missingReason);
                LogProblem("req-outcome-missing", "主机接受了 clientId=" + clientId + " 的可编辑内容提交但没有返回权威内容 → 按拒绝回执（客户端不猜测）");
                var missingResult = new EditableEditResultData(request.Sequence, false, missingReason, request.Kind, request.X, request.Y, request.Z, 0);
                SendEditResult(clientId, in missingResult);
                return;
            }

            // Accepted: the submitter gets the new state, nearby others get a broadcast, and the
            // verdict carries the state's revision.
            m_reqAccepted++;
            var state = outcome.State;
            SendStateTo(clientId, state);
            BroadcastStateToNearby(state, clientId);
            var acceptedResult = new EditableEditResultData(request.Sequence, true, string.Empty, request.Kind, request.X, request.Y, request.Z, state.Revision);
            SendEditResult(clientId, in acceptedResult);
        }

        /// <summary>
        /// The port fills m_recipients and returns how many clients it left out for distance or
        /// missing position. The submitter is skipped again in the loop in case the port included
        /// it. If 70 recipients all succeed, 64 are sent, the cap is hit once, and the last 6 get
        /// nothing this round.
        /// </summary>
        private void BroadcastStateToNearby(EditableStateData state, int exceptClientId)
        {
            m_recipients.Clear();
            var skipped = m_port.CollectEditableStateRecipients(state.X, state.Y, state.Z, exceptClientId, m_recipients);
            if (skipped > 0)
            {
                m_stateSkippedDistance += skipped;
                LogProblem("state-skip-distance:" + state.X + "," + state.Y + "," + state.Z, "主机有 " + skipped + " 个客户端因距离过远 / 取不到角色位置而收不到可编辑内容 " + EditableKinds.Name(state.Kind) + " @" + state.X + "," + state.Y + "," + state.Z + "（累计跳过 " + m_stateSkippedDistance + " 个·次）");
            }

            var sent = 0;
            foreach (var clientId in m_recipients)
            {
                if (clientId == exceptClientId)
                {
                    continue;
                }

                if (sent >= MaxRecipients)
                {
                    m_stateRecipientCapHits++;
                    LogProblem("state-recipient-cap", "一次可编辑内容广播的其它客户端超过 " + MaxRecipients + " → 剩余客户端本轮不发（累计 " + m_stateRecipientCapHits + " 次；它们下次提交 / 重开对话框会被主机拒绝并补发权威内容）");
                    return;
                }

                if (SendStateTo(clientId, state))
                {
                    sent++;
                    m_stateBroadcastPeers++;
                }
            }
        }

        /// <summary>
        /// True only when the transport accepts the send; a null transport or state returns false
        /// and counts nothing.
        /// </summary>
        private bool SendStateTo(int clientId, EditableStateData state)
        {
            if (m_transport == null || state == null)
            {
                return false;
            }

            var payload = EditableCodec.EncodeStateBytes(state);
            if (!m_transport.TrySendTo(clientId, MessageType.EditableState, payload))
            {
                m_stateSendFailures++;
                LogProblem("state-send:" + clientId, "EditableState 发送失败（clientId=" + clientId + " " + state.Describe() + "）→ 该客户端副本保持旧内容；累计失败 " + m_stateSendFailures);
                return false;
            }

            m_stateSent++;
            return true;
        }

        /// <summary>
        /// Fire-and-forget: a failed send is only counted and logged, so the client ends up timing
        /// out that request.
        /// </summary>
        private void SendEditResult(int clientId, in EditableEditResultData result)
        {
            if (m_transport == null || result.Sequence == 0)
            {
                return;
            }

            var payload = EditableCodec.EncodeResultBytes(in result);
            if (!m_transport.TrySendTo(clientId, MessageType.EditableEditResult, payload))
            {
                m_reqResultSendFailures++;
                LogProblem("result-send:" + clientId, "EditableEditResult 发送失败（clientId=" + clientId + " seq=" + result.Sequence + " accepted=" + result.Accepted + "）→ 客户端会按提交超时处理（不猜结果）；累计 " + m_reqResultSendFailures);
            }
        }

        /// <summary>
        /// Raised by the port for the host's own edits. On a client it is only counted, because
        /// clients do not broadcast. On the host, -1 excludes nobody. Unlike
        /// BroadcastStateToNearby, hitting the cap here is counted but not logged, and sends do not
        /// add to m_stateBroadcastPeers.
        /// </summary>
        private void HandleHostStateChanged(EditableStateData state)
        {
            if (state == null)
            {
                return;
            }

            if (!IsHosting)
            {
                m_stateHostLocalIdle++;
                return;
            }

            m_recipients.Clear();
            var skipped = m_port.CollectEditableStateRecipients(state.X, state.Y, state.Z, -1, m_recipients);
            if (skipped > 0)
            {
                m_stateSkippedDistance += skipped;
                LogProblem("state-host-skip:" + state.X + "," + state.Y + "," + state.Z, "主机本机编辑后有 " + skipped + " 个客户端因距离过远 / 取不到角色位置而收不到内容 " + EditableKinds.Name(state.Kind) + " @" + state.X + "," + state.Y + "," + state.Z + "（累计跳过 " + m_stateSkippedDistance + " 个·次）");
            }

            if (m_recipients.Count == 0)
            {
                m_stateHostLocalNoPeers++;
                return;
            }

            var sent = 0;
            foreach (var clientId in m_recipients)
            {
                if (sent >= MaxRecipients)
                {
                    m_stateRecipientCapHits++;
                    return;
                }

                if (SendStateTo(clientId, state))
                {
                    sent++;
                }
            }
        }

        /// <summary>
        /// Client side: content is applied no matter which request, if any, caused it; pending
        /// requests are untouched here.
        /// </summary>
        private void OnEditableState(MessageContext context, EditableState message)
        {
            m_stateReceived++;
            if (IsHosting)
            {
                m_stateDirectionErrors++;
                LogProblem("state-on-host", "主机收到了 EditableState（方向错误）→ 丢弃（客户端不能向主机发内容）");
                return;
            }

            if (!EditableCodec.TryConvertState(message, out var state, out var convertError))
            {
                m_stateMalformed++;
                LogProblem("state-malformed:" + convertError, "EditableState 载荷非法（" + convertError + " @" + message.X + "," + message.Y + "," + message.Z + "）→ 整条拒绝");
                return;
            }

            // Any outcome other than Applied, Stale or BlockChanged falls into the default branch
            // and counts as an apply failure.
            var applyOutcome = m_port.ApplyEditableState(state, out var detail);
            var cell = state.X + "," + state.Y + "," + state.Z;
            switch (applyOutcome)
            {
                case EditableStateApplyOutcome.Applied:
                    m_stateApplied++;
                    return;
                case EditableStateApplyOutcome.Stale:
                    m_stateStale++;
                    LogProblem("state-stale:" + cell, "丢弃过期可编辑内容 " + state.Describe() + "（" + detail + "）");
                    return;
                case EditableStateApplyOutcome.BlockChanged:
                    m_stateSkippedBlockChanged++;
                    LogProblem("state-block-changed:" + cell, "可编辑内容对应的方块已不存在 " + state.Describe() + "（" + detail + "）→ 丢弃该格副本内容");
                    return;
                default:
                    m_stateApplyFailures++;
                    LogProblem("state-apply:" + cell, "应用可编辑内容失败 " + state.Describe() + "（" + detail + "）→ 副本保持旧内容（明确失败）");
                    return;
            }
        }

        /// <summary>
        /// Matches a verdict to its pending request by sequence and removes it before looking at
        /// the verdict. Unknown sequences, from drops, timeouts or duplicates, change nothing.
        /// </summary>
        private void OnEditableEditResult(MessageContext context, EditableEditResult message)
        {
            m_reqResultsReceived++;
            if (IsHosting)
            {
                m_reqDirectionErrors++;
                LogProblem("result-on-host", "主机收到了 EditableEditResult（方向错误）→ 丢弃");
                return;
            }

            if (!EditableCodec.TryConvertResult(message, out var result, out var convertError))
            {
                m_reqResultsMalformed++;
                LogProblem("result-malformed:" + convertError, "EditableEditResult 载荷非法（" + convertError + "）→ 丢弃");
                return;
            }

            if (!m_pending.TryGetValue(result.Sequence, out var pending))
            {
                m_reqResultsUnknown++;
                LogProblem("result-unknown", "收到未知序号的编辑回执 seq=" + result.Sequence + "（重连 / 重复 / 主机重启）→ 不应用");
                return;
            }

            m_pending.Remove(result.Sequence);
            if (!result.Accepted)
            {
                m_reqResultsRejected++;
                m_reqRejected++;
                NoteRejection(result.Reason);
                var code = EditableCodec.ReasonCode(result.Reason);
                LogProblem("edit-rejected:" + code, "可编辑内容提交被主机拒绝 seq=" + result.Sequence + "（" + result.Reason + "）@" + result.X + "," + result.Y + "," + result.Z + " · " + EditableKinds.Name(result.Kind) + " → 副本按主机权威内容回退（权威内容随拒绝先到）");
                // For block-changed rejections the replica's content for that cell is dropped, not
                // rolled back.
                if (code == "block-changed")
                {
                    m_stateSkippedBlockChanged++;
                    m_port.DropReplicaContent(result.Kind, result.X, result.Y, result.Z, result.Reason);
                }

                // The port is notified with the kind and position recorded when the request was
                // sent, not the ones echoed in the result.
                m_port.NotifyEditRejected(pending.Kind, pending.X, pending.Y, pending.Z, result.Reason);
                return;
            }

            // Client acceptances use the same counter as host acceptances, so the summary adds up
            // both roles.
            m_reqAccepted++;
            Log("可编辑内容已被主机接受 seq=" + result.Sequence + " → rev=" + result.Revision + " @" + result.X + "," + result.Y + "," + result.Z + " · " + EditableKinds.Name(result.Kind));
        }

        /// <summary>
        /// Counts by reason code, so reasons sharing a code share one tally.
        /// </summary>
        private void NoteRejection(string reason)
        {
            var code = EditableCodec.ReasonCode(reason);
            m_rejectedByReason.TryGetValue(code, out var count);
            m_rejectedByReason[code] = count + 1;
        }

        /// <summary>
        /// Read live on every call, and false when there is no control port.
        /// </summary>
        private bool IsHosting => m_control?.IsHosting ?? false;

        private void Log(string message)
        {
            m_context?.Diagnostics.Info(ModuleId, message);
        }

        /// <summary>
        /// Warns at most once per key per 10 s: a key warned at 12000 ms is muted at 20000 ms and
        /// logged again at 22000 ms. Keys that embed a cell or client id are throttled separately
        /// for each.
        /// </summary>
        private void LogProblem(string key, string message)
        {
            var nowMs = (long)(m_clock() * 1000);
            if (m_lastProblemMs.TryGetValue(key, out var lastMs) && nowMs - lastMs < ProblemLogMs)
            {
                return;
            }

            m_lastProblemMs[key] = nowMs;
            m_context?.Diagnostics.Warn(ModuleId, message);
        }

        /// <summary>
        /// The results field shows received/rejected, in that order.
        /// </summary>
        private string Summary()
        {
            return "editableReqSent=" + m_reqSent
                + " editableReqRecv=" + m_reqReceived
                + " editableReqAccepted=" + m_reqAccepted
                + " editableReqRejected=" + m_reqRejected
                + " editableReqRejected[" + RejectedReasons() + "]"
                + " editableReqTimeout=" + m_reqTimeout
                + " editableReqResults=" + m_reqResultsReceived + "/" + m_reqResultsRejected
                + " unknown=" + m_reqResultsUnknown
                + " malformed=" + m_reqResultsMalformed
                + " editableReqMalformed=" + m_reqMalformed
                + " editableReqLocalRejected=" + m_reqLocalRejected
                + " editableReqSendFailed=" + m_reqSendFailures
                + " editableReqResultSendFailed=" + m_reqResultSendFailures
                + " editableReqSessionDropped=" + m_reqSessionDropped
                + " editableReqDirErr=" + m_reqDirectionErrors
                + " · editableStateSent=" + m_stateSent
                + " editableStateRecv=" + m_stateReceived
                + " editableStateApplied=" + m_stateApplied
                + " editableStateStale=" + m_stateStale
                + " editableStateMalformed=" + m_stateMalformed
                + " editableStateSkippedDistance=" + m_stateSkippedDistance
                + " editableStateSkippedBlockChanged=" + m_stateSkippedBlockChanged
                + " editableStateApplyFailed=" + m_stateApplyFailures
                + " editableStateSendFailed=" + m_stateSendFailures
                + " editableStateDirErr=" + m_stateDirectionErrors
                + " editableStateBroadcastPeers=" + m_stateBroadcastPeers
                + " recipientCapHits=" + m_stateRecipientCapHits
                + " hostLocalIdle=" + m_stateHostLocalIdle
                + " hostLocalNoPeers=" + m_stateHostLocalNoPeers;
        }

        /// <summary>
        /// Returns "none" when empty; otherwise a comma-separated list of code=count pairs in
        /// dictionary enumeration order.
        /// </summary>
        private string RejectedReasons()
        {
            if (m_rejectedByReason.Count == 0)
            {
                return "none";
            }

            var builder = new StringBuilder();
            foreach (var pair in m_rejectedByReason)
            {
                if (builder.Length > 0)
                {
                    builder.Append(',');
                }

                builder.Append(pair.Key).Append('=').Append(pair.Value);
            }

            return builder.ToString();
        }

        /// <summary>
        /// What a client remembers about a sent request: enough to name the block in timeout or
        /// rejection notices, plus the send time in milliseconds from m_clock.
        /// </summary>
        private readonly struct PendingRequest
        {
            public PendingRequest(int kind, int x, int y, int z, long sentMs)
            {
                Kind = kind;
                X = x;
                Y = y;
                Z = z;
                SentMs = sentMs;
            }

            public int Kind { get; }

            public int X { get; }

            public int Y { get; }

            public int Z { get; }

            public long SentMs { get; }
        }
    }
}
