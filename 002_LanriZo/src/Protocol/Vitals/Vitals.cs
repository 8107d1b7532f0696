#nullable disable
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;

namespace LanriZo.Protocol.Vitals
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class PlayerWakeRequest : IMessage<PlayerWakeRequest>, IMessage, IEquatable<PlayerWakeRequest>, IDeepCloneable<PlayerWakeRequest>, IBufferMessage
    {
        private static readonly MessageParser<PlayerWakeRequest> _parser = new MessageParser<PlayerWakeRequest>(() => new PlayerWakeRequest());

        private UnknownFieldSet _unknownFields;

        public const int ClientIdFieldNumber = 1;
        private uint clientId_;

        public const int SlotFieldNumber = 2;
        private uint slot_;

        public const int RequestSequenceFieldNumber = 3;
        private ulong requestSequence_;

        public const int SleepElapsedFieldNumber = 4;
        private float sleepElapsed_;

        public const int SleepStartTimeFieldNumber = 5;
        private double sleepStartTime_;

        public const int ExtFieldNumber = 100;
        private ByteString ext_ = ByteString.Empty;

        public const int CustomFieldNumber = 101;
        private Any custom_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<PlayerWakeRequest> Parser
        {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return VitalsReflection.Descriptor.MessageTypes[7]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerWakeRequest()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerWakeRequest(PlayerWakeRequest other) : this()
        {
            clientId_ = other.clientId_;
            slot_ = other.slot_;
            requestSequence_ = other.requestSequence_;
            sleepElapsed_ = other.sleepElapsed_;
            sleepStartTime_ = other.sleepStartTime_;
            ext_ = other.ext_;
            custom_ = other.custom_ != null ? other.custom_.Clone() : null;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerWakeRequest Clone()
        {
            return new PlayerWakeRequest(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public uint ClientId
        {
            get { return clientId_; }
            set { clientId_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public uint Slot
        {
            get { return slot_; }
            set { slot_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ulong RequestSequence
        {
            get { return requestSequence_; }
            set { requestSequence_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float SleepElapsed
        {
            get { return sleepElapsed_; }
            set { sleepElapsed_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public double SleepStartTime
        {
            get { return sleepStartTime_; }
            set { sleepStartTime_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ByteString Ext
        {
            get { return ext_; }
            set { ext_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public Any Custom
        {
            get { return custom_; }
            set { custom_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as PlayerWakeRequest);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(PlayerWakeRequest other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (ClientId != other.ClientId) return false;
            if (Slot != other.Slot) return false;
            if (RequestSequence != other.RequestSequence) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(SleepElapsed, other.SleepElapsed)) return false;
            if (!ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(SleepStartTime, other.SleepStartTime)) return false;
            if (Ext != other.Ext) return false;
            if (!Equals(Custom, other.Custom)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (ClientId != 0) hash ^= ClientId.GetHashCode();
            if (Slot != 0) hash ^= Slot.GetHashCode();
            if (RequestSequence != 0UL) hash ^= RequestSequence.GetHashCode();
            if (SleepElapsed != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(SleepElapsed);
            if (SleepStartTime != 0D) hash ^= ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(SleepStartTime);
            if (Ext.Length != 0) hash ^= Ext.GetHashCode();
            if (custom_ != null) hash ^= Custom.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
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
            if (ClientId != 0)
            {
                output.WriteRawTag(8);
                output.WriteUInt32(ClientId);
            }
            if (Slot != 0)
            {
                output.WriteRawTag(16);
                output.WriteUInt32(Slot);
            }
            if (RequestSequence != 0UL)
            {
                output.WriteRawTag(24);
                output.WriteUInt64(RequestSequence);
            }
            if (SleepElapsed != 0F)
            {
                output.WriteRawTag(37);
                output.WriteFloat(SleepElapsed);
            }
            if (SleepStartTime != 0D)
            {
                output.WriteRawTag(41);
                output.WriteDouble(SleepStartTime);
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
            if (ClientId != 0) size += 1 + CodedOutputStream.ComputeUInt32Size(ClientId);
            if (Slot != 0) size += 1 + CodedOutputStream.ComputeUInt32Size(Slot);
            if (RequestSequence != 0UL) size += 1 + CodedOutputStream.ComputeUInt64Size(RequestSequence);
            if (SleepElapsed != 0F) size += 1 + 4;
            if (SleepStartTime != 0D) size += 1 + 8;
            if (Ext.Length != 0) size += 2 + CodedOutputStream.ComputeBytesSize(Ext);
            if (custom_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(Custom);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(PlayerWakeRequest other)
        {
            if (other == null)
            {
                return;
            }
            if (other.ClientId != 0) ClientId = other.ClientId;
            if (other.Slot != 0) Slot = other.Slot;
            if (other.RequestSequence != 0UL) RequestSequence = other.RequestSequence;
            if (other.SleepElapsed != 0F) SleepElapsed = other.SleepElapsed;
            if (other.SleepStartTime != 0D) SleepStartTime = other.SleepStartTime;
            if (other.Ext.Length != 0) Ext = other.Ext;
            if (other.custom_ != null)
            {
                if (custom_ == null)
                {
                    Custom = new Any();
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
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                        ClientId = input.ReadUInt32();
                        break;
                    case 16:
                        Slot = input.ReadUInt32();
                        break;
                    case 24:
                        RequestSequence = input.ReadUInt64();
                        break;
                    case 37:
                        SleepElapsed = input.ReadFloat();
                        break;
                    case 41:
                        SleepStartTime = input.ReadDouble();
                        break;
                    case 802:
                        Ext = input.ReadBytes();
                        break;
                    case 810:
                        if (custom_ == null)
                        {
                            Custom = new Any();
                        }
                        input.ReadMessage(Custom);
                        break;
                }
            }
        }
    }

    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class PlayerSleepRequest : IMessage<PlayerSleepRequest>, IMessage, IEquatable<PlayerSleepRequest>, IDeepCloneable<PlayerSleepRequest>, IBufferMessage
    {
        private static readonly MessageParser<PlayerSleepRequest> _parser = new MessageParser<PlayerSleepRequest>(() => new PlayerSleepRequest());

        private UnknownFieldSet _unknownFields;

        public const int ClientIdFieldNumber = 1;
        private uint clientId_;

        public const int SlotFieldNumber = 2;
        private uint slot_;

        public const int RequestSequenceFieldNumber = 3;
        private ulong requestSequence_;

        public const int AllowManualWakeFieldNumber = 4;
        private bool allowManualWake_;

        public const int ExtFieldNumber = 100;
        private ByteString ext_ = ByteString.Empty;

        public const int CustomFieldNumber = 101;
        private Any custom_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<PlayerSleepRequest> Parser
        {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return VitalsReflection.Descriptor.MessageTypes[8]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerSleepRequest()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerSleepRequest(PlayerSleepRequest other) : this()
        {
            clientId_ = other.clientId_;
            slot_ = other.slot_;
            requestSequence_ = other.requestSequence_;
            allowManualWake_ = other.allowManualWake_;
            ext_ = other.ext_;
            custom_ = other.custom_ != null ? other.custom_.Clone() : null;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerSleepRequest Clone()
        {
            return new PlayerSleepRequest(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public uint ClientId
        {
            get { return clientId_; }
            set { clientId_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public uint Slot
        {
            get { return slot_; }
            set { slot_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ulong RequestSequence
        {
            get { return requestSequence_; }
            set { requestSequence_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool AllowManualWake
        {
            get { return allowManualWake_; }
            set { allowManualWake_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ByteString Ext
        {
            get { return ext_; }
            set { ext_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public Any Custom
        {
            get { return custom_; }
            set { custom_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as PlayerSleepRequest);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(PlayerSleepRequest other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (ClientId != other.ClientId) return false;
            if (Slot != other.Slot) return false;
            if (RequestSequence != other.RequestSequence) return false;
            if (AllowManualWake != other.AllowManualWake) return false;
            if (Ext != other.Ext) return false;
            if (!Equals(Custom, other.Custom)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (ClientId != 0) hash ^= ClientId.GetHashCode();
            if (Slot != 0) hash ^= Slot.GetHashCode();
            if (RequestSequence != 0UL) hash ^= RequestSequence.GetHashCode();
            if (AllowManualWake) hash ^= AllowManualWake.GetHashCode();
            if (Ext.Length != 0) hash ^= Ext.GetHashCode();
            if (custom_ != null) hash ^= Custom.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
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
            if (ClientId != 0)
            {
                output.WriteRawTag(8);
                output.WriteUInt32(ClientId);
            }
            if (Slot != 0)
            {
                output.WriteRawTag(16);
                output.WriteUInt32(Slot);
            }
            if (RequestSequence != 0UL)
            {
                output.WriteRawTag(24);
                output.WriteUInt64(RequestSequence);
            }
            if (AllowManualWake)
            {
                output.WriteRawTag(32);
                output.WriteBool(AllowManualWake);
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
            if (ClientId != 0) size += 1 + CodedOutputStream.ComputeUInt32Size(ClientId);
            if (Slot != 0) size += 1 + CodedOutputStream.ComputeUInt32Size(Slot);
            if (RequestSequence != 0UL) size += 1 + CodedOutputStream.ComputeUInt64Size(RequestSequence);
            if (AllowManualWake) size += 1 + 1;
            if (Ext.Length != 0) size += 2 + CodedOutputStream.ComputeBytesSize(Ext);
            if (custom_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(Custom);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(PlayerSleepRequest other)
        {
            if (other == null)
            {
                return;
            }
            if (other.ClientId != 0) ClientId = other.ClientId;
            if (other.Slot != 0) Slot = other.Slot;
            if (other.RequestSequence != 0UL) RequestSequence = other.RequestSequence;
            if (other.AllowManualWake) AllowManualWake = other.AllowManualWake;
            if (other.Ext.Length != 0) Ext = other.Ext;
            if (other.custom_ != null)
            {
                if (custom_ == null)
                {
                    Custom = new Any();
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
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                        ClientId = input.ReadUInt32();
                        break;
                    case 16:
                        Slot = input.ReadUInt32();
                        break;
                    case 24:
                        RequestSequence = input.ReadUInt64();
                        break;
                    case 32:
                        AllowManualWake = input.ReadBool();
                        break;
                    case 802:
                        Ext = input.ReadBytes();
                        break;
                    case 810:
                        if (custom_ == null)
                        {
                            Custom = new Any();
                        }
                        input.ReadMessage(Custom);
                        break;
                }
            }
        }
    }
}
