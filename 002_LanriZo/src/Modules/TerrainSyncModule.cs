/*
 * Holds one terrain-sync session, acting as host when a server exists and as client otherwise, and
 * puts a single MessageChannel in front of the transport. The constructor builds the ports and the
 * channel with SendFromMessageLayer as its send callback, then registers handlers for interest,
 * position, telemetry, diagnostic and map-request messages. Outgoing payloads are routed by type:
 * terrain-class messages use the terrain connection and all others use the general connection.
 * Runtime telemetry is sampled each tick; the host keeps its own sample, and a client sends its
 * sample to the host. Per-client records gather whatever telemetry and diagnostic reports the host
 * accepts.
 */
using Engine;
using GameEntitySystem;
using Google.Protobuf;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using LanriZo.Protocol.Position;
using LanriZo.Protocol.Telemetry;
using LanriZo.Terrain;
using TerrainSyncMessages = LanriZo.Protocol.MessageType;

namespace LanriZo.Modules;

/// <summary>
/// Module ② Terrain sync. Owns sessions and the protocol wiring; the Survivalcraft-specific
/// translation lives in TerrainBridge, which ships inside this same module.
/// </summary>
public sealed partial class TerrainSyncModule : IMultiplayerModule, IChunkReverifyPort, IPeerBroadcastPort, IWindowBroadcastPort, IKnownRecordHashPort
{
    private const float PositionPulseDuration = 0.03125f;
    private const int MaxPositionPulsesPerFrame = 4;

    private readonly ModuleDescriptor m_descriptor;
    private readonly SyncConfig m_config;
    private readonly TerrainSyncOptions m_options;
    /// <summary>
    /// Created with the module and exposed unchanged through Bridge, so callers always get this
    /// same instance.
    /// </summary>
    private readonly TerrainBridge m_bridge = new();
    // The canonical payload layer — all message helpers dispatch through here.
    private readonly MessageChannel m_messages;
    /// <summary>
    /// One Port object backs three public ports: TransportPort, WorldSessionPort and
    /// ProfileHandshakePort.
    /// </summary>
    private readonly Port m_port;
    private readonly CircuitTransportPortImpl m_circuitPort;
    private readonly ControlPortImpl m_control;
    private readonly LocalPlayerProfileStore? m_profileStore;
    private IHelloProfileGate? m_helloProfileGate;
    private IJoinApprovalDecider? m_joinApproval;
    /// <summary>
    /// Client ids with a world download in progress. Only positive ids ever enter, because
    /// SetClientDownloading returns early for anything else.
    /// </summary>
    private readonly HashSet<int> m_clientsDownloadingWorld = new();

    // Non-terrain channels are conditioned while any client is downloading.
    private readonly BandwidthPortImpl m_bandwidthPort;
    private long m_pausedBroadcastDrops; // diagnostic (whole session), not per-tick
    private RuntimeSample? m_hostRuntimeSample;
    // The adapter supplies a live async-sampler snapshot.
    private Func<List<ModuleTickSample>>? m_moduleTickMetricsProvider;
    private Func<CircuitSyncSample>? m_circuitTelemetryProvider;
    private Func<ClientCircuitSample>? m_clientCircuitTelemetryProvider;
    private readonly RuntimeTelemetrySampler m_runtimeTelemetry = new();
    /// <summary>
    /// Per-client telemetry keyed by client id. The runtime-telemetry handler and the
    /// diagnostic-report handler both create the record on first use, so both fill the same entry.
    /// </summary>
    private readonly Dictionary<int, PeerRuntimeRecord> m_peerRuntimeSamples = new();
    private long m_liveTelemetrySampleId;
    private long m_nextTerrainDiagnosticRequestMs;
    private long m_terrainDiagnosticRequestId;
    private long m_terrainDiagnosticWindowUntilMs;
    /// <summary>
    /// Incoming terrain diagnostic reports must carry exactly this request id. While it is 0, every
    /// report is dropped, because a report with id 0 is rejected anyway.
    /// </summary>
    private long m_terrainDiagnosticWindowRequestId;

