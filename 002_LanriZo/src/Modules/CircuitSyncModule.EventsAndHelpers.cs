/*
 * Keeps the client's circuit simulation in step with the host and routes circuit traffic between
 * them. Host event batches are merged into a deferred queue ordered by target step. Events that
 * arrive too late, or that overflow the queue, are replaced by requests for fresh chunk snapshots.
 * The client's own interaction requests are tracked in m_pendingOperations until a host result
 * either clears them or is parked in m_deferredOperationResults to wait for terrain, timeline or
 * topology to catch up. UpdateClientSimulationClock decides each tick whether the local circuit
 * clock may run. A session change wipes all of this shared state back to its start values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Engine;
using Game;
using GameEntitySystem;
using Google.Protobuf;
using SuAPI;
using LanriZo.Protocol;
using LanriZo.Protocol.Circuit;
using LanriZo.Terrain;

namespace LanriZo.Modules;

/// <summary>
/// Keeps circuit device actuation on the host and applies durable event batches on clients.
/// </summary>
public sealed partial class CircuitSyncModule : IMultiplayerModule
{
    void IMultiplayerModule.Tick(in ModuleTickContext tick) => Tick(tick);

    /// <summary>
    /// Builds m_deferredEvents as a list sorted by HostCircuitStep, then by operation sequence. A
    /// repeated OperationSequence is treated as a later schedule, commit or cancel of an event
    /// already queued, not as a new entry.
    /// </summary>
    private void ApplyEventBatch(CircuitEventBatch batch)
    {
        // A null batch, a batch from another epoch, or an empty batch is ignored as a whole, and
        // the step barrier is not refreshed.
        if (batch == null || batch.Epoch != m_epoch || batch.Events.Count == 0) return;
        foreach (CircuitEvent circuitEvent in batch.Events)
        {
            // Events from an older timeline generation are dropped without a warning.
            if (circuitEvent.TimelineGeneration < m_timelineGeneration) continue;
            if (circuitEvent.HostCircuitStep <= 0) { Warn("Host circuit operation has an invalid target step."); continue; }
            // A match here means the host is sending a later state of an event the client already
            // holds.
            CircuitEvent existing = m_deferredEvents.FirstOrDefault(item => item.OperationSequence == circuitEvent.OperationSequence);
            if (existing != null)
            {
                // An update must keep the original target step and timeline generation. On a
                // mismatch the queued entry is left unchanged.
                if (existing.HostCircuitStep != circuitEvent.HostCircuitStep || existing.TimelineGeneration != circuitEvent.TimelineGeneration)
                    Warn("Circuit operation schedule and commit disagree on event identity.");
                else if (circuitEvent.Cancelled || circuitEvent.Committed)
                {
                    // The protobuf merge copies the set fields of the update into the queued
                    // entry, so a Committed or Cancelled flag is added to it in place.
                    existing.MergeFrom(circuitEvent);
                    // After the merge the barrier is refreshed, except when the update is a
                    // cancellation and the merged entry is committed.
                    if (!circuitEvent.Cancelled || !existing.Committed) RefreshClientStepBarrier();
                }
                continue;
            }
            // An arithmetic shift by 4 maps block coordinates to 16-wide chunks and rounds down
            // for negatives. For example, X = -1 gives chunk -1 and X = 17 gives chunk 1.
            var key = new ChunkKey(circuitEvent.X >> 4, circuitEvent.Z >> 4);
            bool alreadyQueued = m_deferredEvents.Any(item => item.OperationSequence == circuitEvent.OperationSequence);
            if (alreadyQueued) continue;
            // When the queue is full the event is not stored. The whole chunk is re-requested from
            // the host instead, so the client state is rebuilt from a snapshot.
            if (m_deferredEvents.Count >= MaximumPendingOperations)
            {
                Warn("Client circuit event queue is full; requesting authoritative state for " + key.ToString() + ".");
                RequestChunkSnapshot(key, false);
                continue;
            }
            // Falls back to m_lastCircuitStep when the world clock cannot be read.
            int clientStep = m_world.TryGetClock(out int step, out _, out _, out _, out _) ? step : m_lastCircuitStep;
            // Only committed events whose target step the client has already reached or passed
            // take the late path. A scheduled event with a past step is still queued.
            if (circuitEvent.Committed && circuitEvent.HostCircuitStep <= clientStep) { HandleLateCircuitEvent(circuitEvent); continue; }
            // The clone keeps later MergeFrom calls on the queued entry from changing the incoming
            // batch.
            var copy = circuitEvent.Clone();
            // Finds the first entry that must run after the new event. Equal keys are placed after
            // the existing entries. For example, with queued steps [5, 7], an event for step 6
            // goes in at index 1, and one for step 9 gives -1 and is appended.
            int insertIndex = m_deferredEvents.FindIndex(item =>
                item.HostCircuitStep > copy.HostCircuitStep ||
                (item.HostCircuitStep == copy.HostCircuitStep && CompareOperationSequence(item.OperationSequence, copy.OperationSequence) > 0));
            if (insertIndex < 0) m_deferredEvents.Add(copy); else m_deferredEvents.Insert(insertIndex, copy);
        }
        // While the host clock is paused or accelerated, m_lastCircuitStep is raised to one step
        // before the furthest future event. For example, with the client at 10 and events at 12
        // and 15, it becomes at least 14.
        if (m_clientClockAccelerated || m_clientClockPaused)
        {
            int clientStep = m_world.TryGetClock(out int step, out _, out _, out _, out _) ? step : m_lastCircuitStep;
            foreach (CircuitEvent item in m_deferredEvents)
                if (item.HostCircuitStep > clientStep) m_lastCircuitStep = Math.Max(m_lastCircuitStep, item.HostCircuitStep - 1);
        }
        RefreshClientStepBarrier();
    }

    /// <summary>
    /// Records a committed late event per chunk and moves the client's committed sequence forward.
    /// A cancelled event is only rejected. Committed events, and events that are neither committed
    /// nor cancelled, both drop the chunk boundary and request a fresh snapshot.
    /// </summary>
    private void HandleLateCircuitEvent(CircuitEvent circuitEvent)
    {
        var key = new ChunkKey(circuitEvent.X >> 4, circuitEvent.Z >> 4);
        if (circuitEvent.Committed)
        {
            // Uses wrap-around comparison, so the sequence keeps advancing across the uint
            // overflow.
            if (IsNewerEventSequence(circuitEvent.CommittedEventSequence, unchecked((uint)m_clientLastCommittedEventSequence)))
                m_clientLastCommittedEventSequence = unchecked((int)circuitEvent.CommittedEventSequence);
            if (!m_lateCommittedOperations.TryGetValue(key, out List<CircuitEvent> committed))
            {
                committed = new List<CircuitEvent>();
                m_lateCommittedOperations.Add(key, committed);
            }
            // Entries are deduplicated by committed sequence, so a repeated delivery is stored
            // only once.
            if (!committed.Any(item => item.CommittedEventSequence == circuitEvent.CommittedEventSequence))
                committed.Add(circuitEvent.Clone());
        }
        else if (circuitEvent.Cancelled) { RejectCancelledOperation(circuitEvent); return; }
        // Without a boundary, an initialized chunk with no pending snapshot fails the readiness
        // check in UpdateClientSimulationClock, so the local clock holds until the snapshot
        // arrives.
        m_clientChunkBoundaries.Remove(key);
        RequestChunkSnapshot(key, false);
        Warn("Circuit operation arrived after its target step at " + key.ToString() + "; deferred confirmation to a fresh authoritative circuit snapshot.");
    }

    /// <summary>
    /// Zero means "no sequence": a zero candidate is never newer, and any non-zero candidate beats
    /// a zero current. Otherwise the signed difference decides. For example, current 0xFFFFFFFF and
    /// candidate 2 gives 3, which counts as newer, while candidate 5 against current 10 gives -5.
    /// </summary>
    private static bool IsNewerEventSequence(uint candidate, uint current)
    {
        if (candidate == 0U) return false;
        if (current == 0U) return true;
        return unchecked((int)(candidate - current)) > 0;
    }

    /// <summary>
    /// Handles host answers only for requests still in m_pendingOperations. A rejection is applied
    /// only once terrain, timeline and topology on the client match the host's view. Results the
    /// client is not yet ready for are parked, and stale ones are rejected against local state.
    /// </summary>
    private void ApplyOperationResult(CircuitOperationResult result)
    {
        if (result == null || !m_pendingOperations.ContainsKey(result.RequestId)) return;
        // A result from another epoch cannot be checked against this world, so the request is
        // dropped and its local preview is undone.
        if (result.Epoch != m_epoch)
        {
            m_pendingOperations.Remove(result.RequestId);
            m_presentation.RejectPresentation(unchecked((long)result.RequestId));
            return;
        }
        if (result.Accepted)
        {
            return;
        }
        var key = new ChunkKey(result.X >> 4, result.Z >> 4);
        // The client terrain has not yet reached the host's required sequence, so the result is
        // parked once per RequestId. When the deferred list is full, the result is not stored.
        if (m_transport.TerrainSequence < RequiredClientTerrainSequence(result.RequiredTerrainSequence))
        {
            if (!m_deferredOperationResults.Any(item => item.RequestId == result.RequestId) &&
                m_deferredOperationResults.Count < MaximumPendingOperations)
                m_deferredOperationResults.Add(result.Clone());
            return;
        }
        // The host answered on a newer timeline than the client has, so the result waits like a
        // terrain lag.
        if (result.TimelineGeneration > m_timelineGeneration)
        {
            if (!m_deferredOperationResults.Any(item => item.RequestId == result.RequestId) &&
                m_deferredOperationResults.Count < MaximumPendingOperations)
                m_deferredOperationResults.Add(result.Clone());
            return;
        }
        // Topology generations are tracked per chunk, so the comparison uses the chunk that holds
        // the target cell.
        long clientGeneration = CurrentClientTopologyGeneration(key);
        if (result.RequiredTopologyGeneration != clientGeneration)
        {
            // The client is behind the host. Clearing the scope flags and the refresh time makes
            // the client send a new scope request on its next pass.
            if (result.RequiredTopologyGeneration > clientGeneration)
            {
                if (!m_deferredOperationResults.Any(item => item.RequestId == result.RequestId) &&
                    m_deferredOperationResults.Count < MaximumPendingOperations)
                    m_deferredOperationResults.Add(result.Clone());
                m_clientScopeRequested = false; m_nextClientScopeRefreshMs = 0L;
            }
            else
            {
                // The client is already past the host's topology, so the result is stale. The
                // preview is rolled back to the cell value the client holds now, or to none if the
                // cell cannot be read.
                m_pendingOperations.Remove(result.RequestId);
                int? current = m_world.TryGetCellValue(result.X, result.Y, result.Z, out int localValue) ? localValue : (int?)null;
                m_presentation.RejectPresentation(unchecked((long)result.RequestId), current);
            }
            return;
        }
        // Timeline and topology must both match before pruning. A timeline
        // mismatch can share a topology generation after world replacement.
        if (result.TimelineGeneration < m_timelineGeneration)
        {
            m_pendingOperations.Remove(result.RequestId);
            m_presentation.RejectPresentation(unchecked((long)result.RequestId));
            return;
        }
        // Same timeline and topology: the rejection is final. The preview is set to the host's
        // cell value when the result carries one.
        m_pendingOperations.Remove(result.RequestId);
        int? expected = result.HasCellValue ? (int?)unchecked((int)result.CellValue) : null;
        m_presentation.RejectPresentation(unchecked((long)result.RequestId), expected);
    }

    /// <summary>
    /// Retries parked results whose terrain and topology requirements are now met. The loop runs
    /// backwards so that RemoveAt does not shift entries that have not been visited yet.
    /// </summary>
    private void ProcessDeferredAuthoritativeMessages()
    {
        for (int i = m_deferredOperationResults.Count - 1; i >= 0; i--)
        {
            CircuitOperationResult result = m_deferredOperationResults[i];
            var key = new ChunkKey(result.X >> 4, result.Z >> 4);
            if (result.RequiredTopologyGeneration <= CurrentClientTopologyGeneration(key) &&
                m_transport.TerrainSequence >= RequiredClientTerrainSequence(result.RequiredTerrainSequence))
            {
                // The entry is removed before the call so ApplyOperationResult can park it again,
                // for example on a newer timeline generation. A re-added entry lands past the
                // index being visited and is not seen again in this pass.
                m_deferredOperationResults.RemoveAt(i);
                ApplyOperationResult(result);
            }
        }
    }

    /// <summary>
    /// Sends a local circuit interaction to the host, stamped with the client's current circuit
    /// step and last round-trip time. Returns false when not an attached client, when the pending
    /// map is at MaximumPendingOperations, when the clock is unreadable, or when the send fails.
    /// </summary>
    private bool SubmitOperation(CircuitInteractionRequestData request)
    {
        if (m_transport == null || !m_transport.IsClient || !m_transport.IsClientCircuitAttached || m_pendingOperations.Count >= MaximumPendingOperations)
            return false;
        if (!m_world.TryGetClock(out int clientStep, out _, out _, out _, out string reason))
        {
            Warn("Circuit operation rejected because the local clock is unavailable: " + reason);
            return false;
        }
        var message = new CircuitEventRequest
        {
            RequestId = unchecked((ulong)request.RequestId),
            ClientCircuitStep = clientStep,
            RoundTripMs = m_transport.LastRoundTripMs,
            X = request.X,
            Y = request.Y,
            Z = request.Z,
            MountingFace = unchecked((uint)request.MountingFace),
            Operation = unchecked((CircuitOperation)request.Kind),
            Value = unchecked((uint)request.ExpectedCellValue),
            RayX = request.RayX, RayY = request.RayY, RayZ = request.RayZ,
            DirectionX = request.DirectionX, DirectionY = request.DirectionY, DirectionZ = request.DirectionZ,
            Reach = request.Reach
        };
        if (!SendHost(MessageType.CircuitEventRequest, message.ToByteArray()))
        {
            Warn("Circuit operation request send failed.");
            return false;
        }
        // The placeholder is added only after a successful send. ApplyOperationResult ignores any
        // RequestId missing from this map, so a result for an unsent request has no effect.
        m_pendingOperations[message.RequestId] = new CircuitOperationResult();
        return true;
    }

    /// <summary>
    /// Creates peer state on first use, so callers always get an instance for any client id.
    /// </summary>
    private PeerState GetPeerState(int clientId)
    {
        if (!m_peerStates.TryGetValue(clientId, out PeerState state))
        {
            state = new PeerState();
            m_peerStates.Add(clientId, state);
        }
        return state;
    }

    /// <summary>
    /// Client ids of zero or less are ignored. Otherwise any earlier state is replaced by a fresh
    /// PeerState.
    /// </summary>
    private void HandlePeerAttached(int clientId)
    {
        if (clientId <= 0) return;
        // A transport generation gives the same client id a clean circuit
        // attachment; do not inherit its prior scope.
        m_peerStates.Remove(clientId);
        m_peerStates.Add(clientId, new PeerState());
    }

    private void HandlePeerDetached(int clientId, string reason)
    {
        m_peerStates.Remove(clientId);
    }

    /// <summary>
    /// Decides each call whether the client circuit clock may run and publishes the result through
    /// CircuitSimulationPauseSignal. m_clientSimulationBlockReason names the first gate that
    /// failed.
    /// </summary>
    private void UpdateClientSimulationClock()
    {
        if (m_transport?.IsClient != true || !m_clientClockInitialized || !m_transport.IsClientCircuitAttached || !m_clientScopeRequested || !m_world.IsReady)
        {
            // The checks run in the same order as the condition above, so the reason given is the
            // first gate that failed.
            m_clientSimulationBlockReason = m_transport?.IsClient != true ? "not-client"
                : !m_clientClockInitialized ? "waiting-clock"
                : !m_transport.IsClientCircuitAttached ? "circuit-not-attached"
                : !m_clientScopeRequested ? "scope-not-requested" : "world-not-ready";
            // Only clients publish a stopped clock here, and they keep the last known step and the
            // host pause and acceleration flags.
            if (m_transport?.IsClient == true)
                CircuitSimulationPauseSignal.SetClientClock(false, m_lastCircuitStep, m_clientClockPaused, m_clientClockAccelerated);
            m_clientStaleScopeReuseActive = false;
            return;
        }
        // m_clock is read as seconds and converted to milliseconds.
        long nowMs = (long)(m_clock() * 1000d);
        // Stale reuse lets the client keep simulating on its previous scope for under 2000 ms
        // after sending an unanswered scope request. This holds only when no topology work is
        // pending and the previous scope is not empty.
        bool staleMapReuse = !m_clientScopeAcknowledged && m_clientScopeRequested &&
            m_clientScopeRequestSentMs > 0L && nowMs - m_clientScopeRequestSentMs < 2000L &&
            m_clientTopologyDirtyChunks.Count == 0 && m_clientTopologyAwaitingSnapshot.Count == 0 &&
            m_clientCircuitScope.Count > 0;
        // The reuse counter counts only transitions into stale reuse, not every call made during
        // it.
        if (staleMapReuse && !m_clientStaleScopeReuseActive) m_clientStaleScopeReuseCount++;
        m_clientStaleScopeReuseActive = staleMapReuse;
        m_chunks.Clear(); m_chunks.AddRange(m_clientCircuitScope);
        // The scope must be acknowledged or under stale reuse, at most MaximumInterestChunks in
        // size, and not waiting on a full-scope snapshot.
        bool ready = (m_clientScopeAcknowledged || staleMapReuse) && m_clientScopeRequested &&
            m_chunks.Count <= MaximumInterestChunks && !m_clientFullScopeSnapshotPending;
        if (!ready) m_clientSimulationBlockReason = m_clientFullScopeSnapshotPending ? "waiting-full-scope-snapshot" : "scope-not-ready:" + ((m_clientScopeAcknowledged || staleMapReuse) ? m_chunks.Count.ToString() : "unacknowledged");
        // A scoped chunk that is waiting on a topology snapshot blocks the clock unless a full
        // snapshot for it is already pending.
        if (ready && m_clientTopologyAwaitingSnapshot.Any(key =>
                m_clientCircuitScope.Contains(key) && !HasPendingFullSnapshotForChunk(key)))
        {
            ready = false;
            m_clientSimulationBlockReason = "topology-awaiting-full-snapshot";
        }
        if (ready)
        {
            // A chunk that was never initialized needs a pending full snapshot. An initialized
            // chunk with no pending snapshot needs an applied boundary that matches the current
            // timeline and topology generations. The first chunk that fails stops the scan.
            foreach (ChunkKey key in m_clientCircuitScope)
            {
                bool initialized = m_clientInitializedScope.Contains(key);
                bool pendingFull = HasPendingFullSnapshotForChunk(key);
                bool pendingBoundary = HasPendingSnapshotForChunk(key);
                if (!initialized && !pendingFull) { ready = false; m_clientSimulationBlockReason = "waiting-full-snapshot:" + key.ToString(); break; }
                if (initialized && !pendingBoundary)
                {
                    if (!m_clientChunkBoundaries.TryGetValue(key, out AppliedBoundary current) ||
                        current.TimelineGeneration != m_timelineGeneration || current.TopologyGeneration != CurrentClientTopologyGeneration(key))
                    {
                        ready = false;
                        m_clientSimulationBlockReason = "invalid-applied-boundary:" + key.ToString();
                        break;
                    }
                }
            }
        }
        bool hostStopped = m_clientClockPaused || m_clientClockAccelerated;
        if (ready) m_clientSimulationBlockReason = hostStopped ? "host-stopped" : (m_clientResumePending ? "resume-alignment" : (staleMapReuse ? "ready-stale-scope" : "ready"));
        // Resume alignment is tried only once everything else is ready and the host is running. On
        // failure m_clientResumePending stays set, so the next call tries again.
        if (ready && m_clientResumePending && !hostStopped)
        {
            if (!m_world.AlignClientCircuitStep(m_lastCircuitStep, true, out string resumeAlignReason))
            {
                Warn("Client circuit resume alignment failed: " + resumeAlignReason);
                ready = false;
            }
            else m_clientResumePending = false;
        }
        // The clock runs only when the client is ready, the host is neither paused nor
        // accelerated, and no resume alignment is pending.
        CircuitSimulationPauseSignal.SetClientClock(ready && !hostStopped && !m_clientResumePending, m_lastCircuitStep,
            m_clientClockPaused, m_clientClockAccelerated);
        if (hostStopped || m_clientResumePending) CircuitSimulationPauseSignal.SetClientStepBarrier(int.MaxValue);
        else RefreshClientStepBarrier();
    }

    /// <summary>Explains pending recovery count/scope/topology classification.</summary>
    private string DescribePendingSnapshotDiagnostics()
    {
        // Returns "total/scoped", followed by counts that place each scoped assembly in exactly
        // one bucket by the first check it fails: clock, parts, terrain, then topology, split into
        // behind and ahead. Assemblies that pass all four checks are counted as world.
        if (m_transport?.IsClientCircuitAttached != true) return m_snapshotAssemblies.Count + "/0";
        int scopedCount = 0; int clockAbsent = 0; int partsIncomplete = 0; int terrainWait = 0;
        int topologyMismatch = 0; int worldAhead = 0; int localBehind = 0; int localAhead = 0; long oldest = 0;
        long now = (long)(m_clock() * 1000d);
        foreach (SnapshotAssembly assembly in m_snapshotAssemblies.Values)
        {
            var key = new ChunkKey(assembly.ChunkX, assembly.ChunkZ);
            if (!m_clientCircuitScope.Contains(key)) continue;
            scopedCount++;
            // Age is floored at zero, so a clock that reads earlier than CreatedMs cannot give a
            // negative oldest age.
            long age = Math.Max(0L, now - assembly.CreatedMs); if (age > oldest) oldest = age;
            if (!m_clientClockInitialized) clockAbsent++;
            else if (assembly.Parts.Count != assembly.PartCount) partsIncomplete++;
            else if (m_transport.TerrainSequence < RequiredClientTerrainSequence(assembly.RequiredTerrainSequence)) terrainWait++;
            else
            {
                long current = CurrentClientTopologyGeneration(key);
                if (current != assembly.RequiredTopologyGeneration)
                {
                    topologyMismatch++;
                    if (current < assembly.RequiredTopologyGeneration) localBehind++; else localAhead++;
                }
                else worldAhead++;
            }
        }
        return m_snapshotAssemblies.Count + "/" + scopedCount +
            " wait(clock=" + clockAbsent + " parts=" + partsIncomplete + " terrain=" + terrainWait +
            " topology=" + topologyMismatch + "[localBehind=" + localBehind + " localAhead=" + localAhead + "] world=" + worldAhead +
            " dirtyTopology=" + m_clientTopologyDirtyChunks.Count + " oldestMs=" + oldest + ")";
    }

    private void PruneSnapshotsOutsideCircuitScope(HashSet<ChunkKey> nextCircuitScope)
    {
        // The loop runs over an array copy because entries are removed from the dictionary inside
        // it.
        foreach (SnapshotAssembly assembly in m_snapshotAssemblies.Values.ToArray())
        {
            var key = new ChunkKey(assembly.ChunkX, assembly.ChunkZ);
            // An empty full snapshot is authoritative negative state. Keep it
            // until its scope is installed; otherwise a fast publisher can
            // discard it and permanently waste the scoped chunk.
            if (!nextCircuitScope.Contains(key) && !IsCompleteEmptyFullSnapshot(assembly)) m_snapshotAssemblies.Remove(assembly.SnapshotId);
        }
    }

    /// <summary>
    /// True only for a full snapshot that has received every part, with no elements in any part. A
    /// full snapshot with PartCount 0 and no parts also counts.
    /// </summary>
    private static bool IsCompleteEmptyFullSnapshot(SnapshotAssembly assembly)
    {
        if (!assembly.Full || assembly.Parts.Count != assembly.PartCount) return false;
        foreach (CircuitSnapshotPart part in assembly.Parts.Values)
            if (part.Elements.Count != 0) return false;
        return true;
    }

    /// <summary>
    /// Runs only when the transport reports a non-empty session id that differs from the last one
    /// seen. It then drops every piece of epoch, sequence, scope, snapshot, operation and peer
    /// state, and resets the deterministic random seed to 0.
    /// </summary>
    private void ResetForSessionChange()
    {
        string currentSession = m_transport.SessionId ?? string.Empty;
        if (string.IsNullOrEmpty(currentSession)) return;
        if (string.Equals(currentSession, m_sessionId, StringComparison.Ordinal)) return;
        m_sessionId = currentSession;
        if (m_transport.IsClient) m_world.ResetClientCircuitState();
        // A host moves to the next epoch and wraps from uint.MaxValue to 1, so it never uses 0;
        // for example 7 becomes 8. A client resets its epoch to 0.
        m_epoch = m_transport.IsHosting ? (m_epoch == uint.MaxValue ? 1U : m_epoch + 1U) : 0U;
        m_nextCommittedEventSequence = 0U;
        m_nextOperationSequence = 0U;
        m_clientLastCommittedEventSequence = 0; m_lastCircuitStep = 0;
        m_nextHostHashMs = 0L;
        m_clientScopeRequested = false; m_clientScopeResponseReceived = false;
        m_clientScopeAcknowledged = false; m_clientPendingScopeRequestId = 0UL; m_clientScopeRequestSentMs = 0L;
        m_wasCircuitAttached = false; m_clientFullScopeSnapshotPending = false;
        m_clientElementRecovery.Clear();
        m_clientFullScopeSnapshotStep = int.MinValue; m_clientFullScopeSnapshotApplied.Clear();
        m_clientPrevalidatedSnapshots.Clear();
        m_clientLatestFullSnapshots.Clear();
        m_clientClockInitialized = false; m_clientClockPaused = false; m_clientClockAccelerated = false;
        m_clientResumePending = false; m_hostWasAccelerated = false;
        m_clientInitializedScope.Clear(); m_clientCircuitScope.Clear();
        ResetClientSyncMetadata();
        CircuitSimulationPauseSignal.ClearClientClock(); m_peerStates.Clear();
        m_hostOperationsByStep.Clear(); m_committedOperationsWaitingTerrain.Clear();
        m_lateCommittedOperations.Clear();
        m_pendingOperations.Clear(); m_snapshotAssemblies.Clear();
        m_clientLatestFullSnapshots.Clear(); m_clientPrevalidatedSnapshots.Clear();
        m_clientFullScopeSnapshotApplied.Clear(); m_clientFullScopeSnapshotPending = false;
        m_clientElementRecovery.Clear(); m_clientFullScopeSnapshotStep = int.MinValue;
        m_clientChunkBoundaries.Clear(); m_clientHashCheckpoints.Clear();
        m_clientChunkCommittedEventSequences.Clear();
        m_hostChunkCommittedEventSequences.Clear();
        m_clientRepairRequests.Clear(); m_clientEventTopologyResyncRequests.Clear();
        m_deferredOperationResults.Clear();
        m_deferredEvents.Clear(); m_world.SetDeterministicRandomSeed(0U, false); m_pendingClock = null; m_hasConfiguredRandomSeed = false;
        m_randomSeedAuthority = false;
    }

    /// <summary>
    /// Clears the client's per-chunk scope membership, topology and cell-value tracking. It is
    /// called as part of the session reset.
    /// </summary>
    private void ResetClientSyncMetadata()
    {
        m_clientScopeMembershipDirtyChunks.Clear();
        m_clientTopologyDirtyChunks.Clear(); m_clientTopologyAwaitingSnapshot.Clear();
        m_clientTopologyGenerations.Clear(); m_clientTopologyTerrainSequences.Clear();
        m_clientCircuitCellValues.Clear(); m_clientDesiredCircuitScope.Clear();
    }

    private bool SendBatch(int clientId, CircuitSyncBatch batch)
    {
        return SendChecked(clientId, MessageType.CircuitSyncBatch, batch);
    }

    /// <summary>
    /// Because LogOversizedFrame always returns false, an oversized payload is logged and the `||`
    /// fails, so TrySendTo is never called. A null transport or payload fails silently.
    /// </summary>
    private bool SendTo(int clientId, MessageType type, byte[] payload)
        => m_transport != null && payload != null && (payload.Length <= MaximumCircuitFrameBytes || LogOversizedFrame(payload.Length)) &&
           m_transport.TrySendTo(clientId, type, payload);

    /// <summary>
    /// Applies the same size gate as SendTo before sending to the host.
    /// </summary>
    private bool SendHost(MessageType type, byte[] payload)
        => m_transport != null && payload != null && (payload.Length <= MaximumCircuitFrameBytes || LogOversizedFrame(payload.Length)) &&
           m_transport.TrySendHost(type, payload);

    private bool LogOversizedFrame(int size)
    {
        Warn("Circuit frame of " + size + " bytes exceeds the " + MaximumCircuitFrameBytes + " byte transport limit.");
        return false;
    }

    /// <summary>
    /// Serializes the message once and rejects an oversized frame with its own warning before
    /// handing it to SendTo.
    /// </summary>
    private bool SendChecked<T>(int clientId, MessageType type, T message) where T : IMessage<T>
    {
        byte[] payload = message.ToByteArray();
        if (payload.Length > MaximumCircuitFrameBytes)
        {
            Warn("Circuit frame exceeds " + MaximumCircuitFrameBytes + " bytes and was rejected explicitly.");
            return false;
        }
        return SendTo(clientId, type, payload);
    }

    /// <summary>
    /// Wraps the message with its type tag inside the batch. No size check happens here; the batch
    /// as a whole is checked when it is sent through SendChecked.
    /// </summary>
    private static void AddPayload<T>(CircuitSyncBatch batch, MessageType type, T message) where T : IMessage<T>
    {
        batch.Payloads.Add(new CircuitPayload { MessageType = unchecked((uint)type), Payload = ByteString.CopyFrom(message.ToByteArray()) });
    }

    /// <summary>
    /// Pre-increments and wraps from ulong.MaxValue to 1, so 0 is never returned; starting from 0,
    /// the first id is 1.
    /// </summary>
    private ulong NextSnapshotId()
    {
        m_nextSnapshotId = m_nextSnapshotId == ulong.MaxValue ? 1UL : m_nextSnapshotId + 1UL;
        return m_nextSnapshotId;
    }

    private void LogCircuitHashDiagnostic(string message)
    {
        // This diagnostic channel is intentionally separate from player warnings.
        m_context?.Diagnostics?.Info(m_descriptor.Id, "circuit-hash " + message);
    }

    /// <summary>
    /// Formats the hash as eight uppercase hex digits, for example 255 gives "0x000000FF".
    /// </summary>
    private static string FormatHash(uint hash) => "0x" + hash.ToString("X8", CultureInfo.InvariantCulture);
    /// <summary>
    /// Builds an "x:y:z:face" key such as "3:64:-2:1", so two faces of the same block get different
    /// keys.
    /// </summary>
    private static string ElementKey(CircuitElementState state) => state.X + ":" + state.Y + ":" + state.Z + ":" + state.MountingFace;

    /// <summary>
    /// The reference check also makes two null arrays equal. One null array, or a length mismatch,
    /// is unequal.
    /// </summary>
    private static bool ByteArraysEqual(byte[] left, byte[] right)
    {
        if (left == right) return true;
        if (left == null || right == null || left.Length != right.Length) return false;
        for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
        return true;
    }

    /// <summary>
    /// Reports whether a world with at least one spawned player body is loaded. The reason names
    /// the first check that failed or the player that passed. The first non-null entry in
    /// PlayersData is taken as the local player.
    /// </summary>
    private bool IsSyncWorldReady(out string reason)
    {
        Project project = GameManager.Project;
        if (project is null)
        {
            reason = "世界未加载（GameManager.Project 为空）";
            return false;
        }
        SubsystemPlayers subsystemPlayers = project.FindSubsystem<SubsystemPlayers>(false);
        if (subsystemPlayers is null)
        {
            reason = "玩家子系统未就绪（SubsystemPlayers 为空）";
            return false;
        }
        ReadOnlyList<PlayerData> data = subsystemPlayers.PlayersData;
        PlayerData local = null;
        for (int i = 0; i < data.Count; i++)
        {
            if (data[i] is null) continue;
            local = data[i];
            break;
        }
        if (local is null)
        {
            reason = "世界里还没有任何角色（PlayersData 为空）";
            return false;
        }
        // A null ComponentPlayer yields null through the cast and the null-conditional access, so
        // it is reported as not ready instead of throwing.
        if (((ComponentCreature)local.ComponentPlayer)?.ComponentBody is null)
        {
            reason = "本机角色还没有 ComponentBody（世界尚未装完）";
            return false;
        }
        reason = "角色 " + local.PlayerIndex + " 已生成身体";
        return true;
    }

    private void Warn(string message) => m_context?.Diagnostics?.Warn(m_descriptor.Id, message);

    private sealed class ElementRecoveryState
    {
        public int Attempts;
        public long NextAttemptMs;
    }

    /// <summary>
    /// Collects the parts of one snapshot, keyed by part index in a SortedDictionary so they
    /// iterate in order. The assembly is complete once Parts.Count equals PartCount.
    /// </summary>
    private sealed class SnapshotAssembly
    {
        public uint Epoch;
        public ulong SnapshotId;
        public int HostStep;
        public int ChunkX;
        public int ChunkZ;
        public int PartCount;
        public bool Full;
        public int LastCommittedEventSequence;
        public uint ChunkCommittedEventSequence;
        public int TimelineGeneration;
        public bool HasContext;
        /// <summary>
        /// Compared against milliseconds derived from m_clock to get the assembly's age in the
        /// diagnostics.
        /// </summary>
        public long CreatedMs;
        public long RequiredTerrainSequence;
        public long RequiredTopologyGeneration;
        public readonly SortedDictionary<int, CircuitSnapshotPart> Parts = new SortedDictionary<int, CircuitSnapshotPart>();
    }

    private sealed partial class PeerState
    {
        public bool LastPaused;
        public bool AccelerationResumePending;
        public bool PauseBarrierActive;
        public bool PauseBarrierComplete;
        public ulong PendingScopeRequestId;
        public int PauseBarrierStep;
        public int PauseBarrierTimelineGeneration;
    }
}
