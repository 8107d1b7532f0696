/*
 * Makes the decisions for one player-level entry and keeps the bookkeeping around them. Decide
 * sorts a received host level into one outcome, and TryCapture checks the sender's raw level
 * against the same 0..1000 finite range. HostAvatarLevelAuthority keeps a per-key entity token so
 * that a dead client avatar is halved at most once per death: ShouldHalve only asks, CommitHalved
 * records the halving, and NoteAlive reopens the key for the next death. PlayerLevelCounters only
 * counts the outcomes that callers report, and RejectionTag supplies its bucket names.
 */
using System;

namespace LanriZo.Net;

/// <summary>等级条目的决策（<c>protocol_player_level_v1.md</c>）。纯逻辑，无 I/O。</summary>
public static class PlayerLevelPolicy
{
    /// <summary>主机侧服务化身死亡 → 等级 ×0.5、向下取整、下限 1（<c>protocol_player_level_v1.md</c>）。</summary>
    public static float HalveOnDeath(float level)
    {
        // NaN or infinity becomes level 1 rather than spreading into the result. For example, 7 →
        // 3.5 → floor 3, while 1.5 → 0.75 → floor 0, which is then raised to the floor of 1.
        if (!IsFinite(level)) return 1f;
        return Math.Max((float)Math.Floor(level / 2f), 1f);   // 1.01→1.0；1.99→1.0
    }

    /// <summary>
    /// Rejects NaN and both infinities; the range checks below depend on this, because NaN fails
    /// every comparison.
    /// </summary>
    public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>合法取值：有限数且落在 [0, 1000]。</summary>
    public static bool IsValid(float level)
        => IsFinite(level) && level >= 0f && level <= 1000f;

    /// <summary>计数桶：非法值为什么非法（<c>protocol_player_level_v1.md</c> §4 policy.rejected_invalid）。</summary>
    public static string RejectionTag(float level)
    {
        // The non-finite check must come first: NaN fails both `< 0` and `> 1000`, so it would
        // otherwise fall through to the generic tag. A value that passes IsValid also gets
        // "invalid" here.
        if (!IsFinite(level)) return "nonfinite";
        if (level < 0f) return "negative";
        if (level > 1000f) return "over-max";
        return "invalid";
    }

    /// <summary>非病态条目按主机权威应用（不读 PlayerData）。</summary>
    public static PlayerLevelDecision Decide(float hostLevel, float localLevel, bool dead,
        uint revision, uint lastAppliedRevision, out string reason)
    {
        reason = null;
        // Revision 0 on either side turns the ordering check off, and an equal revision is not
        // stale. Because this check runs first, an old entry that also holds an invalid level is
        // counted as Stale, not Invalid.
        if (revision != 0 && lastAppliedRevision != 0 && revision < lastAppliedRevision)
        {
            reason = $"revision {revision} 比已应用的 {lastAppliedRevision} 旧";
            return PlayerLevelDecision.Stale;
        }
        if (!IsValid(hostLevel))
        {
            reason = $"等级 {hostLevel:0.####} 非法（合法 0..1000 的有限值）";
            return PlayerLevelDecision.Invalid;
        }
        // The dead check comes before the absent check, so a dead snapshot with level 0 is
        // deferred, not treated as missing.
        if (dead)
        {
            reason = "快照是死亡状态：等级按主机的引擎减半一次，等复活后的权威值";
            return PlayerLevelDecision.DeadDeferred;
        }
        // IsValid has already ruled out negatives, so only exactly 0 reaches this branch.
        if (hostLevel <= 0f)
        {
            reason = "对端没有携带等级（0 = 老版本主机）";
            return PlayerLevelDecision.Absent;
        }
        // A tolerance of 0.001 absorbs float noise. For example, host 5.0005 against local 5.0 is
        // Unchanged, while 5.01 against 5.0 is Apply.
        if (Math.Abs(hostLevel - localLevel) <= 0.001f)
            return PlayerLevelDecision.Unchanged;
        reason = $"本地 {localLevel:0.####} → 主机 {hostLevel:0.####}";
        return PlayerLevelDecision.Apply;
    }
}

