/*
 * Routes terrain-sync protocol messages from connected clients to per-client handlers, and answers
 * locked queries about each client's window, session, known records and change sequences. The
 * constructor registers every handler with a MessageChannel registry under one owner tag and only
 * then, if asked, subscribes OnFrame to the server's FrameReceived, so no frame can arrive before
 * its handler exists. Most handlers take m_gate, fetch or lazily create the sender's State, and
 * delegate to a Handle* method, so all per-client dictionaries are touched by one thread at a
 * time. Ping replies without the lock, and the circuit ticket path checks readiness under the lock
 * but calls the provider and sends outside it. Public queries take the same lock and copy results
 * out, so callers never hold references into guarded collections.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using LanriZo.Protocol.Terrain;

namespace LanriZo.Terrain
{
    public sealed partial class TerrainSyncHost
    {
        const int MaxKnownRecordHashes = 64;
        /// <summary>
        /// Client id to per-connection state; an entry is created by GetOrCreateState on the first
        /// message of any kind from an id and removed on Bye.
        /// </summary>
        readonly Dictionary<int, State> m_clients = new Dictionary<int, State>();
        readonly ITerrainWorld m_world;
        readonly TcpTerrainServer m_server;
        readonly MessageChannel m_messages;
        readonly TerrainSyncOptions m_options;
        readonly OnDemandChunkLoads m_onDemand;
        /// <summary>
        /// Holds a single delegate built in the constructor, so later uses reuse one instance
        /// instead of converting the method group each time.
        /// </summary>
        readonly Func<ChunkKey, bool> m_onDemandStillNeeded;
        readonly List<ChunkKey> m_onDemandServed = new List<ChunkKey>(16);
        readonly List<ChunkKey> m_onDemandTimedOut = new List<ChunkKey>(16);
        readonly List<string> m_onDemandLines = new List<string>(4);
        long m_onDemandReportsDropped;
        long m_onDemandReportsTimedOut;
        /// <summary>
        /// Ordinal comparison makes session keys match exactly and case-sensitively, with no
        /// culture rules.
        /// </summary>
        readonly Dictionary<string, PlayerSessionRecord> m_sessions =
            new Dictionary<string, PlayerSessionRecord>(StringComparer.Ordinal);
        readonly Dictionary<int, PlayerSessionRecord> m_degradedSessions = new Dictionary<int, PlayerSessionRecord>();
        readonly Dictionary<ChunkKey, HashSet<int>> m_subscribers = new Dictionary<ChunkKey, HashSet<int>>();
        /// <summary>
        /// The one lock guarding client, session, subscription and journal state; every handler
        /// that reads or writes that state takes it.
        /// </summary>
        readonly object m_gate = new object();
        readonly ChunkDigestPool m_hostDigestPool = new ChunkDigestPool(20, 4);
        readonly Queue<ChunkKey> m_hostDigestQueue = new Queue<ChunkKey>();
        readonly HashSet<ChunkKey> m_hostDigestQueued = new HashSet<ChunkKey>();
        readonly HashSet<ChunkKey> m_hostDigestInFlight = new HashSet<ChunkKey>();
        readonly Dictionary<ChunkKey, int> m_hostDigestGenerations = new Dictionary<ChunkKey, int>();
        readonly Dictionary<ChunkKey, long> m_hostDigestChangeSequences = new Dictionary<ChunkKey, long>();
        readonly List<DigestWorkResult> m_hostDigestResults = new List<DigestWorkResult>(16);
        int m_nextHostDigestGeneration;
        readonly Dictionary<ChunkKey, Dictionary<string, long>> m_pendingClients =
            new Dictionary<ChunkKey, Dictionary<string, long>>();
        readonly Dictionary<ChunkKey, Dictionary<string, ChunkMutationKind>> m_pendingKinds =
            new Dictionary<ChunkKey, Dictionary<string, ChunkMutationKind>>();
        readonly Dictionary<ChunkKey, ChunkMutationKind> m_chunkMutationKinds = new Dictionary<ChunkKey, ChunkMutationKind>();
        readonly Dictionary<ChunkKey, HashSet<string>> m_chunkMutationClients = new Dictionary<ChunkKey, HashSet<string>>();
        readonly Dictionary<ChunkKey, long> m_chunkChangeSequence = new Dictionary<ChunkKey, long>();
        /// <summary>
        /// FirstRetainedSequence reads the front entry's Sequence as the oldest one still held, so
        /// entries sit in the queue oldest first.
        /// </summary>
        readonly Queue<ChangeJournalEntry> m_changeJournal = new Queue<ChangeJournalEntry>();
        readonly Dictionary<int, CatchUpJob> m_catchUps = new Dictionary<int, CatchUpJob>();
        readonly List<ChunkKey> m_staleVerdictBatch = new List<ChunkKey>();
        long m_leavesMarked;
        long m_leavesMarkedUnroutable;
        long m_leavesOnlyJobs;
        long m_leavesOnlyRuns;
        long m_leavesOnlyBytes;
        long m_leavesZeroRunFallback;
        long m_leavesRecalcDeferred;
        long m_leavesTopLayerSkipped;
        long m_leavesFixSendFailures;
        long m_lastLeavesZeroRunLogMs;
        long m_lastLeavesZeroRunLogged;
        /// <summary>
        /// Global change counter; CurrentChangeSequence and FirstRetainedSequence read it under
        /// m_gate.
        /// </summary>
        long m_changeSequence;
        long m_changeJournalEvictions;
        long m_lastChangeJournalEvictionLogMs;
        long m_identityTakeovers;
        bool m_identityNoStalePeerProbe;
        long m_identityNoStaleProbeCount;
        long m_rejoinAccepted;
        public const uint HelloAckFlagsPersistModuleLog = 1u;
        long m_rejoinRejected;
        long m_catchUpRejected;
        long m_catchUpRounds;
        long m_catchUpChangesSent;
        long m_digestReports;
        long m_resyncBytes;
        long m_resyncRuns;
        long m_resyncExpandedCells;
        long m_resyncEncodeTicks;
        long m_resyncDiagnosticBytes;
        bool m_resyncEncodeDiagnosticsEnabled;
        long m_cellChanges;
        long m_resyncCoalesced;
        long m_topLayerFixFromMismatch;
        const int TopLayerFixAttemptLimit = 3;
        long m_topLayerFixesSent;
        long m_topLayerFixAttemptExceeded;
        long m_lastTopLayerAttemptLogMs;
        long m_topLayerFixSendFailures;
        long m_topLayerFixSkippedNotTopLayer;
        long m_topLayerFixSkippedNoClientHash;
        long m_clientHashZeroVerdicts;
        long m_resyncEmptySkipped;
        long m_lastResyncEmptyLogMs;
        long m_cellChangeSendFailures;
        long m_cellChangeMemoryRecipients;
        long m_cellChangeMemoryOnly;
        long m_cellChangeOutsideWindow;
        long m_cellChangeDeferrals;
        long m_cellChangeRepairs;
        long m_cellChangeRepairDeferrals;
        long m_cellChangeRepairUnavailable;
        long m_owedSnapshotsQueued;
        long m_owedSnapshotsSkippedNoContent;
        long m_lastOwedSnapshotLogMs;
        long m_verifyRequestsSent;
        long m_verifyRequestSendFailures;
        long m_lastCellChangeSendFailureLogMs;
        long m_staleVerdictRefreshRequested;
        long m_staleVerdictRefreshed;
        long m_staleVerdictCleared;
        long m_staleVerdictRefreshDeferred;
        long m_lastStaleVerdictProblemLogMs;
        long m_clientChunkFullSets;
        long m_clientChunkDeltaMessages;
        long m_clientChunkRejects;
        long m_lastClientChunkRejectLogMs;
        long m_clientChunkRejectsSinceLog;
        long m_lastClientChunkDeltaLogMs;
        long m_clientChunkDeltaMessagesSinceLog;
        long m_clientChunkDeltaAddsSinceLog;
        long m_clientChunkDeltaRemovesSinceLog;
        long m_clientChunkDeltaMarkClearsSinceLog;
        /// <summary>
        /// Owner tag passed with every Register call, letting RegisterMessages drop this host's
        /// earlier handlers from a shared registry in one call.
        /// </summary>
        const string MessageOwner = "terrain-sync-host";
        const long PeerSilenceTimeoutMs = 30000;
        public const long JoinApprovalTimeoutMs = 120000;
        long m_catchUpSendDeferrals;
        long m_catchUpAckTimeouts;
        long m_lastCatchUpBarrierFailureLogMs;

        public event Action<int> PendingApprovalAborted;

        public string Identity { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string SessionId { get; set; } = string.Empty;
        public string MultiplayerModVersion { get; set; } = string.Empty;
        public string MultiplayerProtocolHash { get; set; } = string.Empty;
        public string MultiplayerBuildFingerprint { get; set; } = string.Empty;
        public Func<int, byte[]> CircuitTicketProvider { get; set; }
        public Func<int, byte[]> TerrainTicketProvider { get; set; }
        public bool HostWantsClientLogPersistence { get; set; }
        const long ProfileHandshakeApprovalMs = 120000;
        /// <summary>
        /// Ordinal keys, matched exactly like m_sessions.
        /// </summary>
        readonly Dictionary<string, long> m_profileHandshakeApprovals =
            new Dictionary<string, long>(StringComparer.Ordinal);

        /// <summary>
        /// world and server are required and throw ArgumentNullException when null; options and
        /// messages fall back to fresh defaults.
        /// </summary>
        public TerrainSyncHost(ITerrainWorld world, TcpTerrainServer server, TerrainSyncOptions options = null,
            bool attachToChannel = true, MessageChannel messages = null)
        {
            m_world = world ?? throw new ArgumentNullException("world");
            m_server = server ?? throw new ArgumentNullException("server");
            // Defaulting here lets every later m_options read skip a null check, including the two
            // reads just below.
            m_options = options ?? new TerrainSyncOptions();
            // 正常运行注入共享 MessageChannel（唯一 Poll）；测试可省略后直接喂 ReceivedFrame。
            m_messages = messages ?? new MessageChannel(new MessageRegistry(),
                (clientId, type, payload) => clientId > 0 && m_server.TrySend(clientId, type, payload),
                MessageOwner);
            m_identityNoStalePeerProbe = m_options.IdentityNoStalePeerProbe;
            m_onDemand = new OnDemandChunkLoads(m_world, m_options.OnDemandLoad);
            // Assigned after m_onDemand exists and before RegisterMessages, so no handler can run
            // while it is still null.
            m_onDemandStillNeeded = HostStillNeedsOnDemandChunk;
            RegisterMessages();
            // With attachToChannel false, frames reach the host only through ProcessFrame.
            if (attachToChannel)
                m_server.FrameReceived += OnFrame;
        }

        public event Action<string> OnDemandTrace;
        public event Action<string> CircuitTicketProblem;

        // 测试入口：直接喂一帧（跳过 TCP）。
        public void ProcessFrame(in ReceivedFrame frame) => OnFrame(frame);
        public MessageChannel Messages => m_messages;

        /// <summary>
        /// Callers must hold m_gate, since the dictionary is not thread-safe. A new State starts
        /// with the options' DefaultRadius, so an id that was never seen gets an entry even when
        /// its first message is Bye or a stray report.
        /// </summary>
        State GetOrCreateState(int clientId)
        {
            if (!m_clients.TryGetValue(clientId, out State st))
            {
                st = new State { Id = clientId, Radius = m_options.DefaultRadius };
                m_clients[clientId] = st;
            }
            return st;
        }

        /// <summary>
        /// UnregisterOwner runs first, so calling this against a registry that already holds this
        /// owner's handlers replaces them instead of adding a second set; eleven message types are
        /// registered.
        /// </summary>
        void RegisterMessages()
        {
            var registry = m_messages.Registry;
            registry.UnregisterOwner(MessageOwner);
            registry.Register(MessageType.Hello, Hello.Parser, new DelegateMessageHandler<Hello>(OnHello), MessageOwner);
            registry.Register(MessageType.CircuitTicketRequest, CircuitTicketRequest.Parser,
                new DelegateMessageHandler<CircuitTicketRequest>(OnCircuitTicketRequest), MessageOwner);
            registry.Register(MessageType.InterestUpdate, InterestUpdate.Parser,
                new DelegateMessageHandler<InterestUpdate>(OnInterest), MessageOwner);
            registry.Register(MessageType.ChunkDigestReport, ChunkDigestReport.Parser,
                new DelegateMessageHandler<ChunkDigestReport>(OnDigestReport), MessageOwner);
            registry.Register(MessageType.TopLayerDigestReport, TopLayerDigestReport.Parser,
                new DelegateMessageHandler<TopLayerDigestReport>(OnTopLayerDigestReport), MessageOwner);
            registry.Register(MessageType.TopLayerMismatchReport, TopLayerMismatchReport.Parser,
                new DelegateMessageHandler<TopLayerMismatchReport>(OnTopLayerMismatchReport), MessageOwner);
            registry.Register(MessageType.ClientChunks, ClientChunks.Parser,
                new DelegateMessageHandler<ClientChunks>(OnClientChunks), MessageOwner);
            registry.Register(MessageType.CatchUp, CatchUp.Parser, new DelegateMessageHandler<CatchUp>(OnCatchUp), MessageOwner);
            registry.Register(MessageType.VerifyChunks, VerifyChunks.Parser,
                new DelegateMessageHandler<VerifyChunks>(OnVerifyChunksFromClient), MessageOwner);
            registry.Register(MessageType.Bye, Bye.Parser, new DelegateMessageHandler<Bye>(OnBye), MessageOwner);
            registry.Register(MessageType.Ping, Ping.Parser, new DelegateMessageHandler<Ping>(OnPing), MessageOwner);
        }

        void OnHello(MessageContext context, Hello message)
        {
            lock (m_gate)
            {
                var st = GetOrCreateState(context.ClientId);
                HandleHello(st, message);
            }
        }

        /// <summary>
        /// ChannelKind 1 selects the terrain provider and any other value the circuit provider, and
        /// the same kind is echoed in every reply. The readiness check runs under m_gate, but the
        /// provider call and the send run after the lock is released, so provider code never
        /// executes while m_gate is held.
        /// </summary>
        void OnCircuitTicketRequest(MessageContext context, CircuitTicketRequest message)
        {
            bool terrain = message != null
                && message.ChannelKind == 1u;
            lock (m_gate)
            {
                // A null message, a non-positive id, a missing provider, an unknown client, a
                // non-player, no session, a pending approval or a required profile all get the
                // same "player-primary-session-not-ready" error and no ticket.
                if (message == null || context.ClientId <= 0
                    || (terrain ? TerrainTicketProvider : CircuitTicketProvider) == null
                    || !m_clients.TryGetValue(context.ClientId, out var st)
                    || st.Kind != ClientKind.Player
                    || st.Session == null
                    || st.ApprovalPending
                    || st.ProfileRequired)
                {
                    SendCircuitTicketError(context.ClientId, message?.RequestId ?? 0,
                        terrain, "player-primary-session-not-ready");
                    return;
                }
            }
            try
            {
                // The provider is read again because the public setter may have cleared it after
                // the lock was released; a null here becomes an exception and so an error reply.
                var provider = terrain ? TerrainTicketProvider : CircuitTicketProvider;
                if (provider == null)
                    throw new InvalidOperationException(terrain ? "地形 ticket provider 未接线" : "电路 ticket provider 未接线");
                var ticket = provider(context.ClientId);
                // Only a 32-byte ticket is accepted. Null or any other length throws and lands in
                // the catch, which replies with the exception's type name and message.
                if (ticket == null || ticket.Length != 32)
                    throw new InvalidOperationException("电路 ticket 长度无效");
                var response = new CircuitTicketResponse
                {
                    RequestId = message.RequestId,
                    Ticket = Google.Protobuf.ByteString.CopyFrom(ticket),
                    ChannelKind = terrain ? 1u : 0u
                };
                // A failed send of a successful response is only reported through
                // CircuitTicketProblem and is not retried.
                if (!m_messages.TrySend(context.ClientId, MessageType.CircuitTicketResponse, response.ToByteArray()))
                    CircuitTicketProblem?.Invoke("附属 ticket 回执发送失败（clientId=" + context.ClientId + "）");
            }
            catch (Exception e)
            {
                // message is non-null here, because a null message returned from the locked check
                // before the try.
                SendCircuitTicketError(context.ClientId, message.RequestId, terrain,
                    e.GetType().Name + ": " + e.Message);
                CircuitTicketProblem?.Invoke("电路 ticket 签发失败（clientId=" + context.ClientId + "，"
                    + e.GetType().Name + "）");
            }
        }

        /// <summary>
        /// Non-positive ids are dropped silently, a null reason becomes a fixed placeholder, and
        /// the send result is ignored, so errors are sent at most once.
        /// </summary>
        void SendCircuitTicketError(int clientId, ulong requestId, bool terrain, string reason)
        {
            if (clientId <= 0)
                return;
            var response = new CircuitTicketResponse
            {
                RequestId = requestId,
                Error = reason ?? "unknown-ticket-error",
                ChannelKind = terrain ? 1u : 0u
            };
            m_messages.TrySend(clientId, MessageType.CircuitTicketResponse, response.ToByteArray());
        }

        /// <summary>
        /// Touches no shared state, so it answers without m_gate; the nonce is copied unchanged so
        /// the client can pair the Pong with its Ping.
        /// </summary>
        void OnPing(MessageContext context, Ping message)
        {
            if (message == null)
                return;
            var pong = new Pong { Nonce = message.Nonce };
            m_messages.TrySend(context.ClientId, MessageType.Pong, pong.ToByteArray());
        }

        /// <summary>
        /// Like the other report handlers, holds m_gate across state lookup and handling, so a
        /// handler sees consistent client and session state.
        /// </summary>
        void OnInterest(MessageContext context, InterestUpdate message)
        {
            lock (m_gate)
            {
                var st = GetOrCreateState(context.ClientId);
                HandleInterest(st, message);
            }
        }

        void OnTopLayerMismatchReport(MessageContext context, TopLayerMismatchReport message)
        {
            lock (m_gate)
            {
                var st = GetOrCreateState(context.ClientId);
                HandleTopLayerMismatchReport(st, message);
            }
        }

        void OnDigestReport(MessageContext context, ChunkDigestReport message)
        {
            lock (m_gate)
            {
                var st = GetOrCreateState(context.ClientId);
                HandleDigestReport(st, message);
            }
        }

        void OnTopLayerDigestReport(MessageContext context, TopLayerDigestReport message)
        {
            lock (m_gate)
            {
                var st = GetOrCreateState(context.ClientId);
                HandleTopLayerDigestReport(st, message);
            }
        }

        void OnClientChunks(MessageContext context, ClientChunks message)
        {
            lock (m_gate)
            {
                var st = GetOrCreateState(context.ClientId);
                HandleClientChunks(st, message);
            }
        }

        void OnCatchUp(MessageContext context, CatchUp message)
        {
            lock (m_gate)
            {
                var st = GetOrCreateState(context.ClientId);
                HandleCatchUpMessage(st, message);
            }
        }

        // 客户端 VerifyChunks → 丢弃 + 日志：验证由服务端发起，到达就是对端 bug；
        // 静默丢弃会把普通协议 bug 显示成成功验证，因此必须可见。
        void OnVerifyChunksFromClient(MessageContext context, VerifyChunks message)
        {
            lock (m_gate)
            {
                var st = GetOrCreateState(context.ClientId);
                CatchUpProblem?.Invoke("客户端 clientId=" + st.Id + "（" + DisplayName(st)
                    + "）发来不该由客户端发送的 VerifyChunks → 丢弃（协议方向错误，计入日志）");
            }
        }

        /// <summary>
        /// The reason text is built before the lock. ApprovalPending is read before
        /// NoteSessionDeparture and ReleaseWindow run, and before the entry is removed, because the
        /// State is gone from m_clients afterwards.
        /// </summary>
        void OnBye(MessageContext context, Bye message)
        {
            string why = "主动断开（Bye" + (string.IsNullOrEmpty(message.Reason) ? "" : "：" + message.Reason) + "）";
            lock (m_gate)
            {
                var st = GetOrCreateState(context.ClientId);
                bool wasPending = st.ApprovalPending;
                NoteSessionDeparture(st, why);
                ReleaseWindow(st);
                m_clients.Remove(context.ClientId);
                // PendingApprovalAborted fires inside the lock, only for clients still awaiting
                // approval; ClientLost fires after release, so its handlers run without m_gate
                // held.
                if (wasPending)
                    PendingApprovalAborted?.Invoke(context.ClientId);
            }
            ClientLost?.Invoke(context.ClientId, why);
        }

        /// <summary>
        /// An unknown client id yields false rather than an error.
        /// </summary>
        public bool WasRejoin(int clientId)
        {
            lock (m_gate) return m_clients.TryGetValue(clientId, out var st) && st.Rejoin;
        }

        /// <summary>
        /// A null target returns 0 untouched. Otherwise target is cleared under the lock before
        /// lookup, so an unknown client leaves it empty and returns 0, and a known one gets a copy
        /// of its KnownRecords.
        /// </summary>
        public int CaptureKnownRecordHashes(int clientId,
            List<LanriZo.Players.RecordHashRef> target)
        {
            if (target == null)
                return 0;
            lock (m_gate)
            {
                target.Clear();
                if (!m_clients.TryGetValue(clientId, out var st))
                    return 0;
                target.AddRange(st.KnownRecords);
                return target.Count;
            }
        }

        /// <summary>
        /// Returns the first entry whose key matches ordinally. A stored hash of 0 counts as
        /// absent: hash is set to 0 and false is returned. A null or empty key returns false
        /// without taking the lock.
        /// </summary>
        public bool TryGetKnownRecordHash(int clientId, string recordKey, out ulong hash)
        {
            hash = 0;
            if (string.IsNullOrEmpty(recordKey))
                return false;
            lock (m_gate)
            {
                if (!m_clients.TryGetValue(clientId, out var st))
                    return false;
                for (int i = 0; i < st.KnownRecords.Count; i++)
                {
                    if (!string.Equals(st.KnownRecords[i].RecordKey, recordKey, StringComparison.Ordinal))
                        continue;
                    hash = st.KnownRecords[i].Hash;
                    return hash != 0;
                }
                return false;
            }
        }

        /// <summary>
        /// Both outputs are zeroed first and stay zero whenever the client is unknown or its window
        /// is not valid.
        /// </summary>
        public bool TryGetClientRange(int clientId, out ChunkKey center, out int radius)
        {
            lock (m_gate)
            {
                center = default;
                radius = 0;
                if (!m_clients.TryGetValue(clientId, out var st) || !st.WindowValid)
                    return false;
                center = st.Center;
                radius = st.Radius;
                return true;
            }
        }

        /// <summary>
        /// target is cleared before the lock, so every early return leaves it empty. Chunks are
        /// copied only when the State is still its session's current one for this id, which rules
        /// out a stale connection reading a newer one's memory.
        /// </summary>
        public int CaptureClientMemoryChunks(int clientId, List<ChunkKey> target)
        {
            if (target == null)
                return 0;
            target.Clear();
            lock (m_gate)
            {
                if (!m_clients.TryGetValue(clientId, out State st)
                    || st.Session == null
                    || st.Session.CurrentClientId != clientId
                    || !ReferenceEquals(CurrentStateOf(st.Session), st))
                {
                    return 0;
                }
                target.AddRange(st.Session.MemoryChunks);
            }
            // Sorts outside the lock by X and then Z, so (1,5), (0,9), (1,2) becomes (0,9), (1,2),
            // (1,5).
            target.Sort((a, b) => a.X == b.X ? a.Z.CompareTo(b.Z) : a.X.CompareTo(b.X));
            return target.Count;
        }

        /// <summary>
        /// Any known client returns true: the session's StableKey when it is non-empty, otherwise
        /// the degraded key built from the client id. Only an unknown id returns false.
        /// </summary>
        public bool TryGetClientUserKey(int clientId, out string userKey)
        {
            lock (m_gate)
            {
                userKey = string.Empty;
                if (!m_clients.TryGetValue(clientId, out var st))
                    return false;
                if (st.Session != null && !string.IsNullOrEmpty(st.Session.StableKey))
                {
                    userKey = st.Session.StableKey;
                    return true;
                }
                userKey = PlayerSessionKeys.DegradedKeyOf(clientId);
                return true;
            }
        }

        public event Action<int, string, string> ClientJoined;
        public event Action<string> ReportUnresolved;
        public event Action<string> PendingTrace;
        public event Action<int, string> ClientLost;
        public event Action<string> SessionTrace;
        public event Action<string> SessionProblem;
        public event Action<string> ClientChunkSetTrace;
        public event Action<string> ClientChunkSetProblem;
        public IHelloProfileGate ProfileGate { get; set; }
        public IJoinApprovalDecider JoinApproval { get; set; }
        public Func<int, bool> WorldDownloadPauseFilter { get; set; }
        /// <summary>
        /// Approve and reject both go through ResolveJoinApproval; a null reject reason becomes an
        /// empty string.
        /// </summary>
        public void ApproveJoin(int clientId) => ResolveJoinApproval(clientId, true, string.Empty);
        public void RejectJoin(int clientId, string reason) =>
            ResolveJoinApproval(clientId, false, reason ?? string.Empty);

        public uint MultiplayerProtocolVersion { get; set; }

        public long CurrentChangeSequence
        {
            get
            {
                lock (m_gate) return m_changeSequence;
            }
        }

        /// <summary>
        /// Chunks with no recorded change report 0.
        /// </summary>
        public long CurrentChangeSequenceForChunk(ChunkKey key)
        {
            lock (m_gate)
                return m_chunkChangeSequence.TryGetValue(key, out long sequence) ? sequence : 0;
        }

        /// <summary>
        /// With an empty journal this returns the global counter plus one. At counter 40 that is
        /// 41, so a caller comparing a start sequence against it treats nothing at or below 40 as
        /// retained.
        /// </summary>
        public long FirstRetainedSequence
        {
            get
            {
                lock (m_gate)
                    return m_changeJournal.Count > 0 ? m_changeJournal.Peek().Sequence : m_changeSequence + 1;
            }
        }

        public event Action<string> RejoinTrace;
        public event Action<string> CatchUpTrace;
        public event Action<string> CatchUpProblem;
    }
}
