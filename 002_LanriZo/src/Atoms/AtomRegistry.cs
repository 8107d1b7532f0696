/*
 * Registers atom descriptors and looks them up either by exact (Id, Version) or by newest
 * compatible version. Register applies validity checks, then records each descriptor in three
 * places: a per-Id list sorted by version, an exact-match table, and the registration-order list
 * exposed as All. Validate walks each per-Id list and reports changes in Kind, Delivery or Tier
 * between neighbouring versions.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Atoms;

public readonly struct AtomRegistration
{
    public bool Accepted { get; }
    public string Reason { get; }

    public AtomRegistration(bool accepted, string reason)
    {
        Accepted = accepted;
        // A null reason is stored as an empty string.
        Reason = reason ?? string.Empty;
    }
}

/// <summary>
/// 原子注册表。纯元数据结构（只有 添加 / 查询 / 列出 / 校验）：
/// 绝不持有实体 / 世界 / 客户端任何一边的引用，是媒介无关的。
/// </summary>
public sealed class AtomRegistry
{
    private readonly Dictionary<ushort, List<AtomDescriptor>> m_byId = new Dictionary<ushort, List<AtomDescriptor>>();
    private readonly Dictionary<int, AtomDescriptor> m_exact = new Dictionary<int, AtomDescriptor>();
    private readonly List<AtomDescriptor> m_all = new List<AtomDescriptor>();

    public IReadOnlyList<AtomDescriptor> All => m_all;

    private static int Key(ushort id, byte version)
    {
        // Packs the 16-bit id above the 8-bit version, so each pair gets its own int; id 3 version
        // 2 gives 770.
        return (id << 8) | version;
    }

    public AtomRegistration Register(AtomDescriptor descriptor)
    {
        if (descriptor == null)
        {
            return new AtomRegistration(false, "descriptor 为 null");
        }
        if (descriptor.Id == 0)
        {
            return new AtomRegistration(false, "atomId 0 保留");
        }
        if (descriptor.MaxPayloadBytes <= 0)
        {
            return new AtomRegistration(false, "MaxPayloadBytes 必须为正");
        }
        // Only the reliable event case is refused; CoalesceByKey on replaceable events or on other
        // kinds is accepted.
        if (descriptor.Merge == AtomMergePolicy.CoalesceByKey && descriptor.Delivery == AtomDelivery.Reliable && descriptor.Kind == AtomKind.Event)
        {
            return new AtomRegistration(false, "事件类不允许 CoalesceByKey（会静默吞事件）");
        }
        // A duplicate is rejected before any table is touched, so the three collections stay in
        // step.
        if (m_exact.ContainsKey(Key(descriptor.Id, descriptor.Version)))
        {
            return new AtomRegistration(false, "重复注册：" + descriptor.Name + " v" + descriptor.Version);
        }
        List<AtomDescriptor> bucket;
        if (!m_byId.TryGetValue(descriptor.Id, out bucket))
        {
            bucket = new List<AtomDescriptor>();
            m_byId.Add(descriptor.Id, bucket);
        }
        bucket.Add(descriptor);
        // Re-sorting after each add keeps versions ascending, which TryResolve's backward scan and
        // Validate's neighbour comparison depend on.
        bucket.Sort((a, b) => a.Version.CompareTo(b.Version));
        m_exact.Add(Key(descriptor.Id, descriptor.Version), descriptor);
        m_all.Add(descriptor);
        return new AtomRegistration(true, string.Empty);
    }

    /// <summary>精确匹配 (Id, Version)。</summary>
    public bool TryGetExact(ushort id, byte version, out AtomDescriptor descriptor)
    {
        return m_exact.TryGetValue(Key(id, version), out descriptor);
    }

    /// <summary>解析：同 Id 取不超过 version 的最高版本（向后兼容回退）。</summary>
    public bool TryResolve(ushort id, byte version, out AtomDescriptor descriptor)
    {
        descriptor = null;
        List<AtomDescriptor> bucket;
        if (!m_byId.TryGetValue(id, out bucket))
        {
            return false;
        }
        // Scans from the highest version down. With versions 1 and 3 registered, asking for 2
        // returns v1, asking for 5 returns v3, and asking for 0 returns false.
        for (int i = bucket.Count - 1; i >= 0; i--)
        {
            if (bucket[i].Version <= version)
            {
                descriptor = bucket[i];
                return true;
            }
        }
        return false;
    }

    public bool IsKnown(ushort id)
    {
        return m_byId.ContainsKey(id);
    }

    /// <summary>
    /// 兼容性审计：同 Id 的版本链必须不改变 Kind / Delivery / Tier，
    /// 否则老端会把新端数据按错误方式处理。
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> issues = new List<string>();
        foreach (KeyValuePair<ushort, List<AtomDescriptor>> kv in m_byId)
        {
            List<AtomDescriptor> versions = kv.Value;
            // Only adjacent versions are compared, so a change is reported once, at the first
            // version that makes it.
            for (int i = 1; i < versions.Count; i++)
            {
                AtomDescriptor prev = versions[i - 1];
                AtomDescriptor cur = versions[i];
                if (cur.Kind != prev.Kind)
                {
                    issues.Add(cur.Name + " v" + cur.Version + " 改变了 Kind（破坏兼容）");
                }
                if (cur.Delivery != prev.Delivery)
                {
                    issues.Add(cur.Name + " v" + cur.Version + " 改变了 Delivery（破坏合并语义）");
                }
                if (cur.Tier != prev.Tier)
                {
                    issues.Add(cur.Name + " v" + cur.Version + " 改变了 Tier");
                }
            }
        }
        return issues;
    }
}
