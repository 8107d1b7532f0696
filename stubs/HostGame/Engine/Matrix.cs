// Stand-in for the host game's Matrix (members the mods call). Row vectors: Right, Up, -Forward, Translation.
namespace Engine;

public struct Matrix : IEquatable<Matrix>
{
    public float M11, M12, M13, M14;
    public float M21, M22, M23, M24;
    public float M31, M32, M33, M34;
    public float M41, M42, M43, M44;

    public static readonly Matrix Identity = new() { M11 = 1f, M22 = 1f, M33 = 1f, M44 = 1f };

    public Vector3 Right => new(M11, M12, M13);
    public Vector3 Up => new(M21, M22, M23);
    public Vector3 Forward => new(-M31, -M32, -M33);
    public Vector3 Translation
    {
        get => new(M41, M42, M43);
        set { M41 = value.X; M42 = value.Y; M43 = value.Z; }
    }

    public static Matrix CreateFromQuaternion(Quaternion q)
    {
        float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z;
        float xy = q.X * q.Y, zw = q.Z * q.W, zx = q.Z * q.X, yw = q.Y * q.W, yz = q.Y * q.Z, xw = q.X * q.W;
        return new Matrix
        {
            M11 = 1f - 2f * (yy + zz), M12 = 2f * (xy + zw), M13 = 2f * (zx - yw),
            M21 = 2f * (xy - zw), M22 = 1f - 2f * (zz + xx), M23 = 2f * (yz + xw),
            M31 = 2f * (zx + yw), M32 = 2f * (yz - xw), M33 = 1f - 2f * (yy + xx),
            M44 = 1f
        };
    }

    public static Matrix CreateFromAxisAngle(Vector3 axis, float angle) => CreateFromQuaternion(Quaternion.CreateFromAxisAngle(axis, angle));

    public static Matrix CreateTranslation(Vector3 v)
    {
        Matrix m = Identity;
        m.Translation = v;
        return m;
    }

    public static Matrix operator *(Matrix a, Matrix b) => new()
    {
        M11 = a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.M41,
        M12 = a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.M42,
        M13 = a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.M43,
        M14 = a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44,
        M21 = a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.M41,
        M22 = a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.M42,
        M23 = a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.M43,
        M24 = a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44,
        M31 = a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.M41,
        M32 = a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.M42,
        M33 = a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.M43,
        M34 = a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44,
        M41 = a.M41 * b.M11 + a.M42 * b.M21 + a.M43 * b.M31 + a.M44 * b.M41,
        M42 = a.M41 * b.M12 + a.M42 * b.M22 + a.M43 * b.M32 + a.M44 * b.M42,
        M43 = a.M41 * b.M13 + a.M42 * b.M23 + a.M43 * b.M33 + a.M44 * b.M43,
        M44 = a.M41 * b.M14 + a.M42 * b.M24 + a.M43 * b.M34 + a.M44 * b.M44
    };
    public static bool operator ==(Matrix a, Matrix b) => a.Equals(b);
    public static bool operator !=(Matrix a, Matrix b) => !a.Equals(b);

    public bool Equals(Matrix o) =>
        M11 == o.M11 && M12 == o.M12 && M13 == o.M13 && M14 == o.M14 &&
        M21 == o.M21 && M22 == o.M22 && M23 == o.M23 && M24 == o.M24 &&
        M31 == o.M31 && M32 == o.M32 && M33 == o.M33 && M34 == o.M34 &&
        M41 == o.M41 && M42 == o.M42 && M43 == o.M43 && M44 == o.M44;
    public override bool Equals(object? obj) => obj is Matrix m && Equals(m);
    public override int GetHashCode() => HashCode.Combine(M11, M22, M33, M41, M42, M43);
}
