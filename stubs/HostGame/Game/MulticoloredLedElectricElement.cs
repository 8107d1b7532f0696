// Stand-in for the host game's MulticoloredLedElectricElement (members the mods call; private fields read by name).
namespace Game;

public class MulticoloredLedElectricElement : ElectricElement
{
    private float m_voltage;
    private GlowPoint m_glowPoint = new GlowPoint();

    public MulticoloredLedElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
