using Engine;

namespace LanriZo.Terrain
{
    /// <summary>Which engine system performed a mutation.</summary>
    public enum ReplicaMutationSource : byte
    {
        /// <summary>
        /// The numbers are explicit and may travel between peers, so a new source must take the
        /// next free value rather than reuse or renumber one.
        /// </summary>
        Fluid = 0,
        Magma = 1,
        Fire = 2,
        Weather = 3,
        Grass = 4,
        Plant = 5,
        DeciduousLeaves = 6,
        Cactus = 7,
        Rot = 8,
        Carpet = 9,
        FallenLeaves = 10,
        Soil = 11,
        Ivy = 12,
        Sapling = 13,
        Explosion = 14,
        CreatureSpawn = 15,
        Spawn = 16,
        Electricity = 17,
        /// <summary>
        /// Unknown sits among the numbered sources rather than at zero, so a default value reads as
        /// Fluid.
        /// </summary>
        Unknown = 18,
        Fuse = 19,
        Collapsing = 20,
        Campfire = 21,
        GrassTrap = 22,
        WoodDecay = 23,
        Treasure = 24,
        CellChangeQueue = 25,
        BlocksScanner = 26,
        Piston = 27,
    }

    /// <summary>What kind of change a chunk mutation carries.</summary>
    [System.Flags]
    public enum ChunkMutationKind : byte
    {
        None = 0,
        Season = 1,
        Leaves = 2,
        Content = 4,
    }

    /// <summary>Verification state of a chunk against the host.</summary>
    public enum ChunkFreshness : byte
    {
        /// <summary>
        /// A chunk starts at Unverified until a check against the host begins.
        /// </summary>
        Unverified = 0,
        Verifying = 1,
        Fresh = 2,
        Stale = 3,
    }

    /// <summary>The engine pipeline stage observed for a digest-eligible wire chunk.</summary>
    public enum ChunkContentStage : byte
    {
        NotLoaded = 0,
        Contents = 1,
        ContentValid = 2,
    }

    /// <summary>
    /// ReVerified marks a chunk that passed verification again after an earlier pass.
    /// </summary>
    public enum ChunkVerifyState : byte
    {
        None = 0,
        Requested = 1,
        Verified = 2,
        Failed = 3,
        ReVerified = 4,
    }

    /// <summary>Why a chunk is not yet ready for a digest.</summary>
    public enum ChunkStallReason : byte
    {
        /// <summary>
        /// None means there is nothing stalling the chunk.
        /// </summary>
        None = 0,
        Serializer = 1,
        Contents = 2,
        NoUpdateLocation = 3,
        LocationsUnknown = 4,
    }

    public enum ChunkResidencyEvent : byte
    {
        None = 0,
        Allocated = 1,
        Freed = 2,
        BecameResident = 3,
        BecameNotResident = 4,
        WireExcluded = 5,
        WireRestored = 6,
    }
}
