// Stand-in for the host game's PressurePlateElectricElement (members the mods call; private fields read by name).
namespace Game;

public class PressurePlateElectricElement : ElectricElement
{
    private float m_voltage;

    public PressurePlateElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