    private readonly HashSet<int> m_circuitPeerIds = new();
    private readonly HashSet<ChunkKey> m_footprintVerifiedResidency = new();
    private IModuleContext? m_context;
    /// <summary>
    /// A non-null server makes this module the host. SendFromMessageLayer checks this field before
    /// any client field.
    /// </summary>
    private TcpTerrainServer? m_server;
    private TcpTerrainClient? m_client;
    private TcpTerrainClient? m_circuitClient;
    /// <summary>
    /// Carries terrain-class messages on the client side. Sends on it are tried only while
    /// IsTerrainAttached is true.
    /// </summary>
    private TcpTerrainClient? m_terrainClient;
    private Action<int, ReceivedFrame>? m_circuitFrameArrived;
    private Action<int>? m_circuitPeerAttached;
    private Action<int, string>? m_circuitPeerDetached;
    private long m_nextCircuitConnectMs;
    private bool m_circuitTicketRequested;
    private long m_circuitTicketRequestSentMs;
    private long m_nextTerrainConnectMs;
    private TerrainSyncHost? m_host;
    private TerrainSyncClient? m_clientSync;

    private double m_lastInterestSeconds;
    private long m_nextReconnectMs;
    private int m_reconnectAttempts;
    private bool m_attached;
    private Action<ReceivedFrame>? m_frameArrived;
    private Action<int, string, string, bool>? m_clientJoined;
    private Action<int, string>? m_clientLeft;
    private SuSubsystemTerrain? m_shell;
    private Project? m_shellProject;
    private bool m_shellMissingLogged;

    private string? m_clientWorldDirectory;
    private bool m_clientDropRequested;
    private string? m_clientDropReason;

    public ModuleDescriptor Descriptor => m_descriptor;

    /// <summary>Terrain bridge owned by this module.</summary>
    public TerrainBridge Bridge => m_bridge;

    public LanriZo.Net.ITransportPort TransportPort => m_port;
    public ICircuitTransportPort CircuitTransportPort => m_circuitPort;
    public IWorldSessionPort WorldSessionPort => m_port;
    public ITransportControlPort ControlPort => m_control;
    public IPlayerProfileHandshakePort ProfileHandshakePort => m_port;
    public IWorldTransferBandwidthPort WorldTransferBandwidthPort => m_bandwidthPort;

    /// <summary>Join latency diagnostics: per-client change sequence.</summary>
    private long m_clientChangeSequence;

    /// <summary>Gate short-blocking NON-terrain sends on any live download.</summary>
    private void SetClientDownloading(int clientId, bool downloading)
    {
        // Ids of zero or below are ignored. A client addresses the host as 0, so 0 never counts as
        // a downloading client.
        if (clientId <= 0)
            return;
        // HashSet Add and Remove report whether the set actually changed. Repeating the same state
        // is therefore a no-op and logs nothing a second time.
        bool changed = downloading ? m_clientsDownloadingWorld.Add(clientId) : m_clientsDownloadingWorld.Remove(clientId);
        if (!changed)
            return;
        if (downloading)
            Log($"带宽保护：clientId={clientId} 正在下载世界 → 暂停非地形实时广播（World* 仍照常）");
        else
            Log($"带宽保护：clientId={clientId} 世界下载结束 → 恢复非地形实时广播（累计暂挂 {m_pausedBroadcastDrops} 条）");
    }

    private bool IsClientDownloading(int clientId)
        => clientId > 0 && m_clientsDownloadingWorld.Contains(clientId);

    /// <summary>
    /// World transfer messages are the only types exempt from the download pause. Without this
    /// exemption, pausing non-terrain traffic would also stall the download itself.
    /// </summary>
    private static bool AllowedDuringWorldDownload(MessageType type)
        => type is MessageType.WorldBegin or MessageType.WorldChunk or MessageType.WorldEnd or MessageType.WorldMissing;

    /// <summary>The host's profile gate decides whether a Hello's proven
    /// identity is genuine. Propagated to an existing host immediately.</summary>
    public void SetHelloProfileGate(IHelloProfileGate gate)
    {
        // The gate is stored even when no host exists yet. It is also pushed to a running host at
        // once.
        m_helloProfileGate = gate;
        if (m_host != null)
            m_host.ProfileGate = gate;
    }

    /// <summary>Host approval policy for joins; propagated to a running host.</summary>
    public void SetJoinApproval(IJoinApprovalDecider? decider)
    {
        // Null is accepted here and passed on to a running host the same way.
        m_joinApproval = decider;
        if (m_host != null)
            m_host.JoinApproval = decider;
    }

