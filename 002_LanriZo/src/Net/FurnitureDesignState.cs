/*
 * Holds immutable furniture state snapshots. Each one carries a revision number, a flag for a full
 * snapshot versus a delta, and an optional reason. Each constructor turns null lists into empty
 * arrays, so readers can iterate and count without null checks.
 */
using System;
using System.Collections.Generic;
using LanriZo.Furniture;

namespace LanriZo.Net
{
    public sealed class FurnitureDesignStateData
    {
        public FurnitureDesignStateData(int revision, bool full, string reason,
            IReadOnlyList<FurnitureDesignRecord> designs, IReadOnlyList<int> removed)
        {
            Revision = revision;
            Full = full;
            Reason = reason ?? string.Empty;
            Designs = designs ?? Array.Empty<FurnitureDesignRecord>();
            Removed = removed ?? Array.Empty<int>();
        }
        public int Revision { get; }
        public bool Full { get; }
        public string Reason { get; }
        public IReadOnlyList<FurnitureDesignRecord> Designs { get; }
        public IReadOnlyList<int> Removed { get; }
    }

    public sealed class FurnitureContentData
    {
        /// <summary>
        /// sets is optional and defaults to null, which becomes an empty list.
        /// </summary>
        public FurnitureContentData(int revision, bool full, string reason, IReadOnlyList<int> indices,
            IReadOnlyList<long> hashes, IReadOnlyList<FurnitureSetRecord> sets = null)
        {
            Revision = revision;
            Full = full;
            Reason = reason ?? string.Empty;
            Indices = indices ?? Array.Empty<int>();
            Hashes = hashes ?? Array.Empty<long>();
            Sets = sets ?? Array.Empty<FurnitureSetRecord>();
        }
        public int Revision { get; }
        public bool Full { get; }
        public string Reason { get; }
        /// <summary>
        /// Indices and Hashes are separate lists, and the constructor does not compare their
        /// lengths.
        /// </summary>
        public IReadOnlyList<int> Indices { get; }
        public IReadOnlyList<long> Hashes { get; }
        public IReadOnlyList<FurnitureSetRecord> Sets { get; }
        public string Describe()
        {
            // Only Indices is counted. Hashes and Sets are not reported, and the reason part is
            // left out when Reason is empty.
            return "rev=" + Revision + (Full ? " full" : " delta") + " designs=" + Indices.Count +
                   (string.IsNullOrEmpty(Reason) ? string.Empty : " reason=" + Reason);
        }
    }
}
