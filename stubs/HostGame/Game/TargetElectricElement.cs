// Stand-in for the host game's TargetElectricElement (members the mods call; private fields read by name).
namespace Game;

public class TargetElectricElement : ElectricElement
{
    private float m_voltage;

    public TargetElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
