/*
 * Defines a Protocol Buffers message whose fields are an epoch, a request id, a list of chunk
 * keys, three boolean flags, an opaque byte payload and an optional `Any` payload. Callers fill it
 * through the properties, then `WriteTo` and `CalculateSize` turn it into wire bytes, while
 * `Parser` or `MergeFrom` rebuild it from bytes. The buffer-based `InternalWriteTo` and
 * `InternalMergeFrom` do the actual encoding and decoding, and the public stream overloads
 * delegate to them. Scalar fields left at zero or false are never written, so the wire form cannot
 * tell them apart from unset ones. Tags the parser does not recognise are kept in `_unknownFields`
 * and written back out, so they survive a parse and re-serialise round trip.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace LanriZo.Protocol.Circuit
{
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class CircuitSnapshotRequest : pb::IMessage<CircuitSnapshotRequest>
    , pb::IBufferMessage
    {
        /// <summary>
        /// Shared parser whose factory creates a fresh empty instance for each parse, so parsed
        /// messages never share state.
        /// </summary>
        private static readonly pb::MessageParser<CircuitSnapshotRequest> _parser = new pb::MessageParser<CircuitSnapshotRequest>(() => new CircuitSnapshotRequest());
        /// <summary>
        /// Holds fields read from the wire with tags that match no case in `InternalMergeFrom`; it
        /// stays null until such a field arrives, and every null check below treats null as "no
        /// unknown fields".
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<CircuitSnapshotRequest> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            // Position 6 in the file-level message list; it must match this message's order in the
            // schema, or reflection and JSON formatting will describe the wrong type.
            get { return global::LanriZo.Protocol.Circuit.CircuitReflection.Descriptor.MessageTypes[6]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CircuitSnapshotRequest() {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CircuitSnapshotRequest(CircuitSnapshotRequest other) : this() {
            // Copy constructor used by `Clone`: scalars are copied, the chunk list and `Any`
            // payload get fresh copies, and `Ext` is shared because `ByteString` is immutable.
            epoch_ = other.epoch_;
            requestId_ = other.requestId_;
            chunks_ = other.chunks_.Clone();
            replaceScope_ = other.replaceScope_;
            scopeQuery_ = other.scopeQuery_;
            hashMismatch_ = other.hashMismatch_;
            ext_ = other.ext_;
            // A null `Custom` stays null, so an absent payload remains absent in the copy.
            custom_ = other.custom_ != null ? other.custom_.Clone() : null;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CircuitSnapshotRequest Clone() {
            return new CircuitSnapshotRequest(this);
        }

        /// <summary>Field number for the "epoch" field.</summary>
        public const int EpochFieldNumber = 1;
        private uint epoch_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint Epoch {
            get { return epoch_; }
            set {
                epoch_ = value;
            }
        }

        /// <summary>Field number for the "request_id" field.</summary>
        public const int RequestIdFieldNumber = 2;
        private ulong requestId_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ulong RequestId {
            get { return requestId_; }
            set {
                requestId_ = value;
            }
        }

        /// <summary>Field number for the "chunks" field.</summary>
        public const int ChunksFieldNumber = 3;
        private static readonly pb::FieldCodec<global::LanriZo.Protocol.Circuit.CircuitChunkKey> _repeated_chunks_codec
            = pb::FieldCodec.ForMessage(26, global::LanriZo.Protocol.Circuit.CircuitChunkKey.Parser);
        /// <summary>
        /// Readonly and never null; callers change the contents through `Chunks` but cannot swap
        /// the list itself.
        /// </summary>
        private readonly pbc::RepeatedField<global::LanriZo.Protocol.Circuit.CircuitChunkKey> chunks_ = new pbc::RepeatedField<global::LanriZo.Protocol.Circuit.CircuitChunkKey>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<global::LanriZo.Protocol.Circuit.CircuitChunkKey> Chunks {
            get { return chunks_; }
        }

        /// <summary>Field number for the "replace_scope" field.</summary>
        public const int ReplaceScopeFieldNumber = 4;
        private bool replaceScope_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool ReplaceScope {
            get { return replaceScope_; }
            set {
                replaceScope_ = value;
            }
        }

        /// <summary>Field number for the "scope_query" field.</summary>
        public const int ScopeQueryFieldNumber = 5;
        private bool scopeQuery_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool ScopeQuery {
            get { return scopeQuery_; }
            set {
                scopeQuery_ = value;
            }
        }

        /// <summary>Field number for the "hash_mismatch" field.</summary>
        public const int HashMismatchFieldNumber = 6;
        private bool hashMismatch_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HashMismatch {
            get { return hashMismatch_; }
            set {
                hashMismatch_ = value;
            }
        }

        /// <summary>Field number for the "ext" field.</summary>
        public const int ExtFieldNumber = 100;
        /// <summary>
        /// Starts as the empty byte string rather than null, so `Ext.Length` checks below never
        /// need a null guard.
        /// </summary>
        private pb::ByteString ext_ = pb::ByteString.Empty;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString Ext {
            get { return ext_; }
            set {
                // A null assignment throws; clear the field by assigning `ByteString.Empty`
                // instead.
                ext_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "custom" field.</summary>
        public const int CustomFieldNumber = 101;
        /// <summary>
        /// Null means "not present"; it is serialised only when non-null.
        /// </summary>
        private global::Google.Protobuf.WellKnownTypes.Any custom_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Google.Protobuf.WellKnownTypes.Any Custom {
            get { return custom_; }
            set {
                custom_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            // A non-matching type makes `as` yield null, which the typed overload turns into
            // false.
            return Equals(other as CircuitSnapshotRequest);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(CircuitSnapshotRequest other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (Epoch != other.Epoch) return false;
            if (RequestId != other.RequestId) return false;
            // Repeated fields compare element by element and in order, so the same keys in a
            // different order make the messages unequal.
            if(!chunks_.Equals(other.chunks_)) return false;
            if (ReplaceScope != other.ReplaceScope) return false;
            if (ScopeQuery != other.ScopeQuery) return false;
            if (HashMismatch != other.HashMismatch) return false;
            // `ByteString` overloads `!=` to compare contents, not references.
            if (Ext != other.Ext) return false;
            if (!object.Equals(Custom, other.Custom)) return false;
            // Unknown fields take part in equality, so two messages with identical known fields
            // can still differ.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            // Each field is folded in only when it is non-default, matching the wire form: a
            // message with `Epoch` 0 hashes the same as one where it was never set.
            int hash = 1;
            if (Epoch != 0) hash ^= Epoch.GetHashCode();
            if (RequestId != 0UL) hash ^= RequestId.GetHashCode();
            hash ^= chunks_.GetHashCode();
            if (ReplaceScope != false) hash ^= ReplaceScope.GetHashCode();
            if (ScopeQuery != false) hash ^= ScopeQuery.GetHashCode();
            if (HashMismatch != false) hash ^= HashMismatch.GetHashCode();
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
            // Hands off to the buffer-based writer; `CalculateSize` must agree byte for byte with
            // what `InternalWriteTo` emits.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            // Each tag is the field number shifted left three bits, OR'd with the wire type: field
            // 1 varint is 1<<3|0 = 8, field 2 is 16, and fields 4 to 6 are 32, 40 and 48.
            if (Epoch != 0) {
                output.WriteRawTag(8);
                output.WriteUInt32(Epoch);
            }
            if (RequestId != 0UL) {
                output.WriteRawTag(16);
                output.WriteUInt64(RequestId);
            }
            // Each chunk key is written as its own length-delimited entry with tag 26 (field 3,
            // wire type 2); an empty list writes nothing.
            chunks_.WriteTo(ref output, _repeated_chunks_codec);
            if (ReplaceScope != false) {
                output.WriteRawTag(32);
                output.WriteBool(ReplaceScope);
            }
            if (ScopeQuery != false) {
                output.WriteRawTag(40);
                output.WriteBool(ScopeQuery);
            }
            if (HashMismatch != false) {
                output.WriteRawTag(48);
                output.WriteBool(HashMismatch);
            }
            if (Ext.Length != 0) {
                // Field 100 with wire type 2 gives tag 802, which takes two varint bytes: 802 &
                // 127 = 34, plus the continuation bit gives 162, then 802 >> 7 = 6.
                output.WriteRawTag(162, 6);
                output.WriteBytes(Ext);
            }
            if (custom_ != null) {
                // Field 101 gives tag 810, encoded as 170 then 6, by the same arithmetic.
                output.WriteRawTag(170, 6);
                output.WriteMessage(Custom);
            }
            // Unknown fields go last, after every known field, and keep the order in which they
            // were read.
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            // Fields 1 to 6 have one-byte tags, so each adds 1 plus the varint length of its
            // value; for example, `Epoch` = 300 needs two varint bytes, giving 3 in total.
            if (Epoch != 0) {
                size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Epoch);
            }
            if (RequestId != 0UL) {
                size += 1 + pb::CodedOutputStream.ComputeUInt64Size(RequestId);
            }
            size += chunks_.CalculateSize(_repeated_chunks_codec);
            // A bool is always one varint byte, so a set flag costs exactly 2 bytes.
            if (ReplaceScope != false) {
                size += 1 + 1;
            }
            if (ScopeQuery != false) {
                size += 1 + 1;
            }
            if (HashMismatch != false) {
                size += 1 + 1;
            }
            if (Ext.Length != 0) {
                // Fields 100 and 101 need two tag bytes, and `ComputeBytesSize` and
                // `ComputeMessageSize` already include the length prefix.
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
        public void MergeFrom(CircuitSnapshotRequest other) {
            // Merging null is a no-op rather than an error.
            if (other == null) {
                return;
            }
            // Scalars overwrite only when the source is non-default, so merging cannot reset a
            // value to zero or false; to clear one, assign it directly.
            if (other.Epoch != 0) {
                Epoch = other.Epoch;
            }
            if (other.RequestId != 0UL) {
                RequestId = other.RequestId;
            }
            // Chunk keys are appended, not replaced, so merging two messages with two keys each
            // leaves four.
            chunks_.Add(other.chunks_);
            if (other.ReplaceScope != false) {
                ReplaceScope = other.ReplaceScope;
            }
            if (other.ScopeQuery != false) {
                ScopeQuery = other.ScopeQuery;
            }
            if (other.HashMismatch != false) {
                HashMismatch = other.HashMismatch;
            }
            if (other.Ext.Length != 0) {
                Ext = other.Ext;
            }
            // The `Any` payload is merged field by field into the existing one, and is created
            // first if absent.
            if (other.custom_ != null) {
                if (custom_ == null) {
                    Custom = new global::Google.Protobuf.WellKnownTypes.Any();
                }
                Custom.MergeFrom(other.Custom);
            }
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            // Goes through the buffer-based parser below, which reads until the input runs out.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            // `ReadTag` returns 0 at the end of the input, which ends the loop.
            while ((tag = input.ReadTag()) != 0) {
                // The low three bits are the wire type; type 4 closes a group, so a group that
                // encloses this message ends here.
                if ((tag & 7) == 4) {
                  // Abort on any end group tag.
                  return;
                }
                switch(tag) {
                    default:
                        // Tags not listed here, including known field numbers sent with an
                        // unexpected wire type, are kept rather than rejected.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8: {
                        Epoch = input.ReadUInt32();
                        break;
                    }
                    case 16: {
                        RequestId = input.ReadUInt64();
                        break;
                    }
                    case 26: {
                        // Each occurrence of tag 26 adds to the list, so keys spread across
                        // several entries accumulate.
                        chunks_.AddEntriesFrom(ref input, _repeated_chunks_codec);
                        break;
                    }
                    case 32: {
                        ReplaceScope = input.ReadBool();
                        break;
                    }
                    case 40: {
                        ScopeQuery = input.ReadBool();
                        break;
                    }
                    case 48: {
                        HashMismatch = input.ReadBool();
                        break;
                    }
                    case 802: {
                        // When the field repeats, the last occurrence wins.
                        Ext = input.ReadBytes();
                        break;
                    }
                    case 810: {
                        // Repeated occurrences of field 101 merge into the same `Any` instead of
                        // replacing it, so later bytes only override the fields they carry.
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
