// Stand-in for the host game's FourLedElectricElement (members the mods call; private fields read by name).
using Engine;

namespace Game;

public class FourLedElectricElement : ElectricElement
{
    private float m_voltage;
    private GlowPoint[] m_glowPoints = CreateGlowPoints(4);
    private Color m_color = Color.White;

    public FourLedElectricElement(SubsystemElectricity subsystemElectricity, CellFace cellFace) : base(subsystemElectricity, cellFace) { }

    private static GlowPoint[] CreateGlowPoints(int count)
    {
        var points = new GlowPoint[count];
        for (int i = 0; i < count; i++) points[i] = new GlowPoint();
        return points;
    }
}
