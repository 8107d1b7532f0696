// Stand-in for the host game's PistonHeadBlock (members the mods call): the piston head and shaft (data: mode bits 0-1, shaft bit 2, face bits 3-5).
namespace Game;

public class PistonHeadBlock : Block
{
    public const int Index = 238;
    public static PistonMode GetMode(int data) => (PistonMode)(data & 3);
    public static int SetMode(int data, PistonMode mode) => (data & ~3) | ((int)mode & 3);
    public static bool GetIsShaft(int data) => (data & 4) != 0;
    public static int SetIsShaft(int data, bool isShaft) => isShaft ? data | 4 : data & ~4;
    public static int GetFace(int data) => (data >> 3) & 7;
    public static int SetFace(int data, int face) => (data & ~0x38) | ((face & 7) << 3);
}
