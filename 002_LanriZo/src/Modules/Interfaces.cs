/*
 * Declares the ports through which gameplay modules reach the engine and the transport. They cover
 * entity replicas, ambient sound, capabilities, terrain edits, circuits, editable blocks, block
 * use, effects, explosions, furniture, downloaded worlds and avatars. Most ports pair host-side
 * methods, which take a clientId and produce an outcome, with client-side methods that apply
 * received state, and many expose IsClientReplica. Failure comes back as a false return with an
 * out string reason. Request sinks are installed on ports after construction, through RequestSink
 * or SetRequestSink.
 */
using System;
using System.Collections.Generic;
using Game;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using LanriZo.Protocol.Authority;
using LanriZo.Protocol.Circuit;
using LanriZo.Terrain;

namespace LanriZo.Modules;

/// <summary>
/// TryAcquire, TryDrop and TryFireProjectile take the requesting clientId and return a typed
/// outcome, while TryApplyPickable, TryApplyProjectile and TickClient handle replicas. The request
/// structs are passed with in, so the callee gets a read-only reference instead of a copy.
/// </summary>
public interface IEntityReplicaPort
{
    bool IsClientReplica { get; }

    float LocalReach { get; }

    bool IsReplicaReady { get; }

    event Action<int, PickableAcquireOutcome>? HostNativePickup;

    /// <summary>
    /// Nullable and settable, so the port can exist before any sink is installed, and reading it
    /// can yield null.
    /// </summary>
    IEntityRequestSink? RequestSink { get; set; }

    /// <summary>Foreign native pickables despawned by client prediction.</summary>
    long ForeignPickablesRemoved { get; }

    /// <summary>Foreign native projectiles despawned by client prediction.</summary>
    long ForeignProjectilesRemoved { get; }

    /// <summary>
    /// These counters are get-only long totals; no member of the interface writes them.
    /// </summary>
    long FireSpawnAtHost { get; }

    long FireSpawnCollided { get; }

    long DropPredictionCulled { get; }

    long DropPredictionDeferred { get; }

    void Pump();

    /// <summary>
    /// Both capture methods fill a list the caller owns, so the caller can reuse one list on every
    /// call.
    /// </summary>
    bool TryCaptureHostPickables(List<PickableStateData> target, out string reason);

    bool TryCaptureHostProjectiles(List<ProjectileStateData> target, out string reason);

    bool TryAcquire(int clientId, in PickableAcquireRequestData request,
        out PickableAcquireOutcome outcome, out string reason);

    bool TryDrop(int clientId, in PickableDropRequestData request,
        out PickableDropOutcome outcome, out string reason);

    bool TryFireProjectile(int clientId, in ProjectileFireRequestData request,
        out ProjectileFireOutcome outcome, out string reason);

    bool TryApplyPickable(in PickableStateData state, out string reason);

    bool TryClaimOwnDropGrace(in PickableStateData state);

    bool TryApplyProjectile(in ProjectileStateData state, out string reason);

    void TickClient(float deltaTime);

    bool ResetClientReplicas(string reason);

    bool TryPresentWeaponFire(in WeaponFireEventData fire, out string reason);

    bool TryPresentPickupSound(in PickupSoundEventData sound, out string reason);

    bool TryGetAudioListenerPosition(out global::Engine.Vector3 position, out string reason);

    bool TryCollectPlayerPeers(List<RemoteSoundPeer> target, out string reason);

    string Describe();
}

/// <summary>
/// One side gathers clients and computes volumes for a clientId at a given position. The other side
/// applies volumes tagged with a uint revision, or resets them with a reason.
/// </summary>
public interface IAmbientSoundPort
{
    bool IsClientReplica { get; }

    void Pump();

    bool TryCollectClients(List<AmbientSoundPeer> target, out string reason);

    bool TryComputeVolumes(int clientId, global::Engine.Vector3 position, out AmbientVolumes volumes, out string reason);

    bool ApplyClientVolumes(uint revision, in AmbientVolumes volumes, out string reason);

