/*
 * Keeps the host's character records and the profile sync built on them. A timed refresh copies
 * each spawned avatar's state into the record store and rebroadcasts profiles whose signature
 * changed. A separate pass compares the host's own local slots against remembered signatures to
 * announce or retract them. Hello admission looks up or creates a record keyed by identity and
 * name, migrates records that were never confirmed or have no skin, and returns stored placement.
 * Spawn points go from host records and an online table to clients, which write them onto
 * PlayerData, while incoming profiles update the host's records or, on clients, their own store or
 * roster.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using GameEntitySystem;
using Engine;
using Engine.Serialization;
using Game;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using PlayerAppearance = LanriZo.Players.PlayerAppearance;
using PlayerPlacement = LanriZo.Players.PlayerPlacement;

namespace LanriZo.Modules
{
    public sealed partial class PlayerAvatarModule : IMultiplayerModule, IAvatarTerrainLink, IHelloProfileGate, IPlayerSkinRecordPort, IPlayerProfileAuthorityPort, IProfileSkinCatalog, ISpawnPointProvider
    {
        /// <summary>
        /// 主机侧的角色记录管家。
        /// 每 5 秒把每个化身的最新状态写回「角色记录」并落盘；资料有变化就广播给所有客户端。
        /// </summary>
        private void RefreshHostRecords(double now)
        {
            // The caller's time in seconds becomes milliseconds, and the refresh runs only once
            // the interval has passed since the last run; with a 5000 ms interval, a run at
            // now=10.0 s (10000 ms) blocks every call until now reaches 15.0 s.
            var nowMs = (long)(now * 1000.0);
            if (nowMs - m_lastRefreshMs < RecordRefreshIntervalMs) return;
            m_lastRefreshMs = nowMs;

            // dirty becomes true as soon as any record is captured, not only when a signature
            // changed, so every refresh that captured something asks the store to save and
            // SaveIfDirty decides whether to write.
            var dirty = false;
            // The keys are copied with ToArray, so the loop runs over a fixed list even if the
            // spawner's keys change during the broadcasts below.
            foreach (var key in m_spawner.Keys.ToArray())
            {
                if (!m_spawner.TryGetRecordKey(key, out var recordKey)) continue;
                // oldRecord stays null for a key whose record is not stored yet, and
                // CaptureForStorage receives it as the base to build on.
                m_records.TryGet(recordKey, out var oldRecord);
                var record = CaptureForStorage(key, oldRecord);
                if (record == null) continue;
                // With no previous record the old signature is empty, so the first capture of a
                // player whose signature is not empty counts as a change and is broadcast.
                var oldSignature = oldRecord != null ? RecordToProfile(oldRecord).Signature : string.Empty;
                var profile = RecordToProfile(record);
                m_records.Put(recordKey, record);
                dirty = true;
                // The peer slot always receives the freshly captured profile and record key, even
                // when nothing changed, so TryGetKnownProfile reads current data from it.
                var peer = EnsurePeerSlot(key);
                peer.RecordKey = recordKey;
                peer.Profile = profile;
                // Ordinal signature comparison is the only change test, and a roster broadcast
                // goes out for each changed player inside the loop rather than once at the end.
                if (!string.Equals(oldSignature, profile.Signature, StringComparison.Ordinal))
                {
                    m_avatarsUpdated++;
                    Info($"联机角色资料变化：玩家键 {key} · 名字={record.Name} · 性别={record.PlayerClass} · 皮肤={record.SkinName} → 广播给所有客户端");
                    BroadcastProfile(key, profile, false);
                    BroadcastRoster("客户端资料变化");
                }
            }

            if (dirty) m_records.SaveIfDirty();
        }

        private void SyncHostLocalSlots(string why)
        {
            // Local players are collected fresh from the current project; on failure the method
            // returns before touching the remembered slot signatures, so no slot is retracted
            // while the host's data cannot be read.
            var locals = new List<PlayerData>(4);
            if (!m_spawner.TryCollectLocalPlayers(GameManager.Project, locals, out var tooMany, out var collectWhy))
            {
                m_avatarAppearanceUnavailable++;
                ErrorOnce("host-profile-unavailable", $"主机自己的资料取不到（{collectWhy ?? "没有本机角色"}）→ 客户端会明确记录\"主机外观未知\"，不会伪造性别/皮肤（检查主机是否已经进入世界并有本机角色）");
                return;
            }

            m_hostSlotsCount = locals.Count;
            // An empty list still falls through: nothing is added to present, so the removal loop
            // below retracts every slot that was announced before.
            if (locals.Count == 0)
            {
                m_avatarAppearanceUnavailable++;
                ErrorOnce("host-profile-empty", $"主机当前没有本机角色（{collectWhy ?? "PlayersData 为空"}）→ 收回已公告的主机槽位（客户端会摘掉对应化身）");
            }
            if (tooMany)
            {
                m_tooManySlots++;
                LogRateLimited("host-slots-too-many", collectWhy);
            }

            var roster = false;
            var present = new HashSet<int>();
            // A slot is broadcast only when its signature differs from the one remembered for that
            // slot index, so repeated calls with unchanged data send nothing.
            for (var i = 0; i < locals.Count; i++)
            {
                var profile = m_spawner.CaptureProfile(locals[i], out var profileWhy);
                if (profile == null)
                {
                    m_avatarAppearanceUnavailable++;
                    ErrorOnce("host-slot-profile:" + i, $"主机本机槽位 {i} 的资料取不到（{profileWhy}）→ 这个槽位暂时不广播（客户端保留上一份外观，绝不伪造）");
                    continue;
                }
                present.Add(i);
                var signature = profile.Signature;
                if (m_hostSlotSignatures.TryGetValue(i, out var oldSignature) && string.Equals(oldSignature, signature, StringComparison.Ordinal)) continue;
                m_hostSlotSignatures[i] = signature;
                roster = true;
                // Host local players always use client id 0 with their slot index, e.g. the second
                // local player becomes PlayerKey(0, 1).
                var key = new PlayerKey(0, i);

                // 主机本机角色：名字用 PlayerData.Name 真实资料，角色记录键用身份 + 名字 + 槽位。
                ResolveName(PlayerIdentity.RecordKey(PlayerIdentity.LocalIdentity(), profile.Name, i), profile.Name, $"主机本机角色 PlayerData.Name（槽位 {i}）");

                Info($"主机本机角色资料（槽位 {i}：名字={profile.Name} · 性别={profile.Appearance.Sex} · 皮肤={profile.Appearance.SkinName}）已变化 → 广播给所有客户端");
                BroadcastProfile(key, profile, true, PlayerIdentity.LocalIdentity());
            }

            // Every remembered slot missing from present is forgotten and a removal is broadcast
            // for it; the loop runs over a copy of the keys so the dictionary can be changed
            // inside it.
            foreach (var removedSlot in m_hostSlotSignatures.Keys.ToArray())
            {
                if (present.Contains(removedSlot)) continue;
                m_hostSlotSignatures.Remove(removedSlot);
                roster = true;
                var key = new PlayerKey(0, removedSlot);
                Info($"主机本机槽位 {removedSlot} 消失 → 广播离开通知（客户端会摘掉这个化身）");
                BroadcastAvatarRemove(key, PlayerIdentity.LocalIdentity(), "主机移除了本机角色槽位 " + removedSlot);
            }

            // The roster is rebroadcast at most once, after all announcements and removals, and
            // only if something changed.
            if (roster) BroadcastRoster("主机本机角色变化：" + (why ?? string.Empty));
        }

        /// <summary>
        /// 主机决定 Hello 能不能直接进局。
        /// 用客户端身份 + 名字签出记录键；有记录就写进 <c>m_peerIdentities</c>，
        /// 角色记录里带着复活点/位置就回填到决定里；没有记录就用 Hello.profile 里的完整资料新建。
        /// 在主线程同步写角色记录（<see cref="LanriZoPlayersXml"/>），直接回真实决定。
        /// </summary>
        public HelloProfileDecision AcceptHello(int clientId, string identity, string name, PlayerProfileSnapshot claimedProfile, bool rejoin)
        {
            var decision = new HelloProfileDecision();
            var project = GameManager.Project;
            // Without a loaded world nothing can be looked up, so the client is told a profile is
            // required and no record is touched.
            if (project == null)
            {
                decision.ProfileRequired = true;
                decision.Reason = "主机还没有加载世界（Project 为空）→ 无法确认/创建角色";
                return decision;
            }
            var info = project.FindSubsystem<SubsystemGameInfo>(false);
            // Records for the current world's directory are loaded before the lookup; when the
            // game-info subsystem is missing, a null directory is passed on.
            m_records.EnsureLoaded(info?.DirectoryName, true);

            // The identity is trimmed and null becomes empty before the key is built, so " abc "
            // and "abc" reach the same record; the name is passed unchanged.
            var id = (identity ?? string.Empty).Trim();
            var key = PlayerIdentity.RecordKey(id, name);
            decision.RecordKey = key;

            if (m_records.TryGet(key, out var record))
            {
                var fromRecord = RecordToProfile(record);
                // Two conditions trigger migration: the stored name was never confirmed, or the
                // stored appearance is not usable. A complete claimed profile repairs both and is
                // saved at once; without one, an unconfirmed name rejects the Hello, while a
                // confirmed name with missing appearance is accepted and only logged.
                var noMigration = !record.NameConfirmed;
                var missingSkin = !IsUsableAppearance(fromRecord);
                if (noMigration || missingSkin)
                {
                    // 记录的名字没有确认过，或者缺皮肤/性别：客户端带着完整资料就迁移为真实资料；
                    // 否则名字未确认就拒绝（绝不把默认名当真实资料）。
                    if (claimedProfile != null && IsCompleteProfile(claimedProfile))
                    {
                        ApplyProfileToRecord(record, claimedProfile, false);
                        record.NameConfirmed = true;
                        m_records.Put(key, record);
                        m_records.SaveIfDirty();
                        fromRecord = RecordToProfile(record);
                        Info($"身份 {PlayerIdentity.Describe(key)}" + (noMigration
                                 ? " 的角色记录是旧构建的默认名字（引擎显示名）→ 已用客户端 Hello.profile 迁移为真实资料"
                                 : " 的旧角色记录缺少皮肤/性别资料 → 已用客户端 Hello.profile 补齐")
                            + $"（名字 {record.Name} · 性别 {record.PlayerClass} · 皮肤 {record.SkinName}）");
                        noMigration = false;
                        missingSkin = false;
                    }
                    else
                    {
                        if (noMigration)
                        {
                            decision.ProfileRequired = true;
                            decision.HasCharacter = false;
                            decision.Reason = "角色记录没有确认过真实资料（旧构建把引擎默认显示名当名字写入）：需要重新创建一次角色以取得真实姓名/性别/皮肤";
                            m_avatarAppearanceUnavailable++;
                            Warn($"身份 {PlayerIdentity.Describe(key)} 的角色记录未确认过真实资料（名字 {record.Name}）→ 要求客户端重新创建角色（一次显式迁移，不把默认名当真实资料）");
                            return decision;
                        }
                        // 没有完整资料可补：沿用这份记录，明确记录外观未知。
                        m_avatarAppearanceUnavailable++;
                        ErrorOnce("record-appearance:" + key, $"身份 {PlayerIdentity.Describe(key)} 的角色记录没有皮肤（SkinName 为空），客户端也没带完整资料 → 客户端会明确记录\"外观未知\"（不伪造皮肤/性别）");
                    }
                }

                // An admitted client's peer slot is always slot 0 of its client id, and
                // m_peerIdentities maps that client id to the trimmed identity for later
                // spawn-point tables.
                var peer = EnsurePeerSlot(new PlayerKey(clientId, 0));
                peer.Profile = fromRecord;
                peer.Identity = id;
                peer.RecordKey = key;
                m_peerIdentities[clientId] = id;

                decision.HasCharacter = true;
                decision.Name = record.Name ?? string.Empty;
                decision.Profile = fromRecord;
                decision.AssignedSkinAssetPresent = HasStoredSkinAsset(record);
                // Placement is reported only when the stored position is finite and non-zero; a
                // missing or zero spawn point falls back to the position, e.g. position (10, 64,
                // -3) with spawn (0, 0, 0) gives spawn (10, 64, -3).
                var pos = record.Position;
                var spawn = record.SpawnPosition;
                if (IsFiniteVector(pos))
                {
                    if (!IsFiniteVector(spawn) || spawn == Vector3.Zero) spawn = pos;
                    decision.HasPlacement = true;
                    decision.IsFlying = record.IsCreativeFlying;
                    decision.IsCrouching = record.IsCrouching;
                    decision.Position = new PlayerPlacement(pos.X, pos.Y, pos.Z);
                    decision.SpawnPosition = new PlayerPlacement(spawn.X, spawn.Y, spawn.Z);
                }
                decision.Reason = "已有角色记录（重连 / 老玩家）";
                return decision;
            }

            // 没有角色记录：首次加入 → 用 Hello 携带的完整客户端资料建记录。
            if (claimedProfile == null || !IsCompleteProfile(claimedProfile))
            {
                // A first join needs a complete profile in the Hello; otherwise no record is
                // created, and the reason tells whether the profile was absent or incomplete.
                decision.ProfileRequired = true;
                decision.HasCharacter = false;
                decision.Reason = claimedProfile == null
                    ? "主机没有这个身份的角色记录，Hello 也没有携带资料（首次加入）"
                    : "主机没有这个身份的角色记录，Hello 携带的资料不完整/非法";
                return decision;
            }

            // The new record is stored and saved before the reply, so a reconnect right after
            // finds it through the branch above.
            record = CreateInitialPlayerRecord(claimedProfile);
            m_records.Put(key, record);
            m_records.SaveIfDirty();
            var recordProfile = RecordToProfile(record);
            var slot = EnsurePeerSlot(new PlayerKey(clientId, 0));
            slot.Profile = recordProfile;
            slot.Identity = id;
            slot.RecordKey = key;
            m_peerIdentities[clientId] = id;

            // HasCharacter stays false on first join even though a record now exists, which
            // separates a newly created character from a returning one.
            decision.HasCharacter = false; // 刚按资料建记录
            decision.Name = record.Name;
            decision.Profile = recordProfile;
            // The same placement rule as for an existing record is applied to the initial record's
            // position, but the flying and crouching flags are not set on this path.
            if (IsFiniteVector(record.Position))
            {
                var spawn = IsFiniteVector(record.SpawnPosition) && record.SpawnPosition != Vector3.Zero ? record.SpawnPosition : record.Position;
                decision.HasPlacement = true;
                decision.Position = new PlayerPlacement(record.Position.X, record.Position.Y, record.Position.Z);
                decision.SpawnPosition = new PlayerPlacement(spawn.X, spawn.Y, spawn.Z);
            }
            decision.Reason = "按客户端 Hello.profile 新建角色记录（首次加入）";
            Info($"身份 {PlayerIdentity.Describe(key)} 首次加入 → 用 Hello.profile 建角色记录（名字 {record.Name} · 性别 {record.PlayerClass} · 皮肤 {record.SkinName}）");
            return decision;
        }

        /// <summary>
        /// Besides NaN and infinity, the exact zero vector is rejected, so (0, 0, 0) counts as no
        /// position wherever this is used; (NaN, 1, 1) and (0, 0, 0) fail, while (0, 0, 1) passes.
        /// </summary>
        private static bool IsFiniteVector(Vector3 value)
            => !float.IsNaN(value.X) && !float.IsInfinity(value.X) && !float.IsNaN(value.Y) && !float.IsInfinity(value.Y) && !float.IsNaN(value.Z) && !float.IsInfinity(value.Z) && value != Vector3.Zero;

        /// <summary>
        /// 主机侧：最后睡觉复活点变了。
        /// 这里把同一个复活点保存进本 mod 的角色记录，马上落 LanriZoPlayers.xml，让下次 Hello 能从记录读到。
        /// </summary>
        public void NoteAuthoritySpawnPointChanged(PlayerKey key)
        {
            // Only an existing record is updated; a player whose record key or record is not found
            // is skipped silently, so this method never creates a record.
            if (!m_attached) return;
            if (!m_spawner.TryGetRecordKey(key, out var recordKey)) return;
            if (!m_records.TryGet(recordKey, out var oldRecord)) return;
            var record = CaptureForStorage(key, oldRecord);
            if (record == null) return;
            m_records.Put(recordKey, record);
            // Saving here, rather than at the next timed refresh, puts the new spawn point in
            // LanriZoPlayers.xml at once for the next Hello to read.
            m_records.SaveIfDirty();
            m_recordSpawnPointSaved++;
            Info($"角色记录已保存最后睡觉复活点：玩家键 {key} · 记录键 {PlayerIdentity.Describe(recordKey)} · 复活点 {DescribePlacement(new PlayerPlacement(record.SpawnPosition.X, record.SpawnPosition.Y, record.SpawnPosition.Z))}（写 LanriZoPlayers.xml，不写 Project.xml）");
        }

        /// <summary>
        /// 主机侧：抓取当前在线角色的复活点。
        /// 本机角色取 PlayerData.SpawnPosition；
        /// 远端角色取化身 <see cref="Game.PlayerData"/> 上持有的复活点。
        /// </summary>
        public int CaptureOnlineSpawnPoints(List<OnlineSpawnPoint> target, out string reason)
        {
            // Returns -1 with a reason on failure, otherwise the entry count; target is cleared
            // before the role check, so it is empty after every failure except a null target.
            reason = null;
            if (target == null)
            {
                reason = "调用方没有给复活点表容器";
                return -1;
            }
            target.Clear();
            if (m_broadcast == null || !m_broadcast.IsHosting)
            {
                reason = "本端不是主机（复活点表只能由主机生成）";
                return -1;
            }
            var project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（主机还没进入世界）";
                return -1;
            }
            var locals = new List<PlayerData>(4);
            if (!m_spawner.TryCollectLocalPlayers(project, locals, out var tooMany, out var collectWhy))
            {
                reason = "抓主机本地角色失败：" + (collectWhy ?? "未知");
                return -1;
            }
            if (tooMany) LogRateLimited("spawn-entries-local-too-many", collectWhy);
            var hostIdentity = PlayerIdentity.LocalIdentity();
            // Host local slots come first, keyed (0, slot) with the host's own identity; slots
            // with null data or a non-finite or zero spawn point are skipped, so the table can
            // have gaps in slot numbers.
            for (var slot = 0; slot < locals.Count; slot++)
            {
                var data = locals[slot];
                if (data != null && IsFiniteVector(data.SpawnPosition))
                    target.Add(new OnlineSpawnPoint(new PlayerKey(0, slot), data.SpawnPosition, hostIdentity));
            }
            // Remote avatars follow, and their identity comes from the Hello that admitted the
            // client; it stays null if that client id was never recorded.
            foreach (var key in m_spawner.Keys.ToArray())
            {
                if (!m_spawner.TryGet(key, out var data) || data == null) continue;
                if (!IsFiniteVector(data.SpawnPosition)) continue;
                m_peerIdentities.TryGetValue(key.ClientId, out var identity);
                target.Add(new OnlineSpawnPoint(key, data.SpawnPosition, identity));
            }
            return target.Count;
        }

        /// <summary>
        /// 客户端侧：把主机给的复活点写到本地角色（本机角色或客户端视角的远端化身）的 PlayerData 上。
        /// </summary>
        public bool TryApplySpawnPoint(PlayerKey key, Vector3 spawnPosition, out string reason)
        {
            // Checks run in order: key, spawn point, loaded world; a zero spawn point is refused
            // by IsFiniteVector.
            reason = null;
            if (!key.IsValid)
            {
                reason = "复活点表的玩家键非法：" + key.ToString();
                return false;
            }
            if (!IsFiniteVector(spawnPosition))
            {
                reason = "复活点为零或非有限值：" + spawnPosition;
                return false;
            }
            var project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project（世界还没就绪）";
                return false;
            }
            // Without a transport the local client id is -1, so unless the key itself carries -1
            // it is looked up among remote avatars.
            var localClientId = m_transport?.LocalClientId ?? -1;
            if (key.ClientId == localClientId)
            {
                var locals = new List<PlayerData>(4);
                if (!m_spawner.TryCollectLocalPlayers(project, locals, out _, out var collectWhy))
                {
                    reason = "抓本机角色失败：" + (collectWhy ?? "未知");
                    return false;
                }
                // The slot must index the freshly collected local players, e.g. with two local
                // players only slots 0 and 1 are accepted.
                if (key.Slot < 0 || key.Slot >= locals.Count)
                {
                    reason = $"本机只有 {locals.Count} 个角色，没有槽位 {key.Slot}";
                    return false;
                }
                locals[key.Slot].SpawnPosition = spawnPosition;
                return true;
            }
            // Remote keys need an avatar already spawned on this side; the point is not kept for
            // later when the avatar is missing.
            if (!m_spawner.TryGet(key, out var data) || data == null)
            {
                reason = $"本机还没有 {key} 的远端化身";
                return false;
            }
            data.SpawnPosition = spawnPosition;
            return true;
        }

        /// <summary>为主机角色 XML 需求提供本机权威资料（copy-only；不会写 GameManager.Project）。</summary>
        public bool TryGetHostProfile(out PlayerProfileSnapshot profile, out string reason)
            => m_spawner.TryCaptureLocalProfile(out profile, out reason);

        private void NoteRecordHash(string identity, string name, int slot, ulong hash)
        {
            // A zero hash is ignored, so it never overwrites a cached value; entries are keyed by
            // PlayerIdentity.RecordKey built from identity, name and slot.
            if (hash == 0UL) return;
            m_knownRecordHashCache[PlayerIdentity.RecordKey(identity, name, slot)] = hash;
        }

        // ---------------- Hello 之后的外观同步 ----------------

        /// <summary>
        /// 收到资料消息：主机按客户端资料处理；客户端记下记录哈希，再应用主机广播的资料。
        /// 玩家键非法就丢弃。
        /// </summary>
        private void OnPlayerProfileMessage(MessageContext context, PlayerProfile message)
        {
            // Decoding returns the key parts, identity and record hash along with the profile, and
            // an invalid key is dropped rather than corrected.
            var profile = PlayerProfileCodec.FromMessage(message, out var clientId, out var slot, out var identity, out var selfProfile, out _, out var recordHash);
            if (profile == null) { ErrorOnce("profile-null", $"收到空资料消息 → 丢弃（不猜任何字段）"); return; }
            if (!PlayerKey.TryCreate(clientId, slot, out var key, out var keyWhy))
            {
                m_rosterMismatch++;
                ErrorOnce($"profile-bad-key:{clientId}:{slot}", $"收到玩家键 clientId={clientId} slot={slot} 的资料消息：{keyWhy} → 丢弃（不夹紧、不猜槽位）");
                return;
            }
            // On the host the source client id comes from the transport context, not from the
            // message; a client caches the hash before applying, so it is kept even when the apply
            // is rejected.
            if (m_broadcast?.IsHosting ?? false)
            {
                HandleClientProfileMessage(context.ClientId, key, identity, profile, true, out _);
                return;
            }

            NoteRecordHash(identity, profile.Name, slot, recordHash);
            if (ApplyProfileBroadcastClient(key, identity, profile, selfProfile, out var rejectWhy) == ProfileSyncApplyOutcome.Rejected)
                ErrorOnce($"profile-client-apply:{key}", $"应用主机广播的资料失败（玩家键 {key}）：{rejectWhy}");
        }

        /// <summary>
        /// 客户端应用一份来自主机的资料（主机广播，也可能是主机回送）：
        /// 本机槽位 0 → 写进本机资料存储并应用给本机角色；其他 → 进 roster。
        /// </summary>
        private ProfileSyncApplyOutcome ApplyProfileBroadcastClient(PlayerKey key, string identity, PlayerProfileSnapshot profile, bool isHost, out string reason)
        {
            reason = null;
            if (profile == null)
            {
                reason = "资料为空";
                return ProfileSyncApplyOutcome.Rejected;
            }
            // For this client's own slot 0 the store is replaced and reapplied to the local player
            // when a world is loaded; the old signature is read before Set, so the result can
            // report Unchanged or Applied, but Set runs in both cases.
            if (m_transport != null && key.ClientId == m_transport.LocalClientId)
            {
                if (key.Slot == 0)
                {
                    // 本机角色回送 = 主机认可了我的资料；这已经是权威值：写进本机资料存储，并应用给本机角色。
                    if (m_profileStore == null) { reason = "没有本机资料存储（LocalPlayerProfileStore 未注入）"; return ProfileSyncApplyOutcome.Rejected; }
                    var oldSig = m_profileStore.Profile?.Signature ?? string.Empty;
                    m_profileStore.Set(profile, "host-record");
                    if (GameManager.Project != null) ApplySelfProfileFromStore();
                    if (string.Equals(oldSig, profile.Signature, StringComparison.Ordinal)) { reason = "本机资料没有变化"; return ProfileSyncApplyOutcome.Unchanged; }
                    reason = "已应用到本机角色";
                    return ProfileSyncApplyOutcome.Applied;
                }
                // 只把槽位 0 应用到本机角色
                LogRateLimited("profile-self-slot:" + key, $"收到主机广播的本机槽位 {key.Slot} 资料（名字 {profile.Name}）→ Phase 1 只把槽位 0 应用到本机角色；其余本机角色保留本地 PlayerData 资料（per-slot 资料回写属于后续阶段）");
                reason = $"本机槽位 {key.Slot} 只登记资料存储，不回写本机 PlayerData";
                return ProfileSyncApplyOutcome.Unchanged;
            }

            // 客户端视角的远端角色资料
            var changes = m_roster.Apply(key, identity, profile.Name, profile.Appearance, isHost, "profile-sync");
            ApplyRosterChanges(changes, "资料广播");
            if (changes.Count == 0) { reason = "名册里的资料没有变化"; return ProfileSyncApplyOutcome.Unchanged; }
            reason = $"已更新 {changes.Count} 个名册条目";
            return ProfileSyncApplyOutcome.Applied;
        }

        // ---------------- IPlayerProfileAuthorityPort（新非 Harmony 后端） ----------------

        /// <summary>主机收到客户端资料同步时走这里。</summary>
        public ProfileSyncApplyOutcome ApplyProfileSyncOnHost(int sourceClientId, PlayerKey key, string identity, PlayerProfileSnapshot profile, out string reason)
        {
            // Both port entry points refuse work until the module is attached, then hand off to
            // the same handlers as the message path.
            if (!m_attached) { reason = "联机角色模块未装配"; return ProfileSyncApplyOutcome.Rejected; }
            return HandleClientProfileMessage(sourceClientId, key, identity, profile, false, out reason);
        }

        /// <summary>客户端收到 Welcome roster 或主机广播时都走这里。</summary>
        public ProfileSyncApplyOutcome ApplyProfileSyncBroadcast(PlayerKey key, string identity, PlayerProfileSnapshot profile, bool isHost, out string reason)
        {
            if (!m_attached) { reason = "联机角色模块未装配"; return ProfileSyncApplyOutcome.Rejected; }
            return ApplyProfileBroadcastClient(key, identity, profile, isHost, out reason);
        }

        /// <summary>
        /// Ready once a non-empty self signature has been applied.
        /// </summary>
        public bool IsSelfProfileReady => m_appliedSelfSignature.Length > 0;

        public string LocalIdentity => PlayerIdentity.LocalIdentity();

        /// <summary>
        /// 本机当前真的有几个游戏角色（<c>Project.PlayersData</c>），而不是"这会话广播过几个"。
        /// </summary>
        public int LocalPlayerSlotCount
        {
            get
            {
                // Counts the local players present right now; returns 0 both when no world is
                // loaded and when collection fails.
                var project = GameManager.Project;
                if (project == null) return 0;
                var locals = new List<PlayerData>(4);
                return m_spawner.TryCollectLocalPlayers(project, locals, out _, out _) ? locals.Count : 0;
            }
        }

        /// <summary>
        /// Announced slots form the range [0, m_localSlotsCount), e.g. a count of 2 accepts slots 0
        /// and 1 and rejects -1 and 2.
        /// </summary>
        public bool WasLocalSlotAnnounced(int slot) => slot >= 0 && slot < m_localSlotsCount;

        public bool TryValidateProfileForSync(PlayerProfileSnapshot profile, int slot, out string reason)
        {
            // Two checks in order: edit-sync validation, then completeness including skin and
            // class compatibility; the second message tolerates a null profile.
            if (!PlayerEditSync.TryValidateProfile(profile, slot, out reason)) return false;
            if (!IsCompleteProfile(profile)) { reason = $"资料不完整/皮肤与职业不兼容（名字 \"{profile?.Name ?? string.Empty}\" · 皮肤 \"{profile?.Appearance?.SkinName ?? string.Empty}\"）"; return false; }
            return true;
        }

        public bool TryGetKnownProfile(PlayerKey key, out PlayerProfileSnapshot profile)
        {
            // Lookup order is peer slot, then roster, then a fresh capture from the spawned
            // avatar's PlayerData, and the first source holding the key decides the result.
            if (m_peerSlots.TryGetValue(key, out var slot) && slot.Profile != null) { profile = slot.Profile; return true; }
            if (m_roster.TryGet(key, out var entry) && entry != null)
            {
                // The out profile is set even when the roster name is empty; only the return value
                // reports false then.
                profile = new PlayerProfileSnapshot
                {
                    Name = entry.Name ?? string.Empty,
                    Appearance = entry.Appearance?.Clone() ?? new PlayerAppearance()
                };
                return profile.HasName;
            }
            // Spawned avatars with neither a peer slot nor a roster entry are captured on demand,
            // and a null capture returns false.
            if (m_spawner.TryGet(key, out var data))
            {
                profile = m_spawner.CaptureProfile(data, out _);
                return profile != null;
            }
            profile = null;
            return false;
        }

        /// <summary>皮肤名是不是内置皮肤，以及它的性别（唯一识别入口 <see cref="CharacterSkinsManager"/>）。</summary>
        public bool TryGetBuiltInClass(string skinName, out PlayerSex? playerClass)
        {
            // Blank names fail early, and the skin list is refreshed on each call before
            // membership is checked.
            playerClass = null;
            var name = (skinName ?? string.Empty).Trim();
            if (name.Length == 0) return false;
            CharacterSkinsManager.UpdateCharacterSkinsList();
            if (!CharacterSkinsManager.CharacterSkinsNames.Contains(name)) return false;
            // A built-in skin returns true even when its class is unknown, leaving playerClass
            // null; a known class maps Female to Female and any other class to Male.
            var cls = CharacterSkinsManager.GetPlayerClass(name);
            if (cls.HasValue) playerClass = cls.Value == PlayerClass.Female ? PlayerSex.Female : PlayerSex.Male;
            return true;
        }
    }
}
