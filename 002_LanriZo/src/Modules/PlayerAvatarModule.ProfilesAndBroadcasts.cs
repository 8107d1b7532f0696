/*
 * Handles character profiles for the avatar module. On a client, the locally stored profile is
 * applied to the local avatar, and the avatar's captured profile is then reported to the host
 * whenever its signature changes. On the host, the module validates profiles, creates and captures
 * the player records that get saved, and sends single profiles, the full roster and removal
 * notices to connected clients. Client-side state is shared between the two steps:
 * m_appliedSelfSignature is set by ApplySelfProfileFromStore and gates SendLocalProfileIfChanged.
 * Every broadcast checks m_slotAwareClients, so clients that never announced slots only receive
 * slot-0 data.
 */
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Terrain;
using LanriZo.Protocol;
using PlayerAppearance = LanriZo.Players.PlayerAppearance;
using AvatarRoster = LanriZo.Protocol.AvatarRoster;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Engine;
using Game;
using Google.Protobuf;

namespace LanriZo.Modules;

/// <summary>
/// 玩家化身模块：出生、同步、身份与角色记录。
/// </summary>
public sealed partial class PlayerAvatarModule : IMultiplayerModule, IAvatarTerrainLink, IHelloProfileGate, IPlayerSkinRecordPort, IPlayerProfileAuthorityPort, LanriZo.Net.IProfileSkinCatalog, ISpawnPointProvider
{
    // ----- 角色资料：外观应用 / 上报 -----

    /// <summary>
    /// 客户端：把本机资料存储里的角色资料应用到本机角色（签名没变就跳过）。
    /// </summary>
    private void ApplySelfProfileFromStore()
    {
        // Without a profile store, or with a profile that has no name, the local avatar is left
        // untouched. The unavailable counter is bumped and the error is logged only once.
        PlayerProfileSnapshot? profile = m_profileStore?.Profile;
        if (profile is null || !profile.HasName)
        {
            m_avatarAppearanceUnavailable++;
            ErrorOnce("client-self-no-profile",
                "本机没有可用的角色资料（主机也没分配）→ 本机名字/外观保持下载世界里的角色；" +
                "首次加入会先收到 profile_required 并要求创建角色（不伪造身份）");
            return;
        }
        // Signatures are compared ordinally. An unchanged profile costs nothing on repeated calls
        // and does not re-trigger a send.
        string signature = profile.Signature;
        if (string.Equals(signature, m_appliedSelfSignature, StringComparison.Ordinal))
        {
            return;
        }
        // On failure m_appliedSelfSignature stays as it was, so the next call attempts the same
        // profile again.
        if (!m_spawner.TryApplyLocalProfile(profile, out bool replaced, out string reason))
        {
            // 本机角色还没初始化（刚进世界）：下一帧再试，不发错误日志刷屏。
            ErrorOnce("client-self-apply-fail", "把本机资料应用到本机角色失败（会每帧重试）：" + reason);
            return;
        }
        // The signature is recorded only after a successful apply. This also unblocks
        // SendLocalProfileIfChanged, which returns early while this field is still empty.
        m_appliedSelfSignature = signature;
        m_avatarAppearanceApplied++;
        // Tells the send path that a report is due. It is cleared once a send succeeds or the
        // captured profile matches what was already sent.
        m_profileSendPending = true;
        // Here the record key uses the two-argument overload. The send path builds its key with an
        // explicit slot 0.
        string recordKey = PlayerIdentity.RecordKey(PlayerIdentity.LocalIdentity(), profile.Name);
        ResolveName(recordKey, profile.Name, "主机分配的记录 / 本机资料存储");
        Info("已应用本机角色资料：名字=" + profile.Name + " · 性别=" + profile.Appearance.Sex
             + " · 皮肤=" + profile.Appearance.SkinName + (replaced ? " · 已按旧实现替换本机 PlayerData（性别不同）" : string.Empty));
    }

