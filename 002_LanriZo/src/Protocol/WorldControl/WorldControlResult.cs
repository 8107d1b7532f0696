/*
 * Carries the reply to a world-control request as a protobuf message: a request id, an accepted
 * flag with a reject reason, two more boolean flags and two integers. Parser creates empty
 * instances and fills them through MergeFrom(CodedInputStream), which loops over tags in
 * InternalMergeFrom. WriteTo goes through InternalWriteTo, and CalculateSize must predict exactly
 * the bytes that method emits. Fields still at their default (0, false or "") are skipped when
 * writing, sizing, hashing and merging. Tags this class does not recognise are kept in
 * _unknownFields and carried through copying, merging, equality and output.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LanriZo.Protocol.WorldControl {

  #region Messages
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class WorldControlResult : pb::IMessage<WorldControlResult>, pb::IBufferMessage {

    /// <summary>
    /// Shared by all callers; its factory returns a fresh empty message that parsing then fills.
    /// </summary>
    private static readonly pb::MessageParser<WorldControlResult> _parser = new pb::MessageParser<WorldControlResult>(() => new WorldControlResult());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged in, which is why every use checks for
    /// null.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<WorldControlResult> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Index 1 is this message's position in the reflection file's message list, so reordering
      // that list would attach the wrong descriptor.
      get { return global::LanriZo.Protocol.WorldControl.WorldcontrolReflection.Descriptor.MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public WorldControlResult() {
    }

    /// <summary>
    /// A field-by-field copy is enough here because every field is a value type or an immutable
    /// string. Only the unknown-field set needs a real clone.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public WorldControlResult(WorldControlResult other) : this() {
      requestId_ = other.requestId_;
      accepted_ = other.accepted_;
      rejectReason_ = other.rejectReason_;
      precipitationStarted_ = other.precipitationStarted_;
      fogStarted_ = other.fogStarted_;
      timeResult_ = other.timeResult_;
      applied_ = other.applied_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public WorldControlResult Clone() {
      return new WorldControlResult(this);
    }

    /// <summary>Field number for the "requestId" field.</summary>
    public const int RequestIdFieldNumber = 1;
    private long requestId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public long RequestId {
      get { return requestId_; }
      set {
        requestId_ = value;
      }
    }

    /// <summary>Field number for the "accepted" field.</summary>
    public const int AcceptedFieldNumber = 2;
    private bool accepted_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Accepted {
      get { return accepted_; }
      set {
        accepted_ = value;
      }
    }

    /// <summary>Field number for the "rejectReason" field.</summary>
    public const int RejectReasonFieldNumber = 3;
    /// <summary>
    /// Starts as "" rather than null, so the Length checks below never meet a null string.
    /// </summary>
    private string rejectReason_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string RejectReason {
      get { return rejectReason_; }
      set {
        // A null value throws ArgumentNullException, which keeps the string non-null for the
        // writer, the size calculation and the hash code.
        rejectReason_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "precipitationStarted" field.</summary>
    public const int PrecipitationStartedFieldNumber = 4;
    private bool precipitationStarted_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool PrecipitationStarted {
      get { return precipitationStarted_; }
      set {
        precipitationStarted_ = value;
      }
    }

    /// <summary>Field number for the "fogStarted" field.</summary>
    public const int FogStartedFieldNumber = 5;
    private bool fogStarted_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool FogStarted {
      get { return fogStarted_; }
      set {
        fogStarted_ = value;
      }
    }

    /// <summary>Field number for the "timeResult" field.</summary>
    public const int TimeResultFieldNumber = 6;
    private int timeResult_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int TimeResult {
      get { return timeResult_; }
      set {
        timeResult_ = value;
      }
    }

    /// <summary>Field number for the "applied" field.</summary>
    public const int AppliedFieldNumber = 7;
    private int applied_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int Applied {
      get { return applied_; }
      set {
        applied_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as WorldControlResult);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(WorldControlResult other) {
      // Returns false on null before comparing any fields. The reference check then skips the
      // field-by-field comparison when both sides are the same object.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (RequestId != other.RequestId) return false;
      if (Accepted != other.Accepted) return false;
      if (RejectReason != other.RejectReason) return false;
      if (PrecipitationStarted != other.PrecipitationStarted) return false;
      if (FogStarted != other.FogStarted) return false;
      if (TimeResult != other.TimeResult) return false;
      if (Applied != other.Applied) return false;
      // The unknown-field sets must also match, so two messages with identical known fields can
      // still compare unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // Default fields are left out of the hash, matching how they are omitted from the wire, so
      // equal messages hash alike.
      int hash = 1;
      if (RequestId != 0L) hash ^= RequestId.GetHashCode();
      if (Accepted != false) hash ^= Accepted.GetHashCode();
      if (RejectReason.Length != 0) hash ^= RejectReason.GetHashCode();
      if (PrecipitationStarted != false) hash ^= PrecipitationStarted.GetHashCode();
      if (FogStarted != false) hash ^= FogStarted.GetHashCode();
      if (TimeResult != 0) hash ^= TimeResult.GetHashCode();
      if (Applied != 0) hash ^= Applied.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Produces JSON text for diagnostics, which the DebuggerDisplay attribute on the class also
      // shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields at their default value are not written at all; a reader then sees the default, so
      // nothing is lost.
      if (RequestId != 0L) {
        // Each tag is the field number shifted left by three, OR-ed with the wire type: field 1 as
        // a varint gives (1 << 3) | 0 = 8.
        output.WriteRawTag(8);
        output.WriteInt64(RequestId);
      }
      if (Accepted != false) {
        output.WriteRawTag(16);
        output.WriteBool(Accepted);
      }
      if (RejectReason.Length != 0) {
        // 26 = (3 << 3) | 2, where wire type 2 marks a length-prefixed UTF-8 string.
        output.WriteRawTag(26);
        output.WriteString(RejectReason);
      }
      if (PrecipitationStarted != false) {
        output.WriteRawTag(32);
        output.WriteBool(PrecipitationStarted);
      }
      if (FogStarted != false) {
        output.WriteRawTag(40);
        output.WriteBool(FogStarted);
      }
      if (TimeResult != 0) {
        output.WriteRawTag(48);
        // A negative int32 is written as a ten-byte varint, so a negative TimeResult or Applied
        // costs more than a small positive one.
        output.WriteInt32(TimeResult);
      }
      if (Applied != 0) {
        output.WriteRawTag(56);
        output.WriteInt32(Applied);
      }
      if (_unknownFields != null) {
        // Unknown fields go last, after every known field has been written.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // Each present field adds one byte for its tag, since every field number here is below 16,
      // plus the encoded value. For example, RequestId = 300 needs a two-byte varint, so it adds 1
      // + 2 = 3.
      int size = 0;
      if (RequestId != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(RequestId);
      }
      if (Accepted != false) {
        // A bool always encodes as a single varint byte, so no compute call is needed.
        size += 1 + 1;
      }
      if (RejectReason.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RejectReason);
      }
      if (PrecipitationStarted != false) {
        size += 1 + 1;
      }
      if (FogStarted != false) {
        size += 1 + 1;
      }
      if (TimeResult != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(TimeResult);
      }
      if (Applied != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Applied);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Only non-default values in other overwrite this message. A merge can therefore never reset a
    /// field back to 0, false or "". A null other leaves the message unchanged.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(WorldControlResult other) {
      if (other == null) {
        return;
      }
      if (other.RequestId != 0L) {
        RequestId = other.RequestId;
      }
      if (other.Accepted != false) {
        Accepted = other.Accepted;
      }
      if (other.RejectReason.Length != 0) {
        RejectReason = other.RejectReason;
      }
      if (other.PrecipitationStarted != false) {
        PrecipitationStarted = other.PrecipitationStarted;
      }
      if (other.FogStarted != false) {
        FogStarted = other.FogStarted;
      }
      if (other.TimeResult != 0) {
        TimeResult = other.TimeResult;
      }
      if (other.Applied != 0) {
        Applied = other.Applied;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage reads the stream by calling InternalMergeFrom below, so reading into a
      // message that already holds data merges onto it.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current message, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 closes a group, so reading stops there and the enclosing reader consumes that
      // tag.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are stored instead of dropped, so they are written back out
            // unchanged.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            RequestId = input.ReadInt64();
            break;
          }
          case 16: {
            Accepted = input.ReadBool();
            break;
          }
          case 26: {
            // If a tag appears more than once, the later value replaces the earlier one.
            RejectReason = input.ReadString();
            break;
          }
          case 32: {
            PrecipitationStarted = input.ReadBool();
            break;
          }
          case 40: {
            FogStarted = input.ReadBool();
            break;
          }
          case 48: {
            TimeResult = input.ReadInt32();
            break;
          }
          case 56: {
            Applied = input.ReadInt32();
            break;
          }
        }
      }
    }
  }
  #endregion


}