    void ResetClientVolumes(string reason);

    long ScanCapped { get; }

    string Describe();
}

/// <summary>
/// Client ambience volume source.
/// </summary>
public interface IAmbientSoundVolumeSource
{
    bool IsClientReplica { get; }

    bool TryGetClientVolumes(out AmbientVolumes volumes, out string reason);
}

/// <summary>
/// Both intents are passed with in, so the sink reads them by reference and cannot reassign them.
/// </summary>
public interface IEntityRequestSink
{
    bool TrySubmitDrop(in PickableDropIntent intent, out string reason);

    bool TrySubmitProjectileFire(in ProjectileFireIntent intent, out string reason);
}

/// <summary>
/// Capabilities are plain strings: Has tests one name, Active exposes a read-only collection, and
/// CapabilityChanged is raised with a name and a bool.
/// </summary>
public interface ICapabilityRegistry
{
    bool Has(string capability);

    IReadOnlyCollection<string> Active { get; }

    event Action<string, bool>? CapabilityChanged;
}

public interface IClientSessionExitPort
{
    /// <summary>
    /// Called when the host is lost; exits the client world if needed.
    /// </summary>
    bool TryExitWorldOnHostLost(string reason);
}

/// <summary>
/// Addressed by chunk X and Z only, with no height coordinate.
/// </summary>
public interface IChunkReverifyPort
{
    bool RequestReverification(int chunkX, int chunkZ);
}

/// <summary>
/// This signature is identical to IClientEditPort.TryGetClientRange, so one class can satisfy both
/// with one method. The range is a center chunk plus a radius counted in chunks.
/// </summary>
public interface IClientInterestWindowPort
{
    bool TryGetClientRange(int clientId, out int centerChunkX, out int centerChunkZ, out int radiusChunks);
}

/// <summary>
/// The HandleEditRequest overloads accept either a raw byte payload or an already parsed
/// CellEditRequest. Both take hasRange and a center and radius whose types match
/// TryGetClientRange's return and outputs, so those values can be passed straight through.
/// </summary>
public interface IClientEditPort
{
    event Action<ClientCellEdit> LocalEditCaptured;

    bool TryReadCell(int x, int y, int z, out int contents, out int data);

    bool IsChunkLoaded(int chunkX, int chunkZ);

    /// <summary>
    /// toolLevel is paired with hasToolLevel, so a caller with no tool level still passes an int
    /// and sets the flag false.
    /// </summary>
    bool TryApplyHostEdit(int clientId, int x, int y, int z, int contents, int data, int toolLevel,
        bool hasToolLevel, out EditApplyOutcome outcome, out string reason);

    bool TryApplyReplicaValue(int x, int y, int z, int contents, int data);

    bool TryGetClientRange(int clientId, out int centerChunkX, out int centerChunkZ, out int radiusChunks);

    ClientEditDecision HandleEditRequest(int clientId, byte[] payload, bool isPlayerPeer, bool hasRange,
        int centerChunkX, int centerChunkZ, int radiusChunks);

    ClientEditDecision HandleEditRequest(int clientId, CellEditRequest request, bool isPlayerPeer, bool hasRange,
        int centerChunkX, int centerChunkZ, int radiusChunks);

    string EditStats { get; }

    string CaptureStats { get; }

    void ResetEditClient(int clientId);

    bool IsClientReplica { get; }

    float LocalReach { get; }
}

/// <summary>
/// Covers the circuit clock, element capture, hashing, cell reads and topology checks for one
/// world. Five events report host and replica cell changes per chunk.
/// </summary>
public interface ICircuitWorldPort
{
    bool IsClientReplica { get; }

    bool IsWorldAccelerated { get; }

    bool IsReady { get; }

    /// <summary>
    /// One call returns the circuit step, total elapsed game time, time-of-day offset and paused
    /// flag together, with a string error beside them.
    /// </summary>
    bool TryGetClock(out int circuitStep, out double totalElapsedGameTime, out double timeOfDayOffset,
        out bool paused, out string error);

