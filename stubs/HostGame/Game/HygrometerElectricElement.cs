// Stand-in for the host game's HygrometerElectricElement (members the mods call; private fields read by name).
namespace Game;

public class HygrometerElectricElement : ElectricElement
{
    private float m_voltage;

    public HygrometerElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
