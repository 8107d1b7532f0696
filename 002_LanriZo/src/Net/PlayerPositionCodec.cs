/*
 * Holds one player position sample and pairs it with the key of the character it belongs to. The
 * snapshot's four constructors chain upward. The 8-argument one forwards to the 10-argument one
 * with a zero, absent move velocity; the 11-argument one adds StandingOnMount; the 14-argument one
 * adds the ladder value and an optional authority impulse. Any field a shorter overload does not
 * supply ends at zero or false. IsFinite checks each optional vector only when its presence flag
 * is set.
 */
using LanriZo.Protocol.Position;

namespace LanriZo.Net;

public readonly struct PlayerPositionSnapshot
{
    public PlayerPositionSnapshot(int serverTick, global::Engine.Vector3 position, global::Engine.Quaternion rotation, global::Engine.Vector3 velocity, global::Engine.Vector2 lookAngles, bool isCrouching, bool isFlying, bool isGrounded) : this(serverTick, position, rotation, velocity, lookAngles, isCrouching, isFlying, isGrounded, global::Engine.Vector3.Zero, false)
    {
    }

    /// <summary>
    /// Every other overload chains to this one, so any new property needs its default assigned
    /// here.
    /// </summary>
    public PlayerPositionSnapshot(int serverTick, global::Engine.Vector3 position, global::Engine.Quaternion rotation, global::Engine.Vector3 velocity, global::Engine.Vector2 lookAngles, bool isCrouching, bool isFlying, bool isGrounded, global::Engine.Vector3 moveVelocity, bool hasMoveVelocity)
    {
        ServerTick = serverTick;
        Position = position;
        Rotation = rotation;
        Velocity = velocity;
        MoveVelocity = moveVelocity;
        HasMoveVelocity = hasMoveVelocity;
        // 老构造没给梯子值/踩踏证据 → 梯子置零、无证据；保留行为与旧版本一致
        StandingOnMount = false;
        LadderValue = 0;
        AuthorityImpulse = global::Engine.Vector3.Zero;
        HasAuthorityImpulse = false;
        LookAngles = lookAngles;
        IsCrouching = isCrouching;
        IsFlying = isFlying;
        IsGrounded = isGrounded;
    }

    public PlayerPositionSnapshot(int serverTick, global::Engine.Vector3 position, global::Engine.Quaternion rotation, global::Engine.Vector3 velocity, global::Engine.Vector2 lookAngles, bool isCrouching, bool isFlying, bool isGrounded, global::Engine.Vector3 moveVelocity, bool hasMoveVelocity, bool standingOnMount) : this(serverTick, position, rotation, velocity, lookAngles, isCrouching, isFlying, isGrounded, moveVelocity, hasMoveVelocity)
    {
        // Runs after the chained constructor and overwrites its false StandingOnMount; the two
        // impulse lines repeat the defaults that constructor already set.
        StandingOnMount = standingOnMount;
        AuthorityImpulse = global::Engine.Vector3.Zero;
        HasAuthorityImpulse = false;
    }

    public PlayerPositionSnapshot(int serverTick, global::Engine.Vector3 position, global::Engine.Quaternion rotation, global::Engine.Vector3 velocity, global::Engine.Vector2 lookAngles, bool isCrouching, bool isFlying, bool isGrounded, global::Engine.Vector3 moveVelocity, bool hasMoveVelocity, bool standingOnMount, int ladderValue, global::Engine.Vector3 authorityImpulse = default, bool hasAuthorityImpulse = false) : this(serverTick, position, rotation, velocity, lookAngles, isCrouching, isFlying, isGrounded, moveVelocity, hasMoveVelocity, standingOnMount)
    {
        // authorityImpulse only counts when hasAuthorityImpulse is true; otherwise IsFinite
        // ignores its components.
        LadderValue = ladderValue;
        AuthorityImpulse = authorityImpulse;
        HasAuthorityImpulse = hasAuthorityImpulse;
    }

    public int ServerTick {
        get;
    }
    public global::Engine.Vector3 Position {
        get;
    }
    public global::Engine.Quaternion Rotation {
        get;
    }
    public global::Engine.Vector3 Velocity {
        get;
    }
    public global::Engine.Vector3 MoveVelocity { get; }
    public bool HasMoveVelocity { get; }
    public bool StandingOnMount { get; }
    public int LadderValue { get; }
    public global::Engine.Vector3 AuthorityImpulse { get; }
    public bool HasAuthorityImpulse { get; }
    public global::Engine.Vector2 LookAngles {
        get;
    }
    public bool IsCrouching {
        get;
    }
    public bool IsFlying {
        get;
    }
    public bool IsGrounded {
        get;
    }

    /// <summary>
    /// Example: HasMoveVelocity false with a NaN in MoveVelocity still counts as finite, but a NaN
    /// in Position does not.
    /// </summary>
    public bool IsFinite {
        get {
            // 所有浮点分量都必须是有限值；可选的移动速度与权威冲量只在声明存在时检查。
            return IsFiniteValue(Position.X)
                && IsFiniteValue(Position.Y)
                && IsFiniteValue(Position.Z)
                && IsFiniteValue(Rotation.X)
                && IsFiniteValue(Rotation.Y)
                && IsFiniteValue(Rotation.Z)
                && IsFiniteValue(Rotation.W)
                && IsFiniteValue(Velocity.X)
                && IsFiniteValue(Velocity.Y)
                && IsFiniteValue(Velocity.Z)
                && IsFiniteValue(LookAngles.X)
                && IsFiniteValue(LookAngles.Y)
                && (!HasMoveVelocity || (IsFiniteValue(MoveVelocity.X) && IsFiniteValue(MoveVelocity.Y) && IsFiniteValue(MoveVelocity.Z)))
                && (!HasAuthorityImpulse || (IsFiniteValue(AuthorityImpulse.X) && IsFiniteValue(AuthorityImpulse.Y) && IsFiniteValue(AuthorityImpulse.Z)));
        }
    }

    private static bool IsFiniteValue(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}

/// <summary>
/// Binds a position snapshot to a (client id, slot) key; ClientId and Slot are read through that
/// key.
/// </summary>
public readonly struct PlayerPositionEntry
{
    /// <summary>
    /// 兼容构造：单角色表示，slot 固定为 0。
    /// </summary>
    public PlayerPositionEntry(int clientId, in PlayerPositionSnapshot snapshot) : this(new LanriZo.Players.PlayerKey(clientId, 0), in snapshot)
    {
    }

    /// <summary>规范构造：(client_id, slot) 角色键 + 采样。</summary>
    public PlayerPositionEntry(LanriZo.Players.PlayerKey key, in PlayerPositionSnapshot snapshot)
    {
        Key = key;
        // The snapshot is a readonly struct passed by in and stored by value, so the entry holds
        // its own copy.
        Snapshot = snapshot;
    }

    /// <summary>角色身份。</summary>
    public LanriZo.Players.PlayerKey Key { get; }
    /// <summary>账号身份，即 <c>client_id</c>。</summary>
    public int ClientId => Key.ClientId;
    /// <summary>角色槽位；单角色表示下恒为 0。</summary>
    public int Slot => Key.Slot;
    public PlayerPositionSnapshot Snapshot { get; }
}
