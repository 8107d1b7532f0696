// Stand-in for the host game's Box (members the mods call): an integer box from Location, Size cells wide.
namespace Engine;

public struct Box
{
    public Point3 Location;
    public Point3 Size;

    public Box(Point3 location, Point3 size)
    {
        Location = location;
        Size = size;
    }
}
