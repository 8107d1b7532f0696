// Stand-in for the host game's MovingBlock (members the mods call): one block of a moving set, at an offset from the set's position.
using Engine;

namespace Game;

public class MovingBlock
{
    public Point3 Offset;
    public int Value;
}
