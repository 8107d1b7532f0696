/*
 * Moves player statistics between the engine and two other forms: the flat key/value sets sent
 * over the network, and per-world character records saved in LanriZoPlayersXml. Capturing reads
 * the local player's live stats, or its SubsystemPlayerStats slot when the component is missing,
 * and folds them into a PlayerStatSet. Applying filters and validates an incoming set before
 * writing it to the local slot. On a client, EnsureLocalStatsOwnership parks the host's stats that
 * arrive with a downloaded world, resets the local slot, and later attaches the parked copy to the
 * host avatar's slot. Record reads and writes first bind the record table to the current world
 * directory. Every diagnostic counter shown by Describe only ever increases.
 */
using System;
using System.Collections.Generic;
using Game;
using GameEntitySystem;
using LanriZo.Modules;
using LanriZo.Players;

namespace LanriZo.Engine
{
    /// <summary>
    /// <see cref="IPlayerStatsPort"/> 的引擎实现：经 <c>GameManager.Project</c>、<see cref="NetworkAvatarSpawner"/> 解析好的 <c>PlayerData</c>、
    /// <c>SubsystemPlayerStats.GetPlayerStats</c> 与 <c>LanriZoPlayersXml</c> 读写玩家统计。
    ///
    /// - <b>上传（采集）</b>读本机玩家的 <c>ComponentPlayer.PlayerStats</c>；组件不可用时退回
    ///   <c>SubsystemPlayerStats.GetPlayerStats(PlayerIndex)</c>。
    /// - <b>回填（应用）</b>写本机槽位 <c>SubsystemPlayerStats.GetPlayerStats(localIndex)</c>。
    ///
    /// 线路的键值对经 <see cref="PlayerStatsSnapshot"/> 反射到 <see cref="PlayerStats"/> 的 [Stat] 字段上。
    /// 这里只做 I/O、翻译和诊断计数。
    /// </summary>
    public sealed class PlayerStatsStore : IPlayerStatsPort
    {
        /// <summary>
        /// Name of the stat holding death records. It is left out of the known names, captures and
        /// ToSet, so death records never travel in a PlayerStatSet; they move only through the
        /// reflected list and the snapshot's DeathRecords.
        /// </summary>
        private const string DeathRecordsStatName = "DeathRecordsString";

        private readonly NetworkAvatarSpawner m_spawner;
        private readonly LanriZoPlayersXml m_records;
        private readonly IModuleDiagnostics? m_diagnostics;
        private readonly string m_ownerId;
        private readonly Func<int, string> m_identityResolver;
        /// <summary>
        /// Built once in the constructor. If enumerating the [Stat] fields throws, the set is empty
        /// and TryApplyLocal then drops every incoming field as unknown.
        /// </summary>
        private readonly HashSet<string> m_knownStatNames;
        /// <summary>
        /// PlayerStats' private death-record list, found by reflection. When it is null,
        /// ClearDeathRecords does nothing.
        /// </summary>
        private readonly System.Reflection.FieldInfo? m_deathRecordsField;

        /// <summary>
        /// Project and local PlayerData for which separation last ran; a change in either reference
        /// triggers a new separation.
        /// </summary>
        private Project? m_ownershipProject;
        private PlayerData? m_ownershipLocal;
        /// <summary>
        /// Host stats parked from the downloaded local slot, plus the slot index they came from (-1
        /// when nothing is parked).
        /// </summary>
        private PlayerStatsSnapshot? m_downloadedHostStats;
        private int m_downloadedHostStatsIndex = -1;

        private long m_skippedCaptureFields;
        private long m_unknownApplyFields;
        private long m_createdHostRecords;
        private long m_separatedLocalSlots;
        private long m_downloadedStatsAttached;
        private long m_downloadedStatsPending;

