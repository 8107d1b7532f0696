/*
 * Models player sleep as immutable value structs, pure per-frame rules, a per-player server gate
 * and protobuf codecs. PlayerSleepState goes into PlayerSleepRules.Advance each frame. Advance
 * eases a blackout factor and a message factor, and picks the prompt from the window age. A wake
 * tap goes from PlayerSleepViewState through PlayerSleepGate.OnTap, which lets through at most one
 * request per sleep episode, keyed by the episode's start time. The gate expects OnSleep before
 * OnTap, and OnWake or Clear to drop entries. The codecs range-check every field when encoding and
 * decoding, reject rather than clamp bad values, and enforce byte ceilings of 512 or 4096.
 */
using System;
using System.Collections.Generic;
using Engine;
using Google.Protobuf;
using LanriZo.Protocol.Vitals;
using LanriZo.Players;

namespace LanriZo.Net
{
	// 玩家入睡状态：
	//   状态由 PlayerVitalsSnapshot 带出，
	//     这里是它上面的值类型与纯规则——为了可单测、可校验，不碰游戏类型。
	//   醒来另走 PlayerVitals——睡眠窗口是几秒就醒的状态事件，不该触发窗口驱动推送。
	public readonly struct PlayerSleepState
	{
		/// <summary>
		/// The constructor stores its inputs as given. Ranges and flag consistency are checked only
		/// by TryValidate, so until it has passed, the derived properties may combine contradictory
		/// inputs.
		/// </summary>
		public PlayerSleepState(bool sleeping, bool dead, bool allowManualWake, bool forcedSleep,
			double sleepStartTime, float sleepElapsed)
		{
			Sleeping = sleeping;
			Dead = dead;
			AllowManualWake = allowManualWake;
			ForcedSleep = forcedSleep;
			SleepStartTime = sleepStartTime;
			SleepElapsed = sleepElapsed;
		}

		/// <summary>是否在睡（PlayerSleeping）。</summary>
		public bool Sleeping { get; }

		/// <summary>
		/// 是否死亡（PlayerDead）。睡着死了要结束睡眠自己去重生——睡眠是休息，不是
		/// 回避死亡。死亡时客户端把本地睡眠清掉，不算正常醒来。
		/// </summary>
		public bool Dead { get; }

		/// <summary>
		/// 允许手动被唤醒（ComponentPlayerSleep.AllowWakingUpByButtons）：床铺/绷带
		/// 是 true，绒毛睡袋（SleepingBag）与正常醒来的人是 false。
		/// </summary>
		public bool AllowManualWake { get; }

		/// <summary>强制续睡（PlayerSleeping.ForceSleep 取 ByImmediateForceSleep）：睡满 24h 被挡床。</summary>
		public bool ForcedSleep { get; }

		/// <summary>
		/// 当前睡眠回合的起点（周期时间）。
		/// == 0 表示客户端没有睡眠呈现上下文（重连/切图中，时钟没走过睡眠），
		/// 此时客户端丢弃本地起点不呈现。
		/// </summary>
		public double SleepStartTime { get; }

		/// <summary>
		/// 睡眠回合已进行的秒数 = PlayerSleeping.SleepElapsedTime。
		/// </summary>
		public float SleepElapsed { get; }

		/// <summary>睡眠有效且未死亡——客户端该有睡眠呈现与全部睡眠输入约束。</summary>
		public bool Active => Sleeping && !Dead;

		/// <summary>
		/// 睡眠呈现是否可用：睡着且带上下文（SleepStartTime &gt; 0）。
		/// </summary>
		public bool HasPresentation => Sleeping && SleepStartTime > 0d;

		/// <summary>
		/// 手动唤醒是否可用：睡着未死、允许手动唤醒、未被强制续睡。
		/// </summary>
		public bool ManualWakeAllowed => Active && AllowManualWake && !ForcedSleep;

		/// <summary>入库/协议形态自检：有限值、区间、标志互斥/一致性。</summary>
		public bool TryValidate(out string reason)
		{
			// Checks run in a fixed order and stop at the first failure, so reason names only the
			// earliest broken rule. Numeric range checks come before flag checks, so a NaN start
			// time is reported even when the flags also disagree.
			reason = null;
			if (!IsFinite(SleepStartTime))
			{
				reason = "sleep_start_time 不是有限数：" + SleepStartTime;
				return false;
			}
			// The start time must lie in 0..1e12 inclusive. Zero passes here and is treated
			// further down as "no presentation context".
			if (SleepStartTime < 0d || SleepStartTime > 1e12)
			{
				reason = "sleep_start_time = " + SleepStartTime + " 越界（0.." + 1e12 + "）";
				return false;
			}
			if (!PlayerVitalsSnapshot.IsFiniteValue(SleepElapsed))
			{
				reason = "sleep_elapsed 不是有限数：" + SleepElapsed;
				return false;
			}
			// Elapsed is capped at 86400 seconds, the same bound PlayerWakeRequestCodec.TryDecode
			// applies to its sleep_elapsed field.
			if (SleepElapsed < 0f || SleepElapsed > 86400f)
			{
				reason = "sleep_elapsed = " + SleepElapsed + " 越界（0.." + 86400f + "）";
				return false;
			}
			// 强制续睡与手动唤醒互斥：ByImmediateForceSleep ⇒ allowWaking=false。
			if (ForcedSleep && AllowManualWake)
			{
				reason = "forced_sleep=true 与 allow_manual_wake=true 矛盾";
				return false;
			}
			// Dead is not consulted anywhere in this method, so a dead player with consistent
			// sleep fields still validates. Dead is folded in by Active.
			if (!Sleeping)
			{
				// 不在睡眠时，全部睡眠输入应全零并清起点。
				if (ForcedSleep)
				{
					reason = "不在睡眠却带 forced_sleep=true";
					return false;
				}
				if (SleepElapsed != 0f)
				{
					reason = "不在睡眠却带 sleep_elapsed=" + SleepElapsed;
					return false;
				}
				if (SleepStartTime != 0d)
				{
					reason = "不在睡眠却带 sleep_start_time=" + SleepStartTime;
					return false;
				}
				return true;
			}
			// 睡眠中 + 起点 == 0：客户端没有呈现上下文（重连/切图中）。
			// 这里按「非呈现态」处理：只要求没有残留的 forced/elapsed。
			if (SleepStartTime <= 0d)
			{
				if (ForcedSleep)
				{
					reason = "没有 sleep_start_time 却带 forced_sleep=true";
					return false;
				}
				if (SleepElapsed != 0f)
				{
					reason = "没有 sleep_start_time 却带 sleep_elapsed=" + SleepElapsed;
					return false;
				}
				return true;
			}
			// 睡眠中带上下文：forced 必须等于 !allow_manual_wake（上一条已保证互斥，
			// 这里只补齐「睡眠 + 无手动唤醒 = 强制」的完整对应）。
			if (ForcedSleep == AllowManualWake)
			{
				reason = "睡眠中 forced_sleep 必须等于 !allow_manual_wake"
					+ "（当前 forced=" + ForcedSleep + " allow=" + AllowManualWake + "）";
				return false;
			}
			return true;
		}

		/// <summary>
		/// The "0.##" format uses the current culture, so on some locales the logged numbers carry
		/// a comma decimal separator.
		/// </summary>
		public override string ToString() =>
			"sleep{sleeping=" + Sleeping + " dead=" + Dead
				+ " allow=" + AllowManualWake + " forced=" + ForcedSleep
				+ " start=" + SleepStartTime.ToString("0.##")
				+ " elapsed=" + SleepElapsed.ToString("0.##") + "}";

		/// <summary>
		/// Local finiteness check for doubles. The float fields go through
		/// PlayerVitalsSnapshot.IsFiniteValue instead.
		/// </summary>
		private static bool IsFinite(double value) =>
			!double.IsNaN(value) && !double.IsInfinity(value);
	}

