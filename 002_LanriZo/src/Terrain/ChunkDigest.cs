/*
 * Fingerprints one 16×16×256 chunk of packed cell values so two copies can be compared cheaply.
 * ComputePacked folds 65536 cells into sixteen per-slice FNV-1a accumulators, and Value XORs them
 * together, adding the shaft term when IncludeShafts is set; DifferingSlices then narrows a
 * mismatch to particular slices. ComputeShafts has to run after ComputePacked, because
 * ComputePacked zeroes the shaft term. The top-layer fingerprint is kept apart, never enters Value
 * and is compared only through TopLayerMatches. DigestWorkResult carries one finished computation,
 * where an empty Error means success.
 */
namespace LanriZo.Terrain;

using System;
using System.Collections.Generic;

/// <summary>
/// 区块摘要：十六个切片各自做 FNV-1a 聚合，整体值为各切片（及可选竖井项）的异或。
/// </summary>
public sealed class ChunkDigest {
    public const int SizeXZ = 16;
    public const int Height = 256;
    public const int SliceCount = 16;
    public const int SliceHeight = 16;
    /// <summary>
    /// 16×16×16 gives 4096 cells per slice, and 16 slices of 4096 give 65536 = Height*Height, which
    /// is the array size the compute methods require.
    /// </summary>
    public const int CellsPerSlice = SizeXZ * SizeXZ * SliceHeight;

    private readonly uint[] m_slices = new uint[SliceCount];
    private uint m_shaftHash;
    private bool m_computed;
    private uint m_topHeightHash;
    private uint m_topBlockHash;
    private bool m_topLayerComputed;

    public bool HasValue => m_computed;
    /// <summary>顶层指纹，不参与整体值。</summary>
    public bool HasTopLayer => m_topLayerComputed;
    /// <summary>
    /// Reads 0 until ComputeTopLayer or ComputeTopLayerSnapshot has run, and again after Forget.
    /// </summary>
    public uint TopHeightHash => m_topLayerComputed ? m_topHeightHash : 0u;
    public uint TopBlockHash => m_topLayerComputed ? m_topBlockHash : 0u;

    /// <summary>
    /// True only when both digests hold a top-layer fingerprint and both hashes agree; a missing
    /// fingerprint on either side never counts as a match, even when both are missing.
    /// </summary>
    public bool TopLayerMatches(in ChunkDigest other) {
        return m_topLayerComputed && other != null && other.m_topLayerComputed
            && m_topHeightHash == other.m_topHeightHash
            && m_topBlockHash == other.m_topBlockHash;
    }

    /// <summary>摘要是否把竖井聚合纳入整体值。</summary>
    public bool IncludeShafts { get; set; }

    /// <summary>整体值，等于切片与竖井的异或。</summary>
    public uint Value {
        get {
            if (!m_computed) {
                return 0u;
            }
            // IncludeShafts is read here at read time, not when hashes are computed, so toggling
            // it changes Value without recomputing. Because XOR ignores order, Value does not
            // depend on which slice holds which hash.
            uint hash = IncludeShafts ? m_shaftHash : 0u;
            for (int slice = 0; slice < SliceCount; slice++) {
                hash ^= m_slices[slice];
            }
            return hash;
        }
    }

    public uint SliceValue(int slice) {
        // The unsigned cast turns negatives into huge values (-1 becomes 4294967295), so any index
        // outside 0..15 yields 0 instead of throwing.
        if ((uint)slice >= (uint)SliceCount) {
            return 0u;
        }
        return m_slices[slice];
    }

    public uint ShaftValue => IncludeShafts ? m_shaftHash : 0u;

    public static bool IsValidCell(int x, int y, int z) {
        return (uint)x < (uint)SizeXZ && (uint)y < (uint)Height && (uint)z < (uint)SizeXZ;
    }

    /// <summary>
    /// Example: 37 &gt;&gt; 4 = 2. There is no range check, so 256 gives 16, which SliceValue maps
    /// to 0.
    /// </summary>
    public static int SliceOf(int y) => y >> 4;

