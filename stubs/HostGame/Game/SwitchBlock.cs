// Stand-in for the host game's SwitchBlock (members the mods call): the lever switch (data: lever bit 0, face bits 1-3).
namespace Game;

public class SwitchBlock : Block, IElectricElementBlock
{
    public const int Index = 141;

    public static bool GetLeverState(int value) => (Terrain.ExtractData(value) & 1) != 0;

    public static int SetLeverState(int value, bool state) => Terrain.ReplaceData(value, state ? Terrain.ExtractData(value) | 1 : Terrain.ExtractData(value) & ~1);

    public static int GetMountingFace(int data) => (data >> 1) & 7;

    /// <summary>A switch is flipped by interacting with it.</summary>
    public override bool IsInteractive(SubsystemTerrain subsystemTerrain, int value) => true;

    public virtual ElectricElement CreateElectricElement(SubsystemElectricity subsystemElectricity, int value, int x, int y, int z)
    {
        return new SwitchElectricElement(subsystemElectricity, new CellFace(x, y, z, GetMountingFace(Terrain.ExtractData(value))));
    }
}