    bool IsChunkReady(ChunkKey key);

    bool AreElementsReady(IList<CircuitElementState> states, out string failure);

    bool TryCaptureChunk(ChunkKey key, List<CircuitElementState> target, out string error);

    bool TryCaptureElements(IList<CircuitElementState> identities, List<CircuitElementState> target, out string error);

    /// <summary>
    /// TryCaptureChunks reports a single error for the whole call, while the best-effort variant
    /// below also records one error per chunk in chunkErrors.
    /// </summary>
    bool TryCaptureChunks(IList<ChunkKey> keys, IDictionary<ChunkKey, List<CircuitElementState>> target, out string error);

    bool TryCaptureChunksBestEffort(IList<ChunkKey> keys, IDictionary<ChunkKey, List<CircuitElementState>> target,
        IDictionary<ChunkKey, string> chunkErrors, out string error);

    bool Apply(CircuitElementState state, int hostStep, out string error);

    bool ApplyOperationEvent(CircuitEvent circuitEvent, out string error);

    void RefreshClientDisplayElements();

    bool AlignClientCircuitStep(int hostStep, bool restoreAuthoritativeStates, out string error);

    bool ApplyClock(double totalElapsedGameTime, double timeOfDayOffset, out string error);

    void SetDeterministicRandomSeed(uint seed, bool hostAuthority);

    /// <summary>
    /// Both hashes are uint; ComputeHash accepts any enumerable of states, while
    /// ComputeCapturedHash needs an IList.
    /// </summary>
    uint ComputeHash(IEnumerable<CircuitElementState> states);

    uint ComputeCapturedHash(IList<CircuitElementState> states);

    /// <summary>
    /// TryGetCellValue reports failure through its bool, while GetCellValue returns a bare int with
    /// no failure signal.
    /// </summary>
    bool TryGetCellValue(int x, int y, int z, out int value);

    int GetCellValue(int x, int y, int z);

    bool TryCaptureChunkTopologyValues(ChunkKey key, IDictionary<string, int> target, out string error);

    bool IsElectricTopologyElementAt(int x, int y, int z);

    bool TryCaptureChunkTopology(ChunkKey key, List<CircuitElementState> target, out string error);

    bool IsElectricTopologyChange(int oldValue, int newValue, int x, int y, int z);

    bool IsElectricTopologyCell(ChunkKey key, CellEdit edit);

    void ClearAuthoritativeStatesForChunk(ChunkKey key);

    void MarkClientCircuitTopologyDirty(ChunkKey key);

    void ResetClientCircuitState();

    int CopyLoadedChunks(List<ChunkKey> target);

    string DescribeDiagnostics();

    void Pump();

    /// <summary>
    /// Each of the five events carries the affected ChunkKey and the CellEdit.
    /// </summary>
    event Action<ChunkKey, CellEdit>? HostCellChanged;

    event Action<ChunkKey, CellEdit>? HostCellPublished;

    event Action<ChunkKey, CellEdit>? ReplicaCellApplied;

    event Action<ChunkKey, CellEdit>? ReplicaElectricCellChanged;

    event Action<ChunkKey, CellEdit>? ReplicaElectricTopologyChanged;
}
/// <summary>
/// Circuit-owned lifecycle seam exposed to the generic transport coordinator.
/// </summary>
public interface ICircuitTransportPort
{
    /// <summary>
    /// Exposes the transport to circuit code: local identity and session, terrain sequence numbers
    /// for all chunks and for one chunk, and frame and peer events. It also sends to a client or to
    /// the host, and copies each client's chunk scope.
    /// </summary>
    bool IsHosting { get; }

    bool IsClient { get; }

    bool IsClientCircuitAttached { get; }

    int LocalClientId { get; }

    int LastRoundTripMs { get; }

    string? SessionId { get; }

    long TerrainSequence { get; }

    long TerrainSequenceForChunk(ChunkKey key);

    event Action<int, ReceivedFrame>? FrameArrived;

    event Action<int>? PeerAttached;

