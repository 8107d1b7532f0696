/*
 * Keeps a client's terrain in agreement with a host by exchanging chunk digests, verdicts, resync
 * snapshots and live cell changes over one message channel. Host frames arrive through registered
 * handlers, which mostly record state or enqueue work. Tick then drains those queues every frame
 * under per-tick budgets: it applies resync parts, turns chunks into top-layer and full-footprint
 * jobs on a background pool, sends reports, and sends the client's memory-chunk set. Per-chunk
 * sets stamped with generation numbers let unload, free and world replacement discard stale
 * asynchronous work. The expected order is SendHello, HelloAck handling, then repeated Tick calls,
 * with a catch-up exchange after an accepted rejoin.
 */
using System;
using System.Collections.Generic;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Telemetry;
using LanriZo.Protocol.Terrain;
using ProtoTopLayerDigestKind = LanriZo.Protocol.Terrain.TopLayerDigestKind;
using ProtoChunkDigestReport = LanriZo.Protocol.Terrain.ChunkDigestReport;
using ProtoChunkDigestVerdict = LanriZo.Protocol.Terrain.ChunkDigestVerdict;
using ProtoTopLayerDigestVerdict = LanriZo.Protocol.Terrain.TopLayerDigestVerdict;
using ProtoChunkKey = LanriZo.Protocol.Terrain.ChunkKey;
using ProtoVerifyChunks = LanriZo.Protocol.Terrain.VerifyChunks;
using Engine;
using Google.Protobuf;

namespace LanriZo.Terrain
{
    public sealed class TerrainSyncClient
    {
        /// <summary>
        /// World adapter queried for contents and resident lists. Optional abilities (packed cells,
        /// top-layer arrays, stability, raw or trimming writers, diagnostics) are detected with
        /// type tests at each use. A world lacking one takes a fallback path or, for full digests,
        /// throws.
        /// </summary>
        private readonly ITerrainWorld m_world;
        /// <summary>
        /// Per-chunk freshness tracker (Fresh, Stale, Unverified and others). Verdicts, NotReady
        /// answers and forced resets all go through it. Its MaxRetries is copied from the options
        /// in the constructor.
        /// </summary>
        private readonly ChunkLoadVerifier m_verifier = new ChunkLoadVerifier();
        /// <summary>
        /// Last full-digest value per chunk drained from the pool. HandleVerdict passes it as the
        /// reported hash, and SendQueuedReports swaps a queued hash for it when they differ. An
        /// absent entry reads as 0.
        /// </summary>
        private readonly Dictionary<ChunkKey, uint> m_localHashes = new Dictionary<ChunkKey, uint>();
        /// <summary>
        /// Time each chunk's report was queued. A Match on a non-footprint verdict turns it into
        /// m_lastVerifyMs and m_maxVerifyMs and removes it.
        /// </summary>
        private readonly Dictionary<ChunkKey, long> m_reportSentMs = new Dictionary<ChunkKey, long>();
        private readonly TcpTerrainClient m_channel;
        private readonly TerrainSyncOptions m_options;
        private readonly MessageChannel m_messages;
        /// <summary>
        /// Chunks whose final-footprint digest the host accepted. This may be a set shared with the
        /// caller; this class both adds to it and clears it.
        /// </summary>
        private readonly ISet<ChunkKey> m_footprintVerified;
        private readonly Dictionary<ChunkKey, ChunkKey> m_unused = new Dictionary<ChunkKey, ChunkKey>();
        /// <summary>
        /// Parts still expected for a multi-part resync, computed from part index and count and
        /// removed when the final part lands.
        /// </summary>
        private readonly Dictionary<ChunkKey, int> m_pendingParts = new Dictionary<ChunkKey, int>();
        /// <summary>
        /// Whether any part of the current multi-part resync changed a cell. It is read when the
        /// last part lands, so CompleteResyncChunk learns whether the chunk actually changed.
        /// </summary>
        private readonly Dictionary<ChunkKey, bool> m_resyncChangedChunks = new Dictionary<ChunkKey, bool>();
        /// <summary>
        /// Full-digest reports waiting to be sent, in FIFO order; only final-footprint entries are
        /// ever queued here.
        /// </summary>
        private readonly Queue<DigestEntry> m_reportQueue = new Queue<DigestEntry>();
        /// <summary>
        /// Top-layer reports waiting to be sent, one message per entry.
        /// </summary>
        private readonly Queue<TopLayerReportItem> m_topLayerReportQueue = new Queue<TopLayerReportItem>();
        /// <summary>
        /// Top-layer jobs waiting for pool capacity; the head stays queued while the pool refuses
        /// work.
        /// </summary>
        private readonly Queue<TopLayerWork> m_topLayerWorkQueue = new Queue<TopLayerWork>();
        /// <summary>
        /// Background digest workers. Submissions may be refused, which leaves the queue head for
        /// the next tick; finished jobs come back through DrainCompleted.
        /// </summary>
        private readonly ChunkDigestPool m_digestPool = new ChunkDigestPool(20, 4);
        /// <summary>
        /// Scratch list reused by DrainDigestResults for each batch of finished jobs.
        /// </summary>
        private readonly List<DigestWorkResult> m_digestResults = new List<DigestWorkResult>(32);
        /// <summary>
        /// Keeps at most one top-layer job per chunk. A key is added when work is queued and
        /// removed when its result drains or the job is dropped.
        /// </summary>
        private readonly HashSet<ChunkKey> m_topLayerQueued = new HashSet<ChunkKey>();
        /// <summary>
        /// Marks outstanding top-layer work that began as Initial, so the drained result is
        /// reported to the host as Initial.
        /// </summary>
        private readonly HashSet<ChunkKey> m_topLayerInitialQueued = new HashSet<ChunkKey>();
        /// <summary>
        /// FIFO of chunks awaiting a full final-footprint digest; the set below keeps each chunk to
        /// one queue entry.
        /// </summary>
        private readonly Queue<ChunkKey> m_footprintFullQueue = new Queue<ChunkKey>();
        private readonly HashSet<ChunkKey> m_footprintFullQueued = new HashSet<ChunkKey>();
        /// <summary>
        /// Chunks whose final-footprint digest was queued for report and has not been answered yet.
        /// Membership blocks another footprint submission for the chunk.
        /// </summary>
        private readonly HashSet<ChunkKey> m_footprintAwaitingVerdict = new HashSet<ChunkKey>();
        /// <summary>
        /// Chunks given a FinalFootprint resync whose host top-layer Confirmed verdict is still
        /// awaited before the footprint counts as settled.
        /// </summary>
        private readonly HashSet<ChunkKey> m_footprintResyncPending = new HashSet<ChunkKey>();
        /// <summary>
        /// Footprint chunks edited after a full digest was submitted or queued. Such a result or
        /// queued report is discarded and the chunk goes back on the footprint queue.
        /// </summary>
        private readonly HashSet<ChunkKey> m_fullDigestDirty = new HashSet<ChunkKey>();
        /// <summary>
        /// Chunks with a full digest submitted to the pool and not yet drained.
        /// </summary>
        private readonly HashSet<ChunkKey> m_fullInFlight = new HashSet<ChunkKey>();
        /// <summary>
        /// Chunks with a top-layer confirmation job queued whose result has not drained yet.
        /// </summary>
        private readonly HashSet<ChunkKey> m_topConfirmationQueued = new HashSet<ChunkKey>();
        /// <summary>
        /// Chunks whose confirmation report was sent, or that the host answered Pending. They await
        /// Confirmed or NotReady.
        /// </summary>
        private readonly HashSet<ChunkKey> m_topConfirmationAwaiting = new HashSet<ChunkKey>();
        /// <summary>
        /// Chunks edited while top-layer work was outstanding. The next drained top-layer result
        /// for them is discarded and a fresh local refresh is submitted.
        /// </summary>
        private readonly HashSet<ChunkKey> m_topLayerDirty = new HashSet<ChunkKey>();
        /// <summary>
        /// Confirmation purpose remembered per chunk, so a NotReady answer can resubmit the same
        /// purpose.
        /// </summary>
        private readonly Dictionary<ChunkKey, uint> m_topConfirmationPurpose = new Dictionary<ChunkKey, uint>();
        /// <summary>
        /// Generation stamped on each pool job. OnChunkUnloaded and OnMemoryChunkFreed bump it, so
        /// results computed for an earlier residency fail the equality test in DrainDigestResults
        /// and are ignored.
        /// </summary>
        private readonly Dictionary<ChunkKey, int> m_digestQueueGeneration = new Dictionary<ChunkKey, int>();
        /// <summary>
        /// Pending NotReady re-checks with due time, attempt count and purpose;
        /// FlushDueNotReadyRetries flushes them.
        /// </summary>
        private readonly Dictionary<ChunkKey, NotReadyRetry> m_notReadyRetries = new Dictionary<ChunkKey, NotReadyRetry>();
        /// <summary>
        /// Digest FIFO. The set below is the authority, so a dequeued key missing from the set is a
        /// leftover and is skipped.
        /// </summary>
        private readonly Queue<ChunkKey> m_digestQueue = new Queue<ChunkKey>();
        private readonly HashSet<ChunkKey> m_digestQueued = new HashSet<ChunkKey>();
        /// <summary>
        /// Hash-refresh FIFO for edited chunks, paired with a membership set. SendQueuedReports
        /// also reads that set to spot entries that were edited after queueing.
        /// </summary>
        private readonly Queue<ChunkKey> m_dirtyQueue = new Queue<ChunkKey>();
        private readonly HashSet<ChunkKey> m_dirtyQueued = new HashSet<ChunkKey>();
        /// <summary>
        /// Latest client top-layer height and block hashes. They are filled by drained top-layer
        /// results or by synchronous capture, and sent with full-digest reports.
        /// </summary>
        private readonly Dictionary<ChunkKey, uint> m_topHeightHashes = new Dictionary<ChunkKey, uint>();
        private readonly Dictionary<ChunkKey, uint> m_topBlockHashes = new Dictionary<ChunkKey, uint>();
        /// <summary>
        /// Chunks with a top-layer mismatch report sent and no TopLayerFix yet; membership prevents
        /// duplicate reports.
        /// </summary>
        private readonly HashSet<ChunkKey> m_topLayerAwaitingFix = new HashSet<ChunkKey>();
        /// <summary>
        /// Chunks whose top layer the host has Confirmed. QueueFootprintVerification requires this
        /// before a full footprint digest is taken.
        /// </summary>
        private readonly HashSet<ChunkKey> m_topLayerSyncConfirmed = new HashSet<ChunkKey>();
        private string m_reportsDeferredNotStableLoggedReason = string.Empty;
        /// <summary>
        /// Scan time at which HealStuckStaleChunks first saw each memory chunk in the Stale state.
        /// </summary>
        private readonly Dictionary<ChunkKey, long> m_staleSinceMs = new Dictionary<ChunkKey, long>();
        /// <summary>
        /// Received resync parts awaiting application, in arrival order.
        /// </summary>
        private readonly Queue<ResyncJob> m_resyncQueue = new Queue<ResyncJob>();
        /// <summary>
        /// Resync generation per chunk, bumped on unload only while parts are queued. A job whose
        /// captured generation differs is dropped.
        /// </summary>
        private readonly Dictionary<ChunkKey, int> m_chunkGeneration = new Dictionary<ChunkKey, int>();
        /// <summary>
        /// Number of queued resync jobs per chunk. When it reaches zero, ReleaseQueuedPart removes
        /// both this entry and the generation.
        /// </summary>
        private readonly Dictionary<ChunkKey, int> m_queuedParts = new Dictionary<ChunkKey, int>();
        /// <summary>
        /// Scratch list reused by SendQueuedReports for one report window.
        /// </summary>
        private readonly List<DigestEntry> m_reportBatch = new List<DigestEntry>();
        /// <summary>
        /// Chunks already announced as not stable. The set is cleared on unload, so a reloaded
        /// chunk can be announced again.
        /// </summary>
        private readonly HashSet<ChunkKey> m_notStableLogged = new HashSet<ChunkKey>();
        private const string MessageOwner = "terrain-sync-client";
        /// <summary>
        /// Caps the known-record hashes sent in Hello. It is also the entry count per ClientChunks
        /// message, for both full-set parts and deltas.
        /// </summary>
        private const int MaxKnownRecordHashesPerHello = 64;
        private const int PingIntervalMs = 500;
        /// <summary>
        /// Local mirror of the chunks the engine holds in memory, including ones without final
        /// contents. It scopes forced verifications and is what gets reported to the host.
        /// </summary>
        private readonly HashSet<ChunkKey> m_memoryChunks = new HashSet<ChunkKey>();
        /// <summary>
        /// Latest loaded or unloaded state per chunk that has not been sent as a delta yet. A later
        /// event for the same key overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<ChunkKey, bool> m_clientChunkDeltaPending = new Dictionary<ChunkKey, bool>();
        /// <summary>
        /// Encoded full-set parts. The parallel list below holds each part's entry count, and
        /// m_clientChunkFullPartIndex points at the next part to send.
        /// </summary>
        private readonly List<byte[]> m_clientChunkFullParts = new List<byte[]>();
        private readonly List<int> m_clientChunkFullPartEntries = new List<int>();
        private readonly List<ClientChunkEntry> m_clientChunkEntryBuffer = new List<ClientChunkEntry>(MaxKnownRecordHashesPerHello);
        /// <summary>
        /// Highest sequence the current replay is expected to reach, or -1 when there is no replay
        /// target. While a replay is active, live changes above it are held.
        /// </summary>
        private long m_replayTargetSequence = -1;
        /// <summary>
        /// Live cell changes held during a replay window. They are applied in sequence order when
        /// the window closes at a barrier.
        /// </summary>
        private readonly List<HeldChange> m_heldChanges = new List<HeldChange>();
        /// <summary>
        /// FIFO of forced verifications, with a membership set and optional not-before times. An
        /// entry without a due time is processed as soon as it reaches the head.
        /// </summary>
        private readonly Queue<ChunkKey> m_memoryVerifyQueue = new Queue<ChunkKey>();
        private readonly HashSet<ChunkKey> m_memoryVerifyQueued = new HashSet<ChunkKey>();
        private readonly Dictionary<ChunkKey, long> m_memoryVerifyDueMs = new Dictionary<ChunkKey, long>();
        /// <summary>
        /// Last change sequence applied to each resident chunk. It is seeded from the session value
        /// on load and raised by cell changes and by final resync parts.
        /// </summary>
        private readonly Dictionary<ChunkKey, long> m_chunkChangeSequence = new Dictionary<ChunkKey, long>();
        /// <summary>
        /// Host head to reach during catch-up; -1 until a Begin or Barrier sets it.
        /// </summary>
        private long m_catchUpTargetSequence = -1;
        private string m_requeueReason = string.Empty;
        private string m_lastResidentRequeueReason = string.Empty;
        /// <summary>
        /// Mismatch count per chunk, used for hotspot logs and snapshot counts. It is cleared on a
        /// non-footprint Match and on unload.
        /// </summary>
        private readonly Dictionary<ChunkKey, int> m_mismatchCounts = new Dictionary<ChunkKey, int>();
        /// <summary>
        /// Consecutive retry attempts per chunk. Exceeding the configured cap puts the chunk in the
        /// suppressed set.
        /// </summary>
        private readonly Dictionary<ChunkKey, MismatchRetryState> m_mismatchRetries = new Dictionary<ChunkKey, MismatchRetryState>();
        /// <summary>
        /// Backoff deadline for re-verifying a chunk whose resync was discarded as superseded or
        /// empty.
        /// </summary>
        private readonly Dictionary<ChunkKey, long> m_discardRefreshDueMs = new Dictionary<ChunkKey, long>();
        /// <summary>
        /// Chunks whose retry allowance is spent. Most automatic re-verification paths skip them
        /// until ResetMismatchRetry lifts the flag.
        /// </summary>
        private readonly HashSet<ChunkKey> m_mismatchSuppressed = new HashSet<ChunkKey>();

        /// <summary>
        /// Monotonic source for digest generations; each new value is larger than any value stamped
        /// before.
        /// </summary>
        private int m_nextDigestGeneration;
        private long m_reportsSent;
        private long m_match;
        private long m_mismatch;
        private long m_resyncApplied;
        private long m_resyncVerified;
        private long m_cellChanges;
        private long m_retries;
        private TerrainResyncDiagnosticWindow m_resyncDiagnostics;
        private long m_reReports;
        private long m_abandoned;
        private long m_lastVerifyMs;
        private long m_maxVerifyMs;
        private long m_topLayerChecks;
        private long m_topLayerMatches;
        private long m_topLayerMismatches;
        private long m_topLayerReportsSent;
        private long m_topLayerFixesReceived;
        private long m_topLayerFixCellsApplied;
        private long m_topLayerFixEscalations;
        private long m_topLayerUnavailable;
        private long m_topLayerConvergeUnreported;
        private long m_reportsDeferredNotStable;
        private long m_clientHashZero;
        private long m_staleHealed;
        private long m_lastStaleHealMs;
        private long m_lastStaleHealLogMs;
        private long m_digestsComputed;
        private long m_digestsDroppedUnloaded;
        private long m_hashRefreshes;
        private long m_digestsDeferredNotStable;
        private long m_verdictsStaleSkipped;
        private long m_lastNotStableLogMs;
        private long m_hashRefreshesDroppedUnloaded;
        private long m_resyncDroppedUnloaded;
        private long m_resyncDecodeFailures;
        private long m_reportEntriesSent;
        private long m_reportsDroppedUnloaded;
        private long m_reportSendDeferrals;
        private long m_reportsDeferredNotReady;
        private int m_digestsThisTick;
        private int m_reportsThisTick;
        private int m_resyncAppliedThisTick;
        /// <summary>
        /// Tick time at which the queues first became non-empty; 0 while they are empty.
        /// </summary>
        private long m_saturatedSinceMs;
        private long m_lastSaturationLogMs;
        private long m_lastDecodeFailureLogMs;
        private long m_decodeFailuresSinceLog;
        /// <summary>
        /// Next full-set part to send; the set is finished when this reaches the part count.
        /// </summary>
        private int m_clientChunkFullPartIndex;
        private int m_clientChunkFullSetId;
        /// <summary>
        /// Last ticket request ids. Each request increments its own counter, and responses carrying
        /// another id are ignored.
        /// </summary>
        private ulong m_circuitTicketRequestId;
        private ulong m_terrainTicketRequestId;
        private long m_clientChunkFullSetsSent;
        private long m_clientChunkMessagesSent;
        private long m_clientChunkEntriesSent;
        private long m_clientChunkDeltaMessagesSent;
        private long m_clientChunkSendDeferrals;
        private int m_clientChunkMessagesThisTick;
        /// <summary>
        /// Delivery index of the previous CellChange on this connection, used to detect gaps.
        /// </summary>
        private long m_lastDeliveryIndex;
        private bool m_deliveryIndexSeen;
        private long m_deliveryGaps;
        private long m_lastDeliveryGapLogMs;
        private long m_outOfOrderChanges;
        private long m_lastOutOfOrderLogMs;
        private long m_cellChangesDroppedNotReady;
        private long m_cellChangesSkippedNotHeld;
        private long m_lastNotReadyChangeLogMs;
        private bool m_oldHostDeliveryIndexLogged;
        /// <summary>
        /// True while a catch-up replay window is open. During the window, live changes above
        /// m_replayTargetSequence are held.
        /// </summary>
        private bool m_replayActive;
        private long m_replayStartedMs;
        private bool m_replayStuckLogged;
        private long m_heldLiveAdded;
        private long m_heldLiveDropped;
        private long m_lastHoldOverflowLogMs;
        private long m_memoryVerifySent;
        private long m_memoryVerifyDeferred;
        private long m_memoryVerifyDroppedUnloaded;
        private long m_memoryVerifySkipped;
        private int m_memoryVerifyThisTick;
        private bool m_interestKnown;
        private long m_resyncDroppedSuperseded;
        private long m_lastResyncSupersededLogMs;
        private long m_verifyRequestsReceived;
        private long m_verifyRequestChunks;
        private long m_verifyRequestMalformed;
        /// <summary>
        /// Highest change sequence applied this session. It is sent in Hello and Request frames and
        /// compared against host heads and watermarks.
        /// </summary>
        private long m_lastAppliedChangeSequence;
        /// <summary>
        /// Remembers whether the last Hello claimed an existing world, so HelloAck can tell a
        /// refused rejoin from a fresh join.
        /// </summary>
        private bool m_helloClaimedRejoin;
        private long m_catchUpRequestSentMs;
        private int m_catchUpRequestAttempts;
        private bool m_catchUpBeginReceived;
        private bool m_catchUpBarrierReceived;
        private bool m_catchUpCompleted;
        private bool m_catchUpRejectedOnce;
        private long m_catchUpAppliedChanges;
        private long m_catchUpMessages;
        private long m_catchUpBarrierMs;
        private long m_cellChangeBatchesWithoutSequence;
        private long m_cellChangeSequenceMalformed;
        private bool m_oldHostSequenceLogged;
        /// <summary>
        /// Holds the tick time of the last barrier-wait log; 0 before any.
        /// </summary>
        private long m_catchUpWaitTimeoutLogged;
        private bool m_catchUpNoResponseLogged;
        private bool m_catchUpAppliedSent;
        private bool m_catchUpSendFailureLogged;
        private bool m_catchUpAppliedSendFailureLogged;
        /// <summary>
        /// Set by ArmResidentRequeue and cleared once TryRequeueResidentChunks performs its pass.
        /// </summary>
        private bool m_requeueResidentsArmed;
        private long m_residentRequeues;
        private long m_residentRequeuedChunks;
        private int m_lastResidentRequeueCount;
        private long m_residentRequeueSkipped;
        private long m_residentRequeueDeferred;
        private long m_lastResidentRequeueLogMs;
        private long m_worldReplaceClearedWork;
        private long m_leavesFixApplied;
        private long m_leavesFixCells;
        private long m_topLayerTrimmedCells;
        private long m_topLayerTrimUnavailable;
        /// <summary>
        /// Start of the current one-second counting bucket; 0 until the first update.
        /// </summary>
        private long m_secondBucketStartedMs;
        private int m_reportsInSecond;
        private int m_matchInSecond;
        private int m_mismatchInSecond;
        private int m_resyncReceivedInSecond;
        private int m_resyncAppliedInSecond;
        private int m_reportsPerSecond;
        private int m_reportsPerSecondPeak;
        private int m_matchPerSecond;
        private int m_mismatchPerSecond;
        private int m_resyncReceivedPerSecond;
        private int m_resyncAppliedPerSecond;
        private long m_lastMismatchHotspotLogMs;
        private long m_verifyNotStarted;
        private long m_lastVerifyNotStartedLogMs;
        private long m_verifyNotStartedSinceLog;
        private long m_convergedChunks;
        private long m_resyncRefreshedAfterDiscard;
        private long m_resyncDeferredNotReady;
        private long m_resyncEmptySnapshots;
        private long m_mismatchRetrySuppressedVerifications;
        private long m_discardRefreshDeferred;
        private long m_discardRefreshSkipped;
        private long m_reportHashesRefreshed;
        private long m_mismatchRetryExhaustedCount;
        private long m_notReadyRetriesDeferred;
        private long m_resyncDeferredUntilMs;
        private long m_lastResyncEmptyLogMs;

        /// <summary>
        /// These events are raised synchronously from message handlers or Tick and carry
        /// human-readable text; nothing in this class depends on their subscribers.
        /// </summary>
        public event Action<string> ClientChunkSetFailed;
        public event Action<string> Saturated;
        public event Action<string> DecodeFailed;
        public event Action<string> CatchUpTrace;
        public event Action<string> CatchUpProblem;
        public event Action<string, bool> RejoinRejected;
        public event Action<string> CatchUpRejected;
        public event Action<string> ResidentRequeue;
        public event Action<string> RepeatedMismatch;
        public event Action<string> VerifyNotStarted;
        public event Action<string> MismatchRetryExhausted;

        /// <summary>
        /// Starts at 2 and changes only after SendInterest has sent the clamped value.
        /// </summary>
        public int ViewRadius { get; private set; } = 2;

