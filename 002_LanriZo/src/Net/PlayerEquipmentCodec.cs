/*
 * Converts a held-item sample between a local struct and the protobuf PlayerEquipment message.
 * ToMessage and Encode write the snapshot out and derive has_item from value and count. TryDecode
 * parses bytes and hands the message to TryConvert, which checks the aim-kind range and the
 * has_item claim before building the snapshot. The snapshot stores no has_item flag of its own, so
 * that wire field only serves validation.
 */
using System;
using Google.Protobuf;
using LanriZo.Protocol.Action;

namespace LanriZo.Net;

/// <summary>一次手持物采样：版本、槽位、物品值与数量、瞄准分类。</summary>
public readonly struct PlayerHeldItemSnapshot
{
    public PlayerHeldItemSnapshot(int revision, int inventoryVersion, int activeSlotIndex, int slotIndex, int itemValue, int itemCount, HeldItemAimKind aimKind, bool aiming)
    {
        Revision = revision;
        InventoryVersion = inventoryVersion;
        ActiveSlotIndex = activeSlotIndex;
        SlotIndex = slotIndex;
        ItemValue = itemValue;
        ItemCount = itemCount;
        AimKind = aimKind;
        Aiming = aiming;
    }

    public int Revision { get; }
    public int InventoryVersion { get; }
    public int ActiveSlotIndex { get; }
    public int SlotIndex { get; }
    public int ItemValue { get; }
    public int ItemCount { get; }
    public HeldItemAimKind AimKind { get; }
    public bool Aiming { get; }

    /// <summary>
    /// Derived, not stored: value 5 with count 0 is not an item, and neither is value 0 with count
    /// 3.
    /// </summary>
    public bool HasItem
    {
        get { return ItemValue != 0 && ItemCount > 0; }
    }

    /// <summary>比较除版本号以外的全部状态。</summary>
    public bool EqualsState(in PlayerHeldItemSnapshot other)
    {
        // Revision and InventoryVersion are left out, so two samples that differ only in those
        // counters compare equal. HasItem needs no comparison because it follows from ItemValue
        // and ItemCount.
        return SlotIndex == other.SlotIndex
            && ActiveSlotIndex == other.ActiveSlotIndex
            && ItemValue == other.ItemValue
            && ItemCount == other.ItemCount
            && AimKind == other.AimKind
            && Aiming == other.Aiming;
    }
}

/// <summary>
/// <c>sm.action.PlayerEquipment</c> 与序号号化 DTO 的双向转换。
/// </summary>
public static class PlayerEquipmentCodec
{
    public static PlayerEquipment ToMessage(int clientId, in PlayerHeldItemSnapshot item)
    {
        // has_item is written from the derived HasItem, so every message built here passes the
        // has_item check in TryConvert.
        return new PlayerEquipment
        {
            ClientId = clientId,
            Revision = item.Revision,
            InventoryVersion = item.InventoryVersion,
            ActiveSlotIndex = item.ActiveSlotIndex,
            SlotIndex = item.SlotIndex,
            ItemValue = item.ItemValue,
            ItemCount = item.ItemCount,
            HasItem = item.HasItem,
            AimKind = (LanriZo.Protocol.Action.HeldItemAimKind)item.AimKind,
            Aiming = item.Aiming
        };
    }

    public static byte[] Encode(int clientId, in PlayerHeldItemSnapshot item)
    {
        return ToMessage(clientId, in item).ToByteArray();
    }

    /// <summary>
    /// 校验：<b>分类</b>必须落在 [0, 5]，未知分类按未定义拦截；
    /// <c>has_item=true</c> 却 value=0/count≤0 会把“持着空气”伪装成装备，拒绝。
    /// </summary>
    public static bool TryConvert(PlayerEquipment message, out int clientId, out PlayerHeldItemSnapshot item, out string error)
    {
        // clientId comes from the message before validation; only a null message gives -1.
        clientId = message?.ClientId ?? -1;
        item = default;
        error = null;
        if (message is null)
        {
            error = "手持物消息为空";
            return false;
        }
        int kind = (int)message.AimKind;
        // Example: aim kind 6 is rejected, while 0 through 5 are cast to the local enum by value.
        if (kind is < 0 or > 5)
        {
            error = "手持物分类非法：" + kind;
            return false;
        }

        // When has_item is false, value and count are copied without checks, so the decoded
        // HasItem can still turn out true.
        if (message.HasItem)
        {
            if (message.ItemValue == 0 || message.ItemCount <= 0)
            {
                error = "声明 has_item 但 value=" + message.ItemValue + " count=" + message.ItemCount;
                return false;
            }
        }

        item = new PlayerHeldItemSnapshot(
            message.Revision,
            message.InventoryVersion,
            message.ActiveSlotIndex,
            message.SlotIndex,
            message.ItemValue,
            message.ItemCount,
            (HeldItemAimKind)kind,
            message.Aiming);
        return true;
    }

    public static bool TryDecode(byte[] payload, out int clientId, out PlayerHeldItemSnapshot item, out string error)
    {
        // Same sequence as the other codecs: reset the outputs, reject empty input, parse with any
        // exception turned into an error string, then validate.
        clientId = -1;
        item = default;
        error = null;
        if (payload is null || payload.Length == 0)
        {
            error = "载荷为空";
            return false;
        }
        PlayerEquipment message;
        try
        {
            message = PlayerEquipment.Parser.ParseFrom(payload);
        }
        catch (Exception exception)
        {
            error = "解析手持物消息失败：" + exception.GetType().Name + " " + exception.Message;
            return false;
        }
        return TryConvert(message, out clientId, out item, out error);
    }
}