/// <summary>发送侧从 PlayerData 取权威等级（<c>protocol_player_level_v1.md</c> §4）。纯函数。</summary>
public static class PlayerLevelCapture
{
    /// <summary>校验后取出 <c>PlayerData.Level</c>：非有限、越界、0 以下一律拒收。</summary>
    public static bool TryCapture(float rawLevel, out float level, out string reason)
    {
        // Every failure path returns with level 0 and a non-null reason.
        level = 0f;
        reason = null;
        if (!PlayerLevelPolicy.IsFinite(rawLevel))
        {
            reason = "PlayerData.Level 不是有限数（NaN / Inf）";
            return false;
        }
        // 0 itself is accepted; on the receiving side Decide reads 0 as "no level carried".
        if (rawLevel < 0f || rawLevel > 1000f)
        {
            reason = $"PlayerData.Level = {rawLevel:0.####} 越界（合法 0..1000）";
            return false;
        }
        level = rawLevel;
        return true;
    }
}

/// <summary>主机侧服务化身的等级唯一权威（<c>protocol_player_level_v1.md</c> §6.3）。
/// 记死亡判决；不碰 World / GameManager，只看实体名额 token。</summary>
public sealed class HostAvatarLevelAuthority
{
    /// <summary>玩家键 → 当前 death episode 里减半时登记的实体名额 token。
    /// token 不变 → 不再减半，主机记录里的等级始终是唯一权威源。</summary>
    private readonly System.Collections.Generic.Dictionary<LanriZo.Players.PlayerKey, int> m_halvedTokens
        = new System.Collections.Generic.Dictionary<LanriZo.Players.PlayerKey, int>();
    /// <summary>
    /// Total number of CommitHalved calls. The Reset method below does not clear it.
    /// </summary>
    private long m_halvedEpisodes;

    /// <summary>减半已发生过的 episode 累计。</summary>
    public long HalvedEpisodes => m_halvedEpisodes;

    /// <summary>当前登记着的减半 episode 条数。</summary>
    public int ActiveDeaths => m_halvedTokens.Count;

    /// <summary>合法 + 死亡 + 同 episode 没减过 → 返回真，并把减半后的等级写进 <paramref name="halvedLevel"/>
    /// （= 向下取整到 ≥1，<see cref="PlayerLevelPolicy.HalveOnDeath"/>）。</summary>
    public bool ShouldHalve(LanriZo.Players.PlayerKey key, int entityToken, bool dead,
        float currentLevel, out float halvedLevel, out string reason)
    {
        halvedLevel = currentLevel;
        reason = null;
        // Keys with ClientId ≤ 0 are never halved here, whatever their state.
        if (!key.IsValid || key.ClientId <= 0) return false;    // 只对客户端化身生效
        if (!dead) return false;
        // Only a positive finite level is halved, so this path never turns 0 or NaN into level 1
        // through HalveOnDeath's floor.
        if (!PlayerLevelPolicy.IsFinite(currentLevel) || currentLevel <= 0f)
        {
            reason = $"玩家键 {key} 的等级是 {(PlayerLevelPolicy.IsFinite(currentLevel) ? "0（未携带）" : "非有限值（NaN / Inf）")} → 不减半（绝不凭空造出 1 级）";
            return false;
        }
        int existing;
        // The same token as the one recorded means this death was already halved. A different
        // token, meaning a new entity under the same key, halves again even if NoteAlive was never
        // called.
        if (m_halvedTokens.TryGetValue(key, out existing) && existing == entityToken) return false;
        // Nothing is recorded here; the caller must call CommitHalved after applying the value, or
        // the next call will offer to halve again. For example, level 9 with no entry →
        // halvedLevel 4, true.
        halvedLevel = PlayerLevelPolicy.HalveOnDeath(currentLevel);
        reason = $"主机侧客户端化身 {key} 死亡：等级 {currentLevel:0.####} → {halvedLevel:0.####}（本次死亡只减一次；主机记录里的等级是唯一权威源）";
        return true;
    }

    /// <summary>减半施加成功确认后调用：登记 key → token，本次死亡不再重复减半。</summary>
    public void CommitHalved(LanriZo.Players.PlayerKey key, int entityToken)
    {
        // Overwrites any earlier token for the key, and increments the episode total on every
        // call, including repeated calls.
        m_halvedTokens[key] = entityToken;
        m_halvedEpisodes++;
    }

    /// <summary>本 key 现在活着 → 关掉它的减半 episode，下一次死亡才能再减一次。</summary>
    public void NoteAlive(LanriZo.Players.PlayerKey key)
    {
        // An invalid key is ignored; a key with no entry is a no-op.
        if (key.IsValid) m_halvedTokens.Remove(key);
    }

    /// <summary>
    /// Clears only the per-key tokens, so every key can be halved again and HalvedEpisodes keeps
    /// its total.
    /// </summary>
    public void Reset() => m_halvedTokens.Clear();
}

