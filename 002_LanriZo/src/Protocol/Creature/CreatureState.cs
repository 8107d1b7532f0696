using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;
namespace LanriZo.Protocol.Creature;

[DebuggerDisplay("{ToString(),nq}")]
public sealed partial class CreatureState : IMessage<CreatureState>, IMessage, IEquatable<CreatureState>, IDeepCloneable<CreatureState>, IBufferMessage
{
	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public static MessageParser<CreatureState> Parser => _parser;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public static MessageDescriptor Descriptor => CreatureReflection.Descriptor.MessageTypes[4];

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	MessageDescriptor IMessage.Descriptor => Descriptor;

	private UnknownFieldSet _unknownFields;

	private readonly RepeatedField<CreatureRecord> records_ = new RepeatedField<CreatureRecord>();

	private Google.Protobuf.ByteString ext_ = Google.Protobuf.ByteString.Empty;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public CreatureState()
	{
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public CreatureState(CreatureState other)
		: this()
	{
		version_ = other.version_;
		serverTick_ = other.serverTick_;
		flags_ = other.flags_;
		snapshotId_ = other.snapshotId_;
		records_ = other.records_.Clone();
		ext_ = other.ext_;
		custom_ = ((other.custom_ != null) ? other.custom_.Clone() : null);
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
	public RepeatedField<CreatureRecord> Records => records_;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public Google.Protobuf.ByteString Ext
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

}
