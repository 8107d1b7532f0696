// Stand-in for the host game's SubsystemThrowableBlockBehavior (members the mods call): the item's use/aim handling (nothing happens here by default).
namespace Game;

public class SubsystemThrowableBlockBehavior : SubsystemBlockBehavior
{
    public override int[] HandledBlocks => new[] { BombBlock.Index, IncendiaryBombBlock.Index, FireworksBlock.Index };
}