    /// <summary>
    /// 客户端：把本机角色资料上报给主机（只有“内容变了”才发）。
    /// </summary>
    private void SendLocalProfileIfChanged()
    {
        // Returning here leaves m_profileSendPending as it was, so the report stays due until a
        // connection exists.
        if (m_transport is null || !m_transport.IsConnected)
        {
            return;
        }
        if (m_transport.LocalClientId < 0)
        {
            return; // 真实身份还没收到回发：不能拿“未分配”的值上报。
        }
        // Nothing is reported until ApplySelfProfileFromStore has succeeded at least once.
        if(m_appliedSelfSignature.Length==0) return;
        string identity = PlayerIdentity.LocalIdentity();
        // An empty identity cannot be bound by the host. The pending flag is cleared so this path
        // is not re-entered until another apply sets it again.
        if (identity.Length == 0)
        {
            m_avatarAppearanceUnavailable++;
            ErrorOnce("local-identity-missing", "本机身份（UserId.dat）为空 → 无法把本机资料上报给主机（主机无法按身份绑定）");
            m_profileSendPending = false;
            return;
        }

        // A failed capture leaves both the pending flag and m_localProfileSignature unchanged, so
        // a later call retries.
        if (!m_spawner.TryCaptureLocalProfile(out PlayerProfileSnapshot? captured, out string reason))
        {
            ErrorOnce("local-profile-missing", "本机玩家资料取不到（" + reason + "）→ 本帧不上报");
            return;
        }
        string signature = captured.Signature;
        // Matching the last successfully prepared signature means the host already has this
        // content.
        if (string.Equals(signature, m_localProfileSignature, StringComparison.Ordinal))
        {
            m_profileSendPending = false;
            return;
        }
        // The signature is stored before sending. The failure branch below resets it to empty so
        // the next call resends even if nothing changed.
        m_localProfileSignature = signature;
        // If the message registry is missing, the stored signature still blocks this same profile
        // from being retried until it changes.
        if (m_messages is null)
        {
            ErrorOnce("local-profile-no-messages", "没有消息注册表 → 本机资料无法上报给主机（其他客户端会看不到你的真实外观）");
            m_profileSendPending = false;
            return;
        }

        // The message carries this client's own id with slot 0 and is marked as non-host.
        PlayerProfile message = PlayerProfileCodec.ToMessage(
            new PlayerKey(m_transport.LocalClientId, 0), identity, captured, isHost: false, hasCharacter: true);
        // The message is sent to id 0, the same client id this module uses for host entries in
        // BroadcastRoster.
        bool sent = m_messages.Sender.Send<PlayerProfile>(0, message);
        if (sent)
        {
            m_profileSendPending = false;
            // This record key is built with slot 0, matching the key sent in the message.
            ResolveName(PlayerIdentity.RecordKey(identity, captured.Name, 0), captured.Name, "本机角色 PlayerData.Name（上报给主机）");
            Info("已把本机资料上报给主机：名字=" + captured.Name + " · 性别=" + captured.Appearance.Sex
                 + " · 皮肤=" + captured.Appearance.SkinName + "（主机随后广播给其他客户端）");
        }
        else
        {
            // 发送失败（通道不可用/队列满）：明确记录，下次再试，不标记已发送。
            m_localProfileSignature = string.Empty;
            // Because the signature was reset just above, a resend is attempted on the next call.
            ErrorOnce("local-profile-send-failed", "本机资料发送失败（通道不可用 / 队列满）→ 下次变化或重试时再发（不假装成功）");
        }
    }

    /// <summary>
    /// Captures local knowledge without exposing non-Hello message types to the core Hello codec.
    /// </summary>
    public int CaptureKnownRecordHashes(System.Collections.Generic.List<RecordHashRef> target)
    {
        // A null list returns 0 and changes nothing.
        if (target == null)
        {
            return 0;
        }
        // The list is cleared first, so the early returns below report 0 without leaving old
        // entries from a previous call.
        target.Clear();
        // The directory name is looked up through the current project's SubsystemGameInfo. If
        // there is no project or no subsystem, no known records are claimed.
        string? gameDirectoryName = Game.GameManager.Project?.FindSubsystem<Game.SubsystemGameInfo>(throwOnError: false)?.DirectoryName;
        if (string.IsNullOrEmpty(gameDirectoryName))
        {
            return 0;
        }

        if (!LanriZoPlayersXml.TryReadRecordHashes(gameDirectoryName, target, out string reason))
        {
            // The failure counter and the one-time error make a full resend from the host visible
            // in diagnostics.
            m_knownRecordHashReadFailures++;
            ErrorOnce("known-record-hashes", "读取本地角色记录 hash 失败（" + reason + "）→ 本次 Hello 不申报任何已知记录，主机会全量补发（不会漏发；明确计数）");
            return 0;
        }
        // 刚在本连接收到的资料覆盖 XML 里的旧 hash：否则主机看到“记录过期”又补发一次同样的资料。
        if (m_knownRecordHashCache.Count > 0)
        {
            // First pass: any entry whose key is also in the cache takes the cached hash. For
            // example, XML ("a",5) and cache ("a",9) give ("a",9).
            for (int i = 0; i < target.Count; i++)
            {
                if (m_knownRecordHashCache.TryGetValue(target[i].RecordKey, out ulong hash) && hash != target[i].Hash)
                {
                    target[i] = new RecordHashRef(target[i].RecordKey, hash);
                }
            }
            // Second pass: cache keys missing from the XML list are appended. For example, cache
            // ("b",7) adds ("b",7). Each lookup is a linear scan, so cost grows with cache size
            // times list size.
            foreach (var pair in m_knownRecordHashCache)
            {
                bool present = false;
                for (int i = 0; i < target.Count; i++)
                {
                    if (string.Equals(target[i].RecordKey, pair.Key, StringComparison.Ordinal))
                    {
                        present = true;
                        break;
                    }
                }
                if (!present)
                {
                    target.Add(new RecordHashRef(pair.Key, pair.Value));
                }
            }
        }
        // Remembers how many entries the last Hello claimed. The returned count equals the final
        // list length.
        m_knownRecordHashesReported = target.Count;
        return target.Count;
    }

    /// <summary>
    /// Only profiles saved from the character screen count as a claim. Profiles from any other
    /// source, or without a name, yield false with profile set to null.
    /// </summary>
    public bool TryGetHelloProfileClaim(out PlayerProfileSnapshot? profile)
    {
        profile = null;
        PlayerProfileSnapshot? candidate = m_profileStore?.Profile;
        if (candidate is null || !candidate.HasName)
        {
            return false;
        }
        // 只有来自角色选择界面的资料才作为 Hello 里的身份申报。
        if (!string.Equals(m_profileStore.Source, "character-screen", StringComparison.Ordinal))
        {
            return false;
        }
        profile = candidate;
        return true;
    }

