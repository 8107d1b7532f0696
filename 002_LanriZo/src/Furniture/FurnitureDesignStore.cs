/*
 * Keeps furniture designs in a sparse map keyed by index 0..1023, with a revision that only moves
 * forward. Adopt merges a full snapshot. Apply commits a batch of upserts, then removals.
 * Reconcile checks a manifest of index/hash pairs and drops local records the manifest omits.
 * Apply and Reconcile ignore input older than Revision, and each accepting path raises Revision
 * only when the incoming value is higher. Records are cloned on the way in.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Furniture
{
    /// <summary>
    /// 稀疏家具设计存储：全量收养、事务提交与缓存对账。
    /// </summary>
    public sealed class FurnitureDesignStore
    {
        private readonly Dictionary<int, FurnitureDesignRecord> m_designs = new Dictionary<int, FurnitureDesignRecord>();

        public int Revision { get; private set; }
        public int Count { get { return m_designs.Count; } }
        /// <summary>
        /// A live view of the dictionary keys, so it changes as the store changes.
        /// </summary>
        public IReadOnlyCollection<int> Indices { get { return m_designs.Keys; } }
        public bool Contains(int index) { return m_designs.ContainsKey(index); }
        public bool TryGet(int index, out FurnitureDesignRecord record) { return m_designs.TryGetValue(index, out record); }

        public void Reset()
        {
            m_designs.Clear();
            Revision = 0;
        }

        /// <summary>仅重置修订号，保留设计。</summary>
        public void ResetRevision()
        {
            // After this, Adopt, Apply or Reconcile calls with any revision of at least 0 pass the
            // stale check.
            Revision = 0;
        }

        public const int MaxDesigns = 1024;

        public static bool IsValidIndex(int index) { return index >= 0 && index < MaxDesigns; }

        /// <summary>稳定排序快照（index 升序），用于确定性的发送帧内容。</summary>
        public List<FurnitureDesignRecord> SnapshotSorted()
        {
            List<FurnitureDesignRecord> list = new List<FurnitureDesignRecord>(m_designs.Values);
            // Dictionary enumeration order is not guaranteed, so sorting makes the output depend
            // only on the indices.
            list.Sort(delegate(FurnitureDesignRecord a, FurnitureDesignRecord b)
            {
                return a.Index.CompareTo(b.Index);
            });
            return list;
        }

        /// <summary>入世/重连全量快照收养。统计内容冲突数并返回条目数。</summary>
        public int Adopt(IReadOnlyList<FurnitureDesignRecord> records, int revision, out int conflicts)
        {
            conflicts = 0;
            if (records != null)
            {
                for (int i = 0; i < records.Count; i++)
                {
                    FurnitureDesignRecord record = records[i];
                    // Invalid entries are skipped without counting. Adopt never clears, so records
                    // absent from the snapshot stay.
                    if (record == null || !IsValidIndex(record.Index)) continue;
                    FurnitureDesignRecord existing;
                    if (m_designs.TryGetValue(record.Index, out existing) && !existing.SameContent(record))
                        conflicts++;
                    m_designs[record.Index] = record.Clone();
                }
            }
            if (revision > Revision) Revision = revision;
            // Returns the store's total size after merging, including records kept from before.
            return m_designs.Count;
        }

        /// <summary>事务提交：先增改，再删除；Revision 单调不减。</summary>
        public FurnitureDesignApplyResult Apply(IReadOnlyList<FurnitureDesignRecord> upserts, IReadOnlyList<int> removed, int revision)
        {
            FurnitureDesignApplyResult result = new FurnitureDesignApplyResult { Revision = Revision };
            // A stale batch changes nothing and reports the current revision.
            if (revision < Revision)
            {
                result.Stale = true;
                return result;
            }
            if (upserts != null)
            {
                for (int i = 0; i < upserts.Count; i++)
                {
                    FurnitureDesignRecord record = upserts[i];
                    if (record == null || !IsValidIndex(record.Index))
                    {
                        // Null or out-of-range upserts are counted as conflicts rather than
                        // rejecting the whole batch.
                        result.Conflict++;
                        continue;
                    }
                    FurnitureDesignRecord existing;
                    if (m_designs.TryGetValue(record.Index, out existing))
                    {
                        if (existing.SameContent(record))
                        {
                            result.Duplicate++;   // 幂等：同一 upsert 重放为 no-op
                        }
                        else
                        {
                            result.Conflict++;   // 同 index 不同内容：覆盖
                            result.Updated++;
                            m_designs[record.Index] = record.Clone();
                        }
                    }
                    else
                    {
                        result.Added++;
                        m_designs[record.Index] = record.Clone();
                    }
                }
            }
            if (removed != null)
            {
                for (int i = 0; i < removed.Count; i++)
                {
                    int index = removed[i];
                    // Removals run after upserts, so an index in both lists ends up removed.
                    if (m_designs.Remove(index))
                    {
                        result.Removed++;
                    }
                    else
                    {
                        result.RemoveMissed++;
                    }
                }
            }
            // An equal revision is accepted and leaves Revision unchanged, so a replayed batch is
            // processed and counted as duplicates.
            if (revision > Revision) Revision = revision;
            result.Revision = Revision;
            return result;
        }

        /// <summary>
        /// 缓存对账。
        /// 只比较 index + hash：内容一致 = matched；
        /// 清单有而本地无或不一致 = missing；本地有而清单无 = rollback（extra）。
        /// </summary>
        public FurnitureContentReconcileResult Reconcile(IReadOnlyList<int> indices, IReadOnlyList<long> hashes, int revision)
        {
            FurnitureContentReconcileResult result = new FurnitureContentReconcileResult { Revision = Revision };
            if (indices == null || hashes == null || indices.Count != hashes.Count)
            {
                result.Malformed = true;
                return result;
            }
            if (revision < Revision)
            {
                result.Stale = true;
                return result;
            }
            // 重复 index 是畸形清单
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < indices.Count; i++)
            {
                int index = indices[i];
                // A malformed manifest returns before any removal, though Matched and Missing
                // already hold partial counts.
                if (!IsValidIndex(index) || !seen.Add(index))
                {
                    result.Malformed = true;
                    return result;
                }
                FurnitureDesignRecord local;
                if (m_designs.TryGetValue(index, out local) && local.ContentHash == hashes[i])
                {
                    result.Matched++;
                }
                else
                {
                    // Missing only counts. A mismatched local record is neither fetched nor
                    // dropped here.
                    result.Missing++;
                }
            }
            // 本地多余条目 = 回滚
            List<int> rollback = new List<int>();
            foreach (KeyValuePair<int, FurnitureDesignRecord> pair in m_designs)
            {
                if (!seen.Contains(pair.Key)) rollback.Add(pair.Key);
            }
            for (int i = 0; i < rollback.Count; i++)
            {
                m_designs.Remove(rollback[i]);
            }
            result.Extra = rollback.Count;
            result.RolledBack = rollback;
            if (revision > Revision) Revision = revision;
            result.Revision = Revision;
            return result;
        }
    }
}
