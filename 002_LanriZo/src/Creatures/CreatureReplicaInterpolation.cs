/*
 * Smooths how mirrored creatures appear between authority updates. Seed or Observe store the
 * latest authority position, rotation, velocity and look angles for a key. Observe also keeps a
 * running estimate of the gap between updates. Each frame, Advance pushes the authority position
 * forward horizontally and steers a separate presentation position toward that target. It does
 * this with a capped correction velocity and exponential blends, and snaps outright when the error
 * is too large. TryGetPresentation reads the result, and all state lives in one dictionary of
 * per-key State objects. Callers that remove keys while walking them should take a copy through
 * CopyKeys first, because removing during enumeration of the dictionary throws.
 */
using Engine;

namespace LanriZo.Creatures;

/// <summary>
/// <see cref="CreatureReplicaInterpolation"/> 一次 Advance 推算中压出的快照：某个复制体的表现与
/// 外推目标之间偏差过大，被当瞬移整体重摆了（<see cref="ErrorMeters"/>）。
/// </summary>
public readonly struct CreatureSnapEvent
{
	public CreatureSnapEvent(int key, float errorMeters)
	{
		Key = key;
		ErrorMeters = errorMeters;
	}

	/// <summary>网络 key（端镜像 id）。</summary>
	public int Key { get; }

	/// <summary>重摆之前表现位置与外推目标之间的距离(m)。</summary>
	public float ErrorMeters { get; }
}

/// <summary>
/// 复制体表现插值器：生物权威拍到达时只缓存权威状态，逐帧按权威速度水平外推，
/// 用限幅的位置修正 + 指数速度混合收敛到外推目标：
/// <para>
/// - 外推时长 ≤ <see cref="PredictionLimitSeconds"/>，位置修正按 <see cref="CorrectionHorizonSeconds"/>
///   折算成速度，且不超上限 <see cref="MaxCorrectionSpeed"/> m/s；
/// - 偏差超 <see cref="SnapDistanceMeters"/> 的瞬移整体重摆；
/// - 快照间隔 EMA，外推窗口 = 估计间隔的一半；Y 和角度按各自速率指数收敛。
/// </para>
/// 本类与 WECS 解耦（用 <see cref="Seed"/> / <see cref="Observe"/> / <see cref="Advance"/> 直接喂拍 /
/// 收场 / 帧步，表现位置 / 速度由 <see cref="TryGetPresentation"/> 读出），便于离线夹具验证。
/// </summary>
public sealed class CreatureReplicaInterpolation
{
	/// <summary>瞬移判定：表现与外推目标偏差超过该值(m)就整体重摆。</summary>
	public const float SnapDistanceMeters = 3f;

	/// <summary>无包外推上限(s)：包丢/网络卡住时最多前瞻推算这么久。</summary>
	public const float PredictionLimitSeconds = 1.15f;

	/// <summary>位置偏差折算成修正速度的窗口(s)。</summary>
	public const float CorrectionHorizonSeconds = 0.4f;

	/// <summary>表现追赶权威位置的最大水平修正速度(m/s)。</summary>
	public const float MaxCorrectionSpeed = 3f;

	/// <summary>表现速度向「权威速度 + 位置修正」指令的指数混速率(1/s)（指数趋近，帧率无关）。</summary>
	public const float VelocityBlendRate = 8f;

	/// <summary>表现 Y 向外推目标 Y 的指数收敛速率(1/s)。</summary>
	public const float VerticalBlendRate = 12f;

	/// <summary>朝向 / Look 的指数收敛速率(1/s)。</summary>
	public const float RotationBlendRate = 10f;

	/// <summary>权威快照间隔估计的下限(s)：防同帧包把推算窗口塌成 0。</summary>
	public const float MinSnapshotIntervalSeconds = 0.03f;

	/// <summary>快照间隔 EMA 系数。</summary>
	public const float SnapshotIntervalBlend = 0.2f;

	/// <summary>收敛静止判定：表现 / 权威偏差小于该值且权威速度≈0 才整体落位。</summary>
	public const float SettleEpsilonMeters = 0.01f;

	/// <summary>收敛静止判定：权威速度平方阈(m²/s²)（≈0.01 m/s）。</summary>
	public const float SettleVelocitySquared = 0.0001f;

	/// <summary>当前在册的复制体数量。</summary>
	public int Count => m_states.Count;

	/// <summary>累计瞬移整体重摆的次数。</summary>
	public long Snaps { get; private set; }