    /// <summary>Client-side refusal message (connection-thread; GameApp marshals).</summary>
    public event Action<string>? JoinRejected;

    /// <summary>Host side: a PendingApproval entry was aborted.</summary>
    public event Action<int>? PendingApprovalAborted;

    /// <summary>Client side: the connection for a pending join was lost.</summary>
    public event Action<string>? ClientJoinConnectionAborted;

    /// <summary>Profile persistence (identity + stats + roster).</summary>
    public LocalPlayerProfileStore? ProfileStore => m_profileStore;

    /// <summary>The canonical registry of the transport's internal layer (MessageChannel).</summary>
    public MessageRegistry MessageRegistry => m_messages.Registry;

    /// <summary>Canonical send port for plugin/adapter consumers.</summary>
    public IMessageSender MessageSender => m_messages.Sender;

    /// <summary>Canonical registration port for feature adapters.</summary>
    public IMessageRegistryPort MessagePort => m_messages;

    /// <summary>Adapter provider for live async module timing.</summary>
    public void SetModuleTickMetricsProvider(Func<List<ModuleTickSample>>? provider)
        => m_moduleTickMetricsProvider = provider;

    public void SetCircuitTelemetryProvider(Func<CircuitSyncSample>? provider)
        => m_circuitTelemetryProvider = provider;

    /// <summary>A/6.10.2: client-side circuit metrics attached to
    /// <see cref="ClientRuntimeTelemetry.Circuit"/>.</summary>
    public void SetClientCircuitTelemetryProvider(Func<ClientCircuitSample>? provider)
        => m_clientCircuitTelemetryProvider = provider;

    private void RegisterModuleMessages()
    {
        // Every registration below uses ModuleMessageOwner as its owner string.
        var mine = m_messages.Registry;
        // Player positions flow through the position channel.
        mine.Register(MessageType.InterestUpdate, InterestUpdate.Parser, new DelegateMessageHandler<InterestUpdate>(OnInterestMessage), ModuleMessageOwner);
        mine.Register(MessageType.PlayerPosition, PlayerPositions.Parser, new DelegateMessageHandler<PlayerPositions>(OnPlayerPosition), ModuleMessageOwner);
        mine.Register(MessageType.PlayerPositions, PlayerPositions.Parser, new DelegateMessageHandler<PlayerPositions>(OnPlayerPositions), ModuleMessageOwner);
        mine.Register(MessageType.ClientRuntimeTelemetry, ClientRuntimeTelemetry.Parser, new DelegateMessageHandler<ClientRuntimeTelemetry>(OnClientRuntimeTelemetry), ModuleMessageOwner);
        mine.Register(MessageType.TerrainDiagnosticReport, TerrainDiagnosticReport.Parser, new DelegateMessageHandler<TerrainDiagnosticReport>(OnTerrainDiagnosticReport), ModuleMessageOwner);
        // MapRequest is registered raw, so its handler receives the undecoded payload rather than
        // a parsed message.
        mine.RegisterRaw(TerrainSyncMessages.MapRequest, OnMapRequest, ModuleMessageOwner);
        // Channel problems go to the rate-limited logger below instead of being logged each time
        // they occur.
        m_messages.Problem += HandleMessageProblem;
    }

    /// <summary>Shared ownership string for the message types this module registers.</summary>
    private const string ModuleMessageOwner = "terrain-sync-module";

    private void HandleMessageProblem(string message)
    {
        // Time.RealTime is in seconds and is converted to milliseconds for the 5000 ms window.
        long now = (long)(Time.RealTime * 1000.0);
        // Only the first 80 characters form the key. Two messages that match up to character 80
        // and differ after it therefore share one rate limit.
        string key = message.Length > 80 ? message[..80] : message;
        // A repeat within 5000 ms of the last logged copy is dropped. For example, if a message
        // was logged at 10000 ms, a repeat at 14999 is skipped and one at 15000 is logged and
        // becomes the new reference time.
        if (m_lastMessageProblemMs.TryGetValue(key, out long last) && now - last < 5000)
            return;
        m_lastMessageProblemMs[key] = now;
        Log("警告：" + message);
    }

