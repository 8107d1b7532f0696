// Stand-in for the host game's PistonElectricElement (members the mods call; private fields read by name).
namespace Game;

public class PistonElectricElement : ElectricElement
{
    private float m_voltage;

    public PistonElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
