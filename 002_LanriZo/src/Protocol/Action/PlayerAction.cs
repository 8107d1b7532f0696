using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Action {

  /// <summary>
  /// One atomic change a client observed locally. The server stores these
  /// verbatim and re-broadcasts them; recipients replay the variant that
  /// matches their own role (first-person vs observer).
  ///
  /// Self-describing fields (kind, slot, value, count) are inline. Anything
  /// that genuinely needs richer data lives in the `ext` bytes blob whose
  /// schema is keyed by `kind` and versioned per kind. New action kinds add
  /// a new enum value plus a new ext schema; consumers that don't recognize
  /// the kind ignore both and inherit whatever `EntityState` will reconcile
  /// on the next tick.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class PlayerAction : pb::IMessage<PlayerAction>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<PlayerAction> _parser = new pb::MessageParser<PlayerAction>(() => new PlayerAction());
    private pb::UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static pb::MessageParser<PlayerAction> Parser { get { return _parser; } }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::LanriZo.Protocol.Action.ActionReflection.Descriptor.MessageTypes[0]; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public PlayerAction() {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public PlayerAction(PlayerAction other) : this() {
      clientId_ = other.clientId_;
      sequence_ = other.sequence_;
      serverTick_ = other.serverTick_;
      kind_ = other.kind_;
      swingPhase_ = other.swingPhase_;
      sustained_ = other.sustained_;
      activeSlotIndex_ = other.activeSlotIndex_;
      itemValue_ = other.itemValue_;
      itemCount_ = other.itemCount_;
      hasAim_ = other.hasAim_;
      aimOrigin_ = other.aimOrigin_ != null ? other.aimOrigin_.Clone() : null;
      aimDirection_ = other.aimDirection_ != null ? other.aimDirection_.Clone() : null;
      hasCell_ = other.hasCell_;
      cellX_ = other.cellX_;
      cellY_ = other.cellY_;
      cellZ_ = other.cellZ_;
      cellFace_ = other.cellFace_;
      digProgress_ = other.digProgress_;
      hasPosition_ = other.hasPosition_;
      position_ = other.position_ != null ? other.position_.Clone() : null;
      hasVelocity_ = other.hasVelocity_;
      velocity_ = other.velocity_ != null ? other.velocity_.Clone() : null;
      ext_ = other.ext_;
      custom_ = other.custom_ != null ? other.custom_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public PlayerAction Clone() {
      return new PlayerAction(this);
    }

    /// <summary>Field number for the "client_id" field.</summary>
    public const int ClientIdFieldNumber = 1;
    private int clientId_;
    /// <summary>
    /// === Header (required on all variants) ===
    /// Which player performed this action.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int ClientId {
      get { return clientId_; }
      set {
        clientId_ = value;
      }
    }

    /// <summary>Field number for the "sequence" field.</summary>
    public const int SequenceFieldNumber = 2;
    private int sequence_;
    /// <summary>
    /// Monotonic per-client sequence number, used to de-dupe re-broadcast
    /// deliveries and to anchor reconciliation.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int Sequence {
      get { return sequence_; }
      set {
        sequence_ = value;
      }
    }

    /// <summary>Field number for the "server_tick" field.</summary>
    public const int ServerTickFieldNumber = 3;
    private int serverTick_;
    /// <summary>
    /// Authoritative server-side tick stamp (assigned by whoever processes the
    /// action last; clients send 0 and the relay/world fills this in).
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int ServerTick {
      get { return serverTick_; }
      set {
        serverTick_ = value;
      }
    }

    /// <summary>Field number for the "kind" field.</summary>
    public const int KindFieldNumber = 4;
    private PlayerActionKind kind_;
    /// <summary>
    /// === Discriminator ===
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public PlayerActionKind Kind {
      get { return kind_; }
      set {
        kind_ = value;
      }
    }

    /// <summary>Field number for the "swing_phase" field.</summary>
    public const int SwingPhaseFieldNumber = 5;
    private float swingPhase_;
    /// <summary>
    /// === Animation primitives ===
    /// Swing progress: 0..1. For ATTACK / USE / DIG, hit timing is determined
    /// by the receiver mirroring this phase (e.g. > 0.4 = apply). For ambient
    /// swings (pickUpPetals etc.) the receiver loops the animation while
    /// `sustained` is true and stops when it goes false.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public float SwingPhase {
      get { return swingPhase_; }
      set {
        swingPhase_ = value;
      }
    }

    /// <summary>Field number for the "sustained" field.</summary>
    public const int SustainedFieldNumber = 6;
    private bool sustained_;
    /// <summary>
    /// True if the source is still performing the animation this tick.
    /// Receivers use this together with `kind` to keep looping animation
    /// frames without needing a separate "start/stop" message pair.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Sustained {
      get { return sustained_; }
      set {
        sustained_ = value;
      }
    }

    /// <summary>Field number for the "active_slot_index" field.</summary>
    public const int ActiveSlotIndexFieldNumber = 7;
    private int activeSlotIndex_;
    /// <summary>
    /// === Item / inventory ===
    /// 0..9. Required on USE_ITEM_ON_SELF; optional for others (e.g. mid-swing
    /// the player might switch slots in first-person but other players still
    /// see the original slot for the duration of the swing).
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int ActiveSlotIndex {
      get { return activeSlotIndex_; }
      set {
        activeSlotIndex_ = value;
      }
    }

    /// <summary>Field number for the "item_value" field.</summary>
    public const int ItemValueFieldNumber = 8;
    private int itemValue_;
    /// <summary>
    /// The Value23 (item type id) of the item to model on the arm.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int ItemValue {
      get { return itemValue_; }
      set {
        itemValue_ = value;
      }
    }

    /// <summary>Field number for the "item_count" field.</summary>
    public const int ItemCountFieldNumber = 9;
    private int itemCount_;
    /// <summary>
    /// Stack count to display (defaults to 1 if 0).
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int ItemCount {
      get { return itemCount_; }
      set {
        itemCount_ = value;
      }
    }

    /// <summary>Field number for the "has_aim" field.</summary>
    public const int HasAimFieldNumber = 10;
    private bool hasAim_;
    /// <summary>
    /// === Aim ray ===
    /// True iff the aim fields are populated. The aim ray is the player's
    /// intended attack/interaction direction captured *before* the swing
    /// applied impulse/velocity changes. Receivers use it to reconstruct
    /// the exact hit ray for ranged weapons (bow, etc.) without recomputing
    /// from the corrected `position`. Independent of `hasCell` /
    /// `hasPosition` / `hasVelocity`: any of those may be false while
    /// `hasAim` is true.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasAim {
      get { return hasAim_; }
      set {
        hasAim_ = value;
      }
    }

    /// <summary>Field number for the "aim_origin" field.</summary>
    public const int AimOriginFieldNumber = 11;
    private global::LanriZo.Protocol.Position.Vec3 aimOrigin_;
    /// <summary>
    /// Ray origin (typically `ComponentCrosshair.AttackHitTestPlaneHit`,
    /// i.e. the point on the camera forward plane).
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public global::LanriZo.Protocol.Position.Vec3 AimOrigin {
      get { return aimOrigin_; }
      set {
        aimOrigin_ = value;
      }
    }

    /// <summary>Field number for the "aim_direction" field.</summary>
    public const int AimDirectionFieldNumber = 12;
    private global::LanriZo.Protocol.Position.Vec3 aimDirection_;
    /// <summary>
    /// Ray direction (the player head pitch/yaw forward direction).
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public global::LanriZo.Protocol.Position.Vec3 AimDirection {
      get { return aimDirection_; }
      set {
        aimDirection_ = value;
      }
    }

    /// <summary>Field number for the "has_cell" field.</summary>
    public const int HasCellFieldNumber = 13;
    private bool hasCell_;
    /// <summary>
    /// === Cell targeting (DIG / PLACE) ===
    /// True iff cell_x/y/z were resolved by the sender at swing-hit time.
    /// When false the receiver should re-raycast using the other targeting
    /// hints (originally intended; not currently re-raycast — kept false in
    /// practice for safety). DIG and PLACE both depend on this being true.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasCell {
      get { return hasCell_; }
      set {
        hasCell_ = value;
      }
    }

    /// <summary>Field number for the "cell_x" field.</summary>
    public const int CellXFieldNumber = 14;
    private int cellX_;
    /// <summary>
    /// Cell coordinates of the block being targeted.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CellX {
      get { return cellX_; }
      set {
        cellX_ = value;
      }
    }

    /// <summary>Field number for the "cell_y" field.</summary>
    public const int CellYFieldNumber = 15;
    private int cellY_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CellY {
      get { return cellY_; }
      set {
        cellY_ = value;
      }
    }

    /// <summary>Field number for the "cell_z" field.</summary>
    public const int CellZFieldNumber = 16;
    private int cellZ_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CellZ {
      get { return cellZ_; }
      set {
        cellZ_ = value;
      }
    }

    /// <summary>Field number for the "cell_face" field.</summary>
    public const int CellFaceFieldNumber = 17;
    private int cellFace_;
    /// <summary>
    /// Face index of the targeted cell (0..5: +X, -X, +Y, -Y, +Z, -Z). Only
    /// meaningful for PLACE.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CellFace {
      get { return cellFace_; }
      set {
        cellFace_ = value;
      }
    }

    /// <summary>Field number for the "dig_progress" field.</summary>
    public const int DigProgressFieldNumber = 18;
    private float digProgress_;
    /// <summary>
    /// Dig progress in [0..1], only meaningful for DIG. Receivers can use
    /// this to drive long-running mining-beam visuals.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public float DigProgress {
      get { return digProgress_; }
      set {
        digProgress_ = value;
      }
    }

    /// <summary>Field number for the "has_position" field.</summary>
    public const int HasPositionFieldNumber = 19;
    private bool hasPosition_;
    /// <summary>
    /// === State correction ===
    /// True iff `position` is populated as an action-driven snap. Stationary
    /// digging and block placement no longer carry `position`; the server
    /// keeps its authoritative state and synthesizes proximity-LOD snapshots.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasPosition {
      get { return hasPosition_; }
      set {
        hasPosition_ = value;
      }
    }

    /// <summary>Field number for the "position" field.</summary>
    public const int PositionFieldNumber = 20;
    private global::LanriZo.Protocol.Position.Vec3 position_;
    /// <summary>
    /// New absolute position of the player's feet (matches ComponentBody
    /// .Position semantics on the sender). This is an action-driven snap, not
    /// a stand-in for stationary dig/place interactions.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public global::LanriZo.Protocol.Position.Vec3 Position {
      get { return position_; }
      set {
        position_ = value;
      }
    }

    /// <summary>Field number for the "has_velocity" field.</summary>
    public const int HasVelocityFieldNumber = 21;
    private bool hasVelocity_;
    /// <summary>
    /// True iff `velocity` is populated as an absolute snap. Movement-action
    /// teleports use this; they should not imply a followup `PlayerState` frame.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasVelocity {
      get { return hasVelocity_; }
      set {
        hasVelocity_ = value;
      }
    }

    /// <summary>Field number for the "velocity" field.</summary>
    public const int VelocityFieldNumber = 22;
    private global::LanriZo.Protocol.Position.Vec3 velocity_;
    /// <summary>
    /// New absolute velocity. Sender sets this alongside `position`; the
    /// receiver applies the snap immediately without waiting for the next
    /// physics resolve.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public global::LanriZo.Protocol.Position.Vec3 Velocity {
      get { return velocity_; }
      set {
        velocity_ = value;
      }
    }

    /// <summary>Field number for the "ext" field.</summary>
    public const int ExtFieldNumber = 100;
    private pb::ByteString ext_ = pb::ByteString.Empty;
    /// <summary>
    /// === Kind-specific payload ===
    /// Serialized proto blob whose schema is determined by `kind`. For
    /// USE_ITEM_ON_SELF this is currently unset (all needed data is inline).
    /// New action kinds typically declare their own ext message (e.g.
    /// `SmashBlockExt`, `ToggleChestExt`) and pack it here.
    /// </summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public pb::ByteString Ext {
      get { return ext_; }
      set {
        ext_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "custom" field.</summary>
    public const int CustomFieldNumber = 101;
    private global::Google.Protobuf.WellKnownTypes.Any custom_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Any Custom {
      get { return custom_; }
      set {
        custom_ = value;
      }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as PlayerAction);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(PlayerAction other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (ClientId != other.ClientId) return false;
      if (Sequence != other.Sequence) return false;
      if (ServerTick != other.ServerTick) return false;
      if (Kind != other.Kind) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(SwingPhase, other.SwingPhase)) return false;
      if (Sustained != other.Sustained) return false;
      if (ActiveSlotIndex != other.ActiveSlotIndex) return false;
      if (ItemValue != other.ItemValue) return false;
      if (ItemCount != other.ItemCount) return false;
      if (HasAim != other.HasAim) return false;
      if (!object.Equals(AimOrigin, other.AimOrigin)) return false;
      if (!object.Equals(AimDirection, other.AimDirection)) return false;
      if (HasCell != other.HasCell) return false;
      if (CellX != other.CellX) return false;
      if (CellY != other.CellY) return false;
      if (CellZ != other.CellZ) return false;
      if (CellFace != other.CellFace) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(DigProgress, other.DigProgress)) return false;
      if (HasPosition != other.HasPosition) return false;
      if (!object.Equals(Position, other.Position)) return false;
      if (HasVelocity != other.HasVelocity) return false;
      if (!object.Equals(Velocity, other.Velocity)) return false;
      if (Ext != other.Ext) return false;
      if (!object.Equals(Custom, other.Custom)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (ClientId != 0) hash ^= ClientId.GetHashCode();
      if (Sequence != 0) hash ^= Sequence.GetHashCode();
      if (ServerTick != 0) hash ^= ServerTick.GetHashCode();
      if (Kind != 0) hash ^= Kind.GetHashCode();
      if (SwingPhase != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(SwingPhase);
      if (Sustained != false) hash ^= Sustained.GetHashCode();
      if (ActiveSlotIndex != 0) hash ^= ActiveSlotIndex.GetHashCode();
      if (ItemValue != 0) hash ^= ItemValue.GetHashCode();
      if (ItemCount != 0) hash ^= ItemCount.GetHashCode();
      if (HasAim != false) hash ^= HasAim.GetHashCode();
      if (aimOrigin_ != null) hash ^= AimOrigin.GetHashCode();
      if (aimDirection_ != null) hash ^= AimDirection.GetHashCode();
      if (HasCell != false) hash ^= HasCell.GetHashCode();
      if (CellX != 0) hash ^= CellX.GetHashCode();
      if (CellY != 0) hash ^= CellY.GetHashCode();
      if (CellZ != 0) hash ^= CellZ.GetHashCode();
      if (CellFace != 0) hash ^= CellFace.GetHashCode();
      if (DigProgress != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(DigProgress);
      if (HasPosition != false) hash ^= HasPosition.GetHashCode();
      if (position_ != null) hash ^= Position.GetHashCode();
      if (HasVelocity != false) hash ^= HasVelocity.GetHashCode();
      if (velocity_ != null) hash ^= Velocity.GetHashCode();
      if (Ext.Length != 0) hash ^= Ext.GetHashCode();
      if (custom_ != null) hash ^= Custom.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (ClientId != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(ClientId);
      }
      if (Sequence != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(Sequence);
      }
      if (ServerTick != 0) {
        output.WriteRawTag(24);
        output.WriteInt32(ServerTick);
      }
      if (Kind != 0) {
        output.WriteRawTag(32);
        output.WriteEnum((int) Kind);
      }
      if (SwingPhase != 0F) {
        output.WriteRawTag(45);
        output.WriteFloat(SwingPhase);
      }
      if (Sustained != false) {
        output.WriteRawTag(48);
        output.WriteBool(Sustained);
      }
      if (ActiveSlotIndex != 0) {
        output.WriteRawTag(56);
        output.WriteInt32(ActiveSlotIndex);
      }
      if (ItemValue != 0) {
        output.WriteRawTag(64);
        output.WriteInt32(ItemValue);
      }
      if (ItemCount != 0) {
        output.WriteRawTag(72);
        output.WriteInt32(ItemCount);
      }
      if (HasAim != false) {
        output.WriteRawTag(80);
        output.WriteBool(HasAim);
      }
      if (aimOrigin_ != null) {
        output.WriteRawTag(90);
        output.WriteMessage(AimOrigin);
      }
      if (aimDirection_ != null) {
        output.WriteRawTag(98);
        output.WriteMessage(AimDirection);
      }
      if (HasCell != false) {
        output.WriteRawTag(104);
        output.WriteBool(HasCell);
      }
      if (CellX != 0) {
        output.WriteRawTag(112);
        output.WriteSInt32(CellX);
      }
      if (CellY != 0) {
        output.WriteRawTag(120);
        output.WriteInt32(CellY);
      }
      if (CellZ != 0) {
        output.WriteRawTag(128, 1);
        output.WriteSInt32(CellZ);
      }
      if (CellFace != 0) {
        output.WriteRawTag(136, 1);
        output.WriteInt32(CellFace);
      }
      if (DigProgress != 0F) {
        output.WriteRawTag(149, 1);
        output.WriteFloat(DigProgress);
      }
      if (HasPosition != false) {
        output.WriteRawTag(152, 1);
        output.WriteBool(HasPosition);
      }
      if (position_ != null) {
        output.WriteRawTag(162, 1);
        output.WriteMessage(Position);
      }
      if (HasVelocity != false) {
        output.WriteRawTag(168, 1);
        output.WriteBool(HasVelocity);
      }
      if (velocity_ != null) {
        output.WriteRawTag(178, 1);
        output.WriteMessage(Velocity);
      }
      if (Ext.Length != 0) {
        output.WriteRawTag(162, 6);
        output.WriteBytes(Ext);
      }
      if (custom_ != null) {
        output.WriteRawTag(170, 6);
        output.WriteMessage(Custom);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (ClientId != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ClientId);
      }
      if (Sequence != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Sequence);
      }
      if (ServerTick != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ServerTick);
      }
      if (Kind != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Kind);
      }
      if (SwingPhase != 0F) {
        size += 1 + 4;
      }
      if (Sustained != false) {
        size += 1 + 1;
      }
      if (ActiveSlotIndex != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ActiveSlotIndex);
      }
      if (ItemValue != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ItemValue);
      }
      if (ItemCount != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ItemCount);
      }
      if (HasAim != false) {
        size += 1 + 1;
      }
      if (aimOrigin_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AimOrigin);
      }
      if (aimDirection_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AimDirection);
      }
      if (HasCell != false) {
        size += 1 + 1;
      }
      if (CellX != 0) {
        size += 1 + pb::CodedOutputStream.ComputeSInt32Size(CellX);
      }
      if (CellY != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(CellY);
      }
      if (CellZ != 0) {
        size += 2 + pb::CodedOutputStream.ComputeSInt32Size(CellZ);
      }
      if (CellFace != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(CellFace);
      }
      if (DigProgress != 0F) {
        size += 2 + 4;
      }
      if (HasPosition != false) {
        size += 2 + 1;
      }
      if (position_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Position);
      }
      if (HasVelocity != false) {
        size += 2 + 1;
      }
      if (velocity_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Velocity);
      }
      if (Ext.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeBytesSize(Ext);
      }
      if (custom_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Custom);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(PlayerAction other) {
      if (other == null) {
        return;
      }
      if (other.ClientId != 0) {
        ClientId = other.ClientId;
      }
      if (other.Sequence != 0) {
        Sequence = other.Sequence;
      }
      if (other.ServerTick != 0) {
        ServerTick = other.ServerTick;
      }
      if (other.Kind != 0) {
        Kind = other.Kind;
      }
      if (other.SwingPhase != 0F) {
        SwingPhase = other.SwingPhase;
      }
      if (other.Sustained != false) {
        Sustained = other.Sustained;
      }
      if (other.ActiveSlotIndex != 0) {
        ActiveSlotIndex = other.ActiveSlotIndex;
      }
      if (other.ItemValue != 0) {
        ItemValue = other.ItemValue;
      }
      if (other.ItemCount != 0) {
        ItemCount = other.ItemCount;
      }
      if (other.HasAim != false) {
        HasAim = other.HasAim;
      }
      if (other.aimOrigin_ != null) {
        if (aimOrigin_ == null) {
          AimOrigin = new global::LanriZo.Protocol.Position.Vec3();
        }
        AimOrigin.MergeFrom(other.AimOrigin);
      }
      if (other.aimDirection_ != null) {
        if (aimDirection_ == null) {
          AimDirection = new global::LanriZo.Protocol.Position.Vec3();
        }
        AimDirection.MergeFrom(other.AimDirection);
      }
      if (other.HasCell != false) {
        HasCell = other.HasCell;
      }
      if (other.CellX != 0) {
        CellX = other.CellX;
      }
      if (other.CellY != 0) {
        CellY = other.CellY;
      }
      if (other.CellZ != 0) {
        CellZ = other.CellZ;
      }
      if (other.CellFace != 0) {
        CellFace = other.CellFace;
      }
      if (other.DigProgress != 0F) {
        DigProgress = other.DigProgress;
      }
      if (other.HasPosition != false) {
        HasPosition = other.HasPosition;
      }
      if (other.position_ != null) {
        if (position_ == null) {
          Position = new global::LanriZo.Protocol.Position.Vec3();
        }
        Position.MergeFrom(other.Position);
      }
      if (other.HasVelocity != false) {
        HasVelocity = other.HasVelocity;
      }
      if (other.velocity_ != null) {
        if (velocity_ == null) {
          Velocity = new global::LanriZo.Protocol.Position.Vec3();
        }
        Velocity.MergeFrom(other.Velocity);
      }
      if (other.Ext.Length != 0) {
        Ext = other.Ext;
      }
      if (other.custom_ != null) {
        if (custom_ == null) {
          Custom = new global::Google.Protobuf.WellKnownTypes.Any();
        }
        Custom.MergeFrom(other.Custom);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch (tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            ClientId = input.ReadInt32();
            break;
          }
          case 16: {
            Sequence = input.ReadInt32();
            break;
          }
          case 24: {
            ServerTick = input.ReadInt32();
            break;
          }
          case 32: {
            Kind = (global::LanriZo.Protocol.Action.PlayerActionKind) input.ReadEnum();
            break;
          }
          case 45: {
            SwingPhase = input.ReadFloat();
            break;
          }
          case 48: {
            Sustained = input.ReadBool();
            break;
          }
          case 56: {
            ActiveSlotIndex = input.ReadInt32();
            break;
          }
          case 64: {
            ItemValue = input.ReadInt32();
            break;
          }
          case 72: {
            ItemCount = input.ReadInt32();
            break;
          }
          case 80: {
            HasAim = input.ReadBool();
            break;
          }
          case 90: {
            if (aimOrigin_ == null) {
              AimOrigin = new global::LanriZo.Protocol.Position.Vec3();
            }
            input.ReadMessage(AimOrigin);
            break;
          }
          case 98: {
            if (aimDirection_ == null) {
              AimDirection = new global::LanriZo.Protocol.Position.Vec3();
            }
            input.ReadMessage(AimDirection);
            break;
          }
          case 104: {
            HasCell = input.ReadBool();
            break;
          }
          case 112: {
            CellX = input.ReadSInt32();
            break;
          }
          case 120: {
            CellY = input.ReadInt32();
            break;
          }
          case 128: {
            CellZ = input.ReadSInt32();
            break;
          }
          case 136: {
            CellFace = input.ReadInt32();
            break;
          }
          case 149: {
            DigProgress = input.ReadFloat();
            break;
          }
          case 152: {
            HasPosition = input.ReadBool();
            break;
          }
          case 162: {
            if (position_ == null) {
              Position = new global::LanriZo.Protocol.Position.Vec3();
            }
            input.ReadMessage(Position);
            break;
          }
          case 168: {
            HasVelocity = input.ReadBool();
            break;
          }
          case 178: {
            if (velocity_ == null) {
              Velocity = new global::LanriZo.Protocol.Position.Vec3();
            }
            input.ReadMessage(Velocity);
            break;
          }
          case 802: {
            Ext = input.ReadBytes();
            break;
          }
          case 810: {
            if (custom_ == null) {
              Custom = new global::Google.Protobuf.WellKnownTypes.Any();
            }
            input.ReadMessage(Custom);
            break;
          }
        }
      }
    }
  }
}