    private readonly Dictionary<string, long> m_lastMessageProblemMs =
        new Dictionary<string, long>(StringComparer.Ordinal);

    /// <summary>Canonical payload send; routes terrain vs non-terrain
    /// through the transport. Returns false if the peer cannot accept the message.</summary>
    private bool SendFromMessageLayer(int clientId, MessageType type, byte[] payload)
    {
        // The message type alone picks the connection; the payload is not inspected.
        if (IsTerrainMessage(type))
        {
            // The host refuses terrain sends to a client that IsClientSendable rejects, before
            // ever touching the server.
            if (m_server != null)
                return IsClientSendable(clientId) && m_server.TrySendTerrain(clientId, type, payload);
            // The client branch ignores clientId. It succeeds only if the terrain connection is
            // attached and accepts the send.
            return m_terrainClient is { IsTerrainAttached: true } terrainClient && terrainClient.TrySendTerrain(type, payload);
        }
        // For non-terrain types, the host needs a positive client id. A client can only send to id
        // 0, the host, and only while its connection is alive.
        return m_server != null
            ? clientId > 0 && m_server.TrySend(clientId, type, payload)
            : m_client is { IsAlive: true } client && clientId == 0 && client.TrySend(type, payload);
    }

    /// <summary>
    /// Membership in this list decides which connection carries a type. Interest updates, map
    /// requests, client runtime telemetry and diagnostic reports are all in it, so they travel on
    /// the terrain connection.
    /// </summary>
    private static bool IsTerrainMessage(MessageType type) => type is
        TerrainSyncMessages.InterestUpdate or TerrainSyncMessages.ChunkDigestReport or
        TerrainSyncMessages.ChunkVerdict or TerrainSyncMessages.ChunkResync or
        TerrainSyncMessages.CellChange or TerrainSyncMessages.MapRequest or
        TerrainSyncMessages.MapState or TerrainSyncMessages.ClientChunks or
        TerrainSyncMessages.CatchUp or TerrainSyncMessages.VerifyChunks or
        TerrainSyncMessages.ClientRuntimeTelemetry or TerrainSyncMessages.LiveMapTelemetry or
        TerrainSyncMessages.TerrainDiagnosticReport or TerrainSyncMessages.TopLayerMismatchReport or
        TerrainSyncMessages.TopLayerFix or TerrainSyncMessages.TopLayerDigestReport or
        TerrainSyncMessages.TopLayerDigestVerdict or
        TerrainSyncMessages.ModuleLogControl;

    private void OnInterestMessage(MessageContext context, InterestUpdate message)
    {
        // Only registered player peers may report interest.
        if (m_server is null || !IsPlayerPeer(context.ClientId))
            return;
        // The radius is forwarded as reported. No range check is made before it reaches the avatar
        // link.
        int requestedRadius = message.Radius;
        if (m_avatarLink is null)
        {
            // Without an avatar link the report is dropped. The warning is logged once under this
            // key, not once per message.
            LogOnce("interest-no-avatar-link-host",
                $"收到 clientId={context.ClientId} 的兴趣半径 {requestedRadius}，但没有接上联机角色视图 → 无法交给主机的地形更新位置维护");
            return;
        }
        m_avatarLink.OnClientInterestRadiusReported(context.ClientId, requestedRadius);
    }

    private void OnClientRuntimeTelemetry(MessageContext context, ClientRuntimeTelemetry message)
    {
        // Reports from non-player peers are dropped, and so are messages with all three parts
        // null. The second check keeps an empty message from erasing a stored record.
        if (message == null || m_server == null || m_server.KindOf(context.ClientId) != ClientKind.Player || (message.Runtime == null && message.Circuit == null && message.Terrain == null))
            return;
        if (!m_peerRuntimeSamples.TryGetValue(context.ClientId, out PeerRuntimeRecord record))
        {
            record = new PeerRuntimeRecord();
            m_peerRuntimeSamples.Add(context.ClientId, record);
        }
        // All three parts are overwritten together. A message carrying only Runtime therefore
        // clears the stored Circuit and Terrain to null. Cloning keeps the stored record separate
        // from the parsed message.
        record.Sample = message.Runtime?.Clone();
        record.Circuit = message.Circuit?.Clone();
        record.Terrain = message.Terrain?.Clone();
        // The stamp uses Environment.TickCount64 milliseconds, not the Time.RealTime clock used
        // for message-problem throttling.
        record.ReceivedAtMs = Environment.TickCount64;
    }

