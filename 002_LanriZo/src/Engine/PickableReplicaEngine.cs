/*
 * Keeps pickables and projectiles consistent between a host and its clients. On the host it gives
 * each live entity a stable integer id and captures its state on each pass, and it runs client
 * requests for pickup, drop, block-break drops and weapon fire against the avatar's authoritative
 * inventory. On a client it turns received states into local presentation entities, smooths them
 * every tick, and removes entities the local engine spawned by itself. Pump must run each frame
 * before anything else: it detects the project, reads the host/client role from the terrain shell,
 * hooks the pickables and projectiles subsystems, and wires their shells back to this object. A
 * project or role change wipes every id, replica and cached list. Each public entry point checks
 * m_clientReplica first, so a call made in the wrong role returns a reason string instead of
 * acting, and exceptions inside host request handling become explicit refusals.
 */
using System;
using System.Collections.Generic;
using Engine;
using GameEntitySystem;
using Game;
using SuAPI;
using LanriZo.Net;

namespace LanriZo.Engine
{
    /// <summary>
    /// One object serves as the replica port and as the sink for keyboard drops, host block drops,
    /// UI drops and pickup-window callbacks. Which of these paths does any work depends on
    /// m_clientReplica: host paths refuse with "not-host" on a client, and client paths refuse with
    /// "not-client-replica" on the host.
    /// </summary>
    public sealed class PickableReplicaEngine : LanriZo.Modules.IEntityReplicaPort, IEntityDropInputSink, IHostBlockDropSink, IUiDropSink, LanriZo.Modules.IPickupHostWindowSink
    {
        /// <summary>
        /// Squared distance 0.0004, which is 0.02 units. A pickable that moved less than this
        /// between two host captures counts as resting, and a client replica whose consecutive
        /// targets are this close counts as settled. TryCaptureHostProjectiles compares a squared
        /// speed against the same bound, so a projectile slower than 0.02 units per second is
        /// flagged stuck.
        /// </summary>
        private const float RestingPositionEpsilonSquared = 0.0004f;
        /// <summary>
        /// Looks up avatar PlayerData by client id and finds the local player. The constructor does
        /// not check it for null, and every path that uses it either checks it first and refuses,
        /// or skips the work.
        /// </summary>
        private readonly NetworkAvatarSpawner m_spawner;
        private readonly MultiplayerComponentExtensions m_components;
        /// <summary>
        /// Decides whether a claimed reach and a measured distance are acceptable. Pickup, drop and
        /// fire requests all pass through it, each with its own measuring points.
        /// </summary>
        private readonly InteractionReachGate m_reachGate;
        /// <summary>
        /// Reflection helper. The constructor uses it to bind ComponentInput.m_playerInput, and
        /// TryGetPickableList and TryGetProjectileList use it to read the engine's private live
        /// lists, so replicas can be taken out of those lists at once.
        /// </summary>
        private readonly IModParentField m_parentField;
        private readonly LanriZo.Modules.IModuleDiagnostics m_diagnostics;
        /// <summary>
        /// Tag passed to every diagnostics call. A null or empty ownerId falls back to
        /// "entity-replication".
        /// </summary>
        private readonly string m_ownerId;
        /// <summary>
        /// Ref accessor to the private player-input field of a ComponentInput. TryAcceptDrop writes
        /// Drop = false through it.
        /// </summary>
        private readonly ModFieldRef<ComponentInput, PlayerInput> m_inputRef;
        /// <summary>
        /// Outgoing request channel on a client. While it is null, every drop and fire submission
        /// fails with "no-request-sink", and the item stays in the local inventory.
        /// </summary>
        private LanriZo.Modules.IEntityRequestSink m_requestSink;
        /// <summary>
        /// The input extension whose DropSink currently points at this object. UpdateDropInput sets
        /// it, and DetachDropInput clears it.
        /// </summary>
        private SuComponentInputExtension m_dropInput;
        /// <summary>
        /// Stops UpdateDropInput from calling LogProblemOnce again on every pump once the missing
        /// input extension has been reported.
        /// </summary>
        private bool m_dropInputInjectionMissingLogged;
        /// <summary>
        /// Diagnostic counters from here on are only incremented and then reported by Describe or
        /// by the public getters. No code branches on their values.
        /// </summary>
        private long m_dropIntentSubmissions;
        private long m_dropIntentFailures;
        private long m_fireIntentSubmissions;
        private long m_fireIntentFailures;
        private long m_dropAccepted;
        private long m_dropRejected;
        private long m_fireAccepted;
        private long m_fireRejected;
        private long m_uiDropIntents;
        private long m_uiDropSubmitFailures;
        private long m_uiDropLocalPickableCancelled;
        private long m_dropPhantomSuppressed;
        private long m_uiDropPhantomUnmatched;
        /// <summary>
        /// Per-slot copy of the local inventory taken by CaptureUiDropInventorySnapshot.
        /// TryHandleLocalPickableAdded uses it to find which slot a locally spawned pickable came
        /// from. The valid flag makes each snapshot answer at most one pickable.
        /// </summary>
        private int[] m_localInventorySnapshotValues;
        private int[] m_localInventorySnapshotCounts;
        private bool m_localInventorySnapshotValid;
        /// <summary>
        /// Reach of the local player, computed by EngineReach each time it is read.
        /// </summary>
        public float LocalReach { get { return EngineReach.LocalReach(); } }
        /// <summary>
        /// Last warning time in milliseconds for each LogRateLimited key. It is cleared as a whole
        /// once it holds more than 512 keys.
        /// </summary>
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Keys already logged by LogOnce and LogProblemOnce, which share this set.
        /// ResetEngineState does not clear it, so such a key logs at most once for the lifetime of
        /// this object.
        /// </summary>
        private readonly HashSet<string> m_loggedOnce = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Host-side random source for arrow and pellet spread and for throwable spin. Clients
        /// never choose these values.
        /// </summary>
        private readonly global::Engine.Random m_requestRandom = new global::Engine.Random();
        /// <summary>
        /// Reused output list for Block.GetDropValues in TryPrepareBlockDrops. It is cleared before
        /// each call and on reset.
        /// </summary>
        private readonly List<BlockDropValue> m_dropScratch = new List<BlockDropValue>();
        private const int ProblemLogMs = 5000;
        /// <summary>
        /// Host table of pickup grace. Pickables spawned by a client's drop or block break are
        /// registered here with that client id and the real time. TryAcquire consults CanAcquire,
        /// TryCaptureHostPickables prunes the table, and RemoveHostPickable forgets an entry.
        /// </summary>
        private readonly PickupGraceTable m_dropGrace = new PickupGraceTable();
        /// <summary>
        /// Client table of locally spawned pickables, filled by CullForeignClientPickables with
        /// their contents and position for 5 seconds. TryClaimOwnDropGrace matches incoming host
        /// states against it, and TickClient prunes it.
        /// </summary>
        private readonly OwnDropPredictionTable m_ownDropPredictions = new OwnDropPredictionTable();
        private Project m_project;
        private SubsystemPickables m_pickables;
        private SubsystemProjectiles m_projectiles;
        private SubsystemTerrain m_terrainSubsystem;
        private SubsystemBlockBehaviors m_blockBehaviors;
        /// <summary>
        /// The pickables subsystem cast to the project's shell type. It is null when the shell was
        /// not injected, and then none of the shell wiring in Pump happens.
        /// </summary>
        private SuSubsystemPickables m_pickableShell;
        /// <summary>
        /// True on a client, read from SuSubsystemTerrain.ClientReplica in RefreshInputBinding. It
        /// selects which half of this class does any work.
        /// </summary>
        private bool m_clientReplica;
        /// <summary>
        /// Set only while TryApplyPickable calls AddPickable. TryHandleLocalPickableAdded checks
        /// it, so a replica being created is not mistaken for an item the player dragged out of the
        /// UI.
        /// </summary>
        private bool m_applyingNetworkPickable;
        private long m_blockDropsSpawned;
        private long m_pickupGraceBlocked;
        private long m_dropSpawnVelocity;
        private long m_dropSpawnFailures;
        private long m_dropPrepareFailures;
        /// <summary>
        /// Generation stamp of the latest host capture. Each capture increments it, and any id
        /// whose stamp lags behind is pruned at the end of that capture.
        /// </summary>
        private long m_pickableGeneration;
        private long m_projectileGeneration;
        /// <summary>
        /// True between BeginPickupWindow and EndPickupWindow. OnHostPickableRemoved records
        /// removals only while it is set.
        /// </summary>
        private bool m_pickupWindowActive;
        private List<AvatarInventorySnapshot> m_windowAvatarInventories;
        /// <summary>
        /// Cached reference to the engine's private projectile list, together with the subsystem it
        /// was read from. The list is re-read whenever the subsystem instance differs from the
        /// owner.
        /// </summary>
        private List<Game.Projectile> m_projectileList;
        private Game.SubsystemProjectiles m_projectileListOwner;
        private List<Game.Pickable> m_pickableList;
        private Game.SubsystemPickables m_pickableListOwner;
        /// <summary>
        /// Host id maps. An entry in m_pickableKeys holds the pickable's id and the generation of
        /// the last capture that saw it, and m_pickableById is the reverse lookup that TryAcquire
        /// uses to resolve a requested id.
        /// </summary>
        private readonly Dictionary<Game.Pickable, HostKey> m_pickableKeys = new Dictionary<Game.Pickable, HostKey>();
        private readonly Dictionary<int, Game.Pickable> m_pickableById = new Dictionary<int, Game.Pickable>();
        /// <summary>
        /// Position last published for each pickable id. The next capture compares against it to
        /// decide whether to send zero velocity for a resting pickable.
        /// </summary>
        private readonly Dictionary<int, global::Engine.Vector3> m_publishedPickablePositions = new Dictionary<int, global::Engine.Vector3>();
        private readonly Dictionary<Game.Projectile, HostKey> m_projectileKeys = new Dictionary<Game.Projectile, HostKey>();
        private readonly Dictionary<int, Game.Projectile> m_projectileById = new Dictionary<int, Game.Projectile>();
        /// <summary>
        /// Hint for the next id. NextId starts its search from here and skips values that are still
        /// in use.
        /// </summary>
        private int m_nextPickableId = 1;
        private int m_nextProjectileId = 1;
        private long m_hostCaptures;
        private long m_idAssignments;
        private long m_replicasCreated;
        private long m_replicasUpdated;
        private long m_replicasRemoved;
        private long m_applyFailures;
        private long m_acquireAccepted;
        private long m_acquireRejected;
        private long m_hostNativePickups;
        private long m_hostNativePickupFaults;
        private long m_avatarsInjected;
        private long m_projectileListFailures;
        private long m_pickableListFailures;
        private long m_foreignProjectilesRemoved;
        private long m_foreignPickablesRemoved;
        private long m_fireSpawnAtHost;
        private long m_fireSpawnCollided;
        private long m_dropPredictionCulled;
        private long m_dropPredictionDeferred;
        /// <summary>
        /// Monotonic counter stamped into every inventory outcome through CurrentInventoryVersion,
        /// so that a receiver can order the deltas it gets.
        /// </summary>
        private int m_inventoryVersion;

        /// <summary>
        /// Client replicas keyed by host id. Each entry holds the local entity and the latest host
        /// target it is steered toward.
        /// </summary>
        private readonly Dictionary<int, ClientPickableReplica> m_clientPickables = new Dictionary<int, ClientPickableReplica>();
        private readonly Dictionary<int, ClientProjectileReplica> m_clientProjectiles = new Dictionary<int, ClientProjectileReplica>();
        /// <summary>
        /// Pickables the engine removed while the pickup window was open. EndPickupWindow
        /// attributes each inventory change to the nearest of these.
        /// </summary>
        private readonly List<Game.Pickable> m_windowRemovedPickables = new List<Game.Pickable>();
        /// <summary>
        /// Drops this client has just submitted: value, count, spawn position and a 3 second
        /// expiry. They are capped at 16 entries, and CullForeignClientPickables uses them to defer
        /// culling local copies.
        /// </summary>
        private readonly List<PendingDropPrediction> m_recentDropPredictions = new List<PendingDropPrediction>();

        /// <summary>
        /// The components, reachGate and parentField arguments are required and throw
        /// ArgumentNullException when null. The spawner and the diagnostics may be null. A failure
        /// to bind the player-input field is rethrown as InvalidOperationException, so an instance
        /// never exists without m_inputRef.
        /// </summary>
        public PickableReplicaEngine(NetworkAvatarSpawner spawner, IModParentField parentField, LanriZo.Modules.IModuleDiagnostics diagnostics, string ownerId, InteractionReachGate reachGate, MultiplayerComponentExtensions components)
        {
            m_spawner = spawner;
            m_components = components ?? throw new ArgumentNullException("components");
            m_reachGate = reachGate ?? throw new ArgumentNullException("reachGate");
            m_parentField = parentField ?? throw new ArgumentNullException("parentField");
            m_diagnostics = diagnostics;
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "entity-replication" : ownerId;
            try
            {
                m_inputRef = m_parentField.BindFieldRef<ComponentInput, PlayerInput>("m_playerInput");
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("无法绑定 ComponentInput.m_playerInput：客户端丢弃请求无法在本地扣除之前拦截（引擎版本不匹配？）", e);
            }
        }

        /// <summary>
        /// Raised by EndPickupWindow with the avatar's client id and an outcome built from the
        /// changed inventory slots. An exception thrown by a handler is caught, counted and logged
        /// once, and the pickup itself stays applied.
        /// </summary>
        public event Action<int, LanriZo.Modules.PickableAcquireOutcome> HostNativePickup;

        public bool IsClientReplica { get { return m_clientReplica; } }

        /// <summary>
        /// True only once the project and both entity subsystems have been found by Pump.
        /// </summary>
        public bool IsReplicaReady { get { return m_project != null && m_pickables != null && m_projectiles != null; } }

        public LanriZo.Modules.IEntityRequestSink RequestSink { get { return m_requestSink; } set { m_requestSink = value; } }

        public long ForeignPickablesRemoved { get { return m_foreignPickablesRemoved; } }

        public long FireSpawnAtHost { get { return m_fireSpawnAtHost; } }

        public long FireSpawnCollided { get { return m_fireSpawnCollided; } }

        public long DropPredictionCulled { get { return m_dropPredictionCulled; } }

        public long DropPredictionDeferred { get { return m_dropPredictionDeferred; } }

        public long ForeignProjectilesRemoved { get { return m_foreignProjectilesRemoved; } }

        /// <summary>
        /// Plays the local sound and visual effect for a fire event relayed from elsewhere. Kind 1
        /// plays the throw sound. Kind 2 plays the bow. Kind 3 plays the bow sound plus the
        /// crossbow sound with the crossbow flag. Kind 4 plays the musket. Each sound is also
        /// reported to SoundCover when it is set. Unknown kinds return false with "kind-unknown-N".
        /// </summary>
        public bool TryPresentWeaponFire(in WeaponFireEventData fire, out string reason)
        {
            reason = null;
            if (m_project == null)
            {
                reason = "no-project";
                return false;
            }
            switch (fire.Kind)
            {
                case 1:
                    SoundCover?.CoverPlayedSoundRange("Audio/Throw", fire.Position, 0.2f, 0.3f, 2f, 1, "weapon-fire");
                    ProjectileFirePresentation.PlayThrow(m_project, null, fire.Position);
                    return true;
                case 2:
                    SoundCover?.CoverPlayedSound("Audio/Bow", fire.Position, 1f, 3f, 1, "weapon-fire");
                    ProjectileFirePresentation.PlayBow(m_project, fire.Position, false);
                    return true;
                case 3:
                    SoundCover?.CoverPlayedSound("Audio/Bow", fire.Position, 1f, 3f, 1, "weapon-fire");
                    SoundCover?.CoverPlayedSound("Audio/CrossbowBoing", fire.Position, 1f, 3f, 1, "weapon-fire");
                    ProjectileFirePresentation.PlayBow(m_project, fire.Position, true);
                    return true;
                case 4:
                    // A misfire uses the misfire sound with a range of 3, while a shot uses the
                    // fire sound with a range of 10. The same misfire flag goes on to the visual
                    // presentation.
                    SoundCover?.CoverPlayedSound(fire.Misfire ? "Audio/MusketMisfire" : "Audio/MusketFire", fire.Position, 1f, fire.Misfire ? 3f : 10f, 1, "weapon-fire");
                    ProjectileFirePresentation.PlayMusketPresentation(m_project, fire.Position, fire.Direction, fire.Misfire);
                    return true;
                default:
                    reason = "kind-unknown-" + fire.Kind;
                    return false;
            }
        }

        /// <summary>
        /// Plays the pickable-collected sound at a relayed position. It refuses when there is no
        /// project, when PickupSoundPolicy rejects the position, or when the audio subsystem is
        /// missing, so nothing plays at an invalid spot.
        /// </summary>
        public bool TryPresentPickupSound(in PickupSoundEventData sound, out string reason)
        {
            reason = null;
            if (m_project == null)
            {
                reason = "no-project";
                return false;
            }
            if (!PickupSoundPolicy.IsValidPosition(sound.Position))
            {
                reason = "pickup-sound-position-invalid";
                return false;
            }
            SubsystemAudio audio = m_project.FindSubsystem<SubsystemAudio>(false);
            if (audio == null)
            {
                reason = "no-subsystem-audio";
                return false;
            }
            audio.PlaySound("Audio/PickableCollected", 0.7f, -0.4f, sound.Position, 2f, false);
            SoundCover?.CoverPlayedSound("Audio/PickableCollected", sound.Position, 0.7f, 2f, 1, "pickup-sound");
            return true;
        }

        /// <summary>
        /// Prefers the first listener position of the audio subsystem. When there are no listeners
        /// it falls back to the local player's body position. It fails with "no-listener" only when
        /// neither source is available.
        /// </summary>
        public bool TryGetAudioListenerPosition(out global::Engine.Vector3 position, out string reason)
        {
            position = global::Engine.Vector3.Zero;
            reason = null;
            Project project = m_project;
            if (project == null)
            {
                reason = "no-project";
                return false;
            }
            SubsystemAudio audio = project.FindSubsystem<SubsystemAudio>(false);
            if (audio != null)
            {
                ReadOnlyList<global::Engine.Vector3> listeners = audio.ListenerPositions;
                if (listeners.Count > 0)
                {
                    position = listeners[0];
                    return true;
                }
            }
            PlayerData localData;
            string localReason;
            if (m_spawner != null && m_spawner.TryGetLocalPlayer(project, out localData, out localReason))
            {
                ComponentPlayer player = localData?.ComponentPlayer;
                if (player?.ComponentBody != null)
                {
                    position = player.ComponentBody.Position;
                    return true;
                }
                reason = "local-player-body-missing";
                return false;
            }
            reason = "no-listener";
            return false;
        }

