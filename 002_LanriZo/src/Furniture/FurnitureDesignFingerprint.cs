/*
 * Folds design records into 64-bit FNV-style fingerprints, using the same Mix and MixString steps
 * as FurnitureDesignHash. Of derives one record's value from its index and cached ContentHash.
 * OfAll chains each non-null record's identity fields and content hash in list order, so
 * reordering the list changes the result.
 */
namespace LanriZo.Furniture
{
    /// <summary>
    /// 设计来源指纹。
    /// </summary>
    public static class FurnitureDesignFingerprint
    {
        public static long Of(FurnitureDesignRecord record)
        {
            if (record == null)
            {
                return 0;
            }

            // The index is used as the Mix seed, so the index feeds into the result alongside the
            // content hash.
            return (FurnitureDesignHash.Mix(record.Index, record.ContentHash.GetHashCode())
                ^ record.ContentHash) * 1099511628211L;
        }

        public static long OfAll(System.Collections.Generic.IReadOnlyList<FurnitureDesignRecord> records)
        {
            long hash = 1469598103934665603L;
            if (records != null)
            {
                for (int i = 0; i < records.Count; i++)
                {
                    FurnitureDesignRecord record = records[i];
                    if (record == null)
                    {
                        continue;
                    }
                    hash = FurnitureDesignHash.Mix(hash, record.Index);
                    hash = FurnitureDesignHash.MixString(hash, record.Name);
                    hash = FurnitureDesignHash.Mix(hash, record.InteractionMode);
                    hash = FurnitureDesignHash.Mix(hash, record.LinkedIndex);
                    hash = FurnitureDesignHash.MixString(hash, record.FurnitureSet);
                    hash ^= record.ContentHash;
                    hash *= 1099511628211L;
                }
            }
            // A computed zero becomes 1. An empty or null list returns the FNV offset basis
            // unchanged.
            return hash == 0 ? 1 : hash;
        }
    }
}
