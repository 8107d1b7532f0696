using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace LanriZo.Players;

/// <summary>
/// Одно достижение в запасе: идентификатор и время первой разблокировки в секундах UTC.
/// </summary>
public readonly struct AchievementUnlock
{
    public AchievementUnlock(string id, long unlockedUtcSeconds)
    {
        Id = id ?? string.Empty;
        UnlockedUtcSeconds = unlockedUtcSeconds;
    }

    public string Id { get; }
    public long UnlockedUtcSeconds { get; }

    public string Describe() => Id + "@" + UnlockedUtcSeconds;
}

/// <summary>
/// Серверный запас выданных достижений одного игрока.
/// Инварианты: идентификатор — строка «[a-zA-Z0-9_.-]{1,80}»; время — секунды UTC (Long);
/// запись не перезаписывает более раннее время первой разблокировки. Тип не потокобезопасен.
/// </summary>
public sealed class AchievementLedger
{
    /// <summary>Лимит числа записей.</summary>
    public const int MaxAchievements = 200;

    /// <summary>Лимит длины идентификатора.</summary>
    public const int MaxIdLength = 80;

    private const string RootElementName = "Achievements";
    private const string EntryElementName = "Achievement";

    private readonly Dictionary<string, long> m_unlocks = new Dictionary<string, long>(StringComparer.Ordinal);

    /// <summary>Число записей в запасе.</summary>
    public int Count => m_unlocks.Count;

    public bool IsEmpty => m_unlocks.Count == 0;

    /// <summary>Записи в лексикографическом порядке идентификаторов для стабильной сериализации в XML.</summary>
    public IEnumerable<AchievementUnlock> Entries
    {
        get
        {
            // Ordinal sort, so "Z" comes before "a"; the list is a fresh copy and callers may
            // change the ledger while iterating it.
            var keys = new List<string>(m_unlocks.Keys);
            keys.Sort(string.CompareOrdinal);
            var list = new List<AchievementUnlock>(keys.Count);
            foreach (string key in keys)
            {
                list.Add(new AchievementUnlock(key, m_unlocks[key]));
            }
            return list;
        }
    }

    /// <summary>
    /// Null is mapped to empty, which IsValidId never admits, so Contains(null) is always false.
    /// </summary>
    public bool Contains(string id) => m_unlocks.ContainsKey(id ?? string.Empty);

    public bool TryGet(string id, out long unlockedUtcSeconds) => m_unlocks.TryGetValue(id ?? string.Empty, out unlockedUtcSeconds);

    /// <summary>
    /// Записать одну разблокировку: идентификатор, время в секундах UTC. added становится true, если
    /// строка попала в словарь впервые; существующий идентификатор не затирается более поздним
    /// временем. Возвращает false и задаёт reason при невалидном идентификаторе, отрицательном времени
    /// или переполнении.
    /// </summary>
    public bool TryUnlock(string id, long unlockedUtcSeconds, out bool added, out string reason)
    {
        added = false;
        reason = null;
        if (!IsValidId(id, out reason)) return false;
        if (unlockedUtcSeconds < 0)
        {
            reason = "成就解锁时间戳为负（" + unlockedUtcSeconds + "）";
            return false;
        }
        // An existing id returns true even when the ledger is full; only new ids are subject to
        // the limit.
        if (m_unlocks.TryGetValue(id, out long existing))
        {
            // Only an earlier time replaces the stored one, so merging the same data twice is
            // idempotent. Example: stored 500, merge 300 gives 300; merge 800 keeps 300. added
            // stays false.
            if (unlockedUtcSeconds < existing)
            {
                // Дубликат — не добавляем, берём более раннюю дату первой разблокировки.
                m_unlocks[id] = unlockedUtcSeconds;
            }
            return true;
        }
        // The limit is checked after the duplicate path, so the 201st distinct id is refused while
        // updates to existing ones still succeed.
        if (m_unlocks.Count >= MaxAchievements)
        {
            reason = "成就条目超过上限 " + MaxAchievements;
            return false;
        }
        m_unlocks[id] = unlockedUtcSeconds;
        added = true;
        return true;
    }

    /// <summary>
    /// Внести готовую запись, см. TryUnlock.
    /// </summary>
    public bool TryMerge(AchievementUnlock unlock, out bool added, out string reason) =>
        TryUnlock(unlock.Id, unlock.UnlockedUtcSeconds, out added, out reason);

    /// <summary>
    /// Влить другой запас; возвращает число отклонённых записей.
    /// </summary>
    public int TryMergeAll(AchievementLedger other)
    {
        if (other == null) return 0;
        return TryMergeAll(other.Entries);
    }

    /// <summary>
    /// Внести набор записей; возвращает число отклонённых записей. Повторное внесение идемпотентно.
    /// </summary>
    public int TryMergeAll(IEnumerable<AchievementUnlock> unlocks)
    {
        if (unlocks == null) return 0;
        int rejected = 0;
        foreach (AchievementUnlock u in unlocks)
        {
            if (!TryMerge(u, out _, out _)) rejected++;
        }
        return rejected;
    }

    public AchievementLedger Clone()
    {
        var clone = new AchievementLedger();
        foreach (KeyValuePair<string, long> pair in m_unlocks)
        {
            // Writes directly into the dictionary, skipping validation, since entries were already
            // validated on entry.
            clone.m_unlocks[pair.Key] = pair.Value;
        }
        return clone;
    }

    /// <summary>
    /// Проверка идентификатора достижения: непустое «[a-zA-Z0-9_.-]{1,80}».
    /// </summary>
    public static bool IsValidId(string id, out string reason)
    {
        reason = null;
        if (string.IsNullOrEmpty(id))
        {
            reason = "成就 id 为空";
            return false;
        }
        if (id.Length > MaxIdLength)
        {
            reason = "成就 id 过长（" + id.Length + " > " + MaxIdLength + "）";
            return false;
        }
        for (int i = 0; i < id.Length; i++)
        {
            char c = id[i];
            // Only ASCII letters and digits pass; char.IsLetterOrDigit would admit non-ASCII
            // characters.
            bool letter = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
            bool digit = c >= '0' && c <= '9';
            bool allowed = letter || digit || c == '_' || c == '.' || c == '-';
            if (!allowed)
            {
                reason = "成就 id 含非法字符";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Serialize to XML: root Achievements with child entries Achievement Id/UnlockedUtc.
    /// </summary>
    public XElement ToXml()
    {
        var root = new XElement(RootElementName);
        foreach (AchievementUnlock u in Entries)
        {
            root.Add(new XElement(EntryElementName,
                new XAttribute("Id", u.Id),
                new XAttribute("UnlockedUtc", u.UnlockedUtcSeconds)));
        }
        return root;
    }

    /// <summary>
    /// Read from XML: root Achievements with child entries Achievement Id/UnlockedUtc; invalid entries
    /// are skipped, the reject count is reported.
    /// </summary>
    public static AchievementLedger FromXml(XElement element, out int rejected)
    {
        rejected = 0;
        var ledger = new AchievementLedger();
        if (element == null) return ledger;
        foreach (XElement entry in element.Elements(EntryElementName))
        {
            string id = (string)entry.Attribute("Id");
            // A missing or non-integer UnlockedUtc is rejected; a non-integer value throws
            // FormatException from the cast rather than being counted.
            long? t = (long?)entry.Attribute("UnlockedUtc");
            // Entries under other element names are ignored without counting; duplicates resolve
            // to the earliest time.
            if (!t.HasValue || !ledger.TryUnlock(id, t.Value, out _, out _))
            {
                rejected++;
            }
        }
        return ledger;
    }
}
