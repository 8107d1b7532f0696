// Stand-in for the host game's RealTimeClockElectricElement (members the mods call; private fields read by name).
namespace Game;

public class RealTimeClockElectricElement : RotateableElectricElement
{
    private int m_lastClockValue;

    public RealTimeClockElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
