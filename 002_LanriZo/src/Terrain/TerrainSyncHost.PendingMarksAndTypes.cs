/*
 * Tracks, per chunk and per player identity, which changes each connected player still owes,
 * meaning the chunk changed while it was not in that player's memory. MarkChunkChanged,
 * MarkChunkMutation and NoteLeavesMutation add these marks. ClearPendingOnChunkLoaded, the
 * ClearPendingKind and ClearMutationClient helpers and RemovePendingClientEverywhere remove them,
 * and ClearPendingMarks wipes everything, including counters and the change journal. The public
 * readers and mutators take m_gate themselves, while the private helpers take no lock of their
 * own. Marks are keyed by the session's StableKey, not the client id. The file also holds position
 * broadcast helpers and the private per-client, journal, resync and catch-up record types.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using LanriZo;
using Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;

namespace LanriZo.Terrain
{
    public sealed partial class TerrainSyncHost
    {
        /// <summary>
        /// Reports the verify verdict for a chunk of the watched player only. The verdict counts
        /// only if that player's session still lists the chunk as reported loaded. A missing
        /// verdict is read as byte 0 and cast straight to the enum.
        /// </summary>
        public ChunkVerifyState VerifyStateOf(ChunkKey key)
        {
            lock (m_gate)
            {
                PlayerSessionRecord session = FindWatchedPlayer()?.Session;
                if (session == null) return ChunkVerifyState.None;
                if (!session.ReportedLoaded.Contains(key)) return ChunkVerifyState.None;
                // A loaded chunk with no stored verdict yields whatever enum member has value 0,
                // the same cast as a stored 0.
                if (!session.Verdicts.TryGetValue(key, out byte verdict)) verdict = 0;
                return (ChunkVerifyState)verdict;
            }
        }

        /// <summary>
        /// Same lookup as the overload above, but it scans every client for the first session whose
        /// StableKey matches ordinally and that reports the chunk loaded. Sessionless clients and
        /// sessions not reporting the chunk are skipped, not treated as a miss.
        /// </summary>
        public ChunkVerifyState VerifyStateOf(string stableKey, ChunkKey key)
        {
            // A null or empty key can never match a session, so the scan is skipped.
            if (string.IsNullOrEmpty(stableKey))
                return ChunkVerifyState.None;
            lock (m_gate)
            {
                foreach (KeyValuePair<int, State> outer in m_clients)
                {
                    PlayerSessionRecord session = outer.Value.Session;
                    if (session == null
                        || !string.Equals(session.StableKey, stableKey, StringComparison.Ordinal)
                        || !session.ReportedLoaded.Contains(key))
                        continue;
                    if (!session.Verdicts.TryGetValue(key, out byte verdict))
                        verdict = 0;
                    // The first match wins. If several clients share one stable key, the one met
                    // first in dictionary order decides the result.
                    return (ChunkVerifyState)verdict;
                }
                return ChunkVerifyState.None;
            }
        }

        public string WatchedStableKey
        {
            get
            {
                lock (m_gate)
                    return FindWatchedPlayer()?.Session?.StableKey ?? string.Empty;
            }
        }

        public int WatchedClientId
        {
            get
            {
                lock (m_gate)
                    return FindWatchedPlayer()?.Id ?? -1;
            }
        }

        public string WatchedClientName
        {
            get
            {
                lock (m_gate)
                {
                    State state = FindWatchedPlayer();
                    if (state == null) return string.Empty;
                    PlayerSessionRecord session = state.Session;
                    // The session's display name takes priority, and the connection-level Name is
                    // used only when the session is missing or its name is empty.
                    return session != null && !string.IsNullOrEmpty(session.DisplayName) ? session.DisplayName : state.Name;
                }
            }
        }

        /// <summary>当前还挂着这一块欠更新标记的身份数（一个身份只算一次）。</summary>
        public int PendingClientCount(ChunkKey key)
        {
            lock (m_gate)
                return m_pendingClients.TryGetValue(key, out Dictionary<string, long> identities) ? identities.Count : 0;
        }

        /// <summary>
        /// 清空欠更新标记、变更类别、身份会话记录、按需加载位置和改动历史 —— 重启入口（「房间重开」）用。
        /// 这些状态只在内存里，不落盘、不进世界目录。返回清掉欠更新标记的区块数。
        /// </summary>
        public int ClearPendingMarks()
        {
            lock (m_gate)
            {
                // Counts are captured before each Clear so the trace messages can report how much
                // was dropped.
                int cleared = m_pendingClients.Count;
                m_pendingClients.Clear();
                int kindCount = m_pendingKinds.Count;
                m_pendingKinds.Clear();
                int fileKindCount = m_chunkMutationKinds.Count;
                m_chunkMutationKinds.Clear();
                m_chunkMutationClients.Clear();
                if (kindCount > 0)
                    PendingTrace?.Invoke("会话结束：变更类别标记整体清空（清掉 " + kindCount + " 个区块的树叶季相标记；只在内存里，不落盘）");
                int sessions = m_sessions.Count;
                int degraded = m_degradedSessions.Count;
                int referencedChunks = 0;
                int onDemandRemoved = m_onDemand.Clear();
                m_sessions.Clear();
                m_degradedSessions.Clear();
                // Every client is detached from its session here, so after a reset each connected
                // client looks sessionless until it sets up a session again.
                foreach (KeyValuePair<int, State> outer in m_clients)
                {
                    // Adds up ReportedLoaded sizes only for the trace message. The detached
                    // sessions are not modified themselves.
                    if (outer.Value.Session is { } referenced)
                    {
                        referencedChunks += referenced.ReportedLoaded.Count;
                        outer.Value.Session = null;
                    }
                }
                PendingTrace?.Invoke("会话结束：欠更新计数整体清空（清掉 " + cleared + " 个区块的标记；分类标记清掉 " + fileKindCount + " 块；这些状态只在内存里，不落盘、不进 Project.xml / 世界目录）");
                SessionTrace?.Invoke("会话结束：身份会话记录整体清空（清掉 " + sessions + " 条身份记录 / " + degraded + " 条无身份退化记录；被引用的已上报区块共 " + referencedChunks + " 条 —— 这些状态只在内存里，下次加入从头开始）");
                if (onDemandRemoved > 0)
                    OnDemandTrace?.Invoke("会话结束：撤掉 " + onDemandRemoved + " 条按需单块加载的临时位置（客户端上报的边缘块；随会话一起回收，不跨房间保留）");
                int journalCleared = m_changeJournal.Count;
                int catchUpCleared = m_catchUps.Count;
                m_changeJournal.Clear();
                m_catchUps.Clear();
                // The change sequence restarts at 0. Any sequence a client still holds from before
                // the reset no longer refers to this journal.
                m_changeSequence = 0;
                m_chunkChangeSequence.Clear();
                m_changeJournalEvictions = 0;
                m_lastChangeJournalEvictionLogMs = 0;
                m_rejoinAccepted = m_rejoinRejected = m_catchUpRejected = m_catchUpRounds = 0;
                m_cellChangeMemoryRecipients = m_cellChangeMemoryOnly = 0;
                m_cellChangeOutsideWindow = m_cellChangeDeferrals = 0;
                m_cellChangeRepairs = m_cellChangeRepairDeferrals = m_cellChangeRepairUnavailable = 0;
                m_owedSnapshotsQueued = 0;
                m_owedSnapshotsSkippedNoContent = 0;
                m_verifyRequestsSent = 0;
                m_verifyRequestSendFailures = 0;
                m_staleVerdictRefreshRequested = 0;
                m_staleVerdictRefreshed = 0;
                m_staleVerdictCleared = 0;
                m_staleVerdictRefreshDeferred = 0;
                m_lastStaleVerdictProblemLogMs = 0;
                m_staleVerdictBatch.Clear();
                m_lastOwedSnapshotLogMs = 0;
                m_cellChangeSendFailures = 0;
                m_lastCellChangeSendFailureLogMs = 0;
                m_catchUpChangesSent = 0;
                m_catchUpSendDeferrals = 0;
                m_catchUpAckTimeouts = 0;
                m_lastCatchUpBarrierFailureLogMs = 0;
                CatchUpTrace?.Invoke("会话结束：改动历史清空（清掉 " + journalCleared + " 条改动 / " + catchUpCleared + " 个追帧任务；改动序号归零）—— 这些状态只在内存里，不落盘、不进世界目录");
                // The return value is the number of chunks that had pending marks, not the number
                // of identity marks. A chunk owed to three identities counts once.
                return cleared;
            }
        }

        /// <summary>
        /// Records that a chunk changed at the given sequence, once for each identity that lacks
        /// the chunk in memory, and drops stale marks of identities that now hold it. Only Player
        /// clients whose session is current on this very client id and still reachable take part.
        /// </summary>
        private void MarkChunkChanged(ChunkKey key, CellEdit edit, long sequence)
        {
            m_pendingClients.TryGetValue(key, out Dictionary<string, long> identities);
            // An empty leftover dictionary counts as new too. In that case the "newly marked"
            // trace is logged once, like a first mark.
            bool createdRecord = identities == null || identities.Count == 0;
            int markedNow = 0;
            int satisfiedPending = 0;
            foreach (KeyValuePair<int, State> outer in m_clients)
            {
                State state = outer.Value;
                if (state.Kind != ClientKind.Player) continue;
                PlayerSessionRecord session = state.Session;
                if (session == null || session.CurrentClientId != state.Id || !CanStillReachPeer(state))
                    continue;
                // A session that already holds the chunk in memory gets the change by other means,
                // so any older mark it still has is removed and counted as satisfied.
                if (session.MemoryChunks.Contains(key))
                {
                    if (identities != null && identities.Remove(session.StableKey))
                        satisfiedPending++;
                    continue;
                }
                if (identities == null)
                {
                    identities = new Dictionary<string, long>(StringComparer.Ordinal);
                    m_pendingClients[key] = identities;
                }
                // An existing mark is kept unchanged, so the stored sequence is the earliest
                // change the identity missed. Example: a mark at sequence 5 followed by a change
                // at 9 keeps 5, and the owed range then starts at 5.
                if (!identities.ContainsKey(session.StableKey))
                {
                    identities[session.StableKey] = sequence;
                    markedNow++;
                }
            }
            // Empty per-chunk dictionaries are never left behind, so PendingClientCount returning
            // 0 and a missing key mean the same thing.
            if (identities != null && identities.Count == 0)
            {
                m_pendingClients.Remove(key);
                identities = null;
            }
            if (satisfiedPending > 0)
                PendingTrace?.Invoke("区块 " + key + " 有改动 (" + edit.X + "," + edit.Y + "," + edit.Z + ") → 该块已在 " + satisfiedPending
                    + " 个在线身份的内存集合里 → 移除它们残留的欠更新标记（该区块还剩 "
                    + (identities == null ? 0 : identities.Count) + " 个身份当前内存里没有这一块）");
            if (identities == null)
                return;
            // After the first mark on a chunk, later changes add identities silently. Only the
            // creation of the record is traced.
            if (!createdRecord)
                return;
            PendingTrace?.Invoke("区块 " + key + " 有改动 (" + edit.X + "," + edit.Y + "," + edit.Z + ") → 记为 "
                + identities.Count + " 个在线身份当前内存里没有这一块（本次新加 " + markedNow + " 个）");
        }

        /// <summary>
        /// Takes the identity's mark off a chunk it has just loaded and hands back the sequence it
        /// was owed from. It returns false with owedSequence 0 when no mark exists.
        /// </summary>
        private bool ClearPendingOnChunkLoaded(PlayerSessionRecord session, ChunkKey key, out long owedSequence)
        {
            owedSequence = 0;
            if (session == null)
                return false;
            if (!m_pendingClients.TryGetValue(key, out Dictionary<string, long> identities))
                return false;
            if (!identities.TryGetValue(session.StableKey, out owedSequence))
                return false;
            identities.Remove(session.StableKey);
            // The chunk entry is removed with its last identity, which keeps the
            // no-empty-dictionaries rule that MarkChunkChanged also follows.
            if (identities.Count == 0)
                m_pendingClients.Remove(key);
            return true;
        }

        /// <summary>
        /// 内存集合里已有这一块、且没有未完成的请求时，撤销它残留的欠更新标记。
        /// 这是终态撤销，不是"已送达"证明。
        /// </summary>
        private bool TryClearSettledPendingMarkLocked(PlayerSessionRecord session, ChunkKey key)
        {
            if (session == null)
                return false;
            if (!session.MemoryChunks.Contains(key))
                return false;
            // An outstanding request for the chunk means its state may still change, so the mark
            // stays until that request finishes.
            if (session.Pending.ContainsKey(key))
                return false;
            return ClearPendingOnChunkLoaded(session, key, out _);
        }

        /// <summary>
        /// Drops every trace of one identity, first its kind marks and then its pending marks. The
        /// count it returns covers only the pending marks, not the kind marks.
        /// </summary>
        private int RemovePendingClientEverywhere(PlayerSessionRecord session, string why)
        {
            if (session == null)
                return 0;

            int leafKinds = RemovePendingKindEverywhereLocked(session);
            if (leafKinds > 0)
                PendingTrace?.Invoke("身份 " + PlayerSessionKeys.ShortIdentity(session.Identity) + "（稳定键 " + session.StableKey + "）" + why
                    + " → 从 " + leafKinds + " 个区块的变更类别标记里移除它（季节树叶季相补丁不再为它保留）");

            // The kind marks are already cleaned above, so returning early here skips only the
            // pending-mark scan.
            if (m_pendingClients.Count == 0)
                return 0;
            int removedMarks = 0;
            List<ChunkKey> emptyChunks = null;
            foreach (KeyValuePair<ChunkKey, Dictionary<string, long>> item in m_pendingClients)
            {
                if (item.Value.Remove(session.StableKey))
                {
                    removedMarks++;
                    if (item.Value.Count == 0)
                        (emptyChunks ?? (emptyChunks = new List<ChunkKey>())).Add(item.Key);
                }
            }
            if (emptyChunks != null)
                for (int i = 0; i < emptyChunks.Count; i++)
                    m_pendingClients.Remove(emptyChunks[i]);
            if (removedMarks > 0)
                PendingTrace?.Invoke("身份 " + PlayerSessionKeys.ShortIdentity(session.Identity) + "（稳定键 "
                    + session.StableKey + "）" + why + " → 从 " + removedMarks
                    + " 个区块的欠更新计数里移除它的标记（这些区块不再把它算作\"当前内存里没有这一块\"）");
            return removedMarks;
        }

        /// <summary>
        /// Records a leaves-only change at world coordinates for every reachable current player
        /// session that lacks the chunk in memory. A leaves change is marked only in
        /// m_pendingKinds, never in m_pendingClients or the change journal.
        /// </summary>
        public void NoteLeavesMutation(int worldX, int worldY, int worldZ)
        {
            // Heights outside 0 to 255 are dropped without counting them in m_leavesMarked.
            if (worldY < 0 || worldY > 255)
                return;
            // The chunk is 16 cells wide. An arithmetic shift floors negatives, so world x -1 maps
            // to chunk -1, not 0.
            ChunkKey key = new ChunkKey(worldX >> 4, worldZ >> 4);
            lock (m_gate)
            {
                m_leavesMarked++;
                bool unroutable = true;
                foreach (KeyValuePair<int, State> outer in m_clients)
                {
                    State state = outer.Value;
                    if (state.Kind != ClientKind.Player) continue;
                    PlayerSessionRecord session = state.Session;
                    if (session == null || session.CurrentClientId != state.Id || !CanStillReachPeer(state)
                        || session.MemoryChunks.Contains(key))
                        continue;
                    unroutable = false;
                    MarkPendingKindLocked(key, session.StableKey, ChunkMutationKind.Leaves);
                }
                // Counts leaves changes that no player could be marked for, for example when every
                // player already holds the chunk or no player is connected.
                if (unroutable)
                    m_leavesMarkedUnroutable++;
            }
        }

        /// <summary>
        /// Merges the new kind into the identity's existing kind for the chunk through
        /// AggregateMutationKind, so marks build up and Content absorbs Leaves. None is ignored and
        /// creates no entry.
        /// </summary>
        private void MarkPendingKindLocked(ChunkKey key, string stableKey, ChunkMutationKind kind)
        {
            if (kind == ChunkMutationKind.None)
                return;
            if (!m_pendingKinds.TryGetValue(key, out Dictionary<string, ChunkMutationKind> kinds))
            {
                kinds = new Dictionary<string, ChunkMutationKind>(StringComparer.Ordinal);
                m_pendingKinds[key] = kinds;
            }
            kinds.TryGetValue(stableKey, out ChunkMutationKind previous);
            kinds[stableKey] = AggregateMutationKind(previous, kind);
        }
        /// <summary>
        /// Reports only the Leaves bit of the stored pending kind, whatever other bits are set.
        /// </summary>
        private ChunkMutationKind PendingKindLocked(PlayerSessionRecord session, ChunkKey key)
        {
            if (session == null)
                return ChunkMutationKind.None;
            if (!m_pendingKinds.TryGetValue(key, out Dictionary<string, ChunkMutationKind> kinds))
                return ChunkMutationKind.None;
            if (!kinds.TryGetValue(session.StableKey, out ChunkMutationKind raw))
                return ChunkMutationKind.None;
            return raw & ChunkMutationKind.Leaves;
        }

        /// <summary>
        /// The kind returned is aggregated across all identities for the chunk, not per identity.
        /// The session only has to be listed in the chunk's mutation client set to see it.
        /// </summary>
        private ChunkMutationKind PendingMutationKindLocked(
            PlayerSessionRecord session,
            ChunkKey key)
        {
            if (session == null
                || !m_chunkMutationClients.TryGetValue(key, out HashSet<string> clients)
                || !clients.Contains(session.StableKey))
                return ChunkMutationKind.None;
            return m_chunkMutationKinds.TryGetValue(key, out ChunkMutationKind kind)
                ? kind : ChunkMutationKind.None;
        }

        /// <summary>
        /// Updates a verdict byte. A stored 3 becomes 4, a stored 4 stays 4, and anything else,
        /// including a missing entry (read as 0), becomes 2.
        /// </summary>
        private static void MarkTopLayerVerifiedLocked(
            PlayerSessionRecord session,
            ChunkKey key)
        {
            if (session.Verdicts.TryGetValue(key, out byte state) && state == 3)
                session.Verdicts[key] = 4;
            else if (state != 4)
                session.Verdicts[key] = 2;
        }

        /// <summary>
        /// Removes one identity from a chunk's mutation recipients. The aggregated kind is dropped
        /// only once no recipient is left, so both maps always hold the same chunk keys.
        /// </summary>
        private void ClearMutationClientLocked(PlayerSessionRecord session, ChunkKey key)
        {
            if (session == null || !m_chunkMutationClients.TryGetValue(
                    key, out HashSet<string> clients))
                return;
            clients.Remove(session.StableKey);
            if (clients.Count == 0)
            {
                m_chunkMutationClients.Remove(key);
                m_chunkMutationKinds.Remove(key);
            }
        }

        /// <summary>
        /// Merges a mutation kind into the chunk's aggregated kind, then enrolls every reachable
        /// current player session that lacks the chunk in memory or still has a top-layer sync
        /// pending for it.
        /// </summary>
        public void MarkChunkMutation(ChunkKey key, ChunkMutationKind kind)
        {
            if (kind == ChunkMutationKind.None) return;
            lock (m_gate)
            {
                m_chunkMutationKinds.TryGetValue(key, out ChunkMutationKind previous);
                m_chunkMutationKinds[key] = AggregateMutationKind(previous, kind);
                foreach (KeyValuePair<int, State> outer in m_clients)
                {
                    State state = outer.Value;
                    PlayerSessionRecord session = state.Session;
                    if (state.Kind != ClientKind.Player || session == null
                        || session.CurrentClientId != state.Id || !CanStillReachPeer(state)
                        || (session.MemoryChunks.Contains(key)
                            && !session.TopLayerSyncPending.Contains(key)))
                        continue;
                    if (!m_chunkMutationClients.TryGetValue(
                            key, out HashSet<string> identities))
                    {
                        identities = new HashSet<string>(StringComparer.Ordinal);
                        m_chunkMutationClients[key] = identities;
                    }
                    identities.Add(session.StableKey);
                }
                // If nobody ended up enrolled, the aggregated kind is thrown away as well, so a
                // kind never stays stored without recipients.
                if (!m_chunkMutationClients.TryGetValue(
                        key, out HashSet<string> resolved) || resolved.Count == 0)
                {
                    m_chunkMutationKinds.Remove(key);
                    m_chunkMutationClients.Remove(key);
                }
            }
        }

        private void MarkChunkPendingKindLocked(ChunkKey key, string stableKey, ChunkMutationKind kind)
        {
            MarkPendingKindLocked(key, stableKey, kind);
        }

        /// <summary>
        /// True when any bit of the requested kind is set. Asking for a combined kind matches if
        /// only one of its bits is present.
        /// </summary>
        private bool HasPendingKindLocked(ChunkKey key, string stableKey, ChunkMutationKind kind)
        {
            if (!m_pendingKinds.TryGetValue(key, out Dictionary<string, ChunkMutationKind> kinds))
                return false;
            if (!kinds.TryGetValue(stableKey, out ChunkMutationKind raw))
                return false;
            return (raw & kind) != 0;
        }

        /// <summary>
        /// Merges two kinds bit by bit and keeps terrain bits (everything except Leaves and
        /// Content) untouched. Example: previous Leaves with next Content gives Content alone,
        /// while previous Leaves with next Leaves stays Leaves.
        /// </summary>
        private static ChunkMutationKind AggregateMutationKind(
            ChunkMutationKind previous,
            ChunkMutationKind next)
        {
            int merged = (int)previous | (int)next;
            // Leaves is discarded anywhere Content is present.
            ChunkMutationKind terrain = (ChunkMutationKind)(merged
                & ~(int)(ChunkMutationKind.Leaves
                    | ChunkMutationKind.Content));
            ChunkMutationKind content = (ChunkMutationKind)(merged
                & (int)(ChunkMutationKind.Leaves
                    | ChunkMutationKind.Content));
            if ((content & ChunkMutationKind.Content) != 0)
                content &= ~ChunkMutationKind.Leaves;
            return content | terrain;
        }

        /// <summary>
        /// Removes only the given bits from the identity's pending kind. The identity entry goes
        /// once no bits remain, and the chunk entry goes once no identity remains.
        /// </summary>
        private void ClearPendingKindLocked(PlayerSessionRecord session, ChunkKey key, ChunkMutationKind kind)
        {
            if (session == null)
                return;
            if (!m_pendingKinds.TryGetValue(key, out Dictionary<string, ChunkMutationKind> kinds))
                return;
            if (!kinds.TryGetValue(session.StableKey, out ChunkMutationKind raw))
                return;
            ChunkMutationKind next = (ChunkMutationKind)((int)raw & ~(int)kind);
            if (next == ChunkMutationKind.None)
                kinds.Remove(session.StableKey);
            else
                kinds[session.StableKey] = next;
            if (kinds.Count == 0)
                m_pendingKinds.Remove(key);
        }

        /// <summary>
        /// Counts identity-and-chunk pairs, so one identity marked on three chunks adds 3.
        /// </summary>
        private int CountPendingKindMarksLocked()
        {
            int result = 0;
            foreach (KeyValuePair<ChunkKey, Dictionary<string, ChunkMutationKind>> item in m_pendingKinds)
                result += item.Value.Count;
            return result;
        }

        /// <summary>
        /// Cleans one identity out of both the mutation-recipient sets and the pending-kind marks.
        /// Only the pending-kind removals are counted in the result.
        /// </summary>
        private int RemovePendingKindEverywhereLocked(PlayerSessionRecord session)
        {
            if (session == null)
                return 0;
            // Removing from a set inside the map is allowed while enumerating, but removing map
            // entries is not. That is why the empty sets are gathered in a second pass and deleted
            // afterwards.
            foreach (KeyValuePair<ChunkKey, HashSet<string>> item
                     in m_chunkMutationClients)
                item.Value.Remove(session.StableKey);
            List<ChunkKey> emptyChunks = null;
            foreach (KeyValuePair<ChunkKey, HashSet<string>> item
                     in m_chunkMutationClients)
            {
                if (item.Value.Count != 0)
                    continue;
                (emptyChunks ?? (emptyChunks = new List<ChunkKey>())).Add(item.Key);
            }
            if (emptyChunks != null)
            {
                for (int i = 0; i < emptyChunks.Count; i++)
                {
                    m_chunkMutationClients.Remove(emptyChunks[i]);
                    // The aggregated kind is dropped together with its empty recipient set,
                    // keeping both maps on the same keys.
                    m_chunkMutationKinds.Remove(emptyChunks[i]);
                }
            }
            if (m_pendingKinds.Count == 0)
                return 0;
            int removed = 0;
            List<ChunkKey> emptyKindChunks = null;
            foreach (KeyValuePair<ChunkKey, Dictionary<string, ChunkMutationKind>> item in m_pendingKinds)
            {
                if (item.Value.Remove(session.StableKey))
                {
                    removed++;
                    if (item.Value.Count == 0)
                        (emptyKindChunks ?? (emptyKindChunks = new List<ChunkKey>())).Add(item.Key);
                }
            }
            if (emptyKindChunks != null)
                for (int i = 0; i < emptyKindChunks.Count; i++)
                    m_pendingKinds.Remove(emptyKindChunks[i]);
            return removed;
        }

        private static string DisplayName(State state)
        {
            // A client with no name is shown as "client#" followed by its id.
            return string.IsNullOrEmpty(state.Name) ? "client#" + state.Id : state.Name;
        }

        /// <summary>
        /// 向所有已握手的玩家客户端广播一条 PlayerPositions。
        /// payload 是调用方序列化好的 PlayerPositions 内容，主机只负责投递。
        /// 返回成功投递条数（不算投递失败 / 队列满的）。
        /// </summary>
        public int BroadcastPlayerPositions(byte[] payload)
        {
            // A null or empty payload sends nothing and returns 0.
            if (payload == null || payload.Length == 0) return 0;
            List<int> targets = new List<int>();
            lock (m_gate)
            {
                foreach (KeyValuePair<int, State> entry in m_clients)
                {
                    if (entry.Value.Kind != ClientKind.Player) continue;
                    // Clients the pause filter flags are skipped. With no filter set, every Player
                    // client is a target.
                    if (WorldDownloadPauseFilter?.Invoke(entry.Key) ?? false) continue;
                    targets.Add(entry.Key);
                }
            }
            int sent = 0;
            // Sending happens after the lock is released, so network sends never block other
            // threads on m_gate. The same payload array goes to every target.
            for (int i = 0; i < targets.Count; i++)
            {
                if (m_messages.TrySend(targets[i], MessageType.PlayerPositions, payload))
                    sent++;
            }
            return sent;
        }

        /// <summary>
        /// 列出当前能收玩家同步包的玩家 clientId（升序）。
        /// </summary>
        public int[] GetPlayerClientIds()
        {
            List<int> ids = new List<int>();
            lock (m_gate)
            {
                foreach (KeyValuePair<int, State> entry in m_clients)
                {
                    // The same Player and pause-filter rules as the broadcast apply, so this list
                    // matches the broadcast's recipients at the moment it is taken.
                    if (entry.Value.Kind != ClientKind.Player) continue;
                    if (WorldDownloadPauseFilter?.Invoke(entry.Key) ?? false) continue;
                    ids.Add(entry.Key);
                }
            }
            ids.Sort();
            return ids.ToArray();
        }

        /// <summary>
        /// 只把 PlayerPositions 发给一位指定玩家。
        /// </summary>
        public bool SendPlayerPositionsTo(int clientId, byte[] payload)
        {
            if (payload == null || payload.Length == 0) return false;
            lock (m_gate)
            {
                if (!m_clients.TryGetValue(clientId, out State state) || state.Kind != ClientKind.Player)
                    return false;
            }
            // The send runs outside the lock, after the check. A failed send is reported through
            // the return value.
            return m_messages.TrySend(clientId, MessageType.PlayerPositions, payload);
        }

        /// <summary>
        /// Per-connection record held in m_clients under its id. Session links it to the
        /// identity-keyed session, which may be null for a client that has none.
        /// </summary>
        private sealed class State
        {
            public int Id;
            public ClientKind Kind;
            public ChunkKey Center;
            public int Radius;
            public bool WindowValid;
            public PlayerSessionRecord Session;
            public bool SessionlessReportLogged;
            public bool SessionlessClientChunksLogged;
            public bool PendingMarksCleared;
            public long LastHeardMs;
            public long InboundFrames;
            public string LostReason;
            public bool Rejoin;
            public long HelloLastApplied;
            public bool JoinApproved;
            public bool ApprovalPending;
            public bool ApprovalHeld;
            public Hello PendingHello;
            public long ApprovalDeadlineMs;
            public bool ProfileRequired;
            public long Match;
            public long Mismatch;
            public long NotReady;
            public long ResyncPartsSent;
            public long CellChangesSent;
            public long DeliveryIndex;
            public long LastDeliveredSequence;
            public long RepairedChanges;
            public bool RepairUnavailableLogged;
            public string Name = string.Empty;
            public string Identity = string.Empty;
            /// <summary>
            /// Chunk keys in the client's current window. Center, Radius and WindowValid are kept
            /// alongside it.
            /// </summary>
            public readonly HashSet<ChunkKey> Window = new HashSet<ChunkKey>();
            public readonly Dictionary<ChunkKey, int> PendingParts = new Dictionary<ChunkKey, int>();
            /// <summary>
            /// Queued resync jobs for this client. Each job walks its own Parts list with its own
            /// Index.
            /// </summary>
            public readonly Queue<PendingResyncJob> PendingResync = new Queue<PendingResyncJob>();
            public string ClientSessionId = string.Empty;
            public readonly List<RecordHashRef> KnownRecords = new List<RecordHashRef>();
            public string RejoinReason = string.Empty;
            public string ProfileRequiredReason = string.Empty;
            /// <summary>
            /// Both sequence fields start at -1 rather than 0.
            /// </summary>
            public long CatchUpTarget = -1;
            public long RepairFromSequence = -1;
        }

        /// <summary>
        /// One change journal record: the sequence it was assigned, the chunk and cell edit it
        /// carries, and when it was created in milliseconds.
        /// </summary>
        private sealed class ChangeJournalEntry
        {
            public long Sequence;
            public ChunkKey Key;
            public CellEdit Edit;
            public long CreatedMs;
        }

        /// <summary>
        /// One chunk's queued resync. Index is the position of the next part in Parts to send, and
        /// EncodeSequence starts at -1.
        /// </summary>
        private sealed class PendingResyncJob
        {
            public ChunkKey Key;
            public List<byte[]> Parts;
            public int Index;
            public bool LeavesOnly;
            public byte[] TopLayerFixAfter;
            public bool AfterTopLayerConfirmation;
            public uint DigestPurpose;
            public bool RequireTopLayerConfirmation;
            public long EncodeSequence = -1;
        }

        /// <summary>
        /// Read-only bundle of a session and chunk with a revision and generation, captured
        /// together so the four values travel as one unit.
        /// </summary>
        private readonly struct HostDigestWork
        {
            public HostDigestWork(PlayerSessionRecord session, ChunkKey key,
                int revision, int generation)
            {
                this.Session = session;
                this.Key = key;
                this.Revision = revision;
                this.Generation = generation;
            }

            public PlayerSessionRecord Session { get; }

            public ChunkKey Key { get; }

            public int Revision { get; }

            public int Generation { get; }
        }

        /// <summary>
        /// Catch-up state for one client, holding its requested and head sequences, the first
        /// retained journal sequence, a cursor into Entries and the barrier send times.
        /// </summary>
        private sealed class CatchUpJob
        {
            public int ClientId;
            public long RequestedSequence;
            public long HeadSequence;
            public long FirstRetainedSequence;
            public int Index;
            public bool BarrierSent;
            public long StartedMs;
            public long BarrierSentMs;
            public int BatchCount;
            public List<ChangeJournalEntry> Entries = new List<ChangeJournalEntry>();
        }

        /// <summary>
        /// Read-only description of one cell-change delivery to one client. It carries the previous
        /// and new delivery index and flags for memory-recipient, memory-only and outside-window
        /// cases.
        /// </summary>
        private readonly struct CellDelivery
        {
            public CellDelivery(int clientId, long prevIndex, long index,
                bool memoryRecipient, bool memoryOnly, bool outsideWindow)
            {
                ClientId = clientId;
                PrevIndex = prevIndex;
                Index = index;
                MemoryRecipient = memoryRecipient;
                MemoryOnly = memoryOnly;
                OutsideWindow = outsideWindow;
            }

            public int ClientId { get; }

            public long PrevIndex { get; }

            public long Index { get; }

            public bool MemoryRecipient { get; }

            public bool MemoryOnly { get; }

            public bool OutsideWindow { get; }

            /// <summary>
            /// Returns a copy with MemoryRecipient forced on and MemoryOnly forced off. The client
            /// id and both indexes are kept, and the outside-window flag is taken from the
            /// argument.
            /// </summary>
            public CellDelivery AsMemoryRecipient(bool outsideWindow)
            {
                return new CellDelivery(ClientId, PrevIndex, Index, true, false, outsideWindow);
            }
        }

        /// <summary>
        /// The four outcomes a top-layer comparison can report.
        /// </summary>
        private enum TopLayerOutcome
        {
            Same,
            Different,
            ClientMustRecalc,
            Unavailable,
        }
    }
}
