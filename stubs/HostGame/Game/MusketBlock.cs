// Stand-in for the host game's MusketBlock (members the mods call): the musket (data: load state bits 0-1, hammer bit 2, bullet type from bit 3).
namespace Game;

public class MusketBlock : Block
{
    public const int Index = 212;
    public enum LoadState
    {
        Empty,
        Gunpowder,
        Wad,
        Loaded
    }

    public static LoadState GetLoadState(int data) => (LoadState)(data & 3);
    public static int SetLoadState(int data, LoadState loadState) => (data & ~3) | ((int)loadState & 3);
    public static bool GetHammerState(int data) => (data & 4) != 0;
    public static int SetHammerState(int data, bool state) => state ? data | 4 : data & ~4;
    public static BulletBlock.BulletType? GetBulletType(int data) { int t = (data >> 3) & 15; return t == 0 ? null : (BulletBlock.BulletType)(t - 1); }
    public static int SetBulletType(int data, BulletBlock.BulletType? bulletType) => (data & ~0x78) | ((bulletType.HasValue ? (int)bulletType.Value + 1 : 0) << 3);
}
