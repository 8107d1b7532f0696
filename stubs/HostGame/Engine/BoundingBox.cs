// Stand-in for the host game's BoundingBox (members the mods call).
namespace Engine;

public struct BoundingBox : IEquatable<BoundingBox>
{
    public Vector3 Min;
    public Vector3 Max;

    public BoundingBox(Vector3 min, Vector3 max) { Min = min; Max = max; }
    public BoundingBox(float x1, float y1, float z1, float x2, float y2, float z2) { Min = new Vector3(x1, y1, z1); Max = new Vector3(x2, y2, z2); }

    public Vector3 Center() => (Min + Max) * 0.5f;
    public Vector3 Size() => Max - Min;
    public bool Contains(Vector3 p) => p.X >= Min.X && p.Y >= Min.Y && p.Z >= Min.Z && p.X <= Max.X && p.Y <= Max.Y && p.Z <= Max.Z;

    public bool Equals(BoundingBox other) => Min == other.Min && Max == other.Max;
    public override bool Equals(object? obj) => obj is BoundingBox b && Equals(b);
    public override int GetHashCode() => HashCode.Combine(Min, Max);
}