    /// <summary>
    /// Copies the diagnostic sample field by field. Each millisecond value is narrowed from double
    /// to float for the protocol message.
    /// </summary>
    private static TerrainResyncSample ToProtocolSample(TerrainResyncDiagnosticSample sample)
        => new()
        {
            RequestId = sample.RequestId,
            WindowMs = sample.WindowMs,
            ShardBytes = sample.ShardBytes,
            RleRuns = sample.RleRuns,
            ExpandedCells = sample.ExpandedCells,
            DecodeMs = (float)sample.DecodeMs,
            ApplyMs = (float)sample.ApplyMs,
            CircuitCallbackMs = (float)sample.CircuitCallbackMs,
            FinalDigestMs = (float)sample.FinalDigestMs,
            AppliedParts = sample.AppliedParts,
            NoPendingSixFaceRollbacks = sample.NoPendingSixFaceRollbacks,
            NoPendingSixFaceRollbackMs = (float)sample.NoPendingSixFaceRollbackMs,
            ChunkLoadEvents = sample.ChunkLoadEvents,
            ChunkUnloadEvents = sample.ChunkUnloadEvents,
            HashChecks = sample.HashChecks,
            HashMatches = sample.HashMatches,
            HashMismatches = sample.HashMismatches,
            HashMs = (float)sample.HashMs,
            HashMaxMs = (float)sample.HashMaxMs,
            ResyncChangedCells = sample.ResyncChangedCells,
            ResyncUnchangedCells = sample.ResyncUnchangedCells,
            TerrainInvalidations = sample.TerrainInvalidations,
        };

    private void OnTerrainDiagnosticReport(MessageContext context, TerrainDiagnosticReport report)
    {
        // A report is kept only if it comes from a player, carries a nonzero request id, and that
        // id equals the currently open window id. Late replies to an earlier request are
        // discarded.
        if (report?.Sample == null || m_server == null || m_server.KindOf(context.ClientId) != ClientKind.Player ||
            report.Sample.RequestId == 0 || (long)report.Sample.RequestId != m_terrainDiagnosticWindowRequestId)
        {
            return;
        }
        if (!m_peerRuntimeSamples.TryGetValue(context.ClientId, out PeerRuntimeRecord record))
        {
            record = new PeerRuntimeRecord();
            m_peerRuntimeSamples.Add(context.ClientId, record);
        }
        // The sample is cloned and overwrites any earlier resync report from the same client.
        record.TerrainResync = report.Sample.Clone();
        record.TerrainResyncReceivedAtMs = Environment.TickCount64;
    }

    private void UpdateRuntimeTelemetry(in ModuleTickContext tick)
    {
        // With neither a server nor a client there is no session, so no sample is taken.
        if (m_server == null && m_client == null)
            return;
        long now = (long)(tick.Now * 1000.0);
        // The sampler sets the cadence. On ticks where it does not sample, the method returns
        // before doing any other work.
        if (!m_runtimeTelemetry.TrySample(now, tick.DeltaTime, out RuntimeSample sample))
            return;
        // Capture the module snapshot AFTER managers have ticked, so the sample carries this
        // very frame's timings provided by the adapter's async sampler.
        if (m_moduleTickMetricsProvider != null)
            sample.Modules.Add(m_moduleTickMetricsProvider());
        if (m_server != null)
        {
            // The host keeps only its latest sample, replacing the previous one, and sends
            // nothing.
            m_hostRuntimeSample = sample;
            return;
        }
        // The field is copied to a local so that the liveness check and the later send use the
        // same client object.
        TcpTerrainClient? client = m_client;
        if (client is null || !client.IsAlive)
            return;
        var message = new ClientRuntimeTelemetry { Runtime = sample };
        // A/6.10.2: compact circuit health is independent of terrain reconstruction.
        if (m_clientCircuitTelemetryProvider != null)
            message.Circuit = m_clientCircuitTelemetryProvider();
        // Terrain figures are attached only when a client sync exists, which is also the
        // precondition of BuildTerrainClientSample.
        if (m_clientSync != null)
            message.Terrain = BuildTerrainClientSample();
        // Address 0 means the host. ClientRuntimeTelemetry is a terrain-class type, so it goes
        // over the terrain connection. Failures are logged at most once per 5000 ms under one key.
        if (!m_messages.TrySend(0, MessageType.ClientRuntimeTelemetry, message.ToByteArray()))
            LogRateLimited("runtime-telemetry-send-failed", "本机运行时遥测发送失败（地形通道背压或失效）", 5000);
    }

