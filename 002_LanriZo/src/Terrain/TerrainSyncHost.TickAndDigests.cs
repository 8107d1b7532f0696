/*
 * Drives one host tick for terrain sync and builds the diagnostics snapshot. Tick first handles
 * finished background host digests and hands queued digests to the pool, each step under its own
 * hold of m_gate. Then, under m_gate, it advances on-demand loads and walks every client: window
 * refresh, approval deadlines, lost-peer detection, pending reports, resync part sending,
 * cell-change repair and stale verdicts. It removes lost and timed-out clients only after that
 * walk, and raises its events after the lock is released. Host digests flow from QueueHostDigest
 * to SubmitHostDigestJobsLocked to the pool, and back through DrainHostDigestResults, which
 * matches each result's generation and resolves the sessions waiting on it.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using LanriZo.Net;
using LanriZo.Protocol;

namespace LanriZo.Terrain;

public sealed partial class TerrainSyncHost
{
    /// <summary>
    /// The plain counters are copied before m_gate is taken, so they are not read under the same
    /// lock as the roster and collection sizes that follow.
    /// </summary>
    public TerrainHostSnapshot GetSnapshot()
    {
        // ResyncEncodeMs turns Stopwatch ticks into milliseconds. For example, 5,000,000 ticks at
        // a Frequency of 10,000,000 gives 5,000,000 * 1000 / 10,000,000 = 500 ms.
        var result = new TerrainHostSnapshot
        {
            DigestReports = m_digestReports, ResyncBytes = m_resyncBytes, ResyncRuns = m_resyncRuns,
            ResyncExpandedCells = m_resyncExpandedCells, ResyncDiagnosticBytes = m_resyncDiagnosticBytes,
            ResyncEncodeMs = m_resyncEncodeTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency,
            ResyncCoalesced = m_resyncCoalesced, ResyncEmptySkipped = m_resyncEmptySkipped,
            TopLayerFixFromMismatch = m_topLayerFixFromMismatch, TopLayerFixesSent = m_topLayerFixesSent,
            LeavesMarked = m_leavesMarked, LeavesMarkedUnroutable = m_leavesMarkedUnroutable,
            LeavesOnlyJobs = m_leavesOnlyJobs, LeavesOnlyRuns = m_leavesOnlyRuns,
            LeavesOnlyBytes = m_leavesOnlyBytes, LeavesZeroRunFallback = m_leavesZeroRunFallback,
            LeavesRecalcDeferred = m_leavesRecalcDeferred,
            LeavesTopLayerSkipped = m_leavesTopLayerSkipped, LeavesFixSendFailures = m_leavesFixSendFailures,
            TopLayerFixSendFailures = m_topLayerFixSendFailures,
            TopLayerFixAttemptExceeded = m_topLayerFixAttemptExceeded,
            TopLayerFixSkippedNotTopLayer = m_topLayerFixSkippedNotTopLayer,
            ClientHashZeroVerdicts = m_clientHashZeroVerdicts,
            TopLayerFixSkippedNoClientHash = m_topLayerFixSkippedNoClientHash,
            CellChangesBroadcast = m_cellChanges,
            CellChangesDeliveryFailed = m_cellChangeSendFailures,
            CellChangesMemoryRecipients = m_cellChangeMemoryRecipients,
            CellChangesMemoryOnly = m_cellChangeMemoryOnly,
            CellChangesOutsideWindow = m_cellChangeOutsideWindow,
            CellChangeDeferrals = m_cellChangeDeferrals,
            CellChangeRepairs = m_cellChangeRepairs,
            CellChangeRepairDeferrals = m_cellChangeRepairDeferrals,
            CellChangeRepairUnavailable = m_cellChangeRepairUnavailable,
            OwedSnapshotsQueued = m_owedSnapshotsQueued,
            OwedSnapshotsSkippedNoContent = m_owedSnapshotsSkippedNoContent,
            VerifyRequestsSent = m_verifyRequestsSent,
            VerifyRequestSendFailures = m_verifyRequestSendFailures,
            StaleVerdictRefreshRequested = m_staleVerdictRefreshRequested,
            StaleVerdictRefreshed = m_staleVerdictRefreshed,
            StaleVerdictCleared = m_staleVerdictCleared,
            StaleVerdictRefreshDeferred = m_staleVerdictRefreshDeferred,
        };
        lock (m_gate)
        {
            // Interest is the union of all client windows, and the HashSet folds a chunk seen by
            // several clients into one entry.
            var interest = new HashSet<ChunkKey>();
            foreach (var pair in m_clients)
                foreach (var key in pair.Value.Window) interest.Add(key);
            // 整机名册按会话分组展示，保证每个会话恰好一行；
            // 字段取自该会话当前活跃连接的条目。
            var firstOnline = new Dictionary<PlayerSessionRecord, State>();
            // byIdOrder keeps the first state met for each session, plus every state with no
            // session. firstOnline ends up holding the session's current connection when one is
            // present, and otherwise the first state met. For example, with old connection 3 met
            // first and CurrentClientId 7, row 3 is kept and firstOnline later switches to 7.
            var byIdOrder = new List<State>();
            foreach (var pair in m_clients)
            {
                var st = pair.Value;
                var s = st.Session;
                if (s == null) { byIdOrder.Add(st); continue; }
                if (!firstOnline.TryGetValue(s, out var first))
                {
                    firstOnline[s] = st;
                    byIdOrder.Add(st);
                }
                else if (first.Id != s.CurrentClientId && st.Id == s.CurrentClientId)
                    firstOnline[s] = st; // 活跃连接替换缓存里的旧连接条目
            }
            var clients = new List<ClientView>(byIdOrder.Count);
            var trackedSessions = new HashSet<PlayerSessionRecord>();
            for (int i = 0; i < byIdOrder.Count; i++)
            {
                var st = byIdOrder[i];
                var s = st.Session;
                // The row keeps the position of the first state met for its session but takes all
                // of its fields, Id included, from the active connection.
                if (s != null && firstOnline.TryGetValue(s, out var active) && active.Id != st.Id)
                    st = active;
                var client = new ClientView
                {
                    Id = st.Id, Name = st.Name, Kind = st.Kind, Center = st.Center, Radius = st.Radius,
                    WindowChunks = st.Window.Count, Tracked = st.PendingParts.Count, PendingParts = st.PendingResync.Count,
                    Match = st.Match, Mismatch = st.Mismatch, NotReady = st.NotReady,
                    ResyncPartsSent = st.ResyncPartsSent, CellChangesSent = st.CellChangesSent,
                    State = m_server.StateOf(st.Id),
                };
                if (s != null)
                {
                    client.StableKey = s.StableKey;
                    client.CurrentClientId = s.CurrentClientId;
                    client.PendingReports = s.PendingReports;
                    // trackedSessions adds each session's totals to the snapshot once, even if the
                    // session shows up on more than one row.
                    if (trackedSessions.Add(s))
                    {
                        result.PendingReports += s.PendingReports;
                        result.MemoryChunkCount += s.MemoryChunks.Count;
                        result.ClientChunkFullSets += s.ClientChunkFullSets;
                        result.ClientChunkDeltaMessages += s.ClientChunkDeltaMessages;
                        result.ClientChunkRejects += s.ClientChunkRejects;
                        result.PendingStaleVerdicts += s.PendingStaleVerdicts;
                    }
                    client.ClientChunkFullSets = s.ClientChunkFullSets;
                    client.ClientChunkDeltaMessages = s.ClientChunkDeltaMessages;
                    client.ClientChunkRejects = s.ClientChunkRejects;
                    if (s.ReportedLoaded.Count > 0)
                    {
                        client.ReportedLoaded.AddRange(s.ReportedLoaded);
                        // Copies are sorted by X and then by Z, so the display order does not
                        // depend on set enumeration order.
                        client.ReportedLoaded.Sort((a, b) => a.X == b.X ? a.Z.CompareTo(b.Z) : a.X.CompareTo(b.X));
                    }
                    if (s.MemoryChunks.Count > 0)
                    {
                        client.MemoryChunks.AddRange(s.MemoryChunks);
                        client.MemoryChunks.Sort((a, b) => a.X == b.X ? a.Z.CompareTo(b.Z) : a.X.CompareTo(b.X));
                    }
                }
                clients.Add(client);
            }
            // The final order is by the Id actually shown, which is the active connection's Id for
            // grouped sessions.
            clients.Sort((a, b) => a.Id.CompareTo(b.Id));
            result.Clients.AddRange(clients);
            result.Interest.AddRange(interest);
            result.PendingMarks = m_pendingClients.Count;
            result.LeavesPendingMarks = CountPendingKindMarksLocked();
            int totalPendingClients = 0;
            foreach (var pair in m_pendingClients) totalPendingClients += pair.Value.Count;
            result.PendingClients = totalPendingClients;
            result.ChangeSequence = m_changeSequence;
            result.ChangeJournalCount = m_changeJournal.Count;
            // The journal's head holds the oldest retained entry, and 0 stands for an empty
            // journal.
            result.ChangeJournalOldestSequence = m_changeJournal.Count > 0
                ? m_changeJournal.Peek().Sequence : 0;
            result.ChangeJournalEvictions = m_changeJournalEvictions;
            result.IdentityTakeovers = m_identityTakeovers;
            result.RejoinAccepted = m_rejoinAccepted;
            result.RejoinRejected = m_rejoinRejected;
            result.CatchUpRejected = m_catchUpRejected;
            result.CatchUpRounds = m_catchUpRounds;
            result.CatchUpChangesSent = m_catchUpChangesSent;
            result.CatchUpActive = m_catchUps.Count;
            result.CatchUpSendDeferrals = m_catchUpSendDeferrals;
            result.CatchUpAckTimeouts = m_catchUpAckTimeouts;
            result.OnDemandLoadRequests = m_onDemand.Requests;
            result.OnDemandLoadChunks = m_onDemand.Chunks;
            result.OnDemandLoadServed = m_onDemand.Served;
            result.OnDemandLoadTimeouts = m_onDemand.Timeouts;
            result.OnDemandLoadRejected = m_onDemand.Rejected;
            result.OnDemandLoadRejectedCap = m_onDemand.RejectedCap;
            result.OnDemandLoadRejectedCooldown = m_onDemand.RejectedCooldown;
            result.OnDemandLoadRejectedEngine = m_onDemand.RejectedEngine;
            result.OnDemandLoadReleased = m_onDemand.ReleasedServed;
            result.PendingOnDemand = m_onDemand.Pending;
            result.OnDemandQueued = m_onDemand.Queued;
            result.OnDemandActive = m_onDemand.Active;
            result.OnDemandHeld = m_onDemand.Held;
            result.OnDemandHeldReleasedUnderPressure = m_onDemand.ReleasedUnderPressure;
            result.OnDemandDeferred = m_onDemand.Deferred;
            result.OnDemandReportsDropped = m_onDemandReportsDropped;
            result.OnDemandReportsTimedOut = m_onDemandReportsTimedOut;
        }
        // LoadedChunks is read after m_gate has been released.
        result.Loaded.AddRange(m_world.LoadedChunks);
        return result;
    }

    /// <summary>
    /// Resets the four diagnostic accumulators and then enables collection.
    /// SetResyncEncodeDiagnosticsEnabled only flips the flag, so counts keep growing across several
    /// toggles.
    /// </summary>
    public void BeginResyncEncodeDiagnostics()
    {
        m_resyncRuns = 0;
        m_resyncExpandedCells = 0;
        m_resyncDiagnosticBytes = 0;
        m_resyncEncodeTicks = 0;
        m_resyncEncodeDiagnosticsEnabled = true;
    }

    public void SetResyncEncodeDiagnosticsEnabled(bool enabled)
    {
        m_resyncEncodeDiagnosticsEnabled = enabled;
    }

    /// <summary>Drains digest results, expires silent peers, resolves pending reports, and sends a few resync parts.</summary>
    public int Tick()
    {
        int work = 0;
        // A single millisecond timestamp serves approval deadlines, silence detection, on-demand
        // loads, repairs and catch-up for the whole tick.
        long now = Environment.TickCount64;
        // Draining runs before submitting. A result handled here frees its key from
        // m_hostDigestInFlight, and a send failure requeues the key through QueueHostDigest, so
        // that key can be resubmitted in this same tick.
        DrainHostDigestResults();
        SubmitHostDigestJobs();
        // These lists are allocated on first use. They collect removals and trace lines, because
        // m_clients cannot change while it is being enumerated and the events must wait until
        // m_gate is released.
        List<KeyValuePair<int, string>> lost = null;
        List<int> timedOutApprovals = null;
        List<string> sessionTrace = null;
        lock (m_gate)
        {
            TickOnDemandLoads(now, ref work);
            foreach (var pair in m_clients)
            {
                var state = pair.Value;
                // A window marked invalid is rebuilt before any of this client's work reads it.
                if (!state.WindowValid) RefreshWindow(state);
                // 未应答的加入审批超时视为拒绝，并从名册移除。
                if (state.ApprovalPending && !state.ApprovalHeld && now >= state.ApprovalDeadlineMs)
                {
                    // ApprovalHeld suspends the deadline, so a held request never times out here.
                    if (timedOutApprovals == null) timedOutApprovals = new List<int>();
                    timedOutApprovals.Add(state.Id);
                }
                // Silence counts only after at least 64 inbound frames and a nonzero LastHeardMs.
                // A peer with fewer frames is dropped only when CanStillReachPeer fails.
                bool silentTimeout = state.InboundFrames >= 64
                    && state.LastHeardMs > 0 && now - state.LastHeardMs > PeerSilenceTimeoutMs;
                // PendingMarksCleared makes the departure fire once per state, even though the
                // state stays in m_clients until the loop ends.
                if ((!CanStillReachPeer(state) || silentTimeout) && !state.PendingMarksCleared)
                {
                    state.PendingMarksCleared = true;
                    // In the silence case the seconds come from integer division: a timeout of
                    // 30000 ms reads as 30. Otherwise the reason carries the server's connection
                    // state.
                    string clientReason = silentTimeout
                        ? "超过 " + (PeerSilenceTimeoutMs / 1000) + " 秒未收到任何帧（半开连接 / 闪退）"
                        : "连接已不可用（" + m_server.StateOf(state.Id) + "）";
                    state.LostReason = clientReason;
                    NoteSessionDeparture(state, clientReason);
                    if (lost == null) lost = new List<KeyValuePair<int, string>>();
                    lost.Add(new KeyValuePair<int, string>(state.Id, clientReason));
                }
                // 只有会话的当前活跃连接推进会话的待决报告，旧连接不得重复结案。
                if (state.Session == null || state.Session.CurrentClientId == state.Id)
                    work += ResolvePendingReports(state, now);
                // Each iteration handles the head job. Skips that continue still increment sent,
                // so empty or fallback jobs use up the ResyncPartsPerTick budget too.
                for (int sent = 0; sent < m_options.ResyncPartsPerTick && state.PendingResync.Count > 0; sent++)
                {
                    var job = state.PendingResync.Peek();
                    // Encoding waits until the job reaches the head and is then done once, so the
                    // payload reflects the world at send time and not at enqueue time.
                    if (job.Parts == null)
                    {
                        // 编码水位取当前权威变更序号，本 tick 已发生的主线程变更都计入。
                        job.EncodeSequence = m_changeSequence;
                        // Stopwatch timing is taken only while diagnostics are on, and start stays
                        // 0 otherwise.
                        long start = m_resyncEncodeDiagnosticsEnabled
                            ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
                        // The job's part list is the first element of the encoder's result. The
                        // sequence, leaves-only flag, purpose and confirmation flag are passed
                        // along to the encoder.
                        var encoded = ChunkPayloadCodec.Encode(job.Key, m_world, out bool tooLarge,
                            out int runs, out int expanded, m_resyncEncodeDiagnosticsEnabled,
                            job.EncodeSequence, job.LeavesOnly, job.DigestPurpose, job.RequireTopLayerConfirmation);
                        if (m_resyncEncodeDiagnosticsEnabled)
                        {
                            m_resyncEncodeTicks += System.Diagnostics.Stopwatch.GetTimestamp() - start;
                            m_resyncRuns += runs;
                            m_resyncExpandedCells += expanded;
                        }
                        job.Parts = encoded[0];
                        if (job.LeavesOnly)
                        {
                            m_leavesOnlyRuns += runs;
                            for (int p = 0; p < job.Parts.Count; p++) m_leavesOnlyBytes += job.Parts[p].Length;
                            // A leaves-only encode with zero runs is replaced by a whole-chunk job
                            // with purpose 3 that needs top-layer confirmation. The new job goes
                            // to the tail of the queue, behind any other queued jobs.
                            if (runs == 0)
                            {
                                // 叶层没有任何 run：改为排队一次需要顶层确认的整块回传。
                                state.PendingResync.Dequeue();
                                m_leavesZeroRunFallback++;
                                NoteLeavesZeroRunFallback(state, job.Key);
                                state.PendingResync.Enqueue(new PendingResyncJob
                                {
                                    Key = job.Key, DigestPurpose = 3u,
                                    RequireTopLayerConfirmation = true,
                                });
                                // Session confirmation sets change only when this state is the
                                // session's current connection.
                                if (state.Session != null && state.Session.CurrentClientId == state.Id)
                                {
                                    state.Session.TopLayerSyncPending.Add(job.Key);
                                    state.Session.ResyncAwaitingConfirmation.Add(job.Key);
                                }
                                work++; // 重新入队意味着仍有工作要做
                                continue;
                            }
                        }
                    }
                    // An encode with no parts is dropped without any verdict.
                    if (job.Parts.Count == 0)
                    {
                        // 空块（无内容）：直接出队跳过，不发送。
                        state.PendingResync.Dequeue();
                        m_resyncEmptySkipped++;
                        continue;
                    }
                    // The part at the current Index is checked. An empty snapshot drops the whole
                    // job and sends a NotReady verdict with zero hash and sequence.
                    if (ChunkPayloadCodec.IsEmptySnapshotPart(job.Parts[job.Index]))
                    {
                        // 空快照段：不发送，改回 NotReady 判定。
                        state.PendingResync.Dequeue();
                        m_resyncEmptySkipped++;
                        SendVerdict(state, job.Key, DigestVerdict.NotReady, 0, 0, 0);
                        NoteResyncEmptySkipped(state, job.Key);
                        work++;
                        continue;
                    }
                    // TrySend 返回 false（忙/半开连接）时本 tick 停止发送，留待下次。
                    if (!m_messages.TrySend(state.Id, MessageType.ChunkResync, job.Parts[job.Index])) break;
                    // These counters move only after TrySend has accepted the part.
                    state.ResyncPartsSent++;
                    m_resyncBytes += job.Parts[job.Index].Length;
                    if (m_resyncEncodeDiagnosticsEnabled)
                        m_resyncDiagnosticBytes += job.Parts[job.Index].Length;
                    // The job stays at the head of the queue until Index passes its last part, so
                    // a job with several parts can span several ticks.
                    job.Index++;
                    if (job.Index >= job.Parts.Count)
                    {
                        state.PendingResync.Dequeue();
                        if (job.LeavesOnly)
                        {
                            // The top-layer fix is tried once, right after the final leaves part.
                            // A failed send is counted in both failure counters and is not queued
                            // again.
                            if (job.TopLayerFixAfter != null)
                            {
                                // 顶层修补紧跟最后一个修补段之后发出。
                                if (m_messages.TrySend(state.Id, MessageType.TopLayerFix, job.TopLayerFixAfter))
                                    m_topLayerFixesSent++;
                                else
                                {
                                    m_leavesFixSendFailures++;
                                    m_topLayerFixSendFailures++;
                                }
                            }
                            // A finished leaves-only job records its awaiting confirmation and
                            // skips the rejudge request below.
                            if (state.Session != null && state.Session.CurrentClientId == state.Id
                                && job.RequireTopLayerConfirmation)
                                state.Session.ResyncAwaitingConfirmation.Add(job.Key);
                            work++;
                            continue;
                        }
                        // A finished whole-chunk job with purpose 1 waits for footprint
                        // confirmation, and any other purpose waits for resync confirmation. Both
                        // apply only to the session's current connection.
                        if (job.RequireTopLayerConfirmation && state.Session != null
                            && state.Session.CurrentClientId == state.Id)
                        {
                            if (job.DigestPurpose == 1u)
                                state.Session.FootprintPendingConfirmation.Add(job.Key);
                            else state.Session.ResyncAwaitingConfirmation.Add(job.Key);
                        }
                        // 回传已发完：再来一轮摘要。
                        NoteVerdictNeedsRejudge(state, job.Key,
                            "整块回传快照已发出（编码水位 " + job.EncodeSequence + "）");
                    }
                    // Work counts each part that was sent.
                    work++;
                }
                // Cell-change repair runs for every connection, while stale-verdict ticking
                // follows the same current-connection rule as pending reports.
                work += RepairCellChangesLocked(state, now);
                if (state.Session == null || state.Session.CurrentClientId == state.Id)
                    work += TickStaleVerdicts(state, now);
            }
            // Lost clients are removed only after enumeration ends. Their windows are released
            // first, and any still awaiting approval are collected so PendingApprovalAborted is
            // raised for them, still inside m_gate.
            if (lost != null)
            {
                List<int> ownedApprovalsToAbort = null;
                for (int i = 0; i < lost.Count; i++)
                {
                    m_clients.TryGetValue(lost[i].Key, out var lostState);
                    if (lostState != null)
                    {
                        ReleaseWindow(lostState);
                        if (lostState.ApprovalPending) (ownedApprovalsToAbort ?? (ownedApprovalsToAbort = new List<int>())).Add(lost[i].Key);
                    }
                    m_clients.Remove(lost[i].Key);
                }
                if (ownedApprovalsToAbort != null) for (int i = 0; i < ownedApprovalsToAbort.Count; i++) PendingApprovalAborted?.Invoke(ownedApprovalsToAbort[i]);
            }
            if (timedOutApprovals != null)
            {
                for (int i = 0; i < timedOutApprovals.Count; i++)
                {
                    // The entry is checked again because lost-client handling above may already
                    // have removed this client or cleared its approval.
                    if (!m_clients.TryGetValue(timedOutApprovals[i], out var st) || !st.ApprovalPending) continue;
                    st.ApprovalPending = false;
                    st.PendingHello = null;
                    string ack = "The host did not approve your join request in time.";
                    (sessionTrace ?? (sessionTrace = new List<string>())).Add("加入审批：clientId=" + st.Id
                        + "（" + DisplayName(st) + "）→ 超时拒绝：" + ack);
                    // A rejected joiner gets the rejection message, has its window released and
                    // leaves the roster in the same step. Its trace line waits until after the
                    // lock.
                    SendJoinRejectedLocked(st, ack);
                    ReleaseWindow(st);
                    m_clients.Remove(st.Id);
                }
            }
            // Catch-up batches are sent after this tick's roster removals, so removed clients are
            // skipped.
            work += SendCatchUpBatchesLocked(now);
        }
        // ClientLost and SessionTrace are raised outside m_gate, so handlers can call back into
        // the host without re-entering the lock.
        if (lost != null) for (int i = 0; i < lost.Count; i++) ClientLost?.Invoke(lost[i].Key, lost[i].Value);
        if (sessionTrace != null) for (int i = 0; i < sessionTrace.Count; i++) SessionTrace?.Invoke(sessionTrace[i]);
        return work;
    }

    /// <summary>
    /// m_onDemand.Tick receives m_onDemandStillNeeded and the two output lists. Served keys are
    /// passed to ResolveOnDemandServed and timed-out keys drop their waiting reports. Trace lines
    /// go through m_onDemandLines, which is cleared before each drain.
    /// </summary>
    void TickOnDemandLoads(long nowMs, ref int work)
    {
        m_onDemand.Tick(nowMs, m_onDemandStillNeeded, m_onDemandServed, m_onDemandTimedOut);
        for (int i = 0; i < m_onDemandServed.Count; i++) work += ResolveOnDemandServed(m_onDemandServed[i]);
        for (int i = 0; i < m_onDemandTimedOut.Count; i++) DropOnDemandReports(m_onDemandTimedOut[i]);
        m_onDemandLines.Clear();
        m_onDemand.DrainLines(m_onDemandLines);
        for (int i = 0; i < m_onDemandLines.Count; i++) OnDemandTrace?.Invoke(m_onDemandLines[i]);
    }

    /// <summary>
    /// Requests are keyed by the session's StableKey. A refused request counts as a dropped report,
    /// and the caller gets false.
    /// </summary>
    bool RequestOnDemandLoad(PlayerSessionRecord session, ChunkKey key, long nowMs)
    {
        if (m_onDemand.Request(key, session.StableKey, nowMs, out _)) return true;
        m_onDemandReportsDropped++;
        return false;
    }

    /// <summary>
    /// A served chunk that has contents queues a host digest. The method returns 0 in both paths,
    /// so it adds nothing to the tick's work count.
    /// </summary>
    int ResolveOnDemandServed(ChunkKey key)
    {
        if (!m_world.HasContents(key))
        {
            return 0;
        }
        QueueHostDigest(key);
        return 0;
    }

    /// <summary>
    /// A key is queued only if it has contents and is neither queued nor in flight. The set mirrors
    /// the queue so duplicates are caught quickly.
    /// </summary>
    void QueueHostDigest(ChunkKey key)
    {
        if (!m_world.HasContents(key) || m_hostDigestQueued.Contains(key) || m_hostDigestInFlight.Contains(key)) return;
        m_hostDigestQueued.Add(key);
        m_hostDigestQueue.Enqueue(key);
    }

    void SubmitHostDigestJobs()
    {
        lock (m_gate) SubmitHostDigestJobsLocked();
    }

    /// <summary>
    /// At least one key per call is tried, even if PendingResolvesPerTick is 0 or negative. Dropped
    /// keys also use up the limit: with a limit of 2, an empty head key uses one slot.
    /// </summary>
    void SubmitHostDigestJobsLocked()
    {
        int limit = Math.Max(1, m_options.PendingResolvesPerTick);
        while (limit-- > 0 && m_hostDigestQueue.Count > 0)
        {
            var key = m_hostDigestQueue.Peek();
            if (!m_world.HasContents(key) || !(m_world is IPackedTerrainWorld packedWorld))
            {
                m_hostDigestQueue.Dequeue();
                m_hostDigestQueued.Remove(key);
                continue;
            }
            // A packed world with contents for this key must supply a source, and a null source
            // throws.
            var source = packedWorld.GetPackedCellSource(key)
                ?? throw new InvalidOperationException("Packed cell source is unavailable for host digest " + key + ".");
            // The generation is consumed before TrySubmitFull. If the pool refuses, the key stays
            // at the head and submission stops until a later call.
            int generation = ++m_nextHostDigestGeneration;
            if (!m_hostDigestPool.TrySubmitFull(key, generation, source, DigestWorkKind.FullExplicit)) break;
            m_hostDigestQueue.Dequeue();
            m_hostDigestQueued.Remove(key);
            m_hostDigestGenerations[key] = generation;
            // The chunk's change sequence at submit time is recorded, with 0 when none is known.
            // ResolveHostDigestWaiter compares it with the sequence at completion.
            m_hostDigestChangeSequences[key] = m_chunkChangeSequence.TryGetValue(key, out long sequence) ? sequence : 0;
            m_hostDigestInFlight.Add(key);
        }
    }

    /// <summary>
    /// At least one result is drained per call. Results of another kind, or whose generation no
    /// longer matches the recorded one, are ignored as stale.
    /// </summary>
    void DrainHostDigestResults()
    {
        lock (m_gate)
        {
            m_hostDigestResults.Clear();
            m_hostDigestPool.DrainCompleted(m_hostDigestResults, Math.Max(1, m_options.DigestBatch));
            for (int i = 0; i < m_hostDigestResults.Count; i++)
            {
                var result = m_hostDigestResults[i];
                if (result.Kind != DigestWorkKind.FullExplicit
                    || !m_hostDigestGenerations.TryGetValue(result.Key, out int expected)
                    || expected != result.Generation)
                    continue;
                m_hostDigestGenerations.Remove(result.Key);
                m_hostDigestInFlight.Remove(result.Key);
                long digestSequence = m_hostDigestChangeSequences.TryGetValue(result.Key, out long storedSequence) ? storedSequence : 0;
                m_hostDigestChangeSequences.Remove(result.Key);
                // On failure the waiters are released back to their sessions' scan queues and not
                // resolved.
                if (!result.Succeeded)
                {
                    ReportUnresolved?.Invoke("主机完整摘要后台计算失败（" + result.Key + "）: " + result.Error);
                    ReleaseHostDigestJobs(m_sessions.Values, result.Key);
                    ReleaseHostDigestJobs(m_degradedSessions.Values, result.Key);
                    continue;
                }
                // Waiters are gathered from both session maps before any is resolved, so resolving
                // them cannot affect this collection.
                var work = CollectHostDigestJobs(m_sessions.Values, result.Key, result.Generation);
                work.AddRange(CollectHostDigestJobs(m_degradedSessions.Values, result.Key, result.Generation));
                for (int wi = 0; wi < work.Count; wi++) ResolveHostDigestWaiter(work[wi], result.Value, digestSequence);
            }
        }
    }

    /// <summary>
    /// Only sessions still holding the key in DigestJobs with a purpose-1 pending report count as
    /// waiters. The captured Revision lets a later change to the report invalidate the waiter.
    /// </summary>
    static List<HostDigestWork> CollectHostDigestJobs(IEnumerable<PlayerSessionRecord> sessions, ChunkKey key, int generation)
    {
        var work = new List<HostDigestWork>();
        foreach (var session in sessions)
            if (session.DigestJobs.Contains(key) && session.Pending.TryGetValue(key, out var pending)
                && pending.Purpose == 1u)
                work.Add(new HostDigestWork(session, key, pending.Revision, generation));
        return work;
    }

    /// <summary>
    /// Only sessions that actually held the job and still have the report pending get the key
    /// re-enqueued for scanning.
    /// </summary>
    static void ReleaseHostDigestJobs(IEnumerable<PlayerSessionRecord> sessions, ChunkKey key)
    {
        foreach (var session in sessions)
            if (session.DigestJobs.Remove(key) && session.Pending.TryGetValue(key, out _))
                session.PendingScan.Enqueue(key);
    }

    /// <summary>
    /// A waiter whose report is gone, has changed purpose or has a newer revision is ignored.
    /// </summary>
    void ResolveHostDigestWaiter(HostDigestWork work, uint hostHash, long digestSequence)
    {
        var session = work.Session;
        var key = work.Key;
        if (session == null || !session.Pending.TryGetValue(key, out var pending)
            || pending.Purpose != 1u || pending.Revision != work.Revision) return;
        session.DigestJobs.Remove(key);
        // The job is removed before the reachability check, so an unreachable session keeps its
        // pending report with no job attached.
        State current = CurrentStateOf(session);
        if (current == null || !CanStillReachPeer(current)) return;
        long sequence = m_chunkChangeSequence.TryGetValue(key, out long value) ? value : 0;
        // For example, a digest taken at sequence 5 while the chunk is now at 6 is stale. So is
        // one at 5 for a client report made at 4. Either case sends NotReady, resets the client
        // hash, bumps the revision and rescans. A client sequence of 0 skips the second test.
        if (sequence != digestSequence || (pending.ClientChangeSequence > 0 && digestSequence > pending.ClientChangeSequence))
        {
            SendVerdict(current, key, DigestVerdict.NotReady, 0, sequence, 1u);
            pending.ClientHash = 0;
            pending.ClientChangeSequence = sequence;
            pending.Revision++;
            session.PendingScan.Enqueue(key);
            return;
        }
        var verdict = CompareReport(pending.ClientHash, hostHash);
        // If the verdict cannot be sent, the job and the pending report are kept and a new host
        // digest is queued.
        if (!SendVerdict(current, key, verdict, hostHash, sequence, 1u))
        {
            session.DigestJobs.Add(key);
            QueueHostDigest(key);
            return;
        }
        // The pending report closes once a verdict has been delivered. A match marks the top layer
        // and footprint as verified, and a mismatch queues a whole-chunk resync with purpose 1
        // that needs confirmation.
        session.Pending.Remove(key);
        TryClearSettledPendingMarkLocked(session, key);
        if (verdict == DigestVerdict.Match)
        {
            MarkTopLayerVerifiedLocked(session, key);
            session.FootprintVerified.Add(key);
            session.FootprintPendingConfirmation.Remove(key);
        }
        else if (verdict == DigestVerdict.Mismatch)
        {
            session.Verdicts[key] = 3;
            session.FootprintPendingConfirmation.Add(key);
            session.TopLayerSyncPending.Add(key);
            // If the resync cannot be queued, footprint confirmation is withdrawn and the client
            // is told NotReady.
            if (!QueueWholeChunkResync(current, key, 1u, true))
            {
                session.FootprintPendingConfirmation.Remove(key);
                SendVerdict(current, key, DigestVerdict.NotReady, 0, sequence, 1u);
            }
        }
    }

    /// <summary>
    /// Counts every pending report on this key that is removed across normal and degraded sessions.
    /// </summary>
    void DropOnDemandReports(ChunkKey key)
    {
        m_onDemandReportsTimedOut += DropPendingForSessions(m_sessions.Values, key);
        m_onDemandReportsTimedOut += DropPendingForSessions(m_degradedSessions.Values, key);
    }

    int DropPendingForSessions(IEnumerable<PlayerSessionRecord> sessions, ChunkKey key)
    {
        int dropped = 0;
        foreach (var session in sessions)
            if (session.Pending.Remove(key)) { ClearRequestedVerdict(session, key); dropped++; }
        return dropped;
    }

    /// <summary>
    /// Only a stored verdict equal to 1 is removed, and other values for the key are kept.
    /// </summary>
    static void ClearRequestedVerdict(PlayerSessionRecord session, ChunkKey key)
    {
        if (session.Verdicts.TryGetValue(key, out byte verdict) && verdict == 1) session.Verdicts.Remove(key);
    }

    /// <summary>
    /// Returns null for a negative id, a missing client, or a client whose Session is a different
    /// record.
    /// </summary>
    State CurrentStateOf(PlayerSessionRecord session)
    {
        if (session == null || session.CurrentClientId < 0) return null;
        return m_clients.TryGetValue(session.CurrentClientId, out var state) && ReferenceEquals(state.Session, session)
            ? state : null;
    }

    /// <summary>
    /// The key is still needed if any client's session memory holds it, any queued resync job
    /// targets it, or any session has a pending report on it. The scans are linear.
    /// </summary>
    bool HostStillNeedsOnDemandChunk(ChunkKey key)
    {
        foreach (var pair in m_clients)
        {
            var state = pair.Value;
            if (state.Session != null && state.Session.MemoryChunks.Contains(key)) return true;
            // A queued resync job keeps its source chunk until the payload has been sent.
            if (state.PendingResync.Count != 0)
                foreach (var job in state.PendingResync)
                    if (job.Key.Equals(key)) return true;
        }
        foreach (var pair in m_sessions)
            if (pair.Value.Pending.ContainsKey(key)) return true;
        foreach (var pair in m_degradedSessions)
            if (pair.Value.Pending.ContainsKey(key)) return true;
        return false;
    }

    /// <summary>
    /// Liveness is updated under m_gate before dispatch, and dispatch runs outside the lock.
    /// InboundFrames feeds the 64-frame threshold in Tick, and GetOrCreateState may return null, in
    /// which case nothing is recorded.
    /// </summary>
    void OnFrame(ReceivedFrame frame)
    {
        // 任何来自对端的帧都算联络，维持半开连接静默检测。
        lock (m_gate)
        {
            var state = GetOrCreateState(frame.ClientId);
            if (state != null) { state.LastHeardMs = Environment.TickCount64; state.InboundFrames++; }
        }
        m_messages.Dispatch(in frame);
    }

}
