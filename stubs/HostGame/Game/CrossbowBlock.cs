// Stand-in for the host game's CrossbowBlock (members the mods call): the crossbow (data: draw 0-15, arrow type from bit 4).
namespace Game;

public class CrossbowBlock : Block
{
    public const int Index = 200;
    public static int GetDraw(int data) => data & 15;
    public static int SetDraw(int data, int draw) => (data & ~15) | (draw & 15);
    public static ArrowBlock.ArrowType? GetArrowType(int data) { int t = (data >> 4) & 15; return t == 0 ? null : (ArrowBlock.ArrowType)(t - 1); }
    public static int SetArrowType(int data, ArrowBlock.ArrowType? arrowType) => (data & ~0xF0) | ((arrowType.HasValue ? (int)arrowType.Value + 1 : 0) << 4);
}
