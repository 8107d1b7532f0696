// Stand-in for the host game's SpikedPlankElectricElement (members the mods call; private fields read by name).
namespace Game;

public class SpikedPlankElectricElement : ElectricElement
{
    private float m_voltage;

    public SpikedPlankElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
