// Stand-in for the host game's Vector2 (members the mods call).
namespace Engine;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public static readonly Vector2 Zero = new(0f);
    public static readonly Vector2 One = new(1f);

    public Vector2(float v) { X = v; Y = v; }
    public Vector2(float x, float y) { X = x; Y = y; }

    public float Length() => MathF.Sqrt(X * X + Y * Y);
    public float LengthSquared() => X * X + Y * Y;

    public static float DistanceSquared(Vector2 a, Vector2 b) => (a - b).LengthSquared();
    public static float Distance(Vector2 a, Vector2 b) => (a - b).Length();
    public static Vector2 Lerp(Vector2 a, Vector2 b, float f) => new(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

    public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Vector2 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"{X},{Y}";
}
