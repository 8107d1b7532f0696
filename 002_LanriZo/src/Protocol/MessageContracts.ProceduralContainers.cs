/*
 * Protobuf enums for block use, chat channel and reject reason, container kind, editable kind and
 * furniture design operations. Each OriginalName attribute keeps the value's name as written in
 * the schema, which Google.Protobuf uses for JSON and reflection. The C# member name is shorter.
 */
#nullable enable
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace LanriZo.Protocol
{
	/// <summary>
	/// An unset protobuf enum field decodes as 0, so a message that never sets this field reads as
	/// Interact.
	/// </summary>
	public enum BlockUseAction
	{
		[OriginalName("BLOCK_USE_ACTION_INTERACT")]
		Interact = 0,
		[OriginalName("BLOCK_USE_ACTION_CLOSE")]
		Close = 1,
		[OriginalName("BLOCK_USE_ACTION_HAND_ITEM_USE")]
		HandItemUse = 2,
	}

	public enum ChatChannel
	{
		[OriginalName("CHAT_CHANNEL_ALL")]
		All = 0,
		[OriginalName("CHAT_CHANNEL_NEARBY")]
		Nearby = 1,
	}

	/// <summary>
	/// Unlike the other enums here, these C# member names keep the ChatReject prefix.
	/// </summary>
	public enum ChatRejectReason
	{
		[OriginalName("CHAT_REJECT_UNSPECIFIED")]
		ChatRejectUnspecified = 0,
		[OriginalName("CHAT_REJECT_EMPTY")]
		ChatRejectEmpty = 1,
		[OriginalName("CHAT_REJECT_TOO_LONG")]
		ChatRejectTooLong = 2,
		[OriginalName("CHAT_REJECT_RATE_LIMITED")]
		ChatRejectRateLimited = 3,
		[OriginalName("CHAT_REJECT_FLOOD")]
		ChatRejectFlood = 4,
		[OriginalName("CHAT_REJECT_UNSUPPORTED_CHANNEL")]
		ChatRejectUnsupportedChannel = 5,
		[OriginalName("CHAT_REJECT_NOT_IN_ROOM")]
		ChatRejectNotInRoom = 6,
		[OriginalName("CHAT_REJECT_MALFORMED")]
		ChatRejectMalformed = 7,
		[OriginalName("CHAT_REJECT_NOT_PLAYER")]
		ChatRejectNotPlayer = 8,
	}

	public enum ContainerKind
	{
		[OriginalName("CONTAINER_KIND_NONE")]
		None = 0,
		[OriginalName("CONTAINER_KIND_CRAFTING_TABLE")]
		CraftingTable = 1,
		[OriginalName("CONTAINER_KIND_CHEST")]
		Chest = 2,
		[OriginalName("CONTAINER_KIND_FURNACE")]
		Furnace = 3,
		[OriginalName("CONTAINER_KIND_DISPENSER")]
		Dispenser = 4,
	}

	public enum EditableKind
	{
		[OriginalName("EDITABLE_KIND_NONE")]
		None = 0,
		[OriginalName("EDITABLE_KIND_TRUTH_TABLE")]
		TruthTable = 1,
		[OriginalName("EDITABLE_KIND_MEMORY_BANK")]
		MemoryBank = 2,
	}

	public enum FurnitureDesignOp
	{
		[OriginalName("FURNITURE_DESIGN_OP_CREATE")]
		Create = 0,
		[OriginalName("FURNITURE_DESIGN_OP_PAINT")]
		Paint = 1,
		[OriginalName("FURNITURE_DESIGN_OP_RENAME")]
		Rename = 2,
	}
}
