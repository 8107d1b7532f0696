/*
 * Holds one telemetry sample for a channel (a state string, seven unsigned 64-bit counters and a
 * list of MessageTypeTraffic entries) and reads and writes it in protobuf wire format through the
 * Google.Protobuf runtime. Parser creates empty instances that InternalMergeFrom fills tag by tag.
 * InternalWriteTo and CalculateSize walk the same fields in field-number order and skip any field
 * left at its default of empty string or zero. Tags the switch does not recognize are kept in
 * _unknownFields and written back after the known fields. Equals, GetHashCode, the copy
 * constructor and MergeFrom cover the same nine fields plus that unknown set.
 */
namespace LanriZo.Protocol.Telemetry;

[System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class ChannelSample : Google.Protobuf.IMessage<ChannelSample>, Google.Protobuf.IMessage, System.IEquatable<ChannelSample>, Google.Protobuf.IDeepCloneable<ChannelSample>, Google.Protobuf.IBufferMessage
{
    /// <summary>
    /// Stays null until parsing or merging meets a tag the switch below does not handle.
    /// </summary>
    private Google.Protobuf.UnknownFieldSet _unknownFields;

    public const int StateFieldNumber = 1;
    public const int FramesSentFieldNumber = 2;

    /// <summary>
    /// The factory hands out a fresh, empty sample for each parse.
    /// </summary>
    private static readonly Google.Protobuf.MessageParser<ChannelSample> _parser
        = new Google.Protobuf.MessageParser<ChannelSample>(() => new ChannelSample());
    public static Google.Protobuf.MessageParser<ChannelSample> Parser
        => _parser;

    /// <summary>
    /// The index is positional, so it must match this message's place in the telemetry descriptor's
    /// list of message types.
    /// </summary>
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
        => TelemetryReflection.Descriptor.MessageTypes[4];

    Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor
        => Descriptor;

    public ChannelSample()
    {
    }

    /// <summary>
    /// Scalars and the immutable State string are assigned directly, while the list gets its own
    /// copy through Clone, so adding entries to the copy leaves the source's list unchanged.
    /// </summary>
    public ChannelSample(ChannelSample other) : this()
    {
        state_ = other.state_;
        framesSent_ = other.framesSent_;
        bytesSent_ = other.bytesSent_;
        framesReceived_ = other.framesReceived_;
        bytesReceived_ = other.bytesReceived_;
        backpressureEvents_ = other.backpressureEvents_;
        protocolViolations_ = other.protocolViolations_;
        sendQueueHigh_ = other.sendQueueHigh_;
        messageTypes_ = other.messageTypes_.Clone();
        _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    /// <summary>
    /// Starts as an empty string rather than null, and the setter rejects null through
    /// CheckNotNull, so the State.Length checks elsewhere never meet a null value.
    /// </summary>
    private string state_ = "";
    public string State
    {
        get { return state_; }
        set { state_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    private ulong framesSent_;
    public ulong FramesSent
    {
        get { return framesSent_; }
        set { framesSent_ = value; }
    }

    public const int BytesSentFieldNumber = 3;

    private ulong bytesSent_;
    public ulong BytesSent
    {
        get { return bytesSent_; }
        set { bytesSent_ = value; }
    }

    public const int FramesReceivedFieldNumber = 4;

    private ulong framesReceived_;
    public ulong FramesReceived
    {
        get { return framesReceived_; }
        set { framesReceived_ = value; }
    }

    public const int BytesReceivedFieldNumber = 5;

    private ulong bytesReceived_;
    public ulong BytesReceived
    {
        get { return bytesReceived_; }
        set { bytesReceived_ = value; }
    }

    public const int BackpressureEventsFieldNumber = 6;

    private ulong backpressureEvents_;
    public ulong BackpressureEvents
    {
        get { return backpressureEvents_; }
        set { backpressureEvents_ = value; }
    }

    public const int ProtocolViolationsFieldNumber = 7;

    private ulong protocolViolations_;
    public ulong ProtocolViolations
    {
        get { return protocolViolations_; }
        set { protocolViolations_ = value; }
    }

    public const int SendQueueHighFieldNumber = 8;

    private ulong sendQueueHigh_;
    public ulong SendQueueHigh
    {
        get { return sendQueueHigh_; }
        set { sendQueueHigh_ = value; }
    }

    public const int MessageTypesFieldNumber = 9;

    /// <summary>
    /// Tag 74 is field 9 times 8 plus wire type 2 (9*8+2), marking each entry as a length-delimited
    /// embedded MessageTypeTraffic.
    /// </summary>
    private static readonly Google.Protobuf.FieldCodec<MessageTypeTraffic> _repeated_messageTypes_codec
        = Google.Protobuf.FieldCodec.ForMessage(74u, MessageTypeTraffic.Parser);
    /// <summary>
    /// The field is readonly and exposed as is, so callers change the list's contents through
    /// MessageTypes but can never replace the list itself.
    /// </summary>
    private readonly Google.Protobuf.Collections.RepeatedField<MessageTypeTraffic> messageTypes_
        = new Google.Protobuf.Collections.RepeatedField<MessageTypeTraffic>();
    public Google.Protobuf.Collections.RepeatedField<MessageTypeTraffic> MessageTypes
        => messageTypes_;

    public ChannelSample Clone()
        => new ChannelSample(this);

    /// <summary>
    /// Compares State by string value, each counter by value and the list element by element, then
    /// the unknown fields, where the static object.Equals treats two null sets as equal.
    /// </summary>
    public bool Equals(ChannelSample? other)
    {
        if (other == null) return false;
        if (ReferenceEquals(other, this)) return true;
        if (State != other.State) return false;
        if (FramesSent != other.FramesSent) return false;
        if (BytesSent != other.BytesSent) return false;
        if (FramesReceived != other.FramesReceived) return false;
        if (BytesReceived != other.BytesReceived) return false;
        if (BackpressureEvents != other.BackpressureEvents) return false;
        if (ProtocolViolations != other.ProtocolViolations) return false;
        if (SendQueueHigh != other.SendQueueHigh) return false;
        if (!messageTypes_.Equals(other.messageTypes_)) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override bool Equals(object? other)
        => Equals(other as ChannelSample);

    /// <summary>
    /// Starts at 1 and XORs in the hash of each non-default field. Fields at zero or empty are
    /// skipped, and equal messages hold the same values, so they still hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 1;
        if (State.Length != 0) hash ^= State.GetHashCode();
        if (FramesSent != 0UL) hash ^= FramesSent.GetHashCode();
        if (BytesSent != 0UL) hash ^= BytesSent.GetHashCode();
        if (FramesReceived != 0UL) hash ^= FramesReceived.GetHashCode();
        if (BytesReceived != 0UL) hash ^= BytesReceived.GetHashCode();
        if (BackpressureEvents != 0UL) hash ^= BackpressureEvents.GetHashCode();
        if (ProtocolViolations != 0UL) hash ^= ProtocolViolations.GetHashCode();
        if (SendQueueHigh != 0UL) hash ^= SendQueueHigh.GetHashCode();
        hash ^= messageTypes_.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString()
        => Google.Protobuf.JsonFormatter.ToDiagnosticString(this);

    /// <summary>
    /// Goes through WriteRawMessage, which ends in InternalWriteTo below.
    /// </summary>
    public void WriteTo(Google.Protobuf.CodedOutputStream output)
        => output.WriteRawMessage(this);

    /// <summary>
    /// Each raw tag is the field number times 8 plus the wire type. So 10 is field 1 as a
    /// length-delimited string, and 16 through 64 are fields 2 to 8 as varints (2*8+0=16). Default
    /// fields are omitted, so a fresh sample with an empty list and no unknown fields writes zero
    /// bytes.
    /// </summary>
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output)
    {
        if (State.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(State);
        }

        if (FramesSent != 0UL)
        {
            output.WriteRawTag(16);
            output.WriteUInt64(FramesSent);
        }

        if (BytesSent != 0UL)
        {
            output.WriteRawTag(24);
            output.WriteUInt64(BytesSent);
        }

        if (FramesReceived != 0UL)
        {
            output.WriteRawTag(32);
            output.WriteUInt64(FramesReceived);
        }

        if (BytesReceived != 0UL)
        {
            output.WriteRawTag(40);
            output.WriteUInt64(BytesReceived);
        }

        if (BackpressureEvents != 0UL)
        {
            output.WriteRawTag(48);
            output.WriteUInt64(BackpressureEvents);
        }

        if (ProtocolViolations != 0UL)
        {
            output.WriteRawTag(56);
            output.WriteUInt64(ProtocolViolations);
        }

        if (SendQueueHigh != 0UL)
        {
            output.WriteRawTag(64);
            output.WriteUInt64(SendQueueHigh);
        }

        // Writes each list entry as its own tag-74 record; an empty list writes nothing.
        messageTypes_.WriteTo(ref output, _repeated_messageTypes_codec);
        if (_unknownFields != null)
            _unknownFields.WriteTo(ref output);
    }

    /// <summary>
    /// Must agree with InternalWriteTo byte for byte: each present field costs one tag byte,
    /// because every tag here is below 128, plus its payload. FramesSent = 300 needs a two-byte
    /// varint and adds 3. State "open" adds 1 for the tag plus ComputeStringSize's one length byte
    /// and four UTF-8 bytes, 6 in all.
    /// </summary>
    public int CalculateSize()
    {
        int size = 0;
        if (State.Length != 0)
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(State);

        if (FramesSent != 0UL)
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt64Size(FramesSent);

        if (BytesSent != 0UL)
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt64Size(BytesSent);

        if (FramesReceived != 0UL)
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt64Size(FramesReceived);

        if (BytesReceived != 0UL)
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt64Size(BytesReceived);

        if (BackpressureEvents != 0UL)
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt64Size(BackpressureEvents);

        if (ProtocolViolations != 0UL)
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt64Size(ProtocolViolations);

        if (SendQueueHigh != 0UL)
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt64Size(SendQueueHigh);

        size += messageTypes_.CalculateSize(_repeated_messageTypes_codec);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    /// <summary>
    /// A null other is ignored. Scalars overwrite only when other's value is non-default, so a
    /// merge can never reset a field to zero or empty, and list entries are appended rather than
    /// replaced.
    /// </summary>
    public void MergeFrom(ChannelSample other)
    {
        if (other == null) return;
        if (other.State.Length != 0)
            State = other.State;

        if (other.FramesSent != 0UL)
            FramesSent = other.FramesSent;

        if (other.BytesSent != 0UL)
            BytesSent = other.BytesSent;

        if (other.FramesReceived != 0UL)
            FramesReceived = other.FramesReceived;

        if (other.BytesReceived != 0UL)
            BytesReceived = other.BytesReceived;

        if (other.BackpressureEvents != 0UL)
            BackpressureEvents = other.BackpressureEvents;

        if (other.ProtocolViolations != 0UL)
            ProtocolViolations = other.ProtocolViolations;

        if (other.SendQueueHigh != 0UL)
            SendQueueHigh = other.SendQueueHigh;

        // Appends other's entries after the existing ones, so merging the same sample twice
        // doubles them.
        messageTypes_.Add(other.messageTypes_);
        // Combines both unknown sets, so tags kept from either side survive the merge.
        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Goes through ReadRawMessage, which ends in InternalMergeFrom below.
    /// </summary>
    public void MergeFrom(Google.Protobuf.CodedInputStream input)
        => input.ReadRawMessage(this);

    /// <summary>
    /// Reads tags until ReadTag yields 0 at the end of input. Scalar cases assign, so a field seen
    /// twice keeps its last value, while tag 74 appends to the list.
    /// </summary>
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 ends a group, so returning here hands control back to the enclosing
            // reader instead of treating the tag as a field.
            if ((tag & 7) == 4)
                return;
            switch (tag)
            {
                default:
                {
                    // Any tag not listed below lands here, including a known field number sent
                    // with another wire type (field 2 as 18, for example). Such tags are kept
                    // rather than dropped, so writing the sample again carries them along.
                    _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                }

                case 10:
                {
                    // The setter's null check applies here too, since parsing assigns through the
                    // property.
                    State = input.ReadString();
                    break;
                }

                case 16:
                {
                    FramesSent = input.ReadUInt64();
                    break;
                }

                case 24:
                {
                    BytesSent = input.ReadUInt64();
                    break;
                }

                case 32:
                {
                    FramesReceived = input.ReadUInt64();
                    break;
                }
                case 40:
                {
                    BytesReceived = input.ReadUInt64();
                    break;
                }

                case 48:
                {
                    BackpressureEvents = input.ReadUInt64();
                    break;
                }

                case 56:
                {
                    ProtocolViolations = input.ReadUInt64();
                    break;
                }

                case 64:
                {
                    SendQueueHigh = input.ReadUInt64();
                    break;
                }

                case 74:
                {
                    // Reads one length-delimited entry per tag-74 record and adds it to the list.
                    messageTypes_.AddEntriesFrom(ref input, _repeated_messageTypes_codec);
                    break;
                }
            }
        }
    }
}
