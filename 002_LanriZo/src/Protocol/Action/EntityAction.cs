/*
 * Defines two protobuf messages for Google.Protobuf. PlayerEquipment has ten scalar fields
 * (numbers 1 to 10), a bytes field (100) and an Any field (101). InventorySlotChange has three
 * int32 fields. For each, the static Parser builds an empty instance and ReadRawMessage drives
 * InternalMergeFrom, which reads tag by tag. WriteTo drives InternalWriteTo, and CalculateSize
 * must give exactly the byte count that InternalWriteTo writes. Fields holding their default value
 * (0, false, empty bytes, null) are skipped when writing, hashing and merging, and unrecognised
 * tags are kept in _unknownFields and written back out.
 */
using System;
using System.Diagnostics;
using Google.Protobuf;
namespace LanriZo.Protocol.Action;
[DebuggerDisplay("{ToString(),nq}")]
public sealed class PlayerEquipment : IMessage<PlayerEquipment>, IMessage, IEquatable<PlayerEquipment>, IDeepCloneable<PlayerEquipment>, IBufferMessage
{
	[DebuggerNonUserCode]
	public static MessageParser<PlayerEquipment> Parser
	{
		get
		{
			return _parser;
		}
	}

	[DebuggerNonUserCode]
	public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
	{
		get
		{
			// The index ties this class to the third message type in ActionReflection's file
			// descriptor, so it must match this message's position there.
			return ActionReflection.Descriptor.MessageTypes[2];
		}
	}

	[DebuggerNonUserCode]
	Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor
	{
		get
		{
			return Descriptor;
		}
	}

	[DebuggerNonUserCode]
	public PlayerEquipment()
	{
	}

	/// <summary>
	/// Deep copy. Value-type fields are assigned directly. Ext can share its ByteString because
	/// ByteString is immutable. Custom is cloned so the copy and the source never share a mutable
	/// Any, and the unknown fields are cloned as well.
	/// </summary>
	[DebuggerNonUserCode]
	public PlayerEquipment(PlayerEquipment other)
		: this()
	{
		clientId_ = other.clientId_;
		revision_ = other.revision_;
		inventoryVersion_ = other.inventoryVersion_;
		activeSlotIndex_ = other.activeSlotIndex_;
		slotIndex_ = other.slotIndex_;
		itemValue_ = other.itemValue_;
		itemCount_ = other.itemCount_;
		hasItem_ = other.hasItem_;
		aimKind_ = other.aimKind_;
		aiming_ = other.aiming_;
		ext_ = other.ext_;
		custom_ = ((other.custom_ != null) ? other.custom_.Clone() : null);
		_unknownFields = UnknownFieldSet.Clone(other._unknownFields);
	}

	[DebuggerNonUserCode]
	public PlayerEquipment Clone()
	{
		return new PlayerEquipment(this);
	}

	public const int ClientIdFieldNumber = 1;

	[DebuggerNonUserCode]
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
	public const int RevisionFieldNumber = 2;

	[DebuggerNonUserCode]
	public int Revision
	{
		get
		{
			return revision_;
		}
		set
		{
			revision_ = value;
		}
	}
	public const int InventoryVersionFieldNumber = 3;

	[DebuggerNonUserCode]
	public int InventoryVersion
	{
		get
		{
			return inventoryVersion_;
		}
		set
		{
			inventoryVersion_ = value;
		}
	}
	public const int ActiveSlotIndexFieldNumber = 4;

	[DebuggerNonUserCode]
	public int ActiveSlotIndex
	{
		get
		{
			return activeSlotIndex_;
		}
		set
		{
			activeSlotIndex_ = value;
		}
	}
	public const int SlotIndexFieldNumber = 5;

	[DebuggerNonUserCode]
	public int SlotIndex
	{
		get
		{
			return slotIndex_;
		}
		set
		{
			slotIndex_ = value;
		}
	}
	public const int ItemValueFieldNumber = 6;

	[DebuggerNonUserCode]
	public int ItemValue
	{
		get
		{
			return itemValue_;
		}
		set
		{
			itemValue_ = value;
		}
	}
	public const int ItemCountFieldNumber = 7;

	[DebuggerNonUserCode]
	public int ItemCount
	{
		get
		{
			return itemCount_;
		}
		set
		{
			itemCount_ = value;
		}
	}
	public const int HasItemFieldNumber = 8;

	[DebuggerNonUserCode]
	public bool HasItem
	{
		get
		{
			return hasItem_;
		}
		set
		{
			hasItem_ = value;
		}
	}
	public const int AimKindFieldNumber = 9;

