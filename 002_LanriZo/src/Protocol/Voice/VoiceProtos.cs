/*
 * Defines two protocol-buffer messages in the proto3 style: VoicePacket, which carries a sender
 * id, sequence number, flags, format code and a byte payload, and VoiceState, which carries
 * support, microphone and push-to-talk switches, a reason text and a format code. Both also carry
 * an opaque Ext byte field and an optional Any called Custom. Each message parses itself from a
 * ParseContext, sizes itself with CalculateSize and writes itself to a WriteContext. A field left
 * at its default value (zero, false, empty, or null for Custom) is skipped on the wire. Unknown
 * tags are kept in _unknownFields and written back out, so data passes through even when its
 * fields are not declared here.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;
using System;
using System.Diagnostics;
using System.Linq;
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

namespace LanriZo.Protocol.Voice {
  /// <summary>
  /// Message for one voice packet; field numbers 1 to 5 plus 100 and 101 fix its wire layout, so
  /// changing any FieldNumber constant breaks compatibility with existing encoded data.
  /// </summary>
  [DebuggerDisplay("{ToString(),nq}")]
  public sealed class VoicePacket : IMessage<VoicePacket>
      , IBufferMessage {
    /// <summary>
    /// Holds fields read from input whose tag this class does not handle; stays null until one is
    /// seen, and takes part in equality, hashing, size and output.
    /// </summary>
    private UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "source_client_id" field.</summary>
    public const int SourceClientIdFieldNumber = 1;
    private int sourceClientId_;

    /// <summary>Field number for the "sequence" field.</summary>
    public const int SequenceFieldNumber = 2;
    private uint sequence_;

    /// <summary>Field number for the "flags" field.</summary>
    public const int FlagsFieldNumber = 3;
    private uint flags_;

    /// <summary>Field number for the "format" field.</summary>
    public const int FormatFieldNumber = 5;
    /// <summary>
    /// Declared after flags_ but numbered 5, so on the wire it is written after Data (field 4), not
    /// in declaration order.
    /// </summary>
    private uint format_;

    /// <summary>Field number for the "data" field.</summary>
    public const int DataFieldNumber = 4;
    /// <summary>
    /// Starts as ByteString.Empty and the setter rejects null, so Data.Length can be read anywhere
    /// without a null check.
    /// </summary>
    private ByteString data_ = ByteString.Empty;

    /// <summary>Field number for the "ext" field.</summary>
    public const int ExtFieldNumber = 100;
    private ByteString ext_ = ByteString.Empty;

    /// <summary>Field number for the "custom" field.</summary>
    public const int CustomFieldNumber = 101;
    /// <summary>
    /// Null means the field is absent; an empty Any that is not null is still written, with two tag
    /// bytes and a zero length.
    /// </summary>
    private Any custom_;

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public static MessageParser<VoicePacket> Parser { get; } = new MessageParser<VoicePacket>(() => new VoicePacket());
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public static MessageDescriptor Descriptor {
      // The 0 is a position in VoiceReflection's list of message types, so this class must match
      // the first message there.
      get { return global::LanriZo.Protocol.Voice.VoiceReflection.Descriptor.MessageTypes[0]; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] MessageDescriptor IMessage.Descriptor {
      get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public VoicePacket() {
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public VoicePacket(VoicePacket other) : this() {
      sourceClientId_ = other.sourceClientId_;
      sequence_ = other.sequence_;
      flags_ = other.flags_;
      format_ = other.format_;
      data_ = other.data_;
      ext_ = other.ext_;
      custom_ = other.custom_ != null ? other.custom_.Clone() : null;
      _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public VoicePacket Clone() {
      return new VoicePacket(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public int SourceClientId {
      get { return sourceClientId_; }
      set {
        sourceClientId_ = value;
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public uint Sequence {
      get { return sequence_; }
      set {
        sequence_ = value;
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public uint Flags {
      get { return flags_; }
      set {
        flags_ = value;
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public uint Format {
      get { return format_; }
      set {
        format_ = value;
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public ByteString Data {
      get { return data_; }
      set {
        // CheckNotNull throws ArgumentNullException on null, which keeps the never-null rule for
        // data_.
        data_ = ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public ByteString Ext {
      get { return ext_; }
      set {
        ext_ = ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>
    /// Extension/custom payload
    /// </summary>
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public Any Custom {
      get { return custom_; }
      set {
        // No null check here: assigning null removes the field, and it is then left out of output,
        // size and hash.
        custom_ = value;
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public override bool Equals(object other) {
      return Equals(other as VoicePacket);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public bool Equals(VoicePacket other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (SourceClientId != other.SourceClientId) return false;
      if (Sequence != other.Sequence) return false;
      if (Flags != other.Flags) return false;
      if (Format != other.Format) return false;
      // ByteString's != compares contents, so two packets holding the same bytes in different
      // instances are still equal.
      if (Data != other.Data) return false;
      if (Ext != other.Ext) return false;
      if (!object.Equals(Custom, other.Custom)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each field that differs from its default, so
      // default-valued fields leave the result unchanged, matching what is written.
      int hash = 1;
      if (SourceClientId != 0) hash ^= SourceClientId.GetHashCode();
      if (Sequence != 0) hash ^= Sequence.GetHashCode();
      if (Flags != 0) hash ^= Flags.GetHashCode();
      if (Format != 0) hash ^= Format.GetHashCode();
      if (Data.Length != 0) hash ^= Data.GetHashCode();
      if (Ext.Length != 0) hash ^= Ext.GetHashCode();
      if (custom_ != null) hash ^= Custom.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public override string ToString() {
      return JsonFormatter.ToDiagnosticString(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public void WriteTo(CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] void IBufferMessage.InternalWriteTo(ref WriteContext output) {
      // Each tag byte is the field number shifted left by three, ORed with the wire type; for
      // SourceClientId that is (1 << 3) | 0 = 8, a varint.
      if (SourceClientId != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(SourceClientId);
      }
      if (Sequence != 0) {
        output.WriteRawTag(16);
        output.WriteUInt32(Sequence);
      }
      if (Flags != 0) {
        output.WriteRawTag(24);
        output.WriteUInt32(Flags);
      }
      if (Data.Length != 0) {
        // 34 is (4 << 3) | 2: field 4 with a length-delimited wire type, followed by the length
        // and then the bytes.
        output.WriteRawTag(34);
        output.WriteBytes(Data);
      }
      if (Format != 0) {
        output.WriteRawTag(40);
        output.WriteUInt32(Format);
      }
      if (Ext.Length != 0) {
        // Tag 802 is (100 << 3) | 2; it is too large for one varint byte, so it is written as 162
        // (802 & 127 = 34, with the continuation bit 128 set) and then 6 (802 >> 7).
        output.WriteRawTag(162, 6);
        output.WriteBytes(Ext);
      }
      if (custom_ != null) {
        // Tag 810 is (101 << 3) | 2, which encodes as 170 and then 6 in the same way as Ext's tag.
        output.WriteRawTag(170, 6);
        output.WriteMessage(Custom);
      }
      // Unknown fields are written last, after every declared field, in their original encoded
      // form.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public int CalculateSize() {
      // Must count exactly the bytes InternalWriteTo emits, using the same skip rules; for
      // example, SourceClientId 300 gives 1 tag byte plus a 2-byte varint, so 3.
      int size = 0;
      if (SourceClientId != 0) {
        // A negative int32 is encoded as a 10-byte varint, so SourceClientId -1 adds 11 here.
        size += 1 + CodedOutputStream.ComputeInt32Size(SourceClientId);
      }
      if (Sequence != 0) {
        size += 1 + CodedOutputStream.ComputeUInt32Size(Sequence);
      }
      if (Flags != 0) {
        size += 1 + CodedOutputStream.ComputeUInt32Size(Flags);
      }
      if (Format != 0) {
        size += 1 + CodedOutputStream.ComputeUInt32Size(Format);
      }
      if (Data.Length != 0) {
        size += 1 + CodedOutputStream.ComputeBytesSize(Data);
      }
      if (Ext.Length != 0) {
        // The tag takes 2 bytes because field number 100 does not fit in a single varint tag byte.
        size += 2 + CodedOutputStream.ComputeBytesSize(Ext);
      }
      if (custom_ != null) {
        size += 2 + CodedOutputStream.ComputeMessageSize(Custom);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public void MergeFrom(VoicePacket other) {
      if (other == null) {
        return;
      }
      if (other.SourceClientId != 0) {
        SourceClientId = other.SourceClientId;
      }
      if (other.Sequence != 0) {
        Sequence = other.Sequence;
      }
      if (other.Flags != 0) {
        Flags = other.Flags;
      }
      if (other.Format != 0) {
        Format = other.Format;
      }
      if (other.Data.Length != 0) {
        Data = other.Data;
      }
      if (other.Ext.Length != 0) {
        Ext = other.Ext;
      }
      if (other.custom_ != null) {
        // Custom is merged field by field into the existing Any rather than replaced, and an Any
        // is created first if there is none.
        if (custom_ == null) {
          Custom = new global::Google.Protobuf.WellKnownTypes.Any();
        }
        Custom.MergeFrom(other.Custom);
      }
      // Adds the unknown fields of other to this message's set, creating the set when this side
      // has none.
      _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public void MergeFrom(CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
      uint tag;
      // Reads tags until ReadTag returns 0, which marks the end of this message's input; when a
      // field repeats, the last scalar value wins.
      while ((tag = input.ReadTag()) != 0) {
      // A tag whose low three bits are 4 ends a group, so parsing stops and returns to the caller.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown field numbers, and known numbers arriving with an unexpected wire type (for
            // example field 4 as tag 32), are stored rather than rejected.
            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            SourceClientId = input.ReadInt32();
            break;
          }
          case 16: {
            Sequence = input.ReadUInt32();
            break;
          }
          case 24: {
            Flags = input.ReadUInt32();
            break;
          }
          case 34: {
            Data = input.ReadBytes();
            break;
          }
          case 40: {
            Format = input.ReadUInt32();
            break;
          }
          // 802 is the combined tag for field 100 in length-delimited form; the two bytes 162, 6
          // written on output decode back to this value.
          case 802: {
            Ext = input.ReadBytes();
            break;
          }
          case 810: {
            // If Custom appears more than once, each later occurrence merges into the same Any
            // instead of replacing it.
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

  /// <summary>
  /// Message describing voice availability and microphone settings; it shares the Ext and Custom
  /// field numbers 100 and 101, and the same skip-default encoding, with VoicePacket.
  /// </summary>
  [DebuggerDisplay("{ToString(),nq}")]
  public sealed class VoiceState : IMessage<VoiceState>
      , IBufferMessage {
    private UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "supported" field.</summary>
    public const int SupportedFieldNumber = 1;
    private bool supported_;

    /// <summary>Field number for the "mic_enabled" field.</summary>
    public const int MicEnabledFieldNumber = 2;
    private bool micEnabled_;

    /// <summary>Field number for the "push_to_talk" field.</summary>
    public const int PushToTalkFieldNumber = 3;
    private bool pushToTalk_;

    /// <summary>Field number for the "reason" field.</summary>
    public const int ReasonFieldNumber = 4;
    /// <summary>
    /// Starts as an empty string and the setter rejects null, so Reason.Length is always safe to
    /// read.
    /// </summary>
    private string reason_ = "";

    /// <summary>Field number for the "format" field.</summary>
    public const int FormatFieldNumber = 5;
    private uint format_;

    /// <summary>Field number for the "ext" field.</summary>
    public const int ExtFieldNumber = 100;
    private ByteString ext_ = ByteString.Empty;

    /// <summary>Field number for the "custom" field.</summary>
    public const int CustomFieldNumber = 101;
    private Any custom_;

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public static MessageParser<VoiceState> Parser { get; } = new MessageParser<VoiceState>(() => new VoiceState());
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public static MessageDescriptor Descriptor {
      // Index 1 ties this class to the second message type in VoiceReflection's descriptor.
      get { return global::LanriZo.Protocol.Voice.VoiceReflection.Descriptor.MessageTypes[1]; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] MessageDescriptor IMessage.Descriptor {
      get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public VoiceState() {
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public VoiceState(VoiceState other) : this() {
      supported_ = other.supported_;
      micEnabled_ = other.micEnabled_;
      pushToTalk_ = other.pushToTalk_;
      reason_ = other.reason_;
      format_ = other.format_;
      ext_ = other.ext_;
      custom_ = other.custom_ != null ? other.custom_.Clone() : null;
      _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public VoiceState Clone() {
      return new VoiceState(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public bool Supported {
      get { return supported_; }
      set {
        supported_ = value;
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public bool MicEnabled {
      get { return micEnabled_; }
      set {
        micEnabled_ = value;
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public bool PushToTalk {
      get { return pushToTalk_; }
      set {
        pushToTalk_ = value;
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public string Reason {
      get { return reason_; }
      set {
        // A null value throws ArgumentNullException; use "" to clear the reason.
        reason_ = ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public uint Format {
      get { return format_; }
      set {
        format_ = value;
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public ByteString Ext {
      get { return ext_; }
      set {
        ext_ = ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>
    /// Extension/custom payload
    /// </summary>
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public Any Custom {
      get { return custom_; }
      set {
        custom_ = value;
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public override bool Equals(object other) {
      return Equals(other as VoiceState);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public bool Equals(VoiceState other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Supported != other.Supported) return false;
      if (MicEnabled != other.MicEnabled) return false;
      if (PushToTalk != other.PushToTalk) return false;
      // String != compares characters by ordinal value, so case or culture differences make two
      // states unequal.
      if (Reason != other.Reason) return false;
      if (Format != other.Format) return false;
      if (Ext != other.Ext) return false;
      if (!object.Equals(Custom, other.Custom)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public override int GetHashCode() {
      int hash = 1;
      // A bool is only hashed when it is true, which matches the output rule that false is never
      // written.
      if (Supported) hash ^= Supported.GetHashCode();
      if (MicEnabled) hash ^= MicEnabled.GetHashCode();
      if (PushToTalk) hash ^= PushToTalk.GetHashCode();
      if (Reason.Length != 0) hash ^= Reason.GetHashCode();
      if (Format != 0) hash ^= Format.GetHashCode();
      if (Ext.Length != 0) hash ^= Ext.GetHashCode();
      if (custom_ != null) hash ^= Custom.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public override string ToString() {
      return JsonFormatter.ToDiagnosticString(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public void WriteTo(CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] void IBufferMessage.InternalWriteTo(ref WriteContext output) {
      // A false bool is the default and is not written, so a receiver cannot tell a false value
      // apart from a field that is missing.
      if (Supported != false) {
        output.WriteRawTag(8);
        output.WriteBool(Supported);
      }
      if (MicEnabled != false) {
        output.WriteRawTag(16);
        output.WriteBool(MicEnabled);
      }
      if (PushToTalk != false) {
        output.WriteRawTag(24);
        output.WriteBool(PushToTalk);
      }
      if (Reason.Length != 0) {
        output.WriteRawTag(34);
        // WriteString writes a length prefix and then the UTF-8 bytes of Reason.
        output.WriteString(Reason);
      }
      if (Format != 0) {
        output.WriteRawTag(40);
        output.WriteUInt32(Format);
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
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public int CalculateSize() {
      int size = 0;
      if (Supported != false) {
        // One tag byte plus one byte for the value of true.
        size += 1 + 1;
      }
      if (MicEnabled != false) {
        size += 1 + 1;
      }
      if (PushToTalk != false) {
        size += 1 + 1;
      }
      if (Reason.Length != 0) {
        // ComputeStringSize covers the length prefix and the UTF-8 bytes; "busy" gives 1 + 4 = 5,
        // and with the tag byte the total is 6.
        size += 1 + CodedOutputStream.ComputeStringSize(Reason);
      }
      if (Format != 0) {
        size += 1 + CodedOutputStream.ComputeUInt32Size(Format);
      }
      if (Ext.Length != 0) {
        size += 2 + CodedOutputStream.ComputeBytesSize(Ext);
      }
      if (custom_ != null) {
        size += 2 + CodedOutputStream.ComputeMessageSize(Custom);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public void MergeFrom(VoiceState other) {
      if (other == null) {
        return;
      }
      // Merging can turn a flag on but never off, because a false value in other is skipped.
      if (other.Supported != false) {
        Supported = other.Supported;
      }
      if (other.MicEnabled != false) {
        MicEnabled = other.MicEnabled;
      }
      if (other.PushToTalk != false) {
        PushToTalk = other.PushToTalk;
      }
      if (other.Reason.Length != 0) {
        Reason = other.Reason;
      }
      if (other.Format != 0) {
        Format = other.Format;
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
      _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] public void MergeFrom(CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)] void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            Supported = input.ReadBool();
            break;
          }
          case 16: {
            MicEnabled = input.ReadBool();
            break;
          }
          case 24: {
            PushToTalk = input.ReadBool();
            break;
          }
          case 34: {
            // ReadString decodes the length-prefixed UTF-8 text and replaces any earlier Reason.
            Reason = input.ReadString();
            break;
          }
          case 40: {
            Format = input.ReadUInt32();
            break;
          }
          case 802: {
            Ext = input.ReadBytes();
            break;
          }
          case 810: {
            // Creates the Any on its first occurrence; later occurrences merge into it.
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

#endregion