    event Action<int, string>? PeerDetached;

    bool TrySendTo(int clientId, MessageType type, byte[] payload);

    bool TrySendHost(MessageType type, byte[] payload);

    bool TryCreateHostTicket(int clientId, out byte[] ticket);

    bool IsHostCircuitAttached(int clientId);

    /// <summary>
    /// The List overload returns an int and the HashSet overload returns nothing; both take the
    /// clientId whose scope is copied.
    /// </summary>
    int CopyClientChunkScope(int clientId, List<ChunkKey> target);

    void CopyClientChunkScope(int clientId, HashSet<ChunkKey> target);

    void CopyAttachedPeerIds(List<int> target);
}

/// <summary>
/// Values start at 1, so default(CircuitInteractionKind), which is 0, names no member and can be
/// told apart from a real kind.
/// </summary>
public enum CircuitInteractionKind : byte
{
    ButtonPress = 1,

    SwitchToggle = 2,

    Rotate = 3,

    FurnitureSwitch = 4
}

/// <summary>
/// Inherits TryBuildHostUseRequest, so every presentation port can also build block-use requests.
/// Pending presentations are resolved or rejected by a long requestId, and RejectPresentation's
/// value defaults to null, so a caller may omit it.
/// </summary>
public interface ICircuitPresentationPort : ICircuitInteractionHostPort
{
    bool HasPendingOperationAt(int x, int y, int z);

    void SetCircuitRequestSink(Func<CircuitInteractionRequestData, bool> sink);

    void ResolvePresentation(long requestId, int authoritativeCellValue);

    void RejectPresentation(long requestId, int? authoritativeCellValue = null);

    void ApplyAuthoritativeCell(int x, int y, int z, int mountingFace, int authoritativeCellValue);

    void DetachPresentation();
}

/// <summary>
/// The BlockUseRequestData this produces is the type that
/// ICircuitUseAuthorityPort.TryExecuteCircuitUse accepts, so building a request and executing it
/// are separate steps.
/// </summary>
public interface ICircuitInteractionHostPort
{
    bool TryBuildHostUseRequest(int clientId, in CircuitInteractionRequestData circuitRequest,
        out BlockUseRequestData useRequest, out string reason);
}
public interface ICircuitUseAuthorityPort
{
    bool TryExecuteCircuitUse(int clientId, in BlockUseRequestData request, out string reason);
}
/// <summary>
/// A client edit carries baseRevision and baseData alongside the new data, and GetClientRevision
/// reads such a revision per kind and cell. TryApplyEditableEdit takes the requesting clientId and
/// yields an EditableHostOutcome.
/// </summary>
public interface IEditableBlockPort
{
    void Pump();

    void SetRequestSink(IEditableRequestSink sink);

    event Action<EditableStateData>? HostStateChanged;

    int GetClientRevision(int kind, int x, int y, int z);

    bool SubmitClientEdit(int kind, int x, int y, int z, int contents, int baseRevision,
        byte[] baseData, byte[] data, out string reason);

    EditableStateApplyOutcome ApplyEditableState(EditableStateData state, out string reason);

    void DropReplicaContent(int kind, int x, int y, int z, string reason);

    void NotifyEditRejected(int kind, int x, int y, int z, string reason);

    bool TryApplyEditableEdit(int clientId, in EditableEditRequestData request,
        out EditableHostOutcome outcome, out string reason);

    bool TryCaptureEditableState(int x, int y, int z, int kind, out EditableStateData state, out string reason);

    /// <summary>
    /// Fills a caller-owned list of ids and returns an int; it takes an exceptClientId beside the
    /// cell and kind-free coordinates.
    /// </summary>
    int CollectEditableStateRecipients(int x, int y, int z, int exceptClientId, List<int> recipients);

    /// <summary>
    /// data is nullable here, unlike the byte arrays of SubmitClientEdit.
    /// </summary>
    bool TryApplyHostLocalEdit(int kind, int x, int y, int z, int cellValue, byte[]? data,
        out EditableStateData state, out string reason);

