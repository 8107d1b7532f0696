// Stand-in for the host game's ChristmasTreeElectricElement (members the mods call; private fields read by name).
namespace Game;

public class ChristmasTreeElectricElement : ElectricElement
{
    private float m_voltage;

    public ChristmasTreeElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