    /// <summary>
    /// Must only be called while m_clientSync is non-null. UpdateRuntimeTelemetry checks this
    /// before calling it.
    /// </summary>
    private TerrainSyncSample BuildTerrainClientSample()
    {
        var snapshot = m_clientSync!.GetSnapshot();
        return new TerrainSyncSample
        {
            ReportsPerSecond = (ulong)Math.Max(0, snapshot.ReportsPerSecond),
            MismatchPerSecond = (ulong)Math.Max(0, snapshot.MismatchPerSecond),
            ResyncReceivedPerSecond = (ulong)Math.Max(0, snapshot.ResyncReceivedPerSecond),
            ResyncAppliedPerSecond = (ulong)Math.Max(0, snapshot.ResyncAppliedPerSecond),
            TopLayerChecks = (ulong)Math.Max(0, snapshot.TopLayerChecks),
            TopLayerMatches = (ulong)Math.Max(0, snapshot.TopLayerMatches),
            TopLayerReportsSent = (ulong)Math.Max(0, snapshot.TopLayerReportsSent),
            TopLayerFixesReceived = (ulong)Math.Max(0, snapshot.TopLayerFixesReceived),
            TopLayerFixCellsApplied = (ulong)Math.Max(0, snapshot.TopLayerFixCellsApplied),
            TopLayerFixEscalations = (ulong)Math.Max(0, snapshot.TopLayerFixEscalations),
            TopLayerUnavailable = (ulong)Math.Max(0, snapshot.TopLayerUnavailable),
            DigestsDeferredNotStable = (ulong)Math.Max(0, snapshot.DigestsDeferredNotStable),
            VerdictsStaleSkipped = (ulong)Math.Max(0, snapshot.VerdictsStaleSkipped),
            TopLayerConvergeUnreported = (ulong)Math.Max(0, snapshot.TopLayerConvergeUnreported),
            StaleHealed = (ulong)Math.Max(0, snapshot.StaleHealed),
            ClientHashZeroSkipped = (ulong)Math.Max(0, snapshot.ClientHashZero),
            ReportsDeferredNotStable = (ulong)Math.Max(0, snapshot.ReportsDeferredNotStable),
            LeavesFixApplied = (ulong)Math.Max(0, snapshot.LeavesFixApplied),
            LeavesFixCells = (ulong)Math.Max(0, snapshot.LeavesFixCells),
            TopLayerTrimmedCells = (ulong)Math.Max(0, snapshot.TopLayerTrimmedCells),
            TopLayerTrimUnavailable = (ulong)Math.Max(0, snapshot.TopLayerTrimUnavailable),
        };
    }

    // Remote client avatar demand bridge (GameApp wires).
    private IAvatarTerrainLink? m_avatarLink;
    private bool m_wantClient;
    private IClientSessionExitPort? m_clientExit;
    private bool m_clientKicked;
    private bool m_hostShutdownSent;

    private Task<ClientConnectAttempt>? m_connectAttempt;
    private string? m_connectAttemptHost;
    private int m_connectAttemptPort;
    private long m_reconnectWindowUntilMs;
    private int m_reconnectWindowAttempts;
    private long m_byeSent;
    private long m_byeSendFailures;
    private int m_wantPort;
    private int m_hostPort;

