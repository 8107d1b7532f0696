// Stand-in for the host game's FenceGateElectricElement (members the mods call; private fields read by name).
namespace Game;

public class FenceGateElectricElement : ElectricElement
{
    private float m_voltage;

    public FenceGateElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
