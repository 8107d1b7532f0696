/*
 * Reasons a skin asset transfer is rejected; None is zero, which is also the default value.
 */
#nullable enable
using Google.Protobuf;
using LanriZo.Protocol;

namespace LanriZo.Players
{
	public enum SkinAssetRejectReason
	{
		None = 0,
		Oversize = 1,
		Malformed = 2,
		HashMismatch = 3,
		InvalidName = 4,
		UnknownClient = 5,
		StoreFailed = 6,
		NotAllowed = 7,
		TransferConflict = 8,
		SendFailed = 9,
	}
}
