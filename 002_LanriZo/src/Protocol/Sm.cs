/*
 * Declares the tag that selects an envelope's payload message type, together with the status
 * values for a skin change, as generated protobuf enums. MessageType's members are declared in
 * blocks rather than in numeric order, and the numbering has gaps. Only the integer matters on the
 * wire, so moving a member within the list changes nothing. Renumbering a member changes what an
 * already-encoded envelope decodes to. A new member needs an unused number, because two members
 * sharing a number would make the tag ambiguous.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using st = global::System;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol {
  // ==========================================================================
  // Enums
  // ==========================================================================

  /// <summary>
  /// 消息类型标记。每个 tagged envelope 由这个字段决定 Payload 中的实际消息类型。
  /// </summary>
  public enum MessageType {
    /// <summary>
    /// Unspecified is 0, the default, so an envelope whose type was never set carries this value
    /// and names no payload type.
    /// </summary>
    [pbr::OriginalName("MESSAGE_TYPE_UNSPECIFIED")] Unspecified = 0,
    /// <summary>
    /// Values 1 through 42 run without gaps, from Hello down to EntityResyncRequest.
    /// </summary>
    [pbr::OriginalName("HELLO")] Hello = 1,
    [pbr::OriginalName("HELLO_ACK")] HelloAck = 2,
    [pbr::OriginalName("INTEREST_UPDATE")] InterestUpdate = 3,
    [pbr::OriginalName("CHUNK_DIGEST_REPORT")] ChunkDigestReport = 4,
    [pbr::OriginalName("CHUNK_VERDICT")] ChunkVerdict = 5,
    [pbr::OriginalName("CHUNK_RESYNC")] ChunkResync = 6,
    [pbr::OriginalName("CELL_CHANGE")] CellChange = 7,
    [pbr::OriginalName("DEBUG_SUBSCRIBE")] DebugSubscribe = 8,
    [pbr::OriginalName("DEBUG_STATE")] DebugState = 9,
    [pbr::OriginalName("BYE")] Bye = 10,
    [pbr::OriginalName("WORLD_BEGIN")] WorldBegin = 11,
    [pbr::OriginalName("WORLD_CHUNK")] WorldChunk = 12,
    [pbr::OriginalName("WORLD_END")] WorldEnd = 13,
    [pbr::OriginalName("WORLD_MISSING")] WorldMissing = 14,
    [pbr::OriginalName("MAP_REQUEST")] MapRequest = 15,
    [pbr::OriginalName("MAP_STATE")] MapState = 16,
    [pbr::OriginalName("PLAYER_POSITION")] PlayerPosition = 17,
    [pbr::OriginalName("PLAYER_POSITIONS")] PlayerPositions = 18,
    [pbr::OriginalName("CLIENT_CHUNKS")] ClientChunks = 19,
    [pbr::OriginalName("CATCH_UP")] CatchUp = 20,
    [pbr::OriginalName("VERIFY_CHUNKS")] VerifyChunks = 21,
    [pbr::OriginalName("CREATURE_STATE")] CreatureState = 22,
    [pbr::OriginalName("CREATURE_RESYNC_REQUEST")] CreatureResyncRequest = 23,
    /// <summary>
    /// Request and result members mostly take adjacent numbers with the request first, for example
    /// 24 and 25 here and 40 and 41 for pickable acquire.
    /// </summary>
    [pbr::OriginalName("CELL_EDIT_REQUEST")] CellEditRequest = 24,
    [pbr::OriginalName("CELL_EDIT_RESULT")] CellEditResult = 25,
    [pbr::OriginalName("WORLD_INFO")] WorldInfo = 26,
    [pbr::OriginalName("PLAYER_PROFILE")] PlayerProfile = 27,
    [pbr::OriginalName("AVATAR_REMOVE")] AvatarRemove = 28,
    [pbr::OriginalName("AVATAR_ROSTER")] AvatarRoster = 29,
    [pbr::OriginalName("PLAYER_ACTION")] PlayerAction = 30,
    [pbr::OriginalName("PLAYER_EQUIPMENT")] PlayerEquipment = 31,
    [pbr::OriginalName("PLAYER_INVENTORY")] PlayerInventory = 32,
    [pbr::OriginalName("PLAYER_MOTION_STATE")] PlayerMotionState = 33,
    [pbr::OriginalName("EXPLOSION_EVENT")] ExplosionEvent = 34,
    [pbr::OriginalName("EXPLOSION_REQUEST")] ExplosionRequest = 35,
    [pbr::OriginalName("EXPLOSION_RESULT")] ExplosionResult = 36,
    [pbr::OriginalName("PLAYER_DAMAGED")] PlayerDamaged = 37,
    [pbr::OriginalName("ENTITY_STATE")] EntityState = 38,
    [pbr::OriginalName("ENTITY_SNAPSHOT")] EntitySnapshot = 39,
    [pbr::OriginalName("PICKABLE_ACQUIRE_REQUEST")] PickableAcquireRequest = 40,
    [pbr::OriginalName("PICKABLE_ACQUIRE_RESULT")] PickableAcquireResult = 41,
    /// <summary>
    /// At 42, this ends the first contiguous block; no member uses 44 through 49.
    /// </summary>
    [pbr::OriginalName("ENTITY_RESYNC_REQUEST")] EntityResyncRequest = 42,
    /// <summary>
    /// Numbering jumps to 50 here, and 50 through 54 cover the drop, projectile and weapon-fire
    /// members.
    /// </summary>
    [pbr::OriginalName("PICKABLE_DROP_REQUEST")] PickableDropRequest = 50,
    [pbr::OriginalName("PICKABLE_DROP_RESULT")] PickableDropResult = 51,
    [pbr::OriginalName("PROJECTILE_FIRE_REQUEST")] ProjectileFireRequest = 52,
    [pbr::OriginalName("PROJECTILE_FIRE_RESULT")] ProjectileFireResult = 53,
    [pbr::OriginalName("WEAPON_FIRE_EVENT")] WeaponFireEvent = 54,
    /// <summary>
    /// BurnAwayEffect is 43 and fills the slot after 42, even though it is declared after 54;
    /// declaration order has no effect on the value.
    /// </summary>
    [pbr::OriginalName("BURN_AWAY_EFFECT")] BurnAwayEffect = 43,
    /// <summary>
    /// No member uses 55 through 59. This block runs from 60 to 81 without gaps.
    /// </summary>
    [pbr::OriginalName("BLOCK_USE_REQUEST")] BlockUseRequest = 60,
    [pbr::OriginalName("BLOCK_USE_RESULT")] BlockUseResult = 61,
    [pbr::OriginalName("CONTAINER_STATE")] ContainerState = 62,
    [pbr::OriginalName("CONTAINER_EDIT_REQUEST")] ContainerEditRequest = 63,
    [pbr::OriginalName("CONTAINER_EDIT_RESULT")] ContainerEditResult = 64,
    [pbr::OriginalName("PISTON_MOVE_EVENT")] PistonMoveEvent = 65,
    [pbr::OriginalName("PISTON_MOVE_END")] PistonMoveEnd = 66,
    [pbr::OriginalName("CAMPFIRE_EXTINGUISH_EVENT")] CampfireExtinguishEvent = 67,
    [pbr::OriginalName("REMOTE_ACTION_SOUND")] RemoteActionSound = 68,
    [pbr::OriginalName("PICKUP_SOUND_EVENT")] PickupSoundEvent = 69,
    [pbr::OriginalName("FURNACE_STATE")] FurnaceState = 70,
    [pbr::OriginalName("WATER_SPLASH_EVENT")] WaterSplashEvent = 71,
    [pbr::OriginalName("EDITABLE_EDIT_REQUEST")] EditableEditRequest = 72,
    [pbr::OriginalName("EDITABLE_EDIT_RESULT")] EditableEditResult = 73,
    [pbr::OriginalName("EDITABLE_STATE")] EditableState = 74,
    [pbr::OriginalName("PLAYER_SKIN_ASSET")] PlayerSkinAsset = 75,
    [pbr::OriginalName("PLAYER_SKIN_CHANGED")] PlayerSkinChanged = 76,
    [pbr::OriginalName("FURNITURE_DESIGN_REQUEST")] FurnitureDesignRequest = 77,
    [pbr::OriginalName("FURNITURE_DESIGN_RESULT")] FurnitureDesignResult = 78,
    [pbr::OriginalName("FURNITURE_DESIGN_STATE")] FurnitureDesignState = 79,
    [pbr::OriginalName("FURNITURE_DESIGN_SYNC_REQUEST")] FurnitureDesignSyncRequest = 80,
    [pbr::OriginalName("FURNITURE_CONTENT_STATE")] FurnitureContentState = 81,
    /// <summary>
    /// Numbering jumps to 120, and the furniture, sign, editable-item and circuit members run
    /// contiguously up to 144. Values 82 through 119 are declared further down.
    /// </summary>
    [pbr::OriginalName("FURNITURE_LIBRARY_REQUEST")] FurnitureLibraryRequest = 120,
    [pbr::OriginalName("FURNITURE_LIBRARY_RESULT")] FurnitureLibraryResult = 121,
    [pbr::OriginalName("FURNITURE_POLICY_STATE")] FurniturePolicyState = 122,
    [pbr::OriginalName("SIGN_STATE")] SignState = 123,
    [pbr::OriginalName("SIGN_SYNC_REQUEST")] SignSyncRequest = 124,
    [pbr::OriginalName("SIGN_EDIT_REQUEST")] SignEditRequest = 125,
    [pbr::OriginalName("SIGN_EDIT_RESULT")] SignEditResult = 126,
    [pbr::OriginalName("EDITABLE_ITEM_STATE")] EditableItemState = 127,
    [pbr::OriginalName("EDITABLE_ITEM_SYNC_REQUEST")] EditableItemSyncRequest = 128,
    [pbr::OriginalName("EDITABLE_ITEM_EDIT_REQUEST")] EditableItemEditRequest = 129,
    [pbr::OriginalName("EDITABLE_ITEM_EDIT_RESULT")] EditableItemEditResult = 130,
    [pbr::OriginalName("CIRCUIT_ATTACH")] CircuitAttach = 131,
    [pbr::OriginalName("CIRCUIT_ATTACHED")] CircuitAttached = 132,
    [pbr::OriginalName("CIRCUIT_CLOCK")] CircuitClock = 133,
    [pbr::OriginalName("CIRCUIT_EVENT_REQUEST")] CircuitEventRequest = 134,
    [pbr::OriginalName("CIRCUIT_EVENT_BATCH")] CircuitEventBatch = 135,
    [pbr::OriginalName("CIRCUIT_SNAPSHOT_REQUEST")] CircuitSnapshotRequest = 136,
    [pbr::OriginalName("CIRCUIT_SNAPSHOT_PART")] CircuitSnapshotPart = 137,
    [pbr::OriginalName("CIRCUIT_HASH_REPORT")] CircuitHashReport = 138,
    [pbr::OriginalName("CIRCUIT_REPAIR_BARRIER")] CircuitRepairBarrier = 139,
    [pbr::OriginalName("CIRCUIT_REPAIR_APPLIED")] CircuitRepairApplied = 140,
    [pbr::OriginalName("CIRCUIT_OPERATION_RESULT")] CircuitOperationResult = 141,
    [pbr::OriginalName("CIRCUIT_SYNC_BATCH")] CircuitSyncBatch = 142,
    [pbr::OriginalName("CIRCUIT_TICKET_REQUEST")] CircuitTicketRequest = 143,
    [pbr::OriginalName("CIRCUIT_TICKET_RESPONSE")] CircuitTicketResponse = 144,
    /// <summary>
    /// This block continues at 147, because 145 and 146 are given to the telemetry members declared
    /// later.
    /// </summary>
    [pbr::OriginalName("CIRCUIT_SCOPE_SNAPSHOT")] CircuitScopeSnapshot = 147,
    [pbr::OriginalName("CIRCUIT_HASH_CHECKPOINT")] CircuitHashCheckpoint = 148,
    /// <summary>
    /// Value 149, skipped just above, is taken by Kicked near the end of the list.
    /// </summary>
    [pbr::OriginalName("SIGN_TRIGGER_EVENT")] SignTriggerEvent = 150,
    /// <summary>
    /// Numbering returns to 82 here. The chat, voice, stats, vitals and combat members run from 82
    /// to 99 without gaps.
    /// </summary>
    [pbr::OriginalName("CHAT_SEND_REQUEST")] ChatSendRequest = 82,
    [pbr::OriginalName("CHAT_MESSAGE")] ChatMessage = 83,
    [pbr::OriginalName("CHAT_REJECTED")] ChatRejected = 84,
    [pbr::OriginalName("VOICE_PACKET")] VoicePacket = 85,
    [pbr::OriginalName("VOICE_STATE")] VoiceState = 86,
    [pbr::OriginalName("VOICE_ROSTER")] VoiceRoster = 87,
    [pbr::OriginalName("VOICE_MUTE_REQUEST")] VoiceMuteRequest = 88,
    [pbr::OriginalName("VOICE_MUTE_RESULT")] VoiceMuteResult = 89,
    [pbr::OriginalName("VOICE_CONTROL")] VoiceControl = 90,
    [pbr::OriginalName("PLAYER_STATS_SNAPSHOT")] PlayerStatsSnapshot = 91,
    [pbr::OriginalName("PLAYER_STATS_DELTA")] PlayerStatsDelta = 92,
    [pbr::OriginalName("AMBIENT_SOUNDS_STATE")] AmbientSoundsState = 93,
    [pbr::OriginalName("LOCAL_PLAYER_SLOTS")] LocalPlayerSlots = 94,
    [pbr::OriginalName("PLAYER_VITALS_REPORT")] PlayerVitalsReport = 95,
    [pbr::OriginalName("PLAYER_VITALS_EVENTS")] PlayerVitalsEvents = 96,
    [pbr::OriginalName("MELEE_ATTACK_REQUEST")] MeleeAttackRequest = 97,
    [pbr::OriginalName("MELEE_ATTACK_RESULT")] MeleeAttackResult = 98,
    [pbr::OriginalName("COMBAT_RNG_SYNC")] CombatRngSync = 99,
    /// <summary>
    /// No member uses 100. The respawn, wake, sleep, self-damage, profile-sync and effect members
    /// take 101 through 109.
    /// </summary>
    [pbr::OriginalName("PLAYER_RESPAWN_REQUEST")] PlayerRespawnRequest = 101,
    [pbr::OriginalName("PLAYER_RESPAWN_RESULT")] PlayerRespawnResult = 102,
    [pbr::OriginalName("PLAYER_WAKE_REQUEST")] PlayerWakeRequest = 103,
    [pbr::OriginalName("PLAYER_SLEEP_REQUEST")] PlayerSleepRequest = 104,
    [pbr::OriginalName("PLAYER_SLEEP_RESULT")] PlayerSleepResult = 105,
    [pbr::OriginalName("PLAYER_SELF_DAMAGE_REQUEST")] PlayerSelfDamageRequest = 106,
    [pbr::OriginalName("PLAYER_SELF_DAMAGE_RESULT")] PlayerSelfDamageResult = 107,
    [pbr::OriginalName("PLAYER_PROFILE_SYNC")] PlayerProfileSync = 108,
    [pbr::OriginalName("PLAYER_EFFECT_EVENTS")] PlayerEffectEvents = 109,
    /// <summary>
    /// No member uses 110. The members from here through BlockDestroyEffect take 111 through 119.
    /// </summary>
    [pbr::OriginalName("PROJECTILE_HIT_EVENT")] ProjectileHitEvent = 111,
    [pbr::OriginalName("WORLD_CONTROL_REQUEST")] WorldControlRequest = 112,
    [pbr::OriginalName("WORLD_CONTROL_RESULT")] WorldControlResult = 113,
    [pbr::OriginalName("MOUNT_REQUEST")] MountRequest = 114,
    [pbr::OriginalName("MOUNT_STATE")] MountState = 115,
    [pbr::OriginalName("PLAYER_SPAWN")] PlayerSpawn = 116,
    /// <summary>
    /// Ping and Pong take the adjacent values 117 and 118.
    /// </summary>
    [pbr::OriginalName("PING")] Ping = 117,
    [pbr::OriginalName("PONG")] Pong = 118,
    [pbr::OriginalName("BLOCK_DESTROY_EFFECT")] BlockDestroyEffect = 119,
    /// <summary>
    /// Values 178 to 180 are the highest in the enum, and no member uses 156 through 177.
    /// </summary>
    [pbr::OriginalName("TOP_LAYER_DIGEST_REPORT")] TopLayerDigestReport = 178,
    [pbr::OriginalName("TOP_LAYER_DIGEST_VERDICT")] TopLayerDigestVerdict = 179,
    [pbr::OriginalName("MODULE_LOG_CONTROL")] ModuleLogControl = 180,
    /// <summary>
    /// Values 151 through 154 fill the range between SignTriggerEvent at 150 and HostShutdown at
    /// 155.
    /// </summary>
    [pbr::OriginalName("TERRAIN_DIAGNOSTIC_CONTROL")] TerrainDiagnosticControl = 151,
    [pbr::OriginalName("TERRAIN_DIAGNOSTIC_REPORT")] TerrainDiagnosticReport = 152,
    [pbr::OriginalName("TOP_LAYER_MISMATCH_REPORT")] TopLayerMismatchReport = 153,
    [pbr::OriginalName("TOP_LAYER_FIX")] TopLayerFix = 154,
    /// <summary>
    /// These members fill 145 and 146, which the circuit block left open.
    /// </summary>
    [pbr::OriginalName("CLIENT_RUNTIME_TELEMETRY")] ClientRuntimeTelemetry = 145,
    [pbr::OriginalName("LIVE_MAP_TELEMETRY")] LiveMapTelemetry = 146,
    [pbr::OriginalName("KICKED")] Kicked = 149,
    /// <summary>
    /// At 155 this is the last member declared. Across the whole list, every value from 1 to 180
    /// appears at most once.
    /// </summary>
    [pbr::OriginalName("HOST_SHUTDOWN")] HostShutdown = 155,
  }

  /// <summary>
  /// 皮肤状态。
  /// </summary>
  public enum SkinChangeStatus {
    /// <summary>
    /// Pending is 0, so a skin-change message with no status set reads as Pending rather than as
    /// Accepted or Rejected.
    /// </summary>
    [pbr::OriginalName("SKIN_CHANGE_STATUS_PENDING")] Pending = 0,
    [pbr::OriginalName("SKIN_CHANGE_STATUS_ACCEPTED")] Accepted = 1,
    [pbr::OriginalName("SKIN_CHANGE_STATUS_REJECTED")] Rejected = 2,
    /// <summary>
    /// Missing (3) is a separate outcome from Rejected (2) and has its own wire value.
    /// </summary>
    [pbr::OriginalName("SKIN_CHANGE_STATUS_MISSING")] Missing = 3,
  }

}

#endregion Designer generated code