        public string MultiplayerModVersion { get; set; } = string.Empty;
        public string MultiplayerProtocolHash { get; set; } = string.Empty;
        public string MultiplayerBuildFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Tickets are 32 bytes when issued and empty otherwise; the matching error string explains
        /// the empty case.
        /// </summary>
        public byte[] CircuitTicket { get; private set; } = Array.Empty<byte>();
        public string CircuitTicketError { get; private set; } = string.Empty;
        public byte[] TerrainTicket { get; private set; } = Array.Empty<byte>();
        public string TerrainTicketError { get; private set; } = string.Empty;
        public string ProfileRequiredReason { get; private set; } = string.Empty;
        /// <summary>
        /// Stays -1 until a HelloAck that is neither kicked nor rejected supplies the host-assigned
        /// id.
        /// </summary>
        public int LocalClientId { get; private set; } = -1;
        public string HostSessionId { get; private set; } = string.Empty;
        public string RejoinReason { get; private set; } = string.Empty;
        public string CatchUpRejectReason { get; private set; } = string.Empty;
        /// <summary>
        /// Stays -1 until a matching Pong yields a round trip between 0 and 5000 ms.
        /// </summary>
        public int RoundTripMs { get; private set; } = -1;
        /// <summary>
        /// Scratch collections reused by HealStuckStaleChunks, so each scan allocates nothing.
        /// </summary>
        private readonly HashSet<ChunkKey> m_staleHealScratch = new HashSet<ChunkKey>();
        private readonly List<ChunkKey> m_staleHealSinceRemove = new List<ChunkKey>();

        /// <summary>
        /// world and channel are required; every other argument has a default. When attachToChannel
        /// is false, frames do not arrive on their own and the owner must pass each one to
        /// ProcessFrame.
        /// </summary>
        public TerrainSyncClient(ITerrainWorld world, TcpTerrainClient channel, TerrainSyncOptions options = null, bool attachToChannel = true, MessageChannel messages = null, TerrainResyncDiagnosticWindow resyncDiagnostics = null, ISet<ChunkKey> footprintVerified = null)
        {
            m_world = world ?? throw new ArgumentNullException(nameof(world));
            m_channel = channel ?? throw new ArgumentNullException(nameof(channel));
            m_options = options ?? new TerrainSyncOptions();
            m_footprintVerified = footprintVerified ?? new HashSet<ChunkKey>();
            if (resyncDiagnostics != null)
            {
                m_resyncDiagnostics = resyncDiagnostics;
            }
            m_verifier.MaxRetries = m_options.MaxRetries;
            // The default channel routes a send to the host only when the client id is 0; a send
            // to any other id reports failure without sending.
            m_messages = messages ?? new MessageChannel(
                new MessageRegistry(),
                (clientId, type, payload) => clientId == 0 && m_channel.TrySend(type, payload),
                MessageOwner);
            // Handlers must be registered before frames can arrive, which is why this precedes the
            // FrameReceived subscription.
            RegisterMessages();
            if (attachToChannel)
            {
                m_channel.FrameReceived += OnFrame;
            }
        }

        /// <summary>Dispatches an already-controlled frame through the terrain/session message dispatcher.</summary>
        public void ProcessFrame(in ReceivedFrame frame)
        {
            // Same dispatch path as the FrameReceived subscription made in the constructor.
            OnFrame(frame);
        }

        public MessageChannel Messages => m_messages;

        /// <summary>
        /// First removes any handlers registered under this owner, so calling this again on a
        /// shared registry replaces them rather than adding duplicates. Each message type is then
        /// mapped to one parser and one handler.
        /// </summary>
        private void RegisterMessages()
        {
            MessageRegistry messages = m_messages.Registry;
            messages.UnregisterOwner(MessageOwner);
            messages.Register<HelloAck>((ushort)MessageType.HelloAck, HelloAck.Parser,
                new DelegateMessageHandler<HelloAck>(OnHelloAck), MessageOwner);
            messages.Register<CircuitTicketResponse>((ushort)MessageType.CircuitTicketResponse, CircuitTicketResponse.Parser,
                new DelegateMessageHandler<CircuitTicketResponse>(OnCircuitTicketResponse), MessageOwner);
            messages.Register<ChunkVerdict>((ushort)MessageType.ChunkVerdict, ChunkVerdict.Parser,
                new DelegateMessageHandler<ChunkVerdict>(OnVerdict), MessageOwner);
            messages.Register<ProtoTopLayerDigestVerdict>((ushort)MessageType.TopLayerDigestVerdict, ProtoTopLayerDigestVerdict.Parser,
                new DelegateMessageHandler<ProtoTopLayerDigestVerdict>(OnTopLayerDigestVerdict), MessageOwner);
            messages.Register<TopLayerFix>((ushort)MessageType.TopLayerFix, TopLayerFix.Parser,
                new DelegateMessageHandler<TopLayerFix>(OnTopLayerFix), MessageOwner);
            messages.Register<ChunkResync>((ushort)MessageType.ChunkResync, ChunkResync.Parser,
                new DelegateMessageHandler<ChunkResync>(OnResync), MessageOwner);
            messages.Register<CellChange>((ushort)MessageType.CellChange, CellChange.Parser,
                new DelegateMessageHandler<CellChange>(OnCellChange), MessageOwner);
            messages.Register<CatchUp>((ushort)MessageType.CatchUp, CatchUp.Parser,
                new DelegateMessageHandler<CatchUp>(OnCatchUp), MessageOwner);
            messages.Register<ProtoVerifyChunks>((ushort)MessageType.VerifyChunks, ProtoVerifyChunks.Parser,
                new DelegateMessageHandler<ProtoVerifyChunks>(OnVerifyRequest), MessageOwner);
            messages.Register<Pong>((ushort)MessageType.Pong, Pong.Parser,
                new DelegateMessageHandler<Pong>(OnPong), MessageOwner);
            messages.Register<Kicked>((ushort)MessageType.Kicked, Kicked.Parser,
                new DelegateMessageHandler<Kicked>(OnKicked), MessageOwner);
            messages.Register<HostShutdown>((ushort)MessageType.HostShutdown, HostShutdown.Parser,
                new DelegateMessageHandler<HostShutdown>(OnHostShutdown), MessageOwner);
            messages.Register<TerrainDiagnosticControl>((ushort)MessageType.TerrainDiagnosticControl, TerrainDiagnosticControl.Parser,
                new DelegateMessageHandler<TerrainDiagnosticControl>(OnTerrainDiagnosticControl), MessageOwner);
            messages.Register<ModuleLogControl>((ushort)MessageType.ModuleLogControl, ModuleLogControl.Parser,
                new DelegateMessageHandler<ModuleLogControl>(OnModuleLogControl), MessageOwner);
        }

        private void OnModuleLogControl(MessageContext context, ModuleLogControl message)
        {
            // A later HelloAck also overwrites ModuleLogPersistRequested, from bit 0 of its flags.
            if (message == null) return;
            ModuleLogPersistRequested = message.PersistToFile;
            ModuleLogModeChanged?.Invoke(message.PersistToFile);
        }
        public event Action<bool> ModuleLogModeChanged;

        // Host-requested diagnostic window, bounded to at most 10 seconds.
        public TerrainResyncDiagnosticWindow ResyncDiagnostics => m_resyncDiagnostics;
        private void OnTerrainDiagnosticControl(MessageContext context, TerrainDiagnosticControl message)
        {
            // Ignores requests with a zero id, a zero window, or a window longer than 10000 ms.
            if (message == null || message.RequestId == 0 || message.WindowMs == 0 || message.WindowMs > 10000)
            {
                return;
            }
            BeginResyncDiagnostics(message.RequestId, message.WindowMs, Environment.TickCount64);
        }

        /// <summary>Test seam: start the current-session diagnostic window as if the host had requested it.</summary>
        public void BeginResyncDiagnostics(ulong requestId, uint windowMs, long nowMs)
        {
            (m_resyncDiagnostics ?? (m_resyncDiagnostics = new TerrainResyncDiagnosticWindow())).Begin(requestId, windowMs, nowMs);
        }

        /// <summary>The diagnostic window, created by the first valid host request in this session.</summary>
        public bool TryTakeResyncDiagnostics(long nowMs, out TerrainResyncDiagnosticSample sample)
        {
            // Before any valid host request there is no window, so this reports nothing and
            // returns a default sample.
            if (m_resyncDiagnostics != null)
            {
                return m_resyncDiagnostics.TryTake(nowMs, out sample);
            }
            sample = default(TerrainResyncDiagnosticSample);
            return false;
        }

        private void OnHelloAck(MessageContext context, HelloAck message)
        {
            HandleHelloAck(message);
        }

        private void OnCircuitTicketResponse(MessageContext context, CircuitTicketResponse message)
        {
            // A response is accepted only if its id matches the last request of the same channel
            // kind. Stale or unrequested responses are dropped without touching the current
            // ticket.
            if (message == null || message.RequestId == 0)
            {
                return;
            }
            bool terrain = message.ChannelKind == (uint)SecondaryChannelKind.Terrain;
            ulong expected = terrain ? m_terrainTicketRequestId : m_circuitTicketRequestId;
            if (message.RequestId != expected)
            {
                return;
            }
            if (!string.IsNullOrEmpty(message.Error))
            {
                if (terrain)
                {
                    TerrainTicketError = message.Error;
                    TerrainTicket = Array.Empty<byte>();
                }
                else
                {
                    CircuitTicketError = message.Error;
                    CircuitTicket = Array.Empty<byte>();
                }
                return;
            }
            // An error string takes precedence over a ticket. A missing or wrongly sized ticket
            // records a fixed error text and clears the ticket.
            if (message.Ticket == null || message.Ticket.Length != 32)
            {
                if (terrain)
                {
                    TerrainTicketError = "host-returned-invalid-terrain-ticket";
                    TerrainTicket = Array.Empty<byte>();
                }
                else
                {
                    CircuitTicketError = "host-returned-invalid-circuit-ticket";
                    CircuitTicket = Array.Empty<byte>();
                }
                return;
            }
            if (terrain)
            {
                TerrainTicket = message.Ticket.ToByteArray();
                TerrainTicketError = string.Empty;
                return;
            }
            CircuitTicket = message.Ticket.ToByteArray();
            CircuitTicketError = string.Empty;
        }

        private void OnVerdict(MessageContext context, ChunkVerdict message)
        {
            HandleVerdict(message);
        }

        private void OnTopLayerDigestVerdict(MessageContext context, ProtoTopLayerDigestVerdict message)
        {
            HandleTopLayerDigestVerdict(message);
        }

        /// <summary>
        /// Each entry is handled independently, and entries without a key are skipped. NotReady
        /// resubmits a remembered confirmation or, failing that, an Initial top-layer job. Pending
        /// marks the chunk as awaiting. Confirmed clears the confirmation state, records the sync,
        /// and can complete a pending footprint resync.
        /// </summary>
        private void HandleTopLayerDigestVerdict(ProtoTopLayerDigestVerdict message)
        {
            if (message == null) return;
            for (int entryIndex = 0; entryIndex < message.Entries.Count; entryIndex++)
            {
                ProtoTopLayerDigestVerdict.Types.Entry entry = message.Entries[entryIndex];
                if (entry?.Key == null)
                {
                    continue;
                }
                ChunkKey key = new ChunkKey(entry.Key.X, entry.Key.Z);
                switch (entry.Status)
                {
                    case TopLayerDigestStatus.NotReady:
                        // Remove runs first, so the awaiting flag is cleared even when no purpose
                        // is stored and the Initial branch is taken instead.
                        if (m_topConfirmationAwaiting.Remove(key) &&
                            m_topConfirmationPurpose.TryGetValue(key, out uint deferredPurpose))
                        {
                            m_topConfirmationPurpose.Remove(key);
                            QueueTopLayerConfirmation(key, deferredPurpose);
                        }
                        else if (m_topLayerQueued.Add(key))
                        {
                            m_topLayerInitialQueued.Add(key);
                            // Uses the chunk's current digest generation, or 0 when none exists,
                            // so the pool result passes the generation filter.
                            int generation = m_digestQueueGeneration.TryGetValue(key, out int queuedGeneration) ? queuedGeneration : 0;
                            m_topLayerWorkQueue.Enqueue(new TopLayerWork(key, generation, TopLayerDigestKind.Initial));
                        }
                        break;
                    case TopLayerDigestStatus.Pending:
                        m_topConfirmationAwaiting.Add(key);
                        break;
                    case TopLayerDigestStatus.Confirmed:
                        m_topConfirmationAwaiting.Remove(key);
                        m_topConfirmationQueued.Remove(key);
                        m_topConfirmationPurpose.Remove(key);
                        m_topLayerSyncConfirmed.Add(key);
                        if (entry.ConfirmationPurpose == ChunkDigestPurpose.FinalFootprint && m_footprintResyncPending.Remove(key))
                        {
                            m_footprintAwaitingVerdict.Remove(key);
                            m_footprintVerified.Add(key);
                        }
                        // A newly confirmed top layer can make this chunk eligible for a footprint
                        // digest, so the whole memory set is checked again.
                        QueueFootprintWindow();
                        break;
                }
            }
        }

        private void OnTopLayerFix(MessageContext context, TopLayerFix message)
        {
            HandleTopLayerFix(message);
        }

        private void OnResync(MessageContext context, ChunkResync message)
        {
            HandleResync(context, message);
        }

        private void OnCellChange(MessageContext context, CellChange message)
        {
            HandleCellChange(message);
        }

        private void OnCatchUp(MessageContext context, CatchUp message)
        {
            HandleCatchUp(message);
        }

        private void OnVerifyRequest(MessageContext context, ProtoVerifyChunks message)
        {
            HandleVerifyRequest(message);
        }

        /// <summary>The host removed this connection; fires (reason, superseded). Handlers must not block.</summary>
        public event Action<string, bool> KickedByHost;
        /// <summary>
        /// The host told us it is ending the session (a client-side notification, not a rejoin trigger).
        /// Use it to explain the disconnect instead of the generic "connection ended"; no automatic reconnect.
        /// </summary>
        public event Action<string> HostShutdownNotified;
        public long HostShutdownCount => m_hostShutdownCount;
        private long m_hostShutdownCount;

        private void OnHostShutdown(MessageContext context, HostShutdown message)
        {
            // The notice is counted even when the message is null; a fixed reason text is then
            // reported.
            m_hostShutdownCount++;
            string reason = string.IsNullOrEmpty(message?.Reason) ? "host shutting down" : message.Reason;
            HostShutdownNotified?.Invoke(reason);
        }

        private void OnKicked(MessageContext context, Kicked message)
        {
            if (message == null) return;
            // A null message was ignored just above and is not counted, unlike the shutdown
            // notice.
            m_kickedCount++;
            string reason = string.IsNullOrEmpty(message.Reason) ? "host-kicked" : message.Reason;
            KickedByHost?.Invoke(reason, message.Superseded);
        }

        public long KickedCount => m_kickedCount;
        private long m_kickedCount;

        private void OnPong(MessageContext context, Pong message)
        {
            if (message == null) return;
            // Only the reply to the most recent ping counts. An older nonce, or no recorded send
            // time, leaves RoundTripMs unchanged.
            if (message.Nonce != m_pingNonce || m_lastPingSentMs <= 0) return;
            long rtt = Environment.TickCount64 - m_lastPingSentMs;
            // Example: ping sent at tick 10000 and pong handled at 10120 gives RoundTripMs 120.
            if (rtt < 0 || rtt > 5000) return; // wrap or absurd → ignore, keep last good.
            RoundTripMs = (int)rtt;
        }

        /// <summary>
        /// Changed only by a successful SendInterest; footprint and interest-window checks measure
        /// distance from it.
        /// </summary>
        public ChunkKey Center { get; private set; }
        /// <summary>
        /// Set by an accepted HelloAck; no member of this class clears it.
        /// </summary>
        public bool Handshaken { get; private set; }

        // Negotiation state.
        public uint MultiplayerProtocolVersion { get; set; }

        /// <summary>
        /// Ask the host for a session-bound circuit ticket over the already-open, HelloAck-bound
        /// TCP connection. Only valid after HelloAck supplied a validated LocalClientId.
        /// </summary>
        public bool RequestCircuitTicket()
        {
            // Before a HelloAck there is no bound session, so nothing is sent and false is
            // returned.
            if (!Handshaken || !m_channel.IsAlive)
            {
                return false;
            }
            // Wraps from ulong.MaxValue to 1, so 0, which OnCircuitTicketResponse rejects, is
            // never used as an id.
            m_circuitTicketRequestId = m_circuitTicketRequestId == ulong.MaxValue ? 1UL : m_circuitTicketRequestId + 1UL;
            // Clears any earlier ticket and error first, so callers can poll CircuitTicket for the
            // answer to this request.
            CircuitTicket = Array.Empty<byte>();
            CircuitTicketError = string.Empty;
            CircuitTicketRequest request = new CircuitTicketRequest
            {
                RequestId = m_circuitTicketRequestId,
                ChannelKind = (uint)SecondaryChannelKind.Circuit
            };
            // True only means the request was accepted for sending; the ticket arrives later
            // through OnCircuitTicketResponse.
            return m_channel.TrySend(MessageType.CircuitTicketRequest, request.ToByteArray());
        }

        /// <summary>
        /// Works like RequestCircuitTicket, but tracks its own id counter and fills TerrainTicket.
        /// </summary>
        public bool RequestTerrainTicket()
        {
            if (!Handshaken || !m_channel.IsAlive)
            {
                return false;
            }
            m_terrainTicketRequestId = m_terrainTicketRequestId == ulong.MaxValue ? 1UL : m_terrainTicketRequestId + 1UL;
            TerrainTicket = Array.Empty<byte>();
            TerrainTicketError = string.Empty;
            CircuitTicketRequest request = new CircuitTicketRequest
            {
                RequestId = m_terrainTicketRequestId,
                ChannelKind = (uint)SecondaryChannelKind.Terrain
            };
            return m_channel.TrySend(MessageType.CircuitTicketRequest, request.ToByteArray());
        }
        public string HostIdentity { get; private set; } = string.Empty;
        public string HostName { get; private set; } = string.Empty;
        public LanriZo.Players.PlayerProfileSnapshot HostProfile { get; private set; }
        public LanriZo.Players.PlayerProfileSnapshot AssignedProfile { get; private set; }
        public bool AssignedSkinAssetPresent { get; private set; }
        /// <summary>
        /// HasAssignedPlacement decides whether AssignedPosition holds a host value. SendHello
        /// resets both, and HelloAck sets them.
        /// </summary>
        public bool HasAssignedPlacement { get; private set; }
        public LanriZo.Players.PlayerPlacement AssignedPosition { get; private set; }
        /// <summary>Host spawn (not the per-client creation default); `HasAssignedPlacement` decides validity.</summary>
        public LanriZo.Players.PlayerPlacement AssignedSpawnPosition { get; private set; }
        public bool HasAssignedState { get; private set; }
        public bool AssignedIsFlying { get; private set; }
        public bool AssignedIsCrouching { get; private set; }
        public bool ProfileRequired { get; private set; }

        /// <summary>
        /// Highest host change sequence applied locally this session (0 = none).
        /// </summary>
        public long LastAppliedChangeSequence => m_lastAppliedChangeSequence;

        /// <summary>
        /// Last change sequence applied to this exact resident chunk (0 = host baseline / unknown).
        /// Used by the player to gather record digests only for bounded resident chunks.
        /// </summary>
        public long LastAppliedChangeSequenceForChunk(ChunkKey key)
        {
            // A chunk without an entry, including one that was never loaded, reports 0.
            return m_chunkChangeSequence.TryGetValue(key, out long sequence) ? sequence : 0L;
        }

        /// <summary>
        /// Copies the client's current resident chunk set into a caller-owned list. Heavy terrain work stays
        /// incremental elsewhere; this is used only for the bounded record reconciliation window.
        /// </summary>
        public int CopyLoadedChunks(List<ChunkKey> target)
        {
            // Throws on a null list. Otherwise the list is cleared first, so the return value is
            // exactly the current loaded-chunk count.
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }
            target.Clear();
            foreach (ChunkKey key in m_world.LoadedChunks)
            {
                target.Add(key);
            }
            return target.Count;
        }
        public bool ModuleLogPersistRequested { get; private set; }
        /// <summary>
        /// Incremented once per accepted HelloAck; kicked and rejected acks do not count.
        /// </summary>
        public int Handshakes { get; private set; }

        // Overload-protection state (host-controlled, private protocol only).
        public bool RejoinAccepted { get; private set; }
        public long RejoinHeadSequence { get; private set; }
        /// <summary>
        /// True only after an accepted rejoin, and only until catch-up completes or is rejected.
        /// </summary>
        public bool CatchUpActive => RejoinAccepted && !m_catchUpCompleted && !m_catchUpRejectedOnce;
        public long CatchUpTargetSequence => m_catchUpTargetSequence;
        public long CatchUpAppliedChanges => m_catchUpAppliedChanges;
        public long CatchUpMessages => m_catchUpMessages;
        public bool CatchUpCompleted => m_catchUpCompleted;

        /// <summary>
        /// Set the change sequence the local world has applied (call after loading a persisted import blob,
        /// or leave 0 for a fresh world). `Hello` reports it so the host can decide whether to catch up.
        /// </summary>
        public void SetAppliedChangeSequence(long sequence)
        {
            // Negative values are clamped to 0. Loaded chunks that already have a per-chunk
            // sequence keep it; only missing entries take the new baseline.
            m_lastAppliedChangeSequence = Math.Max(0L, sequence);
            foreach (ChunkKey key in m_world.LoadedChunks)
            {
                if (!m_chunkChangeSequence.ContainsKey(key))
                {
                    m_chunkChangeSequence[key] = m_lastAppliedChangeSequence;
                }
            }
            // Reset per-session catch-up state: the new value is a fresh baseline, a later CellChange re-establishes lag.
            m_catchUpBeginReceived = false;
            m_catchUpBarrierReceived = false;
            m_catchUpCompleted = false;
            m_catchUpRejectedOnce = false;
            m_catchUpTargetSequence = -1;
            m_catchUpAppliedChanges = 0;
            m_catchUpMessages = 0;
            m_catchUpBarrierMs = 0;
            m_catchUpNoResponseLogged = false;
            m_catchUpAppliedSent = false;
            m_catchUpSendFailureLogged = false;
            m_catchUpAppliedSendFailureLogged = false;
            CatchUpRejectReason = string.Empty;
        }

        /// <summary>
        /// The shorter overloads forward defaults to the full form: empty identity, no existing
        /// world, no session, sequence 0, no profile, no records and intent 0.
        /// </summary>
        public void SendHello(string name)
        {
            SendHello(name, string.Empty);
        }

        public void SendHello(string name, string identity)
        {
            SendHello(name, identity, false);
        }

        public void SendHello(string name, string identity, bool alreadyHasWorld)
        {
            SendHello(name, identity, alreadyHasWorld, string.Empty, 0);
        }

        /// <summary>
        /// Send Hello with the per-world session handle (UUID) and the change sequence this client has applied.
        /// </summary>
        public void SendHello(string name, string identity, bool alreadyHasWorld, string clientSessionId, long lastAppliedChangeSequence)
        {
            SendHello(name, identity, alreadyHasWorld, clientSessionId, lastAppliedChangeSequence, null);
        }

        public void SendHello(
            string name,
            string identity,
            bool alreadyHasWorld,
            string clientSessionId,
            long lastAppliedChangeSequence,
            LanriZo.Players.PlayerProfileSnapshot profile)
        {
            SendHello(name, identity, alreadyHasWorld, clientSessionId, lastAppliedChangeSequence, profile, null);
        }

        public void SendHello(
            string name,
            string identity,
            bool alreadyHasWorld,
            string clientSessionId,
            long lastAppliedChangeSequence,
            LanriZo.Players.PlayerProfileSnapshot profile,
            IReadOnlyList<LanriZo.Players.RecordHashRef> knownRecords)
        {
            SendHello(name, identity, alreadyHasWorld, clientSessionId, lastAppliedChangeSequence, profile, knownRecords, 0u);
        }

