using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;

namespace LanriZo.Protocol.Terrain;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class ChunkResync : IMessage<ChunkResync>, IMessage, IEquatable<ChunkResync>, IDeepCloneable<ChunkResync>, IBufferMessage
{
    private static readonly MessageParser<ChunkResync> _parser = new MessageParser<ChunkResync>(() => new ChunkResync());

    private UnknownFieldSet _unknownFields;
    private int _hasBits0;

    public const int KeyFieldNumber = 1;
    private ChunkKey key_;

    public const int IndexFieldNumber = 2;
    private int index_;

    public const int CountFieldNumber = 3;
    private int count_;

    public const int EntriesFieldNumber = 4;
    private int entries_;

    public const int RecordsFieldNumber = 5;
    private ByteString records_ = ByteString.Empty;

    public const int WatermarkFieldNumber = 6;
    private static readonly long WatermarkDefaultValue = 0L;
    private long watermark_;

    public const int LeavesOnlyFieldNumber = 7;
    private bool leavesOnly_;

    public const int DigestPurposeFieldNumber = 8;
    private uint digestPurpose_;

    public const int RequireTopLayerConfirmationFieldNumber = 9;
    private bool requireTopLayerConfirmation_;

    public const int ExtFieldNumber = 100;
    private ByteString ext_ = ByteString.Empty;

