/*
 * Keeps the engine player entities that stand in for networked players, keyed by PlayerKey (client
 * id plus slot), and moves state between those entities, network records and position snapshots.
 * TryCreate builds a PlayerData and entity in the engine, detaches them from the engine's player
 * data list and entity dictionary while keeping the ComponentPlayer registered, and Remove undoes
 * that. On the host, ApplyTerrainUpdateLocations anchors terrain loading on each avatar every
 * tick, and CaptureHostAuthorityImpulses gathers knockback that CapturePlayerPositionBatch drains
 * into outgoing snapshots. On the other side, ApplyRemotePlayerPosition stores incoming snapshots,
 * and UpdateRemotePresentations steers each avatar's body toward them every frame. Several
 * dictionaries keyed by PlayerKey or ComponentBody describe the same avatars and must change
 * together; ForgetAll drops all of them at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Engine;
using GameEntitySystem;
using SuAPI;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Terrain;
using Game;
using TemplatesDatabase;

namespace LanriZo.Engine
{
    /// <summary>
    /// Per-avatar state is spread over several parallel dictionaries rather than one record, so any
    /// new add or remove path must update m_avatars, m_clientRecordKeys, m_slotCountsByClient, the
    /// collision watcher maps and the terrain tables together, as TryCreate and Remove do.
    /// </summary>
    public sealed class NetworkAvatarSpawner
    {
        /// <summary>
        /// Engine members such as m_nextPlayerIndex, m_totalImpulse and m_lookAngles are reached
        /// through this helper by their string names, so this code depends on those engine member
        /// names as written.
        /// </summary>
        private readonly IModParentField m_parentField;
        private readonly IModParentMethod m_parentMethod;
        /// <summary>
        /// May be null; every use goes through ?., so all warnings, errors and Info logs silently
        /// disappear when no diagnostics sink is given.
        /// </summary>
        private readonly IModuleDiagnostics m_diagnostics;
        /// <summary>
        /// The authoritative set of avatars: Count, Keys, Contains, TryGet and every per-tick loop
        /// read from here, and an entry is added only after TryCreate has finished every engine
        /// step.
        /// </summary>
        private readonly Dictionary<PlayerKey, PlayerData> m_avatars = new Dictionary<PlayerKey, PlayerData>();
        /// <summary>
        /// Keyed by body rather than PlayerKey because collision callbacks only know the body;
        /// entries are created lazily by CaptureHostAuthorityImpulses or RecordAuthoritativeImpulse
        /// and dropped in DetachHostCollisionWatcher.
        /// </summary>
        private readonly Dictionary<ComponentBody, HostImpulseState> m_hostImpulseStates = new Dictionary<ComponentBody, HostImpulseState>();
        /// <summary>
        /// Reused each tick to collect expired deadline keys, so m_preserveCollisionVelocityUntilMs
        /// is never modified while it is being enumerated.
        /// </summary>
        private readonly List<PlayerKey> m_hostImpulseKeyScratch = new List<PlayerKey>(8);
        /// <summary>
        /// The stored delegate is the exact instance passed to CollidedWithBody, needed to
        /// unsubscribe it later; a body's presence here also marks it as a watched host avatar,
        /// which RecordAuthoritativeImpulse requires.
        /// </summary>
        private readonly Dictionary<ComponentBody, Action<ComponentBody>> m_hostCollisionHandlers = new Dictionary<ComponentBody, Action<ComponentBody>>();
        /// <summary>
        /// Set to true by the collision handler during the frame, then read and removed once per
        /// CaptureHostAuthorityImpulses call, so a collision counts for at most one capture.
        /// </summary>
        private readonly Dictionary<ComponentBody, bool> m_hostRelevantCollisionThisFrame = new Dictionary<ComponentBody, bool>();
        /// <summary>
        /// Real-time deadline in milliseconds, always set 100 ms ahead; while it lies in the future
        /// UpdateRemotePresentations leaves that avatar's body alone so an impulse-driven velocity
        /// is not overwritten by steering.
        /// </summary>
        private readonly Dictionary<PlayerKey, long> m_preserveCollisionVelocityUntilMs = new Dictionary<PlayerKey, long>();
        /// <summary>
        /// Accumulated is the impulse waiting to be sent; LastPending and PendingObserved form the
        /// baseline for the engine's pending impulse so only growth is counted; CollisionPending
        /// holds the latest strong collision until the 120 ms throttle releases it.
        /// </summary>
        private sealed class HostImpulseState
        {
            public Vector3 Accumulated;
            public Vector3 LastPending;
            public Vector3 CollisionPending;
            public long LastCollisionSentMs;
            public bool PendingObserved;
        }
        /// <summary>
        /// Supplies riding input for a client id; ApplyRemotePlayerPose ignores the bool result and
        /// uses whatever turn, forward and jump the resolver wrote.
        /// </summary>
        public delegate bool TryGetRidingInputDelegate(int clientId, out float turn, out float forward, out bool jump);
        public TryGetRidingInputDelegate RidingInputResolver { get; set; }
        /// <summary>
        /// Record key per PlayerKey, set in TryCreate and removed in Remove; TryGetRecordKey reads
        /// it.
        /// </summary>
        private readonly Dictionary<PlayerKey, string> m_clientRecordKeys = new Dictionary<PlayerKey, string>();
        /// <summary>
        /// Holds a key only while TryCreate runs for it; the finally block removes it whether
        /// creation succeeded or failed.
        /// </summary>
        private readonly HashSet<PlayerKey> m_creating = new HashSet<PlayerKey>();
        /// <summary>
        /// Number of live avatar slots per client id; an entry exists only while the client has at
        /// least one avatar, which is what ClientIds enumerates.
        /// </summary>
        private readonly Dictionary<int, int> m_slotCountsByClient = new Dictionary<int, int>();
        /// <summary>
        /// Interest radius in chunks last reported by each client, kept in
        /// 1..MaximumTerrainInterestRadius; Remove drops it once the client's last avatar is gone.
        /// </summary>
        private readonly Dictionary<int, int> m_hostTerrainReportedInterestRadii = new Dictionary<int, int>();
        private readonly HostTerrainLocationTable m_hostTerrainLocations = new HostTerrainLocationTable();
        /// <summary>
        /// Real-time millisecond at which an avatar was first seen farther than
        /// UpdateLocationDriftChunkThreshold chunks from its stored terrain location; cleared when
        /// the drift ends or a location is set.
        /// </summary>
        private readonly Dictionary<PlayerKey, long> m_updateLocationDriftSinceMs = new Dictionary<PlayerKey, long>();
        /// <summary>
        /// Last log time per rate-limit key, compared by LogRateLimited against the interval it is
        /// given.
        /// </summary>
        private readonly Dictionary<string, long> m_lastRateLimitedLogMs = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Shared by ReportProblemOnce and LogOnce, so a key used by one also silences the other;
        /// ForgetAll clears it, so the same problems are reported again in the next world.
        /// </summary>
        private readonly HashSet<string> m_reportedOnce = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Resolved once; if PlayerStats has no such instance field this is null and
        /// ClearPlayerDeathRecords does nothing.
        /// </summary>
        private readonly FieldInfo m_deathRecordsField = typeof(PlayerStats).GetField("m_deathRecords", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Latest accepted snapshot state per avatar key, written by ApplyRemotePlayerPosition and
        /// consumed every frame by UpdateRemotePresentations.
        /// </summary>
        private readonly Dictionary<PlayerKey, RemotePlayerPositionState> m_remotePositions = new Dictionary<PlayerKey, RemotePlayerPositionState>();
        /// <summary>
        /// Source tag passed with every diagnostics call; an empty or null ownerId is replaced by
        /// "player-avatar".
        /// </summary>
        private readonly string m_ownerId;

        /// <summary>
        /// The field and method helpers are mandatory and throw ArgumentNullException when missing;
        /// diagnostics may be null.
        /// </summary>
        public NetworkAvatarSpawner(
            IModParentField parentField,
            IModParentMethod parentMethod,
            IModuleDiagnostics diagnostics,
            string ownerId)
        {
            m_parentField = parentField ?? throw new ArgumentNullException(nameof(parentField));
            m_parentMethod = parentMethod ?? throw new ArgumentNullException(nameof(parentMethod));
            m_diagnostics = diagnostics;
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "player-avatar" : ownerId;
        }

        /// <summary>
        /// Counts avatars only; local players are never in m_avatars and are counted by
        /// CountLocalPlayers.
        /// </summary>
        public int Count
        {
            get { return m_avatars.Count; }
        }

        /// <summary>升到 true 的次数（边沿计数）：本机角色数超过引擎/协议上限 → 多出来的角色不会被同步</summary>
        public long TooManyLocalSlots
        {
            get;
            private set;
        }

        /// <summary>
        /// Upper bound in chunks for both reported and default interest radii;
        /// SetReportedInterestRadius rejects anything above it and the other paths clamp to it.
        /// </summary>
        private const int MaximumTerrainInterestRadius = 32;
        // 联机角色的 ComponentBody 与引擎地形的更新位置偏离超过这个区块数并持续这么久 → 主机不会在它周围加载地形
        private const int UpdateLocationDriftChunkThreshold = 8;
        /// <summary>
        /// A drift beyond the chunk threshold must last this many milliseconds before
        /// NoteUpdateLocationDrift logs it.
        /// </summary>
        private const long UpdateLocationDriftWarningMs = 2000L;
        /// <summary>
        /// Minimum gap between repeats of the same rate-limited terrain message.
        /// </summary>
        private const long UpdateLocationLogIntervalMs = 5000L;
        /// <summary>
        /// Fly-following speed cap used when the avatar has no locomotion or a non-positive
        /// CreativeFlySpeed.
        /// </summary>
        private const float MaxFlyFollowingSpeed = 16f;
        /// <summary>
        /// Per-second remaining fraction for the fly follow: followAmount = 1 - 0.001^dt, so at dt
        /// = 1/60 about 0.109 of the gap is closed per frame, at dt = 0.1 about 0.5, and after one
        /// second only 0.1% of the gap remains.
        /// </summary>
        private const float FlyFollowReference = 0.001f;
        /// <summary>
        /// Optional; when null, profiles carry an empty skin hash, skin materials are not applied
        /// and nothing is forgotten on removal.
        /// </summary>
        private ISkinMaterializer m_skinMaterializer;
        public ISkinMaterializer SkinMaterializer
        {
            get { return m_skinMaterializer; }
            set { m_skinMaterializer = value; }
        }

        public IEnumerable<PlayerKey> Keys
        {
            get { return m_avatars.Keys; }
        }

        /// <summary>
        /// Built from the slot counter, so a client id appears here only while it owns at least one
        /// avatar.
        /// </summary>
        public IEnumerable<int> ClientIds
        {
            get { return m_slotCountsByClient.Keys; }
        }

        /// <summary>
        /// Counter kept by the host location table; read-only here.
        /// </summary>
        public long UpdateLocationMoves
        {
            get { return m_hostTerrainLocations.Moves; }
        }

        public int HostUpdateLocationCount
        {
            get { return m_hostTerrainLocations.Count; }
        }

        /// <summary>主机为每个联机角色维护的引擎地形更新位置的描述。</summary>
        public string DescribeHostUpdateLocations()
        {
            // Formatting is done entirely by the location table.
            return m_hostTerrainLocations.Describe();
        }

        /// <summary>
        /// Client-id overloads throughout address slot 0 only; other slots need the PlayerKey
        /// overloads.
        /// </summary>
        public bool TryGet(int clientId, out PlayerData playerData)
        {
            return TryGet(new PlayerKey(clientId, 0), out playerData);
        }

        public bool TryGet(PlayerKey key, out PlayerData playerData)
        {
            return m_avatars.TryGetValue(key, out playerData);
        }
        /// <summary>
        /// Linear scan by reference over all avatars; local players and any entity that is not an
        /// avatar's ComponentPlayer entity return false with a reason.
        /// </summary>
        public bool TryGetPlayerKey(Entity entity, out PlayerKey key, out string reason)
        {
            key = default(PlayerKey);
            reason = null;
            if (entity == null)
            {
                reason = "实体为空";
                return false;
            }
            foreach (KeyValuePair<PlayerKey, PlayerData> item in m_avatars)
            {
                if (ReferenceEquals(item.Value?.ComponentPlayer?.Entity, entity))
                {
                    key = item.Key;
                    return true;
                }
            }
            reason = "实体不是联机角色（本机角色不在化身表里）";
            return false;
        }

        /// <summary>只读：玩家键对应的联机角色位置（ComponentBody.Position）。拿不到 = 角色实体没建起来。</summary>
        public bool TryGetAvatarCell(int clientId, out Vector3 position, out string reason)
        {
            return TryGetAvatarCell(new PlayerKey(clientId, 0), out position, out reason);
        }

        /// <summary>
        /// Returns the raw float body position, not a floored cell; each missing piece (avatar,
        /// ComponentPlayer, ComponentBody) gets its own reason so callers can tell how far creation
        /// got.
        /// </summary>
        public bool TryGetAvatarCell(PlayerKey key, out Vector3 position, out string reason)
        {
            position = Vector3.Zero;
            reason = null;
            PlayerData playerData;
            if (!m_avatars.TryGetValue(key, out playerData) || playerData == null)
            {
                reason = "玩家键 " + key + " 还没有联机角色（角色实体没建起来或已移除）";
                return false;
            }
            ComponentPlayer componentPlayer = playerData.ComponentPlayer;
            if (componentPlayer == null)
            {
                reason = "玩家键 " + key + " 的联机角色还没有 ComponentPlayer";
                return false;
            }
            if (componentPlayer.ComponentBody == null)
            {
                reason = "玩家键 " + key + " 的联机角色还没有 ComponentBody（位置读不到）";
                return false;
            }
            position = componentPlayer.ComponentBody.Position;
            return true;
        }

        /// <summary>主机侧：列出本机角色与联机化身的当前格子位置（实时地图）。
        /// 本机角色在前（IsHost=true），其次联机化身按 clientId、槽位升序；位置拿不到 → HasCell=false + 原因。
        /// 只在主线程调用。返回 target 的条数。</summary>
        public int CaptureLiveMapPlayers(List<LiveMapPlayer> target, out string reason)
        {
            // The target list is cleared only after the null check, so on a missing project it is
            // already empty when 0 is returned.
            reason = null;
            if (target == null)
            {
                reason = "调用方没有给角色清单容器";
                return 0;
            }
            target.Clear();
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（还没进世界）";
                return 0;
            }
            List<PlayerData> localPlayers = new List<PlayerData>(4);
            bool tooMany;
            string localReason;
            // A failed local enumeration does not stop the call: avatars are still listed, and
            // reason keeps the local failure even though the returned count may be above zero.
            if (!TryCollectLocalPlayers(project, localPlayers, out tooMany, out localReason))
            {
                reason = localReason;
                ReportProblemOnce("livemap-players-local", "实时地图：本机角色枚举失败（" + localReason + "）→ 本次只列联机化身（不拿别的角色顶替）");
            }
            else
            {
                if (tooMany) ReportProblemOnce("livemap-players-local-too-many", "实时地图：" + localReason);
                // Slot is the position in the PlayerIndex-sorted local list, so slot 0 is the
                // local player with the lowest PlayerIndex and every local entry uses client id 0.
                for (int slot = 0; slot < localPlayers.Count; slot++)
                {
                    PlayerData playerData = localPlayers[slot];
                    LiveMapPlayer entry = new LiveMapPlayer
                    {
                        ClientId = 0,
                        Slot = slot,
                        Key = new PlayerKey(0, slot).ToString(),
                        IsHost = true,
                        Name = playerData?.Name ?? string.Empty,
                    };
                    // Reported once per slot key, so a name that stays empty does not spam the log
                    // every capture.
                    if (entry.Name.Length == 0)
                    {
                        ReportProblemOnce("livemap-players-name:0:" + slot, "实时地图：本机槽位 " + slot + " 的名字还没解析出来 → name 留空（页面写占位，不猜身份）");
                    }
                    string cellReason;
                    // An entry is added even when its cell cannot be read; HasCell and CellReason
                    // tell the page why.
                    entry.HasCell = TryFillLiveMapCell(entry, playerData, out cellReason);
                    entry.CellReason = cellReason;
                    target.Add(entry);
                }
            }
            // 联机化身按键排序（clientId 升序、槽位升序），跳过空占位
            List<PlayerKey> avatarKeys = new List<PlayerKey>(m_avatars.Count);
            // Null PlayerData values are filtered out here, so placeholders never appear on the
            // map.
            foreach (PlayerKey key in m_avatars.Keys)
            {
                PlayerData playerData;
                if (m_avatars.TryGetValue(key, out playerData) && playerData != null) avatarKeys.Add(key);
            }
            // Orders by client id, then slot: keys (2,1), (1,3), (1,0) come out as (1,0), (1,3),
            // (2,1).
            avatarKeys.Sort(delegate (PlayerKey left, PlayerKey right)
            {
                return left.ClientId == right.ClientId ? left.Slot.CompareTo(right.Slot) : left.ClientId.CompareTo(right.ClientId);
            });
            for (int index = 0; index < avatarKeys.Count; index++)
            {
                PlayerKey key = avatarKeys[index];
                PlayerData playerData;
                m_avatars.TryGetValue(key, out playerData);
                LiveMapPlayer entry = new LiveMapPlayer
                {
                    ClientId = key.ClientId,
                    Slot = key.Slot,
                    Key = key.ToString(),
                    IsHost = key.IsHost,
                    Name = playerData?.Name ?? string.Empty,
                };
                if (entry.Name.Length == 0)
                {
                    ReportProblemOnce("livemap-players-name:" + key, "实时地图：联机角色 " + key + " 的名字还没解析出来 → name 留空（页面写占位，不猜身份）");
                }
                string avatarReason;
                entry.HasCell = TryFillLiveMapCell(entry, playerData, out avatarReason);
                entry.CellReason = avatarReason;
                target.Add(entry);
            }
            // The count includes entries whose HasCell is false.
            return target.Count;
        }

        // cellX/cellY/cellZ = floor(ComponentBody.Position)；chunkX/chunkZ = cell >> 4。
        // 拿不到角色/位置 → 返回 false 并填好 reason。
        private static bool TryFillLiveMapCell(LiveMapPlayer player, PlayerData playerData, out string reason)
        {
            // Checks the same chain as TryGetAvatarCell and then validates the numbers before
            // converting them.
            reason = null;
            if (playerData == null)
            {
                reason = "角色数据不存在（还没建出 PlayerData）";
                return false;
            }
            ComponentPlayer componentPlayer = playerData.ComponentPlayer;
            if (componentPlayer == null)
            {
                reason = "角色还没有 ComponentPlayer（实体没建好）";
                return false;
            }
            ComponentBody componentBody = componentPlayer.ComponentBody;
            if (componentBody == null)
            {
                reason = "角色还没有 ComponentBody（位置读不到）";
                return false;
            }
            Vector3 position = componentBody.Position;
            // The finite check must come first: casting NaN or infinity to int gives an
            // unspecified value in C#, which would put the player at a random cell.
            if (float.IsNaN(position.X) || float.IsNaN(position.Y) || float.IsNaN(position.Z)
                || float.IsInfinity(position.X) || float.IsInfinity(position.Y) || float.IsInfinity(position.Z))
            {
                reason = "角色的 ComponentBody.Position 含 NaN/Inf（引擎状态异常）";
                return false;
            }
            // Example: X = -0.5 floors to cell -1 and chunk -1; X = 17.9 gives cell 17 and chunk
            // 1.
            player.CellX = (int)Math.Floor(position.X);
            player.CellY = (int)Math.Floor(position.Y);
            player.CellZ = (int)Math.Floor(position.Z);
            player.ChunkX = player.CellX >> 4; // C# 的 >> 是算术右移：负数向下取整（与 Math.Floor 一致）
            player.ChunkZ = player.CellZ >> 4;
            return true;
        }

        public bool TryGetRecordKey(int clientId, out string recordKey)
        {
            return TryGetRecordKey(new PlayerKey(clientId, 0), out recordKey);
        }

        public bool TryGetRecordKey(PlayerKey key, out string recordKey)
        {
            return m_clientRecordKeys.TryGetValue(key, out recordKey);
        }

        /// <summary>
        /// Reads the avatar in slot 0, takes the block contents of its active inventory slot and
        /// looks up that block's ToolLevel; any missing piece or out-of-range index returns false
        /// with toolLevel left at 0.
        /// </summary>
        public bool TryGetHeldToolLevel(int clientId, out int toolLevel)
        {
            toolLevel = 0;
            PlayerData playerData;
            if (!m_avatars.TryGetValue(new PlayerKey(clientId, 0), out playerData) || playerData?.ComponentPlayer == null)
            {
                return false;
            }
            Game.IInventory inventory = playerData.ComponentPlayer.ComponentMiner?.Inventory;
            if (inventory == null)
            {
                return false;
            }
            int index = inventory.ActiveSlotIndex;
            if (index < 0 || index >= inventory.SlotsCount)
            {
                return false;
            }

            int contents = Game.Terrain.ExtractContents(inventory.GetSlotValue(index));
            // Contents come straight from a slot value, so they are checked against the Blocks
            // array bounds before indexing it.
            if (BlocksManager.Blocks == null || contents < 0 || contents >= BlocksManager.Blocks.Length)
            {
                return false;
            }
            toolLevel = BlocksManager.Blocks[contents].ToolLevel;
            return true;
        }

        /// <summary>
        /// Uses the slot-0 local player (lowest PlayerIndex among non-avatars) and delegates to
        /// CaptureProfile, whose reason is passed through.
        /// </summary>
        public bool TryCaptureLocalProfile(out PlayerProfileSnapshot profile, out string reason)
        {
            profile = null;
            var project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（主机还没进入世界）";
                return false;
            }
            PlayerData playerData;
            if (!TryGetLocalPlayer(project, out playerData, out reason))
            {
                return false;
            }
            profile = CaptureProfile(playerData, out reason);
            return profile != null;
        }

        /// <summary>
        /// Name and skin name are trimmed and both required; the skin hash is an empty array unless
        /// the materializer knows the skin, and clothes come from CaptureClothes, which yields the
        /// empty set when there is no clothing component.
        /// </summary>
        public PlayerProfileSnapshot CaptureProfile(PlayerData playerData, out string reason)
        {
            reason = null;
            if (playerData == null)
            {
                reason = "没有 PlayerData";
                return null;
            }
            string name = (playerData.Name ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                reason = "PlayerData.Name 为空（角色还没有名字）";
                return null;
            }
            string skin = (playerData.CharacterSkinName ?? string.Empty).Trim();
            if (skin.Length == 0)
            {
                reason = "PlayerData.CharacterSkinName 为空（拿不到皮肤）";
                return null;
            }
            byte[] hash = Array.Empty<byte>();
            byte[] localHash;
            if (m_skinMaterializer != null && m_skinMaterializer.TryGetSkinHash(skin, out localHash))
            {
                hash = localHash;
            }
            return new PlayerProfileSnapshot
            {
                Name = name,
                Appearance = new PlayerAppearance
                {
                    Sex = ToPlayerSex(playerData.PlayerClass),
                    SkinName = skin,
                    SkinSha256 = hash,
                    Clothes = CaptureClothes(playerData.ComponentPlayer),
                },
            };
        }

        public bool TryApplyRemoteProfile(int clientId, PlayerProfileSnapshot profile, out bool mustRecreate, out string reason)
        {
            return TryApplyRemoteProfile(new PlayerKey(clientId, 0), profile, out mustRecreate, out reason);
        }

        /// <summary>
        /// A sex change cannot be applied to an existing PlayerData, so it returns false with
        /// mustRecreate set and changes nothing; otherwise name, skin name, clothes and skin
        /// material are applied in that order.
        /// </summary>
        public bool TryApplyRemoteProfile(PlayerKey key, PlayerProfileSnapshot profile, out bool mustRecreate, out string reason)
        {
            mustRecreate = false;
            reason = null;
            if (profile == null || !profile.HasName)
            {
                reason = "资料为空或没有名字";
                return false;
            }

            PlayerData playerData;
            if (!m_avatars.TryGetValue(key, out playerData) || playerData?.ComponentPlayer == null)
            {
                reason = "本机没有玩家键 " + key + " 的联机角色（或角色实体还没建好）";
                return false;
            }
            // A profile without appearance is treated as male.
            PlayerClass desiredClass = ToPlayerClass(profile.Appearance?.Sex ?? PlayerSex.Male);
            if (playerData.PlayerClass != desiredClass)
            {
                mustRecreate = true;
                reason = "性别从 " + playerData.PlayerClass + " 变成 " + desiredClass + "：已存在 PlayerData 的 PlayerClass 不可改，必须摘掉重建（旧实现同样重建）";
                return false;
            }
            playerData.Name = profile.Name;
            // A profile without a skin name keeps the current CharacterSkinName, which
            // ApplySkinMaterial then falls back to.
            if (profile.Appearance != null && profile.Appearance.HasSkinName)
            {
                playerData.CharacterSkinName = profile.Appearance.SkinName;
            }
            ApplyClothes(playerData.ComponentPlayer, profile.Appearance?.Clothes);
            ApplySkinMaterial(playerData, profile.Appearance);
            return true;
        }
        /// <summary>
        /// Unlike the remote path, a sex change here replaces the local PlayerData through
        /// ReplaceLocalPlayerData, and replaced tells the caller that previously held PlayerData
        /// references are stale.
        /// </summary>
        public bool TryApplyLocalProfile(
            PlayerProfileSnapshot profile,
            out bool replaced,
            out string reason)
        {
            replaced = false;
            reason = null;
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（客户端还没进入世界）";
                return false;
            }
            if (profile == null || !profile.HasName)
            {
                reason = "资料为空或没有名字";
                return false;
            }
            PlayerData playerData;
            if (!TryGetLocalPlayer(project, out playerData, out reason))
            {
                return false;
            }
            PlayerClass playerClass = ToPlayerClass(profile.Appearance?.Sex ?? PlayerSex.Male);
            if (playerData.PlayerClass != playerClass)
            {
                PlayerData replacement;
                // On replacement failure nothing else is applied and the reason from the
                // replacement is returned.
                if (!ReplaceLocalPlayerData(project, playerData, profile, out replacement, out reason))
                {
                    return false;
                }
                playerData = replacement;
                replaced = true;
            }
            playerData.Name = profile.Name;
            if (profile.Appearance != null && profile.Appearance.HasSkinName)
            {
                playerData.CharacterSkinName = profile.Appearance.SkinName;
            }
            ApplyClothes(playerData.ComponentPlayer, profile.Appearance?.Clothes);
            ApplySkinMaterial(playerData, profile.Appearance);
            return true;
        }

        /// <summary>
        /// Reference comparison over all avatars; TryCollectLocalPlayers and RemoveLocalPlayer use
        /// it to tell avatars from local players.
        /// </summary>
        public bool Contains(PlayerData playerData)
        {
            return playerData != null && m_avatars.Values.Any(item => ReferenceEquals(item, playerData));
        }

        /// <summary>
        /// Takes the first entry of PlayersData, not TryCollectLocalPlayers; returns true only if
        /// at least one clothing slot is non-empty, and clothes stays the empty set when there is
        /// no player.
        /// </summary>
        public bool TryCaptureLocalHostClothes(out int[][] clothes)
        {
            clothes = PlayerRecordCodec.CreateEmptyClothes();
            PlayerData player = GameManager.Project?.FindSubsystem<SubsystemPlayers>()?.PlayersData.FirstOrDefault();
            if (player?.ComponentPlayer == null)
            {
                return false;
            }
            clothes = CaptureClothes(player.ComponentPlayer);
            for (int slot = 0; slot < clothes.Length; slot++)
            {
                if (clothes[slot] != null && clothes[slot].Length > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries 24 candidates: rings of radius 4, 6 and 8 around the host, 8 directions each at
        /// 45° steps. Each goes through the engine's FindNoIntroSpawnPosition, and Vector3.Zero
        /// counts as no result.
        /// </summary>
        public bool TryResolveInitialSpawnPosition(Vector3 desired, out Vector3 position, out string reason)
        {
            position = desired;
            reason = null;
            PlayerData player = GameManager.Project?.FindSubsystem<SubsystemPlayers>()?.PlayersData.FirstOrDefault();
            if (player == null)
            {
                reason = "没有主机本机角色可供引擎出生点搜索";
                return false;
            }

            try
            {
                // With no host body the search centres on the desired point instead.
                Vector3 hostPosition = player.ComponentPlayer?.ComponentBody?.Position ?? desired;
                Vector3 nearestFallback = desired;
                bool foundNearby = false;
                for (int ring = 0; ring < 3; ring++)
                {
                    float radius = 4f + ring * 2f;
                    for (int step = 0; step < 8; step++)
                    {
                        float angle = MathUtils.Pi * 2f * step / 8f;
                        Vector3 candidate = hostPosition + radius * new Vector3(MathUtils.Cos(angle), 0f, MathUtils.Sin(angle));
                        Vector3 resolved = m_parentMethod.InvokeParentMethod<Vector3>(player, "FindNoIntroSpawnPosition", new Type[] { typeof(Vector3), typeof(bool) }, new object[] { candidate, false });
                        if (resolved == Vector3.Zero)
                        {
                            continue;
                        }
                        nearestFallback = resolved;
                        foundNearby = true;
                        Vector2 errorXZ = new Vector2(resolved.X - hostPosition.X, resolved.Z - hostPosition.Z);
                        // First result at least 2.5 horizontally from the host wins: host at
                        // (100,64,100), candidate (104,64,100) resolved to (103.5,65,100.2) lies
                        // 3.5 away and is returned.
                        if (errorXZ.Length() >= 2.5f)
                        {
                            position = resolved;
                            return true;
                        }
                    }
                }
                // When every result was closer than 2.5, the most recently resolved one is used
                // and reason explains why.
                if (foundNearby)
                {
                    position = nearestFallback;
                    reason = "引擎只找到靠近主机的落点（所有候选均 < 2.5m）";
                    return true;
                }
                reason = "引擎出生点搜索没有返回任何合法落点";
                return false;
            }
            catch (Exception exception)
            {
                reason = "引擎出生点搜索失败：" + exception.GetType().Name + " " + exception.Message;
                return false;
            }
        }

        public bool TryCreate(
            int clientId,
            string requestedName,
            string recordKey,
            NetworkPlayerRecord record,
            bool isHost,
            out string failureReason)
        {
            return TryCreate(new PlayerKey(clientId, 0), requestedName, recordKey, record, isHost, out failureReason);
        }

        /// <summary>
        /// Creation order: validate, reserve the key, build PlayerData, choose a free engine index,
        /// spawn or create the entity, suspend updateables, restore record state, enter Playing,
        /// detach from engine lists, then register in m_avatars. Any exception rolls back.
        /// </summary>
        public bool TryCreate(
            PlayerKey key,
            string requestedName,
            string recordKey,
            NetworkPlayerRecord record,
            bool isHost,
            out string failureReason)
        {
            failureReason = null;
            var project = GameManager.Project;
            if (project == null)
            {
                failureReason = "世界上没有加载中的 Project（还没进入世界）";
                return false;
            }
            if (!key.IsValid)
            {
                failureReason = "玩家键 " + key + " 非法（clientId 必须 >= 0、槽位 0.." + 3 + "）";
                return false;
            }
            // ContainsKey catches finished avatars and HashSet.Add both tests and reserves, so a
            // second call for a key still being created is rejected.
            if (m_avatars.ContainsKey(key) || !m_creating.Add(key))
            {
                failureReason = "玩家键 " + key + " 的联机角色已经存在或正在创建";
                return false;
            }

            SubsystemPlayers players = null;
            PlayerData playerData = null;
            Entity entity = null;
            try
            {
                players = project.FindSubsystem<SubsystemPlayers>(true);
                PlayerData template = players.PlayersData.FirstOrDefault();
                // A blank request becomes e.g. "NetPlayer3_1" for client 3 slot 1; longer names
                // are cut to 14 characters. A record's own Name takes priority and is not
                // shortened.
                string requested = string.IsNullOrWhiteSpace(requestedName)
                    ? "NetPlayer" + key.ClientId + "_" + key.Slot
                    : requestedName.Trim();
                if (requested.Length > 14)
                {
                    requested = requested.Substring(0, 14);
                }
                // Spawn position preference: the record's non-zero spawn, then the world's
                // non-zero global spawn, then the first local player's body position, then the
                // record's position, else zero.
                playerData = new PlayerData(project)
                {
                    Name = record?.Name ?? requested,
                    PlayerClass = record?.PlayerClass ?? PlayerClass.Male,
                    Level = record?.Level ?? 1f,
                    InputDevice = WidgetInputDevice.None,
                    SpawnPosition = record != null && record.SpawnPosition != Vector3.Zero
                        ? record.SpawnPosition
                        : (players.GlobalSpawnPosition != Vector3.Zero
                            ? players.GlobalSpawnPosition
                            : (template?.ComponentPlayer?.ComponentBody.Position ?? record?.Position ?? Vector3.Zero)),
                };
                if (!string.IsNullOrEmpty(record?.SkinName))
                {
                    playerData.CharacterSkinName = record.SkinName;
                }
                // Lowest index used by neither PlayersData nor an avatar; with 0, 1 and 3 taken
                // this gives 2. Results outside 0..3 abort creation.
                int freePlayerIndex = FindAvailablePlayerIndex(players);
                if (freePlayerIndex < 0 || freePlayerIndex >= 4)
                {
                    throw new InvalidOperationException("没有空闲的引擎玩家槽位（0.." + 3 + "），无法创建联机角色");
                }
                if (players.PlayersData.Any(item => item.PlayerIndex == freePlayerIndex)
                    || m_avatars.Values.Any(item => item.PlayerIndex == freePlayerIndex))
                {
                    throw new InvalidOperationException("挑中的远程玩家槽位 " + freePlayerIndex + " 已被占用");
                }
                // The chosen index is written into the engine's m_nextPlayerIndex before
                // AddPlayerData, and afterwards the counter is raised above the highest
                // PlayerIndex in PlayersData.
                m_parentField.ModifyParentField(players, "m_nextPlayerIndex", freePlayerIndex, typeof(SubsystemPlayers));
                players.AddPlayerData(playerData);
                RepairEnginePlayerIndexCounter(players);

                // These values only feed CreateEntity in the non-spawn path: they carry the
                // PlayerIndex and switch the intro off.
                ValuesDictionary values = new ValuesDictionary
                {
                    { "Player", new ValuesDictionary { { "PlayerIndex", playerData.PlayerIndex } } },
                    { "Intro", new ValuesDictionary { { "PlayIntro", false } } },
                };
                // The engine's initial spawn is used only on the host for a record that has not
                // yet received its initial items; that spawn supplies the engine's starting kit,
                // which is why restoring inventory is skipped below.
                bool useClientLocalInitialSpawn = isHost && record != null && !record.HasReceivedInitialItems;
                if (useClientLocalInitialSpawn)
                {
                    InvokeInitialPlayerSpawn(playerData, record.Position);
                    entity = playerData.ComponentPlayer?.Entity;
                    if (entity == null)
                    {
                        throw new InvalidOperationException("网络角色首次出生失败：PlayerData 没有 ComponentPlayer");
                    }
                    record.HasReceivedInitialItems = true;
                }
                else
                {
                    // Without a record the body is placed one block east of the spawn position.
                    entity = DatabaseManager.CreateEntity(project, playerData.GetEntityTemplateName(), values, true);
                    entity.FindComponent<ComponentBody>(true).Position = record?.Position ?? playerData.SpawnPosition + new Vector3(1f, 0f, 0f);
                    project.AddEntity(entity);
                }
                project.FindSubsystem<SubsystemUpdate>(true);
                // Updateables of avatars created with isHost false get player, input, locomotion
                // and miner suspended; with isHost true only input is suspended, so locomotion and
                // physics keep running.
                foreach (IUpdateable updateable in entity.FindComponents<IUpdateable>())
                {
                    if (!isHost)
                    {
                        if (updateable is ComponentPlayer || updateable is ComponentInput || updateable is ComponentLocomotion || updateable is ComponentMiner)
                        {
                            MultiplayerUpdateScheduling.Suspend("LanriZo.NetworkAvatar", updateable);
                        }
                    }
                    else if (updateable is ComponentInput)
                    {
                        MultiplayerUpdateScheduling.Suspend(
                            "LanriZo.NetworkAvatar",
                            updateable);
                    }
                }
                // The entity is taken out of the project's m_entities dictionary after being
                // added; Remove still checks IsAddedToProject before removing it.
                m_parentField.GetParentField<Dictionary<Entity, bool>>(project, "m_entities", typeof(Project)).Remove(entity);
                Game.IInventory inventory = playerData.ComponentPlayer?.ComponentMiner?.Inventory;
                // Runs in both paths; for a ComponentInventory it sets the visible slot count to
                // 7.
                ConfigureNetworkPlayerInventory(inventory);
                // Record inventory, crafting grid and clothes are restored only when the engine's
                // initial spawn was not used.
                if (!useClientLocalInitialSpawn)
                {
                    RestorePlayerRecordInventory(inventory, record);
                    RestorePlayerRecordCrafting(playerData.ComponentPlayer?.Entity?.FindComponent<ComponentCraftingTable>(), record);
                    ApplyClothes(playerData.ComponentPlayer, record?.Clothes);
                }
                else if (record != null)
                {
                    // 首次出生已经带上初始物品，这里只做标记。
                    record.HasReceivedInitialItems = true;
                }
                // Skin is applied in both paths; without a record the materializer falls back to
                // the PlayerData's skin name.
                ApplySkinMaterial(playerData, record?.SkinName, record?.SkinSha256);
                if (record != null)
                {
                    // A recorded health of zero or below becomes 1 so the avatar is not created
                    // dead.
                    float health = record.Health > 0f ? record.Health : 1f;
                    ApplyAuthoritativePlayerStats(
                        playerData.ComponentPlayer,
                        health,
                        record.Air,
                        record.Food,
                        record.Stamina,
                        record.Sleep,
                        record.Temperature,
                        record.Wetness,
                        record.Level);
                    ApplyPlayerRecordState(playerData.ComponentPlayer, record);
                }
                // Runs even without a record, in which case the stats slot is reset to defaults.
                ApplyPlayerRecordStats(playerData.ComponentPlayer, record?.Stats);
                // The private state machine is switched to "Playing" by name.
                var playerStateMachine = m_parentField.GetParentField<StateMachine>(playerData, "m_stateMachine", typeof(PlayerData));
                playerStateMachine.TransitionTo("Playing");

                var widgets = project.FindSubsystem<SubsystemGameWidgets>(true);
                var gameWidget = playerData.GameWidget;
                // The avatar's GameWidget is removed through the engine's non-public method, so
                // the avatar has no view of its own.
                m_parentMethod.GetInstanceMethodInfo(typeof(SubsystemGameWidgets), "RemoveGameWidget", new Type[] { typeof(GameWidget) })
                    .Invoke(widgets, new object[] { gameWidget });

                // The avatar leaves m_playersData but its ComponentPlayer stays in
                // m_componentPlayers, so PlayersData enumerations here and in the engine do not
                // see it while component-player lookups do.
                m_parentField.GetParentField<List<PlayerData>>(players, "m_playersData", typeof(SubsystemPlayers)).Remove(playerData);
                List<ComponentPlayer> componentPlayers = m_parentField.GetParentField<List<ComponentPlayer>>(players, "m_componentPlayers", typeof(SubsystemPlayers));
                if (playerData.ComponentPlayer != null && !componentPlayers.Contains(playerData.ComponentPlayer))
                {
                    componentPlayers.Add(playerData.ComponentPlayer);
                }

                // Registration happens only after every engine step succeeded, so a failed
                // creation leaves no entry in any table.
                m_avatars.Add(key, playerData);
                // Only host-created avatars get a collision watcher, which
                // RecordAuthoritativeImpulse later requires.
                if (isHost)
                {
                    ComponentBody hostBody = playerData.ComponentPlayer?.ComponentBody;
                    if (hostBody != null)
                    {
                        AttachHostCollisionWatcher(hostBody);
                    }
                }
                m_clientRecordKeys[key] = recordKey;
                int count;
                // A missing entry reads as 0, so the first avatar for a client sets the count to
                // 1.
                m_slotCountsByClient.TryGetValue(key.ClientId, out count);
                m_slotCountsByClient[key.ClientId] = count + 1;
                // Drops any snapshot state left under this key from an earlier avatar.
                ForgetRemotePosition(key);
                Log("已创建联机角色：玩家键 " + key + " · 记录键=" + PlayerIdentity.Describe(recordKey) + " · PlayerIndex=" + playerData.PlayerIndex);

                return true;
            }
            catch (Exception exception)
            {
                // Rollback removes the PlayerData from the engine list, removes the entity if it
                // is still in the project, and disposes the PlayerData; a failure here is logged
                // separately and does not replace failureReason.
                try
                {
                    if (players != null)
                    {
                        List<PlayerData> playerList = m_parentField.GetParentField<List<PlayerData>>(players, "m_playersData", typeof(SubsystemPlayers));
                        if (playerData != null)
                        {
                            playerList.Remove(playerData);
                        }
                    }
                    if (entity != null && entity.IsAddedToProject)
                    {
                        project.RemoveEntity(entity, true);
                    }
                    playerData?.Dispose();
                }
                catch (Exception rollbackException)
                {
                    m_diagnostics?.Error(m_ownerId, "回滚玩家键 " + key + " 的联机角色时又失败：" + rollbackException.GetType().Name + " " + rollbackException.Message, rollbackException);
                }
                failureReason = exception.GetType().Name + " " + exception.Message;
                m_diagnostics?.Error(m_ownerId, "创建玩家键 " + key + " 的联机角色失败（已回滚，不再重试创建）：" + failureReason, exception);
                return false;
            }
            finally
            {
                m_creating.Remove(key);
            }
        }

        /// <summary>
        /// Returns null when there is no avatar for the key.
        /// </summary>
        public NetworkPlayerRecord Capture(int clientId)
        {
            return Capture(new PlayerKey(clientId, 0));
        }

        public NetworkPlayerRecord Capture(PlayerKey key)
        {
            PlayerData playerData;
            if (!m_avatars.TryGetValue(key, out playerData))
            {
                return null;
            }
            return CapturePlayerRecord(playerData);
        }

        /// <summary>
        /// Tries slots 0..3 and returns true if any slot was removed.
        /// </summary>
        public bool RemoveClient(int clientId)
        {
            bool removed = false;
            for (int slot = 0; slot <= 3; slot++)
            {
                removed |= Remove(new PlayerKey(clientId, slot));
            }
            return removed;
        }

        public bool Remove(int clientId)
        {
            return RemoveClient(clientId);
        }

        /// <summary>
        /// Bookkeeping runs before the engine work: watcher, skin, tables, slot count, interest
        /// radius, terrain location and remote state are cleared first, so a failure in the try
        /// block still leaves the maps clean and only returns false.
        /// </summary>
        public bool Remove(PlayerKey key)
        {
            PlayerData playerData;
            if (!m_avatars.TryGetValue(key, out playerData))
            {
                return false;
            }
            // Detaching needs the body, so it happens while the PlayerData is still reachable.
            ComponentBody removedBody = playerData.ComponentPlayer?.ComponentBody;
            if (removedBody != null)
            {
                DetachHostCollisionWatcher(removedBody);
            }
            m_skinMaterializer?.Forget(playerData);
            m_avatars.Remove(key);
            m_clientRecordKeys.Remove(key);
            int count;
            // Slot count example: 2 becomes 1; 1 removes the client entry, which also drops it
            // from ClientIds.
            if (m_slotCountsByClient.TryGetValue(key.ClientId, out count))
            {
                if (count <= 1)
                {
                    m_slotCountsByClient.Remove(key.ClientId);
                }
                else
                {
                    m_slotCountsByClient[key.ClientId] = count - 1;
                }
            }
            // The reported radius is kept while another slot of the same client remains.
            if (!m_avatars.Keys.Any(item => item.ClientId == key.ClientId))
            {
                m_hostTerrainReportedInterestRadii.Remove(key.ClientId);
            }
            // 这个玩家离开 → 摘掉他的引擎地形更新位置
            Project leavingProject = GameManager.Project;
            RemoveHostTerrainUpdateLocation(leavingProject, key, playerData);
            ForgetRemotePosition(key);
            m_updateLocationDriftSinceMs.Remove(key);
            SubsystemPlayers subsystemPlayers = leavingProject?.FindSubsystem<SubsystemPlayers>();
            try
            {
                if (subsystemPlayers != null)
                {
                    m_parentField.GetParentField<List<PlayerData>>(subsystemPlayers, "m_playersData", typeof(SubsystemPlayers)).Remove(playerData);
                    List<ComponentPlayer> componentPlayers = m_parentField.GetParentField<List<ComponentPlayer>>(subsystemPlayers, "m_componentPlayers", typeof(SubsystemPlayers));
                    if (playerData.ComponentPlayer != null)
                    {
                        componentPlayers.Remove(playerData.ComponentPlayer);
                        if (playerData.ComponentPlayer.Entity != null && playerData.ComponentPlayer.Entity.IsAddedToProject)
                        {
                            leavingProject.RemoveEntity(playerData.ComponentPlayer.Entity, true);
                        }
                    }
                }
                // Disposed only after its entity has left the project.
                playerData.Dispose();
                return true;
            }
            catch (Exception exception)
            {
                m_diagnostics?.Error(m_ownerId, "移除玩家键 " + key + " 的联机角色失败：", exception);
                return false;
            }
        }

        /// <summary>
        /// Releases the handles held here without removing entities, then unbinds the project
        /// events and clears the cached list so the next EnsureAvatarsInComponentPlayers binds to
        /// the new project.
        /// </summary>
        public void ForgetAll()
        {
            m_skinMaterializer?.ForgetAll();
            // 世界退出时由引擎/GameWidget 负责清理；这里只放弃 Mod 持有的句柄。
            m_avatars.Clear();
            DetachAllHostCollisionWatchers();
            m_hostImpulseStates.Clear();
            m_preserveCollisionVelocityUntilMs.Clear();
            m_clientRecordKeys.Clear();
            m_creating.Clear();
            m_slotCountsByClient.Clear();
            m_hostTerrainReportedInterestRadii.Clear();
            m_hostTerrainLocations.Clear();
            m_updateLocationDriftSinceMs.Clear();
            m_reportedOnce.Clear();
            m_remotePositions.Clear();
            UnbindComponentPlayersProjectEvents();
            m_componentPlayersOwner = null;
            m_componentPlayersList = null;
        }

        /// <summary>玩家端上报的兴趣半径（区块）。
        /// 主机只写这一处；下一次 ApplyTerrainUpdateLocations 读到它。</summary>
        public void SetReportedInterestRadius(int clientId, int radius)
        {
            // Client id 0 and below are rejected; an out-of-range radius is rejected too, and the
            // previously stored radius stays in force.
            if (clientId <= 0)
            {
                ReportProblemOnce("terrain-interest-bad-client:" + clientId, "收到非法 clientId=" + clientId + " 的兴趣半径上报 → 丢弃（不拿它去算地形可见范围）");
                return;
            }
            if (radius < 1 || radius > MaximumTerrainInterestRadius)
            {
                ReportProblemOnce("terrain-interest-bad-radius:" + clientId, "玩家端 clientId=" + clientId + " 上报的兴趣半径 " + radius + " 非法（合法范围 1.." + MaximumTerrainInterestRadius + "）→ 不收，保留上一次的值");
                return;
            }
            int previous;
            // A missing entry reads as 0, so the first valid report is always logged.
            m_hostTerrainReportedInterestRadii.TryGetValue(clientId, out previous);
            m_hostTerrainReportedInterestRadii[clientId] = radius;
            if (previous != radius)
            {
                Log("玩家端 clientId=" + clientId + " 上报兴趣半径 " + radius + " 区块 → 它周围的引擎地形可见范围 = " + (radius * 16f) + "（旧实现 remoteVisibility = radius * 16f）");
            }
        }
        /// <summary>维护引擎地形更新位置。
        /// 主机：把每个联机角色的 ComponentBody 位置挂成它 PlayerIndex 的更新位置（兴趣半径取该客户端上报的值，
        /// 未上报时按本机可见范围推算），否则这些角色周围不会加载地形。
        /// 玩家端：摘掉化身的更新位置，只为本机角色挂更新位置。</summary>
        public void ApplyTerrainUpdateLocations(bool isHost)
        {
            // Called with the role each tick; both branches leave quietly, with one-time warnings,
            // when there is no project or TerrainUpdater.
            Project project = GameManager.Project;
            if (project == null)
            {
                ReportProblemOnce("terrain-locations-no-project", "还没有加载中的 Project（没进世界）→ 本帧不维护地形更新位置");
                return;
            }
            SubsystemTerrain subsystemTerrain = project.FindSubsystem<SubsystemTerrain>();
            if (subsystemTerrain?.TerrainUpdater == null)
            {
                ReportProblemOnce("terrain-locations-no-updater", "找不到 SubsystemTerrain.TerrainUpdater → 无法维护地形更新位置（联机角色周围不会生成地形）");
                return;
            }
            // The client branch unhooks avatar indices every call and clears the host tables, so
            // locations are only ever kept for local players here.
            if (!isHost)
            {
                // 玩家端：化身不挂更新位置
                foreach (PlayerData player in m_avatars.Values.ToArray())
                {
                    // A null player makes the lifted comparison false, so it is skipped.
                    if (player?.PlayerIndex >= 0) subsystemTerrain.TerrainUpdater.RemoveUpdateLocation(player.PlayerIndex);
                }
                m_hostTerrainLocations.Clear();
                m_updateLocationDriftSinceMs.Clear();

                // 玩家端：为每个本机角色按其 PlayerIndex 挂更新位置
                var localPlayers = new List<PlayerData>(4);
                bool localTooMany;
                string localPlayersReason;
                if (!TryCollectLocalPlayers(project, localPlayers, out localTooMany, out localPlayersReason) || localPlayers.Count == 0)
                {
                    ReportProblemOnce("terrain-locations-no-local-player", "local player not found (PlayersData has no non-network avatar): " + localPlayersReason + " -> local terrain will not update");
                    return;
                }
                if (localTooMany)
                {
                    ReportProblemOnce("terrain-locations-too-many-local", localPlayersReason + "（地形只为本机槽位 0.." + 3 + " 维护）");
                }
                // Local locations use the sky visibility for both the visibility range and the
                // content distance.
                float localVisibility = ResolveVisibility(project);
                for (int slot = 0; slot < localPlayers.Count; slot++)
                {
                    PlayerData localPlayer = localPlayers[slot];
                    if (localPlayer.PlayerIndex < 0)
                    {
                        ReportProblemOnce("terrain-locations-local-index:" + slot, "本机玩家槽位 " + slot + " 还没有引擎玩家槽位（PlayerIndex=" + localPlayer.PlayerIndex + "）→ 这个本机角色的地形不会更新");
                        continue;
                    }
                    if (localPlayer.ComponentPlayer?.ComponentBody == null)
                    {
                        ReportProblemOnce("terrain-locations-local-body:" + slot, "本机玩家槽位 " + slot + " has no ComponentBody yet -> this local player's terrain will not update");
                        continue;
                    }
                    subsystemTerrain.TerrainUpdater.SetUpdateLocation(localPlayer.PlayerIndex, localPlayer.ComponentPlayer.ComponentBody.Position.XZ, localVisibility, localVisibility);
                }
                return;
            }

            // Default radius used for avatars whose client has not reported one.
            float visibility = ResolveVisibility(project);
            int interestRadius = GetTerrainInterestRadius(visibility);
            long nowMs = (long)(Time.RealTime * 1000d);
            var hostLocalPlayers = new List<PlayerData>(4);
            string hostLocalReason;
            // The result is not checked; on failure the list stays empty and the collision check
            // below finds nothing.
            TryCollectLocalPlayers(project, hostLocalPlayers, out _, out hostLocalReason);
            // 遍历快照：循环中不改化身表
            foreach (KeyValuePair<PlayerKey, PlayerData> entry in m_avatars.ToArray())
            {
                // The loop runs over a copy of the avatar table, so it can touch engine state
                // without changing the table under enumeration.
                PlayerKey key = entry.Key;
                PlayerData player = entry.Value;
                if (player?.ComponentPlayer?.ComponentBody == null)
                {
                    ReportProblemOnce("terrain-locations-avatar-body:" + key, "联机角色 " + key + " 还没有 ComponentBody → 本帧不给它挂地形更新位置");
                    continue;
                }
                Vector3 position = player.ComponentPlayer.ComponentBody.Position;
                // Without an engine index no location can be set; only drift against the last
                // stored location is tracked.
                if (player.PlayerIndex < 0)
                {
                    ReportProblemOnce("terrain-locations-avatar-index:" + key, "联机角色 " + key + " 没有引擎玩家槽位（PlayerIndex=" + player.PlayerIndex + "）→ 本帧不给它挂地形更新位置");
                    NoteUpdateLocationDrift(key, position, nowMs);
                    continue;
                }
                // Engine update locations are keyed by PlayerIndex, so an avatar sharing a local
                // player's index would overwrite that player's location.
                bool collidesWithLocal = false;
                for (int localIndex = 0; localIndex < hostLocalPlayers.Count; localIndex++)
                {
                    PlayerData localPlayer = hostLocalPlayers[localIndex];
                    if (localPlayer != null && localPlayer.PlayerIndex == player.PlayerIndex && !ReferenceEquals(localPlayer, player))
                    {
                        collidesWithLocal = true;
                        break;
                    }
                }
                if (collidesWithLocal)
                {
                    ReportProblemOnce("terrain-locations-index-local:" + key,
                        "联机角色 " + key + " 的 PlayerIndex=" + player.PlayerIndex + " 与本机玩家相同 → 两条地形更新位置会互相覆盖（引擎按 PlayerIndex 索引）；主机可能只在其中一方周围加载地形");
                }
                // 两个联机角色共用同一 PlayerIndex 时报出来
                foreach (KeyValuePair<PlayerKey, PlayerData> duplicateEntry in m_avatars)
                {
                    // Pairwise check over all avatars; only the first clash per key is reported,
                    // once.
                    if (duplicateEntry.Key != key && duplicateEntry.Value?.PlayerIndex == player.PlayerIndex)
                    {
                        ReportProblemOnce("terrain-locations-index-duplicate:" + key,
                            "联机角色 " + key + " 与 " + duplicateEntry.Key + " 共用 PlayerIndex=" + player.PlayerIndex + " → 后写的那条会覆盖前者，主机不会同时在这两个角色周围加载地形");
                        break;
                    }
                }
                int reportedRadius;
                bool hasReportedInterestRadius = m_hostTerrainReportedInterestRadii.TryGetValue(key.ClientId, out reportedRadius);
                // Reported radii are clamped again: a stored 40 would become 32; unreported
                // clients use the default.
                int chunkInterestRadius = hasReportedInterestRadius ? Math.Max(1, Math.Min(MaximumTerrainInterestRadius, reportedRadius)) : interestRadius;
                TerrainSyncRange.Distances(chunkInterestRadius, out float visibilityRange, out float contentDistance);
                HostTerrainLocation previousLocation;
                bool hadPreviousLocation = m_hostTerrainLocations.TryGet(key, out previousLocation);
                // When the engine index changed, the old index's location is removed before the
                // new one is set, so no stale second location remains.
                if (hadPreviousLocation && previousLocation.PlayerIndex != player.PlayerIndex)
                {
                    subsystemTerrain.TerrainUpdater.RemoveUpdateLocation(previousLocation.PlayerIndex);
                    LogRateLimited("terrain-locations-index:" + key,
                        "联机角色 " + key + " 的引擎玩家槽位从 PlayerIndex=" + previousLocation.PlayerIndex + " 变成 " + player.PlayerIndex + " → 先摘掉旧槽位的更新位置，再在新区块挂新的（不留第二条）",
                        UpdateLocationLogIntervalMs);
                }
                // The table is updated and the engine location set every tick, even when
                // unchanged; changed only decides whether the move is logged.
                bool changed = m_hostTerrainLocations.Apply(key, player.PlayerIndex, position.XZ, chunkInterestRadius, contentDistance);
                subsystemTerrain.TerrainUpdater.SetUpdateLocation(player.PlayerIndex, position.XZ, visibilityRange, contentDistance);
                if (!hadPreviousLocation)
                {
                    LogOnce("terrain-locations-applied:" + key + ":" + chunkInterestRadius, "已给联机角色 " + key + " 挂引擎地形更新位置：PlayerIndex=" + player.PlayerIndex + " · 兴趣半径 " + chunkInterestRadius + " 区块（" + (hasReportedInterestRadius ? "客户端上报" : "主机默认：客户端尚未上报") + "）· 可见范围 " + visibilityRange + "（= radius * 16f）· 内容距离 " + contentDistance + "（跟随可见范围；旧实现硬编码 64）· 区块 " + HostTerrainLocationTable.ChunkOf(position.XZ));
                }
                else if (changed)
                {
                    LogRateLimited("terrain-locations-move:" + key,
                        "联机角色 " + key + " 的地形更新位置跟随到区块 " + HostTerrainLocationTable.ChunkOf(position.XZ) + "（PlayerIndex=" + player.PlayerIndex + " · 兴趣半径 " + chunkInterestRadius + " · 内容距离 " + contentDistance + " · 累计移动 " + m_hostTerrainLocations.Moves + " 次；角色 ComponentBody 与更新位置同点，不偏离）",
                        UpdateLocationLogIntervalMs);
                }
                // A successful set ends any drift window for this key.
                m_updateLocationDriftSinceMs.Remove(key);
            }
        }

        /// <summary>
        /// Clamps the engine-derived radius to 1..32 chunks.
        /// </summary>
        public int GetTerrainInterestRadius(float visibility)
        {
            // 这是主机给新联机角色挂引擎更新位置时的「默认半径」—— 玩家端没上报过时用它。
            int radius = TerrainSyncRange.RadiusForVisibility(visibility);
            return Math.Max(1, Math.Min(MaximumTerrainInterestRadius, radius));
        }

        /// <summary>
        /// Slot 0 is the non-avatar player with the lowest PlayerIndex; it also requires a body, so
        /// a player that has not spawned yet fails with a reason.
        /// </summary>
        public bool TryGetLocalPlayer(Project project, out PlayerData localPlayer, out string reason)
        {
            localPlayer = null;
            var candidates = new List<PlayerData>(4);
            bool tooMany;
            if (!TryCollectLocalPlayers(project, candidates, out tooMany, out reason) || candidates.Count == 0)
            {
                return false;
            }
            localPlayer = candidates[0];
            if (localPlayer.ComponentPlayer?.ComponentBody == null)
            {
                reason = "本机玩家（PlayersData 里不是联机角色的那一条）还没有 ComponentPlayer/ComponentBody";
                return false;
            }
            return true;
        }

        /// <summary>本机第 slot 个角色。slot 0 与 TryGetLocalPlayer 等价。</summary>
        public bool TryGetLocalPlayer(Project project, int slot, out PlayerData localPlayer, out string reason)
        {
            // The slot is validated before enumeration; slots past the local count fail with the
            // actual count in the reason.
            localPlayer = null;
            if (!PlayerEditSync.TryValidateSlot(slot, out reason))
            {
                return false;
            }
            var candidates = new List<PlayerData>(4);
            bool tooMany;
            if (!TryCollectLocalPlayers(project, candidates, out tooMany, out reason))
            {
                return false;
            }
            if (slot >= candidates.Count)
            {
                reason = "本机只有 " + candidates.Count + " 个角色（没有槽位 " + slot + "）";
                return false;
            }
            localPlayer = candidates[slot];
            if (localPlayer.ComponentPlayer?.ComponentBody == null)
            {
                reason = "本机槽位 " + slot + " 还没有 ComponentPlayer/ComponentBody";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects PlayersData entries that are not avatars, sorts them by PlayerIndex and keeps
        /// at most four: indices 3, 0, 5, 1, 2 become 0, 1, 2, 3 and 5 is dropped with tooMany set.
        /// </summary>
        public bool TryCollectLocalPlayers(Project project, List<PlayerData> target, out bool tooMany, out string reason)
        {
            tooMany = false;
            reason = null;
            if (target == null)
            {
                reason = "调用方没有给本机角色列表";
                return false;
            }
            target.Clear();
            SubsystemPlayers players = project?.FindSubsystem<SubsystemPlayers>();
            if (players == null)
            {
                reason = "世界里找不到 SubsystemPlayers";
                return false;
            }
            foreach (PlayerData item in players.PlayersData)
            {
                if (item != null && !Contains(item))
                {
                    target.Add(item);
                }
            }
            // 按引擎 PlayerIndex 排序，槽位 0 是 PlayerIndex 最小的本机角色。
            target.Sort(delegate (PlayerData left, PlayerData right) { return left.PlayerIndex.CompareTo(right.PlayerIndex); });
            // An empty result still returns true with this reason, so callers must check Count as
            // well.
            if (target.Count == 0 && reason == null)
            {
                reason = "PlayersData 里除了 " + m_avatars.Count + " 个联机角色以外没有任何角色";
            }
            // 本机角色数超过引擎/协议上限时只取前 4 个。
            if (target.Count > 4)
            {
                tooMany = true;
                // The counter rises only on the transition into the too-many state, not on every
                // call while it lasts.
                if (!m_tooManyLocalSlotsActive)
                {
                    m_tooManyLocalSlotsActive = true;
                    TooManyLocalSlots++;
                }
                reason = "本机角色数 " + target.Count + " 超过引擎/协议上限 " + 4
                    + "（SubsystemPlayers.MaxPlayers）；只取 PlayerIndex 最小的 " + 4
                    + " 个作为槽位 0.." + 3 + "，多出来的角色不会被同步";
                target.RemoveRange(4, target.Count - 4);
            }
            else
            {
                m_tooManyLocalSlotsActive = false;
            }
            return true;
        }

        /// <summary>
        /// Edge flag for TooManyLocalSlots; reset whenever four or fewer local players are found.
        /// </summary>
        private bool m_tooManyLocalSlotsActive;

        /// <summary>移除下载世界带来的本机角色副本。
        /// 走引擎自己的删除路径 SubsystemPlayers.RemovePlayerData，随后重置它的统计槽位并摘掉它的地形更新位置。</summary>
        public bool RemoveLocalPlayer(Project project, PlayerData playerData, out string reason)
        {
            // Checks run in order: project, null, avatar (refused), subsystem, membership. A
            // PlayerData already gone from PlayersData is not removed twice.
            reason = null;
            if (project == null)
            {
                reason = "没有加载中的 Project（世界已卸载）";
                return false;
            }
            if (playerData == null)
            {
                reason = "要移除的本机角色为 null";
                return false;
            }
            if (Contains(playerData))
            {
                reason = "PlayerData 是本机的联机化身（远端角色），不是下载来的本机角色副本；远端化身必须走 Remove(PlayerKey)";
                return false;
            }
            SubsystemPlayers subsystemPlayers = project.FindSubsystem<SubsystemPlayers>();
            if (subsystemPlayers == null)
            {
                reason = "世界里找不到 SubsystemPlayers";
                return false;
            }
            if (!subsystemPlayers.PlayersData.Contains(playerData))
            {
                reason = "PlayerData 已经不在 PlayersData 里（可能已被引擎移除）→ 不重复删除";
                return false;
            }
            // Index and name are read before RemovePlayerData so the stats reset, terrain removal
            // and logs use the values from before the call.
            int removedIndex = playerData.PlayerIndex;
            string removedName = playerData.Name ?? string.Empty;
            try
            {
                subsystemPlayers.RemovePlayerData(playerData);
                string statsReason;
                // A failed stats reset only warns; the removal still counts as done.
                if (!ResetLocalPlayerStatsSlot(removedIndex, out statsReason))
                {
                    m_diagnostics?.Warn(m_ownerId, "已移除下载世界带来的主机角色副本「" + removedName + "」（PlayerIndex=" + removedIndex + "），但它的统计槽位重置失败：" + statsReason + "（该索引可能残留下载来的主机统计）");
                }
                // 引擎地形的更新位置必须点名摘掉
                project.FindSubsystem<SubsystemTerrain>()?.TerrainUpdater?.RemoveUpdateLocation(removedIndex);
                Log("已移除下载世界带来的主机角色副本：名字=" + removedName + " · PlayerIndex=" + removedIndex + " · 删除路径=SubsystemPlayers.RemovePlayerData（GameWidget / 实体 / 相机随 PlayerRemoved 摘除）· 统计槽位已重置 · 地形更新位置已摘除");
                return true;
            }
            catch (Exception exception)
            {
                reason = exception.GetType().Name + " " + exception.Message;
                m_diagnostics?.Error(m_ownerId, "移除下载世界带来的主机角色副本「" + removedName + "」（PlayerIndex=" + removedIndex + "）失败：" + reason, exception);
                return false;
            }
        }

        // 把该 PlayerIndex 的统计重置为默认值（并清空死亡记录）
        private bool ResetLocalPlayerStatsSlot(int playerIndex, out string reason)
        {
            // Builds defaults from a fresh PlayerStats, drops the serialized death-record entry so
            // applying it cannot restore records, clears the existing death-record list, then
            // applies the defaults.
            reason = null;
            if (playerIndex < 0)
            {
                reason = "PlayerIndex=" + playerIndex + " 非法";
                return false;
            }
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project";
                return false;
            }
            SubsystemPlayerStats statsSubsystem = project.FindSubsystem<SubsystemPlayerStats>();
            if (statsSubsystem == null)
            {
                reason = "世界没有 SubsystemPlayerStats";
                return false;
            }
            PlayerStats playerStats = statsSubsystem.GetPlayerStats(playerIndex);
            PlayerStatsSnapshot freshDefaults = PlayerStatsSnapshot.Capture(new PlayerStats());
            freshDefaults.Values.Remove("DeathRecordsString");
            ClearPlayerDeathRecords(playerStats);
            freshDefaults.ApplyTo(playerStats);
            return true;
        }

        // 当前的本机角色数；TooManyLocalSlots 是历史累计的边沿计数，不能用来判定有没有角色。
        public int CountLocalPlayers(Project project)
        {
            // Returns 0 when enumeration fails; a list that had to be capped counts as 4.
            var candidates = new List<PlayerData>(4);
            bool tooMany;
            string reason;
            if (!TryCollectLocalPlayers(project, candidates, out tooMany, out reason))
            {
                return 0;
            }
            return candidates.Count;
        }
        private float ResolveVisibility(Project project)
        {
            // Without a sky subsystem the visibility falls back to 64.
            SubsystemSky sky = project.FindSubsystem<SubsystemSky>();
            if (sky == null)
            {
                ReportProblemOnce("terrain-locations-no-sky", "找不到 SubsystemSky → 可见范围按旧实现的兜底值 64 使用");
                return 64f;
            }
            return sky.VisibilityRange;
        }

        private void ReportProblemOnce(string key, string message)
        {
            // HashSet.Add returns false for a known key, so each key is reported only once until
            // ForgetAll.
            if (!m_reportedOnce.Add(key)) return;
            m_diagnostics?.Warn(m_ownerId, message);
        }

        private void LogOnce(string key, string message)
        {
            if (!m_reportedOnce.Add(key)) return;
            Log(message);
        }

        private void LogRateLimited(string key, string message, long intervalMs)
        {
            // The first call for a key always logs; with a 5000 ms interval a repeat at 3000 ms is
            // dropped and one at 5000 ms is logged.
            long now = (long)(Time.RealTime * 1000d);
            long previous;
            if (m_lastRateLimitedLogMs.TryGetValue(key, out previous) && now - previous < intervalMs) return;
            m_lastRateLimitedLogMs[key] = now;
            Log(message);
        }

        private void NoteUpdateLocationDrift(PlayerKey key, Vector3 position, long nowMs)
        {
            HostTerrainLocation stored;
            // Without a stored location there is nothing to compare against.
            if (!m_hostTerrainLocations.TryGet(key, out stored)) return;
            ChunkKey cornerChunk = HostTerrainLocationTable.ChunkOf(position.XZ);
            int drift = HostTerrainLocationTable.ChunkDistance(cornerChunk, stored.Chunk);
            // Example with threshold 8: drift 9 at 0 ms starts the window, 1500 ms stays quiet,
            // 2100 ms logs; drift back to 8 or below clears the window.
            if (drift <= UpdateLocationDriftChunkThreshold)
            {
                m_updateLocationDriftSinceMs.Remove(key);
                return;
            }
            long firstSeen;
            if (!m_updateLocationDriftSinceMs.TryGetValue(key, out firstSeen))
            {
                m_updateLocationDriftSinceMs[key] = nowMs;
                return;
            }
            if (nowMs - firstSeen < UpdateLocationDriftWarningMs) return;
            LogRateLimited("terrain-locations-drift:" + key, "联机角色 " + key + " 的 ComponentBody 在区块 " + cornerChunk + "，而它的引擎地形更新位置还停在 " + stored.Chunk + "（相距 " + drift + " 区块 > " + UpdateLocationDriftChunkThreshold + "）已超过 " + ((nowMs - firstSeen) / 1000) + " 秒 → 主机不会在它周围加载地形（检查这个角色有没有拿到 PlayerIndex / ComponentBody；正常路径每 tick 都会刷新到同一点）", UpdateLocationLogIntervalMs);
        }

        private void RemoveHostTerrainUpdateLocation(Project project, PlayerKey key, PlayerData playerData)
        {
            // The table entry is removed even when no engine call follows.
            HostTerrainLocation stored;
            bool hadLocation = m_hostTerrainLocations.TryGet(key, out stored);
            m_hostTerrainLocations.Remove(key);
            if (!hadLocation) return;
            // The stored index is preferred; the PlayerData's index is the fallback, and a
            // negative result means nothing to remove.
            int playerIndex = stored.PlayerIndex >= 0 ? stored.PlayerIndex : playerData?.PlayerIndex ?? -1;
            if (playerIndex < 0) return;
            TerrainUpdater updater = project?.FindSubsystem<SubsystemTerrain>()?.TerrainUpdater;
            if (updater == null)
            {
                ReportProblemOnce("terrain-locations-remove-no-updater:" + key, "联机角色 " + key + " 离开时找不到 TerrainUpdater（世界正在卸载）→ 它的引擎地形更新位置（PlayerIndex=" + playerIndex + "）没有显式摘除；引擎会随这个世界一起丢掉它");
                return;
            }
            updater.RemoveUpdateLocation(playerIndex);
            Log("联机角色 " + key + " 离开 → 已摘掉它的引擎地形更新位置（PlayerIndex=" + playerIndex + " · 区块 " + stored.Chunk + "）；主机不再为它加载地形");
        }

        public int RemotePositionCount
        {
            get { return m_remotePositions.Count; }
        }

        /// <summary>
        /// These diagnostic counters only ever increase; ForgetAll does not reset them.
        /// </summary>
        public long RemotePositionsApplied
        {
            get;
            private set;
        }

        public long RemotePositionsSkipped
        {
            get;
            private set;
        }

        public long RemotePositionsSkippedOwn
        {
            get;
            private set;
        }

        /// <summary>本机槽位 0 角色的位置快照。只在主线程调用；失败原因写进 reason。</summary>
        public bool TryCaptureLocalPlayerPosition(int serverTick, out PlayerPositionSnapshot snapshot, out string reason)
        {
            // Returns the first captured entry, which belongs to the lowest slot whose capture
            // succeeded.
            snapshot = default(PlayerPositionSnapshot);
            var entries = new List<PlayerPositionEntry>(4);
            if (CaptureLocalPlayerPositions(serverTick, entries, out reason) == 0)
                return false;
            snapshot = entries[0].Snapshot;
            return true;
        }

        // 本机全部角色的位置条目（每个槽位至多一条，槽位 0 与 TryCaptureLocalPlayerPosition 等价）。
        // 只在主线程调用；批次为空时 reason 说明原因。
        public int CaptureLocalPlayerPositions(int serverTick, List<PlayerPositionEntry> target, out string reason)
        {
            // The caller's list is cleared, then filled with one entry per local slot keyed (0,
            // slot), with move velocity and without any authority impulse.
            reason = null;
            if (target == null)
            {
                reason = "调用方没有给批次容器";
                return 0;
            }
            target.Clear();
            var project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（还没进世界）";
                return 0;
            }
            var localPlayers = new List<PlayerData>(4);
            bool tooMany;
            if (!TryCollectLocalPlayers(project, localPlayers, out tooMany, out reason) || localPlayers.Count == 0)
            {
                return 0;
            }
            if (tooMany) ReportProblemOnce("position-local-too-many", reason);
            int count = 0;
            for (int slot = 0; slot < localPlayers.Count; slot++)
            {
                PlayerPositionSnapshot snapshot;
                string slotReason;
                if (!TryCapturePlayerPosition(localPlayers[slot], serverTick, includeMoveVelocity: true, includeAuthorityImpulse: false, out snapshot, out slotReason))
                {
                    // A failing slot is skipped, so later slots still go out.
                    ReportProblemOnce("position-local-slot:" + slot, "本机槽位 " + slot + " 的位置快照取不到（" + slotReason + "）→ 本拍跳过它（不拿别的位置顶替）");
                    continue;
                }
                target.Add(new PlayerPositionEntry(new PlayerKey(0, slot), in snapshot));
                count++;
                // Counts entries that carry a move velocity.
                MoveVelocitySent++;
            }
            return count;
        }

        public long AuthorityImpulsesCaptured
        {
            get;
            private set;
        }

        public long ExplicitImpulsesCaptured
        {
            get;
            private set;
        }

        public long CollisionImpulsesCaptured
        {
            get;
            private set;
        }

        public long AuthorityImpulsesApplied
        {
            get;
            private set;
        }

        public long MoveVelocitySent
        {
            get;
            private set;
        }

        public long MoveVelocityApplied
        {
            get;
            private set;
        }

        public long FlyVelocityDriven
        {
            get;
            private set;
        }

        public long StandingBodySnapshots
        {
            get;
            private set;
        }

        public long BoatStandingSkips
        {
            get;
            private set;
        }

        public long StandingMountFlagSnaps
        {
            get;
            private set;
        }

        public long LadderExitSnaps
        {
            get;
            private set;
        }
        public long ComponentPlayersRestored
        {
            get { return m_componentPlayersRestored; }
        }

        // 主机：收集联机角色身上由主机施加的冲量（显式冲量 + 与其他生物的碰撞），随下一批位置快照发出。
        public void CaptureHostAuthorityImpulses()
        {
            // Per avatar body, per tick: add growth of the engine's pending impulse, add a
            // throttled share of strong collisions, cap the total at 25, and when it is large
            // enough open a 100 ms window that stops steering from overwriting the body's
            // velocity.
            foreach (KeyValuePair<PlayerKey, PlayerData> item in m_avatars)
            {
                ComponentBody body = item.Value?.ComponentPlayer?.ComponentBody;
                if (body == null)
                {
                    continue;
                }
                HostImpulseState state;
                if (!m_hostImpulseStates.TryGetValue(body, out state))
                {
                    state = new HostImpulseState();
                    m_hostImpulseStates.Add(body, state);
                }
                try
                {
                    Vector3 pending = m_parentField.GetParentField<Vector3>(body, "m_totalImpulse", typeof(ComponentBody));
                    // Threshold 0.0001 squared is a length of 0.01. A pending (0,0,3) seen first
                    // adds 3; the same value next tick adds nothing; growth to (0,0,5) adds
                    // (0,0,2).
                    if (pending.LengthSquared() > 0.0001f)
                    {
                        Vector3 delta = state.PendingObserved ? pending - state.LastPending : pending;
                        if (delta.LengthSquared() > 0.0001f)
                        {
                            state.Accumulated += delta;
                            ExplicitImpulsesCaptured++;
                        }
                        state.LastPending = pending;
                        state.PendingObserved = true;
                    }
                    else
                    {
                        // Once the engine clears its pending impulse, the baseline resets, so a
                        // new impulse is counted in full.
                        state.LastPending = Vector3.Zero;
                        state.PendingObserved = false;
                    }
                }
                catch (Exception exception)
                {
                    ReportProblemOnce("authority-impulse-read", "读取 ComponentBody.m_totalImpulse 失败（" + exception.GetType().Name + ": " + exception.Message + "）；不会从普通速度变化猜击退");
                }
                long nowMs = (long)(Time.RealTime * 1000d);
                bool relevantCollision;
                // Only collisions flagged by the watcher (bodies with a player or creature
                // component) count; Y is dropped while standing, and a change needs length 0.8
                // (0.64 squared) to be kept.
                if (m_hostRelevantCollisionThisFrame.TryGetValue(body, out relevantCollision) && relevantCollision)
                {
                    Vector3 collisionChange = body.CollisionVelocityChange;
                    if (body.StandingOnValue.HasValue)
                    {
                        collisionChange.Y = 0f;
                    }
                    if (collisionChange.LengthSquared() >= 0.64f)
                    {
                        state.CollisionPending = collisionChange;
                    }
                }
                m_hostRelevantCollisionThisFrame.Remove(body);
                // At most one collision impulse per 120 ms, worth half the change and capped at
                // 1.5: a change of (4,0,0) halves to (2,0,0) and is scaled to (1.5,0,0).
                if (nowMs - state.LastCollisionSentMs >= 120L && state.CollisionPending.LengthSquared() >= 0.64f)
                {
                    Vector3 collisionImpulse = 0.5f * state.CollisionPending;
                    float collisionLength = collisionImpulse.Length();
                    if (collisionLength > 1.5f)
                    {
                        collisionImpulse *= 1.5f / collisionLength;
                    }
                    state.Accumulated += collisionImpulse;
                    CollisionImpulsesCaptured++;
                    state.CollisionPending = Vector3.Zero;
                    state.LastCollisionSentMs = nowMs;
                }
                // Caps the total length at 25: a total of length 50 is halved.
                float accumulatedLength = state.Accumulated.Length();
                if (accumulatedLength > 25f)
                {
                    state.Accumulated *= 25f / accumulatedLength;
                }
                // Above length 0.5 the preserve window is set or extended to 100 ms from now.
                if (state.Accumulated.LengthSquared() > 0.25f)
                {
                    m_preserveCollisionVelocityUntilMs[item.Key] = nowMs + 100L;
                    AuthorityImpulsesCaptured++;
                }
            }
            // Expired deadlines are gathered first and removed afterwards, since the dictionary
            // cannot change while enumerated.
            m_hostImpulseKeyScratch.Clear();
            foreach (KeyValuePair<PlayerKey, long> item in m_preserveCollisionVelocityUntilMs)
            {
                if (item.Value < (long)(Time.RealTime * 1000d))
                {
                    m_hostImpulseKeyScratch.Add(item.Key);
                }
            }
            for (int index = 0; index < m_hostImpulseKeyScratch.Count; index++)
            {
                m_preserveCollisionVelocityUntilMs.Remove(m_hostImpulseKeyScratch[index]);
            }
        }

        // 主机：记录一次对联机角色施加的权威冲量（如攻击击退）。
        public bool RecordAuthoritativeImpulse(ComponentBody body, Vector3 impulse)
        {
            // Accepts only finite, non-trivial impulses on bodies watched by
            // AttachHostCollisionWatcher, which means avatars created with isHost true.
            if (body == null || !float.IsFinite(impulse.X) || !float.IsFinite(impulse.Y) || !float.IsFinite(impulse.Z)
                || impulse.LengthSquared() <= 0.0001f || !m_hostCollisionHandlers.ContainsKey(body))
            {
                return false;
            }
            HostImpulseState state;
            if (!m_hostImpulseStates.TryGetValue(body, out state))
            {
                state = new HostImpulseState();
                m_hostImpulseStates.Add(body, state);
            }
            state.Accumulated += impulse;
            try
            {
                // The pending baseline is re-read now, so the next CaptureHostAuthorityImpulses
                // only adds pending growth beyond this moment.
                state.LastPending = m_parentField.GetParentField<Vector3>(body, "m_totalImpulse", typeof(ComponentBody));
                state.PendingObserved = true;
            }
            catch (Exception exception)
            {
                ReportProblemOnce("authority-impulse-baseline", "读取攻击后的 ComponentBody.m_totalImpulse 基线失败（" + exception.GetType().Name + ": " + exception.Message + "）；后续仅按可观测差值计数");
                state.PendingObserved = false;
            }
            float accumulatedLength = state.Accumulated.Length();
            if (accumulatedLength > 25f)
            {
                state.Accumulated *= 25f / accumulatedLength;
            }
            ExplicitImpulsesCaptured++;
            AuthorityImpulsesCaptured++;
            // The key is found by scanning the avatars for this body.
            m_preserveCollisionVelocityUntilMs[FindKey(body)] = (long)(Time.RealTime * 1000d) + 100L;
            return true;
        }

        /// <summary>
        /// Linear scan by reference; returns default(PlayerKey) when no avatar owns the body.
        /// </summary>
        private PlayerKey FindKey(ComponentBody body)
        {
            foreach (KeyValuePair<PlayerKey, PlayerData> item in m_avatars)
            {
                if (ReferenceEquals(item.Value?.ComponentPlayer?.ComponentBody, body))
                {
                    return item.Key;
                }
            }
            return default(PlayerKey);
        }

        /// <summary>
        /// Idempotent per body; the handler closes over the body and flags a collision only when
        /// the other entity has a player or creature component.
        /// </summary>
        private void AttachHostCollisionWatcher(ComponentBody body)
        {
            if (m_hostCollisionHandlers.ContainsKey(body))
            {
                return;
            }
            Action<ComponentBody> handler = delegate (ComponentBody other)
            {
                if (other?.Entity == null)
                {
                    return;
                }
                if (other.Entity.FindComponent<ComponentPlayer>() == null && other.Entity.FindComponent<ComponentCreature>() == null)
                {
                    return;
                }
                m_hostRelevantCollisionThisFrame[body] = true;
            };
            body.CollidedWithBody += handler;
            m_hostCollisionHandlers.Add(body, handler);
        }

        /// <summary>
        /// Unsubscribes with the stored delegate instance and drops the body's impulse state and
        /// pending collision flag.
        /// </summary>
        private void DetachHostCollisionWatcher(ComponentBody body)
        {
            Action<ComponentBody> handler;
            if (!m_hostCollisionHandlers.TryGetValue(body, out handler))
            {
                return;
            }
            body.CollidedWithBody -= handler;
            m_hostCollisionHandlers.Remove(body);
            m_hostImpulseStates.Remove(body);
            m_hostRelevantCollisionThisFrame.Remove(body);
        }

        private void DetachAllHostCollisionWatchers()
        {
            // Unsubscribes every stored handler; impulse states are cleared separately by
            // ForgetAll.
            foreach (KeyValuePair<ComponentBody, Action<ComponentBody>> item in m_hostCollisionHandlers)
            {
                item.Key.CollidedWithBody -= item.Value;
            }
            m_hostCollisionHandlers.Clear();
            m_hostRelevantCollisionThisFrame.Clear();
            m_hostImpulseKeyScratch.Clear();
        }

        // 主机：本机角色 + 全部联机角色的位置批次（联机角色附带累积的权威冲量）。
        public int CapturePlayerPositionBatch(int serverTick, List<PlayerPositionEntry> target, out string reason)
        {
            // The host batch puts local players first, keyed (0, slot) with neither move velocity
            // nor impulse, then every avatar with its accumulated impulse drained.
            reason = null;
            if (target == null)
            {
                reason = "调用方没有给批次容器";
                return 0;
            }
            target.Clear();
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（还没进世界）";
                return 0;
            }
            int count = 0;
            var localPlayers = new List<PlayerData>(4);
            bool tooMany;
            string localReason;
            if (!TryCollectLocalPlayers(project, localPlayers, out tooMany, out localReason) || localPlayers.Count == 0)
            {
                ReportProblemOnce("position-batch-local", "主机自己的位置快照取不到（" + localReason + "）→ 本拍不带上自己的位置（客户端上的主机角色保持上一份权威位置，而不是被拉到一个猜测点）");
            }
            else
            {
                if (tooMany) ReportProblemOnce("position-batch-local-too-many", localReason);
                for (int slot = 0; slot < localPlayers.Count; slot++)
                {
                    PlayerPositionSnapshot snapshot;
                    string slotReason;
                    if (!TryCapturePlayerPosition(localPlayers[slot], serverTick, includeMoveVelocity: false, includeAuthorityImpulse: false, out snapshot, out slotReason))
                    {
                        ReportProblemOnce("position-batch-local:" + slot, "主机本机槽位 " + slot + " 的位置快照取不到（" + slotReason + "）→ 本拍不带上它（客户端上的主机角色保持上一份权威位置，而不是被拉到一个猜测点）");
                        continue;
                    }
                    target.Add(new PlayerPositionEntry(new PlayerKey(0, slot), in snapshot));
                    count++;
                }
            }
            // Iterates a copy of the avatar table, so a change to the table during capture cannot
            // break the loop.
            foreach (KeyValuePair<PlayerKey, PlayerData> item in m_avatars.ToArray())
            {
                PlayerPositionSnapshot snapshot;
                string avatarReason;
                if (!TryCapturePlayerPosition(item.Value, serverTick, includeMoveVelocity: false, includeAuthorityImpulse: true, out snapshot, out avatarReason))
                {
                    ReportProblemOnce("position-batch-avatar:" + item.Key, "联机角色 " + item.Key + " 的位置快照取不到（" + avatarReason + "）→ 本拍跳过它（不拿别的位置顶替）");
                    continue;
                }
                target.Add(new PlayerPositionEntry(item.Key, in snapshot));
                count++;
            }
            return count;
        }

        // 一个角色的位置快照；includeMoveVelocity 决定是否附带移动速度，includeAuthorityImpulse 决定是否取走累积的权威冲量。
        private bool TryCapturePlayerPosition(PlayerData playerData, int serverTick, bool includeMoveVelocity, bool includeAuthorityImpulse, out PlayerPositionSnapshot snapshot, out string reason)
        {
            // Both body and locomotion are required; look angles and fly state come from
            // locomotion.
            snapshot = default(PlayerPositionSnapshot);
            ComponentPlayer componentPlayer = playerData?.ComponentPlayer;
            ComponentBody componentBody = componentPlayer?.ComponentBody;
            ComponentLocomotion componentLocomotion = componentPlayer?.ComponentLocomotion;
            if (componentBody == null)
            {
                reason = "没有 ComponentPlayer/ComponentBody";
                return false;
            }
            if (componentLocomotion == null)
            {
                reason = "没有 ComponentLocomotion（视线角与创造飞行状态取不到）";
                return false;
            }
            // Grounded means standing on something with vertical speed under 0.1.
            bool isGrounded = componentBody.StandingOnValue.HasValue && MathUtils.Abs(componentBody.Velocity.Y) < 0.1f;
            bool standingOnBody = componentBody.StandingOnBody != null;
            bool standingOnMount = componentBody.StandingOnBody != null && componentBody.StandingOnBody.Entity.FindComponent<ComponentMount>() != null;
            if (standingOnBody)
            {
                StandingBodySnapshots++;
            }
            // Move velocity is body velocity minus the collision change; it and the snapshot
            // velocity are zero while standing on another body.
            Vector3 moveVelocity = includeMoveVelocity && !standingOnBody
                ? componentBody.Velocity - componentBody.CollisionVelocityChange
                : Vector3.Zero;
            Vector3 snapshotVelocity = standingOnBody ? Vector3.Zero : componentBody.Velocity;
            // Ladder state travels as 0 for none; ApplyRemotePlayerPose and
            // UpdateRemotePresentations turn 0 back into null.
            int ladderValue = componentLocomotion.LadderValue.HasValue ? componentLocomotion.LadderValue.Value : 0;
            Vector3 authorityImpulse = Vector3.Zero;
            bool hasAuthorityImpulse = false;
            HostImpulseState impulseState;
            // Draining resets Accumulated, so each impulse is sent in exactly one snapshot.
            if (includeAuthorityImpulse && m_hostImpulseStates.TryGetValue(componentBody, out impulseState) && impulseState.Accumulated.LengthSquared() > 0.0001f)
            {
                authorityImpulse = impulseState.Accumulated;
                impulseState.Accumulated = Vector3.Zero;
                hasAuthorityImpulse = true;
            }
            snapshot = new PlayerPositionSnapshot(
                serverTick,
                componentBody.Position,
                componentBody.Rotation,
                snapshotVelocity,
                componentLocomotion.LookAngles,
                componentBody.TargetCrouchFactor > 0f,
                componentLocomotion.IsCreativeFlyEnabled,
                isGrounded,
                moveVelocity,
                includeMoveVelocity && !standingOnBody,
                standingOnMount,
                ladderValue,
                authorityImpulse,
                hasAuthorityImpulse);
            // A snapshot with NaN or infinity anywhere is discarded and replaced by the default
            // value.
            if (!snapshot.IsFinite)
            {
                reason = "位置/旋转/速度/视线角/移动速度含 NaN/Inf（引擎状态异常）";
                snapshot = default(PlayerPositionSnapshot);
                return false;
            }
            reason = null;
            return true;
        }

        public void ApplyRemotePlayerPosition(int clientId, in PlayerPositionSnapshot snapshot)
        {
            ApplyRemotePlayerPosition(new PlayerKey(clientId, 0), in snapshot);
        }

        /// <summary>
        /// Snapshots with an older tick than the stored one are dropped, equal ticks are accepted,
        /// and a stored tick below zero accepts anything; deltaTime is 0 on the first snapshot for
        /// a key.
        /// </summary>
        public void ApplyRemotePlayerPosition(PlayerKey key, in PlayerPositionSnapshot snapshot)
        {
            PlayerData playerData;
            if (!m_avatars.TryGetValue(key, out playerData) || playerData?.ComponentPlayer?.ComponentBody == null)
            {
                RemotePositionsSkipped++;
                ReportProblemOnce("position-no-avatar:" + key, "收到玩家键 " + key + " 的位置快照，但本机没有它的联机角色（或还没建出 ComponentBody）→ 跳过这次更新（绝不拿别的角色/默认点顶替；联机角色建好后位置会立刻跟上）");
                return;
            }
            RemotePlayerPositionState state;
            if (!m_remotePositions.TryGetValue(key, out state))
            {
                state = new RemotePlayerPositionState { Key = key };
                m_remotePositions[key] = state;
            }
            if (state.ServerTick >= 0 && snapshot.ServerTick < state.ServerTick)
            {
                return;
            }
            double now = Time.RealTime;
            float deltaTime = state.LastUpdateTime <= 0d ? 0f : (float)(now - state.LastUpdateTime);
            state.Apply(in snapshot, deltaTime, now);
            // Pose parts (crouch, look, fly, ladder, riding input) are applied at once; body
            // motion waits for UpdateRemotePresentations.
            ApplyRemotePlayerPose(playerData, state, key.ClientId);
            RemotePositionsApplied++;
        }

        // 玩家端：把主机发来的权威冲量施加到对应的本机角色上。
        public bool ApplyAuthoritativeLocalImpulse(PlayerKey key, in PlayerPositionSnapshot snapshot)
        {
            // key.Slot picks the local slot; false when there is no project, no such slot, no
            // body, or no impulse in the snapshot.
            Project project = GameManager.Project;
            PlayerData playerData;
            string reason;
            if (project == null || !TryGetLocalPlayer(project, key.Slot, out playerData, out reason))
            {
                return false;
            }
            ComponentBody body = playerData?.ComponentPlayer?.ComponentBody;
            if (body == null)
            {
                return false;
            }
            if (!snapshot.HasAuthorityImpulse)
            {
                return false;
            }
            body.ApplyImpulse(snapshot.AuthorityImpulse);
            AuthorityImpulsesApplied++;
            return true;
        }

        private void ApplyRemotePlayerPose(PlayerData playerData, RemotePlayerPositionState state, int riderClientId)
        {
            // Pose parts are written even while the avatar rides; the body is handled by
            // UpdateRemotePresentations.
            ComponentPlayer component = playerData?.ComponentPlayer;
            ComponentBody componentBody = component?.ComponentBody;
            if (componentBody == null) return;
            componentBody.TargetCrouchFactor = state.IsCrouching ? 1f : 0f;
            ComponentLocomotion componentLocomotion = component.ComponentLocomotion;
            if (componentLocomotion == null) return;
            // Look angles are written to the private field by name.
            m_parentField.ModifyParentField(componentLocomotion, "m_lookAngles", state.LookAngles, typeof(ComponentLocomotion));
            componentLocomotion.IsCreativeFlyEnabled = state.IsFlying;
            // Ladder value goes into the property's backing field; any failure is ignored.
            try { m_parentField.ModifyParentField(componentLocomotion, "<LadderValue>k__BackingField", state.LadderValue == 0 ? null : (int?)state.LadderValue, typeof(ComponentLocomotion)); }
            catch (Exception) { }
            ComponentRider componentRider = component.ComponentRider;
            // 骑乘中的化身：把远端骑乘输入写进它的 ComponentInput
            if (RidingInputResolver != null)
            {
                // With a resolver set, input is written every call: zero when not mounted or while
                // dismounting, so riding input left over from a mount does not carry over.
                float turn = 0f, forward = 0f;
                bool jump = false;
                if (componentRider?.Mount != null)
                {
                    // 下车过程中不再喂骑乘输入
                    bool dismounting;
                    try { dismounting = m_parentField.GetParentField<bool>(componentRider, "m_isDismounting", typeof(ComponentRider)); }
                    catch (Exception) { dismounting = false; }
                    if (!dismounting) RidingInputResolver.Invoke(riderClientId, out turn, out forward, out jump);
                }
                ComponentInput componentInput = component.ComponentInput;
                if (componentInput != null)
                {
                    PlayerInput playerInput = componentInput.PlayerInput;
                    // Turn goes into X and forward into Z of Move.
                    playerInput.Move = new Vector3(turn, 0f, forward);
                    playerInput.Jump = jump;
                    // The modified copy is written back through the private field.
                    m_parentField.ModifyParentField(componentInput, "m_playerInput", playerInput, typeof(ComponentInput));
                }
            }
        }

        // 玩家端没有本机输入：把远端权威姿态直接写成下一姿态，再交由下一次引擎物理修正。
        public void UpdateRemotePresentations(float deltaTime)
        {
            // Runs before the empty check, so avatars are re-registered as component players even
            // when no snapshots exist.
            EnsureAvatarsInComponentPlayers();
            if (m_remotePositions.Count == 0)
                return;
            // Frame time is clamped to 0..0.1 so a long stall cannot produce a huge steering
            // velocity.
            float frameTime = MathUtils.Clamp(deltaTime, 0f, 0.1f);
            double now = Time.RealTime;
            foreach (KeyValuePair<PlayerKey, RemotePlayerPositionState> item in m_remotePositions.ToArray())
            {
                RemotePlayerPositionState state = item.Value;
                // States older than 2 seconds are left to the local physics.
                if (state == null || now - state.LastUpdateTime > 2.0)
                    continue;
                PlayerData target;
                if (!m_avatars.TryGetValue(item.Key, out target) || target?.ComponentPlayer?.ComponentBody == null)
                    continue;
                ComponentRider rider = target.ComponentPlayer.ComponentRider;
                // Mounted avatars are left to the mount and to the riding input.
                if (rider != null && rider.Mount != null)
                    continue;
                ComponentBody body = target.ComponentPlayer.ComponentBody;
                ComponentLocomotion locomotion = target.ComponentPlayer.ComponentLocomotion;
                long preserveUntil;
                // Inside the preserve window the body keeps its impulse-driven velocity; once
                // expired, the entry is removed here.
                if (m_preserveCollisionVelocityUntilMs.TryGetValue(item.Key, out preserveUntil))
                {
                    if ((long)(now * 1000.0) < preserveUntil)
                        continue;
                    m_preserveCollisionVelocityUntilMs.Remove(item.Key);
                }
                // A pending ladder-exit snap places the body exactly, stops it, and is consumed.
                if (state.ForceLadderExitSnap)
                {
                    body.Position = state.Position;
                    body.Rotation = state.Rotation;
                    body.Velocity = Vector3.Zero;
                    state.PresentationInitialized = true;
                    state.ForceLadderExitSnap = false;
                    LadderExitSnaps++;
                    continue;
                }
                // Flying avatars have gravity and ground drag switched off, matching creative
                // flight.
                body.IsGravityEnabled = !state.IsFlying;
                body.IsGroundDragEnabled = !state.IsFlying;
                // Standing on a mount, whether flagged remotely or seen locally, snaps position
                // and rotation and zeroes velocity instead of steering.
                if (state.StandingOnMount)
                {
                    BoatStandingSkips++;
                    StandingMountFlagSnaps++;
                    body.Position = state.Position;
                    body.Rotation = state.Rotation;
                    body.Velocity = Vector3.Zero;
                    continue;
                }
                if (body.StandingOnBody != null && body.StandingOnBody.Entity.FindComponent<ComponentMount>() != null)
                {
                    BoatStandingSkips++;
                    body.Position = state.Position;
                    body.Rotation = state.Rotation;
                    body.Velocity = Vector3.Zero;
                    continue;
                }
                // 权威视角与速度先写入，再设置目标位置，避免本地引擎继续拿旧姿态积分一拍后再被拉回。
                if (locomotion != null)
                {
                    locomotion.IsCreativeFlyEnabled = state.IsFlying;
                    try { m_parentField.ModifyParentField(locomotion, "<LadderValue>k__BackingField", state.LadderValue == 0 ? null : (int?)state.LadderValue, typeof(ComponentLocomotion)); }
                    catch (Exception) { }
                    m_parentField.ModifyParentField(locomotion, "m_lookAngles", state.LookAngles, typeof(ComponentLocomotion));
                }
                // Uses the snapshot velocity, with X and Z replaced by the sender's move velocity
                // when one came with the snapshot.
                Vector3 simulationVelocity = state.Velocity;
                if (state.HasMoveVelocity)
                {
                    simulationVelocity.X = state.MoveVelocity.X;
                    simulationVelocity.Z = state.MoveVelocity.Z;
                    MoveVelocityApplied++;
                }
                // Prediction time is capped at 0.15 s. Delay 0.1 and velocity (4,2,0) airborne
                // give +0.4 on X and 0.2 - 0.049 = +0.151 on Y.
                float predictionTime = MathUtils.Min(state.EstimatedDelay, 0.15f);
                Vector3 predictedPosition = state.Position;
                if (!state.IsFlying)
                {
                    predictedPosition.X += state.Velocity.X * predictionTime;
                    predictedPosition.Z += state.Velocity.Z * predictionTime;
                }
                if (!state.IsGrounded && !state.IsFlying)
                {
                    predictedPosition.Y += state.Velocity.Y * predictionTime - 0.5f * 9.8f * predictionTime * predictionTime;
                }

                // A squared error above 9 (3 blocks), or the first presentation, snaps the body
                // straight to the snapshot.
                float predictionError = Vector3.DistanceSquared(body.Position, predictedPosition);
                if (!state.PresentationInitialized || predictionError > 9f)
                {
                    body.Position = state.Position;
                    body.Rotation = state.Rotation;
                    body.Velocity = simulationVelocity;
                    state.PresentationInitialized = true;
                    continue;
                }
                // Delay 0.2 s or more gives severity 1; 0.1 s gives 0.5.
                float severity = MathUtils.Saturate(state.EstimatedDelay / 0.2f);
                if (state.IsFlying)
                {
                    // 创造飞行：按一阶低通把刚体速度引向远端位置，速度不超过飞行速度。
                    float followAmount = 1f - MathUtils.Pow(FlyFollowReference, frameTime);
                    // Closes a share of the gap as velocity: a 1 m gap at dt 1/60 with follow
                    // 0.109 gives about 6.5 m/s, then capped at the fly speed.
                    Vector3 velocity = frameTime > 0f ? (state.Position - body.Position) / frameTime * followAmount : Vector3.Zero;
                    float maxFlySpeed = locomotion != null && locomotion.CreativeFlySpeed > 0f ? locomotion.CreativeFlySpeed : MaxFlyFollowingSpeed;
                    float velocitySpeed = velocity.Length();
                    if (velocitySpeed > maxFlySpeed)
                        velocity *= maxFlySpeed / velocitySpeed;
                    body.Velocity = velocity;
                    body.Rotation = Quaternion.Slerp(body.Rotation, state.Rotation, 0.4f);
                    FlyVelocityDriven++;
                }
                else
                {
                    // 非飞行：朝预测位置修正速度，保留引擎重力。
                    Vector3 correction = predictedPosition - body.Position;
                    // A small error only blends toward the estimated velocity; a large one adds a
                    // correction velocity on top.
                    float groundCorrectionLimit = state.IsGrounded ? 0.2f : 0.1f;
                    Vector3 estimatedVelocity = simulationVelocity;
                    if (state.IsGrounded)
                        estimatedVelocity.Y = 0f;
                    Vector3 targetVelocity;
                    float velocityBlend;
                    // Within 0.2 m (0.1 m airborne) the body blends 45% of the way toward the
                    // estimated velocity.
                    if (correction.LengthSquared() <= groundCorrectionLimit * groundCorrectionLimit)
                    {
                        targetVelocity = estimatedVelocity;
                        velocityBlend = 0.45f;
                    }
                    else
                    {
                        // At severity 0.5: correction time 0.275 s, cap 5.5 m/s, blend 0.275. A 1
                        // m error gives about 3.6 m/s, under the cap.
                        float correctionTime = MathUtils.Lerp(0.35f, 0.2f, severity);
                        Vector3 correctionVelocity = correction / correctionTime;
                        float maxCorrectionSpeed = MathUtils.Lerp(3f, 8f, severity);
                        float correctionSpeed = correctionVelocity.Length();
                        if (correctionSpeed > maxCorrectionSpeed)
                            correctionVelocity *= maxCorrectionSpeed / correctionSpeed;
                        targetVelocity = estimatedVelocity + correctionVelocity;
                        velocityBlend = MathUtils.Lerp(0.2f, 0.35f, severity);
                    }
                    // Airborne bodies blend at least 45% toward the target.
                    if (!state.IsGrounded)
                        velocityBlend = MathUtils.Max(velocityBlend, 0.45f);
                    body.Velocity = Vector3.Lerp(body.Velocity, targetVelocity, velocityBlend);
                    body.Rotation = Quaternion.Slerp(body.Rotation, state.Rotation, 0.4f);
                }
            }
        }
        /// <summary>
        /// Cached m_componentPlayers list of the project in m_componentPlayersOwner; the flag
        /// tracks whether that project's entity events are subscribed.
        /// </summary>
        private List<ComponentPlayer> m_componentPlayersList;
        private long m_componentPlayersRestored;
        private Project m_componentPlayersOwner;
        private bool m_componentPlayersEventsBound;

        private void EnsureAvatarsInComponentPlayers()
        {
            // Re-resolves the list and rebinds the entity events when the project changes, then
            // re-adds any avatar ComponentPlayer missing from the list, counting each restore.
            if (m_avatars.Count == 0)
                return;
            Project project = GameManager.Project;
            if (m_componentPlayersList == null || project == null || !ReferenceEquals(project, m_componentPlayersOwner))
            {
                SubsystemPlayers players = project?.FindSubsystem<SubsystemPlayers>();
                if (players == null)
                {
                    m_componentPlayersList = null;
                    return;
                }
                try
                {
                    m_componentPlayersList = m_parentField.GetParentField<List<ComponentPlayer>>(players, "m_componentPlayers", typeof(SubsystemPlayers));
                }
                catch (Exception exception)
                {
                    ReportProblemOnce("ensure-component-players-field", "拿不到 SubsystemPlayers.m_componentPlayers（反射失败）→ 化身不会被引擎当成玩家：" + exception.GetType().Name + " " + exception.Message);
                    m_componentPlayersList = null;
                    return;
                }
                if (m_componentPlayersList == null)
                    return;
                // 世界换了 → 换绑 Project 的实体增删事件
                UnbindComponentPlayersProjectEvents();
                m_componentPlayersOwner = project;
                project.EntityAdded += OnComponentPlayersProjectEntityChanged;
                project.EntityRemoved += OnComponentPlayersProjectEntityChanged;
                m_componentPlayersEventsBound = true;
            }
            foreach (KeyValuePair<PlayerKey, PlayerData> item in m_avatars)
            {
                PlayerData playerData = item.Value;
                ComponentPlayer componentPlayer = playerData?.ComponentPlayer;
                if (componentPlayer == null)
                    continue;
                // Contains makes this idempotent, so the handler below may call it on every entity
                // change.
                if (!m_componentPlayersList.Contains(componentPlayer))
                {
                    m_componentPlayersList.Add(componentPlayer);
                    m_componentPlayersRestored++;
                }
            }
        }

        /// <summary>
        /// Every entity add or remove in the bound project runs the check again.
        /// </summary>
        private void OnComponentPlayersProjectEntityChanged(object sender, EntityAddRemoveEventArgs args)
        {
            // 幂等：已经在表里就跳过
            EnsureAvatarsInComponentPlayers();
        }

        private void UnbindComponentPlayersProjectEvents()
        {
            // Exceptions from unsubscribing are swallowed; the bound flag is cleared either way.
            if (m_componentPlayersEventsBound && m_componentPlayersOwner != null)
            {
                try
                {
                    m_componentPlayersOwner.EntityAdded -= OnComponentPlayersProjectEntityChanged;
                    m_componentPlayersOwner.EntityRemoved -= OnComponentPlayersProjectEntityChanged;
                }
                catch (Exception)
                {
                }
            }
            m_componentPlayersEventsBound = false;
        }

        private void ForgetRemotePosition(PlayerKey key)
        {
            m_remotePositions.Remove(key);
        }

        public void NotePositionSkippedOwn(PlayerKey key)
        {
            RemotePositionsSkippedOwn++;
            ReportProblemOnce("position-own-entry:" + key, "位置快照批里的玩家键 " + key + " 是本机自己那一条（clientId = 本机通道编号）："
                + "旧实现用它做受击击退的速度修正与背包权威（ApplyAuthoritativeLocalPlayerState），这条链尚未移植 → 跳过（本机玩家的位置/视线永远不由网络写回）");
        }

        private int FindAvailablePlayerIndex(SubsystemPlayers players)
        {
            // Unions the indices of PlayersData and avatars and returns the lowest gap; it has no
            // upper bound, so callers check the range.
            HashSet<int> used = new HashSet<int>();
            used.UnionWith(players.PlayersData.Select(item => item.PlayerIndex));
            used.UnionWith(m_avatars.Values.Select(item => item.PlayerIndex));
            int index = 0;
            while (used.Contains(index))
                index++;
            return index;
        }

        private void RepairEnginePlayerIndexCounter(SubsystemPlayers players)
        {
            // Example: indices 0 and 2 present with the counter at 1 raises it to 3; a counter
            // already above the maximum is left alone.
            if (players == null)
                return;
            int maximum = -1;
            foreach (PlayerData player in players.PlayersData)
            {
                if (player != null && player.PlayerIndex > maximum)
                    maximum = player.PlayerIndex;
            }
            int nextIndex = m_parentField.GetParentField<int>(players, "m_nextPlayerIndex", typeof(SubsystemPlayers));
            if (nextIndex <= maximum)
            {
                m_parentField.ModifyParentField(players, "m_nextPlayerIndex", maximum + 1, typeof(SubsystemPlayers));
            }
        }

        public static PlayerClass ToPlayerClass(PlayerSex sex)
        {
            // Anything other than Female maps to Male in both directions.
            return sex == PlayerSex.Female ? PlayerClass.Female : PlayerClass.Male;
        }

        public static PlayerSex ToPlayerSex(PlayerClass playerClass)
        {
            return playerClass == PlayerClass.Female ? PlayerSex.Female : PlayerSex.Male;
        }

        /// <summary>客户端：让还没有角色实体的本机 PlayerData 立即在给定位置出生。</summary>
        public bool TrySpawnClientLocalPlayerNow(
            PlayerData playerData,
            Vector3 position,
            out string reason)
        {
            // Only for a PlayerData without a ComponentPlayer; spawns it in Respawn mode at the
            // given position and switches it to Playing.
            reason = null;
            if (playerData == null)
            {
                reason = "本机 PlayerData 为空";
                return false;
            }
            if (playerData.ComponentPlayer != null)
            {
                reason = "本机 PlayerData 已经有 ComponentPlayer，不需要提前出生";
                return false;
            }

            try
            {
                playerData.SpawnPosition = position;
                InvokeClientPlaceholderPlayerSpawn(playerData, position);
                if (playerData.ComponentPlayer == null)
                {
                    reason = "调用 SpawnPlayer(Respawn) 之后 ComponentPlayer 仍为空";
                    return false;
                }
                StateMachine playerStateMachine = m_parentField.GetParentField<StateMachine>(
                    playerData,
                    "m_stateMachine",
                    typeof(PlayerData));
                playerStateMachine.TransitionTo("Playing");
                return true;
            }
            catch (Exception exception)
            {
                reason = "提前出生本机角色失败：" + exception.GetType().Name + " " + exception.Message;
                m_diagnostics?.Error(m_ownerId, reason, exception);
                return false;
            }
        }

        private void InvokeClientPlaceholderPlayerSpawn(
            PlayerData playerData,
            Vector3 position)
        {
            // The private SpawnMode enum is found by name; Enum.Parse throws when the member name
            // is not defined.
            Type spawnModeType = typeof(PlayerData)
                .GetNestedType("SpawnMode", BindingFlags.NonPublic);
            if (spawnModeType == null)
            {
                throw new MissingMemberException(
                    typeof(PlayerData).FullName,
                    "SpawnMode");
            }
            object spawnMode = Enum.Parse(spawnModeType, "Respawn");
            playerData.SpawnPosition = position;
            m_parentMethod.InvokeParentMethod(
                playerData,
                "SpawnPlayer",
                new Type[] { typeof(Vector3), spawnModeType },
                new object[] { position, spawnMode });
        }
        private bool ReplaceLocalPlayerData(
            Project project,
            PlayerData current,
            PlayerProfileSnapshot profile,
            out PlayerData replacement,
            out string reason)
        {
            // Index, input device, position and level are read before RemovePlayerData; the
            // replacement gets the same index through the engine counter, then spawns and enters
            // Playing.
            replacement = null;
            reason = null;
            SubsystemPlayers players = project.FindSubsystem<SubsystemPlayers>();
            if (players == null)
            {
                reason = "世界里找不到 SubsystemPlayers";
                return false;
            }
            try
            {
                int requestedIndex = current.PlayerIndex;
                WidgetInputDevice inputDevice = current.InputDevice;
                Vector3 position = current.ComponentPlayer?.ComponentBody?.Position ?? current.SpawnPosition;
                float level = current.Level;
                players.RemovePlayerData(current);
                replacement = new PlayerData(project)
                {
                    Name = profile.Name,
                    PlayerClass = ToPlayerClass(profile.Appearance?.Sex ?? PlayerSex.Male),
                    CharacterSkinName = profile.Appearance?.SkinName ?? string.Empty,
                    Level = level,
                    InputDevice = inputDevice,
                    SpawnPosition = position != Vector3.Zero
                        ? position
                        : (players.GlobalSpawnPosition != Vector3.Zero
                            ? players.GlobalSpawnPosition
                            : Vector3.Zero),
                };
                m_parentField.ModifyParentField(players, "m_nextPlayerIndex", requestedIndex, typeof(SubsystemPlayers));
                players.AddPlayerData(replacement);
                RepairEnginePlayerIndexCounter(players);
                InvokeClientPlaceholderPlayerSpawn(replacement, replacement.SpawnPosition);
                StateMachine playerStateMachine = m_parentField.GetParentField<StateMachine>(replacement, "m_stateMachine", typeof(PlayerData));
                playerStateMachine.TransitionTo("Playing");
                return true;
            }
            catch (Exception exception)
            {
                reason = "替换本机角色失败：" + exception.GetType().Name + " " + exception.Message;
                m_diagnostics?.Error(m_ownerId, reason, exception);
                return false;
            }
        }

        private void InvokeInitialPlayerSpawn(PlayerData playerData, Vector3 position)
        {
            // Spawns in InitialNoIntro mode at the engine-resolved point, unless that point lies
            // within 1.5 horizontally of the first component player; then the requested position
            // is used as given.
            Type spawnModeType = typeof(PlayerData).GetNestedType("SpawnMode", BindingFlags.NonPublic);
            if (spawnModeType == null)
            {
                throw new MissingMemberException(typeof(PlayerData).FullName, "SpawnMode");
            }
            object spawnMode = Enum.Parse(spawnModeType, "InitialNoIntro");
            Vector3 resolved = m_parentMethod.InvokeParentMethod<Vector3>(playerData, "FindNoIntroSpawnPosition", new Type[] { typeof(Vector3), typeof(bool) }, new object[] { position, false });
            SubsystemPlayers players = GameManager.Project?.FindSubsystem<SubsystemPlayers>();
            Vector3 hostPosition = players?.ComponentPlayers.FirstOrDefault()?.ComponentBody?.Position ?? Vector3.Zero;
            if (hostPosition != Vector3.Zero && new Vector2(resolved.X - hostPosition.X, resolved.Z - hostPosition.Z).Length() < 1.5f)
            {
                resolved = position;
            }
            playerData.SpawnPosition = resolved;
            m_parentMethod.InvokeParentMethod(
                playerData,
                "SpawnPlayer",
                new Type[] { typeof(Vector3), spawnModeType },
                new object[] { resolved, spawnMode });
        }

        private static void ConfigureNetworkPlayerInventory(
            Game.IInventory inventory)
        {
            // Only a ComponentInventory is changed; other inventory types keep their visible slot
            // count.
            if (inventory is ComponentInventory
                && inventory.VisibleSlotsCount != 7)
            {
                inventory.VisibleSlotsCount = 7;
            }
        }

        private static void RestorePlayerRecordInventory(Game.IInventory inventory, NetworkPlayerRecord record)
        {
            // Creative inventories restore at most the open slots, one item per non-empty slot,
            // with category and page floored at 0.
            if (inventory == null || record == null)
                return;
            ComponentCreativeInventory creativeInventory = inventory as ComponentCreativeInventory;
            if (creativeInventory != null)
            {
                int restoredCount = Math.Min(creativeInventory.OpenSlotsCount, Math.Min(record.SlotValues?.Length ?? 0, record.SlotCounts?.Length ?? 0));
                for (int slot = 0; slot < restoredCount; slot++)
                {
                    creativeInventory.RemoveSlotItems(slot, int.MaxValue);
                    if (record.SlotValues[slot] != 0 && record.SlotCounts[slot] > 0)
                    {
                        creativeInventory.AddSlotItems(slot, record.SlotValues[slot], 1);
                    }
                }
                creativeInventory.CategoryIndex = Math.Max(record.CreativeCategoryIndex, 0);
                creativeInventory.PageIndex = Math.Max(record.CreativePageIndex, 0);
                creativeInventory.ActiveSlotIndex = record.ActiveSlotIndex;
                return;
            }
            // Creative records are not copied into a survival inventory.
            if (record.InventoryWasCreative
                || PlayerRecordCodec.LooksLikeLegacyCreativeInventory(record))
            {
                // 创造背包的记录不回填到生存背包。
                return;
            }
            int count = Math.Min(
                inventory.SlotsCount,
                Math.Min(record.SlotValues?.Length ?? 0, record.SlotCounts?.Length ?? 0));
            // Each slot is cleared first, then refilled up to its capacity: 80 items in a
            // 40-capacity slot restore as 40; a capacity lookup that throws leaves the slot empty.
            for (int slot = 0; slot < count; slot++)
            {
                int value = record.SlotValues[slot];
                int slotCount = record.SlotCounts[slot];
                inventory.RemoveSlotItems(slot, int.MaxValue);
                if (value == 0 || slotCount <= 0)
                {
                    continue;
                }
                int capacity;
                try
                {
                    capacity = inventory.GetSlotCapacity(slot, value);
                }
                catch
                {
                    continue;
                }

                slotCount = Math.Min(slotCount, capacity);
                if (slotCount > 0)
                {
                    inventory.AddSlotItems(slot, value, slotCount);
                }
            }
            inventory.ActiveSlotIndex = record.ActiveSlotIndex;
        }

        // 把记录里的手工合成格回写到 ComponentCraftingTable，随后刷新合成结果。
        private void RestorePlayerRecordCrafting(
            Game.ComponentCraftingTable craftingTable,
            NetworkPlayerRecord record)
        {
            // Both handcraft arrays are needed; ApplyInventory then takes the crafting-table
            // branch.
            if (craftingTable == null || record == null || record.HandcraftSlotValues == null
                || record.HandcraftSlotCounts == null)
            {
                return;
            }
            ApplyInventory(craftingTable, record.HandcraftSlotValues, record.HandcraftSlotCounts);
        }

        private void ApplyPlayerRecordStats(ComponentPlayer player, PlayerStatsSnapshot stats)
        {
            // Starts from fresh defaults without the death-record string, overlays the given
            // values and death records, clears the existing records, then applies; null stats
            // reset the slot to defaults.
            if (player?.PlayerData == null)
            {
                return;
            }
            SubsystemPlayerStats statsSubsystem = player.Project?.FindSubsystem<SubsystemPlayerStats>();
            if (statsSubsystem == null)
            {
                Log("联机角色统计回填失败：世界没有 SubsystemPlayerStats");
                return;
            }
            PlayerStats playerStats = statsSubsystem.GetPlayerStats(player.PlayerData.PlayerIndex);
            PlayerStatsSnapshot snapshot = PlayerStatsSnapshot.Capture(new PlayerStats());
            snapshot.Values.Remove("DeathRecordsString");
            if (stats != null)
            {
                foreach (KeyValuePair<string, string> item in stats.Values)
                {
                    snapshot.Values[item.Key] = item.Value;
                }
                foreach (string deathRecord in stats.DeathRecords)
                {
                    snapshot.DeathRecords.Add(deathRecord);
                }
            }
            ClearPlayerDeathRecords(playerStats);
            snapshot.ApplyTo(playerStats);
        }

        private void ClearPlayerDeathRecords(PlayerStats stats)
        {
            if (stats == null || m_deathRecordsField == null)
            {
                return;
            }
            // Only a list-typed field is cleared; any other value gives null and nothing happens.
            IList records = m_deathRecordsField.GetValue(stats) as IList;
            records?.Clear();
        }

        private void ApplyPlayerRecordState(ComponentPlayer player, NetworkPlayerRecord record)
        {
            if (player == null || record == null)
            {
                return;
            }
            if (player.ComponentBody != null)
            {
                player.ComponentBody.Rotation = record.BodyRotation;
            }
            if (player.ComponentLocomotion != null)
            {
                m_parentField.ModifyParentField(player.ComponentLocomotion, "m_lookAngles", record.LookAngles, typeof(ComponentLocomotion));
            }
            if (player.ComponentBody != null)
            {
                player.ComponentBody.TargetCrouchFactor = record.IsCrouching ? 1f : 0f;
            }
            // Flying is restored only with a creative inventory.
            bool creative = player.ComponentMiner?.Inventory is ComponentCreativeInventory;
            if (player.ComponentLocomotion != null)
            {
                player.ComponentLocomotion.IsCreativeFlyEnabled = creative && record.IsCreativeFlying;
            }
            ComponentVitalStats vitalStats = player.ComponentVitalStats;
            if (vitalStats != null)
            {
                // Target temperature is clamped to 0..24 and written to the private field.
                float targetTemperature = MathUtils.Clamp(record.TargetTemperature, 0f, 24f);
                m_parentField.ModifyParentField(vitalStats, "m_targetTemperature", targetTemperature, typeof(ComponentVitalStats));
                Dictionary<int, float> satiation = m_parentField.GetParentField<Dictionary<int, float>>(vitalStats, "m_satiation", typeof(ComponentVitalStats));
                if (satiation != null)
                {
                    // Satiation is replaced with the record's entries whose key is non-zero and
                    // value positive.
                    satiation.Clear();
                    foreach (KeyValuePair<int, float> item in record.Satiation ?? new Dictionary<int, float>())
                    {
                        if (item.Key != 0 && item.Value > 0f)
                        {
                            satiation[item.Key] = item.Value;
                        }
                    }
                }
            }
            ComponentFlu flu = player.Entity.FindComponent<ComponentFlu>();
            if (flu != null)
            {
                // Negative flu and sickness durations become 0.
                m_parentField.ModifyParentField(flu, "m_fluDuration", MathUtils.Max(record.FluDuration, 0f), typeof(ComponentFlu));
                m_parentField.ModifyParentField(flu, "m_fluOnset", MathUtils.Max(record.FluOnset, 0f), typeof(ComponentFlu));
            }
            ComponentSickness sickness = player.Entity.FindComponent<ComponentSickness>();
            if (sickness != null)
            {
                m_parentField.ModifyParentField(sickness, "m_sicknessDuration", MathUtils.Max(record.SicknessDuration, 0f), typeof(ComponentSickness));
            }
            ComponentOnFire onFire = player.Entity.FindComponent<ComponentOnFire>();
            if (onFire != null)
            {
                // A positive fire duration sets the player on fire; otherwise it is extinguished.
                if (record.FireDuration > 0f)
                {
                    onFire.SetOnFire(null, record.FireDuration);
                }
                else
                {
                    onFire.Extinguish();
                }
            }
        }

        private static void ApplyClothes(ComponentPlayer player, int[][] clothes)
        {
            if (player == null || clothes == null)
            {
                return;
            }
            ComponentClothing clothing = player.Entity.FindComponent<ComponentClothing>();
            if (clothing == null)
            {
                return;
            }
            // Only the first four slots are set, a null slot becomes empty, and slots beyond
            // clothes.Length keep their current contents.
            for (int slot = 0; slot < Math.Min(4, clothes.Length); slot++)
            {
                clothing.SetClothes((ClothingSlot)slot, clothes[slot] ?? Array.Empty<int>());
            }
        }

        private static int[][] CaptureClothes(ComponentPlayer player)
        {
            // The result has the length of the codec's empty clothes set, one copied array per
            // slot.
            int[][] clothes = PlayerRecordCodec.CreateEmptyClothes();
            ComponentClothing clothing = player?.Entity.FindComponent<ComponentClothing>();
            if (clothing == null)
            {
                return clothes;
            }
            for (int slot = 0; slot < clothes.Length; slot++)
            {
                clothes[slot] = clothing.GetClothes((ClothingSlot)slot).ToArray();
            }
            return clothes;
        }

        private Dictionary<int, float> CapturePlayerSatiation(ComponentVitalStats vitalStats)
        {
            if (vitalStats == null)
            {
                return new Dictionary<int, float>();
            }
            Dictionary<int, float> satiation = m_parentField.GetParentField<Dictionary<int, float>>(vitalStats, "m_satiation", typeof(ComponentVitalStats));
            // Only entries with a non-zero key and a positive value are captured.
            return satiation == null
                ? new Dictionary<int, float>()
                : satiation.Where(item => item.Key != 0 && item.Value > 0f).ToDictionary(item => item.Key, item => item.Value);
        }

        private void CapturePersistentCraftingSlots(ComponentCraftingTable craftingTable, out int[] values, out int[] counts)
        {
            if (craftingTable == null)
            {
                values = Array.Empty<int>();
                counts = Array.Empty<int>();
                return;
            }
            values = CaptureInventoryValues(craftingTable);
            counts = CaptureInventoryCounts(craftingTable);
            // The result slot is derived from the grid slots; it is never stored.
            values[craftingTable.ResultSlotIndex] = 0;
            counts[craftingTable.ResultSlotIndex] = 0;
        }

        private static int[] CaptureInventoryValues(Game.IInventory inventory)
        {
            // Crossbow values are normalized so the stored value does not depend on draw state.
            return Enumerable.Range(0, inventory.SlotsCount)
                .Select(index => NormalizeCrossbowValue(inventory.GetSlotValue(index)))
                .ToArray();
        }

        private static int[] CaptureInventoryCounts(Game.IInventory inventory)
        {
            return Enumerable.Range(0, inventory.SlotsCount).Select(inventory.GetSlotCount).ToArray();
        }

        private void ApplySkinMaterial(
            PlayerData playerData,
            string skinName,
            byte[] sha256)
        {
            // Skin name falls back to the PlayerData's skin name, then to an empty string.
            if (m_skinMaterializer == null || playerData == null)
            {
                return;
            }
            m_skinMaterializer.Apply(
                playerData,
                skinName ?? playerData.CharacterSkinName ?? string.Empty,
                sha256);
        }

        private void ApplySkinMaterial(PlayerData playerData, PlayerAppearance appearance)
        {
            ApplySkinMaterial(playerData, appearance?.SkinName, appearance?.SkinSha256);
        }

        private NetworkPlayerRecord CapturePlayerRecord(PlayerData playerData)
        {
            // Every missing component falls back to a default (health 1, food 0.9, temperature 12,
            // and so on), so a record is produced even for a PlayerData without an entity.
            ComponentPlayer player = playerData?.ComponentPlayer;
            ComponentVitalStats vitalStats = player?.ComponentVitalStats;
            ComponentFlu flu = player?.Entity.FindComponent<ComponentFlu>();
            ComponentSickness sickness = player?.Entity.FindComponent<ComponentSickness>();
            ComponentOnFire onFire = player?.Entity.FindComponent<ComponentOnFire>();
            ComponentCraftingTable craftingTable = player?.Entity.FindComponent<ComponentCraftingTable>();
            // False when there is no project or game info, which also makes IsCreativeFlying
            // false.
            bool creativeMode = GameManager.Project?.FindSubsystem<SubsystemGameInfo>()?.WorldSettings.GameMode == GameMode.Creative;
            NetworkPlayerRecord record = new NetworkPlayerRecord
            {
                Name = playerData?.Name ?? "Player",
                PlayerClass = playerData?.PlayerClass ?? PlayerClass.Male,
                SkinName = playerData?.CharacterSkinName ?? string.Empty,
                Position = player?.ComponentBody.Position ?? playerData?.SpawnPosition ?? Vector3.Zero,
                SpawnPosition = playerData?.SpawnPosition ?? Vector3.Zero,
                Level = playerData?.Level ?? 1f,
                Health = player?.ComponentHealth?.Health > 0f ? player.ComponentHealth.Health : 1f,
                Air = player?.ComponentHealth?.Air ?? 1f,
                Food = vitalStats?.Food ?? 0.9f,
                Stamina = vitalStats?.Stamina ?? 1f,
                Sleep = vitalStats?.Sleep ?? 0.9f,
                Temperature = vitalStats?.Temperature ?? 12f,
                TargetTemperature = vitalStats != null ? m_parentField.GetParentField<float>(vitalStats, "m_targetTemperature", typeof(ComponentVitalStats)) : 12f,
                Wetness = vitalStats?.Wetness ?? 0f,
                FluDuration = flu != null ? m_parentField.GetParentField<float>(flu, "m_fluDuration", typeof(ComponentFlu)) : 0f,
                FluOnset = flu != null ? m_parentField.GetParentField<float>(flu, "m_fluOnset", typeof(ComponentFlu)) : 0f,
                SicknessDuration = sickness != null ? m_parentField.GetParentField<float>(sickness, "m_sicknessDuration", typeof(ComponentSickness)) : 0f,
                BodyRotation = player?.ComponentBody?.Rotation ?? Quaternion.Identity,
                LookAngles = player?.ComponentLocomotion?.LookAngles ?? Vector2.Zero,
                FireDuration = onFire != null ? m_parentField.GetParentField<float>(onFire, "m_fireDuration", typeof(ComponentOnFire)) : 0f,
                Satiation = CapturePlayerSatiation(vitalStats),
                IsCreativeFlying = creativeMode && player?.ComponentLocomotion?.IsCreativeFlyEnabled == true,
                IsCrouching = player?.ComponentBody?.TargetCrouchFactor > 0f,
                HasReceivedInitialItems = true,
                Clothes = CaptureClothes(player),
            };
            Game.IInventory inventory = player?.ComponentMiner?.Inventory;
            // A creative inventory keeps only the open slots; InventoryWasCreative is set only
            // when the world is in creative mode.
            if (inventory is ComponentCreativeInventory creativeInventory)
            {
                record.InventoryWasCreative = creativeMode;
                record.ActiveSlotIndex = creativeInventory.ActiveSlotIndex;
                record.CreativeCategoryIndex = creativeInventory.CategoryIndex;
                record.CreativePageIndex = creativeInventory.PageIndex;
                int count = Math.Min(creativeInventory.OpenSlotsCount, creativeInventory.SlotsCount);
                record.SlotValues = new int[count];
                record.SlotCounts = new int[count];
                for (int slot = 0; slot < count; slot++)
                {
                    record.SlotValues[slot] = creativeInventory.GetSlotValue(slot);
                    record.SlotCounts[slot] = creativeInventory.GetSlotCount(slot);
                }
            }
            else if (inventory != null)
            {
                record.ActiveSlotIndex = inventory.ActiveSlotIndex;
                record.SlotValues = new int[inventory.SlotsCount];
                record.SlotCounts = new int[inventory.SlotsCount];
                for (int slot = 0; slot < inventory.SlotsCount; slot++)
                {
                    record.SlotValues[slot] = inventory.GetSlotValue(slot);
                    record.SlotCounts[slot] = inventory.GetSlotCount(slot);
                }
            }
            CapturePersistentCraftingSlots(
                craftingTable,
                out record.HandcraftSlotValues,
                out record.HandcraftSlotCounts);
            // Stats are left null and the skin hash defaults to an empty array unless the
            // materializer knows the skin.
            record.Stats = null;
            record.SkinSha256 = Array.Empty<byte>();
            byte[] skinHash;
            if (m_skinMaterializer != null
                && !string.IsNullOrEmpty(record.SkinName)
                && m_skinMaterializer.TryGetSkinHash(
                    record.SkinName,
                    out skinHash))
            {
                record.SkinSha256 = skinHash;
            }
            return record;
        }

        /// <summary>
        /// Writes the health and air backing fields and each vital stat together with its m_last
        /// counterpart, all clamped: health 1.3 becomes 1 and temperature 30 becomes 24. Level is
        /// at least 1.
        /// </summary>
        private void ApplyAuthoritativePlayerStats(ComponentPlayer player, float health, float air, float food, float stamina, float sleep, float temperature, float wetness, float level)
        {
            if (player == null)
            {
                return;
            }
            if (player.ComponentHealth != null)
            {
                float appliedHealth = MathUtils.Saturate(health);
                // C# automatic properties are backed by the generated field names below.
                m_parentField.ModifyParentField(player.ComponentHealth, "<Health>k__BackingField", appliedHealth, typeof(ComponentHealth));
                m_parentField.ModifyParentField(player.ComponentHealth, "<Air>k__BackingField", MathUtils.Saturate(air), typeof(ComponentHealth));
                // Remembered health is updated only for a living value.
                if (appliedHealth > 0f)
                {
                    // Keep the remembered previous health in step with the restored health.
                    m_parentField.ModifyParentField(player.ComponentHealth, "m_lastHealth", appliedHealth, typeof(ComponentHealth));
                }
            }
            ComponentVitalStats vitalStats = player.ComponentVitalStats;
            if (vitalStats != null)
            {
                float foodValue = MathUtils.Saturate(food);
                float staminaValue = MathUtils.Saturate(stamina);
                float sleepValue = MathUtils.Saturate(sleep);
                float temperatureValue = MathUtils.Clamp(temperature, 0f, 24f);
                float wetnessValue = MathUtils.Saturate(wetness);
                m_parentField.ModifyParentField(vitalStats, "m_food", foodValue, typeof(ComponentVitalStats));
                m_parentField.ModifyParentField(vitalStats, "m_stamina", staminaValue, typeof(ComponentVitalStats));
                m_parentField.ModifyParentField(vitalStats, "m_sleep", sleepValue, typeof(ComponentVitalStats));
                m_parentField.ModifyParentField(vitalStats, "m_temperature", temperatureValue, typeof(ComponentVitalStats));
                m_parentField.ModifyParentField(vitalStats, "m_wetness", wetnessValue, typeof(ComponentVitalStats));
                m_parentField.ModifyParentField(vitalStats, "m_lastFood", foodValue, typeof(ComponentVitalStats));
                m_parentField.ModifyParentField(vitalStats, "m_lastStamina", staminaValue, typeof(ComponentVitalStats));
                m_parentField.ModifyParentField(vitalStats, "m_lastSleep", sleepValue, typeof(ComponentVitalStats));
                m_parentField.ModifyParentField(vitalStats, "m_lastTemperature", temperatureValue, typeof(ComponentVitalStats));
                m_parentField.ModifyParentField(vitalStats, "m_lastWetness", wetnessValue, typeof(ComponentVitalStats));
            }
            player.PlayerData.Level = MathUtils.Max(level, 1f);
        }

        /// <summary>
        /// Crafting tables skip the result slot, write grid slots directly and recompute the result
        /// once at the end; other inventories skip invalid slots, skip counts over capacity and
        /// skip unchanged slots.
        /// </summary>
        private void ApplyInventory(Game.IInventory inventory, int[] values, int[] counts)
        {
            if (inventory == null || values == null || counts == null)
            {
                return;
            }

            int count = Math.Min(inventory.SlotsCount, Math.Min(values.Length, counts.Length));
            ComponentCraftingTable craftingTable = inventory as ComponentCraftingTable;
            bool craftingChanged = false;
            for (int slot = 0; slot < count; slot++)
            {
                if (craftingTable != null)
                {
                    // The visible crafting-result slot is never authoritative inventory state.
                    if (slot == craftingTable.ResultSlotIndex)
                    {
                        continue;
                    }

                    int craftingValue = NormalizeCrossbowValue(values[slot]);
                    int craftingCount = counts[slot];
                    // Written only when the count is non-negative, a positive count has a non-zero
                    // value, and the slot actually differs.
                    if (craftingCount >= 0
                        && (craftingCount == 0 || craftingValue != 0)
                        && (inventory.GetSlotValue(slot) != craftingValue
                            || inventory.GetSlotCount(slot) != craftingCount))
                    {
                        SetCraftingSlotDirect(craftingTable, slot, craftingValue, craftingCount);
                        craftingChanged = true;
                    }
                    continue;
                }

                int value = NormalizeCrossbowValue(values[slot]);
                int valueCount = counts[slot];
                // A negative count, or items with value 0, leaves the slot untouched.
                if (valueCount < 0 || (valueCount > 0 && value == 0))
                {
                    continue;
                }
                if (valueCount > 0)
                {
                    int capacity;
                    try
                    {
                        capacity = inventory.GetSlotCapacity(slot, value);
                    }
                    catch
                    {
                        continue;
                    }
                    // Unlike RestorePlayerRecordInventory, an over-capacity count skips the slot
                    // instead of capping it.
                    if (valueCount > capacity)
                    {
                        continue;
                    }
                }
                if (inventory.GetSlotValue(slot) == value && inventory.GetSlotCount(slot) == valueCount)
                {
                    continue;
                }
                inventory.RemoveSlotItems(slot, int.MaxValue);
                if (valueCount > 0)
                {
                    inventory.AddSlotItems(slot, value, valueCount);
                }
            }
            if (craftingChanged)
            {
                m_parentMethod.InvokeParentMethod(craftingTable, "UpdateCraftingResult", Array.Empty<object>());
            }
        }

        private void SetCraftingSlotDirect(Game.ComponentCraftingTable craftingTable, int slotIndex, int value, int count)
        {
            // Counts are capped to the block's MaxStacking; the slot's public Value and Count
            // fields are then set directly on the object from m_slots, with value 0 when the count
            // is 0.
            if (craftingTable == null || slotIndex < 0 || slotIndex >= craftingTable.SlotsCount
                || count < 0 || (count > 0 && value == 0))
            {
                return;
            }
            if (count > 0)
            {
                int contents = Game.Terrain.ExtractContents(value);
                if (contents < 0 || contents >= BlocksManager.Blocks.Length)
                {
                    return;
                }
                count = Math.Min(count, BlocksManager.Blocks[contents].MaxStacking);
            }

            object slot = (m_parentField.GetParentField(craftingTable, "m_slots", typeof(ComponentInventoryBase)) as IList)?[slotIndex];
            if (slot == null)
            {
                return;
            }
            Type slotType = slot.GetType();
            slotType.GetField("Value", BindingFlags.Public | BindingFlags.Instance)?.SetValue(slot, count > 0 ? value : 0);
            slotType.GetField("Count", BindingFlags.Public | BindingFlags.Instance)?.SetValue(slot, count);
        }

        private static int NormalizeCrossbowValue(int value)
        {
            // Only a crossbow holding an arrow type whose draw is not 15 changes; it is rebuilt
            // with draw 15 and light 0.
            if (value == 0 || Game.Terrain.ExtractContents(value) != CrossbowBlock.Index)
            {
                return value;
            }
            int data = Game.Terrain.ExtractData(value);
            if (!CrossbowBlock.GetArrowType(data).HasValue || CrossbowBlock.GetDraw(data) == 15)
            {
                return value;
            }
            return Game.Terrain.MakeBlockValue(CrossbowBlock.Index, 0, CrossbowBlock.SetDraw(data, 15));
        }

        private void Log(string message)
        {
            // Every Info log carries the owner id; nothing is logged when diagnostics is null.
            m_diagnostics?.Info(m_ownerId, message);
        }
    }
}