	/// <summary>
	/// 客户端睡眠展示外推值（时间外推归展示层，不进状态）：Tap 可行性用
	/// 展示年龄判，不用 SleepElapsed 快照。
	/// </summary>
	public readonly struct PlayerSleepViewState
	{
		/// <summary>
		/// Unlike PlayerSleepState, HasPresentation is stored rather than derived from
		/// SleepStartTime, so the caller decides it and it can disagree with the start time.
		/// ElapsedSeconds is the viewer's own window clock, which OnTap reduces by the skew
		/// allowance before the 10-second guard.
		/// </summary>
		public PlayerSleepViewState(bool sleeping, bool dead, bool allowManualWake, bool forcedSleep,
			bool hasPresentation, double sleepStartTime, float elapsedSeconds)
		{
			Sleeping = sleeping;
			Dead = dead;
			AllowManualWake = allowManualWake;
			ForcedSleep = forcedSleep;
			HasPresentation = hasPresentation;
			SleepStartTime = sleepStartTime;
			ElapsedSeconds = elapsedSeconds;
		}

		/// <summary>是否睡着（PlayerSleeping）。</summary>
		public bool Sleeping { get; }

		/// <summary>是否死亡——睡着死了要清本地睡眠不算正常醒来（同 PlayerSleepState.Dead）。</summary>
		public bool Dead { get; }

		/// <summary>允许手动唤醒（AllowWakingUpByButtons；false = 绒毛袋）。</summary>
		public bool AllowManualWake { get; }

		/// <summary>强制续睡（24h 被挡，ByImmediateForceSleep）。</summary>
		public bool ForcedSleep { get; }

		/// <summary>
		/// 呈现可用 = 睡着且带上下文（起点 == 0 表示客户端没有睡眠呈现上下文）。
		/// </summary>
		public bool HasPresentation { get; }

		/// <summary>本方据此计算倒计时 / 鸟鸣的睡眠起点（周期时间）。</summary>
		public double SleepStartTime { get; }

		/// <summary>
		/// 输入年龄 Tap 门控用的窗口时钟（查看端自算）。
		/// </summary>
		public float ElapsedSeconds { get; }

		/// <summary>手动唤醒可用 = 睡着 + 非死亡 + allowWaking + 没被挡（ByImmediateForceSleep）。</summary>
		public bool ManualWakeAllowed =>
			Sleeping && !Dead && AllowManualWake && !ForcedSleep;

		public override string ToString() =>
			"sleepView{sleeping=" + Sleeping + " dead=" + Dead
				+ " allow=" + AllowManualWake + " forced=" + ForcedSleep
				+ " hasPresentation=" + HasPresentation
				+ " start=" + SleepStartTime.ToString("0.##")
				+ " elapsed=" + ElapsedSeconds.ToString("0.##") + "}";
	}

	/// <summary>
	/// 服务端睡眠权威状态。醒来请求的可接受性用它判；与客户端样本解耦，
	/// 权威来自服务端自己采到的那一份。
	/// </summary>
	public readonly struct PlayerSleepAuthorityState
	{
		/// <summary>
		/// There is no stored forced flag: Forced comes from AllowManualWake alone. A sleeping
		/// player whose allowWaking is false therefore counts as forced whatever the elapsed time,
		/// and Dead does not change it. ValidateWakeAuthority reads ElapsedSeconds from this struct
		/// without any skew adjustment.
		/// </summary>
		public PlayerSleepAuthorityState(bool sleeping, bool dead, bool allowManualWake,
			double sleepStartTime, float elapsedSeconds)
		{
			Sleeping = sleeping;
			Dead = dead;
			AllowManualWake = allowManualWake;
			SleepStartTime = sleepStartTime;
			ElapsedSeconds = elapsedSeconds;
		}

		public bool Sleeping { get; }

		public bool Dead { get; }

		/// <summary>allowWaking（床铺/绷带 true；绒毛袋等 false）。</summary>
		public bool AllowManualWake { get; }

		public double SleepStartTime { get; }

		/// <summary>已睡眠虚拟秒数 = PlayerSleeping.SleepElapsedTime（权威）。</summary>
		public float ElapsedSeconds { get; }

		/// <summary>强制续睡 = 睡着且 allowWaking==false。</summary>
		public bool Forced => Sleeping && !AllowManualWake;

		public override string ToString() =>
			"sleepAuthority{sleeping=" + Sleeping + " dead=" + Dead
				+ " allow=" + AllowManualWake
				+ " start=" + SleepStartTime.ToString("0.##")
				+ " elapsed=" + ElapsedSeconds.ToString("0.##") + "}";
	}

