/*
 * Protobuf enum reporting a player respawn result: Unspecified at zero is what proto3 yields for
 * an unset field, so only Accepted and Rejected are explicit answers.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Respawn {

  #region Enums
  public enum PlayerRespawnResultKind {
    [pbr::OriginalName("PLAYER_RESPAWN_RESULT_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PLAYER_RESPAWN_RESULT_KIND_ACCEPTED")] Accepted = 1,
    [pbr::OriginalName("PLAYER_RESPAWN_RESULT_KIND_REJECTED")] Rejected = 2,
  }

  #endregion

}

#endregion Designer generated code
