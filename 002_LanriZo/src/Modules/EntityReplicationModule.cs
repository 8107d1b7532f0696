/*
 * Replicates pickable items and projectiles from a hosting engine to joining clients, and carries
 * the joiners' pickup, drop and fire requests to the host and the results back. On the host, Tick
 * runs a pulse at most every PulseDuration. Each pulse captures the engine's entities and diffs
 * them against the last published table. It computes each user's interest bits from chunk windows
 * and merges the changes into masked pending queues. Queued full snapshots are sent first, then
 * the queues are drained under a small per-pulse message budget. On a client, EntityState and
 * EntitySnapshot pass an orderer before reaching the replica port, and requests are sequenced so
 * that only the host's result edits the inventory. A change of role or connection resets the side
 * being left, and Attach must obtain the transport and control ports before Tick or any handler
 * does work.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using LanriZo.Protocol.Entities;

namespace LanriZo.Modules
{
    /// <summary>
    /// Networked pickables and projectiles.
    ///
    /// The host's engine is the only authority that creates and removes these entities. It streams
    /// changes per user interest window plus full snapshots on join / resync. Joiners only build
    /// replicas and send pickup, drop and fire requests; the host's result alone decides.
    /// </summary>
    public sealed class EntityReplicationModule : IMultiplayerModule, IZalneRexMessageModule, IEntityRequestSink
    {
        /// <summary>
        /// 1/32 s of tick time between host pulses, which gives the 32 Hz rate named in the ready
        /// log.
        /// </summary>
        private const float PulseDuration = 0.03125f;

        /// <summary>
        /// Per-pulse budget shared by pickable and projectile EntityState messages; snapshots are
        /// sent outside this budget.
        /// </summary>
        private const int MaxStateMessagesPerPulse = 2;
        /// <summary>
        /// Batch caps for one EntityState message; records past the cap stay pending for a later
        /// round or pulse.
        /// </summary>
        private const int MaxPickableRecordsPerMessage = 128;
        private const int MaxProjectileRecordsPerMessage = 64;

        /// <summary>
        /// Tracking caps per capture. Above them the extra records are ignored for that pulse and
        /// removal detection is skipped.
        /// </summary>
        private const int MaxTrackedPickables = 4096;
        private const int MaxTrackedProjectiles = 2048;

        /// <summary>
        /// Caps on distinct ids in the masked pending queues; an id already queued can always take
        /// more bits.
        /// </summary>
        private const int MaxPendingPickables = 4096;
        private const int MaxPendingProjectiles = 2048;

        /// <summary>
        /// Per-snapshot caps; reaching one marks the snapshot incomplete. They also bound the
        /// pickup-cooldown table and the rate-limited log table.
        /// </summary>
        private const int MaxSnapshotPickables = 512;
        private const int MaxSnapshotProjectiles = 256;

        /// <summary>
        /// Interval between status-line summaries, in milliseconds of tick time.
        /// </summary>
        private const int SummaryLogMs = 10000;
        /// <summary>
        /// Minimum gap between two warnings that share the same LogRateLimited key.
        /// </summary>
        private const int ProblemLogMs = 5000;
        // No entity frame for this long while replicas exist means the host stopped pushing.
        // Ask for one full snapshot, rate limited.
        private const double StaleResyncSeconds = 15.0;
        /// <summary>
        /// Minimum gap between two resync requests; a stale replica asks at most this often.
        /// </summary>
        private const double ResyncCooldownSeconds = 5.0;

        /// <summary>
        /// A pickup request without a result after this long is dropped, and its id gets the retry
        /// cooldown below.
        /// </summary>
        private const double PickupTimeoutSeconds = 5.0;
        /// <summary>
        /// Wait after a pickup timeout or rejection before the same id may be asked for again.
        /// </summary>
        private const double PickupRetryCooldownSeconds = 0.75;
        /// <summary>
        /// A queued snapshot for a client whose window is known expires after this long unsent.
        /// </summary>
        private const double SnapshotQueueTimeoutSeconds = 10.0;
        private const int MaxPendingPickups = 64;

        /// <summary>
        /// Client-side waits for drop and fire results; expired entries are counted as timeouts and
        /// forgotten.
        /// </summary>
        private const double DropTimeoutSeconds = 5.0;
        private const double FireTimeoutSeconds = 5.0;
        private const int MaxPendingDropRequests = 16;
        private const int MaxPendingFireRequests = 16;
        /// <summary>
        /// Length of the grace window opened for a client's own drop, and on a host 'pickup-grace'
        /// rejection.
        /// </summary>
        private const double DropPickupGraceSeconds = 1.5;
        /// <summary>
        /// Time a drop replica built from a result may wait for the host's own record before it is
        /// counted as unconfirmed.
        /// </summary>
        private const double DropReplicaConfirmSeconds = 3.0;

        /// <summary>
        /// Quoted in the slot-overflow warning; the interest masks are 64-bit ulong values.
        /// </summary>
        private const int MaxUserSlots = 64;
        /// <summary>
        /// Pickup-sound relays the host may send per second, and events a client may play per
        /// second.
        /// </summary>
        private const int PickupSoundSendPerSecond = 12;
        private const int PickupSoundRecvPerSecond = 30;
        /// <summary>
        /// Distance limit used both to choose relay recipients on the host and to decide playback
        /// on a client.
        /// </summary>
        private const float PickupSoundMaxDistanceBlocks = 16f;

        private readonly ModuleDescriptor m_descriptor;
        private readonly IEntityReplicaPort m_port;
        private readonly IPlayerActionPort m_actionPort;
        private readonly IPlayerInventoryStore m_inventoryStore;

        private IModuleContext m_context;
        private ITransportPort m_transport;
        private ITransportControlPort m_control;
        private IPeerBroadcastPort m_broadcast;
        private IClientInterestWindowPort m_interest;
        private IWindowBroadcastPort m_window;
        private IMessageRegistryPort m_messages;
        /// <summary>
        /// Delegates are kept in fields so Detach can unsubscribe the exact instances that Attach
        /// added.
        /// </summary>
        private Action<int, string, string, bool> m_clientJoinedHandler;
        private Action<int, string> m_clientLeftHandler;
        /// <summary>
        /// Gate for Tick and every handler; only set once the required ports were found in Attach.
        /// </summary>
        private bool m_attached;
        /// <summary>
        /// Role and link state seen on the previous tick, compared in Tick to detect changes.
        /// </summary>
        private bool m_hosting;
        private bool m_wasConnected;
        /// <summary>
        /// False until the first Tick has run the role handler, which forces that handler to run
        /// once.
        /// </summary>
        private bool m_roleInitialized;
        /// <summary>
        /// Client only: true while the replica port reports ready; gates state, snapshot, drop and
        /// fire handling.
        /// </summary>
        private bool m_clientReady;
        /// <summary>
        /// Whether both captures of the latest host pulse succeeded; snapshots are only built from
        /// such a pulse.
        /// </summary>
        private bool m_snapshotCaptureOk;
        /// <summary>
        /// Time of the last host pulse; 0 means none yet, so the next host tick pulses at once.
        /// </summary>
        private double m_lastHostPulse;
        /// <summary>
        /// Host server tick in milliseconds, never decreasing; stamped on state, snapshots and
        /// sound events.
        /// </summary>
        private long m_serverTickMs;
        /// <summary>
        /// Host counters for EntityState versions and snapshot ids; both skip 0 on wrap.
        /// </summary>
        private uint m_stateVersion;
        private uint m_snapshotId;
        /// <summary>
        /// Client request sequences; reset to 0 on connect, so the first request of each kind gets
        /// 1.
        /// </summary>
        private long m_nextPickupSequence;
        private long m_nextDropSequence;
        private long m_nextFireSequence;
        /// <summary>
        /// Host counter for weapon-fire sound ids; 0 is never issued.
        /// </summary>
        private uint m_fireSoundEventId;
        // Client-side ordering of host WeaponFireEvent relays; 0 means nothing accepted yet.
        private uint m_lastFireSoundEventId;
        /// <summary>
        /// Host counter for pickup-sound ids, kept apart from the fire-sound counter.
        /// </summary>
        private uint m_pickupSoundEventId;
        /// <summary>
        /// Bumped on each accepted pickup, drop or fire and on each native pickup notice; sent in
        /// results and stored with persisted inventories.
        /// </summary>
        private int m_inventoryVersion;
        /// <summary>
        /// Client time of the last applied state or snapshot; compared against StaleResyncSeconds,
        /// so it uses the same clock as tick.Now.
        /// </summary>
        private double m_lastEntityMessageMs;
        private double m_lastResyncRequestMs;
        /// <summary>
        /// Tick time cached by Tick; NowSeconds and LogRateLimited read it instead of a clock.
        /// </summary>
        private double m_now;
        /// <summary>
        /// Time of the last summary log, in milliseconds.
        /// </summary>
        private long m_lastSummaryMs;

        /// <summary>
        /// Counters survive Detach; only queues and tables are cleared there.
        /// </summary>
        private readonly EntityReplicationCounters m_counters = new EntityReplicationCounters();
        /// <summary>
        /// Client-side ordering of EntityState versions and snapshot ids; reset on every role or
        /// link change.
        /// </summary>
        private readonly EntityStateOrderer m_orderer = new EntityStateOrderer();

        /// <summary>
        /// Client-side replay filter for relayed pickup sounds.
        /// </summary>
        private readonly PickupSoundOrderer m_pickupSoundOrderer = new PickupSoundOrderer();
        /// <summary>
        /// Send and receive limiters for pickup sounds, each built with its per-second limit.
        /// </summary>
        private readonly RemoteSoundRateLimiter m_pickupSoundSendLimiter
            = new RemoteSoundRateLimiter(PickupSoundSendPerSecond);
        private readonly RemoteSoundRateLimiter m_pickupSoundRecvLimiter
            = new RemoteSoundRateLimiter(PickupSoundRecvPerSecond);

        // Reused per relay; avoids per-event list allocation.
        private readonly List<RemoteSoundPeer> m_pickupSoundPeers = new List<RemoteSoundPeer>(16);

        // Host side: last published record table id -> state.
        private readonly Dictionary<int, PickableStateData> m_lastPickables = new Dictionary<int, PickableStateData>();
        /// <summary>
        /// Host table of the last state published per id. Diffs run against it, and it feeds
        /// seeding when a window moves.
        /// </summary>
        private readonly Dictionary<int, ProjectileStateData> m_lastProjectiles = new Dictionary<int, ProjectileStateData>();

        // Host side: per-user interest. Slot per stable user key, not per connection id.
        private readonly EntityInterestSlots m_userSlots = new EntityInterestSlots();
        /// <summary>
        /// m_userRoster is indexed by slot, so roster index, window index and bit position all
        /// match. m_userCapture is the raw per-pulse capture.
        /// </summary>
        private readonly List<PlayerPeerUser> m_userRoster = new List<PlayerPeerUser>(16);
        /// <summary>
        /// Scratch list filled by CapturePlayerUsers each pulse.
        /// </summary>
        private readonly List<PlayerPeerUser> m_userCapture = new List<PlayerPeerUser>(16);
        /// <summary>
        /// One window per stable slot. Entries are never removed, only invalidated or given
        /// ClientId -1.
        /// </summary>
        private readonly List<UserWindow> m_userWindows = new List<UserWindow>(16);
        /// <summary>
        /// Chunk keys that entered or left one user's window, filled by
        /// EntityInterestWindowDiff.Compute.
        /// </summary>
        private readonly List<long> m_windowEntered = new List<long>(4096);
        private readonly List<long> m_windowLeft = new List<long>(4096);
        /// <summary>
        /// Declared scratch capacity for seeding.
        /// </summary>
        private readonly List<int> m_seedScratch = new List<int>(512);

        // chunk key -> entity ids currently in that chunk.
        private readonly Dictionary<long, List<int>> m_pickableChunks = new Dictionary<long, List<int>>();
        /// <summary>
        /// Chunk index for projectiles, mirroring the pickable one.
        /// </summary>
        private readonly Dictionary<long, List<int>> m_projectileChunks = new Dictionary<long, List<int>>();
        // entity id -> user bits that currently know it.
        private readonly Dictionary<int, ulong> m_pickableKnown = new Dictionary<int, ulong>();
        /// <summary>
        /// Known masks for projectiles. An id is absent when no user knows it, except after
        /// PublishProjectile, which writes a zero mask.
        /// </summary>
        private readonly Dictionary<int, ulong> m_projectileKnown = new Dictionary<int, ulong>();
        // entity id -> chunk key it is indexed under.
        private readonly Dictionary<int, long> m_pickableChunkOf = new Dictionary<int, long>();
        /// <summary>
        /// Reverse chunk index, so an id can be detached from its old chunk when it moves.
        /// </summary>
        private readonly Dictionary<int, long> m_projectileChunkOf = new Dictionary<int, long>();

        // Host side: per-user pending deliveries, masked bits instead of one message per record.
        private readonly Dictionary<int, MaskedPickable> m_pendingPickables = new Dictionary<int, MaskedPickable>();
        /// <summary>
        /// Pending projectile deliveries keyed by id, one merged record each.
        /// </summary>
        private readonly Dictionary<int, MaskedProjectile> m_pendingProjectiles = new Dictionary<int, MaskedProjectile>();

        // Host side: client id -> time the full snapshot was queued.
        private readonly Dictionary<int, double> m_pendingSnapshots = new Dictionary<int, double>();

        // Host side: duplicate detection for pickup requests.
        private readonly Dictionary<int, PickupHistory> m_pickupHistory = new Dictionary<int, PickupHistory>();

        // Reused per pass; avoids per-tick list allocation.
        private readonly List<PickableStateData> m_capturePickables = new List<PickableStateData>();
        /// <summary>
        /// Capture lists reused every pulse; BuildSnapshotForWindow also reads them, so snapshots
        /// reflect the latest pulse.
        /// </summary>
        private readonly List<ProjectileStateData> m_captureProjectiles = new List<ProjectileStateData>();
        private readonly HashSet<int> m_capturePickableIds = new HashSet<int>();
        private readonly HashSet<int> m_captureProjectileIds = new HashSet<int>();
        /// <summary>
        /// Shared scratch for collect-then-mutate loops over dictionaries. Each user clears it
        /// first, so calls must not nest while a list is in use.
        /// </summary>
        private readonly List<int> m_removalScratch = new List<int>();
        /// <summary>
        /// 64-bit scratch for drop and fire sequences, which are long keys.
        /// </summary>
        private readonly List<long> m_removalScratch64 = new List<long>();
        /// <summary>
        /// Ids included in the batch being sent, so SendMaskedState can clear delivered bits from
        /// exactly those entries.
        /// </summary>
        private readonly List<int> m_batchPickableIds = new List<int>();
        private readonly List<int> m_batchProjectileIds = new List<int>();

        // Client side: the replica ids this client holds, removed on REMOVE(2).
        private readonly HashSet<int> m_clientPickableIds = new HashSet<int>();
        /// <summary>
        /// Projectile replica ids held by this client; a complete snapshot removes those it does
        /// not name.
        /// </summary>
        private readonly HashSet<int> m_clientProjectileIds = new HashSet<int>();

        // Client side: pickup requests keyed by pickable id. An entry lives until the host's
        // result or its timeout.
        private readonly Dictionary<int, PendingPickup> m_pendingPickups = new Dictionary<int, PendingPickup>();

        // id -> time after which a pickup may be requested again.
        private readonly Dictionary<int, double> m_pickupCooldown = new Dictionary<int, double>();
        // id -> end of the short grace window for own drops.
        private readonly Dictionary<int, double> m_ownPickupGrace = new Dictionary<int, double>();

        // Client side: outstanding drop / projectile-fire requests keyed by the client sequence.
        // The joiner consumes nothing locally; the result alone decides.
        private readonly Dictionary<long, PendingDropRequest> m_pendingDrops = new Dictionary<long, PendingDropRequest>();
        /// <summary>
        /// Pending fire requests keyed by client sequence, each with its send time.
        /// </summary>
        private readonly Dictionary<long, PendingFireRequest> m_pendingFires = new Dictionary<long, PendingFireRequest>();

        // Host side: per-client last (sequence, result) for duplicate requests.
        private readonly Dictionary<int, DropHistory> m_dropHistory = new Dictionary<int, DropHistory>();
        private readonly Dictionary<int, FireHistory> m_fireHistory = new Dictionary<int, FireHistory>();

        /// <summary>
        /// Last warning time per rate-limit key, compared ordinally.
        /// </summary>
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);

        // Client side: drop replicas materialised from a result, waiting for the host's EntityState.
        private readonly Dictionary<int, double> m_pendingDropReplicas = new Dictionary<int, double>();

        /// <summary>
        /// All three ports are required at construction. The descriptor asks for the transport
        /// capability and allows hot attach and detach, which is why Register and Detach both clear
        /// this module's handlers by owner id.
        /// </summary>
        public EntityReplicationModule(IEntityReplicaPort port, IPlayerActionPort actionPort, IPlayerInventoryStore inventoryStore)
        {
            m_port = port ?? throw new ArgumentNullException(nameof(port));
            m_actionPort = actionPort ?? throw new ArgumentNullException(nameof(actionPort));
            m_inventoryStore = inventoryStore ?? throw new ArgumentNullException(nameof(inventoryStore));
            // The module id given here is also the owner key for message registration and the
            // source tag on every log line.
            m_descriptor = new ModuleDescriptor("entity-replication", "拾取物 / 投射物复制（主机权威）")
            {
                RequiresCapabilities = new[] { "transport" },
                ProvidesCapabilities = new[] { "entity.replication" },
                HotPluggable = true
            };
        }

        public ModuleDescriptor Descriptor => m_descriptor;

        public string ModuleId => m_descriptor.Id;

        public EntityReplicationCounters Counters => m_counters;

        /// <summary>
        /// Builds a one-line diagnostic from the counters, the port's own figures and the current
        /// pending-queue sizes. Its output depends on the state when it is called, so Detach
        /// captures it before clearing.
        /// </summary>
        public string StatusLine()
        {
            return "entity-replication: " + (m_hosting ? "主机权威" : "客户端副本")
                + " · 逐用户兴趣：deliveries=" + m_counters.EntityInterestDeliveries
                + " seedAdds=" + m_counters.EntitySeedAdds
                + " seedRemoves=" + m_counters.EntitySeedRemoves
                + " outOfWindow=" + m_counters.EntityOutOfWindow
                + " windowUnknown=" + m_counters.EntityWindowUnknown
                + " slotOverflow=" + m_counters.EntityUserSlotOverflow
                + " maskedSendFail=" + m_counters.EntityMaskedSendFailures
                + " pickableAdd=" + m_counters.PickableAdd
                + " pickableUpdate=" + m_counters.PickableUpdate
                + " pickableRemove=" + m_counters.PickableRemove
                + " pickableRejected=" + m_counters.PickableRejected
                + " pickableDropped=" + m_counters.PickableDropped
                + " · projectileAdd=" + m_counters.ProjectileAdd
                + " projectileUpdate=" + m_counters.ProjectileUpdate
                + " projectileRemove=" + m_counters.ProjectileRemove
                + " projectileRejected=" + m_counters.ProjectileRejected
                + " projectileDropped=" + m_counters.ProjectileDropped
                + " · stateMsg=" + m_counters.StateMessagesSent
                + " stateFail=" + m_counters.StateSendFailures
                + " stateDropped=" + m_counters.StateDropped
                + " stateRecv=" + m_counters.StateReceived
                + " snapshotSent=" + m_counters.SnapshotsSent
                + " snapshotRecv=" + m_counters.SnapshotsReceived
                + " snapshotStale=" + m_counters.SnapshotStale
                + " · pickupAcc/rej=" + m_counters.PickupAccepted + "/" + m_counters.PickupRejected
                + " nativeNotice(sent/recv)=" + m_counters.PickupNoticeSent + "/" + m_counters.PickupNoticeApplied
                + " noticeFail=" + m_counters.PickupNoticeFailed
                + " persisted=" + m_counters.PickupPersisted
                + " persistFail=" + m_counters.PickupPersistFailures
                + " pickupGraceBlockedByHost=" + m_counters.PickupGraceBlockedByHost
                + " ownDropGrace=" + m_counters.OwnDropGraceRegistered
                + " resync=" + m_counters.ResyncRequestsSent
                + " · dropReq/acc/rej/timeout=" + m_counters.DropRequestsSent + "/" + m_counters.DropAccepted + "/" + m_counters.DropRejected + "/" + m_counters.DropTimeouts
                + " dropRej[" + m_counters.DropRejectReasons.Describe() + "]"
                + " · uiDropIntercepted=" + m_counters.UiDropIntercepted
                + " uiDropRequestSent=" + m_counters.UiDropRequestSent
                + " uiDropAccepted=" + m_counters.UiDropAccepted
                + " uiDropRejected=" + m_counters.UiDropRejected
                + " uiDropTimeouts=" + m_counters.UiDropTimeouts
                + " uiDropSuppressed=" + m_counters.UiDropSuppressed
                + " uiDropRecv=" + m_counters.UiDropRequestsReceived
                + " uiDropRej[" + m_counters.UiDropRejectReasons.Describe() + "]"
                + " · fireReq/acc/rej/timeout=" + m_counters.FireRequestsSent + "/" + m_counters.FireAccepted + "/" + m_counters.FireRejected + "/" + m_counters.FireTimeouts
                + " fireRej[" + m_counters.FireRejectReasons.Describe() + "]"
                + " fireSpawned=" + m_counters.FireProjectilesSpawned
                + " blankShots=" + m_counters.FireBlankShots
                + " fireSpawnAtHost=" + m_port.FireSpawnAtHost
                + " fireSpawnCollided=" + m_port.FireSpawnCollided
                + " fireResetSent=" + m_counters.FireResetSent
                + " fireResetApplied=" + m_counters.FireResetApplied
                + " fireResetFail=" + m_counters.FireResetFailures
                + " fireSoundRelayed=" + m_counters.FireSoundRelayed
                + " fireSoundRecv=" + m_counters.FireSoundReceived
                + " fireSoundPresented=" + m_counters.FireSoundPresented
                + " fireSoundEchoSkipped=" + m_counters.FireSoundOwnEchoSkipped
                + " fireSoundFail=" + m_counters.FireSoundFailures
                + " pickupSoundRelayed=" + m_counters.PickupSoundRelayed
                + " pickupSoundRecv=" + m_counters.PickupSoundReceived
                + " pickupSoundPresented=" + m_counters.PickupSoundPresented
                + " pickupSoundEchoSkipped=" + m_counters.PickupSoundEchoSkipped
                + " pickupSoundSkippedDistance=" + m_counters.PickupSoundSkippedDistance
                + " pickupSoundMalformed=" + m_counters.PickupSoundMalformed
                + " dropReplicaMaterialised=" + m_counters.DropReplicaMaterialised
                + " dropReplicaConfirmed=" + m_counters.DropReplicaConfirmed
                + " dropReplicaTimeouts=" + m_counters.DropReplicaTimeouts
                + " dropReplicaFail=" + m_counters.DropReplicaFailures
                + " invDeltaApplied=" + m_counters.InventoryDeltaApplied
                + " invDeltaFail=" + m_counters.InventoryDeltaFailures
                + " foreignCulled=" + (m_port.ForeignPickablesRemoved + m_port.ForeignProjectilesRemoved)
                + " · payload=" + m_pendingPickables.Count.ToString() + "p/" + m_pendingProjectiles.Count.ToString() + "j · " + m_port.Describe();
        }

        /// <summary>
        /// Looks up the ports in order of necessity. Without transport or control it returns before
        /// m_attached is set, so Tick and every handler stay inert. The other ports only switch
        /// features off and are logged.
        /// </summary>
        public void Attach(IModuleContext context)
        {
            m_context = context;

            // The out parameter is written even on failure, so m_transport may end up null; Detach
            // checks for that.
            if (!context.TryGetPort<ITransportPort>(out m_transport) || m_transport == null)
            {
                Log("没有拿到传输端口（transport 能力缺失）→ 拾取物 / 投射物复制不启用");
                return;
            }

            // Tick reads IsHosting from this port. With no control port the direction is unknown,
            // so the module stays off rather than guessing.
            if (!context.TryGetPort<ITransportControlPort>(out m_control) || m_control == null)
            {
                Log("警告：没有拿到通道控制端口（ITransportControlPort）→ 无法判断本端是主机还是客户端，实体复制不启用（不猜方向）");
                return;
            }

            // The broadcast, interest window and window broadcast ports are best-effort.
            if (!context.TryGetPort<IPeerBroadcastPort>(out m_broadcast) || m_broadcast == null)
            {
                Log("警告：没有拿到广播端口（IPeerBroadcastPort）→ 主机无法把实体状态广播给所有客户端");
            }

            // With no interest port the host does not fall back to broadcasting. RefreshHostUsers
            // empties the roster, and FlushSnapshots counts each queued client as window-unknown.
            if (!context.TryGetPort<IClientInterestWindowPort>(out m_interest) || m_interest == null)
            {
                Log("警告：没有拿到兴趣窗口端口（IClientInterestWindowPort）→ 主机无法逐端裁剪实体同步（本端不会退化成广播：没有窗口的客户端将收不到实体状态）");
            }

            // Only RelayWeaponFire uses this port; without it fire sounds are counted as failures.
            if (!context.TryGetPort<IWindowBroadcastPort>(out m_window) || m_window == null)
            {
                Log("警告：没有拿到窗口投递端口（IWindowBroadcastPort）→ 开火声音等纯表现事件无法按客户端兴趣窗口中继（明确计数，绝不退回发给所有人）");
            }

            // RegisterModule hands the registry to Register below, which installs the message
            // handlers.
            if (context.TryGetPort<IMessageRegistryPort>(out m_messages) && m_messages != null)
            {
                m_messages.Registry.RegisterModule(this);
            }
            else
            {
                Log("警告：没有拿到消息注册表（IMessageRegistryPort）→ 收不到实体状态 / 拾取请求");
            }

            // Hooks are added only after the required ports are in place, and Detach removes each
            // one. RequestSink routes drop and fire intents from the engine side to TrySubmitDrop
            // and TrySubmitProjectileFire.
            m_port.HostNativePickup += OnHostNativePickup;
            m_port.RequestSink = this;
            m_clientJoinedHandler = HandleClientJoined;
            m_clientLeftHandler = HandleClientLeft;
            m_transport.ClientJoined += m_clientJoinedHandler;
            m_transport.ClientLeft += m_clientLeftHandler;
            // From here on Tick and the handlers do work.
            m_attached = true;
            Log("实体复制模块就绪：主机 = 引擎权威（32Hz 变化驱动 + 合并 + 有界队列）；客户端 = 只建副本、拾取走请求（不本地结算）");
        }

        /// <summary>
        /// Removes whatever this owner registered before and then adds the eleven handlers, so a
        /// repeated attach leaves no duplicates. Every handler is registered on both sides; role
        /// checks inside each handler reject messages that travel in the wrong direction.
        /// </summary>
        public void Register(MessageRegistry registry)
        {
            if (registry == null)
            {
                throw new ArgumentNullException(nameof(registry));
            }

            // Clearing by owner id first makes registration idempotent across hot re-attach.
            registry.UnregisterOwner(ModuleId);
            registry.Register<EntityState>(MessageType.EntityState, EntityState.Parser,
                new DelegateMessageHandler<EntityState>(OnEntityState), ModuleId);
            registry.Register<EntitySnapshot>(MessageType.EntitySnapshot, EntitySnapshot.Parser,
                new DelegateMessageHandler<EntitySnapshot>(OnEntitySnapshot), ModuleId);
            registry.Register<PickableAcquireRequest>(MessageType.PickableAcquireRequest, PickableAcquireRequest.Parser,
                new DelegateMessageHandler<PickableAcquireRequest>(OnPickableAcquireRequest), ModuleId);
            registry.Register<PickableAcquireResult>(MessageType.PickableAcquireResult, PickableAcquireResult.Parser,
                new DelegateMessageHandler<PickableAcquireResult>(OnPickableAcquireResult), ModuleId);
            registry.Register<EntityResyncRequest>(MessageType.EntityResyncRequest, EntityResyncRequest.Parser,
                new DelegateMessageHandler<EntityResyncRequest>(OnEntityResyncRequest), ModuleId);
            registry.Register<PickableDropRequest>(MessageType.PickableDropRequest, PickableDropRequest.Parser,
                new DelegateMessageHandler<PickableDropRequest>(OnPickableDropRequest), ModuleId);
            registry.Register<PickableDropResult>(MessageType.PickableDropResult, PickableDropResult.Parser,
                new DelegateMessageHandler<PickableDropResult>(OnPickableDropResult), ModuleId);
            registry.Register<ProjectileFireRequest>(MessageType.ProjectileFireRequest, ProjectileFireRequest.Parser,
                new DelegateMessageHandler<ProjectileFireRequest>(OnProjectileFireRequest), ModuleId);
            registry.Register<ProjectileFireResult>(MessageType.ProjectileFireResult, ProjectileFireResult.Parser,
                new DelegateMessageHandler<ProjectileFireResult>(OnProjectileFireResult), ModuleId);
            registry.Register<WeaponFireEvent>(MessageType.WeaponFireEvent, WeaponFireEvent.Parser,
                new DelegateMessageHandler<WeaponFireEvent>(OnWeaponFireEvent), ModuleId);
            registry.Register<PickupSoundEvent>(MessageType.PickupSoundEvent, PickupSoundEvent.Parser,
                new DelegateMessageHandler<PickupSoundEvent>(OnPickupSoundEvent), ModuleId);
        }

        /// <summary>
        /// Unhooks events and handlers, resets engine replicas and clears host and client tables. A
        /// failure in the registry or the port is swallowed so that the detach always completes.
        /// </summary>
        public void Detach(ModuleDetachReason reason)
        {
            // Taken first so the final log still shows the queue sizes that are cleared below.
            var reasonText = StatusLine();
            m_port.HostNativePickup -= OnHostNativePickup;
            // The sink is only cleared if it still points here, so a sink installed by another
            // owner stays in place.
            if (m_port.RequestSink == this)
            {
                m_port.RequestSink = null;
            }
            if (m_transport != null)
            {
                if (m_clientJoinedHandler != null)
                {
                    m_transport.ClientJoined -= m_clientJoinedHandler;
                }

                if (m_clientLeftHandler != null)
                {
                    m_transport.ClientLeft -= m_clientLeftHandler;
                }
            }

            if (m_messages != null)
            {
                try
                {
                    m_messages.Registry.UnregisterOwner(ModuleId);
                }
                catch (Exception)
                {
                    // The registry being gone is not an error during a hot detach.
                }

                m_messages = null;
            }

            try
            {
                // Removes engine-side replicas so a detached client does not keep ghost entities.
                m_port.ResetClientReplicas("detach");
            }
            catch (Exception)
            {
                // A best-effort cleanup: an engine hiccup must not block the detach.
            }

            // Host and client tables are cleared whatever the current role was. The counters
            // object is kept.
            m_lastPickables.Clear();
            m_lastProjectiles.Clear();
            m_pendingPickables.Clear();
            m_pendingProjectiles.Clear();
            // Clears slots, windows, known masks and chunk indexes together, keeping them
            // consistent with the emptied queues.
            ResetHostInterestState();
            m_pendingSnapshots.Clear();
            m_pickupHistory.Clear();
            m_capturePickables.Clear();
            m_captureProjectiles.Clear();
            m_clientPickableIds.Clear();
            m_clientProjectileIds.Clear();
            m_pendingPickups.Clear();
            m_pickupCooldown.Clear();
            m_ownPickupGrace.Clear();
            m_pendingDropReplicas.Clear();
            m_fireSoundEventId = 0;
            m_lastFireSoundEventId = 0;
            m_pickupSoundEventId = 0;
            m_pickupSoundOrderer.Reset();
            m_pickupSoundSendLimiter.Reset();
            m_pickupSoundRecvLimiter.Reset();
            // m_attached goes false last, once the state is empty.
            m_orderer.Reset("detach");
            m_attached = false;
            Log($"实体复制模块下线（{reason}）：{reasonText}");
        }

        /// <summary>
        /// Per-frame entry point. It caches the time, pumps the engine port, handles any role or
        /// link change, and then runs the host pulse or the client upkeep.
        /// </summary>
        public void Tick(in ModuleTickContext tick)
        {
            if (!m_attached)
            {
                return;
            }

            // Must come first: NowSeconds and LogRateLimited read m_now, including from handlers
            // that run during Pump.
            m_now = tick.Now;
            // The engine port is pumped every tick, before the role check and while disconnected.
            m_port.Pump();

            // A missing control or transport port reads as client and disconnected.
            var hosting = m_control != null && m_control.IsHosting;
            var connected = m_transport != null && m_transport.IsConnected;

            // Runs on the first tick because m_roleInitialized starts false, and afterwards only
            // when hosting or connected flips.
            if (!m_roleInitialized || hosting != m_hosting || connected != m_wasConnected)
            {
                HandleRoleOrConnectionChange(hosting, connected, tick.Now);
            }

            // While disconnected only the role bookkeeping runs; no pulse, no client upkeep and no
            // summary log.
            if (!connected)
            {
                return;
            }

            // m_hosting was just refreshed by the change handler when the role flipped this tick.
            if (m_hosting)
            {
                TickHost(tick.Now);
            }
            else
            {
                TickClient(in tick);
            }

            // Summary logging only happens while connected.
            MaybeLogSummary(tick.Now);
        }

        /// <summary>
        /// Resets the state of the side being left. Becoming host wins over the link state;
        /// otherwise a client either lost its link or (re)connected. The handler runs once per
        /// flip, so every table the new role relies on must start empty here.
        /// </summary>
        private void HandleRoleOrConnectionChange(bool hosting, bool connected, double now)
        {
            // Read before m_wasConnected is overwritten below, to tell a real disconnect from a
            // first tick that starts unconnected.
            var previouslyConnected = m_wasConnected;
            m_hosting = hosting;
            m_wasConnected = connected;
            m_roleInitialized = true;

            // Becoming host drops every client-side table and counter. Host tables start empty, so
            // the first pulse publishes every captured entity as new to users in range.
            if (hosting)
            {
                // A host applies no incoming state, so ordering history is void.
                m_orderer.Reset("host");
                m_clientPickableIds.Clear();
                m_clientProjectileIds.Clear();
                m_pendingPickups.Clear();
                m_pickupCooldown.Clear();
                m_ownPickupGrace.Clear();
                m_pendingSnapshots.Clear();
                m_pendingDrops.Clear();
                m_pendingFires.Clear();
                m_pendingDropReplicas.Clear();
                m_dropHistory.Clear();
                m_fireHistory.Clear();
                m_nextDropSequence = 0;
                m_nextFireSequence = 0;
                m_fireSoundEventId = 0;
                m_lastFireSoundEventId = 0;
                m_pickupSoundEventId = 0;
                m_pickupSoundOrderer.Reset();
                m_pickupSoundSendLimiter.Reset();
                m_pickupSoundRecvLimiter.Reset();
                // Zero makes TickHost pulse on the very next host tick.
                m_lastHostPulse = 0.0;
                // Seeds the server tick from tick time; for example, now 42.25 s gives 42250.
                m_serverTickMs = (long)(now * 1000.0);
                m_stateVersion = 0;
                m_snapshotId = 0;
                m_lastPickables.Clear();
                m_lastProjectiles.Clear();
                m_pendingPickables.Clear();
                m_pendingProjectiles.Clear();
                ResetHostInterestState();
                m_pickupHistory.Clear();
                Log("本端 = 主机：拾取物 / 投射物由本端引擎创建与删除，客户端只能请求拾取（32Hz 变化驱动广播）");
            }
            else if (!connected)
            {
                // Read before the sets are cleared, to decide below whether engine replicas need
                // resetting.
                var hadReplicas = m_clientPickableIds.Count > 0 || m_clientProjectileIds.Count > 0;

                // Every outstanding drop / fire request is dead the moment the channel is gone.
                // A fresh client starts sequences at 0 again and must not inherit a stale ledger.
                var droppedInFlight = m_pendingDrops.Count;
                var firedInFlight = m_pendingFires.Count;

                m_clientPickableIds.Clear();
                m_clientProjectileIds.Clear();
                m_pendingPickups.Clear();
                m_pickupCooldown.Clear();
                m_ownPickupGrace.Clear();
                m_pendingDrops.Clear();
                m_pendingFires.Clear();
                m_pendingDropReplicas.Clear();
                m_dropHistory.Clear();
                m_fireHistory.Clear();
                // Forces a fresh ready edge, and with it a resync, after the next connect.
                m_clientReady = false;
                // Ordering history is about a host's sequence; a reconnect gets a fresh one.
                m_orderer.Reset("disconnect");
                m_pendingSnapshots.Clear();
                // Requests lost with the link are counted as timeouts; nothing was deducted
                // locally, so no inventory is restored.
                if (droppedInFlight > 0 || firedInFlight > 0)
                {
                    m_counters.DropTimeouts += droppedInFlight;
                    m_counters.FireTimeouts += firedInFlight;
                    Log($"与主机的连接断开 → 在途丢弃请求 {droppedInFlight} 条 / 开火请求 {firedInFlight} 条永远不会回执（计数已记入 timeout；客户端本地从未扣除，物品不丢）");
                }

                // Resets engine replicas if any were held or if the link had been up, so replicas
                // left by a live session do not survive it.
                if (hadReplicas || previouslyConnected)
                {
                    m_port.ResetClientReplicas("disconnect");
                }

                if (previouslyConnected)
                {
                    Log("与主机的连接断开 → 已清空拾取物 / 投射物副本");
                }
            }
            else
            {
                // A (re)connected client starts fresh: orderer, sequences, pending requests, sound
                // ordering and every host table. The snapshot is requested later by TickClient,
                // once the replica reports ready.
                m_orderer.Reset("connect");
                m_clientReady = false;
                // The stale-resync timer counts from the connect time, not from 0.
                m_lastEntityMessageMs = now;
                // Zero means no resync sent yet, so the first request skips the cooldown.
                m_lastResyncRequestMs = 0.0;
                // Sequences restart at 0, so each first request is 1; the host clears its
                // per-client history on join to match.
                m_nextPickupSequence = 0;
                m_nextDropSequence = 0;
                m_nextFireSequence = 0;
                m_pendingPickups.Clear();
                m_pickupCooldown.Clear();
                m_ownPickupGrace.Clear();
                m_pendingDrops.Clear();
                m_pendingFires.Clear();
                m_pendingDropReplicas.Clear();
                m_pendingSnapshots.Clear();
                m_fireSoundEventId = 0;
                m_lastFireSoundEventId = 0;
                m_pickupSoundEventId = 0;
                m_pickupSoundOrderer.Reset();
                m_pickupSoundSendLimiter.Reset();
                m_pickupSoundRecvLimiter.Reset();
                m_lastPickables.Clear();
                m_lastProjectiles.Clear();
                m_pendingPickables.Clear();
                m_pendingProjectiles.Clear();
                ResetHostInterestState();
                m_clientPickableIds.Clear();
                m_clientProjectileIds.Clear();
                Log("本端 = 客户端副本：不创建 / 不结算拾取物与投射物；世界就绪后请求一次完整快照");
            }
        }

        /// <summary>
        /// Host only. It queues a full snapshot for the joiner and forgets its request histories. A
        /// rejoining client restarts its sequences at 1 and would otherwise have new requests
        /// discarded as older than the remembered sequence.
        /// </summary>
        private void HandleClientJoined(int clientId, string name, string identity, bool rejoin)
        {
            if (!m_hosting)
            {
                return;
            }

            // The queue time drives the expiry in FlushSnapshots; queuing again overwrites it.
            m_pendingSnapshots[clientId] = NowSeconds();
            // The histories hold only the last sequence and result per client, so removing them is
            // enough to reset duplicate detection.
            m_pickupHistory.Remove(clientId);
            m_dropHistory.Remove(clientId);
            m_fireHistory.Remove(clientId);
            Log($"客户端 {clientId} 已加入（{name ?? string.Empty}）→ 排队完整实体快照{(rejoin ? "（重连）" : string.Empty)}");
        }

        /// <summary>
        /// Forgets the leaver's queued snapshot and request histories, then frees its interest bit
        /// so pending deliveries for it do not hold queue space.
        /// </summary>
        private void HandleClientLeft(int clientId, string reason)
        {
            m_pendingSnapshots.Remove(clientId);
            m_pickupHistory.Remove(clientId);
            m_dropHistory.Remove(clientId);
            m_fireHistory.Remove(clientId);
            // The slot itself stays allocated to the user key, so a returning user gets the same
            // bit.
            DropUserSlot(clientId);
        }

        /// <summary>
        /// Finds the client in the roster, whose index equals its slot and bit, and strips that bit
        /// from every known and pending mask. The window is invalidated so a return re-seeds the
        /// whole window.
        /// </summary>
        private void DropUserSlot(int clientId)
        {
            var index = -1;
            for (var i = 0; i < m_userRoster.Count; i++)
            {
                if (m_userRoster[i].ClientId == clientId)
                {
                    index = i;
                    break;
                }
            }

            // A client with no roster entry, for example one that overflowed the slots, has no
            // bits to clear.
            if (index < 0)
            {
                return;
            }

            // Bit for the roster index. RebuildRoster adds one entry per window in slot order, so
            // index and slot match.
            var bit = EntityInterestSlots.Bit(index);
            DropBitFromKnown(m_pickableKnown, bit);
            DropBitFromKnown(m_projectileKnown, bit);
            DropBitFromPending(bit);
            // The guard keeps a roster index past the window list from throwing.
            if (index < m_userWindows.Count)
            {
                m_userWindows[index].ClientId = -1;
                m_userWindows[index].Valid = false;
            }
        }

        /// <summary>
        /// Strips one user bit from every entity's known mask. Ids are collected first and changed
        /// afterwards so the dictionary is not modified while enumerated. For example, mask 0b0110
        /// minus bit 0b0100 becomes 0b0010 and stays; mask 0b0100 becomes 0 and the entry is
        /// removed.
        /// </summary>
        private void DropBitFromKnown(Dictionary<int, ulong> known, ulong bit)
        {
            // Shared scratch; callers must not be iterating m_removalScratch at the same time.
            m_removalScratch.Clear();
            foreach (var pair in known)
            {
                if ((pair.Value & bit) != 0)
                {
                    m_removalScratch.Add(pair.Key);
                }
            }

            for (var i = 0; i < m_removalScratch.Count; i++)
            {
                var id = m_removalScratch[i];
                var mask = known[id] & ~bit;
                // Removing emptied entries keeps "absent" meaning "known by nobody" for later
                // TryGetValue checks.
                if (mask == 0)
                {
                    known.Remove(id);
                }
                else
                {
                    known[id] = mask;
                }
            }
        }

        /// <summary>
        /// Removes one user's bit from all three action masks of every pending record in both
        /// queues. Records owed to nobody afterwards are deleted, which also frees queue capacity.
        /// </summary>
        private void DropBitFromPending(ulong bit)
        {
            m_removalScratch.Clear();
            foreach (var pair in m_pendingPickables)
            {
                m_removalScratch.Add(pair.Key);
            }

            for (var i = 0; i < m_removalScratch.Count; i++)
            {
                var id = m_removalScratch[i];
                // The records are structs, so each change is made on a copy that must be written
                // back or removed.
                var pending = m_pendingPickables[id];
                pending.AddMask &= ~bit;
                pending.UpdateMask &= ~bit;
                pending.RemoveMask &= ~bit;
                if (pending.AddMask == 0 && pending.UpdateMask == 0 && pending.RemoveMask == 0)
                {
                    m_pendingPickables.Remove(id);
                }
                else
                {
                    // Write-back of the modified struct copy.
                    m_pendingPickables[id] = pending;
                }
            }

            m_removalScratch.Clear();
            foreach (var pair in m_pendingProjectiles)
            {
                m_removalScratch.Add(pair.Key);
            }

            for (var i = 0; i < m_removalScratch.Count; i++)
            {
                var id = m_removalScratch[i];
                var pending = m_pendingProjectiles[id];
                pending.AddMask &= ~bit;
                pending.UpdateMask &= ~bit;
                pending.RemoveMask &= ~bit;
                if (pending.AddMask == 0 && pending.UpdateMask == 0 && pending.RemoveMask == 0)
                {
                    m_pendingProjectiles.Remove(id);
                }
                else
                {
                    m_pendingProjectiles[id] = pending;
                }
            }
        }

        /// <summary>
        /// Runs PumpHost at most once per PulseDuration of tick time, and immediately when no pulse
        /// has run yet. For example, with the last pulse at 10.000 s, a tick at 10.020 s is skipped
        /// and one at 10.032 s pumps. The pulse time is the actual tick time, so a late tick shifts
        /// later pulses.
        /// </summary>
        private void TickHost(double now)
        {
            if (m_lastHostPulse == 0.0 || now - m_lastHostPulse >= PulseDuration)
            {
                m_lastHostPulse = now;
                PumpHost(now);
            }
        }

        /// <summary>
        /// Captures the host's pickables and projectiles every pulse, publishes the difference to
        /// each user's interest window, then drains the bounded queues under the message budget.
        /// </summary>
        private void PumpHost(double now)
        {
            // Max keeps the server tick monotonic even if tick time steps back.
            m_serverTickMs = Math.Max(m_serverTickMs, (long)(now * 1000.0));

            // Users and windows are refreshed before the diffs, so this pulse's publishes use this
            // pulse's windows.
            RefreshHostUsers();
            m_capturePickables.Clear();
            m_captureProjectiles.Clear();

            bool capturedPickables;
            bool capturedProjectiles;
            string pickReason;
            string projReason;

            // Engine exceptions become failure reasons, so one bad capture only skips that kind
            // for this pulse.
            try
            {
                capturedPickables = m_port.TryCaptureHostPickables(m_capturePickables, out pickReason);
            }
            catch (Exception ex)
            {
                capturedPickables = false;
                pickReason = "host-exception-" + ex.GetType().Name;
            }

            try
            {
                capturedProjectiles = m_port.TryCaptureHostProjectiles(m_captureProjectiles, out projReason);
            }
            catch (Exception ex)
            {
                capturedProjectiles = false;
                projReason = "host-exception-" + ex.GetType().Name;
            }

            // Snapshots are built from these same capture lists. A half-failed pulse would yield a
            // snapshot missing one kind, which a complete flag would turn into wrong removals on
            // the client.
            m_snapshotCaptureOk = capturedPickables && capturedProjectiles;

            // Failures are counted per kind, and the warning key includes the reason so that
            // different failures are each logged.
            if (!capturedPickables)
            {
                m_counters.CaptureFailures++;
                LogRateLimited("capture-pickables:" + pickReason, $"主机抓取拾取物失败（{pickReason}）→ 本拍不广播拾取物（不把空列表当成世界空了）");
            }

            if (!capturedProjectiles)
            {
                m_counters.CaptureFailures++;
                LogRateLimited("capture-projectiles:" + projReason, $"主机抓取投射物失败（{projReason}）→ 本拍不广播投射物");
            }

            if (capturedPickables)
            {
                // A failed capture must NOT be treated as an empty world.
                ApplyCapturedPickables(m_capturePickables);
            }

            if (capturedProjectiles)
            {
                ApplyCapturedProjectiles(m_captureProjectiles);
            }

            // With no player peers nothing can be delivered. DropPendingStates also forgets the
            // published tables, so they are rebuilt when someone joins; snapshots are not flushed
            // either.
            if (m_broadcast == null || m_broadcast.PlayerPeerCount <= 0)
            {
                DropPendingStates("no-player-peers");
                return;
            }

            // Snapshots go out before incremental state in the same pulse and do not use the
            // message budget.
            FlushSnapshots(now);
            FlushPendingStates();
        }

        /// <summary>
        /// Diffs a full pickable capture against m_lastPickables. Ids that vanished are removed and
        /// their users get REMOVE; new or changed ids are published to their users; every processed
        /// record becomes the new last state. Records are stored with action 0 as a neutral copy.
        /// </summary>
        private void ApplyCapturedPickables(List<PickableStateData> captured)
        {
            var overflow = captured.Count > MaxTrackedPickables;
            var limit = overflow ? MaxTrackedPickables : captured.Count;
            // Overflow is counted and logged, never silently cut.
            if (overflow)
            {
                var dropped = captured.Count - MaxTrackedPickables;
                m_counters.PickableDropped += dropped;
                LogRateLimited("tracked-pickables-cap", "主机拾取物数量 " + captured.Count.ToString() + " 超过跟踪上限 " + MaxTrackedPickables.ToString() + " → 本拍忽略 " + dropped.ToString() + " 条（不静默截断，计数可审计）");
            }

            // Removals are only detected when the whole capture fits. Over the cap, ids past the
            // limit are not examined, so a tracked id beyond it cannot be told from one that
            // vanished, and no removals are made that pulse.
            if (!overflow)
            {
                m_capturePickableIds.Clear();
                for (var i = 0; i < limit; i++)
                {
                    m_capturePickableIds.Add(captured[i].Id);
                }

                // Collected first because RemoveTrackedPickable removes from m_lastPickables,
                // which is being enumerated.
                m_removalScratch.Clear();
                foreach (var id in m_lastPickables.Keys)
                {
                    if (!m_capturePickableIds.Contains(id))
                    {
                        m_removalScratch.Add(id);
                    }
                }

                for (var i = 0; i < m_removalScratch.Count; i++)
                {
                    RemoveTrackedPickable(m_removalScratch[i], "captured-missing");
                }
            }

            // Only the first limit records are processed. A record is published when it is new or
            // when EqualsState reports a change, and the table is updated either way.
            for (var i = 0; i < limit; i++)
            {
                // Action is reset to 0 so stored states are comparable and later copies set their
                // own action.
                var state = captured[i].WithAction(0);
                var isNew = !m_lastPickables.TryGetValue(state.Id, out var previous);
                if (isNew || !state.EqualsState(in previous))
                {
                    PublishPickable(state, isNew);
                }

                m_lastPickables[state.Id] = state;
            }
        }

        /// <summary>
        /// Same diff as for pickables, over projectiles with their own caps and tables.
        /// </summary>
        private void ApplyCapturedProjectiles(List<ProjectileStateData> captured)
        {
            var overflow = captured.Count > MaxTrackedProjectiles;
            var limit = overflow ? MaxTrackedProjectiles : captured.Count;
            if (overflow)
            {
                var dropped = captured.Count - MaxTrackedProjectiles;
                m_counters.ProjectileDropped += dropped;
                LogRateLimited("tracked-projectiles-cap", "主机投射物数量 " + captured.Count.ToString() + " 超过跟踪上限 " + MaxTrackedProjectiles.ToString() + " → 本拍忽略 " + dropped.ToString() + " 条");
            }

            // As for pickables, removal detection runs only when the capture fits under the cap.
            if (!overflow)
            {
                m_captureProjectileIds.Clear();
                for (var i = 0; i < limit; i++)
                {
                    m_captureProjectileIds.Add(captured[i].Id);
                }

                m_removalScratch.Clear();
                foreach (var id in m_lastProjectiles.Keys)
                {
                    if (!m_captureProjectileIds.Contains(id))
                    {
                        m_removalScratch.Add(id);
                    }
                }

                for (var i = 0; i < m_removalScratch.Count; i++)
                {
                    RemoveTrackedProjectile(m_removalScratch[i], "captured-missing");
                }
            }

            // New or changed projectiles are published and then recorded as the last state.
            for (var i = 0; i < limit; i++)
            {
                var state = captured[i].WithAction(0);
                var isNew = !m_lastProjectiles.TryGetValue(state.Id, out var previous);
                if (isNew || !state.EqualsState(in previous))
                {
                    PublishProjectile(state, isNew);
                }

                m_lastProjectiles[state.Id] = state;
            }
        }

        /// <summary>
        /// Drains the masked queues until MaxStateMessagesPerPulse messages were queued or nothing
        /// can send. Each round tries six action and kind combinations in a fixed order and
        /// restarts from the top after any success. A combination whose send queued to nobody
        /// returns false, so the next one is tried without using budget.
        /// </summary>
        private void FlushPendingStates()
        {
            var messages = 0;

            // Removes first so a re-ADD behind a REMOVE in the same pulse never resurrects.
            while (messages < MaxStateMessagesPerPulse)
            {
                // Order is pickable REMOVE, projectile REMOVE, then ADDs, then UPDATEs. For
                // example, with pending pickable removals and projectile adds and a budget of 2,
                // the first message carries the removals and the second the adds; updates wait for
                // a later pulse.
                if (TryFlushPickables(2, ref messages)
                    || TryFlushProjectiles(2, ref messages)
                    || TryFlushPickables(0, ref messages)
                    || TryFlushProjectiles(0, ref messages)
                    || TryFlushPickables(1, ref messages)
                    || TryFlushProjectiles(1, ref messages))
                {
                    continue;
                }

                return;
            }
        }

        /// <summary>
        /// Batches pending pickables for one action that share an identical user mask. The mask
        /// comes from the first entry in enumeration order that has one; every entry with exactly
        /// that mask joins, up to MaxPickableRecordsPerMessage, so one message goes to one fixed
        /// set of users. For example, A and B with AddMask 0b011 and C with 0b001 give one message
        /// to users 0 and 1 with A and B, while C waits.
        /// </summary>
        private bool TryFlushPickables(int action, ref int messages)
        {
            // Zero means no entry has this action pending.
            var mask = 0UL;
            foreach (var pair in m_pendingPickables)
            {
                var candidate = PickableMaskOf(pair.Value, action);
                if (candidate != 0)
                {
                    mask = candidate;
                    break;
                }
            }

            if (mask == 0)
            {
                return false;
            }

            // A version is taken per message even if the send then fails, so versions can skip.
            var state = new EntityStateData(NextStateVersion(), m_serverTickMs);
            m_batchPickableIds.Clear();
            // The batch id list is rebuilt for each attempt and read by SendMaskedState.
            foreach (var pair in m_pendingPickables)
            {
                if (state.Pickables.Count >= MaxPickableRecordsPerMessage)
                {
                    break;
                }

                if (PickableMaskOf(pair.Value, action) == mask)
                {
                    // The record carries this batch's action, while the pending state keeps its
                    // own.
                    state.Pickables.Add(pair.Value.State.WithAction(action));
                    m_batchPickableIds.Add(pair.Key);
                }
            }

            // Guard for an empty batch; the first entry with a non-zero mask always matches
            // itself.
            if (state.Pickables.Count == 0)
            {
                return false;
            }

            return SendMaskedState(state, mask, false, action, ref messages);
        }

        /// <summary>
        /// Projectile counterpart of TryFlushPickables, with its own per-message cap.
        /// </summary>
        private bool TryFlushProjectiles(int action, ref int messages)
        {
            var mask = 0UL;
            foreach (var pair in m_pendingProjectiles)
            {
                var candidate = ProjectileMaskOf(pair.Value, action);
                if (candidate != 0)
                {
                    mask = candidate;
                    break;
                }
            }

            if (mask == 0)
            {
                return false;
            }

            var state = new EntityStateData(NextStateVersion(), m_serverTickMs);
            m_batchProjectileIds.Clear();
            foreach (var pair in m_pendingProjectiles)
            {
                if (state.Projectiles.Count >= MaxProjectileRecordsPerMessage)
                {
                    break;
                }

                if (ProjectileMaskOf(pair.Value, action) == mask)
                {
                    state.Projectiles.Add(pair.Value.State.WithAction(action));
                    m_batchProjectileIds.Add(pair.Key);
                }
            }

            if (state.Projectiles.Count == 0)
            {
                return false;
            }

            return SendMaskedState(state, mask, true, action, ref messages);
        }

        /// <summary>
        /// Maps action codes 0, 1 and 2 to the add, update and remove masks. Any other code yields
        /// 0, which callers treat as nothing pending.
        /// </summary>
        private static ulong PickableMaskOf(in MaskedPickable pending, int action)
        {
            switch (action)
            {
                case 0: return pending.AddMask;
                case 1: return pending.UpdateMask;
                case 2: return pending.RemoveMask;
                default: return 0;
            }
        }

        private static ulong ProjectileMaskOf(in MaskedProjectile pending, int action)
        {
            switch (action)
            {
                case 0: return pending.AddMask;
                case 1: return pending.UpdateMask;
                case 2: return pending.RemoveMask;
                default: return 0;
            }
        }

        /// <summary>
        /// Encodes the batch once and hands it to the masked broadcaster with the slot-ordered
        /// roster. queuedMask reports which users actually got a copy, and only those bits leave
        /// the pending records, so users hit by backpressure keep theirs for a later pulse. For
        /// example, mask 0b0111 with queuedMask 0b0101 leaves bit 0b0010 pending on every batched
        /// record.
        /// </summary>
        private bool SendMaskedState(EntityStateData state, ulong mask, bool projectiles, int action, ref int messages)
        {
            // One encoding serves every user in the mask.
            var bytes = EntityCodec.EncodeStateBytes(state);
            // The roster's index order is what makes bit i mean slot i for the broadcaster.
            var queued = m_broadcast.BroadcastToPlayersMasked(MessageType.EntityState, bytes, m_userRoster, mask, out var queuedMask);
            var recordCount = state.Pickables.Count + state.Projectiles.Count;
            // Nothing queued: every record stays pending and the budget is not used.
            if (queued <= 0 || queuedMask == 0)
            {
                m_counters.EntityMaskedSendFailures++;
                m_counters.StateSendFailures++;
                LogRateLimited("state-send-masked", $"EntityState（掩码 {EntityInterestSlots.Describe(mask)}，动作 {EntityActions.Name(action)}，{recordCount} 条）没有任何端入队（背压 / 已断开）→ 全部保留，下一拍重试");
                return false;
            }

            m_counters.StateMessagesSent++;
            // Records are counted once per message here and once per receiving user below.
            m_counters.StateRecordsSent += recordCount;
            // Masked sends are per-bit logical deliveries.
            m_counters.EntityInterestDeliveries += (long)CountBits(queuedMask) * recordCount;
            if (state.Pickables.Count > 0)
            {
                CountSentPickables(state.Pickables);
            }
            if (state.Projectiles.Count > 0)
            {
                CountSentProjectiles(state.Projectiles);
            }

            // All three masks lose the queued bits, not only the batched action's; EnqueuePickable
            // and EnqueueProjectile never leave REMOVE set together with ADD or UPDATE for the
            // same user.
            if (projectiles)
            {
                for (var i = 0; i < m_batchProjectileIds.Count; i++)
                {
                    var id = m_batchProjectileIds[i];
                    if (m_pendingProjectiles.TryGetValue(id, out var pending))
                    {
                        // Only bits that actually got a copy leave the backlog.
                        pending.AddMask &= ~queuedMask;
                        pending.UpdateMask &= ~queuedMask;
                        pending.RemoveMask &= ~queuedMask;
                        if (pending.AddMask == 0 && pending.UpdateMask == 0 && pending.RemoveMask == 0)
                        {
                            m_pendingProjectiles.Remove(id);
                        }
                        else
                        {
                            m_pendingProjectiles[id] = pending;
                        }
                    }
                }
            }
            else
            {
                for (var i = 0; i < m_batchPickableIds.Count; i++)
                {
                    var id = m_batchPickableIds[i];
                    if (m_pendingPickables.TryGetValue(id, out var pending))
                    {
                        pending.AddMask &= ~queuedMask;
                        pending.UpdateMask &= ~queuedMask;
                        pending.RemoveMask &= ~queuedMask;
                        if (pending.AddMask == 0 && pending.UpdateMask == 0 && pending.RemoveMask == 0)
                        {
                            m_pendingPickables.Remove(id);
                        }
                        else
                        {
                            m_pendingPickables[id] = pending;
                        }
                    }
                }
            }

            // Only a message that reached at least one user uses budget.
            messages++;
            return true;
        }

        /// <summary>
        /// Counts set bits by repeatedly clearing the lowest one.
        /// </summary>
        private static int CountBits(ulong value)
        {
            var count = 0;
            while (value != 0)
            {
                // x & (x - 1) clears the lowest set bit; for example 0b1011 goes to 0b1010, then
                // 0b1000, then 0, giving 3.
                value &= value - 1;
                count++;
            }

            return count;
        }

        /// <summary>
        /// Sends each queued client a snapshot of its window from this pulse's capture. A client
        /// without a known window stays queued and is counted. An entry only expires once it is
        /// older than SnapshotQueueTimeoutSeconds and its window is known, which means sending it
        /// kept failing.
        /// </summary>
        private void FlushSnapshots(double now)
        {
            if (m_pendingSnapshots.Count == 0)
            {
                return;
            }

            // Without a clean capture this pulse the snapshot could omit live entities, so the
            // queue waits for a good pulse.
            if (!m_snapshotCaptureOk)
            {
                return;
            }

            // Allocated only when something expires, which is rare.
            List<int> expiredTargets = null;
            foreach (var pair in m_pendingSnapshots)
            {
                // For example, queued at 100.0 s with a window known: at 110.5 s, 10.5 s > 10 s,
                // so the entry is dropped and the client may ask again.
                if (now - pair.Value > SnapshotQueueTimeoutSeconds
                    && m_interest != null
                    && m_interest.TryGetClientRange(pair.Key, out _, out _, out _))
                {
                    (expiredTargets ??= new List<int>()).Add(pair.Key);
                }
            }

            // Expiry runs before sending, so an expired entry gets no last attempt in this pulse.
            if (expiredTargets != null)
            {
                for (var i = 0; i < expiredTargets.Count; i++)
                {
                    m_pendingSnapshots.Remove(expiredTargets[i]);
                    m_counters.SnapshotSendFailures++;
                    LogRateLimited("snapshot-expired:" + expiredTargets[i], $"客户端 {expiredTargets[i]} 的实体快照排队超过 {SnapshotQueueTimeoutSeconds}s 仍未发出 → 丢弃排队（它可以用 EntityResyncRequest 重新请求）");
                }
            }

            if (m_pendingSnapshots.Count == 0)
            {
                return;
            }

            // Keys are copied because successful sends remove entries from the dictionary.
            m_removalScratch.Clear();
            foreach (var pair in m_pendingSnapshots)
            {
                m_removalScratch.Add(pair.Key);
            }

            for (var i = 0; i < m_removalScratch.Count; i++)
            {
                var clientId = m_removalScratch[i];
                // The window is looked up per client each time, so a window that appears later
                // unblocks the entry on its own.
                if (m_interest == null || !m_interest.TryGetClientRange(clientId, out var centerX, out var centerZ, out var radius))
                {
                    m_counters.EntityWindowUnknown++;
                    continue;
                }

                var snapshot = BuildSnapshotForWindow(centerX, centerZ, radius);
                var bytes = EntityCodec.EncodeSnapshot(snapshot).ToByteArray();
                // A failed send keeps the entry and retries next pulse until it expires.
                if (!m_transport.TrySendTo(clientId, MessageType.EntitySnapshot, bytes))
                {
                    m_counters.SnapshotSendFailures++;
                    LogRateLimited("snapshot-send:" + clientId, $"给客户端 {clientId} 发实体快照失败（通道背压/已断开）→ 保留下次重试");
                    continue;
                }

                // Removed only after a successful send.
                m_pendingSnapshots.Remove(clientId);
                m_counters.SnapshotsSent++;
                m_counters.SnapshotRecords += snapshot.Pickables.Count + snapshot.Projectiles.Count;
                // Marks the snapshot's entities as known for this user, so the incremental path
                // sends them UPDATE rather than a second ADD.
                MarkSnapshotKnown(clientId, snapshot);
            }
        }

        /// <summary>
        /// Gives the client's bit to every entity in the snapshot. The bit comes from the roster
        /// index; a client without a roster entry, such as one past the slot limit, gets nothing
        /// marked.
        /// </summary>
        private void MarkSnapshotKnown(int clientId, EntitySnapshotData snapshot)
        {
            var index = -1;
            for (var i = 0; i < m_userRoster.Count; i++)
            {
                if (m_userRoster[i].ClientId == clientId)
                {
                    index = i;
                    break;
                }
            }

            if (index < 0)
            {
                return;
            }

            // Known masks are ORed, so other users' bits on the same entity are kept.
            var bit = EntityInterestSlots.Bit(index);
            for (var i = 0; i < snapshot.Pickables.Count; i++)
            {
                var id = snapshot.Pickables[i].Id;
                m_pickableKnown.TryGetValue(id, out var mask);
                m_pickableKnown[id] = mask | bit;
            }

            for (var i = 0; i < snapshot.Projectiles.Count; i++)
            {
                var id = snapshot.Projectiles[i].Id;
                m_projectileKnown.TryGetValue(id, out var mask);
                m_projectileKnown[id] = mask | bit;
            }
        }

        /// <summary>
        /// Filters this pulse's capture to the client's window and caps each kind. At a cap the
        /// loop stops, so later in-window entities are left out and the snapshot is flagged
        /// incomplete; the client then prunes nothing. The current state version is stamped so the
        /// client can refuse a snapshot older than state it already applied.
        /// </summary>
        private EntitySnapshotData BuildSnapshotForWindow(int centerChunkX, int centerChunkZ, int radiusChunks)
        {
            var pickableCount = 0;
            var projectileCount = 0;
            var truncated = false;
            var excludedLive = 0;

            // Capacity hint only, at most 64; the list grows as needed.
            var pickables = new List<PickableStateData>(Math.Min(m_capturePickables.Count, 64));
            for (var i = 0; i < m_capturePickables.Count; i++)
            {
                var pickable = m_capturePickables[i];
                // Out-of-window entities are counted as excluded, not as dropped.
                if (!ProjectileHitViewPolicy.IsCellInInterestWindow(pickable.Position, centerChunkX, centerChunkZ, radiusChunks))
                {
                    excludedLive++;
                    continue;
                }

                // The cap test comes after the window test, so only in-window entities count
                // towards it.
                if (pickableCount >= MaxSnapshotPickables)
                {
                    truncated = true;
                    break;
                }

                // Snapshot pickables carry collector -1.
                pickables.Add(pickable.WithAction(0).WithCollector(-1));
                pickableCount++;
            }

            var projectiles = new List<ProjectileStateData>(Math.Min(m_captureProjectiles.Count, 32));
            for (var i = 0; i < m_captureProjectiles.Count; i++)
            {
                var projectile = m_captureProjectiles[i];
                if (!ProjectileHitViewPolicy.IsCellInInterestWindow(projectile.Position, centerChunkX, centerChunkZ, radiusChunks))
                {
                    excludedLive++;
                    continue;
                }

                if (projectileCount >= MaxSnapshotProjectiles)
                {
                    truncated = true;
                    break;
                }

                projectiles.Add(projectile.WithAction(0));
                projectileCount++;
            }

            // One counter update per snapshot instead of per record.
            if (excludedLive > 0)
            {
                m_counters.EntityOutOfWindow += excludedLive;
            }

            // complete is the inverse of truncated; an incomplete snapshot only adds and updates
            // on the client.
            var snapshot = new EntitySnapshotData(NextSnapshotId(), m_serverTickMs, !truncated, m_stateVersion);
            for (var i = 0; i < pickables.Count; i++)
            {
                snapshot.Pickables.Add(pickables[i]);
            }

            for (var i = 0; i < projectiles.Count; i++)
            {
                snapshot.Projectiles.Add(projectiles[i]);
            }

            if (truncated)
            {
                // The sum of entities included in this truncated snapshot is added to
                // SnapshotDropped.
                m_counters.SnapshotDropped += pickableCount + projectileCount;
                LogRateLimited("snapshot-truncated", $"该端窗口内的实体超过快照上限（拾取物 {MaxSnapshotPickables}，投射物 {MaxSnapshotProjectiles}）→ 截断并置 complete=false（其余走增量）");
            }

            return snapshot;
        }

        /// <summary>
        /// Rebuilds the per-pulse roster. Every window first loses its ClientId, so a slot whose
        /// user is absent this pulse keeps ClientId -1 and is skipped by ComputeWindowMask. Each
        /// captured user keeps a stable slot by user key; a reconnect under the same key with a new
        /// client id voids that slot's knowledge and window.
        /// </summary>
        private void RefreshHostUsers()
        {
            // Only ClientId is cleared; Valid and the window survive, so a user seen again next
            // pulse is not re-seeded.
            for (var i = 0; i < m_userWindows.Count; i++)
            {
                m_userWindows[i].ClientId = -1;
            }

            m_userCapture.Clear();
            // Without either port the roster is empty, so masked sends reach nobody rather than
            // falling back to everyone.
            if (m_interest == null || m_broadcast == null)
            {
                m_userRoster.Clear();
                return;
            }

            // Fills the capture with each player's client id and stable user key.
            m_broadcast.CapturePlayerUsers(m_userCapture);
            for (var i = 0; i < m_userCapture.Count; i++)
            {
                var captured = m_userCapture[i];
                // A negative slot means all slots are taken; that user receives no entity state
                // this pulse.
                var slot = m_userSlots.GetOrAlloc(captured.UserKey);
                if (slot < 0)
                {
                    m_counters.EntityUserSlotOverflow++;
                    LogRateLimited("entity-interest-slot-overflow", "稳定用户槽位用满 " + MaxUserSlots.ToString() + " 个 → clientId=" + captured.ClientId.ToString() + " 本拍不投递实体（明确失败，绝不投给别的用户）");
                    continue;
                }

                // Creates the slot's window on first use; the window object is then mutated in
                // place.
                var user = EnsureUserWindow(slot, captured.UserKey);
                user.ClientId = captured.ClientId;
                // LastClientId -1 means the slot was never bound, so a first appearance does not
                // count as a reconnect.
                if (user.LastClientId >= 0 && user.LastClientId != captured.ClientId)
                {
                    // Same user, new connection: the slot's old knowledge is void.
                    var bit = EntityInterestSlots.Bit(slot);
                    DropBitFromKnown(m_pickableKnown, bit);
                    DropBitFromKnown(m_projectileKnown, bit);
                    DropBitFromPending(bit);
                    user.Valid = false;
                }

                // Recorded before the window lookup so the reconnect check works even while the
                // window is unknown.
                user.LastClientId = captured.ClientId;
                // An unknown window invalidates the slot. It then gets no deliveries, and when the
                // window appears it is recomputed in full.
                if (!m_interest.TryGetClientRange(captured.ClientId, out var centerX, out var centerZ, out var radius))
                {
                    user.Valid = false;
                    m_counters.EntityWindowUnknown++;
                    continue;
                }

                UpdateUserWindow(user, centerX, centerZ, radius);
            }

            // The roster is rebuilt from the windows in slot order, so roster index i is slot i
            // and bit i; absent slots appear with ClientId -1.
            RebuildRoster();
        }

        /// <summary>
        /// Pads the window list up to the slot so the index exists. The user key is set only on
        /// first use of the slot and never overwritten.
        /// </summary>
        private UserWindow EnsureUserWindow(int slot, string userKey)
        {
            while (m_userWindows.Count <= slot)
            {
                m_userWindows.Add(new UserWindow());
            }

            var window = m_userWindows[slot];
            // An empty key marks a window that was just added as padding.
            if (window.UserKey.Length == 0)
            {
                window.UserKey = userKey;
            }

            return window;
        }

        /// <summary>
        /// One roster entry per window, including absent ones, so indices always line up with slots
        /// and bits.
        /// </summary>
        private void RebuildRoster()
        {
            m_userRoster.Clear();
            for (var i = 0; i < m_userWindows.Count; i++)
            {
                var window = m_userWindows[i];
                m_userRoster.Add(new PlayerPeerUser(window.ClientId, window.UserKey));
            }
        }

        /// <summary>
        /// Moves one user's window and fixes what that user should know. Unchanged valid windows
        /// return early. Otherwise the chunk diff drives REMOVEs for entities in chunks that left
        /// and ADDs for those in chunks that entered.
        /// </summary>
        private void UpdateUserWindow(UserWindow window, int centerX, int centerZ, int radius)
        {
            // Invalid windows always recompute, even when the numbers match.
            if (window.Valid && window.CenterX == centerX && window.CenterZ == centerZ && window.Radius == radius)
            {
                return;
            }

            // Slot lookup by user key gives the bit; a key without a slot cannot be delivered to.
            var slot = m_userSlots.IndexOf(window.UserKey);
            if (slot < 0)
            {
                return;
            }

            // The old window and its validity go in with the new one; the results land in the two
            // shared scratch lists.
            EntityInterestWindowDiff.Compute(window.Valid, window.CenterX, window.CenterZ, window.Radius, centerX, centerZ, radius, m_windowEntered, m_windowLeft);
            window.Valid = true;
            window.CenterX = centerX;
            window.CenterZ = centerZ;
            window.Radius = radius;

            var bit = EntityInterestSlots.Bit(slot);
            // Leaves are handled before entries.
            if (m_windowLeft.Count > 0)
            {
                DropChunksFromUser(bit, m_windowLeft);
            }

            // Entries seed ADDs from the last published states.
            if (m_windowEntered.Count > 0)
            {
                SeedChunksForUser(bit, m_windowEntered);
            }
        }

        /// <summary>
        /// For each chunk that entered the window, queues an ADD to this user for every tracked
        /// entity the user does not already know. The known bit is set at enqueue time;
        /// TryEvictPendingPickable and TryEvictPendingProjectile take it back if the ADD is evicted
        /// unsent.
        /// </summary>
        private void SeedChunksForUser(ulong bit, List<long> chunks)
        {
            for (var i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];
                if (m_pickableChunks.TryGetValue(chunk, out var pickableIds))
                {
                    for (var j = 0; j < pickableIds.Count; j++)
                    {
                        var id = pickableIds[j];
                        m_pickableKnown.TryGetValue(id, out var mask);
                        // The last published state is required; an indexed id with no published
                        // state is skipped.
                        if ((mask & bit) == 0 && m_lastPickables.TryGetValue(id, out var state))
                        {
                            EnqueuePickable(state, 0, bit);
                            // Marked known before delivery so a second seed or a publish in the
                            // same pulse does not queue another ADD.
                            m_pickableKnown[id] = mask | bit;
                            m_counters.EntitySeedAdds++;
                        }
                    }
                }

                if (m_projectileChunks.TryGetValue(chunk, out var projectileIds))
                {
                    for (var j = 0; j < projectileIds.Count; j++)
                    {
                        var id = projectileIds[j];
                        m_projectileKnown.TryGetValue(id, out var mask);
                        if ((mask & bit) == 0 && m_lastProjectiles.TryGetValue(id, out var state))
                        {
                            EnqueueProjectile(state, 0, bit);
                            m_projectileKnown[id] = mask | bit;
                            m_counters.EntitySeedAdds++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each chunk that left the window, queues a REMOVE to this user for every entity it
        /// knows there and clears its known bit.
        /// </summary>
        private void DropChunksFromUser(ulong bit, List<long> chunks)
        {
            for (var i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];
                if (m_pickableChunks.TryGetValue(chunk, out var pickableIds))
                {
                    for (var j = 0; j < pickableIds.Count; j++)
                    {
                        var id = pickableIds[j];
                        m_pickableKnown.TryGetValue(id, out var mask);
                        // Only users that actually know the entity get a REMOVE.
                        if ((mask & bit) != 0 && m_lastPickables.TryGetValue(id, out var state))
                        {
                            EnqueuePickable(state, 2, bit);
                            // Cleared right away, so a later move back into the window seeds a
                            // fresh ADD.
                            m_pickableKnown[id] = mask & ~bit;
                            m_counters.EntitySeedRemoves++;
                        }
                    }
                }

                if (m_projectileChunks.TryGetValue(chunk, out var projectileIds))
                {
                    for (var j = 0; j < projectileIds.Count; j++)
                    {
                        var id = projectileIds[j];
                        m_projectileKnown.TryGetValue(id, out var mask);
                        if ((mask & bit) != 0 && m_lastProjectiles.TryGetValue(id, out var state))
                        {
                            EnqueueProjectile(state, 2, bit);
                            m_projectileKnown[id] = mask & ~bit;
                            m_counters.EntitySeedRemoves++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a position to chunk coordinates and sets the bit of every valid window with a
        /// live client that contains that chunk. Window index i is slot i, so the result uses the
        /// same bit layout as the known masks. The chunk key is returned for the chunk index.
        /// </summary>
        private ulong ComputeWindowMask(Vector3 position, out long chunkKey)
        {
            // X and Z only; height plays no part in interest.
            var x = EntityInterestWindowDiff.ChunkOf(position.X);
            var z = EntityInterestWindowDiff.ChunkOf(position.Z);
            chunkKey = EntityInterestWindowDiff.Key(x, z);
            var mask = 0UL;
            for (var i = 0; i < m_userWindows.Count; i++)
            {
                var window = m_userWindows[i];
                // ClientId -1 marks a slot whose user is absent this pulse.
                if (window.Valid && window.ClientId >= 0 && EntityInterestWindowDiff.InWindow(x, z, window.CenterX, window.CenterZ, window.Radius))
                {
                    mask |= EntityInterestSlots.Bit(i);
                }
            }

            return mask;
        }

        /// <summary>
        /// Works out who should hear about a changed pickable. A new entity gets ADD for every user
        /// in range. For a known one, users split three ways against its known mask. For example,
        /// known 0b0101 and window 0b0110 give left 0b0001 a REMOVE, entered 0b0010 an ADD and
        /// stayed 0b0100 an UPDATE, and known becomes 0b0110.
        /// </summary>
        private void PublishPickable(PickableStateData state, bool isNew)
        {
            // Window mask for the entity's current position; also returns its chunk key.
            var window = ComputeWindowMask(state.Position, out var chunkKey);
            // A missing entry reads as 0, known by nobody.
            m_pickableKnown.TryGetValue(state.Id, out var known);
            if (isNew)
            {
                if (window != 0)
                {
                    EnqueuePickable(state, 0, window);
                    known |= window;
                }

                // Stored even when zero, so the entity has a known entry while no one is in range.
                m_pickableKnown[state.Id] = known;
                // The chunk index follows the entity so seeding finds it where it is now.
                IndexPickableChunk(state.Id, chunkKey);
                return;
            }

            // The three masks are disjoint, so the three enqueues below affect different users.
            var entered = window & ~known;
            var stayed = known & window;
            var left = known & ~window;
            if (left != 0)
            {
                EnqueuePickable(state, 2, left);
                known &= ~left;
            }

            if (entered != 0)
            {
                EnqueuePickable(state, 0, entered);
                known |= entered;
            }

            if (stayed != 0)
            {
                EnqueuePickable(state, 1, stayed);
            }

            m_pickableKnown[state.Id] = known;
            IndexPickableChunk(state.Id, chunkKey);
        }

        /// <summary>
        /// Projectile counterpart of PublishPickable, with the same three-way split of users.
        /// </summary>
        private void PublishProjectile(ProjectileStateData state, bool isNew)
        {
            var window = ComputeWindowMask(state.Position, out var chunkKey);
            m_projectileKnown.TryGetValue(state.Id, out var known);
            if (isNew)
            {
                if (window != 0)
                {
                    EnqueueProjectile(state, 0, window);
                    known |= window;
                }

                m_projectileKnown[state.Id] = known;
                IndexProjectileChunk(state.Id, chunkKey);
                return;
            }

            var entered = window & ~known;
            var stayed = known & window;
            var left = known & ~window;
            if (left != 0)
            {
                EnqueueProjectile(state, 2, left);
                known &= ~left;
            }

            if (entered != 0)
            {
                EnqueueProjectile(state, 0, entered);
                known |= entered;
            }

            if (stayed != 0)
            {
                EnqueueProjectile(state, 1, stayed);
            }

            m_projectileKnown[state.Id] = known;
            IndexProjectileChunk(state.Id, chunkKey);
        }

        /// <summary>
        /// Stops tracking a pickable and arranges a REMOVE for everyone who knew it or was owed an
        /// UPDATE. A pending record is rewritten as a REMOVE: pending ADDs are dropped, and the
        /// state is the last published one with collector -1.
        /// </summary>
        private void RemoveTrackedPickable(int id, string reason)
        {
            // An untracked id only needs its chunk index cleaned up.
            if (!m_lastPickables.TryGetValue(id, out var previous))
            {
                RemovePickableChunkIndex(id);
                return;
            }

            m_lastPickables.Remove(id);
            m_pickableKnown.TryGetValue(id, out var known);
            m_pickableKnown.Remove(id);
            RemovePickableChunkIndex(id);
            // Merging into the existing record keeps one record per id and frees no queue slot.
            if (m_pendingPickables.TryGetValue(id, out var pending))
            {
                pending.AddMask = 0;
                // For example, AddMask 0b100, UpdateMask 0b010 and known 0b110 give RemoveMask
                // 0b110.
                pending.RemoveMask |= pending.UpdateMask | known;
                pending.UpdateMask = 0;
                pending.State = previous.WithAction(2).WithCollector(-1);
                if (pending.RemoveMask == 0)
                {
                    m_pendingPickables.Remove(id);
                    return;
                }

                m_pendingPickables[id] = pending;
                return;
            }

            // Nobody knew it and nothing was pending, so there is nothing to send.
            if (known == 0)
            {
                return;
            }

            EnqueuePickable(previous.WithAction(2).WithCollector(-1), 2, known);
        }

        /// <summary>
        /// Projectile counterpart of RemoveTrackedPickable, without a collector field.
        /// </summary>
        private void RemoveTrackedProjectile(int id, string reason)
        {
            if (!m_lastProjectiles.TryGetValue(id, out var previous))
            {
                RemoveProjectileChunkIndex(id);
                return;
            }

            m_lastProjectiles.Remove(id);
            m_projectileKnown.TryGetValue(id, out var known);
            m_projectileKnown.Remove(id);
            RemoveProjectileChunkIndex(id);
            if (m_pendingProjectiles.TryGetValue(id, out var pending))
            {
                pending.AddMask = 0;
                pending.RemoveMask |= pending.UpdateMask | known;
                pending.UpdateMask = 0;
                pending.State = previous.WithAction(2);
                if (pending.RemoveMask == 0)
                {
                    m_pendingProjectiles.Remove(id);
                    return;
                }

                m_pendingProjectiles[id] = pending;
                return;
            }

            if (known == 0)
            {
                return;
            }

            EnqueueProjectile(previous.WithAction(2), 2, known);
        }

        private void IndexPickableChunk(int id, long chunkKey)
        {
            IndexChunk(m_pickableChunks, m_pickableChunkOf, id, chunkKey);
        }

        private void RemovePickableChunkIndex(int id)
        {
            RemoveChunkIndex(m_pickableChunks, m_pickableChunkOf, id);
        }

        private void IndexProjectileChunk(int id, long chunkKey)
        {
            IndexChunk(m_projectileChunks, m_projectileChunkOf, id, chunkKey);
        }

        private void RemoveProjectileChunkIndex(int id)
        {
            RemoveChunkIndex(m_projectileChunks, m_projectileChunkOf, id);
        }

        /// <summary>
        /// Keeps a two-way index: owner maps an id to its chunk, and index maps a chunk to its ids.
        /// A move detaches the id from its old chunk first, and the same chunk is a no-op. Lists
        /// are created on demand.
        /// </summary>
        private static void IndexChunk(Dictionary<long, List<int>> index, Dictionary<int, long> owner, int id, long chunkKey)
        {
            // An id appears in at most one chunk list at a time.
            if (owner.TryGetValue(id, out var current))
            {
                if (current == chunkKey)
                {
                    return;
                }

                DetachChunk(index, current, id);
            }

            // The owner is updated before the list, matching RemoveChunkIndex.
            owner[id] = chunkKey;
            if (!index.TryGetValue(chunkKey, out var members))
            {
                members = new List<int>(4);
                index[chunkKey] = members;
            }

            members.Add(id);
        }

        /// <summary>
        /// Removes an id from both sides of the chunk index; ids never indexed are ignored.
        /// </summary>
        private static void RemoveChunkIndex(Dictionary<long, List<int>> index, Dictionary<int, long> owner, int id)
        {
            if (!owner.TryGetValue(id, out var current))
            {
                return;
            }

            owner.Remove(id);
            DetachChunk(index, current, id);
        }

        /// <summary>
        /// Takes an id out of one chunk's list.
        /// </summary>
        private static void DetachChunk(Dictionary<long, List<int>> index, long chunkKey, int id)
        {
            if (!index.TryGetValue(chunkKey, out var members))
            {
                return;
            }

            members.Remove(id);
            // Empty lists are dropped, so the index only holds occupied chunks.
            if (members.Count == 0)
            {
                index.Remove(chunkKey);
            }
        }

        /// <summary>
        /// Merges one change for a set of users into the single pending record per id. ADD and
        /// UPDATE cancel a pending REMOVE for those users, and REMOVE cancels their pending ADD and
        /// UPDATE. For example, AddMask 0b01 followed by REMOVE for 0b01 gives AddMask 0 and
        /// RemoveMask 0b01. The stored state is replaced with the newest one passed in.
        /// </summary>
        private void EnqueuePickable(PickableStateData state, int action, ulong mask)
        {
            if (mask == 0)
            {
                return;
            }

            // The cap applies only to a new id; an existing record can always take more bits.
            if (!m_pendingPickables.ContainsKey(state.Id) && m_pendingPickables.Count >= MaxPendingPickables)
            {
                // A REMOVE may evict a record with pending UPDATE or ADD and no REMOVE. ADD and
                // UPDATE may only evict one with pending UPDATE. Failing that, the new change is
                // dropped and counted.
                if (action == 2)
                {
                    if (!TryEvictPendingPickable(false))
                    {
                        m_counters.PickableDropped++;
                        LogRateLimited("pending-pickables-cap-remove", "待发拾取物队列已满且没有可丢弃的 UPDATE/ADD → 丢弃一条 REMOVE（id=" + state.Id.ToString() + "）");
                        return;
                    }
                }
                else if (!TryEvictPendingPickable(true))
                {
                    m_counters.PickableDropped++;
                    LogRateLimited("pending-pickables-cap", "待发拾取物队列已满 → 丢弃一条 " + EntityActions.Name(action) + "（id=" + state.Id.ToString() + "）");
                    return;
                }
            }

            // For a new id TryGetValue yields a zeroed struct with no bits set.
            m_pendingPickables.TryGetValue(state.Id, out var pending);
            pending.State = state;
            // Action codes as in PickableMaskOf; any other code leaves the masks untouched.
            switch (action)
            {
                case 0:
                    pending.AddMask |= mask;
                    pending.RemoveMask &= ~mask;
                    break;
                case 1:
                    pending.UpdateMask |= mask;
                    pending.RemoveMask &= ~mask;
                    break;
                case 2:
                    pending.RemoveMask |= mask;
                    pending.AddMask &= ~mask;
                    pending.UpdateMask &= ~mask;
                    break;
            }

            // Only an unknown action code on a new id can leave every mask empty here.
            if (pending.AddMask == 0 && pending.UpdateMask == 0 && pending.RemoveMask == 0)
            {
                m_pendingPickables.Remove(state.Id);
                return;
            }

            m_pendingPickables[state.Id] = pending;
        }

        /// <summary>
        /// Projectile counterpart of EnqueuePickable, with the same merge and eviction rules.
        /// </summary>
        private void EnqueueProjectile(ProjectileStateData state, int action, ulong mask)
        {
            if (mask == 0)
            {
                return;
            }

            if (!m_pendingProjectiles.ContainsKey(state.Id) && m_pendingProjectiles.Count >= MaxPendingProjectiles)
            {
                if (action == 2)
                {
                    if (!TryEvictPendingProjectile(false))
                    {
                        m_counters.ProjectileDropped++;
                        LogRateLimited("pending-projectiles-cap-remove", "待发投射物队列已满且没有可丢弃的 UPDATE/ADD → 丢弃一条 REMOVE（id=" + state.Id.ToString() + "）");
                        return;
                    }
                }
                else if (!TryEvictPendingProjectile(true))
                {
                    m_counters.ProjectileDropped++;
                    LogRateLimited("pending-projectiles-cap", "待发投射物队列已满 → 丢弃一条 " + EntityActions.Name(action) + "（id=" + state.Id.ToString() + "）");
                    return;
                }
            }

            m_pendingProjectiles.TryGetValue(state.Id, out var pending);
            pending.State = state;
            switch (action)
            {
                case 0:
                    pending.AddMask |= mask;
                    pending.RemoveMask &= ~mask;
                    break;
                case 1:
                    pending.UpdateMask |= mask;
                    pending.RemoveMask &= ~mask;
                    break;
                case 2:
                    pending.RemoveMask |= mask;
                    pending.AddMask &= ~mask;
                    pending.UpdateMask &= ~mask;
                    break;
            }

            if (pending.AddMask == 0 && pending.UpdateMask == 0 && pending.RemoveMask == 0)
            {
                m_pendingProjectiles.Remove(state.Id);
                return;
            }

            m_pendingProjectiles[state.Id] = pending;
        }

        /// <summary>
        /// Frees one queue slot by dropping a pending pickable. It looks first for a record with
        /// pending UPDATE and no REMOVE, then, unless updateOnly, for one with pending ADD and no
        /// REMOVE. Records holding a REMOVE are never evicted, so removals survive a full queue.
        /// </summary>
        private bool TryEvictPendingPickable(bool updateOnly)
        {
            var victim = 0;
            foreach (var pair in m_pendingPickables)
            {
                if (pair.Value.RemoveMask == 0 && pair.Value.UpdateMask != 0)
                {
                    victim = pair.Key;
                    break;
                }
            }

            // The second pass is only open to an incoming REMOVE.
            if (victim == 0 && !updateOnly)
            {
                foreach (var pair in m_pendingPickables)
                {
                    if (pair.Value.RemoveMask == 0 && pair.Value.AddMask != 0)
                    {
                        victim = pair.Key;
                        break;
                    }
                }
            }

            if (victim == 0)
            {
                return false;
            }

            var pending = m_pendingPickables[victim];
            // Users that lose a pending ADD must not stay marked known, or seeding would skip them
            // and later changes would reach them as UPDATE for an entity they never received.
            if (pending.AddMask != 0 && m_pickableKnown.TryGetValue(victim, out var known))
            {
                // An ADD that never goes out must not count as known.
                m_pickableKnown[victim] = known & ~pending.AddMask;
            }

            // The eviction itself counts as a dropped pickable.
            m_pendingPickables.Remove(victim);
            m_counters.PickableDropped++;
            return true;
        }

        private bool TryEvictPendingProjectile(bool updateOnly)
        {
            var victim = 0;
            foreach (var pair in m_pendingProjectiles)
            {
                if (pair.Value.RemoveMask == 0 && pair.Value.UpdateMask != 0)
                {
                    victim = pair.Key;
                    break;
                }
            }

            if (victim == 0 && !updateOnly)
            {
                foreach (var pair in m_pendingProjectiles)
                {
                    if (pair.Value.RemoveMask == 0 && pair.Value.AddMask != 0)
                    {
                        victim = pair.Key;
                        break;
                    }
                }
            }

            if (victim == 0)
            {
                return false;
            }

            var pending = m_pendingProjectiles[victim];
            if (pending.AddMask != 0 && m_projectileKnown.TryGetValue(victim, out var known))
            {
                m_projectileKnown[victim] = known & ~pending.AddMask;
            }

            m_pendingProjectiles.Remove(victim);
            m_counters.ProjectileDropped++;
            return true;
        }

        /// <summary>
        /// Clears slots, windows, roster and both entity indexes. Last published states and pending
        /// queues are cleared separately by the callers.
        /// </summary>
        private void ResetHostInterestState()
        {
            m_userSlots.Reset();
            m_userWindows.Clear();
            m_userRoster.Clear();
            m_userCapture.Clear();
            m_pickableKnown.Clear();
            m_projectileKnown.Clear();
            m_pickableChunks.Clear();
            m_projectileChunks.Clear();
            m_pickableChunkOf.Clear();
            m_projectileChunkOf.Clear();
        }

        /// <summary>
        /// Used while no player peers exist. Besides the queues it forgets last published states,
        /// known masks and chunk indexes, and invalidates every window. Once a peer appears, the
        /// next capture treats every entity as new and each window is recomputed in full.
        /// </summary>
        private void DropPendingStates(string reason)
        {
            var pickableCount = m_pendingPickables.Count;
            var projectileCount = m_pendingProjectiles.Count;

            // Everything below has to be cleared together; a known mask without its published
            // state would block later seeding.
            m_pendingPickables.Clear();
            m_pendingProjectiles.Clear();
            m_pickableKnown.Clear();
            m_projectileKnown.Clear();
            m_pickableChunks.Clear();
            m_projectileChunks.Clear();
            // The capture just recorded this pulse is discarded too, so each empty pulse starts
            // from nothing.
            m_lastPickables.Clear();
            m_lastProjectiles.Clear();
            m_pickableChunkOf.Clear();
            m_projectileChunkOf.Clear();

            // Windows stay allocated with their user keys and only lose validity.
            for (var i = 0; i < m_userWindows.Count; i++)
            {
                m_userWindows[i].Valid = false;
            }

            // Quiet when nothing was pending, which is the usual case after the first empty pulse.
            if (pickableCount == 0 && projectileCount == 0)
            {
                return;
            }

            // Counts pending entities, not messages.
            m_counters.StateDropped += pickableCount + projectileCount;
            LogRateLimited("drop-pending:" + reason, $"没有在线玩家端 → 丢弃 {pickableCount} 条拾取物 / {projectileCount} 条投射物待发变化（{reason}；下次加入用完整快照恢复，状态行计数可审计）");
        }

        /// <summary>
        /// Per-action counters for records that reached at least one user; projectiles are counted
        /// the same way below.
        /// </summary>
        private void CountSentPickables(List<PickableStateData> records)
        {
            for (var i = 0; i < records.Count; i++)
            {
                switch (records[i].Action)
                {
                    case 0:
                        m_counters.PickableAdd++;
                        break;
                    case 1:
                        m_counters.PickableUpdate++;
                        break;
                    case 2:
                        m_counters.PickableRemove++;
                        break;
                }
            }
        }

        private void CountSentProjectiles(List<ProjectileStateData> records)
        {
            for (var i = 0; i < records.Count; i++)
            {
                switch (records[i].Action)
                {
                    case 0:
                        m_counters.ProjectileAdd++;
                        break;
                    case 1:
                        m_counters.ProjectileUpdate++;
                        break;
                    case 2:
                        m_counters.ProjectileRemove++;
                        break;
                }
            }
        }

        /// <summary>
        /// Per-tick client upkeep. In order: engine replica upkeep, a resync on the ready edge,
        /// expiry of pending requests, drop replicas and grace entries, then the staleness check.
        /// </summary>
        private void TickClient(in ModuleTickContext tick)
        {
            // Replica upkeep runs whether or not the replica is ready.
            m_port.TickClient(tick.DeltaTime);

            var now = tick.Now;
            var replicaReady = m_port.IsReplicaReady;
            // The first tick that reports ready asks for a snapshot; going unready clears the
            // flag, so the next ready edge asks again.
            if (replicaReady && !m_clientReady)
            {
                m_clientReady = true;
                RequestResync(now, "replica-ready");
            }
            else if (!replicaReady)
            {
                m_clientReady = false;
            }

            // Each expiry pass reads the tick time passed in, not NowSeconds.
            PumpPendingPickups(now);
            PumpPendingDropReplicas(now);
            PumpPendingRequestTimeouts(now);
            PruneOwnPickupGrace(now);

            // A live replica that has gone silent for a while is reconciled, not assumed fresh.
            if (m_clientReady && now - m_lastEntityMessageMs >= StaleResyncSeconds)
            {
                // Only a client that holds replicas asks. The 5 s cooldown in RequestResync spaces
                // the repeats: with the last message at 100 s, requests go out at 115 s, 120 s and
                // so on until state arrives.
                if (m_clientPickableIds.Count > 0 || m_clientProjectileIds.Count > 0) RequestResync(now, "stale");
            }
        }

        /// <summary>
        /// Drops grace entries whose end time has passed; entries are collected first and removed
        /// afterwards.
        /// </summary>
        private void PruneOwnPickupGrace(double now)
        {
            if (m_ownPickupGrace.Count == 0)
            {
                return;
            }

            m_removalScratch.Clear();
            foreach (var pair in m_ownPickupGrace)
            {
                if (now >= pair.Value)
                {
                    m_removalScratch.Add(pair.Key);
                }
            }

            for (var i = 0; i < m_removalScratch.Count; i++)
            {
                m_ownPickupGrace.Remove(m_removalScratch[i]);
            }
        }

        /// <summary>
        /// Asks the host for a full snapshot of this client's window. The request is client-only,
        /// needs a connection and is limited by the cooldown. The reason string is carried so the
        /// host log shows why it was asked for.
        /// </summary>
        private void RequestResync(double now, string reason)
        {
            // A host or an unconnected client never sends one.
            if (m_hosting || m_transport == null || !m_transport.IsConnected)
            {
                return;
            }

            // Zero means no request yet, so the first one skips the cooldown.
            if (m_lastResyncRequestMs != 0.0 && now - m_lastResyncRequestMs < ResyncCooldownSeconds)
            {
                return;
            }

            // The time is recorded before the send is attempted.
            m_lastResyncRequestMs = now;
            var request = new EntityResyncRequest { Reason = reason ?? string.Empty };
            if (m_transport.TrySend(MessageType.EntityResyncRequest, request.ToByteArray()))
            {
                m_counters.ResyncRequestsSent++;
                Log($"请求主机下发完整实体快照（{reason}）");
            }
            else
            {
                m_counters.PickupRequestFailures++;
                LogRateLimited("resync-send", "实体快照请求发送失败（通道背压/未连接）→ 下一拍重试");
            }
        }

        /// <summary>
        /// Expires pickup requests older than PickupTimeoutSeconds and puts each expired id on a
        /// retry cooldown; the replica is left as it is. The cooldown table is pruned of expired
        /// entries only once it holds more than 256 ids, and cleared outright if more than 512
        /// remain.
        /// </summary>
        private void PumpPendingPickups(double now)
        {
            if (m_pendingPickups.Count == 0)
            {
                return;
            }

            m_removalScratch.Clear();
            foreach (var pair in m_pendingPickups)
            {
                if (now - pair.Value.SentMs > PickupTimeoutSeconds)
                {
                    m_removalScratch.Add(pair.Key);
                }
            }

            for (var i = 0; i < m_removalScratch.Count; i++)
            {
                var id = m_removalScratch[i];
                m_pendingPickups.Remove(id);
                // For example, a timeout at 30.0 s allows a new request for that id from 30.75 s.
                m_pickupCooldown[id] = now + PickupRetryCooldownSeconds;
                m_counters.PickupTimeouts++;
                LogRateLimited("pickup-timeout:" + id, $"拾取请求 id={id} 超过 {PickupTimeoutSeconds}s 没有回执 → 视为超时（稍后重试，不本地删除副本）");
            }

            // Pruning runs only above this size, so small tables keep expired entries until then.
            if (m_pickupCooldown.Count > MaxSnapshotProjectiles)
            {
                m_removalScratch.Clear();
                foreach (var pair in m_pickupCooldown)
                {
                    if (pair.Value <= now)
                    {
                        m_removalScratch.Add(pair.Key);
                    }
                }

                for (var i = 0; i < m_removalScratch.Count; i++)
                {
                    m_pickupCooldown.Remove(m_removalScratch[i]);
                }

                // A last-resort bound when too many cooldowns are still live.
                if (m_pickupCooldown.Count > MaxSnapshotPickables)
                {
                    m_pickupCooldown.Clear();
                }
            }
        }

        /// <summary>
        /// Host handler for pickups the engine performed on behalf of a client. The client receives
        /// a sequence-0 result with the inventory delta, which it applies without matching a
        /// pending request. Persistence and the sound relay run even when that notice fails to
        /// send.
        /// </summary>
        private void OnHostNativePickup(int clientId, PickableAcquireOutcome outcome)
        {
            if (!m_attached || !m_hosting)
            {
                return;
            }

            // Without transport the pickup still stands; only the notice is skipped, and so are
            // persistence and the sound.
            if (m_transport == null)
            {
                m_counters.PickupNoticeFailed++;
                LogRateLimited("pickup-notice-no-transport", $"主机原生拾取通知无法发送（clientId={clientId} 没有传输）→ 拾取已生效；客户端背包会在下次权威关键帧对齐");
                return;
            }

            // Every inventory change on the host advances the shared version.
            m_inventoryVersion++;
            // Sequence 0 and pickable 0 mark this as a notice rather than an answer to a request.
            var nativeNotice = new PickableAcquireResultData(0, 0, true, string.Empty, outcome.RemainingCount, outcome.Removed, outcome.Indices, outcome.Values, outcome.Counts, m_inventoryVersion);
            var payload = EntityCodec.EncodeResult(in nativeNotice).ToByteArray();
            if (m_transport.TrySendTo(clientId, MessageType.PickableAcquireResult, payload))
            {
                m_counters.PickupNoticeSent++;
            }
            else
            {
                m_counters.PickupNoticeFailed++;
                LogRateLimited("pickup-notice-send", $"主机原生拾取通知发送失败（clientId={clientId} 通道背压/未连接）→ 拾取已生效；客户端背包会在下次权威关键帧对齐");
            }

            // Persisted after the notice, whether or not it was sent.
            PersistPickupInventory(clientId);
            // presentOnHost is false: the engine already played this pickup on the host.
            RelayPickupSound(clientId, 0, in outcome, false);
        }

        /// <summary>
        /// Client handler for pickup results. Sequence 0 is the host's notice for a native pickup.
        /// Any other result must match a pending request on both pickable id and sequence, or it is
        /// ignored as late or unknown. A rejection starts a retry cooldown. An accepted full pickup
        /// removes the local replica at once, without waiting for the host's REMOVE.
        /// </summary>
        private void OnPickableAcquireResult(MessageContext context, PickableAcquireResult message)
        {
            if (!m_attached)
            {
                return;
            }

            // A host never sends pickup requests, so it never expects results.
            if (m_hosting)
            {
                m_counters.PickableRejected++;
                LogRateLimited("result-on-host", "主机收到 PickableAcquireResult（主机不该是接收方）→ 丢弃");
                return;
            }

            if (!EntityCodec.TryDecodeResult(message, out var result, out var reason))
            {
                m_counters.PickableRejected++;
                LogRateLimited("result-invalid:" + reason, "PickableAcquireResult 载荷非法（" + reason + "）→ 整条丢弃");
                return;
            }

            // Notices bypass the pending table, because the client never asked.
            if (result.Sequence == 0)
            {
                // Sequence 0 is the host's notice for a native (engine-side) pickup.
                m_counters.PickupNoticeApplied++;
                if (result.HasInventory)
                {
                    ApplyPickupInventory(result);
                }
                else
                {
                    m_counters.PickupNoInventory++;
                }
                return;
            }

            // A result for an id whose newer request is pending does not close that request,
            // because the sequences differ.
            if (!m_pendingPickups.TryGetValue(result.PickableId, out var pending) || pending.Sequence != result.Sequence)
            {
                m_counters.PickupResultUnknown++;
                LogRateLimited("result-unknown:" + result.PickableId, $"收到未知拾取回执（pickable={result.PickableId} seq={result.Sequence}）→ 丢弃（可能已超时；副本仍由主机状态决定）");
                return;
            }

            m_pendingPickups.Remove(result.PickableId);
            // A rejection is final for this request; a retry needs a new sequence after the
            // cooldown.
            if (!result.Accepted)
            {
                m_counters.PickupRejected++;
                m_pickupCooldown[result.PickableId] = NowSeconds() + PickupRetryCooldownSeconds;
                // 'pickup-grace' is the host's reason for refusing a pickup inside the grace
                // window; the client opens its own window to match.
                if (result.Reason == "pickup-grace")
                {
                    m_ownPickupGrace[result.PickableId] = NowSeconds() + DropPickupGraceSeconds;
                    m_counters.PickupGraceBlockedByHost++;
                }

                LogRateLimited("pickup-rejected:" + result.PickableId, $"主机拒绝拾取 id={result.PickableId}： {result.Reason}");
                return;
            }

            m_counters.PickupAccepted++;
            if (result.HasInventory)
            {
                ApplyPickupInventory(result);
            }
            else
            {
                m_counters.PickupNoInventory++;
            }

            // A partial pickup leaves the entity in place; its new count arrives as an UPDATE from
            // the host.
            if (!result.Removed)
            {
                return;
            }

            // A local REMOVE record stamped with this client's id as collector; unused fields are
            // zero.
            var removal = new PickableStateData(result.PickableId, 2, 0, result.RemainingCount, Vector3.Zero, Vector3.Zero, false, Vector3.Zero, Quaternion.Identity, false, Vector3.Zero, m_transport != null ? m_transport.LocalClientId : 0);
            // On failure the id stays in the replica set, and the host's REMOVE cleans it up
            // later.
            if (!m_port.TryApplyPickable(in removal, out var removeReason))
            {
                LogRateLimited("pickup-remove:" + result.PickableId, $"回执成功后移除本地副本失败（{removeReason}）→ 等待主机的 EntityState(REMOVE)");
                return;
            }
            m_clientPickableIds.Remove(result.PickableId);
        }

        /// <summary>
        /// Applies a pickup result's sparse inventory delta to the local player. This needs the
        /// transport's local client id; a negative id means the handshake has not assigned one yet.
        /// </summary>
        private void ApplyPickupInventory(PickableAcquireResultData result)
        {
            if (m_transport == null)
            {
                m_counters.PickupInventoryFailures++;
                return;
            }

            // Read once so the delta and the apply call use the same id.
            var localId = m_transport.LocalClientId;
            if (localId < 0)
            {
                m_counters.PickupInventoryFailures++;
                LogRateLimited("pickup-inventory-local-id", "拾取回执带背包增量，但本端还没有握手编号 → 无法把增量写进本机背包");
                return;
            }

            // The delta is keyed to the local client id.
            var delta = result.ToInventoryDelta(localId, 0);
            if (!m_actionPort.TryApplyInventory(localId, in delta, out var reason))
            {
                m_counters.PickupInventoryFailures++;
                LogRateLimited("pickup-inventory-apply", $"把拾取回执的背包增量写进本机背包失败（{reason}）→ 物品仍由主机权威持有，下一次背包同步会对账");
                return;
            }

            m_counters.PickupInventoryApplied++;
        }

        /// <summary>Joiner-only receivers. The host never accepts entity state from a client.</summary>
        private void OnEntityState(MessageContext context, EntityState message)
        {
            // Client handler for incremental state. It checks role, readiness, decoding and
            // version order, in that order, before applying any record.
            if (!m_attached)
            {
                return;
            }

            // Counted before the role check, so the received figure includes messages that are
            // later rejected.
            m_counters.StateReceived++;

            if (m_hosting)
            {
                m_counters.ClientStateOnHostRejected++;
                m_counters.StateRejected++;
                LogRateLimited("state-on-host", "主机收到客户端发来的 EntityState（客户端无权发布实体）→ 丢弃");
                return;
            }

            // State arriving before the replica is ready is dropped without a log; the ready edge
            // in TickClient then requests a snapshot.
            if (!m_clientReady)
            {
                m_counters.StateDropped++;
                return;
            }

            if (!EntityCodec.TryDecodeState(message, out var state, out var reason))
            {
                m_counters.StateRejected++;
                m_counters.PickableRejected++;
                LogRateLimited("state-invalid:" + reason, $"EntityState 载荷非法（{reason}）→ 整条丢弃（不半条应用）");
                return;
            }

            // Stale and duplicate versions are expected and dropped quietly; any other orderer
            // reason is logged.
            if (!m_orderer.TryAcceptState(state.Version, out var orderReason))
            {
                m_counters.StateDropped++;
                if (orderReason == "stale" || orderReason == "duplicate")
                {
                    return;
                }

                LogRateLimited("state-order:" + orderReason, $"EntityState 被排序器拒绝：{orderReason}");
                return;
            }

            // A message that passes ordering is applied record by record; a failing record does
            // not stop the rest.
            ApplyStateRecords(state);
        }

        /// <summary>
        /// Client handler for full snapshots. A snapshot that passes ordering and is not older than
        /// applied state is applied record by record. When it is complete, any replica it does not
        /// name is removed. A failed removal leaves the id in the replica set for a later snapshot.
        /// </summary>
        private void OnEntitySnapshot(MessageContext context, EntitySnapshot message)
        {
            if (!m_attached)
            {
                return;
            }

            // Counted on arrival, including snapshots rejected below.
            m_counters.SnapshotsReceived++;

            if (m_hosting)
            {
                m_counters.ClientStateOnHostRejected++;
                m_counters.StateRejected++;
                LogRateLimited("snapshot-on-host", "主机收到客户端发来的 EntitySnapshot（客户端无权发布实体）→ 丢弃");
                return;
            }

            // Dropped while not ready; the ready edge requests another one.
            if (!m_clientReady)
            {
                m_counters.SnapshotDropped++;
                LogRateLimited("snapshot-not-ready", "收到实体快照时本端世界还没就绪 → 丢弃；世界就绪后会主动请求一次 resync");
                return;
            }

            if (!EntityCodec.TryDecodeSnapshot(message, out var snapshot, out var reason))
            {
                m_counters.StateRejected++;
                LogRateLimited("snapshot-invalid:" + reason, $"EntitySnapshot 载荷非法（{reason}）→ 整条丢弃");
                return;
            }

            // Snapshot ids are ordered separately from state versions; a repeated snapshot is
            // dropped quietly.
            if (!m_orderer.TryAcceptSnapshot(snapshot.SnapshotId, out var orderReason))
            {
                m_counters.StateDropped++;
                if (orderReason == "snapshot-duplicate")
                {
                    return;
                }

                LogRateLimited("snapshot-order:" + orderReason, $"EntitySnapshot 被排序器拒绝：{orderReason}");
                return;
            }

            // A zero version on either side skips the check. For example, with last applied state
            // 120, a snapshot stamped 118 is refused whole, while 120 or more applies.
            if (snapshot.StateVersion != 0 && m_orderer.LastStateVersion != 0 && snapshot.StateVersion < m_orderer.LastStateVersion)
            {
                // A snapshot older than the applied incremental state is rejected whole.
                m_counters.SnapshotStale++;
                LogRateLimited("snapshot-stale:" + snapshot.SnapshotId, $"实体快照 #{snapshot.SnapshotId} 的 state_version={snapshot.StateVersion} 旧于已应用的增量状态 {m_orderer.LastStateVersion} → 整条拒绝（不删除 / 不回退副本）");
                return;
            }

            // Ids named by this snapshot; only used for the complete-snapshot prune.
            var seenPickables = new HashSet<int>();
            var seenProjectiles = new HashSet<int>();
            for (var i = 0; i < snapshot.Pickables.Count; i++)
            {
                var record = snapshot.Pickables[i];
                seenPickables.Add(record.Id);
                ApplyPickableRecord(record);
            }

            for (var i = 0; i < snapshot.Projectiles.Count; i++)
            {
                var record = snapshot.Projectiles[i];
                seenProjectiles.Add(record.Id);
                ApplyProjectileRecord(record);
            }

            m_counters.SnapshotRecords += snapshot.Pickables.Count + snapshot.Projectiles.Count;

            if (snapshot.Complete)
            {
                // A complete snapshot is the whole truth for this window: replicas it does not
                // mention are stale.
                m_removalScratch.Clear();
                foreach (var id in m_clientPickableIds)
                {
                    if (!seenPickables.Contains(id))
                    {
                        m_removalScratch.Add(id);
                    }
                }

                for (var i = 0; i < m_removalScratch.Count; i++)
                {
                    var id = m_removalScratch[i];
                    // Removal record with zeroed fields and collector -1, so it is not attributed
                    // to a collector.
                    var removal = new PickableStateData(id, 2, 0, 0, Vector3.Zero, Vector3.Zero, false, Vector3.Zero, Quaternion.Identity, false, Vector3.Zero, -1);
                    // Only removals that the port applies are taken out of the set.
                    if (m_port.TryApplyPickable(in removal, out _))
                    {
                        m_clientPickableIds.Remove(id);
                        m_counters.SnapshotStaleRemoved++;
                    }
                }

                m_removalScratch.Clear();
                foreach (var id in m_clientProjectileIds)
                {
                    if (!seenProjectiles.Contains(id))
                    {
                        m_removalScratch.Add(id);
                    }
                }

                for (var i = 0; i < m_removalScratch.Count; i++)
                {
                    var id = m_removalScratch[i];
                    var removal = new ProjectileStateData(id, 2, 0, Vector3.Zero, Vector3.Zero, Vector3.Zero, Vector3.Zero, -1, false, false, Vector3.Zero);
                    if (m_port.TryApplyProjectile(in removal, out _))
                    {
                        m_clientProjectileIds.Remove(id);
                        m_counters.SnapshotStaleRemoved++;
                    }
                }
            }

            // A snapshot resets the staleness timer just as incremental state does.
            m_lastEntityMessageMs = NowSeconds();
        }

        /// <summary>
        /// Applies every record of an accepted message, pickables first, then refreshes the
        /// staleness timer even if some records failed.
        /// </summary>
        private void ApplyStateRecords(EntityStateData state)
        {
            for (var i = 0; i < state.Pickables.Count; i++)
            {
                ApplyPickableRecord(state.Pickables[i]);
            }

            for (var i = 0; i < state.Projectiles.Count; i++)
            {
                ApplyProjectileRecord(state.Projectiles[i]);
            }

            // Any accepted message counts as fresh contact with the host.
            m_lastEntityMessageMs = NowSeconds();
        }

        /// <summary>
        /// Keeps m_clientPickableIds in step with what the port accepted. A REMOVE also ends any
        /// drop confirmation wait and grace. Other actions mark the id as held, confirm a drop
        /// replica built from a result, and open the grace window when the port claims an ADD as
        /// this client's own drop.
        /// </summary>
        private void ApplyPickableRecord(PickableStateData record)
        {
            m_counters.PickableReceived++;
            if (!m_port.TryApplyPickable(in record, out var reason))
            {
                m_counters.PickableRejected++;
                LogRateLimited("apply-pickable:" + record.Id + ":" + reason, $"应用拾取物副本 {record.Describe()} 失败：{reason}");
                return;
            }

            m_counters.PickableApplied++;
            // Action 2 is REMOVE.
            if (record.Action == 2)
            {
                m_clientPickableIds.Remove(record.Id);
                m_pendingDropReplicas.Remove(record.Id);
                m_ownPickupGrace.Remove(record.Id);
            }
            else
            {
                m_clientPickableIds.Add(record.Id);
                // The host's record for a drop replica built from a result counts as its
                // confirmation.
                if (m_pendingDropReplicas.Remove(record.Id))
                {
                    m_counters.DropReplicaConfirmed++;
                }

                // Only an ADD can open the grace window, and only when the port recognises the
                // record as this client's drop.
                if (record.Action == 0 && m_port.TryClaimOwnDropGrace(in record))
                {
                    m_ownPickupGrace[record.Id] = NowSeconds() + DropPickupGraceSeconds;
                    m_counters.OwnDropGraceRegistered++;
                }
            }
        }

        /// <summary>
        /// Projectile counterpart of ApplyPickableRecord, tracking only the held-id set.
        /// </summary>
        private void ApplyProjectileRecord(ProjectileStateData record)
        {
            m_counters.ProjectileReceived++;
            if (!m_port.TryApplyProjectile(in record, out var reason))
            {
                m_counters.ProjectileRejected++;
                LogRateLimited("apply-projectile:" + record.Id + ":" + reason, $"应用投射物副本 {record.Describe()} 失败：{reason}");
                return;
            }

            m_counters.ProjectileApplied++;
            if (record.Action == 2)
            {
                m_clientProjectileIds.Remove(record.Id);
            }
            else
            {
                m_clientProjectileIds.Add(record.Id);
            }
        }

        /// <summary>Host-only receiver. The client sends requests; it never accepts requests.</summary>
        private void OnPickableAcquireRequest(MessageContext context, PickableAcquireRequest message)
        {
            // Host handler for pickup requests. It validates the sender and payload, filters
            // duplicates by sequence, lets the engine decide, records the result and replies. On
            // success it also persists the inventory, updates tracking and relays the sound.
            if (!m_attached)
            {
                return;
            }

            // A client has no authority to decide pickups.
            if (!m_hosting)
            {
                m_counters.PickableRejected++;
                LogRateLimited("request-on-client", "客户端收到 PickableAcquireRequest（客户端不该是接收方）→ 丢弃");
                return;
            }

            // The sender comes from the transport context, not from the payload.
            var clientId = context.ClientId;
            // Only player clients may request. clientId 0 or less gets no reply; others get an
            // explicit rejection so their pending entry ends before the timeout.
            if (clientId <= 0 || m_broadcast == null || !m_broadcast.IsPlayerClient(clientId))
            {
                m_counters.PickableRejected++;
                LogRateLimited("request-peer:" + clientId, $"拾取请求来源不是玩家端（clientId={clientId}）→ 拒绝");
                if (clientId > 0)
                {
                    SendPickupRejection(clientId, message, "not-player-peer");
                }
                return;
            }

            // The decode validates the payload before anything touches the engine.
            if (!EntityCodec.TryDecodeRequest(message, out var request, out var reason))
            {
                m_counters.PickableRejected++;
                LogRateLimited("request-invalid:" + reason, $"PickableAcquireRequest 载荷非法（{reason}）→ 整条丢弃");
                // A reply is only useful with a sequence and pickable id the client can match.
                if (message != null && message.Sequence > 0 && message.PickableId > 0)
                {
                    SendPickupRejection(clientId, message, "invalid-payload-" + reason);
                }
                return;
            }

            // Counted after validation, so it counts well-formed requests only.
            m_counters.PickupRequestsReceived++;

            // Per-client history holds one sequence and its result. Older sequences are dropped
            // silently; the same sequence gets the cached result again, so a retried request
            // cannot pick up twice. For example, with last 7: request 6 is ignored, request 7 for
            // the same pickable resends, and request 8 is executed.
            if (m_pickupHistory.TryGetValue(clientId, out var history))
            {
                if (request.Sequence < history.LastSequence)
                {
                    m_counters.PickupDuplicate++;
                    return;
                }

                if (request.Sequence == history.LastSequence)
                {
                    // A duplicate must not change the result; resend the cached one.
                    m_counters.PickupDuplicate++;
                    // The cached result is resent only if it is for the same pickable.
                    if (history.HasResult && history.LastResult.PickableId == request.PickableId)
                    {
                        SendPickupResult(clientId, in history.LastResult);
                    }
                    return;
                }
            }

            PickableAcquireResultData result;
            // The engine alone decides; on success the outcome carries the remaining count,
            // whether the entity was removed, and the sparse inventory.
            if (m_port.TryAcquire(clientId, in request, out var outcome, out var rejection))
            {
                // The version is bumped before the result is built, so the result carries the new
                // number.
                m_inventoryVersion++;
                result = new PickableAcquireResultData(request.Sequence, request.PickableId, true, string.Empty, outcome.RemainingCount, outcome.Removed, outcome.Indices, outcome.Values, outcome.Counts, m_inventoryVersion);
                m_counters.PickupAccepted++;
                PersistPickupInventory(clientId);
                // Tracking is updated now so the change goes out with this pulse's deltas, before
                // the next capture notices it.
                EnqueueAcquireRemoval(request.PickableId, clientId, in outcome);
                RelayPickupSound(clientId, request.PickableId, in outcome, true);
            }
            else
            {
                m_counters.PickupRejected++;
                // Rejections carry no inventory and version 0.
                result = new PickableAcquireResultData(request.Sequence, request.PickableId, false, rejection ?? "rejected", 0, false, Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(), 0);
                LogRateLimited("pickup-reject:" + clientId + ":" + InteractionReachGate.ReasonCode(rejection), $"拒绝 clientId={clientId} 的拾取请求 {request.Describe()}：{rejection}");
            }

            // PickupHistory is a class, so the existing entry is updated in place.
            if (m_pickupHistory.TryGetValue(clientId, out var remembered))
            {
                remembered.LastSequence = request.Sequence;
                remembered.LastResult = result;
                remembered.HasResult = true;
            }
            else
            {
                m_pickupHistory[clientId] = new PickupHistory { LastSequence = request.Sequence, LastResult = result, HasResult = true };
            }

            // The reply goes out after the history is stored, so a retry arriving later finds it.
            SendPickupResult(clientId, in result);
        }

        /// <summary>
        /// Persists the avatar inventory after a pickup and only counts the outcome; failures are
        /// logged inside TryPersistAvatarInventory.
        /// </summary>
        private void PersistPickupInventory(int clientId)
        {
            if (TryPersistAvatarInventory(clientId, "拾取", out _))
            {
                m_counters.PickupPersisted++;
                return;
            }

            m_counters.PickupPersistFailures++;
        }

        /// <summary>
        /// Reads the avatar inventory back through the action port and stores it with the current
        /// m_inventoryVersion. The reason prefix, capture: or store:, tells which step failed.
        /// Pickup, drop and fire all persist through here after the engine acted.
        /// </summary>
        private bool TryPersistAvatarInventory(int clientId, string context, out string reason)
        {
            reason = null;
            if (!m_actionPort.TryCaptureInventory(clientId, out var values, out var counts, out var activeSlot, out var failure))
            {
                reason = "capture:" + failure;
                LogRateLimited("avatar-persist-capture:" + clientId + ":" + context, $"{context}落地后读不回 clientId={clientId} 的化身背包（{failure}）→ 本次不落盘（下一次背包上报仍会落盘）");
                return false;
            }

            // The version stored is the one just issued for this change.
            if (!m_inventoryStore.StoreInventory(clientId, values, counts, activeSlot, m_inventoryVersion, out var storeReason))
            {
                reason = "store:" + storeReason;
                LogRateLimited("avatar-persist-store:" + clientId + ":" + context, $"{context}落地后写角色记录失败（clientId={clientId}）：{storeReason} → 本次不落盘（下一次背包上报仍会落盘）");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rejects a request that never reached the engine. Only positive sequences are answered,
        /// since the client cannot match anything else.
        /// </summary>
        private void SendPickupRejection(int clientId, PickableAcquireRequest message, string reason)
        {
            if (message == null || message.Sequence <= 0)
            {
                return;
            }

            var result = new PickableAcquireResultData(message.Sequence, message.PickableId, false, reason, 0, false, Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(), 0);
            SendPickupResult(clientId, in result);
        }

        /// <summary>
        /// Failure is only counted. The client times out, and a retry with the same sequence is
        /// answered from the cached history.
        /// </summary>
        private void SendPickupResult(int clientId, in PickableAcquireResultData result)
        {
            var payload = EntityCodec.EncodeResult(in result).ToByteArray();
            if (!m_transport.TrySendTo(clientId, MessageType.PickableAcquireResult, payload))
            {
                m_counters.StateSendFailures++;
                LogRateLimited("pickup-result-send:" + clientId, $"拾取回执发送失败（clientId={clientId} seq={result.Sequence}）→ 客户端会超时重试（重复序号会重发缓存回执）");
            }
        }

        /// <summary>
        /// Updates host tracking at once for an accepted pickup. A partial pickup rewrites the
        /// tracked count and sends UPDATE to users that know the entity. A full pickup stops
        /// tracking and sends REMOVE stamped with the collector's client id. An untracked id gets a
        /// minimal REMOVE built from the outcome for any users still marked known.
        /// </summary>
        private void EnqueueAcquireRemoval(int pickableId, int collectorClientId, in PickableAcquireOutcome outcome)
        {
            // Partial pickup: the entity stays and only its count changes.
            if (!outcome.Removed)
            {
                if (m_lastPickables.TryGetValue(pickableId, out var previous))
                {
                    // Stored with action 1 and collector -1; later captures diff against this
                    // state.
                    var withValues = previous.WithCount(outcome.RemainingCount).WithAction(1).WithCollector(-1);
                    m_lastPickables[pickableId] = withValues;
                    m_pickableKnown.TryGetValue(pickableId, out var mask);
                    if (mask != 0)
                    {
                        EnqueuePickable(withValues, 1, mask);
                    }
                }
                return;
            }

            // Full pickup: the entity leaves the tracked table now, so the next capture does not
            // remove it a second time.
            if (m_lastPickables.TryGetValue(pickableId, out var previousState))
            {
                m_lastPickables.Remove(pickableId);
                m_pickableKnown.TryGetValue(pickableId, out var knownMask);
                m_pickableKnown.Remove(pickableId);
                RemovePickableChunkIndex(pickableId);
                if (knownMask != 0)
                {
                    var removal = previousState.WithAction(2);
                    // The collector id lets each client attribute the removal to the player who
                    // collected it.
                    EnqueuePickable(removal.WithCollector(collectorClientId), 2, knownMask);
                }
                return;
            }

            // Fallback REMOVE with zeroed fields, built only from the outcome.
            var fallback = new PickableStateData(pickableId, 2, 0, outcome.RemainingCount, Vector3.Zero, Vector3.Zero, false, Vector3.Zero, Quaternion.Identity, false, Vector3.Zero, collectorClientId);
            m_pickableKnown.TryGetValue(pickableId, out var fallbackMask);
            if (fallbackMask != 0)
            {
                EnqueuePickable(fallback, 2, fallbackMask);
            }
        }

        /// <summary>
        /// Client entry for drop intents, called through IEntityRequestSink. It sends a sequenced
        /// request and records it, but changes nothing locally; only the host's result edits the
        /// inventory. It returns false with a reason for an unknown source, a host or detached
        /// module, a link or replica not ready, a full table of 16 requests, or a failed send.
        /// Source 1 also feeds the UI counters.
        /// </summary>
        public bool TrySubmitDrop(in PickableDropIntent intent, out string reason)
        {
            reason = null;
            // Source 1 is the one the code counts as a UI drop.
            var uiSource = intent.Source == 1;

            if (!DropSources.IsKnown(intent.Source))
            {
                reason = "invalid-source";
                if (uiSource)
                {
                    m_counters.UiDropSuppressed++;
                }
                LogRateLimited("drop-source:" + intent.Source, "丢弃意图来源非法（source=" + intent.Source + "）→ 不发送请求、本地不扣物品");
                return false;
            }

            if (uiSource)
            {
                m_counters.UiDropIntercepted++;
            }

            // A host executes drops directly, so only clients submit here.
            if (!m_attached || m_hosting)
            {
                reason = "not-client";
                m_counters.DropSuppressed++;
                if (uiSource)
                {
                    m_counters.UiDropSuppressed++;
                }
                return false;
            }

            // Suppressed until the replica is ready, so drops cannot race the first snapshot.
            if (m_transport == null || !m_transport.IsConnected || !m_clientReady)
            {
                m_counters.DropSuppressed++;
                if (uiSource)
                {
                    m_counters.UiDropSuppressed++;
                }
                var why = m_transport == null ? "no-transport" : (!m_transport.IsConnected ? "disconnected" : "replica-not-ready");
                reason = "not-ready";
                LogRateLimited("drop-not-ready", $"客户端丢弃被抑制：本端副本/世界尚未就绪（{why}）→ 不发送请求、本地不扣物品（{(uiSource ? "物品仍在背包里，UI 拖出已撤销" : "物品仍在背包里")}）");
                return false;
            }

            // Caps drop requests awaiting a result at once.
            if (m_pendingDrops.Count >= MaxPendingDropRequests)
            {
                m_counters.DropSuppressed++;
                if (uiSource)
                {
                    m_counters.UiDropSuppressed++;
                }
                reason = "request-table-full";
                LogRateLimited("drop-table-full", "同时待回执的丢弃请求已达 " + MaxPendingDropRequests + " → 本次不发送（本地不扣物品；等前面的回执/超时后再试）");
                return false;
            }

            // Sequences start at 1 after connect; the second increment skips 0 and negative
            // values.
            var sequence = ++m_nextDropSequence;
            if (sequence <= 0)
            {
                sequence = ++m_nextDropSequence;
            }

            // The local reach goes with the claim alongside slot, item, count, position, direction
            // and source.
            var claim = new PickableDropRequestData(sequence, intent.ActiveSlot, intent.ItemValue, intent.Count,
                intent.Position, intent.Direction, intent.Source, true, m_port.LocalReach);
            // A failed send records nothing, so no timeout or result is ever expected for it.
            if (!m_transport.TrySend(MessageType.PickableDropRequest, EntityRequestCodec.EncodeDropBytes(in claim)))
            {
                m_counters.DropRequestFailures++;
                if (uiSource)
                {
                    m_counters.UiDropSuppressed++;
                    reason = "send-failed";
                    LogRateLimited("ui-drop-send", "UI 拖出丢弃请求发送失败（通道背压/未连接）：" + claim.Describe() + " → 已撤销本地拖出（物品仍在背包里）");
                    return false;
                }
                reason = "send-failed";
                LogRateLimited("drop-send", "丢弃请求发送失败（通道背压/未连接）：" + claim.Describe() + " → 本地不扣物品（物品仍在背包里）");
                return false;
            }

            // The send time drives DropTimeoutSeconds in PumpPendingRequestTimeouts.
            m_pendingDrops[sequence] = new PendingDropRequest(in claim, NowSeconds());
            m_counters.DropRequestsSent++;
            if (uiSource)
            {
                m_counters.UiDropRequestSent++;
            }
            return true;
        }

        /// <summary>
        /// Client entry for fire intents. The rules match TrySubmitDrop: client-only, only when
        /// ready, at most 16 pending, and nothing is spawned or consumed locally before the result.
        /// </summary>
        public bool TrySubmitProjectileFire(in ProjectileFireIntent intent, out string reason)
        {
            reason = null;
            if (!m_attached || m_hosting)
            {
                reason = "not-client";
                m_counters.FireSuppressed++;
                return false;
            }

            if (m_transport == null || !m_transport.IsConnected || !m_clientReady)
            {
                m_counters.FireSuppressed++;
                var why = m_transport == null ? "no-transport" : (!m_transport.IsConnected ? "disconnected" : "replica-not-ready");
                reason = "not-ready";
                LogRateLimited("fire-not-ready", $"客户端开火被抑制：本端副本/世界尚未就绪（{why}）→ 不发送请求、本地不生成投射物、不扣道具");
                return false;
            }

            if (m_pendingFires.Count >= MaxPendingFireRequests)
            {
                m_counters.FireSuppressed++;
                reason = "request-table-full";
                LogRateLimited("fire-table-full", "同时待回执的开火请求已达 " + MaxPendingFireRequests + " → 本次不发送（本地不生成投射物、不扣道具）");
                return false;
            }

            // Same sequence rule as drops, with its own counter.
            var sequence = ++m_nextFireSequence;
            if (sequence <= 0)
            {
                sequence = ++m_nextFireSequence;
            }

            // The local reach goes with the request as it does for drops.
            var request = new ProjectileFireRequestData(sequence, intent.Kind, intent.ItemValue, intent.ActiveSlot,
                intent.Origin, intent.Direction, intent.Charge, true, m_port.LocalReach);
            if (!m_transport.TrySend(MessageType.ProjectileFireRequest, EntityRequestCodec.EncodeFireBytes(in request)))
            {
                m_counters.FireRequestFailures++;
                reason = "send-failed";
                LogRateLimited("fire-send", "开火请求发送失败（通道背压/未连接）：" + request.Describe() + " → 本地不生成投射物、不扣道具");
                return false;
            }

            // Recorded only after a successful send.
            m_pendingFires[sequence] = new PendingFireRequest(in request, NowSeconds());
            m_counters.FireRequestsSent++;
            return true;
        }

        /// <summary>
        /// Expires drop and fire requests whose results have not arrived in time. For example, a
        /// request sent at 20.0 s expires on the first tick after 25.0 s. Nothing is rolled back,
        /// since nothing was applied locally.
        /// </summary>
        private void PumpPendingRequestTimeouts(double now)
        {
            if (m_pendingDrops.Count > 0)
            {
                // Sequences are long, so the 64-bit scratch list is used.
                m_removalScratch64.Clear();
                foreach (var pair in m_pendingDrops)
                {
                    if (now - pair.Value.SentMs > DropTimeoutSeconds)
                    {
                        m_removalScratch64.Add(pair.Key);
                    }
                }
                for (var i = 0; i < m_removalScratch64.Count; i++)
                {
                    var sequence = m_removalScratch64[i];
                    // The source is read before removal so a UI drop timeout can be counted
                    // separately.
                    var isUiDrop = m_pendingDrops.TryGetValue(sequence, out var timedOut) && timedOut.Request.Source == 1;
                    m_pendingDrops.Remove(sequence);
                    m_counters.DropTimeouts++;
                    if (isUiDrop)
                    {
                        m_counters.UiDropTimeouts++;
                    }
                    LogRateLimited("drop-timeout:" + sequence, $"丢弃请求 seq={sequence} 超过 {DropTimeoutSeconds}s 没有回执 → 视为超时（客户端本地从未扣除，物品不丢；若主机其实执行了，以随后到达的权威背包同步为准）{(isUiDrop ? "（UI 拖出：本地从未撤销背包，物品仍在）" : string.Empty)}");
                }
            }

            // Fire requests expire with the same pattern and their own timeout.
            if (m_pendingFires.Count > 0)
            {
                m_removalScratch64.Clear();
                foreach (var pair in m_pendingFires)
                {
                    if (now - pair.Value.SentMs > FireTimeoutSeconds)
                    {
                        m_removalScratch64.Add(pair.Key);
                    }
                }
                for (var i = 0; i < m_removalScratch64.Count; i++)
                {
                    var sequence = m_removalScratch64[i];
                    m_pendingFires.Remove(sequence);
                    m_counters.FireTimeouts++;
                    LogRateLimited("fire-timeout:" + sequence, $"开火请求 seq={sequence} 超过 {FireTimeoutSeconds}s 没有回执 → 视为超时（客户端本地没有生成投射物、没有扣道具）");
                }
            }
        }

        /// <summary>
        /// Client handler for drop results, which must match a pending sequence. An accepted drop
        /// opens a grace window for the new pickable, builds its replica from the result and
        /// applies the inventory delta. A rejected drop changes nothing locally, because nothing
        /// was deducted.
        /// </summary>
        private void OnPickableDropResult(MessageContext context, PickableDropResult message)
        {
            if (!m_attached)
            {
                return;
            }

            if (m_hosting)
            {
                m_counters.DropRejected++;
                LogRateLimited("drop-result-on-host", $"主机收到 PickableDropResult（方向错误，clientId={context.ClientId}）→ 丢弃");
                return;
            }

            if (!EntityRequestCodec.TryDecodeDropResult(message, out var result, out var reason))
            {
                m_counters.DropRejected++;
                LogRateLimited("drop-result-invalid:" + reason, $"PickableDropResult 载荷非法（{reason}）→ 整条丢弃（不半条应用）");
                return;
            }

            // An unknown sequence is a late result after a timeout, or a stray one; it is never
            // applied.
            if (!m_pendingDrops.TryGetValue(result.Sequence, out var pending))
            {
                m_counters.DropResultsUnknown++;
                LogRateLimited("drop-result-unknown:" + result.Sequence, $"收到未知丢弃回执（seq={result.Sequence}，accepted={result.Accepted}）→ 不应用（可能已超时；物品状态仍以主机权威背包为准）");
                return;
            }

            // The pending entry is removed before any outcome handling, so a second copy of the
            // result is ignored.
            m_pendingDrops.Remove(result.Sequence);
            var isUiDrop = pending.Request.Source == 1;
            // Rejections of UI drops are counted and logged under their own keys.
            if (!result.Accepted)
            {
                m_counters.DropRejected++;
                m_counters.DropRejectReasons.Add(result.Reason);
                if (isUiDrop)
                {
                    m_counters.UiDropRejected++;
                    m_counters.UiDropRejectReasons.Add(result.Reason);
                    LogRateLimited("ui-drop-rejected:" + result.Reason, "主机拒绝 UI 拖出丢弃请求 seq=" + result.Sequence + "（" + pending.Request.Describe() + "）：" + result.Reason + " → 本地拖出从未撤销背包（物品仍在背包里，不会消失）");
                    return;
                }
                LogRateLimited("drop-rejected:" + result.Reason, "主机拒绝丢弃请求 seq=" + result.Sequence + "（" + pending.Request.Describe() + "）：" + result.Reason + " → 本地没有扣物品（物品仍在背包里）");
                return;
            }

            m_counters.DropAccepted++;
            if (isUiDrop)
            {
                m_counters.UiDropAccepted++;
            }

            // The grace window opens before the replica appears, so this client's own drop is
            // covered from its first frame.
            if (result.PickableId > 0)
            {
                m_ownPickupGrace[result.PickableId] = NowSeconds() + DropPickupGraceSeconds;
                m_counters.OwnDropGraceRegistered++;
            }

            // Materialise the pickup replica from the host-acknowledged spawn record.
            MaterialiseDropReplica(in result);

            // Without a delta the inventory waits for the next authoritative sync.
            if (!result.HasInventory)
            {
                m_counters.DropInventoryFailures++;
                LogRateLimited("drop-no-delta", "丢弃 seq=" + result.Sequence + " 被主机接受，但回执没有稀疏背包增量 → 本机背包无法按回执对账（等下一次权威背包同步；物品已由主机移出）");
                return;
            }

            // A missing transport gives local id -1, which TryApplyRequestInventoryDelta then
            // rejects.
            var delta = result.ToInventoryDelta(m_transport != null ? m_transport.LocalClientId : -1, 0);
            if (TryApplyRequestInventoryDelta(delta, "丢弃", out var reason2))
            {
                m_counters.DropInventoryApplied++;
                Log("主机接受了丢弃请求 seq=" + result.Sequence + " → 权威掉落 " + result.ItemValue + " x" + result.Count + "，背包增量 " + result.Indices.Length + " 槽已应用（本地之前未扣除）");
            }
            else
            {
                m_counters.DropInventoryFailures++;
                m_counters.InventoryDeltaFailures++;
                LogRateLimited("drop-inventory-apply:" + reason2, $"把丢弃回执的背包增量写进本机背包失败（{reason2}）→ 物品仍由主机权威持有，下一次背包同步会对账");
            }
        }

        /// <summary>
        /// Builds an ADD record from the drop result and applies it at once, so the dropped item
        /// appears without waiting for the host's state. The id then waits
        /// DropReplicaConfirmSeconds for the host's own record, which ApplyPickableRecord counts as
        /// confirmation. A pickable id of 0 or less means none came back; the client waits for the
        /// host's ADD instead.
        /// </summary>
        private void MaterialiseDropReplica(in PickableDropResultData result)
        {
            // Without an id nothing can be built.
            if (result.PickableId <= 0)
            {
                LogRateLimited("drop-no-pickable-id:" + result.Sequence, $"丢弃回执没有 pickable_id（旧主机）→ 只能等 EntityState(ADD) 物化副本（seq={result.Sequence} value={result.ItemValue}）");
                return;
            }

            // Seed record: action 0, the result's item, count, position and velocity, no
            // collector.
            var seed = new PickableStateData(result.PickableId, 0, result.ItemValue, result.Count,
                result.Position, result.Velocity, false, Vector3.Zero, Quaternion.Identity, false, Vector3.Zero, -1);
            bool applied;
            string why;
            try
            {
                applied = m_port.TryApplyPickable(in seed, out why);
            }
            catch (Exception ex)
            {
                applied = false;
                why = "exception-" + ex.GetType().Name + ": " + ex.Message;
            }

            if (applied)
            {
                m_counters.DropReplicaMaterialised++;
                // Deadline for the host's record; for example, materialised at 50.0 s, it must
                // arrive by 53.0 s.
                m_pendingDropReplicas[result.PickableId] = NowSeconds() + DropReplicaConfirmSeconds;
                LogRateLimited("drop-replica-materialised:" + result.PickableId, "丢弃副本已按主机回执物化 id=" + result.PickableId + " value=" + result.ItemValue + " count=" + result.Count + " pos=(" + result.Position.X.ToString("F2") + "," + result.Position.Y.ToString("F2") + "," + result.Position.Z.ToString("F2") + ")");
            }
            else
            {
                m_counters.DropReplicaFailures++;
                LogRateLimited("drop-replica-materialise:" + result.PickableId, $"按主机回执物化丢弃副本失败 id={result.PickableId}（{why}）→ 仍等待 EntityState(ADD)（主机是权威创建方）");
            }
        }

        /// <summary>
        /// Gives up on drop replicas the host has not confirmed in time. They are counted and
        /// forgotten, and the replica itself stays in place.
        /// </summary>
        private void PumpPendingDropReplicas(double now)
        {
            if (m_pendingDropReplicas.Count == 0)
            {
                return;
            }

            m_removalScratch.Clear();
            foreach (var pair in m_pendingDropReplicas)
            {
                if (now >= pair.Value)
                {
                    m_removalScratch.Add(pair.Key);
                }
            }

            // Expired ids are removed after the scan so the dictionary is not changed while
            // enumerated.
            for (var i = 0; i < m_removalScratch.Count; i++)
            {
                var id = m_removalScratch[i];
                m_pendingDropReplicas.Remove(id);
                m_counters.DropReplicaTimeouts++;
                LogRateLimited("drop-replica-unconfirmed:" + id, $"丢弃副本 id={id} 已按回执物化，但 3s 内没有收到 EntityState 确认（副本保留；若状态流持续缺失请检查 EntityState 广播）");
            }
        }

        /// <summary>
        /// Client handler for relayed weapon shots. This client's own shots are skipped by client
        /// id. Others need an event id above the last accepted one, which restarts at 0 on each
        /// connect. For example, with last 41, ids 41 and 40 are dropped while 43 is accepted even
        /// if 42 never came.
        /// </summary>
        private void OnWeaponFireEvent(MessageContext context, WeaponFireEvent message)
        {
            if (!m_attached)
            {
                return;
            }

            // A host plays shots itself in RelayWeaponFire and never expects this message.
            if (m_hosting)
            {
                m_counters.FireSoundFailures++;
                LogRateLimited("weapon-fire-on-host", "主机收到 WeaponFireEvent（主机不该是接收方）→ 丢弃");
                return;
            }

            if (!WeaponFireCodec.TryDecode(message, out var fire, out var reason))
            {
                m_counters.FireSoundFailures++;
                LogRateLimited("weapon-fire-invalid:" + reason, $"WeaponFireEvent 载荷非法（{reason}）→ 整条丢弃");
                return;
            }

            // Counted after decoding, so malformed events are not included.
            m_counters.FireSoundReceived++;

            // Our own shot was already presented locally.
            var localClientId = m_transport != null ? m_transport.LocalClientId : -1;
            if (fire.ClientId == localClientId)
            {
                m_counters.FireSoundOwnEchoSkipped++;
                return;
            }

            // A stale or replayed relay must not retrigger the sound.
            if (fire.EventId <= m_lastFireSoundEventId)
            {
                m_counters.FireSoundFailures++;
                return;
            }

            // Accepted before playing, so a failed playback still blocks a replay of the same id.
            m_lastFireSoundEventId = fire.EventId;

            string presentReason;
            bool presented;
            // Engine exceptions become a failure reason instead of escaping the handler.
            try
            {
                presented = m_port.TryPresentWeaponFire(in fire, out presentReason);
            }
            catch (Exception ex)
            {
                presented = false;
                presentReason = "exception-" + ex.GetType().Name + ": " + ex.Message;
            }

            if (presented)
            {
                m_counters.FireSoundPresented++;
            }
            else
            {
                m_counters.FireSoundFailures++;
                LogRateLimited("weapon-fire-present:" + presentReason, $"播放武器开火声音失败 {fire.Describe()}：{presentReason}");
            }
        }

        /// <summary>(joiner) The authoritative decision and its inventory delta.</summary>
        private void OnProjectileFireResult(MessageContext context, ProjectileFireResult message)
        {
            // Client handler for fire results: match the pending sequence, then apply the sparse
            // inventory delta on acceptance. A rejection needs no rollback, because nothing was
            // spawned or consumed locally.
            if (!m_attached)
            {
                return;
            }

            if (m_hosting)
            {
                m_counters.FireRejected++;
                LogRateLimited("fire-result-on-host", $"主机收到 ProjectileFireResult（方向错误，clientId={context.ClientId}）→ 丢弃");
                return;
            }

            if (!EntityRequestCodec.TryDecodeFireResult(message, out var result, out var reason))
            {
                m_counters.FireRejected++;
                LogRateLimited("fire-result-invalid:" + reason, $"ProjectileFireResult 载荷非法（{reason}）→ 整条丢弃（不半条应用）");
                return;
            }

            // As with drops, a result for an unknown sequence is never applied.
            if (!m_pendingFires.TryGetValue(result.Sequence, out var pending))
            {
                m_counters.FireResultsUnknown++;
                LogRateLimited("fire-result-unknown:" + result.Sequence, $"收到未知开火回执（seq={result.Sequence}，accepted={result.Accepted}）→ 不应用（可能已超时）");
                return;
            }

            // Removed first, so a repeated result is ignored.
            m_pendingFires.Remove(result.Sequence);
            if (!result.Accepted)
            {
                m_counters.FireRejected++;
                m_counters.FireRejectReasons.Add(result.Reason);
                LogRateLimited("fire-rejected:" + result.Reason, "主机拒绝开火请求 seq=" + result.Sequence + "（" + pending.Request.Describe() + "）：" + result.Reason + " → 本地没有生成投射物、没有扣道具 / 耐久");
                return;
            }

            m_counters.FireAccepted++;
            // An accepted fire without a delta is counted as an inventory failure.
            if (result.HasInventory)
            {
                var delta = result.ToInventoryDelta(m_transport != null ? m_transport.LocalClientId : -1, 0);
                if (TryApplyRequestInventoryDelta(delta, "开火", out var reason2))
                {
                    m_counters.FireInventoryApplied++;
                    // Kinds 2, 3 and 4 are those AimKindFor maps to bow, crossbow and musket; an
                    // applied delta for them also counts as the held-item reset.
                    if (result.Kind == 2 || result.Kind == 3 || result.Kind == 4)
                    {
                        m_counters.FireResetApplied++;
                    }
                    Log("主机接受了开火请求 seq=" + result.Sequence + " kind=" + ProjectileFireKinds.Name(result.Kind) + " spawned=" + result.Spawned + " → 背包增量 " + result.Indices.Length + " 槽已应用（本地之前未扣除，弓/弩/火枪 draw 已复位）");
                }
                else
                {
                    m_counters.FireInventoryFailures++;
                    m_counters.InventoryDeltaFailures++;
                    LogRateLimited("fire-inventory-apply:" + reason2, $"把开火回执的背包增量写进本机背包失败（{reason2}）→ 物品仍由主机权威持有，下一次背包同步会对账");
                }
            }
            else
            {
                m_counters.FireInventoryFailures++;
                LogRateLimited("fire-no-delta", "开火 seq=" + result.Sequence + " 被主机接受，但回执没有稀疏背包增量 → 本机背包无法按回执对账（等下一次权威背包同步）");
            }
        }

        /// <summary>
        /// Applies a drop or fire delta to the local player, which needs a local client id. Only
        /// successful applications reach the shared InventoryDeltaApplied counter.
        /// </summary>
        private bool TryApplyRequestInventoryDelta(PlayerInventoryDelta delta, string kind, out string reason)
        {
            reason = null;
            // A negative local id means no handshake yet, so there is no target player.
            if (m_transport == null || m_transport.LocalClientId < 0)
            {
                reason = "no-local-client-id";
                return false;
            }

            if (delta == null)
            {
                reason = "no-delta";
                return false;
            }

            // The port fills reason on failure, and that reason is returned as is.
            if (!m_actionPort.TryApplyInventory(m_transport.LocalClientId, in delta, out reason))
            {
                return false;
            }

            m_counters.InventoryDeltaApplied++;
            return true;
        }

        /// <summary>Host-only receiver for joiner drop requests.</summary>
        private void OnPickableDropRequest(MessageContext context, PickableDropRequest message)
        {
            // Host handler for drop requests. Validation, duplicate handling and replies follow
            // the pickup path. The engine performs the drop, and on success the avatar inventory
            // is persisted and the spawn is logged.
            if (!m_attached)
            {
                return;
            }

            if (!m_hosting)
            {
                m_counters.DropRejected++;
                LogRateLimited("drop-request-on-client", "客户端收到 PickableDropRequest（客户端不该是接收方）→ 丢弃");
                return;
            }

            // The sender comes from the transport context.
            var clientId = context.ClientId;
            // Same sender rule as pickups: non-players with a positive id get an explicit
            // rejection.
            if (clientId <= 0 || m_broadcast == null || !m_broadcast.IsPlayerClient(clientId))
            {
                m_counters.DropRejected++;
                LogRateLimited("drop-request-peer:" + clientId, $"丢弃请求来源不是玩家端（clientId={clientId}）→ 拒绝");
                if (clientId > 0)
                {
                    SendDropRejection(clientId, message, "not-player-peer");
                }
                return;
            }

            // The payload is decoded before anything reaches the engine.
            if (!EntityRequestCodec.TryDecodeDrop(message, out var request, out var reason))
            {
                m_counters.DropRejected++;
                m_counters.DropRejectReasons.Add("invalid-payload-" + reason);
                LogRateLimited("drop-request-invalid:" + reason, $"PickableDropRequest 载荷非法（{reason}）→ 整条丢弃");
                if (message != null && message.Sequence > 0)
                {
                    SendDropRejection(clientId, message, "invalid-payload-" + reason);
                }
                return;
            }

            m_counters.DropRequestsReceived++;
            // The decoded request's source 1 is counted on the host side too.
            var isUiDrop = request.Source == 1;
            if (isUiDrop)
            {
                m_counters.UiDropRequestsReceived++;
            }

            // Duplicate rule as for pickups: older sequences are dropped, and the same sequence
            // gets the cached result if one exists for exactly that sequence.
            if (m_dropHistory.TryGetValue(clientId, out var history))
            {
                if (request.Sequence < history.LastSequence)
                {
                    m_counters.DropDuplicate++;
                    return;
                }

                if (request.Sequence == history.LastSequence)
                {
                    m_counters.DropDuplicate++;
                    // The stored result must carry the request's own sequence to be resent.
                    if (history.HasResult && history.LastResult != null && history.LastResult.Sequence == request.Sequence)
                    {
                        SendDropResult(clientId, history.LastResult);
                    }
                    return;
                }
            }

            bool accepted;
            PickableDropOutcome outcome;
            string rejection;
            PickableDropResultData result;
            // An engine exception becomes a rejection, so the client still gets an answer.
            try
            {
                accepted = m_port.TryDrop(clientId, in request, out outcome, out rejection);
            }
            catch (Exception ex)
            {
                accepted = false;
                outcome = default;
                rejection = "execution-exception-" + ex.GetType().Name;
                LogRateLimited("drop-execute-exception:" + ex.GetType().Name, $"主机执行丢弃请求 clientId={clientId} {request.Describe()} 异常：{ex.GetType().Name} {ex.Message}");
            }

            // The accepted result carries the spawned pickable's id, which the client uses to
            // build the replica and open the grace window.
            if (accepted)
            {
                // Bumped before the result is built, so the reply and the persisted record share
                // the number.
                m_inventoryVersion++;
                result = new PickableDropResultData(request.Sequence, true, string.Empty,
                    outcome.ItemValue, outcome.Count, outcome.Position, outcome.Velocity,
                    outcome.Indices, outcome.Values, outcome.Counts, m_inventoryVersion, outcome.PickableId);
                m_counters.DropAccepted++;
                // Persisted after the engine acted; a failure only means this change waits for a
                // later save.
                if (TryPersistAvatarInventory(clientId, "丢弃", out var persistReason))
                {
                    m_counters.DropPersisted++;
                }
                else
                {
                    m_counters.DropPersistFailures++;
                    LogRateLimited("drop-persist:" + clientId, $"丢弃落地后角色背包落盘失败（clientId={clientId}）：{persistReason} → 本次不落盘（下一次背包上报/周期抓取仍会落盘）");
                }

                Log($"主机执行丢弃 clientId={clientId} " + request.Describe() + " → 生成拾取物 value=" + outcome.ItemValue + " count=" + outcome.Count + " pos=(" + outcome.Position.X.ToString("F2") + "," + outcome.Position.Y.ToString("F2") + "," + outcome.Position.Z.ToString("F2") + ") 背包增量 " + outcome.Indices.Length + " 槽" + (isUiDrop ? "（UI 拖出：只移除请求数量）" : string.Empty));
            }
            else
            {
                // Rejection reasons are tallied, with UI drops tallied separately.
                m_counters.DropRejected++;
                m_counters.DropRejectReasons.Add(rejection ?? "rejected");
                if (isUiDrop)
                {
                    m_counters.UiDropRejectReasons.Add(rejection ?? "rejected");
                }

                result = new PickableDropResultData(request.Sequence, false, rejection ?? "rejected",
                    0, 0, Vector3.Zero, Vector3.Zero, Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(), 0, 0);
                LogRateLimited("drop-reject:" + clientId + ":" + InteractionReachGate.ReasonCode(rejection), $"拒绝 clientId={clientId} 的丢弃请求 {request.Describe()}：{rejection ?? "rejected"}{(isUiDrop ? "（UI 拖出被拒：客户端从未撤销背包，物品不会消失）" : string.Empty)}");
            }

            // Stored before sending, so a retried request gets this same result even if this send
            // fails.
            RememberDropResult(clientId, request.Sequence, result);
            // Every validated request gets exactly one reply, accepted or not.
            SendDropResult(clientId, result);
        }

        /// <summary>
        /// Host handler for fire requests, with the same gating and duplicate rules as drops. On
        /// acceptance the host persists the inventory, resets the shooter's held-item pose for
        /// others and relays the shot sound. Zero spawned projectiles still counts as an accepted
        /// blank shot.
        /// </summary>
        private void OnProjectileFireRequest(MessageContext context, ProjectileFireRequest message)
        {
            if (!m_attached)
            {
                return;
            }

            if (!m_hosting)
            {
                m_counters.FireRejected++;
                LogRateLimited("fire-request-on-client", "客户端收到 ProjectileFireRequest（客户端不该是接收方）→ 丢弃");
                return;
            }

            var clientId = context.ClientId;
            if (clientId <= 0 || m_broadcast == null || !m_broadcast.IsPlayerClient(clientId))
            {
                m_counters.FireRejected++;
                LogRateLimited("fire-request-peer:" + clientId, $"开火请求来源不是玩家端（clientId={clientId}）→ 拒绝");
                if (clientId > 0)
                {
                    SendFireRejection(clientId, message, "not-player-peer");
                }
                return;
            }

            if (!EntityRequestCodec.TryDecodeFire(message, out var request, out var reason))
            {
                m_counters.FireRejected++;
                m_counters.FireRejectReasons.Add("invalid-payload-" + reason);
                LogRateLimited("fire-request-invalid:" + reason, $"ProjectileFireRequest 载荷非法（{reason}）→ 整条丢弃");
                if (message != null && message.Sequence > 0)
                {
                    SendFireRejection(clientId, message, "invalid-payload-" + reason);
                }
                return;
            }

            m_counters.FireRequestsReceived++;
            // Duplicate handling matches drops: older sequences are dropped, and a repeat of the
            // last one gets the cached result.
            if (m_fireHistory.TryGetValue(clientId, out var history))
            {
                if (request.Sequence < history.LastSequence)
                {
                    m_counters.FireDuplicate++;
                    return;
                }

                if (request.Sequence == history.LastSequence)
                {
                    m_counters.FireDuplicate++;
                    if (history.HasResult && history.LastResult != null && history.LastResult.Sequence == request.Sequence)
                    {
                        SendFireResult(clientId, history.LastResult);
                    }
                    return;
                }
            }

            bool accepted;
            ProjectileFireOutcome outcome;
            string rejection;
            ProjectileFireResultData result;
            // Engine exceptions become a rejection, so the client always gets a result.
            try
            {
                accepted = m_port.TryFireProjectile(clientId, in request, out outcome, out rejection);
            }
            catch (Exception ex)
            {
                accepted = false;
                outcome = default;
                rejection = "execution-exception-" + ex.GetType().Name;
                LogRateLimited("fire-execute-exception:" + ex.GetType().Name, $"主机执行开火请求 clientId={clientId} {request.Describe()} 异常：{ex.GetType().Name} {ex.Message}");
            }

            // The result echoes the request's kind, which the client uses to count held-item
            // resets.
            if (accepted)
            {
                m_inventoryVersion++;
                result = new ProjectileFireResultData(request.Sequence, true, string.Empty,
                    request.Kind, outcome.ItemValue, outcome.Spawned,
                    outcome.Position, outcome.Velocity, outcome.Indices, outcome.Values, outcome.Counts, m_inventoryVersion);
                m_counters.FireAccepted++;
                // Spawned and blank shots are counted apart; both are accepted.
                if (outcome.Spawned > 0)
                {
                    m_counters.FireProjectilesSpawned += outcome.Spawned;
                }
                else
                {
                    m_counters.FireBlankShots++;
                }
                if (TryPersistAvatarInventory(clientId, "开火", out var persistReason))
                {
                    m_counters.FirePersisted++;
                }
                else
                {
                    m_counters.FirePersistFailures++;
                    LogRateLimited("fire-persist:" + clientId, $"开火落地后角色背包落盘失败（clientId={clientId}）：{persistReason} → 本次不落盘（下一次背包上报/周期抓取仍会落盘）");
                }

                Log($"主机执行开火 clientId={clientId} " + request.Describe() + " → 权威投射物 " + outcome.Spawned + " 个，出生点 (" + outcome.Origin.X.ToString("F2") + "," + outcome.Origin.Y.ToString("F2") + "," + outcome.Origin.Z.ToString("F2") + ")，背包增量 " + outcome.Indices.Length + " 槽" + (outcome.Spawned == 0 ? "（引擎口径的合法空结果：空包弹 / 没装箭 / 弩没拉满 / 哑火）" : string.Empty));

                // Sent after every accepted shot, whatever the spawn count.
                BroadcastFireReset(clientId, request.Kind);
                // The sound relay runs after the reset broadcast.
                RelayWeaponFire(clientId, in request, in outcome);
            }
            else
            {
                m_counters.FireRejected++;
                m_counters.FireRejectReasons.Add(rejection ?? "rejected");
                result = new ProjectileFireResultData(request.Sequence, false, rejection ?? "rejected",
                    0, 0, 0, Vector3.Zero, Vector3.Zero, Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(), 0);
                LogRateLimited("fire-reject:" + clientId + ":" + InteractionReachGate.ReasonCode(rejection), $"拒绝 clientId={clientId} 的开火请求 {request.Describe()}：{rejection ?? "rejected"}（不生成投射物、不消费道具）");
            }

            // History is stored before the reply, as for drops.
            RememberFireResult(clientId, request.Sequence, result);
            SendFireResult(clientId, result);
        }

        /// <summary>Host-side map from the request kind to the held-item aim state.</summary>
        private static HeldItemAimKind AimKindFor(int kind)
        {
            // Kinds 2, 3 and 4 map to bow, crossbow and musket; any other kind maps to None.
            switch (kind)
            {
                case 2:
                    return HeldItemAimKind.Bow;
                case 3:
                    return HeldItemAimKind.Crossbow;
                case 4:
                    return HeldItemAimKind.Musket;
                default:
                    return HeldItemAimKind.None;
            }
        }

        /// <summary>
        /// Tells other players to reset the shooter's held-item pose after an accepted shot. Port
        /// exceptions become a failure reason; failures are only counted and logged.
        /// </summary>
        private void BroadcastFireReset(int clientId, int kind)
        {
            if (m_actionPort == null)
            {
                m_counters.FireResetFailures++;
                LogRateLimited("fire-reset-no-port", "开火后无法广播手持物复位：没有角色动作端口（clientId=" + clientId + "）");
                return;
            }

            string reason;
            bool ok;
            // The aim kind comes from the request kind through AimKindFor.
            try
            {
                ok = m_actionPort.TryBroadcastHeldItem(clientId, AimKindFor(kind), out reason);
            }
            catch (Exception ex)
            {
                ok = false;
                reason = "exception-" + ex.GetType().Name + ": " + ex.Message;
            }

            if (ok)
            {
                m_counters.FireResetSent++;
            }
            else
            {
                m_counters.FireResetFailures++;
                LogRateLimited("fire-reset-send:" + clientId, $"开火后复位手持物广播失败（clientId={clientId} kind={ProjectileFireKinds.Name(kind)}）：{reason} → 远端化身可能暂时保持瞄准姿势（开火者的背包增量回执仍会复位本机）");
            }
        }

        /// <summary>Host-side fire-sound event ids; 0 is reserved for 'nothing fired yet'.</summary>
        private uint NextFireSoundEventId()
        {
            // Wraps past the uint maximum and skips 0, so after 4294967295 the next id is 1.
            var id = ++m_fireSoundEventId;
            if (id == 0)
            {
                id = ++m_fireSoundEventId;
            }

            return id;
        }

        /// <summary>
        /// Plays the shot on the host and relays it to the players whose interest window holds the origin.
        /// </summary>
        private void RelayWeaponFire(int clientId, in ProjectileFireRequestData request, in ProjectileFireOutcome outcome)
        {
            // Plays an accepted shot on the host and relays it to the players whose interest
            // window holds the origin; there is no fallback to all players. A relay that reaches
            // nobody counts as a failure, logged differently depending on whether any peer was
            // eligible.
            var identity = new WeaponFireEventData(clientId, m_serverTickMs, NextFireSoundEventId(),
                request.Kind, outcome.Origin, outcome.Direction, outcome.Misfire);

            string localReason;
            bool localPlayed;
            // Host playback failing does not stop the relay to clients.
            try
            {
                localPlayed = m_port.TryPresentWeaponFire(in identity, out localReason);
            }
            catch (Exception ex)
            {
                localPlayed = false;
                localReason = "exception-" + ex.GetType().Name + ": " + ex.Message;
            }

            if (localPlayed)
            {
                m_counters.FireSoundPresented++;
            }
            else
            {
                m_counters.FireSoundFailures++;
                LogRateLimited("fire-sound-host:" + localReason, $"主机播放开火声音失败（clientId={clientId} {identity.Describe()}）：{localReason} → 仍继续中继给其他客户端");
            }

            // Each missing piece below ends the relay, after the host has already played the shot.
            if (m_broadcast == null)
            {
                m_counters.FireSoundFailures++;
                LogRateLimited("fire-sound-no-broadcast", $"没有广播端口 → 开火声音无法中继给其他客户端（clientId={clientId}）");
                return;
            }

            if (!WeaponFireCodec.TryEncode(in identity, out var wire, out var encodeReason))
            {
                m_counters.FireSoundFailures++;
                LogRateLimited("fire-sound-encode:" + encodeReason, "开火声音事件编码失败（" + encodeReason + "）：" + identity.Describe() + " → 本机已播，其他客户端收不到");
                return;
            }

            // Encoded once for every recipient.
            var payload = wire.ToByteArray();
            if (m_window == null)
            {
                m_counters.FireSoundFailures++;
                LogRateLimited("fire-sound-no-window-port", $"没有窗口投递端口 → 开火声音无法按窗口中继（clientId={clientId}，已计入 FireSoundFailures；绝不退回全体广播）");
                return;
            }

            // Delivery is chosen by the shot's origin; eligiblePeers counts players whose window
            // contains it.
            var sent = m_window.BroadcastToPlayersAt(MessageType.WeaponFireEvent, payload, outcome.Origin, 0, out var eligiblePeers);
            if (sent > 0)
            {
                m_counters.FireSoundRelayed += sent;
                return;
            }

            // No eligible peers means no player window covers the origin.
            if (eligiblePeers == 0)
            {
                m_counters.FireSoundFailures++;
                LogRateLimited("fire-sound-no-window", "开火声音没有可投递的端（'没有端上报兴趣窗口'）：" + identity.Describe());
                return;
            }

            m_counters.FireSoundFailures++;
            LogRateLimited("fire-sound-out-of-window", $"开火声音的窗口内端全部背压 / 断开（候选 {eligiblePeers}）：{identity.Describe()}");
        }

        /// <summary>Owned by the pickup relay domain, separate from the fire counters.</summary>
        private uint NextPickupSoundEventId()
        {
            // Own counter, wrapping like the fire ids and skipping 0.
            var id = ++m_pickupSoundEventId;
            if (id == 0)
            {
                id = ++m_pickupSoundEventId;
            }

            return id;
        }

        /// <summary>
        /// Relays a pickup sound for a client's pickup. It skips when the outcome asks for no sound
        /// or the collector is host-local. A send limiter caps relays per second using real time.
        /// The host may play the sound, then player positions are collected and a distance plan
        /// picks recipients within PickupSoundMaxDistanceBlocks.
        /// </summary>
        private void RelayPickupSound(int clientId, int pickableId, in PickableAcquireOutcome outcome, bool presentOnHost = true)
        {
            if (!outcome.PlayPickupSound)
            {
                return;
            }

            // A host-local pickup was already played by the engine; relaying would echo it.
            if (clientId <= 0)
            {
                m_counters.PickupSoundEchoSkipped++;
                LogRateLimited("pickup-sound-host-local", "主机本机拾取（clientId=" + clientId + " pickable=" + pickableId + "）→ 不中继拾取声音（引擎原生 Update 已经播放，避免回声）");
                return;
            }

            // The limiters run on real time in milliseconds, not tick time.
            var nowMs = (long)(Time.RealTime * 1000.0);
            // Over the limit only the sound is skipped; the pickup itself has already happened.
            if (!m_pickupSoundSendLimiter.TryAccept(nowMs))
            {
                m_counters.PickupSoundRateSkipped++;
                LogRateLimited("pickup-sound-send-rate", "拾取声音发送超过限速 " + PickupSoundSendPerSecond + " 条/秒（clientId=" + clientId + " pickable=" + pickableId + "）→ 本次不中继（拾取本身已落地，不受影响）");
                return;
            }

            // The sound's position comes from the acquire outcome.
            var identity = new PickupSoundEventData(clientId, m_serverTickMs, NextPickupSoundEventId(), outcome.Position);
            // Native pickups pass false because the engine already played them on the host.
            if (presentOnHost)
            {
                string presentReason;
                bool presented;
                try
                {
                    presented = m_port.TryPresentPickupSound(in identity, out presentReason);
                }
                catch (Exception ex)
                {
                    presented = false;
                    presentReason = "exception-" + ex.GetType().Name + ": " + ex.Message;
                }

                if (presented)
                {
                    m_counters.PickupSoundPresented++;
                }
                else
                {
                    m_counters.PickupSoundPresentFailures++;
                    LogRateLimited("pickup-sound-host-present:" + presentReason, "主机播放拾取声音失败（" + identity.Describe() + "）：" + presentReason + " → 仍继续中继给客户端");
                }
            }

            // The list is reused for each relay.
            m_pickupSoundPeers.Clear();
            if (!m_port.TryCollectPlayerPeers(m_pickupSoundPeers, out var peerReason))
            {
                LogRateLimited("pickup-sound-peers", "收集玩家端位置失败（" + peerReason + "）→ 本次只有请求者会收到拾取声音");
            }

            // The plan sorts collected players into recipients and players skipped for distance or
            // an unknown position; it runs on whatever was collected.
            var plan = RemoteSoundRelayPolicy.Plan(clientId, m_pickupSoundPeers, outcome.Position, PickupSoundMaxDistanceBlocks);
            m_counters.PickupSoundSkippedDistance += plan.SkippedDistance;
            m_counters.PickupSoundSkippedNoPosition += plan.SkippedNoPosition;
            if (plan.SkippedDistance > 0 || plan.SkippedNoPosition > 0)
            {
                LogRateLimited("pickup-sound-recipient-skip", "拾取声音收件人裁剪（clientId=" + clientId + "）：超出 " + PickupSoundMaxDistanceBlocks.ToString("F0") + " m 跳过 " + plan.SkippedDistance + " 端；读不到位置跳过 " + plan.SkippedNoPosition + " 端（请求者仍恒定收到）");
            }

            // Encoding comes after planning, so skip counters are updated even if encoding fails.
            if (!PickupSoundCodec.TryEncode(in identity, out var wire, out var encodeReason))
            {
                m_counters.PickupSoundSendFailures++;
                LogRateLimited("pickup-sound-encode:" + encodeReason, "拾取声音事件编码失败（" + encodeReason + "）：" + identity.Describe() + " → 本次没有中继（拾取本身已落地）");
                return;
            }

            var payload = wire.ToByteArray();
            // Sends go one recipient at a time, and each failure is counted on its own.
            for (var i = 0; i < plan.Recipients.Length; i++)
            {
                var recipient = plan.Recipients[i];
                if (!m_transport.TrySendTo(recipient, MessageType.PickupSoundEvent, payload))
                {
                    m_counters.PickupSoundSendFailures++;
                    LogRateLimited("pickup-sound-send:" + recipient, $"拾取声音发送失败（clientId={recipient} {identity.Describe()}）→ 该端听不到这次拾取声音");
                }
                else
                {
                    m_counters.PickupSoundRelayed++;
                }
            }

            // An empty plan is counted as a send failure.
            if (plan.Recipients.Length == 0)
            {
                m_counters.PickupSoundSendFailures++;
                LogRateLimited("pickup-sound-no-recipients", "拾取声音没有收件人（" + identity.Describe() + "；请求者 clientId=" + clientId + "）→ 请求者可能听不到这次拾取");
            }
        }

        /// <summary>
        /// Client handler for relayed pickup sounds: decode, reject replays through the orderer,
        /// apply the receive rate limit, then decide by distance from the local listener. Without a
        /// listener position the event is dropped rather than played from a guessed origin.
        /// </summary>
        private void OnPickupSoundEvent(MessageContext context, PickupSoundEvent message)
        {
            if (!m_attached)
            {
                return;
            }

            // A host plays pickup sounds itself and never expects this message.
            if (m_hosting)
            {
                m_counters.PickupSoundEchoSkipped++;
                LogRateLimited("pickup-sound-on-host", "主机收到 PickupSoundEvent（方向错误，clientId=" + context.ClientId + "）→ 丢弃（主机已经在本端播放过）");
                return;
            }

            m_counters.PickupSoundReceived++;
            if (!PickupSoundCodec.TryDecode(message, out var identity, out var reason))
            {
                m_counters.PickupSoundMalformed++;
                LogRateLimited("pickup-sound-invalid:" + reason, $"PickupSoundEvent 载荷非法（{reason}，clientId={context.ClientId}）→ 整条丢弃");
                return;
            }

            // The orderer runs before the rate limiter, so replays do not use up the rate budget.
            if (!m_pickupSoundOrderer.TryAccept(in identity, out var orderReason))
            {
                m_counters.PickupSoundReplay++;
                LogRateLimited("pickup-sound-order:" + orderReason, "拾取声音 " + identity.Describe() + " 被拒绝（" + orderReason + "，last id=" + m_pickupSoundOrderer.LastEventId + "）→ 不重复播放");
                return;
            }

            // Real-time milliseconds, as on the sending side.
            var nowMs = (long)(Time.RealTime * 1000.0);
            if (!m_pickupSoundRecvLimiter.TryAccept(nowMs))
            {
                m_counters.PickupSoundRateSkipped++;
                LogRateLimited("pickup-sound-recv-rate", "拾取声音到达过快（限速 " + PickupSoundRecvPerSecond + " 条/秒）：" + identity.Describe() + " → 本事件不播放");
                return;
            }

            // The local id goes to the presentation policy together with the listener position.
            var localClientId = m_transport != null ? m_transport.LocalClientId : -1;
            var gotPosition = m_port.TryGetAudioListenerPosition(out var listener, out var listenerReason);
            // The policy weighs the event against the local client and listener and reports
            // whether to play, whether a listener was missing, and any distance skip.
            var presentation = PickupSoundPresentationPolicy.Plan(in identity, localClientId, listener, gotPosition, PickupSoundMaxDistanceBlocks);
            m_counters.PickupSoundSkippedDistance += presentation.SkippedDistance;
            // A missing listener is counted separately from a distance skip.
            if (!presentation.Present)
            {
                if (presentation.NeedsListener)
                {
                    m_counters.PickupSoundNoListener++;
                    LogRateLimited("pickup-sound-no-listener", "读不到本机监听者位置（" + listenerReason + "）→ 拾取声音 " + identity.Describe() + " 无法按距离判断（计数，不猜原点）");
                    return;
                }
                LogRateLimited("pickup-sound-distance", "拾取声音 " + identity.Describe() + " 距本机超过 " + PickupSoundMaxDistanceBlocks.ToString("F0") + " m → 不播放");
                return;
            }

            string presentReason;
            bool presented;
            try
            {
                presented = m_port.TryPresentPickupSound(in identity, out presentReason);
            }
            catch (Exception ex)
            {
                presented = false;
                presentReason = "exception-" + ex.GetType().Name + ": " + ex.Message;
            }

            if (presented)
            {
                m_counters.PickupSoundPresented++;
            }
            else
            {
                m_counters.PickupSoundPresentFailures++;
                LogRateLimited("pickup-sound-present:" + presentReason, "播放拾取声音失败 " + identity.Describe() + "：" + presentReason + " → 本次没有声音（明确计数）");
            }
        }

        /// <summary>
        /// Stores the last drop sequence and result for one client, creating its history entry on
        /// first use. One entry per client holds only the latest result.
        /// </summary>
        private void RememberDropResult(int clientId, long sequence, PickableDropResultData result)
        {
            if (!m_dropHistory.TryGetValue(clientId, out var history))
            {
                history = new DropHistory();
                m_dropHistory[clientId] = history;
            }

            history.LastSequence = sequence;
            history.LastResult = result;
            history.HasResult = true;
        }

        /// <summary>
        /// Fire counterpart of RememberDropResult.
        /// </summary>
        private void RememberFireResult(int clientId, long sequence, ProjectileFireResultData result)
        {
            if (!m_fireHistory.TryGetValue(clientId, out var history))
            {
                history = new FireHistory();
                m_fireHistory[clientId] = history;
            }

            history.LastSequence = sequence;
            history.LastResult = result;
            history.HasResult = true;
        }

        /// <summary>
        /// Rejects a drop that never reached the engine; a sequence of 0 or less gets no reply.
        /// </summary>
        private void SendDropRejection(int clientId, PickableDropRequest message, string reason)
        {
            if (message == null || message.Sequence <= 0)
            {
                return;
            }

            var result = new PickableDropResultData(message.Sequence, false, reason, 0, 0, Vector3.Zero, Vector3.Zero, Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(), 0, 0);
            SendDropResult(clientId, result);
        }

        /// <summary>
        /// Fire counterpart of SendDropRejection, with all outcome fields zeroed.
        /// </summary>
        private void SendFireRejection(int clientId, ProjectileFireRequest message, string reason)
        {
            if (message == null || message.Sequence <= 0)
            {
                return;
            }

            var result = new ProjectileFireResultData(message.Sequence, false, reason, 0, 0, 0, Vector3.Zero, Vector3.Zero, Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(), 0);
            SendFireResult(clientId, result);
        }

        /// <summary>
        /// Failure is only counted; the client times out its request and keeps its items.
        /// </summary>
        private void SendDropResult(int clientId, PickableDropResultData result)
        {
            if (m_transport == null || result == null)
            {
                return;
            }

            var payload = EntityRequestCodec.EncodeDropResult(in result).ToByteArray();
            if (!m_transport.TrySendTo(clientId, MessageType.PickableDropResult, payload))
            {
                m_counters.DropResultSendFailures++;
                LogRateLimited("drop-result-send:" + clientId, $"丢弃回执发送失败（clientId={clientId} seq={result.Sequence}）→ 客户端会按超时处理（它本地从未扣除，物品不丢）");
            }
        }

        /// <summary>
        /// Fire counterpart of SendDropResult.
        /// </summary>
        private void SendFireResult(int clientId, ProjectileFireResultData result)
        {
            if (m_transport == null || result == null)
            {
                return;
            }

            var payload = EntityRequestCodec.EncodeFireResult(in result).ToByteArray();
            if (!m_transport.TrySendTo(clientId, MessageType.ProjectileFireResult, payload))
            {
                m_counters.FireResultSendFailures++;
                LogRateLimited("fire-result-send:" + clientId, $"开火回执发送失败（clientId={clientId} seq={result.Sequence}）→ 客户端会按超时处理（它本地没有生成投射物、没有扣道具）");
            }
        }

        /// <summary>
        /// Host handler for resync requests. A player client gets its snapshot queued;
        /// FlushSnapshots sends it on the next pulse with a good capture.
        /// </summary>
        private void OnEntityResyncRequest(MessageContext context, EntityResyncRequest message)
        {
            if (!m_attached)
            {
                return;
            }

            if (!m_hosting)
            {
                m_counters.StateRejected++;
                LogRateLimited("resync-on-client", "客户端收到 EntityResyncRequest（只有主机处理）→ 丢弃");
                return;
            }

            // Only player clients may ask; others are refused without a reply.
            var clientId = context.ClientId;
            if (clientId <= 0 || m_broadcast == null || !m_broadcast.IsPlayerClient(clientId))
            {
                m_counters.StateRejected++;
                LogRateLimited("resync-peer:" + clientId, $"实体快照请求来源不是玩家端（clientId={clientId}）→ 拒绝");
                return;
            }

            m_counters.ResyncRequestsReceived++;
            // Queuing again overwrites the queue time, which restarts the expiry clock.
            m_pendingSnapshots[clientId] = NowSeconds();
            Log($"客户端 {clientId} 请求完整实体快照（{message?.Reason ?? string.Empty}）→ 已排队");
        }

        /// <summary>
        /// Next EntityState version. It wraps past the uint maximum and skips 0, since the client's
        /// snapshot check treats 0 as no version.
        /// </summary>
        private uint NextStateVersion()
        {
            var version = ++m_stateVersion;
            // Reached only after wrapping; the second increment gives 1.
            if (version == 0)
            {
                version = ++m_stateVersion;
            }

            return version;
        }

        /// <summary>
        /// Next snapshot id, wrapping in the same way and skipping 0.
        /// </summary>
        private uint NextSnapshotId()
        {
            var id = ++m_snapshotId;
            if (id == 0)
            {
                id = ++m_snapshotId;
            }

            return id;
        }

        /// <summary>
        /// The tick time cached in Tick rather than a clock; handlers that run between ticks see
        /// the last tick's time.
        /// </summary>
        private double NowSeconds()
        {
            return m_now;
        }

        /// <summary>
        /// Logs the status line at most once every SummaryLogMs. m_lastSummaryMs starts at 0, so
        /// the first summary comes once tick time reaches 10 s.
        /// </summary>
        private void MaybeLogSummary(double now)
        {
            var nowMs = (long)(now * 1000.0);
            // Compared in milliseconds derived from tick time.
            if (nowMs - m_lastSummaryMs < SummaryLogMs)
            {
                return;
            }

            m_lastSummaryMs = nowMs;
            Log(StatusLine());
        }

        /// <summary>
        /// Info log tagged with the module id; nothing is logged before Attach sets the context.
        /// </summary>
        private void Log(string message)
        {
            m_context?.Diagnostics?.Info(ModuleId, message);
        }

        /// <summary>
        /// Suppresses repeats of the same key within ProblemLogMs. For example, a key logged at
        /// 1000 ms is silent at 4000 ms and logged again at 6000 ms. Keys often embed ids or
        /// reasons, so the table is cleared once it holds more than 512 keys.
        /// </summary>
        private void LogRateLimited(string key, string message)
        {
            var nowMs = (long)(m_now * 1000.0);
            // Uses the cached tick time, like NowSeconds.
            if (m_lastProblemMs.TryGetValue(key, out var last) && nowMs - last < ProblemLogMs)
            {
                return;
            }

            // Clearing lets suppressed keys log again right away, in exchange for a bounded table.
            if (m_lastProblemMs.Count > MaxSnapshotPickables)
            {
                m_lastProblemMs.Clear();
            }

            m_lastProblemMs[key] = nowMs;
            m_context?.Diagnostics?.Warn(ModuleId, message);
        }

        /// <summary>
        /// Host-side duplicate filter for one client's pickups: its last sequence and the result
        /// that was sent for it.
        /// </summary>
        private sealed class PickupHistory
        {
            public long LastSequence;
            public bool HasResult;
            public PickableAcquireResultData LastResult;
        }

        /// <summary>
        /// One window per stable user slot. ClientId is the connection seen this pulse, or -1 when
        /// absent; LastClientId survives pulses so a new connection under the same key can be
        /// detected. Valid false makes UpdateUserWindow recompute even if the numbers match.
        /// </summary>
        private sealed class UserWindow
        {
            public bool Valid;
            public int CenterX;
            public int CenterZ;
            public int Radius;
            public string UserKey = string.Empty;
            public int ClientId = -1;
            public int LastClientId = -1;
        }

        /// <summary>
        /// Last drop sequence and result per client, used to resend a result unchanged for a
        /// repeated request.
        /// </summary>
        private sealed class DropHistory
        {
            public long LastSequence;
            public bool HasResult;
            public PickableDropResultData LastResult;
        }

        /// <summary>
        /// Last fire sequence and result per client, used the same way as DropHistory.
        /// </summary>
        private sealed class FireHistory
        {
            public long LastSequence;
            public bool HasResult;
            public ProjectileFireResultData LastResult;
        }

        /// <summary>
        /// A client drop request awaiting its result, with the tick time it was sent.
        /// </summary>
        private readonly struct PendingDropRequest
        {
            public PendingDropRequest(in PickableDropRequestData request, double sentMs)
            {
                Request = request;
                SentMs = sentMs;
            }

            public PickableDropRequestData Request { get; }

            public double SentMs { get; }
        }

        /// <summary>
        /// A client fire request awaiting its result, with its send time.
        /// </summary>
        private readonly struct PendingFireRequest
        {
            public PendingFireRequest(in ProjectileFireRequestData request, double sentMs)
            {
                Request = request;
                SentMs = sentMs;
            }

            public ProjectileFireRequestData Request { get; }

            public double SentMs { get; }
        }

        /// <summary>
        /// A client pickup request awaiting its result; the sequence must match the result's for
        /// the result to apply.
        /// </summary>
        private readonly struct PendingPickup
        {
            public PendingPickup(long sequence, double sentMs)
            {
                Sequence = sequence;
                SentMs = sentMs;
            }

            public long Sequence { get; }

            public double SentMs { get; }
        }

        /// <summary>
        /// One pending record per pickable: the latest state and, for each action, the users still
        /// owed it, one bit per slot.
        /// </summary>
        private struct MaskedPickable
        {
            public PickableStateData State;
            public ulong AddMask;
            public ulong UpdateMask;
            public ulong RemoveMask;
        }

        /// <summary>
        /// Projectile counterpart of MaskedPickable, merged by the same rules.
        /// </summary>
        private struct MaskedProjectile
        {
            public ProjectileStateData State;
            public ulong AddMask;
            public ulong UpdateMask;
            public ulong RemoveMask;
        }
    }
}