    public const int CustomFieldNumber = 101;
    private Any custom_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageParser<ChunkResync> Parser => _parser;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => TerrainReflection.Descriptor.MessageTypes[8];

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ChunkResync()
    {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ChunkResync(ChunkResync other) : this()
    {
        _hasBits0 = other._hasBits0;
        key_ = other.key_ != null ? other.key_.Clone() : null;
        index_ = other.index_;
        count_ = other.count_;
        entries_ = other.entries_;
        records_ = other.records_;
        watermark_ = other.watermark_;
        leavesOnly_ = other.leavesOnly_;
        digestPurpose_ = other.digestPurpose_;
        requireTopLayerConfirmation_ = other.requireTopLayerConfirmation_;
        ext_ = other.ext_;
        custom_ = other.custom_ != null ? other.custom_.Clone() : null;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ChunkResync Clone()
    {
        return new ChunkResync(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ChunkKey Key
    {
        get { return key_; }
        set { key_ = value; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int Index
    {
        get { return index_; }
        set { index_ = value; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int Count
    {
        get { return count_; }
        set { count_ = value; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int Entries
    {
        get { return entries_; }
        set { entries_ = value; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ByteString Records
    {
        get { return records_; }
        set { records_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public long Watermark
    {
        get
        {
            if ((_hasBits0 & 1) != 0)
            {
                return watermark_;
            }
            return WatermarkDefaultValue;
        }
        set
        {
            _hasBits0 |= 1;
            watermark_ = value;
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasWatermark => (_hasBits0 & 1) != 0;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearWatermark()
    {
        _hasBits0 &= ~1;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool LeavesOnly
    {
        get { return leavesOnly_; }
        set { leavesOnly_ = value; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public uint DigestPurpose
    {
        get { return digestPurpose_; }
        set { digestPurpose_ = value; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool RequireTopLayerConfirmation
    {
        get { return requireTopLayerConfirmation_; }
        set { requireTopLayerConfirmation_ = value; }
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
        return Equals(other as ChunkResync);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(ChunkResync other)
    {
        if (ReferenceEquals(other, null))
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (!object.Equals(Key, other.Key)) return false;
        if (Index != other.Index) return false;
        if (Count != other.Count) return false;
        if (Entries != other.Entries) return false;
        if (Records != other.Records) return false;
        if (Watermark != other.Watermark) return false;
        if (LeavesOnly != other.LeavesOnly) return false;
        if (DigestPurpose != other.DigestPurpose) return false;
        if (RequireTopLayerConfirmation != other.RequireTopLayerConfirmation) return false;
        if (Ext != other.Ext) return false;
        if (!object.Equals(Custom, other.Custom)) return false;
        return object.Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        if (key_ != null) hash ^= Key.GetHashCode();
        if (Index != 0) hash ^= Index.GetHashCode();
        if (Count != 0) hash ^= Count.GetHashCode();
        if (Entries != 0) hash ^= Entries.GetHashCode();
        if (Records.Length != 0) hash ^= Records.GetHashCode();
        if (HasWatermark) hash ^= Watermark.GetHashCode();
        if (LeavesOnly) hash ^= LeavesOnly.GetHashCode();
        if (DigestPurpose != 0) hash ^= DigestPurpose.GetHashCode();
        if (RequireTopLayerConfirmation) hash ^= RequireTopLayerConfirmation.GetHashCode();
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
        if (key_ != null)
        {
            output.WriteRawTag(10);
            output.WriteMessage(Key);
        }
        if (Index != 0)
        {
            output.WriteRawTag(16);
            output.WriteInt32(Index);
        }
        if (Count != 0)
        {
            output.WriteRawTag(24);
            output.WriteInt32(Count);
        }
        if (Entries != 0)
        {
            output.WriteRawTag(32);
            output.WriteInt32(Entries);
        }
        if (Records.Length != 0)
        {
            output.WriteRawTag(42);
            output.WriteBytes(Records);
        }
        if (HasWatermark)
        {
            output.WriteRawTag(48);
            output.WriteInt64(Watermark);
        }
        if (LeavesOnly)
        {
            output.WriteRawTag(56);
            output.WriteBool(LeavesOnly);
        }
        if (DigestPurpose != 0)
        {
            output.WriteRawTag(64);
            output.WriteUInt32(DigestPurpose);
        }
        if (RequireTopLayerConfirmation)
        {
            output.WriteRawTag(72);
            output.WriteBool(RequireTopLayerConfirmation);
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
        if (key_ != null)
        {
            size += 1 + CodedOutputStream.ComputeMessageSize(Key);
        }
        if (Index != 0)
        {
            size += 1 + CodedOutputStream.ComputeInt32Size(Index);
        }
        if (Count != 0)
        {
            size += 1 + CodedOutputStream.ComputeInt32Size(Count);
        }
        if (Entries != 0)
        {
            size += 1 + CodedOutputStream.ComputeInt32Size(Entries);
        }
        if (Records.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeBytesSize(Records);
        }
        if (HasWatermark)
        {
            size += 1 + CodedOutputStream.ComputeInt64Size(Watermark);
        }
        if (LeavesOnly)
        {
            size += 1 + 1;
        }
        if (DigestPurpose != 0)
        {
            size += 1 + CodedOutputStream.ComputeUInt32Size(DigestPurpose);
        }
        if (RequireTopLayerConfirmation)
        {
            size += 1 + 1;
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
    public void MergeFrom(ChunkResync other)
    {
        if (other == null)
        {
            return;
        }
        if (other.key_ != null)
        {
            if (key_ == null)
            {
                Key = new ChunkKey();
            }
            Key.MergeFrom(other.Key);
        }
        if (other.Index != 0)
        {
            Index = other.Index;
        }
        if (other.Count != 0)
        {
            Count = other.Count;
        }
        if (other.Entries != 0)
        {
            Entries = other.Entries;
        }
        if (other.Records.Length != 0)
        {
            Records = other.Records;
        }
        if (other.HasWatermark)
        {
            Watermark = other.Watermark;
        }
        if (other.LeavesOnly)
        {
            LeavesOnly = other.LeavesOnly;
        }
        if (other.DigestPurpose != 0)
        {
            DigestPurpose = other.DigestPurpose;
        }
        if (other.RequireTopLayerConfirmation)
        {
            RequireTopLayerConfirmation = other.RequireTopLayerConfirmation;
        }
        if (other.Ext.Length != 0)
        {
            Ext = other.Ext;
        }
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
                case 10:
                    if (key_ == null)
                    {
                        Key = new ChunkKey();
                    }
                    input.ReadMessage(Key);
                    break;
                case 16:
                    Index = input.ReadInt32();
                    break;
                case 24:
                    Count = input.ReadInt32();
                    break;
                case 32:
                    Entries = input.ReadInt32();
                    break;
                case 42:
                    Records = input.ReadBytes();
                    break;
                case 48:
                    Watermark = input.ReadInt64();
                    break;
                case 56:
                    LeavesOnly = input.ReadBool();
                    break;
                case 64:
                    DigestPurpose = input.ReadUInt32();
                    break;
                case 72:
                    RequireTopLayerConfirmation = input.ReadBool();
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