    /// <summary>
    /// 这个化身是不是本模块生成的。
    /// </summary>
    public bool IsNetworkAvatar(Game.PlayerData? playerData) => m_spawner.Contains(playerData);

    /// <summary>
    /// A missing entry and an empty stored string are treated the same: the method returns false
    /// and sets identity to an empty string, never null.
    /// </summary>
    public bool TryGetPeerIdentity(int clientId, out string identity)
    {
        if (m_peerIdentities.TryGetValue(clientId, out identity!) && !string.IsNullOrEmpty(identity))
        {
            return true;
        }
        identity = string.Empty;
        return false;
    }
    /// <summary>
    /// This and the members down to UpdateRemotePlayerPresentations pass straight through to the
    /// spawner. The int-id overloads map to PlayerKey(clientId, 0).
    /// </summary>
    public bool TryGetAvatarCell(int clientId, out global::Engine.Vector3 position, out string reason) =>
        m_spawner.TryGetAvatarCell(clientId, out position, out reason);

    /// <summary>
    /// 实时地图人物层：捕获可绘制的玩家列表。
    /// </summary>
    public int CaptureLiveMapPlayers(System.Collections.Generic.List<LiveMapPlayer> target, out string reason) =>
        m_spawner.CaptureLiveMapPlayers(target, out reason);

    // ----- IAvatarTerrainLink：让客户端的地形浓缩为可见范围服务 -----

    /// <summary>
    /// 把视距换算成地形兴趣半径（见
    /// <see cref="NetworkAvatarSpawner.GetTerrainInterestRadius"/>）。
    /// </summary>
    public int GetTerrainInterestRadius(float visibility) =>
        m_spawner.GetTerrainInterestRadius(visibility);

    /// <summary>
    /// 记录某个客户端上报的兴趣半径。
    /// </summary>
    public void OnClientInterestRadiusReported(int clientId, int radius) =>
        m_spawner.SetReportedInterestRadius(clientId, radius);

    /// <summary>捕获本机玩家位置用于广播（主机→客户端、客户端→主机）。</summary>
    public bool TryCaptureLocalPlayerPosition(int serverTick, out PlayerPositionSnapshot snapshot, out string reason) =>
        m_spawner.TryCaptureLocalPlayerPosition(serverTick, out snapshot, out reason);

    /// <summary>
    /// 捕获本机全部活玩家位置。
    /// </summary>
    public int CaptureLocalPlayerPositions(int serverTick, List<PlayerPositionEntry> target, out string reason) =>
        m_spawner.CaptureLocalPlayerPositions(serverTick, target, out reason);

    /// <summary>
    /// 容错捕获一批玩家位置，见 <see cref="NetworkAvatarSpawner.CapturePlayerPositionBatch"/>。
    /// </summary>
    public int CapturePlayerPositionBatch(int serverTick, List<PlayerPositionEntry> target, out string reason) =>
        m_spawner.CapturePlayerPositionBatch(serverTick, target, out reason);
    /// <summary>按 ClientId 转发（旧路径/本机已聚合帧）。</summary>
    public void OnRemotePlayerPositionReceived(int clientId, in PlayerPositionSnapshot snapshot) =>
        m_spawner.ApplyRemotePlayerPosition(new PlayerKey(clientId, 0), in snapshot);

    /// <summary>按玩家键转发：多角色服区分同一连接的不同玩家。</summary>
    public void OnRemotePlayerPositionReceived(PlayerKey key, in PlayerPositionSnapshot snapshot) =>
        m_spawner.ApplyRemotePlayerPosition(key, in snapshot);

    public void NotePositionSkippedOwn(PlayerKey key) => m_spawner.NotePositionSkippedOwn(key);

    public bool ApplyAuthoritativeLocalImpulse(PlayerKey key, in PlayerPositionSnapshot snapshot) =>
        m_spawner.ApplyAuthoritativeLocalImpulse(key, in snapshot);

    /// <summary>该对端是否声明了本机可见槽位集合（可安全以它为接收方）。</summary>
    public bool PeerAnnouncedLocalSlots(int clientId) => m_slotAwareClients.Contains(clientId);

    /// <summary>每帧推进远端化身的表现（主机与客户端都调用）。</summary>
    public void UpdateRemotePlayerPresentations(float deltaTime) =>
        m_spawner.UpdateRemotePresentations(deltaTime);

    /// <summary>
    /// Converts a stored record into a profile snapshot. The name is trimmed and the class is
    /// mapped to a sex. The hash array is cloned and the clothes go through CloneClothes, so the
    /// snapshot does not share that hash array with the record. A null record gives null.
    /// </summary>
    private static PlayerProfileSnapshot? RecordToProfile(NetworkPlayerRecord? record)
    {
        if (record is null)
        {
            return null;
        }
        return new PlayerProfileSnapshot
        {
            Name = (record.Name ?? string.Empty).Trim(),
            Appearance = new PlayerAppearance
            {
                Sex = NetworkAvatarSpawner.ToPlayerSex(record.PlayerClass),
                SkinName = record.SkinName ?? string.Empty,
                SkinSha256 = record.SkinSha256 is null ? Array.Empty<byte>() : (byte[])record.SkinSha256.Clone(),
                Clothes = PlayerAppearance.CloneClothes(record.Clothes),
            },
        };
    }

