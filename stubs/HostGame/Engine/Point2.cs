// Stand-in for the host game's Point2 (members the mods call).
namespace Engine;

public struct Point2 : IEquatable<Point2>
{
    public int X;
    public int Y;

    public static readonly Point2 Zero = new(0, 0);

    public Point2(int x, int y) { X = x; Y = y; }

    public static Point2 operator +(Point2 a, Point2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Point2 operator -(Point2 a, Point2 b) => new(a.X - b.X, a.Y - b.Y);
    public static bool operator ==(Point2 a, Point2 b) => a.Equals(b);
    public static bool operator !=(Point2 a, Point2 b) => !a.Equals(b);

    public bool Equals(Point2 other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Point2 p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"{X},{Y}";
}