        /// <summary>
        /// Lists every remote avatar for sound routing. An avatar whose cell cannot be found is
        /// still added, with hasCell false and the cell left as TryGetAvatarCell returned it. The
        /// list is cleared first, and the method returns false only when there are no client ids.
        /// </summary>
        public bool TryCollectPlayerPeers(List<RemoteSoundPeer> target, out string reason)
        {
            reason = null;
            if (target == null)
            {
                reason = "target-null";
                return false;
            }
            target.Clear();
            if (m_spawner == null)
            {
                reason = "no-spawner";
                return false;
            }
            int count = 0;
            foreach (int clientId in m_spawner.ClientIds)
            {
                global::Engine.Vector3 cell;
                string cellReason;
                bool hasCell = m_spawner.TryGetAvatarCell(clientId, out cell, out cellReason);
                target.Add(new RemoteSoundPeer(clientId, hasCell, cell));
                count++;
            }
            if (count == 0)
            {
                reason = "no-avatars";
            }
            return count > 0;
        }

        /// <summary>
        /// Optional receiver for sounds that this object plays. Every call through it uses ?. so a
        /// null value simply skips the report.
        /// </summary>
        public LanriZo.Modules.IHostSoundCoverPort SoundCover { get; set; }
        /// <summary>
        /// UI drop interception is active exactly when this instance acts as a client replica.
        /// </summary>
        public bool IsUiDropInterceptionClient { get { return m_clientReplica; } }

        public long UiDropIntents { get { return m_uiDropIntents; } }

        public long UiDropSubmitFailures { get { return m_uiDropSubmitFailures; } }

        public long UiDropLocalPickableCancelled { get { return m_uiDropLocalPickableCancelled; } }

        public long DropPhantomSuppressed { get { return m_dropPhantomSuppressed; } }

        public long UiDropPhantomUnmatched { get { return m_uiDropPhantomUnmatched; } }

        /// <summary>
        /// Per-frame binding step. RefreshInputBinding runs first because a project or role change
        /// calls ResetEngineState, which nulls m_pickables and m_projectiles. The comparisons below
        /// then see a different subsystem and rehook it in the same pump.
        /// </summary>
        public void Pump()
        {
            Project project = Game.GameManager.Project;
            RefreshInputBinding(project);
            if (project == null)
            {
                return;
            }
            SubsystemPickables pickables = project.FindSubsystem<SubsystemPickables>(false);
            // A new pickables subsystem invalidates every id, the cached list and the published
            // positions, because they all refer to entities of the old instance. PickableRemoved
            // moves to the new instance so that pickup windows keep seeing removals.
            if (pickables != m_pickables)
            {
                if (m_pickables != null)
                {
                    try { m_pickables.PickableRemoved -= OnHostPickableRemoved; }
                    catch (Exception) { /* 旧子系统已被引擎释放，忽略 */ }
                }
                m_pickables = pickables;
                m_pickableShell = pickables as SuSubsystemPickables;
                m_pickableList = null;
                m_pickableListOwner = null;
                m_pickableById.Clear();
                m_pickableKeys.Clear();
                m_publishedPickablePositions.Clear();
                if (pickables != null)
                {
                    try { pickables.PickableRemoved += OnHostPickableRemoved; }
                    catch (Exception) { /* 挂接失败时忽略 */ }
                }
                Log("已挂接拾取物子系统：" + (pickables == null ? "缺失（注入可能未生效）" : pickables.GetType().Name));
                if (pickables != null && !(pickables is SuSubsystemPickables))
                {
                    LogProblemOnce("pickable-shell-missing", (m_clientReplica ? "客户端" : "主机") + "没有注入 SuSubsystemPickables（当前：" + pickables.GetType().Name + "）→ " + (m_clientReplica ? "引擎会本地拾取主机物品" : "远端化身会被引擎原生拾取（绕过请求链）") + "；请检查 Game.SubsystemPickables 注入");
                }
            }
            SubsystemProjectiles projectiles = project.FindSubsystem<SubsystemProjectiles>(false);
            // Same rebinding for projectiles. Projectiles have no removal event, so only the ids
            // and the list cache are reset.
            if (projectiles != m_projectiles)
            {
                m_projectiles = projectiles;
                SuSubsystemProjectiles shell = m_projectiles as SuSubsystemProjectiles;
                if (shell != null)
                {
                    shell.Replica = this;
                }
                m_projectileList = null;
                m_projectileListOwner = null;
                m_projectileById.Clear();
                m_projectileKeys.Clear();
                Log("已挂接投射物子系统：" + (projectiles == null ? "缺失（注入可能未生效）" : projectiles.GetType().Name));
                if (projectiles != null && !(projectiles is SuSubsystemProjectiles))
                {
                    LogProblemOnce("projectile-shell-missing", (m_clientReplica ? "客户端" : "主机") + "没有注入 SuSubsystemProjectiles（当前：" + projectiles.GetType().Name + "）→ " + (m_clientReplica ? "引擎会在客户端跑投射物模拟（写地形 / 伤人 / 生成掉落物）" : "主机投射物照常模拟") + "；请检查注入");
                }
            }
            // 每次都重新挂接投射物壳（主机与客户端都需要）
            SuSubsystemProjectiles hostShell = m_projectiles as SuSubsystemProjectiles;
            if (hostShell != null)
            {
                hostShell.Replica = this;
            }
            SubsystemTerrain terrain = project.FindSubsystem<SubsystemTerrain>(false);
            // The block behaviors are looked up again together with the terrain, because
            // TryPrepareBlockDrops needs both. A host with either one missing only logs here, and
            // its block-drop requests then refuse later.
            if (terrain != m_terrainSubsystem)
            {
                m_terrainSubsystem = terrain;
                m_blockBehaviors = project.FindSubsystem<SubsystemBlockBehaviors>(false);
                if (!m_clientReplica)
                {
                    // 主机侧缺地形服务则方块销毁补掉落这条链走不通
                    if (terrain == null || m_blockBehaviors == null)
                    {
                        LogProblemOnce("host-drop-subsystem-missing", "主机没有挂接 SubsystemTerrain / SubsystemBlockBehaviors（当前：" + (terrain == null ? "terrain=null" : "terrain=" + terrain.GetType().Name) + " / " + (m_blockBehaviors == null ? "blockBehaviors=null" : "blockBehaviors=" + m_blockBehaviors.GetType().Name) + "）→ 客户端编辑销毁方块时无法补生成掉落（会明确计 dropFromEditSkipped）");
                    }
                }
            }
            // Retried on every pump while still missing, even when the terrain has not changed, so
            // that a subsystem added later is picked up.
            if (m_blockBehaviors == null)
            {
                m_blockBehaviors = project.FindSubsystem<SubsystemBlockBehaviors>(false);
            }
            // The shell is rewired on every pump. On the host it gets this object as its
            // pickup-window sink and an avatar provider that feeds remote avatars into the
            // engine's own pickup scan. On a client both are null, so pickups there stay
            // presentation only.
            if (m_pickableShell != null)
            {
                m_pickableShell.ParentField = m_parentField;
                m_pickableShell.Replica = this;
                m_pickableShell.AvatarPlayersProvider = m_clientReplica ? null : new Func<IEnumerable<ComponentPlayer>>(EnumerateAvatarPlayers);
                m_pickableShell.PickupWindowSink = m_clientReplica ? null : this;
                LogOnce("pickup-window-wired", "拾取窗口挂接：clientReplica=" + m_clientReplica + " provider=" + (!m_clientReplica) + " suppressor=" + (!m_clientReplica) + " window=" + (!m_clientReplica) + "（主机=把化身注入引擎拾取循环原生拾取；客户端=纯表现）");
            }
            // The local player can appear after the project does, so the drop interception is
            // evaluated again at the end of every pump.
            UpdateDropInput(project);
        }

        /// <summary>
        /// Detects a project change or a role change and resets all engine state on either one,
        /// before the new value is stored. The role is read from the terrain shell: a missing shell
        /// or a false flag means host.
        /// </summary>
        internal void RefreshInputBinding(Project project)
        {
            if (project != m_project)
            {
                ResetEngineState("project-change");
                m_project = project;
            }
            if (project == null)
            {
                return;
            }
            SuSubsystemTerrain shell = project.FindSubsystem<SubsystemTerrain>(false) as SuSubsystemTerrain;
            bool clientReplica = shell != null && shell.ClientReplica;
            if (clientReplica != m_clientReplica)
            {
                ResetEngineState("role-change");
                m_clientReplica = clientReplica;
            }
            UpdateDropInput(project);
        }

        /// <summary>
        /// 丢弃（Z）的客户端拦截与挂接。只在客户端平面生效；拦截在引擎本地扣除之前发生，成功检查时物品不会被扣。
        /// </summary>
        private void UpdateDropInput(Project project)
        {
            // On the host, or before the local player and its input exist, any earlier
            // interception is detached, so a keyboard drop falls back to the engine's own
            // handling.
            if (!m_clientReplica)
            {
                DetachDropInput();
                return;
            }
            if (project == null || m_spawner == null)
            {
                DetachDropInput();
                return;
            }
            PlayerData playerData;
            string reason;
            ComponentPlayer player = null;
            if (m_spawner.TryGetLocalPlayer(project, out playerData, out reason))
            {
                player = playerData?.ComponentPlayer;
            }
            ComponentInput input = player?.Entity?.FindComponent<ComponentInput>();
            if (input == null)
            {
                DetachDropInput();
                return;
            }
            SuComponentInputExtension bound;
            // Without the multiplayer extension on this input, the drop cannot be intercepted
            // before the engine deducts the item. This is reported once and the interception stays
            // detached.
            if (!m_components.TryGetInput(input, out bound))
            {
                if (!m_dropInputInjectionMissingLogged)
                {
                    m_dropInputInjectionMissingLogged = true;
                    LogProblemOnce("drop-input-injection-missing", "客户端无法取得 ComponentInput 的联机附加 controller（当前：" + input.GetType().Name + "）→ 丢弃无法在本地扣除之前拦截，物品可能被引擎原生掉落 + 清理（请检查 原类型替换/附加注册状态）");
                }
                DetachDropInput();
                return;
            }
            // A different extension instance means the local player's input was replaced. The old
            // one is detached first, so it no longer forwards drops here.
            if (bound != m_dropInput)
            {
                DetachDropInput();
                m_dropInput = bound;
            }
            bound.DropSink = this;
        }

        /// <summary>
        /// Clears the sink only if it still points at this object, so a sink that some other code
        /// installed later is left alone.
        /// </summary>
        private void DetachDropInput()
        {
            if (m_dropInput == null)
            {
                return;
            }
            if (m_dropInput.DropSink == this)
            {
                m_dropInput.DropSink = null;
            }
            m_dropInput = null;
        }

        /// <summary>
        /// Returns the engine to its unbound state. It removes every client replica from the world,
        /// forgets all host ids and caches, restarts id numbering at 1, and clears the grace and
        /// prediction tables. Counters, logged-once keys, the request sink and SoundCover are kept.
        /// The caller stores the new project or role afterwards.
        /// </summary>
        private void ResetEngineState(string reason)
        {
            DetachDropInput();
            RemoveAllClientReplicas(reason);
            m_pickableKeys.Clear();
            m_pickableById.Clear();
            m_publishedPickablePositions.Clear();
            m_projectileKeys.Clear();
            m_projectileById.Clear();
            m_pickableGeneration = 0L;
            m_projectileGeneration = 0L;
            m_nextPickableId = 1;
            m_nextProjectileId = 1;
            m_projectileList = null;
            m_projectileListOwner = null;
            m_pickableList = null;
            m_pickableListOwner = null;
            m_pickables = null;
            m_projectiles = null;
            m_pickableShell = null;
            m_terrainSubsystem = null;
            m_blockBehaviors = null;
            m_dropScratch.Clear();
            m_dropGrace.Clear();
            m_ownDropPredictions.Clear();
            m_recentDropPredictions.Clear();
        }

        /// <summary>
        /// Host snapshot of every live pickable. It increments the generation, stamps each pickable
        /// seen, and prunes ids of pickables no longer present, so a pickable keeps its id for
        /// exactly as long as it keeps appearing in captures. Expired grace entries are dropped
        /// first, using real time.
        /// </summary>
        public bool TryCaptureHostPickables(List<PickableStateData> target, out string reason)
        {
            target.Clear();
            if (m_clientReplica)
            {
                reason = "client-replica";
                return false;
            }
            if (m_pickables == null)
            {
                reason = "no-pickables-subsystem";
                return false;
            }
            m_hostCaptures++;
            m_pickableGeneration++;
            m_dropGrace.Prune(global::Engine.Time.RealTime);
            ReadOnlyList<Game.Pickable> list = m_pickables.Pickables;
            for (int i = 0; i < list.Count; i++)
            {
                Game.Pickable pickable = list[i];
                if (pickable == null || pickable.ToRemove)
                {
                    continue;
                }
                int replicaId = EnsurePickableId(pickable);
                global::Engine.Vector3 velocity = pickable.Velocity;
                // 已静止且不在飞向玩家：不再发布上一帧的速度
                global::Engine.Vector3 previous;
                // Example: last published at (1, 2, 3) and now at (1, 2, 3.01), a squared distance
                // of 0.0001, which is below 0.0004. The velocity is sent as zero, so clients do
                // not extrapolate a resting item. A pickable flying toward a player always keeps
                // its velocity.
                if (!pickable.FlyToPosition.HasValue && m_publishedPickablePositions.TryGetValue(replicaId, out previous) && global::Engine.Vector3.DistanceSquared(previous, pickable.Position) < RestingPositionEpsilonSquared)
                {
                    velocity = global::Engine.Vector3.Zero;
                }
                // The published position is stored after the comparison, so the next capture
                // compares against this capture's position.
                m_publishedPickablePositions[replicaId] = pickable.Position;
                bool hasStuck = pickable.StuckMatrix.HasValue;
                global::Engine.Vector3 stuckPosition = global::Engine.Vector3.Zero;
                global::Engine.Quaternion stuckRotation = global::Engine.Quaternion.Identity;
                if (hasStuck)
                {
                    global::Engine.Matrix stuck = pickable.StuckMatrix.Value;
                    stuckPosition = stuck.Translation;
                    stuckRotation = global::Engine.Quaternion.CreateFromRotationMatrix(stuck);
                }
                // The fly-to target is sent with a flag, and a zero vector when there is none.
                target.Add(new PickableStateData(replicaId, 0, pickable.Value, pickable.Count, pickable.Position, velocity, hasStuck, stuckPosition, stuckRotation, pickable.FlyToPosition.HasValue, pickable.FlyToPosition.HasValue ? pickable.FlyToPosition.Value : global::Engine.Vector3.Zero, -1));
            }
            PrunePickableKeys();
            reason = null;
            return true;
        }

        /// <summary>
        /// Host only. Every live projectile with its stable id and owner; a projectile that has
        /// come to rest is flagged stuck so clients hold it in place instead of extrapolating.
        /// </summary>
        public bool TryCaptureHostProjectiles(List<ProjectileStateData> target, out string reason)
        {
            target.Clear();
            if (m_clientReplica)
            {
                reason = "client-replica";
                return false;
            }
            if (m_projectiles == null)
            {
                reason = "no-projectiles-subsystem";
                return false;
            }
            m_projectileGeneration++;
            ReadOnlyList<Game.Projectile> list = m_projectiles.Projectiles;
            for (int i = 0; i < list.Count; i++)
            {
                Game.Projectile projectile = list[i];
                if (projectile == null || projectile.ToRemove)
                {
                    continue;
                }
                int replicaId = EnsureProjectileId(projectile);
                // The squared speed is compared with 0.0004, so a projectile slower than 0.02
                // units per second is sent as stuck and clients hold it still.
                bool stuck = projectile.Velocity.LengthSquared() < RestingPositionEpsilonSquared;
                target.Add(new ProjectileStateData(replicaId, 0, projectile.Value, projectile.Position, projectile.Velocity, projectile.Rotation, projectile.AngularVelocity, ResolveOwnerClientId(projectile), stuck, projectile.IsIncendiary, projectile.TrailOffset));
            }
            // As with pickables, only projectiles skipped this capture lose their ids.
            PruneProjectileKeys();
            reason = null;
            return true;
        }

        /// <summary>
        /// Returns the pickable's existing id and refreshes its generation. Otherwise it allocates
        /// a new id and records it in both maps. HostKey is a struct, so the updated copy has to be
        /// written back into the dictionary.
        /// </summary>
        private int EnsurePickableId(Game.Pickable pickable)
        {
            HostKey existing;
            if (m_pickableKeys.TryGetValue(pickable, out existing))
            {
                existing.Generation = m_pickableGeneration;
                m_pickableKeys[pickable] = existing;
                return existing.Id;
            }
            int id = NextId(ref m_nextPickableId, m_pickableById);
            m_pickableKeys[pickable] = new HostKey { Id = id, Generation = m_pickableGeneration };
            m_pickableById[id] = pickable;
            m_idAssignments++;
            return id;
        }

        private int EnsureProjectileId(Game.Projectile projectile)
        {
            HostKey existing;
            if (m_projectileKeys.TryGetValue(projectile, out existing))
            {
                existing.Generation = m_projectileGeneration;
                m_projectileKeys[projectile] = existing;
                return existing.Id;
            }
            int id = NextId(ref m_nextProjectileId, m_projectileById);
            m_projectileKeys[projectile] = new HostKey { Id = id, Generation = m_projectileGeneration };
            m_projectileById[id] = projectile;
            m_idAssignments++;
            return id;
        }

        /// <summary>
        /// Returns the first unused id at or after next, within 1 to 1000000, wrapping back to 1
        /// past the upper bound. Example: next is 5 and ids 5 and 6 are taken, so it returns 7 and
        /// sets next to 8. An out-of-range next, such as 0 or int.MaxValue, restarts at 1.
        /// </summary>
        private static int NextId<T>(ref int next, Dictionary<int, T> used)
        {
            int id = next;
            if (id <= 0 || id >= int.MaxValue)
            {
                id = 1;
            }
            while (id <= 0 || id > 1000000 || used.ContainsKey(id))
            {
                id++;
                if (id > 1000000)
                {
                    id = 1;
                }
            }
            next = id + 1;
            return id;
        }

