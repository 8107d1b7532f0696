/*
 * Gathers the terrain-sync module's telemetry, routes position and live-map requests, and starts
 * the host and client network channels. BuildLiveTelemetry takes one host snapshot, the client
 * snapshot and per-peer transport stats from the TCP server, and packs them into a LiveTelemetry
 * message. While doing so it drops cached runtime samples for peers that are no longer player
 * clients. Attach wires the optional ports and the bridge events. StartHostServer creates m_server
 * and m_host together and clears both on failure, while ConnectTo and StartClientOnce only
 * schedule a background client connection. Control messages go only to player peers, and failed
 * sends are logged at a limited rate per peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using LanriZo.Protocol.Position;
using LanriZo.Protocol.Telemetry;
using LanriZo.Terrain;

namespace LanriZo.Modules
{
    public sealed partial class TerrainSyncModule : IMultiplayerModule, IChunkReverifyPort, IPeerBroadcastPort,
        IWindowBroadcastPort, IKnownRecordHashPort
    {
        public event Action<bool> ModuleLogModeApplied;

        // 主机是否想让客户端把模块日志落盘。
        public bool HostWantsClientLogPersistence
        {
            // Returns false when this side is not hosting, because m_host is null then.
            get { return m_host != null && m_host.HostWantsClientLogPersistence; }
        }

        /// <summary>
        /// Builds one telemetry frame for the monitor client identified by monitorClientId. Each
        /// counter is clamped to zero before an unchecked cast, so a negative value cannot wrap.
        /// For example, a count of -1 cast straight to ulong would become 18446744073709551615;
        /// after Math.Max it is sent as 0.
        /// </summary>
        private LiveTelemetry BuildLiveTelemetry(int monitorClientId)
        {
            // SampleId is pre-incremented, so the first frame carries 1 and every frame after it
            // increases by one.
            var message = new LiveTelemetry
            {
                SampleId = unchecked((ulong)++m_liveTelemetrySampleId),
                SampledAtMs = unchecked((ulong)Environment.TickCount64),
                LiveMapRequests = unchecked((ulong)Math.Max(0L, m_liveMapRequests)),
                LiveMapBuildMs = m_liveMapBuildMs,
                LiveMapChunks = unchecked((uint)Math.Max(0, m_liveMapChunkCount)),
                LiveMapBatches = unchecked((uint)Math.Max(0, m_liveMapBatchCount)),
            };
            // The host runtime sample is cloned, so the outgoing message does not share the cached
            // protobuf object.
            if (m_hostRuntimeSample != null) message.HostRuntime = m_hostRuntimeSample.Clone();
            if (m_circuitTelemetryProvider != null) message.Circuit = m_circuitTelemetryProvider();
            // The snapshot is taken once and reused further down for the peer list, so the terrain
            // counters and the peers come from the same moment.
            TerrainHostSnapshot hostSnapshot = m_host != null ? m_host.GetSnapshot() : null;
            if (m_host != null)
            {
                message.Terrain = new TerrainSyncSample
                {
                    DigestReports = unchecked((ulong)Math.Max(0L, hostSnapshot.DigestReports)),
                    CellChangesBroadcast = unchecked((ulong)Math.Max(0L, hostSnapshot.CellChangesBroadcast)),
                    CellChangeRepairs = unchecked((ulong)Math.Max(0L, hostSnapshot.CellChangeRepairs)),
                    ResyncBytes = unchecked((ulong)Math.Max(0L, hostSnapshot.ResyncBytes)),
                    PendingReports = unchecked((uint)Math.Max(0, hostSnapshot.PendingReports)),
                    PendingMarks = unchecked((uint)Math.Max(0, hostSnapshot.PendingMarks)),
                    PendingClients = unchecked((uint)Math.Max(0, hostSnapshot.PendingClients)),
                    VerifyRequestsSent = unchecked((ulong)Math.Max(0L, hostSnapshot.VerifyRequestsSent)),
                    VerifyRequestSendFailures = unchecked((ulong)Math.Max(0L, hostSnapshot.VerifyRequestSendFailures)),
                    ResyncRuns = unchecked((ulong)Math.Max(0L, hostSnapshot.ResyncRuns)),
                    ResyncExpandedCells = unchecked((ulong)Math.Max(0L, hostSnapshot.ResyncExpandedCells)),
                    ResyncShardBytes = unchecked((ulong)Math.Max(0L, hostSnapshot.ResyncDiagnosticBytes)),
                    ResyncEncodeMs = unchecked((float)hostSnapshot.ResyncEncodeMs),
                    OwedSnapshotsQueued = unchecked((ulong)Math.Max(0L, hostSnapshot.OwedSnapshotsQueued)),
                    OwedSnapshotsSkippedNoContent = unchecked((ulong)Math.Max(
                        0L, hostSnapshot.OwedSnapshotsSkippedNoContent)),
                    TopLayerFixFromMismatch = unchecked((ulong)Math.Max(
                        0L, hostSnapshot.TopLayerFixFromMismatch)),
                    TopLayerFixesSent = unchecked((ulong)Math.Max(0L, hostSnapshot.TopLayerFixesSent)),
                    TopLayerFixSendFailures = unchecked((ulong)Math.Max(
                        0L, hostSnapshot.TopLayerFixSendFailures)),
                    TopLayerFixSkippedNotTopLayer = unchecked((ulong)Math.Max(
                        0L, hostSnapshot.TopLayerFixSkippedNotTopLayer)),
                    ClientHashZeroVerdicts = unchecked((ulong)Math.Max(
                        0L, hostSnapshot.ClientHashZeroVerdicts)),
                    TopLayerFixSkippedNoClientHash = unchecked((ulong)Math.Max(
                        0L, hostSnapshot.TopLayerFixSkippedNoClientHash)),
                    TopLayerFixAttemptExceeded = unchecked((ulong)Math.Max(
                        0L, hostSnapshot.TopLayerFixAttemptExceeded)),
                    LeavesMarked = unchecked((ulong)Math.Max(0L, hostSnapshot.LeavesMarked)),
                    LeavesMarkedUnroutable = unchecked((ulong)Math.Max(0L, hostSnapshot.LeavesMarkedUnroutable)),
                    LeavesOnlyJobs = unchecked((ulong)Math.Max(0L, hostSnapshot.LeavesOnlyJobs)),
                    LeavesOnlyRuns = unchecked((ulong)Math.Max(0L, hostSnapshot.LeavesOnlyRuns)),
                    LeavesOnlyBytes = unchecked((ulong)Math.Max(0L, hostSnapshot.LeavesOnlyBytes)),
                    LeavesZeroRunFallback = unchecked((ulong)Math.Max(0L, hostSnapshot.LeavesZeroRunFallback)),
                    LeavesRecalcDeferred = unchecked((ulong)Math.Max(0L, hostSnapshot.LeavesRecalcDeferred)),
                    LeavesTopLayerSkipped = unchecked((ulong)Math.Max(0L, hostSnapshot.LeavesTopLayerSkipped)),
                    LeavesFixSendFailures = unchecked((ulong)Math.Max(0L, hostSnapshot.LeavesFixSendFailures)),
                    LeavesPendingMarks = unchecked((ulong)Math.Max(0L, hostSnapshot.LeavesPendingMarks)),
                };
            }
            // This branch runs after the host branch. When both m_host and m_clientSync exist,
            // this client-side sample replaces the Terrain sample set above.
            if (m_clientSync != null)
            {
                TerrainClientSnapshot snapshot = m_clientSync.GetSnapshot();
                message.Terrain = new TerrainSyncSample
                {
                    ReportsPerSecond = unchecked((ulong)Math.Max(0, snapshot.ReportsPerSecond)),
                    MismatchPerSecond = unchecked((ulong)Math.Max(0, snapshot.MismatchPerSecond)),
                    ResyncReceivedPerSecond = unchecked((ulong)Math.Max(0, snapshot.ResyncReceivedPerSecond)),
                    ResyncAppliedPerSecond = unchecked((ulong)Math.Max(0, snapshot.ResyncAppliedPerSecond)),
                    TopLayerChecks = unchecked((ulong)Math.Max(0L, snapshot.TopLayerChecks)),
                    TopLayerMatches = unchecked((ulong)Math.Max(0L, snapshot.TopLayerMatches)),
                    TopLayerReportsSent = unchecked((ulong)Math.Max(0L, snapshot.TopLayerReportsSent)),
                    TopLayerFixesReceived = unchecked((ulong)Math.Max(0L, snapshot.TopLayerFixesReceived)),
                    TopLayerFixCellsApplied = unchecked((ulong)Math.Max(0L, snapshot.TopLayerFixCellsApplied)),
                    TopLayerFixEscalations = unchecked((ulong)Math.Max(0L, snapshot.TopLayerFixEscalations)),
                    TopLayerUnavailable = unchecked((ulong)Math.Max(0L, snapshot.TopLayerUnavailable)),
                    DigestsDeferredNotStable = unchecked((ulong)Math.Max(0L,
                        snapshot.DigestsDeferredNotStable)),
                    VerdictsStaleSkipped = unchecked((ulong)Math.Max(0L, snapshot.VerdictsStaleSkipped)),
                    LeavesFixApplied = unchecked((ulong)Math.Max(0L, snapshot.LeavesFixApplied)),
                    LeavesFixCells = unchecked((ulong)Math.Max(0L, snapshot.LeavesFixCells)),
                };
            }
            // Peer rows need both the host snapshot, for the client list, and the server, for
            // channel stats. A pure client sends none.
            if (m_host != null && m_server != null)
            {
                var activePeerIds = new HashSet<int>();
                foreach (ClientView view in hostSnapshot.Clients)
                {
                    // Only player clients get peer rows, so debug or monitor connections never
                    // appear as peers and never keep runtime samples alive.
                    if (view.Kind != ClientKind.Player) continue;
                    activePeerIds.Add(view.Id);
                    // Each peer reports three channels: primary, circuit and terrain. A channel
                    // with no stats yet is reported as "disconnected" by BuildChannelSample.
                    var peer = new PeerSample
                    {
                        ClientId = view.Id,
                        Key = view.StableKey ?? string.Empty,
                        Name = view.Name ?? string.Empty,
                        Primary = BuildChannelSample(
                            m_server.StatsOf(view.Id), m_server.StateOf(view.Id)),
                        Circuit = BuildChannelSample(
                            m_server.CircuitStatsOf(view.Id), m_server.CircuitStateOf(view.Id)),
                        TerrainChannel = BuildChannelSample(
                            m_server.TerrainStatsOf(view.Id), m_server.TerrainStateOf(view.Id)),
                    };
                    PeerRuntimeRecord runtime;
                    // The runtime record is filled from samples the peer sent earlier. Without
                    // one, the peer row has only the host-side transport data and no age fields.
                    if (m_peerRuntimeSamples.TryGetValue(view.Id, out runtime))
                    {
                        if (runtime.Sample != null)
                            peer.ClientRuntime = runtime.Sample.Clone();
                        if (runtime.Circuit != null)
                            peer.ClientCircuit = runtime.Circuit.Clone();
                        if (runtime.TerrainResync != null)
                        {
                            peer.TerrainResync = runtime.TerrainResync.Clone();
                            // The age is measured against the local tick count when the sample
                            // arrived, clamped to 0 in case the tick difference is negative.
                            peer.TerrainResyncAgeMs = unchecked((ulong)Math.Max(
                                0L, Environment.TickCount64 - runtime.TerrainResyncReceivedAtMs));
                        }
                        if (runtime.Terrain != null)
                        {
                            peer.Terrain = runtime.Terrain.Clone();
                        }
                        peer.RuntimeAgeMs = unchecked((ulong)Math.Max(
                            0L, Environment.TickCount64 - runtime.ReceivedAtMs));
                    }
                    message.Peers.Add(peer);
                }
                // The keys are copied with ToArray before removal, because removing entries while
                // enumerating the dictionary's keys would throw.
                int[] stalePeerIds = m_peerRuntimeSamples.Keys.Where(
                    id => !activePeerIds.Contains(id)).ToArray();
                foreach (int id in stalePeerIds) m_peerRuntimeSamples.Remove(id);
                // Transport and live-map send figures are added only when the requesting monitor
                // is a Debug client.
                ClientKind? monitorKind = m_server.KindOf(monitorClientId);
                if (monitorKind == ClientKind.Debug)
                {
                    ChannelStats monitorStats = m_server.StatsOf(monitorClientId);
                    message.MonitorTransport = BuildChannelSample(
                        monitorStats, m_server.StateOf(monitorClientId));
                    // 单独列出监视端地形专线上实时地图响应的发送量。
                    ChannelStats monitorTerrain = m_server.TerrainStatsOf(monitorClientId);
                    if (monitorTerrain != null)
                    {
                        foreach (MessageTypeTrafficSnapshot row in monitorTerrain.SnapshotByMessageType(32))
                        {
                            // Only the MapState row counts as live-map traffic; the loop stops at
                            // the first match.
                            if (row.TypeId != (int)MessageType.MapState) continue;
                            message.LiveMapFramesSent = unchecked((ulong)Math.Max(0L, row.FramesSent));
                            message.LiveMapBytesSent = unchecked((ulong)Math.Max(0L, row.BytesSent));
                            break;
                        }
                    }
                }
            }
            return message;
        }

        /// <summary>
        /// Converts the raw channel counters into the wire sample. A null stats object means the
        /// channel was never attached or is gone, so only the state text is filled in.
        /// </summary>
        private static ChannelSample BuildChannelSample(ChannelStats stats, ChannelState state)
        {
            if (stats == null)
            {
                return new ChannelSample { State = "disconnected" };
            }
            var sample = new ChannelSample
            {
                State = state.ToString(),
                FramesSent = unchecked((ulong)Math.Max(0L, stats.ReadFramesSent())),
                BytesSent = unchecked((ulong)Math.Max(0L, stats.ReadBytesSent())),
                FramesReceived = unchecked((ulong)Math.Max(0L, stats.ReadFramesReceived())),
                BytesReceived = unchecked((ulong)Math.Max(0L, stats.ReadBytesReceived())),
                BackpressureEvents = unchecked((ulong)Math.Max(0L, stats.ReadBackpressureEvents())),
                ProtocolViolations = unchecked((ulong)Math.Max(0L, stats.ReadProtocolViolations())),
                SendQueueHigh = unchecked((ulong)Math.Max(0L, stats.ReadSendQueueHigh())),
            };
            // Each message type in the snapshot becomes one row, and its name comes from the
            // MessageType enum.
            foreach (MessageTypeTrafficSnapshot row in stats.SnapshotByMessageType(32))
            {
                sample.MessageTypes.Add(new MessageTypeTraffic
                {
                    TypeId = row.TypeId,
                    Name = ((MessageType)row.TypeId).ToString(),
                    FramesSent = unchecked((ulong)Math.Max(0L, row.FramesSent)),
                    BytesSent = unchecked((ulong)Math.Max(0L, row.BytesSent)),
                    FramesReceived = unchecked((ulong)Math.Max(0L, row.FramesReceived)),
                    BytesReceived = unchecked((ulong)Math.Max(0L, row.BytesReceived)),
                });
            }
            return sample;
        }

        /// <summary>
        /// The single-message handler works only on the host, and only for frames sent by player
        /// peers.
        /// </summary>
        private void OnPlayerPosition(MessageContext context, PlayerPositions message)
        {
            if (m_server == null || !IsPlayerPeer(context.ClientId)) return;
            HandlePlayerPositionMessage(context, message);
        }

        /// <summary>
        /// Works on either side. A client accepts positions relayed from the host, while a host
        /// still rejects frames from non-player connections.
        /// </summary>
        private void OnPlayerPositions(MessageContext context, PlayerPositions message)
        {
            if (m_clientSync == null && m_server == null) return;
            if (m_server != null && !IsPlayerPeer(context.ClientId)) return;
            HandlePlayerPositionsMessage(context, message);
        }

        /// <summary>
        /// Any client's map request is decoded and answered, but only requests from Debug clients
        /// count toward m_liveMapRequests and may start a diagnostics round.
        /// </summary>
        private void OnMapRequest(MessageContext context, byte[] payload)
        {
            TcpTerrainServer server = m_server;
            if (server != null && server.KindOf(context.ClientId) == ClientKind.Debug)
            {
                m_liveMapRequests++;
                ScheduleTerrainDiagnostics(Environment.TickCount64);
            }
            LiveMapCodec.DecodeRequest(payload, out int requestId, out bool live,
                out bool playerData, out int playerChunkX, out int playerChunkZ);
            SendLiveMap(context.ClientId, requestId, live, playerData,
                playerChunkX, playerChunkZ);
        }

        /// <summary>
        /// Starts at most one diagnostics round every 5000 ms, and each round opens a 1000 ms
        /// window. For example, a call at nowMs=10000 sets the next allowed round to 15000 and the
        /// window end to 11000, so calls at 12000 return at once.
        /// </summary>
        private void ScheduleTerrainDiagnostics(long nowMs)
        {
            if (m_server == null || nowMs < m_nextTerrainDiagnosticRequestMs) return;
            m_nextTerrainDiagnosticRequestMs = nowMs + 5000L;
            m_terrainDiagnosticWindowUntilMs = nowMs + 1000L;
            m_terrainDiagnosticRequestId++;
            // If the increment ever wraps to zero or below, the id restarts at 1, so a request id
            // is never zero or negative.
            if (m_terrainDiagnosticRequestId <= 0L) m_terrainDiagnosticRequestId = 1L;
            m_terrainDiagnosticWindowRequestId = m_terrainDiagnosticRequestId;
            // Resync encoding diagnostics on the host start before peers are told, so the host
            // side is already measuring when the clients' window opens.
            if (m_host != null) m_host.BeginResyncEncodeDiagnostics();
            byte[] payload = new TerrainDiagnosticControl
            {
                RequestId = unchecked((ulong)m_terrainDiagnosticRequestId),
                WindowMs = 1000u,
            }.ToByteArray();
            // The same payload bytes are sent to every player peer. A failed send only logs under
            // a per-peer key at most once per 5000 ms and does not stop the loop.
            foreach (PeerInfo peer in m_server.ListPeers())
            {
                if (peer.Kind != ClientKind.Player) continue;
                if (TrySendPeerMessage(peer.Id, MessageType.TerrainDiagnosticControl, payload))
                    continue;
                LogRateLimited("terrain-diagnostic-control-send:" + peer.Id,
                    "区块重同步诊断调度信号发送失败（clientId=" + peer.Id
                    + "，主连接背压或已失效）",
                    5000);
            }
        }

        /// <summary>
        /// 聚合所有存活玩家端 ChannelStats 的真实线上流量（主/地形/回路三条）。
        /// 客户端 HUD 用它算「每秒流量 + 本场累计」；主机本机客户端不计（无 TCP）。
        /// 返回 (sentBytes, receivedBytes) 累计值，单调不减。
        /// </summary>
        public (long Sent, long Received) AggregateTrafficBytes()
        {
            // The server is read into a local once, so the whole sum uses one instance even if the
            // field changes during the loop.
            TcpTerrainServer server = m_server;
            if (server == null) return (0L, 0L);
            long sent = 0L;
            long received = 0L;
            foreach (PeerInfo peer in server.ListPeers())
            {
                // Dead peers and non-player connections are skipped, so each live player's three
                // channels are counted once.
                if (!peer.Alive || peer.Kind != ClientKind.Player) continue;
                Accumulate(peer.Stats, ref sent, ref received);
                Accumulate(server.CircuitStatsOf(peer.Id), ref sent, ref received);
                Accumulate(server.TerrainStatsOf(peer.Id), ref sent, ref received);
            }
            return (sent, received);
        }

        /// <summary>
        /// Adds a channel's byte totals, treating a missing channel as zero. Interlocked.Read gives
        /// an untorn 64-bit read of counters that network threads update.
        /// </summary>
        private static void Accumulate(ChannelStats stats, ref long sent, ref long received)
        {
            if (stats == null) return;
            sent += Interlocked.Read(ref stats.BytesSent);
            received += Interlocked.Read(ref stats.BytesReceived);
        }

        /// <summary>
        /// Does nothing when not hosting. The host flag is stored before sending, so
        /// HostWantsClientLogPersistence reflects the new mode even if some peers fail to receive
        /// it.
        /// </summary>
        public void BroadcastModuleLogMode(bool persistToFile)
        {
            TcpTerrainServer server = m_server;
            if (server == null) return;
            m_host.HostWantsClientLogPersistence = persistToFile;
            byte[] payload = new ModuleLogControl { PersistToFile = persistToFile }.ToByteArray();
            // Only player peers are told. A failed send is logged at a limited rate per peer and
            // the remaining peers are still tried.
            foreach (PeerInfo peer in server.ListPeers())
            {
                if (peer.Kind != ClientKind.Player) continue;
                if (TrySendPeerMessage(peer.Id, MessageType.ModuleLogControl, payload)) continue;
                LogRateLimited("module-log-control-send:" + peer.Id,
                    "模块日志模式下发失败（clientId=" + peer.Id + "，主连接背压或已失效）",
                    5000);
            }
        }

        /// <summary>
        /// A null link is accepted and stored as-is; only the log message differs.
        /// </summary>
        private void BindAvatarTerrainLink(IAvatarTerrainLink link)
        {
            m_avatarLink = link;
            // 不做旧实现的 GameWidget 视口扫描：解耦实现只认「本机 PlayerData = PlayersData 中不是网络化身的那一条」。
            Log(link == null
                ? "联机角色视图已断开 → 本机玩家判定与兴趣半径上报会明确失败（不退回旧的 GameWidget 扫描）"
                : "已接上联机角色视图：本机玩家 = PlayersData 里不是网络化身的那一条（旧实现规则）");
        }

        public void Attach(IModuleContext context)
        {
            // The context is stored before the port lookups, and both ports are optional. A
            // missing port leaves the field null and logs once under a fixed key instead of
            // failing Attach.
            m_context = context;
            // 实时地图的动物由模块向下取得主机来源端口（组合根已接线；测试可不注册）。
            IHostCreatureCellSource cells;
            if (context.TryGetPort(out cells) && cells != null)
            {
                m_creatureCells = cells;
            }
            else
            {
                m_creatureCells = null;
                LogOnce("livemap-animals-no-source",
                    "没有接上主机端动物位置来源（IHostCreatureCellSource）→ 实时地图的 animals[] 会一直为空"
                    + "（请确认组合根注册了它；绝不拿客户端复制体顶替主机动物）");
            }
            // 下端（客户端被动断开）净出口：断线判定后返回联机页；取不到端口就维持旧的 5s 重连。
            IClientSessionExitPort clientExit;
            if (context.TryGetPort(out clientExit) && clientExit != null)
            {
                m_clientExit = clientExit;
            }
            else
            {
                m_clientExit = null;
                LogOnce("client-exit-no-port",
                    "没有拿到主机丢失退出端口（IClientSessionExitPort）→ 客户端在世界内与主机失联时只能维持旧的 5s 间隔重连（请确认组合根注册了 ClientSessionExit）");
            }
            // The configured radius becomes the default interest radius used by the sync options.
            m_options.DefaultRadius = m_config.Radius;
            // The bridge handlers are added here, and this code has no matching removal, so
            // calling Attach twice would subscribe each handler twice.
            m_bridge.ChunkLoaded += HandleChunkLoaded;
            m_bridge.ChunkUnloaded += HandleChunkUnloaded;
            m_bridge.ChunkAllocated += HandleChunkAllocated;
            m_bridge.ChunkFreed += HandleChunkFreed;
            m_bridge.ChunkWireExcluded += HandleChunkWireExcluded;
            m_bridge.ChunkWireIncluded += HandleChunkWireIncluded;
            m_bridge.FrameArrived += HandleFrame;
            m_bridge.HostCellChanged += HandleHostCellChanged;
            m_bridge.HostCellClassified += HandleHostCellClassified;
            m_attached = true;
            // 监听是玩家操作——游戏内 CR 建房，或 Play 屏点房间加入；本方法只记录这个事实。
            Log("地形同步模块就绪（通道等玩家操作：游戏内 CR 建房 / Play 屏点房间加入）");
        }

        // —— 房间/联机端点 主机通道 ——

        private bool StartHostServer(int port, out string reason)
        {
            reason = null;
            if (m_server != null)
            {
                reason = "主机通道已经在监听端口 " + m_hostPort;
                return false;
            }
            try
            {
                string compatibilityProtocolHash = MultiplayerModCompatibility.ProtocolHash;
                string compatibilityBuildFingerprint = MultiplayerModCompatibility.BuildFingerprint;
                // The server's handlers are subscribed before Start, so no frame or attach event
                // that arrives right after listening begins is missed.
                m_server = new TcpTerrainServer(port, 256, null);
                // FrameReceived 来自网络线程：只入队，模拟线程里解码。
                m_server.FrameReceived += m_bridge.PostFrame;
                // 互动回路 handler 跑在回路子端口的 reader 线程。
                m_server.CircuitFrameReceived += HandleCircuitFrame;
                m_server.CircuitPeerAttached += HandleCircuitPeerAttached;
                m_server.CircuitPeerDetached += HandleCircuitPeerDetached;
                // 地形专线同 reader 池的 fast handler（地图请求按需子集快照）。
                m_server.TerrainFrameReceived += HandleTerrainFrame;
                m_server.TerrainPeerAttached += HandleTerrainPeerAttached;
                m_server.TerrainPeerDetached += HandleTerrainPeerDetached;
                m_server.Start();
                // The port is read back from the server after Start instead of reusing the
                // requested value, and that is what the logs report.
                m_hostPort = m_server.Port;
                Log("room-host-listening-success mapPort=" + m_hostPort + " source=game-world");
                // TerrainSyncHost 不开模块私有线程，由游戏世界更新调度。
                m_host = new TerrainSyncHost(m_bridge, m_server, m_options, false, m_messages);
                m_host.MultiplayerModVersion = "2.3.0";
                m_host.MultiplayerProtocolVersion = 1u;
                m_host.MultiplayerProtocolHash = compatibilityProtocolHash;
                m_host.MultiplayerBuildFingerprint = compatibilityBuildFingerprint;
                // The seasonal leaves change hook is routed to this host. The failure path sets it
                // back to null so it never points at a host that was discarded.
                SeasonLeavesChange.Notifier = m_host.NoteLeavesMutation;
                m_host.CircuitTicketProvider = m_server.CreateCircuitTicket;
                m_host.TerrainTicketProvider = m_server.CreateTerrainTicket;
                m_host.CircuitTicketProblem += HandleCircuitTicketProblem;
                m_host.WorldDownloadPauseFilter = IsClientDownloading;
                m_host.ProfileGate = m_helloProfileGate;
                m_host.JoinApproval = m_joinApproval;
                // 新鲜性令牌（32 位十六进制，只在内存里）：进 HelloAck，客户端验镜像属主；主机重启 = 新令牌。
                m_sessionId = SessionIdentity.NewSessionId();
                m_host.SessionId = m_sessionId;
                // The host's log-persistence wish starts from the local VerboseLog setting, and
                // local module logging is set up from the same value.
                m_host.HostWantsClientLogPersistence = m_config.VerboseLog;
                ModLog.Configure(m_config.VerboseLog);
                m_host.ClientJoined += HandleHostClientJoined;
                m_host.PendingApprovalAborted += clientId =>
                    PendingApprovalAborted?.Invoke(clientId);
                m_host.RejoinTrace += HandleHostRejoinTrace;
                m_host.CatchUpTrace += HandleHostCatchUpTrace;
                m_host.CatchUpProblem += HandleHostCatchUpProblem;
                m_host.ReportUnresolved += HandleHostReportUnresolved;
                m_host.PendingTrace += HandleHostPendingTrace;
                m_host.OnDemandTrace += HandleHostOnDemandTrace;
                m_host.ClientLost += HandleHostClientLost;
                m_host.SessionTrace += HandleHostSessionTrace;
                m_host.SessionProblem += HandleHostSessionProblem;
                m_host.ClientChunkSetTrace += HandleHostClientChunkTrace;
                m_host.ClientChunkSetProblem += HandleHostClientChunkProblem;
                // 发给客户端 HelloAck 的本机身份与名字。
                m_host.Identity = PlayerIdentity.LocalIdentity();
                m_host.Name = PlayerIdentity.LocalName();
                // An empty identity is only logged. Hosting still goes ahead, and the HelloAck
                // then carries the empty identity.
                if (string.IsNullOrEmpty(m_host.Identity))
                {
                    Log("警告：本机身份不可用（UserId.dat / UserManager.ActiveUser 为空）—— HelloAck 会带回空身份，"
                        + "客户端将明确拒绝创建主机角色（不做 index 兜底）");
                }
                Log("主机通道已打开：TCP 端口 " + m_hostPort + " · 半径 " + m_config.Radius
                    + " · 会话 " + SessionIdentity.Short(m_sessionId)
                    + "（32 位十六进制，只在内存里；主机重启会换新会话）"
                    + " · 本机玩家走到哪，窗口就覆盖哪（客户端会来核对摘要）");
                return true;
            }
            catch (Exception ex)
            {
                // The exception type, message and requested port are combined into the reason
                // returned to the caller.
                reason = ex.GetType().Name + " " + ex.Message + "（端口 " + port + "）";
                Log("主机通道打开失败：" + reason);
                try
                {
                    if (m_server != null)
                    {
                        // The handlers are removed before disposal, so a half-started server
                        // cannot keep delivering frames into this module.
                        m_server.FrameReceived -= m_bridge.PostFrame;
                        m_server.CircuitFrameReceived -= HandleCircuitFrame;
                        m_server.CircuitPeerAttached -= HandleCircuitPeerAttached;
                        m_server.CircuitPeerDetached -= HandleCircuitPeerDetached;
                        m_server.TerrainFrameReceived -= HandleTerrainFrame;
                        m_server.TerrainPeerAttached -= HandleTerrainPeerAttached;
                        m_server.TerrainPeerDetached -= HandleTerrainPeerDetached;
                        m_server.Dispose();
                    }
                }
                catch (Exception)
                {
                    // 已在失败路径里。
                }
                // All host state is reset, so a later StartHostServer call passes the m_server
                // null check and can try again.
                m_server = null;
                m_host = null;
                SeasonLeavesChange.Notifier = null;
                m_sessionId = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// 主机断开一个玩家端；本端不是主机或断开失败时经 reason 返回原因。
        /// </summary>
        private bool DisconnectClient(int clientId, out string reason)
        {
            if (m_server == null)
            {
                reason = "本端不是主机 / 通道未运行，无法踢人";
                return false;
            }
            if (!m_server.DisconnectClient(clientId, out reason))
            {
                return false;
            }
            Log("主机断开玩家端 clientId=" + clientId + "（" + (reason ?? "主动踢出") + "）");
            return true;
        }

        // —— 房间/联机端点 客户端通道 ——

        private bool ConnectTo(string host, int port, out string reason)
        {
            reason = null;
            m_wantClient = true;
            m_wantHost = host;
            m_wantPort = port;
            m_reconnectAttempts = 0;
            // 重建 UI/重试 tick 会反复进入本方法，已有客户端一律幂等，不拆掉现有连接。
            if (m_client != null)
            {
                return true;
            }
            // 已有连接尝试在进行中：同样视为已调度。
            if (m_connectAttempt != null)
            {
                return true;
            }
            if (StartClientOnce(out var startReason))
            {
                return true;
            }
            // 本调用刚发起了后台连接尝试，视为已调度（由重试/结果分支续接）。
            if (m_connectAttempt != null)
            {
                return true;
            }
            reason = startReason;
            return false;
        }

        /// <summary>
        /// 真正发起一次连接尝试（只做 Task.Run 调度，绝不 Connect/WaitOne 阻塞本线程）。
        /// 完成后由重试/结果分支续接。
        /// </summary>
        private bool StartClientOnce(out string reason)
        {
            reason = null;
            if (m_connectAttempt != null)
            {
                reason = "已有连接尝试在进行中";
                return false;
            }
            // 新连接取代旧终态：清掉上一次会话的断线/被踢状态。
            m_clientDropRequested = false;
            m_clientDropReason = null;
            m_clientKicked = false;
            // 重连前先拆掉旧的回路与地形连接。
            DisposeCircuitClient("primary-reconnect");
            DisposeTerrainClient("primary-reconnect");
            // Host and port are copied into locals, so the background task connects to this
            // snapshot even if ConnectTo changes the fields meanwhile.
            string host = m_wantHost;
            int port = m_wantPort;

            m_connectAttemptHost = host;
            m_connectAttemptPort = port;
            // The task never touches module fields. It only fills a ClientConnectAttempt, which
            // gives the connected client to its consumer or carries the failure details.
            m_connectAttempt = Task.Run(() =>
            {
                var result = new ClientConnectAttempt { Host = host, Port = port };
                TcpTerrainClient created = null;
                try
                {
                    created = new TcpTerrainClient(host, port, 256);
                    // Connect waits up to 3000 ms on the pool thread. Only a successful connection
                    // hands the TcpTerrainClient over in the result; every other path reaches the
                    // disposal below.
                    if (created.Connect(3000))
                    {
                        result.Client = created;
                        result.Connected = true;
                        return result;
                    }
                    result.Detail = created.StateDetail;
                    // The failure reason prefers the client's StateDetail text and falls back to
                    // the State name when that text is empty.
                    result.FailureReason = "连接 " + host + ":" + port + " 失败（"
                        + (string.IsNullOrEmpty(created.StateDetail) ? created.State.ToString() : created.StateDetail)
                        + "）";
                }
                catch (Exception ex)
                {
                    result.FailureReason = ex.GetType().Name + " " + ex.Message;
                }
                // 失败路径：把可能已建立连接的候选套接字也回收，绝不泄漏文件描述符。
                try { if (created != null) created.Dispose(); } catch (Exception) { }
                return result;
            });
            // The reason says an attempt is pending, which is not an error, even though the method
            // returns false.
            reason = "连接尝试已发起（后台）";
            return false;
        }
    }
}
