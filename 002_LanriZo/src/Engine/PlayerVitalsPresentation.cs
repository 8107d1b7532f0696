/*
 * Turns replicated player vitals into bounded HUD values and smooths them frame by frame.
 * PlayerVitalsPresentation rejects non-finite input, clamps health and food to [0, 1], picks one
 * of seven temperature icons from the target temperature, and derives an ice factor.
 * PlayerHurtFeedback decays and adds to the red-screen factor and counts health-bar flashes.
 * PlayerPresentationInterpolator eases a shown value toward a target without overshoot and faster
 * than MaxRate. PlayerVitalsHudValues carries the result. Non-finite input is refused or reset to
 * zero rather than passed on.
 */
using System;
using Engine;

namespace LanriZo.Engine
{
    /// <summary>
    /// HUD 生命 / 饥饿 / 体温的客户端镜像：把远端复制来的目标量变成有限且有边界的视觉值。
    /// </summary>
    public static class PlayerVitalsPresentation
    {
        public const int TemperatureTextureCount = 7;
        /// <summary>
        /// The temperature bar is always drawn full; temperature is shown through the icon index
        /// and the ice factor instead.
        /// </summary>
        public const float TemperatureBarValue = 1f;

        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Bands use strict greater-than: 22 gives 5, 22.1 gives 6, and anything at or below 2
        /// (including negatives) gives 0. NaN or infinity gives -1.
        /// </summary>
        public static int TemperatureTextureIndex(float targetTemperature)
        {
            if (!IsFinite(targetTemperature))
                return -1;
            if (targetTemperature > 22f) return 6;
            if (targetTemperature > 18f) return 5;
            if (targetTemperature > 14f) return 4;
            if (targetTemperature > 10f) return 3;
            if (targetTemperature > 6f) return 2;
            if (targetTemperature > 2f) return 1;
            return 0;
        }

        /// <summary>
        /// Indices outside 0..6, such as the -1 returned for non-finite input, give null.
        /// </summary>
        public static string? TemperatureTextureName(int textureIndex)
            => textureIndex >= 0 && textureIndex < TemperatureTextureCount
                ? "Textures/Atlas/Temperature" + textureIndex
                : null;

        public static bool TryIceFactor(float temperature, out float iceFactor)
        {
            iceFactor = 0f;
            if (!IsFinite(temperature))
                return false;
            // Linear from 1 at 0 degrees to 0 at 6 degrees, then clamped: 3 gives 0.5, -4 gives 1,
            // and 9 gives 0.
            iceFactor = MathUtils.Saturate(1f - temperature / 6f);
            return true;
        }

        public static bool TryCreate(
            float health,
            float food,
            float temperature,
            float targetTemperature,
            bool dead,
            out PlayerVitalsHudValues values)
        {
            values = default;
            if (!IsFinite(health) || !IsFinite(food) || !IsFinite(temperature) || !IsFinite(targetTemperature))
                return false;
            // The icon follows the target temperature, while the ice factor follows the current
            // temperature.
            int textureIndex = TemperatureTextureIndex(targetTemperature);
            if (textureIndex < 0 || !TryIceFactor(temperature, out float iceFactor))
                return false;
            // A dead player's health bar is forced to 0 whatever health value is passed.
            values = new PlayerVitalsHudValues(
                dead ? 0f : MathUtils.Saturate(health),
                MathUtils.Saturate(food),
                TemperatureBarValue,
                textureIndex,
                iceFactor);
            return true;
        }

        /// <summary>和 <see cref="TryCreate"/> 相同，但冰冻系数直接取冻伤进度。</summary>
        /// <param name="freezeProgress">冻伤进度，必须落在 [0, 1]，否则返回 false。</param>
        public static bool TryCreateWithFreeze(
            float health,
            float food,
            float temperature,
            float targetTemperature,
            float freezeProgress,
            bool dead,
            out PlayerVitalsHudValues values)
        {
            values = default;
            if (!IsFinite(health) || !IsFinite(food) || !IsFinite(temperature) || !IsFinite(targetTemperature)
                || !IsFinite(freezeProgress))
                return false;
            // An out-of-range freeze progress is refused instead of clamped.
            if (freezeProgress < 0f || freezeProgress > 1f)
                return false;
            int textureIndex = TemperatureTextureIndex(targetTemperature);
            if (textureIndex < 0)
                return false;
            values = new PlayerVitalsHudValues(
                dead ? 0f : MathUtils.Saturate(health),
                MathUtils.Saturate(food),
                TemperatureBarValue,
                textureIndex,
                freezeProgress);
            return true;
        }
    }