    /// <summary>
    /// Overwrites only the fields the profile actually carries: the name only when HasName, the
    /// skin name only when HasSkinName. The class and hash are replaced whenever an appearance
    /// exists. NameConfirmed is set even when the profile has no name.
    /// </summary>
    private static void ApplyProfileToRecord(NetworkPlayerRecord? record, PlayerProfileSnapshot? profile, bool preserveInitialClothes = false)
    {
        if (record is null || profile is null)
        {
            return;
        }
        // 来源是角色记录资料（本机资料/已分配记录）：是已确认的真实名字。
        record.NameConfirmed = true;
        if (profile.HasName) record.Name = profile.Name;
        if (profile.Appearance is not null)
        {
            record.PlayerClass = NetworkAvatarSpawner.ToPlayerClass(profile.Appearance.Sex);
            if (profile.Appearance.HasSkinName) record.SkinName = profile.Appearance.SkinName;
            byte[] hash = profile.Appearance.SkinSha256 is null ? Array.Empty<byte>() : (byte[])profile.Appearance.SkinSha256.Clone();
            // The stored skin bytes are kept only if the record's skin name, possibly just updated
            // above, is custom and the old hash equals the new one. For example, switching from
            // one custom skin to another with a different hash clears the asset.
            if (!SkinAssetPolicy.IsCustomSkinName(record.SkinName) || !SkinAssetPolicy.BytesEqual(record.SkinSha256, hash))
            {
                record.SkinAsset = Array.Empty<byte>();
            }
            // The hash is replaced unconditionally, even with an empty array when the profile has
            // none.
            record.SkinSha256 = hash;
            // 保留初始服装时，空的资料服装不覆盖记录里已有的服装；记录没有服装时仍用资料回退。
            bool profileClothesEmpty = ClothesEmpty(profile.Appearance.Clothes);
            // With preserveInitialClothes false, the clothes are always replaced, even by empty
            // profile clothes.
            if (!(preserveInitialClothes && profileClothesEmpty) || ClothesEmpty(record.Clothes))
            {
                record.Clothes = PlayerAppearance.CloneClothes(profile.Appearance.Clothes);
            }
        }
    }

    /// <summary>
    /// Usable means a name, an appearance, and a skin that passes HasUsableSkin. This is looser
    /// than IsCompleteProfile, which also validates the name and checks the skin against policy and
    /// the local list.
    /// </summary>
    private static bool IsUsableAppearance(PlayerProfileSnapshot? profile) => profile?.HasName == true
                                                                            && profile.Appearance is not null
                                                                            && profile.Appearance.HasUsableSkin;

    /// <summary>
    /// 角色资料是不是“完整且可用”的（主机第一次分配角色记录时，必须先说服这一点）。
    /// </summary>
    private bool IsCompleteProfile(PlayerProfileSnapshot? profile)
    {
        // Name checks come first and reject without touching the unavailable counter. Only the
        // skin checks below count and log.
        if (profile is null || !profile.HasName)
        {
            return false;
        }
        if (!PlayerData.VerifyName(profile.Name))
        {
            return false;
        }
        if (profile.Appearance is null || !profile.Appearance.HasSkinName)
        {
            return false;
        }
        // The skin name is trimmed for every check, but the profile itself is not modified.
        string skin = profile.Appearance.SkinName.Trim();
        // Custom skins are judged only by hash and name hint. They never consult the built-in skin
        // list.
        if (SkinAssetPolicy.IsCustomSkinName(skin))
        {
            // 自定义皮肤必须带合法哈希，其他客户端才知道要哪份资源。
            if(!SkinAssetPolicy.IsValidHash(profile.Appearance.SkinSha256))
            {
                m_avatarAppearanceUnavailable++;
                ErrorOnce("custom-skin-hash:" + skin,"资料里的自定义皮肤 \"" + skin +"\" 没有合法的 32 字节哈希 → 拒绝这次资料"+"（没有哈希就无法向其他客户端说明要哪份资源）");
                return false;
            }
            // If the custom skin name implies a sex, it must match the profile's sex. A name with
            // no hint accepts either.
            if(SkinAssetPolicy.TryGetClassHint(skin,out PlayerSex hinted)&&hinted!=profile.Appearance.Sex)
            {
                m_avatarAppearanceUnavailable++;
                ErrorOnce("custom-skin-class:"+skin,"自定义皮肤 \""+skin+"\" 的名称暗示性别 "+hinted.ToString()+"，资料却是 "+profile.Appearance.Sex.ToString()+" → 拒绝（不静默改性别）");
                return false;
            }
            return true;
        }
        // The skin list is refreshed before both lookups, so skins installed since the last
        // refresh are recognised.
        CharacterSkinsManager.UpdateCharacterSkinsList();
        if (!CharacterSkinsManager.IsBuiltIn(skin))
        {
            m_avatarAppearanceUnavailable++;
            ErrorOnce("skin-not-custom:" + skin,
                "资料里的皮肤 \"" + skin + "\" 不是内置皮肤也不是合法的 .scskin 自定义皮肤名 → 拒绝");
            return false;
        }
        // A skin must pass both IsBuiltIn and membership in the current list of skin names.
        if (!CharacterSkinsManager.CharacterSkinsNames.Contains(skin))
        {
            m_avatarAppearanceUnavailable++;
            ErrorOnce("unknown-skin:" + skin, "资料里的皮肤 \"" + skin + "\" 不在本机皮肤列表里");
            return false;
        }

        PlayerClass? skinClass = CharacterSkinsManager.GetPlayerClass(skin); // 类名皮肤强制角色类（与游戏一致）
        // A skin with no bound class accepts either sex. Otherwise its class must equal the class
        // derived from the profile's sex. This rejection is not counted or logged.
        return skinClass is null || skinClass.Value == NetworkAvatarSpawner.ToPlayerClass(profile.Appearance.Sex);
    }

