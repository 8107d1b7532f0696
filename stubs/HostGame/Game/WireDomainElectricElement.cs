// Stand-in for the host game's WireDomainElectricElement (members the mods call; private fields read by name).
namespace Game;

public class WireDomainElectricElement : ElectricElement
{
    private float m_voltage;

    public WireDomainElectricElement(SubsystemElectricity subsystemElectricity, IEnumerable<CellFace> cellFaces) : base(subsystemElectricity, cellFaces) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
