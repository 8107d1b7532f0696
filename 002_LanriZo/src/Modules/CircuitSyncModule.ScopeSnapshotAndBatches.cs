/*
 * Applies host circuit data on the client and checks client repair reports on the host.
 * HandleBatch drops batches from a foreign epoch and sends each payload, in order, to its handler.
 * RegisterRepairBarrier and QueueSnapshotPart share m_snapshotAssemblies, keyed by snapshot id:
 * either one may create an assembly, and a later barrier or part with conflicting metadata
 * discards it. ProcessPendingScopeSnapshot consumes the single m_pendingScopeSnapshot and puts it
 * back when terrain or baseline capture is not ready, so a later call retries. Most of these
 * client paths end by calling RefreshClientStepBarrier so the step barrier sees the new assembly
 * or scope state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using LanriZo.Protocol;
using LanriZo.Protocol.Circuit;
using LanriZo.Terrain;

namespace LanriZo.Modules;

public sealed partial class CircuitSyncModule : IMultiplayerModule
{
    /// <summary>
    /// Installs a queued scope snapshot in one pass: it records topology stamps, captures local
    /// baseline cell values, removes per-chunk client state for chunks leaving circuit scope, and
    /// replaces the scope sets. Every early return leaves the snapshot pending again, so this is
    /// safe to call every tick until it succeeds.
    /// </summary>
    private void ProcessPendingScopeSnapshot()
    {
        if (m_pendingScopeSnapshot == null)
        {
            return;
        }

        CircuitScopeSnapshot snapshot = m_pendingScopeSnapshot;
        // The field is cleared before the checks. Each failure path below must therefore restore
        // it, and all three do.
        m_pendingScopeSnapshot = null;
        if (!ClientScopeTerrainReady(snapshot, out string waitReason))
        {
            m_pendingScopeSnapshot = snapshot;
            // The reason names the first lagging chunk with its local and required terrain
            // sequence, for example "scope-terrain-wait:" followed by the key, "local=4
            // required=6".
            m_clientSimulationBlockReason = "scope-terrain-wait:" + waitReason;
            return;
        }

        // Two scopes are built: topologyScope holds every topology that has a key, and
        // nextCircuitScope holds only those with HasCircuit. A chunk can therefore be tracked for
        // topology and baseline while having no circuit authority.
        HashSet<ChunkKey> nextCircuitScope = new HashSet<ChunkKey>();
        HashSet<ChunkKey> topologyScope = new HashSet<ChunkKey>();
        foreach (CircuitChunkTopology topology in snapshot.Topologies)
        {
            if (topology.Key == null)
            {
                continue;
            }

            ChunkKey key = new ChunkKey(topology.Key.X, topology.Key.Z);
            topologyScope.Add(key);
            long requiredTerrainSequence = RequiredClientTerrainSequence(topology.TerrainSequence);
            // Example: the snapshot requires terrain 10 and the chunk is dirty locally at 12. The
            // condition is false, so the stored generation and sequence stay at the newer local
            // values. A clean chunk, or one dirty at 10 or lower, takes the snapshot's values.
            if (!m_clientTopologyDirtyChunks.Contains(key) || CurrentClientTopologyTerrainSequence(key) <= requiredTerrainSequence)
            {
                // A rapid block edit may be accepted after this scope topology was queued.
                // Keep that newer local dirty stamp; otherwise the immediate hello would
                // request based on the older terrain and force a second topology pass.
                m_clientTopologyGenerations[key] = topology.Generation;
                m_clientTopologyTerrainSequences[key] = requiredTerrainSequence;
            }
            if (topology.HasCircuit)
            {
                nextCircuitScope.Add(key);
            }
        }

        // m_chunks is reused as the capture input list. Both capture dictionaries are cleared
        // first so that results from a previous attempt cannot leak into this one.
        m_chunks.Clear();
        m_chunks.AddRange(topologyScope);
        m_captureStatesByChunk.Clear();
        m_captureErrorsByChunk.Clear();
        // An empty topology scope skips capture entirely. The dictionaries then stay empty and the
        // method goes on to clear scope.
        if (m_chunks.Count > 0 && !m_world.TryCaptureChunksBestEffort(m_chunks, m_captureStatesByChunk, m_captureErrorsByChunk, out string captureError))
        {
            Warn("Client circuit scope baseline capture failed: " + captureError);
            m_pendingScopeSnapshot = snapshot;
            return;
        }

        // Any per-chunk capture error defers the whole snapshot rather than installing a partial
        // baseline.
        if (m_captureErrorsByChunk.Count > 0)
        {
            Warn("Client circuit scope baseline capture skipped " + m_captureErrorsByChunk.Count + " chunk(s).");
            m_pendingScopeSnapshot = snapshot;
            return;
        }

        // Only snapshots with a nonzero RequestId reset full-scope snapshot tracking, recovery and
        // requested-scope bookkeeping; other snapshots only update scope membership.
        if (snapshot.RequestId != 0)
        {
            // SetEquals is false whenever the sets differ, shrinking included. A full-scope
            // snapshot becomes pending on any change that leaves at least one circuit chunk. The
            // int.MinValue step and zero minimum step restart the filtering that QueueSnapshotPart
            // applies while a full-scope snapshot is pending.
            bool scopeGrew = !nextCircuitScope.SetEquals(m_clientCircuitScope);
            m_clientFullScopeSnapshotApplied.Clear();
            m_clientFullScopeSnapshotPending = scopeGrew && nextCircuitScope.Count > 0;
            m_clientFullScopeSnapshotStep = int.MinValue;
            m_clientFullScopeSnapshotMinimumStep = 0;

            // A full scope snapshot replaces every authoritative value in the scope. Recovery
            // timing belongs to the old authority stream and must not carry across the replacement;
            // it can otherwise schedule a repair for the chunk that was authoritative immediately
            // after seeing its old checkpoint, while scopes with no checkpoint remain unrequested.
            m_clientElementRecovery.Clear();
            // Setting the check time to now (the clock scaled to milliseconds) makes the next
            // full-scope check due immediately.
            m_nextClientFullScopeCheckMs = (long)(m_clock() * 1000.0);
        }

        // Baseline values are recorded for every captured topology chunk, including chunks with no
        // circuit.
        foreach (ChunkKey key in topologyScope)
        {
            if (m_captureStatesByChunk.TryGetValue(key, out List<CircuitElementState> localStates))
            {
                CaptureCircuitCellValues(key, localStates, m_clientCircuitCellValues);
            }
        }
        PruneSnapshotsOutsideCircuitScope(nextCircuitScope);
        // The keys are copied with ToArray before the loop. These are chunks that lose circuit
        // authority; their authoritative world states are cleared only when the chunk also left
        // topology scope, which the comment below explains.
        foreach (ChunkKey key in m_clientCircuitScope.Where(key => !nextCircuitScope.Contains(key)).ToArray())
        {
            // A chunk manager may collapse while its last baseline is encoded. Never replay that
            // detached state into the world; the next host inventory/unload handling owns the chunk.
            if (!topologyScope.Contains(key))
            {
                m_world.ClearAuthoritativeStatesForChunk(key);
            }
            m_clientInitializedScope.Remove(key);
            m_clientElementRecovery.Remove(key);
            m_clientChunkBoundaries.Remove(key);
            m_clientChunkCommittedEventSequences.Remove(key);
            m_clientRepairRequests.Remove(key);
            m_clientEventTopologyResyncRequests.Remove(key);
        }

        // Event X and Z are shifted right by 4, so chunks are 16 cells wide and negative
        // coordinates floor: X=35 maps to chunk 2 and X=-1 maps to chunk -1. Deferred events
        // landing outside the new circuit scope are discarded.
        m_deferredEvents.RemoveAll(circuitEvent => !nextCircuitScope.Contains(new ChunkKey(circuitEvent.X >> 4, circuitEvent.Z >> 4)));

        if (snapshot.RequestId != 0)
        {
            // The requested scope becomes the wider topology scope, not the circuit scope. Marking
            // it acknowledged and requested, with no pending request id, ends the outstanding
            // scope request.
            m_clientRequestedScope.Clear();
            m_clientRequestedScope.UnionWith(topologyScope);
            m_clientScopeAcknowledged = true;
            m_clientScopeRequested = true;
            m_clientPendingScopeRequestId = 0;
        }

        m_clientCircuitScope.Clear();
        m_clientCircuitScope.UnionWith(nextCircuitScope);
        m_clientDesiredCircuitScope.Clear();
        m_clientDesiredCircuitScope.UnionWith(nextCircuitScope);
        // Initialized chunks keep their status only while still in circuit scope. Newly added
        // chunks stay uninitialized until a full snapshot installs them.
        m_clientInitializedScope.IntersectWith(nextCircuitScope);

        if (snapshot.RequestId != 0)
        {
            // Latest full snapshot stamps are dropped for chunks leaving circuit scope, so they do
            // not outlive scope membership.
            foreach (ChunkKey staleKey in m_clientLatestFullSnapshots.Keys.Where(key => !nextCircuitScope.Contains(key)).ToArray())
            {
                m_clientLatestFullSnapshots.Remove(staleKey);
            }
        }

        if (snapshot.RequestId != 0 && nextCircuitScope.Count > 0)
        {
            long now = (long)(m_clock() * 1000.0);
            // If a full-scope snapshot set is already available, the next request waits the normal
            // refresh interval; otherwise it is retried after 2000 ms.
            m_nextClientFullScopeSnapshotRequestMs = TryGetClientFullScopeSnapshotSet(out _, out _, out _)
                ? now + ClientFullScopeSnapshotRefreshMs
                : now + 2000;
        }

        // Both refreshes run only after every scope set has been replaced.
        RefreshClientStepBarrier();
        UpdateClientSimulationClock();
    }

    /// <summary>
    /// Returns false at the first keyed topology whose local terrain sequence, as reported by the
    /// transport, is below the required one, and names it in waitReason. A null snapshot gives
    /// false with an empty reason. A snapshot with no keyed topologies gives true.
    /// </summary>
    private bool ClientScopeTerrainReady(CircuitScopeSnapshot snapshot, out string waitReason)
    {
        waitReason = string.Empty;
        if (snapshot == null) return false;
        foreach (CircuitChunkTopology topology in snapshot.Topologies)
        {
            if (topology.Key == null)
            {
                continue;
            }
            ChunkKey key = new ChunkKey(topology.Key.X, topology.Key.Z);
            long requiredSequence = RequiredClientTerrainSequence(topology.TerrainSequence);
            long localSequence = m_transport.TerrainSequenceForChunk(key);
            if (localSequence >= requiredSequence)
            {
                continue;
            }
            waitReason = key + " local=" + localSequence + " required=" + requiredSequence;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Drops all host-side bookkeeping a peer holds for one chunk: last states and element types,
    /// the needs-full flag (through ClearNeedsFullSnapshot), and pending repair requests with their
    /// reasons.
    /// </summary>
    private void ForgetPeerChunk(PeerState peer, ChunkKey key)
    {
        peer.LastStates.Remove(key);
        peer.LastElementTypes.Remove(key);
        ClearNeedsFullSnapshot(peer, key);
        peer.RepairRequests.Remove(key);
        peer.RepairRequestReasons.Remove(key);
    }

    /// <summary>
    /// Host side: matches a client's repair-applied report to the boundary recorded when that
    /// snapshot was sent. A wrong epoch, an unknown snapshot id or a different chunk is ignored
    /// silently, and the recorded boundary is kept.
    /// </summary>
    private void HandleRepairApplied(int clientId, CircuitRepairApplied report)
    {
        if (report == null || report.Epoch != m_epoch)
        {
            return;
        }

        ChunkKey key = new ChunkKey(report.ChunkX, report.ChunkZ);
        PeerState peer = GetPeerState(clientId);
        if (!peer.SnapshotBoundaries.TryGetValue(report.SnapshotId, out SnapshotBoundary sent) || !sent.Chunk.Equals(key))
        {
            return;
        }

        HashBoundary expected = sent.Boundary;
        // A boundary mismatch only warns and keeps the record. The committed sequence is compared
        // after an unchecked cast to int, so only its low 32 bits must match the report's value.
        if (expected.TerrainSequence != report.TerrainSequence
            || expected.TopologyGeneration != report.TopologyGeneration
            || sent.ChunkCommittedEventSequence != report.ChunkCommittedEventSequence
            || unchecked((int)expected.CommittedEventSequence) != report.LastCommittedEventSequence
            || expected.TimelineGeneration != report.TimelineGeneration)
        {
            Warn("Circuit repair acknowledgment has a mismatched snapshot boundary.");
            return;
        }

        // A pause-barrier snapshot is accepted only while that peer's barrier is active, at the
        // same step and timeline generation, and for a chunk in the barrier set that matches the
        // recorded barrier chunk.
        bool pauseBarrier = peer.PauseBarrierSnapshots.TryGetValue(report.SnapshotId, out ChunkKey barrierChunk);
        if (pauseBarrier
            && (!peer.PauseBarrierActive
                || peer.PauseBarrierStep != expected.Step
                || peer.PauseBarrierTimelineGeneration != expected.TimelineGeneration
                || !peer.PauseBarrierChunks.Contains(key)
                || !barrierChunk.Equals(key)))
        {
            Warn("Circuit pause barrier acknowledgment is outside the active paused scope.");
            return;
        }

        // When the client applied the snapshot at a different step, all records for this snapshot
        // id are dropped and counted. Only a pause-barrier chunk is then marked for a full
        // snapshot and loses its applied flag; other chunks get no repair queued here.
        if (expected.Step != report.ClientCircuitStep || sent.ChunkCommittedEventSequence != report.ChunkCommittedEventSequence)
        {
            peer.SnapshotBoundaries.Remove(report.SnapshotId);
            peer.PauseBarrierSnapshots.Remove(report.SnapshotId);
            peer.PauseBarrierSnapshotTimes.Remove(report.SnapshotId);
            m_hostRepairAckStepMismatches++;
            if (pauseBarrier)
            {
                MarkNeedsFullSnapshot(peer, key, SnapshotReason.RepairAckMismatch);
                peer.PauseBarrierApplied.Remove(key);
            }
            return;
        }

        // From here the snapshot counts as acknowledged whatever the hash result, so its records
        // are removed first.
        peer.SnapshotBoundaries.Remove(report.SnapshotId);
        peer.PauseBarrierSnapshots.Remove(report.SnapshotId);
        peer.PauseBarrierSnapshotTimes.Remove(report.SnapshotId);

        // On a hash mismatch, a pause-barrier chunk is sent back to needing a full snapshot. A
        // normal chunk gets a repair queued instead.
        if (expected.Hash != report.StateHash)
        {
            m_hostRepairAckHashMismatches++;
            LogCircuitHashDiagnostic("event=repair-ack-mismatch clientId=" + clientId + " snapshotId=" + report.SnapshotId + " snapshotKind=" + (sent.Full ? "full" : "delta") + " snapshotReason=" + (sent.Reason.HasValue ? sent.Reason.Value.ToString() : "delta") + " chunk=" + key + " hostStep=" + expected.Step + " terrain=" + expected.TerrainSequence + " topology=" + expected.TopologyGeneration + " committedSequence=" + expected.CommittedEventSequence + " timeline=" + expected.TimelineGeneration + " states=" + sent.StateCount + " hostHash=" + FormatHash(expected.Hash) + " clientHash=" + FormatHash(report.StateHash));
            if (pauseBarrier)
            {
                MarkNeedsFullSnapshot(peer, key, SnapshotReason.RepairAckMismatch);
                peer.PauseBarrierApplied.Remove(key);
            }
            else
            {
                QueueRepair(peer, key, SnapshotReason.RepairAckMismatch);
            }
            return;
        }

        // A matching hash on a pause-barrier snapshot marks the chunk as applied and clears its
        // needs-full flag.
        if (pauseBarrier)
        {
            ClearNeedsFullSnapshot(peer, key);
            peer.PauseBarrierApplied.Add(key);
        }
    }

    /// <summary>
    /// A client that is not hosting adopts the epoch of the first batch it sees while its epoch is
    /// 0. After that, any batch from another epoch is dropped whole. A malformed payload throws
    /// from ParseFrom, which stops the payloads after it in the same batch.
    /// </summary>
    private void HandleBatch(CircuitSyncBatch batch)
    {
        if (batch == null)
        {
            return;
        }
        if (!m_transport.IsHosting && m_epoch == 0)
        {
            m_epoch = batch.Epoch;
        }
        if (batch.Epoch != m_epoch)
        {
            return;
        }

        foreach (CircuitPayload payload in batch.Payloads)
        {
            switch ((MessageType)payload.MessageType)
            {
                case MessageType.CircuitClock:
                    ApplyClock(CircuitClock.Parser.ParseFrom(payload.Payload));
                    break;
                case MessageType.CircuitSnapshotPart:
                    QueueSnapshotPart(CircuitSnapshotPart.Parser.ParseFrom(payload.Payload));
                    break;
                case MessageType.CircuitScopeSnapshot:
                    ApplyScopeSnapshot(CircuitScopeSnapshot.Parser.ParseFrom(payload.Payload));
                    break;
                case MessageType.CircuitOperationResult:
                    ApplyOperationResult(CircuitOperationResult.Parser.ParseFrom(payload.Payload));
                    break;
                case MessageType.CircuitRepairBarrier:
                    RegisterRepairBarrier(CircuitRepairBarrier.Parser.ParseFrom(payload.Payload));
                    break;
                case MessageType.CircuitEventBatch:
                    ApplyEventBatch(CircuitEventBatch.Parser.ParseFrom(payload.Payload));
                    break;
                case MessageType.CircuitHashCheckpoint:
                    QueueHashCheckpoint(CircuitHashCheckpoint.Parser.ParseFrom(payload.Payload));
                    break;
                default:
                    Warn("Client ignored unknown circuit batch payload " + payload.MessageType + ".");
                    break;
            }
        }
    }

    /// <summary>
    /// Accepts a barrier only with PartCount from 1 to 4096 and the current epoch. It pre-creates
    /// or checks the assembly that the parts following it will fill.
    /// </summary>
    private void RegisterRepairBarrier(CircuitRepairBarrier barrier)
    {
        if (barrier == null || barrier.Epoch != m_epoch || barrier.PartCount == 0 || barrier.PartCount > 4096)
        {
            return;
        }
        ChunkKey key = new ChunkKey(barrier.ChunkX, barrier.ChunkZ);
        // Once scope is acknowledged, barriers for chunks outside circuit scope are dropped unless
        // their reason is exactly "full" (ordinal comparison).
        if (m_clientScopeAcknowledged && !m_clientCircuitScope.Contains(key) && !string.Equals(barrier.Reason, "full", StringComparison.Ordinal))
        {
            return;
        }
        // The host sends this no-response barrier as a small metadata packet immediately followed by
        // its part stream. It gives the client an explicit handshake that a repair/full response is
        // expected for the chunk without forcing us to infer authority from the client loaded-chunk scope.
        ulong snapshotId = barrier.SnapshotId;
        bool full = string.Equals(barrier.Reason, "full", StringComparison.Ordinal);
        // A full barrier that is older than the full snapshot already remembered for this chunk is
        // ignored.
        if (full && IsOlderThanClientFullSnapshot(key, m_timelineGeneration, barrier.HostCircuitStep, barrier.SnapshotId))
        {
            return;
        }
        // A delta snapshot is a scheduled/throttled refresh for a visible chunk. If this chunk was
        // never installed by the client, keep the request retryable instead of creating an
        // acknowledgment for a local-only baseline the host never seeded.
        if (!full && !m_clientInitializedScope.Contains(key) && !m_clientFullScopeSnapshotPending)
        {
            return;
        }
        if (!m_snapshotAssemblies.TryGetValue(snapshotId, out SnapshotAssembly assembly))
        {
            // When the pending limit is reached, a full-scope refresh is requested instead of
            // adding another assembly.
            if (m_snapshotAssemblies.Count >= PendingSnapshotLimit)
            {
                BeginClientFullScopeSnapshotRefresh((long)(m_clock() * 1000.0), "snapshot-queue-limit");
                return;
            }
            assembly = new SnapshotAssembly
            {
                Epoch = barrier.Epoch,
                SnapshotId = barrier.SnapshotId,
                HostStep = barrier.HostCircuitStep,
                ChunkX = barrier.ChunkX,
                ChunkZ = barrier.ChunkZ,
                PartCount = (int)barrier.PartCount,
                CreatedMs = (long)(m_clock() * 1000.0),
                Full = full
            };
            m_snapshotAssemblies.Add(snapshotId, assembly);
        }
        else if (assembly.PartCount != (int)barrier.PartCount || assembly.HostStep != barrier.HostCircuitStep || assembly.ChunkX != barrier.ChunkX || assembly.ChunkZ != barrier.ChunkZ)
        {
            m_snapshotAssemblies.Remove(snapshotId);
            Warn("Circuit repair barrier metadata conflicts with pending snapshot parts.");
        }

        RefreshClientStepBarrier();
    }

    /// <summary>
    /// Validates one part and files it into its assembly by snapshot id. Indices must be below
    /// PartCount, and PartCount at most 4096; PartCount 3 accepts indices 0, 1 and 2.
    /// </summary>
    private void QueueSnapshotPart(CircuitSnapshotPart part)
    {
        if (part == null || part.Epoch != m_epoch || part.PartCount == 0 || part.PartCount > 4096 || part.PartIndex >= part.PartCount)
        {
            return;
        }
        // Parts from an older timeline are dropped. While a full-scope snapshot is pending, parts
        // from the same timeline with a host step below the minimum step are dropped too.
        if (part.TimelineGeneration < m_timelineGeneration
            || (m_clientFullScopeSnapshotPending
                && part.TimelineGeneration == m_timelineGeneration
                && part.HostCircuitStep < m_clientFullScopeSnapshotMinimumStep))
        {
            return;
        }
        ChunkKey key = new ChunkKey(part.ChunkX, part.ChunkZ);
        // Once scope is acknowledged, delta parts outside circuit scope are ignored. Full parts
        // are accepted for any chunk.
        if (m_clientScopeAcknowledged && !m_clientCircuitScope.Contains(key) && !part.Full)
        {
            return;
        }
        if (part.Full)
        {
            if (IsOlderThanClientFullSnapshot(key, part.TimelineGeneration, part.HostCircuitStep, part.SnapshotId))
            {
                return;
            }
        }
        else if ((!m_clientInitializedScope.Contains(key) && !m_clientFullScopeSnapshotPending)
            || (m_clientLatestFullSnapshots.TryGetValue(key, out SnapshotVersion latestFull)
                && latestFull.TimelineGeneration == part.TimelineGeneration
                && part.HostCircuitStep <= latestFull.HostStep))
        {
            // A delta snapshot is explicitly defined as an update to a client with a full-state
            // baseline. This also rejects a late scheduled refresh that was started before the
            // client's installed full snapshot.
            return;
        }
        // The first barrier or part for a snapshot id creates the assembly, subject to the same
        // pending limit as barriers.
        if (!m_snapshotAssemblies.TryGetValue(part.SnapshotId, out SnapshotAssembly assembly))
        {
            if (m_snapshotAssemblies.Count >= PendingSnapshotLimit)
            {
                BeginClientFullScopeSnapshotRefresh((long)(m_clock() * 1000.0), "snapshot-queue-limit");
                return;
            }
            assembly = new SnapshotAssembly
            {
                Epoch = part.Epoch,
                SnapshotId = part.SnapshotId,
                HostStep = part.HostCircuitStep,
                ChunkX = part.ChunkX,
                ChunkZ = part.ChunkZ,
                PartCount = (int)part.PartCount,
                LastCommittedEventSequence = part.LastCommittedEventSequence,
                ChunkCommittedEventSequence = part.ChunkCommittedEventSequence,
                TimelineGeneration = part.TimelineGeneration,
                HasContext = true,
                CreatedMs = (long)(m_clock() * 1000.0),
                RequiredTerrainSequence = part.RequiredTerrainSequence,
                RequiredTopologyGeneration = part.RequiredTopologyGeneration
            };
            assembly.Full = part.Full;
            m_snapshotAssemblies.Add(part.SnapshotId, assembly);
        }
        // Any metadata disagreement, or a negative required terrain sequence, discards the
        // assembly and clears m_clientScopeRequested.
        if (assembly.PartCount != (int)part.PartCount || assembly.ChunkX != part.ChunkX || assembly.ChunkZ != part.ChunkZ || assembly.HostStep != part.HostCircuitStep || assembly.Full != part.Full
            || (assembly.HasContext && (assembly.LastCommittedEventSequence != part.LastCommittedEventSequence
                || assembly.ChunkCommittedEventSequence != part.ChunkCommittedEventSequence
                || assembly.TimelineGeneration != part.TimelineGeneration
                || assembly.RequiredTerrainSequence != part.RequiredTerrainSequence
                || assembly.RequiredTopologyGeneration != part.RequiredTopologyGeneration))
            || part.RequiredTerrainSequence < 0)
        {
            m_snapshotAssemblies.Remove(part.SnapshotId);
            // Do not allow a corrupt part sequence to silently time out into a merged-enough
            // snapshot. Force the scope path to request the missing chunk again.
            m_clientScopeRequested = false;
            Warn("Circuit snapshot parts disagree on metadata.");
            return;
        }
        // RememberClientFullSnapshot runs as each full part is accepted, not once the snapshot is
        // complete.
        if (part.Full)
        {
            // The receive-order stamp must advance before a large full snapshot is applied.
            // Otherwise a scheduled delta can finish after the full part stream and replace newer
            // states.
            RememberClientFullSnapshot(key, part.TimelineGeneration, part.HostCircuitStep, part.SnapshotId);
        }
        // When HasContext was already set, the check above has proved these values equal. The copy
        // therefore only fills in context for an assembly that a barrier created.
        assembly.LastCommittedEventSequence = part.LastCommittedEventSequence;
        assembly.ChunkCommittedEventSequence = part.ChunkCommittedEventSequence;
        assembly.TimelineGeneration = part.TimelineGeneration;
        assembly.HasContext = true;
        assembly.RequiredTerrainSequence = part.RequiredTerrainSequence;
        assembly.RequiredTopologyGeneration = part.RequiredTopologyGeneration;
        // Parts are stored by index, so a repeated index replaces the earlier part. The received
        // counter still counts every accepted part, duplicates included.
        assembly.Parts[(int)part.PartIndex] = part;
        m_clientSnapshotPartsReceived++;
        // Any stored boundary for this chunk is dropped because a newer snapshot is now arriving
        // for it.
        m_clientChunkBoundaries.Remove(new ChunkKey(part.ChunkX, part.ChunkZ));
        RefreshClientStepBarrier();
    }
}