	/// <summary>
	/// 睡眠帧状态（纯函数输出，跨窗口容器/关屏层/输入门/倒计时/鸟鸣共用）。
	/// 不得以 Factor &gt; 0 或 Message != null 单独门控：
	/// 用 PresentationActive（见下）判「帧可见」，用 Active 判「睡眠有效」。
	/// </summary>
	public readonly struct PlayerSleepFrame
	{
		/// <summary>
		/// Values are stored verbatim. Advance is the only place in this file that builds a frame,
		/// and it passes the same eased value for Factor and BlackoutFactor and sets ControlsHidden
		/// to Factor &gt; 0.
		/// </summary>
		public PlayerSleepFrame(float factor, float messageFactor, float elapsedSeconds,
			bool zzzVisible, float zzzFactor, PlayerSleepMessageKind message, string messageText,
			bool controlsHidden, float blackoutFactor, bool active)
		{
			Factor = factor;
			MessageFactor = messageFactor;
			ElapsedSeconds = elapsedSeconds;
			ZzzVisible = zzzVisible;
			ZzzFactor = zzzFactor;
			Message = message;
			MessageText = messageText;
			ControlsHidden = controlsHidden;
			BlackoutFactor = blackoutFactor;
			Active = active;
		}

		/// <summary>睡眠显示进度（0=清醒，1=睡够，缓动渐变）。</summary>
		public float Factor { get; }

		/// <summary>提示文字显示进度（独立于主渐变）。</summary>
		public float MessageFactor { get; }

		/// <summary>已经过秒数（提示条件用；≤10s 禁止点击提前唤醒、≤5s 禁止无意识提示）。</summary>
		public float ElapsedSeconds { get; }

		/// <summary>zzz 行是否显示（Factor &gt; 0.01 即显示）。</summary>
		public bool ZzzVisible { get; }

		/// <summary>zzz 行渐变进度（0.9–1.0 段把 α 从 0 升到 1）。</summary>
		public float ZzzFactor { get; }

		public PlayerSleepMessageKind Message { get; }

		public string MessageText { get; }

		/// <summary>关屏意图要求帧层隐藏 HUD/手持物，本地输入门仍继续生效。</summary>
		public bool ControlsHidden { get; }

		/// <summary>关屏因子（等于 Factor）。</summary>
		public float BlackoutFactor { get; }

		/// <summary>睡眠有效（不含 Dead）——倒计时 / 鸟鸣 / tap 门用这个；关屏块用 PresentationActive。</summary>
		public bool Active { get; }

		/// <summary>
		/// 睡眠帧可见：睡眠有效，或渐变尚未归零，或仍有提示。
		/// </summary>
		public bool PresentationActive => Active || Factor > 0f || Message != PlayerSleepMessageKind.None;

		/// <summary>
		/// Leaves out BlackoutFactor, MessageText and Active; for frames built by Advance,
		/// BlackoutFactor repeats Factor anyway.
		/// </summary>
		public override string ToString() =>
			"sleepFrame{factor=" + Factor.ToString("0.###")
				+ " msgFactor=" + MessageFactor.ToString("0.###")
				+ " elapsed=" + ElapsedSeconds.ToString("0.##")
				+ " zzz=" + ZzzVisible + "/" + ZzzFactor.ToString("0.###")
				+ " message=" + Message + " controlsHidden=" + ControlsHidden + "}";
	}

	/// <summary>
	/// 睡眠纯规则层。每帧
	/// 「Factor 缓动 → Message 选择 → MessageFactor 缓动」的逐步顺序求值。
	/// 不碰游戏类型。
	/// </summary>
	public static class PlayerSleepRules
	{
		/// <summary>可点击提前唤醒的最短窗口年龄（ElapsedSeconds &gt; 10f）。</summary>
		public static bool IsPastTapGuard(float elapsedSeconds) => elapsedSeconds > 10f;

		/// <summary>无意识提示的窗口年龄门禁（ElapsedSeconds &gt; 5f）。</summary>
		public static bool IsPastUnconsciousMessage(float elapsedSeconds) => elapsedSeconds > 5f;

		/// <summary>
		/// 当前提示选择：
		///   - 允许手动唤醒且未强制 ⇒ 窗口年龄 &gt; 10f 时 TapToWakeUpEarly，否则 None；
		///   - 否则窗口年龄 &gt; 5f ⇒ FellUnconscious；
		///   - 其余 ⇒ None。
		/// 死亡/未睡/无呈现上下文 ⇒ None。
		/// </summary>
		public static PlayerSleepMessageKind MessageKind(in PlayerSleepState state, float elapsedSeconds)
		{
			// HasPresentation adds only the SleepStartTime > 0 condition to what Active already
			// covers. So a reconnecting sleeper with start 0 gets no prompt even after ten seconds
			// asleep.
			if (!state.Active || !state.HasPresentation)
			{
				return PlayerSleepMessageKind.None;
			}
			// Both flags are tested although a state that passed TryValidate never has both true.
			// An unvalidated state with forced=true and allow=true falls through to the
			// unconscious prompt. Example: allow=true, forced=false, elapsed 10 gives None because
			// the guard is strict; elapsed 10.01 gives TapToWakeUpEarly.
			if (state.AllowManualWake && !state.ForcedSleep)
			{
				return IsPastTapGuard(elapsedSeconds) ? PlayerSleepMessageKind.TapToWakeUpEarly : PlayerSleepMessageKind.None;
			}
			// Reached when manual wake is off or sleep is forced. Elapsed 5 gives None; 5.5 gives
			// FellUnconscious.
			return IsPastUnconsciousMessage(elapsedSeconds) ? PlayerSleepMessageKind.FellUnconscious : PlayerSleepMessageKind.None;
		}

		/// <summary>提示文字（源文保真）。</summary>
		public static string MessageText(PlayerSleepMessageKind kind)
		{
			// Any kind other than the two prompts, None included, maps to null, so frames from
			// Advance carry a null MessageText exactly when Message is None.
			switch (kind)
			{
				case PlayerSleepMessageKind.TapToWakeUpEarly:
					return "Tap to wake up early";
				case PlayerSleepMessageKind.FellUnconscious:
					return "You fell unconscious from lack of sleep";
				default:
					return null;
			}
		}

