#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.Vitals {

#region Messages
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class PlayerVitalsEntry : pb::IMessage<PlayerVitalsEntry>
    , pb::IDeepCloneable<PlayerVitalsEntry>, pb::IBufferMessage
{
  private static readonly pb::MessageParser<PlayerVitalsEntry> _parser = new pb::MessageParser<PlayerVitalsEntry>(() => new PlayerVitalsEntry());
  private pb::UnknownFieldSet _unknownFields;
  public static pb::MessageParser<PlayerVitalsEntry> Parser { get { return _parser; } }

  public static pbr::MessageDescriptor Descriptor {
    get { return global::LanriZo.Protocol.Vitals.VitalsReflection.Descriptor.MessageTypes[3]; }
  }

  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  public PlayerVitalsEntry() {
  }

  public PlayerVitalsEntry(PlayerVitalsEntry other) : this() {
    clientId_ = other.clientId_;
    slot_ = other.slot_;
    revision_ = other.revision_;
    values_ = other.values_ != null ? other.values_.Clone() : null;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  public PlayerVitalsEntry Clone() {
    return new PlayerVitalsEntry(this);
  }

  /// <summary>Field number for the "client_id" field.</summary>
  public const int ClientIdFieldNumber = 1;
  private uint clientId_;
  public uint ClientId {
    get { return clientId_; }
    set {
      clientId_ = value;
    }
  }

  /// <summary>Field number for the "slot" field.</summary>
  public const int SlotFieldNumber = 2;
  private uint slot_;
  public uint Slot {
    get { return slot_; }
    set {
      slot_ = value;
    }
  }

  /// <summary>Field number for the "revision" field.</summary>
  public const int RevisionFieldNumber = 3;
  private uint revision_;
  public uint Revision {
    get { return revision_; }
    set {
      revision_ = value;
    }
  }

  /// <summary>Field number for the "values" field.</summary>
  public const int ValuesFieldNumber = 4;
  private global::LanriZo.Protocol.Vitals.PlayerVitalsValues values_;
  public global::LanriZo.Protocol.Vitals.PlayerVitalsValues Values {
    get { return values_; }
    set {
      values_ = value;
    }
  }

  public override bool Equals(object other) {
    return Equals(other as PlayerVitalsEntry);
  }

  public bool Equals(PlayerVitalsEntry other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (ClientId != other.ClientId) return false;
    if (Slot != other.Slot) return false;
    if (Revision != other.Revision) return false;
    if (!object.Equals(Values, other.Values)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  public override int GetHashCode() {
    int hash = 1;
    if (ClientId != 0) hash ^= ClientId.GetHashCode();
    if (Slot != 0) hash ^= Slot.GetHashCode();
    if (Revision != 0) hash ^= Revision.GetHashCode();
    if (values_ != null) hash ^= Values.GetHashCode();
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
    if (ClientId != 0) {
      output.WriteRawTag(8);
      output.WriteUInt32(ClientId);
    }
    if (Slot != 0) {
      output.WriteRawTag(16);
      output.WriteUInt32(Slot);
    }
    if (Revision != 0) {
      output.WriteRawTag(24);
      output.WriteUInt32(Revision);
    }
    if (values_ != null) {
      output.WriteRawTag(34);
      output.WriteMessage(Values);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  public int CalculateSize() {
    int size = 0;
    if (ClientId != 0) {
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ClientId);
    }
    if (Slot != 0) {
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Slot);
    }
    if (Revision != 0) {
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Revision);
    }
    if (values_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Values);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  public void MergeFrom(PlayerVitalsEntry other) {
    if (other == null) {
      return;
    }
    if (other.ClientId != 0) {
      ClientId = other.ClientId;
    }
    if (other.Slot != 0) {
      Slot = other.Slot;
    }
    if (other.Revision != 0) {
      Revision = other.Revision;
    }
    if (other.values_ != null) {
      if (values_ == null) {
        Values = new global::LanriZo.Protocol.Vitals.PlayerVitalsValues();
      }
      Values.MergeFrom(other.Values);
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
          ClientId = input.ReadUInt32();
          break;
        }
        case 16: {
          Slot = input.ReadUInt32();
          break;
        }
        case 24: {
          Revision = input.ReadUInt32();
          break;
        }
        case 34: {
          if (values_ == null) {
            Values = new global::LanriZo.Protocol.Vitals.PlayerVitalsValues();
          }
          input.ReadMessage(Values);
          break;
        }
      }
    }
  }
}

#endregion

}

#endregion Designer generated code
