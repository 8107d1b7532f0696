// Stand-in for the host game's Segment2 (members the mods call): a 2D segment, used for a click's press and release points.
namespace Engine;

public struct Segment2
{
    public Vector2 Start;
    public Vector2 End;

    public Segment2(Vector2 start, Vector2 end) { Start = start; End = end; }
}
