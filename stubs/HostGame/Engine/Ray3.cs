// Stand-in for the host game's Ray3 (members the mods call).
namespace Engine;

public struct Ray3
{
    public Vector3 Position;
    public Vector3 Direction;

    public Ray3(Vector3 position, Vector3 direction) { Position = position; Direction = direction; }

    public Vector3 Sample(float distance) => Position + Direction * distance;
}
