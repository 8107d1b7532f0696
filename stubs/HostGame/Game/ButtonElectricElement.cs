// Stand-in for the host game's ButtonElectricElement (members the mods call; private fields read by name).
namespace Game;

public class ButtonElectricElement : ElectricElement
{
    private float m_voltage;
    private bool m_wasPressed;

    public ButtonElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
