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
public sealed partial class CreatureResyncRequest : IMessage<CreatureResyncRequest>, IMessage, IEquatable<CreatureResyncRequest>, IDeepCloneable<CreatureResyncRequest>, IBufferMessage
{
	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public static MessageParser<CreatureResyncRequest> Parser => _parser;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public static MessageDescriptor Descriptor => CreatureReflection.Descriptor.MessageTypes[5];

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	MessageDescriptor IMessage.Descriptor => Descriptor;

	private UnknownFieldSet _unknownFields;

	private Google.Protobuf.ByteString ext_ = Google.Protobuf.ByteString.Empty;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public CreatureResyncRequest()
	{
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public CreatureResyncRequest(CreatureResyncRequest other)
		: this()
	{
		reason_ = other.reason_;
		ext_ = other.ext_;
		custom_ = ((other.custom_ != null) ? other.custom_.Clone() : null);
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
