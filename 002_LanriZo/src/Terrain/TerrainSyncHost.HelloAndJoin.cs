/*
 * Handles the host side of a client's handshake and the catch-up request that may follow it.
 * HandleHello checks build compatibility, then settles approval in one of four ways: a matching
 * session claim, a one-time approval left by profile creation, automatic approval, or a parked
 * Hello that waits for the JoinApproval callback, which lands in ResolveJoinApproval.
 * ContinueHello then kicks an older connection with the same identity and snapshots the change
 * sequence and retained journal under m_gate. It uses that snapshot to judge a rejoin with
 * TryAcceptRejoinLocked, consults the profile gate, attaches the session and replies with a
 * HelloAck. A later CatchUp Request reuses the same retention rules to queue the journal entries
 * past the client's last applied sequence.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;

namespace LanriZo.Terrain
{
    /// <summary>
    /// 主机侧地形同步：握手、加入审批、同身份接管与追帧请求。
    /// </summary>
    public sealed partial class TerrainSyncHost
    {
        /// <summary>
        /// Runs for every Hello on a connection, so the same State can pass through it more than
        /// once. Each path ends in one of three ways: the client is rejected and forgotten, the
        /// Hello is parked until the host decides, or the work is handed to ContinueHello.
        /// </summary>
        private void HandleHello(State state, LanriZo.Protocol.Hello hello)
        {
            // A null Hello is ignored and leaves the state unchanged.
            if (hello is null) return;

            // Kind, name and identity are recorded before any check so the rejection trace and the
            // approval request can show who asked. ContinueHello sets them again from whichever
            // Hello it is finally given, which may be a newer parked one.
            state.Kind = (ClientKind)(byte)hello.Kind;
            state.Name = hello.Name ?? string.Empty;
            // 身份：先收下并用于稳定身份校验。
            state.Identity = (hello.Identity ?? string.Empty).Trim();

            // 整体握手前校验：Hello 自带构建指纹与协议版本，必须与主机完全一致。
            if (state.Kind == ClientKind.Player)
            {
                // The host's own metadata and the client's values are each passed through
                // IsCompatible separately, and either one failing rejects the join.
                bool hostOk =
                    MultiplayerModCompatibility.IsCompatible(
                        MultiplayerModVersion,
                        MultiplayerProtocolVersion,
                        MultiplayerProtocolHash,
                        MultiplayerBuildFingerprint);
                bool clientOk =
                    MultiplayerModCompatibility.IsCompatible(
                        hello.MultiplayerModVersion,
                        hello.MultiplayerProtocolVersion,
                        hello.MultiplayerProtocolHash,
                        hello.MultiplayerBuildFingerprint);
                if (!hostOk || !clientOk)
                {
                    string hostDesc =
                        MultiplayerModCompatibility.Describe(
                            MultiplayerModVersion,
                            MultiplayerProtocolVersion,
                            MultiplayerProtocolHash,
                            MultiplayerBuildFingerprint);
                    string clientDesc =
                        MultiplayerModCompatibility.Describe(
                            hello.MultiplayerModVersion,
                            hello.MultiplayerProtocolVersion,
                            hello.MultiplayerProtocolHash,
                            hello.MultiplayerBuildFingerprint);
                    // The host-metadata prefix is added only when the host side failed, so a
                    // reason without it points at the client's values.
                    string reason =
                        "Join rejected by LanriZo compatibility check: "
                        + (hostOk ? string.Empty : "host metadata is invalid; ")
                        + "host=" + hostDesc + "; client=" + clientDesc;
                    // The rejection ack is sent before the window is released and the entry
                    // removed, so the client is told why before it is dropped.
                    SendJoinRejectedLocked(state, reason);
                    ReleaseWindow(state);
                    m_clients.Remove(state.Id);
                    SessionTrace?.Invoke(
                        "加入拒绝：clientId=" + state.Id
                        + " name=" + DisplayName(state)
                        + " 原因=" + reason);
                    return;
                }
            }

            // Hello 自证 already_has_world 且携带与主机会话标识完全一致的 client_session_id：直接批准。
            if (hello.AlreadyHasWorld
                && !string.IsNullOrEmpty(SessionId)
                && string.Equals((hello.ClientSessionId ?? string.Empty).Trim(), SessionId,
                    StringComparison.Ordinal)
                && state.Kind == ClientKind.Player)
            {
                // This path approves without consulting JoinApproval, because the client echoes
                // this host's exact SessionId and says it already has the world. An empty host
                // SessionId never matches.
                state.JoinApproved = true;
            }
            // 角色创建完成后的同一次加入：复用首次批准，不重复审批。
            // 同一条已批准连接上的再次 Hello 也消费掉预批，免得它留给该身份之后的新连接。
            if (state.Kind == ClientKind.Player
                && TryConsumeProfileHandshakeApproval(state.Identity)
                && !state.JoinApproved)
            {
                // Example: the host allowed a player, who was then told a profile is required,
                // created one and reconnected within ProfileHandshakeApprovalMs. The entry left by
                // ResolveJoinApproval is consumed here and the host is not asked again.
                state.JoinApproved = true;
                SessionTrace?.Invoke(
                    "加入审批：clientId=" + state.Id + "（" + DisplayName(state)
                    + "）→ 角色创建完成后的同一次加入，复用首次 Allow，不重复审批");
            }

            // 加入审批：挂上了 JoinApproval 时由它决定（自动同意或等待主机决定）。
            if (state.Kind == ClientKind.Player && JoinApproval != null)
            {
                // While a decision is pending, a later Hello does not start a second request. Only
                // the newest Hello is kept, and ContinueHello uses it once the host answers.
                if (state.ApprovalPending)
                {
                    // 审批进行中再次收到 Hello：只替换停放的 Hello
                    state.PendingHello = hello;
                    return;
                }
                if (!state.JoinApproved)
                {
                    if (JoinApproval.AutoApprove)
                    {
                        state.JoinApproved = true;
                        SessionTrace?.Invoke(
                            "加入审批：clientId=" + state.Id + "（" + DisplayName(state)
                            + "）→ 设置 autoapprovejoins=true，自动同意");
                    }
                    else
                    {
                        // The Hello is parked with a deadline on the monotonic TickCount64 clock.
                        // ApprovalPending and PendingHello are set before RequestDecision is
                        // called, so the callback finds them ready whenever it arrives.
                        state.ApprovalPending = true;
                        state.PendingHello = hello;
                        state.ApprovalDeadlineMs = Environment.TickCount64 + JoinApprovalTimeoutMs;
                        int cid = state.Id;
                        string nm = state.Name;
                        string id = state.Identity;
                        SessionTrace?.Invoke(
                            "加入审批：clientId=" + cid + "（" + DisplayName(state)
                            + "）等待主机决定（" + 120L
                            + " 秒超时）");
                        // The callback captures only the client id, so ResolveJoinApproval looks
                        // the State up again and ignores it if the client has gone or was already
                        // decided.
                        JoinApproval.RequestDecision(cid, nm, id,
                            (approved, reason) => ResolveJoinApproval(cid, approved, reason));
                        return;
                    }
                }
            }

            // Reached when no JoinApproval is attached, when the client is not a Player, or when
            // the join is already approved.
            ContinueHello(state, hello);
        }

        /// <summary>消费一条"角色资料刚创建完成、同一次加入即将重新握手"的批准（见 m_profileHandshakeApprovals）。</summary>
        private bool TryConsumeProfileHandshakeApproval(string? identity)
        {
            // Entries map a trimmed identity to a TickCount64 deadline, and a blank identity never
            // matches. The entry is removed whether or not it has expired; for example, with a
            // deadline of 5000 and a current time of 5001, it is removed and false is returned.
            string id = (identity ?? string.Empty).Trim();
            if (id.Length == 0) return false;
            lock (m_gate)
            {
                if (!m_profileHandshakeApprovals.TryGetValue(id, out long holdUntilMs)) return false;
                m_profileHandshakeApprovals.Remove(id); // 一次性
                return Environment.TickCount64 <= holdUntilMs;
            }
        }

        /// <summary>加入审批决定落地。</summary>
        private void ResolveJoinApproval(int clientId, bool approved, string reason)
        {
            string? trace = null;
            // approved=true with the exact reason hold means Later: nothing is decided yet and the
            // parked Hello stays where it is.
            bool later = approved && string.Equals(reason, "hold",
                StringComparison.Ordinal);
            lock (m_gate)
            {
                if (!m_clients.TryGetValue(clientId, out State? state) || !state.ApprovalPending)
                {
                    return; // 客户端已断开 / 已决定过
                }
                if (later)
                {
                    // Later：继续等主机之后的决定（审批暂停计时；条目仍留在请求队列）
                    state.ApprovalHeld = true;
                    trace = "加入审批：clientId=" + clientId
                            + " → 主机稍后（Later），审批暂停计时，条目留在请求队列（IF 按钮可再处理）";
                }
                else
                {
                    // Both flags are cleared on a final decision, so KickSupersededClient stops
                    // treating this connection as handshaking on their account.
                    state.ApprovalPending = false;
                    state.ApprovalHeld = false;
                    if (approved)
                    {
                        state.JoinApproved = true;
                        // The parked Hello is taken out before ContinueHello runs, so a null
                        // PendingHello shows the handshake has resumed.
                        LanriZo.Protocol.Hello? held = state.PendingHello;
                        state.PendingHello = null;
                        trace = "加入审批：clientId=" + clientId + "（" + DisplayName(state)
                                + "）→ 主机同意，继续握手";
                        if (held != null)
                        {
                            // ContinueHello is what sets ProfileRequired, so it must run before
                            // the check below. Otherwise the profile hold would be based on an
                            // older Hello's result.
                            ContinueHello(state, held);
                        }
                        // 需要先创建角色资料：登记稳定身份，让创建后的再次 Hello 复用这次批准。
                        if (state.ProfileRequired)
                        {
                            string holdIdentity = (state.Identity ?? string.Empty).Trim();
                            if (holdIdentity.Length > 0)
                            {
                                // A second approval for the same identity overwrites the deadline
                                // rather than adding another entry.
                                m_profileHandshakeApprovals[holdIdentity] =
                                    Environment.TickCount64 + ProfileHandshakeApprovalMs;
                            }
                        }
                    }
                    else
                    {
                        state.PendingHello = null;
                        trace = "加入审批：clientId=" + clientId + "（" + DisplayName(state)
                                + "）→ 主机拒绝：" + (string.IsNullOrEmpty(reason)
                                    ? "(未说明原因)" : reason);
                        // An empty reason is replaced by a generic English message for the client,
                        // while the trace shows a placeholder instead.
                        SendJoinRejectedLocked(state, string.IsNullOrEmpty(reason)
                            ? "The host rejected the join request." : reason);
                        // 拒绝时同步摘除该身份的握手预批。
                        {
                            string denyIdentity = (state.Identity ?? string.Empty).Trim();
                            if (denyIdentity.Length > 0)
                            {
                                m_profileHandshakeApprovals.Remove(denyIdentity);
                            }
                        }
                        // The client is forgotten only after the rejection ack has been handed to
                        // TrySend.
                        ReleaseWindow(state);
                        m_clients.Remove(clientId);
                    }
                }
            }
            SessionTrace?.Invoke(trace);
        }

        /// <summary>
        /// Builds a HelloAck with the same fixed header as an acceptance but with Rejected set and
        /// no profile or world fields. The client tells a refusal from an acceptance by that flag.
        /// </summary>
        private void SendJoinRejectedLocked(State state, string reason)
        {
            LanriZo.Protocol.HelloAck rejected = new LanriZo.Protocol.HelloAck
            {
                Version = 1U,
                ClientId = state.Id,
                Room = "ZalneRex-World",
                Flags = 0U,
                MaxRadius = 20,
                HostIdentity = Identity ?? string.Empty,
                HostName = Name ?? string.Empty,
                Rejected = true,
                RejectReason = reason ?? string.Empty
            };
            m_server.TrySend(state.Id, LanriZo.Protocol.MessageType.HelloAck, rejected.ToByteArray());
        }

        /// <summary>
        /// 向该连接单播 Kicked HelloAck。锁内调用（TrySend 本身线程安全）。
        /// 调用方随后对同一连接 KickPrimaryClient，客户端收到的顺序是：Kicked HelloAck → TCP 断开 → 本地退出不重连。
        /// </summary>
        private void SendKickedLocked(State state, string reason)
        {
            if (state is null) return;
            // Uses the same header as the rejection ack but sets Kicked. The caller then
            // disconnects the connection, as KickSupersededClient does.
            LanriZo.Protocol.HelloAck kicked = new LanriZo.Protocol.HelloAck
            {
                Version = 1U,
                ClientId = state.Id,
                Room = "ZalneRex-World",
                Flags = 0U,
                MaxRadius = 20,
                HostIdentity = Identity ?? string.Empty,
                HostName = Name ?? string.Empty,
                Kicked = true,
                KickReason = reason ?? string.Empty
            };
            m_server.TrySend(state.Id, LanriZo.Protocol.MessageType.HelloAck, kicked.ToByteArray());
        }

        /// <summary>
        /// 主机正常退出时广播 HostShutdown，让客户端立即退出世界、不进重连窗口。
        /// 逐连接发送：任一连接发送失败不影响其余。
        /// </summary>
        public void BroadcastHostShutdown(string? reason)
        {
            // A null or empty reason becomes a fixed default text.
            string text = string.IsNullOrEmpty(reason) ? "host shutting down" : reason;
            LanriZo.Protocol.HostShutdown message = new LanriZo.Protocol.HostShutdown { Reason = text };
            byte[] bytes;
            try
            {
                // The message is serialised once and reused for every connection. If serialisation
                // fails, the failure is logged and nothing is sent.
                bytes = message.ToByteArray();
            }
            catch (Exception ex)
            {
                ModLog.Warn("[ZalneRex][terrain] Failed to build the HostShutdown message: " + ex.GetType().Name + " " + ex.Message
                        + " → 客户端只能等重连窗口耗尽（仍会退出）");
                return;
            }

            // 锁内快照编号、锁外发送。
            List<int> ids = new List<int>();
            // Only ids greater than zero are copied. The lock is held just for the copy, so the
            // sends do not block other users of m_gate.
            lock (m_gate)
            {
                foreach (KeyValuePair<int, State> pair in m_clients)
                {
                    State? st = pair.Value;
                    if (st != null && st.Id > 0) ids.Add(st.Id);
                }
            }

            int sent = 0;
            for (int i = 0; i < ids.Count; i++)
            {
                try
                {
                    // sent counts only the sends that TrySend reports as accepted. A false return
                    // is not logged, while an exception is logged and skipped. Example: with three
                    // clients and one refusal, the log reads 2/3.
                    if (m_server.TrySend(ids[i], LanriZo.Protocol.MessageType.HostShutdown, bytes))
                    {
                        sent++;
                    }
                }
                catch (Exception ex)
                {
                    ModLog.Warn("[ZalneRex][terrain] Failed to send HostShutdown (clientId=" + ids[i] + "）："
                        + ex.GetType().Name + " " + ex.Message);
                }
            }

            // The count is taken against the snapshot of ids taken above, not against the live
            // client table.
            ModLog.Info("[ZalneRex][terrain] Host shutting down normally -> notified " + sent + "/" + ids.Count
                + " 条连接广播 HostShutdown（" + text + "）；客户端会立即退出世界");
            SessionTrace?.Invoke("主机正常退出：广播 HostShutdown 给 " + sent + "/" + ids.Count + " 条连接（客户端不做重连）");
        }

        /// <summary>
        /// 踢掉同身份接管时被顶掉的旧连接。
        /// <paramref name="handOver"/> 为真时，先把旧连接的会话记录改挂到新连接。
        /// </summary>
        private void KickSupersededClient(
            int supersededClientId,
            int newClientId,
            bool handOver)
        {
            // An id at or below zero means there is no connection to kick.
            if (supersededClientId <= 0) return;

            // 1) 会话记录的所有权在踢出旧连接之前转交。
            try
            {
                if (handOver)
                {
                    State? superseded = null;
                    lock (m_gate)
                    {
                        m_clients.TryGetValue(supersededClientId, out superseded);
                    }
                    // Ownership moves by pointing the record's CurrentClientId at the new
                    // connection while its reported chunks, verdicts and memory chunks stay in
                    // place. Any failure here is logged, and the kick still proceeds.
                    PlayerSessionRecord? record = superseded?.Session;
                    if (record != null)
                    {
                        record.CurrentClientId = newClientId;
                        SessionTrace?.Invoke("同身份接管：身份 " + PlayerSessionKeys.ShortIdentity(record.Identity)
                            + "（稳定键 " + record.StableKey + "）的会话记录改由新连接 clientId=" + newClientId
                            + " 代表（保留已上报 " + record.ReportedLoaded.Count + " 块 / 裁决 " + record.Verdicts.Count
                            + " 条 / 内存集合 " + record.MemoryChunks.Count + " 块，供追帧使用）");
                    }
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn("[ZalneRex][terrain] Failed to hand over the session record on same-identity takeover (old clientId="
                    + supersededClientId + " → 新 clientId=" + newClientId + "）："
                    + ex.GetType().Name + " " + ex.Message + " → 仍继续踢掉旧连接");
            }

            // 2) 旧连接仍在握手期时，先用 HelloAck.kicked 通知它直接退出，避免它进重连窗口。
            string reason = "Same identity reconnected on a new connection.";
            // The State is looked up again rather than reused from the handover step, because
            // handOver may be false and the table may have changed between the two locks.
            State? supersededState = null;
            lock (m_gate)
            {
                m_clients.TryGetValue(supersededClientId, out supersededState);
            }
            // A connection counts as still handshaking if an approval is pending or held, a Hello
            // is parked, or no session record is attached yet. Only such connections get the
            // kicked HelloAck before the disconnect.
            bool handshakeOwned = supersededState != null
                && (supersededState.ApprovalPending
                    || supersededState.ApprovalHeld
                    || supersededState.PendingHello != null
                    || supersededState.Session == null);
            if (handshakeOwned)
            {
                try
                {
                    lock (m_gate)
                    {
                        SendKickedLocked(supersededState!, reason);
                    }
                    SessionTrace?.Invoke(
                        "同身份接管：旧连接 clientId=" + supersededClientId
                        + " 仍在握手期 → 用 HelloAck.kicked 通知它直接退出（不进重连窗口）");
                }
                catch (Exception ex)
                {
                    ModLog.Warn("[ZalneRex][terrain] Failed to send the handshake-phase kick notice (clientId=" + supersededClientId + "）："
                        + ex.GetType().Name + " " + ex.Message + " → 仍继续踢出");
                }
            }
            // The disconnect and ClientLost run whether or not the handover or the notice
            // succeeded. The fixed reason string lets listeners tell a takeover apart from other
            // losses.
            m_server?.KickPrimaryClient(supersededClientId, reason, true);
            ClientLost?.Invoke(supersededClientId, "superseded-by-new-connection");
        }

        /// <summary>
        /// Completes an approved handshake in a fixed order: rejoin claim, identity takeover,
        /// known-record list, rejoin snapshot, per-connection delivery fields, profile decision,
        /// session attach, and finally the HelloAck. It can run inside m_gate when called from
        /// ResolveJoinApproval, and it also takes m_gate itself for short sections.
        /// </summary>
        private void ContinueHello(State state, LanriZo.Protocol.Hello hello)
        {
            state.Kind = (ClientKind)(byte)hello.Kind;
            state.Name = hello.Name ?? string.Empty;
            // The requested radius is passed through Clamp before it is stored.
            state.Radius = Clamp(hello.Radius);
            // 身份与半径：先收下并用于稳定身份校验（须先于 AttachSession，让会话记录建在稳定键上）。
            state.Identity = (hello.Identity ?? string.Empty).Trim();

            // ═══ 重连判定（客户端主张 + 主机会话 + 保留历史，三者缺一不可）═══
            bool claimedRejoin = hello.AlreadyHasWorld;
            // join_intent 非 0 时以它为准；为 0 时退回 already_has_world。
            if (hello.JoinIntent != (uint)JoinIntent.Unspecified)
            {
                // Example: join_intent=Rejoin with already_has_world=false gives
                // claimedRejoin=true. Only Unspecified leaves already_has_world in charge.
                bool byIntent = hello.JoinIntent == (uint)JoinIntent.Rejoin;
                if (byIntent != claimedRejoin)
                {
                    SessionTrace?.Invoke(
                        "握手（clientId=" + state.Id + "）：加入意图与 already_has_world 不一致（join_intent="
                        + hello.JoinIntent + " alreadyHasWorld=" + claimedRejoin + "）→ 以 join_intent 为准（"
                        + (byIntent ? "掉线重连" : "全新加入") + "）");
                }
                claimedRejoin = byIntent;
            }
            // 按稳定身份识别同一玩家：同身份的旧连接被踢掉（重连时交接会话记录）。
            if (!string.IsNullOrEmpty(state.Identity))
            {
                // Only other Player connections are matched, the current connection is skipped by
                // id, and the scan stops at the first match.
                int existingIdentityClientId = 0;
                lock (m_gate)
                {
                    foreach (KeyValuePair<int, State> other in m_clients)
                    {
                        State otherState = other.Value;
                        if (otherState.Id == state.Id) continue;
                        if (otherState.Kind != ClientKind.Player) continue;
                        if (string.Equals(otherState.Identity, state.Identity, StringComparison.Ordinal))
                        {
                            existingIdentityClientId = otherState.Id;
                            break;
                        }
                    }
                }
                if (existingIdentityClientId > 0)
                {
                    m_identityTakeovers++;
                    SessionTrace?.Invoke(
                        "握手（clientId=" + state.Id + " · " + DisplayName(state)
                        + "）：同一身份在别处重新加入 → 踢掉旧连接 clientId="
                        + existingIdentityClientId + "（join_intent=" + hello.JoinIntent + "，"
                        + (claimedRejoin ? "掉线重连" : "全新加入") + "）");
                    // The old session record is handed to this connection only when the client
                    // claims a rejoin. A fresh join kicks the old connection without taking over
                    // its record.
                    KickSupersededClient(existingIdentityClientId, state.Id, claimedRejoin);
                }
                else if (m_identityNoStalePeerProbe)
                {
                    m_identityNoStaleProbeCount++;
                    SessionTrace?.Invoke(
                        "握手（clientId=" + state.Id + " · " + DisplayName(state)
                        + "）：全新加入，但主机表里没有同身份旧连接可清理（旧连接已在握手前失效并移除） · join_intent="
                        + hello.JoinIntent + " · 累计 " + m_identityNoStaleProbeCount + " 次");
                }
            }
            state.ClientSessionId = (hello.ClientSessionId ?? string.Empty).Trim();
            state.HelloLastApplied = hello.LastAppliedSequence;

            // 客户端随 Hello 上报的已知角色记录 hash（有上限，空键 / hash=0 拒绝）。
            state.KnownRecords.Clear();
            int hashRejected = 0;
            for (int h = 0; h < hello.KnownRecords.Count; h++)
            {
                if (state.KnownRecords.Count >= MaxKnownRecordHashes)
                {
                    hashRejected++;
                    continue;
                }
                LanriZo.Protocol.KnownRecordHash? entry = hello.KnownRecords[h];
                string ks = (entry?.RecordKey ?? string.Empty).Trim();
                ulong kh = entry?.Hash ?? 0UL;
                if (ks.Length == 0 || kh == 0UL)
                {
                    hashRejected++;
                    continue;
                }
                state.KnownRecords.Add(new RecordHashRef(ks, kh));
            }
            if (hashRejected > 0)
            {
                RejoinTrace?.Invoke(
                    "握手（clientId=" + state.Id + "）：已知角色记录 hash 有 " + hashRejected
                    + " 条被拒绝（空键 / hash=0 / 超过上限 " + MaxKnownRecordHashes + "）→ 只按剩下的 "
                    + state.KnownRecords.Count + " 条做 diff（其余按变化处理，绝不跳过重发）");
            }

            // 在同一把锁里定格水位与保留历史，重连判定与后续字段都基于这个快照。
            string? rejectReason = null;
            bool rejoinAccepted = false;
            long snapshotHead;
            long snapshotOldest;
            // Trimming first makes snapshotOldest reflect expiry at this moment. Head, oldest and
            // the rejoin decision all come from this one locked snapshot, so no change can slip in
            // between them.
            lock (m_gate)
            {
                TrimChangeJournalLocked(Environment.TickCount64);
                snapshotHead = m_changeSequence;
                snapshotOldest = FirstRetainedSequenceLocked();
                rejoinAccepted = TryAcceptRejoinLocked(
                    claimedRejoin,
                    state.ClientSessionId,
                    state.HelloLastApplied,
                    snapshotHead,
                    snapshotOldest,
                    out rejectReason);
                state.Rejoin = rejoinAccepted;
                // TryAcceptRejoinLocked sets rejectReason on every false return, so the
                // null-forgiving operator holds.
                state.RejoinReason = rejoinAccepted ? "会话一致且序号在保留历史内" : rejectReason!;
                if (rejoinAccepted)
                {
                    m_rejoinAccepted++;
                }
                else if (claimedRejoin)
                {
                    // Only refused rejoin claims are counted here; fresh joins that never claimed
                    // a rejoin are not.
                    m_rejoinRejected++;
                }
            }
            state.WindowValid = false;        // 新窗口：客户端已存什么主机都不知道，除非确认重连
            state.PendingMarksCleared = false;
            state.SessionlessReportLogged = false;
            state.SessionlessClientChunksLogged = false;
            // 追帧目标与已交付序号都基于上面定格的水位快照。
            state.CatchUpTarget = rejoinAccepted ? hello.LastAppliedSequence : -1L;
            // For a refused client, the reported sequence is clipped into [0, head]; for example,
            // with head 100, a report of 150 gives 100 and a report of -5 gives 0. An accepted
            // rejoin needs only the lower bound, because acceptance already required the value to
            // be at most head.
            state.LastDeliveredSequence = rejoinAccepted
                ? Math.Max(0L, hello.LastAppliedSequence)
                : Math.Max(0L, Math.Min(hello.LastAppliedSequence, snapshotHead));
            state.DeliveryIndex = 0L;         // 每次 Hello 都从头补发
            state.RepairFromSequence = -1L;
            state.RepairUnavailableLogged = false;
            // 玩家资料裁决：需要先创建角色时本次不按重连处理。
            HelloProfileDecision? profileGate = null;
            PlayerProfileSnapshot? incomingSnap = null;
            if (state.Kind == ClientKind.Player && ProfileGate != null)
            {
                int badCode = -1;
                string bad = string.Empty;
                bool clientFlag = false;
                bool hostFlag = false;
                // The decode diagnostics in the out parameters are not used here. Whatever
                // snapshot FromMessage returns, including null, is passed to AcceptHello.
                incomingSnap = PlayerProfileCodec.FromMessage(hello.Profile, out badCode, out bad, out clientFlag, out hostFlag);
                try
                {
                    profileGate = ProfileGate.AcceptHello(
                        state.Id,
                        state.Identity,
                        state.Name,
                        incomingSnap,
                        claimedRejoin);
                }
                catch (Exception gateEx)
                {
                    // An exception in the gate becomes a profile-required decision. The client is
                    // then given no world and tickets and is asked to create a profile.
                    profileGate = new HelloProfileDecision
                    {
                        ProfileRequired = true,
                        Reason = "资料裁决异常：" + gateEx.GetType().Name + " " + gateEx.Message
                    };
                }
                if (profileGate != null)
                {
                    state.ProfileRequired = profileGate.ProfileRequired;
                    state.ProfileRequiredReason = profileGate.Reason ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(profileGate.Name))
                    {
                        // The gate may supply a display name; a blank one leaves the name from the
                        // Hello in place.
                        state.Name = profileGate.Name;
                    }
                    // 需要先创建角色的 Hello 不得把这次连接记成会话续连。
                    if (state.ProfileRequired)
                    {
                        // This runs after the rejoin counters, CatchUpTarget and
                        // LastDeliveredSequence were already set, so only the State flag changes.
                        // A later catch-up Request on this connection is then refused by
                        // StartCatchUpLocked.
                        state.Rejoin = false;
                    }
                }
            }
            // AttachSession runs after Identity is set and after the profile decision.
            // SetPeerIdentity then gives the server the final kind and name.
            AttachSession(state);
            m_server.SetPeerIdentity(state.Id, state.Kind, state.Name);
            RejoinTrace?.Invoke(
                "重连判定（clientId=" + state.Id + " · " + PlayerSessionKeys.ShortIdentity(state.Identity)
                + "）：声明=" + (claimedRejoin ? "是" : "否")
                + " · 接受=" + (rejoinAccepted ? "是" : "否")
                + " · 客户端会话=" + SessionIdentity.Short(state.ClientSessionId)
                + " · 主机会话=" + SessionIdentity.Short(SessionId)
                + " · 上次应用序号=" + state.HelloLastApplied
                + " · 保留历史=[" + (snapshotOldest > snapshotHead ? "empty" : snapshotOldest + ".." + snapshotHead) + "]"
                + " · 依据=" + state.RejoinReason
                + (state.ProfileRequired
                    ? " · 角色资料=要求先创建（" + state.ProfileRequiredReason + "）"
                    : string.Empty));
            if (state.ProfileRequired)
            {
                RejoinTrace?.Invoke(
                    "握手（clientId=" + state.Id + "）：主机没有该身份的角色记录，Hello 也没有完整资料 → "
                    + "helloAck.profile_required=true，本次不下发世界；客户端应打开角色创建界面后重新握手（旧 SCMP_PROFILE_REQUIRED 流程）");
            }
            else
            {
                // ClientJoined is raised only for connections that will receive the world. When
                // the name is empty, it falls back to client# plus the id.
                ClientJoined?.Invoke(
                    state.Id,
                    string.IsNullOrEmpty(state.Name) ? "client#" + state.Id : state.Name,
                    state.Identity ?? string.Empty);
            }

            // 主机自己的角色资料随 HelloAck 下发，供客户端显示主机外观。
            PlayerProfileSnapshot? hostProfile = null;
            string? hostProfileDetail = null;
            // If the host profile cannot be read, the ack carries no host profile rather than an
            // invented one.
            if (ProfileGate != null
                && !ProfileGate.TryGetHostProfile(out hostProfile, out hostProfileDetail))
            {
                hostProfile = null;
                RejoinTrace?.Invoke(
                    "主机资料不可用（" + (hostProfileDetail ?? "未知原因")
                    + "）→ HelloAck.host_profile 为空；客户端会明确记录\"主机外观未知\"（不伪造性别/皮肤）");
            }
            // Flags is 1 when HostWantsClientLogPersistence is set and 0 otherwise. The placement
            // fields are filled only when the gate reports a placement, and HeadSequence is the
            // same snapshot head used for the rejoin decision.
            LanriZo.Protocol.HelloAck ack = new LanriZo.Protocol.HelloAck
            {
                Version = 1U,
                ClientId = state.Id,
                Room = "ZalneRex-World",
                Flags = (uint)(HostWantsClientLogPersistence ? 1 : 0),
                MaxRadius = 20,
                HostIdentity = Identity ?? string.Empty,
                HostName = Name ?? string.Empty,
                HostProfile = hostProfile != null
                    ? PlayerProfileCodec.ToMessage(0, Identity ?? string.Empty, hostProfile,
                        true, true)
                    : null,
                // 主机裁决出的该玩家角色资料（有值时才下发）。
                AssignedProfile = profileGate?.Profile != null
                    ? PlayerProfileCodec.ToMessage(
                        state.Id, state.Identity ?? string.Empty, profileGate.Profile,
                        false, profileGate.HasCharacter)
                    : null,
                ProfileRequired = state.ProfileRequired,
                ProfileRequiredReason = state.ProfileRequiredReason ?? string.Empty,
                AssignedSkinAssetPresent = profileGate?.AssignedSkinAssetPresent ?? false,
                HasAssignedPlacement = profileGate?.HasPlacement ?? false,
                AssignedPosition = profileGate?.HasPlacement == true
                    ? new LanriZo.Protocol.PlayerPlacement
                    {
                        X = profileGate.Position.X,
                        Y = profileGate.Position.Y,
                        Z = profileGate.Position.Z
                    }
                    : null,
                AssignedSpawnPosition = profileGate?.HasPlacement == true
                    ? new LanriZo.Protocol.PlayerPlacement
                    {
                        X = profileGate.SpawnPosition.X,
                        Y = profileGate.SpawnPosition.Y,
                        Z = profileGate.SpawnPosition.Z
                    }
                    : null,
                HasAssignedState = profileGate?.HasPlacement == true,
                AssignedIsFlying = profileGate?.IsFlying == true,
                AssignedIsCrouching = profileGate?.IsCrouching == true,
                SessionId = SessionId ?? string.Empty,
                RejoinAccepted = rejoinAccepted,
                HeadSequence = snapshotHead,
                RejoinReason = state.RejoinReason ?? string.Empty
            };
            // 电路鉴权 ticket：每次准入各签一张；需要先创建角色的连接不下发。
            if (state.Kind == ClientKind.Player
                && !state.ProfileRequired
                && CircuitTicketProvider != null)
            {
                // Each admitted Player connection gets a freshly issued circuit ticket, and
                // anything other than exactly 32 bytes counts as a failure. A failure is reported
                // through CircuitTicketProblem, and the ack is still sent without the ticket.
                try
                {
                    byte[] newTicket = CircuitTicketProvider(state.Id);
                    if (newTicket == null || newTicket.Length != 32)
                    {
                        throw new InvalidOperationException("电路 ticket 长度无效");
                    }
                    ack.CircuitTicket = Google.Protobuf.ByteString.CopyFrom(newTicket);
                }
                catch (Exception ticketEx)
                {
                    CircuitTicketProblem?.Invoke(
                        "HelloAck 电路 ticket 签发失败（clientId=" + state.Id + "，"
                        + ticketEx.GetType().Name + "）");
                }
            }
            // 地形 ticket：同样每次准入新签发。
            if (!state.ProfileRequired
                && TerrainTicketProvider != null)
            {
                // The terrain ticket follows the same 32-byte rule but is issued for any kind of
                // client, not only players. Its failures are reported through the same
                // CircuitTicketProblem callback.
                try
                {
                    byte[] newTerrainTicket = TerrainTicketProvider(state.Id);
                    if (newTerrainTicket == null || newTerrainTicket.Length != 32)
                    {
                        throw new InvalidOperationException("地形 ticket 长度无效");
                    }
                    ack.TerrainTicket = Google.Protobuf.ByteString.CopyFrom(newTerrainTicket);
                }
                catch (Exception ticketEx)
                {
                    CircuitTicketProblem?.Invoke(
                        "HelloAck 地形 ticket 签发失败（clientId=" + state.Id + "，"
                        + ticketEx.GetType().Name + "）");
                }
            }
            // The ack is sent last, after every field and ticket has been filled in.
            m_server.TrySend(state.Id, LanriZo.Protocol.MessageType.HelloAck, ack.ToByteArray());
        }

        /// <summary>
        /// Checks run in a fixed order, and the first one that fails supplies the reason. Example
        /// with head 100 and oldest 91: lastApplied 90 passes because entries from 91 onward are
        /// still retained, 89 fails because change 90 is gone, and 101 fails as beyond head. An
        /// empty journal gives oldest = head + 1, so the retention check is skipped and any value
        /// from 0 to head passes.
        /// </summary>
        private bool TryAcceptRejoinLocked(bool claimedRejoin, string clientSessionId, long lastApplied, long head, long oldest, out string reason)
        {
            if (!claimedRejoin) { reason = "未声明重连（首次加入 / Play 屏进入）"; return false; }
            if (string.IsNullOrEmpty(SessionId))
            {
                reason = "主机没有会话标识（不是有效的房间会话）→ 不接受重连";
                return false;
            }
            if (string.IsNullOrEmpty(clientSessionId))
            {
                reason = "客户端没有下载世界的会话标识（旧世界 / 旧构建）→ 首次加入（整图重下）";
                return false;
            }
            if (!string.Equals(clientSessionId, SessionId, StringComparison.Ordinal))
            {
                reason = "会话不一致（客户端 " + SessionIdentity.Short(clientSessionId) + " / 主机 " + SessionIdentity.Short(SessionId) + "：主机重启或换了房间）→ 首次加入（整图重下）";
                return false;
            }
            if (lastApplied < 0L || lastApplied > head)
            {
                reason = "上次应用序号未知（" + lastApplied + "，当前水位 " + head + "）→ 首次加入（整图重下）";
                return false;
            }
            if (oldest <= head && lastApplied < oldest - 1L)
            {
                reason = "上次应用序号 " + lastApplied + " 已不在保留历史内（最旧 " + oldest + "，当前水位 " + head + "）→ 整图重下";
                return false;
            }
            reason = "会话一致 · 上次应用序号 " + lastApplied + " 在保留历史内（最旧 " + (oldest > head ? "empty" : oldest.ToString()) + "，当前水位 " + head + "）";
            return true;
        }

        /// <summary>
        /// Otherwise the front entry of the journal is the oldest retained change, and its sequence
        /// is returned.
        /// </summary>
        private long FirstRetainedSequenceLocked()
        {
            // 没有保留改动：保留窗口视为"下一条才是第一条"，满足 oldest > head。
            if (m_changeJournal.Count <= 0)
            {
                return m_changeSequence + 1L;
            }
            return m_changeJournal.Peek().Sequence;
        }

        /// <summary>
        /// Only the Request and Applied phases are accepted from a client. Any other phase is
        /// reported through CatchUpProblem and dropped.
        /// </summary>
        private void HandleCatchUpMessage(State state, LanriZo.Protocol.Terrain.CatchUp message)
        {
            CatchUpStage phase = (CatchUpStage)(byte)message.Phase;
            switch (phase)
            {
                case CatchUpStage.Request:
                    StartCatchUpLocked(state, message.LastApplied);
                    break;
                case CatchUpStage.Applied:
                    HandleCatchUpAppliedLocked(state, message.LastApplied, message.Head);
                    break;
                default:
                    CatchUpProblem?.Invoke(
                        "客户端 clientId=" + state.Id + " 发来不该由客户端发送的追帧阶段 "
                        + phase + " → 丢弃（协议方向错误，计入日志）");
                    break;
            }
        }

        /// <summary>
        /// Eligibility is checked again against a freshly trimmed snapshot instead of relying on
        /// the Hello-time decision, because the journal may have been trimmed since then. The rules
        /// match TryAcceptRejoinLocked, and the connection must also have been accepted as a rejoin
        /// at Hello.
        /// </summary>
        private void StartCatchUpLocked(State state, long lastApplied)
        {
            long now = Environment.TickCount64;
            TrimChangeJournalLocked(now);
            long head = m_changeSequence;
            long oldest = FirstRetainedSequenceLocked();

            // ── 资格：必须是已接受的重连，且上次应用序号在保留历史内
            if (!state.Rejoin)
            {
                RejectCatchUpLocked(state, lastApplied, head, oldest,
                    "这条连接在 Hello 时没有被接受为重连（会话不一致 / 未声明）→ 必须整图重下", true);
                return;
            }
            if (lastApplied < 0L || lastApplied > head)
            {
                RejectCatchUpLocked(state, lastApplied, head, oldest,
                    "上次应用序号 " + lastApplied + " 未知（当前水位 " + head + "）→ 必须整图重下",
                    true);
                return;
            }
            if (oldest <= head && lastApplied < oldest - 1L)
            {
                RejectCatchUpLocked(state, lastApplied, head, oldest,
                    "上次应用序号 " + lastApplied + " 已不在保留历史内（最旧 " + oldest + "，当前水位 " + head + "）→ 必须整图重下",
                    true);
                return;
            }

            // ── 收集上次应用序号之后的全部改动（按序号顺序）
            CatchUpJob job = new CatchUpJob
            {
                ClientId = state.Id,
                RequestedSequence = lastApplied,
                HeadSequence = head,
                FirstRetainedSequence = oldest,
                StartedMs = now
            };
            // The journal is walked in stored order, so the entries are collected in sequence
            // order. Example: with lastApplied 95 and retained changes 91 to 100, entries 96
            // through 100 are collected.
            foreach (ChangeJournalEntry entry in m_changeJournal)
            {
                if (entry.Sequence > lastApplied)
                {
                    job.Entries.Add(entry);
                }
            }
            // A new request replaces any unfinished job for the same client, and CatchUpTarget
            // moves to the current head.
            m_catchUps[state.Id] = job;
            state.CatchUpTarget = head;
            m_catchUpRounds++;

            // If Begin cannot be sent, the job and the target are rolled back, so no round stays
            // registered that the client was never told about.
            if (!SendCatchUpControl(state.Id, CatchUpStage.Begin, lastApplied, head, oldest, job.Entries.Count, "ok"))
            {
                m_catchUps.Remove(state.Id);
                state.CatchUpTarget = -1L;
                CatchUpProblem?.Invoke(
                    "追帧 Begin 发送失败（显式背压 / 连接不可用，clientId=" + state.Id
                    + "）→ 这一轮不成立；客户端会按重试节奏再次请求（不假装已开始）");
                return;
            }
            CatchUpTrace?.Invoke(
                "追帧开始：clientId=" + state.Id
                + " · 请求序号=" + lastApplied
                + " · 水位=" + head
                + " · 保留历史=[" + (oldest > head ? "empty" : oldest + ".." + head) + "]"
                + " · 待重放改动=" + job.Entries.Count
                + " 条（≤" + m_options.CatchUpBatchEntries + " 条/批 · 每帧 ≤" + m_options.CatchUpBatchesPerTick + " 批）");
        }
    }
}