        /// <summary>
        /// Builds and sends Hello, then resets handshake-scoped state so the coming HelloAck is
        /// read against a clean slate. The send result is discarded, so callers cannot tell from
        /// this call whether Hello left.
        /// </summary>
        public void SendHello(
            string name,
            string identity,
            bool alreadyHasWorld,
            string clientSessionId,
            long lastAppliedChangeSequence,
            LanriZo.Players.PlayerProfileSnapshot profile,
            IReadOnlyList<LanriZo.Players.RecordHashRef> knownRecords,
            uint joinIntent)
        {
            // The same constant fills both ProtocolVersion and ProtocolRevision.
            const uint protocolVersion = 1;
            Hello hello = new Hello
            {
                Kind = 0,
                Name = name ?? string.Empty,
                ProtocolVersion = protocolVersion,
                ProtocolRevision = protocolVersion,
                Radius = ViewRadius,
                Identity = identity ?? string.Empty,
                AlreadyHasWorld = alreadyHasWorld,
                JoinIntent = joinIntent,
                MultiplayerModVersion = MultiplayerModVersion ?? string.Empty,
                MultiplayerProtocolVersion = MultiplayerProtocolVersion,
                MultiplayerProtocolHash = MultiplayerProtocolHash ?? string.Empty,
                MultiplayerBuildFingerprint = MultiplayerBuildFingerprint ?? string.Empty,
                ClientSessionId = clientSessionId ?? string.Empty,
                LastAppliedSequence = Math.Max(0L, lastAppliedChangeSequence),
                Profile = profile != null
                    ? LanriZo.Net.PlayerProfileCodec.ToMessage(
                        0,
                        identity ?? string.Empty,
                        profile,
                        false,
                        profile.HasName)
                    : null
            };
            // At most the first 64 references are examined, and those with an empty key or a zero
            // hash are skipped, so fewer than 64 may be sent. Example: 100 references with 3 empty
            // keys among the first 64 give 61 entries.
            if (knownRecords != null)
            {
                int recordLimit = Math.Min(knownRecords.Count, MaxKnownRecordHashesPerHello);
                for (int recordIndex = 0; recordIndex < recordLimit; recordIndex++)
                {
                    LanriZo.Players.RecordHashRef record = knownRecords[recordIndex];
                    if (!string.IsNullOrEmpty(record.RecordKey) && record.Hash != 0UL)
                    {
                        hello.KnownRecords.Add(new KnownRecordHash { RecordKey = record.RecordKey, Hash = record.Hash });
                    }
                }
            }
            // Profile and placement results belong to the previous handshake, so they stay cleared
            // until HelloAck fills them again.
            ProfileRequired = false;
            ProfileRequiredReason = string.Empty;
            HostProfile = null;
            AssignedProfile = null;
            HasAssignedPlacement = false;
            AssignedPosition = default(LanriZo.Players.PlayerPlacement);
            AssignedSpawnPosition = default(LanriZo.Players.PlayerPlacement);
            // Every handshake starts with no trusted spawn; a rejoin's HelloAck sets this from the host world again.
            LanriZo.Engine.ClientSpawnPlacement.Clear();
            m_helloClaimedRejoin = alreadyHasWorld;
            // A fresh handshake starts a FRESH catch-up session: re-establish lag from the new
            // world-clock head, but never trust old numbers from the dead connection.
            m_catchUpRequestAttempts = 0;
            m_catchUpRequestSentMs = 0;
            m_catchUpBeginReceived = false;
            m_catchUpBarrierReceived = false;
            m_catchUpCompleted = false;
            m_catchUpRejectedOnce = false;
            m_catchUpTargetSequence = -1;
            m_catchUpAppliedChanges = 0;
            m_catchUpMessages = 0;
            m_catchUpBarrierMs = 0;
            m_catchUpNoResponseLogged = false;
            m_catchUpAppliedSent = false;
            m_catchUpSendFailureLogged = false;
            m_catchUpAppliedSendFailureLogged = false;
            CatchUpRejectReason = string.Empty;
            // Delivery-index tracking restarts with the new connection, so CheckDeliveryIndex
            // expects the first CellChange to carry prev 0. Held replay edits from the old
            // connection are discarded.
            m_lastDeliveryIndex = 0;
            m_deliveryIndexSeen = false;
            m_replayActive = false;
            m_replayTargetSequence = -1;
            m_replayStartedMs = 0;
            m_replayStuckLogged = false;
            m_heldChanges.Clear();
            m_messages.TrySend(0, MessageType.Hello, hello.ToByteArray());
        }

        /// <summary>
        /// Authoritative login identity rejected by the host. Continuing in the world would only create
        /// terrain traffic with no accepted player/connection to apply or reply to.
        /// </summary>
        public event Action<int, string> JoinRejected;

        public bool SendInterest(ChunkKey center, int radius)
        {
            // Clamps to the range 1 to MaxRadius: with MaxRadius 8, a request of 20 becomes 8 and
            // 0 becomes 1. If MaxRadius is below 1, the result is still 1.
            int clamped = Math.Max(1, Math.Min(m_options.MaxRadius, radius));
            InterestUpdate update = new InterestUpdate { CenterX = center.X, CenterZ = center.Z, Radius = clamped };
            if (!m_messages.TrySend(0, MessageType.InterestUpdate, update.ToByteArray()))
            {
                return false;
            }
            // Center, ViewRadius and m_interestKnown change only after the send succeeds. A
            // refused send leaves the previous interest in force for WithinInterestWindow and the
            // footprint checks.
            Center = center;
            ViewRadius = clamped;
            m_interestKnown = true;
            QueueFootprintWindow();
            return true;
        }

        /// <summary>
        /// Returns true on every path. Seeds the chunk's sequence from the session value, then
        /// queues a digest unless one is already pending.
        /// </summary>
        public bool OnChunkLoaded(ChunkKey key)
        {
            m_resyncDiagnostics?.RecordChunkLoaded();
            if (!m_chunkChangeSequence.ContainsKey(key))
            {
                m_chunkChangeSequence[key] = m_lastAppliedChangeSequence;
            }
            if (!m_digestQueued.Add(key))
            {
                return true;
            }
            // Any earlier host confirmation applies to the old contents, so it is dropped before
            // the chunk is digested again. Until a new Confirmed verdict arrives, this also blocks
            // footprint digests.
            m_topLayerSyncConfirmed.Remove(key);
            m_digestQueue.Enqueue(key);
            // A generation is assigned only when none exists. Unload leaves a bumped value behind,
            // which a reloaded chunk keeps. Example: loaded with 5, unloaded to 6, reloaded still
            // 6, so a result stamped 5 is ignored.
            if (!m_digestQueueGeneration.ContainsKey(key))
            {
                m_digestQueueGeneration[key] = ++m_nextDigestGeneration;
            }
            return true;
        }

        /// <summary>
        /// Drops per-chunk verification state and bumps the digest generation, so pool results
        /// already in flight are ignored. Queue entries stay where they are; removal from the
        /// membership sets makes the consumers skip them. Memory-chunk membership is handled by
        /// OnMemoryChunkFreed instead.
        /// </summary>
        public void OnChunkUnloaded(ChunkKey key)
        {
            m_resyncDiagnostics?.RecordChunkUnloaded();
            if (m_digestQueued.Remove(key))
            {
                m_digestsDroppedUnloaded++;
            }
            m_digestQueueGeneration[key] = ++m_nextDigestGeneration;
            if (m_dirtyQueued.Remove(key))
            {
                m_hashRefreshesDroppedUnloaded++;
            }
            // The resync generation is bumped only while parts are queued, which makes
            // ApplyQueuedResyncParts drop those parts. With none queued there is nothing to
            // invalidate.
            if (m_queuedParts.ContainsKey(key))
            {
                m_chunkGeneration.TryGetValue(key, out int generation);
                m_chunkGeneration[key] = generation + 1;
            }
            m_verifier.OnChunkUnloaded(key);
            m_localHashes.Remove(key);
            m_topHeightHashes.Remove(key);
            m_topBlockHashes.Remove(key);
            m_topLayerAwaitingFix.Remove(key);
            m_topLayerSyncConfirmed.Remove(key);
            m_notStableLogged.Remove(key);
            m_reportSentMs.Remove(key);
            m_pendingParts.Remove(key);
            m_resyncChangedChunks.Remove(key);
            m_chunkChangeSequence.Remove(key);
            if (m_memoryVerifyQueued.Remove(key))
            {
                m_memoryVerifyDueMs.Remove(key);
            }
            m_notReadyRetries.Remove(key);
            m_mismatchCounts.Remove(key);
            ResetMismatchRetry(key);
            m_topLayerQueued.Remove(key);
            m_topLayerInitialQueued.Remove(key);
            m_topConfirmationQueued.Remove(key);
            m_topConfirmationAwaiting.Remove(key);
            m_topLayerDirty.Remove(key);
            m_topConfirmationPurpose.Remove(key);
            m_footprintFullQueued.Remove(key);
            m_footprintAwaitingVerdict.Remove(key);
            m_footprintResyncPending.Remove(key);
            m_fullDigestDirty.Remove(key);
            m_fullInFlight.Remove(key);
        }

        /// <summary>
        /// Schedule a resident-set re-requeue; it is carried out by a later `Tick` once catch-up is resolved.
        /// </summary>
        public void ArmResidentRequeue(string reason)
        {
            // Only sets a flag and a reason. Repeated calls keep the latest reason and still lead
            // to a single requeue pass.
            m_requeueResidentsArmed = true;
            m_requeueReason = reason ?? string.Empty;
        }

        /// <summary>
        /// The WHOLE client world was replaced.
        /// Burn every per-world-instance seat of ours:
        ///   - 摘要/核对/回传队列与并发映射清空（旧世界的块不可再排队核对任何东西）
        ///   - 重新安排常驻区块重排
        /// </summary>
        public void OnClientWorldReplaced(string reason)
        {
            // Only six queues feed the cleared-work statistic; the other collections are cleared
            // without being counted. m_memoryChunks is kept: QueueClientChunkFullSet rebuilds it
            // from the engine after the next HelloAck, and the allocation callbacks keep it
            // current.
            long dropped = m_digestQueue.Count + m_dirtyQueue.Count + m_reportQueue.Count
                + m_resyncQueue.Count + m_notReadyRetries.Count + m_memoryVerifyQueue.Count;
            m_digestQueue.Clear();
            m_digestQueued.Clear();
            m_dirtyQueue.Clear();
            m_dirtyQueued.Clear();
            m_reportQueue.Clear();
            m_topLayerWorkQueue.Clear();
            m_topLayerReportQueue.Clear();
            m_topLayerQueued.Clear();
            m_topLayerInitialQueued.Clear();
            m_topConfirmationQueued.Clear();
            m_topConfirmationAwaiting.Clear();
            m_topLayerDirty.Clear();
            m_topConfirmationPurpose.Clear();
            m_footprintFullQueue.Clear();
            m_footprintFullQueued.Clear();

            // This may be the caller-supplied set, so the caller's view is cleared too.
            m_footprintVerified.Clear();
            m_footprintAwaitingVerdict.Clear();
            m_footprintResyncPending.Clear();
            m_fullDigestDirty.Clear();
            m_fullInFlight.Clear();
            m_topLayerSyncConfirmed.Clear();
            m_topHeightHashes.Clear();
            m_topBlockHashes.Clear();
            m_digestQueueGeneration.Clear();
            m_reportSentMs.Clear();
            m_resyncQueue.Clear();
            m_queuedParts.Clear();
            m_chunkGeneration.Clear();
            m_pendingParts.Clear();
            m_notReadyRetries.Clear();
            m_memoryVerifyQueue.Clear();
            m_memoryVerifyQueued.Clear();
            m_memoryVerifyDueMs.Clear();
            m_localHashes.Clear();
            m_chunkChangeSequence.Clear();
            m_mismatchCounts.Clear();
            m_mismatchRetries.Clear();
            m_discardRefreshDueMs.Clear();
            m_mismatchSuppressed.Clear();
            m_resyncDeferredUntilMs = 0;
            // Verifier state is reset, so no chunk from the old world keeps a Fresh or Stale
            // status.
            m_verifier.Clear();
            m_worldReplaceClearedWork += dropped;
            // Arms a requeue so a later Tick digests the new world's resident chunks; a null
            // reason falls back to a fixed text.
            ArmResidentRequeue(reason ?? "世界整体替换");
        }

        /// <summary>
        /// 追帧兑现后的常驻区块重排（走与加载/编辑完全相同的摘要→核对 FIFO）。
        /// </summary>
        private void TryRequeueResidentChunks()
        {
            // Does nothing until armed. Once armed, an accepted rejoin defers the pass until
            // catch-up is resolved, so chunks are not reported before replayed changes have
            // landed.
            if (!m_requeueResidentsArmed)
            {
                return;
            }
            long now = Environment.TickCount64;
            // Resolved means one of: catch-up completed, catch-up rejected, a barrier whose ack
            // timeout has passed, or no Begin after the maximum number of requests.
            bool barrierTimedOut = m_catchUpBarrierReceived && m_catchUpBarrierMs != 0
                && now - m_catchUpBarrierMs > m_options.CatchUpAckTimeoutMs;
            bool catchUpResolved = m_catchUpCompleted || m_catchUpRejectedOnce
                || barrierTimedOut
                || (!m_catchUpBeginReceived && m_catchUpRequestAttempts >= m_options.CatchUpRequestMaxRetries);
            if (RejoinAccepted && !catchUpResolved)
            {
                m_residentRequeueDeferred++;
                return;
            }
            // Disarmed before the scan, so one arm produces exactly one pass.
            m_requeueResidentsArmed = false;

            int queued = 0;
            int skipped = 0;
            foreach (ChunkKey key in m_world.LoadedChunks)
            {
                // Chunks without contents and chunks already queued are skipped and counted. The
                // rest join the FIFO behind existing work and get a generation if they lack one.
                if (!m_world.HasContents(key))
                {
                    skipped++;
                    continue;
                }
                if (!m_digestQueued.Add(key))
                {
                    skipped++; // already awaiting a check
                    continue;
                }
                if (!m_digestQueueGeneration.ContainsKey(key))
                {
                    m_digestQueueGeneration[key] = ++m_nextDigestGeneration;
                }
                m_digestQueue.Enqueue(key);
                queued++;
            }
            m_residentRequeues++;
            m_residentRequeuedChunks += queued;
            m_lastResidentRequeueCount = queued;
            // The skipped figure holds only the last pass's count, while the requeue totals
            // accumulate.
            m_residentRequeueSkipped = skipped;
            m_lastResidentRequeueReason = m_requeueReason;

            long logNow = Environment.TickCount64;
            // The log is rate-limited, but the requeue itself has already happened. The first log
            // always passes because the stored time starts at 0.
            if (m_lastResidentRequeueLogMs != 0 && logNow - m_lastResidentRequeueLogMs < m_options.ResidentRequeueLogIntervalMs)
            {
                return;
            }
            m_lastResidentRequeueLogMs = logNow;
            // The frame estimate is the ceiling of queued divided by budget: 130 chunks at 20 per
            // tick gives (130 + 19) / 20 = 7 ticks.
            int digestBudget = Math.Max(1, m_options.ClientDigestComputationsPerTick);
            ResidentRequeue?.Invoke("(重)连后重新排队常驻区块的摘要核对："
                + queued + " 块进入每帧预算队列（每帧 " + digestBudget + " 块 → 约 "
                + ((queued + digestBudget - 1) / digestBudget) + " 帧排完，不在一帧里爆发；FIFO、不丢） · 跳过 "
                + skipped + " 块（已核对/在途/重试用尽/内容不可用/已在队列） · 累计 "
                + m_residentRequeues + " 次 / " + m_residentRequeuedChunks + " 块 · 原因："
                + (string.IsNullOrEmpty(m_requeueReason) ? "(未给)" : m_requeueReason));
        }

        /// <summary>Roll the current 1-second bucket into the display-only per-second counters.</summary>
        private void UpdatePerSecondCounters(long nowMs)
        {
            // The first call only starts the bucket.
            if (m_secondBucketStartedMs == 0)
            {
                m_secondBucketStartedMs = nowMs;
                return;
            }
            long elapsed = nowMs - m_secondBucketStartedMs;
            if (elapsed < 1000)
            {
                return;
            }
            // Counts are scaled by the real elapsed time rather than assumed to span exactly one
            // second: 45 reports over 1500 ms gives 45 × 0.667 = 30 per second.
            double scale = 1000.0 / elapsed;
            m_reportsPerSecond = (int)Math.Round(m_reportsInSecond * scale);
            m_matchPerSecond = (int)Math.Round(m_matchInSecond * scale);
            m_mismatchPerSecond = (int)Math.Round(m_mismatchInSecond * scale);
            m_resyncReceivedPerSecond = (int)Math.Round(m_resyncReceivedInSecond * scale);
            m_resyncAppliedPerSecond = (int)Math.Round(m_resyncAppliedInSecond * scale);
            // Only the report rate keeps a peak.
            if (m_reportsPerSecond > m_reportsPerSecondPeak)
            {
                m_reportsPerSecondPeak = m_reportsPerSecond;
            }
            m_reportsInSecond = 0;
            m_matchInSecond = 0;
            m_mismatchInSecond = 0;
            m_resyncReceivedInSecond = 0;
            m_resyncAppliedInSecond = 0;
            m_secondBucketStartedMs = nowMs;
        }

        /// <summary>Count a mismatch for the hotspot detector; emits a rate-limited hotspot line (visible, deduplicated).</summary>
        private void RecordMismatch(ChunkKey key)
        {
            // Called for each mismatch verdict whose hashes differ, so one call both counts toward
            // the hotspot threshold and uses up one retry attempt.
            m_mismatchCounts.TryGetValue(key, out int count);
            count++;
            m_mismatchCounts[key] = count;
            NoteMismatchAttempt(key, "主机裁决不一致");
            // Below the repeat threshold nothing is logged. Above it, at most one hotspot line is
            // written per configured interval across all chunks.
            if (count < m_options.ClientMismatchRepeatLogThreshold)
            {
                return;
            }

            long now = Environment.TickCount64;
            if (m_lastMismatchHotspotLogMs != 0
                && now - m_lastMismatchHotspotLogMs < m_options.ClientMismatchHotspotLogIntervalMs)
            {
                return;
            }
            m_lastMismatchHotspotLogMs = now;
            RepeatedMismatch?.Invoke("同一区块反复不一致（回传风暴特征）：" + key
                + " 已 " + count + " 次 · 当前不一致区块 " + m_mismatchCounts.Count
                + " 个 · 每秒上报 " + m_reportsPerSecond + " 条 / Match " + m_matchPerSecond
                + " / Mismatch " + m_mismatchPerSecond
                + " · 每秒回传收到 " + m_resyncReceivedPerSecond + " 片 / 落地 " + m_resyncAppliedPerSecond + " 片"
                + "（累计上报 " + m_reportEntriesSent + " 条 · 累计回传 " + m_resyncApplied + " 片 · 累计不一致 "
                + m_mismatch + " 次）→ 若持续增长，说明回传内容仍在被更新的改动覆盖，用日志里的\"快照编码水位 / 投递序号\"定位（不静默、不假装一致）");
        }

        /// <summary>A verification that should have produced a report produced none (visible counter + rate-limited log).</summary>
        private void NoteVerifyNotStarted(ChunkKey key, string where)
        {
            // Every call is counted, but at most one log is written per ClientQueueLogIntervalMs.
            // The log reports how many calls occurred since the previous one and the chunk's
            // current verifier state.
            m_verifyNotStarted++;
            m_verifyNotStartedSinceLog++;
            long now = Environment.TickCount64;
            if (m_lastVerifyNotStartedLogMs != 0 && now - m_lastVerifyNotStartedLogMs < m_options.ClientQueueLogIntervalMs)
            {
                return;
            }
            long sinceLog = m_verifyNotStartedSinceLog;
            m_verifyNotStartedSinceLog = 0;
            m_lastVerifyNotStartedLogMs = now;
            VerifyNotStarted?.Invoke("没有发起摘要核对（" + where + "，区块 " + key + "）：状态="
                + m_verifier.StateOf(key) + "（Fresh / Verifying / 重报次数用尽 → 按既有规则不重复上报）"
                + " · 最近这段共 " + sinceLog + " 次，累计 " + m_verifyNotStarted + " 次");
        }

        // 本端内存区块集合的本地镜像（引擎已经把它加载进内存的块 — 含已加载但内容还没定稿的）。
        public void OnMemoryChunkAllocated(ChunkKey key)
        {
            // Add returns true only for a new key. The delta is queued only after the handshake,
            // because before it the full set sent after HelloAck covers the chunk.
            if (m_memoryChunks.Add(key) && Handshaken)
            {
                QueueClientChunkDelta(key, true);
            }
            // The key is in the set after the Add above, so footprint eligibility is checked on
            // every allocation; QueueFootprintVerification applies its own gates.
            if (m_memoryChunks.Contains(key))
            {
                QueueFootprintVerification(key);
            }
        }

        /// <summary>
        /// Queues a removal delta when the chunk was known and the handshake is done. Then clears
        /// the chunk's footprint, top-layer and verification state and bumps its digest generation,
        /// so in-flight pool results for it are ignored.
        /// </summary>
        public void OnMemoryChunkFreed(ChunkKey key)
        {
            if (m_memoryChunks.Remove(key) && Handshaken)
            {
                QueueClientChunkDelta(key, false);
            }
            if (m_memoryVerifyQueued.Remove(key))
            {
                m_memoryVerifyDueMs.Remove(key);
            }
            m_chunkChangeSequence.Remove(key);
            m_footprintVerified.Remove(key);
            m_fullInFlight.Remove(key);
            m_footprintAwaitingVerdict.Remove(key);
            m_footprintResyncPending.Remove(key);
            m_topLayerQueued.Remove(key);
            m_topLayerInitialQueued.Remove(key);
            m_topConfirmationQueued.Remove(key);
            m_topConfirmationAwaiting.Remove(key);
            m_topLayerSyncConfirmed.Remove(key);
            m_topConfirmationPurpose.Remove(key);
            m_footprintFullQueued.Remove(key);
            m_footprintAwaitingVerdict.Remove(key);
            m_footprintResyncPending.Remove(key);
            m_fullDigestDirty.Remove(key);
            m_digestQueueGeneration[key] = ++m_nextDigestGeneration;
        }

        private void QueueFootprintVerification(ChunkKey key)
        {
            // Takes a footprint digest only when all of these hold: not yet verified, not awaiting
            // a verdict, no full digest in flight, host top layer Confirmed, and inside
            // ChunkDigestFootprint around Center.
            if (m_footprintVerified.Contains(key) ||
                m_footprintAwaitingVerdict.Contains(key) ||
                m_fullInFlight.Contains(key) ||
                !m_topLayerSyncConfirmed.Contains(key) ||
                !ChunkDigestFootprint.Contains(Center, key))
            {
                return;
            }
            // The set keeps one queue entry per chunk, even when several triggers ask for it.
            if (m_footprintFullQueued.Add(key))
            {
                m_footprintFullQueue.Enqueue(key);
            }
        }

        private void QueueTopLayerConfirmation(ChunkKey key, uint purpose)
        {
            // Sending a pending verdict consumes its protocol message. If this client no longer has
            // the chunk, no authoritative row remains for the host to resend after later readiness,
            // so retrying the empty local chunk would simply recreate the orphan.
            if (!m_world.HasContents(key) || !m_topConfirmationQueued.Add(key))
            {
                return;
            }
            // Another top-layer job is already pending. The confirmation claim is undone so a
            // later request can try again, and the existing job proceeds.
            if (!m_topLayerQueued.Add(key))
            {
                m_topConfirmationQueued.Remove(key);
                return;
            }
            m_topConfirmationPurpose[key] = purpose;
            // Uses the current digest generation, or 0 when none exists.
            m_digestQueueGeneration.TryGetValue(key, out int generation);
            m_topLayerWorkQueue.Enqueue(new TopLayerWork(
                key,
                generation,
                TopLayerDigestKind.Confirmation,
                purpose));
        }

        private void QueueFootprintWindow()
        {
            // Cost grows with the memory set. It runs after every successful SendInterest and
            // every Confirmed verdict.
            foreach (ChunkKey key in m_memoryChunks)
            {
                QueueFootprintVerification(key);
            }
        }

        /// <summary>
        /// Example: an allocation and then a free of the same chunk before the next send leave a
        /// single removal entry.
        /// </summary>
        private void QueueClientChunkDelta(ChunkKey key, bool loaded)
        {
            // A bounded delta replaces stale queued adds/removes for the same key at the cost of sending one final entry.
            m_clientChunkDeltaPending[key] = loaded;
        }

