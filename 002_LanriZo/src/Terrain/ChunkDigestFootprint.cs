/*
 * True for the centre chunk and its four edge neighbours; diagonal and farther chunks fall
 * outside.
 */
namespace LanriZo.Terrain;

using System;

/// <summary>
/// 区块摘要会话的计算范围：中心区块及其 +X/-X、+Z/-Z 相邻区块。
/// </summary>
public static class ChunkDigestFootprint {
    public static bool Contains(ChunkKey center, ChunkKey key) {
        int dx = Math.Abs(key.X - center.X);
        int dz = Math.Abs(key.Z - center.Z);
        return (dx == 0 && dz == 0) || (dx == 1 && dz == 0) || (dx == 0 && dz == 1);
    }
}
