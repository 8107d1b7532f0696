// Stand-in for the host game's RotateableMountedElectricElementBlock (members the mods call): the base of gates mounted on a face and turnable (data: rotation bits 0-1, face bits 2-4).
namespace Game;

public class RotateableMountedElectricElementBlock : Block, IElectricElementBlock
{
    public int GetFace(int value) => (Terrain.ExtractData(value) >> 2) & 7;

    public static int GetRotation(int data) => data & 3;

    public static int SetRotation(int data, int rotation) => (data & ~3) | (rotation & 3);

    public virtual ElectricElement CreateElectricElement(SubsystemElectricity subsystemElectricity, int value, int x, int y, int z)
    {
        return new RotateableElectricElement(subsystemElectricity, new CellFace(x, y, z, GetFace(value)));
    }
}
