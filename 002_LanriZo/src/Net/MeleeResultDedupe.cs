/*
 * Filters repeated melee results by remembering the 256 most recently accepted (client, sequence)
 * keys in a set, with a FIFO queue deciding which key to evict.
 */
using System.Collections.Generic;

namespace LanriZo.Net;

/// <summary>
/// 近战结果去重表:以 (attackerClientId, sequence) 为键,256 条队列有界遗忘。
/// 重复到达的 MeleeAttackResult 由此识别并计数。
/// </summary>
public sealed class MeleeResultDedupe
{
    private readonly HashSet<long> m_seen = new HashSet<long>();
    private readonly Queue<long> m_order = new Queue<long>();
    private const int Capacity = 256;

    public long Accepted { get; private set; }
    public long Duplicates { get; private set; }

    /// <summary>首次到达返回 true;重复返回 false 并计数。</summary>
    public bool TryAccept(int attackerClientId, long sequence)
    {
        // Invalid ids or sequences return false without counting as duplicates.
        if (sequence <= 0 || attackerClientId < 0) return false;
        // The client id goes above bit 40 and the sequence keeps its low 40 bits; for example,
        // client 3 with sequence 5 gives 3298534883333.
        long key = ((long)attackerClientId << 40) ^ (sequence & 0xFFFFFFFFFFL);
        if (!m_seen.Add(key))
        {
            Duplicates++;
            return false;
        }
        m_order.Enqueue(key);
        while (m_order.Count > Capacity)
            m_seen.Remove(m_order.Dequeue());
        Accepted++;
        return true;
    }

    public void Reset()
    {
        m_seen.Clear();
        m_order.Clear();
    }

    public string Describe()
    {
        return "meleeResultAccepted=" + Accepted + " meleeResultDuplicate=" + Duplicates;
    }
}
