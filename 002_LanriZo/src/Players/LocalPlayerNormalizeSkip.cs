/*
 * Reasons a local-player normalize step is skipped; None, at zero, means none applied.
 */
#nullable enable
using Engine;
using Game;

namespace LanriZo.Players
{
	public enum LocalPlayerNormalizeSkip
	{
		None = 0,
		NotClient = 1,
		NoWorld = 2,
		NotDownloadedWorld = 3,
		AlreadyNormalized = 4,
	}
}
