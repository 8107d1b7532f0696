/*
 * Lists the three operations a creature message can carry, as generated protobuf enum members
 * whose integers are their wire values.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using st = global::System;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Creature {
  /// <summary>
  /// 生物动作类型
  /// </summary>
  public enum CreatureAction {
    /// <summary>
    /// Add is 0, the enum default, so a creature message with no action set decodes as Add.
    /// </summary>
    [pbr::OriginalName("CREATURE_ACTION_ADD")] Add = 0,
    [pbr::OriginalName("CREATURE_ACTION_UPDATE")] Update = 1,
    [pbr::OriginalName("CREATURE_ACTION_REMOVE")] Remove = 2,
  }

}

#endregion Designer generated code
