/*
 * Connects the circuit sync module to a session, drives it once per tick, and disconnects it at
 * teardown. Attach takes the transport port and returns early without it. Otherwise it resets
 * session counters and flags, subscribes to transport and world events, and installs callbacks on
 * the static CircuitSimulationPauseSignal so the simulation step can call back into the module.
 * Tick runs its stages in a fixed order, timing each one through a probe recorder: pump the world,
 * apply any pending clock, detect joining or leaving a circuit session, then process
 * reconciliation, snapshots and deferred messages. Detach undoes the subscriptions and static
 * callbacks and clears the collected state.
 */
using System;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Protocol.Circuit;
using LanriZo.Terrain;

namespace LanriZo.Modules;

public sealed partial class CircuitSyncModule : IMultiplayerModule
{
    public void Attach(IModuleContext context)
    {
        // A null context throws before any field or subscription changes.
        m_context = context ?? throw new ArgumentNullException(nameof(context));

        // Without a transport nothing is subscribed and m_attached stays false, so Tick returns
        // immediately and Detach skips the transport unsubscribes.
        if (!context.TryGetPort(out m_transport) || m_transport == null)
        {
            Warn("Circuit transport port is unavailable.");
            return;
        }

        // The authority and interaction-host ports are optional, so both results are ignored and
        // the fields keep whatever TryGetPort wrote.
        context.TryGetPort(out m_useAuthority);
        context.TryGetPort(out m_interactionHost);

        // Reset topology sub-factor counters on new session
        m_hostTopologyBumps = 0;
        m_hostUnknownTopologyBumps = 0;
        m_clientTopologyBumps = 0;
        m_clientUnknownTopologyBumps = 0;
        m_lastHostTopologyBump = "none";
        m_lastClientTopologyBump = "none";

        // Each += adds another delegate, so calling Attach twice without Detach would run these
        // handlers twice; Detach removes exactly this set.
        m_transport.FrameArrived += HandleFrame;
        m_transport.PeerAttached += HandlePeerAttached;
        m_transport.PeerDetached += HandlePeerDetached;
        m_world.HostCellPublished += HandleHostCellChanged;
        m_world.ReplicaElectricCellChanged += HandleReplicaElectricCellChanged;
        m_world.ReplicaElectricTopologyChanged += HandleReplicaElectricTopologyChanged;
        m_presentation.SetCircuitRequestSink(SubmitOperation);
        // These callbacks live on a static signal and are shared process-wide until Detach sets
        // them back to null.
        CircuitSimulationPauseSignal.SetClientStepGate(BeforeClientCircuitStep);
        CircuitSimulationPauseSignal.SetClientStepCompleted(ProcessReadyClientCircuitBoundary);
        CircuitSimulationPauseSignal.SetHostStepBoundary(ProcessHostOperationsBeforeStep);
        m_sessionId = m_transport.SessionId;
        m_nextHostHashMs = 0;
        m_clientClockInitialized = false;
        m_clientClockPaused = false;
        m_clientClockAccelerated = false;
        m_clientResumePending = false;
        m_clientScopeAcknowledged = false;
        m_clientScopeResponseReceived = false;
        m_clientPendingScopeRequestId = 0;
        m_clientScopeRequestSentMs = 0;
        m_clientCircuitScope.Clear();
        m_clientHashCheckpoints.Clear();
        m_clientChunkCommittedEventSequences.Clear();
        m_hostChunkCommittedEventSequences.Clear();
        m_clientRepairRequests.Clear();
        m_clientEventTopologyResyncRequests.Clear();
        m_hostWasAccelerated = false;
        m_nextHostCaptureWarningMs = 0;
        m_clientInitializedScope.Clear();
        CircuitSimulationPauseSignal.ClearClientClock();
        // A host starts at epoch 1 only if it is still zero, so a nonzero epoch survives
        // re-attach; a client resets to 0, which blocks the scope refresh in Tick until the epoch
        // becomes nonzero.
        if (m_transport.IsHosting && m_epoch == 0)
            m_epoch = 1;
        else if (!m_transport.IsHosting)
            m_epoch = 0;
        // Set last so Tick proceeds only after subscriptions and resets are complete.
        m_attached = true;
    }