    string Describe();
}

public interface IEditableRequestSink
{
    bool TrySubmitBlockEdit(in EditableEditRequestData request, out string reason);
}

/// <summary>
/// None is 0, so an unset BlockUseTargetKind reads as None.
/// </summary>
public enum BlockUseTargetKind
{
    None = 0,

    Native = 1,

    Container = 2
}

/// <summary>
/// Pairs capture and restore of a PlayerInventorySnapshot and manages a container view opened from
/// ContainerStateData. It also executes uses and container edits for a clientId, and polls
/// container and furnace state.
/// </summary>
public interface IBlockUsePort
{
    void Pump();

    void SetRequestSink(IBlockUseRequestSink sink);

    bool TryCapturePlayerInventory(out PlayerInventorySnapshot snapshot, out string reason);

    bool IsContainerViewOpen { get; }

    bool TryCaptureOpenContainer(out int[] values, out int[] counts, out string reason);

    bool TryOpenContainerView(ContainerStateData state, out string reason);

    void ApplyContainerStateView(ContainerStateData state);

    void CloseContainerView(string reason);

    void RestorePlayerInventory(PlayerInventorySnapshot snapshot, string reason);

    bool TryExecuteUse(int clientId, in BlockUseRequestData request, out BlockUseHostOutcome outcome, out string reason);

    bool TryApplyContainerEdit(int clientId, in ContainerEditRequestData request,
        out ContainerEditOutcome outcome, out string reason);

    int PollContainerStates(IReadOnlyList<ContainerKey> keys, List<ContainerStateData> states);

    /// <summary>
    /// Takes a maxTargets limit alongside the caller-owned list it adds to.
    /// </summary>
    int AddNearbyFurnaceTargets(List<FurnacePollTarget> targets, int maxTargets);

    bool TryCaptureFurnaceState(ContainerKey key, out FurnaceStateData state, out string reason);

    bool ApplyFurnacePresentation(FurnaceStateData state, out bool litApplied, out bool progressApplied, out string reason);

    bool TryCaptureContainerState(ContainerKey key, out ContainerStateData state, out string reason);

    float LocalReach { get; }

    string Describe();
}

public interface IBlockUseRequestSink
{
    bool TrySubmitUse(in BlockUseRequestData request, out string reason);
}

/// <summary>
/// Same shape as IBurnAwayEffectPort: a host event carries the effect data, Present shows received
/// data and returns bool with a reason, and Pump and Describe complete the set.
/// </summary>
public interface ICampfireEffectPort
{
    bool IsClientReplica { get; }

    event Action<CampfireExtinguishData>? HostCampfireExtinguished;

    void Pump();

    bool Present(in CampfireExtinguishData data, out string reason);

    string Describe();
}

public interface IBurnAwayEffectPort
{
    bool IsClientReplica { get; }

    event Action<BurnAwayEffectData>? HostBurnAwayBatch;

    void Pump();

    bool Present(in BurnAwayEffectData effect, out BurnAwayPresentationResult result, out string reason);

    string Describe();
}

/// <summary>
/// The cells array comes with a separate droppedCells count.
/// </summary>
public interface IBurnAwayEffectSink
{
    void OnHostBurnAwayBatch(BurnAwayCellData[] cells, int droppedCells);
}

/// <summary>
/// Shares IsReplicaDesign and IsSynced with IClientFurnitureDesignGuard, so one class can implement
/// both, and adds TrySubmitDesignRequest.
/// </summary>
public interface IFurnitureDesignRequestSink
{
    bool TrySubmitDesignRequest(in FurnitureDesignRequestData request, out string reason);

    bool IsReplicaDesign(int designIndex);

    bool IsSynced { get; }
}

/// <summary>
/// Client-side guard that refuses local crafting of replica-origin designs.
/// </summary>
public interface IClientFurnitureDesignGuard
{
    bool IsReplicaDesign(int designIndex);

    bool IsSynced { get; }
}

