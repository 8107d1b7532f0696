// Stand-in for the host game's ArrowBlock (members the mods call): arrows (data: arrow type).
namespace Game;

public class ArrowBlock : Block
{
    public const int Index = 192;
    public enum ArrowType
    {
        WoodenArrow,
        StoneArrow
    }

    public static ArrowType GetArrowType(int data) => (ArrowType)(data & 15);
    public static int SetArrowType(int data, ArrowType arrowType) => (data & ~15) | ((int)arrowType & 15);
}
