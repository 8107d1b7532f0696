/*
 * Value-type chunk coordinate with field-wise equality, usable as a dictionary key.
 */
namespace LanriZo.Terrain;

/// <summary>
/// 区块坐标的无引擎依赖表示。
/// </summary>
public readonly struct ChunkKey : System.IEquatable<ChunkKey> {
    public ChunkKey(int x, int z) {
        X = x;
        Z = z;
    }

    public int X { get; }
    public int Z { get; }

    public bool Equals(ChunkKey other) => X == other.X && Z == other.Z;

    public override bool Equals(object obj) => obj is ChunkKey key && Equals(key);

    /// <summary>
    /// Example: (1,2) hashes to 397 ^ 2 = 399.
    /// </summary>
    public override int GetHashCode() => unchecked(X * 397) ^ Z;

    public override string ToString() => "(" + X + "," + Z + ")";
}
