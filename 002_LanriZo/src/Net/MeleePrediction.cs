/*
 * Keeps the client's own melee predictions until the server's result for each sequence arrives or
 * the prediction times out, and counts each outcome. Begin stores a pending entry keyed by
 * sequence and appends the sequence to an insertion-order queue. Resolve removes the entry and
 * classifies the server's answer, while CollectExpired walks the queue from the front to drop
 * entries older than TimeoutMs. A separate bounded set of resolved sequences lets repeated results
 * count as duplicates rather than unknowns.
 */
using System.Collections.Generic;

namespace LanriZo.Net;

/// <summary>单个近战序列在本机的预测记录。</summary>
public readonly struct MeleePredictionRecord
{
    /// <summary>
    /// An immutable snapshot of one pending entry, built by TryGet so that callers cannot change
    /// the tracker's state.
    /// </summary>
    public MeleePredictionRecord(
        long sequence, MeleeTargetRef target, bool predictedHit,
        long attackIndex, float predictedU, float predictedProbability,
        long begunMs)
    {
        Sequence = sequence;
        Target = target;
        PredictedHit = predictedHit;
        AttackIndex = attackIndex;
        PredictedU = predictedU;
        PredictedProbability = predictedProbability;
        BegunMs = begunMs;
    }

    public long Sequence { get; }
    public MeleeTargetRef Target { get; }
    public bool PredictedHit { get; }
    public long AttackIndex { get; }
    public float PredictedU { get; }
    public float PredictedProbability { get; }
    public long BegunMs { get; }
}

/// <summary>
/// 客户端待确认近战预测表。待确认预测限制在 16 条;
/// 每条预测带入队时间,3000 ms 后超时。
/// 重复确认按序列号幂等,不累加计数。
/// </summary>
public sealed class MeleePredictionTracker
{
    public const int MaxPending = 16;       // 待确认预测上限
    public const long TimeoutMs = 3000L;

    /// <summary>
    /// Pending entries by sequence. m_order holds the same sequences in Begin order and may keep
    /// stale ones after Resolve removes an entry; CollectExpired skips those.
    /// </summary>
    private readonly Dictionary<long, Entry> m_pending = new Dictionary<long, Entry>();
    private readonly Queue<long> m_order = new Queue<long>();
    /// <summary>
    /// m_resolved and m_resolvedOrder together form a set limited to the 128 most recently resolved
    /// sequences.
    /// </summary>
    private readonly HashSet<long> m_resolved = new HashSet<long>();
    private readonly Queue<long> m_resolvedOrder = new Queue<long>();

    public long Predicted { get; private set; }
    public long Confirmed { get; private set; }
    public long RolledBack { get; private set; }
    public long TimedOut { get; private set; }
    public long Unknown { get; private set; }
    public long Duplicate { get; private set; }
    public long Overflow { get; private set; }
    /// <summary>按 sequence 取得待确认预测的目标。</summary>
    public bool TryGetTarget(long sequence, out MeleeTargetRef target)
    {
        if (m_pending.TryGetValue(sequence, out Entry entry))
        {
            target = entry.Target;
            return true;
        }
        target = default(MeleeTargetRef);
        return false;
    }
    public int PendingCount => m_pending.Count;

    /// <summary>登记一次预测。
    /// 待确认达到 16 条时拒绝并计 Overflow。</summary>
    public bool Begin(
        long sequence,
        in MeleeTargetRef target,
        long nowMs,
        bool predictedHit = false,
        long attackIndex = -1,
        float predictedU = 0.0f,
        float predictedProbability = 0.0f)
    {
        // Sequence 0 and negative sequences are refused without counting. The capacity check comes
        // before the duplicate check, so a repeated sequence while 16 are pending counts as
        // Overflow; otherwise a repeat returns false uncounted.
        if (sequence <= 0) return false;
        if (m_pending.Count >= MaxPending)
        {
            Overflow++;
            return false;
        }
        if (m_pending.ContainsKey(sequence)) return false;
        m_pending[sequence] = new Entry
        {
            BegunMs = nowMs,
            Target = target,
            PredictedHit = predictedHit,
            AttackIndex = attackIndex,
            PredictedU = predictedU,
            PredictedProbability = predictedProbability,
        };
        m_order.Enqueue(sequence);
        Predicted++;
        return true;
    }

