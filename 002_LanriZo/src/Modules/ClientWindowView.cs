/*
 * An immutable chunk window for one client, made of a center chunk and a radius in chunks, with a
 * test for whether a world position's chunk falls inside the square window widened by a margin.
 */
using System;

namespace LanriZo.Modules;

/// <summary>客户端的区块视窗：中心区块坐标 + 区块半径。</summary>
public readonly struct ClientWindowView
{
    public readonly int ClientId;
    public readonly int CenterChunkX;
    public readonly int CenterChunkZ;
    public readonly int RadiusChunks;

    public ClientWindowView(int clientId, int centerChunkX, int centerChunkZ, int radiusChunks)
    {
        ClientId = clientId;
        CenterChunkX = centerChunkX;
        CenterChunkZ = centerChunkZ;
        RadiusChunks = radiusChunks;
    }

    /// <summary>位置所在区块是否落在视窗（半径再加 <paramref name="chunkMargin"/>，负值按 0）内。</summary>
    public bool Contains(global::Engine.Vector3 position, int chunkMargin)
    {
        var margin = chunkMargin < 0 ? 0 : chunkMargin;
        // Chunks are 16 units wide, and Floor keeps negative positions correct: X = -0.5 gives
        // chunk -1, where a plain cast would give 0.
        var chunkX = (int)Math.Floor(position.X / 16f);
        var chunkZ = (int)Math.Floor(position.Z / 16f);
        var radius = RadiusChunks + margin;
        // The window is a square in chunk space. With center (0,0), radius 2 and margin 1, chunks
        // -3..3 on each axis pass, and chunk 4 fails.
        return Math.Abs(chunkX - CenterChunkX) <= radius && Math.Abs(chunkZ - CenterChunkZ) <= radius;
    }
}
