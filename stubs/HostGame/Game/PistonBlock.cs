// Stand-in for the host game's PistonBlock (members the mods call): the piston (data: bit 0 extended, mode bits 1-2, face bits 3-5), a circuit element block.
namespace Game;

public class PistonBlock : Block, IElectricElementBlock
{
    public const int Index = 237;
    public static bool GetIsExtended(int data) => (data & 1) != 0;
    public static PistonMode GetMode(int data) => (PistonMode)((data >> 1) & 3);
    public static int GetFace(int data) => (data >> 3) & 7;

    public virtual ElectricElement CreateElectricElement(SubsystemElectricity subsystemElectricity, int value, int x, int y, int z)
    {
        return new PistonElectricElement(subsystemElectricity, new CellFace(x, y, z, GetFace(Terrain.ExtractData(value))));
    }
}
