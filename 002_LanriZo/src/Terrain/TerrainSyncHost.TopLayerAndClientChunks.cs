/*
 * Decides, chunk by chunk, how the host answers a client's top-layer digest, and tracks which
 * chunks each client holds in memory. HandleTopLayerDigestEntry compares the client's reported
 * top-layer hashes and change sequence with hashes the host computes from its own chunk arrays.
 * Depending on the entry's confirmation purpose and the session's pending sets, it then confirms,
 * sends a TopLayerFix, queues a job on the connection's PendingResync queue, or answers NotReady;
 * other kinds of entry go through HandleTopLayerInitial. HandleClientChunks checks ClientChunks
 * messages and applies them either as deltas or as multi-part full sets, and a full set replaces
 * the session's MemoryChunks once every part has arrived. Both paths clear settled pending marks
 * for chunks the client now holds, and both throttle their logs to one per
 * ClientChunkLogIntervalMs.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Terrain;

namespace LanriZo.Terrain
{
    public sealed partial class TerrainSyncHost
    {
        /// <summary>
        /// Processes one chunk from a top-layer digest report. The chunk is first recorded as
        /// reported, and its verdict is raised to 1 if it is absent or 0. Stale or unavailable data
        /// then short-circuits to NotReady. Confirmation entries are routed by ConfirmationPurpose,
        /// and every other kind goes to HandleTopLayerInitial.
        /// </summary>
        private void HandleTopLayerDigestEntry(State state, PlayerSessionRecord session, TopLayerDigestReport.Types.Entry entry)
        {
            var key = new ChunkKey(entry.Key.X, entry.Key.Z);
            session.TopLayerSyncClients.Add(key);
            session.ReportedLoaded.Add(key);
            // Only an absent or zero verdict is raised to 1; a chunk that already has a higher
            // verdict keeps it.
            if (!session.Verdicts.TryGetValue(key, out byte prev) || prev == 0)
            {
                session.Verdicts[key] = 1;
            }
            // A chunk the host has never changed counts as sequence 0, so the staleness test below
            // cannot fire for it.
            long hostSeq = m_chunkChangeSequence.TryGetValue(key, out long seq) ? seq : 0L;
            // A client sequence of 0 skips the comparison. Otherwise a host sequence ahead of the
            // client's, e.g. host 12 against client 9, means the client's hashes describe an older
            // chunk and are not judged. The hash fields go out as 0 because none were computed.
            if (!entry.TopReady || (entry.ClientChangeSequence > 0L && hostSeq > entry.ClientChangeSequence))
            {
                SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, 0u, 0u, hostSeq, entry.ConfirmationPurpose);
                return;
            }

            // Fails when the host has no contents or no top-layer arrays for the chunk, so there
            // is nothing to compare against.
            if (!TryGetHostTopHashes(key, out uint hostHeight, out uint hostBlock))
            {
                SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, 0u, 0u, hostSeq, entry.ConfirmationPurpose);
                return;
            }

            // Both the height hash and the block hash must agree; if either differs, it counts as
            // a mismatch.
            bool hostMatches = entry.TopHeightHash == hostHeight && entry.TopBlockHash == hostBlock;
            if (entry.Kind == TopLayerDigestKind.Confirmation)
            {
                // Purpose 1 is honoured only while the chunk sits in FootprintPendingConfirmation;
                // otherwise the entry falls through to the last branch.
                if (entry.ConfirmationPurpose == 1u && session.FootprintPendingConfirmation.Contains(key))
                {
                    if (!hostMatches || (entry.ClientChangeSequence > 0L && entry.ClientChangeSequence < hostSeq))
                    {
                        // A resync that is already queued is left to run. When a whole-chunk
                        // resync is queued here, no verdict is sent on this path; only a failed
                        // queue answers NotReady.
                        if (!HasQueuedResyncLocked(state, key) && !QueueWholeChunkResync(state, key, 1u, requireTopLayerConfirmation: true))
                        {
                            SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSeq, 1u);
                        }
                        return;
                    }

                    // On a match the chunk moves from pending to verified footprint, any awaited
                    // resync is dropped, and the top layer is marked verified before Confirmed is
                    // sent.
                    session.FootprintPendingConfirmation.Remove(key);
                    session.FootprintVerified.Add(key);
                    session.ResyncAwaitingConfirmation.Remove(key);
                    session.TopLayerSyncConfirmedClients.Add(key);
                    TryClearSettledPendingMarkLocked(session, key);
                    MarkTopLayerVerifiedLocked(session, key);
                    SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Confirmed, hostHeight, hostBlock, hostSeq, 1u);
                }
                else if (entry.ConfirmationPurpose == 4u && session.TopLayerSyncPending.Contains(key))
                {
                    // This branch checks only the change sequence, not the hashes. A client behind
                    // the host gets a leaves-only resync tagged purpose 4 and a Pending verdict.
                    if (entry.ClientChangeSequence > 0L && entry.ClientChangeSequence < hostSeq)
                    {
                        if (!HasQueuedResyncLocked(state, key) && !QueueResyncJob(state, key, leavesOnly: true, topLayerFixAfter: null, requireTopLayerConfirmation: true, digestPurpose: 4u))
                        {
                            SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSeq, 4u);
                            return;
                        }
                        session.ResyncAwaitingConfirmation.Add(key);
                        SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Pending, hostHeight, hostBlock, hostSeq, 4u);
                        return;
                    }

                    // Confirming clears the Leaves pending kind and the mutation-client record,
                    // along with the pending and awaited state.
                    session.TopLayerSyncPending.Remove(key);
                    session.ResyncAwaitingConfirmation.Remove(key);
                    ClearPendingKindLocked(session, key, ChunkMutationKind.Leaves);
                    ClearMutationClientLocked(session, key);
                    session.TopLayerSyncConfirmedClients.Add(key);
                    TryClearSettledPendingMarkLocked(session, key);
                    MarkTopLayerVerifiedLocked(session, key);
                    SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Confirmed, hostHeight, hostBlock, hostSeq, 4u);
                }
                else if (entry.ConfirmationPurpose == 5u && session.TopLayerSyncPending.Contains(key))
                {
                    if (!hostMatches)
                    {
                        // A mismatch here is answered with a fix rebuilt from the host's current
                        // arrays, not with a resync job.
                        if (!TryBuildTopLayerFixPayload(key, hostHeight, hostBlock, out byte[] fix))
                        {
                            SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSeq, 5u);
                            return;
                        }
                        // The built payload is parsed and re-serialized so that it requires
                        // confirmation and carries purpose 3. An answer carrying that purpose is
                        // handled by the purpose-3 branch, which counts fix attempts.
                        TopLayerFix parsed = TopLayerFix.Parser.ParseFrom(fix);
                        parsed.RequireTopLayerConfirmation = true;
                        parsed.ConfirmationPurpose = 3u;
                        if (!m_messages.TrySend(state.Id, MessageType.TopLayerFix, parsed.ToByteArray()))
                        {
                            // A failed send leaves no awaited state behind and answers NotReady.
                            m_topLayerFixSendFailures++;
                            SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSeq, 5u);
                            return;
                        }
                        m_topLayerFixesSent++;
                        // ResyncAwaitingConfirmation records that an answer to the fix is
                        // expected; this purpose-5 send does not touch TopLayerFixAttempts.
                        session.ResyncAwaitingConfirmation.Add(key);
                        SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Pending, hostHeight, hostBlock, hostSeq, 5u);
                        return;
                    }

                    session.TopLayerSyncPending.Remove(key);
                    session.ResyncAwaitingConfirmation.Remove(key);
                    ClearPendingKindLocked(session, key, ChunkMutationKind.Leaves);
                    ClearMutationClientLocked(session, key);
                    session.TopLayerSyncConfirmedClients.Add(key);
                    TryClearSettledPendingMarkLocked(session, key);
                    MarkTopLayerVerifiedLocked(session, key);
                    SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Confirmed, hostHeight, hostBlock, hostSeq, 5u);
                }
                else if (entry.ConfirmationPurpose == 2u)
                {
                    // Purpose 2 does not require the chunk to be pending. It makes the chunk
                    // pending and asks for a whole-chunk resync tagged purpose 3, whatever the
                    // hashes say. If queuing fails, the chunk stays in TopLayerSyncPending.
                    session.TopLayerSyncPending.Add(key);
                    if (!HasQueuedResyncLocked(state, key) && !QueueWholeChunkResync(state, key, 3u, requireTopLayerConfirmation: true))
                    {
                        SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSeq, 2u);
                        return;
                    }
                    // Awaited state is recorded only when a resync is found queued, whether it was
                    // queued just now or earlier.
                    if (HasQueuedResyncLocked(state, key))
                    {
                        session.ResyncAwaitingConfirmation.Add(key);
                    }
                    SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Pending, hostHeight, hostBlock, hostSeq, 2u);
                }
                else if (entry.ConfirmationPurpose == 3u && session.TopLayerSyncPending.Contains(key))
                {
                    if (!hostMatches || (entry.ClientChangeSequence > 0L && entry.ClientChangeSequence < hostSeq))
                    {
                        // A missing entry yields 0 attempts. Example: the first mismatch sends a
                        // fix and stores 1, the next ones store 2 and then 3. The mismatch after
                        // that finds 3, stops sending fixes and escalates.
                        session.TopLayerFixAttempts.TryGetValue(key, out int attempt);
                        if (attempt >= 3)
                        {
                            // The counter and the awaited flag are reset before escalating, so a
                            // mismatch after this whole-chunk resync starts again at zero
                            // attempts.
                            session.TopLayerFixAttempts.Remove(key);
                            session.ResyncAwaitingConfirmation.Remove(key);
                            if (QueueWholeChunkResync(state, key, 3u, requireTopLayerConfirmation: true))
                            {
                                session.ResyncAwaitingConfirmation.Add(key);
                                SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Pending, hostHeight, hostBlock, hostSeq, 3u);
                            }
                            else
                            {
                                SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSeq, 3u);
                            }
                            return;
                        }
                        if (TryBuildTopLayerFixPayload(key, hostHeight, hostBlock, out byte[] fix))
                        {
                            TopLayerFix parsed = TopLayerFix.Parser.ParseFrom(fix);
                            parsed.RequireTopLayerConfirmation = true;
                            parsed.ConfirmationPurpose = 3u;
                            if (!m_messages.TrySend(state.Id, MessageType.TopLayerFix, parsed.ToByteArray()))
                            {
                                m_topLayerFixSendFailures++;
                                SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSeq, 3u);
                                return;
                            }
                            m_topLayerFixesSent++;
                            // The counter advances only after a successful send, so failed sends
                            // do not use up the three fixes.
                            session.TopLayerFixAttempts[key] = attempt + 1;
                            session.ResyncAwaitingConfirmation.Add(key);
                        }
                        else
                        {
                            SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSeq, 3u);
                            return;
                        }
                        SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Pending, hostHeight, hostBlock, hostSeq, 3u);
                        return;
                    }

                    // A matching answer ends the purpose-3 cycle. TopLayerFixAttempts is left
                    // untouched here; it is cleared when a delta mentions the chunk or a full set
                    // completes.
                    session.TopLayerSyncPending.Remove(key);
                    session.ResyncAwaitingConfirmation.Remove(key);
                    ClearPendingKindLocked(session, key, ChunkMutationKind.Leaves);
                    ClearMutationClientLocked(session, key);
                    TryClearSettledPendingMarkLocked(session, key);
                    session.TopLayerSyncConfirmedClients.Add(key);
                    MarkTopLayerVerifiedLocked(session, key);
                    SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Confirmed, hostHeight, hostBlock, hostSeq, 3u);
                }
                else
                {
                    // Reached for purpose 0 and any purpose not handled above, and for purposes 1,
                    // 3, 4 and 5 when the chunk is not in the set they require. A mismatch or
                    // stale sequence drops the pending state and restarts the chunk as an initial
                    // report.
                    if (!hostMatches || (entry.ClientChangeSequence > 0L && entry.ClientChangeSequence < hostSeq))
                    {
                        session.TopLayerSyncPending.Remove(key);
                        HandleTopLayerInitial(state, session, key, entry.TopHeightHash, entry.TopBlockHash, entry.ClientChangeSequence, hostHeight, hostBlock, hostSeq);
                        return;
                    }

                    // A recorded Content mutation with no resync awaited or queued gets a full,
                    // not leaves-only, resync. The Pending verdict with purpose 3 is sent whether
                    // or not the job was queued.
                    if (m_chunkMutationKinds.TryGetValue(key, out ChunkMutationKind confirmKind)
                        && (confirmKind & ChunkMutationKind.Content) != 0
                        && !session.ResyncAwaitingConfirmation.Contains(key)
                        && !HasQueuedResyncLocked(state, key))
                    {
                        if (QueueResyncJob(state, key, leavesOnly: false, topLayerFixAfter: null, requireTopLayerConfirmation: true))
                        {
                            session.ResyncAwaitingConfirmation.Add(key);
                        }
                        SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Pending, hostHeight, hostBlock, hostSeq, 3u);
                        return;
                    }

                    // A matching confirmation for a chunk that was never made pending is answered
                    // NotReady without a purpose.
                    if (!session.TopLayerSyncPending.Contains(key))
                    {
                        SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSeq);
                        return;
                    }

                    session.TopLayerSyncPending.Remove(key);
                    session.ResyncAwaitingConfirmation.Remove(key);
                    ClearPendingKindLocked(session, key, ChunkMutationKind.Leaves);
                    TryClearSettledPendingMarkLocked(session, key);
                    // A verdict of 3 is advanced to 4 instead of marking the top layer verified;
                    // any other verdict goes through MarkTopLayerVerifiedLocked.
                    if (session.Verdicts.TryGetValue(key, out byte cur) && cur == 3)
                    {
                        session.Verdicts[key] = 4;
                    }
                    else
                    {
                        MarkTopLayerVerifiedLocked(session, key);
                    }
                    SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Confirmed, hostHeight, hostBlock, hostSeq);
                }
                return;
            }

            // Entries that are not confirmations are judged afresh.
            HandleTopLayerInitial(state, session, key, entry.TopHeightHash, entry.TopBlockHash, entry.ClientChangeSequence, hostHeight, hostBlock, hostSeq);
        }

        /// <summary>
        /// Chooses how to bring a chunk's top layer in line: a direct TopLayerFix, a leaves-only
        /// resync, a whole-chunk resync, or an immediate confirmation. The choice depends on the
        /// session's pending mutation kinds and on whether the client's hashes already match. What
        /// is queued or sent carries a purpose, and that purpose selects the branch of
        /// HandleTopLayerDigestEntry that handles an entry carrying it.
        /// </summary>
        private void HandleTopLayerInitial(State state, PlayerSessionRecord session, ChunkKey key, uint clientTopHeightHash, uint clientTopBlockHash, long clientChangeSequence, uint hostHeight, uint hostBlock, long hostSequence)
        {
            // Add both records the chunk as pending and tests whether it was pending already. Only
            // a chunk that was already pending and still has a resync queued gets an immediate
            // Pending with no new work.
            if (!session.TopLayerSyncPending.Add(key) && HasQueuedResyncLocked(state, key))
            {
                SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Pending, hostHeight, hostBlock, hostSequence);
                return;
            }

            bool topLayerAlreadyMatches = clientTopHeightHash == hostHeight && clientTopBlockHash == hostBlock;
            // The two kinds come from separate lookups: Leaves is read from the pending kind,
            // while Content and Season are read from the mutation kind.
            ChunkMutationKind pendingKind = PendingMutationKindLocked(session, key);
            bool leavesPending = (PendingKindLocked(session, key) & ChunkMutationKind.Leaves) != 0;
            bool addContent = (pendingKind & ChunkMutationKind.Content) != 0;
            // addSeason is false whenever Content is set, so addContent and addSeason are never
            // both true.
            bool addSeason = (pendingKind & ChunkMutationKind.Content) == 0 && (pendingKind & ChunkMutationKind.Season) != 0;
            // A direct top-layer fix is used only when there is no Content, the top layer
            // mismatches, and either Season is pending or no Leaves is pending.
            bool topOnlyFix = !addContent && !topLayerAlreadyMatches && (addSeason || !leavesPending);
            // Examples: a Season mutation with Leaves pending and a mismatch gives topOnlyFix true
            // and purpose 5. Leaves pending with no Season or Content gives 4, and topOnlyFix is
            // false there, so no fix is built. Anything else, e.g. nothing pending with a
            // mismatch, gives 3.
            uint purpose = leavesPending && addSeason && topOnlyFix
                ? 5u
                : leavesPending && !addSeason && !addContent ? 4u : 3u;

            byte[] fixPayload = null;
            // If a needed fix cannot be built, the pending mark made by Add above is undone and
            // NotReady is sent.
            if (topOnlyFix && !TryBuildTopLayerFixPayload(key, hostHeight, hostBlock, out fixPayload))
            {
                session.TopLayerSyncPending.Remove(key);
                SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSequence);
                return;
            }

            if (fixPayload != null)
            {
                // The payload is re-serialized so that it requires confirmation and carries the
                // purpose chosen above.
                TopLayerFix parsed = TopLayerFix.Parser.ParseFrom(fixPayload);
                parsed.RequireTopLayerConfirmation = true;
                parsed.ConfirmationPurpose = purpose;
                fixPayload = parsed.ToByteArray();
            }

            bool resyncQueued = false;
            // Leaves are resynced as a leaves-only job, which requires top-layer confirmation only
            // when no whole-chunk resync for Content follows below.
            if (leavesPending)
            {
                bool jobQueued = QueueResyncJob(
                    state,
                    key,
                    leavesOnly: true,
                    topLayerFixAfter: null,
                    requireTopLayerConfirmation: !addContent,
                    digestPurpose: purpose);
                if (!jobQueued)
                {
                    session.TopLayerSyncPending.Remove(key);
                    SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSequence);
                    return;
                }
                resyncQueued = true;
                // With purpose 5 the fix is not sent now. The queued job carries purpose 5, and a
                // purpose-5 confirmation that still mismatches makes HandleTopLayerDigestEntry
                // send the fix.
                if (purpose == 5u)
                {
                    fixPayload = null;
                }
            }

            if (fixPayload != null)
            {
                // A failed send also undoes the pending mark and answers NotReady; a leaves-only
                // job queued above stays queued.
                if (!m_messages.TrySend(state.Id, MessageType.TopLayerFix, fixPayload))
                {
                    session.TopLayerSyncPending.Remove(key);
                    SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSequence);
                    return;
                }
                m_topLayerFixesSent++;
                session.ResyncAwaitingConfirmation.Add(key);
                resyncQueued = true;
            }

            // Content changes get a whole-chunk resync tagged purpose 3, in addition to any
            // leaves-only job. Work queued or sent earlier is not undone if this step fails.
            if (addContent)
            {
                if (!QueueWholeChunkResync(state, key, 3u, requireTopLayerConfirmation: true))
                {
                    session.TopLayerSyncPending.Remove(key);
                    SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.NotReady, hostHeight, hostBlock, hostSequence);
                    return;
                }
                session.ResyncAwaitingConfirmation.Add(key);
                resyncQueued = true;
            }

            // One Pending verdict covers every job or fix started above.
            if (resyncQueued)
            {
                SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Pending, hostHeight, hostBlock, hostSequence);
                return;
            }

            // Reached only when nothing was queued or sent. With no pending mutation, or only
            // Season, and matching hashes, the chunk is confirmed at once.
            if ((pendingKind == ChunkMutationKind.None || addSeason) && topLayerAlreadyMatches)
            {
                session.TopLayerSyncPending.Remove(key);
                session.TopLayerSyncConfirmedClients.Add(key);
                ClearPendingKindLocked(session, key, ChunkMutationKind.Leaves);
                ClearMutationClientLocked(session, key);
                TryClearSettledPendingMarkLocked(session, key);
                MarkTopLayerVerifiedLocked(session, key);
                SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Confirmed, hostHeight, hostBlock, hostSequence);
                return;
            }

            // Reaching this point means the top layer matches but the mutation kind has a bit
            // other than Content or Season. The pending mark is dropped while Pending is still
            // reported.
            session.TopLayerSyncPending.Remove(key);
            SendTopLayerDigestVerdict(state, key, TopLayerDigestStatus.Pending, hostHeight, hostBlock, hostSequence);
        }

        /// <summary>
        /// The hashes come from a fresh ChunkDigest over the host's top-layer arrays. The result is
        /// HasTopLayer, so the out hashes can be filled even when false is returned.
        /// </summary>
        private bool TryGetHostTopHashes(ChunkKey key, out uint heightHash, out uint blockHash)
        {
            heightHash = 0u;
            blockHash = 0u;

            if (!m_world.HasContents(key) || !(m_world is ITopLayerTerrainWorld topWorld) || !topWorld.TryGetChunkArrays(key, out int[] tc, out int[] tcD))
            {
                return false;
            }

            var digest = new ChunkDigest();
            digest.ComputeTopLayer(tc, tcD);
            heightHash = digest.TopHeightHash;
            blockHash = digest.TopBlockHash;
            return digest.HasTopLayer;
        }

        /// <summary>
        /// A computed digest of 0 is treated the same as no digest and returns false.
        /// </summary>
        private bool TryGetHostDigest(ChunkKey key, out uint hash)
        {
            hash = 0u;
            if (!m_world.HasContents(key))
            {
                return false;
            }

            hash = HostDigest(key);
            return hash != 0u;
        }

        /// <summary>
        /// Merges into an existing whole-chunk (not leaves-only) job for the same key. The purpose
        /// is replaced by the new one, and the confirmation requirement can be switched on but
        /// never off. Leaves-only jobs are not merged with, so a key can carry one job of each
        /// kind.
        /// </summary>
        private bool QueueWholeChunkResync(State state, ChunkKey key, uint purpose, bool requireTopLayerConfirmation)
        {
            if (state == null || !m_world.HasContents(key))
            {
                return false;
            }

            foreach (PendingResyncJob existing in state.PendingResync)
            {
                if (existing.Key.Equals(key) && !existing.LeavesOnly)
                {
                    existing.DigestPurpose = purpose;
                    existing.RequireTopLayerConfirmation = existing.RequireTopLayerConfirmation || requireTopLayerConfirmation;
                    return true;
                }
            }

            state.PendingResync.Enqueue(new PendingResyncJob
            {
                Key = key, DigestPurpose = purpose, RequireTopLayerConfirmation = requireTopLayerConfirmation
            });
            return true;
        }

        /// <summary>
        /// Unlike TryGetHostTopHashes, this does not check HasContents; it needs only a world that
        /// exposes top-layer arrays for the key.
        /// </summary>
        private bool TryBuildTopLayerFixPayload(ChunkKey key, uint hostHeight, uint hostBlock, out byte[] payload)
        {
            payload = null;
            if (!(m_world is ITopLayerTerrainWorld topWorld) || !topWorld.TryGetChunkArrays(key, out int[] heights, out int[] blocks))
            {
                return false;
            }

            payload = BuildTopLayerFixPayload(key, hostHeight, hostBlock, heights, blocks);
            return true;
        }

        /// <summary>
        /// Returns the payload from TryBuildTopLayerFixPayload, or null when no arrays are
        /// available.
        /// </summary>
        private byte[] BuildTopLayerFixPayloadFromCurrentArrays(ChunkKey key, uint hostHeight, uint hostBlock)
        {
            return TryBuildTopLayerFixPayload(key, hostHeight, hostBlock, out byte[] payload) ? payload : null;
        }

        /// <summary>
        /// Jobs merge only when both the key and LeavesOnly are equal. On a merge, a null fix keeps
        /// the old fix, a digestPurpose of 0 keeps the old purpose, and the confirmation flag is
        /// OR-ed.
        /// </summary>
        private bool QueueResyncJob(State state, ChunkKey key, bool leavesOnly, byte[] topLayerFixAfter, bool requireTopLayerConfirmation = false, uint digestPurpose = 0u)
        {
            foreach (PendingResyncJob existing in state.PendingResync)
            {
                if (existing.Key.Equals(key) && existing.LeavesOnly == leavesOnly)
                {
                    if (topLayerFixAfter != null)
                    {
                        existing.TopLayerFixAfter = topLayerFixAfter;
                    }
                    existing.RequireTopLayerConfirmation = existing.RequireTopLayerConfirmation || requireTopLayerConfirmation;
                    existing.DigestPurpose = digestPurpose != 0 ? digestPurpose : existing.DigestPurpose;
                    return true;
                }
            }

            state.PendingResync.Enqueue(new PendingResyncJob
            {
                Key = key, LeavesOnly = leavesOnly, TopLayerFixAfter = topLayerFixAfter,
                RequireTopLayerConfirmation = requireTopLayerConfirmation,
                DigestPurpose = digestPurpose
            });
            return true;
        }

        /// <summary>
        /// Builds a one-entry verdict and returns whether the send was accepted. A
        /// confirmationPurpose of 0 is used for answers that are not tied to a purpose.
        /// </summary>
        private bool SendTopLayerDigestVerdict(State state, ChunkKey key, TopLayerDigestStatus status, uint hostHeight, uint hostBlock, long hostSequence, uint confirmationPurpose = 0u)
        {
            var verdict = new TopLayerDigestVerdict();
            verdict.Entries.Add(new TopLayerDigestVerdict.Types.Entry
            {
                Key = new Protocol.Terrain.ChunkKey { X = key.X, Z = key.Z }, Status = status, HostTopHeightHash = hostHeight, HostTopBlockHash = hostBlock, HostChangeSequence = hostSequence, ConfirmationPurpose = confirmationPurpose
            });
            return m_messages.TrySend(state.Id, MessageType.TopLayerDigestVerdict, verdict.ToByteArray());
        }

        /// <summary>
        /// Routes a ClientChunks message only after three gates: the connection must have a
        /// session, it must be that session's current connection, and the payload must convert
        /// through ClientChunkSetCodec. If any gate fails, the whole payload is dropped.
        /// </summary>
        private void HandleClientChunks(State state, ClientChunks wire)
        {
            PlayerSessionRecord session = state.Session;
            if (session == null)
            {
                if (!state.SessionlessClientChunksLogged)
                {
                    state.SessionlessClientChunksLogged = true; // 本连接至多报一次
                    // When ReportUnresolved is null, the flag is still set and nothing is logged.
                    ReportUnresolved?.Invoke(
                        "clientId=" + state.Id + "（" + DisplayName(state) + " · kind=" + state.Kind +
                        "）发来了内存区块集合（引擎已分配），但它没有身份会话记录" + (
                            state.Kind == ClientKind.Debug
                                ? "（Debug 只读端只观察，不上报自己的集合）"
                                : "（还没完成带身份的 Hello）") + " → 本次载荷被明确忽略（不建状态、不猜、也不并进任何其他端的记录）");
                }
                return;
            }

            if (session.CurrentClientId != state.Id)
            {
                // 旧连接仍带着旧句柄发帧（握手迟到 / 重连竞态）：绝不能改动新连接的集合。
                RejectClientChunks(state, session, "这条连接不是该身份当前句柄（当前 clientId=" + session.CurrentClientId +
                                                  "）—— 旧连接的迟到帧不能改动新连接的内存集合");
                return;
            }

            // The codec's error text becomes the rejection reason, and nothing from the message is
            // applied.
            if (!ClientChunkSetCodec.TryConvert(wire, out ClientChunkSetMessage message, out string error))
            {
                RejectClientChunks(state, session, error);
                return;
            }

            // Any mode other than Delta is handled as one part of a full set.
            if (message.Mode == ClientChunkSetMode.Delta)
            {
                ApplyClientChunkDelta(state, session, message);
            }
            else
            {
                ApplyClientChunkFullSetPart(state, session, message);
            }
        }

        /// <summary>增量：把 changed 加入/移出——客户端两次整集上报之间发生的变化的近实时通道。</summary>
        private void ApplyClientChunkDelta(State state, PlayerSessionRecord session, ClientChunkSetMessage message)
        {
            // The counters count only real set changes: re-adding a chunk already held, or
            // removing one not held, does not increment added or removed.
            int added = 0;
            int removed = 0;
            int markCleared = 0;
            for (int i = 0; i < message.Entries.Count; i++)
            {
                ClientChunkEntry entry = message.Entries[i];
                var key = new ChunkKey(entry.X, entry.Z);
                if (entry.Loaded)
                {
                    // Any mention of a chunk in a delta, loaded or not, resets its fix-attempt
                    // count.
                    session.TopLayerFixAttempts.Remove(key);
                    if (session.MemoryChunks.Add(key)) added++;
                    // 块真在客户端内存集合里（引擎已分配）了 → 欠更新标记到此已证实结清。
                    if (TryClearSettledPendingMarkLocked(session, key)) markCleared++;
                }
                else
                {
                    session.TopLayerFixAttempts.Remove(key);
                    if (session.MemoryChunks.Remove(key)) removed++;
                }
            }

            session.ClientChunkDeltaMessages++;
            m_clientChunkDeltaMessages++;
            m_clientChunkDeltaMessagesSinceLog++;
            m_clientChunkDeltaAddsSinceLog += added;
            m_clientChunkDeltaRemovesSinceLog += removed;
            m_clientChunkDeltaMarkClearsSinceLog += markCleared;

            // The first delta after start logs at once, since the last log time is 0; later ones
            // log only after ClientChunkLogIntervalMs, with counts summed across sessions.
            // Example: with an interval of 1000 and the last log at 5000, a delta at 5600 only
            // accumulates, while one at 6100 logs and zeroes the counters.
            long now = Environment.TickCount64;
            if (m_lastClientChunkDeltaLogMs != 0 && now - m_lastClientChunkDeltaLogMs < m_options.ClientChunkLogIntervalMs)
            {
                return;
            }
            m_lastClientChunkDeltaLogMs = now;
            long deltaMsgs = m_clientChunkDeltaMessagesSinceLog;
            long deltaAdds = m_clientChunkDeltaAddsSinceLog;
            long deltaRemoves = m_clientChunkDeltaRemovesSinceLog;
            long deltaMarkClears = m_clientChunkDeltaMarkClearsSinceLog;
            m_clientChunkDeltaMessagesSinceLog = 0;
            m_clientChunkDeltaAddsSinceLog = 0;
            m_clientChunkDeltaRemovesSinceLog = 0;
            m_clientChunkDeltaMarkClearsSinceLog = 0;
            ClientChunkSetTrace?.Invoke(
                "身份 " + PlayerSessionKeys.ShortIdentity(session.Identity) + "（稳定键 " + session.StableKey +
                " · clientId=" + state.Id + "）内存区块增量：最近 " +
                m_options.ClientChunkLogIntervalMs + "ms 内应用 " + deltaMsgs + " 条消息 → 新增 " + deltaAdds +
                " 块 / 移除 " + deltaRemoves + " 块" + (deltaMarkClears > 0 ? " / 清除欠更新标记 " + deltaMarkClears + " 个" : string.Empty) +
                "（新增块先做摘要核对；只有摘要不一致才回传整块）；" +
                "当前内存区块（引擎已分配）" + session.MemoryChunks.Count + " 块（累计增量消息 " + session.ClientChunkDeltaMessages + " 条）");
        }

        /// <summary>整集分片接收：收齐全部分片后整体替换客户端内存区块集合。</summary>
        private void ApplyClientChunkFullSetPart(State state, PlayerSessionRecord session, ClientChunkSetMessage message)
        {
            if (session.ClientChunkFullSetId != message.FullSetId)
            {
                // 新整集开始（新的 SetId）：丢弃上一个未收满的整集。
                session.ClientChunkFullSetId = message.FullSetId;
                session.ClientChunkFullExpectedParts = message.PartCount;
                session.ClientChunkFullParts.Clear();
                session.ClientChunkFullBuffer.Clear();
            }
            else if (session.ClientChunkFullExpectedParts != message.PartCount)
            {
                // A changed part count under the same id rejects only this part; the parts and
                // buffer gathered so far are kept.
                RejectClientChunks(state, session, "同一整集 id=" + message.FullSetId + " 的分片数从 " + session.ClientChunkFullExpectedParts +
                                                  " 变成 " + message.PartCount + "（协议不一致，整条拒绝）");
                return;
            }

            // Parts are tracked by index, so completion means the number of distinct indexes
            // reaches PartCount.
            if (!session.ClientChunkFullParts.Add(message.PartIndex))
            {
                RejectClientChunks(state, session, "整集 id=" + message.FullSetId + " 的分片 " + message.PartIndex + " 重复到达（整条拒绝，不重复并入）");
                return;
            }

            // Entries are added without looking at their Loaded flag, so every listed chunk
            // becomes part of the new set.
            for (int i = 0; i < message.Entries.Count; i++)
            {
                ClientChunkEntry e = message.Entries[i];
                session.ClientChunkFullBuffer.Add(new ChunkKey(e.X, e.Z));
            }

            // Example: with PartCount 3, parts 0 and 2 give a count of 2 and keep waiting; part 1
            // raises it to 3 and the set is applied.
            if (session.ClientChunkFullParts.Count < session.ClientChunkFullExpectedParts)
            {
                // 等待余下分片。
                return;
            }

            // The replacement is total: chunks missing from the new set are dropped, and every
            // fix-attempt count is cleared.
            int oldCount = session.MemoryChunks.Count;
            session.MemoryChunks.Clear();
            session.TopLayerFixAttempts.Clear();
            int cleared = 0;
            foreach (ChunkKey key in session.ClientChunkFullBuffer)
            {
                session.MemoryChunks.Add(key);
                // 整集上报同样等于"块真在客户端内存集合里"→ 收齐的整集里的欠更新标记到此结清。
                if (TryClearSettledPendingMarkLocked(session, key)) cleared++;
            }
            session.ClientChunkFullSets++;
            m_clientChunkFullSets++;
            int newCount = session.MemoryChunks.Count;
            // Resetting sets the id to -1, so the next part with any other id starts a fresh set.
            ResetClientChunkFullSet(session);

            ClientChunkSetTrace?.Invoke(
                "身份 " + PlayerSessionKeys.ShortIdentity(session.Identity) + "（稳定键 " + session.StableKey +
                " · clientId=" + state.Id + "）整集已收齐：id=" + message.FullSetId + " · " + message.PartCount + " 片 / " +
                newCount + " 块 → 内存区块集合（引擎已分配）整体替换（原 " + oldCount +
                " 块；v8 实时地图客户端线框只画这一份）" +
                (cleared > 0 ? "；新集合包含的块清掉 " + cleared + " 个已落定裁决的欠更新标记" : string.Empty) +
                "；仍待裁决的块不清（等裁决落定后再清）");
        }

        private static void ResetClientChunkFullSet(PlayerSessionRecord session)
        {
            session.ClientChunkFullSetId = -1;
            session.ClientChunkFullExpectedParts = 0;
            session.ClientChunkFullParts.Clear();
            session.ClientChunkFullBuffer.Clear();
        }

        /// <summary>
        /// Every rejection is counted, overall and per session when there is one. Logging uses the
        /// same throttle as deltas and reports how many were rejected since the last log.
        /// </summary>
        private void RejectClientChunks(State state, PlayerSessionRecord session, string reason)
        {
            m_clientChunkRejects++;
            if (session != null) session.ClientChunkRejects++;
            m_clientChunkRejectsSinceLog++;
            long now = Environment.TickCount64;
            if (m_lastClientChunkRejectLogMs != 0 && now - m_lastClientChunkRejectLogMs < m_options.ClientChunkLogIntervalMs)
            {
                return;
            }
            m_lastClientChunkRejectLogMs = now;
            long deltaRejects = m_clientChunkRejectsSinceLog;
            m_clientChunkRejectsSinceLog = 0;
            ClientChunkSetProblem?.Invoke(
                "clientId=" + state.Id + "（" + DisplayName(state) +
                (session != null ? " · 身份 " + PlayerSessionKeys.ShortIdentity(session.Identity) + " · 稳定键 " + session.StableKey : string.Empty) +
                "）的当前内存区块集合载荷被拒绝：" + reason + " → 这条载荷**整条不应用**（不做部分应用、不猜内容）；" +
                "最近 " + m_options.ClientChunkLogIntervalMs + "ms 内拒绝 " + deltaRejects + " 条，累计 " + m_clientChunkRejects + " 条");
        }

        /// <summary>
        /// Keeps one PendingReport per chunk. A repeat report overwrites the client values and
        /// bumps Revision but keeps FirstSeenMs and is not enqueued again; only a new report is
        /// added to PendingScan.
        /// </summary>
        private void RememberReport(PlayerSessionRecord session, ChunkKey key, uint clientHash, long nowMs, uint clientTopHeightHash = 0u, uint clientTopBlockHash = 0u, uint purpose = 0u, long clientChangeSequence = 0L)
        {
            if (session.Pending.TryGetValue(key, out PendingReport existing))
            {
                existing.ClientHash = clientHash;
                existing.ClientTopHeightHash = clientTopHeightHash;
                existing.ClientTopBlockHash = clientTopBlockHash;
                existing.ClientChangeSequence = clientChangeSequence;
                existing.Purpose = purpose;
                existing.Revision++;
                return;
            }

            session.Pending[key] = new PendingReport { Key = key, ClientHash = clientHash, FirstSeenMs = nowMs, ClientTopHeightHash = clientTopHeightHash, ClientTopBlockHash = clientTopBlockHash, ClientChangeSequence = clientChangeSequence, Purpose = purpose };
            session.PendingScan.Enqueue(key);
        }
    }
}
