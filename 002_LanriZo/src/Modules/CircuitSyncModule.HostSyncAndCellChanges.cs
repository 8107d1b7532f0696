/*
 * Runs one host round of circuit synchronization and tracks the cell edits that change electric
 * topology on both host and replica. HostSyncCore reads the world clock and random seed, resets
 * per-peer caches when the host step moves backwards, and builds one scope per attached peer. It
 * captures the union of those scopes in a single batch, then sends each peer a clock, full
 * snapshots or per-chunk deltas, and at intervals a hash checkpoint. The cell-change handlers keep
 * per-chunk caches of circuit cell values to decide whether an edit changed topology, and bump
 * topology generations for the surrounding chunks. On the client, ReconcileClientTopologyChunks
 * recaptures the chunks marked dirty and rebuilds the desired circuit scope from them.
 */
using Engine;
using SuAPICore.Entities;
using LanriZo.Protocol;
using LanriZo.Protocol.Circuit;
using LanriZo.Terrain;
using System;
using System.Collections.Generic;
using System.Linq;
using SuProtocols = LanriZo.Protocol;

namespace LanriZo.Modules;

public sealed partial class CircuitSyncModule : IMultiplayerModule
{
    /// <summary>
    /// The order of steps matters: clock, debug pause freeze, seed check, rewind reset, seed
    /// application, peer refresh, one-time index build, topology reconcile, scope building, one
    /// batch capture, debug override, hashing, then one batch per peer. Each early return leaves
    /// every later step of the round undone.
    /// </summary>
    private void HostSyncCore(long nowMs)
    {
        // Probe counters start again each round; the dirty-chunk count is read here, before
        // ReconcileHostTopologyChanges runs later in the round.
        m_hostSyncRounds++;
        m_probeScopeChunks = 0;
        m_probeDirtyChunks = m_hostTopologyChangedChunks.Count;
        m_probePendingStates = 0;
        m_probePendingSnapshots = 0;
        // When the clock cannot be read the whole round is skipped, but it still counts in
        // m_hostSyncRounds.
        if (!m_world.TryGetClock(out int hostStep, out double elapsedTime, out double timeOfDay, out bool hostPaused, out string? clockError))
        {
            Warn($"Host clock capture failed: {clockError}");
            return;
        }
        // The first round after a debug pause request records the current step; later rounds
        // report that step and paused. Example: requested at step 500 while the host runs on to
        // 530, peers still receive step 500.
        if (m_debugPauseRequested)
        {
            if (m_debugPauseStep == int.MinValue)
            {
                m_debugPauseStep = hostStep;
            }
            hostStep = m_debugPauseStep;
            hostPaused = true;
        }
        // This return comes before rewind detection, so m_lastCircuitStep is not updated and the
        // next round still compares against the older step.
        if (m_randomSeedProvider == null)
        {
            Warn("Host circuit random seed provider is missing.");
            return;
        }
        // A step lower than the last one starts a new timeline. The generation wraps from
        // int.MaxValue to 1, not 0. Host operation queues and all per-peer caches are cleared, so
        // each chunk lacks LastStates in the next round and gets an InitialScope snapshot.
        if (hostStep < m_lastCircuitStep)
        {
            m_timelineGeneration = m_timelineGeneration == int.MaxValue
                ? 1
                : m_timelineGeneration + 1;
            m_hostOperationsByStep.Clear();
            m_committedOperationsWaitingTerrain.Clear();
            m_nextCommittedEventSequence = 0;
            m_hostChunkCommittedEventSequences.Clear();
            m_lastScheduledOperationStep = hostStep;
            m_lateCommittedOperations.Clear();
            foreach (PeerState state in m_peerStates.Values)
            {
                state.LastPaused = false;
                ClearPauseBarrier(state);
                state.LastStates.Clear();
                state.LastElementTypes.Clear();
                state.PendingOperationIds.Clear();
                state.OperationResults.Clear();
                state.OperationResultOrder.Clear();
                state.SnapshotBoundaries.Clear();
                state.NeedsFullSnapshot.Clear();
                state.NeedsFullSnapshotReasons.Clear();
                state.RepairRequests.Clear();
                state.RepairRequestReasons.Clear();
            }
        }
        // The seed is read every round and applied with host authority on first use, whenever it
        // differs from the last applied seed, or whenever the authority flag is not set.
        uint configuredRandomSeed = m_randomSeedProvider();
        if (!m_hasConfiguredRandomSeed ||
            m_configuredRandomSeed != configuredRandomSeed ||
            !m_randomSeedAuthority)
        {
            m_world.SetDeterministicRandomSeed(configuredRandomSeed, hostAuthority: true);
            m_configuredRandomSeed = configuredRandomSeed;
            m_hasConfiguredRandomSeed = true;
            m_randomSeedAuthority = true;
        }
        // Stored after the rewind check so the next round compares against this step.
        m_lastCircuitStep = hostStep;
        bool hostAccelerated = m_world.IsWorldAccelerated;
        // True only in the round where acceleration goes from on to off; attached peers processed
        // in that round get AccelerationResumePending.
        bool hostAccelerationStopped = m_hostWasAccelerated && !hostAccelerated;
        m_hostWasAccelerated = hostAccelerated;
        m_transport.CopyAttachedPeerIds(m_peers);
        // With no peers the round stops here, so the loaded-chunk index below is not built until
        // at least one peer is attached.
        if (m_peers.Count == 0)
        {
            m_activePeerSyncScopeCount = 0;
            ClearInactivePeerSyncScopes();
            return;
        }

        // Builds the host circuit index once: loaded chunks that hold at least one circuit element
        // are recorded with their cell values, topology generation 1 and current terrain sequence.
        // Any capture failure returns without setting the flag, so the build is retried next round
        // and no peer is synced until it succeeds.
        if (!m_hostCircuitIndexInitialized)
        {
            m_chunks.Clear();
            m_captureStatesByChunk.Clear();
            m_captureErrorsByChunk.Clear();
            m_world.CopyLoadedChunks(m_chunks);
            if (m_chunks.Count > 0 &&
                !m_world.TryCaptureChunksBestEffort(
                    m_chunks,
                    m_captureStatesByChunk,
                    m_captureErrorsByChunk,
                    out string? initialCaptureError))
            {
                Warn($"Initial loaded circuit chunk index capture failed: {initialCaptureError}");
                return;
            }
            // Even one failed chunk aborts the build; only the first failure is reported.
            if (m_captureErrorsByChunk.Count > 0)
            {
                var first = m_captureErrorsByChunk.First();
                Warn(
                    "Initial loaded circuit chunk index capture had " +
                    $"{m_captureErrorsByChunk.Count} chunk failure(s); first failure at " +
                    $"{first.Key}: {first.Value}");
                return;
            }
            m_hostCircuitChunks.Clear();
            foreach (var capture in m_captureStatesByChunk)
            {
                if (capture.Value.Count > 0)
                {
                    m_hostCircuitChunks.Add(capture.Key);
                    CaptureCircuitCellValues(
                        capture.Key,
                        capture.Value,
                        m_hostCircuitCellValues);
                    m_hostTopologyGenerations[capture.Key] = 1;
                    m_hostTopologyTerrainSequences[capture.Key] =
                        m_transport.TerrainSequenceForChunk(capture.Key);
                }
            }
            m_hostCircuitIndexInitialized = true;
        }
        // Runs after the index exists, so topology changes are reconciled against an initialized
        // chunk set.
        ReconcileHostTopologyChanges();
        m_activePeerSyncScopeCount = 0;
        // The set removes duplicates while the list keeps first-seen order for the single capture
        // below.
        m_captureChunkUnion.Clear();
        m_captureChunkSet.Clear();
        foreach (int peerId in m_peers)
        {
            // Peers without a host circuit attachment get no scope and no batch this round.
            if (!m_transport.IsHostCircuitAttached(peerId))
            {
                continue;
            }
            m_hostAttachedPeers++;
            var peer = GetPeerState(peerId);
            if (hostAccelerationStopped)
            {
                peer.AccelerationResumePending = true;
            }
            m_chunks.Clear();
            m_transport.CopyClientChunkScope(peerId, m_chunks);
            // An oversized interest set skips this peer entirely for the round: no scope, no
            // capture, no batch.
            if (m_chunks.Count > MaximumInterestChunks)
            {
                Warn($"Client {peerId} circuit interest exceeds {MaximumInterestChunks} chunks; synchronization is rejected.");
                continue;
            }
            // Terrain chunks still pending for this peer are trimmed to its current client scope.
            peer.PendingScopeTerrainChunks.IntersectWith(m_chunks);
            List<ChunkKey> syncChunks = new();
            // A chunk is synced only when it is in the client scope, in the peer's CircuitScope
            // and in the host circuit index; the client scope order is kept.
            foreach (var key in m_chunks)
            {
                if (peer.CircuitScope.Contains(key) &&
                    m_hostCircuitChunks.Contains(key))
                {
                    syncChunks.Add(key);
                }
            }
            m_hostScopeChunks += syncChunks.Count;
            // Scope objects are pooled; a new one is added only when every existing entry is
            // already in use this round.
            if (m_activePeerSyncScopeCount == m_peerSyncScopes.Count)
            {
                m_peerSyncScopes.Add(new PeerSyncScope());
            }
            var scope = m_peerSyncScopes[m_activePeerSyncScopeCount++];
            scope.ClientId = peerId;
            scope.Peer = peer;
            scope.Chunks.Clear();
            scope.Chunks.AddRange(syncChunks);
            m_probeScopeChunks += syncChunks.Count;
            m_probePendingSnapshots +=
                peer.NeedsFullSnapshot.Count + peer.RepairRequests.Count;
            foreach (var scopedKey in scope.Chunks)
            {
                if (m_captureChunkSet.Add(scopedKey))
                {
                    m_captureChunkUnion.Add(scopedKey);
                }
            }
        }
        ClearInactivePeerSyncScopes();
        m_captureStatesByChunk.Clear();
        m_captureErrorsByChunk.Clear();
        // One capture covers the union of all peer scopes, so a chunk shared by several peers is
        // captured once. If the whole capture fails, no peer receives a batch this round.
        if (m_captureChunkUnion.Count > 0 &&
            !m_world.TryCaptureChunksBestEffort(
                m_captureChunkUnion,
                m_captureStatesByChunk,
                m_captureErrorsByChunk,
                out string? captureError))
        {
            m_hostBatchCaptureFailures++;
            Warn($"Host circuit batch capture failed: {captureError}");
            return;
        }
        // Partial failures do not stop the round; those chunks are skipped per peer below and mark
        // that peer's batch incomplete. The warning is limited to one per 5000 ms.
        if (m_captureErrorsByChunk.Count > 0)
        {
            m_hostBatchCaptureFailures++;
            m_hostBatchCaptureChunksFailed += m_captureErrorsByChunk.Count;
            if (nowMs >= m_nextHostCaptureWarningMs)
            {
                var first = m_captureErrorsByChunk.First();
                Warn(
                    $"Host circuit batch capture skipped {m_captureErrorsByChunk.Count} " +
                    $"chunk(s); first failure at {first.Key}: {first.Value}");
                m_nextHostCaptureWarningMs = nowMs + 5000;
            }
        }
        foreach (var capture in m_captureStatesByChunk.Values)
        {
            m_probePendingStates += capture.Count;
        }
        // While a debug pause is active, the first captured states of each chunk are stored as
        // clones, and every later round replaces the capture with fresh clones of them. Peers keep
        // seeing the frozen state, and cloning keeps the stored copy apart from the lists handed
        // on.
        if (m_debugPauseRequested)
        {
            foreach (var capture in m_captureStatesByChunk)
            {
                if (!m_debugPauseStates.ContainsKey(capture.Key))
                {
                    m_debugPauseStates[capture.Key] =
                        capture.Value.Select(state => state.Clone()).ToList();
                }
            }
            foreach (var expectedKey in m_captureChunkUnion)
            {
                if (m_debugPauseStates.TryGetValue(expectedKey, out List<CircuitElementState>? ackStates))
                {
                    m_captureStatesByChunk[expectedKey] =
                        ackStates.Select(state => state.Clone()).ToList();
                }
            }
        }
        // Hashes are computed on a HashIntervalMs cadence, once per chunk for all peers, and skip
        // chunks with capture errors; under a debug pause they hash the frozen states.
        bool shouldComputeHashes = nowMs >= m_nextHostHashMs;
        if (shouldComputeHashes)
        {
            m_nextHostHashMs = nowMs + HashIntervalMs;
            m_hostCheckpointHashes.Clear();
            foreach (var capture in m_captureStatesByChunk)
            {
                if (!m_captureErrorsByChunk.ContainsKey(capture.Key))
                {
                    m_hostCheckpointHashes[capture.Key] = ComputeCircuitSyncHash(capture.Value);
                }
            }
        }
        for (int scopeIndex = 0; scopeIndex < m_activePeerSyncScopeCount; scopeIndex++)
        {
            PeerSyncScope scopeState = m_peerSyncScopes[scopeIndex];
            int peerId = scopeState.ClientId;
            var peer = scopeState.Peer;
            bool batchComplete = true;
            int hashChunks = 0;
            // m_chunks becomes this peer's working chunk list, used for the barrier, snapshots,
            // the checkpoint and the barrier completion check.
            m_chunks.Clear();
            m_chunks.AddRange(scopeState.Chunks);
            PrunePeerScope(peer, m_chunks);
            // The pause barrier is maintained only while the host is paused and cleared as soon as
            // it runs again.
            if (hostPaused)
            {
                UpdatePauseBarrier(peer, m_chunks, hostStep, m_timelineGeneration, nowMs);
            }
            else if (peer.PauseBarrierActive)
            {
                ClearPauseBarrier(peer);
            }
            CircuitSyncBatch batch = new()
            {
                Epoch = m_epoch,
                HostCircuitStep = hostStep
            };
            CircuitClock clock = new()
            {
                Epoch = m_epoch,
                HostCircuitStep = hostStep,
                LastCommittedEventSequence = (int)m_nextCommittedEventSequence,
                TerrainSequence = m_transport.TerrainSequence,
                TotalElapsedGameTime = elapsedTime,
                TimeOfDayOffset = timeOfDay,
                TimelineGeneration = m_timelineGeneration,
                RandomSeed = configuredRandomSeed,
                Paused = hostPaused,
                Accelerated = hostAccelerated || peer.AccelerationResumePending
            };
            AddPayload(batch, MessageType.CircuitClock, clock);
            // Per-peer maps: delta states to frame for each chunk, and the snapshot boundary id
            // registered for each such delta.
            var stateBySnapshot = new Dictionary<ChunkKey, List<CircuitElementState>>();
            var hashSnapshots = new Dictionary<ChunkKey, ulong>();
            foreach (var key in m_chunks)
            {
                // A chunk whose capture failed gets neither snapshot nor delta, and its stored
                // baseline stays as it was.
                if (m_captureErrorsByChunk.ContainsKey(key))
                {
                    batchComplete = false;
                    continue;
                }
                if (!m_captureStatesByChunk.TryGetValue(
                    key,
                    out List<CircuitElementState>? states))
                {
                    Warn(
                        "Host circuit batch capture omitted " +
                        key + ".");
                    batchComplete = false;
                    continue;
                }
                // For a barrier chunk not yet applied, an outstanding barrier snapshot means
                // nothing is sent for it, not even a delta; otherwise a full snapshot with the
                // PauseBarrier reason is forced.
                if (hostPaused &&
                    peer.PauseBarrierActive &&
                    peer.PauseBarrierChunks.Contains(key) &&
                    !peer.PauseBarrierApplied.Contains(key))
                {
                    if (HasPauseBarrierSnapshotForChunk(peer, key))
                    {
                        // A barrier snapshot for this chunk is already
                        // outstanding; no further snapshot is published.
                        continue;
                    }
                    MarkNeedsFullSnapshot(
                        peer,
                        key,
                        SnapshotReason.PauseBarrier);
                }

                long terrainSequence = m_transport.TerrainSequenceForChunk(key);
                // Reason precedence: pending full-snapshot reason, then repair request, then
                // InitialScope when no baseline exists for the chunk. Example: after a rewind
                // cleared LastStates, every scoped chunk falls through to InitialScope.
                bool hasReason = TryTakeFullSnapshotReason(
                    peer,
                    key,
                    out SnapshotReason reason);
                if (!hasReason)
                {
                    hasReason = TryTakeRepairReason(peer, key, out reason);
                }
                if (!hasReason && !peer.LastStates.ContainsKey(key))
                {
                    hasReason = true;
                    reason = SnapshotReason.InitialScope;
                }
                if (hasReason)
                {
                    // On success the full states become the baseline, repair requests are dropped
                    // and the snapshot is tracked for the barrier; on failure the chunk is marked
                    // for SendFailureRecovery so a later round retries. Either way the delta path
                    // is skipped.
                    if (SendSnapshot(
                        peerId,
                        peer,
                        key,
                        hostStep,
                        terrainSequence,
                        CurrentHostTopologyGeneration(key),
                        states,
                        reason,
                        out ulong snapshotBoundaryId))
                    {
                        RememberStates(peer, key, states);
                        peer.RepairRequests.Remove(key);
                        peer.RepairRequestReasons.Remove(key);
                        TrackPauseBarrierSnapshot(
                            peer,
                            key,
                            hostStep,
                            snapshotBoundaryId,
                            nowMs);
                    }
                    else
                    {
                        MarkNeedsFullSnapshot(
                            peer,
                            key,
                            SnapshotReason.SendFailureRecovery);
                        batchComplete = false;
                    }
                    continue;
                }
                // The full-snapshot reason is checked again after computing changes, and a reason
                // present at this point replaces the delta with a full snapshot.
                List<CircuitElementState> changed = FindChangedStates(
                    peer,
                    key,
                    states);
                if (TryTakeFullSnapshotReason(peer, key, out reason))
                {
                    if (SendSnapshot(
                        peerId,
                        peer,
                        key,
                        hostStep,
                        terrainSequence,
                        CurrentHostTopologyGeneration(key),
                        states,
                        reason,
                        out ulong snapshotBoundaryId))
                    {
                        RememberStates(peer, key, states);
                        peer.RepairRequests.Remove(key);
                        peer.RepairRequestReasons.Remove(key);
                        TrackPauseBarrierSnapshot(
                            peer,
                            key,
                            hostStep,
                            snapshotBoundaryId,
                            nowMs);
                    }
                    else
                    {
                        MarkNeedsFullSnapshot(
                            peer,
                            key,
                            SnapshotReason.SendFailureRecovery);
                        batchComplete = false;
                    }
                }
                else
                {
                    // A delta boundary is registered before framing, with a hash of the changed
                    // states only, not of the whole chunk.
                    if (changed.Count > 0)
                    {
                        m_hostDeltaStatesSent += changed.Count;
                        ulong snapshotBoundaryId = NextSnapshotId();
                        stateBySnapshot[key] = changed;
                        uint snapshotHash = ComputeCircuitSyncHash(changed);
                        RegisterSnapshotBoundary(
                            peer,
                            snapshotBoundaryId,
                            key,
                            hostStep,
                            terrainSequence,
                            CurrentHostTopologyGeneration(key),
                            snapshotHash,
                            full: false,
                            m_nextCommittedEventSequence,
                            GetHostChunkCommittedEventSequence(key),
                            reason: null,
                            changed.Count);
                        hashSnapshots[key] = snapshotBoundaryId;
                    }
                    // The baseline advances to the full capture even with no changes and before
                    // framing or sending; if either fails below, the chunk is marked for a full
                    // snapshot, which resynchronizes it.
                    RememberStates(peer, key, states);
                }
            }
            // Deltas are framed after every chunk is classified; a framing failure removes the
            // registered boundary and barrier tracking and requests a full snapshot.
            foreach (var pair in stateBySnapshot)
            {
                IReadOnlyList<CircuitPayload> statePayloads;
                try
                {
                    statePayloads = BuildStatePayloads(
                        pair.Key,
                        hostStep,
                        m_transport.TerrainSequenceForChunk(pair.Key),
                        CurrentHostTopologyGeneration(pair.Key),
                        pair.Value,
                        full: false,
                        hashSnapshots[pair.Key],
                        m_nextCommittedEventSequence,
                        GetHostChunkCommittedEventSequence(pair.Key));
                }
                catch (Exception ex)
                {
                    Warn(
                        "Circuit delta framing failed for " + pair.Key + ": " +
                        ex.GetType().Name + ": " + ex.Message);
                    MarkNeedsFullSnapshot(
                        peer,
                        pair.Key,
                        SnapshotReason.SendFailureRecovery);
                    peer.SnapshotBoundaries.Remove(hashSnapshots[pair.Key]);
                    RemovePauseBarrierSnapshot(
                        peer,
                        hashSnapshots[pair.Key],
                        pair.Key);
                    batchComplete = false;
                    continue;
                }
                bool appended = true;
                foreach (var payload in statePayloads)
                {
                    // The batch is passed by reference, so this call may replace it. After the
                    // first failed append the rest of that chunk's payloads are dropped, its
                    // boundary is removed and a full snapshot is requested.
                    if (!AppendPayload(peerId, ref batch, clock, payload))
                    {
                        MarkNeedsFullSnapshot(
                            peer,
                            pair.Key,
                            SnapshotReason.SendFailureRecovery);
                        peer.SnapshotBoundaries.Remove(hashSnapshots[pair.Key]);
                        RemovePauseBarrierSnapshot(
                            peer,
                            hashSnapshots[pair.Key],
                            pair.Key);
                        appended = false;
                        batchComplete = false;
                        break;
                    }
                }
                // Barrier tracking for a delta happens only after all its payloads were appended.
                if (appended)
                {
                    TrackPauseBarrierSnapshot(
                        peer,
                        pair.Key,
                        hostStep,
                        hashSnapshots[pair.Key],
                        nowMs);
                }
            }
            // The checkpoint lists only this peer's chunks that have a hash, each with its
            // topology generation, terrain sequence and per-chunk committed event sequence beside
            // the hash.
            if (shouldComputeHashes)
            {
                CircuitHashCheckpoint checkpoint = new()
                {
                    Epoch = m_epoch,
                    HostCircuitStep = hostStep,
                    TimelineGeneration = m_timelineGeneration
                };
                foreach (var key in m_chunks)
                {
                    if (m_hostCheckpointHashes.TryGetValue(
                        key,
                        out uint hash))
                    {
                        long terrainSequence = m_transport
                            .TerrainSequenceForChunk(key);
                        long topologyGeneration = CurrentHostTopologyGeneration(key);
                        uint chunkCommittedEventSequence =
                            GetHostChunkCommittedEventSequence(key);
                        checkpoint.Chunks.Add(new CircuitChunkHash
                        {
                            ChunkX = key.X,
                            ChunkZ = key.Z,
                            Hash = hash,
                            TopologyGeneration = topologyGeneration,
                            TerrainSequence = terrainSequence,
                            ChunkCommittedEventSequence =
                                chunkCommittedEventSequence
                        });
                    }
                }
                // A failed append makes the batch incomplete and leaves hashChunks at zero, so the
                // checkpoint is not counted.
                if (checkpoint.Chunks.Count > 0 && !AppendPayload(peerId, ref batch, clock, CreatePayload(MessageType.CircuitHashCheckpoint, checkpoint)))
                {
                    batchComplete = false;
                    Warn($"Circuit hash checkpoint could not be appended for client {peerId}.");
                }
                else if (checkpoint.Chunks.Count > 0)
                {
                    hashChunks = checkpoint.Chunks.Count;
                }
            }
            // The resume is sent only in a batch with no failures and no pending full snapshots.
            // Example: acceleration stops, but one chunk failed capture; the clock keeps
            // Accelerated true each round until a complete round.
            bool sendAccelerationResume =
                peer.AccelerationResumePending &&
                batchComplete &&
                peer.NeedsFullSnapshot.Count == 0;
            if (sendAccelerationResume)
            {
                // Every clock payload is removed, scanning backwards so removal does not shift
                // unvisited indexes, and a copy with Accelerated false is appended in its place.
                for (int index = batch.Payloads.Count - 1; index >= 0; index--)
                {
                    if (batch.Payloads[index].MessageType ==
                        (uint)MessageType.CircuitClock)
                    {
                        batch.Payloads.RemoveAt(index);
                    }
                }
                CircuitClock resumeClock = clock.Clone();
                resumeClock.Accelerated = false;
                AddPayload(batch, MessageType.CircuitClock, resumeClock);
            }
            // An empty batch counts as sent. On a failed send, each delta chunk of this batch gets
            // a full-snapshot request and its boundary and barrier tracking removed; snapshots
            // already sent through SendSnapshot are not rolled back here.
            bool batchSent = batch.Payloads.Count == 0 || SendBatch(peerId, batch);
            if (!batchSent)
            {
                m_hostSendFailures++;
                Warn($"Circuit sync batch send failed for client {peerId}.");
                batchComplete = false;
                foreach (var key in stateBySnapshot.Keys)
                {
                    MarkNeedsFullSnapshot(
                        peer,
                        key,
                        SnapshotReason.SendFailureRecovery);
                    if (hashSnapshots.TryGetValue(
                        key,
                        out ulong removedBoundaryId))
                    {
                        peer.SnapshotBoundaries.Remove(removedBoundaryId);
                        RemovePauseBarrierSnapshot(
                            peer,
                            removedBoundaryId,
                            key);
                    }
                }
            }
            else if (sendAccelerationResume)
            {
                // The pending flag is cleared only after the resume clock was actually sent.
                peer.AccelerationResumePending = false;
            }
            // Checkpoint counters move only when the batch that carried the checkpoint was sent.
            if (batchSent && hashChunks > 0)
            {
                m_hostHashCheckpointsSent++;
                m_hostHashChunksSent += hashChunks;
            }
            // While paused, stale barrier snapshots expire first, then LastPaused reports paused
            // only once the barrier is complete for the peer's chunks.
            if (hostPaused)
            {
                ExpirePauseBarrierSnapshots(peer, nowMs);
                peer.PauseBarrierComplete = IsPauseBarrierComplete(peer, m_chunks);
                peer.LastPaused = peer.PauseBarrierComplete;
            }
            else
            {
                peer.LastPaused = false;
            }
        }
    }

