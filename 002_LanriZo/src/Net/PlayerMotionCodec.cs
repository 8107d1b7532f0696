/*
 * Carries a player's continuous animation state, as distinct from one-off actions, between a local
 * struct and the protobuf PlayerMotionState message. Encoding always writes the turn order but
 * writes the walk order only when HasWalkOrder is set. Decoding parses bytes in TryDecode;
 * TryConvert then rejects undefined flag bits, a walk order that is claimed but missing, and
 * non-finite floats. EqualsState compares two samples with per-field tolerances, so small float
 * jitter does not count as a change.
 */
using System;
using Google.Protobuf;
using LanriZo.Protocol.Action;
using LanriZo.Protocol.Position;

namespace LanriZo.Net;

/// <summary>一次动画状态采样：状态位、行走/跳跃/转向指令、浸没度与当前槽位。</summary>
public readonly struct PlayerMotionSnapshot
{
    public PlayerMotionSnapshot(int serverTick, PlayerMotionFlags flags, bool hasWalkOrder, global::Engine.Vector2 walkOrder, float jumpOrder, global::Engine.Vector2 turnOrder, float immersion, int activeSlotIndex)
    {
        ServerTick = serverTick;
        Flags = flags;
        HasWalkOrder = hasWalkOrder;
        WalkOrder = walkOrder;
        JumpOrder = jumpOrder;
        TurnOrder = turnOrder;
        Immersion = immersion;
        ActiveSlotIndex = activeSlotIndex;
    }

    public int ServerTick { get; }
    public PlayerMotionFlags Flags { get; }
    public bool HasWalkOrder { get; }
    public global::Engine.Vector2 WalkOrder { get; }
    public float JumpOrder { get; }
    public global::Engine.Vector2 TurnOrder { get; }
    public float Immersion { get; }
    public int ActiveSlotIndex { get; }

    /// <summary>
    /// True only when every bit of flag is set. A combined mask asks for all of its bits, not for
    /// any one of them.
    /// </summary>
    public bool Has(PlayerMotionFlags flag)
    {
        return (Flags & flag) == flag;
    }

    /// <summary>状态位、槽位完全一致且各指令在容差内时视为同一状态。</summary>
    public bool EqualsState(in PlayerMotionSnapshot other)
    {
        // ServerTick is not compared. The orders use a tolerance of 0.01 and immersion uses 0.05,
        // both inclusive: immersion 0.50 against 0.53 counts as equal, but against 0.56 it does
        // not.
        return Flags == other.Flags
            && ActiveSlotIndex == other.ActiveSlotIndex
            && HasWalkOrder == other.HasWalkOrder
            && Near(WalkOrder.X, other.WalkOrder.X, 0.01f)
            && Near(WalkOrder.Y, other.WalkOrder.Y, 0.01f)
            && Near(JumpOrder, other.JumpOrder, 0.01f)
            && Near(TurnOrder.X, other.TurnOrder.X, 0.01f)
            && Near(TurnOrder.Y, other.TurnOrder.Y, 0.01f)
            && Near(Immersion, other.Immersion, 0.05f);
    }

    private static bool Near(float left, float right, float tolerance = 0.01f)
    {
        return global::Engine.MathUtils.Abs(left - right) <= tolerance;
    }

    /// <summary>
    /// Covers every float field. Decoding leaves WalkOrder at zero when HasWalkOrder is false, so
    /// checking it unconditionally still passes.
    /// </summary>
    public bool IsFinite
    {
        get
        {
            return IsFiniteValue(WalkOrder.X)
                && IsFiniteValue(WalkOrder.Y)
                && IsFiniteValue(JumpOrder)
                && IsFiniteValue(TurnOrder.X)
                && IsFiniteValue(TurnOrder.Y)
                && IsFiniteValue(Immersion);
        }
    }

    private static bool IsFiniteValue(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}

/// <summary>
/// <c>sm.action.PlayerMotionState</c> 与序号号化 DTO 的双向转换。独立于
/// <see cref="PlayerActionCodec"/>：动作是“点一次”，动画状态是持续状态。
/// </summary>
public static class PlayerMotionCodec
{
    public static PlayerMotionState ToMessage(int clientId, in PlayerMotionSnapshot motion)
    {
        // TurnOrder is attached even when it is zero. TryConvert still accepts a message that
        // lacks it.
        var wire = new PlayerMotionState
        {
            ClientId = clientId,
            ServerTick = motion.ServerTick,
            Flags = (uint)motion.Flags,
            HasWalkOrder = motion.HasWalkOrder,
            JumpOrder = motion.JumpOrder,
            Immersion = motion.Immersion,
            ActiveSlotIndex = motion.ActiveSlotIndex,
            TurnOrder = new Vec2
            {
                X = motion.TurnOrder.X,
                Y = motion.TurnOrder.Y
            }
        };
        // walk_order is left out without HasWalkOrder, which matches the decoder's rule that the
        // flag and the sub-message agree.
        if (motion.HasWalkOrder)
        {
            wire.WalkOrder = new Vec2
            {
                X = motion.WalkOrder.X,
                Y = motion.WalkOrder.Y
            };
        }
        return wire;
    }

    /// <summary>编码一条动画状态消息。</summary>
    public static byte[] Encode(int clientId, in PlayerMotionSnapshot motion)
    {
        return ToMessage(clientId, in motion).ToByteArray();
    }

    /// <summary>
    /// 把线上消息转成带值域/NaN 校验的 DTO。
    /// <list type="bullet">
    /// <item><description><c>flags</c> 不得超过 0x1FFFF，含未定义位的消息被拒绝。</description></item>
    /// <item><description><c>has_walk_order</c> 与 <c>walk_order</c> 必须一致。</description></item>
    /// <item><description>浮点字段非 NaN/Inf。</description></item>
    /// </list>
    /// 不比对 <c>client_id</c>。
    /// </summary>
    public static bool TryConvert(PlayerMotionState message, out int clientId, out PlayerMotionSnapshot motion, out string error)
    {
        // clientId is read before validation; only a null message gives -1.
        clientId = message?.ClientId ?? -1;
        motion = default;
        error = null;
        if (message is null)
        {
            error = "动画状态消息为空";
            return false;
        }
        // 0x1FFFF has the low 17 bits set, so any bit at position 17 or above, such as 0x20000,
        // fails here. Values within the mask are cast to the local flags enum unchanged.
        if (message.Flags > 0x1FFFFu)
        {
            error = "动画状态位含未定义位：0x" + message.Flags.ToString("X");
            return false;
        }
        global::Engine.Vector2 walkOrder = global::Engine.Vector2.Zero;
        if (message.HasWalkOrder)
        {
            if (message.WalkOrder is null)
            {
                error = "声明 has_walk_order 却缺少 walk_order";
                return false;
            }
            walkOrder = new global::Engine.Vector2(message.WalkOrder.X, message.WalkOrder.Y);
        }
        // A missing turn_order is read as zero instead of being rejected, unlike a missing
        // walk_order when has_walk_order is true.
        global::Engine.Vector2 turnOrder = message.TurnOrder is null ? global::Engine.Vector2.Zero : new global::Engine.Vector2(message.TurnOrder.X, message.TurnOrder.Y);

        motion = new PlayerMotionSnapshot(
            message.ServerTick,
            (PlayerMotionFlags)message.Flags,
            message.HasWalkOrder,
            walkOrder,
            message.JumpOrder,
            turnOrder,
            message.Immersion,
            message.ActiveSlotIndex);
        // On failure motion is reset to default, so callers never see the rejected values.
        if (!motion.IsFinite)
        {
            error = "动画状态含 NaN/Inf";
            motion = default;
            return false;
        }
        return true;
    }

    public static bool TryDecode(byte[] payload, out int clientId, out PlayerMotionSnapshot motion, out string error)
    {
        clientId = -1;
        motion = default;
        error = null;
        if (payload is null || payload.Length == 0)
        {
            error = "载荷为空";
            return false;
        }
        PlayerMotionState message;
        try
        {
            message = PlayerMotionState.Parser.ParseFrom(payload);
        }
        catch (Exception exception)
        {
            error = "解析动画状态消息失败：" + exception.GetType().Name + " " + exception.Message;
            return false;
        }
        return TryConvert(message, out clientId, out motion, out error);
    }
}