		/// <summary>
		/// 逐帧推进：
		///   Factor += (Active ? 0.33·dt : −dt) 饱和；
		///   MessageFactor += (0.5·dt or dt)，无提示时归 0；
		///   zzz = Factor &gt; 0.01；zzzAlpha = Saturate(10·(Factor − 0.9))。
		/// </summary>
		public static PlayerSleepFrame Advance(in PlayerSleepState state, float elapsedSeconds,
			float factor, float messageFactor, float dt)
		{
			// Non-finite or non-positive dt becomes 0, so that frame holds both factors still. The
			// carried-in factors are clamped to 0..1 and reset to 0 when not finite, so a NaN from
			// the previous frame cannot carry forward.
			float frameTime = PlayerVitalsSnapshot.IsFiniteValue(dt) && dt > 0f ? dt : 0f;
			float f = PlayerVitalsSnapshot.IsFiniteValue(factor) ? MathUtils.Clamp(factor, 0f, 1f) : 0f;
			float mf = PlayerVitalsSnapshot.IsFiniteValue(messageFactor) ? MathUtils.Clamp(messageFactor, 0f, 1f) : 0f;
			// Dead counts as not visible, so dying while asleep fades the blackout out at the wake
			// rate.
			bool visible = state.Active;

			// 入睡以 0.33/s 渐入，醒来以 1/s 渐出。
			float targetFactor = visible ? MathUtils.Min(f + 0.33f * frameTime, 1f) : MathUtils.Max(f - 1f * frameTime, 0f);

			// When not sleeping the age is forced to 0, and negative ages are raised to 0, so
			// MessageKind never sees a negative window age.
			float elapsed = state.Sleeping && PlayerVitalsSnapshot.IsFiniteValue(elapsedSeconds)
				? MathUtils.Max(elapsedSeconds, 0f) : 0f;
			// The prompt is recomputed from the state every frame rather than latched, so it can
			// switch kind or vanish within one frame when the flags change.
			PlayerSleepMessageKind kind = MessageKind(state, elapsed);
			// 选择与缓动同帧发生：选择文案在前，缓动方向随选择立刻切换。
			float targetMessage;
			switch (kind)
			{
				// The tap prompt fades in at 0.5 per second and needs 2 s to reach 1. The
				// unconscious prompt fades in at 1 per second.
				case PlayerSleepMessageKind.TapToWakeUpEarly:
					targetMessage = MathUtils.Min(mf + 0.5f * frameTime, 1f);
					break;
				case PlayerSleepMessageKind.FellUnconscious:
					targetMessage = MathUtils.Min(mf + frameTime, 1f);
					break;
				// With no prompt the message factor drops straight to 0 instead of easing out,
				// while the main factor keeps easing.
				default:
					targetMessage = 0f;
					break;
			}

			// zzz turns on once the factor passes 0.01, about 0.03 s into a fade-in at 0.33 per
			// second. Its alpha stays 0 until the factor exceeds 0.9. Example: factor 0.95 gives
			// 10 times 0.05, an alpha of 0.5.
			bool zzz = targetFactor > 0.01f;
			// zzzAlpha = Saturate(10·(Factor − 0.9))：0.9–1.0 段把 α 从 0 升到 1。
			float zzzAlpha = zzz ? MathUtils.Saturate((10f * (targetFactor - 0.9f))) : 0f;

			// The frame holds the eased values, not the inputs. Callers must pass Factor and
			// MessageFactor back in on the next frame to keep the easing continuous.
			return new PlayerSleepFrame(targetFactor, targetMessage, elapsed, zzz, zzzAlpha,
				kind, MessageText(kind),
				// 关屏只要睡眠量非零就隐藏 HUD/手持物。
				(targetFactor > 0f),
				targetFactor, visible);
		}

		/// <summary>醒来请求的权威可接受性。</summary>
		public static bool ValidateWakeAuthority(in PlayerSleepAuthorityState state, out string reason)
		{
			// A dead sleeper reports not-sleeping with no separate reason, whereas
			// PlayerSleepGate.OnTap distinguishes dead from not sleeping.
			if (!state.Sleeping || state.Dead)
			{
				reason = "not-sleeping";
				return false;
			}
			// allowWaking==false 的强制续睡不可手动解除睡眠。
			if (!state.AllowManualWake)
			{
				reason = "forced-sleep";
				return false;
			}
			// ElapsedSeconds ≤ 10f 的点击不唤醒。
			if (!IsPastTapGuard(state.ElapsedSeconds))
			{
				reason = "too-early";
				return false;
			}
			reason = null;
			return true;
		}
	}

	/// <summary>
	/// 服务端睡眠请求闸门：每个睡眠回合最多放行 1 个点击唤醒请求。
	/// 键是睡眠起点（SleepStartTime）：起点相同 = 同一睡眠回合；起点变化 = 本玩家
	/// 已醒过又重睡 = 新回合（允许新请求）。
	///
	/// 预检在这里完成；真正与游戏状态一致的二次校验由服务端另行执行，
	/// 本类不看护那一段。
	/// 本类不加锁；断开/清缓存/关停清理一律走显式 Clear。
	/// </summary>
	public sealed class PlayerSleepGate
	{
		/// <summary>
		/// One entry per player key. Entry is a class, so the instance returned by TryGetValue is
		/// changed in place by OnSleep, OnTap and OnSendFailed; if it became a struct, those
		/// updates would be lost. Dictionary is not synchronized, so calls must come from one
		/// thread or be serialized by the caller.
		/// </summary>
		private readonly Dictionary<PlayerKey, Entry> m_entries = new Dictionary<PlayerKey, Entry>();

		public int Count
		{
			get
			{
				return m_entries.Count;
			}
		}

		public bool Contains(PlayerKey key)
		{
			return m_entries.ContainsKey(key);
		}

		/// <summary>复制当前睡眠持有者键到调用方已有列表（诊断导出快照，不暴露内部字典）。</summary>
		public void CopyKeys(List<PlayerKey> target)
		{
			// A null target is ignored. A non-null list is cleared first, so afterwards it holds
			// only the current keys, in the dictionary's unspecified enumeration order.
			if (target == null)
			{
				return;
			}
			target.Clear();
			foreach (PlayerKey key in m_entries.Keys)
			{
				target.Add(key);
			}
		}

		/// <summary>清空全部睡眠闸门条目。</summary>
		public void Clear()
		{
			m_entries.Clear();
		}

		/// <param name="key">睡眠持有人。</param>
		/// <param name="sleepStartTime">客户端状态里的睡眠起点（周期时间）。</param>
		/// <returns>true = 本次采样进入/刷新了睡眠记录（起点变了 = 新回合）。</returns>
		public bool OnSleep(PlayerKey key, double sleepStartTime)
		{
			Entry entry;
			// The episode is matched with double.Equals, an exact comparison, so any change in the
			// sampled start time opens a new episode and restores the request allowance. Example:
			// OnSleep(k, 100) twice returns true then false; OnSleep(k, 250) then clears the
			// request fields and returns true.
			if (m_entries.TryGetValue(key, out entry))
			{
				if (entry.SleepStartTime.Equals(sleepStartTime))
				{
					return false; // 同一回合：保留已消耗的 1 次请求额度。
				}
				// 起点变化 = 新回合，重新获得 1 次。
				entry.SleepStartTime = sleepStartTime;
				entry.RequestSent = false;
				entry.RequestSequence = 0;
				entry.RequestElapsed = 0f;
				return true;
			}
			// A first sighting creates an entry with RequestSent false, sequence 0 and elapsed 0
			// through field defaults.
			m_entries[key] = new Entry { SleepStartTime = sleepStartTime };
			return true;
		}

