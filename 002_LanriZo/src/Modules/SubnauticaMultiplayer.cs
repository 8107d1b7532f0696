/*
 * Declares the contracts that multiplayer modules use to reach engine and world code: port
 * interfaces, host-side sinks, result enums, plain data structs and limit constants, split across
 * LanriZo.Modules and LanriZo.Net. A module implements IMultiplayerModule, receives an
 * IModuleContext in Attach, asks it for ports through TryGetPort, and drives them from Tick until
 * Detach. Most ports pair a host path that captures or executes state with a client-replica path
 * that applies or presents it. Most fallible calls report through a bool or status enum together
 * with an out reason string rather than by throwing. MeleeHitGate.ShouldCapture is the only method
 * here with a body.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Furniture;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using FurnitureDesignRecord = LanriZo.Furniture.FurnitureDesignRecord;
using FurnitureSetRecord = LanriZo.Furniture.FurnitureSetRecord;
using PlayerPlacement = LanriZo.Players.PlayerPlacement;
using LanriZo.Terrain;

namespace LanriZo.Modules
{
    /// <summary>
    /// Furniture design sync between host and client. Host-side members capture designs, sets and a
    /// fingerprint, while replica-side members install, remove and re-check replicated designs.
    /// IsClientReplica tells the caller which of the two paths applies to this process.
    /// </summary>
    public interface IFurniturePort
    {
        /// <summary>
        /// The sink receives design requests raised locally, so a module can forward them instead
        /// of having the port act on them directly.
        /// </summary>
        void SetRequestSink(IFurnitureDesignRequestSink sink);
        void Pump();
        int BlockCount { get; }
        bool IsClientReplica { get; }
        bool IsWorldReady { get; }
        int SessionSerial { get; }
        bool TryCaptureHostFingerprint(out long fingerprint, out int count, out string reason);
        /// <summary>
        /// Yields a count, and also a fingerprint through an out value. TryCaptureHostFingerprint
        /// yields the same fingerprint and count without filling a list, so the cheap call can be
        /// used to detect change before a full capture.
        /// </summary>
        int CaptureHostDesigns(List<FurnitureDesignRecord> target, int max, out long fingerprint, out string reason);
        bool TryApplyHostDesignRequest(int clientId, in FurnitureDesignRequestData request, out FurnitureDesignResultData result, out FurnitureDesignRecord installed, out string reason);
        /// <summary>
        /// installed and removedDesigns are output lists that the caller supplies and reads back
        /// after the call, which lets one pair of lists be reused across calls. Deletion inputs
        /// arrive separately from allowClientDelete, so the caller decides per call whether deletes
        /// are permitted.
        /// </summary>
        bool TryApplyClientLibrary(int clientId, IReadOnlyList<FurnitureDesignRecord> designs, IReadOnlyList<FurnitureSetRecord> sets, bool replaceSets, IReadOnlyList<int> deletedDesignCandidates, bool allowClientDelete, List<FurnitureDesignRecord> installed, List<int> removedDesigns, out string reason);
        bool CaptureHostSets(List<FurnitureSetRecord> target, out string reason);
        bool TryAdoptClientLibrary(List<FurnitureDesignRecord> target, out string reason);
        bool TryCaptureClientLibrary(List<FurnitureDesignRecord> designs, List<FurnitureSetRecord> sets, out string reason);
        bool ApplyHostSets(IReadOnlyList<FurnitureSetRecord> sets, out string reason);
        void SetFurniturePolicy(bool allowImport, bool allowExport);
        bool TryInstallReplica(FurnitureDesignRecord record, out string reason);
        bool TryRemoveReplica(int index, out string reason);
        /// <summary>
        /// Takes the expected records and reports through the list which indices it reinstalled,
        /// with an int result beside it.
        /// </summary>
        int EnsureReplicaIntegrity(IReadOnlyList<FurnitureDesignRecord> records, List<int> reinstalled);
        /// <summary>
        /// allowedIndices is the set the library may keep. Indices swept out are appended to
        /// removed.
        /// </summary>
        int SweepClientLibraryLeaks(IReadOnlyCollection<int> allowedIndices, List<int> removed);
        bool TryRefreshFurnitureInventory(out int slotCount, out string reason);
        bool TryCaptureFurnitureInventory(List<int> indices, out string reason);
        bool TryShowClientMessage(string text);
        void Shutdown();
        string Describe();
    }

    /// <summary>
    /// Single-method source of host creature cells, filled into a caller-owned list with a count
    /// result.
    /// </summary>
    public interface IHostCreatureCellSource
    {
        int CaptureHostCreatureCells(List<LiveMapAnimal> target, out string reason);
    }

    /// <summary>
    /// Three ways to cover a sound played on the host: by name, by directory, or by name with a
    /// volume range. Each call carries a position, a minimum distance, a repeat count and an owner
    /// string.
    /// </summary>
    public interface IHostSoundCoverPort
    {
        void CoverPlayedSound(string sound, Vector3 position, float volume, float minDistance, int count, string owner);
        void CoverPlayedSoundDirectory(string directory, Vector3 position, float volume, float minDistance, int count, string owner);
        void CoverPlayedSoundRange(string sound, Vector3 position, float minVolume, float maxVolume, float minDistance, int count, string owner);
    }

    /// <summary>
    /// Record hashes are held per client. The bulk call fills a list, and the single lookup by
    /// record key returns false when no hash is known.
    /// </summary>
    public interface IKnownRecordHashPort
    {
        int CaptureKnownRecordHashes(int clientId, List<RecordHashRef> target);
        bool TryGetKnownRecordHash(int clientId, string recordKey, out ulong hash);
    }

    /// <summary>
    /// Melee combat surface. Active and PredictionEnabled are switched by the owner. The sequence
    /// source and the combat RNG state objects are injected through setters. Local attacks surface
    /// through LocalAttackCaptured; the host resolves requests with TryExecuteAuthoritative and
    /// clients apply the returned result with ApplyResult.
    /// </summary>
    public interface IMeleeWorldPort
    {
        bool IsClientReplica { get; }
        bool Active { get; set; }
        bool PredictionEnabled { get; set; }
        float ServerMaxReach { get; }
        long AuthoritativeTick { get; }
        float HostEngineReach { get; }
        /// <summary>
        /// The sequence source is a delegate supplied from outside, so several senders can share
        /// one counter. MeleeLimits.MaxSequence bounds the values it may hand out.
        /// </summary>
        Func<long> SequenceAllocator { get; set; }
        CombatRngClientState CombatRngClient { get; set; }
        CombatRngHostState CombatRngHost { get; set; }
        CombatRngTelemetry CombatTelemetry { get; set; }
        event Action<MeleeLocalAttack> LocalAttackCaptured;
        void Pump();
        bool TryExecuteAuthoritative(int sourceClientId, in MeleeAttackRequestData request, out MeleeAttackResultData result, out string reason);
        bool ApplyResult(in MeleeAttackResultData result, out string reason);
        /// <summary>
        /// Lets the port learn about an attack request that was built but never sent, with the
        /// reason why.
        /// </summary>
        void NoteRequestNotSent(in MeleeAttackRequestData request, string reason);
        string Describe();
    }

    /// <summary>
    /// Per-module view of the host. TryGetPort is limited to reference types and returns false when
    /// no port of that type is offered, so a missing port is an expected case.
    /// </summary>
    public interface IModuleContext
    {
        string ModuleId { get; }
        ICapabilityRegistry Capabilities { get; }
        IModuleDiagnostics Diagnostics { get; }
        bool TryGetPort<T>(out T port) where T : class;
    }

    /// <summary>
    /// Info and Warn take the module id explicitly; only Error carries an exception alongside its
    /// message.
    /// </summary>
    public interface IModuleDiagnostics
    {
        void Info(string moduleId, string message);
        void Warn(string moduleId, string message);
        void Error(string moduleId, string message, Exception exception);
    }

    /// <summary>
    /// Mount sync. RequestSubmitted carries client requests out and StateBroadcast carries host
    /// state out. The host executes a request into a state kind and mount key, and clients present
    /// received states.
    /// </summary>
    public interface IMountReplicaPort
    {
        event Action<MountRequestData> RequestSubmitted;
        event Action<MountStateData> StateBroadcast;
        bool TryExecuteHostRequest(int clientId, in MountRequestData request, out int stateKind, out int mountKey, out string reason);
        /// <summary>
        /// Returns no status, so every call yields a position and rotation for the given client.
        /// </summary>
        void ResolveRiderPose(int clientId, out Vector3 mountPosition, out Quaternion mountRotation);
        bool TryPresentState(in MountStateData state);
        /// <summary>Once per frame: a client replica's mount input becomes a request; the host's own riding becomes a state.</summary>
        void Pump(bool clientReplica);
        string Describe();
    }

    /// <summary>
    /// Module lifecycle in call order: Descriptor is read, then Attach once with a context, Tick
    /// repeatedly, and Detach with a reason.
    /// </summary>
    public interface IMultiplayerModule
    {
        ModuleDescriptor Descriptor { get; }
        void Attach(IModuleContext context);
        /// <summary>
        /// The tick context is passed as a read-only reference, so the struct is not copied on each
        /// call.
        /// </summary>
        void Tick(in ModuleTickContext tick);
        void Detach(ModuleDetachReason reason);
    }

    /// <summary>
    /// Bracketing pair that opens and closes a host pickup window. Each Begin is matched by an End.
    /// </summary>
    public interface IPickupHostWindowSink
    {
        void BeginPickupWindow();
        void EndPickupWindow();
    }

    /// <summary>
    /// Piston move sync. The host raises start and end events; clients present moves keyed by a
    /// start event id and cancel them by end data. ClientMoveAborted reports the kind, the cell and
    /// a text reason for an abort on the client side.
    /// </summary>
    public interface IPistonMovePort
    {
        bool IsClientReplica { get; }
        event Action<PistonMoveData> HostPistonMoveStarted;
        event Action<PistonMoveEndData> HostPistonMoveEnded;
        event Action<MovingBlockKind, Point3, string> ClientMoveAborted;
        void Pump();
        PistonPresentOutcome Present(uint startEventId, in PistonMoveData move, out string reason);
        bool Cancel(in PistonMoveEndData end, out bool found, out string reason);
        /// <summary>
        /// The returned total comes with a split into piston and collapsing aborts through out
        /// values.
        /// </summary>
        int AbortAll(string reason, out int pistonAborted, out int collapsingAborted);
        string Describe();
    }

    /// <summary>
    /// Looks up a peer's piston view by client id, returning false when none is known.
    /// </summary>
    public interface IPistonPeerViewportPort
    {
        bool TryGetPeerView(int clientId, out PistonPeerView view);
    }

    /// <summary>
    /// Player action bridge covering local signals, held item, inventory and avatar presentation,
    /// each addressed by client id.
    /// </summary>
    public interface IPlayerActionPort
    {
        bool IsLocalSlot(int clientId);
        bool HasAvatar(int clientId);
        bool TryCaptureLocalSignals(out LocalPlayerSignals signals, out string reason);
        /// <summary>
        /// Inventory travels as a values array, a counts array and an active slot index, the same
        /// shape IPlayerInventoryStore stores and loads.
        /// </summary>
        bool TryCaptureLocalInventory(out int[] values, out int[] counts, out int activeSlotIndex, out string reason);
        bool TryCaptureInventory(int clientId, out int[] values, out int[] counts, out int activeSlotIndex, out string reason);
        bool TryApplyHeldItem(int clientId, in PlayerHeldItemSnapshot item, out string reason);
        bool TryApplyInventory(int clientId, in PlayerInventoryDelta delta, out string reason);
        bool TryBroadcastHeldItem(int clientId, HeldItemAimKind aimKind, out string reason);
        bool TryApplyPresentation(int clientId, in RemoteAvatarPresentation presentation, out string reason);
        string Describe();
    }

    /// <summary>
    /// Storing is keyed by client id and carries an inventory version. Loading is keyed by identity
    /// and name instead.
    /// </summary>
    public interface IPlayerInventoryStore
    {
        bool StoreInventory(int clientId, int[] values, int[] counts, int activeSlotIndex, int inventoryVersion, out string reason);
        bool TryLoadInventory(string identity, string name, out int[] values, out int[] counts, out int activeSlotIndex, out string reason);
    }

    /// <summary>
    /// Profile authority. ApplyProfileSyncOnHost handles a profile sent by a source client, while
    /// ApplyProfileSyncBroadcast applies a profile that arrived by broadcast, with isHost stating
    /// which side is applying it. Both report Rejected, Unchanged or Applied.
    /// </summary>
    public interface IPlayerProfileAuthorityPort
    {
        bool IsSelfProfileReady { get; }
        string LocalIdentity { get; }
        int LocalPlayerSlotCount { get; }
        bool TryCaptureLocalProfile(int slot, out PlayerProfileSnapshot profile, out string reason);
        bool WasLocalSlotAnnounced(int slot);
        bool TryValidateProfileForSync(PlayerProfileSnapshot profile, int slot, out string reason);
        bool TryGetKnownProfile(PlayerKey key, out PlayerProfileSnapshot profile);
        bool TryGetPeerIdentity(int clientId, out string identity);
        ProfileSyncApplyOutcome ApplyProfileSyncOnHost(int sourceClientId, PlayerKey key, string identity, PlayerProfileSnapshot profile, out string reason);
        ProfileSyncApplyOutcome ApplyProfileSyncBroadcast(PlayerKey key, string identity, PlayerProfileSnapshot profile, bool isHost, out string reason);
    }

    /// <summary>
    /// Read-only view of what the host assigned during the handshake. HasAssignedPlacement sits
    /// beside the two placement values and HasAssignedState beside the flying and crouching flags,
    /// and each flag is read together with the values it covers.
    /// </summary>
    public interface IPlayerProfileHandshakePort
    {
        PlayerProfileSnapshot HostProfile { get; }
        PlayerProfileSnapshot AssignedProfile { get; }
        bool ProfileRequired { get; }
        string ProfileRequiredReason { get; }
        bool AssignedSkinAssetPresent { get; }
        bool HasAssignedPlacement { get; }
        PlayerPlacement AssignedPosition { get; }
        PlayerPlacement AssignedSpawnPosition { get; }
        bool HasAssignedState { get; }
        bool AssignedIsFlying { get; }
        bool AssignedIsCrouching { get; }
        bool ReconnectClient(string reason);
        bool SendProfileHello();
    }

    /// <summary>
    /// Self-damage flow, keyed by PlayerKey. A local click is polled, the authority applies damage
    /// and returns health after, and the local side applies the result, which reports whether a
    /// sound played and a redout was armed.
    /// </summary>
    public interface IPlayerSelfDamagePort
    {
        bool TryPollLocalSelfDamageClick(PlayerKey key, out PlayerSelfDamagePressState state, out string reason);
        PlayerSelfDamageApplyStatus TryApplyAuthoritySelfDamage(PlayerKey key, float amount, string cause, out float healthAfter, out string reason);
        bool TryApplyLocalSelfDamageResult(PlayerKey key, in PlayerSelfDamageResultData result, out bool playedSound, out bool redoutArmed, out string reason);
        bool TryRestoreLocalAuthorityHealth(PlayerKey key, out float health, out string reason);
        int RefreshLocalSelfDamagePresentation(float deltaTime, out string reason);
        void DetachSelfDamage();
        string DescribeSelfDamage();
    }

    /// <summary>
    /// Sleep flow. Local members poll taps and requests, consume input and show rejections.
    /// Authority members put a player to sleep, read sleep state and wake the player.
    /// </summary>
    public interface IPlayerSleepPort
    {
        bool NoteLocalSleepReport(PlayerKey key, in PlayerVitalsSnapshot snapshot, out string reason);
        PlayerSleepPresentationCounts RefreshSleepPresentation(float dt, out string reason);
        bool TryReadLocalSleep(PlayerKey key, out PlayerSleepViewState state, out string reason);
        bool TryPollLocalSleepTap(PlayerKey key, out bool tapped, out string reason);
        bool TryConsumeLocalSleepInput(PlayerKey key, out string reason);
        bool TryPollLocalSleepRequest(PlayerKey key, out PlayerSleepRequestViewState state, out bool requested, out string reason);
        bool TryDescribeLocalSleep(PlayerKey key, out string reason);
        bool TryConsumeLocalSleepRequestInput(PlayerKey key, out string reason);
        bool TryShowLocalSleepRejected(PlayerKey key, string detail, out string reason);
        /// <summary>
        /// On refusal this call gives three strings: a reason code, a detail text and a general
        /// reason.
        /// </summary>
        bool TrySleepAuthorityPlayer(PlayerKey key, bool allowManualWake, out string reasonCode, out string detail, out string reason);
        bool TryReadAuthoritySleep(PlayerKey key, out PlayerSleepAuthorityState state, out string reason);
        bool TryWakeAuthorityPlayer(PlayerKey key, out string reason);
    }

    /// <summary>
    /// Player stats storage. BuildRecordKey turns an identity and a name into the key used by
    /// TryLoadRecord and StoreRecord, and FlushRecords writes out what was stored.
    /// </summary>
    public interface IPlayerStatsPort
    {
        string LocalIdentity { get; }
        bool TryCaptureLocal(out PlayerStatsWorldView view, out string reason);
        LocalStatsOwnership EnsureLocalStatsOwnership(out string reason);
        bool TryApplyLocal(PlayerStatSet stats, out PlayerStatSet applied, out string reason);
        bool TryCaptureHost(out PlayerStatsWorldView view, out string reason);
        /// <summary>
        /// Missing and Failed are separate outcomes, so a player without a record can be told apart
        /// from a load error. rejectedAchievements counts entries left out of the ledger.
        /// </summary>
        PlayerStatsRecordLoad TryLoadRecord(string recordKey, out PlayerStatSet stats, out AchievementLedger achievements, out int rejectedAchievements, out string reason);
        bool StoreRecord(string recordKey, PlayerStatSet stats, AchievementLedger achievements, out string reason);
        bool FlushRecords(out string reason);
        string BuildRecordKey(string identity, string name);
    }

    /// <summary>
    /// Vitals and respawn. Authority calls capture vitals and poll slots and effects into caller
    /// lists. Apply calls update local or remote avatars. The respawn members cover the mode, taps
    /// on death, execution and replay.
    /// </summary>
    public interface IPlayerVitalsPort
    {
        int CaptureAuthorityVitals(List<PlayerVitalsSnapshot> target, out string reason);
        int PollAuthoritySlots(List<PlayerVitalsSlotSample> target, out string reason);
        int PollAuthorityEffects(List<PlayerEffectEventSnapshot> target, out string reason);
        PlayerEffectApplyStatus ApplyEffect(in PlayerEffectEventSnapshot evt, out string reason);
        bool TryGetAvatarVitals(PlayerKey key, out PlayerVitalsSnapshot snapshot, out string reason);
        PlayerVitalsApplyStatus ApplyLocalVitals(PlayerKey key, in PlayerVitalsSnapshot snapshot, out string reason);
        PlayerVitalsApplyStatus ApplyLocalVitalEvent(in PlayerVitalEventSnapshot evt, out string reason);
        int RefreshLocalPresentation(float deltaTime, out string reason);
        PlayerVitalsApplyStatus ApplyRemoteVitals(PlayerKey key, in PlayerVitalsSnapshot snapshot, out string reason);
        PlayerVitalsApplyStatus ApplyVitalEvent(in PlayerVitalEventSnapshot evt, out string reason);
        /// <summary>
        /// Returns one count and gives a second total through an out value, the same pattern
        /// SuppressRemoteAvatars uses.
        /// </summary>
        int DisableLocalSimulation(out int totalDisabled, out string reason);
        bool EnableLocalSimulation(out string reason);
        int SuppressRemoteAvatars(out int suppressedTotal, out string reason);
        PlayerRespawnMode GetRespawnMode(out string reason);
        bool TryRespawnAvatar(PlayerKey key, out Vector3 position, out string reason);
        bool TryPollLocalDeathTap(PlayerKey key, out bool tapped, out string reason);
        bool TryHandleTerminalDeathTap(PlayerKey key, PlayerRespawnMode mode, out string reason);
        bool TryShowLocalRespawnRejected(PlayerKey key, string reasonCode, out string reason);
        bool TryExecuteLocalRespawn(PlayerKey key, out string reason);
        PlayerRespawnReplayStatus TryReplayLocalRespawn(PlayerKey key, in PlayerRespawnReplayRequest request, out string reason);
        bool TryShowLocalRespawnPending(PlayerKey key, out string reason);
        string Describe();
    }

    public interface IProfileSkinSyncPort
    {
        bool TrySyncDetectedSkin(PlayerProfileSnapshot profile, int slot, bool isHost, out string reason);
    }

    /// <summary>
    /// Begin and End bracket a host hit-capture span. Begin takes the frame delta time.
    /// </summary>
    public interface IProjectileHitHostSink
    {
        void BeginHostHitCapture(float deltaTime);
        void EndHostHitCapture();
    }

    /// <summary>
    /// Projectile hits. The host raises HostProjectileHit while WantHostCapture is set, and clients
    /// present the received data.
    /// </summary>
    public interface IProjectileHitPort
    {
        bool IsClientReplica { get; }
        event Action<ProjectileHitData> HostProjectileHit;
        void Pump();
        bool WantHostCapture { get; set; }
        bool Present(in ProjectileHitData data, out string reason);
        string Describe();
    }

    /// <summary>
    /// Random state sync. The host captures named long states, and clients receive a seed with
    /// those states and apply them in PumpApply. AppliedFields and MissingFields count the outcome.
    /// </summary>
    public interface IRandomStatePort
    {
        int SessionSeed { get; }
        Dictionary<string, long> CaptureHostStates();
        void ApplyClientStates(int seed, IReadOnlyDictionary<string, long> states);
        void PumpApply();
        bool AppliedForCurrentProject { get; }
        long AppliedFields { get; }
        long MissingFields { get; }
    }

    /// <summary>
    /// Extends the sound-cover contract, so the cover methods are reachable through this port as
    /// well.
    /// </summary>
    public interface IRemoteAudioPort : IHostSoundCoverPort
    {
        bool IsClientReplica { get; }
        void Pump();
        void SetHostCaptureEnabled(bool enabled);
        /// <summary>
        /// Moves queued host sounds into the caller's list. droppedCap reports sounds dropped by a
        /// cap.
        /// </summary>
        bool TryDrainHostSounds(List<RemoteSoundClipData> target, out int droppedCap, out string reason);
        bool TryTakeHostCaptureFault(out string reason);
        bool TryConsumeLocalEcho(string sound);
        /// <summary>
        /// Opens a capture anchored at a position for a requesting client; EndCapture closes it and
        /// hands back the captured sounds as an array.
        /// </summary>
        bool TryBeginCapture(int requesterClientId, Vector3 anchor, out string reason);
        bool EndCapture(out RemoteSoundClipData[] sounds, out string reason);
        bool TryCollectPeers(List<RemoteSoundPeer> target, out string reason);
        bool TryGetLocalListenerPosition(out Vector3 position, out string reason);
        bool TryGetLocalListenerPositions(List<Vector3> target, out string reason);
        int Present(RemoteSoundClipData[] sounds, out string reason);
        string Describe();
    }

    /// <summary>
    /// Check IsAvailable before use. Begin and End are matched by requester id and action string.
    /// </summary>
    public interface IRemoteAudioRelayPort
    {
        bool IsAvailable { get; }
        void BeginRemoteAction(int requesterClientId, Vector3 anchor, string action);
        void EndRemoteAction(int requesterClientId, string action);
    }

    public interface ISpawnPointProvider
    {
        int CaptureOnlineSpawnPoints(List<OnlineSpawnPoint> target, out string reason);
        bool TryApplySpawnPoint(PlayerKey key, Vector3 spawnPosition, out string reason);
    }

    public interface ISyncedPlayerStatsView
    {
        IReadOnlyList<SyncedPlayerState> SnapshotPlayers();
        bool TryGetSelf(out SyncedPlayerState self, out string reason);
        string BuildReport();
    }

    /// <summary>
    /// Voice audio. Capture is started, read into short buffers and stopped. Playback goes through
    /// stream ids from OpenStream, submitted with a gain and closed. The permission members cover
    /// the query, the request and the later result.
    /// </summary>
    public interface IVoiceAudioPort
    {
        bool IsPlaybackAvailable { get; }
        bool IsCapturing { get; }
        bool TryStartCapture(out VoiceCaptureFailure failure, out string reason);
        void StopCapture();
        /// <summary>
        /// Fills target from offset, with maxSamples as the limit the caller passes, and returns an
        /// int result.
        /// </summary>
        int ReadSamples(short[] target, int offset, int maxSamples, out string reason);
        int OpenStream(out string reason);
        bool TrySubmit(int streamId, short[] pcm, int offset, int count, float gain, out string reason);
        void CloseStream(int streamId);
        void Pump();
        bool IsPermissionRequired { get; }
        VoicePermissionState QueryPermission(out string detail);
        /// <summary>
        /// Gives back no permission state itself; that state comes from TryTakePermissionResult or
        /// QueryPermission.
        /// </summary>
        bool RequestPermission(out string reason);
        bool TryTakePermissionResult(out VoicePermissionState state, out string detail);
        bool OpenAppSettings(out string reason);
        string Describe();
    }

    /// <summary>
    /// Begin can fail with a reason, while End has no result.
    /// </summary>
    public interface IWaterSplashHostSink
    {
        bool BeginSplashCapture(out string reason);
        void EndSplashCapture();
    }

    /// <summary>
    /// Water splashes. HostSplash is raised on the host, and clients collect peers, read the
    /// listener position and present events.
    /// </summary>
    public interface IWaterSplashPort
    {
        bool IsClientReplica { get; }
        event Action<WaterSplashData> HostSplash;
        void Pump();
        bool SetHostCaptureEnabled(bool enabled, out string reason);
        bool TryCollectPeers(List<RemoteSoundPeer> target, out string reason);
        bool TryGetListenerPosition(out Vector3 position, out string reason);
        bool Present(in WaterSplashEventData data, out WaterSplashPresentationResult result, out string reason);
        string Describe();
    }

    /// <summary>
    /// Sends by position or by an avatar's position, widened by a chunk margin. The int result
    /// comes with candidates, and the avatar variant also reports whether that avatar's cell was
    /// known.
    /// </summary>
    public interface IWindowBroadcastPort
    {
        int BroadcastToPlayersAt(MessageType type, byte[] payload, Vector3 position, int chunkMargin, out int candidates);
        int CaptureClientWindows(List<ClientWindowView> target);
        bool SendToClient(int clientId, MessageType type, byte[] payload);
        int BroadcastToPlayersAtAvatar(MessageType type, byte[] payload, int avatarClientId, int chunkMargin, out int candidates, out bool avatarCellKnown);
    }

    public interface IWorldControlPort
    {
        void Pump();
        void SetRequestSink(IWorldControlRequestSink sink);
        /// <summary>
        /// Aim arrives as a hasAim flag plus six floats, the same layout as
        /// IWorldControlRequestSink.TrySubmit, with the requesting client id added so a client
        /// request can be executed field for field.
        /// </summary>
        WorldControlOutcome ExecuteHost(WorldControlActions actions, bool hasAim, float aimX, float aimY, float aimZ, float dirX, float dirY, float dirZ, int requestingClientId);
        /// <summary>
        /// Parameters mirror the fields of WorldControlOutcome, so a host outcome can be shown on
        /// the client unchanged.
        /// </summary>
        void ShowClientResult(bool accepted, string rejectReason, WorldControlActions applied, bool precipitationStarted, bool fogStarted, WorldControlTimeResult timeResult);
    }

    public interface IWorldControlRequestSink
    {
        bool TrySubmit(WorldControlActions actions, bool hasAim, float aimX, float aimY, float aimZ, float dirX, float dirY, float dirZ);
    }

    public interface IWorldInfoPort
    {
        bool TryCaptureHost(out WorldInfoSnapshot snapshot);
        void ApplyClient(WorldInfoSnapshot snapshot);
        long AppliedCount { get; }
    }

    /// <summary>
    /// Handoff of a world directory and name: Publish stores them and TryTake retrieves them.
    /// </summary>
    public interface IWorldReadyPort
    {
        void Publish(string directory, string worldName);
        bool TryTake(out string directory, out string worldName);
    }

    public interface IWorldSessionPort
    {
        string SessionId { get; }
        long CurrentChangeSequence { get; }
        /// <summary>
        /// A client reports the installed world directory together with the session id and the
        /// change sequence it starts from.
        /// </summary>
        void OnClientWorldInstalled(string worldDirectory, string sessionId, long baseSequence);
    }

    public interface IWorldSnapshotInvalidatorPort
    {
        void InvalidateWorldSnapshot(string reason);
    }

    /// <summary>
    /// Per-client flag marking whether a client is downloading the world.
    /// </summary>
    public interface IWorldTransferBandwidthPort
    {
        void SetClientDownloading(int clientId, bool downloading);
        bool IsClientDownloading(int clientId);
    }

    public enum LocalStatsOwnership
    {
        NotReady = 0,
        Owned = 1,
        Failed = 2,
    }

    public enum MeleeHitGateKind
    {
        NoBodyTarget = 0,
        BodyTarget = 1,
    }

    /// <summary>
    /// Gate between melee capture and digging on a left click.
    /// </summary>
    public static class MeleeHitGate
    {
        /// <summary>
        /// A left click is taken over as a melee attack only when the ray found a body target;
        /// without one it stays a dig press.
        /// </summary>
        public static bool ShouldCapture(bool bodyHit)
        {
            // The result always equals bodyHit: true maps to BodyTarget and returns true, false
            // maps to NoBodyTarget and returns false.
            MeleeHitGateKind kind = bodyHit ? MeleeHitGateKind.BodyTarget : MeleeHitGateKind.NoBodyTarget;
            return kind == MeleeHitGateKind.BodyTarget;
        }
    }

    public enum ModuleDetachReason
    {
        HostShutdown = 0,
        DisabledByUser = 1,
        DependencyLost = 2,
        Faulted = 3,
        SessionReset = 4,
    }

    public enum ModuleState
    {
        Registered = 0,
        Active = 1,
        Disabled = 2,
        Unavailable = 3,
        Faulted = 4,
        Detached = 5,
    }

    /// <summary>
    /// Resolves a client's range as a center chunk and a radius in chunks, returning false when it
    /// cannot.
    /// </summary>
    public delegate bool PistonClientRangeResolver(int clientId, out int centerChunkX, out int centerChunkZ, out int radiusChunks);

    /// <summary>
    /// Presented and Replaced are the success outcomes; the Skipped values give the reason a move
    /// was not shown, and Failed covers errors.
    /// </summary>
    public enum PistonPresentOutcome
    {
        Presented = 0,
        Replaced = 1,
        SkippedDistance = 2,
        SkippedCap = 3,
        SkippedChunk = 4,
        SkippedCellMismatch = 5,
        SkippedNoPlayer = 6,
        Failed = 7,
    }

    /// <summary>
    /// Duplicate and Stale are separate from Rejected, so a repeated or outdated effect can be told
    /// apart from an invalid one.
    /// </summary>
    public enum PlayerEffectApplyStatus
    {
        Applied = 0,
        NoAvatar = 1,
        Rejected = 2,
        Duplicate = 3,
        Stale = 4,
    }

    public enum PlayerSelfDamageApplyStatus
    {
        Applied = 0,
        NoAvatar = 1,
        NotAlive = 2,
        Invalid = 3,
        ApplyFailed = 4,
    }

    public enum PlayerStatsRecordLoad
    {
        Loaded = 0,
        Missing = 1,
        Failed = 2,
    }

    public enum PlayerVitalsApplyStatus
    {
        Applied = 0,
        NoAvatar = 1,
        Rejected = 2,
    }

    public enum ProfileSyncApplyOutcome
    {
        Rejected = 0,
        Unchanged = 1,
        Applied = 2,
    }

    public enum SkinAssetOrigin
    {
        Owned = 0,
        HostRecord = 1,
        Replica = 2,
        SharedArchive = 3,
    }

    /// <summary>
    /// Numbering skips 3, so values are not a contiguous range from 0 to 5.
    /// </summary>
    public enum VoiceCaptureFailure
    {
        None = 0,
        NoDevice = 1,
        NoPermission = 2,
        Disabled = 4,
        Busy = 5,
    }

    public enum VoicePermissionState
    {
        NotRequired = 0,
        Unknown = 1,
        Granted = 2,
        Denied = 3,
        PermanentlyDenied = 4,
        Unavailable = 5,
    }

    /// <summary>
    /// Flags combine with bitwise OR; for example Precipitation | TimeOfDay is 9, and all four
    /// actions together are 15.
    /// </summary>
    [Flags]
    public enum WorldControlActions
    {
        None = 0,
        Precipitation = 1,
        Fog = 2,
        Lightning = 4,
        TimeOfDay = 8,
    }

    /// <summary>
    /// Mutable result struct; Applied uses the same flags as the request, so it can be compared
    /// with the actions asked for.
    /// </summary>
    public struct WorldControlOutcome
    {
        public bool Accepted;
        public string RejectReason;
        public bool PrecipitationStarted;
        public bool FogStarted;
        public WorldControlTimeResult TimeResult;
        public WorldControlActions Applied;
    }

    public enum WorldControlTimeResult
    {
        None = 0,
        Dawn = 1,
        Noon = 2,
        Dusk = 3,
        Midnight = 4,
    }
}

namespace LanriZo.Net
{
    public enum BlockBehaviorNotifyKind
    {
        Modified = 0,
        Replaced = 1,
    }

    public enum CampfirePresentationAction
    {
        None = 0,
        Add = 1,
        Keep = 2,
        Replace = 3,
        Remove = 4,
        Rejected = 5,
    }

    /// <summary>
    /// Campfire sound limits. A 200 ms minimum client interval allows at most five events per
    /// second, a host update carries at most 32 events, and cell coordinates are bounded by
    /// 30000000.
    /// </summary>
    public static class CampfireSoundPolicy
    {
        public const int MinClientIntervalMs = 200;
        public const int MaxEventsPerHostUpdate = 32;
        public const int MaxCellCoordinate = 30000000;
    }

    /// <summary>
    /// Backed by byte, as are ClientChunkSetMode and ClientKind, so each value fits in one byte.
    /// </summary>
    public enum ChannelState : byte
    {
        Disconnected = 0,
        Connected = 1,
        Backpressured = 2,
        Failed = 3,
    }

    public enum ClientChunkSetMode : byte
    {
        Delta = 0,
        FullSet = 1,
    }

    public enum ClientKind : byte
    {
        Player = 0,
        Debug = 1,
    }

    public enum CombatRngReconcile
    {
        Match = 0,
        Mismatch = 1,
        NoStream = 2,
    }

    public enum EditableStateApplyOutcome
    {
        Applied = 0,
        Stale = 1,
        BlockChanged = 2,
        Failed = 3,
    }

    /// <summary>
    /// Caps for pickable and projectile replication. Snapshot caps of 512 and 256 are an eighth of
    /// the tracked caps of 4096 and 2048.
    /// </summary>
    public static class EntityReplicationLimits
    {
        public const int MaxPickableRecordsPerMessage = 128;
        public const int MaxProjectileRecordsPerMessage = 64;
        public const int MaxStateMessagesPerPulse = 2;
        public const int MaxTrackedPickables = 4096;
        public const int MaxTrackedProjectiles = 2048;
        public const int MaxPendingPickableChanges = 4096;
        public const int MaxPendingProjectileChanges = 2048;
        public const int MaxSnapshotPickables = 512;
        public const int MaxSnapshotProjectiles = 256;
        /// <summary>
        /// Squared thresholds allow comparison without a square root: 0.0009 is 0.03 squared and
        /// 0.0025 is 0.05 squared, so a position change shorter than 0.03 units stays under the
        /// position epsilon.
        /// </summary>
        public const float PositionEpsilonSquared = 0.0009f;
        public const float VelocityEpsilonSquared = 0.0025f;
        public const float MaxCoordinate = 100000f;
        public const float MaxSpeed = 10000f;
        public const float MaxAngularSpeed = 1000f;
        public const int MaxNetworkId = 1000000;
    }

    public enum FurnaceFlameAction
    {
        None = 0,
        Add = 1,
        Keep = 2,
        Remove = 3,
        Rejected = 4,
    }

    public enum HeldItemAimKind
    {
        None = 0,
        Bow = 1,
        Crossbow = 2,
        Musket = 3,
        Spear = 4,
        Aimable = 5,
    }

    public interface IAmbientCellSource
    {
        int GetCellValue(int x, int y, int z);
    }

    /// <summary>
    /// Records a target's position and velocity per tick, and later samples them at a tick;
    /// TrySample returns false when no sample is available.
    /// </summary>
    public interface ICombatLagCompensation
    {
        void Record(int targetId, long tick, Vector3 position, Vector3 velocity);
        bool TrySample(int targetId, long tick, out Vector3 position, out Vector3 velocity);
    }

    /// <summary>
    /// T is contravariant and must be a Protobuf message type, so a handler for a base message type
    /// can stand in for a handler of a derived one.
    /// </summary>
    public interface IMessageHandler<in T> where T : class, IMessage<T>
    {
        void Handle(in MessageContext context, T message);
    }

    public interface IMessageRegistryPort
    {
        MessageRegistry Registry { get; }
        IMessageSender Sender { get; }
    }

    public interface IMessageSender
    {
        bool Send<T>(int clientId, T message) where T : class, IMessage<T>;
    }

    /// <summary>
    /// The out value is a nullable PlayerSex, so a skin can be found while still having no class.
    /// </summary>
    public interface IProfileSkinCatalog
    {
        bool TryGetBuiltInClass(string skinName, out PlayerSex? playerClass);
    }

    public interface IZalneRexMessageModule
    {
        string ModuleId { get; }
        void Register(MessageRegistry registry);
    }

    /// <summary>
    /// Transport on top of the transfer channel. Incoming frames and client joins and leaves arrive
    /// as events, and sends are addressed by client id and message type.
    /// </summary>
    public interface ITransportPort : LanriZo.Transfer.ITransferChannel
    {
        event Action<ReceivedFrame> FrameArrived;
        event Action<int, string, string, bool> ClientJoined;
        event Action<int, string> ClientLeft;
        bool TrySendTo(int clientId, MessageType type, byte[] payload);
        bool IsClientSendable(int clientId);
        string HostIdentity { get; }
        string HostName { get; }
        int LocalClientId { get; }
    }

    /// <summary>
    /// Mutable per-frame snapshot of local input and state. Jumps through FoodItemsEaten are
    /// long-typed, unlike the bool and float fields above them.
    /// </summary>
    public struct LocalPlayerSignals
    {
        public bool Riding;
        public float RideTurn;
        public float RideForward;
        public bool RideJump;
        public bool InWorld;
        public float PokingPhase;
        public bool Digging;
        public int DigX;
        public int DigY;
        public int DigZ;
        public int DigFace;
        public float DigProgress;
        public bool Attacking;
        public bool Aiming;
        public Vector3 AimOrigin;
        public Vector3 AimDirection;
        public bool Crouching;
        public bool Flying;
        public bool Grounded;
        public bool OnFire;
        public bool Hurt;
        public bool Swimming;
        public bool HasWalkOrder;
        public Vector2 WalkOrder;
        public float JumpOrder;
        public Vector2 TurnOrder;
        public bool RowLeft;
        public bool RowRight;
        public bool Eating;
        public HeldItemAimKind HeldAimKind;
        public int ActiveSlotIndex;
        public int HeldItemValue;
        public int HeldItemCount;
        public float Immersion;
        public long Jumps;
        public long BlocksDug;
        public long BlocksPlaced;
        public long BlocksInteracted;
        public long MeleeAttacks;
        public long FoodItemsEaten;
    }

    /// <summary>
    /// Bounds for melee messages. MaxScalar and MaxCoordinate match
    /// EntityReplicationLimits.MaxCoordinate at 100000.
    /// </summary>
    public static class MeleeLimits
    {
        public const int MaxPayloadBytes = 2048;
        /// <summary>
        /// A limit of zero leaves no room for extension bytes under this bound.
        /// </summary>
        public const int MaxExtBytes = 0;
        /// <summary>
        /// This is long.MaxValue minus one, 9223372036854775807 - 1.
        /// </summary>
        public const long MaxSequence = 9223372036854775806L;
        public const int MaxClientId = 1000000;
        public const long MaxAttackIndex = 10000000L;
        public const float MaxScalar = 100000f;
        public const float MaxCoordinate = 100000f;
        /// <summary>
        /// The squared bounds limit a direction's length to between 0.001 (the square root of
        /// 1e-06) and 1000000 (the square root of 1e+12).
        /// </summary>
        public const float MinDirectionLengthSquared = 1e-06f;
        public const float MaxDirectionLengthSquared = 1e+12f;
    }
}