        /// <summary>
        /// Serialize the full memory-chunk set in bounded parts. Failure is explicit and queues no partial set.
        /// An empty set is still sent as a single empty part.
        /// </summary>
        private void QueueClientChunkFullSet()
        {
            // Resets any unsent full set and pending deltas, then rebuilds m_memoryChunks from the
            // engine, so the mirror and the message agree.
            m_clientChunkFullParts.Clear();
            m_clientChunkFullPartEntries.Clear();
            m_clientChunkFullPartIndex = 0;
            // The requested bounded delta is superseded by HelloAck's complete resident set.
            m_clientChunkDeltaPending.Clear();
            m_memoryChunks.Clear();
            List<ChunkKey> residents = new List<ChunkKey>();
            foreach (ChunkKey key in m_world.MemoryChunks)
            {
                if (m_memoryChunks.Add(key))
                {
                    residents.Add(key);
                }
            }
            // Deterministic order by X, then Z.
            residents.Sort((a, b) => a.X == b.X ? a.Z.CompareTo(b.Z) : a.X.CompareTo(b.X));
            // The part count is the ceiling of count / 64, at least one: 0 chunks give 1 empty
            // part, and 130 chunks give 3 parts of 64, 64 and 2.
            int projectedParts = Math.Max(1, (residents.Count + MaxKnownRecordHashesPerHello - 1) /
                MaxKnownRecordHashesPerHello);
            // Above 1024 parts (more than 65536 chunks) nothing is queued, although m_memoryChunks
            // has already been rebuilt.
            if (projectedParts > 1024)
            {
                ClientChunkSetFailed?.Invoke("本端内存区块（引擎已分配）" + residents.Count + " 块 = "
                    + projectedParts + " 个整集分片，超过协议上限 1024 片（65536 块）"
                    + "→ **本次不发整集**（主机保留上一份内存区块集合），请缩小可见范围后重连");
                return;
            }

            // The id increments before encoding, so a failed encode still uses up one id.
            int setId = ++m_clientChunkFullSetId;
            try
            {
                for (int partIndex = 0; partIndex < projectedParts; partIndex++)
                {
                    int offset = partIndex * MaxKnownRecordHashesPerHello;
                    int count = Math.Min(MaxKnownRecordHashesPerHello, residents.Count - offset);
                    m_clientChunkEntryBuffer.Clear();
                    for (int item = 0; item < count; item++)
                    {
                        ChunkKey key = residents[offset + item];
                        m_clientChunkEntryBuffer.Add(new ClientChunkEntry(key.X, key.Z, true));
                    }
                    m_clientChunkFullParts.Add(ClientChunkSetCodec.EncodeFullSetPart(
                        setId,
                        partIndex,
                        projectedParts,
                        m_clientChunkEntryBuffer));
                    m_clientChunkFullPartEntries.Add(count);
                }
            }
            catch (Exception error)
            {
                // Any exception discards every part encoded so far, so a partial set is never
                // queued.
                m_clientChunkFullParts.Clear();
                m_clientChunkFullPartEntries.Clear();
                m_clientChunkFullPartIndex = 0;
                ClientChunkSetFailed?.Invoke("本端内存区块集合（引擎已分配）编码失败（本次不发整集，主机保留上一份；绝不发截断数据）："
                    + error.GetType().Name + " " + error.Message);
            }
        }

        /// <summary>
        /// Sends unsent full-set parts in order first, then pending deltas in messages of up to 64
        /// entries, all from one per-tick budget of at least 1. A refused send stops the tick
        /// without advancing, so the same part or delta batch is retried next tick. Returns the
        /// number of messages sent.
        /// </summary>
        private int SendQueuedClientChunks()
        {
            int budget = Math.Max(1, m_options.ClientChunkMessagesPerTick);
            int sent = 0;
            while (budget > 0 && m_clientChunkFullPartIndex < m_clientChunkFullParts.Count)
            {
                byte[] part = m_clientChunkFullParts[m_clientChunkFullPartIndex];
                if (!m_messages.TrySend(0, MessageType.ClientChunks, part))
                {
                    m_clientChunkSendDeferrals++;
                    return sent;
                }
                m_clientChunkFullPartIndex++;
                budget--;
                sent++;
                m_clientChunkMessagesSent++;
                m_clientChunkEntriesSent += m_clientChunkFullPartEntries[m_clientChunkFullPartIndex - 1];
            }
            // The full set counts as sent only when every part went out; the buffers are then
            // freed.
            if (m_clientChunkFullPartIndex >= m_clientChunkFullParts.Count && m_clientChunkFullParts.Count > 0)
            {
                m_clientChunkFullSetsSent++;
                m_clientChunkFullParts.Clear();
                m_clientChunkFullPartEntries.Clear();
                m_clientChunkFullPartIndex = 0;
            }

            while (budget > 0 && m_clientChunkDeltaPending.Count > 0)
            {
                m_clientChunkEntryBuffer.Clear();
                // Copies at most 64 pending entries in dictionary enumeration order. They are
                // removed only after the send succeeds, once the enumeration has ended.
                foreach (KeyValuePair<ChunkKey, bool> pending in m_clientChunkDeltaPending)
                {
                    m_clientChunkEntryBuffer.Add(new ClientChunkEntry(pending.Key.X, pending.Key.Z, pending.Value));
                    if (m_clientChunkEntryBuffer.Count >= MaxKnownRecordHashesPerHello)
                    {
                        break;
                    }
                }
                byte[] payload = ClientChunkSetCodec.EncodeDelta(m_clientChunkEntryBuffer);
                if (!m_messages.TrySend(0, MessageType.ClientChunks, payload))
                {
                    m_clientChunkSendDeferrals++;
                    return sent;
                }
                for (int item = 0; item < m_clientChunkEntryBuffer.Count; item++)
                {
                    ClientChunkEntry entry = m_clientChunkEntryBuffer[item];
                    m_clientChunkDeltaPending.Remove(new ChunkKey(entry.X, entry.Z));
                }
                budget--;
                sent++;
                m_clientChunkMessagesSent++;
                m_clientChunkDeltaMessagesSent++;
                m_clientChunkEntriesSent += m_clientChunkEntryBuffer.Count;
            }

            return sent;
        }

        /// <summary>
        /// Returns 0 for a chunk without contents and when the digest has no value. Timing is
        /// recorded only while a diagnostic window is active.
        /// </summary>
        private uint ComputeHash(ChunkKey key)
        {
            // An unloaded chunk has no content to hash.
            if (!m_world.HasContents(key))
            {
                return 0U;
            }
            bool diagnostics = m_resyncDiagnostics?.IsActive ?? false;
            long started = diagnostics ? global::System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            // A world without packed cell access cannot be digested, so this throws rather than
            // returning a hash.
            if (!(m_world is IPackedTerrainWorld packedWorld))
            {
                throw new InvalidOperationException(
                    "Chunk digest requires IPackedTerrainWorld; the world adapter does not implement it.");
            }
            var digest = new ChunkDigest();
            digest.ComputePacked(packedWorld.GetPackedCellSource(key));
            // The digest value is reinterpreted bit for bit through unchecked casts, so values
            // above int.MaxValue are preserved.
            int hash = digest.HasValue ? unchecked((int)digest.Value) : 0;
            if (started != 0)
            {
                m_resyncDiagnostics.RecordHash(global::System.Diagnostics.Stopwatch.GetTimestamp() - started);
            }
            return unchecked((uint)hash);
        }

        private bool IsStableForDigest(ChunkKey key, out string reason)
        {
            // Refuse to report (hence to converge on) a resync-target chunk that still has applied-but-unfinished parts:
            // its contents are a torso, not the persisted image, even though the world can query it.
            if (m_resyncQueue.Count > 0)
            {
                // Linear scan of the resync queue, so the cost grows with the number of queued
                // parts. Any queued part for the key refuses the digest.
                foreach (ResyncJob job in m_resyncQueue)
                {
                    if (job.Key.Equals(key))
                    {
                        reason = "有进行中的回传分片（" + m_resyncQueue.Count + " 片待落地）";
                        return false;
                    }
                }
            }
            if (m_world is IChunkStabilityWorld stability)
            {
                return stability.IsStableForDigest(key, out reason);
            }
            // Without a stability interface, having contents is the only test and the reason is
            // empty.
            reason = string.Empty;
            return m_world.HasContents(key);
        }

        /// <summary>Current engine-stage diagnostic (stable-stage gate); -1 unknown. Reported alongside hashes.</summary>
        private int EngineStageOf(ChunkKey key)
        {
            // Returns -1 when the world cannot report stages; reports clamp that to 0.
            return m_world is IChunkStabilityWorld stability ? stability.EngineStageOf(key) : -1;
        }

        /// <summary>Rate-limited visible account of a chunk deliberately not reported because its content isn't final.</summary>
        private void NoteDigestNotStable(ChunkKey key, string reason)
        {
            // An empty reason is never announced. Each chunk is announced at most once per load; a
            // chunk passed over by the burst limit is still marked, so it stays unannounced.
            if (string.IsNullOrEmpty(reason))
            {
                return;
            }
            if (!m_notStableLogged.Add(key))
            {
                return; // announce each chunk once
            }
            long now = Environment.TickCount64;
            if (m_lastNotStableLogMs != 0 && now - m_lastNotStableLogMs < m_options.ClientQueueSaturationLogMs)
            {
                return; // burst control
            }
            m_lastNotStableLogMs = now;
            CatchUpProblem?.Invoke("区块 " + key + " 内容未定稿 → 本轮不算摘要（" + reason
                + "）；累计延后 " + m_digestsDeferredNotStable + " 次，这些块**不计入不一致**");
        }

        /// <summary>
        /// Computes the top-layer hashes synchronously on the calling thread. A world without the
        /// top-layer interface, or without arrays for the chunk, counts as unavailable. An empty
        /// top layer leaves earlier hashes untouched.
        /// </summary>
        private bool TryCaptureTopLayer(ChunkKey key)
        {
            if (!m_world.HasContents(key))
            {
                return false;
            }
            if (!(m_world is ITopLayerTerrainWorld reader))
            {
                m_topLayerUnavailable++;
                return false;
            }
            bool ok = reader.TryGetChunkArrays(key, out int[] data, out int[] lighting);
            if (!ok)
            {
                m_topLayerUnavailable++;
                return false;
            }
            var digest = new ChunkDigest();
            digest.ComputeTopLayer(data, lighting);
            if (!digest.HasTopLayer)
            {
                return false;
            }
            m_topHeightHashes[key] = digest.TopHeightHash;
            m_topBlockHashes[key] = digest.TopBlockHash;
            return true;
        }

        /// <summary>
        /// known is false unless both client hashes exist; matches additionally requires both to
        /// equal the host values.
        /// </summary>
        private bool TryCompareTopLayer(ChunkKey key, uint hostTopHeightHash, uint hostTopBlockHash, out bool known, out bool matches)
        {
            bool heightKnown = m_topHeightHashes.TryGetValue(key, out uint clientHeight);
            bool blockKnown = m_topBlockHashes.TryGetValue(key, out uint clientBlock);
            known = heightKnown && blockKnown;
            if (!known)
            {
                matches = false;
                return false;
            }
            matches = clientHeight == hostTopHeightHash && clientBlock == hostTopBlockHash;
            return true;
        }

        private void SendTopLayerMismatchReport(ChunkKey key)
        {
            // Needs both client hashes, and sends only one report per chunk while a fix is
            // awaited.
            if (!m_topHeightHashes.TryGetValue(key, out uint height) ||
                !m_topBlockHashes.TryGetValue(key, out uint block))
            {
                return;
            }
            if (!m_topLayerAwaitingFix.Add(key))
            {
                return; // fix already in flight from a prior report
            }
            TopLayerMismatchReport report = new TopLayerMismatchReport
            {
                Key = new ProtoChunkKey { X = key.X, Z = key.Z },
                ClientTopHeightHash = height,
                ClientTopBlockHash = block
            };
            if (m_messages.TrySend(0, MessageType.TopLayerMismatchReport, report.ToByteArray()))
            {
                m_topLayerReportsSent++;
                m_topLayerMismatches++;
            }
            else
            {
                // A refused send releases the awaiting flag, so a later call can report again.
                m_topLayerAwaitingFix.Remove(key);
                m_reportSendDeferrals++;
            }
        }

        // RTT sampling via Ping/Pong: one probe every PingIntervalMs while the connection is alive.
        private long m_lastPingSentMs;
        /// <summary>
        /// Incremented for every attempted ping, including refused sends, so a Pong for an older
        /// nonce is ignored.
        /// </summary>
        private ulong m_pingNonce;

        /// <summary>
        /// Sends at most one probe per 500 ms while the connection is alive. The send time is
        /// stored only after a successful send, so a refused send is retried on the next tick.
        /// </summary>
        private void UpdatePing(long nowMs)
        {
            if (m_channel == null || !m_channel.IsAlive)
            {
                return;
            }
            if (m_lastPingSentMs > 0 && nowMs - m_lastPingSentMs < PingIntervalMs)
            {
                return;
            }
            m_pingNonce++;
            Ping ping = new Ping { Nonce = m_pingNonce };
            if (!m_messages.TrySend(0, MessageType.Ping, ping.ToByteArray()))
            {
                return;
            }
            m_lastPingSentMs = nowMs;
        }

        /// <summary>
        /// Runs the pipeline stages in a fixed order each frame. Resync parts land before digests
        /// are taken, and results drain before new jobs are submitted. Both report senders run
        /// after every stage that can enqueue reports, so work queued this tick can go out this
        /// tick when budget allows. Returns the number of full-digest report entries plus top-layer
        /// report messages sent this tick.
        /// </summary>
        public int Tick()
        {
            // RTT 取样 + 按需发探针（每 ~500ms 一次）。
            UpdatePing(Environment.TickCount64);

            // Per-tick counters start at zero here; GetSnapshot reads them until the next Tick.
            m_digestsThisTick = 0;
            m_reportsThisTick = 0;
            m_resyncAppliedThisTick = 0;
            m_clientChunkMessagesThisTick = 0;
            ApplyQueuedResyncParts();
            DrainDigestResults();
            SubmitTopLayerDigests();
            SubmitFootprintDigests();
            ComputeQueuedDigests();
            RefreshDirtyHashes();
            FlushDiscardRefreshes();
            ProcessMemoryVerifications();
            // Bounded escape for chunks stuck Stale with no full resync in flight.
            HealStuckStaleChunks(Environment.TickCount64);
            FlushDueNotReadyRetries(); // NotReady follow-ups are re-driven by a bounded timer
            UpdateCatchUpOnTick(Environment.TickCount64); // bounded: 追帧请求有界重试 / 等待有时限 / 完成+到水位回报
            SendQueuedReports();
            SendQueuedTopLayerReports();
            m_clientChunkMessagesThisTick = SendQueuedClientChunks();
            // Runs after the catch-up update, so it sees this tick's completion or timeout.
            TryRequeueResidentChunks();
            UpdatePerSecondCounters(Environment.TickCount64);
            CheckQueueSaturation();
            return m_reportsThisTick;
        }

        /// <summary>
        /// Applies queued resync parts in FIFO order under a per-tick budget; dropped parts also
        /// use up budget. Before any cells are written, each part is checked for unload, readiness,
        /// a superseded watermark, decode errors and an empty snapshot. After a chunk's final part,
        /// its sequence advances and a top-layer confirmation is queued.
        /// </summary>
        private void ApplyQueuedResyncParts()
        {
            long now = Environment.TickCount64;
            // A chunk that is in memory but has no contents sets a single deadline, which pauses
            // every queued part, not only that chunk's.
            if (now < m_resyncDeferredUntilMs)
            {
                return;
            }
            int budget = Math.Max(1, m_options.ClientResyncPartsPerTick);
            while (budget > 0 && m_resyncQueue.Count > 0)
            {
                ResyncJob job = m_resyncQueue.Peek();
                // Unloading bumps the generation while parts are queued. Example: two parts queued
                // at generation 0, then unload sets 1; both parts are dropped, and when the last
                // one leaves, ReleaseQueuedPart removes the counter so the next arrival starts at
                // 0 again.
                if (m_chunkGeneration.TryGetValue(job.Key, out int known) && known != job.Generation)
                {
                    m_resyncQueue.Dequeue();
                    ReleaseQueuedPart(job.Key);
                    budget--;
                    m_resyncDroppedUnloaded++; // chunk was reused after this frame was queued; never cross generations
                    continue;
                }
                if (!m_world.HasContents(job.Key))
                {
                    // A resync can arrive before the client's lazy chunk pipeline reaches readiness. Keep the message
                    // queued and retry after a short deadline; genuinely unloaded chunks are dropped.
                    if (m_memoryChunks.Contains(job.Key))
                    {
                        // The break leaves the part at the head, so FIFO order is kept across the
                        // wait; a chunk no longer in memory is dropped instead.
                        m_resyncDeferredNotReady++;
                        m_resyncDeferredUntilMs = now + Math.Max(1, m_options.ClientResyncNotReadyRetryMs);
                        break;
                    }
                    m_resyncQueue.Dequeue();
                    ReleaseQueuedPart(job.Key);
                    budget--;
                    m_resyncDroppedUnloaded++;
                    continue;
                }
                // The part is removed before its remaining checks, so every later continue
                // consumes it.
                m_resyncQueue.Dequeue();
                ReleaseQueuedPart(job.Key);
                budget--;

                // Superseded-snapshot guard: if the locally applied change sequence is already past the host watermark
                // baked into this snapshot, applying it would overwrite newer content with the snapshot's captured
                // version. Drop it.
                if (job.Watermark >= 0 && m_chunkChangeSequence.TryGetValue(job.Key, out long appliedSequence) && appliedSequence > job.Watermark)
                {
                    // A watermark of -1 means the frame carried none, which disables this guard.
                    // Example: watermark 120 with the chunk at 125 means the part is dropped, the
                    // chunk is forced Unverified so FlushDiscardRefreshes will act, and it is
                    // re-verified after backoff. A watermark of 130 is applied.
                    m_resyncDroppedSuperseded++;
                    NoteResyncSuperseded(job.Key, appliedSequence, job.Watermark);
                    // 不当场重报（那会与主机下一次编辑相撞 → 1:1 回传循环）：按退避安排重新核对，
                    // 让主机按最新内容回传一片新快照。
                    m_verifier.ForceUnverified(job.Key);
                    ScheduleDiscardRefresh(job.Key,
                        "回传快照过期（编码水位 " + job.Watermark + " < 本端已应用 " + appliedSequence + "）");
                    continue;
                }

                bool diagnostics = m_resyncDiagnostics?.IsActive ?? false;
                long before = diagnostics ? global::System.Diagnostics.Stopwatch.GetTimestamp() : 0;
                ChunkPayloadCodec.Part part;
                try
                {
                    part = ChunkPayloadCodec.Decode(job.Payload);
                }
                catch (Exception error)
                {
                    // A malformed frame must NOT be applied and must NOT count as resolving the chunk: dropping it (not
                    // marking Fresh / not reporting) lets the bounded mismatch retry re-request a fresh resync.
                    m_resyncDecodeFailures++;
                    ReportDecodeFailure(job.Key, error);
                    continue;
                }
                if (diagnostics)
                {
                    m_resyncDiagnostics.RecordDecode(job.Payload.Length, part.RunCount, part.ExpandedCellCount, global::System.Diagnostics.Stopwatch.GetTimestamp() - before);
                }
                // A single-part snapshot with no edits is read as the host having had no content
                // for the chunk.
                if (part.Count == 1 && part.Edits.Count == 0)
                {
                    // The host encoded a snapshot with NO cells: its chunk had no content at encode time. Applying it
                    // would leave our differing cells in place, so it is not treated as resolving the chunk; the chunk
                    // is forced back to unverified and re-checked after a backoff.
                    m_resyncEmptySnapshots++;
                    m_verifier.ForceUnverified(job.Key);
                    ScheduleDiscardRefresh(job.Key, "主机回传零格快照（编码时主机已无该块内容）");
                    NoteResyncEmptySnapshot(job.Key);
                    continue;
                }
                if (part.Edits.Count > 0)
                {
                    // 仅修叶子：落地原始格值，不走重格式化/物理事件。
                    if (job.LeavesOnly && m_world is IRawCellTerrainWriter rawCellTerrain)
                    {
                        // Leaves-only parts are written raw only when the world supports it.
                        // Otherwise they fall through to the diagnostic or plain writer like any
                        // other part.
                        if (rawCellTerrain.SetCellsRaw(part.Key, part.Edits) > 0)
                        {
                            m_resyncChangedChunks[part.Key] = true;
                        }
                        m_leavesFixCells += part.Edits.Count;
                    }
                    else if (m_world is ITerrainResyncDiagnosticWorld diagnosticTerrain)
                    {
                        if (diagnosticTerrain.ApplyResyncCells(part.Key, part.Edits,
                            diagnostics ? m_resyncDiagnostics : null) > 0)
                        {
                            m_resyncChangedChunks[part.Key] = true;
                        }
                        // The changed flag accumulates across all parts of this chunk, is handed
                        // over once at the last part, and is then forgotten.
                        if (part.IsLast)
                        {
                            diagnosticTerrain.CompleteResyncChunk(
                                part.Key,
                                (m_resyncChangedChunks.TryGetValue(part.Key, out bool changed) && changed),
                                diagnostics ? m_resyncDiagnostics : null);
                        }
                        if (part.IsLast)
                        {
                            m_resyncChangedChunks.Remove(part.Key);
                        }
                    }
                    else
                    {
                        // The plain writer reports no change count, so the changed flag is not
                        // tracked on this path.
                        m_world.ApplyCells(part.Key, part.Edits);
                    }
                    if (diagnostics)
                    {
                        m_resyncDiagnostics.RecordAppliedPart();
                    }
                }
                m_resyncApplied++;
                m_resyncAppliedThisTick++;
                m_resyncAppliedInSecond++;
                // Parts are zero-indexed: with count 3, index 0 leaves 2 remaining and index 2
                // leaves 0, the final part.
                int remaining = part.Count - part.Index - 1;
                if (remaining > 0)
                {
                    m_pendingParts[part.Key] = remaining;
                    continue;
                }

                m_pendingParts.Remove(part.Key);
                // A completed resync answers any NotReady retry for the chunk, so that retry is
                // dropped.
                m_notReadyRetries.Remove(part.Key);
                // Final part: the chunk is now as current as the host at encode time, so its per-chunk
                // sequence advances to the snapshot watermark.
                if (job.Watermark > 0 && (!m_chunkChangeSequence.TryGetValue(part.Key, out long priorSequence)
                    || job.Watermark > priorSequence))
                {
                    // The sequence only moves forward: a watermark of 150 over a prior 140 is
                    // stored, while 130 over 140 is not. A missing or zero watermark leaves it
                    // unchanged.
                    m_chunkChangeSequence[part.Key] = job.Watermark;
                }
                // Follow-up after the final part. Leaves-only fixes confirm only when asked, and
                // suppressed chunks request nothing. FinalFootprint resyncs are marked pending and
                // counted verified until Confirmed. Every other case queues a top-layer
                // confirmation with the job's purpose.
                if (job.LeavesOnly)
                {
                    m_leavesFixApplied++;
                    if (job.RequireTopLayerConfirmation)
                    {
                        QueueTopLayerConfirmation(part.Key, job.DigestPurpose == ChunkDigestPurpose.PatchFallback
                            ? ChunkDigestPurpose.PatchFallback
                            : job.DigestPurpose);
                    }
                }
                else if (m_mismatchSuppressed.Contains(part.Key))
                {
                    // The latest retry for this chunk has already exhausted its bounded allowance. Keep FIFO
                    // ordering by consuming the queued verification, but do not create another host/full-set
                    // request from this path.
                    m_mismatchRetrySuppressedVerifications++;
                }
                else if (job.RequireTopLayerConfirmation)
                {
                    if (job.DigestPurpose == ChunkDigestPurpose.FinalFootprint)
                    {
                        m_footprintResyncPending.Add(part.Key);
                        // Counting the chunk verified now keeps QueueFootprintVerification from
                        // taking another full digest while the confirmation is outstanding.
                        m_footprintVerified.Add(part.Key);
                    }
                    QueueTopLayerConfirmation(part.Key, job.DigestPurpose);
                }
                else
                {
                    QueueTopLayerConfirmation(part.Key, job.DigestPurpose);
                }
            }
        }

        private void ReleaseQueuedPart(ChunkKey key)
        {
            // Called once per dequeued job. Example: a count of 2 becomes 1; a count of 1 removes
            // both the entry and the generation.
            if (!m_queuedParts.TryGetValue(key, out int count))
            {
                return;
            }
            if (count > 1)
            {
                m_queuedParts[key] = count - 1;
                return;
            }
            m_queuedParts.Remove(key);
            m_chunkGeneration.Remove(key);
        }

