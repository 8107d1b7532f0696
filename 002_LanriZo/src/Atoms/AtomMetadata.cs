namespace LanriZo.Atoms;

/// <summary>
/// The numeric value of each tier is its replication rate in updates per second, so Hz16 = 16 can
/// be used directly as a rate.
/// </summary>
public enum AtomTier : byte
{
    Hz100 = 100,
    Hz16 = 16,
    Hz8 = 8,
    Hz4 = 4,
    Hz2 = 2,
    Hz1 = 1
}

/// <summary>Wire role of a runtime atom.</summary>
public enum AtomKind : byte
{
    /// <summary>Client asks the host; host answers with the exact gameplay result.</summary>
    Query,

    /// <summary>Client asks the host; host decides and re-broadcasts the resulting State/Event.</summary>
    Intent,

    /// <summary>Local presentation only; never touches authoritative world/inventory/storage.</summary>
    Effect,

    /// <summary>Authoritative domain record, versioned; supersedes older revisions.</summary>
    State,

    /// <summary>Authoritative fact that must be delivered (or reliably recovered) exactly once.</summary>
    Event,

    /// <summary>Must not silently lose an item, block, health, or key after acknowledgement.</summary>
    Ledger
}

public enum AtomAuthority : byte
{
    HostOnly = 0,

    ClientPredictable = 1,

    Either = 2
}

public enum AtomDelivery : byte
{
    Replaceable = 0,

    Reliable = 1
}

/// <summary>
/// Decides how queued samples of one atom combine before they are sent.
/// </summary>
public enum AtomMergePolicy : byte
{
    NoMerge = 0,

    Replace = 1,

    CoalesceByKey = 2,

    Accumulate = 3
}

public enum AtomOrderRequirement : byte
{
    None = 0,

    PerActor = 1,

    PerShard = 2
}

/// <summary>
/// Says how a receiver recovers a lost or superseded sample.
/// </summary>
public enum AtomReconcile : byte
{
    None = 0,

    NextSnapshot = 1,

    PeriodicFloor = 2,

    OnDemandRequest = 3,

    SnapshotRebuild = 4
}

/// <summary>
/// One concrete atom identity.
/// </summary>
public struct AtomSample
{
    /// <summary>
    /// Together with Version, this identifies the atom's wire schema.
    /// </summary>
    public ushort AtomId;

    public byte Version;

    /// <summary>
    /// Orders samples within their ordering scope; a later sample has a higher Seq.
    /// </summary>
    public long Seq;

    /// <summary>Player/entity/client id for per-actor ordering.</summary>
    public int ActorId;

    /// <summary>Spatial shard id for per-shard ordering.</summary>
    public int ShardId;

    /// <summary>
    /// Used only by CoalesceByKey merging; samples with the same key collapse into one.
    /// </summary>
    public int MergeKey;

    /// <summary>
    /// This is the payload size alone and does not count the metadata fields.
    /// </summary>
    public int PayloadBytes;
}
