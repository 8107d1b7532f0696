/*
 * Holds the tuning constants, the host and client bookkeeping, and the diagnostics surface of a
 * multiplayer circuit synchronization module. The constructor takes the world and presentation
 * ports, falls back to engine real time when no clock is given, and gives the client probe to the
 * world when it is a CircuitWorldEngine. Many long counters in the fields are read by StatusLine
 * and by the two telemetry methods. SnapshotTelemetry zeroes the three host sync-window counters
 * after copying them, so they cover only the time since the previous call. The cumulative counters
 * are never reset here. TrySetDebugPause toggles a simulation-wide pause, but only while hosting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Engine;
using LanriZo.Engine;
using LanriZo.Protocol;
using LanriZo.Protocol.Circuit;
using LanriZo.Terrain;

namespace LanriZo.Modules;

public sealed partial class CircuitSyncModule : IMultiplayerModule
{
    /// <summary>
    /// Constants whose names end in Ms are durations in milliseconds. The ten-millisecond step
    /// duration and the twenty-millisecond margin are fixed at compile time.
    /// </summary>
    private const int SyncIntervalMs = 50;
    private const int HashIntervalMs = 200;
    /// <summary>
    /// Also sets the initial capacity of m_snapshotStates and m_deltaAckStates, so those two lists
    /// start with room for 128 entries.
    /// </summary>
    private const int MaximumSnapshotElements = 128;
    private const int MaximumInterestChunks = 512;
    private const int MaximumPendingSnapshots = 512;
    private const int ClientFullScopeSnapshotRefreshMs = 5000;
    private const int MaximumPendingOperations = 256;
    /// <summary>
    /// The product 60 * 1024 evaluates to 61,440.
    /// </summary>
    private const int MaximumCircuitFrameBytes = 60 * 1024;
    private const int SnapshotTimeoutMs = 10000;
    private const int ClientScopeRefreshIntervalMs = 250;
    private const int ClientScopeRequestTimeoutMs = 2000;
    private const int ClientElementRecoveryIntervalMs = 1000;
    private const int ClientElementRecoveryMaxAttempts = 5;
    private const int MaximumCircuitRttMs = 200;
    private const int OperationStepMarginMs = 20;
    private const int CircuitStepDurationMs = 10;

    private readonly ModuleDescriptor m_descriptor;
    private readonly ICircuitWorldPort m_world;
    private readonly ICircuitPresentationPort m_presentation;
    /// <summary>
    /// This is the time source for the module. The constructor substitutes engine real time when
    /// the caller passes no delegate.
    /// </summary>
    private readonly Func<double> m_clock;
    /// <summary>
    /// May be null, because the constructor stores the optional randomSeed argument as given.
    /// </summary>
    private readonly Func<uint> m_randomSeedProvider;
    /// <summary>
    /// May be null. The constructor stores the optional reconcileSnapshot argument without a
    /// fallback, unlike the clock.
    /// </summary>
    private readonly Func<ChunkKey, IList<CircuitElementState>, int, string> m_reconcileSnapshot;
    private readonly List<int> m_peers = new List<int>(8);
    private readonly List<ChunkKey> m_chunks = new List<ChunkKey>(64);
    private readonly List<PeerSyncScope> m_peerSyncScopes = new List<PeerSyncScope>(8);
    private readonly List<ChunkKey> m_captureChunkUnion = new List<ChunkKey>(128);
    private readonly HashSet<ChunkKey> m_captureChunkSet = new HashSet<ChunkKey>();
    private readonly HashSet<ChunkKey> m_hostCircuitChunks = new HashSet<ChunkKey>();
    private readonly List<CircuitElementState> m_states = new List<CircuitElementState>(256);
    /// <summary>
    /// This client-side recorder is handed to a CircuitWorldEngine world at construction.
    /// SnapshotClientTelemetry drains it, and SetCircuitProbe can replace it.
    /// </summary>
    private CircuitProbeRecorder m_probe = new CircuitProbeRecorder();
    /// <summary>
    /// This is the host-side recorder drained by SnapshotTelemetry. SetHostCircuitProbe can replace
    /// it.
    /// </summary>
    private CircuitProbeRecorder m_hostProbe = new CircuitProbeRecorder();
    /// <summary>
    /// Stays null from construction until SetCircuitProbe runs, which points it at the same
    /// recorder as m_probe.
    /// </summary>
    private CircuitProbeRecorder m_activeProbe;
    private readonly Dictionary<ChunkKey, List<CircuitElementState>> m_captureStatesByChunk = new Dictionary<ChunkKey, List<CircuitElementState>>();
    private readonly Dictionary<ChunkKey, string> m_captureErrorsByChunk = new Dictionary<ChunkKey, string>();
    private readonly Dictionary<ChunkKey, uint> m_hostCheckpointHashes = new Dictionary<ChunkKey, uint>();
    private readonly Dictionary<Int32, PeerState> m_peerStates = new Dictionary<Int32, PeerState>();
    private readonly Dictionary<ulong, CircuitOperationResult> m_pendingOperations = new Dictionary<ulong, CircuitOperationResult>();
    private readonly Dictionary<ulong, SnapshotAssembly> m_snapshotAssemblies = new Dictionary<ulong, SnapshotAssembly>();
    private readonly Dictionary<ChunkKey, SnapshotVersion> m_clientLatestFullSnapshots = new Dictionary<ChunkKey, SnapshotVersion>();
    private readonly HashSet<ChunkKey> m_clientFullScopeSnapshotApplied = new HashSet<ChunkKey>();
    private readonly HashSet<ulong> m_clientPrevalidatedSnapshots = new HashSet<ulong>();
    private readonly List<CircuitElementState> m_snapshotStates = new List<CircuitElementState>(MaximumSnapshotElements);
    private readonly List<CircuitElementState> m_deltaAckStates = new List<CircuitElementState>(MaximumSnapshotElements);
    private readonly SortedDictionary<int, List<PendingHostOperation>> m_hostOperationsByStep = new SortedDictionary<int, List<PendingHostOperation>>();
    private readonly List<PendingHostOperation> m_committedOperationsWaitingTerrain = new List<PendingHostOperation>();
    private readonly SortedDictionary<int, CircuitHashCheckpoint> m_clientHashCheckpoints = new SortedDictionary<int, CircuitHashCheckpoint>();
    private readonly List<ChunkKey> m_checkpointChunks = new List<ChunkKey>(64);
    private readonly Dictionary<ChunkKey, CircuitChunkHash> m_checkpointExpected = new Dictionary<ChunkKey, CircuitChunkHash>();
    private readonly Dictionary<ChunkKey, uint> m_clientChunkCommittedEventSequences = new Dictionary<ChunkKey, uint>();
    private readonly Dictionary<ChunkKey, uint> m_hostChunkCommittedEventSequences = new Dictionary<ChunkKey, uint>();
    private readonly Dictionary<ChunkKey, List<CircuitEvent>> m_lateCommittedOperations = new Dictionary<ChunkKey, List<CircuitEvent>>();
    private readonly HashSet<ChunkKey> m_clientRepairRequests = new HashSet<ChunkKey>();
    private readonly HashSet<ChunkKey> m_clientEventTopologyResyncRequests = new HashSet<ChunkKey>();
    private readonly Dictionary<ChunkKey, AppliedBoundary> m_clientChunkBoundaries = new Dictionary<ChunkKey, AppliedBoundary>();
    private readonly HashSet<ChunkKey> m_clientRequestedScope = new HashSet<ChunkKey>();
    private readonly HashSet<ChunkKey> m_clientInitializedScope = new HashSet<ChunkKey>();
    private readonly HashSet<ChunkKey> m_clientCircuitScope = new HashSet<ChunkKey>();
    private readonly HashSet<ChunkKey> m_clientDesiredCircuitScope = new HashSet<ChunkKey>();
    private readonly Dictionary<ChunkKey, long> m_hostTopologyGenerations = new Dictionary<ChunkKey, long>();
    private readonly Dictionary<ChunkKey, long> m_clientTopologyGenerations = new Dictionary<ChunkKey, long>();
    private readonly Dictionary<ChunkKey, long> m_hostTopologyTerrainSequences = new Dictionary<ChunkKey, long>();
    private readonly Dictionary<ChunkKey, long> m_clientTopologyTerrainSequences = new Dictionary<ChunkKey, long>();
    private readonly Dictionary<ChunkKey, Dictionary<string, int>> m_hostCircuitCellValues = new Dictionary<ChunkKey, Dictionary<string, int>>();
    private readonly Dictionary<ChunkKey, Dictionary<string, int>> m_clientCircuitCellValues = new Dictionary<ChunkKey, Dictionary<string, int>>();
    private readonly HashSet<ChunkKey> m_hostTopologyChangedChunks = new HashSet<ChunkKey>();
    private readonly HashSet<ChunkKey> m_clientScopeMembershipDirtyChunks = new HashSet<ChunkKey>();
    private readonly HashSet<ChunkKey> m_clientTopologyDirtyChunks = new HashSet<ChunkKey>();
    private readonly HashSet<ChunkKey> m_clientTopologyAwaitingSnapshot = new HashSet<ChunkKey>();
    private readonly List<CircuitOperationResult> m_deferredOperationResults = new List<CircuitOperationResult>();
    private readonly List<CircuitEvent> m_deferredEvents = new List<CircuitEvent>();
    private readonly Dictionary<ChunkKey, ElementRecoveryState> m_clientElementRecovery = new Dictionary<ChunkKey, ElementRecoveryState>();
    /// <summary>
    /// Starts at "none" so the diagnostics text has a readable value before any warning is
    /// recorded.
    /// </summary>
    private string m_lastWarnedElementNotReady = "none";
    private IModuleContext m_context;
    private ICircuitTransportPort m_transport;
    private ICircuitUseAuthorityPort m_useAuthority;
    private ICircuitInteractionHostPort m_interactionHost;
    private bool m_attached;
    private string m_notReadyReason;
    private bool m_clientScopeRequested;
    private bool m_clientScopeAcknowledged;
    private bool m_clientScopeResponseReceived;
    private ulong m_clientPendingScopeRequestId;
    private bool m_wasCircuitAttached;
    private uint m_epoch;
    private uint m_nextOperationSequence;
    private uint m_nextCommittedEventSequence;
    private ulong m_nextSnapshotId;
    private long m_nextSyncMs;
    private long m_nextHostHashMs;
    private long m_nextClientScopeRefreshMs;
    private long m_clientScopeRequestSentMs;
    /// <summary>
    /// int.MinValue acts as a "no step recorded" sentinel rather than a real step number.
    /// </summary>
    private int m_clientFullScopeSnapshotStep = int.MinValue;
    private bool m_clientStaleScopeReuseActive;
    private long m_clientStaleScopeReuseCount;
    private string m_sessionId;
    private int m_lastCircuitStep;
    private int m_lastScheduledOperationStep;
    private int m_clientLastCommittedEventSequence;
    private int m_timelineGeneration;
    /// <summary>
    /// Reset to the int.MinValue sentinel whenever TrySetDebugPause actually changes the pause
    /// state.
    /// </summary>
    private int m_debugPauseStep = int.MinValue;
    /// <summary>
    /// Cleared together with m_debugPauseStep on every real pause toggle, so states captured for
    /// one pause never carry into the next.
    /// </summary>
    private readonly Dictionary<ChunkKey, List<CircuitElementState>> m_debugPauseStates = new Dictionary<ChunkKey, List<CircuitElementState>>();
    private bool m_hasConfiguredRandomSeed;
    private bool m_randomSeedAuthority;
    private bool m_clientClockInitialized;
    private bool m_clientClockPaused;
    private bool m_clientClockAccelerated;
    private bool m_clientResumePending;
    private bool m_clientFullScopeSnapshotPending;
    private int m_clientFullScopeSnapshotMinimumStep;
    private long m_nextClientFullScopeCheckMs;
    private bool m_hostWasAccelerated;
    private bool m_hostCircuitIndexInitialized;
    private uint m_configuredRandomSeed;
    private CircuitClock m_pendingClock;
    private CircuitScopeSnapshot m_pendingScopeSnapshot;
    private string m_probeTrigger = "none";
    /// <summary>
    /// Starts as "not-client" and is printed as clientBlock in StatusLine.
    /// </summary>
    private string m_clientSimulationBlockReason = "not-client";
    private bool m_debugPauseRequested;
    /// <summary>
    /// The host counters declared here and below are cumulative and are never zeroed by the
    /// telemetry methods. They are only cast to ulong into the samples.
    /// </summary>
    private long m_hostSyncRounds, m_hostAttachedPeers, m_hostScopeChunks, m_hostSevenSegmentStates;
    private long m_hostSnapshotChunksSent, m_hostSnapshotElementsSent, m_hostSnapshotPartsSent, m_hostDeltaStatesSent, m_hostSendFailures;
    private string m_lastTopologyMismatch = "none", m_lastCheckpointMismatch = "none", m_lastElementNotReady = "none";
    private string m_lastHostTopologyBump = "none";
    private string m_lastClientTopologyBump = "none";
    private long m_clientScopeRequests, m_clientScopeChunks, m_clientSnapshotPartsReceived, m_clientSnapshotsApplied, m_clientStatesApplied, m_clientApplyFailures, m_clientWatermarkExpired;
    /// <summary>
    /// These are the only counters SnapshotTelemetry resets. Ticks are Stopwatch ticks and are
    /// converted to milliseconds when sampled.
    /// </summary>
    private long m_hostSyncWindowCalls, m_hostSyncWindowTicks, m_hostSyncWindowMaxTicks;
    private long m_hostHashMismatchesObserved;
    private long m_hostHashRepairChunksQueued;
    private long m_hostRepairAckHashMismatches;
    private long m_hostRepairAckChunksQueued;
    private long m_hostSnapshotRequestChunks;
    private long m_hostNeedsFullSnapshotChunksQueued;
    private long m_hostSnapshotsInitialScope;
    private long m_hostSnapshotsHashRepair;
    private long m_hostSnapshotsRepairAckRepair;
    private long m_hostSnapshotsClientRequest;
    private long m_hostSnapshotsNeedsFullRecovery;
    private long m_hostSnapshotsPauseBarrier;
    private long m_hostSnapshotsTopologyChange;
    private long m_hostSnapshotsSendFailureRecovery;
    private long m_hostSnapshotSendFailures;
    private long m_hostBatchCaptureFailures;
    private long m_hostBatchCaptureChunksFailed;
    private long m_hostRequestedSnapshotCaptureFailures;
    private long m_clientCheckpointMismatches;
    private long m_clientCheckpointCapturesFailed;
    private long m_clientCheckpointsProcessed;
    private long m_clientCheckpointChunksChecked;
    private long m_hostHashCheckpointsSent;
    private long m_hostHashChunksSent;
    private long m_hostRepairAckStepMismatches;
    private long m_clientSnapshotTimeouts;
    private long m_clientTopologyGenerationAlignments;
    private long m_clientStaleDeltasDiscarded;
    private long m_nextClientFullScopeSnapshotRequestMs;
    private long m_nextHostCaptureWarningMs;
    private int m_activePeerSyncScopeCount;
    private int m_probeScopeChunks, m_probeDirtyChunks, m_probePendingSnapshots, m_probePendingStates, m_probeHashChunks;
    private long m_clientElementRecoveryCount, m_clientElementRecoveryExhausted;
    private long m_hostTopologyBumps, m_hostUnknownTopologyBumps, m_clientTopologyBumps, m_clientUnknownTopologyBumps;
    /// <summary>
    /// Builds a one-line diagnostic without changing any state. The role is "host" when the
    /// transport is hosting, "client" when it is a client, and "idle" when there is no transport or
    /// it is neither. This works because ?? binds tighter than ?:. Paired values such as
    /// hashCheckpoints print as sent/chunks. The world's own diagnostics are appended last, and
    /// m_world cannot be null because the constructor rejects it.
    /// </summary>
    public string StatusLine()
        => "circuit-sync: role=" + (m_transport?.IsHosting ?? false ? "host" : m_transport?.IsClient ?? false ? "client" : "idle") +
            " epoch=" + m_epoch +
            " step=" + m_lastCircuitStep +
            " host(rounds=" + m_hostSyncRounds +
            " attached=" + m_hostAttachedPeers +
            " scopeChunks=" + m_hostScopeChunks +
            " sevenSegments=" + m_hostSevenSegmentStates +
            " hashCheckpoints=" + m_hostHashCheckpointsSent + "/" + m_hostHashChunksSent +
            " snapshots=" + m_hostSnapshotChunksSent + "/" + m_hostSnapshotElementsSent + "/" + m_hostSnapshotPartsSent +
            " deltaStates=" + m_hostDeltaStatesSent +
            " sendFail=" + m_hostSendFailures +
            ") client(scopeRequests=" + m_clientScopeRequests + "/" + m_clientScopeChunks +
            " parts=" + m_clientSnapshotPartsReceived +
            " applied=" + m_clientSnapshotsApplied + "/" + m_clientStatesApplied +
            " applyFail=" + m_clientApplyFailures +
            " checkpoints=" + m_clientCheckpointsProcessed + "/" + m_clientCheckpointChunksChecked +
            " mismatches=" + m_clientCheckpointMismatches +
            " repairAckStepSkips=" + m_hostRepairAckStepMismatches +
            " watermarkExpired=" + m_clientWatermarkExpired +
            " topologyAlign=" + m_clientTopologyGenerationAlignments +
            " staleDeltas=" + m_clientStaleDeltasDiscarded +
            " pendingSnapshots=" + DescribePendingSnapshotDiagnostics() +
            " circuitStep=" + CircuitSimulationPauseSignal.ClientHostStep +
            " localStep=" + DescribeLocalCircuitStep() +
            " circuitSim=" + CircuitSimulationPauseSignal.ClientSimulationEnabled +
            " staleScopeReuse=" + m_clientStaleScopeReuseCount + (m_clientStaleScopeReuseActive ? "(active)" : "") +
            " clientBlock=" + m_clientSimulationBlockReason +
            " lastTopologyMismatch=" + m_lastTopologyMismatch +
            " topologyBumps=host(" + m_hostTopologyBumps + "/" + m_hostUnknownTopologyBumps + "Unknown)" +
            " client(" + m_clientTopologyBumps + "/" + m_clientUnknownTopologyBumps + "Unknown)" +
            " lastHostTopologyBump=" + m_lastHostTopologyBump +
            " lastClientTopologyBump=" + m_lastClientTopologyBump +
            " lastCheckpointMismatch=" + m_lastCheckpointMismatch +
            " lastElementNotReady=" + m_lastElementNotReady +
            " elementRecovery=" + m_clientElementRecoveryCount +
            " elementRecoveryExhausted=" + m_clientElementRecoveryExhausted +
            " accelerated=" + CircuitSimulationPauseSignal.ClientAccelerated + ")" +
            " debugPaused=" + m_debugPauseRequested + " " + m_world.DescribeDiagnostics();
    /// <summary>
    /// The world and presentation ports are mandatory. The clock, snapshot reconciler and random
    /// seed delegates are optional. No transport is attached here, so IsHosting stays false and
    /// TrySetDebugPause fails until a transport is present.
    /// </summary>
    public CircuitSyncModule(
        ICircuitWorldPort world,
        ICircuitPresentationPort presentation,
        Func<double> clock = null,
        Func<ChunkKey, System.Collections.Generic.IList<CircuitElementState>, int, string> reconcileSnapshot = null,
        Func<uint> randomSeed = null)
    {
        // A null world throws immediately, which lets StatusLine and SetCircuitProbe dereference
        // m_world without checks.
        m_world = world ?? throw new ArgumentNullException(nameof(world));
        m_presentation = presentation ?? throw new ArgumentNullException(nameof(presentation));
        // When no clock delegate is supplied, the clock reads global::Engine.Time.RealTime on
        // every call rather than capturing a single value.
        m_clock = clock ?? (() => global::Engine.Time.RealTime);
        m_reconcileSnapshot = reconcileSnapshot;
        m_randomSeedProvider = randomSeed;
        // Only a CircuitWorldEngine world receives the client probe. Any other ICircuitWorldPort
        // implementation never gets a recorder from this constructor.
        if (world is CircuitWorldEngine engineWorld)
        {
            engineWorld.SetCircuitProbe(m_probe);
        }

        // The descriptor declares that the module needs a "transport" capability, offers
        // "circuit.sync", and can be plugged in or out while running.
        m_descriptor = new ModuleDescriptor("circuit-sync", "Circuit synchronization")
        {
            RequiresCapabilities = new[] { "transport" },
            ProvidesCapabilities = new[] { "circuit.sync" },
            HotPluggable = true
        };
    }
    /// <summary>
    /// Builds the host telemetry sample. The three sync-window values are copied into locals first
    /// and then zeroed, so the sample carries the pre-reset totals and the next call starts a fresh
    /// window. All other host and client counters are reported as running totals. Some client-hash
    /// fields are fixed at zero in this sample.
    /// </summary>
    public LanriZo.Protocol.Telemetry.CircuitSyncSample SnapshotTelemetry()
    {
        // Copying before zeroing matters. Reading the fields after the three assignments below
        // would report zero for every window.
        long calls = m_hostSyncWindowCalls;
        long ticks = m_hostSyncWindowTicks;
        long maxTicks = m_hostSyncWindowMaxTicks;
        m_hostSyncWindowCalls = 0;
        m_hostSyncWindowTicks = 0;
        m_hostSyncWindowMaxTicks = 0;
        var sample = new LanriZo.Protocol.Telemetry.CircuitSyncSample
        {
            Rounds = (ulong)m_hostSyncRounds,
            AttachedPeers = (ulong)m_hostAttachedPeers,
            ScopeChunks = (ulong)m_hostScopeChunks,
            SevenSegmentStates = (ulong)m_hostSevenSegmentStates,
            SnapshotChunks = (ulong)m_hostSnapshotChunksSent,
            SnapshotElements = (ulong)m_hostSnapshotElementsSent,
            SnapshotParts = (ulong)m_hostSnapshotPartsSent,
            DeltaStates = (ulong)m_hostDeltaStatesSent,
            SendFailures = (ulong)m_hostSendFailures,
            ClientScopeRequests = (ulong)m_clientScopeRequests,
            ClientScopeChunks = (ulong)m_clientScopeChunks,
            ClientSnapshotParts = (ulong)m_clientSnapshotPartsReceived,
            ClientSnapshotsApplied = (ulong)m_clientSnapshotsApplied,
            ClientStatesApplied = (ulong)m_clientStatesApplied,
            ClientApplyFailures = (ulong)m_clientApplyFailures,
            ClientHashReports = 0,
            ClientHashChunks = 0,
            ClientWatermarkExpired = (ulong)m_clientWatermarkExpired,
            ClientSimulationEnabled = CircuitSimulationPauseSignal.ClientSimulationEnabled,
            HostSyncWindowCalls = (ulong)calls,
            HostSyncWindowMs = (float)(ticks * 1000.0 / Stopwatch.Frequency),
            HostSyncWindowMaxMs = (float)(maxTicks * 1000.0 / Stopwatch.Frequency),
            HashMismatchesObserved = (ulong)m_hostHashMismatchesObserved,
            HashRepairChunksQueued = (ulong)m_hostHashRepairChunksQueued,
            RepairAckHashMismatches = (ulong)m_hostRepairAckHashMismatches,
            RepairAckChunksQueued = (ulong)m_hostRepairAckChunksQueued,
            SnapshotRequestChunks = (ulong)m_hostSnapshotRequestChunks,
            NeedsFullSnapshotChunksQueued = (ulong)m_hostNeedsFullSnapshotChunksQueued,
            SnapshotsInitialScope = (ulong)m_hostSnapshotsInitialScope,
            SnapshotsHashRepair = (ulong)m_hostSnapshotsHashRepair,
            SnapshotsRepairAckRepair = (ulong)m_hostSnapshotsRepairAckRepair,
            SnapshotsClientRequest = (ulong)m_hostSnapshotsClientRequest,
            SnapshotsNeedsFullRecovery = (ulong)m_hostSnapshotsNeedsFullRecovery,
            SnapshotsPauseBarrier = (ulong)m_hostSnapshotsPauseBarrier,
            SnapshotsTopologyChange = (ulong)m_hostSnapshotsTopologyChange,
            SnapshotsSendFailureRecovery = (ulong)m_hostSnapshotsSendFailureRecovery,
            SnapshotSendFailures = (ulong)m_hostSnapshotSendFailures,
            HostBatchCaptureFailures = (ulong)m_hostBatchCaptureFailures,
            HostBatchCaptureChunksFailed = (ulong)m_hostBatchCaptureChunksFailed,
            RequestedSnapshotCaptureFailures = (ulong)m_hostRequestedSnapshotCaptureFailures
        };
        // Appends the host recorder's per-stage window into sample.Stages, after all counter
        // fields are filled, and then returns the sample.
        m_hostProbe.AppendWindowAndReset(sample.Stages);
        return sample;
    }
    /// <summary>
    /// Builds the client telemetry sample from cumulative client counters and the current pause
    /// signal. Unlike SnapshotTelemetry, it zeroes no fields of this class.
    /// </summary>
    public LanriZo.Protocol.Telemetry.ClientCircuitSample SnapshotClientTelemetry()
    {
        var sample = new LanriZo.Protocol.Telemetry.ClientCircuitSample
        {
            HashCaptureFailures = 0,
            HashCaptureChunksSkipped = 0,
            HashReportsSent = 0,
            HashChunksSent = 0,
            ScopeRequestsSent = (ulong)m_clientScopeRequests,
            ScopeRequestChunksSent = (ulong)m_clientScopeChunks,
            SnapshotPartsReceived = (ulong)m_clientSnapshotPartsReceived,
            SnapshotsApplied = (ulong)m_clientSnapshotsApplied,
            StatesApplied = (ulong)m_clientStatesApplied,
            ApplyFailures = (ulong)m_clientApplyFailures,
            WatermarkExpired = (ulong)m_clientWatermarkExpired,
            SnapshotTimeouts = (ulong)m_clientSnapshotTimeouts,
            StaleScopeReuse = (ulong)m_clientStaleScopeReuseCount,
            SimulationEnabled = CircuitSimulationPauseSignal.ClientSimulationEnabled,
            FullScopeSnapshotPending = m_clientFullScopeSnapshotPending
        };
        // Drains the recorder currently held in m_probe. After SetCircuitProbe this is the
        // replacement recorder, not the one created at construction.
        m_probe.AppendWindowAndReset(sample.Stages);
        return sample;
    }

    /// <summary>
    /// Reflects only the flag set by TrySetDebugPause. It does not query
    /// CircuitSimulationPauseSignal.
    /// </summary>
    public bool DebugPauseRequested => m_debugPauseRequested;
    /// <summary>
    /// Returns false rather than throwing when no transport has been attached yet.
    /// </summary>
    public bool IsHosting => m_transport?.IsHosting ?? false;

    /// <summary>
    /// Returns false with an error message unless a transport is attached and hosting. Asking for
    /// the state already in effect returns true without touching anything. A real toggle clears the
    /// recorded pause step and the captured states before publishing the new state through
    /// CircuitSimulationPauseSignal.Set.
    /// </summary>
    public bool TrySetDebugPause(bool paused, out string error)
    {
        error = null;
        // The null check comes first, so a module with no transport reports the same error as a
        // client.
        if (m_transport == null || !m_transport.IsHosting)
        {
            error = "Circuit debug pause is only available on an active host.";
            return false;
        }
        // This early return keeps a repeated request from wiping m_debugPauseStates or
        // re-signalling the simulation.
        if (m_debugPauseRequested == paused)
        {
            return true;
        }
        m_debugPauseRequested = paused;
        m_debugPauseStep = int.MinValue;
        m_debugPauseStates.Clear();
        // The signal is sent last, so the sentinel step and empty state map are already in place
        // when the new pause state takes effect.
        CircuitSimulationPauseSignal.Set(paused);
        return true;
    }

    public ModuleDescriptor Descriptor => m_descriptor;

    /// <summary>
    /// Replaces the client probe recorder and makes it active. A null argument throws before any
    /// field changes. When the world is a CircuitWorldEngine, the new recorder is also pushed to
    /// it, so the world and SnapshotClientTelemetry keep writing and draining the same recorder.
    /// </summary>
    public void SetCircuitProbe(CircuitProbeRecorder probe)
    {
        m_probe = probe ?? throw new ArgumentNullException(nameof(probe));
        m_activeProbe = m_probe;
        if (m_world is CircuitWorldEngine engineWorld)
        {
            engineWorld.SetCircuitProbe(m_probe);
        }
    }

    /// <summary>
    /// Replaces the recorder drained by SnapshotTelemetry. Null throws and leaves the previous
    /// recorder in place. Unlike SetCircuitProbe, it does not notify the world or change
    /// m_activeProbe.
    /// </summary>
    public void SetHostCircuitProbe(CircuitProbeRecorder probe)
        => m_hostProbe = probe ?? throw new ArgumentNullException(nameof(probe));
}
