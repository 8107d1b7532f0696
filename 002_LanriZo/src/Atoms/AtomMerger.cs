/*
 * Groups incoming atom samples into buckets and turns each bucket into a few size-capped packets.
 * Enqueue resolves each sample's descriptor through the registry. Urgent atoms become single-atom
 * packets immediately; other samples join a bucket keyed by tier, delivery, shard, actor and the
 * next window boundary. Flush first drains the urgent list, then emits every bucket whose boundary
 * has passed, in sorted order. Within a bucket, samples are regrouped per atom id, reduced by the
 * descriptor's merge policy and packed under the atom-count and byte limits. Both paths update
 * shared running counters that Stats snapshots.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Atoms;

/// <summary>
/// 合并后的单条记录。Count == 1 表示它本身就是一个未合并的原子；
/// 否则表示由 Count 个样本合并而成。
/// </summary>
public sealed class MergedAtom
{
    public ushort AtomId;
    public byte Version;
    public long Seq;
    public int ActorId;
    public int ShardId;
    public int MergeKey;
    public int PayloadBytes;
    /// <summary>
    /// Number of input samples this record stands for: 1 for urgent and NoMerge atoms, the whole
    /// group for Replace and Accumulate, and the per-key share for CoalesceByKey.
    /// </summary>
    public int Count;
}

public sealed class MergedPacket
{
    public long PacketSeq;
    public AtomTier Tier;
    public AtomDelivery Delivery;
    public int ShardId;
    /// <summary>
    /// Stays -1 only when no actor is assigned, because both packet builders in AtomMerger copy the
    /// sample's or bucket's actor.
    /// </summary>
    public int ActorId = -1;
    public bool Urgent;
    public readonly List<MergedAtom> Atoms = new List<MergedAtom>();
    public int PayloadBytes;

    public int Bytes
    {
        get
        {
            // Payload plus a flat 8 bytes per atom, independent of MergeOptions and without
            // envelope overhead. For example, three 40-byte atoms give 120 + 24 = 144. This is the
            // figure added to BytesOut.
            return PayloadBytes + Atoms.Count * 8;
        }
    }
}

public readonly struct MergeStats
{
    public long SamplesIn { get; }
    public long AtomsOut { get; }
    public long PacketsOut { get; }
    public long BytesIn { get; }
    public long BytesOut { get; }
    public long RejectedUnknown { get; }
    public long DroppedOverflow { get; }
    public long UrgentPackets { get; }

    public MergeStats(long samplesIn, long atomsOut, long packetsOut, long bytesIn, long bytesOut, long rejectedUnknown, long droppedOverflow, long urgentPackets)
    {
        SamplesIn = samplesIn;
        AtomsOut = atomsOut;
        PacketsOut = packetsOut;
        BytesIn = bytesIn;
        BytesOut = bytesOut;
        RejectedUnknown = rejectedUnknown;
        DroppedOverflow = droppedOverflow;
        UrgentPackets = urgentPackets;
    }

    public double AtomReduction
    {
        get
        {
            // Fraction of samples removed by merging. 100 samples out as 25 atoms gives 1 - 0.25 =
            // 0.75, and zero input reports 0 instead of dividing by zero.
            return SamplesIn == 0 ? 0d : 1d - (double)AtomsOut / SamplesIn;
        }
    }

    public double ByteReduction
    {
        get
        {
            return BytesIn == 0 ? 0d : 1d - (double)BytesOut / BytesIn;
        }
    }
}

public sealed class MergeOptions
{
    /// <summary>
    /// Divided by a tier's rate in BucketTicks to size each bucket window.
    /// </summary>
    public int TicksPerSecond { get; set; } = 100;
    public int MaxAtomsPerPacket { get; set; } = 24;
    /// <summary>
    /// EmitBucket closes a packet when envelope overhead plus each atom's payload and per-atom
    /// overhead would exceed this, except for a packet's first atom.
    /// </summary>
    public int MaxPacketBytes { get; set; } = 1200;
    public int MaxSamplesPerBucket { get; set; } = 512;
    public int EnvelopeOverheadBytes { get; set; } = 24;
    public int PerAtomOverheadBytes { get; set; } = 8;
    public bool MergeAcrossActors { get; set; }
}

/// <summary>
/// 同 (tier, delivery, shard, actor, 采样边界) 的样本按各原子的合并策略并成少量包。
/// <para>
/// 紧急原子绕过合并，在下一次 Flush 时立即发送。
/// </para>
/// </summary>
public sealed class AtomMerger
{
    private readonly AtomRegistry m_registry;
    private readonly MergeOptions m_options;
    /// <summary>
    /// Atoms of different ids share a bucket whenever tier, delivery, shard, actor and due tick
    /// match; the merge policy is applied later, per id.
    /// </summary>
    private readonly Dictionary<BucketKey, Bucket> m_buckets = new Dictionary<BucketKey, Bucket>();
    private readonly List<MergedPacket> m_urgent = new List<MergedPacket>();
    /// <summary>
    /// One counter serves both paths. Urgent packets take their number during Enqueue, and bucket
    /// packets take theirs during Flush.
    /// </summary>
    private long m_packetSeq;

    // 统计
    private long m_samplesIn;
    private long m_atomsOut;
    private long m_packetsOut;
    private long m_bytesIn;
    private long m_bytesOut;
    private long m_rejectedUnknown;
    private long m_droppedOverflow;
    private long m_urgentPackets;

    public AtomMerger(AtomRegistry registry, MergeOptions options = null)
    {
        m_registry = registry ?? throw new ArgumentNullException(nameof(registry));
        m_options = options ?? new MergeOptions();
    }

    public MergeStats Stats
    {
        get
        {
            return new MergeStats(m_samplesIn, m_atomsOut, m_packetsOut, m_bytesIn, m_bytesOut, m_rejectedUnknown, m_droppedOverflow, m_urgentPackets);
        }
    }

    public int PendingBucketCount => m_buckets.Count;

    /// <summary>层级对应的采样窗口（ticks），最低 1 tick。</summary>
    private long BucketTicks(AtomTier tier)
    {
        // The tier's numeric value is used as a rate in Hz, and the window is TicksPerSecond
        // divided by it, rounded up. At 100 ticks and 8 Hz that is 12 remainder 4, so 13. A rate
        // above TicksPerSecond divides to 0 and is clamped to 1.
        int hz = (int)tier;
        if (hz <= 0)
        {
            hz = 1;
        }
        int window = m_options.TicksPerSecond / hz;
        if (window < 1)
        {
            return 1;
        }
        return m_options.TicksPerSecond % hz == 0 ? window : window + 1;
    }

    /// <summary>给定入桶 tick，下一个采样边界（严格大于 arrival）。</summary>
    internal static long NextDueTick(long arrivalTick, long windowTicks)
    {
        if (windowTicks <= 0) windowTicks = 1;
        if (arrivalTick < 0) arrivalTick = 0;
        // Rounds arrival down to its window start and moves one window on. With window 13, arrival
        // 25 gives (1 + 1) * 13 = 26, and arrival 26 gives 39, never 26 itself.
        return (arrivalTick / windowTicks + 1L) * windowTicks;
    }

    /// <summary>
    /// 入队一个样本。返回 false 表示被拒绝（未知原子）或溢出丢弃（可靠桶满）。
    /// </summary>
    public bool Enqueue(in AtomSample sample, long arrivalTick)
    {
        AtomDescriptor descriptor;
        // Resolution falls back to the highest registered version not above the sample's, so newer
        // senders still match an older descriptor.
        if (!m_registry.TryResolve(sample.AtomId, sample.Version, out descriptor))
        {
            // 未知原子：计数后拒绝。
            m_rejectedUnknown++;
            return false;
        }

        // The urgent path skips buckets entirely. Its stats are counted now, so BytesOut includes
        // the packet before it has been flushed.
        if (descriptor.Urgent)
        {
            MergedPacket urgent = new MergedPacket
            {
                PacketSeq = ++m_packetSeq,
                Tier = descriptor.Tier,
                Delivery = descriptor.Delivery,
                ShardId = sample.ShardId,
                ActorId = sample.ActorId,
                Urgent = true,
            };
            urgent.Atoms.Add(ToMerged(sample, 1));
            urgent.PayloadBytes = sample.PayloadBytes;
            m_urgent.Add(urgent);
            m_urgentPackets++;
            m_samplesIn++;
            m_atomsOut++;
            m_packetsOut++;
            m_bytesIn += sample.PayloadBytes;
            m_bytesOut += urgent.Bytes;
            return true;
        }

        long windowTicks = BucketTicks(descriptor.Tier);
        long dueTick = NextDueTick(arrivalTick, windowTicks);
        // Every sample arriving within the same window maps to the same dueTick and therefore to
        // the same bucket.
        BucketKey key = new BucketKey(descriptor.Tier, descriptor.Delivery, sample.ShardId, sample.ActorId, dueTick);
        Bucket bucket;
        if (!m_buckets.TryGetValue(key, out bucket))
        {
            bucket = new Bucket
            {
                Tier = descriptor.Tier,
                Delivery = descriptor.Delivery,
                ShardId = sample.ShardId,
                ActorId = sample.ActorId,
                DueTick = dueTick,
            };
            m_buckets.Add(key, bucket);
        }

        if (bucket.Samples.Count >= m_options.MaxSamplesPerBucket)
        {
            // Replaceable buckets evict the oldest sample so the newest state survives. Any other
            // delivery rejects the new sample instead.
            if (descriptor.Delivery == AtomDelivery.Replaceable)
            {
                // 不可靠：丢最老的，保住最新状态。
                bucket.Samples.RemoveAt(0);
            }
            else
            {
                m_droppedOverflow++;
                return false;
            }
            // Here the eviction is counted as a drop, yet the new sample is still added and
            // Enqueue returns true.
            m_droppedOverflow++;
        }

        bucket.Samples.Add(sample);
        m_samplesIn++;
        m_bytesIn += sample.PayloadBytes;
        return true;
    }

    /// <summary>
    /// 刷新所有 <paramref name="tickIndex"/> 已到采样边界的桶。
    /// 输出顺序确定（tick/tier/shard/actor 升序）保证同帧结果可复现。
    /// </summary>
    public int Flush(long tickIndex, List<MergedPacket> output)
    {
        if (output == null)
        {
            throw new ArgumentNullException(nameof(output));
        }
        int emitted = 0;

        // 先发紧急（绕过合并）。
        for (int i = 0; i < m_urgent.Count; i++)
        {
            output.Add(m_urgent[i]);
            emitted++;
        }
        m_urgent.Clear();

        // With no buckets pending, only the urgent packets are returned.
        if (m_buckets.Count == 0)
        {
            return emitted;
        }

        // Due buckets are copied out first because removing entries from a Dictionary while
        // enumerating it throws.
        List<KeyValuePair<BucketKey, Bucket>> due = new List<KeyValuePair<BucketKey, Bucket>>();
        foreach (KeyValuePair<BucketKey, Bucket> kv in m_buckets)
        {
            if (kv.Value.DueTick <= tickIndex)
            {
                due.Add(kv);
            }
        }
        // Dictionary enumeration order is not relied upon; sorting by due tick, tier, shard and
        // actor makes the emit order repeatable for the same input.
        due.Sort((a, b) =>
        {
            int c = a.Value.DueTick.CompareTo(b.Value.DueTick);
            if (c != 0) return c;
            c = a.Value.Tier.CompareTo(b.Value.Tier);
            if (c != 0) return c;
            c = a.Value.ShardId.CompareTo(b.Value.ShardId);
            if (c != 0) return c;
            return a.Value.ActorId.CompareTo(b.Value.ActorId);
        });

        foreach (KeyValuePair<BucketKey, Bucket> kv in due)
        {
            emitted += EmitBucket(kv.Value, output);
            m_buckets.Remove(kv.Key);
        }
        return emitted;
    }

    /// <summary>为测试 / 收尾强制 flush 全部桶。</summary>
    public int FlushAll(List<MergedPacket> output)
    {
        // With long.MaxValue every DueTick counts as due, so all buckets and urgent packets are
        // emitted.
        return Flush(long.MaxValue, output);
    }

    private int EmitBucket(Bucket bucket, List<MergedPacket> output)
    {
        // 按 atomId 子分组；组内按 policy 合并。
        List<MergedAtom> merged = new List<MergedAtom>();
        Dictionary<ushort, List<AtomSample>> byAtom = new Dictionary<ushort, List<AtomSample>>();
        // Keeps atom ids in first-arrival order, so emission follows arrival rather than
        // dictionary order.
        List<ushort> order = new List<ushort>();
        foreach (AtomSample s in bucket.Samples)
        {
            List<AtomSample> group;
            if (!byAtom.TryGetValue(s.AtomId, out group))
            {
                group = new List<AtomSample>();
                byAtom.Add(s.AtomId, group);
                order.Add(s.AtomId);
            }
            group.Add(s);
        }

        foreach (ushort atomId in order)
        {
            List<AtomSample> group = byAtom[atomId];
            AtomDescriptor descriptor = null;
            // The group holds every version of one id, and the descriptor is resolved from the
            // first sample's version; the group's merge policy comes from that one descriptor.
            m_registry.TryResolve(group[0].AtomId, group[0].Version, out descriptor);
            AtomMergePolicy policy = descriptor.Merge;

            switch (policy)
            {
                case AtomMergePolicy.NoMerge:
                {
                    foreach (AtomSample s in group)
                    {
                        merged.Add(ToMerged(s, 1));
                    }
                    break;
                }
                case AtomMergePolicy.Replace:
                {
                    // Only the newest sample is kept, with Count set to the whole group size.
                    merged.Add(ToMerged(group[group.Count - 1], group.Count));
                    break;
                }
                case AtomMergePolicy.CoalesceByKey:
                {
                    // Keeps the newest sample per MergeKey in first-seen key order. Keys 3, 5, 3
                    // yield key 3 from the third sample with Count 2, then key 5 with Count 1.
                    Dictionary<int, AtomSample> latest = new Dictionary<int, AtomSample>();
                    List<int> keyOrder = new List<int>();
                    foreach (AtomSample s in group)
                    {
                        if (!latest.ContainsKey(s.MergeKey))
                        {
                            keyOrder.Add(s.MergeKey);
                        }
                        latest[s.MergeKey] = s;
                    }
                    foreach (int key in keyOrder)
                    {
                        // Each key's count is found by rescanning the whole group.
                        int count = 0;
                        foreach (AtomSample s in group)
                        {
                            if (s.MergeKey == key) count++;
                        }
                        merged.Add(ToMerged(latest[key], count));
                    }
                    break;
                }
                case AtomMergePolicy.Accumulate:
                {
                    // 多条→1 条摘要：保留最后一条样本，Count 记录合并条数。
                    MergedAtom last = ToMerged(group[group.Count - 1], group.Count);
                    last.Count = group.Count;
                    merged.Add(last);
                    break;
                }
            }
        }

        int packets = 0;
        int index = 0;
        while (index < merged.Count)
        {
            MergedPacket packet = new MergedPacket
            {
                PacketSeq = ++m_packetSeq,
                Tier = bucket.Tier,
                Delivery = bucket.Delivery,
                ShardId = bucket.ShardId,
                ActorId = bucket.ActorId,
            };
            // Every packet starts with envelope overhead. With defaults and 100-byte atoms, 24 +
            // 10 × 108 = 1104 fits, while an eleventh atom would reach 1212 > 1200, so each packet
            // carries 10.
            int bytes = m_options.EnvelopeOverheadBytes;
            while (index < merged.Count
                && packet.Atoms.Count < m_options.MaxAtomsPerPacket)
            {
                int extra = merged[index].PayloadBytes + m_options.PerAtomOverheadBytes;
                // The first atom is always admitted, even when oversized, so the outer loop always
                // advances.
                if (packet.Atoms.Count > 0
                    && bytes + extra > m_options.MaxPacketBytes)
                {
                    break;
                }
                packet.Atoms.Add(merged[index]);
                packet.PayloadBytes += merged[index].PayloadBytes;
                bytes += extra;
                index++;
            }
            output.Add(packet);
            m_atomsOut += packet.Atoms.Count;
            m_packetsOut++;
            m_bytesOut += packet.Bytes;
            packets++;
        }
        return packets;
    }

    /// <summary>
    /// Copies the identity and payload fields from the sample, and the caller supplies how many
    /// samples the record represents.
    /// </summary>
    private static MergedAtom ToMerged(in AtomSample sample, int count)
    {
        return new MergedAtom
        {
            AtomId = sample.AtomId,
            Version = sample.Version,
            Seq = sample.Seq,
            ActorId = sample.ActorId,
            ShardId = sample.ShardId,
            MergeKey = sample.MergeKey,
            PayloadBytes = sample.PayloadBytes,
            Count = count,
        };
    }

    private sealed class Bucket
    {
        public AtomTier Tier;
        public AtomDelivery Delivery;
        public int ShardId;
        public int ActorId;
        public long DueTick;
        public readonly List<AtomSample> Samples = new List<AtomSample>();
    }

    private readonly struct BucketKey : IEquatable<BucketKey>
    {
        private readonly byte m_tier;
        private readonly byte m_delivery;
        private readonly int m_shard;
        private readonly int m_actor;
        private readonly long m_due;

        public BucketKey(AtomTier tier, AtomDelivery delivery, int shard, int actor, long due)
        {
            m_tier = (byte)tier;
            m_delivery = (byte)delivery;
            m_shard = shard;
            m_actor = actor;
            m_due = due;
        }

        public bool Equals(BucketKey other)
        {
            return m_tier == other.m_tier && m_delivery == other.m_delivery
                && m_shard == other.m_shard && m_actor == other.m_actor && m_due == other.m_due;
        }

        public override bool Equals(object obj)
        {
            return obj is BucketKey key && Equals(key);
        }

        public override int GetHashCode()
        {
            // Multiply-by-397 and XOR chain over all five fields, so keys that differ only in due
            // tick hash differently.
            return (((((m_tier * 397) ^ m_delivery) * 397) ^ m_shard) * 397 ^ m_actor) * 397 ^ m_due.GetHashCode();
        }
    }
}
