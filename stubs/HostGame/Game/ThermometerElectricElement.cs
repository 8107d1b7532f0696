// Stand-in for the host game's ThermometerElectricElement (members the mods call; private fields read by name).
namespace Game;

public class ThermometerElectricElement : ElectricElement
{
    private float m_voltage;

    public ThermometerElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
