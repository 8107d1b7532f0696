// Stand-in for the host game's TerrainRaycastResult (members the mods call): the cell a ray hit.
using Engine;

namespace Game;

public struct TerrainRaycastResult
{
    public Ray3 Ray;
    public int Value;
    public CellFace CellFace;
    public int CollisionBoxIndex;
    public float Distance;

    public Vector3 HitPoint(float offset = 0f) => Ray.Position + Ray.Direction * (Distance + offset);
}
