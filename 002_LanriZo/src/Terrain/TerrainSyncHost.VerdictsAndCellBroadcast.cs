/*
 * Tracks, per connected client, whether each terrain chunk matches the host, and repairs the ones
 * that do not. Client digest reports pass a change-sequence check, are parked in the session's
 * pending table and queued for a host digest, and the result lands in ApplyVerdict. ApplyVerdict
 * records Verified, ReVerified or Failed and schedules a top-layer patch or a PendingResyncJob for
 * mismatches. Live cell edits get a global sequence under m_gate, are sent outside the lock, and
 * are then recorded under the lock again. Connections that miss an edit or are catching up are fed
 * later from m_changeJournal by RepairCellChangesLocked. Failed chunks go into a stale-verdict
 * watch that TickStaleVerdicts turns into VerifyChunks requests, and it eventually clears them.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Terrain;

namespace LanriZo.Terrain
{
    /// <summary>
    /// 主机端地形同步的裁决 / 修复 / 实时改动部分：处理客户端的区块摘要上报并给出裁决，
    /// 对不一致的区块安排顶层补丁或整块回传，按全局序号投递实时方块改动并从有界历史补发，
    /// 对长期停在 Mismatch 的区块主动请客户端重新核对。
    /// </summary>
    public sealed partial class TerrainSyncHost
    {
        /// <summary>
        /// Turns one verdict into session state. Every branch first drops the pending report.
        /// NotReady only bumps a counter. Match records Verified, or ReVerified when the chunk was
        /// Failed before. Mismatch records Failed and picks a repair: leaves-marked chunks get a
        /// leaves-only job, and other chunks get top-layer patches until three have been spent,
        /// then a full resync job. The two client hashes are used only on the Mismatch path.
        /// </summary>
        private void ApplyVerdict(State state, ChunkKey key, DigestVerdict verdict, uint clientTopHeightHash = 0, uint clientTopBlockHash = 0)
        {
            PlayerSessionRecord session = state.Session;
            // Without a session nothing is recorded, not even the per-state counters.
            if (session == null)
            {
                return;
            }

            // The report is removed before the verdict is examined, so a NotReady verdict also
            // ends the pending entry; the client has to report again.
            session.Pending.Remove(key);
            if (verdict == DigestVerdict.NotReady)
            {
                state.NotReady++;
                return;
            }

            if (verdict == DigestVerdict.Match)
            {
                TryClearSettledPendingMarkLocked(session, key);
                // A match resets the top-layer patch budget, so a later mismatch starts again from
                // zero attempts.
                session.TopLayerFixAttempts.Remove(key);
                state.Match++;
                // For example, a prior stored value of Failed yields ReVerified. No prior value,
                // or Verified, yields Verified.
                bool reverifiedRefusal = session.Verdicts.TryGetValue(key, out byte priorVerdict) && priorVerdict == (byte)ChunkVerifyState.Failed;
                session.Verdicts[key] = reverifiedRefusal ? (byte)ChunkVerifyState.ReVerified : (byte)ChunkVerifyState.Verified;
                // Any match removes the stale watch. Only a Failed-to-match transition is counted
                // and logged, with the number of fresh digests the watch had asked for.
                if (session.StaleVerdicts.TryGetValue(key, out StaleVerdictWatch watch))
                {
                    session.StaleVerdicts.Remove(key);
                    if (reverifiedRefusal)
                    {
                        m_staleVerdictRefreshed++;
                        watch.LastLogMs = Environment.TickCount64;
                        NoteStaleVerdictTransition(state, session, key, "重新裁决通过（红 → 蓝 ReVerified）：客户端这次报的摘要与主机一致；为它要过 " + watch.Requests.ToString() + " 次新鲜摘要（原因：" + watch.LastReason + "）—— 累计重判 " + m_staleVerdictRefreshed.ToString() + " 块", false);
                    }
                }

                return;
            }

            state.Mismatch++;
            // Failed must be stored before the next call, because NoteVerdictNeedsRejudge
            // registers only chunks whose stored verdict is Failed.
            session.Verdicts[key] = (byte)ChunkVerifyState.Failed;
            NoteVerdictNeedsRejudge(session, key, "主机刚判 Mismatch（回传落地后需要一次新鲜摘要）");
            // Leaves-marked chunks never reach the full-resync path below; they always end in a
            // leaves-only job or a NotReady reply.
            if ((PendingKindLocked(session, key) & ChunkMutationKind.Leaves) != 0)
            {
                // 带树叶季相标记的块：不回灌整块，只按顶层比较的结果决定是否发顶层补丁。

                // 同块的 leaves-only 回传若已排队，合并掉。
                foreach (PendingResyncJob queued in state.PendingResync)
                {
                    // Only another leaves-only job for the same key absorbs this one; a queued
                    // full resync does not.
                    if (queued.Key.Equals(key) && queued.LeavesOnly)
                    {
                        m_resyncCoalesced++;
                        return;
                    }
                }

                byte[] leavesFix = null;
                // hostHeightHash and hostBlockHash come from the host side of the comparison and
                // are reused for the patch payload in the Different case.
                switch (CompareTopLayer(key, clientTopHeightHash, clientTopBlockHash, out uint hostHeightHash, out uint hostBlockHash))
                {
                    case TopLayerOutcome.ClientMustRecalc:
                        // 客户端报的还是重算之前的陈旧值：不据此改判，回 NotReady 让客户端重算后再报。
                        m_leavesRecalcDeferred++;
                        // The NotReady reply carries the host's change sequence for this chunk, or
                        // 0 when none is recorded, and no job is queued.
                        long deferUid = m_chunkChangeSequence.TryGetValue(key, out long deferStamp) ? deferStamp : 0;
                        SendVerdict(state, key, DigestVerdict.NotReady, 0, deferUid);
                        return;
                    case TopLayerOutcome.Different:
                        // 顶层确实不同：能拿到主机区块数组时附带一份顶层补丁，不回灌整块。
                        if (m_world is ITopLayerTerrainWorld topLayerWorld
                            && topLayerWorld.TryGetChunkArrays(key, out int[] hostValues, out int[] hostLights))
                        {
                            // leavesFix stays null when the world lacks the top-layer interface or
                            // the arrays are unavailable. The leaves-only job is still queued
                            // without a patch.
                            leavesFix = BuildTopLayerFixPayload(key, hostHeightHash, hostBlockHash, hostValues, hostLights);
                        }
                        break;
                    case TopLayerOutcome.Same:
                        // 顶层一致而摘要不一致 ⇒ 只是树叶带里的差异，不动客户端。
                        m_leavesTopLayerSkipped++;
                        break;
                }

                // Different and Same both enqueue a job. Only Different can attach
                // TopLayerFixAfter.
                m_leavesOnlyJobs++;
                state.PendingResync.Enqueue(new PendingResyncJob { Key = key, LeavesOnly = true, TopLayerFixAfter = leavesFix });
                return;
            }

            // 同一块若已经排着一次回传，就不再叠加第二次。
            foreach (PendingResyncJob queued in state.PendingResync)
            {
                if (queued.Key.Equals(key) && !queued.LeavesOnly)
                {
                    m_resyncCoalesced++;
                    return;
                }
            }

            // 先尝试顶层补丁；顶层补丁连续几次仍不一致时，才退回整块回传。
            ITopLayerTerrainWorld topLayerSource = m_world as ITopLayerTerrainWorld;
            // A key with no entry reads as 0 attempts.
            session.TopLayerFixAttempts.TryGetValue(key, out int topLayerRepairs);
            // Attempts are counted 0, 1, 2 on successive mismatches. The fourth mismatch sees 3,
            // drops the counter and queues a full resync instead of a fourth patch.
            if (topLayerRepairs >= 3)
            {
                // 顶层补丁修不动 ⇒ 清零计数并改走整块回传。
                session.TopLayerFixAttempts.Remove(key);
                m_topLayerFixAttemptExceeded++;
                NoteTopLayerFixAttemptExceeded(state, key, topLayerRepairs);
                state.PendingResync.Enqueue(new PendingResyncJob { Key = key });
                return;
            }

            // On success the attempt is counted and nothing is queued. The next report decides
            // whether the patch worked.
            if (TrySendTopLayerFix(state, key, clientTopHeightHash, clientTopBlockHash, out bool wasScheduled))
            {
                m_topLayerFixFromMismatch++;
                session.TopLayerFixAttempts[key] = topLayerRepairs + 1;
                return;
            }

            // The counter is dropped on any failed patch send, so the next mismatch restarts the
            // patch budget.
            session.TopLayerFixAttempts.Remove(key);
            // wasScheduled means the patch could not go out now but is pending. The client is told
            // NotReady with the current sequence instead of receiving a full resync.
            if (wasScheduled)
            {
                long currentUid = m_chunkChangeSequence.TryGetValue(key, out long currentStamp) ? currentStamp : 0;
                SendVerdict(state, key, DigestVerdict.NotReady, 0, currentUid);
                return;
            }

            state.PendingResync.Enqueue(new PendingResyncJob { Key = key });
        }

        /// <summary>
        /// Entry point for one client digest report. A report whose change sequence trails the
        /// host's is answered NotReady right away. A purpose-1 report is stored and handed to the
        /// host digest queue, and its verdict arrives later through ApplyVerdict. Any other purpose
        /// throws.
        /// </summary>
        private void ResolveReport(State state, ChunkKey key, uint clientHash, long nowMs, long clientChangeSequence = 0, uint clientTopHeightHash = 0, uint clientTopBlockHash = 0, uint purpose = 0)
        {
            PlayerSessionRecord session = state.Session;
            if (session == null)
            {
                return;
            }

            long hostChangeSequence = m_chunkChangeSequence.TryGetValue(key, out long hostStamp) ? hostStamp : 0L;
            // A 0 on either side means the sequence is unknown and skips this check. For example,
            // client 5 and host 7 yield NotReady carrying 7; client 7 and host 7 go on.
            if (clientChangeSequence > 0 && hostChangeSequence > 0 && clientChangeSequence < hostChangeSequence)
            {
                // 客户端的改动序号落后于主机：回 NotReady 并带上主机当前序号，客户端等追上后再报。
                state.NotReady++;
                SendVerdict(state, key, DigestVerdict.NotReady, 0, hostChangeSequence, purpose);
                // The report is still remembered, so the pending entry and its timing survive the
                // deferral.
                RememberReport(session, key, clientHash, nowMs, clientTopHeightHash, clientTopBlockHash, purpose, clientChangeSequence);
                return;
            }

            if (purpose == 1u)
            {
                RememberReport(session, key, clientHash, nowMs, clientTopHeightHash, clientTopBlockHash, purpose, clientChangeSequence);
                // QueueHostDigest runs here even when the key was already in DigestJobs, unlike in
                // ResolvePendingReports.
                session.DigestJobs.Add(key);
                QueueHostDigest(key);
                return;
            }

            throw new InvalidOperationException("Legacy full-digest report purpose 0 is no longer supported.");
        }

        /// <summary>
        /// A client hash of 0 is the "no local content" sentinel and always yields NotReady. Any
        /// other value is compared by ChunkLoadVerifier with the flag set to true.
        /// </summary>
        private static DigestVerdict CompareReport(uint clientHash, uint hostHash)
        {
            // 客户端摘要 0 = 本地没有这块内容，这次上报无从相比。
            if (clientHash != 0)
            {
                return ChunkLoadVerifier.Compare(clientHash, hostHash, true);
            }

            return DigestVerdict.NotReady;
        }

        /// <summary>
        /// Works through session.PendingScan under two per-tick budgets. It returns how many
        /// reports were forwarded to the host digest queue.
        /// </summary>
        private int ResolvePendingReports(State state, long nowMs)
        {
            PlayerSessionRecord session = state.Session;
            if (session == null || session.Pending.Count == 0)
            {
                return 0;
            }

            int scanned = 0;
            int queued = 0;
            // scanned counts only keys that still have a pending report, so dequeuing dead keys
            // uses no budget. queued counts purpose-1 reports forwarded to the digest queue.
            while (scanned < m_options.PendingReportsPerTick && queued < m_options.PendingResolvesPerTick && session.PendingScan.Count > 0)
            {
                ChunkKey key = session.PendingScan.Dequeue();
                if (!session.Pending.TryGetValue(key, out PendingReport report))
                {
                    continue; // 已过期/已裁决 ⇒ 队列里的这次入队作废
                }

                scanned++;
                // No host content yet. If an on-demand load cannot be requested, the report and
                // its requested verdict are dropped. Otherwise the stall is logged and the key
                // goes to the back of the scan queue.
                if (!m_world.HasContents(key))
                {
                    if (!RequestOnDemandLoad(session, key, nowMs))
                    {
                        session.Pending.Remove(key);
                        ClearRequestedVerdict(session, key);
                        continue;
                    }

                    ReportStalled(state, session, report, nowMs);
                    session.PendingScan.Enqueue(key);
                    continue;
                }

                if (report.Purpose == 1u)
                {
                    // The digest is queued only when the key was not already in DigestJobs. The
                    // report still counts toward queued either way.
                    if (session.DigestJobs.Add(key))
                    {
                        QueueHostDigest(key);
                    }

                    queued++;
                    continue;
                }

                // As in ResolveReport, only purpose 1 is handled. Any other stored purpose throws
                // out of the tick.
                throw new InvalidOperationException("Pending legacy full-digest report purpose 0 is no longer supported.");
            }

            return queued;
        }

        /// <summary>
        /// Rate-limited log. The first call always prints because the timestamp starts at 0.
        /// m_resyncEmptySkipped is printed as it stands and not changed here.
        /// </summary>
        private void NoteResyncEmptySkipped(State state, ChunkKey key)
        {
            long now = Environment.TickCount64;
            if (m_lastResyncEmptyLogMs != 0 && now - m_lastResyncEmptyLogMs < m_options.ClientChunkLogIntervalMs)
            {
                return;
            }

            m_lastResyncEmptyLogMs = now;
            ReportUnresolved?.Invoke("区块 " + key.ToString() + " 的 Mismatch 回传在编码时主机已没有内容（裁决后卸载 / 回退） → **不发零格快照**，已改回 NotReady（客户端按退避重问；不形成空回传循环）；clientId=" + state.Id.ToString() + "（" + DisplayName(state) + "）· 累计 " + m_resyncEmptySkipped.ToString() + " 次");
        }

        /// <summary>
        /// Same throttle pattern with its own timestamp, so this message and the other throttled
        /// logs do not suppress each other.
        /// </summary>
        private void NoteTopLayerFixAttemptExceeded(State state, ChunkKey key, int attempts)
        {
            long now = Environment.TickCount64;
            if (m_lastTopLayerAttemptLogMs != 0 && now - m_lastTopLayerAttemptLogMs < m_options.ClientChunkLogIntervalMs)
            {
                return;
            }

            m_lastTopLayerAttemptLogMs = now;
            ReportUnresolved?.Invoke("区块 " + key.ToString() + " 连续 " + attempts.ToString() + " 次顶层补丁后仍然不一致 → **改走整块回传**（顶层补丁修不动，通常意味着客户端在主机顶格之上有残留方块）；clientId=" + state.Id.ToString() + "（" + DisplayName(state) + "）· 累计 " + m_topLayerFixAttemptExceeded.ToString() + " 次");
        }

        /// <summary>
        /// windowCount is the number of fallbacks since the last printed line. For example, a
        /// counter of 12 with 9 logged before gives 3. Suppressed calls fold into the next window
        /// because m_lastLeavesZeroRunLogged moves only when a line is printed.
        /// </summary>
        private void NoteLeavesZeroRunFallback(State state, ChunkKey key)
        {
            long now = Environment.TickCount64;
            if (m_lastLeavesZeroRunLogMs != 0 && now - m_lastLeavesZeroRunLogMs < m_options.ClientChunkLogIntervalMs)
            {
                return;
            }

            m_lastLeavesZeroRunLogMs = now;
            long windowCount = m_leavesZeroRunFallback - m_lastLeavesZeroRunLogged;
            m_lastLeavesZeroRunLogged = m_leavesZeroRunFallback;
            ReportUnresolved?.Invoke("区块 " + key.ToString() + " 带树叶季相标记，但编码出 0 个树叶游程（该块已无落叶树树叶 / 落叶方块）→ **不发树叶段补丁**，改走整块回传；clientId=" + state.Id.ToString() + "（" + DisplayName(state) + "）· 本次窗口 " + windowCount.ToString() + " 次 / 累计 " + m_leavesZeroRunFallback.ToString() + " 次");
        }

        /// <summary>
        /// Logs a report that cannot be resolved because the host has no content for its chunk. The
        /// StalledLogged flag on the report gates repeats. The wait is shown in whole seconds, for
        /// example 4500 ms becomes 4s.
        /// </summary>
        private void ReportStalled(State state, PlayerSessionRecord session, PendingReport report, long nowMs)
        {
            if (report.StalledLogged)
            {
                return;
            }

            report.StalledLogged = true;
            // Falls back to fixed text when the on-demand tracker has nothing to describe for this
            // key.
            string status = m_onDemand.TryDescribe(report.Key, nowMs, out string detail) ? detail : "没有在册的按需加载";
            ReportUnresolved?.Invoke("主机一直拿不到区块 " + report.Key.ToString() + " 的内容，身份 " + PlayerSessionKeys.ShortIdentity(session.Identity) + "（稳定键 " + session.StableKey + " · clientId=" + state.Id.ToString() + "）的这条上报还没裁决（已等 " + ((nowMs - report.FirstSeenMs) / 1000).ToString() + "s · " + status + " · 该玩家端兴趣半径 " + session.Radius.ToString() + " 区块，**没有**放大任何角色的范围）—— 加载只由引擎按地形更新位置异步推进，本端已为这块单独请求加载并继续按退避重试，超时就明确放弃并摘掉这条待裁决，绝不假装匹配");
        }

        /// <summary>
        /// Connected and Backpressured both count as reachable. Any other channel state makes
        /// callers skip, requeue or defer.
        /// </summary>
        private bool CanStillReachPeer(State state)
        {
            ChannelState channelState = m_server.StateOf(state.Id);
            return channelState == ChannelState.Connected || channelState == ChannelState.Backpressured;
        }

        /// <summary>
        /// Wraps a single entry in a ChunkVerdict message. The verdict is cast to the protocol enum
        /// by value. The return value is the TrySend result, which the callers in this file ignore.
        /// </summary>
        private bool SendVerdict(State state, ChunkKey key, DigestVerdict verdict, uint hostHash, long hostChangeSequence = 0L, uint purpose = 0)
        {
            var verdictBody = new ChunkVerdict();
            verdictBody.Entries.Add(new ChunkVerdict.Types.Entry
            {
                Key = new Protocol.Terrain.ChunkKey { X = key.X, Z = key.Z },
                Verdict = (ChunkDigestVerdict)verdict,
                HostHash = hostHash,
                HostChangeSequence = hostChangeSequence,
                Purpose = purpose
            });

            return m_messages.TrySend(state.Id, MessageType.ChunkVerdict, verdictBody.ToByteArray());
        }

        // ---- 权威广播与客户端摘要回传 ---------------------------------------

        /// <summary>
        /// 主机对某区块的权威摘要。返回 0 代表「主机没有这块内容」或摘要没有值。
        /// </summary>
        public uint HostDigest(ChunkKey key)
        {
            // 没有内容 ⇒ 摘要 0（= 「本地没内容，跳过」哨兵）。
            if (!m_world.HasContents(key))
            {
                return 0;
            }

            // The interface check comes after the content check, so a chunk without content
            // returns 0 even when the world lacks IPackedTerrainWorld.
            if (m_world is not IPackedTerrainWorld packedWorld)
            {
                throw new InvalidOperationException("Host digest requires IPackedTerrainWorld; the world adapter does not implement it.");
            }

            var digest = new ChunkDigest();
            digest.ComputePacked(packedWorld.GetPackedCellSource(key));
            // A digest without a value maps to 0, the same value as "no content". CompareReport
            // treats a client 0 as NotReady rather than comparing it.
            return digest.HasValue ? digest.Value : 0;
        }

        // ---- 区块改动（BlocksManager.SetCellValueFast …）-------------------

        public long MalformedMessages => m_messages.Registry.MalformedMessages;

        /// <summary>
        /// Publishes one cell edit in three steps. Under m_gate it computes the sequence, records
        /// the change and plans targets. It sends outside the lock. Back under m_gate it records
        /// delivered and failed targets and marks the chunk changed. It returns how many sends
        /// succeeded.
        /// </summary>
        public int BroadcastCellChange(ChunkKey key, CellEdit edit)
        {
            long nowMs = Environment.TickCount64;
            long sequence;
            List<CellDelivery> plan;
            lock (m_gate)
            {
                // The sequence is one past m_changeSequence, taken before RecordChangeLocked runs.
                // For example, 41 gives 42.
                sequence = m_changeSequence + 1;
                RecordChangeLocked(key, edit, nowMs);
                plan = PlanCellChangeLocked(key, sequence);
            }

            int sent = 0;
            List<int> sendFailed = null;
            List<CellDelivery> delivered = null;
            for (int i = 0; i < plan.Count; i++)
            {
                CellDelivery target = plan[i];
                // The payload is encoded per target because each connection has its own PrevIndex
                // and Index pair.
                byte[] payload = EncodeCellChange(key, edit, sequence, target.PrevIndex, target.Index, false);
                // A failed target keeps its DeliveryIndex unchanged. The failure is handled in the
                // second locked section.
                if (!m_messages.TrySend(target.ClientId, MessageType.CellChange, payload))
                {
                    (sendFailed ?? (sendFailed = new List<int>())).Add(target.ClientId);
                    continue;
                }

                sent++;
                (delivered ?? (delivered = new List<CellDelivery>())).Add(target);
            }

            lock (m_gate)
            {
                if (delivered != null)
                {
                    for (int i = 0; i < delivered.Count; i++)
                    {
                        CellDelivery target = delivered[i];
                        // The client may have left between the two locks. Its state is then not
                        // updated, but the global counters below still count the delivery.
                        if (m_clients.TryGetValue(target.ClientId, out State state))
                        {
                            state.DeliveryIndex = target.Index;
                            state.LastDeliveredSequence = sequence;
                            state.CellChangesSent++;
                            NoteVerdictNeedsRejudge(state, key, "实时改动已送达（序号 " + sequence.ToString() + "）");
                        }

                        m_cellChanges++;
                        if (target.MemoryRecipient)
                        {
                            m_cellChangeMemoryRecipients++;
                        }
                        if (target.MemoryOnly)
                        {
                            m_cellChangeMemoryOnly++;
                        }
                        if (target.OutsideWindow)
                        {
                            m_cellChangeOutsideWindow++;
                        }
                    }
                }

                // 没发出去的连接记下「最早丢了哪一笔改动」，之后由历史补发按序补齐。
                if (sendFailed != null)
                {
                    for (int i = 0; i < sendFailed.Count; i++)
                    {
                        m_cellChangeSendFailures++;
                        // Only the first missed sequence is stored. A negative RepairFromSequence
                        // means no repair is pending, so a later failure does not move an earlier
                        // start.
                        if (m_clients.TryGetValue(sendFailed[i], out State state) && state.RepairFromSequence < 0)
                        {
                            state.RepairFromSequence = sequence;
                        }
                    }
                }

                // Runs whatever the send outcome, after the per-client bookkeeping.
                MarkChunkChanged(key, edit, sequence);

                // Throttled by CellChangeFailureLogIntervalMs, separate from the chunk-log
                // interval.
                if (sendFailed is not null && (m_lastCellChangeSendFailureLogMs == 0 || nowMs - m_lastCellChangeSendFailureLogMs >= m_options.CellChangeFailureLogIntervalMs))
                {
                    m_lastCellChangeSendFailureLogMs = nowMs;
                    PendingTrace?.Invoke("区块 " + key.ToString() + " 有改动 (" + edit.X.ToString() + "," + edit.Y.ToString() + "," + edit.Z.ToString() + ") → " + sendFailed.Count.ToString() + " 个投递目标 CellChange **没发出去**（发送队列满 = 显式背压 / 连接不可达）→ 这些连接先补齐历史里的改动再继续（新改动不抢先发，序号保持单调）；累计投递失败 " + m_cellChangeSendFailures.ToString() + " 次（本行限流 " + m_options.CellChangeFailureLogIntervalMs.ToString() + "ms）");
                }

                return sent;
            }
        }

        /// <summary>
        /// 决定这次改动送给谁：订阅这块的连接和把这块记在记忆里的在线玩家连接。
        /// 正在追帧或还欠着历史补发的连接不发这一笔，只记下补发起点，
        /// 由历史补发按序补齐，保持投递序号单调。
        /// </summary>
        private List<CellDelivery> PlanCellChangeLocked(ChunkKey key, long sequence)
        {
            // planned stops a connection from being listed twice across the two loops. deferred is
            // a set, so a connection deferred in both loops is counted once.
            var plan = new List<CellDelivery>();
            var planned = new HashSet<int>();
            var deferred = new HashSet<int>();

            if (m_subscribers.TryGetValue(key, out HashSet<int> subscribers))
            {
                foreach (int id in subscribers)
                {
                    // Unknown or unreachable subscribers are skipped without being deferred, so no
                    // repair start is recorded for them.
                    if (!m_clients.TryGetValue(id, out State state) || !CanStillReachPeer(state))
                    {
                        continue;
                    }

                    // CanDeliverNowLocked can set RepairFromSequence as a side effect, so calling
                    // it here starts the repair for that connection.
                    if (!CanDeliverNowLocked(state, sequence))
                    {
                        deferred.Add(state.Id);
                        continue;
                    }

                    // A subscriber counts as outside its window only when the window is valid and
                    // excludes the key. The memory loop below also treats an invalid window as
                    // outside.
                    bool outsideWindow = state.WindowValid && !state.Window.Contains(key);
                    // The target gets PrevIndex = DeliveryIndex and Index = DeliveryIndex + 1.
                    // DeliveryIndex itself advances only after a successful send.
                    plan.Add(new CellDelivery(id, state.DeliveryIndex, state.DeliveryIndex + 1, false, false, outsideWindow));
                    planned.Add(id);
                }
            }

            // 永久记忆收件人：某个玩家的**当前在线**连接把这块记在记忆里，但眼下没有
            // 订阅这块。已经作为订阅者收下的连接只标记为记忆收件人，不重复发送。
            foreach (KeyValuePair<int, State> entry in m_clients)
            {
                State state = entry.Value;
                if (state.Kind != ClientKind.Player)
                {
                    continue;
                }

                PlayerSessionRecord session = state.Session;
                // Only the session's current connection qualifies, so older connections of the
                // same player are skipped.
                if (session == null || session.CurrentClientId != state.Id || !session.MemoryChunks.Contains(key) || !CanStillReachPeer(state))
                {
                    continue;
                }

                if (!CanDeliverNowLocked(state, sequence))
                {
                    deferred.Add(state.Id);
                    continue;
                }

                bool outsideWindow = !state.WindowValid || !state.Window.Contains(key);
                // A connection already planned as a subscriber is upgraded in place, so it still
                // receives one message.
                if (planned.Contains(state.Id))
                {
                    for (int i = 0; i < plan.Count; i++)
                    {
                        if (plan[i].ClientId == state.Id)
                        {
                            plan[i] = plan[i].AsMemoryRecipient(outsideWindow);
                            break;
                        }
                    }
                }
                else
                {
                    // New entry for an online player that remembers the chunk but does not
                    // subscribe to it.
                    plan.Add(new CellDelivery(state.Id, state.DeliveryIndex, state.DeliveryIndex + 1, true, true, outsideWindow));
                    planned.Add(state.Id);
                }
            }

            m_cellChangeDeferrals += deferred.Count;
            return plan;
        }

        /// <summary>
        /// Live delivery is allowed only when the connection is neither catching up nor owed
        /// repairs. Otherwise the first blocked sequence becomes the repair start. For example, a
        /// catch-up with RepairFromSequence -1 and sequence 42 sets it to 42 and returns false.
        /// </summary>
        private bool CanDeliverNowLocked(State state, long sequence)
        {
            if (!m_catchUps.ContainsKey(state.Id) && state.RepairFromSequence < 0)
            {
                return true;
            }

            if (state.RepairFromSequence < 0)
            {
                state.RepairFromSequence = sequence;
            }

            return false;
        }

        /// <summary>
        /// 从改动历史里按序补发这条连接缺失的改动，每拍最多
        /// <c>CellChangeRepairPerTick</c> 笔；历史已裁掉缺口时改为请客户端全部重新核对。
        /// </summary>
        private int RepairCellChangesLocked(State state, long nowMs)
        {
            // Nothing is owed. Any non-negative RepairFromSequence marks a pending repair, but the
            // resend starts from LastDeliveredSequence + 1, not from this value.
            if (state.RepairFromSequence < 0)
            {
                return 0;
            }

            // While catching up, repair waits; live edits are deferred too.
            if (m_catchUps.ContainsKey(state.Id))
            {
                return 0;
            }

            if (!CanStillReachPeer(state))
            {
                return 0;
            }

            long firstRetained = FirstRetainedSequenceLocked();
            // For example, last delivered 10, host at 20 and oldest retained 15 means sequences 11
            // to 14 are gone. An empty journal while behind is treated the same way.
            if (state.LastDeliveredSequence < m_changeSequence && (m_changeJournal.Count == 0 || firstRetained > state.LastDeliveredSequence + 1))
            {
                // 有界历史已经裁掉了这条连接缺失的中间序号：放弃按序号补齐，
                // 改为请客户端重新核对全部内存区块，不一致的由主机回传。
                state.RepairFromSequence = -1;
                m_cellChangeRepairUnavailable++;
                if (!state.RepairUnavailableLogged)
                {
                    state.RepairUnavailableLogged = true;
                    CatchUpProblem?.Invoke("改动补发不可用（clientId=" + state.Id.ToString() + "）：这条连接最后送达序号=" + state.LastDeliveredSequence.ToString() + "，历史最旧=" + (m_changeJournal.Count == 0 ? "empty" : firstRetained.ToString()) + "，主机水位=" + m_changeSequence.ToString() + " → 缺口已被有界历史裁掉，本连接无法按序号补齐；这些块由强制核对（摘要不一致 → 主机回传整块）或下次重连整图/追帧纠正（绝不假装已同步）");
                    SendVerifyAllRequestLocked(state);
                }
                return 0;
            }

            // The budget is at least one per call, even when the option is 0 or negative.
            int sent = Math.Max(1, m_options.CellChangeRepairPerTick);
            int repaired = 0;
            foreach (ChangeJournalEntry change in m_changeJournal)
            {
                // Entries already delivered are skipped. Each sent entry moves
                // LastDeliveredSequence to its own sequence.
                if (change.Sequence <= state.LastDeliveredSequence)
                {
                    continue;
                }

                if (sent <= 0)
                {
                    break;
                }

                long prevIndex = state.DeliveryIndex;
                byte[] payload = EncodeCellChange(change.Key, change.Edit, change.Sequence, prevIndex, prevIndex + 1, false);
                // A refused send stops the pass with the marker still set, so the next tick
                // resumes from the same sequence.
                if (!m_messages.TrySend(state.Id, MessageType.CellChange, payload))
                {
                    m_cellChangeRepairDeferrals++;
                    break;
                }

                sent--;
                repaired++;
                state.DeliveryIndex = prevIndex + 1;
                state.LastDeliveredSequence = change.Sequence;
                state.RepairedChanges++;
                state.CellChangesSent++;
                m_cellChanges++;
                m_cellChangeRepairs++;
                NoteVerdictNeedsRejudge(state, change.Key, "按历史补发缺失改动（序号 " + change.Sequence.ToString() + "）");
            }

            // Repair ends only when the host watermark is reached. Live delivery then resumes
            // because CanDeliverNowLocked sees no marker.
            if (state.LastDeliveredSequence >= m_changeSequence)
            {
                state.RepairFromSequence = -1;
                CatchUpTrace?.Invoke("改动补发完成（clientId=" + state.Id.ToString() + "）：累计补发 " + state.RepairedChanges.ToString() + " 条，最后送达序号=" + state.LastDeliveredSequence.ToString() + "（与主机水位 " + m_changeSequence.ToString() + " 一致；本连接从此刻起恢复实时投递）");
            }

            return repaired;
        }

        private void SendVerifyAllRequestLocked(State state)
        {
            // The request is sent with no chunk entries. SendStaleVerdictRequests lists specific
            // keys instead.
            var verify = new VerifyChunks();
            if (!m_messages.TrySend(state.Id, MessageType.VerifyChunks, verify.ToByteArray()))
            {
                m_verifyRequestSendFailures++;
                CatchUpProblem?.Invoke("无法要求客户端重新核对内存区块（clientId=" + state.Id.ToString() + "）：请求没发出去（显式背压 / 连接不可达）→ 本连接仍处于\"缺口无法按序号补齐\"状态，下次重连由整图 / 追帧纠正（累计发送失败 " + m_verifyRequestSendFailures.ToString() + " 次）");
                return;
            }

            m_verifyRequestsSent++;
            CatchUpTrace?.Invoke("已要求客户端重新核对内存区块（clientId=" + state.Id.ToString() + "）：全部内存块；客户端上报后不一致的由主机回传整块（累计请求 " + m_verifyRequestsSent.ToString() + " 次）");
        }

        /// <summary>
        /// Forwards to the session overload. A null state is ignored.
        /// </summary>
        private void NoteVerdictNeedsRejudge(State state, ChunkKey key, string reason)
        {
            if (state == null)
            {
                return;
            }

            NoteVerdictNeedsRejudge(state.Session, key, reason);
        }

        /// <summary>
        /// 一个已经在册为 Mismatch（红）的区块需要一次全新摘要：登记进自愈监视表，
        /// 之后由 <see cref="TickStaleVerdicts"/> 主动请客户端重新核对；不直接清红。
        /// </summary>
        private void NoteVerdictNeedsRejudge(PlayerSessionRecord session, ChunkKey key, string reason)
        {
            if (session == null)
            {
                return;
            }

            // Only chunks stored as Failed are watched. Any other verdict, or none, is ignored.
            if (!session.Verdicts.TryGetValue(key, out byte verdict) || verdict != (byte)ChunkVerifyState.Failed)
            {
                return;
            }

            long now = Environment.TickCount64;
            // The next request is due at least 1 ms from now, however the retry option is set.
            long absoluteNextRequestMs = now + Math.Max(1, m_options.StaleVerdictRejudgeRetryMs);
            if (session.StaleVerdicts.TryGetValue(key, out StaleVerdictWatch watch))
            {
                // An existing watch only has its deadline pulled earlier, never pushed later. For
                // example, a due time of now+5000 with a new value of now+2000 becomes now+2000.
                // The reason is always replaced.
                if (watch.NextRequestMs > absoluteNextRequestMs)
                {
                    watch.NextRequestMs = absoluteNextRequestMs;
                }
                watch.LastReason = reason ?? string.Empty;
                return;
            }

            session.StaleVerdicts[key] = new StaleVerdictWatch
            {
                Key = key,
                FirstSeenMs = now,
                NextRequestMs = absoluteNextRequestMs,
                LastReason = reason ?? string.Empty
            };
            // A scan entry is added only when a new watch is created. TickStaleVerdicts skips scan
            // entries whose watch has since been removed.
            session.StaleVerdictScan.Enqueue(key);
        }

        /// <summary>
        /// Makes one pass over the scan entries present at the start and requeues live keys at the
        /// back. It drops watches whose chunk is no longer Failed and clears watches that stayed
        /// unanswered past StaleVerdictClearMs. It sends one batch of VerifyChunks for due keys.
        /// The return value counts cleared watches plus requested keys.
        /// </summary>
        private int TickStaleVerdicts(State state, long nowMs)
        {
            PlayerSessionRecord session = state.Session;
            if (session == null || session.StaleVerdictScan.Count == 0)
            {
                return 0;
            }

            int scanned = session.StaleVerdictScan.Count;
            int requested = 0;
            int batchLimit = Math.Max(1, m_options.StaleVerdictRequestsPerTick);
            // m_staleVerdictBatch is a shared buffer reused every tick, so its contents are valid
            // only until the next call.
            m_staleVerdictBatch.Clear();

            for (int i = 0; i < scanned && session.StaleVerdictScan.Count > 0; i++)
            {
                ChunkKey key = session.StaleVerdictScan.Dequeue();
                if (!session.StaleVerdicts.TryGetValue(key, out StaleVerdictWatch watch))
                {
                    continue;
                }

                // The verdict changed, so the watch is removed and the key is not requeued.
                if (!session.Verdicts.TryGetValue(key, out byte verdict) || verdict != (byte)ChunkVerifyState.Failed)
                {
                    session.StaleVerdicts.Remove(key);
                    continue;
                }

                if (!CanStillReachPeer(state))
                {
                    session.StaleVerdictScan.Enqueue(key);
                    continue;
                }

                // A queued resync of either kind postpones the request until the job is gone.
                if (HasQueuedResyncLocked(state, key))
                {
                    session.StaleVerdictScan.Enqueue(key);
                    continue;
                }

                // For example, with a clear time of 30000 and the last request at 10000, the watch
                // is cleared at now=40000. A watch that was never asked cannot be cleared here.
                if (watch.Requests >= 1 && watch.LastRequestMs != 0 && nowMs - watch.LastRequestMs >= Math.Max(1, m_options.StaleVerdictClearMs))
                {
                    ClearStaleVerdictLocked(state, session, watch, nowMs);
                    requested++;
                    continue;
                }

                // Once the request limit is reached, the key only waits for the clear timeout
                // above.
                if (watch.Requests >= Math.Max(1, m_options.StaleVerdictRejudgeMaxRequests))
                {
                    session.StaleVerdictScan.Enqueue(key);
                    continue;
                }

                if (nowMs < watch.NextRequestMs || batchLimit <= 0)
                {
                    session.StaleVerdictScan.Enqueue(key);
                    continue;
                }

                m_staleVerdictBatch.Add(key);
                batchLimit--;
                // Batched keys are also requeued, so the next pass sees their updated request
                // count and deadline.
                session.StaleVerdictScan.Enqueue(key);
            }

            if (m_staleVerdictBatch.Count > 0)
            {
                requested += SendStaleVerdictRequests(state, session, nowMs);
            }

            return requested;
        }

        /// <summary>
        /// Any queued job for the key counts, whether leaves-only or full.
        /// </summary>
        private static bool HasQueuedResyncLocked(State state, ChunkKey key)
        {
            foreach (PendingResyncJob queued in state.PendingResync)
            {
                if (queued.Key.Equals(key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends every batched key in one VerifyChunks message. It returns the number of keys
        /// requested, or 0 when the send fails.
        /// </summary>
        private int SendStaleVerdictRequests(State state, PlayerSessionRecord session, long nowMs)
        {
            var verify = new VerifyChunks();
            for (int i = 0; i < m_staleVerdictBatch.Count; i++)
            {
                ChunkKey key = m_staleVerdictBatch[i];
                verify.Chunks.Add(new Protocol.Terrain.ChunkKey { X = key.X, Z = key.Z });
            }

            // On failure each watch's Requests is lowered by one, not below zero. Its due time is
            // moved to at least now plus the retry delay.
            if (!m_messages.TrySend(state.Id, MessageType.VerifyChunks, verify.ToByteArray()))
            {
                m_staleVerdictRefreshDeferred++;
                // 没真发出去：把这一批延后重试，并退回一次请求计数。
                StaleVerdictWatch watch;
                long retryAtMs = nowMs + Math.Max(1, m_options.StaleVerdictRejudgeRetryMs);
                for (int i = 0; i < m_staleVerdictBatch.Count; i++)
                {
                    if (session.StaleVerdicts.TryGetValue(m_staleVerdictBatch[i], out watch))
                    {
                        if (watch.Requests > 0)
                        {
                            watch.Requests--;
                        }
                        if (watch.NextRequestMs < retryAtMs)
                        {
                            watch.NextRequestMs = retryAtMs;
                        }
                    }
                }
                // Only the first key of the batch is named, and the message is throttled.
                NoteStaleVerdictProblem(state, session, m_staleVerdictBatch[0], "请客户端重新核对这块的请求没发出去（显式背压 / 连接不可达）→ 下一拍再要，这块的红**暂不改判**（累计没发出去 " + m_staleVerdictRefreshDeferred.ToString() + " 次）");
                return 0;
            }

            int count = m_staleVerdictBatch.Count;
            m_staleVerdictRefreshRequested += count;
            for (int i = 0; i < m_staleVerdictBatch.Count; i++)
            {
                ChunkKey key = m_staleVerdictBatch[i];
                if (session.StaleVerdicts.TryGetValue(key, out StaleVerdictWatch watch))
                {
                    watch.Requests++;
                    watch.LastRequestMs = nowMs;
                    // After a successful request the next one is due one retry interval later.
                    watch.NextRequestMs = nowMs + Math.Max(1, m_options.StaleVerdictRejudgeRetryMs);
                    // Each watch has its own log throttle, separate from the shared timestamps
                    // used elsewhere.
                    if (watch.LastLogMs == 0 || nowMs - watch.LastLogMs >= Math.Max(1, m_options.StaleVerdictLogIntervalMs))
                    {
                        watch.LastLogMs = nowMs;
                        NoteStaleVerdictTransition(state, session, key, "这块仍停在 Mismatch（红），但主机已经把内容补给它了（原因：" + watch.LastReason + "）→ 主动请客户端重新核对这块（第 " + watch.Requests.ToString() + " 次；上限 " + Math.Max(1, m_options.StaleVerdictRejudgeMaxRequests).ToString() + " 次）", false);
                    }
                }
            }

            return count;
        }

        private void ClearStaleVerdictLocked(State state, PlayerSessionRecord session, StaleVerdictWatch watch, long nowMs)
        {
            session.StaleVerdicts.Remove(watch.Key);
            // `StaleVerdictScan` 里的条目不在这里摘；扫描时发现监视已不在册就自然跳过。
            // 只在这块仍停在 Mismatch 时才清掉裁决（回到未核对），不把它记成匹配。
            if (session.Verdicts.TryGetValue(watch.Key, out byte verdict) && verdict == (byte)ChunkVerifyState.Failed)
            {
                // The chunk goes back to having no verdict rather than Verified, and only if it is
                // still Failed.
                session.Verdicts.Remove(watch.Key);
            }

            m_staleVerdictCleared++;
            NoteStaleVerdictTransition(state, session, watch.Key, "陈旧的红已清除（s=3 → 0，不再画红框）：主机要过 " + watch.Requests.ToString() + " 次新鲜摘要、最后一次之后等了 " + ((nowMs - watch.LastRequestMs) / 1000).ToString() + "s（首次登记到现在 " + ((nowMs - watch.FirstSeenMs) / 1000).ToString() + "s）仍没有新裁决（原因：" + watch.LastReason + "；客户端可能已不持有这块 / 不再上报）——累计清除 " + m_staleVerdictCleared.ToString() + " 块", true);
        }

        private void NoteStaleVerdictTransition(State state, PlayerSessionRecord session, ChunkKey key, string reason, bool warning)
        {
            // Without a session only the connection id is shown. A null state shows -1.
            string person = session == null ? "clientId=" + (state == null ? -1 : state.Id).ToString() : "身份 " + PlayerSessionKeys.ShortIdentity(session.Identity) + "（稳定键 " + session.StableKey + " · clientId=" + (state == null ? -1 : state.Id).ToString() + "）";
            string message = "区块 " + key.ToString() + " 的裁决自愈：" + reason + "；" + person;
            // Warnings go to ReportUnresolved and everything else to PendingTrace.
            if (warning)
            {
                ReportUnresolved?.Invoke(message);
            }
            else
            {
                PendingTrace?.Invoke(message);
            }
        }

        /// <summary>
        /// Throttled like the other problem logs, with its own timestamp. It always logs as a
        /// warning.
        /// </summary>
        private void NoteStaleVerdictProblem(State state, PlayerSessionRecord session, ChunkKey key, string reason)
        {
            long now = Environment.TickCount64;
            if (m_lastStaleVerdictProblemLogMs != 0 && now - m_lastStaleVerdictProblemLogMs < m_options.ClientChunkLogIntervalMs)
            {
                return;
            }

            m_lastStaleVerdictProblemLogMs = now;
            NoteStaleVerdictTransition(state, session, key, reason, true);
        }

        public int SubscriberCount(ChunkKey key)
        {
            lock (m_gate)
            {
                // Unknown keys report 0.
                return m_subscribers.TryGetValue(key, out HashSet<int> set) ? set.Count : 0;
            }
        }

        public int ClientCount
        {
            get
            {
                lock (m_gate)
                {
                    return m_clients.Count;
                }
            }
        }

        /// <summary>
        /// Returns the Player connection with the lowest id, or null when none exists. It reads
        /// m_clients without taking m_gate itself.
        /// </summary>
        private State FindWatchedPlayer()
        {
            State fallback = null;
            foreach (KeyValuePair<int, State> entry in m_clients)
            {
                if (entry.Value.Kind != ClientKind.Player)
                {
                    continue;
                }

                if (fallback == null || entry.Key < fallback.Id)
                {
                    fallback = entry.Value;
                }
            }

            return fallback;
        }
    }
}
