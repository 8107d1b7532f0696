#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Vitals {

#region Messages
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class PlayerVitalsReport : pb::IMessage<PlayerVitalsReport>
    , pb::IDeepCloneable<PlayerVitalsReport>, pb::IBufferMessage
{
  private static readonly pb::MessageParser<PlayerVitalsReport> _parser = new pb::MessageParser<PlayerVitalsReport>(() => new PlayerVitalsReport());
  private pb::UnknownFieldSet _unknownFields;
  public static pb::MessageParser<PlayerVitalsReport> Parser { get { return _parser; } }

  public static pbr::MessageDescriptor Descriptor {
    get { return global::LanriZo.Protocol.Vitals.VitalsReflection.Descriptor.MessageTypes[4]; }
  }

  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  public PlayerVitalsReport() {
  }

  public PlayerVitalsReport(PlayerVitalsReport other) : this() {
    sequence_ = other.sequence_;
    entries_ = other.entries_.Clone();
    ext_ = other.ext_;
    custom_ = other.custom_ != null ? other.custom_.Clone() : null;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  public PlayerVitalsReport Clone() {
    return new PlayerVitalsReport(this);
  }

  /// <summary>Field number for the "sequence" field.</summary>
  public const int SequenceFieldNumber = 1;
  private uint sequence_;
  public uint Sequence {
    get { return sequence_; }
    set {
      sequence_ = value;
    }
  }

  /// <summary>Field number for the "entries" field.</summary>
  public const int EntriesFieldNumber = 2;
  private static readonly pb::FieldCodec<global::LanriZo.Protocol.Vitals.PlayerVitalsEntry> _repeated_entries_codec
      = pb::FieldCodec.ForMessage(18, global::LanriZo.Protocol.Vitals.PlayerVitalsEntry.Parser);
  private readonly pbc::RepeatedField<global::LanriZo.Protocol.Vitals.PlayerVitalsEntry> entries_ = new pbc::RepeatedField<global::LanriZo.Protocol.Vitals.PlayerVitalsEntry>();
  public pbc::RepeatedField<global::LanriZo.Protocol.Vitals.PlayerVitalsEntry> Entries {
    get { return entries_; }
  }

  /// <summary>Field number for the "ext" field.</summary>
  public const int ExtFieldNumber = 100;
  private pb::ByteString ext_ = pb::ByteString.Empty;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public pb::ByteString Ext {
    get { return ext_; }
    set {
      ext_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "custom" field.</summary>
  public const int CustomFieldNumber = 101;
  private global::Google.Protobuf.WellKnownTypes.Any custom_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public global::Google.Protobuf.WellKnownTypes.Any Custom {
    get { return custom_; }
    set {
      custom_ = value;
    }
  }

  public override bool Equals(object other) {
    return Equals(other as PlayerVitalsReport);
  }

  public bool Equals(PlayerVitalsReport other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (Sequence != other.Sequence) return false;
    if(!entries_.Equals(other.entries_)) return false;
    if (Ext != other.Ext) return false;
    if (!object.Equals(Custom, other.Custom)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  public override int GetHashCode() {
    int hash = 1;
    if (Sequence != 0) hash ^= Sequence.GetHashCode();
    hash ^= entries_.GetHashCode();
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

  public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
  }

  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    if (Sequence != 0) {
      output.WriteRawTag(8);
      output.WriteUInt32(Sequence);
    }
    entries_.WriteTo(ref output, _repeated_entries_codec);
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

  public int CalculateSize() {
    int size = 0;
    if (Sequence != 0) {
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Sequence);
    }
    size += entries_.CalculateSize(_repeated_entries_codec);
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

  public void MergeFrom(PlayerVitalsReport other) {
    if (other == null) {
      return;
    }
    if (other.Sequence != 0) {
      Sequence = other.Sequence;
    }
    entries_.Add(other.entries_);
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

  public void MergeFrom(pb::CodedInputStream input) {
    input.ReadRawMessage(this);
  }

  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
    if ((tag & 7) == 4) {
      // Abort on any end group tag.
      return;
    }
    switch(tag) {
        default:
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 8: {
          Sequence = input.ReadUInt32();
          break;
        }
        case 18: {
          entries_.AddEntriesFrom(ref input, _repeated_entries_codec);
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

#endregion

}

#endregion Designer generated code
