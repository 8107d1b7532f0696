using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Engine;

namespace LanriZo.Players;

/// <summary>
/// Result of one default-name roll.
/// </summary>
public sealed class CharacterNameRollResult
{
    /// <summary>The rolled character name. Never null/empty when the roll succeeded.</summary>
    public string Name = string.Empty;

    /// <summary>Which path produced the name — <c>identity-salt</c> or <c>engine</c>. Never empty.</summary>
    public string Source = CharacterNameRoller.SourceIdentitySalt;

    /// <summary>How many roll attempts hit an already taken name (0 = first try was free).</summary>
    public int Collisions;

    /// <summary>True when every retry hit a taken name and the roll stopped at the retry cap — a duplicate is accepted.</summary>
    public bool AcceptedDuplicate;

    /// <summary>Reason for the engine fallback; empty when the identity path rolled the name.</summary>
    public string Reason = string.Empty;
}

/// <summary>
/// Default character name of a player whose name is empty.
///
/// <para>
/// The roll is a pure function of two integers:
/// </para>
/// <para>
/// <c>key     = StableKey(UniqueId)                       // FNV-1a over the trimmed UTF-8 bytes</c><br/>
/// <c>seed(k) = ((int) key ^ sessionSalt) * 16777619 XOR k * unchecked((int) 0x9E3779B9)   // k = retry index</c><br/>
/// <c>roll(k) = new Engine.Random(seed(k)).Int(0, candidates.Count - 1)</c><br/>
/// <c>k = 0..8: if (takenLocally.Contains(roll(k)) &amp;&amp; k &lt; 8) continue; else break;</c>
/// </para>
/// <para>
/// Determinism: the same identity, the same session salt and the same set of taken names give the
/// same result. If the identity or the candidate list is empty, the engine default name is used instead;
/// an empty name is never accepted.
/// </para>
/// <para>
/// Log rate-limit: a repeat of the last logged key within <see cref="LogIntervalMs"/> is not written,
/// only counted in <see cref="SuppressedLogs"/>.
/// </para>
/// </summary>
public sealed class CharacterNameRoller
{
    /// <summary>nameRollSource for a name from identity-salt roll over the name list.</summary>
    public const string SourceIdentitySalt = "identity-salt";

    /// <summary>nameRollSource for the engine fallback roll.</summary>
    public const string SourceEngine = "engine";

    /// <summary>
    /// Retry cap on collision: up to nine candidates are taken in a row,
    /// then a duplicate is accepted.
    /// </summary>
    public const int MaxCollisionRetries = 8;

    /// <summary>
    /// Log period: a repeat of the last logged key within this interval is suppressed.
    /// </summary>
    public const long LogIntervalMs = 10000;

    // Golden-ratio constant: keeps two nearby retry indices from giving the same seed.
    private static readonly int RetryMix = unchecked((int)0x9E3779B9);

    private readonly Action<string> m_log;
    private readonly Action<string> m_logWarn;
    private readonly int m_sessionSalt;

    // Time of the last written line, its key and the running count of suppressed repetitions.
    private long m_lastLogTimestamp;
    private long m_suppressedLogs;
    private string m_lastLogKey = string.Empty;

    public CharacterNameRoller(Action<string> log, Action<string> logWarn, int sessionSalt)
    {
        m_log = log ?? throw new ArgumentNullException(nameof(log));
        m_logWarn = logWarn ?? throw new ArgumentNullException(nameof(logWarn));
        m_sessionSalt = sessionSalt;
    }

    /// <summary>New salt of one join session, taken from Engine.Random.</summary>
    public static int NewSessionSalt() => new global::Engine.Random().Int();

    /// <summary>Session salt of this join — status line.</summary>
    public int SessionSalt => m_sessionSalt;

    /// <summary>How many times the name was rolled over the identity-salt path in this process (status: nameRollIdentity).</summary>
    public long IdentityRolls { get; private set; }

    /// <summary>How many times the name was taken from the engine fallback in this process (status: nameRollEngine).</summary>
    public long EngineRolls { get; private set; }

    /// <summary>Total collisions over all rolls of this process (status: nameRollCollisions).</summary>
    public long Collisions { get; private set; }

    /// <summary>Name of the last roll ("" before the first one).</summary>
    public string LastName { get; private set; } = string.Empty;

    /// <summary>nameRollSource of the last roll ("" before the first one).</summary>
    public string LastSource { get; private set; } = string.Empty;

    /// <summary>How many log lines were suppressed by deduplication (status: nameRollLogSuppressed).</summary>
    public long SuppressedLogs => m_suppressedLogs;

    public static uint StableKey(string identity)
    {
        string text = (identity ?? string.Empty).Trim();
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // FNV-1a 32-bit offset basis and prime over UTF-8 bytes; uint arithmetic wraps, so the key
        // is the same on every platform and run.
        uint key = 2166136261u;
        for (int i = 0; i < bytes.Length; i++)
        {
            key ^= bytes[i];
            key *= 16777619u;
        }
        return key;
    }

    /// <summary>Engine.Random seed per (identity, sessionSalt, retryIndex).</summary>
    public static int SeedFor(uint identityKey, int sessionSalt, int attempt)
    {
        // Runs in the default unchecked context, so the multiplications wrap instead of throwing.
        // attempt 0 cancels the retry term, so the first seed depends only on key and salt.
        return ((int)identityKey ^ sessionSalt) * 16777619 ^ attempt * RetryMix;
    }

