// Stand-in for the host game's BodyRaycastResult (members the mods call): the body a ray hit.
using Engine;

namespace Game;

public struct BodyRaycastResult
{
    public Ray3 Ray;
    public ComponentBody ComponentBody;
    public float Distance;

    public Vector3 HitPoint() => Ray.Position + Ray.Direction * Distance;
}