/// <summary><c>net.player_level</c> 的纯计数状态机（<c>protocol_player_level_v1.md</c> §4）。
/// 只记事件结果，不复述分支条件；语义结果由 <see cref="PlayerLevelPolicy"/> 决定，本类绝不重新判断。</summary>
public sealed class PlayerLevelCounters
{
    public long Applied { get; private set; }
    public long Unchanged { get; private set; }
    public long Invalid { get; private set; }
    public long DeadDeferred { get; private set; }
    public long Stale { get; private set; }
    public long Absent { get; private set; }
    public long RespawnOverrides { get; private set; }
    public long CaptureFailures { get; private set; }
    public long WriteFailures { get; private set; }
    public long HostHalved { get; private set; }

    /// <summary>
    /// Counts per rejection tag on the receive side, separate from the send-side capture failures
    /// below. Ordinal keys keep the buckets case-sensitive.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, long> m_rejectedBy
        = new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);
    private readonly System.Collections.Generic.Dictionary<string, long> m_captureFailuresBy
        = new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);

    public string RejectedByText => Format(m_rejectedBy);
    public string CaptureFailuresByText => Format(m_captureFailuresBy);

    /// <summary>
    /// A respawn override counts only in RespawnOverrides, never also in Applied, so the two are
    /// disjoint.
    /// </summary>
    public void NoteApplied(bool respawnOverride) { if (respawnOverride) RespawnOverrides++; else Applied++; }
    public void NoteUnchanged() => Unchanged++;
    public void NoteDeadDeferred() => DeadDeferred++;
    public void NoteStale() => Stale++;
    public void NoteAbsent() => Absent++;
    public void NoteHostHalved() => HostHalved++;
    public void NoteWriteFailure() => WriteFailures++;

    /// <summary>非法等级被拒收时调用；<paramref name="tag"/> = <see cref="PlayerLevelPolicy.RejectionTag"/>。</summary>
    public void NoteInvalid(string tag)
    {
        Invalid++;
        // A null or empty tag is counted under "invalid", the same name as RejectionTag's
        // fallback.
        Increment(m_rejectedBy, string.IsNullOrEmpty(tag) ? "invalid" : tag);
    }

    /// <summary>发送侧 <see cref="PlayerLevelCapture.TryCapture"/> 拒收；<paramref name="tag"/> 同一套桶。</summary>
    public void NoteCaptureFailure(string tag)
    {
        CaptureFailures++;
        Increment(m_captureFailuresBy, string.IsNullOrEmpty(tag) ? "unknown" : tag);
    }

    /// <summary>一次读取当前所有本模块计数（§4）。</summary>
    public string Describe()
    {
        // A single line of key=value pairs; the two bucket fields use Format's brace syntax.
        return $"levelApplied={Applied} levelUnchanged={Unchanged} levelRejected={Invalid} levelRejectedBy={RejectedByText} levelDeadDeferred={DeadDeferred} levelStale={Stale} levelAbsent={Absent} levelRespawnOverrides={RespawnOverrides} levelCaptureFailures={CaptureFailures} levelCaptureFailuresBy={CaptureFailuresByText} levelWriteFailures={WriteFailures} levelHostHalved={HostHalved}";
    }

    public void Reset()
    {
        // Zeroes all ten counters and both bucket maps, so Describe afterwards shows zeros and
        // "{}".
        Applied = Unchanged = Invalid = DeadDeferred = Stale = Absent = RespawnOverrides
            = CaptureFailures = WriteFailures = HostHalved = 0;
        m_rejectedBy.Clear();
        m_captureFailuresBy.Clear();
    }

    private static void Increment(System.Collections.Generic.Dictionary<string, long> values, string key)
    {
        long existing;
        // On a missing key, TryGetValue leaves existing at 0, so the first hit stores 1.
        values.TryGetValue(key, out existing);
        values[key] = existing + 1;
    }

    private static string Format(System.Collections.Generic.Dictionary<string, long> values)
    {
        // Keys are sorted ordinally so the text is stable between calls. For example, two
        // negatives and one NaN give {negative:2,nonfinite:1}.
        if (values == null || values.Count == 0) return "{}";
        var keys = new System.Collections.Generic.List<string>(values.Keys);
        keys.Sort(System.StringComparer.Ordinal);
        var builder = new System.Text.StringBuilder("{");
        for (int i = 0; i < keys.Count; i++)
        {
            if (i > 0) builder.Append(',');
            builder.Append(keys[i]).Append(':').Append(values[keys[i]]);
        }
        builder.Append('}');
        return builder.ToString();
    }
}
