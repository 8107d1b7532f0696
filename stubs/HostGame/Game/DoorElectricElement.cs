// Stand-in for the host game's DoorElectricElement (members the mods call; private fields read by name).
namespace Game;

public class DoorElectricElement : ElectricElement
{
    private float m_voltage;

    public DoorElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
