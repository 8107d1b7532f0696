/*
 * Defines a protobuf message that carries an int transfer id, a list of int indexes, a byte
 * payload at field 100 and an `Any` at field 101. Writing goes through `WriteTo` into
 * `InternalWriteTo`, and `CalculateSize` applies the same skip-the-default rules so the computed
 * size matches the bytes written. Reading goes through `MergeFrom(CodedInputStream)` into
 * `InternalMergeFrom`. Tags the parser does not recognise are kept in `_unknownFields` and written
 * back out. Equality, hashing, cloning and merging all cover the four fields plus those unknown
 * fields.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using pbwkt = global::Google.Protobuf.WellKnownTypes;

namespace LanriZo.Protocol.Transfer {

  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class WorldMissing : pb::IMessage<WorldMissing>, pb::IMessage, global::System.IEquatable<WorldMissing>, pb::IDeepCloneable<WorldMissing>, pb::IBufferMessage {
    private static readonly pb::MessageParser<WorldMissing> _parser = new pb::MessageParser<WorldMissing>(() => new WorldMissing());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<WorldMissing> Parser {
      get {
        return _parser;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get {
        // Picks this message's descriptor by its position (index 5) in the file descriptor's
        // message list, so it depends on the order of message declarations in the schema.
        return TransferReflection.Descriptor.MessageTypes[5];
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get {
        return Descriptor;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WorldMissing() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WorldMissing(WorldMissing other) : this() {
      transferId_ = other.transferId_;
      // The index list is cloned so that the copy and the source can be changed independently.
      // `ByteString` is immutable, so `ext_` can be shared, while `Custom` is deep-cloned only
      // when it is present.
      indexes_ = other.indexes_.Clone();
      ext_ = other.ext_;
      custom_ = other.custom_ != null ? other.custom_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WorldMissing Clone() {
      return new WorldMissing(this);
    }

    public const int TransferIdFieldNumber = 1;
    private int transferId_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int TransferId {
      get {
        return transferId_;
      }
      set {
        transferId_ = value;
      }
    }

    public const int IndexesFieldNumber = 2;
    /// <summary>
    /// Tag 18 is field 2 with wire type 2 (2 &lt;&lt; 3 | 2), so the indexes are written packed:
    /// one length-prefixed block rather than one tag per value.
    /// </summary>
    private static readonly pb::FieldCodec<int> _repeated_indexes_codec = pb::FieldCodec.ForInt32(18);
    private readonly pbc::RepeatedField<int> indexes_ = new pbc::RepeatedField<int>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<int> Indexes {
      get {
        return indexes_;
      }
    }

    public const int ExtFieldNumber = 100;
    /// <summary>
    /// Starts as `ByteString.Empty` rather than null, and the setter rejects null, so the
    /// `Ext.Length` checks elsewhere never meet a null value.
    /// </summary>
    private pb::ByteString ext_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString Ext {
      get {
        return ext_;
      }
      set {
        ext_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int CustomFieldNumber = 101;
    private pbwkt::Any custom_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbwkt::Any Custom {
      get {
        return custom_;
      }
      set {
        // Null means the field is absent: it is then skipped when writing, sizing and hashing.
        custom_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as WorldMissing);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(WorldMissing other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (TransferId != other.TransferId) return false;
      if (!indexes_.Equals(other.indexes_)) return false;
      // `ByteString` equality compares contents, not references.
      if (Ext != other.Ext) return false;
      if (!object.Equals(Custom, other.Custom)) return false;
      // The static `Equals` treats two null unknown-field sets as equal, so messages parsed
      // without stray tags still compare equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Fields holding their default value are left out of the hash, matching the serializer,
      // which also omits them.
      if (TransferId != 0) hash ^= TransferId.GetHashCode();
      hash ^= indexes_.GetHashCode();
      if (Ext.Length != 0) hash ^= Ext.GetHashCode();
      if (custom_ != null) hash ^= Custom.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (TransferId != 0) {
        // 8 is field 1 with wire type 0 (varint).
        output.WriteRawTag(8);
        output.WriteInt32(TransferId);
      }
      indexes_.WriteTo(ref output, _repeated_indexes_codec);
      if (Ext.Length != 0) {
        // 802 = field 100 << 3 | 2. As a varint that is 162 (802 & 127 = 34, with the continuation
        // bit set) followed by 6 (802 >> 7).
        output.WriteRawTag(162, 6);
        output.WriteBytes(Ext);
      }
      if (custom_ != null) {
        // 810 = field 101 << 3 | 2, which encodes as the two varint bytes 170 and 6.
        output.WriteRawTag(170, 6);
        output.WriteMessage(Custom);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (TransferId != 0) {
        // One byte for tag 8, plus the varint length of the value. A negative int32 takes 10
        // bytes.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(TransferId);
      }
      size += indexes_.CalculateSize(_repeated_indexes_codec);
      if (Ext.Length != 0) {
        // Fields 100 and 101 need two-byte tags, hence the 2 here and below.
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

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(WorldMissing other) {
      if (other == null) {
        return;
      }
      if (other.TransferId != 0) {
        TransferId = other.TransferId;
      }
      // The indexes are appended, not replaced: merging [1, 2] into [3] gives [3, 1, 2]. Scalars
      // are copied only when they are non-default, so a merge can never reset a field to zero or
      // empty.
      indexes_.Add(other.indexes_);
      if (other.Ext.Length != 0) {
        Ext = other.Ext;
      }
      if (other.custom_ != null) {
        if (custom_ == null) {
          Custom = new pbwkt::Any();
        }
        // An existing `Custom` is merged into rather than replaced, so fields from both sources
        // survive.
        Custom.MergeFrom(other.Custom);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks the end of a group, so the parser stops here when this message is
        // being read as part of an enclosing group.
        if ((tag & 7) == 4) {
          return;
        }
        switch (tag) {
          default:
            // Unrecognised tags are stored rather than dropped, so they are written out again on
            // re-serialisation.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            TransferId = input.ReadInt32();
            break;
          }
          // Both the packed form (18) and the unpacked per-value form (16 = field 2, varint) are
          // accepted, and each occurrence appends to the list.
          case 18:
          case 16: {
            indexes_.AddEntriesFrom(ref input, _repeated_indexes_codec);
            break;
          }
          case 802: {
            Ext = input.ReadBytes();
            break;
          }
          case 810: {
            // The `Any` is created on first sight. A repeated field-101 entry merges into the same
            // instance instead of replacing it.
            if (custom_ == null) {
              Custom = new pbwkt::Any();
            }
            input.ReadMessage(Custom);
            break;
          }
        }
      }
    }
  }

}
