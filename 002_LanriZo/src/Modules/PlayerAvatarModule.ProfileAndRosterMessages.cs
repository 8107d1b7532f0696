/*
 * Handles the messages that keep multiplayer avatars tied to named player profiles. On the host, a
 * client's profile report passes checks on source connection, identity, announced slots and
 * record-key ownership. It is then written to a saved record, stored in the peer-slot table,
 * applied to an existing body or queued for spawning, and may be rebroadcast. LocalPlayerSlots
 * announcements fill the per-client slot counts that the profile path checks, so a client must
 * announce its slots before it reports profiles for slots above 0. On clients, AvatarRemove and
 * full AvatarRoster messages update m_roster and remove bodies through ApplyRosterChanges.
 * UpdateLocalSlotsAnnouncement sends the local slot set whenever its signature changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Engine;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using Game;

namespace LanriZo.Modules;

/// <summary>
/// Auto-link player profiles (real Survivalcraft names + skins) between peers.
/// </summary>
public sealed partial class PlayerAvatarModule : IMultiplayerModule, IAvatarTerrainLink,
    Players.IHelloProfileGate, IPlayerSkinRecordPort, IPlayerProfileAuthorityPort,
    Net.IProfileSkinCatalog, ISpawnPointProvider
{
    /// <summary>Host apply path for one named PlayerProfile reported by a client.</summary>
    private ProfileSyncApplyOutcome HandleClientProfileMessage(
        int sourceClientId, PlayerKey claimedKey, string identity, PlayerProfileSnapshot profile,
        bool broadcastLegacy, out string reason)
    {
        // Each return path below overwrites reason, so a caller always gets an explanation with
        // the outcome.
        reason = null;
        // Connection ids at or below zero are refused before any counter moves; the later
        // rejections also bump m_rejectedPeers or another counter.
        if (sourceClientId <= 0)
        {
            reason = $"来源连接编号 {sourceClientId} 非法";
            return ProfileSyncApplyOutcome.Rejected;
        }
        // The claimed key must carry the sending connection's own id, so one connection cannot
        // report a profile for another connection's key. ErrorOnce is keyed by source id, so a
        // repeated attempt logs once per connection.
        if (claimedKey.ClientId != sourceClientId)
        {
            m_rejectedPeers++;
            reason = $"载荷 client_id={claimedKey.ClientId} != 来源 {sourceClientId}";
            ErrorOnce($"profile-spoof:{sourceClientId}",
                $"clientId={sourceClientId} 的资料自称玩家键 {claimedKey} → 拒绝（不允许冒领另一个身份的资料）");
            return ProfileSyncApplyOutcome.Rejected;
        }

        // An empty identity skips this check; only a non-empty identity that exactly matches the
        // host's own is refused.
        string localIdentity = PlayerIdentity.LocalIdentity();
        if (!string.IsNullOrEmpty(identity) && string.Equals(identity, localIdentity, StringComparison.Ordinal))
        {
            m_rejectedPeers++;
            reason = "资料用了主机自己的身份";
            ErrorOnce($"profile-host-identity:{sourceClientId}", $"clientId={sourceClientId} 的资料用了主机自己的身份 → 拒绝");
            return ProfileSyncApplyOutcome.Rejected;
        }

        // Both validation steps return before any record is touched, so a rejected report leaves
        // the previously stored profile in place. Edit-rule failures are counted through
        // m_editCounters, and incomplete profiles count as appearance-unavailable.
        if (!PlayerEditSync.TryValidateProfile(profile, claimedKey.Slot, out string editInvalid))
        {
            m_rejectedPeers++;
            m_editCounters.OnProfileUpdateRejected(editInvalid);
            reason = editInvalid;
            ErrorOnce($"profile-edit-invalid:{sourceClientId}:{claimedKey.Slot}",
                $"玩家键 {claimedKey} 上报的资料未通过最小校验：{editInvalid} → 保留旧资料（不夹紧、不换默认皮肤、不因重名拒绝）");
            return ProfileSyncApplyOutcome.Rejected;
        }
        if (!IsCompleteProfile(profile))
        {
            m_avatarAppearanceUnavailable++;
            reason = "资料不完整/皮肤与职业不兼容";
            ErrorOnce($"profile-invalid:{sourceClientId}:{claimedKey.Slot}",
                $"玩家键 {claimedKey} 上报的资料不完整/非法（名字 {profile.Name ?? string.Empty} · 皮肤 {profile.Appearance?.SkinName ?? string.Empty}）→ 保留旧资料，不拿默认值覆盖");
            return ProfileSyncApplyOutcome.Rejected;
        }

        // The key is rebuilt from sourceClientId rather than taken from the payload; after the
        // check above only the slot comes from the claim.
        PlayerKey incomingKey = new(sourceClientId, claimedKey.Slot);
        // Slot 0 needs no announcement. For slots above 0 the client must be slot-aware and the
        // slot must be below its announced count: with 2 announced, slots 0 and 1 pass and slot 2
        // fails because 2 >= 2.
        if (incomingKey.Slot > 0)
        {
            // A non-zero slot must be one the client actually announced via
            // LocalPlayerSlots (count bound to the source clientId) — no
            // fabricated slot numbers.
            if (!m_slotAwareClients.Contains(sourceClientId)
                || !m_peerSlotCounts.TryGetValue(sourceClientId, out int announcedCount)
                || incomingKey.Slot >= announcedCount)
            {
                m_rosterMismatch++;
                reason = $"槽位 {incomingKey.Slot} 没有被 LOCAL_PLAYER_SLOTS 公告过";
                ErrorOnce($"profile-unannounced-slot:{incomingKey}", $"玩家键 {incomingKey} 的资料来自一个没有公告过的槽位（该端已公告 {(m_peerSlotCounts.TryGetValue(sourceClientId, out int c) ? c : 0)} 个槽位）→ 拒绝（先发 LOCAL_PLAYER_SLOTS 再发该槽位资料）");
                return ProfileSyncApplyOutcome.Rejected;
            }
        }

        // A record key already bound in the spawner wins over a freshly derived one, so an
        // existing body keeps its record even if the reported name changes. Otherwise the key is
        // derived from identity, name and slot.
        string recordKey = m_spawner.TryGetRecordKey(incomingKey, out string boundRecordKey)
            ? boundRecordKey
            : PlayerIdentity.RecordKey(identity, profile.Name, incomingKey.Slot);
        // recordKey → owner must be 1:1 (the roster is keyed by PlayerKey now,
        // so a stale alias would silently be a second body — refuse loudly).
        // The check runs before the record is written, so a rejected ownership clash never
        // leaves a merged record saved.
        if (m_recordKeyOwner.TryGetValue(recordKey, out PlayerKey owner) && owner.ClientId != sourceClientId)
        {
            m_rosterMismatch++;
            reason = $"记录键已属于玩家键 {owner}";
            ErrorOnce($"profile-record-owner:{incomingKey}", $"玩家键 {incomingKey} 的记录键 {PlayerIdentity.Describe(recordKey)} 已属于玩家键 {owner} → 拒绝这次资料（同一身份+槽位只能有一个角色）");
            return ProfileSyncApplyOutcome.Rejected;
        }
        // With no stored record, one is built from the reported profile and saved at once.
        bool recordOnly = !m_records.TryGet(recordKey, out NetworkPlayerRecord existingRecord);
        if (recordOnly)
        {
            existingRecord = CreateInitialPlayerRecord(profile);
            m_records.Put(recordKey, existingRecord);
            m_records.SaveIfDirty();
            Info($"玩家键 {incomingKey} 的本机槽位没有角色记录 → 按上报资料建记录（名字 {existingRecord.Name} · 记录键={PlayerIdentity.Describe(recordKey)}）");
        }
        else
        {
            // The record's profile signature is taken before and after the merge to detect a no-op
            // update. The last argument is true only while the record has not yet received its
            // initial items.
            string recordSignatureBefore = RecordToProfile(existingRecord).Signature;
            ApplyProfileToRecord(existingRecord, profile,
                                 !existingRecord.HasReceivedInitialItems);
            m_records.Put(recordKey, existingRecord);
            m_records.SaveIfDirty();
            // Unchanged is returned only to slot-aware clients, and it skips the registration and
            // broadcasts below. A client that never announced slots is re-registered and
            // rebroadcast even when nothing changed, though the record is still saved either way.
            if (string.Equals(recordSignatureBefore, RecordToProfile(existingRecord).Signature, StringComparison.Ordinal)
                && m_slotAwareClients.Contains(sourceClientId))
            {
                reason = "资料与记录一致";
                return ProfileSyncApplyOutcome.Unchanged;
            }
        }

        // Ownership is claimed only after the record is written. An existing owner from the same
        // connection, such as another of its slots, is replaced here.
        m_recordKeyOwner[recordKey] = incomingKey;
        PeerSlot incomingSlot = EnsurePeerSlot(incomingKey);
        incomingSlot.Identity = identity ?? string.Empty;
        incomingSlot.Name = profile.Name;
        incomingSlot.RecordKey = recordKey;
        incomingSlot.Profile = profile;
        // m_peerIdentities later serves as the identity that LocalPlayerSlots entries from this
        // connection must match.
        m_peerIdentities[sourceClientId] = identity ?? string.Empty;     // identity per connection
        ResolveName(recordKey, profile.Name, "客户端自行上报（PlayerProfile）");

        // If a body exists there are three outcomes. The profile may apply in place. A gender
        // change forces the body to be removed and rebuilt from a queued entry. Any other failure
        // is logged and leaves the body as it was.
        if (m_spawner.TryGet(incomingKey, out PlayerData snap))
        {
            // Body already here → apply the profile to it (late name / skin change).
            if (m_spawner.TryApplyRemoteProfile(incomingKey, profile, out bool genderChanged, out string applyWhy))
            {
                m_avatarsUpdated++;
                m_avatarAppearanceApplied++;
                Info($"已更新客户端角色外观：玩家键 {incomingKey} · 名字={profile.Name} · 性别={profile.Appearance.Sex} · 皮肤={profile.Appearance.SkinName}");
            }
            else if (genderChanged)
            {
                Info($"客户端角色性别变化（玩家键 {incomingKey}）：摘掉旧化身并按新资料重建 —— {applyWhy}");
                // The applied-appearance signature is dropped together with the body, so no entry
                // for the key outlives the body it described.
                if (m_spawner.Remove(incomingKey)) m_avatarsRemoved++;
                m_appliedAvatarSignatures.Remove(incomingKey);
                QueuePendingPeer(incomingKey, identity, profile, recordKey);
            }
            else
            {
                ErrorOnce($"profile-apply:{incomingKey}", $"更新客户端角色外观失败（玩家键 {incomingKey}）：{applyWhy}");
            }
        }
        else
        {
            // With no body yet, the profile is queued so the avatar is spawned from it later.
            QueuePendingPeer(incomingKey, identity, profile, recordKey);
        }

        // When rebroadcasting, the profile and the full roster go to peers. For slot 0 only, the
        // stored record is also sent back to the reporting client through SendAssignedProfile, and
        // only when a non-empty record key resolves.
        if (broadcastLegacy)
        {
            BroadcastProfile(incomingKey, profile, false, identity);
            BroadcastRoster("客户端资料上报", false);
            if (incomingKey.Slot == 0 && recordKey.Length > 0
                && m_records.TryGet(recordKey, out NetworkPlayerRecord mature))
            {
                SendAssignedProfile(sourceClientId, mature);
            }
        }
        reason = "已应用并更新记录";
        return ProfileSyncApplyOutcome.Applied;
    }

    /// <summary>
    /// Client receiver: the host's AvatarRemove notice drops that slot from the roster.
    /// </summary>
    private void OnAvatarRemoveMessage(MessageContext context, AvatarRemove message)
    {
        // Hosts ignore this notice, and only clients apply it. A null m_broadcast counts as not
        // hosting.
        if (m_broadcast?.IsHosting ?? false) return;
        string why = message.Reason ?? string.Empty;
        // A malformed key is dropped instead of guessed at; the next full roster reconciles any
        // entry it would have removed.
        if (!PlayerKey.TryCreate(message.ClientId, (int)message.Slot, out PlayerKey key, out string keyWhy))
        {
            m_rosterMismatch++;
            ErrorOnce($"remove-bad-key:{message.ClientId}:{message.Slot}",
                $"离开通知的玩家键 clientId={message.ClientId} slot={message.Slot} 非法：{keyWhy} → 丢弃（不猜槽位；名册随后整表对齐）");
            return;
        }
        // The roster returns the resulting changes, and ApplyRosterChanges turns Remove actions
        // into body removals.
        IReadOnlyList<AvatarRosterChange> changes = m_roster.Remove(key, why);
        ApplyRosterChanges(changes, "离开通知");
    }

    /// <summary>Client receiver for the host's complete slot roster (removals the host deltas missed).</summary>
    private void OnAvatarRosterMessage(MessageContext context, Protocol.AvatarRoster message)
    {
        // Host-side copies of this message are ignored, and so is a null message.
        if (m_broadcast?.IsHosting ?? false) return;
        if (message == null) return;

        // present gathers every accepted key, so the second pass can remove roster entries the
        // host no longer lists.
        HashSet<PlayerKey> present = new();
        List<AvatarRosterChange> changes = new();
        for (int i = 0; i < message.Avatars.Count; i++)
        {
            PlayerProfile? item = message.Avatars[i];
            if (item == null) continue;
            PlayerProfileSnapshot? p = PlayerProfileCodec.FromMessage(item, out int itemClient, out int itemSlot,
                out string? itemIdentity, out bool itemProposedLocal, out bool itemRuntime, out ulong itemContentHash);
            bool keyValid = PlayerKey.TryCreate(itemClient, itemSlot, out PlayerKey key, out string whyKey);
            // A rejected item is never added to present. A roster entry already holding that key
            // is therefore removed in the second pass rather than kept.
            if (p == null || !p.HasName || !keyValid)
            {
                m_avatarAppearanceUnavailable++;
                m_rosterMismatch++;
                ErrorOnce($"roster-item:{itemClient}:{itemSlot}",
                    $"名册里玩家键 clientId={itemClient} slot={itemSlot} 的资料不完整/非法（{(whyKey ?? "名字为空")}；身份 {PlayerIdentity.Describe(PlayerIdentity.RecordKey(itemIdentity, p?.Name, itemSlot))}）→ 不建这个化身（绝不拿默认名字/皮肤兜底）");
                continue;
            }
            // When a key appears more than once, only the first item is applied and later ones are
            // counted as mismatches.
            if (!present.Add(key))
            {
                m_rosterMismatch++;
                ErrorOnce($"roster-duplicate:{key}",
                    $"完整名册里玩家键 {key} 出现了多次 → 只应用第一条（协议违规；计数 rosterMismatch）");
                continue;
            }
            // The content hash is noted for every accepted item, own entries included.
            NoteRecordHash(itemIdentity, p.Name, itemSlot, itemContentHash);

            // Own keys are marked present but never enter m_roster. Only slot 0 updates the local
            // profile store, and it is applied to the player only when a project is loaded.
            if (key.ClientId == m_transport?.LocalClientId)
            {
                // Own slot: only slot 0 takes the host's profile into the local store.
                if (key.Slot == 0)
                {
                    m_profileStore?.Set(p, "host-roster");
                    if (GameManager.Project != null) ApplySelfProfileFromStore();
                }
                continue;
            }
            IReadOnlyList<AvatarRosterChange> applied = m_roster.Apply(key, itemIdentity, p.Name, p.Appearance, itemProposedLocal, "host-roster");
            for (int c = 0; c < applied.Count; c++) changes.Add(applied[c]);
        }
        // drop remote entries the host no longer has (removal we missed)
        IReadOnlyList<AvatarRosterEntry> already = m_roster.Entries;
        for (int i = 0; i < already.Count; i++)
        {
            AvatarRosterEntry e = already[i];
            if (!present.Contains(e.Key))
            {
                IReadOnlyList<AvatarRosterChange> removed = m_roster.Remove(e.Key, "不在主机完整名册里（离开 / 重连换连接）");
                for (int c = 0; c < removed.Count; c++) changes.Add(removed[c]);
            }
        }
        // Changes from both passes are applied together once the whole message is processed.
        ApplyRosterChanges(changes, "完整名册");
    }

    /// <summary>
    /// Only Remove actions act here. A Remove for a key that has no body neither logs nor counts.
    /// </summary>
    private void ApplyRosterChanges(IReadOnlyList<AvatarRosterChange> changes, string why)
    {
        if (changes == null) return;
        for (int i = 0; i < changes.Count; i++)
        {
            AvatarRosterChange change = changes[i];
            if (change.Action == AvatarRosterAction.Remove && m_spawner.Remove(change.Key))
            {
                m_avatarsRemoved++;
                m_appliedAvatarSignatures.Remove(change.Key);
                Info($"已摘除远端化身：玩家键 {change.Key}{(string.IsNullOrEmpty(change.Name) ? string.Empty : $"（{change.Name}）")} · 原因={change.Reason ?? why}（离开 / 重连换连接）");
            }
        }
    }

    /// <summary>Host receiver: a client announced how many local character slots it has.</summary>
    private void OnLocalPlayerSlotsMessage(MessageContext context, LocalPlayerSlots message)
    {
        // This direction is host-only. `!= true` treats a null m_broadcast as not hosting.
        if (m_broadcast?.IsHosting != true)
        {
            ErrorOnce("local-slots-direction", "客户端收到了 LOCAL_PLAYER_SLOTS（主机才处理这个方向）→ 丢弃");
            return;
        }
        int clientId = context.ClientId;
        if (clientId <= 0 || message == null) { return; }

        // Only 1..4 is accepted. For example, 0 or 5 drops the whole message and is not clamped.
        int announcedCount = (int)message.Count;
        if (announcedCount < 1 || announcedCount > 4)
        {
            m_tooManySlots++;
            ErrorOnce($"local-slots-count:{clientId}",
                $"clientId={clientId} 上报本机槽位数 {announcedCount} 非法（合法 1..4）→ 整条丢弃（不夹紧）");
            return;
        }
        // The declared count must equal the number of entries sent.
        if (message.Slots.Count != announcedCount)
        {
            m_rosterMismatch++;
            ErrorOnce($"local-slots-size:{clientId}",
                $"clientId={clientId} 上报本机槽位数 {announcedCount} 与条目数 {message.Slots.Count} 不一致 → 整条丢弃（不半条应用）");
            return;
        }

        // The connection identity is the authority: every slot must belong to it.
        m_peerIdentities.TryGetValue(clientId, out string connectionIdentity);
        // The first pass only validates. Any bad entry returns before shared state changes, so a
        // message is applied in full or not at all.
        List<LocalPlayerSlot> valid = new(announcedCount);
        HashSet<int
        > seenSlots = new();
        for (int i = 0; i < message.Slots.Count; i++)
        {
            LocalPlayerSlot? slot = message.Slots[i];
            // Null entries are skipped rather than rejected, but valid.Count then falls short and
            // the count check after the loop drops the whole message.
            if (slot == null || slot.Profile == null) continue;
            int slotIndex = (int)slot.Slot;
            // Entry i must carry slot i, so slots must run 0, 1, 2… in order. For example, slots
            // [0, 2] fail at i = 1.
            if (slotIndex != i || !seenSlots.Add(slotIndex))
            {
                m_rosterMismatch++;
                ErrorOnce($"local-slots-entry:{clientId}:{slotIndex}",
                    $"clientId={clientId} 的本机槽位条目 {slotIndex} 非法/重复/不连续（第 {i} 条必须是槽位 {i}；合法 0..3）→ 整条丢弃（不夹紧）");
                return;
            }
            // An empty slot identity is accepted, while a non-empty one must exactly equal the
            // connection identity.
            string slotIdentity = (slot.Profile.Identity ?? string.Empty).Trim();
            if (slotIdentity.Length > 0 && !string.IsNullOrEmpty(connectionIdentity)
                && !string.Equals(slotIdentity, connectionIdentity, StringComparison.Ordinal))
            {
                m_rosterMismatch++;
                ErrorOnce($"local-slots-identity:{clientId}",
                    $"clientId={clientId} 的本机槽位 {slotIndex} 声称身份 {PlayerIdentity.Shorten(slotIdentity)}，与该连接身份 {PlayerIdentity.Shorten(connectionIdentity)} 不一致 → 整条丢弃（不冒领身份）");
                return;
            }
            PlayerProfileSnapshot? slotProfile = PlayerProfileCodec.FromMessage(slot.Profile, out _,
                out int slotClient, out string? slotProfileIdentity, out bool slotProposed, out bool slotRuntime);
            if (slotProfile == null || !slotProfile.HasName)
            {
                m_rosterMismatch++;
                ErrorOnce($"local-slots-profile:{clientId}:{slotIndex}",
                    $"clientId={clientId} 的本机槽位 {slotIndex} 没有可用名字/资料 → 整条丢弃（绝不拿默认名字兜底）");
                return;
            }
            // Ownership is checked against a key derived from the connection identity, as in the
            // profile path, so a record held by another connection rejects the whole message.
            string slotRecordKey = PlayerIdentity.RecordKey(connectionIdentity, slotProfile.Name, slotIndex);
            if (m_recordKeyOwner.TryGetValue(slotRecordKey, out PlayerKey owner) && owner.ClientId != clientId)
            {
                m_rosterMismatch++;
                ErrorOnce($"local-slots-owner:{clientId}:{slotIndex}",
                    $"clientId={clientId} 的本机槽位 {slotIndex} 记录键 {PlayerIdentity.Describe(slotRecordKey)} 已属于玩家键 {owner} → 整条丢弃（同一身份+槽位只能有一个角色）");
                return;
            }
            valid.Add(slot);
        }
        // This catches entries skipped as null above.
        if (valid.Count != announcedCount)
        {
            m_rosterMismatch++;
            ErrorOnce($"local-slots-entries:{clientId}",
                $"clientId={clientId} 上报本机槽位数 {announcedCount}，可用条目 {valid.Count} → 整条丢弃（不半条应用）");
            return;
        }

        // State is committed only here, after every entry passed. m_slotsAnnounced accumulates
        // across announcements, while m_slotsRegistered is recomputed.
        m_slotAwareClients.Add(clientId);
        m_peerSlotCounts[clientId] = announcedCount;
        m_slotsAnnounced += announcedCount;
        m_slotsRegistered = CountRegisteredSlots();

        bool registryChanged = false;
        for (int i = 0; i < valid.Count; i++)
        {
            LocalPlayerSlot slot = valid[i];
            int slotIndex = (int)slot.Slot;
            PlayerKey slotKey = new(clientId, slotIndex);
            // The profile is decoded again from the stored entry, and the first pass guarantees it
            // is non-null with a name.
            PlayerProfileSnapshot? slotProfile = PlayerProfileCodec.FromMessage(slot.Profile, out _,
                out _, out string? slotProfileIdentity, out bool slotProposedLocal, out _);
            // A known slot's new profile passes the same minimal check as a PlayerProfile report;
            // one that fails keeps the slot's previous profile (no refused skin on the avatar).
            if (m_peerSlots.TryGetValue(slotKey, out PeerSlot? knownSlot) && knownSlot.Profile != null
                && !PlayerEditSync.TryValidateProfile(slotProfile, slotIndex, out string slotInvalid))
            {
                m_editCounters.OnProfileUpdateRejected(slotInvalid);
                ErrorOnce($"local-slots-invalid:{slotKey}", $"玩家键 {slotKey} 槽位公告里的资料未通过最小校验：{slotInvalid} → 保留旧资料");
                slotProfile = knownSlot.Profile;
            }
            string identity = connectionIdentity;
            // slotProfile is non-null here, either from the first pass or from the previously
            // known profile.
            string slotRecordKey = PlayerIdentity.RecordKey(identity, slotProfile!.Name, slotIndex);
            // A record is created only when none exists. An existing record is not updated from
            // this message, unlike in the profile path.
            if (!m_records.TryGet(slotRecordKey, out NetworkPlayerRecord slotRecord))
            {
                if (!IsCompleteProfile(slotProfile))
                {
                    m_avatarAppearanceUnavailable++;
                    ErrorOnce($"local-slots-record:{slotKey}",
                        $"玩家键 {slotKey} 没有角色记录，上报资料也不完整 → 该槽位暂不建化身（不拿默认值伪造记录）");
                    // Skipping leaves the slot without a peer entry or body. Its index is still
                    // below m_peerSlotCounts, so a later profile report for it passes the
                    // announcement check.
                    continue;
                }
                slotRecord = CreateInitialPlayerRecord(slotProfile);
                m_records.Put(slotRecordKey, slotRecord);
                m_records.SaveIfDirty();
                Info($"为玩家键 {slotKey} 建了本机角色记录（名字 {slotRecord.Name} · 记录键={PlayerIdentity.Describe(slotRecordKey)}；资料来自 LOCAL_PLAYER_SLOTS）");
            }
            // The slot's identity is the connection identity, not the identity claimed inside the
            // entry.
            PeerSlot peerSlot = EnsurePeerSlot(slotKey);
            peerSlot.Identity = identity;
            peerSlot.Name = slotProfile.Name;
            peerSlot.RecordKey = slotRecordKey;
            peerSlot.Profile = slotProfile;
            m_recordKeyOwner[slotRecordKey] = slotKey;
            registryChanged = true;

            // A successful in-place apply is silent here. A gender change rebuilds the body, and
            // other failures are logged.
            if (m_spawner.TryGet(slotKey, out PlayerData snap))
            {
                if (!m_spawner.TryApplyRemoteProfile(slotKey, slotProfile, out bool genderChanged, out string applyWhy))
                {
                    if (genderChanged)
                    {
                        Info($"本机槽位性别变化（玩家键 {slotKey}）：摘掉旧化身并按新资料重建 —— {applyWhy}");
                        if (m_spawner.Remove(slotKey)) m_avatarsRemoved++;
                        m_appliedAvatarSignatures.Remove(slotKey);
                        QueuePendingPeer(slotKey, identity, slotProfile, slotRecordKey);
                    }
                    else
                    {
                        ErrorOnce($"local-slots-apply:{slotKey}",
                            $"更新本机槽位化身外观失败（玩家键 {slotKey}）：{applyWhy}");
                    }
                }
            }
            else
            {
                QueuePendingPeer(slotKey, identity, slotProfile, slotRecordKey);
            }
        }

        // Slots this client no longer announces: remove those owned by it.
        KeyValuePair<PlayerKey, PeerSlot>[] staleSlots = m_peerSlots.Where(pair => pair.Key.ClientId == clientId && pair.Key.Slot >= announcedCount).ToArray();
        for (int i = 0; i < staleSlots.Length; i++)
        {
            PlayerKey staleKey = staleSlots[i].Key;
            if (m_spawner.Remove(staleKey)) { m_avatarsRemoved++; m_appliedAvatarSignatures.Remove(staleKey); }
            m_peerSlots.Remove(staleKey);
            m_pendingPeers.Remove(staleKey);
            // The record-key owner is cleared only if it still points at this stale key, so an
            // owner moved to another key is kept.
            if (m_recordKeyOwner.TryGetValue(staleSlots[i].Value.RecordKey, out PlayerKey owner) && owner == staleKey)
                m_recordKeyOwner.Remove(staleSlots[i].Value.RecordKey);
            registryChanged = true;
            Info($"本机槽位消失：玩家键 {staleKey}（clientId={clientId} 现在上报 {announcedCount} 个槽位）→ 已摘掉化身并发离开通知");
            // Each removed slot gets its own leave notice, which clients turn into roster
            // removals.
            BroadcastAvatarRemove(staleKey, connectionIdentity, $"该客户端移除了本机角色槽位 {staleKey.Slot}");
        }

        m_slotsRegistered = CountRegisteredSlots();
        // registryChanged is set by any registered slot as well as by removals, so most valid
        // announcements end in a roster broadcast.
        if (registryChanged) BroadcastRoster("客户端本机槽位变化", true);
        LogRateLimited($"local-slots:{clientId}",
            $"clientId={clientId} 上报 {announcedCount} 个本机角色槽位（0..{announcedCount - 1}）→ 主机为每个槽位维护一个化身；旧构建不上报 = 只有槽位 0");
    }

    /// <summary>
    /// Only peer slots with a positive client id count as registered.
    /// </summary>
    private int CountRegisteredSlots()
    {
        int count = 0;
        foreach (KeyValuePair<PlayerKey, PeerSlot> pair in m_peerSlots)
        {
            if (pair.Key.ClientId > 0) count++;
        }
        return count;
    }

    /// <summary>
    /// Client: announce this client's local character slots to the host whenever the
    /// announced set changes; a failed send is retried on the next call.
    /// </summary>
    private void UpdateLocalSlotsAnnouncement()
    {
        // Nothing is sent until the connection is up, a client id is assigned and the message
        // channel exists; later calls retry.
        if (m_transport == null || !m_transport.IsConnected) return;
        if (m_transport.LocalClientId < 0) return;                    // not assigned yet
        if (m_messages == null) return;
        string identity = PlayerIdentity.LocalIdentity();
        // Without a local identity, slots cannot be tied to this connection, so no announcement is
        // made.
        if (identity.Length == 0)
        {
            m_avatarAppearanceUnavailable++;
            ErrorOnce("local-slots-identity", "本机身份（UserId.dat）为空 → 无法上报本机槽位（主机只能按单角色处理）");
            return;
        }

        // Profiles are captured from the live local players. If any single capture fails, this
        // call sends nothing and the signature is left as it was, so a later call retries.
        List<PlayerProfileSnapshot> slotProfiles = new(4);
        List<int
        > enginePlayerIndices = new(4);
        Project project = GameManager.Project;
        if (project != null)
        {
            List<PlayerData> locals = new(4);
            if (m_spawner.TryCollectLocalPlayers(project, locals, out bool exceeded, out string why))
            {
                if (exceeded)
                {
                    m_tooManySlots++;
                    LogRateLimited("local-slots-too-many", why);
                }
                for (int i = 0; i < locals.Count; i++)
                {
                    PlayerProfileSnapshot? profile = m_spawner.CaptureProfile(locals[i], out string captureWhy);
                    if (profile == null)
                    {
                        m_avatarAppearanceUnavailable++;
                        ErrorOnce($"local-slots-profile:{i}", $"本机槽位 {i} 的资料取不到（{captureWhy}）→ 本帧不上报槽位集合（绝不发半套槽位让主机建错化身）");
                        return;
                    }
                    slotProfiles.Add(profile);
                    enginePlayerIndices.Add(locals[i].PlayerIndex);
                }
            }
        }
        // When no local players were collected, the stored profile is announced as a single slot
        // with engine index -1. Without a named stored profile, nothing is sent.
        if (slotProfiles.Count == 0)
        {
            PlayerProfileSnapshot? fallback = m_profileStore?.Profile;
            if (fallback == null || !fallback.HasName) return;
            slotProfiles.Add(fallback);
            enginePlayerIndices.Add(-1);
        }
        // Anything past four slots is cut from both lists together, so profiles and engine indices
        // stay aligned.
        if (slotProfiles.Count > 4)
        {
            m_tooManySlots++;
            ErrorOnce("local-slots-overflow",
                $"本机角色数 {slotProfiles.Count} 超过 4 → 只上报前 4 个（引擎上限）");
            slotProfiles.RemoveRange(4, slotProfiles.Count - 4);
            enginePlayerIndices.RemoveRange(4, enginePlayerIndices.Count - 4);
        }
        // Exceeding capacity together with remote characters is only logged; the local slot list
        // is not trimmed for it.
        int remoteCharacters = CountRemoteCharacters();
        if (slotProfiles.Count + remoteCharacters > 4)
        {
            // Local slots stay truthful (never delete loaded local characters); remote
            // overflow is refused by the capacity gate (avatarCapacityRefusals).
            LogRateLimited("local-slots-capacity",
                $"本机槽位公告：本机 {slotProfiles.Count} 个角色 + 名册里的远端角色 {remoteCharacters} 个 = {slotProfiles.Count + remoteCharacters} 超过引擎上限 4（SubsystemPlayers.MaxPlayers / SubsystemGameWidgets.MaxGameWidgets）→ 仍然公告本机全部槽位（绝不替用户删角色）；超出的远端化身由容量闸门显式拒绝并计数（avatarCapacityRefusals）");
        }

        // The signature lists each slot as index, colon, profile signature and bar, for example
        // "0:a|1:b|". An identical signature means this exact set was already sent.
        StringBuilder signature = new();
        for (int i = 0; i < slotProfiles.Count; i++)
        {
            signature.Append(i).Append(':').Append(slotProfiles[i].Signature).Append('|');
        }
        string signatureText = signature.ToString();
        if (string.Equals(signatureText, m_localSlotsSignature, StringComparison.Ordinal))
            return;                                                   // already announced exactly this set

        // Each profile is encoded under key (0, i); the host derives the real client id from the
        // connection.
        LocalPlayerSlots announcement = new() { Count = (uint)slotProfiles.Count };
        for (int i = 0; i < slotProfiles.Count; i++)
        {
            announcement.Slots.Add(new LocalPlayerSlot
            {
                Slot = (uint)i,
                LocalPlayerIndex = enginePlayerIndices[i],
                Profile = PlayerProfileCodec.ToMessage(new PlayerKey(0, i), identity, slotProfiles[i], false, true)
            });
        }
        // A failed send clears the signature, so the next call resends even if the set is
        // unchanged.
        if (!m_messages.Sender.Send(0, announcement))
        {
            // No send, no signature update: retried next frame.
            ErrorOnce("local-slots-send", "本机槽位集合发送失败（通道未连接 / 队列满）→ 下次变化或重试时再发（不假装成功）");
            m_localSlotsSignature = string.Empty;
            return;
        }
        // The signature is stored only after a successful send, which makes a later identical set
        // a no-op.
        m_localSlotsSignature = signatureText;
        m_localSlotsCount = slotProfiles.Count;
        m_slotsAnnounced += slotProfiles.Count;
        Info($"已上报本机角色槽位：{slotProfiles.Count} 个（{string.Join("、", slotProfiles.ConvertAll(item => item.Name))}）→ 主机为每个槽位建一个化身" + (slotProfiles.Count > 1 ? "；多本机角色（分屏）已启用" : string.Empty));
    }
}
