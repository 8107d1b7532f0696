// Stand-in for the host game's RandomGeneratorElectricElement (members the mods call; private fields read by name).
namespace Game;

public class RandomGeneratorElectricElement : RotateableElectricElement
{
    private bool m_clockAllowed;
    private float m_voltage;

    public RandomGeneratorElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
