using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;

namespace LanriZo.Protocol.Position;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class PlayerPosition : IMessage<PlayerPosition>, IMessage, IEquatable<PlayerPosition>, IDeepCloneable<PlayerPosition>, IBufferMessage
{
	private UnknownFieldSet _unknownFields;

	private static readonly MessageParser<PlayerPosition> _parser = new MessageParser<PlayerPosition>(() => new PlayerPosition());

	public const int ClientIdFieldNumber = 1;

	private int clientId_;

	public const int ServerTickFieldNumber = 2;

	private int serverTick_;

	public const int PositionFieldNumber = 3;

	private Vec3 position_;

	public const int RotationFieldNumber = 4;

	private Quat rotation_;

	public const int VelocityFieldNumber = 5;

	private Vec3 velocity_;

	public const int LookAnglesFieldNumber = 6;

	private Vec2 lookAngles_;

	public const int IsCrouchingFieldNumber = 7;

	private bool isCrouching_;

	public const int IsFlyingFieldNumber = 8;

	private bool isFlying_;

	public const int IsGroundedFieldNumber = 9;

	private bool isGrounded_;

	public const int SlotFieldNumber = 10;

	private uint slot_;

	public const int MoveVelocityFieldNumber = 11;

	private Vec3 moveVelocity_;

	public const int HasMoveVelocityFieldNumber = 12;

	private bool hasMoveVelocity_;

	public const int StandingOnMountFieldNumber = 13;

	private bool standingOnMount_;

	public const int LadderValueFieldNumber = 15;

	private int ladderValue_;

	public const int AuthorityImpulseFieldNumber = 16;

	private Vec3 authorityImpulse_;

	public const int HasAuthorityImpulseFieldNumber = 17;

	private bool hasAuthorityImpulse_;

	public const int ExtFieldNumber = 100;

	private ByteString ext_ = ByteString.Empty;

	public const int CustomFieldNumber = 101;

