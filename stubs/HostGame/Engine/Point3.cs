// Stand-in for the host game's Point3 (members the mods call).
namespace Engine;

public struct Point3 : IEquatable<Point3>
{
    public int X;
    public int Y;
    public int Z;

    public static readonly Point3 Zero = new(0, 0, 0);

    public Point3(int v) { X = v; Y = v; Z = v; }
    public Point3(int x, int y, int z) { X = x; Y = y; Z = z; }

    public static Point3 Min(Point3 a, Point3 b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    public static Point3 Max(Point3 a, Point3 b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));

    public static Point3 operator +(Point3 a, Point3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3 operator -(Point3 a, Point3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3 operator -(Point3 a) => new(-a.X, -a.Y, -a.Z);
    public static Point3 operator *(Point3 a, int s) => new(a.X * s, a.Y * s, a.Z * s);
    public static bool operator ==(Point3 a, Point3 b) => a.Equals(b);
    public static bool operator !=(Point3 a, Point3 b) => !a.Equals(b);

    public bool Equals(Point3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is Point3 p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"{X},{Y},{Z}";
}