    /// <summary>
    /// Only the host handles this; the null-conditional check also returns when no transport
    /// exists.
    /// </summary>
    private void HandleHostCellChanged(ChunkKey key, CellEdit edit)
    {
        if (m_transport?.IsHosting != true)
        {
            return;
        }
        ProcessHostTopologyCellChange(
            key,
            edit,
            m_transport.TerrainSequenceForChunk(key));
    }

    /// <summary>
    /// Chunks are 16 cells wide: key.X = -2 with edit.X = 5 gives worldX = -27. With a cached old
    /// value the world decides whether the edit changed topology; with none, it counts as a change
    /// only if a topology element is there now. The cache keeps only cells that currently hold an
    /// element. Each chunk in the neighborhood then gets its generation bumped, the edited chunk's
    /// terrain sequence and a dirty mark.
    /// </summary>
    private void ProcessHostTopologyCellChange(
        ChunkKey key,
        CellEdit edit,
        long terrainSequence)
    {
        int worldX = key.X * 16 + edit.X;
        int worldZ = key.Z * 16 + edit.Z;
        int newValue = m_world.GetCellValue(
            worldX,
            edit.Y,
            worldZ);
        string cellKey = CircuitCellKey(worldX, edit.Y, worldZ);
        if (!m_hostCircuitCellValues.TryGetValue(key, out var chunkValues))
        {
            chunkValues = new Dictionary<string, int>(StringComparer.Ordinal);
            m_hostCircuitCellValues.Add(key, chunkValues);
        }
        // When the cell is not cached, oldValue stays 0 and is still passed on to the bump
        // description alongside knownValue.
        bool knownValue = chunkValues.TryGetValue(cellKey, out int oldValue);
        bool suppliedTopologyElement = m_world.IsElectricTopologyElementAt(
            worldX,
            edit.Y,
            worldZ);
        bool changedTopology = knownValue
            ? m_world.IsElectricTopologyChange(
                oldValue,
                newValue,
                worldX,
                edit.Y,
                worldZ)
            : suppliedTopologyElement;
        if (suppliedTopologyElement)
        {
            chunkValues[cellKey] = newValue;
        }
        else
        {
            chunkValues.Remove(cellKey);
        }
        // Cache updates happen above even when topology is unchanged, so the next edit compares
        // against the newest value.
        if (!changedTopology)
        {
            return;
        }
        foreach (var touched in CollectCircuitNeighborhood(key, edit))
        {
            long oldGeneration = CurrentGeneration(
                m_hostTopologyGenerations,
                touched);
            long newGeneration = BumpTopologyGeneration(
                m_hostTopologyGenerations,
                touched);
            m_hostTopologyBumps++;
            if (!knownValue)
            {
                m_hostUnknownTopologyBumps++;
            }
            m_lastHostTopologyBump = DescribeTopologyBump(
                touched,
                worldX,
                edit.Y,
                worldZ,
                oldValue,
                newValue,
                knownValue,
                terrainSequence,
                oldGeneration,
                newGeneration);
            m_hostTopologyTerrainSequences[touched] = terrainSequence;
            m_hostTopologyChangedChunks.Add(touched);
        }
    }

