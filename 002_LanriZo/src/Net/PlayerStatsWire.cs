/*
 * Converts a player's stats and achievement unlocks to and from chunked protobuf messages.
 * Encoding validates the header and entry counts and gathers the entries into lists. It then takes
 * one shared chunk count from ChunkCountFor and fills chunk i from offset i times 24; any chunk
 * over the size cap aborts the whole call. Decoding checks one received chunk's header and
 * per-message counts, then copies its entries into a fresh PlayerStatsChunk. That chunk is
 * returned only when every entry passed.
 */
using System;
using System.Collections.Generic;
using LanriZo.Protocol;
using LanriZo.Players;
using PlayerStatsSnapshot = LanriZo.Protocol.PlayerStatsSnapshot;

namespace LanriZo.Net;

/// <summary>
/// 玩家"统计 / 成就"同步在**传输侧**的编码与解码入口。
///
/// <para>编码：把统计与成就按名排序后拆成若干片
/// <see cref="PlayerStatsSnapshot"/> / <see cref="PlayerStatsDelta"/>，每片都带完整信封
/// （client_id、identity、player_name、generation / revision、片序号、片数）。</para>
///
/// <para>解码：把收到的一片消息校验后转成普通的 <see cref="PlayerStatsChunk"/>
/// 对象——**不改动任何状态**，着陆由调用方决定。</para>
/// </summary>
public static class PlayerStatsWire
{
    /// <summary>单片消息里允许承载的统计条目数上限。</summary>
    public const int MaxStatsPerChunk = 24;

    /// <summary>单片消息里允许承载的成就条目数上限。</summary>
    public const int MaxAchievementsPerChunk = 24;

    /// <summary>一次快照 / 增量允许的最大片数——防止一个端发一个超大的状态拖死整条链路。</summary>
    public const int MaxChunkCount = 16;

    /// <summary>标识字段长度上限。</summary>
    public const int MaxIdentityLength = 96;

    /// <summary>玩家名长度上限。</summary>
    public const int MaxPlayerNameLength = 64;

    /// <summary>单片消息序列化后的大小上限（16 KB）。</summary>
    public const int MaxPayloadBytes = 16 * 1024;

    /// <summary>计算 <paramref name="statCount"/> 条统计 + <paramref name="achievementCount"/> 条
    /// 成就需要几片（向上取整；统计与成就**共用一条链**）。至少返回 1——
    /// 空状态仍然要发一片空片表达"当前状态 = 空"。</summary>
    public static int ChunkCountFor(int statCount, int achievementCount)
    {
        // Each local helper is a ceiling division: 30 stats give (30 + 23) / 24 = 2, 24 give 1, 25
        // give 2, and zero or negative counts give 0.
        int StatFloor(int n) => n <= 0 ? 0 : (n + MaxStatsPerChunk - 1) / MaxStatsPerChunk;
        int AchFloor(int n) => n <= 0 ? 0 : (n + MaxAchievementsPerChunk - 1) / MaxAchievementsPerChunk;
        // Stats and achievements ride in the same chunks, so the count is the larger need, not the
        // sum: 30 stats and 5 achievements need 2 chunks, the second carrying stats 24..29 and no
        // achievements. The outer Max turns 0 and 0 into one empty chunk.
        var neededChunks = Math.Max(StatFloor(statCount), AchFloor(achievementCount));
        return Math.Max(1, neededChunks);
    }

    // ---------------------------------------------------------------
    // 编码——快照
    // ---------------------------------------------------------------

