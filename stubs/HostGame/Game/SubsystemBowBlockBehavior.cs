// Stand-in for the host game's SubsystemBowBlockBehavior (members the mods call): the weapon's aim handling (nothing is fired here by default).
namespace Game;

public class SubsystemBowBlockBehavior : SubsystemBlockBehavior
{
    public override int[] HandledBlocks => new[] { BowBlock.Index };
}
