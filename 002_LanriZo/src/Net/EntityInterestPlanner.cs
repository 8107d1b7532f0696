using System;
using System.Collections.Generic;

namespace LanriZo.Net {
    /// <summary>
    /// Stable per-user slot table for the per-user interest mask.
    /// Slots are allocated on a user's first interest and never compacted.
    /// Capacity is bounded by the 64-bit mask.
    /// </summary>
    public sealed class EntityInterestSlots {
        /// <summary>
        /// One bit per user in a ulong mask, so at most 64 slots can exist.
        /// </summary>
        public const int MaxUsers = 64;

        public int Count { get { return m_keys.Count; } }

        /// <summary>
        /// Null or unknown keys return -1 and never allocate a slot.
        /// </summary>
        public int IndexOf(string userKey) {
            int slot;
            return userKey != null && m_slots.TryGetValue(userKey, out slot) ? slot : -1;
        }

        /// <summary>
        /// Returns the stable slot for a user, allocating one on first use.
        /// Returns -1 when the 64-slot space is exhausted.
        /// </summary>
        public int GetOrAlloc(string userKey) {
            // Null and empty keys never get a slot, so no mask bit is ever set for them.
            if (string.IsNullOrEmpty(userKey)) {
                return -1;
            }
            int slot;
            if (m_slots.TryGetValue(userKey, out slot)) {
                return slot;
            }
            // Once 64 users hold slots, new users get -1. Slots are never freed except by Reset,
            // so departed users keep theirs.
            if (m_keys.Count >= MaxUsers) {
                return -1;
            }
            // The slot equals the insertion position, which keeps m_keys[slot] and m_slots in
            // agreement. For example, the third new user gets slot 2.
            slot = m_keys.Count;
            m_keys.Add(userKey);
            m_slots[userKey] = slot;
            return slot;
        }

        public string KeyAt(int slot) {
            return slot < 0 || slot >= m_keys.Count ? null : m_keys[slot];
        }

        /// <summary>
        /// Valid only for slots 0..63. C# masks the shift count, so Bit(64) would equal Bit(0).
        /// </summary>
        public static ulong Bit(int slot) {
            return (ulong)1 << slot;
        }

