/*
 * Counters and bounded in-memory histories for combat diagnostics. CombatRngTelemetry is a set of
 * public counters that other classes write to directly. CombatAttackLog keeps the newest attack
 * entries in a fixed array ring. CombatLagCompensationBuffer keeps the newest position samples for
 * each target in queues and looks them up by tick. Both histories keep their own totals and, when
 * given a telemetry object, write those totals into matching fields, which their Clear methods
 * also zero.
 */
using System;
using System.Globalization;

namespace LanriZo.Net
{
    /// <summary>战斗随机流遥测（第二十五节 3.5.5/3.5.6）。</summary>
    public sealed class CombatRngTelemetry
    {
        /// <summary>主机发送的战斗随机流同步包数（§3.5.3）。</summary>
        public long CombatRngSyncSent;

        /// <summary>客户端收到的战斗随机流同步包数（§3.5.3）。</summary>
        public long CombatRngSyncRecv;

        /// <summary>客户端对账触发重同步的次数（§3.5.5）。</summary>
        public long CombatRngResync;

        /// <summary>最近一次记录的流游标。</summary>
        public long CombatRngIndex;

        /// <summary>对账时结果序号与发送序号不一致的次数。</summary>
        public long CombatRngMismatch;

        /// <summary>预测命中次数。</summary>
        public long PredictedHit;

        /// <summary>预测命中被确认一致的次数。</summary>
        public long PredictedHitConfirmed;

        /// <summary>预测命中回滚的次数。</summary>
        public long PredictedHitRollback;

        /// <summary>预测未命中次数。</summary>
        public long PredictedMiss;

        /// <summary>预测未命中被确认一致的次数。</summary>
        public long PredictedMissConfirmed;

        /// <summary>无法进行预测的次数。</summary>
        public long PredictionUnavailable;

        /// <summary>攻击详细日志登记条数（第二十五节 §10.3）。</summary>
        public long AttackLogStored;

        /// <summary>环满覆盖条数（D13）。</summary>
        public long AttackLogDropped;

        /// <summary>滞后补偿成功采样次数。</summary>
        public long LagCompSample;

        /// <summary>每目标环满覆盖条数（D13）。</summary>
        public long LagCompBufferFull;

        /// <summary>目标无充足历史导致采样失败的次数。</summary>
        public long LagCompNotReady;

        /// <summary>
        /// Writes one line of space-separated name=value pairs in a fixed order, with the values in
        /// default long formatting.
        /// </summary>
        public string Describe()
        {
            return "combatRngSyncSent=" + CombatRngSyncSent
                + " combatRngSyncRecv=" + CombatRngSyncRecv
                + " combatRngResync=" + CombatRngResync
                + " combatRngIndex=" + CombatRngIndex
                + " combatRngMismatch=" + CombatRngMismatch
                + " predictedHit=" + PredictedHit
                + " predictedHitConfirmed=" + PredictedHitConfirmed
                + " predictedHitRollback=" + PredictedHitRollback
                + " predictedMiss=" + PredictedMiss
                + " predictedMissConfirmed=" + PredictedMissConfirmed
                + " predictionUnavailable=" + PredictionUnavailable
                + " attackLogStored=" + AttackLogStored
                + " attackLogDropped=" + AttackLogDropped
                + " lagCompSample=" + LagCompSample
                + " lagCompBufferFull=" + LagCompBufferFull
                + " lagCompNotReady=" + LagCompNotReady;
        }
    }

