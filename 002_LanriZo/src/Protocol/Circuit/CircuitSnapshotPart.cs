/*
 * Holds one part of a circuit snapshot as a protobuf message: an epoch, a snapshot id, a host
 * step, chunk X/Z coordinates, a part index and count, a full flag, a list of element states,
 * several sequence and generation numbers, and extension bytes plus an optional Any. Parser builds
 * an empty instance and fills it through InternalMergeFrom, which reads tagged fields from the
 * wire. WriteTo leads to InternalWriteTo, which emits fields in field-number order. CalculateSize
 * must agree with InternalWriteTo byte for byte. Except Custom, scalar fields equal to their
 * default are never written, so a receiver cannot tell zero from absent.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Circuit {

#region Messages
[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed partial class CircuitSnapshotPart : pb::IMessage<CircuitSnapshotPart>
    , pb::IBufferMessage
{
  /// <summary>
  /// One shared parser for all parses; its factory supplies a fresh empty message, which the parse
  /// then fills through MergeFrom.
  /// </summary>
  private static readonly pb::MessageParser<CircuitSnapshotPart> _parser = new pb::MessageParser<CircuitSnapshotPart>(() => new CircuitSnapshotPart());
  /// <summary>
  /// Stays null until a tag with no matching case is read; kept so InternalWriteTo can emit
  /// unrecognised data again, letting it survive a read-write round trip.
  /// </summary>
  pb::UnknownFieldSet _unknownFields;
  public static pb::MessageParser<CircuitSnapshotPart> Parser { get { return _parser; } }

  public static pbr::MessageDescriptor Descriptor {
    // Looked up by position 7 in the file's message list, so it depends on the order of message
    // types in the reflection descriptor.
    get { return global::LanriZo.Protocol.Circuit.CircuitReflection.Descriptor.MessageTypes[7]; }
  }

  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  public CircuitSnapshotPart() {
  }

  /// <summary>
  /// Deep copy. Each element in the list is cloned and Custom is cloned when present, so later
  /// edits to the copy do not reach the source; Ext is shared because ByteString is immutable.
  /// </summary>
  public CircuitSnapshotPart(CircuitSnapshotPart other) : this() {
    epoch_ = other.epoch_;
    snapshotId_ = other.snapshotId_;
    hostCircuitStep_ = other.hostCircuitStep_;
    chunkX_ = other.chunkX_;
    chunkZ_ = other.chunkZ_;
    partIndex_ = other.partIndex_;
    partCount_ = other.partCount_;
    full_ = other.full_;
    elements_ = other.elements_.Clone();
    requiredTerrainSequence_ = other.requiredTerrainSequence_;
    lastCommittedEventSequence_ = other.lastCommittedEventSequence_;
    timelineGeneration_ = other.timelineGeneration_;
    requiredTopologyGeneration_ = other.requiredTopologyGeneration_;
    chunkCommittedEventSequence_ = other.chunkCommittedEventSequence_;
    ext_ = other.ext_;
    custom_ = other.custom_ != null ? other.custom_.Clone() : null;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  public CircuitSnapshotPart Clone() {
    return new CircuitSnapshotPart(this);
  }

  /// <summary>
  /// Each FieldNumber constant is the protobuf field number. The wire tag is (number &lt;&lt; 3) |
  /// wire type; for example Epoch, field 1 with varint type 0, gives tag 8, which is the value in
  /// InternalWriteTo and the read switch.
  /// </summary>
  public const int EpochFieldNumber = 1;
  private uint epoch_;
  public uint Epoch {
    get { return epoch_; }
    set {
      epoch_ = value;
    }
  }

  public const int SnapshotIdFieldNumber = 2;
  private ulong snapshotId_;
  public ulong SnapshotId {
    get { return snapshotId_; }
    set {
      snapshotId_ = value;
    }
  }

  public const int HostCircuitStepFieldNumber = 3;
  private int hostCircuitStep_;
  public int HostCircuitStep {
    get { return hostCircuitStep_; }
    set {
      hostCircuitStep_ = value;
    }
  }

  /// <summary>
  /// ChunkX and ChunkZ are zigzag-encoded as sint32 on the wire, so -1 takes one byte (encoded 1)
  /// rather than the ten bytes a negative int32 varint would take.
  /// </summary>
  public const int ChunkXFieldNumber = 4;
  private int chunkX_;
  public int ChunkX {
    get { return chunkX_; }
    set {
      chunkX_ = value;
    }
  }

  public const int ChunkZFieldNumber = 5;
  private int chunkZ_;
  public int ChunkZ {
    get { return chunkZ_; }
    set {
      chunkZ_ = value;
    }
  }

  public const int PartIndexFieldNumber = 6;
  private uint partIndex_;
  public uint PartIndex {
    get { return partIndex_; }
    set {
      partIndex_ = value;
    }
  }

  public const int PartCountFieldNumber = 7;
  private uint partCount_;
  public uint PartCount {
    get { return partCount_; }
    set {
      partCount_ = value;
    }
  }

  public const int FullFieldNumber = 8;
  private bool full_;
  public bool Full {
    get { return full_; }
    set {
      full_ = value;
    }
  }

  public const int ElementsFieldNumber = 9;
  /// <summary>
  /// Tag 74 is (9 &lt;&lt; 3) | 2: field 9 as length-delimited. Each element is written as its own
  /// tagged, length-prefixed record.
  /// </summary>
  private static readonly pb::FieldCodec<global::LanriZo.Protocol.Circuit.CircuitElementState> _repeated_elements_codec
      = pb::FieldCodec.ForMessage(74, global::LanriZo.Protocol.Circuit.CircuitElementState.Parser);
  /// <summary>
  /// Readonly with no setter. Callers add to or clear the list in place, and it is never null.
  /// </summary>
  private readonly pbc::RepeatedField<global::LanriZo.Protocol.Circuit.CircuitElementState> elements_ = new pbc::RepeatedField<global::LanriZo.Protocol.Circuit.CircuitElementState>();
  public pbc::RepeatedField<global::LanriZo.Protocol.Circuit.CircuitElementState> Elements {
    get { return elements_; }
  }

  public const int RequiredTerrainSequenceFieldNumber = 10;
  private long requiredTerrainSequence_;
  public long RequiredTerrainSequence {
    get { return requiredTerrainSequence_; }
    set {
      requiredTerrainSequence_ = value;
    }
  }

  public const int LastCommittedEventSequenceFieldNumber = 11;
  private int lastCommittedEventSequence_;
  public int LastCommittedEventSequence {
    get { return lastCommittedEventSequence_; }
    set {
      lastCommittedEventSequence_ = value;
    }
  }

  public const int TimelineGenerationFieldNumber = 12;
  private int timelineGeneration_;
  public int TimelineGeneration {
    get { return timelineGeneration_; }
    set {
      timelineGeneration_ = value;
    }
  }

  public const int RequiredTopologyGenerationFieldNumber = 13;
  private long requiredTopologyGeneration_;
  public long RequiredTopologyGeneration {
    get { return requiredTopologyGeneration_; }
    set {
      requiredTopologyGeneration_ = value;
    }
  }

  public const int ChunkCommittedEventSequenceFieldNumber = 14;
  private uint chunkCommittedEventSequence_;
  public uint ChunkCommittedEventSequence {
    get { return chunkCommittedEventSequence_; }
    set {
      chunkCommittedEventSequence_ = value;
    }
  }

  public const int ExtFieldNumber = 100;
  /// <summary>
  /// Starts as the empty ByteString and has a non-null setter, so code can read Ext.Length without
  /// a null check.
  /// </summary>
  private pb::ByteString ext_ = pb::ByteString.Empty;
  public pb::ByteString Ext {
    get { return ext_; }
    set {
      ext_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  public const int CustomFieldNumber = 101;
  /// <summary>
  /// The only field where null means absent. Unlike the scalars, it is written whenever it is set,
  /// even if the Any itself is empty.
  /// </summary>
  private global::Google.Protobuf.WellKnownTypes.Any custom_;
  public global::Google.Protobuf.WellKnownTypes.Any Custom {
    get { return custom_; }
    set {
      custom_ = value;
    }
  }

  public override bool Equals(object other) {
    return Equals(other as CircuitSnapshotPart);
  }

  /// <summary>
  /// Compares every field, including the element list item by item, Custom by value and any
  /// preserved unknown fields; two messages that differ only in unknown data are not equal.
  /// </summary>
  public bool Equals(CircuitSnapshotPart other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (Epoch != other.Epoch) return false;
    if (SnapshotId != other.SnapshotId) return false;
    if (HostCircuitStep != other.HostCircuitStep) return false;
    if (ChunkX != other.ChunkX) return false;
    if (ChunkZ != other.ChunkZ) return false;
    if (PartIndex != other.PartIndex) return false;
    if (PartCount != other.PartCount) return false;
    if (Full != other.Full) return false;
    if(!elements_.Equals(other.elements_)) return false;
    if (RequiredTerrainSequence != other.RequiredTerrainSequence) return false;
    if (LastCommittedEventSequence != other.LastCommittedEventSequence) return false;
    if (TimelineGeneration != other.TimelineGeneration) return false;
    if (RequiredTopologyGeneration != other.RequiredTopologyGeneration) return false;
    if (ChunkCommittedEventSequence != other.ChunkCommittedEventSequence) return false;
    // ByteString's == compares contents, not references, so two separate buffers with the same
    // bytes are equal.
    if (Ext != other.Ext) return false;
    if (!object.Equals(Custom, other.Custom)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  public override int GetHashCode() {
    // Starts at 1 and XORs in only non-default fields. A default field adds nothing, which matches
    // Equals, because such a field is equal on both sides.
    int hash = 1;
    if (Epoch != 0) hash ^= Epoch.GetHashCode();
    if (SnapshotId != 0UL) hash ^= SnapshotId.GetHashCode();
    if (HostCircuitStep != 0) hash ^= HostCircuitStep.GetHashCode();
    if (ChunkX != 0) hash ^= ChunkX.GetHashCode();
    if (ChunkZ != 0) hash ^= ChunkZ.GetHashCode();
    if (PartIndex != 0) hash ^= PartIndex.GetHashCode();
    if (PartCount != 0) hash ^= PartCount.GetHashCode();
    if (Full != false) hash ^= Full.GetHashCode();
    hash ^= elements_.GetHashCode();
    if (RequiredTerrainSequence != 0L) hash ^= RequiredTerrainSequence.GetHashCode();
    if (LastCommittedEventSequence != 0) hash ^= LastCommittedEventSequence.GetHashCode();
    if (TimelineGeneration != 0) hash ^= TimelineGeneration.GetHashCode();
    if (RequiredTopologyGeneration != 0L) hash ^= RequiredTopologyGeneration.GetHashCode();
    if (ChunkCommittedEventSequence != 0) hash ^= ChunkCommittedEventSequence.GetHashCode();
    if (Ext.Length != 0) hash ^= Ext.GetHashCode();
    if (custom_ != null) hash ^= Custom.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  /// <summary>
  /// Delegates to InternalWriteTo through the buffer-based writer.
  /// </summary>
  public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
  }

  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // Defaults are skipped. For example, Epoch 0 writes nothing, while Epoch 5 writes tag byte 8
    // and then varint byte 5.
    if (Epoch != 0) {
      output.WriteRawTag(8);
      output.WriteUInt32(Epoch);
    }
    if (SnapshotId != 0UL) {
      output.WriteRawTag(16);
      output.WriteUInt64(SnapshotId);
    }
    if (HostCircuitStep != 0) {
      output.WriteRawTag(24);
      output.WriteInt32(HostCircuitStep);
    }
    if (ChunkX != 0) {
      output.WriteRawTag(32);
      output.WriteSInt32(ChunkX);
    }
    if (ChunkZ != 0) {
      output.WriteRawTag(40);
      output.WriteSInt32(ChunkZ);
    }
    if (PartIndex != 0) {
      output.WriteRawTag(48);
      output.WriteUInt32(PartIndex);
    }
    if (PartCount != 0) {
      output.WriteRawTag(56);
      output.WriteUInt32(PartCount);
    }
    if (Full != false) {
      output.WriteRawTag(64);
      output.WriteBool(Full);
    }
    // An empty list writes nothing. Otherwise each element becomes a tag-74 record, placed between
    // field 8 and field 10.
    elements_.WriteTo(ref output, _repeated_elements_codec);
    if (RequiredTerrainSequence != 0L) {
      output.WriteRawTag(80);
      output.WriteInt64(RequiredTerrainSequence);
    }
    if (LastCommittedEventSequence != 0) {
      output.WriteRawTag(88);
      output.WriteInt32(LastCommittedEventSequence);
    }
    if (TimelineGeneration != 0) {
      output.WriteRawTag(96);
      output.WriteInt32(TimelineGeneration);
    }
    if (RequiredTopologyGeneration != 0L) {
      output.WriteRawTag(104);
      output.WriteInt64(RequiredTopologyGeneration);
    }
    if (ChunkCommittedEventSequence != 0) {
      output.WriteRawTag(112);
      output.WriteUInt32(ChunkCommittedEventSequence);
    }
    if (Ext.Length != 0) {
      // 162, 6 is the two-byte varint of tag 802 = (100 << 3) | 2. The low seven bits are 34, set
      // to 162 by the continuation bit, and 802 >> 7 gives 6. Tag 810 for field 101 splits the
      // same way into 170, 6.
      output.WriteRawTag(162, 6);
      output.WriteBytes(Ext);
    }
    if (custom_ != null) {
      output.WriteRawTag(170, 6);
      output.WriteMessage(Custom);
    }
    // Unknown fields are written last, after all known fields, whatever their numbers.
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  /// <summary>
  /// Fields 1 to 14 have one-byte tags because their numbers are below 16. Fields 100 and 101 need
  /// two tag bytes, hence the 2 + terms below.
  /// </summary>
  public int CalculateSize() {
    int size = 0;
    if (Epoch != 0) {
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Epoch);
    }
    if (SnapshotId != 0UL) {
      size += 1 + pb::CodedOutputStream.ComputeUInt64Size(SnapshotId);
    }
    if (HostCircuitStep != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(HostCircuitStep);
    }
    if (ChunkX != 0) {
      size += 1 + pb::CodedOutputStream.ComputeSInt32Size(ChunkX);
    }
    if (ChunkZ != 0) {
      size += 1 + pb::CodedOutputStream.ComputeSInt32Size(ChunkZ);
    }
    if (PartIndex != 0) {
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(PartIndex);
    }
    if (PartCount != 0) {
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(PartCount);
    }
    if (Full != false) {
      // A true bool is one tag byte plus one value byte.
      size += 1 + 1;
    }
    size += elements_.CalculateSize(_repeated_elements_codec);
    if (RequiredTerrainSequence != 0L) {
      size += 1 + pb::CodedOutputStream.ComputeInt64Size(RequiredTerrainSequence);
    }
    if (LastCommittedEventSequence != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(LastCommittedEventSequence);
    }
    if (TimelineGeneration != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(TimelineGeneration);
    }
    if (RequiredTopologyGeneration != 0L) {
      size += 1 + pb::CodedOutputStream.ComputeInt64Size(RequiredTopologyGeneration);
    }
    if (ChunkCommittedEventSequence != 0) {
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ChunkCommittedEventSequence);
    }
    if (Ext.Length != 0) {
      // ComputeBytesSize includes the length prefix, so the total is 2 tag bytes, the length
      // varint and the payload.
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

  /// <summary>
  /// Scalars and Ext are replaced only when other holds a non-default value, so a zero in other
  /// never clears a value here. Elements are appended, and Custom is merged recursively.
  /// </summary>
  public void MergeFrom(CircuitSnapshotPart other) {
    if (other == null) {
      return;
    }
    if (other.Epoch != 0) {
      Epoch = other.Epoch;
    }
    if (other.SnapshotId != 0UL) {
      SnapshotId = other.SnapshotId;
    }
    if (other.HostCircuitStep != 0) {
      HostCircuitStep = other.HostCircuitStep;
    }
    if (other.ChunkX != 0) {
      ChunkX = other.ChunkX;
    }
    if (other.ChunkZ != 0) {
      ChunkZ = other.ChunkZ;
    }
    if (other.PartIndex != 0) {
      PartIndex = other.PartIndex;
    }
    if (other.PartCount != 0) {
      PartCount = other.PartCount;
    }
    if (other.Full != false) {
      Full = other.Full;
    }
    // Appends rather than replaces, so merging the same part twice duplicates its elements.
    elements_.Add(other.elements_);
    if (other.RequiredTerrainSequence != 0L) {
      RequiredTerrainSequence = other.RequiredTerrainSequence;
    }
    if (other.LastCommittedEventSequence != 0) {
      LastCommittedEventSequence = other.LastCommittedEventSequence;
    }
    if (other.TimelineGeneration != 0) {
      TimelineGeneration = other.TimelineGeneration;
    }
    if (other.RequiredTopologyGeneration != 0L) {
      RequiredTopologyGeneration = other.RequiredTopologyGeneration;
    }
    if (other.ChunkCommittedEventSequence != 0) {
      ChunkCommittedEventSequence = other.ChunkCommittedEventSequence;
    }
    if (other.Ext.Length != 0) {
      Ext = other.Ext;
    }
    // Creates an empty Any if needed and merges into it, so the two Any values are combined rather
    // than one replacing the other.
    if (other.custom_ != null) {
      if (custom_ == null) {
        Custom = new global::Google.Protobuf.WellKnownTypes.Any();
      }
      Custom.MergeFrom(other.Custom);
    }
    // Combines both unknown-field sets. The result stays null only if both are null.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  public void MergeFrom(pb::CodedInputStream input) {
    input.ReadRawMessage(this);
  }

  /// <summary>
  /// Reads tags until the stream reports 0 (end of input) and assigns each known field. A repeated
  /// scalar tag overwrites the earlier value, so the last occurrence wins.
  /// </summary>
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 ends a group. Returning here hands control back to the caller that opened the
      // group, instead of reading past its end.
      if ((tag & 7) == 4) {
        return;
      }
      switch(tag) {
        default:
          // Unmatched tags are stored in _unknownFields rather than discarded or rejected.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 8: {
          Epoch = input.ReadUInt32();
          break;
        }
        case 16: {
          SnapshotId = input.ReadUInt64();
          break;
        }
        case 24: {
          HostCircuitStep = input.ReadInt32();
          break;
        }
        case 32: {
          // Reads zigzag form, matching WriteSInt32. Reading these as plain int32 would turn -1
          // into -2147483648.
          ChunkX = input.ReadSInt32();
          break;
        }
        case 40: {
          ChunkZ = input.ReadSInt32();
          break;
        }
        case 48: {
          PartIndex = input.ReadUInt32();
          break;
        }
        case 56: {
          PartCount = input.ReadUInt32();
          break;
        }
        case 64: {
          Full = input.ReadBool();
          break;
        }
        case 74: {
          // Each tag-74 record adds one element, so elements arriving in several records
          // accumulate in arrival order.
          elements_.AddEntriesFrom(ref input, _repeated_elements_codec);
          break;
        }
        case 80: {
          RequiredTerrainSequence = input.ReadInt64();
          break;
        }
        case 88: {
          LastCommittedEventSequence = input.ReadInt32();
          break;
        }
        case 96: {
          TimelineGeneration = input.ReadInt32();
          break;
        }
        case 104: {
          RequiredTopologyGeneration = input.ReadInt64();
          break;
        }
        case 112: {
          ChunkCommittedEventSequence = input.ReadUInt32();
          break;
        }
        // 802 is tag (100 << 3) | 2, here as a single value. The setter's non-null check holds,
        // since ReadBytes returns a ByteString.
        case 802: {
          Ext = input.ReadBytes();
          break;
        }
        // If Custom already exists it is reused, so several occurrences of field 101, or a parse
        // into a populated message, merge into one Any.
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

#endregion

}

#endregion Designer generated code