    /// <summary>
    /// Steps must stay in order: the ports and m_messages must exist before RegisterModuleMessages,
    /// which reads m_messages.Registry and subscribes to its Problem event.
    /// </summary>
    public TerrainSyncModule(
        SyncConfig config,
        TerrainSyncOptions? options = null,
        LocalPlayerProfileStore? profileStore = null)
    {
        // Server/client logs honor SyncConfig.VerboseLog.
        m_config = config ?? new SyncConfig();
        // The profile store may be null, and ProfileStore then returns null.
        m_profileStore = profileStore;
        // Each port receives this module and reaches the session state through it.
        m_port = new Port(this);
        m_circuitPort = new CircuitTransportPortImpl(this);
        m_control = new ControlPortImpl(this);
        m_bandwidthPort = new BandwidthPortImpl(this);
        m_options = options ?? new TerrainSyncOptions();
        // Verbosity is read from the already-defaulted m_config, so a null config yields the
        // default SyncConfig setting.
        m_verbose = m_config.VerboseLog;
        // One payload layer for all message helpers.
        m_messages = new MessageChannel(new MessageRegistry(), SendFromMessageLayer, "terrain-sync");
        RegisterModuleMessages();
        // The id "terrain-sync" matches the name given to the message channel above.
        m_descriptor = new ModuleDescriptor("terrain-sync", "地形同步")
        {
            // Hot-pluggable and non-essential.
            ProvidesCapabilities = new[] { "terrain.sync" },
            HotPluggable = true,
            Essential = false,
        };
    }

    /// <summary>
    /// Last log time per key for LogRateLimited, compared ordinally like the message-problem table.
    /// </summary>
    private readonly Dictionary<string, long> m_lastRateLimitedLogMs =
        new Dictionary<string, long>(StringComparer.Ordinal);
    private long m_chunkLogSecond = -1;
    private int m_chunkLogInSecond;
    private int m_chunkLogSuppressed;

    /// <summary>Quiet diagnostics: follows SyncConfig.VerboseLog.</summary>
    private bool m_verbose;

    // ---- snapshot (monitor) ----
    private string m_wantHost = string.Empty;
    private string m_sessionId = string.Empty;
    /// <summary>Previous worldId is not a generation: multiple sessions can open the same world.</summary>
    private string m_lastHostSessionId = string.Empty;

    private bool m_lastHostWantsLogs;

    private bool m_clientCatchUpRejectionLogged;

    /// <summary>Scratch list of locally reachable record content hashes.</summary>
    private readonly List<RecordHashRef> m_knownRecordScratch = new List<RecordHashRef>(64);

    /// <summary>
    /// Ordinal set of frame-problem descriptions, so lookups are exact and case-sensitive.
    /// </summary>
    private readonly HashSet<string> m_reportedFrameProblems =
        new HashSet<string>(StringComparer.Ordinal);
    private bool m_hasCenter;
    private ChunkKey m_lastCenter;
    private int m_lastRadius;

    // Interest-out telemetry exposed to the runtime monitor.
    private int m_interestRadiusSent;
    private float m_interestVisibilitySent;
    private long m_interestRadiusChanges;
    /// <summary>
    /// Interest-out counters are kept only as telemetry for the runtime monitor.
    /// </summary>
    private long m_interestSends;
    private long m_lastReportMs;

    // Passive live-map diagnostics.
    private long m_liveMapBuildMs;
    private int m_liveMapChunkCount;
    private int m_liveMapBatchCount;
    private long m_liveMapRequests;
    private string m_liveMapKey = string.Empty;
    private readonly List<LiveMapAnimal> m_liveMapAnimalScratch = new();
    private readonly List<LiveMapPlayer> m_liveMapPlayerScratch = new();
    private string m_liveMapPlayerSignature = string.Empty;
    private List<byte[]>? m_liveMapBatches;
    private long m_liveMapBuiltMs;
    private int m_liveMapSnapshotId;

    // Conditionable player-position feed and diagnostics.
    private double m_lastPositionPulseTime;
    private float m_positionPulseAccumulator;
    private int m_positionPulseIndex;
    private long m_positionSnapshotsSent;
    private long m_positionSnapshotsApplied;
    private long m_positionSnapshotsDropped;
    private long m_positionEntriesOutOfWindow;
    private long m_positionWindowUnknownPeers;

    // 06 §5 — host-side cell-change no-recipient diagnostics.
    private long m_hostCellNoRecipient;
    private long m_hostCellNoHost;
    private long m_lastHostCellNoHostLogMs;

    // Host-side animal cell feed state.
    private IHostCreatureCellSource? m_creatureCells;
    /// <summary>
    /// Animal counts for the creature cell feed.
    /// </summary>
    private long m_animalsInFeed;
    private long m_animalsTruncated;

    private int m_hostClientId;
}
