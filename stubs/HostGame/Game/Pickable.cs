// Stand-in for the host game's Pickable (members the mods call): an item lying in the world (value, count, where it is, where it flies to).
using Engine;

namespace Game;

public class Pickable
{
    public int Value;
    public int Count;
    public Vector3 Position;
    public Vector3 Velocity;
    public Vector3? FlyToPosition;
    public Matrix? StuckMatrix;
    public bool ToRemove;
    public bool SplashGenerated;
    public double CreationTime;
}
