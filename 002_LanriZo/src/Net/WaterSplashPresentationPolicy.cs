/*
 * Receiving-side filters applied before water splashes are shown. WaterSplashPresentationPolicy
 * keeps only splashes within range of the listener. WaterSplashOrderer drops duplicate and older
 * event ids while counting gaps. WaterSplashRateLimiter caps how many splashes play in each
 * one-second window. The orderer and the limiter keep state across calls, which Reset clears.
 */
using System.Collections.Generic;
using Engine;

namespace LanriZo.Net
{
    /// <summary>
    /// 在接收端显示水花之前的筛选结果：要显示的水花和因距离跳过的数量。
    /// </summary>
    public readonly struct WaterSplashPresentationPlan
    {
        public WaterSplashPresentationPlan(WaterSplashData[] splashes, int skippedDistance)
        {
            // Null becomes an empty array so callers can read Splashes.Length without a null
            // check.
            Splashes = splashes ?? System.Array.Empty<WaterSplashData>();
            SkippedDistance = skippedDistance;
        }

        public WaterSplashData[] Splashes { get; }
        public int SkippedDistance { get; }
    }

    /// <summary>
    /// 显示范围筛选：只保留离听者不超过 maxDistance 的水花。
    /// </summary>
    public static class WaterSplashPresentationPolicy
    {
        public static WaterSplashPresentationPlan Plan(WaterSplashData[] splashes, Vector3 listener, float maxDistance)
        {
            // Null or empty input returns an empty plan with nothing counted as skipped.
            if (splashes == null || splashes.Length == 0)
                return new WaterSplashPresentationPlan(System.Array.Empty<WaterSplashData>(), 0);
            List<WaterSplashData> list = new List<WaterSplashData>(splashes.Length);
            int skipped = 0;
            // Squared distances are compared, so a splash exactly at maxDistance is kept. For
            // example, maxDistance 10 gives 100, and a splash 12 away (144) is skipped.
            float maxSquared = maxDistance * maxDistance;
            for (int i = 0; i < splashes.Length; i++)
            {
                if (Vector3.DistanceSquared(splashes[i].Position, listener) > maxSquared)
                {
                    skipped++;
                    continue;
                }
                list.Add(splashes[i]);
            }
            // Kept splashes stay in input order.
            return new WaterSplashPresentationPlan(list.ToArray(), skipped);
        }
    }

    /// <summary>
    /// 水波事件的顺序防护：重复和过期的事件整包丢弃，缺口只计数。
    /// </summary>
    public sealed class WaterSplashOrderer
    {
        /// <summary>
        /// 最近一个已接受事件的 ID；0 表示还未收到任何事件。
        /// </summary>
        public uint LastEventId { get; private set; }
        /// <summary>
        /// Number of events accepted since construction or the last Reset.
        /// </summary>
        public long Accepted { get; private set; }
        /// <summary>与最近一次已接受事件 ID 相同的重复事件。</summary>
        public long Duplicates { get; private set; }
        /// <summary>比最近一次已接受事件 ID 更旧的事件。</summary>
        public long Stale { get; private set; }
        /// <summary>跳过了一个或多个事件 ID 的次数；缺口后的事件照常接受。</summary>
        public long Gaps { get; private set; }

        public bool TryAccept(in WaterSplashEventData data, out string reason)
        {
            reason = null;
            // Id 0 is reserved for "none yet" and is never accepted.
            if (data.EventId == 0u)
            {
                reason = "bad-id";
                return false;
            }
            // 编号相等是重复发送，小于最近一次已接受编号是迟到的旧事件。
            if (data.EventId == LastEventId)
            {
                Duplicates++;
                reason = "duplicate";
                return false;
            }
            if (data.EventId < LastEventId)
            {
                Stale++;
                reason = "stale";
                return false;
            }
            // The very first event never counts as a gap. For example, last 5 and new 8 adds one
            // gap and still accepts 8.
            if (LastEventId != 0u && data.EventId > LastEventId + 1u)
                Gaps++;
            LastEventId = data.EventId;
            Accepted++;
            return true;
        }

        /// <summary>重连或进房时调用。</summary>
        public void Reset()
        {
            LastEventId = 0u;
            Accepted = 0L;
            Duplicates = 0L;
            Stale = 0L;
            Gaps = 0L;
        }
    }

    /// <summary>
    /// 每秒最多播放多少个水花；超出配额的直接丢弃并计数。
    /// </summary>
    public sealed class WaterSplashRateLimiter
    {
        /// <summary>
        /// Uses fixed one-second windows rather than a sliding window. The window opens at the
        /// first call and restarts, with the count reset, on the first call at least 1000 ms later.
        /// </summary>
        private readonly int m_maxPerSecond;
        private long m_windowStartMs;
        private int m_count;

        public WaterSplashRateLimiter(int maxPerSecond)
        {
            if (maxPerSecond <= 0)
                throw new System.ArgumentOutOfRangeException("maxPerSecond");
            m_maxPerSecond = maxPerSecond;
        }

        public int MaxPerSecond => m_maxPerSecond;
        public long Skipped { get; private set; }

        /// <summary>进入一圈新水花时调用；返回 false 表示本秒配额已满，直接丢弃。</summary>
        public bool TryAccept(long nowMs)
        {
            // 开窗时刻 0 表示「还未开窗」，所以真正开窗时从不记成 0。
            if (m_windowStartMs == 0L || nowMs - m_windowStartMs >= 1000L)
            {
                m_windowStartMs = nowMs == 0L ? 1L : nowMs;
                m_count = 0;
            }
            // Example with a limit of 3: calls at 1000, 1100 and 1200 pass, 1300 is skipped, and
            // 2000 opens a new window and passes.
            if (m_count >= m_maxPerSecond)
            {
                Skipped++;
                return false;
            }
            m_count++;
            return true;
        }

        /// <summary>重连或进房时调用。</summary>
        public void Reset()
        {
            // Clearing the window start makes the next TryAccept open a fresh window at its own
            // time.
            m_windowStartMs = 0L;
            m_count = 0;
            Skipped = 0L;
        }
    }
}
