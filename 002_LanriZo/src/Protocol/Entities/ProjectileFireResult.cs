/*
 * Holds one protoc-generated protobuf message with scalar fields, a string, two nested Vec3
 * messages, a repeated list of InventorySlotDelta entries, a byte blob and an Any payload, and
 * converts it to and from the proto3 wire format. Writing goes from WriteTo through the stream's
 * WriteRawMessage into InternalWriteTo, and reading goes from MergeFrom(CodedInputStream) through
 * ReadRawMessage into InternalMergeFrom. CalculateSize must give exactly the byte count that
 * InternalWriteTo emits, so both use the same skip rules. Scalars equal to their default, null
 * sub-messages and empty strings or bytes are never written, and tags the parser does not
 * recognise are kept in _unknownFields and written back out.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Entities {

#region Messages
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class ProjectileFireResult : pb::IMessage<ProjectileFireResult>
    , pb::IBufferMessage
{
  /// <summary>
  /// One parser is shared by every caller, and its factory makes a fresh empty instance for each
  /// parse, so parsed messages never share state.
  /// </summary>
  private static readonly pb::MessageParser<ProjectileFireResult> _parser = new pb::MessageParser<ProjectileFireResult>(() => new ProjectileFireResult());
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pb::MessageParser<ProjectileFireResult> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // Selects the twelfth message type of the file descriptor built in EntitiesReflection, so the
    // index has to match that reflection class.
    get { return global::LanriZo.Protocol.Entities.EntitiesReflection.Descriptor.MessageTypes[11]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  /// <summary>
  /// Stays null until InternalMergeFrom meets a tag it does not recognise or a merge brings in
  /// unknown fields. Every null check on it below relies on that.
  /// </summary>
  pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public ProjectileFireResult() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public ProjectileFireResult(ProjectileFireResult other) : this() {
    // Scalars and strings are copied directly because their values cannot be changed through the
    // copy. Nested messages and the repeated list are cloned below, so changing the clone never
    // affects the source.
    sequence_ = other.sequence_;
    accepted_ = other.accepted_;
    reason_ = other.reason_;
    kind_ = other.kind_;
    itemValue_ = other.itemValue_;
    spawned_ = other.spawned_;
    position_ = other.position_ != null ? other.position_.Clone() : null;
    velocity_ = other.velocity_ != null ? other.velocity_.Clone() : null;
    inventory_ = other.inventory_.Clone();
    inventoryVersion_ = other.inventoryVersion_;
    // ByteString is immutable, so both instances can hold the same object without any risk.
    ext_ = other.ext_;
    custom_ = other.custom_ != null ? other.custom_.Clone() : null;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public ProjectileFireResult Clone() {
    // Makes a deep copy through the copy constructor, including the unknown fields.
    return new ProjectileFireResult(this);
  }

  /// <summary>Field number for the "sequence" field.</summary>
  public const int SequenceFieldNumber = 1;
  private long sequence_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public long Sequence {
    get { return sequence_; }
    set {
      sequence_ = value;
    }
  }

  /// <summary>Field number for the "accepted" field.</summary>
  public const int AcceptedFieldNumber = 2;
  private bool accepted_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Accepted {
    get { return accepted_; }
    set {
      accepted_ = value;
    }
  }

  /// <summary>Field number for the "reason" field.</summary>
  public const int ReasonFieldNumber = 3;
  private string reason_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string Reason {
    get { return reason_; }
    set {
      // Passing null throws ArgumentNullException instead of storing it. Pass an empty string to
      // clear the field, which then stops it from being serialized.
      reason_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "kind" field.</summary>
  public const int KindFieldNumber = 4;
  private int kind_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int Kind {
    get { return kind_; }
    set {
      kind_ = value;
    }
  }

  /// <summary>Field number for the "item_value" field.</summary>
  public const int ItemValueFieldNumber = 5;
  private int itemValue_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int ItemValue {
    get { return itemValue_; }
    set {
      itemValue_ = value;
    }
  }

  /// <summary>Field number for the "spawned" field.</summary>
  public const int SpawnedFieldNumber = 6;
  private int spawned_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int Spawned {
    get { return spawned_; }
    set {
      spawned_ = value;
    }
  }

  /// <summary>Field number for the "position" field.</summary>
  public const int PositionFieldNumber = 7;
  /// <summary>
  /// A null value means "absent" and is not written at all. An empty, non-null Vec3 is still
  /// written as a zero-length sub-message.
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
  public const int VelocityFieldNumber = 8;
  private global::LanriZo.Protocol.Position.Vec3 velocity_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::LanriZo.Protocol.Position.Vec3 Velocity {
    get { return velocity_; }
    set {
      velocity_ = value;
    }
  }

  /// <summary>Field number for the "inventory" field.</summary>
  public const int InventoryFieldNumber = 9;
  /// <summary>
  /// Tag 74 is (9 &lt;&lt; 3) | 2, which is field 9 with the length-delimited wire type. The same
  /// codec is used for writing, sizing and reading the list.
  /// </summary>
  private static readonly pb::FieldCodec<global::LanriZo.Protocol.Entities.InventorySlotDelta> _repeated_inventory_codec
      = pb::FieldCodec.ForMessage(74, global::LanriZo.Protocol.Entities.InventorySlotDelta.Parser);
  /// <summary>
  /// Has no setter, so callers change the list in place. A merge appends to it instead of replacing
  /// it.
  /// </summary>
  private readonly pbc::RepeatedField<global::LanriZo.Protocol.Entities.InventorySlotDelta> inventory_ = new pbc::RepeatedField<global::LanriZo.Protocol.Entities.InventorySlotDelta>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public pbc::RepeatedField<global::LanriZo.Protocol.Entities.InventorySlotDelta> Inventory {
    get { return inventory_; }
  }

  /// <summary>Field number for the "inventory_version" field.</summary>
  public const int InventoryVersionFieldNumber = 10;
  private int inventoryVersion_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int InventoryVersion {
    get { return inventoryVersion_; }
    set {
      inventoryVersion_ = value;
    }
  }

  /// <summary>Field number for the "ext" field.</summary>
  public const int ExtFieldNumber = 100;
  private pb::ByteString ext_ = pb::ByteString.Empty;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public pb::ByteString Ext {
    get { return ext_; }
    set {
      // Null is rejected here as well. ByteString.Empty is the default, and a blob of that length
      // is never serialized.
      ext_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "custom" field.</summary>
  public const int CustomFieldNumber = 101;
  private global::Google.Protobuf.WellKnownTypes.Any custom_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::Google.Protobuf.WellKnownTypes.Any Custom {
    get { return custom_; }
    set {
      custom_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override bool Equals(object other) {
    return Equals(other as ProjectileFireResult);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Equals(ProjectileFireResult other) {
    // Returns false for null, and returns early when both sides are the same instance.
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (Sequence != other.Sequence) return false;
    if (Accepted != other.Accepted) return false;
    if (Reason != other.Reason) return false;
    if (Kind != other.Kind) return false;
    if (ItemValue != other.ItemValue) return false;
    if (Spawned != other.Spawned) return false;
    // object.Equals treats two nulls as equal and one null as unequal, then falls back to the Vec3
    // value comparison.
    if (!object.Equals(Position, other.Position)) return false;
    if (!object.Equals(Velocity, other.Velocity)) return false;
    // RepeatedField compares element by element, in order, so the same deltas in a different order
    // are not equal.
    if(!inventory_.Equals(other.inventory_)) return false;
    if (InventoryVersion != other.InventoryVersion) return false;
    if (Ext != other.Ext) return false;
    if (!object.Equals(Custom, other.Custom)) return false;
    // Unknown fields count too, so two messages with the same known fields but different
    // unrecognised data are unequal.
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override int GetHashCode() {
    // XORs the hashes of the non-default fields only, which keeps the hash consistent with Equals
    // on the same field values.
    int hash = 1;
    if (Sequence != 0L) hash ^= Sequence.GetHashCode();
    if (Accepted != false) hash ^= Accepted.GetHashCode();
    if (Reason.Length != 0) hash ^= Reason.GetHashCode();
    if (Kind != 0) hash ^= Kind.GetHashCode();
    if (ItemValue != 0) hash ^= ItemValue.GetHashCode();
    if (Spawned != 0) hash ^= Spawned.GetHashCode();
    if (position_ != null) hash ^= Position.GetHashCode();
    if (velocity_ != null) hash ^= Velocity.GetHashCode();
    hash ^= inventory_.GetHashCode();
    if (InventoryVersion != 0) hash ^= InventoryVersion.GetHashCode();
    if (Ext.Length != 0) hash ^= Ext.GetHashCode();
    if (custom_ != null) hash ^= Custom.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    // Hands off to the buffer-based writer, which calls back into InternalWriteTo below.
    output.WriteRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    if (Sequence != 0L) {
      // Tag 8 is field 1 with varint wire type 0. Each later single-byte tag follows (field << 3)
      // | wireType, for example 26 = (3 << 3) | 2 for the Reason string.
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
    if (Kind != 0) {
      output.WriteRawTag(32);
      // Int32 values are varint-encoded with sign extension, so a negative value such as Kind = -1
      // takes 10 bytes, not 1.
      output.WriteInt32(Kind);
    }
    if (ItemValue != 0) {
      output.WriteRawTag(40);
      output.WriteInt32(ItemValue);
    }
    if (Spawned != 0) {
      output.WriteRawTag(48);
      output.WriteInt32(Spawned);
    }
    if (position_ != null) {
      output.WriteRawTag(58);
      output.WriteMessage(Position);
    }
    if (velocity_ != null) {
      output.WriteRawTag(66);
      output.WriteMessage(Velocity);
    }
    // Writes one tag-74 record per element. An empty list writes nothing.
    inventory_.WriteTo(ref output, _repeated_inventory_codec);
    if (InventoryVersion != 0) {
      output.WriteRawTag(80);
      output.WriteInt32(InventoryVersion);
    }
    if (Ext.Length != 0) {
      // Field 100 with wire type 2 gives tag 802, which needs two varint bytes: 802 & 127 = 34,
      // set with the continuation bit to 162, and 802 >> 7 = 6.
      output.WriteRawTag(162, 6);
      output.WriteBytes(Ext);
    }
    if (custom_ != null) {
      // Tag 810 for field 101 encodes the same way: 810 & 127 = 42, plus the continuation bit
      // gives 170, followed by 6.
      output.WriteRawTag(170, 6);
      output.WriteMessage(Custom);
    }
    if (_unknownFields != null) {
      // Unrecognised data goes out last, after all the known fields, so it survives a
      // parse-and-write round trip.
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int CalculateSize() {
    int size = 0;
    if (Sequence != 0L) {
      // Each single-byte tag adds 1. For example, Sequence = 300 needs a 2-byte varint, so the
      // field costs 3 bytes.
      size += 1 + pb::CodedOutputStream.ComputeInt64Size(Sequence);
    }
    if (Accepted != false) {
      // One tag byte plus one byte for the bool. Together with the example above, Sequence = 300
      // and Accepted = true give 5 bytes.
      size += 1 + 1;
    }
    if (Reason.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(Reason);
    }
    if (Kind != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(Kind);
    }
    if (ItemValue != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(ItemValue);
    }
    if (Spawned != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(Spawned);
    }
    if (position_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Position);
    }
    if (velocity_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Velocity);
    }
    size += inventory_.CalculateSize(_repeated_inventory_codec);
    if (InventoryVersion != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(InventoryVersion);
    }
    if (Ext.Length != 0) {
      // Adds 2 because the tags for fields 100 and 101 take two bytes each. If this disagrees with
      // InternalWriteTo, the length prefixes of enclosing messages would be wrong.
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

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(ProjectileFireResult other) {
    // Merging from null changes nothing.
    if (other == null) {
      return;
    }
    // A scalar is only copied when the source value is non-default, so a merge can never reset a
    // field to 0, false or "".
    if (other.Sequence != 0L) {
      Sequence = other.Sequence;
    }
    if (other.Accepted != false) {
      Accepted = other.Accepted;
    }
    if (other.Reason.Length != 0) {
      Reason = other.Reason;
    }
    if (other.Kind != 0) {
      Kind = other.Kind;
    }
    if (other.ItemValue != 0) {
      ItemValue = other.ItemValue;
    }
    if (other.Spawned != 0) {
      Spawned = other.Spawned;
    }
    // Sub-messages are merged field by field into the existing instance, which is created empty
    // first if needed, instead of being replaced.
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
    // Appends the source's deltas after the existing ones, so merging the same message twice
    // duplicates them.
    inventory_.Add(other.inventory_);
    if (other.InventoryVersion != 0) {
      InventoryVersion = other.InventoryVersion;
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
    // Combines both unknown field sets, which may create one where this instance had none.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    // Hands off to the buffer-based reader, which calls back into InternalMergeFrom. Fields
    // already set stay unless the input overwrites them.
    input.ReadRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // A tag of 0 means the input has ended, which finishes this message.
    while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group, which means this message ended inside an enclosing
      // group, so reading stops there.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
    switch(tag) {
        default:
        // Any tag not listed below, including a known field number sent with an unexpected wire
        // type, is kept as an unknown field and not rejected.
        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        break;
      case 8: {
        // When a scalar appears more than once, the last value read wins.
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
        Kind = input.ReadInt32();
        break;
      }
      case 40: {
        ItemValue = input.ReadInt32();
        break;
      }
      case 48: {
        Spawned = input.ReadInt32();
        break;
      }
      case 58: {
        // When the field appears more than once, each later occurrence is merged into the same
        // Vec3 instead of replacing it.
        if (position_ == null) {
          Position = new global::LanriZo.Protocol.Position.Vec3();
        }
        input.ReadMessage(Position);
        break;
      }
      case 66: {
        if (velocity_ == null) {
          Velocity = new global::LanriZo.Protocol.Position.Vec3();
        }
        input.ReadMessage(Velocity);
        break;
      }
      case 74: {
        // Each tag-74 record adds one more entry to the list, after any entries it already held.
        inventory_.AddEntriesFrom(ref input, _repeated_inventory_codec);
        break;
      }
      case 80: {
        InventoryVersion = input.ReadInt32();
        break;
      }
      // 802 and 810 are the two-byte tags for fields 100 and 101, given here in their decoded
      // form.
      case 802: {
        Ext = input.ReadBytes();
        break;
      }
      case 810: {
        // Merges into the existing Any, if there is one, just as the Vec3 fields do.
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
#endregion

}

#endregion
