/*
 * Routes block use and container access in multiplayer between the game engine and a
 * request/response layer, in one of two roles picked from the terrain subsystem. As a client
 * replica, it hooks the local player's input. Interact clicks on interactive blocks, and uses of
 * certain held items, become requests sent to a sink instead of running locally. Container block
 * entities become frozen, unsaved replicas; host states are written into them and shown through
 * player-side panels. As host, it checks each request again and replays it on the requester's
 * avatar, applies container edits against a revision and a conservation plan, mirrors the
 * requester's inventory, and records container and furnace snapshots with revision numbers so
 * changes can be broadcast. Pump must run every frame: it finds the role, hooks or unhooks input,
 * and clears all cached state when the project or role changes.
 */
using Engine;
using GameEntitySystem;
using SuAPI;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Terrain;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LanriZo.Engine
{
    /// <summary>
    /// 容器与方块交互的引擎适配器，负责引擎类型、反射字段和引擎调用；
    /// 意图的发送与回应由业务状态机经端口驱动。
    /// </summary>
    public sealed class ContainerReplicaEngine : IBlockUsePort, IEntityUseInputSink
    {
        /// <summary>
        /// Compared against squared distances, so 1024 means a radius of 32 cells around an avatar
        /// cell; a furnace 20 cells away gives 400 ≤ 1024 and counts as near, while one 33 cells
        /// away gives 1089 and does not.
        /// </summary>
        private const float NearFurnaceDistanceSq = 1024f;
        /// <summary>
        /// Once the furnace snapshot map holds more than this many keys, TryCaptureFurnaceState
        /// clears both furnace maps at once instead of evicting single entries.
        /// </summary>
        private const int MaxTrackedFurnaceStates = 256;
        /// <summary>
        /// Per-key quiet window in milliseconds for LogProblem and LogThrottled; a second message
        /// under the same key within 5000 ms of the last one is dropped.
        /// </summary>
        private const int ProblemLogMs = 5000;

        // 容器种类编号（与协议 ContainerKinds 一致）：
        private const int KindNone = 0;
        /// <summary>
        /// These values are the Kind inside a ContainerKey; TemplateForKind picks the entity
        /// template from them, FindInventory the component type, and KindForContents maps cell
        /// contents onto them.
        /// </summary>
        private const int KindCraftingTable = 1;
        private const int KindChest = 2;
        private const int KindFurnace = 3;
        private const int KindDispenser = 4;

        /// <summary>
        /// On the client it finds the local player; on the host it resolves a clientId to that
        /// client's avatar and supplies avatar cells for the furnace scan.
        /// </summary>
        private readonly NetworkAvatarSpawner m_spawner;
        private readonly MultiplayerComponentExtensions m_components;
        /// <summary>
        /// Host-side distance check for uses and edits; it takes the reach the client reported, the
        /// creative flag and the measured distance.
        /// </summary>
        private readonly LanriZo.Net.InteractionReachGate m_reachGate;
        /// <summary>
        /// Reads and writes non-public engine fields by name, such as inventory slots, furnace heat
        /// and the matched crafting recipe.
        /// </summary>
        private readonly SuAPI.IModParentField m_parentField;
        private readonly IModParentMethod m_parentMethod;
        private readonly LanriZo.Modules.IModuleDiagnostics m_diagnostics;
        /// <summary>
        /// Source label passed with every diagnostics message; an empty or null ownerId becomes
        /// "block-use".
        /// </summary>
        private readonly string m_ownerId;

        /// <summary>
        /// Project seen by the last RefreshInputBinding; a different reference triggers
        /// ResetEngineState before it is replaced.
        /// </summary>
        private GameEntitySystem.Project m_project;
        /// <summary>
        /// True when the terrain subsystem reports a client replica. Host-only methods refuse to
        /// run while it is true, and client-only methods refuse to run while it is false.
        /// </summary>
        private bool m_clientReplica;
        /// <summary>
        /// Destination for client use requests; while it is null, TryAcceptInteract does not claim
        /// the input and the engine runs its own interaction.
        /// </summary>
        private LanriZo.Modules.IBlockUseRequestSink m_requestSink;
        /// <summary>
        /// The extended input component whose UseSink currently points at this engine or at the
        /// override; null when nothing is hooked.
        /// </summary>
        private SuComponentInputExtension m_useInput;
        /// <summary>
        /// When set, it is installed as UseSink in place of this engine, so the override gets the
        /// interact callbacks.
        /// </summary>
        private IEntityUseInputSink m_useInputOverride;
        /// <summary>
        /// Bound when a new input component is hooked. It lets TryAcceptInteract clear
        /// ComponentInput.m_playerInput.Interact after it claims a click, so the engine does not
        /// also run the interaction locally that frame.
        /// </summary>
        private SuAPI.ModFieldRef<Game.ComponentInput, Game.PlayerInput> m_inputRef;

        // 客户端打开的玩家侧面板（我们自己管的，关闭时必须把 ModalPanelWidget 复位）：
        private ContainerKey? m_viewKey;
        /// <summary>
        /// Compared by reference with the player GUI's ModalPanelWidget, so the code can tell
        /// whether the panel shown is still the one opened here.
        /// </summary>
        private Game.Widget m_viewWidget;
        /// <summary>
        /// Replica inventory behind the open panel; later host states are written into it, and
        /// TryCaptureOpenContainer reads from it.
        /// </summary>
        private Game.ComponentInventoryBase m_viewInventory;
        /// <summary>
        /// Kind of the open panel; ApplyContainerStateView also requires the incoming state's kind
        /// to equal it, not only the coordinates.
        /// </summary>
        private int m_viewKind;

        // SetSlotDirect 的反射缓存（按槽结构体类型缓存字段，不是按库存缓存）：
        private System.Reflection.FieldInfo m_slotValueField;
        private System.Reflection.FieldInfo m_slotCountField;

        /// <summary>
        /// Keeps the missing-input-controller warning to once per project or role; ResetEngineState
        /// clears it.
        /// </summary>
        private bool m_inputInjectionLogged;
        /// <summary>
        /// Earliest TickCount64 time for the next client replica sweep; 0 makes the next Pump sweep
        /// at once.
        /// </summary>
        private long m_nextReplicaSweepMs;

        /// <summary>
        /// This and the counters below only grow and are read only by Describe; ResetEngineState
        /// leaves them as they are.
        /// </summary>
        private long m_useIntents;
        private long m_useIntentSubmitted;
        private long m_useIntentFailures;
        private long m_useIntentIgnoredNotInteractive;
        private long m_useIntentIgnoredPresentation;
        private long m_handItemUseSent;
        private long m_inputInjectionMissing;
        private long m_hostUseAccepted;
        private long m_hostUseRejected;
        private long m_hostNativeInteractions;
        private long m_hostContainerOpens;
        private long m_hostBlockEntitiesCreated;
        private long m_hostEditsApplied;
        private long m_hostEditsRejected;
        private long m_hostCraftGridApplied;
        private long m_hostResultTaken;
        private long m_hostCraftPredictionMismatch;
        private long m_hostPlayerMirrorRemoved;
        private long m_hostPlayerMirrorAdded;
        private long m_hostPlayerMirrorLeftover;
        private long m_hostPlayerMirrorDiverged;
        private long m_hostPlayerMirrorSlotFailures;
        private long m_hostStatesPolled;
        private long m_hostStateBroadcasts;
        private long m_hostKindMismatches;
        private long m_hostFurnaceStateCaptures;
        private long m_hostFurnaceNearScanFailures;
        private long m_hostFurnaceTargetCapHits;
        private long m_clientFurnaceLitWrites;
        private long m_clientFurnaceProgressWrites;
        private long m_clientFurnaceComponentMissing;
        private long m_clientFurnaceApplyFailures;
        private long m_clientFurnaceFlamePresenterMissing;
        private long m_clientFurnaceFlameFailures;
        private long m_hostCreativeInventoryDetected;
        private long m_hostCreativeTransferAllowed;
        private long m_hostCreativePlayerMirrorSkipped;
        private long m_hostCreativeDataVariantAllowed;
        private long m_hostCreativeInventoryMoveAllowed;
        private long m_clientViewsOpened;
        private long m_clientViewsClosed;
        private long m_clientStatesApplied;
        private long m_clientStateApplyFailures;
        private long m_clientReplicaEntitiesCreated;
        private long m_clientReplicaKindReplaced;

        /// <summary>
        /// Last warning time per key, shared by LogProblem and LogThrottled, so one key throttles
        /// both kinds of message.
        /// </summary>
        private readonly Dictionary<string, long> m_lastProblemMs = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Host revision per container; CaptureState sets it to 1 on first sight and raises it by
        /// one per change it records.
        /// </summary>
        private readonly Dictionary<ContainerKey, int> m_hostRevisions = new Dictionary<ContainerKey, int>();
        /// <summary>
        /// Last recorded host snapshot per container, used to decide whether a new capture counts
        /// as changed.
        /// </summary>
        private readonly Dictionary<ContainerKey, ContainerStateData> m_hostLastStates = new Dictionary<ContainerKey, ContainerStateData>();
        /// <summary>
        /// Furnace revision per key, kept separately from container revisions so furnace changes do
        /// not raise the container revision.
        /// </summary>
        private readonly Dictionary<ContainerKey, int> m_hostFurnaceRevisions = new Dictionary<ContainerKey, int>();
        /// <summary>
        /// Last furnace state sent per key; AddNearbyFurnaceTargets also reads it to keep polling a
        /// furnace that has just cooled down.
        /// </summary>
        private readonly Dictionary<ContainerKey, FurnaceStateData> m_hostLastFurnaceStates = new Dictionary<ContainerKey, FurnaceStateData>();
        /// <summary>
        /// Client ids paired with avatar cells, refilled on each AddNearbyFurnaceTargets call and
        /// kept only as reusable storage.
        /// </summary>
        private readonly List<KeyValuePair<int, Vector3>> m_furnaceClients = new List<KeyValuePair<int, Vector3>>(8);
        /// <summary>
        /// Client entities already turned into replicas; PrepareReplicaEntity uses a failed Add as
        /// its run-once guard, and the sweep skips members.
        /// </summary>
        private readonly HashSet<GameEntitySystem.Entity> m_replicaEntities = new HashSet<GameEntitySystem.Entity>();
        /// <summary>
        /// Host entities created for containers that had no block entity; entries are added here
        /// and dropped on reset.
        /// </summary>
        private readonly HashSet<GameEntitySystem.Entity> m_hostCreatedEntities = new HashSet<GameEntitySystem.Entity>();
        /// <summary>
        /// The sweep copies project.Entities into this list first and loops over the copy, because
        /// PrepareReplicaEntity edits the project's entity table during the loop.
        /// </summary>
        private readonly List<GameEntitySystem.Entity> m_sweepScratch = new List<GameEntitySystem.Entity>(256);

        /// <summary>
        /// All dependencies except diagnostics are required and throw ArgumentNullException when
        /// null; with null diagnostics, logging does nothing.
        /// </summary>
        public ContainerReplicaEngine(NetworkAvatarSpawner spawner, SuAPI.IModParentField parentField,
            IModParentMethod parentMethod, LanriZo.Modules.IModuleDiagnostics diagnostics, string ownerId,
            LanriZo.Net.InteractionReachGate reachGate, MultiplayerComponentExtensions components)
        {
            m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
            m_components = components ?? throw new ArgumentNullException(nameof(components));
            m_reachGate = reachGate ?? throw new ArgumentNullException(nameof(reachGate));
            m_parentField = parentField ?? throw new ArgumentNullException(nameof(parentField));
            m_parentMethod = parentMethod ?? throw new ArgumentNullException(nameof(parentMethod));
            m_diagnostics = diagnostics;
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "block-use" : ownerId;
        }

        /// <summary>
        /// Reach of the local player as the engine reports it; the same value is sent with each
        /// request so the host can check distance against it.
        /// </summary>
        public float LocalReach => EngineReach.LocalReach();

        /// <summary>每帧手动推进。</summary>
        public void Pump()
        {
            // 先推本地输入绑定；客户端再懒扫描副本实体（周期 2s）。
            var project = Game.GameManager.Project;
            // Runs before the sweep so that m_project and m_clientReplica match the current
            // project when the sweep decides whether to run.
            RefreshInputBinding(project);
            // Only the client role creates replicas; on the host, container block entities stay
            // live and saved.
            if (project != null && m_clientReplica)
                SweepClientReplicaEntities(project);
        }

        /// <summary>
        /// The order matters. A project swap resets state while m_project still names the old
        /// project, so CloseContainerView can reach the old GUI. A null project unhooks input. The
        /// role comes from the terrain subsystem, and a role flip also resets state.
        /// </summary>
        internal void RefreshInputBinding(GameEntitySystem.Project project)
        {
            // Reference comparison: reloading the same Project object does not reset, but any new
            // instance, including null, does.
            if (!ReferenceEquals(project, m_project))
            {
                ResetEngineState("project-change");
                m_project = project;
            }

            if (project == null)
            {
                DetachUseInput();
                return;
            }

            // A terrain subsystem that is not SuSubsystemTerrain, or no terrain at all, yields
            // clientReplica false, so the engine acts as host.
            var terrain = project.FindSubsystem<Game.SubsystemTerrain>(false) as SuSubsystemTerrain;
            var clientReplica = terrain?.ClientReplica == true;
            if (clientReplica != m_clientReplica)
            {
                // Revisions, replica sets and the open panel only make sense in one role, so a
                // role flip clears them before the new role is stored.
                ResetEngineState("role-change");
                m_clientReplica = clientReplica;
            }

            // Hooking happens each frame on the client so that a respawned or replaced input
            // component is picked up; the host never keeps a hook.
            if (clientReplica)
                UpdateUseInput(project);
            else
                DetachUseInput();
        }

        /// <summary>
        /// May be set or replaced at any time; it is read each time a click is handled.
        /// </summary>
        public void SetRequestSink(IBlockUseRequestSink sink) { m_requestSink = sink; }
        /// <summary>
        /// Applied at the next UpdateUseInput, which writes it into UseSink each frame in place of
        /// this engine.
        /// </summary>
        public void SetUseInputSinkOverride(IEntityUseInputSink sink) { m_useInputOverride = sink; }

        /// <summary>
        /// Builds one diagnostic line from all counters, grouped as intents, host results and
        /// client results; the values count from construction, not from the last reset.
        /// </summary>
        public string Describe() => "blockUse(intents=" + m_useIntents + " submitted=" + m_useIntentSubmitted
            + " failed=" + m_useIntentFailures + " ignoredNotInteractive=" + m_useIntentIgnoredNotInteractive
            + " ignoredPresentation=" + m_useIntentIgnoredPresentation + " inputMissing=" + m_inputInjectionMissing
            + " · host accepted=" + m_hostUseAccepted + " rejected=" + m_hostUseRejected + " native=" + m_hostNativeInteractions
            + " containerOpens=" + m_hostContainerOpens + " entitiesCreated=" + m_hostBlockEntitiesCreated
            + " edits=" + m_hostEditsApplied + "/" + m_hostEditsRejected + " craftGrid=" + m_hostCraftGridApplied
            + " resultTaken=" + m_hostResultTaken + " predMismatch=" + m_hostCraftPredictionMismatch
            + " playerMirror=" + m_hostPlayerMirrorRemoved + "/" + m_hostPlayerMirrorAdded
            + " mirrorLeftover=" + m_hostPlayerMirrorLeftover + " mirrorDiverged=" + m_hostPlayerMirrorDiverged
            + " mirrorFail=" + m_hostPlayerMirrorSlotFailures + " kindMismatch=" + m_hostKindMismatches
            + " creativeInventoryDetected=" + m_hostCreativeInventoryDetected
            + " creativeTransferAllowed=" + m_hostCreativeTransferAllowed
            + " creativeMirrorSkipped=" + m_hostCreativePlayerMirrorSkipped
            + " creativeDataVariantAllowed=" + m_hostCreativeDataVariantAllowed
            + " creativeInventoryMoveAllowed=" + m_hostCreativeInventoryMoveAllowed
            + " polled=" + m_hostStatesPolled + " broadcast=" + m_hostStateBroadcasts
            + " furnaceCaptured=" + m_hostFurnaceStateCaptures + " furnaceScanFailed=" + m_hostFurnaceNearScanFailures
            + " furnaceTargetCap=" + m_hostFurnaceTargetCapHits
            + " · client views=" + m_clientViewsOpened + "/" + m_clientViewsClosed + " statesApplied=" + m_clientStatesApplied
            + " applyFailed=" + m_clientStateApplyFailures + " replicas=" + m_clientReplicaEntitiesCreated
            + " kindReplaced=" + m_clientReplicaKindReplaced
            + " furnaceLitWrites=" + m_clientFurnaceLitWrites + " furnaceProgressWrites=" + m_clientFurnaceProgressWrites
            + " furnaceComponentMissing=" + m_clientFurnaceComponentMissing
            + " furnaceApplyFailed=" + m_clientFurnaceApplyFailures
            + " furnaceFlamePresenterMissing=" + m_clientFurnaceFlamePresenterMissing
            + " furnaceFlameFailed=" + m_clientFurnaceFlameFailures + ")";

        /// <summary>
        /// Attaches UseSink to the local player's extended input component, or unhooks it when
        /// there is no local player or the component is not the extended type.
        /// </summary>
        private void UpdateUseInput(GameEntitySystem.Project project)
        {
            if (!m_spawner.TryGetLocalPlayer(project, out var player, out _))
            {
                DetachUseInput();
                return;
            }

            var input = player?.ComponentPlayer?.Entity?.FindComponent<Game.ComponentInput>();
            // TryGetInput succeeds only for the multiplayer-extended input type; a plain
            // ComponentInput cannot carry a UseSink.
            if (m_components.TryGetInput(input, out var castInput))
            {
                // A new input instance (for example after respawn) first clears the old one's
                // sink, then binds the field reference that later clears Interact.
                if (!ReferenceEquals(castInput, m_useInput))
                {
                    DetachUseInput();
                    m_useInput = castInput;
                    m_inputRef = m_parentField.BindFieldRef<Game.ComponentInput, Game.PlayerInput>("m_playerInput");
                }
                // Set every frame, not only on rebind, so a sink or override set later still
                // reaches the component.
                castInput.UseSink = m_useInputOverride ?? this;
            }
            else
            {
                // Logs only once, and only when an input component exists but is not the extended
                // type, so a frame without a player stays silent.
                if (input != null && !m_inputInjectionLogged)
                {
                    m_inputInjectionLogged = true;
                    m_inputInjectionMissing++;
                    LogProblem("use-input-injection", "客户端无法取得 ComponentInput 的联机附加 controller（当前："
                        + input.GetType().Name + "）→ 无法在本地交互之前拦截（请检查原类型替换/附加注册状态）");
                }
                DetachUseInput();
            }
        }

        /// <summary>
        /// 兜底：客户端世界里可能有本地的容器方块实体（工作台 / 箱子 / 熔炉 / 分配器）。
        /// 周期扫一遍，把尚未标记的一次性摘成副本（与打开容器时的副本同一套做法）。
        /// </summary>
        private void SweepClientReplicaEntities(GameEntitySystem.Project project)
        {
            // Throttles the sweep to once every 2000 ms of TickCount64; frames in between return
            // at once.
            long now = Environment.TickCount64;
            if (now < m_nextReplicaSweepMs)
                return;
            m_nextReplicaSweepMs = now + 2000;
            m_sweepScratch.Clear();
            foreach (var entity in project.Entities)
                m_sweepScratch.Add(entity);
            int demoted = 0;
            for (int i = 0; i < m_sweepScratch.Count; i++)
            {
                var entity = m_sweepScratch[i];
                // Only block entities carrying one of the four container components qualify; other
                // block entities are left to run locally.
                if (entity == null || entity.FindComponent<Game.ComponentBlockEntity>() == null)
                    continue;
                if (entity.FindComponent<Game.ComponentCraftingTable>() == null
                    && entity.FindComponent<Game.ComponentChest>() == null
                    && entity.FindComponent<Game.ComponentFurnace>() == null
                    && entity.FindComponent<Game.ComponentDispenser>() == null)
                    continue;
                // Entities already prepared, whether by this sweep or when a panel opened, are
                // skipped, so the demoted count covers new ones only.
                if (m_replicaEntities.Contains(entity))
                    continue;
                // PrepareReplicaEntity also adds the entity to m_replicaEntities, so the next
                // sweep skips it.
                PrepareReplicaEntity(entity);
                demoted++;
            }
            if (demoted > 0)
                Log("客户端把 " + demoted + " 个方块实体库存标记为副本（摘掉 IUpdateable + 不写存档）；累计 " + m_replicaEntities.Count);
        }

        /// <summary>
        /// Clears the hook without taking over someone else's: UseSink is reset only if it still
        /// points at this engine or the current override.
        /// </summary>
        private void DetachUseInput()
        {
            if (m_useInput == null)
                return;
            var sink = m_useInputOverride ?? this;
            if (ReferenceEquals(m_useInput.UseSink, sink))
                m_useInput.UseSink = null;
            m_useInput = null;
        }

        // ------------ 交互意图（IEntityUseInputSink） ------------

        bool IEntityUseInputSink.TryAcceptInteract(Game.ComponentInput input, Game.ComponentPlayer player)
        {
            // Returning true tells the input that this call claimed the interact click and the
            // engine must not run it; false lets the engine run its native interaction. Only the
            // client role with a project and a sink claims anything.
            if (!m_clientReplica || input == null || player == null || m_project == null)
                return false;
            var sink = m_requestSink;
            if (sink == null)
                return false;

            // 只处理进程内「本地玩家」：
            if (m_spawner == null || !m_spawner.TryGetLocalPlayer(m_project, out var localPlayer, out _)
                || !ReferenceEquals(localPlayer?.ComponentPlayer, player))
                return false;
            // Without a miner or a pending Interact ray there is nothing to route, so the engine
            // keeps the input.
            var miner = player.ComponentMiner;
            if (miner == null || input.PlayerInput.Interact == null)
                return false;

            // 手持这几种物品时，交互直接作为手持物使用上交主机。
            int heldContents = Game.Terrain.ExtractContents(miner.ActiveBlockValue);
            // For these three held contents values the click goes to the host as a hand item use
            // with no raycast; the input is claimed even if sending fails, so nothing runs
            // locally.
            if (heldContents == 158 || heldContents == 178 || heldContents == 160)
            {
                m_useIntents++;
                if (TryMirrorHandItemUse(input, input.PlayerInput.Interact.Value, heldContents, miner))
                    m_handItemUseSent++;
                return true;
            }

            // Same ray the engine would use for its local interaction, so the hit cell and face
            // match what the player aimed at.
            var ray = input.PlayerInput.Interact.Value;
            Game.TerrainRaycastResult? hit;
            try
            {
                // Raycasts for the Interaction mode with the miner's own settings; an exception
                // here falls back to the engine's native handling that frame.
                hit = miner.Raycast<Game.TerrainRaycastResult>(ray, Game.RaycastMode.Interaction,
                    true, true, true);
            }
            catch (Exception ex)
            {
                m_useIntentFailures++;
                LogProblem("use-raycast", "客户端交互射线查询失败（" + ex.GetType().Name + " " + ex.Message + "）→ 本帧按原生行为处理（只记录一次/5s）");
                return false;                 // 本地照常执行原生行为
            }
            // A miss is left to the engine, for example for interactions with no target block.
            if (hit == null)
                return false;

            m_useIntents++;
            // Contents come from the hit cell's value, and the request carries them so the host
            // can reject the use if the block changed meanwhile.
            var contents = Game.Terrain.ExtractContents(hit.Value.Value);
            var subsystemTerrain = m_project.FindSubsystem<Game.SubsystemTerrain>(false);
            // Unknown contents or no terrain leave the engine to handle the click, since it is not
            // clear whether the block would interact.
            if (subsystemTerrain?.Terrain == null || contents < 0 || contents >= Game.BlocksManager.Blocks.Length)
                return false;                 // cell 状态不可判定 → 本地照常执行

            // 非交互方块不发（本地引擎本来也不会执行它）：
            var block = Game.BlocksManager.Blocks[contents];
            bool interactive = false;
            // An exception from IsInteractive is treated as not interactive, which hands the click
            // back to the engine.
            try { interactive = block != null && block.IsInteractive(subsystemTerrain, hit.Value.Value); }
            catch (Exception) { interactive = false; }
            if (!interactive)
            {
                m_useIntentIgnoredNotInteractive++;
                return false;
            }
            // These contents stay fully local: the click is not sent and the engine runs its own
            // interaction.
            if (IsPresentationOnlyInteractive(contents))
            {
                m_useIntentIgnoredPresentation++;
                return false;
            }

            // Held contents are read again here because the earlier hand item check only covered
            // three fixed values; any item whose behavior overrides OnUse also takes the hand item
            // route.
            var heldContentsForDispatch = Game.Terrain.ExtractContents(miner.ActiveBlockValue);
            // A held item with its own OnUse wins over the targeted block, so the host replays
            // miner.Use rather than the block's OnInteract.
            if (ActiveItemHasOnUse(subsystemTerrain, heldContentsForDispatch))
            {
                m_useIntents++;
                if (TryMirrorHandItemUse(input, input.PlayerInput.Interact.Value, heldContentsForDispatch, miner))
                    m_handItemUseSent++;
                return true;
            }

            // 按下方向定对齐（门 / 按钮等行为需要点中面）：
            var cellFace = hit.Value.CellFace;
            var direction = input.PlayerInput.Interact.Value.Direction;
            // A near-zero direction (length squared below 1e-6) is replaced by +Z, so the host
            // always receives a usable vector.
            if (direction.LengthSquared() < 1e-6f)
                direction = new Vector3(0f, 0f, 1f);

            // Builds an Interact request for the hit cell and face with the expected contents, ray
            // origin and direction, and the local reach marked as present.
            var request = new BlockUseRequestData(0,
                cellFace.X, cellFace.Y, cellFace.Z, cellFace.Face,
                contents, (int)LanriZo.Protocol.BlockUseAction.Interact,
                input.PlayerInput.Interact.Value.Position.X, input.PlayerInput.Interact.Value.Position.Y,
                input.PlayerInput.Interact.Value.Position.Z,
                direction.X, direction.Y, direction.Z,
                true, EngineReach.LocalReach());

            bool submitted;
            string submitReason;
            try
            {
                // A throwing sink counts as a failed submit with reason "submit-exception-<type>",
                // so the rest of this method still runs.
                submitted = sink.TrySubmitUse(request, out submitReason);
            }
            catch (Exception ex)
            {
                submitted = false;
                submitReason = "submit-exception-" + ex.GetType().Name;
            }

            // 已声明拥有本次输入 → 引擎本帧别再本地执行交互：
            if (m_inputRef != null)
            {
                try
                {
                    // Interact is cleared whether or not the submit worked; once claimed, a click
                    // never runs locally, and a failed submit simply has no effect.
                    m_inputRef.Invoke(input).Interact = null;
                }
                catch (Exception ex)
                {
                    LogProblem("use-input-clear", "清空 Interact 输入失败（" + ex.GetType().Name + " " + ex.Message + "）→ 引擎可能仍执行一次本地交互（明确记录）");
                }
            }

            // Success and failure are counted apart; a failure is logged per reason key, so
            // different reasons are not throttled together.
            if (submitted)
            {
                m_useIntentSubmitted++;
            }
            else
            {
                m_useIntentFailures++;
                LogProblem("use-intent:" + submitReason, "客户端方块使用意图没有发出去（" + submitReason + "）→ 本次点击无效果（不本地执行交互），累计失败 " + m_useIntentFailures);
            }
            // Reached after any submit attempt: the input is claimed whatever the sink's result.
            return true;                      // 引擎不再本地交互（已声明拥有本次输入）
        }

        /// <summary>
        /// Sends a HandItemUse request whose cell fields are all zero; the host reads only the ray,
        /// which must start within 2 units of the avatar's body.
        /// </summary>
        private bool TryMirrorHandItemUse(Game.ComponentInput input, Ray3 ray, int heldContents, Game.ComponentMiner miner)
        {
            var direction = ray.Direction;
            // Same +Z fallback as the interact path, so a degenerate ray still carries a
            // direction.
            if (direction.LengthSquared() < 1e-6f)
                direction = new Vector3(0f, 0f, 1f);
            var request = new BlockUseRequestData(0, 0, 0, 0, 0, heldContents, (int)LanriZo.Protocol.BlockUseAction.HandItemUse,
                ray.Position.X, ray.Position.Y, ray.Position.Z, direction.X, direction.Y, direction.Z,
                true, EngineReach.LocalReach());
            bool submitted = false;
            string reason = "request-sink-missing";
            try
            {
                // A missing sink leaves submitted false with reason "request-sink-missing", which
                // is logged below.
                if (m_requestSink != null)
                    submitted = m_requestSink.TrySubmitUse(request, out reason);
            }
            catch (Exception ex)
            {
                submitted = false;
                reason = "submit-exception-" + ex.GetType().Name;
            }

            try
            {
                // Edits the PlayerInput read from the component and writes it back through
                // ModifyParentField, clearing both Interact and Hit so neither a local use nor a
                // local hit runs this frame.
                var payload = input.PlayerInput;
                payload.Interact = null;
                payload.Hit = null;
                Game.Program.ModManager?.ModParentField?.ModifyParentField(input, "m_playerInput", payload, typeof(Game.ComponentInput));
            }
            catch (Exception ex)
            {
                LogProblem("hand-use-input-clear", "清空 Interact/Hit 输入失败（" + ex.GetType().Name + " " + ex.Message + "）→ 引擎可能仍执行一次本地攻击（明确记录）");
            }

            // The arm animation is played locally only after a successful submit, since the host
            // does the real use.
            if (submitted && miner != null)
            {
                try { miner.Poke(false); }
                catch (Exception ex) { LogProblem("hand-use-poke", "手持物镜像后补播抬手动画失败（" + ex.GetType().Name + " " + ex.Message + "）→ 动作已上交主机，只少一次手臂动画"); }
            }
            if (!submitted)
                LogProblem("hand-use-submit", "手持物使用请求发送失败：" + reason + " → 本次点击无效果（明确失败，不本地装鞍/攻击）");
            return submitted;
        }

        /// <summary>
        /// Per-contents answer of ActiveItemHasOnUse, both true and false, kept until
        /// ResetEngineState.
        /// </summary>
        private readonly Dictionary<int, bool> m_onUseByContents = new Dictionary<int, bool>();

        /// <summary>
        /// An item counts as having OnUse when one of its block behaviors has a public
        /// parameterless instance OnUse declared below SubsystemBlockBehavior, found by reflection.
        /// Contents 0 or out of range return false without caching, and the answer for any other
        /// contents is cached, including false when the behaviors subsystem is missing.
        /// </summary>
        private bool ActiveItemHasOnUse(Game.SubsystemTerrain terrain, int contents)
        {
            if (contents <= 0 || contents >= Game.BlocksManager.Blocks.Length)
                return false;
            if (m_onUseByContents.TryGetValue(contents, out bool cached))
                return cached;
            bool hasOnUse = false;
            var behaviors = terrain?.Project?.FindSubsystem<Game.SubsystemBlockBehaviors>(false);
            if (behaviors != null)
            {
                foreach (var behavior in behaviors.GetBlockBehaviors(contents))
                {
                    // Type.EmptyTypes restricts the lookup to the parameterless overload;
                    // overloads that take arguments are not considered.
                    var method = behavior.GetType().GetMethod("OnUse", System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null);
                    // A method declared on SubsystemBlockBehavior is the base version, so only an
                    // override counts as real OnUse handling.
                    if (method != null && method.DeclaringType != typeof(Game.SubsystemBlockBehavior))
                    {
                        hasOnUse = true;
                        break;
                    }
                }
            }
            m_onUseByContents[contents] = hasOnUse;
            return hasOnUse;
        }

        /// <summary>
        /// Interactive contents that are kept local: TryAcceptInteract counts them as
        /// presentation-only and returns false, so the engine handles them.
        /// </summary>
        private static bool IsPresentationOnlyInteractive(int contents)
            => contents == 97
            || contents == 98
            || contents == 210
            || contents == 211
            || contents == 209;

        // ------------ 玩家侧目标面板：捕获 / 校验 / 回滚 ------------

        /// <summary>编辑前捕获本机玩家背包（回滚时原样写回——本地预测按键产生的镜像变化撤掉）。</summary>
        public bool TryCapturePlayerInventory(out LanriZo.Modules.PlayerInventorySnapshot snapshot, out string reason)
        {
            // Copies every slot of the local player's inventory, so the caller can write it back
            // later through RestorePlayerInventory.
            snapshot = null;
            reason = null;
            if (m_project == null)
            {
                reason = "没有加载中的 Project";
                return false;
            }
            if (!m_spawner.TryGetLocalPlayer(m_project, out var player, out reason))
                return false;
            var inventory = player?.ComponentPlayer?.ComponentMiner?.Inventory;
            if (inventory == null)
            {
                reason = "本机玩家没有可用背包（ComponentMiner.Inventory 为空）";
                return false;
            }
            int count = inventory.SlotsCount;
            // Slot counts outside 1 to 4096 are refused before any arrays are allocated; the same
            // bound is used by every slot-copy helper here.
            if (count <= 0 || count > 4096)
            {
                reason = "背包槽位数非法：" + count;
                return false;
            }
            var values = new int[count];
            var counts = new int[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = inventory.GetSlotValue(i);
                counts[i] = inventory.GetSlotCount(i);
            }
            snapshot = new LanriZo.Modules.PlayerInventorySnapshot(values, counts);
            return true;
        }

        /// <summary>我们打开的容器面板是否仍显示在本机玩家的 GUI 上（副本库存仍在 Project 中）。</summary>
        public bool IsContainerViewOpen
        {
            get
            {
                // The panel counts as open only while the widget, the replica inventory and the
                // project are all present.
                if (m_viewWidget == null || m_viewInventory == null || m_project == null)
                    return false;
                // The replica inventory must still be part of the project; once it has been
                // removed, the panel is treated as closed even if it is still shown.
                if (!m_viewInventory.IsAddedToProject)
                    return false;
                if (!m_spawner.TryGetLocalPlayer(m_project, out var player, out _))
                    return false;
                var gui = player?.ComponentPlayer?.ComponentGui;
                // The GUI may have moved to another panel, whether the player's own or one from
                // elsewhere, so reference equality is what proves it is ours.
                return gui != null && ReferenceEquals(gui.ModalPanelWidget, m_viewWidget);
            }
        }

        /// <summary>
        /// 当前打开面板里容器副本的<b>逐槽读数</b>（编辑提交时的 base / desired —
        /// 业务状态机自己持有这些权威量）。
        /// </summary>
        public bool TryCaptureOpenContainer(out int[] values, out int[] counts, out string reason)
        {
            values = null;
            counts = null;
            reason = null;
            // Reads the replica inventory behind the open panel, slot by slot; it works only on
            // the client and only while a panel opened here still has an inventory in the project.
            if (!m_clientReplica)
            {
                reason = "not-client-replica";
                return false;
            }
            if (m_viewKey == null || m_viewInventory == null || !m_viewInventory.IsAddedToProject)
            {
                reason = "没有打开中的容器副本";
                return false;
            }
            // Same 1 to 4096 bound as the other capture helpers; a replica outside it gives no
            // arrays.
            if (m_viewInventory.SlotsCount <= 0 || m_viewInventory.SlotsCount > 4096)
            {
                reason = "副本库存槽位数非法：" + m_viewInventory.SlotsCount;
                return false;
            }
            values = new int[m_viewInventory.SlotsCount];
            counts = new int[m_viewInventory.SlotsCount];
            for (int i = 0; i < m_viewInventory.SlotsCount; i++)
            {
                values[i] = m_viewInventory.GetSlotValue(i);
                counts[i] = m_viewInventory.GetSlotCount(i);
            }
            return true;
        }

        /// <summary>
        /// 把主机派发的权威容器状态落成客户端副本并打开对应的<b>玩家侧</b>面板
        /// （CraftingTableWidget / ChestWidget / FurnaceWidget / DispenserWidget）。
        /// 新面板直接替换 ModalPanelWidget。
        /// </summary>
        public bool TryOpenContainerView(ContainerStateData state, out string reason)
        {
            // Order of steps: check role, state and player; make sure a replica entity of the
            // right kind exists; build the matching widget; write the host state into the replica;
            // then show it. Failure at any step leaves the current panel untouched.
            reason = null;
            if (!m_clientReplica)
            { reason = "not-client-replica"; return false; }
            if (state == null || !state.Key.IsValid)
            { reason = "容器状态为空 / 种类非法"; return false; }
            if (m_project == null)
            { reason = "没有加载中的 Project"; return false; }
            if (!m_spawner.TryGetLocalPlayer(m_project, out var playerData, out reason))
                return false;
            var playerObject = playerData?.ComponentPlayer;
            var playerInventory = playerObject?.ComponentMiner?.Inventory;
            var gui = playerObject?.ComponentGui;
            if (playerInventory == null || gui == null)
            { reason = "本机玩家没有背包 / GUI（还不能打开容器面板）"; return false; }

            // May create, reuse or replace the replica entity at the key's coordinates; the caller
            // does not have to clean it up when a later step fails.
            if (!TryEnsureReplicaInventory(state.Key, out var inventory, out reason))
                return false;

            Game.Widget widget;
            // Each kind must be backed by its exact component type; a mismatch reports the real
            // type instead of building a panel on the wrong inventory.
            switch (state.ContainerKind)
            {
                case KindCraftingTable:
                    if (!(inventory is Game.ComponentCraftingTable crafting))
                    { reason = "副本实体不是 ComponentCraftingTable（实际 " + inventory.GetType().Name + "）"; return false; }
                    widget = new Game.CraftingTableWidget(playerInventory, crafting);
                    break;
                case KindChest:
                    if (!(inventory is Game.ComponentChest chest))
                    { reason = "副本实体不是 ComponentChest（实际 " + inventory.GetType().Name + "）"; return false; }
                    widget = new Game.ChestWidget(playerInventory, chest);
                    break;
                case KindFurnace:
                    if (!(inventory is Game.ComponentFurnace furnace))
                    { reason = "副本实体不是 ComponentFurnace（实际 " + inventory.GetType().Name + "）"; return false; }
                    widget = new Game.FurnaceWidget(playerInventory, furnace);
                    break;
                case KindDispenser:
                    if (!(inventory is Game.ComponentDispenser dispenser))
                    { reason = "副本实体不是 ComponentDispenser（实际 " + inventory.GetType().Name + "）"; return false; }
                    widget = new Game.DispenserWidget(playerInventory, dispenser);
                    break;
                default:
                    reason = "容器种类非法：" + state.ContainerKind;
                    return false;
            }

            // The state is written before the panel is assigned, so the player never sees an empty
            // or stale replica.
            if (!ApplyStateToInventory(inventory, state, out reason))
                return false;

            // Replaces whatever modal panel was showing; the view fields below record it so Close
            // only resets this one.
            gui.ModalPanelWidget = widget;
            m_viewKey = state.Key;
            m_viewWidget = widget;
            m_viewInventory = inventory;
            m_viewKind = state.ContainerKind;
            m_clientViewsOpened++;
            Log("客户端打开容器面板 " + state.Describe() + "（" + ContainerKinds.Name(state.ContainerKind) + "）· 内容来自主机权威库存");
            return true;
        }


        /// <summary>
        /// 应用后续权威状态（主机编辑广播 / 周期轮询）到当前打开的副本。
        /// 只比种类 + 坐标。
        /// </summary>
        public void ApplyContainerStateView(ContainerStateData state)
        {
            // Counts as a failure, but does not throw, when no panel is open or the state is null.
            if (state == null || m_viewInventory == null)
            { m_clientStateApplyFailures++; return; }
            // Both coordinates and kind must match, because the same cell can hold a different
            // container kind on host and client.
            if (m_viewKey == null || !m_viewKey.Value.Equals(state.Key) || state.ContainerKind != m_viewKind)
            {
                m_clientStateApplyFailures++;
                LogProblem("state-view-key", "ContainerState 与当前面板种类/坐标不符（"
                    + state.Describe() + "）→ 不应用");
                return;
            }
            // Each failure reason gets its own throttle key, so distinct slot problems are logged
            // apart.
            if (!ApplyStateToInventory(m_viewInventory, state, out var reason))
            {
                m_clientStateApplyFailures++;
                LogProblem("state-apply:" + reason, "应用容器权威状态失败（" + reason + "）→ " + state.Describe());
                return;
            }
            m_clientStatesApplied++;
        }

        /// <summary>
        /// 关闭当前由我们打开的容器面板。
        /// 只在面板确实是我们打开的那个时才复位 ModalPanelWidget（不误关玩家自己的面板）。
        /// </summary>
        public void CloseContainerView(string reason)
        {
            // ModalPanelWidget is reset only if it still holds the widget opened here; a panel the
            // player opened since then is left alone.
            if (m_viewWidget != null && m_project != null
                && m_spawner.TryGetLocalPlayer(m_project, out var playerData, out _))
            {
                var gui = playerData?.ComponentPlayer?.ComponentGui;
                if (gui != null && ReferenceEquals(gui.ModalPanelWidget, m_viewWidget))
                {
                    gui.ModalPanelWidget = null;
                    m_clientViewsClosed++;
                }
            }
            // View fields are cleared in every case, even when the GUI could not be reached, so
            // later state updates are ignored.
            m_viewKey = null;
            m_viewWidget = null;
            m_viewInventory = null;
            m_viewKind = 0;
        }

        /// <summary>
        /// 把主机的熔炉状态写进客户端：方块 cell（点燃 / 熄灭的内容）、副本熔炉组件的
        /// 热度 / 进度 / 剩余燃烧时间，以及世界里的火焰表现。
        /// </summary>
        public bool ApplyFurnacePresentation(FurnaceStateData state, out bool litApplied, out bool progressApplied, out string reason)
        {
            // Three independent steps: rewrite the furnace cell to the lit or unlit contents,
            // write heat, progress and fire time into the replica component, and drive the flame
            // presenter. The result is true if the cell or the component step worked; the
            // presenter only logs.
            litApplied = false;
            progressApplied = false;
            reason = null;
            if (state == null)
            { reason = "state-null"; return false; }
            if (!m_clientReplica)
            {
                m_clientFurnaceApplyFailures++;
                reason = "not-client";
                return false;
            }
            if (m_project == null)
            {
                m_clientFurnaceApplyFailures++;
                reason = "no-project";
                return false;
            }
            // Role, project and terrain are required for every step; each missing one counts as a
            // full apply failure.
            var terrain = m_project.FindSubsystem<Game.SubsystemTerrain>(false);
            if (terrain?.Terrain == null)
            {
                m_clientFurnaceApplyFailures++;
                reason = "no-terrain";
                return false;
            }

            string litAppliedReason = null;
            // The cell write is tried even when the replica component is missing, so the lit look
            // shows before any panel opens.
            litApplied = TryApplyFurnaceLitCell(terrain, state, out litAppliedReason);
            if (litApplied)
                m_clientFurnaceLitWrites++;

            string componentReason = null;
            // Missing replicas are logged at info level rather than as problems, since the
            // component normally appears only once a panel opens.
            progressApplied = TryApplyFurnaceComponent(state, out componentReason);
            if (progressApplied)
                m_clientFurnaceProgressWrites++;
            else if (componentReason == "no-replica-entity" || componentReason == "not-a-furnace-replica")
            {
                m_clientFurnaceComponentMissing++;
                LogThrottled("furnace-component-missing:" + state.Key.Describe(),
                    "客户端还没有熔炉副本组件 @" + state.Key.Describe() + "（"
                    + componentReason + "）→ 热量/进度暂存到面板打开时重放；"
                    + "燃烧外观照常落地（" + state.Describe() + "）");
            }

            // 火焰：交给地形桥上的熔炉表现层（只影响表现）。
            var presenter = (terrain as SuSubsystemTerrain)?.Bridge?.FurnacePresenter;
            if (presenter == null)
            {
                m_clientFurnaceFlamePresenterMissing++;
                LogProblem("furnace-flame-presenter:" + state.Key.Describe(),
                    "客户端没有挂接熔炉火焰表现层（TerrainBridge.FurnacePresenter == null）@"
                    + state.Key.Describe() + " → 面板状态照常应用，但世界里不会有火焰"
                    + "（累计 " + m_clientFurnaceFlamePresenterMissing + " 次）");
            }
            else
            {
                if (!presenter.Present(state, out var flameReason))
                {
                    m_clientFurnaceFlameFailures++;
                    LogProblem("furnace-flame-present:" + state.Key.Describe(),
                        "熔炉火焰表现应用失败（" + flameReason + "）→ " + state.Describe()
                        + "（累计 " + m_clientFurnaceFlameFailures + " 次）");
                }
            }

            // The reason names each failed step. Example: lit failed with "cell-invalid" and the
            // component worked gives "lit:cell-invalid"; both failed gives "lit:...;
            // component:...".
            if (!litApplied || !progressApplied)
                reason = (litApplied ? string.Empty : "lit:" + (litAppliedReason ?? "failed"))
                    + (!litApplied && !progressApplied ? "; " : string.Empty)
                    + (progressApplied ? string.Empty : "component:" + (componentReason ?? "failed"));
            // A full apply failure is counted only when both the cell and the component steps
            // failed.
            if (!litApplied && !progressApplied)
                m_clientFurnaceApplyFailures++;
            return litApplied || progressApplied;
        }

        /// <summary>熔炉 cell 与主机内容 / 数据不一致时经地形桥写入（只写熔炉方块）。</summary>
        private bool TryApplyFurnaceLitCell(Game.SubsystemTerrain terrain, FurnaceStateData state, out string reason)
        {
            reason = null;
            // Only a valid cell in a chunk whose content stage counts as valid is written;
            // otherwise the cell keeps its current value.
            if (!terrain.Terrain.IsCellValid(state.X, state.Y, state.Z))
            { reason = "cell-invalid"; return false; }
            var chunk = terrain.Terrain.GetChunkAtCell(state.X, state.Z);
            if (chunk == null || !LanriZo.Terrain.ChunkContentStages.IsContentValid((int)chunk.State))
            { reason = "chunk-not-loaded"; return false; }
            int cellValue = terrain.Terrain.GetCellValue(state.X, state.Y, state.Z);
            // Already matching contents and data return true without a write, so repeated states
            // do not cause redundant terrain edits.
            if (Game.Terrain.ExtractContents(cellValue) == state.Contents && Game.Terrain.ExtractData(cellValue) == state.Data)
                return true;
            // Only a cell that still holds furnace contents is rewritten; a block that changed
            // locally is not overwritten by furnace state.
            if (KindForContents(Game.Terrain.ExtractContents(cellValue)) != KindFurnace)
            { reason = "block-changed: contents=" + Game.Terrain.ExtractContents(cellValue); return false; }
            var bridge = (terrain as SuSubsystemTerrain)?.Bridge;
            if (bridge == null)
            { reason = "no-terrain-bridge"; return false; }
            // Chunk key and local cell coordinates come from an arithmetic shift and a mask.
            // Example: x = -1 gives chunk -1 (-1 >> 4) and local x 15 (-1 & 15); x = 35 gives
            // chunk 2 and local x 3.
            var chunkKey = new LanriZo.Terrain.ChunkKey(state.X >> 4, state.Z >> 4);
            bridge.ApplyCells(chunkKey, new[]
            {
                new LanriZo.Terrain.CellEdit(state.X & 15, state.Y, state.Z & 15, state.Contents, state.Data)
            });
            return true;
        }

        /// <summary>把热度 / 进度 / 剩余燃烧时间写进客户端副本熔炉组件。</summary>
        private bool TryApplyFurnaceComponent(FurnaceStateData state, out string reason)
        {
            reason = null;
            // Looks up the block entity at the state's coordinates; a missing entity or one
            // without a furnace component reports a reason that ApplyFurnacePresentation logs as
            // "component missing".
            var blockEntity = m_project.FindSubsystem<Game.SubsystemBlockEntities>(false)?.GetBlockEntity(state.X, state.Y, state.Z);
            if (blockEntity?.Entity == null)
            { reason = "no-replica-entity"; return false; }
            var furnace = blockEntity.Entity.FindComponent<Game.ComponentFurnace>();
            if (furnace == null)
            { reason = "not-a-furnace-replica"; return false; }
            // Makes the entity a replica first, so its update loop is suspended and the written
            // values are not changed locally after the write.
            PrepareReplicaEntity(blockEntity.Entity);
            try
            {
                // All three fields are written through the parent-field helper; an exception while
                // writing them returns false with the exception text.
                m_parentField.ModifyParentField(furnace, "m_heatLevel", state.HeatLevel, typeof(Game.ComponentFurnace));
                m_parentField.ModifyParentField(furnace, "m_smeltingProgress", state.SmeltingProgress, typeof(Game.ComponentFurnace));
                m_parentField.ModifyParentField(furnace, "m_fireTimeRemaining", state.FireTimeRemaining, typeof(Game.ComponentFurnace));
                return true;
            }
            catch (Exception ex)
            {
                reason = "field-write-failed: " + ex.GetType().Name + " " + ex.Message;
                return false;
            }
        }

        /// <summary>本地预测失败 / 过期后，把玩家侧镜像背包恢复为编辑前快照。</summary>
        public void RestorePlayerInventory(LanriZo.Modules.PlayerInventorySnapshot snapshot, string reason)
        {
            // Writes the snapshot back into the local player's inventory, touching only slots that
            // differ; a null snapshot or project does nothing.
            if (snapshot == null || m_project == null)
                return;
            if (!m_spawner.TryGetLocalPlayer(m_project, out var player, out var lookupReason))
            {
                LogProblem("restore-player-lookup", "回滚玩家背包时找不到本机玩家（" + lookupReason + "）→ 背包保持当前显示（明确记录）");
                return;
            }
            var inventory = player?.ComponentPlayer?.ComponentMiner?.Inventory;
            if (inventory == null)
                return;

            // Restores at most as many slots as both the inventory and both snapshot arrays hold.
            // Example: a 40-slot inventory with 36-entry arrays restores slots 0 to 35.
            int count = Math.Min(inventory.SlotsCount, Math.Min(snapshot.Values.Length, snapshot.Counts.Length));
            int restored = 0;
            for (int i = 0; i < count; i++)
            {
                // Slots that already match are skipped, so the restored count shows only real
                // changes.
                if (inventory.GetSlotValue(i) == snapshot.Values[i] && inventory.GetSlotCount(i) == snapshot.Counts[i])
                    continue;
                // Goes through the engine's Remove/Add path, so capacity limits apply and a
                // refused slot is simply not counted.
                if (SetInventorySlot(inventory, i, snapshot.Values[i], snapshot.Counts[i]))
                    restored++;
            }
            if (restored > 0)
                Log("容器编辑回滚：玩家背包恢复 " + restored + " 槽（" + reason + "；随既有 PlayerInventory 同步上报主机）");
        }

        // ------------ 主机 replay 玩家申请的 Use ------------

        /// <summary>
        /// 主机在申请者角色上执行一次 Use：手持物使用走 miner.Use；容器方块回应权威
        /// 库存（没有方块实体时按种类补建）；其余可交互方块跑原生 OnInteract 链。
        /// 坐标 / 区块 / 距离 / 方块内容不符的请求拒绝。
        /// </summary>
        public bool TryExecuteUse(int clientId, in BlockUseRequestData request,
            out LanriZo.Modules.BlockUseHostOutcome outcome, out string reason)
        {
            outcome = null;
            reason = null;
            // Host-only: a client replica rejects right away without counting a rejection.
            if (m_clientReplica)
            { reason = "not-host"; return false; }
            if (m_project == null)
            { reason = "没有加载中的 Project"; return false; }
            // The requester must have a spawned avatar with a body; its position is the reference
            // for every distance check below.
            if (!m_spawner.TryGet(clientId, out var playerData) || playerData?.ComponentPlayer?.ComponentBody == null)
            {
                reason = "clientId=" + clientId + " 没有联机角色（未加入 / 已离开）";
                m_hostUseRejected++;
                return false;
            }
            var player = playerData.ComponentPlayer;
            var miner = player.ComponentMiner;
            if (miner == null)
            {
                reason = "clientId=" + clientId + " 的角色没有 ComponentMiner";
                m_hostUseRejected++;
                return false;
            }
            var terrain = m_project.FindSubsystem<Game.SubsystemTerrain>(false);
            if (terrain?.Terrain == null)
            {
                reason = "主机地形子系统不可用";
                m_hostUseRejected++;
                return false;
            }

            // Hand item uses skip all cell checks: the ray origin must be within 2 units of the
            // body, and miner.Use on the host does the action.
            if (request.Action == (int)LanriZo.Protocol.BlockUseAction.HandItemUse)
            {
                var start = new Vector3(request.RayX, request.RayY, request.RayZ);
                var direction = new Vector3(request.DirectionX, request.DirectionY, request.DirectionZ);
                if (direction.LengthSquared() < 1e-6f)
                {
                    reason = "hand-use-direction-zero";
                    m_hostUseRejected++;
                    return false;
                }
                // Example: a body at (10, 64, 10) and a ray starting at (10, 65.7, 10) are 1.7
                // apart and accepted; 2.5 apart would be rejected.
                if (Vector3.Distance(start, player.ComponentBody.Position) > 2f)
                {
                    reason = "hand-use-ray-origin-too-far";
                    m_hostUseRejected++;
                    return false;
                }
                bool used;
                // The direction is normalized on the host, so a client-sent vector of any non-zero
                // length works.
                try { used = miner.Use(new Ray3(start, Vector3.Normalize(direction))); }
                catch (Exception ex)
                {
                    reason = "hand-use-exception-" + ex.GetType().Name + " " + ex.Message;
                    m_hostUseRejected++;
                    LogProblem("hand-use-exception", "主机执行手持物使用异常：" + reason);
                    return false;
                }
                // Use returning false counts as a rejection, since nothing happened on the host.
                if (!used)
                {
                    reason = "hand-use-not-handled";
                    m_hostUseRejected++;
                    return false;
                }
                m_hostUseAccepted++;
                m_hostNativeInteractions++;
                outcome = LanriZo.Modules.BlockUseHostOutcome.Native;
                return true;
            }

            // The order is bounds, chunk loaded, reach, contents equal to the request, then
            // interactive; each failure counts one rejection and returns a reason.
            int x = request.X, y = request.Y, z = request.Z;
            if (!terrain.Terrain.IsCellValid(x, y, z))
            { reason = "坐标越界"; m_hostUseRejected++; return false; }
            if (terrain.Terrain.GetChunkAtCell(x, z) == null)
            { reason = "目标区块未加载"; m_hostUseRejected++; return false; }

            // Distance is measured from the body to the cell's center, so the same cell gives the
            // same distance from any face.
            var center = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
            float distance = MathUtils.Sqrt(Vector3.DistanceSquared(player.ComponentBody.Position, center));
            // The reach gate decides with the client's reported reach, creative mode and the
            // measured distance; its reason is passed through unchanged.
            if (!m_reachGate.TryCheckDistance(request.HasReach, request.Reach,
                    EngineReach.IsCreative(m_project), distance, out var reachReason))
            {
                reason = reachReason;
                m_hostUseRejected++;
                return false;
            }

            int cellValue = terrain.Terrain.GetCellValue(x, y, z);
            var contents = Game.Terrain.ExtractContents(cellValue);
            // The contents sent with the request must equal the host cell now, so a block changed
            // after the click is not used.
            if (contents != request.Contents)
            {
                reason = "方块已变化（请求 contents=" + request.Contents + "，主机=" + contents + "）";
                m_hostUseRejected++;
                return false;
            }
            if (contents <= 0 || contents >= Game.BlocksManager.Blocks.Length)
            { reason = "contents=" + contents + " 不是有效方块"; m_hostUseRejected++; return false; }
            var block = Game.BlocksManager.Blocks[contents];
            if (block == null || !block.IsInteractive(terrain, cellValue))
            { reason = "contents=" + contents + " 不是可交互方块"; m_hostUseRejected++; return false; }

            // Containers answer with inventory state instead of running OnInteract; any other
            // interactive block takes the native path below.
            int kind = KindForContents(contents);
            if (kind == KindDispenser)
            {
                var info = m_project.FindSubsystem<Game.SubsystemGameInfo>(false);
                // Dispensers are refused in Adventure mode; a missing game info subsystem does not
                // block them.
                if (info != null && info.WorldSettings.GameMode == Game.GameMode.Adventure)
                {
                    reason = "分配器在冒险模式下不可打开（引擎 SubsystemDispenserBlockBehavior 同口径）";
                    m_hostUseRejected++;
                    return false;
                }
            }

            if (kind != KindNone)
            {
                // 容器类 Use：主机确保库存存在（没有方块实体时按种类补建），回应当前权威库存。
                if (!TryGetOrCreateHostInventory(x, y, z, kind, out var inventory, out reason))
                { m_hostUseRejected++; return false; }
                var key = new ContainerKey(x, y, z, kind);
                // Capturing with advance on records any change since the last snapshot, so the
                // state sent to the opener carries the current revision.
                var containerState = CaptureState(key, inventory, true, out _);
                m_hostUseAccepted++;
                m_hostContainerOpens++;
                outcome = new LanriZo.Modules.BlockUseHostOutcome(
                    LanriZo.Modules.BlockUseTargetKind.Container, kind, containerState);
                return true;
            }

            // 非容器方块：在真实角色 ComponentMiner 上跑原生 OnInteract 链（门 / 按钮等
            // 保留完整引擎语义），第一个处理了交互的行为即生效。
            var behaviors = m_project.FindSubsystem<Game.SubsystemBlockBehaviors>(false);
            // Native interaction needs the behaviors subsystem to list the behaviors for these
            // contents.
            if (behaviors == null)
            { reason = "主机没有 SubsystemBlockBehaviors"; m_hostUseRejected++; return false; }
            // The rebuilt raycast uses the client's ray and face with the host's cell value, so
            // behaviors see the host's block state.
            var raycast = BuildRaycastResult(in request, cellValue, x, y, z, center);
            bool handled = false;
            var blockBehaviors = behaviors.GetBlockBehaviors(contents);
            // Behaviors are tried in list order; the first that returns true ends the loop, and
            // the others do not run.
            for (int i = 0; i < blockBehaviors.Length; i++)
            {
                bool interacted;
                try
                {
                    // An exception from any behavior rejects the whole use, and the log key names
                    // the behavior type so different behaviors are throttled apart.
                    interacted = blockBehaviors[i].OnInteract(raycast, miner);
                }
                catch (Exception ex)
                {
                    reason = "方块行为抛异常：" + blockBehaviors[i].GetType().Name + " " + ex.GetType().Name + " " + ex.Message;
                    m_hostUseRejected++;
                    LogProblem("native-exception:" + blockBehaviors[i].GetType().Name, reason);
                    return false;
                }
                if (interacted)
                {
                    handled = true;
                    break;
                }
            }
            if (!handled)
            {
                reason = "没有方块行为处理该交互（contents=" + contents + "）";
                m_hostUseRejected++;
                return false;
            }
            // The arm animation on the host avatar is a side effect; failing to play it does not
            // undo the interaction.
            try { miner.Poke(false); }
            catch (Exception ex)
            {
                LogProblem("native-poke", "主机交互后补播抬手动画失败（" + ex.GetType().Name + " " + ex.Message + "）→ 交互本身已生效，只少一次手臂动画");
            }
            m_hostUseAccepted++;
            m_hostNativeInteractions++;
            outcome = LanriZo.Modules.BlockUseHostOutcome.Native;
            return true;
        }

        /// <summary>
        /// Builds the raycast result that OnInteract expects from the request. The direction falls
        /// back first to the ray start to cell center, then to +Z, and is normalized at the end;
        /// Distance is kept at least 0.001.
        /// </summary>
        private static Game.TerrainRaycastResult BuildRaycastResult(in BlockUseRequestData request,
            int cellValue, int x, int y, int z, Vector3 center)
        {
            var rayStart = new Vector3(request.RayX, request.RayY, request.RayZ);
            var direction = new Vector3(request.DirectionX, request.DirectionY, request.DirectionZ);
            // A ray starting exactly at the cell center makes the fallback a zero vector too, so
            // the second check is still needed.
            if (direction.LengthSquared() < 1e-6f)
                direction = Vector3.Normalize(center - rayStart);
            if (direction.LengthSquared() < 1e-6f)
                direction = new Vector3(0f, 0f, 1f);
            direction = Vector3.Normalize(direction);
            // Example: a ray start 3 units from the center gives Distance 3; a start at the center
            // gives 0.001 instead of 0.
            float distance = Vector3.Distance(rayStart, center);
            return new Game.TerrainRaycastResult
            {
                Ray = new Ray3(rayStart, direction),
                Value = cellValue,
                CellFace = new Game.CellFace(x, y, z, request.Face),
                CollisionBoxIndex = 0,
                Distance = MathUtils.Max(distance, 0.001f),
            };
        }

        /// <summary>
        /// 主机落地客户端的容器编辑：校验请求者、base revision / 槽位、配方与物品守恒后
        /// 写入容器，再镜像玩家背包；写入失败时回滚容器。
        /// </summary>
        public bool TryApplyContainerEdit(int clientId, in ContainerEditRequestData request,
            out LanriZo.Modules.ContainerEditOutcome outcome, out string reason)
        {
            outcome = null;
            reason = null;
            if (m_clientReplica)
            { reason = "not-host: 客户端副本不能落地容器编辑"; return false; }
            if (m_project == null)
            { reason = "no-project: 没有加载中的 Project"; return false; }

            // 请求者 / 距离 / 目标方块：
            if (!TryGetHostUseTarget(clientId, request.X, request.Y, request.Z, request.ContainerKind,
                    request.HasReach, request.Reach, out var player, out var playerInventory, out reason))
            { m_hostEditsRejected++; return false; }
            // A creative requester is recognized by the inventory type; the items it offers are
            // copied now so the policy can check that inserted values come from there.
            var creativePlayerInventory = playerInventory as Game.ComponentCreativeInventory;
            var requester = creativePlayerInventory == null
                ? LanriZo.Modules.ContainerEditRequester.Survival
                : new LanriZo.Modules.ContainerEditRequester(true,
                    CaptureCreativeOfferedValues(creativePlayerInventory),
                    request.PlayerBaseValues, request.PlayerBaseCounts);
            if (requester.CreativeInventory)
            {
                m_hostCreativeInventoryDetected++;
                LogThrottled("creative-inventory:" + clientId,
                    "clientId=" + clientId + " 的容器编辑请求者使用创造仓库（"
                    + "ComponentCreativeInventory）→ 本次编辑跳过\"容器增加 ⇒ 玩家背包减少\"的物品守恒"
                    + "（创造仓库 GetSlotCount 恒定 9999、RemoveSlotItems 不扣减可复制物品，玩家侧快照本来就不反映进出）；"
                    + "改按创造模式规则校验：物品值必须由创造仓库提供或来自容器原有存货、槽容量/堆叠、base/revision、"
                    + "打开者、距离、方块未变。累计检测 "
                    + m_hostCreativeInventoryDetected + " 次 / 已允许 "
                    + m_hostCreativeTransferAllowed + " 次");
            }
            // Container edits never create the entity; a container that has not been opened, or
            // was dug out, is rejected as missing.
            if (!TryGetHostInventory(request.Key, out var inventory, out var inventoryReason))
            {
                reason = "container-missing: " + inventoryReason;
                m_hostEditsRejected++;
                return false;
            }

            // 当前容器权威状态与版本：
            var current = CaptureState(request.Key, inventory, false, out _);
            // The base revision must equal the current host revision. Example: the client edited
            // against rev 4 while a host broadcast moved it to 5, so the edit is rejected and the
            // client must roll back.
            if (request.BaseRevision != current.Revision)
            {
                reason = "stale-base: 请求 base rev=" + request.BaseRevision + "，主机 rev=" + current.Revision
                    + "（客户端 base 过期，需要回滚后按权威状态重试）";
                m_hostEditsRejected++;
                return false;
            }
            // Equal revisions are not enough: the slot values and counts of the base must also
            // match the host now.
            if (!current.SameValues(request.BaseValues, request.BaseCounts))
            {
                reason = "base-mismatch: base 槽位与主机权威值不一致（" + current.Describe() + "）";
                m_hostEditsRejected++;
                return false;
            }
            // Desired arrays must have exactly the inventory's slot count, since every later loop
            // indexes them by slot.
            if (request.DesiredValues.Length != inventory.SlotsCount
                || request.DesiredCounts.Length != inventory.SlotsCount)
            {
                reason = "desired-shape: desired 槽位数与库存不一致（"
                    + request.DesiredValues.Length + "/" + inventory.SlotsCount + "）";
                m_hostEditsRejected++;
                return false;
            }

            // 合成产物槽：取走规则只从主机当前匹配的配方读（不猜配方）。
            Game.ComponentCraftingTable crafting = null;
            // -1 means no result or remains slot; only crafting tables fill them, and the loops
            // below skip nothing when they stay -1.
            int craftResultSlot = -1;
            int craftRemainsSlot = -1;
            LanriZo.Modules.CraftingRecipeRules? craftingRules = null;
            if (request.ContainerKind == KindCraftingTable)
            {
                crafting = inventory as Game.ComponentCraftingTable;
                if (crafting == null)
                {
                    reason = "layout-invalid: 主机坐标 " + request.Key.Describe() + " 的容器不是 ComponentCraftingTable（实际 " + inventory.GetType().Name + "）";
                    m_hostEditsRejected++;
                    return false;
                }
                // Result and remains slot indices come from the live crafting table and are then
                // checked against the policy's layout in TryReadCraftingRules.
                craftResultSlot = crafting.ResultSlotIndex;
                craftRemainsSlot = crafting.RemainsSlotIndex;
                // Null rules mean the policy cannot allow taking the product; a non-empty result
                // slot is only warned about here.
                craftingRules = TryReadCraftingRules(crafting, craftResultSlot, craftRemainsSlot);
                if (craftingRules == null && current.Counts[craftResultSlot] > 0)
                    // 结果槽非空但读不到匹配配方 → 后续守恒校验会拒绝任何取产物的请求。
                    LogProblem("craft-rules-missing:" + request.Key.Describe(),
                        "主机工作台 " + request.Key.Describe() + " 的权威产物槽 "
                        + current.Counts[craftResultSlot] + "x" + current.Values[craftResultSlot]
                        + " 非空，但读不到匹配配方（m_matchedRecipe / m_matchedIngredients）→ "
                        + "本次只接受不取产物的编辑（取产物会因不守恒被明确拒绝）");
            }

            // 槽内容 / 容量合法性（非结果槽）：
            if (!ValidateDesiredSlots(inventory, request.DesiredValues, request.DesiredCounts,
                    craftResultSlot, craftRemainsSlot, out var contentReason))
            {
                reason = contentReason;
                m_hostEditsRejected++;
                return false;
            }

            // 读玩家当前背包：守恒校验需要容器 / 玩家双方的当前真值。
            if (!TryCaptureHostPlayerInventory(playerInventory, out var playerAtCheck, out var playerCountsAtCheck, out var playerReason))
            {
                reason = "player-inventory: clientId=" + clientId + " 的背包读不出来（" + playerReason + "）→ 不能原子校验/落地玩家侧变化";
                m_hostEditsRejected++;
                return false;
            }

            // 守恒校验与计划（结果数量 + 玩家背包目标）由业务状态机给出：
            if (!LanriZo.Modules.ContainerEditPolicy.TryBuildPlan(
                    inventory.SlotsCount,
                    current.Values, current.Counts,
                    request.DesiredValues, request.DesiredCounts,
                    craftResultSlot, craftRemainsSlot,
                    craftingRules,
                    request.PlayerBaseValues, request.PlayerBaseCounts,
                    request.PlayerDesiredValues, request.PlayerDesiredCounts,
                    LanriZo.Net.PlayerInventoryMath.SyncSlotsFor(playerInventory.SlotsCount),
                    requester,
                    out var plan, out reason))
            {
                m_hostEditsRejected++;
                return false;
            }
            // Stays 0 unless the plan takes crafting output; it feeds counters, the outcome and
            // the log.
            int resultTaken = 0;

            // ---------- 校验全部通过，落地（失败回滚所需的快照已在校验前捕获）----------

            // 合成产物取走（引擎调用；放在其余槽位之前完成）：
            if (plan.ResultTakeCount > 0)
            {
                try
                {
                    // Taking the product goes through the engine, so it may consume ingredients
                    // and recompute the grid before the desired slots are written.
                    resultTaken = crafting.RemoveSlotItems(craftResultSlot, plan.ResultTakeCount);
                }
                catch (Exception ex)
                {
                    // Every failure after the engine has changed something restores the pre-check
                    // snapshot `current`, so the container ends as it was.
                    RestoreCraftingSnapshot(crafting, current);
                    reason = "craft-take-failed: 主机 RemoveSlotItems 抛异常：" + ex.GetType().Name + " " + ex.Message;
                    m_hostEditsRejected++;
                    return false;
                }
                // A partial take is a failure too, because the plan's conservation assumed the
                // full amount. Example: a plan of 4 that removes 2 is rolled back and rejected.
                if (resultTaken != plan.ResultTakeCount)
                {
                    RestoreCraftingSnapshot(crafting, current);
                    reason = "craft-take-mismatch: 主机只移除了 " + resultTaken + " 个合成产物（请求 "
                             + plan.ResultTakeCount + " 个，产物值 " + plan.ResultValue + "）";
                    m_hostEditsRejected++;
                    return false;
                }
                // 取走后引擎已重算，校验重算后的网格与 desired（不一致 → 拒绝 + 回滚）：
                if (!TryCaptureSlots(inventory, out var afterValues, out var afterCounts))
                {
                    RestoreCraftingSnapshot(crafting, current);
                    reason = "craft-grid-mismatch: 取产物后读不到主机容器槽位（" + request.Key.Describe() + "）";
                    m_hostEditsRejected++;
                    return false;
                }
                // The grid after the take is checked again. Creative requesters are checked only
                // for the grid shape; others are checked for full conservation against the
                // player's base and desired inventory.
                bool gridOk;
                string replayReason;
                if (plan.CreativeInventory)
                    gridOk = LanriZo.Modules.ContainerEditPolicy.TryCheckCreativeTakeGrid(
                        afterValues, afterCounts, request.DesiredValues, request.DesiredCounts,
                        craftResultSlot, out replayReason);
                else
                    gridOk = LanriZo.Modules.ContainerEditPolicy.TryCheckConservation(
                        afterValues, afterCounts, request.DesiredValues, request.DesiredCounts,
                        craftResultSlot, request.PlayerBaseValues, request.PlayerBaseCounts,
                        request.PlayerDesiredValues, request.PlayerDesiredCounts,
                        plan.ResultValue, resultTaken, false, out replayReason);
                if (!gridOk)
                {
                    RestoreCraftingSnapshot(crafting, current);
                    reason = "craft-grid-mismatch: 主机 replay 取产物后的容器与客户端 desired 不一致 @"
                             + request.Key.Describe() + "（" + replayReason + "）";
                    m_hostEditsRejected++;
                    return false;
                }
            }
            // Grid change counts only for crafting tables; chests, furnaces and dispensers never
            // count it.
            bool gridChanged = crafting != null && plan.GridChanged;

            // 逐槽写入 desired（结果槽由 RemoveSlotItems / 重算决定）：
            for (int index = 0; index < inventory.SlotsCount; index++)
            {
                // The result slot is left to the engine's recompute below and is never written
                // from the request.
                if (index == craftResultSlot)
                    continue;
                // Slots already at the desired value and count are skipped, so only real
                // differences are written.
                if (request.DesiredValues[index] == inventory.GetSlotValue(index)
                    && request.DesiredCounts[index] == inventory.GetSlotCount(index))
                    continue;
                // Crafting slots are written directly so each write does not trigger a recompute;
                // other containers go through the engine's Remove/Add path with capacity checks.
                bool slotOk = crafting != null
                    ? SetSlotDirect(crafting, index, request.DesiredValues[index], request.DesiredCounts[index])
                    : SetInventorySlot(inventory, index, request.DesiredValues[index], request.DesiredCounts[index]);
                // One failing slot restores the whole container from `current`, so a half-written
                // edit never stays.
                if (!slotOk)
                {
                    if (crafting != null)
                        RestoreCraftingSnapshot(crafting, current);
                    else
                        RestoreContainerSnapshot(inventory, current);
                    reason = "slot-capacity: 槽 " + index + " 无法写入（value=" + request.DesiredValues[index]
                             + " count=" + request.DesiredCounts[index] + "）";
                    m_hostEditsRejected++;
                    return false;
                }
            }
            if (crafting != null)
            {
                // 直接写槽不会触发重算 → 手动重算合成结果。
                try { m_parentMethod.InvokeParentMethod(crafting, "UpdateCraftingResult"); }
                catch (Exception ex)
                {
                    RestoreCraftingSnapshot(crafting, current);
                    reason = "craft-recompute: 重算合成结果失败：" + ex.GetType().Name + " " + ex.Message;
                    m_hostEditsRejected++;
                    return false;
                }
            }

            // 客户端预测的合成产物 vs 主机重算结果：预测不一致只影响客户端表演 → 记录差异、以主机为准。
            bool craftPredictionMismatch = false;
            // The host's recomputed product is final; a different client prediction is counted and
            // logged, but it does not reject the edit.
            if (crafting != null)
            {
                int hostResultValue = crafting.GetSlotValue(craftResultSlot);
                int hostResultCount = crafting.GetSlotCount(craftResultSlot);
                craftPredictionMismatch = hostResultValue != request.DesiredValues[craftResultSlot]
                                          || hostResultCount != request.DesiredCounts[craftResultSlot];
                if (craftPredictionMismatch)
                {
                    m_hostCraftPredictionMismatch++;
                    LogProblem("craft-predict:" + request.Key.Describe(),
                        "客户端预测的合成产物与主机重算不一致 @" + request.Key.Describe()
                        + "（客户端 " + request.DesiredValues[craftResultSlot] + "x"
                        + request.DesiredCounts[craftResultSlot] + "，主机 " + hostResultValue + "x"
                        + hostResultCount + "）→ 以主机为准并下发权威状态");
                }
            }

            // ---------- 玩家背包镜像 ----------
            // 镜像失败不回滚容器编辑；背包由客户端权威上报对账。
            var playerCounts = playerCountsAtCheck;
            // Mirror counters stay 0 for creative requesters, whose inventory reports fixed counts
            // and is not mirrored.
            int playerRemoved = 0, playerAdded = 0, mirrorLeftover = 0;
            if (requester.CreativeInventory)
            {
                // 创造仓库的 GetSlotCount 恒定 9999 / RemoveSlotItems 不扣减 → 不镜像。
                m_hostCreativePlayerMirrorSkipped++;
            }
            else
            {
                // The player mirror runs after the container is fully written; its failures do not
                // undo the container edit, and the client's own report fixes the inventory later.
                ApplyPlayerMirror(playerInventory, plan, clientId, playerAtCheck, playerCounts,
                    request.PlayerBaseValues, request.PlayerBaseCounts,
                    out playerRemoved, out playerAdded, out mirrorLeftover);
            }

            bool stateChanged;
            // Captured with advance on, so a real change raises the revision and the returned
            // state carries the number to broadcast.
            var stateAfter = CaptureState(request.Key, inventory, true, out stateChanged);
            m_hostEditsApplied++;
            if (gridChanged)
                m_hostCraftGridApplied++;
            if (resultTaken > 0)
                m_hostResultTaken += resultTaken;
            if (plan.CreativeInventory)
            {
                m_hostCreativeTransferAllowed++;
                m_hostCreativeDataVariantAllowed += plan.CreativeDataVariantAllowed;
                m_hostCreativeInventoryMoveAllowed += plan.CreativeInventoryMoveAllowed;
                if (plan.CreativeDataVariantAllowed > 0 || plan.CreativeInventoryMoveAllowed > 0)
                    LogThrottled("creative-variant:" + clientId,
                        "creative-data-variant-allowed: 创造模式放行 clientId=" + clientId + " @" + request.Key.Describe()
                        + "：data 变体 " + plan.CreativeDataVariantAllowed + " 件（contents 由创造仓库提供：地图 / 告示牌 / 家具设计等）"
                        + "+ 请求者背包已有物品移动 " + plan.CreativeInventoryMoveAllowed
                        + " 件（累计 dataVariant=" + m_hostCreativeDataVariantAllowed
                        + " inventoryMove=" + m_hostCreativeInventoryMoveAllowed + "）");
            }
            // The outcome gathers the new state, crafting results, mirror counts and the plan's
            // split, move, take-and-place and creative flags for the caller.
            outcome = new LanriZo.Modules.ContainerEditOutcome(
                stateAfter, gridChanged, resultTaken, plan.ResultValue, craftPredictionMismatch,
                playerRemoved, playerAdded, mirrorLeftover,
                plan.SplitApplied, plan.MoveApplied, plan.TakeAndPlaceApplied,
                plan.CreativeInventory, plan.CreativeDataVariantAllowed, plan.CreativeInventoryMoveAllowed);
            Log("主机落地 clientId=" + clientId + " 的容器编辑 " + request.Describe() + " → " + stateAfter.Describe()
                + " · " + outcome.Describe()
                + (plan.CreativeInventory ? " · creativeTransferAllowed=" + m_hostCreativeTransferAllowed
                   + "（创造模式：跳过物品守恒；物品值已按创造仓库可提供 / 容器原有存货校验）" : string.Empty));
            return true;
        }

        /// <summary>
        /// Common requester and target checks for edits: avatar and inventory exist, the cell is in
        /// bounds and loaded, the distance passes the reach gate, and the cell still holds the
        /// requested kind.
        /// </summary>
        private bool TryGetHostUseTarget(int clientId, int x, int y, int z, int kind, bool hasReach, float reach,
            out Game.ComponentPlayer player, out Game.IInventory playerInventory, out string reason)
        {
            player = null;
            playerInventory = null;
            reason = null;
            if (!m_spawner.TryGet(clientId, out var playerData) || playerData?.ComponentPlayer?.ComponentBody == null)
            { reason = "requester-missing: clientId=" + clientId + " 没有联机角色（未加入 / 已离开）"; return false; }
            player = playerData.ComponentPlayer;
            playerInventory = player.ComponentMiner?.Inventory;
            if (playerInventory == null)
            { reason = "requester-inventory: clientId=" + clientId + " 的角色没有 ComponentMiner.Inventory"; return false; }
            var terrain = m_project.FindSubsystem<Game.SubsystemTerrain>(false);
            if (terrain?.Terrain == null)
            { reason = "no-terrain: 主机地形子系统不可用"; return false; }
            if (!terrain.Terrain.IsCellValid(x, y, z))
            { reason = "block-changed: 坐标越界 " + x + "," + y + "," + z; return false; }
            if (terrain.Terrain.GetChunkAtCell(x, z) == null)
            { reason = "block-changed: 目标区块未加载 " + x + "," + y + "," + z; return false; }

            var center = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
            float distance = MathUtils.Sqrt(Vector3.DistanceSquared(player.ComponentBody.Position, center));
            // The reach gate's reason is passed straight out as the rejection reason.
            if (!m_reachGate.TryCheckDistance(hasReach, reach, EngineReach.IsCreative(m_project), distance, out reason))
                return false;

            var contents = Game.Terrain.ExtractContents(terrain.Terrain.GetCellValue(x, y, z));
            // Kind is compared, not contents, so a furnace that switched between lit and unlit
            // still matches.
            if (KindForContents(contents) != kind)
            {
                reason = "block-changed: 主机方块 @" + x + "," + y + "," + z + " contents=" + contents
                         + " 不是 " + ContainerKinds.Name(kind) + "（请求 kind=" + kind + "）";
                return false;
            }
            return true;
        }

        /// <summary>创造仓库当前提供的所有非空物品值。</summary>
        private static int[] CaptureCreativeOfferedValues(Game.ComponentCreativeInventory inventory)
        {
            // Collects every non-zero slot value of the creative inventory, in slot order; the
            // same value can appear more than once.
            if (inventory == null)
                return Array.Empty<int>();
            var list = new System.Collections.Generic.List<int>(inventory.SlotsCount);
            for (int i = 0; i < inventory.SlotsCount; i++)
            {
                int value = inventory.GetSlotValue(i);
                if (value != 0)
                    list.Add(value);
            }
            return list.ToArray();
        }

        /// <summary>取请求方玩家背包当前权威状态（守恒校验的玩家侧变化源头）。</summary>
        private static bool TryCaptureHostPlayerInventory(Game.IInventory inventory,
            out int[] values, out int[] counts, out string reason)
        {
            // Copies the requester's live inventory for the conservation check; this copy is also
            // the "live" side the mirror compares with base and desired.
            values = null;
            counts = null;
            reason = null;
            if (inventory == null)
            { reason = "背包为空"; return false; }
            int inventorySlots = inventory.SlotsCount;
            // Same 1 to 4096 slot bound as the other copy helpers; an inventory outside it cannot
            // be checked.
            if (inventorySlots <= 0 || inventorySlots > 4096)
            { reason = "背包槽位数非法：" + inventorySlots; return false; }
            values = new int[inventorySlots];
            counts = new int[inventorySlots];
            for (int i = 0; i < inventorySlots; i++)
            {
                values[i] = inventory.GetSlotValue(i);
                counts[i] = inventory.GetSlotCount(i);
            }
            return true;
        }

        /// <summary>
        /// Plain slot copy used after the product take, returning false instead of a reason when
        /// the inventory is null or outside the slot bound.
        /// </summary>
        private static bool TryCaptureSlots(Game.ComponentInventoryBase inventory, out int[] values, out int[] counts)
        {
            values = null;
            counts = null;
            if (inventory == null)
                return false;
            int count = inventory.SlotsCount;
            if (count <= 0 || count > 4096)
                return false;
            values = new int[count];
            counts = new int[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = inventory.GetSlotValue(i);
                counts[i] = inventory.GetSlotCount(i);
            }
            return true;
        }

        /// <summary>
        /// 读工作台当前匹配的合成规则（m_matchedRecipe + m_matchedIngredients）：产物、
        /// 余料与参与配方的网格槽。读不到或布局不符时返回 null —— 校验不能因为读不到
        /// 规则就放行结果槽写入。
        /// </summary>
        private CraftingRecipeRules? TryReadCraftingRules(Game.ComponentCraftingTable crafting, int resultSlot, int remainsSlot)
        {
            // Any read failure or inconsistency returns null, which the policy treats as no
            // product may be taken.
            if (crafting == null)
                return null;
            try
            {
                // Both fields are private engine state; the matched recipe and its ingredient
                // layout must both be present.
                var recipe = m_parentField.GetParentField<Game.CraftingRecipe>(crafting, "m_matchedRecipe", typeof(Game.ComponentCraftingTable));
                var ingredients = m_parentField.GetParentField<string[]>(crafting, "m_matchedIngredients", typeof(Game.ComponentCraftingTable));
                // An empty result, a non-positive result count or fewer than 9 ingredient strings
                // counts as no usable recipe.
                if (recipe == null || recipe.ResultValue == 0 || recipe.ResultCount <= 0 || ingredients == null || ingredients.Length < 9)
                    return null;
                // The layout derived from the table's slot count must put the result and remains
                // slots exactly where the table reports them, or the mapping below would point at
                // the wrong slots.
                if (!LanriZo.Modules.ContainerEditPolicy.TryGetCraftingLayout(crafting.SlotsCount,
                        out int gridSize, out int layoutResultSlot, out int layoutRemainsSlot)
                    || layoutResultSlot != resultSlot || layoutRemainsSlot != remainsSlot)
                    return null;
                // 配方原料按 3×3 存放；映射到工作台网格槽位：
                var ingredientSlots = new List<int>(9);
                // Ingredients are stored 3 wide, while grid slots are gridSize wide. Example:
                // gridSize 2, row 1, column 1 reads ingredient 4 (1 + 1·3) and maps it to slot 3
                // (1 + 1·2).
                for (int row = 0; row < gridSize; row++)
                {
                    for (int column = 0; column < gridSize; column++)
                    {
                        if (!string.IsNullOrEmpty(ingredients[column + row * 3]))
                            ingredientSlots.Add(column + row * gridSize);
                    }
                }
                // A recipe with no ingredient in the grid gives no rules.
                if (ingredientSlots.Count == 0)
                    return null;
                return new LanriZo.Modules.CraftingRecipeRules(recipe.ResultValue, recipe.ResultCount,
                    recipe.RemainsValue, recipe.RemainsCount, ingredientSlots.ToArray());
            }
            catch (Exception ex)
            {
                LogProblem("craft-rules-read:" + crafting.GetType().Name, "读取工作台匹配配方失败（"
                    + ex.GetType().Name + " " + ex.Message + "）→ 本次编辑不能取产物（明确拒绝而不是猜配方）");
                return null;
            }
        }

        /// <summary>
        /// 按计划把请求者的主机镜像背包逐槽改成 playerDesired。实时背包既不等于 base
        /// 也不等于 desired 时不动（计 mirrorDiverged），由客户端下一次权威上报对账。
        /// 只改同步会下发的前若干槽。
        /// </summary>
        private void ApplyPlayerMirror(Game.IInventory inventory,
            in LanriZo.Modules.ContainerEditPlan plan,
            int clientId,
            int[] hostValues, int[] hostCounts,
            int[] playerBaseValues, int[] playerBaseCounts,
            out int removed, out int added, out int leftover)
        {
            // Only the first live slots are mirrored: the smallest of the plan's array, the
            // inventory size and the sync slot count. Nothing is written unless the live inventory
            // equals either the base or the desired state.
            removed = 0;
            added = 0;
            leftover = 0;
            if (inventory == null || plan?.LivePlayerValues == null)
                return;
            // Example: 40 inventory slots, a sync count of 36 and a 36-entry plan give live 36;
            // the remaining slots are never touched.
            int live = Math.Min(plan.LivePlayerValues.Length,
                Math.Min(inventory.SlotsCount, LanriZo.Net.PlayerInventoryMath.SyncSlotsFor(inventory.SlotsCount)));
            if (live <= 0)
                return;

            bool liveMatchesBase = LiveRangeEquals(hostValues, hostCounts, playerBaseValues, playerBaseCounts, live);
            // Live equal to desired means the change is already in place; the loop below then
            // finds no differing slots and writes nothing.
            bool liveMatchesDesired = LiveRangeEquals(hostValues, hostCounts, plan.LivePlayerValues, plan.LivePlayerCounts, live);
            if (!liveMatchesBase && !liveMatchesDesired)
            {
                // 背包与请求的 base / desired 都不一致：不替换，容器编辑照常落地，
                // 背包由客户端权威上报对账。
                m_hostPlayerMirrorDiverged++;
                LogProblem("player-mirror-diverged:" + clientId,
                    "主机实时镜像背包既不等于 clientId=" + clientId + " 的 base 也不等于 desired"
                    + " → 本次不改玩家背包（容器编辑照常落地；背包由客户端权威上报对账）");
                return;
            }

            for (int i = 0; i < live; i++)
            {
                int desiredCount = plan.LivePlayerCounts[i];
                // A desired count of 0 forces the value to 0, so empty slots are always written as
                // value 0.
                int desiredValue = desiredCount > 0 ? plan.LivePlayerValues[i] : 0;
                int currentValue = inventory.GetSlotValue(i);
                int currentCount = inventory.GetSlotCount(i);
                if (currentValue == desiredValue && currentCount == desiredCount)
                    continue;

                // Changing the item type counts the whole old stack as removed and the whole new
                // stack as added. Example: 5 of A to 3 of B adds 5 removed and 3 added; 5 of A to
                // 2 of A adds only 3 removed.
                if (currentValue != desiredValue)
                {
                    removed += currentCount;
                    added += desiredCount;
                }
                else if (currentCount > desiredCount)
                {
                    removed += currentCount - desiredCount;
                }
                else
                {
                    added += desiredCount - currentCount;
                }

                // The accounting above happens before the write, so a failed slot still counts in
                // removed and added and is also counted as leftover.
                if (!SetInventorySlot(inventory, i, desiredValue, desiredCount))
                {
                    // 单槽写不进去只影响这一个槽的镜像：计 leftover，客户端下一次上报对账。
                    leftover++;
                    m_hostPlayerMirrorSlotFailures++;
                    LogProblem("player-mirror-slot:" + clientId + ":" + i,
                        "把 clientId=" + clientId + " 的实时镜像槽 " + i + "写成 " + desiredValue + "x"
                        + desiredCount + " 失败（容量）→ 计入 leftover，背包由客户端下一次上报对账");
                }
            }
            m_hostPlayerMirrorRemoved += removed;
            m_hostPlayerMirrorAdded += added;
            m_hostPlayerMirrorLeftover += leftover;
        }

        /// <summary>
        /// Compares only the first live entries; any null array or an array shorter than live
        /// counts as not equal.
        /// </summary>
        private static bool LiveRangeEquals(int[] leftValues, int[] leftCounts, int[] rightValues, int[] rightCounts, int live)
        {
            if (leftValues == null || leftCounts == null || rightValues == null || rightCounts == null)
                return false;
            if (live > leftValues.Length || live > leftCounts.Length || live > rightValues.Length || live > rightCounts.Length)
                return false;
            for (int i = 0; i < live; i++)
            {
                if (leftValues[i] != rightValues[i] || leftCounts[i] != rightCounts[i])
                    return false;
            }
            return true;
        }

        // ------------ 主机状态派发 ------------

        /// <summary>逐个轮询容器的权威库存，有变化的快照加入 states；返回新增条数。</summary>
        public int PollContainerStates(System.Collections.Generic.IReadOnlyList<ContainerKey> keys,
            System.Collections.Generic.List<ContainerStateData> states)
        {
            // Captures each key with advance on and keeps only changed snapshots, whose revision
            // has gone up, in the output list.
            if (keys == null || states == null)
                return 0;
            int broadcasts = 0;
            for (int i = 0; i < keys.Count; i++)
            {
                var key = keys[i];
                // Keys with no block entity or the wrong component are skipped silently and are
                // neither polled nor broadcast.
                if (!TryGetHostInventory(key, out var inventory, out var reason))
                    continue; // 容器已被挖掉 / 种类不符 → 跳过
                var captured = CaptureState(key, inventory, true, out var changed);
                m_hostStatesPolled++;
                if (!changed)
                    continue;
                states.Add(captured);
                broadcasts++;
            }
            // The return value is the number of snapshots added to states on this call.
            m_hostStateBroadcasts += broadcasts;
            return broadcasts;
        }

        /// <summary>捕获一个容器当前的权威状态（不推进版本）。</summary>
        public bool TryCaptureContainerState(ContainerKey key, out ContainerStateData state, out string reason)
        {
            // Captured without advancing: the revision stays the same, and a snapshot is stored
            // only if none existed for the key.
            state = null;
            if (!TryGetHostInventory(key, out var inventory, out reason))
                return false;
            state = CaptureState(key, inventory, false, out _);
            return true;
        }

        /// <summary>
        /// 把玩家附近仍在燃烧（或上次下发时仍在燃烧）的熔炉加入炉况轮询目标；返回
        /// 附近没有客户端的这类熔炉数。
        /// </summary>
        public int AddNearbyFurnaceTargets(System.Collections.Generic.List<LanriZo.Modules.FurnacePollTarget> targets, int maxTargets)
        {
            // Host-only scan of all block entities with a furnace component. It adds poll targets
            // for clients within the near radius of a furnace that is hot, or was still burning
            // when last sent, and returns how many such furnaces had no nearby client.
            if (m_clientReplica || m_project == null || targets == null)
                return 0;
            // Zero or a negative cap becomes 64 targets.
            if (maxTargets <= 0)
                maxTargets = 64;

            var blockEntities = m_project.FindSubsystem<Game.SubsystemBlockEntities>(false);
            if (blockEntities == null)
            {
                m_hostFurnaceNearScanFailures++;
                LogProblem("furnace-near-entities", "主机没有 SubsystemBlockEntities → 附近燃烧熔炉不能纳入炉况目标（被客户端打开的熔炉仍会正常下发）");
                return 0;
            }
            Dictionary<Point3, Game.ComponentBlockEntity> entities;
            try
            {
                // The subsystem's private coordinate-to-entity table is read directly, since the
                // scan needs every block entity and not only one at given coordinates.
                entities = m_parentField.GetParentField<Dictionary<Point3, Game.ComponentBlockEntity>>(
                    blockEntities, "m_blockEntities", typeof(Game.SubsystemBlockEntities));
            }
            catch (Exception ex)
            {
                m_hostFurnaceNearScanFailures++;
                LogProblem("furnace-near-read:" + ex.GetType().Name, "读取 SubsystemBlockEntities.m_blockEntities 失败（"
                    + ex.GetType().Name + " " + ex.Message + "）→ 附近熔炉不纳入本拍炉况（被打开的熔炉仍会下发）");
                return 0;
            }
            if (entities == null)
            {
                m_hostFurnaceNearScanFailures++;
                LogProblem("furnace-near-null", "SubsystemBlockEntities.m_blockEntities 读出来是空 → 附近熔炉不纳入本拍炉况（被打开的熔炉仍会下发）");
                return 0;
            }

            m_furnaceClients.Clear();
            // Clients whose avatar cell cannot be resolved are left out; with none left the scan
            // returns 0 right away.
            foreach (int clientId in m_spawner.ClientIds)
            {
                if (m_spawner.TryGetAvatarCell(clientId, out var cell, out _))
                    m_furnaceClients.Add(new KeyValuePair<int, Vector3>(clientId, cell));
            }
            if (m_furnaceClients.Count == 0)
                return 0;

            int unreached = 0;
            foreach (var pair in entities)
            {
                var blockEntity = pair.Value;
                var entity = blockEntity?.Entity;
                if (entity == null)
                    continue;
                var furnace = entity.FindComponent<Game.ComponentFurnace>();
                if (furnace == null)
                    continue;
                var coordinates = blockEntity.Coordinates;
                var key = new ContainerKey(coordinates.X, coordinates.Y, coordinates.Z, KindFurnace);
                // Targets already in the list (for example furnaces a client has open) are
                // extended rather than duplicated.
                var target = LanriZo.Modules.FurnacePollTarget.Find(targets, key);
                bool alreadyTarget = target != null;
                if (!alreadyTarget)
                {
                    // 冷熔炉不轮询，除非上次下发的炉况还在燃烧（需要再发一次熄火状态）。
                    bool lastBurning = m_hostLastFurnaceStates.TryGetValue(key, out var last)
                        && (last.HeatLevel > 0f || last.Lit);
                    // A cold furnace is skipped unless its last state sent was hot or lit, so one
                    // final cooled-down state still gets sent.
                    if (furnace.HeatLevel <= 0f && !lastBurning)
                        continue;
                }

                var center = new Vector3(coordinates.X + 0.5f, coordinates.Y + 0.5f, coordinates.Z + 0.5f);
                bool near = false;
                for (int i = 0; i < m_furnaceClients.Count; i++)
                {
                    var client = m_furnaceClients[i];
                    // Every nearby client is added to the same target; a client farther than the
                    // radius is skipped for this furnace.
                    if (Vector3.DistanceSquared(client.Value, center) > NearFurnaceDistanceSq)
                        continue;
                    near = true;
                    if (target == null)
                    {
                        // At the cap no new target is made; the furnace is still counted as near,
                        // so it does not count as unreached.
                        if (targets.Count >= maxTargets)
                        {
                            m_hostFurnaceTargetCapHits++;
                            LogProblem("furnace-target-cap", "主机本拍熔炉轮询目标已达上限 " + maxTargets + " → "
                                + key.Describe() + " 的附近客户端本轮收不到炉况（累计 " + m_hostFurnaceTargetCapHits
                                + " 次；被打开的熔炉优先）");
                            break;
                        }
                        target = new LanriZo.Modules.FurnacePollTarget(key);
                        targets.Add(target);
                    }
                    target.AddClient(client.Key);
                }
                // Only a hot, non-target furnace with no client in range counts toward the
                // returned number.
                if (!near && !alreadyTarget)
                    unreached++;
            }
            return unreached;
        }

        /// <summary>捕获主机熔炉的炉况（热度 / 进度 / 剩余燃烧时间 / 点燃后的 cell），变化时推进版本。</summary>
        public bool TryCaptureFurnaceState(ContainerKey key, out FurnaceStateData state, out string reason)
        {
            // Host-only capture of one furnace's heat, progress and remaining fire time plus its
            // lit cell value, checked against the live cell before the revision is raised.
            state = null;
            reason = null;
            if (m_clientReplica)
            { reason = "not-host"; return false; }
            if (m_project == null)
            { reason = "no-project"; return false; }
            if (key.Kind != KindFurnace)
            { reason = "not-furnace: kind=" + ContainerKinds.Name(key.Kind); return false; }
            if (!TryGetHostInventory(key, out var inventory, out reason))
                return false;
            var furnace = inventory as Game.ComponentFurnace;
            if (furnace == null)
            { reason = "furnace-component-missing: " + inventory.GetType().Name; return false; }
            var terrain = m_project.FindSubsystem<Game.SubsystemTerrain>(false);
            if (terrain?.Terrain == null)
            { reason = "no-terrain"; return false; }
            if (!terrain.Terrain.IsCellValid(key.X, key.Y, key.Z))
            { reason = "cell-invalid"; return false; }
            if (terrain.Terrain.GetChunkAtCell(key.X, key.Z) == null)
            { reason = "chunk-unloaded"; return false; }
            int cellValue = terrain.Terrain.GetCellValue(key.X, key.Y, key.Z);
            int contents = Game.Terrain.ExtractContents(cellValue);
            if (KindForContents(contents) != KindFurnace)
            { reason = "block-changed: contents=" + contents; return false; }

            float heat = furnace.HeatLevel;
            float progress = furnace.SmeltingProgress;
            float fireTime;
            try
            {
                fireTime = m_parentField.GetParentField<float>(furnace, "m_fireTimeRemaining", typeof(Game.ComponentFurnace));
            }
            catch (Exception ex)
            {
                reason = "fire-time-unreadable: " + ex.GetType().Name + " " + ex.Message;
                return false;
            }
            // Values outside finite ranges are refused: heat and fire time must be ≥ 0 and
            // progress within 0 to 1. Example: progress 1.2 is rejected.
            if (!IsFinite(heat) || heat < 0f || !IsFinite(progress) || progress < 0f || progress > 1f
                || !IsFinite(fireTime) || fireTime < 0f)
            {
                reason = "field-not-finite: heat=" + heat + " progress=" + progress + " fire=" + fireTime;
                return false;
            }

            // 有热度 → 点燃的熔炉（65），否则熄灭的熔炉（64）：
            int litContents = heat > 0f ? 65 : 64;
            // The lit cell value is the current cell value with only its contents replaced, so
            // clients receive the exact value to write.
            int litCellValue = Game.Terrain.ReplaceContents(cellValue, litContents);
            // First capture gives revision 1; after that, any change in heat, progress, fire time
            // or lit cell raises it by one. Unlike containers, furnaces always advance on change.
            int revision = m_hostFurnaceRevisions.TryGetValue(key, out var stored) ? stored : 0;
            bool changed = !m_hostLastFurnaceStates.TryGetValue(key, out var last)
                || !last.SameValues(heat, progress, fireTime, litCellValue);
            if (revision <= 0)
                revision = 1;
            else if (changed)
                revision++;
            m_hostFurnaceRevisions[key] = revision;
            state = new FurnaceStateData(key.X, key.Y, key.Z, revision, heat, progress, fireTime, litCellValue);
            m_hostLastFurnaceStates[key] = state;
            m_hostFurnaceStateCaptures++;
            // Past the cap both maps are emptied together, so every furnace starts again at
            // revision 1 and counts as changed on its next capture.
            if (m_hostLastFurnaceStates.Count > MaxTrackedFurnaceStates)
            {
                m_hostLastFurnaceStates.Clear();
                m_hostFurnaceRevisions.Clear();
                Log("主机熔炉炉况快照超过 " + MaxTrackedFurnaceStates + " 项 → 清空（下一拍按当前状态重新下发一次，不丢内容）");
            }
            return true;
        }

        // ------------ 容器实体 ------------

        /// <summary>解析坐标上已存在的容器方块实体库存（不补建）。</summary>
        private bool TryGetHostInventory(ContainerKey key, out Game.ComponentInventoryBase inventory, out string reason)
        {
            // Lookup without creating anything: a missing block entity or a missing component of
            // the key's kind fails with a reason.
            inventory = null;
            reason = null;
            if (m_project == null)
            { reason = "没有加载中的 Project"; return false; }
            var blockEntities = m_project.FindSubsystem<Game.SubsystemBlockEntities>(false);
            var entity = blockEntities?.GetBlockEntity(key.X, key.Y, key.Z);
            if (entity == null)
            {
                reason = "方块实体不存在 @" + key.Describe();
                return false;
            }
            // The component must match the key's kind; a chest entity at a crafting table key is a
            // failure, not a fallback.
            inventory = FindInventory(entity.Entity, key.Kind);
            if (inventory == null)
            {
                reason = "方块实体没有 " + ContainerKinds.Name(key.Kind) + " 库存组件";
                return false;
            }
            return true;
        }

        /// <summary>主机取容器库存；坐标上没有方块实体时按种类补建一个持久实体。</summary>
        private bool TryGetOrCreateHostInventory(int x, int y, int z, int kind, out Game.ComponentInventoryBase inventory, out string reason)
        {
            inventory = null;
            reason = null;
            // Callers check m_project before this; here only the block entities subsystem is
            // checked.
            var blockEntities = m_project.FindSubsystem<Game.SubsystemBlockEntities>(false);
            if (blockEntities == null)
            { reason = "主机没有 SubsystemBlockEntities"; return false; }
            var blockEntity = blockEntities.GetBlockEntity(x, y, z);
            if (blockEntity == null)
            {
                // Host entities are created as persistent (persist true), so they stay in the
                // project and are saved like native ones.
                var created = CreateBlockEntity(m_project, kind, x, y, z, true, out reason);
                if (created == null)
                    return false;
                m_hostCreatedEntities.Add(created);
                m_hostBlockEntitiesCreated++;
                blockEntity = created.FindComponent<Game.ComponentBlockEntity>();
                Log("主机为坐标 " + x + "," + y + "," + z + " 补建方块实体库存（" + ContainerKinds.Name(kind)
                    + "）；累计 " + m_hostBlockEntitiesCreated);
            }
            // An existing entity of another kind counts as a kind mismatch; it is not replaced on
            // the host.
            inventory = FindInventory(blockEntity.Entity, kind);
            if (inventory == null)
            {
                reason = "坐标 " + x + "," + y + "," + z + " 的方块实体不是 " + ContainerKinds.Name(kind) + " 库存";
                m_hostKindMismatches++;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 确保客户端坐标上有对应种类的容器副本实体；种类不符的旧实体先移除再按主机种类重建。
        /// </summary>
        private bool TryEnsureReplicaInventory(ContainerKey key, out Game.ComponentInventoryBase inventory, out string reason)
        {
            inventory = null;
            reason = null;
            var blockEntities = m_project.FindSubsystem<Game.SubsystemBlockEntities>(false);
            if (blockEntities == null)
            { reason = "客户端没有 SubsystemBlockEntities"; return false; }

            // Reuses an existing entity with the right component, or removes one of the wrong kind
            // and creates a new replica.
            var existing = blockEntities.GetBlockEntity(key.X, key.Y, key.Z);
            if (existing != null)
            {
                inventory = FindInventory(existing.Entity, key.Kind);
                if (inventory != null)
                {
                    // 已有副本方块实体（打开过的容器）：
                    PrepareReplicaEntity(existing.Entity);
                    return true;
                }
                // The old entity is removed before creating, because the block entity subsystem
                // holds one entity per coordinate.
                var stale = existing.Entity;
                try
                {
                    // It is also dropped from the replica set, so that set does not keep a removed
                    // entity.
                    m_project.RemoveEntity(stale, true);
                    m_replicaEntities.Remove(stale);
                    m_clientReplicaKindReplaced++;
                    Log("客户端副本方块实体种类不符 @" + key.Describe() + " → 移除旧实体（"
                        + stale.GetType().Name + "）并按主机种类重建");
                }
                catch (Exception ex)
                {
                    reason = "移除种类不符的副本实体失败：" + ex.GetType().Name + " " + ex.Message;
                    return false;
                }
            }

            // Created with persist false, so CreateBlockEntity runs PrepareReplicaEntity right
            // after adding it.
            var entity = CreateBlockEntity(m_project, key.Kind, key.X, key.Y, key.Z, false, out reason);
            if (entity == null)
                return false;
            m_replicaEntities.Add(entity);
            m_clientReplicaEntitiesCreated++;

            inventory = FindInventory(entity, key.Kind);
            if (inventory == null)
            { reason = "新建的副本实体没有 " + ContainerKinds.Name(key.Kind) + " 库存组件"; return false; }
            Log("客户端创建容器副本实体 @" + key.Describe() + "（" + ContainerKinds.Name(key.Kind) + "）；累计 " + m_clientReplicaEntitiesCreated);
            return true;
        }

        /// <summary>
        /// 把一个方块实体标记为客户端副本：挂起它的 IUpdateable（冻在最后一次权威状态上），
        /// 并从 Project 的实体表里摘掉（不写存档）。
        /// </summary>
        private void PrepareReplicaEntity(GameEntitySystem.Entity entity)
        {
            if (entity == null || m_project == null)
                return;
            // HashSet.Add returns false for an entity seen before, which makes this method run
            // once per entity.
            if (!m_replicaEntities.Add(entity))
                return; // 已处理过（重复打开同一容器）
            // Updates are suspended only when an update subsystem exists; the entity is still
            // dropped from the entity table either way.
            if (m_project.FindSubsystem<Game.SubsystemUpdate>(false) != null)
            {
                foreach (var updateable in entity.FindComponents<Game.IUpdateable>())
                    MultiplayerUpdateScheduling.Suspend("LanriZo.ContainerReplica", updateable);
            }
            // Removes the entity from the project's private m_entities table while it stays in the
            // world; a missing table is ignored through the null check.
            m_parentField.GetParentField<Dictionary<GameEntitySystem.Entity, bool>>(
                m_project, "m_entities", typeof(GameEntitySystem.Project))?.Remove(entity);
        }

        private GameEntitySystem.Entity CreateBlockEntity(GameEntitySystem.Project project, int kind, int x, int y, int z,
            bool persist, out string reason)
        {
            reason = null;
            // Unknown kinds have no template and fail before anything is created.
            string template = TemplateForKind(kind);
            if (template == null)
            {
                reason = "没有 " + ContainerKinds.Name(kind) + " 的实体模板";
                return null;
            }
            try
            {
                // Overrides set the BlockEntity component's Coordinates, so the new entity is
                // registered at the target cell.
                var blockEntityValues = new TemplatesDatabase.ValuesDictionary();
                blockEntityValues.Add("Coordinates", new Point3(x, y, z));
                var overrides = new TemplatesDatabase.ValuesDictionary();
                overrides.Add("BlockEntity", blockEntityValues);
                var entity = TemplatesDatabase.DatabaseManager.CreateEntity(project, template, overrides, true);
                if (entity == null)
                {
                    reason = "数据库找不到实体模板 " + template;
                    return null;
                }
                // The entity is added to the project first; a replica is then suspended and
                // dropped from the entity table right away.
                project.AddEntity(entity);
                if (!persist)
                    PrepareReplicaEntity(entity);
                return entity;
            }
            catch (Exception ex)
            {
                reason = "创建方块实体 " + template + " 失败：" + ex.GetType().Name + " " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Template names used by CreateBlockEntity; KindNone and any other value give null.
        /// </summary>
        private static string TemplateForKind(int kind)
        {
            switch (kind)
            {
                case KindCraftingTable: return "CraftingTable";
                case KindChest: return "Chest";
                case KindFurnace: return "Furnace";
                case KindDispenser: return "Dispenser";
                default: return null;
            }
        }

        /// <summary>
        /// Guards float fields read from the engine against NaN and infinity before they are sent.
        /// </summary>
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Both furnace contents map to the same kind, so a furnace keeps its ContainerKey while
        /// switching between lit and unlit.
        /// </summary>
        private static int KindForContents(int contents)
        {
            switch (contents)
            {
                case 27: return KindCraftingTable;      // 工作台
                case 45: return KindChest;              // 箱子
                case 64:                                // 熔炉
                case 65: return KindFurnace;            // 点燃的熔炉
                case 216: return KindDispenser;         // 分配器
                default: return KindNone;
            }
        }

        /// <summary>
        /// Returns the component of the exact kind or null; one entity could carry several of
        /// these, so the kind decides which one is used.
        /// </summary>
        private static Game.ComponentInventoryBase FindInventory(GameEntitySystem.Entity entity, int kind)
        {
            if (entity == null)
                return null;
            switch (kind)
            {
                case KindCraftingTable: return entity.FindComponent<Game.ComponentCraftingTable>();
                case KindChest: return entity.FindComponent<Game.ComponentChest>();
                case KindFurnace: return entity.FindComponent<Game.ComponentFurnace>();
                case KindDispenser: return entity.FindComponent<Game.ComponentDispenser>();
                default: return null;
            }
        }

        /// <summary>拍容器快照；内容与上次快照不同且 advanceIfChanged 时推进版本。</summary>
        private ContainerStateData CaptureState(ContainerKey key, Game.ComponentInventoryBase inventory, bool advanceIfChanged, out bool changed)
        {
            // Copies all slots, then compares them with the last recorded snapshot; the revision
            // goes up only when something changed and advance was asked for.
            int count = inventory.SlotsCount;
            var values = new int[count];
            var counts = new int[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = inventory.GetSlotValue(i);
                counts[i] = inventory.GetSlotCount(i);
            }
            int revision = m_hostRevisions.TryGetValue(key, out var stored) ? stored : 0;
            // A key with no stored snapshot always counts as changed, so the first poll of a
            // container broadcasts it.
            changed = !m_hostLastStates.TryGetValue(key, out var last) || !last.SameValues(values, counts);
            // Example: a stored revision of 0 becomes 1 whatever changed says; a stored 3 with
            // changed and advance true becomes 4; with advance false it stays 3.
            if (revision <= 0)
                revision = 1;
            else if (changed && advanceIfChanged)
                revision++;
            m_hostRevisions[key] = revision;
            var state = new ContainerStateData(key.X, key.Y, key.Z, key.Kind, revision, values, counts);
            // Without advance the snapshot is stored only when none existed, so a later advancing
            // capture still sees the earlier change.
            if (advanceIfChanged || last == null)
                m_hostLastStates[key] = state;
            return state;
        }

        private bool ApplyStateToInventory(Game.ComponentInventoryBase inventory, ContainerStateData state, out string reason)
        {
            reason = null;
            // The slot count must match exactly; the replica is never resized to the host's
            // layout.
            if (inventory.SlotsCount != state.SlotsCount)
            {
                reason = "槽位数不一致（副本 " + inventory.SlotsCount + " / 主机 " + state.SlotsCount + "）";
                return false;
            }
            for (int i = 0; i < inventory.SlotsCount; i++)
            {
                // Direct writes avoid the engine's add and remove logic, so applying host state
                // does not, for example, recompute crafting on the client.
                if (!SetSlotDirect(inventory, i, state.Values[i], state.Counts[i]))
                {
                    reason = "槽 " + i + " 写入失败（value=" + state.Values[i] + " count=" + state.Counts[i] + "）";
                    return false;
                }
            }
            return true;
        }

        /// <summary>直接写库存槽结构体（不触发引擎的放入 / 取出逻辑），数量按最大堆叠截断。</summary>
        private bool SetSlotDirect(Game.ComponentInventoryBase inventory, int slotIndex, int value, int count)
        {
            // Rejects a bad index, a negative count, or a non-zero count with value 0; count 0
            // clears the slot whatever the value.
            if (inventory == null || slotIndex < 0 || slotIndex >= inventory.SlotsCount || count < 0 || (count > 0 && value == 0))
                return false;
            if (count > 0)
            {
                int contents = Game.Terrain.ExtractContents(value);
                if (contents < 0 || contents >= Game.BlocksManager.Blocks.Length)
                    return false;
                // The count is cut to the block's maximum stack. Example: 80 of a block with
                // MaxStacking 40 writes 40 and still returns true.
                count = Math.Min(count, Game.BlocksManager.Blocks[contents].MaxStacking);
            }
            // The slot object is taken from the private m_slots list of ComponentInventoryBase,
            // and its Value and Count fields are set by reflection.
            var slot = (m_parentField.GetParentField(inventory, "m_slots", typeof(Game.ComponentInventoryBase))
                as System.Collections.IList)?[slotIndex];
            if (slot == null)
                return false;
            // The field handles are resolved once from the first slot's runtime type and reused
            // afterwards.
            if (m_slotValueField == null || m_slotCountField == null)
            {
                var slotType = slot.GetType();
                m_slotValueField = slotType.GetField("Value", BindingFlags.Instance | BindingFlags.Public);
                m_slotCountField = slotType.GetField("Count", BindingFlags.Instance | BindingFlags.Public);
            }
            if (m_slotValueField == null || m_slotCountField == null)
                return false;
            // An empty slot is stored with value 0 even if a non-zero value was passed.
            m_slotValueField.SetValue(slot, count > 0 ? value : 0);
            m_slotCountField.SetValue(slot, count);
            return true;
        }

        /// <summary>经引擎 Remove/Add 写一个槽，数量按槽容量截断。</summary>
        private static bool SetInventorySlot(Game.IInventory inventory, int slotIndex, int value, int count)
        {
            // Engine-path write: capacity comes from the inventory for that value, the count is
            // cut to it, and the slot is emptied and refilled. Any exception returns false.
            if (inventory == null || slotIndex < 0 || slotIndex >= inventory.SlotsCount || count < 0 || (count > 0 && value == 0))
                return false;
            try
            {
                if (count > 0)
                {
                    // Zero capacity means the slot refuses the value. Example: capacity 1 with
                    // count 5 stores 1.
                    int capacity = inventory.GetSlotCapacity(slotIndex, value);
                    if (capacity <= 0)
                        return false;
                    count = Math.Min(count, capacity);
                }
                // Already matching slots return true without Remove/Add, which avoids engine side
                // effects.
                if (inventory.GetSlotValue(slotIndex) == (count > 0 ? value : 0) && inventory.GetSlotCount(slotIndex) == count)
                    return true;
                // int.MaxValue empties the slot whatever its count before the new stack is added.
                inventory.RemoveSlotItems(slotIndex, int.MaxValue);
                if (count > 0)
                    inventory.AddSlotItems(slotIndex, value, count);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the snapshot back slot by slot with direct writes, over the shorter of the two
        /// slot counts; single slot failures are ignored.
        /// </summary>
        private void RestoreContainerSnapshot(Game.ComponentInventoryBase inventory, ContainerStateData snapshot)
        {
            if (inventory == null || snapshot == null)
                return;
            int count = Math.Min(inventory.SlotsCount, snapshot.SlotsCount);
            for (int i = 0; i < count; i++)
                SetSlotDirect(inventory, i, snapshot.Values[i], snapshot.Counts[i]);
        }

        /// <summary>
        /// After direct writes a recompute is needed, because the crafting result depends on the
        /// restored grid.
        /// </summary>
        private void RestoreCraftingSnapshot(Game.ComponentCraftingTable crafting, ContainerStateData snapshot)
        {
            if (crafting == null || snapshot == null)
                return;
            for (int i = 0; i < crafting.SlotsCount && i < snapshot.SlotsCount; i++)
                SetSlotDirect(crafting, i, snapshot.Values[i], snapshot.Counts[i]);
            try
            {
                // A failed recompute only logs; the next poll broadcasts whatever state the table
                // is in.
                m_parentMethod.InvokeParentMethod(crafting, "UpdateCraftingResult");
            }
            catch (Exception ex)
            {
                LogProblem("crafting-restore", "恢复合成台权威快照后重算结果失败（" + ex.GetType().Name + " " + ex.Message
                    + "）→ 该容器状态可能短期不一致，下一次轮询会再广播");
            }
        }

        /// <summary>desired 槽内容与容量合法性（结果槽跳过；余料槽按最大堆叠）。</summary>
        private bool ValidateDesiredSlots(Game.ComponentInventoryBase inventory, int[] values, int[] counts,
            int resultSlot, int remainsSlot, out string reason)
        {
            // Checks every slot except the result slot. Empty slots pass; others need valid
            // contents and a count within capacity. The remains slot uses the block's maximum
            // stack instead of the inventory's capacity.
            reason = null;
            for (int i = 0; i < inventory.SlotsCount; i++)
            {
                if (i == resultSlot)
                    continue;
                int count = counts[i];
                int value = values[i];
                if (count == 0)
                    continue;
                int contents = Game.Terrain.ExtractContents(value);
                // Contents 0 with a non-zero count is refused, as is any index outside the block
                // table.
                if (contents <= 0 || contents >= Game.BlocksManager.Blocks.Length)
                {
                    reason = "slot-content: 槽 " + i + " 的方块内容非法：" + contents;
                    return false;
                }
                int capacity;
                // The remains slot is checked against MaxStacking because the inventory's own
                // capacity query may not accept items there.
                if (i == remainsSlot)
                {
                    capacity = Game.BlocksManager.Blocks[contents].MaxStacking;
                }
                else
                {
                    try
                    {
                        capacity = inventory.GetSlotCapacity(i, value);
                    }
                    catch (Exception ex)
                    {
                        reason = "slot-content: 槽 " + i + " 容量查询失败：" + ex.GetType().Name + " " + ex.Message;
                        return false;
                    }
                }
                if (capacity <= 0 || count > capacity)
                {
                    reason = "slot-capacity: 槽 " + i + " 数量超容量（" + count + " > " + capacity + "）";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Clears all per-project and per-role state: the input hook, the open panel, host
        /// revisions and snapshots, replica and created sets, the OnUse cache and sweep timing.
        /// Counters and throttle times stay.
        /// </summary>
        private void ResetEngineState(string reason)
        {
            DetachUseInput();
            // Runs while m_project still names the old project, so the panel is closed on the GUI
            // it was opened on.
            CloseContainerView(reason);
            m_hostRevisions.Clear();
            m_hostLastStates.Clear();
            m_hostFurnaceRevisions.Clear();
            m_hostLastFurnaceStates.Clear();
            m_furnaceClients.Clear();
            m_replicaEntities.Clear();
            m_hostCreatedEntities.Clear();
            m_onUseByContents.Clear();
            m_nextReplicaSweepMs = 0;
            m_sweepScratch.Clear();
            m_inputInjectionLogged = false;
        }

        /// <summary>
        /// Info-level message with no throttling.
        /// </summary>
        private void Log(string message)
        {
            m_diagnostics?.Info(m_ownerId, message);
        }

        /// <summary>
        /// Warning throttled per key. Example: a key logged at t = 1000 ms is dropped again until t
        /// reaches 6000 ms.
        /// </summary>
        private void LogProblem(string key, string message)
        {
            long now = Environment.TickCount64;
            if (m_lastProblemMs.TryGetValue(key, out var last) && now - last < ProblemLogMs)
                return;
            m_lastProblemMs[key] = now;
            m_diagnostics?.Warn(m_ownerId, message);
        }

        /// <summary>
        /// Same throttle as LogProblem on the same timestamp map, but logged at info level.
        /// </summary>
        private void LogThrottled(string key, string message)
        {
            long now = Environment.TickCount64;
            if (m_lastProblemMs.TryGetValue(key, out var last) && now - last < ProblemLogMs)
                return;
            m_lastProblemMs[key] = now;
            m_diagnostics?.Info(m_ownerId, message);
        }

        /// <summary>
        /// Explicit interface implementation forwarding to the public host method, so port callers
        /// and direct callers share one code path.
        /// </summary>
        bool IBlockUsePort.TryExecuteUse(int clientId, in BlockUseRequestData request,
            out LanriZo.Modules.BlockUseHostOutcome outcome, out string reason)
            => TryExecuteUse(clientId, in request, out outcome, out reason);

        /// <summary>
        /// Same forwarding for container edits.
        /// </summary>
        bool IBlockUsePort.TryApplyContainerEdit(int clientId, in ContainerEditRequestData request,
            out LanriZo.Modules.ContainerEditOutcome outcome, out string reason)
            => TryApplyContainerEdit(clientId, in request, out outcome, out reason);
    }
}
