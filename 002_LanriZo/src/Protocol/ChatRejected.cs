/*
 * Holds a chat rejection message with a request id, a reason code, a detail text, a server tick, a
 * suggested retry wait in milliseconds and an opaque byte extension, and converts it to and from
 * the protobuf wire format. Serialization goes through WriteTo into InternalWriteTo, with
 * CalculateSize giving the matching byte count. Parsing goes through Parser or
 * MergeFrom(CodedInputStream) into InternalMergeFrom, which fills the same private fields the
 * property setters guard. Any field left at its default (zero, the Unspecified reason, empty text
 * or bytes) is never written, so a default instance serializes to zero bytes.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

using pbi = global::Google.Protobuf.Reflection;

namespace LanriZo.Protocol {

  #region Messages
  /// <summary>
  /// ChatRejected：服务端拒绝发送的反馈
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class ChatRejected : pb::IMessage<ChatRejected>
      , pb::IBufferMessage
  {
    /// <summary>
    /// The factory builds a fresh empty instance for every parse, so parsed messages never share
    /// state.
    /// </summary>
    private static readonly pb::MessageParser<ChatRejected> _parser = new pb::MessageParser<ChatRejected>(() => new ChatRejected());
    /// <summary>
    /// Stays null until a tag this class does not know is read or merged, and every user checks for
    /// null before using it.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ChatRejected> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 2 picks the third message type declared in ChatReflection's file descriptor, so that
      // declaration order must not change.
      get { return global::LanriZo.Protocol.ChatReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ChatRejected() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ChatRejected(ChatRejected other) : this() {
      requestId_ = other.requestId_;
      reason_ = other.reason_;
      detail_ = other.detail_;
      serverTick_ = other.serverTick_;
      retryAfterMs_ = other.retryAfterMs_;
      ext_ = other.ext_;
      // The string and ByteString fields above are immutable and can be shared, but the unknown
      // field set is cloned so the copy does not share it with the source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ChatRejected Clone() {
      return new ChatRejected(this);
    }

    /// <summary>Field number for the "request_id" field.</summary>
    public const int RequestIdFieldNumber = 1;
    private long requestId_;
    /// <summary>
    /// 被拒绝的请求 ID
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long RequestId {
      get { return requestId_; }
      set {
        requestId_ = value;
      }
    }

    /// <summary>Field number for the "reason" field.</summary>
    public const int ReasonFieldNumber = 2;
    private global::LanriZo.Protocol.ChatRejectReason reason_ = global::LanriZo.Protocol.ChatRejectReason.ChatRejectUnspecified;
    /// <summary>
    /// 拒绝原因
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::LanriZo.Protocol.ChatRejectReason Reason {
      get { return reason_; }
      set {
        reason_ = value;
      }
    }

    /// <summary>Field number for the "detail" field.</summary>
    public const int DetailFieldNumber = 3;
    private string detail_ = "";
    /// <summary>
    /// 具体描述
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Detail {
      get { return detail_; }
      set {
        // Rejecting null keeps the invariant that Detail is at worst empty, which the Length
        // checks in hashing, writing and merging rely on.
        detail_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "server_tick" field.</summary>
    public const int ServerTickFieldNumber = 4;
    private long serverTick_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long ServerTick {
      get { return serverTick_; }
      set {
        serverTick_ = value;
      }
    }

    /// <summary>Field number for the "retry_after_ms" field.</summary>
    public const int RetryAfterMsFieldNumber = 5;
    private int retryAfterMs_;
    /// <summary>
    /// 可选的建议重试等待
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int RetryAfterMs {
      get { return retryAfterMs_; }
      set {
        retryAfterMs_ = value;
      }
    }

    /// <summary>Field number for the "ext" field.</summary>
    public const int ExtFieldNumber = 100;
    /// <summary>
    /// Field 100 needs a two byte tag on the wire, unlike fields 1 to 5, whose tags fit in one
    /// byte.
    /// </summary>
    private pb::ByteString ext_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString Ext {
      get { return ext_; }
      set {
        ext_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ChatRejected);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ChatRejected other) {
      // Null is never equal, and the same reference returns early before any field is compared.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (RequestId != other.RequestId) return false;
      if (Reason != other.Reason) return false;
      if (Detail != other.Detail) return false;
      if (ServerTick != other.ServerTick) return false;
      if (RetryAfterMs != other.RetryAfterMs) return false;
      // ByteString equality compares contents, so two separately parsed identical payloads count
      // as equal.
      if (Ext != other.Ext) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Fields at their default value are skipped, so a default instance hashes to 1, and equal
      // instances still hash alike because equal fields contribute the same values.
      int hash = 1;
      if (RequestId != 0L) hash ^= RequestId.GetHashCode();
      if (Reason != global::LanriZo.Protocol.ChatRejectReason.ChatRejectUnspecified) hash ^= Reason.GetHashCode();
      if (Detail.Length != 0) hash ^= Detail.GetHashCode();
      if (ServerTick != 0L) hash ^= ServerTick.GetHashCode();
      if (RetryAfterMs != 0) hash ^= RetryAfterMs.GetHashCode();
      if (Ext.Length != 0) hash ^= Ext.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field number, and a field equal to its default is omitted.
      if (RequestId != 0L) {
        // The tag is the field number shifted left by 3 with the wire type in the low bits: field
        // 1 varint gives 1*8+0=8, and likewise 16, 32 and 40 for fields 2, 4 and 5.
        output.WriteRawTag(8);
        output.WriteInt64(RequestId);
      }
      if (Reason != global::LanriZo.Protocol.ChatRejectReason.ChatRejectUnspecified) {
        output.WriteRawTag(16);
        output.WriteEnum((int) Reason);
      }
      if (Detail.Length != 0) {
        // Field 3 is length-delimited (wire type 2), giving 3*8+2=26.
        output.WriteRawTag(26);
        output.WriteString(Detail);
      }
      if (ServerTick != 0L) {
        output.WriteRawTag(32);
        output.WriteInt64(ServerTick);
      }
      if (RetryAfterMs != 0) {
        output.WriteRawTag(40);
        output.WriteInt32(RetryAfterMs);
      }
      if (Ext.Length != 0) {
        // Field 100 length-delimited gives 100*8+2=802, which as a varint is 802 mod 128 = 34 with
        // the continuation bit set (162), then 802/128 = 6.
        output.WriteRawTag(162, 6);
        output.WriteBytes(Ext);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Mirrors InternalWriteTo field for field, and the two must stay in step or the buffer sized
      // from this result will not match the bytes written.
      int size = 0;
      if (RequestId != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(RequestId);
      }
      if (Reason != global::LanriZo.Protocol.ChatRejectReason.ChatRejectUnspecified) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Reason);
      }
      if (Detail.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Detail);
      }
      if (ServerTick != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(ServerTick);
      }
      if (RetryAfterMs != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(RetryAfterMs);
      }
      if (Ext.Length != 0) {
        // The 2 counts the two tag bytes from the worked example in InternalWriteTo.
        size += 2 + pb::CodedOutputStream.ComputeBytesSize(Ext);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ChatRejected other) {
      // A null source is ignored, and only non-default fields overwrite the current ones, so
      // merging can never reset a field back to zero or empty.
      if (other == null) {
        return;
      }
      if (other.RequestId != 0L) {
        RequestId = other.RequestId;
      }
      if (other.Reason != global::LanriZo.Protocol.ChatRejectReason.ChatRejectUnspecified) {
        Reason = other.Reason;
      }
      if (other.Detail.Length != 0) {
        Detail = other.Detail;
      }
      if (other.ServerTick != 0L) {
        ServerTick = other.ServerTick;
      }
      if (other.RetryAfterMs != 0) {
        RetryAfterMs = other.RetryAfterMs;
      }
      if (other.Ext.Length != 0) {
        Ext = other.Ext;
      }
      // Unknown fields from both sides are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop; a field seen twice ends
      // with its last value.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks the end of a group, so parsing stops there and leaves the rest of the
        // input to the caller.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Tags not handled below are kept, so writing this message out again carries them
            // through unchanged.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            RequestId = input.ReadInt64();
            break;
          }
          case 16: {
            // The raw int is cast without checking, so reason numbers this enum does not name keep
            // their numeric value.
            Reason = (global::LanriZo.Protocol.ChatRejectReason) input.ReadEnum();
            break;
          }
          case 26: {
            Detail = input.ReadString();
            break;
          }
          case 32: {
            ServerTick = input.ReadInt64();
            break;
          }
          case 40: {
            RetryAfterMs = input.ReadInt32();
            break;
          }
          // 802 is the two byte tag of field 100 read back as one varint.
          case 802: {
            Ext = input.ReadBytes();
            break;
          }
        }
      }
    }
  }
  #endregion

}

#endregion Designer generated code
