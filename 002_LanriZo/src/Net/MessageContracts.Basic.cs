/*
 * Shared vocabulary for the networking layer: enums naming the result of a prediction, a piston
 * cell change, a level decision or a request gate, a flags enum for player motion, and static
 * classes of compile-time limits for respawn, self-damage, sleep and vitals data. None of these
 * types holds state or runs logic. Other code compares against the enum values and bounds its
 * input with the constants.
 */
#nullable enable
using System;
using Engine;
using Game;
using LanriZo.Players;

namespace LanriZo.Net
{
	/// <summary>
	/// Every enum in this file spells out its integers, so a member keeps its number if the members
	/// are reordered.
	/// </summary>
	public enum MeleePredictionOutcome
	{
		Confirmed = 0,
		RolledBack = 1,
		Unknown = 2,
		Duplicate = 3,
	}

	public enum MovingBlockKind
	{
		Unspecified = 0,
		Piston = 1,
		Collapsing = 2,
	}

	public enum PistonCellChangeOutcome
	{
		Unrelated = 0,
		StartStateAccepted = 1,
		Cancel = 2,
		CancelPenetration = 3,
	}

	public enum PistonEndDisposition
	{
		Apply = 0,
		NoLocalSet = 1,
		EndBeforeStart = 2,
		StaleEnd = 3,
	}

	/// <summary>
	/// Unspecified sits at 0, the value that default(PlayerActionKind) and any unset field hold, so
	/// a zero is never read as Dig.
	/// </summary>
	public enum PlayerActionKind
	{
		Unspecified = 0,
		Dig = 1,
		Place = 2,
		Use = 3,
		Eat = 4,
		Throw = 5,
		Hit = 6,
		Jump = 7,
		AimStart = 8,
		AimCancel = 9,
		AimRelease = 10,
	}

	public enum PlayerEffectKind
	{
		Unspecified = 0,
		FluCough = 1,
		FluSneeze = 2,
		SicknessNausea = 3,
		SicknessPuke = 4,
		FireIgnite = 5,
		FireExtinguish = 6,
	}

	public enum PlayerLevelDecision
	{
		Apply = 0,
		Unchanged = 1,
		Absent = 2,
		Invalid = 3,
		DeadDeferred = 4,
		Stale = 5,
	}

	/// <summary>
	/// [Flags] gives each member its own bit, so states combine with the | operator. A player
	/// running on the ground is Running | Grounded = 0x02 | 0x40 = 0x42, and a single bit is tested
	/// with &amp; or HasFlag. The top bit, Riding at 0x10000, fits easily in int.
	/// </summary>
	[Flags]
	public enum PlayerMotionFlags
	{
		None = 0,
		Walking = 0x01,
		Running = 0x02,
		Jumping = 0x04,
		Swimming = 0x08,
		Flying = 0x10,
		Crouching = 0x20,
		Grounded = 0x40,
		OnFire = 0x80,
		Hurt = 0x100,
		Aiming = 0x200,
		Attacking = 0x400,
		Digging = 0x800,
		Using = 0x1000,
		Eating = 0x2000,
		RowLeft = 0x4000,
		RowRight = 0x8000,
		Riding = 0x10000,
	}

	public enum PlayerRespawnGateAction
	{
		None = 0,
		SendRequest = 1,
		SuppressedEarly = 2,
		SuppressedMode = 3,
		SuppressedAlreadyRequested = 4,
		SuppressedResolved = 5,
		IgnoredNoDeath = 6,
		Timeout = 7,
		ResultAccepted = 8,
		ResultRejected = 9,
		ResultStale = 10,
		SuppressedSamePress = 11,
	}

	public static class PlayerRespawnLimits
	{
		public const int MaxPayloadBytes = 512;
		public const int MaxReasonLength = 64;
		/// <summary>
		/// One below long.MaxValue, so adding one to any sequence at or under this limit still fits
		/// in a long. The self-damage and sleep limits below use the same bound.
		/// </summary>
		public const long MaxSequence = long.MaxValue - 1L;
		public const float MaxCoordinate = 1.0e7f;
		public const int MaxExtBytes = 0;
	}

	public enum PlayerRespawnMode
	{
		Unknown = 0,
		TapToRespawn = 1,
		Cruel = 2,
		AdventureRestart = 3,
	}

