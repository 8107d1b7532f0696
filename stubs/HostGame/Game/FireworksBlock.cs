// Stand-in for the host game's FireworksBlock (members the mods call): fireworks (data: shape bits 0-2, altitude bit 3, flickering bit 4, colour from bit 5).
using Engine;

namespace Game;

public class FireworksBlock : Block
{
    public const int Index = 215;
    public enum Shape
    {
        Shape0,
        Shape1,
        Shape2,
        Shape3,
        Shape4,
        Shape5,
        Shape6,
        Shape7
    }

    public static readonly Color[] FireworksColors =
    {
        new Color(255, 255, 255), new Color(85, 255, 255), new Color(255, 85, 85), new Color(85, 85, 255),
        new Color(255, 255, 85), new Color(85, 255, 85), new Color(255, 170, 0), new Color(255, 85, 255)
    };

    public static Shape GetShape(int data) => (Shape)(data & 7);
    public static int GetAltitude(int data) => (data >> 3) & 1;
    public static bool GetFlickering(int data) => ((data >> 4) & 1) != 0;
    public static int GetColor(int data) => (data >> 5) & 7;
}
