// Stand-in for the host game's SwitchElectricElement (members the mods call; private fields read by name).
namespace Game;

public class SwitchElectricElement : ElectricElement
{
    private float m_voltage;

    public SwitchElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
