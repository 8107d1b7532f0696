// Stand-in for the host game's BlocksManager (members the mods call): one Block per contents value.
namespace Game;

public static class BlocksManager
{
    public static Block[] Blocks { get; } = CreateBlocks();

    private static Block[] CreateBlocks()
    {
        var blocks = new Block[1024];
        blocks[WaterBlock.Index] = new WaterBlock();
        blocks[MagmaBlock.Index] = new MagmaBlock();
        blocks[FallenLeavesBlock.Index] = new FallenLeavesBlock();
        blocks[SandBlock.Index] = new SandBlock();
        blocks[GravelBlock.Index] = new GravelBlock();
        blocks[HammerBlock.Index] = new HammerBlock();
        blocks[BowBlock.Index] = new BowBlock { IsAimable = true };
        blocks[CrossbowBlock.Index] = new CrossbowBlock { IsAimable = true };
        blocks[MusketBlock.Index] = new MusketBlock { IsAimable = true };
        blocks[ArrowBlock.Index] = new ArrowBlock();
        blocks[BulletBlock.Index] = new BulletBlock();
        blocks[MatchBlock.Index] = new MatchBlock();
        blocks[BombBlock.Index] = new BombBlock { IsAimable = true, ProjectileSpeed = 15f };
        blocks[IncendiaryBombBlock.Index] = new IncendiaryBombBlock { IsAimable = true, ProjectileSpeed = 15f };
        blocks[FireworksBlock.Index] = new FireworksBlock { IsAimable = true, ProjectileSpeed = 15f };
        blocks[DetonatorBlock.Index] = new DetonatorBlock();
        blocks[GunpowderKegBlock.Index] = new GunpowderKegBlock();
        blocks[PaintBucketBlock.Index] = new PaintBucketBlock();
        blocks[PistonBlock.Index] = new PistonBlock();
        blocks[PistonHeadBlock.Index] = new PistonHeadBlock();
        blocks[TruthTableCircuitBlock.Index] = new TruthTableCircuitBlock();
        blocks[MemoryBankBlock.Index] = new MemoryBankBlock();
        blocks[RandomGeneratorBlock.Index] = new RandomGeneratorBlock();
        blocks[SwitchBlock.Index] = new SwitchBlock();
        blocks[SevenSegmentDisplayBlock.Index] = new SevenSegmentDisplayBlock();
        blocks[LedBlock.Index] = new LedBlock();
        blocks[FurnitureBlock.Index] = new FurnitureBlock();
        blocks[ChestBlock.Index] = new ChestBlock();
        blocks[FurnaceBlock.Index] = new FurnaceBlock();
        blocks[LitFurnaceBlock.Index] = new LitFurnaceBlock();
        blocks[SignBlock.Index] = new SignBlock();
        blocks[FoodBlock.Index] = new FoodBlock();
        for (int i = 0; i < blocks.Length; i++)
        {
            blocks[i] ??= new Block();
            blocks[i].BlockIndex = i;
        }
        return blocks;
    }
}
