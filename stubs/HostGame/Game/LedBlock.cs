// Stand-in for the host game's LedBlock (members the mods call): the LED; LedColors are its eight colours (data: face bits 0-2, the stand-in's own layout).
using Engine;

namespace Game;

public class LedBlock : Block, IElectricElementBlock
{
    public const int Index = 152;

    public static int GetMountingFace(int data) => data & 7;

    public virtual ElectricElement CreateElectricElement(SubsystemElectricity subsystemElectricity, int value, int x, int y, int z)
    {
        return new LedElectricElement(subsystemElectricity, new CellFace(x, y, z, GetMountingFace(Terrain.ExtractData(value))));
    }

    public static readonly Color[] LedColors =
    {
        new Color(255, 255, 255), new Color(0, 255, 255), new Color(255, 0, 0), new Color(0, 0, 255),
        new Color(255, 240, 0), new Color(0, 255, 0), new Color(255, 120, 0), new Color(255, 0, 255)
    };
}