        /// <summary>
        /// Lists the set slot numbers, so mask 0b101 gives "0|2".
        /// </summary>
        public static string Describe(ulong mask) {
            if (mask == 0) {
                return "none";
            }
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < MaxUsers; i++) {
                if ((mask & Bit(i)) != 0) {
                    if (sb.Length > 0) {
                        sb.Append('|');
                    }
                    sb.Append(i);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Clears both maps together so slot numbers restart from 0.
        /// </summary>
        public void Reset() {
            m_slots.Clear();
            m_keys.Clear();
        }

        /// <summary>
        /// Ordinal comparison makes keys match by exact characters, independent of culture.
        /// </summary>
        readonly Dictionary<string, int> m_slots = new Dictionary<string, int>(StringComparer.Ordinal);
        readonly List<string> m_keys = new List<string>(MaxUsers);
    }

    /// <summary>
    /// Pure window-to-window diff for chunk entity interest. Returns the chunk keys
    /// entering and leaving the square window; chunks inside both windows are
    /// excluded. Windows are square, side 2*radius+1, radius&lt;0 clamps to 0.
    /// </summary>
    public static class EntityInterestWindowDiff {
        /// <summary>
        /// The high 32 bits hold X. Z is cast to uint so a negative Z does not sign-extend over X.
        /// For example, (1,-1) gives 0x00000001_FFFFFFFF.
        /// </summary>
        public static long Key(int chunkX, int chunkZ) {
            return ((long)chunkX << 32) ^ (uint)chunkZ;
        }

        public static int KeyX(long key) {
            return (int)(key >> 32);
        }

        public static int KeyZ(long key) {
            // Recovers negative Z through the int cast, so 0xFFFFFFFF gives -1.
            return (int)(key & 0xFFFFFFFFL);
        }

        public static int ChunkOf(float coordinate) {
            // Chunks are 16 units wide. Floor keeps negatives correct: -0.5 maps to chunk -1, not
            // 0.
            return (int)Math.Floor(coordinate / 16f);
        }

        /// <summary>
        /// Chebyshev distance, so the window is a square of side 2*radius+1.
        /// </summary>
        public static bool InWindow(int chunkX, int chunkZ, int centerX, int centerZ, int radius) {
            return Math.Abs(chunkX - centerX) <= radius && Math.Abs(chunkZ - centerZ) <= radius;
        }

        /// <summary>
        /// hadOld=false means no prior window: entered = new window, left empty.
        /// </summary>
        public static void Compute(bool hadOld, int oldCenterX, int oldCenterZ, int oldRadius,
                                   int newCenterX, int newCenterZ, int newRadius,
                                   List<long> entered, List<long> left) {
            if (entered == null) {
                throw new ArgumentNullException("entered");
            }
            if (left == null) {
                throw new ArgumentNullException("left");
            }
            // Outputs are cleared first, so callers can reuse the same lists every call.
            entered.Clear();
            left.Clear();
            if (newRadius < 0) {
                newRadius = 0;
            }
            if (oldRadius < 0) {
                oldRadius = 0;
            }
            // With no previous window, every cell of the new window enters. For radius 2 that is
            // 25 keys.
            if (!hadOld) {
                AddRectangle(newCenterX - newRadius, newCenterZ - newRadius,
                    newCenterX + newRadius, newCenterZ + newRadius, entered);
                return;
            }
            // Bounding rectangle of both windows.
            int minX = Math.Min(oldCenterX - oldRadius, newCenterX - newRadius);
            int maxX = Math.Max(oldCenterX + oldRadius, newCenterX + newRadius);
            int minZ = Math.Min(oldCenterZ - oldRadius, newCenterZ - newRadius);
            int maxZ = Math.Max(oldCenterZ + oldRadius, newCenterZ + newRadius);

            // When the bounding rectangle is far larger than both windows together,
            // the windows cannot overlap, so emitting both windows whole is the same
            // result at a fraction of the cost.
            long unionCells = (long)(maxX - minX + 1) * (maxZ - minZ + 1);
            // Cell count of the old window. For radius 2 that is 5*5=25.
            long windowCells = (long)(2 * oldRadius + 1) * (2 * oldRadius + 1);
            long freshCells = (long)(2 * newRadius + 1) * (2 * newRadius + 1);
            // The shortcut applies only when the bounding box exceeds four times the combined
            // window area. Smaller boxes fall through to the exact per-cell scan.
            if (unionCells > 4L * (windowCells + freshCells)) {
                AddRectangle(oldCenterX - oldRadius, oldCenterZ - oldRadius,
                    oldCenterX + oldRadius, oldCenterZ + oldRadius, left);
                AddRectangle(newCenterX - newRadius, newCenterZ - newRadius,
                    newCenterX + newRadius, newCenterZ + newRadius, entered);
                return;
            }
            // Cells inside both windows, or inside neither, are emitted to neither list.
            for (int x = minX; x <= maxX; x++) {
                for (int z = minZ; z <= maxZ; z++) {
                    bool inOld = InWindow(x, z, oldCenterX, oldCenterZ, oldRadius);
                    bool inNew = InWindow(x, z, newCenterX, newCenterZ, newRadius);
                    if (inNew && !inOld) {
                        entered.Add(Key(x, z));
                    }
                    else if (inOld && !inNew) {
                        left.Add(Key(x, z));
                    }
                }
            }
        }

        static void AddRectangle(int minX, int minZ, int maxX, int maxZ, List<long> target) {
            for (int x = minX; x <= maxX; x++) {
                for (int z = minZ; z <= maxZ; z++) {
                    target.Add(Key(x, z));
                }
            }
        }
    }
}
