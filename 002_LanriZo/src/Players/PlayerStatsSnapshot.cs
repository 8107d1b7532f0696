/*
 * Captures the engine's player stats as name-to-text pairs plus death record strings, and moves
 * them to and from an XML element. Capture reads every field that the stats object lists, through
 * reflection, and formats each value with the invariant culture. ApplyTo parses the same text back
 * into the matching fields and appends the death records. ToXml and FromXml sit between the two,
 * so a save is Capture then ToXml, and a load is FromXml then ApplyTo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace LanriZo.Players;

/// <summary>
/// 引擎 PlayerStats 的持久化视图：[Stat] 字段名 → 不变文化的字符串值，外加死亡记录文本。
/// 写进 LanriZoPlayers.xml 的 &lt;Stats&gt; 元素；与线路上的 LanriZo.Protocol.PlayerStatsSnapshot 不是一回事。
/// </summary>
public sealed class PlayerStatsSnapshot
{
    private const string RootElementName = "Stats";
    private const string StatElementName = "Stat";
    private const string DeathElementName = "Death";

    /// <summary>
    /// Keys are ordinal, so field names that differ only by case are separate entries.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

    public List<string> DeathRecords { get; } = new List<string>();

    public bool IsEmpty => Values.Count == 0 && DeathRecords.Count == 0;

    public XElement ToXml()
    {
        var root = new XElement(RootElementName);
        foreach (KeyValuePair<string, string> kv in Values)
        {
            root.Add(new XElement(StatElementName,
                new XAttribute("Name", kv.Key),
                new XAttribute("Value", kv.Value ?? string.Empty)));
        }
        foreach (string death in DeathRecords)
        {
            // Stat elements are written before Death elements. FromXml reads the two kinds
            // independently, so their order inside the root does not matter to it.
            root.Add(new XElement(DeathElementName, new XAttribute("Value", death ?? string.Empty)));
        }
        return root;
    }

    /// <summary>没有 &lt;Stats&gt; 元素（空统计不写）时给空视图；没有 Name 的条目跳过。</summary>
    public static PlayerStatsSnapshot FromXml(XElement element)
    {
        var snapshot = new PlayerStatsSnapshot();
        if (element == null) return snapshot;
        foreach (XElement stat in element.Elements(StatElementName))
        {
            string name = (string)stat.Attribute("Name");
            if (string.IsNullOrEmpty(name)) continue;
            // A repeated Name keeps the last value, and a missing Value attribute becomes empty
            // text.
            snapshot.Values[name] = (string)stat.Attribute("Value") ?? string.Empty;
        }
        foreach (XElement death in element.Elements(DeathElementName))
        {
            string text = (string)death.Attribute("Value");
            // Empty death texts are dropped here, while ToXml writes a null record as an empty
            // value, so such a record does not survive a round trip.
            if (!string.IsNullOrEmpty(text)) snapshot.DeathRecords.Add(text);
        }
        return snapshot;
    }

    /// <summary>读出全部 [Stat] 字段与死亡记录。</summary>
    public static PlayerStatsSnapshot Capture(Game.PlayerStats stats)
    {
        if (stats == null) throw new ArgumentNullException(nameof(stats));
        var snapshot = new PlayerStatsSnapshot();
        foreach (FieldInfo field in stats.Stats)
        {
            // Invariant formatting keeps the text culture-neutral: a float 1.5 saves as "1.5" even
            // where the local decimal separator is a comma.
            snapshot.Values[field.Name] = Convert.ToString(field.GetValue(stats), CultureInfo.InvariantCulture) ?? string.Empty;
        }
        foreach (Game.PlayerStats.DeathRecord death in stats.DeathRecords)
        {
            snapshot.DeathRecords.Add(death.Save());
        }
        return snapshot;
    }

    /// <summary>
    /// 把已知字段的值写回（不认识的名字忽略，值解析不了时抛异常），再追加死亡记录；
    /// 不清空引擎里已有的死亡记录。
    /// </summary>
    public void ApplyTo(Game.PlayerStats stats)
    {
        if (stats == null) throw new ArgumentNullException(nameof(stats));
        foreach (FieldInfo field in stats.Stats)
        {
            if (!Values.TryGetValue(field.Name, out string text)) continue;
            // Parses with the same invariant culture that Capture used, so "1.5" turns back into
            // 1.5 for a float field.
            field.SetValue(stats, Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture));
        }
        // Records are appended to whatever the engine already holds, so applying the same snapshot
        // twice adds its death records twice.
        foreach (string death in DeathRecords)
        {
            var record = new Game.PlayerStats.DeathRecord();
            record.Load(death);
            stats.AddDeathRecord(record);
        }
    }
}
