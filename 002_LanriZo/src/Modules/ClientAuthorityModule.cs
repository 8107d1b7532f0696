/*
 * Runs the cell-edit authority and world-information exchange for both sides of a session, and
 * picks its behaviour on each tick from whether the control port reports hosting. As host, it
 * captures a world-info snapshot every 500 ms and on each player join, sends it to players, and
 * answers each CellEditRequest with a CellEditResult decided by the edit port. As client, it
 * reports locally captured edits through an in-flight tracker, resends or expires them on each
 * tick, and applies incoming results and snapshots. Every handler and Tick returns early until
 * Attach has found a transport.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Engine;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Authority;
using LanriZo.Protocol.WorldInfo;
using LanriZo.Terrain;

namespace LanriZo.Modules
{
    /// <summary>
    /// 玩家客户端权威 + 世界信息广播模块。
    ///
    /// 当前实现：
    /// - 主机角色：2Hz 广播 WorldInfo（完整世界信息快照）；收到玩家的 CellEditRequest →
    ///   交 IClientEditPort 裁决 → 回 CellEditResult。
    /// - 客户端角色：捕获本地改格上报（带在途表回滚 / 重发 / 核对纠正闭环）+ 接收 WorldInfo / CellEditResult。
    /// </summary>
    public sealed class ClientAuthorityModule : IMultiplayerModule, IZalneRexMessageModule
    {
        /// <summary>
        /// Host cadence for world-info broadcasts: 500 ms between sends, which is 2 Hz.
        /// </summary>
        private const int WorldInfoIntervalMs = 500;
        /// <summary>
        /// Minimum spacing between the periodic summary lines written from Tick.
        /// </summary>
        private const int SummaryLogMs = 10000;
        /// <summary>
        /// Used both as the rate limit in NoteProblem and as the tracker timeout that Attach sets.
        /// </summary>
        private const int ProblemLogMs = 5000;
        private readonly ModuleDescriptor m_descriptor;
        private IModuleContext m_context;
        /// <summary>
        /// The transport is the only required port. Every other port below is optional and may stay
        /// null, so each use checks for null.
        /// </summary>
        private ITransportPort m_transport;
        private ITransportControlPort m_control;
        private IClientEditPort m_edit;
        private IWorldInfoPort m_worldInfo;
        private IRandomStatePort m_rng;
        private IPeerBroadcastPort m_broadcast;
        private IChunkReverifyPort m_reverify;
        /// <summary>
        /// Frame index from the latest Tick, stamped into outgoing snapshots as ServerTick.
        /// </summary>
        private long m_frame;
        /// <summary>
        /// Shared by periodic broadcasts and join-time sends, so revision numbers rise across both
        /// paths.
        /// </summary>
        private long m_worldInfoRevision;
        /// <summary>
        /// Starts at 0, so the first connected tick while hosting broadcasts immediately.
        /// </summary>
        private long m_nextWorldInfoMs;
        private long m_lastSummaryMs;
        private long m_lastProblemMs;
        /// <summary>
        /// These counters feed only Summary and log text, and no branch reads them.
        /// </summary>
        private long m_worldInfoSent;
        private long m_worldInfoSendFailures;
        private long m_worldInfoReceived;
        private long m_worldInfoMalformed;
        private long m_editSendFailures;
        private long m_editResultsReceived;
        private long m_editRollbacks;
        private long m_editReverifyRequests;
        private long m_editReverifyUnavailable;
        private long m_editCaptureIgnored;
        private long m_editReceived;
        private long m_editSent;
        private long m_editDroppedHosting;
        private long m_editDroppedNoTransport;
        private long m_editDroppedNotReplica;
        private long m_editDroppedOverflow;
        private long m_editDroppedClientReset;
        private long m_editDroppedDetached;
        private long m_clientResetCount;
        /// <summary>
        /// int.MinValue means no client id has been seen on the current connection, which lets Tick
        /// tell a first id apart from a changed one.
        /// </summary>
        private int m_lastLocalClientId = int.MinValue;
        private IMessageRegistryPort m_messages;
        /// <summary>
        /// The handlers are kept in fields so Detach can unsubscribe the same delegate instances
        /// that Attach subscribed.
        /// </summary>
        private Action<int, string, string, bool> m_clientJoinedHandler;
        private Action<int, string> m_clientLeftHandler;
        private Action<ClientCellEdit> m_localEditHandler;
        /// <summary>
        /// Client-side table of in-flight edit requests. It is cleared on detach and when the local
        /// client id changes.
        /// </summary>
        private readonly ClientEditTracker m_tracker = new ClientEditTracker();
        private readonly ClientWorldInfoReplica m_weatherReplica = new ClientWorldInfoReplica();
        /// <summary>
        /// Checked by every message handler and by Tick. It is set only after Attach has obtained a
        /// transport.
        /// </summary>
        private bool m_attached;

        public ClientAuthorityModule()
        {
            m_descriptor = new ModuleDescriptor("client-authority", "客户端编辑 / 世界信息");
            // The required capability matches the one port Attach insists on.
            m_descriptor.RequiresCapabilities = new[] { "transport" };
            m_descriptor.ProvidesCapabilities = new[] { "client.authority" };
            m_descriptor.HotPluggable = true;
        }

        public ModuleDescriptor Descriptor => m_descriptor;

        public string ModuleId => m_descriptor.Id;

        public void Register(MessageRegistry registry)
        {
            if (registry == null)
                throw new ArgumentNullException("registry");
            // Removes whatever this owner registered before, so repeated calls do not leave
            // earlier handlers in place.
            registry.UnregisterOwner(ModuleId);
            // All three message types are routed to the role-gated handlers below.
            registry.Register<CellEditRequest>((int)MessageType.CellEditRequest, CellEditRequest.Parser, new DelegateMessageHandler<CellEditRequest>(OnCellEditRequest), ModuleId);
            registry.Register<CellEditResult>((int)MessageType.CellEditResult, CellEditResult.Parser, new DelegateMessageHandler<CellEditResult>(OnCellEditResult), ModuleId);
            registry.Register<WorldInfo>((int)MessageType.WorldInfo, WorldInfo.Parser, new DelegateMessageHandler<WorldInfo>(OnWorldInfo), ModuleId);
        }

        private void OnCellEditRequest(MessageContext context, CellEditRequest message)
        {
            // Only the host decides edit requests. With no control port, m_control?.IsHosting is
            // null, which is not true, so requests are ignored.
            if (!m_attached || m_control?.IsHosting != true)
                return;
            HandleEditRequest(context, message);
        }

        private void OnCellEditResult(MessageContext context, CellEditResult message)
        {
            // Results and world info are handled only on clients. A missing control port counts as
            // not hosting here, so these messages are still processed.
            if (!m_attached || m_control?.IsHosting == true)
                return;
            HandleEditResult(message);
        }

        private void OnWorldInfo(MessageContext context, WorldInfo message)
        {
            if (!m_attached || m_control?.IsHosting == true)
                return;
            HandleWorldInfo(message);
        }

        public string StatusLine()
        {
            return "client-authority: " + Summary();
        }

        public void Attach(IModuleContext context)
        {
            m_context = context;
            ITransportPort transport;
            // Without a transport the module stays detached, and all handlers and Tick remain
            // no-ops.
            if (!context.TryGetPort<ITransportPort>(out transport) || transport == null) {
                Log("没有拿到传输端口（transport 能力缺失）→ 客户端权威模块不启用");
                return;
            }
            // Optional ports: when TryGetPort fails, the field stays null.
            context.TryGetPort<ITransportControlPort>(out m_control);
            context.TryGetPort<IClientEditPort>(out m_edit);
            context.TryGetPort<IWorldInfoPort>(out m_worldInfo);
            context.TryGetPort<IRandomStatePort>(out m_rng);
            context.TryGetPort<IPeerBroadcastPort>(out m_broadcast);
            context.TryGetPort<IChunkReverifyPort>(out m_reverify);
            m_transport = transport;
            IMessageRegistryPort messages;
            // Without the registry port no incoming message reaches this module, but local-edit
            // capture and host broadcasts still run.
            if (context.TryGetPort<IMessageRegistryPort>(out messages) && messages != null) {
                m_messages = messages;
                messages.Registry.RegisterModule(this);
            } else
                Log("警告：没有拿到 IMessageRegistryPort → 编辑请求 / 世界信息收不到（请组合根注册 IMessageRegistryPort）");
            m_clientJoinedHandler = HandleClientJoined;
            m_transport.ClientJoined += m_clientJoinedHandler;
            m_clientLeftHandler = HandleClientLeft;
            m_transport.ClientLeft += m_clientLeftHandler;
            if (m_edit != null) {
                m_localEditHandler = HandleLocalEdit;
                m_edit.LocalEditCaptured += m_localEditHandler;
            }
            // Sets the tracker to resend after 250 ms and to expire after 5000 ms. PumpClientEdits
            // consumes the resulting due and expired lists.
            m_tracker.ResendIntervalMs = 250;
            m_tracker.TimeoutMs = ProblemLogMs;
            m_attached = true;
            Log("客户端权威模块就绪：" + DescribePorts());
        }

        public void Detach(ModuleDetachReason reason)
        {
            if (m_transport != null) {
                if (m_clientJoinedHandler != null)
                    m_transport.ClientJoined -= m_clientJoinedHandler;
                if (m_clientLeftHandler != null)
                    m_transport.ClientLeft -= m_clientLeftHandler;
            }
            if (m_messages != null) {
                m_messages.Registry.UnregisterOwner(ModuleId);
                m_messages = null;
            }
            if (m_edit != null && m_localEditHandler != null)
                m_edit.LocalEditCaptured -= m_localEditHandler;
            // Pending edits are added to the detached-drop count before the tracker is cleared, so
            // the summary records how many were lost.
            m_editDroppedDetached += m_tracker.PendingCount;
            m_tracker.Clear();
            m_attached = false;
            Log("客户端权威模块下线（" + reason + "）：" + Summary());
        }

        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached)
                return;
            long nowMs;
            bool hosting;
            bool connected;
            m_frame = tick.FrameIndex;
            hosting = ((m_control != null) && (m_control.IsHosting));
            connected = ((m_transport != null) && (m_transport.IsConnected));
            // tick.Now is in seconds and is truncated to milliseconds; for example, 12.3456 s
            // becomes 12345 ms.
            nowMs = ((long)(tick.Now * 1000.0));
            if (hosting) {
                // The next deadline is measured from the current time, so a late tick moves the
                // schedule later and never sends a burst of catch-up broadcasts.
                if (((connected) && (nowMs >= m_nextWorldInfoMs))) {
                    m_nextWorldInfoMs = nowMs + WorldInfoIntervalMs;
                    BroadcastWorldInfo();
                }
            }
            else {
                if (connected) {
                    // Client order on each tick: resend or expire tracked edits, pump the
                    // random-state port, then check whether the local client id has changed.
                    PumpClientEdits(nowMs);
                    if (m_rng != null)
                        m_rng.PumpApply();
                    int localClientId = m_transport?.LocalClientId ?? -1;
                    // A negative id means none has been assigned yet, so nothing happens until one
                    // arrives. For example, MinValue→3 only records 3, but 3→5 clears the tracker
                    // because results for old sequences would no longer match. Either kind of
                    // change resets the world-info replica if it holds authoritative data.
                    if (localClientId >= 0 && localClientId != m_lastLocalClientId) {
                        if (m_lastLocalClientId != int.MinValue) {
                            int dropped = m_tracker.PendingCount;
                            m_tracker.Clear();
                            m_clientResetCount++;
                            m_editDroppedClientReset += dropped;
                            Log("客户端连接已更换（LocalClientId " + m_lastLocalClientId + " → " + localClientId + "）→ 清空旧连接的在途编辑请求（" + dropped + " 条；累计 droppedClientReset=" + m_editDroppedClientReset + "；旧序号的回执不再匹配）");
                        }
                        m_lastLocalClientId = localClientId;
                        if (m_weatherReplica.HasAuthoritative)
                            m_weatherReplica.Reset();
                    }
                }
                else {
                    // Disconnecting restores the sentinel, so the first id on the next connection
                    // is not treated as a connection change.
                    m_lastLocalClientId = int.MinValue;
                    if (m_weatherReplica.HasAuthoritative)
                        m_weatherReplica.Reset();
                }
            }
            // Runs in both roles. m_lastSummaryMs starts at 0, so the first summary appears once
            // nowMs reaches 10000.
            if (nowMs - m_lastSummaryMs >= SummaryLogMs) {
                m_lastSummaryMs = nowMs;
                Log(Summary() + " · " + (m_edit?.EditStats ?? "no-edit-port") + " · " + (m_weatherReplica.HasAuthoritative ? m_weatherReplica.Describe() : "worldinfo=waiting"));
            }
        }

        // ------------------------------------------------------------------
        // 世界信息广播（主机角色，2 Hz）
        // ------------------------------------------------------------------
        private void BroadcastWorldInfo()
        {
            // Needs the world-info, broadcast and edit ports. If any is missing, nothing is sent
            // and nothing is counted.
            if (m_worldInfo == null || m_broadcast == null || m_edit == null)
                return;
            WorldInfoSnapshot snapshot;
            // On a failed capture nothing is sent, and because Tick has already moved the
            // deadline, the next attempt comes 500 ms later.
            if (!m_worldInfo.TryCaptureHost(out snapshot) || snapshot == null) {
                NoteProblem("世界信息抓取失败（主机还没进世界？）→ 本拍不发送（不伪造时间/天气）");
                return;
            }
            // Clamps the 64-bit frame index into int range.
            snapshot.ServerTick = (int)Math.Min(int.MaxValue, m_frame);
            snapshot.WorldTimeRevision = ++m_worldInfoRevision;
            byte[] payload = WorldInfoCodec.Encode(snapshot);
            int queued = m_broadcast.BroadcastToPlayers(MessageType.WorldInfo, payload);
            // The count returned by the broadcast port is added to the sent total.
            if (queued > 0) {
                m_worldInfoSent += queued;
                return;
            }
            // Queuing nothing while there are no player peers is normal and is not counted as a
            // failure.
            if (m_broadcast.PlayerPeerCount > 0) {
                m_worldInfoSendFailures++;
                NoteProblem("世界信息广播没有入队（玩家端 " + m_broadcast.PlayerPeerCount + " 个，可能是发送队列背压）→ 下一拍重试，不丢");
            }
        }

        // 玩家加入时（主机角色）：先重置该 client 的编辑裁决状态，再立即补一条 WorldInfo 到该 client，
        // 不等 2 Hz 广播周期。
        private void HandleClientJoined(int clientId, string name, string identity, bool rejoin)
        {
            // Host only. The client's edit state is reset before any snapshot is captured, so the
            // reset happens even when no snapshot can be sent.
            if (m_control == null || !m_control.IsHosting)
                return;
            if (m_edit != null)
                m_edit.ResetEditClient(clientId);
            if (m_worldInfo == null || m_edit == null)
                return;
            WorldInfoSnapshot snapshot;
            if (!m_worldInfo.TryCaptureHost(out snapshot) || snapshot == null)
                return;    // 主机没进世界——不发快照
            snapshot.ServerTick = (int)Math.Min(int.MaxValue, m_frame);
            // Draws from the same revision counter as the periodic broadcasts, so this snapshot's
            // revision falls between those of the neighbouring broadcasts.
            snapshot.WorldTimeRevision = ++m_worldInfoRevision;
            if (!m_transport.TrySendTo(clientId, MessageType.WorldInfo, WorldInfoCodec.Encode(snapshot)))
                // 队列背压/发送失败：下一周期 2Hz 广播会兜底，但先记录。
            {
                m_worldInfoSendFailures++;
                NoteProblem("加入时给 clientId=" + clientId + " 的 WorldInfo 没有入队 → 下一拍 2 Hz 广播补上");
            }
        }

        private void HandleClientLeft(int clientId, string reason)
        {
            // 断开的客户端不再按旧连接接受编辑请求，裁决状态同步释放。
            if (m_edit != null)
                m_edit.ResetEditClient(clientId);
        }

        // ------------------------------------------------------------------
        // 编辑请求裁决（服务器）→ 交引擎端口
        // ------------------------------------------------------------------
        private void HandleEditRequest(MessageContext context, CellEditRequest message)
        {
            if (m_edit == null) {
                NoteProblem("收到 CellEditRequest 但没有编辑端口（引擎未装配）→ 忽略");
                return;
            }
            // Without a broadcast port, every sender is treated as a player.
            bool player = m_broadcast == null || m_broadcast.IsPlayerClient(context.ClientId);
            int rangeX, rangeZ, reach;
            // The range comes in chunk coordinates and is converted to the centre cell of that
            // chunk; rangeX 3 gives 3*16+8 = 56. When hasRange is false the out values are passed
            // anyway, and the flag tells the port to disregard them.
            bool hasRange = m_edit.TryGetClientRange(context.ClientId, out rangeX, out rangeZ, out reach);
            ClientEditDecision decision = m_edit.HandleEditRequest(
                context.ClientId, message, player, hasRange,
                rangeX * 16 + 8, rangeZ * 16 + 8, reach);
            // The result echoes the decision's sequence so the client can match it to its pending
            // request.
            byte[] resultBytes = CellEditResultCodec.Encode(decision.Sequence, decision.Accepted, decision.X, decision.Y, decision.Z, decision.Contents, decision.Data, decision.Reason, decision.HasValue);
            if (!m_transport.TrySendTo(context.ClientId, MessageType.CellEditResult, resultBytes)) {
                m_editSendFailures++;
                NoteProblem("给 clientId=" + context.ClientId + " 的 CellEditResult 没有入队（背压）→ 客户端会重发请求，主机按序号去重（不会重复落地）");
            }
            // Rejections are logged through NoteProblem, so they are subject to its rate limit.
            if (!decision.Accepted)
                NoteProblem("拒绝编辑 clientId=" + context.ClientId + " cell=" + decision.X.ToString(CultureInfo.InvariantCulture) + "," + decision.Y.ToString(CultureInfo.InvariantCulture) + "," + decision.Z.ToString(CultureInfo.InvariantCulture) + " 原因=" + decision.Reason);
        }

        // ------------------------------------------------------------------
        // 客户端角色：捕获本地编辑 → 上报 + 在途表
        // ------------------------------------------------------------------
        private void HandleLocalEdit(ClientCellEdit edit)
        {
            // Every capture is counted first and then lands in exactly one drop counter or in the
            // tracker.
            m_editReceived++;
            if (m_control != null && m_control.IsHosting) {
                m_editDroppedHosting++;
                NoteProblem("本地编辑捕获发生在主机角色 → 不上报（主机本身就是权威）；累计 droppedHosting=" + m_editDroppedHosting);
                return;
            }
            if (m_transport == null || !m_transport.IsConnected) {
                m_editCaptureIgnored++;
                m_editDroppedNoTransport++;
                return;
            }
            if (m_edit == null || !m_edit.IsClientReplica) {
                // 没有编辑端口或本客户端不是副本角色：
                // 这里只计数、不入队。
                m_editCaptureIgnored++;
                m_editDroppedNotReplica++;
                return;
            }
            long now = (long)(Time.RealTime * 1000.0);
            // Begin records the edit with a real-time millisecond timestamp and the edit port's
            // local reach.
            ClientEditRequest request = m_tracker.Begin(edit.X, edit.Y, edit.Z, edit.Contents, edit.Data, now, true, m_edit.LocalReach);
            // A null request is counted as overflow. The edit is not reported and is left for the
            // host's reconciliation to correct.
            if (request == null) {
                m_editDroppedOverflow++;
                NoteProblem("在途编辑请求已达上限 256（本格没有上报；累计 droppedOverflow=" + m_editDroppedOverflow + "，tracker overflow=" + m_tracker.Overflow + "）→ 主机下一次核对会把它纠正回来");
                return;
            }
            if (m_transport.TrySend(MessageType.CellEditRequest, CellEditRequestCodec.Encode(request))) {
                m_editSent++;
                return;
            }
            // A failed first send leaves the request in the tracker, and PumpClientEdits resends
            // it later.
            m_editSendFailures++;
            NoteProblem("CellEditRequest 发送失败（背压）→ 留在待确认表里按 250ms 重发");
        }

        // 客户端每拍：处理待确认表（重发 / 过期回滚）。
        private void PumpClientEdits(long nowMs)
        {
            // Runs only in the client role and only when an edit port exists.
            if ((m_control != null && m_control.IsHosting) || m_edit == null)
                return;
            // Resends are handled before expiries. A failed resend only increments the failure
            // counter.
            IReadOnlyList<ClientEditRequest> due = m_tracker.CollectDue(nowMs);
            for (int i = 0; i < due.Count; i++) {
                ClientEditRequest request = due[i];
                if (m_transport == null || !m_transport.TrySend(MessageType.CellEditRequest, CellEditRequestCodec.Encode(request)))
                    m_editSendFailures++;
                else
                    m_editSent++;
            }
            IReadOnlyList<ClientEditRequest> expired = m_tracker.CollectExpired(nowMs);
            for (int i = 0; i < expired.Count; i++) {
                ClientEditRequest request = expired[i];
                // Cell coordinates map to chunks through an arithmetic shift, which rounds down:
                // x=37 gives chunk 2 and x=-1 gives chunk -1. A successful re-request increments
                // both the re-request counter and the rollback counter.
                if ((m_reverify != null && m_reverify.RequestReverification(request.X >> 4, request.Z >> 4)))
                {
                    m_editReverifyRequests++;
                    m_editRollbacks++;
                    NoteProblem("编辑请求超时 seq=" + request.Sequence + " cell=" + request.X.ToString(CultureInfo.InvariantCulture) + "," + request.Y.ToString(CultureInfo.InvariantCulture) + "," + request.Z.ToString(CultureInfo.InvariantCulture) + " 区块=" + (request.X >> 4).ToString(CultureInfo.InvariantCulture) + "," + (request.Z >> 4).ToString(CultureInfo.InvariantCulture) + " 已发 " + request.Attempts + " 次 → 已请求主机回传该块（回到主机最后的值）");
                }
                else
                {
                    m_editReverifyUnavailable++;
                    NoteProblem("编辑请求超时 seq=" + request.Sequence + " cell=" + request.X.ToString(CultureInfo.InvariantCulture) + "," + request.Y.ToString(CultureInfo.InvariantCulture) + "," + request.Z.ToString(CultureInfo.InvariantCulture) + " 已发 " + request.Attempts + " 次，但**拿不到强制核对通道**（该块不在内存 / 同步未就绪）→ 本格暂时保持预测值，等主机周期核对纠正");
                }
            }
        }

        private void RequestReverify(int chunkX, int chunkZ, string why)
        {
            // Used by the result handler. It counts a request when the port accepts it, and
            // otherwise counts the port as unavailable and logs a warning.
            if (m_reverify != null && m_reverify.RequestReverification(chunkX, chunkZ)) {
                m_editReverifyRequests++;
                return;
            }
            m_editReverifyUnavailable++;
            NoteProblem("无法请求主机回传区块 " + chunkX.ToString(CultureInfo.InvariantCulture) + "," + chunkZ.ToString(CultureInfo.InvariantCulture) + "（" + why + "）→ 该块暂时保持本地值，等主机周期核对纠正");
        }

        private void HandleEditResult(CellEditResult wire)
        {
            m_editResultsReceived++;
            long sequence = wire.Sequence;
            bool accepted = wire.Accepted;
            int x = wire.X;
            int y = wire.Y;
            int z = wire.Z;
            int contents = wire.Contents;
            int data = wire.Data;
            string reason = wire.Reason ?? string.Empty;
            bool hasValue = wire.HasValue;
            // A non-positive sequence is dropped without touching the tracker.
            if (sequence <= 0) {
                NoteProblem("CellEditResult 载荷非法（sequence=" + sequence + "）→ 丢弃（不猜是哪条请求）");
                return;
            }
            // Accepted: the pending entry is confirmed and the host's value is written into the
            // replica. If no value came back, the chunk is re-requested instead.
            if (accepted) {
                m_tracker.Confirm(sequence);
                if (hasValue)
                    m_edit?.TryApplyReplicaValue(x, y, z, contents, data);
                else
                    RequestReverify(x >> 4, z >> 4, "编辑已批准但没有权威值");
            }
            else {
                // Reject reports whether the sequence was still pending, and unknown sequences are
                // recorded separately.
                bool known = m_tracker.Reject(sequence);
                if (!known && sequence > 0)
                    m_tracker.NoteUnknownResult(sequence);
                // 拒绝必须强制回滚到主机值；没有权威值或回滚失败时请求主机回传该块。
                bool rolledBack = hasValue && m_edit != null && m_edit.TryApplyReplicaValue(x, y, z, contents, data);
                if (rolledBack)
                    m_editRollbacks++;
                else
                    RequestReverify(x >> 4, z >> 4, "拒绝回执没有权威值 / 回滚失败");
                NoteProblem("编辑被主机拒绝 seq=" + sequence + " cell=" + x + "," + y + "," + z + " 原因=" + reason + " → " + (rolledBack ? "已回滚到主机权威值" : "已请求主机回传该块（不能拿 0/0 猜回滚值）"));
            }
        }

        // ------------------------------------------------------------------
        // 客户端角色：接世界信息 → 校验 → 应用到客户端子时钟
        // ------------------------------------------------------------------
        private void HandleWorldInfo(WorldInfo wire)
        {
            WorldInfoSnapshot snapshot;
            string err;
            // Malformed payloads are counted and dropped before the replica sees them.
            if (!WorldInfoCodec.TryConvert(wire, out snapshot, out err)) {
                m_worldInfoMalformed++;
                NoteProblem("WorldInfo 载荷非法：" + err + " → 丢弃（不猜时间/天气）");
                return;
            }
            m_worldInfoReceived++;
            // The replica decides whether to take the snapshot. When it declines, the world-info
            // port is not called.
            if (!m_weatherReplica.Apply(snapshot))
                return;
            if (m_worldInfo != null)
                try {
                    m_worldInfo.ApplyClient(snapshot);
                }
                catch (Exception e) {
                    NoteProblem("应用 WorldInfo 异常：" + e.GetType().Name + " " + e.Message);
                }
        }

        private string DescribePorts()
        {
            return "transport=yes control=" + (m_control != null ? "yes" : "no") + " edit=" + (m_edit != null ? "yes" : "no") + " worldinfo=" + (m_worldInfo != null ? "yes" : "no") + " rng=" + (m_rng != null ? "yes" : "no") + " broadcast=" + (m_broadcast != null ? "yes" : "no") + " reverify=" + (m_reverify != null ? "yes" : "no");
        }

        private string Summary()
        {
            // The send-failure figure combines world-info and edit failures. gate shows whether
            // the edit port reports a client replica.
            return "worldinfo sent=" + m_worldInfoSent.ToString(CultureInfo.InvariantCulture) + " recv=" + m_worldInfoReceived.ToString(CultureInfo.InvariantCulture) + " malformed=" + m_worldInfoMalformed.ToString(CultureInfo.InvariantCulture) + " sendFailures=" + (m_worldInfoSendFailures + m_editSendFailures).ToString(CultureInfo.InvariantCulture) + " edit=" + m_tracker.Describe() + " received=" + m_editReceived.ToString(CultureInfo.InvariantCulture) + " sent=" + m_editSent.ToString(CultureInfo.InvariantCulture) + " dropped(hosting=" + m_editDroppedHosting.ToString(CultureInfo.InvariantCulture) + ",noTransport=" + m_editDroppedNoTransport.ToString(CultureInfo.InvariantCulture) + ",notReplica=" + m_editDroppedNotReplica.ToString(CultureInfo.InvariantCulture) + ",overflow=" + m_editDroppedOverflow.ToString(CultureInfo.InvariantCulture) + ",clientReset=" + m_editDroppedClientReset.ToString(CultureInfo.InvariantCulture) + ",detached=" + m_editDroppedDetached.ToString(CultureInfo.InvariantCulture) + ") capture=[" + (m_edit == null ? "n/a" : m_edit.CaptureStats) + "] results=" + m_editResultsReceived.ToString(CultureInfo.InvariantCulture) + " rollbacks=" + m_editRollbacks.ToString(CultureInfo.InvariantCulture) + " reverify=" + m_editReverifyRequests.ToString(CultureInfo.InvariantCulture) + " reverifyUnavailable=" + m_editReverifyUnavailable.ToString(CultureInfo.InvariantCulture) + " captureIgnored=" + m_editCaptureIgnored.ToString(CultureInfo.InvariantCulture) + " clientResets=" + m_clientResetCount.ToString(CultureInfo.InvariantCulture) + " gate=" + (m_edit == null ? "n/a" : m_edit.IsClientReplica ? "client" : "authority") + (m_weatherReplica.HasAuthoritative ? " · " + m_weatherReplica.Describe() : " · worldinfo=waiting");
        }

        private void NoteProblem(string message)
        {
            // Allows at most one warning per 5000 ms of real time, and suppressed messages are
            // lost. Because m_lastProblemMs starts at 0, problems at 6000, 8000 and 11000 ms log
            // only the first and the last.
            long now = (long)(Time.RealTime * 1000.0);
            if (now - m_lastProblemMs < ProblemLogMs)
                return;
            m_lastProblemMs = now;
            Log("警告：" + message);
        }

        private void Log(string message)
        {
            // Writes through the context's diagnostics. With no context or no diagnostics, the
            // message is discarded.
            var diag = m_context?.Diagnostics;
            if (diag != null) {
                diag.Info(m_descriptor.Id, message);
                return;
            }
        }

        void IMultiplayerModule.Tick(in ModuleTickContext tick)
        {
            // The explicit interface member forwards to the public Tick.
            Tick(in tick);
        }
    }
}
