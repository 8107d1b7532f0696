// Stand-in for the host game's CellFace (members the mods call): a face of a cell; faces 0-5 are +Z, +X, -Z, -X, +Y, -Y.
using Engine;

namespace Game;

public struct CellFace : IEquatable<CellFace>
{
    public int X;
    public int Y;
    public int Z;
    public int Face;

    private static readonly Point3[] s_faceToPoint3 =
    {
        new Point3(0, 0, 1), new Point3(1, 0, 0), new Point3(0, 0, -1),
        new Point3(-1, 0, 0), new Point3(0, 1, 0), new Point3(0, -1, 0)
    };

    public CellFace(int x, int y, int z, int face)
    {
        X = x;
        Y = y;
        Z = z;
        Face = face;
    }

    public Point3 Point
    {
        get => new Point3(X, Y, Z);
        set { X = value.X; Y = value.Y; Z = value.Z; }
    }

    public static Point3 FaceToPoint3(int face) => s_faceToPoint3[face];

    public static Vector3 FaceToVector3(int face)
    {
        Point3 p = s_faceToPoint3[face];
        return new Vector3(p.X, p.Y, p.Z);
    }

    public static int OppositeFace(int face) => face < 4 ? (face + 2) % 4 : (face == 4 ? 5 : 4);

    /// <summary>The face whose direction is closest to the vector.</summary>
    public static int Vector3ToFace(Vector3 v) => Vector3ToFace(v, 5);

    /// <summary>The face, among faces 0 to maxFace, whose direction is closest to the vector.</summary>
    public static int Vector3ToFace(Vector3 v, int maxFace)
    {
        int best = 0;
        float bestDot = float.MinValue;
        for (int face = 0; face <= maxFace; face++)
        {
            float dot = Vector3.Dot(v, FaceToVector3(face));
            if (dot > bestDot) { bestDot = dot; best = face; }
        }
        return best;
    }

    public bool Equals(CellFace other) => X == other.X && Y == other.Y && Z == other.Z && Face == other.Face;
    public override bool Equals(object? obj) => obj is CellFace other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z, Face);
    public static bool operator ==(CellFace a, CellFace b) => a.Equals(b);
    public static bool operator !=(CellFace a, CellFace b) => !a.Equals(b);
    public override string ToString() => $"{X},{Y},{Z},face {Face}";
}