    public void Tick(in ModuleTickContext tick)
    {
        if (!m_attached || m_transport == null) return;
        // While the world is not ready, the latest reason is kept each tick; a non-null value
        // means a recovery message is logged once readiness returns.
        if (!IsSyncWorldReady(out string notReadyReason))
        {
            m_notReadyReason = notReadyReason;
            return;
        }
        if (m_notReadyReason != null)
        {
            Warn($"电路同步恢复：世界已就绪（{notReadyReason}）");
            m_notReadyReason = null;
        }

        // The host uses the host probe and a client uses m_probe; when the world is a
        // CircuitWorldEngine, the engine records into the same probe.
        m_activeProbe = m_transport.IsHosting ? m_hostProbe : m_probe;
        m_probeTrigger = (m_world as CircuitWorldEngine)?.LastPumpTrigger ?? "none";
        if (m_world is CircuitWorldEngine attachable)
            attachable.SetCircuitProbe(m_activeProbe);
        BeginProbeFrame();
        long started = m_probe.Start();
        m_world.Pump();
        RecordProbe("pump", started);
        started = m_probe.Start();
        ResetForSessionChange();
        // The pending clock is cleared before ApplyClock, so it is applied at most once and only
        // after the world reports ready.
        if (m_pendingClock != null && m_world.IsReady)
        {
            CircuitClock clock = m_pendingClock;
            m_pendingClock = null;
            ApplyClock(clock);
        }
        RecordProbe("session-clock", started);
        // A session exists while hosting or while the client circuit is attached; comparing with
        // last tick's flag makes circuitDetached true only on the tick the session drops.
        bool hasCircuitSession = m_transport.IsHosting || m_transport.IsClientCircuitAttached;
        bool circuitDetached = m_wasCircuitAttached && !hasCircuitSession;
        // Reset the per-session client state when a client leaves its circuit session.
        if (circuitDetached)
        {
            m_clientScopeRequested = false;
            m_clientScopeAcknowledged = false;
            m_clientScopeResponseReceived = false;
            m_clientPendingScopeRequestId = 0;
            m_clientScopeRequestSentMs = 0;
            m_pendingOperations.Clear();
            m_deferredOperationResults.Clear();
            m_deferredEvents.Clear();
            m_snapshotAssemblies.Clear();
            m_clientLatestFullSnapshots.Clear();
            m_clientPrevalidatedSnapshots.Clear();
            m_clientFullScopeSnapshotApplied.Clear();
            m_clientFullScopeSnapshotPending = false;
            m_clientElementRecovery.Clear();
            m_clientChunkBoundaries.Clear();
            m_clientRequestedScope.Clear();
            m_clientInitializedScope.Clear();
            m_clientCircuitScope.Clear();
            m_clientHashCheckpoints.Clear();
            m_clientChunkCommittedEventSequences.Clear();
            m_clientRepairRequests.Clear();
            m_clientEventTopologyResyncRequests.Clear();
            ResetClientSyncMetadata();
            m_pendingClock = null;
            m_clientClockInitialized = false;
            m_clientClockPaused = false;
            m_clientClockAccelerated = false;
            m_clientResumePending = false;
            CircuitSimulationPauseSignal.ClearClientClock();
            m_presentation.DetachPresentation();
        }
        // On the tick a session appears, the client circuit state is reset and the scope flag
        // cleared so a fresh scope request follows.
        if (!m_wasCircuitAttached && hasCircuitSession)
        {
            m_world.ResetClientCircuitState();
            m_clientScopeRequested = false;
        }
        // Stored for edge detection on the next tick.
        m_wasCircuitAttached = hasCircuitSession;
        started = m_probe.Start();
        ReconcileClientTopologyChanges();
        RecordProbe("topology-reconcile", started);
        started = m_probe.Start();
        ProcessPendingScopeSnapshot();
        RecordProbe("scope-snapshot", started);
        started = m_probe.Start();
        ProcessReadySnapshots();
        RecordProbe("ready-snapshots", started);
        // The client also runs the boundary processing here with the current clock step, not only
        // from the step-completed callback.
        if (m_transport.IsClient && m_world.TryGetClock(out int clockStep, out _, out _, out _, out _))
            ProcessReadyClientCircuitBoundary(clockStep);

        started = m_probe.Start();
        ProcessDeferredAuthoritativeMessages();
        RecordProbe("deferred-authority", started);

        // m_clock is in seconds and the cast truncates, e.g. 12.3456 s becomes 12345 ms.
        long nowMs = (long)(m_clock() * 1000);
        // The next deadline is based on the current time, not the previous deadline, so a late
        // tick shifts later syncs rather than causing catch-up calls.
        if (m_transport.IsHosting && m_world.IsReady && nowMs >= m_nextSyncMs)
        {
            HostSync(nowMs);
            m_nextSyncMs = nowMs + SyncIntervalMs;
        }

        if (m_transport.IsClient && m_transport.IsClientCircuitAttached && m_world.IsReady && m_epoch != 0 && nowMs >= m_nextClientScopeRefreshMs)
        {
            m_nextClientScopeRefreshMs = nowMs + ClientScopeRefreshIntervalMs;
            started = m_probe.Start();
            // A request counts as timed out when one was sent, no response has arrived, and at
            // least ClientScopeRequestTimeoutMs has passed since it was sent.
            bool scopeRequestTimedOut = m_clientScopeRequested && !m_clientScopeResponseReceived &&
                                        nowMs - m_clientScopeRequestSentMs >= ClientScopeRequestTimeoutMs;
            // No request is sent while a scope snapshot is still pending; otherwise one goes out
            // on the first check, when the scope changed, or after a timeout.
            if (m_pendingScopeSnapshot == null && (!m_clientScopeRequested || ClientScopeChanged() || scopeRequestTimedOut))
                RequestClientScope(nowMs);
            RecordProbe("scope-check", started);
        }

        started = m_probe.Start();
        UpdateClientSimulationClock();
        RecordProbe("simulation-clock", started);
        // Full-scope snapshot requests repeat while one is pending, throttled by the next-request
        // time.
        if (m_transport.IsClient && m_clientFullScopeSnapshotPending && nowMs >= m_nextClientFullScopeSnapshotRequestMs)
            RequestClientFullScopeSnapshot(nowMs);
    }

