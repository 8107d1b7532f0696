/*
 * Player sex stored in one byte: Male is 0 and Female is 1.
 */
#nullable enable
using System;

namespace LanriZo.Players
{
	public enum PlayerSex : byte
	{
		Male = 0,
		Female = 1,
	}
}
