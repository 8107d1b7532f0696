/*
 * Names whether a roster entry is added, updated or removed.
 */
#nullable enable
using LanriZo.Net;

namespace LanriZo.Players
{
	public enum AvatarRosterAction
	{
		Add = 0,
		Update = 1,
		Remove = 2,
	}
}
