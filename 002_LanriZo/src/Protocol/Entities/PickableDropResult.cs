/*
 * Holds the server's answer to a pickable drop request as a Protocol Buffers message: a client
 * sequence number, an accepted flag and reject reason, item value and count, position and velocity
 * vectors, a list of inventory slot deltas, the new inventory version, the pickable id, an opaque
 * byte payload and an optional Any. CalculateSize and InternalWriteTo both skip any field still at
 * its default, so their tag and size arithmetic must stay in step. Parsing goes through Parser or
 * MergeFrom(CodedInputStream) into InternalMergeFrom, which routes each wire tag to a field and
 * keeps unrecognised tags in _unknownFields so they survive a round trip. Equals, GetHashCode, the
 * copy constructor and MergeFrom(PickableDropResult) each visit the same twelve fields.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Entities {

  /// <summary>
  /// Server arbitration result for PickableDropRequest, including the inventory mutation to apply.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class PickableDropResult : pb::IMessage<PickableDropResult>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Tags read by InternalMergeFrom that match no known field land here; it stays null until the
    /// first such tag, and once set it is written back out, counted in the size, compared in Equals
    /// and copied in Clone.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "ext" field.</summary>
    public const int ExtFieldNumber = 100;

    /// <summary>Field number for the "custom" field.</summary>
    public const int CustomFieldNumber = 101;
    /// <summary>
    /// Starts as the empty ByteString rather than null, so the Ext.Length checks in the size, hash
    /// and write code need no null guard; the setter keeps it non-null.
    /// </summary>
    private pb::ByteString ext_ = pb::ByteString.Empty;
    /// <summary>
    /// Game-specific payload.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString Ext {
      get { return ext_; }
      set {
        // CheckNotNull throws on null, so clearing the payload means assigning ByteString.Empty,
        // which is then omitted from the wire.
        ext_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>
    /// Null means absent, so it is neither hashed, sized nor written; a non-null empty Any is still
    /// emitted, as a two-byte tag plus a zero length byte.
    /// </summary>
    private global::Google.Protobuf.WellKnownTypes.Any custom_;
    /// <summary>
    /// Optional general-purpose custom message.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Any Custom {
      get { return custom_; }
      set {
        // Unlike Ext and Reason, null is accepted here, because a null message field is how
        // absence is represented.
        custom_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast turns any argument of another type into null, which the typed overload then
      // rejects.
      return Equals(other as PickableDropResult);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PickableDropResult other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared in field-number order, stopping at the first mismatch; scalars compare
      // by value, while the vectors and Custom go through object.Equals, so two nulls count as
      // equal.
      if (Sequence != other.Sequence) return false;
      if (Accepted != other.Accepted) return false;
      if (Reason != other.Reason) return false;
      if (ItemValue != other.ItemValue) return false;
      if (Count != other.Count) return false;
      if (!object.Equals(Position, other.Position)) return false;
      if (!object.Equals(Velocity, other.Velocity)) return false;
      // RepeatedField equality compares element count and each delta in order, so the same deltas
      // in a different order are not equal.
      if(!inventory_.Equals(other.inventory_)) return false;
      if (InventoryVersion != other.InventoryVersion) return false;
      if (PickableId != other.PickableId) return false;
      // ByteString overloads != to compare contents, not references.
      if (Ext != other.Ext) return false;
      if (!object.Equals(Custom, other.Custom)) return false;
      // Unknown fields take part too, so two results that decoded different unrecognised tags are
      // unequal even when every known field matches.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Each non-default field is XORed in, following the same fields Equals compares, so equal
      // messages hash equally.
      int hash = 1;
      if (Sequence != 0L) hash ^= Sequence.GetHashCode();
      if (Accepted != false) hash ^= Accepted.GetHashCode();
      if (Reason.Length != 0) hash ^= Reason.GetHashCode();
      if (ItemValue != 0) hash ^= ItemValue.GetHashCode();
      if (Count != 0) hash ^= Count.GetHashCode();
      if (position_ != null) hash ^= Position.GetHashCode();
      if (velocity_ != null) hash ^= Velocity.GetHashCode();
      // The inventory hash is mixed in unconditionally, even when the list is empty.
      hash ^= inventory_.GetHashCode();
      if (InventoryVersion != 0) hash ^= InventoryVersion.GetHashCode();
      if (PickableId != 0) hash ^= PickableId.GetHashCode();
      if (Ext.Length != 0) hash ^= Ext.GetHashCode();
      if (custom_ != null) hash ^= Custom.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    /// <summary>Field number for the "sequence" field.</summary>
    public const int SequenceFieldNumber = 1;
    private long sequence_;

    /// <summary>Field number for the "accepted" field.</summary>
    public const int AcceptedFieldNumber = 2;
    private bool accepted_;
    /// <summary>
    /// Whether the requested drop succeeded.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Accepted {
      get { return accepted_; }
      set {
        accepted_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces a JSON rendering for logs and debugging; the DebuggerDisplay attribute on the
      // class shows this same text.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>Field number for the "reason" field.</summary>
    public const int ReasonFieldNumber = 3;
    /// <summary>
    /// Empty string means no reason; it is never null, because the setter rejects null and parsing
    /// only assigns strings it has read.
    /// </summary>
    private string reason_ = "";
    /// <summary>
    /// Reject reason when item, position, inventory version, or permission validation fails.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Reason {
      get { return reason_; }
      set {
        reason_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage calls back into the InternalWriteTo implementation below, so field order
      // and tags are defined only there.
      output.WriteRawMessage(this);
    }

    /// <summary>Field number for the "item_value" field.</summary>
    public const int ItemValueFieldNumber = 4;
    private int itemValue_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int ItemValue {
      get { return itemValue_; }
      set {
        itemValue_ = value;
      }
    }

    /// <summary>Field number for the "count" field.</summary>
    public const int CountFieldNumber = 5;
    private int count_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Count {
      get { return count_; }
      set {
        count_ = value;
      }
    }

    /// <summary>Field number for the "position" field.</summary>
    public const int PositionFieldNumber = 6;
    /// <summary>
    /// Null until set or parsed; a null vector is omitted on the wire, whereas a non-null Vec3 with
    /// all default values is still written as a tag and a zero length.
    /// </summary>
    private global::LanriZo.Protocol.Position.Vec3 position_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::LanriZo.Protocol.Position.Vec3 Position {
      get { return position_; }
      set {
        position_ = value;
      }
    }

    /// <summary>Field number for the "velocity" field.</summary>
    public const int VelocityFieldNumber = 7;
    private global::LanriZo.Protocol.Position.Vec3 velocity_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::LanriZo.Protocol.Position.Vec3 Velocity {
      get { return velocity_; }
      set {
        velocity_ = value;
      }
    }

    /// <summary>Field number for the "inventory" field.</summary>
    public const int InventoryFieldNumber = 8;
    /// <summary>
    /// Tag 66 is field 8 shifted left three bits with wire type 2 (8 &lt;&lt; 3 | 2 = 66), the
    /// length-delimited form each InventorySlotDelta is framed in.
    /// </summary>
    private static readonly pb::FieldCodec<global::LanriZo.Protocol.Entities.InventorySlotDelta> _repeated_inventory_codec
        = pb::FieldCodec.ForMessage(66, global::LanriZo.Protocol.Entities.InventorySlotDelta.Parser);
    /// <summary>
    /// Readonly and created eagerly, so Inventory never returns null; callers change the list in
    /// place instead of replacing it.
    /// </summary>
    private readonly pbc::RepeatedField<global::LanriZo.Protocol.Entities.InventorySlotDelta> inventory_ = new pbc::RepeatedField<global::LanriZo.Protocol.Entities.InventorySlotDelta>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::LanriZo.Protocol.Entities.InventorySlotDelta> Inventory {
      get { return inventory_; }
    }

    /// <summary>Field number for the "inventory_version" field.</summary>
    public const int InventoryVersionFieldNumber = 9;
    private int inventoryVersion_;
    /// <summary>
    /// New authoritative inventory version for the drop player.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int InventoryVersion {
      get { return inventoryVersion_; }
      set {
        inventoryVersion_ = value;
      }
    }

    /// <summary>Field number for the "pickable_id" field.</summary>
    public const int PickableIdFieldNumber = 10;
    private int pickableId_;
    /// <summary>
    /// Pickable id to remove from the shared scene after acceptance.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int PickableId {
      get { return pickableId_; }
      set {
        pickableId_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
      get {
        // Index 9 is this message's position in the descriptor's message list and must match the
        // declaration order in the reflection data.
        return global::LanriZo.Protocol.Entities.EntitiesReflection.Descriptor.MessageTypes[9];
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    Google.Protobuf.Reflection.MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PickableDropResult() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PickableDropResult(PickableDropResult other) : this() {
      // Scalars and the string are assigned directly, while position, velocity, inventory and
      // Custom are cloned, so later edits to the copy do not reach the source's sub-messages.
      sequence_ = other.sequence_;
      accepted_ = other.accepted_;
      reason_ = other.reason_;
      itemValue_ = other.itemValue_;
      count_ = other.count_;
      position_ = other.position_ != null ? other.position_.Clone() : null;
      velocity_ = other.velocity_ != null ? other.velocity_.Clone() : null;
      inventory_ = other.inventory_.Clone();
      inventoryVersion_ = other.inventoryVersion_;
      pickableId_ = other.pickableId_;
      // The byte payload is assigned without a clone, so both messages reference the same
      // ByteString.
      ext_ = other.ext_;
      custom_ = other.custom_ != null ? other.custom_.Clone() : null;
      // Unknown fields are cloned as well, so a copy keeps tags this class did not recognise.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PickableDropResult Clone() {
      return new PickableDropResult(this);
    }

    /// <summary>
    /// Client prediction sequence copied from PickableDropRequest.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long Sequence {
      get { return sequence_; }
      set {
        sequence_ = value;
      }
    }

    /// <summary>
    /// Each parse starts from a fresh empty instance built by this factory, so field defaults are
    /// in place before any tag is read.
    /// </summary>
    private static readonly pb::MessageParser<PickableDropResult> _parser = new pb::MessageParser<PickableDropResult>(() => new PickableDropResult());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PickableDropResult> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Sequence != 0L) {
        // The tag of field 1 fits in one byte and an int64 varint takes 1 to 10 bytes; for
        // example, Sequence = 300 costs 1 + 2 = 3 bytes, and any negative value costs 1 + 10 = 11.
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Sequence);
      }
      if (Accepted != false) {
        // One byte of tag plus one byte for the value true.
        size += 1 + 1;
      }
      if (Reason.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Reason);
      }
      if (ItemValue != 0) {
        // Negative int32 values are sign-extended to ten bytes, so ItemValue = -1 costs 1 + 10
        // bytes, while 5 costs 1 + 1.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ItemValue);
      }
      if (Count != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Count);
      }
      if (position_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Position);
      }
      if (velocity_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Velocity);
      }
      // The codec counts a one-byte tag and a length prefix for each delta; an empty list adds
      // nothing.
      size += inventory_.CalculateSize(_repeated_inventory_codec);
      if (InventoryVersion != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(InventoryVersion);
      }
      if (PickableId != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(PickableId);
      }
      if (Ext.Length != 0) {
        // Fields 100 and 101 need a two-byte tag, since 100 << 3 | 2 = 802 exceeds the 127 that
        // one varint byte holds.
        size += 2 + pb::CodedOutputStream.ComputeBytesSize(Ext);
      }
      if (custom_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Custom);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      // The total must match what InternalWriteTo emits byte for byte, because length prefixes for
      // this message are taken from it.
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PickableDropResult other) {
      // A null source is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Scalars are copied only when the source holds a non-default value, so a merge can never
      // reset a field to 0, false or an empty string; assign the property directly for that.
      if (other.Sequence != 0L) {
        Sequence = other.Sequence;
      }
      if (other.Accepted != false) {
        Accepted = other.Accepted;
      }
      if (other.Reason.Length != 0) {
        Reason = other.Reason;
      }
      if (other.ItemValue != 0) {
        ItemValue = other.ItemValue;
      }
      if (other.Count != 0) {
        Count = other.Count;
      }
      // Vectors merge recursively into the existing instance, creating one first if this side has
      // none, instead of replacing it.
      if (other.position_ != null) {
        if (position_ == null) {
          Position = new global::LanriZo.Protocol.Position.Vec3();
        }
        Position.MergeFrom(other.Position);
      }
      if (other.velocity_ != null) {
        if (velocity_ == null) {
          Velocity = new global::LanriZo.Protocol.Position.Vec3();
        }
        Velocity.MergeFrom(other.Velocity);
      }
      // Deltas are appended after the existing ones, so merging the same result twice duplicates
      // every delta.
      inventory_.Add(other.inventory_);
      if (other.InventoryVersion != 0) {
        InventoryVersion = other.InventoryVersion;
      }
      if (other.PickableId != 0) {
        PickableId = other.PickableId;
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
      // Unknown fields from both sides are combined into this message's set.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage drives the InternalMergeFrom loop below; fields already set on this
      // instance stay unless the input overwrites them.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (Sequence != 0L) {
        // Each raw tag is the field number shifted left three bits ORed with the wire type: 8 is
        // field 1 as a varint, 26 is field 3 length-delimited, and 50 and 58 are fields 6 and 7 as
        // embedded messages.
        output.WriteRawTag(8);
        output.WriteInt64(Sequence);
      }
      if (Accepted != false) {
        output.WriteRawTag(16);
        output.WriteBool(Accepted);
      }
      if (Reason.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Reason);
      }
      if (ItemValue != 0) {
        output.WriteRawTag(32);
        output.WriteInt32(ItemValue);
      }
      if (Count != 0) {
        output.WriteRawTag(40);
        output.WriteInt32(Count);
      }
      if (position_ != null) {
        output.WriteRawTag(50);
        output.WriteMessage(Position);
      }
      if (velocity_ != null) {
        output.WriteRawTag(58);
        output.WriteMessage(Velocity);
      }
      // Writes one tag-66 record per delta in list order, between fields 7 and 9, keeping
      // ascending field order.
      inventory_.WriteTo(ref output, _repeated_inventory_codec);
      if (InventoryVersion != 0) {
        output.WriteRawTag(72);
        output.WriteInt32(InventoryVersion);
      }
      if (PickableId != 0) {
        output.WriteRawTag(80);
        output.WriteInt32(PickableId);
      }
      if (Ext.Length != 0) {
        // 802 encoded as a varint: 802 = 6 * 128 + 34, so the first byte is 34 with the
        // continuation bit set (162) and the second is 6.
        output.WriteRawTag(162, 6);
        output.WriteBytes(Ext);
      }
      if (custom_ != null) {
        // 810 = 101 << 3 | 2 = 6 * 128 + 42, so the bytes are 42 with the continuation bit (170),
        // then 6.
        output.WriteRawTag(170, 6);
        output.WriteMessage(Custom);
      }
      if (_unknownFields != null) {
        // Unrecognised fields are written after all known fields, wherever they appeared in the
        // parsed input.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        // The low three bits of a tag carry the wire type, and 4 marks the end of a group.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Any tag not listed, including a known field number sent with an unexpected wire
            // type, is stored as an unknown field rather than rejected.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // When a scalar field appears more than once in the input, the later value wins.
            Sequence = input.ReadInt64();
            break;
          }
          case 16: {
            Accepted = input.ReadBool();
            break;
          }
          case 26: {
            Reason = input.ReadString();
            break;
          }
          case 32: {
            ItemValue = input.ReadInt32();
            break;
          }
          case 40: {
            Count = input.ReadInt32();
            break;
          }
          case 50: {
            // A repeated embedded vector merges into the one already there instead of replacing
            // it.
            if (position_ == null) {
              Position = new global::LanriZo.Protocol.Position.Vec3();
            }
            input.ReadMessage(Position);
            break;
          }
          case 58: {
            if (velocity_ == null) {
              Velocity = new global::LanriZo.Protocol.Position.Vec3();
            }
            input.ReadMessage(Velocity);
            break;
          }
          case 66: {
            // Each tag-66 record appends one delta, so deltas accumulate across the whole input.
            inventory_.AddEntriesFrom(ref input, _repeated_inventory_codec);
            break;
          }
          case 72: {
            InventoryVersion = input.ReadInt32();
            break;
          }
          case 80: {
            PickableId = input.ReadInt32();
            break;
          }
          case 802: {
            // Tag 802 is field 100 with wire type 2, matching the two-byte tag the writer emits.
            Ext = input.ReadBytes();
            break;
          }
          case 810: {
            // Custom merges like the vectors: repeated occurrences combine into one Any.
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

#endregion Designer generated code
