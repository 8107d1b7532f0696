// Stand-in for the host game's SevenSegmentDisplayBlock (members the mods call): the seven-segment display (data: face bits 0-2, colour bits 3-5).
namespace Game;

public class SevenSegmentDisplayBlock : Block, IElectricElementBlock
{
    public const int Index = 185;

    public static int GetMountingFace(int data) => data & 7;

    public static int GetColor(int data) => (data >> 3) & 7;

    public virtual ElectricElement CreateElectricElement(SubsystemElectricity subsystemElectricity, int value, int x, int y, int z)
    {
        return new SevenSegmentDisplayElectricElement(subsystemElectricity, new CellFace(x, y, z, GetMountingFace(Terrain.ExtractData(value))));
    }
}