    public bool TryGet(long sequence, out MeleePredictionRecord record)
    {
        if (m_pending.TryGetValue(sequence, out Entry entry))
        {
            record = new MeleePredictionRecord(
                sequence, entry.Target, entry.PredictedHit, entry.AttackIndex,
                entry.PredictedU, entry.PredictedProbability, entry.BegunMs);
            return true;
        }
        record = default(MeleePredictionRecord);
        return false;
    }

    /// <summary>收到结果:幂等。预测表中没有该序列(如已超时)时归 Unknown。</summary>
    public MeleePredictionOutcome Resolve(long sequence, bool accepted, bool hit)
    {
        // A sequence seen by Resolve within the last 128 resolutions returns Duplicate before the
        // pending state is looked at.
        if (m_resolved.Contains(sequence))
        {
            Duplicate++;
            return MeleePredictionOutcome.Duplicate;
        }
        // Recorded before the pending lookup, so an Unknown sequence that arrives twice counts
        // once as Unknown and then as Duplicate.
        RememberResolved(sequence);
        if (!m_pending.TryGetValue(sequence, out _))
        {
            Unknown++;
            return MeleePredictionOutcome.Unknown;
        }
        m_pending.Remove(sequence);
        // Any rejection or any miss rolls back the prediction, whatever PredictedHit was; only a
        // result that is both accepted and hit confirms it.
        if (!accepted || !hit)
        {
            RolledBack++;
            return MeleePredictionOutcome.RolledBack;
        }
        Confirmed++;
        return MeleePredictionOutcome.Confirmed;
    }

    /// <summary>清理超时预测:返回被清理的序列到 target。队头非超时即停止。</summary>
    public int CollectExpired(long nowMs, List<long> target)
    {
        // A null list returns 0. Otherwise the list is cleared first, so it only ever holds the
        // sequences that expired in this call.
        if (target == null) return 0;
        target.Clear();
        while (m_order.Count > 0)
        {
            long sequence = m_order.Peek();
            if (!m_pending.TryGetValue(sequence, out Entry entry))
            {
                // Entries already resolved leave stale queue items, which are dropped here without
                // counting.
                m_order.Dequeue();
                continue;
            }
            // Stops at the first live entry younger than TimeoutMs, which assumes Begin was called
            // with non-decreasing nowMs. For an entry begun at 1000, now 3999 gives 2999 and
            // stops, while now 4000 expires it.
            if (nowMs - entry.BegunMs < TimeoutMs) break;
            m_pending.Remove(sequence);
            m_order.Dequeue();
            target.Add(sequence);
            TimedOut++;
        }
        return target.Count;
    }

    /// <summary>
    /// Clears the tables but not the counters, so the Describe totals keep accumulating across
    /// resets.
    /// </summary>
    public void Reset()
    {
        m_pending.Clear();
        m_order.Clear();
        m_resolved.Clear();
        m_resolvedOrder.Clear();
    }

    // 已解决序列集合只为幂等去重服务,负责把 Duplicate 计数归正,
    // 有界遗忘(128)即可,旧序列再来只会被当作 Unknown。
    private void RememberResolved(long sequence)
    {
        // A sequence already present is not queued twice, so the queue and the set stay the same
        // size; for example, the 129th distinct resolution evicts the first.
        if (!m_resolved.Add(sequence)) return;
        m_resolvedOrder.Enqueue(sequence);
        while (m_resolvedOrder.Count > 128)
            m_resolved.Remove(m_resolvedOrder.Dequeue());
    }

    public string Describe()
    {
        return "meleePredicted=" + Predicted
            + " meleePredictionConfirmed=" + Confirmed
            + " meleeRollback=" + RolledBack
            + " meleePredictionTimeout=" + TimedOut
            + " meleePredictionUnknown=" + Unknown
            + " meleePredictionDuplicate=" + Duplicate
            + " meleePredictionOverflow=" + Overflow
            + " meleePredictionPending=" + m_pending.Count;
    }

    private struct Entry
    {
        public long BegunMs;
        public MeleeTargetRef Target;
        public bool PredictedHit;
        public long AttackIndex;
        public float PredictedU;
        public float PredictedProbability;
    }
}

/// <summary>本机发起的一次近战请求及其预测状态。</summary>
public readonly struct MeleeLocalAttack
{
    public MeleeLocalAttack(in MeleeAttackRequestData request, bool predicted, bool outOfRangeFallback)
    {
        Request = request;
        Predicted = predicted;
        OutOfRangeFallback = outOfRangeFallback;
    }

    public MeleeAttackRequestData Request { get; }
    public bool Predicted { get; }
    public bool OutOfRangeFallback { get; }
}
