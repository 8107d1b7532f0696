// Stand-in for the host game's Quaternion (members the mods call).
namespace Engine;

public struct Quaternion : IEquatable<Quaternion>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public static readonly Quaternion Identity = new(0f, 0f, 0f, 1f);

    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z + W * W);

    public static float Dot(Quaternion a, Quaternion b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;

    public static Quaternion Normalize(Quaternion q)
    {
        float l = q.Length();
        return l > 0f ? new Quaternion(q.X / l, q.Y / l, q.Z / l, q.W / l) : Identity;
    }

    public static Quaternion CreateFromAxisAngle(Vector3 axis, float angle)
    {
        float s = MathF.Sin(angle / 2f);
        return new Quaternion(axis.X * s, axis.Y * s, axis.Z * s, MathF.Cos(angle / 2f));
    }

    public static Quaternion CreateFromRotationMatrix(Matrix m)
    {
        float trace = m.M11 + m.M22 + m.M33;
        if (trace > 0f)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            return new Quaternion((m.M23 - m.M32) / s, (m.M31 - m.M13) / s, (m.M12 - m.M21) / s, 0.25f * s);
        }
        if (m.M11 >= m.M22 && m.M11 >= m.M33)
        {
            float s = MathF.Sqrt(1f + m.M11 - m.M22 - m.M33) * 2f;
            return new Quaternion(0.25f * s, (m.M12 + m.M21) / s, (m.M13 + m.M31) / s, (m.M23 - m.M32) / s);
        }
        if (m.M22 > m.M33)
        {
            float s = MathF.Sqrt(1f + m.M22 - m.M11 - m.M33) * 2f;
            return new Quaternion((m.M21 + m.M12) / s, 0.25f * s, (m.M32 + m.M23) / s, (m.M31 - m.M13) / s);
        }
        float t = MathF.Sqrt(1f + m.M33 - m.M11 - m.M22) * 2f;
        return new Quaternion((m.M31 + m.M13) / t, (m.M32 + m.M23) / t, 0.25f * t, (m.M12 - m.M21) / t);
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float f)
    {
        float cos = Dot(a, b);
        if (cos < 0f) { cos = -cos; b = new Quaternion(-b.X, -b.Y, -b.Z, -b.W); }
        float wa, wb;
        if (cos > 0.9999f) { wa = 1f - f; wb = f; }
        else
        {
            float angle = MathF.Acos(cos);
            float sin = MathF.Sin(angle);
            wa = MathF.Sin((1f - f) * angle) / sin;
            wb = MathF.Sin(f * angle) / sin;
        }
        return new Quaternion(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    public static bool operator ==(Quaternion a, Quaternion b) => a.Equals(b);
    public static bool operator !=(Quaternion a, Quaternion b) => !a.Equals(b);

    public bool Equals(Quaternion other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override bool Equals(object? obj) => obj is Quaternion q && Equals(q);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override string ToString() => $"{X},{Y},{Z},{W}";
}
