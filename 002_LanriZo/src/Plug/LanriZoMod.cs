/*
 * Starts and drives the multiplayer mod. OnLoad reads the settings, builds the shared stores and
 * engines, creates the 34 modules and registers them and their ports with the module host. It then
 * wires the links that no constructor covers, installs the UI attachers, the subclassed subsystems
 * and blocks, and the screen extensions, and last provides the "transport" capability and resolves
 * the modules. After that, each screen update calls Frame. Frame runs the actions queued by
 * terrain events, re-wires per-world state when the open Project changes, ticks the host on real
 * time and then ticks every UI attacher. Per-world join settings live in one replaceable field
 * that the modules and UI read through lambdas, so they always see the current world's copy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Game;
using GameEntitySystem;
using LanriZo.Creatures;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Requests;
using LanriZo.Session;
using LanriZo.Terrain;
using LanriZo.UI;
using LanriZo.Voice;
using SuAPI;

namespace LanriZo.Plug
{
    /// <summary>
    /// The mod's start. OnLoad reads the settings, builds the module host with every module, the
    /// engines and ports they fetch, installs the Su* shells (the client gates) and the component
    /// and main-menu extensions. Each frame (a screen extension on every screen) it ticks the
    /// modules on Time.RealTime and then the UI attachers. OnUnload detaches and disposes.
    /// </summary>
    public sealed class LanriZoMod : IMod
    {
        /// <summary>
        /// Terrain event handlers only enqueue here and Frame drains the queue, so session and
        /// approval state change only inside the frame loop. The concurrent queue lets the handlers
        /// enqueue from whatever thread raises the events.
        /// </summary>
        private readonly ConcurrentQueue<Action> m_gameThread = new ConcurrentQueue<Action>();
        private SyncConfig m_config;
        /// <summary>
        /// Replaced, not mutated, whenever the open world changes. Every consumer reads it through
        /// a lambda that looks up the field at call time, so after a world switch they all see the
        /// new object rather than a captured old one.
        /// </summary>
        private WorldJoinSettings m_worldSettings = new WorldJoinSettings();
        private ModuleHost m_host;
        private TerrainSyncModule m_terrain;
        private SessionModule m_session;
        private PlayerAvatarModule m_avatar;
        private LanriZoPlayersXml m_records;
        private CreatureWorldAdapter m_creatureWorld;
        private PistonReplicaEngine m_pistons;
        private ClientSessionExit m_clientExit;
        private MultiplayerComponentExtensions m_components;
        private HostJoinApproval m_approval;
        private RoomUiAttacher m_roomUi;
        private VoiceHud m_voiceHud;
        private VoiceMuteTableAttacher m_voiceMutes;
        private ChatOverlayAttacher m_chatOverlay;
        private UiDropAttacher m_uiDrops;
        private PlayerEditWatcher m_editWatcher;
        private MultiplayerTimeFlow m_timeFlow;
        private UpdateExtensionToken m_frameToken;
        private UpdateExtensionToken m_mainMenuToken;
        private Project m_project;
        /// <summary>
        /// Starts as the verbose setting. It then follows the last mode applied, either chosen
        /// locally in SetModuleLog or received through ModuleLogModeApplied, and is shown by the
        /// room UI.
        /// </summary>
        private bool m_moduleLogPersist;
        /// <summary>
        /// Starts true so a status line is written at least once. The host's StatusChanged sets it
        /// again, and Frame writes at most one line per frame however many changes occurred.
        /// </summary>
        private bool m_statusDirty = true;

        public bool IsEnabled { get; set; } = true;
        public string Name => "LanriZo";
        public string Version => "2.3.0";
        public IEnumerable<string> Dependencies => Array.Empty<string>();
        public bool IsMergeLib => false;

        public void OnLoad(IModEventBus bus, IModInjector injector)
        {
            // Both loaders hand back a human-readable note, and the two notes are joined into the
            // first log line.
            m_config = SyncConfig.Load(out string configNote);
            ProxySettings.Load(out string proxyNote);
            // Configured before the first Info call so that this call already honours the verbose
            // setting.
            ModLog.Configure(m_config.VerboseLog);
            ModLog.Info("[LanriZo] " + configNote + " · " + proxyNote);
            m_moduleLogPersist = m_config.VerboseLog;
            IModuleDiagnostics diagnostics = new ModLogModuleDiagnostics();
            // The mod manager's field and method accessors are fetched once and shared by the
            // spawner, engines, UI watchers and time flow.
            IModParentField parentField = Game.Program.ModManager.ModParentField;
            IModParentMethod parentMethod = Game.Program.ModManager.ModParentMethod;
            m_host = new ModuleHost(diagnostics);

            // Shared objects and the engine hub.
            var profiles = new LocalPlayerProfileStore();
            m_records = new LanriZoPlayersXml("player-records", diagnostics);
            var reach = new InteractionReachGate(m_config.MaxInteractionReach);
            var requests = new HostRequestQueue();
            var skinCounters = new SkinAssetCounters();
            var spawner = new NetworkAvatarSpawner(parentField, parentMethod, diagnostics, "player-avatar");
            // The multiplayer-active check reads m_session when it is called, not now. That
            // deferred read is what lets it be passed before the session module is created further
            // down.
            m_components = new MultiplayerComponentExtensions(spawner, parentField, () => m_session.IsMultiplayerActive, _ => { }, _ => { });

            // Transport: the terrain module owns the sockets, the bridge and the message channel.
            m_terrain = new TerrainSyncModule(m_config, new TerrainSyncOptions(), profiles);
            TerrainBridge bridge = m_terrain.Bridge;

            // Engines.
            var actions = new AvatarActionBridge(spawner, parentField, m_terrain.TransportPort, m_terrain.ControlPort, diagnostics, "player-action");
            var inventory = new AvatarInventoryStore(spawner, m_records, diagnostics, "player-action");
            var pickables = new PickableReplicaEngine(spawner, parentField, diagnostics, "entity-replication", reach, m_components);
            var containers = new ContainerReplicaEngine(spawner, parentField, parentMethod, diagnostics, "block-use", reach, m_components);
            var editableBlocks = new EditableBlockBridge(spawner, diagnostics, "editable-sync", reach);
            var editableItems = new EditableItemBridge(spawner);
            var circuitInput = new CircuitUseInputSink(parentField, spawner);
            var circuitWorld = new CircuitWorldEngine(bridge, new CircuitStateCodec(parentField), parentField, parentMethod, circuitInput);
            var clientReplica = new ClientReplicaEngine(bridge, reach);
            var explosions = new ExplosionReplicaEngine(spawner, parentField, parentMethod, diagnostics, "explosion-sync", reach);
            var furniture = new FurnitureReplicaEngine(spawner, parentField, diagnostics, "furniture-sync", reach);
            m_creatureWorld = new CreatureWorldAdapter();
            var creatures = new CreatureSpawnModule(m_creatureWorld, new AvatarCreatureRegions(spawner));
            var melee = new MeleeReplicaEngine(spawner, creatures, m_creatureWorld, parentField, diagnostics, m_terrain.TransportPort, m_config.MeleeMaxReach, "melee-sync", m_components);
            var mounts = new MountReplicaEngine(parentField, m_creatureWorld, diagnostics, "mount-sync", m_components);
            var skins = new PlayerSkinStore(spawner, parentField, diagnostics, skinCounters);
            // Set after construction because the skin store itself needs the spawner, so the two
            // cannot be given to each other in constructors.
            spawner.SkinMaterializer = skins;
            var vitals = new PlayerVitalsReplica(spawner, parentField, diagnostics, "player-vitals");
            var projectileHits = new ProjectileHitReplicaEngine(spawner, diagnostics, "projectile-hit");
            var remoteAudio = new RemoteActionAudioReplica(spawner, diagnostics, "remote-audio");
            var splashes = new WaterSplashReplicaEngine(spawner, diagnostics, "water-splash");
            var ambient = new AmbientSoundReplicaEngine(spawner, diagnostics, "ambient-sound");
            var burnAway = new BurnAwayEffectReplicaEngine(spawner, diagnostics, "effects-sync");
            var signs = new SignSyncEngine(spawner, parentField, diagnostics);
            var worldControl = new WorldControlEngine(spawner, diagnostics, "world-control", m_components);
            var blockEffects = new BlockEffectReplicaEngine();
            var campfires = new CampfireReplicaPresentation();
            var worldFiles = new EngineWorldTransfer();
            // Gets the terrain module's per-client range lookup as a method group, so the interest
            // window always asks the transport for the current range.
            var interest = new ClientInterestWindowAdapter(m_terrain.TryGetClientRange);
            m_pistons = new PistonReplicaEngine(bridge);
            m_clientExit = new ClientSessionExit();

            // Modules (34).
            m_session = new SessionModule(m_config, profiles, DescribeHostedWorld);
            var worldTransfer = new WorldTransferModule(m_config, worldFiles, worldFiles, worldFiles);
            m_avatar = new PlayerAvatarModule(spawner, m_records, profiles, skins);
            // Maps an avatar id to its peer identity string, or to null when the avatar module
            // knows no identity for it.
            var stats = new PlayerStatsStore(spawner, m_records, diagnostics, id => m_avatar.TryGetPeerIdentity(id, out string identity) ? identity : null, "player-stats");
            var skinSync = new PlayerSkinModule(skinCounters, profiles);
            // The seed lambda reads the world session id only when the circuit module asks for it,
            // so the seed follows whichever session is current at that moment.
            var circuit = new CircuitSyncModule(circuitWorld, circuitInput, Clock, circuitWorld.ReconcileSnapshot,
                () => CircuitRandomSequence.SeedFromSessionId(m_terrain.WorldSessionPort.SessionId));
            var blockUse = new BlockUseSyncModule(containers, Clock);
            var remoteAudioSync = new RemoteAudioSyncModule(remoteAudio);
            var playerActions = new PlayerActionModule(actions, inventory, Clock);
            var chat = new ChatModule(() => UserManager.ActiveUser?.DisplayName, () => UserManager.ActiveUser?.UniqueId, Clock);
            var voice = new VoiceChatModule(new VoiceAudioEngine(), new VoiceOptions
            {
                Enabled = m_config.VoiceEnabled,
                PushToTalk = m_config.VoicePushToTalk,
                PlaybackVolume = m_config.VoiceVolume,
                Quality = m_config.VoiceQuality,
                VadHangoverMs = m_config.VoiceVadHangoverMs
            }, () => UserManager.ActiveUser?.DisplayName);
            // All modules go to the host in this array's order. The furniture module receives
            // three per-world permission getters, so toggling them in the room UI takes effect
            // without rebuilding the module.
            var modules = new IMultiplayerModule[]
            {
                m_terrain, m_session, worldTransfer, m_avatar,
                new PlayerProfileModule(m_avatar, m_avatar, Clock), skinSync, new SpawnPointSyncModule(m_avatar, Clock),
                new ClientAuthorityModule(), circuit, blockUse, new EditableSyncModule(editableBlocks, Clock),
                new EditableItemSyncModule(editableItems), new EntityReplicationModule(pickables, actions, inventory), playerActions,
                new FurnitureSyncModule(furniture, () => m_worldSettings.AllowClientFurnitureDelete, () => m_worldSettings.AllowFurnitureImport,
                    () => m_worldSettings.AllowFurnitureExport, Clock),
                new MeleeSyncModule(melee, Clock), new MountSyncModule(mounts), new ExplosionSyncModule(explosions),
                new PistonSyncModule(m_pistons), new CampfireSyncModule(campfires), new EffectsSyncModule(burnAway),
                new BlockEffectSyncModule(blockEffects), new AmbientSoundSyncModule(ambient), remoteAudioSync,
                new WaterSplashSyncModule(splashes), new ProjectileHitModule(projectileHits, interest), new PlayerVitalsModule(Clock),
                new PlayerSelfDamageModule(vitals, Clock), new PlayerStatsModule(stats, UnixSeconds), new SignSyncModule(signs),
                new WorldControlModule(worldControl), chat, voice, creatures
            };
            // Registration only records the modules; whether each becomes active is decided later
            // by Resolve.
            foreach (IMultiplayerModule module in modules) m_host.Register(module);

            // Ports, each under its exact interface (before "transport" is provided: providing it resolves).
            m_host.RegisterPort<LanriZo.Net.ITransportPort>(m_terrain.TransportPort);
            m_host.RegisterPort<IMessageRegistryPort>(m_terrain.MessagePort);
            m_host.RegisterPort<ITransportControlPort>(m_terrain.ControlPort);
            m_host.RegisterPort<IPeerBroadcastPort>(m_terrain);
            m_host.RegisterPort<IWindowBroadcastPort>(m_terrain);
            m_host.RegisterPort<IChunkReverifyPort>(m_terrain);
            m_host.RegisterPort<IKnownRecordHashPort>(m_terrain);
            m_host.RegisterPort<ICircuitTransportPort>(m_terrain.CircuitTransportPort);
            m_host.RegisterPort<IWorldSessionPort>(m_terrain.WorldSessionPort);
            m_host.RegisterPort<IPlayerProfileHandshakePort>(m_terrain.ProfileHandshakePort);
            m_host.RegisterPort<IWorldTransferBandwidthPort>(m_terrain.WorldTransferBandwidthPort);
            // The world transfer module exposes its downloaded-world port and also serves as the
            // snapshot invalidator.
            m_host.RegisterPort<IDownloadedWorldPort>(worldTransfer.DownloadedWorldPort);
            m_host.RegisterPort<IWorldSnapshotInvalidatorPort>(worldTransfer);
            m_host.RegisterPort<IClientEditPort>(clientReplica);
            m_host.RegisterPort<IWorldInfoPort>(clientReplica);
            m_host.RegisterPort<IRandomStatePort>(clientReplica);
            m_host.RegisterPort<IClientInterestWindowPort>(interest);
            m_host.RegisterPort<IRemoteAudioRelayPort>(remoteAudioSync);
            m_host.RegisterPort<ICircuitUseAuthorityPort>(blockUse);
            m_host.RegisterPort<ICircuitInteractionHostPort>(circuitInput);
            m_host.RegisterPort<IPlayerSkinPort>(skins);
            m_host.RegisterPort<IPlayerSkinRecordPort>(m_avatar);
            m_host.RegisterPort<IProfileSkinSyncPort>(skinSync);
            m_host.RegisterPort<IPlayerStatsPort>(stats);
            m_host.RegisterPort<IPlayerVitalsPort>(vitals);
            // The vitals replica is registered under both the vitals and the sleep interface.
            m_host.RegisterPort<IPlayerSleepPort>(vitals);
            m_host.RegisterPort<IHostCreatureCellSource>(new HostCreatureCellSource());
            m_host.RegisterPort<IClientSessionExitPort>(m_clientExit);

            // What nothing else wires.
            m_approval = new HostJoinApproval(requests, () => m_worldSettings);
            m_terrain.SetHelloProfileGate(m_avatar);
            m_terrain.SetJoinApproval(m_approval);
            m_terrain.SetModuleTickMetricsProvider(m_host.SnapshotTickMetrics);
            m_terrain.SetCircuitTelemetryProvider(circuit.SnapshotTelemetry);
            m_terrain.SetClientCircuitTelemetryProvider(circuit.SnapshotClientTelemetry);
            // A host rejection and an aborted client connection both end in the same session
            // notice. The call is queued so that it runs in Frame.
            m_terrain.JoinRejected += reason => m_gameThread.Enqueue(() => m_session.NotifyJoinRejected(reason));
            m_terrain.ClientJoinConnectionAborted += reason => m_gameThread.Enqueue(() => m_session.NotifyJoinRejected(reason));
            // Aborted pending approvals are also queued, so the approval list is only changed
            // where Frame ticks it.
            m_terrain.PendingApprovalAborted += clientId => m_gameThread.Enqueue(() => m_approval.Abort(clientId));
            // Not queued: it only assigns a bool that the room UI reads.
            m_terrain.ModuleLogModeApplied += persist => m_moduleLogPersist = persist;
            // The terrain bridge receives its presentation and replica targets here. The same
            // piston engine is later also given to the piston and collapsing shells of each world.
            bridge.CampfirePresenter = campfires;
            bridge.FusePresenter = new FuseReplicaPresentation();
            bridge.FurnacePresenter = new FurnaceReplicaPresentation();
            bridge.PistonPresenter = m_pistons;
            bridge.EditableBlocks = editableBlocks;
            bridge.EditableItems = editableItems;
            bridge.BlockEffects = blockEffects;
            bridge.HostBlockDrops = pickables;
            // Hooks up the remaining circular links between engines and modules, each of which
            // depends on an object built after it.
            m_avatar.EditSkinSink = skinSync;
            actions.ActionModule = playerActions;
            spawner.RidingInputResolver = playerActions.AnimationAdapter.TryGetRidingInput;
            vitals.AuthoritySpawnPointChanged = m_avatar.NoteAuthoritySpawnPointChanged;
            burnAway.SoundCover = remoteAudio;
            explosions.SoundCover = remoteAudio;
            pickables.SoundCover = remoteAudio;
            splashes.SoundCover = remoteAudio;
            // Containers and the circuit input point at each other. A container's use input is
            // routed to the circuit sink, and the circuit sink falls back to the containers.
            containers.SetUseInputSinkOverride(circuitInput);
            circuitInput.Fallback = containers;
            // Returns null when the spawner has no player data for the id.
            mounts.AvatarRiderResolver = id => spawner.TryGet(id, out Game.PlayerData playerData) ? playerData.ComponentPlayer : null;
            mounts.IsLocalRider = actions.IsLocalSlot;
            // Yields 0 when the entity has no host creature key.
            mounts.HostKeyResolver = entity => creatures.TryGetHostCreatureKey(entity, out int key) ? key : 0;
            // Saves pending player records before a world export so that the exported files
            // include them.
            worldFiles.BeforeExport = () => m_records.SaveIfDirty();
            clientReplica.SetRangeResolver(m_terrain.TryGetClientRange);
            // Only the eye position is used, and the avatar cell output is discarded.
            clientReplica.SetPlayerPositionResolver((int clientId, out global::Engine.Vector3 eye) => spawner.TryGetAvatarCell(clientId, out eye, out _));
            clientReplica.SetToolLevelResolver(spawner.TryGetHeldToolLevel);

            // UI.
            m_chatOverlay = new ChatOverlayAttacher(chat);
            m_voiceHud = new VoiceHud(voice, () => m_chatOverlay.HasOpenInput);
            m_voiceMutes = new VoiceMuteTableAttacher(voice);
            // The room UI receives getters and setters for each join setting. Every setter goes
            // through ChangeWorldSettings, which changes the in-memory settings, saves them to the
            // open world at once and returns the save note for display.
            m_roomUi = new RoomUiAttacher(m_session, worldTransfer.ReadyPort, requests, m_approval.ShowLatest,
                () => m_worldSettings.HostPort, () => m_worldSettings.AutoHostCurrentWorld, m_avatar.CaptureHostPeers,
                () => m_worldSettings.BannedIdentities, BanAndKick, Unban, Kick,
                port => ChangeWorldSettings(s => s.HostPort = port),
                () => m_worldSettings.AutoHostCurrentWorld, () => m_worldSettings.AutoApproveJoins,
                on => ChangeWorldSettings(s => s.AutoHostCurrentWorld = on), on => ChangeWorldSettings(s => s.AutoApproveJoins = on),
                () => m_worldSettings.AllowClientFurnitureDelete, on => ChangeWorldSettings(s => s.AllowClientFurnitureDelete = on),
                () => m_worldSettings.AllowFurnitureImport, on => ChangeWorldSettings(s => s.AllowFurnitureImport = on),
                () => m_worldSettings.AllowFurnitureExport, on => ChangeWorldSettings(s => s.AllowFurnitureExport = on),
                SaveWorldSettings, worldTransfer.DownloadedWorldPort, () => m_moduleLogPersist, SetModuleLog);
            m_uiDrops = new UiDropAttacher(pickables, parentField, ModLog.Info, ModLog.Warn);
            // Errors go through their own lambda while Info and Warn are passed as method groups.
            m_editWatcher = new PlayerEditWatcher(spawner, parentField, m_avatar.EditCounters, m_avatar.OnEditScreenExited,
                ModLog.Info, ModLog.Warn, message => ModLog.Error(message));
            m_timeFlow = new MultiplayerTimeFlow(parentField);
            // The room browser and profile screens are registered under their screen names and
            // share the session module and the world-ready port.
            ScreensManager.AddScreen("Play", new RoomBrowserScreen(m_session, worldTransfer.ReadyPort));
            ScreensManager.AddScreen(PlayerProfileScreen.ScreenName, new PlayerProfileScreen(m_session.PreserveJoinOnNextPlayEnter));

            // Shells: the host creates these subclasses in place of its own types.
            injector.ReplaceType<SubsystemTerrain, SuSubsystemTerrain>();
            injector.ReplaceType<SubsystemMovingBlocks, SuSubsystemMovingBlocks>();
            injector.ReplaceType<SubsystemPickables, SuSubsystemPickables>();
            injector.ReplaceType<SubsystemProjectiles, SuSubsystemProjectiles>();
            injector.ReplaceType<SubsystemAudio, SuSubsystemAudio>();
            injector.ReplaceType<SubsystemAmbientSounds, SuSubsystemAmbientSounds>();
            injector.ReplaceType<SubsystemWeather, SuSubsystemWeather>();
            injector.ReplaceType<SubsystemPlayers, SuSubsystemPlayers>();
            injector.ReplaceType<SubsystemElectricity, SuSubsystemElectricity>();
            injector.ReplaceType<SubsystemExplosions, SuSubsystemExplosions>();
            injector.ReplaceType<SubsystemCellChangeQueue, SuSubsystemCellChangeQueue>();
            injector.ReplaceType<SubsystemBlocksScanner, SuSubsystemBlocksScanner>();
            injector.ReplaceType<SubsystemSpawn, SuSpawnSubsystem>();
            injector.ReplaceType<SubsystemCreatureSpawn, SuCreatureSpawnSubsystem>();
            injector.ReplaceType<SubsystemCampfireBlockBehavior, SuSubsystemCampfireBlockBehavior>();
            injector.ReplaceType<SubsystemCollapsingBlockBehavior, SuSubsystemCollapsingBlockBehavior>();
            injector.ReplaceType<SubsystemExplosivesBlockBehavior, SuSubsystemExplosivesBlockBehavior>();
            injector.ReplaceType<SubsystemFireBlockBehavior, SuSubsystemFireBlockBehavior>();
            injector.ReplaceType<SubsystemFireworksBlockBehavior, SuSubsystemFireworksBlockBehavior>();
            injector.ReplaceType<SubsystemFurnaceBlockBehavior, SuSubsystemFurnaceBlockBehavior>();
            injector.ReplaceType<SubsystemFurnitureBlockBehavior, SuSubsystemFurnitureBlockBehavior>();
            injector.ReplaceType<SubsystemGrassBlockBehavior, SuSubsystemGrassBlockBehavior>();
            injector.ReplaceType<SubsystemGrassTrapBlockBehavior, SuSubsystemGrassTrapBlockBehavior>();
            injector.ReplaceType<SubsystemPlantBlockBehavior, SuSubsystemPlantBlockBehavior>();
            injector.ReplaceType<SubsystemBucketBlockBehavior, SuSubsystemBucketBlockBehavior>();
            injector.ReplaceType<SubsystemHammerBlockBehavior, SuSubsystemHammerBlockBehavior>();
            injector.ReplaceType<SubsystemBowBlockBehavior, SuSubsystemBowBlockBehavior>();
            injector.ReplaceType<SubsystemCrossbowBlockBehavior, SuSubsystemCrossbowBlockBehavior>();
            injector.ReplaceType<SubsystemMusketBlockBehavior, SuSubsystemMusketBlockBehavior>();
            injector.ReplaceType<SubsystemThrowableBlockBehavior, SuSubsystemThrowableBlockBehavior>();
            injector.ReplaceType<SubsystemMatchBlockBehavior, SuSubsystemMatchBlockBehavior>();
            injector.ReplaceType<SubsystemWaterBlockBehavior, SuSubsystemWaterBlockBehavior>();
            injector.ReplaceType<SubsystemMagmaBlockBehavior, SuSubsystemMagmaBlockBehavior>();
            injector.ReplaceType<SubsystemInWaterBlockBehavior, SuSubsystemInWaterBlockBehavior>();
            injector.ReplaceType<SubsystemWaterPlantBlockBehavior, SuSubsystemWaterPlantBlockBehavior>();
            injector.ReplaceType<SubsystemBottomSuckerBlockBehavior, SuSubsystemBottomSuckerBlockBehavior>();
            injector.ReplaceType<SubsystemWoodBlockBehavior, SuSubsystemWoodBlockBehavior>();
            injector.ReplaceType<SubsystemTreasureGeneratorBlockBehavior, SuSubsystemTreasureGeneratorBlockBehavior>();
            injector.ReplaceType<SubsystemPistonBlockBehavior, SuSubsystemPistonBlockBehavior>();
            injector.ReplaceType<SubsystemDeciduousLeavesBlockBehavior, SuSubsystemDeciduousLeavesBlockBehavior>();
            injector.ReplaceType<SubsystemCactusBlockBehavior, SuSubsystemCactusBlockBehavior>();
            injector.ReplaceType<SubsystemRotBlockBehavior, SuSubsystemRotBlockBehavior>();
            injector.ReplaceType<SubsystemCarpetBlockBehavior, SuSubsystemCarpetBlockBehavior>();
            injector.ReplaceType<SubsystemFallenLeavesBlockBehavior, SuSubsystemFallenLeavesBlockBehavior>();
            injector.ReplaceType<SubsystemSoilBlockBehavior, SuSubsystemSoilBlockBehavior>();
            injector.ReplaceType<SubsystemIvyBlockBehavior, SuSubsystemIvyBlockBehavior>();
            injector.ReplaceType<SubsystemTruthTableCircuitBlockBehavior, SuSubsystemTruthTableCircuitBlockBehavior>();
            injector.ReplaceType<SubsystemMemoryBankBlockBehavior, SuSubsystemMemoryBankBlockBehavior>();
            // Puts the replacement block object into the global block table at the given index and
            // stamps that index on the block, so lookups by index return the new block.
            ReplaceBlock(FurnitureBlock.Index, new SuFurnitureBlock());
            ReplaceBlock(Game.RandomGeneratorBlock.Index, new LanriZo.Engine.RandomGeneratorBlock());

            // Extensions: input/GUI per component, the MULTIPLAYER button, and the frame driver.
            m_components.Register(bus);
            // The main-menu extension is attached only to MainMenuScreen. The frame extension is
            // attached to every Screen at the highest priority.
            m_mainMenuToken = injector.RegisterScreenExtension<MainMenuScreen>("LanriZo.MainMenu", screen => new MultiplayerMainMenuExtension(screen), EventPriority.Normal);
            m_frameToken = injector.RegisterScreenExtension<Screen>("LanriZo.Frame", screen => new FrameExtension(screen, this), EventPriority.Highest);

            // Status changes only mark the line as dirty; the line is rewritten in the next Frame.
            m_host.StatusChanged += _ => m_statusDirty = true;
            // Provided only after every port has been registered, as the earlier port comment
            // requires, and then the host resolves the modules for "start".
            m_host.ProvideCapability("transport");
            ModuleResolution resolution = m_host.Resolve("start");
            ModLog.Info("[LanriZo] 模块装配完成：active=" + resolution.Active + " unavailable=" + resolution.Unavailable + " disabled=" + resolution.Disabled);
            // Writes the first status line right away, using the statuses as they stand after
            // resolution.
            WriteStatusLine();
        }

        public void OnUnload()
        {
            // Each step is null-conditional, so unloading still works if OnLoad stopped before
            // assigning some fields. UI attachers detach first, the tokens stop the frame and menu
            // extensions, then the host is disposed and the logs are flushed last.
            m_voiceHud?.Detach();
            m_voiceMutes?.Detach();
            m_chatOverlay?.Detach();
            m_frameToken?.Dispose();
            m_mainMenuToken?.Dispose();
            m_components?.Dispose();
            m_host?.Dispose();
            ModLog.FlushAll();
        }

        /// <summary>One frame on the game thread: marshalled events, the world's per-Project wiring, the modules, then the UI.</summary>
        private void Frame()
        {
            while (m_gameThread.TryDequeue(out Action action)) action();
            Project project = GameManager.Project;
            // A reference comparison catches a world opening, closing (becoming null) or being
            // replaced by another Project.
            if (!ReferenceEquals(project, m_project))
            {
                m_project = project;
                OnProjectChanged(project);
            }
            // Hosting is read once per frame and sets both the log role and the tick context. The
            // context's last flag is true only while a world is open.
            bool hosting = m_terrain.ControlPort.IsHosting;
            ModLog.SetRole(hosting ? "Server" : "Client");
            m_host.Tick(new ModuleTickContext(global::Engine.Time.FrameIndex, global::Engine.Time.RealTime, global::Engine.Time.FrameDuration, hosting, project != null));
            m_approval.Tick();
            m_roomUi.Tick();
            m_voiceHud.Tick();
            m_voiceMutes.Tick();
            m_chatOverlay.Tick();
            m_uiDrops.Tick();
            m_editWatcher.Tick();
            // Runs after all ticks so that an exit requested during this frame is handled within
            // the same frame.
            m_clientExit.DrainPendingExit();
            // Gets the session's multiplayer flag and a millisecond tick count that is independent
            // of game time.
            m_timeFlow.Maintain(m_session.IsMultiplayerActive, Environment.TickCount64);
            // Covers statuses that changed during this frame's ticks.
            if (m_statusDirty) WriteStatusLine();
        }

        /// <summary>A world opened or closed: its join settings, and the per-Project shells' engines.</summary>
        private void OnProjectChanged(Project project)
        {
            // Reset to defaults first, so that a closed world (null Project) leaves default
            // settings rather than the previous world's.
            m_worldSettings = new WorldJoinSettings();
            if (project == null) return;
            // Loaded from the open world's directory. The returned note ends up in the
            // world-opened log line.
            m_worldSettings = WorldJoinSettings.Load(GameManager.WorldInfo.DirectoryName, out string note);
            // Each shell receives its coordinator or replica only when the subsystem found really
            // is the subclass, and is otherwise skipped.
            if (project.FindSubsystem<SubsystemSpawn>() is SuSpawnSubsystem spawn) spawn.Coordinator = m_creatureWorld;
            if (project.FindSubsystem<SubsystemCreatureSpawn>() is SuCreatureSpawnSubsystem creatureSpawn) creatureSpawn.Coordinator = m_creatureWorld;
            if (project.FindSubsystem<SubsystemPistonBlockBehavior>() is SuSubsystemPistonBlockBehavior piston) piston.Replica = m_pistons;
            if (project.FindSubsystem<SubsystemCollapsingBlockBehavior>() is SuSubsystemCollapsingBlockBehavior collapsing) collapsing.Replica = m_pistons;
            ModLog.Info("[LanriZo] 世界已打开：" + note + " · 外壳 " + ClientReplicaCoverage.DescribeAudit() + " " + ClientReplicaCoverage.DescribeGaps());
        }

        /// <summary>The status line: every module that is not Active, with its reason; written to ModLog and to the game's log, which the player sees.</summary>
        private void WriteStatusLine()
        {
            // Cleared before reading the statuses, so a change raised while the line is being
            // built marks it dirty again for the next frame.
            m_statusDirty = false;
            IReadOnlyList<ModuleStatus> statuses = m_host.Statuses;
            var others = new StringBuilder();
            int active = 0;
            foreach (ModuleStatus status in statuses)
            {
                // Only modules that are Active and not degraded are counted, and every other
                // module is listed. Example: 34 modules, 32 healthy, one Unavailable with reason R
                // and one Active but degraded give "32/34 Active · a=Unavailable（R） ·
                // b=Active(degraded)".
                if (status.State == ModuleState.Active && !status.Degraded) { active++; continue; }
                others.Append(" · ").Append(status.Id).Append('=').Append(status.State).Append(status.Degraded ? "(degraded)" : string.Empty)
                    .Append(string.IsNullOrEmpty(status.Reason) ? string.Empty : "（" + status.Reason + "）");
            }
            string line = "[LanriZo] 模块状态：" + active + "/" + statuses.Count + " Active" + others;
            ModLog.Info(line);
            // Flushed before the game's log is written, so the mod log on disk has the line too.
            ModLog.FlushAll();
            global::Engine.Log.Information(line);
        }

        /// <summary>
        /// Real time, shared by the modules as their clock, matching the time that Frame passes to
        /// the host.
        /// </summary>
        private static double Clock() => global::Engine.Time.RealTime;

        /// <summary>The stats module stamps achievements in Unix UTC seconds.</summary>
        private static double UnixSeconds() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        private static void ReplaceBlock(int index, Block block)
        {
            // The block's index is set before it goes into the table, so the stored block already
            // carries its slot.
            block.BlockIndex = index;
            BlocksManager.Blocks[index] = block;
        }

        /// <summary>What each discovery reply tells about the hosted world.</summary>
        private static RoomWorldDetails DescribeHostedWorld()
        {
            // Returns null when no world is open. Otherwise the size is the sum of the sizes of
            // the files listed in the world's directory.
            WorldInfo world = GameManager.WorldInfo;
            if (world == null) return null;
            long size = 0;
            foreach (string file in global::Engine.Storage.ListFileNames(world.DirectoryName)) size += global::Engine.Storage.GetFileSize(global::Engine.Storage.CombinePaths(world.DirectoryName, file));
            return new RoomWorldDetails { SizeBytes = size, LastSaveTimeUtc = world.LastSaveTime, EnvironmentMode = world.WorldSettings.EnvironmentBehaviorMode.ToString() };
        }

        private string SaveWorldSettings()
        {
            WorldInfo world = GameManager.WorldInfo;
            // Without an open world nothing is saved; this message is returned in place of a save
            // note.
            if (world == null) return "No world is open.";
            m_worldSettings.Save(world.DirectoryName, out string note);
            return note;
        }

        /// <summary>
        /// The change is made on the current settings object first and then saved. The caller gets
        /// the save note, or the no-world message, back as its result.
        /// </summary>
        private string ChangeWorldSettings(Action<WorldJoinSettings> change)
        {
            change(m_worldSettings);
            return SaveWorldSettings();
        }

        private string BanAndKick(string identity, bool kick)
        {
            // Adds the identity only if it is not banned already, so repeated bans do not add
            // duplicates.
            string result = ChangeWorldSettings(s => { if (!s.IsBanned(identity)) s.BannedIdentities.Add(identity); });
            if (!kick) return result;
            // Kicks every connected peer whose identity matches, not just the first one, and
            // appends each kick's result to the message.
            foreach (HostPeerInfo peer in m_avatar.CaptureHostPeers())
            {
                if (peer.Identity == identity) result += " " + Kick(peer.ClientId);
            }
            return result;
        }

        /// <summary>
        /// Removes the identity from the ban list, then saves and returns the note as
        /// ChangeWorldSettings does.
        /// </summary>
        private string Unban(string identity) => ChangeWorldSettings(s => s.BannedIdentities.Remove(identity));

        /// <summary>
        /// On success reports the kicked client id; otherwise returns the session's reason for the
        /// failure.
        /// </summary>
        private string Kick(int clientId) => m_session.TryKickClient(clientId, out string reason) ? "Kicked client " + clientId + "." : reason;

        private string SetModuleLog(bool persist)
        {
            // Keeps the current verbose level and changes only whether logs persist. The mode is
            // then broadcast so the other peers apply it too.
            ModLog.Configure(ModLog.Verbose, persist);
            m_terrain.BroadcastModuleLogMode(persist);
            m_moduleLogPersist = persist;
            return persist ? "Module logs are written to file on every peer." : "Module logs stay in memory.";
        }

        /// <summary>Runs the start's frame before each screen's own update (every screen is a host of this extension).</summary>
        private sealed class FrameExtension : ScreenExtension<Screen>
        {
            private readonly LanriZoMod m_mod;

            /// <summary>
            /// Holds the mod so each screen's extension can call its private Frame.
            /// </summary>
            public FrameExtension(Screen host, LanriZoMod mod) : base(host)
            {
                m_mod = mod;
            }

            /// <summary>
            /// Runs the mod's frame before the screen's own update, so the screen sees state that
            /// was ticked in this frame.
            /// </summary>
            public override void Update()
            {
                m_mod.Frame();
                base.Update();
            }
        }
    }
}
