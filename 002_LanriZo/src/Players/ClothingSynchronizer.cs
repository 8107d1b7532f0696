#nullable enable
using System;

namespace LanriZo.Players
{
	/// <summary>
	/// These are bit flags, so one edit can carry several fields at once, for example Name|Skin =
	/// 5.
	/// </summary>
	[Flags]
	public enum PlayerEditFields
	{
		None = 0,
		Name = 1,
		Sex = 2,
		Skin = 4,
		Clothes = 8,
	}

	public enum PlayerEditSlotChangeKind
	{
		Updated = 0,
		Added = 1,
		Removed = 2,
	}

	/// <summary>
	/// The byte backing keeps the value to one byte on the wire. Only 0 and 1 are defined.
	/// </summary>
	public enum PlayerSex : byte
	{
		Male = 0,
		Female = 1,
	}
}
