/*
 * Converts three kinds of player-vitals messages between domain snapshots and protobuf bytes:
 * state reports, vital events and effect events. Encoding requires a non-zero sequence and cuts
 * the list to a per-kind entry limit, reporting how many entries were dropped. It then validates
 * each snapshot, builds the wire entries, serializes them, and refuses output above the payload
 * byte limit. Decoding goes from TryParse (empty or oversized payloads, parse exceptions) to a
 * TryConvert method, which rejects rather than truncates an oversized list. Each entry is then
 * rebuilt by a TryRead helper and checked again by the snapshot's own TryValidate. A single bad
 * entry fails the whole call, and the error gives its 1-based position.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Players;
using LanriZo.Protocol.Vitals;

namespace LanriZo.Net;

/// <summary>
/// 生存体征 v1 的 protobuf 编解码 + 边界校验（见 <c>Protocols/protocol_player_vitals_v1.md</c>）。
/// 纯数据：只与 <see cref="PlayerVitalsSnapshot"/> / <see cref="PlayerVitalEventSnapshot"/> / <see cref="PlayerEffectEventSnapshot"/> 打交道。
/// </summary>
public static class PlayerVitalsCodec
{
    /// <summary>编码状态上报；按上限裁掉多余条目（<paramref name="dropped"/> = 被裁掉的条数）。
    /// 任一条校验失败 → 返回 null 并给出原因。</summary>
    public static byte[] EncodeReport(uint sequence, IReadOnlyList<PlayerVitalsSnapshot> entries,
        out int dropped, out string error)
    {
        dropped = 0;
        error = null;
        if (sequence == 0)
        {
            error = "上报 sequence = 0（必须 > 0）";
            return null;
        }
        // A null list is treated as empty, so the result is a valid message holding only the
        // sequence.
        int count = entries != null ? entries.Count : 0;
        if (count > PlayerVitalsLimits.MaxReportEntries)
        {
            // Entries past the limit are dropped from the end. For example, 30 entries against a
            // limit of 24 send the first 24 and report 6 dropped. Decoding rejects such a list
            // instead.
            dropped = count - PlayerVitalsLimits.MaxReportEntries;
            count = PlayerVitalsLimits.MaxReportEntries;
        }
        var message = new PlayerVitalsReport { Sequence = sequence };
        for (int i = 0; i < count; i++)
        {
            PlayerVitalsSnapshot snap = entries[i];
            // Each snapshot is validated before conversion; the first failure aborts the whole
            // encode. dropped keeps its value even then.
            if (!snap.TryValidate(out string reason))
            {
                error = $"第 {i + 1} 条：{reason}";
                return null;
            }
            message.Entries.Add(ToMessage(in snap));
        }
        byte[] bytes = message.ToByteArray();
        // The size is checked only after serialization, because capping the entry count does not
        // bound the number of bytes.
        if (bytes.Length > PlayerVitalsLimits.MaxPayloadBytes)
        {
            error = $"上报编码后 {bytes.Length} 字节超过上限 8192";
            return null;
        }
        return bytes;
    }

    /// <summary>解码并校验状态上报。已编码进载荷的条目：<c>values</c> 必须在场。</summary>
    public static bool TryDecodeReport(byte[] payload, out uint sequence,
        out List<PlayerVitalsSnapshot> entries, out string error)
    {
        sequence = 0;
        entries = null;
        error = null;
        // TryParse checks emptiness, size and parse errors before any field is read; the
        // conversion step is shared with callers that already hold a parsed message.
        if (!TryParse(payload, PlayerVitalsReport.Parser, out PlayerVitalsReport message, out error))
            return false;
        return TryConvertReport(message, out sequence, out entries, out error);
    }

    /// <summary>把已解码的状态上报消息校验并转成快照列表。</summary>
    public static bool TryConvertReport(PlayerVitalsReport message, out uint sequence,
        out List<PlayerVitalsSnapshot> entries, out string error)
    {
        sequence = 0;
        entries = null;
        error = null;
        if (message == null)
        {
            error = "消息为空";
            return false;
        }
        if (message.Sequence == 0)
        {
            error = "上报 sequence = 0（必须 > 0）";
            return false;
        }
        // Unlike EncodeReport, an oversized list is refused outright here and never truncated.
        if (message.Entries.Count > PlayerVitalsLimits.MaxReportEntries)
        {
            error = $"上报条数 {message.Entries.Count} 超过上限 24";
            return false;
        }
        var list = new List<PlayerVitalsSnapshot>(message.Entries.Count);
        for (int i = 0; i < message.Entries.Count; i++)
        {
            // The first bad entry rejects the message; entries that were already read are thrown
            // away, and sequence stays 0.
            if (!TryReadEntry(message.Entries[i], out PlayerVitalsSnapshot snap, out string reason))
            {
                error = $"第 {i + 1} 条：{reason}";
                return false;
            }
            list.Add(snap);
        }
        // The sequence and list are published only after every entry passes, so on failure the
        // callers see null and 0.
        sequence = message.Sequence;
        entries = list;
        return true;
    }

    /// <summary>编码事件上报；按上限裁掉多余条目（<paramref name="dropped"/> = 被裁掉的条数）。
    /// 任一条校验失败 → 返回 null 并给出原因。</summary>
    public static byte[] EncodeEvents(uint sequence, IReadOnlyList<PlayerVitalEventSnapshot> entries,
        out int dropped, out string error)
    {
        dropped = 0;
        error = null;
        if (sequence == 0)
        {
            error = "事件 sequence = 0（必须 > 0）";
            return null;
        }
        int count = entries != null ? entries.Count : 0;
        // The vital-event path applies its cap the same way as the report path: 30 entries keep
        // the first 24 and report 6 dropped.
        if (count > 24)
        {
            dropped = count - 24;
            count = 24;
        }
        var message = new PlayerVitalsEvents { Sequence = sequence };
        for (int i = 0; i < count; i++)
        {
            PlayerVitalEventSnapshot evt = entries[i];
            if (!evt.TryValidate(out string reason))
            {
                error = $"第 {i + 1} 条：{reason}";
                return null;
            }
            message.Entries.Add(ToMessage(in evt));
        }
        byte[] bytes = message.ToByteArray();
        if (bytes.Length > PlayerVitalsLimits.MaxPayloadBytes)
        {
            error = $"事件编码后 {bytes.Length} 字节超过上限 8192";
            return null;
        }
        return bytes;
    }

    /// <summary>编码客户端→主机的<b>表现旁路事件</b>（<seealso cref="PlayerEffectEventSnapshot"/>）；
    /// 按上限裁掉多余条目（<paramref name="dropped"/> = 被裁掉的条数）。任一条校验失败 → 返回 null 并给出原因。</summary>
    public static byte[] EncodeEffects(uint sequence, IReadOnlyList<PlayerEffectEventSnapshot> entries,
        out int dropped, out string error)
    {
        dropped = 0;
        error = null;
        if (sequence == 0)
        {
            error = "表现事件 sequence = 0（必须 > 0）";
            return null;
        }
        int count = entries != null ? entries.Count : 0;
        if (count > PlayerVitalsLimits.MaxEffectEntries)
        {
            dropped = count - PlayerVitalsLimits.MaxEffectEntries;
            count = PlayerVitalsLimits.MaxEffectEntries;
        }
        var message = new PlayerEffectEvents { Sequence = sequence };
        for (int i = 0; i < count; i++)
        {
            PlayerEffectEventSnapshot evt = entries[i];
            if (!evt.TryValidate(out string reason))
            {
                error = $"第 {i + 1} 条：{reason}";
                return null;
            }
            // Validation passes first, then the domain kind must map to a wire kind. A kind that
            // validates but has no case in the switch still fails the encode.
            if (!TryToProtocolEffectKind(evt.Kind, out LanriZo.Protocol.Vitals.PlayerEffectKind wireKind))
            {
                error = $"第 {i + 1} 条：表现种类 {(int)evt.Kind} 无法编码";
                return null;
            }
            // The wire kind is passed in already mapped, so ToMessage never sees a domain enum
            // value it cannot encode.
            message.Entries.Add(ToMessage(in evt, wireKind));
        }
        byte[] bytes = message.ToByteArray();
        if (bytes.Length > PlayerVitalsLimits.MaxPayloadBytes)
        {
            error = $"表现事件编码后 {bytes.Length} 字节超过上限 8192";
            return null;
        }
        return bytes;
    }

    /// <summary>解码并校验表现旁路事件。</summary>
    public static bool TryDecodeEffects(byte[] payload, out uint sequence,
        out List<PlayerEffectEventSnapshot> entries, out string error)
    {
        sequence = 0;
        entries = null;
        error = null;
        if (!TryParse(payload, PlayerEffectEvents.Parser, out PlayerEffectEvents message, out error))
            return false;
        return TryConvertEffects(message, out sequence, out entries, out error);
    }

    /// <summary>把已解码的表现事件消息校验并转成快照列表；未知种类直接拒收
    /// （不要退化成静音的默认值——那会让"收到一条坏消息"看起来像"没人咳嗽"）。</summary>
    public static bool TryConvertEffects(PlayerEffectEvents message, out uint sequence,
        out List<PlayerEffectEventSnapshot> entries, out string error)
    {
        sequence = 0;
        entries = null;
        error = null;
        if (message == null)
        {
            error = "消息为空";
            return false;
        }
        if (message.Sequence == 0)
        {
            error = "表现事件 sequence = 0（必须 > 0）";
            return false;
        }
        // The effect path uses its own entry limit, separate from the report and vital-event
        // limits.
        if (message.Entries.Count > PlayerVitalsLimits.MaxEffectEntries)
        {
            error = $"表现事件条数 {message.Entries.Count} 超过上限 16";
            return false;
        }
        var list = new List<PlayerEffectEventSnapshot>(message.Entries.Count);
        for (int i = 0; i < message.Entries.Count; i++)
        {
            // Unknown or unspecified wire kinds fail inside TryReadEffect, so they are never
            // reduced to a default effect.
            if (!TryReadEffect(message.Entries[i], out PlayerEffectEventSnapshot evt, out string reason))
            {
                error = $"第 {i + 1} 条：{reason}";
                return false;
            }
            list.Add(evt);
        }
        sequence = message.Sequence;
        entries = list;
        return true;
    }

    /// <summary>解码并校验事件上报。</summary>
    public static bool TryDecodeEvents(byte[] payload, out uint sequence,
        out List<PlayerVitalEventSnapshot> entries, out string error)
    {
        sequence = 0;
        entries = null;
        error = null;
        if (!TryParse(payload, PlayerVitalsEvents.Parser, out PlayerVitalsEvents message, out error))
            return false;
        return TryConvertEvents(message, out sequence, out entries, out error);
    }

    /// <summary>把已解码的事件消息校验并转成快照列表。</summary>
    public static bool TryConvertEvents(PlayerVitalsEvents message, out uint sequence,
        out List<PlayerVitalEventSnapshot> entries, out string error)
    {
        sequence = 0;
        entries = null;
        error = null;
        if (message == null)
        {
            error = "消息为空";
            return false;
        }
        if (message.Sequence == 0)
        {
            error = "事件 sequence = 0（必须 > 0）";
            return false;
        }
        // The same all-or-nothing rules as TryConvertReport: zero sequence, too many entries, or
        // any bad entry rejects the message.
        if (message.Entries.Count > 24)
        {
            error = $"事件条数 {message.Entries.Count} 超过上限 24";
            return false;
        }
        var list = new List<PlayerVitalEventSnapshot>(message.Entries.Count);
        for (int i = 0; i < message.Entries.Count; i++)
        {
            if (!TryReadEvent(message.Entries[i], out PlayerVitalEventSnapshot evt, out string reason))
            {
                error = $"第 {i + 1} 条：{reason}";
                return false;
            }
            list.Add(evt);
        }
        sequence = message.Sequence;
        entries = list;
        return true;
    }

    private static bool TryParse<T>(byte[] payload, MessageParser<T> parser, out T message, out string error)
        where T : class, IMessage<T>
    {
        message = null;
        error = null;
        // A null or zero-length payload is refused before the parser runs, as is one over the byte
        // limit, so an oversized buffer is never parsed.
        if (payload == null || payload.Length == 0)
        {
            error = "载荷为空";
            return false;
        }
        if (payload.Length > PlayerVitalsLimits.MaxPayloadBytes)
        {
            error = $"载荷 {payload.Length} 字节超过上限 8192";
            return false;
        }
        try
        {
            // Any parser exception becomes a false result with the exception type and message, so
            // callers never need their own try/catch.
            message = parser.ParseFrom(payload);
            return true;
        }
        catch (Exception ex)
        {
            error = $"解析失败：{ex.GetType().Name} {ex.Message}";
            return false;
        }
    }

    private static bool TryReadEntry(PlayerVitalsEntry entry, out PlayerVitalsSnapshot snapshot, out string error)
    {
        snapshot = default;
        error = null;
        if (entry == null)
        {
            error = "条目为空";
            return false;
        }
        // The wire ids are unsigned and are cast to int before TryCreate; on failure TryCreate's
        // own error is passed up unchanged.
        if (!PlayerKey.TryCreate((int)entry.ClientId, (int)entry.Slot, out PlayerKey key, out error))
            return false;
        // A report entry must carry its whole values block; a missing block is an error, not an
        // all-zero state.
        if (entry.Values == null)
        {
            error = $"玩家键 {key} 的条目缺少 values（协议要求整块状态都在）";
            return false;
        }
        PlayerVitalsValues v = entry.Values;
        // dead must equal health ≤ 0. For example, health 0 with dead=false, or health 12 with
        // dead=true, is rejected.
        if (v.Dead != v.Health <= 0f)
        {
            error = $"玩家键 {key} 的 dead={v.Dead} 与 health={v.Health:0.###} 不一致";
            return false;
        }
        // Each satiation pair is copied in wire order, with Contents cast from uint to int.
        PlayerSatiation[] satiation = new PlayerSatiation[v.Satiation.Count];
        for (int i = 0; i < satiation.Length; i++)
        {
            PlayerSatiationEntry sat = v.Satiation[i];
            satiation[i] = new PlayerSatiation((int)sat.Contents, sat.Value);
        }
        // Reports carry no position, so the snapshot is built at Vector3.Zero; the sender's
        // position is not preserved across the wire.
        snapshot = new PlayerVitalsSnapshot(key, entry.Revision,
            health: v.Health, air: v.Air, food: v.Food,
            stamina: v.Stamina, sleep: v.Sleep,
            temperature: v.Temperature, wetness: v.Wetness, targetTemperature: v.TargetTemperature,
            fluDuration: v.FluDuration, fluOnset: v.FluOnset,
            sicknessDuration: v.SicknessDuration, fireDuration: v.FireDuration,
            sleeping: v.Sleeping, causeOfDeath: v.CauseOfDeath,
            satiation: satiation, position: Vector3.Zero,
            sleepStartTime: v.SleepStartTime, sleepElapsed: v.SleepElapsed,
            allowManualWake: v.AllowManualWake, forcedSleep: v.ForcedSleep,
            level: v.Level, freezeProgress: v.FreezeProgress,
            freezeStage: v.FreezeStage);
        // After the wire-level checks, the rebuilt snapshot goes through the same TryValidate that
        // EncodeReport runs on the send side.
        return snapshot.TryValidate(out error);
    }

    private static bool TryReadEffect(PlayerEffectEventEntry entry,
        out PlayerEffectEventSnapshot evt, out string error)
    {
        evt = default;
        error = null;
        if (entry == null)
        {
            error = "条目为空";
            return false;
        }
        if (!PlayerKey.TryCreate((int)entry.ClientId, (int)entry.Slot, out PlayerKey key, out error))
            return false;
        // The explicit switch is the only path from wire kind to domain kind; Unspecified and any
        // unknown number both fail.
        if (!TryToDomainEffectKind(entry.Kind, out PlayerEffectKind kind))
        {
            error = $"玩家键 {key} 的表现种类非法：{(int)entry.Kind}";
            return false;
        }
        // Unlike vital events, an effect event must have a position; a missing one is an error,
        // not the origin.
        if (entry.Position == null)
        {
            error = $"玩家键 {key} 的表现事件缺少坐标";
            return false;
        }
        var position = new Vector3(entry.Position.X, entry.Position.Y, entry.Position.Z);
        evt = new PlayerEffectEventSnapshot(key, entry.Sequence, kind, position,
            entry.HostTime, entry.Strength, entry.Sound);
        return evt.TryValidate(out error);
    }

    private static bool TryReadEvent(PlayerVitalEventEntry entry, out PlayerVitalEventSnapshot evt, out string error)
    {
        evt = default;
        error = null;
        if (entry == null)
        {
            error = "条目为空";
            return false;
        }
        if (!PlayerKey.TryCreate((int)entry.ClientId, (int)entry.Slot, out PlayerKey key, out error))
            return false;
        // The vital-event kind is cast straight across with no mapping table, the same as in its
        // ToMessage, so the two enums must share numeric values.
        var kind = (PlayerVitalEventKind)entry.Kind;
        // HasPosition records whether a position was present, so an event without one stays apart
        // from one placed at (0,0,0).
        bool hasPosition = entry.Position != null;
        Vector3 position = hasPosition
            ? new Vector3(entry.Position.X, entry.Position.Y, entry.Position.Z) : Vector3.Zero;
        evt = new PlayerVitalEventSnapshot(key, entry.Revision, kind, entry.CauseOfDeath, hasPosition, position);
        return evt.TryValidate(out error);
    }

    private static PlayerVitalsEntry ToMessage(in PlayerVitalsSnapshot s)
    {
        var values = new PlayerVitalsValues
        {
            Health = s.Health, Air = s.Air, Food = s.Food,
            Stamina = s.Stamina, Sleep = s.Sleep,
            Temperature = s.Temperature, Wetness = s.Wetness, TargetTemperature = s.TargetTemperature,
            FluDuration = s.FluDuration, FluOnset = s.FluOnset,
            SicknessDuration = s.SicknessDuration, FireDuration = s.FireDuration,
            Sleeping = s.Sleeping, Dead = s.Dead, CauseOfDeath = s.CauseOfDeath,
            SleepStartTime = s.SleepStartTime, SleepElapsed = s.SleepElapsed,
            AllowManualWake = s.AllowManualWake, ForcedSleep = s.ForcedSleep,
            Level = s.Level, FreezeProgress = s.FreezeProgress, FreezeStage = s.FreezeStage,
        };
        // Satiation goes into the repeated field in list order, with Contents cast back to uint,
        // which undoes TryReadEntry.
        IReadOnlyList<PlayerSatiation> sats = s.Satiation;
        for (int i = 0; i < sats.Count; i++)
            values.Satiation.Add(new PlayerSatiationEntry { Contents = (uint)sats[i].Contents, Value = sats[i].Value });
        // Only the first two key fields are written; the key's validity was already checked by
        // TryValidate in EncodeReport.
        return new PlayerVitalsEntry
        {
            ClientId = (uint)s.Key.ClientId, Slot = (uint)s.Key.Slot,
            Revision = s.Revision, Values = values,
        };
    }

    private static PlayerEffectEventEntry ToMessage(in PlayerEffectEventSnapshot e, LanriZo.Protocol.Vitals.PlayerEffectKind kind)
    {
        return new PlayerEffectEventEntry
        {
            ClientId = (uint)e.Key.ClientId, Slot = (uint)e.Key.Slot,
            Sequence = e.Sequence, Kind = kind,
            Position = new VitalsVec3 { X = e.Position.X, Y = e.Position.Y, Z = e.Position.Z },
            HostTime = e.HostTime, Strength = e.Strength, Sound = e.Sound,
        };
    }

    #region 表现种类映射

    /// <summary>wire 枚举 → 领域枚举（<seealso cref="PlayerEffectEventSnapshot"/>）；
    /// 只在本类出现，领域层不引用 protobuf。</summary>
    private static bool TryToDomainEffectKind(LanriZo.Protocol.Vitals.PlayerEffectKind kind, out PlayerEffectKind result)
    {
        // Only the six named kinds map across; everything else sets Unspecified and returns false,
        // and the callers turn that into a rejection.
        switch (kind)
        {
            case LanriZo.Protocol.Vitals.PlayerEffectKind.FluCough: result = PlayerEffectKind.FluCough; return true;
            case LanriZo.Protocol.Vitals.PlayerEffectKind.FluSneeze: result = PlayerEffectKind.FluSneeze; return true;
            case LanriZo.Protocol.Vitals.PlayerEffectKind.SicknessNausea: result = PlayerEffectKind.SicknessNausea; return true;
            case LanriZo.Protocol.Vitals.PlayerEffectKind.SicknessPuke: result = PlayerEffectKind.SicknessPuke; return true;
            case LanriZo.Protocol.Vitals.PlayerEffectKind.FireIgnite: result = PlayerEffectKind.FireIgnite; return true;
            case LanriZo.Protocol.Vitals.PlayerEffectKind.FireExtinguish: result = PlayerEffectKind.FireExtinguish; return true;
            default:
                result = PlayerEffectKind.Unspecified;
                return false;
        }
    }

    private static bool TryToProtocolEffectKind(PlayerEffectKind kind, out LanriZo.Protocol.Vitals.PlayerEffectKind result)
    {
        // The exact reverse of TryToDomainEffectKind, so a kind that decodes can also be encoded
        // again.
        switch (kind)
        {
            case PlayerEffectKind.FluCough: result = LanriZo.Protocol.Vitals.PlayerEffectKind.FluCough; return true;
            case PlayerEffectKind.FluSneeze: result = LanriZo.Protocol.Vitals.PlayerEffectKind.FluSneeze; return true;
            case PlayerEffectKind.SicknessNausea: result = LanriZo.Protocol.Vitals.PlayerEffectKind.SicknessNausea; return true;
            case PlayerEffectKind.SicknessPuke: result = LanriZo.Protocol.Vitals.PlayerEffectKind.SicknessPuke; return true;
            case PlayerEffectKind.FireIgnite: result = LanriZo.Protocol.Vitals.PlayerEffectKind.FireIgnite; return true;
            case PlayerEffectKind.FireExtinguish: result = LanriZo.Protocol.Vitals.PlayerEffectKind.FireExtinguish; return true;
            default:
                result = LanriZo.Protocol.Vitals.PlayerEffectKind.Unspecified;
                return false;
        }
    }
    #endregion

    private static PlayerVitalEventEntry ToMessage(in PlayerVitalEventSnapshot e)
    {
        var entry = new PlayerVitalEventEntry
        {
            ClientId = (uint)e.Key.ClientId, Slot = (uint)e.Key.Slot,
            Revision = e.Revision, Kind = (LanriZo.Protocol.Vitals.PlayerVitalEventKind)e.Kind,
            CauseOfDeath = e.CauseOfDeath,
        };
        // The position is written only when HasPosition is set, so the receiver's null check in
        // TryReadEvent sees the same absence.
        if (e.HasPosition)
            entry.Position = new VitalsVec3 { X = e.Position.X, Y = e.Position.Y, Z = e.Position.Z };
        return entry;
    }
}
