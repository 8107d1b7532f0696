// Stand-in for the host game's IElectricElementBlock (members the mods call): a block that makes a circuit element.
namespace Game;

public interface IElectricElementBlock
{
    ElectricElement CreateElectricElement(SubsystemElectricity subsystemElectricity, int value, int x, int y, int z);
    /// <summary>The faces the block connects on, as a bit mask (all by default).</summary>
    int GetConnectionMask(int value) => int.MaxValue;
    /// <summary>What the connector on this face is (none by default).</summary>
    ElectricConnectorType? GetConnectorType(SubsystemTerrain terrain, int value, int face, int connectorFace, int x, int y, int z) => null;
}
