/*
 * Holds one snapshot of clock and sequencing state as a protobuf message: unsigned and signed
 * counters, two doubles for elapsed and time-of-day values, two flags, a seed, an opaque byte
 * block and an optional Any payload. Writing goes WriteTo → WriteRawMessage → InternalWriteTo, and
 * CalculateSize must predict exactly the bytes that path emits. Reading goes Parser or
 * MergeFrom(CodedInputStream) → ReadRawMessage → InternalMergeFrom. Zero, false and empty values
 * are never written, and merging never copies them over. Fields this type does not recognise are
 * kept in _unknownFields and written back out.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Circuit {

#region Messages
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class CircuitClock : pb::IMessage<CircuitClock>
    , pb::IBufferMessage
{
  /// <summary>
  /// The factory builds a fresh CircuitClock for each parse, so parsed messages never share field
  /// state.
  /// </summary>
  private static readonly pb::MessageParser<CircuitClock> _parser = new pb::MessageParser<CircuitClock>(() => new CircuitClock());
  /// <summary>
  /// Stays null until parsing meets a tag this type does not handle. It takes part in equality,
  /// hashing, sizing and writing, so unknown data survives a read-then-write round trip.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pb::MessageParser<CircuitClock> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // Returns the first message type in CircuitReflection's file descriptor, so this class is tied
    // to that position in the descriptor's list.
    get { return global::LanriZo.Protocol.Circuit.CircuitReflection.Descriptor.MessageTypes[0]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public CircuitClock() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public CircuitClock(CircuitClock other) : this() {
    epoch_ = other.epoch_;
    hostCircuitStep_ = other.hostCircuitStep_;
    lastCommittedEventSequence_ = other.lastCommittedEventSequence_;
    terrainSequence_ = other.terrainSequence_;
    totalElapsedGameTime_ = other.totalElapsedGameTime_;
    timeOfDayOffset_ = other.timeOfDayOffset_;
    timelineGeneration_ = other.timelineGeneration_;
    paused_ = other.paused_;
    randomSeed_ = other.randomSeed_;
    accelerated_ = other.accelerated_;
    ext_ = other.ext_;
    // A null Custom stays null in the copy, which keeps the field absent rather than creating an
    // empty Any.
    custom_ = other.custom_ != null ? other.custom_.Clone() : null;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public CircuitClock Clone() {
    return new CircuitClock(this);
  }

  /// <summary>Field number for the "epoch" field.</summary>
  public const int EpochFieldNumber = 1;
  /// <summary>
  /// Field 1 is a varint, so its wire tag is (1 &lt;&lt; 3) | 0 = 8, the value tested in
  /// InternalWriteTo and InternalMergeFrom.
  /// </summary>
  private uint epoch_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public uint Epoch {
    get { return epoch_; }
    set {
      epoch_ = value;
    }
  }

  /// <summary>Field number for the "host_circuit_step" field.</summary>
  public const int HostCircuitStepFieldNumber = 2;
  private int hostCircuitStep_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int HostCircuitStep {
    get { return hostCircuitStep_; }
    set {
      hostCircuitStep_ = value;
    }
  }

  /// <summary>Field number for the "last_committed_event_sequence" field.</summary>
  public const int LastCommittedEventSequenceFieldNumber = 3;
  private int lastCommittedEventSequence_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int LastCommittedEventSequence {
    get { return lastCommittedEventSequence_; }
    set {
      lastCommittedEventSequence_ = value;
    }
  }

  /// <summary>Field number for the "terrain_sequence" field.</summary>
  public const int TerrainSequenceFieldNumber = 4;
  private long terrainSequence_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public long TerrainSequence {
    get { return terrainSequence_; }
    set {
      terrainSequence_ = value;
    }
  }

  /// <summary>Field number for the "total_elapsed_game_time" field.</summary>
  public const int TotalElapsedGameTimeFieldNumber = 5;
  private double totalElapsedGameTime_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public double TotalElapsedGameTime {
    get { return totalElapsedGameTime_; }
    set {
      totalElapsedGameTime_ = value;
    }
  }

  /// <summary>Field number for the "time_of_day_offset" field.</summary>
  public const int TimeOfDayOffsetFieldNumber = 6;
  private double timeOfDayOffset_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public double TimeOfDayOffset {
    get { return timeOfDayOffset_; }
    set {
      timeOfDayOffset_ = value;
    }
  }

  /// <summary>Field number for the "timeline_generation" field.</summary>
  public const int TimelineGenerationFieldNumber = 7;
  private int timelineGeneration_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int TimelineGeneration {
    get { return timelineGeneration_; }
    set {
      timelineGeneration_ = value;
    }
  }

  /// <summary>Field number for the "paused" field.</summary>
  public const int PausedFieldNumber = 8;
  private bool paused_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Paused {
    get { return paused_; }
    set {
      paused_ = value;
    }
  }

  /// <summary>Field number for the "random_seed" field.</summary>
  public const int RandomSeedFieldNumber = 9;
  private uint randomSeed_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public uint RandomSeed {
    get { return randomSeed_; }
    set {
      randomSeed_ = value;
    }
  }

  /// <summary>Field number for the "accelerated" field.</summary>
  public const int AcceleratedFieldNumber = 10;
  private bool accelerated_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Accelerated {
    get { return accelerated_; }
    set {
      accelerated_ = value;
    }
  }

  /// <summary>Field number for the "ext" field.</summary>
  public const int ExtFieldNumber = 100;
  /// <summary>
  /// Starts as Empty rather than null, so Ext.Length can be read without a null check. An empty
  /// value counts as unset and is not serialized.
  /// </summary>
  private pb::ByteString ext_ = pb::ByteString.Empty;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public pb::ByteString Ext {
    get { return ext_; }
    set {
      // CheckNotNull throws ArgumentNullException on null, so to clear this field assign
      // ByteString.Empty.
      ext_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "custom" field.</summary>
  public const int CustomFieldNumber = 101;
  /// <summary>
  /// This is the one field with real presence: null means absent and is distinct from an empty Any.
  /// </summary>
  private global::Google.Protobuf.WellKnownTypes.Any custom_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::Google.Protobuf.WellKnownTypes.Any Custom {
    get { return custom_; }
    set {
      // Unlike Ext, null is accepted here and clears the field.
      custom_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override bool Equals(object other) {
    // A non-CircuitClock argument becomes null through the as cast, so the typed overload returns
    // false.
    return Equals(other as CircuitClock);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Equals(CircuitClock other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (Epoch != other.Epoch) return false;
    if (HostCircuitStep != other.HostCircuitStep) return false;
    if (LastCommittedEventSequence != other.LastCommittedEventSequence) return false;
    if (TerrainSequence != other.TerrainSequence) return false;
    // The bitwise comparer matches the raw 64-bit patterns. NaN equals a NaN with the same bits,
    // while 0.0 and -0.0 are treated as different.
    if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(TotalElapsedGameTime, other.TotalElapsedGameTime)) return false;
    if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(TimeOfDayOffset, other.TimeOfDayOffset)) return false;
    if (TimelineGeneration != other.TimelineGeneration) return false;
    if (Paused != other.Paused) return false;
    if (RandomSeed != other.RandomSeed) return false;
    if (Accelerated != other.Accelerated) return false;
    // ByteString overloads != to compare contents, not references.
    if (Ext != other.Ext) return false;
    if (!object.Equals(Custom, other.Custom)) return false;
    // Two messages whose known fields all match are still unequal if their retained unknown fields
    // differ.
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override int GetHashCode() {
    // Fields at their default value are skipped, matching what is serialized. Messages that Equals
    // reports as equal therefore always produce the same hash.
    int hash = 1;
    if (Epoch != 0) hash ^= Epoch.GetHashCode();
    if (HostCircuitStep != 0) hash ^= HostCircuitStep.GetHashCode();
    if (LastCommittedEventSequence != 0) hash ^= LastCommittedEventSequence.GetHashCode();
    if (TerrainSequence != 0L) hash ^= TerrainSequence.GetHashCode();
    if (TotalElapsedGameTime != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(TotalElapsedGameTime);
    if (TimeOfDayOffset != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(TimeOfDayOffset);
    if (TimelineGeneration != 0) hash ^= TimelineGeneration.GetHashCode();
    if (Paused != false) hash ^= Paused.GetHashCode();
    if (RandomSeed != 0) hash ^= RandomSeed.GetHashCode();
    if (Accelerated != false) hash ^= Accelerated.GetHashCode();
    if (Ext.Length != 0) hash ^= Ext.GetHashCode();
    if (custom_ != null) hash ^= Custom.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override string ToString() {
    // Returns a JSON rendering, which the DebuggerDisplay attribute on the class also uses.
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    // WriteRawMessage calls InternalWriteTo below with a write context over this stream.
    output.WriteRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // Fields are written in ascending field-number order, and each default value is left out, so
    // an all-default message writes zero bytes.
    if (Epoch != 0) {
      output.WriteRawTag(8);
      output.WriteUInt32(Epoch);
    }
    if (HostCircuitStep != 0) {
      output.WriteRawTag(16);
      output.WriteInt32(HostCircuitStep);
    }
    if (LastCommittedEventSequence != 0) {
      output.WriteRawTag(24);
      output.WriteInt32(LastCommittedEventSequence);
    }
    if (TerrainSequence != 0L) {
      output.WriteRawTag(32);
      output.WriteInt64(TerrainSequence);
    }
    if (TotalElapsedGameTime != 0D) {
      // Tag 41 is field 5 with wire type 1 (fixed 64-bit): (5 << 3) | 1 = 41. Field 6 gives 49 the
      // same way.
      output.WriteRawTag(41);
      output.WriteDouble(TotalElapsedGameTime);
    }
    if (TimeOfDayOffset != 0D) {
      output.WriteRawTag(49);
      output.WriteDouble(TimeOfDayOffset);
    }
    if (TimelineGeneration != 0) {
      output.WriteRawTag(56);
      output.WriteInt32(TimelineGeneration);
    }
    if (Paused != false) {
      output.WriteRawTag(64);
      output.WriteBool(Paused);
    }
    if (RandomSeed != 0) {
      output.WriteRawTag(72);
      output.WriteUInt32(RandomSeed);
    }
    if (Accelerated != false) {
      output.WriteRawTag(80);
      output.WriteBool(Accelerated);
    }
    if (Ext.Length != 0) {
      // The tag for field 100 with wire type 2 is 802, which needs a two-byte varint. 802 & 0x7F =
      // 34, plus the continuation bit gives 162, and 802 >> 7 = 6.
      output.WriteRawTag(162, 6);
      output.WriteBytes(Ext);
    }
    if (custom_ != null) {
      output.WriteRawTag(170, 6);
      // WriteMessage writes the Any's length before its bytes, so a reader can find where it ends.
      output.WriteMessage(Custom);
    }
    if (_unknownFields != null) {
      // Unknown fields go after all known fields, keeping whatever the parser retained.
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int CalculateSize() {
    // This must match InternalWriteTo byte for byte, because the size becomes the length prefix
    // when this message is nested. For example, Epoch = 300 costs 1 tag byte + 2 varint bytes = 3.
    int size = 0;
    if (Epoch != 0) {
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Epoch);
    }
    if (HostCircuitStep != 0) {
      // A negative int32 is sign-extended to 64 bits on the wire, so any negative HostCircuitStep
      // costs 1 + 10 bytes.
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(HostCircuitStep);
    }
    if (LastCommittedEventSequence != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(LastCommittedEventSequence);
    }
    if (TerrainSequence != 0L) {
      size += 1 + pb::CodedOutputStream.ComputeInt64Size(TerrainSequence);
    }
    if (TotalElapsedGameTime != 0D) {
      // A double always takes 8 bytes regardless of its value, plus 1 tag byte.
      size += 1 + 8;
    }
    if (TimeOfDayOffset != 0D) {
      size += 1 + 8;
    }
    if (TimelineGeneration != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(TimelineGeneration);
    }
    if (Paused != false) {
      size += 1 + 1;
    }
    if (RandomSeed != 0) {
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(RandomSeed);
    }
    if (Accelerated != false) {
      size += 1 + 1;
    }
    if (Ext.Length != 0) {
      // This field takes 2 bytes for the tag (see the 162, 6 tag above), then the length varint,
      // then the content.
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
  public void MergeFrom(CircuitClock other) {
    // A null source leaves this instance unchanged rather than throwing.
    if (other == null) {
      return;
    }
    // Only non-default source values overwrite. With this.Epoch = 5 and other.Epoch = 0, Epoch
    // stays 5, so a merge can never reset a field to zero or false.
    if (other.Epoch != 0) {
      Epoch = other.Epoch;
    }
    if (other.HostCircuitStep != 0) {
      HostCircuitStep = other.HostCircuitStep;
    }
    if (other.LastCommittedEventSequence != 0) {
      LastCommittedEventSequence = other.LastCommittedEventSequence;
    }
    if (other.TerrainSequence != 0L) {
      TerrainSequence = other.TerrainSequence;
    }
    if (other.TotalElapsedGameTime != 0D) {
      TotalElapsedGameTime = other.TotalElapsedGameTime;
    }
    if (other.TimeOfDayOffset != 0D) {
      TimeOfDayOffset = other.TimeOfDayOffset;
    }
    if (other.TimelineGeneration != 0) {
      TimelineGeneration = other.TimelineGeneration;
    }
    if (other.Paused != false) {
      Paused = other.Paused;
    }
    if (other.RandomSeed != 0) {
      RandomSeed = other.RandomSeed;
    }
    if (other.Accelerated != false) {
      Accelerated = other.Accelerated;
    }
    if (other.Ext.Length != 0) {
      Ext = other.Ext;
    }
    // Custom is merged field by field into the existing Any rather than replaced. If this side has
    // none, an empty Any is created first to receive the merge.
    if (other.custom_ != null) {
      if (custom_ == null) {
        Custom = new global::Google.Protobuf.WellKnownTypes.Any();
      }
      Custom.MergeFrom(other.Custom);
    }
    // Unknown fields from both sides are combined, not replaced.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    // Reading into an existing instance merges into its current values, using the same rules as
    // InternalMergeFrom.
    input.ReadRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // ReadTag returns 0 at the end of input, which is the only normal way out of this loop.
    while ((tag = input.ReadTag()) != 0) {
    // Wire type 4 marks the end of a group. Returning here leaves that tag for an enclosing group
    // reader.
    if ((tag & 7) == 4) {
      // Abort on any end group tag.
      return;
    }
    switch(tag) {
      default:
        // Any unmatched tag is kept rather than rejected. That includes a known field number sent
        // with an unexpected wire type, such as field 1 as fixed 32-bit (tag 13).
        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        break;
      case 8: {
        // If a scalar field appears more than once, each read overwrites the last, so the final
        // occurrence wins.
        Epoch = input.ReadUInt32();
        break;
      }
      case 16: {
        HostCircuitStep = input.ReadInt32();
        break;
      }
      case 24: {
        LastCommittedEventSequence = input.ReadInt32();
        break;
      }
      case 32: {
        TerrainSequence = input.ReadInt64();
        break;
      }
      case 41: {
        TotalElapsedGameTime = input.ReadDouble();
        break;
      }
      case 49: {
        TimeOfDayOffset = input.ReadDouble();
        break;
      }
      case 56: {
        TimelineGeneration = input.ReadInt32();
        break;
      }
      case 64: {
        Paused = input.ReadBool();
        break;
      }
      case 72: {
        RandomSeed = input.ReadUInt32();
        break;
      }
      case 80: {
        Accelerated = input.ReadBool();
        break;
      }
      // Both Ext and Custom use wire type 2 with their field numbers: (100 << 3) | 2 = 802 and
      // (101 << 3) | 2 = 810.
      case 802: {
        Ext = input.ReadBytes();
        break;
      }
      case 810: {
        // Repeated occurrences of field 101 merge into the same Any instead of replacing it,
        // matching the object-level MergeFrom.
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
