using System;
using System.Globalization;

namespace LanriZo.Voice
{
    /// <summary>
    /// 麦克风音量条的纯数值核心。
    /// 输入是捕获线程算好的帧 mean|sample|（与发送侧 VAD 同一条 PCM 管线）；
    /// 本类不碰音频线程，UI 侧读 <c>Level</c> ∈ [0,1]。
    ///
    /// <para>数学：</para>
    /// <list type="number">
    /// <item><c>ToDbfs</c>：<c>meanAbs</c> → dBFS，<c>20·log10(mean/32768)</c>；meanAbs &lt; 1 按 1 计。</item>
    /// <item><c>Normalize</c>：<c>(dbfs + 50) / 41.5</c>，<b>-50 dBFS → 0</b>、<b>-8.5 dBFS → 1</b>、<b>clamp [0,1]</b>。</item>
    /// <item><c>BarsFor</c>：<c>round(level × 5)</c>（远离零取整），截到 0..5。</item>
    /// <item>平滑：<b>Attack=0.6 升</b>（声音刚起立刻可见） / <b>Release=0.18 降</b>（停说后柱子慢落）。</item>
    /// <item>旧值衰减：无 <c>Push</c> 超过 250 ms 后，<c>Advance(nowMs)</c> 按每毫秒 0.004 把 Level 衰到 0，
    /// 不依赖捕获线程继续工作。</item>
    /// </list>
    /// </summary>
    public sealed class VoiceMicMeter
    {
        /// <summary>UI 用的柱数。</summary>
        public const int BarCount = 5;

        /// <summary>0 dBFS 对应的 mean|sample|（32768）。</summary>
        public const double FullScaleMean = 32768d;

        /// <summary>归一化"地板" dBFS（-50 dBFS → 0）。</summary>
        public const float FloorDbfs = -50f;

        /// <summary>归一化"满量程" dBFS（-8.5 dBFS → 1）。</summary>
        public const float FullDbfs = -8.5f;

        /// <summary>升档 Attack 比例：每帧把"离目标的差"乘 0.6 上去——声音刚起立刻"听得见"。</summary>
        public const float AttackPerFrame = 0.6f;

        /// <summary>降档 Release 比例：每帧只把差乘 0.18 下去——柱子<b>慢慢</b>落。</summary>
        public const float ReleasePerFrame = 0.18f;

        /// <summary>捕获线程停中判定（毫秒）：<c>nowMs - lastPushMs &gt; StaleAfterMs</c>
        /// 视为旧值，由 <c>Advance</c> 衰减。</summary>
        public const long StaleAfterMs = 250;

        /// <summary>旧值衰减速度：每毫秒把 Level 降 0.004（约 250 ms 从 1 → 0）。</summary>
        public const float StaleDecayPerMs = 0.004f;

        private float m_level;
        private long m_lastPushMs;          // 最近一次 Push 的时刻（决定停中阈值）
        private long m_lastAdvanceMs;       // 最近一次 Advance 的时刻（决定累计衰减步长）
        private bool m_hasPush;             // 是否至少 Push 过一次（空状态 Advance 不动 Level）

        public float Level { get { return m_level; } }
        public int Bars { get { return BarsFor(m_level); } }
        public long Frames { get; private set; }
        public long Rejected { get; private set; }
        public long StaleDecays { get; private set; }
        public bool HasFrames { get { return m_hasPush; } }

        /// <summary><c>dBFS = 20·log10(meanAbs / 32768)</c>；meanAbs &lt; 1 按 1 计，避免 -∞。</summary>
        public static double ToDbfs(int meanAbs)
        {
            // log10(0) 是 -∞，按 1 计
            int mean = meanAbs < 1 ? 1 : meanAbs;
            // Full-scale mean 32768 gives 0 dB; a mean of 1 gives about -90.3 dBFS.
            return 20.0 * Math.Log10(mean / FullScaleMean);
        }

        /// <summary>反向：<c>meanAbs</c> = <c>32768 · 10^(dBFS/20)</c>（测试辅助）。</summary>
        public static double MeanAtDbfs(double dbfs)
        {
            return FullScaleMean * Math.Pow(10.0, dbfs / 20.0);
        }

