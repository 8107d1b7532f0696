// Stand-in for the host game's SubsystemMusketBlockBehavior (members the mods call): the weapon's aim handling (nothing is fired here by default).
namespace Game;

public class SubsystemMusketBlockBehavior : SubsystemBlockBehavior
{
    public override int[] HandledBlocks => new[] { MusketBlock.Index };
}
