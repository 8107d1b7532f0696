/*
 * Keeps a client's remote avatars in step with the host roster, finishes character creation, sends
 * edits from the edit-player screen to the network, and reads skins out of stored character
 * records. ReconcileClientAvatars compares each roster entry's Signature with the one remembered
 * in m_appliedAvatarSignatures, then creates, updates in place, or rebuilds the avatar, and
 * finally removes spawned keys that the roster no longer lists. OnCharacterCreated checks the
 * returned name and skin, caches custom skin bytes through m_skinPort, saves the profile to
 * m_profileStore, clears the local signatures and resends the profile hello. OnEditScreenExited
 * diffs the enter and exit snapshots and handles each changed slot: a host writes a character
 * record and broadcasts it, while a client submits the slot's profile. Shared state includes
 * m_profilePromptShown, the signature fields that are cleared to force a resend, and
 * m_editCounters.
 */
using System;

using System.Collections.Generic;


using System.Linq;

using Game;

using GameEntitySystem;

using Engine;

using SuAPICore;

using LanriZo.Engine;

using LanriZo.Net;

using LanriZo.Players;

using LanriZo.Protocol;
using PlayerAppearance = LanriZo.Players.PlayerAppearance;

using TemplatesDatabase;

namespace LanriZo.Modules
{
    /// <summary>
    /// 玩家系统模块：本机身份、客户端远端化身调和、角色创建返回、编辑玩家屏退出后的资料提交/广播，
    /// 以及角色记录里的皮肤读写。
    /// </summary>
    public sealed partial class PlayerAvatarModule : IMultiplayerModule, IAvatarTerrainLink, IHelloProfileGate, IPlayerSkinRecordPort,
        IPlayerProfileAuthorityPort, LanriZo.Net.IProfileSkinCatalog, ISpawnPointProvider
    {
        /// <summary>客户端化身调和（按主机名册）：
        /// 名册里"不是我自己"的玩家，有名字就建/更新化身；本端有但名册里没有的远端化身摘掉。</summary>
        private void ReconcileClientAvatars()
        {
            // The roster is read once per pass. The wanted set ends up holding every roster key,
            // including the local player's and nameless entries, and the removal loop at the end
            // relies on it.
            IReadOnlyList<AvatarRosterEntry> entries = m_roster.Entries;
            HashSet<PlayerKey> wanted = new HashSet<PlayerKey>();
            // The local player count is taken once per pass and passed to every capacity
            // reservation made below.
            int localPlayerSlots = m_spawner.CountLocalPlayers(GameManager.Project);
            for (int i = 0; i < entries.Count; i++)
            {
                AvatarRosterEntry entry = entries[i];
                // The key is added before any skip. As a result the removal loop never drops an
                // avatar whose key is still in the roster, even when this pass skips the entry
                // because it has no name.
                wanted.Add(entry.Key);
                if (entry.IsSelf)
                {
                    // 本机自己的化身由引擎托管，绝不能按名册自建/更新把它盖掉。
                    if (m_spawner.Remove(entry.Key))
                    {
                        // The counter and the signature are updated only when Remove reports that
                        // an avatar was actually removed. Dropping the signature means that if
                        // this key later shows up as a remote entry, it is handled as a new
                        // avatar.
                        m_avatarsRemoved++;
                        m_appliedAvatarSignatures.Remove(entry.Key);
                        Info("名册把玩家键 " + entry.Key + " 标为本机自己 → 摘掉误建的自身化身");
                    }
                    continue;
                }
                // A blank name blocks both creation and update. Any avatar that already exists for
                // the key stays as it is, because the key is already in wanted.
                if (string.IsNullOrWhiteSpace(entry.Name))
                {
                    // 名册没给名字 → 不建化身（绝不拿 Player/Android User 兜底）。
                    m_avatarAppearanceUnavailable++;
                    ErrorOnce("avatar-name-missing:" + entry.Key,
                        "名册里玩家键 " + entry.Key + "（身份 " + PlayerIdentity.Describe(PlayerIdentity.RecordKey(entry.Identity, entry.Name, entry.Slot)) + "）没有名字 → 不建/不更新这个化身（绝不拿 \"Player\"/\"Android User\" 兜底）");
                    continue;
                }
                // Work is done only when the avatar is missing, has no recorded signature, or has
                // a recorded signature that differs ordinally from entry.Signature. For example,
                // if the recorded signature is "A" and the entry's is also "A", nothing happens
                // this pass.
                bool exists = m_spawner.TryGet(entry.Key, out PlayerData existing);
                string identity = entry.Signature;
                if (!exists || !m_appliedAvatarSignatures.TryGetValue(entry.Key, out string appliedSignature) || !string.Equals(appliedSignature, identity, StringComparison.Ordinal))
                {
                    if (!exists)
                    {
                        // Creation is attempted only after capacity is reserved. If creation
                        // fails, no signature is recorded, so the next reconcile pass tries again.
                        if (TryReserveAvatarCapacity(entry.Key, localPlayerSlots))
                        {
                            TryCreateClientAvatar(entry);
                        }
                    }
                    else if (m_spawner.TryApplyRemoteProfile(entry.Key, ToSnapshot(entry), out bool classChanged, out string failure))
                    {
                        // 名字/性别/皮肤就地应用到已有化身。
                        m_appliedAvatarSignatures[entry.Key] = identity;
                        // The signature is stored only after the apply succeeds. A failed apply
                        // therefore runs again on every later pass until it works.
                        m_avatarsUpdated++;
                        m_avatarAppearanceApplied++;
                        Info("已应用远端化身外观：玩家键 " + entry.Key + " · 名字=" + entry.Name + " · 性别=" + (entry.Appearance?.Sex ?? PlayerSex.Male)
                            + " · 皮肤=" + (entry.Appearance?.SkinName ?? string.Empty) + "");
                    }
                    else if (classChanged)
                    {
                        // 性别变化要换玩家类：摘掉旧化身、按新资料重建。
                        Info("远端化身性别变化（玩家键 " + entry.Key + "）：摘掉旧化身并按新资料重建 —— " + failure);
                        // The rebuild removes the avatar first and then creates a new one, subject
                        // to capacity. If the reservation or creation fails, the key is left with
                        // no avatar and no signature, so the next pass goes through the
                        // missing-avatar branch.
                        if (m_spawner.Remove(entry.Key))
                        {
                            m_avatarsRemoved++;
                            m_appliedAvatarSignatures.Remove(entry.Key);
                        }
                        if (TryReserveAvatarCapacity(entry.Key, localPlayerSlots))
                        {
                            TryCreateClientAvatar(entry);
                        }
                    }
                    else
                    {
                        // The signature is left unchanged, so the apply is retried on each pass.
                        // ErrorOnce is keyed per player key, so the failure is logged only once
                        // per key.
                        ErrorOnce("avatar-apply:" + entry.Key, "应用远端化身外观失败（玩家键 " + entry.Key + "）：" + failure);
                    }
                }
            }
            // The keys are copied into an array first, so removing avatars inside the loop does
            // not change the sequence being enumerated.
            PlayerKey[] released = m_spawner.Keys.ToArray();
            foreach (PlayerKey key in released)
            {
                // 远端玩家离开 → 靠名册裁剪摘掉化身。
                if (!wanted.Contains(key) && m_spawner.Remove(key))
                {
                    m_avatarsRemoved++;
                    m_appliedAvatarSignatures.Remove(key);
                    Info("远端化身不在主机名册里 → 已摘除：玩家键 " + key);
                }
            }
        }

        /// <summary>按名册条目构建一个远端化身。返回是否成功。</summary>
        private bool TryCreateClientAvatar(AvatarRosterEntry entry)
        {
            // The record key combines identity, name and slot, the same combination used for the
            // record lookups further down.
            PlayerProfileSnapshot snapshot = ToSnapshot(entry);
            string recordKey = PlayerIdentity.RecordKey(entry.Identity, entry.Name, entry.Slot);
            // When the appearance is missing, the record falls back to the male class and an empty
            // skin. The hash array is cloned so the record does not share it with the snapshot.
            NetworkPlayerRecord record = new NetworkPlayerRecord
            {
                Name = snapshot.Name,
                PlayerClass = NetworkAvatarSpawner.ToPlayerClass(snapshot.Appearance?.Sex ?? PlayerSex.Male),
                SkinName = snapshot.Appearance?.SkinName ?? string.Empty,
                SkinSha256 = snapshot.Appearance?.SkinSha256 != null ? (byte[])snapshot.Appearance.SkinSha256.Clone() : Array.Empty<byte>(),
                Clothes = PlayerAppearance.CloneClothes(snapshot.Appearance?.Clothes),
                HasReceivedInitialItems = true
            };
            // On failure the method returns before touching any counter or signature. The
            // reconcile loop then retries while ErrorOnce keeps the log quiet.
            if (!m_spawner.TryCreate(entry.Key, entry.Name, recordKey, record, isHost: false, out string failure))
            {
                ErrorOnce("avatar-create:" + entry.Key, "创建远端化身失败（每帧重试，不刷屏）：玩家键 " + entry.Key + " · 记录键=" + PlayerIdentity.Describe(recordKey) + " · 原因=" + failure);
                return false;
            }
            m_avatarsCreated++;
            // An empty skin name still creates the avatar, but it is counted as
            // appearance-unavailable and a warning is logged once that the default look is being
            // used.
            if (!string.IsNullOrEmpty(record.SkinName))
            {
                m_avatarAppearanceApplied++;
            }
            else
            {
                m_avatarAppearanceUnavailable++;
                ErrorOnce("avatar-skin-missing:" + entry.Key,
                    "玩家键 " + entry.Key + " 的资料没有皮肤名 → 引擎会按默认外观创建（明确记录：这不是该玩家的真实皮肤；主机应尽快广播完整资料）");
            }
            // The signature is recorded only after creation succeeds, so the next pass sees an
            // existing avatar with a matching signature and leaves it alone. The label passed to
            // ResolveName depends on whether the entry is the host.
            m_appliedAvatarSignatures[entry.Key] = entry.Signature;
            ResolveName(recordKey, entry.Name, entry.IsHost ? "HelloAck.host_profile" : "主机广播资料");
            Info("已创建远端化身：玩家键 " + entry.Key + " · 名字=" + entry.Name + " · 性别=" + record.PlayerClass
                + " · 皮肤=" + record.SkinName + " · 记录键=" + PlayerIdentity.Describe(recordKey));
            return true;
        }

        /// <summary>把名册条目转换成资料快照（名字 + 外观副本）。</summary>
        private static PlayerProfileSnapshot ToSnapshot(AvatarRosterEntry entry) => new PlayerProfileSnapshot
        {
            Name = entry.Name ?? string.Empty,
            Appearance = entry.Appearance?.Clone() ?? new PlayerAppearance()
        };

        /// <summary>显示角色创建屏（只弹一次，直到创建返回失败）。</summary>
        private void ShowProfileRequiredScreen(string reason)
        {
            // Every rejection in OnCharacterCreated clears this flag, which lets the screen open
            // again. The success path leaves it set.
            if (m_profilePromptShown)
            {
                return;
            }
            // The flag is set before the switch. If opening the screen throws, the flag stays set
            // and this method does not try again.
            m_profilePromptShown = true;
            Warn("主机要求先创建角色（" + (reason ?? string.Empty) + "）→ 打开角色创建界面（旧实现的 SuNetworkPlayerScreen 流程）；创建完成后带 Hello.profile 重新握手");
            try
            {
                // The screen receives OnCharacterCreated as its result callback, together with the
                // names it should avoid when proposing a default name.
                ScreensManager.SwitchScreen("LanriZoPlayerProfile", new Action<PlayerSkinChangeRequest>(OnCharacterCreated), KnownSessionNamesForDefaultName());
            }
            catch (Exception ex)
            {
                Error("打开角色创建界面失败（" + ex.GetType().Name + " " + ex.Message + "）"
                    + " → 本次加入无法继续；请确认组合根注册了 \"LanriZoPlayerProfile\" 屏（Load 'Initialize PlayScreen'）");
            }
        }

        /// <summary>会话里已知的其他玩家名（主机资料、主机名、名册里的别人），去掉引擎默认名；
        /// 供角色创建屏起名时规避。</summary>
        private string[] KnownSessionNamesForDefaultName()
        {
            // Names are trimmed and compared case-sensitively, so a name that differs only by
            // surrounding spaces is added once.
            List<string> names = new List<string>();
            void AddName(string name)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    return;
                }
                string trimmed = name.Trim();
                if (!names.Contains(trimmed))
                {
                    names.Add(trimmed);
                }
            }
            // Names come from three sources in order: the host profile, the transport's host name,
            // and roster entries whose identity differs from the local identity.
            PlayerProfileSnapshot host = m_handshake?.HostProfile;
            if (host != null && host.HasName)
            {
                AddName(host.Name);
            }
            AddName(m_transport?.HostName);
            string identity = PlayerIdentity.LocalIdentity();
            IReadOnlyList<AvatarRosterEntry> roster = m_roster.Entries;
            for (int i = 0; i < roster.Count; i++)
            {
                AvatarRosterEntry entry = roster[i];
                if (string.IsNullOrWhiteSpace(entry.Name))
                {
                    continue;
                }
                // When the local identity is empty, every named roster entry is added, the local
                // player's own entry included.
                if (identity.Length <= 0 || !string.Equals(entry.Identity, identity, StringComparison.Ordinal))
                {
                    AddName(entry.Name);
                }
            }
            // Engine default names are removed last, so they never reach the screen even if the
            // host or another player is using one.
            names.RemoveAll(PlayerIdentity.IsEngineDefaultName);
            return names.ToArray();
        }

        /// <summary>角色创建屏回调：校验名字/皮肤，缓存自定义皮肤，记本机资料并重发 Hello.profile。</summary>
        public void OnCharacterCreated(PlayerSkinChangeRequest request)
        {
            // Each rejection below follows the same pattern: log the error, clear
            // m_profilePromptShown so the screen can be shown again, and save nothing.
            if (request == null)
            {
                Error("角色创建返回空请求 → 不提交");
                m_profilePromptShown = false;
                return;
            }
            string name = request.Name ?? string.Empty;
            if (!PlayerData.VerifyName(name))
            {
                Error("角色创建返回的名字非法（\"" + name + "\"）→ 不提交；请重新创建");
                m_profilePromptShown = false;
                return;
            }
            // The skin name is trimmed before it is validated, and built-in names are allowed at
            // this step.
            string skin = (request.SkinName ?? string.Empty).Trim();
            if (!SkinAssetPolicy.TryValidateSkinName(skin, allowBuiltIn: true, out string skinNameReason))
            {
                Error("角色创建返回的皮肤名非法（\"" + skin + "\"）：" + skinNameReason + " → 不提交");
                m_profilePromptShown = false;
                return;
            }
            // A custom skin must have asset bytes, pass the policy checks, decode through the skin
            // port, and be stored as Owned. Only after all of that is the profile built. Any
            // failure stops the method before the profile store is touched.
            bool custom = SkinAssetPolicy.IsCustomSkinName(skin);
            byte[] hash = Array.Empty<byte>();
            PlayerSkinAssetRecord skinRecord = null;
            if (custom)
            {
                if (!request.HasCustomAsset)
                {
                    Error("自定义皮肤 \"" + skin + "\" 没有资源字节 → 不提交（请重新选择/导入）");
                    m_profilePromptShown = false;
                    return;
                }
                if (!SkinAssetPolicy.TryValidateAssetData(request.SkinAsset, out string skinReason))
                {
                    Error("自定义皮肤 \"" + skin + "\" 资源非法：" + skinReason + " → 不提交");
                    m_profilePromptShown = false;
                    return;
                }
                if (m_skinPort == null)
                {
                    Error("没有引擎皮肤端口（组合根没有注入 PlayerSkinStore）→ 无法缓存自定义皮肤；不提交（不换成内置皮肤）");
                    m_profilePromptShown = false;
                    return;
                }
                if (!m_skinPort.TryDecodeAssetData(request.SkinAsset, out _, out _, out string decodeReason))
                {
                    Error("自定义皮肤 \"" + skin + "\" 无法解码：" + decodeReason + " → 不提交");
                    m_profilePromptShown = false;
                    return;
                }
                // The hash is computed over the same bytes that are cloned into the stored record,
                // so the stored asset and the advertised hash match.
                hash = SkinAssetPolicy.Sha256(request.SkinAsset);
                skinRecord = new PlayerSkinAssetRecord
                {
                    SkinName = skin,
                    Sex = request.Sex,
                    Sha256 = hash,
                    Data = (byte[])request.SkinAsset.Clone()
                };
                if (!m_skinPort.StoreAsset(skinRecord, SkinAssetOrigin.Owned, out _, out string storeReason))
                {
                    Error("缓存自定义皮肤失败：" + storeReason + " → 不提交");
                    m_profilePromptShown = false;
                    return;
                }
            }
            else if (!IsKnownBuiltInSkin(skin, out string builtInReason))
            {
                Error("角色创建返回的内置皮肤 \"" + skin + "\" 不可用：" + builtInReason + " → 不提交");
                m_profilePromptShown = false;
                return;
            }
            // 内置皮名不附哈希；自定义皮名附 SHA256。
            PlayerProfileSnapshot profile = new PlayerProfileSnapshot
            {
                Name = name,
                Appearance = new PlayerAppearance
                {
                    Sex = request.Sex,
                    SkinName = skin,
                    SkinSha256 = hash,
                    Clothes = PlayerAppearance.CreateEmptyClothes()
                }
            };
            // Unlike the checks above, this path returns without clearing m_profilePromptShown.
            if (m_profileStore == null)
            {
                Error("没有本机资料存储（组合根没有注入 LocalPlayerProfileStore）→ 无法提交角色资料；请从 Play 屏重新加入房间（不假装已提交）");
                return;
            }
            m_profileStore.Set(profile, "character-screen");
            // Emptying both signatures guarantees that the next comparison against them sees a
            // difference from the new profile.
            m_localProfileSignature = string.Empty;
            m_appliedSelfSignature = string.Empty;
            Info("角色创建完成：名字=" + profile.Name + " · 性别=" + request.Sex + " · 皮肤=" + skin
                + (custom ? "（自定义 · " + hash.Length + " 字节哈希 · " + request.SkinAsset.Length + "B 资源已缓存）" : "（内置）")
                + " → 重新握手；主机建记录后广播，客户端随首次加入上传资源");
            // 连接可能在角色屏打开期间失效 → 此刻发不出去就明确说清楚，不假装已提交。
            if (m_handshake == null || !m_handshake.SendProfileHello())
            {
                // The profile is already in the store at this point. A failed send only logs the
                // error and leaves the stored profile in place.
                Error("角色创建完成后当前连接已不可用（可能被主机踢出 / 通道已断）"
                    + " → 退出角色创建屏，请从 Play 屏重新加入房间；资料已保存在本机资料存储里，不会丢");
            }
        }

        /// <summary>编辑玩家屏退出：把各槽位的资料改动送到网络层。
        /// 主机：写角色记录并广播资料/名册，移除的槽位广播离开通知；
        /// 客户端：重发本机槽位集合，并把改动的槽位资料提交给主机。</summary>
        public void OnEditScreenExited(PlayerEditSnapshot enter, PlayerEditSnapshot exit)
        {
            // Nothing is done before the module is attached.
            if (!m_attached)
            {
                return;
            }
            if (enter == null || exit == null)
            {
                LogRateLimited("edit-null-snapshot", "编辑玩家屏退出：进入/退出快照为空 → 不产生资料更新（不猜测槽位）");
                return;
            }
            // Unchanged snapshots produce no messages and no counter updates.
            PlayerEditDiff diff = PlayerEditSync.Compare(enter, exit);
            if (!diff.AnyChanged)
            {
                return;
            }
            // If the end is both hosting and connected, it follows the host path.
            bool hosting = m_broadcast?.IsHosting ?? false;
            bool clientSession = m_transport?.IsConnected ?? false;
            if (!hosting && !clientSession)
            {
                LogRateLimited("edit-no-session", "编辑玩家屏退出：本端不在联机会话里（未建房 / 未连接）→ 名字/皮肤只留在本机，不发任何网络消息（没有对端可同步）");
                return;
            }
            if (!exit.HasWorld)
            {
                LogRateLimited("edit-no-world-exit", "编辑玩家屏退出：没有加载中的世界 → 不产生资料更新（原因：" + (exit.Reason ?? "未知") + "）");
                return;
            }
            string localIdentity = PlayerIdentity.LocalIdentity();
            // A client announces its current slot set before any per-slot profile is submitted.
            if (!hosting)
            {
                // 客户端：先把本机槽位集合重发给主机。
                ForceLocalSlotsAnnouncement("编辑玩家屏退出");
            }
            // net counts name changes, kind counts skin changes, resubmit counts client
            // submissions and broadcast counts host broadcasts. A rejected slot hits continue
            // before these increments, so it is never counted.
            int net = 0;
            int kind = 0;
            int resubmit = 0;
            int broadcast = 0;
            bool rosterChanged = false;
            bool triggerRemoval = false;
            for (int i = 0; i < diff.Changes.Count; i++)
            {
                PlayerEditSlotChange change = diff.Changes[i];
                if (change == null)
                {
                    continue;
                }
                // A removed slot on the host is announced under player key (0, slot), the same key
                // used for host broadcasts below. On a client, removal only sets triggerRemoval,
                // which leads to a roster broadcast only when hosting.
                if (change.Removed)
                {
                    triggerRemoval = true;
                    if (hosting)
                    {
                        Info("编辑玩家屏：主机移除了本机角色槽位 " + change.Slot + " → 广播离开通知（客户端摘掉这个化身）");
                        BroadcastAvatarRemove(new PlayerKey(0, change.Slot), localIdentity, "主机在编辑玩家屏移除了本机角色槽位 " + change.Slot);
                        rosterChanged = true;
                    }
                    // 客户端：名册里没有"本机"自己 → 无事可做。
                    continue;
                }
                if (change.After == null)
                {
                    continue;
                }
                // The slot must pass validation, exist among the local players at exit, and yield
                // a captured profile. Otherwise the slot is rejected and the remaining slots are
                // still processed.
                if (!PlayerEditSync.TryValidateSlot(change.Slot, out string slotReason))
                {
                    RejectEditedProfile(change.Slot, slotReason);
                    continue;
                }
                PlayerData data = TryGetLocalPlayerAtSlot(change.Slot, out string slotLookupReason);
                if (data == null)
                {
                    RejectEditedProfile(change.Slot, "本机槽位 " + change.Slot + " 在退出时不存在（" + slotLookupReason + "）");
                    continue;
                }
                PlayerProfileSnapshot profile = m_spawner.CaptureProfile(data, out string captureFailure);
                if (profile == null)
                {
                    RejectEditedProfile(change.Slot, "退出时抓不到槽位 " + change.Slot + " 的资料（" + captureFailure + "）");
                    continue;
                }
                // A missing custom-skin hash is filled in before skin sync and validation, so both
                // see the completed profile.
                FillCustomSkinHashFromKnownSources(change.Slot, profile);
                // For a host's custom skin change, a character record is created first if none
                // exists under (local identity, profile name, slot). A write failure rejects the
                // slot before any sync is attempted.
                if ((change.SkinChanged && change.IsCustomSkin) && hosting)
                {
                    // 主机：自定义皮肤同步前，先确保角色记录存在。
                    string storeIdentity = PlayerIdentity.LocalIdentity();
                    string storeRecordKey = PlayerIdentity.RecordKey(storeIdentity, profile.Name, change.Slot);
                    if (!m_records.TryGet(storeRecordKey, out _)
                        && !TryStoreEditedLocalRecord(change.Slot, profile, out string storeFailure))
                    {
                        RejectEditedProfile(change.Slot, "写角色记录失败（自定义皮肤前置）：" + storeFailure);
                        continue;
                    }
                }
                // A missing sink or a failed sync adds to missingAsset but does not stop the
                // update. The profile keeps whatever hash it already had.
                if (change.SkinChanged && change.IsCustomSkin)
                {
                    if (m_editSkinSink == null)
                    {
                        m_editCounters.OnMissingAsset(1);
                        LogRateLimited("edit-skin-sink-missing:" + change.Slot,
                            "编辑玩家屏：自定义皮肤资源同步端口未注入（组合根没有接 PlayerSkinModule）→ 已计 missingAsset；仍按资料里的哈希继续（接收端会显示确定性占位）");
                    }
                    else if (!m_editSkinSink.TrySyncEditedSkin(profile, change.Slot, hosting, out string syncFailure))
                    {
                        m_editCounters.OnMissingAsset(1);
                        LogRateLimited("edit-skin-missing:" + change.Slot + ":" + syncFailure,
                            "编辑玩家屏：自定义皮肤资源同步失败（槽位 " + change.Slot + "）：" + syncFailure + " → 已计 missingAsset；仍按资料里的哈希继续（接收端显示确定性占位，不换成内置皮肤）");
                    }
                    else
                    {
                        // After a successful sync the profile is captured again so it reflects the
                        // result. If that capture fails, the earlier profile is used.
                        PlayerProfileSnapshot refreshed = m_spawner.CaptureProfile(data, out _);
                        if (refreshed != null)
                        {
                            profile = refreshed;
                        }
                    }
                }
                // Validation runs on the final profile, after the hash fill and the possible
                // recapture.
                if (!PlayerEditSync.TryValidateProfile(profile, change.Slot, out string profileReason))
                {
                    RejectEditedProfile(change.Slot, profileReason);
                    continue;
                }
                if (hosting)
                {
                    // The record is written again here even if it was just created above; when the
                    // record exists, it is updated from the profile.
                    if (!TryStoreEditedLocalRecord(change.Slot, profile, out string storeFailure))
                    {
                        RejectEditedProfile(change.Slot, "写角色记录失败：" + storeFailure);
                        continue;
                    }
                    PlayerKey key = new PlayerKey(0, change.Slot);
                    // The slot's signature is recorded before the broadcast, using the same (0,
                    // slot) key convention as removals.
                    m_hostSlotSignatures[change.Slot] = profile.Signature;
                    BroadcastProfile(key, profile, true, localIdentity);
                    broadcast++;
                    rosterChanged = true;
                    Info("编辑玩家屏：主机本机角色已更新并广播（玩家键 " + key + " · 名字=" + profile.Name + " · 性别=" + profile.Appearance.Sex
                        + " · 皮肤=" + profile.Appearance.SkinName + (change.SkinChanged && change.IsCustomSkin ? "（自定义皮肤资源已同步）" : string.Empty) + "）");
                }
                else
                {
                    // A failed client submission rejects the slot, and that slot adds nothing to
                    // the counters.
                    if (!TrySubmitEditedProfile(change.Slot, profile, out string submitFailure))
                    {
                        RejectEditedProfile(change.Slot, submitFailure);
                        continue;
                    }
                    resubmit++;
                }
                // Name and skin counts are added only for slots that got through validation and
                // storage or submission.
                if (change.NameChanged)
                {
                    net++;
                }
                if (change.SkinChanged)
                {
                    kind++;
                }
            }
            // Counters are reported once per screen exit, in bulk, and only when they are
            // non-zero.
            if (net > 0)
            {
                m_editCounters.OnNameChanged(net);
            }
            if (kind > 0)
            {
                m_editCounters.OnSkinChanged(kind);
            }
            if (resubmit > 0)
            {
                m_editCounters.OnProfileResubmitted(resubmit);
            }
            if (broadcast > 0)
            {
                m_editCounters.OnHostProfileBroadcast(broadcast);
            }
            // The host forces a roster broadcast whenever a slot was broadcast or removed.
            if (hosting && (rosterChanged || triggerRemoval))
            {
                BroadcastRoster("编辑玩家屏退出：主机本机角色资料变化", force: true);
            }
            if (hosting)
            {
                // After any change, the host resyncs its local slots, even when every slot was
                // rejected.
                SyncHostLocalSlots("编辑玩家屏退出");
            }
        }

        /// <summary>客户端：把编辑后的该槽位本机角色资料作为资料更新发给主机。
        /// 槽位 0 同时更新本机资料签名与本机资料存储。</summary>
        private bool TrySubmitEditedProfile(int slot, PlayerProfileSnapshot profile, out string reason)
        {
            // Preconditions are checked in order: message registry, connected transport, a
            // handshake client id of at least zero, and a non-empty local identity. The first one
            // that fails sets the reason.
            reason = null;
            if (m_messages == null)
            {
                reason = "没有消息注册表，无法提交资料更新";
                return false;
            }
            if (m_transport == null || !m_transport.IsConnected)
            {
                reason = "本机客户通道未连接";
                return false;
            }
            int localClientId = m_transport.LocalClientId;
            if (localClientId < 0)
            {
                reason = "本机还没有握手编号（HelloAck 未到）";
                return false;
            }
            string identity = PlayerIdentity.LocalIdentity();
            if (identity.Length == 0)
            {
                reason = "本机身份（UserId.dat）为空";
                return false;
            }
            // The key pairs this client's handshake id with the edited slot.
            PlayerKey key = new PlayerKey(localClientId, slot);
            // A client's own profile update: not the host, and it has a character.
            PlayerProfile msg = PlayerProfileCodec.ToMessage(key, identity, profile, isHost: false, hasCharacter: true);
            if (!m_messages.Sender.Send(0, msg))
            {
                reason = "资料更新发送失败（通道不可用 / 队列满）";
                return false;
            }
            // Signatures are updated only after the send succeeds. Slot 0 also clears the
            // pending-send flag and writes the profile to the store under the "edit-player"
            // source.
            m_localSlotProfileSignatures[slot] = profile.Signature;
            if (slot == 0)
            {
                m_localProfileSignature = profile.Signature;
                m_profileSendPending = false;
                m_profileStore?.Set(profile, "edit-player");
            }
            Info("编辑玩家屏：已提交本机槽位资料给主机（玩家键 " + key + " · 名字=" + profile.Name + " · 性别=" + profile.Appearance.Sex + " · 皮肤=" + profile.Appearance.SkinName + "）");
            return true;
        }

        /// <summary>自定义皮肤资料缺哈希时补齐：先查本机角色记录里同名皮肤的哈希，
        /// 槽位 0 再查本机资料存储；都拿不到就保持缺失，不降级成内置皮肤。</summary>
        private void FillCustomSkinHashFromKnownSources(int slot, PlayerProfileSnapshot profile)
        {
            // The method returns early when there is no appearance, when the skin is not custom,
            // or when the hash is already valid.
            if (profile?.Appearance == null)
            {
                return;
            }
            string skin = (profile.Appearance.SkinName ?? string.Empty).Trim();
            if (!SkinAssetPolicy.IsCustomSkinName(skin))
            {
                return;
            }
            if (SkinAssetPolicy.IsValidHash(profile.Appearance.SkinSha256))
            {
                return;
            }
            string identity = PlayerIdentity.LocalIdentity();
            // The record is looked up by local identity, profile name and slot. The record's skin
            // name must equal the trimmed profile skin name exactly before its hash is copied.
            if (TryGetRecordSkin(identity, profile.Name, slot, out PlayerSkinAssetRecord recordSkin, out _)
                && recordSkin != null
                && string.Equals(recordSkin.SkinName ?? string.Empty, skin, StringComparison.Ordinal)
                && LanriZo.Players.SkinAssetPolicy.IsValidHash(recordSkin.Sha256))
            {
                profile.Appearance.SkinSha256 = (byte[])recordSkin.Sha256.Clone();
                Info("编辑玩家屏：槽位 " + slot + " 的自定义皮肤哈希从角色记录补齐（\"" + skin + "\" · " + SkinAssetPolicy.HashHex(recordSkin.Sha256) + "）");
                return;
            }
            // Only slot 0 falls back to the profile store, comparing the trimmed stored skin name.
            // If neither source matches, the hash stays invalid.
            if (slot == 0)
            {
                PlayerProfileSnapshot stored = m_profileStore?.Profile;
                if (stored?.Appearance != null
                    && string.Equals((stored.Appearance.SkinName ?? string.Empty).Trim(), skin, StringComparison.Ordinal)
                    && SkinAssetPolicy.IsValidHash(stored.Appearance.SkinSha256))
                {
                    profile.Appearance.SkinSha256 = (byte[])stored.Appearance.SkinSha256.Clone();
                    Info("编辑玩家屏：槽位 0 的自定义皮肤哈希从本机资料存储补齐（\"" + skin + "\" · " + SkinAssetPolicy.HashHex(profile.Appearance.SkinSha256) + "）");
                }
            }
        }

        /// <summary>主机侧：退出编辑玩家屏后把本机这个槽位的角色记录写盘（没有记录就新建，有就按资料更新）。</summary>
        private bool TryStoreEditedLocalRecord(int slot, PlayerProfileSnapshot profile, out string reason)
        {
            reason = null;
            string identity = PlayerIdentity.LocalIdentity();
            // An empty identity is only logged. The record key is still built from the empty
            // identity, the name and the slot.
            if (identity.Length == 0)
            {
                LogRateLimited("edit-record-no-identity", "主机本机身份（UserId.dat）为空 → 角色记录按名字绑定；改名后旧记录不会自动删除（身份不可用，无法稳定定位同一条记录）");
            }
            string recordKey = PlayerIdentity.RecordKey(identity, profile.Name, slot);
            // The lookup's return value is ignored. A null record means a new one is created from
            // the profile; otherwise the profile is applied to the existing record.
            m_records.TryGet(recordKey, out NetworkPlayerRecord record);
            if (record == null)
            {
                record = CreateInitialPlayerRecord(profile);
                Info("编辑玩家屏：为主机本机槽位 " + slot + " 新建角色记录（记录键=" + PlayerIdentity.Describe(recordKey) + "）");
            }
            else
            {
                ApplyProfileToRecord(record, profile, false);
            }
            // NameConfirmed is set on both paths, and then the record is put and saved. If the
            // save fails, the method reports an error without calling ResolveName.
            record.NameConfirmed = true;
            m_records.Put(recordKey, record);
            if (!m_records.SaveIfDirty())
            {
                reason = "写角色记录文件失败（LanriZoPlayers.xml）";
                return false;
            }
            ResolveName(recordKey, profile.Name, "主机本机角色编辑（PlayerScreen）");
            return true;
        }

        /// <summary>客户端编辑后把当前本机槽位集合强制重发一次（清掉去重签名）。</summary>
        private void ForceLocalSlotsAnnouncement(string why)
        {
            // When there is no connection or no client id yet, the method returns silently.
            if (m_transport == null || !m_transport.IsConnected)
            {
                return;
            }
            if (m_transport.LocalClientId < 0)
            {
                return;
            }
            // Clearing the stored slots signature makes UpdateLocalSlotsAnnouncement see the
            // current slot set as new, so the set is sent again.
            m_localSlotsSignature = string.Empty;
            UpdateLocalSlotsAnnouncement();
            Info("编辑玩家屏：已强制重发本机槽位集合（" + why + "）");
        }

        /// <summary>取本机第 <paramref name="slot"/> 个本地玩家；失败时返回 null 并给出原因。</summary>
        private PlayerData TryGetLocalPlayerAtSlot(int slot, out string reason)
        {
            reason = null;
            Project project = GameManager.Project;
            if (project == null)
            {
                reason = "没有加载中的 Project";
                return null;
            }
            // The slot number is an index into the order in which the spawner collects local
            // players.
            List<PlayerData> players = new List<PlayerData>(4);
            if (!m_spawner.TryCollectLocalPlayers(project, players, out _, out reason))
            {
                return null;
            }
            // For example, with 2 local players, slot 2 fails with the range "0..1". With no
            // players the range reads "0..-1".
            if (slot < 0 || slot >= players.Count)
            {
                reason = "本机只有 " + players.Count + " 个槽位（0.." + (players.Count - 1) + "）";
                return null;
            }
            return players[slot];
        }

        /// <summary>记一次资料更新被拒（计数 + 限频日志）。</summary>
        private void RejectEditedProfile(int slot, string reason)
        {
            // The rate-limit key includes both the slot and the reason, so each distinct reason
            // for a slot is logged separately.
            m_editCounters.OnProfileUpdateRejected(reason);
            LogRateLimited("edit-rejected:" + slot + ":" + reason, "编辑玩家屏：槽位 " + slot + " 的资料更新被拒：" + reason + "（保留原资料，不发半套更新）");
        }

        /// <summary>
        /// This is false when no broadcast component is present.
        /// </summary>
        public bool IsHosting => m_broadcast?.IsHosting ?? false;

        public bool TryGetLocalIdentity(out string identity, out string reason)
        {
            // An empty local identity is treated as unavailable.
            identity = PlayerIdentity.LocalIdentity();
            if (identity.Length == 0)
            {
                reason = "本机身份（UserId.dat）为空";
                return false;
            }
            reason = null;
            return true;
        }

        public bool TryCaptureLocalProfile(out PlayerProfileSnapshot profile, out string reason)
        {
            // This overload captures slot 0.
            return TryCaptureLocalProfile(0, out profile, out reason);
        }

        public bool TryCaptureLocalProfile(int slot, out PlayerProfileSnapshot profile, out string reason)
        {
            profile = null;
            // On failure the profile stays null, and the reason comes from whichever step failed.
            PlayerData data = TryGetLocalPlayerAtSlot(slot, out reason);
            if (data == null)
            {
                return false;
            }
            profile = m_spawner.CaptureProfile(data, out reason);
            return profile != null;
        }

        /// <summary>内置皮肤名是否合法且在本机皮肤列表里。</summary>
        public bool IsKnownBuiltInSkin(string skinName, out string reason)
        {
            reason = null;
            // The policy check on the name comes first. The engine skin list is then refreshed on
            // every call before the membership test, so newly added skins are found.
            if (!SkinAssetPolicy.IsBuiltInSkinName(skinName))
            {
                reason = "\"" + (skinName ?? string.Empty) + "\" 不是内置皮肤名";
                return false;
            }
            CharacterSkinsManager.UpdateCharacterSkinsList();
            if (!CharacterSkinsManager.CharacterSkinsNames.Contains(skinName))
            {
                reason = "内置皮肤 \"" + skinName + "\" 不在本机皮肤列表里";
                return false;
            }
            return true;
        }

        /// <summary>按身份 + 名字（+ 槽位）从角色记录里取皮肤（皮肤名、性别、哈希、资源字节的副本）。</summary>
        public bool TryGetRecordSkin(string identity, string name, out PlayerSkinAssetRecord skin, out string reason)
        {
            // This overload uses slot 0.
            return TryGetRecordSkin(identity, name, 0, out skin, out reason);
        }

        public bool TryGetRecordSkin(string identity, string name, int slot, out PlayerSkinAssetRecord skin, out string reason)
        {
            skin = null;
            reason = null;
            // The returned skin holds copies of the record's arrays, so a caller cannot change the
            // stored record through it. A missing array comes back as an empty array.
            string recordKey = PlayerIdentity.RecordKey(identity, name, slot);
            if (!m_records.TryGet(recordKey, out NetworkPlayerRecord record) || record == null)
            {
                reason = "身份 " + PlayerIdentity.Describe(recordKey) + " 没有角色记录";
                return false;
            }
            skin = new PlayerSkinAssetRecord
            {
                RecordHash = record.RecordHash,
                SkinName = record.SkinName ?? string.Empty,
                Sex = NetworkAvatarSpawner.ToPlayerSex(record.PlayerClass),
                Sha256 = record.SkinSha256 != null ? (byte[])record.SkinSha256.Clone() : Array.Empty<byte>(),
                Data = record.SkinAsset != null ? (byte[])record.SkinAsset.Clone() : Array.Empty<byte>()
            };
            return true;
        }

        /// <summary>把皮肤写进槽位 0 的角色记录。</summary>
        public bool StoreRecordSkin(string identity, string name, int clientId, PlayerSkinAssetRecord skin, out string reason)
        {
            // This overload writes to slot 0 and passes clientId through unchanged.
            return StoreRecordSkin(identity, name, clientId, skin, 0, out reason);
        }
    }
}
