using Google.Protobuf;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Google.Protobuf.Collections;

namespace LanriZo.Protocol.Creature
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class CreatureState : IMessage<CreatureState>, IMessage, IEquatable<CreatureState>, IDeepCloneable<CreatureState>, IBufferMessage
    {
        private UnknownFieldSet _unknownFields;
        public const int VersionFieldNumber = 1;
        private uint version_;
        public const int ServerTickFieldNumber = 2;
        private int serverTick_;
        public const int FlagsFieldNumber = 3;
        private uint flags_;
        public const int SnapshotIdFieldNumber = 4;
        private int snapshotId_;
        public const int RecordsFieldNumber = 5;
        public const int ExtFieldNumber = 100;
        private readonly RepeatedField<CreatureRecord> records_ = new RepeatedField<CreatureRecord>();
        private static readonly MessageParser<CreatureState> _parser = new MessageParser<CreatureState>(() => new CreatureState());
        private static readonly FieldCodec<CreatureRecord> _repeated_records_codec
            = FieldCodec.ForMessage(42, CreatureRecord.Parser);
        private global::Google.Protobuf.ByteString ext_ = global::Google.Protobuf.ByteString.Empty;
        public const int CustomFieldNumber = 101;
        private global::Google.Protobuf.WellKnownTypes.Any custom_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<CreatureState> Parser
        {
            get
            {
                return _parser;
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
        {
            get
            {
                return CreatureReflection.Descriptor.MessageTypes[4];
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor
        {
            get
            {
                return Descriptor;
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public CreatureState()
        {
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public CreatureState(CreatureState other) : this()
        {
            version_ = other.version_;
            serverTick_ = other.serverTick_;
            flags_ = other.flags_;
            snapshotId_ = other.snapshotId_;
            records_ = other.records_.Clone();
            ext_ = other.ext_;
            custom_ = other.custom_ != null ? other.custom_.Clone() : null;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }
        
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public CreatureState Clone()
        {
            return new CreatureState(this);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public uint Version
        {
            get
            {
                return version_;
            }
            set
            {
                version_ = value;
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int ServerTick
        {
            get
            {
                return serverTick_;
            }
            set
            {
                serverTick_ = value;
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public uint Flags
        {
            get
            {
                return flags_;
            }
            set
            {
                flags_ = value;
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int SnapshotId
        {
            get
            {
                return snapshotId_;
            }
            set
            {
                snapshotId_ = value;
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RepeatedField<CreatureRecord> Records
        {
            get
            {
                return records_;
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public global::Google.Protobuf.ByteString Ext
        {
            get
            {
                return ext_;
            }
            set
            {
                ext_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public global::Google.Protobuf.WellKnownTypes.Any Custom
        {
            get
            {
                return custom_;
            }
            set
            {
                custom_ = value;
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as CreatureState);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(CreatureState other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (Version != other.Version) return false;
            if (ServerTick != other.ServerTick) return false;
            if (Flags != other.Flags) return false;
            if (SnapshotId != other.SnapshotId) return false;
            if(!records_.Equals(other.records_)) return false;
            if (Ext != other.Ext) return false;
            if (!object.Equals(Custom, other.Custom)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (Version != 0) hash ^= Version.GetHashCode();
            if (ServerTick != 0) hash ^= ServerTick.GetHashCode();
            if (Flags != 0) hash ^= Flags.GetHashCode();
            if (SnapshotId != 0) hash ^= SnapshotId.GetHashCode();
            hash ^= records_.GetHashCode();
            if (Ext.Length != 0) hash ^= Ext.GetHashCode();
            if (custom_ != null) hash ^= Custom.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (Version != 0)
            {
                output.WriteRawTag(8);
                output.WriteUInt32(Version);
            }
            if (ServerTick != 0)
            {
                output.WriteRawTag(16);
                output.WriteInt32(ServerTick);
            }
            if (Flags != 0)
            {
                output.WriteRawTag(24);
                output.WriteUInt32(Flags);
            }
            if (SnapshotId != 0)
            {
                output.WriteRawTag(32);
                output.WriteInt32(SnapshotId);
            }
            records_.WriteTo(ref output, _repeated_records_codec);
            if (Ext.Length != 0)
            {
                output.WriteRawTag(162, 6);
                output.WriteBytes(Ext);
            }
            if (custom_ != null)
            {
                output.WriteRawTag(170, 6);
                output.WriteMessage(Custom);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (Version != 0)
            {
                size += 1 + CodedOutputStream.ComputeUInt32Size(Version);
            }
            if (ServerTick != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(ServerTick);
            }
            if (Flags != 0)
            {
                size += 1 + CodedOutputStream.ComputeUInt32Size(Flags);
            }
            if (SnapshotId != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(SnapshotId);
            }
            size += records_.CalculateSize(_repeated_records_codec);
            if (Ext.Length != 0)
            {
                size += 2 + CodedOutputStream.ComputeBytesSize(Ext);
            }
            if (custom_ != null)
            {
                size += 2 + CodedOutputStream.ComputeMessageSize(Custom);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CreatureState other)
        {
            if (other == null)
            {
                return;
            }
            if (other.Version != 0)
            {
                Version = other.Version;
            }
            if (other.ServerTick != 0)
            {
                ServerTick = other.ServerTick;
            }
            if (other.Flags != 0)
            {
                Flags = other.Flags;
            }
            if (other.SnapshotId != 0)
            {
                SnapshotId = other.SnapshotId;
            }
            records_.Add(other.records_);
            if (other.Ext.Length != 0)
            {
                Ext = other.Ext;
            }
            if (other.custom_ != null)
            {
                if (custom_ == null)
                {
                    Custom = new global::Google.Protobuf.WellKnownTypes.Any();
                }
                Custom.MergeFrom(other.Custom);
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint num;
            while ((num = input.ReadTag()) != 0)
            {
                if ((num & 7) == 4)
                {
                    // Abort on any end group tag.
                    return;
                }
                switch (num)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                    {
                        Version = input.ReadUInt32();
                        break;
                    }
                    case 16:
                    {
                        ServerTick = input.ReadInt32();
                        break;
                    }
                    case 24:
                    {
                        Flags = input.ReadUInt32();
                        break;
                    }
                    case 32:
                    {
                        SnapshotId = input.ReadInt32();
                        break;
                    }
                    case 42: {
                        records_.AddEntriesFrom(ref input, _repeated_records_codec);
                        break;
                    }
                    case 802: {
                        Ext = input.ReadBytes();
                        break;
                    }
                    case 810:
                    {
                        if (custom_ == null)
                        {
                            Custom = new global::Google.Protobuf.WellKnownTypes.Any();
                        }
                        input.ReadMessage(Custom);
                        break;
                    }
                }
            }
        }
    }
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class CreatureResyncRequest : IMessage<CreatureResyncRequest>, IMessage, IEquatable<CreatureResyncRequest>, IDeepCloneable<CreatureResyncRequest>, IBufferMessage
    {
        private UnknownFieldSet _unknownFields;
        public const int ReasonFieldNumber = 1;
        private string reason_ = "";
        public const int ExtFieldNumber = 100;
        private global::Google.Protobuf.ByteString ext_ = global::Google.Protobuf.ByteString.Empty;
        public const int CustomFieldNumber = 101;
        private global::Google.Protobuf.WellKnownTypes.Any custom_;
        private static readonly MessageParser<CreatureResyncRequest> _parser = new MessageParser<CreatureResyncRequest>(() => new CreatureResyncRequest());
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<CreatureResyncRequest> Parser
        {
            get
            {
                return _parser;
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
        {
            get
            {
                return CreatureReflection.Descriptor.MessageTypes[5];
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor
        {
            get
            {
                return Descriptor;
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public CreatureResyncRequest()
        {
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public CreatureResyncRequest(CreatureResyncRequest other) : this()
        {
            reason_ = other.reason_;
            ext_ = other.ext_;
            custom_ = other.custom_ != null ? other.custom_.Clone() : null;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }
        
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public CreatureResyncRequest Clone()
        {
            return new CreatureResyncRequest(this);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string Reason
        {
            get
            {
                return reason_;
            }
            set
            {
                reason_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public global::Google.Protobuf.ByteString Ext
        {
            get
            {
                return ext_;
            }
            set
            {
                ext_ = ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public global::Google.Protobuf.WellKnownTypes.Any Custom
        {
            get
            {
                return custom_;
            }
            set
            {
                custom_ = value;
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as CreatureResyncRequest);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(CreatureResyncRequest other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (Reason != other.Reason) return false;
            if (Ext != other.Ext) return false;
            if (!object.Equals(Custom, other.Custom)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (Reason.Length != 0) hash ^= Reason.GetHashCode();
            if (Ext.Length != 0) hash ^= Ext.GetHashCode();
            if (custom_ != null) hash ^= Custom.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (Reason.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(Reason);
            }
            if (Ext.Length != 0)
            {
                output.WriteRawTag(162, 6);
                output.WriteBytes(Ext);
            }
            if (custom_ != null)
            {
                output.WriteRawTag(170, 6);
                output.WriteMessage(Custom);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (Reason.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(Reason);
            }
            if (Ext.Length != 0)
            {
                size += 2 + CodedOutputStream.ComputeBytesSize(Ext);
            }
            if (custom_ != null)
            {
                size += 2 + CodedOutputStream.ComputeMessageSize(Custom);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CreatureResyncRequest other)
        {
            if (other == null)
            {
                return;
            }
            if (other.Reason.Length != 0)
            {
                Reason = other.Reason;
            }
            if (other.Ext.Length != 0)
            {
                Ext = other.Ext;
            }
            if (other.custom_ != null)
            {
                if (custom_ == null)
                {
                    Custom = new global::Google.Protobuf.WellKnownTypes.Any();
                }
                Custom.MergeFrom(other.Custom);
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint num;
            while ((num = input.ReadTag()) != 0)
            {
                if ((num & 7) == 4)
                {
                    // Abort on any end group tag.
                    return;
                }
                switch (num)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                    {
                        Reason = input.ReadString();
                        break;
                    }
                    case 802: {
                        Ext = input.ReadBytes();
                        break;
                    }
                    case 810:
                    {
                        if (custom_ == null)
                        {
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