	private readonly System.Collections.Generic.Dictionary<int, State> m_states = new System.Collections.Generic.Dictionary<int, State>();

	/// <summary>指定 key 当前是否已有复制体表现状态。</summary>
	public bool Contains(int key)
	{
		return m_states.ContainsKey(key);
	}

	/// <summary>
	/// 新增 / 重订阅首拍与订阅重建快照的入口：表现直接落在权威位置，速度 / 角度也同拍落位。
	/// </summary>
	public void Seed(CreatureStateRecord? record, double now)
	{
		if (record == null)
		{
			return;
		}
		// The new State replaces any earlier one for this key, so a re-seed also resets
		// AlwaysSmooth to false and the interval estimate to 0.1 s.
		State state = new State
		{
			HasRecord = true,
			Position = record.Position,
			Rotation = record.Rotation,
			Velocity = record.Velocity,
			LookAngles = record.LookAngles,
			LastReceiveTime = now,
			// 权威拍不自报节奏，先按 0.1s 落锚
			EstimatedInterval = 0.1f,
			PresentationInitialized = true,
			PresentationPosition = record.Position,
			PresentationRotation = record.Rotation,
			PresentationLookAngles = record.LookAngles,
			SmoothedVelocity = record.Velocity,
			HasSmoothedVelocity = true,
		};
		m_states[record.Key] = state;
	}

	/// <summary>
	/// 权威拍到达时仅缓存权威状态，并按到达间隔更新快照间隔估计；画面由 <see cref="Advance"/>
	/// 逐帧收敛。尚无记录的 key 走 <see cref="Seed"/>，此时返回 true。
	/// </summary>
	public bool Observe(CreatureStateRecord? record, double now)
	{
		if (record == null)
		{
			return false;
		}
		// A key with no state goes through Seed, and the true return tells the caller a new
		// replica began.
		if (!m_states.TryGetValue(record.Key, out State? existing) || !existing.HasRecord)
		{
			Seed(record, now);
			return true;
		}
		// Interval estimation only runs when time has moved forward. A duplicate or out-of-order
		// timestamp still overwrites the authority values below.
		if (now > existing.LastReceiveTime)
		{
			double sinceReceive = now - existing.LastReceiveTime;
			// The measured gap is clamped to the range 0.03 to 1.15 s, so a same-frame packet or a
			// long stall cannot drive the estimate to 0 or past the prediction limit.
			float gapEstimate = MathUtils.Clamp((float)sinceReceive, MinSnapshotIntervalSeconds, PredictionLimitSeconds);
			// For example, with the estimate at 0.1 s, a gap of 0.04 is below half (0.05), so the
			// estimate jumps straight to 0.04. A gap of 0.2 instead moves it by 20% to 0.12.
			if (gapEstimate < existing.EstimatedInterval * 0.5f)
			{
				// 明显更短的间隔直接落锚，不等 EMA 慢慢拉下来
				existing.EstimatedInterval = gapEstimate;
			}
			else
			{
				existing.EstimatedInterval = MathUtils.Lerp(existing.EstimatedInterval, gapEstimate, SnapshotIntervalBlend);
			}
		}
		existing.Position = record.Position;
		existing.Rotation = record.Rotation;
		existing.Velocity = record.Velocity;
		existing.LookAngles = record.LookAngles;
		existing.HasRecord = true;
		existing.LastReceiveTime = now;
		return false;
	}

