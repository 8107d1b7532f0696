/*
 * Turns a player's temperature into a freeze progress in 0..1 and one of five stages. It also
 * reconciles the freeze fields the host sends with that temperature. Every Try method first
 * rejects non-finite input through IsFinite. TryCapture runs TryProgress and TryStage on the same
 * temperature. TryResolve checks the host fields, uses them when present, and otherwise falls back
 * to TryCapture.
 */
using Engine;

namespace LanriZo.Net;

/// <summary>
/// 玩家冻结状态的判定：从温度算出冻结进度（0..1）与冻结阶段，以及把主机发来的
/// 冻结字段与温度归一成本地使用的进度 / 阶段。
/// </summary>
public static class PlayerFreezePolicy
{
    /// <summary>冻结进度的温度跨度：温度 0 时进度为 1，温度达到此值时进度为 0。</summary>
    public const float IceTemperatureSpan = 6.0f;

    /// <summary><c>None</c>——不冷。</summary>
    public const uint StageNone = 0;

    /// <summary><c>Chilly</c>——稍冷（6 到 8 度之间）。</summary>
    public const uint StageChilly = 1;

    /// <summary><c>Cold</c>——冷（3 到 6 度之间）。</summary>
    public const uint StageCold = 2;

    /// <summary><c>Hypothermia</c>——低体温（0 到 3 度之间）。</summary>
    public const uint StageHypothermia = 3;

    /// <summary><c>Frozen</c>——冻结（0 度及以下）。</summary>
    public const uint StageFrozen = 4;

    /// <summary>判定一个数值是不是"有限数"（既不是 <c>NaN</c> 也不是无穷）。</summary>
    public static bool IsFinite(float value)
    {
        // NaN and both infinities are the only values rejected; every other float, negative ones
        // included, counts as finite.
        return !(float.IsNaN(value) || float.IsInfinity(value));
    }

    /// <summary>
    /// 从温度算出冻结的 0..1 进度。
    /// <paramref name="temperature"/> 不是有限数 → <c>false</c>。
    /// </summary>
    public static bool TryProgress(float temperature, out float progress)
    {
        progress = 0.0f;
        if (!IsFinite(temperature))
        {
            return false;
        }
        // Progress falls linearly from 1 at temperature 0 to 0 at 6 and is clamped: 3 gives 1 -
        // 3/6 = 0.5, -2 gives 1.33 clamped to 1, and 9 gives -0.5 clamped to 0.
        progress = MathUtils.Saturate(1.0f - (temperature / PlayerFreezePolicy.IceTemperatureSpan));
        return true;
    }

    /// <summary>
    /// 从温度算出当前冻结阶段。
    /// <paramref name="temperature"/> 不是有限数 → <c>false</c>。
    /// </summary>
    public static bool TryStage(float temperature, out uint stage)
    {
        stage = 0;
        if (!IsFinite(temperature))
        {
            return false;
        }
        // Thresholds are checked from coldest upward and each band's upper bound is exclusive, so
        // exactly 3.0 is Cold, 6.0 is Chilly and 8.0 is None; between 6 and 8 the stage is Chilly
        // while TryProgress already gives 0.
        if (temperature <= 0.0f)
        {
            stage = StageFrozen;
        }
        else if (temperature < 3.0f)
        {
            stage = StageHypothermia;
        }
        else if (temperature < 6.0f)
        {
            stage = StageCold;
        }
        else if (temperature < 8.0f)
        {
            stage = StageChilly;
        }
        else
        {
            stage = StageNone;
        }
        return true;
    }

    /// <summary>同时算出 <see cref="TryProgress"/> 与 <see cref="TryStage"/> 的结果。</summary>
    public static bool TryCapture(float temperature, out float progress, out uint stage)
    {
        progress = 0.0f;
        stage = StageNone;
        // When progress fails the stage stays None; both calls share the same finiteness check, so
        // TryStage is reached only with a finite temperature.
        if (!TryProgress(temperature, out progress))
        {
            return false;
        }
        return TryStage(temperature, out stage);
    }

    /// <summary>把冻结阶段转成稳定的短词；未知阶段返回 <c>false</c>。</summary>
    public static bool TryDescribeStage(uint stage, out string name)
    {
        switch (stage)
        {
            case StageNone:
                name = "none";
                return true;
            case StageChilly:
                name = "chilly";
                return true;
            case StageCold:
                name = "cold";
                return true;
            case StageHypothermia:
                name = "hypothermia";
                return true;
            case StageFrozen:
                name = "frozen";
                return true;
            default:
                name = null;
                return false;
        }
    }

    /// <summary>
    /// 归一主机发来的冻结字段。
    /// <list type="number">
    ///   <item>主机携带了冻结字段（阶段非 <c>None</c> 或进度 &gt; 0）→ 直接采用，但进度 &gt; 0
    ///   时阶段必须至少为 cold。</item>
    ///   <item>没有携带冻结字段且温度 ≥ <see cref="IceTemperatureSpan"/> → 不冷。</item>
    ///   <item>没有携带冻结字段且温度更低 → <paramref name="legacy"/> = <c>true</c>，
    ///   由温度本地推算。</item>
    /// </list>
    /// </summary>
    public static bool TryResolve(float freezeProgress,
                                  uint freezeStage,
                                  float temperature,
                                  out float progress,
                                  out uint stage,
                                  out bool legacy,
                                  out string error)
    {
        progress = 0.0f;
        stage = 0;
        legacy = false;
        error = null;
        if (!IsFinite(freezeProgress))
        {
            error = "freeze_progress 不是有限数（" + freezeProgress.ToString() + "）";
            return false;
        }
        if (freezeProgress < 0.0f || freezeProgress > 1.0f)
        {
            error = "freeze_progress = " + freezeProgress.ToString("0.###") + " 越界（0..1）";
            return false;
        }
        if (freezeStage > StageFrozen)
        {
            error = "freeze_stage = " + freezeStage.ToString() + " 越界（0.." + StageFrozen.ToString() + "）";
            return false;
        }
        // Fields count as sent when either one is nonzero; stage Chilly with progress 0 is taken
        // as is, but progress 0.4 with stage None or Chilly fails below, since nonzero progress
        // needs stage Cold or higher.
        if (freezeStage != StageNone || freezeProgress > 0.0f)
        {
            progress = freezeProgress;
            stage = freezeStage;
            if (freezeProgress > 0.0f && stage < StageCold)
            {
                error = "freeze_progress = " + freezeProgress.ToString("0.###") + " 但 freeze_stage = " + stage.ToString()
                    + "（进度 > 0 必须处于 cold 及以下阶段）";
                return false;
            }
            return true;
        }
        // Temperature is checked only on this fallback path, so a NaN temperature passes whenever
        // the host sent freeze fields.
        if (!IsFinite(temperature))
        {
            error = "主机没有携带冻结字段，且 temperature 不是有限数（无法判定是否不冷）";
            return false;
        }
        // At 6 or above the defaults set at the top stand: progress 0, stage None, legacy false.
        if (temperature >= PlayerFreezePolicy.IceTemperatureSpan)
        {
            return true;
        }
        // Temperature is below 6 here, so the computed progress is above 0 and the stage is Cold,
        // Hypothermia or Frozen.
        legacy = true;
        return TryCapture(temperature, out progress, out stage);
    }
}
