using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;
using LanriZo.Protocol.Position;

namespace LanriZo.Protocol.Effects;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class WaterSplash : IMessage<WaterSplash>, IMessage, IEquatable<WaterSplash>, IDeepCloneable<WaterSplash>, IBufferMessage
{
	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public static MessageParser<WaterSplash> Parser => _parser;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public static MessageDescriptor Descriptor => EffectsReflection.Descriptor.MessageTypes[3];

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	MessageDescriptor IMessage.Descriptor => Descriptor;

	private UnknownFieldSet _unknownFields;

	public const int PositionFieldNumber = 1;

	private Vec3 position_;

	public const int LargeFieldNumber = 2;

	private bool large_;

	public const int SoundFieldNumber = 3;

	private bool sound_;

	public const int ExtFieldNumber = 100;

	private global::Google.Protobuf.ByteString ext_ = Google.Protobuf.ByteString.Empty;

	public const int CustomFieldNumber = 101;

	private Any custom_;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public WaterSplash()
	{
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public WaterSplash(WaterSplash other)
		: this()
	{
		position_ = ((other.position_ != null) ? other.position_.Clone() : null);
		large_ = other.large_;
		sound_ = other.sound_;
		ext_ = other.ext_;
		custom_ = ((other.custom_ != null) ? other.custom_.Clone() : null);
		_unknownFields = UnknownFieldSet.Clone(other._unknownFields);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public WaterSplash Clone()
	{
		return new WaterSplash(this);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public Vec3 Position
	{
		get
		{
			return position_;
		}
		set
		{
			position_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public bool Large
	{
		get
		{
			return large_;
		}
		set
		{
			large_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public bool Sound
	{
		get
		{
			return sound_;
		}
		set
		{
			sound_ = value;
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
		return Equals(other as WaterSplash);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public bool Equals(WaterSplash other)
	{
		if (other == null)
		{
			return false;
		}
		if ((object)other == this)
		{
			return true;
		}
		if (!object.Equals((object)Position, (object)other.Position))
		{
			return false;
		}
		if (Large != other.Large)
		{
			return false;
		}
		if (Sound != other.Sound)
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
		if (position_ != null)
		{
			num ^= Position.GetHashCode();
		}
		if (Large)
		{
			num ^= Large.GetHashCode();
		}
		if (Sound)
		{
			num ^= Sound.GetHashCode();
		}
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
		if (position_ != null)
		{
			output.WriteRawTag(10);
			output.WriteMessage((IMessage)Position);
		}
		if (Large)
		{
			output.WriteRawTag(16);
			output.WriteBool(Large);
		}
		if (Sound)
		{
			output.WriteRawTag(24);
			output.WriteBool(Sound);
		}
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
		if (position_ != null)
		{
			num += 1 + CodedOutputStream.ComputeMessageSize((IMessage)Position);
		}
		if (Large)
		{
			num += 2;
		}
		if (Sound)
		{
			num += 2;
		}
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
	public void MergeFrom(WaterSplash other)
	{
		if (other == null)
		{
			return;
		}
		if (other.position_ != null)
		{
			if (position_ == null)
			{
				Position = new Vec3();
			}
			Position.MergeFrom(other.Position);
		}
		if (other.Large)
		{
			Large = other.Large;
		}
		if (other.Sound)
		{
			Sound = other.Sound;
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
				case 10u:
					if (position_ == null)
					{
						Position = new Vec3();
					}
					input.ReadMessage((IMessage)Position);
					break;
				case 16u:
					Large = input.ReadBool();
					break;
				case 24u:
					Sound = input.ReadBool();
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

	private static readonly MessageParser<WaterSplash> _parser = new MessageParser<WaterSplash>(() => new WaterSplash());
}
