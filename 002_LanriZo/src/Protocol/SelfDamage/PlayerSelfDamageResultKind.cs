/*
 * Protobuf enum for a player self-damage result, numbered like the respawn result (0 unset, 1
 * Accepted, 2 Rejected), with OriginalName keeping each proto value name.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.SelfDamage {

  #region Enums
  public enum PlayerSelfDamageResultKind {
    [pbr::OriginalName("PLAYER_SELF_DAMAGE_RESULT_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PLAYER_SELF_DAMAGE_RESULT_KIND_ACCEPTED")] Accepted = 1,
    [pbr::OriginalName("PLAYER_SELF_DAMAGE_RESULT_KIND_REJECTED")] Rejected = 2,
  }

  #endregion

}

#endregion Designer generated code
