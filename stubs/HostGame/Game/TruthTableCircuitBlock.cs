// Stand-in for the host game's TruthTableCircuitBlock (members the mods call): the truth table gate; its table is editable item data.
namespace Game;

public class TruthTableCircuitBlock : RotateableMountedElectricElementBlock
{
    public const int Index = 188;

    public override ElectricElement CreateElectricElement(SubsystemElectricity subsystemElectricity, int value, int x, int y, int z)
    {
        return new TruthTableCircuitElectricElement(subsystemElectricity, new CellFace(x, y, z, GetFace(value)));
    }
}