        /// <summary><c>(dbfs - FLOOR) / (FULL - FLOOR)</c> 截到 [0,1]
        /// （-50 dBFS = 0.0000、-8.5 dBFS = 1.0000、中点 -29.25 dBFS = 0.5000）。</summary>
        public static float Normalize(int meanAbs)
        {
            // Span 41.5 dB, e.g. -29.25 dBFS → 0.5.
            double span = FullDbfs - FloorDbfs;
            double raw = (ToDbfs(meanAbs) - FloorDbfs) / span;
            if (raw <= 0) return 0f;
            if (raw >= 1) return 1f;
            return (float)raw;
        }

        /// <summary>柱数 = <c>round(level × 5)</c>（远离零取整），截到 0..5；NaN 当 0，≥1 给 5。</summary>
        public static int BarsFor(float level)
        {
            if (float.IsNaN(level) || level <= 0f) return 0;
            if (level >= 1f) return BarCount;
            // 0.5 × 5 = 2.5 rounds to 3 bars; 0.09 gives 0.
            int bars = (int)Math.Round(level * BarCount, MidpointRounding.AwayFromZero);
            if (bars < 0) return 0;
            if (bars > BarCount) return BarCount;
            return bars;
        }

        /// <summary>捕获线程每帧调一次：<c>meanAbs</c> 是帧 mean-abs；<c>nowMs</c> 是单调时钟。
        /// 负的 <c>meanAbs</c> 或时钟回退视为越界，<c>Rejected</c> +1。</summary>
        public void Push(int meanAbs, long nowMs)
        {
            if (meanAbs < 0)
            {
                Rejected++;
                return;
            }

            // 时钟回退不该发生；万一 nowMs 倒了就丢弃这一帧，不改 lastPushMs。
            if (m_hasPush && nowMs < m_lastPushMs)
            {
                Rejected++;
                return;
            }

            float target = Normalize(meanAbs);
            // Asymmetric smoothing: a rise covers 60% of the gap per frame, a fall only 18%.
            float k = target >= m_level ? AttackPerFrame : ReleasePerFrame;
            float next = m_level + (target - m_level) * k;

            // P(level stays in [0,1] across all pushes) — 由 Normalize 的 clamp 兜底，这里再保一道
            if (next < 0f) next = 0f;
            else if (next > 1f) next = 1f;

            m_level = next;
            m_lastPushMs = nowMs;
            // Pushing resets the decay reference so decay never covers time before the latest
            // frame.
            m_lastAdvanceMs = nowMs;
            m_hasPush = true;
            Frames++;
        }

        /// <summary>读时兜底：无 <c>Push</c> 超过 <see cref="StaleAfterMs"/> 后，
        /// 按 <see cref="StaleDecayPerMs"/> × 经过毫秒数把 <c>Level</c> 衰减到 0。</summary>
        public void Advance(long nowMs)
        {
            if (!m_hasPush) return;
            long lastActivity = m_lastPushMs + StaleAfterMs;
            if (nowMs <= lastActivity) return;
            // Decay starts at the stale threshold, so the first Advance after 300 ms of silence
            // decays only 50 ms: 0.2.
            if (m_lastAdvanceMs < lastActivity) m_lastAdvanceMs = lastActivity; // 衰减从停中阈值处起算，避免突然跳
            long deltaMs = nowMs - m_lastAdvanceMs;
            if (deltaMs <= 0L) return;
            m_lastAdvanceMs = nowMs;
            // The timestamp still advances at level 0 so later decay steps do not grow.
            if (m_level <= 0f) return;
            float next = m_level - (StaleDecayPerMs * deltaMs);
            if (next < 0f) next = 0f;
            m_level = next;
            StaleDecays++;
        }

        /// <summary>整局结束 / 语音禁用：清掉条显状态（计数保留；仅数值）。</summary>
        public void Reset()
        {
            // The counters Frames, Rejected and StaleDecays are kept; only the meter state is
            // cleared.
            m_level = 0f;
            m_hasPush = false;
            m_lastPushMs = 0L;
            m_lastAdvanceMs = 0L;
        }

        public string Describe()
        {
            return "micMeter(frames=" + Frames
                + " rejected=" + Rejected
                + " staleDecays=" + StaleDecays
                + " level=" + m_level.ToString("0.00", CultureInfo.InvariantCulture)
                + " bars=" + Bars + "/" + BarCount + ")";
        }
    }
}