	[DebuggerNonUserCode]
	public HeldItemAimKind AimKind
	{
		get
		{
			return aimKind_;
		}
		set
		{
			aimKind_ = value;
		}
	}
	public const int AimingFieldNumber = 10;

	[DebuggerNonUserCode]
	public bool Aiming
	{
		get
		{
			return aiming_;
		}
		set
		{
			aiming_ = value;
		}
	}

	/// <summary>
	/// Starts as ByteString.Empty rather than null, so the Length checks in hashing, writing,
	/// sizing and merging need no null test. The setter below keeps it non-null.
	/// </summary>
	private ByteString ext_ = ByteString.Empty;

	public const int ExtFieldNumber = 100;

	[DebuggerNonUserCode]
	public ByteString Ext
	{
		get
		{
			return ext_;
		}
		set
		{
			// CheckNotNull throws ArgumentNullException on null. Clear the field by assigning
			// ByteString.Empty instead.
			ext_ = ProtoPreconditions.CheckNotNull(value, "value");
		}
	}
	public const int CustomFieldNumber = 101;

	[DebuggerNonUserCode]
	public Google.Protobuf.WellKnownTypes.Any Custom
	{
		get
		{
			return custom_;
		}
		set
		{
			// Null is allowed and means field 101 is absent. It is then skipped by GetHashCode,
			// InternalWriteTo and CalculateSize.
			custom_ = value;
		}
	}

	[DebuggerNonUserCode]
	public override bool Equals(object other)
	{
		return Equals(other as PlayerEquipment);
	}

