/*
 * Collects a world transfer that arrives as numbered chunks in any order, checking each chunk's
 * index, size and optional checksum before storing it. The constructor fixes the chunk count, for
 * example from PlanChunkCount. Accept fills slots and updates the counters, MissingChunks lists
 * the gaps still open, and Assemble joins the slots in index order once every slot is filled. A
 * nonzero expected checksum only matches if it was produced by the same ComputeChecksum routine.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Join
{
    /// <summary>
    /// 客户端侧的分块接收器：按块校验、去重、拼装。
    /// 块可以乱序到达；缺失的编号可通过 <see cref="MissingChunks"/> 一次性列出。
    /// </summary>
    public sealed class WorldTransferReceiver
    {
        /// <summary>
        /// One slot per chunk index, written once, when that chunk is accepted.
        /// </summary>
        private readonly byte[][] m_chunks;
        /// <summary>
        /// Filled-slot flags. They are checked before the data is validated, so a resend of an
        /// accepted index always counts as a duplicate, whatever bytes it carries.
        /// </summary>
        private readonly bool[] m_received;
        private readonly long[] m_checksums;

        private int m_receivedCount;
        private int m_duplicateCount;
        private int m_rejectedCount;

        /// <summary>
        /// maxChunkBytes only seeds MaxChunkBytes; that property can be changed later and is read
        /// again on every Accept.
        /// </summary>
        public WorldTransferReceiver(int chunkCount, int maxChunkBytes = 65536)
        {
            if (chunkCount <= 0)
            {
                throw new ArgumentOutOfRangeException("chunkCount");
            }

            m_chunks = new byte[chunkCount][];
            m_received = new bool[chunkCount];
            m_checksums = new long[chunkCount];
            MaxChunkBytes = maxChunkBytes;
        }

        public int ChunkCount => m_chunks.Length;

        public int ReceivedCount => m_receivedCount;

        public int DuplicateCount => m_duplicateCount;

        public int RejectedCount => m_rejectedCount;

        public int MaxChunkBytes { get; set; }

        /// <summary>全部块都已收到。</summary>
        public bool IsComplete => m_receivedCount == m_chunks.Length;

        /// <summary>
        /// Example: 3 of 8 chunks received gives 3 / 8 * 100 = 37.5.
        /// </summary>
        public double ProgressPercent => (double)m_receivedCount / m_chunks.Length * 100.0;

        public long ReceivedBytes { get; private set; }

        /// <summary>尝试接收一块。返回是否被接受，以及被拒绝的原因（若被拒绝）。</summary>
        public ChunkAccept Accept(int index, byte[] data, long checksum)
        {
            // Checks run in a fixed order: index range, duplicate, empty data, size, checksum.
            // Only the duplicate case feeds DuplicateCount; every other failure feeds
            // RejectedCount.
            if (index < 0 || index >= m_chunks.Length)
            {
                m_rejectedCount++;
                return ChunkAccept.OutOfRange;
            }

            if (m_received[index])
            {
                m_duplicateCount++;
                return ChunkAccept.Duplicate;
            }

            if (data == null || data.Length == 0)
            {
                m_rejectedCount++;
                return ChunkAccept.TooLarge;
            }

            if (data.Length > MaxChunkBytes)
            {
                m_rejectedCount++;
                return ChunkAccept.TooLarge;
            }

            // An expected checksum of 0 skips verification. ComputeChecksum never returns 0, so 0
            // is free to mean "no checksum".
            if (checksum != 0 && ComputeChecksum(data) != checksum)
            {
                m_rejectedCount++;
                return ChunkAccept.ChecksumFailed;
            }

            // The caller's array is stored by reference, so its contents still matter until
            // Assemble runs.
            m_chunks[index] = data;
            m_checksums[index] = checksum;
            m_received[index] = true;
            m_receivedCount++;
            ReceivedBytes += data.Length;
            return ChunkAccept.Accepted;
        }

        /// <summary>列出还没拿到的编号（最多 <paramref name="max"/> 个）。</summary>
        public List<int> MissingChunks(int max = 64)
        {
            var missing = new List<int>();
            // Scans from index 0 upward, so the lowest gaps come first, and stops once max entries
            // are found. A max of 0 or less returns an empty list.
            for (int i = 0; i < m_received.Length && missing.Count < max; i++)
            {
                if (!m_received[i])
                {
                    missing.Add(i);
                }
            }

            return missing;
        }

        /// <summary>全部块到齐后一次性拼装成数据数组。</summary>
        public byte[] Assemble()
        {
            // Returns null instead of throwing while any chunk is still missing.
            if (!IsComplete)
            {
                return null;
            }

            long total = 0;
            // Every slot is non-null here because IsComplete means all flags are set.
            for (int i = 0; i < m_chunks.Length; i++)
            {
                total += m_chunks[i].Length;
            }

            byte[] data = new byte[total];
            int offset = 0;
            for (int i = 0; i < m_chunks.Length; i++)
            {
                Buffer.BlockCopy(m_chunks[i], 0, data, offset, m_chunks[i].Length);
                offset += m_chunks[i].Length;
            }

            return data;
        }

        /// <summary>按块大小把总字节数划分为块数。</summary>
        public static int PlanChunkCount(long totalBytes, int chunkBytes)
        {
            if (totalBytes <= 0 || chunkBytes <= 0)
            {
                return 0;
            }

            // Ceiling division. For example, 100000 bytes in 65536-byte chunks gives (100000 +
            // 65535) / 65536 = 2 chunks.
            return (int)((totalBytes + chunkBytes - 1) / chunkBytes);
        }

        /// <summary>
        /// The 64-bit FNV-1a offset basis and prime, stored as signed longs.
        /// </summary>
        private const long FnvOffsetBasis = 1469598103934665603L;
        private const long FnvPrime = 1099511628211L;

        /// <summary>FNV-1a 风格的 64 位字节校验（结果不为 0）。</summary>
        public static long ComputeChecksum(byte[] data, int offset, int length)
        {
            // A null array or a non-positive length yields 0. The whole-array overload below
            // returns the offset basis for an empty array, so the two agree only on non-empty
            // input.
            if (data == null || length <= 0)
            {
                return 0;
            }

            long hash = FnvOffsetBasis;
            for (int i = 0; i < length; i++)
            {
                // XOR the byte in first, then multiply, in the FNV-1a order. The multiply wraps
                // silently in the default unchecked context.
                hash ^= data[offset + i];
                hash *= FnvPrime;
            }

            // A hash that lands on 0 is mapped to 1, which keeps 0 reserved as "no checksum" in
            // Accept.
            return hash == 0 ? 1 : hash;
        }

        /// <summary>对整个数组做校验。</summary>
        public static long ComputeChecksum(byte[] data)
        {
            // Same steps as the range overload over every byte. A null array throws from the
            // foreach.
            long hash = FnvOffsetBasis;
            foreach (byte value in data)
            {
                hash ^= value;
                hash *= FnvPrime;
            }

            return hash == 0 ? 1 : hash;
        }
    }
}
