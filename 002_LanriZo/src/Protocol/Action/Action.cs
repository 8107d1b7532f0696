/*
 * Defines the numbered enum values for held-item aiming, player action kinds and player motion
 * state, as generated by the Google.Protobuf C# tooling. Each member's integer is the value
 * written into a serialized message. The OriginalName attribute keeps the proto-side name for
 * reflection and for text or JSON formatting. The three enums are numbered independently, and
 * nothing here converts between them.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using st = global::System;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Action {
  /// <summary>
  /// 物品 aim profile 种类。
  /// </summary>
  public enum HeldItemAimKind {
    /// <summary>
    /// None is 0, which is the C# default for the enum, so an aim-kind field that is never set
    /// reads back as None.
    /// </summary>
    [pbr::OriginalName("HELD_ITEM_AIM_KIND_NONE")] None = 0,
    [pbr::OriginalName("HELD_ITEM_AIM_KIND_BOW")] Bow = 1,
    [pbr::OriginalName("HELD_ITEM_AIM_KIND_CROSSBOW")] Crossbow = 2,
    [pbr::OriginalName("HELD_ITEM_AIM_KIND_MUSKET")] Musket = 3,
    [pbr::OriginalName("HELD_ITEM_AIM_KIND_SPEAR")] Spear = 4,
    [pbr::OriginalName("HELD_ITEM_AIM_KIND_AIMABLE")] Aimable = 5,
  }

  /// <summary>
  /// 玩家动作类型。
  /// </summary>
  public enum PlayerActionKind {
    /// <summary>
    /// Unspecified is 0, so an action whose kind was never set reads as Unspecified rather than as
    /// Dig.
    /// </summary>
    [pbr::OriginalName("PLAYER_ACTION_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PLAYER_ACTION_KIND_DIG")] Dig = 1,
    [pbr::OriginalName("PLAYER_ACTION_KIND_PLACE")] Place = 2,
    [pbr::OriginalName("PLAYER_ACTION_KIND_USE")] Use = 3,
    [pbr::OriginalName("PLAYER_ACTION_KIND_EAT")] Eat = 4,
    [pbr::OriginalName("PLAYER_ACTION_KIND_THROW")] Throw = 5,
    [pbr::OriginalName("PLAYER_ACTION_KIND_HIT")] Hit = 6,
    [pbr::OriginalName("PLAYER_ACTION_KIND_JUMP")] Jump = 7,
    /// <summary>
    /// AimStart, AimCancel and AimRelease take the consecutive values 8, 9 and 10.
    /// </summary>
    [pbr::OriginalName("PLAYER_ACTION_KIND_AIM_START")] AimStart = 8,
    [pbr::OriginalName("PLAYER_ACTION_KIND_AIM_CANCEL")] AimCancel = 9,
    [pbr::OriginalName("PLAYER_ACTION_KIND_AIM_RELEASE")] AimRelease = 10,
  }

  /// <summary>
  /// Each member is a distinct power of two, from 1 up to 32768 (bit 15), so several can be ORed
  /// into one integer: walking plus crouching gives 1 | 32 = 33. The type has no Flags attribute,
  /// so a combined value such as 33 matches no declared member name.
  /// </summary>
  public enum PlayerMotionFlags {
    /// <summary>
    /// Zero has no bit set, and it is also the value an unset motion field holds.
    /// </summary>
    [pbr::OriginalName("MOTION_FLAG_NONE")] MotionFlagNone = 0,
    [pbr::OriginalName("MOTION_FLAG_WALKING")] MotionFlagWalking = 1,
    [pbr::OriginalName("MOTION_FLAG_RUNNING")] MotionFlagRunning = 2,
    [pbr::OriginalName("MOTION_FLAG_JUMPING")] MotionFlagJumping = 4,
    [pbr::OriginalName("MOTION_FLAG_SWIMMING")] MotionFlagSwimming = 8,
    [pbr::OriginalName("MOTION_FLAG_FLYING")] MotionFlagFlying = 16,
    [pbr::OriginalName("MOTION_FLAG_CROUCHING")] MotionFlagCrouching = 32,
    [pbr::OriginalName("MOTION_FLAG_GROUNDED")] MotionFlagGrounded = 64,
    [pbr::OriginalName("MOTION_FLAG_ON_FIRE")] MotionFlagOnFire = 128,
    [pbr::OriginalName("MOTION_FLAG_HURT")] MotionFlagHurt = 256,
    [pbr::OriginalName("MOTION_FLAG_AIMING")] MotionFlagAiming = 512,
    [pbr::OriginalName("MOTION_FLAG_ATTACKING")] MotionFlagAttacking = 1024,
    [pbr::OriginalName("MOTION_FLAG_DIGGING")] MotionFlagDigging = 2048,
    [pbr::OriginalName("MOTION_FLAG_USING")] MotionFlagUsing = 4096,
    [pbr::OriginalName("MOTION_FLAG_EATING")] MotionFlagEating = 8192,
    [pbr::OriginalName("MOTION_FLAG_ROW_LEFT")] MotionFlagRowLeft = 16384,
    [pbr::OriginalName("MOTION_FLAG_ROW_RIGHT")] MotionFlagRowRight = 32768,
  }

}

#endregion Designer generated code
