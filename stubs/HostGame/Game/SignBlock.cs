// Stand-in for the host game's SignBlock (members the mods call): the base of the sign blocks.
namespace Game;

/// <summary>A sign mounted on a face (data: face bits 0-2, the stand-in's own layout); it makes a circuit element, so a signal on it is a sign trigger.</summary>
public class SignBlock : Block, IElectricElementBlock
{
    public const int Index = 97;

    public static int GetMountingFace(int data) => data & 7;

    /// <summary>A sign is edited by interacting with it.</summary>
    public override bool IsInteractive(SubsystemTerrain subsystemTerrain, int value) => true;

    public virtual ElectricElement CreateElectricElement(SubsystemElectricity subsystemElectricity, int value, int x, int y, int z)
    {
        return new SignElectricElement(subsystemElectricity, new CellFace(x, y, z, GetMountingFace(Terrain.ExtractData(value))));
    }
}