    /// <summary>
    /// 受伤反馈的数学：红屏系数的衰减与累加，以及生命条闪烁次数。
    /// </summary>
    public static class PlayerHurtFeedback
    {
        public const float RedoutCutoff = 0.01f;
        public const float RedFactorPerHealth = 4f;
        public const float FlashStrengthPerHealth = 30f;
        public const int MaxHealthBarFlash = 10;

        public static float Decay(float factor, float dt)
        {
            if (!PlayerVitalsPresentation.IsFinite(factor) || !PlayerVitalsPresentation.IsFinite(dt))
                return 0f;
            // A factor at or below the cutoff snaps to 0; otherwise it shrinks by 0.2 per second
            // of dt. For example, 1 over dt 0.5 gives about 0.447.
            return factor > RedoutCutoff ? factor * MathUtils.Pow(0.2f, dt) : 0f;
        }

        public static float AddDamage(float factor, float healthLoss)
        {
            if (!PlayerVitalsPresentation.IsFinite(factor))
                factor = 0f;
            // The negated comparison also catches NaN, along with zero and negative losses. For
            // example, factor 0.1 with a loss of 0.25 becomes 1.1.
            if (!(healthLoss > 0f) || !PlayerVitalsPresentation.IsFinite(healthLoss))
                return factor;
            return factor + RedFactorPerHealth * healthLoss;
        }

        public static int FlashCount(float healthLoss)
        {
            if (!(healthLoss > 0f) || !PlayerVitalsPresentation.IsFinite(healthLoss))
                return 0;
            // The cap is tested before the int cast, so a huge loss cannot overflow the
            // conversion. A loss of 0.25 gives 7 flashes; a loss of 0.5 gives 15, which is capped
            // at 10.
            if (healthLoss * FlashStrengthPerHealth >= MaxHealthBarFlash)
                return MaxHealthBarFlash;
            int count = (int)(healthLoss * FlashStrengthPerHealth);
            if (count < 0) return 0;
            return count <= MaxHealthBarFlash ? count : MaxHealthBarFlash;
        }
    }

    /// <summary>
    /// 有限时间常数的一阶低通。速率上限保证每帧增量永远不超过 <c>MaxRate * dt</c>，
    /// 且永远不会越过目标。
    /// </summary>
    public sealed class PlayerPresentationInterpolator
    {
        public const float DefaultTimeConstant = 0.2f;
        public const float DefaultMaxRate = 3f;
        public const float SnapEpsilon = 0.002f;

        /// <summary>
        /// An unprimed interpolator jumps straight to the next valid target instead of easing
        /// toward it.
        /// </summary>
        private float m_value;
        private bool m_primed;

        public PlayerPresentationInterpolator()
            : this(DefaultTimeConstant, DefaultMaxRate)
        {
        }

        public PlayerPresentationInterpolator(float timeConstant, float maxRate)
        {
            if (!PlayerVitalsPresentation.IsFinite(timeConstant) || timeConstant <= 0f)
                throw new ArgumentOutOfRangeException(nameof(timeConstant), "时间常数必须是有限正数（收到 " + timeConstant + "）");
            if (!PlayerVitalsPresentation.IsFinite(maxRate) || maxRate <= 0f)
                throw new ArgumentOutOfRangeException(nameof(maxRate), "最大速率必须是有限正数（收到 " + maxRate + "）");
            TimeConstant = timeConstant;
            MaxRate = maxRate;
        }

        public float TimeConstant { get; }
        public float MaxRate { get; }

        public float Value => m_value;

        /// <summary>是否已被至少一个有限样本 prime。任何非法输入下它都保持不变。</summary>
        public bool Primed => m_primed;

        /// <summary>丢弃已展示的值。下一次 prime 会直接到位，而不是从旧角色身上滑过去。</summary>
        public void Reset()
        {
            m_value = 0f;
            m_primed = false;
        }

