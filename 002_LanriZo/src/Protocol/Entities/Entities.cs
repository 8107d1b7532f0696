/*
 * Defines generated protobuf enums for entity operations, the origin of an item drop, and the way
 * a projectile was fired. Each member's integer is the value sent on the wire.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using st = global::System;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Entities {
  /// <summary>
  /// 实体动作种类。
  /// </summary>
  public enum EntityAction {
    /// <summary>
    /// Add is 0, so an entity message whose action is left unset decodes as Add.
    /// </summary>
    [pbr::OriginalName("ENTITY_ACTION_ADD")] Add = 0,
    [pbr::OriginalName("ENTITY_ACTION_UPDATE")] Update = 1,
    [pbr::OriginalName("ENTITY_ACTION_REMOVE")] Remove = 2,
  }

  /// <summary>
  /// 掉落源：来自输入热键还是 UI 按钮。
  /// </summary>
  public enum DropSource {
    /// <summary>
    /// Input is 0 and therefore the drop source for any message that leaves it unset.
    /// </summary>
    [pbr::OriginalName("DROP_SOURCE_INPUT")] Input = 0,
    [pbr::OriginalName("DROP_SOURCE_UI")] Ui = 1,
  }

  /// <summary>
  /// 投射物发射类型
  /// </summary>
  public enum ProjectileFireKind {
    [pbr::OriginalName("PROJECTILE_FIRE_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PROJECTILE_FIRE_KIND_THROWABLE")] Throwable = 1,
    /// <summary>
    /// These numbers differ from HeldItemAimKind: Bow is 2 here but 1 there, and Musket is 4 here
    /// but 3 there, so a plain integer cast between the two enums changes the meaning.
    /// </summary>
    [pbr::OriginalName("PROJECTILE_FIRE_KIND_BOW")] Bow = 2,
    [pbr::OriginalName("PROJECTILE_FIRE_KIND_CROSSBOW")] Crossbow = 3,
    [pbr::OriginalName("PROJECTILE_FIRE_KIND_MUSKET")] Musket = 4,
  }

}

#endregion Designer generated code