        /// <summary>
        /// Removes every pickable whose stamp differs from the current generation, together with
        /// its reverse id and its published position. Keys are collected first because a Dictionary
        /// cannot be changed while it is being enumerated. Example: with generation 7, a pickable
        /// last stamped 6 loses its id.
        /// </summary>
        private void PrunePickableKeys()
        {
            List<Game.Pickable> remove = null;
            foreach (KeyValuePair<Game.Pickable, HostKey> pair in m_pickableKeys)
            {
                if (pair.Value.Generation != m_pickableGeneration)
                {
                    if (remove == null)
                    {
                        remove = new List<Game.Pickable>();
                    }
                    remove.Add(pair.Key);
                }
            }
            if (remove == null)
            {
                return;
            }
            for (int i = 0; i < remove.Count; i++)
            {
                HostKey key;
                if (m_pickableKeys.TryGetValue(remove[i], out key))
                {
                    m_pickableKeys.Remove(remove[i]);
                    m_pickableById.Remove(key.Id);
                    m_publishedPickablePositions.Remove(key.Id);
                }
            }
        }

        private void PruneProjectileKeys()
        {
            List<Game.Projectile> remove = null;
            foreach (KeyValuePair<Game.Projectile, HostKey> pair in m_projectileKeys)
            {
                if (pair.Value.Generation != m_projectileGeneration)
                {
                    if (remove == null)
                    {
                        remove = new List<Game.Projectile>();
                    }
                    remove.Add(pair.Key);
                }
            }
            if (remove == null)
            {
                return;
            }
            for (int i = 0; i < remove.Count; i++)
            {
                HostKey key;
                if (m_projectileKeys.TryGetValue(remove[i], out key))
                {
                    m_projectileKeys.Remove(remove[i]);
                    m_projectileById.Remove(key.Id);
                }
            }
        }