		/// <summary>
		/// 醒来：删除条目 = 请求额度作废。
		/// 返回值表示该条目是否已发送过请求。
		/// </summary>
		public bool OnWake(PlayerKey key)
		{
			Entry entry;
			if (!m_entries.TryGetValue(key, out entry))
			{
				return false;
			}
			// The entry is removed before returning, so a second OnWake for the same key returns
			// false. A later tap gets no-episode until OnSleep records a new episode.
			m_entries.Remove(key);
			return entry.RequestSent;
		}

		/// <summary>
		/// 玩家点击请求醒来的服务端预检。SendRequest 时闸门已进入
		/// 「已发送/消耗」态并记下请求年龄；其余均不动状态。
		/// 预测的窗口年龄 = ElapsedSeconds − skew（skew 由调用方给出，负值与非有限值按 0），
		/// 用它判「≤ 10s 早唤醒」。
		/// </summary>
		public PlayerSleepGateAction OnTap(PlayerKey key, in PlayerSleepViewState state,
			long requestSequence, float skewAllowanceSeconds, out string reason)
		{
			// All presentation, flag and age checks return before the dictionary is touched, so a
			// tap suppressed by them leaves the gate unchanged.
			reason = null;
			if (!state.Sleeping)
			{
				reason = "not-sleeping";
				return PlayerSleepGateAction.SuppressedNotSleeping;
			}
			if (state.Dead)
			{
				reason = "dead";
				return PlayerSleepGateAction.SuppressedDead;
			}
			if (!state.HasPresentation)
			{
				reason = "no-presentation";
				return PlayerSleepGateAction.SuppressedNoPresentation;
			}
			// Either flag alone suppresses the tap, so a view state whose flags contradict each
			// other still cannot send.
			if (state.ForcedSleep || !state.AllowManualWake)
			{
				reason = "forced-sleep"; // 呈现样本就已知被挡（ByImmediateForceSleep）→ 不发。
				return PlayerSleepGateAction.SuppressedForced;
			}
			// ≤ 10s（服务端预测年龄）的早唤醒不允许。
			float skew = PlayerVitalsSnapshot.IsFiniteValue(skewAllowanceSeconds)
				? MathUtils.Max(skewAllowanceSeconds, 0f) : 0f;
			float predictedElapsed = state.ElapsedSeconds - skew;
			if (!PlayerSleepRules.IsPastTapGuard(predictedElapsed))
			{
				reason = "too-early";
				return PlayerSleepGateAction.SuppressedEarly;
			}
			Entry entry;
			// A missing entry means no OnSleep was recorded for this player. A start-time mismatch
			// means the tapping view belongs to a different episode than the one recorded. In both
			// cases nothing is created or updated.
			if (!m_entries.TryGetValue(key, out entry)
				|| !entry.SleepStartTime.Equals(state.SleepStartTime))
			{
				// 状态与服务端记录的睡眠回合对不上：不自己猜，丢弃。
				reason = "no-episode";
				return PlayerSleepGateAction.SuppressedNoEpisode;
			}
			// Already-sent is checked before the sequence range, so a replay that also has a bad
			// sequence is reported as already-sent.
			if (entry.RequestSent)
			{
				reason = "already-sent";
				return PlayerSleepGateAction.SuppressedAlreadyRequested;
			}
			// Valid sequences run from 1 to one below long.MaxValue, the same bound the codecs
			// enforce.
			if (requestSequence <= 0 || requestSequence > 9223372036854775806L)
			{
				reason = "invalid-sequence";
				return PlayerSleepGateAction.SuppressedInvalidSequence;
			}
			// 第一个合法请求放行；之后的点击与重放一律丢弃。
			entry.RequestSent = true;
			entry.RequestSequence = requestSequence;
			entry.RequestElapsed = predictedElapsed;
			return PlayerSleepGateAction.SendRequest;
		}

		/// <summary>
		/// 发送失败：释放请求额度让客户端可合法重发；玩家醒来则
		/// 条目删除 = 请求作废。
		/// </summary>
		public void OnSendFailed(PlayerKey key)
		{
			// Unknown keys are ignored, so a failure reported after OnWake has no effect. Clearing
			// RequestSent lets the next OnTap in the same episode return SendRequest again.
			Entry entry;
			if (!m_entries.TryGetValue(key, out entry))
			{
				return;
			}
			entry.RequestSent = false;
			entry.RequestSequence = 0;
			entry.RequestElapsed = 0f;
		}

		/// <summary>诊断/测试：闸门里这个持有人当前是否已发送过请求。</summary>
		public bool TryGetRequest(PlayerKey key, out bool sent, out long sequence, out float elapsed)
		{
			// Outputs are zeroed first, so on a missing key the caller gets false with sent=false,
			// sequence=0 and elapsed=0.
			sent = false;
			sequence = 0;
			elapsed = 0f;
			Entry entry;
			if (!m_entries.TryGetValue(key, out entry))
			{
				return false;
			}
			sent = entry.RequestSent;
			sequence = entry.RequestSequence;
			elapsed = entry.RequestElapsed;
			return true;
		}

		private sealed class Entry
		{
			public double SleepStartTime;
			public bool RequestSent;
			public long RequestSequence;
			public float RequestElapsed;
		}
	}

	/// <summary>唤醒请求解码后的注册表层数据。</summary>
	public readonly struct PlayerWakeRequestData
	{
		/// <summary>
		/// Fields are stored unchecked. Decoded instances have passed TryDecode's ranges, and
		/// encoding checks them again, so a value built here with slot 7 fails only when it is
		/// encoded.
		/// </summary>
		public PlayerWakeRequestData(int clientId, int slot, long requestSequence,
			float sleepElapsed, double sleepStartTime)
		{
			ClientId = clientId;
			Slot = slot;
			RequestSequence = requestSequence;
			SleepElapsed = sleepElapsed;
			SleepStartTime = sleepStartTime;
		}

		public int ClientId { get; }
		public int Slot { get; }
		public long RequestSequence { get; }
		public float SleepElapsed { get; }
		public double SleepStartTime { get; }

		/// <summary>
		/// Builds a new PlayerKey from ClientId and Slot on every read.
		/// </summary>
		public PlayerKey Key
		{
			get { return new PlayerKey(ClientId, Slot); }
		}

		public string Describe() =>
			"wake-request{key=" + ClientId + ":" + Slot
				+ " seq=" + RequestSequence
				+ " elapsed=" + SleepElapsed.ToString("0.##")
				+ " start=" + SleepStartTime.ToString("0.##") + "}";
	}