    /// <summary>
    /// 把玩家的统计 + 成就编码成按片排好序的 <see cref="PlayerStatsSnapshot"/>。
    /// 片数超过 <see cref="MaxChunkCount"/> 或任何一片超过 <see cref="MaxPayloadBytes"/>
    /// 时返回 <c>false</c> 并写入 <paramref name="reason"/>。
    /// </summary>
    public static bool TryEncodeSnapshot(int clientId,
                                         string identity,
                                         string? playerName,
                                         uint generation,
                                         PlayerStatSet stats,
                                         IReadOnlyList<AchievementUnlock> achievements,
                                         out List<PlayerStatsSnapshot>? messages,
                                         out string? reason)
    {
        messages = null;
        // On any failure messages stays null and no partial list is returned.
        if (!ValidateHeaderForSend(clientId, identity, playerName, out reason))
        {
            return false;
        }
        if (!ValidateEntries(stats, achievements, out reason))
        {
            return false;
        }
        // Both lists are built fresh, so chunking never touches the caller's collections.
        var sortedStats = SortedStats(stats);
        var sortedAchievements = SortedAchievements(achievements);
        var chunkCount = ChunkCountFor(sortedStats.Count, sortedAchievements.Count);
        if (chunkCount > MaxChunkCount)
        {
            reason = $"快照需要 {chunkCount} 片 > 上限 {MaxChunkCount}";
            return false;
        }
        var chunks = new List<PlayerStatsSnapshot>(chunkCount);
        // Chunks are built in index order, so messages[i].ChunkIndex equals i.
        for (var chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
        {
            // Every chunk repeats client id, identity, name and generation plus its own index and
            // count, so TryDecodeSnapshot can check each one alone; the uint casts take values
            // between 0 and 16.
            var message = new PlayerStatsSnapshot
            {
                ClientId = clientId,
                Identity = identity,
                PlayerName = playerName ?? string.Empty,
                Generation = generation,
                ChunkIndex = unchecked((uint)chunkIndex),
                ChunkCount = unchecked((uint)chunkCount),
            };
            // Chunk i takes stats and achievements from offset i*24; a list that ran out earlier
            // adds nothing to later chunks.
            AddStatEntries(message.Stats, sortedStats, chunkIndex * MaxStatsPerChunk);
            AddAchievements(message.Achievements, sortedAchievements, chunkIndex * MaxAchievementsPerChunk);
            // CalculateSize is the protobuf encoded length, so the 16384-byte cap is measured on
            // each chunk's wire form, header included.
            var size = message.CalculateSize();
            if (size > MaxPayloadBytes)
            {
                reason = $"统计快照分片超过单条上限 {MaxPayloadBytes} 字节";
                return false;
            }
            chunks.Add(message);
        }
        messages = chunks;
        return true;
    }

    // ---------------------------------------------------------------
    // 编码——增量
    // ---------------------------------------------------------------

    /// <summary>
    /// 把一条**相对上一次发送结果的增量**编码成按片排好的 <see cref="PlayerStatsDelta"/>。
    /// <paramref name="revision"/> 必须 ≥ 1（<c>0</c> 是"没有增量"的保留值）；
    /// 统计名 / 值与成就 id / 时戳逐条校验后按名排序再分片。
    /// </summary>
    public static bool TryEncodeDelta(int clientId,
                                      string identity,
                                      string? playerName,
                                      uint generation,
                                      ulong revision,
                                      IReadOnlyList<KeyValuePair<string, string>>? changedStats,
                                      IReadOnlyList<AchievementUnlock>? newAchievements,
                                      out List<PlayerStatsDelta>? messages,
                                      out string? reason)
    {
        messages = null;
        if (!ValidateHeaderForSend(clientId, identity, playerName, out reason))
        {
            return false;
        }
        // Revision 0 is refused here and again by TryDecodeDelta.
        if (revision == 0)
        {
            reason = "增量 revision 必须 ≥ 1（0 保留给\"没有增量\"）";
            return false;
        }
        // The inputs are copied so the sorts below never reorder the caller's lists; null becomes
        // an empty list, which still encodes as one empty chunk.
        var sortedStats = changedStats == null
            ? new List<KeyValuePair<string, string>>()
            : new List<KeyValuePair<string, string>>(changedStats);
        var sortedAchievements = newAchievements == null
            ? new List<AchievementUnlock>()
            : new List<AchievementUnlock>(newAchievements);
        // The stat count cap reuses MaxIdentityLength (96) and achievements are capped at 200, the
        // same limits ValidateEntries applies to snapshots.
        if (sortedStats.Count > MaxIdentityLength)
        {
            reason = $"增量统计条目 {sortedStats.Count} > 上限 {MaxIdentityLength}";
            return false;
        }
        if (sortedAchievements.Count > 200)
        {
            reason = $"增量成就条目 {sortedAchievements.Count} > 上限 200";
            return false;
        }
        // Each entry is checked before sorting, and the first failing entry's reason from
        // PlayerStatSet or AchievementLedger is passed out unchanged.
        foreach (var kv in sortedStats)
        {
            if (!PlayerStatSet.IsValidName(kv.Key, out reason))
            {
                return false;
            }
            if (!PlayerStatSet.IsValidValue(kv.Value, out reason))
            {
                return false;
            }
        }
        foreach (var unlock in sortedAchievements)
        {
            if (!AchievementLedger.IsValidId(unlock.Id, out reason))
            {
                return false;
            }
            if (unlock.UnlockedUtcSeconds < 0)
            {
                reason = $"成就时间戳为负（{unlock.UnlockedUtcSeconds}）";
                return false;
            }
        }
        // Ordinal comparison gives the same order on every machine regardless of culture.
        sortedStats.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        sortedAchievements.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        var chunkCount = ChunkCountFor(sortedStats.Count, sortedAchievements.Count);
        if (chunkCount > MaxChunkCount)
        {
            reason = $"增量需要 {chunkCount} 片 > 上限 {MaxChunkCount}";
            return false;
        }
        var chunks = new List<PlayerStatsDelta>(chunkCount);
        for (var chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
        {
            var message = new PlayerStatsDelta
            {
                ClientId = clientId,
                Identity = identity,
                PlayerName = playerName ?? string.Empty,
                Generation = generation,
                Revision = revision,
                ChunkIndex = unchecked((uint)chunkIndex),
                ChunkCount = unchecked((uint)chunkCount),
            };
            AddStatEntries(message.Stats, sortedStats, chunkIndex * MaxStatsPerChunk);
            AddAchievements(message.Achievements, sortedAchievements, chunkIndex * MaxAchievementsPerChunk);
            // Same per-chunk size cap as the snapshot path; one oversized chunk fails the whole
            // delta.
            var size = message.CalculateSize();
            if (size > MaxPayloadBytes)
            {
                reason = $"统计增量分片超过单条上限 {MaxPayloadBytes} 字节";
                return false;
            }
            chunks.Add(message);
        }
        messages = chunks;
        return true;
    }

    // ---------------------------------------------------------------
    // 解码
    // ---------------------------------------------------------------

    /// <summary>把一条 <see cref="PlayerStatsSnapshot"/> 片解码成
    /// <see cref="PlayerStatsChunk"/>——**不改动任何状态**。失败时 <c>false</c> +
    /// 写入 <paramref name="error"/> 与 <paramref name="reason"/>。</summary>
    public static bool TryDecodeSnapshot(PlayerStatsSnapshot? message,
                                         out PlayerStatsChunk? chunk,
                                         out PlayerStatsWireError error,
                                         out string? reason)
    {
        chunk = null;
        // Error starts as Structure so every header failure below reports it; only entry decoding
        // switches to the stats or achievement codes, and success sets None.
        error = PlayerStatsWireError.Structure;
        if (message == null)
        {
            reason = "消息为空";
            return false;
        }
        // Header checks run before any entry is read, including the per-message limit of 24 stats
        // and 24 achievements.
        if (!ValidateChunkHeader(message.ClientId,
                                 message.Identity,
                                 message.PlayerName,
                                 message.ChunkIndex,
                                 message.ChunkCount,
                                 message.Stats.Count,
                                 message.Achievements.Count,
                                 out reason))
        {
            return false;
        }
        // Generation is copied without a range check; Revision stays 0 because snapshots never set
        // it.
        var target = new PlayerStatsChunk
        {
            ClientId = message.ClientId,
            Identity = message.Identity,
            PlayerName = message.PlayerName ?? string.Empty,
            Generation = message.Generation,
            ChunkIndex = message.ChunkIndex,
            ChunkCount = message.ChunkCount,
            IsSnapshot = true,
        };
        // Entries are written into target as they are decoded, so a failure can leave it half
        // filled; it is dropped because chunk stays null.
        if (!DecodeStats(message.Stats, target, out error, out reason))
        {
            return false;
        }
        if (!DecodeAchievements(message.Achievements, target, out error, out reason))
        {
            return false;
        }
        error = PlayerStatsWireError.None;
        chunk = target;
        return true;
    }

    /// <summary>把一条 <see cref="PlayerStatsDelta"/> 解码成
    /// <see cref="PlayerStatsChunk"/>（<see cref="PlayerStatsChunk.IsSnapshot"/> =
    /// <c>false</c>）。</summary>
    public static bool TryDecodeDelta(PlayerStatsDelta? message,
                                      out PlayerStatsChunk? chunk,
                                      out PlayerStatsWireError error,
                                      out string? reason)
    {
        chunk = null;
        error = PlayerStatsWireError.Structure;
        if (message == null)
        {
            reason = "消息为空";
            return false;
        }
        if (!ValidateChunkHeader(message.ClientId,
                                 message.Identity,
                                 message.PlayerName,
                                 message.ChunkIndex,
                                 message.ChunkCount,
                                 message.Stats.Count,
                                 message.Achievements.Count,
                                 out reason))
        {
            return false;
        }
        // Unlike snapshots, a delta chunk must carry a nonzero revision.
        if (message.Revision == 0)
        {
            reason = "增量 revision 为 0（保留值）";
            return false;
        }
        var target = new PlayerStatsChunk
        {
            ClientId = message.ClientId,
            Identity = message.Identity,
            PlayerName = message.PlayerName ?? string.Empty,
            Generation = message.Generation,
            Revision = message.Revision,
            ChunkIndex = message.ChunkIndex,
            ChunkCount = message.ChunkCount,
            IsSnapshot = false,
        };
        if (!DecodeStats(message.Stats, target, out error, out reason))
        {
            return false;
        }
        if (!DecodeAchievements(message.Achievements, target, out error, out reason))
        {
            return false;
        }
        error = PlayerStatsWireError.None;
        chunk = target;
        return true;
    }

    /// <summary>
    /// Also used on the receive side through ValidateChunkHeader. Client id must be 0 or more and
    /// identity 1..96 characters; a null player name is allowed, a non-null one may have at most 64
    /// characters.
    /// </summary>
    private static bool ValidateHeaderForSend(int clientId, string identity, string? playerName, out string? reason)
    {
        reason = null;
        if (clientId < 0)
        {
            reason = $"client_id 为负（{clientId}）";
            return false;
        }
        // IsNullOrEmpty also sends null into this branch, hence identity?.Length in the message.
        if (string.IsNullOrEmpty(identity) || identity.Length > MaxIdentityLength)
        {
            reason = $"identity 为空或过长（{identity?.Length ?? 0}）";
            return false;
        }
        if (playerName != null && playerName.Length > MaxPlayerNameLength)
        {
            reason = $"player_name 过长（{playerName.Length}）";
            return false;
        }
        return true;
    }

    private static bool ValidateChunkHeader(int clientId,
                                            string identity,
                                            string? playerName,
                                            uint chunkIndex,
                                            uint chunkCount,
                                            int statCount,
                                            int achievementCount,
                                            out string? reason)
    {
        if (!ValidateHeaderForSend(clientId, identity, playerName, out reason))
        {
            return false;
        }
        // The count must be 1..16 and the index below it, so with count 3 the valid indexes are 0,
        // 1 and 2.
        if (chunkCount == 0 || chunkCount > MaxChunkCount)
        {
            reason = $"chunk_count 非法（{chunkCount}，允许 1..{MaxChunkCount}）";
            return false;
        }
        if (chunkIndex >= chunkCount)
        {
            reason = $"chunk_index {chunkIndex} ≥ chunk_count {chunkCount}";
            return false;
        }
        // These counts are per message, separate from the total entry caps used on the send side.
        if (statCount > MaxStatsPerChunk)
        {
            reason = $"单条统计条目 {statCount} > 上限 {MaxStatsPerChunk}";
            return false;
        }
        if (achievementCount > MaxAchievementsPerChunk)
        {
            reason = $"单条成就条目 {achievementCount} > 上限 {MaxAchievementsPerChunk}";
            return false;
        }
        return true;
    }

    private static bool ValidateEntries(PlayerStatSet? stats, IReadOnlyList<AchievementUnlock>? achievements, out string? reason)
    {
        reason = null;
        // Null stats or achievements pass here and are later treated as empty.
        if (stats != null && stats.Count > MaxIdentityLength)
        {
            reason = $"统计条目 {stats.Count} > 上限 {MaxIdentityLength}";
            return false;
        }
        if (achievements != null && achievements.Count > 200)
        {
            reason = $"成就条目 {achievements.Count} > 上限 200";
            return false;
        }
        return true;
    }

    private static bool DecodeStats(IEnumerable<PlayerStatEntry> entries,
                                    PlayerStatsChunk target,
                                    out PlayerStatsWireError error,
                                    out string? reason)
    {
        error = PlayerStatsWireError.None;
        reason = null;
        // Duplicate names are found with ordinal comparison before TrySet runs, so a message
        // listing one name twice fails even when both values are valid.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Null entries are skipped rather than treated as an error.
            if (entry == null)
            {
                continue;
            }
            if (!seen.Add(entry.Name))
            {
                error = PlayerStatsWireError.StatsMalformed;
                reason = $"同一条消息里统计名字重复：{entry.Name ?? "(null)"}";
                return false;
            }
            // TrySet supplies its own failure reason; only the error code is set here.
            if (!target.Stats.TrySet(entry.Name, entry.Value, out reason))
            {
                error = PlayerStatsWireError.StatsMalformed;
                return false;
            }
        }
        return true;
    }

    private static bool DecodeAchievements(IEnumerable<PlayerAchievementEntry> entries,
                                           PlayerStatsChunk target,
                                           out PlayerStatsWireError error,
                                           out string? reason)
    {
        error = PlayerStatsWireError.None;
        reason = null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (entry == null)
            {
                continue;
            }
            // The duplicate check comes before id validation, so a repeated invalid id is reported
            // as a duplicate.
            if (!seen.Add(entry.Id))
            {
                error = PlayerStatsWireError.AchievementMalformed;
                reason = $"同一条消息里成就 id 重复：{entry.Id ?? "(null)"}";
                return false;
            }
            if (!AchievementLedger.IsValidId(entry.Id, out reason))
            {
                error = PlayerStatsWireError.AchievementMalformed;
                return false;
            }
            // Zero is allowed; only negative timestamps are rejected, as on the encode side.
            if (entry.UnlockedUtcSeconds < 0)
            {
                error = PlayerStatsWireError.AchievementMalformed;
                reason = $"成就时间戳为负（{entry.UnlockedUtcSeconds}）";
                return false;
            }
            // Entries are appended in message order; decoding does no sorting.
            target.Achievements.Add(new AchievementUnlock(entry.Id, entry.UnlockedUtcSeconds));
        }
        return true;
    }

