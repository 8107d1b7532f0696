// Stand-in for the host game's MemoryBankBlock (members the mods call): the memory bank gate; its contents are editable item data.
namespace Game;

public class MemoryBankBlock : RotateableMountedElectricElementBlock
{
    public const int Index = 186;

    public override ElectricElement CreateElectricElement(SubsystemElectricity subsystemElectricity, int value, int x, int y, int z)
    {
        return new MemoryBankElectricElement(subsystemElectricity, new CellFace(x, y, z, GetFace(value)));
    }
}
