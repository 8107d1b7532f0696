/*
 * Compile-time settings and small enums for profile sync messages, projectile hit checks, remote
 * sound placement, voice packets and water splashes. Other code reads them.
 */
#nullable enable
using Engine;
using Game;
using LanriZo.Players;
using LanriZo.Protocol;

namespace LanriZo.Net
{
	public static class ProfileSyncProtocol
	{
		public const int MessageId = 108;
		public const int CheckIntervalMs = 750;
		public const int LogIntervalMs = 10000;
	}

	public static class ProjectileHitPolicy
	{
		public const int MaxEventsPerHostUpdate = 32;
		public const float MaxPositionCoordinate = 30000000f;
		public const float MaxDamage = 10000f;
		public const float MinDamage = 0.0001f;
		public const int ChunkSize = 16;
	}

	/// <summary>
	/// Backed by byte, so each value fits in one byte; the values run from 0 to 3.
	/// </summary>
	public enum RemoteSoundAttenuation : byte
	{
		Absolute = 0,
		RelativeToHost = 1,
		NonPositional = 2,
		SlotSource = 3,
	}

	public static class VoicePacketFlags
	{
		public const uint TalkStart = 1u;
		public const uint TalkEnd = 2u;
		/// <summary>
		/// KnownMask is 3. A flags value with any other bit set, such as 4, gives (flags &amp;
		/// ~KnownMask) != 0.
		/// </summary>
		public const uint KnownMask = TalkStart | TalkEnd;
	}

	public static class WaterSplashPolicy
	{
		public const int MaxSplashesPerEvent = 16;
		public const float MaxRelayDistance = 48f;
		public const int MaxEventsPerSecond = 20;
		public const int MaxPendingSplashes = 256;
		public const float MaxPositionCoordinate = 30000000f;
		public const string SplashSoundDirectory = "Audio/Splashes";
		public const float SplashSoundVolume = 1f;
		public const float SplashSoundPitchMin = -0.2f;
		public const float SplashSoundPitchMax = 0.2f;
		public const float SplashSoundMinDistance = 6f;
		public const bool SplashSoundAutoDelay = true;
	}
}