/// <summary>
/// Takes the edited profile, its slot and whether the caller is the host.
/// </summary>
public interface IEditPlayerSkinSink
{
    bool TrySyncEditedSkin(PlayerProfileSnapshot profile, int slot, bool isHost, out string reason);
}

/// <summary>
/// Three events report host explosions, player damage and client requests. TryExecuteRequest takes
/// a clientId and returns the resulting position, and Present and PresentPlayerDamage show received
/// data.
/// </summary>
public interface IExplosionReplicaPort
{
    bool IsClientReplica { get; }

    event Action<ExplosionEventData>? HostExplosionExecuted;

    event Action<PlayerDamageData>? HostPlayerDamaged;

    event Action<ExplosionRequestData>? ClientRequestSubmitted;

    void Pump();

    bool TryExecuteRequest(int clientId, in ExplosionRequestData request, out global::Engine.Vector3 resultPosition,
        out string reason);

    bool TryConsumeRequestItem(in ExplosionRequestData request, out string reason);

    bool Present(in ExplosionEventData explosion, out string reason);

    bool PresentPlayerDamage(in PlayerDamageData damage, out string reason);

    string Describe();
}

/// <summary>
/// The three Note members return nothing; IsMultiplayerClient is the only value read.
/// </summary>
public interface IFurnitureEngineEvents
{
    bool IsMultiplayerClient { get; }

    void NoteClientSaveSuppressed(int designCount);

    void NoteMissingDesignCell(int designIndex);

    void NoteClientCraftBlocked();
}

/// <summary>
/// Downloaded worlds are keyed by a directory string. TryGetWorldSession yields a session id and a
/// long base sequence for it, and ForgetWorldSession takes the same string.
/// </summary>
public interface IDownloadedWorldPort
{
    bool TryCleanup(out string note);

    bool IsDownloadedWorld(string worldDirectory);

    bool TryGetWorldSession(string worldDirectory, out string sessionId, out long baseSequence);

    void ForgetWorldSession(string worldDirectory);
}

/// <summary>
/// Position capture is stamped with a serverTick: TryCaptureLocalPlayerPosition gives one snapshot,
/// while the two list captures fill caller-owned entry lists and return an int with a reason.
/// </summary>
public interface IAvatarTerrainLink
{
    bool TryGetHelloProfileClaim(out PlayerProfileSnapshot profile);

    bool IsNetworkAvatar(PlayerData playerData);

    bool TryGetAvatarCell(int clientId, out global::Engine.Vector3 position, out string reason);

    int CaptureLiveMapPlayers(List<LiveMapPlayer> target, out string reason);

    int GetTerrainInterestRadius(float visibility);

    void OnClientInterestRadiusReported(int clientId, int radius);

    bool TryCaptureLocalPlayerPosition(int serverTick, out PlayerPositionSnapshot snapshot, out string reason);

    int CaptureKnownRecordHashes(List<RecordHashRef> target);

    int CaptureLocalPlayerPositions(int serverTick, List<PlayerPositionEntry> target, out string reason);

    int CapturePlayerPositionBatch(int serverTick, List<PlayerPositionEntry> target, out string reason);

    /// <summary>
    /// Remote positions arrive keyed by PlayerKey with the snapshot passed by in, and
    /// ApplyAuthoritativeLocalImpulse takes the same key and snapshot type.
    /// </summary>
    void OnRemotePlayerPositionReceived(PlayerKey key, in PlayerPositionSnapshot snapshot);

    void NotePositionSkippedOwn(PlayerKey key);

    bool ApplyAuthoritativeLocalImpulse(PlayerKey key, in PlayerPositionSnapshot snapshot);

    bool PeerAnnouncedLocalSlots(int clientId);

    void UpdateRemotePlayerPresentations(float deltaTime);
}

/// <summary>
/// The link is bound through a method rather than a constructor, so a bridge can exist before its
/// link does.
/// </summary>
public interface IAvatarTerrainBridge
{
    void BindAvatarTerrainLink(IAvatarTerrainLink link);
}
