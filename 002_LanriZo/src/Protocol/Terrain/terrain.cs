/*
 * Protobuf enums for terrain sync messages: chunk set mode, catch-up phase, chunk digest verdict,
 * and top-layer digest kind and status. In proto3 an absent field decodes as zero, so Delta,
 * Request, NotReady, Initial and Pending are what a receiver sees when the field is missing.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Terrain {

  #region Enums
  public enum ChunkSetMode {
    [pbr::OriginalName("CHUNK_SET_MODE_DELTA")] Delta = 0,
    [pbr::OriginalName("CHUNK_SET_MODE_FULL_SET")] FullSet = 1,
  }

  /// <summary>
  /// Numbered the same as CatchUpStage, member for member, so a cast between the two keeps each
  /// stage.
  /// </summary>
  public enum CatchUpPhase {
    [pbr::OriginalName("CATCH_UP_PHASE_REQUEST")] Request = 0,
    [pbr::OriginalName("CATCH_UP_PHASE_BEGIN")] Begin = 1,
    [pbr::OriginalName("CATCH_UP_PHASE_BARRIER")] Barrier = 2,
    [pbr::OriginalName("CATCH_UP_PHASE_REJECTED")] Rejected = 3,
    [pbr::OriginalName("CATCH_UP_PHASE_APPLIED")] Applied = 4,
  }

  public enum ChunkDigestVerdict {
    [pbr::OriginalName("CHUNK_DIGEST_VERDICT_NOT_READY")] NotReady = 0,
    [pbr::OriginalName("CHUNK_DIGEST_VERDICT_MATCH")] Match = 1,
    [pbr::OriginalName("CHUNK_DIGEST_VERDICT_MISMATCH")] Mismatch = 2,
  }

  public enum TopLayerDigestKind {
    [pbr::OriginalName("TOP_LAYER_DIGEST_KIND_INITIAL")] Initial = 0,
    [pbr::OriginalName("TOP_LAYER_DIGEST_KIND_CONFIRMATION")] Confirmation = 1,
  }

  public enum TopLayerDigestStatus {
    [pbr::OriginalName("TOP_LAYER_DIGEST_STATUS_PENDING")] Pending = 0,
    [pbr::OriginalName("TOP_LAYER_DIGEST_STATUS_CONFIRMED")] Confirmed = 1,
    /// <summary>
    /// NotReady is 2 here but 0 in ChunkDigestVerdict, so values of the two enums cannot be cast
    /// into each other.
    /// </summary>
    [pbr::OriginalName("TOP_LAYER_DIGEST_STATUS_NOT_READY")] NotReady = 2,
  }

  #endregion

}

#endregion Designer generated code