    /// <summary>
    /// Same decision as on the host, but each touched chunk takes its own terrain sequence and is
    /// marked dirty and awaiting a snapshot. Boundaries of every neighborhood chunk are dropped
    /// even when topology did not change.
    /// </summary>
    private void HandleReplicaElectricTopologyChanged(
        ChunkKey key,
        CellEdit edit)
    {
        if (m_transport?.IsClient != true)
        {
            return;
        }
        int worldX = key.X * 16 + edit.X;
        int worldZ = key.Z * 16 + edit.Z;
        int newValue = m_world.GetCellValue(
            worldX,
            edit.Y,
            worldZ);
        string cellKey = CircuitCellKey(worldX, edit.Y, worldZ);
        if (!m_clientCircuitCellValues.TryGetValue(key, out var chunkValues))
        {
            chunkValues = new Dictionary<string, int>(StringComparer.Ordinal);
            m_clientCircuitCellValues.Add(key, chunkValues);
        }
        bool knownValue = chunkValues.TryGetValue(cellKey, out int oldValue);
        bool suppliedTopologyElement = m_world.IsElectricTopologyElementAt(
            worldX,
            edit.Y,
            worldZ);
        bool changedTopology = knownValue
            ? m_world.IsElectricTopologyChange(
                oldValue,
                newValue,
                worldX,
                edit.Y,
                worldZ)
            : suppliedTopologyElement;
        if (suppliedTopologyElement)
        {
            chunkValues[cellKey] = newValue;
        }
        else
        {
            chunkValues.Remove(cellKey);
        }
        foreach (var touched in CollectCircuitNeighborhood(key, edit))
        {
            if (changedTopology)
            {
                long terrainSequence = m_transport.TerrainSequenceForChunk(touched);
                long oldGeneration = CurrentGeneration(
                    m_clientTopologyGenerations,
                    touched);
                long newGeneration = BumpTopologyGeneration(
                    m_clientTopologyGenerations,
                    touched);
                m_clientTopologyBumps++;
                if (!knownValue)
                {
                    m_clientUnknownTopologyBumps++;
                }
                m_lastClientTopologyBump = DescribeTopologyBump(
                    touched,
                    worldX,
                    edit.Y,
                    worldZ,
                    oldValue,
                    newValue,
                    knownValue,
                    terrainSequence,
                    oldGeneration,
                    newGeneration);
                m_clientTopologyTerrainSequences[touched] = terrainSequence;
                m_clientTopologyDirtyChunks.Add(touched);
                m_clientTopologyAwaitingSnapshot.Add(touched);
            }
            m_clientChunkBoundaries.Remove(touched);
        }
        // A topology change clears the scope-requested flag once, after all touched chunks were
        // handled.
        if (changedTopology)
        {
            m_clientScopeRequested = false;
        }
    }

