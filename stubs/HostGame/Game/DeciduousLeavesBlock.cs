// Stand-in for the host game's DeciduousLeavesBlock (members the mods call): leaves that change with the seasons (data bit 4: shaken).
namespace Game;

public class DeciduousLeavesBlock : LeavesBlock
{
    public static bool GetIsShaken(int data) => (data & 16) != 0;

    public static int SetIsShaken(int data, bool isShaken) => isShaken ? data | 16 : data & ~16;
}
