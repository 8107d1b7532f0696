// Stand-in for the host game's LedBlock (members the mods call): the LED; LedColors are its eight colours.
using Engine;

namespace Game;

public class LedBlock : Block
{
    public const int Index = 152;

    public static readonly Color[] LedColors =
    {
        new Color(255, 255, 255), new Color(0, 255, 255), new Color(255, 0, 0), new Color(0, 0, 255),
        new Color(255, 240, 0), new Color(0, 255, 0), new Color(255, 120, 0), new Color(255, 0, 255)
    };
}
