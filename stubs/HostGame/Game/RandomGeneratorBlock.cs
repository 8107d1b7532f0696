// Stand-in for the host game's RandomGeneratorBlock (members the mods call): the random generator gate.
namespace Game;

public class RandomGeneratorBlock : RotateableMountedElectricElementBlock
{
    public const int Index = 157;

    public override ElectricElement CreateElectricElement(SubsystemElectricity subsystemElectricity, int value, int x, int y, int z)
    {
        return new RandomGeneratorElectricElement(subsystemElectricity, new CellFace(x, y, z, GetFace(value)));
    }
}