        /// <summary>
        /// Drains the digest FIFO within budget, turning each loaded, stable chunk into one Initial
        /// top-layer job; no full digest is computed here. Unloaded chunks are dropped. Unstable
        /// ones go back to the tail and may come up again within this tick, still counting against
        /// budget.
        /// </summary>
        private void ComputeQueuedDigests()
        {
            // Submit within budget. A stability refusal re-queues the chunk for a later bounded retry.
            int initialBudget = Math.Max(1, m_options.ClientDigestComputationsPerTick);
            while (initialBudget > 0 && m_digestQueue.Count > 0)
            {
                ChunkKey key = m_digestQueue.Dequeue();
                if (!m_digestQueued.Remove(key))
                {
                    // Leftover entries cost no budget.
                    continue;
                }
                initialBudget--;
                if (!m_world.HasContents(key))
                {
                    // The chunk can legitimately unload after the event was queued but before this frame. Never
                    // compute or report that key as an implicit zero/empty digest.
                    m_digestsDroppedUnloaded++;
                    continue;
                }
                if (!IsStableForDigest(key, out string holdReason))
                {
                    // Content not final — deliberately deferred. Re-queue for a later bounded retry.
                    m_digestsDeferredNotStable++;
                    m_digestQueued.Add(key);
                    m_digestQueue.Enqueue(key);
                    NoteDigestNotStable(key, holdReason);
                    continue;
                }
                // Keep the same key/generation across the asynchronous hop.
                m_digestQueueGeneration.TryGetValue(key, out int generation);
                // Writing the value back creates an entry of 0 when none existed, so later results
                // are filtered against a known generation.
                m_digestQueueGeneration[key] = generation;
                // A chunk with top-layer work already pending is not queued twice; the pending job
                // covers it.
                if (m_topLayerQueued.Add(key))
                {
                    m_topLayerInitialQueued.Add(key);
                    m_topLayerWorkQueue.Enqueue(new TopLayerWork(
                        key,
                        generation,
                        TopLayerDigestKind.Initial));
                }
            }
        }

        private void SubmitTopLayerDigests()
        {
            // The budget is decremented on each loop, so dropped items count against it too.
            int budget = Math.Max(1, m_options.ClientDigestComputationsPerTick);
            while (budget-- > 0 && m_topLayerWorkQueue.Count > 0)
            {
                TopLayerWork item = m_topLayerWorkQueue.Peek();
                // An item whose chunk lost its contents or arrays is dropped, together with its
                // queue and confirmation claims.
                if (!m_world.HasContents(item.Key) ||
                    !(m_world is ITopLayerTerrainWorld reader) ||
                    !reader.TryGetChunkArrays(item.Key, out int[] data, out int[] lighting))
                {
                    m_topLayerWorkQueue.Dequeue();
                    m_topLayerQueued.Remove(item.Key);
                    m_topLayerInitialQueued.Remove(item.Key);
                    m_topConfirmationQueued.Remove(item.Key);
                    m_topConfirmationPurpose.Remove(item.Key);
                    continue;
                }
                DigestWorkKind kind;
                if (item.Kind == TopLayerDigestKind.Initial)
                {
                    kind = DigestWorkKind.TopLayerInitial;
                }
                else if (item.ConfirmationPurpose == uint.MaxValue)
                {
                    // A Confirmation job with purpose uint.MaxValue is a local refresh: its hashes
                    // update local state but are not reported to the host.
                    kind = DigestWorkKind.TopLayerRefresh;
                }
                else
                {
                    kind = DigestWorkKind.TopLayerConfirmation;
                }
                if (!m_digestPool.TrySubmitTopLayer(
                    item.Key,
                    item.Generation,
                    data,
                    lighting,
                    kind,
                    item.ConfirmationPurpose))
                {
                    // The pool refused work, so the head stays queued for the next tick.
                    break;
                }
                m_topLayerWorkQueue.Dequeue();
            }
        }

        private void SubmitFootprintDigests()
        {
            int budget = Math.Max(1, m_options.ClientMemoryVerificationsPerTick);
            while (budget-- > 0 && m_footprintFullQueue.Count > 0)
            {
                ChunkKey key = m_footprintFullQueue.Peek();
                // The item is dropped when the chunk left memory or lost its contents, or the
                // world has no packed access. The queued flag is released so a later trigger can
                // requeue the chunk.
                if (!m_memoryChunks.Contains(key) ||
                    !m_world.HasContents(key) ||
                    !(m_world is IPackedTerrainWorld packedWorld))
                {
                    m_footprintFullQueue.Dequeue();
                    m_footprintFullQueued.Remove(key);
                    continue;
                }
                ChunkPackedValueSource source = packedWorld.GetPackedCellSource(key);
                // A packed world that returns no source breaks its contract, so this throws.
                if (source == null)
                {
                    throw new InvalidOperationException(
                        "Packed cell source is unavailable for footprint digest " + key + ".");
                }
                m_digestQueueGeneration.TryGetValue(key, out int generation);
                if (!m_digestPool.TrySubmitFull(
                    key,
                    generation,
                    source,
                    DigestWorkKind.FullFinal))
                {
                    // Pool busy: keep the key at the head and retry next tick.
                    break;
                }
                m_footprintFullQueue.Dequeue();
                m_footprintFullQueued.Remove(key);
                // Submitting clears the dirty flag; an edit arriving later marks it again and
                // causes this result to be discarded.
                m_fullDigestDirty.Remove(key);
                m_fullInFlight.Add(key);
            }
        }

        /// <summary>
        /// Takes up to DigestBatch finished jobs. Results for chunks without contents or with an
        /// outdated generation are ignored. Failures release every claim so the chunk can be
        /// retried. Top-layer results update hashes and queue reports; full results store the hash
        /// and, for final-footprint work, queue a report.
        /// </summary>
        private void DrainDigestResults()
        {
            m_digestResults.Clear();
            m_digestPool.DrainCompleted(m_digestResults, Math.Max(1, m_options.DigestBatch));
            for (int i = 0; i < m_digestResults.Count; i++)
            {
                DigestWorkResult result = m_digestResults[i];
                if (!m_world.HasContents(result.Key))
                {
                    continue;
                }
                if (m_digestQueueGeneration.TryGetValue(result.Key, out int known) &&
                    known != result.Generation)
                {
                    continue;
                }
                if (!result.Succeeded)
                {
                    // A submitted but failed copy must not look permanently active. Re-arm initial
                    // row publication, respect a pending/confirmed verdict, or let a superseded full
                    // footprint take a fresh bounded turn. This never fabricates host agreement.
                    m_topLayerQueued.Remove(result.Key);
                    m_topLayerInitialQueued.Remove(result.Key);
                    m_topConfirmationQueued.Remove(result.Key);
                    m_topConfirmationPurpose.Remove(result.Key);
                    m_fullInFlight.Remove(result.Key);
                    if (result.Kind == DigestWorkKind.FullFinal)
                    {
                        m_footprintAwaitingVerdict.Remove(result.Key);
                        if (!m_footprintVerified.Contains(result.Key) &&
                            m_footprintFullQueued.Add(result.Key))
                        {
                            m_footprintFullQueue.Enqueue(result.Key);
                        }
                    }
                    CatchUpProblem?.Invoke("摘要后台任务失败：" + result.Key + " " + result.Error);
                    continue;
                }
                if (result.Kind == DigestWorkKind.TopLayerInitial ||
                    result.Kind == DigestWorkKind.TopLayerConfirmation ||
                    result.Kind == DigestWorkKind.TopLayerRefresh)
                {
                    m_topLayerQueued.Remove(result.Key);
                    // The result is reported as Initial if the job was queued as one or ran as
                    // one.
                    bool initial = m_topLayerInitialQueued.Remove(result.Key) ||
                        result.Kind == DigestWorkKind.TopLayerInitial;
                    m_topConfirmationQueued.Remove(result.Key);
                    if (m_topLayerDirty.Remove(result.Key))
                    {
                        // This result was formed before a block change. The completed result is
                        // structurally valid, but it cannot drive repair/retirement. Submit one
                        // bounded fresh confirmation for the current arrays.
                        if (m_topLayerQueued.Add(result.Key))
                        {
                            m_digestQueueGeneration.TryGetValue(result.Key, out int freshGeneration);
                            m_topLayerWorkQueue.Enqueue(new TopLayerWork(
                                result.Key,
                                freshGeneration,
                                TopLayerDigestKind.Confirmation,
                                uint.MaxValue));
                        }
                        continue;
                    }
                    // Only results that are not dirty count as checks and overwrite the stored
                    // hashes.
                    m_topLayerChecks++;
                    m_topHeightHashes[result.Key] = result.TopHeightHash;
                    m_topBlockHashes[result.Key] = result.TopBlockHash;
                    if (result.Kind != DigestWorkKind.TopLayerRefresh)
                    {
                        // The report records the session's change sequence at drain time, not at
                        // submission time.
                        m_topLayerReportQueue.Enqueue(new TopLayerReportItem(
                            result.Key,
                            result.TopHeightHash,
                            result.TopBlockHash,
                            m_lastAppliedChangeSequence,
                            initial ? TopLayerDigestKind.Initial : TopLayerDigestKind.Confirmation,
                            result.Purpose));
                    }
                    continue;
                }
                // For a full result, the hash is stored even when the result is then discarded as
                // dirty, so m_localHashes holds the latest drained value.
                m_fullInFlight.Remove(result.Key);
                m_localHashes[result.Key] = result.Value;
                m_digestsComputed++;
                m_digestsThisTick++;
                if (result.Kind == DigestWorkKind.FullFinal)
                {
                    // Edited since submission: a fresh footprint digest is queued instead of
                    // reporting a stale hash.
                    if (m_fullDigestDirty.Remove(result.Key))
                    {
                        if (m_footprintFullQueued.Add(result.Key))
                        {
                            m_footprintFullQueue.Enqueue(result.Key);
                        }
                    }
                    else
                    {
                        m_footprintAwaitingVerdict.Add(result.Key);
                        QueueDigestReport(result.Key, result.Value, ChunkDigestPurpose.FinalFootprint);
                    }
                }
                else if (result.Kind != DigestWorkKind.FullExplicit)
                {
                    // FullExplicit results only update m_localHashes; any other kind reaching this
                    // point throws.
                    throw new InvalidOperationException(
                        "Unknown client full digest work kind " + result.Kind + ".");
                }
            }
        }

        private void QueueDigestReport(ChunkKey key, uint hash, uint purpose)
        {
            // Only the FinalFootprint purpose is accepted; any other purpose throws.
            if (purpose != ChunkDigestPurpose.FinalFootprint)
            {
                throw new InvalidOperationException(
                    "Only final-footprint full digests may be reported.");
            }
            // The verifier may refuse when the chunk's bounded recheck allowance is used up; the
            // footprint claims are then released without a report.
            if (!m_verifier.TryBeginReverify(key, hash, out DigestEntry entry))
            {
                m_fullInFlight.Remove(key);
                m_footprintAwaitingVerdict.Remove(key);
                return; // terminal state already exhausted this chunk's bounded recheck allowance
            }
            m_reportQueue.Enqueue(new DigestEntry(entry.Key, entry.Hash, purpose));
            m_reportSentMs[key] = Environment.TickCount64;
        }

        private void SendQueuedTopLayerReports()
        {
            // Sends one message per entry, under the same per-tick entry budget as full reports. A
            // refused send stops the loop and keeps the head.
            int budget = Math.Max(1, m_options.ClientReportEntriesPerTick);
            while (budget-- > 0 && m_topLayerReportQueue.Count > 0)
            {
                TopLayerReportItem item = m_topLayerReportQueue.Peek();
                TopLayerDigestReport report = new TopLayerDigestReport
                {
                    Entries =
                    {
                        new TopLayerDigestReport.Types.Entry
                        {
                            Key = new ProtoChunkKey { X = item.Key.X, Z = item.Key.Z },
                            TopHeightHash = item.HeightHash,
                            TopBlockHash = item.BlockHash,
                            ClientChangeSequence = item.ChangeSequence,
                            Kind = item.Kind,
                            TopReady = true,
                            ConfirmationPurpose = item.ConfirmationPurpose
                        }
                    }
                };
                if (!m_messages.TrySend(0, MessageType.TopLayerDigestReport, report.ToByteArray()))
                {
                    break;
                }
                m_topLayerReportQueue.Dequeue();
                // After a confirmation is sent, the chunk awaits the host's Pending, Confirmed or
                // NotReady answer.
                if (item.Kind == TopLayerDigestKind.Confirmation)
                {
                    m_topConfirmationAwaiting.Add(item.Key);
                }
                m_reportsThisTick++;
            }
        }

        private void RefreshDirtyHashes()
        {
            // Unlike the other budgets, this one may be 0, which disables refreshes entirely.
            int budget = Math.Max(0, m_options.ClientHashRefreshesPerTick);
            while (budget > 0 && m_dirtyQueue.Count > 0)
            {
                ChunkKey key = m_dirtyQueue.Dequeue();
                // Leftover entries and chunks without contents cost no budget.
                if (!m_dirtyQueued.Remove(key) || !m_world.HasContents(key))
                {
                    continue;
                }
                budget--;
                // Footprint chunks get a dirty full digest. Every chunk gets a dirty top layer
                // and, if no top-layer job is pending, one local refresh job.
                if (ChunkDigestFootprint.Contains(Center, key))
                {
                    m_fullDigestDirty.Add(key);
                }
                m_topLayerDirty.Add(key);
                if (m_topLayerQueued.Add(key))
                {
                    m_digestQueueGeneration.TryGetValue(key, out int generation);
                    m_topLayerWorkQueue.Enqueue(new TopLayerWork(
                        key,
                        generation,
                        TopLayerDigestKind.Confirmation,
                        uint.MaxValue));
                }
                m_hashRefreshes++;
            }
        }

        /// <summary>
        /// Works in two phases. First, one full rotation of the queue replaces edited
        /// final-footprint entries with fresh footprint digests. Then up to one budget of head
        /// windows is sent as reports. A window is dequeued only after its report is sent, or when
        /// none of its entries can be reported.
        /// </summary>
        private void SendQueuedReports()
        {
            // Discard queued final-footprint descriptors whose chunk changed after the digest was taken,
            // and queue a fresh footprint digest for them instead.
            int deferredUnload = m_reportQueue.Count;
            // Each entry is dequeued and re-enqueued once, so the surviving entries keep their
            // relative order.
            while (deferredUnload-- > 0)
            {
                DigestEntry entry = m_reportQueue.Dequeue();
                if (entry.Purpose == ChunkDigestPurpose.FinalFootprint &&
                    m_fullDigestDirty.Remove(entry.Key))
                {
                    m_verifier.ForceUnverified(entry.Key);
                    m_reportSentMs.Remove(entry.Key);
                    m_footprintAwaitingVerdict.Remove(entry.Key);
                    if (m_footprintFullQueued.Add(entry.Key))
                    {
                        m_footprintFullQueue.Enqueue(entry.Key);
                    }
                }
                else
                {
                    m_reportQueue.Enqueue(entry); // rotate, keeping FIFO order
                }
            }

            // The window budget is the smaller of ClientReportEntriesPerTick and DigestBatch, each
            // at least 1: 32 and 16 give 16. With 5 entries queued, one window of 5 is tried.
            int batch = Math.Min(Math.Max(1, m_options.ClientReportEntriesPerTick), Math.Max(1, m_options.DigestBatch));
            while (batch > 0 && m_reportQueue.Count > 0)
            {
                int attempt = Math.Min(batch, m_reportQueue.Count);
                m_reportBatch.Clear();
                int dropped = 0;
                int seen = 0;
                foreach (DigestEntry entry in m_reportQueue) // attempted head window only; never copy the whole backlog
                {
                    if (seen++ >= attempt)
                    {
                        break;
                    }
                    // Entries without contents are left out of the report. Memory chunks are sent
                    // back for verification; other chunks count as dropped once the window is
                    // consumed.
                    if (!m_world.HasContents(entry.Key))
                    {
                        m_footprintAwaitingVerdict.Remove(entry.Key);
                        // A memory-resident chunk can lose its contents transiently; re-verify it once
                        // content is back. Only a chunk no longer in memory is counted as dropped.
                        if (m_memoryChunks.Contains(entry.Key))
                        {
                            m_reportsDeferredNotReady++;
                            m_verifier.ForceUnverified(entry.Key);
                            QueueMemoryVerification(entry.Key);
                        }
                        else
                        {
                            dropped++; // the owning chunk was unloaded after the digest was computed
                        }
                        continue;
                    }
                    m_reportBatch.Add(entry);
                }
                // No entry in the window can be reported: the window is consumed and its drops are
                // counted.
                if (m_reportBatch.Count == 0)
                {
                    for (int i = 0; i < attempt; i++)
                    {
                        m_reportQueue.Dequeue();
                    }
                    m_reportsDroppedUnloaded += dropped;
                    batch -= attempt;
                    continue;
                }

                ProtoChunkDigestReport report = new ProtoChunkDigestReport();
                for (int i = 0; i < m_reportBatch.Count; i++)
                {
                    DigestEntry entry = m_reportBatch[i];
                    uint localHash = entry.Hash;
                    // Edited after queueing: a chunk whose content is still changing is pulled out
                    // for later verification. Otherwise the stored hash is used and the top layer
                    // is recaptured.
                    if (m_dirtyQueued.Contains(entry.Key))
                    {
                        // The chunk was edited after its digest was queued; use the latest known local hash.
                        if (!IsStableForDigest(entry.Key, out string holdReason))
                        {
                            // Content still changing: do not report; re-verify the chunk later.
                            m_reportsDeferredNotStable++;
                            m_reportsDeferredNotStableLoggedReason = holdReason;
                            m_footprintAwaitingVerdict.Remove(entry.Key);
                            // RemoveAt with i-- keeps the loop index on the next entry; the
                            // removed entry is still dequeued with its window.
                            m_reportBatch.RemoveAt(i);
                            m_verifier.ForceUnverified(entry.Key);
                            QueueMemoryVerification(entry.Key);
                            i--;
                            continue;
                        }
                        m_dirtyQueued.Remove(entry.Key);
                        // Uses the stored hash, which may predate the edit if no newer digest has
                        // drained yet; the queued hash is the fallback.
                        localHash = m_localHashes.TryGetValue(entry.Key, out uint refreshed) ? refreshed : entry.Hash;
                        TryCaptureTopLayer(entry.Key);
                        m_hashRefreshes++;
                        m_digestsComputed++;
                        m_digestsThisTick++;
                        m_reportHashesRefreshed++;
                    }
                    else if (m_localHashes.TryGetValue(entry.Key, out uint latestHash) && latestHash != localHash)
                    {
                        // Never send an already-known stale full digest.
                        if (latestHash == 0U)
                        {
                            // A zero hash is never reported; re-verify the chunk instead.
                            m_clientHashZero++;
                            m_footprintAwaitingVerdict.Remove(entry.Key);
                            m_reportBatch.RemoveAt(i);
                            m_verifier.ForceUnverified(entry.Key);
                            QueueMemoryVerification(entry.Key);
                            i--;
                            continue;
                        }
                        // A newer stored hash replaces the queued one; a zero newer hash was
                        // pulled out just above instead of being reported.
                        localHash = latestHash;
                        m_reportHashesRefreshed++;
                    }

                    // Missing top-layer hashes are captured synchronously. If capture fails, 0 is
                    // sent for each.
                    if (!m_topHeightHashes.ContainsKey(entry.Key) || !m_topBlockHashes.ContainsKey(entry.Key))
                    {
                        TryCaptureTopLayer(entry.Key);
                    }
                    m_topHeightHashes.TryGetValue(entry.Key, out uint topHeightHash);
                    m_topBlockHashes.TryGetValue(entry.Key, out uint topBlockHash);

                    // A Legacy purpose is sent as FinalFootprint, and an unknown ClientEngineStage
                    // is sent as 0.
                    report.Entries.Add(new ProtoChunkDigestReport.Types.Entry
                    {
                        Key = new ProtoChunkKey { X = entry.Key.X, Z = entry.Key.Z },
                        Hash = localHash,
                        ClientChangeSequence = m_lastAppliedChangeSequence,
                        ClientEngineStage = (uint)Math.Max(0, EngineStageOf(entry.Key)),
                        ClientTopHeightHash = topHeightHash,
                        ClientTopBlockHash = topBlockHash,
                        Purpose = entry.Purpose == ChunkDigestPurpose.Legacy
                            ? ChunkDigestPurpose.FinalFootprint
                            : entry.Purpose
                    });
                }
                // On refusal nothing is dequeued and the loop stops, so the same window is rebuilt
                // next tick. Side effects already applied to pulled-out entries remain.
                if (!m_messages.TrySend(0, MessageType.ChunkDigestReport, report.ToByteArray()))
                {
                    // No FIFO consumption on a failed send: retry the same attempt next frame.
                    m_reportSendDeferrals++;
                    break;
                }
                // The whole window is consumed, including entries that were removed from the
                // batch.
                for (int i = 0; i < attempt; i++)
                {
                    m_reportQueue.Dequeue();
                }
                m_reportsDroppedUnloaded += dropped;
                m_reportsSent++;
                m_reportEntriesSent += m_reportBatch.Count;
                m_reportsThisTick += m_reportBatch.Count;
                m_reportsInSecond += m_reportBatch.Count;
                batch -= attempt;
            }
        }

        private void CheckQueueSaturation()
        {
            // The backlog sums the digest, resync and refresh queues and the unsent full-set
            // parts, plus 1 if any delta is pending.
            int backlog = m_digestQueued.Count + m_resyncQueue.Count + m_dirtyQueued.Count
                + (m_clientChunkFullParts.Count - m_clientChunkFullPartIndex) + (m_clientChunkDeltaPending.Count == 0 ? 0 : 1);
            long now = Environment.TickCount64;
            if (backlog == 0)
            {
                m_saturatedSinceMs = 0;
                m_lastSaturationLogMs = 0;
                return;
            }
            // The first non-empty tick only starts the timer. A log needs the backlog to persist
            // for ClientQueueSaturationLogMs and is then rate-limited by ClientQueueLogIntervalMs.
            // An empty backlog resets both.
            if (m_saturatedSinceMs == 0)
            {
                m_saturatedSinceMs = now;
                return;
            }
            long saturatedMs = now - m_saturatedSinceMs;
            if (saturatedMs < m_options.ClientQueueSaturationLogMs)
            {
                return;
            }
            if (m_lastSaturationLogMs != 0 && now - m_lastSaturationLogMs < m_options.ClientQueueLogIntervalMs)
            {
                return;
            }
            m_lastSaturationLogMs = now;
            Saturated?.Invoke("客户端同步队列持续饱和 " + (saturatedMs / 1000.0).ToString("0.0")
                + " s：待算摘要 " + m_digestQueued.Count + "（每帧预算 " + m_options.ClientDigestComputationsPerTick
                + "）· 待落地回传 " + m_resyncQueue.Count + "（每帧预算 " + m_options.ClientResyncPartsPerTick
                + "）· 待刷新摘要 " + m_dirtyQueued.Count + "（每帧预算 " + m_options.ClientHashRefreshesPerTick
                + "）· 待发内存区块消息 " + (m_clientChunkFullParts.Count - m_clientChunkFullPartIndex) + " 片 + 增量 "
                + m_clientChunkDeltaPending.Count + " 块（每帧预算 " + m_options.ClientChunkMessagesPerTick
                + " 条） → 块加载快于预算消化（飞行/快速移动时的预期背压，不是丢包）：全部块仍按 FIFO 逐帧上报，"
                + "不丢弃、不假成功；累计已算摘要 " + m_digestsComputed + " 块 · 累计上报 " + m_reportEntriesSent
                + " 条 · 本帧上报 " + m_reportsThisTick + " 条");
        }

        /// <summary>A host payload violated the documented frame contract (bad run/edit). Fail closed and loud: the chunk is NOT counted resolved and the re-check path is untouched.</summary>
        private void ReportDecodeFailure(ChunkKey key, Exception error)
        {
            // Every failure is counted. At most one log per interval is written, reporting how
            // many failures happened since the previous log.
            m_decodeFailuresSinceLog++;
            long now = Environment.TickCount64;
            if (m_lastDecodeFailureLogMs != 0 && now - m_lastDecodeFailureLogMs < m_options.ClientQueueLogIntervalMs)
            {
                return;
            }
            long sinceLog = m_decodeFailuresSinceLog;
            m_decodeFailuresSinceLog = 0;
            m_lastDecodeFailureLogMs = now;
            DecodeFailed?.Invoke("回传载荷解码失败（区块 " + key + "）：" + error.GetType().Name + " " + error.Message
                + " → 这一片**不落地**（不当成已覆盖），计入 ResyncDecodeFailures；最近这段共失败 "
                + sinceLog + " 片，累计 " + m_resyncDecodeFailures + " 片");
        }