    /// <summary>
    /// Rolls the identity-salt name, stepping from <see cref="SeedFor"/> retry to retry while the candidate is among
    /// <paramref name="takenNames"/> and capping the retries at <see cref="MaxCollisionRetries"/>: on the ninth collision the
    /// duplicate is accepted. If <paramref name="identity"/> is empty or the candidate list is empty, the engine
    /// default name is used instead.
    /// </summary>
    public CharacterNameRollResult Roll(string identity, IReadOnlyList<string> candidates,
        IReadOnlyCollection<string> takenNames, string engineDefaultName, string engineFallbackReason, string subject)
    {
        if (string.IsNullOrWhiteSpace(identity))
        {
            return FallbackToEngine(engineDefaultName, engineFallbackReason,
                "身份不可用（UserManager.ActiveUser 为空或 UniqueId 为空）");
        }
        if (candidates == null || candidates.Count == 0)
        {
            return FallbackToEngine(engineDefaultName, engineFallbackReason, "内置名字表为空");
        }

        // Taken names match case-insensitively after trimming, so "Alex" collides with " alex ".
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (takenNames != null)
        {
            foreach (string takenName in takenNames)
            {
                if (!string.IsNullOrWhiteSpace(takenName)) taken.Add(takenName.Trim());
            }
        }

        uint key = StableKey(identity);
        string name;
        int collided = 0;
        bool accepted = false;
        int attempt = 0;
        while (true)
        {
            var random = new global::Engine.Random(SeedFor(key, m_sessionSalt, attempt));
            // Int(0, Count - 1) is assumed inclusive of both ends; a fresh Random per attempt
            // makes each pick depend only on the seed.
            name = (candidates[random.Int(0, candidates.Count - 1)] ?? string.Empty).Trim();
            // An empty or blank list item throws instead of yielding an empty name.
            if (name.Length == 0)
            {
                throw new InvalidOperationException(
                    "默认名字摇号失败：名字表摇到了空项（身份=" + (subject ?? "(unknown)") + "）→ 不拿空名字兜底");
            }
            if (!taken.Contains(name)) break;

            collided++;
            // With MaxCollisionRetries 8, attempts 0 to 8 are tried; nine collisions mean the
            // ninth pick is kept as a duplicate.
            if (attempt >= MaxCollisionRetries)
            {
                accepted = true;
                break;
            }
            attempt++;
        }

        IdentityRolls++;
        Collisions += collided;
        LastSource = SourceIdentitySalt;
        LastName = name;
        string line = "默认名字：nameRollSource=identity-salt"
            + " · name=" + name
            + " · nameRollCollisions=" + collided
            + " · 身份=" + NonEmpty(subject, "(unknown)")
            + (accepted
                ? " · 重试达到上限 " + MaxCollisionRetries + " 次仍重名 → 接受重名（需求允许偶发重名）"
                : string.Empty);
        // The key holds name, collision count and subject, so the same result for the same subject
        // within the period is logged once. Collision cases log as a warning.
        LogRateLimited("identity:" + name + ":" + collided + ":" + subject, line, accepted);

        return new CharacterNameRollResult
        {
            Name = name,
            Source = SourceIdentitySalt,
            Collisions = collided,
            AcceptedDuplicate = accepted,
        };
    }

    /// <summary>Per-roll counters and suppressed lines — status.</summary>
    public string StatusLine()
    {
        return "nameRollSource=" + (string.IsNullOrEmpty(LastSource) ? "none" : LastSource)
            + " nameRollCollisions=" + Collisions
            + " nameRolls=" + (IdentityRolls + EngineRolls)
            + " nameRollIdentity=" + IdentityRolls
            + " nameRollEngine=" + EngineRolls
            + " nameRollLastName=" + (string.IsNullOrEmpty(LastName) ? "(none)" : LastName)
            + " nameRollLogSuppressed=" + m_suppressedLogs
            + " nameRollSessionSalt=" + m_sessionSalt;
    }

    private CharacterNameRollResult FallbackToEngine(string engineDefaultName, string reason, string detail)
    {
        string name = (engineDefaultName ?? string.Empty).Trim();
        // Both the caller's reason and the local detail are kept, joined, so neither is lost.
        string why = string.IsNullOrWhiteSpace(reason) ? detail : reason + "；" + detail;
        if (name.Length == 0)
        {
            throw new InvalidOperationException(
                "默认名字回退失败：引擎默认名字为空（原因：" + why + "）→ 不拿空名字/占位名兜底");
        }
        EngineRolls++;
        LastSource = SourceEngine;
        LastName = name;
        string line = "默认名字回退到引擎生成：nameRollSource=engine"
            + " · name=" + name
            + " · nameRollCollisions=0"
            + " · 原因=" + why;
        // Engine fallbacks are always logged as warnings.
        LogRateLimited("engine:" + name + ":" + why, line, true);
        return new CharacterNameRollResult
        {
            Name = name,
            Source = SourceEngine,
            Collisions = 0,
            AcceptedDuplicate = false,
            Reason = why,
        };
    }

    private static string NonEmpty(string value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;

    /// <summary>
    /// Writes the line unless it repeats the last logged key within the period; suppressed repetitions
    /// are counted in m_suppressedLogs.
    /// </summary>
    private void LogRateLimited(string key, string message, bool warn)
    {
        // Converts the tick count to milliseconds; multiplying first keeps precision, and the tick
        // count stays far from long overflow in practice.
        long now = Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        // Only the last key is remembered, so alternating keys A, B, A are all written.
        if (string.Equals(key, m_lastLogKey, StringComparison.Ordinal) && now - m_lastLogTimestamp < LogIntervalMs)
        {
            m_suppressedLogs++;
            return;
        }
        m_lastLogKey = key;
        m_lastLogTimestamp = now;
        if (warn)
        {
            m_logWarn(message);
            return;
        }
        m_log(message);
    }
}
