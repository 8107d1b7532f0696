/*
 * Holds one player effect event (cough, sneeze, nausea, puke, ignite, extinguish) as an immutable
 * value and checks it before it is replayed. TryValidate runs its checks in a fixed order and
 * reports only the first failure. The order is key, sequence, kind, finiteness, host-time sign,
 * strength range, then sound length. PlayerEffectPolicy holds the per-kind rules every side
 * shares: whether a kind is known, its lifetime, which replay channels it uses (creature sound,
 * overlay, particles) and its log name. Finiteness is tested with the static helpers on
 * PlayerVitalsSnapshot.
 */
using Engine;
using LanriZo.Players;

namespace LanriZo.Net
{
    /// <summary>
    /// 玩家表现事件（咳嗽、打喷嚏、恶心、呕吐、着火、熄火）的领域值。
    ///
    /// <para>
    /// 仅携带用来重放表现的字段：种类、坐标、主机时刻、强度与音效名。
    /// </para>
    ///
    /// <para>
    /// 本类型只承载并验证领域值，不读写任何引擎单例，也不派发表现。
    /// </para>
    /// </summary>
    public readonly struct PlayerEffectEventSnapshot
    {
        /// <summary>
        /// The constructor turns a null sound into an empty string. A default-constructed struct
        /// still leaves this field null, so Sound coalesces it again.
        /// </summary>
        private readonly string m_sound;

        public PlayerEffectEventSnapshot(
            PlayerKey key,
            uint sequence,
            PlayerEffectKind kind,
            Vector3 position,
            double hostTime,
            float strength,
            string sound)
        {
            Key = key;
            Sequence = sequence;
            Kind = kind;
            Position = position;
            HostTime = hostTime;
            Strength = strength;
            // Coalescing here lets TryValidate and Describe read Sound.Length without a null
            // check.
            m_sound = sound ?? string.Empty;
        }

        public PlayerKey Key { get; }

        /// <summary>0 保留；真实事件从 1 起。</summary>
        public uint Sequence { get; }

        public PlayerEffectKind Kind { get; }

        /// <summary>
        /// 发起端事件出生点的世界坐标，供声音与粒子重放。
        /// 不校验是否落在地形内。
        /// </summary>
        public Vector3 Position { get; }

        /// <summary>发起端记录的主机时刻（秒，必须 >= 0）。</summary>
        public double HostTime { get; }

        /// <summary>事件强度，按种类解释（0..3600）。</summary>
        public float Strength { get; }

        /// <summary>本地音效名，长度 0..64。</summary>
        public string Sound => m_sound ?? string.Empty;

        /// <summary>本包是否认识该种类。</summary>
        public bool IsKnownKind => PlayerEffectPolicy.IsKnown(Kind);

        /// <summary>坐标、主机时刻与强度有限（不校验坐标落在地形内）。</summary>
        public bool IsFinite =>
            PlayerVitalsSnapshot.IsFiniteValue(Position.X)
            && PlayerVitalsSnapshot.IsFiniteValue(Position.Y)
            && PlayerVitalsSnapshot.IsFiniteValue(Position.Z)
            && PlayerVitalsSnapshot.IsFiniteDouble(HostTime)
            && PlayerVitalsSnapshot.IsFiniteValue(Strength);

        /// <summary>结构校验：键合法 + sequence > 0 + 已知种类 + 有限 + 尺寸上限。</summary>
        public bool TryValidate(out string reason)
        {
            // Stays null when validation succeeds; each failure path sets a message naming the
            // key.
            reason = null;

            if (!Key.IsValid)
            {
                reason = "玩家键 " + Key + " 非法";
                return false;
            }

            if (Sequence == 0)
            {
                reason = "玩家键 " + Key + " 的表现事件 sequence = 0（必须 > 0）";
                return false;
            }

            if (!IsKnownKind)
            {
                reason = "玩家键 " + Key + " 的表现事件种类非法：" + (int)Kind;
                return false;
            }

            // This runs before the range checks on purpose. A NaN compares false against every
            // bound, so a NaN host time or strength would pass both range checks below if this
            // check did not come first.
            if (!IsFinite)
            {
                reason = "玩家键 " + Key + " 的表现事件含 NaN/Inf（坐标 / 主机时刻 / 强度）";
                return false;
            }

            // Negative zero also passes here, because -0d < 0d is false.
            if (HostTime < 0d)
            {
                reason = "玩家键 " + Key + " 的表现事件 host_time = " + HostTime
                    + "（必须 >= 0）";
                return false;
            }

            // Both ends are inclusive: a strength of 0 or 3600 passes, while 3600.5 or -0.1 fails.
            // What the number means depends on the kind.
            if (Strength < 0f || Strength > 3600f)
            {
                reason = "玩家键 " + Key + " 的表现事件 strength = "
                    + Strength.ToString("0.###") + " 越界（0.." + 3600f + "）";
                return false;
            }

            // Sound is never null here, so a default struct yields length 0 and passes. The upper
            // bound comes from PlayerVitalsLimits.
            if (Sound.Length > PlayerVitalsLimits.MaxEffectSoundLength)
            {
                reason = "玩家键 " + Key + " 的表现事件音效名长度 " + Sound.Length
                    + " 超过上限 " + PlayerVitalsLimits.MaxEffectSoundLength;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies every field except the key. The sound passed on is the coalesced value, so the
        /// copy never holds a null sound.
        /// </summary>
        public PlayerEffectEventSnapshot WithKey(PlayerKey key) =>
            new PlayerEffectEventSnapshot(
                key,
                Sequence,
                Kind,
                Position,
                HostTime,
                Strength,
                Sound);

        /// <summary>
        /// Builds a one-line log form such as "&lt;key&gt; #5 flu-cough t=12.5 s=1 sound=-". An
        /// empty sound prints as "-", and the numbers keep at most three decimals.
        /// </summary>
        public string Describe()
        {
            return Key
                + " #" + Sequence
                + " " + PlayerEffectPolicy.Describe(Kind)
                + " t=" + HostTime.ToString("0.###")
                + " s=" + Strength.ToString("0.###")
                + " sound=" + (Sound.Length == 0 ? "-" : Sound);
        }
    }

    /// <summary>
    /// 表现事件种类与其生命期的纯派生知识，供各端共用同一套判据。
    /// </summary>
    public static class PlayerEffectPolicy
    {
        /// <summary>sickness-puke 的绿屏时长（秒）。</summary>
        public const float PukeGreenoutSeconds = 0.8f;

        /// <summary>
        /// Tests a numeric range, not a list. Any kind whose integer value lies between FluCough
        /// and FireExtinguish inclusive counts as known, so this depends on the enum's numeric
        /// order.
        /// </summary>
        public static bool IsKnown(PlayerEffectKind kind)
        {
            return (int)kind >= (int)PlayerEffectKind.FluCough
                && (int)kind <= (int)PlayerEffectKind.FireExtinguish;
        }

        /// <summary>该种类表现的 TTL（秒）；未知种类返回 0。</summary>
        public static float TtlSeconds(PlayerEffectKind kind)
        {
            // Lifetimes range from 1.5 s (sneeze) to 3 s (nausea, ignite). Any other value falls
            // to the default of 0.
            switch (kind)
            {
                case PlayerEffectKind.FluCough:
                    return 2f;
                case PlayerEffectKind.FluSneeze:
                    return 1.5f;
                case PlayerEffectKind.SicknessNausea:
                    return 3f;
                case PlayerEffectKind.SicknessPuke:
                    return 2f;
                case PlayerEffectKind.FireIgnite:
                    return 3f;
                case PlayerEffectKind.FireExtinguish:
                    return 2f;
                default:
                    return 0f;
            }
        }

        /// <summary>是否重放生物声音。</summary>
        public static bool UsesCreatureSound(PlayerEffectKind kind)
        {
            // Only the four flu and sickness kinds replay a creature sound; the two fire kinds do
            // not.
            return kind == PlayerEffectKind.FluCough
                || kind == PlayerEffectKind.FluSneeze
                || kind == PlayerEffectKind.SicknessNausea
                || kind == PlayerEffectKind.SicknessPuke;
        }

        /// <summary>是否重放 overlay 脉冲。</summary>
        public static bool UsesOverlay(PlayerEffectKind kind)
        {
            // Covers the same four kinds as UsesCreatureSound, so the fire kinds get no overlay
            // pulse.
            return kind == PlayerEffectKind.FluCough
                || kind == PlayerEffectKind.FluSneeze
                || kind == PlayerEffectKind.SicknessNausea
                || kind == PlayerEffectKind.SicknessPuke;
        }

        /// <summary>是否重放粒子。</summary>
        public static bool UsesParticles(PlayerEffectKind kind)
        {
            // Puke is the only kind that uses all three channels, because it also appears in the
            // two lists above.
            return kind == PlayerEffectKind.SicknessPuke
                || kind == PlayerEffectKind.FireIgnite
                || kind == PlayerEffectKind.FireExtinguish;
        }

        /// <summary>日志友好的种类名。</summary>
        public static string Describe(PlayerEffectKind kind)
        {
            // Unknown values map to "unspecified" rather than throwing, so Describe is safe to
            // call on events that have not been validated yet.
            switch (kind)
            {
                case PlayerEffectKind.FluCough: return "flu-cough";
                case PlayerEffectKind.FluSneeze: return "flu-sneeze";
                case PlayerEffectKind.SicknessNausea: return "sickness-nausea";
                case PlayerEffectKind.SicknessPuke: return "sickness-puke";
                case PlayerEffectKind.FireIgnite: return "fire-ignite";
                case PlayerEffectKind.FireExtinguish: return "fire-extinguish";
                default: return "unspecified";
            }
        }
    }
}