	private Any custom_;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public static MessageParser<PlayerPosition> Parser => _parser;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public static MessageDescriptor Descriptor => PositionReflection.Descriptor.MessageTypes[3];

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	MessageDescriptor IMessage.Descriptor => Descriptor;

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public PlayerPosition()
	{
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public PlayerPosition(PlayerPosition other)
		: this()
	{
		clientId_ = other.clientId_;
		serverTick_ = other.serverTick_;
		position_ = ((other.position_ != null) ? other.position_.Clone() : null);
		rotation_ = ((other.rotation_ != null) ? other.rotation_.Clone() : null);
		velocity_ = ((other.velocity_ != null) ? other.velocity_.Clone() : null);
		lookAngles_ = ((other.lookAngles_ != null) ? other.lookAngles_.Clone() : null);
		isCrouching_ = other.isCrouching_;
		isFlying_ = other.isFlying_;
		isGrounded_ = other.isGrounded_;
		slot_ = other.slot_;
		moveVelocity_ = ((other.moveVelocity_ != null) ? other.moveVelocity_.Clone() : null);
		hasMoveVelocity_ = other.hasMoveVelocity_;
		standingOnMount_ = other.standingOnMount_;
		ladderValue_ = other.ladderValue_;
		authorityImpulse_ = ((other.authorityImpulse_ != null) ? other.authorityImpulse_.Clone() : null);
		hasAuthorityImpulse_ = other.hasAuthorityImpulse_;
		ext_ = other.ext_;
		custom_ = ((other.custom_ != null) ? other.custom_.Clone() : null);
		_unknownFields = UnknownFieldSet.Clone(other._unknownFields);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public PlayerPosition Clone()
	{
		return new PlayerPosition(this);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public int ClientId
	{
		get
		{
			return clientId_;
		}
		set
		{
			clientId_ = value;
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
	public Quat Rotation
	{
		get
		{
			return rotation_;
		}
		set
		{
			rotation_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public Vec3 Velocity
	{
		get
		{
			return velocity_;
		}
		set
		{
			velocity_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public Vec2 LookAngles
	{
		get
		{
			return lookAngles_;
		}
		set
		{
			lookAngles_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public bool IsCrouching
	{
		get
		{
			return isCrouching_;
		}
		set
		{
			isCrouching_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public bool IsFlying
	{
		get
		{
			return isFlying_;
		}
		set
		{
			isFlying_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public bool IsGrounded
	{
		get
		{
			return isGrounded_;
		}
		set
		{
			isGrounded_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public uint Slot
	{
		get
		{
			return slot_;
		}
		set
		{
			slot_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public Vec3 MoveVelocity
	{
		get
		{
			return moveVelocity_;
		}
		set
		{
			moveVelocity_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public bool HasMoveVelocity
	{
		get
		{
			return hasMoveVelocity_;
		}
		set
		{
			hasMoveVelocity_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public bool StandingOnMount
	{
		get
		{
			return standingOnMount_;
		}
		set
		{
			standingOnMount_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public int LadderValue
	{
		get
		{
			return ladderValue_;
		}
		set
		{
			ladderValue_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public Vec3 AuthorityImpulse
	{
		get
		{
			return authorityImpulse_;
		}
		set
		{
			authorityImpulse_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public bool HasAuthorityImpulse
	{
		get
		{
			return hasAuthorityImpulse_;
		}
		set
		{
			hasAuthorityImpulse_ = value;
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public ByteString Ext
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
		return Equals(other as PlayerPosition);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public bool Equals(PlayerPosition other)
	{
		if (other == null)
		{
			return false;
		}
		if (other == this)
		{
			return true;
		}
		if (ClientId != other.ClientId)
		{
			return false;
		}
		if (ServerTick != other.ServerTick)
		{
			return false;
		}
		if (!object.Equals(Position, other.Position))
		{
			return false;
		}
		if (!object.Equals(Rotation, other.Rotation))
		{
			return false;
		}
		if (!object.Equals(Velocity, other.Velocity))
		{
			return false;
		}
		if (!object.Equals(LookAngles, other.LookAngles))
		{
			return false;
		}
		if (IsCrouching != other.IsCrouching)
		{
			return false;
		}
		if (IsFlying != other.IsFlying)
		{
			return false;
		}
		if (IsGrounded != other.IsGrounded)
		{
			return false;
		}
		if (Slot != other.Slot)
		{
			return false;
		}
		if (!object.Equals(MoveVelocity, other.MoveVelocity))
		{
			return false;
		}
		if (HasMoveVelocity != other.HasMoveVelocity)
		{
			return false;
		}
		if (StandingOnMount != other.StandingOnMount)
		{
			return false;
		}
		if (LadderValue != other.LadderValue)
		{
			return false;
		}
		if (!object.Equals(AuthorityImpulse, other.AuthorityImpulse))
		{
			return false;
		}
		if (HasAuthorityImpulse != other.HasAuthorityImpulse)
		{
			return false;
		}
		if (Ext != other.Ext)
		{
			return false;
		}
		if (!object.Equals(Custom, other.Custom))
		{
			return false;
		}
		return object.Equals(_unknownFields, other._unknownFields);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public override int GetHashCode()
	{
		int num = 1;
		if (ClientId != 0)
		{
			num ^= ClientId.GetHashCode();
		}
		if (ServerTick != 0)
		{
			num ^= ServerTick.GetHashCode();
		}
		if (position_ != null)
		{
			num ^= Position.GetHashCode();
		}
		if (rotation_ != null)
		{
			num ^= Rotation.GetHashCode();
		}
		if (velocity_ != null)
		{
			num ^= Velocity.GetHashCode();
		}
		if (lookAngles_ != null)
		{
			num ^= LookAngles.GetHashCode();
		}
		if (IsCrouching)
		{
			num ^= IsCrouching.GetHashCode();
		}
		if (IsFlying)
		{
			num ^= IsFlying.GetHashCode();
		}
		if (IsGrounded)
		{
			num ^= IsGrounded.GetHashCode();
		}
		if (Slot != 0)
		{
			num ^= Slot.GetHashCode();
		}
		if (moveVelocity_ != null)
		{
			num ^= MoveVelocity.GetHashCode();
		}
		if (HasMoveVelocity)
		{
			num ^= HasMoveVelocity.GetHashCode();
		}
		if (StandingOnMount)
		{
			num ^= StandingOnMount.GetHashCode();
		}
		if (LadderValue != 0)
		{
			num ^= LadderValue.GetHashCode();
		}
		if (authorityImpulse_ != null)
		{
			num ^= AuthorityImpulse.GetHashCode();
		}
		if (HasAuthorityImpulse)
		{
			num ^= HasAuthorityImpulse.GetHashCode();
		}
		if (Ext.Length != 0)
		{
			num ^= Ext.GetHashCode();
		}
		if (custom_ != null)
		{
			num ^= Custom.GetHashCode();
		}
		if (_unknownFields != null)
		{
			num ^= _unknownFields.GetHashCode();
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
		output.WriteRawMessage(this);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	void IBufferMessage.InternalWriteTo(ref WriteContext output)
	{
		if (ClientId != 0)
		{
			output.WriteRawTag(8);
			output.WriteInt32(ClientId);
		}
		if (ServerTick != 0)
		{
			output.WriteRawTag(16);
			output.WriteInt32(ServerTick);
		}
		if (position_ != null)
		{
			output.WriteRawTag(26);
			output.WriteMessage(Position);
		}
		if (rotation_ != null)
		{
			output.WriteRawTag(34);
			output.WriteMessage(Rotation);
		}
		if (velocity_ != null)
		{
			output.WriteRawTag(42);
			output.WriteMessage(Velocity);
		}
		if (lookAngles_ != null)
		{
			output.WriteRawTag(50);
			output.WriteMessage(LookAngles);
		}
		if (IsCrouching)
		{
			output.WriteRawTag(56);
			output.WriteBool(IsCrouching);
		}
		if (IsFlying)
		{
			output.WriteRawTag(64);
			output.WriteBool(IsFlying);
		}
		if (IsGrounded)
		{
			output.WriteRawTag(72);
			output.WriteBool(IsGrounded);
		}
		if (Slot != 0)
		{
			output.WriteRawTag(80);
			output.WriteUInt32(Slot);
		}
		if (moveVelocity_ != null)
		{
			output.WriteRawTag(90);
			output.WriteMessage(MoveVelocity);
		}
		if (HasMoveVelocity)
		{
			output.WriteRawTag(96);
			output.WriteBool(HasMoveVelocity);
		}
		if (StandingOnMount)
		{
			output.WriteRawTag(104);
			output.WriteBool(StandingOnMount);
		}
		if (LadderValue != 0)
		{
			output.WriteRawTag(120);
			output.WriteInt32(LadderValue);
		}
		if (authorityImpulse_ != null)
		{
			output.WriteRawTag(130, 1);
			output.WriteMessage(AuthorityImpulse);
		}
		if (HasAuthorityImpulse)
		{
			output.WriteRawTag(136, 1);
			output.WriteBool(HasAuthorityImpulse);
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
		int num = 0;
		if (ClientId != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(ClientId);
		}
		if (ServerTick != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(ServerTick);
		}
		if (position_ != null)
		{
			num += 1 + CodedOutputStream.ComputeMessageSize(Position);
		}
		if (rotation_ != null)
		{
			num += 1 + CodedOutputStream.ComputeMessageSize(Rotation);
		}
		if (velocity_ != null)
		{
			num += 1 + CodedOutputStream.ComputeMessageSize(Velocity);
		}
		if (lookAngles_ != null)
		{
			num += 1 + CodedOutputStream.ComputeMessageSize(LookAngles);
		}
		if (IsCrouching)
		{
			num += 2;
		}
		if (IsFlying)
		{
			num += 2;
		}
		if (IsGrounded)
		{
			num += 2;
		}
		if (Slot != 0)
		{
			num += 1 + CodedOutputStream.ComputeUInt32Size(Slot);
		}
		if (moveVelocity_ != null)
		{
			num += 1 + CodedOutputStream.ComputeMessageSize(MoveVelocity);
		}
		if (HasMoveVelocity)
		{
			num += 2;
		}
		if (StandingOnMount)
		{
			num += 2;
		}
		if (LadderValue != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(LadderValue);
		}
		if (authorityImpulse_ != null)
		{
			num += 2 + CodedOutputStream.ComputeMessageSize(AuthorityImpulse);
		}
		if (HasAuthorityImpulse)
		{
			num += 3;
		}
		if (Ext.Length != 0)
		{
			num += 2 + CodedOutputStream.ComputeBytesSize(Ext);
		}
		if (custom_ != null)
		{
			num += 2 + CodedOutputStream.ComputeMessageSize(Custom);
		}
		if (_unknownFields != null)
		{
			num += _unknownFields.CalculateSize();
		}
		return num;
	}

	[DebuggerNonUserCode]
	[GeneratedCode("protoc", null)]
	public void MergeFrom(PlayerPosition other)
	{
		if (other == null)
		{
			return;
		}
		if (other.ClientId != 0)
		{
			ClientId = other.ClientId;
		}
		if (other.ServerTick != 0)
		{
			ServerTick = other.ServerTick;
		}
		if (other.position_ != null)
		{
			if (position_ == null)
			{
				Position = new Vec3();
			}
			Position.MergeFrom(other.Position);
		}
		if (other.rotation_ != null)
		{
			if (rotation_ == null)
			{
				Rotation = new Quat();
			}
			Rotation.MergeFrom(other.Rotation);
		}
		if (other.velocity_ != null)
		{
			if (velocity_ == null)
			{
				Velocity = new Vec3();
			}
			Velocity.MergeFrom(other.Velocity);
		}
		if (other.lookAngles_ != null)
		{
			if (lookAngles_ == null)
			{
				LookAngles = new Vec2();
			}
			LookAngles.MergeFrom(other.LookAngles);
		}
		if (other.IsCrouching)
		{
			IsCrouching = other.IsCrouching;
		}
		if (other.IsFlying)
		{
			IsFlying = other.IsFlying;
		}
		if (other.IsGrounded)
		{
			IsGrounded = other.IsGrounded;
		}
		if (other.Slot != 0)
		{
			Slot = other.Slot;
		}
		if (other.moveVelocity_ != null)
		{
			if (moveVelocity_ == null)
			{
				MoveVelocity = new Vec3();
			}
			MoveVelocity.MergeFrom(other.MoveVelocity);
		}
		if (other.HasMoveVelocity)
		{
			HasMoveVelocity = other.HasMoveVelocity;
		}
		if (other.StandingOnMount)
		{
			StandingOnMount = other.StandingOnMount;
		}
		if (other.LadderValue != 0)
		{
			LadderValue = other.LadderValue;
		}
		if (other.authorityImpulse_ != null)
		{
			if (authorityImpulse_ == null)
			{
				AuthorityImpulse = new Vec3();
			}
			AuthorityImpulse.MergeFrom(other.AuthorityImpulse);
		}
		if (other.HasAuthorityImpulse)
		{
			HasAuthorityImpulse = other.HasAuthorityImpulse;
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
		uint num;
		while ((num = input.ReadTag()) != 0)
		{
			if ((num & 7) == 4)
			{
				return;
			}
			switch (num)
			{
			case 8u:
				ClientId = input.ReadInt32();
				break;
			case 16u:
				ServerTick = input.ReadInt32();
				break;
			case 26u:
				if (position_ == null)
				{
					Position = new Vec3();
				}
				input.ReadMessage(Position);
				break;
			case 34u:
				if (rotation_ == null)
				{
					Rotation = new Quat();
				}
				input.ReadMessage(Rotation);
				break;
			case 42u:
				if (velocity_ == null)
				{
					Velocity = new Vec3();
				}
				input.ReadMessage(Velocity);
				break;
			case 50u:
				if (lookAngles_ == null)
				{
					LookAngles = new Vec2();
				}
				input.ReadMessage(LookAngles);
				break;
			case 56u:
				IsCrouching = input.ReadBool();
				break;
			case 64u:
				IsFlying = input.ReadBool();
				break;
			case 72u:
				IsGrounded = input.ReadBool();
				break;
			case 80u:
				Slot = input.ReadUInt32();
				break;
			case 90u:
				if (moveVelocity_ == null)
				{
					MoveVelocity = new Vec3();
				}
				input.ReadMessage(MoveVelocity);
				break;
			case 96u:
				HasMoveVelocity = input.ReadBool();
				break;
			case 104u:
				StandingOnMount = input.ReadBool();
				break;
			case 120u:
				LadderValue = input.ReadInt32();
				break;
			case 130u:
				if (authorityImpulse_ == null)
				{
					AuthorityImpulse = new Vec3();
				}
				input.ReadMessage(AuthorityImpulse);
				break;
			case 136u:
				HasAuthorityImpulse = input.ReadBool();
				break;
			case 802u:
				Ext = input.ReadBytes();
				break;
			case 810u:
				if (custom_ == null)
				{
					Custom = new Any();
				}
				input.ReadMessage(Custom);
				break;
			default:
				_unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
				break;
			}
		}
	}
}