        /// <summary>
        /// Maps a projectile owner to a network id. It returns the client id of the remote avatar
        /// whose PlayerData is the owner's, 0 when the owner is the host's local player, and -1
        /// when there is no owner or no match. Matching is by reference, not by name.
        /// </summary>
        private int ResolveOwnerClientId(Game.Projectile projectile)
        {
            ComponentPlayer owner = projectile == null ? null : projectile.Owner?.Entity?.FindComponent<ComponentPlayer>();
            if (owner == null || owner.PlayerData == null || m_spawner == null || m_project == null)
            {
                return -1;
            }
            foreach (int clientId in m_spawner.ClientIds)
            {
                PlayerData data;
                if (m_spawner.TryGet(clientId, out data) && object.ReferenceEquals(data, owner.PlayerData))
                {
                    return clientId;
                }
            }
            PlayerData local;
            string reason;
            if (m_spawner.TryGetLocalPlayer(m_project, out local, out reason) && object.ReferenceEquals(local, owner.PlayerData))
            {
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Host entry for a client pickup request. Any exception becomes a refusal with
        /// "host-exception-Type" and a rate-limited log. Both refusal paths count
        /// m_acquireRejected, while acceptances are counted inside the core.
        /// </summary>
        public bool TryAcquire(int clientId, in PickableAcquireRequestData request, out LanriZo.Modules.PickableAcquireOutcome outcome, out string reason)
        {
            // 这里的边界是关键：异常必须明确拒绝，绝不能静默成功也不能让主机主循环炸掉。
            try
            {
                bool accepted = TryAcquireCore(clientId, in request, out outcome, out reason);
                if (!accepted)
                {
                    m_acquireRejected++;
                }
                return accepted;
            }
            catch (Exception e)
            {
                outcome = default(LanriZo.Modules.PickableAcquireOutcome);
                reason = "host-exception-" + e.GetType().Name;
                m_acquireRejected++;
                LogRateLimited("acquire-exception:" + e.GetType().Name, "执行拾取请求时引擎异常（clientId=" + clientId + " pickable=" + request.PickableId + "）：" + e.GetType().Name + " " + e.Message + " → 明确拒绝（不静默成功）");
                return false;
            }
        }

        /// <summary>
        /// Checks run in order and the first failure sets the reason: role, project, peer, the
        /// pickable's host id, a live avatar with health and a body, the creation grace, the drop
        /// grace, reach, block validity, then free inventory space. Only after all of these does
        /// any state change.
        /// </summary>
        private bool TryAcquireCore(int clientId, in PickableAcquireRequestData request, out LanriZo.Modules.PickableAcquireOutcome outcome, out string reason)
        {
            outcome = default(LanriZo.Modules.PickableAcquireOutcome);
            reason = null;
            if (m_clientReplica)
            {
                reason = "not-host";
                return false;
            }
            if (m_project == null)
            {
                reason = "no-project";
                return false;
            }
            // Client ids of 0 or below never belong to a remote avatar; ResolveOwnerClientId uses
            // 0 for the host's local player.
            if (clientId <= 0 || m_spawner == null)
            {
                reason = "not-player-peer";
                return false;
            }
            Game.Pickable pickable;
            if (!m_pickableById.TryGetValue(request.PickableId, out pickable) || pickable == null || pickable.ToRemove)
            {
                reason = "unknown-pickable";
                return false;
            }
            PlayerData data;
            if (!m_spawner.TryGet(clientId, out data) || data?.ComponentPlayer == null)
            {
                reason = "no-avatar";
                return false;
            }
            ComponentPlayer player = data.ComponentPlayer;
            ComponentHealth health = player.ComponentHealth;
            if (health == null)
            {
                reason = "no-health";
                return false;
            }
            if (health.Health <= 0f)
            {
                reason = "dead";
                return false;
            }
            ComponentBody body = player.ComponentBody;
            if (body == null)
            {
                reason = "no-body";
                return false;
            }
            SubsystemGameInfo gameInfo = m_project.FindSubsystem<SubsystemGameInfo>(false);
            if (gameInfo == null)
            {
                reason = "no-game-info";
                return false;
            }
            // 刚创建的拾取物不接受拾取（0.5s 创造期）
            if (gameInfo.TotalElapsedGameTime - pickable.CreationTime <= 0.5)
            {
                reason = "creation-grace";
                return false;
            }
            // 宽限期内按丢弃记录判定能否拾取
            if (!m_dropGrace.CanAcquire(request.PickableId, clientId, global::Engine.Time.RealTime))
            {
                reason = "pickup-grace";
                m_pickupGraceBlocked++;
                return false;
            }
            // Distance is measured from 0.75 above the avatar's body position to the pickable, and
            // the client's claimed reach is passed through to the gate.
            global::Engine.Vector3 miningPosition = body.Position + new global::Engine.Vector3(0f, 0.75f, 0f);
            string reachReason;
            if (!m_reachGate.TryCheckDistance(request.HasReach, request.Reach, EngineReach.IsCreative(m_project), global::Engine.MathUtils.Sqrt(global::Engine.Vector3.DistanceSquared(miningPosition, pickable.Position)), out reachReason))
            {
                reason = reachReason;
                return false;
            }
            int contents = Game.Terrain.ExtractContents(pickable.Value);
            if (contents <= 0 || BlocksManager.Blocks == null || contents >= BlocksManager.Blocks.Length)
            {
                reason = "item-illegal";
                return false;
            }
            // Contents 248 is handled as experience. The pickable's count is added to the avatar's
            // level, the pickable is removed, and the outcome carries empty inventory arrays
            // because no slot changes.
            if (contents == 248)
            {
                if (player.ComponentLevel == null)
                {
                    reason = "no-level";
                    return false;
                }
                player.ComponentLevel.AddExperience(pickable.Count, true);
                pickable.Count = 0;
                m_acquireAccepted++;
                bool destroyedXp = RemoveHostPickable(request.PickableId, pickable);
                outcome = new LanriZo.Modules.PickableAcquireOutcome(0, destroyedXp, Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(), CurrentInventoryVersion(), pickable.Value, pickable.Position, false);
                reason = null;
                return true;
            }
            IInventory inventory = player.ComponentMiner?.Inventory;
            if (inventory == null)
            {
                reason = "no-inventory";
                return false;
            }
            // A negative slot means no slot can take this item, so the request is refused before
            // anything is touched.
            int targetSlot = ComponentInventoryBase.FindAcquireSlotForItem(inventory, pickable.Value);
            if (targetSlot < 0)
            {
                reason = "inventory-full";
                return false;
            }
            // Every slot is copied before AcquireItems runs, so that BuildInventoryDelta can later
            // report exactly which slots changed.
            int slotsCount = inventory.SlotsCount;
            int[] beforeValues = new int[slotsCount];
            int[] beforeCounts = new int[slotsCount];
            for (int i = 0; i < slotsCount; i++)
            {
                beforeValues[i] = inventory.GetSlotValue(i);
                beforeCounts[i] = inventory.GetSlotCount(i);
            }
            int requested = pickable.Count;
            // AcquireItems returns the amount it could not place. The pickable keeps that
            // remainder, so a partial pickup leaves a smaller pickable in the world. Example: with
            // 10 requested and room for 6, the pickable keeps 4 and 6 are accepted.
            pickable.Count = ComponentInventoryBase.AcquireItems(inventory, pickable.Value, pickable.Count);
            int accepted = requested - pickable.Count;
            if (accepted <= 0)
            {
                reason = "acquire-refused";
                return false;
            }
            int[] afterValues = new int[slotsCount];
            int[] afterCounts = new int[slotsCount];
            for (int i = 0; i < slotsCount; i++)
            {
                afterValues[i] = inventory.GetSlotValue(i);
                afterCounts[i] = inventory.GetSlotCount(i);
            }
            int[] indices;
            int[] values;
            int[] counts;
            // The acquire slot is the fallback, so the outcome names at least that slot even if no
            // difference shows up.
            BuildInventoryDelta(beforeValues, beforeCounts, afterValues, afterCounts, targetSlot, out indices, out values, out counts);
            bool destroyed = pickable.Count == 0;
            if (destroyed)
            {
                RemoveHostPickable(request.PickableId, pickable);
            }
            m_acquireAccepted++;
            // The last flag is true only when the pickable was taken completely and removed.
            outcome = new LanriZo.Modules.PickableAcquireOutcome(pickable.Count, destroyed, indices, values, counts, CurrentInventoryVersion(), pickable.Value, pickable.Position, destroyed && contents != 248);
            reason = null;
            return true;
        }

        /// <summary>
        /// Marks the pickable for engine removal and forgets its id, its published position and its
        /// grace entry, so the next capture no longer publishes it. It returns whether a pickable
        /// object was given.
        /// </summary>
        private bool RemoveHostPickable(int id, Game.Pickable pickable)
        {
            if (pickable != null)
            {
                pickable.ToRemove = true;
            }
            m_pickableById.Remove(id);
            if (pickable != null)
            {
                m_pickableKeys.Remove(pickable);
            }
            m_publishedPickablePositions.Remove(id);
            m_dropGrace.Remove(id);
            return pickable != null;
        }

        /// <summary>
        /// Pre-increments, so the first version handed out is 1 and every outcome gets a different
        /// number.
        /// </summary>
        private int CurrentInventoryVersion()
        {
            return ++m_inventoryVersion;
        }

        /// <summary>
        /// Compares the two inventory copies slot by slot over the shortest of the four arrays.
        /// Example: before {A×2, B×1} and after {A×5, B×1} gives indices [0], values [A] and counts
        /// [5]. If no slot differs, the fallback slot is sent with its current content. An
        /// out-of-range fallback yields empty arrays.
        /// </summary>
        private static void BuildInventoryDelta(int[] beforeValues, int[] beforeCounts, int[] afterValues, int[] afterCounts, int fallbackSlot, out int[] indices, out int[] values, out int[] counts)
        {
            List<int> idx = new List<int>();
            List<int> val = new List<int>();
            List<int> cnt = new List<int>();
            int n = Math.Min(beforeValues.Length, Math.Min(beforeCounts.Length, Math.Min(afterValues.Length, afterCounts.Length)));
            for (int i = 0; i < n; i++)
            {
                if (beforeValues[i] != afterValues[i] || beforeCounts[i] != afterCounts[i])
                {
                    idx.Add(i);
                    val.Add(afterValues[i]);
                    cnt.Add(afterCounts[i]);
                }
            }
            // 没有逐槽差异时至少发送目标槽的最新值
            if (idx.Count == 0 && fallbackSlot >= 0 && fallbackSlot < n)
            {
                idx.Add(fallbackSlot);
                val.Add(afterValues[fallbackSlot]);
                cnt.Add(afterCounts[fallbackSlot]);
            }
            indices = idx.ToArray();
            values = val.ToArray();
            counts = cnt.ToArray();
        }

        /// <summary>
        /// Client handler for the drop key. It reads the active slot, builds an intent with source
        /// 0 at the same spawn point that the host's TryDropCore uses, and submits it. A successful
        /// submission is remembered so that the engine's local copy can be matched later.
        /// </summary>
        bool IEntityDropInputSink.TryAcceptDrop(ComponentInput input, ComponentPlayer player)
        {
            // 客户端化身的丢弃（Z）交给主机权威执行；本机不扣物。
            // 返回 true 表示本次丢弃按钮已被联机平面接管
            if (!m_clientReplica || input == null || player == null || m_project == null)
            {
                return false;
            }
            PlayerData localData;
            string localReason;
            // Only the local player's own input is taken over. A drop press from any other
            // ComponentPlayer returns false and is left to the engine.
            if (m_spawner == null || !m_spawner.TryGetLocalPlayer(m_project, out localData, out localReason) || !object.ReferenceEquals(localData?.ComponentPlayer, player))
            {
                return false;
            }
            IInventory inventory = player.ComponentMiner?.Inventory;
            if (inventory == null)
            {
                return false;
            }
            int activeSlot = inventory.ActiveSlotIndex;
            if (activeSlot < 0 || activeSlot >= inventory.SlotsCount)
            {
                return false;
            }
            int itemValue = inventory.GetSlotValue(activeSlot);
            int itemCount = inventory.GetSlotCount(activeSlot);
            if (itemValue == 0 || itemCount <= 0)
            {
                return false;
            }
            ComponentBody body = player.ComponentBody;
            ComponentCreatureModel eye = player.ComponentCreatureModel;
            if (body == null || eye == null)
            {
                return false;
            }
            // The spawn point is 0.66 of the stance height above the body plus 0.25 along its
            // facing. With a stance height of 1.8, that is 1.188 up and a quarter unit forward.
            global::Engine.Vector3 position = body.Position + new global::Engine.Vector3(0f, body.StanceBoxSize.Y * 0.66f, 0f) + 0.25f * body.Matrix.Forward;
            global::Engine.Vector3 direction = global::Engine.Matrix.CreateFromQuaternion(eye.EyeRotation).Forward;
            PickableDropIntent intent = new PickableDropIntent(activeSlot, itemValue, itemCount, position, direction, 0);
            LanriZo.Modules.IEntityRequestSink submitter = m_requestSink;
            bool submitted;
            string reason;
            if (submitter == null)
            {
                submitted = false;
                reason = "no-request-sink";
            }
            else
            {
                try
                {
                    submitted = submitter.TrySubmitDrop(in intent, out reason);
                }
                catch (Exception e)
                {
                    submitted = false;
                    reason = "submit-exception-" + e.GetType().Name;
                }
            }
            if (submitted)
            {
                m_dropIntentSubmissions++;
                RememberDropPrediction(in intent);
            }
            else
            {
                m_dropIntentFailures++;
                LogProblemOnce("drop-submit:" + reason, "客户端丢弃意图没有发出去（" + reason + "）→ 本机**不扣物品**、也不本地生成拾取物（物品仍在背包里；可重试）");
            }
            // The Drop flag is cleared whether or not the submission worked, so this press is
            // consumed here either way.
            m_inputRef.Invoke(input).Drop = false;
            return submitted;
        }

        /// <summary>
        /// Keeps at most 16 predictions. When full, expired ones are removed first, then the oldest
        /// if the list is still full. Each entry expires 3 seconds of real time after it is added.
        /// </summary>
        private void RememberDropPrediction(in PickableDropIntent intent)
        {
            double now = global::Engine.Time.RealTime;
            if (m_recentDropPredictions.Count >= 16)
            {
                m_recentDropPredictions.RemoveAll(item => item.ExpiryTime <= now);
                if (m_recentDropPredictions.Count >= 16)
                {
                    m_recentDropPredictions.RemoveAt(0);
                }
            }
            m_recentDropPredictions.Add(new PendingDropPrediction
            {
                ItemValue = intent.ItemValue,
                Count = intent.Count,
                Position = intent.Position,
                ExpiryTime = now + 3d
            });
        }

        /// <summary>
        /// Client entry for a drag out of the inventory UI. Every call that gets past the role
        /// check is counted in m_dropPhantomSuppressed before submitting, whatever the result.
        /// </summary>
        public bool TrySubmitUiDrop(in PickableDropIntent intent, out string reason)
        {
            if (!m_clientReplica)
            {
                reason = "not-client-replica";
                return false;
            }
            m_dropPhantomSuppressed++;
            return SubmitUiDropRequest(in intent, out reason);
        }

        /// <summary>
        /// Shared submit step for UI drops. It accepts only intents with source 1 and counts them.
        /// On failure it logs at a limited rate and returns false, so the caller can undo the drag
        /// and nothing is removed locally.
        /// </summary>
        private bool SubmitUiDropRequest(in PickableDropIntent intent, out string reason)
        {
            if (intent.Source != 1)
            {
                reason = "not-ui-source";
                return false;
            }
            m_uiDropIntents++;
            LanriZo.Modules.IEntityRequestSink submitter = m_requestSink;
            bool submitted;
            if (submitter == null)
            {
                submitted = false;
                reason = "no-request-sink";
            }
            else
            {
                try
                {
                    submitted = submitter.TrySubmitDrop(in intent, out reason);
                }
                catch (Exception e)
                {
                    submitted = false;
                    reason = "submit-exception-" + e.GetType().Name;
                }
            }
            if (submitted)
            {
                return true;
            }
            m_uiDropSubmitFailures++;
            // 没发出去就不丢物、也不本地生成拾取物（与键盘丢弃一致）；本地库存没有扣除，撤销本次拖拽：物品回到来源格（物品仍在背包里，可重试）
            LogRateLimited("ui-drop-submit:" + reason, "客户端 UI 拖出没有发出去（" + reason + "）→ 已撤销本次拖拽：物品仍在背包里，本地没有生成拾取物（" + intent.Describe() + "）");
            return false;
        }

        /// <summary>
        /// Takes a copy of the local inventory before a UI drag, for TryHandleLocalPickableAdded to
        /// compare against. The snapshot is marked invalid first, so any early return leaves no
        /// stale snapshot behind. The arrays are reused when the slot count has not changed.
        /// </summary>
        public void CaptureUiDropInventorySnapshot()
        {
            m_localInventorySnapshotValid = false;
            if (!m_clientReplica || m_project == null || m_spawner == null)
            {
                m_localInventorySnapshotValues = null;
                m_localInventorySnapshotCounts = null;
                return;
            }
            PlayerData localData;
            string localReason;
            if (!m_spawner.TryGetLocalPlayer(m_project, out localData, out localReason) || localData?.ComponentPlayer == null)
            {
                return;
            }
            IInventory inventory = localData.ComponentPlayer.ComponentMiner?.Inventory;
            if (inventory == null || inventory.SlotsCount <= 0)
            {
                return;
            }
            int slots = LanriZo.Net.PlayerInventoryMath.SyncSlotsFor(inventory.SlotsCount);
            if (slots <= 0)
            {
                return;
            }
            if (m_localInventorySnapshotValues == null || m_localInventorySnapshotValues.Length != slots)
            {
                m_localInventorySnapshotValues = new int[slots];
                m_localInventorySnapshotCounts = new int[slots];
            }
            for (int i = 0; i < slots; i++)
            {
                m_localInventorySnapshotValues[i] = inventory.GetSlotValue(i);
                m_localInventorySnapshotCounts[i] = inventory.GetSlotCount(i);
            }
            m_localInventorySnapshotValid = true;
        }

        /// <summary>
        /// Client safety net for UI drags the widget did not intercept: a pickable the engine adds
        /// locally (not a replica being applied) that matches an item missing from the local
        /// inventory since the snapshot is cancelled, the item goes back to its slot, and the drop
        /// goes to the host as a UI drop request. A snapshot answers one pickable.
        /// </summary>
        public bool TryHandleLocalPickableAdded(Game.Pickable pickable)
        {
            // The snapshot is used up by the first local pickable that gets past these checks,
            // whether or not it matches, so later pickables fall through to the foreign-pickable
            // cull.
            if (!m_clientReplica || m_applyingNetworkPickable || pickable == null || !m_localInventorySnapshotValid)
            {
                return false;
            }
            m_localInventorySnapshotValid = false;
            PlayerData localData;
            string localReason;
            IInventory inventory = null;
            if (m_spawner != null && m_spawner.TryGetLocalPlayer(m_project, out localData, out localReason))
            {
                inventory = localData?.ComponentPlayer?.ComponentMiner?.Inventory;
            }
            int slot = -1;
            // Looks for a slot that held the pickable's value and has lost exactly its count since
            // the snapshot. Example: slot 3 held 10 of value V and now holds 6, and the pickable
            // is V with count 4, so slot 3 matches.
            for (int i = 0; inventory != null && i < m_localInventorySnapshotValues.Length && i < inventory.SlotsCount; i++)
            {
                if (m_localInventorySnapshotValues[i] == pickable.Value
                    && m_localInventorySnapshotCounts[i] - inventory.GetSlotCount(i) == pickable.Count)
                {
                    slot = i;
                    break;
                }
            }
            if (slot < 0)
            {
                m_uiDropPhantomUnmatched++;
                LogRateLimited("ui-drop-phantom-unmatched", "客户端本地出现的拾取物对不上 UI 拖出前的背包快照（累计 " + m_uiDropPhantomUnmatched + "）→ 交给外来拾取物清理");
                return false;
            }
            // The local pickable is marked and also taken out of the live list at once, so it is
            // not drawn or collected for even one frame.
            pickable.ToRemove = true;
            List<Game.Pickable> liveList;
            if (TryGetPickableList(out liveList))
            {
                liveList.Remove(pickable);
            }
            try
            {
                // The item goes back into the matched slot. A failure here is only logged, and the
                // request is still sent to the host.
                inventory.AddSlotItems(slot, pickable.Value, pickable.Count);
            }
            catch (Exception e)
            {
                LogRateLimited("ui-drop-restore", "UI 拖出物品放回背包失败（" + e.GetType().Name + "）");
            }
            m_uiDropLocalPickableCancelled++;
            // The pickable's own velocity gives the throw direction. A motionless pickable is sent
            // with straight up.
            global::Engine.Vector3 direction = pickable.Velocity.LengthSquared() > 0f ? global::Engine.Vector3.Normalize(pickable.Velocity) : global::Engine.Vector3.UnitY;
            PickableDropIntent intent = new PickableDropIntent(slot, pickable.Value, pickable.Count, pickable.Position, direction, 1);
            string reason;
            // The result is not checked: the local copy is already gone and the item is restored,
            // and SubmitUiDropRequest counts and logs any failure. That is why this returns true.
            SubmitUiDropRequest(in intent, out reason);
            return true;
        }

        /// <summary>
        /// Client entry for a weapon shot. It only forwards the intent to the request sink and
        /// changes no local state. On failure nothing is spawned or consumed locally, and the
        /// reason is logged once.
        /// </summary>
        public bool SubmitClientProjectileFire(in ProjectileFireIntent intent, out string reason)
        {
            if (!m_clientReplica)
            {
                reason = "not-client-replica";
                return false;
            }
            LanriZo.Modules.IEntityRequestSink submitter = m_requestSink;
            bool submitted;
            if (submitter == null)
            {
                submitted = false;
                reason = "no-request-sink";
            }
            else
            {
                try
                {
                    submitted = submitter.TrySubmitProjectileFire(in intent, out reason);
                }
                catch (Exception e)
                {
                    submitted = false;
                    reason = "submit-exception-" + e.GetType().Name;
                }
            }
            if (submitted)
            {
                m_fireIntentSubmissions++;
                return true;
            }
            m_fireIntentFailures++;
            // 没发出去就不在本地生成投射物、也不扣道具 / 耐久（与丢弃语义一致：失败可审计）
            LogProblemOnce("fire-submit:" + reason, "客户端开火意图没有发出去 " + intent.Describe() + "（" + reason + "）→ 本机**不生成投射物**、也不扣道具 / 耐久");
            return false;
        }

        /// <summary>
        /// Host entry for a client drop. It turns exceptions into refusals and counts every outcome
        /// as accepted or rejected.
        /// </summary>
        public bool TryDrop(int clientId, in PickableDropRequestData request, out PickableDropOutcome outcome, out string reason)
        {
            // 异常必须收敛成明确拒绝（不静默成功）并计数
            try
            {
                bool ok = TryDropCore(clientId, in request, out outcome, out reason);
                if (ok)
                {
                    m_dropAccepted++;
                }
                else
                {
                    m_dropRejected++;
                }
                return ok;
            }
            catch (Exception e)
            {
                outcome = default(PickableDropOutcome);
                reason = "host-exception-" + e.GetType().Name;
                m_dropRejected++;
                LogRateLimited("drop-exception:" + e.GetType().Name, "执行丢弃请求时引擎异常（clientId=" + clientId + " " + request.Describe() + "）：" + e.GetType().Name + " " + e.Message + " → 明确拒绝（不静默成功）");
                return false;
            }
        }

        /// <summary>
        /// Drops from the avatar's authoritative inventory slot. It validates the actor, slot,
        /// item, reach and source; removes the items; spawns one pickable with host-computed
        /// velocity; and returns the slot delta. If the pickable cannot be spawned, the removed
        /// items are put back.
        /// </summary>
        private bool TryDropCore(int clientId, in PickableDropRequestData request, out PickableDropOutcome outcome, out string reason)
        {
            outcome = default(PickableDropOutcome);
            reason = null;
            if (m_clientReplica)
            {
                reason = "not-host";
                return false;
            }
            if (m_project == null)
            {
                reason = "no-project";
                return false;
            }
            if (m_pickables == null)
            {
                reason = "no-pickables";
                return false;
            }
            ComponentPlayer player;
            PlayerData data;
            if (!TryResolveHostActor(m_project, clientId, out player, out data, out reason))
            {
                return false;
            }
            IInventory inventory = player.ComponentMiner?.Inventory;
            if (inventory == null)
            {
                reason = "no-inventory";
                return false;
            }
            int slot = request.ActiveSlot;
            if (slot < 0 || slot >= inventory.SlotsCount)
            {
                reason = "slot-range";
                return false;
            }
            int slotValue = inventory.GetSlotValue(slot);
            int slotCount = inventory.GetSlotCount(slot);
            if (slotValue == 0 || slotCount <= 0)
            {
                reason = "empty-slot";
                return false;
            }
            if (slotValue == 0 || request.ItemValue == 0 || Game.Terrain.ExtractContents(slotValue) != Game.Terrain.ExtractContents(request.ItemValue))
            {
                reason = "slot-mismatch";
                return false;
            }
            // Slots with the same contents but different data are accepted. The drop uses the
            // host's slot value, and only the difference is logged.
            if (slotValue != request.ItemValue)
            {
                // draw/击锤等本地状态位与主机镜像的一个 RTT 滞后属正常；丢弃仍按主机权威值
                LogRateLimited("drop-data-mismatch:" + clientId, "clientId=" + clientId + " 丢弃请求的物品 data 与主机镜像不同（请求 " + request.ItemValue + " / 权威 " + slotValue + "）：按主机权威值丢弃（draw/击锤等本地状态位允许一个 RTT 的滞后）");
            }
            if (ResolveBlock(slotValue) == null)
            {
                reason = "item-illegal";
                return false;
            }
            ComponentBody body = player.ComponentBody;
            string reachReason;
            // Reach is measured from the body position to the position the client claims.
            if (!m_reachGate.TryCheckDistance(request.HasReach, request.Reach, EngineReach.IsCreative(m_project), global::Engine.MathUtils.Sqrt(global::Engine.Vector3.DistanceSquared(body.Position, request.Position)), out reachReason))
            {
                reason = reachReason;
                return false;
            }
            // 未知的丢弃来源一律拒绝
            if (!LanriZo.Net.DropSources.IsKnown(request.Source))
            {
                reason = "drop-source-" + request.Source;
                return false;
            }
            // Source 1, the value SubmitUiDropRequest requires, drops the requested count, which
            // must be between 1 and the slot count, along the client's direction. Any other known
            // source drops the whole slot along the host's view.
            bool isManual = request.Source == 1;
            int amount;
            if (isManual)
            {
                if (request.Count <= 0 || request.Count > slotCount)
                {
                    reason = "count-unavailable";
                    return false;
                }
                amount = request.Count;
            }
            else
            {
                amount = slotCount;
            }
            global::Engine.Vector3 direction;
            string aimReason;
            // The direction is checked before and after normalizing. A tiny vector can pass the
            // first check and still fail once normalized.
            if (isManual)
            {
                if (!LanriZo.Net.HostDropVelocity.IsUsableDirection(request.Direction))
                {
                    reason = "direction-invalid";
                    return false;
                }
                direction = global::Engine.Vector3.Normalize(request.Direction);
                if (!LanriZo.Net.HostDropVelocity.IsUsableDirection(direction))
                {
                    reason = "direction-invalid";
                    return false;
                }
            }
            else if (!TryResolveHostAim(player, request.Direction, out direction, out aimReason))
            {
                reason = aimReason;
                return false;
            }
            // 速度由主机按方向计算，客户端不能决定最终物理状态
            global::Engine.Vector3 velocity = isManual
                ? LanriZo.Net.HostDropVelocity.ForUiDrop(direction)
                : LanriZo.Net.HostDropVelocity.ForManualDrop(direction);
            if (!LanriZo.Net.HostDropVelocity.IsUsableDirection(velocity))
            {
                reason = "drop-velocity-invalid";
                return false;
            }
            // The same spawn point as the client-side TryAcceptDrop, computed here from the host's
            // body.
            global::Engine.Vector3 position = body.Position + new global::Engine.Vector3(0f, body.StanceBoxSize.Y * 0.66f, 0f) + 0.25f * body.Matrix.Forward;
            int[] beforeValues;
            int[] beforeCounts;
            CaptureInventorySlots(inventory, out beforeValues, out beforeCounts);
            // RemoveSlotItems reports what it actually removed. Zero refuses; a shortfall is
            // logged, and the pickable is spawned with the amount actually removed.
            int removed = inventory.RemoveSlotItems(slot, amount);
            if (removed <= 0)
            {
                reason = "remove-refused";
                return false;
            }
            if (removed != amount)
            {
                LogRateLimited("drop-remove-short:" + clientId, "主机移除数量与请求不符（clientId=" + clientId + " slot=" + slot + " 请求=" + amount + " 实际=" + removed + "）→ 按实际移除量生成拾取物" + (!isManual ? "；键盘丢弃整格，长度差异通常来自引擎插件的槽位规则" : string.Empty));
            }
            Game.Pickable pickable;
            try
            {
                pickable = m_pickables.AddPickable(slotValue, removed, position, velocity, null);
            }
            catch (Exception e)
            {
                pickable = null;
                LogRateLimited("drop-add-exception:" + e.GetType().Name, "主机 AddPickable 抛异常（clientId=" + clientId + " value=" + slotValue + " count=" + removed + "）：" + e.GetType().Name + " " + e.Message);
            }
            if (pickable == null)
            {
                // 生成失败 -> 必须把移除的物品还回去，绝不丢失
                int remaining = ComponentInventoryBase.AcquireItems(inventory, slotValue, removed);
                if (remaining > 0)
                {
                    LogRateLimited("drop-rollback-incomplete:" + clientId, "丢弃生成失败后回滚背包不完整（clientId=" + clientId + " value=" + slotValue + " 未放回 " + remaining + "/" + removed + " 个）→ 物品可能丢失，请人工检查背包");
                }
                reason = "spawn-failed";
                return false;
            }
            int[] afterValues;
            int[] afterCounts;
            CaptureInventorySlots(inventory, out afterValues, out afterCounts);
            int[] indices;
            int[] values;
            int[] counts;
            BuildInventoryDelta(beforeValues, beforeCounts, afterValues, afterCounts, slot, out indices, out values, out counts);
            // The id is assigned now, not at the next capture, so that the grace entry and the
            // outcome can name the new pickable at once.
            int pickableId = EnsurePickableId(pickable);
            // 登记拾取宽限
            m_dropGrace.Register(pickableId, clientId, global::Engine.Time.RealTime);
            m_dropSpawnVelocity++;
            outcome = new PickableDropOutcome(slotValue, removed, pickable.Position, pickable.Velocity, indices, values, counts, CurrentInventoryVersion(), pickableId);
            return true;
        }

        /// <summary>
        /// First half of a host block-break drop. It computes what breaking oldValue at this cell
        /// with toolLevel yields, and passes each drop through the harvest callbacks registered for
        /// the dropped contents. It spawns nothing. It records the pickable count so that
        /// TrySpawnPreparedDrops can tell whether the engine spawned drops itself.
        /// </summary>
        public bool TryPrepareBlockDrops(int clientId, int x, int y, int z, int oldValue, int newValue, int toolLevel, out HostBlockDropPlan plan, out string reason)
        {
            plan = null;
            reason = null;
            if (m_clientReplica)
            {
                reason = "not-host";
                return false;
            }
            if (m_pickables == null)
            {
                reason = "no-pickables";
                return false;
            }
            if (m_terrainSubsystem == null || m_terrainSubsystem.Terrain == null)
            {
                reason = "no-terrain";
                return false;
            }
            if (m_blockBehaviors == null)
            {
                reason = "no-block-behaviors";
                return false;
            }
            Block block = ResolveBlock(oldValue);
            if (block == null)
            {
                reason = "no-block";
                return false;
            }
            HostBlockDropPlan prepared = new HostBlockDropPlan
            {
                X = x,
                Y = y,
                Z = z,
                OldValue = oldValue,
                NewValue = newValue,
                ClientId = clientId
            };
            m_dropScratch.Clear();
            try
            {
                bool showDebris;
                block.GetDropValues(m_terrainSubsystem, oldValue, newValue, toolLevel, m_dropScratch, out showDebris);
            }
            catch (Exception e)
            {
                m_dropPrepareFailures++;
                reason = "get-drop-values-" + e.GetType().Name;
                LogRateLimited("block-drop-getvalues:" + e.GetType().Name, "主机计算方块掉落失败（cell=" + x + "," + y + "," + z + " value=" + oldValue + " toolLevel=" + toolLevel + "）：" + e.GetType().Name + " " + e.Message);
                return false;
            }
            int updatedNewValue = newValue;
            for (int i = 0; i < m_dropScratch.Count; i++)
            {
                BlockDropValue drop = m_dropScratch[i];
                if (drop.Count > 0)
                {
                    int contents = Game.Terrain.ExtractContents(drop.Value);
                    SubsystemBlockBehavior[] behaviors = m_blockBehaviors.GetBlockBehaviors(contents);
                    for (int j = 0; j < behaviors.Length; j++)
                    {
                        try
                        {
                            // Each behavior may change the drop and the cell's new value through
                            // ref, and later behaviors see earlier changes. A throw from any of
                            // them cancels the whole plan.
                            behaviors[j].OnItemHarvested(x, y, z, oldValue, ref drop, ref updatedNewValue);
                        }
                        catch (Exception e)
                        {
                            m_dropPrepareFailures++;
                            reason = "on-item-harvested-" + e.GetType().Name;
                            LogRateLimited("block-drop-harvested:" + e.GetType().Name, "主机处理方块收获回调失败（cell=" + x + "," + y + "," + z + " value=" + oldValue + "）：" + e.GetType().Name + " " + e.Message);
                            return false;
                        }
                    }
                    // Drops reduced to zero count or to empty contents by the callbacks are left
                    // out of the plan.
                    if (drop.Count > 0 && Game.Terrain.ExtractContents(drop.Value) != 0)
                    {
                        prepared.Drops.Add(drop);
                    }
                }
            }
            prepared.NewValue = updatedNewValue;
            // Baseline for the engine-spawn check: any pickable beyond this index was added after
            // the plan was made.
            prepared.PickableCountBefore = m_pickables.Pickables.Count;
            plan = prepared;
            return true;
        }

        /// <summary>
        /// Second half of a block-break drop. If the engine already spawned a pickable near the
        /// cell since the plan, nothing is added and false is returned, since that pickable is
        /// already in the capture. Otherwise each planned drop is spawned at the cell centre, given
        /// an id and a grace entry for the breaking client.
        /// </summary>
        public bool TrySpawnPreparedDrops(HostBlockDropPlan plan, out int spawned, out bool engineSpawned, out string reason)
        {
            spawned = 0;
            engineSpawned = false;
            reason = null;
            if (plan == null)
            {
                reason = "no-plan";
                return false;
            }
            if (m_clientReplica)
            {
                reason = "not-host";
                return false;
            }
            if (m_pickables == null)
            {
                reason = "no-pickables";
                return false;
            }
            ReadOnlyList<Game.Pickable> list = m_pickables.Pickables;
            global::Engine.Vector3 position = new global::Engine.Vector3(plan.X, plan.Y, plan.Z) + new global::Engine.Vector3(0.5f);
            // Only pickables appended after the baseline are checked, within 0.75 units of the
            // centre (0.5625 squared). Example: cell (10, 64, -3) has its centre at (10.5, 64.5,
            // -2.5).
            if (plan.PickableCountBefore >= 0 && list.Count > plan.PickableCountBefore)
            {
                for (int i = plan.PickableCountBefore; i < list.Count; i++)
                {
                    Game.Pickable pickable = list[i];
                    if (pickable != null && global::Engine.Vector3.DistanceSquared(pickable.Position, position) <= 0.5625f)
                    {
                        engineSpawned = true;
                        break;
                    }
                }
            }
            if (engineSpawned)
            {
                // 引擎原生生成的实体会被实体复制自然下发；这里禁止再补生成，避免掉落物翻倍
                reason = "engine-spawned";
                return false;
            }
            if (plan.Drops.Count == 0)
            {
                reason = "no-drop-values";
                return false;
            }
            int failures = 0;
            for (int i = 0; i < plan.Drops.Count; i++)
            {
                BlockDropValue drop = plan.Drops[i];
                try
                {
                    // Passing null velocity leaves the initial motion to AddPickable's handling of
                    // a missing velocity.
                    Game.Pickable pickable = m_pickables.AddPickable(drop.Value, drop.Count, position, null, null);
                    if (pickable == null)
                    {
                        failures++;
                    }
                    else
                    {
                        spawned++;
                        m_blockDropsSpawned++;
                        m_dropSpawnVelocity++;
                        int replicaId = EnsurePickableId(pickable);
                        m_dropGrace.Register(replicaId, plan.ClientId, global::Engine.Time.RealTime);
                    }
                }
                catch (Exception e)
                {
                    failures++;
                    m_dropSpawnFailures++;
                    LogRateLimited("block-drop-add:" + e.GetType().Name, "主机为方块销毁生成拾取物失败（cell=" + plan.X + "," + plan.Y + "," + plan.Z + " value=" + drop.Value + " count=" + drop.Count + "）：" + e.GetType().Name + " " + e.Message);
                }
            }
            // Partial success still returns true. False means that not a single drop spawned.
            if (spawned <= 0)
            {
                reason = failures > 0 ? "spawn-failed" : "no-drop-values";
                return false;
            }
            return true;
        }

        /// <summary>
        /// 客户端侧：本机刚丢出的掉落物预测被主机权威丢弃副本"接管"时，仅为该次接管建立短宽限，
        /// 避免本地预测实体立刻被拾回。只匹配同方块类型且邻近的预测副本。
        /// </summary>
        public bool TryClaimOwnDropGrace(in PickableStateData state)
        {
            if (!m_clientReplica)
            {
                return false;
            }
            // Action 2 marks a removal state, which never claims grace.
            if (state.Action == 2)
            {
                return false;
            }
            // Matches a remembered local pickable with the same contents within 3 units (9
            // squared) at the current real time.
            return m_ownDropPredictions.TryClaim(Game.Terrain.ExtractContents(state.Value), state.Position, global::Engine.Time.RealTime, 9f);
        }

        /// <summary>
        /// Host entry for a client shot. It turns exceptions into refusals and counts every outcome
        /// as accepted or rejected.
        /// </summary>
        public bool TryFireProjectile(int clientId, in ProjectileFireRequestData request, out ProjectileFireOutcome outcome, out string reason)
        {
            // 与丢弃同款异常收敛：明确拒绝 + 计数 + 限频日志（不静默成功）
            try
            {
                bool ok = TryFireProjectileCore(clientId, in request, out outcome, out reason);
                if (ok)
                {
                    m_fireAccepted++;
                }
                else
                {
                    m_fireRejected++;
                }
                return ok;
            }
            catch (Exception e)
            {
                outcome = default(ProjectileFireOutcome);
                reason = "host-exception-" + e.GetType().Name;
                m_fireRejected++;
                LogRateLimited("fire-exception:" + e.GetType().Name, "执行开火请求时引擎异常（clientId=" + clientId + " " + request.Describe() + "）：" + e.GetType().Name + " " + e.Message + " → 明确拒绝（不静默成功）");
                return false;
            }
        }

        /// <summary>
        /// Validates the shot against the authoritative avatar, dispatches by kind to a helper that
        /// spawns projectiles and edits the held item, then returns the inventory delta. Every
        /// refusal happens before any spawn, except inside the helpers, which undo their own spawns
        /// when they fail.
        /// </summary>
        private bool TryFireProjectileCore(int clientId, in ProjectileFireRequestData request, out ProjectileFireOutcome outcome, out string reason)
        {
            outcome = default(ProjectileFireOutcome);
            reason = null;
            if (m_clientReplica)
            {
                reason = "not-host";
                return false;
            }
            if (m_project == null)
            {
                reason = "no-project";
                return false;
            }
            if (m_projectiles == null)
            {
                reason = "no-projectiles";
                return false;
            }
            // 归属 / 活性 / 背包：由主机权威解析（拒绝自称开火）
            ComponentPlayer player;
            PlayerData data;
            if (!TryResolveHostActor(m_project, clientId, out player, out data, out reason))
            {
                return false;
            }
            IInventory inventory = player.ComponentMiner?.Inventory;
            if (inventory == null)
            {
                reason = "no-inventory";
                return false;
            }
            int slot = request.ActiveSlot;
            if (slot < 0 || slot >= inventory.SlotsCount)
            {
                reason = "slot-range";
                return false;
            }
            // The host's active slot must equal the requested slot, so a shot cannot be fired from
            // a slot the avatar is not holding.
            if (inventory.ActiveSlotIndex != slot)
            {
                reason = "active-slot-changed";
                return false;
            }
            if (inventory.GetSlotCount(slot) <= 0)
            {
                reason = "empty-slot";
                return false;
            }
            int localValue = inventory.GetSlotValue(slot);
            if (localValue == 0 || request.ItemValue == 0 || Game.Terrain.ExtractContents(localValue) != Game.Terrain.ExtractContents(request.ItemValue))
            {
                reason = "slot-mismatch";
                return false;
            }
            if (localValue != request.ItemValue)
            {
                // draw/击锤/弹种等本地状态位与主机镜像的滞后属正常
                LogRateLimited("fire-data-mismatch:" + clientId, "clientId=" + clientId + " 开火请求的物品 data 与主机镜像不同（请求 " + request.ItemValue + " / 权威 " + localValue + "）：按主机权威值执行");
            }
            ComponentCreatureModel model = player.ComponentCreatureModel;
            if (model == null)
            {
                reason = "no-model";
                return false;
            }
            string reachReason;
            // Reach is measured from the host's eye position to the origin the client claims.
            if (!m_reachGate.TryCheckDistance(request.HasReach, request.Reach, EngineReach.IsCreative(m_project), global::Engine.MathUtils.Sqrt(global::Engine.Vector3.DistanceSquared(model.EyePosition, request.Origin)), out reachReason))
            {
                reason = reachReason;
                return false;
            }
            global::Engine.Vector3 eyePosition = model.EyePosition;
            global::Engine.Vector3 serverAim;
            string aimReason;
            if (!TryResolveHostAim(player, request.Direction, out serverAim, out aimReason))
            {
                reason = aimReason;
                return false;
            }
            global::Engine.Vector3 origin = eyePosition;
            global::Engine.Vector3 direction = serverAim;
            // For throwables only, the client's origin is used if it lies within 2 units of the
            // eye (4 squared). The client's direction is used if it is longer than 0.5 and within
            // 60 degrees of the host aim (dot 0.5 or more). Bows, crossbows and muskets always use
            // the host aim.
            if (request.Kind == 1)
            {
                // 投掷物：视点 2 米内的声明生成点、与主机视线相近的声明方向可以采用
                global::Engine.Vector3 claimedOrigin = request.Origin;
                global::Engine.Vector3 claimedDirection = request.Direction;
                if (IsFinite(claimedOrigin) && global::Engine.Vector3.DistanceSquared(claimedOrigin, eyePosition) <= 4f)
                {
                    origin = claimedOrigin;
                }
                if (claimedDirection.LengthSquared() > 0.25f)
                {
                    global::Engine.Vector3 normalized = global::Engine.Vector3.Normalize(claimedDirection);
                    if (global::Engine.Vector3.Dot(normalized, serverAim) >= 0.5f)
                    {
                        direction = normalized;
                    }
                }
            }
            Block block = ResolveBlock(localValue);
            if (block == null)
            {
                reason = "item-illegal";
                return false;
            }
            // 扣物前先把背包逐格拍照，事后把差异一并放进 outcome
            int[] beforeValues;
            int[] beforeCounts;
            CaptureInventorySlots(inventory, out beforeValues, out beforeCounts);
            int spawned;
            global::Engine.Vector3 firstPosition;
            global::Engine.Vector3 firstVelocity;
            bool misfire = false;
            switch (request.Kind)
            {
                case 1:
                    if (!TryFireThrowable(player, inventory, slot, localValue, block, origin, direction, out spawned, out firstPosition, out firstVelocity, out reason))
                    {
                        return false;
                    }
                    break;
                case 2:
                    if (!TryFireBow(player, inventory, slot, localValue, block, serverAim, out spawned, out firstPosition, out firstVelocity, out reason))
                    {
                        return false;
                    }
                    break;
                case 3:
                    if (!TryFireCrossbow(player, inventory, slot, localValue, block, serverAim, out spawned, out firstPosition, out firstVelocity, out reason))
                    {
                        return false;
                    }
                    break;
                case 4:
                    if (!TryFireMusket(player, inventory, slot, localValue, block, serverAim, out spawned, out firstPosition, out firstVelocity, out misfire, out reason))
                    {
                        return false;
                    }
                    break;
                default:
                    reason = "kind-unknown";
                    return false;
            }
            int[] afterValues;
            int[] afterCounts;
            CaptureInventorySlots(inventory, out afterValues, out afterCounts);
            int[] indices, values, counts;
            BuildInventoryDelta(beforeValues, beforeCounts, afterValues, afterCounts, slot, out indices, out values, out counts);
            // The outcome carries the host eye and aim, so the client can present the shot from
            // the host's point of view.
            outcome = new ProjectileFireOutcome(request.Kind, spawned, localValue, firstPosition, firstVelocity, indices, values, counts, CurrentInventoryVersion(), eyePosition, serverAim, misfire);
            return true;
        }

        /// <summary>可投掷方块（炸弹 / 燃烧弹 / 烟花走爆炸请求，不在此处理）。</summary>
        private bool TryFireThrowable(ComponentPlayer player, IInventory inventory, int slot, int itemValue, Block block, global::Engine.Vector3 origin, global::Engine.Vector3 direction, out int spawned, out global::Engine.Vector3 firstPosition, out global::Engine.Vector3 firstVelocity, out string reason)
        {
            spawned = 0;
            firstPosition = global::Engine.Vector3.Zero;
            firstVelocity = global::Engine.Vector3.Zero;
            reason = null;
            // These block types are refused with "use-explosion-request" and never spawn through
            // this path.
            if (block is BombBlock || block is IncendiaryBombBlock || block is FireworksBlock)
            {
                reason = "use-explosion-request";
                return false;
            }
            if (!block.IsAimable || block.ProjectileSpeed <= 0f)
            {
                reason = "item-not-throwable";
                return false;
            }
            ComponentBody body = player.ComponentBody;
            float strengthFactor = 1f;
            if (player.ComponentLevel != null)
            {
                // Example: StrengthFactor 1.4 gives 0.5 × 0.4 + 1 = 1.2, so the throw is 20
                // percent faster. Without a level component the factor stays 1.
                strengthFactor = 0.5f * (player.ComponentLevel.StrengthFactor - 1f) + 1f;
            }
            global::Engine.Vector3 initialVelocity = body.Velocity + direction * (block.ProjectileSpeed * strengthFactor);
            // The projectile is spawned before the item is consumed. If consuming fails, the
            // projectile is marked for removal again, so no projectile exists without its item.
            Game.Projectile projectile = FireHostProjectile(itemValue, origin, initialVelocity, m_requestRandom.Vector3(5f, 10f), player);
            if (projectile == null)
            {
                reason = "projectile-blocked";
                return false;
            }
            // 消耗投出的那一个
            if (inventory.RemoveSlotItems(slot, 1) <= 0)
            {
                projectile.ToRemove = true;
                reason = "consume-refused";
                return false;
            }
            spawned = 1;
            firstPosition = projectile.Position;
            firstVelocity = projectile.Velocity;
            return true;
        }

        /// <summary>
        /// 弓：拉力 / 消耗箭 / 弹种 / 耐久。
        /// </summary>
        private bool TryFireBow(ComponentPlayer player, IInventory inventory, int slot, int itemValue, Block block, global::Engine.Vector3 direction, out int spawned, out global::Engine.Vector3 firstPosition, out global::Engine.Vector3 firstVelocity, out string reason)
        {
            spawned = 0;
            firstPosition = global::Engine.Vector3.Zero;
            firstVelocity = global::Engine.Vector3.Zero;
            reason = null;
            if (!(block is BowBlock))
            {
                reason = "item-not-bow";
                return false;
            }
            // The draw is clamped to 0 to 15. An arrow is fired only when one is loaded. The bow
            // is always reset to zero draw and takes wear by draw, even without an arrow.
            int data = Game.Terrain.ExtractData(itemValue);
            int draw = MathUtils.Clamp(BowBlock.GetDraw(data), 0, 15);
            ArrowBlock.ArrowType? arrowType = BowBlock.GetArrowType(data);
            Game.Projectile projectile = null;
            if (arrowType.HasValue)
            {
                // 有箭才发射；无箭则不扣箭
                ComponentBody body = player.ComponentBody;
                ComponentCreatureModel model = player.ComponentCreatureModel;
                global::Engine.Vector3 origin = model.EyePosition + body.Matrix.Right * 0.3f - body.Matrix.Up * 0.2f;
                global::Engine.Vector3 randomVelocity = global::Engine.Vector3.Zero;
                ArrowBlock.ArrowType arrowTypeValue = arrowType.Value;
                if (arrowTypeValue == ArrowBlock.ArrowType.WoodenArrow)
                {
                    randomVelocity = new global::Engine.Vector3(0.025f, 0.025f, 0.025f);
                }
                else if (arrowTypeValue == ArrowBlock.ArrowType.StoneArrow)
                {
                    randomVelocity = new global::Engine.Vector3(0.01f, 0.01f, 0.01f);
                }
                // Speed is 28 × (draw / 15)^0.75: draw 15 gives 28, and draw 4 gives about 10.4.
                // It is then scaled by the same strength factor as throwables.
                float speed = MathUtils.Lerp(0f, 28f, MathUtils.Pow(draw / 15f, 0.75f));
                if (player.ComponentLevel != null)
                {
                    speed *= 0.5f * (player.ComponentLevel.StrengthFactor - 1f) + 1f;
                }
                global::Engine.Vector3 normalized1 = global::Engine.Vector3.Normalize(global::Engine.Vector3.Cross(direction, global::Engine.Vector3.UnitY));
                global::Engine.Vector3 normalized2 = global::Engine.Vector3.Normalize(global::Engine.Vector3.Cross(direction, normalized1));
                // The random spread is drawn on two axes across the aim and one along it. Wooden
                // arrows spread up to 0.025, stone arrows up to 0.01, and other arrow types not at
                // all.
                global::Engine.Vector3 spread = m_requestRandom.Float(-randomVelocity.X, randomVelocity.X) * normalized1 + m_requestRandom.Float(-randomVelocity.Y, randomVelocity.Y) * normalized2 + m_requestRandom.Float(-randomVelocity.Z, randomVelocity.Z) * direction;
                global::Engine.Vector3 velocity = body.Velocity + (direction + spread) * speed;
                int arrowValue = Game.Terrain.MakeBlockValue(ArrowBlock.Index, 0, ArrowBlock.SetArrowType(0, arrowType.Value));
                projectile = FireHostProjectile(arrowValue, origin, velocity, global::Engine.Vector3.Zero, player);
                if (projectile != null)
                {
                    spawned = 1;
                    firstPosition = projectile.Position;
                    firstVelocity = projectile.Velocity;
                    // The arrow is taken out of the bow's data only when the projectile actually
                    // spawned.
                    data = BowBlock.SetArrowType(data, null);
                }
            }
            // Wear is 2 at full draw, 1 from draw 4 to 14, and 0 below that.
            int wear = draw >= 15 ? 2 : (draw >= 4 ? 1 : 0);
            int newValue = Game.Terrain.MakeBlockValue(BowBlock.Index, 0, BowBlock.SetDraw(data, 0));
            // If the held bow cannot be replaced, the arrow just fired is marked for removal and
            // the shot is refused, so the inventory and the world stay consistent.
            if (!TryReplaceHeldStack(inventory, slot, newValue, out reason))
            {
                if (projectile != null)
                {
                    projectile.ToRemove = true;
                }
                spawned = 0;
                return false;
            }
            player.ComponentMiner?.DamageActiveTool(wear);
            return true;
        }

        /// <summary>弩：满拉力 + 有箭才发射；拉力恒清零；弹种 / 耐久。</summary>
        private bool TryFireCrossbow(ComponentPlayer player, IInventory inventory, int slot, int itemValue, Block block, global::Engine.Vector3 direction, out int spawned, out global::Engine.Vector3 firstPosition, out global::Engine.Vector3 firstVelocity, out string reason)
        {
            spawned = 0;
            firstPosition = global::Engine.Vector3.Zero;
            firstVelocity = global::Engine.Vector3.Zero;
            reason = null;
            if (!(block is CrossbowBlock))
            {
                reason = "item-not-crossbow";
                return false;
            }
            int data = Game.Terrain.ExtractData(itemValue);
            int draw = CrossbowBlock.GetDraw(data);
            ArrowBlock.ArrowType? arrowType = CrossbowBlock.GetArrowType(data);
            Game.Projectile projectile = null;
            // Fires only at full draw with an arrow loaded, at a fixed 38 units per second along
            // the host aim. Any other state just resets the draw.
            if (draw == 15 && arrowType.HasValue)
            {
                ComponentBody body = player.ComponentBody;
                ComponentCreatureModel model = player.ComponentCreatureModel;
                global::Engine.Vector3 origin = model.EyePosition + body.Matrix.Right * 0.3f - body.Matrix.Up * 0.2f;
                global::Engine.Vector3 velocity = body.Velocity + 38f * direction;
                int firedArrowValue = Game.Terrain.MakeBlockValue(ArrowBlock.Index, 0, ArrowBlock.SetArrowType(0, arrowType.Value));
                projectile = FireHostProjectile(firedArrowValue, origin, velocity, global::Engine.Vector3.Zero, player);
                if (projectile != null)
                {
                    spawned = 1;
                    firstPosition = projectile.Position;
                    firstVelocity = projectile.Velocity;
                    data = CrossbowBlock.SetArrowType(data, null);
                }
            }
            int newValue = Game.Terrain.MakeBlockValue(CrossbowBlock.Index, 0, CrossbowBlock.SetDraw(data, 0));
            if (!TryReplaceHeldStack(inventory, slot, newValue, out reason))
            {
                if (projectile != null)
                {
                    projectile.ToRemove = true;
                }
                spawned = 0;
                return false;
            }
            // Wear of 1 applies whenever the crossbow had any draw, including an unloaded release.
            if (draw > 0)
            {
                player.ComponentMiner?.DamageActiveTool(1);
            }
            return true;
        }

        /// <summary>
        /// 火枪：弹丸（StoppedAction=Disappear）；击锤复位 / 装填清空 / 耐久；浸水时哑火。
        /// 散布随机数由主机生成。
        /// </summary>
        private bool TryFireMusket(ComponentPlayer player, IInventory inventory, int slot, int itemValue, Block block, global::Engine.Vector3 direction, out int spawned, out global::Engine.Vector3 firstPosition, out global::Engine.Vector3 firstVelocity, out bool misfire, out string reason)
        {
            spawned = 0;
            misfire = false;
            firstPosition = global::Engine.Vector3.Zero;
            firstVelocity = global::Engine.Vector3.Zero;
            reason = null;
            if (!(block is MusketBlock))
            {
                reason = "item-not-musket";
                return false;
            }
            int data = Game.Terrain.ExtractData(itemValue);
            // An uncocked hammer refuses the shot before anything changes.
            if (!MusketBlock.GetHammerState(data))
            {
                reason = "hammer-not-cocked";
                return false;
            }
            MusketBlock.LoadState loadState = MusketBlock.GetLoadState(data);
            BulletBlock.BulletType? bulletType = MusketBlock.GetBulletType(data);
            bool charged = false;
            int bulletValue = 0;
            int bulletCount = 0;
            float speed = 0f;
            global::Engine.Vector3 randomVelocity = global::Engine.Vector3.Zero;
            // Loaded buckshot fires 8 balls at 80 with wide spread along the aim. A single
            // buckshot ball fires at 60. Any other bullet fires alone at 120 with no spread.
            // Gunpowder or a wad alone count as a charge, but no bullet leaves the barrel.
            switch (loadState)
            {
                case MusketBlock.LoadState.Gunpowder:
                case MusketBlock.LoadState.Wad:
                    charged = true;
                    break;
                case MusketBlock.LoadState.Loaded:
                    charged = true;
                    if (bulletType.GetValueOrDefault() == BulletBlock.BulletType.Buckshot)
                    {
                        bulletValue = Game.Terrain.MakeBlockValue(BulletBlock.Index, 0, BulletBlock.SetBulletType(0, BulletBlock.BulletType.BuckshotBall));
                        bulletCount = 8;
                        randomVelocity = new global::Engine.Vector3(0.04f, 0.04f, 0.25f);
                        speed = 80f;
                    }
                    else if (bulletType.GetValueOrDefault() == BulletBlock.BulletType.BuckshotBall)
                    {
                        bulletValue = Game.Terrain.MakeBlockValue(BulletBlock.Index, 0, BulletBlock.SetBulletType(0, BulletBlock.BulletType.BuckshotBall));
                        bulletCount = 1;
                        randomVelocity = new global::Engine.Vector3(0.06f, 0.06f, 0f);
                        speed = 60f;
                    }
                    else if (bulletType.HasValue)
                    {
                        bulletValue = Game.Terrain.MakeBlockValue(BulletBlock.Index, 0, BulletBlock.SetBulletType(0, bulletType.Value));
                        bulletCount = 1;
                        speed = 120f;
                    }
                    break;
            }
            List<Game.Projectile> spawnedProjectiles = new List<Game.Projectile>();
            if (charged)
            {
                ComponentBody body = player.ComponentBody;
                ComponentCreatureModel model = player.ComponentCreatureModel;
                global::Engine.Vector3 origin = model.EyePosition + body.Matrix.Right * 0.3f - body.Matrix.Up * 0.2f;
                // An ImmersionFactor above 0.4 is a misfire: the charge is used up, but no
                // projectile spawns.
                misfire = body.ImmersionFactor > 0.4f;
                if (!misfire && bulletCount > 0)
                {
                    global::Engine.Vector3 normalized1 = global::Engine.Vector3.Normalize(global::Engine.Vector3.Cross(direction, global::Engine.Vector3.UnitY));
                    global::Engine.Vector3 normalized2 = global::Engine.Vector3.Normalize(global::Engine.Vector3.Cross(direction, normalized1));
                    for (int i = 0; i < bulletCount; i++)
                    {
                        global::Engine.Vector3 spread = m_requestRandom.Float(-randomVelocity.X, randomVelocity.X) * normalized1 + m_requestRandom.Float(-randomVelocity.Y, randomVelocity.Y) * normalized2 + m_requestRandom.Float(-randomVelocity.Z, randomVelocity.Z) * direction;
                        global::Engine.Vector3 velocity = body.Velocity + speed * (direction + spread);
                        Game.Projectile projectile = FireHostProjectile(bulletValue, origin, velocity, global::Engine.Vector3.Zero, player);
                        if (projectile != null)
                        {
                            // Musket projectiles disappear when they stop, instead of following
                            // the projectile's default stop behaviour.
                            projectile.ProjectileStoppedAction = ProjectileStoppedAction.Disappear;
                            spawnedProjectiles.Add(projectile);
                            if (spawned == 0)
                            {
                                firstPosition = projectile.Position;
                                firstVelocity = projectile.Velocity;
                            }
                            spawned++;
                        }
                    }
                }
                // Any charged shot, including a misfire, empties the barrel. The hammer is
                // released in every case.
                data = MusketBlock.SetLoadState(data, MusketBlock.LoadState.Empty);
            }
            data = MusketBlock.SetHammerState(data, false);
            int newValue = Game.Terrain.MakeBlockValue(MusketBlock.Index, 0, data);
            if (!TryReplaceHeldStack(inventory, slot, newValue, out reason))
            {
                for (int i = 0; i < spawnedProjectiles.Count; i++)
                {
                    spawnedProjectiles[i].ToRemove = true;
                }
                spawned = 0;
                return false;
            }
            if (charged)
            {
                player.ComponentMiner?.DamageActiveTool(1);
            }
            return true;
        }

        /// <summary>
        /// 主机权威生成投射物并计数；生成失败计为碰撞。
        /// </summary>
        private Game.Projectile FireHostProjectile(int value, global::Engine.Vector3 origin, global::Engine.Vector3 velocity, global::Engine.Vector3 angularVelocity, ComponentCreature owner)
        {
            m_fireSpawnAtHost++;
            Game.Projectile result = m_projectiles.FireProjectile(value, origin, velocity, angularVelocity, owner);
            if (result == null)
            {
                m_fireSpawnCollided++;
            }
            return result;
        }

        /// <summary>
        /// 主机侧 aim 一致性：客户端声明的方向必须落在主机视线的锥内，否则拒绝；采用的是主机视线。
        /// </summary>
        private static bool TryResolveHostAim(ComponentPlayer player, global::Engine.Vector3 claimedDirection, out global::Engine.Vector3 direction, out string reason)
        {
            direction = global::Engine.Vector3.Zero;
            reason = null;
            ComponentCreatureModel model = player?.ComponentCreatureModel;
            if (model == null)
            {
                reason = "no-model";
                return false;
            }
            if (player.ComponentLocomotion == null)
            {
                reason = "no-locomotion";
                return false;
            }
            // The host's aim is the forward vector of the avatar's eye rotation. A non-finite
            // vector, or one shorter than 0.5, refuses the shot.
            global::Engine.Vector3 serverAim = global::Engine.Matrix.CreateFromQuaternion(model.EyeRotation).Forward;
            if (!IsFinite(serverAim) || serverAim.LengthSquared() < 0.25f)
            {
                reason = "host-direction-invalid";
                return false;
            }
            serverAim = global::Engine.Vector3.Normalize(serverAim);
            // A claimed direction shorter than 0.001 cannot be normalized meaningfully and is
            // refused before the angle check.
            if (!IsFinite(claimedDirection) || claimedDirection.LengthSquared() < 1E-06f)
            {
                reason = "direction-invalid";
                return false;
            }
            global::Engine.Vector3 claimed = global::Engine.Vector3.Normalize(claimedDirection);
            // 声明方向与主机视线夹角过大则拒绝（Dot < 0.25f）
            if (global::Engine.Vector3.Dot(claimed, serverAim) < 0.25f)
            {
                reason = "direction-mismatch";
                return false;
            }
            direction = serverAim;
            return true;
        }

        /// <summary>
        /// True only when all three components are neither NaN nor infinity.
        /// </summary>
        private static bool IsFinite(global::Engine.Vector3 value)
        {
            return !float.IsNaN(value.X) && !float.IsInfinity(value.X) && !float.IsNaN(value.Y) && !float.IsInfinity(value.Y) && !float.IsNaN(value.Z) && !float.IsInfinity(value.Z);
        }

        /// <summary>
        /// Host-side lookup shared by drop and fire. The client id must be a remote avatar with a
        /// player, a body and health above zero. Each failure names the first missing piece.
        /// </summary>
        private bool TryResolveHostActor(Project project, int clientId, out ComponentPlayer player, out PlayerData playerData, out string reason)
        {
            player = null;
            playerData = null;
            reason = null;
            if (m_spawner == null)
            {
                reason = "no-spawner";
                return false;
            }
            if (clientId <= 0)
            {
                reason = "not-player-peer";
                return false;
            }
            if (!m_spawner.TryGet(clientId, out playerData) || playerData == null)
            {
                reason = "no-avatar";
                return false;
            }
            player = playerData.ComponentPlayer;
            if (player == null)
            {
                reason = "no-avatar";
                return false;
            }
            if (player.ComponentBody == null)
            {
                reason = "no-body";
                return false;
            }
            ComponentHealth health = player.ComponentHealth;
            if (health == null)
            {
                reason = "no-health";
                return false;
            }
            if (health.Health <= 0f)
            {
                reason = "dead";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null for contents 0, for contents out of range, or when the block table is not
        /// loaded. Callers treat null as an illegal item.
        /// </summary>
        private static Block ResolveBlock(int value)
        {
            int contents = Game.Terrain.ExtractContents(value);
            if (contents <= 0 || BlocksManager.Blocks == null || contents >= BlocksManager.Blocks.Length)
            {
                return null;
            }
            return BlocksManager.Blocks[contents];
        }

        /// <summary>
        /// Copies every slot's value and count at this moment. Two calls around a change feed
        /// BuildInventoryDelta.
        /// </summary>
        private static void CaptureInventorySlots(IInventory inventory, out int[] values, out int[] counts)
        {
            int slotsCount = inventory.SlotsCount;
            values = new int[slotsCount];
            counts = new int[slotsCount];
            for (int i = 0; i < slotsCount; i++)
            {
                values[i] = inventory.GetSlotValue(i);
                counts[i] = inventory.GetSlotCount(i);
            }
        }

        /// <summary>
        /// 替换槽内当前持有的单物（弓 / 弩 / 火枪）：先移除一个旧值，再放入新值；失败时回滚旧物。
        /// </summary>
        private bool TryReplaceHeldStack(IInventory inventory, int slot, int newValue, out string reason)
        {
            reason = null;
            int heldValue = inventory.GetSlotValue(slot);
            int heldCount = inventory.GetSlotCount(slot);
            if (heldCount <= 0 || heldValue == 0)
            {
                reason = "consume-refused";
                return false;
            }
            // Exactly one item is taken out and replaced with newValue. If the slot held a stack
            // of more than one, the add can throw, and then the old item is put back.
            int removed = inventory.RemoveSlotItems(slot, 1);
            if (removed <= 0)
            {
                reason = "consume-refused";
                return false;
            }
            try
            {
                inventory.AddSlotItems(slot, newValue, removed);
            }
            catch (Exception addException)
            {
                // 放回旧物
                try
                {
                    inventory.AddSlotItems(slot, heldValue, removed);
                }
                catch (Exception rollbackException)
                {
                    // 回滚失败只记录
                    LogRateLimited("replace-rollback:" + slot + ":" + rollbackException.GetType().Name, "槽位 " + slot + " 替换失败后回滚也失败（" + rollbackException.GetType().Name + " " + rollbackException.Message + "）→ 该槽可能少 1 件，请人工检查背包");
                }
                reason = "replace-refused-stack";
                LogRateLimited("replace-stack:" + slot + ":" + addException.GetType().Name, "槽位 " + slot + " 仍是旧值堆叠（value=" + heldValue + " count=" + heldCount + "），无法直接换成新值（" + addException.GetType().Name + " " + addException.Message + "）→ 明确拒绝并回滚");
                return false;
            }
            // The slot is read back after the add, because an inventory may accept the call and
            // still end up with a different value.
            int actualValue = inventory.GetSlotValue(slot);
            int actualCount = inventory.GetSlotCount(slot);
            if (actualValue != newValue || actualCount <= 0)
            {
                reason = "replace-refused";
                LogRateLimited("replace-refused:" + slot, "槽位 " + slot + " 替换后校验失败（期望 value=" + newValue + " count>0，实际 value=" + actualValue + " count=" + actualCount + "，背包类型 " + inventory.GetType().Name + "）→ 明确拒绝");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Client side: applies a host state. Action 2 removes the replica if it exists and
        /// succeeds either way. A known live replica gets a new target. Anything else creates a
        /// local pickable, with m_applyingNetworkPickable set during the add, and registers it
        /// under the host id.
        /// </summary>
        public bool TryApplyPickable(in PickableStateData state, out string reason)
        {
            reason = null;
            if (!m_clientReplica)
            {
                reason = "not-client-replica";
                return false;
            }
            if (m_pickables == null)
            {
                reason = "no-pickables-subsystem";
                return false;
            }
            if (state.Action == 2)
            {
                ClientPickableReplica removeReplica;
                if (m_clientPickables.TryGetValue(state.Id, out removeReplica))
                {
                    RemovePickableReplica(removeReplica);
                    m_clientPickables.Remove(state.Id);
                    m_replicasRemoved++;
                }
                return true;
            }
            ClientPickableReplica existing;
            // A replica whose pickable the engine has already removed is treated as unknown, so
            // the same id is created again.
            if (m_clientPickables.TryGetValue(state.Id, out existing) && existing.Pickable != null && !existing.Pickable.ToRemove)
            {
                ApplyPickableTarget(existing, in state);
                m_replicasUpdated++;
                return true;
            }
            global::Engine.Matrix? stuckMatrix = state.HasStuckMatrix ? CreateStuckMatrix(state.StuckPosition, state.StuckRotation) : null;
            m_applyingNetworkPickable = true;
            Game.Pickable pickable;
            try
            {
                pickable = m_pickables.AddPickable(state.Value, state.Count, state.Position, state.Velocity, stuckMatrix);
            }
            catch (Exception e)
            {
                reason = "add-threw-" + e.GetType().Name;
                m_applyFailures++;
                return false;
            }
            finally
            {
                m_applyingNetworkPickable = false;
            }

            if (pickable == null)
            {
                reason = "add-returned-null";
                m_applyFailures++;
                return false;
            }
            // A new replica starts uninitialized, so the first tick snaps it to the target instead
            // of blending from the spawn point.
            existing = new ClientPickableReplica
            {
                Pickable = pickable,
                LastUpdateTime = global::Engine.Time.RealTime
            };
            ApplyPickableTarget(existing, in state);
            m_clientPickables[state.Id] = existing;
            m_replicasCreated++;
            return true;
        }

        /// <summary>
        /// Rebuilds the stuck transform from the rotation and position that the host capture split
        /// it into.
        /// </summary>
        private static global::Engine.Matrix CreateStuckMatrix(global::Engine.Vector3 position, global::Engine.Quaternion rotation)
        {
            global::Engine.Matrix matrix = global::Engine.Matrix.CreateFromQuaternion(rotation);
            matrix.Translation = position;
            return matrix;
        }

        /// <summary>
        /// Keeps the old target as the previous one, but marks it usable only after the replica's
        /// first tick. The resting check then never compares against an unset target. Value, count
        /// and stuck transform are applied at once, while position and velocity are left to the
        /// tick.
        /// </summary>
        private static void ApplyPickableTarget(ClientPickableReplica replica, in PickableStateData state)
        {
            replica.PreviousTargetPosition = replica.TargetPosition;
            replica.HasPreviousTargetPosition = replica.Initialized;
            replica.TargetPosition = state.Position;
            replica.TargetVelocity = state.Velocity;
            replica.TargetHasFlyTo = state.HasFlyTo;
            replica.TargetFlyTo = state.FlyTo;
            replica.LastUpdateTime = global::Engine.Time.RealTime;
            Game.Pickable pickable = replica.Pickable;
            if (pickable == null)
            {
                return;
            }
            pickable.Value = state.Value;
            pickable.Count = state.Count;
            pickable.StuckMatrix = state.HasStuckMatrix ? CreateStuckMatrix(state.StuckPosition, state.StuckRotation) : null;
        }

        /// <summary>
        /// Client side: the same create, update and remove flow as pickables. A projectile replica
        /// is added with no owner, and a bomb gets its fuse trail when it is created.
        /// </summary>
        public bool TryApplyProjectile(in ProjectileStateData state, out string reason)
        {
            reason = null;
            if (!m_clientReplica)
            {
                reason = "not-client-replica";
                return false;
            }
            if (m_projectiles == null)
            {
                reason = "no-projectiles-subsystem";
                return false;
            }
            if (state.Action == 2)
            {
                ClientProjectileReplica removeReplica;
                if (m_clientProjectiles.TryGetValue(state.Id, out removeReplica))
                {
                    RemoveProjectileReplica(removeReplica);
                    m_clientProjectiles.Remove(state.Id);
                    m_replicasRemoved++;
                }
                return true;
            }
            ClientProjectileReplica existing;
            if (m_clientProjectiles.TryGetValue(state.Id, out existing) && existing.Projectile != null && !existing.Projectile.ToRemove)
            {
                ApplyProjectileTarget(existing, in state);
                m_replicasUpdated++;
                return true;
            }
            Game.Projectile projectile;
            try
            {
                projectile = m_projectiles.AddProjectile(state.Value, state.Position, state.Velocity, state.AngularVelocity, null);
            }
            catch (Exception e)
            {
                reason = "add-threw-" + e.GetType().Name;
                m_applyFailures++;
                return false;
            }
            if (projectile == null)
            {
                reason = "add-returned-null";
                m_applyFailures++;
                return false;
            }
            existing = new ClientProjectileReplica
            {
                Projectile = projectile,
                LastUpdateTime = global::Engine.Time.RealTime
            };
            ApplyProjectileTarget(existing, in state);
            EnsureClientBombTrail(projectile, state.Value);
            m_clientProjectiles[state.Id] = existing;
            m_replicasCreated++;
            return true;
        }

        /// <summary>
        /// 客户端投射物纯表现复制不走引擎模拟，因此炸弹引信（拖尾粒子）的视听效果要在本地补一次：
        /// 按投射物块类型补拖尾；真正爆炸由主机执行。
        /// </summary>
        private void EnsureClientBombTrail(Game.Projectile projectile, int value)
        {
            if (projectile == null)
            {
                return;
            }
            int contents = Game.Terrain.ExtractContents(value);
            if (contents <= 0 || BlocksManager.Blocks == null || contents >= BlocksManager.Blocks.Length)
            {
                return;
            }
            Block block = BlocksManager.Blocks[contents];
            if (!(block is BombBlock) && !(block is IncendiaryBombBlock))
            {
                return;
            }
            m_projectiles.AddTrail(projectile, new global::Engine.Vector3(0f, 0.25f, 0.1f), new BombFuseTrailParticleSystem(projectile));
        }

        /// <summary>
        /// Stores the target for the tick. Value, incendiary flag and trail offset apply
        /// immediately, because the tick does not blend them.
        /// </summary>
        private static void ApplyProjectileTarget(ClientProjectileReplica replica, in ProjectileStateData state)
        {
            replica.TargetPosition = state.Position;
            replica.TargetVelocity = state.Velocity;
            replica.TargetRotation = state.Rotation;
            replica.TargetAngularVelocity = state.AngularVelocity;
            replica.TargetTrailOffset = state.TrailOffset;
            replica.TargetStuck = state.Stuck;
            replica.TargetIncendiary = state.Incendiary;
            replica.LastUpdateTime = global::Engine.Time.RealTime;
            if (replica.Projectile == null)
            {
                return;
            }
            replica.Projectile.Value = state.Value;
            replica.Projectile.IsIncendiary = state.Incendiary;
            replica.Projectile.TrailOffset = state.TrailOffset;
        }

        /// <summary>
        /// Runs the client smoothing. The frame step is capped at 0.05 seconds, so a long stall
        /// does not make replicas jump.
        /// </summary>
        public void TickClient(float deltaTime)
        {
            if (!m_clientReplica)
            {
                return;
            }
            float step = MathUtils.Clamp(deltaTime, 0f, 0.05f);
            double now = global::Engine.Time.RealTime;
            m_ownDropPredictions.Prune(now);
            UpdatePickableReplicas(step, now);
            UpdateProjectileReplicas(step, now);
        }

        private void UpdatePickableReplicas(float step, double now)
        {
            List<int> stale = null;
            foreach (KeyValuePair<int, ClientPickableReplica> pair in m_clientPickables)
            {
                ClientPickableReplica replica = pair.Value;
                Game.Pickable pickable = replica.Pickable;
                if (pickable == null || pickable.ToRemove)
                {
                    if (stale == null)
                    {
                        stale = new List<int>();
                    }
                    stale.Add(pair.Key);
                    continue;
                }
                // Extrapolation uses at most 0.25 seconds since the last state, so a lost update
                // cannot push a replica far along its last velocity.
                double age = MathUtils.Clamp(now - replica.LastUpdateTime, 0d, 0.25);
                global::Engine.Vector3 predicted = replica.TargetPosition + replica.TargetVelocity * (float)age;
                bool resting = replica.HasPreviousTargetPosition && global::Engine.Vector3.DistanceSquared(replica.TargetPosition, replica.PreviousTargetPosition) < RestingPositionEpsilonSquared;
                // A replica that is slow (speed under 0.2) or has settled between targets, and is
                // not flying toward a player, is pinned to the target with zero velocity.
                if (!replica.TargetHasFlyTo && (replica.TargetVelocity.LengthSquared() < 0.04f || resting))
                {
                    pickable.Position = replica.TargetPosition;
                    pickable.Velocity = global::Engine.Vector3.Zero;
                    replica.PresentationVelocity = global::Engine.Vector3.Zero;
                    replica.Initialized = true;
                }
                else if (!replica.Initialized)
                {
                    pickable.Position = replica.TargetPosition;
                    pickable.Velocity = replica.TargetVelocity;
                    replica.PresentationVelocity = replica.TargetVelocity;
                    replica.Initialized = true;
                }
                else
                {
                    // Exponential approach, capped at 24 units per second. Example: at a 1/60
                    // second step the blend is about 0.18 and the cap 0.4 units, so a 1 unit error
                    // moves 0.18. At a 0.05 step the blend is about 0.45 and the cap 1.2 units.
                    global::Engine.Vector3 error = predicted - pickable.Position;
                    float blend = 1f - (float)Math.Exp(-12f * step);
                    global::Engine.Vector3 correction = error * blend;
                    float maxStep = 24f * step;
                    float length = correction.Length();
                    if (length > maxStep)
                    {
                        correction *= maxStep / length;
                    }
                    pickable.Position += correction;
                    if (global::Engine.Vector3.DistanceSquared(pickable.Position, predicted) < RestingPositionEpsilonSquared)
                    {
                        pickable.Position = predicted;
                    }
                    // The shown velocity aims to close the remaining error in about 0.18 seconds
                    // on top of the target velocity, and is itself blended so that it does not
                    // jump.
                    global::Engine.Vector3 desiredVelocity = replica.TargetVelocity + error / 0.18f;
                    float velocityBlend = 1f - (float)Math.Exp(-10f * step);
                    replica.PresentationVelocity = global::Engine.Vector3.Lerp(replica.PresentationVelocity, desiredVelocity, velocityBlend);
                    pickable.Velocity = replica.PresentationVelocity;
                }
                pickable.FlyToPosition = replica.TargetHasFlyTo ? replica.TargetFlyTo : null;
            }
            // Replicas whose pickable the engine removed on its own are forgotten here, after
            // enumeration, so a later state for that id creates a new one.
            if (stale == null)
            {
                return;
            }
            for (int i = 0; i < stale.Count; i++)
            {
                m_clientPickables.Remove(stale[i]);
            }
        }

        private void UpdateProjectileReplicas(float step, double now)
        {
            List<int> stale = null;
            foreach (KeyValuePair<int, ClientProjectileReplica> pair in m_clientProjectiles)
            {
                ClientProjectileReplica replica = pair.Value;
                Game.Projectile projectile = replica.Projectile;
                if (projectile == null || projectile.ToRemove)
                {
                    if (stale == null)
                    {
                        stale = new List<int>();
                    }
                    stale.Add(pair.Key);
                    continue;
                }
                // Projectiles extrapolate for up to 0.35 seconds with a gravity of 10. Example:
                // after 0.2 seconds the position drops 0.2 below the straight line and vertical
                // speed falls by 2.
                float age = (float)MathUtils.Clamp(now - replica.LastUpdateTime, 0d, 0.35);
                global::Engine.Vector3 predicted = replica.TargetPosition + replica.TargetVelocity * age;
                predicted.Y -= 5f * age * age;
                global::Engine.Vector3 velocity = replica.TargetVelocity + new global::Engine.Vector3(0f, -10f * age, 0f);
                // A stuck projectile is held exactly at its target with no motion.
                if (replica.TargetStuck)
                {
                    predicted = replica.TargetPosition;
                    velocity = global::Engine.Vector3.Zero;
                }
                if (!replica.Initialized)
                {
                    projectile.Position = predicted;
                    projectile.Velocity = velocity;
                    projectile.Rotation = replica.TargetRotation;
                    projectile.AngularVelocity = replica.TargetAngularVelocity;
                    replica.Initialized = true;
                }
                else
                {
                    // An error above 5 units (25 squared) snaps at once. Smaller errors close 35
                    // percent per tick, and velocity and rotation close half the gap.
                    if (global::Engine.Vector3.DistanceSquared(projectile.Position, predicted) > 25f)
                    {
                        projectile.Position = predicted;
                    }
                    else
                    {
                        projectile.Position = global::Engine.Vector3.Lerp(projectile.Position, predicted, 0.35f);
                    }
                    projectile.Velocity = global::Engine.Vector3.Lerp(projectile.Velocity, velocity, 0.5f);
                    projectile.Rotation = global::Engine.Vector3.Lerp(projectile.Rotation, replica.TargetRotation, 0.5f);
                    projectile.AngularVelocity = global::Engine.Vector3.Lerp(projectile.AngularVelocity, replica.TargetAngularVelocity, 0.5f);
                }
                projectile.TrailOffset = replica.TargetTrailOffset;
                projectile.IsIncendiary = replica.TargetIncendiary;
            }
            if (stale == null)
            {
                return;
            }
            for (int i = 0; i < stale.Count; i++)
            {
                m_clientProjectiles.Remove(stale[i]);
            }
        }

        /// <summary>
        /// Host only. Called before the engine's pickup pass: it copies the inventory of every
        /// remote avatar and opens the window so that removed pickables are recorded.
        /// EndPickupWindow must follow, since it alone closes the window.
        /// </summary>
        public void BeginPickupWindow()
        {
            m_windowRemovedPickables.Clear();
            m_windowAvatarInventories = null;
            m_pickupWindowActive = false;
            if (m_clientReplica || m_spawner == null || m_project == null)
            {
                return;
            }
            foreach (int clientId in m_spawner.ClientIds)
            {
                PlayerData data;
                if (!m_spawner.TryGet(clientId, out data))
                {
                    continue;
                }
                ComponentPlayer player = data?.ComponentPlayer;
                IInventory inventory = player?.ComponentMiner?.Inventory;
                if (inventory == null)
                {
                    continue;
                }
                LogOnce("pickup-window-avatar:" + clientId, "拾取窗口化身背包：clientId=" + clientId + " slots=" + inventory.SlotsCount);
                AvatarInventorySnapshot snapshot = new AvatarInventorySnapshot
                {
                    ClientId = clientId,
                    Player = player,
                    Values = new int[inventory.SlotsCount],
                    Counts = new int[inventory.SlotsCount]
                };
                for (int s = 0; s < inventory.SlotsCount; s++)
                {
                    snapshot.Values[s] = inventory.GetSlotValue(s);
                    snapshot.Counts[s] = inventory.GetSlotCount(s);
                }
                (m_windowAvatarInventories ?? (m_windowAvatarInventories = new List<AvatarInventorySnapshot>())).Add(snapshot);
            }
            m_pickupWindowActive = true;
        }

        /// <summary>
        /// Compares each avatar's inventory with its snapshot from BeginPickupWindow. For every
        /// avatar whose slots changed, it builds an outcome from the changed slots and raises
        /// HostNativePickup. Without a prior Begin it only clears the removal list.
        /// </summary>
        public void EndPickupWindow()
        {
            m_pickupWindowActive = false;
            List<AvatarInventorySnapshot> snapshots = m_windowAvatarInventories;
            m_windowAvatarInventories = null;
            if (snapshots == null || snapshots.Count == 0)
            {
                m_windowRemovedPickables.Clear();
                return;
            }
            for (int i = 0; i < snapshots.Count; i++)
            {
                AvatarInventorySnapshot snapshot = snapshots[i];
                IInventory inventory = snapshot.Player?.ComponentMiner?.Inventory;
                // A slot count that changed during the window makes the snapshot useless, so that
                // avatar is skipped.
                if (inventory == null || inventory.SlotsCount != snapshot.Values.Length)
                {
                    continue;
                }
                List<int> changed = null;
                List<int> values = null;
                List<int> counts = null;
                for (int slot = 0; slot < inventory.SlotsCount; slot++)
                {
                    int value = inventory.GetSlotValue(slot);
                    int count = inventory.GetSlotCount(slot);
                    if (value != snapshot.Values[slot] || count != snapshot.Counts[slot])
                    {
                        (changed ?? (changed = new List<int>())).Add(slot);
                        (values ?? (values = new List<int>())).Add(value);
                        (counts ?? (counts = new List<int>())).Add(count);
                    }
                }
                if (changed == null)
                {
                    continue;
                }
                // 归属：窗口内被移除、且离本化身最近的那个掉落物 = 本次拾取物
                Game.Pickable picked = null;
                float bestDistance = float.MaxValue;
                // A missing body falls back to the origin. With no removed pickable at all, the
                // outcome has no pickable and reports the avatar position.
                global::Engine.Vector3 avatarFeet = ((snapshot.Player as ComponentCreature)?.ComponentBody)?.Position ?? global::Engine.Vector3.Zero;
                for (int j = 0; j < m_windowRemovedPickables.Count; j++)
                {
                    Game.Pickable candidate = m_windowRemovedPickables[j];
                    float d = global::Engine.Vector3.DistanceSquared(candidate.Position, avatarFeet);
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        picked = candidate;
                    }
                }
                int replicaId = 0;
                PickableReplicaEngine.HostKey key;
                if (picked != null && m_pickableKeys.TryGetValue(picked, out key))
                {
                    replicaId = key.Id;
                }
                LogOnce("native-pickup-detected:" + snapshot.ClientId, "原生拾取检出：clientId=" + snapshot.ClientId + " 槽变更=" + changed.Count + " 归属pickable=" + replicaId + " 窗口内移除=" + m_windowRemovedPickables.Count);
                // The count comes from the removed pickable's remaining count, and the last flag
                // is true whenever a pickable was attributed.
                LanriZo.Modules.PickableAcquireOutcome outcome = new LanriZo.Modules.PickableAcquireOutcome(
                    picked != null ? picked.Count : 0,
                    picked != null,
                    changed.ToArray(),
                    values.ToArray(),
                    counts.ToArray(),
                    CurrentInventoryVersion(),
                    picked != null ? picked.Value : 0,
                    picked != null ? picked.Position : avatarFeet,
                    picked != null);
                m_hostNativePickups++;
                try
                {
                    HostNativePickup?.Invoke(snapshot.ClientId, outcome);
                }
                catch (Exception e)
                {
                    m_hostNativePickupFaults++;
                    LogProblemOnce("native-pickup:" + e.GetType().Name, "主机原生拾取通知处理器异常（clientId=" + snapshot.ClientId + " 槽位数=" + changed.Count + "）：" + e.GetType().Name + " " + e.Message + " → 拾取本身已生效，只是该客户端这次没收到通知（背包会在下次关键帧对齐）");
                }
            }
            m_windowRemovedPickables.Clear();
        }

        /// <summary>
        /// Hooked to PickableRemoved in Pump. Removals outside a window are ignored.
        /// </summary>
        private void OnHostPickableRemoved(Game.Pickable pickable)
        {
            if (m_pickupWindowActive)
            {
                m_windowRemovedPickables.Add(pickable);
            }
        }

        /// <summary>
        /// Lazy iterator handed to the pickables shell on the host. It yields each remote avatar
        /// that has a player, and counts one injection per avatar on every enumeration.
        /// </summary>
        private IEnumerable<ComponentPlayer> EnumerateAvatarPlayers()
        {
            // 客户端没有"拾取者"的充分依据：列表里每个玩家背包视图都是镜像，原生扫描会任意抢走别人物品。
            if (m_spawner != null && !m_clientReplica)
            {
                foreach (int clientId in m_spawner.ClientIds)
                {
                    PlayerData data;
                    if (!m_spawner.TryGet(clientId, out data))
                    {
                        continue;
                    }
                    ComponentPlayer player = data?.ComponentPlayer;
                    if (player != null)
                    {
                        m_avatarsInjected++;
                        yield return player;
                    }
                }
            }
            yield break;
        }

        /// <summary>
        /// Client only. Handles pickables in the engine list that are not replicas. Those within 3
        /// units of a replica with the same contents are removed as predictions the host copy has
        /// replaced. Those near a recent drop of this player are left alone until their replica
        /// arrives. All others are removed and remembered for grace.
        /// </summary>
        internal void CullForeignClientPickables()
        {
            if (!m_clientReplica || m_pickables == null)
            {
                return;
            }
            ReadOnlyList<Game.Pickable> list = m_pickables.Pickables;
            if (list.Count == 0)
            {
                return;
            }
            HashSet<Game.Pickable> ours = new HashSet<Game.Pickable>();
            foreach (KeyValuePair<int, ClientPickableReplica> pair in m_clientPickables)
            {
                if (pair.Value.Pickable != null)
                {
                    ours.Add(pair.Value.Pickable);
                }
            }
            double now = global::Engine.Time.RealTime;
            m_recentDropPredictions.RemoveAll(item => item.ExpiryTime <= now);
            List<Game.Pickable> remove = null;
            int deferred = 0;
            int removedPredictions = 0;
            for (int i = 0; i < list.Count; i++)
            {
                Game.Pickable foreign = list[i];
                if (foreign == null || ours.Contains(foreign))
                {
                    continue;
                }
                int foreignContents = Game.Terrain.ExtractContents(foreign.Value);
                bool matchedReplica = false;
                foreach (KeyValuePair<int, ClientPickableReplica> pair in m_clientPickables)
                {
                    Game.Pickable replicaPickable = pair.Value.Pickable;
                    if (replicaPickable == null || replicaPickable == foreign)
                    {
                        continue;
                    }
                    if (Game.Terrain.ExtractContents(replicaPickable.Value) != foreignContents)
                    {
                        continue;
                    }
                    if (global::Engine.Vector3.DistanceSquared(replicaPickable.Position, foreign.Position) > 9f)
                    {
                        // 9 is the squared distance, so the match radius is 3 units.
                        continue;
                    }
                    matchedReplica = true;
                    break;
                }
                if (matchedReplica)
                {
                    foreign.ToRemove = true;
                    List<Game.Pickable> liveList;
                    if (TryGetPickableList(out liveList))
                    {
                        liveList.Remove(foreign);
                    }
                    m_dropPredictionCulled++;
                    removedPredictions++;
                    continue;
                }
                bool hasRecentProjectionMatch = false;
                for (int j = 0; j < m_recentDropPredictions.Count; j++)
                {
                    PendingDropPrediction prediction = m_recentDropPredictions[j];
                    if (Game.Terrain.ExtractContents(prediction.ItemValue) != foreignContents)
                    {
                        continue;
                    }
                    if (global::Engine.Vector3.DistanceSquared(prediction.Position, foreign.Position) > 9f)
                    {
                        continue;
                    }
                    hasRecentProjectionMatch = true;
                    break;
                }
                if (hasRecentProjectionMatch)
                {
                    // 本机刚发出的丢弃还在等主机副本：暂缓清理，副本到达后再移除
                    m_dropPredictionDeferred++;
                    deferred++;
                    continue;
                }
                if (remove == null)
                {
                    remove = new List<Game.Pickable>();
                }
                remove.Add(foreign);
                // Remembered for 5 seconds, so an incoming host state for the same contents near
                // here can claim a short pickup grace through TryClaimOwnDropGrace.
                m_ownDropPredictions.Remember(foreignContents, foreign.Position, now, 5d);
            }
            if (remove != null)
            {
                for (int i = 0; i < remove.Count; i++)
                {
                    remove[i].ToRemove = true;
                    List<Game.Pickable> liveList;
                    if (TryGetPickableList(out liveList))
                    {
                        liveList.Remove(remove[i]);
                    }
                    m_foreignPickablesRemoved++;
                }
            }
            if (removedPredictions > 0)
            {
                LogRateLimited("drop-prediction-culled", "主机丢弃副本已出现 → 清掉 " + removedPredictions + " 个本地预测拾取物（累计 " + m_dropPredictionCulled + "）");
            }
            if (deferred > 0)
            {
                LogRateLimited("drop-prediction-deferred", "主机丢弃副本还没到 → 暂缓清理 " + deferred + " 个本地预测拾取物（累计暂缓 " + m_dropPredictionDeferred + "；副本到达后会清掉）");
            }
            if (remove != null)
            {
                LogRateLimited("foreign-pickable", "客户端清除了 " + remove.Count + " 个本地生成的拾取物（累计 " + m_foreignPickablesRemoved + "）：拾取物只能由主机创建并经实体复制下发");
            }
        }

        /// <summary>
        /// 客户端纯表现复制不模拟投射物：本地生成的投射物直接移除，
        /// 避免与主机实体复制的副本叠加双份飞行 / 伤害 / 地形改动。
        /// </summary>
        internal void CullForeignClientProjectiles()
        {
            if (!m_clientReplica || m_projectiles == null)
            {
                return;
            }
            ReadOnlyList<Game.Projectile> list = m_projectiles.Projectiles;
            if (list.Count == 0)
            {
                return;
            }
            HashSet<Game.Projectile> ours = new HashSet<Game.Projectile>();
            foreach (KeyValuePair<int, ClientProjectileReplica> pair in m_clientProjectiles)
            {
                if (pair.Value.Projectile != null)
                {
                    ours.Add(pair.Value.Projectile);
                }
            }
            List<Game.Projectile> remove = null;
            for (int i = 0; i < list.Count; i++)
            {
                Game.Projectile foreign = list[i];
                // Every projectile not held by a replica is removed, with no matching or deferral
                // as done for pickables.
                if (foreign == null || ours.Contains(foreign))
                {
                    continue;
                }
                if (remove == null)
                {
                    remove = new List<Game.Projectile>();
                }
                remove.Add(foreign);
            }
            if (remove == null)
            {
                return;
            }
            for (int i = 0; i < remove.Count; i++)
            {
                RemoveForeignProjectile(remove[i]);
                m_foreignProjectilesRemoved++;
            }
            LogRateLimited("foreign-projectile", "客户端清除了 " + remove.Count + " 个本地生成的投射物（累计 " + m_foreignProjectilesRemoved + "）：客户端不模拟投射物；武器开火必须由主机创建并经实体复制下发");
        }

        /// <summary>
        /// Marks the projectile and also takes it out of the live list when the list can be read,
        /// so it stops at once.
        /// </summary>
        private void RemoveForeignProjectile(Game.Projectile projectile)
        {
            if (projectile == null)
            {
                return;
            }
            projectile.ToRemove = true;
            List<Game.Projectile> liveList;
            if (TryGetProjectileList(out liveList))
            {
                liveList.Remove(projectile);
            }
        }

        /// <summary>
        /// Public wrapper that clears all client replicas. It always returns true.
        /// </summary>
        public bool ResetClientReplicas(string reason)
        {
            RemoveAllClientReplicas(reason);
            return true;
        }

        /// <summary>
        /// Removes every replica from the world and clears both maps. It does nothing when both are
        /// empty, so a repeated reset logs nothing.
        /// </summary>
        private void RemoveAllClientReplicas(string reason)
        {
            if (m_clientPickables.Count == 0 && m_clientProjectiles.Count == 0)
            {
                return;
            }
            int pickableCount = m_clientPickables.Count;
            int projectileCount = m_clientProjectiles.Count;
            foreach (KeyValuePair<int, ClientPickableReplica> pair in m_clientPickables)
            {
                RemovePickableReplica(pair.Value);
            }
            m_clientPickables.Clear();
            foreach (KeyValuePair<int, ClientProjectileReplica> pair in m_clientProjectiles)
            {
                RemoveProjectileReplica(pair.Value);
            }
            m_clientProjectiles.Clear();
            m_replicasRemoved += pickableCount + projectileCount;
            Log("清空实体副本（" + reason + "）：拾取物 " + pickableCount + " / 投射物 " + projectileCount);
        }

        /// <summary>
        /// Sets ToRemove and takes the pickable out of the engine list. When the list cannot be
        /// read, only the flag is set and the failure is counted.
        /// </summary>
        private void RemovePickableReplica(ClientPickableReplica replica)
        {
            if (replica == null || replica.Pickable == null)
            {
                return;
            }
            Game.Pickable pickable = replica.Pickable;
            pickable.ToRemove = true;
            List<Game.Pickable> list;
            if (!TryGetPickableList(out list))
            {
                // 无法访问列表时只能置 ToRemove；必须可审计
                m_pickableListFailures++;
                LogProblemOnce("pickable-list-remove", "无法访问 SubsystemPickables.m_pickables → 拾取物副本只能置 ToRemove（若 base.Update 不跑就会残留；计数 " + m_pickableListFailures + "）");
                return;
            }
            list.Remove(pickable);
        }

        /// <summary>
        /// Reads the engine's private pickable list once per subsystem instance. The cached list is
        /// reused while the owner reference matches, and a read failure is logged once per
        /// exception type.
        /// </summary>
        private bool TryGetPickableList(out List<Game.Pickable> list)
        {
            list = null;
            if (m_pickables == null)
            {
                return false;
            }
            if (m_pickableList != null && object.ReferenceEquals(m_pickableListOwner, m_pickables))
            {
                list = m_pickableList;
                return true;
            }
            try
            {
                m_pickableList = m_parentField.GetParentField<List<Game.Pickable>>(m_pickables, "m_pickables", typeof(SubsystemPickables));
                m_pickableListOwner = m_pickables;
            }
            catch (Exception e)
            {
                m_pickableList = null;
                m_pickableListOwner = null;
                LogProblemOnce("pickable-list-field:" + e.GetType().Name, "反射读取 SubsystemPickables.m_pickables 失败（" + e.GetType().Name + " " + e.Message + "）→ 客户端无法从列表移除拾取物副本");
                return false;
            }
            if (m_pickableList == null)
            {
                LogProblemOnce("pickable-list-null", "SubsystemPickables.m_pickables 为空（引擎版本差异）→ 无法移除拾取物副本");
                return false;
            }
            list = m_pickableList;
            return true;
        }

        /// <summary>
        /// Marks the projectile, spawns debris for contents 118, stops and detaches any trail
        /// particles, and takes it out of the engine list. Particle failures are swallowed, so the
        /// removal always reaches the list step.
        /// </summary>
        private void RemoveProjectileReplica(ClientProjectileReplica replica)
        {
            if (replica == null || replica.Projectile == null)
            {
                return;
            }
            Game.Projectile projectile = replica.Projectile;
            projectile.ToRemove = true;
            if (Game.Terrain.ExtractContents(projectile.Value) == 118)
            {
                try
                {
                    Block ice = BlocksManager.Blocks[118];
                    SubsystemParticles particles = m_project?.FindSubsystem<SubsystemParticles>(false);
                    SubsystemTerrain terrainSubsystem = m_project?.FindSubsystem<SubsystemTerrain>(false);
                    if (ice != null && particles != null && terrainSubsystem?.Terrain != null)
                    {
                        // Debris comes from block 118's own debris system at the projectile's
                        // position, with a scale of 1.
                        particles.AddParticleSystem(ice.CreateDebrisParticleSystem(terrainSubsystem, projectile.Position, projectile.Value, 1f));
                    }
                }
                catch (Exception)
                {
                    // 碎屑粒子只是视觉效果
                }
            }
            if (projectile.TrailParticleSystem != null)
            {
                try
                {
                    projectile.TrailParticleSystem.IsStopped = true;
                    SubsystemParticles particles = m_project?.FindSubsystem<SubsystemParticles>(false);
                    Game.ParticleSystemBase trail = projectile.TrailParticleSystem as Game.ParticleSystemBase;
                    if (trail != null && particles != null && particles.ContainsParticleSystem(trail))
                    {
                        particles.RemoveParticleSystem(trail);
                    }
                }
                catch (Exception)
                {
                    // 粒子清理失败不影响副本移除
                }
                projectile.TrailParticleSystem = null;
            }
            List<Game.Projectile> list;
            if (!TryGetProjectileList(out list))
            {
                m_projectileListFailures++;
                LogProblemOnce("projectile-list-remove", "无法访问 SubsystemProjectiles.m_projectiles → 投射物副本只能置 ToRemove，列表里可能残留（计数可审计：" + m_projectileListFailures + "）");
                return;
            }
            list.Remove(projectile);
        }

        /// <summary>
        /// Same cached reflection read as TryGetPickableList, for the projectile list.
        /// </summary>
        private bool TryGetProjectileList(out List<Game.Projectile> list)
        {
            list = null;
            if (m_projectiles == null)
            {
                return false;
            }
            if (m_projectileList != null && object.ReferenceEquals(m_projectileListOwner, m_projectiles))
            {
                list = m_projectileList;
                return true;
            }
            try
            {
                m_projectileList = m_parentField.GetParentField<List<Game.Projectile>>(m_projectiles, "m_projectiles", typeof(SubsystemProjectiles));
                m_projectileListOwner = m_projectiles;
            }
            catch (Exception e)
            {
                m_projectileList = null;
                m_projectileListOwner = null;
                LogProblemOnce("projectile-list-field:" + e.GetType().Name, "反射读取 SubsystemProjectiles.m_projectiles 失败（" + e.GetType().Name + " " + e.Message + "）→ 客户端无法从列表移除投射物副本");
                return false;
            }
            if (m_projectileList == null)
            {
                LogProblemOnce("projectile-list-null", "SubsystemProjectiles.m_projectiles 为空（引擎版本差异）→ 客户端无法移除投射物副本");
                return false;
            }
            list = m_projectileList;
            return true;
        }

        /// <summary>
        /// One-line status: the role, readiness, replica counts and every counter, plus the state
        /// of the grace and prediction tables.
        /// </summary>
        public string Describe()
        {
            return "clientReplica=" + m_clientReplica + " ready=" + IsReplicaReady + " pickables=" + m_clientPickables.Count + " projectiles=" + m_clientProjectiles.Count + " hostCaptures=" + m_hostCaptures + " ids=" + m_idAssignments + " created=" + m_replicasCreated + " updated=" + m_replicasUpdated + " removed=" + m_replicasRemoved + " applyFailures=" + m_applyFailures + " acquireAccepted=" + m_acquireAccepted + " acquireRejected=" + m_acquireRejected + " hostNativePickups=" + m_hostNativePickups + " hostNativePickupFaults=" + m_hostNativePickupFaults + " avatarsInjected=" + m_avatarsInjected + " projectileListFailures=" + m_projectileListFailures + " foreignCulled=" + (m_foreignPickablesRemoved + m_foreignProjectilesRemoved) + " foreignPickablesRemoved=" + m_foreignPickablesRemoved + " foreignProjectilesRemoved=" + m_foreignProjectilesRemoved + " fireSpawnAtHost=" + m_fireSpawnAtHost + " fireSpawnCollided=" + m_fireSpawnCollided + " dropPredictionCulled=" + m_dropPredictionCulled + " dropPredictionDeferred=" + m_dropPredictionDeferred + " pickableListFailures=" + m_pickableListFailures + " dropIntents=" + m_dropIntentSubmissions + "/" + m_dropIntentFailures + " uiDropIntercepted=" + m_uiDropIntents + " uiDropSubmitFailures=" + m_uiDropSubmitFailures + " uiDropLocalPickableCancelled=" + m_uiDropLocalPickableCancelled + " dropPhantomSuppressed=" + m_dropPhantomSuppressed + " uiDropPhantomUnmatched=" + m_uiDropPhantomUnmatched + " uiDropSnapshot=" + (m_localInventorySnapshotValid ? "valid" : "none") + " fireIntents=" + m_fireIntentSubmissions + "/" + m_fireIntentFailures + " hostDrop=" + m_dropAccepted + "/" + m_dropRejected + " hostFire=" + m_fireAccepted + "/" + m_fireRejected + " blockDropsSpawned=" + m_blockDropsSpawned + " dropPrepareFailures=" + m_dropPrepareFailures + " dropSpawnFailures=" + m_dropSpawnFailures + " dropSpawnVelocity=" + m_dropSpawnVelocity + " pickupGraceBlocked=" + m_pickupGraceBlocked + " pickupGrace[" + m_dropGrace.Describe() + "] ownDropPrediction[" + m_ownDropPredictions.Describe() + "]";
        }

        private void Log(string message)
        {
            m_diagnostics?.Info(m_ownerId, message);
        }

        /// <summary>
        /// Logs at info level the first time a key is seen. The set is shared with LogProblemOnce.
        /// </summary>
        private void LogOnce(string key, string message)
        {
            if (!m_loggedOnce.Add(key))
            {
                return;
            }
            m_diagnostics?.Info(m_ownerId, message);
        }

        private void LogProblemOnce(string key, string message)
        {
            if (!m_loggedOnce.Add(key))
            {
                return;
            }
            m_diagnostics?.Warn(m_ownerId, message);
        }

        /// <summary>
        /// Warns at most once per key every 5000 ms of real time. Example: a key logged at 10000 ms
        /// is silent until 15000 ms.
        /// </summary>
        private void LogRateLimited(string key, string message)
        {
            long now = (long)(global::Engine.Time.RealTime * 1000d);
            long last;
            if (m_lastProblemMs.TryGetValue(key, out last) && now - last < ProblemLogMs)
            {
                return;
            }
            // Above 512 keys all timestamps are dropped at once, so each key may log again right
            // away.
            if (m_lastProblemMs.Count > 512)
            {
                m_lastProblemMs.Clear();
            }
            m_lastProblemMs[key] = now;
            m_diagnostics?.Warn(m_ownerId, message);
        }

        /// <summary>
        /// Client state per pickable replica: the host target, the previous target for the resting
        /// check, and the smoothed velocity it shows.
        /// </summary>
        private sealed class ClientPickableReplica
        {
            public Game.Pickable Pickable;
            public global::Engine.Vector3 TargetPosition;
            public global::Engine.Vector3 TargetVelocity;
            public bool TargetHasFlyTo;
            public global::Engine.Vector3 TargetFlyTo;
            public global::Engine.Vector3 PreviousTargetPosition;
            public bool HasPreviousTargetPosition;
            public global::Engine.Vector3 PresentationVelocity;
            public bool Initialized;
            public double LastUpdateTime;
        }

        /// <summary>
        /// Client state per projectile replica. Everything is written by ApplyProjectileTarget and
        /// consumed by UpdateProjectileReplicas.
        /// </summary>
        private sealed class ClientProjectileReplica
        {
            public Game.Projectile Projectile;
            public global::Engine.Vector3 TargetPosition;
            public global::Engine.Vector3 TargetVelocity;
            public global::Engine.Vector3 TargetRotation;
            public global::Engine.Vector3 TargetAngularVelocity;
            public global::Engine.Vector3 TargetTrailOffset;
            public bool TargetStuck;
            public bool TargetIncendiary;
            public bool Initialized;
            public double LastUpdateTime;
        }

        /// <summary>
        /// One avatar's inventory at the start of a pickup window.
        /// </summary>
        private sealed class AvatarInventorySnapshot
        {
            public int ClientId;
            public Game.ComponentPlayer Player;
            public int[] Values;
            public int[] Counts;
        }

        /// <summary>
        /// One submitted drop awaiting its host copy, matched by contents and position until
        /// ExpiryTime.
        /// </summary>
        private sealed class PendingDropPrediction
        {
            public int ItemValue;
            public int Count;
            public global::Engine.Vector3 Position;
            public double ExpiryTime;
        }

        /// <summary>
        /// Host id plus the generation of the last capture that saw it. Because it is a struct,
        /// changes must be written back into the map.
        /// </summary>
        private struct HostKey
        {
            public int Id;
            public long Generation;
        }
    }
}
