// Stand-in for the host game's SubsystemMemoryBankBlockBehavior (members the mods call): memory bank contents of placed gates and of items.
namespace Game;

public class SubsystemMemoryBankBlockBehavior : SubsystemEditableItemBehavior<MemoryBankData>
{
    public SubsystemMemoryBankBlockBehavior() : base(MemoryBankBlock.Index)
    {
    }
}
