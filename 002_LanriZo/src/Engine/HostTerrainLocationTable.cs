/*
 * Keeps, for each player key, the chunk, player index, radius and content distance last given to
 * Apply, and counts a move each time an existing entry changes in any of those fields. Static
 * helpers turn world XZ coordinates into a 16-cell chunk and measure the distance between two
 * chunks.
 */
using System;
using System.Collections.Generic;
using Engine;
using LanriZo.Players;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>主机给一个联机角色挂的引擎地形更新位置（按 PlayerIndex）。</summary>
    public struct HostTerrainLocation
    {
        public int PlayerIndex;
        public ChunkKey Chunk;
        public int Radius;
        public float ContentDistance;
    }

    /// <summary>
    /// 主机端：每个联机角色当前挂在 TerrainUpdater 上的更新位置账本。
    /// Apply 在区块、槽位、半径或内容距离变化时记一次移动。
    /// </summary>
    public sealed class HostTerrainLocationTable
    {
        private readonly Dictionary<PlayerKey, HostTerrainLocation> m_locations = new Dictionary<PlayerKey, HostTerrainLocation>();

        /// <summary>已记录位置变化（跨区块、换槽位、换半径）的次数。</summary>
        public long Moves { get; private set; }

        public int Count
        {
            get { return m_locations.Count; }
        }

        public bool TryGet(PlayerKey key, out HostTerrainLocation location)
        {
            return m_locations.TryGetValue(key, out location);
        }

        /// <summary>记下该角色的位置；与上一次相比有变化（或第一次）时返回 true。</summary>
        public bool Apply(PlayerKey key, int playerIndex, Vector2 xz, int radius, float contentDistance)
        {
            HostTerrainLocation location = new HostTerrainLocation
            {
                PlayerIndex = playerIndex,
                Chunk = ChunkOf(xz),
                Radius = radius,
                ContentDistance = contentDistance,
            };
            HostTerrainLocation previous;
            // All four fields must match exactly, including float equality on ContentDistance. Any
            // difference replaces the stored entry.
            if (m_locations.TryGetValue(key, out previous)
                && previous.PlayerIndex == location.PlayerIndex
                && previous.Chunk.Equals(location.Chunk)
                && previous.Radius == location.Radius
                && previous.ContentDistance == location.ContentDistance)
            {
                return false;
            }
            bool existed = m_locations.ContainsKey(key);
            m_locations[key] = location;
            // A key's first entry returns true but is not counted as a move.
            if (existed) Moves++;
            return true;
        }

        public void Remove(PlayerKey key)
        {
            m_locations.Remove(key);
        }

        public void Clear()
        {
            m_locations.Clear();
        }

        public string Describe()
        {
            if (m_locations.Count == 0) return "hostTerrainLocations=0 moves=" + Moves;
            List<string> parts = new List<string>(m_locations.Count);
            foreach (KeyValuePair<PlayerKey, HostTerrainLocation> entry in m_locations)
            {
                // Each entry renders as key@chunk#index followed by r and the radius.
                parts.Add(entry.Key + "@" + entry.Value.Chunk + "#" + entry.Value.PlayerIndex + " r" + entry.Value.Radius);
            }
            return "hostTerrainLocations=" + m_locations.Count + " moves=" + Moves + " [" + string.Join(", ", parts) + "]";
        }

        /// <summary>世界 XZ 坐标所在区块（16 格一块，负坐标向下取整）。</summary>
        public static ChunkKey ChunkOf(Vector2 xz)
        {
            // Floors first, then an arithmetic shift by 4 divides by 16 rounding down. Example: x
            // = -0.5 floors to -1, giving chunk -1; x = 17.9 floors to 17, giving chunk 1.
            return new ChunkKey((int)MathF.Floor(xz.X) >> 4, (int)MathF.Floor(xz.Y) >> 4);
        }

        /// <summary>两区块的切比雪夫距离（区块数）。</summary>
        public static int ChunkDistance(ChunkKey a, ChunkKey b)
        {
            // Example: chunks (0,0) and (3,-5) are max(3, 5) = 5 apart.
            return Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Z - b.Z));
        }
    }
}
