/*
 * Finds and checks the block cells a furniture design is built from. TryScan either takes a single
 * furniture cell at the start, or flood-fills face-connected allowed cells from it into a
 * FurnitureSourceScan. The fill stops on a disallowed cell, on more than 4096 cells, or when the
 * bounding-box span reaches 16 on any axis. TryValidate re-checks a collected coordinate/value
 * list against the live world before a build is committed. Each value must still match the world
 * with light bits cleared and lie within 15 of the start per axis, and the set must be
 * face-connected and contain the start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanriZo.Furniture
{
    /// <summary>
    /// Value-type cell key compared by coordinates, used in HashSets for visited and duplicate
    /// checks.
    /// </summary>
    internal readonly struct FurnitureSourceCell : IEquatable<FurnitureSourceCell>
    {
        public FurnitureSourceCell(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public int X { get; }
        public int Y { get; }
        public int Z { get; }

        public bool Equals(FurnitureSourceCell other)
        {
            return X == other.X && Y == other.Y && Z == other.Z;
        }

        public override bool Equals(object obj)
        {
            return obj is FurnitureSourceCell cell && Equals(cell);
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 before each xor makes coordinate order matter, so (1,2,0) and
            // (2,1,0) hash differently.
            return ((X * 397) ^ Y) * 397 ^ Z;
        }

        public override string ToString()
        {
            return X.ToString(CultureInfo.InvariantCulture) + ","
                + Y.ToString(CultureInfo.InvariantCulture) + ","
                + Z.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>来源扫描结果缓冲：各格坐标、值与包围盒。</summary>
    public sealed class FurnitureSourceScan
    {
        /// <summary>
        /// Parallel lists: entry i of X, Y, Z and Values describes the same cell, in the order
        /// cells were added.
        /// </summary>
        private readonly List<int> x = new List<int>(8);
        private readonly List<int> y = new List<int>(8);
        private readonly List<int> z = new List<int>(8);
        private readonly List<int> values = new List<int>(8);

        public IReadOnlyList<int> X { get { return x; } }
        public IReadOnlyList<int> Y { get { return y; } }
        public IReadOnlyList<int> Z { get { return z; } }
        public IReadOnlyList<int> Values { get { return values; } }
        public int Count { get { return x.Count; } }
        /// <summary>
        /// Bounding box of the added cells; all zeros while Count is 0.
        /// </summary>
        public int MinX { get; private set; }
        public int MinY { get; private set; }
        public int MinZ { get; private set; }
        public int MaxX { get; private set; }
        public int MaxY { get; private set; }
        public int MaxZ { get; private set; }
        public bool StartIsFurniture { get; private set; }
        /// <summary>
        /// -1 unless the scan started on a furniture cell.
        /// </summary>
        public int BaseDesignIndex { get; private set; } = -1;

        public void Clear()
        {
            x.Clear();
            y.Clear();
            z.Clear();
            values.Clear();
            StartIsFurniture = false;
            BaseDesignIndex = -1;
            MinX = MaxX = 0;
            MinY = MaxY = 0;
            MinZ = MaxZ = 0;
        }

        internal void Add(int cellX, int cellY, int cellZ, int value)
        {
            if (x.Count == 0)
            {
                MinX = MaxX = cellX;
                MinY = MaxY = cellY;
                MinZ = MaxZ = cellZ;
            }
            else
            {
                // else-if holds because Min <= Max after the first cell, so a coordinate cannot be
                // both below Min and above Max.
                if (cellX < MinX) MinX = cellX;
                else if (cellX > MaxX) MaxX = cellX;
                if (cellY < MinY) MinY = cellY;
                else if (cellY > MaxY) MaxY = cellY;
                if (cellZ < MinZ) MinZ = cellZ;
                else if (cellZ > MaxZ) MaxZ = cellZ;
            }
            x.Add(cellX);
            y.Add(cellY);
            z.Add(cellZ);
            values.Add(value);
        }

        internal void MarkFurnitureStart(int designIndex)
        {
            StartIsFurniture = true;
            BaseDesignIndex = designIndex;
        }
    }

    /// <summary>
    /// 家具来源扫描：起点为家具时只取该格；否则做 6 向闭包并限制格数与跨度，遇禁止格即失败。
    /// </summary>
    public static class FurnitureSourceScanner
    {
        public const int MaxSpan = 16;
        public const int MaxCells = 4096;

        public static bool TryScan(IFurnitureSourceWorld world, int startX, int startY, int startZ, FurnitureSourceScan result, out string reason)
        {
            reason = null;
            if (world == null) { reason = "world-null"; return false; }
            if (result == null) { reason = "result-null"; return false; }
            // Cleared up front, so on failure the result holds whatever cells were added before
            // the scan stopped.
            result.Clear();

            if (!world.IsCellInRange(startX, startY, startZ)) { reason = "start-out-of-range"; return false; }
            if (!world.TryReadCell(startX, startY, startZ, out int startValue)) { reason = "start-missing"; return false; }
            int startContents = FurnitureDesignRules.ContentsOf(startValue);

            // A furniture start skips the flood fill. The result is that one cell plus the design
            // index its data maps to.
            if (world.IsFurnitureContents(startContents))
            {
                result.MarkFurnitureStart(world.GetFurnitureDesignIndex(FurnitureDesignRules.DataOf(startValue)));
                result.Add(startX, startY, startZ, startValue);
                return true;
            }

            // Depth-first search with an explicit stack instead of recursion, so large regions do
            // not deepen the call stack.
            Stack<FurnitureSourceCell> stack = new Stack<FurnitureSourceCell>();
            HashSet<FurnitureSourceCell> visited = new HashSet<FurnitureSourceCell>();
            stack.Push(new FurnitureSourceCell(startX, startY, startZ));
            while (stack.Count > 0)
            {
                FurnitureSourceCell cell = stack.Pop();
                // A cell can be pushed by several neighbours; the visited set processes it once.
                if (!visited.Add(cell)) continue;
                // An unreadable cell ends that branch without failing the scan.
                if (!world.TryReadCell(cell.X, cell.Y, cell.Z, out int value)) continue;
                int contents = FurnitureDesignRules.ContentsOf(value);
                int data = FurnitureDesignRules.DataOf(value);
                // Checked before the allowed test, so reaching one disallowed cell fails the whole
                // scan even though it would not have been collected.
                if (world.IsDisallowedCell(contents, data)) { reason = "disallowed"; return false; }
                // Other contents act as walls: they are not collected and their neighbours are not
                // pushed.
                if (!world.IsAllowedContents(contents)) continue;
                // Tested before Add, so the scan fails when a 4097th allowed cell is reached.
                if (result.Count >= MaxCells) { reason = "too-many"; return false; }
                result.Add(cell.X, cell.Y, cell.Z, value);
                // Example: cells at x=0 and x=16 give span 16, which fails. Spans up to 15 (16
                // cells wide) pass.
                if (result.MaxX - result.MinX >= MaxSpan || result.MaxY - result.MinY >= MaxSpan || result.MaxZ - result.MinZ >= MaxSpan)
                { reason = "too-large"; return false; }

                stack.Push(new FurnitureSourceCell(cell.X - 1, cell.Y, cell.Z));
                stack.Push(new FurnitureSourceCell(cell.X + 1, cell.Y, cell.Z));
                stack.Push(new FurnitureSourceCell(cell.X, cell.Y - 1, cell.Z));
                stack.Push(new FurnitureSourceCell(cell.X, cell.Y + 1, cell.Z));
                stack.Push(new FurnitureSourceCell(cell.X, cell.Y, cell.Z - 1));
                stack.Push(new FurnitureSourceCell(cell.X, cell.Y, cell.Z + 1));
            }
            // Happens when the start cell's contents are not allowed, so nothing was collected.
            if (result.Count == 0) { reason = "no-source"; return false; }
            return true;
        }
    }

    /// <summary>
    /// 构建提交前的纯数组来源集合校验。
    /// 不修改世界或任何状态，因此可重复调用且不会产生副作用。
    /// </summary>
    public static class FurnitureSourceSetValidator
    {
        public const int MaxSpan = FurnitureSourceScanner.MaxSpan;

        public static bool TryValidate(
            IReadOnlyList<int> sourceX,
            IReadOnlyList<int> sourceY,
            IReadOnlyList<int> sourceZ,
            IReadOnlyList<int> sourceValues,
            int startX,
            int startY,
            int startZ,
            int baseDesignIndex,
            IFurnitureSourceWorld world,
            out string reason)
        {
            reason = null;
            if (world == null) { reason = "world-null"; return false; }
            if (sourceX == null || sourceY == null || sourceZ == null || sourceValues == null
                || sourceX.Count != sourceY.Count || sourceX.Count != sourceZ.Count || sourceX.Count != sourceValues.Count)
            {
                reason = "sources-length";
                return false;
            }
            int count = sourceX.Count;
            if (count <= 0) { reason = "sources-empty"; return false; }
            if (count > FurnitureSourceScanner.MaxCells) { reason = "sources-too-many:" + count.ToString(CultureInfo.InvariantCulture); return false; }
            // A non-negative base index marks an edit of an existing design, which takes exactly
            // one source cell.
            if (baseDesignIndex >= 0 && count != 1) { reason = "edit-source-count:" + count.ToString(CultureInfo.InvariantCulture); return false; }

            HashSet<FurnitureSourceCell> set = new HashSet<FurnitureSourceCell>();
            bool startInSources = false;
            bool foundFurnitureSource = false;
            for (int i = 0; i < count; i++)
            {
                int x = sourceX[i];
                int y = sourceY[i];
                int z = sourceZ[i];
                if (x == startX && y == startY && z == startZ) startInSources = true;
                if (!world.IsCellInRange(x, y, z)) { reason = "source-out-of-range:" + i.ToString(CultureInfo.InvariantCulture); return false; }
                // Measured per axis from the start cell, not as a bounding box, so a passing set
                // may reach 15 cells either side of the start.
                if (Math.Abs(x - startX) >= MaxSpan || Math.Abs(y - startY) >= MaxSpan || Math.Abs(z - startZ) >= MaxSpan)
                { reason = "source-too-far:" + i.ToString(CultureInfo.InvariantCulture); return false; }
                if (!set.Add(new FurnitureSourceCell(x, y, z))) { reason = "source-duplicate:" + i.ToString(CultureInfo.InvariantCulture); return false; }

                int value = sourceValues[i];
                // Submitted values must already have light bits cleared: 0x3C05 is rejected,
                // 0x0005 is accepted.
                if (FurnitureDesignHash.StripLight(value) != value) { reason = "source-light-mismatch:" + i.ToString(CultureInfo.InvariantCulture); return false; }
                if (!world.TryReadCell(x, y, z, out int observed)) { reason = "source-missing:" + i.ToString(CultureInfo.InvariantCulture); return false; }
                // The world value is compared after clearing its light bits. A light change alone
                // does not make a source stale, but any other change since collection does.
                if (FurnitureDesignHash.StripLight(observed) != value)
                {
                    reason = "stale-source:" + i.ToString(CultureInfo.InvariantCulture)
                        + " expected=" + value.ToString(CultureInfo.InvariantCulture)
                        + " actual=" + observed.ToString(CultureInfo.InvariantCulture);
                    return false;
                }
                int contents = FurnitureDesignRules.ContentsOf(value);
                int data = FurnitureDesignRules.DataOf(value);
                bool isFurniture = world.IsFurnitureContents(contents);
                if (world.IsDisallowedCell(contents, data)) { reason = "source-disallowed:" + i.ToString(CultureInfo.InvariantCulture); return false; }
                // Furniture contents bypass the allowed list; any other contents must be on it.
                if (!isFurniture && !world.IsAllowedContents(contents)) { reason = "source-block:" + contents.ToString(CultureInfo.InvariantCulture); return false; }
                if (isFurniture)
                {
                    foundFurnitureSource = true;
                    int designIndex = world.GetFurnitureDesignIndex(data);
                    // Furniture sources are accepted only when editing, and must map to the design
                    // being edited.
                    if (baseDesignIndex < 0) { reason = "furniture-source-without-base"; return false; }
                    if (designIndex != baseDesignIndex) { reason = "source-design-mismatch:" + designIndex.ToString(CultureInfo.InvariantCulture) + "!=" + baseDesignIndex.ToString(CultureInfo.InvariantCulture); return false; }
                }
            }
            // CountReachable below uses the start as its root, so the start must be one of the
            // sources.
            if (!startInSources) { reason = "start-not-in-sources"; return false; }
            // An edit needs its single source to be the furniture cell itself.
            if (baseDesignIndex >= 0 && !foundFurnitureSource) { reason = "edit-source-not-furniture"; return false; }
            int reachable = CountReachable(set, startX, startY, startZ, false);
            if (reachable != set.Count)
            {
                // A second pass with 26-neighbour connectivity separates sets joined only by edges
                // or corners from sets in separate pieces. Example: (0,0,0) and (1,1,0) reach 1 of
                // 2 cells face-wise but 2 of 2 with diagonals, giving "source-diagonal:1!=2".
                int connected26 = CountReachable(set, startX, startY, startZ, true);
                reason = (connected26 == set.Count ? "source-diagonal:" : "sources-not-connected:") + reachable.ToString(CultureInfo.InvariantCulture) + "!=" + set.Count.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Counts the set's cells reachable from the start. Neighbours are pushed unconditionally
        /// and filtered when popped.
        /// </summary>
        private static int CountReachable(HashSet<FurnitureSourceCell> cells, int startX, int startY, int startZ, bool neighbours26)
        {
            HashSet<FurnitureSourceCell> visited = new HashSet<FurnitureSourceCell>();
            Stack<FurnitureSourceCell> stack = new Stack<FurnitureSourceCell>();
            stack.Push(new FurnitureSourceCell(startX, startY, startZ));
            while (stack.Count > 0)
            {
                FurnitureSourceCell current = stack.Pop();
                // The membership test keeps the search inside the set, so the work is bounded by
                // the set's size.
                if (!cells.Contains(current) || !visited.Add(current)) continue;
                if (neighbours26)
                {
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dy = -1; dy <= 1; dy++)
                            for (int dz = -1; dz <= 1; dz++)
                                if (dx != 0 || dy != 0 || dz != 0) stack.Push(new FurnitureSourceCell(current.X + dx, current.Y + dy, current.Z + dz));
                }
                else
                {
                    stack.Push(new FurnitureSourceCell(current.X - 1, current.Y, current.Z));
                    stack.Push(new FurnitureSourceCell(current.X + 1, current.Y, current.Z));
                    stack.Push(new FurnitureSourceCell(current.X, current.Y - 1, current.Z));
                    stack.Push(new FurnitureSourceCell(current.X, current.Y + 1, current.Z));
                    stack.Push(new FurnitureSourceCell(current.X, current.Y, current.Z - 1));
                    stack.Push(new FurnitureSourceCell(current.X, current.Y, current.Z + 1));
                }
            }
            return visited.Count;
        }
    }

    public static class FurnitureBuildPolicy
    {
        /// <summary>非创造模式下建造会消耗来源方块。</summary>
        public static bool DestroysSourceCells(bool creativeMode)
        {
            return !creativeMode;
        }
    }
}