    /// <summary>
    /// A non-topology electric change only refreshes the cached cell value and drops the
    /// neighborhood's chunk boundaries; no generation is bumped.
    /// </summary>
    private void HandleReplicaElectricCellChanged(
        ChunkKey key,
        CellEdit edit)
    {
        if (m_transport?.IsClient != true)
        {
            return;
        }
        int worldX = key.X * 16 + edit.X;
        int worldZ = key.Z * 16 + edit.Z;
        int newValue = m_world.GetCellValue(
            worldX,
            edit.Y,
            worldZ);
        string cellKey = CircuitCellKey(worldX, edit.Y, worldZ);
        if (!m_clientCircuitCellValues.TryGetValue(key, out var chunkValues))
        {
            chunkValues = new Dictionary<string, int>(StringComparer.Ordinal);
            m_clientCircuitCellValues.Add(key, chunkValues);
        }
        if (m_world.IsElectricTopologyElementAt(worldX, edit.Y, worldZ))
        {
            chunkValues[cellKey] = newValue;
        }
        else
        {
            chunkValues.Remove(cellKey);
        }
        foreach (var touched in CollectCircuitNeighborhood(key, edit))
        {
            m_clientChunkBoundaries.Remove(touched);
        }
    }

    /// <summary>
    /// Recaptures the dirty chunks: chunks with elements join the desired scope and refresh their
    /// cell values, empty ones leave it and drop their cache. A total capture failure leaves every
    /// chunk dirty for a retry; a chunk that failed or is missing stays dirty alone.
    /// </summary>
    private void ReconcileClientTopologyChunks()
    {
        if (m_clientTopologyDirtyChunks.Count == 0)
        {
            return;
        }
        m_probeTrigger = "terrain-topology-change";
        m_chunks.Clear();
        m_chunks.AddRange(m_clientTopologyDirtyChunks);
        m_probeScopeChunks = m_chunks.Count;
        m_probePendingStates = 0;
        m_captureStatesByChunk.Clear();
        m_captureErrorsByChunk.Clear();
        long captureStart = m_probe.Start();
        if (!m_world.TryCaptureChunksBestEffort(
            m_chunks,
            m_captureStatesByChunk,
            m_captureErrorsByChunk,
            out string? error))
        {
            // The probe is recorded on the failure path too, so capture time is measured for both
            // outcomes.
            RecordProbe("topology-capture", captureStart);
            Warn($"Client circuit topology capture failed: {error}");
            return;
        }
        foreach (ChunkKey key in m_chunks)
        {
            if (m_captureErrorsByChunk.ContainsKey(key) ||
                !m_captureStatesByChunk.TryGetValue(
                key,
                out List<CircuitElementState>? states))
            {
                continue;
            }
            m_probePendingStates += states.Count;
            if (states.Count > 0)
            {
                m_clientDesiredCircuitScope.Add(key);
                CaptureCircuitCellValues(
                    key,
                    states,
                    m_clientCircuitCellValues);
            }
            else
            {
                m_clientDesiredCircuitScope.Remove(key);
                m_clientCircuitCellValues.Remove(key);
            }
            m_clientTopologyDirtyChunks.Remove(key);
        }
        RecordProbe("topology-capture", captureStart);
        // Scope acknowledgement is reset after any capture that did not fail outright, even if
        // some chunks are still dirty.
        m_clientScopeAcknowledged = false;
    }

}
