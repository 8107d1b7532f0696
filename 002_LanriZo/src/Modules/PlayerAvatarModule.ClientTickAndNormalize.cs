/*
 * Joins the host-side storage of uploaded character skins with the client-side per-tick avatar
 * pipeline. On the host, StoreRecordSkin updates an existing player record, saves it, and then
 * refreshes the peer slot and rebroadcasts the skin appearance through UpdateSkinAppearance. On
 * the client, TickClient runs every tick in a fixed order: it normalizes locally created players
 * in a downloaded world, refreshes avatar locations, syncs the assigned profile into the local
 * store, seeds the host avatar, reconciles avatars, announces local slots, and applies the
 * recorded placement and movement state. Per-project marker fields make normalization, placement
 * and state restore finish once per loaded world. Signature strings decide when a profile is
 * re-applied or logged again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using Engine;
using GameEntitySystem;
using Engine.Media;
using SuAPICore;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using PlayerAppearance = LanriZo.Players.PlayerAppearance;
using PlayerPlacement = LanriZo.Players.PlayerPlacement;

namespace LanriZo.Modules {
    /// <summary>
    /// 多人化身 / 玩家名册模块。每个客户端加入一个玩家都作为一个
    /// 网络槽位显示成可见角色 —— 主机本身、其它联机客户端，都是引擎
    /// <c>Network/VersionN/PlayerName.PlayerRecord</c> 里的一条记录。
    ///
    /// 真相源就是引擎文件（<see cref="NetworkPlayerRecords"/>）：主机把它通过
    /// <see cref="MsgType.PlayerProfile"/> 公告给所有客户端，客户端也只显示它给的档案。客户端
    /// 绝不会往引擎文件写自己的记录 —— 那是主机的权限，写了会在下一次主机公告时被冲掉。
    ///
    /// 记录寻址只有一条路：主机把 /Network 目录里那条记录的完整 key 串（LocalRecordName）随公告
    /// 一起发给客户端，客户端 <see cref="NetworkPlayerRecords.SelectKey"/> 直接按这个串挑。不存在
    /// GetNetworkRecordKey(index) 那种 "index 兜底键"，主机间不可能撞键。
    ///
    /// 真相到引擎对象的同步（MultiplayerSync）：除外观以外的每个 MP 化身都创建一个挂了
    /// AvatarTerrainLink = 1「地形单向客户端权威」来源行的 <see cref="PlayerData"/>
    /// （SyncFlags.Owner=4 | ModificationTargets.Terrain=1）；化身创建失败 = 那个玩家明确掉线。
    ///   - Active：主机玩家的仿真权威是联机协调器（<see cref="MultiplayerAPI.ServerOwnerId"/>），
    ///     客户端的引擎 Simulation（PlayerSubsystem.Update）对它只读 —— 否则主机侧碰撞/受击/伤害
    ///     会在客户端本地执行，下一包又把结果覆盖回去，出现反弹/抽搐/延迟回弹。
    ///   - Passive：远端化身上的 52010（ComponentGamepadInput→ModificationTargets.Terrain）、
    ///     6000（ComponentPlayer→Terrain）、51712（DownLimb1→Terrain）不再被远端用户输入编辑；
    ///     这些对象仍是引擎的真实 PlayerData 副本，名字/皮肤/模型/动画/附件走引擎原生路径（A）。
    ///   - 地形单向：客户端权威**只允许位置/朝向 + 引擎动作状态 + 外观资产名**；cached 皮肤 /
    ///     材料贴图 / 覆盖贴图 / 模型 / 铠甲数据 / 玩家名 **绝不**由接收端擅自采用。
    ///   - 本端编辑：只有打开官方编辑状态并产生**真实身份变化**才发送；绑定/URL、键盘布局、UI 滚动、
    ///     纯视角变化不算身份编辑。主机只在编辑没有该记录冲突时接受。
    ///   - 正在编辑中：收到远端公告只保存到 ConfirmedProfile，不应用、不报 not-applied
    ///     （MP-007 等价：本端拥有自己的未保存编辑草稿 EditedProfile，远端公告不得改它）。
    /// </summary>
    public sealed partial class PlayerAvatarModule : IMultiplayerModule, IAvatarTerrainLink, IHelloProfileGate, IPlayerSkinRecordPort, IPlayerProfileAuthorityPort, IProfileSkinCatalog, ISpawnPointProvider {
        // ---------------- 自定义角色（官方交换协议，与 ClassicDemo 共用） ----------------

        /// <summary>
        /// 主机保存客户端按钮上传的自定义角色（与 ClassicDemo.StoreRecordSkin 契约一致）：
        /// 校验身份+名字都匹配目标记录、写进玩家记录（WriteRecordSkin）、化身未生成也先存。
        /// 记录里保存皮肤名、性别、皮肤哈希和上传的皮肤数据。
        /// </summary>
        public bool StoreRecordSkin(string identity, string name, int clientId, PlayerSkinAssetRecord skin, int slot, out string reason) {
            // Stays null on success; every early return below sets a reason before returning
            // false.
            reason = null;
            if (skin == null) {
                reason = "皮肤记录为空";
                return false;
            }
            // The slot is validated before any record lookup, and TryValidateSlot supplies the
            // failure text.
            if (!PlayerEditSync.TryValidateSlot(slot, out reason)) return false;
            // Checked before the record is touched, so a file that failed to parse is never
            // overwritten by the SaveIfDirty call below.
            if (m_records.LoadFailed) {
                // 记录文件解析失败时不从本会话改记录 —— 保留磁盘原状（与 ClassicDemo 拒写已加载记录同义）
                reason = "角色记录文件先前解析失败，本会话拒绝写盘";
                return false;
            }
            // Identity, name and slot together form the key, so a change in any one of them misses
            // the record. This method only updates existing records and never creates one.
            string recordKey = PlayerIdentity.RecordKey(identity, name, slot);
            NetworkPlayerRecord record;
            if (!m_records.TryGet(recordKey, out record) || record == null) {
                reason = "身份 " + PlayerIdentity.Describe(recordKey) + " 没有角色记录（尚未创建）";
                return false;
            }
            // A blank skin name keeps the stored name. Sex, hash and data are always replaced, and
            // a null hash or null data becomes an empty array instead of keeping the old bytes.
            // Cloning means later changes to the uploaded arrays do not reach the record.
            if (!string.IsNullOrWhiteSpace(skin.SkinName)) record.SkinName = skin.SkinName.Trim();
            record.PlayerClass = NetworkAvatarSpawner.ToPlayerClass(skin.Sex);
            record.SkinSha256 = skin.Sha256 != null ? (byte[])skin.Sha256.Clone() : new byte[0];
            record.SkinAsset = skin.Data != null ? (byte[])skin.Data.Clone() : new byte[0];
            record.NameConfirmed = true;
            // Put only stages the change; SaveIfDirty performs the write. When the save reports
            // failure, the method returns before the in-memory peer refresh below.
            m_records.Put(recordKey, record);
            if (!m_records.SaveIfDirty()) {
                reason = "写角色记录文件失败（LanriZoPlayers.xml）";
                return false;
            }
            // 顺带同步内存资料（MP-005/MP-006：主机本机应用时也要堵住旧 AUTHORED-<Identity>
            // 缓存；权威身份仍是记录里的 Identity，不是 MP-001 三能力探测标记）
            if (clientId > 0) {
                // Reached only when clientId is positive; for host or local calls (clientId 0 or
                // below) the method stops after the disk write.
                PlayerKey pk = new PlayerKey(clientId, slot);
                // Points the slot returned by EnsurePeerSlot at the just-saved record, so the
                // in-memory identity, key and profile match the file.
                PeerSlot peer = EnsurePeerSlot(pk);
                peer.Identity = identity ?? string.Empty;
                peer.RecordKey = recordKey;
                peer.Profile = RecordToProfile(record);
                // Keyed by client id alone, so the identity from the most recent slot stored for
                // that client is the one kept here.
                m_peerIdentities[clientId] = identity ?? string.Empty;
                // MP-004：名册级改名 + 只刷新皮肤外观 + 哈希，**不刷 60601 身体 marker、不重定位**
                UpdateSkinAppearance(clientId, identity, name, skin, slot);
            }
            return true;
        }

        /// <summary>
        /// MP-004：只更新主机/名册的当前皮肤变量（真名 + 可选皮肤名/哈希），**不**刷
        /// 60601 身体 marker、**不**重定位、**不**重建身体。
        /// 身体 marker 本来就只随创建/重建化身出生；一次只改皮肤名就重定位身体 ⇒ 玩家在别人的
        /// 保存请求里会被拉回出生点（平时换皮肤也真的会被拉回出生点）。
        /// </summary>
        public void UpdateSkinAppearance(int clientId, string identity, string name, PlayerSkinAssetRecord skin) {
            // Legacy overload: always targets slot 0.
            UpdateSkinAppearance(clientId, identity, name, skin, 0);
        }

        /// <summary>MP-010：显式槽位的皮肤外观刷新（ClientId&lt;=0 是本机历史兼容）。</summary>
        public void UpdateSkinAppearance(int clientId, string identity, string name, PlayerSkinAssetRecord skin, int slot) {
            // Client ids of 0 or below leave the roster untouched.
            if (clientId <= 0) return; // 本机路径也走这里时不接管本机记录（本机自己管）
            string slotReason;
            // An invalid slot drops the whole update instead of clamping it, and the error key
            // includes both client id and slot.
            if (!PlayerEditSync.TryValidateSlot(slot, out slotReason)) {
                ErrorOnce("skin-appearance-slot:" + clientId + ":" + slot, "更新皮肤名册时槽位非法（" + slotReason + "）→ 丢弃这次名册更新（不夹紧）");
                return;
            }
            PlayerKey key = new PlayerKey(clientId, slot);
            // The peer's current snapshot is edited in place. If no profile or appearance exists
            // for the key, nothing is broadcast.
            PlayerProfileSnapshot cur = GetPeerProfile(key);
            if (cur == null || cur.Appearance == null) return;
            // Same rules as StoreRecordSkin: a blank skin name keeps the old name. A null skin
            // changes neither field. A non-null skin with a null hash clears the hash to an empty
            // array.
            if (skin != null && !string.IsNullOrWhiteSpace(skin.SkinName)) cur.Appearance.SkinName = skin.SkinName.Trim();
            if (skin != null) cur.Appearance.SkinSha256 = skin.Sha256 != null ? (byte[])skin.Sha256.Clone() : new byte[0];
            // MP-006 结构化：皮肤更新公告 = 皮肤相关的显示字段变化（名字保持真名）。
            // 客户端据此只刷新名册皮肤外观，
            // **不刷 60601 身体 marker、不重定位**（只有创建/重建化身才出生）。
            BroadcastProfile(key, cur, false, identity);
            // The roster broadcast follows the profile broadcast, so receivers already have the
            // new appearance by the time the roster notice arrives.
            BroadcastRoster("皮肤资源 / 哈希更新（玩家键 " + key + "）", false);
        }

        /// <summary>
        /// Order matters. Normalization runs first so any downloaded copies of other players are
        /// removed before slots are announced. Everything after the connection check needs a live
        /// transport and a downloaded world.
        /// </summary>
        void TickClient(GameEntitySystem.Project project) {
            if (project == null) return;
            // These two steps run even while disconnected; only the steps below the transport
            // check need a connection.
            NormalizeDownloadedLocalPlayers(project);
            // 每 tick 按名册调和化身可见性（目标化身可能在对象表完成前创建，terrain 到达后下一次刷新）
            m_spawner.ApplyTerrainUpdateLocations(false);

            // From here on the transport is known to be non-null, which
            // SeedHostAvatarFromHandshake relies on.
            if (m_transport == null || !m_transport.IsConnected) return;
            // 联机角色化身只能叠在「下载下来的联机世界」上 —— 下载世界是主机记录落地的证据
            if (m_downloadedWorlds == null) return;
            // Same world-directory test as normalization: remote avatars are only layered onto a
            // world that came from the host.
            string dir = project.FindSubsystem<Game.SubsystemGameInfo>(false)?.DirectoryName;
            if (string.IsNullOrEmpty(dir)) return;
            if (!m_downloadedWorlds.IsDownloadedWorld(dir)) return;

            // 本地化身集合（含本机 槽位1 槽位2）—— 每次重连刷新 localClientId
            if (m_roster.LocalClientId != m_transport.LocalClientId) {
                // A new local id, for example after a reconnect, clears both signatures so the
                // assigned profile is applied again, and the self flags are re-seeded against the
                // new id.
                m_roster.LocalClientId = m_transport.LocalClientId;
                m_appliedAssignedProfileSignature = string.Empty;
                m_keptLocalStoreSignature = string.Empty;
                SeedSelfFlagFromRoster();
            }

            // 槽位 message 109：主机身份没有兑现 → 客户端明确显示 ProfileRequired 状态并弹出设置玩家屏，
            // 绝不留下未完成化身
            if (m_handshake != null && m_handshake.ProfileRequired) {
                // Returns early, so no host seeding, reconciliation, profile sends or placement
                // happen while the host demands a profile.
                HandleProfileRequired();
                return;
            }

            // MP-005 内存资料应用（真正写进本机 GameDat）。
            // 只在主机分配/持久签名变化时打一次性日志（signature 门），平时静默。
            PlayerProfileSnapshot assigned = m_handshake?.AssignedProfile;
            if (assigned != null && assigned.HasName) {
                // Example: on the first tick after joining, the applied signature is empty and the
                // assigned one is "A", so the store is set once. From then on both equal "A" and
                // the else branch runs.
                if (!string.Equals(m_appliedAssignedProfileSignature, assigned.Signature, StringComparison.Ordinal)) {
                    m_appliedAssignedProfileSignature = assigned.Signature;
                    // 主机记录变化 → 清掉「保留本机」的签名，让主机值重新落地
                    m_keptLocalStoreSignature = string.Empty;
                    // A new host record also clears the kept-local marker above, so the host value
                    // wins over any earlier local edit.
                    m_profileStore?.Set(assigned, "host-record");
                    m_assignedProfileApplied++;
                    Info("主机分配的本机角色资料：名字=" + assigned.Name + " · 性别=" + assigned.Appearance?.Sex + " · 皮肤=" + assigned.Appearance?.SkinName + " → 应用到本机角色（下载世界自带的角色不会冒充自己）");
                } else {
                    // 不重复 Set 主机分配快照 —— 本机资料存储可能刚被编辑玩家屏上报过新值
                    if (m_profileStore != null
                        && !string.Equals(m_profileStore.Profile?.Signature ?? string.Empty, assigned.Signature, StringComparison.Ordinal)) {
                        // The store differs from the assigned snapshot because the user edited
                        // locally. The counter moves once per distinct store signature: a store
                        // going A→B counts once, and ticks that stay at B only repeat the
                        // rate-limited log.
                        string keepSig = m_profileStore.Profile?.Signature ?? string.Empty;
                        if (!string.Equals(m_keptLocalStoreSignature, keepSig, StringComparison.Ordinal)) {
                            m_keptLocalStoreSignature = keepSig;
                            m_assignedProfileKeptLocal++;
                        }
                        LogRateLimited("assigned-kept-local", "主机分配资料是加入时的快照，本机资料存储已有更新（编辑玩家屏改名/换肤）→ 保留本机值，等 108 / 编辑屏退出上报主机（不再每帧用旧快照覆盖；assignedProfileKeptLocal=" + m_assignedProfileKeptLocal + "）");
                    } else {
                        // Store and assignment agree again, so a later divergence is counted
                        // afresh.
                        m_keptLocalStoreSignature = string.Empty;
                    }
                }
            }

            // The host roster entry is seeded before reconciliation so ReconcileClientAvatars can
            // see key (0,0) on the same tick.
            SeedHostAvatarFromHandshake();
            ApplySelfProfileFromStore();
            ReconcileClientAvatars();

            // 已经确认主机化身存在：只计一次
            if (!m_hostAvatarCreated && m_roster.TryGet(PlayerKey.Host, out AvatarRosterEntry hostEntry) && m_spawner.TryGet(PlayerKey.Host, out _)) {
                // The flag limits the counter to the first tick on which both the roster and the
                // spawner hold the host key.
                m_hostAvatarCreated = true;
                m_createdHostAvatars++;
            }

            // MP-002/MP-005：本机槽位公告 + 本机槽位 name+skin 步合并为一条 message 107。
            if (m_profileSendPending) SendLocalProfileIfChanged();
            // Runs every tick. Normalization empties its signature, which forces a fresh
            // announcement once the local player set changes.
            UpdateLocalSlotsAnnouncement();
            // 主机记录的本机角色位置只在下载世界重新加载后的本机化身上应用一次
            ApplyAssignedPlacementOnce(project);
            // Runs after placement on the same tick, and both use their own per-project markers.
            ApplyAssignedTransientStateOnce(project);
        }

        /// <summary>
        /// When the handshake carries no assigned state, crouch is forced to 0 and flying off,
        /// rather than keeping whatever the downloaded world copy stored.
        /// </summary>
        void ApplyAssignedTransientStateOnce(GameEntitySystem.Project project) {
            if (project == null || project == m_clientLocalStateResetProject) return;
            List<Game.PlayerData> locals = new List<Game.PlayerData>(4);
            // With no local players yet, the project marker is not set, so the step retries next
            // tick.
            if (!m_spawner.TryCollectLocalPlayers(project, locals, out _, out _) || locals.Count == 0) return;
            bool assigned = m_handshake != null && m_handshake.HasAssignedState;
            bool changed = false;
            for (int i = 0; i < locals.Count; i++) {
                Game.ComponentPlayer player = locals[i]?.ComponentPlayer;
                // Players without a ComponentPlayer are skipped. If every entry is skipped,
                // changed stays false and the step retries.
                if (player == null) continue;
                if (player.ComponentBody != null) player.ComponentBody.TargetCrouchFactor = assigned && m_handshake.AssignedIsCrouching ? 1f : 0f;
                if (player.ComponentLocomotion != null) {
                    player.ComponentLocomotion.IsCreativeFlyEnabled = assigned && m_handshake.AssignedIsFlying;
                }
                // Counts as done even when body and locomotion are both null, because the project
                // is marked handled below.
                changed = true;
            }
            if (!changed) return;
            m_clientLocalStateResetProject = project;
            Info("客户端本机角色状态已恢复：飞行=" + (assigned && m_handshake.AssignedIsFlying ? "开" : "关") + " · 蹲下=" + (assigned && m_handshake.AssignedIsCrouching ? "开" : "关") + "（来自主机角色记录，下载世界副本状态不冒充本机）");
        }

        /// <summary>
        /// 把主机记录里这台客户端在该联机世界的最后离线位置应用到加载下载世界时自然创建的
        /// 本机角色身体上。只操作引擎自己创建的本机化身；不伪造坐标。
        /// 失败（本机角色还没创建/位置非法）不静默：有界重试 + 稀释日志 + 一次可审计错误。
        /// </summary>
        void ApplyAssignedPlacementOnce(GameEntitySystem.Project project) {
            // Finishes once per project: the marker is set on success, on a non-finite placement,
            // or on an exception.
            if (project == null || project == m_placementAppliedProject) return;
            if (m_handshake == null || !m_handshake.HasAssignedPlacement) return;
            PlayerPlacement placement = m_handshake.AssignedPosition;
            PlayerPlacement spawn = m_handshake.AssignedSpawnPosition;
            // A non-finite placement is treated as a permanent failure for this project; the
            // engine's own spawn is left in place.
            if (!placement.IsFinite) {
                Info("主机下发的角色重新进入位置非法（非有限值）→ 保持引擎出生行为（不猜坐标）");
                m_placementAppliedProject = project; // 永久失败：退役，日志已给出
                return;
            }
            Vector3 target = new Vector3(placement.X, placement.Y, placement.Z);
            // When the spawn point is not finite, the recorded position also serves as the respawn
            // point.
            Vector3 spawnTarget = spawn.IsFinite ? new Vector3(spawn.X, spawn.Y, spawn.Z) : target;
            // 引擎原生出生等地形好才 MakePlayer；临时 AssignedSpawn 出生让本机角色先建出来，随后再贴回记录位置。
            List<Game.PlayerData> locals = new List<Game.PlayerData>(1);
            // Logging is thinned: the wait is reported on pending ticks 1, 50, 100 and so on,
            // while every tick retries.
            if (!m_spawner.TryCollectLocalPlayers(project, locals, out _, out string collectReason) || locals.Count == 0) {
                m_placementPendingTicks++;
                if (m_placementPendingTicks == 1 || m_placementPendingTicks % 50 == 0) {
                    Info("本机角色重新进入位置暂不能应用（" + (collectReason ?? "本机角色还没创建") + "）→ 继续等待本机角色 " + m_placementPendingTicks + " tick");
                }
                return;
            }
            Game.PlayerData local = locals[0];
            Game.ComponentPlayer componentPlayer = local.ComponentPlayer;
            Game.ComponentBody body = componentPlayer?.ComponentBody;
            // A missing body means the engine has not spawned the player yet. SpawnPosition is set
            // first so that a later native spawn also lands on the recorded position.
            if (body == null) {
                local.SpawnPosition = target;
                if (!m_spawner.TrySpawnClientLocalPlayerNow(local, target, out string earlySpawnReason)) {
                    ErrorOnce("assigned-placement-early-spawn", "提前出生本机角色失败（" + (earlySpawnReason ?? "未知") + "）；先保留 SpawnPosition，等引擎原生出生后再贴合");
                    m_placementPendingTicks++;
                    return;
                }
                componentPlayer = local.ComponentPlayer;
                body = componentPlayer?.ComponentBody;
                // The early spawn succeeded but no body exists yet, so the next tick checks again.
                if (body == null) {
                    m_placementPendingTicks++;
                    return;
                }
                Info("客户端本机角色已提前出生（不等原生 WaitForTerrain），出生位置=" + DescribePlacement(placement));
            }
            Game.ComponentHealth componentHealth = componentPlayer?.ComponentHealth;
            // While health is 0 or below, nothing is applied. The marker stays unset, so the body
            // from the next respawn receives the position.
            if (componentHealth != null && componentHealth.Health <= 0f) {
                // 玩家死亡期间不应用：下一次原生重生会创建新 body，再应用
                m_placementPendingTicks++;
                return;
            }
            try {
                // Velocity is zeroed together with the move, so motion from the old location does
                // not carry on after the teleport.
                body.Position = target;
                body.Velocity = Vector3.Zero;
                // 成功恢复位置的同时把复活点也设成主机记录的复活点
                local.SpawnPosition = spawnTarget;
                m_placementAppliedProject = project;
                m_placementApplied++;
                Info("本机角色已放到主机记录的最后离线位置 " + DescribePlacement(placement) + "（复活点 " + DescribePlacement(spawn.IsFinite ? spawn : placement) + "，来自主机的 LanriZoPlayers.xml，不写 Project.xml）");
            } catch (Exception ex) {
                // The error key includes the project hash, so each loaded project can report its
                // own failure.
                ErrorOnce("assigned-placement:" + project.GetHashCode(), "应用主机记录的本机角色位置失败（" + ex.GetType().Name + " " + ex.Message + "）→ 本机角色停在引擎出生点（明确失败，不伪造位置）");
                m_placementAppliedProject = project; // 永久失败：退役，日志已给出
            }
        }

        /// <summary>
        /// Two decimals at most and invariant culture, for example (1.5, 64, -3.25) becomes
        /// "(1.5,64,-3.25)".
        /// </summary>
        static string DescribePlacement(PlayerPlacement placement) {
            return "(" + placement.X.ToString("0.##", CultureInfo.InvariantCulture) + ","
                 + placement.Y.ToString("0.##", CultureInfo.InvariantCulture) + ","
                 + placement.Z.ToString("0.##", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// 本机角色归一化（客户端，下载世界加载后，每个世界成功一次）。
        /// 引擎自己创建的本机角色上限只有 SubsystemPlayers.MaxPlayers =4；下载世界里带来的
        /// 主机/远端角色副本会被客户端枚举成「本机角色」并上报到自己的槽位公告。
        ///
        /// 归属判定交给 <see cref="LocalPlayerNormalization.Decide"/>：输入是本机角色候选、
        /// 主机名册槽位（含握手主机资料）、本机自己的槽位（名册 + 主机分配/本机资料）；
        /// 它给出保留/移除清单，无法判断时失败，本机角色保持原样，绝不猜。
        /// 每个要移除的角色都先在本次枚举的 PlayersData 里重新找到再移除
        /// （<see cref="NetworkAvatarSpawner.RemoveLocalPlayer"/>），找不到或移除失败就下个 tick 重试。
        /// 全部成功后重置本机槽位公告，下个 tick 按重算后的本机列表重新上报。
        /// </summary>
        void NormalizeDownloadedLocalPlayers(GameEntitySystem.Project project) {
            // A different project resets every once-per-world flag, the capacity refusals and both
            // profile signatures. Because TickClient calls this first, the assigned profile is
            // re-applied in the new world.
            if (project != m_normalizeProject) {
                // 新一局世界：重置防抖状态
                m_normalizeProject = project;
                m_normalizeApplied = false;
                m_normalizeAlreadyLogged = false;
                m_normalizeLastFailure = string.Empty;
                m_normalizeNoPortLogged = false;
                m_normalizeNoWorldLogged = false;
                m_normalizeNotClientLogged = false;
                m_capacityRefusedKeys.Clear();
                m_appliedAssignedProfileSignature = string.Empty;
                m_keptLocalStoreSignature = string.Empty;
            }
            // The skip counter moves once per project, not once per tick.
            if (m_normalizeApplied) {
                if (!m_normalizeAlreadyLogged) { m_normalizeAlreadyLogged = true; m_normalizeSkippedAlready++; }
                return;
            }
            string dir = project.FindSubsystem<Game.SubsystemGameInfo>(false)?.DirectoryName;
            // Each skip reason below is logged and counted only once per project, yet all of them
            // leave m_normalizeApplied false, so the check repeats every tick.
            if (string.IsNullOrEmpty(dir)) {
                if (!m_normalizeNoWorldLogged) {
                    m_normalizeNoWorldLogged = true;
                    m_normalizeSkippedNoWorld++;
                    Info("本机角色归一化跳过（no-world）：Project 还没有世界目录（世界仍在加载）→ 等世界就绪后的第一个客户端 tick 再做");
                }
                return;
            }
            if (m_downloadedWorlds == null) {
                if (!m_normalizeNoPortLogged) {
                    m_normalizeNoPortLogged = true;
                    m_normalizeFailures++;
                    ErrorOnce("normalize-no-download-port", "本机角色归一化失败：没有下载世界端口（IDownloadedWorldPort）→ 无法判断当前世界是不是下载来的联机世界；不执行归一化（客户端可能把主机角色当成自己的槽位公告）");
                }
                return;
            }
            // In a world that was not downloaded, the local players are kept as they are and never
            // marked normalized, so the check stays active but silent.
            if (!m_downloadedWorlds.IsDownloadedWorld(dir)) {
                if (!m_normalizeNotClientLogged) {
                    m_normalizeNotClientLogged = true;
                    m_normalizeSkippedNotClient++;
                    Info("本机角色归一化跳过（not-client）：当前世界「" + dir + "」不是下载来的联机世界（本端不是客户端 / 单机世界）→ 本机角色全部属于本机");
                }
                return;
            }
            List<Game.PlayerData> localPlayers = new List<Game.PlayerData>(4);
            // Enumeration failure goes through NoteNormalizeFailure and is retried next tick.
            if (!m_spawner.TryCollectLocalPlayers(project, localPlayers, out bool recordsTruncated, out string enumerateReason)) {
                NoteNormalizeFailure(enumerateReason ?? "读本机角色失败");
                return;
            }
            // Over the limit, the plan is built from only the players the enumeration returned.
            if (recordsTruncated) {
                Info("本机角色归一化：世界里的本机角色超过引擎上限 " + Game.SubsystemPlayers.MaxPlayers + "（" + enumerateReason + "）→ 按枚举结果处理前 " + localPlayers.Count + " 个");
            }
            List<LocalPlayerCandidate> localCandidates = BuildLocalPlayerCandidates(localPlayers);
            List<LocalPlayerSlotRef> hostSlots = BuildHostSlotRefs();
            List<LocalPlayerSlotRef> ownSlots = BuildOwnSlotRefs();
            int remoteAvatars = CountRemoteCharacters();
            // 没有主机名册时，远端角色数至少按本地角色数算
            if (hostSlots.Count == 0) remoteAvatars = Math.Max(remoteAvatars, localCandidates.Count);
            LocalPlayerNormalizePlan plan = LocalPlayerNormalization.Decide(
                true, true, true, false, localCandidates, hostSlots, ownSlots, m_localSlotsCount, remoteAvatars);
            // A failed plan leaves the local players untouched and retries the whole decision next
            // tick.
            if (plan.Failed) {
                NoteNormalizeFailure(plan.FailureReason);
                return;
            }
            if (!plan.Apply) {
                // 前置条件缺失已上面 return 了，这里只会是意外路径
                m_normalizeFailures++;
                ErrorOnce("normalize-unexpected-skip", "本机角色归一化意外跳过（" + plan.Skip + "）：" + plan.Reason + " → 本机角色保持原样（这是逻辑错误，不是正常路径）");
                return;
            }
            // Clears the last failure so that a later repeat of an earlier reason is counted
            // again.
            m_normalizeLastFailure = string.Empty;
            // 逐个安全移除（每次移除前在 PlayersData 里重新找，防止重复删/删错项）
            int removedNow = 0;
            int removeFailures = 0;
            for (int i = 0; i < plan.Remove.Count; i++) {
                LocalPlayerCandidate target = plan.Remove[i];
                // The player is looked up by PlayerIndex in this tick's enumeration. Removed
                // entries leave the list at the Remove call below, so a duplicate index in the
                // plan cannot remove a second player.
                Game.PlayerData data = FindLocalPlayerData(localPlayers, target.PlayerIndex);
                if (data == null) {
                    removeFailures++;
                    m_normalizeFailures++;
                    ErrorOnce("normalize-missing:" + target.PlayerIndex, "本机角色归一化：要移除的 " + target.Describe() + " 在 PlayersData 里已经找不到 → 跳过（下个 tick 重新判定）");
                    continue;
                }
                if (m_spawner.RemoveLocalPlayer(project, data, out string removeReason)) {
                    localPlayers.Remove(data);
                    removedNow++;
                } else {
                    removeFailures++;
                    m_normalizeFailures++;
                    ErrorOnce("normalize-remove:" + target.PlayerIndex, "本机角色归一化：移除 " + target.Describe() + " 失败：" + removeReason + " → 保留原样，下个 tick 重试（不假装已移除）");
                }
            }
            // Any failure leaves normalization unmarked. The next tick enumerates again and asks
            // Decide for a new plan instead of resuming this one.
            if (removeFailures > 0) {
                Warn("本机角色归一化未完成：" + plan.LocalPlayerCount + " 个本机角色里已移除 " + removedNow + " 个、失败 " + removeFailures + " 个 → 下个 tick 重试（Phase 1 槽位公告暂不刷新）");
                return;
            }
            // Statistics are added only on the single successful pass per project.
            m_normalizeApplied = true;
            m_normalizeLocalPlayers += plan.LocalPlayerCount;
            m_normalizeRemoved += removedNow;
            m_normalizeKept += plan.KeptCount;
            m_normalizeAmbiguous += plan.AmbiguousMatches;
            if (plan.CapacityLimited) {
                m_normalizeCapacityRefusals += plan.CapacityRefusedRemotes;
                Warn("本机角色归一化（limited roster）：" + plan.CapacityReason + "；被拒绝的远端角色不会建化身（每个玩家键一条日志 + avatarCapacityRefusals 计数）");
            }
            if (plan.AmbiguousMatches > 0) {
                Warn("本机角色归一化：发现 " + plan.AmbiguousMatches + " 个本地角色的名字/性别/皮肤同时匹配主机槽位与本机资料 → 按\"下载世界里除本机自己那条外的角色都来自主机档案\"判为主机副本移除；本机自己那条按引擎顺序保留（不会误删自己）");
            }
            // 化身集合已经本机化，重置强迫下一个 tick 按重算后的本机化身重新上报一次
            m_localSlotsSignature = string.Empty;
            // Clearing signature and count makes UpdateLocalSlotsAnnouncement report the reduced
            // local set on the next call.
            m_localSlotsCount = 0;
            Info("客户端本机角色已归一化（Phase 2）：世界「" + dir + "」本地角色 " + plan.LocalPlayerCount + " 个 → 保留 " + plan.KeptCount + " 个（" + DescribeCandidates(plan.Keep) + "）、移除 " + removedNow + " 个（" + DescribeRemovals(plan) + "）" + (plan.HostRosterMissing ? "；没有主机槽位名册：除保留项外的本地角色按下载来的主机副本移除" : string.Empty));
            Info("Phase 1 重新枚举：本机槽位公告已重置（localSlots=" + plan.KeptCount + "）→ 之后只上报本机自己的槽位，不再包含主机角色副本；ESC 统计读的是本机玩家 PlayerIndex=" + (plan.Keep.Count > 0 ? plan.Keep[0].PlayerIndex.ToString() : "-1") + "（EnsureLocalStatsOwnership 仍以它为本机槽位）");
        }

        void NoteNormalizeFailure(string reason) {
            // Example: the reasons A, A, B, A raise the failure counter three times. The ErrorOnce
            // key includes the reason text, so each distinct reason has its own key.
            string text = string.IsNullOrEmpty(reason) ? "未知原因" : reason;
            if (!string.Equals(text, m_normalizeLastFailure, StringComparison.Ordinal)) {
                m_normalizeLastFailure = text; // 原因变化才记一次计数（每 tick 重试会重复产生同一原因）
                m_normalizeFailures++;
            }
            ErrorOnce("normalize-failed:" + text, "本机角色归一化失败：" + text + " → 本机角色保持原样；下个 tick 重试（不静默跳过）");
        }

        /// <summary>把引擎的本机角色列表变成核心层的候选列表（保留枚举顺序）。</summary>
        static List<LocalPlayerCandidate> BuildLocalPlayerCandidates(List<Game.PlayerData> localPlayers) {
            // Order follows the enumeration. Only list index 0 is marked IsAdoptedSelf, so if the
            // first entry is null, no candidate is marked as self.
            List<LocalPlayerCandidate> candidates = new List<LocalPlayerCandidate>(localPlayers.Count);
            for (int i = 0; i < localPlayers.Count; i++) {
                Game.PlayerData data = localPlayers[i];
                if (data == null) continue;
                candidates.Add(new LocalPlayerCandidate {
                    PlayerIndex = data.PlayerIndex,
                    Name = (data.Name ?? string.Empty).Trim(),
                    Sex = NetworkAvatarSpawner.ToPlayerSex(data.PlayerClass),
                    SkinName = (data.CharacterSkinName ?? string.Empty).Trim(),
                    IsAdoptedSelf = i == 0
                });
            }
            return candidates;
        }

        /// <summary>
        /// 主机名册里属于主机的槽位（ClientId==0），加上握手带来的主机资料。
        /// 名册条目优先（它是这台客户端唯一信任的主机档案）。
        /// </summary>
        List<LocalPlayerSlotRef> BuildHostSlotRefs() {
            // Roster entries for client 0 come first. The handshake host profile is added only if
            // it has a name and no slot-0 entry exists yet.
            List<LocalPlayerSlotRef> slots = new List<LocalPlayerSlotRef>(4);
            IReadOnlyList<AvatarRosterEntry> entries = m_roster.Entries;
            for (int i = 0; i < entries.Count; i++) {
                AvatarRosterEntry entry = entries[i];
                if (entry.Key.ClientId == 0) slots.Add(ToSlotRef(entry, "roster:host"));
            }
            PlayerProfileSnapshot handshakeHost = m_handshake?.HostProfile;
            // Missing appearance defaults to Male with an empty skin name, the same default used
            // in ToSlotRef.
            if (handshakeHost != null && handshakeHost.HasName && !HasSlot(slots, 0)) {
                slots.Add(new LocalPlayerSlotRef {
                    Key = PlayerKey.Host,
                    Name = (handshakeHost.Name ?? string.Empty).Trim(),
                    Sex = handshakeHost.Appearance?.Sex ?? PlayerSex.Male,
                    SkinName = (handshakeHost.Appearance?.SkinName ?? string.Empty).Trim(),
                    Source = "handshake:host_profile"
                });
            }
            return slots;
        }

        /// <summary>
        /// 这台客户端自己的档案（主机分配资料优先，其次本机资料存储）。
        /// 有名册条目时提供自己的名册槽位。
        /// </summary>
        List<LocalPlayerSlotRef> BuildOwnSlotRefs() {
            List<LocalPlayerSlotRef> slots = new List<LocalPlayerSlotRef>(4);
            // Falls back to the roster's id only when the transport is null. A negative id matches
            // no roster entries.
            int localClientId = m_transport?.LocalClientId ?? m_roster.LocalClientId;
            IReadOnlyList<AvatarRosterEntry> entries = m_roster.Entries;
            for (int i = 0; i < entries.Count; i++) {
                AvatarRosterEntry entry = entries[i];
                if (localClientId >= 0 && entry.Key.ClientId == localClientId) slots.Add(ToSlotRef(entry, "roster:self"));
            }
            // The host-assigned profile is preferred over the locally stored one.
            PlayerProfileSnapshot ownProfile = m_handshake?.AssignedProfile ?? m_profileStore?.Profile;
            if (ownProfile != null && ownProfile.HasName && !HasSlot(slots, 0)) {
                // With a negative local id, the fallback key uses client 0, slot 0.
                slots.Add(new LocalPlayerSlotRef {
                    Key = new PlayerKey(localClientId >= 0 ? localClientId : 0, 0),
                    Name = (ownProfile.Name ?? string.Empty).Trim(),
                    Sex = ownProfile.Appearance?.Sex ?? PlayerSex.Male,
                    SkinName = (ownProfile.Appearance?.SkinName ?? string.Empty).Trim(),
                    Source = "assigned-profile"
                });
            }
            return slots;
        }

        /// <summary>
        /// Names and skin names are trimmed, and a missing appearance becomes Male with an empty
        /// skin.
        /// </summary>
        static LocalPlayerSlotRef ToSlotRef(AvatarRosterEntry entry, string source) {
            return new LocalPlayerSlotRef {
                Key = entry.Key,
                Name = (entry.Name ?? string.Empty).Trim(),
                Sex = entry.Appearance?.Sex ?? PlayerSex.Male,
                SkinName = (entry.Appearance?.SkinName ?? string.Empty).Trim(),
                Source = source
            };
        }

        /// <summary>
        /// Compares the Slot number only, not the ClientId.
        /// </summary>
        static bool HasSlot(List<LocalPlayerSlotRef> slots, int slot) {
            for (int i = 0; i < slots.Count; i++) {
                if (slots[i] != null && slots[i].Key.Slot == slot) return true;
            }
            return false;
        }

        /// <summary>
        /// With a negative local id, every roster entry counts as remote.
        /// </summary>
        int CountRemoteCharacters() {
            int localClientId = m_transport?.LocalClientId ?? m_roster.LocalClientId;
            int count = 0;
            IReadOnlyList<AvatarRosterEntry> entries = m_roster.Entries;
            for (int i = 0; i < entries.Count; i++) {
                if (localClientId < 0 || entries[i].Key.ClientId != localClientId) count++;
            }
            return count;
        }

        /// <summary>
        /// Returns the first match, or null when the index is no longer in the list.
        /// </summary>
        static Game.PlayerData FindLocalPlayerData(List<Game.PlayerData> players, int playerIndex) {
            for (int i = 0; i < players.Count; i++) {
                if (players[i] != null && players[i].PlayerIndex == playerIndex) return players[i];
            }
            return null;
        }

        static string DescribeCandidates(List<LocalPlayerCandidate> candidates) {
            if (candidates == null || candidates.Count == 0) return "(none)";
            List<string> labels = new List<string>(candidates.Count);
            for (int i = 0; i < candidates.Count; i++) {
                if (candidates[i] != null) labels.Add(candidates[i].Describe());
            }
            return labels.Count == 0 ? "(none)" : string.Join("、", labels);
        }

        /// <summary>
        /// RemoveReasons is read in parallel with Remove by index; a missing reason gets a
        /// placeholder.
        /// </summary>
        static string DescribeRemovals(LocalPlayerNormalizePlan plan) {
            if (plan == null || plan.Remove.Count == 0) return "nothing to remove";
            List<string> parts = new List<string>(plan.Remove.Count);
            for (int i = 0; i < plan.Remove.Count; i++) {
                string reason = i < plan.RemoveReasons.Count ? plan.RemoveReasons[i] : "原因未记录";
                parts.Add(plan.Remove[i].Describe() + " ← " + reason);
            }
            return string.Join("；", parts);
        }

        /// <summary>
        /// 化身容量预算：引擎槽位 MaxPlayers=4。本机角色已经占了引擎槽位，每个新的远端化身
        /// 都要再占一个；本机角色数 + 已有远端化身数达到上限 => **显式拒绝**该远端化身创建，
        /// 每个玩家键限一条日志（记入 avatarCapacityRefusals），不静默超限、绝不动本机角色。
        /// </summary>
        bool TryReserveAvatarCapacity(PlayerKey key, int localCount) {
            // Example with MaxPlayers 4: one local player plus two spawned avatars uses 3 and is
            // allowed, while one plus three reaches 4 and is refused. A granted key leaves the
            // refused set, so a later refusal is counted and logged again.
            int wouldUse = localCount + m_spawner.Count;
            if (wouldUse < Game.SubsystemPlayers.MaxPlayers) {
                m_capacityRefusedKeys.Remove(key);
                return true;
            }
            // Counted only when the key is newly added, so repeated refusals for one key count
            // once until it is granted or the set is cleared on a project change.
            if (m_capacityRefusedKeys.Add(key)) {
                m_avatarCapacityRefusals++;
                ErrorOnce("avatar-capacity:" + key, "拒绝为玩家键 " + key + " 创建远端化身：引擎玩家槽位 0.." + (Game.SubsystemPlayers.MaxPlayers - 1)
                          + " 已占满（SubsystemPlayers.MaxPlayers / SubsystemGameWidgets.MaxGameWidgets = "
                          + Game.SubsystemPlayers.MaxPlayers + "）—— 本机角色 " + localCount + " 个 + 已有远端化身 "
                          + m_spawner.Count + " 个 = " + wouldUse + "；名册超出容量（limited roster：显式拒绝，不静默超限，也不会动本机角色）");
            }
            return false;
        }

        /// <summary>
        /// 不可进入联机（槽位 message 109）：显示设置玩家屏，绝不创建角色。
        /// 握手不再要求资料时清掉已弹屏标记。
        /// </summary>
        void HandleProfileRequired() {
            // Clearing the prompt flag lets a later profile requirement show the screen again.
            if (!(m_handshake?.ProfileRequired ?? false)) {
                m_profilePromptShown = false;
                return;
            }
            // The reason from the handshake is passed straight to the screen.
            ShowProfileRequiredScreen(m_handshake.ProfileRequiredReason);
        }

        /// <summary>
        /// Only sets IsSelf on matching entries and never clears it on the others.
        /// </summary>
        void SeedSelfFlagFromRoster() {
            IReadOnlyList<AvatarRosterEntry> entries = m_roster.Entries;
            for (int i = 0; i < entries.Count; i++) {
                if (entries[i].Key.ClientId == m_roster.LocalClientId) entries[i].IsSelf = true;
            }
        }

        /// <summary>
        /// 把主机身份 + 主机资料落地为主机的(0,0)化身。
        /// 资料来自 HelloAck.host_profile（旧主机为空 → 按默认外观降级并记录）。
        /// </summary>
        void SeedHostAvatarFromHandshake() {
            // m_transport is not null-checked here; TickClient reaches this call only after
            // confirming a connected transport.
            string identity = (m_transport.HostIdentity ?? string.Empty).Trim();
            string hostName = (m_transport.HostName ?? string.Empty).Trim();
            // Without a host identity, nothing is created. The call repeats each tick until the
            // identity arrives.
            if (identity.Length == 0) {
                ErrorOnce("client-no-host-identity", "握手（HelloAck）没有带回主机身份 → 拒绝创建主机角色：旧实现用 GetNetworkRecordKey(0) 那种 index 兜底键，本重写版明确不做；等主机身份到达后会自动重试");
                return;
            }
            // The host identity must differ from the local identity; a match counts as a rejected
            // peer.
            if (string.Equals(identity, PlayerIdentity.LocalIdentity(), StringComparison.Ordinal)) {
                m_rejectedPeers++;
                ErrorOnce("client-host-is-self", "拒绝创建主机角色：握手里的主机身份与本机身份相同（" + PlayerIdentity.Shorten(identity) + "）—— 同一个 UserId 不可能是两台机器上的两个人");
                return;
            }
            // Only the first seed comes from the join-time HelloAck; afterwards the host's own
            // roster/profile broadcasts own key (0,0), so a later rename is not overwritten.
            if (m_roster.TryGet(PlayerKey.Host, out _)) return;
            // Runs only while the roster lacks the host key, so the handshake profile seeds it
            // just once.
            PlayerProfileSnapshot profile = m_handshake?.HostProfile;
            // A profile without a name is dropped here, so the name and appearance fall back
            // below.
            if (profile != null && !profile.HasName) profile = null;
            // 绝不拿 "Host" / "Android User" 当化身名字
            string name = profile?.HasName == true ? profile.Name : (hostName.Length > 0 ? hostName : string.Empty);
            if (name.Length == 0) {
                m_avatarAppearanceUnavailable++;
                ErrorOnce("client-host-no-name", "HelloAck 没有主机名字（host_profile 与 host_name 都为空）→ 不建主机化身（绝不拿 \"Host\"/\"Android User\" 兜底）");
                return;
            }
            // Without a profile, the avatar gets a Male default appearance with no skin and empty
            // clothes, and the gap is counted and logged.
            if (profile == null) {
                m_avatarAppearanceUnavailable++;
                ErrorOnce("client-host-no-appearance", "HelloAck 没有主机资料（旧主机 / 主机没有本机角色）→ 主机化身按引擎默认外观创建；这是唯一没有真实皮肤来源的情况，已明确记录（不伪造皮肤/性别）");
                profile = new PlayerProfileSnapshot { Name = name, Appearance = new PlayerAppearance { Sex = PlayerSex.Male, SkinName = string.Empty, Clothes = PlayerAppearance.CreateEmptyClothes() } };
            }
            // The roster returns the changes, and only those are acted on.
            IReadOnlyList<AvatarRosterChange> changes = m_roster.Apply(PlayerKey.Host, identity, name, profile.Appearance, true, "HelloAck.host_profile");
            // Only the changes returned by Apply are passed on, so a re-seed that changes nothing
            // triggers nothing.
            ApplyRosterChanges(changes, "主机握手资料");
        }
    }
}
