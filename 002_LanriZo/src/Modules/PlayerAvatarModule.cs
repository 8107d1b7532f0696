/*
 * Keeps networked player avatars in step with a multiplayer session. On the host, transport join
 * events become pending peers, and a later tick creates an avatar for each one from a stored
 * record or from a complete handshake profile. Those records are saved, and profiles and the
 * roster are broadcast. Attach wires the transport, world, handshake, broadcast and message ports,
 * and must run first: Tick and both join and leave handlers return early while unattached. Each
 * Tick expires disconnect grace entries, resets per-world state when the Project changes, tracks
 * the local client id, then runs the host path or the client path. A leave removes avatars at once
 * on an explicit Bye, or after a grace period once the client's records are saved; a rejoin under
 * the same record key takes over the old connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameEntitySystem;
using Game;
using TemplatesDatabase;
using Engine;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;

namespace LanriZo.Modules
{
    /// <summary>
    /// 联机玩家
    /// </summary>
    public sealed partial class PlayerAvatarModule : IMultiplayerModule, IAvatarTerrainLink, IHelloProfileGate, IPlayerSkinRecordPort, IPlayerProfileAuthorityPort, IProfileSkinCatalog, ISpawnPointProvider {
        internal const int HostAvatarSlotKey = 0;
        private const long RecordRefreshIntervalMs = 5000L;
        /// <summary>
        /// Minimum gap between creation attempts for one pending peer. A peer last tried at 10,000
        /// ms is skipped until the clock reaches 12,000 ms.
        /// </summary>
        private const long CreateRetryIntervalMs = 2000L;
        private const long RateLimitedLogIntervalMs = 10000L;
        private readonly ModuleDescriptor m_descriptor;
        private readonly NetworkAvatarSpawner m_spawner;
        private readonly LanriZoPlayersXml m_records;
        private readonly LocalPlayerProfileStore m_profileStore;
        private readonly IPlayerSkinPort m_skinPort;
        private IEditPlayerSkinSink m_editSkinSink;
        private IModuleContext m_context;
        private ITransportPort m_transport;
        private IAvatarTerrainBridge m_terrainBridge;
        private IDownloadedWorldPort m_downloadedWorlds;
        private IPlayerProfileHandshakePort m_handshake;
        private IPeerBroadcastPort m_broadcast;
        private IMessageRegistryPort m_messages;
        private bool m_attached;
        private Project m_project;
        private string m_profileWorldDirectory = string.Empty;
        private bool m_hostAvatarCreated;
        private bool m_profilePromptShown;
        /// <summary>
        /// Peers that joined but have no avatar yet, keyed by PlayerKey. An entry leaves this map
        /// when creation succeeds or when its client is removed.
        /// </summary>
        private readonly Dictionary<PlayerKey, PendingPeer> m_pendingPeers = new Dictionary<PlayerKey, PendingPeer>();
        private long m_lastRefreshMs;
        private long m_createdHostAvatars;
        private long m_createdClientAvatars;
        private long m_removedClientAvatars;
        private long m_identityTakeovers;
        private long m_recordSpawnPointSaved;
        /// <summary>
        /// Measured on the tick.Now clock. A channel lost without Bye at now=100 is removed on the
        /// first tick where now is at least 120.
        /// </summary>
        private const double DisconnectGraceSeconds = 20d;
        /// <summary>
        /// Transport events carry no tick time, so HandleClientLeft uses this saved value to
        /// compute a grace entry's due time.
        /// </summary>
        private double m_lastTickNow;
        /// <summary>
        /// Binds each record key to the PlayerKey that currently owns it. If a join finds its
        /// record key owned by a different PlayerKey, the old owner's avatars are removed first.
        /// Keys are released in RemoveClientAvatarsNow.
        /// </summary>
        private readonly Dictionary<string, PlayerKey> m_recordKeyOwner = new Dictionary<string, PlayerKey>(StringComparer.Ordinal);
        /// <summary>
        /// Trimmed Hello identity per clientId, possibly empty. RemoveClientAvatarsNow reads it so
        /// the remove broadcast can carry it, then drops it.
        /// </summary>
        private readonly Dictionary<int, string> m_peerIdentities = new Dictionary<int, string>();
        private long m_rejectedPeers;
        private readonly Dictionary<PlayerKey, PeerSlot> m_peerSlots = new Dictionary<PlayerKey, PeerSlot>();
        private readonly HashSet<int> m_slotAwareClients = new HashSet<int>();
        /// <summary>
        /// Reset to zero for a client on every join and dropped when the client is removed.
        /// </summary>
        private readonly Dictionary<int, int> m_peerSlotCounts = new Dictionary<int, int>();
        private readonly Dictionary<string, long> m_lastRateLimitedLogMs = new Dictionary<string, long>(StringComparer.Ordinal);
        private long m_avatarsCreated;
        private long m_avatarsUpdated;
        private long m_avatarsRemoved;
        /// <summary>
        /// Per-avatar signatures. Entries are dropped when their avatar is removed, and the map is
        /// cleared on a Project change or a re-handshake.
        /// </summary>
        private readonly Dictionary<PlayerKey, string> m_appliedAvatarSignatures = new Dictionary<PlayerKey, string>();
        private long m_avatarAppearanceApplied;
        private long m_avatarNamesResolved;
        private long m_avatarNameUnresolved;
        private long m_avatarAppearanceUnavailable;
        private long m_slotsAnnounced;
        private int m_slotsRegistered;
        private long m_rosterMismatch;
        private long m_tooManySlots;
        private long m_legacyDefaultSlot;
        private readonly LanriZo.Players.AvatarRoster m_roster = new LanriZo.Players.AvatarRoster();
        private long m_knownRecordHashReadFailures;
        private long m_knownRecordHashesReported;
        private long m_rosterRecordHashes;
        private readonly Dictionary<string, ulong> m_knownRecordHashCache = new Dictionary<string, ulong>(StringComparer.Ordinal);
        private readonly HashSet<string> m_reportedProblems = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<int, string> m_hostSlotSignatures = new Dictionary<int, string>();
        private Project m_normalizeProject;
        private Project m_clientLocalStateResetProject;
        private bool m_normalizeApplied;
        private bool m_normalizeAlreadyLogged;
        private bool m_normalizeNoPortLogged;
        private bool m_normalizeNoWorldLogged;
        private bool m_normalizeNotClientLogged;
        private long m_normalizeLocalPlayers;
        private long m_normalizeRemoved;
        private long m_normalizeKept;
        private long m_normalizeFailures;
        private long m_normalizeSkippedNoWorld;
        private long m_normalizeSkippedNotClient;
        private long m_normalizeSkippedAlready;
        private long m_normalizeCapacityRefusals;
        private long m_normalizeAmbiguous;
        private long m_avatarCapacityRefusals;
        private string m_normalizeLastFailure = string.Empty;
        private readonly PlayerEditCounters m_editCounters = new PlayerEditCounters();
        public PlayerEditCounters EditCounters
        {
            get { return m_editCounters; }
        }
        public IEditPlayerSkinSink EditSkinSink {
            get {
                return m_editSkinSink;
            }
            set {
                m_editSkinSink = value;
            }
        }
        /// <summary>
        /// True only while attached and either hosting, as reported by the broadcast port, or
        /// connected through the transport. It is false when neither port was obtained.
        /// </summary>
        public bool IsInSession {
            get {
                if (!m_attached) return false;
                if (m_broadcast != null && m_broadcast.IsHosting) return true;
                return m_transport != null && m_transport.IsConnected;
            }
        }
        private bool m_profileSendPending;
        private int m_localSlotsCount;
        private int m_hostSlotsCount;
        /// <summary>
        /// Keyed by clientId. An entry means the client's avatars stay in the world until DueTime
        /// passes or a same-identity rejoin or explicit removal drops it.
        /// </summary>
        private readonly Dictionary<int, PlayerAvatarModule.DeferredLeaveEntry> m_deferredLeaves = new Dictionary<int, PlayerAvatarModule.DeferredLeaveEntry>();
        private readonly Dictionary<int, string> m_localSlotProfileSignatures = new Dictionary<int, string>();
        private string m_localProfileSignature = string.Empty;
        private string m_appliedSelfSignature = string.Empty;
        private string m_appliedAssignedProfileSignature = string.Empty;
        private string m_keptLocalStoreSignature = string.Empty;
        private long m_assignedProfileApplied;
        private long m_assignedProfileKeptLocal;
        private string m_localSlotsSignature = string.Empty;
        private string m_lastRosterSignature = string.Empty;
        private readonly HashSet<PlayerKey> m_capacityRefusedKeys = new HashSet<PlayerKey>();
        private Project m_placementAppliedProject;
        private long m_placementApplied;
        private long m_placementPendingTicks;
        /// <summary>
        /// The spawner and the record store are required and throw ArgumentNullException when null.
        /// The profile store and skin port may be null, and the code shown checks the profile store
        /// before using it.
        /// </summary>
        public PlayerAvatarModule(NetworkAvatarSpawner spawner, LanriZoPlayersXml records, LocalPlayerProfileStore profileStore = null, IPlayerSkinPort skinPort = null) {
            m_spawner = spawner ?? throw new ArgumentNullException("spawner");
            m_records = records ?? throw new ArgumentNullException("records");
            m_profileStore = profileStore;
            m_skinPort = skinPort;
            ModuleDescriptor descriptor = new ModuleDescriptor("player-avatar", "联机角色");
            descriptor.RequiresCapabilities = new string[] { "transport", "world.transfer" };
            descriptor.ProvidesCapabilities = new string[] { "player.avatars" };
            descriptor.HotPluggable = true;
            m_descriptor = descriptor;
        }
        public ModuleDescriptor Descriptor {
            get {
                return m_descriptor;
            }
        }
        public LanriZoPlayersXml Records {
            get {
                return m_records;
            }
        }
        /// <summary>
        /// A missing port is logged and its field left null instead of failing Attach, so the
        /// module keeps running with fewer features. Join and leave handlers are subscribed only
        /// when the transport port exists.
        /// </summary>
        public void Attach(IModuleContext context) {
            m_context = context;
            m_attached = true;
            if (!context.TryGetPort<ITransportPort>(out m_transport)) {
                this.Error("没有拿到传输端口（transport 能力缺失）→ 无法拿对端身份，联机角色不会创建");
            }
            else {
                this.m_transport.ClientJoined += this.HandleClientJoined;
                this.m_transport.ClientLeft += this.HandleClientLeft;
                // The terrain bridge is not a separate port; it is the same transport object
                // viewed through a second interface, and it is null when the transport does not
                // implement it.
                this.m_terrainBridge = this.m_transport as IAvatarTerrainBridge;
                if (this.m_terrainBridge == null) {
                    this.Error("传输端口没有实现 IAvatarTerrainBridge（地形通道版本过旧？）→ 主机不会按客户端上报的兴趣半径给联机角色挂引擎地形更新位置（客户端周围不会生成地形），地形模块也无法把网络化身从\"本机玩家\"判定里排除");
                }
                else {
                    this.m_terrainBridge.BindAvatarTerrainLink(this);
                }
            }
            if (!context.TryGetPort<IDownloadedWorldPort>(out m_downloadedWorlds)) {
                this.Error("没有拿到下载世界端口（world.transfer 缺失）→ 客户端无法判断当前世界是不是联机世界，不会创建主机角色（不做 index 兜底）");
            }
            if (!context.TryGetPort<IPlayerProfileHandshakePort>(out m_handshake)) {
                this.Error("没有拿到握手资料端口（IPlayerProfileHandshakePort）→ 客户端不会建主机化身、也无法响应主机的\"先创建角色\"要求（主机侧建角色不受影响）");
            }
            if (!context.TryGetPort<IPeerBroadcastPort>(out m_broadcast)) {
                this.Error("没有拿到广播端口（IPeerBroadcastPort）→ 主机无法把\"房间里有哪些人、各自长什么样\"发给每个客户端（客户端之间互相看不到化身）");
            }
            // Messages are registered only when the registry port exists; without it no profile,
            // remove, roster or slot messages are handled.
            if (context.TryGetPort<IMessageRegistryPort>(out m_messages)) {
                this.RegisterMessages();
            }
            else {
                this.Error("没有拿到消息注册表（IMessageRegistryPort）→ 资料广播与离开通知无法收发（客户端之间互相看不到化身，离开也不会摘除）");
            }
            this.Info("联机角色模块就绪：主机按对端身份建客户端角色并把资料广播给所有客户端；客户端按主机广播的身份建主机与其他客户端的化身");
        }
        /// <summary>
        /// Anything registered under this module's id is removed first. Then four message types are
        /// registered, each with its parser and a delegate handler, under the same owner id.
        /// </summary>
        private void RegisterMessages() {
            MessageRegistry registry = this.m_messages.Registry;
            registry.UnregisterOwner(this.m_descriptor.Id);
            registry.Register<LanriZo.Protocol.PlayerProfile>(27, LanriZo.Protocol.PlayerProfile.Parser, new DelegateMessageHandler<LanriZo.Protocol.PlayerProfile>(this.OnPlayerProfileMessage), this.m_descriptor.Id);
            registry.Register<AvatarRemove>(28, AvatarRemove.Parser, new DelegateMessageHandler<AvatarRemove>(this.OnAvatarRemoveMessage), this.m_descriptor.Id);
            registry.Register<LanriZo.Protocol.AvatarRoster>(29, LanriZo.Protocol.AvatarRoster.Parser, new DelegateMessageHandler<LanriZo.Protocol.AvatarRoster>(this.OnAvatarRosterMessage), this.m_descriptor.Id);
            registry.Register<LocalPlayerSlots>(94, LocalPlayerSlots.Parser, new DelegateMessageHandler<LocalPlayerSlots>(this.OnLocalPlayerSlotsMessage), this.m_descriptor.Id);
        }
        public void Tick(in ModuleTickContext tick) {
            if (!m_attached) {
                return;
            }
            m_lastTickNow = tick.Now;
            // Runs before the Project check, with m_lastTickNow already updated, so expired grace
            // entries are removed against the world they were created in.
            ProcessDeferredLeaves();
            Project project = GameManager.Project;
            // The check is by reference, so it also fires on the first tick, when the stored
            // project is null. The clearing block below runs only when an earlier project existed.
            if (!object.ReferenceEquals(project, this.m_project)) {
                if (this.m_project != null) {
                    this.Info("检测到 Project 更换：丢掉旧世界的联机角色引用（玩家端 " + this.m_spawner.Count.ToString() + " 个）；仍在挂起队列里的加入请求会照常在**新世界**里创建");
                    m_records.OnProjectChanged();
                    this.m_spawner.ForgetAll();
                    this.m_roster.Clear();
                    this.m_appliedAvatarSignatures.Clear();
                    this.m_appliedSelfSignature = string.Empty;
                    this.m_localSlotProfileSignatures.Clear();
                    this.m_lastRosterSignature = string.Empty;
                    this.m_localProfileSignature = string.Empty;
                    this.m_localSlotsSignature = string.Empty;
                    this.m_localSlotsCount = 0;
                    this.m_hostSlotSignatures.Clear();
                }
                this.m_project = project;
                // Empty when there is no project or no SubsystemGameInfo. The empty directory is
                // shown as a no-world placeholder in the log.
                string directory = ((project != null) ? project.FindSubsystem<SubsystemGameInfo>(false) : null)?.DirectoryName ?? string.Empty;
                // The comparison ignores case. The stored profile is cleared only when the world
                // directory really changes, so switching to a new Project of the same world keeps
                // it.
                if (!string.Equals(directory, m_profileWorldDirectory, System.StringComparison.OrdinalIgnoreCase)) {
                    string prev = m_profileWorldDirectory;
                    m_profileWorldDirectory = directory;
                    if (m_profileStore != null && m_profileStore.HasProfile) {
                        this.Info("世界切换（\"" + (prev.Length == 0 ? "(无世界)" : prev) + "\" → \"" + (directory.Length == 0 ? "(无世界)" : directory) + "\"）→ 清空本机资料缓存：客户端角色按世界隔离，换世界不再沿用上一张图的名字/外观（要角色由新世界主机分配或重新创建）");
                        m_profileStore.Clear();
                    }
                }
                // These flags and caches reset on every Project change, including the first one
                // from null.
                this.m_hostAvatarCreated = false;
                this.m_profilePromptShown = false;
                this.m_reportedProblems.Clear();
                this.m_lastRefreshMs = 0L;
                this.m_profileSendPending = false;
                this.m_normalizeApplied = false;
                this.m_normalizeAlreadyLogged = false;
                this.m_normalizeLastFailure = string.Empty;
                this.m_normalizeNoPortLogged = false;
                this.m_normalizeNoWorldLogged = false;
                this.m_normalizeNotClientLogged = false;
                m_capacityRefusedKeys.Clear();
            }
            if (m_transport != null) {
                int localId = m_transport.LocalClientId;
                // A negative id means unassigned. The roster is cleared only on the change from an
                // assigned id to unassigned, not on every tick while it stays unassigned.
                if (localId < 0) {
                    if (m_roster.LocalClientId >= 0) {
                        Info("重新握手（本机通道编号 " + m_roster.LocalClientId.ToString() + " → 未分配）：清空上一轮名册，等主机按新连接重新广播身份");
                        m_roster.Clear();
                        m_appliedAvatarSignatures.Clear();
                        m_localSlotsSignature = string.Empty;
                        m_localSlotsCount = 0;
                    }
                    m_roster.LocalClientId = -1;
                } else if (m_roster.LocalClientId != localId) {
                    m_roster.LocalClientId = localId;
                    SeedSelfFlagFromRoster();
                    m_profileSendPending = true;
                }
            }
            // Only clients handle the host's profile requirement, and they do so before the client
            // tick.
            if (!tick.IsHost) {
                HandleProfileRequired();
            }
            if (tick.IsHost) {
                TickHost(project, tick.Now);
            }
            else {
                TickClient(project);
            }
            // Remote presentations advance in both roles, but only while a world is loaded.
            if (project != null) {
                m_spawner.UpdateRemotePresentations(tick.DeltaTime);
            }
        }
        /// <summary>
        /// 主机侧每帧：保证每个挂起的客户端都有角色；刷新并持久化角色记录
        /// </summary>
        private void TickHost(Project project, double now) {
            if (project == null) {
                return;
            }
            SubsystemGameInfo gameInfo = project.FindSubsystem<SubsystemGameInfo>(false);
            // Records for the current world directory are loaded before creating avatars, because
            // CreatePendingHostAvatars looks records up by record key.
            this.m_records.EnsureLoaded(gameInfo?.DirectoryName, true);
            this.CreatePendingHostAvatars(now);
            this.m_spawner.ApplyTerrainUpdateLocations(true);
            this.RefreshHostRecords(now);
            m_spawner.CaptureHostAuthorityImpulses();
        }
        /// <summary>
        /// 主机侧收到玩家加入 → 准备为该端建客户端角色。真正的 entity 创建放在下一个 Tick。
        /// </summary>
        private void HandleClientJoined(int clientId, string name, string identity, bool rejoin) {
            if (!m_attached) {
                return;
            }
            // A null identity becomes empty. An empty identity is logged but still accepted, and
            // the record key then binds by name. An identity equal to the local one is counted and
            // refused.
            string id = (identity ?? string.Empty).Trim();
            string selfId = LanriZo.Players.PlayerIdentity.LocalIdentity();
            if (id.Length == 0) {
                this.Error("对端 clientId=" + clientId.ToString() + "（名字 " + (name ?? string.Empty) + "）的身份不可用：Hello 没有携带身份（UserId.dat 为空或对端是旧构建）→ 本角色按名字绑定（身份不可用，按名字绑定；不能保证是同一个人）");
            }
            else if (string.Equals(id, selfId, System.StringComparison.Ordinal)) {
                this.m_rejectedPeers++;
                this.Error("拒绝创建角色：clientId=" + clientId.ToString() + " 的身份与本机身份相同（" + LanriZo.Players.PlayerIdentity.Shorten(id) + "）—— 同一个 UserId 不能同时既是主机又是客户端；不建第二个角色（绝不静默合并）");
                return;
            }
            // Joins always register slot 0 for the connection.
            PlayerKey key = new PlayerKey(clientId, 0);
            string recordKey = LanriZo.Players.PlayerIdentity.RecordKey(id, name, key.Slot);
            PlayerKey owner;
            // The same record key owned by another PlayerKey means the same player joined again on
            // a new connection. The old connection's grace entry is dropped and its avatars are
            // removed at once, before this key takes ownership.
            if (this.m_recordKeyOwner.TryGetValue(recordKey, out owner) && owner != key) {
                this.Warn("同身份顶替：clientId=" + clientId.ToString() + "（名字 " + (name ?? string.Empty) + "）的身份 " + LanriZo.Players.PlayerIdentity.Describe(recordKey) + " 仍归旧连接 clientId=" + owner.ClientId.ToString() + "（旧连接未被判死 / 可能闪退）→ 立刻摘掉旧角色、释放记录键，再为新连接建角色");
                this.m_deferredLeaves.Remove(owner.ClientId);
                this.m_identityTakeovers++;
                this.RemoveClientAvatarsNow(owner.ClientId, "同身份顶替（新连接 clientId=" + clientId.ToString() + "）", "同身份顶替");
            }
            this.m_recordKeyOwner[recordKey] = key;
            this.m_peerIdentities[clientId] = id;
            // A pending grace entry for this clientId belongs to the earlier connection.
            this.m_deferredLeaves.Remove(clientId);
            this.m_slotAwareClients.Remove(clientId);
            this.m_peerSlotCounts[clientId] = 0;
            PlayerProfileSnapshot hello = this.GetPeerProfile(key);
            // The Hello profile name wins when present. Otherwise the transport name is used, or
            // empty when that is null.
            string resolvedName = ((hello != null && hello.HasName) ? hello.Name : (name ?? string.Empty));
            this.ResolveName(recordKey, resolvedName, "Hello/主机角色记录");
            // This replaces any earlier pending entry for the same key. LastAttemptMs of 0 lets
            // the first attempt happen on the next host tick once the clock is past 2000 ms.
            this.m_pendingPeers[key] = new PendingPeer {
                Key = key,
                Name = resolvedName,
                Identity = id,
                RecordKey = recordKey,
                Profile = hello,
                LastAttemptMs = 0L,
            };
            PeerSlot mapping = this.EnsurePeerSlot(key);
            mapping.Identity = id;
            mapping.Name = resolvedName;
            mapping.RecordKey = recordKey;
            this.Info("玩家端加入：clientId=" + clientId.ToString() + " · 名字=" + resolvedName + " · 身份=" + (id.Length == 0 ? "(不可用，按名字绑定)" : LanriZo.Players.PlayerIdentity.Shorten(id)) + " · 记录键=" + LanriZo.Players.PlayerIdentity.Describe(recordKey) + (rejoin ? " · 该端声明已有这个世界（重连；世界传输不再重发整图）" : string.Empty));
            // The roster goes out right away, before the avatar exists.
            this.BroadcastRoster("新客户端加入", true);
        }
        private void HandleClientLeft(int clientId, string reason) {
            if (!m_attached) {
                return;
            }
            // A leave counts as explicit only when the reason contains "Bye" as a case-sensitive
            // substring. A null or empty reason takes the grace path.
            bool byeReceived = !string.IsNullOrEmpty(reason)
                && reason.Contains("Bye", System.StringComparison.Ordinal);
            if (!byeReceived) {
                // Records are saved before grace starts. A second leave for the same clientId
                // replaces the entry and moves its due time later.
                CaptureClientRecordsNow(clientId, "断线宽限：先保存最后离线位置");
                m_deferredLeaves[clientId] = new DeferredLeaveEntry {
                    ClientId = clientId,
                    Reason = reason,
                    DueTime = m_lastTickNow + DisconnectGraceSeconds,
                };
                Warn("玩家端 clientId=" + clientId.ToString() + " 的通道已失效（" + (reason ?? string.Empty) + "）→ 角色保留 " + ((int)DisconnectGraceSeconds).ToString() + " 秒宽限（同身份重连会顶替；显式退房发 BYE 才会立即摘除）");
                return;
            }
            RemoveClientAvatarsNow(clientId, reason, "显式退房（BYE）");
        }
        /// <summary>
        /// 断线即刻留存：把该客户端各角色的最新状态写进记录再走既有保存链，
        /// 断线时发生的事不因宽限期而丢失。
        /// </summary>
        private void CaptureClientRecordsNow(int clientId, string why) {
            // Each record key owned by this client is merged with its current avatar state by
            // CaptureForStorage. The existing record may be null when none is stored. Keys whose
            // capture returns null are skipped, and a single save runs at the end.
            int saved = 0;
            foreach (KeyValuePair<string, PlayerKey> pair in m_recordKeyOwner.ToArray()) {
                if (pair.Value.ClientId != clientId) {
                    continue;
                }
                NetworkPlayerRecord existing;
                m_records.TryGet(pair.Key, out existing);
                NetworkPlayerRecord converted = CaptureForStorage(pair.Value, existing);
                if (converted != null) {
                    m_records.Put(pair.Key, converted);
                    saved++;
                }
            }
            if (saved > 0) {
                m_records.SaveIfDirty();
                Warn("clientId=" + clientId.ToString() + " 断线：已立刻保存 " + saved.ToString()
                    + " 份角色记录（最后离线位置 / 最后睡觉复活点已写 LanriZoPlayers.xml）· " + (why ?? string.Empty));
            }
        }
        /// <summary>
        /// 每帧：断线宽限到期的客户端 → 摘角色（同身份重连顶替时条目已撤掉）。
        /// </summary>
        private void ProcessDeferredLeaves() {
            // Due ids are collected first and removed afterwards, because the dictionary cannot
            // change while it is enumerated. The list is allocated only when something is due.
            if (m_deferredLeaves.Count == 0) {
                return;
            }
            List<int> due = null;
            foreach (KeyValuePair<int, DeferredLeaveEntry> pair in m_deferredLeaves) {
                if (m_lastTickNow < pair.Value.DueTime) {
                    continue;
                }
                if (due == null) {
                    due = new List<int>();
                }
                due.Add(pair.Key);
            }
            if (due == null) {
                return;
            }
            for (int i = 0; i < due.Count; i++) {
                int clientId = due[i];
                DeferredLeaveEntry entry;
                if (m_deferredLeaves.TryGetValue(clientId, out entry)) {
                    m_deferredLeaves.Remove(clientId);
                    RemoveClientAvatarsNow(clientId, entry.Reason, "断线宽限期到（" + ((int)DisconnectGraceSeconds).ToString() + " 秒未重连）");
                }
            }
        }
        /// <summary>
        /// 摘掉某个客户端的全部角色 + 释放记录键占用 + 广播离开 + 广播新名单。
        /// </summary>
        private void RemoveClientAvatarsNow(int clientId, string reason, string why) {
            if (!m_attached) {
                return;
            }
            // The grace entry is dropped first so a later ProcessDeferredLeaves does not remove
            // this client a second time.
            this.m_deferredLeaves.Remove(clientId);
            string disconnectIdentity;
            // The identity is read now because it is removed from m_peerIdentities further down,
            // and the remove broadcasts still need it.
            m_peerIdentities.TryGetValue(clientId, out disconnectIdentity);
            List<PlayerKey> removedKeys = new List<PlayerKey>(4);
            // 挂起的（还没建角色的）加入请求也作废
            foreach (KeyValuePair<PlayerKey, PendingPeer> pending in m_pendingPeers.ToArray()) {
                if (pending.Key.ClientId == clientId) {
                    m_pendingPeers.Remove(pending.Key);
                }
            }
            // Each owned record is captured and saved before its key is released, so a rejoin
            // finds the latest state under the same record key.
            foreach (KeyValuePair<string, PlayerKey> indexed in m_recordKeyOwner.ToArray()) {
                if (indexed.Value.ClientId != clientId) {
                    continue;
                }
                NetworkPlayerRecord existing;
                m_records.TryGet(indexed.Key, out existing);
                NetworkPlayerRecord converted = CaptureForStorage(indexed.Value, existing);
                if (converted != null) {
                    m_records.Put(indexed.Key, converted);
                    m_records.SaveIfDirty();
                }
                m_recordKeyOwner.Remove(indexed.Key);
                removedKeys.Add(indexed.Value);
            }
            // Slot mappings add keys that had no record key. Those avatars are removed and
            // broadcast as well.
            foreach (KeyValuePair<PlayerKey, PeerSlot> mapped in m_peerSlots.ToArray()) {
                if (mapped.Key.ClientId != clientId) {
                    continue;
                }
                if (!removedKeys.Contains(mapped.Key)) {
                    removedKeys.Add(mapped.Key);
                }
                m_peerSlots.Remove(mapped.Key);
            }
            bool removedAnyAvatar = false;
            for (int i = 0; i < removedKeys.Count; i++) {
                PlayerKey key = removedKeys[i];
                if (m_spawner.Remove(key)) {
                    removedAnyAvatar = true;
                    m_avatarsRemoved++;
                    m_appliedAvatarSignatures.Remove(key);
                }
            }
            // 兜底：按 clientId 归属再扫一遍，防止留下幽灵角色
            foreach (PlayerKey key in m_spawner.Keys.ToArray()) {
                if (key.ClientId != clientId) {
                    continue;
                }
                if (m_spawner.Remove(key)) {
                    removedAnyAvatar = true;
                    m_avatarsRemoved++;
                    m_appliedAvatarSignatures.Remove(key);
                }
            }
            // m_removedClientAvatars counts clients that lost at least one avatar, while
            // m_avatarsRemoved counts individual avatars.
            if (removedAnyAvatar) {
                m_removedClientAvatars++;
            }
            m_peerIdentities.Remove(clientId);
            m_slotAwareClients.Remove(clientId);
            m_peerSlotCounts.Remove(clientId);
            m_slotsRegistered = CountRegisteredSlots();
            this.Warn("玩家端 clientId=" + clientId.ToString() + " 的通道已失效（" + (reason ?? string.Empty) + "）· " + (why ?? string.Empty) + " → " + (removedAnyAvatar ? ("已把它的 " + Math.Max(1, removedKeys.Count).ToString() + " 个本机角色从世界里摘掉（否则它们会停在最后一个已应用的位置上，重连后还会多出来）") : "本机没有它的联机角色（本来就没建起来，无需摘除）") + (removedKeys.Count <= 0 ? string.Empty : ("；角色记录已保存并释放 " + removedKeys.Count.ToString() + " 个记录键（重连可重新建角色）")));
            // One remove notice goes out per key, followed by a single roster broadcast.
            for (int i = 0; i < removedKeys.Count; i++) {
                BroadcastAvatarRemove(removedKeys[i], disconnectIdentity, reason);
            }
            this.BroadcastRoster("客户端离开", false);
        }
        /// <summary>
        /// 为每个挂起的客户端建客户端角色（按重试间隔），随后广播它的资料与名册
        /// </summary>
        private void CreatePendingHostAvatars(double now) {
            if (m_pendingPeers.Count <= 0) {
                return;
            }
            // Tick time is in seconds, while attempt times are stored in milliseconds. For
            // example, 12.5 s becomes 12500 ms.
            long nowMs = (long)(now * 1000.0);
            // The loop walks a snapshot because successful peers are removed from m_pendingPeers
            // inside it.
            foreach (PendingPeer peer in m_pendingPeers.Values.ToArray()) {
                if (nowMs - peer.LastAttemptMs < CreateRetryIntervalMs) {
                    continue;
                }
                peer.LastAttemptMs = nowMs;
                NetworkPlayerRecord record;
                if (!m_records.TryGet(peer.RecordKey, out record)) {
                    // 没有角色记录 → 只有握手资料完整时才建新记录；否则不建角色
                    if (peer.Profile == null || !IsCompleteProfile(peer.Profile)) {
                        this.ErrorOnce("record-missing:" + peer.Key.ToString(), "玩家键 " + peer.Key.ToString() + " 没有角色记录且资料不完整（" + LanriZo.Players.PlayerIdentity.Describe(peer.RecordKey) + "）→ 不建角色；客户端会收到 profile_required 并先创建角色");
                        continue;
                    }
                    record = CreateInitialPlayerRecord(peer.Profile);
                    m_records.Put(peer.RecordKey, record);
                    m_records.SaveIfDirty();
                    Info("为身份 " + LanriZo.Players.PlayerIdentity.Describe(peer.RecordKey) + " 建了新的角色记录（名字 " + record.Name + " · 性别 " + record.PlayerClass.ToString() + " · 皮肤 " + record.SkinName + "；资料来自客户端 Hello.profile）");
                }
                string avatarError;
                // On failure the peer stays pending with LastAttemptMs updated, so the next try
                // waits the retry interval. The log for it is rate-limited.
                if (!m_spawner.TryCreate(peer.Key, record.Name, peer.RecordKey, record, true, out avatarError)) {
                    ErrorRateLimited("avatar-pending:" + peer.Key.ToString(), "创建客户端角色失败（保留在挂起队列按 " + CreateRetryIntervalMs.ToString() + " ms 重试）：玩家键 " + peer.Key.ToString() + " · 记录键=" + LanriZo.Players.PlayerIdentity.Describe(peer.RecordKey) + " · 原因=" + avatarError);
                    continue;
                }
                m_createdClientAvatars++;
                m_avatarsCreated++;
                if (!string.IsNullOrEmpty(record.SkinName)) {
                    m_avatarAppearanceApplied++;
                }
                // 记录里的衣服为空时，用主机本机的衣服兜底并应用到角色上
                NetworkPlayerRecord stored = CaptureForStorage(peer.Key, record);
                if (stored != null && ClothesEmpty(stored.Clothes)) {
                    int[][] localClothes;
                    if (this.m_spawner.TryCaptureLocalHostClothes(out localClothes)) {
                        stored.Clothes = localClothes;
                        record.Clothes = localClothes;
                        {
                            PlayerProfileSnapshot fix = RecordToProfile(stored);
                            bool fixRebuild;
                            string fixError;
                            // A failed apply is only warned about when the spawner asks for a
                            // rebuild; other failures pass silently.
                            if (!this.m_spawner.TryApplyRemoteProfile(peer.Key, fix, out fixRebuild, out fixError) && fixRebuild) {
                                this.Warn("初始衣服兜底应用失败（需要重建角色）：" + fixError);
                            }
                        }
                    }
                }
                // 记录立刻收敛到角色当前状态
                if (stored != null) {
                    m_records.Put(peer.RecordKey, stored);
                }
                this.m_records.SaveIfDirty();
                m_pendingPeers.Remove(peer.Key);
                PeerSlot mapping = this.EnsurePeerSlot(peer.Key);
                // The broadcast profile comes from the captured record, or from the record used
                // for creation when the capture returned null.
                mapping.Profile = RecordToProfile(stored ?? record);
                if (string.IsNullOrEmpty(mapping.RecordKey)) {
                    mapping.RecordKey = peer.RecordKey;
                }
                this.Info("已创建客户端角色：玩家键 " + peer.Key.ToString() + " · 名字=" + record.Name + " · 性别=" + record.PlayerClass.ToString() + " · 皮肤=" + record.SkinName + " · 记录键=" + LanriZo.Players.PlayerIdentity.Describe(peer.RecordKey));
                // 广播这一个角色的资料
                this.BroadcastProfile(peer.Key, mapping.Profile, false, null);
                // 再广播名册，客户端据此拿到确定的显示名
                this.BroadcastRoster("客户端角色已创建", false);
            }
        }
    }
}