	public enum PlayerRespawnReplayStatus
	{
		Waiting = 0,
		Applied = 1,
		NoPending = 2,
		Failed = 3,
	}

	public enum PlayerSelfDamageGateAction
	{
		None = 0,
		SendRequest = 1,
		SuppressedSamePress = 2,
		SuppressedDead = 3,
		SuppressedInvalidSequence = 4,
		SuppressedAlreadySent = 5,
		SuppressedNoAuthority = 6,
	}

	public static class PlayerSelfDamageLimits
	{
		public const float ChokedAmount = 0.1f;
		public const float MaxAmount = 1f;
		public const int MaxCauseLength = 32;
		public const int MaxRequestBytes = 512;
		public const int MaxResultBytes = 1024;
		public const int MaxReasonLength = 64;
		public const long MaxSequence = long.MaxValue - 1L;
		public const int MaxExtBytes = 0;
		public const int HostRequestGapMs = 250;
	}

	public enum PlayerSleepGateAction
	{
		None = 0,
		SendRequest = 1,
		SuppressedNotSleeping = 2,
		SuppressedForced = 3,
		SuppressedEarly = 4,
		SuppressedAlreadyRequested = 5,
		SuppressedDead = 6,
		SuppressedNoPresentation = 7,
		SuppressedNoEpisode = 8,
		SuppressedInvalidSequence = 9,
	}

	public static class PlayerSleepLimits
	{
		public const float TapGuardSeconds = 10f;
		public const float UnconsciousMessageSeconds = 5f;
		public const float FadeInPerSecond = 0.33f;
		public const float FadeOutPerSecond = 1f;
		public const float ManualMessageRisePerSecond = 0.5f;
		public const float ForcedMessageRisePerSecond = 1f;
		public const float ZzzVisibleThreshold = 0.01f;
		public const float ZzzRampStart = 0.9f;
		public const float ZzzRampScale = 10f;
		public const float ClockSkewAllowanceSeconds = 0.35f;
		/// <summary>
		/// 86400 seconds is 24 hours.
		/// </summary>
		public const float MaxSleepElapsedSeconds = 86400f;
		public const double MaxSleepStartGameTime = 1000000000000.0;
		public const int MaxWakeRequestBytes = 512;
		public const int MaxSleepRequestBytes = 512;
		public const int MaxSleepResultBytes = 4096;
		public const int MaxReasonLength = 64;
		public const long MaxRequestSequence = long.MaxValue - 1L;
		public const int MaxExtBytes = 0;
	}

	public enum PlayerSleepMessageKind
	{
		None = 0,
		TapToWakeUpEarly = 1,
		FellUnconscious = 2,
	}

	public enum PlayerSleepRequestAction
	{
		None = 0,
		SendRequest = 1,
		SuppressedSleeping = 2,
		SuppressedDead = 3,
		SuppressedSamePress = 4,
		SuppressedAlreadyRequested = 5,
		SuppressedInvalidSequence = 6,
	}

	public static class PlayerSleepTexts
	{
		/// <summary>
		/// These strings are const, so their text is copied into each compiled place that uses
		/// them.
		/// </summary>
		public const string Zzz = "Zzz...";
		public const string TapToWakeUpEarly = "Tap to wake up early";
		public const string FellUnconscious = "You fell unconscious from lack of sleep";
	}

	public enum PlayerStatsWireError
	{
		None = 0,
		Structure = 1,
		StatsMalformed = 2,
		AchievementMalformed = 3,
	}

	public enum PlayerVitalEventKind
	{
		Unspecified = 0,
		Death = 1,
		Respawn = 2,
	}

	public static class PlayerVitalsLimits
	{
		public const int MaxReportEntries = 24;
		public const int MaxSatiationEntries = 32;
		public const int MaxCauseLength = 64;
		/// <summary>
		/// 3600 seconds is one hour.
		/// </summary>
		public const float MaxConditionSeconds = 3600f;
		public const int MaxPayloadBytes = 8192;
		public const float ValueEpsilon = 0.001f;
		/// <summary>
		/// This epsilon is ten times coarser than the 0.001 used for values and levels.
		/// </summary>
		public const float ConditionEpsilon = 0.01f;
		public const float MaxLevel = 1000f;
		public const float LevelEpsilon = 0.001f;
		public const int MaxEffectEntries = 16;
		public const int MaxEffectSoundLength = 64;
		public const uint MaxFreezeStage = 4u;
	}
}
