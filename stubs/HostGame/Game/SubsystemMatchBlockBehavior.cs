// Stand-in for the host game's SubsystemMatchBlockBehavior (members the mods call): the item's use/aim handling (nothing happens here by default).
namespace Game;

public class SubsystemMatchBlockBehavior : SubsystemBlockBehavior
{
    public override int[] HandledBlocks => new[] { MatchBlock.Index };
}
