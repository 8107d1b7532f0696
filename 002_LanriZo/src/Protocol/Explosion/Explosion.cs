/*
 * Defines generated protobuf enums for the kind of an explosion and the subtype of a request to
 * cause one. The members' integers are their wire values, and the two enums are numbered
 * independently.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using st = global::System;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Explosion {
  /// <summary>
  /// 爆炸种类
  /// </summary>
  public enum ExplosionKind {
    /// <summary>
    /// Unspecified is 0, the value an explosion message holds when its kind is never set.
    /// </summary>
    [pbr::OriginalName("EXPLOSION_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("EXPLOSION_KIND_BLOCK")] Block = 1,
    [pbr::OriginalName("EXPLOSION_KIND_CHAIN")] Chain = 2,
    [pbr::OriginalName("EXPLOSION_KIND_THROWABLE")] Throwable = 3,
    [pbr::OriginalName("EXPLOSION_KIND_FIREWORK")] Firework = 4,
    [pbr::OriginalName("EXPLOSION_KIND_KEG")] Keg = 5,
    [pbr::OriginalName("EXPLOSION_KIND_DETONATOR")] Detonator = 6,
    [pbr::OriginalName("EXPLOSION_KIND_LIGHTNING")] Lightning = 7,
  }

  /// <summary>
  /// 爆炸请求的子类型
  /// </summary>
  public enum ExplosionRequestKind {
    /// <summary>
    /// Ignite and Throw follow as 1 and 2. Throw is 2 here while ExplosionKind.Throwable is 3, so
    /// the two enums do not line up by number.
    /// </summary>
    [pbr::OriginalName("EXPLOSION_REQUEST_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("EXPLOSION_REQUEST_KIND_IGNITE")] Ignite = 1,
    [pbr::OriginalName("EXPLOSION_REQUEST_KIND_THROW")] Throw = 2,
  }

}

#endregion Designer generated code
