/*
 * Protobuf enums for player vitals: effect kinds, sleep results and vital events, each with an
 * Unspecified member at zero that an unset proto3 field decodes to.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Vitals {

  #region Enums
  public enum PlayerEffectKind {
    /// <summary>
    /// Effects come in pairs per condition: 1 and 2 for flu, 3 and 4 for sickness, and 5 and 6 for
    /// fire.
    /// </summary>
    [pbr::OriginalName("PLAYER_EFFECT_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PLAYER_EFFECT_KIND_FLU_COUGH")] FluCough = 1,
    [pbr::OriginalName("PLAYER_EFFECT_KIND_FLU_SNEEZE")] FluSneeze = 2,
    [pbr::OriginalName("PLAYER_EFFECT_KIND_SICKNESS_NAUSEA")] SicknessNausea = 3,
    [pbr::OriginalName("PLAYER_EFFECT_KIND_SICKNESS_PUKE")] SicknessPuke = 4,
    [pbr::OriginalName("PLAYER_EFFECT_KIND_FIRE_IGNITE")] FireIgnite = 5,
    [pbr::OriginalName("PLAYER_EFFECT_KIND_FIRE_EXTINGUISH")] FireExtinguish = 6,
  }

  public enum PlayerSleepResultKind {
    [pbr::OriginalName("PLAYER_SLEEP_RESULT_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PLAYER_SLEEP_RESULT_KIND_ACCEPTED")] Accepted = 1,
    [pbr::OriginalName("PLAYER_SLEEP_RESULT_KIND_REJECTED")] Rejected = 2,
  }

  /// <summary>
  /// The value names lack this enum's PLAYER_VITAL_EVENT_KIND_ prefix, so Google.Protobuf keeps the
  /// whole name, which gives members such as PlayerVitalEventDeath rather than Death.
  /// </summary>
  public enum PlayerVitalEventKind {
    [pbr::OriginalName("PLAYER_VITAL_EVENT_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PLAYER_VITAL_EVENT_DEATH")] PlayerVitalEventDeath = 1,
    [pbr::OriginalName("PLAYER_VITAL_EVENT_RESPAWN")] PlayerVitalEventRespawn = 2,
  }

  #endregion

}

#endregion Designer generated code
