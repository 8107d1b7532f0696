/*
 * Holds a fixed catalog of achievement definitions, each tying an id to a stat name and a numeric
 * threshold, and indexes them by id with ordinal comparison. The lookup helpers go through that
 * index; unknown ids are not rejected but shown as given or tagged. Evaluate walks the definitions
 * in declaration order, skips ids the ledger already holds, parses each stat's raw text through
 * TryReadNumber, and appends every id whose value reaches its threshold to the caller's list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanriZo.Players;

/// <summary>
/// Одна запись каталога достижений: идентификатор для протокола и хранилища, подпись, описание,
/// имя статы и порог.
/// </summary>
public sealed class AchievementDefinition
{
    public AchievementDefinition(string id, string displayName, string description, string statName, double threshold)
    {
        Id = id ?? string.Empty;
        // Falls back to Id, which has already been turned into an empty string if null.
        DisplayName = displayName ?? Id;
        Description = description ?? string.Empty;
        StatName = statName ?? string.Empty;
        Threshold = threshold;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public string StatName { get; }
    public double Threshold { get; }
}

/// <summary>
/// Каталог достижений сервера. Предикат — числовое значение статы не меньше порога.
/// Идентификаторы начинаются с префикса «zalnerex.».
/// </summary>
public static class AchievementCatalog
{
    public const string IdPrefix = "zalnerex.";

    private static readonly AchievementDefinition[] Definitions =
    {
        new AchievementDefinition("zalnerex.walk.100", "First Steps", "Walk 100 m (DistanceWalked)", "DistanceWalked", 100),
        new AchievementDefinition("zalnerex.travel.1000", "Wanderer", "Travel 1000 m in total (DistanceTravelled)", "DistanceTravelled", 1000),
        new AchievementDefinition("zalnerex.dig.100", "Digger", "Dig 100 blocks (BlocksDug)", "BlocksDug", 100),
        new AchievementDefinition("zalnerex.place.100", "Builder", "Place 100 blocks (BlocksPlaced)", "BlocksPlaced", 100),
        new AchievementDefinition("zalnerex.craft.50", "Craftsman", "Craft 50 items (ItemsCrafted)", "ItemsCrafted", 50),
        new AchievementDefinition("zalnerex.kills.10", "Hunter", "Kill 10 land creatures (LandCreatureKills)", "LandCreatureKills", 10),
        new AchievementDefinition("zalnerex.level.5", "Seasoned", "Reach level 5 (HighestLevel)", "HighestLevel", 5),
        new AchievementDefinition("zalnerex.dive.20", "Deep Diver", "Dive 20 m deep (DeepestDive)", "DeepestDive", 20),
        new AchievementDefinition("zalnerex.altitude.150", "Mountaineer", "Reach altitude 150 (HighestAltitude)", "HighestAltitude", 150),
        new AchievementDefinition("zalnerex.sleep.10", "Well Rested", "Sleep 10 times (TimesWentToSleep)", "TimesWentToSleep", 10),
        new AchievementDefinition("zalnerex.eat.50", "Well Fed", "Eat 50 food items (FoodItemsEaten)", "FoodItemsEaten", 50),
    };

    /// <summary>
    /// Static initializers run in textual order, so Definitions must stay declared above this
    /// field; BuildIndex reads it.
    /// </summary>
    private static readonly Dictionary<string, AchievementDefinition> ById = BuildIndex();

    public static IReadOnlyList<AchievementDefinition> All => Definitions;

    public static bool IsKnown(string id)
    {
        return id != null && ById.ContainsKey(id);
    }

    public static bool TryGet(string id, out AchievementDefinition definition)
    {
        definition = null;
        // On any miss, including a null id, definition stays null.
        return id != null && ById.TryGetValue(id, out definition);
    }

    /// <summary>Подпись достижения; неизвестный идентификатор отображается как есть (forward-compat).</summary>
    public static string DisplayName(string id)
    {
        AchievementDefinition def;
        return TryGet(id, out def) ? def.DisplayName : id;
    }

    /// <summary>Подпись с описанием для диагностики; неизвестный идентификатор помечен — не теряется.</summary>
    public static string Describe(string id)
    {
        AchievementDefinition def;
        // For example, "zalnerex.dig.100" gives "Digger — Dig 100 blocks (BlocksDug)", while an
        // unlisted id is returned with the unknown marker appended.
        return TryGet(id, out def) ? def.DisplayName + " — " + def.Description : id + " (unknown achievement id; kept for forward compatibility)";
    }

    /// <summary>Индекс по идентификатору.</summary>
    private static Dictionary<string, AchievementDefinition> BuildIndex()
    {
        var index = new Dictionary<string, AchievementDefinition>(Definitions.Length, StringComparer.Ordinal);
        foreach (AchievementDefinition def in Definitions)
        {
            // Indexer assignment means a repeated id would keep the later definition instead of
            // throwing.
            index[def.Id] = def;
        }
        return index;
    }

    /// <summary>
    /// Вычисление новых достижений на сервере: каждый предикат каталога проверяется против
    /// PlayerStatSet, ещё не записанные в already добавляются в target. Нечисловая запись статы
    /// считается в unparsable, а не как выполненный предикат.
    /// </summary>
    public static int Evaluate(PlayerStatSet stats, AchievementLedger already, List<string> target, out int unparsable)
    {
        // target is checked before stats, so a null list throws even when there are no stats.
        if (target == null) throw new ArgumentNullException("target");
        unparsable = 0;
        int added = 0;
        // With no stats, nothing is added and unparsable stays 0.
        if (stats == null) return 0;
        foreach (AchievementDefinition def in Definitions)
        {
            // A null ledger treats every definition as not yet unlocked.
            if (already != null && already.Contains(def.Id)) continue;
            // A missing stat is simply skipped; it is not counted as unparsable.
            if (!stats.TryGet(def.StatName, out string raw)) continue;
            // The count is per definition, so one bad stat value referenced by two definitions
            // would count twice.
            if (!TryReadNumber(raw, out double value)) { unparsable++; continue; }
            // NaN parses successfully, and since NaN < threshold is false, without this check NaN
            // would pass the threshold test.
            if (double.IsNaN(value)) continue;
            // For example, DistanceWalked "99.5" is skipped for the 100 threshold, "100"
            // qualifies, and "Infinity" passes every threshold.
            if (value < def.Threshold) continue;
            target.Add(def.Id);
            added++;
        }
        return added;
    }

    /// <summary>
    /// Разбор числовой записи статы: InvariantCulture-число, а также «∞»/«Infinity» (со знаком) и «NaN».
    /// </summary>
    public static bool TryReadNumber(string text, out double value)
    {
        value = 0;
        if (string.IsNullOrEmpty(text)) return false;
        // The infinity and NaN spellings are matched exactly and ordinally, before the general
        // parse.
        if (string.Equals(text, "Infinity", StringComparison.Ordinal) || string.Equals(text, "∞", StringComparison.Ordinal) || string.Equals(text, "+Infinity", StringComparison.Ordinal))
        {
            value = double.PositiveInfinity;
            return true;
        }
        if (string.Equals(text, "-Infinity", StringComparison.Ordinal) || string.Equals(text, "-∞", StringComparison.Ordinal))
        {
            value = double.NegativeInfinity;
            return true;
        }
        if (string.Equals(text, "NaN", StringComparison.Ordinal))
        {
            value = double.NaN;
            return true;
        }
        // NumberStyles.Float allows surrounding whitespace, a sign, a decimal point and an
        // exponent, but no thousands separator: "1e3" reads as 1000, while "1,000" fails and
        // Evaluate counts it as unparsable.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