	/// <summary>
	/// Protobuf3 唤醒请求编解码。
	///
	/// 协议语义：
	///   - 身份 = client_id + slot + request_sequence；
	///     sleep_elapsed / sleep_start_time 只是客户端睡眠上下文的诊断样本。
	///   - 是否醒来由服务端二次校验决定。
	/// 上限 512 字节；空包、超限、非空 ext、坏序号统一返回 false 并给出原因。
	/// </summary>
	public static class PlayerWakeRequestCodec
	{
		/// <summary>
		/// Throwing wrapper over TryEncode: invalid data becomes an InvalidOperationException whose
		/// message carries the first failed rule.
		/// </summary>
		public static PlayerWakeRequest Encode(in PlayerWakeRequestData data)
		{
			PlayerWakeRequest message;
			string reason;
			if (!TryEncode(data, out message, out reason))
			{
				throw new InvalidOperationException("唤醒请求编码失败：" + reason);
			}
			return message;
		}

		/// <summary>编码为字节（上限 512 字节）。</summary>
		public static byte[] EncodeBytes(in PlayerWakeRequestData data)
		{
			// TryEncode has already applied the 512-byte ceiling through CalculateSize; this
			// repeats it on the actual serialized array.
			byte[] bytes = Encode(data).ToByteArray();
			if (bytes.Length > 512)
			{
				throw new InvalidOperationException(
					"唤醒请求 " + bytes.Length + " 字节超过上限 " + 512);
			}
			return bytes;
		}

		/// <summary>服务端解码入站唤醒请求（上限 512 字节；ext 必须为空）。</summary>
		public static bool TryDecode(PlayerWakeRequest message, out PlayerWakeRequestData data, out string reason)
		{
			data = default;
			reason = null;
			// Order decides the reported reason: null, then ext, then identity fields, then the
			// sleep samples, then total size.
			if (message == null)
			{
				reason = "wake-request-null";
				return false;
			}
			if (!CheckExt(message.Ext, out reason))
			{
				return false;
			}
			// ClientId arrives as uint. Values above int.MaxValue are rejected before the cast so
			// they cannot wrap into a negative int; for example, 3000000000 fails here. Zero fails
			// the > 0 check below.
			if (message.ClientId > int.MaxValue)
			{
				reason = "client_id=" + message.ClientId + " 超出 int 范围";
				return false;
			}
			int clientId = (int)message.ClientId;
			if (clientId <= 0)
			{
				reason = "client_id=" + clientId + " 非法（请求只能来自玩家端，> 0）";
				return false;
			}
			// Slot is unsigned, so only the upper bound needs testing; 0..3 pass.
			if (message.Slot > 3u)
			{
				reason = "slot=" + message.Slot + " 非法（0.." + 3 + "）";
				return false;
			}
			// Zero is rejected, and the upper bound keeps the later cast to long positive.
			if (message.RequestSequence == 0 || message.RequestSequence > 9223372036854775806ul)
			{
				reason = "request_sequence=" + message.RequestSequence + " 非法"
					+ "（1.." + 9223372036854775806L + "）";
				return false;
			}
			// The sleep samples are only diagnostic context, but a non-finite or out-of-range
			// value still rejects the whole request.
			if (!PlayerVitalsSnapshot.IsFiniteValue(message.SleepElapsed)
				|| message.SleepElapsed < 0f || message.SleepElapsed > 86400f)
			{
				reason = "sleep_elapsed = " + message.SleepElapsed
					+ " 非法（0.." + 86400f + " 的有限数）";
				return false;
			}
			if (!IsFinite(message.SleepStartTime) || message.SleepStartTime < 0d
				|| message.SleepStartTime > 1e12)
			{
				reason = "sleep_start_time = " + message.SleepStartTime
					+ " 非法（0.." + 1e12 + " 的有限数）";
				return false;
			}
			// The encoded size is computed from the message after all field checks have passed.
			int size = message.CalculateSize();
			if (size > 512)
			{
				reason = "请求 " + size + " 字节超过上限 " + 512;
				return false;
			}
			data = new PlayerWakeRequestData(clientId, (int)message.Slot, (long)message.RequestSequence,
				message.SleepElapsed, message.SleepStartTime);
			return true;
		}

		private static bool TryEncode(in PlayerWakeRequestData data, out PlayerWakeRequest message, out string reason)
		{
			// Applies the same field bounds as TryDecode on the signed data. The message stays
			// null on every failure.
			message = null;
			reason = null;
			if (data.ClientId <= 0)
			{
				reason = "client_id=" + data.ClientId + " 非法（必须 > 0）";
				return false;
			}
			if (data.Slot < 0 || data.Slot > 3)
			{
				reason = "slot=" + data.Slot + " 非法（0.." + 3 + "）";
				return false;
			}
			if (data.RequestSequence <= 0 || data.RequestSequence > 9223372036854775806L)
			{
				reason = "request_sequence=" + data.RequestSequence + " 非法"
					+ "（1.." + 9223372036854775806L + "）";
				return false;
			}
			if (!PlayerVitalsSnapshot.IsFiniteValue(data.SleepElapsed)
				|| data.SleepElapsed < 0f || data.SleepElapsed > 86400f)
			{
				reason = "sleep_elapsed = " + data.SleepElapsed + " 非法";
				return false;
			}
			if (!IsFinite(data.SleepStartTime) || data.SleepStartTime < 0d
				|| data.SleepStartTime > 1e12)
			{
				reason = "sleep_start_time = " + data.SleepStartTime + " 非法";
				return false;
			}
			// Every field was range-checked above as non-negative, so the casts to unsigned types
			// keep their values.
			message = new PlayerWakeRequest
			{
				ClientId = (uint)data.ClientId,
				Slot = (uint)data.Slot,
				RequestSequence = (ulong)data.RequestSequence,
				SleepElapsed = data.SleepElapsed,
				SleepStartTime = data.SleepStartTime
			};
			if (message.CalculateSize() > 512)
			{
				reason = "请求超过 " + 512 + " 字节";
				message = null;
				return false;
			}
			return true;
		}

