/*
 * Holds the metadata for one atom type under an (Id, Version) pair and carries no behaviour of its
 * own. Id, Version, Name and Kind are fixed in the constructor, while the policy fields stay
 * settable. Clone copies every policy field onto a new version.
 */
using System;
using LanriZo.Journal;

namespace LanriZo.Atoms;

/// <summary>
/// 一个原子类型（稳定 (AtomId, Version)）。决定可靠性 / 顺序 / 合并 /
/// 权威 / 审计语义。描述符只是元数据，不带任何实现。
/// </summary>
public sealed class AtomDescriptor
{
    public ushort Id { get; }
    public byte Version { get; }
    public string Name { get; }
    public AtomKind Kind { get; }
    public AtomAuthority Authority { get; set; }
    public AtomDelivery Delivery { get; set; } = AtomDelivery.Reliable;
    public AtomMergePolicy Merge { get; set; }
    public AtomOrderRequirement Order { get; set; } = AtomOrderRequirement.PerActor;
    public AtomReconcile Reconcile { get; set; }
    public AtomTier Tier { get; set; } = AtomTier.Hz8;
    public JournalCategory Journal { get; set; } = JournalCategory.Diagnostics;
    public string Capability { get; set; } = string.Empty;
    public int MaxPayloadBytes { get; set; } = 1024;
    public bool Urgent { get; set; }

    public AtomDescriptor(ushort id, byte version, string name, AtomKind kind)
    {
        Id = id;
        Version = version;
        // A null name falls back to "atom" plus the id, so id 7 with no name becomes "atom7".
        Name = name ?? ("atom" + id);
        Kind = kind;
    }

    /// <summary>
    /// Only Version differs on the copy. Kind, Delivery and Tier therefore stay equal to the
    /// source, which keeps the registry's per-Id version-chain audit quiet for a cloned version.
    /// </summary>
    public AtomDescriptor Clone(byte version)
    {
        return new AtomDescriptor(Id, version, Name, Kind)
        {
            Authority = Authority,
            Delivery = Delivery,
            Merge = Merge,
            Order = Order,
            Reconcile = Reconcile,
            Tier = Tier,
            Journal = Journal,
            Capability = Capability,
            MaxPayloadBytes = MaxPayloadBytes,
            Urgent = Urgent,
        };
    }
}
