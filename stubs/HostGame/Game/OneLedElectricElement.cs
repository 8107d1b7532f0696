// Stand-in for the host game's OneLedElectricElement (members the mods call; private fields read by name).
namespace Game;

public class OneLedElectricElement : ElectricElement
{
    private float m_voltage;
    private GlowPoint m_glowPoint = new GlowPoint();

    public OneLedElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
