// Stand-in for the host game's MotionDetectorElectricElement (members the mods call; private fields read by name).
namespace Game;

public class MotionDetectorElectricElement : ElectricElement
{
    private float m_voltage;

    public MotionDetectorElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
