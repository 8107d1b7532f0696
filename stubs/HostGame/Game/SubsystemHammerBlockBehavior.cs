// Stand-in for the host game's SubsystemHammerBlockBehavior (members the mods call): the item's use/aim handling (nothing happens here by default).
namespace Game;

public class SubsystemHammerBlockBehavior : SubsystemBlockBehavior
{
    public override int[] HandledBlocks => new[] { HammerBlock.Index };
}
