/*
 * Carries one sampled player action between a local struct and the protobuf PlayerAction message.
 * Encoding goes snapshot → ToMessage → ToByteArray. Decoding goes bytes → TryDecode, which parses,
 * → TryConvert, which checks the kind range, the aim ray and NaN values, → snapshot. The aim ray
 * travels as two optional sub-messages: encoding attaches them only when HasAim is set, and
 * decoding requires both whenever has_aim is claimed. In both directions the action kind is cast
 * by integer value between the local enum and the protocol enum.
 */
using System;
using Google.Protobuf;
using LanriZo.Protocol.Action;

namespace LanriZo.Net;

/// <summary>一次玩家动作的采样：种类、挥动相位、手持物、可选瞄准射线与目标方块。</summary>
public readonly struct PlayerActionSnapshot
{
    public PlayerActionSnapshot(int sequence, int serverTick, PlayerActionKind kind, float swingPhase, bool sustained, int activeSlotIndex, int itemValue, int itemCount, bool hasAim, global::Engine.Vector3 aimOrigin, global::Engine.Vector3 aimDirection, bool hasCell, int cellX, int cellY, int cellZ, int cellFace, float digProgress)
    {
        Sequence = sequence;
        ServerTick = serverTick;
        Kind = kind;
        SwingPhase = swingPhase;
        Sustained = sustained;
        ActiveSlotIndex = activeSlotIndex;
        ItemValue = itemValue;
        ItemCount = itemCount;
        HasAim = hasAim;
        AimOrigin = aimOrigin;
        AimDirection = aimDirection;
        HasCell = hasCell;
        CellX = cellX;
        CellY = cellY;
        CellZ = cellZ;
        CellFace = cellFace;
        DigProgress = digProgress;
    }

    public int Sequence { get; }
    public int ServerTick { get; }
    public PlayerActionKind Kind { get; }
    public float SwingPhase { get; }
    public bool Sustained { get; }
    public int ActiveSlotIndex { get; }
    public int ItemValue { get; }
    public int ItemCount { get; }
    public bool HasAim { get; }
    public global::Engine.Vector3 AimOrigin { get; }
    public global::Engine.Vector3 AimDirection { get; }
    public bool HasCell { get; }
    public int CellX { get; }
    public int CellY { get; }
    public int CellZ { get; }
    public int CellFace { get; }
    public float DigProgress { get; }

    /// <summary>
    /// Kind 0 means no action. Snapshots produced by TryConvert always have a kind from 1 to 10, so
    /// this is true for every decoded action.
    /// </summary>
    public bool HasAction
    {
        get { return Kind != 0; }
    }

    /// <summary>
    /// Checks all eight float components, including the aim components when HasAim is false; in
    /// decoded snapshots those stay at zero and pass. Cell coordinates and item fields are integers
    /// and need no check.
    /// </summary>
    public bool IsFinite
    {
        get
        {
            return IsFiniteValue(SwingPhase)
                && IsFiniteValue(DigProgress)
                && IsFiniteValue(AimOrigin.X)
                && IsFiniteValue(AimOrigin.Y)
                && IsFiniteValue(AimOrigin.Z)
                && IsFiniteValue(AimDirection.X)
                && IsFiniteValue(AimDirection.Y)
                && IsFiniteValue(AimDirection.Z);
        }
    }

    private static bool IsFiniteValue(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}

/// <summary>
/// <c>sm.action.PlayerAction</c> 与序号号化 DTO 的双向转换。
/// </summary>
public static class PlayerActionCodec
{
    /// <summary>把 action 编成线上消息。</summary>
    public static PlayerAction ToMessage(int clientId, in PlayerActionSnapshot action)
    {
        // Copies every scalar field one to one. Nothing is range-checked or NaN-checked on the way
        // out, so a snapshot that fails IsFinite is still encoded.
        var wire = new PlayerAction
        {
            ClientId = clientId,
            Sequence = action.Sequence,
            ServerTick = action.ServerTick,
            Kind = (LanriZo.Protocol.Action.PlayerActionKind)action.Kind,
            SwingPhase = action.SwingPhase,
            Sustained = action.Sustained,
            ActiveSlotIndex = action.ActiveSlotIndex,
            ItemValue = action.ItemValue,
            ItemCount = action.ItemCount,
            HasAim = action.HasAim,
            HasCell = action.HasCell,
            CellX = action.CellX,
            CellY = action.CellY,
            CellZ = action.CellZ,
            CellFace = action.CellFace,
            DigProgress = action.DigProgress
        };
        // The aim sub-messages are attached only when HasAim and stay unset otherwise, which
        // matches TryConvert's rule that has_aim and both vectors go together.
        if (action.HasAim)
        {
            wire.AimOrigin = new LanriZo.Protocol.Position.Vec3
            {
                X = action.AimOrigin.X,
                Y = action.AimOrigin.Y,
                Z = action.AimOrigin.Z
            };
            wire.AimDirection = new LanriZo.Protocol.Position.Vec3
            {
                X = action.AimDirection.X,
                Y = action.AimDirection.Y,
                Z = action.AimDirection.Z
            };
        }
        return wire;
    }

    /// <summary>编成 <c>sm.action.PlayerAction</c> 字节，用于 <c>ActionPush</c>（service.proto）。</summary>
    public static byte[] Encode(int clientId, in PlayerActionSnapshot action)
    {
        return ToMessage(clientId, in action).ToByteArray();
    }

    /// <summary>
    /// 把解析后的线上消息转成序号号化 DTO。只做与心跳无关的值域/完整性检查：
    /// <list type="bullet">
    /// <item><description>值域：<c>kind</c> ∈ [1, 10]。</description></item>
    /// <item><description>非 NaN/Inf：相位、进度、瞄准。</description></item>
    /// <item><description>瞄准子结构与 <c>has_aim</c> 一致。</description></item>
    /// </list>
    /// 不比对 <c>client_id</c>。坐标、槽位、<c>cell_face</c> 不在这一层校验范围。
    /// </summary>
    public static bool TryConvert(PlayerAction message, out int clientId, out PlayerActionSnapshot action, out string error)
    {
        // clientId is read before any validation, so callers still get the sender id for logging
        // when a later check fails; only a null message yields -1.
        clientId = message?.ClientId ?? -1;
        action = default;
        error = null;
        if (message is null)
        {
            error = "动作消息为空";
            return false;
        }
        int kind = (int)message.Kind;
        // Example: kind 0 (no action) and kind 11 are rejected here, while 1 through 10 pass and
        // are cast to the local enum by value.
        if (kind is < 1 or > 10)
        {
            error = "动作种类非法：" + kind;
            return false;
        }
        global::Engine.Vector3 aimOrigin = global::Engine.Vector3.Zero;
        global::Engine.Vector3 aimDirection = global::Engine.Vector3.Zero;
        // Without has_aim, any aim vectors in the message are ignored and the snapshot keeps zero
        // vectors.
        if (message.HasAim)
        {
            if (message.AimOrigin is null || message.AimDirection is null)
            {
                error = "声明 has_aim 却缺少瞄准射线";
                return false;
            }
            aimOrigin = new global::Engine.Vector3(message.AimOrigin.X, message.AimOrigin.Y, message.AimOrigin.Z);
            aimDirection = new global::Engine.Vector3(message.AimDirection.X, message.AimDirection.Y, message.AimDirection.Z);
        }
        action = new PlayerActionSnapshot(
            message.Sequence,
            message.ServerTick,
            (PlayerActionKind)kind,
            message.SwingPhase,
            message.Sustained,
            message.ActiveSlotIndex,
            message.ItemValue,
            message.ItemCount,
            message.HasAim,
            aimOrigin,
            aimDirection,
            message.HasCell,
            message.CellX,
            message.CellY,
            message.CellZ,
            message.CellFace,
            message.DigProgress);
        // Finiteness is checked on the built snapshot, so the same rule as
        // PlayerActionSnapshot.IsFinite applies. On failure action is reset to default so no
        // rejected value reaches the caller.
        if (!action.IsFinite)
        {
            error = "动作载荷含 NaN/Inf（phase/progress/aim）";
            action = default;
            return false;
        }
        return true;
    }

    /// <summary>
    /// 解码 <c>ActionPush</c> 里的 <c>sm.action.PlayerAction</c>。
    /// </summary>
    public static bool TryDecode(byte[] payload, out int clientId, out PlayerActionSnapshot action, out string error)
    {
        // Outputs are set first, so every early return leaves clientId at -1, a default action and
        // a reason in error.
        clientId = -1;
        action = default;
        error = null;
        if (payload is null || payload.Length == 0)
        {
            error = "载荷为空";
            return false;
        }
        PlayerAction message;
        try
        {
            // Any parse exception becomes a false return with the exception type and message in
            // error; nothing is rethrown.
            message = PlayerAction.Parser.ParseFrom(payload);
        }
        catch (Exception exception)
        {
            error = "解析动作消息失败：" + exception.GetType().Name + " " + exception.Message;
            return false;
        }
        return TryConvert(message, out clientId, out action, out error);
    }
}