        /// <summary>
        /// Re-request retries that came back NotReady: a NotReady answer arms its own re-check, exponentially spaced
        /// and bounded, so chunks loaded while the host could not compare them do not stay Unverified forever.
        /// </summary>
        private void FlushDueNotReadyRetries()
        {
            // Due entries are collected first and removed afterwards, because the dictionary
            // cannot change during enumeration. Updating DueMs in place is allowed because
            // NotReadyRetry is a class.
            if (m_notReadyRetries.Count == 0)
            {
                return;
            }
            long now = Environment.TickCount64;
            List<KeyValuePair<ChunkKey, uint>> due = null;
            foreach (KeyValuePair<ChunkKey, NotReadyRetry> entry in m_notReadyRetries)
            {
                if (now < entry.Value.DueMs)
                {
                    continue;
                }
                // A chunk still without contents is pushed back by ClientMemoryVerifyRetryMs
                // rather than retried immediately.
                if (!m_world.HasContents(entry.Key))
                {
                    // Still not loaded locally: do not spin, just try again in a bit.
                    entry.Value.DueMs = now + Math.Max(1, m_options.ClientMemoryVerifyRetryMs);
                    m_notReadyRetriesDeferred++;
                    continue;
                }
                (due ?? (due = new List<KeyValuePair<ChunkKey, uint>>())).Add(
                    new KeyValuePair<ChunkKey, uint>(entry.Key, entry.Value.Purpose));
            }
            if (due == null)
            {
                return;
            }
            for (int i = 0; i < due.Count; i++)
            {
                ChunkKey key = due[i].Key;
                uint purpose = due[i].Value;
                // Removing the entry means a later NotReady starts its backoff from attempt 0
                // again.
                m_notReadyRetries.Remove(key);
                if (m_mismatchSuppressed.Contains(key))
                {
                    // Exhaustion is terminal for the current host-confirmation chain as well.
                    m_mismatchRetrySuppressedVerifications++;
                    continue;
                }
                // Footprint retries go back through the footprint gates. Other purposes queue a
                // top-layer confirmation, with Legacy sent as purpose 2.
                if (purpose == ChunkDigestPurpose.FinalFootprint)
                {
                    QueueFootprintVerification(key);
                }
                else
                {
                    QueueTopLayerConfirmation(key, purpose == ChunkDigestPurpose.Legacy ? 2u : purpose);
                    m_reReports++;
                }
            }
        }

        /// <summary>
        /// Backoff is NotReadyRetryBaseMs shifted left by the attempt (shift capped at 8), limited
        /// to NotReadyRetryMaxMs and at least 1. Example: base 250 at attempt 3 gives 2000 ms; with
        /// max 5000, attempt 5 gives 8000, capped to 5000. The attempt grows only while an earlier
        /// retry is still pending.
        /// </summary>
        private void ScheduleNotReadyRetry(ChunkKey key, uint purpose = ChunkDigestPurpose.Legacy)
        {
            m_notReadyRetries.TryGetValue(key, out NotReadyRetry prior);
            int attempt = prior == null ? 0 : prior.Attempt + 1;
            // Exponential backoff: base << attempt, capped.
            long backoff = (long)m_options.NotReadyRetryBaseMs << Math.Min(attempt, 8);
            if (backoff > m_options.NotReadyRetryMaxMs)
            {
                backoff = m_options.NotReadyRetryMaxMs;
            }
            if (backoff < 1)
            {
                backoff = 1;
            }
            m_notReadyRetries[key] = new NotReadyRetry
            {
                DueMs = Environment.TickCount64 + backoff,
                Attempt = attempt,
                Purpose = purpose
            };
        }

        /// <summary>
        /// Send an already encoded player position report to the host.
        /// </summary>
        public bool SendPlayerPosition(byte[] payload)
        {
            // An empty or null payload is refused without sending.
            if (payload == null || payload.Length == 0)
            {
                return false;
            }
            return m_messages.TrySend(0, MessageType.PlayerPosition, payload);
        }

        /// <summary>
        /// Dispatches through the registry to the handler registered for the frame's type.
        /// </summary>
        private void OnFrame(ReceivedFrame frame)
        {
            m_messages.Dispatch(in frame);
        }

        /// <summary>
        /// A kicked ack or a rejected join raises its event and returns without marking the
        /// handshake, so Handshaken and LocalClientId stay unchanged. Otherwise the ack binds the
        /// id, tickets, profiles and placement, and records the rejoin fields. Finally the full
        /// memory-chunk set is queued unless a profile is required.
        /// </summary>
        private void HandleHelloAck(HelloAck ack)
        {
            if (ack.Kicked)
            {
                m_kickedCount++;
                string reason = string.IsNullOrEmpty(ack.KickReason) ? "host-kicked" : ack.KickReason;
                LanriZo.Engine.ModLog.Warn("[ZalneRex][terrain] Host kicked this connection during handshake: " + reason
                    + " → 直接退出世界，不重连");
                KickedByHost?.Invoke(reason, false);
                return;
            }
            if (ack.Rejected)
            {
                JoinRejected?.Invoke(ack.ClientId, ack.RejectReason ?? string.Empty);
                return;
            }
            // HelloAck alone binds this data stream to the host-assigned id.
            LocalClientId = ack.ClientId;
            // A ticket of any length other than 32 bytes is treated as not issued.
            CircuitTicket = ack.CircuitTicket != null && ack.CircuitTicket.Length == 32
                ? ack.CircuitTicket.ToByteArray()
                : Array.Empty<byte>();
            CircuitTicketError = CircuitTicket.Length == 0 ? "host-did-not-issue-circuit-ticket" : string.Empty;
            TerrainTicket = ack.TerrainTicket != null && ack.TerrainTicket.Length == 32
                ? ack.TerrainTicket.ToByteArray()
                : Array.Empty<byte>();
            TerrainTicketError = TerrainTicket.Length == 0 ? "host-did-not-issue-terrain-ticket" : string.Empty;
            HostIdentity = ack.HostIdentity ?? string.Empty;
            HostName = ack.HostName ?? string.Empty;
            {
                // The decoder's identity and alias outputs are not used; only the decoded profiles
                // are kept.
                int enteredClientId;
                string identity;
                bool enteredHasAlias, enteredAlias;
                HostProfile = LanriZo.Net.PlayerProfileCodec.FromMessage(
                    ack.HostProfile, out enteredClientId, out identity, out enteredHasAlias, out enteredAlias);
                int assignedClientId;
                string assignedIdentity;
                bool assignedHasAlias, assignedAlias;
                AssignedProfile = LanriZo.Net.PlayerProfileCodec.FromMessage(
                    ack.AssignedProfile, out assignedClientId, out assignedIdentity,
                    out assignedHasAlias, out assignedAlias);
                AssignedSkinAssetPresent = ack.AssignedSkinAssetPresent;
                HasAssignedPlacement = ack.HasAssignedPlacement;
                AssignedPosition = ack.AssignedPosition == null
                    ? default(LanriZo.Players.PlayerPlacement)
                    : new LanriZo.Players.PlayerPlacement(
                        ack.AssignedPosition.X,
                        ack.AssignedPosition.Y,
                        ack.AssignedPosition.Z);
                AssignedSpawnPosition = ack.AssignedSpawnPosition == null
                    ? default(LanriZo.Players.PlayerPlacement)
                    : new LanriZo.Players.PlayerPlacement(
                        ack.AssignedSpawnPosition.X,
                        ack.AssignedSpawnPosition.Y,
                        ack.AssignedSpawnPosition.Z);
                HasAssignedState = ack.HasAssignedState;
                AssignedIsFlying = ack.AssignedIsFlying;
                AssignedIsCrouching = ack.AssignedIsCrouching;
            }
            if (ack.HasAssignedPlacement && ack.AssignedPosition != null)
            {
                global::Engine.Vector3 placement = new global::Engine.Vector3(
                    ack.AssignedPosition.X, ack.AssignedPosition.Y, ack.AssignedPosition.Z);
                // When the ack carries no spawn, the spawn falls back to the assigned position.
                global::Engine.Vector3 spawn = ack.AssignedSpawnPosition != null
                    ? new global::Engine.Vector3(ack.AssignedSpawnPosition.X, ack.AssignedSpawnPosition.Y, ack.AssignedSpawnPosition.Z)
                    : placement;
                LanriZo.Engine.ClientSpawnPlacement.Set(placement, spawn);
            }
            else
            {
                LanriZo.Engine.ClientSpawnPlacement.Clear();
            }
            ProfileRequired = ack.ProfileRequired;
            ProfileRequiredReason = ack.ProfileRequiredReason ?? string.Empty;
            HostSessionId = ack.SessionId ?? string.Empty;
            // Bit 0 of the flags selects persisted module logging.
            ModuleLogPersistRequested = (ack.Flags & 1u) != 0;
            RejoinAccepted = ack.RejoinAccepted;
            RejoinHeadSequence = ack.HeadSequence;
            RejoinReason = ack.RejoinReason ?? string.Empty;
            Handshaken = true;
            Handshakes++;
            // A refused rejoin marks catch-up rejected, which also counts as resolved for the
            // resident requeue. A non-empty reason is read as the host planning a full import on
            // this connection.
            if (m_helloClaimedRejoin && !RejoinAccepted)
            {
                // The host refused OUR catch-up request. Record it loudly; the subscriber decides whether to drop.
                bool hostWillFullImport = !string.IsNullOrEmpty(RejoinReason);
                m_catchUpRejectedOnce = true;
                CatchUpRejectReason = string.IsNullOrEmpty(RejoinReason)
                    ? "主机没有会话字段（旧构建）→ 无法确认同一会话" : RejoinReason;
                CatchUpTrace?.Invoke("主机拒绝重连（alreadyHasWorld=true → RejoinAccepted=false）："
                    + CatchUpRejectReason + " · 主机会话=" + SessionIdentity.Short(HostSessionId)
                    + " · 上次应用序号=" + m_lastAppliedChangeSequence
                    + (hostWillFullImport ? " → 主机将在本连接下发整图（客户端作废旧会话后等导入）"
                       : " → 旧主机不会下发整图，必须断开重连成首次加入"));
                RejoinRejected?.Invoke(CatchUpRejectReason, hostWillFullImport);
            }
            else if (RejoinAccepted)
            {
                // An accepted rejoin restarts catch-up from scratch; UpdateCatchUpOnTick sends the
                // Request on the next Tick.
                m_catchUpRequestAttempts = 0;
                m_catchUpRequestSentMs = 0;
                m_catchUpBeginReceived = false;
                m_catchUpBarrierReceived = false;
                m_catchUpCompleted = false;
                m_catchUpRejectedOnce = false;
                m_catchUpTargetSequence = -1;
                m_catchUpBarrierMs = 0;
                m_catchUpAppliedChanges = 0;
                m_catchUpMessages = 0;
                m_catchUpNoResponseLogged = false;
                m_catchUpAppliedSent = false;
                m_catchUpSendFailureLogged = false;
                m_catchUpAppliedSendFailureLogged = false;
                CatchUpTrace?.Invoke("主机接受重连：会话=" + SessionIdentity.Short(HostSessionId)
                    + " · 上次应用序号=" + m_lastAppliedChangeSequence
                    + " · 主机水位=" + RejoinHeadSequence + " → 将请求追帧（不下整图）");
                // 重连后把常驻集合排进与加载/编辑同一摘要流水线——但要等追帧兑现后再排，
                // 否则会在重放前用陈旧世界上报。
                ArmResidentRequeue("同一会话重连被接受，追帧完成后核对全部常驻区块");
            }
            // The full memory set also replaces any pending deltas, and it is queued after every
            // handshake that does not require a profile.
            if (!ProfileRequired)
            {
                QueueClientChunkFullSet();
            }
            else
            {
                // The host refused registration until the player creates a profile; report the memory set after the next handshake.
                CatchUpTrace?.Invoke("HelloAck 要求先创建角色（"
                    + (string.IsNullOrEmpty(ProfileRequiredReason) ? "主机未给原因" : ProfileRequiredReason)
                    + "）→ 本次不上报客户端内存区块集合，等角色创建后重新握手");
            }
        }

        // ---- overload-protection handlers (all bounded; malformed → log + drop; never guess ranges) ----

        private void HandleCatchUp(CatchUp message)
        {
            // Any exception from the core marks catch-up rejected and raises CatchUpRejected, so a
            // bad frame ends catch-up instead of propagating out of dispatch.
            try
            {
                HandleCatchUpCore(message);
            }
            catch (Exception error)
            {
                // Catch-up is the recovery path: a decode exception must NEVER tear down the tick loop.
                m_catchUpRejectedOnce = true;
                CatchUpRejectReason = "追帧控制帧解析失败：" + error.GetType().Name + " " + error.Message;
                CatchUpProblem?.Invoke(CatchUpRejectReason + " → 丢弃该帧（不猜阶段/范围）；请主机检查协议版本");
                CatchUpRejected?.Invoke(CatchUpRejectReason);
            }
        }

        private void HandleCatchUpCore(CatchUp message)
        {
            // The phase is taken from the low byte of the field; unknown values reach the default
            // case.
            CatchUpStage phase = (CatchUpStage)(byte)message.Phase;
            long lastApplied = message.LastApplied;
            long head = message.Head;
            long firstRetained = message.FirstRetained;
            int changeCount = message.ChangeCount;
            string reason = message.Reason ?? string.Empty;
            switch (phase)
            {
                // Begin sets the target, resets the applied counters for this catch-up, and opens
                // the replay window.
                case CatchUpStage.Begin:
                    m_catchUpBeginReceived = true;
                    m_catchUpBarrierReceived = false;
                    m_catchUpTargetSequence = head;
                    m_catchUpBarrierMs = 0;
                    m_catchUpAppliedChanges = 0;
                    m_catchUpMessages = 0;
                    // Replay window: live changes beyond the host head are held until the replay completes.
                    m_replayActive = true;
                    m_replayTargetSequence = head;
                    m_replayStartedMs = Environment.TickCount64;
                    m_replayStuckLogged = false;
                    CatchUpTrace?.Invoke("追帧开始（主机）：请求序号=" + lastApplied + " · 主机水位=" + head
                        + " · 保留历史=[" + (firstRetained > head ? "empty" : firstRetained + ".." + head) + "]"
                        + " · 待重放改动=" + changeCount + " 条 → 等 CellChange 重放与 Barrier");
                    break;
                case CatchUpStage.Barrier:
                    // A Barrier without a preceding Begin is still honoured; only a problem is
                    // reported.
                    if (!m_catchUpBeginReceived)
                    {
                        CatchUpProblem?.Invoke("收到追帧 Barrier 但之前没有 Begin（head=" + head + "）→ 仍按水位判定，记录协议异常");
                    }
                    m_catchUpBarrierReceived = true;
                    m_catchUpBarrierMs = Environment.TickCount64;
                    m_catchUpTargetSequence = head;
                    // Already at the head: the replay window closes and held live changes are
                    // applied now. Otherwise UpdateCatchUpOnTick keeps waiting.
                    if (m_lastAppliedChangeSequence >= head)
                    {
                        m_replayActive = false;
                        FlushHeldChanges("Barrier 且已到水位");
                    }
                    CatchUpTrace?.Invoke("追帧重放已发完（Barrier）：主机水位=" + head
                        + " · 本端上次应用=" + m_lastAppliedChangeSequence
                        + (m_lastAppliedChangeSequence >= head ? " → 已到水位，回报 Applied" : " → 等剩余重放数据"));
                    break;
                case CatchUpStage.Rejected:
                    m_replayActive = false;
                    // An explicit catch-up refusal closes the replay window; held live edits are dropped.
                    if (m_heldChanges.Count > 0)
                    {
                        m_heldLiveDropped += m_heldChanges.Count;
                        m_heldChanges.Clear();
                    }
                    m_catchUpRejectedOnce = true;
                    CatchUpRejectReason = string.IsNullOrEmpty(reason) ? "主机拒绝追帧（未给原因）" : reason;
                    CatchUpTrace?.Invoke("追帧被拒绝（主机）：请求序号=" + lastApplied + " · 主机水位=" + head
                        + " · 保留历史=[" + (firstRetained > head ? "empty" : firstRetained + ".." + head) + "]"
                        + " · 原因=" + CatchUpRejectReason + " → 必须作废旧会话、整图重下");
                    CatchUpRejected?.Invoke(CatchUpRejectReason);
                    break;
                // Request and Applied are client-to-host phases.
                case CatchUpStage.Request:
                case CatchUpStage.Applied:
                    CatchUpProblem?.Invoke("客户端收到不该由主机发送的追帧阶段 " + phase + " → 丢弃（协议方向错误，计入日志）");
                    break;
                default:
                    CatchUpProblem?.Invoke("客户端收到未知追帧阶段 " + (byte)phase + " → 丢弃（不猜语义）");
                    break;
            }
        }

        /// <summary>
        /// Drive catch-up terminal states from the local tick (called by `Tick`): retry the `Request`
        /// (bounded), expire an unanswered `Begin` wait, and report `Applied` once we have reached the
        /// host barrier.
        /// </summary>
        private void UpdateCatchUpOnTick(long nowMs)
        {
            // Does nothing unless an accepted rejoin is still unresolved. Otherwise, in order:
            // expire a stuck replay window, send or resend the Request until Begin arrives, then
            // report Applied once the target is reached after a Barrier.
            if (!Handshaken || !RejoinAccepted || m_catchUpCompleted || m_catchUpRejectedOnce)
            {
                return;
            }

            // Replay-window expiry: never wait forever for a `Barrier` — queue the held live edits for verification,
            // drop them, and fall back to the normal watermark rule. Bounded by the ack timeout; logged once.
            if (m_replayActive && m_replayStartedMs != 0 && nowMs - m_replayStartedMs > m_options.CatchUpAckTimeoutMs)
            {
                if (m_heldChanges.Count > 0)
                {
                    if (!m_replayStuckLogged)
                    {
                        m_replayStuckLogged = true;
                        CatchUpProblem?.Invoke("追帧超过 " + m_options.CatchUpAckTimeoutMs + "ms 仍未结束（已应用="
                            + m_lastAppliedChangeSequence + " / 目标=" + m_replayTargetSequence
                            + "）→ 暂存的 " + m_heldChanges.Count + " 条实时改动不再无限等：全部排进强制核对后丢弃暂存（不一致由主机回传整块）");
                    }
                    // Held edits are not applied here; each of their chunks is queued for forced
                    // verification instead.
                    for (int i = 0; i < m_heldChanges.Count; i++)
                    {
                        QueueMemoryVerification(m_heldChanges[i].Key);
                    }
                    m_heldLiveDropped += m_heldChanges.Count;
                    m_heldChanges.Clear();
                }
                m_replayActive = false;
                m_replayTargetSequence = -1;
                m_replayStartedMs = 0;
            }

            if (!m_catchUpBeginReceived)
            {
                // Request / resend (bounded): re-asking is harmless and lets a dropped first request recover.
                bool retryDue = m_catchUpRequestSentMs == 0 || nowMs - m_catchUpRequestSentMs >= m_options.CatchUpRequestRetryMs;
                if (retryDue && m_catchUpRequestAttempts < m_options.CatchUpRequestMaxRetries)
                {
                    CatchUp request = new CatchUp { Phase = CatchUpPhase.Request, LastApplied = m_lastAppliedChangeSequence };
                    if (!m_messages.TrySend(0, MessageType.CatchUp, request.ToByteArray()))
                    {
                        // Send refused (backpressure / gone): do NOT count it as a request; retry after the retry interval.
                        m_catchUpRequestSentMs = nowMs;
                        if (!m_catchUpSendFailureLogged)
                        {
                            m_catchUpSendFailureLogged = true;
                            CatchUpProblem?.Invoke("追帧请求发送失败（显式背压 / 连接不可用）→ 不假装已请求，下一帧重试；若一直发不出去，tick 的看门狗会拆链重连");
                        }
                        return;
                    }
                    m_catchUpRequestAttempts++;
                    m_catchUpRequestSentMs = nowMs;
                    // The first optimistic replay window keeps its known target if a resend is needed.
                    m_replayActive = true;
                    // The window opens before Begin arrives, aiming at the head reported in
                    // HelloAck or at a higher earlier target.
                    m_replayTargetSequence = Math.Max(m_replayTargetSequence, RejoinHeadSequence);
                    m_replayStartedMs = nowMs;
                    m_replayStuckLogged = false;
                    CatchUpTrace?.Invoke("请求追帧（第 " + m_catchUpRequestAttempts + "/" + m_options.CatchUpRequestMaxRetries
                        + " 次）：上次应用序号=" + m_lastAppliedChangeSequence + " · 主机会话=" + SessionIdentity.Short(HostSessionId));
                    return;
                }
                // Logged once after the last attempt, and held edits are released only at that
                // point. Later ticks return without action.
                if (m_catchUpRequestAttempts >= m_options.CatchUpRequestMaxRetries && !m_catchUpNoResponseLogged)
                {
                    m_catchUpNoResponseLogged = true;
                    CatchUpProblem?.Invoke("追帧请求已重发 " + m_catchUpRequestAttempts + " 次仍没有收到主机 Begin（上次应用序号="
                        + m_lastAppliedChangeSequence + "）→ 不再无限重发；本端保留上次应用序号，下次重连时再请求（不假装追帧成功）");
                    // The replay window can no longer be trusted: release any held edits to immediate verification.
                    if (m_replayActive)
                    {
                        for (int i = 0; i < m_heldChanges.Count; i++)
                        {
                            QueueMemoryVerification(m_heldChanges[i].Key);
                        }
                        m_heldLiveDropped += m_heldChanges.Count;
                        m_heldChanges.Clear();
                        m_replayActive = false;
                        m_replayTargetSequence = -1;
                        m_replayStartedMs = 0;
                    }
                }
                return;
            }

            // Begin received: once we have REACHED the barrier the host's replay for this window has been applied.
            if (m_catchUpBarrierReceived)
            {
                // Applied is sent once, and only after the target is reached. A refused send
                // leaves catch-up incomplete and retries next tick.
                if (m_lastAppliedChangeSequence >= m_catchUpTargetSequence)
                {
                    if (!m_catchUpAppliedSent)
                    {
                        CatchUp applied = new CatchUp { Phase = CatchUpPhase.Applied, LastApplied = m_lastAppliedChangeSequence, Head = m_catchUpTargetSequence };
                        if (!m_messages.TrySend(0, MessageType.CatchUp, applied.ToByteArray()))
                        {
                            // Report refused (backpressure): do NOT mark it sent and do NOT mark catch-up complete. Retry next tick.
                            if (!m_catchUpAppliedSendFailureLogged)
                            {
                                m_catchUpAppliedSendFailureLogged = true;
                                CatchUpProblem?.Invoke("追帧完成回报（Applied）发送失败（显式背压 / 连接不可用）→ 不标完成，下一帧重试（不假装追帧已确认）");
                            }
                            return;
                        }
                        m_catchUpAppliedSent = true;
                        m_catchUpCompleted = true;
                        CatchUpTrace?.Invoke("追帧完成：本端已应用到=" + m_lastAppliedChangeSequence + " · 主机水位=" + m_catchUpTargetSequence
                            + " · 重放落地改动=" + m_catchUpAppliedChanges + " 条 / " + m_catchUpMessages + " 批 → 已回报 Applied");
                    }
                    return;
                }
                // Barrier arrived but we are still behind: hold the request open (no fake completion) and report each wait.
                if (m_catchUpBarrierMs != 0 && nowMs - m_catchUpBarrierMs > m_options.CatchUpAckTimeoutMs
                    && nowMs - m_catchUpWaitTimeoutLogged > m_options.CatchUpLogIntervalMs)
                {
                    // Logs at most once per CatchUpLogIntervalMs after the ack timeout; catch-up
                    // stays open.
                    m_catchUpWaitTimeoutLogged = nowMs;
                    CatchUpProblem?.Invoke("追帧 Barrier 已到但本端仍未到水位（已应用=" + m_lastAppliedChangeSequence + " / 目标=" + m_catchUpTargetSequence
                        + "，已等 " + (nowMs - m_catchUpBarrierMs) + "ms）→ 保持请求状态，不假装完成；缺失的改动会在下一次重连追帧里重放");
                }
            }
        }