	/// <summary>
	/// Compares every field in declaration order and returns on the first difference. Ext uses
	/// ByteString's content equality and Custom goes through object.Equals, which handles null on
	/// either side. Unknown fields are compared too, so two messages that differ only in
	/// unrecognised data are not equal.
	/// </summary>
	[DebuggerNonUserCode]
	public bool Equals(PlayerEquipment other)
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
		if (Revision != other.Revision)
		{
			return false;
		}
		if (InventoryVersion != other.InventoryVersion)
		{
			return false;
		}
		if (ActiveSlotIndex != other.ActiveSlotIndex)
		{
			return false;
		}
		if (SlotIndex != other.SlotIndex)
		{
			return false;
		}
		if (ItemValue != other.ItemValue)
		{
			return false;
		}
		if (ItemCount != other.ItemCount)
		{
			return false;
		}
		if (HasItem != other.HasItem)
		{
			return false;
		}
		if (AimKind != other.AimKind)
		{
			return false;
		}
		if (Aiming != other.Aiming)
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
	public override int GetHashCode()
	{
		// Starts at 1 and XORs in the hash of each non-default field. Fields that Equals sees as
		// equal give equal contributions, so equal messages get equal hashes.
		int num = 1;
		if (ClientId != 0)
		{
			num ^= ClientId.GetHashCode();
		}
		if (Revision != 0)
		{
			num ^= Revision.GetHashCode();
		}
		if (InventoryVersion != 0)
		{
			num ^= InventoryVersion.GetHashCode();
		}
		if (ActiveSlotIndex != 0)
		{
			num ^= ActiveSlotIndex.GetHashCode();
		}
		if (SlotIndex != 0)
		{
			num ^= SlotIndex.GetHashCode();
		}
		if (ItemValue != 0)
		{
			num ^= ItemValue.GetHashCode();
		}
		if (ItemCount != 0)
		{
			num ^= ItemCount.GetHashCode();
		}
		if (HasItem)
		{
			num ^= HasItem.GetHashCode();
		}
		if (AimKind != 0)
		{
			num ^= AimKind.GetHashCode();
		}
		if (Aiming)
		{
			num ^= Aiming.GetHashCode();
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
	public override string ToString()
	{
		return JsonFormatter.ToDiagnosticString(this);
	}

	[DebuggerNonUserCode]
	public void WriteTo(CodedOutputStream output)
	{
		output.WriteRawMessage(this);
	}

	[DebuggerNonUserCode]
	void IBufferMessage.InternalWriteTo(ref WriteContext output)
	{
		// Each raw tag is (field number << 3) | wire type. For example, ClientId is (1 << 3) | 0 =
		// 8 and Aiming is (10 << 3) | 0 = 80. Fields are written in field-number order, and a zero
		// or false field writes nothing.
		if (ClientId != 0)
		{
			output.WriteRawTag(8);
			output.WriteInt32(ClientId);
		}
		if (Revision != 0)
		{
			output.WriteRawTag(16);
			output.WriteInt32(Revision);
		}
		if (InventoryVersion != 0)
		{
			output.WriteRawTag(24);
			output.WriteInt32(InventoryVersion);
		}
		if (ActiveSlotIndex != 0)
		{
			output.WriteRawTag(32);
			output.WriteInt32(ActiveSlotIndex);
		}
		if (SlotIndex != 0)
		{
			output.WriteRawTag(40);
			output.WriteInt32(SlotIndex);
		}
		if (ItemValue != 0)
		{
			output.WriteRawTag(48);
			output.WriteInt32(ItemValue);
		}
		if (ItemCount != 0)
		{
			output.WriteRawTag(56);
			output.WriteInt32(ItemCount);
		}
		if (HasItem)
		{
			output.WriteRawTag(64);
			output.WriteBool(HasItem);
		}
		if (AimKind != 0)
		{
			output.WriteRawTag(72);
			// The enum goes on the wire as its int value, as a varint. It is read back by the cast
			// in case 72u.
			output.WriteEnum((int)AimKind);
		}
		if (Aiming)
		{
			output.WriteRawTag(80);
			output.WriteBool(Aiming);
		}
		if (Ext.Length != 0)
		{
			// Field 100 with wire type 2 gives tag 802, which needs two varint bytes: 802 & 127 =
			// 34, with the continuation bit set gives 162, and 802 >> 7 = 6. Field 101 (tag 810)
			// is encoded as 170, 6 in the same way.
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
			// Unknown fields are written after the known ones, keeping data this class does not
			// recognise through a parse-and-write cycle.
			_unknownFields.WriteTo(ref output);
		}
	}

	[DebuggerNonUserCode]
	public int CalculateSize()
	{
		// Must stay in step with InternalWriteTo. Single-byte tags add 1 plus the varint size; for
		// example, ClientId = 300 adds 1 + 2 = 3, and a negative int32 takes 10 value bytes. A
		// bool adds 2 (tag plus one byte), and fields 100 and 101 add 2 for their tags.
		int num = 0;
		if (ClientId != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(ClientId);
		}
		if (Revision != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(Revision);
		}
		if (InventoryVersion != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(InventoryVersion);
		}
		if (ActiveSlotIndex != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(ActiveSlotIndex);
		}
		if (SlotIndex != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(SlotIndex);
		}
		if (ItemValue != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(ItemValue);
		}
		if (ItemCount != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(ItemCount);
		}
		if (HasItem)
		{
			num += 2;
		}
		if (AimKind != 0)
		{
			num += 1 + CodedOutputStream.ComputeEnumSize((int)AimKind);
		}
		if (Aiming)
		{
			num += 2;
		}
		if (Ext.Length != 0)
		{
			num += 2 + CodedOutputStream.ComputeBytesSize(Ext);
		}
		if (custom_ != null)
		{
			// ComputeMessageSize counts the length prefix as well as the Any's own bytes.
			num += 2 + CodedOutputStream.ComputeMessageSize(Custom);
		}
		if (_unknownFields != null)
		{
			num += _unknownFields.CalculateSize();
		}
		return num;
	}

	/// <summary>
	/// Merge rules: a null other is ignored, and each non-default scalar in other overwrites this
	/// one. A 0 or false in other therefore cannot clear a value here. Ext is replaced, not
	/// concatenated. Custom is merged field by field into the existing Any, or into a new empty one
	/// if none is set yet.
	/// </summary>
	[DebuggerNonUserCode]
	public void MergeFrom(PlayerEquipment other)
	{
		if (other == null)
		{
			return;
		}
		if (other.ClientId != 0)
		{
			ClientId = other.ClientId;
		}
		if (other.Revision != 0)
		{
			Revision = other.Revision;
		}
		if (other.InventoryVersion != 0)
		{
			InventoryVersion = other.InventoryVersion;
		}
		if (other.ActiveSlotIndex != 0)
		{
			ActiveSlotIndex = other.ActiveSlotIndex;
		}
		if (other.SlotIndex != 0)
		{
			SlotIndex = other.SlotIndex;
		}
		if (other.ItemValue != 0)
		{
			ItemValue = other.ItemValue;
		}
		if (other.ItemCount != 0)
		{
			ItemCount = other.ItemCount;
		}
		if (other.HasItem)
		{
			HasItem = other.HasItem;
		}
		if (other.AimKind != 0)
		{
			AimKind = other.AimKind;
		}
		if (other.Aiming)
		{
			Aiming = other.Aiming;
		}
		if (other.Ext.Length != 0)
		{
			Ext = other.Ext;
		}
		if (other.custom_ != null)
		{
			if (custom_ == null)
			{
				Custom = new Google.Protobuf.WellKnownTypes.Any();
			}
			Custom.MergeFrom(other.Custom);
		}
		_unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
	}

	[DebuggerNonUserCode]
	public void MergeFrom(CodedInputStream input)
	{
		input.ReadRawMessage(this);
	}

	[DebuggerNonUserCode]
	void IBufferMessage.InternalMergeFrom(ref ParseContext input)
	{
		uint num;
		// ReadTag returns 0 at end of input, which ends the loop.
		while ((num = input.ReadTag()) != 0)
		{
			// Wire type 4 marks the end of a group, so parsing stops there when this message is
			// read as a group.
			if ((num & 7) == 4)
			{
				break;
			}
			switch (num)
			{
			default:
				// Any tag not matched below lands here and is kept in _unknownFields. This
				// includes a known field number sent with an unexpected wire type; for example,
				// tag 10 would be field 1 as length-delimited.
				_unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
				break;
			case 8u:
				// When a field appears more than once, each read overwrites the previous value, so
				// the last occurrence wins.
				ClientId = input.ReadInt32();
				break;
			case 16u:
				Revision = input.ReadInt32();
				break;
			case 24u:
				InventoryVersion = input.ReadInt32();
				break;
			case 32u:
				ActiveSlotIndex = input.ReadInt32();
				break;
			case 40u:
				SlotIndex = input.ReadInt32();
				break;
			case 48u:
				ItemValue = input.ReadInt32();
				break;
			case 56u:
				ItemCount = input.ReadInt32();
				break;
			case 64u:
				HasItem = input.ReadBool();
				break;
			case 72u:
				AimKind = (HeldItemAimKind)input.ReadEnum();
				break;
			case 80u:
				Aiming = input.ReadBool();
				break;
			case 802u:
				Ext = input.ReadBytes();
				break;
			case 810u:
				// Custom is created only when needed, and ReadMessage merges into it, so repeated
				// occurrences of field 101 combine instead of replacing each other.
				if (custom_ == null)
				{
					Custom = new Google.Protobuf.WellKnownTypes.Any();
				}
				input.ReadMessage(Custom);
				break;
			}
		}
	}

	private UnknownFieldSet _unknownFields;

	private int clientId_;

	private int revision_;

	private int inventoryVersion_;

	private int activeSlotIndex_;

	private int slotIndex_;

	private int itemValue_;

	private int itemCount_;

	private bool hasItem_;

	private HeldItemAimKind aimKind_;

	private bool aiming_;

	private Google.Protobuf.WellKnownTypes.Any custom_;

	/// <summary>
	/// The factory gives the parser a fresh empty instance for each parse.
	/// </summary>
	private static readonly MessageParser<PlayerEquipment> _parser = new MessageParser<PlayerEquipment>(() => new PlayerEquipment());
}
[DebuggerDisplay("{ToString(),nq}")]
public sealed class InventorySlotChange : IMessage<InventorySlotChange>, IMessage, IEquatable<InventorySlotChange>, IDeepCloneable<InventorySlotChange>, IBufferMessage
{
	[DebuggerNonUserCode]
	public static MessageParser<InventorySlotChange> Parser
	{
		get
		{
			return _parser;
		}
	}

	[DebuggerNonUserCode]
	public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
	{
		get
		{
			// Same scheme as PlayerEquipment, but this class is the fourth message type in
			// ActionReflection's descriptor.
			return ActionReflection.Descriptor.MessageTypes[3];
		}
	}

	[DebuggerNonUserCode]
	Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor
	{
		get
		{
			return Descriptor;
		}
	}

	[DebuggerNonUserCode]
	public InventorySlotChange()
	{
	}

	[DebuggerNonUserCode]
	public InventorySlotChange(InventorySlotChange other)
		: this()
	{
		// All three fields are ints, so plain assignment is a full copy; only the unknown fields
		// need cloning.
		index_ = other.index_;
		value_ = other.value_;
		count_ = other.count_;
		_unknownFields = UnknownFieldSet.Clone(other._unknownFields);
	}

	[DebuggerNonUserCode]
	public InventorySlotChange Clone()
	{
		return new InventorySlotChange(this);
	}

	public const int IndexFieldNumber = 1;

	[DebuggerNonUserCode]
	public int Index
	{
		get
		{
			return index_;
		}
		set
		{
			index_ = value;
		}
	}
	public const int ValueFieldNumber = 2;

	[DebuggerNonUserCode]
	public int Value
	{
		get
		{
			return value_;
		}
		set
		{
			value_ = value;
		}
	}
	public const int CountFieldNumber = 3;

	[DebuggerNonUserCode]
	public int Count
	{
		get
		{
			return count_;
		}
		set
		{
			count_ = value;
		}
	}

	[DebuggerNonUserCode]
	public override bool Equals(object other)
	{
		return Equals(other as InventorySlotChange);
	}

	[DebuggerNonUserCode]
	public bool Equals(InventorySlotChange other)
	{
		if (other == null)
		{
			return false;
		}
		if (other == this)
		{
			return true;
		}
		if (Index != other.Index)
		{
			return false;
		}
		if (Value != other.Value)
		{
			return false;
		}
		if (Count != other.Count)
		{
			return false;
		}
		return object.Equals(_unknownFields, other._unknownFields);
	}

	[DebuggerNonUserCode]
	public override int GetHashCode()
	{
		// Same XOR scheme as PlayerEquipment: the seed is 1 and only non-zero fields and present
		// unknown fields are mixed in.
		int num = 1;
		if (Index != 0)
		{
			num ^= Index.GetHashCode();
		}
		if (Value != 0)
		{
			num ^= Value.GetHashCode();
		}
		if (Count != 0)
		{
			num ^= Count.GetHashCode();
		}
		if (_unknownFields != null)
		{
			num ^= _unknownFields.GetHashCode();
		}
		return num;
	}

	[DebuggerNonUserCode]
	public override string ToString()
	{
		return JsonFormatter.ToDiagnosticString(this);
	}

	[DebuggerNonUserCode]
	public void WriteTo(CodedOutputStream output)
	{
		output.WriteRawMessage(this);
	}

	[DebuggerNonUserCode]
	void IBufferMessage.InternalWriteTo(ref WriteContext output)
	{
		// Tags 8, 16 and 24 are fields 1, 2 and 3 with varint wire type. Zero values are not
		// written.
		if (Index != 0)
		{
			output.WriteRawTag(8);
			output.WriteInt32(Index);
		}
		if (Value != 0)
		{
			output.WriteRawTag(16);
			output.WriteInt32(Value);
		}
		if (Count != 0)
		{
			output.WriteRawTag(24);
			output.WriteInt32(Count);
		}
		if (_unknownFields != null)
		{
			_unknownFields.WriteTo(ref output);
		}
	}

	[DebuggerNonUserCode]
	public int CalculateSize()
	{
		int num = 0;
		// One tag byte plus the varint size for each non-zero field. For example, Index = 5, Value
		// = 0 and Count = 200 gives (1 + 1) + (1 + 2) = 5.
		if (Index != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(Index);
		}
		if (Value != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(Value);
		}
		if (Count != 0)
		{
			num += 1 + CodedOutputStream.ComputeInt32Size(Count);
		}
		if (_unknownFields != null)
		{
			num += _unknownFields.CalculateSize();
		}
		return num;
	}

	[DebuggerNonUserCode]
	public void MergeFrom(InventorySlotChange other)
	{
		// As with PlayerEquipment, zero values in other leave this instance unchanged.
		if (other == null)
		{
			return;
		}
		if (other.Index != 0)
		{
			Index = other.Index;
		}
		if (other.Value != 0)
		{
			Value = other.Value;
		}
		if (other.Count != 0)
		{
			Count = other.Count;
		}
		_unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
	}

	[DebuggerNonUserCode]
	public void MergeFrom(CodedInputStream input)
	{
		input.ReadRawMessage(this);
	}

	[DebuggerNonUserCode]
	void IBufferMessage.InternalMergeFrom(ref ParseContext input)
	{
		uint num;
		// The same tag loop as PlayerEquipment. Here matched cases use continue to go to the next
		// tag. Case 24u breaks out of the switch instead, falling through to the Count read after
		// it.
		while ((num = input.ReadTag()) != 0)
		{
			if ((num & 7) == 4)
			{
				break;
			}
			switch (num)
			{
			case 8u:
				Index = input.ReadInt32();
				continue;
			case 16u:
				Value = input.ReadInt32();
				continue;
			case 24u:
				// The break here leaves only the switch, not the while loop.
				break;
			default:
				_unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
				continue;
			}
			// Reached only from case 24u; every other path continues before this line.
			Count = input.ReadInt32();
		}
	}

	private UnknownFieldSet _unknownFields;

	private int index_;

	private int value_;

	private int count_;

	/// <summary>
	/// Each parse starts from a new empty InventorySlotChange supplied by this factory.
	/// </summary>
	private static readonly MessageParser<InventorySlotChange> _parser = new MessageParser<InventorySlotChange>(() => new InventorySlotChange());
}