    /// <summary>
    /// 单列竖井高度的混合哈希，结果恒非零。
    /// </summary>
    public static uint ShaftHash(int x, int z, int shaft) {
        // Multiply-xorshift mix of the three inputs into 64 bits, folded to 32 bits by XORing the
        // two halves.
        ulong z64 = 14029467366897019727ul
            ^ ((uint)x * 13787848793156543929ul)
            ^ ((uint)z * 10723151780598845931ul)
            ^ ((uint)shaft * 11562461410679940143ul);
        ulong y64 = (z64 ^ (z64 >> 31)) * 11400714819323198485ul;
        ulong x64 = y64 ^ (y64 >> 29);
        uint value = (uint)(x64 ^ (x64 >> 32));
        // A zero mix is replaced by a fixed nonzero constant, so every column adds a nonzero term
        // to the shaft XOR.
        return value != 0u ? value : 2246822507u;
    }

    /// <summary>
    /// 由已取得的方块值计算整体哈希。
    /// </summary>
    public void ComputePacked(ChunkPackedValueSource source) {
        if (source == null) {
            throw new ArgumentNullException(nameof(source));
        }
        // Every slice restarts from the FNV-1a offset basis and the shaft term is cleared, so an
        // earlier ComputeShafts result is discarded.
        for (int s = 0; s < SliceCount; s++) {
            m_slices[s] = 2166136261u;
        }
        m_shaftHash = 0u;
        // Each pass of y covers 256 consecutive indices, so all 65536 are read exactly once. Under
        // the index = height + x*256 + z*4096 layout that ComputeTopLayer reads, each pass is one
        // column, and slice s takes heights 16s..16s+15 of it, which matches SliceOf.
        for (int y = 0; y < Height; y++) {
            int layerBase = y * Height;
            for (int s = 0; s < SliceCount; s++) {
                uint hash = m_slices[s];
                int local = layerBase + (s << 4);
                int localEnd = local + SliceHeight;
                for (int index = local; index < localEnd; index++) {
                    // Bits 10–13 are cleared before hashing, so cells that differ only in those
                    // bits give equal digests. Each 32-bit value is folded in whole rather than
                    // byte by byte.
                    uint view = (uint)(source(index) & 0xFFFFC3FF);
                    hash ^= view;
                    hash *= 16777619u;
                }
                m_slices[s] = hash;
            }
        }
        m_computed = true;
    }

    public void ComputePacked(int[] cells) {
        if (cells == null) {
            throw new ArgumentNullException(nameof(cells));
        }
        // Needs at least 65536 entries; any beyond that are ignored. The fold is the same as in
        // the delegate overload, so equal values give equal slices.
        if (cells.Length < Height * Height) {
            throw new ArgumentException("Cell snapshot is smaller than one chunk.", nameof(cells));
        }
        for (int s = 0; s < SliceCount; s++) {
            m_slices[s] = 2166136261u;
        }
        m_shaftHash = 0u;
        for (int y = 0; y < Height; y++) {
            int layerBase = y * Height;
            for (int s = 0; s < SliceCount; s++) {
                uint hash = m_slices[s];
                int local = layerBase + (s << 4);
                int localEnd = local + SliceHeight;
                for (int index = local; index < localEnd; index++) {
                    hash ^= (uint)(cells[index] & 0xFFFFC3FF);
                    hash *= 16777619u;
                }
                m_slices[s] = hash;
            }
        }
        m_computed = true;
    }

    /// <summary>由每列高度与该高度处的方块值计算顶层指纹。</summary>
    public void ComputeTopLayer(int[] cells, int[] shafts) {
        if (cells == null) {
            throw new ArgumentNullException(nameof(cells));
        }
        if (shafts == null) {
            throw new ArgumentNullException(nameof(shafts));
        }
        if (cells.Length < Height * Height) {
            throw new ArgumentException("Cell array is smaller than one chunk.", nameof(cells));
        }
        if (shafts.Length < Height) {
            throw new ArgumentException("Shaft array is smaller than one chunk.", nameof(shafts));
        }
        uint heightHash = 2166136261u;
        uint blockHash = 2166136261u;
        // Columns are hashed x-major, z-minor; ComputeTopLayerSnapshot uses the same order and
        // column index, so the two agree for equivalent inputs.
        for (int x = 0; x < SizeXZ; x++) {
            for (int z = 0; z < SizeXZ; z++) {
                int columnIndex = x + z * SizeXZ;
                // Only the low byte is used as the height, which keeps topCell inside 0..65535 for
                // every column.
                int height = shafts[columnIndex] & 0xFF;
                heightHash ^= (uint)height;
                heightHash *= 16777619u;
                // Example: column x=1, z=2 at height 70 reads index 70 + 256 + 8192 = 8518.
                int topCell = height + (x * Height) + (z * Height * SizeXZ);
                uint view = (uint)(cells[topCell] & 0xFFFFC3FF);
                blockHash ^= view;
                blockHash *= 16777619u;
            }
        }
        m_topHeightHash = heightHash;
        m_topBlockHash = blockHash;
        m_topLayerComputed = true;
    }

