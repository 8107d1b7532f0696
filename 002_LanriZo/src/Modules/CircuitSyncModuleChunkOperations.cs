/*
 * Keeps per-peer pause barrier bookkeeping and answers client circuit snapshot and scope-query
 * requests for the circuit sync module. The pause barrier methods keep a peer's barrier chunk set
 * in step with its visible scope, track in-flight barrier snapshot ids with send times, expire old
 * ones and decide when the barrier is satisfied. HandleSnapshotRequest checks a request against
 * the epoch and the transport's client chunk scope, then either hands off to
 * RefreshPeerCircuitScope or captures chunk states and sends one snapshot per chunk. Both request
 * paths clear and reuse the shared scratch fields m_chunks, m_captureStatesByChunk and
 * m_captureErrorsByChunk, so calls must not interleave. Chunks whose capture or send fails are
 * marked with MarkNeedsFullSnapshot so a later pass retries them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriZo.Terrain;

namespace LanriZo.Modules {
    /// <summary>Keeps pause barrier data consistent when gameplay reveals new
    /// circuit chunks or evicts old ones after the barrier was installed.</summary>
    public sealed partial class CircuitSyncModule {
        /// <summary>
        /// Rebuilds the barrier when it is inactive or belongs to another step or timeline
        /// generation, then reconciles its chunks with scope. Example: a barrier for step 40 holds
        /// {A,B} and scope is {B,C}. A loses its applied flag, full-snapshot mark and in-flight
        /// snapshots. B keeps its state. C is added and marked for a pause-barrier snapshot.
        /// </summary>
        void UpdatePauseBarrier(
            PeerState peer,
            IList<ChunkKey> scope,
            int step,
            int timelineGeneration,
            long nowMs) {
            // A barrier for a different step or generation is cleared completely rather than
            // merged, so stale applied flags cannot count toward the new barrier.
            if (!peer.PauseBarrierActive
                || peer.PauseBarrierStep != step
                || peer.PauseBarrierTimelineGeneration != timelineGeneration) {
                ClearPauseBarrier(peer);
                peer.PauseBarrierActive = true;
                peer.PauseBarrierStep = step;
                peer.PauseBarrierTimelineGeneration = timelineGeneration;
            }

            var visible = new HashSet<ChunkKey>(scope);
            // ToArray takes a copy of the query result before the sets are changed, since removing
            // from a HashSet while enumerating it throws.
            foreach (ChunkKey chunk in peer.PauseBarrierChunks.Where(key => !visible.Contains(key)).ToArray()) {
                peer.PauseBarrierChunks.Remove(chunk);
                peer.PauseBarrierApplied.Remove(chunk);
                ClearNeedsFullSnapshot(peer, chunk);
            }
            // PauseBarrierSnapshots maps snapshot id to chunk. Ids aimed at chunks that left scope
            // are dropped from the time and boundary maps too, so their late ACKs find nothing to
            // match.
            foreach (ulong snapshotId in peer.PauseBarrierSnapshots
                .Where(item => !visible.Contains(item.Value))
                .Select(item => item.Key)
                .ToArray()) {
                peer.PauseBarrierSnapshots.Remove(snapshotId);
                peer.PauseBarrierSnapshotTimes.Remove(snapshotId);
                peer.SnapshotBoundaries.Remove(snapshotId);
            }
            foreach (ChunkKey chunk in visible) {
                // Add returns true only for chunks not already in the barrier, so chunks that were
                // already present keep their applied flag and are not asked for a second snapshot.
                if (peer.PauseBarrierChunks.Add(chunk)) {
                    peer.PauseBarrierApplied.Remove(chunk);
                    MarkNeedsFullSnapshot(peer, chunk, SnapshotReason.PauseBarrier);
                }
            }
            // Any update forces completeness to be re-evaluated through IsPauseBarrierComplete.
            peer.PauseBarrierComplete = false;
        }

        /// <summary>
        /// Records a snapshot only when the barrier is active, is for hostStep and contains the
        /// chunk; any other snapshot is ignored. The stored send time drives
        /// ExpirePauseBarrierSnapshots.
        /// </summary>
        static void TrackPauseBarrierSnapshot(
            PeerState peer,
            ChunkKey chunk,
            int hostStep,
            ulong snapshotId,
            long nowMs) {
            if (!peer.PauseBarrierActive
                || peer.PauseBarrierStep != hostStep
                || !peer.PauseBarrierChunks.Contains(chunk)) {
                return;
            }
            peer.PauseBarrierSnapshots[snapshotId] = chunk;
            peer.PauseBarrierSnapshotTimes[snapshotId] = nowMs;
            // A replacement snapshot resets the client's per-chunk applied flag.
            // Keep every other peer snapshot intact so unrelated delayed ACKs do
            // not force this already-ready pause barrier to wait for the probe.
            peer.PauseBarrierApplied.Remove(chunk);
        }

        /// <summary>
        /// Linear scan over the in-flight snapshot values; true when at least one outstanding
        /// barrier snapshot targets the chunk.
        /// </summary>
        static bool HasPauseBarrierSnapshotForChunk(PeerState peer, ChunkKey chunk) {
            return peer.PauseBarrierSnapshots.Values.Any(value => value.Equals(chunk));
        }

        /// <summary>
        /// Clears the applied flag only when the id was still tracked, so a repeated or unknown id
        /// changes nothing. SnapshotBoundaries is not touched here, unlike on expiry.
        /// </summary>
        static void RemovePauseBarrierSnapshot(
            PeerState peer,
            ulong snapshotId,
            ChunkKey chunk) {
            if (!peer.PauseBarrierSnapshots.Remove(snapshotId)) {
                return;
            }
            peer.PauseBarrierSnapshotTimes.Remove(snapshotId);
            peer.PauseBarrierApplied.Remove(chunk);
        }

        /// <summary>
        /// A snapshot expires once 10000 ms have passed since it was tracked. Sent at 5000, it
        /// expires at 15000 but not at 14999. Its chunk is re-marked for a full snapshot and loses
        /// its applied flag. The id is removed from all three maps even when the chunk lookup
        /// fails.
        /// </summary>
        void ExpirePauseBarrierSnapshots(PeerState peer, long nowMs) {
            foreach (ulong snapshotId in peer.PauseBarrierSnapshotTimes
                .Where(item => nowMs - item.Value >= 10000L)
                .Select(item => item.Key)
                .ToArray()) {
                ChunkKey chunk;
                if (peer.PauseBarrierSnapshots.TryGetValue(snapshotId, out chunk)) {
                    MarkNeedsFullSnapshot(peer, chunk, SnapshotReason.PauseBarrier);
                    peer.PauseBarrierApplied.Remove(chunk);
                }
                peer.PauseBarrierSnapshots.Remove(snapshotId);
                peer.PauseBarrierSnapshotTimes.Remove(snapshotId);
                peer.SnapshotBoundaries.Remove(snapshotId);
            }
        }

        /// <summary>
        /// The barrier is complete only when it is active, no barrier snapshot is in flight, every
        /// barrier chunk is still in scope, the applied set equals the barrier set and no barrier
        /// chunk awaits a full snapshot. Example: chunks {A,B} with applied {A} gives false. An
        /// active, empty barrier with no snapshots gives true.
        /// </summary>
        static bool IsPauseBarrierComplete(
            PeerState peer,
            IList<ChunkKey> scope) {
            if (!peer.PauseBarrierActive || peer.PauseBarrierSnapshots.Count != 0) {
                return false;
            }
            var visible = new HashSet<ChunkKey>(scope);
            return peer.PauseBarrierChunks.IsSubsetOf(visible)
                && peer.PauseBarrierApplied.SetEquals(peer.PauseBarrierChunks)
                && !peer.PauseBarrierChunks.Any(chunk => peer.NeedsFullSnapshot.Contains(chunk));
        }

        /// <summary>
        /// Takes every chunk the peer holds per-chunk state for in any of four collections and
        /// removes the ones outside scope from all of them. Snapshot boundaries for out-of-scope
        /// chunks are dropped too.
        /// </summary>
        void PrunePeerScope(PeerState peer, List<ChunkKey> scope) {
            var visible = new HashSet<ChunkKey>(scope);
            var stale = new HashSet<ChunkKey>(peer.LastStates.Keys);
            stale.UnionWith(peer.LastElementTypes.Keys);
            stale.UnionWith(peer.NeedsFullSnapshot);
            stale.UnionWith(peer.RepairRequests);
            foreach (ChunkKey chunk in stale.Where(key => !visible.Contains(key)).ToArray()) {
                peer.LastStates.Remove(chunk);
                peer.LastElementTypes.Remove(chunk);
                ClearNeedsFullSnapshot(peer, chunk);
                peer.RepairRequests.Remove(chunk);
                peer.RepairRequestReasons.Remove(chunk);
            }
            foreach (ulong boundaryId in peer.SnapshotBoundaries
                .Where(item => !visible.Contains(item.Value.Chunk))
                .Select(item => item.Key)
                .ToArray()) {
                peer.SnapshotBoundaries.Remove(boundaryId);
            }
        }

        void HandleSnapshotRequest(int clientId, Protocol.Circuit.CircuitSnapshotRequest request) {
            // Null requests, requests from another epoch and requests for more than 512 chunks are
            // dropped with no reply and no retry mark.
            if (request == null || request.Epoch != m_epoch || request.Chunks.Count > 512) {
                return;
            }
            var scope = new HashSet<ChunkKey>();
            m_chunks.Clear();
            // m_chunks first holds the transport's allowed scope for this client. A negative or
            // oversized count aborts the request. Requested keys outside that scope are silently
            // discarded, and duplicate keys collapse in the HashSet.
            int allowedCount = m_transport.CopyClientChunkScope(clientId, m_chunks);
            if (allowedCount < 0 || allowedCount > 512) {
                return;
            }
            foreach (Protocol.Circuit.CircuitChunkKey key in request.Chunks) {
                var chunk = new ChunkKey(key.X, key.Z);
                if (m_chunks.Contains(chunk)) {
                    scope.Add(chunk);
                }
            }
            PeerState peer = GetPeerState(clientId);
            // Scope queries return before the clock check, so they do not need an authoritative
            // step.
            if (request.ScopeQuery) {
                RefreshPeerCircuitScope(clientId, peer, scope, request.RequestId);
                return;
            }
            // Without an authoritative host step nothing is sent and nothing is marked for retry;
            // only a warning is logged.
            if (!m_world.TryGetClock(
                    out int hostStep,
                    out double _,
                    out double _,
                    out bool _,
                    out string clockError)) {
                Warn("Requested circuit snapshot has no authoritative step: " + clockError);
                return;
            }
            SnapshotReason reason = request.HashMismatch
                ? SnapshotReason.HashMismatch
                : SnapshotReason.ClientRequest;
            // The mismatch counters count only chunks already in the peer's circuit scope, the
            // same filter applied before sending at the chunk loop below.
            if (request.HashMismatch) {
                foreach (ChunkKey chunk in scope) {
                    if (peer.CircuitScope.Contains(chunk)) {
                        m_hostHashMismatchesObserved++;
                        m_hostHashRepairChunksQueued++;
                    }
                }
            }
            // Each chunk's terrain sequence and topology generation are read once, before capture,
            // and passed unchanged to SendSnapshot.
            var terrainSequences = new Dictionary<ChunkKey, long>();
            var generations = new Dictionary<ChunkKey, long>();
            foreach (ChunkKey chunk in scope) {
                terrainSequences[chunk] = CurrentHostTopologyTerrainSequence(chunk);
                generations[chunk] = CurrentHostTopologyGeneration(chunk);
            }
            m_hostSnapshotRequestChunks += scope.Count;

            // m_chunks is reused and now holds the validated request scope instead of the
            // transport scope.
            m_chunks.Clear();
            m_chunks.AddRange(scope);
            m_captureStatesByChunk.Clear();
            m_captureErrorsByChunk.Clear();
            // When the whole capture fails, every requested chunk counts as a failure and is
            // marked with the request's reason, and no snapshot is sent.
            if (m_chunks.Count > 0
                && !m_world.TryCaptureChunksBestEffort(
                    m_chunks,
                    m_captureStatesByChunk,
                    m_captureErrorsByChunk,
                    out string captureFailure)) {
                m_hostRequestedSnapshotCaptureFailures += m_chunks.Count;
                foreach (ChunkKey chunk in m_chunks) {
                    MarkNeedsFullSnapshot(peer, chunk, reason);
                }
                Warn("Requested circuit snapshot table capture failed for "
                    + clientId + "; " + m_chunks.Count + " chunk(s) need retry: "
                    + captureFailure);
                return;
            }
            // Chunks that failed on their own are marked for retry and skipped in the send loop;
            // only the first error is logged in detail.
            if (m_captureErrorsByChunk.Count > 0) {
                m_hostRequestedSnapshotCaptureFailures += m_captureErrorsByChunk.Count;
                foreach (KeyValuePair<ChunkKey, string> error in m_captureErrorsByChunk) {
                    MarkNeedsFullSnapshot(peer, error.Key, reason);
                }
                KeyValuePair<ChunkKey, string> first = m_captureErrorsByChunk.First();
                Warn("Requested circuit snapshot capture skipped "
                    + m_captureErrorsByChunk.Count + " chunk(s); first failure at "
                    + first.Key + ": " + first.Value);
            }
            foreach (ChunkKey chunk in m_chunks) {
                if (m_captureErrorsByChunk.ContainsKey(chunk)) {
                    continue;
                }
                List<Protocol.Circuit.CircuitElementState> stateList;
                // A chunk that was neither captured nor reported as an error is counted and logged
                // but not marked for retry.
                if (!m_captureStatesByChunk.TryGetValue(chunk, out stateList)) {
                    m_hostRequestedSnapshotCaptureFailures++;
                    Warn("Requested circuit snapshot capture omitted " + chunk + ".");
                    continue;
                }
                // For hash mismatches the capture covers the whole scope, but snapshots go only to
                // chunks already in the peer's circuit scope.
                if (request.HashMismatch && !peer.CircuitScope.Contains(chunk)) {
                    continue;
                }
                ulong snapshotId;
                if (SendSnapshot(
                        clientId,
                        peer,
                        chunk,
                        hostStep,
                        terrainSequences[chunk],
                        generations[chunk],
                        stateList,
                        reason,
                        out snapshotId)) {
                    // After a successful send the sent states become the peer's baseline, and
                    // retry and repair markers are cleared. The snapshot is then tracked for the
                    // pause barrier with the clock value times 1000 as its millisecond time.
                    RememberStates(peer, chunk, stateList);
                    ClearNeedsFullSnapshot(peer, chunk);
                    peer.RepairRequests.Remove(chunk);
                    peer.RepairRequestReasons.Remove(chunk);
                    TrackPauseBarrierSnapshot(peer, chunk, hostStep, snapshotId, (long)(m_clock() * 1000.0));
                } else {
                    // Keep serving the last successfully sent state until a
                    // complete replacement snapshot is accepted by the client.
                    // A failed retry must not retire an otherwise valid proof.
                    MarkNeedsFullSnapshot(peer, chunk, SnapshotReason.SendFailureRecovery);
                    // Leave the request flag set so the next low-priority pass retries.
                }
            }
            // ReplaceScope drops per-chunk state for chunks that have a remembered baseline but
            // were not in the validated scope. Only LastStates keys are considered here.
            if (request.ReplaceScope) {
                foreach (ChunkKey chunk in peer.LastStates.Keys.Where(key => !scope.Contains(key)).ToArray()) {
                    peer.LastStates.Remove(chunk);
                    peer.LastElementTypes.Remove(chunk);
                    ClearNeedsFullSnapshot(peer, chunk);
                    peer.RepairRequests.Remove(chunk);
                    peer.RepairRequestReasons.Remove(chunk);
                }
            }
        }

        /// <summary>
        /// Captures every chunk of the terrain scope; a chunk counts as circuit when capture yields
        /// at least one element state. Any capture failure aborts the query before any state
        /// changes. Otherwise it updates host topology tracking, sends empty baselines for chunks
        /// leaving the scope and marks new chunks. It then sends the scope response and commits the
        /// peer's scope only if that send was queued.
        /// </summary>
        void RefreshPeerCircuitScope(
            int clientId,
            PeerState peer,
            HashSet<ChunkKey> terrainScope,
            ulong requestId) {
            // The terrain subscription is a hard scene-query boundary. A scope
            // query may run before the client has evidence that these chunks are
            // present or absent, but it must never inspect circuit owners outside
            // those chunks.
            m_chunks.Clear();
            foreach (ChunkKey chunk in terrainScope) {
                m_chunks.Add(chunk);
            }
            m_captureStatesByChunk.Clear();
            m_captureErrorsByChunk.Clear();
            if (m_chunks.Count > 0
                && !m_world.TryCaptureChunksBestEffort(
                    m_chunks,
                    m_captureStatesByChunk,
                    m_captureErrorsByChunk,
                    out string captureFailure)) {
                m_hostRequestedSnapshotCaptureFailures += m_chunks.Count;
                Warn("Circuit scope query capture failed for client "
                    + clientId + ": " + captureFailure);
                return;
            }
            // Unlike snapshot requests, a failure on even one chunk aborts the whole scope query
            // with no response.
            if (m_captureErrorsByChunk.Count > 0) {
                Warn("Circuit scope query skipped "
                    + m_captureErrorsByChunk.Count
                    + " chunk(s) because their circuit state could not be captured.");
                return;
            }

            var nextScope = new HashSet<ChunkKey>();
            foreach (ChunkKey chunk in terrainScope) {
                List<Protocol.Circuit.CircuitElementState> states;
                // A chunk captured with zero element states is treated as having no circuit.
                if (m_captureStatesByChunk.TryGetValue(chunk, out states) && states.Count > 0) {
                    nextScope.Add(chunk);
                }
            }
            // When a chunk's circuit status flips, it is added to m_hostTopologyChangedChunks and
            // m_hostCircuitChunks is not written here.
            foreach (ChunkKey chunk in terrainScope) {
                bool wasCircuit = m_hostCircuitChunks.Contains(chunk);
                bool isCircuit = nextScope.Contains(chunk);
                if (wasCircuit == isCircuit) {
                    if (isCircuit) {
                        m_hostCircuitChunks.Add(chunk);
                    } else {
                        m_hostCircuitChunks.Remove(chunk);
                    }
                } else {
                    m_hostTopologyChangedChunks.Add(chunk);
                }
                // A chunk seen for the first time starts at generation 1 if it has a circuit and 0
                // otherwise; an existing generation is left as it is.
                if (!m_hostTopologyGenerations.ContainsKey(chunk)) {
                    m_hostTopologyGenerations[chunk] = isCircuit ? 1L : 0L;
                }
                // The stored terrain sequence of a circuit chunk only grows: stored 7 and
                // transport 5 keeps 7. Non-circuit chunks get 0 only when they have no entry yet.
                if (isCircuit) {
                    long existingTerrainSequence;
                    long terrainSequence = m_transport.TerrainSequenceForChunk(chunk);
                    m_hostTopologyTerrainSequences[chunk] = Math.Max(
                        m_hostTopologyTerrainSequences.TryGetValue(chunk, out existingTerrainSequence)
                            ? existingTerrainSequence
                            : 0L,
                        terrainSequence);
                } else if (!m_hostTopologyTerrainSequences.ContainsKey(chunk)) {
                    m_hostTopologyTerrainSequences[chunk] = 0L;
                }
                List<Protocol.Circuit.CircuitElementState> states;
                if (isCircuit && m_captureStatesByChunk.TryGetValue(chunk, out states)) {
                    // Gameplay's shared cell-value index is the semantic proof.
                    // A physical fluid/switch rewrite can preserve element types
                    // and chunk ownership while changing the same hash value.
                    CaptureCircuitCellValues(chunk, states, m_hostCircuitCellValues);
                }
                if (isCircuit != wasCircuit) {
                    m_hostTopologyChangedChunks.Add(chunk);
                }
            }

            // Queue or refresh the subscribed baseline before announcing scope
            // removals. A portal client may unload a stale circuit chunk when it
            // accepts the scope response, then briskly request an empty durable
            // baseline in the very next frame. Both messages cross the same
            // reliable channel, so this order makes the empty repair succeed.
            peer.PendingScopeTerrainChunks.Clear();
            peer.PendingScopeTerrainChunks.UnionWith(terrainScope);
            // Chunks leaving circuit scope are forgotten and removed. If such a chunk is still in
            // the terrain scope and captured empty, an empty TopologyChange snapshot is sent first
            // at m_lastCircuitStep, and its result is ignored.
            foreach (ChunkKey chunk in peer.CircuitScope.Where(key => !nextScope.Contains(key)).ToArray()) {
                if (terrainScope.Contains(chunk)
                    && m_captureStatesByChunk.TryGetValue(chunk, out var staleStates)
                    && staleStates.Count == 0) {
                    ulong _;
                    SendSnapshot(
                        clientId,
                        peer,
                        chunk,
                        m_lastCircuitStep,
                        CurrentHostTopologyTerrainSequence(chunk),
                        CurrentHostTopologyGeneration(chunk),
                        staleStates,
                        SnapshotReason.TopologyChange,
                        out _);
                }
                ForgetPeerChunk(peer, chunk);
                peer.CircuitScope.Remove(chunk);
            }
            // Chunks that newly have a circuit are marked InitialScope so a later sync pass sends
            // their first full snapshot.
            foreach (ChunkKey chunk in nextScope.Where(key => !peer.CircuitScope.Contains(key))) {
                MarkNeedsFullSnapshot(peer, chunk, SnapshotReason.InitialScope);
            }

            // RequiredTerrainSequence is the highest transport terrain sequence in the terrain
            // scope, or 0 when it is empty. Sequences 3, 9 and 4 give 9.
            var response = new Protocol.Circuit.CircuitScopeSnapshot {
                Epoch = m_epoch,
                RequestId = requestId,
                RequiredTerrainSequence = terrainScope.Count == 0
                    ? 0L
                    : terrainScope.Max(key => m_transport.TerrainSequenceForChunk(key)),
            };
            // Every terrain chunk gets a topology entry, sorted by X and then Z. Only circuit
            // chunks are also listed in Chunks, as cloned keys.
            foreach (ChunkKey chunk in terrainScope.OrderBy(key => key.X).ThenBy(key => key.Z)) {
                var topology = new Protocol.Circuit.CircuitChunkTopology {
                    Key = new Protocol.Circuit.CircuitChunkKey { X = chunk.X, Z = chunk.Z },
                    Generation = m_hostTopologyGenerations[chunk],
                    TerrainSequence = CurrentHostTopologyTerrainSequence(chunk),
                    HasCircuit = nextScope.Contains(chunk),
                };
                response.Topologies.Add(topology);
                if (topology.HasCircuit) {
                    response.Chunks.Add(topology.Key.Clone());
                }
            }

            var batch = new Protocol.Circuit.CircuitSyncBatch {
                Epoch = m_epoch,
                HostCircuitStep = m_lastCircuitStep,
            };
            AddPayload(batch, Protocol.MessageType.CircuitScopeSnapshot, response);
            // On a failed send the pending request id and the committed scope stay unchanged, but
            // the removals from CircuitScope and the new PendingScopeTerrainChunks above are
            // already applied.
            if (!SendBatch(clientId, batch)) {
                Warn("Circuit scope response could not be queued for client " + clientId + ".");
                return;
            }
            // The scope is replaced only after the response is queued, so the committed scope
            // matches what the client was told.
            peer.CircuitScope.Clear();
            peer.CircuitScope.UnionWith(nextScope);
            peer.PendingScopeRequestId = requestId;
            // Service any required repairs in this same host tick.
            m_nextSyncMs = 0L;
        }
    }
}
