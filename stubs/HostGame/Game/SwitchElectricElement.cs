// Stand-in for the host game's SwitchElectricElement (members the mods call; private fields read by name).
namespace Game;

public class SwitchElectricElement : ElectricElement
{
    private float m_voltage;

    /// <summary>The voltage is the lever of the switch's cell: 1 when on, 0 when off (the element is made again when the cell changes).</summary>
    public SwitchElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace)
    {
        Terrain? terrain = subsystemElectricity.SubsystemTerrain?.Terrain;
        m_voltage = terrain != null && SwitchBlock.GetLeverState(terrain.GetCellValue(cellFace.X, cellFace.Y, cellFace.Z)) ? 1f : 0f;
    }

    public override float GetOutputVoltage(int face) => m_voltage;
}