		/// <summary>
		/// A null ext counts as empty; any non-empty ext rejects the message.
		/// </summary>
		private static bool CheckExt(Google.Protobuf.ByteString ext, out string reason)
		{
			reason = null;
			int length = ext != null ? ext.Length : 0;
			if (length > 0)
			{
				reason = "ext=" + length + " 字节（内置消息必须为空；第三方扩展走 custom）";
				return false;
			}
			return true;
		}

		private static bool IsFinite(double value) =>
			!double.IsNaN(value) && !double.IsInfinity(value);
	}

	/// <summary>入睡请求解码后的注册表层数据。</summary>
	public readonly struct PlayerSleepRequestData
	{
		/// <summary>
		/// Unlike the wake request there are no sleep samples, and AllowManualWake is carried as a
		/// plain bool with no validation.
		/// </summary>
		public PlayerSleepRequestData(int clientId, int slot, long requestSequence, bool allowManualWake)
		{
			ClientId = clientId;
			Slot = slot;
			RequestSequence = requestSequence;
			AllowManualWake = allowManualWake;
		}

		public int ClientId { get; }
		public int Slot { get; }
		public long RequestSequence { get; }

		/// <summary>可叫醒（床铺/绷带）= true。</summary>
		public bool AllowManualWake { get; }

		public PlayerKey Key
		{
			get { return new PlayerKey(ClientId, Slot); }
		}

		public string Describe() =>
			"sleep-request{key=" + ClientId + ":" + Slot
				+ " seq=" + RequestSequence
				+ " allowManualWake=" + AllowManualWake + "}";
	}

	/// <summary>入睡结果解码后的注册表层数据。</summary>
	public readonly struct PlayerSleepResultData
	{
		public PlayerSleepResultData(int clientId, int slot, long requestSequence,
			bool accepted, string reason, string detail)
		{
			// Reason and Detail are stored as given. TryEncodeResult normalizes Reason through
			// PlayerSleepReasons.Key and writes a null Detail as an empty string.
			ClientId = clientId;
			Slot = slot;
			RequestSequence = requestSequence;
			Accepted = accepted;
			Reason = reason;
			Detail = detail;
		}

		public int ClientId { get; }
		public int Slot { get; }
		public long RequestSequence { get; }
		public bool Accepted { get; }

		/// <summary>接受 = "accepted"；拒绝 = 常量码表键，绝不是运行时散装文本。</summary>
		public string Reason { get; }

		/// <summary>诊断/本地化的低频详情，可缺省。</summary>
		public string Detail { get; }

		public PlayerKey Key
		{
			get { return new PlayerKey(ClientId, Slot); }
		}

		/// <summary>
		/// An accepted result prints no reason.
		/// </summary>
		public string Describe() =>
			"sleep-result{key=" + ClientId + ":" + Slot
				+ " seq=" + RequestSequence + " " + (Accepted ? "accepted" : "rejected:" + Reason) + "}";
	}

	/// <summary>
	/// Protobuf3 入睡请求 / 入睡结果编解码，与唤醒请求的编解码严格分开。
	///
	///   - 身份 = client_id + slot + request_sequence；
	///   - 拒绝必须带常量码表键 reason，接受的 reason 为 "accepted"；
	///   - 请求上限 512 字节；空包/超限/非空 ext/坏序号返回 false 并给出原因；
	///   - 结果上限 4096 字节。
	/// </summary>
	public static class PlayerSleepRequestCodec
	{
		// --- 入睡请求（上限 512 字节）---

		public static PlayerSleepRequest Encode(in PlayerSleepRequestData data)
		{
			PlayerSleepRequest message;
			string reason;
			// Same throwing wrapper pattern as the wake codec, over the request's private
			// TryEncode.
			if (!TryEncode(data, out message, out reason))
			{
				throw new InvalidOperationException("入睡请求编码失败：" + reason);
			}
			return message;
		}

		public static byte[] EncodeBytes(in PlayerSleepRequestData data)
		{
			// Repeats the 512-byte ceiling on the serialized bytes after TryEncode's CalculateSize
			// check.
			byte[] bytes = Encode(data).ToByteArray();
			if (bytes.Length > 512)
			{
				throw new InvalidOperationException(
					"入睡请求 " + bytes.Length + " 字节超过上限 " + 512);
			}
			return bytes;
		}

		/// <summary>服务端解码入站入睡请求（上限 512 字节；ext 必须为空）。</summary>
		public static bool TryDecode(PlayerSleepRequest message, out PlayerSleepRequestData data, out string reason)
		{
			data = default;
			reason = null;
			if (message == null)
			{
				reason = "sleep-request-null";
				return false;
			}
			if (!CheckExt(message.Ext, out reason))
			{
				return false;
			}
			// Same check order as the wake decode, without the sleep-sample checks;
			// AllowManualWake is copied as received.
			if (message.ClientId > int.MaxValue)
			{
				reason = "client_id=" + message.ClientId + " 超出 int 范围";
				return false;
			}
			int clientId = (int)message.ClientId;
			if (clientId <= 0)
			{
				reason = "client_id=" + clientId + " 非法（请求只能来自玩家端，> 0）";
				return false;
			}
			if (message.Slot > 3u)
			{
				reason = "slot=" + message.Slot + " 非法（0.." + 3 + "）";
				return false;
			}
			if (message.RequestSequence == 0 || message.RequestSequence > 9223372036854775806ul)
			{
				reason = "request_sequence=" + message.RequestSequence + " 非法"
					+ "（1.." + 9223372036854775806L + "）";
				return false;
			}
			int size = message.CalculateSize();
			if (size > 512)
			{
				reason = "请求 " + size + " 字节超过上限 " + 512;
				return false;
			}
			data = new PlayerSleepRequestData(clientId, (int)message.Slot, (long)message.RequestSequence,
				message.AllowManualWake);
			return true;
		}

		// --- 入睡结果（上限 4096 字节）---