    /// <summary>
    /// 由已经取得的顶层高度与方块值计算指纹。
    /// </summary>
    public void ComputeTopLayerSnapshot(int[] topHeights, int[] topValues) {
        if (topHeights == null) {
            throw new ArgumentNullException(nameof(topHeights));
        }
        if (topValues == null) {
            throw new ArgumentNullException(nameof(topValues));
        }
        if (topHeights.Length < Height || topValues.Length < Height) {
            throw new ArgumentException("Top-layer snapshot is smaller than 256 columns.");
        }
        uint heightHash = 2166136261u;
        uint blockHash = 2166136261u;
        for (int x = 0; x < SizeXZ; x++) {
            for (int z = 0; z < SizeXZ; z++) {
                int columnIndex = x + z * SizeXZ;
                // Heights are hashed as given, without the 0xFF mask, so they match
                // ComputeTopLayer only for heights 0..255.
                heightHash ^= (uint)topHeights[columnIndex];
                heightHash *= 16777619u;
                blockHash ^= (uint)(topValues[columnIndex] & 0xFFFFC3FF);
                blockHash *= 16777619u;
            }
        }
        m_topHeightHash = heightHash;
        m_topBlockHash = blockHash;
        m_topLayerComputed = true;
    }

    public void ComputeShafts(Func<int, int, int> shaftSource) {
        m_shaftHash = 0u;
        // The term is cleared first, so it stays 0 when IncludeShafts is off or no source is
        // given. HasValue is not set here.
        if (!IncludeShafts || shaftSource == null) {
            return;
        }
        for (int x = 0; x < SizeXZ; x++) {
            for (int z = 0; z < SizeXZ; z++) {
                m_shaftHash ^= ShaftHash(x, z, shaftSource(x, z));
            }
        }
    }

    public void Forget() {
        for (int s = 0; s < SliceCount; s++) {
            m_slices[s] = 0u;
        }
        m_shaftHash = 0u;
        m_computed = false;
        m_topHeightHash = 0u;
        m_topBlockHash = 0u;
        m_topLayerComputed = false;
    }

    /// <summary>返回与另一摘要不同的切片序号，至多 max 个。</summary>
    public List<int> DifferingSlices(ChunkDigest other, int max = SliceCount) {
        var result = new List<int>();
        if (other == null) {
            return result;
        }
        // Slices are compared raw, without checking HasValue, so a forgotten digest (all zeros)
        // differs from every nonzero computed slice. Indexes come back in ascending order, and a
        // max of 0 or less gives an empty list.
        for (int s = 0; s < SliceCount && result.Count < max; s++) {
            if (m_slices[s] != other.m_slices[s]) {
                result.Add(s);
            }
        }
        return result;
    }

    public bool Matches(ChunkDigest other) {
        // Each side's Value uses its own IncludeShafts setting, so digests of identical cells
        // still differ when only one of them includes shafts.
        return other != null && HasValue && other.HasValue && Value == other.Value;
    }
}

public readonly struct DigestWorkResult {
    public DigestWorkResult(ChunkKey key, int generation, DigestWorkKind kind, uint value, uint topHeightHash, uint topBlockHash, string error, uint purpose = 0u) {
        Key = key;
        Generation = generation;
        Kind = kind;
        Value = value;
        TopHeightHash = topHeightHash;
        TopBlockHash = topBlockHash;
        // A null error is stored as empty, so Succeeded is true for both null and empty error
        // text.
        Error = error ?? string.Empty;
        Purpose = purpose;
    }

    public ChunkKey Key { get; }
    public int Generation { get; }
    public DigestWorkKind Kind { get; }
    public uint Value { get; }
    public uint TopHeightHash { get; }
    public uint TopBlockHash { get; }
    public string Error { get; }
    public bool Succeeded => Error.Length == 0;
    public uint Purpose { get; }
}
