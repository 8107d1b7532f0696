/*
 * Keeps the circuit simulation in step between a host and its clients. On the client, each
 * completed step first applies ready snapshots, then late events that are now due, then compares
 * host hash checkpoints against locally captured chunk states and requests snapshot repairs for
 * any chunk that differs. On the host, incoming frames are sent to handlers by message type. An
 * operation request passes a series of checks, is scheduled into a bucket keyed by a future step,
 * and is broadcast as an event. When that step arrives it is executed, committed with a sequence
 * number and broadcast again. Per-peer state, the operation and commit sequence counters, and the
 * step buckets are shared across these methods, and every outcome is sent to the requesting client
 * as a result that is also cached.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using Engine;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Circuit;
using LanriZo.Terrain;

namespace LanriZo.Modules
{
    public sealed partial class CircuitSyncModule : IMultiplayerModule
    {
        /// <summary>
        /// Client-only boundary work for the step that just completed. Ready snapshots are applied
        /// first, then deferred events due at or before this step, then the checkpoint registered
        /// for this step, and finally events for the next step. The step barrier is refreshed last,
        /// so it sees everything applied above.
        /// </summary>
        private void ProcessReadyClientCircuitBoundary(int step)
        {
            // A client with epoch 0 has no synchronised timeline yet, so there is nothing to
            // reconcile.
            if (m_transport?.IsClient != true || m_epoch == 0)
                return;
            // Saturates instead of overflowing. For step == int.MaxValue, nextStep stays
            // int.MaxValue, and the next-step event pass at the end is skipped.
            int nextStep = step == int.MaxValue ? int.MaxValue : step + 1;
            // A cheap scan that lets most steps skip the snapshot, event and checkpoint work
            // entirely.
            if (!HasClientCircuitBoundaryWork(step, nextStep)) return;
            ProcessReadySnapshots();
            // Walks backwards so that RemoveAt only shifts entries that have already been visited.
            for (int deferredIndex = m_deferredEvents.Count - 1; deferredIndex >= 0; deferredIndex--)
            {
                var lateEvent = m_deferredEvents[deferredIndex];
                // Events scheduled for a later host step stay deferred until a boundary reaches
                // that step.
                if (lateEvent.HostCircuitStep > step) continue;
                m_deferredEvents.RemoveAt(deferredIndex);
                HandleLateCircuitEvent(lateEvent);
            }
            // Checkpoints older than this step can no longer be compared and are discarded. The
            // keys are copied with ToArray so the dictionary can be changed inside the loop.
            foreach (int obsolete in m_clientHashCheckpoints.Keys.Where(candidate => candidate < step).ToArray()) m_clientHashCheckpoints.Remove(obsolete);
            if (m_clientHashCheckpoints.TryGetValue(step, out CircuitHashCheckpoint checkpoint))
            {
                // Scratch collections reused across calls. They must be cleared so that chunks
                // from an earlier checkpoint are not hashed again.
                m_checkpointChunks.Clear(); m_checkpointExpected.Clear();
                var deferred = new List<CircuitChunkHash>();
                foreach (var expected in checkpoint.Chunks)
                {
                    ChunkKey chunk = new ChunkKey(expected.ChunkX, expected.ChunkZ);
                    // Chunks outside the client's circuit scope are neither compared nor deferred,
                    // so they drop out of this checkpoint.
                    if (!m_clientCircuitScope.Contains(chunk)) continue;
                    // A snapshot pending at or before this step will replace the chunk state, so
                    // comparing it now would report a false mismatch.
                    if (HasSnapshotForChunkAtOrBefore(chunk, step)) { deferred.Add(expected); continue; }
                    long localGeneration = CurrentClientTopologyGeneration(chunk);
                    long localChunkVersion = m_transport.TerrainSequenceForChunk(chunk);
                    uint localChunkEvent = m_clientChunkCommittedEventSequences.TryGetValue(chunk, out uint seq) ? seq : 0;
                    // Deferred while the client lags the host in topology generation, terrain
                    // sequence, or committed event sequence. The event sequence is compared with
                    // the wrap-aware IsNewerEventSequence, so the host's 1 can count as newer than
                    // a local uint.MaxValue.
                    if (localGeneration < expected.TopologyGeneration || localChunkVersion < expected.TerrainSequence ||
                        (localChunkEvent != expected.ChunkCommittedEventSequence && IsNewerEventSequence(expected.ChunkCommittedEventSequence, localChunkEvent))) { deferred.Add(expected); continue; }
                    // Only an exact match on all three counters is hashed. A client that is ahead
                    // on any counter falls through, and that chunk is neither checked nor
                    // deferred.
                    if (localGeneration == expected.TopologyGeneration && localChunkVersion == expected.TerrainSequence &&
                        localChunkEvent == expected.ChunkCommittedEventSequence) { m_checkpointChunks.Add(chunk); m_checkpointExpected[chunk] = expected; }
                }
                // Counts the chunks selected for hashing, whether or not their capture later
                // succeeds.
                m_clientCheckpointChunksChecked += m_checkpointChunks.Count;
                // Captures every selected chunk in one call. If the call as a whole fails, every
                // selected chunk counts as a failed capture and none is hashed.
                if (m_checkpointChunks.Count > 0 &&
                    !m_world.TryCaptureChunksBestEffort(m_checkpointChunks, m_captureStatesByChunk, m_captureErrorsByChunk, out string captureError))
                {
                    m_clientCheckpointCapturesFailed += m_checkpointChunks.Count;
                    Warn("Circuit checkpoint capture failed: " + captureError);
                }
                else
                {
                    // On overall success, only the chunks listed in the per-chunk error map count
                    // as failures.
                    m_clientCheckpointCapturesFailed += m_captureErrorsByChunk.Count;
                    foreach (var chunk in m_checkpointChunks)
                    {
                        // Chunks that reported an error or produced no state are skipped without
                        // being counted as mismatches.
                        if (m_captureErrorsByChunk.ContainsKey(chunk) || !m_captureStatesByChunk.TryGetValue(chunk, out var states)) continue;
                        CircuitChunkHash expected = m_checkpointExpected[chunk];
                        uint actual = ComputeCircuitSyncHash(states);
                        if (actual != expected.Hash)
                        {
                            m_clientCheckpointMismatches++;
                            // The local clock step goes into the diagnostic only. It is -1 when
                            // the clock cannot be read.
                            int localStep = m_world.TryGetClock(out int clockStep, out _, out _, out _, out _) ? clockStep : -1;
                            m_lastCheckpointMismatch =
                                "chunk=" + chunk +
                                " checkpointStep=" + step +
                                " localStep=" + localStep +
                                " hostHash=" + FormatHash(expected.Hash) +
                                " clientHash=" + FormatHash(actual) +
                                " committed=" + expected.ChunkCommittedEventSequence;
                            // A mismatch leads to a repair snapshot request. Repeats for the same
                            // chunk are suppressed by the request set.
                            QueueClientHashRepair(chunk);
                        }
                    }
                }
                // The checkpoint keeps only the chunks that could not be checked yet. It is
                // counted as processed and removed only when nothing was deferred.
                checkpoint.Chunks.Clear(); checkpoint.Chunks.Add(deferred);
                if (deferred.Count == 0) { m_clientHashCheckpoints.Remove(step); m_clientCheckpointsProcessed++; }
            }
            // Events for the coming step run after the checkpoint, so they cannot change the
            // states that were just hashed.
            if (step < int.MaxValue) ProcessClientCircuitEventsForStep(nextStep);
            RefreshClientStepBarrier();
        }

        /// <summary>
        /// Returns true if any snapshot assembly or hash checkpoint is due at or before the
        /// completed step, or any deferred event is due at or before the next step. Otherwise the
        /// boundary processing is skipped.
        /// </summary>
        private bool HasClientCircuitBoundaryWork(int completedStep, int nextStep)
        {
            foreach (var s in m_snapshotAssemblies.Values) if (s.HostStep <= completedStep) return true;
            foreach (int checkpoint in m_clientHashCheckpoints.Keys) if (checkpoint <= completedStep) return true;
            foreach (var deferred in m_deferredEvents) if (deferred.HostCircuitStep <= nextStep) return true;
            return false;
        }

        /// <summary>
        /// HashSet.Add returns false for a chunk already queued, so each chunk gets at most one
        /// forced snapshot request while it stays in the set.
        /// </summary>
        private void QueueClientHashRepair(ChunkKey chunk) { if (m_clientRepairRequests.Add(chunk)) RequestChunkSnapshot(chunk, true); }

        /// <summary>
        /// Frames are ignored until the module is attached and the sync world is ready. The host
        /// accepts requests only from positive, circuit-attached client ids. A client accepts only
        /// CircuitSyncBatch frames, and only from id 0 while its circuit link is attached. Any
        /// other message type is logged and dropped.
        /// </summary>
        private void HandleFrame(int clientId, ReceivedFrame frame)
        {
            if (!m_attached || frame.Payload == null) return;
            if (!IsSyncWorldReady(out string _)) return;
            if (m_transport.IsHosting)
            {
                if (clientId <= 0 || !m_transport.IsHostCircuitAttached(clientId)) { Warn("Circuit frame arrived without an attached primary client identity."); return; }
                switch (frame.Type)
                {
                    case MessageType.CircuitEventRequest: HandleOperationRequest(clientId, CircuitEventRequest.Parser.ParseFrom(frame.Payload)); break;
                    case MessageType.CircuitSnapshotRequest: HandleSnapshotRequest(clientId, CircuitSnapshotRequest.Parser.ParseFrom(frame.Payload)); break;
                    case MessageType.CircuitRepairApplied: HandleRepairApplied(clientId, CircuitRepairApplied.Parser.ParseFrom(frame.Payload)); break;
                    default: Warn("Host rejected unexpected circuit message " + frame.Type + "."); break;
                }
            }
            else if (m_transport.IsClient && clientId == 0 && m_transport.IsClientCircuitAttached)
            {
                if (frame.Type == MessageType.CircuitSyncBatch) HandleBatch(CircuitSyncBatch.Parser.ParseFrom(frame.Payload));
                else Warn("Client rejected unexpected standalone circuit message " + frame.Type + ".");
            }
        }

        /// <summary>
        /// Runs a chain of checks in a fixed order, and each rejection sends a result with a reason
        /// code and the current authoritative cell. A replay of a finished request is answered from
        /// the cache before the rate limit is applied, and an in-flight duplicate is ignored. The
        /// rate-limit timestamp is recorded before the later checks, so rejected requests still
        /// count against the window. A request that passes every check is placed in the bucket for
        /// its target step and broadcast.
        /// </summary>
        private void HandleOperationRequest(int clientId, CircuitEventRequest request)
        {
            // Faces 0..5 are the only valid mounting faces, and the operation must fall within the
            // ButtonPress..FurnitureSwitch range before it is cast to an interaction kind.
            if (request == null || request.RequestId == 0 || request.MountingFace > 5 ||
                request.Operation < CircuitOperation.ButtonPress || request.Operation > CircuitOperation.FurnitureSwitch ||
                m_useAuthority == null || m_interactionHost == null)
            {
                // A null request yields a result with request id 0 and no cell value. Results with
                // id 0 are not cached.
                SendOperationResult(
                    clientId,
                    request?.RequestId ?? 0,
                    false,
                    "invalid-circuit-operation",
                    request == null ? null : GetAuthoritativeCell(request.X, request.Y, request.Z),
                    request);
                return;
            }
            PeerState peer = GetPeerState(clientId);
            // Re-sends the stored result unchanged, so a client that retries after a lost reply
            // gets the same answer.
            if (peer.OperationResults.TryGetValue(request.RequestId, out CircuitOperationResult completed))
            {
                SendTo(clientId, MessageType.CircuitOperationResult, completed.ToByteArray());
                return;
            }
            // A request that is already scheduled gets no second reply. The reply comes once it
            // commits or is cancelled.
            if (peer.PendingOperationIds.Contains(request.RequestId)) return;
            // Sliding one-second window. Timestamps at least 1000 ms older than this request are
            // dropped, and at most 32 may remain. For example, 32 requests between t=0 and t=900
            // cause a 33rd at t=950 to be rejected, while one at t=1000 drops the t=0 entry and is
            // accepted.
            long receivedMs = (long)(m_clock() * 1000.0);
            while (peer.OperationTimes.Count > 0 && receivedMs - peer.OperationTimes.Peek() >= 1000)
                peer.OperationTimes.Dequeue();
            if (peer.OperationTimes.Count >= 32)
            {
                SendOperationResult(
                    clientId,
                    request.RequestId,
                    false,
                    "circuit-operation-rate-limit",
                    GetAuthoritativeCell(request.X, request.Y, request.Z),
                    request);
                return;
            }
            peer.OperationTimes.Enqueue(receivedMs);
            // The client step must lie between 0 and the last host step plus
            // OperationStepMarginMs.
            if (request.ClientCircuitStep < 0 || request.ClientCircuitStep > (long)m_lastCircuitStep + OperationStepMarginMs)
            {
                SendOperationResult(
                    clientId,
                    request.RequestId,
                    false,
                    "circuit-client-step-out-of-range",
                    GetAuthoritativeCell(request.X, request.Y, request.Z),
                    request);
                return;
            }
            // A global cap counted across every step bucket and every client, not per peer.
            if (m_hostOperationsByStep.Values.Sum(list => list.Count) >= MaximumPendingOperations)
            {
                SendOperationResult(
                    clientId,
                    request.RequestId,
                    false,
                    "circuit-operation-rate-limit",
                    GetAuthoritativeCell(request.X, request.Y, request.Z),
                    request);
                return;
            }
            if (!m_world.TryGetClock(out int hostStep, out _, out _, out bool paused, out string clockError))
            {
                SendOperationResult(
                    clientId,
                    request.RequestId,
                    false,
                    "host-circuit-clock-unavailable: " + clockError,
                    GetAuthoritativeCell(request.X, request.Y, request.Z),
                    request);
                return;
            }
            if (paused)
            {
                SendOperationResult(
                    clientId,
                    request.RequestId,
                    false,
                    "circuit-paused",
                    GetAuthoritativeCell(request.X, request.Y, request.Z),
                    request);
                return;
            }
            // A host step of int.MaxValue leaves no later step to schedule into.
            if (hostStep == int.MaxValue)
            {
                SendOperationResult(
                    clientId,
                    request.RequestId,
                    false,
                    "host-circuit-step-exhausted",
                    GetAuthoritativeCell(request.X, request.Y, request.Z),
                    request);
                return;
            }
            // The two enums are cast through byte. The range check at the top keeps the value
            // within the interaction kinds that are accepted.
            var interactionKind = (CircuitInteractionKind)(byte)request.Operation;
            var interactionRequest = new CircuitInteractionRequestData(
                (long)request.RequestId,
                interactionKind,
                request.X,
                request.Y,
                request.Z,
                (int)request.MountingFace,
                (int)request.Value,
                request.RayX,
                request.RayY,
                request.RayZ,
                request.DirectionX,
                request.DirectionY,
                request.DirectionZ,
                request.Reach);
            // Host-side validation of position, ray and reach. Its error string goes back to the
            // client as the rejection reason.
            if (!m_interactionHost.TryBuildHostUseRequest(clientId, in interactionRequest, out BlockUseRequestData useRequest, out string validationError))
            {
                SendOperationResult(
                    clientId,
                    request.RequestId,
                    false,
                    validationError,
                    GetAuthoritativeCell(request.X, request.Y, request.Z),
                    request);
                return;
            }
            int roundTripMs = request.RoundTripMs;
            // A negative round trip is tolerated only while the transport itself has no
            // measurement, and it is then treated as 0.
            if ((roundTripMs < 0 && m_transport.LastRoundTripMs >= 0) || roundTripMs > MaximumCircuitRttMs)
            {
                SendOperationResult(
                    clientId,
                    request.RequestId,
                    false,
                    "circuit-rtt-out-of-range",
                    GetAuthoritativeCell(request.X, request.Y, request.Z),
                    request);
                return;
            }
            if (roundTripMs < 0) roundTripMs = 0;
            // Schedules the operation far enough ahead to cover the round trip plus the margin,
            // rounding up to whole steps and never fewer than 2. For example, a step duration of
            // 20 ms, a margin of 40 ms and an RTT of 100 ms give (100+40+19)/20 = 7, so the target
            // is hostStep + 7.
            long targetLong = (long)hostStep + Math.Max(2, (roundTripMs + OperationStepMarginMs + CircuitStepDurationMs - 1) / CircuitStepDurationMs);
            // Never targets a step before the last scheduled one, so the step order agrees with
            // the order of operation sequences.
            targetLong = Math.Max(targetLong, m_lastScheduledOperationStep);
            if (targetLong > int.MaxValue)
            {
                SendOperationResult(
                    clientId,
                    request.RequestId,
                    false,
                    "host-circuit-step-exhausted",
                    GetAuthoritativeCell(request.X, request.Y, request.Z),
                    request);
                return;
            }
            int targetStep = (int)targetLong;
            // Cloned so that the stored request does not share its instance with the parsed
            // message.
            request = request.Clone();
            // The operation sequence wraps from uint.MaxValue to 1, skipping 0.
            uint operationSequence = m_nextOperationSequence == uint.MaxValue
                ? 1U
                : m_nextOperationSequence + 1U;
            var circuitEvent = new CircuitEvent
            {
                OperationSequence = operationSequence,
                HostCircuitStep = targetStep,
                X = request.X,
                Y = request.Y,
                Z = request.Z,
                MountingFace = request.MountingFace,
                Operation = request.Operation,
                RequiredTerrainSequence = CurrentHostTopologyTerrainSequence(new ChunkKey(request.X >> 4, request.Z >> 4)),
                RequiredTopologyGeneration = CurrentHostTopologyGeneration(new ChunkKey(request.X >> 4, request.Z >> 4)),
                OriginClientId = (uint)clientId,
                RequestId = request.RequestId,
                TimelineGeneration = m_timelineGeneration
            };
            // The counter advances before the broadcast, so a failed broadcast still uses up this
            // sequence number.
            m_nextOperationSequence = operationSequence;
            var operation = new PendingHostOperation
            {
                ClientId = clientId,
                HostStep = targetStep,
                TerrainSequenceBeforeApply = m_transport.TerrainSequenceForChunk(
                    new ChunkKey(request.X >> 4, request.Z >> 4)),
                Request = request,
                UseRequest = useRequest,
                Event = circuitEvent
            };
            // One bucket per target step. Operations in a bucket are sorted by sequence when the
            // step is processed.
            if (!m_hostOperationsByStep.TryGetValue(targetStep, out List<PendingHostOperation> bucket))
            {
                bucket = new List<PendingHostOperation>();
                m_hostOperationsByStep.Add(targetStep, bucket);
            }
            bucket.Add(operation);
            peer.PendingOperationIds.Add(request.RequestId);
            // The broadcast reports success only when the originating client received the
            // schedule. On failure, the bucket entry and the pending id are undone, and a
            // cancellation is broadcast to any peers that may already have seen the schedule.
            if (!BroadcastScheduledOperation(operation))
            {
                bucket.Remove(operation);
                if (bucket.Count == 0)
                    m_hostOperationsByStep.Remove(targetStep);
                peer.PendingOperationIds.Remove(request.RequestId);
                operation.Event.Cancelled = true;
                if (BroadcastCircuitEvent(
                    operation.ClientId,
                    operation.Event))
                {
                    GetPeerState(operation.ClientId)
                        .PendingOperationIds
                        .Remove(operation.Request.RequestId);
                }
                SendOperationResult(
                    clientId,
                    request.RequestId,
                    false,
                    "circuit-operation-schedule-broadcast-failed",
                    GetAuthoritativeCell(
                        request.X,
                        request.Y,
                        request.Z),
                    request);
                return;
            }
            // Recorded only after a successful broadcast, so a failed request does not push later
            // operations forward.
            m_lastScheduledOperationStep = targetStep;
            SendOperationResult(
                clientId,
                request.RequestId,
                true,
                "circuit-operation-scheduled",
                GetAuthoritativeCell(request.X, request.Y, request.Z),
                request,
                operationSequence,
                targetStep);
        }

        /// <summary>
        /// The scheduled and committed broadcasts use the same send path. They differ only in the
        /// event fields set before the call.
        /// </summary>
        private bool BroadcastScheduledOperation(PendingHostOperation operation)
        {
            return BroadcastCircuitEvent(
                operation.ClientId,
                operation.Event);
        }

        private bool BroadcastCommittedOperation(PendingHostOperation operation)
        {
            return BroadcastCircuitEvent(
                operation.ClientId,
                operation.Event);
        }

        /// <summary>
        /// Wrap-aware ordering: the unsigned difference is read as a signed int. For left = 1 and
        /// right = uint.MaxValue, 1 - 4294967295 wraps to 2, so 1 sorts after uint.MaxValue.
        /// </summary>
        private static int CompareOperationSequence(uint left, uint right)
        {
            return unchecked((int)(left - right));
        }

        /// <summary>
        /// Host step gate. It returns false when the next step must not advance yet: circuits are
        /// paused, an operation is waiting for terrain publication, or a commit broadcast failed.
        /// Operations already executed stay in their bucket and resume on the next call. The first
        /// dictionary entry is treated as the lowest step.
        /// </summary>
        private bool ProcessHostOperationsBeforeStep(int nextStep)
        {
            if (m_transport?.IsHosting != true) return true;
            if (CircuitSimulationPauseSignal.IsPaused) return false;
            while (m_hostOperationsByStep.Count > 0)
            {
                KeyValuePair<int, List<PendingHostOperation>> entry = m_hostOperationsByStep.First();
                if (entry.Key > nextStep)
                    break;
                // Buckets for steps already passed can no longer run on time. Each of their
                // operations is cancelled, its pending id is cleared and the client is told, and
                // the loop moves on to the next bucket.
                if (entry.Key < nextStep)
                {
                    m_hostOperationsByStep.Remove(entry.Key);
                    foreach (PendingHostOperation missed in entry.Value)
                    {
                        BroadcastCancelledOperation(missed);
                        GetPeerState(missed.ClientId)
                            .PendingOperationIds
                            .Remove(missed.Request.RequestId);
                        SendOperationResult(
                            missed.ClientId,
                            missed.Request.RequestId,
                            false,
                            "host-circuit-step-missed",
                            GetAuthoritativeCell(
                                missed.Request.X,
                                missed.Request.Y,
                                missed.Request.Z),
                            missed.Request);
                    }
                    continue;
                }
                // Sorted by the wrap-aware sequence, so operations apply in the order they were
                // scheduled, even across a sequence wrap.
                entry.Value.Sort((left, right) =>
                    CompareOperationSequence(
                        left.Event.OperationSequence,
                        right.Event.OperationSequence));
                // The index never advances: each pass removes the element at i or returns, so i
                // stays 0 until the bucket is empty.
                for (int i = 0; i < entry.Value.Count;)
                {
                    PendingHostOperation operation = entry.Value[i];
                    // Operations from a client that has detached are dropped without a
                    // cancellation broadcast or a result.
                    if (!m_transport.IsHostCircuitAttached(operation.ClientId))
                    {
                        GetPeerState(operation.ClientId)
                            .PendingOperationIds
                            .Remove(operation.Request.RequestId);
                        entry.Value.RemoveAt(i);
                        continue;
                    }
                    // HostUseExecuted guards against applying the use a second time when an
                    // earlier call returned false while waiting on terrain or commit.
                    if (!operation.HostUseExecuted)
                    {
                        // Records the chunk's terrain sequence just before applying, so the
                        // publication of this change can be detected.
                        operation.TerrainSequenceBeforeApply = m_transport.TerrainSequenceForChunk(
                            new ChunkKey(
                                operation.Request.X >> 4,
                                operation.Request.Z >> 4));
                        if (!m_useAuthority.TryExecuteCircuitUse(
                            operation.ClientId,
                            in operation.UseRequest,
                            out string error))
                        {
                            BroadcastCancelledOperation(operation);
                            GetPeerState(operation.ClientId)
                                .PendingOperationIds
                                .Remove(operation.Request.RequestId);
                            SendOperationResult(
                                operation.ClientId,
                                operation.Request.RequestId,
                                false,
                                error,
                                GetAuthoritativeCell(
                                    operation.Request.X,
                                    operation.Request.Y,
                                    operation.Request.Z),
                                operation.Request);
                            entry.Value.RemoveAt(i);
                            continue;
                        }
                        operation.HostUseExecuted = true;
                        if (!m_world.TryGetCellValue(
                            operation.Request.X,
                            operation.Request.Y,
                            operation.Request.Z,
                            out int authoritativeValue))
                        {
                            Warn(
                                "Host accepted a circuit operation but could not read its authoritative cell.");
                            BroadcastCancelledOperation(operation);
                            SendOperationResult(
                                operation.ClientId,
                                operation.Request.RequestId,
                                false,
                                "authoritative-cell-unavailable-after-use",
                                null,
                                operation.Request);
                            GetPeerState(operation.ClientId)
                                .PendingOperationIds
                                .Remove(operation.Request.RequestId);
                            QueueChunkRecoveryForPeers(
                                operation.Request.X >> 4,
                                operation.Request.Z >> 4);
                            entry.Value.RemoveAt(i);
                            continue;
                        }
                        operation.AuthoritativeCellValue = authoritativeValue;
                        // When the resulting cell differs from the value the client requested, the
                        // change has to appear as published terrain before it can be committed.
                        // The operation is also added to the waiting set.
                        operation.WaitingForTerrainPublication =
                            authoritativeValue != (int)operation.Request.Value;
                        if (operation.WaitingForTerrainPublication)
                            m_committedOperationsWaitingTerrain.Add(operation);
                    }
                    if (operation.WaitingForTerrainPublication)
                    {
                        var chunk = new ChunkKey(
                            operation.Request.X >> 4,
                            operation.Request.Z >> 4);
                        if (m_transport.TerrainSequenceForChunk(chunk) <=
                            operation.TerrainSequenceBeforeApply)
                        {
                            // The terrain sequence has not passed the value recorded before the
                            // use. The operation stays first in the bucket and the step is held
                            // back.
                            return false;
                        }
                    }
                    // A failed commit keeps the operation, which is already executed, in the
                    // bucket, so the retry only re-broadcasts.
                    if (!CommitHostOperation(operation)) return false;
                    m_committedOperationsWaitingTerrain.Remove(operation);
                    entry.Value.RemoveAt(i);
                }
                m_hostOperationsByStep.Remove(entry.Key);
            }
            return true;
        }

        /// <summary>
        /// Fills in the event with the authoritative cell value, a new committed sequence (wrapping
        /// to 1, never 0) and the chunk's current terrain and topology counters, then broadcasts
        /// it. The counter and the per-chunk record advance only after a successful broadcast, so a
        /// retry reuses the same committed sequence.
        /// </summary>
        private bool CommitHostOperation(PendingHostOperation operation)
        {
            var chunk = new ChunkKey(
                operation.Request.X >> 4,
                operation.Request.Z >> 4);
            uint committedSequence = m_nextCommittedEventSequence == uint.MaxValue
                ? 1U
                : m_nextCommittedEventSequence + 1U;
            // The unchecked cast keeps the bit pattern of a negative cell value.
            operation.Event.Value = unchecked((uint)operation.AuthoritativeCellValue);
            operation.Event.Committed = true;
            operation.Event.CommittedEventSequence = committedSequence;
            operation.Event.HostCircuitStep = operation.HostStep;
            operation.Event.RequiredTerrainSequence = CurrentHostTopologyTerrainSequence(chunk);
            operation.Event.RequiredTopologyGeneration = CurrentHostTopologyGeneration(chunk);
            if (!BroadcastCommittedOperation(operation))
            {
                // Peers that may have missed the commit are flagged for a full snapshot of the
                // chunk.
                QueueChunkRecoveryForPeers(chunk.X, chunk.Z);
                return false;
            }
            m_nextCommittedEventSequence = committedSequence;
            // The latest committed sequence per chunk, read back when that chunk's counters are
            // reported.
            m_hostChunkCommittedEventSequences[chunk] = committedSequence;
            SendOperationResult(
                operation.ClientId,
                operation.Request.RequestId,
                true,
                string.Empty,
                operation.AuthoritativeCellValue,
                operation.Request,
                operation.Event.OperationSequence,
                operation.HostStep);
            GetPeerState(operation.ClientId)
                .PendingOperationIds
                .Remove(operation.Request.RequestId);
            return true;
        }

        /// <summary>
        /// Sends a single-event batch wrapped in a sync batch. The origin client receives it
        /// regardless of the operation's chunk, and other peers only when the chunk is in their
        /// scope. Peers with an invalid scope count are skipped, including the origin. Returns true
        /// only when the origin was sent the batch. Send failures count against the host and flag a
        /// full snapshot for peers whose circuit scope holds the chunk.
        /// </summary>
        private bool BroadcastCircuitEvent(int originClientId, CircuitEvent circuitEvent)
        {
            // Cloned so the batch does not share the event instance that is later changed for
            // cancellation or commit.
            var clone = circuitEvent.Clone();
            var eventBatch = new CircuitEventBatch
            {
                Epoch = m_epoch,
                HostCircuitStep = clone.HostCircuitStep,
                FirstOperationSequence = clone.OperationSequence
            };
            eventBatch.Events.Add(clone);
            var scheduled = new CircuitSyncBatch
            {
                Epoch = m_epoch,
                HostCircuitStep = clone.HostCircuitStep
            };
            AddPayload(scheduled, MessageType.CircuitEventBatch, eventBatch);
            // Fills the shared m_peers list with the attached peer ids.
            m_transport.CopyAttachedPeerIds(m_peers);
            var operationChunk = new ChunkKey(clone.X >> 4, clone.Z >> 4);
            bool originScopeEstablished = false;
            foreach (int peerId in m_peers)
            {
                if (peerId <= 0 || !m_transport.IsHostCircuitAttached(peerId)) continue;
                m_chunks.Clear();
                int count = m_transport.CopyClientChunkScope(peerId, m_chunks);
                // A negative count or one above MaximumInterestChunks marks the scope as unusable,
                // and nothing is sent to that peer.
                if (count < 0 || count > MaximumInterestChunks)
                {
                    continue;
                }
                if (peerId != originClientId && !m_chunks.Contains(operationChunk))
                    continue;
                if (!SendBatch(peerId, scheduled))
                {
                    m_hostSendFailures++;
                    if (m_peerStates.TryGetValue(
                        peerId,
                        out PeerState peerState) &&
                        peerState.CircuitScope.Contains(operationChunk))
                    {
                        MarkNeedsFullSnapshot(
                            peerState,
                            operationChunk,
                            SnapshotReason.SendFailureRecovery);
                    }
                }
                else if (peerId == originClientId)
                {
                    originScopeEstablished = true;
                }
            }
            circuitEvent.OperationSequence = clone.OperationSequence;
            return originScopeEstablished;
        }

        /// <summary>
        /// Marks the event cancelled and broadcasts it. If the origin cannot be reached, every peer
        /// holding the chunk is flagged for full recovery. The pending id is cleared either way.
        /// </summary>
        private void BroadcastCancelledOperation(PendingHostOperation operation)
        {
            operation.Event.Cancelled = true;
            if (!BroadcastCircuitEvent(operation.ClientId, operation.Event))
                QueueChunkRecoveryForPeers(operation.Request.X >> 4, operation.Request.Z >> 4);
            GetPeerState(operation.ClientId)
                .PendingOperationIds
                .Remove(operation.Request.RequestId);
        }

        /// <summary>
        /// Flags a full snapshot for every peer whose circuit scope contains the chunk, whether or
        /// not that peer is still attached.
        /// </summary>
        private void QueueChunkRecoveryForPeers(int chunkX, int chunkZ)
        {
            var chunk = new ChunkKey(chunkX, chunkZ);
            foreach (PeerState peer in m_peerStates.Values)
            {
                if (peer.CircuitScope.Contains(chunk))
                {
                    MarkNeedsFullSnapshot(
                        peer,
                        chunk,
                        SnapshotReason.NeedsFullRecovery);
                }
            }
        }

        /// <summary>
        /// Builds a result carrying the host step (the last circuit step by default), the epoch,
        /// the timeline and the chunk counters. Counters are 0 and the coordinates unset when no
        /// request is supplied. Results with a nonzero id are cached per peer for replay. The host
        /// wraps the result in a sync batch, and any other role sends it raw.
        /// </summary>
        private void SendOperationResult(
            int clientId,
            ulong requestId,
            bool accepted,
            string reason,
            int? cellValue,
            CircuitEventRequest request = null,
            uint sequence = 0,
            int? hostStep = null)
        {
            ChunkKey chunk = request == null
                ? default
                : new ChunkKey(request.X >> 4, request.Z >> 4);
            var result = new CircuitOperationResult
            {
                RequestId = requestId,
                Accepted = accepted,
                Reason = reason ?? string.Empty,
                OperationSequence = sequence,
                HostCircuitStep = hostStep ?? m_lastCircuitStep,
                Epoch = m_epoch,
                RequiredTerrainSequence = request == null
                    ? 0
                    : CurrentHostTopologyTerrainSequence(chunk),
                RequiredTopologyGeneration = request == null
                    ? 0
                    : CurrentHostTopologyGeneration(chunk),
                TimelineGeneration = m_timelineGeneration
            };
            if (request != null)
            {
                result.X = request.X;
                result.Y = request.Y;
                result.Z = request.Z;
            }
            result.HasCellValue = cellValue.HasValue;
            if (cellValue.HasValue) result.CellValue = unchecked((uint)cellValue.Value);
            if (requestId != 0)
            {
                PeerState peer = GetPeerState(clientId);
                // The id is queued only on first insertion, so overwriting a result does not add a
                // second eviction entry.
                if (!peer.OperationResults.ContainsKey(requestId))
                    peer.OperationResultOrder.Enqueue(requestId);
                peer.OperationResults[requestId] = result;
                // Evicts the oldest ids until at most MaximumPendingOperations results remain
                // cached for this peer.
                while (peer.OperationResultOrder.Count > MaximumPendingOperations)
                    peer.OperationResults.Remove(peer.OperationResultOrder.Dequeue());
            }
            if (m_transport?.IsHosting == true)
            {
                var batch = new CircuitSyncBatch
                {
                    Epoch = m_epoch,
                    HostCircuitStep = result.HostCircuitStep
                };
                AddPayload(
                    batch,
                    MessageType.CircuitOperationResult,
                    result);
                // A failed send is logged, but the cached result stays and can be replayed on a
                // retry.
                if (!SendBatch(clientId, batch))
                {
                    Warn("Circuit operation result could not be queued for client " + clientId + " request " + requestId + ".");
                    return;
                }
            }
            else
            {
                SendTo(clientId, MessageType.CircuitOperationResult, result.ToByteArray());
            }
        }

        /// <summary>
        /// Null when the cell cannot be read. The result then carries no cell value.
        /// </summary>
        private int? GetAuthoritativeCell(int x, int y, int z)
        {
            return m_world.TryGetCellValue(x, y, z, out int value) ? (int?)value : null;
        }

        /// <summary>
        /// Records the hash boundary for a snapshot sent to a peer, keyed by snapshot id and
        /// stamped with the current timeline generation. The map is capped at 64 entries by
        /// dropping whichever key Keys enumerates first.
        /// </summary>
        private void RegisterSnapshotBoundary(PeerState peer, ulong snapshotId, ChunkKey chunk, int step, long terrainSequence, long topologyGeneration, uint hash, bool full, uint eventSequence, uint chunkEventSequence, SnapshotReason? reason, int stateCount)
        {
            var hashBoundary = new HashBoundary(step, terrainSequence, topologyGeneration, eventSequence, m_timelineGeneration, hash);
            peer.SnapshotBoundaries[snapshotId] = new SnapshotBoundary(chunk, hashBoundary, full, chunkEventSequence, reason, stateCount);
            while (peer.SnapshotBoundaries.Count > 64) peer.SnapshotBoundaries.Remove(peer.SnapshotBoundaries.Keys.First());
        }

        /// <summary>
        /// Removes the boundaries of the pause-barrier snapshots before clearing the barrier sets,
        /// because the snapshot ids can only be found through PauseBarrierSnapshots.
        /// </summary>
        private static void ClearPauseBarrier(PeerState peer)
        {
            foreach (ulong snapshotId in peer.PauseBarrierSnapshots.Keys.ToArray())
                peer.SnapshotBoundaries.Remove(snapshotId);
            peer.PauseBarrierActive = false;
            peer.PauseBarrierComplete = false;
            peer.PauseBarrierChunks.Clear();
            peer.PauseBarrierApplied.Clear();
            peer.PauseBarrierSnapshots.Clear();
            peer.PauseBarrierSnapshotTimes.Clear();
        }
    }
}
