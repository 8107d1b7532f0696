// Stand-in for the host game's TrapDoorElectricElement (members the mods call; private fields read by name).
namespace Game;

public class TrapDoorElectricElement : ElectricElement
{
    private float m_voltage;

    public TrapDoorElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
