// Stand-in for the host game's LedElectricElement (members the mods call; private fields read by name).
using Engine;

namespace Game;

public class LedElectricElement : ElectricElement
{
    private float m_voltage;
    private GlowPoint m_glowPoint = new GlowPoint();
    private Color m_color = Color.White;

    public LedElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }
}
