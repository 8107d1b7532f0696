/*
 * Protobuf enum naming the kinds of moving block, where each OriginalName attribute keeps the
 * proto value name that Google.Protobuf reflection and JSON formatting use for that number.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Piston {

  #region Enums
  public enum MovingBlockKind {
    [pbr::OriginalName("MOVING_BLOCK_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("MOVING_BLOCK_KIND_PISTON")] Piston = 1,
    [pbr::OriginalName("MOVING_BLOCK_KIND_COLLAPSING")] Collapsing = 2,
  }

  #endregion

}

#endregion Designer generated code
