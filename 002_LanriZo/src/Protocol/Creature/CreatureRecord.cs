using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
namespace LanriZo.Protocol.Creature;

[DebuggerDisplay("{ToString(),nq}")]
public sealed partial class CreatureRecord : IMessage<CreatureRecord>, IMessage, IEquatable<CreatureRecord>, IDeepCloneable<CreatureRecord>, IBufferMessage
{
	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public static MessageParser<CreatureRecord> Parser => _parser;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public static MessageDescriptor Descriptor => CreatureReflection.Descriptor.MessageTypes[3];

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	MessageDescriptor IMessage.Descriptor => Descriptor;

	private UnknownFieldSet _unknownFields;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public CreatureRecord()
	{
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public CreatureRecord(CreatureRecord other)
		: this()
	{
		action_ = other.action_;
		key_ = other.key_;
		templateName_ = other.templateName_;
		position_ = ((other.position_ != null) ? other.position_.Clone() : null);
		rotation_ = ((other.rotation_ != null) ? other.rotation_.Clone() : null);
		velocity_ = ((other.velocity_ != null) ? other.velocity_.Clone() : null);
		health_ = other.health_;
		spawnProgress_ = other.spawnProgress_;
		activity_ = other.activity_;
		spawnDuration_ = other.spawnDuration_;
		lookAngles_ = ((other.lookAngles_ != null) ? other.lookAngles_.Clone() : null);
		feedOrder_ = other.feedOrder_;
		grounded_ = other.grounded_;
		isDigIn_ = other.isDigIn_;
		maxDigIn_ = other.maxDigIn_;
		isBend_ = other.isBend_;
		flyOrder_ = ((other.flyOrder_ != null) ? other.flyOrder_.Clone() : null);
		hasFlyOrder_ = other.hasFlyOrder_;
		shapeshifting_ = other.shapeshifting_;
		_unknownFields = UnknownFieldSet.Clone(other._unknownFields);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public CreatureRecord Clone()
	{
		return new CreatureRecord(this);
	}

}
