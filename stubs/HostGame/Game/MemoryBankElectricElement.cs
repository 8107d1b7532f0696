// Stand-in for the host game's MemoryBankElectricElement (members the mods call; private fields read by name).
namespace Game;

public class MemoryBankElectricElement : ElectricElement
{
    private float m_voltage;
    private bool m_writeAllowed;
    private bool m_clockAllowed;

    public MemoryBankElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
