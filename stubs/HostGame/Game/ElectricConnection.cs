// Stand-in for the host game's ElectricConnection (members the mods call): one wire joint of an element.
namespace Game;

public class ElectricConnection
{
    public CellFace CellFace;
    public int ConnectorFace;
    public ElectricConnectorType ConnectorType;
    public ElectricElement NeighborElectricElement = null!;
    public CellFace NeighborCellFace;
    public int NeighborConnectorFace;
    public ElectricConnectorType NeighborConnectorType;
}