    private static List<KeyValuePair<string, string>> SortedStats(PlayerStatSet? stats)
    {
        var list = new List<KeyValuePair<string, string>>();
        if (stats != null)
        {
            // Entries are added in the order the set yields them; this method applies no sort.
            list.AddRange(stats.Entries);
        }
        return list;
    }

    private static List<AchievementUnlock> SortedAchievements(IReadOnlyList<AchievementUnlock>? achievements)
    {
        // A null list becomes an empty one; sorting by ordinal id fixes the order in which
        // achievements are split into chunks.
        var list = new List<AchievementUnlock>(achievements ?? new AchievementUnlock[0]);
        list.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        return list;
    }

    private static void AddStatEntries(Google.Protobuf.Collections.RepeatedField<PlayerStatEntry> field,
                                       List<KeyValuePair<string, string>> entries,
                                       int start)
    {
        // End is capped by the list length; when start is already past it, for example start 24
        // with 5 entries, the loop adds nothing.
        var end = Math.Min(entries.Count, start + MaxStatsPerChunk);
        for (var i = start; i < end; i++)
        {
            // A null value is sent as an empty string, since protobuf string fields do not accept
            // null.
            field.Add(new PlayerStatEntry { Name = entries[i].Key, Value = entries[i].Value ?? string.Empty });
        }
    }