        /// <summary>
        /// Applies a host top-layer patch. A chunk without contents, or any cell outside 16 × 256 ×
        /// 16, ends handling with an escalation count and writes nothing. Valid cells are written
        /// through the trimming writer when one is available. A confirmation is then queued if the
        /// host asked for one and the chunk is in memory.
        /// </summary>
        private void HandleTopLayerFix(TopLayerFix message)
        {
            if (message?.Key == null)
            {
                return;
            }
            ChunkKey key = new ChunkKey(message.Key.X, message.Key.Z);
            m_topLayerFixesReceived++;
            // The awaiting flag is cleared first, so a new mismatch report can follow even if this
            // fix is refused.
            m_topLayerAwaitingFix.Remove(key);
            if (!m_world.HasContents(key))
            {
                m_topLayerFixEscalations++;
                return;
            }
            if (message.Cells.Count > 0)
            {
                List<CellEdit> edits = new List<CellEdit>(message.Cells.Count);
                for (int cellIndex = 0; cellIndex < message.Cells.Count; cellIndex++)
                {
                    LanriZo.Protocol.Terrain.CellEdit cell = message.Cells[cellIndex];
                    if (cell == null)
                    {
                        continue;
                    }
                    // Bounds are checked for every cell before any cell is written, so one
                    // out-of-range cell aborts the whole fix.
                    if (cell.X < 0 || cell.X >= 16 || cell.Z < 0 || cell.Z >= 16 || cell.Y < 0 || cell.Y >= 256)
                    {
                        m_topLayerFixEscalations++;
                        return;
                    }
                    edits.Add(new CellEdit(cell.X, cell.Y, cell.Z, cell.Contents, cell.Data));
                }
                if (edits.Count > 0)
                {
                    if (m_world is ITopLayerTrimTerrainWriter trimWriter)
                    {
                        int written = trimWriter.ApplyTopLayerWithTrim(key, edits);
                        m_topLayerFixCellsApplied += edits.Count;
                        // The trimming writer may write more cells than were sent; the excess is
                        // counted as trimmed.
                        if (written > edits.Count)
                        {
                            m_topLayerTrimmedCells += written - edits.Count;
                        }
                    }
                    else
                    {
                        m_world.ApplyCells(key, edits);
                        m_topLayerFixCellsApplied += edits.Count;
                        m_topLayerTrimUnavailable++;
                    }
                }
            }
            // The cells have already been written at this point; only the follow-up confirmation
            // is withheld.
            if (!message.RequireTopLayerConfirmation)
            {
                CatchUpProblem?.Invoke("收到未要求确认的旧式顶层补丁（区块 " + key + "）→ 拒绝该补丁完成状态，需主机更新协议流程");
                return;
            }
            if (m_memoryChunks.Contains(key))
            {
                // A Legacy purpose is confirmed as purpose 3.
                uint purpose = message.ConfirmationPurpose == ChunkDigestPurpose.Legacy ? 3u : message.ConfirmationPurpose;
                QueueTopLayerConfirmation(key, purpose);
            }
        }

        /// <summary>
        /// Processes entries in order. A missing key or an unknown verdict abandons the rest of the
        /// frame, but entries before it have already been applied. An unknown purpose skips just
        /// that entry. The reported hash is the stored local hash, or 0 when none is known.
        /// </summary>
        private void HandleVerdict(ChunkVerdict message)
        {
            for (int entryIndex = 0; entryIndex < message.Entries.Count; entryIndex++)
            {
                ChunkVerdict.Types.Entry entry = message.Entries[entryIndex];
                if (entry?.Key == null)
                {
                    CatchUpProblem?.Invoke("ChunkVerdict 第 " + (entryIndex + 1) + " 条缺少 key → 整帧丢弃");
                    return;
                }
                ChunkKey key = new ChunkKey(entry.Key.X, entry.Key.Z);
                DigestVerdict verdict;
                switch (entry.Verdict)
                {
                    case ProtoChunkDigestVerdict.NotReady:
                        verdict = DigestVerdict.NotReady;
                        break;
                    case ProtoChunkDigestVerdict.Match:
                        verdict = DigestVerdict.Match;
                        break;
                    case ProtoChunkDigestVerdict.Mismatch:
                        verdict = DigestVerdict.Mismatch;
                        break;
                    default:
                        CatchUpProblem?.Invoke("ChunkVerdict 第 " + (entryIndex + 1) + " 条的裁决值未知（" + (int)entry.Verdict + "）→ 整帧丢弃（不猜）");
                        return;
                }
                uint hostHash = entry.HostHash;
                if (entry.Purpose > ChunkDigestPurpose.FinalFootprint)
                {
                    CatchUpProblem?.Invoke("ChunkVerdict 用途未知（" + entry.Purpose + "）→ 条目丢弃");
                    continue;
                }
                uint localHash = m_localHashes.TryGetValue(key, out uint knownHash) ? knownHash : 0u;
                DigestEntry reported = new DigestEntry(key, localHash, ChunkDigestPurpose.Legacy);

                // NotReady schedules a bounded retry with the entry's purpose, and captures the
                // top layer if it is not known yet.
                if (verdict == DigestVerdict.NotReady)
                {
                    m_verifier.OnNotReady(key);
                    m_retries++;
                    m_reportSentMs.Remove(key);
                    if (entry.Purpose == ChunkDigestPurpose.FinalFootprint)
                    {
                        m_footprintAwaitingVerdict.Remove(key);
                    }
                    ScheduleNotReadyRetry(key, entry.Purpose);
                    if (!(m_topHeightHashes.ContainsKey(key) && m_topBlockHashes.ContainsKey(key)) && !TryCaptureTopLayer(key))
                    {
                        m_topLayerUnavailable++;
                    }
                    continue;
                }

                // Only Match and Mismatch verdicts reach the diagnostic window and clear pending
                // NotReady retries.
                m_resyncDiagnostics?.RecordHashVerdict(verdict);
                m_notReadyRetries.Remove(key);
                if (verdict == DigestVerdict.Match)
                {
                    bool wasMismatching = m_mismatchRetries.ContainsKey(key) || m_mismatchCounts.ContainsKey(key);
                    // A footprint Match marks the chunk verified and resets its retry allowance,
                    // without touching mismatch counts or latency timing.
                    if (entry.Purpose == ChunkDigestPurpose.FinalFootprint)
                    {
                        m_footprintAwaitingVerdict.Remove(key);
                        m_footprintVerified.Add(key);
                        m_verifier.OnVerdict(key, in reported, hostHash);
                        m_match++;
                        m_matchInSecond++;
                        ResetMismatchRetry(key);
                        continue;
                    }
                    m_verifier.OnVerdict(key, in reported, hostHash);
                    if (wasMismatching)
                    {
                        m_convergedChunks++;
                    }
                    ResetMismatchRetry(key);
                    m_match++;
                    m_matchInSecond++;
                    m_mismatchCounts.Remove(key);
                    // The time from report queueing to Match feeds the last and maximum verify
                    // times.
                    if (m_reportSentMs.TryGetValue(key, out long sentMs))
                    {
                        m_lastVerifyMs = Environment.TickCount64 - sentMs;
                        if (m_lastVerifyMs > m_maxVerifyMs)
                        {
                            m_maxVerifyMs = m_lastVerifyMs;
                        }
                        m_reportSentMs.Remove(key);
                    }
                    continue;
                }

                m_verifier.OnVerdict(key, in reported, hostHash);
                m_mismatch++;
                m_mismatchInSecond++;
                // A mismatch whose stored local hash already equals the host hash is counted as
                // converged rather than as a repeat.
                if (localHash != hostHash)
                {
                    RecordMismatch(key);
                }
                else
                {
                    m_convergedChunks++;
                }
                // The host judged an older state than this client holds: host sequence 40 against
                // a local 42 refreshes the digest instead of forcing verification. A host sequence
                // of 0 disables this check.
                if (entry.HostChangeSequence > 0 && localHash != hostHash && m_lastAppliedChangeSequence > entry.HostChangeSequence)
                {
                    // The host judged an older state than we hold; refresh our digest instead of re-verifying.
                    m_verdictsStaleSkipped++;
                    if (m_dirtyQueued.Add(key))
                    {
                        m_dirtyQueue.Enqueue(key);
                    }
                }
                else
                {
                    m_reportSentMs.Remove(key);
                    // Otherwise the chunk is queued for forced verification.
                    QueueMemoryVerification(key);
                }
            }
        }

        private void HandleResync(MessageContext context, ChunkResync message)
        {
            // A frame without a key is counted as a decode failure, and nothing is queued.
            if (message.Key == null)
            {
                m_resyncDecodeFailures++;
                ReportDecodeFailure(new ChunkKey(0, 0), new InvalidOperationException("回传载荷缺少 key"));
                return;
            }
            ChunkKey key = new ChunkKey(message.Key.X, message.Key.Z);
            // Decoding is deferred to Tick. Only the key, payload, resync generation and watermark
            // (-1 when absent) are captured here, and the chunk's queued-part count rises by one.
            long watermark = message.HasWatermark ? message.Watermark : -1L;
            byte[] payload = context.Payload;
            m_chunkGeneration.TryGetValue(key, out int generation);
            m_queuedParts.TryGetValue(key, out int queuedParts);
            m_queuedParts[key] = queuedParts + 1;
            m_resyncQueue.Enqueue(new ResyncJob(key, payload, generation, watermark, message.LeavesOnly, message.DigestPurpose, message.RequireTopLayerConfirmation));
            m_resyncReceivedInSecond++;
        }

        private void HandleVerifyRequest(ProtoVerifyChunks message)
        {
            int count = message.Chunks.Count;
            // A request for more than 65536 chunks is rejected; only the first such rejection is
            // logged.
            if (count > 65536)
            {
                m_verifyRequestMalformed++;
                if (m_verifyRequestMalformed == 1)
                {
                    CatchUpProblem?.Invoke("VerifyChunks 载荷非法（count=" + count + " > 65536）→ 丢弃（不猜要核对哪些块）");
                }
                return;
            }
            m_verifyRequestsReceived++;
            // An empty list means every memory chunk.
            if (count == 0)
            {
                int memoryCount = m_memoryChunks.Count;
                m_verifyRequestChunks += memoryCount;
                QueueAllMemoryVerifications();
                CatchUpTrace?.Invoke("主机要求重新核对内存区块（全部 " + memoryCount + " 块；累计请求 " + m_verifyRequestsReceived + " 次）→ 已排队强制核对，不一致由主机回传整块");
                return;
            }
            int queued = 0;
            for (int chunkIndex = 0; chunkIndex < count; chunkIndex++)
            {
                ProtoChunkKey chunk = message.Chunks[chunkIndex];
                // A null entry abandons the rest of the frame, but chunks queued before it stay
                // queued. Listed chunks that are not in memory are ignored.
                if (chunk == null)
                {
                    m_verifyRequestMalformed++;
                    CatchUpProblem?.Invoke("VerifyChunks 第 " + (chunkIndex + 1) + " 块缺少坐标 → 整帧丢弃");
                    return;
                }
                ChunkKey key = new ChunkKey(chunk.X, chunk.Z);
                if (m_memoryChunks.Contains(key))
                {
                    QueueMemoryVerification(key);
                    queued++;
                }
            }
            m_verifyRequestChunks += queued;
            CatchUpTrace?.Invoke("主机要求重新核对 " + count + " 个指定区块 → 本端内存里有 " + queued + " 个已排队强制核对（累计请求 " + m_verifyRequestsReceived + " 次）");
        }

        /// <summary>
        /// Validates the whole frame before writing anything: the entry count must be 0 to 4096,
        /// and every entry needs a key and an edit. Sequences are used only when there is one per
        /// entry; otherwise cells are applied without advancing the watermark. Each change is then
        /// applied, skipped as out of order, or held until a replay ends.
        /// </summary>
        private void HandleCellChange(CellChange message)
        {
            int count = message.Entries.Count;
            if (count < 0 || count > 4096)
            {
                m_cellChangeSequenceMalformed++;
                if (m_cellChangeSequenceMalformed == 1)
                {
                    CatchUpProblem?.Invoke("CellChange 条目数非法（" + count + "）→ 整帧丢弃（不部分应用）");
                }
                return;
            }
            List<CellEdit> edits = new List<CellEdit>(count);
            List<ChunkKey> keys = new List<ChunkKey>(count);
            for (int entryIndex = 0; entryIndex < count; entryIndex++)
            {
                CellChange.Types.Entry entry = message.Entries[entryIndex];
                if (entry?.Key == null || entry.Edit == null)
                {
                    m_cellChangeSequenceMalformed++;
                    if (m_cellChangeSequenceMalformed == 1)
                    {
                        CatchUpProblem?.Invoke("CellChange 第 " + (entryIndex + 1) + " 条缺少 key/edit → 整帧丢弃（不部分应用）");
                    }
                    return;
                }
                keys.Add(new ChunkKey(entry.Key.X, entry.Key.Z));
                edits.Add(new CellEdit(entry.Edit.X, entry.Edit.Y, entry.Edit.Z, entry.Edit.Contents, entry.Edit.Data));
            }
            long[] sequences = null;
            // A sequence array of the wrong length is logged once and ignored; a missing array
            // marks a host that sends no sequences.
            if (message.Sequences.Count == count)
            {
                sequences = new long[count];
                for (int i = 0; i < count; i++)
                {
                    sequences[i] = message.Sequences[i];
                }
            }
            else if (message.Sequences.Count > 0)
            {
                m_cellChangeSequenceMalformed++;
                if (m_cellChangeSequenceMalformed == 1)
                {
                    CatchUpProblem?.Invoke("CellChange 序号数组长度非法（seqCount=" + message.Sequences.Count + " ≠ count=" + count + "）→ 本帧照常落地格子，但**不推进**上次应用序号（重连时会重放，幂等）");
                }
            }
            else
            {
                m_cellChangeBatchesWithoutSequence++;
                if (!m_oldHostSequenceLogged)
                {
                    m_oldHostSequenceLogged = true;
                    CatchUpTrace?.Invoke("CellChange 不带改动序号 → 本端无法精确追踪上次应用序号；重连时会退回世界清单的基线序号（不猜），历史不覆盖时由主机要求整图重下");
                }
            }
            long prevDeliveryIndex = message.PrevDeliveryIndex;
            long deliveryIndex = message.DeliveryIndex;
            if (deliveryIndex < 0 && !m_oldHostDeliveryIndexLogged)
            {
                m_oldHostDeliveryIndexLogged = true;
                CatchUpTrace?.Invoke("CellChange 没有投递序号：本端无法证明\"中间没有缺帧\"；仍按序号单调应用，缺口只能靠加载 / 强制核对发现（明确记一行，不假装有缺口检测）");
            }
            // Bit 0 of the flags marks replayed changes, which bypass the ordering and hold rules.
            bool replay = ((byte)message.Flags & 1) != 0;
            if (deliveryIndex >= 0)
            {
                CheckDeliveryIndex(prevDeliveryIndex, deliveryIndex, replay);
            }
            int applied = 0;
            // Example with watermark 100 and an active replay targeting 110: live 105 is applied,
            // 112 is held, and 99 is skipped with its chunk re-verified, while a replayed 99 is
            // applied.
            for (int i = 0; i < count; i++)
            {
                long sequence = sequences != null ? sequences[i] : -1L;
                if (sequence < 0)
                {
                    // A change without a sequence is applied with 0, which leaves both watermarks
                    // unchanged.
                    ApplyOneChange(keys[i], edits[i], 0L);
                    applied++;
                }
                else if (replay)
                {
                    ApplyOneChange(keys[i], edits[i], sequence);
                    applied++;
                }
                else if (sequence <= m_lastAppliedChangeSequence)
                {
                    NoteOutOfOrderChange(keys[i], sequence);
                }
                else if (m_replayActive && m_replayTargetSequence >= 0 && sequence > m_replayTargetSequence)
                {
                    HoldLiveChange(keys[i], edits[i], sequence);
                }
                else
                {
                    ApplyOneChange(keys[i], edits[i], sequence);
                    applied++;
                }
            }
            // Catch-up statistics count only while catch-up is active and Begin has arrived.
            if (CatchUpActive && m_catchUpBeginReceived)
            {
                m_catchUpAppliedChanges += applied;
                m_catchUpMessages++;
            }
        }

        private bool WithinInterestWindow(ChunkKey key)
        {
            // Checks a square of side 2 × ViewRadius + 1 around Center: center (10,10) with radius
            // 2 covers X and Z from 8 to 12. Returns false before any successful SendInterest.
            return m_interestKnown
                && Math.Abs(key.X - Center.X) <= ViewRadius
                && Math.Abs(key.Z - Center.Z) <= ViewRadius;
        }

        private void ApplyOneChange(ChunkKey key, CellEdit edit, long sequence)
        {
            // No contents: a memory chunk counts a dropped change and is queued for verification,
            // and any other chunk is skipped. The global watermark still advances in both cases.
            if (!m_world.HasContents(key))
            {
                if (m_memoryChunks.Contains(key))
                {
                    m_cellChangesDroppedNotReady++;
                    NoteChangeDroppedNotReady(key, sequence);
                    QueueMemoryVerification(key);
                }
                else
                {
                    m_cellChangesSkippedNotHeld++;
                }
                if (sequence > m_lastAppliedChangeSequence)
                {
                    m_lastAppliedChangeSequence = sequence;
                }
                return;
            }
            m_world.ApplyCells(key, new CellEdit[] { edit });
            // New host content gives the chunk a fresh retry allowance and lifts any suppression.
            ResetMismatchRetry(key);
            m_cellChanges++;
            if (sequence > m_lastAppliedChangeSequence)
            {
                m_lastAppliedChangeSequence = sequence;
            }
            if (sequence > 0)
            {
                long chunkSequence = m_chunkChangeSequence.TryGetValue(key, out long known) ? known : 0L;
                if (sequence > chunkSequence)
                {
                    m_chunkChangeSequence[key] = sequence;
                }
            }
            // Queues a hash refresh; chunks outside the interest window are also queued for forced
            // verification.
            if (m_dirtyQueued.Add(key))
            {
                m_dirtyQueue.Enqueue(key);
            }
            if (!WithinInterestWindow(key))
            {
                QueueMemoryVerification(key);
            }
        }

        private void CheckDeliveryIndex(long prev, long index, bool replay)
        {
            // The first index on a connection must follow prev 0; after that, prev must equal the
            // last index. Example: with last 7, prev 7 and index 8 is fine, while prev 9 is a gap.
            // The index is stored even after a gap.
            if (!m_deliveryIndexSeen)
            {
                m_deliveryIndexSeen = true;
                if (prev != 0)
                {
                    NoteDeliveryGap(prev, index, replay, "本连接第一条改动的 prev 不是 0");
                }
            }
            else if (prev != m_lastDeliveryIndex)
            {
                NoteDeliveryGap(prev, index, replay, "上一条投递序号是 " + m_lastDeliveryIndex);
            }
            m_lastDeliveryIndex = index;
        }

        private void NoteDeliveryGap(long prev, long index, bool replay, string detail)
        {
            // Every gap queues all memory chunks for verification; only the log is rate-limited.
            m_deliveryGaps++;
            long now = Environment.TickCount64;
            if (m_lastDeliveryGapLogMs == 0 || now - m_lastDeliveryGapLogMs >= m_options.ClientDeliveryProblemLogIntervalMs)
            {
                m_lastDeliveryGapLogMs = now;
                CatchUpProblem?.Invoke("CellChange 投递序号缺口（" + (replay ? "追帧重放" : "实时") + "）：收到 prev=" + prev + " / index=" + index
                    + "，但" + detail + " → TCP 上本不该发生；本帧按序号规则处理，并把本端内存区块全部排进强制核对（不一致由主机回传整块纠正）；累计缺口 "
                    + m_deliveryGaps + " 次");
            }
            QueueAllMemoryVerifications();
        }

        private void NoteOutOfOrderChange(ChunkKey key, long sequence)
        {
            // The change is not written; its chunk is queued for verification instead.
            m_outOfOrderChanges++;
            long now = Environment.TickCount64;
            if (m_lastOutOfOrderLogMs == 0 || now - m_lastOutOfOrderLogMs >= m_options.ClientDeliveryProblemLogIntervalMs)
            {
                m_lastOutOfOrderLogMs = now;
                CatchUpProblem?.Invoke("CellChange 越序：序号 " + sequence + " ≤ 本端已应用水位 " + m_lastAppliedChangeSequence
                    + "（区块 " + key + "）→ **不落地**（绝不把旧值盖回新值），该块排进强制核对；累计越序 " + m_outOfOrderChanges + " 条");
            }
            QueueMemoryVerification(key);
        }

        private void NoteChangeDroppedNotReady(ChunkKey key, long sequence)
        {
            // Only logs; ApplyOneChange does the counting and the verification.
            long now = Environment.TickCount64;
            if (m_lastNotReadyChangeLogMs == 0 || now - m_lastNotReadyChangeLogMs >= m_options.ClientDeliveryProblemLogIntervalMs)
            {
                m_lastNotReadyChangeLogMs = now;
                CatchUpProblem?.Invoke("区块 " + key + " 的改动（序号 " + sequence
                    + "）到达时本端**内存里有这块、但内容还没定稿** → 这一格无处落地（引擎同样会丢）；已排队强制核对：内容可用后用摘要让主机裁决，不一致就回传整块（不静默继续）；累计 "
                    + m_cellChangesDroppedNotReady + " 条");
            }
        }

        private void HoldLiveChange(ChunkKey key, CellEdit edit, long sequence)
        {
            // At capacity (ClientLiveHoldMaxEntries, at least 1) the change is not held, and its
            // chunk is re-verified instead.
            if (m_heldChanges.Count >= Math.Max(1, m_options.ClientLiveHoldMaxEntries))
            {
                m_heldLiveDropped++;
                QueueMemoryVerification(key);
                long now = Environment.TickCount64;
                if (m_lastHoldOverflowLogMs == 0 || now - m_lastHoldOverflowLogMs >= m_options.ClientDeliveryProblemLogIntervalMs)
                {
                    m_lastHoldOverflowLogMs = now;
                    CatchUpProblem?.Invoke("追帧期间暂存的实时改动超过上限 " + m_options.ClientLiveHoldMaxEntries + " 条 → 这条（序号 " + sequence
                        + "，区块 " + key + "）**暂存不下**：不落地、排进强制核对（不一致由主机回传整块）；累计丢弃暂存 "
                        + m_heldLiveDropped + " 条（绝不静默）");
                }
                return;
            }
            m_heldChanges.Add(new HeldChange { Sequence = sequence, Key = key, Edit = edit });
            m_heldLiveAdded++;
        }

        /// <summary>
        /// Applies held changes in ascending sequence order, skipping any at or below the
        /// watermark. Each applied change raises the watermark, so a repeated sequence is applied
        /// only once.
        /// </summary>
        private void FlushHeldChanges(string why)
        {
            if (m_heldChanges.Count == 0)
            {
                return;
            }
            m_heldChanges.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            int applied = 0;
            for (int i = 0; i < m_heldChanges.Count; i++)
            {
                HeldChange held = m_heldChanges[i];
                if (held.Sequence > m_lastAppliedChangeSequence)
                {
                    ApplyOneChange(held.Key, held.Edit, held.Sequence);
                    applied++;
                }
            }
            CatchUpTrace?.Invoke("追帧结束（" + why + "）→ 按序号升序应用追帧期间暂存的 " + applied + " 条实时改动（暂存共 "
                + m_heldChanges.Count + " 条；更旧的已被重放覆盖，不重复应用）");
            m_heldChanges.Clear();
            // Only m_heldLiveAdded resets here; the dropped total keeps accumulating.
            m_heldLiveAdded = 0;
        }

        private void QueueAllMemoryVerifications()
        {
            foreach (ChunkKey key in m_memoryChunks)
            {
                QueueMemoryVerification(key);
            }
        }

        /// <summary>
        /// The set removes duplicates. No due time is set, so the entry is processed as soon as it
        /// reaches the head.
        /// </summary>
        private void QueueMemoryVerification(ChunkKey key)
        {
            if (!m_memoryVerifyQueued.Add(key))
            {
                return;
            }
            m_memoryVerifyQueue.Enqueue(key);
        }

        /// <summary>
        /// Returns false for a chunk that is not in memory. Otherwise lifts retry suppression,
        /// turns Stale back to Unverified, removes any not-before delay, and makes sure the chunk
        /// is queued.
        /// </summary>
        public bool RequestChunkReverification(ChunkKey key)
        {
            if (!m_memoryChunks.Contains(key))
            {
                return false;
            }
            ResetMismatchRetry(key);
            if (m_verifier.StateOf(key) == ChunkFreshness.Stale)
            {
                m_verifier.ForceUnverified(key);
            }
            m_memoryVerifyDueMs.Remove(key);
            if (m_memoryVerifyQueued.Contains(key))
            {
                return true;
            }
            QueueMemoryVerification(key);
            return true;
        }

