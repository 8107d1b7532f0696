/*
 * Client side of circuit-state sync: buffered host snapshot assemblies are checked against clock,
 * terrain, topology and element readiness, applied to the local world, and acknowledged to the
 * host with a state hash. Authoritative clock messages move the local circuit step and timeline.
 * While a full-scope snapshot is pending, ProcessReadySnapshots first prevalidates the required
 * set of full snapshots for the scope at one host step and aligns the client step to it. It then
 * applies ready assemblies in host-step order and settles deferred and late operations that the
 * applied snapshot covers. ApplyClock accepts only current-epoch messages that do not move
 * backward; a newer timeline generation wipes the client sync state, so snapshots wait until the
 * clock is initialized again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using Engine;
using Engine.Graphics;
using GameEntitySystem;
using Google.Protobuf;
using LanriZo.Protocol;
using LanriZo.Protocol.Circuit;
using LanriZo.Terrain;
using TemplatesDatabase;

namespace LanriZo.Modules
{
    public sealed partial class CircuitSyncModule : IMultiplayerModule
    {
        /// <summary>
        /// Runs one pass over m_snapshotAssemblies. Assemblies that cannot be applied yet stay
        /// buffered for a later pass. Expired ones are dropped, and recovery is requested for their
        /// chunk. While a full-scope snapshot is pending, nothing outside the prevalidated set is
        /// applied.
        /// </summary>
        private void ProcessReadySnapshots()
        {
            // m_clock is scaled by 1000 and truncated to the millisecond timestamp used by every
            // timeout below, e.g. 12.3456 becomes 12345.
            long nowMs = (long)(m_clock() * 1000.0);
            bool appliedDelta = false;
            // While the clock is accelerated or a resume is pending, the per-step gating below is
            // skipped. Older assemblies are then applied instead of being discarded as expired.
            bool catchingUp = m_clientClockAccelerated || m_clientResumePending;
            if (m_clientFullScopeSnapshotPending)
            {
                // Full-scope readiness is rechecked at most once every 100 ms. Earlier passes
                // return here, skipping both the application loop and the clock update at the end.
                if (nowMs < m_nextClientFullScopeCheckMs)
                    return;
                m_nextClientFullScopeCheckMs = nowMs + 100L;
                SnapshotAssembly[] requiredSnapshots;
                int requiredStep;
                string requiredBlocker;
                // When the required set for the scope is not available yet, its blocker becomes
                // the simulation block reason and nothing is applied.
                if (!TryGetClientFullScopeSnapshotSet(out requiredSnapshots, out requiredStep, out requiredBlocker))
                {
                    m_clientSimulationBlockReason = "waiting-full-scope-snapshot:" + requiredBlocker;
                    return;
                }
                // If the required step changed since an earlier attempt (int.MinValue means no
                // step yet), chunks applied or prevalidated for the old step no longer count, so
                // both sets start over.
                if (m_clientFullScopeSnapshotStep != int.MinValue &&
                    m_clientFullScopeSnapshotStep != requiredStep)
                {
                    m_clientFullScopeSnapshotApplied.Clear();
                    m_clientPrevalidatedSnapshots.Clear();
                }
                foreach (SnapshotAssembly assembly in requiredSnapshots)
                {
                    m_snapshotStates.Clear();
                    ChunkKey chunk = new ChunkKey(assembly.ChunkX, assembly.ChunkZ);
                    // Deltas for this chunk in the same timeline at or before the required step
                    // are superseded by the full snapshot and dropped. ToArray collects the ids
                    // first, because removing from a Dictionary while enumerating its Values
                    // throws.
                    foreach (ulong staleSnapshotId in m_snapshotAssemblies.Values
                        .Where(candidate => !candidate.Full &&
                            candidate.ChunkX == chunk.X &&
                            candidate.ChunkZ == chunk.Z &&
                            candidate.TimelineGeneration == assembly.TimelineGeneration &&
                            candidate.HostStep <= requiredStep)
                        .Select(candidate => candidate.SnapshotId).ToArray())
                        m_snapshotAssemblies.Remove(staleSnapshotId);
                    // A chunk already applied at this step only stays in the prevalidated set so
                    // the later loop still sees its assembly. The applied check there skips it.
                    if (m_clientFullScopeSnapshotApplied.Contains(chunk))
                    {
                        m_clientPrevalidatedSnapshots.Add(assembly.SnapshotId);
                        continue;
                    }
                    m_snapshotStates.Clear();
                    // All parts are concatenated, so the readiness checks below see the chunk's
                    // whole element list.
                    foreach (CircuitSnapshotPart part in assembly.Parts.Values)
                        m_snapshotStates.AddRange(part.Elements);
                    // The first not-ready chunk stops the scan with a blocker. Later chunks stay
                    // unvalidated until the next 100 ms check.
                    if (!m_world.IsChunkReady(chunk))
                    {
                        requiredBlocker = "chunk-not-ready:" + chunk.ToString();
                        break;
                    }
                    string fullElementBlocker;
                    // A missing local element is recorded as the last element blocker and also
                    // starts element recovery for the chunk.
                    if (!m_world.AreElementsReady(m_snapshotStates, out fullElementBlocker))
                    {
                        m_lastElementNotReady = chunk.ToString() + " " + fullElementBlocker;
                        requiredBlocker = m_lastElementNotReady;
                        TryClientElementRecovery(chunk, requiredBlocker, nowMs);
                        break;
                    }
                    m_clientPrevalidatedSnapshots.Add(assembly.SnapshotId);
                }
                // Any blocker left in requiredBlocker keeps the simulation blocked. Once
                // m_nextClientFullScopeSnapshotRequestMs is reached, the full-scope snapshot is
                // requested again.
                if (!string.IsNullOrEmpty(requiredBlocker))
                {
                    m_clientSimulationBlockReason = "waiting-full-scope-snapshot:" + requiredBlocker;
                    if (nowMs >= m_nextClientFullScopeSnapshotRequestMs)
                        RequestClientFullScopeSnapshot(nowMs);
                    return;
                }
                // The local circuit step is moved to the snapshot step once per required step. On
                // failure, m_clientFullScopeSnapshotStep keeps its old value, so alignment is
                // retried on the next check.
                if (m_clientFullScopeSnapshotStep != requiredStep)
                {
                    string stepBlocker;
                    if (!m_world.AlignClientCircuitStep(requiredStep, false, out stepBlocker))
                    {
                        Warn("Client initial full-scope snapshot step alignment failed: " + stepBlocker);
                        if (nowMs >= m_nextClientFullScopeSnapshotRequestMs)
                            RequestClientFullScopeSnapshot(nowMs);
                        return;
                    }
                    m_clientFullScopeSnapshotStep = requiredStep;
                }
            }
            // Assemblies are taken in host-step order, with ties broken by SnapshotId, so older
            // states of a chunk apply before newer ones. The sorted copy lets the loop remove
            // dictionary entries as it goes.
            foreach (SnapshotAssembly assembly in m_snapshotAssemblies.Values
                .Where(candidate => !m_clientFullScopeSnapshotPending ||
                    m_clientPrevalidatedSnapshots.Contains(candidate.SnapshotId))
                .OrderBy(candidate => candidate.HostStep).ThenBy(candidate => candidate.SnapshotId).ToArray())
            {
                m_snapshotStates.Clear();
                ChunkKey key = new ChunkKey(assembly.ChunkX, assembly.ChunkZ);
                // True for an in-scope full snapshot at the pending full-scope step. Such an
                // assembly passed element readiness in the first phase. It skips the clock and
                // element checks here and stays buffered after it is applied, until the whole
                // scope completes.
                bool initialSnapshotApplied = m_clientFullScopeSnapshotPending &&
                    assembly.Full && assembly.HostStep == m_clientFullScopeSnapshotStep &&
                    m_clientCircuitScope.Contains(key);
                // This chunk was already applied on an earlier pass. The assembly stays in the
                // dictionary only until scope completion removes it.
                if (initialSnapshotApplied && m_clientFullScopeSnapshotApplied.Contains(key))
                    continue;
                // Until ApplyClock has aligned the client step, a client holds every assembly.
                if (m_transport?.IsClient == true && !m_clientClockInitialized)
                    continue;
                if (m_transport?.IsClient == true && !catchingUp && !initialSnapshotApplied)
                {
                    int currentStep;
                    double currentElapsed;
                    double currentAcknowledgment;
                    bool paused;
                    string clockReason;
                    if (!m_world.TryGetClock(out currentStep, out currentElapsed,
                        out currentAcknowledgment, out paused, out clockReason))
                        continue;
                    // A snapshot from a future host step waits for the local simulation to reach
                    // it. One from a past step is discarded with a recovery request, and only
                    // deltas count as stale discards. E.g. at local step 50, an assembly at step
                    // 52 waits and one at step 48 is dropped.
                    if (assembly.HostStep > currentStep)
                        continue;
                    if (assembly.HostStep < currentStep && !catchingUp)
                    {
                        m_snapshotAssemblies.Remove(assembly.SnapshotId);
                        if (!assembly.Full) m_clientStaleDeltasDiscarded++;
                        RequestSnapshotRecovery(key, assembly, "snapshot-step-expired");
                        continue;
                    }
                }
                // Incomplete assemblies wait up to 10000 ms after CreatedMs for their remaining
                // parts, then are discarded, counted and recovered.
                if (assembly.Parts.Count != assembly.PartCount)
                {
                    if (nowMs - assembly.CreatedMs >= 10000L)
                    {
                        m_snapshotAssemblies.Remove(assembly.SnapshotId);
                        RequestSnapshotRecovery(key, assembly, "parts-timeout");
                        m_clientSnapshotTimeouts++;
                        Warn("Circuit snapshot timed out before its terrain barrier or all parts arrived.");
                    }
                    continue;
                }
                // The snapshot is held until the transport has processed terrain up to its
                // required sequence, or dropped once IsSnapshotExpired reports it waited too long.
                long requiredTerrainSequence = RequiredClientTerrainSequence(assembly.RequiredTerrainSequence);
                if (m_transport.TerrainSequence < requiredTerrainSequence)
                {
                    if (IsSnapshotExpired(assembly, nowMs))
                    {
                        m_snapshotAssemblies.Remove(assembly.SnapshotId);
                        RequestSnapshotRecovery(key, assembly, "terrain-timeout");
                    }
                    continue;
                }
                // Topology generations must match exactly. A newer local generation means the
                // snapshot describes an older layout, so it is dropped and counted as an expired
                // watermark.
                long localGeneration = CurrentClientTopologyGeneration(key);
                if (localGeneration != assembly.RequiredTopologyGeneration)
                {
                    if (localGeneration > assembly.RequiredTopologyGeneration)
                    {
                        m_snapshotAssemblies.Remove(assembly.SnapshotId);
                        RequestSnapshotRecovery(key, assembly, "local-generation-newer");
                        m_clientWatermarkExpired++;
                        Warn("Circuit state crossed topology generation for " + key.ToString() +
                            "; requested a chunk snapshot.");
                        continue;
                    }
                    // A full in-scope snapshot for the current timeline, on a chunk not marked
                    // topology-dirty, falls through to be applied. After success, the recorded
                    // generation is raised to the snapshot's.
                    if (assembly.Full && m_clientCircuitScope.Contains(key) &&
                        assembly.TimelineGeneration == m_timelineGeneration &&
                        !m_clientTopologyDirtyChunks.Contains(key))
                    {
                        // The full chunk snapshot is itself the correcting topology epoch.
                    }
                    else if (!assembly.Full)
                    {
                        m_snapshotAssemblies.Remove(assembly.SnapshotId);
                        m_clientStaleDeltasDiscarded++;
                        RequestSnapshotRecovery(key, assembly, "delta-generation-mismatch");
                    }
                    else
                    {
                        // Other full snapshots wait for the local generation to catch up and are
                        // dropped only after they expire.
                        if (!IsSnapshotExpired(assembly, nowMs)) continue;
                        m_snapshotAssemblies.Remove(assembly.SnapshotId); RequestSnapshotRecovery(key, assembly, "generation-timeout");
                    }
                    // Each branch that removed the assembly ends its processing here; only the
                    // correcting full snapshot continues.
                    if (!m_snapshotAssemblies.ContainsKey(assembly.SnapshotId)) continue;
                }
                bool deltaApplied = true;
                foreach (CircuitSnapshotPart part in assembly.Parts.Values)
                    m_snapshotStates.AddRange(part.Elements);
                // Initial snapshots are also checked for a ready chunk here. A not-ready chunk
                // holds the assembly until it expires.
                if (!m_world.IsChunkReady(key))
                {
                    if (IsSnapshotExpired(assembly, nowMs))
                    {
                        m_snapshotAssemblies.Remove(assembly.SnapshotId);
                        RequestSnapshotRecovery(key, assembly, "chunk-not-ready");
                    }
                    continue;
                }
                string blocker;
                // The element check is skipped for initial snapshots because the first phase
                // already ran it. The warning is logged only when the blocker text changes, so a
                // chunk waiting over many passes warns once.
                if (!initialSnapshotApplied && !m_world.AreElementsReady(m_snapshotStates, out blocker))
                {
                    m_lastElementNotReady = key.ToString() + " " + blocker;
                    if (!string.Equals(m_lastWarnedElementNotReady, m_lastElementNotReady, StringComparison.Ordinal))
                        Warn("Circuit snapshot waits for local element " + m_lastElementNotReady + ".");
                    m_lastWarnedElementNotReady = m_lastElementNotReady;
                    TryClientElementRecovery(key, m_lastElementNotReady, nowMs);
                    // After expiry the whole scope is refreshed, and break ends this pass, leaving
                    // the remaining assemblies buffered.
                    if (!IsSnapshotExpired(assembly, nowMs)) continue;
                    BeginClientFullScopeSnapshotRefresh(nowMs,
                        "elements-not-ready:" + m_lastElementNotReady);
                    break;
                }
                // Leaving the prevalidated set takes the initial snapshot out of the loop filter
                // while the scope is pending, even if applying it fails below.
                if (initialSnapshotApplied)
                    m_clientPrevalidatedSnapshots.Remove(assembly.SnapshotId);
                if (assembly.Full)
                {
                    string topologyBlocker;
                    // A full snapshot whose elements do not match the chunk's topology waits until
                    // it expires, then is dropped with a recovery request carrying the mismatch
                    // reason.
                    if (!SnapshotTopologyMatches(key, m_snapshotStates, out topologyBlocker))
                    {
                        if (!IsSnapshotExpired(assembly, nowMs)) continue;
                        m_snapshotAssemblies.Remove(assembly.SnapshotId);
                        RequestSnapshotRecovery(key, assembly, "full-topology-mismatch:" + topologyBlocker);
                        continue;
                    }
                    // These fields label the timing RecordProbe stores for this reconciliation:
                    // one chunk and the number of element states.
                    m_probeTrigger = "full-snapshot-reconcile";
                    m_probeScopeChunks = 1;
                    m_probePendingStates = m_snapshotStates.Count;
                    long reconcileStart = m_probe.Start();
                    // The reconciliation delegate returns a non-empty blocker on failure. A null
                    // delegate yields null here and is treated as a failure by the check below.
                    string reconcileBlocker = m_reconcileSnapshot?.Invoke(
                        key, m_snapshotStates, assembly.HostStep);
                    RecordProbe("snapshot-reconcile", reconcileStart);
                    if (m_reconcileSnapshot == null || !string.IsNullOrEmpty(reconcileBlocker))
                    {
                        Warn("Full circuit snapshot cannot reconcile chunk topology: " +
                            (m_reconcileSnapshot == null ? "world reconciliation port is missing." : reconcileBlocker));
                        deltaApplied = false;
                    }
                }
                else
                {
                    m_probeTrigger = "delta-snapshot-apply";
                    m_probeScopeChunks = 1;
                    m_probePendingStates = m_snapshotStates.Count;
                    long applyStart = m_probe.Start();
                    // Deltas apply element by element at the host step. The first failure stops
                    // the loop and marks the snapshot failed, which leads to a full chunk snapshot
                    // request below.
                    foreach (CircuitElementState state in m_snapshotStates)
                    {
                        string applyBlocker;
                        if (!m_world.Apply(state, assembly.HostStep, out applyBlocker))
                        {
                            Warn("Circuit state apply failed: " + applyBlocker);
                            deltaApplied = false;
                            break;
                        }
                    }
                    RecordProbe("snapshot-apply", applyStart);
                }
                // The acknowledgment hash covers state read back from the world: the whole
                // captured chunk for a full snapshot, or only the delta's elements for a delta. A
                // failed capture counts as a failed apply.
                bool capturedDeltaAcknowledgment = deltaApplied;
                uint stateHash = 0U;
                if (deltaApplied && assembly.Full)
                {
                    long acknowledgmentCaptureStart = m_probe.Start();
                    string rangeBlocker;
                    capturedDeltaAcknowledgment = m_world.TryCaptureChunk(key, m_states, out rangeBlocker);
                    RecordProbe("snapshot-capture", acknowledgmentCaptureStart);
                    if (capturedDeltaAcknowledgment)
                    {
                        long hashStart = m_probe.Start();
                        stateHash = ComputeCircuitSyncHash(m_states);
                        RecordProbe("repair-ack-hash", hashStart);
                    }
                    else Warn("Circuit full snapshot acknowledgment capture failed: " + rangeBlocker);
                }
                else if (deltaApplied)
                {
                    long acknowledgmentCaptureStart = m_probe.Start();
                    string stateBlocker;
                    capturedDeltaAcknowledgment = m_world.TryCaptureElements(m_snapshotStates, m_deltaAckStates, out stateBlocker);
                    RecordProbe("delta-ack-capture", acknowledgmentCaptureStart);
                    if (capturedDeltaAcknowledgment)
                    {
                        long hashStart = m_probe.Start();
                        stateHash = ComputeCircuitSyncHash(m_deltaAckStates);
                        RecordProbe("repair-ack-hash", hashStart);
                    }
                    else Warn("Circuit delta acknowledgment state capture failed: " + stateBlocker);
                }
                // The host is only acknowledged when both the apply and the capture succeeded.
                if (deltaApplied && !capturedDeltaAcknowledgment) deltaApplied = false;
                int appliedCircuitStep = 0;
                double clientAcknowledgment;
                double clientElapsed;
                bool clientPaused;
                string stepBlocker;
                // The local circuit step after applying is sent as ClientCircuitStep. If it cannot
                // be read, the snapshot is treated as failed.
                if (deltaApplied && capturedDeltaAcknowledgment &&
                    !m_world.TryGetClock(out appliedCircuitStep,
                        out clientAcknowledgment, out clientElapsed,
                        out clientPaused, out stepBlocker))
                {
                    capturedDeltaAcknowledgment = false;
                    Warn("Circuit snapshot acknowledgment step capture failed: " + stepBlocker);
                }
                if (deltaApplied && !capturedDeltaAcknowledgment) deltaApplied = false;
                if (deltaApplied && capturedDeltaAcknowledgment)
                {
                    appliedDelta = true;
                    // This completes the topology correction accepted earlier. Here the chunk's
                    // recorded generation and terrain sequence only move up, to the snapshot's
                    // values.
                    if (assembly.Full && CurrentClientTopologyGeneration(key) <
                        assembly.RequiredTopologyGeneration)
                    {
                        m_clientTopologyGenerations[key] = assembly.RequiredTopologyGeneration;
                        m_clientTopologyTerrainSequences[key] = assembly.RequiredTerrainSequence;
                        m_clientTopologyGenerationAlignments++;
                    }
                    // The acknowledgment echoes the snapshot's identity, barriers and event
                    // sequences, together with the hash and client step computed above.
                    CircuitRepairApplied applied = new CircuitRepairApplied
                    {
                        Epoch = m_epoch, SnapshotId = assembly.SnapshotId,
                        ChunkX = key.X, ChunkZ = key.Z, StateHash = stateHash,
                        TerrainSequence = assembly.RequiredTerrainSequence,
                        TopologyGeneration = assembly.RequiredTopologyGeneration,
                        LastCommittedEventSequence = assembly.LastCommittedEventSequence,
                        TimelineGeneration = assembly.TimelineGeneration,
                        ClientCircuitStep = appliedCircuitStep,
                        ChunkCommittedEventSequence = assembly.ChunkCommittedEventSequence
                    };
                    SendHost(MessageType.CircuitRepairApplied, applied.ToByteArray());
                    // The chunk's applied boundary and committed event sequence record how far
                    // this chunk is synchronized.
                    m_clientChunkBoundaries[key] = new AppliedBoundary(assembly.HostStep, assembly.RequiredTerrainSequence, assembly.RequiredTopologyGeneration, assembly.LastCommittedEventSequence, assembly.TimelineGeneration);
                    m_clientChunkCommittedEventSequences[key] = assembly.ChunkCommittedEventSequence;
                    if (assembly.Full)
                    {
                        m_clientInitializedScope.Add(key);
                        m_clientElementRecovery.Remove(key);
                        // A full snapshot at the pending full-scope step counts toward scope
                        // completion, which is checked after the loop.
                        if (m_clientFullScopeSnapshotPending &&
                            assembly.HostStep == m_clientFullScopeSnapshotStep)
                            m_clientFullScopeSnapshotApplied.Add(key);
                        m_clientRepairRequests.Remove(key);
                        // Buffered assemblies of this chunk and timeline at or before this step
                        // and topology generation are superseded and discarded.
                        foreach (SnapshotAssembly staleSnapshot in m_snapshotAssemblies.Values
                            .Where(candidate => candidate.SnapshotId != assembly.SnapshotId &&
                                candidate.ChunkX == key.X && candidate.ChunkZ == key.Z &&
                                candidate.TimelineGeneration == assembly.TimelineGeneration &&
                                candidate.HostStep <= assembly.HostStep &&
                                candidate.RequiredTopologyGeneration <=
                                    assembly.RequiredTopologyGeneration)
                            .ToArray())
                            m_snapshotAssemblies.Remove(staleSnapshot.SnapshotId);
                    }
                    m_clientTopologyAwaitingSnapshot.Remove(key);
                    m_clientSnapshotsApplied++;
                    m_clientStatesApplied += m_snapshotStates.Count;
                    int committedSequence = assembly.LastCommittedEventSequence;
                    unchecked
                    {
                        // The client's committed event sequence only moves forward. Both values
                        // are cast to uint in an unchecked block and compared with
                        // IsNewerEventSequence.
                        uint clientSequence = (uint)m_clientLastCommittedEventSequence;
                        if (IsNewerEventSequence((uint)committedSequence, clientSequence))
                            m_clientLastCommittedEventSequence = assembly.LastCommittedEventSequence;
                    }
                    // Iterating backward lets RemoveAt drop entries without shifting unvisited
                    // ones.
                    for (int deferredIndex = m_deferredEvents.Count - 1;
                        deferredIndex >= 0; deferredIndex--)
                    {
                        CircuitEvent deferred = m_deferredEvents[deferredIndex];
                        // Cell coordinates map to chunks by an arithmetic shift by 4, i.e. 16
                        // cells per chunk: X 37 gives chunk 2, and X -1 gives chunk -1. Events of
                        // other chunks or of later host steps are kept.
                        if ((deferred.X >> 4) != key.X || (deferred.Z >> 4) != key.Z ||
                            deferred.HostCircuitStep > assembly.HostStep)
                            continue;
                        // A non-cancelled event is kept while it is uncommitted, or committed at a
                        // sequence newer than the snapshot's chunk sequence.
                        if (!deferred.Cancelled && (!deferred.Committed ||
                            IsNewerEventSequence(deferred.CommittedEventSequence,
                                assembly.ChunkCommittedEventSequence)))
                            continue;
                        m_deferredEvents.RemoveAt(deferredIndex);
                        if (deferred.Cancelled)
                        {
                            RejectCancelledOperation(deferred);
                            continue;
                        }
                        // Only events from this client with a nonzero RequestId are resolved. The
                        // cell value read from the world after the snapshot becomes the presented
                        // result, and the pending operation is dropped.
                        if ((int)deferred.OriginClientId != m_transport.LocalClientId ||
                            deferred.RequestId == 0UL) continue;
                        int committedValue = m_world.GetCellValue(
                            deferred.X, deferred.Y, deferred.Z);
                        m_pendingOperations.Remove(deferred.RequestId);
                        m_presentation.ResolvePresentation(
                            (long)deferred.RequestId, committedValue);
                    }
                    List<CircuitEvent> lateOperations;
                    if (m_lateCommittedOperations.TryGetValue(key, out lateOperations))
                    {
                        for (int index = lateOperations.Count - 1; index >= 0; index--)
                        {
                            CircuitEvent operation = lateOperations[index];
                            // Late committed operations are settled the same way once the snapshot
                            // covers both their host step and their committed sequence.
                            if (operation.HostCircuitStep > assembly.HostStep ||
                                IsNewerEventSequence(operation.CommittedEventSequence,
                                    assembly.ChunkCommittedEventSequence))
                                continue;
                            if ((int)operation.OriginClientId == m_transport.LocalClientId &&
                                operation.RequestId != 0UL)
                            {
                                m_pendingOperations.Remove(operation.RequestId);
                                m_presentation.ResolvePresentation((long)operation.RequestId,
                                    m_world.GetCellValue(operation.X, operation.Y, operation.Z));
                            }
                            lateOperations.RemoveAt(index);
                        }
                        // An empty list is removed. If entries remain after a full snapshot, the
                        // chunk's repair-request record is cleared and another chunk snapshot is
                        // requested.
                        if (lateOperations.Count == 0) m_lateCommittedOperations.Remove(key);
                        else if (assembly.Full)
                        {
                            m_clientRepairRequests.Remove(key);
                            RequestChunkSnapshot(key, false);
                        }
                    }
                }
                else if (!deltaApplied)
                {
                    // A failure in apply, reconciliation, acknowledgment capture or step capture
                    // is counted and answered with a full chunk snapshot request.
                    m_clientApplyFailures++;
                    RequestChunkSnapshot(key, false);
                    Warn("Circuit snapshot apply or acknowledgment verification failed; requested a full chunk snapshot.");
                }
                // Non-initial assemblies are consumed whether they succeeded or failed. Initial
                // full-scope ones stay until the scope completes.
                if (!initialSnapshotApplied) m_snapshotAssemblies.Remove(assembly.SnapshotId);
            }
            // The scope is complete when the applied set equals m_clientCircuitScope exactly.
            // Buffered assemblies of in-scope chunks in the current timeline at or before the
            // scope step are then obsolete.
            if (m_clientFullScopeSnapshotPending &&
                m_clientFullScopeSnapshotApplied.SetEquals(m_clientCircuitScope))
            {
                foreach (ulong staleFullSnapshotId in m_snapshotAssemblies.Values
                    .Where(candidate => candidate.Full &&
                        candidate.TimelineGeneration == m_timelineGeneration &&
                        candidate.HostStep == m_clientFullScopeSnapshotStep &&
                        m_clientCircuitScope.Contains(new ChunkKey(candidate.ChunkX, candidate.ChunkZ)))
                    .Select(candidate => candidate.SnapshotId).ToArray())
                    m_snapshotAssemblies.Remove(staleFullSnapshotId);
                foreach (ulong staleCurrentSnapshotId in m_snapshotAssemblies.Values
                    .Where(candidate => candidate.TimelineGeneration == m_timelineGeneration &&
                        candidate.HostStep <= m_clientFullScopeSnapshotStep &&
                        m_clientCircuitScope.Contains(new ChunkKey(candidate.ChunkX, candidate.ChunkZ)))
                    .Select(candidate => candidate.SnapshotId).ToArray())
                    m_snapshotAssemblies.Remove(staleCurrentSnapshotId);
                // Math.Max keeps the last step from falling below the scope step. Clearing the
                // pending flag lets later passes apply every buffered assembly again.
                m_lastCircuitStep = Math.Max(m_lastCircuitStep, m_clientFullScopeSnapshotStep);
                m_clientFullScopeSnapshotPending = false;
                m_clientElementRecovery.Clear();
                m_clientPrevalidatedSnapshots.Clear();
                m_clientSimulationBlockReason = "ready";
            }
            // Display elements are refreshed only when something was applied. The clock update
            // runs on every pass that gets this far.
            if (appliedDelta) m_world.RefreshClientDisplayElements();
            UpdateClientSimulationClock();
        }

        /// <summary>
        /// Applies an authoritative CircuitClock. Messages are filtered by epoch, timeline
        /// generation and step, so a clock arriving late cannot move the timeline or step back.
        /// </summary>
        private void ApplyClock(CircuitClock message)
        {
            if (message == null) return;
            // Captured before the new flags are stored. A change from paused or accelerated to
            // normal running sets m_clientResumePending below.
            bool previouslyAccelerated = m_clientClockPaused || m_clientClockAccelerated;
            // A non-hosting peer without an epoch takes the first clock's epoch. Clocks of any
            // other epoch are ignored after that.
            if (!m_transport.IsHosting && m_epoch == 0U) m_epoch = message.Epoch;
            // Example: with timeline 3 and last step 100, a clock at timeline 3 step 99 is
            // dropped. One at step 100 or later is accepted, and one at timeline 4 step 5 is
            // accepted and resets the client.
            if (message.Epoch != m_epoch || message.TimelineGeneration < m_timelineGeneration ||
                (message.TimelineGeneration == m_timelineGeneration &&
                    message.HostCircuitStep < m_lastCircuitStep)) return;
            bool timelineAdvanced = message.TimelineGeneration > m_timelineGeneration;
            // A newer timeline discards buffered snapshots, deferred events, boundaries, pending
            // operations and the presentation, and clears the clock flags. The client must then
            // realign its step before applying anything.
            if (timelineAdvanced)
            {
                m_pendingOperations.Clear();
                m_deferredOperationResults.Clear();
                m_deferredEvents.Clear();
                m_snapshotAssemblies.Clear();
                m_clientLatestFullSnapshots.Clear();
                m_clientPrevalidatedSnapshots.Clear();
                m_clientFullScopeSnapshotApplied.Clear();
                m_clientFullScopeSnapshotPending = false;
                m_clientFullScopeSnapshotStep = int.MinValue;
                m_clientFullScopeSnapshotMinimumStep = message.HostCircuitStep;
                m_clientElementRecovery.Clear();
                m_clientChunkBoundaries.Clear();
                m_clientInitializedScope.Clear();
                m_clientHashCheckpoints.Clear();
                m_clientChunkCommittedEventSequences.Clear();
                m_clientLastCommittedEventSequence = 0;
                m_lateCommittedOperations.Clear();
                m_clientRepairRequests.Clear();
                m_clientEventTopologyResyncRequests.Clear();
                CircuitSimulationPauseSignal.ClearClientStepBarrier();
                m_clientClockInitialized = false;
                m_clientClockPaused = false;
                m_clientClockAccelerated = false;
                m_clientResumePending = false;
                CircuitSimulationPauseSignal.SetClientClock(false, message.HostCircuitStep,
                    message.Paused, message.Accelerated);
                m_presentation.DetachPresentation();
                m_clientScopeRequested = false;
            }
            string blocker;
            // If the world rejects the time, a client keeps a clone in m_pendingClock and returns
            // before the step, timeline or clock flags are recorded. The timeline reset above has
            // already run by then. A host only warns.
            if (!m_world.ApplyClock(message.TotalElapsedGameTime, message.TimeOfDayOffset, out blocker))
            {
                if (!m_transport.IsHosting)
                {
                    m_pendingClock = message.Clone();
                    Warn("Authoritative circuit clock deferred until the client world is ready: " + blocker);
                    return;
                }
                Warn("Authoritative circuit clock apply failed: " + blocker);
                return;
            }
            // A pause on an initialized client in the same timeline moves the local step forward
            // to the host step when it is behind, never backward.
            if (m_transport.IsClient && message.Paused && !timelineAdvanced &&
                m_clientClockInitialized)
            {
                int currentClientStep;
                double currentElapsed;
                double currentAcknowledgment;
                bool clientPaused;
                string stepBlocker;
                if (!m_world.TryGetClock(out currentClientStep,
                    out currentElapsed, out currentAcknowledgment,
                    out clientPaused, out stepBlocker))
                {
                    Warn("Paused circuit clock step capture failed: " + stepBlocker);
                    return;
                }
                if (currentClientStep < message.HostCircuitStep &&
                    !m_world.AlignClientCircuitStep(message.HostCircuitStep, false, out stepBlocker))
                {
                    Warn("Paused client circuit step alignment failed: " + stepBlocker);
                    return;
                }
            }
            // On the first clock or a new timeline, the client step is set to the host step. If
            // that fails, the clock stays uninitialized and ProcessReadySnapshots keeps holding
            // all snapshots.
            if (m_transport.IsClient && (!m_clientClockInitialized || timelineAdvanced))
            {
                string alignBlocker;
                if (!m_world.AlignClientCircuitStep(message.HostCircuitStep, false, out alignBlocker))
                {
                    Warn("Client circuit clock alignment failed: " + alignBlocker);
                    return;
                }
                m_clientClockInitialized = true;
            }
            if (m_transport.IsClient)
            {
                m_clientClockPaused = message.Paused;
                m_clientClockAccelerated = message.Accelerated;
                // Leaving a paused or accelerated state sets m_clientResumePending, which makes
                // ProcessReadySnapshots treat the client as catching up.
                if (!timelineAdvanced && previouslyAccelerated &&
                    !m_clientClockPaused && !m_clientClockAccelerated)
                    m_clientResumePending = true;
                CircuitSimulationPauseSignal.SetClientClock(false, message.HostCircuitStep,
                    message.Paused, message.Accelerated);
            }
            else CircuitSimulationPauseSignal.Set(message.Paused);
            m_lastCircuitStep = message.HostCircuitStep;
            m_timelineGeneration = message.TimelineGeneration;
            // A negative sequence means the clock carries none. Otherwise it advances the client's
            // committed sequence with the same unsigned comparison used for snapshots.
            if (m_transport.IsClient && message.LastCommittedEventSequence >= 0)
            {
                int clockEventSequence = message.LastCommittedEventSequence;
                uint clientEventSequence = unchecked((uint)m_clientLastCommittedEventSequence);
                if (IsNewerEventSequence((uint)clockEventSequence, clientEventSequence))
                    m_clientLastCommittedEventSequence = message.LastCommittedEventSequence;
            }
            // The seed is reapplied when none is configured, when it differs, or when
            // m_randomSeedAuthority is set. That flag is then cleared.
            if (!m_hasConfiguredRandomSeed || m_configuredRandomSeed != message.RandomSeed || m_randomSeedAuthority)
            {
                m_world.SetDeterministicRandomSeed(message.RandomSeed, false);
                m_configuredRandomSeed = message.RandomSeed; m_hasConfiguredRandomSeed = true;
                m_randomSeedAuthority = false;
            }
            // The step barrier and simulation clock are refreshed from the accepted clock.
            RefreshClientStepBarrier();
            UpdateClientSimulationClock();
        }

        /// <summary>
        /// Stores a scope snapshot and processes it at once. Snapshots of another epoch are
        /// ignored. RequestId 0 is accepted as not tied to a request; a nonzero id must match the
        /// outstanding scope request, which is then marked answered.
        /// </summary>
        private void ApplyScopeSnapshot(CircuitScopeSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Epoch != m_epoch ||
                (snapshot.RequestId != 0UL && snapshot.RequestId != m_clientPendingScopeRequestId)) return;
            if (snapshot.RequestId != 0UL) m_clientScopeResponseReceived = true;
            m_pendingScopeSnapshot = snapshot.Clone();
            ProcessPendingScopeSnapshot();
        }

        /// <summary>
        /// True if any buffered assembly targets the chunk, full or delta and in any timeline.
        /// </summary>
        private bool HasPendingSnapshotForChunk(ChunkKey chunk)
        {
            foreach (SnapshotAssembly assembly in m_snapshotAssemblies.Values)
                if (assembly.ChunkX == chunk.X && assembly.ChunkZ == chunk.Z) return true;
            return false;
        }

        /// <summary>
        /// Only full assemblies of the current timeline count.
        /// </summary>
        private bool HasPendingFullSnapshotForChunk(ChunkKey chunk)
        {
            foreach (SnapshotAssembly assembly in m_snapshotAssemblies.Values)
                if (assembly.Full && assembly.ChunkX == chunk.X && assembly.ChunkZ == chunk.Z &&
                    assembly.TimelineGeneration == m_timelineGeneration) return true;
            return false;
        }

        /// <summary>
        /// Any buffered assembly of the chunk at or before the step counts, regardless of timeline
        /// or kind.
        /// </summary>
        private bool HasSnapshotForChunkAtOrBefore(ChunkKey chunk, int step)
        {
            foreach (SnapshotAssembly assembly in m_snapshotAssemblies.Values)
                if (assembly.ChunkX == chunk.X && assembly.ChunkZ == chunk.Z && assembly.HostStep <= step) return true;
            return false;
        }

        /// <summary>
        /// True if a deferred event in the chunk at or before the step is neither committed nor
        /// cancelled. An event's chunk is its cell X and Z shifted right by 4.
        /// </summary>
        private bool HasPendingCircuitEventForChunkAtOrBefore(ChunkKey chunk, int step)
        {
            foreach (CircuitEvent deferred in m_deferredEvents)
                if ((deferred.X >> 4) == chunk.X && (deferred.Z >> 4) == chunk.Z &&
                    deferred.HostCircuitStep <= step && !deferred.Committed && !deferred.Cancelled) return true;
            return false;
        }
    }
}
