/*
 * Holds one player's replicated survival state (vitals, conditions, sleep, freeze, satiation
 * entries, position) as an immutable value. The constructor copies the satiation list into a
 * private array, so later edits to the caller's list cannot change the snapshot. WithKey,
 * WithRevision and WithHealth each rebuild the whole value with one field replaced. TryValidate
 * runs range and consistency checks in a fixed order and returns the first failure message.
 * HasMeaningfulChangeFrom compares against a previous snapshot with per-field thresholds and
 * reports the first field that differs.
 */
using System;
using System.Collections.Generic;
using Engine;
using LanriZo.Players;

namespace LanriZo.Net
{
    /// <summary>
    /// 单个玩家当前可复制状态的快照（Pure）。
    /// 
    /// 本类型不读取引擎单例，也不写游戏状态；它是联机玩家状态的领域值。
    /// 颜色、呼吸动画、摄像机震动等观感状态不属于这里。
    /// </summary>
    public readonly struct PlayerVitalsSnapshot
    {
        /// <summary>
        /// Owned by this snapshot. The constructor always fills it with a fresh copy or an empty
        /// array, so it is null only in a default-constructed struct.
        /// </summary>
        private readonly PlayerSatiation[] m_satiation;
        private readonly string m_causeOfDeath;

        public PlayerVitalsSnapshot(
            PlayerKey key,
            uint revision,
            float health,
            float air,
            float food,
            float stamina,
            float sleep,
            float temperature,
            float wetness,
            float targetTemperature,
            float fluDuration,
            float fluOnset,
            float sicknessDuration,
            float fireDuration,
            bool sleeping,
            string causeOfDeath,
            IReadOnlyList<PlayerSatiation> satiation,
            Vector3 position,
            double sleepStartTime = 0d,
            float sleepElapsed = 0f,
            bool allowManualWake = false,
            bool forcedSleep = false,
            float level = 0f,
            float freezeProgress = 0f,
            uint freezeStage = 0)
        {
            // Values are stored as given; nothing is clamped here, and out-of-range input is
            // caught only by TryValidate.
            Key = key;
            Revision = revision;
            Health = health;
            Air = air;
            Food = food;
            Stamina = stamina;
            Sleep = sleep;
            Temperature = temperature;
            Wetness = wetness;
            TargetTemperature = targetTemperature;
            FluDuration = fluDuration;
            FluOnset = fluOnset;
            SicknessDuration = sicknessDuration;
            FireDuration = fireDuration;
            Sleeping = sleeping;
            m_causeOfDeath = causeOfDeath ?? string.Empty;
            // Copies the caller's list so the snapshot does not share the caller's storage.
            m_satiation = CopySatiation(satiation);
            Position = position;
            // The trailing optional values default to zero or false, so callers that omit them get
            // an awake, unfrozen, level-0 state.
            SleepStartTime = sleepStartTime;
            SleepElapsed = sleepElapsed;
            AllowManualWake = allowManualWake;
            ForcedSleep = forcedSleep;
            Level = level;
            FreezeProgress = freezeProgress;
            FreezeStage = freezeStage;
        }

        public PlayerKey Key { get; }

        public uint Revision { get; }

        public float Health { get; }

        public float Air { get; }

        public float Food { get; }

        public float Stamina { get; }

        public float Sleep { get; }

        /// <summary>英雄体温，仍是 Survivalcraft 的 0..24 值。</summary>
        public float Temperature { get; }

        public float Wetness { get; }

        public float TargetTemperature { get; }

        public float FluDuration { get; }

        /// <summary>流感潜伏倒计时（秒，0..3600）。</summary>
        public float FluOnset { get; }

        public float SicknessDuration { get; }

        public float FireDuration { get; }

        public bool Sleeping { get; }

        public double SleepStartTime { get; }

        public float SleepElapsed { get; }

        public bool AllowManualWake { get; }

        public bool ForcedSleep { get; }

        /// <summary>角色等级（0..1000）。</summary>
        public float Level { get; }

        /// <summary>冰冻累计 0..1（引擎 IceFactor）。</summary>
        public float FreezeProgress { get; }

        /// <summary>冰冻阶段（0..4）。</summary>
        public uint FreezeStage { get; }

        /// <summary>
        /// A new PlayerSleepState is built on every read from the stored sleep fields plus Dead,
        /// which is derived from Health.
        /// </summary>
        public PlayerSleepState SleepState =>
            new PlayerSleepState(
                Sleeping,
                Dead,
                AllowManualWake,
                ForcedSleep,
                SleepStartTime,
                SleepElapsed);

        /// <summary>
        /// A health of exactly 0 already counts as dead. Any negative value would also fail the
        /// 0..1 range check.
        /// </summary>
        public bool Dead => Health <= 0f;

        /// <summary>死因文案。</summary>
        public string CauseOfDeath => m_causeOfDeath ?? string.Empty;

        /// <summary>
        /// Falls back to an empty array for a default-constructed struct, so callers never see
        /// null.
        /// </summary>
        public IReadOnlyList<PlayerSatiation> Satiation =>
            m_satiation ?? Array.Empty<PlayerSatiation>();

        public Vector3 Position { get; }

        /// <summary>
        /// Passes the private array to the constructor, which copies it again. Each derived
        /// snapshot therefore owns its own array.
        /// </summary>
        public PlayerVitalsSnapshot WithKey(PlayerKey key) =>
            new PlayerVitalsSnapshot(
                key,
                Revision,
                Health,
                Air,
                Food,
                Stamina,
                Sleep,
                Temperature,
                Wetness,
                TargetTemperature,
                FluDuration,
                FluOnset,
                SicknessDuration,
                FireDuration,
                Sleeping,
                CauseOfDeath,
                m_satiation,
                Position,
                SleepStartTime,
                SleepElapsed,
                AllowManualWake,
                ForcedSleep,
                Level,
                FreezeProgress,
                FreezeStage);

        /// <summary>
        /// Produces an identical state under a new revision; all fields but the revision are
        /// carried over.
        /// </summary>
        public PlayerVitalsSnapshot WithRevision(uint revision) =>
            new PlayerVitalsSnapshot(
                Key,
                revision,
                Health,
                Air,
                Food,
                Stamina,
                Sleep,
                Temperature,
                Wetness,
                TargetTemperature,
                FluDuration,
                FluOnset,
                SicknessDuration,
                FireDuration,
                Sleeping,
                CauseOfDeath,
                m_satiation,
                Position,
                SleepStartTime,
                SleepElapsed,
                AllowManualWake,
                ForcedSleep,
                Level,
                FreezeProgress,
                FreezeStage);

        /// <summary>
        /// Setting health to 0 or below flips Dead on the result. That also changes the Dead value
        /// fed into SleepState.
        /// </summary>
        public PlayerVitalsSnapshot WithHealth(float health) =>
            new PlayerVitalsSnapshot(
                Key,
                Revision,
                health,
                Air,
                Food,
                Stamina,
                Sleep,
                Temperature,
                Wetness,
                TargetTemperature,
                FluDuration,
                FluOnset,
                SicknessDuration,
                FireDuration,
                Sleeping,
                CauseOfDeath,
                m_satiation,
                Position,
                SleepStartTime,
                SleepElapsed,
                AllowManualWake,
                ForcedSleep,
                Level,
                FreezeProgress,
                FreezeStage);
        /// <summary>
        /// Null and empty input both yield an empty array. Any other input gets a new array of the
        /// same count, filled element by element in the same order.
        /// </summary>
        private static PlayerSatiation[] CopySatiation(IReadOnlyList<PlayerSatiation> source)
        {
            if (source == null || source.Count == 0)
            {
                return Array.Empty<PlayerSatiation>();
            }

            var copy = new PlayerSatiation[source.Count];
            for (int index = 0; index < copy.Length; index++)
            {
                copy[index] = source[index];
            }

            return copy;
        }

        /// <summary>
        /// Covers every float field, the double sleep start time and the three position axes.
        /// FreezeStage is an unsigned integer and the flags are booleans, so they need no test.
        /// </summary>
        public bool IsFinite =>
            IsFiniteValue(Health)
            && IsFiniteValue(Air)
            && IsFiniteValue(Food)
            && IsFiniteValue(Stamina)
            && IsFiniteValue(Sleep)
            && IsFiniteValue(Temperature)
            && IsFiniteValue(Wetness)
            && IsFiniteValue(TargetTemperature)
            && IsFiniteValue(FluDuration)
            && IsFiniteValue(FluOnset)
            && IsFiniteValue(SicknessDuration)
            && IsFiniteValue(FireDuration)
            && IsFiniteDouble(SleepStartTime)
            && IsFiniteValue(SleepElapsed)
            && IsFiniteValue(Level)
            && IsFiniteValue(FreezeProgress)
            && IsFiniteValue(Position.X)
            && IsFiniteValue(Position.Y)
            && IsFiniteValue(Position.Z);

        /// <summary>
        /// Public and static so the effect and vital-event snapshots can share the same finiteness
        /// test.
        /// </summary>
        public static bool IsFiniteValue(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public static bool IsFiniteDouble(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Checks run in this order: key, revision, finiteness, per-field ranges, freeze stage,
        /// freeze and temperature agreement, sleep state, cause length, then satiation entries.
        /// Only the first failure is reported.
        /// </summary>
        public bool TryValidate(out string reason)
        {
            reason = null;

            if (!Key.IsValid)
            {
                // The slot range 0..3 appears only in this message; the actual rule lives in
                // Key.IsValid.
                reason = "玩家键 " + Key + " 非法（clientId >= 0、槽位 0.."
                    + 3 + "）";
                return false;
            }

            if (Revision == 0)
            {
                reason = "玩家键 " + Key + " 的 revision = 0（必须 > 0）";
                return false;
            }

            // This must come before the ranges. The TargetTemperature bounds and the freeze
            // comparisons below use plain comparisons, which a NaN would pass.
            if (!IsFinite)
            {
                reason = "玩家键 " + Key + " 的状态含 NaN/Inf";
                return false;
            }

            // Health, air, food, stamina, sleep, wetness and freeze progress are fractions 0..1
            // with both ends inclusive. Temperature uses its own 0..24 scale.
            if (!InRange(Health, 0f, 1f)) { return Fail("health", Health, "0..1", out reason); }
            if (!InRange(Air, 0f, 1f)) { return Fail("air", Air, "0..1", out reason); }
            if (!InRange(Food, 0f, 1f)) { return Fail("food", Food, "0..1", out reason); }
            if (!InRange(Stamina, 0f, 1f)) { return Fail("stamina", Stamina, "0..1", out reason); }
            if (!InRange(Sleep, 0f, 1f)) { return Fail("sleep", Sleep, "0..1", out reason); }
            if (!InRange(Temperature, 0f, 24f)) { return Fail("temperature", Temperature, "0..24", out reason); }
            if (!InRange(Wetness, 0f, 1f)) { return Fail("wetness", Wetness, "0..1", out reason); }
            // The target temperature is allowed the much wider band of -100..100, unlike the
            // current temperature's 0..24.
            if (TargetTemperature < -100f || TargetTemperature > 100f) { return Fail("target_temperature", TargetTemperature, "-100..100", out reason); }
            if (!InRange(FluDuration, 0f, PlayerVitalsLimits.MaxConditionSeconds)) { return Fail("flu_duration", FluDuration, "0.." + PlayerVitalsLimits.MaxConditionSeconds, out reason); }
            if (!InRange(FluOnset, 0f, PlayerVitalsLimits.MaxConditionSeconds)) { return Fail("flu_onset", FluOnset, "0.." + PlayerVitalsLimits.MaxConditionSeconds, out reason); }
            if (!InRange(SicknessDuration, 0f, PlayerVitalsLimits.MaxConditionSeconds)) { return Fail("sickness_duration", SicknessDuration, "0.." + PlayerVitalsLimits.MaxConditionSeconds, out reason); }
            if (!InRange(FireDuration, 0f, PlayerVitalsLimits.MaxConditionSeconds)) { return Fail("fire_duration", FireDuration, "0.." + PlayerVitalsLimits.MaxConditionSeconds, out reason); }
            // Condition timers and level share upper bounds taken from PlayerVitalsLimits.
            if (!InRange(Level, 0f, PlayerVitalsLimits.MaxLevel)) { return Fail("level", Level, "0.." + PlayerVitalsLimits.MaxLevel, out reason); }
            if (!InRange(FreezeProgress, 0f, 1f)) { return Fail("freeze_progress", FreezeProgress, "0..1", out reason); }
            // FreezeStage is unsigned, so only the upper bound needs checking.
            if (FreezeStage > PlayerVitalsLimits.MaxFreezeStage)
            {
                reason = "玩家键 " + Key + " 的 freeze_stage = " + FreezeStage + " 越界（合法 0.." + PlayerVitalsLimits.MaxFreezeStage + "）";
                return false;
            }

            // 冰冻是体温的派生量：引擎口径 IceFactor = saturate(1 - temperature / 6)。
            if (FreezeProgress > 0.001f && FreezeStage < 2)
            {
                // Any progress above the 0.001 tolerance needs stage 2 or higher. For example,
                // progress 0.5 with stage 1 fails, while progress 0.0005 with stage 0 passes.
                reason = "玩家键 " + Key + " 的 freeze_progress = " + FreezeProgress.ToString("0.###")
                    + " 但 freeze_stage = " + FreezeStage + "（进度 > 0 必须处于 cold 及以下阶段）";
                return false;
            }

            // At 6 degrees the formula gives 1 - 6/6 = 0. From there up to 24 the expected
            // progress is zero, so for example temperature 8 with progress 0.002 fails.
            if (InRange(Temperature, 0f, 24f) && Temperature >= 6f)
            {
                // 温度已回正常带，引擎口径 IceFactor 为 0。
                if (FreezeProgress > 0.001f)
                {
                    reason = "玩家键 " + Key + " 的 temperature = " + Temperature.ToString("0.###")
                        + " >= 6 但 freeze_progress = " + FreezeProgress.ToString("0.###")
                        + "（引擎 IceFactor 此时必为 0）";
                    return false;
                }
            }
            else if (InRange(Temperature, 0f, 24f) && FreezeProgress > 0f)
            {
                // For example, temperature 3 gives 1 - 3/6 = 0.5, so progress must lie within
                // 0.001 of 0.5. Temperature 0 requires about 1. Zero progress skips this branch,
                // so a cold temperature with progress 0 still passes.
                float engineFactor = MathUtils.Saturate(1f - Temperature / 6f);
                if (System.Math.Abs(engineFactor - FreezeProgress) > 0.001f)
                {
                    reason = "玩家键 " + Key + " 的 freeze_progress = " + FreezeProgress.ToString("0.###")
                        + " 与 temperature = " + Temperature.ToString("0.###")
                        + " 的引擎口径 " + engineFactor.ToString("0.###") + " 不一致";
                    return false;
                }
            }

            // Sleep rules are checked by PlayerSleepState itself; its message is prefixed with the
            // key.
            if (!SleepState.TryValidate(out string sleepReason))
            {
                reason = "玩家键 " + Key + " 的睡眠状态非法：" + sleepReason;
                return false;
            }

            if (CauseOfDeath.Length > PlayerVitalsLimits.MaxCauseLength)
            {
                reason = "玩家键 " + Key + " 的死因长度 " + CauseOfDeath.Length
                    + " 超过上限 " + PlayerVitalsLimits.MaxCauseLength;
                return false;
            }

            // Null arises only in a default struct, which has no entries to check.
            if (m_satiation != null)
            {
                if (m_satiation.Length > PlayerVitalsLimits.MaxSatiationEntries)
                {
                    reason = "玩家键 " + Key + " 的 satiation 条数 " + m_satiation.Length
                        + " 超过上限 " + PlayerVitalsLimits.MaxSatiationEntries;
                    return false;
                }

                for (int index = 0; index < m_satiation.Length; index++)
                {
                    var item = m_satiation[index];
                    // Contents is an identifier that must be positive; 0 or below fails.
                    if (item.Contents <= 0)
                    {
                        reason = "玩家键 " + Key + " 的 satiation[" + index + "] contents = "
                            + item.Contents + "（必须 > 0）";
                        return false;
                    }

                    // The lower bound is 0.0001, so a value of exactly 0 fails even though the
                    // message shows 0..1000.
                    if (!InRange(item.Value, 0.0001f, 1000f))
                    {
                        reason = "玩家键 " + Key + " 的 satiation[" + index + "] value = "
                            + item.Value.ToString("0.###") + "（合法 0..1000）";
                        return false;
                    }

                    // The pairwise duplicate scan is quadratic, but the length was capped just
                    // above, so it stays small.
                    for (int other = index + 1; other < m_satiation.Length; other++)
                    {
                        if (m_satiation[other].Contents == item.Contents)
                        {
                            reason = "玩家键 " + Key + " 的 satiation 有重复 contents="
                                + item.Contents;
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Always returns false, so callers can write `return Fail(...)`. The value is printed with
        /// up to four decimals.
        /// </summary>
        private bool Fail(string field, float value, string range, out string reason)
        {
            reason = "玩家键 " + Key + " 的 " + field + " = " + value.ToString("0.####")
                + " 越界（合法 " + range + "）";
            return false;
        }

        private static bool InRange(float value, float min, float max)
        {
            return value >= min && value <= max;
        }

        /// <summary>
        /// 本帧与上一帧相比，是否有值得同步的变化。
        ///
        /// <para>
        /// 死亡、睡眠状态按值比较；连续量按阈值比较（病程计时器用较粗的阈值）；
        /// 死因与饱腹条目也参与比较。
        /// </para>
        /// </summary>
        public bool HasMeaningfulChangeFrom(in PlayerVitalsSnapshot previous)
        {
            // Callers that do not need the field name use this overload.
            return HasMeaningfulChangeFrom(in previous, out _);
        }

        /// <inheritdoc cref="HasMeaningfulChangeFrom(in PlayerVitalsSnapshot)"/>
        /// <param name="what">命中判据时返回字段名（诊断/调试用，未命中为 null）。</param>
        public bool HasMeaningfulChangeFrom(in PlayerVitalsSnapshot previous, out string what)
        {
            // Stays null when nothing differs.
            what = null;

            // Discrete flags are compared before the continuous values, and the first hit decides
            // the reported name. A death that also changes health is reported as "dead".
            if (Dead != previous.Dead)
            {
                what = "dead";
                return true;
            }

            if (Sleeping != previous.Sleeping)
            {
                what = "sleeping";
                return true;
            }

            // The forced flag and episode start time are compared only while asleep. When awake,
            // differences in them never trigger a sync on their own.
            if (Sleeping)
            {
                if (ForcedSleep != previous.ForcedSleep)
                {
                    what = "sleep_forced";
                    return true;
                }
                if (SleepStartTime != previous.SleepStartTime)
                {
                    what = "sleep_episode";
                    return true;
                }
            }

            // For example, health 0.5 to 0.5008 is not a change, but 0.5 to 0.502 is.
            const float stateEpsilon = 0.001f;
            if (Changed(Health, previous.Health, stateEpsilon)) { what = "health"; return true; }
            if (Changed(Air, previous.Air, stateEpsilon)) { what = "air"; return true; }
            if (Changed(Food, previous.Food, stateEpsilon)) { what = "food"; return true; }
            if (Changed(Stamina, previous.Stamina, stateEpsilon)) { what = "stamina"; return true; }
            if (Changed(Sleep, previous.Sleep, stateEpsilon)) { what = "sleep"; return true; }
            if (Changed(Temperature, previous.Temperature, stateEpsilon)) { what = "temperature"; return true; }
            if (Changed(Wetness, previous.Wetness, stateEpsilon)) { what = "wetness"; return true; }
            if (Changed(TargetTemperature, previous.TargetTemperature, stateEpsilon)) { what = "target_temperature"; return true; }
            // 倒计时字段用较粗的阈值。
            const float probeEpsilon = 0.01f;
            // Timers use 0.01, so a countdown from 10.000 to 9.995 is not reported until it drifts
            // more than 0.01. Level and freeze progress go back to the finer threshold.
            if (Changed(FluDuration, previous.FluDuration, probeEpsilon)) { what = "flu_duration"; return true; }
            if (Changed(FluOnset, previous.FluOnset, probeEpsilon)) { what = "flu_onset"; return true; }
            if (Changed(SicknessDuration, previous.SicknessDuration, probeEpsilon)) { what = "sickness_duration"; return true; }
            if (Changed(FireDuration, previous.FireDuration, probeEpsilon)) { what = "fire_duration"; return true; }
            if (Changed(Level, previous.Level, stateEpsilon)) { what = "level"; return true; }
            if (Changed(FreezeProgress, previous.FreezeProgress, stateEpsilon)) { what = "freeze_progress"; return true; }
            // The stage is an integer, so any difference counts.
            if (FreezeStage != previous.FreezeStage) { what = "freeze_stage"; return true; }
            // Ordinal comparison, so even a change in letter case counts as a change.
            if (!string.Equals(CauseOfDeath, previous.CauseOfDeath, StringComparison.Ordinal)) { what = "cause_of_death"; return true; }
            if (!SatiationEquals(m_satiation, previous.m_satiation)) { what = "satiation"; return true; }

            return false;
        }

        /// <summary>
        /// The difference must strictly exceed epsilon; a delta exactly equal to it is no change. A
        /// NaN difference compares false and so never counts as a change.
        /// </summary>
        private static bool Changed(float left, float right, float epsilon)
        {
            return Math.Abs(left - right) > epsilon;
        }

        /// <summary>
        /// Null and empty are treated alike. The comparison is order-sensitive, so the same entries
        /// in a different order count as unequal. Values match within 0.001.
        /// </summary>
        private static bool SatiationEquals(PlayerSatiation[] left, PlayerSatiation[] right)
        {
            int leftLen = left != null ? left.Length : 0;
            int rightLen = right != null ? right.Length : 0;
            if (leftLen != rightLen)
            {
                return false;
            }
            if (leftLen == 0)
            {
                return true;
            }
            for (int index = 0; index < leftLen; index++)
            {
                if (left[index].Contents != right[index].Contents)
                {
                    return false;
                }
                if (Math.Abs(left[index].Value - right[index].Value) > 0.001f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A compact debug line; for example, " DEAD" appears when health is 0 or below, and freeze
        /// prints as progress/stage.
        /// </summary>
        public override string ToString()
        {
            return Key + " rev=" + Revision
                + " hp=" + Health.ToString("0.###") + (Dead ? " DEAD" : "")
                + " air=" + Air.ToString("0.###")
                + " food=" + Food.ToString("0.##")
                + " stam=" + Stamina.ToString("0.##")
                + " sleep=" + Sleep.ToString("0.##")
                + " temp=" + Temperature.ToString("0.#")
                + " wet=" + Wetness.ToString("0.##")
                + " freeze=" + FreezeProgress.ToString("0.###") + "/" + FreezeStage
                + (Sleeping ? " sleeping" : "");
        }
    }
}