	/// <summary>
	/// 逐帧推进：水平外推权威位置、修正 / 混合速度、Y 和角度收敛，偏差过大时瞬移重摆，
	/// 静止且贴住时整体落位。
	/// </summary>
	public void Advance(double now, float deltaTime, System.Collections.Generic.List<CreatureSnapEvent>? snapEvents)
	{
		if (m_states.Count == 0)
		{
			return;
		}
		// The frame step is capped at 0.05 s, so one long frame cannot push a replica far past its
		// target.
		float frameDelta = MathUtils.Clamp(deltaTime, 0f, 0.05f);
		foreach (System.Collections.Generic.KeyValuePair<int, State> pair in m_states)
		{
			int key = pair.Key;
			State state = pair.Value;
			if (!state.HasRecord)
			{
				continue;
			}
			double sinceReceive = MathUtils.Max(0d, now - state.LastReceiveTime);
			float half = state.EstimatedInterval * 0.5f;
			// Prediction covers the time since the last packet plus half the estimated interval,
			// capped at 1.15 s. For example, 0.2 s after a packet with a 0.1 s estimate gives 0.25
			// s, so a velocity of (2, 0, 0) puts the target 0.5 m further along X.
			float predictElapsed = MathUtils.Min((float)sinceReceive + half, PredictionLimitSeconds);
			// 目标位置：权威位置继续走 predictElapsed；水平向前推进，Y 恒取权威拍
			Vector3 target = state.Position
				+ new Vector3(state.Velocity.X * predictElapsed, 0f, state.Velocity.Z * predictElapsed);

			if (!state.PresentationInitialized)
			{
				Place(state, target, state.Rotation);
			}
			else
			{
				Vector3 delta = target - state.PresentationPosition;
				float distanceSquared = delta.LengthSquared();
				// The snap test uses the full 3D gap, Y included, against 3 m, which is 9 when
				// squared. Every snap increments Snaps, while an event is only recorded when a
				// list is passed in.
				if (distanceSquared > SnapDistanceMeters * SnapDistanceMeters)
				{
					// A snap goes to the extrapolated target, not to the raw authority position.
					Place(state, target, state.Rotation);
					Snaps++;
					snapEvents?.Add(new CreatureSnapEvent(key, MathUtils.Sqrt(distanceSquared)));
				}
				else
				{
					// The error becomes a velocity that would close it in 0.4 s. Y is dropped
					// because height is handled separately below. For example, a 2 m gap gives 5
					// m/s, which the cap scales down to 3 m/s.
					Vector3 correction = delta / CorrectionHorizonSeconds;
					correction.Y = 0f;
					float correctionSpeed = correction.Length();
					if (correctionSpeed > MaxCorrectionSpeed)
					{
						correction *= MaxCorrectionSpeed / correctionSpeed;
					}
					Vector3 commandVelocity = state.Velocity + correction;
					commandVelocity.Y = state.Velocity.Y;
					// Place and Seed always set the smoothed velocity, so this only covers a state
					// that somehow lacks it.
					if (!state.HasSmoothedVelocity)
					{
						state.SmoothedVelocity = state.Velocity;
						state.HasSmoothedVelocity = true;
					}
					// The blend factor 1 − e^(−rate·dt) keeps convergence independent of frame
					// rate. At 60 fps and a rate of 8 it is about 0.125 of the remaining gap per
					// frame.
					float velocityBlend = 1f - (float)System.Math.Exp(-VelocityBlendRate * frameDelta);
					state.SmoothedVelocity = Vector3.Lerp(state.SmoothedVelocity, commandVelocity, velocityBlend);

					// 小台阶(≤1.5m)且权威几乎不在竖直运动时直接抬上去
					float rise = target.Y - state.PresentationPosition.Y;
					bool stepUp = rise > 0.02f && rise <= 1.5f && MathUtils.Abs(state.Velocity.Y) < 1f;
					if (stepUp)
					{
						// A step up is applied instantly, so the model does not sink into a block
						// it is climbing. A rise of 0.02 m or less, or any drop, is blended
						// instead.
						state.PresentationPosition.Y = target.Y;
					}
					state.PresentationPosition.X += state.SmoothedVelocity.X * frameDelta;
					state.PresentationPosition.Z += state.SmoothedVelocity.Z * frameDelta;
					float verticalBlend = 1f - (float)System.Math.Exp(-VerticalBlendRate * frameDelta);
					if (!stepUp)
					{
						state.PresentationPosition.Y = MathUtils.Lerp(state.PresentationPosition.Y, target.Y, verticalBlend);
					}

					float angularBlend = 1f - (float)System.Math.Exp(-RotationBlendRate * frameDelta);
					state.PresentationRotation = Quaternion.Slerp(state.PresentationRotation, state.Rotation, angularBlend);
					state.PresentationLookAngles = Vector2.Lerp(state.PresentationLookAngles, state.LookAngles, angularBlend);
					// Settling compares the raw authority position, not the extrapolated target.
					// It therefore only triggers once the authority velocity is about 0 and the
					// presentation lies within 1 cm.
					if (!state.AlwaysSmooth && state.Velocity.LengthSquared() <= SettleVelocitySquared)
					{
						if ((state.Position - state.PresentationPosition).LengthSquared() <= SettleEpsilonMeters * SettleEpsilonMeters)
						{
							Place(state, state.Position, state.Rotation);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// 读取 key 当前的表现位置 / 朝向 / 速度 / Look。
	/// 已初始化直接返回表现值；尚未初始化则退回权威状态。
	/// </summary>
	/// <param name="velocity">表现速度 m/s；尚无平滑速度时为权威速度。</param>
	/// <param name="lookAngles">朝向角 / Look（弧度）。</param>
	public bool TryGetPresentation(int key, out Vector3 position, out Quaternion rotation, out Vector3 velocity, out Vector2 lookAngles)
	{
		position = Vector3.Zero;
		rotation = Quaternion.Identity;
		velocity = Vector3.Zero;
		lookAngles = Vector2.Zero;
		// Returns false only for an unknown key or a state without a record. In every other case
		// the out values are filled.
		if (!m_states.TryGetValue(key, out State? state) || !state.HasRecord)
		{
			return false;
		}
		if (!state.PresentationInitialized)
		{
			position = state.Position;
			rotation = state.Rotation;
			velocity = state.Velocity;
			lookAngles = state.LookAngles;
			return true;
		}
		position = state.PresentationPosition;
		rotation = state.PresentationRotation;
		// Falls back to the authority velocity if no smoothed velocity exists.
		velocity = state.HasSmoothedVelocity ? state.SmoothedVelocity : state.Velocity;
		lookAngles = state.PresentationLookAngles;
		return true;
	}

	/// <summary>
	/// `true` = 该复制体持续插值收敛，静止时不整体落位。
	/// </summary>
	public void SetAlwaysSmooth(int key, bool value)
	{
		// Unknown keys are ignored. The flag is not stored for a key that has not been seeded yet.
		if (m_states.TryGetValue(key, out State? state))
		{
			state.AlwaysSmooth = value;
		}
	}

	/// <summary>
	/// 忘掉某个 key。
	/// </summary>
	public void Remove(int key)
	{
		m_states.Remove(key);
	}

	/// <summary>清空全部在册复制体。</summary>
	public void Clear()
	{
		m_states.Clear();
	}

	/// <summary>把当前的 key 清单写进调用方提供的列表（调用方借临时 List 遍历，避免遍历中移除）。</summary>
	public void CopyKeys(System.Collections.Generic.List<int> target)
	{
		if (target == null)
		{
			return;
		}
		// The target list is cleared first, so it holds only the current keys afterwards.
		target.Clear();
		foreach (int key in m_states.Keys)
		{
			target.Add(key);
		}
	}

	/// <summary>
	/// Moves the presentation onto the given pose and copies the authority look angles and
	/// velocity. Any accumulated smoothing is discarded, so the next Advance starts from zero
	/// error.
	/// </summary>
	private static void Place(State state, Vector3 position, Quaternion rotation)
	{
		state.PresentationPosition = position;
		state.PresentationRotation = rotation;
		state.PresentationLookAngles = state.LookAngles;
		state.SmoothedVelocity = state.Velocity;
		state.HasSmoothedVelocity = true;
		state.PresentationInitialized = true;
	}

	/// <summary>
	/// A reference type, so Advance can change its fields while enumerating the dictionary without
	/// writing entries back.
	/// </summary>
	private sealed class State
	{
		/// <summary>是否已经从权威拍拿到真实状态。</summary>
		public bool HasRecord;

		/// <summary>权威位置（最近一拍）。</summary>
		public Vector3 Position;

		/// <summary>权威朝向（最近一拍）。</summary>
		public Quaternion Rotation = Quaternion.Identity;

		/// <summary>权威速度（最近一拍）。</summary>
		public Vector3 Velocity;

		/// <summary>权威 Look 角（最近一拍）。</summary>
		public Vector2 LookAngles;

		/// <summary>上一次权威拍的接收时刻。</summary>
		public double LastReceiveTime;

		/// <summary>表现位置是否已经初始化。</summary>
		public bool PresentationInitialized;

		/// <summary>表现位置。</summary>
		public Vector3 PresentationPosition;

		/// <summary>表现 Look 偏航 / 俯仰。</summary>
		public Vector2 PresentationLookAngles;

		/// <summary>表现速度（向修正指令混速后维持；重摆 / 落位时同步为权威速度）。</summary>
		public Vector3 SmoothedVelocity;

		/// <summary><see cref="SmoothedVelocity"/> 是否已初始化。</summary>
		public bool HasSmoothedVelocity;

		/// <summary>快照间隔 EMA 估计(s)。</summary>
		public float EstimatedInterval = 0.1f;

		/// <summary>表现朝向。</summary>
		public Quaternion PresentationRotation = Quaternion.Identity;

		/// <summary>是否强制持续收敛（静止时不整体落位），见 <see cref="SetAlwaysSmooth"/>。</summary>
		public bool AlwaysSmooth;
	}
}