        public PlayerStatsStore(
            NetworkAvatarSpawner spawner,
            LanriZoPlayersXml records,
            IModuleDiagnostics? diagnostics,
            Func<int, string> identityResolver,
            string ownerId)
        {
            m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
            m_records = records ?? throw new ArgumentNullException(nameof(records));
            m_diagnostics = diagnostics;
            m_identityResolver = identityResolver;
            // An empty owner id falls back to "player-stats" as the diagnostics tag.
            m_ownerId = string.IsNullOrEmpty(ownerId) ? "player-stats" : ownerId;
            m_knownStatNames = ReadKnownStatNames(diagnostics, m_ownerId);
            m_deathRecordsField = typeof(PlayerStats).GetField("m_deathRecords",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        }

        public string LocalIdentity => PlayerIdentity.LocalIdentity();

        public long SkippedCaptureFields => m_skippedCaptureFields;
        public long UnknownApplyFields => m_unknownApplyFields;

        public string Describe()
        {
            return "player-stats-store: knownFields=" + m_knownStatNames.Count
                + " skippedCaptureFields=" + m_skippedCaptureFields
                + " unknownApplyFields=" + m_unknownApplyFields
                + " separatedLocalSlots=" + m_separatedLocalSlots
                + " downloadedStatsAttached=" + m_downloadedStatsAttached
                + " downloadedStatsPending=" + m_downloadedStatsPending
                + " createdHostRecords=" + m_createdHostRecords
                + " records=" + m_records.Count
                + (m_records.LoadFailed ? " recordLoadFailed" : string.Empty)
                + (m_records.SaveFailed ? " recordSaveFailed" : string.Empty);
        }

        public bool TryCaptureLocal(out PlayerStatsWorldView view, out string? reason)
        {
            // On failure the out value is null despite the non-null type, so callers must check
            // the return value before using it.
            view = null!;
            var project = GameManager.Project;
            if (project is null)
            {
                reason = "没有加载中的 Project（还没进入世界）";
                return false;
            }
            if (!m_spawner.TryGetLocalPlayer(project, out var local, out reason))
                return false;
            // Client id 0 marks the local player, so its identity comes from LocalIdentity rather
            // than the resolver.
            return TryCapturePlayer(local!, 0, out view, out reason);
        }

        public LocalStatsOwnership EnsureLocalStatsOwnership(out string? reason)
        {
            reason = null;
            var project = GameManager.Project;
            if (project is null)
            {
                reason = "没有加载中的 Project（还没进入世界）";
                return LocalStatsOwnership.NotReady;
            }

            var subsystem = project.FindSubsystem<SubsystemPlayerStats>(false);
            if (subsystem is null)
            {
                reason = "世界没有 SubsystemPlayerStats（无法把下载的主机统计从本机槽位分离）";
                return LocalStatsOwnership.Failed;
            }

            if (!m_spawner.TryGetLocalPlayer(project, out var local, out reason))
                return LocalStatsOwnership.NotReady;

            // Separation runs only when the project or local PlayerData reference changes;
            // repeated calls on the same pair just retry attachment. A new project discards any
            // parked copy, but a new local player in the same project keeps it.
            if (!ReferenceEquals(project, m_ownershipProject) || !ReferenceEquals(local, m_ownershipLocal))
            {
                if (!ReferenceEquals(project, m_ownershipProject))
                {
                    m_downloadedHostStats = null;
                    m_downloadedHostStatsIndex = -1;
                }
                SeparateDownloadedPlayerStats(subsystem, local!);
                m_ownershipProject = project;
                m_ownershipLocal = local;
            }

            // Retried on every call, so a host avatar that spawns later still receives the parked
            // stats.
            TryAttachDownloadedHostStats(subsystem, local!);
            return LocalStatsOwnership.Owned;
        }

        /// <summary>
        /// 下载世界会带上主机当时的玩家槽位。这里先留下一份下载值，再把本机槽位重置为默认统计并清空死亡记录。
        /// </summary>
        private void SeparateDownloadedPlayerStats(SubsystemPlayerStats subsystem, PlayerData local)
        {
            int localIndex = local.PlayerIndex;
            var downloaded = subsystem.GetPlayerStats(localIndex);
            // Capture happens only when nothing is parked. When the local player is re-created in
            // the same project, the already-reset slot therefore cannot overwrite the host values
            // saved the first time.
            if (m_downloadedHostStats is null)
            {
                m_downloadedHostStats = PlayerStatsSnapshot.Capture(downloaded!);
                m_downloadedHostStatsIndex = localIndex;
            }
            // The slot is reset by capturing a fresh default PlayerStats and applying it; death
            // records are then emptied separately through the reflected list.
            PlayerStatsSnapshot.Capture(new PlayerStats()).ApplyTo(downloaded!);
            ClearDeathRecords(downloaded!);
            m_separatedLocalSlots++;
            m_diagnostics?.Info(m_ownerId, "客户端：已把下载世界带来的统计从本机玩家槽位分离（PlayerIndex=" + localIndex +
                "，下载值 " + (m_downloadedHostStats?.Values.Count ?? 0) + " 项 / 死亡记录 " +
                (m_downloadedHostStats?.DeathRecords.Count ?? 0) + " 条）→ 本机槽位重置；统计面板只显示本机身份自己的数据");
        }

        private void TryAttachDownloadedHostStats(SubsystemPlayerStats subsystem, PlayerData local)
        {
            if (m_downloadedHostStats is null)
                return;
            // Spawner entry 0 is treated as the host avatar. While it is absent the attempt is
            // counted as pending and left for a later call.
            if (!m_spawner.TryGet(0, out var host) || host is null)
            {
                m_downloadedStatsPending++;
                return;
            }
            // Attaching to the local slot, or to the slot the copy was taken from, would put the
            // host's values back where they were removed. For example, with local PlayerIndex 1
            // and a copy taken from index 1, the host must hold some index other than 1.
            if (host.PlayerIndex == local.PlayerIndex || host.PlayerIndex == m_downloadedHostStatsIndex)
            {
                m_downloadedStatsPending++;
                return;
            }
            var hostStats = subsystem.GetPlayerStats(host.PlayerIndex);
            // Values are applied first, then the slot's death records are replaced by the saved
            // texts in their stored order.
            m_downloadedHostStats.ApplyTo(hostStats!);
            ClearDeathRecords(hostStats!);
            foreach (string death in m_downloadedHostStats.DeathRecords)
                AddDeathRecord(hostStats!, death);
            m_downloadedStatsAttached++;
            m_diagnostics?.Info(m_ownerId, "客户端：下载世界带来的主机统计已挂回主机角色槽位（PlayerIndex=" +
                host.PlayerIndex + "）；本机槽位（PlayerIndex=" + local.PlayerIndex + "）保持本机身份自己的数据");
            // Clearing the parked copy makes each captured copy attach at most once.
            m_downloadedHostStats = null;
            m_downloadedHostStatsIndex = -1;
        }

        private void ClearDeathRecords(PlayerStats stats)
        {
            if (stats is null || m_deathRecordsField is null)
                return;
            // Clears only when the field's value is an IList; any other value is left as it is.
            if (m_deathRecordsField.GetValue(stats) is System.Collections.IList records)
                records.Clear();
        }

        private static void AddDeathRecord(PlayerStats stats, string text)
        {
            if (stats is null || string.IsNullOrEmpty(text))
                return;
            // A death text that fails to load or add is logged and skipped, so the other records
            // in the caller's loop are still added.
            try
            {
                var record = new PlayerStats.DeathRecord();
                record.Load(text);
                stats.AddDeathRecord(record);
            }
            catch (Exception error)
            {
                ModLog.Warn("[ZalneRex] Failed to apply player death record: " + error.Message);
            }
        }

        public bool TryApplyLocal(PlayerStatSet stats, out PlayerStatSet applied, out string? reason)
        {
            applied = null!;
            if (stats is null)
            {
                reason = "统计为空（null）";
                return false;
            }
            var project = GameManager.Project;
            if (project is null)
            {
                reason = "没有加载中的 Project（世界还没加载好）";
                return false;
            }
            if (!m_spawner.TryGetLocalPlayer(project, out var local, out reason))
                return false;
            var subsystem = project.FindSubsystem<SubsystemPlayerStats>(false);
            if (subsystem is null)
            {
                reason = "世界没有 SubsystemPlayerStats（引擎版本 / 世界未初始化）";
                return false;
            }

            var playerStats = subsystem.GetPlayerStats(local!.PlayerIndex);

            // 只应用本机已知字段，并用 TrySet 的同一套校验检查每个值；未知字段跳过并计数。
            var view = new PlayerStatsSnapshot();
            // Collects entries that pass validation; it becomes the applied result, so the caller
            // learns exactly which fields were written.
            var filtered = new PlayerStatSet();
            foreach (var kv in stats.Entries)
            {
                // Unknown keys never reject the set; they are only counted. With entries {known
                // valid A, unknown Z, known invalid B}, Z adds one to the counter and B rejects
                // the whole set before anything is written.
                if (!m_knownStatNames.Contains(kv.Key))
                {
                    m_unknownApplyFields++;
                    continue;
                }
                if (!filtered.TrySet(kv.Key, kv.Value, out var setReason))
                {
                    reason = "统计 " + kv.Key + " 非法（" + setReason + "）→ 整份回填被拒绝";
                    return false;
                }
                view.Values[kv.Key] = kv.Value;
            }

            try
            {
                // All writes go through one snapshot, and only after every entry has been
                // validated.
                view.ApplyTo(playerStats!);
            }
            catch (Exception e)
            {
                reason = "写本机 PlayerStats 抛异常：" + e.GetType().Name + " " + e.Message;
                return false;
            }
            applied = filtered;
            reason = null;
            return true;
        }

        public bool TryCaptureHost(out PlayerStatsWorldView view, out string? reason)
        {
            view = null!;
            var project = GameManager.Project;
            if (project is null)
            {
                reason = "没有加载中的 Project（主机还没进入世界）";
                return false;
            }

            // 无人在线时也要让记录表绑定当前世界目录，所以在检查本机玩家之前加载。
            EnsureRecordsLoaded(project);

            if (!m_spawner.TryGetLocalPlayer(project, out var local, out var why))
            {
                reason = "主机本机玩家不可用（" + why + "）";
                return false;
            }
            return TryCapturePlayer(local!, 0, out view, out reason);
        }

        private bool TryCapturePlayer(PlayerData playerData, int clientId, out PlayerStatsWorldView view, out string? reason)
        {
            view = null!;
            if (playerData is null)
            {
                reason = "没有 PlayerData";
                return false;
            }

            // Live component stats are preferred; when the component or its stats are null, the
            // subsystem slot with the same PlayerIndex is read.
            var stats = playerData.ComponentPlayer?.PlayerStats;
            if (stats is null)
            {
                var subsystem = GameManager.Project?.FindSubsystem<SubsystemPlayerStats>(false);
                if (subsystem is null)
                {
                    reason = "世界没有 SubsystemPlayerStats";
                    return false;
                }
                stats = subsystem.GetPlayerStats(playerData.PlayerIndex);
            }

            PlayerStatSet set = CaptureSet(stats!);
            // Non-zero client ids are resolved through m_identityResolver; a null resolver or a
            // null result gives an empty identity.
            string identity = clientId == 0
                ? LocalIdentity
                : m_identityResolver?.Invoke(clientId) ?? string.Empty;
            // The name is trimmed before the record key is built, so surrounding whitespace does
            // not produce a separate key.
            string playerName = (playerData.Name ?? string.Empty).Trim();
            view = new PlayerStatsWorldView(clientId, identity, playerName, BuildRecordKey(identity, playerName), set);
            reason = null;
            return true;
        }

        /// <summary>把一份 PlayerStats 折成线路视图：死亡记录不采，编码不了的字段跳过并计数。</summary>
        private PlayerStatSet CaptureSet(PlayerStats stats)
        {
            var view = PlayerStatsSnapshot.Capture(stats);
            var set = new PlayerStatSet();
            foreach (var kv in view.Values)
            {
                if (string.Equals(kv.Key, DeathRecordsStatName, StringComparison.Ordinal))
                    continue; // 死亡记录不上线路
                // A field that cannot be encoded is counted and warned about without failing the
                // capture; the set keeps every other field.
                if (!set.TrySet(kv.Key, kv.Value, out var why))
                {
                    m_skippedCaptureFields++;
                    m_diagnostics?.Warn(m_ownerId, "统计字段 " + kv.Key + " 无法编码（已跳过并计数）：" + why);
                }
            }
            return set;
        }

        public PlayerStatsRecordLoad TryLoadRecord(
            string recordKey,
            out PlayerStatSet? stats,
            out AchievementLedger? achievements,
            out int rejectedAchievements,
            out string? reason)
        {
            stats = null;
            achievements = null;
            rejectedAchievements = 0;
            if (string.IsNullOrEmpty(recordKey))
            {
                reason = "记录键为空";
                return PlayerStatsRecordLoad.Failed;
            }
            // Fails when no project is loaded, the record file failed to load, or no world
            // directory is bound.
            if (!EnsureRecordsLoadedForRead(recordKey, out reason))
                return PlayerStatsRecordLoad.Failed;

            // Missing is kept apart from Failed so callers can treat a player with no record yet
            // differently from a broken load.
            if (!m_records.TryGet(recordKey, out var record))
            {
                reason = "角色记录里没有这个身份（可能是新玩家 / 旧记录）";
                return PlayerStatsRecordLoad.Missing;
            }
            // Stats pass through ToSet, which drops entries that fail validation. Achievements are
            // cloned so the caller's edits never reach the stored record, and a null ledger
            // becomes an empty one.
            stats = ToSet(record.Stats);
            achievements = record.Achievements?.Clone() ?? new AchievementLedger();
            rejectedAchievements = record.RejectedAchievements;
            reason = null;
            return PlayerStatsRecordLoad.Loaded;
        }

        public bool StoreRecord(string recordKey, PlayerStatSet stats, AchievementLedger? achievements, out string? reason)
        {
            if (string.IsNullOrEmpty(recordKey))
            {
                reason = "记录键为空";
                return false;
            }
            if (!EnsureRecordsLoadedForRead(recordKey, out reason))
                return false;

            // Any key other than the host's own local key fails here, because
            // TryCreateHostLocalRecord refuses keys that do not match.
            if (!m_records.TryGet(recordKey, out var record) || record is null)
            {
                // 主机本机玩家还没有角色记录时在这里补建。
                if (!TryCreateHostLocalRecord(recordKey, out record, out reason))
                    return false;
            }

            // Only stats and achievements are replaced; name, appearance and position stay as
            // stored. A null achievement ledger is stored as an empty one.
            record!.Stats = ToSnapshot(stats);
            record.Achievements = achievements?.Clone() ?? new AchievementLedger();
            if (!m_records.Put(recordKey, record))
            {
                reason = "角色记录拒绝写入（本端不是主机 / 记录键为空）";
                return false;
            }
            reason = null;
            return true;
        }

        public bool FlushRecords(out string? reason)
        {
            // After a failed load the file on disk is left untouched for the rest of the session.
            if (m_records.LoadFailed)
            {
                reason = "角色记录文件先前解析失败，本会话拒绝写盘（原文件保持原样）";
                return false;
            }
            // Writes only when the table is dirty; a failed write shows up afterwards through the
            // SaveFailed flag.
            m_records.SaveIfDirty();
            if (m_records.SaveFailed)
            {
                reason = "写 LanriZoPlayers.xml 失败（详细原因见 player-avatar / player-stats 日志）";
                return false;
            }
            reason = null;
            return true;
        }

        public string BuildRecordKey(string identity, string name)
            => PlayerIdentity.RecordKey(identity, name);

        /// <summary>
        /// Checks three things in order: a project is loaded, the record file did not fail to load,
        /// and the table has a non-empty world directory.
        /// </summary>
        private bool EnsureRecordsLoadedForRead(string recordKey, out string? reason)
        {
            var project = GameManager.Project;
            if (project is null)
            {
                reason = "没有加载中的 Project（记录表还没有世界目录）";
                return false;
            }
            EnsureRecordsLoaded(project);
            if (m_records.LoadFailed)
            {
                reason = "角色记录文件损坏，本会话只读内存并拒绝写盘（记录键 " + PlayerStatsModule.DescribeKey(recordKey) + "）";
                return false;
            }
            if (m_records.WorldDirectory.Length == 0)
            {
                reason = "记录表还没有绑定世界目录（SubsystemGameInfo 不可用？）";
                return false;
            }
            reason = null;
            return true;
        }

        private void EnsureRecordsLoaded(Project project)
        {
            var info = project?.FindSubsystem<SubsystemGameInfo>(false);
            // The directory name may be null when SubsystemGameInfo is absent;
            // EnsureRecordsLoadedForRead then catches the empty WorldDirectory.
            m_records.EnsureLoaded(info?.DirectoryName, true);
        }

        /// <summary>主机本机身份还没有记录时按角色资料补建；记录键必须与本机身份和名字算出的键一致。</summary>
        private bool TryCreateHostLocalRecord(string recordKey, out NetworkPlayerRecord? record, out string? reason)
        {
            record = null;
            var project = GameManager.Project;
            if (project is null)
            {
                reason = "没有加载中的 Project";
                return false;
            }
            if (!m_spawner.TryCaptureLocalProfile(out var profile, out var why))
            {
                reason = "主机本机资料不可用，无法补建角色记录：" + why;
                return false;
            }
            // The key must equal the one built from the local identity and profile name, so this
            // path can only create the host's own record.
            if (!string.Equals(PlayerIdentity.RecordKey(LocalIdentity, profile.Name), recordKey, StringComparison.Ordinal))
            {
                reason = "记录键 " + PlayerStatsModule.DescribeKey(recordKey) + " 不是主机本机身份的记录键（联机角色的记录必须由联机角色模块创建）";
                return false;
            }

            // The result is ignored. Position falls back from the live body position to the spawn
            // position and then to zero.
            m_spawner.TryGetLocalPlayer(project, out var local, out _);
            global::Engine.Vector3 placedAt = local?.ComponentPlayer?.ComponentBody?.Position
                ?? local?.SpawnPosition
                ?? global::Engine.Vector3.Zero;

            // A new record starts at level 1 and full health, with the name confirmed and initial
            // items marked as given. The skin hash is cloned so the record does not share the
            // profile's array. The record is only stored when StoreRecord calls Put.
            record = new NetworkPlayerRecord
            {
                Name = profile.Name,
                NameConfirmed = true,
                PlayerClass = NetworkAvatarSpawner.ToPlayerClass(profile.Appearance.Sex),
                SkinName = profile.Appearance.SkinName ?? string.Empty,
                SkinSha256 = profile.Appearance.SkinSha256 is null ? Array.Empty<byte>() : (byte[])profile.Appearance.SkinSha256.Clone(),
                Clothes = PlayerAppearance.CloneClothes(profile.Appearance.Clothes),
                Position = placedAt,
                SpawnPosition = global::Engine.Vector3.Zero,
                Level = 1f,
                Health = 1f,
                HasReceivedInitialItems = true
            };
            m_createdHostRecords++;
            m_diagnostics?.Info(m_ownerId, "为主机本机身份补建角色记录（统计 / 成就需要世界作用域持久化）：" + PlayerStatsModule.DescribeKey(recordKey));
            reason = null;
            return true;
        }

        /// <summary>
        /// A null snapshot yields an empty set.
        /// </summary>
        private static PlayerStatSet ToSet(PlayerStatsSnapshot? snapshot)
        {
            var set = new PlayerStatSet();
            if (snapshot is null)
                return set;
            foreach (var kv in snapshot.Values)
            {
                if (string.Equals(kv.Key, DeathRecordsStatName, StringComparison.Ordinal))
                    continue; // 死亡记录不上线路
                set.TrySet(kv.Key, kv.Value, out _); // TrySet 失败的键按不存在处理
            }
            return set;
        }

        /// <summary>
        /// Copies entries without further checks; a null set yields an empty snapshot.
        /// </summary>
        private static PlayerStatsSnapshot ToSnapshot(PlayerStatSet set)
        {
            var snapshot = new PlayerStatsSnapshot();
            if (set is null)
                return snapshot;
            foreach (var kv in set.Entries)
                snapshot.Values[kv.Key] = kv.Value;
            return snapshot;
        }

        /// <summary>[Stat] 字段名全集：本端认识的统计字段，其余线路带来的一律跳过并计数。</summary>
        private static HashSet<string> ReadKnownStatNames(IModuleDiagnostics? diagnostics, string ownerId)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // Field names come from a default PlayerStats instance's Stats list.
                foreach (var field in new PlayerStats().Stats)
                {
                    if (string.Equals(field.Name, DeathRecordsStatName, StringComparison.Ordinal))
                        continue; // 死亡记录不上线路
                    names.Add(field.Name);
                }
            }
            catch (Exception e)
            {
                diagnostics?.Error(ownerId, "枚举 PlayerStats 的 [Stat] 字段失败（统计回填会全部跳过）：" + e.Message, e);
            }
            return names;
        }
    }
}
