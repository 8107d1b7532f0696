#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using st = global::System;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Melee {
  /// <summary>
  /// 近战攻击目标类型。
  /// </summary>
  public enum MeleeTargetKind {
    /// <summary>
    /// 未知目标——仅挥空振。
    /// </summary>
    [pbr::OriginalName("MELEE_TARGET_NONE")] MeleeTargetNone = 0,
    /// <summary>
    /// 怪物目标（target_id = EntityId）。
    /// </summary>
    [pbr::OriginalName("MELEE_TARGET_CREATURE")] MeleeTargetCreature = 1,
    /// <summary>
    /// 玩家目标（target_id = LocalPlayerId）。
    /// </summary>
    [pbr::OriginalName("MELEE_TARGET_AVATAR")] MeleeTargetAvatar = 2,
  }

}

#endregion Designer generated code