    /// <summary>
    /// Falls back to m_probe when no active probe is set, and attaches the frame counters captured
    /// by BeginProbeFrame to every record.
    /// </summary>
    private void RecordProbe(string id, long started)
    {
        (m_activeProbe ?? m_probe).Record(id, started, m_probeTrigger, m_probeScopeChunks, m_probeDirtyChunks,
            m_probePendingSnapshots, m_probePendingStates, m_probeHashChunks);
    }

    /// <summary>
    /// Captures queue sizes once per frame, so every stage recorded in the same tick reports the
    /// same counts; pending states and hash chunks are reset to zero here.
    /// </summary>
    private void BeginProbeFrame()
    {
        m_probeScopeChunks = m_clientCircuitScope.Count;
        m_probeDirtyChunks = m_clientTopologyDirtyChunks.Count + m_clientScopeMembershipDirtyChunks.Count;
        m_probePendingSnapshots = m_snapshotAssemblies.Count;
        m_probePendingStates = 0;
        m_probeHashChunks = 0;
    }

    public void Detach(ModuleDetachReason reason)
    {
        // The transport is null when Attach failed or already detached; removing world handlers
        // that were never added is a no-op for C# events.
        if (m_transport != null)
        {
            m_transport.FrameArrived -= HandleFrame;
            m_transport.PeerAttached -= HandlePeerAttached;
            m_transport.PeerDetached -= HandlePeerDetached;
        }

        m_world.HostCellPublished -= HandleHostCellChanged;
        m_world.ReplicaElectricCellChanged -= HandleReplicaElectricCellChanged;
        m_world.ReplicaElectricTopologyChanged -= HandleReplicaElectricTopologyChanged;
        m_presentation.SetCircuitRequestSink(null);
        m_presentation.DetachPresentation();
        // Clears the deterministic seed, and the flags make a later session configure its seed
        // again.
        m_world.SetDeterministicRandomSeed(0, false);
        m_hasConfiguredRandomSeed = false;
        m_randomSeedAuthority = false;
        m_peerStates.Clear();
        m_pendingOperations.Clear();
        m_snapshotAssemblies.Clear();
        m_clientLatestFullSnapshots.Clear();
        m_clientPrevalidatedSnapshots.Clear();
        m_clientFullScopeSnapshotApplied.Clear();
        m_clientFullScopeSnapshotPending = false;
        m_clientFullScopeSnapshotStep = int.MinValue;
        m_clientFullScopeSnapshotMinimumStep = 0;
        m_clientChunkBoundaries.Clear();
        m_clientRequestedScope.Clear();
        m_clientInitializedScope.Clear();
        m_clientCircuitScope.Clear();
        ResetClientSyncMetadata();
        m_deferredOperationResults.Clear();
        m_deferredEvents.Clear();
        m_peers.Clear();
        m_chunks.Clear();
        m_peerSyncScopes.Clear();
        m_activePeerSyncScopeCount = 0;
        m_captureChunkUnion.Clear();
        m_captureChunkSet.Clear();
        m_states.Clear();
        // With the transport and m_attached cleared, Tick returns immediately until the next
        // Attach.
        m_transport = null;
        m_context = null;
        m_attached = false;
        m_clientScopeRequested = false;
        m_clientScopeResponseReceived = false;
        m_clientScopeAcknowledged = false;
        m_clientPendingScopeRequestId = 0;
        m_clientScopeRequestSentMs = 0;
        m_wasCircuitAttached = false;
        m_debugPauseRequested = false;
        m_debugPauseStep = int.MinValue;
        m_debugPauseStates.Clear();
        m_captureStatesByChunk.Clear();
        m_captureErrorsByChunk.Clear();
        m_nextHostCaptureWarningMs = 0;
        m_pendingClock = null;
        m_pendingScopeSnapshot = null;
        m_clientClockInitialized = false;
        // Clearing the static callbacks stops the simulation from calling into this detached
        // instance.
        CircuitSimulationPauseSignal.SetClientStepGate(null);
        CircuitSimulationPauseSignal.SetClientStepCompleted(null);
        CircuitSimulationPauseSignal.SetHostStepBoundary(null);
        m_hostOperationsByStep.Clear();
        m_clientHashCheckpoints.Clear();
        m_clientChunkCommittedEventSequences.Clear();
        m_hostChunkCommittedEventSequences.Clear();
        m_clientRepairRequests.Clear();
        m_clientEventTopologyResyncRequests.Clear();
        m_clientClockPaused = false;
        m_clientClockAccelerated = false;
        m_clientResumePending = false;
        m_hostWasAccelerated = false;
        // Leaves the shared pause signal unpaused so the simulation is not left stopped after
        // teardown.
        CircuitSimulationPauseSignal.Set(false);
        CircuitSimulationPauseSignal.ClearClientClock();
    }