        /// <summary>
        /// 立即采用一份目标值。非有限值与 <see cref="TryAdvance"/>
        /// 一样**不会**污染状态、也不会 prime。
        /// </summary>
        public bool TrySetImmediate(float value, out string? error)
        {
            error = null;
            if (!PlayerVitalsPresentation.IsFinite(value))
            {
                error = "目标值不是有限数（" + value + "）";
                return false;
            }
            m_value = value;
            m_primed = true;
            return true;
        }

        /// <summary>
        /// 推进一帧。非有限目标或非法 <paramref name="dt"/> 返回 false，且**不会**污染状态或吸附。
        /// </summary>
        public bool TryAdvance(float target, float dt, out float value, out string? error)
        {
            value = m_value;
            error = null;
            if (!PlayerVitalsPresentation.IsFinite(target))
            {
                error = "目标值不是有限数（" + target + "）";
                return false;
            }
            if (!PlayerVitalsPresentation.IsFinite(dt) || dt < 0f)
            {
                error = "帧时长非法（" + dt + "）";
                return false;
            }

            // The first valid sample, or a stored value that became non-finite, is taken as-is.
            if (!m_primed || !PlayerVitalsPresentation.IsFinite(m_value))
            {
                m_value = target;
                m_primed = true;
                value = m_value;
                return true;
            }

            float remaining = target - m_value;
            // Gaps of 0.002 or less snap exactly onto the target.
            if (Math.Abs(remaining) <= SnapEpsilon)
            {
                m_value = target;
                value = m_value;
                return true;
            }
            // A zero dt is valid but moves nothing.
            if (dt <= 0f)
            {
                value = m_value;
                return true;
            }

            // Exponential approach, capped by rate. With dt 0.016 and tau 0.2, alpha is about
            // 0.077, so a gap of 1 asks for 0.077; maxStep is 3 × 0.016 = 0.048, and the step is
            // capped to 0.048.
            float alpha = 1f - MathUtils.Exp(-dt / TimeConstant);
            float step = remaining * alpha;
            float maxStep = MaxRate * dt;
            if (step > maxStep) step = maxStep;
            else if (step < -maxStep) step = -maxStep;
            // 严格单调向目标：绝不越过或回弹。极小但非零的差距也会走完——
            // 吸附只在 SnapEpsilon 以内。
            if (remaining > 0f)
            {
                // A very small dt can make alpha round to 0; the step is then forced to
                // min(remaining, maxStep) so the value still moves.
                if (step <= 0f) step = Math.Min(remaining, maxStep);
                if (step > remaining) step = remaining;
            }
            else
            {
                if (step >= 0f) step = Math.Max(remaining, -maxStep);
                if (step < remaining) step = remaining;
            }
            m_value += step;
            value = m_value;
            return true;
        }

        public string Describe()
            => "value=" + m_value.ToString("F4") + (m_primed ? "" : "(unprimed)") +
               " tau=" + TimeConstant.ToString("0.##") + " maxRate=" + MaxRate.ToString("0.##");
    }

    /// <summary>HUD 要绘制的生命条、饥饿条、体温条、体温图标序号与冰冻系数。</summary>
    public readonly struct PlayerVitalsHudValues
    {
        /// <summary>
        /// Performs no validation of its own; TryCreate and TryCreateWithFreeze are the paths that
        /// clamp and check the values.
        /// </summary>
        public PlayerVitalsHudValues(
            float healthBarValue,
            float foodBarValue,
            float temperatureBarValue,
            int temperatureTextureIndex,
            float iceFactor)
        {
            HealthBarValue = healthBarValue;
            FoodBarValue = foodBarValue;
            TemperatureBarValue = temperatureBarValue;
            TemperatureTextureIndex = temperatureTextureIndex;
            IceFactor = iceFactor;
        }

        public float HealthBarValue { get; }
        public float FoodBarValue { get; }
        public float TemperatureBarValue { get; }
        public int TemperatureTextureIndex { get; }
        public string? TemperatureTextureName => PlayerVitalsPresentation.TemperatureTextureName(TemperatureTextureIndex);
        public float IceFactor { get; }

        public string Describe()
            => "hud{health=" + HealthBarValue.ToString("F3") +
               " food=" + FoodBarValue.ToString("F3") +
               " temperatureBar=" + TemperatureBarValue.ToString("F2") +
               " tempTexture=" + TemperatureTextureIndex +
               " ice=" + IceFactor.ToString("F3") + "}";
    }
}
