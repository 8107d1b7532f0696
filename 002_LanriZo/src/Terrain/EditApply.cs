using Engine;

namespace LanriZo.Terrain
{
    /// <summary>What the host world did with one applied cell write.</summary>
    public struct EditApplyOutcome
    {
        /// <summary>
        /// Holds the cell as it actually ended up, which can differ from what the client asked for.
        /// </summary>
        public int ResultContents;
        public int ResultData;
        public bool DestroyedOldBlock;
        public bool EngineSpawnedPickables;
        public bool HostSpawnedDrops;
        /// <summary>
        /// The number of pickables spawned, kept apart from the two flags that say who spawned
        /// them.
        /// </summary>
        public int SpawnedPickables;
        public bool ResultDiffersFromRequest;
        /// <summary>
        /// Says why no drops were spawned; it stays None when drops were spawned.
        /// </summary>
        public EditDropSkipReason SkipReason;
    }

    /// <summary>Why the host spawned no drops for an applied edit.</summary>
    public enum EditDropSkipReason : byte
    {
        None = 0,
        AirBefore = 1,
        NotDestroyed = 2,
        EngineSpawned = 3,
        NoToolLevel = 4,
        NoDropValues = 5,
        NoHostDrops = 6,
        SpawnFailed = 7,
        /// <summary>
        /// Count is one past the last real value and can size counter arrays.
        /// </summary>
        Count = 8,
    }
}