    private void HostSync(long nowMs)
    {
        // Stopwatch ticks cover the whole call, including the probe swapping around HostSyncCore.
        long callStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        m_probeTrigger = "host-sync";
        long started = m_hostProbe.Start();
        // The previous module and engine probes are saved so the host probe is active only for the
        // duration of this call.
        CircuitProbeRecorder? previousProbe = m_activeProbe;
        CircuitProbeRecorder? previousWorldProbe = null;
        m_activeProbe = m_hostProbe;
        if (m_world is CircuitWorldEngine attachable)
        {
            previousWorldProbe = attachable.CurrentCircuitProbe;
            attachable.SetCircuitProbe(m_hostProbe);
        }
        // The finally block restores both probes and updates the timing window even if
        // HostSyncCore throws.
        try
        {
            HostSyncCore(nowMs);
        }
        finally
        {
            RecordProbe("host-sync", started);
            m_activeProbe = previousProbe;
            if (m_world is CircuitWorldEngine restored)
                restored.SetCircuitProbe(previousWorldProbe);
            // Accumulates the call count, total ticks and the largest single call for the current
            // measurement window.
            long elapsed = System.Diagnostics.Stopwatch.GetTimestamp() - callStarted;
            m_hostSyncWindowCalls++;
            m_hostSyncWindowTicks += elapsed;
            if (elapsed > m_hostSyncWindowMaxTicks) m_hostSyncWindowMaxTicks = elapsed;
        }
    }
}
