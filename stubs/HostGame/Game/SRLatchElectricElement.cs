// Stand-in for the host game's SRLatchElectricElement (members the mods call; private fields read by name).
namespace Game;

public class SRLatchElectricElement : RotateableElectricElement
{
    private float m_voltage;
    private bool m_setAllowed;
    private bool m_resetAllowed;
    private bool m_clockAllowed;

    public SRLatchElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
