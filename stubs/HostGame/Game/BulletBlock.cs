// Stand-in for the host game's BulletBlock (members the mods call): musket bullets (data: bullet type).
namespace Game;

public class BulletBlock : Block
{
    public const int Index = 214;
    public enum BulletType
    {
        MusketBall,
        Buckshot,
        BuckshotBall
    }

    public static BulletType GetBulletType(int data) => (BulletType)(data & 15);
    public static int SetBulletType(int data, BulletType bulletType) => (data & ~15) | ((int)bulletType & 15);
}
