// Stand-in for the host game's BaseDelayGateElectricElement (members the mods call; private fields read by name).
namespace Game;

public class BaseDelayGateElectricElement : RotateableElectricElement
{
    private float m_voltage;
    private float m_lastStoredVoltage;
    private Dictionary<int, float> m_voltagesHistory = new Dictionary<int, float>();

    public BaseDelayGateElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    public override float GetOutputVoltage(int face) => m_voltage;
}