    /// <summary>
    /// 判断记录里的皮肤资源是否完整且与记录的哈希一致。
    /// </summary>
    private static bool HasStoredSkinAsset(NetworkPlayerRecord record)
    {
        // Requires non-empty asset bytes, a hash in a valid format, and a recomputed hash of the
        // bytes that equals the stored hash. Any mismatch means the asset must not be served as
        // this skin.
        if (record is null || record.SkinAsset is null || record.SkinAsset.Length == 0)
        {
            return false;
        }
        if (!PlayerRecordCodec.IsSkinHashValid(record.SkinSha256))
        {
            return false;
        }
        return SkinAssetPolicy.BytesEqual(SkinAssetPolicy.Sha256(record.SkinAsset), record.SkinSha256);
    }

    /// <summary>
    /// Null, a zero-length array, or an array whose inner arrays are all null or empty counts as
    /// empty. For example, new int[2][] is empty, while {[], [3]} is not.
    /// </summary>
    private static bool ClothesEmpty(int[][]? clothes)
    {
        if (clothes is null)
        {
            return true;
        }
        for (int i = 0; i < clothes.Length; i++)
        {
            if (clothes[i] is not null && clothes[i].Length > 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// 第一次加入时创建一份真实角色记录（名字与选择的外观都在记录里），
    /// 并把名字截断到角色记录接受的长度。
    /// </summary>
    private NetworkPlayerRecord CreateInitialPlayerRecord(PlayerProfileSnapshot? profile)
    {
        // The center is the first local player's body position, then the global spawn position,
        // and finally the origin.
        SubsystemPlayers? players = GameManager.Project?.FindSubsystem<SubsystemPlayers>(throwOnError: false);
        Vector3 center = players?.ComponentPlayers.FirstOrDefault()?.ComponentBody.Position ?? players?.GlobalSpawnPosition ?? Vector3.Zero;
        string raw = profile?.Name ?? string.Empty;
        // A base-31 string hash that wraps on overflow. Its unsigned remainder modulo 360 becomes
        // an angle in degrees. For example, name "A" hashes to 65, which gives 65° and places the
        // fallback 4 units from the center on the horizontal plane.
        int hash = 0;
        for (int i = 0; i < raw.Length; i++)
        {
            hash = unchecked(hash * 31 + raw[i]);
        }
        // An empty name hashes to 0, which gives angle 0 and a point at center + (4,0,0). The same
        // name always yields the same offset.
        float angle = MathUtils.PI * 2f * ((uint)hash % 360u) / 360f;
        Vector3 fallback = center + 4f * new Vector3(MathUtils.Cos(angle), 0f, MathUtils.Sin(angle));
        Vector3 spawnPoint = fallback;
        string? fallbackReason = null;
        // The spawner gets a chance to turn the fallback into a resolved spawn point. If it
        // declines, the fallback is used as-is and the reason is logged.
        if (m_spawner is not null
            && m_spawner.TryResolveInitialSpawnPosition(fallback, out Vector3 resolved, out fallbackReason))
        {
            // 与 SubsystemPlayers 的完整持久化数据保持同一语义：SpawnPosition 是生成点，
            // Position 是该生成点上的脚部坐标。
            spawnPoint = resolved;
        }
        else
        {
            Info("首次角色出生点引擎搜索未成功（" + (fallbackReason ?? "未知")
                + "）→ 使用主机附近 4m 的明确偏移点");
        }
        // The hash above uses the untrimmed name. Only the stored name is trimmed and cut to 14
        // characters, for example a 20-character name keeps its first 14.
        string trimmed = raw.Trim();
        if (trimmed.Length > 14) trimmed = trimmed.Substring(0, 14);   // 角色记录的名字长度上限
        // A name that is empty after trimming becomes "Player". A missing appearance falls back to
        // the default sex and empty skin data. Position and spawn point are set to the same point.
        NetworkPlayerRecord record = new NetworkPlayerRecord
        {
            Name = string.IsNullOrEmpty(trimmed) ? "Player" : trimmed,
            PlayerClass = NetworkAvatarSpawner.ToPlayerClass(profile?.Appearance?.Sex ?? default),
            SkinName = profile?.Appearance?.SkinName ?? string.Empty,
            SkinSha256 = profile?.Appearance?.SkinSha256 is null ? Array.Empty<byte>() : (byte[])profile.Appearance.SkinSha256.Clone(),
            Clothes = PlayerAppearance.CloneClothes(profile?.Appearance?.Clothes),
            Position = spawnPoint,
            SpawnPosition = spawnPoint,
            Level = 1f,
            Health = 1f,
            HasReceivedInitialItems = false,
            NameConfirmed = true,
        };
        // 资料里没有服装 → 读本机角色衣服；抓不到就留空。
        if (ClothesEmpty(record.Clothes) && m_spawner is not null && m_spawner.TryCaptureLocalHostClothes(out int[][] c))
        {
            record.Clothes = c;
        }
        return record;
    }

    /// <summary>
    /// 把化身身上的数据捕获成可落盘的角色记录（主机 XML / 客户端缓存）。
    /// </summary>
    /// <remarks>
    /// 基于 <see cref="NetworkAvatarSpawner.Capture(PlayerKey)"/> 的快照；统计、成就、
    /// 名字确认状态以及皮肤哈希/资源沿用上一份记录的值。
    /// </remarks>
    private NetworkPlayerRecord? CaptureForStorage(int clientId, NetworkPlayerRecord? previous)
    {
        // A plain client id is always treated as slot 0.
        return CaptureForStorage(new PlayerKey(clientId, 0), previous);
    }
    private NetworkPlayerRecord? CaptureForStorage(PlayerKey key, NetworkPlayerRecord? previous)
    {
        // Returns null whenever the spawner has no avatar for the key. In that case previous is
        // not consulted.
        NetworkPlayerRecord? record = m_spawner.Capture(key);
        if (record is null)
        {
            return null;
        }
        // Statistics, achievements and the rejected-achievement count come only from previous.
        // With no previous record they become null or 0.
        record.Stats = previous?.Stats;
        record.Achievements = previous?.Achievements;
        record.RejectedAchievements = previous?.RejectedAchievements ?? 0;
        // NameConfirmed keeps the captured value only when there is no previous record.
        record.NameConfirmed = previous?.NameConfirmed ?? record.NameConfirmed;
        // A non-empty previous hash overrides whatever the capture produced. An empty or missing
        // one leaves the captured hash in place.
        if ((previous?.SkinSha256 is not null) && previous.SkinSha256!.Length > 0)
        {
            record.SkinSha256 = (byte[])previous.SkinSha256.Clone();
        }
        // The skin asset never comes from the capture. It is either a clone of the previous bytes
        // or empty.
        record.SkinAsset = previous?.SkinAsset is not null && previous.SkinAsset.Length > 0
                           ? (byte[])previous.SkinAsset.Clone()
                           : Array.Empty<byte>();
        return record;
    }

    // ----- 角色资料：广播 / 名册 -----

    /// <summary>
    /// 广播一份角色资料（显式按玩家键寻址）。
    /// </summary>
    private void BroadcastProfile(int clientId, PlayerProfileSnapshot? profile, bool isHost, string? identity = null)
    {
        // A plain client id is always addressed as slot 0.
        BroadcastProfile(new PlayerKey(clientId, 0), profile, isHost, identity);
    }
    private void BroadcastProfile(PlayerKey key, PlayerProfileSnapshot? profile, bool isHost, string? identity = null)
    {
        if (m_broadcast is null || profile is null)
        {
            return;
        }
        // An explicit identity wins. Otherwise the bound identity of a remote client (ClientId >
        // 0) is looked up and may stay null.
        string? messageIdentity = identity;
        if (messageIdentity is null && key.ClientId > 0)
        {
            m_peerIdentities.TryGetValue(key.ClientId, out messageIdentity);
        }
        // For host profiles, the record hash is looked up under the local identity, while the
        // message itself carries messageIdentity, which can be empty.
        string resolvedIdentity = isHost ? PlayerIdentity.LocalIdentity() : messageIdentity ?? string.Empty;
        ulong recordHash = RecordHashOf(resolvedIdentity, profile.Name, key.Slot);
        // The payload is serialized once and the same bytes go to every recipient.
        byte[] payload = PlayerProfileCodec.ToMessage(key, messageIdentity ?? string.Empty, profile, isHost, hasCharacter: true, recordHash).ToByteArray();
        int sent = 0;
        // Iterates over a copied array of client ids rather than the live collection.
        foreach (int client in m_spawner.ClientIds.ToArray())
        {
            // Profiles for non-zero slots are withheld from clients that never announced slots.
            // Each skip is counted and logged at a limited rate per client.
            if (key.Slot != 0 && !m_slotAwareClients.Contains(client))
            {
                m_legacyDefaultSlot++;
                LogRateLimited("legacy-profile:" + client.ToString(), "clientId=" + client + " 从未上报本机槽位（旧构建）→ 只给它发槽位 0 的资料；玩家键 "
                             + key + " 的资料对它不可见（显式兼容，不是静默丢弃）");
                continue;
            }
            if (m_transport.TrySendTo(client, MessageType.PlayerProfile, payload))
            {
                sent++;
            }
        }
        // No recipients is not an error. The profile reaches later clients through the full
        // roster.
        if (sent == 0)
        {
            Info("资料广播暂时没有接收方（玩家键 " + key + " · 名字=" + profile.Name
                 + "）；下一个客户端加入时会随整表广播重发");
        }
    }

    /// <summary>
    /// 把主机记录里的角色资料回给指定客户端。
    /// </summary>
    private void SendAssignedProfile(int clientId, NetworkPlayerRecord? record)
    {
        // Sends only to the given client, always as its slot 0. The identity is empty when none is
        // bound, and a failed send is logged once per client id.
        if (m_broadcast is null || record is null)
        {
            return;
        }
        string identity = m_peerIdentities.TryGetValue(clientId, out string? bound) ? bound : string.Empty;
        PlayerProfileSnapshot? profile = RecordToProfile(record);
        PlayerProfile message = PlayerProfileCodec.ToMessage(new PlayerKey(clientId, 0), identity, profile, isHost: false, hasCharacter: true);
        if (!m_transport.TrySendTo(clientId, MessageType.PlayerProfile, message.ToByteArray()))
        {
            ErrorOnce("assigned-profile-send:" + clientId,
                "把主机记录里的本机资料回给 clientId=" + clientId + " 失败（通道不可用）→ 该客户端会暂时用 Hello 里提交的资料（不会假装已同步）");
        }
    }

    /// <summary>
    /// 某个身份在其记录里的散列（没有记录时为 0）。
    /// </summary>
    private ulong RecordHashOf(string identity, string? name, int slot)
    {
        // 0 stands for "no record". BroadcastRoster counts only non-zero results as roster entries
        // with a hash.
        if (!m_records.TryGetRecordHash(identity, name, slot, out ulong hash))
        {
            return 0UL;
        }
        return hash;
    }

    /// <summary>
    /// 广播整表名册：主机槽位 + 每个已登记本机槽位的远端化身。
    /// 刚加入的客户端靠它把所有玩家都建出来。
    /// </summary>
    private void BroadcastRoster(string why, bool force = false)
    {
        // Only a hosting instance with a broadcast service builds rosters.
        if (m_broadcast is null || !m_broadcast.IsHosting)
        {
            return;
        }
        // 整表广播只在“签名变化”或“强制”时发出。
        AvatarRoster roster = new AvatarRoster();
        AvatarRoster legacyRoster = new AvatarRoster();
        System.Text.StringBuilder signature = new System.Text.StringBuilder();
        int hostAvatars = 0;
        List<PlayerData> hostplayers = new List<PlayerData>(4);
        // Each collected local player's list index becomes its slot number, with the host at
        // client id 0.
        if (m_spawner.TryCollectLocalPlayers(GameManager.Project, hostplayers, out bool complete, out string? collectReason)
            && hostplayers.Count > 0)
        {
            for (int slot = 0; slot < hostplayers.Count; slot++)
            {
                PlayerProfileSnapshot? profile = m_spawner.CaptureProfile(hostplayers[slot], out string? profileReason);
                // A skipped slot keeps its index, so the later host players keep their slot
                // numbers.
                if (profile is null)
                {
                    m_avatarAppearanceUnavailable++;
                    ErrorOnce("roster-host-profile:" + slot,
                        "整表广播时主机槽位 " + slot + " 的资料不可用（" + profileReason + "）→ 名册里没有该条目，客户端会明确记录\"主机外观未知\"（不伪造性别/皮肤）");
                    continue;
                }
                PlayerKey key = new PlayerKey(0, slot);
                ulong recordHash = RecordHashOf(PlayerIdentity.LocalIdentity(), profile.Name, slot);
                if (recordHash != 0UL) m_rosterRecordHashes++;
                PlayerProfile message = PlayerProfileCodec.ToMessage(key, PlayerIdentity.LocalIdentity(), profile, isHost: true, hasCharacter: true, recordHash);
                roster.Avatars.Add(message);
                if (slot == 0) legacyRoster.Avatars.Add(message);
                // Entries are appended in iteration order as "key:profileSignature;". The joined
                // string is what decides whether anything changed.
                signature.Append(key).Append(':').Append(profile.Signature).Append(';');
                hostAvatars++;
            }
        }
        // This counts every collected local player, including those whose profile was skipped.
        m_hostSlotsCount = hostplayers.Count;
        if (hostAvatars == 0)
        {
            m_avatarAppearanceUnavailable++;
            ErrorOnce("roster-host-profile", "整表广播时主机资料不可用（主机还没进世界 / 没有本机角色）→ 名册里没有主机条目，客户端会明确记录\"主机外观未知\"（不伪造性别/皮肤）");
        }
        int remoteAvatars = 0;
        // Host keys (ClientId 0) were already added above. Remote keys are included only when a
        // peer slot exists with a named profile.
        foreach (PlayerKey key in m_spawner.Keys.ToArray())
        {
            if (key.ClientId == 0)
            {
                continue;
            }
            if (m_peerSlots.TryGetValue(key, out PeerSlot? slot)
                && slot.Profile is not null
                && slot.Profile.HasName)
            {
                m_peerIdentities.TryGetValue(key.ClientId, out string? ident);
                ulong recordHash = RecordHashOf(ident ?? string.Empty, slot.Profile.Name, key.Slot);
                if (recordHash != 0UL) m_rosterRecordHashes++;
                PlayerProfile message = PlayerProfileCodec.ToMessage(key, ident ?? string.Empty, slot.Profile, isHost: false, hasCharacter: true, recordHash);
                roster.Avatars.Add(message);
                if (key.Slot == 0) legacyRoster.Avatars.Add(message);
                signature.Append(key).Append(':').Append(slot.Profile.Signature).Append(';');
                remoteAvatars++;
            }
        }
        string rosterSignature = signature.ToString();
        // The signature covers only the entries, not the recipients. Reaching a newly joined
        // client while the entries are unchanged therefore needs force.
        if (!force && string.Equals(rosterSignature, m_lastRosterSignature, StringComparison.Ordinal))
        {
            return; // 角色没变：不重复广播整表
        }
        // Stored before sending, so an unforced call with the same entries does not retry clients
        // whose send failed.
        m_lastRosterSignature = rosterSignature;
        byte[] payload = roster.ToByteArray();
        byte[] legacyPayload = legacyRoster.ToByteArray();
        int sent = 0;
        foreach (int client in m_spawner.ClientIds.ToArray())
        {
            bool slotAware = m_slotAwareClients.Contains(client);
            // Slot-aware clients get the full roster and the rest get slot-0 entries only. The log
            // is written only when the two rosters actually differ.
            byte[] chosen = slotAware ? payload : legacyPayload;
            if (!slotAware && roster.Avatars.Count != legacyRoster.Avatars.Count)
            {
                m_legacyDefaultSlot++;
                LogRateLimited("legacy-roster:" + client, "clientId=" + client + " 从未上报本机槽位（旧构建）→ 只发槽位 0 的名册（" + legacyRoster.Avatars.Count
                             + " 条；完整名册 " + roster.Avatars.Count + " 条）；多本机角色对旧客户端不可见（显式兼容）");
            }
            if (m_transport.TrySendTo(client, MessageType.AvatarRoster, chosen))
            {
                sent++;
            }
        }
        // Logs the number of successful sends and the host/remote entry counts behind them.
        Info("已向 " + sent + " 个客户端广播完整房间名册（" + why + "）：主机 " + hostAvatars + " 个本机槽位 + " + remoteAvatars + " 个远端槽位；旧构建只收槽位 0");
    }

    /// <summary>
    /// 广播一个化身离开的通知（显式按玩家键寻址）；没有接收方时只记录，下一次整表广播会用新名册把它对齐。
    /// </summary>
    private void BroadcastAvatarRemove(int clientId, string? identity, string reason)
    {
        // A plain client id is always addressed as slot 0.
        BroadcastAvatarRemove(new PlayerKey(clientId, 0), identity, reason);
    }
    private void BroadcastAvatarRemove(PlayerKey key, string? identity, string reason)
    {
        if (m_broadcast is null)
        {
            return;
        }
        // The slot number is sent as an unsigned value. Null identity and reason are sent as empty
        // strings.
        byte[] payload = new AvatarRemove
        {
            ClientId = key.ClientId,
            Slot = (uint)key.Slot,
            Identity = identity ?? string.Empty,
            Reason = reason ?? string.Empty,
        }.ToByteArray();
        int sent = 0;
        foreach (int client in m_spawner.ClientIds.ToArray())
        {
            // Removal notices for non-zero slots are not sent to clients that never announced
            // slots. Such a client would map the notice onto its slot 0.
            if (key.Slot != 0 && !m_slotAwareClients.Contains(client))
            {
                m_legacyDefaultSlot++;
                LogRateLimited("legacy-remove:" + client, "clientId=" + client + " 从未上报本机槽位（旧构建）→ 不给它发槽位 " + key.Slot
                             + " 的离开通知（旧客户端会误删该连接槽位 0 的化身）");
                continue;
            }
            if (m_transport.TrySendTo(client, MessageType.AvatarRemove, payload))
            {
                sent++;
            }
        }
        if (sent == 0)
        {
            Info("离开通知暂时没有接收方（玩家键 " + key + "）；剩下的客户端在下次整表广播时会对齐");
        }
    }

    // ----- 玩家键：登记 / 取得 / 排队 -----

    private PeerSlot EnsurePeerSlot(PlayerKey key)
    {
        // Get-or-create: callers receive the stored instance, so changes they make to it persist
        // in m_peerSlots.
        if (m_peerSlots.TryGetValue(key, out PeerSlot? slot))
        {
            return slot;
        }
        slot = new PeerSlot { Key = key };
        m_peerSlots[key] = slot;
        return slot;
    }

    /// <summary>
    /// Returns null both when no slot exists and when the slot has no profile yet.
    /// </summary>
    private PlayerProfileSnapshot? GetPeerProfile(PlayerKey key) =>
        m_peerSlots.TryGetValue(key, out PeerSlot? slot) ? slot.Profile : null;

    // 同一个玩家键同一时刻只排队最新一份：后到的覆盖先到的。
    private void QueuePendingPeer(PlayerKey key, string identity, PlayerProfileSnapshot? profile, string? recordKey)
    {
        // Replaces any pending entry for the same key. A fresh entry starts with LastAttemptMs 0,
        // and null strings are stored as empty.
        m_pendingPeers[key] = new PendingPeer
        {
            Key = key,
            Identity = identity ?? string.Empty,
            RecordKey = recordKey ?? string.Empty,
            Name = profile?.Name ?? string.Empty,
            Profile = profile,
            LastAttemptMs = 0L,
        };
    }
    private void LogRateLimited(string key, string message)
    {
        // The first message for a key is always logged. The timestamp is updated only when a
        // message is written, so for a key hit every frame, one message prints per
        // RateLimitedLogIntervalMs.
        long now = (long)(Time.RealTime * 1000.0);
        if (m_lastRateLimitedLogMs.TryGetValue(key, out long previous) && now - previous < RateLimitedLogIntervalMs)
        {
            return;
        }
        m_lastRateLimitedLogMs[key] = now;
        Info(message);
    }
}
