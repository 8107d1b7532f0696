/*
 * Converts a world's random state between a seed plus a name-to-position map and the
 * WorldRandomState message, and formats a short log line from it. ToMessage and Describe both sort
 * names ordinally, so their output does not depend on dictionary enumeration order or culture.
 * FromMessage builds an ordinal-keyed dictionary. An entry with an empty name is written by
 * ToMessage but skipped by FromMessage, so such an entry does not survive a round trip.
 */
namespace LanriZo.Terrain;

using System;
using System.Collections.Generic;
using System.Text;
using LanriZo.Protocol.Transfer;

/// <summary>
/// 世界随机数状态（种子 + 各随机源名 → 位置）与 WorldBegin.random 之间的转换。
/// </summary>
public static class RandomStateCodec {

    /// <summary>条目按名字序数排序写出，同一份状态总是得到同样的字节。</summary>
    public static WorldRandomState ToMessage(int seed, IReadOnlyDictionary<string, long> states) {
        var message = new WorldRandomState { Seed = seed };
        // A null map still yields a message carrying the seed, with no entries.
        if (states == null)
            return message;
        var names = new List<string>(states.Keys);
        names.Sort(StringComparer.Ordinal);
        foreach (string name in names)
            message.States.Add(new WorldRandomStateEntry { Name = name ?? string.Empty, State = states[name] });
        return message;
    }

    /// <summary>没有 random 子消息时给种子 0 与空表；空名条目跳过，重名以后一条为准。</summary>
    public static Dictionary<string, long> FromMessage(WorldRandomState message, out int seed) {
        var states = new Dictionary<string, long>(StringComparer.Ordinal);
        // A missing message gives seed 0 and returns the empty map before the entry loop runs.
        seed = message?.Seed ?? 0;
        if (message == null)
            return states;
        foreach (WorldRandomStateEntry entry in message.States) {
            if (entry == null || string.IsNullOrEmpty(entry.Name))
                continue;
            states[entry.Name] = entry.State;
        }
        return states;
    }

    /// <summary>日志用：种子与条目数，外加按名字排序的前 8 条。</summary>
    public static string Describe(int seed, IReadOnlyDictionary<string, long> states) {
        // A null map counts as zero entries and returns right after the header, so Keys is never
        // read on null.
        int count = states?.Count ?? 0;
        var sb = new StringBuilder();
        sb.Append("seed=").Append(seed).Append(" · ").Append(count).Append(" 项");
        if (count == 0)
            return sb.ToString();
        var names = new List<string>(states.Keys);
        names.Sort(StringComparer.Ordinal);
        sb.Append(" [");
        // For example, with 10 entries the first 8 by ordinal name are printed, and the check
        // below appends ", …" for the other two.
        for (int i = 0; i < names.Count && i < 8; i++) {
            if (i > 0)
                sb.Append(", ");
            sb.Append(names[i]).Append('=').Append(states[names[i]]);
        }
        if (names.Count > 8)
            sb.Append(", …");
        sb.Append(']');
        return sb.ToString();
    }
}