    /// <summary>单条攻击详细日志（第二十五节 §10.3）。</summary>
    public readonly struct CombatAttackLogEntry
    {
        /// <summary>
        /// Null target and reason become empty strings, so Describe never meets null text.
        /// </summary>
        public CombatAttackLogEntry(
            long sequence, long attackIndex, float u, float f, float a, float reserved,
            string target, float probability, bool hit, float damage, string reason)
        {
            Sequence = sequence;
            AttackIndex = attackIndex;
            U = u;
            F = f;
            A = a;
            Reserved = reserved;
            Target = target ?? string.Empty;
            Probability = probability;
            Hit = hit;
            Damage = damage;
            Reason = reason ?? string.Empty;
        }

        public long Sequence { get; }
        public long AttackIndex { get; }
        public float U { get; }
        public float F { get; }
        public float A { get; }
        public float Reserved { get; }
        public string Target { get; }
        public float Probability { get; }
        public bool Hit { get; }
        public float Damage { get; }
        public string Reason { get; }

        /// <summary>
        /// 文本摘要 seq=&lt;n&gt; idx=&lt;n&gt; u=&lt;f&gt; f=&lt;f&gt; a=&lt;f&gt; r=&lt;f&gt; target=&lt;&gt; p=&lt;f&gt; hit/miss dmg=&lt;f&gt;。
        /// reason 非空时附加，否则省略。
        /// </summary>
        public string Describe()
        {
            // The reason part is left out when empty, so a null reason and an empty reason produce
            // the same text.
            return "seq=" + Sequence
                + " idx=" + AttackIndex
                + " u=" + Fmt(U)
                + " f=" + Fmt(F)
                + " a=" + Fmt(A)
                + " r=" + Fmt(Reserved)
                + " target=" + Target
                + " p=" + Fmt(Probability)
                + " " + (Hit ? "hit" : "miss")
                + " dmg=" + Fmt(Damage)
                + (string.IsNullOrEmpty(Reason) ? string.Empty : " reason=" + Reason);
        }

        static string Fmt(float value)
        {
            // Infinities also print as "NaN", so the output never contains infinity symbols.
            if (!float.IsFinite(value)) return "NaN";
            // Up to four decimals with a dot separator in every culture. For example, 1.23456
            // prints "1.2346", 0.5 prints "0.5" and 2 prints "2".
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// 攻击详细日志短环（第二十五节 §10.3 D13）。固定容量，环满时覆盖最旧并递增 Dropped；
    /// 遥测只记录 Stored/Dropped 计数。仅做内存环操作。
    /// </summary>
    public sealed class CombatAttackLog
    {
        public const int DefaultCapacity = 256;

        /// <summary>
        /// Ring storage. m_start is the position of the oldest entry, and m_count is the number of
        /// used positions, never more than the capacity.
        /// </summary>
        readonly CombatAttackLogEntry[] m_entries;
        readonly CombatRngTelemetry m_telemetry;
        int m_start;
        int m_count;

        public CombatAttackLog(CombatRngTelemetry telemetry = null, int capacity = DefaultCapacity)
        {
            // The index math divides by the array length, so a capacity of zero cannot be allowed.
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            m_entries = new CombatAttackLogEntry[capacity];
            m_telemetry = telemetry;
        }

        public int Capacity => m_entries.Length;
        public int Count => m_count;
        public long Stored { get; private set; }
        public long Dropped { get; private set; }

        public void Store(in CombatAttackLogEntry entry)
        {
            // When full, the oldest entry at m_start is overwritten and the start moves on while
            // the count stays the same. With capacity 3 holding A, B, C, storing D puts D in
            // position 0 and sets the start to 1, so the order becomes B, C, D.
            if (m_count == m_entries.Length)
            {
                m_entries[m_start] = entry;
                m_start = (m_start + 1) % m_entries.Length;
                Dropped++;
            }
            else
            {
                // When not full, the entry goes right after the newest one, wrapping around the
                // array end.
                m_entries[(m_start + m_count) % m_entries.Length] = entry;
                m_count++;
            }
            Stored++;
            if (m_telemetry != null)
            {
                // These are assignments, not additions, so the telemetry fields mirror this log's
                // own totals.
                m_telemetry.AttackLogStored = Stored;
                m_telemetry.AttackLogDropped = Dropped;
            }
        }

        /// <summary>获取最近一条（时序最新）。</summary>
        public bool TryGetNewest(out CombatAttackLogEntry entry)
        {
            if (m_count == 0) { entry = default; return false; }
            // The newest entry sits m_count - 1 positions after the start, modulo the capacity.
            entry = m_entries[(m_start + m_count - 1) % m_entries.Length];
            return true;
        }

        /// <summary>获取全部（从旧到新）。</summary>
        public CombatAttackLogEntry[] Snapshot()
        {
            var list = new CombatAttackLogEntry[m_count];
            for (int i = 0; i < m_count; i++)
                list[i] = m_entries[(m_start + i) % m_entries.Length];
            return list;
        }

        public void Clear()
        {
            // Clearing the array also drops the string references that old entries held.
            Array.Clear(m_entries, 0, m_entries.Length);
            m_start = 0;
            m_count = 0;
            Stored = 0;
            Dropped = 0;
            if (m_telemetry != null)
            {
                m_telemetry.AttackLogStored = 0;
                m_telemetry.AttackLogDropped = 0;
            }
        }

        public string Describe()
        {
            if (!TryGetNewest(out var last))
                return "attackLogStored=" + Stored + " attackLogDropped=" + Dropped + " attackLogCount=0";
            // Describe gives the totals, the current count and the newest entry's summary.
            return "attackLogStored=" + Stored
                + " attackLogDropped=" + Dropped
                + " attackLogCount=" + Count
                + " last=[" + last.Describe() + "]";
        }
    }

    /// <summary>滞后补偿采样（第二十五节 §10.3）。</summary>
    public readonly struct CombatLagSample
    {
        public CombatLagSample(int targetId, long tick, global::Engine.Vector3 position, global::Engine.Vector3 velocity)
        {
            TargetId = targetId;
            Tick = tick;
            Position = position;
            Velocity = velocity;
        }

        public int TargetId { get; }
        public long Tick { get; }
        public global::Engine.Vector3 Position { get; }
        public global::Engine.Vector3 Velocity { get; }
    }

    /// <summary>
    /// 近期快照环形缓冲（第二十五节 §10.3）。每目标固定上限（默认 32 条），满时覆盖最旧。
    /// </summary>
    public sealed class CombatLagCompensationBuffer : ICombatLagCompensation
    {
        public const int DefaultCapacityPerTarget = 32;

        readonly CombatRngTelemetry m_telemetry;
        readonly int m_capacity;
        /// <summary>
        /// One queue per target, with the oldest sample at the head. Samples leave only through
        /// eviction in Record or through Clear, and targets leave only through Clear.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.Queue<CombatLagSample>> m_samples
            = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Queue<CombatLagSample>>();

        public CombatLagCompensationBuffer(CombatRngTelemetry telemetry = null, int capacityPerTarget = DefaultCapacityPerTarget)
        {
            if (capacityPerTarget <= 0) throw new ArgumentOutOfRangeException(nameof(capacityPerTarget));
            m_telemetry = telemetry;
            m_capacity = capacityPerTarget;
        }

        public int CapacityPerTarget => m_capacity;
        public int TargetCount => m_samples.Count;

        /// <summary>成功采样累计数。</summary>
        public long Sample { get; private set; }

        /// <summary>目标环形缓冲满时覆盖最旧的累计数（D13）。</summary>
        public long BufferFull { get; private set; }

        /// <summary>目标无充足历史时的累计数。</summary>
        public long NotReady { get; private set; }

        /// <summary>记录一条近期快照。环满时覆盖最旧并递增 BufferFull。</summary>
        public void Record(int targetId, long tick, global::Engine.Vector3 position, global::Engine.Vector3 velocity)
        {
            // A target's queue is created on its first Record, sized to the per-target capacity.
            if (!m_samples.TryGetValue(targetId, out var queue))
            {
                queue = new System.Collections.Generic.Queue<CombatLagSample>(m_capacity);
                m_samples[targetId] = queue;
            }
            // When the queue is full, the oldest sample is dropped first. Here the telemetry
            // counter is incremented rather than assigned, unlike in CombatAttackLog.
            if (queue.Count >= m_capacity)
            {
                queue.Dequeue();
                BufferFull++;
                if (m_telemetry != null) m_telemetry.LagCompBufferFull++;
            }
            queue.Enqueue(new CombatLagSample(targetId, tick, position, velocity));
        }

        /// <summary>
        /// 查询目标在 tick 时刻或之前最近的历史快照。
        /// 无充足历史返回 false，遥测计 notReady。
        /// </summary>
        public bool TrySample(int targetId, long tick, out global::Engine.Vector3 position, out global::Engine.Vector3 velocity)
        {
            position = default;
            velocity = default;
            if (!m_samples.TryGetValue(targetId, out var queue) || queue.Count == 0)
            {
                NotReady++;
                if (m_telemetry != null) m_telemetry.LagCompNotReady++;
                return false;
            }
            CombatLagSample best = default;
            bool any = false;
            // Scans from oldest to newest and relies on ticks being recorded in ascending order.
            // With ticks 10, 20 and 30, a query for 25 returns the sample at 20, a query for 40
            // returns 30, and a query for 5 fails.
            foreach (var s in queue)
            {
                if (s.Tick > tick)
                {
                    // The first sample later than the query ends the scan. The last sample kept
                    // before it is the newest one at or before the tick.
                    if (any) break;                      // 按登记顺序追加，取最近更早快照
                    NotReady++;                          // 无更早快照 = 无充足历史
                    if (m_telemetry != null) m_telemetry.LagCompNotReady += 1;
                    return false;
                }
                best = s;
                any = true;
            }
            if (!any)
            {
                NotReady++;
                if (m_telemetry != null) m_telemetry.LagCompNotReady += 1;
                return false;
            }
            // The stored position and velocity are returned as they are, with no interpolation
            // toward the requested tick.
            position = best.Position;
            velocity = best.Velocity;
            Sample++;
            if (m_telemetry != null) m_telemetry.LagCompSample++;
            return true;
        }

        public void Clear()
        {
            // Removes every target's queue and zeroes this buffer's totals along with the matching
            // telemetry fields.
            m_samples.Clear();
            Sample = 0;
            BufferFull = 0;
            NotReady = 0;
            if (m_telemetry != null)
            {
                m_telemetry.LagCompSample = 0;
                m_telemetry.LagCompBufferFull = 0;
                m_telemetry.LagCompNotReady = 0;
            }
        }
    }
}