		/// <summary>解码入睡结果。</summary>
		public static bool TryDecodeResult(PlayerSleepResult message, out PlayerSleepResultData data, out string reason)
		{
			data = default;
			reason = null;
			if (message == null)
			{
				reason = "sleep-result-null";
				return false;
			}
			if (!CheckExt(message.Ext, out reason))
			{
				return false;
			}
			if (message.ClientId > int.MaxValue)
			{
				reason = "client_id=" + message.ClientId + " 超出 int 范围";
				return false;
			}
			int clientId = (int)message.ClientId;
			if (clientId <= 0)
			{
				reason = "client_id=" + clientId + " 非法（结果只发给玩家端，> 0）";
				return false;
			}
			if (message.Slot > 3u)
			{
				reason = "slot=" + message.Slot + " 非法（0.." + 3 + "）";
				return false;
			}
			if (message.RequestSequence == 0 || message.RequestSequence > 9223372036854775806ul)
			{
				reason = "request_sequence=" + message.RequestSequence + " 非法"
					+ "（1.." + 9223372036854775806L + "）";
				return false;
			}
			bool accepted;
			// Any Kind other than Accepted or Rejected fails here, before the reason is examined.
			switch (message.Kind)
			{
				case PlayerSleepResultKind.Accepted:
					accepted = true;
					break;
				case PlayerSleepResultKind.Rejected:
					accepted = false;
					break;
				default:
					reason = "kind=" + message.Kind + " 非法（必须是 ACCEPTED / REJECTED）";
					return false;
			}
			// 原因 = 常量码表键；接受必须 accepted，拒绝必须有码，长度上限 64。
			string normalized = PlayerSleepReasons.Key(message.Reason);
			if (accepted && normalized != "accepted")
			{
				reason = "接受的结果却带 reason=" + message.Reason;
				return false;
			}
			if (!accepted && normalized == "accepted")
			{
				reason = "拒绝的结果没有原因码（reason 为空 / accepted）";
				return false;
			}
			if (normalized.Length > 64)
			{
				reason = "reason 长度 " + normalized.Length + " 超过 " + 64;
				return false;
			}
			// The stored Reason is the normalized key; Detail is passed through as received.
			data = new PlayerSleepResultData(clientId, (int)message.Slot, (long)message.RequestSequence,
				accepted, normalized, message.Detail);
			return true;
		}

		private static bool CheckExt(Google.Protobuf.ByteString ext, out string reason)
		{
			reason = null;
			int length = ext != null ? ext.Length : 0;
			if (length > 0)
			{
				reason = "ext=" + length + " 字节（内置消息必须为空；第三方扩展走 custom）";
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same identity checks as the request decode; AllowManualWake is copied without
		/// validation.
		/// </summary>
		private static bool TryEncode(in PlayerSleepRequestData data, out PlayerSleepRequest message, out string reason)
		{
			message = null;
			reason = null;
			if (data.ClientId <= 0)
			{
				reason = "client_id=" + data.ClientId + " 非法（必须 > 0）";
				return false;
			}
			if (data.Slot < 0 || data.Slot > 3)
			{
				reason = "slot=" + data.Slot + " 非法（0.." + 3 + "）";
				return false;
			}
			if (data.RequestSequence <= 0 || data.RequestSequence > 9223372036854775806L)
			{
				reason = "request_sequence=" + data.RequestSequence + " 非法";
				return false;
			}
			message = new PlayerSleepRequest
			{
				ClientId = (uint)data.ClientId,
				Slot = (uint)data.Slot,
				RequestSequence = (ulong)data.RequestSequence,
				AllowManualWake = data.AllowManualWake
			};
			if (message.CalculateSize() > 512)
			{
				reason = "请求超过 " + 512 + " 字节";
				message = null;
				return false;
			}
			return true;
		}

		// --- 入睡结果编码（上限 4096 字节）---

		public static PlayerSleepResult EncodeResult(in PlayerSleepResultData data)
		{
			PlayerSleepResult message;
			string reason;
			// Throws with TryEncodeResult's reason when the result data breaks a rule.
			if (!TryEncodeResult(data, out message, out reason))
			{
				throw new InvalidOperationException("入睡结果编码失败：" + reason);
			}
			return message;
		}

		public static byte[] EncodeResultBytes(in PlayerSleepResultData data)
		{
			// Repeats the 4096-byte ceiling on the serialized array.
			byte[] bytes = EncodeResult(data).ToByteArray();
			if (bytes.Length > 4096)
			{
				throw new InvalidOperationException(
					"入睡结果 " + bytes.Length + " 字节超过上限 " + 4096);
			}
			return bytes;
		}

		/// <summary>
		/// Public, unlike the request's TryEncode, so callers can get a reason instead of an
		/// exception. The normalization and accepted/rejected pairing match TryDecodeResult.
		/// </summary>
		public static bool TryEncodeResult(in PlayerSleepResultData data, out PlayerSleepResult message, out string reason)
		{
			message = null;
			reason = null;
			if (data.ClientId <= 0)
			{
				reason = "client_id=" + data.ClientId + " 非法（必须 > 0）";
				return false;
			}
			if (data.Slot < 0 || data.Slot > 3)
			{
				reason = "slot=" + data.Slot + " 非法（0.." + 3 + "）";
				return false;
			}
			if (data.RequestSequence <= 0 || data.RequestSequence > 9223372036854775806L)
			{
				reason = "request_sequence=" + data.RequestSequence + " 非法";
				return false;
			}
			// Example: Accepted=true with a reason that normalizes to "accepted" passes;
			// Accepted=false with that same reason fails with the missing-code message.
			string normalized = PlayerSleepReasons.Key(data.Reason);
			if (data.Accepted && normalized != "accepted")
			{
				reason = "接受的结果不能带原因码 " + normalized;
				return false;
			}
			if (!data.Accepted && normalized == "accepted")
			{
				reason = "拒绝的结果必须有原因码";
				return false;
			}
			if (normalized.Length > 64)
			{
				reason = "reason 长度 " + normalized.Length + " 超过 " + 64;
				return false;
			}
			// Google.Protobuf string setters reject null, so a missing Detail is written as an
			// empty string.
			message = new PlayerSleepResult
			{
				ClientId = (uint)data.ClientId,
				Slot = (uint)data.Slot,
				RequestSequence = (ulong)data.RequestSequence,
				Kind = data.Accepted ? PlayerSleepResultKind.Accepted : PlayerSleepResultKind.Rejected,
				Reason = normalized,
				Detail = data.Detail ?? string.Empty
			};
			// Checking size on the built message makes an oversized Detail fail here with a reason
			// instead of at serialization.
			if (message.CalculateSize() > 4096)
			{
				reason = "结果超过 " + 4096 + " 字节";
				message = null;
				return false;
			}
			return true;
		}
	}
}