        /// <summary>
        /// Scans at most every max(1000, ClientStaleHealScanMs). Memory chunks seen Stale get a
        /// first-seen time, and chunks no longer Stale are forgotten. After max(1000,
        /// ClientStaleHealMs) a chunk is forced Unverified and re-verified. Example: heal 10000 and
        /// scan 2000, first seen at 0, healed at the first scan at or after 10000.
        /// </summary>
        private void HealStuckStaleChunks(long nowMs)
        {
            if (m_verifier == null)
            {
                return;
            }
            long scanMs = Math.Max(1000, m_options.ClientStaleHealScanMs);
            if (m_lastStaleHealMs != 0 && nowMs - m_lastStaleHealMs < scanMs)
            {
                return;
            }
            m_lastStaleHealMs = nowMs;
            m_staleHealScratch.Clear();
            foreach (ChunkKey key in m_memoryChunks)
            {
                if (m_verifier.StateOf(key) == ChunkFreshness.Stale)
                {
                    m_staleHealScratch.Add(key);
                }
            }
            foreach (ChunkKey key in m_staleSinceMs.Keys)
            {
                if (!m_staleHealScratch.Contains(key))
                {
                    m_staleHealSinceRemove.Add(key);
                }
            }
            for (int i = 0; i < m_staleHealSinceRemove.Count; i++)
            {
                m_staleSinceMs.Remove(m_staleHealSinceRemove[i]);
            }
            m_staleHealSinceRemove.Clear();
            long healMs = Math.Max(1000, m_options.ClientStaleHealMs);
            foreach (ChunkKey key in m_staleHealScratch)
            {
                if (!m_staleSinceMs.TryGetValue(key, out long staleSince))
                {
                    m_staleSinceMs[key] = nowMs;
                }
                else if (nowMs - staleSince >= healMs)
                {
                    m_staleSinceMs.Remove(key);
                    m_verifier.ForceUnverified(key);
                    QueueMemoryVerification(key);
                    m_staleHealed++;
                    NoteStaleHealed(key, nowMs - staleSince);
                }
            }
        }

        private void NoteStaleHealed(ChunkKey key, long staleMs)
        {
            // Rate-limited by ClientQueueSaturationLogMs; the caller has already updated the
            // counter.
            long now = Environment.TickCount64;
            if (m_lastStaleHealLogMs != 0 && now - m_lastStaleHealLogMs < m_options.ClientQueueSaturationLogMs)
            {
                return;
            }
            m_lastStaleHealLogMs = now;
            CatchUpProblem?.Invoke("区块 " + key + " 卡在“不一致” " + (staleMs / 1000L)
                + "s 且没有任何整块回传在途（顶层补丁路径不回传整块）→ 强制退回未核对并重新上报一次；累计自愈 " + m_staleHealed + " 块");
        }

        /// <summary>
        /// Sends up to one budget of top-layer confirmations (purpose 2) for queued chunks. A head
        /// entry that is not yet due stops the whole queue. Leftover, freed and suppressed entries
        /// are discarded without using budget. A chunk without contents moves to the tail with a
        /// delay and ends this tick's processing.
        /// </summary>
        private void ProcessMemoryVerifications()
        {
            m_memoryVerifyThisTick = 0;
            int budget = Math.Max(1, m_options.ClientMemoryVerificationsPerTick);
            long now = Environment.TickCount64;
            int visited = 0;
            // Caps iterations at the queued count plus one, so requeued entries cannot make the
            // loop spin.
            int visitLimit = m_memoryVerifyQueued.Count + 1;
            while (budget > 0 && m_memoryVerifyQueue.Count > 0 && visited++ < visitLimit)
            {
                ChunkKey key = m_memoryVerifyQueue.Peek();
                if (m_memoryVerifyDueMs.TryGetValue(key, out long dueMs) && dueMs > now)
                {
                    break;
                }
                m_memoryVerifyQueue.Dequeue();
                if (!m_memoryVerifyQueued.Contains(key))
                {
                    m_memoryVerifyDueMs.Remove(key);
                }
                else if (!m_memoryChunks.Contains(key))
                {
                    m_memoryVerifyQueued.Remove(key);
                    m_memoryVerifyDueMs.Remove(key);
                    m_memoryVerifyDroppedUnloaded++;
                }
                else if (m_mismatchSuppressed.Contains(key))
                {
                    m_memoryVerifyQueued.Remove(key);
                    m_memoryVerifyDueMs.Remove(key);
                    m_memoryVerifySkipped++;
                    m_mismatchRetrySuppressedVerifications++;
                }
                else
                {
                    if (!m_world.HasContents(key))
                    {
                        m_memoryVerifyDeferred++;
                        m_memoryVerifyDueMs[key] = now + Math.Max(1, m_options.ClientMemoryVerifyRetryMs);
                        m_memoryVerifyQueue.Enqueue(key);
                        return;
                    }
                    m_memoryVerifyQueued.Remove(key);
                    m_memoryVerifyDueMs.Remove(key);
                    budget--;
                    QueueTopLayerConfirmation(key, 2u);
                    m_memoryVerifySent++;
                    m_memoryVerifyThisTick++;
                }
            }
        }

        /// <summary>
        /// Backoff is baseMs shifted left by attempt − 1 (shift kept within 0 to 16), then capped
        /// at maxMs and floored at 1. Example with base 500: attempt 1 gives 500 and attempt 3
        /// gives 2000; with max 8000, attempt 6 gives 16000, capped to 8000.
        /// </summary>
        private static long RetryBackoffMs(int attempt, int baseMs, int maxMs)
        {
            int shift = Math.Min(Math.Max(attempt - 1, 0), 16);
            long backoff = (long)Math.Max(1, baseMs) << shift;
            return Math.Max(1L, Math.Min(backoff, Math.Max(1, maxMs)));
        }

        /// <summary>
        /// Clears the attempt count, any pending discard refresh and the suppression together;
        /// mismatch hotspot counts are kept.
        /// </summary>
        private void ResetMismatchRetry(ChunkKey key)
        {
            m_mismatchRetries.Remove(key);
            m_discardRefreshDueMs.Remove(key);
            m_mismatchSuppressed.Remove(key);
        }

        /// <summary>
        /// Counts one attempt and returns true while within ClientMismatchRetryCap (at least 1).
        /// The first attempt past the cap suppresses the chunk and may warn; later attempts return
        /// false silently. Example with cap 3: attempts 1 to 3 return true, and attempt 4
        /// suppresses.
        /// </summary>
        private bool NoteMismatchAttempt(ChunkKey key, string reason)
        {
            if (!m_mismatchRetries.TryGetValue(key, out MismatchRetryState state))
            {
                state = new MismatchRetryState();
                m_mismatchRetries[key] = state;
            }
            state.Attempt++;
            int cap = Math.Max(1, m_options.ClientMismatchRetryCap);
            if (state.Attempt <= cap)
            {
                return true;
            }
            if (!m_mismatchSuppressed.Add(key))
            {
                return false;
            }
            m_mismatchRetryExhaustedCount++;
            long now = Environment.TickCount64;
            // Warnings are limited per chunk, using that chunk's own last warning time.
            if (state.LastWarnMs != 0 && now - state.LastWarnMs < m_options.ClientMismatchRetryWarnIntervalMs)
            {
                return false;
            }
            state.LastWarnMs = now;
            m_mismatchCounts.TryGetValue(key, out int mismatches);
            MismatchRetryExhausted?.Invoke("区块 " + key + " 的连续不一致重试超过上限 " + cap + " 次（原因：" + reason
                + "）→ **停止自动重报**，不再形成 1:1 回传循环；本端内容仍与主机不一致，等待下一次显式触发（区块重新加载 / 主机下发改动 / 重连核对 / 强制核对请求）。累计不一致 "
                + mismatches + " 次 · 该块连续重试 " + state.Attempt + " 次 · 累计进入上限 " + m_mismatchRetryExhaustedCount + " 块");
            return false;
        }

        /// <summary>
        /// The due time grows with the chunk's retry attempts, and an earlier existing deadline is
        /// kept. Example: attempt 2 with base 500 gives now + 1000.
        /// </summary>
        private void ScheduleDiscardRefresh(ChunkKey key, string reason)
        {
            if (m_mismatchSuppressed.Contains(key))
            {
                m_discardRefreshSkipped++;
                return;
            }
            int attempt = m_mismatchRetries.TryGetValue(key, out MismatchRetryState state) ? Math.Max(1, state.Attempt) : 1;
            long dueMs = Environment.TickCount64 + RetryBackoffMs(attempt, m_options.ClientMismatchRetryBaseMs, m_options.ClientMismatchRetryMaxMs);
            if (m_discardRefreshDueMs.TryGetValue(key, out long existing) && existing <= dueMs)
            {
                return;
            }
            m_discardRefreshDueMs[key] = dueMs;
        }

        /// <summary>
        /// Collects due entries, then handles each one. Suppressed chunks, freed chunks and chunks
        /// no longer Unverified are skipped. Chunks without contents are delayed again. The rest
        /// get a top-layer confirmation with purpose 2.
        /// </summary>
        private void FlushDiscardRefreshes()
        {
            if (m_discardRefreshDueMs.Count == 0)
            {
                return;
            }
            long now = Environment.TickCount64;
            List<ChunkKey> due = null;
            foreach (KeyValuePair<ChunkKey, long> entry in m_discardRefreshDueMs)
            {
                if (entry.Value <= now)
                {
                    (due ?? (due = new List<ChunkKey>())).Add(entry.Key);
                }
            }
            if (due == null)
            {
                return;
            }
            for (int i = 0; i < due.Count; i++)
            {
                ChunkKey key = due[i];
                m_discardRefreshDueMs.Remove(key);
                if (m_mismatchSuppressed.Contains(key))
                {
                    m_discardRefreshSkipped++;
                }
                else if (!m_memoryChunks.Contains(key))
                {
                    m_discardRefreshSkipped++;
                }
                else if (!m_world.HasContents(key))
                {
                    m_discardRefreshDeferred++;
                    m_discardRefreshDueMs[key] = now + Math.Max(1, m_options.ClientMemoryVerifyRetryMs);
                }
                else if (m_verifier.StateOf(key) != ChunkFreshness.Unverified)
                {
                    m_discardRefreshSkipped++;
                }
                else
                {
                    QueueTopLayerConfirmation(key, 2u);
                    m_resyncRefreshedAfterDiscard++;
                    m_memoryVerifySent++;
                    m_memoryVerifyThisTick++;
                }
            }
        }

        /// <summary>
        /// Rate-limited by ClientQueueLogIntervalMs; the caller updates the counter.
        /// </summary>
        private void NoteResyncEmptySnapshot(ChunkKey key)
        {
            long now = Environment.TickCount64;
            if (m_lastResyncEmptyLogMs != 0 && now - m_lastResyncEmptyLogMs < m_options.ClientQueueLogIntervalMs)
            {
                return;
            }
            m_lastResyncEmptyLogMs = now;
            CatchUpProblem?.Invoke("收到零格回传快照（区块 " + key
                + "）：主机裁决时还有内容、编码时已没有 → **不当成已覆盖**（不落地、不重报）；已按退避重新核对，让主机内容可用后重发新快照。累计零格快照 "
                + m_resyncEmptySnapshots + " 片");
        }

        /// <summary>
        /// Returns 0 when no attempt has been recorded since the last reset.
        /// </summary>
        public int MismatchRetryCount(ChunkKey key)
        {
            return m_mismatchRetries.TryGetValue(key, out MismatchRetryState state) ? state.Attempt : 0;
        }

        /// <summary>
        /// Linear in the number of tracked chunks; called once for each snapshot.
        /// </summary>
        private int MaxMismatchRetry()
        {
            int max = 0;
            foreach (KeyValuePair<ChunkKey, MismatchRetryState> entry in m_mismatchRetries)
            {
                if (entry.Value.Attempt > max)
                {
                    max = entry.Value.Attempt;
                }
            }
            return max;
        }

        /// <summary>
        /// Logs at most once per ClientResyncSupersededLogIntervalMs; the caller keeps the drop
        /// counter.
        /// </summary>
        private void NoteResyncSuperseded(ChunkKey key, long appliedSequence, long watermark)
        {
            long now = Environment.TickCount64;
            if (m_lastResyncSupersededLogMs == 0 || now - m_lastResyncSupersededLogMs >= m_options.ClientResyncSupersededLogIntervalMs)
            {
                m_lastResyncSupersededLogMs = now;
                CatchUpProblem?.Invoke("回传快照过期（区块 " + key + "）：快照编码水位=" + watermark + "，但本端已应用改动序号=" + appliedSequence
                    + " → **丢弃这一片**（落地会把新值盖回旧值），已按指数退避安排重新核对（不是每片当场重报，避免 1:1 回传循环）让主机重发新快照；累计丢弃 "
                    + m_resyncDroppedSuperseded + " 片");
            }
        }

        private int MismatchChunkCount()
        {
            return m_mismatchCounts.Count;
        }

        /// <summary>
        /// Counts the chunks at or above the repeat-log threshold.
        /// </summary>
        private int MismatchRepeatChunkCount()
        {
            int count = 0;
            foreach (KeyValuePair<ChunkKey, int> entry in m_mismatchCounts)
            {
                if (entry.Value >= m_options.ClientMismatchRepeatLogThreshold)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns a new list owned by the caller, sorted by mismatch count, highest first.
        /// </summary>
        public List<KeyValuePair<ChunkKey, int>> MismatchHotspots()
        {
            List<KeyValuePair<ChunkKey, int>> hotspots = new List<KeyValuePair<ChunkKey, int>>(m_mismatchCounts);
            hotspots.Sort((a, b) => b.Value.CompareTo(a.Value));
            return hotspots;
        }

        /// <summary>
        /// Copies counters into a new snapshot and classifies every loaded chunk as Fresh, Stale
        /// or, for any other state, Unverified. The cost grows with the loaded set.
        /// </summary>
        public TerrainClientSnapshot GetSnapshot()
        {
            TerrainClientSnapshot snapshot = new TerrainClientSnapshot
            {
                Center = Center,
                Radius = ViewRadius,
                ReportsSent = m_reportsSent,
                Match = m_match,
                Mismatch = m_mismatch,
                ResyncApplied = m_resyncApplied,
                ResyncVerified = m_resyncVerified,
                LeavesFixApplied = m_leavesFixApplied,
                LeavesFixCells = m_leavesFixCells,
                CellChangesApplied = m_cellChanges,
                Retries = m_retries,
                LastVerifyMs = m_lastVerifyMs,
                MaxVerifyMs = m_maxVerifyMs,
                State = m_channel.State,
                BytesReceived = m_channel.Stats.BytesReceived,
                ReReports = m_reReports,
                Abandoned = m_abandoned,
                TopLayerChecks = m_topLayerChecks,
                TopLayerMatches = m_topLayerMatches,
                TopLayerReportsSent = m_topLayerReportsSent,
                TopLayerFixesReceived = m_topLayerFixesReceived,
                TopLayerFixCellsApplied = m_topLayerFixCellsApplied,
                TopLayerTrimmedCells = m_topLayerTrimmedCells,
                TopLayerTrimUnavailable = m_topLayerTrimUnavailable,
                TopLayerFixEscalations = m_topLayerFixEscalations,
                TopLayerUnavailable = m_topLayerUnavailable,
                TopLayerConvergeUnreported = m_topLayerConvergeUnreported,
                StaleHealed = m_staleHealed,
                ReportsDeferredNotStable = m_reportsDeferredNotStable,
                ClientHashZero = m_clientHashZero,
                DigestsDeferredNotStable = m_digestsDeferredNotStable,
                VerdictsStaleSkipped = m_verdictsStaleSkipped,
                QueuedDigests = m_digestQueued.Count,
                QueuedResyncParts = m_resyncQueue.Count,
                QueuedHashRefreshes = m_dirtyQueued.Count,
                DigestsThisTick = m_digestsThisTick,
                ReportsThisTick = m_reportsThisTick,
                ResyncAppliedThisTick = m_resyncAppliedThisTick,
                DigestBudgetPerTick = m_options.ClientDigestComputationsPerTick,
                ResyncBudgetPerTick = m_options.ClientResyncPartsPerTick,
                HashRefreshBudgetPerTick = m_options.ClientHashRefreshesPerTick,
                ReportBudgetPerTick = m_options.ClientReportEntriesPerTick,
                DigestsComputed = m_digestsComputed,
                ReportEntriesSent = m_reportEntriesSent,
                DigestsDroppedUnloaded = m_digestsDroppedUnloaded,
                ReportsDroppedUnloaded = m_reportsDroppedUnloaded,
                HashRefreshesDroppedUnloaded = m_hashRefreshesDroppedUnloaded,
                ResyncDroppedUnloaded = m_resyncDroppedUnloaded,
                ResyncDecodeFailures = m_resyncDecodeFailures,
                ReportSendDeferrals = m_reportSendDeferrals,
                ReportsDeferredNotReady = m_reportsDeferredNotReady,
                MemoryChunkCount = m_memoryChunks.Count,
                ClientChunkFullSetsSent = m_clientChunkFullSetsSent,
                ClientChunkMessagesSent = m_clientChunkMessagesSent,
                ClientChunkEntriesSent = m_clientChunkEntriesSent,
                ClientChunkDeltaMessagesSent = m_clientChunkDeltaMessagesSent,
                QueuedClientChunkMessages = m_clientChunkFullParts.Count - m_clientChunkFullPartIndex
                    + (m_clientChunkDeltaPending.Count == 0
                        ? 0
                        : (m_clientChunkDeltaPending.Count + MaxKnownRecordHashesPerHello - 1) / MaxKnownRecordHashesPerHello),
                ClientChunkMessagesThisTick = m_clientChunkMessagesThisTick,
                ClientChunkBudgetPerTick = m_options.ClientChunkMessagesPerTick,
                ClientChunkSendDeferrals = m_clientChunkSendDeferrals,
                LastAppliedChangeSequence = m_lastAppliedChangeSequence,
                CatchUpTargetSequence = m_catchUpTargetSequence,
                CatchUpAppliedChanges = m_catchUpAppliedChanges,
                CatchUpMessages = m_catchUpMessages,
                CatchUpActive = CatchUpActive,
                CatchUpCompleted = m_catchUpCompleted,
                CellChangeBatchesWithoutSequence = m_cellChangeBatchesWithoutSequence,
                CellChangeSequenceMalformed = m_cellChangeSequenceMalformed,
                LastDeliveryIndex = m_lastDeliveryIndex,
                DeliveryGaps = m_deliveryGaps,
                OutOfOrderChanges = m_outOfOrderChanges,
                HeldLiveChanges = m_heldChanges.Count,
                HeldLiveChangesDropped = m_heldLiveDropped,
                CellChangesDroppedNotReady = m_cellChangesDroppedNotReady,
                CellChangesSkippedNotHeld = m_cellChangesSkippedNotHeld,
                MemoryVerificationsSent = m_memoryVerifySent,
                MemoryVerificationsDeferred = m_memoryVerifyDeferred,
                MemoryVerificationsDroppedUnloaded = m_memoryVerifyDroppedUnloaded,
                MemoryVerificationsSkipped = m_memoryVerifySkipped,
                QueuedMemoryVerifications = m_memoryVerifyQueued.Count,
                MemoryVerificationsThisTick = m_memoryVerifyThisTick,
                ResyncDroppedSuperseded = m_resyncDroppedSuperseded,
                ResyncDiscardedSuperseded = m_resyncDroppedSuperseded,
                ResyncRefreshedAfterDiscard = m_resyncRefreshedAfterDiscard,
                ResyncDeferredNotReady = m_resyncDeferredNotReady,
                ResyncEmptySnapshots = m_resyncEmptySnapshots,
                MismatchRetryExhausted = m_mismatchRetryExhaustedCount,
                MismatchRetrySuppressedVerifications = m_mismatchRetrySuppressedVerifications,
                MismatchRetryChunks = m_mismatchRetries.Count,
                MaxMismatchRetryCount = MaxMismatchRetry(),
                ConvergedChunks = m_convergedChunks,
                DiscardRefreshDeferred = m_discardRefreshDeferred,
                DiscardRefreshSkipped = m_discardRefreshSkipped,
                ReportHashesRefreshed = m_reportHashesRefreshed,
                NotReadyRetriesDeferred = m_notReadyRetriesDeferred,
                VerifyRequestsReceived = m_verifyRequestsReceived,
                VerifyRequestChunks = m_verifyRequestChunks,
                VerifyRequestMalformed = m_verifyRequestMalformed,
                ResidentRequeues = m_residentRequeues,
                ResidentRequeuedChunks = m_residentRequeuedChunks,
                LastResidentRequeueCount = m_lastResidentRequeueCount,
                ResidentRequeueSkipped = m_residentRequeueSkipped,
                ResidentRequeueDeferred = m_residentRequeueDeferred,
                LastResidentRequeueReason = m_lastResidentRequeueReason,
                ReportsPerSecond = m_reportsPerSecond,
                ReportsPerSecondPeak = m_reportsPerSecondPeak,
                MatchPerSecond = m_matchPerSecond,
                MismatchPerSecond = m_mismatchPerSecond,
                ResyncReceivedPerSecond = m_resyncReceivedPerSecond,
                ResyncAppliedPerSecond = m_resyncAppliedPerSecond,
                MismatchChunkCount = MismatchChunkCount(),
                MismatchRepeatChunkCount = MismatchRepeatChunkCount(),
                VerifyNotStarted = m_verifyNotStarted,
                WorldReplaceClearedWork = m_worldReplaceClearedWork
            };
            foreach (ChunkKey key in m_world.LoadedChunks)
            {
                snapshot.Loaded.Add(key);
                switch (m_verifier.StateOf(key))
                {
                    case ChunkFreshness.Fresh:
                        snapshot.Fresh.Add(key);
                        break;
                    case ChunkFreshness.Stale:
                        snapshot.Stale.Add(key);
                        break;
                    default:
                        snapshot.Unverified.Add(key);
                        break;
                }
            }
            return snapshot;
        }

        public long MalformedMessages => m_messages.Registry.MalformedMessages;

        public ChunkFreshness StateOf(ChunkKey key)
        {
            return m_verifier.StateOf(key);
        }

        /// <summary>
        /// Returns 0 both for an unknown chunk and for a stored zero hash.
        /// </summary>
        public uint LocalHash(ChunkKey key)
        {
            return m_localHashes.TryGetValue(key, out uint hash) ? hash : 0u;
        }

        /// <summary>
        /// A queued top-layer report entry; ChangeSequence is the session watermark at the time the
        /// result was drained.
        /// </summary>
        private readonly struct TopLayerReportItem
        {
            public TopLayerReportItem(ChunkKey key, uint heightHash, uint blockHash, long changeSequence, TopLayerDigestKind kind, uint confirmationPurpose)
            {
                Key = key;
                HeightHash = heightHash;
                BlockHash = blockHash;
                ChangeSequence = changeSequence;
                Kind = kind;
                ConfirmationPurpose = confirmationPurpose;
            }

            public ChunkKey Key { get; }
            public uint HeightHash { get; }
            public uint BlockHash { get; }
            public long ChangeSequence { get; }
            public TopLayerDigestKind Kind { get; }
            public uint ConfirmationPurpose { get; }
        }

        /// <summary>
        /// A pending top-layer job. Generation is compared against the chunk's current generation
        /// when the result drains; a ConfirmationPurpose of uint.MaxValue turns a Confirmation into
        /// a local refresh.
        /// </summary>
        private readonly struct TopLayerWork
        {
            public TopLayerWork(ChunkKey key, int generation, TopLayerDigestKind kind, uint confirmationPurpose = 0u)
            {
                Key = key;
                Generation = generation;
                Kind = kind;
                ConfirmationPurpose = confirmationPurpose;
            }

            public ChunkKey Key { get; }
            public int Generation { get; }
            public TopLayerDigestKind Kind { get; }
            public uint ConfirmationPurpose { get; }
        }

        /// <summary>
        /// A live change held during replay until the window closes.
        /// </summary>
        private sealed class HeldChange
        {
            public long Sequence;
            public ChunkKey Key;
            public CellEdit Edit;
        }

        /// <summary>
        /// Consecutive retry attempts and the last warning time for one chunk.
        /// </summary>
        private sealed class MismatchRetryState
        {
            public int Attempt;
            public long LastWarnMs;
        }

        /// <summary>
        /// A received resync part. Generation is the chunk's resync generation at arrival, and
        /// Watermark is -1 when the frame had none.
        /// </summary>
        private readonly struct ResyncJob
        {
            public ResyncJob(ChunkKey key, byte[] payload, int generation, long watermark, bool leavesOnly = false, uint digestPurpose = 0u, bool requireTopLayerConfirmation = false)
            {
                Key = key;
                Payload = payload;
                Generation = generation;
                Watermark = watermark;
                LeavesOnly = leavesOnly;
                DigestPurpose = digestPurpose;
                RequireTopLayerConfirmation = requireTopLayerConfirmation;
            }

            public ChunkKey Key { get; }
            public byte[] Payload { get; }
            public int Generation { get; }
            public long Watermark { get; }
            public bool LeavesOnly { get; }
            public uint DigestPurpose { get; }
            public bool RequireTopLayerConfirmation { get; }
        }

        /// <summary>
        /// A class, so that FlushDueNotReadyRetries can move DueMs while enumerating the
        /// dictionary.
        /// </summary>
        private sealed class NotReadyRetry
        {
            public long DueMs;
            public int Attempt;
            public uint Purpose;
        }
    }
}
