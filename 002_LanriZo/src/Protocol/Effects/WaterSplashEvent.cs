using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;

namespace LanriZo.Protocol.Effects;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class WaterSplashEvent : IMessage<WaterSplashEvent>, IMessage, IEquatable<WaterSplashEvent>, IDeepCloneable<WaterSplashEvent>, IBufferMessage
{
	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public static MessageParser<WaterSplashEvent> Parser => _parser;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public static MessageDescriptor Descriptor => EffectsReflection.Descriptor.MessageTypes[4];

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	MessageDescriptor IMessage.Descriptor => Descriptor;

	private UnknownFieldSet _unknownFields;

	public const int ServerTickMsFieldNumber = 1;

	private long serverTickMs_;

	public const int EventIdFieldNumber = 2;

	private uint eventId_;

	public const int SplashesFieldNumber = 3;

	private static readonly FieldCodec<WaterSplash> _repeated_splashes_codec = Google.Protobuf.FieldCodec.ForMessage(26u, WaterSplash.Parser);

	private readonly RepeatedField<WaterSplash> splashes_ = new RepeatedField<WaterSplash>();

	public const int ExtFieldNumber = 100;

	private global::Google.Protobuf.ByteString ext_ = Google.Protobuf.ByteString.Empty;

	public const int CustomFieldNumber = 101;

	private Any custom_;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public WaterSplashEvent()
	{
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public WaterSplashEvent(WaterSplashEvent other)
		: this()
	{
		serverTickMs_ = other.serverTickMs_;
		eventId_ = other.eventId_;
		splashes_ = other.splashes_.Clone();
		ext_ = other.ext_;
		custom_ = ((other.custom_ != null) ? other.custom_.Clone() : null);
		_unknownFields = UnknownFieldSet.Clone(other._unknownFields);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public WaterSplashEvent Clone()
	{
		return new WaterSplashEvent(this);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public long ServerTickMs
	{
		get
		{
			return serverTickMs_;
		}
		set
		{
			serverTickMs_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public uint EventId
	{
		get
		{
			return eventId_;
		}
		set
		{
			eventId_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public RepeatedField<WaterSplash> Splashes => splashes_;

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
	public Any Custom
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
		return Equals(other as WaterSplashEvent);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public bool Equals(WaterSplashEvent other)
	{
		if (other == null)
		{
			return false;
		}
		if ((object)other == this)
		{
			return true;
		}
		if (ServerTickMs != other.ServerTickMs)
		{
			return false;
		}
		if (EventId != other.EventId)
		{
			return false;
		}
		if (!splashes_.Equals(other.splashes_))
		{
			return false;
		}
		if (Ext != other.Ext)
		{
			return false;
		}
		if (!object.Equals((object)Custom, (object)other.Custom))
		{
			return false;
		}
		return object.Equals((object)_unknownFields, (object)other._unknownFields);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public override int GetHashCode()
	{
		int num = 1;
		if (ServerTickMs != 0L)
		{
			num ^= ServerTickMs.GetHashCode();
		}
		if (EventId != 0)
		{
			num ^= EventId.GetHashCode();
		}
		num ^= ((object)splashes_).GetHashCode();
		if (Ext.Length != 0)
		{
			num ^= ((object)Ext).GetHashCode();
		}
		if (custom_ != null)
		{
			num ^= ((object)Custom).GetHashCode();
		}
		if (_unknownFields != null)
		{
			num ^= ((object)_unknownFields).GetHashCode();
		}
		return num;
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
		output.WriteRawMessage((IMessage)this);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	void IBufferMessage.InternalWriteTo(ref WriteContext output)
	{
		if (ServerTickMs != 0L)
		{
			output.WriteRawTag(8);
			output.WriteInt64(ServerTickMs);
		}
		if (EventId != 0)
		{
			output.WriteRawTag(16);
			output.WriteUInt32(EventId);
		}
		splashes_.WriteTo(ref output, _repeated_splashes_codec);
		if (Ext.Length != 0)
		{
			output.WriteRawTag(162, 6);
			output.WriteBytes(Ext);
		}
		if (custom_ != null)
		{
			output.WriteRawTag(170, 6);
			output.WriteMessage((IMessage)Custom);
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
		int num = 0;
		if (ServerTickMs != 0L)
		{
			num += 1 + CodedOutputStream.ComputeInt64Size(ServerTickMs);
		}
		if (EventId != 0)
		{
			num += 1 + CodedOutputStream.ComputeUInt32Size(EventId);
		}
		num += splashes_.CalculateSize(_repeated_splashes_codec);
		if (Ext.Length != 0)
		{
			num += 2 + CodedOutputStream.ComputeBytesSize(Ext);
		}
		if (custom_ != null)
		{
			num += 2 + CodedOutputStream.ComputeMessageSize((IMessage)Custom);
		}
		if (_unknownFields != null)
		{
			num += _unknownFields.CalculateSize();
		}
		return num;
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public void MergeFrom(WaterSplashEvent other)
	{
		if (other == null)
		{
			return;
		}
		if (other.ServerTickMs != 0L)
		{
			ServerTickMs = other.ServerTickMs;
		}
		if (other.EventId != 0)
		{
			EventId = other.EventId;
		}
		splashes_.Add(other.splashes_);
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
		input.ReadRawMessage((IMessage)this);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	void IBufferMessage.InternalMergeFrom(ref ParseContext input)
	{
		uint num;
		while ((num = input.ReadTag()) != 0)
		{
			if ((num & 7u) == 4)
			{
				return;
			}
			switch (num)
			{
				default:
					_unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
					break;
				case 8u:
					ServerTickMs = input.ReadInt64();
					break;
				case 16u:
					EventId = input.ReadUInt32();
					break;
				case 26u:
					splashes_.AddEntriesFrom(ref input, _repeated_splashes_codec);
					break;
				case 802u:
					Ext = input.ReadBytes();
					break;
				case 810u:
					if (custom_ == null)
					{
						Custom = new Any();
					}
					input.ReadMessage((IMessage)Custom);
					break;
			}
		}
	}

	private static readonly MessageParser<WaterSplashEvent> _parser = new MessageParser<WaterSplashEvent>(() => new WaterSplashEvent());
}
