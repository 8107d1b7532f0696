// Stand-in for the host game's SubsystemTruthTableCircuitBlockBehavior (members the mods call): truth tables of placed gates and of items.
namespace Game;

public class SubsystemTruthTableCircuitBlockBehavior : SubsystemEditableItemBehavior<TruthTableData>
{
    public SubsystemTruthTableCircuitBlockBehavior() : base(TruthTableCircuitBlock.Index)
    {
    }
}
