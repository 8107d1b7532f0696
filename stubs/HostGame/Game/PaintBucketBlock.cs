// Stand-in for the host game's PaintBucketBlock (members the mods call): the paint bucket (data: colour 0-15).
using Engine;

namespace Game;

public class PaintBucketBlock : Block
{
    public const int Index = 129;
    public static int GetColor(int data) => data & 15;
    public static int SetColor(int data, int color) => (data & ~15) | (color & 15);
}
