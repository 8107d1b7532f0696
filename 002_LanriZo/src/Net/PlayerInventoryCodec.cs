/*
 * Synchronizes a player's inventory as slot-level changes. The sender either calls
 * PlayerInventoryMath.BuildDelta, which compares two snapshots of parallel value/count arrays and
 * yields nothing, a sparse delta or a full refresh, or creates a keyframe request.
 * PlayerInventoryCodec then turns the delta into a PlayerInventory message. The receiver decodes
 * with TryDecode and TryConvert, which check each slot's index, count and value, then applies the
 * result with TryApply, which bounds-checks indices against its own arrays. Values and counts are
 * parallel arrays indexed by slot, and both decoding and applying turn a count of 0 into value 0.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using LanriZo.Protocol.Action;

namespace LanriZo.Net;

/// <summary>解码后、应用前的一条背包同步消息。<see cref="Full"/> 刷新全部槽位，否则只补丁里出现的槽位。</summary>
public sealed class PlayerInventoryDelta
{
    public int ClientId;
    public int Revision;
    public int InventoryVersion;
    /// <summary>
    /// -1 stays in place for deltas built without an active slot, such as keyframe requests.
    /// </summary>
    public int ActiveSlotIndex = -1;
    public bool Full;

    /// <summary>与 <c>Values/Counts</c> 按下标对应。</summary>
    public int[] Indices = Array.Empty<int>();
    public int[] Values = Array.Empty<int>();
    public int[] Counts = Array.Empty<int>();

    public bool HasSlots
    {
        get { return Indices.Length > 0; }
    }

    /// <summary>发送端认定的全量背包槽位数（仅 <c>Full</c> 时有意义）。</summary>
    public int SlotsCount;

    /// <summary>请求对端发送一次全量背包。</summary>
    public bool RequestKeyframe;

    /// <summary>
    /// Counts the entries in the change list, not the inventory size; for full messages that size
    /// is SlotsCount.
    /// </summary>
    public int SlotCount
    {
        get { return Indices.Length; }
    }

    /// <summary>
    /// Null arrays become empty ones. The three arrays are not checked against each other, and
    /// later consumers use only as many entries as the shortest array holds.
    /// </summary>
    public static PlayerInventoryDelta CreateDelta(int clientId, int revision, int inventoryVersion, int activeSlotIndex, int[] indices, int[] values, int[] counts)
    {
        return new PlayerInventoryDelta
        {
            ClientId = clientId,
            Revision = revision,
            InventoryVersion = inventoryVersion,
            ActiveSlotIndex = activeSlotIndex,
            Full = false,
            Indices = indices ?? Array.Empty<int>(),
            Values = values ?? Array.Empty<int>(),
            Counts = counts ?? Array.Empty<int>()
        };
    }

    public static PlayerInventoryDelta CreateFull(int clientId, int revision, int inventoryVersion, int activeSlotIndex, int[] values, int[] counts)
    {
        // Example: values of length 5 and counts of length 3 give indices [0,1,2] and SlotsCount
        // 3, while Values still holds all 5 entries. ToMessage and TryApply stop at the shortest
        // array, so the extra two are never sent or applied.
        int count = Math.Min(values?.Length ?? 0, counts?.Length ?? 0);
        var indices = new int[count];
        for (int i = 0; i < count; i++)
        {
            indices[i] = i;
        }
        return new PlayerInventoryDelta
        {
            ClientId = clientId,
            Revision = revision,
            InventoryVersion = inventoryVersion,
            ActiveSlotIndex = activeSlotIndex,
            Full = true,
            SlotsCount = count,
            Indices = indices,
            Values = values ?? Array.Empty<int>(),
            Counts = counts ?? Array.Empty<int>()
        };
    }

    /// <summary>
    /// Only the identity and revision are set. Full stays false, ActiveSlotIndex stays -1 and the
    /// slot arrays stay empty.
    /// </summary>
    public static PlayerInventoryDelta CreateKeyframeRequest(int clientId, int revision)
    {
        return new PlayerInventoryDelta
        {
            ClientId = clientId,
            Revision = revision,
            RequestKeyframe = true
        };
    }

    /// <summary>
    /// Builds a one-line log text, such as "client=3 rev=8 invRev=2 active=0 delta slots=1".
    /// </summary>
    public string Describe()
    {
        if (RequestKeyframe)
        {
            return "client=" + ClientId + " rev=" + Revision + " request-keyframe";
        }
        return "client=" + ClientId + " rev=" + Revision + " invRev=" + InventoryVersion +
               " active=" + ActiveSlotIndex + (Full ? " full" : " delta") + " slots=" + Indices.Length;
    }
}

/// <summary>
/// <c>sm.action.PlayerInventory</c> 与 <see cref="PlayerInventoryDelta"/> 的转换。槽位下标、数量
/// 与取值的完整性在这里校验；应用到本地背包由 <see cref="PlayerInventoryMath"/> 负责。
/// </summary>
public static class PlayerInventoryCodec
{
    public static PlayerInventory ToMessage(PlayerInventoryDelta delta)
    {
        if (delta is null)
        {
            throw new ArgumentNullException(nameof(delta));
        }
        // On the wire, SlotsCount is the declared inventory size for full messages and the number
        // of listed changes for deltas.
        var wire = new PlayerInventory
        {
            ClientId = delta.ClientId,
            Revision = delta.Revision,
            InventoryVersion = delta.InventoryVersion,
            ActiveSlotIndex = delta.ActiveSlotIndex,
            Full = delta.Full,
            SlotsCount = delta.Full ? delta.SlotsCount : delta.Indices.Length,
            RequestKeyframe = delta.RequestKeyframe
        };
        // Entries are paired only up to the shortest of the three arrays, so with mismatched
        // lengths the surplus is dropped without an exception.
        int count = Math.Min(delta.Indices.Length, Math.Min(delta.Values.Length, delta.Counts.Length));
        for (int i = 0; i < count; i++)
        {
            wire.Slots.Add(new InventorySlotChange
            {
                Index = delta.Indices[i],
                Value = delta.Values[i],
                Count = delta.Counts[i]
            });
        }
        return wire;
    }

    public static byte[] Encode(PlayerInventoryDelta delta)
    {
        return ToMessage(delta).ToByteArray();
    }

    public static bool TryConvert(PlayerInventory message, out PlayerInventoryDelta delta, out string error)
    {
        delta = null;
        error = null;
        if (message is null)
        {
            error = "背包消息为空";
            return false;
        }
        // A keyframe request returns at once with its header fields; any slots it carries are
        // neither read nor validated.
        if (message.RequestKeyframe)
        {
            delta = new PlayerInventoryDelta
            {
                ClientId = message.ClientId,
                Revision = message.Revision,
                InventoryVersion = message.InventoryVersion,
                ActiveSlotIndex = message.ActiveSlotIndex,
                RequestKeyframe = true
            };
            return true;
        }
        // Full updates are rejected when they have no slots, so an empty inventory cannot be sent
        // as a full refresh. A delta with no slots still carries the active slot.
        if (message.Slots.Count == 0 && message.Full)
        {
            error = "背包消息没有任何槽位（空增量没有意义，不应用）";
            return false;
        }

        // Slots are validated in order, and the first bad entry fails the whole message, so either
        // every entry is accepted or no delta is produced. Duplicate indices are not rejected;
        // TryApply writes them in order and the last one wins.
        int count = message.Slots.Count;
        var indices = new int[count];
        var values = new int[count];
        var counts = new int[count];
        for (int i = 0; i < count; i++)
        {
            InventorySlotChange slot = message.Slots[i];
            if (slot is null)
            {
                error = "第 " + (i + 1) + " 个槽位为空";
                return false;
            }
            // Only the lower bound can be checked here. The upper bound depends on the receiving
            // inventory and is checked in TryApply.
            if (slot.Index < 0)
            {
                error = "第 " + (i + 1) + " 个槽位下标非法：" + slot.Index;
                return false;
            }
            if (slot.Count < 0)
            {
                error = "槽位 " + slot.Index + " 的数量为负：" + slot.Count;
                return false;
            }
            // A positive count needs a nonzero value. The reverse case, a value with count 0, is
            // accepted and cleared below.
            if (slot.Count > 0 && slot.Value == 0)
            {
                error = "槽位 " + slot.Index + " 有数量却是空值";
                return false;
            }
            indices[i] = slot.Index;
            // count=0 的槽位一律按 value=0 处理
            values[i] = slot.Count == 0 ? 0 : slot.Value;
            counts[i] = slot.Count;
        }
        // This runs after the slot loop, so a message with both a bad slot and a negative size
        // reports the slot error.
        if (message.Full && message.SlotsCount < 0)
        {
            error = "全量背包的槽位数为负：" + message.SlotsCount;
            return false;
        }
        // SlotsCount is kept only for full messages; deltas get 0 whatever the sender wrote.
        delta = new PlayerInventoryDelta
        {
            ClientId = message.ClientId,
            Revision = message.Revision,
            InventoryVersion = message.InventoryVersion,
            ActiveSlotIndex = message.ActiveSlotIndex,
            Full = message.Full,
            SlotsCount = message.Full ? message.SlotsCount : 0,
            Indices = indices,
            Values = values,
            Counts = counts
        };
        return true;
    }

    public static bool TryDecode(byte[] payload, out PlayerInventoryDelta delta, out string error)
    {
        delta = null;
        error = null;
        if (payload is null || payload.Length == 0)
        {
            error = "载荷为空";
            return false;
        }
        PlayerInventory message;
        try
        {
            message = PlayerInventory.Parser.ParseFrom(payload);
        }
        catch (Exception exception)
        {
            error = "解析背包消息失败：" + exception.GetType().Name + " " + exception.Message;
            return false;
        }
        return TryConvert(message, out delta, out error);
    }
}

/// <summary>
/// Helpers that work on caller-owned arrays: choosing how many slots to sync, comparing snapshots,
/// building deltas and applying them.
/// </summary>
public static class PlayerInventoryMath
{
    public const int MaxSyncSlots = 10;
    public const int NormalInventorySlots = 26;
    public const int MaxNormalInventorySlots = 64;

    /// <summary>给定背包槽位数时需要同步的槽位数；超过 <see cref="MaxNormalInventorySlots"/> 时只同步 <see cref="MaxSyncSlots"/> 个。</summary>
    public static int SyncSlotsFor(int slotsCount)
    {
        // Examples: 0 or a negative count gives 0, 26 gives 26, 64 gives 64, and 65 or more gives
        // MaxSyncSlots, which is 10.
        if (slotsCount <= 0)
        {
            return 0;
        }
        if (slotsCount <= MaxNormalInventorySlots)
        {
            return slotsCount;
        }
        return Math.Min(slotsCount, MaxSyncSlots);
    }

    public static bool ArraysEqual(int[] left, int[] right)
    {
        // The same reference, including both being null, counts as equal; a single null does not.
        if (ReferenceEquals(left, right))
        {
            return true;
        }
        if (left is null || right is null || left.Length != right.Length)
        {
            return false;
        }
        for (int i = 0; i < left.Length; i++)
        {
            if (left[i] != right[i])
            {
                return false;
            }
        }
        return true;
    }

    public static bool SnapshotsEqual(int[] leftValues, int[] leftCounts, int leftActiveSlot, int[] rightValues, int[] rightCounts, int rightActiveSlot)
    {
        // The active-slot comparison runs first and skips the array scans when it differs.
        return leftActiveSlot == rightActiveSlot && ArraysEqual(leftValues, rightValues) && ArraysEqual(leftCounts, rightCounts);
    }

    /// <summary>
    /// 背包高频变化（拾取/磨损）应该发精确增量而不是整包。无变化返回 <c>null</c>（没有任何
    /// 信息需要同步）；前一份快照缺失或长度不一致时退回下发全量。
    /// </summary>
    public static PlayerInventoryDelta BuildDelta(int clientId, int revision, int inventoryVersion, int activeSlotIndex, int[] previousValues, int[] previousCounts, int previousActiveSlot, int[] currentValues, int[] currentCounts)
    {
        // Invalid current arrays give null, the same result as no change, so the return value
        // alone cannot tell the two apart.
        if (currentValues is null || currentCounts is null || currentValues.Length != currentCounts.Length)
        {
            return null;
        }
        // A slot-by-slot diff needs a previous snapshot of the same length. Without one, every
        // current slot is sent as a full refresh.
        if (previousValues is null || previousCounts is null || previousValues.Length != currentValues.Length || previousCounts.Length != currentCounts.Length)
        {
            return PlayerInventoryDelta.CreateFull(clientId, revision, inventoryVersion, activeSlotIndex, currentValues, currentCounts);
        }
        var indices = new List<int>();
        var values = new List<int>();
        var counts = new List<int>();
        // Example: previous values [1,1,0] with counts [5,2,0] and current values [1,2,0] with
        // counts [5,2,0] give indices [1], values [2] and counts [2].
        for (int slot = 0; slot < currentValues.Length; slot++)
        {
            if (currentValues[slot] != previousValues[slot] || currentCounts[slot] != previousCounts[slot])
            {
                indices.Add(slot);
                values.Add(currentValues[slot]);
                counts.Add(currentCounts[slot]);
            }
        }
        // A changed active slot alone still yields a delta with empty arrays. TryConvert accepts
        // such a non-full message because it rejects only full messages that have no slots.
        bool activeChanged = activeSlotIndex != previousActiveSlot;
        if (indices.Count == 0 && !activeChanged)
        {
            return null;
        }
        return PlayerInventoryDelta.CreateDelta(clientId, revision, inventoryVersion, activeSlotIndex, indices.ToArray(), values.ToArray(), counts.ToArray());
    }

    /// <summary>
    /// 把一条增量应用到目标背包。越界下标直接拒绝，不能找个邻居槽位凑合——那会把物品
    /// 写进错误的槽位。
    /// </summary>
    public static bool TryApply(PlayerInventoryDelta delta, int[] values, int[] counts, out bool changed, out string error)
    {
        changed = false;
        error = null;
        if (delta is null)
        {
            error = "增量对象为空";
            return false;
        }
        if (values is null || counts is null || values.Length != counts.Length)
        {
            error = "目标背包数组为空或长度不一致";
            return false;
        }

        // A full message may not declare more slots than the target holds. Only the listed entries
        // are written, so other target slots keep their contents.
        if (delta.Full && delta.SlotsCount > values.Length)
        {
            error = "全量背包声明 " + delta.SlotsCount + " 槽，目标只有 " + values.Length + " 槽";
            return false;
        }
        // Entries are applied one by one. A rejection partway through leaves the earlier entries
        // already written, and changed may already be true.
        int count = Math.Min(delta.Indices.Length, Math.Min(delta.Values.Length, delta.Counts.Length));
        for (int i = 0; i < count; i++)
        {
            int slot = delta.Indices[i];
            int value = delta.Values[i];
            int d = delta.Counts[i];
            // Bounds come from the caller's arrays, which the decoder cannot know; an index equal
            // to Length is out of range.
            if (slot < 0 || slot >= values.Length)
            {
                error = "槽位下标越界：" + slot + "（目标 " + values.Length + " 槽）";
                return false;
            }
            if (d < 0)
            {
                error = "槽位 " + slot + " 的数量为负：" + d;
                return false;
            }
            // Repeats the decoder's count and value rules, so deltas built locally are held to the
            // same checks as decoded ones; a count of 0 clears the value here as well.
            if (d > 0 && value == 0)
            {
                error = "槽位 " + slot + " 有数量却是空值";
                return false;
            }
            int normalizedValue = d == 0 ? 0 : value;
            // changed is set only when a slot really differs, so re-applying the same delta
            // returns true with changed still false.
            if (values[slot] != normalizedValue || counts[slot] != d)
            {
                values[slot] = normalizedValue;
                counts[slot] = d;
                changed = true;
            }
        }
        return true;
    }
}