    private static void AddAchievements(Google.Protobuf.Collections.RepeatedField<PlayerAchievementEntry> field,
                                        List<AchievementUnlock> unlocks,
                                        int start)
    {
        // Same slicing as AddStatEntries, using the achievement per-chunk cap.
        var end = Math.Min(unlocks.Count, start + MaxAchievementsPerChunk);
        for (var i = start; i < end; i++)
        {
            field.Add(new PlayerAchievementEntry { Id = unlocks[i].Id, UnlockedUtcSeconds = unlocks[i].UnlockedUtcSeconds });
        }
    }
}

/// <summary>
/// 解码后的一片统计 / 成就。<see cref="IsSnapshot"/> 为 <c>true</c> 时这是快照的一片
/// （<see cref="Revision"/> 为 0），为 <c>false</c> 时这是增量的一片。
/// </summary>
public sealed class PlayerStatsChunk
{
    /// <summary>
    /// Plain mutable fields filled by TryDecodeSnapshot or TryDecodeDelta; each decode creates a
    /// new instance.
    /// </summary>
    public int ClientId;
    public string Identity = string.Empty;
    public string PlayerName = string.Empty;
    public uint Generation;
    /// <summary>只在 IsSnapshot=false 时有效。</summary>
    public ulong Revision;
    public uint ChunkIndex;
    public uint ChunkCount;
    /// <summary>
    /// Set true only by TryDecodeSnapshot; Describe picks generation or revision from it.
    /// </summary>
    public bool IsSnapshot;
    /// <summary>本片携带的统计键值对。</summary>
    public readonly PlayerStatSet Stats = new PlayerStatSet();
    /// <summary>本片携带的成就（id 已校验，时戳非负）。</summary>
    public readonly List<AchievementUnlock> Achievements = new List<AchievementUnlock>();
    /// <summary>
    /// 本片是这一批的**最后一片**——<c>ChunkIndex + 1 == ChunkCount</c>。
    /// </summary>
    public bool IsLastChunk => ChunkCount > 0 && ChunkIndex + 1 == ChunkCount;

    public string Describe()
    {
        var kind = IsSnapshot ? "snapshot" : "delta";
        // ChunkIndex is shown one-based, so index 1 of 3 prints chunk=2/3.
        var frame = $"chunk={ChunkIndex + 1}/{ChunkCount}";
        // Snapshots show the generation and deltas the revision, for example delta id=abc
        // chunk=1/1 stats=2 achv=0 revision=5.
        return $"{kind} id={Identity} {frame} stats={Stats.Count} achv={Achievements.Count}" + (IsSnapshot ? $" generation={Generation}" : $" revision={Revision}");
    }
}
